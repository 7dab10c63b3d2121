namespace Galdeto.IntelliSense.Host;

internal sealed partial class UniversalWritingCoordinator : IDisposable
{
    /// <summary>
    /// A boundary starts an automatic correction only when the suggestion names it, as its Boundary
    /// or one of its EligibleBoundaries, compared ordinally.
    /// </summary>
    internal static bool AutomaticBoundaryEligible(PreparedSuggestion action, string boundary) =>
        boundary.Length > 0 &&
        (boundary == action.Boundary || action.EligibleBoundaries.Contains(boundary, StringComparer.Ordinal));

    /// <summary>
    /// A lease lapses once the monotonic clock passes ExpiresAtMonotonicMs.
    /// </summary>
    internal static bool ReversalLeaseExpired(double expiresAtMonotonicMs, double now) => now > expiresAtMonotonicMs;

    /// <summary>
    /// A correction's lease holds for the key right after the correction (its input sequence), until
    /// it expires, in the foreground and focused windows it was made in, while the last read of its
    /// field shows the expected text with the caret after the boundary.
    /// </summary>
    internal static bool CorrectionReversalLive(CorrectionReversalLease lease, double now, long foreground,
        long focus, long inputSequence, UiaSnapshot? field) =>
        !ReversalLeaseExpired(lease.ExpiresAtMonotonicMs, now) &&
        lease.ForegroundHwnd == foreground && lease.NativeFocusHwnd == focus &&
        lease.InputSequence == inputSequence &&
        field is not null && field.FieldId == lease.FieldId &&
        field.Text == lease.ExpectedText && field.Caret == lease.ExpectedCaret;

    /// <summary>
    /// A keyboard-shadow lease holds until it expires, in the foreground and focused windows it was
    /// made in, while the epoch is the same one at the same shadow revision (nothing was typed or
    /// committed since).
    /// </summary>
    internal static bool KeyboardReversalLive(KeyboardShadowReversalLease lease, double now, long foreground,
        long focus, string epochId, long operationSequence) =>
        !ReversalLeaseExpired(lease.ExpiresAtMonotonicMs, now) &&
        lease.ForegroundHwnd == foreground && lease.NativeFocusHwnd == focus &&
        lease.EpochId == epochId && lease.ShadowRevision == operationSequence;

    /// <summary>
    /// A keyboard-shadow lease as a correction lease on the epoch's tail, whose end is the caret, so
    /// CorrectionTextTransaction.Reverse restores the tail as it restores a field.
    /// </summary>
    internal static CorrectionReversalLease KeyboardTailReversalLease(KeyboardShadowReversalLease lease, string tail) =>
        new(lease.ActionId, "", "", lease.EpochId, lease.ForegroundHwnd, lease.NativeFocusHwnd,
            lease.OriginalToken, lease.ReplacementToken, lease.Boundary, lease.ReplacementStart,
            lease.ReplacementStart + lease.ReplacementToken.Length, tail.Length, tail, "", "unicode",
            lease.ShadowRevision, lease.ExpiresAtMonotonicMs);

    /// <summary>
    /// What a word boundary does to the epoch's prepared automatic correction, before anything is
    /// sent. The boundary is what follows the replaced token: the text the tail already holds after
    /// it (a prepare made after the boundary was typed) plus the typed text. NotAttempted unless the
    /// action is an automatic spelling fix the epoch's policy allows and the suggestion names the
    /// boundary; PassThroughAfterTerminalReceipt, with the stale reason, when the epoch no longer owns
    /// the action; otherwise Applied, with the tail to commit.
    /// </summary>
    internal static KeyboardAutomaticApplyDisposition PlanKeyboardAutomaticBoundary(
        KeyboardShadowEpoch epoch, PreparedSuggestion? action, KeyboardEpochTarget? target, string typed,
        out string boundary, out string? projection, out string? staleReason)
    {
        boundary = typed;
        projection = staleReason = null;
        if (action is not { ProviderKind: "KEYBOARD_SHADOW", IsAutomaticSpelling: true } ||
            !KeyboardAutomaticPolicyEligible(epoch, action.Selected))
            return KeyboardAutomaticApplyDisposition.NotAttempted;
        var end = action.Selected.ReplacementEnd;
        if (end >= 0 && end <= epoch.Tail.Length) boundary = epoch.Tail[end..] + typed;
        if (!AutomaticBoundaryEligible(action, boundary)) return KeyboardAutomaticApplyDisposition.NotAttempted;
        staleReason = epoch.ActionOwnershipRejectionReason(action, action.Selected, target, false);
        projection = staleReason is null ? epoch.ProjectReplacement(action.Selected, typed) : null;
        if (projection is not null) return KeyboardAutomaticApplyDisposition.Applied;
        staleReason ??= "keyboard_range_changed";
        return KeyboardAutomaticApplyDisposition.PassThroughAfterTerminalReceipt;
    }

