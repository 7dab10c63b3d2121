using Galdeto.IntelliSense.Host;

namespace Galdeto.IntelliSense.Host.Tests;

public sealed class SuccessorLaneSessionTests
{
    // A plan with no segments stands at its displayed boundary from the start, the state a lane
    // reaches once every segment is accepted.
    private static SuccessorLaneSession AtBoundary(SuccessorLaneEnding ending) =>
        new(new SuccessorLanePlan("lane", "parent", "literal", [], ending, null, 0), default!);

    [Fact]
    public void MoreWaitStartsOnceAfterTabReleaseAndEndsWithTheBoundarySuggestion()
    {
        var lane = AtBoundary(SuccessorLaneEnding.More);
        // No wait starts before a Tab release; 0 means no wait began. After a release a wait
        // starts once, and its generation marks which expiry owns it.
        Assert.Equal(0, lane.BeginWaitingForMore());
        lane.ObserveTabRelease();

        var generation = lane.BeginWaitingForMore();
        Assert.True(generation > 0 && lane.WaitingForMore && lane.WaitGeneration == generation);
        Assert.Equal(0, lane.BeginWaitingForMore());
        Assert.True(lane.MoreWaitExpiryOwned(generation));

        // Setting a boundary suggestion ends the wait, so a late expiry of that generation is no
        // longer owned.
        Assert.True(lane.TrySetBoundarySuggestion("next"));
        Assert.False(lane.WaitingForMore);
        Assert.False(lane.MoreWaitExpiryOwned(generation));
    }

    [Fact]
    public void OnlyAMoreLaneWaits()
    {
        var lane = AtBoundary(SuccessorLaneEnding.End);
        lane.ObserveTabRelease();

        Assert.Equal(0, lane.BeginWaitingForMore());
        Assert.False(lane.WaitingForMore);
    }

    [Fact]
    public void AnEmptyMoreBoundaryHasNoTransitionToCompleteAndWaitsInstead()
    {
        var lane = AtBoundary(SuccessorLaneEnding.More);
        lane.ObserveTabRelease();

        Assert.False(lane.TryQueueBoundaryTransition());
        // Completing with nothing queued throws.
        Assert.Throws<InvalidOperationException>(lane.CompleteEmptyBoundaryTransition);
        Assert.True(lane.BeginWaitingForMore() > 0);

        // A boundary withdrawn after its transition was queued completes empty and waits again.
        Assert.True(lane.TrySetBoundarySuggestion("next"));
        Assert.True(lane.TryQueueBoundaryTransition());
        Assert.True(lane.TryClearBoundarySuggestion("next"));
        lane.CompleteEmptyBoundaryTransition();
        Assert.False(lane.BoundaryTransitionQueued);
        Assert.True(lane.BeginWaitingForMore() > 0);
    }

    [Fact]
    public void ALaneSegmentMarkedPresentedIsOwedNoFrameOnTabRelease()
    {
        var replay = new UniversalWritingCoordinator.SuccessorReplay();
        replay.ObserveTabKeyDown();
        replay.ActivateLinear("s2");
        replay.MarkPresented("s2");
        // A segment already presented needs no frame on Tab release, so null is returned. An
        // unpresented segment returns its id.
        Assert.Null(replay.ObserveTabKeyUp());

        replay.ObserveTabKeyDown();
        replay.ActivateLinear("s3");
        Assert.Equal("s3", replay.ObserveTabKeyUp());
    }
}
