using System.Globalization;

namespace Galdeto.IntelliSense.Host;

internal sealed partial class UniversalWritingCoordinator : IDisposable
{
    private void PublishSnapshot(UiaSnapshot? snapshot, double observed, long observedFocusGeneration, long observedInputSequence)
    {
        if (disposed || paused) return;
        long latestFocus = Volatile.Read(ref focusGeneration), latestInput = Interlocked.Read(ref inputSequence);
        // Focus moved after this read began, so the snapshot describes a field that is no longer
        // the target. Drop it silently.
        if (observedFocusGeneration != latestFocus) return;
        // The snapshot was read before the newest keystroke, so its text and caret are already
        // behind. Queue a fresh read instead of publishing old state.
        if (observedInputSequence != latestInput)
        {
            QueueRead("input_generation_changed");
            return;
        }
        KeyboardEpochTarget? activeTarget = snapshot is null ? null : CurrentKeyboardTarget();
        if (snapshot is not null && !FocusedUiaReadOwned(observedFocusGeneration, latestFocus, observedInputSequence, latestInput, SnapshotTargetMatches(snapshot, activeTarget))) return;
        if (ResolveNativeObjectFocus(snapshot, activeTarget, observed)) return;
        RecallFollowSession? follow = recallFollow;
        if (follow?.AwaitingConfirmation == true && follow.Dispatched)
        {
            if (!RecallFollowOwned()) CancelRecallSelection("paste_unverified");
            else if (snapshot is not null && follow.Confirm(snapshot, keyboardEpoch))
            {
                overlay.UpdateRecallFollow(follow);
                if (follow.KeyboardEpochId is not null)
                    PublishKeyboardShadowSurface(keyboardEpoch.GroundSnapshot, keyboardEpoch.GroundSource ?? "FOCUSED_UIA", null, null);
            }
            else ScheduleTrailingPulse();
        }
        string? boundaryInvalidation = snapshot is null
            ? null
            : GroundedFocusedUiaInvalidationReason(snapshot);
        if (boundaryInvalidation is not null)
        {
            // Remembered placements belong to the old boundary and must not anchor trays in the
            // new context.
            fieldPlacementMemory.Clear();
            PublishRecallContextBoundary(boundaryInvalidation);
        }
        // A successor passage that owns the client refresh takes precedence. Return before
        // placement memory or the epoch are touched.
        if (SuccessorPassageOwnsClientRefresh(successorPassage ?? Volatile.Read(ref pendingSuccessorPassageCommit), CurrentKeyboardTarget())) return;
        if (boundaryInvalidation is null && snapshot is not null && activeTarget is not null)
            ObservePlacementField(snapshot, activeTarget);
        bool keyboardEpochGrounded;
        lock (keyboardEpochGate) keyboardEpochGrounded = keyboardEpoch.IsGrounded;
        if (keyboardEpochGrounded)
        {
            // A grounded keyboard epoch survives an empty read. Only a real snapshot may move its
            // boundary or invalidate it.
            if (snapshot is null) return;
            string? groundedBoundaryInvalidation;
            KeyboardEpochTarget groundedTarget, liveGroundedTarget;
            lock (keyboardEpochGate)
            {
                // IsGrounded was read under an earlier lock and may have changed since. Recheck it
                // under the lock that also guards the mutation.
                if (!keyboardEpoch.IsGrounded) return;
                groundedTarget = keyboardEpoch.Target;
                liveGroundedTarget = CurrentKeyboardTarget();
                // Treat native-shaped snapshots from another process as fields while the
                // shadow epoch owns delivery. Do not let their native field-change rule
                // defer or reset grounding before the epoch has authenticated its target.
                if (!GroundingMutationOwned(snapshot, groundedTarget, liveGroundedTarget)) return;
                groundedBoundaryInvalidation = GroundedFocusedUiaInvalidationReason(snapshot);
                keyboardEpoch.ObserveRightBoundary(snapshot);
                keyboardFieldEvidence = ResolveKeyboardFieldEvidence(
                    keyboardFieldEvidence,
                    keyboardEpoch.EpochId,
                    keyboardEpoch.GroundSnapshot,
                    groundedTarget,
                    snapshot,
                    true);
            }
            // The invalidation reason is computed under the lock, but InvalidateKeyboardEpoch runs
            // after the lock is released.
            if (groundedBoundaryInvalidation is not null)
                InvalidateKeyboardEpoch(groundedBoundaryInvalidation);
            return;
        }
        if (snapshot is null)
        {
            // An automatic transaction in flight keeps the field open across an empty read.
            if (automaticTransactionInProgress) return;
            // An empty UIA fallback describes a desktop surface. Keep explicit native
            // providers alive, but close a focused-UIA caret tray if the editor which
            // owned it lost native focus or became stale.
            if (prepared is not null && prepared.ProviderKind != "FOCUSED_UIA")
                return;
            CloseField();
            return;
        }
        // Only text that is being written, or a field value selection, is treated as a writing
        // surface.
        if (!snapshot.FullWriting && !snapshot.FieldValueSelection)
        {
            // A generic UIA ribbon, button, or toolbar is not a writing surface, but
            // provider-focus misses must not close an application-scope measurement.
            if (boundaryInvalidation is not null)
            {
                CloseField();
                return;
            }
            if (automaticTransactionInProgress) return;
            if (prepared is not null && prepared.ProviderKind != "FOCUSED_UIA")
                return;
            CloseField();
            return;
        }
        if (currentFieldId != snapshot.FieldId)
        {
            // The epoch id combines the focus generation with a fresh GUID, so reopening the same
            // field id still gives a new epoch. Revisions and signatures restart at zero for the
            // new field.
            CloseField(); currentFieldId = snapshot.FieldId; currentSurfaceId = SurfaceId(snapshot.FieldId); fieldEpoch = $"uia-field-{focusGeneration}-{Guid.NewGuid():N}";
            writingRevision = 0; geometryRevision = 0; stateSignature = geometrySignature = null;
        }
        if (stateSignature != snapshot.StateSignature)
        {
            // The first signature seen for a field does not advance lifecycleGeneration. Only a
            // change from a known state counts as a lifecycle change.
            if (stateSignature is not null) Interlocked.Increment(ref lifecycleGeneration);
            writingRevision++; stateSignature = snapshot.StateSignature;
        }
        if (geometrySignature != snapshot.GeometrySignature) { geometryRevision++; geometrySignature = snapshot.GeometrySignature; }
        current = snapshot;
        focusedUiaConfirmedFocusGeneration = observedFocusGeneration;
        focusedUiaConfirmedInputSequence = observedInputSequence;
        FocusedUiaPostAcceptFence? acceptedFocusedFence = focusedUiaPostAcceptFence;
        // The accept fence is dropped when the surface has changed, or when
        // PostAcceptFenceMayRelease allows it for this revision and signature.
        if (acceptedFocusedFence is not null && (acceptedFocusedFence.SurfaceId != currentSurfaceId ||
            PostAcceptFenceMayRelease(acceptedFocusedFence.AcceptedWritingRevision, writingRevision,
                acceptedFocusedFence.AcceptedStateSignature, snapshot.StateSignature,
                acceptedFocusedFence.FieldEpoch == fieldEpoch)))
            focusedUiaPostAcceptFence = null;
        // The slice is at most 16000 characters, centred on the caret and shifted back when it
        // would run past the end. With caret 29000 in 30000 characters, start 21000 gives end
        // 30000, so start moves back to 14000. With 5000 characters, the slice is the whole text.
        const int prefixRadius = 8000, preferredSpan = prefixRadius * 2;
        int liveStart = Math.Max(0, snapshot.Caret - (preferredSpan / 2));
        int liveEnd = Math.Min(snapshot.Text.Length, liveStart + preferredSpan);
        liveStart = Math.Max(0, liveEnd - preferredSpan);
        string prefix = snapshot.Text[liveStart..liveEnd];
        bool targetRect = NativeMethods.TryGetCaptureCompatibleWindowRect(new IntPtr(snapshot.ForegroundHwnd), out NativeMethods.Rect targetBounds);
        var owner = new CompositionEnterOwner(Guid.NewGuid().ToString("N"), "FOCUSED_UIA", $"uia-host-{Environment.ProcessId}", snapshot.ApplicationId, snapshot.ResourceId, currentSurfaceId!, fieldEpoch!, writingRevision, 0, latestInput);
        KeyboardEpochTarget? activeKeyboardTarget = CurrentKeyboardTarget();
        // The Enter binding is rebuilt on every publish. It is null unless the live keyboard
        // target matches this snapshot, so a stale binding never outlives a target change.
        lock (keyboardEpochGate)
            compositionEnterBinding = activeKeyboardTarget is not null &&
                SnapshotTargetMatches(snapshot, activeKeyboardTarget)
                    ? new CompositionEnterBinding(owner, activeKeyboardTarget, observedFocusGeneration)
                    : null;
        HostProtocol.Write("surface", new
        {
            suppressionOwner = owner,
            providerKind = "FOCUSED_UIA",
            rightBoundary = snapshot.KnownRightBoundary,
            hostInstanceId = $"uia-host-{Environment.ProcessId}",
            applicationId = snapshot.ApplicationId,
            resourceId = snapshot.ResourceId,
            workSurfaceId = snapshot.WorkSurfaceId,
            surfaceId = currentSurfaceId,
            stableCarrierId = snapshot.StableCarrierId,
            fieldEpoch,
            writingRevision,
            authoritativeRevision = writingRevision,
            prefix,
            prefixStart = liveStart,
            prefixLength = snapshot.Text.Length,
            caret = snapshot.Caret,
            selection = new[] { new { start = snapshot.SelectionStart, end = snapshot.SelectionEnd } },
            caretGeometry = new { x = snapshot.CaretX, y = snapshot.CaretY, width = snapshot.CaretWidth, height = snapshot.CaretHeight, revision = geometryRevision },
            fieldGeometry = new { x = snapshot.FieldX, y = snapshot.FieldY, width = snapshot.FieldWidth, height = snapshot.FieldHeight, revision = geometryRevision },
            windowGeometry = new { x = snapshot.WindowX, y = snapshot.WindowY, width = snapshot.WindowWidth, height = snapshot.WindowHeight, revision = geometryRevision },
            targetWindowBounds = targetRect ? new { x = targetBounds.Left, y = targetBounds.Top, width = targetBounds.Right - targetBounds.Left, height = targetBounds.Bottom - targetBounds.Top, revision = geometryRevision } : null,
            editorType = snapshot.ControlType.Contains("Document", StringComparison.OrdinalIgnoreCase) ? "RICH_TEXT" : "PLAIN_TEXT",
            fieldPurpose = snapshot.FieldPurpose,
            fieldEvidence = snapshot.FieldEvidence,
            fieldMode = snapshot.FieldMode,
            controlKind = snapshot.ControlKind,
            languageHint = snapshot.LanguageHint,
            uiaLanguageHint = snapshot.UiaLanguageHint,
            keyboardLanguageHint = snapshot.KeyboardLanguageHint,
            uiCultureHint = CultureInfo.CurrentUICulture.Name,
            languageHintSource = snapshot.LanguageHintSource,
            protectedContext = snapshot.ProtectionDetail != "ORDINARY" ? "PROTECTED" : "ORDINARY",
            protectionDetail = snapshot.ProtectionDetail,
            nativeCompletionConflict = snapshot.NativeCompletionConflict,
            canGenerate = true,
            geometryAuthority = "EXTERNAL_PHYSICAL_PIXELS",
            insertionCapability = snapshot.InsertionCapability,
            capturedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
            observedClientMs = observed
        });
        if (prepared is not null)
        {
            // Keep a local reference, because ClearPrepared nulls prepared before Receipt reports
            // on it.
            var suggestion = prepared;
            string? reason = PrepareGuardReason(suggestion);
            if (reason is not null) { ClearPrepared(); Receipt(suggestion, "stale", reason: reason); }
            else if (successorLane is null && !overlay.IsSuccessorLaneActive
                && !successorReplay.DefersPresentation(suggestion.SuggestionId)
                && !ShowSuggestion(suggestion, snapshot))
            { ClearPrepared(); Receipt(suggestion, "failed", reason: "presentation_refresh_failed"); }
        }
    }

