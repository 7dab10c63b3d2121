using System.IO;
using System.Text.Json;
using System.Windows.Threading;

namespace Galdeto.IntelliSense.Host;

internal sealed partial class UniversalWritingCoordinator : IDisposable
{
    /// <summary>
    /// Returns the id of the suggestion that became prepared after the commit, or null when nothing
    /// follows. Cases are tried in a fixed order: a new passage, then the active lane, then the
    /// ordinary cached successor, and the first that applies decides the result.
    /// </summary>
    private string? ActivateSuccessorAfterKeyboardCommit(
        PreparedSuggestion acceptedAction,
        PreparedCandidate acceptedCandidate,
        CachedSuccessorHandoff? cached,
        KeyboardEpochTarget target)
    {
        if (!acceptedAction.AllowsImmediateSuccessor(acceptedCandidate))
        {
            return null;
        }

        // A started passage presents its own follow-up through PresentSuccessorPassage, so null is
        // returned and no cached successor is activated alongside it.
        if (TryBeginSuccessorPassage(
                acceptedAction,
                acceptedCandidate,
                target,
                rootInsertionCommitted: true) is not null)
        {
            return null;
        }

        // The field is read once into a local so every later step in this branch works on the same
        // lane even if the field is replaced meanwhile.
        SuccessorLaneSession? laneSession = successorLane;
        if (laneSession is not null)
        {
            // When the accepted action is not the lane's expected next segment, the lane is
            // dropped and the ordinary cached successor is tried. If that also yields nothing, the
            // replay chain for this field epoch is completed so replay does not keep waiting on
            // it.
            if (!laneSession.TryAdvance(acceptedAction, acceptedCandidate))
            {
                CancelSuccessorLaneForReplayFallback();
                var fallbackSuggestionId = ActivateOrdinaryCachedSuccessor(cached, target);
                if (fallbackSuggestionId is null)
                {
                    successorReplay.CompleteChain(target, acceptedAction.FieldEpoch);
                }
                return fallbackSuggestionId;
            }

            // Mid-lane, the cached successor is used only when it is the lane's next action and
            // activates. Otherwise the lane is torn down and the chain completed, and null is
            // returned.
            if (!laneSession.AtDisplayedBoundary)
            {
                if (cached is null ||
                    !laneSession.NextActionMatches(cached.Suggestion) ||
                    !ActivateCachedSuccessor(cached.Suggestion, cached.Continuation, target))
                {
                    CancelSuccessorLaneForReplayFallback();
                    successorReplay.CompleteChain(target, acceptedAction.FieldEpoch);
                    return null;
                }
                ClearCaretShellOwner();
                if (overlay.IsSuccessorLaneActive)
                {
                    // The overlay shows the new accepted count and the newly prepared suggestion
                    // as the current lane segment.
                    overlay.AdvanceSuccessorLane(
                        laneSession.Plan.LaneId,
                        laneSession.AcceptedSegmentCount,
                        laneSession.CurrentSuggestionId);
                    // A segment painted in the lane is presented, so Tab release owes it no frame.
                    if (overlay.DisplaysSuggestion(cached.Suggestion.SuggestionId))
                    {
                        MarkSuggestionPresented(cached.Suggestion, Volatile.Read(ref presentationGeneration));
                    }
                }
                return cached.Suggestion.SuggestionId;
            }

            // At the displayed boundary, stopAtDisplayedBoundary keeps ActivateCachedSuccessor
            // from starting linear replay or posting a deferred paint, so the suggestion is only
            // prepared and recorded as the boundary suggestion.
            string? boundarySuggestionId = null;
            if (cached is not null &&
                ActivateCachedSuccessor(
                    cached.Suggestion,
                    cached.Continuation,
                    target,
                    stopAtDisplayedBoundary: true))
            {
                boundarySuggestionId = cached.Suggestion.SuggestionId;
            }
            else
            {
                // A lane boundary must stop immediately. Do not reconstruct the
                // next segment on the accepting key event; Tab needs causal key-up.
                successorReplay.BlockUntilTabKeyUp();
            }
            // A boundary suggestion is recorded on the lane. With none, an exhausted plan ends the
            // chain, while other endings leave it to the Tab key-up block set above.
            if (boundarySuggestionId is not null)
            {
                laneSession.TrySetBoundarySuggestion(boundarySuggestionId);
            }
            else if (laneSession.Plan.Ending == SuccessorLaneEnding.Exhausted)
            {
                // A word-boundary passage must not silently discover an
                // independent second cached branch.
                successorReplay.CompleteChain(target, acceptedAction.FieldEpoch);
            }
            // Both boundary outcomes advance the overlay lane with a null current id, so no
            // further segment is shown as actionable.
            ClearCaretShellOwner();
            if (overlay.IsSuccessorLaneActive)
            {
                overlay.AdvanceSuccessorLane(
                    laneSession.Plan.LaneId,
                    laneSession.AcceptedSegmentCount,
                    null);
            }
            return boundarySuggestionId;
        }

        // Read before ActivateOrdinaryCachedSuccessor, which can call
        // successorReplay.ActivateLinear and so change this flag.
        var wasLinearReplayActive = successorReplay.LinearReplayActive;
        var ordinarySuggestionId = ActivateOrdinaryCachedSuccessor(cached, target);
        // The chain is completed only when a linear replay was already running and found no
        // successor to continue with.
        if (ordinarySuggestionId is null && wasLinearReplayActive)
        {
            successorReplay.CompleteChain(target, acceptedAction.FieldEpoch);
        }
        // A lane starts only for a non-word-completion acceptance in caret mode whose cached lane
        // plan begins with the suggestion just activated. For example, if the plan's first segment
        // id is "s1" and "s1" was activated, a lane is created; any other id returns the plain
        // successor.
        if (acceptedAction.IsWordCompletion ||
            ordinarySuggestionId is null ||
            cached?.LanePlan is not { } lanePlan ||
            presentationMode != SuggestionPresentationMode.Caret ||
            lanePlan.Segments[0].SuggestionId != ordinarySuggestionId)
        {
            return ordinarySuggestionId;
        }

        // The lane is stored before the paint is posted. PresentSuccessorLane compares by
        // reference, so a lane replaced in between turns the posted call into a no-op.
        var lane = new SuccessorLaneSession(lanePlan, target);
        successorLane = lane;
        ClearCaretShellOwner();
        CancelCaretGeometryRefresh();
        dispatcher.BeginInvoke(
            DispatcherPriority.Send,
            () => PresentSuccessorLane(lane));
        return ordinarySuggestionId;
    }

