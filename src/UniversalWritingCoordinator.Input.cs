using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;

namespace Galdeto.IntelliSense.Host;

internal sealed partial class UniversalWritingCoordinator : IDisposable
{
    // Low-level hooks and WinEvents. The delegates are held in fields for as long as the hooks
    // exist: the native side keeps only a function pointer, so a collected delegate would crash
    // the next callback.
    private IntPtr keyboardHook;
    private IntPtr mouseHook;
    private IntPtr objectFocusEventHook;
    private IntPtr foregroundEventHook;
    private NativeMethods.HookProc? keyboardHookProc;
    private NativeMethods.HookProc? mouseHookProc;
    private NativeMethods.WinEventProc? nativeFocusEventProc;
    // Virtual keys whose key-down was swallowed; their key-up is swallowed too, so the application
    // never sees half a keystroke.
    private readonly HashSet<uint> consumedKeyDowns = new();

    private PhysicalBounds? recentPhysicalClick;
    private double recentPhysicalClickAtMonotonicMs;
    private CompositionEnterBinding? compositionEnterBinding;
    // Application ids the user excluded; they are never read, grounded or written to. The set is
    // replaced, never changed, because the UIA worker reads it on its own thread.
    private IReadOnlySet<string> blockedApplicationIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // Every physical key or click that may change the field advances inputSequence. A focus change
    // that makes earlier reads describe another field advances focusGeneration.
    private long inputSequence;
    private long focusGeneration;

    private bool automaticTransactionInProgress;
    private WritingInsertionMode insertionMode = WritingInsertionMode.Unicode;
    private ClipboardLease? clipboardLease;
    private readonly SemaphoreSlim clipboardMutationGate = new(1, 1);

    private readonly KeyboardShadowEpoch keyboardEpoch = new();
    private readonly object keyboardEpochGate = new();
    private bool keyboardEpochInputTimeKnown;
    private uint keyboardEpochStartedAtInputTime;
    private KeyboardFieldEvidenceState? keyboardFieldEvidence;
    private (string Epoch, string FieldId)? confirmedKeyboardFocusField;
    private readonly Queue<(KeyboardShadowSurfacePublication Publication, CompositionEnterOwner Owner)>
        keyboardShadowSurfaceQueue = new();
    private readonly object keyboardShadowPublishGate = new();

    private readonly object nativeObjectFocusGate = new();
    private NativeObjectFocusEventStamp? lastNativeObjectFocusEvent;
    private NativeObjectFocusEventStamp? lastObservedNativeObjectFocusEvent;
    private NativeObjectFocusTransition? pendingNativeObjectFocusTransition;
    private long nativeObjectFocusTransitionSequence;

    private WritingInteractionSession? writingSession;
    private readonly object writingSessionGate = new();

    // Reads are coalesced: a burst of requests runs one read, and one more if a request arrived
    // while it ran.
    private readonly CaretGeometryRefreshGate readGate = new();
    private DispatcherTimer? trailingPulse;
    private readonly bool disableFocusedUia =
        Environment.GetCommandLineArgs().Contains("--disable-focused-uia", StringComparer.Ordinal);
    private readonly RecoverableTaskQuarantine focusedUiaQuarantine = new();
    private long focusedProbeCount;
    private long focusedUiaConfirmedFocusGeneration = -1;
    private long focusedUiaConfirmedInputSequence = -1;
    private FocusedUiaPostAcceptFence? focusedUiaPostAcceptFence;
    private string? currentFieldId;
    private string? currentSurfaceId;
    private string? fieldEpoch;
    private readonly FieldPlacementMemory fieldPlacementMemory = new();

    private readonly CaretGeometryRefreshGate caretGeometryRefreshGate = new();
    private long caretGeometryRefreshGeneration;
    private bool caretGeometryRecallExpanded;
    private FocusedCaretGeometry? refreshedCaretGeometry;
    private long geometryRevision;
    private string? geometrySignature;
    private VisualPlacementGeometry? visualPlacementGeometry;
    private string? caretPresentationEpisodeKey;

    /// <summary>
    /// Quiet time after the last physical input before the trailing read of the field.
    /// </summary>
    private const int TrailingPulseMs = 90;

    /// <summary>
    /// A freshly shown keyboard popup re-reads the caret once, after the application has painted
    /// its own dropdown or caret move.
    /// </summary>
    private const int CaretGeometryRefreshDelayMs = 120;

    /// <summary>
    /// How long a host edit can still be undone by its reversal lease.
    /// </summary>
    private const double ReversalLeaseLifetimeMs = 10_000;

    /// <summary>
    /// Who may swallow the Enter that confirms a composition on one surface, and the revision,
    /// operation and input it was published for. Serialized into the surface event as
    /// suppressionOwner.
    /// </summary>
    private sealed record CompositionEnterOwner(
        string OwnerId,
        string ProviderKind,
        string HostInstanceId,
        string ApplicationId,
        string ResourceId,
        string SurfaceId,
        string FieldEpoch,
        long WritingRevision,
        long OperationSequence,
        long InputSequence);

    /// <summary>
    /// The owner holds the Enter binding only for this keyboard target and focus generation.
    /// </summary>
    private sealed record CompositionEnterBinding(
        CompositionEnterOwner Owner,
        KeyboardEpochTarget Target,
        long FocusGeneration);

    /// <summary>
    /// The low-level keyboard and mouse hooks and the focus and foreground WinEvents, installed on
    /// the dispatcher thread, whose message loop then runs every callback. WinEvents from the host
    /// itself are skipped.
    /// </summary>
    private void InstallInputHooks()
    {
        if (keyboardHook != IntPtr.Zero || mouseHook != IntPtr.Zero) return;
        keyboardHookProc = OnKeyboard;
        mouseHookProc = OnMouse;
        nativeFocusEventProc = OnNativeObjectFocus;
        var module = NativeMethods.GetModuleHandle(null);
        keyboardHook = NativeMethods.SetWindowsHookEx(NativeMethods.WhKeyboardLl, keyboardHookProc, module, 0);
        mouseHook = NativeMethods.SetWindowsHookEx(NativeMethods.WhMouseLl, mouseHookProc, module, 0);
        objectFocusEventHook = NativeMethods.SetWinEventHook(
            NativeMethods.EventObjectFocus, NativeMethods.EventObjectFocus, IntPtr.Zero, nativeFocusEventProc,
            0, 0, NativeMethods.WineventOutOfContext | NativeMethods.WineventSkipOwnProcess);
        foregroundEventHook = NativeMethods.SetWinEventHook(
            NativeMethods.EventSystemForeground, NativeMethods.EventSystemForeground, IntPtr.Zero, nativeFocusEventProc,
            0, 0, NativeMethods.WineventOutOfContext | NativeMethods.WineventSkipOwnProcess);
        QueuePrivateDebug("input_hooks", new
        {
            keyboard = keyboardHook != IntPtr.Zero,
            mouse = mouseHook != IntPtr.Zero,
            objectFocus = objectFocusEventHook != IntPtr.Zero,
            foreground = foregroundEventHook != IntPtr.Zero
        });
    }

    /// <summary>
    /// Removes every hook that was installed. The delegates are released only after the hooks are
    /// gone.
    /// </summary>
    private void UninstallInputHooks()
    {
        if (keyboardHook != IntPtr.Zero) NativeMethods.UnhookWindowsHookEx(keyboardHook);
        if (mouseHook != IntPtr.Zero) NativeMethods.UnhookWindowsHookEx(mouseHook);
        if (objectFocusEventHook != IntPtr.Zero) NativeMethods.UnhookWinEvent(objectFocusEventHook);
        if (foregroundEventHook != IntPtr.Zero) NativeMethods.UnhookWinEvent(foregroundEventHook);
        keyboardHook = mouseHook = objectFocusEventHook = foregroundEventHook = IntPtr.Zero;
        keyboardHookProc = mouseHookProc = null;
        nativeFocusEventProc = null;
        trailingPulse?.Stop();
        CancelCaretGeometryRefresh();
    }

