using System.Text.Json;
using System.Windows.Threading;

namespace Galdeto.IntelliSense.Host;

internal sealed partial class UniversalWritingCoordinator
{
    /// <summary>
    /// Bound for one MSAA capability read. The same bound applies to a focused UIA read that polls
    /// for a typed boundary, so neither can hold a verification step for longer.
    /// </summary>
    private const int MsaaCapabilityProbeTimeoutMs = 250;

    /// <summary>
    /// Lifetime of a pixel challenge (discovery and placement) and the bound on any other wait that
    /// must not outlive one, such as a clipboard lease.
    /// </summary>
    private const int PixelDiscoveryChallengeLifetimeMs = 2_000;

    /// <summary>
    /// A recall source request that has no view or refusal after this long falls back to the
    /// catalogue as REQUEST_TIMEOUT.
    /// </summary>
    private const int RecallSourceRequestTimeoutMs = 1_500;

    /// <summary>
    /// Consecutive NO_MATCH placements after which one epoch stops pixel placement tracking. A
    /// match resets the count and a new epoch restarts it.
    /// </summary>
    private const int PixelPlacementMissLimit = 3;

    /// <summary>
    /// A paste is read by the target application asynchronously, so a lease that was pasted without
    /// a readback is restored only after this settle time.
    /// </summary>
    private const int PastedClipboardSettleMs = 150;

    /// <summary>
    /// Mode of a challenge that checks typing inside the field bounds MSAA reported.
    /// </summary>
    private const string FieldBoundedVerificationMode = "FIELD_BOUNDED";

    /// <summary>
    /// Mode of a challenge that searches the whole foreground window for the typed text, used when
    /// MSAA could not describe the field.
    /// </summary>
    private const string PixelDiscoveryVerificationMode = "PIXEL_DISCOVERY";

    /// <summary>
    /// Mode of a challenge that finds the typing edge of a grounded epoch near its tracked anchor.
    /// </summary>
    private const string PixelPlacementVerificationMode = "PIXEL_PLACEMENT";

    /// <summary>
    /// Authority names passed to KeyboardShadowEpoch.TryGround. They are the same strings the
    /// grounding events publish as authorityMode.
    /// </summary>
    private static class GroundingAuthorityMode
    {
        internal const string FocusedUia = "FOCUSED_UIA";
    }

    private readonly BoundedMsaaCapabilityProbe msaaCapabilityProbe = new();
    private long groundingGeneration;
    private long statePublishRevision;
    private long visualVerificationGeneration;
    private KeyboardVisualVerificationChallenge? activeVisualVerification;
    private KeyboardVisualPlacementOperation? latestVisualPlacementOperation;
    private string? pixelPlacementBootstrapAfterMissEpochId;
    private int pixelPlacementConsecutiveMisses;

    private FieldRecallPresentation? fieldRecall;
    private RecallSelectionSession? recallSelection;
    private RecallFollowSession? recallFollow;
    private RecallSelectionSession? pendingRecallCommit;
    private PendingRecallSourceRequest? pendingRecallSourceRequest;
    private DispatcherTimer? recallSourceRequestTimer;
    private long recallSourceRequestSequence;
    private long recallCommitGeneration;

    private SuccessorLaneSession? successorLane;
    private SuccessorPassageSession? successorPassage;
    private SuccessorPassageSession? pendingSuccessorPassageCommit;
    private readonly SuccessorReplay successorReplay = new();
    private readonly Dictionary<string, IReadOnlyList<PreparedSuggestion>> cachedSuccessorTapes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SuccessorLanePlan> cachedSuccessorLanePlans = new(StringComparer.Ordinal);
    private string? cachedSuccessorParentId;
    private long successorPassageCommitGeneration;
    private long postAcceptanceSuccessorExpiryGeneration;
    private PostAcceptanceVisualProjection? postAcceptanceVisualProjection;
    private long postAcceptFenceGeneration;

    /// <summary>
    /// One timer, bound to the coordinator's dispatcher, fires at the pending recall source
    /// request's deadline. A tick before the deadline re-arms for the time left.
    /// </summary>
    private DispatcherTimer recallSourceRequestPulse
    {
        get
        {
            if (recallSourceRequestTimer is null)
            {
                recallSourceRequestTimer = new DispatcherTimer(DispatcherPriority.Send, dispatcher);
                recallSourceRequestTimer.Tick += (_, _) => ExpirePendingRecallSourceRequestIfDue(MonotonicMs());
            }
            return recallSourceRequestTimer;
        }
    }

    /// <summary>
    /// Blocked applications are named by the same normalised application id the focused reader
    /// uses. A missing list blocks nothing.
    /// </summary>
    internal static bool ApplicationMayGround(IReadOnlySet<string>? blockedApplicationIds, string applicationId) =>
        blockedApplicationIds?.Contains(applicationId) != true;

    /// <summary>
    /// A focused grounding read owns its result only while no newer read was scheduled, the epoch
    /// it was scheduled for is still the live one and that epoch is still provisional.
    /// </summary>
    internal static bool GroundingCompletionOwned(
        long expectedGeneration,
        long currentGeneration,
        string? expectedEpochId,
        string? currentEpochId,
        KeyboardEpochPhase phase) =>
        expectedGeneration == currentGeneration &&
        expectedEpochId is not null &&
        expectedEpochId == currentEpochId &&
        phase == KeyboardEpochPhase.Provisional;