    /// <summary>
    /// Returns the new session, or null when no passage starts. rootInsertionCommitted false
    /// publishes ROOT_PENDING until ConfirmSuccessorPassageRootInsertion runs, and an
    /// activationInputTime of 0 means the caller did not know it.
    /// </summary>
    private SuccessorPassageSession? TryBeginSuccessorPassage(
        PreparedSuggestion acceptedAction,
        PreparedCandidate acceptedCandidate,
        KeyboardEpochTarget target,
        bool rootInsertionCommitted,
        uint activationInputTime = 0)
    {
        // Only one passage may exist at a time, and only in caret mode for a non-word-completion
        // candidate that carries a passage plan on a matching or unknown route.
        if (acceptedAction.IsWordCompletion ||
            acceptedCandidate.SuccessorPassage is not { } plan ||
            presentationMode != SuggestionPresentationMode.Caret ||
            successorPassage is not null ||
            !SuccessorPassageRouteMatchesOrUnknown(target, CurrentKeyboardTarget()))
        {
            return null;
        }

        // For keyboard-shadow actions, the epoch's target, its id and a tail ending in the plan's
        // owned suffix are all checked inside keyboardEpochGate, so the three checks see one
        // consistent epoch.
        if (acceptedAction.ProviderKind == "KEYBOARD_SHADOW")
        {
            bool routeVisible;
            lock (keyboardEpochGate)
            {
                routeVisible = keyboardEpoch.SameTarget(target) &&
                    keyboardEpoch.EpochId == acceptedAction.FieldEpoch &&
                    keyboardEpoch.Tail.EndsWith(plan.ReplaceOwnedSuffix, StringComparison.Ordinal);
                // The epoch start time is used only when the caller passed 0 and that start time
                // is known.
                if (activationInputTime == 0 && keyboardEpochInputTimeKnown)
                {
                    activationInputTime = keyboardEpochStartedAtInputTime;
                }
            }
            if (!routeVisible)
            {
                return null;
            }
        }

        // The last native focus event is kept only if it matches the passage route; otherwise the
        // session receives null.
        NativeObjectFocusEventStamp? nativeEvent;
        lock (nativeObjectFocusGate)
        {
            nativeEvent = lastObservedNativeObjectFocusEvent;
            if (nativeEvent is not null && !SuccessorPassageFocusEventMatchesRoute(
                    target,
                    target,
                    nativeEvent.Hwnd,
                    nativeEvent.RootHwnd,
                    nativeEvent.ProcessId))
            {
                nativeEvent = null;
            }
        }

        // The commit generation is bumped once for each passage that is created here.
        Interlocked.Increment(ref successorPassageCommitGeneration);
        var passage = new SuccessorPassageSession(
            plan,
            target,
            acceptedAction.ProviderKind,
            acceptedAction.FieldEpoch,
            Volatile.Read(ref insertionInputGeneration),
            activationInputTime,
            nativeEvent,
            rootInsertionCommitted);
        // The passage replaces any lane, and the cached tapes, lane plans and parent id are
        // cleared, so none of the earlier cached successors remain to be activated.
        successorPassage = passage;
        successorLane = null;
        cachedSuccessorTapes.Clear();
        cachedSuccessorLanePlans.Clear();
        cachedSuccessorParentId = null;
        ClearCaretShellOwner();
        CancelCaretGeometryRefresh();
        // Painting is posted to the dispatcher; PresentSuccessorPassage re-checks that this
        // passage is still current.
        dispatcher.BeginInvoke(DispatcherPriority.Send, () => PresentSuccessorPassage(passage));
        PublishSuccessorPassageState(passage, rootInsertionCommitted ? "ACTIVE" : "ROOT_PENDING");
        return passage;
    }

