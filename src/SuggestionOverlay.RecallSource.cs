/*
 * Shows a remembered source card beside the completion popup, in one of two modes. Word-completion
 * suggestions get an interactive reader with close, expand and previous/next source buttons and
 * keyboard hints; other suggestions get a fixed source lane where Tab extends a selection from an
 * anchor segment. The lane path fills a set of parallel lists, one entry per display slot, through
 * AppendRecallSourceSegment and AppendRecallSourceTrailingSeparator. It lays them out as wrapped
 * text or as a spatial canvas, then paints the selection, sizes the viewport and places the card;
 * if placement fails, it leaves lane mode. Later update calls act only while their mode and
 * session are still current. A window hook and the extended window style keep the window from
 * activating and let clicks outside the card pass through.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Automation;
namespace Galdeto.IntelliSense.Host;
/// <summary>
/// Isolated floating completion row. It never activates and never owns insertion authority.
/// </summary>
sealed partial class SuggestionOverlay : Window
{
    /// <summary>
    /// Returns true once the fixed lane is laid out, painted and placed. Before any guard runs, the
    /// footer is already reset to the plain instructions, so a false result still leaves that
    /// change behind.
    /// </summary>
    internal bool ShowRecallSource(RecallSelectionSession session)
    {
        // Word completions use the interactive reader instead, which has its own guards and header
        // chrome.
        if (session.Suggestion.IsWordCompletion) return ShowInteractiveRecallSource(session);
        // The interactive reader swaps the footer child for hint chrome, so the plain instructions
        // block is put back here.
        recallSourceFooter.Child = recallSourceInstructions;
        recallSourceInstructions.Text = "Tab selects more    Enter pastes";
        var view = session.SourceView;
        // The anchor must index a real segment, and the selection must hold 1 up to
        // MaximumSelectableSegmentCount parts. The window also needs a handle, a prior placement
        // and a readable popup rect. For example, with 5 segments, anchor 4 passes and anchor 5
        // fails.
        if (view.Segments.Count < 1 ||
            view.AnchorIndex < 0 || view.AnchorIndex >= view.Segments.Count ||
            session.SelectedSegmentCount < 1 ||
            session.SelectedSegmentCount > view.MaximumSelectableSegmentCount ||
            !IsVisible ||
            hwnd == IntPtr.Zero ||
            !captureSafe ||
            lastPlacement is not { } placement ||
            !TryGetPopupPhysicalRect(out var physicalRect))
        { return false; }

        // Clears any earlier lane mode before the lane fields below are set, so old runs and ids
        // do not mix with this source.
        ExitSuccessorLaneMode(restoreCatalogBody: true);
        recallSourceActive = true;
        recallSourceLeadingTruncated = view.LeadingTruncated;
        successorLaneSelectionOnly = true;
        // Retraction never goes below one part from the anchor; with anchor 2 the minimum accepted
        // count is 3. UpdateRecallSourceSelection compares against this value to confirm the
        // anchor is unchanged.
        successorLaneMinimumAcceptedCount = view.AnchorIndex + 1;
        successorLaneId = view.SourceViewHandle;
        successorLanePageStart = 0;
        successorLanePageSegmentCount = view.DisplaySegmentCount;
        // Exclusive end index, not a count: anchor 2 with 3 selected parts covers slots 2, 3 and 4
        // and gives 5.
        var selectedEndIndex = view.AnchorIndex + session.SelectedSegmentCount;
        successorLanePaintedAcceptedCount = selectedEndIndex;
        // Painted and desired counts start equal, so no repaint is pending. The desired count is
        // written with Volatile.Write because the queued progress paint reads it.
        Volatile.Write(ref successorLaneDesiredAcceptedCount, selectedEndIndex);
        var desiredWidth = RecallSourceDesiredWidth(view, placement.ScaleX);
        var (onLeft, width) = RecallSourceSidePlacement(physicalRect, placement.Work, placement.ScaleX, desiredWidth);
        recallSourceOnLeft = onLeft;
        // The minimum is capped at the chosen width so a narrow side slot never gets a minimum
        // larger than its maximum.
        recallSourcePopup.MinWidth = Math.Min(RecallSourceMinimumWidth, width);
        recallSourcePopup.MaxWidth = width;
        recallSourcePopup.Width = width;
        // The lane gets at least 150 units after card padding and the text at least 130 after host
        // padding. For example, a width of 300 with 8 padding each side gives 284 for the host.
        var availableSourceWidth = Math.Max(
            150.0,
            width - recallSourcePopup.Padding.Left - recallSourcePopup.Padding.Right);
        successorLaneHost.Width = availableSourceWidth;
        successorLaneText.MaxWidth = Math.Max(
            130.0,
            availableSourceWidth - successorLaneHost.Padding.Left - successorLaneHost.Padding.Right);
        // The linear layout is always built first. A view with layout blocks then tries the
        // spatial canvas, and if that returns false the linear text is rebuilt so the lane lists
        // match it.
        RebuildRecallSourceLinearLayout(view, selectedEndIndex);
        if (view.Layout is not null &&
            !RebuildRecallSourceSpatialLayout(view, selectedEndIndex, successorLaneText.MaxWidth, placement.ScaleX))
        {
            RebuildRecallSourceLinearLayout(view, selectedEndIndex);
        }
        // The lane end marker reads as a complete excerpt only when the view stopped at its
        // retained limit.
        SetSuccessorLaneMarker(view.Termination == RecallSourceTermination.Limit
            ? SuccessorLaneEnding.ExcerptComplete
            : SuccessorLaneEnding.None);
        // Runs counts every slot, trailing separator included. Only slots from the anchor up to
        // the exclusive end are painted as selected; earlier slots stay as context.
        for (var index = 0; index < successorLaneRuns.Count; index++)
        { PaintRecallSourceSegmentSelection(index, index >= view.AnchorIndex && index < selectedEndIndex); }
        PaintRecallSourceSelectionEndpoint(selectedEndIndex);
        // Rebuilds the header as title plus metadata, dropping any top row left by the interactive
        // reader. The theme is then chosen with no source background.
        RestoreSourceHeader();
        ApplyReaderTheme(null);
        // Each field falls back from the view to the candidate. The display name falls back
        // further to a readable form of the resource id.
        recallSourceTitle.SetSource(
            view.ApplicationId ?? session.Candidate.ApplicationId,
            view.DisplaySource ?? session.Candidate.DisplaySource ?? HumanReadableResource(view.ResourceId),
            view.ObservedAt,
            view.ApplicationIconKey ?? session.Candidate.SourceIconKey);
        var metadata = new List<string>();
        if (view.LeadingTruncated) metadata.Add("earlier context omitted");
        // Checks every lane slot, the trailing separator included, for a separator rebuilt from
        // geometry.
        if (recallSourceReconstructedSeparators.Any(value => value)) metadata.Add("spacing approximated");
        recallSourceMeta.Text = string.Join("  ·  ", metadata);
        recallSourceMeta.Visibility = metadata.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        recallSourceMeta.ToolTip = string.IsNullOrWhiteSpace(view.ResourceId) ? null : view.ResourceId;
        AutomationProperties.SetName(
            recallSourceHeader,
            $"Source for {session.Candidate.ExactCandidate}. {recallSourceTitle.AccessibleText}. {recallSourceMeta.Text}");
        AutomationProperties.SetName(
            recallSourceInstructions,
            "Tab extends the exact source selection. Shift Tab retracts it to the anchor. Enter pastes once. Escape cancels.");

        // Height NaN lets the viewport size to content under the screen-based limit until real
        // geometry exists below.
        var screenHeight = placement.Work.Bottom - placement.Work.Top;
        var maximumViewportHeight = SuccessorLaneViewportHeightLimit(screenHeight, placement.ScaleY);
        successorLaneViewport.Height = double.NaN;
        successorLaneViewport.MaxHeight = maximumViewportHeight;
        successorLaneViewport.ScrollToTop();
        recallSourceBody.Children.Clear();
        recallSourceBody.Children.Add(recallSourceHeader);
        recallSourceBody.Children.Add(successorLaneHost);
        recallSourceBody.Children.Add(recallSourceFooter);
        AttachRecallSourceCard(recallSourceOnLeft);
        nonActionableShell = false;
        displayedSuggestionId = session.Suggestion.SuggestionId;
        successorLaneActive = true;
        AutomationProperties.SetName(successorLaneText,
            $"Source context. {session.SelectedSegmentCount} source parts selected from the anchor." +
            (recallSourceReconstructedSeparators.Any(value => value)
                ? " Some spacing was reconstructed from source geometry."
                : string.Empty));
        AutomationProperties.SetName(
            recallSourcePopup,
            "Memory source inspection. Destination text is unchanged. Press Tab to extend, Shift Tab to retract, Enter to paste, or Escape to cancel.");
        // Layout must run before DesiredSize, ExtentHeight and the canvas height are read.
        UpdateLayout();
        // Once geometry exists, fit the viewport to its actual content.
        var initialContentHeight = recallSourceLayoutActive
            ? recallSourceCanvas.Height
            : successorLaneText.DesiredSize.Height;
        // Takes the larger of content and extent, clamped to 20 through the limit. For example,
        // content 30 with extent 45 and a limit of 200 gives 45.
        var contentHeight = Math.Clamp(Math.Max(initialContentHeight, successorLaneViewport.ExtentHeight), 20, maximumViewportHeight);
        successorLaneViewport.Height = contentHeight;
        successorLaneViewport.MaxHeight = contentHeight;
        // Scroll stops depend on the final viewport height, so they are rebuilt after the second
        // layout and then scrolled to the selection end.
        UpdateLayout(); RebuildSuccessorLaneScrollStops(); ScrollSuccessorLaneToAcceptedCount(selectedEndIndex);
        successorLaneLayoutCount++;
        // If the card cannot be placed, lane mode is undone so the catalog body returns, and the
        // call reports failure.
        if (!ApplyRecallSourcePlacement(placement, physicalRect, false))
        {
            ExitSuccessorLaneMode(restoreCatalogBody: true);
            return false;
        }
        // Records handles, counts, side and termination for diagnostics after a successful show.
        PublishPrivateDebugState("recall_source_shown", new
        {
            view.SourceViewHandle,
            view.OccurrenceHandle,
            view.AnchorIndex,
            view.DisplaySegmentCount,
            session.SelectedSegmentCount,
            ReconstructedSeparatorCount = recallSourceReconstructedSeparators.Count(value => value),
            LayoutBlockCount = view.Layout?.Blocks.Count ?? 0,
            Side = recallSourceOnLeft ? "LEFT" : "RIGHT",
            Termination = view.Termination.ToString().ToUpperInvariant(),
        });
        return true;
    }

    /// <summary>
    /// Shows the selectable reader for a word completion and builds its header row on each call.
    /// Its guards cover only window state, since the reader takes the view as given.
    /// </summary>
    private bool ShowInteractiveRecallSource(RecallSelectionSession session)
    {
        if (!IsVisible || hwnd == IntPtr.Zero || !captureSafe || lastPlacement is not { } placement || !TryGetPopupPhysicalRect(out var physicalRect)) return false;
        // A matching source identity is passed to the reader so it can keep its state, and it also
        // skips the reveal animation.
        bool sameSource = interactiveRecallSession?.SourceView.SourceIdentity == session.SourceView.SourceIdentity;
        // The expanded state counts only if a card was already showing. It is read before
        // ExitSuccessorLaneMode and written back after it, so it survives that call.
        bool expanded = recallSourceActive && sourceReaderExpanded;
        // The popup width is taken before leaving lane mode, so the provider panel can keep its
        // size while Tab moves focus to the source.
        double memoryPopupWidth = popup.ActualWidth;
        ExitSuccessorLaneMode(true, false);
        sourceReaderExpanded = expanded;
        if (session.Suggestion.TypingPresentation == "MEMORY") // Keep the provider panel during Tab.
            popup.MinWidth = popup.MaxWidth = Math.Clamp(memoryPopupWidth, 320, MemoryPopupMaximumWidth);
        interactiveRecallSession = session;
        recallSourceActive = true;
        var view = session.SourceView;
        var (onLeft, width) = RecallSourceSidePlacement(physicalRect, placement.Work, placement.ScaleX, RecallSourceDesiredWidth(view, placement.ScaleX, sourceReaderExpanded));
        recallSourceOnLeft = onLeft;
        recallSourcePopup.MinWidth = Math.Min(RecallSourceMinimumWidth, width);
        recallSourcePopup.MaxWidth = recallSourcePopup.Width = width;
        recallSourcePopup.Padding = new Thickness(7);
        // The reader keeps at least 100 units even when the side slot is narrow.
        recallTextReader.Width = Math.Max(100, width - 28);
        recallTextReader.MaxHeight = SourceReaderHeightLimit(placement.Work.Bottom - placement.Work.Top, placement.ScaleY, sourceReaderExpanded);
        recallTextReader.IsHitTestVisible = true;
        recallTextReader.Opacity = 1;
        recallTextReader.SetFallbackTheme(memoryStyle ? MemoryPopupPalette.ReaderTheme(theme) : theme);
        recallTextReader.SetSource(view, session.SelectedSegmentCount, placement.ScaleX, sameSource);
        // The header theme follows the reader's own background colour when the reader exposes a
        // solid brush.
        ApplyReaderTheme((recallTextReader.Background as SolidColorBrush)?.Color);
        RestoreSourceHeader();
        recallSourceTitle.SetSource(view.ApplicationId, view.DisplaySource ?? HumanReadableResource(view.ResourceId), view.ObservedAt, view.ApplicationIconKey ?? session.Candidate.SourceIconKey);
        var metadata = new List<string>();
        if (view.LeadingTruncated) metadata.Add("earlier context omitted");
        // The interactive path never fills the lane lists, so approximate spacing is read from the
        // segments' separator authority.
        if (view.Segments.Any(segment => segment.SeparatorAuthority == RecallSeparatorAuthority.GeometryReconstructed)) metadata.Add("spacing approximated");
        if (view.Termination == RecallSourceTermination.Limit) metadata.Add("retained excerpt");
        recallSourceMeta.Text = string.Join(" · ", metadata);
        recallSourceMeta.Visibility = metadata.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        var sources = session.Candidate.EffectiveRecallSources;
        // Position is -1 when the occurrence is not listed. The counter then reads "1 of N", and
        // both arrows are disabled because Next requires position >= 0.
        var position = sources.ToList().FindIndex(source => source.OccurrenceHandle == view.OccurrenceHandle);
        SetReaderBrowsingHints(sources.Count);
        // The title moves into a DockPanel where right-docked buttons are added first. The title
        // is added last so it fills the remaining space; Close sits rightmost, then Expand.
        recallSourceHeader.Children.Remove(recallSourceTitle);
        var topRow = new DockPanel { LastChildFill = true };
        var closeButton = SourceReaderChrome.Button(readerTheme, "×", "Close source", () => RecallSourceDismissRequested?.Invoke(), true);
        AutomationProperties.SetAutomationId(closeButton, "GaldetoSourceClose");
        DockPanel.SetDock(closeButton, Dock.Right);
        topRow.Children.Add(closeButton);
        sourceReaderSizeButton = SourceReaderChrome.Button(readerTheme, "⤢", "Expand source", ToggleSourceReaderSize);
        AutomationProperties.SetAutomationId(sourceReaderSizeButton, "GaldetoSourceExpand");
        UpdateSourceReaderSizeButton();
        DockPanel.SetDock(sourceReaderSizeButton, Dock.Right);
        topRow.Children.Add(sourceReaderSizeButton);
        // Navigation appears only for two or more sources.
        if (sources.Count > 1)
        {
            var navigation = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 4, 0) };
            navigation.Children.Add(ReaderNavigationButton("‹", "Previous source", -1, position > 0));
            navigation.Children.Add(new TextBlock { Text = $"{Math.Max(0, position) + 1} of {sources.Count}", FontSize = 11, Foreground = Brush(readerTheme.MutedText), Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
            navigation.Children.Add(ReaderNavigationButton("›", "Next source", 1, position >= 0 && position < sources.Count - 1));
            AutomationProperties.SetAutomationId(navigation, "GaldetoSourceNavigation");
            // Below 440 units the arrows get their own centered row after the metadata; otherwise
            // they dock right of the title, inside the Expand button.
            if (width < 440) { navigation.HorizontalAlignment = HorizontalAlignment.Center; recallSourceHeader.Children.Add(navigation); }
            else { DockPanel.SetDock(navigation, Dock.Right); topRow.Children.Add(navigation); }
        }
        topRow.Children.Add(recallSourceTitle);
        // Inserting at index 0 keeps the top row above the metadata line left by
        // RestoreSourceHeader.
        recallSourceHeader.Children.Insert(0, topRow);
        recallSourceBody.Children.Clear();
        recallSourceBody.Children.Add(recallSourceHeader);
        recallReaderSurface.BorderBrush = Brush(readerTheme.Border);
        recallSourceBody.Children.Add(recallReaderSurface);
        recallSourceBody.Children.Add(recallSourceFooter);
        AttachRecallSourceCard(onLeft);
        // Turns on hit testing so the reader can be dragged to select and copy.
        SetReaderHitTesting(true);
        nonActionableShell = false;
        displayedSuggestionId = session.Suggestion.SuggestionId;
        AutomationProperties.SetName(recallSourcePopup, "Remembered source. Drag to select and copy exact source text.");
        UpdateLayout();
        if (!ApplyRecallSourcePlacement(placement, physicalRect, false))
        { ExitSuccessorLaneMode(restoreCatalogBody: true); return false; }
        // Slides in from the side away from the popup, only when the source changed.
        if (motion.Enabled && !sameSource) OverlayMotion.Reveal(recallSourcePopup, onLeft ? 4 : -4, 0);
        return true;
    }
    /// <summary>
    /// Puts the header back to title and metadata. The title is detached first because an element
    /// in a WPF panel cannot be added to a second panel; Clear then drops any top row and
    /// navigation.
    /// </summary>
    private void RestoreSourceHeader()
    {
        if (recallSourceTitle.Parent is Panel oldParent) oldParent.Children.Remove(recallSourceTitle);
        recallSourceHeader.Children.Clear();
        recallSourceHeader.Children.Add(recallSourceTitle);
        recallSourceHeader.Children.Add(recallSourceMeta);
    }

    private void ApplyReaderTheme(Color? background)
    {
        // The hints key is cleared so the next SetReaderHints rebuilds the footer in the new
        // colours. Memory style always uses the memory palette, whatever the background.
        readerHintsKey = null; readerTheme = memoryStyle ? MemoryPopupPalette.ReaderTheme(theme) : IntellisenseVisualTheme.ForSource(background, theme);
        recallSourcePopup.Background = memoryStyle ? memoryVisuals.Background : Brush(readerTheme.Surface);
        recallSourcePopup.BorderBrush = Brush(readerTheme.Border);
        recallSourceTitle.SetTheme(readerTheme, prominent: true);
        recallSourceMeta.Foreground = recallSourceInstructions.Foreground = Brush(readerTheme.MutedText);
    }

    /// <summary>
    /// The button raises RecallSourceNavigationRequested with -1 for previous or +1 for next.
    /// </summary>
    private Button ReaderNavigationButton(string text, string label, int direction, bool enabled)
        => SourceReaderChrome.Button(readerTheme, text, label, () => RecallSourceNavigationRequested?.Invoke(direction), enabled);

    private void SetReaderHints(string? status, params (string Key, string Text)[] hints)
    {
        // Mirror keyboard-selection repaints arrive as data-caption events too.
        // Re-parsing and rebuilding the footer on those frames adds work exactly
        // while the user is measuring a double-underline boundary.
        var text = string.Join("    ", hints.Select(hint => $"{hint.Key} {hint.Text}"));
        // The key joins status and hint text, so a change in either rebuilds the footer.
        var key = status + "\n" + text;
        // A repeated key returns early only when the footer already shows hint chrome rather than
        // the plain instructions block.
        if (readerHintsKey == key && !ReferenceEquals(recallSourceFooter.Child, recallSourceInstructions))
            return;
        readerHintsKey = key;
        recallSourceInstructions.Text = text;
        recallSourceFooter.Child = SourceReaderChrome.Hints(readerTheme, status, hints);
        // Help text prefixes the status; "Loading source…" gives "Loading source…. Esc Back".
        AutomationProperties.SetHelpText(recallSourcePopup, (status is null ? "" : status + ". ") + recallSourceInstructions.Text);
        // Relayouts are coalesced: at most one is queued until it runs.
        if (readerLayoutQueued) return;
        readerLayoutQueued = true; var generation = sourceTransitionGeneration;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => {
            readerLayoutQueued = false;
            // The captured generation drops the relayout if a source transition happened first, or
            // if the card closed or lost its placement.
            if (generation != sourceTransitionGeneration || !recallSourceActive || !IsVisible || lastPlacement is not { } placement || !TryGetPopupPhysicalRect(out var rect)) return;
            UpdateLayout(); ApplyRecallSourcePlacement(placement, rect, false);
        });
    }

    private void SetReaderBrowsingHints(int sources)
    {
        // Arrow hints appear only when there are sources to browse.
        if (sources > 1) SetReaderHints(null, ("Tab", "Insert"), ("← →", "Sources"), ("Esc", "Back"));
        else SetReaderHints(null, ("Tab", "Insert"), ("Esc", "Back"));
    }

    internal void UpdateInteractiveRecallSelection(RecallSelectionSession session)
    {
        // Reference equality means a different session object for the same source is ignored.
        if (!ReferenceEquals(interactiveRecallSession, session)) return;
        recallTextReader.SetKeyboardSelection(session.SourceView, session.SelectedSegmentCount);
        SetReaderBrowsingHints(session.Candidate.EffectiveRecallSources.Count);
    }
    /// <summary>
    /// Applies only while the fixed source lane shows sourceViewHandle from anchorIndex. The
    /// selection covers selectedSegmentCount parts from the anchor and is repainted by the queued
    /// progress paint, which also retracts.
    /// </summary>
    internal void UpdateRecallSourceSelection(string sourceViewHandle, int anchorIndex, int selectedSegmentCount)
    {
        // Applies only in fixed-lane mode for the same view and anchor, and the end must fit
        // within the lane slots. With 6 slots and anchor 2, 4 parts pass and 5 fail.
        if (!recallSourceActive || interactiveRecallSession is not null || successorLaneId != sourceViewHandle ||
            anchorIndex + 1 != successorLaneMinimumAcceptedCount || selectedSegmentCount < 1 ||
            anchorIndex + selectedSegmentCount > successorLaneRuns.Count) return;
        // Only the desired end is stored here; the painted count catches up when the queued paint
        // runs.
        Volatile.Write(ref successorLaneDesiredAcceptedCount, anchorIndex + selectedSegmentCount);
        // The current lane generation travels with the request.
        QueueSuccessorLaneProgressPaint(Volatile.Read(ref successorLaneGeneration));
    }
    /// <summary>
    /// forcePatternExposure announces the follow display through the source card's live region
    /// once the card has loaded, so its description of inserted and next words is read out.
    /// </summary>
    internal void UpdateRecallFollow(RecallFollowSession follow, bool nextReady = true, bool forcePatternExposure = false)
    {
        // Follow progress has meaning only in the interactive reader.
        if (interactiveRecallSession is null) return;
        recallTextReader.SetProgress(follow.View, follow.NextIndex, follow.AcceptedCount, nextReady);
        // No next word ends the excerpt. Not ready shows the inserted count while waiting, and
        // otherwise Tab inserts the next word.
        if (follow.NextWord is null) SetReaderHints("Excerpt complete", ("Esc", "Back"));
        else if (!nextReady) SetReaderHints($"{follow.AcceptedCount} inserted · Preparing next word…", ("Esc", "Back"));
        else SetReaderHints($"{follow.AcceptedCount} inserted", ("Tab", "Insert next"), ("↑ ↓", "Suggestions"), ("Esc", "Back"));
        AutomationProperties.SetHelpText(recallSourcePopup, "Inserted words are underlined. The highlighted word is next. Tab accepts one word. Up or Down returns to suggestions.");
        // Loaded priority raises the live-region event after the card has laid out its new
        // content.
        if (forcePatternExposure)
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => IntellisenseHubWindowSupport.RaiseLiveRegionChanged(recallSourcePopup));
    }
    /// <summary>
    /// While a source loads, the reader is dimmed to 45% opacity and ignores the mouse; the wheel
    /// handler then consumes scrolls without moving.
    /// </summary>
    internal void ShowRecallSourceLoading() { if (interactiveRecallSession is not null) { recallTextReader.IsHitTestVisible = false; recallTextReader.Opacity = .45; SetReaderHints("Loading source…", ("Esc", "Back")); } }
    /// <summary>
    /// Returns false for points outside the card so the caller can route the wheel elsewhere.
    /// </summary>
    internal bool HandleRecallMouseWheel(NativeMethods.Point point, int delta)
    {
        if (!OwnsRecallMousePoint(point)) return false;
        if (recallTextReader.IsHitTestVisible)
            recallTextReader.ScrollToVerticalOffset(Math.Max(0, recallTextReader.VerticalOffset - (delta / 120.0 * 3 * 13.5)));
        return true;
    }
    /// <summary>
    /// Selection keys reach the reader only in interactive mode, and the reader decides whether it
    /// used them.
    /// </summary>
    internal bool HandleRecallTextSelectionKey(uint key, bool shift, bool control)
        => interactiveRecallSession is not null && recallTextReader.HandleSelectionKey(key, shift, control);
    internal bool OwnsRecallMousePoint(NativeMethods.Point point)
    {
        // Only an interactive reader whose window and card are both visible claims points.
        if (interactiveRecallSession is null || !IsVisible || !recallSourcePopup.IsVisible) return false;
        var topLeft = recallSourcePopup.PointToScreen(new Point(0, 0));
        var bottomRight = recallSourcePopup.PointToScreen(new Point(recallSourcePopup.ActualWidth, recallSourcePopup.ActualHeight));
        // Edges use screen coordinates from PointToScreen, with the left and top edges inclusive
        // and the right and bottom exclusive.
        return point.X >= topLeft.X && point.X < bottomRight.X && point.Y >= topLeft.Y && point.Y < bottomRight.Y;
    }
    private void SetReaderHitTesting(bool enabled)
    {
        // Memory style forces input on, so the provider panel stays clickable.
        enabled |= memoryStyle; // Provider panel controls are interactive even without source selection.
        IsHitTestVisible = enabled;
        // Before a window handle exists, only the WPF flag changes.
        if (hwnd == IntPtr.Zero) return;
        var extStyle = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE).ToInt64();
        // Setting WS_EX_TRANSPARENT lets mouse input fall through to the window below; clearing it
        // makes the card receive input again.
        extStyle = enabled ? extStyle & ~NativeMethods.WS_EX_TRANSPARENT : extStyle | NativeMethods.WS_EX_TRANSPARENT;
        NativeMethods.SetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE, new IntPtr(extStyle));
    }
    private IntPtr ReaderWindowMessage(IntPtr handle, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Without a reader or memory panel, every message goes to default processing.
        if (interactiveRecallSession is null && !memoryStyle) return IntPtr.Zero;
        if (message == NativeMethods.WM_MOUSEACTIVATE)
        { handled = true; return new IntPtr(NativeMethods.MA_NOACTIVATE); }
        if (message == NativeMethods.WM_NCHITTEST)
        {
            var packed = lParam.ToInt64();
            // WM_NCHITTEST packs screen x in the low word and y in the high word. The short casts
            // keep negative coordinates on monitors left of or above the primary one.
            var point = new NativeMethods.Point { X = unchecked((short)(packed & 0xffff)), Y = unchecked((short)((packed >> 16) & 0xffff)) };
            // Points outside both the card and the popup report HTTRANSPARENT, so the window
            // underneath receives them.
            if (!OwnsRecallMousePoint(point) && !OwnsPopupMousePoint(point)) { handled = true; return new IntPtr(NativeMethods.HTTRANSPARENT); }
        }
        return IntPtr.Zero;
    }
    /// <summary>
    /// Adds one segment's separator and text to target and appends one entry to each parallel lane
    /// list. Index i in every list therefore refers to segment i.
    /// </summary>
    private void AppendRecallSourceSegment(TextBlock target, RecallSourceView view, int index, bool suppressOuterSeparator)
    {
        var segment = view.Segments[index];
        // The anchor is shown exactly when its replacement equals separator plus text and the
        // separator is not empty. For example, separator " " with text "foo" and replacement "
        // foo" qualifies.
        var replaceExact = index == view.AnchorIndex &&
            view.AnchorReplacement == segment.SeparatorBefore + segment.ExactText &&
            segment.SeparatorBefore.Length > 0;
        var separator = segment.SeparatorBefore;
        // Index 0 and the first segment of a spatial block draw no separator, except an exact
        // anchor, whose separator is part of what gets pasted.
        var hasSeparator = (index > 0 || replaceExact) && (!suppressOuterSeparator || replaceExact);
        var segmentInlines = new List<Inline>();
        var hasSourceLineBreak = separator.IndexOfAny(['\r', '\n']) >= 0;
        // A display break or a CR or LF in the separator turns it into line breaks instead of
        // text.
        if (hasSeparator && (segment.DisplayBreakBefore != SuccessorLaneDisplayBreak.None || hasSourceLineBreak))
        {
            var lineBreak = new LineBreak();
            target.Inlines.Add(lineBreak);
            segmentInlines.Add(lineBreak);
            // A real source paragraph keeps two boundaries: one closes the line
            // already containing Tab's previous text, and one opens an empty
            // paragraph before the next requested text.
            if (segment.DisplayBreakBefore == SuccessorLaneDisplayBreak.Paragraph)
            {
                var paragraphBreak = new LineBreak();
                target.Inlines.Add(paragraphBreak);
                segmentInlines.Add(paragraphBreak);
            }
            // Inside a line break the raw separator is not drawn, except for an exact anchor,
            // which shows it as small superscript marks with its origin in the tooltip.
            if (separator.Length > 0 && replaceExact)
            {
                var revealedSeparator = new Run(VisibleSourceSeparator(separator))
                { FontSize = 9, BaselineAlignment = BaselineAlignment.Superscript, ToolTip =
                    segment.SeparatorAuthority == RecallSeparatorAuthority.GeometryReconstructed
                        ? "Line boundary reconstructed from source geometry"
                        : "Exact source line boundary" };
                target.Inlines.Add(revealedSeparator);
                segmentInlines.Add(revealedSeparator);
            }
        }
        else if (hasSeparator && separator.Length > 0)
        {
            // Inline separators are drawn as written, or as visible marks for an exact anchor.
            var textSeparator = new Run(replaceExact ? VisibleSourceSeparator(separator) : separator);
            target.Inlines.Add(textSeparator);
            segmentInlines.Add(textSeparator);
        }
        var run = new Run(segment.ExactText);
        target.Inlines.Add(run);
        segmentInlines.Add(run);
        // The run list holds only text runs, while the inline list keeps separator and break
        // inlines too, so painting a slot can cover everything that belongs to it.
        successorLaneRuns.Add(run);
        successorLaneSegmentInlines.Add(segmentInlines);
        successorLaneDisplayBreaks.Add(segment.DisplayBreakBefore);
        // The id pairs the view handle with the segment index, such as "h:3".
        successorLaneSuggestionIds.Add($"{view.SourceViewHandle}:{index}");
        recallSourceReconstructedSeparators.Add(segment.SeparatorAuthority ==
            RecallSeparatorAuthority.GeometryReconstructed);
        // Selecting a slot takes its separator with it for every segment after the anchor, and for
        // the anchor only when shown exactly.
        recallSourceSeparatorOwnedWhenSelected.Add(replaceExact || index > view.AnchorIndex);
    }

    /// <summary>
    /// Lays the source out as one wrapped text: every segment in order, then a trailing separator
    /// as its own selectable slot. The parallel lane lists gain one entry per display segment,
    /// and the first selectedEndIndex runs start in the accepted colour.
    /// </summary>
    private void RebuildRecallSourceLinearLayout(RecallSourceView view, int selectedEndIndex)
    {
        // Clearing first restarts every parallel list, so slot indexes begin at 0.
        ClearRecallSourceLayout();
        successorLaneText.FontSize = RecallSourceBodyFontSize;
        successorLaneText.LineHeight = RecallSourceBodyLineHeight;
        for (var index = 0; index < view.Segments.Count; index++)
        {
            AppendRecallSourceSegment(successorLaneText, view, index, false);
        }
        // The trailing slot comes after every segment, so its index equals Segments.Count.
        AppendRecallSourceTrailingSeparator(successorLaneText, view);
        for (var index = 0; index < successorLaneRuns.Count; index++)
        {
            // Runs before the end index start in the accepted colour, the rest in the pending
            // colour.
            successorLaneRuns[index].Foreground = index < selectedEndIndex ? successorLaneAcceptedBrush : successorLanePendingBrush;
        }
    }

    /// <summary>
    /// Places the source's layout blocks on the canvas, scaled from physical source pixels into
    /// maxWidth. Consecutive blocks share a row when each starts right of the previous one and
    /// their source spans overlap by at least 40% of the smaller height. Rows keep the source's
    /// vertical gap up to one body line, a row's indent is capped at RecallSourceMaximumIndent,
    /// and a block reaches to the next block in its row less RecallSourceCardGap, or to maxWidth.
    /// Returns false before touching the lane when the blocks do not cover every segment once and
    /// in order, or when a block would be narrower than 40.
    /// </summary>
    private bool RebuildRecallSourceSpatialLayout(RecallSourceView view, int selectedEndIndex, double maxWidth, double scaleX)
    {
        // A layout with zero size or no blocks falls back to the linear text.
        if (view.Layout is not { Width: > 0, Height: > 0, Blocks.Count: > 0 } layout)
        {
            return false;
        }
        var nextSegment = 0;
        var visualRows = new List<RecallSourceVisualRow>();
        foreach (var block in layout.Blocks)
        {
            // Blocks must tile the segments with no gap or overlap. For example, (start 0, count
            // 3) then (3, 2) passes, but a following (4, 1) fails.
            if (block.StartSegment != nextSegment || block.SegmentCount < 1 || block.Width < 1 || block.Height < 1)
            {
                return false;
            }
            nextSegment += block.SegmentCount;
            // With a row spanning 100 to 120, a block at y 105 with height 20 overlaps by 15,
            // which meets 0.4 × 20 = 8, so it joins the row if it starts right of the last block.
            if (visualRows.Count > 0 && visualRows[^1] is var row &&
                block.X >= row.Blocks[^1].X + row.Blocks[^1].Width &&
                Math.Min(row.SourceBottom, block.Y + block.Height) - Math.Max(row.SourceTop, block.Y) >=
                Math.Min(block.Height, row.SourceBottom - row.SourceTop) * 0.4)
            {
                // The row grows to cover both vertical spans.
                visualRows[^1] = new RecallSourceVisualRow(
                    Math.Min(row.SourceTop, block.Y),
                    Math.Max(row.SourceBottom, block.Y + block.Height),
                    [.. row.Blocks, block]);
                continue;
            }
            visualRows.Add(new RecallSourceVisualRow(block.Y, block.Y + block.Height, [block]));
        }
        // Blocks that stop short of the last segment fail too.
        if (nextSegment != view.Segments.Count)
        {
            return false;
        }
        // Source pixels become device-independent units, shrunk further when the source is wider
        // than the card.
        var scale = Math.Min(1 / scaleX, maxWidth / layout.Width);
        // Columns are measured in a first pass so a block narrower than 40 returns false before
        // the lane is cleared.
        var columns = new List<(double Left, double Width)>();
        foreach (var row in visualRows)
        {
            // Later blocks keep their scaled offset from the row's first block; with scale 0.5, a
            // block 200 pixels to the right starts 100 units after the indent.
            var indent = Math.Min(RecallSourceMaximumIndent, row.Blocks[0].X * scale);
            for (var index = 0; index < row.Blocks.Count; index++)
            {
                var left = indent + (row.Blocks[index].X - row.Blocks[0].X) * scale;
                // A block ends one card gap before the next block in its row; the last block
                // reaches maxWidth.
                var right = index + 1 < row.Blocks.Count
                    ? indent + (row.Blocks[index + 1].X - row.Blocks[0].X) * scale - RecallSourceCardGap
                    : maxWidth;
                var width = Math.Min(maxWidth, right) - left;
                if (width < 40)
                {
                    return false;
                }
                columns.Add((left, width));
            }
        }
        ClearRecallSourceLayout();
        double top = 0;
        double? previousSourceBottom = null;
        var column = 0;
        foreach (var row in visualRows)
        {
            if (previousSourceBottom is { } sourceBottom)
            {
                // The source gap is scaled and clamped to 0 through one line, so overlapping rows
                // get no gap.
                top += Math.Clamp((row.SourceTop - sourceBottom) * scale, 0, RecallSourceBodyLineHeight);
            }
            previousSourceBottom = row.SourceBottom;
            var rowBottom = top + RecallSourceBodyLineHeight;
            foreach (var block in row.Blocks)
            {
                // Columns are consumed in the order they were computed, one per block.
                var (left, width) = columns[column++];
                var text = SourceLayoutTextBlock();
                text.Width = width;
                var firstRun = successorLaneRuns.Count;
                for (var index = block.StartSegment; index < block.StartSegment + block.SegmentCount; index++)
                {
                    // A block edge stands for the separator between blocks, so a block's first
                    // segment does not draw it.
                    AppendRecallSourceSegment(text, view, index, index == block.StartSegment);
                }
                // Only the block holding the final segment gets the trailing slot.
                if (block.StartSegment + block.SegmentCount == view.Segments.Count)
                {
                    AppendRecallSourceTrailingSeparator(text, view);
                }
                text.Measure(new Size(width, double.PositiveInfinity));
                var height = Math.Max(RecallSourceBodyLineHeight, text.DesiredSize.Height);
                // Arranged once here so each part's wrapped line can be read; a part whose line
                // cannot be read scrolls to the top of its block.
                text.Arrange(new Rect(0, 0, width, height));
                for (var index = firstRun; index < successorLaneRuns.Count; index++)
                {
                    // The character rect at each run's start gives its wrapped line's top within
                    // the block, offset by the block's top.
                    var line = successorLaneRuns[index].ContentStart.GetCharacterRect(LogicalDirection.Forward);
                    recallSourceSegmentTops.Add(top + (line.IsEmpty ? 0 : Math.Max(0, line.Top)));
                }
                Canvas.SetLeft(text, left);
                Canvas.SetTop(text, top);
                recallSourceCanvas.Children.Add(text);
                // Block rects and font sizes are stored one per block, in layout order.
                recallSourceSpatialBlocks.Add(new Rect(left, top, width, height));
                recallSourceBodyFontSizes.Add(text.FontSize);
                rowBottom = Math.Max(rowBottom, top + height);
            }
            // The next row starts below the tallest block in this row.
            top = rowBottom;
        }
        for (var index = 0; index < successorLaneRuns.Count; index++)
        {
            successorLaneRuns[index].Foreground = index < selectedEndIndex ? successorLaneAcceptedBrush : successorLanePendingBrush;
        }
        // The canvas replaces the lane text in the viewport, and the active flag tells the show
        // path to size from the canvas height.
        recallSourceCanvas.Width = maxWidth;
        recallSourceCanvas.Height = top;
        successorLaneViewport.Content = recallSourceCanvas;
        recallSourceLayoutActive = true;
        return true;
    }

    /// <summary>
    /// Empties the lane lists, the lane text and the source canvas, and puts the lane text back in
    /// the viewport.
    /// </summary>
    private void ClearRecallSourceLayout()
    {
        successorLaneRuns.Clear();
        successorLaneSegmentInlines.Clear();
        successorLaneDisplayBreaks.Clear();
        successorLaneSuggestionIds.Clear();
        recallSourceReconstructedSeparators.Clear();
        recallSourceSeparatorOwnedWhenSelected.Clear();
        recallSourceSegmentTops.Clear();
        recallSourceSpatialBlocks.Clear();
        recallSourceBodyFontSizes.Clear();
        successorLaneText.Inlines.Clear();
        recallSourceCanvas.Children.Clear();
        // NaN returns the canvas to automatic size so an old layout's size does not carry over.
        recallSourceCanvas.Width = double.NaN;
        recallSourceCanvas.Height = double.NaN;
        recallSourceLayoutActive = false;
        // The viewport goes back to the lane text, ready for the linear layout.
        successorLaneViewport.Content = successorLaneText;
    }

    /// <summary>
    /// The trailing separator is the slot after the last segment. It is drawn as visible marks,
    /// since selecting it would otherwise highlight nothing, and it owns itself when selected.
    /// </summary>
    private void AppendRecallSourceTrailingSeparator(TextBlock target, RecallSourceView view)
    {
        // Views without a trailing separator add no slot.
        if (!view.HasTrailingSeparator)
        {
            return;
        }
        var run = new Run(VisibleSourceSeparator(view.TrailingSeparator));
        target.Inlines.Add(run);
        successorLaneRuns.Add(run);
        successorLaneSegmentInlines.Add([run]);
        successorLaneDisplayBreaks.Add(SuccessorLaneDisplayBreak.None);
        // The id index follows the last segment, matching the slot's list position.
        successorLaneSuggestionIds.Add($"{view.SourceViewHandle}:{view.Segments.Count}");
        recallSourceReconstructedSeparators.Add(view.TrailingSeparatorAuthority ==
            RecallSeparatorAuthority.GeometryReconstructed);
        recallSourceSeparatorOwnedWhenSelected.Add(true);
    }

    /// <summary>
    /// One block of the spatial source layout: body font and line height, wrapped, never trimmed,
    /// unselected colour until painted, and no mouse input.
    /// </summary>
    private TextBlock SourceLayoutTextBlock() => new()
    {
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
        FontSize = RecallSourceBodyFontSize,
        LineHeight = RecallSourceBodyLineHeight,
        LineStackingStrategy = LineStackingStrategy.MaxHeight,
        TextWrapping = TextWrapping.Wrap,
        TextTrimming = TextTrimming.None,
        Foreground = recallSourceUnselectedBrush,
        IsHitTestVisible = false
    };
}
