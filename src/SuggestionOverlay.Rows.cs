/*
 * Builds and inspects the rows of the suggestion popup. Each candidate becomes a rounded Border
 * around a three-column Grid: a selection rail, a candidate column with an optional source
 * caption, and a successor arrow, plus an accessibility name built from the candidate's state.
 * Static helpers choose which slice of candidates is shown (at most six rows around the
 * selection), the visual order of rows when the popup sits above, and which way arrow keys move.
 * Field-recall mode replaces the rows with a single recall button, or a close header plus an empty
 * message, and then uses the same placement path. The self-test readers walk the row tree that
 * BuildRow produces, so changing that layout changes what they find.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Galdeto.IntelliSense.Host;

internal sealed partial class SuggestionOverlay : Window
{
    /// <summary>Returns whether the exact expected row count and shell markers are present for direct native-render self-test.</summary>
    internal bool NonActionableShellForSelfTest(int expectedRows, string expectedFirstCandidate, HoldVisualStateForSelfTest before)
    {
        // Fails fast unless the window is shown in non-actionable shell mode with exactly the
        // expected number of children, counted before any type filtering.
        if (!IsVisible || !nonActionableShell || rows.Children.Count != expectedRows)
        {
            return false;
        }
        var borders = rows.Children.OfType<Border>().ToArray();
        // Every Border row must be labelled as updating and must carry no accept instructions. Its
        // primary text is reached through the row Grid, then its first inner Grid (the candidate
        // column), then that column's first TextBlock, matching BuildRow's layout, and it must be
        // non-empty.
        if (!borders.All(row => AutomationProperties.GetName(row).Contains("Suggestion is updating", StringComparison.Ordinal) && !AutomationProperties.GetName(row).Contains("Press Tab", StringComparison.Ordinal) && !AutomationProperties.GetName(row).Contains("Applies automatically", StringComparison.Ordinal) && row.Child is Grid rowGrid && rowGrid.Children.OfType<Grid>().FirstOrDefault() is { } candidateColumn && candidateColumn.Children.OfType<TextBlock>().FirstOrDefault() is { } primary && primary.Text.Length > 0))
        {
            return false;
        }
        // Header and footer automation names must match the updating wording exactly, using
        // ordinal comparison.
        if (AutomationProperties.GetName(countText) != "Suggestion count updating." || AutomationProperties.GetName(navigationText) != "Suggestion navigation unavailable while updating." || AutomationProperties.GetName(footer) != "Suggestions updating.")
        {
            return false;
        }
        // The expected candidate may appear in any row; it need not be the first in visual order.
        if (!borders.Any(row => row.Child is Grid rowGrid && rowGrid.Children.OfType<Grid>().FirstOrDefault() is { } candidateColumn && candidateColumn.Children.OfType<TextBlock>().FirstOrDefault() is { } primary && primary.Text == expectedFirstCandidate))
        {
            return false;
        }
        // Finally, the rendered state must equal the snapshot taken before, so the shell must not
        // have repainted rows or changed the count, navigation or footer.
        return VisualHoldMatchesForSelfTest(before);
    }

    /// <summary>
    /// Assumes BuildRow's layout: Child is a Grid with at least one Border and one Grid child.
    /// Otherwise the cast or First() throws.
    /// </summary>
    private RowVisualStateForSelfTest CaptureRowVisualStateForSelfTest(Border row)
    {
        var grid = (Grid)row.Child;
        var rail = grid.Children.OfType<Border>().First();
        var candidateColumn = grid.Children.OfType<Grid>().First();
        var primary = candidateColumn.Children.OfType<TextBlock>().First();
        // The successor arrow is the grid's only direct TextBlock. When there is none, fixed
        // defaults stand in, so rows without an arrow still compare equal. More than one such
        // TextBlock throws.
        var suffix = grid.Children.OfType<TextBlock>().SingleOrDefault();
        return new(primary.Text, primary.FontWeight, primary.Foreground, row.Background, rail.Background, suffix?.Text ?? "", suffix?.FontWeight ?? FontWeights.Normal, suffix?.Foreground ?? System.Windows.Media.Brushes.Transparent);
    }

    private bool VisualHoldMatchesForSelfTest(HoldVisualStateForSelfTest before)
    {
        // Rows are compared in order with their default equality, so a reordering counts as a
        // change. The footer is compared by visibility only.
        var after = VisualHoldStateForSelfTest();
        return after.Rows.SequenceEqual(before.Rows) && after.CountText == before.CountText && after.NavigationText == before.NavigationText && after.FooterVisibility == before.FooterVisibility;
    }
    /// <summary>
    /// Throws when nothing is supplied or the selection is out of range. Row count is clamped to
    /// 1..6 and to the supplied count. The start centres the selection, then is clamped so the
    /// window stays inside the list. Example: supplied 10, selected 8, requested 5 gives count 5,
    /// start clamp(6, 0, 5) = 5, and selection offset 3.
    /// </summary>
    internal static ViewportProjection ProjectViewport(int suppliedCount, int selectedIndex, int requestedRows, int totalCount)
    {
        if (suppliedCount < 1 || selectedIndex < 0 || selectedIndex >= suppliedCount) throw new ArgumentOutOfRangeException(nameof(selectedIndex));
        var count = Math.Min(Math.Clamp(requestedRows, 1, 6), suppliedCount);
        var start = Math.Clamp(selectedIndex - count / 2, 0, suppliedCount - count);
        // The reported total never drops below the supplied count, even when totalCount is
        // smaller.
        return new ViewportProjection(start, count, selectedIndex - start, Math.Max(suppliedCount, totalCount));
    }

    /// <summary>
    /// Returns list indexes in the order rows are drawn. When the popup is placed above, they are
    /// reversed, so the list runs bottom to top.
    /// </summary>
    internal static IReadOnlyList<int> VisualIndexes(ViewportProjection viewport, bool placeAbove)
    {
        var indexes = Enumerable.Range(viewport.Start, viewport.Count).ToArray();
        if (placeAbove) Array.Reverse(indexes);
        return indexes;
    }
    /// <summary>
    /// Because above-placed rows are reversed, Up must step forward (+1) there and backward (-1)
    /// below, keeping arrow keys matched to on-screen direction.
    /// </summary>
    internal static int NavigationDelta(bool placeAbove, bool up) => placeAbove ? (up ? 1 : -1) : (up ? -1 : 1);

    private void ConfigureNativeWindow()
    {
        // The handle is resolved lazily. Without one the method does nothing, so it must run again
        // once the handle exists.
        if (hwnd == IntPtr.Zero) hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        // The message hook is added at most once, guarded by the flag.
        if (!nativeReaderHookInstalled && HwndSource.FromHwnd(hwnd) is { } source) { source.AddHook(ReaderWindowMessage); nativeReaderHookInstalled = true; }
        // Tool/no-activate styles keep keyboard focus and taskbar presence on the editor.
        var style = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE).ToInt64();
        // WS_EX_TRANSPARENT makes the window click-through, while no-activate and tool-window keep
        // it out of activation and the taskbar.
        style |= NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_TRANSPARENT;
        // Memory style needs pointer input, so the click-through bit is removed and WPF hit
        // testing is enabled.
        if (memoryStyle) { style &= ~NativeMethods.WS_EX_TRANSPARENT; IsHitTestVisible = true; }
        NativeMethods.SetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE, new IntPtr(style));
        NativeMethods.ApplyImmersiveDarkMode(hwnd, theme.IsDark);
        captureSafe = ApplyCaptureSafety();
    }

    /// <summary>
    /// Returns false without a handle. Otherwise it times the native call and adds the elapsed
    /// milliseconds to presentationCaptureMs across calls, whatever the call's result.
    /// </summary>
    private bool ApplyCaptureSafety()
    {
        if (hwnd == IntPtr.Zero) return false;
        long started = Stopwatch.GetTimestamp();
        var applied = NativeMethods.ApplyPresentationCaptureSafety(hwnd);
        presentationCaptureMs += Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        return applied;
    }

    internal Border BuildRow(PreparedCandidate candidate, bool selected, bool automatic, int position, int total, bool wordCompletion, bool recallExpanded = false, bool memoryExpression = false)
    {
        // Memory-expression rows are built entirely by memoryVisuals, so none of the layout or
        // automation naming below applies to them.
        if (memoryExpression) return memoryVisuals.Row(candidate, selected, SourceMetadata(candidate.ApplicationId, candidate.DisplaySource, candidate.ObservedAt), position, total);
        var visibleText = ProjectCandidateDisplay(candidate);
        var candidateText = CandidateText(candidate, visibleText, automatic);
        // A single star column; a second auto row is added only when a recall source caption
        // follows.
        var candidateColumn = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } }, RowDefinitions = { new RowDefinition { Height = GridLength.Auto } } };
        Grid.SetColumn(candidateText, 0); Grid.SetRow(candidateText, 0);
        candidateColumn.Children.Add(candidateText);
        // Plain word completions with an expected prefix show no source unless recall is expanded.
        // An empty sourceText also suppresses the caption and the spoken source below.
        var sourceText = wordCompletion && candidate.PlainCompletion && candidate.ExpectedPrefix.Length > 0 && !recallExpanded
            ? "" : SourceMetadata(candidate.ApplicationId, candidate.DisplaySource, candidate.ObservedAt);
        if (candidate.IsRecallOccurrence && sourceText.Length > 0)
        {
            candidateColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var sourceCaption = new SourceCaption(theme, 10.5, null)
            { MaxWidth = 330, Margin = new Thickness(0, 2, 0, 0) };
            sourceCaption.SetSource(candidate.ApplicationId, candidate.DisplaySource, candidate.ObservedAt, candidate.SourceIconKey);
            Grid.SetColumn(sourceCaption, 0); Grid.SetRow(sourceCaption, 1);
            candidateColumn.Children.Add(sourceCaption);
        }
        // The rail keeps its width when unselected (transparent), so text does not shift as the
        // selection moves.
        var selectionRail = new Border
        {
            Width = SelectionRailWidth, Height = 18, CornerRadius = new CornerRadius(2),
            Background = selected ? Brush(theme.Accent) : System.Windows.Media.Brushes.Transparent,
            Margin = new Thickness(1, 0, 7, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // The arrow is shown only for non-recall candidates with a successor. Without it, the
        // column narrows to 7 and keeps a small right gap.
        var hasSuccessor = candidate.HasImmediateSuccessor && !candidate.IsRecallOccurrence;
        var successorMark = new TextBlock
        {
            Text = hasSuccessor ? "→" : "", FontFamily = new System.Windows.Media.FontFamily("Segoe UI Symbol, Segoe UI"),
            FontSize = 15, FontWeight = FontWeights.Normal,
            Foreground = Brush(hasSuccessor ? theme.Accent : theme.MutedText), Width = hasSuccessor ? 20 : 7,
            TextAlignment = System.Windows.TextAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } } };
        Grid.SetColumn(selectionRail, 0); Grid.SetColumn(candidateColumn, 1); Grid.SetColumn(successorMark, 2);
        // Child order matters: the self-test readers take the first Border as the rail, the first
        // Grid as the candidate column, and the lone TextBlock as the arrow.
        grid.Children.Add(selectionRail); grid.Children.Add(candidateColumn); grid.Children.Add(successorMark);
        var row = new Border { MinHeight = MinimumRowHeight, Background = selected ? Brush(theme.SelectedSurface) : System.Windows.Media.Brushes.Transparent, CornerRadius = new CornerRadius(6), Padding = new Thickness(4, 2, 5, 2), Child = grid };
        // Each spoken fragment starts with a space and ends with a period so they concatenate
        // cleanly. A recall typo correction reads "Near memory match." in preference to the
        // generic correction text.
        var vagueReason = candidate.IsRecallOccurrence && candidate.ActionKind == "CONTEXT_TYPO_CORRECTION" ? " Near memory match." : candidate.IsCorrection ? " Suggested correction." : "";
        var autoReason = automatic ? " Applies automatically when the word ends." : "";
        var usageReason = candidate.HasImmediateSuccessor ? $" Has learned successor{(candidate.SuccessorCount > 1 ? "s" : "")}." : "";
        // The spoken instruction depends on mode: word completions mention Right only when recall
        // sources exist, and recall occurrences ask for an arrow key instead of Tab.
        var adaptiveAction = wordCompletion
            ? candidate.EffectiveRecallSources.Count > 0 ? " Press Tab to accept the word, or Right to inspect a source."
            : " Press Tab to accept the word."
            : candidate.IsRecallOccurrence ? " Press an arrow key to inspect this source." : " Press Tab to accept.";
        // Example name: "foo. 2 of 5. Source: Notes  ·  3 min ago. Press Tab to accept." The
        // source is spoken for word completions only when the candidate is a recall occurrence.
        var sourceReason = sourceText.Length > 0 && (!wordCompletion || candidate.IsRecallOccurrence) ? $" Source: {sourceText}." : "";
        AutomationProperties.SetName(row, $"{visibleText}. {position} of {total}.{sourceReason}{vagueReason}{autoReason}{usageReason}{adaptiveAction}");
        return row;
    }

    /// <summary>
    /// Joins the display source, the application id and a relative age with "  ·  ". The result is
    /// empty when all three are missing or unparseable.
    /// </summary>
    private static string SourceMetadata(string applicationId, string displaySource, string observedAt)
    {
        var sourceParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(displaySource)) sourceParts.Add(displaySource.Trim());
        // The application id is added only when not every one of its tokens already appears in the
        // display source.
        if (!string.IsNullOrWhiteSpace(applicationId) && !sourceParts.Any(part => SourceLabelContainsApplication(part, applicationId))) sourceParts.Add(applicationId.Trim());
        // The timestamp is parsed with the invariant culture and treated as UTC when it has no
        // offset. An unparseable value simply drops the age.
        if (DateTimeOffset.TryParse(observedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var observed))
        {
            var age = DateTimeOffset.UtcNow - observed;
            // Buckets: under 45 s gives "just now", then whole minutes, hours and days, floored
            // but never below 1. Example: 90 s gives "1 min ago", 30 h gives "1 d ago". A future
            // timestamp has negative age and reads "just now".
            var when = age.TotalSeconds < 45 ? "just now" : age.TotalMinutes < 60 ? $"{Math.Max(1, (int)age.TotalMinutes)} min ago" : age.TotalHours < 24 ? $"{Math.Max(1, (int)age.TotalHours)} h ago" : $"{Math.Max(1, (int)age.TotalDays)} d ago";
            sourceParts.Add(when);
        }
        return string.Join("  ·  ", sourceParts);
    }


    /// <summary>
    /// A blank application counts as contained. Each string is split on its own non-alphanumeric
    /// characters. Example: "mail.client" yields mail and client, and the label "Client (Mail)"
    /// yields Client and Mail, which match case-insensitively, so the result is true.
    /// </summary>
    private static bool SourceLabelContainsApplication(string label, string applicationId)
    {
        var application = applicationId.Trim();
        if (application.Length == 0) return true;
        var separators = application.Where(character => !char.IsLetterOrDigit(character)).Distinct().ToArray();
        var labelSeparators = label.Where(character => !char.IsLetterOrDigit(character)).Distinct().ToArray();
        var labelTokens = label.Split(labelSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var applicationTokens = application.Split(separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // An application made only of separators yields no tokens and returns false.
        return applicationTokens.Length > 0 && applicationTokens.All(applicationToken => labelTokens.Any(labelToken => labelToken.Equals(applicationToken, StringComparison.OrdinalIgnoreCase)));
    }
    /// <summary>
    /// Returns the trimmed id only when it contains "://", a slash, a backslash, a space or a dot.
    /// It returns null for blank input, values over 160 characters, or values without such
    /// structure.
    /// </summary>
    private static string? HumanReadableResource(string resourceId)
    {
        if (string.IsNullOrWhiteSpace(resourceId)) return null;
        var value = resourceId.Trim();
        if (value.Length > 160) return null;
        var structuredResource = value.Contains("://", StringComparison.Ordinal) || value.Contains('\\') || value.Contains('/') || value.Contains(' ') || value.IndexOf('.') >= 0;
        var opaque = value.Length >= 24 && value.All(character => char.IsLetterOrDigit(character) || character is '-' or ':' or '_');
        return structuredResource && !opaque ? value : null;
    }

    /// <summary>
    /// Turns whitespace into visible glyphs. CRLF collapses to one ↵, a lone CR or LF becomes ↵, a
    /// tab becomes ⇥, and every other character becomes ␠. Example: "\r\n\t " gives "↵⇥␠".
    /// </summary>
    private static string VisibleSourceSeparator(string value)
    {
        var builder = new StringBuilder();
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (character == '\r') { if (index + 1 < value.Length && value[index + 1] == '\n') index++; builder.Append('↵'); }
            else if (character == '\n') builder.Append('↵');
            else if (character == '\t') builder.Append('⇥');
            else builder.Append('␠');
        }
        return builder.ToString();
    }


    /// <summary>
    /// Automatic candidates are semibold. Non-recall corrections use the accent colour. Text past
    /// 330 px is trimmed with an ellipsis.
    /// </summary>
    private TextBlock CandidateText(PreparedCandidate candidate, string visible, bool automatic) => new()
    {
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI"), FontSize = RowFontSize,
        FontWeight = automatic ? FontWeights.SemiBold : FontWeights.Medium, Foreground = Brush(candidate.IsCorrection && !candidate.IsRecallOccurrence ? theme.Accent : theme.Text), TextTrimming = TextTrimming.CharacterEllipsis,
        VerticalAlignment = System.Windows.VerticalAlignment.Center, MaxWidth = 330, Text = visible
    };

    internal static string ProjectCandidateDisplay(PreparedCandidate candidate) => CompactMiddle(candidate.ExactCandidate, MaximumVisibleCandidateElements);

    /// <summary>
    /// Counts text elements, so a base character is never split from its combining marks. Example
    /// with a limit of 20 and 30 elements: head = 8, tail = 11, giving 8 elements, then "…", then
    /// the last 11, 20 in all. The indexes in elements are string offsets where each element
    /// starts.
    /// </summary>
    private static string CompactMiddle(string value, int maximumElements)
    {
        var elements = StringInfo.ParseCombiningCharacters(value);
        if (elements.Length <= maximumElements) return value;
        var head = Math.Max(1, maximumElements / 2 - 2);
        var tail = Math.Max(1, maximumElements - head - 1);
        return value[..elements[head]] + "…" + value[elements[^tail]..];
    }

    /// <summary>
    /// Frozen brushes are read-only, so one instance can be shared without change notifications.
    /// </summary>
    private static SolidColorBrush Brush(System.Windows.Media.Color color) { var brush = new SolidColorBrush(color); brush.Freeze(); return brush; }

    private DropShadowEffect CardShadow() => new() { Color = theme.Shadow, BlurRadius = 10, ShadowDepth = 2, Opacity = theme.IsDark ? 0.46 : 0.30, Direction = 270, RenderingBias = RenderingBias.Performance };

    internal event Action<string, string>? FieldRecallActionRequested;
    /// <summary>
    /// True only while recall is shown, expanded and has no values.
    /// </summary>
    internal bool IsFieldRecallEmpty => fieldRecallVisible && fieldRecallPresentation is { Expanded: true, HasValues: false };
    private double DisplayMinimumWidth => fieldRecallVisible ? 64 : MinimumPopupWidth;
    private double DisplayMinimumHeight => fieldRecallVisible ? 28 : 48;
    private double PlacementInspectionHeight => fieldRecallVisible ? Math.Max(ContentSize.Height, TypingRowHeight) : 224;
    /// <summary>
    /// Clearing the presentation while recall is shown hides the popup at once. The header swap is
    /// skipped when Id, Label and HasValues are unchanged; Expanded is not compared.
    /// </summary>
    internal void SetFieldRecall(FieldRecallPresentation? value)
    {
        var old = fieldRecallPresentation; fieldRecallPresentation = value; if (value is null && fieldRecallVisible) ClearNow();
        if (old?.Id == value?.Id && old?.Label == value?.Label && old?.HasValues == value?.HasValues) return;
        if (memoryHeader is not Grid header) return;
        // The original first header child is saved on first use so it can be restored when the
        // value becomes null.
        defaultMemoryHeader ??= (FrameworkElement)header.Children[0];
        header.Children.RemoveAt(0);
        FrameworkElement replacement = value is null ? defaultMemoryHeader : FieldRecallButton(value);
        header.Children.Insert(0, replacement);
    }
    private System.Windows.Controls.Button FieldRecallButton(FieldRecallPresentation value)
    {
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Decorative paths have hit testing off so clicks land on the button.
        content.Children.Add(new System.Windows.Shapes.Path { Data = System.Windows.Media.Geometry.Parse("M1,14 L2,2 L8,6 Q12,4 16,6 L22,2 L23,14 Q12,22 1,14 Z"), Fill = memoryVisuals.MutedText, Width = 14, Height = 14, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(0,0,6,0), VerticalAlignment = System.Windows.VerticalAlignment.Center, IsHitTestVisible = false });
        content.Children.Add(new TextBlock { Text = value.Label, FontSize = 12, FontWeight = FontWeights.Medium, Foreground = memoryVisuals.MutedText, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        content.Children.Add(new System.Windows.Shapes.Path { Data = System.Windows.Media.Geometry.Parse("M1,2 L4,5 L7,2"), Stroke = memoryVisuals.MutedText, StrokeThickness = 1.2, Width = 8, Height = 6, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(6,0,0,0), VerticalAlignment = System.Windows.VerticalAlignment.Center, IsHitTestVisible = false });
        var button = PopupButton("", "", () => FieldRecallActionRequested?.Invoke("open", value.Id)); button.Content = content; button.Padding = new Thickness(6,4,6,4); button.Margin = new Thickness(0); button.MinHeight = 26;
        // Labels are lowercased for the tooltip and name, except "URLs", which keeps its casing.
        var tip = value.Label == "URLs" ? value.Label : value.Label.ToLowerInvariant(); button.ToolTip = value.HasValues ? "Show recently seen " + tip : "No " + tip + " seen yet"; ToolTipService.SetInitialShowDelay(button, 450);
        AutomationProperties.SetName(button, value.HasValues ? "Show recently seen " + tip : "No " + tip + " seen yet");
        AutomationProperties.SetAutomationId(button, "GaldetoFieldRecall"); return button;
    }
    internal bool ShowFieldRecall(FieldRecallPresentation value)
    {
        // Both field and window bounds are required; without them nothing is shown and false is
        // returned.
        if ((value.Owner.FieldBounds is not { } fieldBounds) || value.Owner.WindowBounds is null) return false;
        var empty = value.Expanded && !value.HasValues;
        // When the same recall (same Id, Label, HasValues and empty state) is already on screen,
        // only its position is updated; anything else forces a full rebuild.
        var canReplace = fieldRecallVisible && IsVisible && renderedFieldRecall is { } current && current.Id == value.Id && current.Label == value.Label && current.HasValues == value.HasValues && (current.Expanded && !current.HasValues) == empty;
        SetFieldRecall(value);
        if (canReplace) return RepositionVisible(fieldBounds, fieldBounds, value.Owner.WindowBounds, null);
        ClearNow(); fieldRecallPresentation = value; renderedFieldRecall = value; fieldRecallVisible = true;
        memoryStyle = false; SetMemoryStyle(true);
        popup.MinWidth = empty ? 240 : 64; popup.MaxWidth = TypingPopupWidth;
        popup.Padding = new Thickness(empty ? 7 : 2); popup.CornerRadius = new CornerRadius(8); popup.ShowMemoryEars = false; popup.Margin = new Thickness(0);
        // Clears suggestion interaction state so keys and actions do not act on a stale suggestion
        // while recall is shown.
        IsMemoryShell = false; nonActionableShell = false; displayedSuggestionId = null; interactionSuggestion = null; typingAssistActive = false;
        rows.Children.Clear();
        if (empty)
        {
            // The close button is docked right and added before the recall button, so the recall
            // button, as the DockPanel's last child, fills the remaining width.
            var header = new DockPanel(); var close = PopupButton("×", "Close remembered values", () => FieldRecallActionRequested?.Invoke("close", value.Id)); DockPanel.SetDock(close, System.Windows.Controls.Dock.Right); header.Children.Add(close); header.Children.Add(FieldRecallButton(value)); rows.Children.Add(header);
            rows.Children.Add(new TextBlock { Text = "No " + (value.Label == "URLs" ? value.Label : value.Label.ToLowerInvariant()) + " seen yet.", Foreground = memoryVisuals.MutedText, FontSize = 12, Margin = new Thickness(7, 8, 7, 10), TextWrapping = TextWrapping.Wrap, MaxWidth = 270 });
        }
        else rows.Children.Add(FieldRecallButton(value));
        RebuildCatalogBody(false);
        SetReaderHitTesting(true);
        SetPixelPlacementOwner(value.Owner.SurfaceId, value.Owner.FieldEpoch);
        // The layout is forced before placement so the measured content size used by
        // PreparePlacement is current.
        UpdateLayout();
        var placement = PreparePlacement(fieldBounds, fieldBounds, value.Owner.WindowBounds, null, true);
        return placement is not null && ApplyPlacement(placement, null);
    }
    /// <summary>
    /// Does nothing unless recall is visible; otherwise it leaves recall mode and reapplies memory
    /// style.
    /// </summary>
    private void ExitFieldRecallPresentation() { if (!fieldRecallVisible) return; fieldRecallVisible = false; memoryStyle = false; SetMemoryStyle(true); }
    internal (bool Visible, bool Empty, string? Title) FieldRecallStateForSelfTest() => (fieldRecallVisible && IsVisible, IsFieldRecallEmpty, fieldRecallPresentation?.Label);
    internal event Action<string, string, int>? PopupActionRequested;
    internal bool PopupMenuOpen => menuButtons.Count > 0;
    /// <summary>
    /// Pointer interaction is reported only in memory style, the one mode where the window is not
    /// click-through.
    /// </summary>
    internal bool PointerInteracting => memoryStyle && IsVisible && (popup.IsMouseOver || PopupMenuOpen);
}