    private static void PublishRecallContextBoundary(string reason)
    {
        // Reasons that are not allowed are dropped without writing anything.
        if (!RecallContextBoundaryReasonAllowed(reason)) return;
        HostProtocol.Write("recall_context_boundary", new { reason });
    }

    private void CloseField()
    {
        lock (keyboardEpochGate)
        {
            // Only a focused-UIA binding is cleared here. A binding owned by another provider,
            // such as the keyboard shadow, outlives the field.
            if (compositionEnterBinding?.Owner.ProviderKind == "FOCUSED_UIA")
                compositionEnterBinding = null;
        }
        // Capture this before the fields are cleared below. Closing twice must not bump the
        // generations again.
        bool hadField = current is not null || currentFieldId is not null || prepared is not null;
        CancelCaretGeometryRefresh();
        CancelCorrectionFeedback();
        InvalidateReversal("field_closed");
        ClearPrepared();
        // surface_closed is written only when both a surface and an epoch exist, so a never-opened
        // field sends nothing.
        if (currentSurfaceId is not null && fieldEpoch is not null)
            HostProtocol.Write("surface_closed", new { surfaceId = currentSurfaceId, fieldEpoch });
        // -1 marks that no input sequence has been confirmed for any field.
        current = null; focusedUiaConfirmedInputSequence = -1;
        currentFieldId = currentSurfaceId = fieldEpoch = stateSignature = geometrySignature = null;
        writingRevision = 0; geometryRevision = 0;
        if (hadField)
        {
            Interlocked.Increment(ref lifecycleGeneration);
            Interlocked.Increment(ref presentationGeneration);
        }
    }