    /// <summary>
    /// A read released by the recovery circuit is judged by the same rule as a timely read: any
    /// grounding scheduled while it was stalled makes it stale.
    /// </summary>
    internal static bool RecoverableGroundingCompletionOwned(
        long expectedGeneration,
        long currentGeneration,
        string? expectedEpochId,
        string? currentEpochId,
        KeyboardEpochPhase phase) =>
        GroundingCompletionOwned(expectedGeneration, currentGeneration, expectedEpochId, currentEpochId, phase);

    /// <summary>
    /// A snapshot may mutate the epoch only when the epoch has a target, that target is still the
    /// live keyboard target and the snapshot was read from it. A snapshot from another window or
    /// process never moves, grounds or resets the epoch.
    /// </summary>
    private bool GroundingMutationOwned(
        UiaSnapshot snapshot,
        KeyboardEpochTarget? epochTarget,
        KeyboardEpochTarget? liveTarget) =>
        epochTarget is not null &&
        epochTarget == liveTarget &&
        SnapshotTargetMatches(snapshot, epochTarget);

    /// <summary>
    /// Only PROTECTED and READ_ONLY are vetoes: they prove the field must not be written. Every
    /// other failure says only that MSAA could not describe the field.
    /// </summary>
    internal static bool MsaaProbeFailureMayMutateEpoch(string? rejectionReason) =>
        rejectionReason is "PROTECTED" or "READ_ONLY";

    /// <summary>
    /// A veto invalidates the epoch it was read for, even when its attempt no longer owns
    /// verification, but only while that epoch is live (provisional or grounded) on the same
    /// target.
    /// </summary>
    internal static bool ShouldApplyMsaaVeto(
        KeyboardEpochPhase phase,
        bool sameEpoch,
        bool sameTarget,
        string? rejectionReason) =>
        MsaaProbeFailureMayMutateEpoch(rejectionReason) &&
        sameEpoch &&
        sameTarget &&
        phase is KeyboardEpochPhase.Provisional or KeyboardEpochPhase.Grounded;

    /// <summary>
    /// After a timed-out or busy probe nothing is known from MSAA, so discovery needs a native edit
    /// positively known to be neither password nor read-only, and an owner already waiting on
    /// visual evidence for this epoch: the post-acceptance projection or unconfirmed typing. A first
    /// attempt without either reports VISUAL_UNAVAILABLE and leaves grounding to focused UIA.
    /// </summary>
    internal static bool MsaaTimeoutMayStartPixelDiscovery(
        bool postAcceptanceProjectionOwned,
        bool nativeEditableKnown,
        bool awaitingTypingConfirmation) =>
        nativeEditableKnown &&
        (postAcceptanceProjectionOwned || awaitingTypingConfirmation);

    /// <summary>
    /// Discovery may follow a failure only when MSAA read the field's state, found it neither
    /// protected, read-only, unavailable nor unfocused, and failed only to describe its text or
    /// caret. A changed target, a dead or non-editable object and an unread state never fall back.
    /// </summary>
    internal static bool PixelDiscoveryMayFollowMsaaFailure(string? rejectionReason) =>
        rejectionReason is "ROLE_NOT_TEXT" or "BOUNDS_UNKNOWN" or "BOUNDS_INVALID"
            or "IA2_ROLE_UNKNOWN" or "IA2_STATE_UNKNOWN" or "IA2_STALE" or "IA2_TEXT_UNAVAILABLE"
            or "IA2_IDENTITY_UNAVAILABLE" or "IA2_CARET_EXTENTS_UNAVAILABLE" or "IA2_CARET_NOT_OWNED";

    /// <summary>
    /// Both rectangles must be finite with a positive size, and the bounds must lie wholly inside
    /// the search region, edges included. Example: (100,50,1,20) lies in (100,50,800,600), while
    /// (99,50,1,20) does not.
    /// </summary>
    internal static bool PixelDiscoveryBoundsWithinSearch(PhysicalBounds bounds, PhysicalBounds search) =>
        FinitePositive(bounds) &&
        FinitePositive(search) &&
        bounds.X >= search.X &&
        bounds.Y >= search.Y &&
        bounds.X + bounds.Width <= search.X + search.Width &&
        bounds.Y + bounds.Height <= search.Y + search.Height;

    private static bool FinitePositive(PhysicalBounds bounds) =>
        double.IsFinite(bounds.X) && double.IsFinite(bounds.Y) &&
        double.IsFinite(bounds.Width) && double.IsFinite(bounds.Height) &&
        bounds.Width > 0 && bounds.Height > 0;

