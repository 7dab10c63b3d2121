using System.Windows.Threading;

namespace Galdeto.IntelliSense.Host;

internal sealed partial class UniversalWritingCoordinator : IDisposable {
  private void QueueSuccessorLaneRetirement(SuccessorLaneSession lane) {
    if (!lane.TryQueueBoundaryTransition()) return;
    // ContextIdle runs below Render priority, so the lane's final frame is painted before it is
    // retired.
    dispatcher.BeginInvoke(
      () => RetireSuccessorLaneAfterFinalPaint(lane),
      DispatcherPriority.ContextIdle
    );
  }

  private void RetireSuccessorLaneAfterFinalPaint(SuccessorLaneSession lane) {
    // The lane may have been replaced or cleared, or may have left its boundary, after this was
    // queued. Only the same lane still at its displayed boundary is completed.
    if (!ReferenceEquals(successorLane, lane) || !lane.AtDisplayedBoundary) return;
    CompleteSuccessorLaneAtCurrentTarget(lane);
    successorLane = null;
    ClearPrepared(true);
  }

  private void CompleteSuccessorLaneAtCurrentTarget(SuccessorLaneSession lane) {
    KeyboardEpochTarget? currentTarget = CurrentKeyboardTarget();
    string epochId;
    KeyboardEpochTarget? target;
    bool ownsCurrent;
    lock (keyboardEpochGate) {
      epochId = keyboardEpoch.EpochId;
      target = keyboardEpoch.Target;
      ownsCurrent = KeyboardEpochRetainsTabOwnership(
        keyboardEpoch.Phase,
        target,
        currentTarget
      );
    }
    // The chain completes only if the epoch still holds Tab ownership for the current target and
    // that target is the lane's own. Both values are read in one lock so they agree.
    if (ownsCurrent && target == lane.Target) {
      successorReplay.CompleteChain(lane.Target, epochId);
    } else {
      // Ordinary typing can start a newer native epoch during the same instant
      // that this owned lane reaches its target.  Never roll back that new
      // history by restoring the lane's original SourceSaved baseline.  Block
      // the old Tab owner for its release and let normal input hooks own the
      // newer epoch.
      successorReplay.BlockUntilTabKeyUp();
    }
  }

  private void ArmSuccessorLaneMoreExpiry(SuccessorLaneSession lane, long waitGeneration) {
    // The 60-second wait runs off the UI thread. All lane and overlay state is touched only inside
    // the dispatcher callback.
    _ = Task.Run(async () => {
      await Task.Delay(TimeSpan.FromSeconds(60)).ConfigureAwait(false);
      dispatcher.BeginInvoke(() => {
        // A later BeginWaitingForMore issues a new generation. A timer armed for an earlier wait
        // then finds a mismatch and does nothing.
        if (disposed || paused || !ReferenceEquals(successorLane, lane) ||
            !lane.WaitingForMore || lane.WaitGeneration != waitGeneration) return;
        overlay.ClearNow();
        predictionStrip.ClearNow();
        QueueSuccessorLaneRetirement(lane);
      });
    });
  }

  private bool RetireStagedSuccessorBoundary(
    SuccessorLaneSession lane,
    string suggestionId
  ) {
    if (!ReferenceEquals(successorLane, lane) ||
        prepared?.SuggestionId != suggestionId ||
        !lane.TryClearBoundarySuggestion(suggestionId)) return false;
    // Bumping the presentation generation first makes work tagged with the earlier value count as
    // older than this release.
    Interlocked.Increment(ref presentationGeneration);
    ReleasePreparedForRefresh(true, true, true, false);
    // The boundary is already cleared here, so true is returned. The transition waits for the Tab
    // release, or one is already queued.
    if (!lane.TabReleaseObserved || lane.BoundaryTransitionQueued) return true;
    if (lane.Plan.Ending == SuccessorLaneEnding.More) {
      long generation = lane.BeginWaitingForMore();
      // A generation of zero or less means no wait started, so no expiry is armed.
      if (generation > 0) ArmSuccessorLaneMoreExpiry(lane, generation);
    } else {
      QueueSuccessorLaneRetirement(lane);
    }
    return true;
  }