    private void ClearPrepared(bool resetCaretEpisode = true)
    {
        // Expiry and projection are dropped before the prepared record is released, so the timer
        // cannot retire an owner that has already been cleared.
        CancelPostAcceptanceSuccessorExpiry();
        DropPostAcceptanceVisualProjection();
        ReleasePreparedForRefresh(!resetCaretEpisode, false);
        predictionStrip.ClearNow();
        if (resetCaretEpisode)
            ResetCaretPresentationEpisode();
    }

    // `ClearPrepared` remains an immediate invalidation of every visible and
    // deferred result. A successful text replacement has a stricter contract:
    // the committed suggestion may remain physically visible long enough for
    // its successor top slot, but it cannot remain reusable, deferred, or
    // selectable once acceptance has been reported.
    private void BeginPostAcceptanceHandoff(PreparedSuggestion suggestion,
        bool preserveSuccessorReplay = false)
    {
        CancelPostAcceptanceSuccessorExpiry();
        // Keep the accepted tray physically painted when this event publishes a
        // proven replacement snapshot. A provisional word remains reusable across
        // its committed tail for letter continuation. When the owner is waiting
        // for its native completion, only a same-parent caret-popup tray may retain
        // its window; every other successor remains in the ordinary replaceable lane.
        ReleasePreparedForRefresh(suggestion.IsTypingAssist
            || (preserveSuccessorReplay && presentationMode == SuggestionPresentationMode.CaretPopup),
            suggestion.IsTypingAssist
            || (preserveSuccessorReplay && presentationMode == SuggestionPresentationMode.CaretPopup),
            preserveSuccessorReplay);
        // Hold the frame only until its compatible successor proves or retires
        // displacement. Word and caret-popup trays have no authenticated owner
        // rectangle; a floating next-word tray remains a bounded candidate effect.
        // Every
        // other miss returns to the stable blank shell. File-type assistance has
        // separate candidate-effect ownership and yields to fresh inline completions.
        if (!preserveSuccessorReplay && !RecallUsesCaretPopup(suggestion)
            && presentationMode == SuggestionPresentationMode.PhoneStrip
            && !predictionStrip.ShowPostAcceptanceHold(suggestion.SuggestionId))
            predictionStrip.ClearNow();
    }

