/*
 * Models a passage split into segments, a session that tracks how many leading segments are
 * selected, and lane segments with display text. SelectNext and Retract move the count between 0
 * and the segment count, and SelectedText joins that prefix. DisplayPlan turns the passage into a
 * lane plan with ids suffixed by segment index. ObserveNativeFocus fixes a focus baseline once and
 * compares later focus stamps against it.
 */
namespace Galdeto.IntelliSense.Host;

sealed record SuccessorPassageSegment(
    string ExactText,
    SuccessorLaneDisplayBreak DisplayBreakBefore = SuccessorLaneDisplayBreak.None);

sealed record SuccessorPassagePlan(
    string PassageId,
    string SourceLockId,
    string ReplaceOwnedSuffix,
    IReadOnlyList<SuccessorPassageSegment> Segments,
    SuccessorPassageTermination Termination)
{
    internal const int MinimumSegmentCount = 2;
    internal const int MaximumSegmentCount = 512;
    internal const int MaximumSegmentUtf16 = 2000;
    internal const int MaximumPayloadUtf16 = 32768;
    internal const int MaximumReplaceOwnedSuffixUtf16 = 64;

    /// <summary>
    /// Any count outside 1..Segments.Count returns an empty string. With segments "a", "b" and "c",
    /// a count of 2 gives "ab".
    /// </summary>
    internal string SelectedText(int selectedSegmentCount) =>
        selectedSegmentCount < 1 || selectedSegmentCount > Segments.Count
            ? ""
            : string.Concat(Segments.Take(selectedSegmentCount).Select(segment => segment.ExactText));

    /// <summary>
    /// A new lane plan is built on every read, with the passage id in both id positions. For
    /// passage "p", source "s", the second segment gets "p:1" and "s:1". Limit maps to More, and
    /// anything other than Divergence or Limit maps to End. The integer argument is 2 only for
    /// Divergence.
    /// </summary>
    internal SuccessorLanePlan DisplayPlan
    {
        get
        {
            return new SuccessorLanePlan(
                PassageId,
                PassageId,
                SourceLockId,
                Segments.Select((segment, index) => new SuccessorLaneSegment(
                    $"{PassageId}:{index}",
                    $"{SourceLockId}:{index}",
                    segment.ExactText,
                    segment.DisplayBreakBefore)).ToArray(),
                Termination switch
                {
                    SuccessorPassageTermination.Divergence => SuccessorLaneEnding.Divergence,
                    SuccessorPassageTermination.Limit => SuccessorLaneEnding.More,
                    _ => SuccessorLaneEnding.End,
                },
                null,
                Termination == SuccessorPassageTermination.Divergence
                    ? 2
                    : 0,
                SelectionOnly: true);
        }
    }

}

sealed class SuccessorPassageSession
{
    internal SuccessorPassagePlan Plan { get; }
    internal KeyboardEpochTarget Target { get; }
    internal string ProviderKind { get; }
    internal string FieldEpoch { get; }
    internal long ActivationInputGeneration { get; }
    internal uint ActivationInputTime { get; }
    internal NativeObjectFocusEventStamp? NativeFocusBaseline { get; private set; }
    internal bool RootInsertionCommitted { get; private set; }
    internal bool CommitRequested { get; private set; }
    internal int SelectedSegmentCount { get; private set; }
    internal bool AtEnd => SelectedSegmentCount == Plan.Segments.Count;
    internal string SelectedText => Plan.SelectedText(SelectedSegmentCount);

    internal SuccessorPassageSession(
        SuccessorPassagePlan plan,
        KeyboardEpochTarget target,
        string providerKind,
        string fieldEpoch,
        long activationInputGeneration,
        uint activationInputTime = 0,
        NativeObjectFocusEventStamp? nativeFocusBaseline = null,
        bool rootInsertionCommitted = true)
    {
        Plan = plan;
        Target = target;
        ProviderKind = providerKind;
        FieldEpoch = fieldEpoch;
        ActivationInputGeneration = activationInputGeneration;
        ActivationInputTime = activationInputTime;
        NativeFocusBaseline = nativeFocusBaseline;
        // Because this defaults to true, sessions created without the argument never need
        // ConfirmRootInsertion to succeed.
        RootInsertionCommitted = rootInsertionCommitted;
    }

