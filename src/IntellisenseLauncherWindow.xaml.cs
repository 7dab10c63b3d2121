/*
 * Runs a launcher window where the user picks launch settings, shortcuts, theme and license
 * actions, then records one IntellisenseLauncherSelection and closes so the caller can act on it.
 * An IntellisenseLauncherInitialState passed in at construction fills in the controls once the
 * window loads, and it also decides whether the welcome view or the shell view opens. Control
 * change handlers all lead into a few recompute methods. UpdateProfileFromControls maps settings
 * back to a named profile, UpdateSummaries rewrites the summary text, and ValidateShortcuts feeds
 * UpdateLaunchAvailability, which enables or disables the launch button. The initialized and
 * applyingProfile flags keep the handlers quiet during setup and while the code itself changes
 * controls.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Galdeto.IntelliSense.Host;

internal partial class IntellisenseLauncherWindow : Window
{
    /// <summary>
    /// The array order is a contract. CurrentMode reads ModeCombo's selected index straight into
    /// this array, and the preset indices in OnLaunchProfileChanged and UpdateProfileFromControls
    /// assume these positions. Reordering entries here, or combo items in markup, changes which
    /// mode each preset and each saved value maps to.
    /// </summary>
    private static readonly string[] Modes = ["ACTIVE", "BASELINE", "SHADOW", "LEGACY"];
    /// <summary>
    /// Indexed the same way as Modes, by PassiveCombo's selected index. Preset 1 depends on OFF
    /// being at index 5, and preset 2 depends on SHADOW being at index 3.
    /// </summary>
    private static readonly string[] PassiveStages = ["PROMOTION_FUZZY", "SEQUENCE", "VISIBLE", "SHADOW", "COLLECT", "OFF"];
    /// <summary>
    /// Index 0 is the fallback. CurrentTheme returns SYSTEM whenever neither the Light nor the Dark
    /// radio button is checked.
    /// </summary>
    private static readonly string[] Themes = ["SYSTEM", "LIGHT", "DARK"];
    private readonly IntellisenseLauncherInitialState initial;
    /// <summary>
    /// Stays false until InitializeState's finally block runs. Every change handler returns early
    /// while it is false, so control events raised during XAML construction or seeding do nothing.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Set to true while code writes to the profile-related controls. OnLaunchProfileChanged and
    /// both OnAdvancedOptionChanged overloads then ignore the change events those writes raise,
    /// which stops a preset from overwriting itself in a loop.
    /// </summary>
    private bool applyingProfile;
    /// <summary>
    /// Holds the last message from ValidateShortcuts, or null when both shortcuts pass.
    /// UpdateLaunchAvailability gives it priority over the recovery and license problems, and the
    /// health report reads it.
    /// </summary>
    private string? shortcutProblem;

    /// <summary>
    /// Null until one of the commit paths runs. Closing the window by any other route leaves it
    /// unset, so the caller can tell a cancel from a choice.
    /// </summary>
    internal IntellisenseLauncherSelection? Selection { get; private set; }

    internal IntellisenseLauncherWindow()
        : this(IntellisenseLauncherInitialState.Default) { }

    internal IntellisenseLauncherWindow(IntellisenseLauncherInitialState initial)
    {
        // Kept for the whole window lifetime. Focus choice, license display and launch gating all
        // read it, not just the first seeding.
        this.initial = initial;
        InitializeComponent();
        // Seeding is deferred to Loaded, so the controls are populated only once the window is
        // loading. The self-test entry points call InitializeState directly when Loaded has not
        // fired yet.
        Loaded += (_, _) => InitializeState();
        StateChanged += (_, _) => UpdateMaximizeButtonState();
        IntellisenseHubWindowSupport.Attach(this, 480, 360);
        // Called once here so the maximize button's tooltip, automation name and glyph match the
        // starting window state before any StateChanged event.
        UpdateMaximizeButtonState();
    }

    private void InitializeState()
    {
        // InitializeState can be reached from both Loaded and the self-test methods, so this guard
        // makes a second call a no-op instead of resetting the user's edits.
        if (initialized)
        {
            return;
        }

        applyingProfile = true;
        try
        {
            // IndexOf falls back to 0, so an unknown saved mode opens as ACTIVE and an unknown
            // passive stage opens as PROMOTION_FUZZY.
            ModeCombo.SelectedIndex = IndexOf(Modes, initial.Mode, 0);
            PassiveCombo.SelectedIndex = IndexOf(PassiveStages, initial.PassiveStage, 0);
            LocalRoleToggle.IsChecked = initial.LocalRoleEnabled;
            DebugToggle.IsChecked = initial.DebugEnabled;
            ContextualToggle.IsChecked = initial.ContextualIntellisenseEnabled;
            StartPausedToggle.IsChecked = initial.WritingAssistancePaused;
            // Any value other than exactly OFF checks the suggestions option.
            // CurrentAutocorrectMode later reports it as HIGH_CONFIDENCE_AUTOMATIC, so a saved
            // SUGGESTIONS_ONLY comes back out under that name.
            AutocorrectSuggestions.IsChecked = initial.AutocorrectMode != "OFF";
            AutocorrectOff.IsChecked = initial.AutocorrectMode == "OFF";
            RememberShortcutBox.Text = DisplayShortcut(initial.RememberShortcut);
            SummonShortcutBox.Text = DisplayShortcut(initial.SummonShortcut);
            // If the saved theme matches none of the three names, all three radio buttons stay
            // unchecked and CurrentTheme reports SYSTEM.
            ThemeSystem.IsChecked = initial.Theme == Themes[0];
            ThemeLight.IsChecked = initial.Theme == Themes[1];
            ThemeDark.IsChecked = initial.Theme == Themes[2];
            RecoveryConsentCard.Visibility = initial.RecoveryRequired ? Visibility.Visible : Visibility.Collapsed;
            // Consent always starts unchecked, even when recovery is required, so the user has to
            // tick it in this session before launch is enabled.
            RecoveryConsentCheckBox.IsChecked = false;
            LicenseKeyBox.Text = "";
        }
        finally
        {
            applyingProfile = false;
            initialized = true;
        }

        // The order matters. UpdateProfileFromControls must run before UpdateSummaries because the
        // summary reads LaunchProfileCombo's index. ValidateShortcuts runs last and, through
        // UpdateLaunchAvailability, sets the launch button and footer using every gate.
        UpdateAdvancedDescriptions();
        UpdateLicenseState();
        UpdateProfileFromControls();
        UpdateSummaries();
        // Runs with showMessage false, so an invalid saved shortcut still disables launch but the
        // validation card stays hidden until the user edits a shortcut.
        ValidateShortcuts(showMessage: false);
        // A required but unusable license skips the welcome view even on first run, so the user
        // lands in the shell where ShowShell opens the account page.
        if (initial.WelcomeCompleted || (initial.LicenseMode == "REQUIRED" && !initial.LicenseUsable))
        {
            ShowShell();
        }
        else
        {
            ShowWelcome();
        }
    }

    private void ShowWelcome()
    {
        WelcomeView.Visibility = Visibility.Visible;
        ShellView.Visibility = Visibility.Collapsed;
        WindowContextText.Text = "Local setup";
        // Puts keyboard focus on the continue button so the welcome view can be accepted with
        // Enter or Space right away.
        ContinueLocallyButton.Focus();
    }

    private void ShowShell()
    {
        WelcomeView.Visibility = Visibility.Collapsed;
        ShellView.Visibility = Visibility.Visible;
        WindowContextText.Text = "Launch control center";
        // True when a license is required and either it is unusable or a license operation result
        // (anything other than NONE) needs to be shown. In both cases the user is taken to the
        // account page.
        bool focusLicenseKey = initial.LicenseMode == "REQUIRED" &&
            (!initial.LicenseUsable || initial.LicenseOperation != "NONE");
        if (focusLicenseKey)
        {
            AccountNavigation.IsChecked = true;
            NavigateTo("account");
            // After a successful operation the license is usable, so focus goes to the
            // open-account button. Otherwise focus goes to the key box for a new activation.
            if (initial.LicenseUsable)
            {
                OpenAccountButton.Focus();
            }
            else
            {
                LicenseKeyBox.Focus();
            }
        }
        else
        {
            // Checking the radio button also raises OnNavigationChecked once initialized, which
            // maps to the same page. The explicit NavigateTo covers the call made before
            // initialized becomes true.
            HomeNavigation.IsChecked = true;
            NavigateTo("home");
        }

        // On this branch the license is either not required or usable, because the other cases set
        // focusLicenseKey. So focus goes to the recovery checkbox when consent is still missing,
        // and otherwise the else-if branch focuses the launch button.
        if (!focusLicenseKey && initial.RecoveryRequired &&
            RecoveryConsentCheckBox.IsChecked != true && initial.LicenseUsable)
        {
            RecoveryConsentCheckBox.Focus();
        }
        else if (!focusLicenseKey &&
            (initial.LicenseMode != "REQUIRED" || initial.LicenseUsable))
        {
            LaunchButton.Focus();
        }
    }

    private void OnContinueLocallyClick(object sender, RoutedEventArgs eventArgs) => ShowShell();

    private void OnNavigationChecked(object sender, RoutedEventArgs eventArgs)
    {
        // Radio buttons also raise this event while unchecking. The IsChecked true pattern drops
        // those, and the pattern also skips any sender that is not a RadioButton.
        if (!initialized || sender is not RadioButton { IsChecked: true } navigation)
        {
            return;
        }

        // The page is chosen by the control's Name through nameof, so renaming a navigation button
        // in markup without updating this switch sends it to home.
        string page = navigation.Name switch
        {
            nameof(WritingNavigation) => "writing",
            nameof(ShortcutsNavigation) => "shortcuts",
            nameof(AppearanceNavigation) => "appearance",
            nameof(AdvancedNavigation) => "advanced",
            nameof(AccountNavigation) => "account",
            _ => "home"
        };
        NavigateTo(page);
    }

    private void NavigateTo(string page)
    {
        // Exactly one page is visible for the six known names. Any other string collapses all six
        // pages while the title and subtitle still fall back to Home.
        HomePage.Visibility = page == "home" ? Visibility.Visible : Visibility.Collapsed;
        WritingPage.Visibility = page == "writing" ? Visibility.Visible : Visibility.Collapsed;
        ShortcutsPage.Visibility = page == "shortcuts" ? Visibility.Visible : Visibility.Collapsed;
        AppearancePage.Visibility = page == "appearance" ? Visibility.Visible : Visibility.Collapsed;
        AdvancedPage.Visibility = page == "advanced" ? Visibility.Visible : Visibility.Collapsed;
        AccountPage.Visibility = page == "account" ? Visibility.Visible : Visibility.Collapsed;
        (string title, string subtitle) = page switch
        {
            "writing" => ("Writing", "Choose local memory recall and automatic-correction behavior."),
            "shortcuts" => ("Shortcuts", "Set the two global commands you use intentionally."),
            "appearance" => ("Appearance", "Match the small suggestion surface to your workspace."),
            "advanced" => ("Advanced", "Inspect launch-time rollout and diagnostic controls."),
            "account" => ("Account", "Manage beta access without sending writing data."),
            _ => ("Home", "Review the launch profile and start your writing layer.")
        };
        PageTitle.Text = title;
        PageSubtitle.Text = subtitle;
        // Page visibility changes can bring new elements into view, so high-contrast resources are
        // refreshed after every navigation.
        IntellisenseHubWindowSupport.RefreshHighContrast(this);
    }

    private void OnLaunchProfileChanged(object sender, SelectionChangedEventArgs eventArgs)
    {
        if (!initialized || applyingProfile)
        {
            return;
        }

        int profile = LaunchProfileCombo.SelectedIndex;
        // Index 3 (Custom) and -1 (no selection) are not presets, so they leave the advanced
        // controls untouched.
        if (profile is < 0 or > 2)
        {
            return;
        }

        // Guards the four control writes below. Without it, each write would reach
        // OnAdvancedOptionChanged, which calls UpdateProfileFromControls and resets this combo
        // while it is still handling its own SelectionChanged.
        applyingProfile = true;
        try
        {
            if (profile == 0)
            {
                ModeCombo.SelectedIndex = 0;
                PassiveCombo.SelectedIndex = 0;
                LocalRoleToggle.IsChecked = true;
                DebugToggle.IsChecked = false;
            }
            else if (profile == 1)
            {
                ModeCombo.SelectedIndex = 0;
                // Preset 1 matches the Focused summary: ACTIVE mode with passive memory at index
                // 5, which is OFF.
                PassiveCombo.SelectedIndex = 5;
                LocalRoleToggle.IsChecked = true;
                DebugToggle.IsChecked = false;
            }
            else
            {
                // Preset 2 is Evaluation: SHADOW mode, passive stage index 3 (SHADOW), and the
                // debug toggle on, which the summary describes as this-launch-only private review
                // artifacts.
                ModeCombo.SelectedIndex = 2;
                PassiveCombo.SelectedIndex = 3;
                LocalRoleToggle.IsChecked = true;
                DebugToggle.IsChecked = true;
            }
        }
        finally
        {
            applyingProfile = false;
        }

        // UpdateProfileFromControls is not needed here, because each preset writes exactly the
        // control values that map back to the same index.
        UpdateAdvancedDescriptions();
        UpdateSummaries();
    }

    /// <summary>
    /// Handles the toggle controls. The overload below takes SelectionChangedEventArgs for the two
    /// combo boxes, and both do the same work.
    /// </summary>
    private void OnAdvancedOptionChanged(object sender, RoutedEventArgs eventArgs)
    {
        if (!initialized || applyingProfile)
        {
            return;
        }

        UpdateAdvancedDescriptions();
        UpdateProfileFromControls();
        UpdateSummaries();
    }

    private void OnAdvancedOptionChanged(object sender, SelectionChangedEventArgs eventArgs)
    {
        if (!initialized || applyingProfile)
        {
            return;
        }

        UpdateAdvancedDescriptions();
        UpdateProfileFromControls();
        UpdateSummaries();
    }

    /// <summary>
    /// Launch-only options such as start paused change only the summary line, not the profile, so
    /// just UpdateSummaries runs.
    /// </summary>
    private void OnLaunchOptionChanged(object sender, RoutedEventArgs eventArgs)
    {
        if (initialized)
        {
            UpdateSummaries();
        }
    }

    private void OnRecoveryConsentChanged(object sender, RoutedEventArgs eventArgs)
    {
        if (!initialized)
        {
            return;
        }

        // Consent changes only the recovery gate, so UpdateLaunchAvailability is enough. The
        // profile and shortcuts are unaffected.
        UpdateLaunchAvailability();
        IntellisenseHubWindowSupport.RefreshHighContrast(this);
    }

    private void OnWritingOptionChanged(object sender, RoutedEventArgs eventArgs)
    {
        if (initialized)
        {
            UpdateSummaries();
        }
    }

    private void OnThemeChanged(object sender, RoutedEventArgs eventArgs)
    {
        if (initialized)
        {
            UpdateSummaries();
        }
    }

    private void OnShortcutTextChanged(object sender, TextChangedEventArgs eventArgs)
    {
        if (!initialized)
        {
            return;
        }

        // Editing a shortcut shows validation messages from then on, unlike the silent check made
        // during initialization.
        ValidateShortcuts(showMessage: true);
        UpdateSummaries();
    }

    private void UpdateProfileFromControls()
    {
        // Setting LaunchProfileCombo here raises OnLaunchProfileChanged. The flag makes that
        // handler return, so matching a profile never reapplies it and overwrites the user's
        // controls.
        applyingProfile = true;
        try
        {
            // The four controls must match a preset exactly. For example, turning the debug toggle
            // on while the profile is Recommended matches none of the three, so the index becomes
            // 3, which UpdateSummaries labels Custom.
            LaunchProfileCombo.SelectedIndex = CurrentMode() == "ACTIVE" && CurrentPassiveStage() == "PROMOTION_FUZZY" &&
                LocalRoleToggle.IsChecked == true && DebugToggle.IsChecked != true
                ? 0
                : CurrentMode() == "ACTIVE" && CurrentPassiveStage() == "OFF" &&
                  LocalRoleToggle.IsChecked == true && DebugToggle.IsChecked != true
                    ? 1
                    : CurrentMode() == "SHADOW" && CurrentPassiveStage() == "SHADOW" &&
                      LocalRoleToggle.IsChecked == true && DebugToggle.IsChecked == true
                        ? 2
                        : 3;
        }
        finally
        {
            applyingProfile = false;
        }
    }

    private void UpdateAdvancedDescriptions()
    {
        // Anything other than the three listed modes, in practice LEGACY, falls to the rollback
        // description.
        ModeDescription.Text = CurrentMode() switch
        {
            "ACTIVE" => "Current contextual word ranking with exact remembered sources.",
            "BASELINE" => "Deterministic contextual ranking and guarded word completion.",
            "SHADOW" => "Evaluate passive memory candidates while keeping eligible suggestions visible.",
            _ => "Explicit rollback behavior. V1 ranking and LocalRole do not affect visible suggestions."
        };
        PassiveDescription.Text = CurrentPassiveStage() switch
        {
            "PROMOTION_FUZZY" => "Visible recall, verified continuation, guarded promotion, and bounded fuzzy retrieval.",
            "SEQUENCE" => "Visible recall plus guarded exact continuation after a verified acceptance.",
            "VISIBLE" => "Allow qualified passive source-backed chunks to appear.",
            "SHADOW" => "Evaluate passive candidates without presenting them.",
            "COLLECT" => "Retain bounded source-backed chunks without presenting them.",
            _ => "Do not retain passive source-backed sequence memory."
        };
    }

    private void UpdateSummaries()
    {
        // Any index outside 0 to 2, including 3 from UpdateProfileFromControls and -1, is reported
        // as Custom.
        string profile = LaunchProfileCombo.SelectedIndex switch
        {
            0 => "Recommended",
            1 => "Focused",
            2 => "Evaluation",
            _ => "Custom"
        };
        LaunchProfileDescription.Text = LaunchProfileCombo.SelectedIndex switch
        {
            0 => "Full current ranking and bounded local memory, with diagnostics off.",
            1 => "Current ranking with passive memory disabled for a quieter session.",
            2 => "This launch only; may retain private screen evidence and exact typed prefixes in review artifacts.",
            _ => "A hand-tuned combination from the Advanced page."
        };
        CompletionSummary.Text = ContextualToggle.IsChecked == true ? "Local recall on" : "Local recall off";
        // CurrentAutocorrectMode returns only OFF or HIGH_CONFIDENCE_AUTOMATIC, so this text is
        // either Autocorrect off or Space corrections.
        AutocorrectSummary.Text = CurrentAutocorrectMode() switch
        {
            "OFF" => "Autocorrect off",
            "SUGGESTIONS_ONLY" => "Space corrections",
            "HIGH_CONFIDENCE_AUTOMATIC" => "Space corrections",
            _ => "Spelling suggestions"
        };
        // Example: Recommended, recall on, autocorrect on and start paused checked gives
        // "Recommended · memory recall on · space corrections · starts paused".
        LaunchSummary.Text = $"{profile} · {(ContextualToggle.IsChecked == true ? "memory recall on" : "memory recall off")} · {AutocorrectSummary.Text.ToLowerInvariant()}{(StartPausedToggle.IsChecked == true ? " · starts paused" : "")}";
    }

    private bool ValidateShortcuts(bool showMessage)
    {
        // Both shortcuts are normalized first, so "shift+ctrl+space" and "Ctrl + Shift + Space"
        // both become CTRL+SHIFT+SPACE and count as the same shortcut in the duplicate check.
        string remember = NormalizeShortcut(RememberShortcutBox.Text);
        string summon = NormalizeShortcut(SummonShortcutBox.Text);
        // Validity is checked before duplication, so two identical invalid shortcuts report the
        // format message, not the duplicate message.
        string? problem = !WritingControlWindow.ValidShortcut(remember) || !WritingControlWindow.ValidShortcut(summon)
            ? "Use a letter, number, Space, or F1–F12 with at least one modifier, for example Ctrl+Shift+Space."
            : remember == summon
                ? "The Remember and Open memory recall shortcuts must be different."
                : null;
        string previousProblem = ShortcutValidationText.Text;
        // Must be stored before UpdateLaunchAvailability, which reads this field to choose the
        // footer text and launch button state.
        shortcutProblem = problem;
        ShortcutValidationText.Text = problem ?? "";
        ShortcutValidationCard.Visibility = showMessage && problem is not null ? Visibility.Visible : Visibility.Collapsed;
        UpdateLaunchAvailability();
        // The live region is raised only when the message text changes, so each keystroke that
        // keeps the same error is not announced again.
        if (showMessage && problem is not null && previousProblem != problem)
        {
            IntellisenseHubWindowSupport.RaiseLiveRegionChanged(ShortcutValidationText);
        }
        return problem is null;
    }

    private void UpdateLaunchAvailability()
    {
        bool recoveryAccepted = !initial.RecoveryRequired || RecoveryConsentCheckBox.IsChecked == true;
        bool licenseUsable = initial.LicenseMode != "REQUIRED" || initial.LicenseUsable;
        // The footer shows one problem, in priority order: shortcut problem, then missing recovery
        // consent, then unusable license. The readiness text below follows the same order.
        string? footerProblem = shortcutProblem ?? (!recoveryAccepted
            ? "Acknowledge preference recovery on Home before launching IntelliSense."
            : !licenseUsable
                ? "Activate an eligible beta license on the Account page before launching IntelliSense."
                : null);
        string previousProblem = FooterValidationText.Text;
        FooterValidationText.Text = footerProblem ?? "";
        FooterValidationText.Visibility = footerProblem is null ? Visibility.Collapsed : Visibility.Visible;
        // All three gates must pass. The launch button is the only commit path that needs the
        // license gate, because the license and erase paths build their Selection without checking
        // it.
        LaunchButton.IsEnabled = shortcutProblem is null && recoveryAccepted && licenseUsable;
        LaunchReadinessText.Text = shortcutProblem is not null ? "CHECK SETTINGS" :
            !recoveryAccepted ? "REVIEW REQUIRED" :
            !licenseUsable ? "ACTIVATION REQUIRED" : "READY TO LAUNCH";
        // Green when no problem remains. Otherwise danger when the license is unusable, even if a
        // shortcut problem is the message shown, and warning for shortcut or consent problems with
        // a usable license.
        LaunchReadinessDot.Fill = (Brush)FindResource(footerProblem is null
            ? "HubSuccessBrush"
            : licenseUsable ? "HubWarningBrush" : "HubDangerBrush");
        // Skipped during initialization and when the text is unchanged, so screen readers hear
        // about a gate only when it newly fails or its reason changes.
        if (initialized && footerProblem is not null && previousProblem != footerProblem)
        {
            IntellisenseHubWindowSupport.RaiseLiveRegionChanged(FooterValidationText);
            IntellisenseHubWindowSupport.RaiseLiveRegionChanged(LaunchReadinessText);
        }
    }

    private void OnLaunchClick(object sender, RoutedEventArgs eventArgs) => CommitSelection();

    private void CommitSelection()
    {
        // Validates again with messages shown, because a launch can follow a silent initial
        // validation.
        if (!ValidateShortcuts(showMessage: true))
        {
            ShortcutsNavigation.IsChecked = true;
            NavigateTo("shortcuts");
            (WritingControlWindow.ValidShortcut(NormalizeShortcut(RememberShortcutBox.Text))
                ? SummonShortcutBox
                : RememberShortcutBox).Focus();
            return;
        }
        // The license gate is not repeated here. Launch relies on LaunchButton already being
        // disabled by UpdateLaunchAvailability.
        if (initial.RecoveryRequired && RecoveryConsentCheckBox.IsChecked != true)
        {
            HomeNavigation.IsChecked = true;
            NavigateTo("home");
            RecoveryConsentCheckBox.Focus();
            IntellisenseHubWindowSupport.RaiseLiveRegionChanged(RecoveryConsentText);
            return;
        }

        // Compared with the license and erase paths, the fourteenth argument is true only here,
        // and the last three stay NONE, empty and NONE. Shortcuts are stored in their normalized
        // form.
        Selection = new IntellisenseLauncherSelection(
            "LOCAL",
            true,
            initial.RecoveryRequired && RecoveryConsentCheckBox.IsChecked == true,
            CurrentMode(),
            CurrentPassiveStage(),
            CurrentTheme(),
            LocalRoleToggle.IsChecked == true,
            DebugToggle.IsChecked == true,
            CurrentAutocorrectMode(),
            ContextualToggle.IsChecked == true,
            StartPausedToggle.IsChecked == true,
            NormalizeShortcut(RememberShortcutBox.Text),
            NormalizeShortcut(SummonShortcutBox.Text),
            true,
            "NONE",
            "",
            "NONE");
        // Closing hands control back to whoever opened the window, which then reads Selection.
        Close();
    }

    private void UpdateLicenseState()
    {
        bool required = initial.LicenseMode == "REQUIRED";
        // The development and required license cards are mutually exclusive, chosen only by
        // whether LicenseMode is REQUIRED.
        DevelopmentLicenseCard.Visibility = required ? Visibility.Collapsed : Visibility.Visible;
        RequiredLicenseCard.Visibility = required ? Visibility.Visible : Visibility.Collapsed;
        WorkspaceStatusText.Text = required && !initial.LicenseUsable ? "Activation required" : "Ready on this PC";
        WorkspaceStatusText.Foreground = (Brush)FindResource(required && !initial.LicenseUsable
            ? "HubDangerBrush"
            : "HubSuccessBrush");
        // The dot reuses the brush just chosen for the text, so the two always show the same
        // color.
        WorkspaceStatusDot.Fill = WorkspaceStatusText.Foreground;
        // Runs before the early return, so operation feedback appears even when a license is not
        // required.
        UpdateLicenseOperationResult();
        if (!required)
        {
            return;
        }

        (string title, string description, string badge) = initial.LicenseState switch
        {
            "TRIAL_ACTIVE" => ("Open beta access", "This installation can use the open beta.", "BETA"),
            "SUBSCRIPTION_ACTIVE" => ("Open beta access", "Free access is active while the open beta runs.", "BETA"),
            "OFFLINE_GRACE" => ("Offline grace", "Access remains available locally. Connect soon so the Hub can refresh it.", "OFFLINE"),
            "PAYMENT_GRACE" => ("Payment grace", "Access is temporarily available. Manage billing online before the grace deadline.", "ACTION NEEDED"),
            "EXPIRED" => ("Access expired", "After continuing online, paste the same saved key below to refresh access on this PC.", "EXPIRED"),
            "CANCELED" => ("Access canceled", "Manage access online, then paste an eligible key below to activate again.", "CANCELED"),
            "INVALID" => ("Local license needs repair", "The saved access proof could not be verified. Activate with an eligible key again.", "REPAIR"),
            "UNAVAILABLE" => ("License service unavailable", LicenseUnavailableDescription(), "UNAVAILABLE"),
            _ => ("Activate this installation", "Enter the beta license key issued by the Galdeto website.", "NOT ACTIVATED")
        };
        LicenseStatusTitle.Text = title;
        LicenseStatusDescription.Text = description;
        LicenseStatusBadge.Text = badge;
        // Usable licenses show the success brush. UNACTIVATED and UNAVAILABLE show warning, and
        // every other unusable state, such as EXPIRED or INVALID, shows danger.
        LicenseStatusBadge.Foreground = initial.LicenseUsable
            ? (Brush)FindResource("HubSuccessBrush")
            : initial.LicenseState is "UNACTIVATED" or "UNAVAILABLE"
                ? (Brush)FindResource("HubWarningBrush")
                : (Brush)FindResource("HubDangerBrush");
        LicenseStatusBadgeBorder.Background = initial.LicenseUsable
            ? new SolidColorBrush(Color.FromRgb(23, 58, 55))
            : new SolidColorBrush(Color.FromRgb(49, 37, 31));
        LicenseExpiryText.Text = LicenseExpirySummary();
        LicenseExpiryText.Visibility = string.IsNullOrEmpty(LicenseExpiryText.Text)
            ? Visibility.Collapsed
            : Visibility.Visible;
        // The activation form shows only while the license is unusable. The deactivate button
        // below depends on the state name instead, so CANCELED can show both.
        ActivationForm.Visibility = initial.LicenseUsable ? Visibility.Collapsed : Visibility.Visible;
        DeactivateLicenseButton.Visibility = initial.LicenseState is "TRIAL_ACTIVE" or "SUBSCRIPTION_ACTIVE" or "OFFLINE_GRACE" or "PAYMENT_GRACE" or "CANCELED"
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void UpdateLicenseOperationResult()
    {
        (string message, bool success) = initial.LicenseOperation switch
        {
            "ACTIVATION_SUCCEEDED" => ("License activation completed on this PC.", true),
            "ACTIVATION_FAILED" => ("Activation was not completed. Check the full key, connection, device limit, and Windows clock, then try again.", false),
            "DEACTIVATION_SUCCEEDED" => ("This PC was deactivated successfully.", true),
            "DEACTIVATION_FAILED" => ("Deactivation was not completed. Check the connection and try again.", false),
            _ => ("", true)
        };
        // An unrecognized operation, including NONE, gives an empty message, which collapses the
        // card below.
        LicenseOperationResultText.Text = message;
        LicenseOperationResultCard.Visibility = string.IsNullOrEmpty(message)
            ? Visibility.Collapsed
            : Visibility.Visible;
        LicenseOperationResultCard.Background = new SolidColorBrush(success
            ? Color.FromRgb(18, 42, 53)
            : Color.FromRgb(38, 24, 35));
        LicenseOperationResultCard.BorderBrush = new SolidColorBrush(success
            ? Color.FromRgb(49, 88, 79)
            : Color.FromRgb(104, 64, 82));
        LicenseOperationResultText.Foreground = (Brush)FindResource(success
            ? "HubSuccessBrush"
            : "HubDangerBrush");
    }

    /// <summary>
    /// Only the CONFIGURATION_INVALID diagnostic gets the reinstall-specific wording. Every other
    /// diagnostic gets the generic retry text.
    /// </summary>
    private string LicenseUnavailableDescription() =>
        initial.LicenseDiagnostic == "CONFIGURATION_INVALID"
            ? "This packaged build is missing its pinned license configuration. Reinstall the current signed beta build."
            : "The local license state is unavailable. Retry activation or reinstall if the problem continues.";

    private string LicenseExpirySummary()
    {
        // Grace states report when the grace period ends. Every other state reports when the
        // entitlement ends. Both values are Unix seconds.
        long timestamp = initial.LicenseState is "OFFLINE_GRACE" or "PAYMENT_GRACE"
            ? initial.LicenseGraceEndsAt
            : initial.LicenseEntitlementEndsAt;
        // A subscription whose end is at or past this fixed threshold shows no expiry line at all.
        if (initial.LicenseState == "SUBSCRIPTION_ACTIVE" && timestamp >= 4_102_444_800L)
        {
            return "";
        }

        // Zero or a negative value means there is no date to show, so the expiry line collapses.
        if (timestamp <= 0)
        {
            return "";
        }

        try
        {
            string label = initial.LicenseState is "OFFLINE_GRACE" or "PAYMENT_GRACE"
                ? "Grace available until"
                : "Access available until";
            // Example: with state OFFLINE_GRACE, the text reads "Grace available until" plus the
            // local date and time in the current culture's short "g" format, followed by a period.
            return $"{label} {DateTimeOffset.FromUnixTimeSeconds(timestamp).LocalDateTime.ToString("g", CultureInfo.CurrentCulture)}.";
        }
        catch (ArgumentOutOfRangeException)
        {
            return "";
        }
    }

    private void OnLicenseKeyTextChanged(object sender, TextChangedEventArgs eventArgs)
    {
        if (!initialized)
        {
            return;
        }

        // Any edit clears an earlier format error, so the card never describes text the user has
        // already changed.
        LicenseValidationText.Text = "";
        LicenseValidationCard.Visibility = Visibility.Collapsed;
    }

    private void OnActivateLicenseClick(object sender, RoutedEventArgs eventArgs)
    {
        string key = LicenseKeyBox.Text.Trim();
        // The trimmed key must be 8 to 512 characters long and use only ASCII letters, digits, and
        // - . _ ~. For example, "abcd 1234" fails on the space and "abc-12" fails on length.
        if (key.Length is < 8 or > 512 || key.Any(character =>
            character != '-' && character != '.' && character != '_' &&
            character != '~' &&
            !char.IsAsciiLetterOrDigit(character)))
        {
            LicenseValidationText.Text = "Enter the complete beta key from the Galdeto website.";
            LicenseValidationCard.Visibility = Visibility.Visible;
            IntellisenseHubWindowSupport.RaiseLiveRegionChanged(LicenseValidationText);
            LicenseKeyBox.Focus();
            return;
        }

        // The key is recorded in Selection and the window closes. Activation itself happens after
        // the window closes, and its outcome comes back through LicenseOperation on the next
        // launch of this window.
        CommitLicenseAction("ACTIVATE", key);
    }

    private void OnDeactivateLicenseClick(object sender, RoutedEventArgs eventArgs)
    {
        // No is the default button, so pressing Enter at the prompt keeps the license.
        if (MessageBox.Show(this,
                "Deactivate this PC? IntelliSense will stop launching here until you activate with an eligible key again.",
                "Deactivate Galdeto IntelliSense",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) == MessageBoxResult.Yes)
        {
            CommitLicenseAction("DEACTIVATE", "");
        }
    }

    private void CommitLicenseAction(string action, string key)
    {
        // Captures all current settings together with the action, so choices made on other pages
        // carry through the license round-trip.
        Selection = new IntellisenseLauncherSelection(
            "LOCAL",
            true,
            initial.RecoveryRequired && RecoveryConsentCheckBox.IsChecked == true,
            CurrentMode(),
            CurrentPassiveStage(),
            CurrentTheme(),
            LocalRoleToggle.IsChecked == true,
            DebugToggle.IsChecked == true,
            CurrentAutocorrectMode(),
            ContextualToggle.IsChecked == true,
            StartPausedToggle.IsChecked == true,
            NormalizeShortcut(RememberShortcutBox.Text),
            NormalizeShortcut(SummonShortcutBox.Text),
            false,
            action,
            key,
            "NONE");
        Close();
    }

    private void OnOpenBetaClick(object sender, RoutedEventArgs eventArgs) =>
        IntellisenseHubWindowSupport.OpenPinnedGaldetoPage(initial.BetaUrl, "/beta");

    private void OnOpenAccountClick(object sender, RoutedEventArgs eventArgs) =>
        IntellisenseHubWindowSupport.OpenPinnedGaldetoPage(initial.AccountUrl, "/account");

    /// <summary>
    /// Passes null where the other two pages pass a URL from the initial state.
    /// </summary>
    private void OnOpenUpdatesClick(object sender, RoutedEventArgs eventArgs) =>
        IntellisenseHubWindowSupport.OpenPinnedGaldetoPage(null, "/releases");

    private void OnOpenThirdPartyNoticesClick(object sender, RoutedEventArgs eventArgs)
    {
        // A true result means the notices opened and nothing else happens. Otherwise an error box
        // is shown.
        if (ContentFreeHealthReport.OpenBundledThirdPartyNotices())
        {
            return;
        }

        MessageBox.Show(this,
            "The bundled third-party notices are unavailable. Reinstall the current signed IntelliSense build.",
            "Third-party notices",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }

    private void OnSaveHealthReportClick(object sender, RoutedEventArgs eventArgs)
    {
        // Combines the stored validation result with a check of the raw, unnormalized box text.
        bool shortcutsValid = shortcutProblem is null &&
            WritingControlWindow.ValidShortcut(RememberShortcutBox.Text) &&
            WritingControlWindow.ValidShortcut(SummonShortcutBox.Text);
        // Built only from license metadata, recovery and launch flags and the start-paused
        // setting. No shortcut text, license key or writing data is passed in.
        var snapshot = ContentFreeHealthReport.Create(
            "HUB",
            ContentFreeHealthReport.CurrentAppVersion(),
            initial.LicenseMode,
            initial.LicenseState,
            initial.LicenseUsable,
            initial.LicenseEntitlementEndsAt,
            initial.LicenseGraceEndsAt,
            initial.LicenseDiagnostic,
            initial.RecoveryRequired,
            shortcutsValid,
            LaunchButton.IsEnabled,
            false,
            false,
            StartPausedToggle.IsChecked == true,
            false,
            false,
            false);
        ContentFreeHealthSaveResult result = ContentFreeHealthReport.PromptAndSave(this, snapshot);
        // Only Saved and Failed produce a message, so any other result from PromptAndSave closes
        // quietly.
        if (result == ContentFreeHealthSaveResult.Saved)
        {
            MessageBox.Show(this,
                "Content-free health summary saved. Nothing was uploaded.",
                "Health summary saved",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        else if (result == ContentFreeHealthSaveResult.Failed)
        {
            MessageBox.Show(this,
                "The content-free health summary could not be saved. Nothing was uploaded.",
                "Save health summary",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void OnEraseLocalDataClick(object sender, RoutedEventArgs eventArgs)
    {
        string target;
        try
        {
            // LOCALAPPDATA takes priority, and the known-folder path is used only when the
            // variable is unset. GetFullPath resolves the combined path so the prompt shows an
            // absolute folder.
            target = Path.GetFullPath(Path.Combine(
                Environment.GetEnvironmentVariable("LOCALAPPDATA")
                    ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Galdeto",
                "IntelliSense"));
        }
        catch
        {
            MessageBox.Show(this,
                "The exact local-data folder could not be identified. Nothing was erased.",
                "Erase local data",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        // Two separate confirmations, each defaulting to No, must both be answered Yes.
        if (MessageBox.Show(this,
                $"Erase every IntelliSense file under this exact folder?\n\n{target}\n\nThis removes the local license proof, settings, recovery files, and remembered writing data. It does not deactivate the remote device slot. Deactivate first when possible. This cannot be undone.",
                "Erase all local IntelliSense data",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        if (MessageBox.Show(this,
                "Final confirmation: permanently erase all local IntelliSense data from this Windows profile?",
                "Confirm permanent erasure",
                MessageBoxButton.YesNo,
                MessageBoxImage.Error,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // No files are deleted here. The erase request is recorded as ERASE_ALL in Selection and
        // the window closes. Recovery consent is forced to false on this path.
        Selection = new IntellisenseLauncherSelection(
            "LOCAL",
            true,
            false,
            CurrentMode(),
            CurrentPassiveStage(),
            CurrentTheme(),
            LocalRoleToggle.IsChecked == true,
            DebugToggle.IsChecked == true,
            CurrentAutocorrectMode(),
            ContextualToggle.IsChecked == true,
            StartPausedToggle.IsChecked == true,
            NormalizeShortcut(RememberShortcutBox.Text),
            NormalizeShortcut(SummonShortcutBox.Text),
            false,
            "NONE",
            "",
            "ERASE_ALL");
        Close();
    }

    internal void CommitDefaultSelectionForSelfTest()
    {
        if (!initialized)
        {
            // Covers tests that run before Loaded fires, so the controls are seeded before the
            // commit reads them.
            InitializeState();
        }
        ShowShell();
        CommitSelection();
    }

    internal void AcceptRecoveryAndCommitForSelfTest()
    {
        if (!initialized)
        {
            InitializeState();
        }
        ShowShell();
        // Sets consent in code, which would otherwise need a user click, before CommitSelection
        // checks the recovery gate.
        RecoveryConsentCheckBox.IsChecked = true;
        CommitSelection();
    }

    internal void SubmitLicenseKeyForSelfTest(string key)
    {
        if (!initialized)
        {
            InitializeState();
        }
        ShowShell();
        AccountNavigation.IsChecked = true;
        NavigateTo("account");
        LicenseKeyBox.Text = key;
        // Runs the same key check as the button. A malformed key shows the validation card and
        // leaves Selection unset.
        OnActivateLicenseClick(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Skips the confirmation dialog that OnDeactivateLicenseClick shows.
    /// </summary>
    internal void CommitDeactivationForSelfTest() => CommitLicenseAction("DEACTIVATE", "");

    internal void CommitEraseLocalDataForSelfTest()
    {
        // Records the same Selection as the confirmed erase path, but without resolving the folder
        // or showing either confirmation.
        Selection = new IntellisenseLauncherSelection(
            "LOCAL",
            true,
            false,
            CurrentMode(),
            CurrentPassiveStage(),
            CurrentTheme(),
            LocalRoleToggle.IsChecked == true,
            DebugToggle.IsChecked == true,
            CurrentAutocorrectMode(),
            ContextualToggle.IsChecked == true,
            StartPausedToggle.IsChecked == true,
            NormalizeShortcut(RememberShortcutBox.Text),
            NormalizeShortcut(SummonShortcutBox.Text),
            false,
            "NONE",
            "",
            "ERASE_ALL");
        Close();
    }

    /// <summary>
    /// Holds only while recovery is required, the card is visible, consent is unchecked and launch
    /// is disabled. In any other state it is false.
    /// </summary>
    internal bool RecoveryGateContractForSelfTest =>
        initial.RecoveryRequired && RecoveryConsentCard.Visibility == Visibility.Visible &&
        RecoveryConsentCheckBox.IsChecked != true && !LaunchButton.IsEnabled;

    /// <summary>
    /// Also requires the account page to be showing with its navigation checked, which ShowShell
    /// sets when the license is required and unusable.
    /// </summary>
    internal bool LicenseGateContractForSelfTest =>
        initial.LicenseMode == "REQUIRED" && !initial.LicenseUsable &&
        !LaunchButton.IsEnabled &&
        RequiredLicenseCard.Visibility == Visibility.Visible &&
        DevelopmentLicenseCard.Visibility == Visibility.Collapsed &&
        ActivationForm.Visibility == Visibility.Visible &&
        AccountPage.Visibility == Visibility.Visible &&
        AccountNavigation.IsChecked == true &&
        LaunchReadinessText.Text == "ACTIVATION REQUIRED" &&
        WorkspaceStatusText.Text == "Activation required";

    internal bool LicenseActiveContractForSelfTest =>
        initial.LicenseMode == "REQUIRED" && initial.LicenseUsable &&
        LaunchButton.IsEnabled &&
        RequiredLicenseCard.Visibility == Visibility.Visible &&
        ActivationForm.Visibility == Visibility.Collapsed &&
        DeactivateLicenseButton.Visibility == Visibility.Visible &&
        LicenseStatusBadge.Text == "BETA" &&
        LicenseExpiryText.Visibility == Visibility.Visible &&
        LaunchReadinessText.Text == "READY TO LAUNCH" &&
        WorkspaceStatusText.Text == "Ready on this PC";

    /// <summary>
    /// False unless the last license operation failed, which makes the card visible with non-blank
    /// text.
    /// </summary>
    internal bool LicenseOperationFeedbackContractForSelfTest =>
        initial.LicenseOperation.EndsWith("_FAILED", StringComparison.Ordinal) &&
        LicenseOperationResultCard.Visibility == Visibility.Visible &&
        !string.IsNullOrWhiteSpace(LicenseOperationResultText.Text);

    internal bool AccessibilityContractForSelfTest =>
        AutomationProperties.GetName(LaunchProfileCombo) == "Launch profile" &&
        AutomationProperties.GetName(StartPausedToggle) == "Start paused" &&
        AutomationProperties.GetName(LocalRoleToggle) == "LocalRole reranking" &&
        AutomationProperties.GetName(DebugToggle) ==
            "Private review artifacts for this launch only" &&
        AutomationProperties.GetName(ModeCombo) == "Ranking mode" &&
        AutomationProperties.GetName(PassiveCombo) == "Passive memory stage" &&
        AutomationProperties.GetName(LicenseKeyBox) == "Beta license key" &&
        AutomationProperties.GetName(ActivateLicenseButton) == "Activate beta license on this PC" &&
        AutomationProperties.GetName(OpenBetaButton) == "Open Galdeto beta website" &&
        AutomationProperties.GetName(OpenAccountButton) == "Manage beta access online" &&
        AutomationProperties.GetName(OpenUpdatesButton) == "Open Galdeto updates page" &&
        AutomationProperties.GetName(OpenThirdPartyNoticesButton) == "Open bundled third-party notices" &&
        AutomationProperties.GetName(SaveHealthReportButton) == "Save content-free health summary" &&
        AutomationProperties.GetName(WelcomeManageAccessButton) == "Manage beta access online" &&
        AutomationProperties.GetName(DeactivateLicenseButton) == "Deactivate beta license on this PC" &&
        AutomationProperties.GetName(EraseLocalDataButton) == "Erase all local IntelliSense data" &&
        AutomationProperties.GetLiveSetting(RecoveryConsentText) == AutomationLiveSetting.Assertive &&
        AutomationProperties.GetLiveSetting(ShortcutValidationText) == AutomationLiveSetting.Assertive &&
        AutomationProperties.GetLiveSetting(LicenseValidationText) == AutomationLiveSetting.Assertive &&
        AutomationProperties.GetLiveSetting(LicenseOperationResultText) == AutomationLiveSetting.Assertive &&
        AutomationProperties.GetLiveSetting(LaunchReadinessText) == AutomationLiveSetting.Polite &&
        AutomationProperties.GetLiveSetting(FooterValidationText) == AutomationLiveSetting.Polite;

    internal bool CompactViewportContractForSelfTest()
    {
        // Removes size limits and forces a small 620 by 420 normal window. This changes the live
        // window, which stays in this state afterwards.
        WindowState = WindowState.Normal;
        MaxWidth = double.PositiveInfinity;
        MaxHeight = double.PositiveInfinity;
        MinWidth = 0;
        MinHeight = 0;
        Width = 620;
        Height = 420;
        WelcomeView.Visibility = Visibility.Visible;
        ShellView.Visibility = Visibility.Collapsed;
        UpdateLayout();
        // The welcome view must scroll both horizontally and vertically at this size.
        bool welcomeDualAxis = WelcomeView.ScrollableWidth > 0 &&
            WelcomeView.ScrollableHeight > 0;
        ShowShell();
        UpdateLayout();
        // The inner home page is scrolled to its end and the outer shell to its top, so a wheel
        // event on the inner page can only be handled by passing it to the outer view.
        HomePage.ScrollToEnd();
        ShellView.ScrollToHome();
        UpdateLayout();
        // Forwards a wheel delta of -120 from HomePage to ShellView and records whether forwarding
        // happened.
        bool nestedWheelForwarded = IntellisenseHubWindowSupport.ForwardNestedWheel(
            HomePage, ShellView, -120);
        return welcomeDualAxis &&
            ShellView.ScrollableWidth > 0 && ShellView.ScrollableHeight > 0 &&
            nestedWheelForwarded;
    }

    internal bool MaximizeAutomationContractForSelfTest()
    {
        // Forces both labels without changing WindowState, and leaves the button labeled Maximize
        // afterwards whatever the real state is.
        UpdateMaximizeButtonState(maximized: true);
        bool restoreExposed = AutomationProperties.GetName(MaximizeButton) == "Restore" &&
            Equals(MaximizeButton.ToolTip, "Restore");
        UpdateMaximizeButtonState(maximized: false);
        return restoreExposed &&
            AutomationProperties.GetName(MaximizeButton) == "Maximize" &&
            Equals(MaximizeButton.ToolTip, "Maximize");
    }

    /// <summary>
    /// Clamping turns an index of -1 (no selection) into 0 (ACTIVE), and any index past the end
    /// into the last mode.
    /// </summary>
    private string CurrentMode() => Modes[Math.Clamp(ModeCombo.SelectedIndex, 0, Modes.Length - 1)];
    private string CurrentPassiveStage() => PassiveStages[Math.Clamp(PassiveCombo.SelectedIndex, 0, PassiveStages.Length - 1)];
    /// <summary>
    /// Light takes precedence over Dark if both are somehow checked, and SYSTEM is returned when
    /// neither is.
    /// </summary>
    private string CurrentTheme() => ThemeLight.IsChecked == true ? Themes[1] : ThemeDark.IsChecked == true ? Themes[2] : Themes[0];
    /// <summary>
    /// Any state other than Off being checked, including neither option checked, reports
    /// HIGH_CONFIDENCE_AUTOMATIC.
    /// </summary>
    private string CurrentAutocorrectMode() => AutocorrectOff.IsChecked == true ? "OFF" : "HIGH_CONFIDENCE_AUTOMATIC";

    private static int IndexOf(string[] values, string value, int fallback)
    {
        int index = Array.IndexOf(values, value);
        // Array.IndexOf is case-sensitive, so "active" misses "ACTIVE" and returns the fallback.
        return index >= 0 ? index : fallback;
    }

    private static string NormalizeShortcut(string value)
    {
        // Uppercases, splits on '+', trims each part, drops empty parts and maps the aliases
        // CONTROL to CTRL and WINDOWS to WIN. For example, "shift + Control + k" becomes SHIFT,
        // CTRL, K.
        string[] parts = value.Trim().ToUpperInvariant().Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(part => part switch
        {
            "CONTROL" => "CTRL",
            "WINDOWS" => "WIN",
            _ => part
        }).ToArray();
        // Every part but the last is treated as a modifier and sorted ordinally, and the last part
        // is kept as the key. SHIFT, CTRL, K gives "CTRL+SHIFT+K". With fewer than two parts the
        // value is returned as is, so "" stays "" and "F5" stays "F5".
        return parts.Length < 2 ? string.Join('+', parts) : string.Join('+', parts[..^1].Order(StringComparer.Ordinal).Append(parts[^1]));
    }

    /// <summary>
    /// Normalizes, then capitalizes only the first letter of each part. For example,
    /// "control+shift+space" displays as "Ctrl+Shift+Space", while "F12" stays "F12".
    /// </summary>
    private static string DisplayShortcut(string value) =>
        string.Join('+', NormalizeShortcut(value).Split('+', StringSplitOptions.RemoveEmptyEntries).Select(part =>
            part.Length <= 3 ? part[..1] + part[1..].ToLowerInvariant() : part[..1] + part[1..].ToLowerInvariant()));

    private void OnTitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs eventArgs)
    {
        // A double click toggles maximize. Returning early matters because calling DragMove after
        // the window state changes is not wanted.
        if (eventArgs.ClickCount == 2)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            return;
        }
        // DragMove needs the left mouse button held down, which is guaranteed because this handler
        // runs on left-button-down.
        DragMove();
    }

    private void UpdateMaximizeButtonState(bool? maximized = null)
    {
        // An explicit argument overrides the real window state. Only the maximize self-test passes
        // one, while StateChanged and the constructor pass nothing.
        bool isMaximized = maximized ?? WindowState == WindowState.Maximized;
        string tooltip = isMaximized ? "Restore" : "Maximize";
        MaximizeButton.ToolTip = tooltip;
        // The tooltip and the automation name are set from the same string, so screen readers
        // announce exactly what the tooltip shows.
        AutomationProperties.SetName(MaximizeButton, tooltip);
        // The maximized state draws one outline glyph and the normal state draws another, each
        // parsed from its path-markup string on every call.
        MaximizeGlyph.Data = Geometry.Parse(isMaximized
            ? "M 3 1 H 10 V 8 H 8 M 1 3 H 8 V 10 H 1 Z"
            : "M 1 1 H 10 V 10 H 1 Z");
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs eventArgs) => WindowState = WindowState.Minimized;
    private void OnMaximizeClick(object sender, RoutedEventArgs eventArgs) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void OnCloseClick(object sender, RoutedEventArgs eventArgs) => Close();
}
