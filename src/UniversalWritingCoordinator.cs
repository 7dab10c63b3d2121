/*
 * Static predicates decide whether a pending step still belongs to the current state: caret-popup
 * placement, visual verification, insertion, accepted feedback and clear/hide commands. Each one
 * compares an expected generation, epoch, sequence, target or identifier with its current value
 * and fails closed when anything is missing or differs. A second group validates successor tapes.
 * ParseSuccessorTapeEntries reads them from a JSON command, SuccessorTapeGuardReason walks a tape
 * hop by hop through SuccessorTapeHopGuardReason, and RebaseSuccessorTape restamps revisions and
 * operation sequences. The only instance state read here is the quarantine flag and the shutdown
 * counter behind two private properties.
 */
using System.Text.Json;

namespace Galdeto.IntelliSense.Host;

internal sealed partial class UniversalWritingCoordinator : IDisposable
{
    /// <summary>
    /// Chooses between the candidate bounds, the refreshed caret bounds and keeping the already
    /// painted position. For example, with expectedInputSequence 7, owned geometry at sequence 7
    /// yields Refreshed; at 8 it yields the candidate; at 6 it yields PreservePainted only when the
    /// same field is already visibly presented.
    /// </summary>
    internal static CaretPopupPlacement ResolveCaretPopupPlacement(
        string providerKind,
        string? fieldEpoch,
        KeyboardEpochTarget? epochTarget,
        KeyboardEpochTarget? currentTarget,
        string? expectedStableCarrierId,
        FocusedCaretGeometry? refreshed,
        long expectedInputSequence,
        PhysicalBounds candidateBounds,
        bool visibleSameFieldPresentation,
        bool placementAuthorityOwned = true)
    {
        var candidate = new CaretPopupPlacement(CaretPopupPlacementKind.Candidate, candidateBounds);
        // Without full keyboard-shadow identity (authority, nonblank epoch, both targets present
        // and equal, a stable carrier id), refreshed geometry is never trusted, so the candidate
        // bounds win.
        if (!placementAuthorityOwned ||
            providerKind != "KEYBOARD_SHADOW" ||
            string.IsNullOrWhiteSpace(fieldEpoch) ||
            epochTarget is null ||
            currentTarget is null ||
            epochTarget != currentTarget ||
            string.IsNullOrWhiteSpace(expectedStableCarrierId))
        {
            return candidate;
        }
        // No refreshed geometry yet: keep the painted spot when this field is already on screen,
        // so the popup does not jump to unconfirmed bounds.
        if (refreshed is null)
        {
            return visibleSameFieldPresentation
                ? new CaretPopupPlacement(CaretPopupPlacementKind.PreservePainted, candidateBounds)
                : candidate;
        }
        // Geometry reported for a different epoch, target or carrier must not move the popup, even
        // if its sequence matches.
        if (!CaretGeometryIdentityOwned(
            refreshed,
            fieldEpoch,
            epochTarget,
            currentTarget,
            expectedStableCarrierId))
        {
            return candidate;
        }
        // Only geometry taken at exactly the expected keystroke is precise enough to replace the
        // candidate bounds.
        if (refreshed.InputSequence == expectedInputSequence)
        {
            return new CaretPopupPlacement(CaretPopupPlacementKind.Refreshed, refreshed.CaretBounds);
        }
        // Geometry newer than the expected input describes a later caret, so it cannot confirm
        // this candidate and is ignored in favour of the candidate bounds.
        if (refreshed.InputSequence > expectedInputSequence)
        {
            return candidate;
        }
        // Geometry older than the expected input is stale; the painted position is reused only
        // while the same field is visibly presented.
        return visibleSameFieldPresentation
            ? new CaretPopupPlacement(CaretPopupPlacementKind.PreservePainted, candidateBounds)
            : candidate;
    }

    /// <summary>
    /// A keyboard-shadow candidate owns caret placement only when its nonblank field epoch is the
    /// current one and the epoch is Grounded, or Provisional with a projected suggestion that is
    /// owned.
    /// </summary>
    internal static bool KeyboardCaretPlacementEpochOwned(
        string candidateProviderKind,
        string? candidateFieldEpoch,
        string? currentEpochId,
        KeyboardEpochPhase phase,
        bool projectedSuggestionOwned)
    {
        return candidateProviderKind == "KEYBOARD_SHADOW" &&
            !string.IsNullOrWhiteSpace(candidateFieldEpoch) &&
            candidateFieldEpoch == currentEpochId &&
            (phase == KeyboardEpochPhase.Grounded ||
                (phase == KeyboardEpochPhase.Provisional && projectedSuggestionOwned));
    }

