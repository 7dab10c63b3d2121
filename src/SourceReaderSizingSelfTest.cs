/*
 * Checks the source reader's expand and collapse behaviour on an overlay. Run opens an 80-segment
 * passage that has no layout, then toggles the expand button found in the visual tree. It checks
 * growth, reflow, kept text and selection, no selection events, a kept reading line, the size
 * choice across a source switch and its reset on reopen, on-screen bounds, no activation, and the
 * height-limit geometry. AssertMotion repeats the toggles on fresh animated and non-animated
 * overlays to compare animated and target sizes. Steps depend on state left by earlier clicks, so
 * their order matters.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Galdeto.IntelliSense.Host;

internal static class SourceReaderSizingSelfTest
{
    /// <summary>
    /// Builds 80 similar segments with separators "" first, then "\r\n" for even and "\n" for odd
    /// indices, so both line-ending forms appear. The anchor is segment 30, replaced by its own
    /// exact text.
    /// </summary>
    private static RecallSourceView Passage()
    {
        var segments = Enumerable.Range(0, 80)
            .Select(index => new RecallSourceSegment(
                $"Record {index:00}: Mara Quint reviewed the delivery notes, café address, and reference ABC-{index:00}. Delivery window 09:00–11:00; contact the office.",
                index == 0 ? "" : index % 2 == 0 ? "\r\n" : "\n",
                RecallSeparatorAuthority.SourceExact,
                SuccessorLaneDisplayBreak.None))
            .ToArray();
        return HybridCompletionSelfTest.View("a") with
        {
            Layout = null,
            Segments = segments,
            AnchorIndex = 30,
            AnchorReplacement = segments[30].ExactText,
            SuggestedSegmentCount = 1,
        };
    }

    /// <summary>
    /// Every session uses the suggestion's selected candidate at index 0 with the same fixed
    /// keyboard target and counts.
    /// </summary>
    private static RecallSelectionSession Session(PreparedSuggestion suggestion, RecallSourceView view)
    {
        return new RecallSelectionSession(
            suggestion,
            suggestion.Selected,
            0,
            view,
            new KeyboardEpochTarget(11, 12, 13, 14, 15),
            1,
            0,
            null);
    }

    internal static void Run(SuggestionOverlay overlay, PreparedSuggestion suggestion, string? output)
    {
        (NativeMethods.Rect work, _, _) = NativeMethods.MonitorMetrics(0, 0);
        nint priorForeground = NativeMethods.GetForegroundWindow();
        var source = Passage();
        Require(overlay.ShowSuggestion(suggestion, 0, 1, null, false, false, null)
            && overlay.ShowRecallSource(Session(suggestion, source)), "open");
        Pump();
        var reader = overlay.InteractiveReaderForSelfTest;
        var defaultSize = reader.RenderSize;
        var defaultExtent = reader.ExtentHeight;
        // Vertical device scale from the composition target. It falls back to 1 when the overlay
        // has no presentation source yet.
        var dpi = System.Windows.PresentationSource.FromVisual(overlay)?.CompositionTarget
            ?.TransformToDevice.M22 ?? 1;
        // The roomy default must already be taller than the successor-lane viewport limit for this
        // work-area height.
        Require(reader.ActualHeight > SuggestionOverlay.SuccessorLaneViewportHeightLimit(
            work.Bottom - work.Top,
            dpi), "default_exposes_more_than_old_ten_line_viewport");
        var defaultText = reader.Text;
        var defaultSelection = reader.SelectedText;
        Require(reader.SelectionRectangles().Count > 0, "opening_selection_visible");
        if (output is not null)
        {
            overlay.RenderInspectionPng(Path.ChangeExtension(output, "source-roomy.png"));
        }

        // The stable footer button is visual chrome, not an activation target.
        Click(overlay);
        Pump();
        // The first click expands. The reader must be taller and not narrower, with identical text
        // and selection.
        Require(overlay.ReaderSizeForSelfTest().Expanded
            && reader.ActualHeight > defaultSize.Height
            && reader.ActualWidth >= defaultSize.Width
            && reader.Text == defaultText
            && reader.SelectedText == defaultSelection,
            "expand_reveals_more_of_same_source");
        Require(reader.SelectionRectangles().Count > 0, "expanded_selection_visible");
        // A wider reader fits more characters per line, so the same passage needs fewer lines and
        // less extent height.
        Require(reader.ExtentHeight < defaultExtent, "wider_passage_really_reflows");
        // While expanded, the button is named "Collapse source" and stays out of focus and tab
        // order.
        Require(AutomationProperties.GetName(ExpandButton(overlay)) == "Collapse source"
            && !ExpandButton(overlay).Focusable
            && !ExpandButton(overlay).IsTabStop, "size_button_accessibility");
        Fits(overlay, work);
        if (output is not null)
        {
            overlay.RenderInspectionPng(Path.ChangeExtension(output, "source-expanded.png"));
        }

        var events = 0;
        Action<int, int> countEvent = (_, _) => events++;
        reader.ExactSelectionChanged += countEvent;
        try
        {
            // A manual selection from 8 characters into segment 28 to 17 characters into segment
            // 31, crossing both separator forms.
            reader.SelectExactRangeForSelfTest(
                source.SegmentStart(28) + 8,
                source.SegmentStart(31) + 17);
            Pump();
            defaultSelection = reader.SelectedText;
            var previousEvents = events;
            // Eight toggles, an even count, end at the size in effect before the loop. The
            // selection text and the event count must be unchanged.
            for (var cycle = 0; cycle < 4; cycle++)
            {
                Click(overlay); // grow
                Pump();
                Click(overlay); // shrink
                Pump();
            }
            Require(reader.TextSelectionActive
                && reader.SelectedText == defaultSelection
                && reader.Text == defaultText
                && events == previousEvents,
                "reflow_preserves_manual_range_without_selection_events");
            reader.ScrollToVerticalOffset(reader.ScrollableHeight * 0.9);
            Pump();
            // Negative proof: the arbitrary pre-reflow offset is in another view.
            var selectionStart = RecallTextProjection.Create(source.ExactText)
                .DisplayOffset(source.SegmentStart(31) + 16);
            // The selection start must lie above the top padding, off view. This way a kept
            // reading line cannot simply be the selection being scrolled back into view.
            Require(reader.GetRectFromCharacterIndex(selectionStart, false).Bottom < (reader.Padding.Top),
                "reading_position_test_is_scrolled_away_from_selection");
            // Takes the character at the top-left of the visible text and its top. After one more
            // toggle, that character's top must move by at most 2 px.
            var manualLineStart = reader.SelectionOffsetFromPoint(new Point(
                reader.Padding.Left + 2,
                reader.Padding.Top + 2));
            var manualTop = reader.GetRectFromCharacterIndex(manualLineStart, false).Top;
            Click(overlay);
            Pump();
            Require(Math.Abs(reader.GetRectFromCharacterIndex(manualLineStart, false).Top - manualTop) <= 2,
                "manual_reading_line_survives_reflow");
        }
        finally
        {
            reader.ExactSelectionChanged -= countEvent;
        }
        // The toggle before this one collapsed the reader, so this click expands it again ahead of
        // the source switch.
        Click(overlay);
        Pump();
        Require(overlay.ReaderSizeForSelfTest().Expanded, "expanded_before_switch");

        // Source peer switching retains the current user-selected size choice.
        Require(overlay.ShowRecallSource(Session(suggestion, source with
        {
            SourceIdentity = "another-retained-source",
        })), "switch_source");
        Pump();
        Require(overlay.ReaderSizeForSelfTest().Expanded, "source_navigation_keeps_size_choice");

        // A new inspection begins at the default size.
        Require(overlay.ShowSuggestion(suggestion, 0, 1, null, false, false, null)
            && overlay.ShowRecallSource(Session(suggestion, source)), "reopen");
        Pump();
        Require(!overlay.ReaderSizeForSelfTest().Expanded, "new_inspection_starts_at_large_default");

        var edgeSuggestion = suggestion with
        {
            CaretBounds = new PhysicalBounds(work.Right - 40, work.Bottom - 30, 1, 20),
            FieldBounds = new PhysicalBounds(work.Right - 300, work.Bottom - 150, 280, 130),
        };
        Require(overlay.ShowSuggestion(edgeSuggestion, 0, 1, null, false, false, null)
            && overlay.ShowRecallSource(Session(edgeSuggestion, source)), "edge_open");
        Pump();
        // Expands at the screen corner and, after collapsing, checks again that the card still
        // fits.
        Click(overlay);
        Pump();
        Fits(overlay, work);
        if (output is not null)
        {
            overlay.RenderInspectionPng(Path.ChangeExtension(output, "source-expanded-edge.png"));
        }
        Click(overlay);
        Pump();
        Fits(overlay, work);
        Require(NativeMethods.GetForegroundWindow() == priorForeground,
            "resize_never_activates_reader");

        // Pure geometry: the expanded maximum grows within the work area.
        foreach (var scale in new[] { 1.0, 1.5, 2.0 })
        {
            var defaultLimit = SuggestionOverlay.SourceReaderHeightLimit(900, scale, false);
            var expandedLimit = SuggestionOverlay.SourceReaderHeightLimit(900, scale, true);
            Require(defaultLimit > SuggestionOverlay.SuccessorLaneViewportHeightLimit(900, scale)
                && expandedLimit > defaultLimit
                && expandedLimit + 120 <= 900 / scale,
                "scaled_work_area_bounds");
        }
    }

    /// <summary>
    /// Each pass creates its own overlay, true for animated and false for reduced motion, with the
    /// window covering the whole work area.
    /// </summary>
    internal static void AssertMotion()
    {
        (NativeMethods.Rect work, _, _) = NativeMethods.MonitorMetrics(0, 0);
        var suggestion = HybridCompletionSelfTest.Suggestion(false) with
        {
            CaretBounds = new PhysicalBounds(work.Left + 80, work.Top + 80, 1, 20),
            FieldBounds = new PhysicalBounds(work.Left + 40, work.Top + 40, 600, 250),
            WindowBounds = new PhysicalBounds(work.Left, work.Top, work.Right - work.Left, work.Bottom - work.Top),
        };
        foreach (var animate in new[] { true, false })
        {
            var surface = new SuggestionOverlay("LIGHT", animate);
            try
            {
                Require(surface.InitializeCaptureSafety()
                    && surface.ShowSuggestion(suggestion, 0, 1, null, false, false, null)
                    && surface.ShowRecallSource(Session(suggestion, Passage())), "motion_open");
                // Pump(180) keeps the dispatcher running at least 180 ms so the opening motion can
                // finish.
                Pump(180);
                // Reads the size right after clicking, without pumping, to catch the in-flight
                // frame. Growing must lag below the target unless motion is off.
                Click(surface);
                var resizing = surface.ReaderSizeForSelfTest();
                Require(animate
                        ? resizing.Animated.Height < resizing.Target.Height
                        : resizing.Animated == resizing.Target,
                    "growth_animates_unless_reduced_motion");
                Pump(180);
                Fits(surface, work);
                Click(surface);
                var shrink = surface.ReaderSizeForSelfTest();
                Require(animate
                        ? shrink.Animated.Height > shrink.Target.Height
                        : shrink.Animated == shrink.Target,
                    "collapse_animates_unless_reduced_motion");
                // The third click comes while the collapse is still animating. After 180 ms the
                // reader must rest expanded, with the animated size equal to the target.
                Click(surface);
                Pump(180);
                var settled = surface.ReaderSizeForSelfTest();
                Require(settled.Expanded
                    && settled.Animated == settled.Target,
                    "rapid_resize_settles_at_latest_size");
                surface.ClearNow();
                Pump(160);
                Require(!surface.IsVisible && !surface.MotionStateForSelfTest().motion,
                    "clear_cancels_resize");
            }
            finally
            {
                // ClearNow and Close run even after a failure, so each temporary overlay is torn
                // down.
                surface.ClearNow();
                surface.Close();
            }
        }
    }

    /// <summary>
    /// Single throws unless exactly one button carries the GaldetoSourceExpand automation id.
    /// </summary>
    private static Button ExpandButton(DependencyObject root)
    {
        return Elements(root).OfType<Button>()
            .Single(button => AutomationProperties.GetAutomationId(button) == "GaldetoSourceExpand");
    }

    private static void Click(SuggestionOverlay overlay)
    {
        ExpandButton(overlay).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    }

    /// <summary>
    /// Unlike the chrome test's walker, this one yields every DependencyObject, including the root.
    /// </summary>
    private static IEnumerable<System.Windows.DependencyObject> Elements(System.Windows.DependencyObject root)
    {
        yield return root;
        for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); index++)
        {
            foreach (var item in Elements(System.Windows.Media.VisualTreeHelper.GetChild(root, index)))
            {
                yield return item;
            }
        }
    }

    private static void Fits(SuggestionOverlay overlay, NativeMethods.Rect work)
    {
        var bounds = overlay.NativeBoundsForSelfTest();
        Require(bounds.X >= work.Left && bounds.Y >= work.Top
            && bounds.X + bounds.Width <= work.Right
            && bounds.Y + bounds.Height <= work.Bottom,
            "resized_card_fits_monitor");
    }

    /// <summary>
    /// Pushes at least one dispatcher frame, each ending once an ApplicationIdle callback runs. It
    /// repeats until the given milliseconds have elapsed, so 0 means exactly one frame.
    /// </summary>
    private static void Pump(int milliseconds = 0)
    {
        var clock = Stopwatch.StartNew();
        do
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        } while (clock.ElapsedMilliseconds < milliseconds);
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException("source_size_" + message);
    }
}