    /// <summary>
    /// Returns false when the passage is no longer current or the commit route is not owned.
    /// Otherwise ACTIVE is published only when ConfirmRootInsertion returns true, and a commit
    /// requested while the root was pending is started now.
    /// </summary>
    private bool ConfirmSuccessorPassageRootInsertion(SuccessorPassageSession passage)
    {
        if (!ReferenceEquals(successorPassage, passage) ||
            !SuccessorPassageCommitRouteOwned(passage.Target, CurrentKeyboardTarget()))
        {
            return false;
        }
        if (passage.ConfirmRootInsertion())
        {
            PublishSuccessorPassageState(passage, "ACTIVE");
        }
        if (passage.CommitRequested)
        {
            TryStartSuccessorPassageCommit(passage);
        }
        return true;
    }

    /// <summary>
    /// Publishes a summary of the plan. For segments "ab" and "cde" it reports segments 2 and
    /// exact_utf16_units 5, with the termination name in upper case.
    /// </summary>
    private static void PublishSuccessorPassageState(
        SuccessorPassageSession passage,
        string status)
    {
        HostProtocol.Write("successor_passage", new
        {
            passage_id = passage.Plan.PassageId,
            status,
            segments = passage.Plan.Segments.Count,
            exact_utf16_units = passage.Plan.Segments.Sum(segment => segment.ExactText.Length),
            termination = passage.Plan.Termination.ToString().ToUpperInvariant()
        });
    }

    /// <summary>
    /// Handles a caret-mode candidate that carried a passage plan for which no passage started. The
    /// overlay is cleared and replay blocked until Tab key-up, instead of falling back to an
    /// ordinary successor.
    /// </summary>
    private void FinishUnactivatedSuccessorPassage(PreparedCandidate acceptedCandidate)
    {
        if (acceptedCandidate.SuccessorPassage is null ||
            successorPassage is not null ||
            presentationMode != SuggestionPresentationMode.Caret)
        {
            return;
        }
        ClearCaretShellOwner();
        overlay.ClearNow();
        // Do not start a cache or linear successor derived from an anchor
        // another application-owned candidate may already have changed.
        successorReplay.BlockUntilTabKeyUp();
    }

    /// <summary>
    /// Runs later on the dispatcher, so it re-checks disposed, paused and passage identity. If the
    /// overlay refuses the lane, the passage is cancelled and a FAILED status is published.
    /// </summary>
    private void PresentSuccessorPassage(SuccessorPassageSession passage)
    {
        if (disposed || paused || !ReferenceEquals(successorPassage, passage))
        {
            return;
        }
        var displayPlan = passage.Plan.DisplayPlan;
        var actionableSuggestionId = SuccessorPassageActionableSuggestionId(
            displayPlan,
            passage.SelectedSegmentCount);
        if (overlay.ShowSuccessorLane(
                displayPlan,
                passage.SelectedSegmentCount,
                actionableSuggestionId))
        {
            return;
        }
        CancelSuccessorPassage(passage, "presentation_failed");
        HostProtocol.Write("successor_passage", new
        {
            passage_id = passage.Plan.PassageId,
            status = "FAILED",
            reason = "PRESENTATION_FAILED"
        });
    }

    /// <summary>
    /// The actionable segment is the one right after those already selected. With three segments
    /// and one selected, it returns Segments[1].SuggestionId; with three selected or a negative
    /// count, it returns null.
    /// </summary>
    internal static string? SuccessorPassageActionableSuggestionId(
        SuccessorLanePlan displayPlan,
        int selectedSegmentCount)
    {
        return selectedSegmentCount >= 0 && selectedSegmentCount < displayPlan.Segments.Count ?
            displayPlan.Segments[selectedSegmentCount].SuggestionId :
            null;
    }

    /// <summary>
    /// Returns the cached suggestion's id only when ActivateCachedSuccessor accepted it, and null
    /// for a missing or rejected cache entry.
    /// </summary>
    private string? ActivateOrdinaryCachedSuccessor(
        CachedSuccessorHandoff? cached,
        KeyboardEpochTarget target)
    {
        if (cached is null ||
            !ActivateCachedSuccessor(cached.Suggestion, cached.Continuation, target))
        {
            return null;
        }
        return cached.Suggestion.SuggestionId;
    }

    /// <summary>
    /// Dispatcher-side paint for a lane. On success, the prepared suggestion is marked presented
    /// only when it is the lane's current segment.
    /// </summary>
    private void PresentSuccessorLane(SuccessorLaneSession lane)
    {
        if (disposed || paused || !ReferenceEquals(successorLane, lane))
        {
            return;
        }
        if (overlay.ShowSuccessorLane(
                lane.Plan,
                lane.AcceptedSegmentCount,
                lane.CurrentSuggestionId))
        {
            ClearCaretShellOwner();
            if (prepared is not null && prepared.SuggestionId == lane.CurrentSuggestionId)
            {
                MarkSuggestionPresented(prepared, Volatile.Read(ref presentationGeneration));
            }
            return;
        }
        // At the boundary a failed paint leaves the lane in place and returns.
        if (lane.AtDisplayedBoundary)
        {
            // The accepted boundary suffix remains intact; hiding the receipt is
            // safer than terminating the only application where it is visible.
            return;
        }

        // Elsewhere the lane is dropped and the prepared suggestion is shown on its own. If that
        // also fails, it is cleared with a failed receipt, and the lane is then completed at the
        // current target.
        successorLane = null;
        var suggestion = prepared;
        if (suggestion is not null)
        {
            if (ShowSuggestion(suggestion, current!))
            {
                MarkSuggestionPresented(suggestion, Volatile.Read(ref presentationGeneration));
                return;
            }
            ClearPrepared();
            Receipt(suggestion, "failed", reason: "successor_lane_presentation_failed");
        }
        else
        {
            overlay.ClearNow();
        }
        CompleteSuccessorLaneAtCurrentTarget(lane);
    }

