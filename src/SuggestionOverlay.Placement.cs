/*
 * Positions the suggestion overlay window next to the caret, text field or foreground window, and
 * drives the successor lane, a running text of suggestion segments painted as accepted or pending.
 * PreparePlacement turns raw geometry into a Placement. ApplyPlacement then lays out, sizes, shows
 * and moves the window, while ApplyVisibleReposition only moves a window that is already visible.
 * PlacementForMeasuredHeight can flip the side once the real content height is known. Every move
 * is gated on a window handle and the captureSafe flag, and ClearNow resets all of this state. The
 * lane keeps four parallel lists (runs, inline groups, display breaks, suggestion ids) that must
 * stay index-aligned.
 */
using System.Buffers;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Galdeto.IntelliSense.Host;

internal sealed partial class SuggestionOverlay : Window
{
    /// <summary>
    /// Adds each incoming segment to the lane text and appends one entry to each of the four
    /// parallel lists, so index i always means the same segment in all of them. The colour comes
    /// from the segment's position within this batch, not within the retained history: with
    /// acceptedSegmentCount 2 and three segments, the first two get the accepted brush and the
    /// third the pending brush.
    /// </summary>
    private void AppendSuccessorLaneSegments(IReadOnlyList<SuccessorLaneSegment> segments, int acceptedSegmentCount)
    {
        for (var index = 0; index < segments.Count; index++)
        {
            var segment = segments[index];
            // Holds every inline this segment adds, its line breaks as well as its run, so
            // trimming and selection painting can treat the segment as one unit.
            var transactionInlines = new List<Inline>();
            // A break is emitted only once some run is already retained, which includes runs added
            // earlier in this loop, so the lane never opens with blank lines.
            if (successorLaneRuns.Count > 0 && segment.DisplayBreakBefore != SuccessorLaneDisplayBreak.None)
            {
                var lineBreak = new LineBreak();
                successorLaneText.Inlines.Add(lineBreak);
                transactionInlines.Add(lineBreak);
                // A paragraph break adds a second LineBreak, leaving one blank line; any other
                // non-None break adds a single LineBreak.
                if (segment.DisplayBreakBefore == SuccessorLaneDisplayBreak.Paragraph)
                {
                    var additionalLineBreak = new LineBreak();
                    successorLaneText.Inlines.Add(additionalLineBreak);
                    transactionInlines.Add(additionalLineBreak);
                }
            }
            var run = new Run(segment.DisplayText) { Foreground = index < acceptedSegmentCount ? successorLaneAcceptedBrush : successorLanePendingBrush };
            successorLaneText.Inlines.Add(run);
            transactionInlines.Add(run);
            successorLaneRuns.Add(run);
            successorLaneSegmentInlines.Add(transactionInlines);
            successorLaneDisplayBreaks.Add(segment.DisplayBreakBefore);
            successorLaneSuggestionIds.Add(segment.SuggestionId);
        }
    }

    /// <summary>
    /// Maps the ending to a marker glyph. For any other ending the marker is empty and the method
    /// returns before creating a run, leaving the run and host fields untouched.
    /// </summary>
    private void SetSuccessorLaneMarker(SuccessorLaneEnding ending)
    {
        successorLaneMarker = ending switch
        {
            SuccessorLaneEnding.Divergence => "→",
            SuccessorLaneEnding.More => "…",
            _ => ""
        };
        if (successorLaneMarker.Length == 0)
        {
            return;
        }
        // The narrow no-break space separates the marker from the last segment's text and prevents
        // a line wrap between them.
        successorLaneMarkerRun = new Run("\u202F" + successorLaneMarker) { Foreground = successorLaneMarkerBrush };
        // In source layout the segments sit on a canvas, so the marker gets its own 10-point
        // TextBlock just below the canvas's current height, and the canvas grows by 20 to make
        // room for it.
        if (recallSourceLayoutActive)
        {
            successorLaneMarkerHost = SourceLayoutTextBlock();
            successorLaneMarkerHost.FontSize = 10;
            successorLaneMarkerHost.Inlines.Add(successorLaneMarkerRun);
            Canvas.SetLeft(successorLaneMarkerHost, 0);
            Canvas.SetTop(successorLaneMarkerHost, recallSourceCanvas.Height + 1);
            recallSourceCanvas.Children.Add(successorLaneMarkerHost);
            recallSourceCanvas.Height += 20;
            return;
        }
        // Recording the host tells RemoveSuccessorLaneMarker which inline collection to remove the
        // run from.
        successorLaneMarkerHost = successorLaneText;
        successorLaneText.Inlines.Add(successorLaneMarkerRun);
    }

