using System.Text.Json;

namespace Galdeto.IntelliSense.Host;

internal sealed partial class UniversalWritingCoordinator : IDisposable
{
    // The caret popup until the parent's control_surface_state names another (PresentationModeOf).
    private SuggestionPresentationMode presentationMode = SuggestionPresentationMode.CaretPopup;
    // Moves on every show, clear, hold, pause and resume, so work stamped earlier is stale.
    private long presentationGeneration;
    // Moves on every physical click, accept, focus change and application key, so an insertion
    // snapshot taken earlier no longer owns the field.
    private long insertionInputGeneration;
    // Moves only on real lifecycle transitions: pause/resume, a field closing, a changed field
    // state and focus changes.
    private long lifecycleGeneration;
    private string? lastPresentedSuggestionId;
    private long lastPresentedSuggestionGeneration;
    private PreparedSuggestion? preparedAutomatic;
    // Foreground and focused native window recorded when the prepared suggestion was shown.
    private nint preparedForeground;
    private nint preparedFocus;
    private bool selectionNavigated;
    // A caret presentation episode starts one row high.
    private int caretVisibleRows = 1;
    // The painted caret shell retained from a retired prepared record (ArmCaretShellOwner).
    private string? caretShellOwnerId;
    private string? caretShellOwnerProviderKind;
    private string? caretShellOwnerFieldEpoch;
    private KeyboardEpochTarget? caretShellOwnerTarget;
    private PhysicalBounds? caretShellOwnerFieldBounds;
    private PhysicalBounds? caretShellOwnerWindowBounds;
    // The held Tab that owns one real selection of the caret shell (CaretShellTabHoldOwned).
    private KeyboardEpochTarget? caretShellTabHoldTarget;
    private string? caretShellTabHoldEpochId;
    private CorrectionReversalLease? reversalLease;
    private KeyboardShadowReversalLease? keyboardReversalLease;
    // Set by the parent's onboarding state; receipts offer the reversal hint only while it is on.
    private bool reversalHintEnabled;
    // The suggestion hidden from the popup menu, with the foreground, focus, insertion and
    // lifecycle generations of that moment, until the parent confirms the preference.
    private (PreparedSuggestion Suggestion, nint Foreground, nint Focus, long InsertionGeneration, long LifecycleGeneration)? preferenceNoticeOwner;
    // UIA state signature and writing revision of the open focused field.
    private string? stateSignature;
    private long writingRevision;
    private long lastScreenStatusRevision;
    // The brief wash over a corrected word; each cancel moves the generation so feedback that is
    // still being placed does not appear afterwards.
    private readonly CorrectionFlashOverlay correctionFlash;
    private long correctionFeedbackGeneration;

    /// <summary>
    /// `CARET_POPUP` and `PHONE_STRIP` name the two modes; a missing or other value gives null,
    /// which keeps the mode.
    /// </summary>
    internal static SuggestionPresentationMode? PresentationModeOf(JsonElement command)
        => Text(command, "presentationMode", 16) switch
        {
            "CARET_POPUP" => SuggestionPresentationMode.CaretPopup,
            "PHONE_STRIP" => SuggestionPresentationMode.PhoneStrip,
            _ => null
        };

    /// <summary>
    /// Keyboard-shadow surfaces are named after their epoch, so a new epoch is a new surface.
    /// </summary>
    private string KeyboardSurfaceId()
    {
        lock (keyboardEpochGate) return "keyboard-" + keyboardEpoch.EpochId;
    }

    /// <summary>
    /// A focused-UIA surface is named after its field, so the same field keeps its surface across
    /// epochs.
    /// </summary>
    private static string SurfaceId(string fieldId) => "uia-" + fieldId;

    /// <summary>
    /// Recall catalogues and recall-capable word completions are always shown in the caret popup,
    /// even in phone-strip mode. The compact typing-assist tray is not recall.
    /// </summary>
    private static bool RecallUsesCaretPopup(PreparedSuggestion suggestion)
        => suggestion.IsRecallCatalog || (suggestion.IsWordCompletion && !suggestion.IsTypingAssist);