    /// <summary>
    /// Starts one pixel placement challenge for the latest typing operation of a grounded epoch.
    /// Placement never displaces a grounding challenge, and a placement still in flight coalesces
    /// later input: its completion starts the follow-up. The search is a band of two lines above
    /// and below the tracked anchor across the window; after a miss the whole window is searched.
    /// An epoch stops tracking after PixelPlacementMissLimit misses in a row.
    /// </summary>
    private bool TryStartPixelPlacementTracking(FocusedCaretGeometryRequest request)
    {
        if (disposed || paused)
        {
            return false;
        }
        double nowMs = MonotonicMs();
        var active = activeVisualVerification;
        if (active is not null
            && (active.VerificationMode != PixelPlacementVerificationMode || nowMs <= active.ExpiresAtMonotonicMs))
        {
            return false;
        }
        if (pixelPlacementBootstrapAfterMissEpochId == request.EpochId
            && pixelPlacementConsecutiveMisses >= PixelPlacementMissLimit)
        {
            return false;
        }

        KeyboardVisualPlacementOperation? operation;
        long generation;
        lock (keyboardEpochGate)
        {
            operation = latestVisualPlacementOperation;
            if (keyboardEpoch.Phase != KeyboardEpochPhase.Grounded
                || keyboardEpoch.EpochId != request.EpochId
                || !keyboardEpoch.SameTarget(request.Target)
                || CurrentKeyboardTarget() != request.Target
                || operation is null
                || operation.EpochId != request.EpochId
                || operation.Target != request.Target
                || operation.Kind is not ("INSERT" or "BACKSPACE"))
            {
                return false;
            }
            generation = Volatile.Read(ref visualVerificationGeneration);
        }

        var window = PlacementWindow(request.Target);
        var anchor = PixelPlacementTrackingAnchor(visualPlacementGeometry, request.EpochId, request.Target);
        if (window is null || anchor is null)
        {
            return false;
        }
        bool bootstrap = pixelPlacementBootstrapAfterMissEpochId == request.EpochId
            || !PixelDiscoveryBoundsWithinSearch(anchor, window);
        PhysicalBounds search = window;
        if (!bootstrap)
        {
            // Lines are at least 8 px, so a 2 px typing edge still yields a usable band.
            double line = Math.Max(anchor.Height, 8d);
            double top = Math.Max(window.Y, anchor.Y - (2 * line));
            double bottom = Math.Min(window.Y + window.Height, anchor.Y + anchor.Height + (2 * line));
            search = new PhysicalBounds(window.X, top, window.Width, bottom - top);
        }
        if (search.Width < 4 || search.Height < 4)
        {
            return false;
        }

        string requestId = Guid.NewGuid().ToString("D");
        string localityToken = PixelDiscoveryLocalityToken(request.Target, request.EpochId);
        double expiresAtMonotonicMs = nowMs + PixelDiscoveryChallengeLifetimeMs;
        var challenge = new KeyboardVisualVerificationChallenge(
            requestId,
            generation,
            request.EpochId,
            operation.OperationSequence,
            request.Target,
            PixelPlacementVerificationMode,
            localityToken,
            search,
            null,
            operation.OccurredAtMonotonicMs,
            expiresAtMonotonicMs,
            request.InputSequence,
            operation.Kind);
        activeVisualVerification = challenge;
        if (PostAcceptanceVisualProjectionOwns(request.EpochId, operation.OperationSequence))
        {
            ScheduleVisualVerificationExpiry(challenge);
        }
        HostProtocol.Write("visual_verification_request", new
        {
            requestId,
            epochId = request.EpochId,
            operationSequence = operation.OperationSequence,
            inputSequence = request.InputSequence,
            operationKind = operation.Kind,
            verificationMode = PixelPlacementVerificationMode,
            applicationId = ApplicationId(request.Target.ProcessId),
            target = new
            {
                foregroundHwnd = request.Target.ForegroundHwnd,
                nativeFocusHwnd = request.Target.NativeFocusHwnd,
                processId = request.Target.ProcessId,
                inputThreadId = request.Target.InputThreadId,
                keyboardLayout = request.Target.KeyboardLayout,
                deviceEditTargetToken = localityToken
            },
            localityBounds = new
            {
                x = search.X,
                y = search.Y,
                width = search.Width,
                height = search.Height,
                coordinateSpace = "GLOBAL_PHYSICAL_PIXELS"
            },
            anchorBounds = new
            {
                x = anchor.X,
                y = anchor.Y,
                width = anchor.Width,
                height = anchor.Height,
                coordinateSpace = "GLOBAL_PHYSICAL_PIXELS"
            },
            bootstrap,
            occurredAtMonotonicMs = operation.OccurredAtMonotonicMs,
            captureStartedMonotonicMs = nowMs,
            expiresAtMonotonicMs
        });
        return true;
    }

    /// <summary>
    /// A field_recall command names one remembered-values entry for the field its hold describes:
    /// recallId (at most 128 units), label (at most 64), the booleans hasValues and expanded, and
    /// the fields of a hold command. A missing recallId withdraws the entry. A malformed command,
    /// or one whose hold fails the hold guard, changes nothing and, as with a hold, writes no event.
    /// With a suggestion prepared the entry only replaces the memory header, otherwise it is shown
    /// alone; an entry that cannot be shown is withdrawn.
    /// </summary>
    private void ApplyFieldRecall(JsonElement command)
    {
        string? recallId = Text(command, "recallId", 128);
        if (recallId is null)
        {
            fieldRecall = null;
            overlay.SetFieldRecall(null);
            return;
        }
        string? label = Text(command, "label", 64);
        TypingHold? owner = ParseTypingHold(command);
        if (label is null
            || owner is null
            || !command.TryGetProperty("hasValues", out var hasValuesElement)
            || hasValuesElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || !command.TryGetProperty("expanded", out var expandedElement)
            || expandedElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || TypingHoldGuardReason(owner) is not null)
        {
            return;
        }
        var presentation = new FieldRecallPresentation(
            recallId, label, hasValuesElement.GetBoolean(), expandedElement.GetBoolean(), owner);
        fieldRecall = presentation;
        if (prepared is not null)
        {
            overlay.SetFieldRecall(presentation);
            return;
        }
        if (!overlay.ShowFieldRecall(presentation))
        {
            fieldRecall = null;
            overlay.SetFieldRecall(null);
        }
    }

    /// <summary>
    /// A field recall owns the popup while it is visible and its hold still passes the hold guard.
    /// A stale hold drops the entry.
    /// </summary>
    private bool FieldRecallOwned()
    {
        var recall = fieldRecall;
        if (recall is null || paused || !overlay.IsVisible)
        {
            return false;
        }
        if (TypingHoldGuardReason(recall.Owner) is null)
        {
            return true;
        }
        fieldRecall = null;
        return false;
    }