  private bool InstallSuccessorLaneRefill(
    SuccessorLaneSession lane,
    PreparedSuggestion candidate,
    Dictionary<string, IReadOnlyList<PreparedSuggestion>>? atomicSuccessorTapes
  ) {
    if (!ReferenceEquals(successorLane, lane) ||
        !lane.CanStageFreshRefill ||
        candidate.ProviderKind != "KEYBOARD_SHADOW") return false;
    KeyboardEpochTarget? target = CurrentKeyboardTarget();
    if (target != lane.Target) return false;
    bool ownedTarget;
    lock (keyboardEpochGate) ownedTarget = keyboardEpoch.SameTarget(lane.Target);
    IntPtr foreground = NativeMethods.GetForegroundWindow();
    IntPtr focus = NativeMethods.ForegroundFocus(foreground);
    // The foreground and focused native windows must still be the exact handles recorded in the
    // lane target.
    if (!ownedTarget || foreground.ToInt64() != lane.Target.ForegroundHwnd ||
        focus.ToInt64() != lane.Target.NativeFocusHwnd) return false;
    string? oldId = lane.BoundarySuggestionId;
    // Normal caret refreshes may swap an immutable PreparedSuggestion without
    // changing the host epoch. This lane is owned by the suggestion that was on
    // the field when its boundary was prepared, so the authorized refill may
    // move it only through the exact still-displayed boundary -> candidate edge.
    bool edgeMoved = oldId == null ? lane.TrySetBoundarySuggestion(candidate.SuggestionId) :
      prepared?.SuggestionId == oldId &&
      lane.TryReplaceBoundarySuggestion(oldId, candidate.SuggestionId);
    if (!edgeMoved) return false;
    long generation = Interlocked.Increment(ref presentationGeneration);
    lastPresentedSuggestionId = candidate.SuggestionId;
    Volatile.Write(ref lastPresentedSuggestionGeneration, generation);
    InvalidateReversal("new_prepared_action", true);
    // The caches are cleared before the new tapes go in, so no tape from the previous parent
    // survives under the new candidate.
    cachedSuccessorTapes.Clear();
    cachedSuccessorLanePlans.Clear();
    cachedSuccessorParentId = null;
    if (atomicSuccessorTapes != null) {
      ReplaceCachedSuccessorTapes(
        candidate.SuggestionId,
        atomicSuccessorTapes,
        trustSuccessorLane: true
      );
    }
    prepared = candidate;
    preparedAutomatic = candidate.SelectAutomaticAction();
    successorReplay.CancelTerminalGuard();
    preparedForeground = foreground;
    preparedFocus = focus;
    selectionNavigated = false;
    Receipt(candidate, "prepared");
    // The next boundary is presented only after the Tab that drove this lane has been released.
    if (lane.TabReleaseObserved) QueueSuccessorLaneBoundary(lane);
    return true;
  }

  private void PresentSuccessorLaneBoundary(SuccessorLaneSession lane) {
    if (disposed || paused || !ReferenceEquals(successorLane, lane)) return;
    string? boundaryId = lane.BoundarySuggestionId;
    if (boundaryId == null) {
      // The owner is still producing the next finite page (or no More prompt is
      // ready). Its bounded poll will install that page's strip as the boundary.
      if (lane.Plan.Ending == SuccessorLaneEnding.More) {
        lane.CompleteEmptyBoundaryTransition();
        long generation = lane.BeginWaitingForMore();
        if (generation > 0) ArmSuccessorLaneMoreExpiry(lane, generation);
      } else {
        CompleteSuccessorLaneAtCurrentTarget(lane);
        successorLane = null;
        ClearPrepared(true);
      }
      return;
    }
    PreparedSuggestion? boundary = prepared;
    if (boundary == null || boundary.SuggestionId != boundaryId ||
        CurrentKeyboardTarget() != lane.Target ||
        PrepareGuardReason(boundary, false) != null) {
      CompleteSuccessorLaneAtCurrentTarget(lane);
      successorLane = null;
      // The receipt is written before ClearPrepared, while prepared may still be the boundary
      // being reported.
      if (prepared != null && prepared.SuggestionId == boundaryId)
        Receipt(prepared, "stale", null, null, null, "successor_boundary_guard_failed", "none");
      ClearPrepared(true);
      return;
    }
    bool ownedTarget;
    lock (keyboardEpochGate) ownedTarget = keyboardEpoch.SameTarget(lane.Target);
    if (!ownedTarget) {
      CompleteSuccessorLaneAtCurrentTarget(lane);
      successorLane = null;
      Receipt(boundary, "stale", null, null, null, "successor_boundary_target_changed", "none");
      ClearPrepared(true);
      return;
    }
    SuccessorLanePageHandoff? handoff = DecideSuccessorLanePageHandoff(
      lane,
      boundary,
      cachedSuccessorParentId,
      cachedSuccessorTapes
    );
    if (handoff != null) {
      var candidateLane = new SuccessorLaneSession(handoff.NextPlan, handoff.Target);
      // If the overlay accepts the page handoff, it keeps painting the continued lane. The caret
      // shell owner and geometry refresh are cancelled rather than re-armed.
      if (overlay.ContinueSuccessorLane(
        handoff.CompletedLaneId,
        handoff.NextPlan,
        handoff.AcceptedSegmentCount,
        handoff.ActionableSuggestionId
      )) {
        successorLane = candidateLane;
        ClearCaretShellOwner();
        CancelCaretGeometryRefresh();
        MarkSuggestionPresented(
          boundary,
          Interlocked.Read(ref presentationGeneration)
        );
        return;
      }
    }
    ArmCaretShellOwner(boundary);
    // The lane ends before the boundary is shown as an ordinary suggestion. A failed show still
    // completes the old lane at its target.
    successorLane = null;
    if (!ShowSuggestion(boundary, current)) {
      CompleteSuccessorLaneAtCurrentTarget(lane);
      ClearPrepared(true);
      Receipt(
        boundary,
        "failed",
        null,
        null,
        null,
        boundary.Candidates.Count > 1
          ? "successor_branch_presentation_failed"
          : "successor_boundary_presentation_failed",
        "none"
      );
      return;
    }
    // Do not erase a newly displayed boundary because an older background
    // caret refresh completed after the owner handoff.
    MarkSuggestionPresented(
      boundary,
      Interlocked.Read(ref presentationGeneration)
    );
    ScheduleCaretGeometryRefresh();
  }