    // Moves a still-valid prepared successor through the normal refresh path
    // without treating the updated snapshot's source prefix as a deletion.
    private void ReleasePreparedForRefresh(bool preserveCaretPresentation = false,
        bool preserveCaretWindow = false, bool preserveSuccessorReplay = false,
        bool preserveRecallSelection = false)
    {
        // Capture recall activity before the clears below erase it. It decides later whether the
        // caret window may be kept.
        bool recallWasActive = !preserveSuccessorReplay && (successorLane is not null
            || successorPassage is not null || pendingSuccessorPassageCommit is not null
            || recallSelection is not null || pendingRecallCommit is not null
            || pendingRecallSourceRequest is not null || overlay.IsSuccessorLaneActive);
        if (!preserveSuccessorReplay)
        {
            successorLane = null;
            // Only a committed successor may retain its shell across a
            // compatible catch-up refresh. Stale or rejected passes
            // invalidate the whole recall session.
            if (successorPassage is not null || pendingSuccessorPassageCommit is not null)
            {
                successorPassage = null;
                pendingSuccessorPassageCommit = null;
                // Bumping the commit generation makes any in-flight successor passage commit see
                // itself as stale.
                Interlocked.Increment(ref successorPassageCommitGeneration);
            }
        }
        if (!preserveRecallSelection && (pendingRecallSourceRequest is not null
            || recallSelection is not null || pendingRecallCommit is not null))
        {
            pendingRecallSourceRequest = null;
            recallSourceRequestPulse.Stop();
            recallSelection = null;
            pendingRecallCommit = null;
            // Bumping the recall generation invalidates commits already dispatched for the dropped
            // selection.
            Interlocked.Increment(ref recallCommitGeneration);
        }
        PreparedSuggestion? retired = prepared;
        // When successor replay is preserved, only the current suggestion is retired. Otherwise
        // replay is reset, restoring one frame.
        if (preserveSuccessorReplay) successorReplay.RetireCurrentSuggestion();
        else successorReplay.Reset(restoreOneFrame: true);
        prepared = null; preparedAutomatic = null; cachedSuccessorTapes.Clear(); cachedSuccessorLanePlans.Clear();
        cachedSuccessorParentId = null; preparedForeground = preparedFocus = IntPtr.Zero; selectionNavigated = false;
        // Older paste deferral is not recall protection. Once Host has dispatched
        // the single authored insertion, only the separate recall path is passive.
        if (RecallFollowOwned())
        {
            // The grounded composition path may already be carrying a native paste.
            // Do not let cleanup race that write by hiding the only recall affordance.
            overlay.DisarmForRefresh();
        }
        else if (!recallWasActive && preserveCaretWindow
            && (presentationMode == SuggestionPresentationMode.CaretPopup
                || overlay.IsTypingAssistVisible
                || (retired is not null && RecallUsesCaretPopup(retired))))
        {
            // Caret trays can migrate from one anchor to the next. Retain the painted
            // shell while disarming accessibility and capture ownership. A refresh that
            // does not show must call ClearNow before presenting another field.
            if (retired is not null && overlay.IsVisible)
                ArmCaretShellOwner(retired);
            overlay.DisarmForRefresh();
        }
        else
        {
            ClearCaretShellOwner();
            overlay.ClearNow();
        }
        predictionStrip.Disarm(); // Drops automatic continuity but retains the independent strip console.
        if (!preserveCaretPresentation)
            ResetCaretPresentationEpisode();
    }

    private void ResetCaretPresentationEpisode()
    {
        // A null key makes the next UpdateCaretPresentation start a fresh episode regardless of
        // the suggestion.
        caretPresentationEpisodeKey = null;
        // Start a new episode one row high.
        caretVisibleRows = 1;
    }

    // Remembers the painted caret-popup shell only when the host retires an older
    // prepared record without accepting or negatively retiring it (for example,
    // when an async pass returns a new record). The shell remains nonactivatable;
    // retext can move it to wherever the next record belongs without a blank flash.
    private void ArmCaretShellOwner(PreparedSuggestion retired)
    {
        caretShellOwnerId = retired.SuggestionId;
        caretShellOwnerProviderKind = retired.ProviderKind;
        caretShellOwnerFieldEpoch = retired.FieldEpoch;
        caretShellOwnerTarget = null;
        caretShellOwnerFieldBounds = retired.FieldBounds;
        caretShellOwnerWindowBounds = retired.WindowBounds;
        // Only a keyboard-shadow shell records a target, and only while its epoch still owns caret
        // placement. Every other shell keeps a null target.
        if (retired.ProviderKind != "KEYBOARD_SHADOW") return;
        lock (keyboardEpochGate)
        {
            bool postAcceptProjection = PostAcceptanceVisualProjectionOwnsLocked(
                retired.SuggestionId);
            if (KeyboardCaretPlacementEpochOwned(retired.ProviderKind, retired.FieldEpoch,
                    keyboardEpoch.EpochId, keyboardEpoch.Phase, postAcceptProjection))
                caretShellOwnerTarget = keyboardEpoch.Target;
        }
    }