    /// <summary>
    /// Undoes SetSuccessorLaneMarker. It removes the run from whichever host holds it and, in
    /// source layout, also removes the host TextBlock from the canvas, then clears all three marker
    /// fields.
    /// </summary>
    private void RemoveSuccessorLaneMarker()
    {
        if (successorLaneMarkerRun is not null && successorLaneMarkerHost is not null)
        {
            successorLaneMarkerHost.Inlines.Remove(successorLaneMarkerRun);
        }
        if (recallSourceLayoutActive && successorLaneMarkerHost is not null)
        {
            recallSourceCanvas.Children.Remove(successorLaneMarkerHost);
        }
        successorLaneMarkerHost = null;
        successorLaneMarkerRun = null;
        successorLaneMarker = null;
    }

    /// <summary>
    /// Drops the oldest segments while the retained count plus incomingSegmentCount exceeds
    /// SuccessorLaneMaximumRetainedSegments, or while the retained text is longer than
    /// SuccessorLaneMaximumRetainedHistoryUtf16. For example, with a limit of 3 segments, 3
    /// retained and 2 incoming: 5 &gt; 3 removes one, 4 &gt; 3 removes another, and 1 + 2 = 3 stops
    /// the loop. Each removal deletes the segment's whole inline group and its entry in every
    /// parallel list.
    /// </summary>
    private void TrimSuccessorLaneHistory(int incomingSegmentCount)
    {
        // Counts UTF-16 code units of run text only; line breaks and the marker are not counted.
        // The length test ignores the incoming segments.
        var retainedUtf16 = successorLaneRuns.Sum(run => run.Text.Length);
        var trimmed = false;
        while (successorLaneRuns.Count > 0 &&
               (successorLaneRuns.Count + incomingSegmentCount > SuccessorLaneMaximumRetainedSegments ||
                retainedUtf16 > SuccessorLaneMaximumRetainedHistoryUtf16))
        {
            trimmed = true;
            retainedUtf16 -= successorLaneRuns[0].Text.Length;
            foreach (var transactionInline in successorLaneSegmentInlines[0])
            {
                successorLaneText.Inlines.Remove(transactionInline);
            }
            successorLaneRuns.RemoveAt(0);
            successorLaneSegmentInlines.RemoveAt(0);
            successorLaneDisplayBreaks.RemoveAt(0);
            successorLaneSuggestionIds.RemoveAt(0);
        }
        // When nothing was removed, the first segment already starts without breaks, because
        // AppendSuccessorLaneSegments never adds breaks to the first run.
        if (!trimmed || successorLaneSegmentInlines.Count == 0)
        {
            return;
        }
        // After trimming, the new first segment may still carry breaks that separated it from a
        // removed predecessor. They are stripped from the text and from its inline group, and its
        // display break is reset to None, so the lane again starts with text.
        var first = successorLaneSegmentInlines[0];
        var leadingLineBreakCount = 0;
        while (leadingLineBreakCount < first.Count && first[leadingLineBreakCount] is LineBreak)
        {
            successorLaneText.Inlines.Remove(first[leadingLineBreakCount]);
            leadingLineBreakCount++;
        }
        if (leadingLineBreakCount > 0)
        {
            successorLaneSegmentInlines[0] = first.Skip(leadingLineBreakCount).ToArray();
            successorLaneDisplayBreaks[0] = SuccessorLaneDisplayBreak.None;
        }
    }

    /// <summary>
    /// Builds one vertical offset per run plus a final stop at the maximum offset, giving runs + 1
    /// stops; stop i is where the viewport rests after i segments are accepted. Before layout,
    /// ViewportHeight can be 0, so ActualHeight is used instead. In source layout the row tops come
    /// from recallSourceSegmentTops; otherwise they come from the character rectangle at the start
    /// of each run, and an empty rectangle counts as 0.
    /// </summary>
    private void RebuildSuccessorLaneScrollStops()
    {
        successorLaneScrollStops.Clear();
        var viewportHeight = successorLaneViewport.ViewportHeight > 0
            ? successorLaneViewport.ViewportHeight
            : successorLaneViewport.ActualHeight;
        var maxOffset = Math.Max(0, successorLaneViewport.ExtentHeight - viewportHeight);
        for (var index = 0; index < successorLaneRuns.Count; index++)
        {
            var run = successorLaneRuns[index];
            var start = run.ContentStart.GetCharacterRect(LogicalDirection.Forward);
            var end = run.ContentEnd.GetCharacterRect(LogicalDirection.Backward);
            var top = recallSourceLayoutActive && index < recallSourceSegmentTops.Count
                ? recallSourceSegmentTops[index]
                : start.IsEmpty ? 0 : Math.Max(0, start.Top);
            // Source-layout rows are treated as a fixed 20 units tall. Otherwise the bottom is the
            // end rectangle's bottom, but never above the top.
            var segmentBottom = recallSourceLayoutActive ? top + 20 : end.IsEmpty ? top + 20 : Math.Max(top, end.Bottom);
            // A segment that ends inside the first viewport (with 0.5 tolerance for rounding)
            // needs no scroll. Otherwise its top is placed 40 units below the viewport top: with a
            // viewport of 200, top 300 and bottom 320, the offset is 260, then clamped to
            // 0..maxOffset.
            var minimumOffset = segmentBottom <= viewportHeight + 0.5 ? 0 : top - 40;
            successorLaneScrollStops.Add(Math.Clamp(minimumOffset, 0, maxOffset));
        }
        // The extra final stop lets a fully accepted lane scroll to the end.
        successorLaneScrollStops.Add(maxOffset);
    }

