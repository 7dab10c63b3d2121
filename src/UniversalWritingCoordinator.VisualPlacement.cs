using System.Globalization;
using System.Text.Json;
using System.Windows.Threading;

namespace Galdeto.IntelliSense.Host;

sealed partial class UniversalWritingCoordinator : IDisposable
{
    private void RememberVisualPlacement(KeyboardVisualVerificationChallenge challenge, KeyboardEpochTarget target, PhysicalBounds bounds, string source, bool exactCaret = false)
    {
        // Bounds outside the challenge's search area are ignored rather than clamped.
        if (!PixelDiscoveryBoundsWithinSearch(bounds, challenge.VerificationBounds)) return;
        // An exact caret is stored as given. Anything else becomes a typing-edge anchor, using the
        // prior placement only when it has the same epoch and target.
        var anchor = exactCaret ? bounds : TypingEdgeAnchor(
            bounds,
            challenge.OperationKind ?? "INSERT",
            visualPlacementGeometry is { } prior &&
                prior.EpochId == challenge.EpochId && prior.Target == target
                    ? prior.Bounds : null);
        // A challenge without a positive input sequence uses the coordinator's current one.
        var inputSequence = challenge.InputSequence > 0 ? challenge.InputSequence : Volatile.Read(ref this.inputSequence);
        var candidate = new VisualPlacementGeometry(
            challenge.EpochId, target, inputSequence, challenge.OperationSequence, anchor, source);
        // A newer input sequence for the same epoch and target always wins. With an equal
        // sequence, an exact caret source is never replaced by an edge estimate, but an exact
        // caret may replace anything.
        if (visualPlacementGeometry is { } existing
            && existing.EpochId == candidate.EpochId && existing.Target == candidate.Target
            && (existing.InputSequence > candidate.InputSequence
                || (existing.InputSequence == candidate.InputSequence
                    && ExactPlacementSource(existing.Source) && !exactCaret)))
            return;
        // A move under 2 pixels on both axes counts as the same spot and is dropped. For example,
        // X 100 to 101 with the same Y keeps the current placement and does not touch field
        // memory.
        if (visualPlacementGeometry is { } current
            && current.EpochId == candidate.EpochId && current.Target == candidate.Target
            && Math.Abs(current.Bounds.X - candidate.Bounds.X) < 2
            && Math.Abs(current.Bounds.Y - candidate.Bounds.Y) < 2)
            return;
        visualPlacementGeometry = candidate;
        RememberFieldPlacement(candidate);
    }