    /// <summary>
    /// The strip counterpart of ShowCaretSuggestion.
    /// </summary>
    private bool ShowStripSuggestion(PreparedSuggestion suggestion, UiaSnapshot? snapshot)
        => predictionStrip.ShowSuggestion(suggestion, snapshot);

    /// <summary>
    /// After an accepted edit nothing of the accepted suggestion stays on the strip, its
    /// post-acceptance hold included. A strip that shows the live prepared suggestion is kept.
    /// </summary>
    private void HideSuggestion()
    {
        if (disposed || StripShowsPrepared()) return;
        predictionStrip.ClearNow();
    }

    /// <summary>
    /// A suggestion that ended without an edit loses its accept affordance on the strip: the text
    /// may stay, but no id, emphasis or shortcut remains to accept it. A strip that shows the live
    /// prepared suggestion is kept.
    /// </summary>
    private void HideSpellingAffordance()
    {
        if (disposed || StripShowsPrepared()) return;
        predictionStrip.Disarm();
    }

    private bool StripShowsPrepared()
        => prepared is { } live && predictionStrip.DisplaysSuggestion(live.SuggestionId);

    /// <summary>
    /// The reader's close button does what Escape does outside a text range: a word completion
    /// goes back to its words, and a recall catalogue closes with its suggestion, which the parent
    /// learns as a cancelled recall source.
    /// </summary>
    private void DismissRecallSource()
    {
        if (prepared?.IsWordCompletion == true)
        {
            CancelRecallSelection("back_to_words", false);
            return;
        }
        string? canceledSuggestionId = pendingRecallSourceRequest?.SuggestionId ?? recallSelection?.Suggestion.SuggestionId ??
            prepared?.SuggestionId;
        CancelRecallSelection("dismiss", true);
        HostProtocol.Write("recall_source", new { SuggestionId = canceledSuggestionId, Status = "CANCELED", Reason = "DISMISSED" });
    }

    /// <summary>
    /// When the post-acceptance expiry runs out, whatever still holds the accepted suggestion's
    /// frame lets go: its keyboard projection, the strip's post-acceptance hold and the retained
    /// caret shell. Anything a newer suggestion already owns is left alone.
    /// </summary>
    private void RetirePostAcceptanceHoldOwner(string suggestionId)
    {
        if (disposed) return;
        lock (keyboardEpochGate)
        {
            if (postAcceptanceVisualProjection?.SuggestionId == suggestionId)
                postAcceptanceVisualProjection = null;
        }
        predictionStrip.ClearPostAcceptanceHold(suggestionId);
        if (caretShellOwnerId == suggestionId)
        {
            ClearCaretShellOwner();
            overlay.ClearNow();
        }
    }

    /// <summary>
    /// Feedback still being placed or animating over a corrected word is withdrawn.
    /// </summary>
    private void CancelCorrectionFeedback()
    {
        Interlocked.Increment(ref correctionFeedbackGeneration);
        correctionFlash.ClearNow();
    }

    /// <summary>
    /// Drops both reversal leases, so nothing can undo the last correction any more, and tells the
    /// parent which action lost its reversal. clearVisual also withdraws the correction feedback;
    /// restorePreview is passed on so the parent may offer the reversal hint again.
    /// </summary>
    private void InvalidateReversal(string reason, bool clearVisual = false, bool restorePreview = false)
    {
        CorrectionReversalLease? lease = reversalLease;
        KeyboardShadowReversalLease? keyboardLease = keyboardReversalLease;
        reversalLease = null;
        keyboardReversalLease = null;
        if (clearVisual)
        {
            CancelCorrectionFeedback();
        }
        if (lease is null && keyboardLease is null)
        {
            return;
        }
        HostProtocol.Write("reversal_invalidated", new
        {
            actionId = lease?.ActionId ?? keyboardLease!.ActionId,
            keyboardActionId = lease is not null ? keyboardLease?.ActionId : null,
            reason,
            restorePreview
        });
    }

