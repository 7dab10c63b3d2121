/*
 * Holds one prepared suggestion: the field state it was computed against, its candidates, its
 * screen bounds and expiry, plus derived views that decide which candidates are shown, which one
 * is selected and how the popup reacts. Display order comes from DisplayCandidateIndices or, when
 * that is null, from CanonicalDisplayCandidateIndices, which drops repeated candidates. Selection,
 * navigation, the automatic position and the counts all map between candidate indices and display
 * positions through that list. Changes are made with `with` copies, so Navigate and
 * SelectAutomaticAction return new records rather than altering this one.
 */
using System.Text;

namespace Galdeto.IntelliSense.Host;

internal sealed record PreparedSuggestion(
    string SuggestionId,
    string ProviderKind,
    string ApplicationId,
    string ResourceId,
    string SurfaceId,
    string FieldEpoch,
    long BaseWritingRevision,
    long BaseAuthoritativeRevision,
    long SpeculativeOperationSequence,
    int ExpectedCaret,
    string LiteralText,
    int ExpectedSelectionStart,
    int ExpectedSelectionEnd,
    string Trigger,
    string ActionKind,
    bool AutomaticEligible,
    int? AutomaticCandidateIndex,
    string? Boundary,
    IReadOnlyList<string> EligibleBoundaries,
    string Language,
    double? SpellingConfidence,
    string ReasonCode,
    IReadOnlyList<PreparedCandidate> Candidates,
    int SelectedIndex,
    PhysicalBounds CaretBounds,
    PhysicalBounds FieldBounds,
    PhysicalBounds WindowBounds,
    double ExpiresAtMonotonicMs,
    int? TotalCandidateCount = null,
    IReadOnlyList<int>? DisplayCandidateIndices = null,
    string? InteractionMode = null,
    bool RecallExpanded = false,
    string? TypingPresentation = null)
{
    /// <summary>
    /// Navigate uses this to expand recall instead of moving the selection.
    /// </summary>
    internal bool IsTypingAssist =>
        TypingPresentation == "COMPACT" && !RecallExpanded;

    /// <summary>
    /// Returns the first displayed candidate that is a context completion and not
    /// automatic-eligible, or null when there is none. Cast&lt;int?&gt; makes FirstOrDefault yield
    /// null rather than 0. Candidates is indexed directly, so every display index must be in range.
    /// </summary>
    internal int? TypingWritingIndex =>
        EffectiveDisplayCandidateIndices.Cast<int?>().FirstOrDefault(index =>
            Candidates[index!.Value].ActionKind == "CONTEXT_COMPLETION" &&
            !Candidates[index.Value].AutomaticEligible);

    internal int? TypingMemoryIndex => AutomaticCandidateIndex;

    /// <summary>
    /// When shift is true there is no Tab candidate; otherwise it is the writing candidate.
    /// </summary>
    internal int? TypingTabCandidateIndex(bool shift) =>
        shift ? null : TypingWritingIndex;

    internal bool IsWordCompletion =>
        InteractionMode == "WORD_COMPLETION";

    /// <summary>
    /// The Count check is needed because All is true for an empty list.
    /// </summary>
    internal bool IsFieldValueSelection =>
        ProviderKind == "FOCUSED_UIA" &&
        IsWordCompletion &&
        !AutomaticEligible &&
        Candidates.Count > 0 &&
        Candidates.All(candidate =>
            candidate.ValidForFieldSelection(
                ExpectedCaret,
                ExpectedSelectionStart,
                ExpectedSelectionEnd));

    internal bool HasSelectedCandidate =>
        SelectedIndex >= 0 && SelectedIndex < Candidates.Count;

    /// <summary>
    /// Throws when SelectedIndex is -1 or out of range, so callers check HasSelectedCandidate
    /// first.
    /// </summary>
    internal PreparedCandidate Selected =>
        HasSelectedCandidate
            ? Candidates[SelectedIndex]
            : throw new InvalidOperationException(
                "suggestion_has_no_selected_candidate");

    /// <summary>
    /// TotalCandidateCount can only raise the count: with 3 candidates, a total of 10 gives 10 and
    /// a total of 2 gives 3.
    /// </summary>
    internal int EffectiveTotalCandidateCount =>
        Math.Max(Candidates.Count, TotalCandidateCount ?? Candidates.Count);

    internal IReadOnlyList<int> EffectiveDisplayCandidateIndices =>
        DisplayCandidateIndices
        ?? CanonicalDisplayCandidateIndices(Candidates);

    internal int EffectiveDisplayCandidateCount =>
        EffectiveDisplayCandidateIndices.Count;

    internal int AutomaticDisplayCandidateCount
    {
        get
        {
            if (TypingPresentation is
                    "MEMORY_PREVIEW" or
                    "MEMORY")
            {
                return EffectiveDisplayCandidateCount;
            }
            if (IsWordCompletion)
            {
                // Counts the leading run of displayed candidates that have an empty prefix, or
                // that are not plain completions and do not come from BUNDLED_ENGLISH; counting
                // stops at the first one that fails.
                var automatic = EffectiveDisplayCandidateIndices
                    .TakeWhile(index =>
                        Candidates[index].ExpectedPrefix.Length == 0 ||
                        (
                            !Candidates[index].PlainCompletion &&
                            Candidates[index].SourceAuthority
                                != "BUNDLED_ENGLISH"))
                    .Count();
                // Keeps the result between 1 and the display count: a run of 0 with 4 shown gives
                // 1.
                return Math.Min(
                    EffectiveDisplayCandidateCount,
                    Math.Max(1, automatic));
            }
            return EffectiveDisplayCandidateCount;
        }
    }

    /// <summary>
    /// Captions are always hidden in typing assist; otherwise they are hidden only for a plain
    /// completion with a non-empty prefix, in word completion, outside the memory presentations and
    /// with recall not expanded.
    /// </summary>
    internal bool ShowsSourceCaption(PreparedCandidate candidate) =>
        !IsTypingAssist &&
        (
            TypingPresentation is "MEMORY_PREVIEW" or "MEMORY" ||
            !IsWordCompletion ||
            RecallExpanded ||
            !candidate.PlainCompletion ||
            candidate.ExpectedPrefix.Length == 0);

    internal bool AllowsImmediateSuccessor(PreparedCandidate candidate) =>
        ShowsSourceCaption(candidate);

    /// <summary>
    /// For example, 5 displayed with an automatic count of 2 gives 5 &gt; 2, so recall can expand.
    /// </summary>
    internal bool CanExpandRecall =>
        IsWordCompletion &&
        TypingPresentation is not "MEMORY" &&
        !RecallExpanded &&
        (
            EffectiveDisplayCandidateCount >
                Math.Min(3, AutomaticDisplayCandidateCount)
            || Candidates.Any(candidate =>
                candidate.IsRecallOccurrence
                && !ShowsSourceCaption(candidate)));

    /// <summary>
    /// While typing assist is active or recall can expand, a call only sets RecallExpanded and
    /// keeps the selection; later calls move it.
    /// </summary>
    internal PreparedSuggestion Navigate(int delta)
    {
        if (IsTypingAssist)
        {
            return this with { RecallExpanded = true };
        }
        if (CanExpandRecall)
        {
            return this with { RecallExpanded = true };
        }
        var indices = EffectiveDisplayCandidateIndices;
        var current = SelectedDisplayIndex;
        // With no current selection, a positive delta picks the first position and any other delta
        // picks the last; otherwise the move is clamped without wrapping, so position 3 of 4 with
        // delta +1 stays at 3.
        var position =
            current < 0
                ? delta > 0 ? 0 : indices.Count - 1
                : Math.Clamp(
                    current + delta,
                    0,
                    indices.Count - 1);
        return this with { SelectedIndex = indices[position] };
    }

    /// <summary>
    /// Candidates left off the display list are taken out of the total: a total of 10 with 6
    /// candidates and 4 displayed gives max(4, 10 - 2) = 8.
    /// </summary>
    internal int EffectiveTotalDisplayCandidateCount =>
        Math.Max(
            EffectiveDisplayCandidateCount,
            EffectiveTotalCandidateCount
            - (Candidates.Count - EffectiveDisplayCandidateCount));

    internal int SelectedDisplayIndex =>
        DisplayPositionForCandidateIndex(SelectedIndex);

    /// <summary>
    /// The Count check is needed because All is true for an empty list.
    /// </summary>
    internal bool IsRecallCatalog =>
        !IsWordCompletion &&
        EffectiveDisplayCandidateIndices.Count > 0 &&
        EffectiveDisplayCandidateIndices.All(index =>
            index >= 0 &&
            index < Candidates.Count &&
            Candidates[index].IsRecallOccurrence);

    internal bool IsUnselectedRecallCatalog =>
        SelectedIndex == -1 && IsRecallCatalog;

    /// <summary>
    /// The pattern requires an index that is non-null, non-negative and below Candidates.Count.
    /// </summary>
    internal PreparedCandidate? AutomaticCandidate =>
        AutomaticCandidateIndex is
            { } index and >= 0 && index < Candidates.Count
            ? Candidates[index]
            : null;

    internal int AutomaticDisplayIndex
    {
        get
        {
            var automatic = AutomaticCandidate;
            if (automatic is null)
            {
                return -1;
            }
            // Matches on NFC-normalized text compared ordinally, not on the index, so an automatic
            // candidate dropped as a duplicate still maps to its displayed copy. Returns -1 when
            // there is no automatic candidate or no match.
            var automaticForm = automatic.ExactCandidate.Normalize(
                NormalizationForm.FormC);
            var indices = EffectiveDisplayCandidateIndices;
            for (var position = 0; position < indices.Count; position++)
            {
                if (Candidates[indices[position]].ExactCandidate.Normalize(
                            NormalizationForm.FormC).Equals(
                        automaticForm,
                        StringComparison.Ordinal))
                {
                    return position;
                }
            }
            return -1;
        }
    }

    /// <summary>
    /// A boundary must be present, either given directly or through a non-empty eligible list.
    /// </summary>
    internal bool HasAutomaticSpelling =>
        AutomaticEligible &&
        AutomaticCandidate?.IsAutomaticSpelling == true &&
        (Boundary is not null || EligibleBoundaries.Count > 0);

    internal bool IsAutomaticSpelling =>
        HasAutomaticSpelling && SelectedIndex == AutomaticCandidateIndex;

    /// <summary>
    /// Returns null rather than a copy when there is no automatic spelling. HasAutomaticSpelling
    /// guarantees the index is not null.
    /// </summary>
    internal PreparedSuggestion? SelectAutomaticAction()
    {
        if (!HasAutomaticSpelling)
        {
            return null;
        }
        return this with { SelectedIndex = AutomaticCandidateIndex!.Value };
    }

    internal int? CandidateIndexForDisplayPosition(int position) =>
        position >= 0 &&
        position < EffectiveDisplayCandidateIndices.Count
            ? EffectiveDisplayCandidateIndices[position]
            : null;

    /// <summary>
    /// Linear search that returns -1 for any index not shown, including an unselected -1.
    /// </summary>
    internal int DisplayPositionForCandidateIndex(int candidateIndex)
    {
        var indices = EffectiveDisplayCandidateIndices;
        for (var position = 0; position < indices.Count; position++)
        {
            if (indices[position] == candidateIndex)
            {
                return position;
            }
        }
        return -1;
    }

    internal static IReadOnlyList<int> CanonicalDisplayCandidateIndices(
        IReadOnlyList<PreparedCandidate> candidates)
    {
        // Recall occurrences are keyed by handle plus NFC text and other candidates by NFC text
        // alone, with U+001F as the separator. The first occurrence wins and original order is
        // kept, so a composed and a decomposed "café" at positions 0 and 2 give [0].
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var indices = new List<int>();
        for (var position = 0; position < candidates.Count; position++)
        {
            var candidate = candidates[position];
            var identity = candidate.IsRecallOccurrence
                ? "RECALL\u001F" +
                    candidate.RecallOccurrenceHandle +
                    "\u001F" +
                    candidate.ExactCandidate.Normalize(NormalizationForm.FormC)
                : "LEGACY\u001F" +
                    candidate.ExactCandidate.Normalize(NormalizationForm.FormC);
            if (seen.Add(identity))
            {
                indices.Add(position);
            }
        }
        return indices;
    }

    /// <summary>
    /// Uses the same deduplication, then removes spelling corrections.
    /// </summary>
    internal static IReadOnlyList<int> CanonicalRecallDisplayCandidateIndices(
        IReadOnlyList<PreparedCandidate> candidates) =>
        CanonicalDisplayCandidateIndices(candidates)
            .Where(index =>
                candidates[index].ActionKind != "SPELLING_CORRECTION")
            .ToArray();
}
