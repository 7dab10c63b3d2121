/*
 * Tracks how far one lane plan has been accepted and what happens once all its segments are used.
 * Accepted suggestions advance the count only in plan order, and equality with the segment count
 * marks the displayed boundary. At the boundary, a boundary suggestion can be set once, replaced
 * or cleared. Each of these bumps the wait generation and ends any more-wait, so an expiry
 * carrying an older generation is no longer owned. A tab release must be observed before a
 * more-wait can begin or a boundary transition can be queued.
 */
namespace Galdeto.IntelliSense.Host;

internal sealed class SuccessorLaneSession(
    SuccessorLanePlan plan,
    KeyboardEpochTarget target)
{
    /// <summary>
    /// Holds the wait generation; it only grows, wrapping back to 1, and zero means no wait was
    /// ever started.
    /// </summary>
    private long moreWaitGeneration;

    internal SuccessorLanePlan Plan { get; } = plan;
    internal KeyboardEpochTarget Target { get; } = target;
    internal int AcceptedSegmentCount { get; private set; }
    internal string? BoundarySuggestionId { get; private set; }
    internal bool TabReleaseObserved { get; private set; }
    internal bool WaitingForMore { get; private set; }
    /// <summary>
    /// The generation of the latest more-wait; zero until the first wait or boundary change.
    /// </summary>
    internal long WaitGeneration => moreWaitGeneration;
    internal bool BoundaryTransitionQueued { get; private set; }
    internal bool AtDisplayedBoundary => AcceptedSegmentCount == Plan.Segments.Count;
    internal bool CanStageFreshRefill =>
        AtDisplayedBoundary && Plan.Ending == SuccessorLaneEnding.More;
    internal bool AcceptsFirstFreshRefill =>
        CanStageFreshRefill && BoundarySuggestionId is null;
    /// <summary>
    /// Null once all segments are accepted. Otherwise it is the id of the next segment to accept.
    /// </summary>
    internal string? CurrentSuggestionId => AtDisplayedBoundary
        ? null
        : Plan.Segments[AcceptedSegmentCount].SuggestionId;

    /// <summary>
    /// Matches only the next unaccepted segment; after one accepted segment, only the second
    /// segment's suggestion and literal ids qualify.
    /// </summary>
    internal bool Owns(PreparedSuggestion suggestion, PreparedCandidate accepted)
    {
        if (AtDisplayedBoundary)
        {
            return false;
        }
        var segment = Plan.Segments[AcceptedSegmentCount];
        return suggestion.SuggestionId == segment.SuggestionId &&
            accepted.LiteralId == segment.LiteralId;
    }

    internal bool TryAdvance(PreparedSuggestion suggestion, PreparedCandidate accepted)
    {
        if (!Owns(suggestion, accepted))
        {
            return false;
        }
        AcceptedSegmentCount++;
        return true;
    }

    /// <summary>
    /// Checks only the suggestion id and a single candidate, not the literal.
    /// </summary>
    internal bool NextActionMatches(PreparedSuggestion suggestion)
    {
        var currentSuggestionId = CurrentSuggestionId;
        return currentSuggestionId is not null &&
            suggestion.SuggestionId == currentSuggestionId &&
            suggestion.Candidates.Count == 1;
    }

    /// <summary>
    /// Works only once per boundary, while no boundary suggestion is set, and for any ending.
    /// </summary>
    internal bool TrySetBoundarySuggestion(string suggestionId)
    {
        if (!AtDisplayedBoundary ||
            string.IsNullOrWhiteSpace(suggestionId) ||
            BoundarySuggestionId is not null)
        {
            return false;
        }
        BoundarySuggestionId = suggestionId;
        InvalidateMoreWait();
        return true;
    }

    /// <summary>
    /// Needs a More ending, the expected current id and a different new id.
    /// </summary>
    internal bool TryReplaceBoundarySuggestion(string expectedSuggestionId, string suggestionId)
    {
        if (!CanStageFreshRefill ||
            string.IsNullOrWhiteSpace(suggestionId) ||
            BoundarySuggestionId != expectedSuggestionId ||
            suggestionId == expectedSuggestionId)
        {
            return false;
        }
        BoundarySuggestionId = suggestionId;
        InvalidateMoreWait();
        return true;
    }

    internal bool TryClearBoundarySuggestion(string expectedSuggestionId)
    {
        if (!AtDisplayedBoundary || BoundarySuggestionId != expectedSuggestionId)
        {
            return false;
        }
        BoundarySuggestionId = null;
        InvalidateMoreWait();
        return true;
    }

    /// <summary>
    /// Throws unless a transition was queued at the boundary with no boundary suggestion.
    /// </summary>
    internal void CompleteEmptyBoundaryTransition()
    {
        if (!AtDisplayedBoundary ||
            BoundarySuggestionId is not null ||
            !BoundaryTransitionQueued)
        {
            throw new InvalidOperationException("successor_lane_nonempty_boundary_transition");
        }
        BoundaryTransitionQueued = false;
    }

    /// <summary>
    /// Throws if called before every segment is accepted.
    /// </summary>
    internal void ObserveTabRelease()
    {
        if (!AtDisplayedBoundary)
        {
            throw new InvalidOperationException("successor_lane_release_before_completion");
        }
        TabReleaseObserved = true;
    }

    /// <summary>
    /// Returns 0 when no wait starts, which MoreWaitExpiryOwned never accepts. A wait starts only
    /// after tab release at a More boundary with no boundary suggestion and no wait already
    /// running.
    /// </summary>
    internal long BeginWaitingForMore()
    {
        if (!TabReleaseObserved || !AcceptsFirstFreshRefill || WaitingForMore)
        {
            return 0;
        }
        moreWaitGeneration = NextGeneration(moreWaitGeneration);
        WaitingForMore = true;
        return moreWaitGeneration;
    }

    internal bool MoreWaitExpiryOwned(long generation)
    {
        return generation > 0 &&
            WaitingForMore &&
            BoundarySuggestionId is null &&
            moreWaitGeneration == generation;
    }

    /// <summary>
    /// A More ending needs a boundary suggestion before it can queue; Selected and Exhausted
    /// endings can queue without one.
    /// </summary>
    internal bool TryQueueBoundaryTransition()
    {
        if (!TabReleaseObserved ||
            !AtDisplayedBoundary ||
            BoundaryTransitionQueued ||
            (Plan.Ending == SuccessorLaneEnding.More && BoundarySuggestionId is null))
        {
            return false;
        }
        BoundaryTransitionQueued = true;
        return true;
    }

    private void InvalidateMoreWait()
    {
        moreWaitGeneration = NextGeneration(moreWaitGeneration);
        WaitingForMore = false;
    }

    /// <summary>
    /// Wraps from the maximum to 1, skipping zero and negatives so zero keeps meaning no wait.
    /// </summary>
    private static long NextGeneration(long generation)
    {
        return generation == long.MaxValue ? 1 : generation + 1;
    }
}
