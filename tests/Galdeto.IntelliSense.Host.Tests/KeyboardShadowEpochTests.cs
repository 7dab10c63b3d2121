using Galdeto.IntelliSense.Host;

namespace Galdeto.IntelliSense.Host.Tests;

public sealed class KeyboardShadowEpochTests
{
    private static readonly KeyboardEpochTarget Target = new(11, 12, 13, 14, 15);

    /// <summary>
    /// Leaves the epoch Provisional at BaseRevision 0 and OperationSequence 0, holding exactly the
    /// typed text as its tail.
    /// </summary>
    private static KeyboardShadowEpoch Typed(string text)
    {
        var epoch = new KeyboardShadowEpoch();
        epoch.Begin(Target, 100);
        epoch.Append(text);
        return epoch;
    }

    /// <summary>
    /// Selection start defaults to the caret, which makes the selection collapsed. For example,
    /// caret 5 with selectionStart 0 is a five-character selection.
    /// </summary>
    private static UiaSnapshot Snapshot(
        string text, int caret, string protection = "ORDINARY", bool readOnly = false, int? selectionStart = null) =>
        new(13, 11, 12, "app", "resource", "field", "carrier", "Edit", "ControlType.Edit", "EDIT",
            "ORDINARY_TEXT", "ORDINARY", "en-US", "en-US", "en-US", "UIA", protection, "NONE",
            false, true, readOnly, text, selectionStart ?? caret, caret, caret,
            null, null, null, null, null, null, null, null, null, null, null, null,
            "TextPattern", false, "state", "geometry");

    /// <summary>
    /// The expected caret after the edit is start plus the replacement length. For example, (0, 3,
    /// "teh", "the") gives 3.
    /// </summary>
    private static PreparedCandidate Candidate(int start, int end, string replaced, string replacement) =>
        new("literal", "family", "variant", replacement, replacement, replaced, start, end,
            start + replacement.Length, false, replaced, "", "CONTEXT_COMPLETION", "KEYBOARD", "",
            "app", "", 1);

    /// <summary>
    /// Bound to the epoch's current id, revision, operation sequence and tail length. Once the
    /// epoch moves on, a suggestion built earlier no longer matches.
    /// </summary>
    private static PreparedSuggestion Suggestion(KeyboardShadowEpoch epoch, PreparedCandidate candidate) =>
        new("s1", "KEYBOARD_SHADOW", "app", "resource", "keyboard-" + epoch.EpochId, epoch.EpochId,
            epoch.BaseRevision, epoch.BaseRevision, epoch.OperationSequence, epoch.Tail.Length, "",
            epoch.Tail.Length, epoch.Tail.Length, "TAB", "CONTEXT_COMPLETION", false, null, null,
            Array.Empty<string>(), "en", null, "", new[] { candidate }, 0,
            new PhysicalBounds(0, 0, 1, 1), new PhysicalBounds(0, 0, 1, 1), new PhysicalBounds(0, 0, 1, 1), 1000);

    [Fact]
    public void GroundingFromAReadKeepsTheTypedTailAndReadsTheTextBeforeIt()
    {
        var epoch = Typed("teh cat");

        // Caret 16 is the end of "One two. teh cat". The last seven characters must equal the
        // tail, and a successful ground raises BaseRevision from 0 to 1.
        Assert.True(epoch.TryGround(Snapshot("One two. teh cat", 16), "FOCUSED_UIA", 120, out var reason));

        Assert.Null(reason);
        Assert.Equal(KeyboardEpochPhase.Grounded, epoch.Phase);
        Assert.Equal("teh cat", epoch.Tail);
        Assert.Equal((1L, 0L), (epoch.BaseRevision, epoch.OperationSequence));
        Assert.Equal(KeyboardExactLeftBoundary.PERIOD, epoch.ExactLeftBoundary);
        Assert.Equal(new[] { "One", "two." }, epoch.LeftContextWords);
        Assert.True(epoch.KnownRightBoundary);
        Assert.Equal("FOCUSED_UIA", epoch.GroundSource);
    }