    /// <summary>
    /// Returns true only on the first change from uncommitted to committed; later calls return
    /// false.
    /// </summary>
    internal bool ConfirmRootInsertion()
    {
        if (RootInsertionCommitted)
        {
            return false;
        }

        RootInsertionCommitted = true;
        return true;
    }

    internal void RequestCommit() => CommitRequested = true;

    /// <summary>
    /// Once a baseline exists, every stamp is compared against it. Otherwise a stamp is adopted as
    /// the baseline only if an activation time is known and the event is not later than it.
    /// </summary>
    internal bool ObserveNativeFocus(NativeObjectFocusEventStamp stamp)
    {
        if (NativeFocusBaseline is { } baseline)
        {
            return UniversalWritingCoordinator.NativeObjectFocusReannouncesSameObject(baseline, stamp);
        }

        // The unchecked difference handles wraparound of the uint tick count. With activation
        // 4294967290 and event 5, the difference is 11, so the event counts as later and is
        // rejected. An equal time gives 0 and is accepted.
        if (ActivationInputTime == 0 || unchecked((int)(stamp.EventTime - ActivationInputTime)) > 0)
        {
            return false;
        }

        NativeFocusBaseline = stamp;
        return true;
    }

    internal bool SelectNext()
    {
        if (AtEnd)
        {
            return false;
        }

        SelectedSegmentCount++;
        return true;
    }

    internal bool Retract()
    {
        if (SelectedSegmentCount == 0)
        {
            return false;
        }

        SelectedSegmentCount--;
        return true;
    }
}

sealed record SuccessorLaneSegment(
    string SuggestionId,
    string LiteralId,
    string InsertionText,
    SuccessorLaneDisplayBreak DisplayBreakBefore = SuccessorLaneDisplayBreak.None)
{
    /// <summary>
    /// With a display break, leading whitespace is dropped up to and including its last line break,
    /// keeping any indentation after it. When the whitespace run has no line break, only a single
    /// leading space is dropped.
    /// </summary>
    internal string DisplayText
    {
        get
        {
            if (DisplayBreakBefore == SuccessorLaneDisplayBreak.None)
            {
                return InsertionText;
            }

            // Tracing "  \r\n  foo": the CRLF at index 2 sets the prefix to 4, the later spaces
            // leave it unchanged, and the rendered text is "  foo".
            var sourcePrefix = 0;
            for (var index = 0; index < InsertionText.Length && char.IsWhiteSpace(InsertionText[index]); index++)
            {
                // A CRLF pair counts as one break, and the index skips its \n so the prefix ends
                // after both characters.
                if (InsertionText[index] == '\r' &&
                    index + 1 < InsertionText.Length &&
                    InsertionText[index + 1] == '\n')
                {
                    sourcePrefix = index + 2;
                    index++;
                    continue;
                }

                if (InsertionText[index] is '\n' or '\r')
                {
                    sourcePrefix = index + 1;
                }
            }

            // This applies only when no line break was found. For example, "  x" becomes " x".
            if (sourcePrefix == 0 && InsertionText.StartsWith(' '))
            {
                sourcePrefix = 1;
            }

            var rendered = InsertionText[sourcePrefix..];
            // Text made only of a line break, such as "\n", renders as "↵" so the break stays
            // visible. A lone " " becomes an empty string, because its stripped part holds no line
            // break.
            return rendered.Length == 0 &&
                   sourcePrefix > 0 &&
                   InsertionText.AsSpan(0, sourcePrefix).IndexOfAny('\r', '\n') >= 0
                ? "↵"
                : rendered;
        }
    }
}