    /// <summary>
    /// Applies the keyboard epoch's automatic correction at a word boundary (typed, or "" for one the
    /// tail already holds): the token and the boundary are retyped as the correction followed by the
    /// boundary, the epoch commits the projection, the parent gets applied with a reversal lease, and
    /// the corrected word flashes. An action the epoch no longer owns, or whose keys could not be
    /// sent, ends with its terminal receipt and the boundary goes on to the application.
    /// </summary>
    private KeyboardAutomaticApplyDisposition ApplyKeyboardAutomaticBoundary(KeyboardEpochTarget? target, string typed)
    {
        var action = preparedAutomatic;
        KeyboardAutomaticApplyDisposition disposition;
        string boundary, tail;
        string? projection, reason;
        lock (keyboardEpochGate)
        {
            disposition = PlanKeyboardAutomaticBoundary(keyboardEpoch, action, target, typed,
                out boundary, out projection, out reason);
            tail = keyboardEpoch.Tail;
        }
        if (disposition == KeyboardAutomaticApplyDisposition.NotAttempted) return disposition;
        var selected = action!.Selected;
        ClearPrepared();
        if (projection is null || !NativeMethods.SendReplacementUnicode(
                tail[selected.ReplacementStart..], "", selected.ExactReplacement + boundary))
        {
            Receipt(action, projection is null ? "stale" : "failed", reason: reason ?? "automatic_send_failed",
                compactionId: selected.LiteralId, editMechanism: projection is null ? "none" : "unicode");
            // Some keys of a failed send may have landed, so the shadow no longer holds the field.
            if (projection is not null) InvalidateKeyboardEpoch("automatic_send_failed");
            return KeyboardAutomaticApplyDisposition.PassThroughAfterTerminalReceipt;
        }
        bool committed;
        string epochId;
        long operation;
        lock (keyboardEpochGate)
        {
            committed = keyboardEpoch.SameTarget(target) && keyboardEpoch.CommitSynthetic(projection);
            epochId = keyboardEpoch.EpochId;
            operation = keyboardEpoch.OperationSequence;
        }
        Interlocked.Increment(ref inputSequence);
        if (committed)
            keyboardReversalLease = new KeyboardShadowReversalLease(
                action.SuggestionId, epochId, operation, target!.ForegroundHwnd, target.NativeFocusHwnd,
                selected.ExpectedReplacedText, selected.ExactReplacement, boundary, selected.ReplacementStart,
                MonotonicMs() + ReversalLeaseLifetimeMs);
        Receipt(action, "applied", postCaret: projection.Length, acceptedLiteralId: selected.LiteralId,
            editMechanism: "unicode", reversalAvailable: committed);
        _ = ShowCorrectionFeedbackAsync(Interlocked.Increment(ref correctionFeedbackGeneration),
            target!.ForegroundHwnd, target.NativeFocusHwnd, selected.ExactReplacement, boundary);
        if (!committed) InvalidateKeyboardEpoch("automatic_correction_unprojected");
        else if (keyboardEpoch.IsGrounded) PublishKeyboardShadowSurface(null, keyboardEpoch.GroundSource ?? "KEYBOARD_INPUT");
        ScheduleTrailingPulse();
        return KeyboardAutomaticApplyDisposition.Applied;
    }

    /// <summary>
    /// An automatic correction prepared after its boundary was typed (its range ends before the
    /// expected caret, so it is never presented) is applied at once, over the boundary the field or
    /// the keyboard tail already holds.
    /// </summary>
    private void ApplyPostBoundaryAutomatic()
    {
        if (preparedAutomatic is not { } action || action.Selected.ReplacementEnd >= action.ExpectedCaret) return;
        if (action.ProviderKind == "KEYBOARD_SHADOW")
        {
            ApplyKeyboardAutomaticBoundary(CurrentKeyboardTarget(), "");
            return;
        }
        var selected = action.Selected;
        if (action.ProviderKind != "FOCUSED_UIA" || current is not { FullWriting: true } snapshot ||
            action.FieldEpoch != fieldEpoch || !RangeMatches(snapshot, selected, action.ExpectedCaret))
            return;
        var boundary = snapshot.Text[selected.ReplacementEnd..snapshot.Caret];
        if (!AutomaticBoundaryEligible(action, boundary) ||
            CorrectionTextTransaction.Prepare(snapshot.Text.Remove(selected.ReplacementEnd, boundary.Length),
                selected.ReplacementEnd, selected, boundary) is not { } state)
            return;
        var foreground = NativeMethods.GetForegroundWindow();
        var focus = NativeMethods.ForegroundFocus(foreground);
        if (foreground.ToInt64() != snapshot.ForegroundHwnd || focus.ToInt64() != snapshot.NativeFocusHwnd) return;
        CompleteAutomaticApply(action, snapshot, state, foreground, focus, boundary,
            Interlocked.Read(ref inputSequence), Volatile.Read(ref insertionInputGeneration));
    }