    /// <summary>
    /// Both the candidate and the visible owner must be keyboard-shadow, and a blank candidate
    /// epoch fails, so a null visible epoch can never match.
    /// </summary>
    internal static bool CaretPopupPositionContinuityOwned(
        bool overlayVisible,
        string candidateProviderKind,
        string? candidateFieldEpoch,
        string? visibleOwnerProviderKind,
        string? visibleOwnerFieldEpoch)
    {
        // Never carry the old literal's position across a changed field epoch.
        return overlayVisible &&
            candidateProviderKind == "KEYBOARD_SHADOW" &&
            visibleOwnerProviderKind == "KEYBOARD_SHADOW" &&
            !string.IsNullOrWhiteSpace(candidateFieldEpoch) &&
            candidateFieldEpoch == visibleOwnerFieldEpoch;
    }

    /// <summary>
    /// Combines the identity check with an exact input-sequence match; a refresh one keystroke late
    /// or early is not owned.
    /// </summary>
    private static bool CaretGeometryRefreshOwned(
        FocusedCaretGeometry candidate,
        string? expectedEpochId,
        KeyboardEpochTarget? epochTarget,
        KeyboardEpochTarget? currentTarget,
        string? expectedStableCarrierId,
        long expectedInputSequence)
    {
        return CaretGeometryIdentityOwned(candidate, expectedEpochId, epochTarget, currentTarget, expectedStableCarrierId) &&
            candidate.InputSequence == expectedInputSequence;
    }

    /// <summary>
    /// Requires a nonblank epoch and carrier id, and the geometry's target must equal both the
    /// epoch target and the current target, so a focus change between the two rejects it.
    /// </summary>
    private static bool CaretGeometryIdentityOwned(
        FocusedCaretGeometry candidate,
        string? expectedEpochId,
        KeyboardEpochTarget? epochTarget,
        KeyboardEpochTarget? currentTarget,
        string? expectedStableCarrierId)
    {
        return !string.IsNullOrWhiteSpace(expectedEpochId) &&
            epochTarget is not null &&
            currentTarget is not null &&
            !string.IsNullOrWhiteSpace(expectedStableCarrierId) &&
            candidate.EpochId == expectedEpochId &&
            candidate.Target == epochTarget &&
            candidate.Target == currentTarget &&
            candidate.StableCarrierId == expectedStableCarrierId;
    }

    /// <summary>
    /// Provisional attempts need the exact operation sequence. Grounded attempts pass only with
    /// optimisticTyping and a non-newer expectation: expected 4 with current 6 passes, expected 7
    /// with current 6 fails.
    /// </summary>
    internal static bool VisualVerificationAttemptOwned(
        long expectedGeneration,
        long currentGeneration,
        string? expectedEpochId,
        string? currentEpochId,
        long expectedOperationSequence,
        long currentOperationSequence,
        KeyboardEpochPhase phase,
        bool sameTarget,
        bool optimisticTyping = false)
    {
        // Placement attempts can legitimately continue as new keys arrive.
        return sameTarget &&
            expectedGeneration == currentGeneration &&
            expectedEpochId == currentEpochId &&
            ((phase == KeyboardEpochPhase.Provisional && expectedOperationSequence == currentOperationSequence) ||
                (optimisticTyping && phase == KeyboardEpochPhase.Grounded && expectedOperationSequence <= currentOperationSequence));
    }

    /// <summary>
    /// Strict form: Grounded phase only, and every counter, including the input sequence, must be
    /// unchanged since the attempt started.
    /// </summary>
    internal static bool VisualPlacementAttemptOwned(
        long expectedGeneration,
        long currentGeneration,
        string? expectedEpochId,
        string? currentEpochId,
        long expectedOperationSequence,
        long currentOperationSequence,
        long expectedInputSequence,
        long currentInputSequence,
        KeyboardEpochPhase phase,
        bool sameTarget)
    {
        return phase == KeyboardEpochPhase.Grounded &&
            sameTarget &&
            expectedGeneration == currentGeneration &&
            expectedEpochId == currentEpochId &&
            expectedOperationSequence == currentOperationSequence &&
            expectedInputSequence == currentInputSequence;
    }

    /// <summary>
    /// Coalesced form of the check above: operations or input may have advanced since the attempt
    /// began (expected ≤ current), but generation, epoch and target must not change.
    /// </summary>
    internal static bool CoalescedVisualPlacementAttemptOwned(
        long expectedGeneration,
        long currentGeneration,
        string? expectedEpochId,
        string? currentEpochId,
        long expectedOperationSequence,
        long currentOperationSequence,
        long expectedInputSequence,
        long currentInputSequence,
        KeyboardEpochPhase phase,
        bool sameTarget)
    {
        return phase == KeyboardEpochPhase.Grounded &&
            sameTarget &&
            expectedGeneration == currentGeneration &&
            expectedEpochId == currentEpochId &&
            expectedOperationSequence <= currentOperationSequence &&
            expectedInputSequence <= currentInputSequence;
    }

