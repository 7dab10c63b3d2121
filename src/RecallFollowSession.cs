/*
 * Follows a recalled source text one segment at a time as suggestions are accepted into a target
 * window. Bind can rebind the session to a newer selection of the same source. Each acceptance
 * runs BeginCommit, then MarkDispatched, then Confirm. Only a successful Confirm advances
 * NextIndex, so NextWord moves on to the following segment.
 */
namespace Galdeto.IntelliSense.Host;

internal sealed record RecallSourceSegment(
    string ExactText,
    string? SeparatorBefore,
    RecallSeparatorAuthority SeparatorAuthority,
    SuccessorLaneDisplayBreak DisplayBreakBefore = SuccessorLaneDisplayBreak.None);

internal sealed record RecallSourceLayoutBlock(
    int StartSegment,
    int SegmentCount,
    int X,
    int Y,
    int Width,
    int Height,
    string? BackgroundColor = null,
    string? ForegroundColor = null);

internal sealed record RecallSourceLayout(
    int Width,
    int Height,
    IReadOnlyList<RecallSourceLayoutBlock> Blocks);

internal sealed class RecallFollowSession
{
    /// <summary>
    /// BeginCommit captures this keyboard epoch state, and Confirm requires it to be unchanged.
    /// </summary>
    bool keyboardDocumentStart;
    private long keyboardRevision;
    private long keyboardOperation;
    private string replacement = "";
    private int replacementStart;

    internal RecallFollowSession(RecallSelectionSession session,
        long focusGeneration = 0)
    {
        View = session.SourceView;
        NextIndex = View.AnchorIndex;
        Target = session.Target;
        FocusGeneration = focusGeneration;
        ExpectedCaret = session.Suggestion.ExpectedCaret;
        InputGeneration = session.ActivationInputGeneration;
    }

    internal RecallSourceView View { get; private set; }
    internal KeyboardEpochTarget Target { get; }
    internal long FocusGeneration { get; }
    internal long InputGeneration { get; private set; }
    internal int AcceptedCount { get; private set; }
    internal int NextIndex { get; private set; }
    internal int ExpectedCaret { get; private set; }
    internal bool AwaitingConfirmation { get; private set; }
    internal bool Dispatched { get; private set; }
    internal string? KeyboardEpochId { get; private set; }
    internal string? ProjectedKeyboardTail { get; private set; }
    internal string? NextWord => NextIndex < View.Segments.Count
        ? View.Segments[NextIndex].ExactText
        : null;

    /// <summary>
    /// Rebinding is refused while a commit awaits confirmation. It is also refused if the source,
    /// target or expected caret differ, or if the anchor word is not the current NextWord.
    /// </summary>
    internal bool Bind(RecallSelectionSession session)
    {
        var replacement = session.SourceView;
        if (AwaitingConfirmation ||
            replacement.SourceIdentity != View.SourceIdentity ||
            session.Target != Target ||
            session.Suggestion.ExpectedCaret != ExpectedCaret ||
            replacement.Segments[replacement.AnchorIndex].ExactText !=
            NextWord)
            return false;
        // Walks backward from both positions over the shorter history and compares the text of
        // each pair. Separators are compared for every pair except the oldest, whose preceding
        // context lies outside the compared span. For NextIndex 3 and AnchorIndex 1, View[3] pairs
        // with Segments[1] on text and separator, and View[2] pairs with Segments[0] on text only.
        var matched = Math.Min(NextIndex, replacement.AnchorIndex);
        for (var offset = 0; offset <= matched; offset++)
        {
            var current = View.Segments[NextIndex - offset];
            var next = replacement.Segments[replacement.AnchorIndex - offset];
            if (current.ExactText != next.ExactText ||
                (offset < matched &&
                 current.SeparatorBefore != next.SeparatorBefore))
                return false;
        }
        View = replacement;
        NextIndex = replacement.AnchorIndex;
        InputGeneration = session.ActivationInputGeneration;
        return true;
    }

    /// <summary>
    /// The caret is expected just after the replacement, so replacing from 10 with "world" expects
    /// caret 15.
    /// </summary>
    internal void BeginCommit(RecallSelectionSession session,
        long inputGeneration, KeyboardShadowEpoch? keyboard = null)
    {
        replacementStart = session.Candidate.ReplacementStart;
        replacement = session.SelectedText;
        ExpectedCaret = replacementStart + replacement.Length;
        InputGeneration = inputGeneration;
        AwaitingConfirmation = true;
        Dispatched = false;
        KeyboardEpochId = keyboard?.EpochId;
        ProjectedKeyboardTail = keyboard?.ProjectReplacement(
            session.Candidate with
            {
                ExactReplacement = replacement
            });
        // With no keyboard epoch, these fields become false and zero and ProjectedKeyboardTail is
        // null. Confirm then uses the exact-range check.
        keyboardDocumentStart =
            keyboard?.ExactLeftBoundary ==
            KeyboardExactLeftBoundary.DOCUMENT_START;
        keyboardRevision = keyboard?.BaseRevision ?? 0;
        keyboardOperation = keyboard?.OperationSequence ?? 0;
    }

    internal void MarkDispatched() => Dispatched = true;

    internal bool Confirm(UiaSnapshot snapshot,
        KeyboardShadowEpoch? keyboard = null)
    {
        // The snapshot must show full writing in the foreground window, focus window and process
        // recorded in the target.
        if (!AwaitingConfirmation || !Dispatched ||
            !snapshot.FullWriting ||
            snapshot.ForegroundHwnd != Target.ForegroundHwnd ||
            snapshot.NativeFocusHwnd != Target.NativeFocusHwnd ||
            snapshot.ProcessId != Target.ProcessId)
            return false;
        var tail = ProjectedKeyboardTail;
        // Without a tail, the text from replacementStart to ExpectedCaret must equal the
        // replacement. With a tail, the text ending at the caret must equal the tail, and at the
        // document start the caret must sit exactly at the tail's end. The keyboard epoch must
        // also be unchanged. CommitSynthetic is evaluated last, so it runs only after every other
        // check passes.
        if (tail is null
                ? snapshot.Caret != ExpectedCaret ||
                  replacementStart < 0 ||
                  ExpectedCaret > snapshot.Text.Length ||
                  snapshot.Text[replacementStart..ExpectedCaret] !=
                  replacement
                : snapshot.Caret < tail.Length ||
                  snapshot.Caret > snapshot.Text.Length ||
                  keyboardDocumentStart &&
                  snapshot.Caret != tail.Length ||
                  !snapshot.Text.AsSpan(
                      snapshot.Caret - tail.Length, tail.Length)
                      .SequenceEqual(tail.AsSpan()) ||
                  keyboard is null ||
                  keyboard.EpochId != KeyboardEpochId ||
                  !keyboard.SameTarget(Target) ||
                  keyboard.BaseRevision != keyboardRevision ||
                  keyboard.OperationSequence != keyboardOperation ||
                  !keyboard.CommitSynthetic(tail))
            return false;
        // Success moves on to the next segment and clears the pending replacement.
        AwaitingConfirmation = false;
        AcceptedCount++;
        NextIndex++;
        replacement = "";
        return true;
    }
}