    /// <summary>
    /// Drops the lane, and disarms the overlay for a refresh only when it is currently showing a
    /// lane.
    /// </summary>
    private void CancelSuccessorLaneForReplayFallback()
    {
        successorLane = null;
        if (overlay.IsSuccessorLaneActive)
        {
            overlay.DisarmForRefresh();
        }
    }

    /// <summary>
    /// Returns false without changing any state when the target no longer matches, the epoch
    /// belongs to another target, or the epoch rejects ownership of the action. On success the
    /// successor becomes prepared, with foreground and focus handles taken from the target.
    /// </summary>
    private bool ActivateCachedSuccessor(
        PreparedSuggestion successor,
        IReadOnlyList<PreparedSuggestion> continuation,
        KeyboardEpochTarget target,
        bool stopAtDisplayedBoundary = false)
    {
        if (!KeyboardTargetMatchesOrUnknown(target, CurrentKeyboardTarget()) ||
            !keyboardEpoch.SameTarget(target) ||
            keyboardEpoch.ActionOwnershipRejectionReason(successor, successor.Selected, target, true) is not null)
        {
            return false;
        }
        // The local shadows the field. This incremented value is what PresentDeferredSuccessor
        // later compares, so any newer presentation makes that deferred paint stale.
        var presentationGeneration = Interlocked.Increment(ref this.presentationGeneration);
        prepared = successor;
        preparedAutomatic = successor.SelectAutomaticAction();
        successorReplay.CancelTerminalGuard();
        preparedForeground = new(target.ForegroundHwnd);
        preparedFocus = new(target.NativeFocusHwnd);
        selectionNavigated = false;
        // The continuation is stored under the successor's id as parent, keyed by its first
        // candidate's literal id.
        if (continuation.Count > 0)
        {
            ReplaceCachedSuccessorTapes(
                successor.SuggestionId,
                new Dictionary<string, IReadOnlyList<PreparedSuggestion>>(StringComparer.Ordinal)
                {
                    [successor.Candidates[0].LiteralId] = continuation
                },
                stopAtDisplayedBoundary);
        }

        // One accepted Tab may commit an ordered passage. Do not also reveal
        // its future prediction. Multi-candidate successors still enumerate
        // each alternative as distinct parent-anchored work.
        CancelPostAcceptanceSuccessorExpiry();
        // A single-candidate successor outside a boundary goes to linear replay and is not painted
        // here.
        if (!stopAtDisplayedBoundary && successor.Candidates.Count == 1)
        {
            successorReplay.ActivateLinear(successor.SuggestionId);
            return true;
        }

        // This callback runs on the keyboard observer thread. Never paint there,
        // and never let two application Tab presses reconstruct the passage.
        successorReplay.BlockUntilTabKeyUp();
        // Multi-candidate successors are painted later on the dispatcher as a terminal branch, and
        // at a boundary they are not painted at all.
        if (!stopAtDisplayedBoundary)
        {
            dispatcher.BeginInvoke(
                DispatcherPriority.Send,
                () => PresentDeferredSuccessor(
                    successor.SuggestionId,
                    presentationGeneration,
                    terminalBranch: true));
        }
        return true;
    }

    /// <summary>
    /// Paints only if the presentation generation and prepared id are unchanged since the paint was
    /// posted.
    /// </summary>
    private void PresentDeferredSuccessor(
        string suggestionId,
        long expectedPresentationGeneration,
        bool terminalBranch)
    {
        if (Volatile.Read(ref presentationGeneration) != expectedPresentationGeneration ||
            prepared is null ||
            prepared.SuggestionId != suggestionId)
        {
            return;
        }
        var suggestion = prepared;
        // && binds tighter than ||, so a terminal branch needs 2 or 3 candidates and any other
        // needs exactly 1. A terminal branch with 4 candidates returns without painting.
        if (terminalBranch && (suggestion.Candidates.Count is < 2 or > 3) ||
            !terminalBranch && suggestion.Candidates.Count != 1)
        {
            return;
        }
        // When the paint fails, the replay chain is completed and the prepared suggestion retired
        // with a reason matching the branch kind.
        if (!ShowSuggestion(suggestion, current!))
        {
            CompletePreparedKeyboardSuccessorAtCurrentTarget(suggestion);
            ClearPrepared();
            Receipt(
                suggestion,
                "failed",
                reason: terminalBranch ? "successor_branch_presentation_failed" : "successor_deferred_presentation_failed");
            return;
        }
        MarkSuggestionPresented(suggestion, Volatile.Read(ref presentationGeneration));
    }