    /// <summary>
    /// Backspace as the next key after a correction undoes it while its lease holds (null: the key
    /// goes on). Any other key, or a lease that no longer holds, ends the leases.
    /// </summary>
    private IntPtr? HandleReversalKeyDown(uint virtualKey)
    {
        if (reversalLease is null && keyboardReversalLease is null) return null;
        if (virtualKey == 8 && (TryReverseKeyboardCorrection() || TryReverseFocusedCorrection()))
            return ConsumePhysicalKeyDown(virtualKey);
        InvalidateReversal(virtualKey == 8 ? "reversal_lapsed" : "next_input");
        return null;
    }

    /// <summary>
    /// Types the lease's original token and boundary back over its correction when the epoch still
    /// holds the correction at the end of its tail, and the epoch takes the restored tail.
    /// </summary>
    private bool TryReverseKeyboardCorrection()
    {
        if (keyboardReversalLease is not { } lease) return false;
        var target = CurrentKeyboardTarget();
        (string Text, int Caret)? restored = null;
        lock (keyboardEpochGate)
        {
            if (target is not null && keyboardEpoch.SameTarget(target) &&
                KeyboardReversalLive(lease, MonotonicMs(), target.ForegroundHwnd, target.NativeFocusHwnd,
                    keyboardEpoch.EpochId, keyboardEpoch.OperationSequence))
                restored = CorrectionTextTransaction.Reverse(KeyboardTailReversalLease(lease, keyboardEpoch.Tail));
        }
        if (restored is not { } tail || !NativeMethods.SendReplacementUnicode(
                lease.ReplacementToken + lease.Boundary, "", tail.Text[lease.ReplacementStart..tail.Caret]))
            return false;
        bool committed;
        lock (keyboardEpochGate) committed = keyboardEpoch.SameTarget(target) && keyboardEpoch.CommitSynthetic(tail.Text);
        CompleteReversal(lease.ActionId, tail.Caret, "unicode");
        if (!committed)
        {
            InvalidateKeyboardEpoch("correction_reversal_unprojected");
            return true;
        }
        ReleaseStaleKeyboardSuggestion();
        if (keyboardEpoch.IsGrounded) PublishKeyboardShadowSurface(null, keyboardEpoch.GroundSource ?? "KEYBOARD_INPUT");
        return true;
    }

    /// <summary>
    /// Writes CorrectionTextTransaction.Reverse of a focused-field lease with the mechanism the
    /// correction used, when the field is as the lease expects it.
    /// </summary>
    private bool TryReverseFocusedCorrection()
    {
        if (reversalLease is not { } lease) return false;
        var foreground = NativeMethods.GetForegroundWindow();
        if (!CorrectionReversalLive(lease, MonotonicMs(), foreground.ToInt64(),
                NativeMethods.ForegroundFocus(foreground).ToInt64(), Interlocked.Read(ref inputSequence), current) ||
            CorrectionTextTransaction.Reverse(lease) is not { } restored ||
            !NativeMethods.SendReplacementUnicode(lease.ReplacementToken + lease.Boundary, "",
                restored.Text[lease.ReplacementStart..restored.Caret]))
            return false;
        CompleteReversal(lease.ActionId, restored.Caret, lease.EditMechanism);
        return true;
    }

    /// <summary>
    /// An undone correction ends both leases and its flash, and the parent gets a reversed receipt.
    /// </summary>
    private void CompleteReversal(string actionId, int postCaret, string editMechanism)
    {
        reversalLease = null;
        keyboardReversalLease = null;
        CancelCorrectionFeedback();
        HostProtocol.Write("receipt", new
        {
            suggestionId = actionId,
            status = "reversed",
            trusted = true,
            postCaret,
            editMechanism,
            reversalAvailable = false
        });
    }

    /// <summary>
    /// A lease past its expiry can undo nothing: it is dropped, so status no longer reports it.
    /// </summary>
    private void DropExpiredReversal()
    {
        var now = MonotonicMs();
        if (reversalLease is { } lease && ReversalLeaseExpired(lease.ExpiresAtMonotonicMs, now)) reversalLease = null;
        if (keyboardReversalLease is { } keyboardLease && ReversalLeaseExpired(keyboardLease.ExpiresAtMonotonicMs, now))
            keyboardReversalLease = null;
    }
}
