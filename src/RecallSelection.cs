/*
 * Models the source text behind a recall suggestion as anchored segments and tracks how much of it
 * the user has selected, either as a segment count from the anchor or as an explicit UTF-16 range.
 * RecallSourceView turns a segment count into text and offsets. PendingRecallSourceRequest gathers
 * keyboard extension steps and a commit request while a view is awaited. RecallSelectionSession
 * holds the selection against a loaded view, can take over the pending delta through
 * ApplyPendingExtensionDelta, and yields the paste text and the committed candidate. Both the
 * request and the session fix a native focus baseline from the first focus stamp not later than
 * the activation input.
 */
using System.Text;

namespace Galdeto.IntelliSense.Host;

/// <summary>
/// The text is the segments joined by each one's SeparatorBefore, which is ignored for the first
/// segment, followed by TrailingSeparator. A non-empty trailing separator counts as one extra
/// display segment that can be selected.
/// </summary>
internal sealed record RecallSourceView(
    string SourceViewHandle,
    string OccurrenceHandle,
    string SourceIdentity,
    string ApplicationId,
    string ResourceId,
    string DisplaySource,
    string ObservedAt,
    int AnchorIndex,
    string AnchorReplacement,
    IReadOnlyList<RecallSourceSegment> Segments,
    string TrailingSeparator,
    RecallSeparatorAuthority? TrailingSeparatorAuthority,
    RecallSourceTermination Termination,
    bool LeadingTruncated,
    RecallSourceLayout? Layout = null,
    string? ApplicationIconKey = null,
    int SuggestedSegmentCount = 1)
{
    internal const int MaximumSegmentCount = 512;
    internal const int MaximumSegmentUtf16 = 2_000;
    internal const int MaximumPayloadUtf16 = 32_768;
    internal bool HasTrailingSeparator => !string.IsNullOrEmpty(TrailingSeparator);
    internal int DisplaySegmentCount =>
        Segments.Count + (HasTrailingSeparator ? 1 : 0);

    /// <summary>
    /// Counts from the anchor, so with 3 segments, a trailing separator and AnchorIndex 1 it gives
    /// 4 - 1 = 3.
    /// </summary>
    internal int MaximumSelectableSegmentCount =>
        DisplaySegmentCount - AnchorIndex;

    /// <summary>
    /// For segments "a" and "bc", where "bc" has separator " ", and trailing ".", this yields "a
    /// bc.".
    /// </summary>
    internal string ExactText =>
        string.Concat(Segments.Select((segment, index) =>
            (index == 0 ? "" : segment.SeparatorBefore) + segment.ExactText)) +
        TrailingSeparator;

    /// <summary>
    /// Returns the offset of segment index's text, past its own separator; index equal to
    /// Segments.Count gives the end of the last segment, before the trailing separator. In the "a
    /// bc." example, SegmentStart(1) is 2 and SegmentStart(2) is 4.
    /// </summary>
    internal int SegmentStart(int index)
    {
        if (index < 0 || index > Segments.Count) throw new ArgumentOutOfRangeException(nameof(index));
        var start = 0;
        for (var current = 0; current < index; current++)
            start += (current == 0 ? 0 : Segments[current].SeparatorBefore.Length) + Segments[current].ExactText.Length;
        return start + (index > 0 && index < Segments.Count ? Segments[index].SeparatorBefore.Length : 0);
    }

    /// <summary>
    /// The range starts at the anchor segment and ends after the last selected segment, leaving out
    /// the separator that follows it. In "a bc." with anchor 0, count 1 gives (0, 1).
    /// </summary>
    internal (int Start, int End) KeyboardRange(int selectedSegmentCount)
    {
        var start = SegmentStart(AnchorIndex);
        var clampedEnd = Math.Min(Segments.Count, AnchorIndex + selectedSegmentCount);
        var end = clampedEnd == Segments.Count
            ? ExactText.Length - (TrailingSeparator?.Length ?? 0)
            : SegmentStart(clampedEnd) - Segments[clampedEnd].SeparatorBefore.Length;
        // A count past the last real segment means the trailing separator is selected too, so
        // count 3 in "a bc." gives (0, 5).
        if (AnchorIndex + selectedSegmentCount > Segments.Count) end = ExactText.Length;
        return (start, end);
    }

    /// <summary>
    /// Accepts only a non-empty range inside the text whose ends do not fall between a high and a
    /// low surrogate.
    /// </summary>
    internal bool ValidTextRange(int start, int end)
    {
        var text = ExactText;
        return start >= 0 && end > start && end <= text.Length &&
            !SplitsSurrogate(text, start) && !SplitsSurrogate(text, end);
    }

    private static bool SplitsSurrogate(string text, int position) =>
        position > 0 && position < text.Length &&
        char.IsHighSurrogate(text[position - 1]) && char.IsLowSurrogate(text[position]);

    /// <summary>
    /// Starts from AnchorReplacement rather than the anchor segment's ExactText, so the result can
    /// differ from the slice KeyboardRange marks. A count outside 1..MaximumSelectableSegmentCount
    /// yields "".
    /// </summary>
    internal string SelectedText(int selectedSegmentCount)
    {
        if (selectedSegmentCount < 1 || selectedSegmentCount > MaximumSelectableSegmentCount) return "";
        var builder = new StringBuilder(AnchorReplacement);
        var end = AnchorIndex + selectedSegmentCount;
        for (var index = AnchorIndex + 1; index < Math.Min(end, Segments.Count); index++)
        {
            builder.Append(Segments[index].SeparatorBefore);
            builder.Append(Segments[index].ExactText);
        }
        // The end passing Segments.Count is the case where the trailing display segment was
        // selected.
        if (end > Segments.Count && HasTrailingSeparator) builder.Append(TrailingSeparator);
        return builder.ToString();
    }
}

