/*
 * Describes one proposed text replacement: the span to replace, the text expected there, the
 * replacement and where the caret should land, plus the recall source it came from. ValidForCaret
 * or ValidForFieldSelection checks the span against the current caret or selection. ApplyExact
 * then splices the replacement into the text. WithRecallSource swaps in another source's metadata.
 */
using System.Globalization;

namespace Galdeto.IntelliSense.Host;

internal sealed record PreparedCandidate(
    string LiteralId,
    string FamilyId,
    string VariantId,
    string ExactCandidate,
    string ExactReplacement,
    string ExpectedReplacedText,
    int ReplacementStart,
    int ReplacementEnd,
    int ExpectedPostCaret,
    bool AppendOnlySafe,
    string ExpectedPrefix,
    string RemainingSuffix,
    string Category,
    string SourceAuthority,
    string DisplaySource,
    string ApplicationId,
    string ObservedAt,
    double Score,
    string ActionKind = "CONTEXT_COMPLETION",
    string ReasonCode = null,
    bool AutomaticEligible = false,
    bool HasImmediateSuccessor = false,
    int SuccessorCount = 0,
    string DisplayBreakBefore = null,
    SuccessorPassagePlan SuccessorPassage = null,
    string RecallOccurrenceHandle = null,
    string RecallSourceViewHandle = null,
    string RecallSourceIdentity = null,
    IReadOnlyList<RecallSourceReference> RecallSources = null,
    bool PlainCompletion = false,
    MemoryPresentation MemoryPresentation = null)
{
    /// <summary>
    /// An explicit non-empty list wins. Otherwise a one-element list is built from the inline
    /// fields, but only when all three recall handles are set. If they are not, the result is
    /// empty.
    /// </summary>
    internal IReadOnlyList<RecallSourceReference> EffectiveRecallSources =>
        RecallSources is { Count: > 0 }
            ? RecallSources
            : IsRecallOccurrence
                ? [
                    new RecallSourceReference(
                        RecallOccurrenceHandle,
                        RecallSourceViewHandle,
                        RecallSourceIdentity,
                        DisplaySource,
                        ApplicationId,
                        null,
                        ObservedAt,
                        null),
                ]
                : Array.Empty<RecallSourceReference>();

    /// <summary>
    /// This is null when RecallSources is null or no entry carries the current occurrence handle.
    /// </summary>
    internal string SourceIconKey =>
        RecallSources?
            .FirstOrDefault(source => source.OccurrenceHandle == RecallOccurrenceHandle)
            ?.ApplicationIconKey;

    internal PreparedCandidate WithRecallSource(RecallSourceReference source)
    {
        // MemoryPresentation survives only when the new source is the same occurrence; switching
        // to another occurrence clears it.
        return this with
        {
            RecallOccurrenceHandle = source.OccurrenceHandle,
            RecallSourceViewHandle = source.SourceViewHandle,
            RecallSourceIdentity = source.SourceIdentity,
            DisplaySource = source.DisplaySource,
            ApplicationId = source.ApplicationId,
            ObservedAt = source.ObservedAt,
            MemoryPresentation = source.OccurrenceHandle == RecallOccurrenceHandle
                ? MemoryPresentation
                : null,
        };
    }

    internal bool IsCorrection => ActionKind is "SPELLING_CORRECTION" or "CONTEXT_TYPO_CORRECTION";
    internal bool IsAutomaticSpelling => ActionKind == "SPELLING_CORRECTION" && AutomaticEligible;
    internal bool IsRecallOccurrence =>
        RecallOccurrenceHandle is not null &&
        RecallSourceViewHandle is not null &&
        RecallSourceIdentity is not null;
    /// <summary>
    /// The candidate must replace exactly the selected range, with the caret on the active end.
    /// Example: anchor 10, active 4, caret 4 gives span 4..10, replaced text of length 6, and
    /// post-caret 4 plus the replacement length.
    /// </summary>
    internal bool ValidForFieldSelection(int caret, int anchor, int active)
    {
        return ReasonCode == "FIELD_VALUE_RECALL" &&
            ActionKind == "CONTEXT_COMPLETION" &&
            !AutomaticEligible &&
            IsRecallOccurrence &&
            !AppendOnlySafe &&
            ExpectedPrefix.Length == 0 &&
            ExactCandidate.Length is > 0 and <= 1_000 &&
            ExactReplacement == ExactCandidate &&
            RemainingSuffix == ExactReplacement &&
            anchor != active &&
            caret == active &&
            ReplacementStart == Math.Min(anchor, active) &&
            ReplacementStart >= 0 &&
            ReplacementEnd == Math.Max(anchor, active) &&
            ExpectedReplacedText.Length == ReplacementEnd - ReplacementStart &&
            ExpectedReplacedText.Length <= 2_000 &&
            ExpectedPostCaret == ReplacementStart + ExactReplacement.Length;
    }

    internal bool ValidForCaret(int caret)
    {
        if (ExactCandidate.Length is < 1 or > 1_000 ||
            ExactReplacement.Length is < 1 or > 1_000 ||
            ExpectedPrefix.Length > 512 ||
            ExpectedReplacedText.Length > 2_000 ||
            ReplacementStart < 0 ||
            ReplacementStart > caret ||
            ReplacementEnd < ReplacementStart ||
            ExpectedReplacedText.Length != ReplacementEnd - ReplacementStart)
        {
            return false;
        }

        // The caret lies beyond the span, so the whole replaced text must equal the prefix. The
        // post-caret position also shifts by the gap between span end and caret. Example: start 2,
        // end 5, caret 7, replacement length 4 gives 2+4+2=8.
        if (ReplacementEnd < caret)
        {
            return ExpectedPrefix == ExpectedReplacedText &&
                ExpectedPostCaret == ReplacementStart + ExactReplacement.Length +
                    (caret - ReplacementEnd) &&
                !AppendOnlySafe;
        }

        if (ExpectedPostCaret != ReplacementStart + ExactReplacement.Length)
        {
            return false;
        }

        // The caret lies inside or at the end of the span. The replaced text before it must equal
        // the prefix, and the caret must sit on a text-element boundary. ParseCombiningCharacters
        // gives the element start indexes, and the appended length allows the very end.
        int beforeLength = caret - ReplacementStart;
        if (beforeLength > ExpectedReplacedText.Length ||
            !ExpectedReplacedText.AsSpan(0, beforeLength).SequenceEqual(ExpectedPrefix.AsSpan()) ||
            !StringInfo.ParseCombiningCharacters(ExpectedReplacedText)
                .Append(ExpectedReplacedText.Length)
                .Contains(beforeLength))
        {
            return false;
        }

        // An append-only candidate further needs the caret exactly at span end and a replacement
        // equal to the prefix plus the remaining suffix.
        return !AppendOnlySafe ||
            (ReplacementEnd == caret && ExactReplacement == ExpectedPrefix + RemainingSuffix);
    }

    /// <summary>
    /// Both slices rely on ValidForCaret having placed the caret within the replaced range;
    /// otherwise the range throws.
    /// </summary>
    internal string BeforeCaret(int caret) => ExpectedReplacedText[..(caret - ReplacementStart)];
    internal string AfterCaret(int caret) => ExpectedReplacedText[(caret - ReplacementStart)..];
    /// <summary>
    /// The text must be at least ReplacementEnd long. Example: "abcdefg" with span 2..5 and "XY"
    /// gives "abXYfg".
    /// </summary>
    internal string ApplyExact(string text) =>
        text[..ReplacementStart] + ExactReplacement + text[ReplacementEnd..];
}
