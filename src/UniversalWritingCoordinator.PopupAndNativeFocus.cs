/*
 * Accepts prepared suggestions, acts on popup menu commands, filters the low-level mouse hook and
 * sorts out native focus events for the writing coordinator. Acceptance first checks that the
 * foreground window, native focus and, for focused-UIA candidates, the field snapshot still match
 * what was captured when the suggestion was prepared. It then inserts the text through an exact
 * native edit, the clipboard path or synthesized Unicode input, and may start a successor passage.
 * Mouse clicks and focus events increment shared generation counters before they post follow-up
 * work to the dispatcher. A focus event either revokes a successor passage or recall session, or
 * it stores a pending transition under nativeObjectFocusGate.
 * DrainPendingNativeObjectFocusBeforeInput or ResolveNativeObjectFocus later consumes that
 * transition.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace Galdeto.IntelliSense.Host
{
    internal sealed partial class UniversalWritingCoordinator : IDisposable
    {
        /// <summary>
        /// Every exit consumes the triggering input, whether through ConsumeFailedPreparedTab or
        /// the closing ternary, so a Tab aimed at a stale suggestion never reaches the application.
        /// A virtualKey of 0 marks a non-keyboard accept, as the popup "accept" action passes, and
        /// returns 1 directly. Any other key returns ConsumePhysicalKeyDown's result.
        /// </summary>
        private nint AcceptPreparedCandidate(PreparedSuggestion candidate, uint inputTime, uint virtualKey)
        {
            // Keyboard shadow candidates skip the foreground and focus guards below;
            // TryApplyKeyboardSuggestion does its own check. Only a physical key arms the Tab
            // key-up block, and not when a linear continuation exists. While a lane runs, a
            // suggestion it has not painted is taken only as the lane's own next segment.
            if (candidate.ProviderKind == "KEYBOARD_SHADOW")
            {
                // With no successor lane, only TryApplyKeyboardSuggestion decides. With a lane,
                // the candidate must also be on screen or pass
                // SuccessorLaneMayAcceptWithoutPresentation before the apply is tried.
                if ((successorLane is null || overlay.DisplaysSuggestion(candidate.SuggestionId) ||
                     SuccessorLaneMayAcceptWithoutPresentation(candidate)) &&
                    TryApplyKeyboardSuggestion(candidate))
                {
                    if (virtualKey != 0 && !successorReplay.HasLinearContinuation)
                        successorReplay.BlockUntilTabKeyUp();
                    return virtualKey == 0 ? new IntPtr(1) : ConsumePhysicalKeyDown(virtualKey);
                }
                // The failed shadow accept is receipted as "stale" with its literal ID, and then
                // the epoch and prepared state are invalidated through ConsumeFailedPreparedTab.
                Receipt(candidate, "stale", null, null, candidate.Selected.LiteralId,
                    "keyboard_shadow_acceptance_guard_failed", "keyboard_shadow", null, null);
                return ConsumeFailedPreparedTab(virtualKey, "keyboard_shadow_acceptance_guard_failed");
            }
            var foreground = NativeMethods.GetForegroundWindow();
            // The first failing check names the reason. If a modifier is down and the foreground
            // also changed, the result is "modifier_down". The "surface_missing" test comes before
            // the two checks that read current.ForegroundHwnd and current.NativeFocusHwnd, so
            // those are reached only with a non-null surface.
            var guardFailure = NativeMethods.CommandModifierDown() ? "modifier_down"
                : foreground != preparedForeground ? "foreground_changed"
                : NativeMethods.ForegroundFocus(foreground) != preparedFocus ? "native_focus_changed"
                // A focused ancestor can stay identical while Firefox or Chromium moves
                // editing ownership to another node. The ready snapshot and its one
                // successor candidate must therefore share the exact same field.
                : candidate.ProviderKind == "FOCUSED_UIA" && current == null ? "surface_missing"
                : candidate.ProviderKind == "FOCUSED_UIA" && candidate.FieldEpoch != fieldEpoch ? "field_epoch_changed"
                : candidate.ProviderKind == "FOCUSED_UIA" && foreground.ToInt64() != current.ForegroundHwnd ? "surface_foreground_changed"
                : candidate.ProviderKind == "FOCUSED_UIA" && preparedFocus.ToInt64() != current.NativeFocusHwnd ? "surface_native_focus_changed"
                : null;
            if (guardFailure != null)
            {
                // The receipt carries the specific guard reason, while the invalidation uses the
                // single generic reason "acceptance_guard_failed".
                Receipt(candidate, "focus_lost", null, null, null, guardFailure, null, null, null);
                return ConsumeFailedPreparedTab(virtualKey, "acceptance_guard_failed");
            }
            var selected = candidate.Selected;
            // For focused-UIA candidates, the live surface text and caret must still match the
            // selected replacement range at the caret expected when preparing. Otherwise the
            // accept is reported as stale instead of writing into moved text.
            if (candidate.ProviderKind == "FOCUSED_UIA" && (current == null || !RangeMatches(current, selected, candidate.ExpectedCaret)))
            {
                Receipt(candidate, "stale", null, null, selected.LiteralId, null, null, null, null);
                return ConsumeFailedPreparedTab(virtualKey, "acceptance_range_stale");
            }
            // These are snapshots of field owner, text, caret, window pair, keyboard target and
            // generations taken before any input is sent. The clipboard and verification paths
            // receive these copies, so they compare against the accept-time state rather than
            // values that may be refreshed afterwards.
            var inputOwnerId = currentFieldId;
            var inputTextSnapshot = current.Text;
            var inputCaretSnapshot = current.Caret;
            var inputForegroundSnapshot = preparedForeground;
            var inputFocusSnapshot = preparedFocus;
            var successorTarget = CurrentKeyboardTarget();
            // Volatile reads pair with the Interlocked increments made by the mouse hook and focus
            // callbacks, which can run while acceptance is in progress.
            var insertionGeneration = Volatile.Read(ref insertionInputGeneration);
            var insertionLifecycleGeneration = Volatile.Read(ref lifecycleGeneration);
            // The fence returned here is handed to the clipboard path. It is released explicitly
            // only when the Unicode send fails.
            var postAcceptFence = ArmFocusedUiaPostAcceptFence(candidate);
            // Hide immediately after the input fence is armed and the selected text
            // is known. Delta phrases can go straight to SendInput; replacement or
            // Clipboard insertion can take 50–500 ms. The selected committee must
            // disappear on accepted TAB, not remain as caret_hidden for that entire
            // transformation window.
            BeginPostAcceptanceHandoff(candidate, selected.SuccessorPassage != null &&
                successorTarget != null && presentationMode == SuggestionPresentationMode.CaretPopup);
            // The exact native edit is tried only for focused-UIA candidates whose surface
            // supports it and has a collapsed selection. A result other than Applied, Transformed
            // or AttemptedUnverified falls through to the clipboard or Unicode paths below.
            if (candidate.ProviderKind == "FOCUSED_UIA")
            {
                var nativeSurface = current;
                if (nativeSurface != null && nativeSurface.NativeExactEdit && nativeSurface.CollapsedSelection)
                {
                    var replacement = NativeMethods.ReplaceNativeEditExact(
                        inputForegroundSnapshot, inputFocusSnapshot, nativeSurface.Text, candidate.ExpectedCaret,
                        selected.ReplacementStart, selected.ReplacementEnd, selected.ExactReplacement,
                        selected.ExpectedPostCaret);
                    if (replacement.Status == NativeEditReplacementStatus.Applied)
                    {
                        // The edit has already landed, so the passage starts with
                        // rootInsertionCommitted true. When there is no keyboard target or the
                        // passage cannot begin, the selected passage is finished as unactivated.
                        if (!(successorTarget != null &&
                              TryBeginSuccessorPassage(candidate, selected, successorTarget, rootInsertionCommitted: true, inputTime) != null))
                            FinishUnactivatedSuccessorPassage(selected);
                        Receipt(candidate, "inserted", null, replacement.Caret, selected.LiteralId, null, "native_edit", null, null);
                        QueueRead("post_native_edit");
                        return virtualKey == 0 ? new IntPtr(1) : ConsumePhysicalKeyDown(virtualKey);
                    }
                    // A transformed or unverified native correction is reported and
                    // followed by a fresh read, exactly like every other insertion.
                    if (replacement.Status is NativeEditReplacementStatus.Transformed or
                        NativeEditReplacementStatus.AttemptedUnverified)
                    {
                        // A negative replacement caret means no caret is known and is reported as
                        // null. Both outcomes still consume the key, and a fresh read is queued to
                        // learn the real field state.
                        Receipt(candidate,
                            replacement.Status == NativeEditReplacementStatus.Transformed ? "transformed" : "attempted_unverified",
                            null, replacement.Caret < 0 ? null : replacement.Caret, selected.LiteralId, null, "native_edit", null, null);
                        QueueRead("post_native_edit_mismatch");
                        return virtualKey == 0 ? new IntPtr(1) : ConsumePhysicalKeyDown(virtualKey);
                    }
                }
            }
            // Clipboard insertion is used for Clipboard mode, MEMORY typing presentation or
            // field-value selections. The passage begins with rootInsertionCommitted false because
            // the insertion is only started here, and the passage object is handed to
            // BeginClipboardInsertion.
            if (insertionMode == WritingInsertionMode.Clipboard || candidate.TypingPresentation == "MEMORY" || candidate.IsFieldValueSelection)
            {
                var passage = successorTarget != null ? TryBeginSuccessorPassage(candidate, selected, successorTarget, rootInsertionCommitted: false, inputTime) : null;
                // Unlike the other paths, the passage is finished here only when the selection
                // actually offers one but none began.
                if (selected.SuccessorPassage != null && passage == null)
                    FinishUnactivatedSuccessorPassage(selected);
                BeginClipboardInsertion(candidate, selected, inputOwnerId,
                    inputForegroundSnapshot, inputFocusSnapshot,
                    inputTextSnapshot, inputCaretSnapshot, insertionGeneration, insertionLifecycleGeneration, postAcceptFence, passage, null);
                return virtualKey == 0 ? new IntPtr(1) : ConsumePhysicalKeyDown(virtualKey);
            }
            // The replacement is sent as Unicode input built from the selection text before and
            // after the expected caret plus the exact replacement. If the batch is refused, the
            // fence is released, the receipt says "failed" and the key is still consumed.
            if (!NativeMethods.SendReplacementUnicode(
                    selected.BeforeCaret(candidate.ExpectedCaret), selected.AfterCaret(candidate.ExpectedCaret), selected.ExactReplacement))
            {
                ReleaseFocusedUiaPostAcceptFence(postAcceptFence);
                Receipt(candidate, "failed", null, null, selected.LiteralId, null, null, null, null);
                return virtualKey == 0 ? new IntPtr(1) : ConsumePhysicalKeyDown(virtualKey);
            }
            // Unicode insertion does not need a Clipboard delivery proof, but it also
            // is not exposed by every browser/DOM textarea implementation. Begin the
            // exact, single-commit phrase monitor only after the complete UTF-16 event
            // batch was accepted. Passive focused-UIA verification continues to decide
            // whether a foreground editor actually accepted the committed text.
            if (!(successorTarget != null &&
                  TryBeginSuccessorPassage(candidate, selected, successorTarget, rootInsertionCommitted: true, inputTime) != null))
                FinishUnactivatedSuccessorPassage(selected);
            // No clipboard fence or passage is passed here. Verification compares against the
            // snapshots captured before the send.
            VerifyInsertion(candidate, selected, inputOwnerId,
                inputForegroundSnapshot, inputFocusSnapshot,
                inputTextSnapshot, inputCaretSnapshot, null, null);
            return virtualKey == 0 ? new IntPtr(1) : ConsumePhysicalKeyDown(virtualKey);
        }

        /// <summary>
        /// Applies the shared failure handling for a prepared accept. A physical key blocks further
        /// Tab handling until key-up, then the keyboard epoch and the prepared suggestion are
        /// invalidated with the same reason. The popup path (virtualKey 0) skips the block and gets
        /// 1 back.
        /// </summary>
        private nint ConsumeFailedPreparedTab(uint virtualKey, string reason)
        {
            if (virtualKey != 0)
                successorReplay.BlockUntilTabKeyUp();
            InvalidateKeyboardEpoch(reason);
            Invalidate(reason, true);
            return virtualKey == 0 ? new IntPtr(1) : ConsumePhysicalKeyDown(virtualKey);
        }

        /// <summary>
        /// Actions that do not depend on the displayed suggestion (restore, settings, pause_timed,
        /// dismiss) are handled first. Every later action requires an unpaused host and a prepared
        /// suggestion whose ID matches and which the overlay still displays. Anything unrecognized
        /// falls through without effect.
        /// </summary>
        private void OnPopupAction(string action, string suggestionId, int candidateIndex)
        {
            if (disposed || stopping)
                return;
            if (action == "restore" && suggestionId != null)
            {
                // Restore only forwards the ID and clears the overlay. The prepared suggestion is
                // left in place.
                HostProtocol.Write("control_command", new { type = "restore_suggestion", payload = new { id = suggestionId } });
                overlay.ClearNow();
                return;
            }
            if (action == "settings")
            {
                ClearPrepared(true);
                TrayControlSurface.Current?.Show();
                return;
            }
            if (action == "pause_timed")
            {
                ClearPrepared(true);
                HostProtocol.Write("control_command", new { type = "pause_timed" });
                return;
            }
            if (action == "dismiss")
            {
                // A dismiss naming a suggestion other than the prepared one is ignored. A null ID
                // dismisses whatever is prepared and writes "dismissed" with a null payload.
                if (suggestionId != null && prepared?.SuggestionId != suggestionId)
                    return;
                pendingPreparations.CancelAll();
                ClearPrepared(true);
                if (suggestionId == null)
                    HostProtocol.Write("dismissed", null);
                else
                    HostProtocol.Write("dismissed", new { suggestionId });
                return;
            }
            // All later checks and the navigation use this one local copy, even if the prepared
            // field is replaced meanwhile.
            var popupPrepared = prepared;
            if (paused || popupPrepared == null || popupPrepared.SuggestionId != suggestionId || !overlay.DisplaysSuggestion(popupPrepared.SuggestionId))
                return;
            if (action == "pause_field")
            {
                pendingPreparations.CancelAll();
                ClearPrepared(true);
                HostProtocol.Write("control_command", new { type = "pause_field", payload = new { suggestionId } });
                return;
            }
            if (action == "previous" || action == "next")
            {
                // The step direction depends on whether the popup was last placed above the caret,
                // because SuggestionOverlay.NavigationDelta receives that flag with the
                // previous/next choice. The visible row count resets to 6, and a failed redraw
                // clears the prepared suggestion.
                var placedAbove = overlay.LastPlacementAbove;
                var navigationDelta = SuggestionOverlay.NavigationDelta(placedAbove, action == "previous");
                prepared = popupPrepared.Navigate(navigationDelta);
                selectionNavigated = true;
                caretVisibleRows = 6;
                HostProtocol.Write("suggestion_navigation", new { suggestionId, selectedIndex = prepared.SelectedIndex, recallExpanded = prepared.RecallExpanded });
                if (!ShowCaretSuggestion(prepared, caretVisibleRows, current, null))
                    ClearPrepared(true);
                return;
            }
            // Per-candidate actions must name an index in EffectiveDisplayCandidateIndices. A
            // negative index, or one not in that set, is ignored.
            if (candidateIndex < 0 || !popupPrepared.EffectiveDisplayCandidateIndices.Contains(candidateIndex))
                return;
            if (action == "hide")
            {
                // The preference notice owner records the hidden suggestion together with its
                // window pair and both generation values. A later real mouse click clears it.
                preferenceNoticeOwner = (popupPrepared, preparedForeground, preparedFocus,
                    Volatile.Read(ref insertionInputGeneration),
                    Volatile.Read(ref lifecycleGeneration));
                pendingPreparations.CancelAll();
                ClearPrepared(true);
                HostProtocol.Write("control_command", new { type = "hide_suggestion", payload = new { suggestionId, candidateIndex } });
                return;
            }
            // Source and accept need the prepared suggestion to still be continuable, an unchanged
            // foreground and focus pair, and no pending same-target focus check. Otherwise the
            // click is dropped without any message.
            if (!CanContinuePrepared(popupPrepared) ||
                NativeMethods.GetForegroundWindow() != preparedForeground ||
                NativeMethods.ForegroundFocus(preparedForeground) != preparedFocus ||
                KeyboardFocusCheckPending())
                return;
            // The with-expression leaves popupPrepared untouched and stores a copy with the
            // clicked index as the new prepared suggestion. Navigation is reported before either
            // the source or the accept branch runs.
            prepared = popupPrepared with { SelectedIndex = candidateIndex };
            selectionNavigated = true;
            HostProtocol.Write("suggestion_navigation", new
            {
                suggestionId,
                selectedIndex = candidateIndex,
                recallExpanded = popupPrepared.RecallExpanded
            });
            if (action == "source")
            {
                // The current tick count serves as the input time, and 0 as the key, because no
                // physical key drives this request.
                RequestRecallSource(prepared, (uint)Environment.TickCount, 0);
                return;
            }
            if (action == "accept")
            {
                // The insertion generation is bumped and a writing session started before
                // accepting. A virtualKey of 0 means no Tab key-up block is armed, and the
                // returned 1 is not used.
                Interlocked.Increment(ref insertionInputGeneration);
                StartWritingSession();
                AcceptPreparedCandidate(prepared, (uint)Environment.TickCount, 0);
            }
        }

        /// <summary>
        /// The hook swallows only wheel events that the overlay handles, by returning 1. Every
        /// click, including one on the overlay, is passed to CallNextHookEx after any local
        /// cancellation.
        /// </summary>
        private nint OnMouse(int code, nint message, nint data)
        {
            if (!ShouldProcessPhysicalInput(disposed || stopping, paused))
                return NativeMethods.CallNextHookEx(mouseHook, code, message, data);
            // The wheel delta is the signed high word of MouseData. For example, 0xFF880000 gives
            // 0xFF88, which as a short is -120, one notch.
            if (code >= 0 && data != IntPtr.Zero && message.ToInt32() == NativeMethods.WmMousewheel)
            {
                var wheel = Marshal.PtrToStructure<NativeMethods.MouseHookData>(data);
                // Input tagged with SyntheticMarker bypasses the overlay. The recall view gets the
                // wheel before the popup does.
                if (wheel.ExtraInfo != NativeMethods.SyntheticMarker &&
                    (overlay.HandleRecallMouseWheel(wheel.Point, (short)(wheel.MouseData >> 16)) ||
                     overlay.HandlePopupMouseWheel(wheel.Point, (short)(wheel.MouseData >> 16))))
                    return new IntPtr(1);
            }
            var physicalPointer = code >= 0 && data != IntPtr.Zero &&
                                  (message.ToInt32() == NativeMethods.WmLbuttondown ||
                                   message.ToInt32() == NativeMethods.WmRbuttondown ||
                                   message.ToInt32() == NativeMethods.WmMbuttondown);
            if (physicalPointer)
            {
                var click = Marshal.PtrToStructure<NativeMethods.MouseHookData>(data);
                // A real click on the overlay's own recall or popup area returns before any
                // cancellation, so the overlay's own action handler still sees a live prepared
                // suggestion.
                if (click.ExtraInfo != NativeMethods.SyntheticMarker &&
                    (overlay.OwnsRecallMousePoint(click.Point) || overlay.OwnsPopupMousePoint(click.Point)))
                    return NativeMethods.CallNextHookEx(mouseHook, code, message, data);
                // Keep physical drag acquisition intact. The drag is user
                // navigation, not a writing accept.
                if (click.ExtraInfo != NativeMethods.SyntheticMarker &&
                    presentationMode == SuggestionPresentationMode.PhoneStrip &&
                    predictionStrip.IsDragHandlePoint(click.Point))
                    return NativeMethods.CallNextHookEx(mouseHook, code, message, data);
                // A real click outside the overlay cancels pending preparations, successor
                // passages, recall selection and pending recall commits. It records a 1x1 bounds
                // at the click point with its monotonic time and bumps the insertion generation
                // and input sequence. It also invalidates reversal and the keyboard epoch.
                if (click.ExtraInfo != NativeMethods.SyntheticMarker)
                {
                    preferenceNoticeOwner = null;
                    overlay.ClosePopupMenu();
                    pendingPreparations.CancelAll();
                    var mouseCanceledPassage = successorPassage;
                    if (mouseCanceledPassage != null)
                        CancelSuccessorPassage(mouseCanceledPassage, "mouse");
                    if (recallSelection != null || pendingRecallSourceRequest != null)
                        CancelRecallSelection("mouse", true);
                    if (pendingRecallCommit != null)
                    {
                        pendingRecallCommit = null;
                        Interlocked.Increment(ref recallCommitGeneration);
                    }
                    recentPhysicalClick = new PhysicalBounds(click.Point.X, click.Point.Y, 1, 1);
                    recentPhysicalClickAtMonotonicMs = MonotonicMs();
                    Interlocked.Increment(ref insertionInputGeneration);
                    inputSequence++;
                    CancelCorrectionFeedback();
                    InvalidateReversal("mouse", true);
                    InvalidateKeyboardEpoch("mouse");
                }
                // Exactly one of these three branches applies, in priority order. An active lane
                // clears the prepared suggestion. A non-UIA prepared suggestion is cleared and
                // receipted stale. Otherwise a known surface gets a soft invalidation, with the
                // second argument false.
                if (click.ExtraInfo != NativeMethods.SyntheticMarker &&
                    successorLane != null)
                    ClearPrepared(true);
                else if (click.ExtraInfo != NativeMethods.SyntheticMarker &&
                         prepared != null &&
                         prepared.ProviderKind != "FOCUSED_UIA")
                {
                    // A keyboard-only shadow prediction is intentionally bound to the
                    // exact foreground/native-focus pair. A real mouse event can leave
                    // both unchanged while moving the insertion point elsewhere inside
                    // a terminal or rich editor.
                    var stalePrepared = prepared;
                    ClearPrepared(true);
                    Receipt(stalePrepared, "stale", null, null, null, null, null, null, null);
                }
                else if (click.ExtraInfo != NativeMethods.SyntheticMarker &&
                         current != null)
                    Invalidate("mouse", false);
                // The trailing pulse is scheduled for every real click outside the overlay,
                // whichever branch above ran.
                if (click.ExtraInfo != NativeMethods.SyntheticMarker)
                    ScheduleTrailingPulse();
            }
            return NativeMethods.CallNextHookEx(mouseHook, code, message, data);
        }

        /// <summary>
        /// Runs as a WinEvent callback. Foreground events only feed the writing session. Focus
        /// events may revoke a successor passage or recall session, be absorbed by one, or produce
        /// a pending transition. Same-target transitions queue a read, and other transitions run
        /// focus-loss handling on the dispatcher.
        /// </summary>
        private void OnNativeObjectFocus(nint _, uint eventType, nint hwnd, int objectId,
            int childId, uint eventThread, uint eventTime)
        {
            if (!disposed && eventType == NativeMethods.EventSystemForeground)
            {
                // App shortcuts are captured only while the surface that owned
                // the writing context is still foreground. A complete Alt/Alt or
                // hold transition in another process ends that context before a
                // later shortcut can be observed and incorrectly claimed.
                lock (writingSessionGate)
                {
                    // Comparing with true treats a null session as no change. The event hwnd and
                    // the current foreground window are both passed, along with the event time.
                    if (writingSession?.ForegroundChanged(
                            hwnd.ToInt64(), NativeMethods.GetForegroundWindow().ToInt64(), eventTime) == true)
                        EndWritingSession();
                }
                return;
            }
            if (disposed || paused || eventType != NativeMethods.EventObjectFocus ||
                hwnd == IntPtr.Zero)
                return;
            // Read the one current target before the native event updates any
            // guard: the epoch still names the complete open target, never a
            // snapshot refreshed by an earlier race.
            var currentTarget = CurrentKeyboardTarget();
            NativeMethods.GetWindowThreadProcessId(hwnd, out var eventProcessId);
            // Process IDs of 0 or above int.MaxValue are dropped, because the stamp stores the ID
            // as an int.
            if (eventProcessId == 0 || eventProcessId > int.MaxValue)
                return;
            // The root comes from GetAncestor with GaRoot. When that yields no window, the event
            // hwnd itself stands in as the root.
            var eventRoot = NativeMethods.GetAncestor(hwnd, NativeMethods.GaRoot);
            if (eventRoot == IntPtr.Zero)
                eventRoot = hwnd;
            KeyboardEpochPhase phase;
            string epochId;
            KeyboardEpochTarget epochTarget;
            string epochFieldId;
            bool epochHasInputTime;
            uint epochInputTime;
            // Phase, epoch ID, target, field ID and input time are read together under one lock,
            // so the stamp and transition describe a single consistent epoch.
            lock (keyboardEpochGate)
            {
                phase = keyboardEpoch.ExactGroundPhase;
                epochId = keyboardEpoch.EpochId;
                epochTarget = keyboardEpoch.Target;
                // Ground is authoritative. Agreement alone must not invent a
                // field ID: browser, terminal, and IME observers begin in
                // agreement for a nil target, and several real fields are blank.
                // A prediction snapshot may refine a confirmed field, but no
                // side of that pair is promoted to field truth by itself.
                epochFieldId =
                    keyboardEpoch.GroundSnapshot?.FieldId ??
                    (confirmedKeyboardFocusField is { } confirmed && confirmed.Epoch == epochId
                        ? confirmed.FieldId
                        : null);
                epochHasInputTime = keyboardEpochInputTimeKnown;
                epochInputTime = keyboardEpochStartedAtInputTime;
            }
            var stamp = new NativeObjectFocusEventStamp(
                epochId, hwnd.ToInt64(), eventRoot.ToInt64(), (int)eventProcessId,
                objectId, childId, eventThread, eventTime);
            // The event counts as same-target only while focused UIA is enabled, the verifier
            // circuit is closed and exact ground is requested or ready. In that case the
            // transition carries the epoch's target and field, which leads to a read instead of
            // focus-loss handling.
            var livePhase = !disableFocusedUia && !verifierCircuitOpen &&
                             phase is KeyboardEpochPhase.ExactGroundRequested
                                 or KeyboardEpochPhase.ExactGroundReady;
            var sameActiveTarget = livePhase && epochTarget != null &&
                                    currentTarget == epochTarget;
            // The writing session observes focus only when the event is not inside an active
            // same-target epoch.
            if (!sameActiveTarget)
            {
                lock (writingSessionGate)
                {
                    if (writingSession?.ObserveFocus(currentTarget, stamp) == true)
                        EndWritingSession();
                }
            }
            (SuccessorPassageSession Passage, KeyboardEpochTarget Target)? revokedPassage = null;
            object revokedRecall = null;
            NativeObjectFocusTransition transition = null;
            // The priority order is: an owned successor passage, then pending recall, then the
            // held-replay filter and the ordinary acceptance test.
            // lastObservedNativeObjectFocusEvent records every event, whereas
            // lastNativeObjectFocusEvent records only events that were absorbed, revoked or
            // accepted.
            lock (nativeObjectFocusGate)
            {
                // Remember the previous observation before the same-target
                // ownership guard: an exact delayed duplicate of the same
                // object is not a new transition.
                var previousObserved = lastObservedNativeObjectFocusEvent;
                lastObservedNativeObjectFocusEvent = stamp;
                var targetMatches = NativeObjectFocusMatchesCurrentTarget(
                    currentTarget, stamp.Hwnd, stamp.RootHwnd, stamp.ProcessId);
                var duplicatesPreviousObservation = NativeObjectFocusReannouncesSameObject(
                    previousObserved, stamp);

                // A passage counts as owned whether it is active or is waiting for its commit.
                var ownedSuccessorPassage = successorPassage ?? Volatile.Read(ref pendingSuccessorPassageCommit);
                var routedSuccessor = ownedSuccessorPassage != null &&
                                      SuccessorPassageRouteMatchesOrUnknown(ownedSuccessorPassage.Target, currentTarget);
                var successorFocusMatchedRoute = ownedSuccessorPassage != null &&
                                                 SuccessorPassageFocusEventMatchesRoute(
                                                     ownedSuccessorPassage.Target, currentTarget,
                                                     stamp.Hwnd, stamp.RootHwnd, stamp.ProcessId);
                // When the passage absorbs an event that matches its route, nothing is revoked and
                // no transition is created.
                if (successorFocusMatchedRoute &&
                    ownedSuccessorPassage!.ObserveNativeFocus(stamp))
                {
                    lastNativeObjectFocusEvent = stamp;
                    return;
                }
                // An active successor lane on the current target owns native
                // focus during its replay.
                var lane = successorLane;
                var laneOwnsFocus = lane != null && currentTarget == lane.Target;
                // A known current target off the passage's route revokes it. If a passage exists
                // but neither condition holds, for example with no current target, the event is
                // stamped and otherwise ignored.
                var stablePendingSuccessorOutside =
                    ownedSuccessorPassage != null && currentTarget != null && !routedSuccessor;
                if (ownedSuccessorPassage != null && (successorFocusMatchedRoute || stablePendingSuccessorOutside))
                {
                    lastNativeObjectFocusEvent = stamp;
                    revokedPassage = (ownedSuccessorPassage, currentTarget);
                }
                else if (ownedSuccessorPassage != null)
                {
                    lastNativeObjectFocusEvent = stamp;
                    return;
                }

                // Pending exact-recall selection/resolution owns native focus too. Its native target remains the
                // authority across short focus/UIA handoff gaps.
                var recallRequest = pendingRecallSourceRequest;
                // Recall follows the same absorb, revoke or ignore pattern as the successor
                // passage, using a selection or pending commit when present and otherwise the
                // pending source request.
                var recallSelectionForFocus = recallSelection ?? Volatile.Read(ref pendingRecallCommit);
                var recallTarget = recallSelectionForFocus?.Target ?? recallRequest?.Target;
                var recallRouted = recallTarget != null && SuccessorPassageRouteMatchesOrUnknown(recallTarget, currentTarget);
                var recallFocusMatchedRoute = recallTarget != null &&
                                              SuccessorPassageFocusEventMatchesRoute(
                                                  recallTarget, currentTarget, stamp.Hwnd, stamp.RootHwnd, stamp.ProcessId);
                if (recallFocusMatchedRoute && (recallSelectionForFocus?.ObserveNativeFocus(stamp) ??
                                                recallRequest?.ObserveNativeFocus(stamp) ?? false))
                {
                    lastNativeObjectFocusEvent = stamp;
                    return;
                }
                var stablePendingRecallOutside =
                    recallTarget != null && currentTarget != null && !recallRouted;
                if (recallTarget != null && (recallFocusMatchedRoute || stablePendingRecallOutside))
                {
                    lastNativeObjectFocusEvent = stamp;
                    // The owner is typed object because it may be either a RecallSelectionSession
                    // or a PendingRecallSourceRequest. RevokeRecallForNativeFocus tells them
                    // apart.
                    revokedRecall = (object)recallSelectionForFocus ?? recallRequest;
                }
                else if (recallTarget != null)
                {
                    lastNativeObjectFocusEvent = stamp;
                    return;
                }

                // Ordinary handling runs only when neither revocation was chosen.
                if (revokedPassage == null && revokedRecall == null)
                {
                    var terminalLeaseOwnsFocus = successorReplay.TerminalLeaseOwns(
                        currentTarget, epochId, KeyboardEpochRetainsTabOwnership(phase, epochTarget, currentTarget));
                    var ignoreDuringHeldReplay = ShouldIgnoreNativeObjectFocusDuringHeldSuccessorReplay(
                        successorReplay.OwnsActiveLinearHold || successorReplay.OwnsPendingPresentation ||
                        laneOwnsFocus || terminalLeaseOwnsFocus, epochTarget, currentTarget,
                        targetMatches, previousObserved != null, duplicatesPreviousObservation);
                    if (ignoreDuringHeldReplay)
                    {
                        lastNativeObjectFocusEvent = stamp;
                        return;
                    }
                    // Re-announcement here is judged against the last accepted stamp, not the last
                    // observed one, and only when the current target is still the epoch's target.
                    var epochReannounce = NativeObjectFocusReannouncesSameObject(
                        lastNativeObjectFocusEvent, stamp) &&
                        currentTarget == epochTarget;
                    if (!ShouldAcceptNativeObjectFocusEvent(
                            phase, currentTarget, hwnd.ToInt64(), eventRoot.ToInt64(), (int)eventProcessId,
                            eventTime, epochHasInputTime, epochInputTime, epochReannounce))
                        return;
                    lastNativeObjectFocusEvent = stamp;
                    // Each accepted event gets the next sequence number. Target and field ID are
                    // filled in only for the same active target, and a null target later means
                    // focus loss.
                    transition = new NativeObjectFocusTransition(
                        ++nativeObjectFocusTransitionSequence, epochId,
                        sameActiveTarget ? epochTarget : null,
                        sameActiveTarget ? epochFieldId : null,
                        MonotonicMs());
                    pendingNativeObjectFocusTransition = transition;
                }
            }
            // A revocation ends the writing session and bumps the focus, lifecycle, presentation
            // and input generations plus the owning commit generation. The revoke itself is posted
            // at Send priority so it runs ahead of ordinary dispatcher work.
            if (revokedPassage != null)
            {
                var passageToRevoke = revokedPassage.Value.Passage;
                lock (writingSessionGate)
                    EndWritingSession();
                Interlocked.Increment(ref focusGeneration);
                Interlocked.Increment(ref lifecycleGeneration);
                Interlocked.Increment(ref presentationGeneration);
                Interlocked.Increment(ref insertionInputGeneration);
                Interlocked.Increment(ref successorPassageCommitGeneration);
                dispatcher.BeginInvoke(() => RevokeSuccessorPassageForNativeFocus(passageToRevoke), DispatcherPriority.Send);
            }
            else if (revokedRecall != null)
            {
                var recallOwner = revokedRecall;
                lock (writingSessionGate)
                    EndWritingSession();
                Interlocked.Increment(ref focusGeneration);
                Interlocked.Increment(ref lifecycleGeneration);
                Interlocked.Increment(ref presentationGeneration);
                Interlocked.Increment(ref insertionInputGeneration);
                Interlocked.Increment(ref recallCommitGeneration);
                dispatcher.BeginInvoke(() => RevokeRecallForNativeFocus(recallOwner), DispatcherPriority.Send);
            }
            else if (transition.Target != null)
            {
                // A same-target transition only bumps the insertion generation and queues a read
                // at ContextIdle. ResolveNativeObjectFocus then decides from that read whether the
                // field really changed.
                Interlocked.Increment(ref insertionInputGeneration);
                dispatcher.BeginInvoke(() => QueueRead("native_object_focus_check"), DispatcherPriority.ContextIdle);
            }
            else
            {
                // A real focus loss closes the shell and revokes provider
                // rendering before the UI receiver arrives.
                Interlocked.Increment(ref focusGeneration);
                Interlocked.Increment(ref lifecycleGeneration);
                Interlocked.Increment(ref presentationGeneration);
                Interlocked.Increment(ref insertionInputGeneration);
                Interlocked.Increment(ref recallCommitGeneration);
                // Focus-loss handling runs on the dispatcher at Send priority with the transition
                // captured above.
                dispatcher.BeginInvoke(() => HandleNativeObjectFocus(transition), DispatcherPriority.Send);
            }
        }

        /// <summary>
        /// Runs on the dispatcher after a post. By then the passage may already be finished or
        /// replaced, so it acts only when the reference still matches the active or pending-commit
        /// slot. Otherwise it returns without writing the CANCELED message.
        /// </summary>
        private void RevokeSuccessorPassageForNativeFocus(SuccessorPassageSession passage)
        {
            if (ReferenceEquals(successorPassage, passage))
                CancelSuccessorPassage(passage, "native_focus_object_changed");
            else if (ReferenceEquals(pendingSuccessorPassageCommit, passage))
            {
                // A pending-commit passage is not cancelled through CancelSuccessorPassage. This
                // branch clears the slot, the caret shell owner, the overlay and the strip
                // directly, then logs the stage privately.
                pendingSuccessorPassageCommit = null;
                ClearCaretShellOwner();
                overlay.ClearNow();
                predictionStrip.ClearNow();
                QueuePrivateDebug("successor_passage_canceled", new
                {
                    passageId = passage.Plan.PassageId,
                    committed = passage.SelectedSegmentCount,
                    stage = "native_focus_object_changed"
                });
            }
            else
                return;
            HostProtocol.Write("successor_passage", new
            {
                passageId = passage.Plan.PassageId,
                state = "CANCELED",
                reason = "NATIVE_FOCUS_OBJECT_CHANGED",
                committed = passage.SelectedSegmentCount
            });
        }

        /// <summary>
        /// Cancels recall only if the given owner still occupies its slot. A request reports no
        /// committed count, while a selection reports its SelectedSegmentCount. A stale owner
        /// returns without clearing the prepared suggestion or writing a message.
        /// </summary>
        private void RevokeRecallForNativeFocus(object owner)
        {
            string sourceViewHandle = null;
            int? committed = null;
            // A request that is no longer the pending one falls through to the later type test,
            // fails it and reaches the final return.
            if (owner is PendingRecallSourceRequest request &&
                ReferenceEquals(pendingRecallSourceRequest, request))
            {
                sourceViewHandle = request.SourceViewHandle;
                pendingRecallSourceRequest = null;
                recallSourceRequestPulse.Stop();
            }
            else if (owner is RecallSelectionSession selection)
            {
                sourceViewHandle = selection.SourceView.SourceViewHandle;
                committed = selection.SelectedSegmentCount;
                if (ReferenceEquals(recallSelection, selection))
                    recallSelection = null;
                else if (ReferenceEquals(pendingRecallCommit, selection))
                    pendingRecallCommit = null;
                else
                    return;
            }
            else
            {
                return;
            }
            ClearPrepared(true);
            HostProtocol.Write("recall_source", new
            {
                sourceViewHandle,
                state = "CANCELED",
                reason = "NATIVE_FOCUS_OBJECT_CHANGED",
                committed
            });
        }

        /// <summary>
        /// Before input is processed, a pending transition is handled immediately when it is a
        /// focus loss (null target) or when the keyboard target has moved away from its target. A
        /// same-target transition is left for ResolveNativeObjectFocus.
        /// </summary>
        private void DrainPendingNativeObjectFocusBeforeInput()
        {
            NativeObjectFocusTransition transition;
            lock (nativeObjectFocusGate)
                transition = pendingNativeObjectFocusTransition;
            if (transition != null && (transition.Target == null || CurrentKeyboardTarget() != transition.Target))
                HandleNativeObjectFocus(transition);
        }

        /// <summary>
        /// Takes nativeObjectFocusGate before keyboardEpochGate, the same order as in
        /// ResolveNativeObjectFocus. OnPopupAction uses the result to refuse source and accept
        /// clicks while a same-target check is open.
        /// </summary>
        private bool KeyboardFocusCheckPending()
        {
            lock (nativeObjectFocusGate)
            lock (keyboardEpochGate)
            {
                // Only a transition with a keyboard target that still owns the
                // open epoch keeps the focus check pending.
                var transition = pendingNativeObjectFocusTransition;
                return transition != null && transition.Target != null &&
                       NativeObjectFocusTransitionOwnsEpoch(
                        transition, keyboardEpoch.EpochId, keyboardEpoch.Phase);
            }
        }

        /// <summary>
        /// Returns true only when the pending same-target transition proved a field change and was
        /// handled. A transition that no longer owns the epoch is dropped. An unchanged field
        /// confirms the snapshot's field for the epoch and clears the transition. A read that began
        /// before the event leaves the transition pending.
        /// </summary>
        private bool ResolveNativeObjectFocus(
            UiaSnapshot snapshot, KeyboardEpochTarget target, double readStarted)
        {
            NativeObjectFocusTransition transition;
            bool? completed = null;
            lock (nativeObjectFocusGate)
            {
                transition = pendingNativeObjectFocusTransition;
                if (transition?.Target == null)
                    return false;
                lock (keyboardEpochGate)
                {
                    if (!NativeObjectFocusTransitionOwnsEpoch(
                            transition, keyboardEpoch.EpochId, keyboardEpoch.Phase))
                    {
                        pendingNativeObjectFocusTransition = null;
                        return false;
                    }
                    // An earlier, still-valid full read may finish after this
                    // transition was observed. Its result is not a consumption
                    // of this newer identity; keep the bracket pending for a
                    // later read.
                    if (readStarted < transition.ObservedMonotonicMs)
                        return false;
                    // Worked example: a transition observed at 1000 ms is not consumed by a read
                    // that started at 990 ms. For a read that started at 1005 ms, a false result
                    // records (epoch, snapshot field) as confirmed and clears the pending
                    // transition, while true proceeds below.
                    completed = NativeObjectFocusChangedField(transition, snapshot, target, keyboardEpoch.Tail);
                    if (completed == false)
                        confirmedKeyboardFocusField = (keyboardEpoch.EpochId, snapshot.FieldId);
                }
                if (completed == false)
                    pendingNativeObjectFocusTransition = null;
            }
            if (completed != true)
                return false;
            // Native ownership is definitive evidence that another control,
            // not merely another notification from the old one, received the
            // next character. Kill only scheduled/held old successor work and
            // force a full exact read for this transition; normal same-target
            // presentation-only notifications remain untouched.
            Interlocked.Increment(ref focusGeneration);
            Interlocked.Increment(ref lifecycleGeneration);
            Interlocked.Increment(ref presentationGeneration);
            Interlocked.Increment(ref insertionInputGeneration);
            Interlocked.Increment(ref recallCommitGeneration);
            // Handling runs on the caller's thread after the generation bumps. This method does
            // not null the pending transition on this path.
            HandleNativeObjectFocus(transition);
            return true;
        }
    }
}
