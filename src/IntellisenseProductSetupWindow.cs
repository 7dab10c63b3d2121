/*
 * A WPF window that decides at first load whether the user must restore access, repair unreadable
 * settings or reinstall, and otherwise closes at once with a default choice. Each user action
 * (email sign-in, typed access key, purchase, repair) builds an IntellisenseLauncherSelection and
 * closes the window, and the caller reads Selection afterwards. Closing with Escape or
 * OnCloseClick leaves Selection unset. Email sign-in runs asynchronously with its cancellation
 * source kept in a field, so closing the window cancels it and a second click is ignored. The
 * ForSelfTest members drive the same handlers and expose visible text, the shown panel and
 * automation names for checks.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Galdeto.IntelliSense.Host;

internal partial class IntellisenseProductSetupWindow
{
    /// <summary>
    /// Shared by ShowActivation, which shows it when the launcher reports ACTIVATION_FAILED, and by
    /// ActivationFailureContractForSelfTest, which compares against it verbatim.
    /// </summary>
    private const string ActivationFailureMessage =
        "We couldn’t activate Galdeto. Check the full key, your internet connection, " +
        "and the date and time on this PC, then try again.";
    private readonly IntellisenseLauncherInitialState initial;
    private readonly bool restorePurchase;
    /// <summary>
    /// Makes InitializeState run once, whether Loaded or a self-test entry point calls it first,
    /// and makes OnAccessKeyTextChanged ignore text changes that arrive before setup.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Non-null only while a sign-in is running. It serves as the re-entrancy flag for
    /// OnSignInClick and as the handle the Closed handler cancels.
    /// </summary>
    private System.Threading.CancellationTokenSource signInCancellation;
    /// <summary>
    /// Starts from the initial state and is forced true only on the auto-close path; every
    /// selection carries its current value.
    /// </summary>
    private bool welcomeCompleted;

    internal IntellisenseLauncherSelection Selection { get; private set; }

    internal IntellisenseProductSetupWindow()
        : this(IntellisenseLauncherInitialState.Default)
    {
    }

    internal IntellisenseProductSetupWindow(
        IntellisenseLauncherInitialState initial,
        bool restorePurchase = false)
    {
        this.initial = initial;
        this.restorePurchase = restorePurchase;
        welcomeCompleted = initial.WelcomeCompleted;
        InitializeComponent();
        // Cancelling here ends an in-flight sign-in, so OnSignInClick does not set Selection after
        // the window has closed.
        Closed += (_, _) => signInCancellation?.Cancel();
        Loaded += (_, _) => InitializeState();
        // Escape closes without setting Selection, the same as dismissing the window.
        PreviewKeyDown += (_, eventArgs) =>
        {
            if (eventArgs.Key != Key.Escape)
            {
                return;
            }

            eventArgs.Handled = true;
            Close();
        };
        IntellisenseHubWindowSupport.Attach(this, 500, 400);
    }

    private void InitializeState()
    {
        if (initialized)
        {
            return;
        }

        initialized = true;
        // All panels start collapsed so that at most one is made visible by the branch below.
        ActivationPanel.Visibility = Visibility.Collapsed;
        RepairPanel.Visibility = Visibility.Collapsed;
        UnavailablePanel.Visibility = Visibility.Collapsed;

        // The license check comes first. With LicenseMode REQUIRED and an unusable license, the
        // activation or unavailable page shows even if RecoveryRequired is also true. A diagnostic
        // of CONFIGURATION_INVALID picks the unavailable page, and any other diagnostic picks
        // activation.
        if (initial.LicenseMode == "REQUIRED" && !initial.LicenseUsable)
        {
            if (initial.LicenseDiagnostic == "CONFIGURATION_INVALID")
            {
                ShowUnavailable();
            }
            else
            {
                ShowActivation();
            }
        }
        else if (initial.RecoveryRequired)
        {
            ShowRepair();
        }
        else if (restorePurchase)
        {
            ShowActivation();
        }
        else
        {
            // Nothing needs the user's attention here, so the window closes immediately with
            // license action NONE. It returns before the high-contrast refresh because the window
            // is going away.
            welcomeCompleted = true;
            Selection = CreateSelection(recoveryAccepted: false, licenseAction: "NONE", licenseKey: "");
            Close();
            return;
        }
        IntellisenseHubWindowSupport.RefreshHighContrast(this);
    }

    private void ShowActivation()
    {
        BodyText.Visibility = Visibility.Visible;
        Title = "Galdeto access";
        EyebrowText.Text = "YOUR GALDETO ACCESS";
        HeadingText.Text = "Restore your purchase";
        BodyText.Text = "Use your purchase email to restore access on this PC.";
        // Expired or canceled licenses switch to purchase wording and show ManageAccessButton.
        // Otherwise the restore wording stays, which ActivationCopyContractForSelfTest expects.
        if (initial.LicenseState is "EXPIRED" or "CANCELED")
        {
            HeadingText.Text = "Keep writing with Galdeto";
            BodyText.Text = "Buy Galdeto to continue. Your saved words will stay.";
            ManageAccessButton.Visibility = Visibility.Visible;
            SignInStatusText.Text = "Already purchased? Continue with email to refresh access on this PC.";
        }
        ActivationPanel.Visibility = Visibility.Visible;
        // Activate stays disabled until OnAccessKeyTextChanged sees a key that is not blank.
        ActivateButton.IsEnabled = false;
        if (initial.LicenseOperation == "ACTIVATION_FAILED")
        {
            ShowActivationError(ActivationFailureMessage);
        }
        if (initial.LicenseOperation == "PURCHASE_FAILED")
        {
            SignInStatusText.Text = "Couldn’t open the payment page. Check your connection and try again.";
        }
        // Focus is deferred to Input priority so it runs after the newly visible panel has been
        // laid out.
        Dispatcher.BeginInvoke(() => SignInButton.Focus(), DispatcherPriority.Input);
    }

    private async void OnSignInClick(object sender, RoutedEventArgs eventArgs)
    {
        // A sign-in is already running, so this click is ignored.
        if (signInCancellation is not null)
        {
            return;
        }
        // The local source, not the field, is checked after the await, because the inner finally
        // clears the field before control returns to any later check.
        var cancellation = new System.Threading.CancellationTokenSource();
        try
        {
            signInCancellation = cancellation;
            SignInButton.IsEnabled = false;
            SignInStatusText.Text = "Opening sign-in…";
            try
            {
                string access = await DeviceSignInClient.SignInAsync(
                    () => SignInStatusText.Text =
                        "Finish signing in in your browser. This window will continue automatically.",
                    cancellation.Token);
                // The window was closed while waiting, so no selection is made.
                if (cancellation.IsCancellationRequested)
                {
                    return;
                }
                // The returned access string goes out as the license key with ACTIVATE, like a
                // typed key, but without the ValidAccessKey check.
                Selection = CreateSelection(false, "ACTIVATE", access);
                Close();
            }
            catch (OperationCanceledException)
            {
                // A cancellation this window did not request is reported as a timeout. If the
                // window itself cancelled because it closed, nothing is written.
                if (!cancellation.IsCancellationRequested)
                {
                    SignInStatusText.Text = "Sign-in timed out. Choose Continue with email to try again.";
                }
                return;
            }
            catch
            {
                // Any other failure keeps the window open with a message, so the user can retry or
                // fall back to a typed key.
                SignInStatusText.Text =
                    "Sign-in could not finish. Check your connection and try again, or use an access key below.";
                return;
            }
            finally
            {
                // Clearing the field and re-enabling the button allows another attempt after any
                // outcome.
                signInCancellation = null;
                SignInButton.IsEnabled = true;
            }
        }
        finally
        {
            // Disposal happens after the field is cleared, so the Closed handler can no longer
            // reach this source.
            cancellation?.Dispose();
        }
    }

    private void OnManageAccessClick(object sender, RoutedEventArgs eventArgs)
    {
        Selection = CreateSelection(false, "PURCHASE", "");
        Close();
    }

    private void ShowRepair()
    {
        Title = "Repair Galdeto";
        EyebrowText.Text = "SETTINGS NEED ATTENTION";
        HeadingText.Text = "Galdeto can’t read your saved settings";
        BodyText.Text = "Galdeto will reset your settings and keep a backup. Your saved words will stay.";
        RepairPanel.Visibility = Visibility.Visible;
        Dispatcher.BeginInvoke(() => RepairButton.Focus(), DispatcherPriority.Input);
    }

    private void ShowUnavailable()
    {
        Title = "Repair Galdeto";
        EyebrowText.Text = "GALDETO NEEDS REPAIR";
        HeadingText.Text = "Reinstall Galdeto to continue";
        BodyText.Text = "This installation is missing information Galdeto needs to confirm access.";
        UnavailablePanel.Visibility = Visibility.Visible;
        Dispatcher.BeginInvoke(() => UnavailableExitButton.Focus(), DispatcherPriority.Input);
    }

    private void OnAccessKeyTextChanged(object sender, TextChangedEventArgs eventArgs)
    {
        if (!initialized)
        {
            return;
        }
        // A key of only spaces counts as empty. Any edit also hides a previously shown error.
        ActivateButton.IsEnabled = AccessKeyBox.Text.Trim().Length > 0;
        ActivationErrorCard.Visibility = Visibility.Collapsed;
        ActivationErrorText.Text = "";
    }

    private void OnActivateClick(object sender, RoutedEventArgs eventArgs)
    {
        // Only the ends are trimmed, so "abcd 1234" fails on the inner space, while "abcd-1234" (9
        // characters) passes.
        string key = AccessKeyBox.Text.Trim();
        if (!ValidAccessKey(key))
        {
            ShowActivationError("Enter the complete access key you received from Galdeto.");
            AccessKeyBox.Focus();
            return;
        }
        Selection = CreateSelection(false, "ACTIVATE", key);
        Close();
    }

    private void OnRepairClick(object sender, RoutedEventArgs eventArgs)
    {
        // This is the only path that sets recoveryAccepted to true.
        Selection = CreateSelection(recoveryAccepted: true, licenseAction: "NONE", licenseKey: "");
        Close();
    }

    private void OnGetAccessClick(object sender, RoutedEventArgs eventArgs)
    {
        // Opens the page in the browser and leaves this window open.
        IntellisenseHubWindowSupport.OpenPinnedGaldetoPage(initial.BetaUrl, "/trial");
    }

    private void OnCloseClick(object sender, RoutedEventArgs eventArgs)
    {
        Close();
    }

    private void OnTitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs eventArgs)
    {
        // DragMove needs the left button held down, so anything else is ignored. A double-click
        // toggles maximize instead of dragging.
        if (eventArgs.ButtonState != MouseButtonState.Pressed)
        {
            return;
        }
        if (eventArgs.ClickCount == 2)
        {
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }
        else
        {
            DragMove();
        }
    }

    private void ShowActivationError(string message)
    {
        // The error card sits inside the key section, so the section is expanded first. Raising
        // the live-region change lets screen readers announce the new text.
        AccessKeyExpander.IsExpanded = true;
        ActivationErrorText.Text = message;
        ActivationErrorCard.Visibility = Visibility.Visible;
        IntellisenseHubWindowSupport.RaiseLiveRegionChanged(ActivationErrorText);
    }

    private IntellisenseLauncherSelection CreateSelection(
        bool recoveryAccepted,
        string licenseAction,
        string licenseKey)
    {
        // Every setting is copied from the initial state except welcomeCompleted,
        // recoveryAccepted, licenseAction and licenseKey, which are the only values that vary
        // between calls; the other arguments are fixed constants.
        return new IntellisenseLauncherSelection(
            "LOCAL",
            welcomeCompleted,
            recoveryAccepted,
            initial.Mode,
            initial.PassiveStage,
            initial.Theme,
            initial.LocalRoleEnabled,
            false,
            initial.AutocorrectMode,
            initial.ContextualIntellisenseEnabled,
            initial.WritingAssistancePaused,
            initial.RememberShortcut,
            initial.SummonShortcut,
            false,
            licenseAction,
            licenseKey,
            "NONE");
    }

    internal static bool ValidAccessKey(string value)
    {
        int length = value.Length;
        // Keys must be 8 to 512 characters long and use only ASCII letters, digits, '-', '.', '_'
        // and '~'. For example, "key.1" fails on length (5), and "abcd_efgh" passes.
        return length is >= 8 and <= 512
            && value.All(character => char.IsAsciiLetterOrDigit(character)
                || character is '-' or '.' or '_' or '~');
    }

    /// <summary>
    /// Runs setup if Loaded has not fired yet, then goes through the real validation path so
    /// failures show the same error text.
    /// </summary>
    internal void SubmitAccessKeyForSelfTest(string key)
    {
        if (!initialized)
        {
            InitializeState();
        }
        AccessKeyBox.Text = key;
        OnActivateClick(this, new RoutedEventArgs());
    }

    internal void EnterAccessKeyForSelfTest(string key)
    {
        if (!initialized)
        {
            InitializeState();
        }
        AccessKeyBox.Text = key;
    }

    internal bool ActivateEnabledForSelfTest => ActivateButton.IsEnabled;

    internal void PurchaseForSelfTest()
    {
        OnManageAccessClick(this, new RoutedEventArgs());
    }

    internal bool PurchaseVisibleForSelfTest =>
        ManageAccessButton.Visibility == Visibility.Visible;

    internal bool IncompleteKeyGuidanceForSelfTest =>
        ActivationErrorCard.Visibility == Visibility.Visible
        && ActivationErrorText.Text == "Enter the complete access key you received from Galdeto.";

    internal void AcceptRepairForSelfTest()
    {
        if (!initialized)
        {
            InitializeState();
        }
        OnRepairClick(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Reports the first visible panel in this order. NONE means no panel is showing, as on the
    /// auto-close path.
    /// </summary>
    internal string VisiblePageForSelfTest =>
        ActivationPanel.Visibility == Visibility.Visible ? "ACTIVATION"
            : RepairPanel.Visibility == Visibility.Visible ? "REPAIR"
            : UnavailablePanel.Visibility == Visibility.Visible ? "UNAVAILABLE" : "NONE";

    internal bool ActivationCopyContractForSelfTest =>
        HeadingText.Text == "Restore your purchase"
        && BodyText.Text == "Use your purchase email to restore access on this PC."
        && string.Equals(SignInButton.Content as string, "Continue with email", StringComparison.Ordinal)
        && string.Equals(ActivateButton.Content as string, "Activate", StringComparison.Ordinal)
        && string.Equals(GetAccessButton.Content as string, "Get an access key", StringComparison.Ordinal);

    internal bool RepairCopyContractForSelfTest =>
        HeadingText.Text == "Galdeto can’t read your saved settings"
        && BodyText.Text == "Galdeto will reset your settings and keep a backup. Your saved words will stay."
        && string.Equals(RepairButton.Content as string, "Back up and reset settings", StringComparison.Ordinal)
        && string.Equals(RepairExitButton.Content as string, "Exit", StringComparison.Ordinal);

    internal bool ActivationFailureContractForSelfTest =>
        ActivationErrorCard.Visibility == Visibility.Visible
        && ActivationErrorText.Text == ActivationFailureMessage;

    internal bool SimpleLanguageContractForSelfTest
    {
        get
        {
            // Catches internal jargon in visible text by case-insensitive substring match, so
            // "Runtime" or "SCHEMA" also fail.
            var visible = new[] { HeadingText.Text, BodyText.Text, ActivationErrorText.Text };
            return !visible.Any(text =>
                text.Contains("UIA", StringComparison.OrdinalIgnoreCase)
                || text.Contains("OCR", StringComparison.OrdinalIgnoreCase)
                || text.Contains("schema", StringComparison.OrdinalIgnoreCase)
                || text.Contains("entitlement", StringComparison.OrdinalIgnoreCase)
                || text.Contains("runtime", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// The assertive live setting on ActivationErrorText works together with the live-region raise
    /// in ShowActivationError to make errors announce promptly.
    /// </summary>
    internal bool AccessibilityContractForSelfTest =>
        AutomationProperties.GetName(AccessKeyBox) == "Access key"
        && AutomationProperties.GetName(ActivateButton) == "Activate Galdeto on this PC"
        && AutomationProperties.GetName(GetAccessButton) == "Get an access key online"
        && AutomationProperties.GetName(RepairButton) == "Back up and reset settings"
        && AutomationProperties.GetName(RepairExitButton) == "Exit without changing settings"
        && AutomationProperties.GetName(UnavailableExitButton) == "Exit"
        && AutomationProperties.GetHeadingLevel(HeadingText) == AutomationHeadingLevel.Level1
        && AutomationProperties.GetLiveSetting(ActivationErrorText) == AutomationLiveSetting.Assertive;
}
