/*
 * Builds the source reader's chrome in code and checks it through the overlay. SourceReaderChrome
 * makes two kinds of element: a glyph button with a rounded template and hover, pressed and
 * disabled triggers, and a panel of key-badge hints with one combined automation name.
 * SourceReaderChromeSelfTest attaches counting handlers to the overlay's navigation, dismiss and
 * popup-action events. It then runs five scenarios, each showing a suggestion and then a recall
 * source, pumping the dispatcher, and checking the visual tree, text, colours, bounds and
 * foreground window. The handlers are always detached in a finally block.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Galdeto.IntelliSense.Host;

internal static class SourceReaderChrome
{
    /// <summary>
    /// Makes a 28x28 glyph button whose tooltip and automation name are both the label. Focusable
    /// and IsTabStop are false, so clicking it does not pull keyboard focus away from where the
    /// user is typing. The self-test checks this as close_preserves_writing_focus.
    /// </summary>
    internal static Button Button(IntellisenseVisualTheme theme, string glyph, string label, Action action, bool enabled = true)
    {
        // The template is a rounded Border whose background is template-bound to the button's
        // Background. The style setters and triggers below change Background, so without this
        // binding they would recolour a property nothing draws.
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(theme.Text)));
        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = border }));
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(theme.SelectedSurface)));
        // Only the HIGH_CONTRAST theme also swaps the hover foreground, to the system
        // highlight-text brush. Other themes keep theme.Text while hovered.
        if (theme.Name == "HIGH_CONTRAST")
        {
            hover.Setters.Add(new Setter(Control.ForegroundProperty, SystemColors.HighlightTextBrush));
        }
        style.Triggers.Add(hover);
        // Pressed is added after hover, so when the pointer is over a pressed button the pressed
        // setters win for the same properties. Later style triggers take precedence.
        var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(theme.Accent)));
        // The pressed foreground is white, except in HIGH_CONTRAST, which uses the system
        // highlight-text brush as hover does.
        pressed.Setters.Add(new Setter(Control.ForegroundProperty, theme.Name == "HIGH_CONTRAST" ? SystemColors.HighlightTextBrush : Brushes.White));
        style.Triggers.Add(pressed);
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        // Disabled buttons are only dimmed to 35% opacity. Their colours come from whichever other
        // setters apply.
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.35));
        style.Triggers.Add(disabled);

        var button = new Button
        {
            Content = glyph,
            ToolTip = label,
            Style = style,
            Width = 28,
            Height = 28,
            Focusable = false,
            IsTabStop = false,
            IsEnabled = enabled,
            Cursor = System.Windows.Input.Cursors.Hand,
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontSize = 19,
            BorderThickness = new Thickness(0),
        };
        // The content is a glyph, so the label is set as the automation name explicitly. Otherwise
        // UI Automation would name the button from its glyph string.
        AutomationProperties.SetName(button, label);
        // The click is marked handled before the action runs, so ancestors listening for the
        // routed Click do not also react to it.
        button.Click += (_, args) => { args.Handled = true; action(); };
        return button;
    }

    /// <summary>
    /// Stacks an optional status line, skipped when null or empty, above a wrapping row of
    /// key-badge and hint pairs. Each badge inverts the theme: theme.Text is the background and
    /// theme.Surface the key's colour. With no hints, the row is empty and the automation name is
    /// an empty string.
    /// </summary>
    internal static FrameworkElement Hints(
        IntellisenseVisualTheme theme,
        string status,
        params (string Key, string Hint)[] hints)
    {
        var stack = new StackPanel();
        if (!string.IsNullOrEmpty(status))
        {
            stack.Children.Add(new TextBlock
            {
                Text = status,
                FontSize = 11.5,
                Foreground = new SolidColorBrush(theme.MutedText),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 5),
            });
        }
        // A WrapPanel lets pairs flow onto further lines when the reader is narrow. This reflow is
        // why the self-test re-checks the card's screen bounds after layout.
        var hintRow = new WrapPanel();
        foreach (var (key, text) in hints)
        {
            var item = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 2, 12, 2),
            };
            item.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 2, 5, 2),
                Background = new SolidColorBrush(theme.Text),
                Margin = new Thickness(0, 0, 5, 0),
                Child = new TextBlock
                {
                    Text = key,
                    FontSize = 10.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(theme.Surface),
                },
            });
            item.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 11.5,
                Foreground = new SolidColorBrush(theme.MutedText),
                VerticalAlignment = VerticalAlignment.Center,
            });
            hintRow.Children.Add(item);
        }
        stack.Children.Add(hintRow);
        // The automation name joins each pair as "Key Hint" separated by ". ". For example,
        // ("Esc","Close") and ("Enter","Insert") give "Esc Close. Enter Insert". The status text
        // is not included.
        AutomationProperties.SetName(stack, string.Join(". ", hints.Select(hint => hint.Key + " " + hint.Hint)));
        return stack;
    }
}

internal static class SourceReaderChromeSelfTest
{
    /// <summary>
    /// Drives one overlay through the dark, narrow, single, selection and edge-selection scenarios.
    /// It throws InvalidOperationException with a source_chrome_ prefix at the first failed check.
    /// </summary>
    internal static void Run(
        SuggestionOverlay overlay,
        PreparedSuggestion basis,
        RecallSourceView source,
        string? output)
    {
        // Each event handler only bumps a counter. navigation sums the requested directions, so
        // one Next click makes it 1.
        var navigation = 0;
        var closes = 0;
        var popupActions = 0;
        // Captured before anything is shown, so each scenario can assert that showing the reader
        // left the same window in the foreground.
        nint priorForeground = NativeMethods.GetForegroundWindow();
        Action<int> navigate = direction => navigation += direction;
        Action dismiss = () => closes++;
        Action<string, string, int> popupAction = (_, _, _) => popupActions++;
        overlay.RecallSourceNavigationRequested += navigate;
        overlay.RecallSourceDismissRequested += dismiss;
        overlay.PopupActionRequested += popupAction;
        try
        {
            // Every scenario starts again from basis.Selected and a copy of source with
            // SuggestedSegmentCount 2, so changes never carry over between iterations.
            foreach (var scenario in new[] { "dark", "narrow", "single", "selection", "edge-selection" })
            {
                var selected = basis.Selected;
                var view = source with { SuggestedSegmentCount = 2 };
                if (scenario == "dark")
                {
                    // The dark scenario gives every layout block the same dark background and
                    // light foreground and a long DisplaySource. This dereferences view.Layout, so
                    // source must have a layout.
                    view = view with
                    {
                        DisplaySource = "A long document title with context that must stay with its original source",
                        Layout = view.Layout with
                        {
                            Blocks = view.Layout.Blocks
                                .Select(block => block with { BackgroundColor = "#17191f", ForegroundColor = "#fafbfc" })
                                .ToArray(),
                        },
                    };
                }
                if (scenario is "narrow" or "edge-selection")
                {
                    // Squeezes the layout to 250 wide by scaling each block's X and Width by 250 /
                    // old width. For example, with width 1000, X 400 and width 200 become 100 and
                    // 50. Math.Max keeps every block at least 1 wide.
                    view = view with
                    {
                        Layout = view.Layout with
                        {
                            Width = 250,
                            Blocks = view.Layout.Blocks.Select(block => block with
                            {
                                X = block.X * 250 / view.Layout.Width,
                                Width = Math.Max(1, block.Width * 250 / view.Layout.Width),
                            }).ToArray(),
                        },
                    };
                }
                if (scenario == "single")
                {
                    // The single scenario keeps only the first effective recall source and drops
                    // the layout. The navigation check below expects no navigation control then.
                    selected = selected with { RecallSources = new[] { selected.EffectiveRecallSources[0] } };
                    view = view with { Layout = null };
                }
                // The suggestion is cut down to one candidate at display index 0, matching the
                // candidate index 0 passed to the session.
                var suggestion = basis with
                {
                    Candidates = new[] { selected },
                    DisplayCandidateIndices = new[] { 0 },
                    TotalCandidateCount = 1,
                };
                (NativeMethods.Rect work, _, _) = NativeMethods.MonitorMetrics(0, 0);
                // Puts the caret 40 px from the right and 30 px from the bottom of the work area
                // from MonitorMetrics(0, 0), with the field nearby. This forces placement near the
                // screen edge.
                if (scenario == "edge-selection")
                {
                    suggestion = suggestion with
                    {
                        CaretBounds = new PhysicalBounds(work.Right - 40, work.Bottom - 30, 1, 20),
                        FieldBounds = new PhysicalBounds(work.Right - 300, work.Bottom - 150, 280, 130),
                    };
                }
                // ShowSuggestion must succeed before ShowRecallSource, because the session is
                // built from that shown suggestion.
                Require(overlay.ShowSuggestion(suggestion, 0, 1, null, false, false, null), scenario + "_catalog");
                var session = new RecallSelectionSession(
                    suggestion,
                    selected,
                    0,
                    view,
                    new KeyboardEpochTarget(11, 12, 13, 14, 15),
                    1,
                    0,
                    null);
                Require(overlay.ShowRecallSource(session), scenario + "_reader");
                // Lets queued layout run before the reader and visual tree are inspected.
                Pump(overlay);
                var reader = overlay.InteractiveReaderForSelfTest;
                // The reader shows the display projection of ExactText, so that projection, not
                // the raw exact text, is the expected value.
                Require(reader.Text == RecallTextProjection.Create(view.ExactText).DisplayText, scenario + "_exact_text");
                Require(Elements(overlay).Any(item => AutomationProperties.GetAutomationId(item) == "GaldetoSourceNavigation")
                        == (scenario != "single"), scenario + "_source_navigation_visibility");
                var close = Elements(overlay).OfType<Button>()
                    .Single(item => AutomationProperties.GetAutomationId(item) == "GaldetoSourceClose");
                // The close button must stay out of focus and tab order and keep the 28 px width
                // set by Button.
                Require(!close.Focusable && !close.IsTabStop && close.ActualWidth >= 28,
                    "close_preserves_writing_focus");
                if (scenario == "dark")
                {
                    // Source colors win for exact descendants while the host
                    // theme remains the containing reader.
                    Require(reader.BlockColors.All(colors => colors.Background == "#17191f"), "dark_source_preserved");
                    // Even with a dark source, the reader frame must keep the palette's surface
                    // colour.
                    Require(overlay.MotionStateForSelfTest().source == MemoryPopupPalette.SurfaceColor, "stable_branded_frame");
                    var previous = Elements(overlay).OfType<Button>()
                        .Single(item => AutomationProperties.GetName(item) == "Previous source");
                    var next = Elements(overlay).OfType<Button>()
                        .Single(item => AutomationProperties.GetName(item) == "Next source");
                    // Expects the reader to open on the first of several sources: Previous
                    // disabled, Next enabled and not focusable.
                    Require(!previous.IsEnabled && next.IsEnabled && !next.Focusable, "source_navigation_bounds");
                    // Raising Click directly runs the button handlers. Next adds 1 to navigation,
                    // close adds 1 to closes, and neither may raise PopupActionRequested.
                    next.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    close.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    Require(navigation == 1 && closes == 1 && popupActions == 0, "source_controls_do_not_accept_suggestion");
                }
                if (scenario is "selection" or "edge-selection")
                {
                    // Selects the whole exact range. The selected display text must then equal the
                    // full projected passage.
                    reader.SelectExactRangeForSelfTest(0, view.ExactText.Length);
                    Pump(overlay);
                    Require(reader.TextSelectionActive
                            && reader.SelectedText == RecallTextProjection.Create(view.ExactText).DisplayText,
                        "manual_selection_keeps_complete_passage");
                }
                if (output is not null)
                {
                    // ChangeExtension replaces the extension, so for example "out/run.png" becomes
                    // "out/run.source-dark.png".
                    overlay.RenderInspectionPng(Path.ChangeExtension(output, "source-" + scenario + ".png"));
                }
                var bounds = overlay.NativeBoundsForSelfTest();
                Require(bounds.X >= work.Left && bounds.Y >= work.Top
                        && bounds.X + bounds.Width <= work.Right && bounds.Y + bounds.Height <= work.Bottom,
                    scenario + "_stays_on_screen_after_hint_reflow");
                Require(NativeMethods.GetForegroundWindow() == priorForeground,
                    scenario + "_does_not_activate_reader");
            }
            // After the loop, the reader theme for a high-contrast light theme must be that same
            // theme object or an equal value.
            var highContrast = IntellisenseVisualTheme.ResolveForSelfTest("LIGHT", highContrast: true);
            Require(MemoryPopupPalette.ReaderTheme(highContrast) == highContrast, "system_high_contrast_chrome");
        }
        finally
        {
            // Detaching in finally keeps a failed run from leaving counters attached to the shared
            // overlay.
            overlay.RecallSourceNavigationRequested -= navigate;
            overlay.RecallSourceDismissRequested -= dismiss;
            overlay.PopupActionRequested -= popupAction;
        }
    }

    /// <summary>
    /// Walks the visual tree depth-first, parents before children. It recurses through every
    /// DependencyObject but yields only FrameworkElements.
    /// </summary>
    private static IEnumerable<FrameworkElement> Elements(DependencyObject root)
    {
        if (root is FrameworkElement element) yield return element;
        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); index++)
            foreach (var item in Elements(System.Windows.Media.VisualTreeHelper.GetChild(root, index))) yield return item;
    }

    private static void Pump(SuggestionOverlay overlay)
    {
        // Invoke at ApplicationIdle on the overlay's dispatcher returns only after queued work of
        // higher priority, such as layout, has been processed.
        overlay.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException("source_chrome_" + message);
    }
}
