using Galdeto.IntelliSense.Host;

namespace Galdeto.IntelliSense.Host.Tests;

public sealed class CorrectionReversalTests
{
    /// <summary>
    /// Five distinct values, so a swapped field shows up as a mismatch.
    /// </summary>
    private static readonly KeyboardEpochTarget Target = new(11, 12, 13, 14, 15);

    private static UiaSnapshot Snapshot(string text, int caret) =>
        new(13, 11, 12, "app", "resource", "field", "carrier", "Edit", "ControlType.Edit", "EDIT",
            "ORDINARY_TEXT", "ORDINARY", "en-US", "en-US", "en-US", "UIA", "ORDINARY", "NONE",
            false, true, false, text, caret, caret, caret,
            null, null, null, null, null, null, null, null, null, null, null, null,
            "TextPattern", false, "state", "geometry");

    private static KeyboardShadowEpoch Grounded(string tail)
    {
        var epoch = new KeyboardShadowEpoch();
        epoch.Begin(Target, 100);
        epoch.Append(tail);
        // The snapshot reads back exactly the typed tail with the caret at its end, so grounding
        // succeeds.
        Assert.True(epoch.TryGround(Snapshot(tail, tail.Length), "FOCUSED_UIA", 120, out _));
        return epoch;
    }

    /// <summary>An automatic "teh" to "the" fix prepared against the epoch; postCaret 4 is the split form.</summary>
    private static PreparedSuggestion Automatic(KeyboardShadowEpoch epoch, int postCaret = 3) =>
        new("s1", "KEYBOARD_SHADOW", "app", "resource", "keyboard-" + epoch.EpochId, epoch.EpochId,
            epoch.BaseRevision, epoch.BaseRevision, epoch.OperationSequence, epoch.Tail.Length, "",
            epoch.Tail.Length, epoch.Tail.Length, "TYPING", "SPELLING_CORRECTION", true, 0, " ", new[] { ",", "..." },
            "en", 0.9, "TYPO",
            new[]
            {
                new PreparedCandidate("l1", "f", "v", "the", "the", "teh", 0, 3, postCaret, false, "teh", "",
                    "WORD", "LOCAL", "", "app", "", 1, "SPELLING_CORRECTION", "TYPO", true)
            },
            0, new PhysicalBounds(0, 0, 1, 1), new PhysicalBounds(0, 0, 1, 1), new PhysicalBounds(0, 0, 1, 1), 1000);

    /// <summary>
    /// Matching is exact: " " and the listed "," and "..." are eligible, while "." is not, though
    /// it starts "...", and neither is an empty string.
    /// </summary>
    [Theory]
    [InlineData(" ", true)]
    [InlineData(",", true)]
    [InlineData("...", true)]
    [InlineData("'", false)]
    [InlineData(".", false)]
    [InlineData("", false)]
    public void OnlyABoundaryTheSuggestionNamesStartsAnAutomaticCorrection(string typed, bool eligible) =>
        Assert.Equal(eligible, UniversalWritingCoordinator.AutomaticBoundaryEligible(Automatic(Grounded("teh")), typed));

    /// <summary>
    /// Expiry 1000 is inclusive, so 1000.5 is late; focus 2, input 5 and the text "you there" with
    /// caret 4 must all still hold.
    /// </summary>
    [Theory]
    [InlineData(1000, 2, 5, "you there", 4, true)]
    [InlineData(1000.5, 2, 5, "you there", 4, false)]
    [InlineData(1000, 3, 5, "you there", 4, false)]
    [InlineData(1000, 2, 6, "you there", 4, false)]
    [InlineData(1000, 2, 5, "u there", 2, false)]
    [InlineData(1000, 2, 5, "you there", 3, false)]
    [InlineData(1000, 2, 5, null, 4, false)]
    public void ACorrectionLeaseHoldsForTheNextKeyOnTheCorrectedFieldUntilItExpires(
        double now, long focus, long input, string? text, int caret, bool live)
    {
        // "u" at 0..3 became "you" plus the boundary " ", leaving the caret at 3 + 1 = 4.
        var lease = new CorrectionReversalLease("a1", "field", "uia-field", "epoch", 1, 2, "u", "you", " ",
            0, 3, 4, "you there", "signature", "unicode", 5, 1000);

        Assert.Equal(live, UniversalWritingCoordinator.CorrectionReversalLive(
            lease, now, 1, focus, input, text is null ? null : Snapshot(text, caret)));
    }

