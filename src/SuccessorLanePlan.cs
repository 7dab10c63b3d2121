/*
 * Turns a validated tape of prepared suggestions into a lane plan, or returns null if the tape
 * breaks any rule. Each leading suggestion with exactly one candidate becomes a segment holding
 * its literal id, remaining suffix and display break. Only the last entry may carry two or three
 * candidates, and it becomes the terminal instead of a segment. The ending is More when there is a
 * terminal, Selected when the last entry's selected candidate has an immediate successor, and
 * Exhausted otherwise.
 */
namespace Galdeto.IntelliSense.Host;

internal sealed record SuccessorLanePlan(
    string LaneId,
    string ParentSuggestionId,
    string ParentAcceptedLiteralId,
    IReadOnlyList<SuccessorLaneSegment> Segments,
    SuccessorLaneEnding Ending,
    string? TerminalSuggestionId,
    int TerminalCandidateCount,
    bool SelectionOnly = false)
{
    /// <summary>
    /// Applies twice: the tape needs at least two entries, and at least two of them must become
    /// segments.
    /// </summary>
    internal const int MinimumSegmentCount = 2;

    internal static SuccessorLanePlan? TryCreate(
        string parentSuggestionId,
        string parentAcceptedLiteralId,
        IReadOnlyList<PreparedSuggestion> validatedTape)
    {
        // Tapes outside 2 to 24 entries are rejected before any entry is inspected.
        if (string.IsNullOrWhiteSpace(parentSuggestionId) ||
            string.IsNullOrWhiteSpace(parentAcceptedLiteralId) ||
            validatedTape.Count is < MinimumSegmentCount or > 24)
        {
            return null;
        }
        var segments = new List<SuccessorLaneSegment>();
        var suggestionIds = new HashSet<string>(StringComparer.Ordinal);
        PreparedSuggestion? terminal = null;
        for (var index = 0; index < validatedTape.Count; index++)
        {
            var suggestion = validatedTape[index];
            // Duplicate ids, compared ordinally, are rejected for every entry, including the
            // terminal.
            if (!suggestionIds.Add(suggestion.SuggestionId))
            {
                return null;
            }
            if (suggestion.Candidates.Count != 1)
            {
                // A count other than one is only allowed on the last entry and only as 2 or 3, so
                // an entry with zero candidates rejects the whole tape.
                if (index != validatedTape.Count - 1 || suggestion.Candidates.Count is < 2 or > 3)
                {
                    return null;
                }
                terminal = suggestion;
                break;
            }
            var candidate = suggestion.Selected;
            // Each segment must have its first candidate selected, non-blank ids and a non-empty
            // suffix to insert.
            if (suggestion.SelectedIndex != 0 ||
                string.IsNullOrWhiteSpace(suggestion.SuggestionId) ||
                string.IsNullOrWhiteSpace(candidate.LiteralId) ||
                candidate.RemainingSuffix.Length == 0)
            {
                return null;
            }
            // Any value other than the two known strings, including null, maps to no break.
            var displayBreak = candidate.DisplayBreakBefore switch
            {
                "LINE" => SuccessorLaneDisplayBreak.Line,
                "PARAGRAPH" => SuccessorLaneDisplayBreak.Paragraph,
                _ => SuccessorLaneDisplayBreak.None,
            };
            segments.Add(new SuccessorLaneSegment(
                suggestion.SuggestionId,
                candidate.LiteralId,
                candidate.RemainingSuffix,
                displayBreak));
        }
        // A terminal cuts segments short; a 2-entry tape whose second entry has 3 candidates
        // yields 1 segment and returns null here.
        if (segments.Count < MinimumSegmentCount)
        {
            return null;
        }
        var ending = terminal is not null
            ? SuccessorLaneEnding.More
            : segments.Count == validatedTape.Count && validatedTape[^1].Selected.HasImmediateSuccessor
                ? SuccessorLaneEnding.Selected
                : SuccessorLaneEnding.Exhausted;
        return new SuccessorLanePlan(
            $"{parentSuggestionId}\u001F{parentAcceptedLiteralId}",
            parentSuggestionId,
            parentAcceptedLiteralId,
            segments,
            ending,
            terminal?.SuggestionId,
            terminal?.Candidates.Count ?? 0);
    }
}
