/*
 * Shows where a remembered suggestion came from as a three-column grid: an optional app icon, a
 * label trimmed with an ellipsis, and an age such as "5 min ago". SetSource sets the text, tooltip
 * and automation name at once, then asks the shared icon cache for an icon. It applies a result
 * that is already cached on the spot; otherwise UpdateAsync awaits it and marshals Apply back to
 * the dispatcher. A generation counter lets Apply drop icons that arrive for an earlier SetSource
 * call. SourceCaptionSelfTest checks icon key normalization, candidate icon keys, late-icon
 * handling and caption layout in overlay rows, and renders a preview PNG.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Galdeto.IntelliSense.Host;

internal sealed class SourceCaption : Grid
{
    private readonly TextBlock label;
    private readonly TextBlock age;
    /// <summary>
    /// Incremented by each SetSource call; Apply ignores any result whose captured version no
    /// longer matches.
    /// </summary>
    private int generation;
    internal bool HasIcon => icon.Source is not null;
    internal string Label => label.Text;
    /// <summary>
    /// The muted brush is frozen and shared by label and age. When prominent, only the label is
    /// switched to the theme's main text colour and SemiBold.
    /// </summary>
    internal void SetTheme(IntellisenseVisualTheme theme, bool prominent = false)
    {
        SolidColorBrush foreground = new(theme.MutedText); foreground.Freeze();
        label.Foreground = age.Foreground = foreground;
        if (prominent) { label.Foreground = new SolidColorBrush(theme.Text); }
        label.FontWeight = prominent ? FontWeights.SemiBold : FontWeights.Normal;
    }
    /// <summary>
    /// Stays collapsed, and keeps the label's column at zero width, until an icon is applied.
    /// </summary>
    private readonly Image icon = new()
    {
        Width = 16, Height = 16, Stretch = Stretch.Uniform,
        VerticalAlignment = VerticalAlignment.Center,
        Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 5, 0)
    };
    /// <summary>
    /// Kept equal to the tooltip and the automation name, so tests and screen readers see the same
    /// text.
    /// </summary>
    internal string AccessibleText { get; private set; } = "";
    /// <summary>
    /// The age text uses ageFontSize when given, otherwise fontSize, and starts with the label's
    /// brush instance.
    /// </summary>
    internal SourceCaption(IntellisenseVisualTheme theme, double fontSize = 10.5,
        double? ageFontSize = null)
    {
        MinHeight = 16;
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The star column takes the remaining width so that long names trim with an ellipsis,
        // while the auto age column stays whole.
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        label = new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontSize = fontSize,
            Foreground = new SolidColorBrush(theme.MutedText),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        age = new TextBlock
        {
            FontFamily = label.FontFamily, FontSize = ageFontSize ?? fontSize,
            Foreground = label.Foreground,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0)
        };
        SetColumn(icon, 0); SetColumn(label, 1); SetColumn(age, 2);
        Children.Add(icon); Children.Add(label); Children.Add(age);
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
    }
    internal void SetSource(string? applicationId, string? title, string? observedAt, string? iconKey)
    {
        int version = ++generation;
        string app = applicationId?.Trim() ?? "";
        // Uses the trimmed title, then the application id, then a fixed fallback when both are
        // blank.
        string name = string.IsNullOrWhiteSpace(title) ? app : title.Trim();
        if (name.Length == 0) { name = "Remembered source"; }
        string elapsed = Age(observedAt);
        string accessibleName = name;
        if (app.Length > 0 && !name.Contains(app, StringComparison.OrdinalIgnoreCase))
        {
            accessibleName += " · " + app;
        }
        AccessibleText = accessibleName + (elapsed.Length > 0 ? " · " + elapsed : "");
        ToolTip = AccessibleText;
        AutomationProperties.SetName(this, AccessibleText);
        // Clears the previous source's icon so that it isn't shown beside the new text while the
        // lookup runs.
        icon.Source = null; icon.Visibility = Visibility.Collapsed;
        label.Text = accessibleName;
        age.Text = elapsed.Length > 0 ? "· " + elapsed : "";
        age.Visibility = elapsed.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The explicit icon key takes precedence over the application id.
        var task = ApplicationIconCache.Shared.GetAsync(iconKey ?? applicationId);
        // A lookup that has already completed is applied synchronously. Otherwise the task is
        // handed to UpdateAsync without being awaited here.
        if (task.IsCompletedSuccessfully) { Apply(task.Result, version, name, elapsed); return; }
        _ = UpdateAsync(task, version, name, elapsed);
    }
    /// <summary>
    /// Returns "" for null or unparsable input. Times in the future give a negative delta and so
    /// "just now". The Max(1, …) guard matters in the minutes branch: 50 seconds truncates to 0
    /// minutes but shows "1 min ago". 90 minutes gives "1 h ago", and 25 hours gives "1 d ago".
    /// </summary>
    internal static string Age(string? observedAt)
    {
        if (!DateTimeOffset.TryParse(observedAt, out DateTimeOffset observed)) { return ""; }
        TimeSpan delta = DateTimeOffset.UtcNow - observed;
        if (delta.TotalSeconds < 45) { return "just now"; }
        if (delta.TotalMinutes < 60) { return $"{Math.Max(1, (int)delta.TotalMinutes)} min ago"; }
        if (delta.TotalHours < 24) { return $"{Math.Max(1, (int)delta.TotalHours)} h ago"; }
        return $"{Math.Max(1, (int)delta.TotalDays)} d ago";
    }
    /// <summary>
    /// A successful icon lookup replaces the app suffix in the label with just the name. It
    /// rebuilds the tooltip and accessible text as name · the icon's own name · age. A null result
    /// leaves the text-only caption untouched.
    /// </summary>
    private void Apply(ApplicationIconCache.Icon? loaded, int version, string name, string elapsed)
    {
        if (version != generation || loaded is null) { return; }
        icon.Source = loaded.Image; icon.Visibility = Visibility.Visible;
        label.Text = name;
        ToolTip = name + " · " + loaded.Name + (elapsed.Length > 0 ? " · " + elapsed : "");
        AccessibleText = (string)ToolTip;
        AutomationProperties.SetName(this, AccessibleText);
    }
    private async Task UpdateAsync(Task<ApplicationIconCache.Icon?> task, int version,
        string name, string elapsed)
    {
        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
            // Apply is sent through Dispatcher.InvokeAsync.
            ApplicationIconCache.Icon? loaded = await task.ConfigureAwait(false);
            if (!Dispatcher.HasShutdownStarted)
            {
                await Dispatcher.InvokeAsync(() => Apply(loaded, version, name, elapsed));
            }
        }
        catch { }
    }
}

internal static class SourceCaptionSelfTest
{
    /// <summary>
    /// Checks that keys are lowercased with ".exe" removed, and that UNC paths, URLs and
    /// 129-character names yield null. It also checks that a candidate's icon key follows whichever
    /// recall source is selected, and that plain completions keep both sources.
    /// </summary>
    internal static void AssertProtocol()
    {
        Require(ApplicationIconCache.NormalizeKey("Chrome.EXE") == "chrome", "process_key");
        Require(ApplicationIconCache.NormalizeKey("\\\\server\\icon.exe") is null &&
            ApplicationIconCache.NormalizeKey("https://example.org/icon") is null &&
            ApplicationIconCache.NormalizeKey(new string('x', 129)) is null, "local_identity_only");
        PreparedSuggestion suggestion = HybridCompletionSelfTest.Suggestion();
        RecallSourceReference first = suggestion.Selected.EffectiveRecallSources[0] with { ApplicationIconKey = "chrome" };
        RecallSourceReference second = suggestion.Selected.EffectiveRecallSources[1] with { ApplicationIconKey = "notepad" };
        PreparedCandidate candidate = suggestion.Selected with { RecallSources = [first, second] };
        Require(candidate.SourceIconKey == "chrome" && candidate.WithRecallSource(second).SourceIconKey == "notepad",
            "icon_follows_occurrence");
        PreparedCandidate plain = HybridCompletionSelfTest.Suggestion(plainCompletion: true).Selected;
        Require(plain.PlainCompletion && plain.IsRecallOccurrence &&
            plain.EffectiveRecallSources.Count == 2 &&
            plain.WithRecallSource(second).PlainCompletion,
            "plain_caption_retains_source_identity");
        Require(!suggestion.Selected.PlainCompletion, "source_caption_default");
    }
    /// <summary>
    /// For each theme, starts an explorer lookup and then immediately switches the caption to an
    /// unknown app. The late explorer icon must then be dropped by the generation check. Setting
    /// explorer again must apply the cached icon synchronously, and "EXPLORER.exe" must return the
    /// same task instance, so no second lookup happens.
    /// </summary>
    internal static void AssertVisual()
    {
        foreach (IntellisenseVisualTheme theme in new[] { IntellisenseVisualTheme.Light,
            IntellisenseVisualTheme.Dark })
        {
            SourceCaption caption = new(theme) { Width = 260 };
            caption.SetSource("File Explorer", "Earlier folder",
                DateTimeOffset.UtcNow.ToString("O"), "explorer");
            var task = ApplicationIconCache.Shared.GetAsync("explorer");
            caption.SetSource("Unknown app", "New document",
                DateTimeOffset.UtcNow.ToString("O"), "missing-app-galdeto-fixture");
            Wait(task);
            Require(caption.Label.Contains("New document") && !caption.HasIcon,
                "late_icon_cannot_relabel_source");
            caption.SetSource("File Explorer", "Quarterly report",
                DateTimeOffset.UtcNow.AddMinutes(-5).ToString("O"), "explorer");
            Require(caption.HasIcon && caption.Label == "Quarterly report" &&
                caption.AccessibleText.Contains("5 min ago"), "cached_icon_and_caption");
            Require(task == ApplicationIconCache.Shared.GetAsync("EXPLORER.exe"),
                "cached_no_repeat_extraction");
            caption.Measure(new Size(260, 40));
            caption.Arrange(new Rect(0, 0, 260, 20));
            Require(caption.DesiredSize.Width <= 260 && caption.DesiredSize.Height <= 24,
                "compact_caption");
            SuggestionOverlay overlay = new(theme.Name, false);
            try
            {
                PreparedSuggestion suggestion = HybridCompletionSelfTest.Suggestion();
                // Looks for a SourceCaption inside any Grid that is a direct child of the row's
                // inner Grid.
                bool HasCaption(Border row) => ((Grid)((Decorator)row).Child).Children.OfType<Grid>()
                    .SelectMany(grid => grid.Children.OfType<SourceCaption>()).Any();
                Border plain = overlay.BuildRow(suggestion.Selected with { PlainCompletion = true },
                    false, false, 1, 2, true, false, false);
                Border sourced = overlay.BuildRow(suggestion.Selected, false, false, 2, 2,
                    true, false, false);
                Border unrelated = overlay.BuildRow(suggestion.Selected with { PlainCompletion = true },
                    false, false, 1, 1, false, false, false);
                Border expanded = overlay.BuildRow(suggestion.Selected with { PlainCompletion = true },
                    false, false, 1, 2, true, true, false);
                // A row for a plain completion normally has no caption. The rows built with the
                // sixth or seventh argument changed must still show one, and the expanded row must
                // name its source to automation.
                Require(!HasCaption(plain) && HasCaption(sourced) && HasCaption(unrelated), "word_caption_only");
                Require(HasCaption(expanded) &&
                    AutomationProperties.GetName(expanded).Contains("Source:"),
                    "expanded_source_caption");
                Require(!AutomationProperties.GetName(plain).Contains("Source:") &&
                    AutomationProperties.GetName(sourced).Contains("Source:") &&
                    AutomationProperties.GetName(plain).Contains("Right to inspect a source"),
                    "accessible_plain_word");
                // Measuring both rows at the same size shows that the plain row reserves no blank
                // space for a missing caption.
                plain.Measure(new Size(360, 200));
                sourced.Measure(new Size(360, 200));
                Require(plain.DesiredSize.Height < sourced.DesiredSize.Height,
                    "no_empty_caption_space");
            }
            finally { overlay.Close(); }
        }
    }
    /// <summary>
    /// Warms the cache for both preview icons first so that they are drawn on the first render. It
    /// then builds three candidates positioned relative to the work rectangle from
    /// MonitorMetrics(0, 0): two with cached icons and one whose icon key doesn't resolve. Finally
    /// it shows the rows and the recall reader and writes the inspection PNG to output.
    /// </summary>
    internal static void Preview(string output, string theme)
    {
        NativeMethods.EnsurePerMonitorV2();
        Wait(ApplicationIconCache.Shared.GetAsync("chrome"));
        Wait(ApplicationIconCache.Shared.GetAsync("notepad"));
        NativeMethods.Rect monitor = NativeMethods.MonitorMetrics(0, 0).work;
        PreparedSuggestion suggestion = HybridCompletionSelfTest.Suggestion();
        RecallSourceReference first = suggestion.Selected.EffectiveRecallSources[0] with
        { ApplicationId = "Chrome", ApplicationIconKey = "chrome", DisplaySource = "Project notes — ChatGPT" };
        RecallSourceReference second = suggestion.Selected.EffectiveRecallSources[1] with
        { ApplicationId = "Notepad", ApplicationIconKey = "notepad", DisplaySource = "meeting-notes.txt" };
        PreparedCandidate candidate = suggestion.Selected.WithRecallSource(first) with { RecallSources = [first, second] };
        PreparedSuggestion preview = suggestion with
        {
            DisplayCandidateIndices = [0, 1, 2], TotalCandidateCount = 3,
            Candidates = [candidate, candidate.WithRecallSource(second) with { ExactCandidate = "Aneta" },
                candidate with { ExactCandidate = "Anita", ApplicationId = "Unknown app",
                    DisplaySource = "Quarterly report.docx", RecallSources = [first with { ApplicationIconKey = "missing-app-galdeto-fixture" }] }],
            CaretBounds = new(monitor.Left + 220, monitor.Top + 160, 1, 20),
            FieldBounds = new(monitor.Left + 160, monitor.Top + 120, 600, 250),
            WindowBounds = new(monitor.Left, monitor.Top, monitor.Right - monitor.Left, monitor.Bottom - monitor.Top)
        };
        SuggestionOverlay overlay = new(theme, false);
        try
        {
            Require(overlay.InitializeCaptureSafety() && overlay.ShowSuggestion(preview, 0, 3, null, false, false),
                "preview_rows");
            RecallSourceView view = HybridCompletionSelfTest.View("a") with
            { ApplicationId = first.ApplicationId, ApplicationIconKey = first.ApplicationIconKey, DisplaySource = first.DisplaySource };
            RecallSelectionSession selected = new(preview, candidate, 0, view,
                new KeyboardEpochTarget(11, 12, 13, 14u, 15), 1, 0u);
            Require(overlay.ShowRecallSource(selected), "preview_reader");
            overlay.RenderInspectionPng(output);
        }
        finally { overlay.Close(); }
    }
    /// <summary>
    /// Polls for up to 8 seconds, pumping the dispatcher every 10 ms so that continuations posted
    /// to this thread can run. The final Pump lets dispatcher work queued by a just-completed
    /// lookup run before the caller checks the caption.
    /// </summary>
    private static void Wait(Task<ApplicationIconCache.Icon?> task)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(8);
        while (!task.IsCompleted && DateTime.UtcNow < deadline) { Pump(); Thread.Sleep(10); }
        Require(task.IsCompleted, "lookup_timeout");
        Pump();
    }
    private static void Pump()
    {
        // The nested frame runs all higher-priority queued work and exits once the ApplicationIdle
        // callback clears Continue.
        DispatcherFrame frame = new(); Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() => frame.Continue = false));
        Dispatcher.PushFrame(frame);
    }
    private static void Require(bool condition, string reason)
    {
        // Prefixes every reason so that failures from this self-test can be told apart from other
        // checks.
        if (!condition) { throw new InvalidOperationException("source_caption_" + reason); }
    }
}