  private bool SuccessorLaneMayAcceptWithoutPresentation(PreparedSuggestion suggestion) {
    SuccessorLaneSession? lane = successorLane;
    KeyboardEpochTarget? currentTarget = CurrentKeyboardTarget();
    string epochId;
    bool ownsLaneTarget;
    // The epoch id and lane-target ownership come from one lock, so the acceptance check sees a
    // consistent pair.
    lock (keyboardEpochGate) {
      epochId = keyboardEpoch.EpochId;
      ownsLaneTarget = lane != null && keyboardEpoch.SameTarget(lane.Target);
    }
    return SuccessorLaneUnpaintedAcceptanceOwned(
      lane,
      suggestion.SuggestionId,
      suggestion.ProviderKind,
      suggestion.Candidates.Count,
      suggestion.FieldEpoch,
      epochId,
      currentTarget,
      ownsLaneTarget
    );
  }

  private IntPtr? HandleRecallSelectionKeyDown(
    NativeMethods.KeyboardHookData key,
    int code,
    IntPtr message,
    IntPtr data
  ) {
    // A request that has timed out is expired first, so this key is judged against the catalog it
    // fell back to.
    ExpirePendingRecallSourceRequestIfDue(MonotonicMs());
    PendingRecallSourceRequest? pending = pendingRecallSourceRequest;
    RecallSelectionSession? selection = recallSelection;
    RecallSelectionSession? committed = Volatile.Read(ref pendingRecallCommit);
    bool catalog = prepared?.IsRecallCatalog == true;
    bool wordOnly =
      prepared?.IsWordCompletion == true && prepared.IsTypingAssist == false;
    if (recallFollow != null && !RecallFollowOwned()) recallFollow = null;
    // Passive post-commit follow-up remains keyboard-owned while no source
    // panel or pending request exists.  Word extents are an ordinary local
    // Tab peel; a Block confirmation is read-only until explicit Enter.  An
    // ordinary characterwise keyboard edit fails closed because the shared
    // native-character observer then clears the passive session.
    if (committed != null &&
        committed.Suggestion.IsWordCompletion &&
        (key.VirtualKey == 13 || key.VirtualKey == 9 && NativeMethods.Modifier(16))) {
      return LeaveRecallForApplicationKey(key.VirtualKey, code, message, data);
    }
    if (committed == null && (wordOnly && (pending != null || selection != null) ||
                              recallFollow != null)) {
      // Shift, Ctrl, Alt and Caps Lock, plus their left and right variants (VK 160 to 165), pass
      // through without ending the follow-up session.
      if (key.VirtualKey is 16 or 17 or 18 or 20 or
          >= 160 and <= 165) {
        return NativeMethods.CallNextHookEx(keyboardHook, code, message, data);
      }
      if (key.VirtualKey is 9 or 13 &&
          (key.VirtualKey == 13 || NativeMethods.Modifier(16))) {
        return LeaveRecallForApplicationKey(key.VirtualKey, code, message, data);
      }
      // The Block/Word boundary is an up/down toggle only in the blank
      // keyboard-owned space surrounding an active completion.
      if (key.VirtualKey is 38 or 40 && !NativeMethods.AnyModifierDown()) {
        CancelRecallSelection("back_to_words", false);
        return null;
      }
      if (key.VirtualKey == 9 && !NativeMethods.AnyModifierDown()) {
        if (pending != null || selection != null || recallFollow != null) {
          if (pending == null && selection == null &&
              recallFollow is { AwaitingConfirmation: false, NextWord: null }) {
            // The sequence has already ended; Tab can have its ordinary
            // application meaning.
            return LeaveRecallForApplicationKey(key.VirtualKey, code, message, data);
          }
          // A pending request cannot commit yet. It records the commit, which runs once the source
          // arrives.
          if (pending != null) pending.RequestCommit();
          else if (selection != null) TryStartRecallCommit(selection);
          return ConsumeSuccessorPassageKeyDown(key.VirtualKey);
        }
      }
      if (recallFollow != null && pending == null && selection == null) {
        // Native keyboard passage mutation or another non-recommitted input has
        // already passed through; forget the bridge inside this same hook tick.
        CancelRecallSelection("physical_input", true);
        return null;
      }
    }

    // Right arrow on a word completion with sources opens the first source. The key is consumed so
    // the caret does not move.
    if (pending == null && selection == null && committed == null &&
        wordOnly && key.VirtualKey == 39 && !NativeMethods.AnyModifierDown() &&
        prepared!.HasSelectedCandidate &&
        prepared.Selected.EffectiveRecallSources.Count > 0) {
      RequestRecallSource(prepared, key.Time);
      return ConsumePhysicalKeyDown(key.VirtualKey);
    }

    // Without a review, commit or catalog, the key is handed back to the caller.
    if (pending == null && selection == null && committed == null && !catalog)
      return null;

    // A committed passage has one local Tab mode only: the next application
    // Tab (or Enter) transfers keyboard ownership. Escape suppresses its own
    // matching key-up and cannot discard app/field state: the committed bytes
    // remain, while the passage review surface closes.
    if (committed != null) {
      if (key.VirtualKey is 9 or 13) {
        return ConsumeSuccessorPassageKeyDown(key.VirtualKey);
      }
      if (key.VirtualKey == 27) {
        RecallSelectionSession? expected = committed;
        // Escape and the running commit may both try to clear pendingRecallCommit. CompareExchange
        // lets only the path that still sees this exact session clear it, so CANCELED is written
        // once, and only when Escape won.
        if (Interlocked.CompareExchange(
          ref pendingRecallCommit,
          null,
          expected
        ) == expected) {
          // Invalidate the already-running native commit before releasing its
          // candidate snapshot. Its final UIA/send step synchronously checks
          // this generation and cannot re-paint the dismissed selection.
          Interlocked.Increment(ref recallCommitGeneration);
          ClearCaretShellOwner();
          overlay.ClearNow();
          predictionStrip.ClearNow();
          QueuePrivateDebug(
            "recall_source_canceled",
            new {
              expected.SourceView.SourceViewHandle,
              expected.SelectedSegmentCount,
              Reason = "escape_during_commit"
            }
          );
          HostProtocol.Write(
            "recall_source",
            new {
              expected.Suggestion.SuggestionId,
              expected.SourceView.SourceViewHandle,
              expected.SourceView.OccurrenceHandle,
              Status = "CANCELED",
              Reason = "ESCAPE_DURING_COMMIT"
            }
          );
        }
        return ConsumeSuccessorPassageKeyDown(key.VirtualKey);
      }
      return null;
    }

    // The application owns and suppresses modifier key-downs. The host observes
    // only the logical bidirectional modifier state so ordinary (Shift+Tab,
    // Shift+Enter, Ctrl/Win/Alt+C, Ctrl+character, etc.) combinations are local
    // application input rather than Recall navigation or commit.
    if (key.VirtualKey is 16 or 17 or 18 or 20 or 91 or 92
        or >= 160 and <= 165) {
      return NativeMethods.CallNextHookEx(keyboardHook, code, message, data);
    }

    // Command copying is also a native application shortcut. It must never
    // both copy the source and make the already-promised recommendation appear.
    if (selection != null && selection.Suggestion.IsWordCompletion &&
        key.VirtualKey == 67 && NativeMethods.Modifier(17) &&
        !NativeMethods.Modifier(18) && !NativeMethods.Modifier(16) &&
        !NativeMethods.Modifier(91) && !NativeMethods.Modifier(92)) {
      CopyRecallSelection(selection);
      return ConsumeSuccessorPassageKeyDown(key.VirtualKey);
    }
    if (selection != null && !NativeMethods.Modifier(18) &&
        !NativeMethods.Modifier(91) && !NativeMethods.Modifier(92) &&
        overlay.HandleRecallTextSelectionKey(
          key.VirtualKey,
          NativeMethods.Modifier(16),
          NativeMethods.Modifier(17)
        )) {
      return ConsumeSuccessorPassageKeyDown(key.VirtualKey);
    }

    // Left and right step through sources only for word completions. Block catalogs do not receive
    // them.
    if ((pending != null || selection != null) &&
        wordOnly &&
        key.VirtualKey is 37 or 39 && !NativeMethods.AnyModifierDown()) {
      NavigateRecallSource(key.VirtualKey == 39 ? 1 : -1);
      return ConsumeSuccessorPassageKeyDown(key.VirtualKey);
    }
    // Up and down drop the review without clearing prepared. The commit generation bump makes any
    // in-flight commit stale, and null lets the key continue.
    if (key.VirtualKey is 38 or 40 && !NativeMethods.AnyModifierDown()) {
      if (pending != null || selection != null) {
        pendingRecallSourceRequest = null;
        recallSourceRequestPulse.Stop();
        recallSelection = null;
        Interlocked.Increment(ref recallCommitGeneration);
        overlay.DisarmForRefresh();
      }
      return null;
    }

    // Shift is read separately, so Shift+Tab reaches this branch and retracts.
    if (key.VirtualKey == 9 && !NativeMethods.CommandModifierDown()) {
      bool shift = NativeMethods.Modifier(16);
      if (pending != null) {
        pending.Extend(shift);
        QueuePrivateDebug(
          "recall_selection_key",
          new { pending.RequestId, pending.RequestedExtensionDelta, Shift = shift }
        );
      } else if (selection != null) {
        RecallSelectionSession session = selection;
        bool hadTextRange = session.HasTextRange;
        if (hadTextRange) session.ResumeKeyboardSelection();
        // Shift+Tab retracts one whole visual action. A mouse-selected native
        // character range forgives a reverse Tab without discarding the action.
        if (hadTextRange || (
          shift ? session.Retract() : session.SelectNext()
        )) {
          if (session.Suggestion.IsWordCompletion) {
            // The mouse-owned source range deliberately marks its keyboard
            // span invisible. Render the keyboard action itself from the
            // resumed passage window so the visible Block moves back there.
            overlay.UpdateInteractiveRecallSelection(session);
          } else {
            overlay.UpdateRecallSourceSelection(
              session.SourceView.SourceViewHandle,
              session.SourceView.AnchorIndex,
              session.SelectedSegmentCount
            );
          }
          PublishRecallSelectionState(session);
        }
      }
      // Tab is consumed even when nothing could advance or retract, so it never reaches the field
      // mid-review.
      return ConsumeSuccessorPassageKeyDown(key.VirtualKey);
    }
    if (key.VirtualKey == 13 && !NativeMethods.AnyModifierDown()) {
      if (pending != null) pending.RequestCommit();
      else if (selection != null)
        TryStartRecallCommit(selection);
      // Recommake owns this Enter. Leaving a visible recommendation must not let
      // the keyboard hook suppress an identical Enter that edits the destination.
      else { CancelRecallSelection("enter_without_selection", true); return null; }
      return ConsumeSuccessorPassageKeyDown(key.VirtualKey);
    }
    if (key.VirtualKey == 27) {
      if (selection != null && selection.HasTextRange) {
        selection.ResumeKeyboardSelection();
        // The deliberately suppressed Block renders the real text-selection
        // highlight while a mouse/keyboard character span owns the action.
        // Escape must restore the visible keyboard Block, not merely the
        // hidden fall-through replacement window, while leaving the Word list.
        overlay.UpdateInteractiveRecallSelection(selection);
        PublishRecallSelectionState(selection);
        return ConsumeSuccessorPassageKeyDown(key.VirtualKey);
      }
      if (wordOnly) {
        CancelRecallSelection("back_to_words", false);
        return ConsumeSuccessorPassageKeyDown(key.VirtualKey);
      }
      // The id is captured before CancelRecallSelection clears the pending request and selection
      // fields.
      string? canceledSuggestionId = pending?.SuggestionId ?? selection?.Suggestion.SuggestionId ??
        prepared?.SuggestionId;
      CancelRecallSelection("escape", true);
      HostProtocol.Write(
        "recall_source",
        new { SuggestionId = canceledSuggestionId, Status = "CANCELED", Reason = "ESCAPE" }
      );
      return ConsumeSuccessorPassageKeyDown(key.VirtualKey);
    }
    if (pending != null || selection != null) {
      // While Recall review is active, a physical word key is never partly
      // sent to the application. The normal mutation clears the visible review.
      CancelRecallSelection("physical_input", true);
    }
    return null;
  }

