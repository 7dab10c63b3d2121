using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace Galdeto.IntelliSense.Host;

/// <summary>
/// Holds the fixtures the self-tests share and runs every self-test in turn. The fixture is a
/// word completion in a single-line Notepad field: "Ja" typed at the end of the literal completes
/// to "Jane", remembered from two sources, "a" and "b", that both read "Jane Sample".
/// </summary>
internal static class HybridCompletionSelfTest
{
    private const string Literal = "Send the signed delivery notes to Ja";
    private const int FieldLeft = 160;
    private const int FieldTop = 120;
    private const int FieldWidth = 240;
    private const int FieldHeight = 28;
    private const int FieldPadding = 6;
    private const int ColumnWidth = 8;
    private const int CaretHeight = 20;
    private const double LifetimeMs = 600_000;

    /// <summary>
    /// The caret sits at the end of the literal, at column 36 of a field with room for 28. A
    /// single-line field scrolls to keep its caret in view, so with clampCursorColumn the caret is
    /// drawn at the last visible column, inside the field; without it the caret keeps its text
    /// column and lies past the field's right edge.
    /// </summary>
    internal static PreparedSuggestion Suggestion(
        bool clampCursorColumn = true,
        bool plainCompletion = false)
    {
        var source = View("a");
        var word = source.AnchorReplacement;
        var caret = Literal.Length;
        var prefixStart = Literal.LastIndexOf(' ') + 1;
        var prefix = Literal[prefixStart..];
        var candidate = new PreparedCandidate(
            "hybrid-jane",
            "hybrid-person",
            "hybrid-given-name",
            word,
            word,
            prefix,
            prefixStart,
            caret,
            prefixStart + word.Length,
            true,
            prefix,
            word[prefix.Length..],
            "PERSON",
            "LOCAL_MEMORY",
            source.DisplaySource,
            source.ApplicationId,
            source.ObservedAt,
            0.92,
            RecallOccurrenceHandle: source.OccurrenceHandle,
            RecallSourceViewHandle: source.SourceViewHandle,
            RecallSourceIdentity: source.SourceIdentity,
            RecallSources: [Reference(source), Reference(View("b"))],
            PlainCompletion: plainCompletion,
            MemoryPresentation: new MemoryPresentation(
                "PERSON", "GIVEN_NAME", source.SourceIdentity, "Jane Sample"));
        var visibleColumns = (FieldWidth - 2 * FieldPadding) / ColumnWidth;
        var column = clampCursorColumn ? Math.Min(caret, visibleColumns) : caret;
        return new PreparedSuggestion(
            "hybrid-suggestion",
            "FOCUSED_UIA",
            "notepad",
            "hybrid-field",
            "hybrid-surface",
            "hybrid-epoch",
            1,
            1,
            0,
            caret,
            Literal,
            caret,
            caret,
            "TYPING",
            "CONTEXT_COMPLETION",
            false,
            null,
            null,
            Array.Empty<string>(),
            "en",
            null,
            "UIA_CULTURE",
            [candidate],
            0,
            new PhysicalBounds(
                FieldLeft + FieldPadding + column * ColumnWidth,
                FieldTop + (FieldHeight - CaretHeight) / 2,
                1,
                CaretHeight),
            new PhysicalBounds(FieldLeft, FieldTop, FieldWidth, FieldHeight),
            new PhysicalBounds(0, 0, 1280, 720),
            UniversalWritingCoordinator.MonotonicMs() + LifetimeMs,
            InteractionMode: "WORD_COMPLETION");
    }