    [Theory]
    [InlineData("", "DOCUMENT_START")]
    [InlineData("Hi!\n", "LINE")]
    [InlineData("Why? ", "SENTENCE")]
    [InlineData("well, ", "CLAUSE")]
    [InlineData("the ", "SPACE")]
    [InlineData("sk", "OTHER")]
    public void TheTextBeforeTheTailNamesTheLeftBoundary(string before, string expected)
    {
        var epoch = Typed("ip");

        Assert.True(epoch.TryGround(Snapshot(before + "ip", before.Length + 2), "FOCUSED_UIA", 120, out _));

        Assert.Equal(expected, epoch.ExactLeftBoundary.ToString());
        // A word the tail continues is not context.
        Assert.Equal(expected == "OTHER" ? 0 : before.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length,
            epoch.LeftContextWords.Count);
    }

    [Theory]
    [InlineData("a cat", 5, "PASSWORD", false, null, "PROTECTED_OR_UNKNOWN")]
    [InlineData("a cat", 5, "ORDINARY", true, null, "FIELD_READ_ONLY")]
    [InlineData("a cat", 5, "ORDINARY", false, 0, "SELECTION_NOT_COLLAPSED")]
    [InlineData("a cot", 5, "ORDINARY", false, null, "TAIL_MISMATCH")]
    public void GroundingRefusesFieldsTheShadowCannotOwn(
        string text, int caret, string protection, bool readOnly, int? selectionStart, string expected)
    {
        var epoch = Typed("cat");

        Assert.False(epoch.TryGround(Snapshot(text, caret, protection, readOnly, selectionStart), "FOCUSED_UIA", 120, out var reason));

        Assert.Equal(expected, reason);
        Assert.Equal(KeyboardEpochPhase.Provisional, epoch.Phase);
        Assert.Equal(0, epoch.BaseRevision);
    }

    [Fact]
    public void OnlyAProvisionalEpochGroundsAndTypingAfterAVisualGroundAwaitsConfirmation()
    {
        var epoch = Typed("cat");
        // A visual ground reads no text, so the left boundary stays UNKNOWN. A second ground of
        // either kind is refused because the epoch is no longer provisional.
        Assert.True(epoch.TryGroundVisualActivity("app", true, "ORDINARY", true, 120, out var rejection));
        Assert.Equal("NONE", rejection);
        Assert.False(epoch.TryGroundPixelTrackedTyping("app", true, "ORDINARY", true, 130, out rejection));
        Assert.Equal("EPOCH_NOT_PROVISIONAL", rejection);
        Assert.Equal(KeyboardExactLeftBoundary.UNKNOWN, epoch.ExactLeftBoundary);

        // Typing after a visual ground counts as one operation. That operation waits until a
        // keyboard event from the same target, including its layout, confirms it. Confirmation is
        // accepted only once.
        epoch.Append("s");

        Assert.True(epoch.AwaitingTypingConfirmation);
        Assert.Equal(1, epoch.OperationSequence);
        Assert.False(epoch.ConfirmKeyboardInput(Target with { KeyboardLayout = 16 }));
        Assert.True(epoch.ConfirmKeyboardInput(Target));
        Assert.Equal("KEYBOARD_INPUT", epoch.GroundSource);
        Assert.False(epoch.ConfirmKeyboardInput(Target));
    }

    [Theory]
    [InlineData(1, 3, "eh", "he", " ", "the cat ")]
    [InlineData(0, 3, "tea", "the", "", null)]
    [InlineData(4, 8, "cat", "cats", "", null)]
    public void AReplacementProjectsOntoTheTailOnlyWhereItsTextIsThere(
        int start, int end, string replaced, string replacement, string boundary, string? expected)
    {
        Assert.Equal(expected, Typed("teh cat").ProjectReplacement(Candidate(start, end, replaced, replacement), boundary));
    }

