/*
 * Handles three jobs. First, tearing down keyboard-epoch state when a native object focus change
 * takes over the current epoch. Second, inserting an accepted suggestion through a clipboard lease
 * or Unicode typing and then checking the result. Third, resolving remember and automatic-boundary
 * requests from focused UI Automation reads. Insertion starts in BeginClipboardInsertion, which
 * holds clipboardMutationGate, makes its final ownership check and sends input in one dispatcher
 * step at Send priority, then calls VerifyInsertion. VerifyInsertion polls focused reads and ends
 * in CompleteInsertionReceipt. Every exit path emits one receipt or protocol message, and all
 * background reads are bounded by timeouts, with late reads handed to QuarantineFocusedUiaRead.
 */
using System.Windows.Threading;
namespace Galdeto.IntelliSense.Host;

internal sealed partial class UniversalWritingCoordinator : IDisposable
{
    /// <summary>
    /// Acts only if the transition is still the pending one. It invalidates the epoch only when the
    /// transition owns it, and in that case ends the writing session, drops corrections, reversal
    /// and prepared state, and reports the epoch as awaiting a reground.
    /// </summary>
    private void HandleNativeObjectFocus(NativeObjectFocusTransition transition)
    {
        if (disposed || paused) return;
        string? invalidatedEpoch = null;
        lock (nativeObjectFocusGate)
        {
            // A different or already-consumed transition means this call is outdated, so it
            // changes nothing.
            if (pendingNativeObjectFocusTransition != transition)
            {
                return;
            }
            // keyboardEpochGate is taken while nativeObjectFocusGate is held, so the pending check
            // and the epoch invalidation happen as one step.
            lock (keyboardEpochGate)
            {
                if (NativeObjectFocusTransitionOwnsEpoch(
                        transition,
                        keyboardEpoch.EpochId,
                        keyboardEpoch.Phase))
                {
                    invalidatedEpoch = keyboardEpoch.EpochId;
                    // Both generations are bumped, so a value captured before this point no longer
                    // equals the current one.
                    Interlocked.Increment(ref groundingGeneration);
                    Interlocked.Increment(ref visualVerificationGeneration);
                    activeVisualVerification = null;
                    keyboardEpoch.Invalidate("native_object_focus_change");
                    keyboardFieldEvidence = null;
                    keyboardEpochInputTimeKnown = false;
                }
            }
            // Cleared whether or not the epoch was invalidated, so the same transition cannot be
            // handled a second time.
            pendingNativeObjectFocusTransition = null;
        }
        // With no invalidated epoch, there is no session or preview state to tear down.
        if (invalidatedEpoch == null)
        {
            return;
        }
        lock (writingSessionGate)
        {
            EndWritingSession();
        }
        // Bumping inputSequence makes AutomaticBoundaryInputOwned fail for any boundary apply that
        // captured the earlier value.
        inputSequence++;
        CancelCorrectionFeedback(); ClearCaretShellTabHold(); successorReplay.CancelTerminalGuard();
        InvalidateReversal("native_object_focus_change", restorePreview: true);
        ClearPrepared();
        // The reported epochId is the one just invalidated, not a new one.
        HostProtocol.Write("keyboard_epoch", new
        {
            phase = "AWAITING_REGROUND",
            epochId = invalidatedEpoch,
            reason = "native_object_focus_change",
            focusedProbeCount,
            effectiveWriting = false
        });
        // Focused UIA invalidation is requested only while focused UIA reads are enabled.
        Invalidate("native_object_focus_change", invalidateFocusedUia: !disableFocusedUia);
    }