    private void ClearCaretShellOwner()
    {
        caretShellOwnerId = caretShellOwnerProviderKind = caretShellOwnerFieldEpoch = null;
        caretShellOwnerTarget = null;
        caretShellOwnerFieldBounds = caretShellOwnerWindowBounds = null;
    }

    private void ClearCaretShellTabHold()
    {
        caretShellTabHoldTarget = null;
        caretShellTabHoldEpochId = null;
    }

    // Successor recovery must not retire a shell which still owns the visible
    // caret presentation. Compare the retired record itself, not the shell's
    // geometry, because a retext pass can intentionally relocate the shell.
    private bool KeyboardCaretPresentationOwnsEpoch(string epochId)
    {
        PreparedSuggestion? local = prepared;
        // Either the live prepared record or the retained shell owner can hold the epoch. Both are
        // checked by provider and field epoch only.
        if (local?.ProviderKind == "KEYBOARD_SHADOW" && local.FieldEpoch == epochId)
            return true;
        return caretShellOwnerId is not null
            && caretShellOwnerProviderKind == "KEYBOARD_SHADOW"
            && caretShellOwnerFieldEpoch == epochId;
    }

    // A droppable caret shell can be visible without being recorded as an
    // all-active owner; either form must keep position retry alive.
    private bool CaretPopupPresentationActive => presentationMode == SuggestionPresentationMode.CaretPopup
        || (prepared is not null && RecallUsesCaretPopup(prepared)) || pendingRecallSourceRequest is not null
        || recallSelection is not null;

    // Position-retry ownership serves the painted tray's parent, not automatic
    // continuation. Accepted point-continuity carries the new epoch before its
    // transparent successor replaces the painted shell; accept that one
    // same-class handoff until that shell acquires its own ownership marker.
    private bool OwnsCaretPopupPositionContinuity(string providerKind, string fieldEpoch)
    {
        string? ownerProviderKind = null;
        string? ownerFieldEpoch = null;
        // A retained shell owner takes precedence. The prepared record counts only when the
        // overlay is actually displaying it.
        if (caretShellOwnerId is not null)
        {
            ownerProviderKind = caretShellOwnerProviderKind;
            ownerFieldEpoch = caretShellOwnerFieldEpoch;
        }
        else if (prepared is { } ownedSuggestion && overlay.DisplaysSuggestion(ownedSuggestion.SuggestionId))
        {
            ownerProviderKind = ownedSuggestion.ProviderKind;
            ownerFieldEpoch = ownedSuggestion.FieldEpoch;
        }
        return CaretPopupPositionContinuityOwned(overlay.IsVisible, providerKind, fieldEpoch,
            ownerProviderKind, ownerFieldEpoch);
    }

    internal static string CaretPresentationEpisodeKey(PreparedSuggestion suggestion)
    {
        // The episode starts at the earliest replacement start, or at the expected caret when
        // there are no candidates. Starts 12 and 9 give 9, so the key reads surface, 0x1F, epoch,
        // 0x1F, 9. The separator keeps epoch "a1" at 2 distinct from epoch "a" at 12.
        int episodeStart = suggestion.Candidates.Count == 0
            ? suggestion.ExpectedCaret
            : suggestion.Candidates.Min(candidate => candidate.ReplacementStart);
        return $"{suggestion.SurfaceId}\x1F{suggestion.FieldEpoch}\x1F{episodeStart}";
    }

    // The caret tray starts as one row. It expands when a readable shortlist is
    // available; exact selection navigation then keeps a stable six-row shell
    // across the populated slots, idle suffixes and the promised validation
    // slot whether that window is native or published by
    // a keyboard-focus authority. Rendering remains declarative: the zero-height
    // slot contributes no pixels.
    private int UpdateCaretPresentation(PreparedSuggestion suggestion)
    {
        string episode = CaretPresentationEpisodeKey(suggestion);
        // A new episode collapses the tray back to one row before this suggestion's count is
        // applied.
        if (!episode.Equals(caretPresentationEpisodeKey, StringComparison.Ordinal))
        {
            caretPresentationEpisodeKey = episode;
            caretVisibleRows = 1;
        }
        // An expanded word completion always uses six rows. Otherwise it uses the automatic count,
        // capped at three, which can be zero when that count is zero. Other suggestions follow
        // CaretVisibleRowsFor.
        caretVisibleRows = suggestion.IsWordCompletion ? suggestion.RecallExpanded ? 6
            : Math.Min(3, suggestion.AutomaticDisplayCandidateCount)
            : CaretVisibleRowsFor(caretVisibleRows, suggestion.EffectiveDisplayCandidateCount,
                selectionNavigated);
        return caretVisibleRows;
    }

    // Pure policy for caret-tray rows: single candidate collapses, a multi-candidate
    // list expands to the three-row shortlist, and selection navigation keeps a
    // stable 6-row shell across the populated slots, stretchable idle
    // suffix, and the promised validation slot.
    internal static int CaretVisibleRowsFor(int previousRows, int candidateCount, bool navigated)
    {
        // Without navigation, rows never shrink within an episode. Previous 1 with count 4 gives
        // 3, previous 3 with count 1 stays 3, and previous 6 with count 2 stays 6. Any navigation
        // pins the shell at six.
        if (!navigated) return candidateCount <= 1 ? Math.Max(1, previousRows) : Math.Max(previousRows, 3);
        return 6;
    }