    /// <summary>
    /// Completes the chain only for a keyboard-shadow suggestion from the current epoch whose epoch
    /// still owns Tab at the current target. The target and epoch id are copied under the lock, and
    /// CompleteChain runs outside it.
    /// </summary>
    private void CompletePreparedKeyboardSuccessorAtCurrentTarget(PreparedSuggestion suggestion)
    {
        var target = CurrentKeyboardTarget();
        KeyboardEpochTarget? chainTarget = null;
        var chainFieldEpoch = "";
        lock (keyboardEpochGate)
        {
            if (suggestion.ProviderKind == "KEYBOARD_SHADOW" &&
                suggestion.FieldEpoch == keyboardEpoch.EpochId &&
                KeyboardEpochRetainsTabOwnership(keyboardEpoch.Phase, keyboardEpoch.Target, target))
            {
                chainTarget = keyboardEpoch.Target;
                chainFieldEpoch = keyboardEpoch.EpochId;
            }
        }
        if (chainTarget is not null)
        {
            successorReplay.CompleteChain(chainTarget, chainFieldEpoch);
        }
    }

    /// <summary>
    /// Records the presentation in the replay state and as the last presented id, and publishes the
    /// generation with Volatile.Write.
    /// </summary>
    private void MarkSuggestionPresented(PreparedSuggestion suggestion, long generation)
    {
        successorReplay.MarkPresented(suggestion.SuggestionId);
        lastPresentedSuggestionId = suggestion.SuggestionId;
        Volatile.Write(ref lastPresentedSuggestionGeneration, generation);
    }

    /// <summary>
    /// Rebases the suggestion and its continuation as one tape against the current epoch's base
    /// revision and operation sequence. It returns null if nothing comes back or the new head fails
    /// PrepareGuardReason, and the lane plan is carried over unchanged.
    /// </summary>
    private CachedSuccessorHandoff? RebaseCachedSuccessorAfterExact(CachedSuccessorHandoff? cached)
    {
        if (cached is null)
        {
            return null;
        }
        var rebased = RebaseSuccessorTape(
            new[] { cached.Suggestion }.Concat(cached.Continuation).ToArray(),
            keyboardEpoch.BaseRevision,
            keyboardEpoch.OperationSequence);
        if (rebased is null || rebased.Count == 0 || PrepareGuardReason(rebased[0]) is not null)
        {
            return null;
        }
        return new CachedSuccessorHandoff(rebased[0], rebased.Skip(1).ToArray(), cached.LanePlan);
    }

    // Cached continuations are keyed only by the parent's selected literal.
    // When the live prediction strip changes order, never choose a continuation
    // by a different parent merely because its radical literal is identical.
    private bool RebaseGroundedCachedSuccessorTape(string suggestionId)
    {
        // With nothing prepared there is nothing to rebase, which counts as success; a different
        // prepared id counts as failure.
        if (prepared is null)
        {
            return true;
        }
        if (prepared.SuggestionId != suggestionId)
        {
            return false;
        }

        // The continuation is chosen through the recorded parent id, so a tape cached for another
        // parent is not reused.
        var continuation = SelectGroundedRebaseContinuation(
            prepared,
            cachedSuccessorParentId,
            cachedSuccessorTapes);
        var rebased = RebaseSuccessorTape(
            new[] { prepared }.Concat(continuation).ToArray(),
            keyboardEpoch.BaseRevision,
            keyboardEpoch.OperationSequence);
        if (rebased is null || rebased.Count == 0 || PrepareGuardReason(rebased[0]) is not null)
        {
            return false;
        }

        // On success the rebased head becomes prepared and the caches are reset. Any rebased
        // remainder is re-registered, with the boundary flag true only when no lane is active.
        prepared = rebased[0];
        preparedAutomatic = prepared.SelectAutomaticAction();
        cachedSuccessorTapes.Clear();
        cachedSuccessorLanePlans.Clear();
        cachedSuccessorParentId = null;
        if (rebased.Count > 1)
        {
            ReplaceCachedSuccessorTapes(
                prepared.SuggestionId,
                new Dictionary<string, IReadOnlyList<PreparedSuggestion>>(StringComparer.Ordinal)
                {
                    [prepared.Candidates[0].LiteralId] = rebased.Skip(1).ToArray()
                },
                successorLane == null);
        }
        return true;
    }

    /// <summary>
    /// Acts only while the failed suggestion is still the prepared one.
    /// </summary>
    private void HandlePredictionStripPresentationFailure(string suggestionId)
    {
        if (disposed || prepared?.SuggestionId != suggestionId)
        {
            return;
        }

        var failed = prepared;
        // The shell rejected the strip move after its local state changed.
        // Immediately retire both the prediction and receipt rather than acting
        // through stale controls or leaving the observer gesture waiting.
        ClearPrepared();
        Receipt(failed, "failed", reason: "presentation_move_failed");
    }