    /// <summary>
    /// Does nothing when the stops no longer match the runs, for example after an append or trim
    /// without a rebuild. The count is clamped, so 7 with 5 runs uses stop 5, the maximum offset.
    /// </summary>
    private void ScrollSuccessorLaneToAcceptedCount(int acceptedCount)
    {
        if (successorLaneScrollStops.Count != successorLaneRuns.Count + 1)
        {
            return;
        }
        var clamped = Math.Clamp(acceptedCount, 0, successorLaneRuns.Count);
        successorLaneViewport.ScrollToVerticalOffset(successorLaneScrollStops[clamped]);
    }

    /// <summary>
    /// Sizes the lane window in device pixels from the measured ContentSize times the monitor
    /// scale, capped to the work area less 8 pixels. Math.Clamp throws when min &gt; max, so the
    /// lower bound takes the smaller of MinWidth and MaxWidth.
    /// </summary>
    private bool ApplySuccessorLanePlacement(Placement placement)
    {
        if (!successorLaneActive || !IsVisible || hwnd == nint.Zero || !captureSafe)
        {
            return false;
        }
        var maxWindowWidth = Math.Max(1, placement.Work.Right - placement.Work.Left - 8);
        var maxWindowHeight = Math.Max(1, placement.Work.Bottom - placement.Work.Top - 8);
        var windowWidth = Math.Min(maxWindowWidth, (int)Math.Ceiling(Math.Clamp(
            ContentSize.Width,
            Math.Min(popup.MinWidth, popup.MaxWidth),
            popup.MaxWidth + PopupCornerRadius) * placement.ScaleX));
        var windowHeight = Math.Min(maxWindowHeight, (int)Math.Ceiling(
            Math.Max(ContentSize.Height, DisplayMinimumHeight) * placement.ScaleY));
        // Starts 6 pixels left of the target, moves left so the right edge stays 4 pixels inside
        // the work area, and never goes further left than 4 pixels from the left edge.
        var x = (int)Math.Round(Math.Max(
            placement.Work.Left + 4,
            Math.Min(placement.TargetX - 6, placement.Work.Right - windowWidth - 4)));
        // The side is recomputed from this window's own height rather than taken from
        // placement.Above. Below is preferred; above is chosen only when below overflows the
        // bottom margin and above fits within the top margin.
        var above = placement.Below + windowHeight > placement.Work.Bottom - 4 && placement.Anchor.Y - windowHeight >= placement.Work.Top + 4;
        // Above puts the window's bottom edge 4 pixels below Anchor.Y. Below clamps to the
        // margins, and the inner Math.Max keeps the upper bound at or above the lower bound when
        // the window is taller than the work area, so Clamp does not throw.
        var y = above
            ? (int)Math.Round(Math.Max(
                placement.Work.Top + 4,
                placement.Anchor.Y - windowHeight + 4))
            : Math.Clamp(placement.Below, placement.Work.Top + 4, Math.Max(placement.Work.Top + 4, placement.Work.Bottom - windowHeight - 4));
        // Moves without animation; if the move fails, lastPlacement keeps its old value.
        if (!motion.Place(x, y, windowWidth, windowHeight, placement.Work, false))
        {
            return false;
        }
        lastPlacementAbove = above;
        lastPlacement = placement with { Above = above };
        successorLanePlacementCount++;
        return true;
    }