    // A committed keyboard suggestion owns its local projection only while its
    // epoch has not reconciled or been negatively retired. Observe the state
    // under the same lock as the epoch's private target so a focus switch cannot
    // race between validation and use.
    private bool PostAcceptanceVisualProjectionOwns(string suggestionId)
    {
        lock (keyboardEpochGate) return PostAcceptanceVisualProjectionOwnsLocked(suggestionId);
    }

    // Call only while holding keyboardEpochGate; Grounded drops the retained
    // private model at this point.
    private bool PostAcceptanceVisualProjectionOwnsLocked(string suggestionId)
    {
        PostAcceptanceVisualProjection? projection = postAcceptanceVisualProjection;
        // The projection must match the suggestion, epoch, target and projected tail before the
        // phase is considered.
        if (projection is null || projection.SuggestionId != suggestionId
            || keyboardEpoch.EpochId != projection.EpochId
            || !keyboardEpoch.SameTarget(projection.Target)
            || keyboardEpoch.Tail != projection.ProjectedTail) return false;
        // A provisional epoch matches when it sits one revision before the projected ground.
        // Expecting revision 5, base 4 with the same operation sequence matches. Once grounded,
        // base must be 5 with operation sequence 0.
        return keyboardEpoch.Phase switch
        {
            KeyboardEpochPhase.Provisional => keyboardEpoch.OperationSequence == projection.OperationSequence &&
                keyboardEpoch.BaseRevision + 1 == projection.ExpectedPostGroundRevision,
            KeyboardEpochPhase.Grounded => keyboardEpoch.OperationSequence == 0 &&
                keyboardEpoch.BaseRevision == projection.ExpectedPostGroundRevision,
            _ => false
        };
    }

    private bool PostAcceptanceVisualProjectionOwns(string epochId, long operationSequence)
    {
        lock (keyboardEpochGate)
        {
            PostAcceptanceVisualProjection? projection = postAcceptanceVisualProjection;
            return projection is not null && projection.EpochId == epochId
                && projection.OperationSequence == operationSequence;
        }
    }

    private void DropPostAcceptanceVisualProjection()
    {
        lock (keyboardEpochGate) postAcceptanceVisualProjection = null;
    }

    // Call only while holding keyboardEpochGate. A committed provisional namespace
    // may outlive visual projection retirement, but the following 0->1 Grounded
    // transition must close it before one spurious EOF-marker revision arrives.
    private string? GroundedPostAcceptanceSuggestionIdLocked()
    {
        PostAcceptanceVisualProjection? projection = postAcceptanceVisualProjection;
        // This is the same test as the grounded branch of
        // PostAcceptanceVisualProjectionOwnsLocked, but it returns the suggestion id, or null when
        // any field disagrees.
        if (projection is null || keyboardEpoch.Phase != KeyboardEpochPhase.Grounded ||
            keyboardEpoch.EpochId != projection.EpochId ||
            !keyboardEpoch.SameTarget(projection.Target) ||
            keyboardEpoch.Tail != projection.ProjectedTail ||
            keyboardEpoch.OperationSequence != 0 ||
            keyboardEpoch.BaseRevision != projection.ExpectedPostGroundRevision)
            return null;
        return projection.SuggestionId;
    }

    private bool GroundedPostAcceptanceProjectionMatches(PreparedSuggestion suggestion)
    {
        lock (keyboardEpochGate)
        {
            PostAcceptanceVisualProjection? projection = postAcceptanceVisualProjection;
            // The suggestion must be a keyboard-shadow record for the projected epoch, with
            // surface id "keyboard-" plus the epoch id. Its caret must sit at the end of the
            // projected tail.
            return projection is not null && suggestion.ProviderKind == "KEYBOARD_SHADOW" &&
                suggestion.FieldEpoch == projection.EpochId &&
                suggestion.SurfaceId == "keyboard-" + projection.EpochId &&
                suggestion.BaseWritingRevision == projection.ExpectedPostGroundRevision &&
                suggestion.BaseAuthoritativeRevision == projection.ExpectedPostGroundRevision &&
                suggestion.SpeculativeOperationSequence == 0 &&
                suggestion.ExpectedCaret == projection.ProjectedTail.Length &&
                keyboardEpoch.Phase == KeyboardEpochPhase.Grounded &&
                keyboardEpoch.EpochId == projection.EpochId &&
                keyboardEpoch.Tail == projection.ProjectedTail &&
                keyboardEpoch.BaseRevision == projection.ExpectedPostGroundRevision;
        }
    }

