using Galdeto.IntelliSense.Host;

namespace Galdeto.IntelliSense.Host.Tests;

public class CoordinatorInputTests
{
    private static readonly KeyboardEpochTarget Target = new(0x100, 0x200, 42, 7, 0x04090409);
    private static readonly KeyboardEpochTarget Other = new(0x100, 0x300, 42, 7, 0x04090409);

    [Theory]
    [InlineData(9u, true)]
    [InlineData(13u, true)]
    [InlineData(37u, true)]
    [InlineData(46u, true)]
    [InlineData(65u, false)]
    [InlineData(8u, false)]
    [InlineData(32u, false)]
    public void NavigationKeysPassThrough(uint virtualKey, bool navigation)
    {
        Assert.Equal(navigation, UniversalWritingCoordinator.IsNavigationKey(virtualKey));
        Assert.False(UniversalWritingCoordinator.IsModifierKey(virtualKey));
    }

    [Theory]
    [InlineData(false, false, true)]
    [InlineData(true, false, false)]
    [InlineData(false, true, false)]
    public void PhysicalInputIsProcessedOnlyWhileLiveAndActive(bool stopping, bool paused, bool expected) =>
        Assert.Equal(expected, UniversalWritingCoordinator.ShouldProcessPhysicalInput(stopping, paused));

    [Theory]
    [InlineData(2, 1000u, 900u, false, true)]
    [InlineData(1, 1000u, 900u, false, true)]
    [InlineData(2, 800u, 900u, false, false)]
    [InlineData(2, 1000u, 900u, true, false)]
    [InlineData(3, 1000u, 900u, false, false)]
    [InlineData(0, 1000u, 900u, false, false)]
    public void FocusEventAcceptance(int phase, uint eventTime, uint epochTime, bool reannounce, bool expected) =>
        Assert.Equal(expected, UniversalWritingCoordinator.ShouldAcceptNativeObjectFocusEvent(
            (KeyboardEpochPhase)phase, Target, 0x300, 0x100, 42, eventTime, true, epochTime, reannounce));

    [Fact]
    public void FocusEventAfterTickWrapIsNotOlderThanEpoch() =>
        Assert.True(UniversalWritingCoordinator.ShouldAcceptNativeObjectFocusEvent(
            KeyboardEpochPhase.Grounded, Target, 0x300, 0x100, 42, 5u, true, uint.MaxValue - 5, false));

    [Theory]
    [InlineData("e1", 2, true)]
    [InlineData("e1", 5, true)]
    [InlineData("e2", 2, false)]
    [InlineData("e1", 3, false)]
    public void TransitionOwnsOnlyItsLiveEpoch(string epochId, int phase, bool expected) =>
        Assert.Equal(expected, UniversalWritingCoordinator.NativeObjectFocusTransitionOwnsEpoch(
            new NativeObjectFocusTransition(1, "e1", Target), epochId, (KeyboardEpochPhase)phase));

    [Fact]
    public void TabOwnershipFollowsLiveEpochAndTarget()
    {
        Assert.True(UniversalWritingCoordinator.KeyboardEpochRetainsTabOwnership(KeyboardEpochPhase.Grounded, Target, Target));
        Assert.True(UniversalWritingCoordinator.KeyboardEpochRetainsTabOwnership(KeyboardEpochPhase.Grounded, Target, null));
        Assert.False(UniversalWritingCoordinator.KeyboardEpochRetainsTabOwnership(KeyboardEpochPhase.Grounded, Target, Other));
        Assert.False(UniversalWritingCoordinator.KeyboardEpochRetainsTabOwnership(KeyboardEpochPhase.AwaitingReground, Target, Target));
        Assert.False(UniversalWritingCoordinator.KeyboardEpochRetainsTabOwnership(KeyboardEpochPhase.Grounded, null, null));
    }

    [Theory]
    [InlineData(true, true, false, false, true)]
    [InlineData(true, false, true, true, true)]
    [InlineData(true, false, true, false, false)]
    [InlineData(false, true, true, true, false)]
    public void HeldReplayIgnoresOnlyItsOwnFocusNoise(bool owns, bool targetMatches, bool hasPrevious, bool duplicate, bool expected) =>
        Assert.Equal(expected, UniversalWritingCoordinator.ShouldIgnoreNativeObjectFocusDuringHeldSuccessorReplay(
            owns, Target, Target, targetMatches, hasPrevious, duplicate));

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
        Assert.Equal("hwnd-100", UniversalWritingCoordinator.CaretGeometryCarrierId(null, Target));
        Assert.Equal("", UniversalWritingCoordinator.CaretGeometryCarrierId(null, null));
    }
}