    /// <summary>
    /// Polls up to 10 times, waiting 20 ms and then reading the focused element with a 500 ms bound
    /// each time, so the worst case is about 10 × 520 ms. It returns as soon as the focus is lost,
    /// the read times out, the verifier circuit opens or an exact readback match is found. Only the
    /// last comparable read decides between "transformed" and "attempted_unverified".
    /// </summary>
    private async Task VerifyInsertion(PreparedSuggestion candidate, PreparedCandidate selected, string? acceptedFieldId,
        nint acceptedForeground, nint acceptedFocus, string acceptedText, int acceptedCaret, ClipboardLease? lease,
        string? editMechanism = null)
    {
        // Direct terminal suffixes can land while the target application processes a just-sent punctuation key.
        // Keep validation bounded, but poll past that short processing interval instead of declaring a false failure.
        if (!InsertionVerifierMayReadFocusedUia(disableFocusedUia))
        {
            // Without focused reads the result cannot be compared. The lease is still restored
            // inside CompleteInsertionReceipt.
            await CompleteInsertionReceipt(candidate, selected, "attempted_unverified", lease,
                editMechanism: editMechanism).ConfigureAwait(false);
            return;
        }
        var mismatchedTransformation = false;
        for (var attempt = 0; attempt < 10; attempt++)
        {
            // The circuit is checked before the delay and again after the focus check, because it
            // can open while this method waits.
            if (verifierCircuitOpen)
            {
                await CompleteInsertionReceipt(candidate, selected, "attempted_unverified", lease,
                    editMechanism: editMechanism).ConfigureAwait(false);
                return;
            }
            await Task.Delay(20).ConfigureAwait(false);
            var foreground = NativeMethods.GetForegroundWindow();
            // A change in either the foreground window or its focused child counts as focus loss,
            // and a follow-up read is queued with reason post_focus_lost.
            if (foreground != acceptedForeground || NativeMethods.ForegroundFocus(foreground) != acceptedFocus)
            {
                await CompleteInsertionReceipt(candidate, selected, "focus_lost", lease, readReason: "post_focus_lost", editMechanism: editMechanism).ConfigureAwait(false);
                return;
            }
            if (verifierCircuitOpen)
            {
                await CompleteInsertionReceipt(candidate, selected, "attempted_unverified", lease,
                    editMechanism: editMechanism).ConfigureAwait(false);
                return;
            }
            var readTask = uiaWorker.ReadFocused();
            // On timeout the receipt is sent first, and then the still-running read is handed to
            // quarantine.
            if (await Task.WhenAny(readTask, Task.Delay(500)).ConfigureAwait(false) != readTask)
            {
                await CompleteInsertionReceipt(candidate, selected, "attempted_unverified", lease,
                    editMechanism: editMechanism).ConfigureAwait(false);
                QuarantineFocusedUiaRead(readTask);
                return;
            }
            var read = await readTask.ConfigureAwait(false);
            // A successful input dispatch does not require an element read. Native/non-UIA targets can
            // still accept sent characters while yielding no comparable focused snapshot.
            if (read == null)
            {
                // Resetting the flag means a null final read cannot leave a stale mismatch that
                // would report "transformed".
                mismatchedTransformation = false;
                continue;
            }
            // Field identity is compared only for FOCUSED_UIA suggestions that recorded an
            // accepted field id.
            if (acceptedFieldId != null && candidate.ProviderKind == "FOCUSED_UIA" && read.FieldId != acceptedFieldId)
            {
                await CompleteInsertionReceipt(candidate, selected, "focus_lost", lease, readReason: "post_focus_lost", editMechanism: editMechanism).ConfigureAwait(false);
                return;
            }
            // Computed before the exact check and overwritten on every comparable read. If no
            // attempt matches, the value from the last read picks the final status.
            mismatchedTransformation = TerminalMismatchReadbackComparable(
                read.FullWriting, read.Text, read.Caret, acceptedText, acceptedCaret);
            if (ExactInsertionReadbackMatches(
                    read.FullWriting, read.Text, read.Caret, selected, acceptedText))
            {
                // A post revision is attached only for FOCUSED_UIA suggestions, and the caret
                // comes from the matching read.
                await CompleteInsertionReceipt(
                    candidate, selected, "inserted", lease,
                    candidate.ProviderKind == "FOCUSED_UIA" ? writingRevision : null, read.Caret,
                    "post_inserted", editMechanism).ConfigureAwait(false);
                return;
            }
        }
        // Reached after all 10 attempts ended without a match, a focus loss or a timeout.
        await CompleteInsertionReceipt(candidate, selected, mismatchedTransformation ? "transformed" : "attempted_unverified", lease, readReason: "post_mismatch", editMechanism: editMechanism).ConfigureAwait(false);
    }