    private static PhysicalBounds? PlacementWindow(KeyboardEpochTarget target)
    {
        // A failed call or an empty or inverted rect yields null, for example when Left equals
        // Right.
        if (!NativeMethods.GetWindowRect(new(target.ForegroundHwnd), out var rect)
            || rect.Right <= rect.Left || rect.Bottom <= rect.Top) return null;
        return new(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
    }

    private void RememberFieldPlacement(VisualPlacementGeometry placement)
    {
        // A placement is stored only while its target still has keyboard focus and its window rect
        // can be read.
        if (placement.Target != CurrentKeyboardTarget()
            || PlacementWindow(placement.Target) is not { } window) return;
        fieldPlacementMemory.Remember(placement, window);
    }

    private void ObservePlacementField(UiaSnapshot snapshot, KeyboardEpochTarget target)
    {
        // A matching snapshot for which field memory reports a field observation drops both cached
        // geometries, so later repositioning cannot use geometry from before it.
        if (!SnapshotTargetMatches(snapshot, target)
            || !fieldPlacementMemory.ObserveField(target, snapshot.FieldId)) return;
        refreshedCaretGeometry = null;
        visualPlacementGeometry = null;
    }

    private bool RestoreFieldPlacement(string epochId, KeyboardEpochTarget target)
    {
        // Memory never overwrites a live placement for the same epoch and target. The method
        // returns true only when something was restored.
        if (visualPlacementGeometry is { } current
            && current.EpochId == epochId && current.Target == target) return false;
        var restored = fieldPlacementMemory.ForEpoch(
            epochId, target, CurrentKeyboardTarget(), PlacementWindow(target));
        if (restored is null) return false;
        visualPlacementGeometry = restored;
        return true;
    }

    /// <summary>
    /// These are the sources treated as exact carets when deciding whether an edge estimate may
    /// replace a placement.
    /// </summary>
    private static bool ExactPlacementSource(string? source) =>
        source is "IA2_TEXT_CARET" or "OS_GUI_THREAD_CARET" or "WIN32_CARET"
            or "UIA_TEXT_PATTERN_CARET" or "MSAA_CARET";

    internal static PhysicalBounds TypingEdgeAnchor(
        PhysicalBounds changedBounds, string operationKind, PhysicalBounds? previousAnchor = null)
    {
        var leading = changedBounds.X;
        var trailing = changedBounds.X + changedBounds.Width;
        // The previous anchor only counts when its vertical centre lies within the taller of the
        // two heights of the change's centre. For example, centres 60 and 80 with heights 20 and
        // 20 are aligned. Otherwise BACKSPACE takes the leading edge and every other kind takes
        // the trailing edge.
        var previousAligned = previousAnchor is not null
            && Math.Abs((previousAnchor.Y + previousAnchor.Height / 2)
                - (changedBounds.Y + changedBounds.Height / 2))
                <= Math.Max(previousAnchor.Height, changedBounds.Height);
        // With an aligned previous anchor, the edge farther from it is taken. For a change at X
        // 100, width 20 and a previous X of 98, the distances are 2 and 22, so the result is 120.
        // With a previous X of 122 the distances are 22 and 2, so the result is 100.
        var x = previousAligned && previousAnchor is not null
            ? Math.Abs(leading - previousAnchor.X) > Math.Abs(trailing - previousAnchor.X)
                ? leading
                : trailing
            : operationKind == "BACKSPACE"
                ? leading
                : trailing;
        // The anchor is a 1-pixel-wide line, and its height never goes below 2.
        return new(x, changedBounds.Y, 1, Math.Max(2, changedBounds.Height));
    }

    internal static PhysicalBounds PreferOwnedVisualPlacement(
        PhysicalBounds? ownedVisualPlacement, PhysicalBounds snapshotFallback) =>
        ownedVisualPlacement ?? snapshotFallback;

    /// <summary>
    /// Placements restored from field memory are never used as tracking anchors. Only placements
    /// observed for this epoch and target qualify.
    /// </summary>
    internal static PhysicalBounds? PixelPlacementTrackingAnchor(
        VisualPlacementGeometry? placement, string epochId, KeyboardEpochTarget target) =>
        placement is not null && placement.EpochId == epochId
            && placement.Target == target
            && placement.Source != "RETAINED_FIELD_PLACEMENT"
                ? placement.Bounds : null;

    /// <summary>
    /// The probe is awaited off the dispatcher. Every state change is marshalled back at Send
    /// priority, where ownership is checked again because the epoch may have moved on during the
    /// probe.
    /// </summary>
    private async Task CompleteVisualCapabilityRecheckAsync(
        KeyboardVisualVerificationChallenge challenge,
        KeyboardEpochTarget target,
        string localityToken,
        PhysicalBounds? observedTextBounds)
    {
        var probe = await msaaCapabilityProbe.ReadAsync(target, MsaaCapabilityProbeTimeoutMs)
            .ConfigureAwait(false);
        if (probe.Disposition != MsaaCapabilityProbeDisposition.Completed)
        {
            // A late veto is still observed when the probe did not complete in time.
            ObserveLateMsaaVeto(probe.Completion, challenge.EpochId, target);
            dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (disposed || paused) return;
                    bool owned;
                    lock (keyboardEpochGate)
                        owned = VisualVerificationAttemptOwned(
                            challenge.Generation,
                            Volatile.Read(ref visualVerificationGeneration),
                            challenge.EpochId, keyboardEpoch.EpochId,
                            challenge.OperationSequence, keyboardEpoch.OperationSequence,
                            keyboardEpoch.Phase,
                            keyboardEpoch.SameTarget(target) && CurrentKeyboardTarget() == target,
                            keyboardEpoch.AwaitingTypingConfirmation);
                    if (!owned) return;
                    // A timed-out or busy probe first tries pixel discovery. The projection is
                    // cleared and a rejection is published only when that cannot start.
                    var reason = probe.Disposition == MsaaCapabilityProbeDisposition.TimedOut
                        ? "PROBE_TIMEOUT"
                        : "PROBE_BUSY";
                    if (TryStartPixelDiscoveryVerification(
                        challenge.Generation, challenge.EpochId,
                        challenge.OperationSequence, target,
                        challenge.OccurredAtMonotonicMs, reason))
                        return;
                    ClearPostAcceptanceVisualProjection(
                        challenge.EpochId, challenge.OperationSequence);
                    PublishVisualVerificationRejection(
                        probe.Disposition == MsaaCapabilityProbeDisposition.TimedOut
                            ? "MSAA_RECHECK_TIMEOUT" : "MSAA_RECHECK_BUSY");
                }
                catch
                {
                    // Keep the single-threaded WPF dispatcher alive after
                    // contract violations. GALDETO remains recoverable.
                }
            }), DispatcherPriority.Send);
            return;
        }
        var result = probe.Result;
        dispatcher.BeginInvoke(new Action(() =>
        {
            if (disposed || paused) return;
            KeyboardEpochPhase phase; bool sameEpoch, sameTarget, owns;
            string applicationId;
            bool accepted;
            KeyboardShadowSurfacePublication? publication = null;
            lock (keyboardEpochGate)
            {
                phase = keyboardEpoch.Phase;
                sameEpoch = keyboardEpoch.EpochId == challenge.EpochId;
                sameTarget = keyboardEpoch.SameTarget(target);
                owns = VisualVerificationAttemptOwned(challenge.Generation,
                    Volatile.Read(ref visualVerificationGeneration),
                    challenge.EpochId, keyboardEpoch.EpochId,
                    challenge.OperationSequence, keyboardEpoch.OperationSequence,
                    phase, sameTarget && CurrentKeyboardTarget() == target,
                    keyboardEpoch.AwaitingTypingConfirmation);
            }
            if (!owns) return;
            applicationId = ApplicationId(target.ProcessId);
            if (!ApplicationMayGround(blockedApplicationIds, applicationId))
            {
                RejectBlockedApplicationGrounding(challenge.EpochId, applicationId);
                return;
            }
            // The protected or read-only veto is checked before the expiry and locality checks. A
            // vetoed field is therefore reported and its epoch invalidated even when the receipt
            // has already expired or its locality token no longer matches.
            if (result.Capability is null
                && ShouldApplyMsaaVeto(phase, sameEpoch, sameTarget, result.RejectionReason))
            {
                HostProtocol.Write("keyboard_grounding", new
                {
                    id = challenge.EpochId,
                    phase = "VISUAL_UNAVAILABLE",
                    authorityMode = "MSAA_CAPABILITY",
                    rejectionReason = result.RejectionReason,
                    msaaRole = result.Observation.MsaaRole,
                    msaaState = result.Observation.MsaaState,
                    ia2Available = result.Observation.Ia2Available,
                    ia2Role = result.Observation.Ia2Role,
                    ia2State = result.Observation.Ia2State,
                    ia2Editable = result.Observation.Ia2Editable,
                    ia2Stale = result.Observation.Ia2Stale,
                    ia2TextAvailable = result.Observation.Ia2TextAvailable,
                    ia2IdentityAvailable = result.Observation.Ia2IdentityAvailable,
                    ia2CaretExtentsAvailable = result.Observation.Ia2CaretExtentsAvailable,
                    ia2CaretOwned = result.Observation.Ia2CaretOwned,
                    osCaretAvailable = result.Observation.OsCaretAvailable,
                    osCaretTargetBound = result.Observation.OsCaretTargetBound,
                    osCaretOwned = result.Observation.OsCaretOwned,
                    galdeto = focusedProbeCount,
                    hook = true,
                    observe = true
                });
                // Only PROTECTED maps to protected_field, and every other vetoed reason
                // invalidates as read_only_field.
                InvalidateKeyboardEpoch(result.RejectionReason == "PROTECTED"
                    ? "protected_field" : "read_only_field");
                return;
            }
            if (MonotonicMs() > challenge.ExpiresAtMonotonicMs)
            {
                ClearPostAcceptanceVisualProjection(
                    challenge.EpochId, challenge.OperationSequence);
                PublishVisualVerificationRejection("VISUAL_RECEIPT_EXPIRED");
                return;
            }
            // The capability must carry the locality token from the request. Without a capability,
            // the probe's own rejection reason is reported.
            if (result.Capability is null
                || result.Capability.LocalityToken != localityToken)
            {
                ClearPostAcceptanceVisualProjection(
                    challenge.EpochId, challenge.OperationSequence);
                PublishVisualVerificationRejection(result.Capability is null
                    ? result.RejectionReason : "LOCALITY_MISMATCH");
                return;
            }
            // This default reaches the rejection message only when ownership was lost: accepted is
            // stillOwned && TryGroundVisualActivity(...), so short-circuiting skips the call that
            // would overwrite it.
            var rejection = "VISUAL_EPOCH_MISMATCH";
            // The recheck's caret is preferred, and the caret from the original challenge is the
            // fallback.
            var localCaretBounds = result.Capability.CaretBounds
                ?? challenge.Capability?.CaretBounds;
            // Ownership is checked a second time under the lock, because ScheduleGrounding
            // completions on pool threads can change the epoch between the two locks.
            lock (keyboardEpochGate)
            {
                var stillOwned = VisualVerificationAttemptOwned(challenge.Generation,
                    Volatile.Read(ref visualVerificationGeneration),
                    challenge.EpochId, keyboardEpoch.EpochId,
                    challenge.OperationSequence, keyboardEpoch.OperationSequence,
                    keyboardEpoch.Phase,
                    keyboardEpoch.SameTarget(target) && CurrentKeyboardTarget() == target,
                    keyboardEpoch.AwaitingTypingConfirmation);
                // If the epoch was awaiting typing confirmation, this path confirms input and
                // returns without grounding or publishing a shadow surface. Here caret bounds of
                // any shape count as exact.
                if (stillOwned && keyboardEpoch.ConfirmKeyboardInput(target))
                {
                    if (localCaretBounds is not null)
                        RememberVisualPlacement(
                            challenge, target, localCaretBounds,
                            result.Capability.CaretSource ?? "MSAA_CARET",
                            exactCaret: true);
                    else if (observedTextBounds is not null)
                        RememberVisualPlacement(challenge, target,
                            observedTextBounds, "FIELD_TYPING_EDGE");
                    // Repositioning is skipped when a newer operation has started since the
                    // challenge was issued.
                    if (challenge.OperationSequence == keyboardEpoch.OperationSequence)
                        RepositionToRememberedVisualPlacement(
                            challenge, "VISUAL_TYPING");
                    HostProtocol.Write("keyboard_grounding", new
                    {
                        id = keyboardEpoch.EpochId,
                        phase = "CONFIRMED",
                        authorityMode = "VISUAL_TYPING",
                        keyboardInput = true
                    });
                    return;
                }
                accepted = stillOwned && keyboardEpoch.TryGroundVisualActivity(
                    applicationId, true, "ORDINARY", true, MonotonicMs(), out rejection);
                if (accepted)
                {
                    // Only caret-shaped bounds are stored as an exact caret. Wider text-range
                    // bounds fall back to the observed typing edge.
                    if (localCaretBounds is {} caret
                        && UiaSnapshotReader.CaretLikeTextRangeBounds(
                            caret.Width, caret.Height))
                        RememberVisualPlacement(challenge, target, localCaretBounds,
                            result.Capability.CaretSource
                            ?? challenge.Capability?.CaretSource
                            ?? "MSAA_CARET", exactCaret: true);
                    else if (observedTextBounds is not null)
                        RememberVisualPlacement(challenge, target,
                            observedTextBounds, "FIELD_TYPING_EDGE");
                    // The surface is captured and enqueued while holding keyboardEpochGate and
                    // finished after the lock is released, in the same way as
                    // PublishKeyboardShadowSurface.
                    publication = CaptureKeyboardShadowSurfaceLocked(
                        null, "VISUAL_TYPING", applicationId,
                        $"hwnd-{target.ForegroundHwnd:X}");
                    if (publication is not null)
                        EnqueueKeyboardShadowSurfaceLocked(publication);
                }
            }
            if (!accepted)
            {
                // EPOCH_NOT_PROVISIONAL ends the attempt silently: the projection is not cleared
                // and no rejection is published.
                if (rejection != "EPOCH_NOT_PROVISIONAL")
                {
                    ClearPostAcceptanceVisualProjection(
                        challenge.EpochId, challenge.OperationSequence);
                    PublishVisualVerificationRejection(rejection);
                }
                return;
            }
            FinishKeyboardShadowSurfacePublication(publication);
            // The source label has to match the one chosen when the placement was remembered: the
            // caret source for caret-shaped bounds, FIELD_TYPING_EDGE otherwise.
            RepositionToRememberedVisualPlacement(challenge,
                localCaretBounds is { } projectedCaret
                && UiaSnapshotReader.CaretLikeTextRangeBounds(
                    projectedCaret.Width, projectedCaret.Height)
                    ? result.Capability.CaretSource
                        ?? challenge.Capability?.CaretSource ?? "MSAA_CARET"
                    : "FIELD_TYPING_EDGE");
            // The latency is clamped at 0 so it never goes negative.
            HostProtocol.Write("keyboard_grounding", new
            {
                id = keyboardEpoch.EpochId,
                phase = "GROUNDED",
                authorityMode = "VISUAL_TYPING",
                galdeto = focusedProbeCount,
                hook = true,
                publish = true,
                groundingLatencyMs = Math.Max(0,
                    MonotonicMs() - keyboardEpoch.StartedAtMonotonicMs)
            });
        }), DispatcherPriority.Send);
    }

    /// <summary>
    /// Every field must be present and non-zero, and the process id must be positive. The target is
    /// only assigned once all of them pass. The locality token may still be set when the method
    /// returns false.
    /// </summary>
    private static bool TryVisualTarget(
        JsonElement value, out KeyboardEpochTarget? target, out string? localityToken)
    {
        target = null;
        // The locality token is read with a 64-character limit, and a missing token fails the
        // whole parse.
        localityToken = Text(value, "localityToken", 64);
        return localityToken is not null
            && value.TryGetProperty("foregroundHwnd", out var foreground)
            && foreground.TryGetInt64(out var foregroundHwnd) && foregroundHwnd != 0
            && value.TryGetProperty("nativeFocusHwnd", out var focused)
            && focused.TryGetInt64(out var focusedHwnd) && focusedHwnd != 0
            && value.TryGetProperty("processId", out var process)
            && process.TryGetInt32(out var processId) && processId > 0
            && value.TryGetProperty("inputThreadId", out var thread)
            && thread.TryGetUInt32(out var inputThreadId) && inputThreadId != 0
            && value.TryGetProperty("keyboardLayout", out var layout)
            && layout.TryGetInt64(out var keyboardLayout) && keyboardLayout != 0
            && (target = new(foregroundHwnd, focusedHwnd, processId,
                inputThreadId, keyboardLayout)) is { };
    }

    /// <summary>
    /// All four timestamps must be present, finite and non-decreasing in the listed order, with
    /// equal values allowed. The baseline must be at or before the challenge, capture must start at
    /// or after it, and verification must finish by expiry. For example, with occurred 1000 and
    /// expires 1500, the values 990, 1005, 1040 and 1100 pass, and a verified value of 1600 fails.
    /// </summary>
    private static bool ValidVisualReceiptTimes(
        JsonElement command, KeyboardVisualVerificationChallenge challenge)
    {
        var previous = double.NegativeInfinity;
        var baseline = double.NaN;
        var captureStarted = double.NaN;
        var verified = double.NaN;
        foreach (var key in new[]
        {
            "baselineObservedMonotonicMs", "captureStartedMonotonicMs",
            "captureCompletedMonotonicMs", "verifiedMonotonicMs"
        })
        {
            if (!command.TryGetProperty(key, out var element)
                || !element.TryGetDouble(out var value)
                || !double.IsFinite(value) || value < previous)
                return false;
            if (key == "baselineObservedMonotonicMs") baseline = value;
            else if (key == "captureStartedMonotonicMs") captureStarted = value;
            else if (key == "verifiedMonotonicMs") verified = value;
            previous = value;
        }
        return baseline <= challenge.OccurredAtMonotonicMs
               && captureStarted >= challenge.OccurredAtMonotonicMs
               && verified <= challenge.ExpiresAtMonotonicMs;
    }

    private void PublishVisualVerificationRejection(string rejectionReason)
    {
        HostProtocol.Write("keyboard_grounding", new
        {
            id = keyboardEpoch.EpochId,
            phase = "WAITING_GALDETO",
            authorityMode = "VISUAL_RECEIPT",
            rejectionReason,
            galdeto = focusedProbeCount,
            hook = true,
            observe = true
        });
    }

    private void RejectBlockedApplicationGrounding(string epochId, string applicationId)
    {
        HostProtocol.Write("keyboard_grounding", new
        {
            id = epochId, phase = "PROTECTED", authorityMode = "APPLICATION_POLICY",
            rejectionReason = "BLOCKED_APPLICATION", applicationId,
            galdeto = focusedProbeCount, hook = true, observe = true
        });
        InvalidateKeyboardEpoch("blocked_application");
    }

    private void ScheduleGrounding(string epochId)
    {
        if (disableFocusedUia)
        {
            HostProtocol.Write("keyboard_grounding", new
            {
                id = epochId,
                phase = "UIA_DISABLED_DEBUG",
                authorityMode = "FOCUSED_UIA",
                galdeto = focusedProbeCount,
                hook = true,
                observe = true
            });
            return;
        }
        var generation = Interlocked.Increment(ref groundingGeneration);
        _ = Task.Run(async () =>
        {
            try
            {
                StaGrounding.EnsureMta();
                var snapshotTask = uiaWorker.ReadFocused();
                var completed = await Task.WhenAny(
                    snapshotTask,
                    Task.Delay(UiaSnapshotReader.FocusedAutomationTimeout)).ConfigureAwait(false);
                // A read that outlives the timeout is not abandoned. It is handed to the recovery
                // circuit with the generations current now, so its late result can be judged.
                if (completed != snapshotTask)
                {
                    OpenRecoverableGroundingCircuit(
                        snapshotTask, generation, epochId, Volatile.Read(ref focusGeneration));
                    return;
                }
                var snapshot = await snapshotTask.ConfigureAwait(false);
                KeyboardShadowSurfacePublication? publication = null;
                var grounded = false;
                var fieldState = false;
                string? fieldReason = null;
                string? ownedEpochId = null;
                lock (keyboardEpochGate)
                {
                    // The returned value is checked against the generation taken at schedule time.
                    // A newer ScheduleGrounding call makes this result stale.
                    if (!GroundingCompletionOwned(
                        generation, Volatile.Read(ref groundingGeneration),
                        epochId, keyboardEpoch.EpochId, keyboardEpoch.Phase))
                        return;
                    ownedEpochId = keyboardEpoch.EpochId;
                    var stillActive = snapshot is not null
                        && GroundingMutationOwned(snapshot, keyboardEpoch.Target, CurrentKeyboardTarget());
                    // A null snapshot leaves fieldReason null, which is published as
                    // WAITING_GALDETO with no rejection reason.
                    if (!stillActive && snapshot is not null)
                        fieldReason = "FOCUS_OR_TARGET_CHANGED";
                    if (stillActive && snapshot is not null && keyboardEpoch.TryGround(
                        snapshot, GroundingAuthorityMode.FocusedUia,
                        MonotonicMs(), out fieldReason))
                    {
                        current = snapshot;
                        publication = CaptureKeyboardShadowSurfaceLocked(
                            snapshot, "FOCUSED_UIA");
                        if (publication is not null) EnqueueKeyboardShadowSurfaceLocked(publication);
                        grounded = true;
                    }
                    else if (stillActive && fieldReason is
                            "PROTECTED_OR_UNKNOWN" or "FIELD_READ_ONLY")
                    {
                        fieldState = true;
                        // Protected and read-only results bump the state revision but leave the
                        // epoch as it is.
                        statePublishRevision++;
                    }
                }
                // A grounding message is written exactly when the ownership check passed. The
                // publication is finished first, so the front end sees the surface before
                // GROUNDED.
                if (ownedEpochId is not null)
                {
                    // Complete all synchronous host mutations through epoch
                    // supersession before the shadow changes to search until
                    // a new transition is grounded.
                    if (grounded)
                        FinishKeyboardShadowSurfacePublication(publication);
                    HostProtocol.Write("keyboard_grounding", new
                    {
                        id = ownedEpochId,
                        phase = grounded ? "GROUNDED"
                            : fieldState ? fieldReason == "FIELD_READ_ONLY"
                                ? "READ_ONLY" : "PROTECTED"
                            : "WAITING_GALDETO",
                        authorityMode = "FOCUSED_UIA",
                        rejectionReason = grounded ? null : fieldReason,
                        galdeto = focusedProbeCount,
                        hook = true,
                        observe = true
                    });
                }
            }
            catch
            {
                // Focused UIA is observational. GALDETO remains active in
                // waiting_galdeto mode without invented keyboard genesis.
            }
        });
    }

    private void OpenRecoverableGroundingCircuit(
        Task<UiaSnapshot?> stalledRead, long expectedGeneration,
        string expectedEpochId, long expectedFocusGeneration)
    {
        QuarantineFocusedUiaRead(stalledRead, completed =>
        {
            // A faulted or cancelled read leaves the snapshot null, which is reported as
            // SNAPSHOT_UNAVAILABLE.
            var snapshot = completed.Status == TaskStatus.RanToCompletion
                ? completed.Result : null;
            if (disposed) return;
            string? finalizedEpochId = null;
            string? recoveredEpochId = null;
            var grounded = false;
            var fieldState = false;
            string? invalidationReason = null;
            string? reason = snapshot is null ? "SNAPSHOT_UNAVAILABLE" : "UNKNOWN";
            KeyboardShadowSurfacePublication? publication = null;
            lock (keyboardEpochGate)
            {
                // A stale completion does not ground anything. It only restarts grounding for
                // whatever epoch is still provisional, after reporting that the late result was
                // discarded.
                if (!RecoverableGroundingCompletionOwned(
                    expectedGeneration, Volatile.Read(ref groundingGeneration),
                    expectedEpochId, keyboardEpoch.EpochId, keyboardEpoch.Phase)
                    || expectedFocusGeneration != Volatile.Read(ref focusGeneration))
                {
                    // When the epoch is no longer provisional, a stale completion writes nothing
                    // at all.
                    if (keyboardEpoch.Phase == KeyboardEpochPhase.Provisional)
                        recoveredEpochId = keyboardEpoch.EpochId;
                }
                else
                {
                    finalizedEpochId = keyboardEpoch.EpochId;
                    var stillOwned = snapshot is not null
                        && GroundingMutationOwned(snapshot, keyboardEpoch.Target,
                            CurrentKeyboardTarget());
                    if (!stillOwned && snapshot is not null)
                        reason = "FOCUS_OR_TARGET_CHANGED";
                    if (stillOwned && snapshot is not null
                        && keyboardEpoch.TryGround(
                            snapshot, "FOCUSED_UIA",
                            MonotonicMs(), out reason))
                    {
                        current = snapshot;
                        publication = CaptureKeyboardShadowSurfaceLocked(
                            snapshot, "FOCUSED_UIA");
                        if (publication is not null)
                            EnqueueKeyboardShadowSurfaceLocked(publication);
                        grounded = true;
                    }
                    else if (stillOwned && reason is
                            "PROTECTED_OR_UNKNOWN" or "FIELD_READ_ONLY")
                    {
                        invalidationReason = reason == "FIELD_READ_ONLY"
                            ? "read_only_field" : "protected_field";
                        keyboardEpoch.Invalidate(invalidationReason);
                        keyboardFieldEvidence = null;
                        // The bump makes any other grounding read still in flight fail its
                        // ownership check against the invalidated epoch.
                        Interlocked.Increment(ref groundingGeneration);
                        fieldState = true;
                    }
                }
            }
            if (recoveredEpochId is not null)
            {
                HostProtocol.Write("keyboard_grounding", new
                {
                    id = recoveredEpochId,
                    phase = "UIA_CIRCUIT_RECOVERED",
                    authorityMode = "FOCUSED_UIA_LATE",
                    rejectionReason = "STALE_RECOVERY_DISCARDED",
                    galdeto = focusedProbeCount,
                    hook = true,
                    observe = true
                });
                ScheduleGrounding(recoveredEpochId);
                return;
            }
            if (finalizedEpochId is null) return;
            if (grounded)
                FinishKeyboardShadowSurfacePublication(publication);
            if (fieldState)
            {
                ClearPostAcceptanceVisualProjectionForEpoch(finalizedEpochId);
                HostProtocol.Write("keyboard_epoch", new
                {
                    phase = "AWAITING_REGROUND",
                    id = finalizedEpochId,
                    reason = invalidationReason,
                    galdeto = focusedProbeCount,
                    hook = false
                });
            }
            HostProtocol.Write("keyboard_grounding", new
            {
                id = finalizedEpochId,
                phase = grounded ? "GROUNDED" : fieldState
                    ? reason == "FIELD_READ_ONLY"
                        ? "READ_ONLY" : "PROTECTED"
                    : "UIA_CIRCUIT_RECOVERED",
                authorityMode = "FOCUSED_UIA_LATE",
                rejectionReason = grounded ? null : reason,
                galdeto = focusedProbeCount,
                hook = true,
                observe = true
            });
            // An owned completion that neither grounded nor hit a protected or read-only field
            // starts a fresh grounding attempt for the same epoch.
            if (!grounded && !fieldState && finalizedEpochId is not null)
                ScheduleGrounding(finalizedEpochId);
        });
    }

    private void ApplyExternalGroundingEvidence(JsonElement command)
    {
        // Outside a provisional epoch, or while paused, the command is ignored. Otherwise it is
        // always rejected and never grounds anything.
        if (paused || keyboardEpoch.Phase != KeyboardEpochPhase.Provisional) return;
        // A missing authority mode is treated as EXACT_TEXT.
        var authorityMode = Text(command, "authorityMode", 32) ?? "EXACT_TEXT";
        PublishExternalGroundingRejection(
            ExternalGroundingBindingRejectionReason(authorityMode));
    }

    internal static string ExternalGroundingBindingRejectionReason(string authorityMode) =>
        authorityMode switch
        {
            "VISUAL_TYPING" => "VISUAL_REQUEST_BINDING_REQUIRED",
            "EXACT_TEXT" or "" or null =>
                "EXACT_REQUEST_BINDING_REQUIRED",
            _ => "AUTHORITY_MODE_UNSUPPORTED"
        };

    private void PublishExternalGroundingRejection(string rejectionReason)
    {
        HostProtocol.Write("keyboard_grounding", new
        {
            id = keyboardEpoch.EpochId,
            phase = "WAITING_GALDETO",
            authorityMode = "EXTERNAL",
            rejectionReason,
            galdeto = focusedProbeCount,
            hook = true,
            observe = true
        });
    }

    private string? CommitGroundedSuccessorStateLocked()
    {
        // Typing still awaiting confirmation is no new ground: its attempt stays current.
        if (keyboardEpoch.AwaitingTypingConfirmation) return null;
        // Any later visual capability receipt belongs to an older attempt.
        activeVisualVerification = null;
        // The bump makes VisualVerificationAttemptOwned fail for every challenge issued before it.
        // Receipts that arrive late are then ignored.
        Interlocked.Increment(ref visualVerificationGeneration);
        var arrivalId = GroundedPostAcceptanceSuggestionIdLocked();
        if (arrivalId is null) return null;
        // The arrival id is returned only when the cached successor tape could be rebased onto it.
        // Otherwise prepared state is cleared and no arrival id is published.
        if (RebaseGroundedCachedSuccessorTape(arrivalId)) return arrivalId;
        if (dispatcher.CheckAccess()) ClearPrepared(true);
        else
        {
            var stale = prepared;
            dispatcher.BeginInvoke(() => { if (!disposed && ReferenceEquals(prepared, stale)) ClearPrepared(true); }, DispatcherPriority.Send);
        }
        return null;
    }

    private void PublishKeyboardShadowSurface(
        UiaSnapshot? snapshot, string source,
        string? externalApplicationId = null, string? externalResourceId = null,
        double? observedMonotonicOverride = null, long? compositionInputSequence = null)
    {
        KeyboardShadowSurfacePublication? publication;
        lock (keyboardEpochGate)
        {
            publication = CaptureKeyboardShadowSurfaceLocked(
                snapshot, source, externalApplicationId, externalResourceId,
                observedMonotonicOverride);
            if (publication is not null)
                EnqueueKeyboardShadowSurfaceLocked(publication, compositionInputSequence);
        }
        FinishKeyboardShadowSurfacePublication(publication);
    }

    /// <summary>
    /// The caller must hold keyboardEpochGate. The geometry revision only advances when the epoch
    /// is grounded and has a target.
    /// </summary>
    private KeyboardShadowSurfacePublication? CaptureKeyboardShadowSurfaceLocked(
        UiaSnapshot? snapshot, string source,
        string? externalApplicationId = null, string? externalResourceId = null,
        double? observedMonotonicOverride = null)
    {
        // This runs before the grounded check. Unless typing awaits confirmation, every capture
        // attempt, even one that returns null, drops the active visual verification and bumps its
        // generation.
        var arrivalId = CommitGroundedSuccessorStateLocked();
        var target = keyboardEpoch.Target;
        if (!keyboardEpoch.IsGrounded || target is null) return null;
        geometryRevision++;
        PhysicalBounds? window = null;
        if (snapshot?.HasWindowGeometry == true)
            window = new(snapshot.WindowX!.Value, snapshot.WindowY!.Value,
                snapshot.WindowWidth!.Value, snapshot.WindowHeight!.Value);
        else if (NativeMethods.GetWindowRect(new(target.ForegroundHwnd), out var rect)
                 && rect.Right > rect.Left && rect.Bottom > rect.Top)
            window = new(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
        // The field is observed before the evidence is resolved, so a field change clears cached
        // geometry first.
        if (snapshot is not null) ObservePlacementField(snapshot, target);
        var applicationId = snapshot?.ApplicationId
            ?? externalApplicationId ?? ApplicationId(target.ProcessId);
        var resourceId = snapshot?.ResourceId
            ?? externalResourceId ?? $"hwnd-{target.ForegroundHwnd:X}";
        var keyboardLanguage = snapshot?.KeyboardLanguageHint
            ?? NativeMethods.KeyboardLanguageHint(new(target.ForegroundHwnd));
        keyboardFieldEvidence = ResolveKeyboardFieldEvidence(
            keyboardFieldEvidence, keyboardEpoch.EpochId,
            keyboardEpoch.GroundSnapshot, target, snapshot);
        return new(
            applicationId, resourceId,
            snapshot?.WorkSurfaceId, snapshot?.StableCarrierId ?? resourceId,
            keyboardEpoch.EpochId, keyboardEpoch.BaseRevision,
            keyboardEpoch.Tail, keyboardEpoch.LeftContextWords.ToArray(),
            snapshot?.HasCaretGeometry == true
                ? new(snapshot.CaretX!.Value, snapshot.CaretY!.Value,
                    snapshot.CaretWidth!.Value, snapshot.CaretHeight!.Value) : null,
            snapshot?.HasFieldGeometry == true
                ? new(snapshot.FieldX!.Value, snapshot.FieldY!.Value,
                    snapshot.FieldWidth!.Value, snapshot.FieldHeight!.Value) : null,
            window,
            NativeMethods.TryGetCaptureCompatibleWindowRect(
                new(target.ForegroundHwnd), out var surface)
                    ? new(surface.Left, surface.Top,
                        surface.Right - surface.Left, surface.Bottom - surface.Top)
                    : null,
            snapshot?.ControlType.Contains("Document", StringComparison.OrdinalIgnoreCase) == true
                ? "RICH_TEXT" : "PLAIN_TEXT",
            snapshot?.FieldPurpose ?? "ORDINARY_TEXT",
            keyboardFieldEvidence.Evidence,
            snapshot?.FieldMode ?? "ORDINARY",
            snapshot?.ControlKind ?? "UNKNOWN",
            snapshot?.LanguageHint ?? keyboardLanguage,
            snapshot?.UiaLanguageHint ?? "UNKNOWN",
            keyboardLanguage,
            CultureInfo.CurrentUICulture.Name,
            snapshot?.LanguageHintSource ?? "KEYBOARD_LAYOUT",
            snapshot?.NativeCompletionConflict ?? "UNKNOWN",
            source,
            keyboardEpoch.LeftEdgeKnown,
            keyboardEpoch.ExactLeftBoundary.ToString(),
            keyboardEpoch.KnownRightBoundary,
            geometryRevision, DateTimeOffset.UtcNow.ToString("O"),
            observedMonotonicOverride ?? MonotonicMs(),
            arrivalId);
    }
}