    /// <summary>
    /// A captured passage with a heading block and, 50 px to its right, a body block, so the two
    /// stay separate blocks and stack when the reader is narrow. The anchor is the first body
    /// word, "Jane", and two segments from it read "Jane Sample". Only "a" and "b" exist.
    /// </summary>
    internal static RecallSourceView View(string id)
    {
        var (applicationId, resourceId, displaySource, observedAt, heading, body) = id switch
        {
            "a" => ("msedge", "delivery-schedule", "Delivery schedule — Team notes",
                "2026-03-02T09:15:00Z", "Delivery contact:",
                "Jane Sample signs for parcels at Harbor Lane."),
            "b" => ("outlook", "parcel-pickup", "Parcel pickup — Mail",
                "2026-02-27T16:40:00Z", "Front desk:",
                "Jane Sample collected the parcel on Friday."),
            _ => throw new ArgumentOutOfRangeException(nameof(id)),
        };
        var headingWords = heading.Split(' ');
        var bodyWords = body.Split(' ');
        RecallSourceSegment[] segments =
        [
            .. headingWords.Select((text, index) => new RecallSourceSegment(
                text, index == 0 ? "" : " ", RecallSeparatorAuthority.SourceExact)),
            .. bodyWords.Select((text, index) => new RecallSourceSegment(
                text, index == 0 ? "\n" : " ", RecallSeparatorAuthority.SourceExact)),
        ];
        var anchor = headingWords.Length;
        return new RecallSourceView(
            "hybrid-view-" + id,
            "hybrid-occurrence-" + id,
            "hybrid-source-" + id,
            applicationId,
            resourceId,
            displaySource,
            observedAt,
            anchor,
            segments[anchor].ExactText,
            segments,
            "",
            null,
            RecallSourceTermination.End,
            false,
            new RecallSourceLayout(520, 40,
            [
                new RecallSourceLayoutBlock(0, headingWords.Length, 0, 0, 150, 20, "#ffffff", "#202124"),
                new RecallSourceLayoutBlock(anchor, bodyWords.Length, 200, 0, 320, 40, "#ffffff", "#202124"),
            ]));
    }

    /// <summary>
    /// What UI Automation reads from the field the suggestion was prepared for: its text, caret and
    /// selection, in an ordinary, writable Win32 edit.
    /// </summary>
    internal static UiaSnapshot Snapshot(PreparedSuggestion suggestion) => new(
        4120,
        0x1A2B,
        0x1A3C,
        suggestion.ApplicationId,
        suggestion.ResourceId,
        suggestion.FieldEpoch,
        "uia-42-7",
        "Edit",
        "ControlType.Edit",
        "WIN32_EDIT",
        "ORDINARY_TEXT",
        "ORDINARY",
        "en-US",
        "en-US",
        "en-US",
        "UIA_CULTURE",
        "ORDINARY",
        "UNKNOWN",
        false,
        true,
        false,
        suggestion.LiteralText,
        suggestion.ExpectedSelectionStart,
        suggestion.ExpectedSelectionEnd,
        suggestion.ExpectedCaret,
        suggestion.CaretBounds.X,
        suggestion.CaretBounds.Y,
        suggestion.CaretBounds.Width,
        suggestion.CaretBounds.Height,
        suggestion.FieldBounds.X,
        suggestion.FieldBounds.Y,
        suggestion.FieldBounds.Width,
        suggestion.FieldBounds.Height,
        suggestion.WindowBounds.X,
        suggestion.WindowBounds.Y,
        suggestion.WindowBounds.Width,
        suggestion.WindowBounds.Height,
        "ValuePattern+Win32Selection+Win32Caret",
        true,
        "hybrid-state",
        "hybrid-geometry");