    [Fact]
    public void AReplacementInsideTheTailErasesBackToItsStartAndRetypesTheRestAsProjected()
    {
        var epoch = Typed("a teh cat");
        // Post caret 9 is the end of "a the cat". The edit erases from the replacement start (2)
        // to the end of the tail and retypes the projected remainder.
        var candidate = Candidate(2, 5, "teh", "the") with { ExpectedPostCaret = 9 };
        Assert.True(UniversalWritingCoordinator.CanAttemptOwnedKeyboardReplacement(candidate, epoch.Tail));

        var (erased, typed) = UniversalWritingCoordinator.OwnedKeyboardReplacementEdit(candidate, epoch.Tail);

        Assert.Equal(("teh cat", "the cat"), (erased, typed));
        Assert.Equal(epoch.Tail[..^erased.Length] + typed, epoch.ProjectReplacement(candidate));
    }

    [Fact]
    public void TheExactGroundIsRequestedWhileProvisionalAndReadyOnlyAfterAFocusedRead()
    {
        var epoch = Typed("cat");
        Assert.Equal(KeyboardEpochPhase.ExactGroundRequested, epoch.ExactGroundPhase);
        // The focus handler's other rules still see the epoch as live.
        Assert.True(UniversalWritingCoordinator.ShouldAcceptNativeObjectFocusEvent(
            epoch.ExactGroundPhase, Target, 0x300, 11, 13, 200, false, 0, false));

        Assert.True(epoch.TryGround(Snapshot("a cat", 5), "FOCUSED_UIA", 120, out _));
        Assert.Equal(KeyboardEpochPhase.ExactGroundReady, epoch.ExactGroundPhase);
        Assert.True(UniversalWritingCoordinator.KeyboardEpochRetainsTabOwnership(epoch.ExactGroundPhase, Target, Target));

        var visual = Typed("cat");
        Assert.True(visual.TryGroundVisualActivity("app", true, "ORDINARY", true, 120, out _));
        Assert.Equal(KeyboardEpochPhase.Grounded, visual.ExactGroundPhase);
        epoch.Invalidate("mouse");
        Assert.Equal(KeyboardEpochPhase.AwaitingReground, epoch.ExactGroundPhase);
    }

    [Fact]
    public void AProjectionPastTheBoundIsRefused()
    {
        // The tail is already at the bound. Replacing the last "a" with "bb" would make it one
        // character longer.
        var epoch = Typed(new string('a', KeyboardShadowEpoch.MaximumTailLength));
        var candidate = Candidate(KeyboardShadowEpoch.MaximumTailLength - 1, KeyboardShadowEpoch.MaximumTailLength, "a", "bb");

        Assert.Null(epoch.ProjectReplacement(candidate));
        Assert.Equal("keyboard_range_changed", epoch.ActionOwnershipRejectionReason(
            Suggestion(epoch, candidate), candidate, Target, true));
    }

    [Fact]
    public void ASyntheticCommitBecomesTheTailAsOneOperationThatTheNextRowOwns()
    {
        var epoch = Typed("teh");
        Assert.True(epoch.TryGroundVisualActivity("app", true, "ORDINARY", true, 120, out _));
        var candidate = Candidate(0, 3, "teh", "the");
        var parent = Suggestion(epoch, candidate);
        Assert.Null(epoch.ActionOwnershipRejectionReason(parent, candidate, Target, false));

        // The projection "the " replaces the whole tail and counts as a single operation. So the
        // parent suggestion's sequence no longer matches.
        Assert.True(epoch.CommitSynthetic(epoch.ProjectReplacement(candidate, " ")!));

        Assert.Equal("the ", epoch.Tail);
        Assert.Equal(1, epoch.OperationSequence);
        Assert.Equal("keyboard_revision_changed", epoch.ActionOwnershipRejectionReason(parent, candidate, Target, false));
        // Inserting at 4, the new tail length, is owned by a suggestion built after the commit.
        var next = Candidate(4, 4, "", "cat");
        Assert.Null(epoch.ActionOwnershipRejectionReason(Suggestion(epoch, next), next, Target, false));
    }