    /// <summary>
    /// Restores the lease before emitting the receipt. When no mechanism is given, the edit
    /// mechanism defaults to "clipboard" if a lease existed. A readReason schedules QueueRead on
    /// the dispatcher at Send priority.
    /// </summary>
    private async Task CompleteInsertionReceipt(
        PreparedSuggestion candidate,
        PreparedCandidate selected,
        string status,
        ClipboardLease? lease,
        long? postRevision = null,
        int? postCaret = null,
        string? readReason = null,
        string? editMechanism = null)
    {
        if (lease != null)
        {
            await RestoreClipboardLeaseAsync(lease, "galdeto-intellisense-clipboard-restore-sta")
                .ConfigureAwait(false);
            // The shared field is cleared only if it still refers to this lease, so a lease
            // installed later stays in place.
            if (ReferenceEquals(clipboardLease, lease))
            {
                clipboardLease = null;
            }
        }
        Receipt(candidate, status, postRevision, postCaret, selected.LiteralId,
            editMechanism: editMechanism ?? (lease != null ? "clipboard" : null));
        if (readReason != null)
        {
            _ = dispatcher.BeginInvoke(DispatcherPriority.Send, () => QueueRead(readReason));
        }
    }

    /// <summary>
    /// True only for a collapsed selection on a MEMORY word completion whose append-only candidate
    /// replaces exactly the typed prefix ending at the caret with prefix + suffix. The suffix must
    /// also be non-empty. Example: prefix "hel", suffix "lo" and exact replacement "hello" make it
    /// true, so only "lo" is sent.
    /// </summary>
    internal static bool MemoryClipboardUsesSuffix(
        PreparedSuggestion suggestion,
        PreparedCandidate candidate)
        => suggestion.ExpectedSelectionStart == suggestion.ExpectedSelectionEnd
           && suggestion.IsWordCompletion
           && suggestion.TypingPresentation == "MEMORY"
           && candidate.AppendOnlySafe
           && candidate.ReplacementEnd == suggestion.ExpectedCaret
           && candidate.ExpectedReplacedText == candidate.ExpectedPrefix
           && candidate.ExactReplacement == candidate.ExpectedPrefix + candidate.RemainingSuffix
           && candidate.RemainingSuffix.Length > 0;

