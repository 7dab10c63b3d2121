/*
 * Gives self-tests and diagnostics read-only views of the suggestion overlay: its rows, placement,
 * motion, successor lane and recall source view, with PNG capture of the visible content. Two
 * members change state: DisarmForRefresh and ExitSuccessorLaneMode. Most row probes walk the same
 * tree: a Border row, then its Grid wrapper, then the first inner Grid, then the first TextBlock.
 * DisarmForRefresh sets the non-actionable flag and clears the displayed id, so DisplaysSuggestion
 * then returns false for every id. ExitSuccessorLaneMode resets the lane and source fields, bumps
 * generation counters, and either fades the source card out or removes it at once.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;
using WpfWindow = System.Windows.Window;

namespace Galdeto.IntelliSense.Host;

internal sealed partial class SuggestionOverlay : WpfWindow
{
    /// <summary>
    /// True if any row's first text line has the row font size and is SemiBold when
    /// expectedSemiBold is set, or Medium when it is not. Rows without the wrapper, content and
    /// text structure are skipped, and an empty row list gives false.
    /// </summary>
    internal bool SelectedRowEmphasisForSelfTest(bool expectedSemiBold) =>
        rows.Children.OfType<Border>().Any(row => row.Child is Grid wrapper
            && wrapper.Children.OfType<Grid>().FirstOrDefault() is { } content
            && content.Children.OfType<TextBlock>().FirstOrDefault() is { } line
            && line.FontSize == RowFontSize
            && line.FontWeight == (expectedSemiBold ? FontWeights.SemiBold : FontWeights.Medium));

    /// <summary>
    /// Returns both placement counters at once, so a test can tell whether the full placement path
    /// or the fast reposition path ran.
    /// </summary>
    internal (int Full, int Fast) PlacementPathCountsForSelfTest()
    {
        return (fullPlacementCount, fastRepositionCount);
    }

    /// <summary>
    /// Null until a placement has been recorded, because of the null-conditional access on
    /// lastPlacement.
    /// </summary>
    internal PhysicalBounds PlacementAnchorForDiagnostic() => lastPlacement?.Anchor;
    internal PhysicalBounds PlacementAnchorForSelfTest() => PlacementAnchorForDiagnostic();
    internal PhysicalBounds NativeBoundsForDiagnostic()
    {
        // Null when there is no native handle, when GetWindowRect fails, or when the rectangle has
        // no positive width or height. Otherwise the edges become origin plus size, so left 100,
        // top 200, right 400, bottom 260 gives 100,200 with size 300×60.
        if (hwnd == IntPtr.Zero || !NativeMethods.GetWindowRect(hwnd, out var r) || r.Right <= r.Left || r.Bottom <= r.Top)
        {
            return null;
        }
        return new PhysicalBounds(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
    }
    internal PhysicalBounds NativeBoundsForSelfTest() => NativeBoundsForDiagnostic();
    /// <summary>
    /// Motion snapshot holding the running flag, the frame count, whether the source card is fading
    /// out, and the surface colours of both themes.
    /// </summary>
    internal (bool motion, int frames, bool closing, WpfColor suggestions, WpfColor source) MotionStateForSelfTest() =>
        (motion.IsRunning, motion.FrameCount, sourceClosing, theme.Surface, readerTheme.Surface);
    internal void AdvanceMotionForSelfTest(double elapsedMilliseconds)
    {
        // Lets a test step the overlay motion by a chosen number of milliseconds.
        motion.Advance(elapsedMilliseconds);
    }
    /// <summary>
    /// Pairs the popup's painted size with its layout RenderSize, so a test can compare the
    /// animated size with the final size.
    /// </summary>
    internal (WpfSize target, WpfSize destination) CardSizeForSelfTest() =>
        (popup.PaintedSize, popup.RenderSize);
    internal PhysicalBounds CatalogBoundsForSelfTest()
    {
        // Null when the popup has no physical rectangle; otherwise the edges are converted to
        // origin plus width and height, as in NativeBoundsForDiagnostic.
        if (!TryGetPopupPhysicalRect(out var rectangle))
        {
            return null;
        }
        return new PhysicalBounds(rectangle.Left, rectangle.Top,
            rectangle.Right - rectangle.Left, rectangle.Bottom - rectangle.Top);
    }
    internal void RenderInspectionPng(string path)
    {
        // Capture needs visible content that is a FrameworkElement; anything else throws with a
        // fixed code message.
        if (Content is not FrameworkElement visual || !IsVisible)
        {
            throw new InvalidOperationException("recall_source_preview_not_ready");
        }
        // Forces layout first so that ActualWidth and ActualHeight reflect the current state.
        UpdateLayout();
        // The sizes are clamped to at least 1, so an element with no measured size still gives a
        // non-empty bitmap.
        var width = Math.Max(1, visual.ActualWidth);
        var height = Math.Max(1, visual.ActualHeight);
        var tray = new DrawingVisual();
        using (var drawing = tray.RenderOpen())
        {
            // The backdrop is 48 units wider and taller than the content, which leaves a 24-unit
            // margin on every side, and its colour follows the theme's dark flag.
            drawing.DrawRectangle(Brush(theme.IsDark ? WpfColor.FromRgb(29, 34, 42) : WpfColor.FromRgb(238, 241, 245)), null,
                new Rect(0, 0, width + 48, height + 48));
            // An absolute viewbox the size of the element, with Fill stretch, draws the content
            // 1:1 at offset 24,24. For example, 300×120 content gives a 348×168 image with the
            // content spanning 24 to 324 horizontally.
            var brush = new VisualBrush(visual)
            {
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, width, height),
                Stretch = Stretch.Fill
            };
            drawing.DrawRectangle(brush, null, new Rect(24, 24, width, height));
        }
        // The pixel size is the padded size rounded up. At 96 DPI one pixel equals one
        // device-independent unit, so no scaling is applied.
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling((width + 48) * 96.0 / 96.0),
            (int)Math.Ceiling((height + 48) * 96.0 / 96.0),
            96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(tray);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // The path is resolved to a full path, and the parent folder is created when the path has
        // one; GetDirectoryName gives null or empty for a root.
        var destination = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // File.Create replaces any existing file at the destination.
        using (var stream = File.Create(destination))
        {
            encoder.Save(stream);
        }
    }
    /// <summary>
    /// True only when the capture-safe flag is set, the window is visible, the shell is not
    /// disarmed and the displayed id equals the given id exactly. While no id is displayed, every
    /// argument, including null, gives false.
    /// </summary>
    internal bool DisplaysSuggestion(string suggestionId) =>
        captureSafe && IsVisible && !nonActionableShell
        && displayedSuggestionId is not null && displayedSuggestionId == suggestionId;

    internal bool IsSuccessorLaneActive => successorLaneActive;

    /// <summary>
    /// True if any row's automation name contains the automatic-apply phrase, matched with ordinal
    /// comparison.
    /// </summary>
    internal bool AutomaticAccessibilityForSelfTest() =>
        rows.Children.OfType<Border>().Any(row => AutomationProperties.GetName(row)
            .Contains("Applies automatically when the word ends", StringComparison.Ordinal));

    internal void DisarmForRefresh()
    {
        // In typing-assist mode, the refresh blanks both key texts and restores the writing text
        // to the theme text colour.
        if (typingAssistActive)
        {
            writingKey.Text = memoryKey.Text = "";
            typingWriting.Foreground = Brush(theme.Text);
        }
        // The selected successor belongs to the exact authenticated run. An
        // ordinary refresh must not relabel the reconstructed source body as
        // obsolete while the replacement catalog is being rendered.
        if (successorLaneActive)
        {
            // Only the flags are touched here, and the method returns before the relabelling loop,
            // so lane rows keep their names.
            nonActionableShell = true;
            displayedSuggestionId = null;
            PublishPrivateDebugState("successor_lane_disarmed");
            return;
        }
        // Nothing is relabelled when the window is hidden, no rows were rendered, or the shell is
        // already disarmed, so repeated calls do nothing.
        if (!IsVisible || lastRenderedRowCount < 1 || nonActionableShell)
        {
            return;
        }
        // Each row's name becomes its first text line followed by the updating notice, so "hello"
        // becomes "hello. Suggestion is updating."; rows with no text line get the bare notice.
        foreach (var row in rows.Children.OfType<Border>())
        {
            var label = "";
            if (row.Child is Grid wrapper && wrapper.Children.OfType<Grid>().FirstOrDefault() is { } content
                && content.Children.OfType<TextBlock>().FirstOrDefault() is { } line)
            {
                label = line.Text;
            }
            AutomationProperties.SetName(row, label.Length == 0 ? "Suggestion is updating." : label + ". Suggestion is updating.");
        }
        AutomationProperties.SetName(countText, "Suggestion count updating.");
        AutomationProperties.SetName(navigationText, "Suggestion navigation unavailable while updating.");
        AutomationProperties.SetName(footer, "Suggestions updating.");
        AutomationProperties.SetName(popup, "Suggestions updating.");
        // Disarming makes DisplaysSuggestion false until the id is set again, and the debug event
        // records the stage.
        nonActionableShell = true;
        displayedSuggestionId = null;
        PublishPrivateDebugState("disarmed");
    }
    /// <summary>
    /// Lane snapshot holding the run texts, which runs use the accepted brush (compared by
    /// reference), the marker (empty when null), the display breaks and the viewport scroll
    /// metrics.
    /// </summary>
    internal SuccessorLaneVisualStateForSelfTest CaptureSuccessorLaneVisualStateForSelfTest() =>
        new(successorLaneActive, successorLaneId, successorLanePaintedAcceptedCount, displayedSuggestionId,
            successorLaneRuns.Select(run => run.Text).ToArray(),
            successorLaneRuns.Select(run => ReferenceEquals(run.Foreground, successorLaneAcceptedBrush)).ToArray(),
            successorLaneMarker ?? "", successorLaneDisplayBreaks.ToArray(),
            successorLaneViewport.VerticalOffset, successorLaneViewport.ViewportHeight, successorLaneViewport.ExtentHeight);
    /// <summary>
    /// Pending is true while a queued render generation is non-zero. It is read with Volatile
    /// because ExitSuccessorLaneMode clears it through Interlocked.
    /// </summary>
    internal (int Layouts, int Placements, int Paints, bool Pending) SuccessorLaneWorkForSelfTest()
    {
        return (successorLaneLayoutCount, successorLanePlacementCount, successorLaneProgressPaintCount,
            Volatile.Read(ref successorLaneRenderQueuedGeneration) != 0);
    }
    internal IntPtr NativeHandleForSelfTest()
    {
        return hwnd;
    }
    /// <summary>
    /// Raises PrivateDebugStateChanged with an anonymous snapshot, and does nothing without
    /// subscribers. The names array lists every row element's automation name in order.
    /// </summary>
    private void PublishPrivateDebugState(string stage, object? detail = null)
    {
        PrivateDebugStateChanged?.Invoke(stage, new
        {
            visible = IsVisible,
            disarmed = nonActionableShell,
            rows = lastRenderedRowCount,
            selected = lastSelectedIndex,
            viewportStart = lastViewportStart,
            total = lastTotalCount,
            above = lastPlacementAbove,
            successorLaneActive,
            laneRuns = successorLaneRuns.Count,
            laneAccepted = successorLanePaintedAcceptedCount,
            laneScrollOffset = successorLaneViewport.VerticalOffset,
            laneViewportHeight = successorLaneViewport.ViewportHeight,
            laneExtentHeight = successorLaneViewport.ExtentHeight,
            names = rows.Children.OfType<FrameworkElement>().Select(AutomationProperties.GetName).ToArray(),
            detail
        });
    }

    /// <summary>Leave the successor lane and the recall source view, optionally
    /// rebuilding the catalog body afterwards.</summary>
    private void ExitSuccessorLaneMode(bool restoreCatalogBody, bool animateSourceClose = false)
    {
        // hadSource is read before recallSourceActive is cleared below, because it decides whether
        // the source card must be taken down.
        var hadSource = recallSourceActive;
        // A close animates only when asked, when an interactive session existed, when motion is
        // enabled and when the window is visible; it is computed before the session is cleared on
        // the next line.
        var animateClose = animateSourceClose && interactiveRecallSession is not null && motion.Enabled && IsVisible;
        interactiveRecallSession = null;
        sourceReaderExpanded = false;
        sourceReaderSizeButton = null;
        SetReaderHitTesting(false);
        // Moves to a new lane generation and zeroes the queued-render marker, so
        // SuccessorLaneWorkForSelfTest then reports nothing pending.
        Interlocked.Increment(ref successorLaneGeneration);
        Interlocked.Exchange(ref successorLaneRenderQueuedGeneration, 0);
        successorLaneActive = false;
        successorLaneSelectionOnly = false;
        recallSourceActive = false;
        recallSourceLeadingTruncated = false;
        successorLaneMinimumAcceptedCount = 0;
        successorLaneId = null;
        successorLaneMarker = null;
        successorLaneMarkerRun = null;
        successorLaneMarkerHost = null;
        displayedSuggestionId = null;
        // Leaving the lane disarms the shell, the same as DisarmForRefresh.
        nonActionableShell = true;
        successorLanePaintedAcceptedCount = 0;
        successorLanePageStart = 0;
        successorLanePageSegmentCount = 0;
        successorLaneBoundaryExpansionUsed = false;
        // The desired accepted count is written with Volatile, matching the Volatile read of the
        // queued generation.
        Volatile.Write(ref successorLaneDesiredAcceptedCount, 0);
        successorLaneRuns.Clear();
        successorLaneSegmentInlines.Clear();
        successorLaneDisplayBreaks.Clear();
        successorLaneSuggestionIds.Clear();
        recallSourceReconstructedSeparators.Clear();
        recallSourceSeparatorOwnedWhenSelected.Clear();
        recallSourceSegmentTops.Clear();
        recallSourceSpatialBlocks.Clear();
        recallSourceBodyFontSizes.Clear();
        successorLaneScrollStops.Clear();
        successorLaneText.Inlines.Clear();
        recallSourceCanvas.Children.Clear();
        recallSourceCanvas.Width = double.NaN;
        recallSourceCanvas.Height = double.NaN;
        recallSourceLayoutActive = false;
        // The text block becomes the viewport's content again, and its typography and the host and
        // viewport sizes return to defaults; NaN means automatic size in WPF.
        successorLaneViewport.Content = successorLaneText;
        successorLaneText.FontSize = SuccessorLaneFontSize;
        successorLaneText.LineHeight = SuccessorLaneLineHeight;
        successorLaneText.LineStackingStrategy = LineStackingStrategy.MaxHeight;
        successorLaneText.Foreground = successorLanePendingBrush;
        successorLaneText.MaxWidth = double.PositiveInfinity;
        successorLaneHost.Width = double.NaN;
        successorLaneViewport.Height = double.NaN;
        successorLaneViewport.MaxHeight = double.PositiveInfinity;
        successorLaneViewport.ScrollToTop();
        // Popup width limits switch between the memory-style and standard bounds.
        popup.MinWidth = memoryStyle ? MemoryDropdownVisuals.MinimumWidth : MinimumPopupWidth;
        popup.MaxWidth = memoryStyle ? MemoryPopupMaximumWidth : MaximumPopupWidth;
        // While the source card is fading out, its width limits stay as they are, so the closing
        // card keeps its size.
        if (!animateClose && !sourceClosing)
        {
            recallSourcePopup.Width = double.NaN;
            recallSourcePopup.MinWidth = RecallSourceMinimumWidth;
            recallSourcePopup.MaxWidth = RecallSourceMaximumWidth;
        }
        if (hadSource || sourceClosing)
        {
            // Fades when this call may animate, or when a fade is already running and the caller
            // asked for animation; in that second case the check below avoids starting another
            // fade.
            if (animateClose || (sourceClosing && animateSourceClose))
            {
                if (!sourceClosing)
                {
                    sourceClosing = true;
                    // The fade callback exits if the generation moved on or closing was cancelled.
                    // An immediate exit in the else branch does both, which stops a stale fade
                    // from rebuilding the cards.
                    var version = ++sourceTransitionGeneration;
                    OverlayMotion.Fade(recallSourcePopup, recallSourcePopup.Opacity, 0, OverlayMotion.CloseMilliseconds, () =>
                    {
                        if (version != sourceTransitionGeneration || !sourceClosing)
                        {
                            return;
                        }
                        sourceClosing = false;
                        // After the fade, the popup's screen rectangle is recorded before the
                        // source card is removed and layout is rerun, because the removal can move
                        // the popup within the window.
                        var hadTarget = TryGetPopupPhysicalRect(out var target);
                        recallSourceBody.Children.Clear();
                        overlayCards.Children.Clear();
                        overlayCards.Children.Add(popup);
                        recallSourcePopup.ResetMotion();
                        UpdateLayout();
                        if (hadTarget && lastPlacement is { } placement)
                        {
                            // The window is placed again so the popup keeps its screen position,
                            // with origin equal to target minus the popup's offset scaled to
                            // physical pixels. For example, target.Left 500, offset.X 20 and
                            // ScaleX 1.5 give 470; the size is the content size scaled and rounded
                            // up.
                            var offset = popup.TranslatePoint(new WpfPoint(0, 0), this);
                            motion.Place(target.Left - (int)Math.Round(offset.X * placement.ScaleX),
                                         target.Top - (int)Math.Round(offset.Y * placement.ScaleY),
                                         (int)Math.Ceiling(ContentSize.Width * placement.ScaleX),
                                         (int)Math.Ceiling(ContentSize.Height * placement.ScaleY),
                                         placement.Work, false);
                            ApplyVisibleReposition(placement);
                        }
                    });
                }
            }
            else
            {
                // The immediate path cancels any pending fade by clearing sourceClosing and
                // bumping the generation, then leaves only the popup card.
                sourceClosing = false;
                sourceTransitionGeneration++;
                recallSourcePopup.ResetMotion();
                recallSourceBody.Children.Clear();
                overlayCards.Children.Clear();
                overlayCards.Children.Add(popup);
            }
        }
        if (!restoreCatalogBody)
        {
            return;
        }

        // Rebuilds the catalog rows on the side used by the last placement.
        RebuildCatalogBody(lastPlacementAbove);
    }

    /// <summary>
    /// Hold snapshot holding each row's visual state, the count and navigation texts and the footer
    /// visibility.
    /// </summary>
    internal HoldVisualStateForSelfTest VisualHoldStateForSelfTest() =>
        new(rows.Children.OfType<Border>().Select(CaptureRowVisualStateForSelfTest).ToArray(),
            countText.Text, navigationText.Text, footer.Visibility);

    /// <summary>Recall deliberately has no pretended focused/list model: every
    /// selectable source is rendered as a button-equivalent row with
    /// undecorated count/detail and source-name navigation copy.</summary>
    internal bool UnselectedRecallVisualForSelfTest(int expectedRows, int expectedTotal)
    {
        // Checks a visible, armed list with no selection and the expected row count. Every row and
        // its first inner Border must have transparent backgrounds, and every row name must
        // mention inspecting the source. The count text must read like "3 sources", and each row's
        // content must hold exactly one TextBlock and one SourceCaption with a non-empty label.
        return IsVisible && !nonActionableShell && lastSelectedIndex == -1
            && rows.Children.Count == expectedRows
            && rows.Children.OfType<Border>().All(row => row.Background == WpfBrushes.Transparent
                && row.Child is Grid wrapper
                && wrapper.Children.OfType<Border>().First().Background == WpfBrushes.Transparent
                && AutomationProperties.GetName(row).Contains("inspect this source", StringComparison.Ordinal))
            && countText.Text == expectedTotal + " sources"
            && navigationText.Text.Contains("inspect", StringComparison.Ordinal)
            && rows.Children.OfType<Border>().All(row => row.Child is Grid wrapper
                && wrapper.Children.OfType<Grid>().FirstOrDefault() is { } content
                && content.Children.OfType<TextBlock>().Count() == 1
                && content.Children.OfType<SourceCaption>().SingleOrDefault() is { Label: { Length: > 0 } });
    }

    internal bool RecallRowsDescribeNearMatchForSelfTest()
    {
        // An empty row list passes, because All returns true for no elements.
        return rows.Children.OfType<Border>().All(row =>
            AutomationProperties.GetName(row).Contains("Near memory match.", StringComparison.Ordinal)
            && !AutomationProperties.GetName(row).Contains("Suggested correction.", StringComparison.Ordinal));
    }

    /// <summary>
    /// Recall snapshot fields: a run counts as highlighted when its background is not transparent.
    /// Per segment, the snapshot gives whether any run other than the segment's main run is
    /// highlighted, and the joined text of those other runs. It also gives the count of
    /// reconstructed separators and whether the catalog card and the source card are shown. The
    /// last three flags say whether selected and unselected styling both appear, whether an
    /// endpoint highlight exists, and whether every run has normal weight.
    /// </summary>
    internal RecallSourceVisualStateForSelfTest CaptureRecallSourceVisualStateForSelfTest() =>
        new(recallSourceActive, recallSourceTitle.AccessibleText, recallSourceMeta.Text,
            recallSourceLeadingTruncated,
            successorLaneRuns.Select(run => run.Text).ToArray(),
            successorLaneRuns.Select(run => run.Background != WpfBrushes.Transparent).ToArray(),
            successorLaneSegmentInlines.Select((inlines, index) => inlines.OfType<Run>().Any(run =>
                index < successorLaneRuns.Count && !ReferenceEquals(run, successorLaneRuns[index])
                && run.Background != WpfBrushes.Transparent)).ToArray(),
            successorLaneSegmentInlines.Select((inlines, index) => string.Concat(inlines.OfType<Run>()
                .Where(run => index >= successorLaneRuns.Count || !ReferenceEquals(run, successorLaneRuns[index]))
                .Select(run => run.Text))).ToArray(),
            recallSourceReconstructedSeparators.Count(value => value), successorLaneMarker ?? "",
            recallSourceInstructions.Text,
            rows.Children.Count > 0 && body.Children.Contains(rows)
                && overlayCards.Children.Contains(popup),
            overlayCards.Children.Contains(popup) && overlayCards.Children.Contains(recallSourcePopup),
            recallSourceLayoutActive, recallSourceSpatialBlocks.ToArray(), recallSourceBodyFontSizes.ToArray(),
            recallSourcePopup.ActualWidth,
            successorLaneRuns.Any(run => (ReferenceEquals(run.Background, recallSourceSelectedBackgroundBrush)
                || ReferenceEquals(run.Background, recallSourceEndpointBackgroundBrush))
                && ReferenceEquals(run.Foreground, recallSourceSelectedForegroundBrush))
            && successorLaneRuns.Any(run => run.Background == WpfBrushes.Transparent
                && ReferenceEquals(run.Foreground, recallSourceUnselectedBrush)),
            successorLaneRuns.Any(run => ReferenceEquals(run.Background, recallSourceEndpointBackgroundBrush)),
            successorLaneRuns.All(run => run.FontWeight == FontWeights.Normal));
}