    /// <summary>
    /// Excluded applications arrive with the control-surface state as excludedApps (at most 64
    /// names of at most 127 characters); a valid array replaces the whole set. A field or keyboard
    /// epoch in an application that is now excluded ends.
    /// </summary>
    private void ApplyExcludedApplications(JsonElement command)
    {
        if (!command.TryGetProperty("excludedApps", out var excluded) ||
            excluded.ValueKind != JsonValueKind.Array || excluded.GetArrayLength() > 64) return;
        var blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in excluded.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String && item.GetString() is { Length: > 0 and <= 127 } name)
                blocked.Add(name);
        }
        blockedApplicationIds = blocked;
        if (current is { } surface && !ApplicationMayGround(blocked, surface.ApplicationId))
            CloseField();
        KeyboardEpochTarget? epochTarget;
        lock (keyboardEpochGate) epochTarget = keyboardEpoch.Target;
        if (epochTarget is not null && !ApplicationMayGround(blocked, ApplicationId(epochTarget.ProcessId)))
            InvalidateKeyboardEpoch("blocked_application");
    }

    /// <summary>
    /// A disposed, stopping or paused host lets every physical event through untouched.
    /// </summary>
    internal static bool ShouldProcessPhysicalInput(bool disposedOrStopping, bool paused) =>
        !disposedOrStopping && !paused;

    /// <summary>
    /// Keys that move the caret or leave the field, and so end what the keyboard shadow knows about
    /// the text left of the caret: Tab, Enter, Escape, Page Up/Down, End, Home, the arrows, Insert
    /// and Delete.
    /// </summary>
    internal static bool IsNavigationKey(uint virtualKey) =>
        virtualKey is 9 or 13 or 27 or >= 33 and <= 40 or 45 or 46;

    /// <summary>
    /// With a suggestion shown in the caret popup and no modifier down, Up and Down choose through
    /// the popup's own actions: "previous" for Up, "next" for Down. Otherwise (null) they keep
    /// their ordinary handling.
    /// </summary>
    internal static string? CaretPopupArrowAction(uint virtualKey, bool anyModifier, bool suggestionShown) =>
        !suggestionShown || anyModifier ? null : virtualKey switch { 38 => "previous", 40 => "next", _ => null };

    /// <summary>
    /// Shift, Ctrl, Alt, Caps Lock, both Windows keys and their left and right variants.
    /// </summary>
    internal static bool IsModifierKey(uint virtualKey) =>
        virtualKey is 16 or 17 or 18 or 20 or 91 or 92 or >= 160 and <= 165;

    /// <summary>
    /// Ctrl, Alt or a Windows key makes a key a command shortcut, except under AltGr, which Windows
    /// reports as Ctrl and Alt together: with no Windows key down, a key that types text on the
    /// target's layout (such as "@", "€" or "{") is typed text. typed is asked only then.
    /// </summary>
    internal static bool IsCommandShortcut(bool control, bool alt, bool windows, Func<string?> typed) =>
        (control || alt || windows) && !(control && alt && !windows && typed() is { Length: > 0 });

    private IntPtr OnKeyboard(int code, IntPtr message, IntPtr data)
    {
        if (code < 0 || data == IntPtr.Zero || !ShouldProcessPhysicalInput(disposed || stopping, paused))
            return NativeMethods.CallNextHookEx(keyboardHook, code, message, data);
        var key = Marshal.PtrToStructure<NativeMethods.KeyboardHookData>(data);
        // The host's own injected input is never observed as typing.
        if (key.ExtraInfo == NativeMethods.SyntheticMarker)
            return NativeMethods.CallNextHookEx(keyboardHook, code, message, data);
        var kind = message.ToInt32();
        try
        {
            if (kind is NativeMethods.WmKeyup or NativeMethods.WmSyskeyup)
                return OnPhysicalKeyUp(key, code, message, data);
            if (kind is NativeMethods.WmKeydown or NativeMethods.WmSyskeydown)
                return OnPhysicalKeyDown(key, code, message, data);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A failing observer must never hold the user's keyboard.
            QueuePrivateDebug("keyboard_hook_failed", new { error.GetType().Name });
        }
        return NativeMethods.CallNextHookEx(keyboardHook, code, message, data);
    }

    private IntPtr OnPhysicalKeyUp(NativeMethods.KeyboardHookData key, int code, IntPtr message, IntPtr data)
    {
        var swallow = consumedKeyDowns.Remove(key.VirtualKey);
        if (key.VirtualKey == 9)
        {
            swallow |= successorReplay.TabBlocked;
            ClearCaretShellTabHold();
            if (successorLane is { AtDisplayedBoundary: true, TabReleaseObserved: false } lane)
            {
                lane.ObserveTabRelease();
                if (lane.BoundarySuggestionId is not null) QueueSuccessorLaneBoundary(lane);
                else if (lane.Plan.Ending != SuccessorLaneEnding.More)
                    dispatcher.BeginInvoke(() => PresentSuccessorLaneBoundary(lane), DispatcherPriority.Send);
                // A More lane with no boundary suggestion yet waits for its refill.
                else if (lane.BeginWaitingForMore() is > 0 and var waitGeneration)
                    ArmSuccessorLaneMoreExpiry(lane, waitGeneration);
            }
            // A successor staged under the held Tab is owed one frame once Tab is released.
            if (successorReplay.ObserveTabKeyUp() is { } owed)
            {
                var generation = Volatile.Read(ref presentationGeneration);
                dispatcher.BeginInvoke(
                    () => PresentDeferredSuccessor(owed, generation, terminalBranch: false),
                    DispatcherPriority.Send);
            }
        }
        return swallow ? new IntPtr(1) : NativeMethods.CallNextHookEx(keyboardHook, code, message, data);
    }

    private IntPtr OnPhysicalKeyDown(NativeMethods.KeyboardHookData key, int code, IntPtr message, IntPtr data)
    {
        DrainPendingNativeObjectFocusBeforeInput();
        var virtualKey = key.VirtualKey;
        if (virtualKey == 9) successorReplay.ObserveTabKeyDown();
        // A Tab that already acted stays blocked, repeats included, until it is released.
        if (virtualKey == 9 && successorReplay.TabBlocked)
            return ConsumeSuccessorPassageKeyDown(virtualKey);
        // The popup menu takes its keys first; a modifier alone is part of its Shift+F10 chord.
        if (!IsModifierKey(virtualKey) && overlay.HandlePopupMenuKey(virtualKey))
            return ConsumeSuccessorPassageKeyDown(virtualKey);
        // Read before the recall handler, which may disarm the popup while it leaves a review.
        var popupShown = prepared is { } shown && overlay.DisplaysSuggestion(shown.SuggestionId);
        if (HandleRecallSelectionKeyDown(key, code, message, data) is { } recallResult)
            return recallResult;
        if (IsModifierKey(virtualKey))
            return NativeMethods.CallNextHookEx(keyboardHook, code, message, data);
        if (HandleSuccessorPassageKeyDown(virtualKey) is { } passageResult)
            return passageResult;
        var suggestion = prepared;
        var commandModifier = IsCommandShortcut(NativeMethods.Modifier(17), NativeMethods.Modifier(18),
            NativeMethods.Modifier(91) || NativeMethods.Modifier(92),
            () => KeyboardText.Translate(virtualKey, key.ScanCode, CurrentKeyboardTarget()));
        var shift = NativeMethods.Modifier(16);
        if (virtualKey == 9 && suggestion is not null && !commandModifier && !KeyboardFocusCheckPending())
        {
            // On the phone strip Tab takes the first rendered candidate and Shift+Tab the second;
            // in the caret popup, where recall shows even in strip mode, Shift+Tab is the application's.
            if (presentationMode == SuggestionPresentationMode.PhoneStrip && !RecallUsesCaretPopup(suggestion) &&
                PhoneStripTabCandidateIndex(shift, suggestion.EffectiveDisplayCandidateIndices) is { } index)
            {
                suggestion = suggestion with { SelectedIndex = index };
                prepared = suggestion;
                shift = false;
            }
            if (!shift)
            {
                Interlocked.Increment(ref insertionInputGeneration);
                StartWritingSession();
                return AcceptPreparedCandidate(suggestion, key.Time, virtualKey);
            }
        }
        if (virtualKey == 9 && suggestion is null && !commandModifier && CaretShellOwnsTab())
            return ConsumeSuccessorPassageKeyDown(virtualKey);
        if (CaretPopupArrowAction(virtualKey, NativeMethods.AnyModifierDown(),
                popupShown && suggestion is not null && overlay.IsVisible) is { } step)
        {
            // Queued behind any repaint the recall handler queued on leaving a review; a catalog it
            // left disarmed is shown again first, so the choice acts on the suggestion as shown.
            var suggestionId = suggestion!.SuggestionId;
            dispatcher.BeginInvoke(() =>
            {
                if (!overlay.DisplaysSuggestion(suggestionId) && prepared is { } again && again.SuggestionId == suggestionId)
                    ShowCaretSuggestion(again, caretVisibleRows, current);
                OnPopupAction(step, suggestionId, -1);
            }, DispatcherPriority.Send);
            return ConsumeSuccessorPassageKeyDown(virtualKey);
        }
        if (virtualKey == 27 && suggestion is not null)
        {
            pendingPreparations.CancelAll();
            ClearPrepared(true);
            HostProtocol.Write("dismissed", new { suggestion.SuggestionId });
            return ConsumePhysicalKeyDown(virtualKey);
        }
        if (IsNavigationKey(virtualKey) || commandModifier)
        {
            return PassThroughNavigationKey(
                virtualKey, code, message, data,
                commandModifier ? "command_shortcut" : virtualKey switch
                {
                    9 => "tab",
                    13 => "enter",
                    27 => "escape",
                    _ => "caret_navigation"
                },
                false);
        }
        if (HandleReversalKeyDown(virtualKey) is { } reversalResult)
            return reversalResult;
        Interlocked.Increment(ref insertionInputGeneration);
        Interlocked.Increment(ref inputSequence);
        StartWritingSession();
        var target = CurrentKeyboardTarget();
        if (virtualKey == 8)
            ObserveKeyboardEdit(target, null, key.Time);
        else if (KeyboardText.Translate(virtualKey, key.ScanCode, target) is { Length: > 0 } typed)
        {
            var automatic = ApplyKeyboardAutomaticBoundary(target, typed);
            if (automatic != KeyboardAutomaticApplyDisposition.NotAttempted && !ShouldPassThroughKeyboardBoundary(automatic))
                return ConsumePhysicalKeyDown(virtualKey);
            BeginFocusedAutomaticBoundary(typed);
            ObserveKeyboardEdit(target, typed, key.Time);
        }
        ScheduleTrailingPulse();
        return NativeMethods.CallNextHookEx(keyboardHook, code, message, data);
    }

    /// <summary>
    /// Keys while a successor passage is offered: Tab selects one more segment and, with all
    /// selected, commits; Shift+Tab gives one back; Enter commits the selection; Escape cancels the
    /// passage. Any other key ends the passage and goes on as ordinary input (null). While a commit
    /// is being pasted, Tab, Enter and Escape are swallowed.
    /// </summary>
    private IntPtr? HandleSuccessorPassageKeyDown(uint virtualKey)
    {
        if (Volatile.Read(ref pendingSuccessorPassageCommit) is not null && successorPassage is null)
            return virtualKey is 9 or 13 or 27 ? ConsumeSuccessorPassageKeyDown(virtualKey) : null;
        if (successorPassage is not { } passage) return null;
        var command = NativeMethods.CommandModifierDown();
        if (virtualKey == 9 && !command)
        {
            var changed = NativeMethods.Modifier(16) ? passage.Retract() : passage.SelectNext();
            if (changed)
                dispatcher.BeginInvoke(() => PresentSuccessorPassage(passage), DispatcherPriority.Send);
            else if (!NativeMethods.Modifier(16) && passage.AtEnd)
                TryStartSuccessorPassageCommit(passage);
            return ConsumeSuccessorPassageKeyDown(virtualKey);
        }
        if (virtualKey == 13 && !command && !NativeMethods.Modifier(16))
        {
            TryStartSuccessorPassageCommit(passage);
            return ConsumeSuccessorPassageKeyDown(virtualKey);
        }
        if (virtualKey == 27)
        {
            CancelSuccessorPassage(passage, "escape");
            HostProtocol.Write("successor_passage", new
            {
                passage_id = passage.Plan.PassageId,
                status = "CANCELED",
                reason = "ESCAPE"
            });
            return ConsumeSuccessorPassageKeyDown(virtualKey);
        }
        CancelSuccessorPassage(passage, "physical_input");
        return null;
    }

    /// <summary>
    /// A painted keyboard shell between two suggestions takes the Tab meant for it: the first Tab
    /// is shielded when the shell belongs to the live epoch on the current target, and the same
    /// Tab held down stays owned until it is released.
    /// </summary>
    private bool CaretShellOwnsTab()
    {
        var target = CurrentKeyboardTarget();
        string epochId;
        bool ownsTarget;
        lock (keyboardEpochGate)
        {
            epochId = keyboardEpoch.EpochId;
            ownsTarget = keyboardEpoch.SameTarget(target);
        }
        if (CaretShellTabHoldOwned(consumedKeyDowns.Contains(9), caretShellTabHoldTarget, target,
                caretShellTabHoldEpochId, epochId, ownsTarget))
            return true;
        if (!CaretShellTabShieldOwned(overlay.IsVisible, caretShellOwnerId, caretShellOwnerProviderKind,
                caretShellOwnerFieldEpoch, caretShellOwnerTarget, target, epochId, ownsTarget))
            return false;
        caretShellTabHoldTarget = target;
        caretShellTabHoldEpochId = epochId;
        return true;
    }

    /// <summary>
    /// A typed word boundary (one to three spaces or punctuation marks that the suggestion names)
    /// right after the token an automatic focused-UIA correction replaces starts that correction: the
    /// boundary goes to the application first, and the correction is applied once the boundary is
    /// seen in the field.
    /// </summary>
    private void BeginFocusedAutomaticBoundary(string typed)
    {
        if (typed.Length is < 1 or > 3 || !typed.All(c => char.IsWhiteSpace(c) || char.IsPunctuation(c)) ||
            preparedAutomatic is not { ProviderKind: "FOCUSED_UIA" } action || !action.HasSelectedCandidate ||
            !AutomaticBoundaryEligible(action, typed) ||
            !action.Selected.IsAutomaticSpelling || current is not { FullWriting: true } snapshot ||
            action.FieldEpoch != fieldEpoch || !RangeMatches(snapshot, action.Selected, action.ExpectedCaret) ||
            action.Selected.ReplacementEnd != snapshot.Caret)
            return;
        var foreground = NativeMethods.GetForegroundWindow();
        var focus = NativeMethods.ForegroundFocus(foreground);
        if (foreground.ToInt64() != snapshot.ForegroundHwnd || focus.ToInt64() != snapshot.NativeFocusHwnd) return;
        automaticTransactionInProgress = true;
        var boundaryInput = Interlocked.Read(ref inputSequence);
        var boundaryGeneration = Volatile.Read(ref insertionInputGeneration);
        _ = ApplyAutomaticAfterBoundary(action, snapshot, foreground, focus, typed, boundaryInput, boundaryGeneration);
    }

    /// <summary>
    /// Applies one typed text (or, with null, one Backspace) to the keyboard shadow of the target.
    /// Typing into a target the epoch does not own starts a new provisional epoch there and asks
    /// for its ground; a Backspace past the start of the shadow, or an unknown target, ends the
    /// epoch.
    /// </summary>
    private void ObserveKeyboardEdit(KeyboardEpochTarget? target, string? typed, uint inputTime)
    {
        string? startedEpochId = null;
        string? invalidation = null;
        string epochId;
        long operationSequence;
        KeyboardEpochPhase phase;
        bool awaitingConfirmation;
        var now = MonotonicMs();
        lock (keyboardEpochGate)
        {
            if (target is null)
            {
                invalidation = "keyboard_target_unknown";
            }
            else if (typed is null)
            {
                if (!keyboardEpoch.SameTarget(target) || !keyboardEpoch.TryDeleteBackward())
                    invalidation = "backspace_outside_shadow";
            }
            else
            {
                // The application is looked up once per epoch, not on every key.
                if (!keyboardEpoch.SameTarget(target) &&
                    !ApplicationMayGround(blockedApplicationIds, ApplicationId(target.ProcessId)))
                {
                    invalidation = "blocked_application";
                }
                else if (!keyboardEpoch.SameTarget(target))
                {
                    Interlocked.Increment(ref groundingGeneration);
                    Interlocked.Increment(ref visualVerificationGeneration);
                    activeVisualVerification = null;
                    startedEpochId = keyboardEpoch.Begin(target, now);
                    keyboardEpochStartedAtInputTime = inputTime;
                    keyboardEpochInputTimeKnown = inputTime != 0;
                    keyboardFieldEvidence = null;
                }
                if (invalidation is null && keyboardEpoch.Append(typed) == KeyboardTailAppendResult.OversizedTextElement)
                    invalidation = "oversized_text_element";
            }
            epochId = keyboardEpoch.EpochId;
            operationSequence = keyboardEpoch.OperationSequence;
            phase = keyboardEpoch.Phase;
            awaitingConfirmation = keyboardEpoch.AwaitingTypingConfirmation;
            if (invalidation is null && target is not null)
                latestVisualPlacementOperation = new KeyboardVisualPlacementOperation(
                    epochId, operationSequence, target, Volatile.Read(ref inputSequence),
                    typed is null ? "BACKSPACE" : "INSERT", now);
        }
        if (invalidation is not null)
        {
            InvalidateKeyboardEpoch(invalidation);
            return;
        }
        if (startedEpochId is not null)
        {
            ReleaseStaleKeyboardSuggestion();
            HostProtocol.Write("keyboard_epoch", new
            {
                phase = "PROVISIONAL",
                epochId = startedEpochId,
                reason = "keyboard_input",
                focusedProbeCount,
                effectiveWriting = false
            });
            ScheduleGrounding(startedEpochId);
        }
        else
        {
            ReleaseStaleKeyboardSuggestion();
        }
        // Typing that is not yet proven to reach the field asks the accessibility probe for the
        // field; a grounded epoch publishes its new tail at once and, where its caret is tracked by
        // pixels, starts a placement check for this input.
        if (phase == KeyboardEpochPhase.Provisional || awaitingConfirmation)
        {
            var generation = TypingVerificationGeneration(phase, ref visualVerificationGeneration);
            _ = CompleteVisualCapabilityProbeAsync(generation, epochId, operationSequence, target!, now);
        }
        if (phase == KeyboardEpochPhase.Grounded)
        {
            PublishKeyboardShadowSurface(null, keyboardEpoch.GroundSource ?? "KEYBOARD_INPUT",
                compositionInputSequence: Volatile.Read(ref inputSequence));
            if (CaptureCaretGeometryRequest(false) is { } placementRequest)
                TryStartPixelPlacementTracking(placementRequest);
        }
    }

    /// <summary>
    /// The verification generation a typed key's probe runs under. Typing into a provisional epoch
    /// starts a new attempt, whose probe must match the exact operation; typing into a grounded
    /// epoch joins the attempt in flight, which optimistic typing lets own later operations, so a
    /// confirmation or pixel placement under way is not made stale by the next key.
    /// </summary>
    internal static long TypingVerificationGeneration(KeyboardEpochPhase phase, ref long generation) =>
        phase == KeyboardEpochPhase.Provisional
            ? Interlocked.Increment(ref generation)
            : Volatile.Read(ref generation);

    /// <summary>
    /// A prepared suggestion that no longer passes its guard after an edit is released, keeping the
    /// painted caret shell so the next suggestion can take its place without a blank frame.
    /// </summary>
    private void ReleaseStaleKeyboardSuggestion()
    {
        if (prepared is { } suggestion && !CanContinuePrepared(suggestion))
        {
            Interlocked.Increment(ref presentationGeneration);
            ReleasePreparedForRefresh(true, true);
        }
    }

    /// <summary>
    /// Swallows a key-down that performed an edit of its own (an acceptance or a dismissal) and
    /// its key-up. The field is expected to change, so the input sequence advances and a trailing
    /// read follows.
    /// </summary>
    private IntPtr ConsumePhysicalKeyDown(uint virtualKey)
    {
        consumedKeyDowns.Add(virtualKey);
        Interlocked.Increment(ref inputSequence);
        ScheduleTrailingPulse();
        return new IntPtr(1);
    }

    /// <summary>
    /// Swallows a key-down that only steers a host-owned review (a successor passage or a recall
    /// source) and its key-up. The field does not change, so nothing else advances.
    /// </summary>
    private IntPtr ConsumeSuccessorPassageKeyDown(uint virtualKey)
    {
        consumedKeyDowns.Add(virtualKey);
        return new IntPtr(1);
    }

    /// <summary>
    /// Lets a navigation key through to the application. Tab and Enter may submit or move focus,
    /// so they end the keyboard epoch and the writing session; any other navigation moves the caret
    /// away from the shadowed tail and ends the epoch. A caller that already counted the input
    /// passes inputCounted.
    /// </summary>
    private IntPtr PassThroughNavigationKey(
        uint virtualKey, int code, IntPtr message, IntPtr data, string reason, bool inputCounted)
    {
        if (!inputCounted)
        {
            Interlocked.Increment(ref insertionInputGeneration);
            Interlocked.Increment(ref inputSequence);
        }
        if (PassThroughNavigationInvalidatesKeyboardEpoch(virtualKey))
        {
            lock (writingSessionGate) EndWritingSession();
        }
        InvalidateKeyboardEpoch(reason);
        if (prepared is { } suggestion && suggestion.ProviderKind != "FOCUSED_UIA")
        {
            ClearPrepared(true);
            Receipt(suggestion, "stale", reason: reason);
        }
        ScheduleTrailingPulse();
        return NativeMethods.CallNextHookEx(keyboardHook, code, message, data);
    }

    /// <summary>
    /// Applies a keyboard-shadow suggestion without reading the field: the epoch must own the
    /// action on its tail, no command modifier may be down, and the candidate must be either a pure
    /// suffix after the caret or a replacement inside the owned tail. The edit is typed (a memory
    /// word-completion suffix is pasted) and the tail becomes the projection.
    /// </summary>
    private bool TryApplyKeyboardSuggestion(PreparedSuggestion candidate)
    {
        if (!candidate.HasSelectedCandidate || NativeMethods.CommandModifierDown()) return false;
        var selected = candidate.Selected;
        var target = CurrentKeyboardTarget();
        if (target is null) return false;
        string tail;
        string? projection;
        lock (keyboardEpochGate)
        {
            if (keyboardEpoch.ActionOwnershipRejectionReason(candidate, selected, target,
                    PostAcceptanceVisualProjectionOwnsLocked(candidate.SuggestionId)) is not null)
                return false;
            tail = keyboardEpoch.Tail;
            projection = keyboardEpoch.ProjectReplacement(selected, "");
        }
        if (projection is null) return false;
        var suffix = CanAttemptUnverifiedKeyboardSuffix(selected, tail.Length);
        if (!suffix && !CanAttemptOwnedKeyboardReplacement(selected, tail)) return false;
        var successor = CachedSuccessorFor(candidate, selected);
        var startedAt = Stopwatch.GetTimestamp();
        if (suffix && MemoryClipboardUsesSuffix(candidate, selected))
        {
            var postAcceptFence = ArmFocusedUiaPostAcceptFence(candidate);
            _ = BeginClipboardInsertion(candidate, selected, null,
                new IntPtr(target.ForegroundHwnd), new IntPtr(target.NativeFocusHwnd), tail, tail.Length,
                Volatile.Read(ref insertionInputGeneration), Volatile.Read(ref lifecycleGeneration),
                postAcceptFence, null, new KeyboardClipboardCommit(target, projection, successor, startedAt));
            return true;
        }
        var sent = suffix
            ? NativeMethods.SendReplacementUnicode("", "", selected.RemainingSuffix)
            : OwnedKeyboardReplacementEdit(selected, tail) is var (erased, typed) &&
                NativeMethods.SendReplacementUnicode(erased, "", typed);
        if (!sent)
        {
            // Some keys may have landed, so neither the suggestion nor the shadow can be trusted.
            ClearPrepared(true);
            Receipt(candidate, "failed", compactionId: selected.LiteralId, reason: "keyboard_send_failed",
                editMechanism: "unicode");
            InvalidateKeyboardEpoch("keyboard_send_failed");
            return true;
        }
        CompleteKeyboardSuffixAttempt(candidate, selected, projection, target, successor, startedAt, MonotonicMs(),
            groundSource: keyboardEpoch.GroundSource, editMechanism: "unicode");
        return true;
    }

    /// <summary>
    /// How an owned replacement inside the tail is typed: Backspace erases the tail back to the
    /// start of the replaced range, then the replacement and the rest of the tail are typed. Tail
    /// "teh cat" with 0..3 replaced by "the" erases "teh cat" and types "the cat".
    /// </summary>
    internal static (string Erased, string Typed) OwnedKeyboardReplacementEdit(PreparedCandidate candidate, string tail) =>
        (tail[candidate.ReplacementStart..], candidate.ExactReplacement + tail[candidate.ReplacementEnd..]);

    /// <summary>
    /// The cached successor for the accepted literal, only when the cache belongs to this parent.
    /// </summary>
    private CachedSuccessorHandoff? CachedSuccessorFor(PreparedSuggestion parent, PreparedCandidate accepted)
    {
        if (cachedSuccessorParentId != parent.SuggestionId ||
            !cachedSuccessorTapes.TryGetValue(accepted.LiteralId, out var tape) || tape.Count == 0)
            return null;
        cachedSuccessorLanePlans.TryGetValue(accepted.LiteralId, out var lanePlan);
        return new CachedSuccessorHandoff(tape[0], tape.Skip(1).ToArray(), lanePlan!);
    }

    /// <summary>
    /// Records a sent keyboard edit: the epoch takes the projection as one host operation while it
    /// still owns the target, the acceptance is reported, and a cached successor (rebased onto the
    /// committed tail) takes over. Without a successor the post-acceptance hold expires on its own.
    /// The committed tail, unread, becomes the post-acceptance projection that the epoch's next
    /// ground confirms or retires; while that projection owns the acceptance it is reported as
    /// attempted_unverified.
    /// </summary>
    private void CompleteKeyboardSuffixAttempt(
        PreparedSuggestion candidate,
        PreparedCandidate selected,
        string projection,
        KeyboardEpochTarget target,
        CachedSuccessorHandoff? successor,
        long startedAt,
        double completedAtMonotonicMs,
        string? groundSource = null,
        string? editMechanism = null)
    {
        bool committed;
        long revision;
        long operation;
        string epochId;
        bool unverified;
        lock (keyboardEpochGate)
        {
            committed = keyboardEpoch.SameTarget(target) && keyboardEpoch.CommitSynthetic(projection);
            revision = keyboardEpoch.BaseRevision;
            operation = keyboardEpoch.OperationSequence;
            epochId = keyboardEpoch.EpochId;
            if (committed)
                postAcceptanceVisualProjection = new PostAcceptanceVisualProjection(
                    candidate.SuggestionId, epochId, operation, target, projection, revision + 1);
            unverified = PostAcceptanceVisualProjectionOwnsLocked(candidate.SuggestionId);
        }
        Interlocked.Increment(ref inputSequence);
        BeginPostAcceptanceHandoff(candidate, KeyboardAcceptanceKeepsSuccessor(successor is not null,
            presentationMode == SuggestionPresentationMode.CaretPopup, successorLane, candidate, selected));
        string? successorId = null;
        var reversible = committed && KeyboardShadowReversalAvailable &&
            selected.ReplacementStart + selected.ExactReplacement.Length == projection.Length;
        if (committed)
        {
            // Successor activation takes nativeObjectFocusGate, so it runs outside keyboardEpochGate.
            successorId = ActivateSuccessorAfterKeyboardCommit(
                candidate, selected, RebaseCachedSuccessorAfterExact(successor), target);
            if (reversible)
                keyboardReversalLease = new KeyboardShadowReversalLease(
                    candidate.SuggestionId, epochId, operation, target.ForegroundHwnd, target.NativeFocusHwnd,
                    selected.ExpectedReplacedText, selected.ExactReplacement, "", selected.ReplacementStart,
                    MonotonicMs() + ReversalLeaseLifetimeMs);
        }
        Receipt(candidate, committed && !unverified ? "inserted" : "attempted_unverified", revision, projection.Length,
            selected.LiteralId, committed ? null : "keyboard_target_changed", editMechanism ?? "unicode",
            reversible, successorId);
        QueuePrivateDebug("keyboard_apply", new
        {
            candidate.SuggestionId,
            groundSource,
            latencyMs = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds,
            completedAtMonotonicMs
        });
        if (successorId is null) ArmPostAcceptanceSuccessorExpiry(candidate.SuggestionId);
        if (committed && keyboardEpoch.IsGrounded)
            PublishKeyboardShadowSurface(null, groundSource ?? "KEYBOARD_INPUT");
        ScheduleTrailingPulse();
    }

    /// <summary>
    /// Finishes an automatic correction once the boundary was seen in the field: the token before
    /// the boundary is retyped as the correction followed by the same boundary. Nothing is sent
    /// when the user typed on, clicked, or moved focus since the boundary.
    /// </summary>
    private void CompleteAutomaticApply(
        PreparedSuggestion action,
        UiaSnapshot postBoundary,
        CorrectionTextState state,
        nint expectedForeground,
        nint expectedFocus,
        string boundary,
        long boundaryInputSequence,
        long boundaryInputGeneration)
    {
        var selected = action.Selected;
        if (disposed || paused ||
            !AutomaticBoundaryInputOwned(boundaryInputSequence, Volatile.Read(ref inputSequence),
                boundaryInputGeneration, Volatile.Read(ref insertionInputGeneration),
                NativeMethods.CommandModifierDown()))
        {
            Receipt(action, "stale", reason: "boundary_chain_changed", compactionId: selected.LiteralId,
                editMechanism: "none");
            return;
        }
        if (NativeMethods.GetForegroundWindow() != expectedForeground ||
            NativeMethods.ForegroundFocus(expectedForeground) != expectedFocus)
        {
            Receipt(action, "focus_lost", reason: "post_boundary_focus_changed", compactionId: selected.LiteralId,
                editMechanism: "none");
            return;
        }
        var replaced = postBoundary.Text[selected.ReplacementStart..state.PostBoundaryCaret];
        if (!NativeMethods.SendReplacementUnicode(replaced, "", selected.ExactReplacement + boundary))
        {
            Receipt(action, "failed", reason: "automatic_send_failed", compactionId: selected.LiteralId,
                editMechanism: "unicode");
            return;
        }
        Interlocked.Increment(ref inputSequence);
        if (prepared?.SuggestionId == action.SuggestionId) ClearPrepared();
        reversalLease = new CorrectionReversalLease(
            action.SuggestionId, postBoundary.FieldId, currentSurfaceId ?? SurfaceId(postBoundary.FieldId),
            action.FieldEpoch, expectedForeground.ToInt64(), expectedFocus.ToInt64(),
            selected.ExpectedReplacedText, selected.ExactReplacement, boundary, selected.ReplacementStart,
            state.CorrectedEnd, state.CorrectedCaret, state.CorrectedText, postBoundary.StateSignature,
            "unicode", Volatile.Read(ref inputSequence), MonotonicMs() + ReversalLeaseLifetimeMs);
        Receipt(action, "applied", postCaret: state.CorrectedCaret, acceptedLiteralId: selected.LiteralId,
            editMechanism: "unicode", reversalAvailable: true);
        _ = ShowCorrectionFeedbackAsync(Interlocked.Increment(ref correctionFeedbackGeneration),
            expectedForeground.ToInt64(), expectedFocus.ToInt64(), selected.ExactReplacement, boundary);
        ScheduleTrailingPulse();
    }

    /// <summary>
    /// The corrected word gets its brief wash once the UIA worker has found its bounds, that is once
    /// the field shows the correction (polled as the boundary step polls), unless the feedback was
    /// cancelled meanwhile or a read outlived the focused automation timeout.
    /// </summary>
    private async Task ShowCorrectionFeedbackAsync(
        long feedbackGeneration, long foreground, long focus, string word, string boundary)
    {
        try
        {
            PhysicalBounds? found = null;
            for (var attempt = 0; attempt < 10 && found is null; attempt++)
            {
                await Task.Delay(12).ConfigureAwait(false);
                if (Volatile.Read(ref correctionFeedbackGeneration) != feedbackGeneration) return;
                var read = uiaWorker.ReadCorrectedWordBounds(foreground, focus, word, boundary);
                if (await Task.WhenAny(read, Task.Delay(UiaSnapshotReader.FocusedAutomationTimeout))
                        .ConfigureAwait(false) != read)
                    return;
                found = await read.ConfigureAwait(false);
            }
            if (found is not { } bounds) return;
            await dispatcher.InvokeAsync(() =>
            {
                if (!disposed && Volatile.Read(ref correctionFeedbackGeneration) == feedbackGeneration)
                    correctionFlash.ShowFlash(bounds);
            });
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            QueuePrivateDebug("correction_feedback_failed", new { error.GetType().Name });
        }
    }

    /// <summary>
    /// Puts the user's clipboard back on an STA thread of its own, only if the clipboard still
    /// holds what the lease published. A failed restore is dropped: the receipt that follows must
    /// still be written.
    /// </summary>
    private async Task RestoreClipboardLeaseAsync(ClipboardLease lease, string staName)
    {
        var restore = StaOperation.Run(() =>
        {
            lease.RestoreIfUnchanged();
            return true;
        }, staName);
        await Task.WhenAny(restore).ConfigureAwait(false);
        if (restore.IsFaulted)
            QueuePrivateDebug("clipboard_restore_failed", new { restore.Exception!.InnerException?.GetType().Name });
    }

    /// <summary>
    /// Ends the keyboard epoch for a reason: work started under it becomes stale, its field
    /// evidence and projection go, a keyboard suggestion prepared for it is retired, and the parent
    /// learns the epoch awaits a new ground. An epoch that is not live is left as it is.
    /// </summary>
    private void InvalidateKeyboardEpoch(string reason)
    {
        string? invalidatedEpoch = null;
        lock (keyboardEpochGate)
        {
            if (keyboardEpoch.Phase is KeyboardEpochPhase.Provisional or KeyboardEpochPhase.Grounded)
            {
                invalidatedEpoch = keyboardEpoch.EpochId;
                Interlocked.Increment(ref groundingGeneration);
                Interlocked.Increment(ref visualVerificationGeneration);
                activeVisualVerification = null;
                keyboardEpoch.Invalidate(reason);
                keyboardFieldEvidence = null;
                keyboardEpochInputTimeKnown = false;
                if (compositionEnterBinding?.Owner.ProviderKind == "KEYBOARD_SHADOW")
                    compositionEnterBinding = null;
            }
        }
        if (invalidatedEpoch is null) return;
        ClearCaretShellTabHold();
        ClearPostAcceptanceVisualProjectionForEpoch(invalidatedEpoch);
        // The prepared suggestion and its presentation belong to the dispatcher.
        if (dispatcher.CheckAccess()) RetireKeyboardSuggestion();
        else dispatcher.BeginInvoke(RetireKeyboardSuggestion, DispatcherPriority.Send);
        HostProtocol.Write("keyboard_epoch", new
        {
            phase = "AWAITING_REGROUND",
            epochId = invalidatedEpoch,
            reason,
            focusedProbeCount,
            effectiveWriting = false
        });

        void RetireKeyboardSuggestion()
        {
            if (disposed || prepared is not { ProviderKind: "KEYBOARD_SHADOW" } suggestion ||
                suggestion.FieldEpoch != invalidatedEpoch)
                return;
            ClearPrepared(true);
            Receipt(suggestion, "stale", reason: "keyboard_epoch_" + reason);
        }
    }

    /// <summary>
    /// The route keyboard input takes now: the foreground window, its focused native window, the
    /// owning process and input thread, and that thread's keyboard layout. Null when any part is
    /// unknown or the foreground belongs to the host itself.
    /// </summary>
    private static KeyboardEpochTarget? CurrentKeyboardTarget()
    {
        var foreground = NativeMethods.GetForegroundWindow();
        if (foreground == IntPtr.Zero) return null;
        var focus = NativeMethods.ForegroundFocus(foreground);
        if (focus == IntPtr.Zero) return null;
        var thread = NativeMethods.GetWindowThreadProcessId(foreground, out var processId);
        if (thread == 0 || processId == 0 || processId > int.MaxValue || processId == (uint)Environment.ProcessId)
            return null;
        var layout = NativeMethods.GetKeyboardLayout(thread);
        return new KeyboardEpochTarget(foreground.ToInt64(), focus.ToInt64(), (int)processId, thread,
            layout.ToInt64());
    }

    /// <summary>
    /// An unknown current target cannot refute the expected one; a known one must equal it in all
    /// five parts. A null expected target matches only an unknown current one.
    /// </summary>
    internal static bool KeyboardTargetMatchesOrUnknown(KeyboardEpochTarget? expected, KeyboardEpochTarget? current) =>
        current is null || expected == current;

    /// <summary>
    /// A live epoch (provisional, grounded, or with an exact ground requested or ready) keeps the
    /// Tab it accepted with while its target is still the current one or the current one is
    /// unknown.
    /// </summary>
    internal static bool KeyboardEpochRetainsTabOwnership(
        KeyboardEpochPhase phase, KeyboardEpochTarget? epochTarget, KeyboardEpochTarget? currentTarget) =>
        phase is KeyboardEpochPhase.Provisional or KeyboardEpochPhase.Grounded
            or KeyboardEpochPhase.ExactGroundRequested or KeyboardEpochPhase.ExactGroundReady &&
        epochTarget is not null &&
        KeyboardTargetMatchesOrUnknown(epochTarget, currentTarget);

    /// <summary>
    /// The evidence describing the epoch's field. A read of the target (the given snapshot, else the
    /// ground) replaces the evidence of an earlier epoch or field; equal evidence keeps the earlier
    /// instance. An observing read (observeOnly) of a different field than the held one does not
    /// replace it: the field change is decided elsewhere. Without any read of the target the
    /// evidence of the same epoch is kept, and otherwise the field is unknown.
    /// </summary>
    internal static KeyboardFieldEvidenceState ResolveKeyboardFieldEvidence(
        KeyboardFieldEvidenceState? previous,
        string epochId,
        UiaSnapshot? groundSnapshot,
        KeyboardEpochTarget? target,
        UiaSnapshot? snapshot,
        bool observeOnly = false)
    {
        var source = snapshot is not null && SnapshotTargetMatches(snapshot, target) ? snapshot
            : groundSnapshot is not null && SnapshotTargetMatches(groundSnapshot, target) ? groundSnapshot
            : null;
        if (source is null)
        {
            return previous is not null && previous.EpochId == epochId
                ? previous
                : new KeyboardFieldEvidenceState(epochId, "", new FieldExpectationEvidence("UNKNOWN", "UNKNOWN"));
        }
        if (observeOnly && previous is not null && previous.EpochId == epochId &&
            previous.FieldId.Length > 0 && previous.FieldId != source.FieldId)
            return previous;
        var evidence = source.FieldEvidence ?? new FieldExpectationEvidence("UNKNOWN", "UNKNOWN");
        var resolved = new KeyboardFieldEvidenceState(epochId, source.FieldId, evidence);
        return resolved == previous ? previous! : resolved;
    }

    /// <summary>
    /// Caller holds keyboardEpochGate. The publication is queued in capture order together with
    /// the Enter suppression owner of its keyboard surface, which becomes the live composition
    /// binding for the epoch's target.
    /// </summary>
    private void EnqueueKeyboardShadowSurfaceLocked(
        KeyboardShadowSurfacePublication publication, long? compositionInputSequence = null)
    {
        var owner = new CompositionEnterOwner(
            Guid.NewGuid().ToString("N"), "KEYBOARD_SHADOW", $"uia-host-{Environment.ProcessId}",
            publication.ApplicationId, publication.ResourceId, "keyboard-" + publication.EpochId,
            publication.EpochId, publication.BaseRevision, keyboardEpoch.OperationSequence,
            compositionInputSequence ?? Volatile.Read(ref inputSequence));
        compositionEnterBinding = keyboardEpoch.Target is { } target
            ? new CompositionEnterBinding(owner, target, Volatile.Read(ref focusGeneration))
            : null;
        keyboardShadowSurfaceQueue.Enqueue((publication, owner));
    }

    /// <summary>
    /// Called after keyboardEpochGate is released. Writes every queued keyboard surface in the
    /// order it was captured, so concurrent publishers can never reorder revisions.
    /// </summary>
    private void FinishKeyboardShadowSurfacePublication(KeyboardShadowSurfacePublication? publication)
    {
        lock (keyboardShadowPublishGate)
        {
            while (true)
            {
                (KeyboardShadowSurfacePublication Publication, CompositionEnterOwner Owner) item;
                lock (keyboardEpochGate)
                {
                    if (keyboardShadowSurfaceQueue.Count == 0) return;
                    item = keyboardShadowSurfaceQueue.Dequeue();
                }
                WriteKeyboardShadowSurface(item.Publication, item.Owner);
            }
        }
    }

    private static void WriteKeyboardShadowSurface(KeyboardShadowSurfacePublication surface, CompositionEnterOwner owner)
    {
        HostProtocol.Write("surface", new
        {
            suppressionOwner = owner,
            providerKind = "KEYBOARD_SHADOW",
            rightBoundary = surface.KnownRightBoundary,
            hostInstanceId = owner.HostInstanceId,
            applicationId = surface.ApplicationId,
            resourceId = surface.ResourceId,
            workSurfaceId = surface.WorkSurfaceId,
            surfaceId = owner.SurfaceId,
            stableCarrierId = surface.StableCarrierId,
            fieldEpoch = surface.EpochId,
            writingRevision = surface.BaseRevision,
            authoritativeRevision = surface.BaseRevision,
            operationSequence = owner.OperationSequence,
            prefix = surface.Tail,
            prefixStart = 0,
            prefixLength = surface.Tail.Length,
            caret = surface.Tail.Length,
            selection = new[] { new { start = surface.Tail.Length, end = surface.Tail.Length } },
            leftContextWords = surface.LeftContextWords,
            knownLeftBoundary = surface.KnownLeftBoundary,
            exactLeftBoundary = surface.ExactLeftBoundary,
            caretGeometry = Geometry(surface.CaretBounds, surface.GeometryRevision),
            fieldGeometry = Geometry(surface.FieldBounds, surface.GeometryRevision),
            windowGeometry = Geometry(surface.WindowBounds, surface.GeometryRevision),
            targetWindowBounds = Geometry(surface.CaptureWindowBounds, surface.GeometryRevision),
            editorType = surface.FieldKind,
            fieldPurpose = surface.FieldPurpose,
            fieldEvidence = surface.FieldEvidence,
            fieldMode = surface.FieldMode,
            controlKind = surface.ControlKind,
            languageHint = surface.LanguageHint,
            uiaLanguageHint = surface.UiaLanguageHint,
            keyboardLanguageHint = surface.KeyboardLanguageHint,
            uiCultureHint = surface.SystemLanguageHint,
            languageHintSource = surface.LanguageHintSource,
            nativeCompletionConflict = surface.NativeCompletionConflict,
            groundSource = surface.GroundSource,
            postAcceptanceSuggestionId = surface.PostAcceptanceSuggestionId,
            canGenerate = true,
            geometryAuthority = "EXTERNAL_PHYSICAL_PIXELS",
            capturedAtUtc = surface.ObservedAt,
            observedClientMs = surface.ObservedMonotonicMs
        });

        static object? Geometry(PhysicalBounds? bounds, long revision) => bounds is null
            ? null
            : new { x = bounds.X, y = bounds.Y, width = bounds.Width, height = bounds.Height, revision };
    }

    /// <summary>
    /// A focus event may start a transition only while an epoch is live, only when it is not a
    /// re-announcement of the object already focused, and only when it is not older than the
    /// epoch's first input (when that input time is known).
    /// </summary>
    internal static bool ShouldAcceptNativeObjectFocusEvent(
        KeyboardEpochPhase phase,
        KeyboardEpochTarget? currentTarget,
        long hwnd,
        long rootHwnd,
        int processId,
        uint eventTime,
        bool epochHasInputTime,
        uint epochInputTime,
        bool reannouncesSameObject)
    {
        if (phase is KeyboardEpochPhase.NoEpoch or KeyboardEpochPhase.AwaitingReground) return false;
        if (hwnd == 0 || processId <= 0 || reannouncesSameObject) return false;
        if (epochHasInputTime && !NativeObjectFocusAtOrAfterEpoch(eventTime, epochInputTime)) return false;
        // An event for another process or root than the current target is always a change; one
        // inside the target may still move focus between controls of one window.
        return currentTarget is null || rootHwnd != 0;
    }

    /// <summary>
    /// Decides from one read whether a pending transition moved focus to another field: true when
    /// the target changed or the read shows a different field (or, with no field id recorded, a
    /// field whose text left of the caret no longer ends with the shadow tail); false when it is
    /// the same field; null while the read cannot tell.
    /// </summary>
    internal static bool? NativeObjectFocusChangedField(
        NativeObjectFocusTransition transition,
        UiaSnapshot? snapshot,
        KeyboardEpochTarget? target,
        string tail)
    {
        if (transition.Target is null) return true;
        if (target is not null && target != transition.Target) return true;
        if (snapshot is null || target is null) return null;
        if (!SnapshotTargetMatches(snapshot, transition.Target)) return true;
        if (transition.FieldId is { Length: > 0 } fieldId) return snapshot.FieldId != fieldId;
        if (snapshot.TextCapability == "none" || !snapshot.CollapsedSelection ||
            snapshot.Caret < 0 || snapshot.Caret > snapshot.Text.Length)
            return null;
        return !snapshot.Text.AsSpan(0, snapshot.Caret).EndsWith(tail.AsSpan(), StringComparison.Ordinal);
    }

    /// <summary>
    /// A transition belongs to the epoch it was observed under, and only while that epoch is live.
    /// </summary>
    internal static bool NativeObjectFocusTransitionOwnsEpoch(
        NativeObjectFocusTransition transition, string epochId, KeyboardEpochPhase phase) =>
        transition.ExpectedEpochId == epochId &&
        phase is KeyboardEpochPhase.Provisional or KeyboardEpochPhase.Grounded
            or KeyboardEpochPhase.ExactGroundRequested or KeyboardEpochPhase.ExactGroundReady;

    /// <summary>
    /// While a held successor replay owns the epoch's target, focus events that name that target,
    /// or repeat the previous observation, are noise of the replay and are ignored.
    /// </summary>
    internal static bool ShouldIgnoreNativeObjectFocusDuringHeldSuccessorReplay(
        bool replayOwnsFocus,
        KeyboardEpochTarget? epochTarget,
        KeyboardEpochTarget? currentTarget,
        bool targetMatches,
        bool hasPreviousObservation,
        bool duplicatesPreviousObservation) =>
        replayOwnsFocus &&
        epochTarget is not null &&
        currentTarget == epochTarget &&
        (targetMatches || hasPreviousObservation && duplicatesPreviousObservation);

    /// <summary>
    /// Starts a writing session for the current target unless one for the same route is running.
    /// The last observed focus event is its baseline.
    /// </summary>
    private void StartWritingSession()
    {
        var target = CurrentKeyboardTarget();
        NativeObjectFocusEventStamp? baseline;
        lock (nativeObjectFocusGate) baseline = lastObservedNativeObjectFocusEvent;
        lock (writingSessionGate)
        {
            if (writingSession is not null && !writingSession.TargetChanged(target)) return;
            writingSession = new WritingInteractionSession(
                target!, baseline, unchecked((uint)Environment.TickCount),
                NativeMethods.GetForegroundWindow().ToInt64());
        }
    }

    /// <summary>
    /// Caller holds writingSessionGate.
    /// </summary>
    private void EndWritingSession()
    {
        writingSession = null;
    }

    /// <summary>
    /// Reads the focused field on the UIA worker and publishes it on the dispatcher. Requests are
    /// coalesced; each read is bounded by the focused automation timeout, and a read that outlives
    /// it is quarantined and publishes nothing. While the quarantine holds a read, no new read
    /// starts.
    /// </summary>
    private void QueueRead(string reason)
    {
        if (disposed || stopping || paused || !readGate.Request()) return;
        _ = RunQueuedReadsAsync(reason);
    }

    private async Task RunQueuedReadsAsync(string reason)
    {
        while (readGate.TryBegin())
        {
            if (disposed || stopping) return;
            try
            {
                if (!verifierCircuitOpen) await ReadAndPublishAsync(reason).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                QueuePrivateDebug("focused_read_failed", new { reason, error.GetType().Name });
            }
            // A request that arrived during the read runs one more read.
            if (!readGate.Complete()) break;
        }
    }

    private async Task ReadAndPublishAsync(string reason)
    {
        var focus = Volatile.Read(ref focusGeneration);
        var input = Interlocked.Read(ref inputSequence);
        var observed = MonotonicMs();
        var read = uiaWorker.ReadFocused(blockedApplicationIds);
        if (await Task.WhenAny(read, Task.Delay(UiaSnapshotReader.FocusedAutomationTimeout))
                .ConfigureAwait(false) != read)
        {
            QuarantineFocusedUiaRead(read);
            return;
        }
        var snapshot = await read.ConfigureAwait(false);
        Interlocked.Increment(ref focusedProbeCount);
        QueuePrivateDebug("focused_read", new { reason, found = snapshot is not null });
        await dispatcher.InvokeAsync(() => PublishSnapshot(snapshot, observed, focus, input),
            DispatcherPriority.Normal);
    }

    /// <summary>
    /// Holds a stalled read aside so no new focused read starts until it settles. settled runs
    /// when it does; once no stalled read remains, a fresh read is queued.
    /// </summary>
    private void QuarantineFocusedUiaRead(Task<UiaSnapshot?> read, Action<Task<UiaSnapshot?>>? settled = null)
    {
        var held = focusedUiaQuarantine.TryQuarantine(read, (completed, reopened) =>
        {
            settled?.Invoke((Task<UiaSnapshot?>)completed);
            if (reopened && !disposed)
                dispatcher.BeginInvoke(() => QueueRead("uia_circuit_recovered"), DispatcherPriority.Background);
        });
        if (held)
            QueuePrivateDebug("verifier_circuit_open", new { focusedProbeCount });
    }

    /// <summary>
    /// Queues one read after physical input has been quiet for TrailingPulseMs; further input
    /// restarts the wait.
    /// </summary>
    private void ScheduleTrailingPulse()
    {
        if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(ScheduleTrailingPulse, DispatcherPriority.Send);
            return;
        }
        if (disposed) return;
        if (trailingPulse is null)
        {
            trailingPulse = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(TrailingPulseMs)
            };
            trailingPulse.Tick += (_, _) =>
            {
                trailingPulse.Stop();
                QueueRead("trailing_pulse");
            };
        }
        trailingPulse.Stop();
        trailingPulse.Start();
    }

    /// <summary>
    /// A read belongs to a keyboard target when it names the same foreground window, focused
    /// native window and process. A null target matches nothing.
    /// </summary>
    internal static bool SnapshotTargetMatches(UiaSnapshot snapshot, KeyboardEpochTarget? target) =>
        target is not null &&
        snapshot.ForegroundHwnd == target.ForegroundHwnd &&
        snapshot.NativeFocusHwnd == target.NativeFocusHwnd &&
        snapshot.ProcessId == target.ProcessId;

    /// <summary>
    /// Why a read of the grounded epoch's target ends that epoch's context: another field, another
    /// resource, or a field that became protected or read-only. Null when the epoch is not grounded
    /// on a focused read or the read is of another target.
    /// </summary>
    private string? GroundedFocusedUiaInvalidationReason(UiaSnapshot snapshot)
    {
        lock (keyboardEpochGate)
        {
            if (!keyboardEpoch.IsGrounded || keyboardEpoch.GroundSnapshot is not { } ground ||
                !SnapshotTargetMatches(snapshot, keyboardEpoch.Target))
                return null;
            return GroundedFieldInvalidationReason(ground, snapshot);
        }
    }

    internal static string? GroundedFieldInvalidationReason(UiaSnapshot ground, UiaSnapshot snapshot) =>
        snapshot.Protected || snapshot.ProtectionDetail != "ORDINARY" ? "protected_field"
        : !snapshot.Enabled || snapshot.ReadOnly ? "read_only_field"
        : snapshot.ResourceId != ground.ResourceId ? "resource_changed"
        : snapshot.FieldId != ground.FieldId ? "field_changed"
        : null;

    /// <summary>
    /// The request for the keyboard caret of the grounded epoch, for its current target and input;
    /// null when the epoch is not grounded or its target is no longer the current one.
    /// </summary>
    private FocusedCaretGeometryRequest? CaptureCaretGeometryRequest(bool allowUiaFallback = true)
    {
        var current = CurrentKeyboardTarget();
        lock (keyboardEpochGate)
        {
            if (!keyboardEpoch.IsGrounded || keyboardEpoch.Target is not { } target || target != current)
                return null;
            return new FocusedCaretGeometryRequest(
                keyboardEpoch.EpochId, target, CaretGeometryCarrierId(keyboardEpoch.GroundSnapshot, target),
                Volatile.Read(ref inputSequence), allowUiaFallback);
        }
    }

    /// <summary>
    /// The carrier a keyboard caret belongs to: the ground read's stable carrier, else the
    /// resource named after the target's foreground window (as the keyboard surface names it).
    /// </summary>
    internal static string CaretGeometryCarrierId(UiaSnapshot? groundSnapshot, KeyboardEpochTarget? target) =>
        groundSnapshot is { StableCarrierId.Length: > 0 } ? groundSnapshot.StableCarrierId
        : target is null ? ""
        : $"hwnd-{target.ForegroundHwnd:X}";

    /// <summary>
    /// Re-reads the keyboard caret once after a short delay. A burst of requests runs one read.
    /// recallExpanded keeps the read to native carets, because an expanded recall popup is anchored
    /// to its rows rather than a computed caret.
    /// </summary>
    private void ScheduleCaretGeometryRefresh(bool recallExpanded = false)
    {
        if (disposed) return;
        caretGeometryRecallExpanded = recallExpanded;
        var generation = Volatile.Read(ref caretGeometryRefreshGeneration);
        if (!caretGeometryRefreshGate.Request()) return;
        _ = RunCaretGeometryRefreshAsync(generation);
    }

    private async Task RunCaretGeometryRefreshAsync(long generation)
    {
        await Task.Delay(CaretGeometryRefreshDelayMs).ConfigureAwait(false);
        while (caretGeometryRefreshGate.TryBegin())
        {
            try
            {
                var request = await dispatcher.InvokeAsync(
                    () => CaptureCaretGeometryRequest(!caretGeometryRecallExpanded), DispatcherPriority.Send);
                FocusedCaretGeometry? geometry = null;
                if (request is not null)
                {
                    var read = uiaWorker.ReadFocusedCaretGeometry(request);
                    if (await Task.WhenAny(read, Task.Delay(UiaSnapshotReader.FocusedAutomationTimeout))
                            .ConfigureAwait(false) == read)
                        geometry = await read.ConfigureAwait(false);
                }
                if (geometry is not null)
                    await dispatcher.InvokeAsync(() => ApplyRefreshedCaretGeometry(geometry, generation),
                        DispatcherPriority.Send);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                QueuePrivateDebug("caret_geometry_failed", new { error.GetType().Name });
            }
            if (!caretGeometryRefreshGate.Complete()) break;
            generation = Volatile.Read(ref caretGeometryRefreshGeneration);
        }
    }

    private void ApplyRefreshedCaretGeometry(FocusedCaretGeometry geometry, long generation)
    {
        if (disposed || paused || generation != Volatile.Read(ref caretGeometryRefreshGeneration) ||
            geometry.CaretBounds is null)
            return;
        bool owned;
        lock (keyboardEpochGate)
            owned = CaretGeometryRefreshOwned(geometry, keyboardEpoch.EpochId, keyboardEpoch.Target,
                CurrentKeyboardTarget(), CaretGeometryCarrierId(keyboardEpoch.GroundSnapshot, keyboardEpoch.Target),
                Volatile.Read(ref inputSequence));
        if (!owned) return;
        refreshedCaretGeometry = geometry;
        if (prepared is not { ProviderKind: "KEYBOARD_SHADOW" } suggestion || !overlay.IsVisible ||
            !overlay.DisplaysSuggestion(suggestion.SuggestionId))
            return;
        var placement = PreferredCaretPlacement(suggestion.ProviderKind, suggestion.FieldEpoch,
            suggestion.CaretBounds, suggestion.SuggestionId);
        if (placement.Kind == CaretPopupPlacementKind.Refreshed)
            overlay.RepositionVisible(placement.Bounds, null, null, current);
    }

    /// <summary>
    /// Drops a queued caret refresh and the refreshed caret, so no later result moves the popup.
    /// </summary>
    private void CancelCaretGeometryRefresh()
    {
        Interlocked.Increment(ref caretGeometryRefreshGeneration);
        caretGeometryRefreshGate.CancelPending();
        refreshedCaretGeometry = null;
    }

    /// <summary>
    /// A popup re-shown from a fresh focused read has its own caret: a caret refresh still queued
    /// or running may no longer move it. The refreshed caret already held stays.
    /// </summary>
    private void CancelComputedCaretFallback()
    {
        Interlocked.Increment(ref caretGeometryRefreshGeneration);
        caretGeometryRefreshGate.CancelPending();
    }

    /// <summary>
    /// Translates one physical key into the text it types on the target's keyboard layout,
    /// without disturbing the layout's dead-key state. Null for keys that type nothing.
    /// </summary>
    private static class KeyboardText
    {
        private const uint DoNotChangeKeyboardState = 0x4;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int ToUnicodeEx(
            uint virtualKey, uint scanCode, byte[] keyState, [Out] StringBuilder buffer, int bufferSize,
            uint flags, IntPtr layout);

        [DllImport("user32.dll")]
        private static extern short GetKeyState(int virtualKey);

        internal static string? Translate(uint virtualKey, uint scanCode, KeyboardEpochTarget? target)
        {
            if (target is null) return null;
            var state = new byte[256];
            foreach (var modifier in new[] { 16, 17, 18, 160, 161, 162, 163, 164, 165 })
                if (NativeMethods.Modifier(modifier)) state[modifier] = 0x80;
            if ((GetKeyState(20) & 1) != 0) state[20] = 0x01;
            var buffer = new StringBuilder(8);
            var count = ToUnicodeEx(virtualKey, scanCode, state, buffer, buffer.Capacity,
                DoNotChangeKeyboardState, new IntPtr(target.KeyboardLayout));
            if (count <= 0) return null;
            var text = buffer.ToString(0, count);
            return text.Any(char.IsControl) ? null : text;
        }
    }

    /// <summary>
    /// Where the caret popup stood in a field, relative to that field's window, kept across
    /// epochs so a field returned to gets its popup back at once. A read showing another field on
    /// the same target forgets the target's placement. Grounding reads on the thread pool and the
    /// dispatcher both use it, so every member holds its lock.
    /// </summary>
    private sealed class FieldPlacementMemory
    {
        private const int Capacity = 32;
        private readonly object gate = new();
        private readonly Dictionary<KeyboardEpochTarget, Entry> entries = new();
        private readonly Dictionary<KeyboardEpochTarget, string> fields = new();

        private sealed record Entry(PhysicalBounds Relative, double WindowWidth, double WindowHeight);

        internal void Remember(VisualPlacementGeometry placement, PhysicalBounds window)
        {
            if (placement.Bounds is not { } bounds) return;
            lock (gate)
            {
                if (!entries.ContainsKey(placement.Target) && entries.Count >= Capacity)
                    entries.Remove(entries.Keys.First());
                entries[placement.Target] = new Entry(
                    new PhysicalBounds(bounds.X - window.X, bounds.Y - window.Y, bounds.Width, bounds.Height),
                    window.Width, window.Height);
            }
        }

        /// <summary>
        /// True when the target was last seen on another field; its placement is then forgotten.
        /// </summary>
        internal bool ObserveField(KeyboardEpochTarget target, string fieldId)
        {
            lock (gate)
            {
                var changed = fields.TryGetValue(target, out var previous) && previous != fieldId;
                if (!fields.ContainsKey(target) && fields.Count >= Capacity) fields.Remove(fields.Keys.First());
                fields[target] = fieldId;
                if (changed) entries.Remove(target);
                return changed;
            }
        }

        /// <summary>
        /// The remembered placement for the target as a placement of the epoch, only while the
        /// target is current and its window keeps the size the placement was taken at.
        /// </summary>
        internal VisualPlacementGeometry? ForEpoch(
            string epochId, KeyboardEpochTarget target, KeyboardEpochTarget? currentTarget, PhysicalBounds? window)
        {
            Entry? entry;
            lock (gate)
            {
                if (target != currentTarget || window is null || !entries.TryGetValue(target, out entry) ||
                    entry.WindowWidth != window.Width || entry.WindowHeight != window.Height)
                    return null;
            }
            return new VisualPlacementGeometry(epochId, target, 0, 0,
                new PhysicalBounds(window.X + entry.Relative.X, window.Y + entry.Relative.Y,
                    entry.Relative.Width, entry.Relative.Height),
                "RETAINED_FIELD_PLACEMENT");
        }

        internal void Clear()
        {
            lock (gate)
            {
                entries.Clear();
                fields.Clear();
            }
        }
    }
}