    /// <summary>
    /// Checks ownership before and after waiting for clipboardMutationGate, then takes a lease on
    /// an STA thread or chooses Unicode typing. It rechecks ownership and sends input in one
    /// Send-priority dispatcher step. Keyboard commits stop after the send; other insertions go on
    /// to VerifyInsertion while still holding the gate. Every failure releases the post-accept
    /// fence, emits one receipt and cancels any armed successor passage.
    /// </summary>
    private async Task BeginClipboardInsertion(PreparedSuggestion candidate, PreparedCandidate selected,
        string? acceptedFieldId, nint acceptedForeground, nint acceptedFocus, string acceptedText, int acceptedCaret, long acceptedInputSequence,
        long acceptedLifecycleGeneration, long postAcceptFenceToken,
        SuccessorPassageSession? armedPassage = null,
        KeyboardClipboardCommit? keyboardCommit = null)
    {
        // Computed once. It decides both the clipboard content and, for keyboard commits, whether
        // ownership can hold at all.
        var suffixOnly = MemoryClipboardUsesSuffix(candidate, selected);
        var rootTargetMatches = ClipboardTargetMatches(acceptedForeground, acceptedFocus);
        // The receipt is "stale" when the window target still matches but the sequence or
        // lifecycle moved, and "focus_lost" when the target itself changed.
        if (!AsyncInsertionOwned(
                Volatile.Read(ref disposed) || stopping,
                Volatile.Read(ref paused),
                acceptedInputSequence,
                Volatile.Read(ref insertionInputGeneration),
                acceptedLifecycleGeneration,
                Volatile.Read(ref lifecycleGeneration),
                rootTargetMatches))
        {
            ReleaseFocusedUiaPostAcceptFence(postAcceptFenceToken);
            Receipt(candidate, rootTargetMatches ? "stale" : "focus_lost",
                reason: rootTargetMatches
                    ? "clipboard_lifecycle_changed"
                    : "clipboard_target_changed",
                compactionId: selected.LiteralId,
                editMechanism: "clipboard");
            CancelArmedSuccessorPassage(armedPassage, "root_insertion_stale");
            return;
        }
        // The gate serializes clipboard use across insertions and is held through verification
        // until the finally block.
        await clipboardMutationGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Rechecked because input, the lifecycle or focus may have changed while waiting for
            // the gate.
            rootTargetMatches = ClipboardTargetMatches(acceptedForeground, acceptedFocus);
            if (!AsyncInsertionOwned(
                    Volatile.Read(ref disposed) || stopping,
                    Volatile.Read(ref paused),
                    acceptedInputSequence,
                    Volatile.Read(ref insertionInputGeneration),
                    acceptedLifecycleGeneration,
                    Volatile.Read(ref lifecycleGeneration),
                    rootTargetMatches))
            {
                ReleaseFocusedUiaPostAcceptFence(postAcceptFenceToken);
                Receipt(candidate, rootTargetMatches ? "stale" : "focus_lost",
                    reason: rootTargetMatches
                        ? "clipboard_lifecycle_changed"
                        : "clipboard_target_changed",
                    compactionId: selected.LiteralId,
                    editMechanism: "clipboard");
                CancelArmedSuccessorPassage(armedPassage, "root_insertion_stale_after_wait");
                return;
            }
            // The clipboard holds the suffix only when suffixOnly is set, and the full exact
            // replacement otherwise.
            var leaseOperation = StaOperation.Run(() =>
                ClipboardLease.TryBegin(suffixOnly
                    ? selected.RemainingSuffix
                    : selected.ExactReplacement),
                "galdeto-intellisense-clipboard-sta");
            // On timeout the failure is reported first, but the method still waits for the late
            // operation so that any lease it produces is restored. The gate stays held during that
            // wait.
            if (await Task.WhenAny(leaseOperation, Task.Delay(PixelDiscoveryChallengeLifetimeMs))
                    .ConfigureAwait(false) != leaseOperation)
            {
                ReleaseFocusedUiaPostAcceptFence(postAcceptFenceToken);
                Receipt(candidate, "failed", compactionId: selected.LiteralId,
                    reason: "clipboard_lease_timeout", editMechanism: "clipboard");
                CancelArmedSuccessorPassage(armedPassage, "root_clipboard_timeout");
                ClipboardLease? lateLease;
                // A throwing lease operation is treated the same as a late null result.
                try { lateLease = await leaseOperation.ConfigureAwait(false); }
                catch { lateLease = null; }
                if (lateLease != null)
                {
                    await RestoreClipboardLeaseAsync(lateLease, "galdeto-intellisense-clipboard-late-restore-sta")
                        .ConfigureAwait(false);
                }
                return;
            }
            ClipboardLease? lease;
            try { lease = await leaseOperation.ConfigureAwait(false); }
            catch { lease = null; }
            // Typing is the fallback only when no lease was obtained, the candidate supports it,
            // and the suggestion is FOCUSED_UIA or a keyboard commit.
            var typeFallback = lease == null
                && ClipboardTypingFallback.Supports(candidate, selected)
                && (candidate.ProviderKind == "FOCUSED_UIA" || keyboardCommit != null);
            if (lease == null && !typeFallback)
            {
                ReleaseFocusedUiaPostAcceptFence(postAcceptFenceToken);
                Receipt(candidate, "failed", compactionId: selected.LiteralId, reason: "clipboard_lease_unavailable", editMechanism: "clipboard");
                CancelArmedSuccessorPassage(armedPassage, "root_clipboard_unavailable");
                return;
            }
            UiaSnapshot? fallbackSnapshot = null;
            // A fresh snapshot is taken only for FOCUSED_UIA fallbacks, where FieldMatches uses
            // it. On timeout or exception it stays null.
            if (typeFallback && candidate.ProviderKind == "FOCUSED_UIA"
                && !disableFocusedUia && !verifierCircuitOpen)
            {
                var readTask = uiaWorker.ReadFocused();
                if (await Task.WhenAny(readTask, Task.Delay(500)).ConfigureAwait(false) == readTask)
                {
                    try { fallbackSnapshot = await readTask.ConfigureAwait(false); }
                    catch { fallbackSnapshot = null; }
                }
                else
                {
                    QuarantineFocusedUiaRead(readTask);
                }
            }
            // Reported in every later receipt, so typed fallbacks show as "unicode" even though
            // the receipt reasons say clipboard.
            var editMechanism = typeFallback ? "unicode" : "clipboard";
            bool preparedMatches;
            bool insertionOwned;
            bool pasteSent;
            try
            {
                (preparedMatches, insertionOwned, pasteSent) = await dispatcher.InvokeAsync(() =>
                {
                    var targetMatches = ClipboardTargetMatches(acceptedForeground, acceptedFocus);
                    var owned = AsyncInsertionOwned(
                        disposed || stopping,
                        paused,
                        acceptedInputSequence,
                        Volatile.Read(ref insertionInputGeneration),
                        acceptedLifecycleGeneration,
                        Volatile.Read(ref lifecycleGeneration),
                        targetMatches);
                    // Plain suffix typing is exact for the validated focused text. Whole-word remote clones
                    // keep the stricter UIA snapshot-identity check to avoid deleting unprojected edits.
                    if (owned && typeFallback)
                    {
                        // Fallback typing is not sent while a command modifier is held. Keyboard
                        // commits skip FieldMatches because they are checked against the epoch
                        // just below.
                        owned = !NativeMethods.CommandModifierDown()
                            && (keyboardCommit != null || ClipboardTypingFallback.FieldMatches(
                                fallbackSnapshot, candidate, selected, acceptedFieldId, acceptedText,
                                acceptedForeground.ToInt64(), acceptedFocus.ToInt64()));
                    }
                    if (owned && keyboardCommit != null)
                    {
                        lock (keyboardEpochGate)
                        {
                            // Recheck ownership at the synchronous dispatch boundary. Paste and suffix replay
                            // share this suffix projection; any pointer/stale/prefix drift aborts before input.
                            owned = suffixOnly
                                && keyboardEpoch.SameTarget(keyboardCommit.Target)
                                && keyboardEpoch.Tail == acceptedText
                                && keyboardEpoch.ActionOwnershipRejectionReason(
                                    candidate, selected, keyboardCommit.Target, false) == null
                                && keyboardEpoch.ProjectReplacement(selected, "") == keyboardCommit.Projection;
                        }
                    }
                    // Returning targetMatches as the second item lets the caller tell a changed
                    // target from a changed lifecycle.
                    if (!owned) return (false, targetMatches, false);
                    // Direct strict suffixes may use the dispatcher-owned Unicode path without a paste
                    // lease. Keep the old pasted-marker cleanup path only when that lease exists.
                    var ok = ClipboardTypingFallback.Dispatch(
                        lease != null, owned, candidate, selected,
                        NativeMethods.SendReplacementUnicode,
                        NativeMethods.SendReplacementPaste);
                    // The lease is published to the shared field only after a successful send.
                    // CompleteInsertionReceipt clears it later.
                    if (ok && lease != null)
                    {
                        clipboardLease = lease;
                    }
                    // The keyboard attempt is recorded in the same dispatcher step as the send,
                    // timestamped with the current monotonic time.
                    if (ok && keyboardCommit != null)
                    {
                        CompleteKeyboardSuffixAttempt(
                            candidate, selected, keyboardCommit.Projection, keyboardCommit.Target,
                            keyboardCommit.Successor, keyboardCommit.StartedAt, MonotonicMs(),
                            groundSource: keyboardEpoch.GroundSource, editMechanism: editMechanism);
                    }
                    // An armed passage whose root confirmation fails is cancelled and its
                    // unactivated remainder is finished.
                    if (ok && armedPassage != null)
                    {
                        if (!ConfirmSuccessorPassageRootInsertion(armedPassage))
                        {
                            CancelSuccessorPassage(armedPassage, "root_confirmation_failed");
                            FinishUnactivatedSuccessorPassage(selected);
                        }
                    }
                    else if (ok && selected.SuccessorPassage != null)
                    {
                        // Bounded passages are deferred until their root becomes exact. Older/root-only
                        // paths and explicit clipboard fallbacks are never eligible for that session.
                        FinishUnactivatedSuccessorPassage(selected);
                    }
                    // The second item is true even when the send failed, so a failed send maps to
                    // "failed" or "attempted_unverified" rather than to focus loss.
                    return (true, true, ok);
                }, DispatcherPriority.Send);
            }
            catch
            {
                (preparedMatches, insertionOwned, pasteSent) = (false, false, false);
            }
            // Mapping of the results to receipts: not matched and not owned gives focus_lost /
            // clipboard_target_changed. Not matched but owned gives stale, with a reason that
            // depends on typeFallback. A failed send gives attempted_unverified for typing and
            // failed for paste.
            if (!preparedMatches || !pasteSent)
            {
                if (lease != null)
                {
                    await RestoreClipboardLeaseAsync(
                        lease,
                        "galdeto-intellisense-clipboard-failed-restore-sta").ConfigureAwait(false);
                }
                ReleaseFocusedUiaPostAcceptFence(postAcceptFenceToken);
                Receipt(candidate, !preparedMatches && !insertionOwned ? "focus_lost" : !preparedMatches ? "stale" : typeFallback ? "attempted_unverified" : "failed",
                    compactionId: selected.LiteralId,
                    reason: !preparedMatches && !insertionOwned ? "clipboard_target_changed" : !preparedMatches ? typeFallback ? "clipboard_fallback_target_unverified" : "clipboard_lifecycle_changed" : typeFallback ? "clipboard_fallback_send_incomplete" : "clipboard_paste_failed",
                    editMechanism: editMechanism);
                CancelArmedSuccessorPassage(armedPassage, "root_paste_failed");
                return;
            }
            // Keyboard commits were already completed inside the dispatcher step, so they skip
            // VerifyInsertion and only restore the pasted lease.
            if (keyboardCommit != null)
            {
                if (lease != null)
                {
                    await RestorePastedClipboardLeaseAsync(lease).ConfigureAwait(false);
                }
                return;
            }
            // Verification also restores the lease through CompleteInsertionReceipt.
            await VerifyInsertion(candidate, selected, acceptedFieldId, acceptedForeground, acceptedFocus, acceptedText, acceptedCaret, lease, editMechanism).ConfigureAwait(false);
        }
        finally
        {
            // Runs on every path, including exceptions and early returns inside the try.
            clipboardMutationGate.Release();
        }
    }

    /// <summary>
    /// A null passage does nothing. Cancellation is posted to the dispatcher and applies only if
    /// this passage is still the current one, so a newer passage is left alone.
    /// </summary>
    private void CancelArmedSuccessorPassage(SuccessorPassageSession? passage, string reason)
    {
        if (passage == null)
        {
            return;
        }
        _ = dispatcher.BeginInvoke(DispatcherPriority.Send, () =>
        {
            if (ReferenceEquals(successorPassage, passage))
            {
                CancelSuccessorPassage(passage, reason);
            }
        });
    }

    /// <summary>
    /// The focus is looked up under the accepted foreground handle, so the focus check means
    /// something only when the first comparison holds.
    /// </summary>
    private static bool ClipboardTargetMatches(nint acceptedForeground, nint acceptedFocus)
        => NativeMethods.GetForegroundWindow() == acceptedForeground
           && NativeMethods.ForegroundFocus(acceptedForeground) == acceptedFocus;

    /// <summary>
    /// Every path writes one message keyed by requestId: either remember_unavailable with a reason
    /// or remember_candidate. Foreground and focus are captured before a read bounded at 400 ms and
    /// rechecked after it, so the snapshot belongs to the same target.
    /// </summary>
    private async Task ResolveRememberCandidate(string requestId)
    {
        if (paused)
        {
            HostProtocol.Write("remember_unavailable", new { id = requestId, reason = "paused" });
            return;
        }
        if (verifierCircuitOpen)
        {
            HostProtocol.Write("remember_unavailable", new { id = requestId, reason = "verifier_unavailable" });
            return;
        }
        var foreground = NativeMethods.GetForegroundWindow();
        var focus = NativeMethods.ForegroundFocus(foreground);
        var readTask = uiaWorker.ReadFocused(blockedApplicationIds);
        if (await Task.WhenAny(readTask, Task.Delay(400)).ConfigureAwait(false) != readTask)
        {
            HostProtocol.Write("remember_unavailable", new { id = requestId, reason = "verifier_timeout" });
            QuarantineFocusedUiaRead(readTask);
            return;
        }
        var snapshot = await readTask.ConfigureAwait(false);
        // Snapshots without ExplicitResolution are rejected here as well as in the resolver.
        if (snapshot == null || !snapshot.ExplicitResolution
            || NativeMethods.GetForegroundWindow() != foreground
            || NativeMethods.ForegroundFocus(foreground) != focus)
        {
            HostProtocol.Write("remember_unavailable", new { id = requestId, reason = "ineligible_or_focus_changed" });
            return;
        }
        // Null means the selection or token at the caret failed the bounds checks in
        // ResolveSelectedOrCurrentToken.
        var resolved = ResolveSelectedOrCurrentToken(snapshot);
        if (resolved == null)
        {
            HostProtocol.Write("remember_unavailable", new { id = requestId, reason = "no_bounded_candidate" });
            return;
        }
        HostProtocol.Write("remember_candidate", new
        {
            id = requestId,
            applicationId = snapshot.ApplicationId,
            resourceId = snapshot.ResourceId,
            fieldId = snapshot.FieldId,
            fieldPurpose = snapshot.FieldPurpose,
            fieldMode = snapshot.FieldMode,
            languageHint = snapshot.LanguageHint,
            text = resolved.Value.Text,
            start = resolved.Value.Start,
            end = resolved.Value.End
        });
    }

    /// <summary>
    /// Returns null unless the snapshot allows explicit resolution.
    /// </summary>
    internal static (string Text, int Start, int End)? ResolveSelectedOrCurrentToken(UiaSnapshot snapshot)
        => snapshot.ExplicitResolution
            ? ResolveSelectedOrCurrentToken(snapshot.Text, snapshot.SelectionStart, snapshot.SelectionEnd)
            : null;

    /// <summary>
    /// A non-empty selection is used as it is. A collapsed caret expands both ways over token
    /// characters. Example: text "go to foo_bar now" with the caret at 8 walks start back to 6 and
    /// end forward to 13, giving ("foo_bar", 6, 13).
    /// </summary>
    internal static (string Text, int Start, int End)? ResolveSelectedOrCurrentToken(
        string text, int selectionStart, int selectionEnd)
    {
        // Text longer than 16000 characters, or a selection that is negative, reversed or past the
        // end, yields null.
        if (text.Length > 16000 || selectionStart < 0 || selectionEnd < selectionStart || selectionEnd > text.Length)
        {
            return null;
        }
        var start = selectionStart;
        var end = selectionEnd;
        if (start == end)
        {
            while (start > 0 && RememberTokenCharacter(text[start - 1])) start--;
            while (end < text.Length && RememberTokenCharacter(text[end])) end++;
        }
        var length = end - start;
        // A caret with no token characters on either side gives length 0 and returns null, as does
        // any span over 1000 characters.
        if (length is < 1 or > 1000) return null;
        var value = text[start..end];
        // Whitespace-only spans and spans containing control characters, such as a selected line
        // break, are rejected.
        return string.IsNullOrWhiteSpace(value) || value.Any(char.IsControl) ? null : (value, start, end);
    }

    /// <summary>
    /// Letters and digits plus the listed punctuation make up a token, so addresses, paths and
    /// identifiers expand as one unit.
    /// </summary>
    private static bool RememberTokenCharacter(char value)
        => char.IsLetterOrDigit(value) || value is '#' or '-' or '.' or '/' or ':' or '@' or '\\' or '_';

    /// <summary>
    /// Builds one correction transaction for each boundary alternative from the pre-boundary text
    /// and caret, keeping only those that prepare. It then polls up to 10 times with 12 ms delays
    /// and bounded reads. While the text and caret are unchanged, it keeps waiting. Once they
    /// change, the new state must equal one alternative's expected post-boundary state; otherwise
    /// the result is reported as transformed.
    /// </summary>
    private async Task ApplyAutomaticAfterBoundary(PreparedSuggestion action, UiaSnapshot preBoundary, nint expectedForeground,
        nint expectedFocus, string boundary, long boundaryInputSequence, long boundaryInputGeneration)
    {
        (string Actual, CorrectionTextState State)[] transactions = BoundaryTextAlternatives(boundary)
            .Select(actual => (
                Actual: actual,
                State: CorrectionTextTransaction.Prepare(
                    preBoundary.Text, preBoundary.Caret, action.Selected, actual)))
            .Where(item => item.State is not null)
            .Select(item => (item.Actual, item.State!))
            .ToArray();
        // No alternative could be prepared against the pre-boundary state, so there is nothing to
        // match later.
        if (transactions.Length == 0)
        {
            Receipt(action, "stale", reason: "invalid_boundary_transaction",
                compactionId: action.Selected.LiteralId, editMechanism: "none");
            return;
        }
        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (verifierCircuitOpen)
            {
                Receipt(action, "stale", reason: "post_boundary_verifier_unavailable",
                    compactionId: action.Selected.LiteralId, editMechanism: "none");
                return;
            }
            await Task.Delay(12).ConfigureAwait(false);
            // Checked on every attempt, so new input, a new insertion generation or a held command
            // modifier stops the apply.
            if (!AutomaticBoundaryInputOwned(
                    boundaryInputSequence,
                    inputSequence,
                    boundaryInputGeneration,
                    Volatile.Read(ref insertionInputGeneration),
                    NativeMethods.CommandModifierDown()))
            {
                Receipt(action, "stale", reason: "boundary_chain_changed",
                    compactionId: action.Selected.LiteralId, editMechanism: "native_edit");
                return;
            }
            if (NativeMethods.GetForegroundWindow() != expectedForeground
                || NativeMethods.ForegroundFocus(expectedForeground) != expectedFocus)
            {
                Receipt(action, "focus_lost", reason: "post_boundary_focus_changed",
                    compactionId: action.Selected.LiteralId, editMechanism: "native_edit");
                return;
            }
            if (verifierCircuitOpen)
            {
                Receipt(action, "stale", reason: "post_boundary_verifier_unavailable",
                    compactionId: action.Selected.LiteralId, editMechanism: "none");
                return;
            }
            var readTask = uiaWorker.ReadFocused();
            if (await Task.WhenAny(readTask, Task.Delay(MsaaCapabilityProbeTimeoutMs)).ConfigureAwait(false) != readTask)
            {
                Receipt(action, "stale", reason: "post_boundary_verifier_timeout",
                    compactionId: action.Selected.LiteralId, editMechanism: "none");
                QuarantineFocusedUiaRead(readTask);
                return;
            }
            var postBoundary = await readTask.ConfigureAwait(false);
            // A null read gives no evidence, so the next attempt runs.
            if (postBoundary != null)
            {
                // The field and both window handles must match the pre-boundary snapshot and the
                // expected handles.
                if (postBoundary.FieldId != preBoundary.FieldId ||
                    postBoundary.ForegroundHwnd != expectedForeground.ToInt64() ||
                    postBoundary.NativeFocusHwnd != expectedFocus.ToInt64())
                {
                    Receipt(action, "focus_lost", reason: "post_boundary_target_changed",
                        compactionId: action.Selected.LiteralId, editMechanism: "none");
                    return;
                }
                if (!postBoundary.FullWriting)
                {
                    Receipt(action, "stale", reason: "post_boundary_capability_lost",
                        compactionId: action.Selected.LiteralId, editMechanism: "none");
                    return;
                }
                // Identical text and caret mean the boundary key is not reflected yet, so polling
                // continues.
                if (postBoundary.Text != preBoundary.Text || postBoundary.Caret != preBoundary.Caret)
                {
                    var matched = transactions.FirstOrDefault(item =>
                        postBoundary.Text == item.State.PostBoundaryText &&
                        postBoundary.Caret == item.State.PostBoundaryCaret);
                    if (matched.State is null)
                    {
                        Receipt(action, "transformed", postCaret: postBoundary.Caret,
                            compactionId: action.Selected.LiteralId,
                            reason: "application_transformed_boundary",
                            editMechanism: "none");
                        return;
                    }
                    // The matched alternative's state and actual boundary are passed on, and the
                    // completion runs on the dispatcher.
                    _ = dispatcher.BeginInvoke(DispatcherPriority.Send, () =>
                        CompleteAutomaticApply(
                            action, postBoundary, matched.State, expectedForeground, expectedFocus,
                            matched.Actual, boundaryInputSequence, boundaryInputGeneration));
                    return;
                }
            }
        }
        // Reached when 10 attempts never saw the text change.
        Receipt(action, "stale", reason: "post_boundary_state_late",
            compactionId: action.Selected.LiteralId, editMechanism: "none");
    }
}