    /// <summary>
    /// Coalesces paint requests. The CompareExchange claims the queued slot only when it holds 0,
    /// so later calls return while a callback is pending, and that callback then reads the newest
    /// desired count.
    /// </summary>
    private void QueueSuccessorLaneProgressPaint(long generation)
    {
        if (Interlocked.CompareExchange(ref successorLaneRenderQueuedGeneration, generation, 0) != 0)
        {
            return;
        }
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
            // Releases the slot only if it still holds this generation. Releasing it before
            // painting lets requests that arrive during the paint queue a fresh callback.
            if (Interlocked.CompareExchange(ref successorLaneRenderQueuedGeneration, 0, generation) != generation)
            {
                return;
            }
            // A lane that has ended, or a newer generation, makes this paint stale.
            if (!successorLaneActive || Volatile.Read(ref successorLaneGeneration) != generation)
            {
                return;
            }
            var requested = Volatile.Read(ref successorLaneDesiredAcceptedCount);
            var painted = successorLanePaintedAcceptedCount;
            // An out-of-range request is dropped and the painted count stays as it was.
            if (requested < 0 || requested > successorLaneRuns.Count)
            {
                return;
            }
            // Moving backward repaints only in selection-only mode. Otherwise the method returns
            // without changing the painted count, so runs already inserted keep the accepted
            // colour. In selection mode, painted 4 and requested 2 repaint runs 2 and 3 as
            // pending.
            if (requested < painted)
            {
                if (!successorLaneSelectionOnly)
                {
                    return;
                }
                for (var index = requested; index < painted; index++)
                {
                    successorLaneRuns[index].Foreground = successorLanePendingBrush;
                    if (recallSourceActive)
                    {
                        PaintRecallSourceSegmentSelection(index, false);
                    }
                }
            }
            else
            {
                // Moving forward repaints only the runs between painted and requested, not the
                // whole lane.
                for (var index = painted; index < requested; index++)
                {
                    successorLaneRuns[index].Foreground = successorLaneAcceptedBrush;
                    if (recallSourceActive)
                    {
                        PaintRecallSourceSegmentSelection(index, true);
                    }
                }
            }
            successorLanePaintedAcceptedCount = requested;
            if (recallSourceActive)
            {
                PaintRecallSourceSelectionEndpoint(requested);
            }
            ScrollSuccessorLaneToAcceptedCount(requested);
            // The count is relative to the current page: with pageStart 10, 5 page segments and
            // requested 12, the value is 2; it is clamped to 0..5.
            var displayedAcceptedCount = Math.Clamp(requested - successorLanePageStart, 0, successorLanePageSegmentCount);
            // Screen reader name for the lane text. In source mode it counts parts from the
            // minimum accepted count and reports at least 1.
            AutomationProperties.SetName(successorLaneText,
                recallSourceActive ? $"Source context. {Math.Max(1, requested - successorLaneMinimumAcceptedCount + 1)} source parts selected from the anchor." :
                successorLaneSelectionOnly ? $"Passage selection. {displayedAcceptedCount} of {successorLanePageSegmentCount} parts selected." :
                $"Successor sequence. {displayedAcceptedCount} of {successorLanePageSegmentCount} current parts inserted.");
            // In source mode the name goes on recallSourcePopup, otherwise on popup, and it
            // describes the keys available in each mode.
            AutomationProperties.SetName(recallSourceActive ? recallSourcePopup : popup,
                recallSourceActive ? "Memory source inspection. Destination text is unchanged. Press Tab to extend, Shift Tab to retract, Enter to paste, or Escape to cancel." :
                successorLaneSelectionOnly ? "Passage selection. Press Tab to select, Shift Tab to retract, Enter to paste, or Escape to cancel." :
                displayedSuggestionId is null ? "Successor sequence complete." : "Successor sequence. Press Tab to insert the next part.");
            successorLaneProgressPaintCount++;
            PublishPrivateDebugState("successor_lane_progress",
                new
                {
                    accepted = displayedAcceptedCount,
                    segments = successorLanePageSegmentCount,
                    pageStart = successorLanePageStart,
                    offset = successorLaneViewport.VerticalOffset,
                    pending = displayedSuggestionId is not null
                });
        }));
    }

    /// <summary>
    /// Paints one segment's inline group in source mode. Because | binds tighter than &amp;&amp;,
    /// an inline is highlighted only when selected is true and it is either the part run itself or
    /// its separator is owned when selected. Any other Run in the group gets a foreground too;
    /// LineBreaks only take a background.
    /// </summary>
    private void PaintRecallSourceSegmentSelection(int index, bool selected)
    {
        if (index < 0 || index >= successorLaneSegmentInlines.Count || index >= successorLaneRuns.Count)
        {
            return;
        }
        var partRun = successorLaneRuns[index];
        var separatorSelected = index < recallSourceSeparatorOwnedWhenSelected.Count &&
            recallSourceSeparatorOwnedWhenSelected[index];
        foreach (var inline in successorLaneSegmentInlines[index])
        {
            var transactionSelected = selected && ReferenceEquals(inline, partRun) | separatorSelected;
            inline.Background = transactionSelected
                ? recallSourceSelectedBackgroundBrush
                : Brushes.Transparent;
            if (inline is Run run && !ReferenceEquals(run, partRun))
            {
                run.Foreground = transactionSelected ? recallSourceSelectedForegroundBrush : recallSourceUnselectedBrush;
            }
        }
        // The part run's foreground follows selected directly, and its weight is reset to Normal
        // whatever it was before.
        partRun.Foreground = selected ? recallSourceSelectedForegroundBrush : recallSourceUnselectedBrush;
        partRun.FontWeight = FontWeights.Normal;
    }

    /// <summary>
    /// First returns the previous endpoint (found by brush identity) to the plain selected
    /// background, then marks run selectedEnd − 1. For example, 3 marks run 2; 0 marks nothing; a
    /// value past the count marks the last run.
    /// </summary>
    private void PaintRecallSourceSelectionEndpoint(int selectedEnd)
    {
        foreach (var run in successorLaneRuns)
        {
            if (ReferenceEquals(run.Background, recallSourceEndpointBackgroundBrush))
            {
                run.Background = recallSourceSelectedBackgroundBrush;
            }
        }
        var endpointIndex = Math.Min(selectedEnd, successorLaneRuns.Count) - 1;
        if (endpointIndex < 0)
        {
            return;
        }
        successorLaneRuns[endpointIndex].Background = recallSourceEndpointBackgroundBrush;
    }

    /// <summary>
    /// Re-measures the content and moves the window back to the last placement's anchor without new
    /// geometry. Measure time is added to presentationLayoutMs. canPresent is checked after
    /// measuring, and false clears the overlay.
    /// </summary>
    private bool RefreshVisibleContentAtPaintedAnchor(Func<bool>? canPresent = null)
    {
        if (!IsVisible || hwnd == nint.Zero || !captureSafe || lastPlacement is not { } placement)
        {
            return false;
        }
        var measureStopwatch = Stopwatch.GetTimestamp();
        MeasureCatalogForPlacement();
        presentationLayoutMs += Stopwatch.GetElapsedTime(measureStopwatch).TotalMilliseconds;
        if (canPresent is not null && !canPresent())
        {
            ClearNow();
            return false;
        }
        return ApplyVisibleReposition(placement);
    }

    /// <summary>
    /// Moves the non-actionable shell. Returns true without moving while the successor lane or
    /// pointer interaction owns the window. It attests capture safety, so it may create the window
    /// handle.
    /// </summary>
    internal bool RepositionShell(
        PhysicalBounds? caretBounds,
        PhysicalBounds? fieldBounds,
        PhysicalBounds? windowBounds,
        UiaSnapshot? current)
    {
        if (successorLaneActive || PointerInteracting)
        {
            return true;
        }
        if (!IsVisible || !nonActionableShell)
        {
            return false;
        }
        var placement = PreparePlacement(
            caretBounds,
            fieldBounds,
            windowBounds,
            current,
            attestCaptureSafety: true);
        // With no geometry to anchor to, nothing moves and the call still counts as success. A
        // failed capture safety check has cleared and hidden the shell, which is a failure.
        return placement is null ? IsVisible : ApplyPlacement(placement);
    }

    /// <summary>
    /// Fast path for a window already shown. It needs an existing handle and an earlier passing
    /// capture check, and it never runs the safety check itself.
    /// </summary>
    internal bool RepositionVisible(
        PhysicalBounds? caretBounds,
        PhysicalBounds? fieldBounds,
        PhysicalBounds? windowBounds,
        UiaSnapshot? current = null)
    {
        if (successorLaneActive || PointerInteracting)
        {
            return true;
        }
        if (!IsVisible || hwnd == nint.Zero || !captureSafe)
        {
            return false;
        }
        var placement = PreparePlacement(caretBounds, fieldBounds, windowBounds, current, attestCaptureSafety: false);
        return placement is not null && ApplyVisibleReposition(placement);
    }

    /// <summary>
    /// Explicit bounds win over snapshot geometry, and the foreground window's rectangle is used as
    /// the window when it is non-empty. Returns null when there is no geometry at all. The anchor
    /// prefers the caret, then the field, then the window.
    /// </summary>
    private Placement? PreparePlacement(
        PhysicalBounds? caretBounds,
        PhysicalBounds? fieldBounds,
        PhysicalBounds? windowBounds,
        UiaSnapshot? current,
        bool attestCaptureSafety = true)
    {
        var caret = caretBounds ?? (current?.HasCaretGeometry == true
            ? new PhysicalBounds(current.CaretX!.Value, current.CaretY!.Value, current.CaretWidth!.Value, current.CaretHeight!.Value)
            : null);
        var field = fieldBounds ?? (current?.HasFieldGeometry == true
            ? new PhysicalBounds(current.FieldX!.Value, current.FieldY!.Value, current.FieldWidth!.Value, current.FieldHeight!.Value)
            : null);
        var window = windowBounds ?? (current?.HasWindowGeometry == true
            ? new PhysicalBounds(current.WindowX!.Value, current.WindowY!.Value, current.WindowWidth!.Value, current.WindowHeight!.Value)
            : null);
        if (window is null && NativeMethods.GetWindowRect(NativeMethods.GetForegroundWindow(), out var foreground) &&
            foreground.Right > foreground.Left && foreground.Bottom > foreground.Top)
        {
            window = new PhysicalBounds(foreground.Left, foreground.Top, foreground.Right - foreground.Left, foreground.Bottom - foreground.Top);
        }
        if (caret is null && field is null && window is null)
        {
            return null;
        }
        // Attesting ensures a handle and reruns ApplyCaptureSafety; a failure clears and hides the
        // overlay before null is returned.
        if (attestCaptureSafety)
        {
            if (hwnd == nint.Zero)
            {
                hwnd = new WindowInteropHelper(this).EnsureHandle();
            }
            captureSafe = ApplyCaptureSafety();
            if (!captureSafe)
            {
                ClearNow();
                return null;
            }
        }
        else if (hwnd == nint.Zero || !captureSafe)
        {
            return null;
        }
        var refined = caret ?? field ?? window!;
        var anchorX = refined.X;
        // With a caret or field the anchor sits 3 pixels below its bottom; with only a window it
        // sits PopupCornerRadius below the window top.
        var anchorY = caret is not null || field is not null
            ? refined.Y + refined.Height + 3
            : refined.Y + PopupCornerRadius;
        var (work, scaleX, scaleY) = NativeMethods.MonitorMetrics(anchorX, anchorY);
        // The content has not been measured yet, so the side is first judged by
        // PlacementInspectionHeight. PixelPlacementSide may then override it, and
        // PlacementForMeasuredHeight corrects it after measuring.
        var requiredHeight = (int)Math.Ceiling(PlacementInspectionHeight * scaleY);
        var below = (int)Math.Round(anchorY - 4);
        var preferAbove = below + requiredHeight > work.Bottom - 4 && refined.Y - requiredHeight >= work.Top + 4;
        preferAbove = PixelPlacementSide(refined, field, window, work, scaleX, scaleY, below, requiredHeight, preferAbove);
        return new Placement(refined, anchorX, work, scaleX, scaleY, below, preferAbove);
    }

    /// <summary>
    /// Full placement. It arranges the rows for the side, rebuilds and measures the body, possibly
    /// flips the side and lays out again, then positions, shows and moves the window, checking
    /// capture safety along the way. Any failure clears the overlay and returns false.
    /// </summary>
    private bool ApplyPlacement(Placement placement, Func<bool>? canPresent = null)
    {
        if (canPresent is not null && !canPresent())
        {
            ClearNow();
            return false;
        }
        var wasVisible = IsVisible;
        // While the source is closing, only the placement is recorded and layout updated; the
        // window is not moved.
        if (sourceClosing)
        {
            lastPlacement = placement;
            UpdateLayout();
            return true;
        }
        fullPlacementCount++;
        ArrangeTypingRows(placement.Above);
        RebuildCatalogBody(placement.Above);
        var measureStopwatch = Stopwatch.GetTimestamp();
        MeasureCatalogForPlacement();
        var sidedPlacement = PlacementForMeasuredHeight(placement);
        // If the measured height forces the other side, the rows are reordered and the body is
        // rebuilt and re-measured, so the row order matches the final side.
        if (sidedPlacement.Above != placement.Above)
        {
            ArrangeRowsForSide(placement.Above, sidedPlacement.Above);
            RebuildCatalogBody(sidedPlacement.Above);
            MeasureCatalogForPlacement();
        }
        placement = sidedPlacement;
        lastPlacementAbove = placement.Above;
        // The move animates only when the window was already visible on the same side and at the
        // same scale; otherwise it jumps.
        var animateReveal = wasVisible &&
            lastPlacement?.Above == placement.Above &&
            lastPlacement.ScaleX == placement.ScaleX &&
            lastPlacement.ScaleY == placement.ScaleY;
        presentationLayoutMs += Stopwatch.GetElapsedTime(measureStopwatch).TotalMilliseconds;
        var windowWidth = (int)Math.Ceiling(
            Math.Clamp(ContentSize.Width, DisplayMinimumWidth, popup.MaxWidth + PopupCornerRadius) * placement.ScaleX);
        var windowHeight = (int)Math.Ceiling(Math.Max(ContentSize.Height, DisplayMinimumHeight) * placement.ScaleY);
        var x = (int)Math.Round(Math.Max(
            placement.Work.Left + 4,
            Math.Min(placement.TargetX - 6, placement.Work.Right - windowWidth - 4)));
        var y = placement.Above
            ? (int)Math.Round(Math.Max(
                placement.Work.Top + 4,
                placement.Anchor.Y - windowHeight + 4))
            : Math.Clamp(
                placement.Below,
                placement.Work.Top + 4,
                Math.Max(placement.Work.Top + 4, placement.Work.Bottom - windowHeight - 4));
        // On first show the window is made topmost at its final rectangle before Show, and a
        // failure clears it.
        if (!wasVisible && !NativeMethods.SetWindowPos(
            hwnd,
            NativeMethods.HwndTopmost,
            x,
            y,
            windowWidth,
            windowHeight,
            16u))
        {
            ClearNow();
            return false;
        }
        captureSafe = ApplyCaptureSafety();
        if (!captureSafe)
        {
            ClearNow();
            return false;
        }
        // canPresent is checked again just before Show, since layout and the native calls above
        // come after the first check.
        if (canPresent is not null && !canPresent())
        {
            ClearNow();
            return false;
        }
        if (!IsVisible)
        {
            Show();
        }
        if (!motion.Place(x, y, windowWidth, windowHeight, placement.Work, animateReveal))
        {
            ClearNow();
            return false;
        }
        // The popup reveal animation runs only on first show and only when motion is enabled.
        if (!wasVisible && motion.Enabled)
        {
            OverlayMotion.Reveal(popup, 0, 3);
        }
        captureSafe = ApplyCaptureSafety();
        if (!captureSafe)
        {
            ClearNow();
            return false;
        }
        lastPlacement = placement;
        PixelPlacementSide(placement.Anchor, pixelField, pixelWindow, placement.Work, placement.ScaleX, placement.ScaleY, placement.Below, (int)Math.Ceiling(PlacementInspectionHeight * placement.ScaleY), placement.Above);
        return true;
    }

    /// <summary>
    /// The successor lane places itself, so this reports success without moving while the lane is
    /// active.
    /// </summary>
    private bool ApplyVisibleReposition(Placement placement)
    {
        if (successorLaneActive)
        {
            return true;
        }
        if (sourceClosing)
        {
            lastPlacement = placement;
            return true;
        }
        if (!IsVisible || hwnd == nint.Zero || !captureSafe)
        {
            return false;
        }
        placement = PlacementForMeasuredHeight(placement);
        if (placement.Above != lastPlacementAbove)
        {
            ArrangeRowsForSide(lastPlacementAbove, placement.Above);
            RebuildCatalogBody(placement.Above);
            MeasureCatalogForPlacement();
        }
        // The move animates only when the side is unchanged; the Place call below also requires an
        // unchanged scale.
        var animateReveal = lastPlacementAbove == placement.Above;
        lastPlacementAbove = placement.Above;
        var windowWidth = (int)Math.Ceiling(
            Math.Clamp(ContentSize.Width, DisplayMinimumWidth, popup.MaxWidth + PopupCornerRadius) * placement.ScaleX);
        var windowHeight = (int)Math.Ceiling(Math.Max(ContentSize.Height, DisplayMinimumHeight) * placement.ScaleY);
        var x = (int)Math.Round(Math.Max(
            placement.Work.Left + 4,
            Math.Min(placement.TargetX - 6, placement.Work.Right - windowWidth - 4)));
        var y = placement.Above
            ? (int)Math.Round(Math.Max(
                placement.Work.Top + 4,
                placement.Anchor.Y - windowHeight + 4))
            : Math.Clamp(
                placement.Below,
                placement.Work.Top + 4,
                Math.Max(placement.Work.Top + 4, placement.Work.Bottom - windowHeight - 4));
        if (!motion.Place(
            x,
            y,
            windowWidth,
            windowHeight,
            placement.Work,
            animateReveal &&
                lastPlacement?.ScaleX == placement.ScaleX &&
                lastPlacement.ScaleY == placement.ScaleY))
        {
            return false;
        }
        lastPlacement = placement;
        ++fastRepositionCount;
        return true;
    }

    /// <summary>
    /// Measures with width capped and unlimited height, so ContentSize reflects the full catalog
    /// height, then arranges at the desired size. Non-FrameworkElement content falls back to
    /// UpdateLayout.
    /// </summary>
    private void MeasureCatalogForPlacement()
    {
        if (Content is not FrameworkElement frame)
        {
            UpdateLayout();
            return;
        }
        frame.Measure(new Size(popup.MaxWidth + PopupCornerRadius, double.PositiveInfinity));
        frame.Arrange(new Rect(new Point(), frame.DesiredSize));
        frame.UpdateLayout();
    }

    /// <summary>
    /// When the side changes, typing-assist rows are rebuilt by ArrangeTypingRows and Field Recall
    /// rows are left alone; any other rows are reversed, so their order mirrors on the new side.
    /// </summary>
    private void ArrangeRowsForSide(bool previousAbove, bool above)
    {
        if (previousAbove == above)
        {
            return;
        }
        if (typingAssistActive)
        {
            ArrangeTypingRows(above);
            return;
        }
        if (fieldRecallVisible)
        {
            // Field Recall rows keep their existing order while the placement side changes.
            return;
        }
        var children = rows.Children.Cast<UIElement>().Reverse().ToArray();
        rows.Children.Clear();
        foreach (var child in children)
        {
            rows.Children.Add(child);
        }
    }

    /// <summary>
    /// Flips the side only when the current side does not fit and the other one does; if neither
    /// fits, the placement is kept. For example, with work area 0..1080, Below 999, Anchor.Y 1000
    /// and height 300: below needs 1299 &gt; 1076, while above gives 700 ≥ 4, so the placement
    /// becomes above.
    /// </summary>
    private Placement PlacementForMeasuredHeight(Placement placement)
    {
        var actualHeight = Math.Ceiling(Math.Max(ContentSize.Height, DisplayMinimumHeight) * placement.ScaleY);
        var aboveFits = placement.Anchor.Y - actualHeight >= placement.Work.Top + 4;
        var belowFits = placement.Below + actualHeight <= placement.Work.Bottom - 4;
        if (placement.Above && !aboveFits && belowFits)
        {
            return placement with { Above = false };
        }
        if (!placement.Above && !belowFits && aboveFits)
        {
            return placement with { Above = true };
        }
        return placement;
    }

    /// <summary>
    /// The timer is started only when it is not already running, so repeated calls do not extend
    /// the grace period.
    /// </summary>
    internal void ClearAfterFocusGrace()
    {
        if (!IsVisible)
        {
            return;
        }
        DisarmForRefresh();
        if (!focusCloseTimer.IsEnabled)
        {
            focusCloseTimer.Start();
        }
    }

    /// <summary>
    /// Resets every presentation state. Motion and timers are stopped before Hide, and the
    /// successor lane is exited after it.
    /// </summary>
    internal void ClearNow()
    {
        ExitFieldRecallPresentation();
        renderedFieldRecall = null;
        fieldRecallVisible = false;
        StopPixelPlacement();
        ClosePopupMenu();
        interactionSuggestion = null;
        focusCloseTimer.Stop();
        typingAssistActive = false;
        IsMemoryShell = false;
        motion.Stop();
        motionOwner = null;
        popup.ResetMotion();
        recallSourcePopup.ResetMotion();
        ++sourceTransitionGeneration;
        if (IsVisible)
        {
            Hide();
        }
        ExitSuccessorLaneMode(true, false);
        rows.Children.Clear();
        // The chained assignment resets all four render counters to 0.
        lastRenderedRowCount = lastSelectedIndex = lastViewportStart = lastTotalCount = 0;
        lastPlacement = null;
        nonActionableShell = false;
        displayedSuggestionId = null;
        PublishPrivateDebugState("cleared");
    }

    /// <summary>
    /// Returns true only when the cached render counters match, both automation names match their
    /// expected text (selected is 0-based, so 0 of 5 must read "1 of 5 suggestions."), and at least
    /// one row's name contains the phrase for the chosen mode.
    /// </summary>
    internal bool VisualStateForSelfTest(int rowCount, int selected, int viewportStart, int total, bool successor)
    {
        if (lastRenderedRowCount != rowCount ||
            lastSelectedIndex != selected ||
            lastViewportStart != viewportStart ||
            lastTotalCount != total ||
            AutomationProperties.GetName(countText) != $"{selected + 1} of {total} suggestions." ||
            AutomationProperties.GetName(navigationText) != "Use Up and Down arrows to browse suggestions.")
        {
            return false;
        }
        return rows.Children
            .OfType<FrameworkElement>()
            .Any(item => AutomationProperties.GetName(item).Contains(
                successor ? "Has learned successor" : "Press Tab",
                StringComparison.Ordinal));
    }
}