    /// <summary>
    /// Arms a fence only for a focused-UIA suggestion on the current surface and field epoch,
    /// capturing its revision and the state signature. It returns the fence's generation as the
    /// token, or 0 when none was armed.
    /// </summary>
    private long ArmFocusedUiaPostAcceptFence(PreparedSuggestion suggestion)
    {
        if (suggestion.ProviderKind != "FOCUSED_UIA" ||
            current is null ||
            currentSurfaceId != suggestion.SurfaceId ||
            fieldEpoch != suggestion.FieldEpoch)
        {
            return 0;
        }
        var token = Interlocked.Increment(ref postAcceptFenceGeneration);
        focusedUiaPostAcceptFence = new FocusedUiaPostAcceptFence(
            token,
            suggestion.SuggestionId,
            suggestion.SurfaceId,
            suggestion.FieldEpoch,
            suggestion.BaseWritingRevision,
            current.StateSignature);
        return token;
    }

    /// <summary>
    /// Token 0 means no fence and is ignored. On the dispatcher thread the release runs at once;
    /// otherwise it is posted.
    /// </summary>
    private void ReleaseFocusedUiaPostAcceptFence(long token)
    {
        if (token == 0)
        {
            return;
        }

        if (dispatcher.CheckAccess())
        {
            ReleaseFocusedUiaPostAcceptFenceCore();
            return;
        }

        // The native shell is already stable. Release the bounded fence through its
        // single owner instead of letting an unobserved dispatcher operation outlive it.
        dispatcher.BeginInvoke(DispatcherPriority.Send, ReleaseFocusedUiaPostAcceptFenceCore);

        void ReleaseFocusedUiaPostAcceptFenceCore()
        {
            // Only the fence with this token is released. A newer fence keeps its place.
            if (focusedUiaPostAcceptFence?.Generation != token)
            {
                return;
            }

            var fence = focusedUiaPostAcceptFence;
            // The fence is cleared before the checks, so it is released even when the suggestion
            // or surface has since changed and nothing is shown.
            focusedUiaPostAcceptFence = null;
            // The prepared suggestion is shown again only if it and the live surface, epoch,
            // revision and signature all still match what was captured when the fence was armed.
            if (prepared?.SuggestionId != fence.SuggestionId ||
                prepared.SurfaceId != fence.SurfaceId ||
                prepared.FieldEpoch != fence.FieldEpoch ||
                prepared.BaseWritingRevision != fence.AcceptedWritingRevision ||
                currentSurfaceId != fence.SurfaceId ||
                fieldEpoch != fence.FieldEpoch ||
                current is null ||
                current.StateSignature != fence.AcceptedStateSignature)
            {
                return;
            }

            // Window handles are refreshed from the current state before the suggestion is shown.
            preparedForeground = new IntPtr(current.ForegroundHwnd);
            preparedFocus = new IntPtr(current.NativeFocusHwnd);
            if (presentationMode == SuggestionPresentationMode.Caret)
            {
                ShowCaretSuggestion(prepared, caretVisibleRows, current);
                CancelComputedCaretFallback();
            }
            else
            {
                ShowStripSuggestion(prepared, current);
            }
            // Showing may have changed prepared, so the id is checked again before it is recorded
            // as the presented suggestion.
            if (prepared is not null && prepared.SuggestionId == fence.SuggestionId)
            {
                var generation = Interlocked.Increment(ref presentationGeneration);
                lastPresentedSuggestionId = prepared.SuggestionId;
                Volatile.Write(ref lastPresentedSuggestionGeneration, generation);
            }
        }
    }

    /// <summary>
    /// A suggestion renders only when it has at least one effective display candidate.
    /// </summary>
    internal static bool ShouldRenderSuggestion(PreparedSuggestion suggestion) =>
        suggestion.EffectiveDisplayCandidateCount > 0;

    /// <summary>
    /// With count 0 the result is null, and without shift it is 0. With shift, a count of 3 gives 1
    /// and a count of 1 gives null.
    /// </summary>
    internal static int? PhoneStripTabCandidateIndex(bool shift, int candidateCount)
    {
        if (candidateCount < 1)
        {
            return null;
        }
        if (!shift)
        {
            return 0;
        }
        // A shift page is only meaningful when page one owns at least one
        // adjacent candidate. One-candidate phone strips consume no page size.
        return candidateCount > 1 ? 1 : null;
    }

    /// <summary>
    /// With rendered indices [0, 2, 5], no shift gives 0 and shift gives 2, the second rendered
    /// entry rather than index 1.
    /// </summary>
    internal static int? PhoneStripTabCandidateIndex(
        bool shift,
        IReadOnlyList<int> displayCandidateIndices)
    {
        if (displayCandidateIndices.Count < 1)
        {
            return null;
        }
        if (!shift)
        {
            return displayCandidateIndices[0];
        }
        // Paging is defined by consecutive rendered representatives and chooses
        // the second one, not the second entry of a multi-reading ambiguity group.
        return displayCandidateIndices.Count > 1 ? displayCandidateIndices[1] : null;
    }

    /// <summary>
    /// Returns the lease and clears the field only when it still holds this lease, so a newer lease
    /// installed meanwhile stays in place.
    /// </summary>
    private void FinishClipboardLease(ClipboardLease? lease)
    {
        lease?.RestoreIfUnchanged();
        if (ReferenceEquals(clipboardLease, lease))
        {
            clipboardLease = null;
        }
    }