/// <summary>
/// Stands in for a selection while its source view is still being fetched, recording extension
/// steps relative to the suggested segment count.
/// </summary>
internal sealed class PendingRecallSourceRequest
{
    private int requestedExtensionDelta;
    private int? committedExtensionDelta;

    internal string RequestId { get; }
    internal string SuggestionId { get; }
    internal int CandidateIndex { get; }
    internal string OccurrenceHandle { get; }
    internal string SourceViewHandle { get; }
    internal string SourceIdentity { get; }
    internal long ActivationInputGeneration { get; }
    internal KeyboardEpochTarget Target { get; }
    internal double ExpiresAtMonotonicMs { get; }
    internal uint ActivationInputTime { get; }
    internal NativeObjectFocusEventStamp? NativeFocusBaseline { get; private set; }

    /// <summary>
    /// After a commit request the snapshot wins, so later Extend calls cannot change the reported
    /// delta.
    /// </summary>
    internal int RequestedExtensionDelta => committedExtensionDelta ?? requestedExtensionDelta;
    internal bool CommitRequested => committedExtensionDelta.HasValue;

    internal PendingRecallSourceRequest(
        string requestId,
        string suggestionId,
        int candidateIndex,
        string occurrenceHandle,
        string sourceViewHandle,
        string sourceIdentity,
        long activationInputGeneration,
        KeyboardEpochTarget target,
        double expiresAtMonotonicMs,
        uint activationInputTime = 0,
        NativeObjectFocusEventStamp? nativeFocusBaseline = null)
    {
        // The expiry must be a finite, positive monotonic time.
        if (!double.IsFinite(expiresAtMonotonicMs) || expiresAtMonotonicMs <= 0)
            throw new ArgumentOutOfRangeException(nameof(expiresAtMonotonicMs));
        RequestId = requestId;
        SuggestionId = suggestionId;
        CandidateIndex = candidateIndex;
        OccurrenceHandle = occurrenceHandle;
        SourceViewHandle = sourceViewHandle;
        SourceIdentity = sourceIdentity;
        ActivationInputGeneration = activationInputGeneration;
        Target = target;
        ExpiresAtMonotonicMs = expiresAtMonotonicMs;
        ActivationInputTime = activationInputTime;
        NativeFocusBaseline = nativeFocusBaseline;
    }

    internal void Extend(bool retract)
    {
        if (CommitRequested) return;
        // Retracting at 0 stays at 0, so the delta is never negative and never above
        // MaximumSegmentCount.
        requestedExtensionDelta = Math.Clamp(
            requestedExtensionDelta + (retract ? -1 : 1), 0, RecallSourceView.MaximumSegmentCount);
    }
    /// <summary>
    /// The ??= means only the first call takes the snapshot.
    /// </summary>
    internal void RequestCommit() => committedExtensionDelta ??= requestedExtensionDelta;
    /// <summary>
    /// A NaN or infinite clock reading never counts as expired.
    /// </summary>
    internal bool IsExpired(double monotonicMs) => double.IsFinite(monotonicMs) && monotonicMs >= ExpiresAtMonotonicMs;

    internal bool ObserveNativeFocus(NativeObjectFocusEventStamp stamp)
    {
        // Once a baseline exists, later stamps are judged only by whether they re-announce that
        // same object.
        if (NativeFocusBaseline is { } baseline)
            return UniversalWritingCoordinator.NativeObjectFocusReannouncesSameObject(baseline, stamp);
        // The unsigned difference cast to int keeps tick-count order across wraparound: stamp
        // 4294967290 against activation 5 gives -11, so the stamp counts as earlier and becomes
        // the baseline. Without an activation time nothing is pinned.
        if (ActivationInputTime == 0 || unchecked((int)(stamp.EventTime - ActivationInputTime)) > 0) return false;
        NativeFocusBaseline = stamp;
        return true;
    }
}