    /// <summary>
    /// The popup's field recall button asks the parent to open the remembered values, and its close
    /// button withdraws the entry. Actions for an entry that is no longer shown are dropped.
    /// </summary>
    private void OnFieldRecallAction(string action, string recallId)
    {
        if (disposed || stopping || fieldRecall?.Id != recallId || action is not ("open" or "close"))
        {
            return;
        }
        if (action == "close")
        {
            fieldRecall = null;
            overlay.SetFieldRecall(null);
        }
        HostProtocol.Write("field_recall_action", new { action, recallId });
    }

    /// <summary>
    /// Publishes a recall commit that did not reach the field, both as the recall source's failure
    /// and as the suggestion's receipt for the selected literal.
    /// </summary>
    private void PublishRecallCommitFailure(RecallSelectionSession session, string status, string reason)
    {
        QueuePrivateDebug("recall_commit_failed", new
        {
            session.SourceView.SourceViewHandle,
            session.SelectedSegmentCount,
            Status = status,
            Reason = reason
        });
        HostProtocol.Write("recall_source", new
        {
            session.Suggestion.SuggestionId,
            session.SourceView.SourceViewHandle,
            session.SourceView.OccurrenceHandle,
            Status = "FAILED",
            Reason = reason
        });
        Receipt(session.Suggestion, status, acceptedLiteralId: session.Candidate.LiteralId,
            reason: reason.ToLowerInvariant(), editMechanism: "none");
    }

    /// <summary>
    /// Pastes the committed recall text at the caret. Every step re-checks the commit generation,
    /// the activation input, the lifecycle, the route and that the session is still the pending
    /// commit, so Escape, a click or a focus change stops it before anything is sent. A word commit
    /// is confirmed later by its follow-up bridge; any other keyboard-shadow commit is recorded in
    /// the epoch as the host's own insertion, and an epoch that cannot project it is invalidated.
    /// </summary>
    private async Task BeginRecallCommit(
        RecallSelectionSession session,
        long commitGeneration,
        long eventGeneration,
        long lifecycle)
    {
        string text = session.PasteText;
        bool Owned() =>
            !disposed && !stopping && !paused &&
            Volatile.Read(ref recallCommitGeneration) == commitGeneration &&
            Volatile.Read(ref insertionInputGeneration) == eventGeneration &&
            Volatile.Read(ref lifecycleGeneration) == lifecycle &&
            ReferenceEquals(Volatile.Read(ref pendingRecallCommit), session) &&
            SuccessorPassageCommitRouteOwned(session.Target, CurrentKeyboardTarget());

        bool shadowRecorded = true;
        string? failure = await PasteOwnedTextAsync(
            text,
            "",
            Owned,
            () =>
            {
                if (recallFollow is { AwaitingConfirmation: true, Dispatched: false } follow)
                {
                    follow.MarkDispatched();
                }
                else if (session.Suggestion.ProviderKind == "KEYBOARD_SHADOW")
                {
                    lock (keyboardEpochGate)
                    {
                        shadowRecorded = keyboardEpoch.SameTarget(session.Target)
                            && keyboardEpoch.ProjectReplacement(session.CommitCandidate) is { } projection
                            && keyboardEpoch.CommitSynthetic(projection);
                    }
                }
            },
            "galdeto-intellisense-recall-clipboard-sta").ConfigureAwait(false);

        try
        {
            await dispatcher.InvokeAsync(() =>
            {
                if (Interlocked.CompareExchange(ref pendingRecallCommit, null, session) != session)
                {
                    // Escape, a click or a focus change already retired this commit and reported it.
                    return;
                }
                if (failure is not null)
                {
                    if (recallFollow is { AwaitingConfirmation: true, Dispatched: false })
                    {
                        recallFollow = null;
                    }
                    PublishRecallCommitFailure(session, "failed", failure);
                    return;
                }
                if (!shadowRecorded)
                {
                    InvalidateKeyboardEpoch("recall_commit_unprojected");
                }
                HostProtocol.Write("recall_source", new
                {
                    session.Suggestion.SuggestionId,
                    session.SourceView.SourceViewHandle,
                    session.SourceView.OccurrenceHandle,
                    Status = "COMMITTED",
                    SelectedSegmentCount = session.HasTextRange ? (int?)null : session.SelectedSegmentCount,
                    PastedTextLength = text.Length
                });
                Receipt(session.Suggestion, "attempted_unverified", acceptedLiteralId: session.Candidate.LiteralId,
                    editMechanism: "clipboard");
                QueueRead("recall_commit");
            }, DispatcherPriority.Send);
        }
        catch
        {
            // The dispatcher may already be shut down; nothing is left to report to.
        }
    }