    /// <summary>
    /// Runs the self-tests in order and stops at the first that throws. Null means all passed;
    /// otherwise the result is the failing self-test's name, a colon and its exception message.
    /// The checks that need no window run first; the rest run on this thread under one WPF
    /// Application that stays alive while their windows close. PopupPlacementSelfTest.Run is not
    /// called: it creates that Application itself and then runs AssertVisual, which runs here.
    /// The source caption preview is written to the temporary folder.
    /// </summary>
    internal static string? RunAll()
    {
        if (RunWindowlessChecks() is { } failed)
        {
            return failed;
        }
        NativeMethods.EnsurePerMonitorV2();
        _ = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // The fixture's geometry is moved onto the primary work area, wherever its origin lies.
        var work = NativeMethods.MonitorMetrics(0, 0).work;
        var word = OnWorkArea(Suggestion(), work);
        var memory = word with { TypingPresentation = "MEMORY" };
        return Check("PopupPlacementSelfTest.AssertVisual", PopupPlacementSelfTest.AssertVisual)
            ?? Check("OverlayMotionSelfTest.Run", OverlayMotionSelfTest.Run)
            ?? Check("RecallTextReaderSelfTest.Run", RecallTextReaderSelfTest.Run)
            ?? Check("SourceCaptionSelfTest.AssertVisual", SourceCaptionSelfTest.AssertVisual)
            ?? Check("SourceCaptionSelfTest.Preview", () => SourceCaptionSelfTest.Preview(
                Path.Combine(Path.GetTempPath(), "galdeto-source-caption-preview.png"), "DARK"))
            ?? Check("MemoryDropdownSelfTest.AssertVisual",
                () => WithOverlay(overlay => MemoryDropdownSelfTest.AssertVisual(overlay, memory, null)))
            ?? Check("SourceReaderSizingSelfTest.Run",
                () => WithOverlay(overlay => SourceReaderSizingSelfTest.Run(overlay, word, null)))
            ?? Check("SourceReaderSizingSelfTest.AssertMotion", SourceReaderSizingSelfTest.AssertMotion)
            ?? Check("SourceReaderChromeSelfTest.Run",
                () => WithOverlay(overlay => SourceReaderChromeSelfTest.Run(overlay, memory, View("a"), null)))
            ?? Check("IntellisenseLauncherWindow", AssertLauncher)
            ?? Check("IntellisenseProductSetupWindow", AssertProductSetup);
    }

    /// <summary>
    /// The self-tests that need no window, in RunAll's order, with RunAll's result.
    /// </summary>
    internal static string? RunWindowlessChecks()
    {
        var template = Suggestion() with { TypingPresentation = "MEMORY" };
        var emptyField = Snapshot(template with
        {
            LiteralText = "", ExpectedCaret = 0, ExpectedSelectionStart = 0, ExpectedSelectionEnd = 0,
        });
        return Check("ClipboardLeaseSelfTest.AssertContract", ClipboardLeaseSelfTest.AssertContract)
            ?? Check("ClipboardTypingFallbackSelfTest.AssertContract",
                () => ClipboardTypingFallbackSelfTest.AssertContract(template, emptyField))
            ?? Check("MemoryDropdownSelfTest.AssertProtocol", MemoryDropdownSelfTest.AssertProtocol)
            ?? Check("SourceCaptionSelfTest.AssertProtocol", SourceCaptionSelfTest.AssertProtocol);
    }

    private static string? Check(string name, Action run)
    {
        try
        {
            run();
            return null;
        }
        catch (Exception exception)
        {
            return name + ": " + exception.Message;
        }
    }

    private static RecallSourceReference Reference(RecallSourceView view) => new(
        view.OccurrenceHandle,
        view.SourceViewHandle,
        view.SourceIdentity,
        view.DisplaySource,
        view.ApplicationId,
        view.ResourceId,
        view.ObservedAt,
        view.ApplicationIconKey);

    private static PreparedSuggestion OnWorkArea(PreparedSuggestion suggestion, NativeMethods.Rect work)
    {
        PhysicalBounds Move(PhysicalBounds bounds) =>
            bounds with { X = bounds.X + work.Left, Y = bounds.Y + work.Top };
        return suggestion with
        {
            CaretBounds = Move(suggestion.CaretBounds),
            FieldBounds = Move(suggestion.FieldBounds),
            WindowBounds = Move(suggestion.WindowBounds),
        };
    }

