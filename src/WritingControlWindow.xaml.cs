/*
 * Mirrors state that the parent process pushes in through the Apply methods and turns user actions
 * into named commands, handed to the emit delegate with a payload that is either null or an
 * anonymous object. The Apply methods write controls and fields directly. The click handlers read
 * those controls and call emit, and the parent answers with a later Apply call. Closing is turned
 * into hiding until AllowClose, so one instance keeps its state for the whole run. Start at
 * sign-in is the only setting read and written locally, through StartupRegistration. Two self-test
 * properties walk the logical tree to check automation names and wording.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Galdeto.IntelliSense.Host;

/// <summary>
/// The control centre the tray opens. It only shows what the parent reports and sends every user
/// action out through emit as a control command; settings carry the field names of the parent's
/// control_surface_state, and only the fields the action changed. The licence is shown, never
/// changed or passed on.
/// </summary>
internal partial class WritingControlWindow : Window
{
    /// <summary>
    /// Whole words that belong to the program's inner workings, and upper-case codes such as
    /// RAM_ONLY; neither may appear in the window's own text.
    /// </summary>
    private static readonly Regex TechnicalWording = new(
        @"\b(IntelliSense|provider|persistence|host|RAM|UIA|MSAA|JSON|hotkey|telemetry|companion|onboarding|contextual|autocorrect)\b|\b[A-Z]+_[A-Z_]+\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Takes a command name and its payload. Every user action that leaves the window goes through
    /// this delegate; the window never applies its own changes to the parent's state.
    /// </summary>
    private readonly Action<string, object?> emit;
    /// <summary>
    /// Fixed at construction. It decides whether the floating button card is shown and feeds
    /// CompanionControlsAvailableForSelfTest.
    /// </summary>
    private readonly bool companionControlsAvailable;
    /// <summary>
    /// Built once; each check box binds to one of these objects. Their Enabled values are the
    /// window's only record of which kinds are on, and every save payload is rebuilt from them.
    /// </summary>
    private readonly MemoryTypeChoice[] memoryTypes = MemoryTypeChoice.All();
    /// <summary>
    /// Read once, when the field initializers run before the constructor body. Null hides the
    /// start-at-sign-in card and turns ReadStartAtSignIn and OnStartAtSignInClick into no-ops.
    /// </summary>
    private readonly string? startupCommand = StartupRegistration.InstalledCommand();
    /// <summary>
    /// Stays false until InitializeComponent has returned, which lets OnNavigationChecked ignore
    /// events raised while the XAML loads.
    /// </summary>
    private readonly bool initialized;
    private bool allowClose;
    /// <summary>
    /// The last mode known, whether it came from the parent or from a click. OnSpellingClick
    /// compares against it so that re-selecting the current choice sends nothing.
    /// </summary>
    private string autocorrectMode;
    /// <summary>
    /// Starts null, which UpdateStatus treats like any unknown value and shows as starting. The
    /// three status fields are kept so that one changed status can be combined with the other two.
    /// </summary>
    private string? hostStatus;
    private string providerStatus;
    private string persistenceStatus;
    /// <summary>
    /// A local copy, so a removed app disappears at once. Each ApplyDesktopState replaces it as a
    /// whole.
    /// </summary>
    private string[] excludedApps = [];

    /// <summary>
    /// Id is sent back in the restore command; Text is the only part shown.
    /// </summary>
    internal sealed record HiddenSuggestionItem(string Id, string Text);

    /// <summary>
    /// Written only by ApplyState. UpdateStatus reads it first, before any other status.
    /// </summary>
    internal bool Paused { get; private set; }

    internal WritingControlWindow(
        TrayControlInitialState initial,
        Action<string, object?> emit,
        bool visibleOnStartup,
        bool companionControlsAvailable)
    {
        this.emit = emit;
        this.companionControlsAvailable = companionControlsAvailable;
        autocorrectMode = initial.AutocorrectMode;
        providerStatus = initial.ProviderStatus;
        persistenceStatus = initial.PersistenceStatus;
        // Creates the named controls. Every statement after it touches them, so it must come
        // before them.
        InitializeComponent();
        // Set only after InitializeComponent, so Checked events raised during XAML loading are
        // dropped.
        initialized = true;
        IntellisenseHubWindowSupport.Attach(this, 480, 400);
        // One check box per kind, in the order of memoryTypes.
        foreach (MemoryTypeChoice choice in memoryTypes)
        {
            SuggestionTypesPanel.Children.Add(MemoryTypeBox(choice));
        }
        FloatingButtonCard.Visibility = companionControlsAvailable ? Visibility.Visible : Visibility.Collapsed;
        // The card stays collapsed when no install command was found, so the toggle can never act
        // without a command.
        StartAtSignInCard.Visibility = startupCommand is null ? Visibility.Collapsed : Visibility.Visible;
        ReadStartAtSignIn();
        // Read again each time the window appears, since the same setting can be changed in Windows.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                ReadStartAtSignIn();
            }
        };
        VersionText.Text = $"Version {initial.AppVersion}";
        // Placeholder until the first ApplyDesktopState arrives with the real update status and
        // button visibility.
        UpdateStatusText.Text = "Update settings are loading…";
        // Fills only the first six parameters. The status parameters stay null, so the fields set
        // above are kept, and UpdateStatus runs with hostStatus still null and shows the starting
        // line.
        ApplyState(
            initial.Paused,
            initial.AutocorrectMode,
            initial.ContextualIntellisenseEnabled,
            initial.RememberShortcut,
            initial.SummonShortcut,
            initial.OnboardingCompleted);
        // A build that needs no licence has no access to show; the parent may still report one.
        if (initial.LicenseMode == "REQUIRED")
        {
            ApplyAccessState(initial.LicenseState, initial.LicenseEntitlementEndsAt, initial.LicenseGraceEndsAt);
        }
        if (visibleOnStartup)
        {
            // Shown last, so the window first appears with every initial value already applied.
            Show();
        }
    }

    /// <summary>
    /// After this, Close really closes the window; before it, closing only hides it.
    /// </summary>
    internal void AllowClose() => allowClose = true;

    /// <summary>
    /// Cancelling and hiding keeps the same window and its state alive for the tray to show again.
    /// The title bar's close button reaches this path through OnCloseClick.
    /// </summary>
    protected override void OnClosing(CancelEventArgs eventArgs)
    {
        if (!allowClose)
        {
            eventArgs.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(eventArgs);
    }

    /// <summary>
    /// A null value leaves that part as it is. Nothing here is sent back through emit.
    /// </summary>
    internal void ApplyState(
        bool? Paused = null,
        string? AutocorrectMode = null,
        bool? ContextualIntellisenseEnabled = null,
        string? RememberShortcut = null,
        string? SummonShortcut = null,
        bool? OnboardingCompleted = null,
        string? ProviderStatus = null,
        string? PersistenceStatus = null,
        string? HostStatus = null,
        string? SaveMessage = null,
        bool? CompanionVisible = null)
    {
        if (Paused is { } paused)
        {
            this.Paused = paused;
            // The toggle means writing help is on, so it holds the inverse of paused.
            WritingHelpToggle.IsChecked = !paused;
        }
        if (AutocorrectMode is not null)
        {
            autocorrectMode = AutocorrectMode;
            // A mode that matches none of the three clears every choice, yet it is still stored. A
            // click on any choice then differs from it and is sent.
            SpellingAutomatic.IsChecked = AutocorrectMode == "HIGH_CONFIDENCE_AUTOMATIC";
            SpellingSuggest.IsChecked = AutocorrectMode == "SUGGESTIONS_ONLY";
            SpellingOff.IsChecked = AutocorrectMode == "OFF";
        }
        if (ContextualIntellisenseEnabled is { } contextual)
        {
            EarlierWordsToggle.IsChecked = contextual;
        }
        if (RememberShortcut is not null)
        {
            RememberShortcutText.Text = $"Remember text: {HotkeyChord.Parse(RememberShortcut).DisplayLabel}";
        }
        if (SummonShortcut is not null)
        {
            SummonShortcutText.Text = $"Show saved words: {HotkeyChord.Parse(SummonShortcut).DisplayLabel}";
        }
        if (OnboardingCompleted is { } onboardingCompleted)
        {
            GettingStartedCard.Visibility = onboardingCompleted ? Visibility.Collapsed : Visibility.Visible;
        }
        // Null keeps the earlier value, so a status can be updated but never cleared back to
        // unknown.
        providerStatus = ProviderStatus ?? providerStatus;
        persistenceStatus = PersistenceStatus ?? persistenceStatus;
        hostStatus = HostStatus ?? hostStatus;
        if (SaveMessage is not null)
        {
            // Once shown, the save message stays visible. Later calls only replace its text and
            // announce it again, even when the text is the same.
            SaveMessageText.Text = SaveMessage;
            SaveMessageText.Visibility = Visibility.Visible;
            IntellisenseHubWindowSupport.RaiseLiveRegionChanged(SaveMessageText);
        }
        if (CompanionVisible is { } companionVisible)
        {
            FloatingButtonToggle.IsChecked = companionVisible;
        }
        // Runs on every call, even when only unrelated parts changed. It announces only when the
        // resulting text differs.
        UpdateStatus();
    }

    /// <summary>
    /// Replaces the list. The error line shows while error is set; the empty note only when there
    /// are no items and no error.
    /// </summary>
    internal void ApplyHiddenSuggestions(HiddenSuggestionItem[] items, bool error)
    {
        // Clearing drops the old rows with their buttons. A restore button disabled on click is
        // therefore gone once the next list replaces this one.
        HiddenSuggestionsPanel.Children.Clear();
        foreach (HiddenSuggestionItem item in items)
        {
            HiddenSuggestionsPanel.Children.Add(ActionRow(item.Text, "Restore", $"Restore the suggestion {item.Text}", (sender, _) =>
            {
                // One restore per item; the parent's next list drops it.
                ((Button)sender).IsEnabled = false;
                // Only the Id is sent; the parent decides and reports the new list.
                emit("restore_suggestion", new { id = item.Id });
            }));
        }
        // For example, three items give the header "Hidden suggestions (3)", and no items give the
        // bare header.
        HiddenSuggestionsExpander.Header = items.Length == 0 ? "Hidden suggestions" : $"Hidden suggestions ({items.Length})";
        // When error is set the list is treated as unknown rather than empty. In that case only
        // the error line shows.
        HiddenSuggestionsEmptyText.Visibility = items.Length == 0 && !error ? Visibility.Visible : Visibility.Collapsed;
        ShowError(HiddenSuggestionsErrorText, error);
    }

    /// <summary>
    /// Every kind not named in disabled is on; names that match no kind are ignored.
    /// </summary>
    internal void ApplyMemoryTypes(string[] disabled, bool error)
    {
        foreach (MemoryTypeChoice choice in memoryTypes)
        {
            // Ordinal match. A kind that was off and is missing from this array turns back on, so
            // each call states the complete set.
            choice.Enabled = !disabled.Contains(choice.Id, StringComparer.Ordinal);
        }
        ShowError(SuggestionTypesErrorText, error);
    }

    internal void ApplyDesktopState(
        bool automaticUpdates,
        string[] excludedApps,
        string updateStatus,
        string updateVersion,
        bool error)
    {
        // The toggle stays disabled until the parent has reported the real value, so it can never
        // send a guess.
        AutomaticUpdatesToggle.IsEnabled = true;
        // Setting IsChecked from code raises no Click, so reporting the value causes no save to be
        // sent back.
        AutomaticUpdatesToggle.IsChecked = automaticUpdates;
        // Replaces any local removals the parent has not yet echoed.
        this.excludedApps = excludedApps;
        ShowExcludedApps();
        // The leading space belongs to the fragment. With an empty version, "DOWNLOADING" reads
        // "Downloading version…" without a stray space.
        string version = updateVersion.Length == 0 ? "" : $" {updateVersion}";
        string status = updateStatus switch
        {
            "CHECKING" => "Checking for updates…",
            "DOWNLOADING" => $"Downloading version{version}…",
            "READY" => $"Version{version} is ready. Restart Galdeto to finish updating.",
            "CURRENT" => "Galdeto is up to date.",
            "FAILED" => "Couldn't check for updates. Check your connection and try again.",
            "UNAVAILABLE" => "Updates aren't available on this PC.",
            "DEVELOPMENT" => "This test copy of Galdeto doesn't update itself.",
            _ => "Galdeto looks for updates from time to time.",
        };
        // The parent may report the same status repeatedly; comparing first keeps screen readers
        // from repeating it.
        if (UpdateStatusText.Text != status)
        {
            UpdateStatusText.Text = status;
            IntellisenseHubWindowSupport.RaiseLiveRegionChanged(UpdateStatusText);
        }
        // Checking is offered only in settled states. During CHECKING or DOWNLOADING the button is
        // hidden, so a second check cannot be requested while one runs.
        CheckForUpdatesButton.Visibility = updateStatus is "IDLE" or "CURRENT" or "FAILED" ? Visibility.Visible : Visibility.Collapsed;
        InstallUpdateButton.Visibility = updateStatus == "READY" ? Visibility.Visible : Visibility.Collapsed;
        ShowError(UpdatesErrorText, error);
        // One error flag drives both the updates error line and the excluded apps error line.
        ShowError(ExcludedAppsErrorText, error);
    }

    /// <summary>
    /// Grace states show the grace end; the others show the entitlement end. Times are Unix
    /// seconds; zero or less, or an active subscription ending at or after 2100-01-01, shows no
    /// date.
    /// </summary>
    internal void ApplyAccessState(string licenseState, long endsAt, long graceEndsAt)
    {
        // DateText already yields null for non-positive or unrepresentable times. Only the choice
        // of which timestamp to format depends on the state.
        string? ends = DateText(licenseState is "OFFLINE_GRACE" or "PAYMENT_GRACE" ? graceEndsAt : endsAt);
        if (licenseState == "SUBSCRIPTION_ACTIVE" && endsAt >= 4_102_444_800L)
        {
            ends = null;
        }
        (string title, string detail, string? purchase, string? purchaseName) = licenseState switch
        {
            "TRIAL_ACTIVE" => ("Free trial",
                ends is null ? "No automatic charge." : $"Your trial ends on {ends}. No automatic charge.",
                "Buy Galdeto", "Buy Galdeto in your browser"),
            "SUBSCRIPTION_ACTIVE" => ("Your Galdeto access is active",
                ends is null ? "" : $"Your access runs until {ends}.",
                null, null),
            "OFFLINE_GRACE" => ("Connect to the internet soon",
                ends is null ? "Galdeto needs to check your access online." : $"Galdeto needs to check your access online. It keeps working until {ends}.",
                null, null),
            "PAYMENT_GRACE" => ("Payment needed",
                ends is null ? "Update your payment to keep using Galdeto." : $"Update your payment to keep using Galdeto after {ends}.",
                "Update payment", "Update your payment in your browser"),
            _ => ("Your access", "Your access can't be shown right now.", null, null),
        };
        AccessTitleText.Text = title;
        AccessDetailText.Text = detail;
        AccessDetailText.Visibility = detail.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // With no purchase action the button keeps its old text and name but is hidden below.
        if (purchase is not null)
        {
            PurchaseButton.Content = purchase;
            AutomationProperties.SetName(PurchaseButton, purchaseName);
        }
        PurchaseButton.Visibility = purchase is null ? Visibility.Collapsed : Visibility.Visible;
        // Made visible on every call and never hidden again in this class.
        AccessCard.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Delegates to HotkeyChord.IsValid: one key (letter, digit, Space or F1–F12) and at least one
    /// modifier.
    /// </summary>
    internal static bool ValidShortcut(string value) => HotkeyChord.IsValid(value);

    /// <summary>
    /// Every button, toggle, choice, text box, list and expander carries an automation name, and
    /// status and error lines announce their changes.
    /// </summary>
    internal bool AccessibilityContractForSelfTest =>
        LogicalDescendants(this)
            .Where(element => element is ButtonBase or TextBoxBase or Selector or Expander)
            .All(element => !string.IsNullOrWhiteSpace(AutomationProperties.GetName(element))) &&
        AutomationProperties.GetLiveSetting(StatusText) == AutomationLiveSetting.Polite &&
        AutomationProperties.GetLiveSetting(SaveMessageText) == AutomationLiveSetting.Polite &&
        AutomationProperties.GetLiveSetting(UpdateStatusText) == AutomationLiveSetting.Polite &&
        new[] { SuggestionTypesErrorText, HiddenSuggestionsErrorText, ExcludedAppsErrorText, StartAtSignInErrorText, UpdatesErrorText }
            .All(text => AutomationProperties.GetLiveSetting(text) == AutomationLiveSetting.Assertive);

    /// <summary>
    /// The window's own text, automation names included, uses no technical wording. The hidden
    /// suggestions and app names are the user's own text and are not judged.
    /// </summary>
    internal bool PlainLanguageContractForSelfTest =>
        LogicalDescendants(this, skip: [HiddenSuggestionsPanel, ExcludedAppsPanel])
            .SelectMany(VisibleWording)
            .Append(Title)
            .All(text => !TechnicalWording.IsMatch(text));

    /// <summary>
    /// True only when the feature was available at construction and the card is actually visible.
    /// </summary>
    internal bool CompanionControlsAvailableForSelfTest =>
        companionControlsAvailable && FloatingButtonCard.Visibility == Visibility.Visible;

    /// <summary>
    /// Yields up to four strings per element. Empty TextBlock text and non-string content or
    /// headers yield nothing.
    /// </summary>
    private static IEnumerable<string> VisibleWording(DependencyObject element)
    {
        if (element is TextBlock { Text: { Length: > 0 } text })
        {
            yield return text;
        }
        if (element is ContentControl { Content: string content })
        {
            yield return content;
        }
        if (element is HeaderedContentControl { Header: string header })
        {
            yield return header;
        }
        if (AutomationProperties.GetName(element) is { Length: > 0 } name)
        {
            yield return name;
        }
    }

    /// <summary>
    /// Depth-first, each parent before its children. A skipped element also hides its whole
    /// subtree, and children that are not DependencyObjects, such as plain string content, are
    /// passed over.
    /// </summary>
    private static IEnumerable<DependencyObject> LogicalDescendants(DependencyObject root, DependencyObject[]? skip = null)
    {
        foreach (object child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is not DependencyObject element || (skip?.Contains(element) ?? false))
            {
                continue;
            }
            yield return element;
            foreach (DependencyObject descendant in LogicalDescendants(element, skip))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// A two-line check box with the name and a muted description. Its state lives in the bound
    /// choice, not in the box.
    /// </summary>
    private CheckBox MemoryTypeBox(MemoryTypeChoice choice)
    {
        CheckBox box = new()
        {
            Foreground = this.Foreground,
            Margin = new Thickness(0, 4, 0, 4),
            Content = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = choice.Name, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = choice.Description, Style = (Style)FindResource("HubMutedText") },
                },
            },
        };
        AutomationProperties.SetName(box, choice.Name);
        // Gives screen readers the description as well as the name.
        AutomationProperties.SetHelpText(box, choice.Description);
        // TwoWay, so a user click writes the new state into choice.Enabled before the Click
        // handler reads it.
        box.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(MemoryTypeChoice.Enabled))
        {
            Source = choice,
            Mode = BindingMode.TwoWay,
        });
        // Click comes only from the user, after the binding has written the new value back.
        box.Click += (_, _) => emit("save_desktop_preferences", new
        {
            disabledMemoryGroups = memoryTypes.Where(type => !type.Enabled).Select(type => type.Id).ToArray(),
        });
        return box;
    }

    /// <summary>
    /// Rebuilds all rows from excludedApps. It is called again from inside a row's own click, which
    /// discards the clicked row.
    /// </summary>
    private void ShowExcludedApps()
    {
        ExcludedAppsPanel.Children.Clear();
        foreach (string app in excludedApps)
        {
            ExcludedAppsPanel.Children.Add(ActionRow(app, "Turn on", $"Turn Galdeto back on in {app}", (_, _) =>
            {
                // Removes every entry equal to app, so duplicates go together. The list is changed
                // and redrawn before emit, and the payload carries all remaining apps, not just
                // the removed one.
                excludedApps = excludedApps.Where(other => other != app).ToArray();
                ShowExcludedApps();
                emit("save_desktop_preferences", new { excludedApps });
            }));
        }
        // Unlike the hidden suggestions list, this note ignores the error flag.
        ExcludedAppsEmptyText.Visibility = excludedApps.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A line of the user's own text with one named action button on its right.
    /// </summary>
    private static DockPanel ActionRow(string text, string action, string actionName, RoutedEventHandler click)
    {
        // The visible text is the short action, while the automation name carries the full
        // sentence that includes the user's text.
        Button button = new()
        {
            Content = action,
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(button, actionName);
        button.Click += click;
        DockPanel row = new() { Margin = new Thickness(0, 0, 0, 6) };
        // The button is docked right and added first. DockPanel lets its last child fill the
        // remaining space, so adding the text block last makes it take the rest of the row.
        DockPanel.SetDock(button, Dock.Right);
        row.Children.Add(button);
        row.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>
    /// Pausing outranks every other state; then the first problem found in the order of the
    /// writing service, English suggestions and saving collected text.
    /// </summary>
    private void UpdateStatus()
    {
        (string text, string brush) = Paused ? ("Writing help is paused. What Galdeto has learned is kept.", "HubWarningBrush")
            : hostStatus switch
            {
                "UNAVAILABLE" => ("Suggestions aren't available right now.", "HubDangerBrush"),
                "RECOVERING" => ("Suggestions are restarting. You can keep typing.", "HubWarningBrush"),
                "READY" => providerStatus switch
                {
                    "UNAVAILABLE" => ("English suggestions aren't available right now.", "HubDangerBrush"),
                    "RECOVERING" => ("English suggestions are restarting.", "HubWarningBrush"),
                    "STARTING" => ("English suggestions are starting…", "HubWarningBrush"),
                    _ => persistenceStatus switch
                    {
                        "RAM_ONLY" => ("Couldn't save collected text. Suggestions still work.", "HubDangerBrush"),
                        "RECOVERING" => ("Collected text can't be saved right now. Suggestions still work.", "HubWarningBrush"),
                        _ => ("Suggestions are ready.", "HubSuccessBrush"),
                    },
                },
                _ => ("Suggestions are starting…", "HubWarningBrush"),
            };
        // FindResource looks up the brush by key, so each key named in the switch must exist in
        // the window's resources.
        StatusDot.Fill = (Brush)FindResource(brush);
        if (StatusText.Text != text)
        {
            StatusText.Text = text;
            // Announced only when the wording changes; a colour change alone is silent.
            IntellisenseHubWindowSupport.RaiseLiveRegionChanged(StatusText);
        }
    }

    private void ReadStartAtSignIn()
    {
        if (startupCommand is not null)
        {
            // Reads the registry each time, so changes made outside the window show when it is
            // next displayed.
            StartAtSignInToggle.IsChecked = StartupRegistration.IsEnabled(startupCommand);
        }
    }

    /// <summary>
    /// Announces only on the change from hidden to shown. Repeated error reports stay silent, and
    /// hiding an error never announces.
    /// </summary>
    private static void ShowError(TextBlock text, bool error)
    {
        bool wasShown = text.Visibility == Visibility.Visible;
        text.Visibility = error ? Visibility.Visible : Visibility.Collapsed;
        if (error && !wasShown)
        {
            IntellisenseHubWindowSupport.RaiseLiveRegionChanged(text);
        }
    }

    /// <summary>
    /// Returns null for times at or below zero. Otherwise the time is converted to local time and
    /// formatted as the current culture's long date.
    /// </summary>
    private static string? DateText(long unixSeconds)
    {
        if (unixSeconds <= 0)
        {
            return null;
        }
        try
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime.ToString("D", CultureInfo.CurrentCulture);
        }
        catch (ArgumentOutOfRangeException)
        {
            // FromUnixTimeSeconds throws for seconds outside the range DateTimeOffset can hold;
            // such values show no date instead of failing.
            return null;
        }
    }

    private void OnNavigationChecked(object sender, RoutedEventArgs eventArgs)
    {
        // SuggestionsNavigation is checked in the XAML, so Checked is raised inside
        // InitializeComponent before the pages exist.
        if (!initialized || sender is not RadioButton { IsChecked: true } navigation)
        {
            return;
        }
        // Any navigation button other than privacy and app shows the suggestions page.
        ScrollViewer shown = navigation == PrivacyNavigation ? PrivacyPage : navigation == AppNavigation ? AppPage : SuggestionsPage;
        foreach (ScrollViewer page in new[] { SuggestionsPage, PrivacyPage, AppPage })
        {
            page.Visibility = page == shown ? Visibility.Visible : Visibility.Collapsed;
        }
        IntellisenseHubWindowSupport.FadeIn(shown);
        IntellisenseHubWindowSupport.RefreshHighContrast(this);
    }

    /// <summary>
    /// IsChecked is read after the click has toggled it. Checked means help is on, so it sends
    /// resume, and the toggle's later state follows the parent's ApplyState.
    /// </summary>
    private void OnWritingHelpClick(object sender, RoutedEventArgs eventArgs) =>
        emit(WritingHelpToggle.IsChecked == true ? "resume" : "pause", null);

    private void OnGettingStartedDoneClick(object sender, RoutedEventArgs eventArgs)
    {
        // Hidden at once, without waiting for the parent's reply.
        GettingStartedCard.Visibility = Visibility.Collapsed;
        emit("save_settings", new { onboardingCompleted = true });
    }

    private void OnEarlierWordsClick(object sender, RoutedEventArgs eventArgs) =>
        emit("save_settings", new { contextualIntellisenseEnabled = EarlierWordsToggle.IsChecked == true });

    private void OnSpellingClick(object sender, RoutedEventArgs eventArgs)
    {
        // Any sender other than the first two choices maps to OFF.
        string mode = sender == SpellingAutomatic ? "HIGH_CONFIDENCE_AUTOMATIC" : sender == SpellingSuggest ? "SUGGESTIONS_ONLY" : "OFF";
        // Clicking the choice already selected changes nothing and sends nothing.
        if (mode == autocorrectMode)
        {
            return;
        }
        // Recorded before emitting, so a quick second click on the same choice is dropped.
        autocorrectMode = mode;
        emit("save_settings", new { autocorrectMode = mode });
    }

    private void OnClearCollectedTextClick(object sender, RoutedEventArgs eventArgs)
    {
        // The default button is No, so pressing Enter clears nothing.
        if (MessageBox.Show(this,
                "Delete the words and phrases Galdeto has collected on this PC? This can't be undone.",
                "Clear collected text",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) == MessageBoxResult.Yes)
        {
            // Only a Yes sends the command. The window changes nothing itself.
            emit("clear_memory", null);
        }
    }

    private void OnFloatingButtonClick(object sender, RoutedEventArgs eventArgs) =>
        emit("save_settings", new { companionVisible = FloatingButtonToggle.IsChecked == true });

    /// <summary>
    /// The registry is written here, not by the parent. The toggle then shows what the registry
    /// really holds, so a failed write puts it back.
    /// </summary>
    private void OnStartAtSignInClick(object sender, RoutedEventArgs eventArgs)
    {
        if (startupCommand is null)
        {
            return;
        }
        // The requested state comes from the toggle, which the click has already flipped.
        bool saved = StartupRegistration.SetEnabled(startupCommand, StartAtSignInToggle.IsChecked == true);
        // Reread whether or not the write succeeded, so the toggle always matches the registry.
        ReadStartAtSignIn();
        ShowError(StartAtSignInErrorText, !saved);
    }

    private void OnAutomaticUpdatesClick(object sender, RoutedEventArgs eventArgs) =>
        emit("save_desktop_preferences", new { automaticUpdates = AutomaticUpdatesToggle.IsChecked == true });

    private void OnCheckForUpdatesClick(object sender, RoutedEventArgs eventArgs) => emit("check_updates", null);

    private void OnInstallUpdateClick(object sender, RoutedEventArgs eventArgs) => emit("install_update", null);

    private void OnPurchaseClick(object sender, RoutedEventArgs eventArgs) => emit("open_billing", null);

    /// <summary>
    /// Only asks the parent to exit. The window stays open until the parent calls AllowClose and
    /// closes it.
    /// </summary>
    private void OnExitClick(object sender, RoutedEventArgs eventArgs) => emit("exit", null);

    private void OnTitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs eventArgs) => DragMove();

    private void OnMinimizeClick(object sender, RoutedEventArgs eventArgs) => WindowState = WindowState.Minimized;

    /// <summary>
    /// Goes through OnClosing, so before AllowClose this only hides the window.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs eventArgs) => Close();
}