  // Request the exact user-visible source. The request deliberately carries
  // only stable handles and identity/epoch metadata; the extension must search
  // under its live locks.
  private void RequestRecallSource(
    PreparedSuggestion suggestion,
    uint activationInputTime,
    int sourceIndex = 0
  ) {
    StartWritingSession();
    PreparedCandidate? selectedCandidate = suggestion.HasSelectedCandidate ?
      suggestion.Candidates[suggestion.SelectedIndex] : null;
    if (suggestion.IsWordCompletion && selectedCandidate != null) {
      IReadOnlyList<RecallSourceReference> sources = selectedCandidate.EffectiveRecallSources;
      // An out-of-range source index returns without cancelling, so the current review stays as it
      // is.
      if (sourceIndex < 0 || sourceIndex >= sources.Count) return;
      selectedCandidate = selectedCandidate.WithRecallSource(sources[sourceIndex]);
    }
    KeyboardEpochTarget? foreground = CurrentKeyboardTarget();
    if (selectedCandidate == null || foreground == null ||
        !RecallSourceRequestMayStart(
          suggestion,
          selectedCandidate,
          RecallDestinationOwned(suggestion, selectedCandidate, foreground)
        )) {
      CancelRecallSelection("request_guard_failed", false);
      return;
    }
    string originalOccurrence = selectedCandidate.RecallOccurrenceHandle;
    string originalView = selectedCandidate.RecallSourceViewHandle;
    string originalSource = selectedCandidate.RecallSourceIdentity;
    string requestId = $"recall-{Interlocked.Increment(ref recallSourceRequestSequence)}";
    double deadline = RecallSourceRequestDeadline(MonotonicMs());
    NativeObjectFocusEventStamp? nativeFocus;
    lock (nativeObjectFocusGate) {
      nativeFocus = lastObservedNativeObjectFocusEvent;
      // Only a focus sample that matches the verified destination route is kept.
      if (nativeFocus != null &&
          !SuccessorPassageFocusEventMatchesRoute(
            foreground, foreground, nativeFocus.Hwnd,
            nativeFocus.RootHwnd, nativeFocus.ProcessId)) {
        nativeFocus = null;
      }
    }
    var request = new PendingRecallSourceRequest(
      requestId,
      suggestion.SuggestionId,
      suggestion.SelectedIndex,
      originalOccurrence,
      originalView,
      originalSource,
      Volatile.Read(ref insertionInputGeneration),
      foreground,
      deadline,
      activationInputTime,
      nativeFocus
    );
    pendingRecallSourceRequest = request;
    // A new request supersedes any shown selection. Its reply must match this request to become
    // the selection.
    recallSelection = null;
    if (suggestion.IsWordCompletion) {
      // A pre-missed word is only being verified. The visible surface is
      // therefore a wait state rather than the ordinary strip/prediction row.
      dispatcher.BeginInvoke(() => {
        // The loading state appears only if this request is still current when the
        // Background-priority callback runs.
        if (ReferenceEquals(pendingRecallSourceRequest, request))
          overlay.ShowRecallSourceLoading();
      }, DispatcherPriority.Background);
    }
    // Bumping the commit generation makes commit work started for an earlier selection stale.
    Interlocked.Increment(ref recallCommitGeneration);
    ArmRecallSourceRequestDeadline(request);
    HostProtocol.Write(
      "recall_source_request",
      new {
        RequestId = requestId,
        suggestion.SuggestionId,
        suggestion.SelectedIndex,
        OccurrenceHandle = originalOccurrence,
        SourceViewHandle = originalView
      }
    );
  }

