/*
 * Decides how a keyboard epoch's visual verification goes on after an MSAA capability probe, and
 * handles the receipts that answer it. A probe result can arrive in time, late, or not at all;
 * each case is posted to the dispatcher and checked again for ownership under keyboardEpochGate.
 * The outcome is one of four: a field-bounded challenge built from the MSAA capability, a
 * pixel-discovery challenge over the foreground window, an epoch invalidation for protected or
 * read-only fields, or a VISUAL_UNAVAILABLE grounding message. At most one challenge is held in
 * activeVisualVerification; issuing a new one replaces the old, and receipt handling and expiry
 * clear it. Receipts are matched field by field against that challenge, validated per verification
 * mode, and routed to pixel-discovery grounding, pixel placement or an asynchronous capability
 * recheck, with placement outcomes moving the caret popup and being reported as
 * presentation_geometry messages.
 */
using System.Text.Json;
using System.Windows.Threading;

namespace Galdeto.IntelliSense.Host;

internal sealed partial class UniversalWritingCoordinator : IDisposable
{
    /// <summary>
    /// Runs off the dispatcher, because the probe read is awaited with ConfigureAwait(false), so
    /// every state check and protocol write after it is posted back with BeginInvoke. The
    /// generation, epoch id, operation sequence and target passed in describe the attempt that
    /// started the probe. They are compared later against the current epoch so that stale work is
    /// discarded.
    /// </summary>
    private async Task CompleteVisualCapabilityProbeAsync(
        long generation,
        string epochId,
        long operationSequence,
        KeyboardEpochTarget target,
        double occurredAtMonotonicMs)
    {
        // The read is bounded by MsaaCapabilityProbeTimeoutMs. A disposition other than Completed
        // means no result is available yet, though the task in read.Completion may still finish.
        var read = await msaaCapabilityProbe.ReadAsync(target, MsaaCapabilityProbeTimeoutMs).ConfigureAwait(false);
        if (read.Disposition != MsaaCapabilityProbeDisposition.Completed)
        {
            // Hands the unfinished task to a continuation first, so a result that arrives after
            // the timeout can still reach ApplyMsaaCapabilityProbeResult, tagged
            // MSAA_CAPABILITY_LATE.
            ObserveLateMsaaCapabilityProbe(read.Completion, generation, epochId, operationSequence, target, occurredAtMonotonicMs);
            // Send is the highest dispatcher priority, so this failure handling runs ahead of
            // queued rendering and input work.
            dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // Checked on the dispatcher thread because the coordinator may have been
                    // disposed or paused between the probe wait and this callback.
                    if (disposed || paused)
                    {
                        return;
                    }

                    bool owned;
                    // The epoch fields are read together under keyboardEpochGate, so generation,
                    // epoch id, operation sequence, phase and target are compared as one
                    // consistent snapshot.
                    lock (keyboardEpochGate)
                    {
                        owned = VisualVerificationAttemptOwned(
                            generation,
                            Volatile.Read(in visualVerificationGeneration),
                            epochId,
                            keyboardEpoch.EpochId,
                            operationSequence,
                            keyboardEpoch.OperationSequence,
                            keyboardEpoch.Phase,
                            keyboardEpoch.SameTarget(target) && CurrentKeyboardTarget() == target,
                            keyboardEpoch.AwaitingTypingConfirmation);
                    }

                    // A newer generation, epoch, operation or target means another attempt owns
                    // verification, so this failure is dropped without any message.
                    if (!owned)
                    {
                        return;
                    }

                    // Every non-completed disposition other than TimedOut is reported as
                    // PROBE_BUSY.
                    string failure = read.Disposition == MsaaCapabilityProbeDisposition.TimedOut
                        ? "PROBE_TIMEOUT"
                        : "PROBE_BUSY";
                    // The native edit state is matched with a property pattern, so a null state
                    // counts the same as a password or read-only field and blocks the pixel
                    // fallback on this path.
                    var nativeState = NativeMethods.NativeEditState(new IntPtr(target.ForegroundHwnd));
                    if (MsaaTimeoutMayStartPixelDiscovery(
                        PostAcceptanceVisualProjectionOwns(epochId, operationSequence),
                        nativeState is { IsPassword: false, IsReadOnly: false },
                        keyboardEpoch.AwaitingTypingConfirmation)
                        && TryStartPixelDiscoveryVerification(
                            generation,
                            epochId,
                            operationSequence,
                            target,
                            occurredAtMonotonicMs,
                            failure))
                    {
                        // A started pixel-discovery challenge has already published
                        // PIXEL_DISCOVERY_PENDING, so the VISUAL_UNAVAILABLE message below is
                        // skipped.
                        return;
                    }
                    // Reached when pixel discovery is not allowed or could not start, for example
                    // because the foreground window is smaller than 4 by 4 pixels.
                    HostProtocol.Write("keyboard_grounding", new
                    {
                        epochId,
                        disposition = "VISUAL_UNAVAILABLE",
                        source = "MSAA_CAPABILITY",
                        rejectionReason = failure,
                        focusedProbeCount,
                        publicationStarted = true,
                        isCurrent = true
                    });
                }
                catch
                {
                    // Ignore races with focus change during shutdown.
                }
            }, DispatcherPriority.Send);
            return;
        }

        var result = read.Result;
        // A completed read takes the same apply path that late results use, but tagged
        // MSAA_CAPABILITY.
        dispatcher.BeginInvoke(() => ApplyMsaaCapabilityProbeResult(
            result,
            generation,
            epochId,
            operationSequence,
            target,
            occurredAtMonotonicMs,
            "MSAA_CAPABILITY"), DispatcherPriority.Send);
    }

    /// <summary>
    /// Applies one probe result, timely or late, to the current epoch. Ownership and the veto
    /// decision come from one locked snapshot. A missing capability leads to pixel discovery, or to
    /// a VISUAL_UNAVAILABLE report with a possible epoch invalidation. A present capability becomes
    /// a field-bounded challenge.
    /// </summary>
    private void ApplyMsaaCapabilityProbeResult(
        MsaaCapabilityProbeResult result,
        long generation,
        string epochId,
        long operationSequence,
        KeyboardEpochTarget target,
        double occurredAtMonotonicMs,
        string source)
    {
        // Both the timely and the late path call this on the dispatcher, so the disposed and
        // paused flags are read on that thread.
        if (disposed || paused)
        {
            return;
        }

        bool sameEpoch;
        bool sameTarget;
        KeyboardEpochPhase phase;
        bool owned;
        lock (keyboardEpochGate)
        {
            phase = keyboardEpoch.Phase;
            sameEpoch = keyboardEpoch.EpochId == epochId;
            sameTarget = keyboardEpoch.SameTarget(target);
            // Ownership also requires the live keyboard target, not only the epoch's recorded
            // target, to equal the probed one.
            owned = VisualVerificationAttemptOwned(
                generation,
                Volatile.Read(in visualVerificationGeneration),
                epochId,
                keyboardEpoch.EpochId,
                operationSequence,
                keyboardEpoch.OperationSequence,
                phase,
                sameTarget && CurrentKeyboardTarget() == target,
                keyboardEpoch.AwaitingTypingConfirmation);
        }

        if (result.Capability is null)
        {
            // The veto decision is separate from ownership. A rejection can still invalidate the
            // epoch when this attempt no longer owns verification, and ShouldApplyMsaaVeto decides
            // that from phase, epoch match, target match and reason.
            bool shouldApplyVeto = ShouldApplyMsaaVeto(phase, sameEpoch, sameTarget, result.RejectionReason);
            if (!owned && !shouldApplyVeto)
            {
                return;
            }

            // Only the owning attempt may fall back to pixel discovery, and only for reasons
            // PixelDiscoveryMayFollowMsaaFailure admits. A vetoing non-owner goes straight to the
            // report and the invalidation.
            if (owned
                && PixelDiscoveryMayFollowMsaaFailure(result.RejectionReason)
                && TryStartPixelDiscoveryVerification(
                    generation,
                    epochId,
                    operationSequence,
                    target,
                    occurredAtMonotonicMs,
                    result.RejectionReason))
            {
                return;
            }

            // The report carries the MSAA, IA2 and OS caret observation that came with the
            // rejection, plus the source tag that tells a timely result from a late one.
            HostProtocol.Write("keyboard_grounding", new
            {
                epochId,
                disposition = "VISUAL_UNAVAILABLE",
                source,
                rejectionReason = result.RejectionReason,
                role = result.Observation.MsaaRole,
                state = result.Observation.MsaaState,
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
                focusedProbeCount,
                publicationStarted = true,
                isCurrent = true
            });
            // Only the owner clears the post-acceptance projection for its epoch and operation; a
            // non-owner leaves another attempt's projection untouched.
            if (owned)
            {
                ClearPostAcceptanceVisualProjection(epochId, operationSequence);
            }
            if (shouldApplyVeto)
            {
                // Rejection reason PROTECTED maps to protected_field, and every other vetoing
                // reason maps to read_only_field.
                InvalidateKeyboardEpoch(result.RejectionReason == "PROTECTED" ? "protected_field" : "read_only_field");
            }
            return;
        }

        // A capability result from a superseded attempt is discarded without any message.
        if (!owned)
        {
            return;
        }

        string requestId = Guid.NewGuid().ToString("D");
        double nowMs = MonotonicMs();
        // Field-bounded challenges live 1500 ms from now, not from occurredAtMonotonicMs; with now
        // at 20000 the challenge expires at 21500.
        double expiresAtMonotonicMs = nowMs + 1500d;
        // The challenge records the input sequence at issue time and operation kind INSERT. Its
        // locality token and bounds come from the capability, so a receipt can later be matched
        // against them.
        var challenge = new KeyboardVisualVerificationChallenge(
            requestId,
            generation,
            epochId,
            operationSequence,
            target,
            FieldBoundedVerificationMode,
            result.Capability.LocalityToken,
            result.Capability.FieldBounds,
            result.Capability,
            occurredAtMonotonicMs,
            expiresAtMonotonicMs,
            Volatile.Read(in inputSequence),
            "INSERT");

        // Overwriting the slot supersedes any earlier challenge. A receipt for the older request
        // then fails the request-id check in ApplyVisualVerificationReceipt and is ignored.
        activeVisualVerification = challenge;
        // Seeds the remembered visual placement from the MSAA caret before any receipt arrives,
        // when the caret bounds pass the caret-shape test.
        RememberCapabilityCaretPlacement(challenge, target, result.Capability);
        // The expiry timer is armed only while the post-acceptance projection owns this epoch and
        // operation; otherwise no timer is armed here.
        if (PostAcceptanceVisualProjectionOwns(epochId, operationSequence))
        {
            ScheduleVisualVerificationExpiry(challenge);
        }
        // Field bounds and the optional caret bounds are both reported in global physical pixels;
        // msaaCaretBounds is null when the capability has no caret rectangle.
        HostProtocol.Write("visual_verification_request", new
        {
            requestId,
            epochId,
            operationSequence,
            verificationMode = FieldBoundedVerificationMode,
            applicationId = ApplicationId(target.ProcessId),
            target = new
            {
                foregroundHwnd = target.ForegroundHwnd,
                nativeFocusHwnd = target.NativeFocusHwnd,
                processId = target.ProcessId,
                inputThreadId = target.InputThreadId,
                keyboardLayout = target.KeyboardLayout,
                deviceEditTargetToken = result.Capability.LocalityToken
            },
            localityBounds = new
            {
                x = result.Capability.FieldBounds.X,
                y = result.Capability.FieldBounds.Y,
                width = result.Capability.FieldBounds.Width,
                height = result.Capability.FieldBounds.Height,
                coordinateSpace = "GLOBAL_PHYSICAL_PIXELS"
            },
            msaaCaretBounds = result.Capability.CaretBounds is null
                ? null
                : new
                {
                    x = result.Capability.CaretBounds.X,
                    y = result.Capability.CaretBounds.Y,
                    width = result.Capability.CaretBounds.Width,
                    height = result.Capability.CaretBounds.Height,
                    coordinateSpace = "GLOBAL_PHYSICAL_PIXELS"
                },
            msaaCaretSource = result.Capability.CaretSource,
            caretSource = "MSAA_ROLE_STATE",
            occurredAtMonotonicMs,
            captureStartedMonotonicMs = nowMs,
            expiresAtMonotonicMs
        });
    }

    /// <summary>
    /// Attaches a continuation to a probe that outlived its bounded wait. A faulted, canceled or
    /// null result is dropped. Otherwise the result is posted to the dispatcher and run through
    /// ApplyMsaaCapabilityProbeResult, whose ownership snapshot decides whether it still matters.
    /// </summary>
    private void ObserveLateMsaaCapabilityProbe(
        Task<MsaaCapabilityProbeResult>? completion,
        long generation,
        string epochId,
        long operationSequence,
        KeyboardEpochTarget target,
        double occurredAtMonotonicMs)
    {
        if (completion is null)
        {
            return;
        }

        // Keep observing the completion after the bounded wait so a late
        // result can still be applied to the attempt that started it.
        _ = completion.ContinueWith(
            completed =>
            {
                // Result is read only after IsCompletedSuccessfully, so a fault or cancellation is
                // not rethrown inside the continuation.
                var result = completed.IsCompletedSuccessfully ? completed.Result : null;
                if (result is null)
                {
                    return;
                }

                try
                {
                    dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            ApplyMsaaCapabilityProbeResult(
                                result,
                                generation,
                                epochId,
                                operationSequence,
                                target,
                                occurredAtMonotonicMs,
                                "MSAA_CAPABILITY_LATE");
                        }
                        catch
                        {
                            // Ignore races with shutdown or a newly accepted epoch.
                        }
                    }, DispatcherPriority.Send);
                }
                catch
                {
                    // The dispatcher may be disposed independently of this completion.
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Watches a probe only for its veto effect and never issues a challenge. Results that carry a
    /// capability, or a reason MsaaProbeFailureMayMutateEpoch rejects, are dropped before anything
    /// is posted.
    /// </summary>
    private void ObserveLateMsaaVeto(
        Task<MsaaCapabilityProbeResult>? completion,
        string expectedEpochId,
        KeyboardEpochTarget expectedTarget)
    {
        if (completion is null)
        {
            return;
        }

        _ = completion.ContinueWith(
            completed =>
            {
                var result = completed.IsCompletedSuccessfully ? completed.Result : null;
                if (result is null
                    || result.Capability is not null
                    || !MsaaProbeFailureMayMutateEpoch(result.RejectionReason))
                {
                    return;
                }

                try
                {
                    dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            // Re-checked on the dispatcher, since shutdown or pause can happen
                            // while the probe was still running.
                            if (disposed || paused)
                            {
                                return;
                            }

                            KeyboardEpochPhase phase;
                            bool sameEpoch;
                            bool sameTarget;
                            lock (keyboardEpochGate)
                            {
                                phase = keyboardEpoch.Phase;
                                sameEpoch = keyboardEpoch.EpochId == expectedEpochId;
                                // The target must match both the epoch's recorded target and the
                                // live keyboard target, the same pair that the ownership checks
                                // use.
                                sameTarget = keyboardEpoch.SameTarget(expectedTarget)
                                    && CurrentKeyboardTarget() == expectedTarget;
                            }

                            // There is no generation or operation check here; only phase, epoch
                            // id, target and reason decide whether a late veto invalidates the
                            // epoch.
                            if (!ShouldApplyMsaaVeto(phase, sameEpoch, sameTarget, result.RejectionReason))
                            {
                                return;
                            }

                            HostProtocol.Write("keyboard_grounding", new
                            {
                                epochId = expectedEpochId,
                                disposition = "VISUAL_UNAVAILABLE",
                                source = "MSAA_CAPABILITY_LATE",
                                rejectionReason = result.RejectionReason,
                                focusedProbeCount,
                                publicationStarted = true,
                                isCurrent = true
                            });
                            InvalidateKeyboardEpoch(result.RejectionReason == "PROTECTED"
                                ? "protected_field"
                                : "read_only_field");
                        }
                        catch
                        {
                            // Ignore races with shutdown or a newly accepted epoch.
                        }
                    }, DispatcherPriority.Send);
                }
                catch
                {
                    // The dispatcher may be disposed independently of this completion.
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Starts the fallback that searches the whole foreground window in pixels instead of relying
    /// on MSAA geometry. It returns false with no side effects in three cases: focus has left the
    /// target, the window rectangle cannot be read, or the window is under 4 pixels wide or tall
    /// (Left 100 and Right 103 give width 3 and fail). On success it replaces the active challenge,
    /// may arm expiry, and writes the request and a PIXEL_DISCOVERY_PENDING grounding.
    /// </summary>
    private bool TryStartPixelDiscoveryVerification(
        long generation,
        string epochId,
        long operationSequence,
        KeyboardEpochTarget target,
        double occurredAtMonotonicMs,
        string capabilityFailure)
    {
        if (CurrentKeyboardTarget() != target
            || !NativeMethods.GetWindowRect(new IntPtr(target.ForegroundHwnd), out var rect)
            || rect.Right - rect.Left < 4
            || rect.Bottom - rect.Top < 4)
        {
            return false;
        }

        // Converts the window edges to origin and size: Left 100, Top 50, Right 900, Bottom 650
        // becomes x 100, y 50, width 800, height 600.
        var bounds = new PhysicalBounds(
            rect.Left,
            rect.Top,
            rect.Right - rect.Left,
            rect.Bottom - rect.Top);
        // The token is derived from the target and epoch, so repeated discovery attempts for the
        // same epoch and target yield the same token.
        string localityToken = PixelDiscoveryLocalityToken(target, epochId);
        string requestId = Guid.NewGuid().ToString("D");
        double nowMs = MonotonicMs();
        double expiresAtMonotonicMs = nowMs + PixelDiscoveryChallengeLifetimeMs;
        // Capability is null for this mode, which ValidVisualReceiptModePayload requires of
        // pixel-discovery receipts.
        var challenge = new KeyboardVisualVerificationChallenge(
            requestId,
            generation,
            epochId,
            operationSequence,
            target,
            PixelDiscoveryVerificationMode,
            localityToken,
            bounds,
            null,
            occurredAtMonotonicMs,
            expiresAtMonotonicMs,
            Volatile.Read(in inputSequence),
            "INSERT");
        activeVisualVerification = challenge;
        if (PostAcceptanceVisualProjectionOwns(epochId, operationSequence))
        {
            ScheduleVisualVerificationExpiry(challenge);
        }
        // msaaVerificationFailure carries the probe failure or rejection reason that led to this
        // fallback.
        HostProtocol.Write("visual_verification_request", new
        {
            requestId,
            epochId,
            operationSequence,
            verificationMode = PixelDiscoveryVerificationMode,
            applicationId = ApplicationId(target.ProcessId),
            target = new
            {
                foregroundHwnd = target.ForegroundHwnd,
                nativeFocusHwnd = target.NativeFocusHwnd,
                processId = target.ProcessId,
                inputThreadId = target.InputThreadId,
                keyboardLayout = target.KeyboardLayout,
                deviceEditTargetToken = localityToken
            },
            localityBounds = new
            {
                x = bounds.X,
                y = bounds.Y,
                width = bounds.Width,
                height = bounds.Height,
                coordinateSpace = "GLOBAL_PHYSICAL_PIXELS"
            },
            msaaVerificationFailure = capabilityFailure,
            occurredAtMonotonicMs,
            captureStartedMonotonicMs = nowMs,
            expiresAtMonotonicMs
        });
        // Marks the epoch as waiting on pixel discovery, with the MSAA failure as the reason.
        HostProtocol.Write("keyboard_grounding", new
        {
            epochId,
            disposition = "PIXEL_DISCOVERY_PENDING",
            source = PixelDiscoveryVerificationMode,
            rejectionReason = capabilityFailure,
            focusedProbeCount,
            publicationStarted = true,
            isCurrent = true
        });
        return true;
    }

    /// <summary>
    /// Joins the mode name, the target fields and the epoch id with '|', hashes the UTF-8 bytes
    /// with SHA-256, and keeps the first 32 uppercase hex characters, which are the first 16 bytes
    /// of the digest. The token is deterministic for a given target and epoch and changes when any
    /// of them changes.
    /// </summary>
    internal static string PixelDiscoveryLocalityToken(KeyboardEpochTarget target, string epochId)
    {
        byte[] token = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join(
            '|',
            PixelDiscoveryVerificationMode,
            target.ForegroundHwnd,
            target.NativeFocusHwnd,
            target.ProcessId,
            target.InputThreadId,
            target.KeyboardLayout,
            epochId)));
        return Convert.ToHexString(token).Substring(0, 32);
    }

    /// <summary>
    /// Arms a one-shot timer for the challenge's remaining lifetime, rounded up and at least 1 ms.
    /// Expiring at 21500.2 with now at 20000 gives ceil(1500.2) = 1501; an expiry already in the
    /// past gives 1. The timeout work runs on the dispatcher.
    /// </summary>
    private void ScheduleVisualVerificationExpiry(KeyboardVisualVerificationChallenge challenge)
    {
        int delayMs = Math.Max(1, (int)Math.Ceiling(challenge.ExpiresAtMonotonicMs - MonotonicMs()));
        _ = Task.Run(async () =>
        {
            // The delay runs on the thread pool. The catch below covers BeginInvoke failing, not
            // exceptions inside the posted callback.
            await Task.Delay(delayMs).ConfigureAwait(false);
            try
            {
                // The && binds tighter than ||, so the condition reads: the slot is empty, or it
                // holds a different challenge and the projection no longer owns this one's epoch
                // and operation.
                dispatcher.BeginInvoke(() =>
                {
                    // The expiry fires when this challenge is still active, or when another
                    // challenge replaced it and the projection still owns its epoch and operation.
                    // It is skipped once a receipt or a new ground has released the slot.
                    if (activeVisualVerification is null
                        || !ReferenceEquals(activeVisualVerification, challenge)
                        && !PostAcceptanceVisualProjectionOwns(challenge.EpochId, challenge.OperationSequence))
                    {
                        return;
                    }
                    // Field-bounded challenges time out as RECEIPT_TIMEOUT. Pixel placement uses
                    // UiaSnapshotReader's placement reason, and any other mode falls into the
                    // discovery reason.
                    string rejectionReason = challenge.VerificationMode == FieldBoundedVerificationMode
                        ? "RECEIPT_TIMEOUT"
                        : PixelPlacementVerificationMode == challenge.VerificationMode
                            ? UiaSnapshotReader.ApplicationVisualPixelPlacementTimeoutReason
                            : UiaSnapshotReader.ApplicationVisualPixelDiscoveryTimeoutReason;
                    // The slot is emptied even when it holds a different challenge, because that
                    // case is reached only while the projection still owns the timed-out epoch and
                    // operation.
                    activeVisualVerification = null;
                    ClearPostAcceptanceVisualProjection(
                        challenge.EpochId,
                        challenge.OperationSequence);
                    PublishVisualVerificationRejection(rejectionReason);
                });
            }
            catch
            {
                // Ignore races with shutdown or a newly accepted epoch.
            }
        });
    }

    /// <summary>
    /// Handles a receipt for the active challenge. A receipt whose request id, epoch id or
    /// operation sequence does not match is ignored and leaves the challenge in place. Any other
    /// mismatch, or expiry, ends the challenge, and outside pixel placement also clears the
    /// projection and publishes a rejection. Passing receipts go to pixel placement,
    /// pixel-discovery grounding or the asynchronous capability recheck.
    /// </summary>
    private void ApplyVisualVerificationReceipt(JsonElement command)
    {
        var challenge = activeVisualVerification;
        if (challenge is null)
        {
            return;
        }

        // Text reads each field with a length cap of 64, 128 or 32 characters; the values are only
        // compared against the challenge below.
        string requestId = Text(command, "requestId", 64)!;
        string epochId = Text(command, "epochId", 128)!;
        string verificationMode = Text(command, "verificationMode", 32)!;
        bool pixelPlacement = challenge.VerificationMode == PixelPlacementVerificationMode;
        // These identity checks come first and return silently, so a late receipt for a replaced
        // request cannot cancel the current challenge.
        if (requestId != challenge.RequestId
            || epochId != challenge.EpochId
            || !command.TryGetProperty("operationSequence", out var operationSequence)
            || !operationSequence.TryGetInt64(out long operationSequenceValue)
            || operationSequenceValue != challenge.OperationSequence)
        {
            return;
        }

        // Pixel-placement receipts may report focusedVisualActivity as true or false; every other
        // mode requires exactly true. The parsed target and locality token must equal the
        // challenge's, and the mode payload and timing must both validate.
        if (!command.TryGetProperty("focusedVisualActivity", out var focusedVisualActivity)
            || (pixelPlacement
                ? focusedVisualActivity.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
                : focusedVisualActivity.ValueKind != JsonValueKind.True)
            || !command.TryGetProperty("target", out var receiptTarget)
            || receiptTarget.ValueKind != JsonValueKind.Object
            || !TryVisualTarget(receiptTarget, out var target, out string? localityToken)
            || target is null
            || target != challenge.Target
            || localityToken != challenge.LocalityToken
            || verificationMode != challenge.VerificationMode
            || !ValidVisualReceiptModePayload(command, challenge)
            || !ValidVisualReceiptTimes(command, challenge))
        {
            // A pixel-placement mismatch only frees the slot; other modes also release the
            // projection and report VISUAL_RECEIPT_MISMATCH.
            activeVisualVerification = null;
            if (!pixelPlacement)
            {
                ClearPostAcceptanceVisualProjection(challenge.EpochId, challenge.OperationSequence);
                PublishVisualVerificationRejection("VISUAL_RECEIPT_MISMATCH");
            }
            return;
        }

        bool completionOwned;
        lock (keyboardEpochGate)
        {
            // Placement ownership uses the coalesced check, which also compares the challenge's
            // input sequence with the current one, and it requires the latest placement operation
            // to have the challenge's kind. Other modes use the same ownership test as the probe
            // path.
            completionOwned = pixelPlacement
                ? CoalescedVisualPlacementAttemptOwned(
                    challenge.Generation,
                    Volatile.Read(in visualVerificationGeneration),
                    challenge.EpochId,
                    keyboardEpoch.EpochId,
                    challenge.OperationSequence,
                    keyboardEpoch.OperationSequence,
                    challenge.InputSequence,
                    Volatile.Read(in inputSequence),
                    keyboardEpoch.Phase,
                    keyboardEpoch.SameTarget(target)
                        && CurrentKeyboardTarget() == target)
                  && latestVisualPlacementOperation?.Kind == challenge.OperationKind
                : VisualVerificationAttemptOwned(
                    challenge.Generation,
                    Volatile.Read(in visualVerificationGeneration),
                    challenge.EpochId,
                    keyboardEpoch.EpochId,
                    challenge.OperationSequence,
                    keyboardEpoch.OperationSequence,
                    keyboardEpoch.Phase,
                    keyboardEpoch.SameTarget(target)
                        && CurrentKeyboardTarget() == target,
                    keyboardEpoch.AwaitingTypingConfirmation);
        }

        // An unowned placement receipt frees the slot. For other modes the challenge stays in
        // place and nothing is published.
        if (!completionOwned)
        {
            if (pixelPlacement)
            {
                activeVisualVerification = null;
            }
            return;
        }

        // Expiry is checked after ownership, so a receipt that arrives past ExpiresAtMonotonicMs
        // is rejected even if the timer has not fired yet.
        if (MonotonicMs() > challenge.ExpiresAtMonotonicMs)
        {
            activeVisualVerification = null;
            if (!pixelPlacement)
            {
                ClearPostAcceptanceVisualProjection(challenge.EpochId, challenge.OperationSequence);
                PublishVisualVerificationRejection("VISUAL_RECEIPT_EXPIRED");
            }
            return;
        }

        // From here on the challenge counts as consumed, whatever the outcome of its mode.
        activeVisualVerification = null;
        if (pixelPlacement
            && Text(command, "placementResult", 16) == "NO_MATCH")
        {
            // Consecutive misses are counted per epoch: two NO_MATCH receipts for epoch A give 2,
            // and a miss for epoch B then resets the count to 1. A successful placement resets
            // both fields.
            if (pixelPlacementBootstrapAfterMissEpochId == challenge.EpochId)
            {
                pixelPlacementConsecutiveMisses++;
            }
            else
            {
                pixelPlacementBootstrapAfterMissEpochId = challenge.EpochId;
                pixelPlacementConsecutiveMisses = 1;
            }

            // The miss is reported with a null anchor, and the latency is measured from the
            // operation's occurrence, clamped at 0.
            WritePresentationGeometry(
                PixelPlacementVerificationMode,
                "NO_MATCH",
                challenge.EpochId,
                challenge.InputSequence,
                challenge.OperationSequence,
                null,
                Math.Max(0, MonotonicMs() - challenge.OccurredAtMonotonicMs));
            return;
        }

        // observedTextBounds is optional; when it is absent, pixel discovery falls back to
        // discoveredBounds.
        var observedTextBounds = Bounds(command, "observedTextBounds");
        if (challenge.VerificationMode == PixelPlacementVerificationMode)
        {
            // Reaching this call means the placement result was MATCH, for which mode validation
            // already required parseable placementBounds.
            CompletePixelPlacement(
                challenge,
                target,
                Bounds(command, "placementBounds"),
                command.GetProperty("captureStartedMonotonicMs").GetDouble());
            return;
        }

        if (challenge.VerificationMode == PixelDiscoveryVerificationMode)
        {
            CompletePixelDiscoveryVerification(
                challenge,
                target,
                observedTextBounds ?? Bounds(command, "discoveredBounds"));
            return;
        }

        // The field-bounded recheck is started without awaiting, and its task is not observed
        // here.
        _ = CompleteVisualCapabilityRecheckAsync(challenge, target, localityToken, observedTextBounds);
    }

    /// <summary>
    /// Checks the mode-specific part of a receipt. An optional observedTextBounds must be an object
    /// in GLOBAL_PHYSICAL_PIXELS, parse, and lie within the challenge's search bounds.
    /// Field-bounded receipts need only a capability on the challenge. Pixel placement and
    /// discovery require a challenge without a capability, plus their own bounds in the same
    /// coordinate space and inside the search area.
    /// </summary>
    private static bool ValidVisualReceiptModePayload(
        JsonElement command,
        KeyboardVisualVerificationChallenge challenge)
    {
        bool hasObserved = command.TryGetProperty("observedTextBounds", out var observed);
        if (hasObserved)
        {
            if (observed.ValueKind != JsonValueKind.Object
                || !observed.TryGetProperty("coordinateSpace", out var observedSpace)
                || observedSpace.ValueKind != JsonValueKind.String
                || observedSpace.GetString() != "GLOBAL_PHYSICAL_PIXELS")
            {
                return false;
            }
        }

        // A present but unparseable observedTextBounds fails, which tells it apart from an absent
        // one.
        var observedTextBounds = Bounds(command, "observedTextBounds");
        if (hasObserved && observedTextBounds is null)
        {
            return false;
        }
        if (observedTextBounds is not null
            && !PixelDiscoveryBoundsWithinSearch(observedTextBounds, challenge.VerificationBounds))
        {
            return false;
        }
        if (challenge.VerificationMode == FieldBoundedVerificationMode)
        {
            return challenge.Capability is not null;
        }
        if (challenge.VerificationMode == PixelPlacementVerificationMode)
        {
            string? placementResult = Text(command, "placementResult", 16);
            // A NO_MATCH must carry neither observedTextBounds nor placementBounds, and it is
            // accepted only for INSERT or BACKSPACE operations.
            if (placementResult == "NO_MATCH")
            {
                return challenge.Capability is null
                    && challenge.OperationKind is "INSERT" or "BACKSPACE"
                    && !hasObserved
                    && !command.TryGetProperty("placementBounds", out _);
            }

            // Any placement result other than MATCH or NO_MATCH, including an absent one, is
            // rejected.
            if (placementResult != "MATCH"
                || !command.TryGetProperty("placementBounds", out var placementBounds)
                || placementBounds.ValueKind != JsonValueKind.Object
                || !placementBounds.TryGetProperty("coordinateSpace", out var placementSpace)
                || placementSpace.ValueKind != JsonValueKind.String
                || placementSpace.GetString() != "GLOBAL_PHYSICAL_PIXELS")
            {
                return false;
            }

            var placementBoundsValue = Bounds(command, "placementBounds");
            return challenge.Capability is null
                && challenge.OperationKind is "INSERT" or "BACKSPACE"
                && placementBoundsValue is not null
                && PixelDiscoveryBoundsWithinSearch(placementBoundsValue, challenge.VerificationBounds);
        }

        // Whatever mode is left must be pixel discovery; an unknown mode fails here.
        if (challenge.VerificationMode != PixelDiscoveryVerificationMode
            || challenge.Capability is not null
            || !command.TryGetProperty("discoveredBounds", out var discovered)
            || discovered.ValueKind != JsonValueKind.Object
            || !discovered.TryGetProperty("coordinateSpace", out var discoveredSpace)
            || discoveredSpace.ValueKind != JsonValueKind.String
            || discoveredSpace.GetString() != "GLOBAL_PHYSICAL_PIXELS")
        {
            return false;
        }

        var discoveredBounds = Bounds(command, "discoveredBounds");
        return discoveredBounds is not null
            && PixelDiscoveryBoundsWithinSearch(discoveredBounds, challenge.VerificationBounds);
    }

    /// <summary>
    /// Grounds or confirms typing from a pixel-discovery receipt. Focus, application blocking and
    /// native edit state are checked outside the lock first. Under keyboardEpochGate it then
    /// chooses between the confirmation path, taken when ConfirmKeyboardInput succeeds, and
    /// pixel-tracked grounding. A shadow surface is captured and enqueued under the lock but
    /// finished after the lock is released.
    /// </summary>
    private void CompletePixelDiscoveryVerification(
        KeyboardVisualVerificationChallenge challenge,
        KeyboardEpochTarget target,
        PhysicalBounds? observedTextBounds)
    {
        if (disposed || paused || CurrentKeyboardTarget() != target)
        {
            return;
        }

        string applicationId = ApplicationId(target.ProcessId);
        if (!ApplicationMayGround(blockedApplicationIds, applicationId))
        {
            RejectBlockedApplicationGrounding(challenge.EpochId, applicationId);
            return;
        }

        var nativeState = NativeMethods.NativeEditState(new IntPtr(target.ForegroundHwnd));
        // Unlike the timeout path, a null native state passes here; only a reported password or
        // read-only field invalidates the epoch.
        if (nativeState is { IsPassword: true } or { IsReadOnly: true })
        {
            InvalidateKeyboardEpoch(nativeState.Value.IsPassword ? "protected_field" : "read_only_field");
            return;
        }

        string completionRejection = "VISUAL_EPOCH_MISMATCH";
        KeyboardShadowSurfacePublication? publication = null;
        bool accepted;
        lock (keyboardEpochGate)
        {
            bool pixelOwned = VisualVerificationAttemptOwned(
                challenge.Generation,
                Volatile.Read(in visualVerificationGeneration),
                challenge.EpochId,
                keyboardEpoch.EpochId,
                challenge.OperationSequence,
                keyboardEpoch.OperationSequence,
                keyboardEpoch.Phase,
                keyboardEpoch.SameTarget(target)
                    && CurrentKeyboardTarget() == target,
                keyboardEpoch.AwaitingTypingConfirmation);
            // When ConfirmKeyboardInput accepts the target, the epoch is confirmed rather than
            // grounded. Returning inside the lock releases it, and no shadow surface is published
            // on this path.
            if (pixelOwned && keyboardEpoch.ConfirmKeyboardInput(target))
            {
                RememberVisualPlacement(challenge, target, observedTextBounds, "PIXEL_TRACKED_TYPING");
                // The popup is moved only if no newer operation has arrived since the challenge
                // was issued.
                if (challenge.OperationSequence == keyboardEpoch.OperationSequence)
                {
                    RepositionToRememberedVisualPlacement(challenge, "PIXEL_TRACKED_TYPING");
                }
                HostProtocol.Write("keyboard_grounding", new
                {
                    epochId = keyboardEpoch.EpochId,
                    disposition = "CONFIRMED",
                    source = "PIXEL_TRACKED_TYPING",
                    publicationStarted = true
                });
                return;
            }

            // If the attempt is not owned, the && short-circuits, TryGroundPixelTrackedTyping
            // never runs, and completionRejection keeps its initial VISUAL_EPOCH_MISMATCH.
            accepted = pixelOwned
                && keyboardEpoch.TryGroundPixelTrackedTyping(
                    applicationId,
                    true,
                    "ORDINARY",
                    true,
                    MonotonicMs(),
                    out completionRejection);
            if (accepted)
            {
                RememberVisualPlacement(challenge, target, observedTextBounds, "PIXEL_TYPING_EDGE");
                publication = CaptureKeyboardShadowSurfaceLocked(
                    null,
                    "PIXEL_TRACKED_TYPING",
                    applicationId,
                    $"hwnd-{target.ForegroundHwnd:X}");
                // A null capture is allowed; acceptance then goes ahead without enqueuing a
                // publication.
                if (publication is not null)
                {
                    EnqueueKeyboardShadowSurfaceLocked(publication);
                }
            }
        }

        if (!accepted)
        {
            // EPOCH_NOT_PROVISIONAL ends quietly, leaving the projection alone and publishing
            // nothing. Every other rejection clears the projection and is reported.
            if (completionRejection != "EPOCH_NOT_PROVISIONAL")
            {
                ClearPostAcceptanceVisualProjection(challenge.EpochId, challenge.OperationSequence);
                PublishVisualVerificationRejection(completionRejection);
            }
            return;
        }

        // Finished outside keyboardEpochGate, after the locked section has enqueued it.
        FinishKeyboardShadowSurfacePublication(publication);
        HostProtocol.Write("keyboard_grounding", new
        {
            epochId = keyboardEpoch.EpochId,
            disposition = "GROUNDED",
            source = "PIXEL_TRACKED_TYPING",
            focusedProbeCount,
            publicationStarted = true,
            isCurrent = true,
            elapsedMs = Math.Max(0, MonotonicMs() - keyboardEpoch.StartedAtMonotonicMs)
        });
    }

    /// <summary>
    /// Applies a matched pixel placement. The challenge may first be rebased onto newer operation
    /// evidence. The placement is then remembered, the miss counters reset, and the popup moved
    /// when presentation allows it. The outcome is reported, and a newer operation after capture
    /// starts another tracking round.
    /// </summary>
    private void CompletePixelPlacement(
        KeyboardVisualVerificationChallenge challenge,
        KeyboardEpochTarget target,
        PhysicalBounds placementBounds,
        double captureStartedMonotonicMs)
    {
        if (disposed || paused || CurrentKeyboardTarget() != target)
        {
            return;
        }

        var operationEvidence = latestVisualPlacementOperation;
        // Evidence is adopted only for the same epoch, target and operation kind, when it is at
        // least as new by input sequence and happened no later than capture start, so the captured
        // pixels already reflect it. With challenge input 7, evidence input 9 at 1200 ms and
        // capture at 1250 ms, the challenge becomes input 9; evidence at 1300 ms is not adopted.
        if (operationEvidence is not null
            && operationEvidence.EpochId == challenge.EpochId
            && operationEvidence.Target == target
            && operationEvidence.Kind == challenge.OperationKind
            && (operationEvidence.InputSequence >= challenge.InputSequence
                && operationEvidence.OccurredAtMonotonicMs <= captureStartedMonotonicMs))
        {
            // The with-expression copies the record with the evidence's sequences, kind and time;
            // the original challenge object is left unchanged.
            challenge = challenge with
            {
                OperationSequence = operationEvidence.OperationSequence,
                InputSequence = operationEvidence.InputSequence,
                OperationKind = operationEvidence.Kind,
                OccurredAtMonotonicMs = operationEvidence.OccurredAtMonotonicMs
            };
        }

        RememberVisualPlacement(challenge, target, placementBounds, "PIXEL_PLACEMENT_EDGE");
        pixelPlacementBootstrapAfterMissEpochId = null;
        pixelPlacementConsecutiveMisses = 0;
        // The anchor comes from visualPlacementGeometry as it stands after
        // RememberVisualPlacement, not from placementBounds directly; without stored geometry
        // nothing is moved or reported.
        var bounds = visualPlacementGeometry?.Bounds;
        if (bounds is null)
        {
            return;
        }

        // The overlay is repositioned only when caret popup presentation is active, the overlay is
        // visible, no successor lane is in use, and caret presentation owns this epoch; otherwise
        // the result is RETAINED.
        bool moved = CaretPopupPresentationActive
            && overlay.IsVisible
            && successorLane is null
            && !overlay.IsSuccessorLaneActive
            && KeyboardCaretPresentationOwnsEpoch(challenge.EpochId)
            && overlay.RepositionVisible(bounds, null, null, current);
        var nativeBounds = overlay.NativeBoundsForDiagnostic();
        // Reports MOVED or RETAINED with the anchor, the overlay's native frame when available,
        // the rounded-up area of the search bounds (800 by 600 gives 480000), and latency from the
        // operation time, clamped at 0.
        HostProtocol.Write("presentation_geometry", new
        {
            source = "PIXEL_PLACEMENT_EDGE",
            result = moved ? "MOVED" : "RETAINED",
            epochId = challenge.EpochId,
            inputSequence = challenge.InputSequence,
            operationSequence = challenge.OperationSequence,
            anchorX = bounds.X,
            anchorY = bounds.Y,
            anchorWidth = bounds.Width,
            anchorHeight = bounds.Height,
            nativeX = nativeBounds?.X,
            nativeY = nativeBounds?.Y,
            nativeWidth = nativeBounds?.Width,
            nativeHeight = nativeBounds?.Height,
            verificationRegionPixels = Math.Ceiling(
                challenge.VerificationBounds.Width * challenge.VerificationBounds.Height),
            anchorFrame = new
            {
                x = bounds.X,
                y = bounds.Y,
                width = bounds.Width,
                height = bounds.Height
            },
            finalPopupFrame = nativeBounds is null
                ? null
                : new
                {
                    x = nativeBounds.X,
                    y = nativeBounds.Y,
                    width = nativeBounds.Width,
                    height = nativeBounds.Height
                },
            latencyMs = Math.Max(0, MonotonicMs() - challenge.OccurredAtMonotonicMs)
        });

        // After a rebase the input sequences are equal, so this holds only for evidence that was
        // not adopted, such as input 9 recorded at 1300 ms after a 1250 ms capture. A new tracking
        // request then covers that later operation.
        if (operationEvidence is not null
            && operationEvidence.EpochId == challenge.EpochId
            && operationEvidence.Target == target
            && operationEvidence.InputSequence > challenge.InputSequence
            && operationEvidence.Kind == challenge.OperationKind)
        {
            var followUpCandidate = CaptureCaretGeometryRequest();
            if (followUpCandidate is not null)
            {
                TryStartPixelPlacementTracking(followUpCandidate);
            }
        }
    }

    /// <summary>
    /// Remembers MSAA caret bounds as an exact caret placement, but only when the rectangle passes
    /// UiaSnapshotReader's caret-size test. The source falls back to MSAA_CARET when the capability
    /// names none.
    /// </summary>
    private void RememberCapabilityCaretPlacement(
        KeyboardVisualVerificationChallenge challenge,
        KeyboardEpochTarget target,
        MsaaWritingCapability capability)
    {
        var bounds = capability.CaretBounds;
        if (bounds is null
            || !UiaSnapshotReader.CaretLikeTextRangeBounds(bounds.Width, bounds.Height))
        {
            return;
        }

        RememberVisualPlacement(
            challenge,
            target,
            bounds,
            capability.CaretSource ?? "MSAA_CARET",
            exactCaret: true);
    }

    /// <summary>
    /// Moves the popup to the remembered placement when that placement belongs to the challenge's
    /// epoch and target, under the same presentation conditions as pixel placement. Whenever the
    /// geometry matches, it reports the outcome using the geometry's own input and operation
    /// sequences.
    /// </summary>
    private void RepositionToRememberedVisualPlacement(
        KeyboardVisualVerificationChallenge challenge,
        string source)
    {
        var geometry = visualPlacementGeometry;
        if (geometry is null
            || geometry.EpochId != challenge.EpochId
            || geometry.Target != challenge.Target)
        {
            return;
        }

        bool moved = CaretPopupPresentationActive
            && overlay.IsVisible
            && successorLane is null
            && !overlay.IsSuccessorLaneActive
            && KeyboardCaretPresentationOwnsEpoch(challenge.EpochId)
            && overlay.RepositionVisible(geometry.Bounds, null, null, current);
        WritePresentationGeometry(
            source,
            moved ? "MOVED" : "RETAINED",
            challenge.EpochId,
            geometry.InputSequence,
            geometry.OperationSequence,
            geometry.Bounds,
            Math.Max(0, MonotonicMs() - challenge.OccurredAtMonotonicMs));
    }

    /// <summary>
    /// Writes a presentation_geometry message. A null anchor yields null anchor fields, and the
    /// native fields are null when the overlay reports no bounds.
    /// </summary>
    private void WritePresentationGeometry(
        string source,
        string result,
        string epochId,
        long input,
        long operation,
        PhysicalBounds? anchor,
        double latencyMs)
    {
        var nativeBounds = overlay.NativeBoundsForDiagnostic();
        HostProtocol.Write("presentation_geometry", new
        {
            source,
            result,
            epochId,
            inputSequence = input,
            operationSequence = operation,
            anchorX = anchor?.X,
            anchorY = anchor?.Y,
            anchorWidth = anchor?.Width,
            anchorHeight = anchor?.Height,
            nativeX = nativeBounds?.X,
            nativeY = nativeBounds?.Y,
            nativeWidth = nativeBounds?.Width,
            nativeHeight = nativeBounds?.Height,
            latencyMs
        });
    }
}
