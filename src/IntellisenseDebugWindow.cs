/*
 * Shows a live debug overlay of candidate observations, fed by JSON snapshots from any thread. The
 * host starts a background STA thread that creates the window, records whether the native
 * capture-exclusion steps took hold, and then runs a WPF dispatcher loop. Each Apply call clones
 * the snapshot and posts it to that thread. There the window checks the schema version, reads only
 * length-limited strings and range-checked numbers, rebuilds its two row lists, and re-runs the
 * exclusion steps before it shows itself. If those steps fail at any point, the window stays
 * hidden.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WpfControls = System.Windows.Controls;

namespace Galdeto.IntelliSense.Host;

// A distinct debug window. It never receives keyboard focus, ignores mouse
// input, is excluded from screen capture by Windows plus this app's screen
// sampling, and exposes only bounded text fields from the snapshot.
internal sealed class IntellisenseDebugWindowHost
    : IDisposable
{
    /// <summary>
    /// Dedicated UI thread; it owns the dispatcher and the window, and neither may be touched from
    /// another thread.
    /// </summary>
    private readonly Thread thread;
    private Dispatcher? dispatcher;
    private IntellisenseDebugWindow? window;
    private bool captureSafe;
    /// <summary>
    /// Set once by Run, on success or on failure, so the constructor can stop waiting.
    /// </summary>
    private readonly ManualResetEventSlim ready = new(false);

    internal IntellisenseDebugWindowHost()
    {
        this.thread = new Thread(this.Run)
        {
            IsBackground = true,
            Name = "galdeto-intellisense-debug-window"
        };
        this.thread.SetApartmentState(ApartmentState.STA);
        this.thread.Start();
        // Blocks for at most five seconds. After a timeout the constructor still returns, with
        // dispatcher or window possibly still null; Apply and Dispose then do nothing.
        this.ready.Wait(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Reports only the result Run recorded during startup; it does not re-run the native checks.
    /// </summary>
    internal bool InitializeCaptureSafety()
    {
        return this.captureSafe;
    }

    internal void Apply(JsonElement value)
    {
        // Copies the fields to locals so that a concurrent reset in Run's finally block cannot
        // turn them null between the check and the post.
        var targetDispatcher = this.dispatcher;
        var targetWindow = this.window;

        if (!this.captureSafe
            || targetDispatcher is null
            || targetWindow is null)
        {
            return;
        }

        // Clone detaches the element from its source JsonDocument, so the caller may dispose that
        // document before the posted delegate runs.
        var snapshot = value.Clone();
        // Posted asynchronously at Send priority, so the caller never waits on the UI thread.
        targetDispatcher.BeginInvoke(
            DispatcherPriority.Send,
            () => targetWindow.Apply(snapshot));
    }

    private void Run()
    {
        try
        {
            this.dispatcher = Dispatcher.CurrentDispatcher;
            this.window = new IntellisenseDebugWindow();
            // Creates the HWND without showing the window, applies the exclusion steps, and stores
            // their combined result for Apply to gate on.
            this.captureSafe = this.window.InitializeCaptureSafety();
            this.ready.Set();
            // Blocks here, pumping messages, until Dispose requests shutdown.
            Dispatcher.Run();
        }
        catch
        {
            // Any startup failure leaves captureSafe false, which disables Apply, and still
            // releases the waiting constructor.
            this.captureSafe = false;
            this.ready.Set();
        }
        finally
        {
            // Clearing these after the loop ends makes any later Apply or Dispose a no-op.
            this.window = null;
            this.dispatcher = null;
        }
    }

    public void Dispose()
    {
        var targetDispatcher = this.dispatcher;
        var targetWindow = this.window;

        if (targetDispatcher is not null && targetWindow is not null)
        {
            // Close and shutdown must run on the owning thread, so both are posted there. The
            // thread is not joined; being a background thread, it does not keep the process alive.
            targetDispatcher.BeginInvoke(DispatcherPriority.Send, () =>
            {
                targetWindow.Close();
                targetDispatcher.BeginInvokeShutdown(
                    DispatcherPriority.Send);
            });
        }
    }
}

internal sealed class IntellisenseDebugWindow
    : Window
{
    /// <summary>
    /// Two-line summary; its second line holds the app, resource and prefix.
    /// </summary>
    private readonly WpfControls.TextBlock status;
    private readonly WpfControls.StackPanel topRows;
    private readonly WpfControls.StackPanel gatheredRows;
    /// <summary>
    /// Native handle, filled lazily by whichever of the methods below first needs it.
    /// </summary>
    private nint hwnd;
    private bool captureSafe;

    internal IntellisenseDebugWindow()
    {
        this.topRows = new WpfControls.StackPanel();
        this.gatheredRows = new WpfControls.StackPanel();

        this.Title = "Galdeto IntelliSense Debug";
        this.Width = 380;
        this.Height = 410;
        this.MinWidth = 350;
        this.MinHeight = 300;
        this.WindowStyle = WindowStyle.None;
        this.ResizeMode = ResizeMode.NoResize;
        this.ShowInTaskbar = false;
        this.ShowActivated = false;
        this.Topmost = true;
        this.Focusable = false;
        this.IsHitTestVisible = false;
        this.Background = new SolidColorBrush(Color.FromRgb(16, 21, 30));

        var title = Text(
            "IntelliSense · live debug",
            15,
            Color.FromRgb(235, 241, 250));
        title.FontWeight = FontWeights.SemiBold;

        this.status = Text(
            "Waiting for candidate observations…",
            11,
            Color.FromRgb(151, 164, 184));
        this.status.Margin = new Thickness(0, 2, 0, 8);

        var panel = new WpfControls.StackPanel { Margin = new Thickness(11) };
        panel.Children.Add(title);
        panel.Children.Add(this.status);
        panel.Children.Add(Section("TOP 5 FOR CURRENT PREFIX"));
        panel.Children.Add(this.topRows);
        panel.Children.Add(Section("MOST RECENTLY GATHERED"));
        panel.Children.Add(this.gatheredRows);

        var border = new WpfControls.Border
        {
            BorderBrush =
                new SolidColorBrush(Color.FromRgb(53, 65, 84)),
            BorderThickness = new Thickness(1),
            Child = panel
        };
        this.Content = border;
        // Applies the extended styles as soon as WPF creates the HWND, whether through
        // EnsureHandle or through Show.
        this.SourceInitialized += (_, _) =>
            this.ConfigureNativeWindow();
    }

    internal bool InitializeCaptureSafety()
    {
        if (this.hwnd == nint.Zero)
        {
            // EnsureHandle creates the native window without making it visible, so the styles and
            // exclusion can be set before any pixel is drawn.
            this.hwnd = new WindowInteropHelper(this).EnsureHandle();
        }

        this.ConfigureNativeWindow();

        return this.captureSafe;
    }

    internal void Apply(JsonElement value)
    {
        // Snapshots with no schemaVersion, or with any other version string, are ignored entirely
        // and the previous contents stay on screen.
        if (!value.TryGetProperty("schemaVersion", out var schema)
            || schema.GetString() != "intellisense_debug_snapshot_v1")
        {
            return;
        }

        var gatheredCount = Integer(value, "gatheredCount");
        var activeCount = Integer(value, "activeCount");
        var threshold = Number(value, "threshold");
        // BoundedText yields null for a missing, non-string, empty or over-long value, and the
        // fallback replaces it. For example, gateReason "" becomes "unknown", while an empty
        // currentPrefix is allowed and later shows as "(none)".
        var gateReason = BoundedText(
            value, "gateReason", 128) ?? "unknown";
        var currentPrefix = BoundedText(
            value,
            "currentPrefix",
            256,
            allowEmpty: true) ?? "";
        var currentApplication = BoundedText(
            value,
            "currentApplication",
            128,
            allowEmpty: true) ?? "none";
        var currentResource = BoundedText(
            value,
            "currentResource",
            512,
            allowEmpty: true) ?? "none";

        // newest is capped at five because that is the most gathered rows drawn. For example,
        // gatheredCount 12 shows "newest 5".
        this.status.Text =
            $"gathered {gatheredCount} · active {activeCount} · " +
            $"newest {Math.Min(5, gatheredCount)} · " +
            $"threshold {threshold:0.##} · gate {gateReason}\n" +
            $"app {currentApplication} · resource {currentResource} · " +
            $"prefix {(currentPrefix.Length == 0 ? "(none)" : Quote(currentPrefix))}";

        this.topRows.Children.Clear();

        if (value.TryGetProperty("topCandidates", out var top)
            && top.ValueKind == JsonValueKind.Array)
        {
            var rank = 0;
            // Take(5) runs before the exactText filter, so invalid entries among the first five
            // leave fewer rows rather than pulling in later ones.
            foreach (var candidate in top.EnumerateArray().Take(5))
            {
                var exactText = BoundedText(
                    candidate, "exactText", 1000);

                if (exactText is null)
                {
                    continue;
                }

                var score = Number(candidate, "score");
                var utility = Number(candidate, "utility");
                var margin = Number(candidate, "margin");
                var willShow = candidate.TryGetProperty(
                        "wouldShow", out var showProperty)
                    && showProperty.ValueKind == JsonValueKind.True;
                var type = BoundedText(candidate, "type", 64)
                           ?? "other";
                var route = BoundedText(
                        candidate, "route", 64) ?? "unknown";

                // rank increases only for rows actually added, so the numbering stays 1, 2, 3 even
                // when entries are skipped.
                this.topRows.Children.Add(CandidateRow(
                    ++rank,
                    exactText,
                    type,
                    route,
                    score,
                    utility,
                    threshold,
                    margin,
                    willShow));
            }
        }

        // A placeholder also appears when topCandidates is missing, is not an array, or has no
        // valid entries.
        if (this.topRows.Children.Count == 0)
        {
            this.topRows.Children.Add(
                Empty("No prefix-compatible eligible candidates."));
        }

        this.gatheredRows.Children.Clear();

        if (value.TryGetProperty("gathered", out var gathered)
            && gathered.ValueKind == JsonValueKind.Array)
        {
            foreach (var candidate in gathered.EnumerateArray().Take(5))
            {
                var exactText = BoundedText(
                    candidate, "exactText", 1000);

                if (exactText is null)
                {
                    continue;
                }

                var type = BoundedText(candidate, "type", 64)
                           ?? "other";
                var route = BoundedText(
                        candidate, "route", 64) ?? "unknown";
                var support = BoundedText(
                        candidate, "support", 32) ?? "unknown";
                var lifecycle = BoundedText(
                        candidate, "lifecycle", 32) ?? "unknown";
                // A negative or non-integer episodes value reads as 0, which displays as "0
                // episodes".
                var episodes = Integer(candidate, "episodes");

                this.gatheredRows.Children.Add(GatheredRow(
                    exactText,
                    type,
                    route,
                    support,
                    lifecycle,
                    episodes));
            }
        }

        if (this.gatheredRows.Children.Count == 0)
        {
            this.gatheredRows.Children.Add(
                Empty("Nothing gathered yet."));
        }

        // Runs after every accepted snapshot, so visibility and placement are re-evaluated on each
        // update.
        this.ShowCaptureSafe();
    }

    private void ShowCaptureSafe()
    {
        if (this.hwnd == nint.Zero)
        {
            this.hwnd = new WindowInteropHelper(this).EnsureHandle();
        }

        // The exclusion steps are checked before the window is first shown; on failure it is
        // hidden, or never shown.
        this.captureSafe = this.ApplyCaptureSafety();

        if (!this.captureSafe)
        {
            if (this.IsVisible)
            {
                this.Hide();
            }

            return;
        }

        var area = SystemParameters.WorkArea;
        // Fits the height to the work area, clamped to 300–410. For example, a work area 1040 high
        // gives min(410, 1016) = 410, and one 300 high gives max(300, 276) = 300.
        this.Height = Math.Max(300, Math.Min(410, area.Height - 24));
        // Anchors the window 12 units from the right edge, but never past the left edge. For
        // example, with Right 1920 and Width 380, Left = max(12, 1528) = 1528.
        this.Left = Math.Max(area.Left + 12, area.Right - this.Width - 12);
        this.Top = area.Top + 12;

        if (!this.IsVisible)
        {
            this.Show();
        }

        // Checked again once the window is visible, so a failure that only appears after showing
        // still hides it immediately.
        this.captureSafe = this.ApplyCaptureSafety();

        if (!this.captureSafe)
        {
            this.Hide();
            return;
        }

        // SWP_NOACTIVATE | SWP_SHOWWINDOW. The window's units are scaled to physical pixels.
        var dpi = VisualTreeHelper.GetDpi(this);
        // WPF positions are device-independent units, while SetWindowPos takes pixels. For
        // example, Left 1528 at DpiScaleX 1.5 becomes 2292. The call also re-asserts topmost
        // placement without activating the window.
        NativeMethods.SetWindowPos(
            this.hwnd,
            NativeMethods.HwndTopmost,
            (int)(this.Left * dpi.DpiScaleX),
            (int)(this.Top * dpi.DpiScaleY),
            (int)(this.Width * dpi.DpiScaleX),
            (int)(this.Height * dpi.DpiScaleY),
            0x0050u);
    }

    private void ConfigureNativeWindow()
    {
        if (this.hwnd == nint.Zero)
        {
            // Handle, unlike EnsureHandle, does not create the window, so before SourceInitialized
            // this stays zero and the method returns without changes.
            this.hwnd = new WindowInteropHelper(this).Handle;
        }

        if (this.hwnd == nint.Zero)
        {
            return;
        }

        // Reads the existing extended style and ORs in the new bits, so flags WPF already set are
        // kept.
        var extended = NativeMethods.GetWindowLongPtr(
                this.hwnd,
                NativeMethods.GWL_EXSTYLE).ToInt64();

        // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT
        extended |= NativeMethods.WS_EX_NOACTIVATE
                    | NativeMethods.WS_EX_TOOLWINDOW
                    | NativeMethods.WS_EX_TRANSPARENT;

        NativeMethods.SetWindowLongPtr(
            this.hwnd,
            NativeMethods.GWL_EXSTYLE,
            new nint(extended));
        // Refreshes the flag after the style change, so it always reflects the latest exclusion
        // attempt.
        this.captureSafe = this.ApplyCaptureSafety();
    }

    private bool ApplyCaptureSafety()
    {
        if (this.hwnd == nint.Zero)
        {
            return false;
        }

        // Runtime capture-safety confirmation.
        var affinityApplied = NativeMethods.SetWindowDisplayAffinity(
            this.hwnd,
            NativeMethods.WdaExcludeFromCapture);

        // Reads the affinity back, because a successful set call alone does not prove the
        // requested value is in effect.
        var affinityConfirmed =
            NativeMethods.GetWindowDisplayAffinity(
                    this.hwnd,
                    out var affinity)
                && affinity == NativeMethods.WdaExcludeFromCapture;

        var duplicationExcluded =
            NativeMethods.ExcludeWindowFromDesktopDuplication(this.hwnd);

        // Marks the window with a named property holding 1, and the next step reads it back to
        // confirm the mark.
        var appExcludePropertySet = NativeMethods.SetProp(
            this.hwnd,
            "GaldetoCaptureExcludedV1",
            new nint(1));

        var appExcludeConfirmed =
            NativeMethods.GetProp(
                this.hwnd,
                "GaldetoCaptureExcludedV1")
            == new nint(1);

        // True only when every one of the five steps succeeded.
        return affinityApplied
            && affinityConfirmed
            && duplicationExcluded
            && appExcludePropertySet
            && appExcludeConfirmed;
    }

    private void HandleSourceInitialized(object sender, EventArgs e)
    {
        this.ConfigureNativeWindow();
    }

    private static WpfControls.Border CandidateRow(
        int rank,
        string value,
        string type,
        string route,
        double score,
        double utility,
        double threshold,
        double margin,
        bool show)
    {
        // Three foreground tints: one when the candidate would show, and for the rest, one for a
        // margin of zero or more and one for a negative margin.
        var color = show
            ? Color.FromRgb(91, 196, 132)
            : margin >= 0
                ? Color.FromRgb(116, 190, 244)
                : Color.FromRgb(238, 126, 132);

        var main = Text($"{rank}. {value}", 12,
            Color.FromRgb(237, 242, 249));
        main.FontWeight = FontWeights.SemiBold;
        main.TextTrimming = TextTrimming.CharacterEllipsis;

        // The margin format keeps an explicit sign. For example, 0.4 shows "+0.4", -0.25 shows
        // "-0.25", and exactly 0 shows "0".
        var detail = Text(
            $"score {score:0.##} · utility {utility:0.##} · " +
            $"threshold {threshold:0.##} · margin {margin:+0.##;-0.##;0} " +
            $"{(show ? "· SHOW" : "")}",
            10,
            color);

        var meta = Text(
            $"{type.ToLowerInvariant()} · {route.ToLowerInvariant()}",
            9,
            Color.FromRgb(143, 157, 177));

        var panel = new WpfControls.StackPanel();
        panel.Children.Add(main);
        panel.Children.Add(detail);
        panel.Children.Add(meta);

        return Box(panel, show
            ? Color.FromRgb(25, 55, 48)
            : Color.FromRgb(23, 29, 40));
    }

    private static WpfControls.Border GatheredRow(
        string value,
        string type,
        string route,
        string support,
        string lifecycle,
        int episodes)
    {
        // Long values are cut with an ellipsis at the 350-unit MaxWidth that Text sets, instead of
        // widening the row.
        var main = Text(value, 11,
            Color.FromRgb(224, 231, 241));
        main.TextTrimming = TextTrimming.CharacterEllipsis;

        var meta = Text(
            $"{type.ToLowerInvariant()} · {route.ToLowerInvariant()} · " +
            $"{support.ToLowerInvariant()} · {lifecycle.ToLowerInvariant()} · " +
            $"{episodes} episode{(episodes == 1 ? "" : "s")}",
            9,
            Color.FromRgb(131, 145, 166));

        var panel = new WpfControls.StackPanel();
        panel.Children.Add(main);
        panel.Children.Add(meta);

        return Box(panel, Color.FromRgb(20, 26, 36), bottom: 3);
    }

    /// <summary>
    /// bottom sets the gap below each row: 6 for candidate rows by default, and 3 for the more
    /// compact gathered rows.
    /// </summary>
    private static WpfControls.Border Box(
        UIElement child,
        Color background,
        double bottom = 6)
    {
        return new WpfControls.Border
        {
            Background = new SolidColorBrush(background),
            BorderBrush = new SolidColorBrush(Color.FromRgb(44, 55, 72)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 4, 7, 4),
            Margin = new Thickness(0, 0, 0, bottom),
            Child = child
        };
    }

    private static WpfControls.TextBlock Section(string value)
    {
        var text = Text(value, 10, Color.FromRgb(114, 158, 212));
        text.FontWeight = FontWeights.Bold;
        text.Margin = new Thickness(0, 2, 0, 4);
        return text;
    }

    private static WpfControls.TextBlock Empty(string value)
    {
        var text = Text(value, 11, Color.FromRgb(123, 137, 158));
        text.Margin = new Thickness(8, 4, 8, 12);
        return text;
    }

    private static WpfControls.TextBlock Text(
        string value,
        double size,
        Color color)
    {
        return new WpfControls.TextBlock
        {
            Text = value,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = size,
            Foreground = new SolidColorBrush(color),
            TextWrapping = TextWrapping.NoWrap,
            MaxWidth = 350
        };
    }

    private static string? BoundedText(
        JsonElement value,
        string property,
        int maximum,
        bool allowEmpty = false)
    {
        if (!value.TryGetProperty(property, out var item)
            || item.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var text = item.GetString();

        // A null result means "use the caller's fallback". allowEmpty lets an empty string
        // through, and the maximum length rejects the value outright instead of truncating it.
        return text is not null
               && text.Length <= maximum
               && (allowEmpty || text.Length > 0)
            ? text
            : null;
    }

    private static int Integer(JsonElement value, string property)
    {
        // Values that are absent, non-integer, outside the Int32 range or negative all become 0.
        // For example, 3.5 or -2 reads as 0.
        return value.TryGetProperty(property, out var item)
               && item.TryGetInt32(out var result)
               && result >= 0
            ? result
            : 0;
    }

    private static double Number(JsonElement value, string property)
    {
        // NaN and infinities become 0, so the format strings never print them.
        return value.TryGetProperty(property, out var item)
               && item.TryGetDouble(out var result)
               && double.IsFinite(result)
            ? result
            : 0;
    }

    private static string Quote(string value)
    {
        // Replaces each CR and LF with a space so the prefix cannot break the status line layout.
        // For example, "a\r\nb" becomes "a  b" inside the quotes.
        return "“" + value
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal) + "”";
    }
}