    private void ArmPostAcceptanceSuccessorExpiry(string suggestionId)
    {
        // Each arm takes a new generation. Any later arm or cancel bumps it, so a sleeping timer
        // wakes, sees the mismatch and does nothing.
        long generation = Interlocked.Increment(ref postAcceptanceSuccessorExpiryGeneration);
        _ = Task.Run(async () =>
        {
            await Task.Delay(PostAcceptanceHoldRecovery.TimeoutMilliseconds).ConfigureAwait(false);
            if (Volatile.Read(ref postAcceptanceSuccessorExpiryGeneration) != generation || disposed) return;
            // The timer runs on the thread pool. Retirement is queued through HostProtocol on the
            // host_control lane instead of being called from here.
            await HostProtocol.QueueAsync("post_acceptance_timeout",
                () => RetirePostAcceptanceHoldOwner(suggestionId), "host_control").ConfigureAwait(false);
        });
    }

    private void CancelPostAcceptanceSuccessorExpiry()
    {
        // Incrementing the generation is the whole cancel. Pending timers compare against it when
        // they wake.
        Interlocked.Increment(ref postAcceptanceSuccessorExpiryGeneration);
    }

    private void ClearPostAcceptanceVisualProjection(string epochId, long operationSequence)
    {
        string? suggestionId = null;
        lock (keyboardEpochGate)
        {
            PostAcceptanceVisualProjection? projection = postAcceptanceVisualProjection;
            // A projection is cleared only when both epoch and operation sequence match. A newer
            // projection is left untouched.
            if (projection is null || projection.EpochId != epochId
                || projection.OperationSequence != operationSequence) return;
            suggestionId = projection.SuggestionId;
            postAcceptanceVisualProjection = null;
        }
        // The id is captured under the lock, but retirement runs after the lock is released.
        if (suggestionId is not null)
        {
            CancelPostAcceptanceSuccessorExpiry();
            RetireFailedProjectedSuccessor(suggestionId);
        }
    }

    private void ClearPostAcceptanceVisualProjectionForEpoch(string epochId)
    {
        string? suggestionId = null;
        lock (keyboardEpochGate)
        {
            PostAcceptanceVisualProjection? projection = postAcceptanceVisualProjection;
            if (projection is null || projection.EpochId != epochId) return;
            suggestionId = projection.SuggestionId;
            postAcceptanceVisualProjection = null;
        }
        // The timer is cancelled whenever a projection for this epoch was found. Without one, the
        // method returns before cancelling.
        CancelPostAcceptanceSuccessorExpiry();
        if (suggestionId is not null) RetireFailedProjectedSuccessor(suggestionId);
    }

    // A failed continuation releases only its ordinary reusable records. Any
    // committed hold over the painted predecessor remains owned until the
    // accepted edit is observed or a user guard retires it.
    private void RetireFailedProjectedSuccessor(string suggestionId)
    {
        // If the strip still shows this prepared record, release it and try to keep a hold on the
        // painted frame, clearing the strip when no hold can be shown. Otherwise only the hold
        // itself is dropped.
        if (prepared?.SuggestionId == suggestionId && predictionStrip.DisplaysSuggestion(suggestionId))
        {
            ReleasePreparedForRefresh();
            if (!predictionStrip.ShowPostAcceptanceHold(suggestionId)) predictionStrip.ClearNow();
        }
        else predictionStrip.ClearPostAcceptanceHold(suggestionId);
    }

    private bool ShowSuggestion(PreparedSuggestion suggestion, UiaSnapshot snapshot,
        Func<bool>? canPresent = null)
    {
        // Ownership is read before presenting, because a successful show may drop the projection
        // below.
        bool projectionKeepsCoordinatorError = PostAcceptanceVisualProjectionOwns(
            suggestion.SuggestionId);
        bool recallUsesCaretPopup = RecallUsesCaretPopup(suggestion);
        // Recall suggestions always use the caret popup, even in phone-strip mode.
        bool shown = presentationMode == SuggestionPresentationMode.PhoneStrip && !recallUsesCaretPopup
            ? predictionStrip.ShowSuggestion(suggestion, snapshot, canPresent)
            : ShowCaretSuggestion(suggestion, UpdateCaretPresentation(suggestion), snapshot, canPresent);
        if (shown)
        {
            // A shown tray owns the caret presentation itself, so the retained shell owner and the
            // pending expiry are released.
            ClearCaretShellOwner();
            CancelPostAcceptanceSuccessorExpiry();
            if (ShouldDropPostAcceptanceVisualProjectionAfterShow(shown,
                    projectionKeepsCoordinatorError))
                DropPostAcceptanceVisualProjection();
        }
        return shown;
    }

