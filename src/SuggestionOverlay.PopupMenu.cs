/*
 * Builds the interactive parts of the memory-style suggestion popup: the header buttons, clickable
 * candidate rows and a small command menu shown in interactionPanel. User choices leave as
 * PopupActionRequested(action, suggestionId, index) calls, with -1 where no candidate is meant.
 * The menu's state lives in the parallel lists menuButtons and menuCommands plus menuIndex, and
 * pressedRow tracks a click in progress. Placement above or below the field is negotiated by
 * raising PixelPlacementRequested with candidate rectangles, then accepting one hint whose
 * requestId matches; the pixel* fields cache that request under an owner key "surface|epoch". The
 * rest sizes the recall source card and sets it beside the catalog card.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Galdeto.IntelliSense.Host;

internal sealed partial class SuggestionOverlay : Window
{
    /// <summary>
    /// The header visual fills a star-sized first column, and the options and dismiss buttons take
    /// the two auto-sized columns to its right.
    /// </summary>
    private FrameworkElement BuildInteractiveMemoryHeader()
    {
        Grid row = new();
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.Children.Add(memoryVisuals.Header());

        // The options button toggles the command menu, while dismiss reports the suggestion shown
        // at click time, since displayedSuggestionId is read inside the lambda.
        var options = PopupButton("⋯", "Pause suggestions or open Settings", TogglePopupMenu);
        var dismiss = PopupButton("×", "Dismiss · Esc", () => PopupActionRequested?.Invoke("dismiss", displayedSuggestionId, -1));
        options.Width = dismiss.Width = 28;
        options.Height = dismiss.Height = 28;
        options.FontSize = dismiss.FontSize = 18;
        AutomationProperties.SetAutomationId(options, "GaldetoPopupOptions");
        AutomationProperties.SetAutomationId(dismiss, "GaldetoPopupDismiss");
        Grid.SetColumn(options, 1);
        Grid.SetColumn(dismiss, 2);
        row.Children.Add(options);
        row.Children.Add(dismiss);
        return row;
    }

    /// <summary>
    /// The buttons take no keyboard focus and are not tab stops. Click is marked handled before the
    /// action runs, so ancestors' Click handlers do not see it.
    /// </summary>
    private Button PopupButton(string text, string description, Action action)
    {
        var button = new Button { Content = text, ToolTip = description, Focusable = false, IsTabStop = false, Cursor = Cursors.Hand, Padding = new Thickness(7, 4, 7, 4), Margin = new Thickness(1), Background = Brushes.Transparent, Foreground = memoryVisuals.MutedText, BorderBrush = Brushes.Transparent, HorizontalContentAlignment = HorizontalAlignment.Left, FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"), FontSize = 12 };
        // The accessible name is the same text as the tooltip.
        AutomationProperties.SetName(button, description);
        button.Click += (_, e) => { e.Handled = true; action(); };
        return button;
    }

    /// <summary>
    /// A candidate row is accepted only when both press and release land on it. The key joins
    /// suggestion id and index, so pressing "s1:0" and releasing on "s1:1" compares unequal: no
    /// accept, and pressedRow is cleared.
    /// </summary>
    private Border InteractiveMemoryRow(PreparedSuggestion suggestion, int index, Border row)
    {
        string rowIdentity = suggestion.SuggestionId + ":" + index;
        row.Cursor = Cursors.Hand;
        row.BorderThickness = new Thickness(1);
        row.BorderBrush = Brushes.Transparent;
        row.MouseEnter += (_, _) => row.BorderBrush = memoryVisuals.MutedText;
        // Leaving the row cancels a pending press, so dragging out and back in before releasing
        // does not accept.
        row.MouseLeave += (_, _) => { row.BorderBrush = Brushes.Transparent; pressedRow = null; };
        row.MouseLeftButtonDown += (_, e) => { pressedRow = rowIdentity; e.Handled = true; };
        row.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            if (pressedRow == rowIdentity)
            {
                PopupActionRequested?.Invoke("accept", suggestion.SuggestionId, index);
            }

            pressedRow = null;
        };
        // Right-click opens the same per-candidate menu as the row's options button.
        row.MouseRightButtonUp += (_, e) => { e.Handled = true; OpenCandidateMenu(suggestion, index); };
        // Rows without a Grid child keep their mouse handling but get no options button or source
        // link.
        if (row.Child is not Grid grid)
        {
            return row;
        }

        // A new auto column is appended, and the button goes into the last column, whatever the
        // grid had before.
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var button = PopupButton("⋯", "Options for this suggestion", () => OpenCandidateMenu(suggestion, index));
        AutomationProperties.SetAutomationId(button, "GaldetoSuggestionOptions-" + index);
        button.Opacity = 0.65;
        Grid.SetColumn(button, grid.ColumnDefinitions.Count - 1);
        grid.Children.Add(button);

        // The source icon is wired only when the candidate has recall sources and the row's first
        // nested Grid has at least two children, the last being a TextBlock.
        if (suggestion.Candidates[index].EffectiveRecallSources.Count > 0 &&
            grid.Children.OfType<Grid>().FirstOrDefault() is { Children.Count: > 1 } contentRow &&
            contentRow.Children[^1] is TextBlock sourceIcon)
        {
            sourceIcon.TextDecorations = TextDecorations.Underline;
            AutomationProperties.SetAutomationId(sourceIcon, "GaldetoSuggestionSource-" + index);
            sourceIcon.ToolTip = "Open source";
            // Handling the press here stops the row from recording it. The release then opens the
            // source and is also handled, so the row never accepts.
            sourceIcon.MouseLeftButtonDown += (_, e) => { pressedRow = null; e.Handled = true; };
            sourceIcon.MouseLeftButtonUp += (_, e) => { e.Handled = true; PopupActionRequested?.Invoke("source", suggestion.SuggestionId, index); };
        }

        return row;
    }

    /// <summary>
    /// A second toggle closes the menu. Otherwise the displayed id is captured once, so every
    /// command reports the suggestion shown when the menu opened.
    /// </summary>
    private void TogglePopupMenu()
    {
        if (PopupMenuOpen)
        {
            ClosePopupMenu();
            RefreshInteractionLayout();
            return;
        }

        string? id = displayedSuggestionId;
        OpenPopupMenu([
            ("Pause in this field", () => PopupActionRequested?.Invoke("pause_field", id, -1)),
            ("Pause for 30 minutes", () => PopupActionRequested?.Invoke("pause_timed", id, -1)),
            ("Settings…", () => PopupActionRequested?.Invoke("settings", id, -1))
        ]);
        // With no displayed suggestion only the field pause is disabled; the other two still run
        // and send a null id.
        if (id is null)
        {
            menuButtons[0].IsEnabled = false;
        }
    }

    /// <summary>
    /// Requests for a suggestion that is no longer displayed are ignored, for example from handlers
    /// of rows that are no longer shown.
    /// </summary>
    private void OpenCandidateMenu(PreparedSuggestion suggestion, int index)
    {
        if (displayedSuggestionId != suggestion.SuggestionId)
        {
            return;
        }

        OpenPopupMenu([
            ("Open source", () => PopupActionRequested?.Invoke("source", suggestion.SuggestionId, index)),
            ("Don’t suggest this again", () => PopupActionRequested?.Invoke("hide", suggestion.SuggestionId, index))
        ]);
        // "Open source" stays visible but disabled without recall sources; Enter then does nothing
        // and a click on a disabled button does not fire.
        menuButtons[0].IsEnabled = suggestion.Candidates[index].EffectiveRecallSources.Count > 0;
    }

    /// <summary>
    /// Any earlier menu is removed first. Entry i occupies slot i in menuButtons, menuCommands and
    /// interactionPanel, and every command closes the menu before it runs its own action.
    /// </summary>
    private void OpenPopupMenu((string Text, Action Action)[] commands)
    {
        ClosePopupMenu();
        foreach (var command in commands)
        {
            // The same wrapper serves both the click and Enter, so both paths close the menu
            // first.
            Action action = () => { ClosePopupMenu(); command.Action(); };
            var button = PopupButton(command.Text, command.Text, action);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            menuButtons.Add(button);
            menuCommands.Add(action);
            interactionPanel.Children.Add(button);
        }

        // Selection always starts on the first entry, even when that entry is disabled.
        menuIndex = 0;
        PaintMenuSelection();
        RefreshInteractionLayout();
    }

    /// <summary>
    /// The selected entry is marked only by its border brush; all others get a transparent border.
    /// </summary>
    private void PaintMenuSelection()
    {
        for (int i = 0; i < menuButtons.Count; i++)
        {
            menuButtons[i].BorderBrush = i == menuIndex ? memoryVisuals.MutedText : Brushes.Transparent;
        }
    }

    /// <summary>
    /// Clears interactionPanel entirely, so a preference notice shown there goes as well. This does
    /// not re-lay out; callers that need the window resized call RefreshInteractionLayout
    /// afterwards.
    /// </summary>
    internal void ClosePopupMenu()
    {
        menuButtons.Clear();
        menuCommands.Clear();
        interactionPanel.Children.Clear();
        pressedRow = null;
    }

    /// <summary>
    /// Returns true when the key is consumed and must not reach the editor. Nothing is consumed
    /// unless the memory style is active and the window is visible.
    /// </summary>
    internal bool HandlePopupMenuKey(uint key)
    {
        if (!memoryStyle || !IsVisible)
        {
            return false;
        }

        // && binds tighter than ||, so the modifier test applies only to 0x79. Either form opens
        // the selected candidate's menu when a candidate is selected and toggles the general menu
        // otherwise, and the key is always consumed.
        if (key == 0x5D || key == 0x79 && NativeMethods.Modifier(0x10))
        {
            if (interactionSuggestion?.HasSelectedCandidate == true)
            {
                OpenCandidateMenu(interactionSuggestion, interactionSuggestion.SelectedIndex);
            }
            else
            {
                TogglePopupMenu();
            }

            return true;
        }

        // With no menu open, the remaining keys pass through untouched.
        if (!PopupMenuOpen)
        {
            return false;
        }

        if (key == 0x1B)
        {
            ClosePopupMenu();
            RefreshInteractionLayout();
            return true;
        }

        if (key is NativeMethods.VK_UP or NativeMethods.VK_DOWN)
        {
            // Adding Count - 1 under modulo steps back by one. With three entries, up from 0 gives
            // (0 + 2) % 3 = 2, and down from 2 gives 3 % 3 = 0.
            menuIndex = (menuIndex + (key == NativeMethods.VK_UP ? menuButtons.Count - 1 : 1)) % menuButtons.Count;
            PaintMenuSelection();
            return true;
        }

        if (key == 0x0D)
        {
            // Enter on a disabled entry is consumed, but the menu stays open and nothing runs.
            if (menuButtons[menuIndex].IsEnabled)
            {
                menuCommands[menuIndex]();
            }
            return true;
        }

        // The popup remains modeless. Any unrelated key closes the
        // transient command surface and lets that key continue to the editor.
        ClosePopupMenu();
        RefreshInteractionLayout();
        return false;
    }

    /// <summary>
    /// Content is repainted only when the window is visible and has been placed before; otherwise a
    /// layout change waits for the next placement.
    /// </summary>
    private void RefreshInteractionLayout()
    {
        if (IsVisible && lastPlacement is not null)
        {
            RefreshVisibleContentAtPaintedAnchor(null);
        }
    }

    /// <summary>
    /// Tests a screen point against the catalog card's screen rectangle. The left and top edges
    /// count as inside, the right and bottom edges as outside.
    /// </summary>
    internal bool OwnsPopupMousePoint(NativeMethods.Point point)
    {
        if (!memoryStyle || !IsVisible || !popup.IsVisible)
        {
            return false;
        }

        Point topLeft = popup.PointToScreen(new Point(0, 0));
        Point bottomRight = popup.PointToScreen(new Point(popup.ActualWidth, popup.ActualHeight));
        return point.X >= topLeft.X && point.X < bottomRight.X &&
               point.Y >= topLeft.Y && point.Y < bottomRight.Y;
    }

    /// <summary>
    /// A wheel turn over the card is always consumed. Positive delta asks for "previous" and
    /// negative for "next", but only when no menu is open and a suggestion is shown.
    /// </summary>
    internal bool HandlePopupMouseWheel(NativeMethods.Point point, int delta)
    {
        if (!OwnsPopupMousePoint(point))
        {
            return false;
        }

        if (!PopupMenuOpen && displayedSuggestionId is not null && delta != 0)
        {
            PopupActionRequested?.Invoke(delta > 0 ? "previous" : "next", displayedSuggestionId, -1);
        }

        return true;
    }

    /// <summary>
    /// When hidden, the overlay is first shown empty at the anchor suggestion's surface and bounds
    /// so the notice has somewhere to appear; if that fails, nothing is shown.
    /// </summary>
    internal void ShowSuggestionPreferenceNotice(PreparedSuggestion anchor, UiaSnapshot current, string status, string? undoId)
    {
        if (!IsVisible && !ShowTypingAssist("", null, null, null, anchor.SurfaceId, anchor.FieldEpoch, anchor.CaretBounds, anchor.FieldBounds, anchor.WindowBounds, current, false, null, true))
        {
            return;
        }

        ClosePopupMenu();
        // Any status other than "HIDDEN" or "RESTORED" is shown as a failure.
        interactionPanel.Children.Add(new TextBlock
        {
            Text = status == "HIDDEN" ? "Suggestion hidden" : status == "RESTORED" ? "Suggestion restored" : "Couldn’t save this preference. Try again.",
            Foreground = memoryVisuals.MutedText,
            FontSize = 12,
            Margin = new Thickness(8, 5, 8, 5)
        });
        // Undo appears only after a successful hide that returned an undo id, and it sends that id
        // in the suggestion-id slot.
        if (status == "HIDDEN" && !string.IsNullOrEmpty(undoId))
        {
            interactionPanel.Children.Add(PopupButton("Undo", "Restore this suggestion", () => PopupActionRequested?.Invoke("restore", undoId, -1)));
        }

        // In a non-actionable shell the rows and footer are removed, so only the notice remains.
        if (nonActionableShell)
        {
            rows.Children.Clear();
            footer.Visibility = Visibility.Collapsed;
        }

        SetReaderHitTesting(true);
        RefreshInteractionLayout();
    }

    /// <summary>
    /// The payload is an anonymous object: { enabled = false } stops a probe, and enabled = true
    /// carries the request id and the rectangles to inspect.
    /// </summary>
    internal event Action<object>? PixelPlacementRequested;

    /// <summary>
    /// Moves ownership only from the exact previous "surface|epoch" key. Unlike
    /// SetPixelPlacementOwner, it keeps the pending request and the cached preference and bounds.
    /// </summary>
    internal void TransferPixelPlacementOwner(string previousSurface, string previousEpoch, string nextSurface, string nextEpoch)
    {
        if (pixelPlacementOwner == previousSurface + "|" + previousEpoch)
        {
            pixelPlacementOwner = nextSurface + "|" + nextEpoch;
        }
    }

    private void SetPixelPlacementOwner(PreparedSuggestion suggestion)
    {
        SetPixelPlacementOwner(suggestion.SurfaceId, suggestion.FieldEpoch);
    }

    /// <summary>
    /// Setting the same owner changes nothing. A new owner cancels any pending request and forgets
    /// the old preference and bounds.
    /// </summary>
    private void SetPixelPlacementOwner(string surfaceId, string fieldEpoch)
    {
        string owner = surfaceId + "|" + fieldEpoch;
        if (owner == pixelPlacementOwner)
        {
            return;
        }

        StopPixelPlacement();
        pixelPlacementOwner = owner;
        pixelPreferredAbove = null;
        pixelAnchor = pixelField = pixelWindow = null;
    }

    /// <summary>
    /// The disable message goes out only when a request is pending, and the id is cleared first, so
    /// repeated calls send it once.
    /// </summary>
    private void StopPixelPlacement()
    {
        if (pixelPlacementRequestId is null)
        {
            return;
        }

        pixelPlacementRequestId = null;
        PixelPlacementRequested?.Invoke(new { enabled = false });
    }

    /// <summary>
    /// Returns whether to place above. It falls back to defaultAbove without a listener, owner,
    /// window bounds or foreground and focus handles, and drops a cached preference once the
    /// window, foreground or focus changes.
    /// </summary>
    private bool PixelPlacementSide(PhysicalBounds anchor, PhysicalBounds? field, PhysicalBounds? window, NativeMethods.Rect work, double scaleX, double scaleY, int below, int estimatedHeight, bool defaultAbove)
    {
        if (PixelPlacementRequested is null || pixelPlacementOwner is null || window is null)
        {
            return defaultAbove;
        }

        long foreground = NativeMethods.GetForegroundWindow().ToInt64();
        long focus = NativeMethods.ForegroundFocus(new IntPtr(foreground)).ToInt64();
        if (foreground == 0 || focus == 0)
        {
            return defaultAbove;
        }

        if (pixelWindow != window || pixelForeground != foreground || pixelFocus != focus)
        {
            pixelPreferredAbove = null;
            pixelPlacementRequestId = null;
        }

        // The field stands in for the anchor only when it is line-sized, at most 120 high and 2000
        // wide; a 1000 by 300 multi-line field falls back to the caret anchor.
        PhysicalBounds anchorBounds = field is { Height: <= 120, Width: <= 2000 } ? field : anchor;
        // Content width in DIPs is clamped to the display minimum and the card's maximum plus its
        // corner radius, then scaled to physical pixels and rounded up.
        int width = (int)Math.Ceiling(Math.Clamp(ContentSize.Width, DisplayMinimumWidth, popup.MaxWidth + PopupCornerRadius) * scaleX);
        int height = (int)Math.Ceiling(Math.Max(ContentSize.Height, DisplayMinimumHeight) * scaleY);
        int inspectHeight = Math.Max(height, estimatedHeight);
        // Starts 6 px left of the anchor, kept 4 px inside the work area. With work 0 to 1920,
        // width 400 and anchor.X 1800: min(1794, 1516) = 1516.
        double x = Math.Max(work.Left + 4, Math.Min(anchor.X - 6, work.Right - width - 4));
        // A new probe is sent only while no side is preferred and either none is pending or any
        // inspected geometry changed; an unchanged pending probe is left running.
        if (pixelPreferredAbove is null &&
            (pixelPlacementRequestId is null || pixelAnchor != anchor || pixelField != anchorBounds || pixelInspectWidth != width || pixelInspectHeight != inspectHeight))
        {
            pixelAnchor = anchor;
            pixelField = anchorBounds;
            pixelWindow = window;
            pixelInspectWidth = width;
            pixelInspectHeight = inspectHeight;
            pixelForeground = foreground;
            pixelFocus = focus;
            pixelPlacementRequestId = Guid.NewGuid().ToString();
            // The "above" rectangle ends at the anchor's top and the "below" rectangle starts at
            // the given below coordinate, both inspectHeight tall.
            PixelPlacementRequested(new
            {
                enabled = true,
                requestId = pixelPlacementRequestId,
                foregroundWindow = foreground,
                above = new { x, y = anchor.Y - inspectHeight, width, height = inspectHeight },
                below = new { x, y = below, width, height = inspectHeight },
                field = new { x = anchorBounds.X, y = anchorBounds.Y, width = anchorBounds.Width, height = anchorBounds.Height }
            });
        }

        // Until a hint arrives the preference is null, so this returns the fallback.
        return ResolvePixelSide(pixelPreferredAbove, defaultAbove, anchor.Y, below, height, work.Top, work.Bottom);
    }

    /// <summary>
    /// A preferred side is honoured only if the popup fits there with a 4 px margin. For preference
    /// true with anchorTop 100, height 120 and workTop 0, 100 - 120 = -20 is below 4, so the
    /// fallback wins.
    /// </summary>
    internal static bool ResolvePixelSide(bool? preference, bool fallback, double anchorTop, double below, double height, double workTop, double workBottom)
    {
        return preference is true
            ? anchorTop - height >= workTop + 4
                ? true
                : fallback
            : preference is false
                ? below + height <= workBottom - 4
                    ? false
                    : fallback
                : fallback;
    }

    internal bool ApplyPixelPlacementHint(JsonElement command)
    {
        // A hint is taken only once per request, for the matching id, unchanged foreground, focus
        // and window rectangle, and a side of "ABOVE" or "BELOW"; anything else returns false and
        // changes nothing.
        if (!IsVisible || pixelPreferredAbove is not null || pixelPlacementRequestId is null ||
            !command.TryGetProperty("requestId", out var id) || id.ValueKind != JsonValueKind.String ||
            id.GetString() != pixelPlacementRequestId ||
            NativeMethods.GetForegroundWindow().ToInt64() != pixelForeground ||
            NativeMethods.ForegroundFocus(new IntPtr(pixelForeground)).ToInt64() != pixelFocus ||
            !command.TryGetProperty("preferredSide", out var side) ||
            side.ValueKind != JsonValueKind.String ||
            side.GetString() is not ("ABOVE" or "BELOW") ||
            pixelAnchor is null || !NativeMethods.GetWindowRect(new IntPtr(pixelForeground), out var rectangle) ||
            pixelWindow != new PhysicalBounds(rectangle.Left, rectangle.Top, rectangle.Right - rectangle.Left, rectangle.Bottom - rectangle.Top))
        {
            return false;
        }

        pixelPreferredAbove = side.GetString() == "ABOVE";
        StopPixelPlacement();
        // While the pointer is interacting or the source card or lane is active, the preference is
        // only stored and applies at the next placement.
        if (!PointerInteracting && !recallSourceActive && !successorLaneActive)
        {
            RepositionVisible(pixelAnchor, pixelField, pixelWindow);
        }

        return true;
    }

    /// <summary>
    /// Works in DIPs. A bad scale becomes 1 and a bad height 768. At 1080 px and scale 1: collapsed
    /// gives min(960, min(420, 622)) = 420, expanded min(960, min(720, 838)) = 720. The result is
    /// never below 40.
    /// </summary>
    internal static double SourceReaderHeightLimit(double workAreaPhysicalHeight, double scaleY, bool expanded)
    {
        double scale = double.IsFinite(scaleY) && scaleY > 0 ? scaleY : 1;
        double workArea = double.IsFinite(workAreaPhysicalHeight) && workAreaPhysicalHeight > 0
            ? workAreaPhysicalHeight / scale
            : 768;
        return Math.Max(40, Math.Min(
            workArea - 120,                   // Never hide both edges of the source behind
                                              // the floating chrome and page controls.
            Math.Min(expanded ? 720 : 420, workArea * (expanded ? .85 : .65) - 80)));
    }

    /// <summary>
    /// The lane viewport shows whole lines: as many as fit in SuccessorLaneWorkAreaHeightFraction
    /// of the work area's height in device-independent units, held between
    /// SuccessorLaneCompactLines and SuccessorLaneMaximumLines. A 1040 px work area at scale 1
    /// fits 23 lines and gets the cap of 10, 200; 300 px at scale 1.5 fits 4, 80.
    /// </summary>
    internal static double SuccessorLaneViewportHeightLimit(double workAreaPhysicalHeight, double scaleY) =>
        Math.Clamp(Math.Floor(workAreaPhysicalHeight / scaleY * SuccessorLaneWorkAreaHeightFraction / SuccessorLaneLineHeight),
            SuccessorLaneCompactLines, SuccessorLaneMaximumLines) * SuccessorLaneLineHeight;

    /// <summary>
    /// Maximum is SuccessorLaneWorkAreaFraction of the work area's width in device-independent
    /// units, never above SuccessorLaneMaximumWidth. Preferred is SuccessorLanePreferredWidth held
    /// under that maximum. A 1920 px work area at scale 1.5 is 1280 units wide, which gives a
    /// maximum of 1049.6 and a preferred width of 720; at 800 px and scale 2 both are 328.
    /// </summary>
    internal static (double Preferred, double Maximum) SuccessorLaneWidthLimits(double workAreaPhysicalWidth, double scaleX)
    {
        var maximum = Math.Min(SuccessorLaneMaximumWidth, workAreaPhysicalWidth / scaleX * SuccessorLaneWorkAreaFraction);
        return (Math.Min(SuccessorLanePreferredWidth, maximum), maximum);
    }

    /// <summary>
    /// The width the source card asks for before its side limits it: the source geometry's width
    /// in device-independent units or, without geometry, the widest source line measured in the
    /// body font, plus the chrome around the text. The result stays between
    /// RecallSourceMinimumWidth and SuccessorLanePreferredWidth, or RecallSourceMaximumWidth
    /// once the reader is expanded.
    /// </summary>
    private static double RecallSourceDesiredWidth(RecallSourceView view, double scaleX, bool expanded = false)
    {
        // 28 for the card padding, card border and reader margin (the reader is given the card
        // width less 28), and 31 for the reader's padding, scrollbar and spare pixels.
        const double chrome = 28 + 31;
        var maximum = expanded ? RecallSourceMaximumWidth : SuccessorLanePreferredWidth;
        double content = 0;
        // Measured source geometry, given in physical pixels, takes precedence over measuring the
        // text.
        if (view.Layout is { Width: > 0 } layout)
        {
            content = layout.Width / scaleX;
        }
        else
        {
            var typeface = new Typeface(new FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal,
                FontWeights.Normal, FontStretches.Normal);
            // CRLF, LF and CR all end a line, and scaleX is passed as pixels per DIP so measured
            // widths match the screen.
            foreach (var line in view.ExactText.Split(["\r\n", "\n", "\r"], StringSplitOptions.None))
            {
                content = Math.Max(content, new FormattedText(line, System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, typeface, RecallSourceBodyFontSize, Brushes.Black, scaleX)
                    .WidthIncludingTrailingWhitespace);
                // Once a line reaches the maximum, no later line can change the result.
                if (content + chrome >= maximum)
                {
                    break;
                }
            }
        }
        // Empty text measures 0, so the result is the chrome raised to at least the minimum width.
        return Math.Clamp(content + chrome, RecallSourceMinimumWidth, maximum);
    }

    /// <summary>
    /// Picks the side of the catalog card for the source card. The room on a side runs from the
    /// catalog to the work area's edge less 4 px, converted to device-independent units, less
    /// RecallSourceCardGap. The right side is kept whenever the desired width fits there;
    /// otherwise the roomier side wins and a tie stays right. ForcedRight is true when the card
    /// goes left, its right edge held against the catalog. Width is the desired width cut to the
    /// chosen side's room, but never below 150.
    /// </summary>
    internal static (bool ForcedRight, double Width) RecallSourceSidePlacement(
        NativeMethods.Rect catalog, NativeMethods.Rect work, double scaleX, double desiredWidth)
    {
        double right = (work.Right - catalog.Right - 4) / scaleX - RecallSourceCardGap;
        double left = (catalog.Left - work.Left - 4) / scaleX - RecallSourceCardGap;
        var onLeft = right < desiredWidth && left > right;
        return (onLeft, Math.Min(desiredWidth, Math.Max(150, onLeft ? left : right)));
    }

    /// <summary>
    /// The catalog card's screen rectangle in physical pixels as painted now, a running slide
    /// included. False without a handle, while the window or card is hidden, or when the card
    /// has no area.
    /// </summary>
    private bool TryGetPopupPhysicalRect(out NativeMethods.Rect rect)
    {
        rect = default;
        // PointToScreen throws for a visual not connected to a presentation source, so that case
        // returns false first.
        if (hwnd == IntPtr.Zero || !IsVisible || !popup.IsVisible || PresentationSource.FromVisual(popup) is null)
        {
            return false;
        }
        var topLeft = popup.PointToScreen(new Point(0, 0));
        var bottomRight = popup.PointToScreen(new Point(popup.ActualWidth, popup.ActualHeight));
        rect = new NativeMethods.Rect
        {
            Left = (int)Math.Round(topLeft.X),
            Top = (int)Math.Round(topLeft.Y),
            Right = (int)Math.Round(bottomRight.X),
            Bottom = (int)Math.Round(bottomRight.Y)
        };
        return rect.Right > rect.Left && rect.Bottom > rect.Top;
    }

    /// <summary>
    /// Puts the source card beside the catalog card on the given side, RecallSourceCardGap apart.
    /// </summary>
    private void AttachRecallSourceCard(bool onLeft)
    {
        // Child order sets the side: the source card goes before or after the catalog card, and
        // its margin sits on the side facing the catalog.
        overlayCards.Children.Clear();
        recallSourcePopup.Margin = onLeft
            ? new Thickness(0, 0, RecallSourceCardGap, 0)
            : new Thickness(RecallSourceCardGap, 0, 0, 0);
        if (onLeft)
        {
            overlayCards.Children.Add(recallSourcePopup);
        }
        overlayCards.Children.Add(popup);
        if (!onLeft)
        {
            overlayCards.Children.Add(recallSourcePopup);
        }
    }

    /// <summary>
    /// Sizes the window to both cards and moves it so the catalog card stays on popupRect, where it
    /// was painted, with the window pulled inward where it would cross the work area's 4 px
    /// margin. False when both cards together do not fit inside that margin, or when the window
    /// cannot be moved or kept out of capture.
    /// </summary>
    private bool ApplyRecallSourcePlacement(Placement placement, NativeMethods.Rect popupRect, bool animate)
    {
        // Placement is refused while the source card is inactive, the window is hidden or has no
        // handle, or capture safety has already failed.
        if (!recallSourceActive || !IsVisible || hwnd == IntPtr.Zero || !captureSafe)
        {
            return false;
        }
        var work = placement.Work;
        var width = (int)Math.Ceiling(ContentSize.Width * placement.ScaleX);
        var height = (int)Math.Ceiling(ContentSize.Height * placement.ScaleY);
        // Both cards must fit inside the work area less the 4 px margin on each side, 8 px in all
        // per axis.
        if (width > work.Right - work.Left - 8 || height > work.Bottom - work.Top - 8)
        {
            return false;
        }
        // The card's offset inside the window is in DIPs; scaled to physical pixels it gives the
        // window origin that keeps the card still.
        var offset = popup.TranslatePoint(new Point(0, 0), this);
        // With popupRect.Left 1000 and a card offset of 300 DIPs at scale 1.5, the window's left
        // is 1000 - 450 = 550 before clamping to the margin.
        var x = Math.Clamp(popupRect.Left - (int)Math.Round(offset.X * placement.ScaleX), work.Left + 4, work.Right - width - 4);
        var y = Math.Clamp(popupRect.Top - (int)Math.Round(offset.Y * placement.ScaleY), work.Top + 4, work.Bottom - height - 4);
        if (!motion.Place(x, y, width, height, work, animate))
        {
            return false;
        }
        // Capture safety is re-applied after every move. A failure stays in captureSafe, so later
        // placements stop at the first check.
        captureSafe = ApplyCaptureSafety();
        if (!captureSafe)
        {
            return false;
        }
        // The counter rises only after a placement fully succeeds.
        successorLanePlacementCount++;
        return true;
    }

    /// <summary>
    /// Flips the reader size and sizes the card to the room on its current side less 8 DIPs, never
    /// below 150. The reader gets the card width less 28, at least 100.
    /// </summary>
    private void ToggleSourceReaderSize()
    {
        if (!recallSourceActive || interactiveRecallSession is not { } session ||
            lastPlacement is not { } placement || !TryGetPopupPhysicalRect(out var popupRect))
        {
            return;
        }

        sourceReaderExpanded = !sourceReaderExpanded;
        double available = (recallSourceOnLeft
            ? popupRect.Left - placement.Work.Left - 4
            : placement.Work.Right - popupRect.Right - 4) / placement.ScaleX - 8;
        double width = Math.Min(RecallSourceDesiredWidth(session.SourceView, placement.ScaleX, sourceReaderExpanded), Math.Max(150, available));
        // MinWidth drops below RecallSourceMinimumWidth only when the room is narrower, so
        // MinWidth never exceeds Width.
        recallSourcePopup.MinWidth = Math.Min(RecallSourceMinimumWidth, width);
        recallSourcePopup.MaxWidth = recallSourcePopup.Width = width;
        recallTextReader.ResizeViewport(session.SourceView, Math.Max(100, width - 28), SourceReaderHeightLimit(placement.Work.Bottom - placement.Work.Top, placement.ScaleY, sourceReaderExpanded));
        UpdateSourceReaderSizeButton();
        // Layout runs before placement so ContentSize and the card's offset reflect the new size.
        UpdateLayout();
        // If the resized cards cannot be placed, the whole overlay is cleared rather than left
        // partly off-screen.
        if (!ApplyRecallSourcePlacement(placement, popupRect, true))
        {
            ClearNow();
        }
    }

    /// <summary>
    /// Does nothing when the reader has no size button; otherwise the glyph, tooltip and accessible
    /// name follow the current state.
    /// </summary>
    private void UpdateSourceReaderSizeButton()
    {
        if (sourceReaderSizeButton is not { } button)
        {
            return;
        }

        string description = sourceReaderExpanded ? "Collapse source" : "Expand source";
        button.Content = sourceReaderExpanded ? "⤡" : "⤢";
        button.ToolTip = description;
        AutomationProperties.SetName(button, description);
    }

    /// <summary>
    /// Reports the painted size, which may be mid-animation, next to the render size the card is
    /// heading for.
    /// </summary>
    internal (bool Expanded, Size Animated, Size Target) ReaderSizeForSelfTest()
    {
        return (sourceReaderExpanded, recallSourcePopup.PaintedSize, recallSourcePopup.RenderSize);
    }

    internal readonly record struct PresentationTiming(
        double TotalMs,
        double PlacementPreparationMs,
        double RowsMs,
        double LayoutMs,
        double CaptureMs,
        double CompositorMs);
}