    /// <summary>
    /// Sends one owned paste through a private clipboard lease. The clipboard gate is held from
    /// before the lease until the lease is restored, and ownership is checked before the lease and
    /// again on the dispatcher immediately before the paste. Returns null when the paste was sent,
    /// otherwise the failure reason. A sent paste restores the user's clipboard only after the
    /// settle time; an unsent one restores it at once.
    /// </summary>
    private async Task<string?> PasteOwnedTextAsync(
        string text,
        string replaceBeforeCaret,
        Func<bool> owned,
        Action sent,
        string staName)
    {
        await clipboardMutationGate.WaitAsync().ConfigureAwait(false);
        ClipboardLease? lease = null;
        bool pasted = false;
        try
        {
            if (!await dispatcher.InvokeAsync(owned, DispatcherPriority.Send))
            {
                return "OWNERSHIP_CHANGED";
            }
            var leaseOperation = StaOperation.Run(() => ClipboardLease.TryBegin(text), staName);
            if (await Task.WhenAny(leaseOperation, Task.Delay(PixelDiscoveryChallengeLifetimeMs))
                    .ConfigureAwait(false) != leaseOperation)
            {
                // The lease may still be created after the wait; it is then restored at once.
                _ = RestoreLateLeaseAsync(leaseOperation);
                return "CLIPBOARD_LEASE_TIMEOUT";
            }
            try { lease = await leaseOperation.ConfigureAwait(false); }
            catch { lease = null; }
            if (lease is null)
            {
                return "CLIPBOARD_UNAVAILABLE";
            }
            var leased = lease;
            pasted = await dispatcher.InvokeAsync(() =>
            {
                if (!owned() || NativeMethods.CommandModifierDown()) return false;
                if (!NativeMethods.SendReplacementPaste(replaceBeforeCaret, "")) return false;
                clipboardLease = leased;
                sent();
                return true;
            }, DispatcherPriority.Send);
            return pasted ? null : "PASTE_NOT_SENT";
        }
        catch
        {
            return "PASTE_NOT_SENT";
        }
        finally
        {
            if (lease is not null)
            {
                if (pasted)
                {
                    await RestorePastedClipboardLeaseAsync(lease).ConfigureAwait(false);
                }
                else
                {
                    await RestoreClipboardLeaseAsync(lease, staName + "-restore").ConfigureAwait(false);
                }
            }
            clipboardMutationGate.Release();
        }
    }

