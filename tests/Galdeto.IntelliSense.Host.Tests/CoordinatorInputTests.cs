using Galdeto.IntelliSense.Host;

namespace Galdeto.IntelliSense.Host.Tests;

public class CoordinatorInputTests
{
    /// <summary>
    /// Target and Other differ only in their second value, 0x200 against 0x300; that field alone
    /// makes them different targets.
    /// </summary>
    private static readonly KeyboardEpochTarget Target = new(0x100, 0x200, 42, 7, 0x04090409);
    private static readonly KeyboardEpochTarget Other = new(0x100, 0x300, 42, 7, 0x04090409);

    /// <summary>
    /// 38 and 40 are the Windows up and down arrow virtual keys; 37, the left arrow, never chooses.
    /// </summary>
    [Theory]
    [InlineData(38u, true, true, "previous")]
    [InlineData(40u, true, true, "next")]
    [InlineData(40u, true, false, null)]
    [InlineData(38u, false, true, null)]
    [InlineData(37u, true, true, null)]
    public void ArrowsChooseOnlyInAShownPopupWithoutModifiers(uint virtualKey, bool shown, bool noModifier, string? action) =>
        Assert.Equal(action, UniversalWritingCoordinator.CaretPopupArrowAction(virtualKey, !noModifier, shown));

    /// <summary>
    /// Control with Alt is AltGr: it types text when it yields a character, and is a shortcut when
    /// it yields none or when Windows is also held.
    /// </summary>
    [Theory]
    [InlineData(true, true, false, "@", false)]
    [InlineData(true, true, false, null, true)]
    [InlineData(true, true, true, "@", true)]
    [InlineData(true, false, false, "c", true)]
    [InlineData(false, false, false, "a", false)]
    public void AltGrTextIsTypedButEveryOtherCommandModifierMakesAShortcut(
        bool control, bool alt, bool windows, string? typed, bool shortcut) =>
        Assert.Equal(shortcut, UniversalWritingCoordinator.IsCommandShortcut(control, alt, windows, () => typed));

    [Fact]
    public void TypingIntoAGroundedEpochKeepsItsVerificationAttemptWhileProvisionalTypingSupersedesIt()
    {
        // generation is passed by ref; a call may advance it, and the tests compare the returned
        // attempt against it.
        long generation = 5;
        var attempt = UniversalWritingCoordinator.TypingVerificationGeneration(KeyboardEpochPhase.Grounded, ref generation);

        // Two more keys: the probe and the placement check of operation 1 still own operation 3.
        UniversalWritingCoordinator.TypingVerificationGeneration(KeyboardEpochPhase.Grounded, ref generation);
        UniversalWritingCoordinator.TypingVerificationGeneration(KeyboardEpochPhase.Grounded, ref generation);
        // Grounded typing reuses the attempt, so after two more keys the first attempt still owns
        // operation 3.
        Assert.True(UniversalWritingCoordinator.VisualVerificationAttemptOwned(
            attempt, generation, "e1", "e1", 1, 3, KeyboardEpochPhase.Grounded, true, optimisticTyping: true));
        Assert.True(UniversalWritingCoordinator.CoalescedVisualPlacementAttemptOwned(
            attempt, generation, "e1", "e1", 1, 3, 10, 12, KeyboardEpochPhase.Grounded, true));

        // Provisional typing returns a new attempt, which takes ownership away from the grounded
        // one.
        var provisional = UniversalWritingCoordinator.TypingVerificationGeneration(KeyboardEpochPhase.Provisional, ref generation);
        Assert.NotEqual(attempt, provisional);
        Assert.False(UniversalWritingCoordinator.VisualVerificationAttemptOwned(
            attempt, generation, "e1", "e1", 1, 1, KeyboardEpochPhase.Provisional, true));
    }

    [Theory]
    [InlineData(false, false, true)]
    [InlineData(true, false, false)]
    [InlineData(false, true, false)]
    public void PhysicalInputIsProcessedOnlyWhileLiveAndActive(bool stopping, bool paused, bool expected) =>
        Assert.Equal(expected, UniversalWritingCoordinator.ShouldProcessPhysicalInput(stopping, paused));

    /// <summary>
    /// Each rejecting row changes one input: an AwaitingReground phase, event 800 before the epoch
    /// start 900, a reannouncement, or a zero root.
    /// </summary>
    [Theory]
    [InlineData((int)KeyboardEpochPhase.Grounded, 1000u, 0x100L, false, true)]
    [InlineData((int)KeyboardEpochPhase.AwaitingReground, 1000u, 0x100L, false, false)]
    [InlineData((int)KeyboardEpochPhase.Grounded, 800u, 0x100L, false, false)]
    [InlineData((int)KeyboardEpochPhase.Grounded, 1000u, 0x100L, true, false)]
    [InlineData((int)KeyboardEpochPhase.Grounded, 1000u, 0L, false, false)]
    public void FocusEventAcceptance(int phase, uint eventTime, long root, bool reannounce, bool expected) =>
        Assert.Equal(expected, UniversalWritingCoordinator.ShouldAcceptNativeObjectFocusEvent(
            (KeyboardEpochPhase)phase, Target, 0x300, root, 42, eventTime, true, 900u, reannounce));

    /// <summary>
    /// Times are 32-bit ticks: 5 counts as after 0xFFFFFFF0 across the wrap, and a start of 0
    /// accepts any event time.
    /// </summary>
    [Theory]
    [InlineData(100u, 100u, true)]
    [InlineData(99u, 100u, false)]
    [InlineData(5u, 0xFFFFFFF0u, true)]
    [InlineData(0x90000000u, 0u, true)]
    public void FocusEventTimesCompareAcrossTickWrapAndAnUnknownStartBoundsNothing(uint eventTime, uint startedAt, bool atOrAfter) =>
        Assert.Equal(atOrAfter, UniversalWritingCoordinator.NativeObjectFocusAtOrAfterEpoch(eventTime, startedAt));