    /// <summary>
    /// Returns null unless all six text fields are present, the provider is one of two kinds, the
    /// revision, sequence and caret are non-negative, and there is exactly one selection with
    /// integer anchor and active. Any exception, including an invalid typingPresentation, also
    /// yields null.
    /// </summary>
    internal static TypingHold? ParseTypingHold(JsonElement value)
    {
        try
        {
            var providerKind = Text(value, "providerKind", 64);
            var applicationId = Text(value, "applicationId", MaximumApplicationIdUtf16);
            var resourceId = Text(value, "resourceId", 512);
            var surfaceId = Text(value, "surfaceId", 512);
            var fieldEpoch = Text(value, "fieldEpoch", MaximumApplicationIdUtf16);
            var literalText = Text(value, "literalText", 128, emptyAllowed: true);
            if (new[] { providerKind, applicationId, resourceId, surfaceId, fieldEpoch, literalText }.Any(item => item is null) ||
                providerKind is not ("KEYBOARD_SHADOW" or "FOCUSED_UIA") ||
                !value.TryGetProperty("baseWritingRevision", out var baseRevisionElement) ||
                !baseRevisionElement.TryGetInt64(out var baseRevision) ||
                !value.TryGetProperty("speculativeOperationSequence", out var operationElement) ||
                !operationElement.TryGetInt64(out var operationSequence) ||
                !value.TryGetProperty("expectedCaret", out var caretElement) ||
                !caretElement.TryGetInt32(out var caret) ||
                !value.TryGetProperty("expectedSelections", out var selectionElement) ||
                selectionElement.ValueKind != JsonValueKind.Array || selectionElement.GetArrayLength() != 1 ||
                !selectionElement[0].TryGetProperty("anchor", out var anchorElement) ||
                !anchorElement.TryGetInt32(out var anchor) ||
                !selectionElement[0].TryGetProperty("active", out var activeElement) ||
                !activeElement.TryGetInt32(out var active) ||
                baseRevision < 0 || operationSequence < 0 || caret < 0)
            {
                return null;
            }
            // An absent preservePresentation means false; a present one must be a JSON boolean.
            var preservePresentation = false;
            if (value.TryGetProperty("preservePresentation", out var preserveElement))
            {
                if (preserveElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    return null;
                }
                preservePresentation = preserveElement.GetBoolean();
            }
            return new TypingHold(
                providerKind, applicationId!, resourceId!, surfaceId!, fieldEpoch!,
                baseRevision, operationSequence, caret, literalText!, anchor, active,
                Bounds(value, "caretBounds"), Bounds(value, "fieldBounds"), Bounds(value, "windowBounds"), preservePresentation,
                ParseTypingPresentation(value));
        }
        catch { return null; }
    }

    /// <summary>
    /// An absent property gives null, and one of the three accepted strings is returned. Anything
    /// else throws, which makes ParseTypingHold reject the whole hold.
    /// </summary>
    private static string? ParseTypingPresentation(JsonElement value)
    {
        if (!value.TryGetProperty("typingPresentation", out var presentation))
        {
            return null;
        }
        if (presentation.ValueKind == JsonValueKind.String &&
            presentation.GetString() is "COMPACT" or "MEMORY_PREVIEW" or "MEMORY")
        {
            return presentation.GetString();
        }
        throw new InvalidDataException("invalid_typing_presentation");
    }

    /// <summary>
    /// Applies only to the pending request this response matches. An expired request goes through
    /// the expiry path; otherwise the request and its pulse are stopped and the unselected recall
    /// catalog restored.
    /// </summary>
    private void ApplyRecallSourceUnavailable(JsonElement command)
    {
        var pending = pendingRecallSourceRequest;
        if (pending is null || !RecallResponseMatches(command, pending))
        {
            return;
        }
        if (pending.IsExpired(MonotonicMs()))
        {
            ExpirePendingRecallSourceRequestIfDue(MonotonicMs());
            return;
        }
        pendingRecallSourceRequest = null;
        recallSourceRequestPulse.Stop();
        RestoreUnselectedRecallCatalog(pending);
        QueuePrivateDebug("recall_source_unavailable", new
        {
            pending.RequestId,
            pending.SuggestionId,
            pending.CandidateIndex
        });
    }