  private IntPtr LeaveRecallForApplicationKey(
    uint virtualKey,
    int code,
    IntPtr message,
    IntPtr data
  ) {
    CancelRecallSelection("application_key", true);
    // Deliberately do NOT ignore this native exit: the key passes through to
    // the application as an ordinary input step.
    Interlocked.Increment(ref insertionInputGeneration);
    inputSequence++;
    return PassThroughNavigationKey(
      virtualKey,
      code,
      message,
      data,
      "source_inspection_exit",
      true
    );
  }

  // Left/right are hidden multisource stepping keys: they move through Word
  // rows only. Keeping stepping independent of Tab deliberately preserves the
  // one-Tab Block commit path.
  private void NavigateRecallSource(int direction) {
    PreparedSuggestion? suggestion = prepared;
    if (suggestion?.IsWordCompletion != true || !suggestion.HasSelectedCandidate ||
        pendingRecallCommit != null || pendingRecallSourceRequest?.CommitRequested == true) {
      return;
    }
    IReadOnlyList<RecallSourceReference> sources = suggestion.Selected.EffectiveRecallSources;
    if (sources.Count == 0) return;
    string? currentHandle = pendingRecallSourceRequest?.OccurrenceHandle ??
      recallSelection?.SourceView.OccurrenceHandle;
    // A null or unknown handle gives -1 and anchors at 0. With three sources, being at index 2 and
    // pressing right clamps to 2, so nothing is requested. With no match, left clamps to 0, which
    // differs from -1, so source 0 is requested.
    int currentIndex = sources.ToList().FindIndex(source => source.OccurrenceHandle == currentHandle);
    int anchor = currentIndex < 0 ? 0 : currentIndex;
    int target = Math.Clamp(anchor + direction, 0, sources.Count - 1);
    if (currentIndex == target) return;
    RequestRecallSource(suggestion, activationInputTime: 0, sourceIndex: target);
  }