    [Fact]
    public void AnOwnedBoundaryAppliesTheKeyboardCorrectionAndItsLeaseRestoresTheTail()
    {
        var epoch = Grounded("teh");

        Assert.Equal(KeyboardAutomaticApplyDisposition.Applied, UniversalWritingCoordinator.PlanKeyboardAutomaticBoundary(
            epoch, Automatic(epoch), Target, " ", out var boundary, out var projection, out var reason));
        Assert.Equal((" ", "the ", null), (boundary, projection, reason));
        // The projection has to be committed first; the lease below names the operation sequence
        // that results.
        Assert.True(epoch.CommitSynthetic(projection!));
        var lease = new KeyboardShadowReversalLease("s1", epoch.EpochId, epoch.OperationSequence, 11, 12,
            "teh", "the", boundary, 0, 1000);

        Assert.True(UniversalWritingCoordinator.KeyboardReversalLive(lease, 1000, 11, 12, epoch.EpochId, epoch.OperationSequence));
        Assert.False(UniversalWritingCoordinator.KeyboardReversalLive(lease, 1001, 11, 12, epoch.EpochId, epoch.OperationSequence));
        Assert.False(UniversalWritingCoordinator.KeyboardReversalLive(lease, 1000, 11, 12, epoch.EpochId, epoch.OperationSequence + 1));
        Assert.False(UniversalWritingCoordinator.KeyboardReversalLive(lease, 1000, 11, 99, epoch.EpochId, epoch.OperationSequence));
        // Reversal restores "teh " with the caret at 4; once the tail has gained a character it
        // returns null.
        Assert.Equal(("teh ", 4), CorrectionTextTransaction.Reverse(
            UniversalWritingCoordinator.KeyboardTailReversalLease(lease, epoch.Tail)));
        Assert.Null(CorrectionTextTransaction.Reverse(
            UniversalWritingCoordinator.KeyboardTailReversalLease(lease, epoch.Tail + "x")));
    }

    [Fact]
    public void AFixPreparedAfterItsBoundaryWasTypedAppliesOverTheBoundaryTheTailHolds()
    {
        // The boundary is already in the tail; with postCaret 4 the fix covers it, and an empty
        // typed boundary still yields " ".
        var epoch = Grounded("teh ");

        Assert.Equal(KeyboardAutomaticApplyDisposition.Applied, UniversalWritingCoordinator.PlanKeyboardAutomaticBoundary(
            epoch, Automatic(epoch, postCaret: 4), Target, "", out var boundary, out var projection, out _));
        Assert.Equal((" ", "the "), (boundary, projection));
    }

    [Fact]
    public void ABoundaryPassesThroughUntouchedUnlessTheEpochOwnsANamedAutomaticCorrection()
    {
        var epoch = Grounded("teh");
        var action = Automatic(epoch);
        var provisional = new KeyboardShadowEpoch();
        provisional.Begin(Target, 100);
        provisional.Append("teh");

        // "'" is not a named boundary, and a never-grounded epoch does not own the fix; both give
        // NotAttempted.
        Assert.Equal(KeyboardAutomaticApplyDisposition.NotAttempted, UniversalWritingCoordinator.PlanKeyboardAutomaticBoundary(
            epoch, action, Target, "'", out _, out _, out _));
        Assert.Equal(KeyboardAutomaticApplyDisposition.NotAttempted, UniversalWritingCoordinator.PlanKeyboardAutomaticBoundary(
            provisional, Automatic(provisional), Target, " ", out _, out _, out _));
        // Typing then deleting restores the text but moves the revision, so the prepared fix is
        // stale.
        epoch.Append("x");
        epoch.TryDeleteBackward();
        var stale = UniversalWritingCoordinator.PlanKeyboardAutomaticBoundary(
            epoch, action, Target, " ", out _, out var projection, out var reason);

        Assert.Equal(KeyboardAutomaticApplyDisposition.PassThroughAfterTerminalReceipt, stale);
        Assert.True(UniversalWritingCoordinator.ShouldPassThroughKeyboardBoundary(stale));
        Assert.Equal(("keyboard_revision_changed", null), (reason, projection));
    }
}