    private async Task RestoreLateLeaseAsync(Task<ClipboardLease?> leaseOperation)
    {
        ClipboardLease? lateLease;
        try { lateLease = await leaseOperation.ConfigureAwait(false); }
        catch { lateLease = null; }
        if (lateLease is not null)
        {
            await RestoreClipboardLeaseAsync(lateLease, "galdeto-intellisense-late-lease-restore-sta")
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Only the context boundaries of the recall protocol are published: another field, another
    /// resource, or a field that became protected or read-only.
    /// </summary>
    internal static bool RecallContextBoundaryReasonAllowed(string? reason) =>
        reason is "field_changed" or "resource_changed" or "protected_field" or "read_only_field";

    /// <summary>
    /// The deadline is RecallSourceRequestTimeoutMs after the monotonic time of the request.
    /// </summary>
    internal static double RecallSourceRequestDeadline(double nowMonotonicMs) =>
        nowMonotonicMs + RecallSourceRequestTimeoutMs;

    /// <summary>
    /// A source may be requested only for the displayed, selected recall occurrence of a recall
    /// catalogue or word completion, when the occurrence is a non-automatic completion or typo
    /// correction and the destination is still owned.
    /// </summary>
    internal static bool RecallSourceRequestMayStart(
        PreparedSuggestion suggestion,
        PreparedCandidate candidate,
        bool destinationOwned) =>
        destinationOwned &&
        (suggestion.IsRecallCatalog || suggestion.IsWordCompletion) &&
        suggestion.HasSelectedCandidate &&
        suggestion.EffectiveDisplayCandidateIndices.Contains(suggestion.SelectedIndex) &&
        candidate.IsRecallOccurrence &&
        !candidate.AutomaticEligible &&
        candidate.ActionKind is "CONTEXT_COMPLETION" or "CONTEXT_TYPO_CORRECTION";

    /// <summary>
    /// The texts an application may actually leave for a typed boundary, the typed text first. A
    /// line break may land as CR LF, LF or CR, and straight quotes and an ellipsis may be replaced
    /// by their typographic forms. Any other boundary lands only as typed.
    /// </summary>
    internal static IEnumerable<string> BoundaryTextAlternatives(string boundary)
    {
        var alternatives = new List<string> { boundary };
        IEnumerable<string> variants = boundary switch
        {
            "\r\n" or "\n" or "\r" => ["\r\n", "\n", "\r"],
            "'" => ["\u2019"],
            "\"" => ["\u201D", "\u201C"],
            "..." => ["\u2026"],
            _ => []
        };
        foreach (var variant in variants)
        {
            if (!alternatives.Contains(variant, StringComparer.Ordinal))
            {
                alternatives.Add(variant);
            }
        }
        return alternatives;
    }

    /// <summary>
    /// Ends the live passage. Bumping the commit generation makes any commit started for it stale.
    /// The public event, when there is one, is the caller's.
    /// </summary>
    private void CancelSuccessorPassage(SuccessorPassageSession passage, string reason)
    {
        if (!ReferenceEquals(successorPassage, passage))
        {
            return;
        }
        successorPassage = null;
        Interlocked.Increment(ref successorPassageCommitGeneration);
        ClearCaretShellOwner();
        overlay.ClearNow();
        predictionStrip.ClearNow();
        QueuePrivateDebug("successor_passage_canceled", new
        {
            passageId = passage.Plan.PassageId,
            committed = passage.SelectedSegmentCount,
            stage = reason
        });
    }

    /// <summary>
    /// At a More lane's displayed boundary, the boundary suggestion and its cached continuation
    /// become the lane's next page when they form a valid plan: the boundary is the next page's
    /// first segment, its parent is the finished page's last segment, and nothing of the new page
    /// is accepted yet. Any other state gives null and the boundary is shown as an ordinary
    /// suggestion.
    /// </summary>
    internal static SuccessorLanePageHandoff? DecideSuccessorLanePageHandoff(
        SuccessorLaneSession lane,
        PreparedSuggestion boundary,
        string? cachedParentId,
        IReadOnlyDictionary<string, IReadOnlyList<PreparedSuggestion>> cachedTapes)
    {
        if (lane.Plan.Ending != SuccessorLaneEnding.More ||
            !lane.AtDisplayedBoundary ||
            lane.BoundarySuggestionId != boundary.SuggestionId ||
            boundary.ProviderKind != "KEYBOARD_SHADOW" ||
            boundary.Candidates.Count != 1 ||
            boundary.SelectedIndex != 0 ||
            cachedParentId != boundary.SuggestionId ||
            !cachedTapes.TryGetValue(boundary.Selected.LiteralId, out var continuation) ||
            continuation.Count == 0)
        {
            return null;
        }
        var finished = lane.Plan.Segments[^1];
        var nextPlan = SuccessorLanePlan.TryCreate(
            finished.SuggestionId,
            finished.LiteralId,
            new[] { boundary }.Concat(continuation).ToArray());
        if (nextPlan is null || nextPlan.Segments[0].SuggestionId != boundary.SuggestionId)
        {
            return null;
        }
        return new SuccessorLanePageHandoff(
            CompletedLaneId: lane.Plan.LaneId,
            NextPlan: nextPlan,
            Target: lane.Target,
            AcceptedSegmentCount: 0,
            ActionableSuggestionId: nextPlan.Segments[0].SuggestionId);
    }

    /// <summary>
    /// The boundary is presented at ContextIdle, below Render, so the lane's last accepted frame is
    /// painted first. A lane whose transition is not due, or already queued, queues nothing.
    /// </summary>
    private void QueueSuccessorLaneBoundary(SuccessorLaneSession lane)
    {
        if (!lane.TryQueueBoundaryTransition()) return;
        dispatcher.BeginInvoke(
            () => PresentSuccessorLaneBoundary(lane),
            DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Tapes of another parent, or every tape when replaceExisting is set, are dropped first, so no
    /// continuation survives under a parent it was not cached for. A tape of two or more rows also
    /// yields a lane plan, unless a live lane is running and the tapes are not its own
    /// continuation (trustSuccessorLane): a live lane never spawns a second lane from a foreign tape.
    /// </summary>
    private void ReplaceCachedSuccessorTapes(
        string parentId,
        IReadOnlyDictionary<string, IReadOnlyList<PreparedSuggestion>> tapes,
        bool trustSuccessorLane = false,
        bool replaceExisting = false)
    {
        if (replaceExisting || !string.Equals(cachedSuccessorParentId, parentId, StringComparison.Ordinal))
        {
            cachedSuccessorTapes.Clear();
            cachedSuccessorLanePlans.Clear();
        }
        cachedSuccessorParentId = parentId;
        bool lanePlansAllowed = successorLane is null || trustSuccessorLane;
        foreach (var (literalId, tape) in tapes)
        {
            cachedSuccessorTapes[literalId] = tape;
            cachedSuccessorLanePlans.Remove(literalId);
            if (lanePlansAllowed && SuccessorLanePlan.TryCreate(parentId, literalId, tape) is { } plan)
            {
                cachedSuccessorLanePlans[literalId] = plan;
            }
        }
    }

    /// <summary>
    /// Restores a lease whose paste had no readback. The target reads the clipboard when it
    /// processes the paste, so the user's contents come back only after the settle time, and the
    /// shared field is cleared only while it still holds this lease.
    /// </summary>
    private async Task RestorePastedClipboardLeaseAsync(ClipboardLease lease)
    {
        await Task.Delay(PastedClipboardSettleMs).ConfigureAwait(false);
        await RestoreClipboardLeaseAsync(lease, "galdeto-intellisense-passage-clipboard-restore-sta")
            .ConfigureAwait(false);
        Interlocked.CompareExchange(ref clipboardLease, null, lease);
    }

    /// <summary>
    /// The live lane owns the keyboard target while that target is the current one and the
    /// keyboard epoch still runs on it.
    /// </summary>
    private bool SuccessorLaneOwnsCurrentKeyboardTarget()
    {
        var lane = successorLane;
        if (lane is null || CurrentKeyboardTarget() != lane.Target)
        {
            return false;
        }
        lock (keyboardEpochGate)
        {
            return keyboardEpoch.SameTarget(lane.Target);
        }
    }

    /// <summary>
    /// An unpainted keyboard-shadow suggestion may be accepted only as the lane's next segment: the
    /// lane's current id, one candidate, the live epoch, and the lane's target both owned by the
    /// epoch and current.
    /// </summary>
    internal static bool SuccessorLaneUnpaintedAcceptanceOwned(
        SuccessorLaneSession? lane,
        string suggestionId,
        string providerKind,
        int candidateCount,
        string? fieldEpoch,
        string? epochId,
        KeyboardEpochTarget? currentTarget,
        bool epochOwnsLaneTarget) =>
        lane is not null &&
        epochOwnsLaneTarget &&
        currentTarget is not null &&
        currentTarget == lane.Target &&
        providerKind == "KEYBOARD_SHADOW" &&
        candidateCount == 1 &&
        !string.IsNullOrEmpty(fieldEpoch) &&
        fieldEpoch == epochId &&
        lane.CurrentSuggestionId == suggestionId;

    /// <summary>
    /// A keyboard acceptance keeps the successor replay, the lane and the caret window through its
    /// handoff when a cached successor follows, when the accepted candidate opens a successor
    /// passage in the caret popup, or when it is the live lane's next segment (the last one
    /// included), as the focused-UIA acceptance does for passages.
    /// </summary>
    internal static bool KeyboardAcceptanceKeepsSuccessor(
        bool cachedSuccessor,
        bool caretPopup,
        SuccessorLaneSession? lane,
        PreparedSuggestion accepted,
        PreparedCandidate candidate) =>
        cachedSuccessor ||
        (caretPopup && candidate.SuccessorPassage is not null) ||
        lane?.Owns(accepted, candidate) == true;

    /// <summary>
    /// Writing into a route needs its target to be the known current keyboard target.
    /// </summary>
    internal static bool SuccessorPassageCommitRouteOwned(KeyboardEpochTarget route, KeyboardEpochTarget? currentTarget) =>
        currentTarget is not null && currentTarget == route;

    /// <summary>
    /// A route survives while the current target is its own or not known.
    /// </summary>
    internal static bool SuccessorPassageRouteMatchesOrUnknown(KeyboardEpochTarget route, KeyboardEpochTarget? currentTarget) =>
        currentTarget is null || currentTarget == route;

    /// <summary>
    /// A focus event belongs to a route when it names a window under the route's foreground root in
    /// the route's process, while the route itself still matches or the target is unknown.
    /// </summary>
    internal static bool SuccessorPassageFocusEventMatchesRoute(
        KeyboardEpochTarget route,
        KeyboardEpochTarget? currentTarget,
        long hwnd,
        long rootHwnd,
        int processId) =>
        SuccessorPassageRouteMatchesOrUnknown(route, currentTarget) &&
        hwnd != 0 &&
        rootHwnd == route.ForegroundHwnd &&
        processId == route.ProcessId;

    /// <summary>
    /// While a passage, live or committing, runs on its route, the passage owns what is shown and a
    /// client refresh must not touch placement memory or the epoch.
    /// </summary>
    internal static bool SuccessorPassageOwnsClientRefresh(SuccessorPassageSession? passage, KeyboardEpochTarget? currentTarget) =>
        passage is not null &&
        SuccessorPassageRouteMatchesOrUnknown(passage.Target, currentTarget);

    /// <summary>
    /// Records the commit request, then pastes the selected segments once the root insertion is
    /// committed. The paste replaces the owned whitespace suffix before the caret, which the
    /// passage's first segment reconstitutes. An empty selection or a lost route or epoch cancels
    /// the passage. While the paste runs the passage is the pending commit; a keyboard-shadow
    /// epoch records the paste as the host's own insertion.
    /// </summary>
    private bool TryStartSuccessorPassageCommit(SuccessorPassageSession passage)
    {
        if (!ReferenceEquals(successorPassage, passage))
        {
            return false;
        }
        passage.RequestCommit();
        if (!passage.RootInsertionCommitted)
        {
            return false;
        }
        string? refusal = passage.SelectedSegmentCount == 0
            ? "EMPTY_SELECTION"
            : !SuccessorPassageCommitRouteOwned(passage.Target, CurrentKeyboardTarget())
                ? "ROUTE_CHANGED"
                : null;
        if (refusal is null && passage.ProviderKind == "KEYBOARD_SHADOW")
        {
            lock (keyboardEpochGate)
            {
                if (!keyboardEpoch.SameTarget(passage.Target) ||
                    keyboardEpoch.EpochId != passage.FieldEpoch ||
                    !keyboardEpoch.Tail.EndsWith(passage.Plan.ReplaceOwnedSuffix, StringComparison.Ordinal))
                {
                    refusal = "EPOCH_CHANGED";
                }
            }
        }
        if (refusal is not null)
        {
            CancelSuccessorPassage(passage, refusal.ToLowerInvariant());
            HostProtocol.Write("successor_passage", new
            {
                passage_id = passage.Plan.PassageId,
                status = "CANCELED",
                reason = refusal
            });
            return false;
        }

        long generation = Interlocked.Increment(ref successorPassageCommitGeneration);
        long lifecycle = Volatile.Read(ref lifecycleGeneration);
        successorPassage = null;
        pendingSuccessorPassageCommit = passage;
        _ = CommitSuccessorPassageAsync(passage, passage.SelectedText, generation, lifecycle);
        return true;
    }

    private async Task CommitSuccessorPassageAsync(
        SuccessorPassageSession passage,
        string text,
        long generation,
        long lifecycle)
    {
        bool Owned()
        {
            if (disposed || stopping || paused ||
                Volatile.Read(ref successorPassageCommitGeneration) != generation ||
                Volatile.Read(ref lifecycleGeneration) != lifecycle ||
                !ReferenceEquals(Volatile.Read(ref pendingSuccessorPassageCommit), passage) ||
                !SuccessorPassageCommitRouteOwned(passage.Target, CurrentKeyboardTarget()))
            {
                return false;
            }
            if (passage.ProviderKind != "KEYBOARD_SHADOW")
            {
                return true;
            }
            lock (keyboardEpochGate)
            {
                return keyboardEpoch.SameTarget(passage.Target) &&
                    keyboardEpoch.EpochId == passage.FieldEpoch &&
                    keyboardEpoch.Tail.EndsWith(passage.Plan.ReplaceOwnedSuffix, StringComparison.Ordinal);
            }
        }

        bool shadowRecorded = true;
        string? failure = await PasteOwnedTextAsync(
            text,
            passage.Plan.ReplaceOwnedSuffix,
            Owned,
            () =>
            {
                if (passage.ProviderKind != "KEYBOARD_SHADOW") return;
                lock (keyboardEpochGate)
                {
                    string tail = keyboardEpoch.Tail;
                    string suffix = passage.Plan.ReplaceOwnedSuffix;
                    shadowRecorded = tail.EndsWith(suffix, StringComparison.Ordinal)
                        && keyboardEpoch.CommitSynthetic(tail[..(tail.Length - suffix.Length)] + text);
                }
            },
            "galdeto-intellisense-passage-clipboard-sta").ConfigureAwait(false);

        try
        {
            await dispatcher.InvokeAsync(() =>
            {
                if (Interlocked.CompareExchange(ref pendingSuccessorPassageCommit, null, passage) != passage)
                {
                    // A focus revocation or a refresh already retired this commit.
                    return;
                }
                ClearCaretShellOwner();
                overlay.ClearNow();
                predictionStrip.ClearNow();
                if (failure is not null)
                {
                    HostProtocol.Write("successor_passage", new
                    {
                        passage_id = passage.Plan.PassageId,
                        status = "FAILED",
                        reason = failure
                    });
                    return;
                }
                if (!shadowRecorded)
                {
                    InvalidateKeyboardEpoch("successor_passage_unprojected");
                }
                HostProtocol.Write("successor_passage", new
                {
                    passage_id = passage.Plan.PassageId,
                    status = "COMMITTED",
                    committed = passage.SelectedSegmentCount,
                    exact_utf16_units = text.Length
                });
                QueueRead("successor_passage_commit");
            }, DispatcherPriority.Send);
        }
        catch
        {
            // The dispatcher may already be shut down; nothing is left to report to.
        }
    }

    /// <summary>
    /// Tab-driven replay of cached successors. A single-candidate successor is staged without
    /// paint, so the next Tab accepts it and the chain walks on; a successor still staged when Tab
    /// is released is owed one frame. A Tab that must not act again is blocked until its key-up; a
    /// Tab that is already up needs no block. A chain that ends leaves a terminal lease on its
    /// target and epoch until a new suggestion is prepared or focus moves, so the replay's focus
    /// noise is not taken for a new field. It is touched from the hook thread and the dispatcher,
    /// so all state is under one lock.
    /// </summary>
    internal sealed class SuccessorReplay
    {
        private readonly object gate = new();
        private string? linearSuggestionId;
        private string? pendingPresentationId;
        private bool chainActive;
        private bool tabDown;
        private bool tabBlocked;
        private KeyboardEpochTarget? terminalTarget;
        private string? terminalEpochId;

        /// <summary>
        /// A linear chain is running: a successor was staged since the last reset or completion.
        /// </summary>
        internal bool LinearReplayActive { get { lock (gate) return chainActive; } }

        /// <summary>
        /// A staged successor can take the next Tab.
        /// </summary>
        internal bool HasLinearContinuation { get { lock (gate) return linearSuggestionId is not null; } }

        /// <summary>
        /// A staged successor is held unpainted.
        /// </summary>
        internal bool OwnsActiveLinearHold { get { lock (gate) return linearSuggestionId is not null; } }

        internal bool OwnsPendingPresentation { get { lock (gate) return pendingPresentationId is not null; } }

        /// <summary>
        /// While set, key-downs of the held Tab, repeats included, are swallowed.
        /// </summary>
        internal bool TabBlocked { get { lock (gate) return tabBlocked; } }

        internal void ObserveTabKeyDown()
        {
            lock (gate) tabDown = true;
        }

        /// <summary>
        /// The Tab release ends the block and the chain. A successor still staged becomes owed one
        /// frame; its id is returned so the caller can present it, and MarkPresented settles it.
        /// </summary>
        internal string? ObserveTabKeyUp()
        {
            lock (gate)
            {
                tabDown = false;
                tabBlocked = false;
                chainActive = false;
                if (linearSuggestionId is null) return null;
                pendingPresentationId = linearSuggestionId;
                linearSuggestionId = null;
                return pendingPresentationId;
            }
        }

        internal void BlockUntilTabKeyUp()
        {
            lock (gate) tabBlocked = tabDown;
        }

        internal void ActivateLinear(string suggestionId)
        {
            lock (gate)
            {
                linearSuggestionId = suggestionId;
                pendingPresentationId = null;
                chainActive = true;
            }
        }

        internal bool DefersPresentation(string suggestionId)
        {
            lock (gate) return linearSuggestionId == suggestionId;
        }

        internal void MarkPresented(string suggestionId)
        {
            lock (gate)
            {
                if (pendingPresentationId == suggestionId) pendingPresentationId = null;
                if (linearSuggestionId == suggestionId) linearSuggestionId = null;
            }
        }

        /// <summary>
        /// The staged successor was accepted or released; the chain itself keeps running.
        /// </summary>
        internal void RetireCurrentSuggestion()
        {
            lock (gate)
            {
                linearSuggestionId = null;
                pendingPresentationId = null;
            }
        }

        /// <summary>
        /// Drops the chain and its staged successor. With restoreOneFrame an owed presentation is
        /// dropped too, so the next ordinary frame paints; otherwise it stays owed. A Tab block
        /// lasts until the key-up and a terminal lease until it is cancelled, either way.
        /// </summary>
        internal void Reset(bool restoreOneFrame)
        {
            lock (gate)
            {
                linearSuggestionId = null;
                chainActive = false;
                if (restoreOneFrame) pendingPresentationId = null;
            }
        }

        /// <summary>
        /// Ends the chain on its target and epoch and leaves the terminal lease there.
        /// </summary>
        internal void CompleteChain(KeyboardEpochTarget target, string epochId)
        {
            lock (gate)
            {
                linearSuggestionId = null;
                chainActive = false;
                terminalTarget = target;
                terminalEpochId = epochId;
            }
        }

        internal void CancelTerminalGuard()
        {
            lock (gate)
            {
                terminalTarget = null;
                terminalEpochId = null;
            }
        }

        internal bool TerminalLeaseOwns(KeyboardEpochTarget? currentTarget, string? epochId, bool epochOwnsTarget)
        {
            lock (gate)
            {
                return epochOwnsTarget &&
                    terminalTarget is not null &&
                    currentTarget == terminalTarget &&
                    epochId is not null &&
                    epochId == terminalEpochId;
            }
        }
    }
}