  private static void PublishRecallSelectionState(RecallSelectionSession session) {
    HostProtocol.Write(
      "recall_source",
      new {
        Status = "SELECTING",
        session.Suggestion.SuggestionId,
        session.SourceView.SourceViewHandle,
        session.SourceView.OccurrenceHandle,
        SelectedSegmentCount = session.HasTextRange ? (int?)null : session.SelectedSegmentCount,
        session.SelectedStartUtf16,
        session.SelectedEndUtf16,
        SelectedTextLength = session.SelectedText.Length
      }
    );
  }

  private async Task CopyRecallSelection(RecallSelectionSession session) {
    string exactText;
    if (session.HasTextRange) {
      exactText = session.SelectedText;
    } else {
      var range = session.SourceView.KeyboardRange(session.SelectedSegmentCount);
      // The range end is exclusive. A range of (3, 10) copies seven UTF-16 units.
      exactText = session.SourceView.ExactText[range.Start..range.End];
    }
    if (exactText.Length == 0) return;
    // The gate serializes clipboard writes. The selection is checked again after the wait because
    // it may have changed meanwhile.
    await clipboardMutationGate.WaitAsync().ConfigureAwait(false);
    try {
      if (!ReferenceEquals(recallSelection, session)) return;
      // The Windows clipboard needs an STA thread, so the copy runs through StaOperation.
      bool copied = await StaOperation.Run(
        () => ClipboardLease.TryCopy(exactText),
        "Galdeto source copy"
      ).ConfigureAwait(false);
      if (copied) {
        HostProtocol.Write(
          "recall_source",
          new {
            Status = "COPIED",
            session.Suggestion.SuggestionId,
            session.SourceView.SourceViewHandle,
            session.SourceView.OccurrenceHandle
          }
        );
      }
    } finally {
      clipboardMutationGate.Release();
    }
  }

