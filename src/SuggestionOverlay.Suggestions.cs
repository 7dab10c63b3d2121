/*
 * Presents the overlay's three kinds of content, all inside one window. A catalog of candidate
 * rows comes from ShowSuggestion. A fixed typing shell of one or two rows comes from
 * ShowTypingAssist and ShowTypingHold. A scrolling successor lane takes the place of the body. The
 * catalog and typing paths either prepare a new placement and apply it, or refresh the content at
 * the anchor already painted when the caller asks to keep the position. The lane paths work only
 * on a window that is already visible and placed, and Continue and Advance only act on the lane id
 * currently shown. The paths share state: the motion owner, the last* viewport bookkeeping,
 * displayedSuggestionId and nonActionableShell, and the typing and lane flags.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Galdeto.IntelliSense.Host;

internal sealed partial class SuggestionOverlay : Window
{
    /// <summary>
    /// Returns true only when the overlay was actually placed. interactionSuggestion and the popup
    /// menu are updated before the candidate checks, so a false return from validation or placement
    /// can still leave them changed.
    /// </summary>
    internal bool ShowSuggestion(PreparedSuggestion suggestion, int selectedIndex, int visibleRowCount,
        UiaSnapshot? current = null, bool preserveCurrentPosition = false, bool preserveRecallSource = false,
        Func<bool>? canPresent = null, bool animateOpen = true)
    {
        // This check runs before any state changes. canPresent is also passed on to the placement
        // step, so it is tested again just before painting.
        if (canPresent != null && !canPresent())
        {
            return false;
        }

        ExitFieldRecallPresentation();
        // Field recall is kept only while the suggestion belongs to the same surface and field
        // epoch as its owner.
        if (fieldRecallPresentation is { } field &&
            (field.Owner.SurfaceId != suggestion.SurfaceId || field.Owner.FieldEpoch != suggestion.FieldEpoch))
        {
            SetFieldRecall(null);
        }

        SetPixelPlacementOwner(suggestion);
        // Showing the same suggestion id again, for example to move the selection, keeps an open
        // popup menu. A new id closes it.
        if (interactionSuggestion?.SuggestionId != suggestion.SuggestionId)
        {
            ClosePopupMenu();
        }

        interactionSuggestion = suggestion;
        focusCloseTimer.Stop();
        // Typing assists take the separate shell path. The prediction is the exact candidate at
        // TypingWritingIndex and the memory text is the projected display of the candidate at
        // TypingMemoryIndex. Each is null when its index is absent.
        if (suggestion.IsTypingAssist)
        {
            return ShowTypingAssist(suggestion.LiteralText,
                suggestion.TypingWritingIndex is { } w ? suggestion.Candidates[w].ExactCandidate : null,
                suggestion.TypingMemoryIndex is { } m
                    ? ProjectCandidateDisplay(suggestion.Candidates[m]) : null,
                suggestion.SuggestionId, suggestion.SurfaceId, suggestion.FieldEpoch,
                suggestion.CaretBounds, suggestion.FieldBounds, suggestion.WindowBounds,
                current, preserveCurrentPosition, canPresent, animateOpen: animateOpen);
        }

        // Clearing typingAssistActive makes the next ShowTypingAssist rebuild its rows instead of
        // reusing the catalog's children.
        typingAssistActive = false;
        IsMemoryShell = false;

        var stopwatch = Stopwatch.GetTimestamp();
        lastPresentationTiming = default;
        presentationLayoutMs = presentationCaptureMs = presentationCompositorMs = 0;
        IReadOnlyList<int> displayIndices = suggestion.EffectiveDisplayCandidateIndices;
        // An unexpanded word completion shows only the automatic candidates, in at most 3 rows.
        // For example, 10 display indices, an automatic count of 4 and visibleRowCount 6 leave 4
        // indices and min(6, min(3, 4)) = 3 rows.
        if (suggestion.IsWordCompletion && !suggestion.RecallExpanded)
        {
            displayIndices = displayIndices.Take(suggestion.AutomaticDisplayCandidateCount).ToArray();
            visibleRowCount = Math.Min(visibleRowCount, Math.Min(3, displayIndices.Count));
        }

        // selectedIndex is a candidate index. This converts it to a position in the display list,
        // and -1 means that no displayed candidate is selected.
        var viewportSelectedIndex = suggestion.DisplayPositionForCandidateIndex(selectedIndex);
        // Rejected cases: no candidates or more than MaximumCatalogCandidates, an empty display
        // list, a position below -1, -1 on anything other than an unselected recall catalog, and a
        // row count outside 1 to 6.
        if (suggestion.Candidates.Count is < 1 or > MaximumCatalogCandidates ||
            displayIndices.Count < 1 ||
            viewportSelectedIndex < -1 ||
            viewportSelectedIndex == -1 && !suggestion.IsUnselectedRecallCatalog ||
            visibleRowCount is < 1 or > 6)
        {
            return false;
        }

        // A change of surface or field epoch stops any running motion and leaves the successor
        // lane, unless the caller keeps the recall source.
        var owner = (suggestion.SurfaceId, suggestion.FieldEpoch);
        if (!preserveRecallSource && motionOwner is { } previousOwner && previousOwner != owner)
        {
            motion.Stop();
            popup.ResetMotion();
            ExitSuccessorLaneMode(restoreCatalogBody: true);
        }
        motionOwner = owner;
        // Without preserveRecallSource, the lane is always left here. When the owner changed it
        // was already left above, and this second call adds the animated source close.
        if (!preserveRecallSource)
        {
            ExitSuccessorLaneMode(restoreCatalogBody: true, animateSourceClose: animateOpen);
        }

        // The memory style is settled before the rows are built and before placement, because
        // BuildRow and the row wrapper below read memoryStyle.
        var transitionMemory = suggestion.TypingPresentation is "MEMORY" or "MEMORY_PREVIEW";
        SetMemoryStyle(transitionMemory);
        // Keeping the geometry needs a visible window with a handle, capture safety and an earlier
        // placement. In that case no new placement is prepared and the content is refreshed where
        // it is already painted.
        var preserveTransitionGeometry = preserveCurrentPosition && IsVisible && hwnd != IntPtr.Zero &&
                                         captureSafe && lastPlacement != null;
        var placementStart = Stopwatch.GetTimestamp();
        var placement = preserveTransitionGeometry
            ? null
            : PreparePlacement(suggestion.CaretBounds, suggestion.FieldBounds,
                suggestion.WindowBounds, current, attestCaptureSafety: true);
        // A placement that cannot be prepared ends the call before the rows or texts are touched.
        if (!preserveTransitionGeometry && placement == null)
        {
            return false;
        }

        var placementPreparationMs = Stopwatch.GetElapsedTime(placementStart).TotalMilliseconds;
        // The side of the caret that the popup is on sets the visual order in which VisualIndexes
        // yields the rows.
        var placementAbove = preserveTransitionGeometry ? lastPlacementAbove : placement!.Above;
        var totalCount = suggestion.EffectiveTotalDisplayCandidateCount;
        // With no selection, the viewport starts at 0 and holds the clamped row count, limited to
        // the number of display entries. For example, 5 rows over 2 display indices gives a count
        // of 2 and a selected position of -1.
        var viewport = viewportSelectedIndex < 0
            ? new ViewportProjection(0, Math.Min(Math.Clamp(visibleRowCount, 1, 6), displayIndices.Count), -1,
                totalCount)
            : ProjectViewport(displayIndices.Count, viewportSelectedIndex, visibleRowCount, totalCount);
        var rowsStart = Stopwatch.GetTimestamp();
        // The rows are rebuilt from scratch on every call, in the visual order for the current
        // side.
        rows.Children.Clear();
        foreach (var displayIndex in VisualIndexes(viewport, placementAbove))
        {
            // displayIndex is the position in the display list and candidateIndex the position in
            // Candidates. The selection compares candidate indices, and the row label is
            // displayIndex + 1 of totalCount.
            var candidateIndex = displayIndices[displayIndex];
            var automaticCandidate = suggestion.HasAutomaticSpelling && suggestion.AutomaticDisplayIndex == displayIndex;
            var candidate = suggestion.Candidates[candidateIndex];
            var selected = candidateIndex == selectedIndex;
            var row = BuildRow(candidate, selected,
                automaticCandidate, displayIndex + 1, totalCount,
                suggestion.IsWordCompletion,
                suggestion.RecallExpanded || suggestion.TypingPresentation is "MEMORY_PREVIEW" or "MEMORY",
                memoryStyle);
            // In memory style each built row is wrapped by InteractiveMemoryRow, which is given
            // the suggestion and the candidate index.
            rows.Children.Add(memoryStyle ? InteractiveMemoryRow(suggestion, candidateIndex, row) : row);
        }

        // For example, position 2 of 7 reads "3 of 7", while no selection reads "7 sources".
        var noRecalledWord = viewportSelectedIndex < 0;
        var recallCatalog = suggestion.IsRecallCatalog;
        var selectedAutomatic = suggestion.HasSelectedCandidate && suggestion.ShowsSourceCaption(suggestion.Selected);
        var sourceCaption = selectedAutomatic && suggestion.Selected.EffectiveRecallSources.Count > 0;
        countText.Text = noRecalledWord
            ? $"{totalCount} sources" : $"{viewportSelectedIndex + 1} of {totalCount}";
        // The hint checks the cases in order: expandable recall, then word completion (which adds
        // "→ source" when the selected candidate has a source caption with sources), then no
        // selection, then recall catalog, then plain browsing.
        navigationText.Text = suggestion.CanExpandRecall ? "↑ more   Tab insert"
            : suggestion.IsWordCompletion
                ? sourceCaption ? "↑↓ choose   Tab insert   → source" : "↑↓ choose   Tab insert"
                : noRecalledWord ? "↑↓  inspect"
                    : recallCatalog ? "↑↓  source"
                    : "↑↓  browse";
        // The footer is hidden only for a single selected suggestion that is not a word
        // completion.
        footer.Visibility = suggestion.IsWordCompletion || noRecalledWord || totalCount > 1 ? Visibility.Visible : Visibility.Collapsed;
        // Memory presentations replace the hint chosen above with their own text.
        if (suggestion.TypingPresentation is "MEMORY" or "MEMORY_PREVIEW")
        {
            navigationText.Text = suggestion.CanExpandRecall ? "↑ more    Tab insert"
                : "↑↓ choose    → source";
        }

        // The accessible names follow the same cases as the visible count, hint, footer and popup
        // texts.
        AutomationProperties.SetName(countText,
            noRecalledWord ? $"{totalCount} recalled occurrences. None selected." : $"{viewportSelectedIndex + 1} of {totalCount} suggestions.");
        AutomationProperties.SetName(navigationText,
            suggestion.CanExpandRecall
                ? "Use an arrow key for more words and source labels. Tab inserts the selected word."
                : suggestion.IsWordCompletion
                    ? sourceCaption
                        ? "Up and Down choose a word. Tab inserts it. Right opens its source."
                        : "Up and Down choose a word. Tab inserts it."
                    : noRecalledWord ? "Use an arrow key to inspect a source occurrence. Tab does not choose one."
                    : recallCatalog ? "Use Up and Down arrows to change the source occurrence."
                    : "Use Up and Down arrows to browse suggestions.");
        AutomationProperties.SetName(footer,
            noRecalledWord ? "No memory selected. Arrow keys inspect source."
                : totalCount > 1 ? "Suggestion navigation available." : "Single suggestion.");
        AutomationProperties.SetName(popup,
            noRecalledWord
                ? $"IntelliSense memory recall. {totalCount} occurrences. No source selected."
                : totalCount > 1 ? $"IntelliSense suggestions. {viewportSelectedIndex + 1} of {totalCount} selected." : "IntelliSense suggestion.");
        // This bookkeeping is recorded before placement, so it describes the rendered rows even
        // when placement later fails.
        lastRenderedRowCount = viewport.Count;
        lastSelectedIndex = viewportSelectedIndex;
        lastViewportStart = viewport.Start;
        lastTotalCount = totalCount;
        nonActionableShell = false;
        var rowsMs = Stopwatch.GetElapsedTime(rowsStart).TotalMilliseconds;
        // Placement runs after the rows are built, so the layout it measures already contains
        // them.
        var placed = preserveTransitionGeometry
            ? RefreshVisibleContentAtPaintedAnchor(canPresent)
            : ApplyPlacement(placement!, canPresent);
        // The layout, capture and compositor times were zeroed at the start, so they hold only
        // what this call's placement recorded.
        lastPresentationTiming = new PresentationTiming(
            Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds,
            placementPreparationMs,
            rowsMs,
            presentationLayoutMs,
            presentationCaptureMs,
            presentationCompositorMs);
        if (placed)
        {
            // placementAbove is read again from lastPlacementAbove so that the debug row order
            // matches the side that was painted.
            placementAbove = lastPlacementAbove;
            displayedSuggestionId = suggestion.SuggestionId;
            // Hit testing for the reader is turned on only after a successful placement in memory
            // style.
            if (memoryStyle) SetReaderHitTesting(true);
            PublishPrivateDebugState("shown", (
                suggestion.SuggestionId,
                viewportSelectedIndex,
                selectedIndex,
                suggestion.AutomaticCandidateIndex,
                VisualIndexes(viewport, placementAbove).Select(displayIndex =>
                        (
                            displayIndex,
                            candidateIndex: displayIndices[displayIndex],
                            suggestion.Candidates[displayIndices[displayIndex]].ExactCandidate,
                            suggestion.Candidates[displayIndices[displayIndex]].LiteralId,
                            suggestion.Candidates[displayIndices[displayIndex]].ActionKind,
                            Mutable: false,
                            Automatic: suggestion.HasAutomaticSpelling && suggestion.AutomaticDisplayIndex == displayIndex,
                            Segment: false)).ToArray()));
        }
        else
        {
            // A failed placement leaves no suggestion counted as displayed.
            displayedSuggestionId = null;
        }

        return placed;
    }

    /// <summary>
    /// A hold has no prediction, no memory and no suggestion id, so the shell it shows is
    /// non-actionable and has a single total of 0.
    /// </summary>
    internal bool ShowTypingHold(TypingHold hold, UiaSnapshot? current = null,
        bool preserveCurrentPosition = false, bool animateOpen = true)
        => ShowTypingAssist(hold.LiteralText, null, null, null,
            hold.SurfaceId, hold.FieldEpoch, hold.CaretBounds, hold.FieldBounds,
            hold.WindowBounds, current, preserveCurrentPosition,
            memoryShell: hold.TypingPresentation is "MEMORY" or "MEMORY_PREVIEW", animateOpen: animateOpen);

    /// <summary>
    /// Shows the typing shell: a prediction row and an original-to-memory row, or only one row in
    /// the memory shell. It shares the placement and timing steps with ShowSuggestion but skips the
    /// row timing.
    /// </summary>
    private bool ShowTypingAssist(string original, string? writing, string? memory,
        string? suggestionId, string surfaceId, string fieldEpoch,
        PhysicalBounds caret, PhysicalBounds field, PhysicalBounds window,
        UiaSnapshot? current, bool preserveCurrentPosition, Func<bool>? canPresent = null,
        bool memoryShell = false, bool animateOpen = false)
    {
        ExitFieldRecallPresentation();
        SetMemoryStyle(memoryShell);
        focusCloseTimer.Stop();
        var stopwatch = Stopwatch.GetTimestamp();
        presentationLayoutMs = presentationCaptureMs = presentationCompositorMs = 0;
        var owner = (surfaceId, fieldEpoch);
        // On an owner change only the motion is reset here. Leaving the lane is handled by the
        // rebuild below.
        if (motionOwner is { } previousOwner && previousOwner != owner) { motion.Stop(); popup.ResetMotion(); }
        motionOwner = owner;
        // The rows are rebuilt only when entering typing mode, leaving the lane or switching shell
        // kind. Otherwise the existing TextBlocks are updated in place and keep their order.
        if (!typingAssistActive || successorLaneActive || IsMemoryShell != memoryShell)
        {
            ExitSuccessorLaneMode(restoreCatalogBody: true, animateSourceClose: animateOpen);
            rows.Children.Clear();
            rows.Children.Add(TypingRow(typingWriting, writingKey));
            if (!memoryShell) rows.Children.Add(TypingRow(typingMemory, memoryKey));
            // The writing row is always added first, so the order flag goes back to false and
            // ArrangeTypingRows can swap the rows later.
            typingRowsAbove = false;
        }

        typingAssistActive = true;
        IsMemoryShell = memoryShell;
        popup.MaxWidth = popup.MinWidth = memoryShell ? 360 : TypingPopupWidth;
        typingWriting.Text = memoryShell ? "No matching memories" : writing ?? "";
        // The accent brush marks a present prediction. Without one, the text falls back to the
        // normal color, or to the muted memory color in the memory shell.
        typingWriting.Foreground = memoryShell ? memoryVisuals.MutedText : Brush(writing == null ? theme.Text : theme.Accent);
        // For example, original "teh" with memory "the" reads "teh → the". Without a memory only
        // the original is shown.
        typingMemory.Text = memory == null ? original : original + " → " + memory;
        writingKey.Text = writing == null ? "" : "Tab";
        // The key hints appear only when they would act: Tab with a prediction, Space with a
        // non-empty original word.
        memoryKey.Text = original.Length == 0 ? "" : "Space";
        countText.Text = "";
        navigationText.Text = memoryShell ? "Esc returns to typing" : "↑ more";
        footer.Visibility = Visibility.Visible;
        AutomationProperties.SetName(typingWriting,
            memoryShell ? "No matching memories"
                : writing == null ? "No prediction" : $"Prediction: {writing}. Tab inserts.");
        AutomationProperties.SetName(typingMemory,
            memory == null ? $"Keep {original} on Space" : $"Space corrects {original} to {memory}. Backspace undoes.");
        AutomationProperties.SetName(popup,
            memoryShell ? "No matching memories. Escape returns to typing." : "Galdeto typing. Tab predicts. Space corrects the current word.");
        // The row count is 1 for the memory shell, otherwise 2. The total counts the present
        // items, so a prediction without a memory gives 1.
        lastRenderedRowCount = memoryShell ? 1 : 2;
        lastSelectedIndex = -1;
        lastViewportStart = 0;
        lastTotalCount = (writing == null ? 0 : 1) + (memory == null ? 0 : 1);
        // Without a suggestion id the shell is non-actionable, as it is for every typing hold.
        nonActionableShell = suggestionId == null;
        var preserveTransitionGeometry = preserveCurrentPosition && IsVisible && captureSafe && lastPlacement != null;
        var placement = preserveTransitionGeometry ? null :
            PreparePlacement(caret, field, window, current, true);
        // A placement that could not be prepared yields false without calling ApplyPlacement, and
        // then the displayed id is cleared.
        var placed = preserveTransitionGeometry ? RefreshVisibleContentAtPaintedAnchor(canPresent)
            : placement != null && ApplyPlacement(placement, canPresent);
        displayedSuggestionId = placed ? suggestionId : null;
        lastPresentationTiming = new PresentationTiming(
            Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds,
            0, 0, presentationLayoutMs, presentationCaptureMs, presentationCompositorMs);
        return placed;
    }

    /// <summary>
    /// Builds one typing row around reused TextBlocks. A WPF element can have only one parent, so
    /// the word is first detached by clearing its previous grid. The word takes the star column and
    /// the key a fixed 65-unit column, aligned right.
    /// </summary>
    private Border TypingRow(TextBlock word, TextBlock key)
    {
        if (word.Parent is Grid previous) previous.Children.Clear();
        word.FontFamily = key.FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        word.FontSize = RowFontSize;
        word.FontWeight = FontWeights.Normal;
        word.Foreground = Brush(theme.Text);
        word.TextTrimming = TextTrimming.CharacterEllipsis;
        word.TextWrapping = TextWrapping.NoWrap;
        word.VerticalAlignment = key.VerticalAlignment = VerticalAlignment.Center;
        key.FontSize = 10.5;
        key.Foreground = Brush(theme.MutedText);
        key.HorizontalAlignment = HorizontalAlignment.Right;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) });
        grid.Children.Add(word);
        grid.Children.Add(key);
        Grid.SetColumn(key, 1);
        return new Border { Height = TypingRowHeight, Padding = new Thickness(10, 0, 10, 0), Child = grid };
    }

    /// <summary>
    /// The last element is true when the writing text uses the accent brush. ShowTypingAssist sets
    /// that brush only for a non-null prediction outside the memory shell.
    /// </summary>
    internal
        (string WritingText, string MemoryText, string WritingKey, string MemoryKey,
        bool WritingNearestCaret) TypingStateForSelfTest()
    {
        return (typingWriting.Text, typingMemory.Text, writingKey.Text, memoryKey.Text,
            typingWriting.Foreground is SolidColorBrush brush && brush.Color == theme.Accent);
    }

    /// <summary>
    /// Swaps the two typing rows by moving the first to the end. It acts only in two-row typing
    /// mode when the requested side differs from the current order, so toggling the side twice
    /// restores the order.
    /// </summary>
    private void ArrangeTypingRows(bool above)
    {
        if (!typingAssistActive || rows.Children.Count != 2 || typingRowsAbove == above) return;
        var first = rows.Children[0];
        rows.Children.RemoveAt(0);
        rows.Children.Add(first);
        typingRowsAbove = above;
    }

    /// <summary>
    /// Compares the rows' vertical offsets inside rows. Above the caret the nearer row is the lower
    /// one, with the greater Y, and below the caret it is the upper one.
    /// </summary>
    internal bool WritingNearestCaretForSelfTest()
    {
        if (lastPlacementAbove)
        {
            return typingWriting.TranslatePoint(new Point(), rows).Y >
                typingMemory.TranslatePoint(new Point(), rows).Y;
        }

        return typingWriting.TranslatePoint(new Point(), rows).Y <
            typingMemory.TranslatePoint(new Point(), rows).Y;
    }

    /// <summary>
    /// Needs at least 2 segments, an accepted count from 0 to the segment count, and an actionable
    /// id equal to the next unaccepted segment's id. For example, with 3 segments and 1 accepted it
    /// must be Segments[1]'s id, and with 3 accepted it must be null. It also needs a window that
    /// is already visible and placed.
    /// </summary>
    internal bool ShowSuccessorLane(
        SuccessorLanePlan plan, int acceptedSegmentCount, string? actionableSuggestionId)
    {
        if (plan.Segments.Count < 2 || acceptedSegmentCount < 0 ||
            acceptedSegmentCount > plan.Segments.Count ||
            actionableSuggestionId != (acceptedSegmentCount < plan.Segments.Count
                ? plan.Segments[acceptedSegmentCount].SuggestionId : null) ||
            !IsVisible || hwnd == IntPtr.Zero || !captureSafe || lastPlacement == null)
        {
            return false;
        }

        // The catalog body is not restored here because it is replaced by the lane host below.
        ExitSuccessorLaneMode(restoreCatalogBody: false);
        SetMemoryStyle(false);
        successorLaneId = plan.LaneId;
        successorLanePageStart = 0;
        successorLanePageSegmentCount = plan.Segments.Count;
        AppendSuccessorLaneSegments(plan.Segments, acceptedSegmentCount);
        SetSuccessorLaneMarker(plan.Ending);
        successorLanePaintedAcceptedCount = acceptedSegmentCount;
        // The desired count is written with a volatile write, as it is in the other lane methods.
        // At this point it equals the painted count.
        Volatile.Write(ref successorLaneDesiredAcceptedCount, acceptedSegmentCount);
        var placement = lastPlacement;
        // The preferred width from the work area and its scale fixes the popup at one width. The
        // host is at least 254 wide and the text at least 236. For example, a body of 300 with 10
        // padding on each side gives a host of 280.
        var widthLimits = SuccessorLaneWidthLimits(
            placement.Work.Right - placement.Work.Left, placement.ScaleX);
        var bodyWidth = widthLimits.Preferred;
        popup.MinWidth = bodyWidth;
        popup.MaxWidth = bodyWidth;
        var minimumHostWidth = 254d;
        var maximumHostWidth = bodyWidth - popup.Padding.Left - popup.Padding.Right;
        var hostWidth = Math.Max(minimumHostWidth, maximumHostWidth);
        successorLaneHost.Width = hostWidth;
        successorLaneText.MaxWidth = Math.Max(236, hostWidth - successorLaneHost.Padding.Left - successorLaneHost.Padding.Right);
        var physicalWorkHeight = placement.Work.Bottom - placement.Work.Top;
        var maximumViewportHeight = SuccessorLaneViewportHeightLimit(physicalWorkHeight, placement.ScaleY);
        // A NaN height lets the viewport size to its content within the work-height limit. The
        // measured height, clamped to 20 up to that limit, then becomes both Height and MaxHeight.
        successorLaneViewport.Height = double.NaN;
        successorLaneViewport.MaxHeight = maximumViewportHeight;
        successorLaneViewport.ScrollToTop();
        body.Children.Clear();
        body.Children.Add(successorLaneHost);
        // The catalog bookkeeping is zeroed because no candidate rows are shown in lane mode.
        lastRenderedRowCount = lastSelectedIndex = lastViewportStart = lastTotalCount = 0;
        successorLaneSelectionOnly = plan.SelectionOnly;
        // Selection-only lanes never count as non-actionable. An insertion lane does once no
        // segment is left to accept.
        nonActionableShell = !plan.SelectionOnly && actionableSuggestionId == null;
        displayedSuggestionId = actionableSuggestionId;
        successorLaneActive = true;
        AutomationProperties.SetName(successorLaneText,
            plan.SelectionOnly
                ? $"Passage selection. {acceptedSegmentCount} of {plan.Segments.Count} parts selected."
                : $"Successor sequence. {acceptedSegmentCount} of {plan.Segments.Count} parts inserted.");
        AutomationProperties.SetName(popup,
            plan.SelectionOnly
                ? "Passage selection. Press Tab to select, Shift Tab to retract, Enter to paste, or Escape to cancel."
                : actionableSuggestionId == null
                    ? "Successor sequence complete."
                    : "Successor sequence. Press Tab to insert the next part.");
        // The first layout pass measures the content at its free height. The second runs after the
        // height is fixed, so the scroll stops are built against the final layout.
        UpdateLayout();
        var desiredContentHeight = Math.Max(
            successorLaneText.DesiredSize.Height, successorLaneViewport.ExtentHeight);
        var maximumCheckedContentHeight = Math.Clamp(desiredContentHeight, 20, maximumViewportHeight);
        successorLaneViewport.Height = maximumCheckedContentHeight;
        // Present the complete valid scrollable extent before committing its compositor scene.
        successorLaneViewport.MaxHeight = maximumCheckedContentHeight;
        UpdateLayout();
        RebuildSuccessorLaneScrollStops(); ScrollSuccessorLaneToAcceptedCount(acceptedSegmentCount); successorLaneLayoutCount++;
        // If the lane cannot be placed, the catalog body is restored and nothing is reported as
        // shown.
        if (!ApplySuccessorLanePlacement(placement))
        {
            ExitSuccessorLaneMode(restoreCatalogBody: true);
            return false;
        }

        PublishPrivateDebugState("successor_lane_shown", (
            plan.LaneId,
            plan.Segments.Count,
            acceptedSegmentCount,
            plan.Ending.ToString().ToUpperInvariant(),
            plan.TerminalCandidateCount));
        return true;
    }

    /// <summary>
    /// Holds only while the shown lane is completedLaneId. The next page is appended below the
    /// finished one, which stays painted as accepted history within the retention limits, and
    /// counts and the actionable id follow the same rule as ShowSuccessorLane, relative to the new
    /// page. The viewport grows to its content once per lane, at the first page boundary; later
    /// pages keep that height and scroll. The accessible names follow with the next progress paint.
    /// </summary>
    internal bool ContinueSuccessorLane(string completedLaneId, SuccessorLanePlan nextPlan,
        int acceptedSegmentCount, string? actionableSuggestionId)
    {
        // Beyond the ShowSuggestion-like checks, the lane must still be active and showing
        // completedLaneId, and recall-source mode must be off.
        if (!successorLaneActive || recallSourceActive || successorLaneId != completedLaneId ||
            nextPlan.Segments.Count < 2 || acceptedSegmentCount < 0 ||
            acceptedSegmentCount > nextPlan.Segments.Count ||
            actionableSuggestionId != (acceptedSegmentCount < nextPlan.Segments.Count
                ? nextPlan.Segments[acceptedSegmentCount].SuggestionId : null) ||
            !IsVisible || hwnd == IntPtr.Zero || !captureSafe || lastPlacement is not { } placement)
        {
            return false;
        }

        // A paint queued for the finished page belongs to the old lane id.
        Interlocked.Increment(ref successorLaneGeneration);
        Interlocked.Exchange(ref successorLaneRenderQueuedGeneration, 0);
        // Every run from the last painted accepted count to the end takes the accepted brush, so
        // the finished page reads as history even where its progress paint had not yet caught up.
        for (var index = successorLanePaintedAcceptedCount; index < successorLaneRuns.Count; index++)
            successorLaneRuns[index].Foreground = successorLaneAcceptedBrush;
        RemoveSuccessorLaneMarker();
        // Trimming happens before the page start is taken, so successorLanePageStart counts only
        // the runs that are kept.
        TrimSuccessorLaneHistory(nextPlan.Segments.Count);
        successorLaneId = nextPlan.LaneId;
        successorLanePageStart = successorLaneRuns.Count;
        successorLanePageSegmentCount = nextPlan.Segments.Count;
        AppendSuccessorLaneSegments(nextPlan.Segments, acceptedSegmentCount);
        SetSuccessorLaneMarker(nextPlan.Ending);
        // The painted and desired counts are absolute across pages. For example, if 5 runs remain
        // after trimming and 1 segment of the new page is accepted, the page starts at 5 and the
        // count is 6.
        successorLanePaintedAcceptedCount = successorLanePageStart + acceptedSegmentCount;
        Volatile.Write(ref successorLaneDesiredAcceptedCount, successorLanePaintedAcceptedCount);
        successorLaneSelectionOnly = nextPlan.SelectionOnly;
        nonActionableShell = !nextPlan.SelectionOnly && actionableSuggestionId == null;
        displayedSuggestionId = actionableSuggestionId;
        // The same measure-then-clamp steps as ShowSuggestion's lane opening are repeated here,
        // once per lane.
        if (!successorLaneBoundaryExpansionUsed)
        {
            successorLaneBoundaryExpansionUsed = true;
            var maximumViewportHeight = SuccessorLaneViewportHeightLimit(
                placement.Work.Bottom - placement.Work.Top, placement.ScaleY);
            successorLaneViewport.Height = double.NaN;
            successorLaneViewport.MaxHeight = maximumViewportHeight;
            UpdateLayout();
            successorLaneViewport.Height = successorLaneViewport.MaxHeight = Math.Clamp(Math.Max(
                successorLaneText.DesiredSize.Height, successorLaneViewport.ExtentHeight), 20, maximumViewportHeight);
        }
        UpdateLayout();
        // Scrolling uses the absolute accepted count, so the view lands on the new page's first
        // unaccepted segment.
        RebuildSuccessorLaneScrollStops(); ScrollSuccessorLaneToAcceptedCount(successorLanePaintedAcceptedCount); successorLaneLayoutCount++;
        if (!ApplySuccessorLanePlacement(placement))
        {
            ExitSuccessorLaneMode(restoreCatalogBody: true);
            return false;
        }

        PublishPrivateDebugState("successor_lane_continued", (
            completedLaneId,
            nextPlan.LaneId,
            successorLanePageStart,
            nextPlan.Segments.Count,
            acceptedSegmentCount,
            nextPlan.Ending.ToString().ToUpperInvariant(),
            nextPlan.TerminalCandidateCount));
        // The progress paint names the new page for assistive technology.
        QueueSuccessorLaneProgressPaint(Volatile.Read(ref successorLaneGeneration));
        return true;
    }

    /// <summary>
    /// Applies only to the shown lane laneId. acceptedSegmentCount counts within the current page,
    /// and the actionable id must be the page's next unaccepted segment id, or null once the page
    /// is accepted. The arming takes effect at once; the runs are repainted by the queued
    /// progress paint.
    /// </summary>
    internal void AdvanceSuccessorLane(string laneId, int acceptedSegmentCount, string? actionableSuggestionId)
    {
        // Mismatched calls are ignored without any change. The id is looked up by absolute index,
        // so with a page start of 5, 4 segments and 2 accepted it must equal
        // successorLaneSuggestionIds[7], and with 4 accepted it must be null.
        if (!successorLaneActive || recallSourceActive || successorLaneId != laneId ||
            acceptedSegmentCount < 0 || acceptedSegmentCount > successorLanePageSegmentCount ||
            actionableSuggestionId != (acceptedSegmentCount < successorLanePageSegmentCount
                ? successorLaneSuggestionIds[successorLanePageStart + acceptedSegmentCount] : null))
        {
            return;
        }

        nonActionableShell = !successorLaneSelectionOnly && actionableSuggestionId == null;
        displayedSuggestionId = actionableSuggestionId;
        // Only the desired count changes here. The painted count and the runs catch up when the
        // queued progress paint runs for the current generation.
        Volatile.Write(ref successorLaneDesiredAcceptedCount, successorLanePageStart + acceptedSegmentCount);
        QueueSuccessorLaneProgressPaint(Volatile.Read(ref successorLaneGeneration));
    }
}