    /// <summary>
    /// Each self-test that borrows an overlay gets a fresh one, without motion so its checks do
    /// not race an animation, and it is cleared and closed even when the self-test throws.
    /// </summary>
    private static void WithOverlay(Action<SuggestionOverlay> run)
    {
        var overlay = new SuggestionOverlay("LIGHT", false);
        try
        {
            Require(overlay.InitializeCaptureSafety(), "overlay_capture_safety");
            run(overlay);
        }
        finally
        {
            overlay.ClearNow();
            overlay.Close();
        }
    }

    /// <summary>
    /// The license states are set explicitly, so every check holds whatever the default mode is.
    /// </summary>
    private static IntellisenseLauncherInitialState Licensed() =>
        IntellisenseLauncherInitialState.Default with
        {
            WelcomeCompleted = true,
            LicenseMode = "REQUIRED",
            LicenseState = "TRIAL_ACTIVE",
            LicenseUsable = true,
            LicenseEntitlementEndsAt = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(),
        };

    private static IntellisenseLauncherInitialState Unactivated() =>
        Licensed() with { LicenseState = "UNACTIVATED", LicenseUsable = false, LicenseEntitlementEndsAt = 0 };

    private static void AssertLauncher()
    {
        Launcher(Unactivated(), window =>
        {
            Require(window.LicenseGateContractForSelfTest && window.AccessibilityContractForSelfTest,
                "launcher_license_gate");
            Require(window.MaximizeAutomationContractForSelfTest(), "launcher_maximize_automation");
            Require(window.CompactViewportContractForSelfTest(), "launcher_compact_viewport");
            // A key under eight characters is refused in place: no selection, the window stays.
            window.SubmitLicenseKeyForSelfTest("short");
            Require(window.Selection is null && window.IsVisible, "launcher_incomplete_key_kept");
        });
        Launcher(Unactivated() with { LicenseOperation = "ACTIVATION_FAILED" }, window =>
            Require(window.LicenseOperationFeedbackContractForSelfTest, "launcher_operation_feedback"));
        Launcher(Licensed(), window =>
        {
            Require(window.LicenseActiveContractForSelfTest, "launcher_license_active");
            window.CommitDeactivationForSelfTest();
            Require(window.Selection is { LicenseAction: "DEACTIVATE", LicenseKey: "", OpenControlCenter: false },
                "launcher_deactivation");
        });
        Launcher(Licensed() with { RecoveryRequired = true }, window =>
        {
            Require(window.RecoveryGateContractForSelfTest, "launcher_recovery_gate");
            window.CommitDefaultSelectionForSelfTest();
            Require(window.Selection is null, "launcher_recovery_needs_consent");
            window.AcceptRecoveryAndCommitForSelfTest();
            Require(window.Selection is { RecoveryAccepted: true, OpenControlCenter: true, LicenseAction: "NONE" },
                "launcher_recovery_accepted");
        });
        Launcher(Licensed(), window =>
        {
            window.CommitEraseLocalDataForSelfTest();
            Require(window.Selection is { LocalDataAction: "ERASE_ALL", OpenControlCenter: false, LicenseAction: "NONE" },
                "launcher_erase_local_data");
        });
    }

    /// <summary>
    /// The window is shown without activation, so Loaded sets up its state and layout runs before
    /// the checks.
    /// </summary>
    private static void Launcher(IntellisenseLauncherInitialState initial, Action<IntellisenseLauncherWindow> check)
    {
        var window = new IntellisenseLauncherWindow(initial) { ShowActivated = false, ShowInTaskbar = false };
        var closed = false;
        window.Closed += (_, _) => closed = true;
        try
        {
            window.Show();
            Pump();
            check(window);
        }
        finally
        {
            if (!closed) window.Close();
        }
    }

