/*
 * Checks a RecallTextReader from start to end by hosting it in a real, non-activated tool window,
 * driving the dispatcher until idle with Pump after each change, and then comparing its state
 * against recomputed expectations. Run first checks selection colours and pixels, reflow and
 * scroll behaviour, and side placement, and then runs a scrolling selection pass twice, once with
 * a flat source and once with a captured two-column layout. AssertSameHighlight rebuilds the
 * expected highlight rectangles from each TextBox's own geometry so that they can be compared with
 * what the reader paints. Any failed check throws InvalidOperationException with a
 * "reader_selection_" reason.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Galdeto.IntelliSense.Host;

internal static class RecallTextReaderSelfTest
{
    internal static void Run()
    {
        AssertSelectionAppearance();
        AssertReflowAndOpening();
        AssertSidePlacement();
        // When streaming is false the view has no captured layout. When it is true, the 64 blocks
        // sit in two 440-pixel columns of 32 rows spaced 72 apart, which gives the 880 by 2304
        // extent, with light and dark colours alternating.
        foreach (var streaming in new[] { false, true })
        {
            // The first segment has no separator, even segments use CRLF and odd ones LF, so the
            // projection has to handle mixed breaks. The emoji takes two UTF-16 chars, so exact
            // offsets and character counts differ.
            var segments = Enumerable.Range(0, 64).Select(index => new RecallSourceSegment(
                $"Line {index}: Alpha beta gamma delta 😀 café with wrapped source text.",
                index == 0 ? "" : index % 2 == 0 ? "\r\n" : "\n",
                RecallSeparatorAuthority.SourceExact, SuccessorLaneDisplayBreak.None)).ToArray();
            var view = HybridCompletionSelfTest.View("a") with
            {
                AnchorIndex = 0, AnchorReplacement = segments[0].ExactText,
                Segments = segments, TrailingSeparator = "\r\n",
                Layout = streaming ? new RecallSourceLayout(880, 2304,
                    Enumerable.Range(0, 64).Select(index => new RecallSourceLayoutBlock(
                        index, 1, index % 2 * 440, index / 2 * 72, 420, 68,
                        index % 2 == 0 ? "#ffffff" : "#222222", index % 2 == 0 ? "#111111" : "#eeeeee")).ToArray()) : null,
            };
            // The reader is far smaller than the content, so both scroll fractions below move the
            // view.
            var reader = new RecallTextReader(IntellisenseVisualTheme.Light)
            {
                Width = 460, Height = 240,
            };
            var window = new Window
            {
                ShowActivated = false, ShowInTaskbar = false, WindowStyle = WindowStyle.ToolWindow,
                Width = 490, Height = 280,
                Content = new AdornerDecorator { Child = reader },
            };
            // The window is closed in finally so that a failed Require does not leave it open for
            // the next pass.
            try
            {
                var reportedStart = -1;
                var reportedEnd = -1;
                // The event reports exact source offsets, which the checks below compare with the
                // length of ExactText rather than the length of the display text.
                reader.ExactSelectionChanged += (start, end) => { reportedStart = start; reportedEnd = end; };
                // The source is set before the window is shown, and Pump then lets layout and any
                // queued work run before the first measurement.
                reader.SetSource(view, 1, 1, false);
                window.Show();
                Pump();
                // Each pass scrolls to the top-left, the middle and the bottom-right before it
                // selects anything.
                foreach (var fraction in new[] { 0.0, 0.5, 1.0 })
                {
                    reader.ScrollToVerticalOffset(reader.ScrollableHeight * fraction);
                    reader.ScrollToHorizontalOffset(reader.ScrollableWidth * fraction);
                    Pump();
                    // The whole range includes text that is scrolled out of view, so the event
                    // must still report 0 to the full exact length even though only visible lines
                    // are highlighted.
                    reader.SelectExactRangeForSelfTest(0, view.ExactText.Length);
                    Pump();
                    AssertSameHighlight(reader);
                    Require(reportedStart == 0 && reportedEnd == view.ExactText.Length, "copy_range_includes_hidden_text");
                    // The point is in reader coordinates after scrolling, so a non-negative result
                    // shows that hit testing follows the scroll offset.
                    var anchor = reader.SelectionOffsetFromPoint(new Point(80, 100));
                    Require(anchor >= 0, "scrolled_hit_test");
                    // The range is clamped to [0, length] so that it stays valid near either end
                    // of the text.
                    reader.SelectExactRangeForSelfTest(Math.Max(0, anchor - 9), Math.Min(view.ExactText.Length, anchor + 27));
                    Pump();
                    AssertSameHighlight(reader);
                    // Start is after end here, so a reversed selection must still produce the same
                    // highlight geometry.
                    reader.SelectExactRangeForSelfTest(Math.Min(view.ExactText.Length, anchor + 41), Math.Max(0, anchor - 17));
                    Pump();
                    AssertSameHighlight(reader);
                }
                // Width shrinks from 460 to 280 while the selection stays active, and both the
                // selected text and the captured block colours must come through unchanged.
                var selectedTextBeforeResize = reader.SelectedText;
                var colorsBeforeResize = reader.BlockColors.ToArray();
                reader.ResizeViewport(view, 280, 240);
                Pump();
                Require(reader.TextSelectionActive && reader.SelectedText == selectedTextBeforeResize
                    && reader.BlockColors.SequenceEqual(colorsBeforeResize), "resize_preserves_selection_and_source_colors");
                AssertSameHighlight(reader);
                reader.SelectExactRangeForSelfTest(0, view.ExactText.Length);
                Pump();
                AssertSameHighlight(reader);
                // Replacing the source while a selection exists must leave the painted highlight
                // consistent with the new blocks.
                reader.SetSource(HybridCompletionSelfTest.View("a"), 1, 1, false);
                Pump();
                AssertSameHighlight(reader);
                // A collapsed range at 3 must still raise the event with 3 and 3 but paint
                // nothing.
                reader.SelectExactRangeForSelfTest(3, 3);
                Require(reader.SelectionRectangles().Count == 0 && reportedStart == 3 && reportedEnd == 3,
                    "empty_selection_clears_highlight");
                // Keyboard selection of index 2 in the helper view yields "Jane Sample" and must
                // not count as a text selection.
                reader.SetKeyboardSelection(HybridCompletionSelfTest.View("a"), 2);
                Require(!reader.TextSelectionActive && reader.SelectedText == "Jane Sample", "tab_selection_unchanged");
            }
            finally
            {
                window.Close();
            }
        }
    }

    /// <summary>
    /// Four surface and text pairs are each tried with and without a manual selection. The
    /// selection must keep text contrast at 4.5 or more and edge contrast against the surface at 3
    /// or more, and the rendered pixels must show both the fill and the glyph colours.
    /// </summary>
    private static void AssertSelectionAppearance()
    {
        foreach (var colors in new[] { ("#ffffff", "#111111"), ("#111111", "#ffffff"), ("#5445c5", "#ffffff"), ("#e5b55a", "#222222") })
        {
            var surface = (Color)ColorConverter.ConvertFromString(colors.Item1);
            foreach (var foregroundOverride in new[] { false, true })
            {
                var selection = ReaderSelectionColors.ForBackground(surface, false, foregroundOverride);
                Require(ReaderSelectionColors.Contrast(selection.Background, selection.Foreground) >= 4.5,
                    "selection_text_contrast");
                Require(ReaderSelectionColors.Contrast(selection.Border, surface) >= 3,
                    "selection_edge_contrast");
                // One layout block covers all three segments, so the test colours set the surface,
                // and segment 1, "selected", is the anchor.
                var view = HybridCompletionSelfTest.View("a") with
                {
                    Segments = new[] { new RecallSourceSegment("Before", "", RecallSeparatorAuthority.SourceExact, SuccessorLaneDisplayBreak.None),
                        new RecallSourceSegment("selected", " ", RecallSeparatorAuthority.SourceExact, SuccessorLaneDisplayBreak.None), new RecallSourceSegment("after", " ", RecallSeparatorAuthority.SourceExact, SuccessorLaneDisplayBreak.None) },
                    AnchorIndex = 1, AnchorReplacement = "selected", TrailingSeparator = null,
                    Layout = new RecallSourceLayout(400, 24, new[] { new RecallSourceLayoutBlock(0, 3, 0, 0, 400, 24, colors.Item1, colors.Item2) }),
                };
                var reader = new RecallTextReader(IntellisenseVisualTheme.Light) { Width = 340, Height = 80 };
                var window = new Window
                {
                    ShowActivated = false, ShowInTaskbar = false, WindowStyle = WindowStyle.ToolWindow,
                    Width = 370, Height = 120,
                    Content = new AdornerDecorator { Child = reader },
                };
                try
                {
                    reader.SetSource(view, 1, 1, false);
                    window.Show();
                    Pump();
                    // With the override, the keyboard range of segment 1 is selected again as a
                    // manual text selection, which makes the reader use its contrast colours
                    // instead of the keyboard ones.
                    if (foregroundOverride)
                    {
                        var (start, end) = view.KeyboardRange(1);
                        reader.SelectExactRangeForSelfTest(start, end);
                        Pump();
                    }
                    Require(!reader.IsKeyboardFocusWithin, "contrast_without_taking_focus");
                    var highlight = reader.SelectionRectangles().Single();
                    // The bitmap is Pbgra32 at 96 DPI, so each pixel is four bytes in B, G, R, A
                    // order. Near compares only B, G and R, each within 12.
                    var rendered = new RenderTargetBitmap((int)reader.ActualWidth, (int)reader.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                    rendered.Render(reader);
                    var pixels = new byte[rendered.PixelWidth * rendered.PixelHeight * 4];
                    rendered.CopyPixels(pixels, rendered.PixelWidth * 4, 0);
                    var fillPixels = 0;
                    var glyphPixels = 0;
                    // Ceiling and floor keep the scan to whole pixels inside the highlight, which
                    // avoids partly covered edge pixels.
                    for (var y = (int)Math.Ceiling(highlight.Top); y < Math.Floor(highlight.Bottom); y++)
                        for (var x = (int)Math.Ceiling(highlight.Left); x < Math.Floor(highlight.Right); x++)
                        {
                            var offset = (y * rendered.PixelWidth + x) * 4;
                            bool Near(Color color) => Math.Abs(pixels[offset] - color.B) <= 12
                                && Math.Abs(pixels[offset + 1] - color.G) <= 12
                                && Math.Abs(pixels[offset + 2] - color.R) <= 12;
                            if (Near(selection.Background)) fillPixels++;
                            if (Near(selection.Foreground)) glyphPixels++;
                        }
                    // More than 30 fill pixels and more than 3 glyph pixels show an opaque
                    // highlight with text drawn over it in the contrasting colour.
                    Require(fillPixels > 30 && glyphPixels > 3, "opaque_fill_and_contrasting_glyph_pixels");
                    Require(reader.SelectedText == "selected", "contrast_preserves_exact_selection");
                    // Exactly two TextBoxes must be found, and they must share a font size and
                    // place character 9 at the same rectangle, so that selecting does not move
                    // glyphs.
                    var boxes = TextBoxes(reader).ToArray();
                    Require(boxes.Length == 2 && boxes[0].FontSize == boxes[1].FontSize
                        && boxes[0].GetRectFromCharacterIndex(9, true) == boxes[1].GetRectFromCharacterIndex(9, true),
                        "selected_glyph_positions_unchanged");
                    // Switching back to keyboard selection must give the second box the gold
                    // background while the selected text stays the same.
                    if (foregroundOverride)
                    {
                        reader.SetKeyboardSelection(view, 1);
                        Pump();
                        Require(!reader.TextSelectionActive && reader.SelectedText == "selected"
                            && boxes[1].Background is SolidColorBrush background && background.Color == MemoryPopupPalette.GoldColor,
                            "manual_to_keyboard_selection_restores_gold_without_changing_text");
                    }
                    // A collapsed selection must leave no painted rectangles.
                    reader.SelectExactRangeForSelfTest(0, 0);
                    Pump();
                    Require(reader.PaintedSelectionRectanglesForSelfTest.Count == 0, "contrast_clears_empty_selection");
                }
                finally
                {
                    window.Close();
                }
            }
        }
        // With the high-contrast flag set, the system highlight colours are used whatever the
        // surface is, here red.
        var high = ReaderSelectionColors.ForBackground(Colors.Red, true, false);
        Require(high.Background == SystemColors.HighlightColor && high.Foreground == SystemColors.HighlightTextColor,
            "windows_high_contrast_selection");

        // In the high-contrast system theme, every block colour must equal the theme's surface and
        // text colours, written as lowercase #rrggbb.
        var systemTheme = IntellisenseVisualTheme.ResolveForSelfTest("LIGHT", true);
        var highContrast = new RecallTextReader(systemTheme) { Width = 340 };
        highContrast.SetSource(HybridCompletionSelfTest.View("a"), 1, 1, false);
        Require(highContrast.BlockColors.All(colors => colors.Background == $"#{systemTheme.Surface.R:x2}{systemTheme.Surface.G:x2}{systemTheme.Surface.B:x2}"
            && colors.Foreground == $"#{systemTheme.Text.R:x2}{systemTheme.Text.G:x2}{systemTheme.Text.B:x2}"),
            "high_contrast_overrides_captured_block_colors");
    }

    /// <summary>
    /// Builds 120 space-separated words with segment 118 replaced by a 366-character path that has
    /// no spaces, laid out as 1100 wide with gaps of 300 and 260 and a 70-pixel indent. The reader
    /// is only 350 wide, so it must reflow vertically, compress the gaps, scale the indent and wrap
    /// the path, and it must respect both manual scrolling and scrolling to the anchor.
    /// </summary>
    private static void AssertReflowAndOpening()
    {
        var segments = Enumerable.Range(0, 120).Select(index => new RecallSourceSegment(
            index == 118 ? @"C:\" + new string('x', 360) + ".cs" : $"word{index}",
            index == 0 ? "" : " ", RecallSeparatorAuthority.SourceExact, SuccessorLaneDisplayBreak.None)).ToArray();
        var view = HybridCompletionSelfTest.View("a") with
        {
            Segments = segments,
            AnchorIndex = 110,
            AnchorReplacement = segments[110].ExactText,
            TrailingSeparator = null,
            Layout = new RecallSourceLayout(1100, 850, new[]
            {
                new RecallSourceLayoutBlock(0, 118, 0, 0, 1100, 200, "#ffffff", "#111111"),
                new RecallSourceLayoutBlock(118, 1, 0, 500, 1100, 40, "#222222", "#eeeeee"),
                new RecallSourceLayoutBlock(119, 1, 70, 800, 1000, 50, "#ffffff", "#111111"),
            }),
        };
        var reader = new RecallTextReader(IntellisenseVisualTheme.Light) { Width = 350, Height = 180 };
        var window = new Window
        {
            ShowActivated = false, ShowInTaskbar = false, WindowStyle = WindowStyle.ToolWindow,
            Width = 380, Height = 230,
            Content = new AdornerDecorator { Child = reader },
        };
        try
        {
            reader.SetSource(view, 1, 1, false);
            window.Show();
            Pump();
            // Anchor 110 lies below the first screen, so showing it needs an initial scroll.
            AssertAnchorVisible(reader, view);
            Require(reader.HorizontalOffset == 0 && reader.ScrollableWidth == 0 && reader.ExtentWidth <= reader.ViewportWidth + .01,
                "vertical_only_extent");
            // The captured gap of 300 must shrink to 12 or less, and the indent of 70 must remain
            // but not exceed 28.
            Require(reader.SpatialBlocks[1].Top - reader.SpatialBlocks[0].Bottom <= 12.01
                && reader.SpatialBlocks[2].X > 0 && reader.SpatialBlocks[2].X <= 28,
                "compact_gaps_and_indentation");
            // The path block was captured 40 high, so a greater height proves that the unbroken
            // text wrapped.
            Require(reader.SpatialBlocks[1].Height > 40, "unbroken_path_wraps");
            reader.SelectExactRangeForSelfTest(0, view.ExactText.Length);
            Pump();
            // Selecting everything must return the CRLF display form of the exact text with
            // nothing lost.
            Require(reader.SelectedText == RecallTextProjection.Create(view.ExactText).DisplayText, "reflow_preserves_all_text");
            AssertSameHighlight(reader);
            // After a manual scroll to the top, another layout pass and a detach and reattach of
            // the reader must not bring back the anchor scroll.
            reader.ScrollToTop();
            Pump();
            reader.UpdateLayout();
            Pump();
            Require(reader.VerticalOffset == 0, "manual_scroll_stays_put");
            var decorator = (AdornerDecorator)window.Content;
            decorator.Child = null;
            Pump();
            decorator.Child = reader;
            Pump();
            Require(reader.VerticalOffset == 0, "reattachment_preserves_manual_scroll");
            // Moving the selection end with End must scroll it into view.
            Require(reader.HandleSelectionKey(NativeMethods.VK_END, false, true), "manual_end_key");
            Pump();
            Require(reader.VerticalOffset > 0, "manual_keyboard_endpoint_revealed");
            // The anchor is checked at the last segment, which is the indented block, then at the
            // first segment, then back at 110.
            foreach (var anchor in new[] { 119, 0, 110 })
            {
                view = view with { AnchorIndex = anchor, AnchorReplacement = segments[anchor].ExactText };
                reader.SetSource(view, 1, 1, false);
                Pump();
                AssertAnchorVisible(reader, view);
            }
            // At 210 wide the anchor must still be visible, with no horizontal scrolling.
            reader.Width = 210;
            reader.SetSource(view, 1, 1, false);
            Pump();
            AssertAnchorVisible(reader, view);
            Require(reader.ScrollableWidth == 0, "narrow_resize_vertical_only");
            // Two sources are set with no Pump between them, and only the later one, anchored at
            // 110, may decide the scroll.
            view = view with { AnchorIndex = 0, AnchorReplacement = segments[0].ExactText };
            reader.SetSource(view, 1, 1, false);
            view = view with { AnchorIndex = 110, AnchorReplacement = segments[110].ExactText };
            reader.SetSource(view, 1, 1, false);
            Pump();
            AssertAnchorVisible(reader, view);
            Require(reader.VerticalOffset > 0, "latest_pending_source_wins");
            // At 130 wide, the two blocks of the helper view must stack vertically instead of
            // overlapping.
            reader.Width = 130;
            reader.SetSource(HybridCompletionSelfTest.View("a"), 1, 1, false);
            Pump();
            Require(reader.ScrollableWidth == 0 && reader.SpatialBlocks[1].Top >= reader.SpatialBlocks[0].Bottom,
                "narrow_row_stacks");
            // Eight 55-wide blocks placed 60 apart on one 20-high row are expected to merge into a
            // single reflowed block.
            var nested = view with
            {
                Segments = segments.Take(8).ToArray(),
                AnchorIndex = 3,
                AnchorReplacement = segments[3].ExactText,
                Layout = new RecallSourceLayout(480, 20, Enumerable.Range(0, 8).Select(index => new RecallSourceLayoutBlock(
                    index, 1, index * 60, 0, 55, 20, "#ffffff", "#111111")).ToArray()),
            };
            reader.SetSource(nested, 1, 1, false);
            Pump();
            Require(reader.SpatialBlocks.Count == 1 && reader.ScrollableWidth == 0,
                "adjacent_sentence_runs_reflow_together");
            AssertAnchorVisible(reader, nested);
            // Without a captured layout the flat path must also show the anchor and scroll only
            // vertically.
            view = view with { Layout = null };
            reader.SetSource(view, 1, 1, false);
            Pump();
            AssertAnchorVisible(reader, view);
            Require(reader.ScrollableWidth == 0, "flat_vertical_only");
        }
        finally
        {
            window.Close();
        }
    }

    /// <summary>
    /// The anchor segment's exact start is converted to a display offset with the same projection
    /// the reader uses. Its character rectangle must lie inside the reader's bounds, and something
    /// must be highlighted. The failure message includes width, rectangle, size and scroll to help
    /// diagnose it.
    /// </summary>
    private static void AssertAnchorVisible(RecallTextReader reader, RecallSourceView view)
    {
        var displayOffset = RecallTextProjection.Create(view.ExactText).DisplayOffset(view.SegmentStart(view.AnchorIndex));
        var visible = reader.GetRectFromCharacterIndex(displayOffset, false);
        Require(
            !visible.IsEmpty && visible.Top >= 0 && visible.Bottom <= reader.ActualHeight
            && visible.Left >= 0 && visible.Right <= reader.ActualWidth
            && reader.SelectionRectangles().Count > 0,
            $"initial_anchor_visible: anchor={view.AnchorIndex}, width={reader.Width}, rect={visible}, size={reader.RenderSize}, scroll={reader.VerticalOffset}");
    }

    /// <summary>
    /// A 272 by 84 rectangle is placed in a 1920 by 1040 workspace with a requested width of 600.
    /// At left 1220 only 428 pixels remain on the right, at left 200 the right side is larger, and
    /// at left 800 both sides fit, and each case expects the ForcedRight value shown.
    /// </summary>
    private static void AssertSidePlacement()
    {
        var wideWorkspace = new NativeMethods.Rect { Left = 0, Top = 0, Right = 1920, Bottom = 1040 };
        var roomyLeft = SuggestionOverlay.RecallSourceSidePlacement(
            new NativeMethods.Rect { Left = 1220, Top = 873, Right = 1492, Bottom = 957 },
            wideWorkspace, 1, 600);
        Require(roomyLeft.ForcedRight && roomyLeft.Width == 600, "saved_run_prefers_roomier_left");
        var roomyRight = SuggestionOverlay.RecallSourceSidePlacement(
            new NativeMethods.Rect { Left = 200, Top = 400, Right = 472, Bottom = 484 },
            wideWorkspace, 1, 600);
        Require(!roomyRight.ForcedRight && roomyRight.Width == 600, "left_edge_prefers_right");
        var tie = SuggestionOverlay.RecallSourceSidePlacement(
            new NativeMethods.Rect { Left = 800, Top = 400, Right = 1072, Bottom = 484 },
            wideWorkspace, 1, 600);
        Require(!tie.ForcedRight && tie.Width == 600, "both_fit_stable_tie");

        // The monitor spans negative x. The rectangle leaves 880 pixels on its left and 128 on its
        // right, and with scale 1.5 the width must come out below 600 but above 500.
        var negativeMonitor = new NativeMethods.Rect { Left = -1280, Top = 0, Right = 0, Bottom = 900 };
        var scaled = SuggestionOverlay.RecallSourceSidePlacement(
            new NativeMethods.Rect { Left = -400, Top = 400, Right = -128, Bottom = 484 },
            negativeMonitor, 1.5, 600);
        Require(scaled.ForcedRight && scaled.Width > 500 && scaled.Width < 600,
            "negative_monitor_scaled_available_width");
    }

    /// <summary>
    /// Rebuilds the expected highlight from each block's selected range. For every line, the range
    /// is clipped to that line, and a rectangle runs from the leading edge of the first character
    /// to the trailing edge of the last, with a width of at least 4. It is translated into reader
    /// coordinates and clipped to the reader's bounds. The reader's rectangles and its painted list
    /// must match this in count, order and geometry to within 0.01.
    /// </summary>
    private static void AssertSameHighlight(RecallTextReader reader)
    {
        var expected = new List<Rect>();
        var visible = new Rect(reader.RenderSize);
        foreach (var (textBox, start, end) in reader.BlockSelectionsForSelfTest)
        {
            if (end <= start) continue;
            for (var line = 0; line < textBox.LineCount; line++)
            {
                var lineStart = textBox.GetCharacterIndexFromLineIndex(line);
                // The line end is clamped to the text length so that clippedEnd - 1 always indexes
                // an existing character.
                var lineEnd = Math.Min(textBox.Text.Length, lineStart + textBox.GetLineLength(line));
                var clippedStart = Math.Max(start, lineStart);
                var clippedEnd = Math.Min(end, lineEnd);
                if (clippedEnd <= clippedStart) continue;
                var first = textBox.GetRectFromCharacterIndex(clippedStart);
                // clippedEnd - 1 with trailing edge true gives the right edge of the last selected
                // character.
                var last = textBox.GetRectFromCharacterIndex(clippedEnd - 1, true);
                // Lines whose rectangles are empty are skipped, so they add nothing to the
                // expected count.
                if (first.IsEmpty || last.IsEmpty) continue;
                var point = textBox.TranslatePoint(first.TopLeft, reader);
                var rectangle = new Rect(point.X, point.Y, Math.Max(4, last.Right - first.X), Math.Max(first.Height, last.Height));
                rectangle.Intersect(visible);
                if (!rectangle.IsEmpty) expected.Add(rectangle);
            }
        }
        var actual = reader.SelectionRectangles();
        Require(actual.Count == expected.Count, "visible_line_count");
        Require(actual.SequenceEqual(reader.PaintedSelectionRectanglesForSelfTest), "painted_selection_is_current");
        for (var index = 0; index < expected.Count; index++)
            Require(
                Math.Abs(actual[index].X - expected[index].X) < .01 &&
                Math.Abs(actual[index].Y - expected[index].Y) < .01 &&
                Math.Abs(actual[index].Width - expected[index].Width) < .01 &&
                Math.Abs(actual[index].Height - expected[index].Height) < .01,
                "visible_highlight_geometry");
    }

    /// <summary>
    /// Walks the visual tree depth first and yields each TextBox without searching inside it.
    /// </summary>
    private static IEnumerable<TextBox> TextBoxes(DependencyObject parent)
    {
        if (parent is TextBox textBox)
        {
            yield return textBox;
            yield break;
        }
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
            foreach (var child in TextBoxes(VisualTreeHelper.GetChild(parent, index)))
                yield return child;
    }

    /// <summary>
    /// The nested frame ends only when an ApplicationIdle callback runs, so pending layout, render
    /// and input work at higher priorities is processed first.
    /// </summary>
    private static void Pump()
    {
        var frame = new DispatcherFrame();
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => frame.Continue = false));
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// The reason is prefixed with "reader_selection_" so that a failure names the check that
    /// broke.
    /// </summary>
    private static void Require(bool condition, string reason)
    {
        if (!condition) throw new InvalidOperationException("reader_selection_" + reason);
    }
}
