/*
 * Runs the tray icon and its right-click menu for a settings window, turns clicks into commands
 * written out through HostProtocol, and applies JSON state commands from the host onto that
 * window. Only one instance can exist at a time: the constructor registers it in Current and
 * Dispose clears it. The constructor builds everything with the icon hidden, and Start then shows
 * the icon and reports readiness. ApplyState checks each incoming field on its own before passing
 * it on. Pause and resume update the window and menu before the command is written, and the
 * floating button's visibility is handled through delegates given to AttachCompanion, or through
 * the menu text when none are attached.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Forms;

namespace Galdeto.IntelliSense.Host;

internal sealed class TrayControlSurface : IDisposable
{
    private readonly WritingControlWindow window;
    private readonly NotifyIcon tray;
    private readonly ContextMenuStrip trayMenu;
    private readonly ToolStripMenuItem pauseItem;
    private readonly ToolStripMenuItem companionItem;
    private readonly System.Drawing.Icon trayIcon;
    private readonly bool companionControlsAvailable;
    /// <summary>
    /// Both stay null until AttachCompanion runs, and while null the menu click toggles only this
    /// class's own state.
    /// </summary>
    private Func<bool>? companionVisible;
    private Action<bool>? setCompanionVisible;
    /// <summary>
    /// Set once by Start; it blocks a repeat Start and keeps balloon tips from showing while the
    /// icon is still hidden.
    /// </summary>
    private bool started;
    private bool disposed;

    /// <summary>
    /// Set in the constructor and cleared in Dispose, so a new surface can be built only after the
    /// previous one is disposed.
    /// </summary>
    internal static TrayControlSurface? Current { get; private set; }

    internal TrayControlSurface(
        TrayControlInitialState initial,
        bool companionControlsAvailable = true
    )
    {
        // The check runs before Current or any field is assigned, so a second construction throws
        // and leaves the registered instance in place.
        if (Current is not null)
        {
            throw new InvalidOperationException("writing_control_surface_already_exists");
        }
        Current = this;
        this.companionControlsAvailable = companionControlsAvailable;
        // The window gets Emit as its callback, so commands raised inside the window go through
        // the same pause bookkeeping and protocol write as the menu's.
        window = new WritingControlWindow(
            initial,
            Emit,
            visibleOnStartup: false,
            companionControlsAvailable: companionControlsAvailable
        );
        pauseItem = new ToolStripMenuItem(window.Paused ? "Resume suggestions" : "Pause suggestions");
        // Paused is read when the click happens, not when the handler is built, so the item always
        // requests the opposite of the window's current state.
        pauseItem.Click += (_, _) => Emit(window.Paused ? "resume" : "pause");
        var settingsItem = new ToolStripMenuItem("Settings…");
        settingsItem.Click += (_, _) => Show();
        companionItem = new ToolStripMenuItem("Hide floating button") { Available = companionControlsAvailable };
        var exitItem = new ToolStripMenuItem("Exit Galdeto");
        exitItem.Click += (_, _) => Emit("exit");
        trayMenu = new ContextMenuStrip();
        trayMenu.Items.AddRange([pauseItem, companionItem, settingsItem, new ToolStripSeparator(), exitItem]);
        trayIcon = CompanionTrayIcon.Create();
        // The icon is created hidden; Start makes it visible only after everything here is wired.
        tray = new NotifyIcon
        {
            Icon = trayIcon,
            Text = "Galdeto",
            ContextMenuStrip = trayMenu,
            Visible = false,
        };
        // When a companion is attached, this handler only calls its setter and changes neither the
        // menu text nor the window itself.
        companionItem.Click += (_, _) =>
        {
            // With no companion attached, the current state is the one the menu text shows, so
            // the first click hides the button and the next shows it again.
            var visible = !(companionVisible?.Invoke() ?? companionItem.Text == "Hide floating button");
            if (setCompanionVisible is not null)
            {
                setCompanionVisible(visible);
            }
            else
            {
                // The restore hint is requested only when hiding, because that is when the user
                // needs to know how to bring the button back.
                SetCompanionVisibleState(visible, showRestoreHint: !visible);
            }
        };
        tray.MouseClick += (_, eventArgs) =>
        {
            // Only the left button opens settings; a right click is left to the NotifyIcon, which
            // shows trayMenu.
            if (ShouldOpenSettingsForTrayClick(eventArgs.Button))
            {
                Show();
            }
        };
    }

    internal void Start()
    {
        // A second Start, or a Start after Dispose, does nothing, so control_surface_ready is
        // written at most once per instance.
        if (started || disposed)
        {
            return;
        }
        started = true;
        tray.Visible = true;
        HostProtocol.Write("control_surface_ready", new { ok = true, surfaceReady = true });
    }

    internal void Show()
    {
        if (disposed)
        {
            return;
        }
        // Show is not called again on a visible window; a minimized one is restored, and Activate
        // then brings it to the front in every case.
        if (!window.IsVisible)
        {
            window.Show();
        }
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
        window.Activate();
    }

    internal void MarkHostReady()
    {
        window.ApplyState(HostStatus: "READY");
    }

    internal void AttachCompanion(Func<bool> visible, Action<bool> setVisible)
    {
        companionVisible = visible;
        setCompanionVisible = setVisible;
        // Reads the companion's current state once and syncs the menu and window to it, with no
        // balloon.
        SetCompanionVisibleState(visible(), showRestoreHint: false);
    }

    internal void SetCompanionVisibleState(bool visible, bool showRestoreHint = false)
    {
        companionItem.Text = visible ? "Hide floating button" : "Show floating button";
        window.ApplyState(CompanionVisible: visible);
        // The balloon needs both a hide requested by the user and a started surface, since the
        // icon is invisible before Start.
        if (!visible && showRestoreHint && started)
        {
            tray.ShowBalloonTip(
                3500,
                "Floating button hidden",
                "Open the Galdeto icon by the clock to show it again.",
                ToolTipIcon.Info
            );
        }
    }

    /// <summary>
    /// Non-object commands and calls after Dispose are ignored, and each field below is checked
    /// independently, so one bad field does not block the others.
    /// </summary>
    internal void ApplyState(JsonElement command)
    {
        if (disposed || command.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        // The arguments are positional and must stay in the order of window.ApplyState's
        // parameters; an invalid or missing field is passed as null.
        window.ApplyState(
            Bool(command, "paused"),
            EnumText(command, "autocorrectMode", ["OFF", "SUGGESTIONS_ONLY", "HIGH_CONFIDENCE_AUTOMATIC"]),
            Bool(command, "contextualIntellisenseEnabled"),
            Shortcut(command, "rememberShortcut"),
            Shortcut(command, "summonShortcut"),
            Bool(command, "onboardingCompleted"),
            EnumText(command, "providerStatus", ["READY", "STARTING", "UNAVAILABLE", "RECOVERING"]),
            EnumText(command, "persistenceStatus", ["READY", "NEW", "RAM_ONLY", "RECOVERING"]),
            EnumText(command, "hostStatus", ["READY", "STARTING", "UNAVAILABLE", "RECOVERING"]),
            StatusMessage(EnumText(command, "messageCode", [
                "BILLING_OPENING",
                "BILLING_OPENED",
                "BILLING_FAILED",
                "SETTINGS_SAVED",
                "SETTINGS_WRITE_FAILED",
                "REMEMBERED",
                "NO_SAFE_OBJECT",
                "MEMORY_CLEARED",
                "MEMORY_CLEAR_FAILED",
                "HOST_RECOVERING",
                "HOST_READY",
                "PROVIDER_RECOVERING",
                "PERSISTENCE_RECOVERING",
                "EXIT_FLUSHING",
            ]))
        );
        // The list is accepted or rejected as a whole: at most 1024 objects, each with an id of 1
        // to 64 characters and text of 1 to 1000; one bad item drops every item.
        if (
            command.TryGetProperty("hiddenSuggestions", out var hidden)
            && hidden.ValueKind == JsonValueKind.Array
            && hidden.GetArrayLength() <= 1024
            && hidden.EnumerateArray().All(item => item.ValueKind == JsonValueKind.Object && BoundedText(item, "id", 64) is not null && BoundedText(item, "text", 1000) is not null)
        )
        {
            window.ApplyHiddenSuggestions(
                hidden.EnumerateArray()
                    .Select(item => new WritingControlWindow.HiddenSuggestionItem(BoundedText(item, "id", 64), BoundedText(item, "text", 1000)))
                    .ToArray(),
                Bool(command, "hiddenSuggestionsError") ?? false
            );
        }
        // The value is in Unix milliseconds and must fall strictly between now and one hour from
        // now; for example, now plus 30 minutes shows that local time, while past times or times
        // an hour or more away show nothing.
        if (
            command.TryGetProperty("suggestionsPausedUntil", out var pausedUntil)
            && pausedUntil.TryGetInt64(out var pausedUntilMilliseconds)
            && pausedUntilMilliseconds > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            && pausedUntilMilliseconds < DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds()
        )
        {
            window.ApplyState(SaveMessage: $"Suggestions are paused until {DateTimeOffset.FromUnixTimeMilliseconds(pausedUntilMilliseconds).LocalDateTime:t}. You can resume at any time.");
        }
        // This runs after the pause message, so when both fields are present this message is the
        // one applied last.
        var hideResult = EnumText(command, "suggestionPreferenceStatus", ["RESTORED", "FAILED"]);
        if (hideResult is not null)
        {
            window.ApplyState(SaveMessage: hideResult == "RESTORED" ? "Suggestion restored." : "Couldn’t save the suggestion preference. Try again.");
        }
        var updateStatus = EnumText(command, "updateStatus", ["IDLE", "CHECKING", "DOWNLOADING", "READY", "CURRENT", "FAILED", "UNAVAILABLE", "DEVELOPMENT"]);
        // Desktop state is applied only when updateStatus, automaticUpdates and an excludedApps
        // array of at most 64 entries are all valid.
        if (updateStatus is not null && Bool(command, "automaticUpdates") is { } automaticUpdates)
        {
            if (command.TryGetProperty("excludedApps", out var excluded) && excluded.ValueKind == JsonValueKind.Array && excluded.GetArrayLength() <= 64)
            {
                // Unlike hiddenSuggestions, bad entries here are filtered out one by one:
                // non-strings and names over 127 characters are dropped, and the rest are kept,
                // empty strings included.
                var excludedApps = excluded.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString() ?? "")
                    .Where(item => item.Length <= 127)
                    .ToArray();
                var updateVersion = BoundedText(command, "updateVersion", 64) ?? "";
                // The version may be absent or empty, or shaped like 1.2.3 or 1.2.3-beta.4; any
                // other value skips the whole desktop update.
                if (updateVersion.Length == 0 || Regex.IsMatch(updateVersion, @"^\d+\.\d+\.\d+(?:-beta\.\d+)?$"))
                {
                    window.ApplyDesktopState(
                        automaticUpdates,
                        excludedApps,
                        updateStatus,
                        updateVersion,
                        Bool(command, "desktopPreferencesError") ?? false
                    );
                }
            }
        }
        // At most 11 entries, all strings, or the list is rejected; the strings themselves are not
        // checked for length or emptiness.
        if (
            command.TryGetProperty("disabledMemoryGroups", out var disabledGroups)
            && disabledGroups.ValueKind == JsonValueKind.Array
            && disabledGroups.GetArrayLength() <= 11
            && disabledGroups.EnumerateArray().All(item => item.ValueKind == JsonValueKind.String)
        )
        {
            window.ApplyMemoryTypes(
                disabledGroups.EnumerateArray().Select(item => item.GetString()!).ToArray(),
                Bool(command, "desktopPreferencesError") ?? false
            );
        }
        var license = EnumText(command, "licenseState", ["TRIAL_ACTIVE", "SUBSCRIPTION_ACTIVE", "OFFLINE_GRACE", "PAYMENT_GRACE"]);
        // Both timestamps are Unix seconds and must lie within 0 to 4102444800; if either is
        // missing or out of range, the license state is not applied.
        if (
            license is not null
            && command.TryGetProperty("licenseEntitlementEndsAt", out var entitlementEndsAt)
            && entitlementEndsAt.TryGetInt64(out var licenseUntil)
            && licenseUntil is >= 0 and <= 4102444800
            && command.TryGetProperty("licenseGraceEndsAt", out var graceEndsAt)
            && graceEndsAt.TryGetInt64(out var licenseGraceUntil)
            && licenseGraceUntil is >= 0 and <= 4102444800
        )
        {
            window.ApplyAccessState(license, licenseUntil, licenseGraceUntil);
            if (license == "TRIAL_ACTIVE") MaybeShowTrialReminder(licenseUntil);
        }
        // Runs last so the menu text matches whatever paused value the window holds after this
        // command.
        pauseItem.Text = window.Paused ? "Resume suggestions" : "Pause suggestions";
    }

    internal static bool ShouldOpenSettingsForTrayClick(MouseButtons button) => button == MouseButtons.Left;

    internal bool CompanionControlsAvailableForSelfTest
    {
        get
        {
            return companionControlsAvailable && companionItem.Available && window.CompanionControlsAvailableForSelfTest;
        }
    }

    internal string CustomerNameForSelfTest => tray.Text;

    /// <summary>
    /// OfType drops the separator, and Available filters out the companion item when companion
    /// controls are off.
    /// </summary>
    internal string[] MenuActionsForSelfTest =>
        trayMenu.Items.OfType<ToolStripMenuItem>()
            .Where(item => item.Available)
            .Select(item => item.Text ?? "")
            .ToArray();

    /// <summary>
    /// The floating button's menu asks through these, as the tray menu's own items do.
    /// </summary>
    internal void RequestPauseToggle() => Emit(window.Paused ? "resume" : "pause");

    internal void RequestExit() => Emit("exit");

    /// <summary>
    /// Pause and resume are shown in the window before the host acts on them; settings are added to
    /// the message only when not null, which changes the payload's shape.
    /// </summary>
    private void Emit(string command, object? settings = null)
    {
        if (disposed)
        {
            return;
        }
        if (command is "pause" or "resume")
        {
            var paused = command == "pause";
            window.ApplyState(
                Paused: paused,
                SaveMessage: paused
                    ? "Writing assistance paused; learned memory is preserved."
                    : "Writing assistance resumed."
            );
            pauseItem.Text = paused ? "Resume suggestions" : "Pause suggestions";
        }
        if (settings is null)
        {
            HostProtocol.Write("control_command", new { command });
        }
        else
        {
            HostProtocol.Write("control_command", new { command, settings });
        }
    }


    /// <summary>
    /// Shows the trial reminder at most once per UTC day, and only when 0 &lt; remaining ≤ 259200
    /// seconds, which is three days.
    /// </summary>
    private void MaybeShowTrialReminder(long endsAt)
    {
        var remaining = endsAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (!started || disposed || remaining <= 0 || remaining > 259200) return;
        // Any failure reading or writing the day file skips the reminder without throwing into
        // ApplyState.
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galdeto", "IntelliSense", "trial-reminder-day.txt");
            var day = DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // The file holds the last UTC date a reminder was shown; the date is written before
            // the balloon, so each day counts once.
            if (File.Exists(path) && File.ReadAllText(path) == day) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, day);
            // Partial days round up: 90000 seconds left is 1.04 days, which shows as "2 days";
            // 86400 shows "1 day".
            var days = (long)Math.Ceiling(remaining / 86400d);
            tray.ShowBalloonTip(6000, "Your Galdeto trial", $"{days} {(days == 1 ? "day" : "days")} left. Open Settings to buy Galdeto. No automatic charge.", ToolTipIcon.Info);
        }
        catch { }
    }

    /// <summary>
    /// Repeat calls do nothing; clearing Current lets a new surface be built, and AllowClose is
    /// called before Close.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        Current = null;
        tray.Visible = false;
        tray.Dispose();
        trayMenu.Dispose();
        trayIcon.Dispose();
        window.AllowClose();
        window.Close();
    }

    /// <summary>
    /// Returns null for a missing property or any non-boolean kind, so the string "true" gives
    /// null.
    /// </summary>
    private static bool? Bool(JsonElement value, string name) =>
        value.TryGetProperty(name, out var property)
        && property.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? property.GetBoolean()
            : null;

    /// <summary>
    /// The match is ordinal and so case-sensitive: "ready" is rejected where "READY" is allowed,
    /// and values over 64 characters never match.
    /// </summary>
    private static string? EnumText(
        JsonElement value,
        string name,
        IReadOnlyCollection<string> allowed
    )
    {
        var text = BoundedText(value, name, 64);
        return text is not null && allowed.Contains(text, StringComparer.Ordinal)
            ? text
            : null;
    }

    private static string? Shortcut(JsonElement value, string name)
    {
        var text = BoundedText(value, name, 64);
        return text is not null && WritingControlWindow.ValidShortcut(text) ? text : null;
    }

    /// <summary>
    /// Maps an accepted message code to its user-facing text; a null or unmapped code gives null.
    /// </summary>
    private static string? StatusMessage(string? code) => code switch
    {
        "SETTINGS_SAVED" => "Settings saved.",
        "SETTINGS_WRITE_FAILED" => "Settings could not be saved. Retry from this window.",
        "BILLING_OPENING" => "Opening your purchase page…",
        "BILLING_OPENED" => "Finish paying in your browser. Keep Galdeto open.",
        "BILLING_FAILED" => "Couldn’t open the payment page. Check your connection and try again.",
        "REMEMBERED" => "Text remembered.",
        "NO_SAFE_OBJECT" => "Couldn’t remember this text.",
        "MEMORY_CLEARED" => "Collected text cleared.",
        "MEMORY_CLEAR_FAILED" => "Couldn’t clear collected text. Try again.",
        "HOST_RECOVERING" => "Suggestions are restarting. You can keep typing.",
        "HOST_READY" => "Suggestions are ready.",
        "PROVIDER_RECOVERING" => "English suggestions are restarting.",
        "PERSISTENCE_RECOVERING" => "Couldn’t save collected text. Suggestions still work.",
        "EXIT_FLUSHING" => "Saving collected text…",
        _ => null,
    };

    /// <summary>
    /// Returns null for a missing property, a non-string value, an empty string, or a string longer
    /// than maximum UTF-16 characters.
    /// </summary>
    private static string? BoundedText(JsonElement value, string name, int maximum) =>
        value.TryGetProperty(name, out var property)
        && property.ValueKind == JsonValueKind.String
        && property.GetString() is { Length: > 0 } text
        && text.Length <= maximum
            ? text
            : null;
}