    /// <summary>
    /// Makes everything derived from the current field state stale without closing the field:
    /// the next read of the same field starts a new writing revision, so a suggestion prepared
    /// against the old one fails its guard, and a read is queued at once. clearVisual also clears
    /// the prepared suggestion and the correction feedback now; invalidateFocusedUia drops the
    /// focus generation and input sequence that focused UIA last confirmed.
    /// </summary>
    private void Invalidate(string reason, bool clearVisual = false, bool invalidateFocusedUia = false)
    {
        Interlocked.Increment(ref presentationGeneration);
        stateSignature = null;
        if (invalidateFocusedUia)
        {
            focusedUiaConfirmedFocusGeneration = -1;
            focusedUiaConfirmedInputSequence = -1;
        }
        if (clearVisual)
        {
            CancelCorrectionFeedback();
            ClearPrepared();
        }
        QueueRead(reason);
    }

    /// <summary>
    /// The first reason a suggestion may not be shown or kept, or null when it may. It must be
    /// for the surface and state it was prepared against: the keyboard epoch for keyboard-shadow
    /// suggestions, the published focused-UIA field for focused-UIA ones. includeTransportDeadline
    /// also refuses a suggestion whose transport lifetime ran out; a suggestion already shown is
    /// not held to it.
    /// </summary>
    private string? PrepareGuardReason(PreparedSuggestion candidate, bool includeTransportDeadline = false)
    {
        if (paused)
        {
            return "paused";
        }
        if (PrepareTransportExpired(includeTransportDeadline, MonotonicMs(), candidate.ExpiresAtMonotonicMs))
        {
            return "transport_expired";
        }
        if (candidate.ProviderKind == "KEYBOARD_SHADOW")
        {
            // A keyboard-shadow suggestion describes the tracked tail, so the caret sits at its
            // end with nothing selected.
            if (candidate.ExpectedSelectionStart != candidate.ExpectedCaret || candidate.ExpectedSelectionEnd != candidate.ExpectedCaret)
            {
                return "keyboard_selection_mismatch";
            }
            KeyboardEpochTarget? currentKeyboard = CurrentKeyboardTarget();
            lock (keyboardEpochGate)
            {
                if (currentKeyboard is null || !keyboardEpoch.SameTarget(currentKeyboard))
                {
                    return "keyboard_unavailable";
                }
                if (candidate.SurfaceId != KeyboardSurfaceId() || candidate.FieldEpoch != keyboardEpoch.EpochId)
                {
                    return "keyboard_identity";
                }
                if (candidate.BaseWritingRevision != keyboardEpoch.BaseRevision || candidate.SpeculativeOperationSequence != keyboardEpoch.OperationSequence)
                {
                    return "keyboard_revision";
                }
                if (candidate.ExpectedCaret != keyboardEpoch.Tail.Length)
                {
                    return "keyboard_caret";
                }
            }
            return null;
        }
        if (candidate.ProviderKind != "FOCUSED_UIA")
        {
            return "provider_unsupported";
        }
        if (current is not { } snapshot || !(snapshot.FullWriting || (candidate.IsFieldValueSelection && snapshot.FieldValueSelection)))
        {
            return "surface_unavailable";
        }
        nint foreground = NativeMethods.GetForegroundWindow();
        if (foreground.ToInt64() != snapshot.ForegroundHwnd || NativeMethods.ForegroundFocus(foreground).ToInt64() != snapshot.NativeFocusHwnd)
        {
            return "focus_changed";
        }
        if (candidate.ApplicationId != snapshot.ApplicationId
            || candidate.ResourceId != snapshot.ResourceId
            || candidate.SurfaceId != currentSurfaceId
            || candidate.FieldEpoch != fieldEpoch)
        {
            return "surface_identity";
        }
        if (candidate.BaseWritingRevision != writingRevision)
        {
            return "surface_revision";
        }
        if (candidate.ExpectedCaret != snapshot.Caret
            || candidate.ExpectedSelectionStart != snapshot.SelectionStart
            || candidate.ExpectedSelectionEnd != snapshot.SelectionEnd)
        {
            return "surface_caret";
        }
        // An accepted focused-UIA edit fences its surface until the field shows the edit.
        if (PostAcceptFenceBlocks(focusedUiaPostAcceptFence?.SurfaceId, candidate.SurfaceId))
        {
            return "post_accept_fence";
        }
        return null;
    }
}