    /// <summary>
    /// An asynchronous insertion may land only while the coordinator is live and unpaused, on the
    /// same target, with no newer input and the same lifecycle generation.
    /// </summary>
    internal static bool AsyncInsertionOwned(
        bool disposed,
        bool paused,
        long expectedInputSequence,
        long currentInputSequence,
        long expectedLifecycleGeneration,
        long currentLifecycleGeneration,
        bool targetMatches)
    {
        return !disposed && !paused &&
            targetMatches &&
            expectedInputSequence == currentInputSequence &&
            expectedLifecycleGeneration == currentLifecycleGeneration;
    }

    /// <summary>
    /// Any new keystroke, a new insertion generation or a held command modifier voids the automatic
    /// boundary action.
    /// </summary>
    internal static bool AutomaticBoundaryInputOwned(
        long expectedInputSequence,
        long currentInputSequence,
        long expectedInsertionInputGeneration,
        long currentInsertionInputGeneration,
        bool commandModifierDown)
    {
        return expectedInputSequence == currentInputSequence &&
            expectedInsertionInputGeneration == currentInsertionInputGeneration &&
            !commandModifierDown;
    }

    /// <summary>
    /// A UIA read is usable only if neither focus nor input changed while it ran and the target
    /// still matches.
    /// </summary>
    internal static bool FocusedUiaReadOwned(
        long observedFocusGeneration,
        long currentFocusGeneration,
        long observedInputSequence,
        long currentInputSequence,
        bool targetMatches)
    {
        return observedFocusGeneration == currentFocusGeneration &&
            observedInputSequence == currentInputSequence &&
            targetMatches;
    }

    /// <summary>
    /// Accepted feedback is suppressed while a prepared suggestion is pending or when the action
    /// was an automatic spelling correction.
    /// </summary>
    internal static bool ShouldShowAcceptedFeedback(
        bool disposed,
        bool paused,
        bool hasPreparedSuggestion,
        bool automaticSpelling)
    {
        return !disposed && !paused && !hasPreparedSuggestion && !automaticSpelling;
    }

    internal static bool IsAutomaticBoundaryApplication(
        string status,
        PreparedCandidate selected)
    {
        return status == "applied" && selected.IsAutomaticSpelling;
    }

    /// <summary>
    /// A negative expected presentation generation never matches, so a caller can pass -1 to mean
    /// "no presentation was captured".
    /// </summary>
    internal static bool AcceptedFeedbackOwned(
        bool disposed,
        bool paused,
        bool hasPreparedSuggestion,
        bool automaticSpelling,
        long expectedPresentationGeneration,
        long currentPresentationGeneration,
        bool sameLatestSuggestion)
    {
        return ShouldShowAcceptedFeedback(disposed, paused, hasPreparedSuggestion, automaticSpelling) &&
            sameLatestSuggestion &&
            expectedPresentationGeneration >= 0 &&
            expectedPresentationGeneration == currentPresentationGeneration;
    }

    /// <summary>
    /// Same epoch: the writing revision must advance and the ordinal state signature must differ,
    /// e.g. accepted 10 and current 10 stays fenced even with changed text. Another epoch needs
    /// only a differing signature.
    /// </summary>
    internal static bool PostAcceptFenceMayRelease(
        long acceptedWritingRevision,
        long currentWritingRevision,
        string acceptedStateSignature,
        string currentStateSignature,
        bool sameFieldEpoch)
    {
        return (!sameFieldEpoch || currentWritingRevision > acceptedWritingRevision) &&
            !acceptedStateSignature.Equals(currentStateSignature, StringComparison.Ordinal);
    }

    /// <summary>
    /// A null fenced surface blocks nothing; a fenced surface blocks only an ordinal-equal
    /// candidate surface, never a null one.
    /// </summary>
    internal static bool PostAcceptFenceBlocks(
        string? fencedSurfaceId,
        string? candidateSurfaceId)
    {
        return fencedSurfaceId?.Equals(candidateSurfaceId, StringComparison.Ordinal) == true;
    }

    /// <summary>
    /// Example: tail "hel" (length 3), prefix "hel", start 0, end 3, suffix "lo", exact "hello",
    /// post caret 5 passes. An empty suffix or a range not ending at the tail end fails.
    /// </summary>
    internal static bool CanAttemptUnverifiedKeyboardSuffix(PreparedCandidate candidate, int tailLength)
    {
        // First attempt only the smallest replacement whose suffix can be
        // trusted without reading text back from the target.
        return candidate.AppendOnlySafe &&
            candidate.ReplacementStart >= 0 &&
            candidate.ReplacementEnd == tailLength &&
            candidate.ReplacementStart + candidate.ExpectedPrefix.Length == tailLength &&
            candidate.ExpectedReplacedText == candidate.ExpectedPrefix &&
            candidate.RemainingSuffix.Length > 0 &&
            candidate.ExactReplacement == candidate.ExpectedPrefix + candidate.RemainingSuffix &&
            candidate.ExpectedPostCaret == tailLength + candidate.RemainingSuffix.Length;
    }