  private void CancelRecallSelection(string reason, bool clearPrepared = true) {
    RecallFollowSession? followingRecall = recallFollow;
    // Only a follow-up that was dispatched and is still awaiting confirmation under a keyboard
    // epoch forces that epoch to be invalidated.
    bool forcesEpochInvalidation = followingRecall != null &&
      followingRecall.AwaitingConfirmation &&
      followingRecall.Dispatched &&
      followingRecall.KeyboardEpochId != null;
    recallFollow = null;
    // Invalidate the native epoch immediately; Host cleanup cannot
    // synchronously wait on the remote extension.
    if (forcesEpochInvalidation) InvalidateKeyboardEpoch("recall_source_interrupted");
    PendingRecallSourceRequest? pending = pendingRecallSourceRequest;
    RecallSelectionSession? selection = recallSelection;
    pendingRecallSourceRequest = null;
    recallSourceRequestPulse.Stop();
    recallSelection = null;
    Interlocked.Increment(ref recallCommitGeneration);
    QueuePrivateDebug(
      "recall_source_canceled",
      new {
        RequestId = pending?.RequestId,
        SourceViewHandle = selection?.SourceView.SourceViewHandle ?? pending?.SourceViewHandle,
        SelectedSegmentCount = selection?.SelectedSegmentCount,
        Reason = reason
      }
    );
    if (clearPrepared) ClearPrepared(true);
    else {
      PreparedSuggestion? catalog = prepared;
      if (catalog?.IsRecallCatalog == true || catalog?.IsWordCompletion == true) {
        // Escape in a word Block leaves it because the chooser is keyboard
        // owned. The visible suggestion identity is deliberately retained, so
        // the same Tab input can elevate immediately instead of arming peel.
        catalog = catalog with {
          SelectedIndex = catalog.IsWordCompletion ? Math.Max(0, catalog.SelectedIndex) : -1
        };
        prepared = catalog;
        selectionNavigated = false;
        // A stale extension request may arrive after Escape. The catalog never
        // displays a claimed but navigable source lineage until its new verified
        // lightweight selection arrives, preventing double generation if Tab is
        // intentionally pressed immediately.
        overlay.DisarmForRefresh();
        dispatcher.BeginInvoke(() => {
          // The suggestion is redrawn only if prepared is still this catalog, or one with the same
          // id, when the callback runs.
          if (ReferenceEquals(prepared, catalog) || prepared?.SuggestionId == catalog.SuggestionId)
            ShowCaretSuggestion(catalog, caretVisibleRows, current);
        }, DispatcherPriority.Send);
      }
    }
  }

  private void ArmRecallSourceRequestDeadline(PendingRecallSourceRequest request) {
    // The interval is rounded up and never below 1 ms. 12.4 ms remaining arms 13 ms, and an
    // overdue request arms 1 ms.
    double remaining = request.ExpiresAtMonotonicMs - MonotonicMs();
    recallSourceRequestPulse.Stop();
    recallSourceRequestPulse.Interval = TimeSpan.FromMilliseconds(
      Math.Max(1, Math.Ceiling(remaining))
    );
    recallSourceRequestPulse.Start();
  }

  private bool ExpirePendingRecallSourceRequestIfDue(double monotonicMs) {
    PendingRecallSourceRequest? pending = pendingRecallSourceRequest;
    if (pending == null) {
      recallSourceRequestPulse.Stop();
      return false;
    }
    // A pulse that fires before the deadline re-arms for the time that remains.
    if (!pending.IsExpired(monotonicMs)) {
      ArmRecallSourceRequestDeadline(pending);
      return false;
    }
    // The request is dropped and the generation bumped before the catalog is restored, so a late
    // reply cannot re-select it.
    pendingRecallSourceRequest = null;
    recallSourceRequestPulse.Stop();
    Interlocked.Increment(ref recallCommitGeneration);
    RestoreUnselectedRecallCatalog(pending);
    QueuePrivateDebug(
      "recall_source_unavailable",
      new { pending.RequestId, pending.SuggestionId, pending.CandidateIndex, Reason = "request_timeout" }
    );
    HostProtocol.Write(
      "recall_source",
      new {
        pending.RequestId,
        pending.SourceViewHandle,
        pending.OccurrenceHandle,
        Status = "UNAVAILABLE",
        Reason = "REQUEST_TIMEOUT"
      }
    );
    return true;
  }

  private void RestoreUnselectedRecallCatalog(PendingRecallSourceRequest request) {
    PreparedSuggestion? catalog = UnselectedRecallCatalogAfterRequest(prepared, request);
    if (catalog == null) return;
    prepared = catalog;
    selectionNavigated = false;
    ShowCaretSuggestion(prepared, caretVisibleRows, current);
  }