/// <summary>
/// Live selection against a loaded source view, either as a segment count from the anchor or as an
/// explicit text range, which takes precedence.
/// </summary>
internal sealed class RecallSelectionSession
{
    internal PreparedSuggestion Suggestion { get; }
    internal PreparedCandidate Candidate { get; }
    internal int CandidateIndex { get; }
    internal RecallSourceView SourceView { get; }
    /// <summary>
    /// The constructor overwrites this default with the view's SuggestedSegmentCount.
    /// </summary>
    internal int SelectedSegmentCount { get; private set; } = 1;
    internal KeyboardEpochTarget Target { get; }
    internal long ActivationInputGeneration { get; }
    internal uint ActivationInputTime { get; }
    internal NativeObjectFocusEventStamp? NativeFocusBaseline { get; private set; }
    internal int? SelectedStartUtf16 { get; private set; }
    internal int? SelectedEndUtf16 { get; private set; }
    internal bool HasTextRange => SelectedStartUtf16.HasValue && SelectedEndUtf16.HasValue;
    internal bool AtEnd => SelectedSegmentCount == SourceView.MaximumSelectableSegmentCount;
    /// <summary>
    /// A valid range gives its slice; an invalid range gives "" rather than falling back to
    /// segments; with no range, the segment count decides.
    /// </summary>
    internal string SelectedText =>
        HasTextRange && SourceView.ValidTextRange(SelectedStartUtf16!.Value, SelectedEndUtf16!.Value)
            ? SourceView.ExactText[SelectedStartUtf16.Value..SelectedEndUtf16.Value]
            : HasTextRange ? "" : SourceView.SelectedText(SelectedSegmentCount);
    /// <summary>
    /// When the selection begins with the prefix already typed, it replaces from the candidate's
    /// start instead of being appended.
    /// </summary>
    internal bool AppendsSelection =>
        HasTextRange || !SelectedText.StartsWith(Candidate.ExpectedPrefix, StringComparison.Ordinal);
    /// <summary>
    /// With prefix "ab" and selection "abcd", only "cd" is pasted.
    /// </summary>
    internal string PasteText => AppendsSelection ? SelectedText : SelectedText[Candidate.ExpectedPrefix.Length..];
    internal int InsertedStart => !AppendsSelection || Suggestion.IsFieldValueSelection
        ? Candidate.ReplacementStart : Suggestion.ExpectedCaret;
    /// <summary>
    /// The candidate as committed: the selected text replaces what the candidate expected between
    /// the inserted start and its replacement end, so an appended selection keeps the typed text
    /// before the caret.
    /// </summary>
    internal PreparedCandidate CommitCandidate =>
        Candidate with { ReplacementStart = InsertedStart, ExpectedReplacedText = Candidate.AfterCaret(InsertedStart),
            ExactReplacement = SelectedText };

    internal RecallSelectionSession(
        PreparedSuggestion suggestion,
        PreparedCandidate candidate,
        int candidateIndex,
        RecallSourceView sourceView,
        KeyboardEpochTarget target,
        long activationInputGeneration,
        uint activationInputTime = 0,
        NativeObjectFocusEventStamp? nativeFocusBaseline = null)
    {
        Suggestion = suggestion;
        Candidate = candidate;
        CandidateIndex = candidateIndex;
        SourceView = sourceView;
        SelectedSegmentCount = sourceView.SuggestedSegmentCount;
        Target = target;
        ActivationInputGeneration = activationInputGeneration;
        ActivationInputTime = activationInputTime;
        NativeFocusBaseline = nativeFocusBaseline;
    }

    internal bool SelectNext()
    {
        // Stops at MaximumSelectableSegmentCount, so the trailing separator is the last step.
        if (AtEnd) return false;
        SelectedSegmentCount++;
        return true;
    }

    internal bool Retract()
    {
        // At least one segment always stays selected.
        if (SelectedSegmentCount <= 1) return false;
        SelectedSegmentCount--;
        return true;
    }

    /// <summary>
    /// The delta is counted from the suggested count, not the current one, so a pending request's
    /// total lands on the same place.
    /// </summary>
    internal void ApplyPendingExtensionDelta(int delta)
    {
        SelectedSegmentCount = Math.Clamp(
            SourceView.SuggestedSegmentCount + delta,
            1,
            SourceView.MaximumSelectableSegmentCount);
    }

    internal void SelectTextRange(int start, int end)
    {
        // Bad bounds are ignored without an error. An empty range is stored but makes SelectedText
        // return "".
        if (start < 0 || end < start || end > SourceView.ExactText.Length) return;
        SelectedStartUtf16 = start;
        SelectedEndUtf16 = end;
    }

    internal void ResumeKeyboardSelection()
    {
        SelectedStartUtf16 = SelectedEndUtf16 = null;
        // Returns to the suggested count, which drops any earlier SelectNext or Retract steps.
        SelectedSegmentCount = SourceView.SuggestedSegmentCount;
    }

    /// <summary>
    /// Uses the same baseline rule as PendingRecallSourceRequest.ObserveNativeFocus.
    /// </summary>
    internal bool ObserveNativeFocus(NativeObjectFocusEventStamp stamp)
    {
        if (NativeFocusBaseline is { } baseline)
            return UniversalWritingCoordinator.NativeObjectFocusReannouncesSameObject(baseline, stamp);
        if (ActivationInputTime == 0 || unchecked((int)(stamp.EventTime - ActivationInputTime)) > 0) return false;
        NativeFocusBaseline = stamp;
        return true;
    }
}