    private bool ShowCaretSuggestion(PreparedSuggestion suggestion, int visibleRows,
        UiaSnapshot snapshot, Func<bool>? canPresent = null)
    {
        CaretPopupPlacement placement = PreferredCaretPlacement(suggestion.ProviderKind,
            suggestion.FieldEpoch, suggestion.CaretBounds, suggestion.SuggestionId);
        PhysicalBounds? caretBounds = placement.Bounds;
        // Keep the prepared provenance intact unless this presentation knowingly
        // substitutes a better compatible anchor. Recycled PreparedSuggestion
        // objects retain fields not written below from a previous sibling.
        PreparedSuggestion presented = caretBounds == suggestion.CaretBounds
            ? suggestion with { }
            : suggestion with { CaretBounds = caretBounds };
        bool shown = overlay.ShowSuggestion(presented, presented.SelectedIndex, visibleRows, snapshot,
            overlay.PointerInteracting
                || placement.Kind == CaretPopupPlacementKind.PreservePainted,
            recallFollow is not null,
            canPresent);
        if (shown)
        {
            // The automatic owner advances overlay.SelectedIndex before user
            // navigation but deliberately omits ExactCandidate. Seed the inline
            // follower only from that native automatic highlight; Tab/arrow
            // record selection still starts recall on the following pulse.
            if (recallFollow is { AwaitingConfirmation: false } follow && presented.HasSelectedCandidate &&
                presented.Selected.ExactCandidate.Equals(follow.NextWord, StringComparison.Ordinal))
                overlay.UpdateRecallFollow(follow);
            PhysicalBounds? nativeBounds = overlay.NativeBoundsForDiagnostic();
            PhysicalBounds? appliedBounds = overlay.PlacementAnchorForDiagnostic();
            var presentationTiming = overlay.LastPresentationTimingForDiagnostic();
            HostProtocol.Write("presentation_geometry", new {
                placementKind = nativeBounds is null ? "INVALID_FIELD_OR_WINDOW" : placement.Kind.ToString().ToUpperInvariant(),
                result = "SHOWN",
                fieldEpoch = suggestion.FieldEpoch,
                inputSequence = Volatile.Read(ref inputSequence),
                operationSequence = suggestion.SpeculativeOperationSequence,
                placementX = appliedBounds?.X, placementY = appliedBounds?.Y,
                placementWidth = appliedBounds?.Width, placementHeight = appliedBounds?.Height,
                windowX = nativeBounds?.X, windowY = nativeBounds?.Y,
                windowWidth = nativeBounds?.Width, windowHeight = nativeBounds?.Height,
                totalMs = presentationTiming.TotalMs,
                placementMs = presentationTiming.PlacementPreparationMs,
                rowsMs = presentationTiming.RowsMs, layoutMs = presentationTiming.LayoutMs,
                captureMs = presentationTiming.CaptureMs,
                compositorMs = presentationTiming.CompositorMs
            });
        }
        // Freshly shown automatic completions gain their second chance after a
        // stable prefix so a simultaneously appearing native dropdown can assume
        // primacy. Recompute the native probe once rather than rearming indefinitely.
        if (shown && suggestion.ProviderKind == "KEYBOARD_SHADOW" &&
            placement.Kind != CaretPopupPlacementKind.Refreshed)
            ScheduleCaretGeometryRefresh(recallExpanded: RecallUsesCaretPopup(suggestion));
        return shown;
    }

    // A complete freshly published visual box always has priority over remembered
    // compatible-parent placement. Otherwise preserve genuine point-continuity for
    // unchanged first-continuation trays and the accepted boundary. Recall rows
    // remain independently anchored because their bounds move with each candidate.
    private CaretPopupPlacement PreferredCaretPlacement(string providerKind, string candidateFieldEpoch,
        PhysicalBounds? keyboardShadowFallback, string? candidateSuggestionId = null)
    {
        // Providers other than the keyboard shadow use their own candidate bounds unchanged.
        if (providerKind != "KEYBOARD_SHADOW")
            return new CaretPopupPlacement(CaretPopupPlacementKind.Candidate, keyboardShadowFallback);
        KeyboardEpochTarget? target;
        string carrierId;
        string ownerEpochId;
        KeyboardEpochPhase phase;
        bool postAcceptanceProjection;
        // Epoch state is copied under the lock. The live-target comparison happens afterwards
        // against that copy.
        lock (keyboardEpochGate)
        {
            target = keyboardEpoch.Target;
            carrierId = CaretGeometryCarrierId(keyboardEpoch.GroundSnapshot, target);
            ownerEpochId = keyboardEpoch.EpochId;
            phase = keyboardEpoch.Phase;
            postAcceptanceProjection = candidateSuggestionId is not null
                && PostAcceptanceVisualProjectionOwnsLocked(candidateSuggestionId);
        }
        KeyboardEpochTarget? activeTarget = CurrentKeyboardTarget();
        bool liveOwner = KeyboardCaretPlacementEpochOwned(providerKind, candidateFieldEpoch, ownerEpochId, phase, postAcceptanceProjection)
            && target is not null && target == activeTarget;
        // Reactivation may restore the proven caret slot, but it must not promote
        // an inferred keyboard width to a native refresh or disable painted hold.
        // Restore must run even when a fresh projection is already available, so
        // the slot map is initialized before records resolve their pending owner.
        bool restoredFieldSlot = liveOwner && RestoreFieldPlacement(candidateFieldEpoch, target!);
        PhysicalBounds? visualFallback = null;
        // Visual geometry is used only for the same epoch and target, and only when it was
        // recorded at or before the current input sequence.
        if (liveOwner && visualPlacementGeometry is { } visual
            && visual.EpochId == candidateFieldEpoch && visual.Target == target
            && visual.InputSequence <= Volatile.Read(ref inputSequence))
            visualFallback = visual.Bounds;
        PhysicalBounds? effectiveFallback = PreferOwnedVisualPlacement(visualFallback, keyboardShadowFallback);
        return ResolveCaretPopupPlacement(providerKind, candidateFieldEpoch, target,
            activeTarget, carrierId, refreshedCaretGeometry,
            Volatile.Read(ref inputSequence), effectiveFallback,
            !restoredFieldSlot &&
                OwnsCaretPopupPositionContinuity(providerKind, candidateFieldEpoch), liveOwner);
    }
}