  internal static PreparedSuggestion? UnselectedRecallCatalogAfterRequest(
    PreparedSuggestion? currentCatalog,
    PendingRecallSourceRequest request
  ) {
    // Null is returned when the catalog was replaced or is neither a Recall catalog nor a word
    // completion. The timeout then leaves prepared untouched.
    if (currentCatalog == null ||
        (!currentCatalog.IsRecallCatalog && !currentCatalog.IsWordCompletion) ||
        currentCatalog.SuggestionId != request.SuggestionId) return null;
    return currentCatalog with {
      SelectedIndex = currentCatalog.IsWordCompletion ? Math.Max(0, currentCatalog.SelectedIndex) : -1
    };
  }

  private bool RecallDestinationOwned(
    PreparedSuggestion suggestion,
    PreparedCandidate candidate,
    KeyboardEpochTarget target
  ) {
    // Outside field-value selection, the caret must sit at the replacement end and the replaced
    // text must equal the prefix the candidate expects.
    if (!SuccessorPassageCommitRouteOwned(target, CurrentKeyboardTarget()) ||
        (!suggestion.IsFieldValueSelection &&
         (candidate.ReplacementEnd != suggestion.ExpectedCaret ||
          candidate.ExpectedReplacedText != candidate.ExpectedPrefix))) return false;
    // Keyboard-shadow ownership is judged by the live keyboard epoch under its lock.
    if (suggestion.ProviderKind == "KEYBOARD_SHADOW") {
      lock (keyboardEpochGate) {
        return keyboardEpoch.SameTarget(target) &&
               keyboardEpoch.ActionOwnershipRejectionReason(
                 suggestion,
                 candidate,
                 target,
                 true
               ) == null;
      }
    }
    // A focused UIA suggestion is owned only while the snapshot still shows the same field epoch,
    // surface, application, resource and range.
    if (suggestion.ProviderKind == "FOCUSED_UIA" && current is UiaSnapshot snapshot &&
        (snapshot.FullWriting || (suggestion.IsFieldValueSelection && snapshot.FieldValueSelection)) &&
        suggestion.FieldEpoch == fieldEpoch && suggestion.SurfaceId == currentSurfaceId &&
        suggestion.ApplicationId == snapshot.ApplicationId &&
        suggestion.ResourceId == snapshot.ResourceId &&
        RangeMatches(snapshot, candidate, suggestion.ExpectedCaret)) {
      return true;
    }
    return false;
  }

  private bool TryStartRecallCommit(RecallSelectionSession session) {
    // Checks run in order, and the first failure names the reported reason.
    string? staleReason =
      !ReferenceEquals(recallSelection, session) ? "SELECTION_CHANGED" :
      session.PasteText.Length == 0 ? "EMPTY_SELECTION" :
      session.ActivationInputGeneration != Volatile.Read(ref insertionInputGeneration) ? "INPUT_GENERATION_CHANGED" :
      !RecallDestinationOwned(session.Suggestion, session.Candidate, session.Target) ? "DESTINATION_CHANGED" :
      session.Suggestion.IsWordCompletion &&
        session.Suggestion.ProviderKind == "KEYBOARD_SHADOW" &&
        keyboardEpoch.ProjectReplacement(
          session.CommitCandidate,
          ""
        ) == null ? "SOURCE_TAIL_LIMIT" : null;
    if (staleReason != null) {
      CancelRecallSelection("commit_guard_failed", true);
      PublishRecallCommitFailure(session, "stale", staleReason);
      return false;
    }
    // Consume the activation before beginning UIA/inbound work. The exact
    // preserved Tab or Enter must not be interpreted a second time.
    long eventGeneration = Interlocked.Increment(ref insertionInputGeneration);
    long lifecycle = Volatile.Read(ref lifecycleGeneration);

    long commitGeneration = Interlocked.Increment(ref recallCommitGeneration);
    // An appending selection ends any follow-up bridge. A non-appending word commit creates or
    // reuses one.
    if (session.AppendsSelection) recallFollow = null;
    if (session.Suggestion.IsWordCompletion &&
        session.Suggestion.TypingPresentation != "MEMORY" &&
        !session.AppendsSelection) {
      // Create the destination-owned keyboard history bridge before UIA/extension
      // work. It owns Tab/source-shortcut reconstruction after the candidate has
      // left the visible selection state.
      if (recallFollow == null) {
        recallFollow = new RecallFollowSession(
          session,
          Volatile.Read(ref focusGeneration)
        );
      }
      recallFollow.BeginCommit(
        session,
        eventGeneration,
        session.Suggestion.ProviderKind == "KEYBOARD_SHADOW" ? keyboardEpoch : null
      );
    }
    // The session moves from selection to pendingRecallCommit, so Escape from now on goes through
    // the committed path.
    recallSelection = null;
    pendingRecallCommit = session;
    ReleasePreparedForRefresh(false, false, false, true);
    BeginRecallCommit(
      session,
      commitGeneration,
      eventGeneration,
      lifecycle
    );
    return true;
  }
}