    /// <summary>
    /// Ignores the response unless the pending request still matches the prepared recall-catalog or
    /// word-completion suggestion, at the same in-range selected index. The input generation and
    /// route must be unchanged since activation, and a sourceView must be present.
    /// </summary>
    private void ApplyRecallSourceView(JsonElement command)
    {
        var request = pendingRecallSourceRequest;
        if (request is null || !RecallResponseMatches(command, request) ||
            prepared is null ||
            prepared.SuggestionId != request.SuggestionId ||
            (!prepared.IsRecallCatalog && !prepared.IsWordCompletion) ||
            prepared.SelectedIndex != request.CandidateIndex ||
            request.CandidateIndex < 0 ||
            request.CandidateIndex >= prepared.Candidates.Count ||
            Volatile.Read(ref insertionInputGeneration) != request.ActivationInputGeneration ||
            !SuccessorPassageRouteMatchesOrUnknown(request.Target, CurrentKeyboardTarget()) ||
            !command.TryGetProperty("sourceView", out var viewElement))
        {
            return;
        }
        if (request.IsExpired(MonotonicMs()))
        {
            ExpirePendingRecallSourceRequestIfDue(MonotonicMs());
            return;
        }

        var selectedCandidate = prepared.Candidates[request.CandidateIndex];
        // For word completion the candidate is narrowed to the recall source whose three handles
        // match. With no match, the method returns and leaves the pending request in place.
        if (prepared.IsWordCompletion)
        {
            var source = selectedCandidate.EffectiveRecallSources.FirstOrDefault(
                item => item.OccurrenceHandle == request.OccurrenceHandle &&
                    item.SourceViewHandle == request.SourceViewHandle &&
                    item.SourceIdentity == request.SourceIdentity);
            if (source is null)
            {
                return;
            }
            selectedCandidate = selectedCandidate.WithRecallSource(source);
        }
        var view = ParseRecallSourceView(
            viewElement,
            selectedCandidate,
            wordCompletion: prepared.IsWordCompletion);
        // A parsed view with different handles, or a destination no longer owned, is handled like
        // a source-unavailable response, which restores the catalog.
        if (view is null ||
            view.SourceViewHandle != request.SourceViewHandle ||
            view.OccurrenceHandle != request.OccurrenceHandle ||
            view.SourceIdentity != request.SourceIdentity ||
            !RecallDestinationOwned(
                prepared,
                selectedCandidate,
                request.Target))
        {
            ApplyRecallSourceUnavailable(command);
            return;
        }

        // The pending extension delta requested while the view loaded is applied before the
        // selection is shown.
        var selection = new RecallSelectionSession(
            prepared,
            selectedCandidate,
            request.CandidateIndex,
            view,
            request.Target,
            request.ActivationInputGeneration,
            request.ActivationInputTime,
            request.NativeFocusBaseline);
        selection.ApplyPendingExtensionDelta(request.RequestedExtensionDelta);
        // Read before the pending request is cleared below.
        var commitRequested = request.CommitRequested;
        pendingRecallSourceRequest = null;
        recallSourceRequestPulse.Stop();
        recallSelection = selection;
        // An existing follow is rebound to the new selection and dropped if it cannot bind.
        if (recallFollow is not null && !recallFollow.Bind(selection))
        {
            recallFollow = null;
        }
        // If the overlay cannot show the source, the selection is dropped. A recall catalog's
        // selected index resets to -1, a word completion keeps its own, and the caret suggestion
        // is shown again before FAILED is published.
        if (!overlay.ShowRecallSource(selection))
        {
            recallSelection = null;
            prepared = prepared with
            {
                SelectedIndex = prepared.IsWordCompletion ?
                    prepared.SelectedIndex :
                    -1
            };
            selectionNavigated = false;
            ShowCaretSuggestion(prepared, caretVisibleRows, current!);
            HostProtocol.Write("recall_source", new
            {
                source_view_handle = view.SourceViewHandle,
                status = "FAILED",
                reason = "PRESENTATION_FAILED"
            });
            return;
        }
        if (recallFollow is not null)
        {
            overlay.UpdateRecallFollow(recallFollow, forcePatternExposure: true);
        }
        HostProtocol.Write("recall_source", new
        {
            source_view_handle = view.SourceViewHandle,
            occurrence_handle = view.OccurrenceHandle,
            status = "ACTIVE",
            suggestion_id = selection.Suggestion.SuggestionId,
            anchor = view.AnchorIndex,
            selected_segments = selection.SelectedSegmentCount,
            display_segments = view.DisplaySegmentCount
        });
        // A commit requested while the source view was pending starts now that the selection is
        // active.
        if (commitRequested)
        {
            TryStartRecallCommit(selection);
        }
    }

    /// <summary>
    /// The follow stays owned only while the coordinator is neither disposed nor paused and its
    /// input generation, focus generation and keyboard target are all current. Otherwise it is
    /// cleared as a side effect.
    /// </summary>
    private bool RecallFollowOwned()
    {
        var follow = recallFollow;
        if (follow is null)
        {
            return false;
        }
        if (!disposed && !paused &&
            follow.InputGeneration == Volatile.Read(ref insertionInputGeneration) &&
            follow.FocusGeneration == Volatile.Read(ref focusGeneration) &&
            CurrentKeyboardTarget() == follow.Target)
        {
            return true;
        }
        recallFollow = null;
        return false;
    }

    /// <summary>
    /// Every one of the six identifying fields must equal the pending request's, and candidateIndex
    /// must parse as an Int32.
    /// </summary>
    internal static bool RecallResponseMatches(JsonElement command, PendingRecallSourceRequest request) =>
        Text(command, "requestId", 128) == request.RequestId &&
        Text(command, "suggestionId", 128) == request.SuggestionId &&
        command.TryGetProperty("candidateIndex", out var candidateElement) &&
        candidateElement.TryGetInt32(out var candidateIndex) &&
        candidateIndex == request.CandidateIndex &&
        Text(command, "recallOccurrenceHandle", MaximumApplicationIdUtf16) == request.OccurrenceHandle &&
        Text(command, "recallSourceViewHandle", MaximumApplicationIdUtf16) == request.SourceViewHandle;
}