    /// <summary>
    /// The covered slice of ownedTail must equal ExpectedReplacedText, and the caret must land
    /// after the replacement plus the untouched remainder: "teh cat" (7), replace 0..3 with "the"
    /// gives 0+3+7-3 = 7.
    /// </summary>
    internal static bool CanAttemptOwnedKeyboardReplacement(
        PreparedCandidate candidate,
        string ownedTail)
    {
        return !candidate.AppendOnlySafe &&
            candidate.ReplacementStart >= 0 &&
            candidate.ReplacementEnd >= candidate.ReplacementStart &&
            candidate.ReplacementEnd <= ownedTail.Length &&
            candidate.ExpectedReplacedText.Length == candidate.ReplacementEnd - candidate.ReplacementStart &&
            ownedTail.AsSpan(candidate.ReplacementStart, candidate.ExpectedReplacedText.Length)
                .SequenceEqual(candidate.ExpectedReplacedText.AsSpan()) &&
            candidate.ExpectedPostCaret ==
                candidate.ReplacementStart +
                    candidate.ExactReplacement.Length +
                    ownedTail.Length -
                    candidate.ReplacementEnd;
    }

    /// <summary>
    /// Automatic policy needs either a ground snapshot or one of three listed ground sources; any
    /// other source without a snapshot is ineligible.
    /// </summary>
    internal static bool KeyboardAutomaticPolicyEligible(
        KeyboardShadowEpoch epoch,
        PreparedCandidate candidate)
    {
        return epoch.GroundSnapshot is not null ||
            epoch.GroundSource is "VISUAL_TYPING" or "PIXEL_TRACKED_TYPING" or "KEYBOARD_INPUT";
    }

    /// <summary>
    /// Before comparing the full applied text, the pre-mutation slice is bounds-checked and must
    /// still equal ExpectedReplacedText, so a text that drifted before mutation cannot pass.
    /// </summary>
    internal static bool ExactInsertionReadbackMatches(
        bool fullWriting,
        string text,
        int caret,
        PreparedCandidate candidate,
        string preMutationText)
    {
        // Only a bounded full-control readback can prove the complete text and
        // host-owned caret.
        return fullWriting &&
            caret == candidate.ExpectedPostCaret &&
            candidate.ReplacementStart >= 0 &&
            candidate.ReplacementEnd >= candidate.ReplacementStart &&
            candidate.ReplacementEnd <= preMutationText.Length &&
            preMutationText.AsSpan(
                    candidate.ReplacementStart,
                    candidate.ReplacementEnd - candidate.ReplacementStart)
                .SequenceEqual(candidate.ExpectedReplacedText.AsSpan()) &&
            text == candidate.ApplyExact(preMutationText);
    }

    /// <summary>
    /// All three conditions must hold: a full-writing readback, identical text and identical caret.
    /// </summary>
    internal static bool ExactAuthoritativeReadbackMatches(
        bool fullWriting,
        string text,
        int caret,
        string expectedText,
        int expectedCaret)
    {
        return fullWriting && text == expectedText && caret == expectedCaret;
    }

    /// <summary>
    /// True only when the readback moved away from the pre-mutation state; an unchanged text and
    /// caret cannot tell a missing write from a late one.
    /// </summary>
    internal static bool TerminalMismatchReadbackComparable(
        bool fullWriting,
        string text,
        int caret,
        string preMutationText,
        int preMutationCaret)
    {
        // Comparability requires one full readback, and only the terminal
        // text/caret are compared.
        return fullWriting &&
            (text != preMutationText || caret != preMutationCaret);
    }

    /// <summary>
    /// The verifier may use focused UIA exactly when that path has not been disabled.
    /// </summary>
    internal static bool InsertionVerifierMayReadFocusedUia(bool focusedUiaDisabled)
    {
        return !focusedUiaDisabled;
    }

    /// <summary>
    /// Only the PassThroughAfterTerminalReceipt disposition lets the boundary key through.
    /// </summary>
    internal static bool ShouldPassThroughKeyboardBoundary(
        KeyboardAutomaticApplyDisposition disposition)
    {
        return disposition == KeyboardAutomaticApplyDisposition.PassThroughAfterTerminalReceipt;
    }

    internal static bool KeyboardShadowReversalAvailable => true;

    internal static bool PassThroughNavigationInvalidatesKeyboardEpoch(uint virtualKey)
    {
        // Tab and Return can submit, send or move focus. Do not reuse that epoch
        // when focus returns; retained predictions could mutate a different
        // field.
        return virtualKey is 9 or 13;
    }