    /// <summary>
    /// The setup window is never shown: EnterAccessKeyForSelfTest("") sets up its state, which may
    /// close it at once when there is nothing to ask.
    /// </summary>
    private static void AssertProductSetup()
    {
        Setup(Unactivated(), false, window =>
        {
            window.EnterAccessKeyForSelfTest("");
            Require(window.VisiblePageForSelfTest == "ACTIVATION"
                && window.ActivationCopyContractForSelfTest
                && window.SimpleLanguageContractForSelfTest
                && window.AccessibilityContractForSelfTest
                && !window.ActivateEnabledForSelfTest
                && !window.PurchaseVisibleForSelfTest, "setup_activation");
            window.EnterAccessKeyForSelfTest("abc");
            Require(window.ActivateEnabledForSelfTest, "setup_key_enables_activate");
            window.SubmitAccessKeyForSelfTest("abc");
            Require(window.IncompleteKeyGuidanceForSelfTest && window.Selection is null,
                "setup_incomplete_key_guidance");
        });
        Setup(Unactivated() with { LicenseOperation = "ACTIVATION_FAILED" }, false, window =>
        {
            window.EnterAccessKeyForSelfTest("");
            Require(window.ActivationFailureContractForSelfTest && window.SimpleLanguageContractForSelfTest,
                "setup_activation_failure");
        });
        Setup(Unactivated() with { LicenseState = "EXPIRED" }, false, window =>
        {
            window.EnterAccessKeyForSelfTest("");
            Require(window.PurchaseVisibleForSelfTest && !window.ActivationCopyContractForSelfTest,
                "setup_expired_offers_purchase");
            window.PurchaseForSelfTest();
            Require(window.Selection is { LicenseAction: "PURCHASE", LicenseKey: "" }, "setup_purchase");
        });
        Setup(Unactivated() with { LicenseState = "UNAVAILABLE", LicenseDiagnostic = "CONFIGURATION_INVALID" }, false,
            window =>
            {
                window.EnterAccessKeyForSelfTest("");
                Require(window.VisiblePageForSelfTest == "UNAVAILABLE", "setup_configuration_invalid");
            });
        Setup(Licensed() with { RecoveryRequired = true }, false, window =>
        {
            window.EnterAccessKeyForSelfTest("");
            Require(window.VisiblePageForSelfTest == "REPAIR" && window.RepairCopyContractForSelfTest,
                "setup_repair");
            window.AcceptRepairForSelfTest();
            Require(window.Selection is { RecoveryAccepted: true, LicenseAction: "NONE" }, "setup_repair_accepted");
        });
        Setup(Licensed(), true, window =>
        {
            window.EnterAccessKeyForSelfTest("");
            Require(window.VisiblePageForSelfTest == "ACTIVATION", "setup_restore_purchase");
        });
        Setup(Licensed(), false, window =>
        {
            window.EnterAccessKeyForSelfTest("");
            Require(window.VisiblePageForSelfTest == "NONE"
                && window.Selection is { WelcomeCompleted: true, RecoveryAccepted: false, LicenseAction: "NONE" },
                "setup_nothing_to_ask");
        });
    }

    private static void Setup(IntellisenseLauncherInitialState initial, bool restorePurchase,
        Action<IntellisenseProductSetupWindow> check)
    {
        var window = new IntellisenseProductSetupWindow(initial, restorePurchase);
        var closed = false;
        window.Closed += (_, _) => closed = true;
        try
        {
            check(window);
        }
        finally
        {
            if (!closed) window.Close();
        }
    }

    /// <summary>
    /// Returns once the dispatcher has drained down to ApplicationIdle, so pending loading, layout
    /// and rendering have run.
    /// </summary>
    private static void Pump()
    {
        var frame = new DispatcherFrame();
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
            new Action(() => frame.Continue = false));
        Dispatcher.PushFrame(frame);
    }

    private static void Require(bool condition, string name)
    {
        if (!condition) throw new InvalidOperationException(name);
    }
}