    [Fact]
    public void OwnershipNeedsTheSameTargetAndAProvisionalEpochAManualProjection()
    {
        var epoch = Typed("teh");
        var candidate = Candidate(0, 3, "teh", "the");
        var suggestion = Suggestion(epoch, candidate);

        // A provisional epoch is refused unless the last argument is true.
        Assert.Equal("keyboard_epoch_provisional", epoch.ActionOwnershipRejectionReason(suggestion, candidate, Target, false));
        Assert.Null(epoch.ActionOwnershipRejectionReason(suggestion, candidate, Target, true));
        Assert.False(epoch.SameTarget(Target with { NativeFocusHwnd = 99 }));
        Assert.Equal("keyboard_target_changed", epoch.ActionOwnershipRejectionReason(
            suggestion, candidate, Target with { NativeFocusHwnd = 99 }, true));
        Assert.Equal("keyboard_epoch_changed", epoch.ActionOwnershipRejectionReason(
            suggestion with { FieldEpoch = "other" }, candidate, Target, true));
        Assert.Equal("keyboard_provider", epoch.ActionOwnershipRejectionReason(
            suggestion with { ProviderKind = "FOCUSED_UIA" }, candidate, Target, true));
    }

    [Fact]
    public void InvalidationEndsOwnershipAndKeepsTheFirstReasonUntilANewEpochBegins()
    {
        var epoch = Typed("teh");
        Assert.True(epoch.TryGround(Snapshot("teh", 3), "FOCUSED_UIA", 120, out _));
        var candidate = Candidate(0, 3, "teh", "the");
        var suggestion = Suggestion(epoch, candidate);
        var id = epoch.EpochId;

        // The second reason doesn't replace the first, as "keyboard_epoch_mouse" shows below.
        epoch.Invalidate("mouse");
        epoch.Invalidate("pause");

        Assert.Equal((KeyboardEpochPhase.AwaitingReground, id, ""), (epoch.Phase, epoch.EpochId, epoch.Tail));
        Assert.Null(epoch.GroundSnapshot);
        Assert.False(epoch.SameTarget(Target));
        Assert.Null(epoch.ProjectReplacement(candidate));
        Assert.False(epoch.CommitSynthetic("the"));
        Assert.Equal("keyboard_epoch_mouse", epoch.ActionOwnershipRejectionReason(suggestion, candidate, Target, true));
        // Appending to an invalidated epoch throws until Begin starts a new one.
        Assert.Throws<InvalidOperationException>(() => epoch.Append("x"));

        // Begin issues a fresh id and resets the phase, revision and sequence.
        Assert.NotEqual(id, epoch.Begin(Target, 200));
        Assert.Equal((KeyboardEpochPhase.Provisional, 0L, 0L), (epoch.Phase, epoch.BaseRevision, epoch.OperationSequence));
    }

    [Fact]
    public void ALongTailIsRebasedAtATextElementAndAnOversizedElementIsRefused()
    {
        var epoch = Typed(new string('a', KeyboardShadowEpoch.MaximumTailLength - 6) + " word.");

        Assert.Equal(KeyboardTailAppendResult.Rebased, epoch.Append(" e\u0301x"));
        Assert.Equal(KeyboardShadowEpoch.MaximumTailLength, epoch.Tail.Length);
        Assert.Equal(KeyboardExactLeftBoundary.OTHER, epoch.ExactLeftBoundary);
        // Deleting backward removes the whole last text element "x" and leaves the combining pair.
        Assert.True(epoch.TryDeleteBackward());
        Assert.EndsWith("e\u0301", epoch.Tail);

        // A single text element longer than the bound can't fit at all. The append is refused and
        // the tail and phase are unchanged.
        Assert.Equal(KeyboardTailAppendResult.OversizedTextElement,
            epoch.Append("e" + new string('\u0301', KeyboardShadowEpoch.MaximumTailLength)));
        Assert.Equal(KeyboardEpochPhase.Provisional, epoch.Phase);
        Assert.EndsWith("e\u0301", epoch.Tail);
    }
}