    /// <summary>
    /// Only the "receipt_attempted_unverified" reason keeps the post-accept hold, and only while
    /// the handoff is owned.
    /// </summary>
    internal static bool ShouldPreservePostAcceptHoldForClear(
        string reason,
        bool postAcceptanceHandoffOwned)
    {
        return postAcceptanceHandoffOwned &&
            reason == "receipt_attempted_unverified";
    }

    /// <summary>
    /// A clear without a suggestion id applies to whatever is shown; otherwise the id must match
    /// the prepared suggestion or the caret-shell owner, or the strip must own it.
    /// </summary>
    internal static bool ClearCommandOwnsPresentation(
        string? suggestionId,
        string? preparedSuggestionId,
        bool stripOwnsSuggestionOrHold,
        string? caretShellOwnerId = null)
    {
        return suggestionId is null ||
            string.Equals(suggestionId, preparedSuggestionId, StringComparison.Ordinal) ||
            stripOwnsSuggestionOrHold ||
            string.Equals(suggestionId, caretShellOwnerId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Hide applies only when nothing is prepared; a prepared suggestion keeps its presentation.
    /// </summary>
    internal static bool HideCommandOwnsPresentation(string? preparedSuggestionId)
    {
        return preparedSuggestionId is null;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||: a lane not owning the target always passes, otherwise the
    /// id must match both the staged and the prepared id. Because string.Equals treats two nulls as
    /// equal, all-null ids also pass.
    /// </summary>
    internal static bool SuccessorLaneScopedClearTargetsBoundary(
        bool laneOwnsCurrentTarget,
        string? suggestionId,
        string? stagedBoundarySuggestionId,
        string? preparedSuggestionId)
    {
        // Only a matching staged/visible successor can atomically transfer the
        // boundary target into that lane.
        return !laneOwnsCurrentTarget ||
            string.Equals(suggestionId, stagedBoundarySuggestionId, StringComparison.Ordinal) &&
            string.Equals(suggestionId, preparedSuggestionId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Only a hold that preserves presentation in CaretPopup mode keeps the caret popup.
    /// </summary>
    internal static bool HoldPreservesCaretPresentation(
        bool preservePresentation,
        SuggestionPresentationMode presentationMode)
    {
        return preservePresentation &&
            presentationMode == SuggestionPresentationMode.CaretPopup;
    }

    /// <summary>
    /// Target comparison goes through KeyboardTargetMatchesOrUnknown, so target identity is checked
    /// through that helper rather than by direct equality.
    /// </summary>
    internal static bool CaretShellTabShieldOwned(
        bool overlayVisible,
        string? shellOwnerId,
        string? shellOwnerProviderKind,
        string? shellOwnerFieldEpoch,
        KeyboardEpochTarget? shellTarget,
        KeyboardEpochTarget? currentTarget,
        string? keyboardEpochId,
        bool keyboardEpochOwnsTarget)
    {
        // The owner/epoch/target identity prevents a visible overlay from being
        // treated as a general modal owner for an unrelated Tab.
        return overlayVisible &&
            shellOwnerId is not null &&
            shellOwnerProviderKind == "KEYBOARD_SHADOW" &&
            shellOwnerFieldEpoch == keyboardEpochId &&
            keyboardEpochOwnsTarget &&
            KeyboardTargetMatchesOrUnknown(shellTarget, currentTarget);
    }

    /// <summary>
    /// Requires the same epoch id and ownership as the shield check above, plus a Tab still
    /// physically repeating.
    /// </summary>
    internal static bool CaretShellTabHoldOwned(
        bool repeatedTabKeyDown,
        KeyboardEpochTarget? holdTarget,
        KeyboardEpochTarget? currentTarget,
        string? holdEpochId,
        string? keyboardEpochId,
        bool keyboardEpochOwnsTarget)
    {
        // While the same repeated Tab remains physically down, it owns one real
        // selection; clear/rebase/full hide must not turn it into extra motion.
        return repeatedTabKeyDown &&
            keyboardEpochOwnsTarget &&
            KeyboardTargetMatchesOrUnknown(holdTarget, currentTarget) &&
            holdEpochId == keyboardEpochId;
    }

    /// <summary>
    /// Drop only after a successful show, and only when no matching projection owns the suggestion.
    /// </summary>
    internal static bool ShouldDropPostAcceptanceVisualProjectionAfterShow(
        bool shown,
        bool matchingProjectionOwnsSuggestion)
    {
        // A matching projection already owns the caret popup outside the
        // overlay. Retention has no positive caret owner and must vanish.
        return shown && !matchingProjectionOwnsSuggestion;
    }

    /// <summary>
    /// Expiry is strict: at now == expiresAt the transport is still live.
    /// </summary>
    internal static bool PrepareTransportExpired(
        bool includeTransportDeadline,
        double now,
        double expiresAt)
    {
        return includeTransportDeadline && now > expiresAt;
    }

    /// <summary>
    /// Post-boundary automatic transports may live as little as 1 ms; others get at least 50 ms.
    /// </summary>
    internal static double PrepareTransportMinimumLifetimeMs(bool postBoundaryAutomatic)
        => postBoundaryAutomatic ? 1 : 50;

    /// <summary>
    /// Returns null for an unusable lifetime. Non-boundary: 10 clamps to 50, 60000 to 30000.
    /// Boundary: expiresAfter 500 with 200 ms left gives 200; 0.5 ms, a missing or non-finite
    /// deadline, or no time left gives null.
    /// </summary>
    internal static double? PrepareTransportLifetimeMs(
        bool postBoundaryAutomatic,
        double expiresAfterMs,
        double? expiresAtUnixTimeMs,
        double nowUnixTimeMs)
    {
        if (!double.IsFinite(expiresAfterMs))
        {
            return null;
        }
        if (!postBoundaryAutomatic)
        {
            return Math.Clamp(expiresAfterMs, PrepareTransportMinimumLifetimeMs(false), 30_000);
        }
        if (expiresAfterMs < PrepareTransportMinimumLifetimeMs(true) ||
            expiresAtUnixTimeMs is not { } deadline ||
            !double.IsFinite(deadline) ||
            !double.IsFinite(nowUnixTimeMs))
        {
            return null;
        }
        var remaining = deadline - nowUnixTimeMs;
        if (remaining <= 0)
        {
            return null;
        }
        // Preserve elapsed wall-clock consumption from the transport TTL.
        return Math.Min(30_000, Math.Min(expiresAfterMs, remaining));
    }

    internal static bool PrepareRequiresPresentation(PreparedSuggestion candidate)
    {
        // With no display candidates, presentation is skipped unless this is typing assist
        // carrying automatic spelling.
        if (candidate.EffectiveDisplayCandidateCount == 0 &&
            (!candidate.IsTypingAssist || !candidate.HasAutomaticSpelling))
        {
            return false;
        }
        // Presentation is needed when there is no automatic action, or when its replacement
        // reaches or passes the expected caret.
        var automatic = candidate.SelectAutomaticAction();
        return automatic is null ||
            automatic.Selected.ReplacementEnd >= automatic.ExpectedCaret;
    }

    /// <summary>
    /// The prepared selection counts as owned when it falls inside the display catalogue; for a
    /// phone strip it must also be the first catalogue entry.
    /// </summary>
    internal static bool PreparedActionSelectionOwned(
        PreparedSuggestion candidate,
        bool phoneStrip = false)
    {
        var catalog = candidate.EffectiveDisplayCandidateIndices;
        if (catalog.Count < 1)
        {
            // The supervisor's typing-assist payload carries the real automatic
            // candidate even when the visible action strip is blank.
            return candidate.HasAutomaticSpelling
                ? candidate.SelectedIndex == candidate.AutomaticCandidateIndex
                : false;
        }
        if (candidate.IsUnselectedRecallCatalog)
        {
            // Bounded recall is a real unselected catalogue, not an action
            // selected in the original prepared payload.
            return true;
        }
        if (candidate.IsAutomaticSpelling)
        {
            // Keyed recall may show only the bounded explicit catalogue, while
            // apply still uses the original contiguous automatic action.
            return true;
        }
        return catalog.Contains(candidate.SelectedIndex) &&
            (!phoneStrip || candidate.SelectedIndex == catalog[0]);
    }

    /// <summary>
    /// Mirrors the focused-UIA quarantine, so an open quarantine reads as an open verifier circuit.
    /// </summary>
    private bool verifierCircuitOpen => focusedUiaQuarantine.IsOpen;

    /// <summary>
    /// Volatile.Read gives a fresh view of the shutdown counter across threads; any nonzero value
    /// means stopping.
    /// </summary>
    private bool stopping => Volatile.Read(ref shutdownRequested) != 0;

    /// <summary>
    /// Expiry applies only if the generation is unchanged and the hold is still owned.
    /// </summary>
    internal static bool PostAcceptanceSuccessorExpiryOwned(
        long expectedGeneration,
        long currentGeneration,
        bool ownsHold)
    {
        return expectedGeneration == currentGeneration && ownsHold;
    }

    internal static string? SuccessorTapeHopGuardReason(
        PreparedSuggestion parent,
        string acceptedLiteralId,
        string parentTail,
        PreparedSuggestion successor,
        out string? projectedTail)
    {
        projectedTail = null;
        // Accept only a contiguous keyboard-provider completion whose
        // candidates are append-only after the exact boundary and belong to the
        // same surface/epoch/readiness fence. Never chain automatic-eligible
        // rows as suffix completions.
        if (parent.ProviderKind != "KEYBOARD_SHADOW" ||
            successor.ProviderKind != "KEYBOARD_SHADOW" ||
            successor.ActionKind != "CONTEXT_COMPLETION" ||
            successor.AutomaticEligible ||
            successor.Candidates.Any(item => item.ActionKind != "CONTEXT_COMPLETION" || item.AutomaticEligible))
        {
            return "successor_policy";
        }
        // The accepted literal id must name exactly one parent candidate; duplicates fail just
        // like absence.
        var accepted = parent.Candidates.Where(item => item.LiteralId == acceptedLiteralId).ToArray();
        if (accepted.Length != 1 ||
            parent.ExpectedCaret != parentTail.Length ||
            parent.ExpectedSelectionStart != parentTail.Length ||
            parent.ExpectedSelectionEnd != parentTail.Length ||
            !accepted[0].ValidForCaret(parentTail.Length) ||
            accepted[0].ReplacementEnd > parentTail.Length ||
            !parentTail.AsSpan(
                    accepted[0].ReplacementStart,
                    accepted[0].ReplacementEnd - accepted[0].ReplacementStart)
                .SequenceEqual(accepted[0].ExpectedReplacedText.AsSpan()))
        {
            return "successor_parent";
        }
        // Bind every successor row to the exact bounded sentence after the
        // parent boundary so both the host and supervisor use one
        // byte-identical projected tail.
        var projected = parentTail.Substring(0, accepted[0].ReplacementStart) +
            accepted[0].ExactReplacement +
            parentTail.Substring(accepted[0].ReplacementEnd);
        // The projected text must still fit the epoch's tail limit, or the successor cannot be
        // carried by that epoch.
        if (projected.Length > KeyboardShadowEpoch.MaximumTailLength)
        {
            return "successor_projection";
        }
        // Accept only a step from exactly one already-authorized keyboard
        // parent.
        if (successor.ApplicationId != parent.ApplicationId ||
            successor.ResourceId != parent.ResourceId ||
            successor.SurfaceId != parent.SurfaceId ||
            successor.FieldEpoch != parent.FieldEpoch ||
            successor.BaseWritingRevision != parent.BaseWritingRevision ||
            successor.BaseAuthoritativeRevision != parent.BaseAuthoritativeRevision ||
            parent.SpeculativeOperationSequence == long.MaxValue ||
            successor.SpeculativeOperationSequence != parent.SpeculativeOperationSequence + 1L ||
            successor.ExpectedCaret != projected.Length ||
            successor.ExpectedSelectionStart != projected.Length ||
            successor.ExpectedSelectionEnd != projected.Length ||
            successor.SelectedIndex != 0 ||
            successor.Candidates.Count is < 1 or > 3 ||
            successor.Candidates.Select(item => item.LiteralId).Distinct(StringComparer.Ordinal).Count() != successor.Candidates.Count)
        {
            return "successor_identity";
        }
        // Each row is range-checked against the projected tail first, then must qualify as an
        // unverified append-only suffix at its end.
        foreach (var candidate in successor.Candidates)
        {
            if (!candidate.ValidForCaret(projected.Length) ||
                candidate.ReplacementStart < 0 ||
                candidate.ReplacementEnd > projected.Length ||
                !projected.AsSpan(
                        candidate.ReplacementStart,
                        candidate.ReplacementEnd - candidate.ReplacementStart)
                    .SequenceEqual(candidate.ExpectedReplacedText.AsSpan()))
            {
                return "successor_range";
            }
            if (!CanAttemptUnverifiedKeyboardSuffix(candidate, projected.Length))
            {
                return "successor_append_only";
            }
        }
        projectedTail = projected;
        return null;
    }

    /// <summary>
    /// A tape is 1–24 rows. Each hop is checked against the previous row's projected tail, starting
    /// from the parent and its accepted literal.
    /// </summary>
    internal static string? SuccessorTapeGuardReason(
        PreparedSuggestion parent,
        string acceptedLiteralId,
        string parentTail,
        IReadOnlyList<PreparedSuggestion> tape)
    {
        if (tape.Count is < 1 or > 24)
        {
            return "successor_tape_length";
        }
        // Seeding with the parent's id rejects a tape that repeats the parent or any earlier row.
        var rows = new HashSet<string>(StringComparer.Ordinal) { parent.SuggestionId };
        var previous = parent;
        var previousLiteral = acceptedLiteralId;
        var previousTail = parentTail;
        for (var index = 0; index < tape.Count; index++)
        {
            var next = tape[index];
            if (!rows.Add(next.SuggestionId))
            {
                return "successor_tape_identity";
            }
            var guardReason = SuccessorTapeHopGuardReason(
                previous,
                previousLiteral,
                previousTail,
                next,
                out var nextTail);
            if (guardReason is not null || nextTail is null)
            {
                return guardReason ?? "successor_projection";
            }
            // Only the terminal row of a tape may offer more than one literal.
            if (index < tape.Count - 1 && next.Candidates.Count != 1)
            {
                return "successor_tape_branching_non_terminal";
            }
            // A non-terminal row has exactly one candidate, so its first literal is the one the
            // next hop continues from.
            previous = next;
            previousLiteral = next.Candidates[0].LiteralId;
            previousTail = nextTail;
        }
        return null;
    }

    /// <summary>
    /// Returns null for a bad length, a negative input or a sequence range that would overflow.
    /// Otherwise each row is copied with both revisions set to the base and sequences numbered
    /// consecutively: first 10 over three rows gives 10, 11, 12.
    /// </summary>
    internal static IReadOnlyList<PreparedSuggestion>? RebaseSuccessorTape(
        IReadOnlyList<PreparedSuggestion> tape,
        long baseWritingRevision,
        long firstOperationSequence)
    {
        if (tape.Count is < 1 or > 24 ||
            baseWritingRevision < 0 ||
            firstOperationSequence < 0 ||
            firstOperationSequence > long.MaxValue - tape.Count)
        {
            return null;
        }
        return tape.Select((suggestion, index) => suggestion with
        {
            BaseWritingRevision = baseWritingRevision,
            BaseAuthoritativeRevision = baseWritingRevision,
            SpeculativeOperationSequence = firstOperationSequence + index
        }).ToArray();
    }

    internal static IReadOnlyList<PreparedSuggestion> SelectGroundedRebaseContinuation(
        PreparedSuggestion currentRow,
        string? cachedParentId,
        IReadOnlyDictionary<string, IReadOnlyList<PreparedSuggestion>> cachedTapes)
    {
        // A grounded epoch accepts only the unambiguous contiguous preview.
        // Any branch remains unchanged.
        if (cachedParentId != currentRow.SuggestionId ||
            currentRow.Candidates.Count != 1 ||
            cachedTapes.Count != 1)
        {
            return Array.Empty<PreparedSuggestion>();
        }
        // The single cached tape is used only when keyed by the current row's selected literal;
        // any other key yields an empty continuation.
        return cachedTapes.TryGetValue(currentRow.Selected.LiteralId, out var tape)
            ? tape
            : Array.Empty<PreparedSuggestion>();
    }

    /// <summary>
    /// Any malformed entry voids the whole command. The command needs 1–128 entries, each with a
    /// unique accepted literal id and either a "suggestions" array of 1–24 rows or one
    /// "suggestion", never both. Suggestion ids must be unique across every entry.
    /// </summary>
    internal static IReadOnlyList<ParsedSuccessorTape>? ParseSuccessorTapeEntries(JsonElement command)
    {
        if (!command.TryGetProperty("successors", out var entries) ||
            entries.ValueKind != JsonValueKind.Array ||
            entries.GetArrayLength() is < 1 or > 128)
        {
            return null;
        }
        var results = new List<ParsedSuccessorTape>();
        var parents = new HashSet<string>(StringComparer.Ordinal);
        var rows = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries.EnumerateArray())
        {
            var acceptedLiteralId = Text(entry, "acceptedLiteralId", 128);
            // Text returning null, or a repeated accepted literal id, rejects the whole command.
            if (acceptedLiteralId is null || !parents.Add(acceptedLiteralId))
            {
                return null;
            }
            var suggestions = new List<PreparedSuggestion>();
            if (entry.TryGetProperty("suggestions", out var tapeElement))
            {
                // An entry that supplies both the array and the single-suggestion form is
                // ambiguous and rejected.
                if (entry.TryGetProperty("suggestion", out _) ||
                    tapeElement.ValueKind != JsonValueKind.Array ||
                    tapeElement.GetArrayLength() is < 1 or > 24)
                {
                    return null;
                }
                foreach (var tapeEntry in tapeElement.EnumerateArray())
                {
                    var parsedTapeRow = ParseSuggestion(tapeEntry);
                    if (parsedTapeRow is null || !rows.Add(parsedTapeRow.SuggestionId))
                    {
                        return null;
                    }
                    suggestions.Add(parsedTapeRow);
                }
            }
            else if (entry.TryGetProperty("suggestion", out var suggestionElement))
            {
                var parsed = ParseSuggestion(suggestionElement);
                if (parsed is null || !rows.Add(parsed.SuggestionId))
                {
                    return null;
                }
                suggestions.Add(parsed);
            }
            else
            {
                return null;
            }
            results.Add(new ParsedSuccessorTape(acceptedLiteralId, suggestions));
        }
        return results;
    }
}