    /// <summary>
    /// Only hwnd 0x200 (Target's second value), root 0x100 and process 42 together match; changing
    /// any one of them fails.
    /// </summary>
    [Theory]
    [InlineData(0x200L, 0x100L, 42, true)]
    [InlineData(0x100L, 0x100L, 42, false)]
    [InlineData(0x200L, 0x999L, 42, false)]
    [InlineData(0x200L, 0x100L, 43, false)]
    public void FocusEventMatchesOnlyTheTargetsFocusedWindowRootAndProcess(long hwnd, long root, int processId, bool matches)
    {
        Assert.Equal(matches, UniversalWritingCoordinator.NativeObjectFocusMatchesCurrentTarget(Target, hwnd, root, processId));
        // With no current target nothing matches.
        Assert.False(UniversalWritingCoordinator.NativeObjectFocusMatchesCurrentTarget(null, hwnd, root, processId));
    }

    [Fact]
    public void ReannouncementIsTheSameObjectWhateverItsEpochAndTime()
    {
        // Only epoch and event time change below, and it is still the same object; a different
        // ChildId makes it another object.
        var first = new NativeObjectFocusEventStamp("e1", 12, 11, 13, -4, 7, 21, 100);

        Assert.True(UniversalWritingCoordinator.NativeObjectFocusReannouncesSameObject(first, first with { EpochId = "e2", EventTime = 900 }));
        Assert.False(UniversalWritingCoordinator.NativeObjectFocusReannouncesSameObject(first, first with { ChildId = 8 }));
        Assert.False(UniversalWritingCoordinator.NativeObjectFocusReannouncesSameObject(null, first));
    }

    /// <summary>
    /// The transition owns the epoch only while its id matches and the phase is still Grounded.
    /// </summary>
    [Theory]
    [InlineData("e1", (int)KeyboardEpochPhase.Grounded, true)]
    [InlineData("e2", (int)KeyboardEpochPhase.Grounded, false)]
    [InlineData("e1", (int)KeyboardEpochPhase.AwaitingReground, false)]
    public void TransitionOwnsOnlyItsLiveEpoch(string epochId, int phase, bool expected) =>
        Assert.Equal(expected, UniversalWritingCoordinator.NativeObjectFocusTransitionOwnsEpoch(
            new NativeObjectFocusTransition(1, "e1", Target), epochId, (KeyboardEpochPhase)phase));

    [Fact]
    public void TabOwnershipFollowsLiveEpochAndTarget()
    {
        Assert.True(UniversalWritingCoordinator.KeyboardEpochRetainsTabOwnership(KeyboardEpochPhase.Grounded, Target, Target));
        // A null current target does not take ownership away; only a different target or a
        // non-Grounded phase does.
        Assert.True(UniversalWritingCoordinator.KeyboardEpochRetainsTabOwnership(KeyboardEpochPhase.Grounded, Target, null));
        Assert.False(UniversalWritingCoordinator.KeyboardEpochRetainsTabOwnership(KeyboardEpochPhase.Grounded, Target, Other));
        Assert.False(UniversalWritingCoordinator.KeyboardEpochRetainsTabOwnership(KeyboardEpochPhase.AwaitingReground, Target, Target));
        // Without an epoch target there is nothing to own.
        Assert.False(UniversalWritingCoordinator.KeyboardEpochRetainsTabOwnership(KeyboardEpochPhase.Grounded, null, null));
    }

    /// <summary>
    /// While replaying, focus noise is ignored only when the replay owns it and either the target
    /// still matches or the event repeats the previous one.
    /// </summary>
    [Theory]
    [InlineData(true, true, false, false, true)]
    [InlineData(true, false, true, true, true)]
    [InlineData(true, false, true, false, false)]
    [InlineData(false, true, true, true, false)]
    public void HeldReplayIgnoresOnlyItsOwnFocusNoise(bool owns, bool targetMatches, bool hasPrevious, bool duplicate, bool expected) =>
        Assert.Equal(expected, UniversalWritingCoordinator.ShouldIgnoreNativeObjectFocusDuringHeldSuccessorReplay(
            owns, Target, Target, targetMatches, hasPrevious, duplicate));

    /// <summary>
    /// A transition without a target is a focus loss and counts as a change, as does another
    /// target; the same target gives null.
    /// </summary>
    [Fact]
    public void FocusLossAndTargetChangeAlwaysChangeTheField()
    {
        Assert.True(UniversalWritingCoordinator.NativeObjectFocusChangedField(
            new NativeObjectFocusTransition(1, "e1"), null, Target, "abc"));
        Assert.True(UniversalWritingCoordinator.NativeObjectFocusChangedField(
            new NativeObjectFocusTransition(1, "e1", Target, "f"), null, Other, "abc"));
        Assert.Null(UniversalWritingCoordinator.NativeObjectFocusChangedField(
            new NativeObjectFocusTransition(1, "e1", Target, "f"), null, Target, "abc"));
    }

    [Fact]
    public void CaretCarrierFallsBackToForegroundWindow()
    {
        // The window handle is written in hex: the first value 0x100 gives "hwnd-100", not
        // "hwnd-256"; with neither present the id is empty.
        Assert.Equal("hwnd-100", UniversalWritingCoordinator.CaretGeometryCarrierId(null, Target));
        Assert.Equal("", UniversalWritingCoordinator.CaretGeometryCarrierId(null, null));
    }
}
