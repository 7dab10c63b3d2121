/*
 * Builds and drives four borderless topmost WPF windows: a three-cell suggestion strip (current
 * word, Tab candidate, Shift+Tab candidate), a round companion button whose ring and three-part
 * icon show the screen-reading status, a hover status panel beside that button, and a right-click
 * menu. Callers run InitializeCaptureSafety first, and every show path requires the flag it sets.
 * A show path then computes physical pixel bounds through PlaceDefault or ClampAndPosition, shows
 * the windows and moves them with SetWindowPos in PositionWindows, and calls ClearNow when any
 * step fails. The strip is centered over the companion and placed above it, so dragging the button
 * moves both, and the dragged position and visibility are saved through CompanionPreferenceStore.
 * Suggestion ids, UI Automation names and live-region announcements are kept in step with the
 * shown text, and changes are reported through events.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace Galdeto.IntelliSense.Host;

// Floating suggestion strip with a draggable companion button, a hover status surface
// and a context menu. All windows are excluded from screen capture.
internal sealed class PredictionStripOverlay : IDisposable
{
    /// <summary>
    /// Sizes are device-independent units. PlaceDefault and ClampAndPosition multiply them by the
    /// monitor scale and round up to get physical pixels, so 660 at scale 1.5 becomes 990.
    /// </summary>
    internal const double LogicalWidth = 660;
    internal const double LogicalHeight = 58;
    internal const double LogicalCompanionSize = 48;
    internal const double LogicalCompanionGap = 10;
    internal const double LogicalStatusWidth = 380;
    internal const double LogicalStatusHeight = 44;
    internal const double CellFontSize = 14;
    internal const double CornerRadius = 10;
    /// <summary>
    /// GwlExStyle selects the extended window style for Get/SetWindowLongPtr. ConfigureWindow ORs
    /// in or clears the two style masks. Every SetWindowPos call passes SwpNoActivateShowWindow, so
    /// a move also shows the window without activating it.
    /// </summary>
    private const int GwlExStyle = -20;
    private const long WsExToolWindowNoActivate = 0x08000080;
    private const long WsExTransparent = 0x20;
    private const uint SwpNoActivateShowWindow = 0x0050;
    /// <summary>
    /// These two values are read only by OwnedStatusSurfaceForSelfTest. It expects the hover window
    /// to report this display affinity and to carry this window property set to 1.
    /// </summary>
    private const uint WdaExcludeFromCapture = 0x11;
    private const string CaptureExclusionProperty = "GaldetoCaptureExcludedV1";
    private readonly Window strip;
    private readonly Window companion;
    private readonly Window hoverStatus;
    private readonly Window menu;
    private readonly TextBlock literalText;
    private readonly TextBlock centerText;
    private readonly TextBlock rightText;
    private readonly TextBlock centerShortcut;
    private readonly TextBlock rightShortcut;
    private readonly Ellipse statusRing;
    private readonly Path statusLeftSegment;
    private readonly Path statusRightSegment;
    private readonly Ellipse statusCenter;
    private readonly TextBlock hoverStatusText;
    private readonly Button pauseMenuButton;
    private readonly Button visibilityMenuButton;
    private readonly IntellisenseVisualTheme theme;
    private readonly CompanionPreferenceStore preferenceStore;
    private readonly Func<bool>? positionAttemptAllowedForSelfTest;
    /// <summary>
    /// Native handles come from EnsureHandle in InitializeCaptureSafety, or from the Configure*
    /// methods when a window's source is initialized. Zero means the window has no handle yet.
    /// </summary>
    private IntPtr stripHwnd;
    private IntPtr companionHwnd;
    private IntPtr hoverStatusHwnd;
    private IntPtr menuHwnd;
    /// <summary>
    /// baseCaptureSafe gates every show path and is set only by InitializeCaptureSafety.
    /// hoverStatusCaptureSafe is recomputed on each hover display, and once it turns false
    /// ShowHoverStatus returns early until InitializeCaptureSafety runs again.
    /// </summary>
    private bool baseCaptureSafe;
    private bool hoverStatusCaptureSafe;
    /// <summary>
    /// Becomes true once the companion has a saved or dragged position. From then on, placement
    /// keeps companionLeft/companionTop instead of recomputing the default spot from the caret or
    /// mouse.
    /// </summary>
    private bool userMoved;
    private bool dragging;
    /// <summary>
    /// EndDrag uses this flag to tell a click, which requests Settings, from a real drag, which
    /// saves the position.
    /// </summary>
    private bool dragExceededThreshold;
    private bool companionVisible;
    private bool paused;
    /// <summary>
    /// dragStart is the screen-pixel mouse position at button down, and dragStartLeft/Top is the
    /// companion origin at that moment. ContinueDrag adds the mouse offset to this origin, so
    /// rounding never accumulates.
    /// </summary>
    private System.Drawing.Point dragStart;
    private int dragStartLeft;
    private int dragStartTop;
    /// <summary>
    /// Physical pixel coordinates: companion* for the button, physical* for the strip. A width or
    /// height of zero means no layout has been computed, and StartCompanion and PositionWindows
    /// treat that as a cue to run PlaceDefault.
    /// </summary>
    private int companionLeft, companionTop, companionWidth, companionHeight;
    private int hoverStatusWidth, hoverStatusHeight;
    private int physicalLeft, physicalTop, physicalWidth, physicalHeight;
    /// <summary>
    /// companionBounds is committed only after both windows moved, and menuBounds only after the
    /// menu moved and passed capture safety. IsDragHandlePoint tests points against these last
    /// committed rectangles.
    /// </summary>
    private NativeMethods.Rect companionBounds;
    private NativeMethods.Rect menuBounds;
    /// <summary>
    /// At most one of these ids is set. ShowSuggestion and ShowPostAcceptanceHold each null the
    /// other id, while ShowTypingHold, Disarm and ClearNow null both.
    /// </summary>
    private string? displayedSuggestionId;
    private string? postAcceptanceHoldSuggestionId;
    /// <summary>
    /// The latestActive* fields remember the newest non-paused status, so SetPaused(false) can
    /// repaint it. The lastCompleted* fields keep the newest READY or LIMITED result, so phases
    /// still in progress can report that result.
    /// </summary>
    private int? usableWordCount;
    private int? latestActiveWordCount;
    private string? latestActiveAppTextLane;
    private string? latestActiveScreenTextLane;
    private string? latestActiveCombineLane;
    private string? latestActiveReason;
    private string? lastCompletedScreenPhase;
    private int? lastCompletedWordCount;
    /// <summary>
    /// Holds the last strip name raised as a live-region change, so an identical name is not
    /// announced twice. Disarm and ClearNow empty it, so the next shown suggestion is announced
    /// again.
    /// </summary>
    private string lastAccessibilityAnnouncement = "";
    /// <summary>
    /// screenPhase is what the button currently paints and may be PAUSED. latestActiveScreenPhase
    /// never holds PAUSED.
    /// </summary>
    private string screenPhase = "IDLE";
    private string latestActiveScreenPhase = "IDLE";


    /// <summary>
    /// PresentationFailed carries the id of a displayed suggestion lost because a drag could not
    /// move the windows. PrivateDebugStateChanged carries a stage name and an anonymous snapshot of
    /// the cell text, emphasis, hint visibility, ids and strip bounds.
    /// </summary>
    internal event Action<string>? PresentationFailed;
    internal event Action? SettingsRequested;
    internal event Action? PauseToggleRequested;
    internal event Action? ExitRequested;
    internal event Action<bool>? CompanionVisibilityChanged;
    internal event Action<string, object>? PrivateDebugStateChanged;

    /// <summary>
    /// Saved preferences are loaded before any window is built, so the initial visibility and
    /// position are known. A saved position counts as a user move only when both Left and Top are
    /// present. The windows are created off-screen and not shown; handles and native styles come
    /// later from InitializeCaptureSafety or SourceInitialized.
    /// </summary>
    internal PredictionStripOverlay(
        string requestedTheme = "SYSTEM",
        Func<bool>? positionAttemptAllowedForSelfTest = null,
        CompanionPreferenceStore? preferenceStore = null)
    {
        this.theme = IntellisenseVisualTheme.Resolve(requestedTheme);
        this.positionAttemptAllowedForSelfTest = positionAttemptAllowedForSelfTest;
        this.preferenceStore = preferenceStore ?? new(null);
        var saved = this.preferenceStore.Load();
        companionVisible = saved.Visible;
        if (saved.Left is { } savedLeft && saved.Top is { } savedTop)
        {
            userMoved = true;
            companionLeft = savedLeft;
            companionTop = savedTop;
        }
        // The literal cell uses the muted color and has no hint. The two candidate cells get Tab
        // and Shift+Tab hints, which SetText collapses while a cell is empty.
        literalText = CellText(this.theme.MutedText);
        centerText = CellText(this.theme.Text);
        rightText = CellText(this.theme.Text);
        centerShortcut = ShortcutText("Tab");
        rightShortcut = ShortcutText("Shift+Tab");

        // Three equal star columns. Each divider sits on the left edge of column 1 or 2, splitting
        // the cells.
        var body = new Grid();
        body.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        body.Children.Add(Cell(literalText, null, 0));
        body.Children.Add(Cell(centerText, centerShortcut, 1));
        body.Children.Add(Cell(rightText, rightShortcut, 2));
        body.Children.Add(Divider(1));
        body.Children.Add(Divider(2));

        // The strip is click-through: hit testing is off here, and ConfigureWindow adds the
        // transparent extended style. The polite live setting lets AnnounceSuggestions raise name
        // changes for screen readers without interrupting them.
        strip = BaseWindow(true, LogicalWidth, LogicalHeight);
        AutomationProperties.SetLiveSetting(strip, AutomationLiveSetting.Polite);
        AutomationProperties.SetHelpText(strip, "Press Tab for the first suggestion or Shift+Tab for the second suggestion.");
        strip.Content = new Border
        {
            Background = Brush(this.theme.Surface),
            BorderBrush = Brush(this.theme.Border),
            BorderThickness = new(1),
            CornerRadius = new(CornerRadius),
            Child = body,
            Effect = new DropShadowEffect { Color = this.theme.Shadow, BlurRadius = 14, ShadowDepth = 4, Opacity = this.theme.IsDark ? 0.68 : 0.42, Direction = 270,
                RenderingBias = RenderingBias.Performance }
        };
        // Reapplies the native styles when Show creates the handle before InitializeCaptureSafety
        // has run.
        strip.SourceInitialized += (_, _) => ConfigureStrip();

        // The ring stroke shows the overall phase. The left arc shows the app-text lane, the right
        // arc the screen-text lane and the center dot the combine lane. ApplyScreenStatus sets all
        // four colors.
        statusRing = new()
        {
            Fill = Brush(this.theme.Surface),
            StrokeThickness = 3
        };
        // The two paths mirror each other around x = 12 inside the 24 by 24 icon grid, together
        // forming a split circle.
        statusLeftSegment = new()
        {
            Data = Geometry.Parse("M 12 7 C 7.5 7 6 10.2 6 13.4 C 6 17.2 8.5 19 12 19"),
            StrokeThickness = 3.2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };
        statusRightSegment = new()
        {
            Data = Geometry.Parse("M 12 7 C 16.5 7 18 10.2 18 13.4 C 18 17.2 15.5 19 12 19"),
            StrokeThickness = 3.2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };
        statusCenter = new()
        {
            Width = 4.5,
            Height = 4.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var icon = new Grid { Width = 24, Height = 24 };
        icon.Children.Add(statusLeftSegment);
        icon.Children.Add(statusRightSegment);
        icon.Children.Add(statusCenter);
        var indicator = new Grid();
        indicator.Children.Add(statusRing);
        indicator.Children.Add(icon);
        // Unlike the strip, the companion takes input: left button down, move and up implement
        // click-or-drag, and a right-button release opens the menu.
        companion = BaseWindow(false, LogicalCompanionSize, LogicalCompanionSize);
        companion.Cursor = System.Windows.Input.Cursors.Hand;
        companion.Content = new Border
        {
            Padding = new(3),
            Background = Brushes.Transparent,
            Child = indicator,
            Effect = new DropShadowEffect { Color = this.theme.Shadow, BlurRadius = 14, ShadowDepth = 3, Opacity = this.theme.IsDark ? 0.70 : 0.38, Direction = 270,
                RenderingBias = RenderingBias.Performance }
        };
        companion.SourceInitialized += (_, _) => ConfigureCompanion();
        companion.MouseLeftButtonDown += BeginDrag;
        companion.MouseMove += ContinueDrag;
        companion.MouseLeftButtonUp += EndDrag;
        companion.MouseRightButtonUp += OnCompanionRightClick;
        // If capture is lost mid-drag, this stops later move events from dragging without a button
        // held.
        companion.LostMouseCapture += (_, _) => dragging = false;

        hoverStatusText = new()
        {
            FontFamily = new("Segoe UI Variable Text, Segoe UI"),
            FontSize = 12.5,
            FontWeight = FontWeights.Medium,
            Foreground = Brush(this.theme.Text),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The hover panel is click-through. It appears on mouse enter over the companion and hides
        // on mouse leave.
        hoverStatus = BaseWindow(true, LogicalStatusWidth, LogicalStatusHeight);
        hoverStatus.Content = new Border
        {
            Padding = new(13, 0, 13, 0),
            Background = Brush(this.theme.Surface),
            BorderBrush = Brush(this.theme.Border),
            BorderThickness = new(1),
            CornerRadius = new(CornerRadius),
            Child = hoverStatusText,
            Effect = new DropShadowEffect { Color = this.theme.Shadow, BlurRadius = 12, ShadowDepth = 3,
                Opacity = this.theme.IsDark ? 0.64 : 0.34, Direction = 270,
                RenderingBias = RenderingBias.Performance }
        };
        hoverStatus.SourceInitialized += (_, _) => ConfigureHoverStatus();
        companion.MouseEnter += (_, _) => ShowHoverStatus();
        companion.MouseLeave += (_, _) => hoverStatus.Hide();

        // The pause entry only raises PauseToggleRequested; its label changes when the owner calls
        // SetPaused. The visibility entry hides the companion directly and saves that choice.
        // MenuButton hides the menu before running any action.
        pauseMenuButton = MenuButton("Pause suggestions", () => PauseToggleRequested?.Invoke());
        visibilityMenuButton = MenuButton("Hide floating button", () => SetCompanionVisible(false, true));
        var menuPanel = new StackPanel();
        menuPanel.Children.Add(pauseMenuButton);
        menuPanel.Children.Add(visibilityMenuButton);
        menuPanel.Children.Add(MenuButton("Settings…", () => SettingsRequested?.Invoke()));
        menuPanel.Children.Add(new Border { Height = 1, Margin = new(10, 5, 10, 5), Background = Brush(theme.Border) });
        menuPanel.Children.Add(MenuButton("Exit Galdeto", () => ExitRequested?.Invoke()));
        // The 232 by 234 logical size is scaled in OnCompanionRightClick, with a floor of 216 by
        // 218 pixels. The menu hides when the pointer leaves it, unless WPF still reports the
        // mouse over it.
        menu = BaseWindow(false, 232, 234);
        menu.Content = new Border
        {
            Background = Brush(theme.Surface),
            BorderBrush = Brush(theme.Border),
            BorderThickness = new(1),
            CornerRadius = new(CornerRadius + 2),
            Padding = new(6),
            Child = menuPanel,
            Effect = new DropShadowEffect { Color = theme.Shadow, BlurRadius = 18, ShadowDepth = 5,
                Opacity = theme.IsDark ? 0.72 : 0.42, Direction = 270 }
        };
        menu.SourceInitialized += (_, _) => ConfigureMenu();
        menu.MouseLeave += (_, _) => { if (!menu.IsMouseOver) menu.Hide(); };
        // Paints the initial idle colors and hover text, so the button never shows unset brushes.
        ApplyScreenStatus("IDLE");
    }

    /// <summary>
    /// Forces all four handles, applies styles, then applies capture safety. The hover result is
    /// stored separately because ShowHoverStatus also checks it. The &amp;&amp; chain stops at the
    /// first failure, so later windows are not attempted. A false result leaves baseCaptureSafe
    /// false, and every show path then refuses to present.
    /// </summary>
    internal bool InitializeCaptureSafety()
    {
        stripHwnd = new WindowInteropHelper(strip).EnsureHandle();
        companionHwnd = new WindowInteropHelper(companion).EnsureHandle();
        hoverStatusHwnd = new WindowInteropHelper(hoverStatus).EnsureHandle();
        menuHwnd = new WindowInteropHelper(menu).EnsureHandle();
        ConfigureStrip();
        ConfigureCompanion();
        ConfigureHoverStatus();
        ConfigureMenu();
        hoverStatusCaptureSafe = ApplyCaptureSafety(hoverStatusHwnd);
        baseCaptureSafe = ApplyCaptureSafety(stripHwnd) && ApplyCaptureSafety(companionHwnd) &&
                          hoverStatusCaptureSafe && ApplyCaptureSafety(menuHwnd);
        return baseCaptureSafe;
    }

    /// <summary>
    /// Does nothing until capture safety succeeded and the user wants the button. Without a
    /// computed size, it places the button at the saved spot, or by default on the mouse's monitor.
    /// It hides the button again if the native move fails.
    /// </summary>
    internal void StartCompanion()
    {
        if (!baseCaptureSafe || !companionVisible) return;
        if (companionWidth <= 0 || companionHeight <= 0)
        {
            if (userMoved)
                ClampAndPosition(companionLeft, companionTop);
            else
                PlaceDefault((PhysicalBounds?)null, null);
        }
        if (!companion.IsVisible) companion.Show();
        if (!PositionWindows()) companion.Hide();
    }

    /// <summary>
    /// The automatically applied spelling candidate is emphasized in the cell its
    /// AutomaticDisplayIndex selects: 0 for the center cell, 1 for the right cell, any other value
    /// for neither.
    /// </summary>
    internal bool ShowSuggestion(PreparedSuggestion suggestion, UiaSnapshot? current,
        Func<bool>? canPresent = null)
    {
        return ShowSuggestion(suggestion,
            suggestion.HasAutomaticSpelling && suggestion.AutomaticDisplayIndex == 0,
            suggestion.HasAutomaticSpelling && suggestion.AutomaticDisplayIndex == 1,
            current,
            canPresent);
    }

    /// <summary>
    /// The caller decides center emphasis. The right cell is never emphasized, and no canPresent
    /// veto is consulted.
    /// </summary>
    internal bool ShowSuggestion(PreparedSuggestion suggestion, bool automaticCenter,
        UiaSnapshot? current) => ShowSuggestion(suggestion, automaticCenter, false, current);

    /// <summary>
    /// Steps run in order: validate, fill the cells, compute bounds, consult canPresent, show,
    /// move, then reapply capture safety. Any failure goes through ClearNow and returns false, so a
    /// half-presented strip never keeps a displayed id. A count outside 1..128 or a missing
    /// capture-safety setup is rejected up front.
    /// </summary>
    private bool ShowSuggestion(PreparedSuggestion suggestion, bool automaticCenter, bool automaticRight,
        UiaSnapshot? current, Func<bool>? canPresent = null)
    {
        if (suggestion.Candidates.Count is < 1 or > 128 || !baseCaptureSafe)
        {
            ClearNow();
            return false;
        }
        var displayIndices = suggestion.EffectiveDisplayCandidateIndices;
        if (displayIndices.Count < 1)
        {
            ClearNow();
            return false;
        }
        // Only the first two effective display indices are used. With a single index the right
        // cell is empty, which also collapses its Shift+Tab hint.
        SetText(
            suggestion.LiteralText,
            suggestion.Candidates[displayIndices[0]].ExactCandidate,
            displayIndices.Count > 1 ? suggestion.Candidates[displayIndices[1]].ExactCandidate : "",
            automaticCenter,
            automaticRight);
        // Bounds are computed before the canPresent veto, so a vetoed suggestion never makes a
        // window appear.
        if (!userMoved)
            PlaceDefault(suggestion, current);
        else
            ClampAndPosition(companionLeft, companionTop);
        if (canPresent is not null && !canPresent())
        {
            ClearNow();
            return false;
        }
        if (!strip.IsVisible) strip.Show();
        if (companionVisible && !companion.IsVisible) companion.Show();
        // The companion's capture safety matters only while it is visible. A button hidden by
        // preference does not block the strip.
        var presented = PositionWindows() && strip.IsVisible &&
            ApplyCaptureSafety(stripHwnd) && (!companion.IsVisible || ApplyCaptureSafety(companionHwnd));
        if (!presented)
        {
            ClearNow();
            return false;
        }
        // The ids are set only after presentation succeeded. Announcing next makes screen readers
        // hear the text that is actually on screen.
        postAcceptanceHoldSuggestionId = null;
        displayedSuggestionId = suggestion.SuggestionId;
        AnnounceSuggestions();
        PublishPrivateDebugState("shown");
        return true;
    }

    /// <summary>
    /// Keeps the strip on screen but blank while an accepted phrase is applied, recording the hold
    /// under the suggestion's id. A repeat call for the current hold returns true at once. Some
    /// earlier layout must exist, since physicalWidth and physicalHeight must be positive.
    /// </summary>
    internal bool ShowPostAcceptanceHold(string suggestionId)
    {
        if (OwnsPostAcceptanceHold(suggestionId)) return true;
        if (!baseCaptureSafe || physicalWidth <= 0 || physicalHeight <= 0) return false;
        bool wasVisible = strip.IsVisible;
        // Do not paint accepted phrase text while the shifted source is still under measurement.
        SetText("", "", "", false, false);
        // When the strip is already up, its position is left unchanged and only the ids switch.
        // When it is not visible, it is shown and moved like ShowSuggestion.
        if (wasVisible)
        {
            displayedSuggestionId = null;
            postAcceptanceHoldSuggestionId = suggestionId;
            PublishPrivateDebugState("post_acceptance_hold");
            return true;
        }
        if (!strip.IsVisible) strip.Show();
        if (companionVisible && !companion.IsVisible) companion.Show();
        bool shown = PositionWindows() && strip.IsVisible &&
            ApplyCaptureSafety(stripHwnd) && (!companion.IsVisible || ApplyCaptureSafety(companionHwnd));
        if (!shown)
        {
            ClearNow();
            return false;
        }
        displayedSuggestionId = null;
        postAcceptanceHoldSuggestionId = suggestionId;
        PublishPrivateDebugState("post_acceptance_hold");
        return true;
    }

    /// <summary>
    /// Shows only the current literal while the user is typing. Disarm drops the ids, emphasis and
    /// hints but leaves the previous candidate text in place, renamed as updating. The anchor falls
    /// back from caret to field to window bounds.
    /// </summary>
    internal bool ShowTypingHold(TypingHold hold, UiaSnapshot? current)
    {
        if (!baseCaptureSafe) return false;
        literalText.Text = Compact(hold.LiteralText);
        Disarm();
        if (!userMoved)
            PlaceDefault(hold.CaretBounds ?? hold.FieldBounds ?? hold.WindowBounds, current);
        else
            ClampAndPosition(companionLeft, companionTop);
        if (!strip.IsVisible) strip.Show();
        if (companionVisible && !companion.IsVisible) companion.Show();
        var presented = PositionWindows() && strip.IsVisible &&
                        ApplyCaptureSafety(stripHwnd) && (!companion.IsVisible || ApplyCaptureSafety(companionHwnd));
        if (!presented)
        {
            ClearNow();
            return false;
        }
        displayedSuggestionId = null;
        postAcceptanceHoldSuggestionId = null;
        PublishPrivateDebugState("typing_hold");
        return true;
    }

    /// <summary>
    /// True only while this exact id is the displayed one and the strip is visible. Holds and
    /// cleared states return false.
    /// </summary>
    internal bool DisplaysSuggestion(string suggestionId)
    {
        return baseCaptureSafe && displayedSuggestionId is not null &&
            displayedSuggestionId == suggestionId && strip.IsVisible;
    }

    /// <summary>
    /// A hold is owned only while no suggestion is displayed and the strip is visible with this id
    /// recorded.
    /// </summary>
    internal bool OwnsPostAcceptanceHold(string suggestionId)
    {
        return baseCaptureSafe && postAcceptanceHoldSuggestionId == suggestionId &&
            displayedSuggestionId is null && strip.IsVisible;
    }

    /// <summary>
    /// Clears only when the hold still belongs to this id, so a suggestion shown since is not
    /// wiped.
    /// </summary>
    internal void ClearPostAcceptanceHold(string suggestionId)
    {
        if (OwnsPostAcceptanceHold(suggestionId)) ClearNow();
    }

    /// <summary>
    /// Self-test probe for the blank hold state: a visible strip, empty cells and both hints
    /// collapsed.
    /// </summary>
    internal bool IsPostAcceptanceHoldForSelfTest()
    {
        return strip.IsVisible && literalText.Text.Length == 0 && centerText.Text.Length == 0 &&
            rightText.Text.Length == 0 && centerShortcut.Visibility == Visibility.Collapsed &&
            rightShortcut.Visibility == Visibility.Collapsed;
    }

    /// <summary>
    /// Comparisons go through Compact, because the cells hold compacted text.
    /// </summary>
    internal bool ShowsCellsForSelfTest(string literal, string center, string right) =>
        strip.IsVisible && literalText.Text == Compact(literal) && centerText.Text == Compact(center) &&
        rightText.Text == Compact(right);

    internal bool IsDisarmedForSelfTest() =>
        displayedSuggestionId is null && postAcceptanceHoldSuggestionId is null &&
        centerShortcut.Visibility == Visibility.Collapsed && rightShortcut.Visibility == Visibility.Collapsed;

    internal (int Left, int Top) CompanionPositionForSelfTest() => (companionLeft, companionTop);

    /// <summary>
    /// Renders the strip above the companion into a PNG for inspection. Both contents are borrowed
    /// from their windows into a temporary 700 by 156 grid. The finally block restores layout
    /// properties and content even if writing throws. The SetText call updates the live cells too,
    /// and that text remains afterwards.
    /// </summary>
    internal void RenderInspectionPng(string path, string literal, string center, string right,
        bool automaticCenter, bool automaticRight = false)
    {
        SetText(literal, center, right, automaticCenter, automaticRight);
        // The cast checks ensure both windows still hold element content, which is needed to
        // reparent and restore it.
        if (strip.Content is not FrameworkElement stripElement || companion.Content is not FrameworkElement companionElement)
            throw new InvalidOperationException("prediction_strip_body_missing");
        // An element can have only one logical parent, so each content is detached from its window
        // before the grid can adopt it.
        strip.Content = null;
        companion.Content = null;
        var oldStripMargin = stripElement.Margin;
        var oldCompanionMargin = companionElement.Margin;
        var oldCompanionWidth = companionElement.Width;
        var oldCompanionHeight = companionElement.Height;
        var oldCompanionHorizontal = companionElement.HorizontalAlignment;
        var oldCompanionVertical = companionElement.VerticalAlignment;
        Grid? inspectionCanvas = null;
        try
        {
            // The strip spans y 20 to 78 (58 high). The companion spans 88 to 136 (48 high),
            // leaving 20 below, which together fill the 156-high canvas.
            stripElement.Margin = new(20, 20, 20, 78);
            companionElement.Width = LogicalCompanionSize;
            companionElement.Height = LogicalCompanionSize;
            companionElement.Margin = new(0, 88, 0, 20);
            companionElement.HorizontalAlignment = HorizontalAlignment.Center;
            companionElement.VerticalAlignment = VerticalAlignment.Top;
            inspectionCanvas = new()
            {
                Width = 700,
                Height = 156,
                Background = Brush(theme.IsDark
                    ? Color.FromRgb(31, 35, 41)
                    : Color.FromRgb(234, 238, 243))
            };
            inspectionCanvas.Children.Add(stripElement);
            inspectionCanvas.Children.Add(companionElement);
            // The grid is never hosted in a window, so it must be measured and arranged by hand
            // before rendering.
            inspectionCanvas.Measure(new(inspectionCanvas.Width, inspectionCanvas.Height));
            inspectionCanvas.Arrange(new(0, 0, inspectionCanvas.Width, inspectionCanvas.Height));
            inspectionCanvas.UpdateLayout();
            // Scale 1.5 renders at 144 DPI into 1050 by 234 pixels.
            const double scale = 1.5;
            var pixelWidth = (int)Math.Ceiling(inspectionCanvas.Width * scale);
            var pixelHeight = (int)Math.Ceiling(inspectionCanvas.Height * scale);
            var bitmap = new RenderTargetBitmap(
                pixelWidth,
                pixelHeight,
                96 * scale,
                96 * scale,
                PixelFormats.Pbgra32);
            bitmap.Render(inspectionCanvas);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // Creates the parent folder only when the full path has one. File.Create replaces an
            // existing file.
            var directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            using var stream = File.Create(path);
            encoder.Save(stream);
        }
        finally
        {
            // The elements are removed from the grid first, so the windows can adopt them again
            // below.
            inspectionCanvas?.Children.Remove(companionElement);
            inspectionCanvas?.Children.Remove(stripElement);
            stripElement.Margin = oldStripMargin;
            companionElement.Margin = oldCompanionMargin;
            companionElement.Width = oldCompanionWidth;
            companionElement.Height = oldCompanionHeight;
            companionElement.HorizontalAlignment = oldCompanionHorizontal;
            companionElement.VerticalAlignment = oldCompanionVertical;
            strip.Content = stripElement;
            companion.Content = companionElement;
        }
    }

    /// <summary>
    /// Drops both ids and any Tab/Shift+Tab affordance while keeping the cell text, so a stale
    /// suggestion cannot look acceptable. Emptying lastAccessibilityAnnouncement makes the next
    /// shown suggestion announce even when its text is unchanged.
    /// </summary>
    internal void Disarm()
    {
        displayedSuggestionId = null;
        postAcceptanceHoldSuggestionId = null;
        centerText.FontWeight = FontWeights.Normal;
        rightText.FontWeight = FontWeights.Normal;
        centerShortcut.Visibility = Visibility.Collapsed;
        rightShortcut.Visibility = Visibility.Collapsed;
        AutomationProperties.SetName(centerText, centerText.Text.Length == 0
            ? "First suggestion unavailable"
            : centerText.Text + ". Suggestion is updating.");
        AutomationProperties.SetName(rightText, rightText.Text.Length == 0
            ? "Second suggestion unavailable"
            : rightText.Text + ". Suggestion is updating.");
        AutomationProperties.SetName(strip, "Suggestions updating.");
        lastAccessibilityAnnouncement = "";
        PublishPrivateDebugState("disarmed");
    }

    internal bool CompanionVisible => companionVisible;

    /// <summary>
    /// With no change, only a visible request does anything: it retries StartCompanion. A real
    /// change updates the menu label, closes the menu, shows or hides the button with its hover
    /// panel, optionally saves, then raises CompanionVisibilityChanged.
    /// </summary>
    internal void SetCompanionVisible(bool visible, bool persist = true)
    {
        if (companionVisible == visible)
        {
            if (visible) StartCompanion();
            return;
        }
        companionVisible = visible;
        SetMenuButtonText(visibilityMenuButton,
            visible ? "Hide floating button" : "Show floating button");
        menu.Hide();
        if (visible)
            StartCompanion();
        else { hoverStatus.Hide(); companion.Hide(); }
        if (persist) SavePreferences();
        CompanionVisibilityChanged?.Invoke(visible);
    }

    /// <summary>
    /// Pausing paints PAUSED. Resuming repaints the newest active status recorded while paused, but
    /// only when PAUSED is still on display.
    /// </summary>
    internal void SetPaused(bool value)
    {
        paused = value;
        SetMenuButtonText(pauseMenuButton, paused ? "Resume suggestions" : "Pause suggestions");
        if (paused)
            ApplyScreenStatus("PAUSED");
        else if (screenPhase == "PAUSED")
            ApplyScreenStatus(latestActiveScreenPhase, latestActiveWordCount,
                latestActiveAppTextLane, latestActiveScreenTextLane, latestActiveCombineLane,
                latestActiveReason);
    }

    /// <summary>
    /// Unknown phases become IDLE. A word count survives only for READY or LIMITED, clamped to
    /// 0..9999. Non-paused updates are always recorded, but while paused they stop before
    /// repainting. Example: READY with 12000 clamps to 9999 and reads "9,999+ words available from
    /// this screen".
    /// </summary>
    internal void ApplyScreenStatus(string phase, int? wordCount = null,
        string? appTextLane = null, string? screenTextLane = null,
        string? combineLane = null, string? reason = null)
    {
        var normalized = phase switch { "SETTLING" or "READING_APP" or "UNAVAILABLE" or
            "READING_SCREEN" or "COMBINING" or "READY" or "LIMITED" or "PAUSED" => phase, _ => "IDLE" };
        var clampedWordCount = normalized is "READY" or "LIMITED" && wordCount is { } count
            ? Math.Clamp(count, 0, 9999) : (int?)null;
        if (normalized != "PAUSED")
        {
            latestActiveScreenPhase = normalized;
            latestActiveWordCount = clampedWordCount;
            latestActiveAppTextLane = appTextLane;
            latestActiveScreenTextLane = screenTextLane;
            latestActiveCombineLane = combineLane;
            latestActiveReason = reason;
            if (paused) return;
        }
        screenPhase = normalized;
        usableWordCount = clampedWordCount;
        // A completed result is remembered, so later working phases can still report it through
        // StatusPresentationText.
        if (normalized is "READY" or "LIMITED")
        {
            lastCompletedScreenPhase = normalized;
            lastCompletedWordCount = clampedWordCount;
        }
        var colors = theme;
        var amber = Color.FromRgb(245, 177, 66);
        var success = Color.FromRgb(40, 190, 126);
        var failure = Color.FromRgb(238, 91, 105);
        var muted = colors.MutedText;
        // Colors per phase, in order: ring, left arc, right arc, center dot. Lane values below can
        // override the last three.
        var (ring, app, screen, combine) = normalized switch
        {
            "READY" => (success, success, colors.Accent, success),
            "LIMITED" => (amber, success, amber, colors.Accent),
            "SETTLING" or "READING_APP" or "READING_SCREEN" or "COMBINING" => (amber, colors.Accent, amber, colors.Accent),
            "UNAVAILABLE" => (failure, failure, muted, failure),
            "PAUSED" => (muted, muted, muted, muted),
            _ => (colors.Accent, colors.Accent, muted, colors.Accent)
        };
        // A known lane value replaces the phase color, while a null or unknown lane keeps it. At
        // each call site the working color is amber and the limited color is the failure red.
        var appColor = LaneColor(appTextLane, app, success, amber, failure, muted);
        var screenColor = LaneColor(screenTextLane, screen, success, amber, failure, muted);
        var combineColor = LaneColor(combineLane, combine, success, amber, failure, muted);
        statusRing.Stroke = Brush(ring);
        statusLeftSegment.Stroke = Brush(appColor);
        statusRightSegment.Stroke = Brush(screenColor);
        statusCenter.Fill = Brush(combineColor);
        var description = StatusPresentationText(normalized, usableWordCount, reason,
            lastCompletedScreenPhase, lastCompletedWordCount);
        hoverStatusText.Text = description;
        AutomationProperties.SetName(hoverStatus, description);
        AutomationProperties.SetName(companion, "Galdeto. " + description);
        AutomationProperties.SetHelpText(companion, "Click for Settings. Drag to move. Right-click for options.");
    }

    /// <summary>
    /// READY wording: 1 gives the singular, 9999 or more gives "9,999+", other counts above 1 are
    /// formatted with N0 in the current culture (1234 becomes "1,234" in en-US), and 0 or null
    /// gives "No words".
    /// </summary>
    internal static string StatusText(string phase, int? wordCount, string? reason = null) => phase switch
    {
        "SETTLING" => "Checking this screen…",
        "READING_APP" => "Finding text on this screen…",
        "READING_SCREEN" => "Reading text on this screen…",
        "COMBINING" => "Putting the text together…",
        "READY" => wordCount == 1 ? "1 word available from this screen" :
            wordCount is >= 9999 ? "9,999+ words available from this screen" :
            wordCount > 1 ? $"{wordCount:N0} words available from this screen" : "No words available from this screen",
        "LIMITED" => LimitedStatusText(wordCount, reason),
        "PAUSED" => "Suggestions are paused",
        "UNAVAILABLE" => UnavailableStatusText(reason),
        _ => "Click to open Settings."
    };

    /// <summary>
    /// During a working phase that follows a completed check, shows the earlier result plus current
    /// activity; otherwise falls back to StatusText. Example: last READY with 42, now
    /// READING_SCREEN, gives "42 words from the last check · Reading the screen…". A LIMITED result
    /// without a count reads "The last check was partial".
    /// </summary>
    internal static string StatusPresentationText(string phase, int? wordCount, string? reason,
        string? lastCompletedPhase, int? lastCompletedWordCount)
    {
        var reporting = phase is "SETTLING" or "READING_APP" or "READING_SCREEN" or "COMBINING";
        if (!reporting || lastCompletedPhase is not ("READY" or "LIMITED"))
            return StatusText(phase, wordCount, reason);
        var lastResult = lastCompletedWordCount switch
        {
            0 => "No words from the last check",
            1 => "1 word from the last check",
            >= 9999 => "9,999+ words from the last check",
            > 1 => $"{lastCompletedWordCount:N0} words from the last check",
            _ => "The last check was partial"
        };
        var activity = phase switch
        {
            "SETTLING" => "Checking for changes…",
            "READING_APP" => "Finding text…",
            "READING_SCREEN" => "Reading the screen…",
            _ => "Finishing the check…"
        };
        return lastResult + " · " + activity;
    }

    /// <summary>
    /// Without a count, the limitation alone is returned with its first letter capitalized, e.g.
    /// "Some text could not be read". With a count, the two parts join, e.g. "3 words available;
    /// some on-screen text could not be read".
    /// </summary>
    private static string LimitedStatusText(int? wordCount, string? reason)
    {
        var limitation = reason switch
        {
            "APP_TEXT_UNAVAILABLE" => "this app did not provide all of its text",
            "SCREEN_TEXT_UNAVAILABLE" => "some on-screen text could not be read",
            _ => "some text could not be read"
        };
        if (wordCount is null)
            return char.ToUpperInvariant(limitation[0]) + limitation[1..];
        var count = wordCount switch
        {
            1 => "1 word available",
            >= 9999 => "9,999+ words available",
            > 1 => $"{wordCount:N0} words available",
            _ => "No words available"
        };
        return count + "; " + limitation;
    }

    private static string UnavailableStatusText(string? reason) => reason switch
    {
        "PROCESSING_TIMED_OUT" => "Reading this screen took too long. Galdeto will try again.",
        "CAPTURE_UNAVAILABLE" => "Galdeto can’t see this screen right now",
        "PROCESSING_UNAVAILABLE" => "Galdeto can’t finish reading this screen right now",
        "APP_TEXT_UNAVAILABLE" => "Galdeto can’t get text from this app right now",
        _ => "Galdeto can’t read this screen right now"
    };

    /// <summary>
    /// READY and NOT_NEEDED both count as success. WAITING is muted rather than colored.
    /// </summary>
    private static Color LaneColor(string? lane, Color fallback, Color success, Color working,
        Color limited, Color muted) => lane switch
    {
        "READY" or "NOT_NEEDED" => success,
        "WORKING" => working,
        "WAITING" => muted,
        "LIMITED" => limited,
        _ => fallback
    };

    /// <summary>
    /// Every cell is compacted first, so each hint and automation name reflects the visible text. A
    /// hint shows only beside a non-empty candidate. The strip's name becomes the combined
    /// announcement that AnnounceSuggestions reads back.
    /// </summary>
    private void SetText(string literal, string center, string right,
        bool automaticCenter, bool automaticRight)
    {
        literalText.Text = Compact(literal);
        centerText.Text = Compact(center);
        centerText.FontWeight = automaticCenter ? FontWeights.SemiBold : FontWeights.Normal;
        rightText.Text = Compact(right);
        rightText.FontWeight = automaticRight ? FontWeights.SemiBold : FontWeights.Normal;
        centerShortcut.Visibility = centerText.Text.Length == 0 ? Visibility.Collapsed
            : Visibility.Visible;
        rightShortcut.Visibility = rightText.Text.Length == 0 ? Visibility.Collapsed
            : Visibility.Visible;
        AutomationProperties.SetName(literalText, "Current word");
        AutomationProperties.SetName(centerText, centerText.Text.Length == 0
            ? "First suggestion unavailable"
            : CandidateAnnouncement(centerText.Text, "Tab", automaticCenter));
        AutomationProperties.SetName(rightText, rightText.Text.Length == 0
            ? "Second suggestion unavailable"
            : CandidateAnnouncement(rightText.Text, "Shift+Tab", automaticRight));
        AutomationProperties.SetName(strip, SuggestionAnnouncement(
            centerText.Text, rightText.Text, automaticCenter, automaticRight));
    }

    /// <summary>
    /// Automatic candidates add that they apply when the word ends, e.g. "there. Applies
    /// automatically when the word ends. Press Tab."
    /// </summary>
    private static string CandidateAnnouncement(string text, string shortcut, bool automatic) => automatic
        ? $"{text}. Applies automatically when the word ends. Press {shortcut}."
        : $"{text}. Press {shortcut}.";

    /// <summary>
    /// With no right candidate, a single "Suggestion." announcement is built, or "Suggestions
    /// cleared." when the center cell is empty too. Otherwise both candidates are read in Tab then
    /// Shift+Tab order.
    /// </summary>
    private static string SuggestionAnnouncement(string center, string right,
        bool automaticCenter, bool automaticRight)
    {
        if (right.Length == 0)
            return center.Length == 0 ? "Suggestions cleared."
                : "Suggestion. " + CandidateAnnouncement(center, "Tab", automaticCenter);
        return "Suggestions. " + CandidateAnnouncement(center, "Tab", automaticCenter) + " "
            + CandidateAnnouncement(right, "Shift+Tab", automaticRight);
    }

    /// <summary>
    /// Reads back the name SetText stored on the strip. A cleared strip or a repeat of the last
    /// raised text is skipped, so screen readers are not flooded by identical refreshes.
    /// </summary>
    private void AnnounceSuggestions()
    {
        var announcement = AutomationProperties.GetName(strip);
        if (announcement == "Suggestions cleared." || announcement == lastAccessibilityAnnouncement) return;
        lastAccessibilityAnnouncement = announcement;
        IntellisenseHubWindowSupport.RaiseLiveRegionChanged(strip);
    }

    /// <summary>
    /// Cancels any drag and releases mouse capture, then hides the strip and resets text, names,
    /// ids, emphasis and hints. The companion button stays as it is.
    /// </summary>
    internal void ClearNow()
    {
        dragging = false;
        if (companion.IsMouseCaptured) companion.ReleaseMouseCapture();
        if (strip.IsVisible) strip.Hide();
        literalText.Text = centerText.Text = rightText.Text = "";
        AutomationProperties.SetName(literalText, "Current word");
        AutomationProperties.SetName(centerText, "First suggestion unavailable");
        AutomationProperties.SetName(rightText, "Second suggestion unavailable");
        AutomationProperties.SetName(strip, "Suggestions cleared.");
        lastAccessibilityAnnouncement = "";
        displayedSuggestionId = null;
        postAcceptanceHoldSuggestionId = null;
        centerText.FontWeight = FontWeights.Normal;
        rightText.FontWeight = FontWeights.Normal;
        centerShortcut.Visibility = Visibility.Collapsed;
        rightShortcut.Visibility = Visibility.Collapsed;
        PublishPrivateDebugState("cleared");
    }

    /// <summary>
    /// The snapshot includes the current cell text, so subscribers receive whatever the user sees.
    /// </summary>
    private void PublishPrivateDebugState(string stage)
    {
        PrivateDebugStateChanged?.Invoke(stage, new
        {
            Literal = literalText.Text,
            Center = centerText.Text,
            Right = rightText.Text,
            CenterEmphasized = centerText.FontWeight == FontWeights.SemiBold,
            RightEmphasized = rightText.FontWeight == FontWeights.SemiBold,
            CenterShortcut = centerShortcut.Visibility == Visibility.Visible,
            RightShortcut = rightShortcut.Visibility == Visibility.Visible,
            StripVisible = strip.IsVisible,
            CompanionVisible = companion.IsVisible,
            DisplayedSuggestionId = displayedSuggestionId,
            PostAcceptanceHoldSuggestionId = postAcceptanceHoldSuggestionId,
            Physical = new { Left = physicalLeft, Top = physicalTop, Width = physicalWidth, Height = physicalHeight }
        });
    }

    /// <summary>
    /// Bounds are half-open, so Right and Bottom lie outside. The companion or menu must be
    /// visible, and the test uses the last successfully committed rectangles.
    /// </summary>
    internal bool IsDragHandlePoint(NativeMethods.Point point)
    {
        return companion.IsVisible && point.X >= companionBounds.Left && point.X < companionBounds.Right &&
               point.Y >= companionBounds.Top && point.Y < companionBounds.Bottom ||
               menu.IsVisible && point.X >= menuBounds.Left && point.X < menuBounds.Right &&
               point.Y >= menuBounds.Top && point.Y < menuBounds.Bottom;
    }

    /// <summary>
    /// Centers horizontally and sits 12 pixels above the work area bottom; Max guards areas too
    /// small for the button. Example: a work area of 0,0 to 1920,1040 with a 72-pixel button gives
    /// (924, 956).
    /// </summary>
    internal static (int Left, int Top) DefaultPosition(NativeMethods.Rect work, int width, int height)
    {
        return (work.Left + Math.Max(0, (work.Right - work.Left - width) / 2),
            Math.Max(work.Top, work.Bottom - height - 12));
    }

    /// <summary>
    /// The anchor falls back from caret to field to window bounds.
    /// </summary>
    private void PlaceDefault(PreparedSuggestion suggestion, UiaSnapshot? current)
    {
        PlaceDefault(suggestion.CaretBounds ?? suggestion.FieldBounds ?? suggestion.WindowBounds, current);
    }

    /// <summary>
    /// The point picks only the monitor; the button then goes to that monitor's default spot, not
    /// beside the anchor. The fallback goes from anchor to snapshot window to mouse. Both button
    /// sides use scaleX with a 44-pixel floor, so scale 1.25 gives 60.
    /// </summary>
    private void PlaceDefault(PhysicalBounds? anchor, UiaSnapshot? current)
    {
        var mouse = System.Windows.Forms.Control.MousePosition;
        double logicalX = anchor?.X ?? current?.WindowX ?? mouse.X;
        double logicalY = anchor?.Y ?? current?.WindowY ?? mouse.Y;
        var (work, scaleX, scaleY) = NativeMethods.MonitorMetrics(logicalX, logicalY);
        physicalWidth = (int)Math.Ceiling(LogicalWidth * scaleX);
        physicalHeight = (int)Math.Ceiling(LogicalHeight * scaleY);
        companionWidth = companionHeight = Math.Max(
            44,
            (int)Math.Ceiling(LogicalCompanionSize * scaleX));
        (companionLeft, companionTop) = DefaultPosition(work, companionWidth, companionHeight);
        UpdateStripPosition(work);
    }

    /// <summary>
    /// The monitor is chosen by the button's current center; Max(1, …) keeps that defined before
    /// any size exists. Left keeps a 4-pixel margin. Top must leave room for the strip plus 18
    /// above it, so at scale 1 with the work top at 0 the lowest allowed top is 76.
    /// </summary>
    private void ClampAndPosition(int left, int top)
    {
        var (work, scaleX, scaleY) = NativeMethods.MonitorMetrics(left + Math.Max(1, companionWidth) / 2.0,
            top + Math.Max(1, companionHeight) / 2.0);
        physicalWidth = (int)Math.Ceiling(LogicalWidth * scaleX);
        physicalHeight = (int)Math.Ceiling(LogicalHeight * scaleY);
        companionWidth = companionHeight = Math.Max(
            44,
            (int)Math.Ceiling(LogicalCompanionSize * scaleX));
        companionLeft = Math.Clamp(left, work.Left + 4, Math.Max(work.Left + 4, work.Right - companionWidth - 4));
        companionTop = Math.Clamp(top, work.Top + physicalHeight + 18, Math.Max(work.Top + physicalHeight + 18, work.Bottom - companionHeight - 4));
        UpdateStripPosition(work);
    }

    /// <summary>
    /// Centers the strip over the button and keeps it inside the work area. The gap scales 10
    /// logical units by button size, so a 72-pixel button gives 15, with a floor of 6. The top
    /// clamp keeps room for both windows above the work area bottom.
    /// </summary>
    private void UpdateStripPosition(NativeMethods.Rect work)
    {
        physicalLeft = Math.Clamp(companionLeft + (companionWidth - physicalWidth) / 2,
            work.Left + 4, Math.Max(work.Left + 4, work.Right - physicalWidth - 4));
        var gap = Math.Max(6, (int)Math.Round(LogicalCompanionGap * companionWidth / LogicalCompanionSize));
        physicalTop = Math.Clamp(companionTop - physicalHeight - gap,
            work.Top + 4, Math.Max(work.Top + 4, work.Bottom - physicalHeight - companionHeight - 8));
    }

    /// <summary>
    /// A self-test hook can force failure here. Missing sizes trigger a default layout first. Only
    /// visible windows are moved, and a hidden one counts as moved. The local companionBounds is
    /// copied to the field only when both moves succeed.
    /// </summary>
    private bool PositionWindows()
    {
        if (positionAttemptAllowedForSelfTest?.Invoke() == false)
            return false;
        // A failed repositioning aborts the presentation.
        if (physicalWidth <= 0 || physicalHeight <= 0 || companionWidth <= 0 || companionHeight <= 0)
        {
            PlaceDefault((PhysicalBounds?)null, null);
        }
        var companionBounds = new NativeMethods.Rect
        {
            Left = companionLeft,
            Top = companionTop,
            Right = companionLeft + companionWidth,
            Bottom = companionTop + companionHeight
        };
        var stripMoved = !strip.IsVisible || NativeMethods.SetWindowPos(stripHwnd,
            NativeMethods.HwndTopmost, physicalLeft, physicalTop, physicalWidth,
            physicalHeight, SwpNoActivateShowWindow);
        var companionMoved = !companion.IsVisible || NativeMethods.SetWindowPos(
            companionHwnd, NativeMethods.HwndTopmost, companionLeft, companionTop,
            companionWidth, companionHeight, SwpNoActivateShowWindow);
        if (!stripMoved || !companionMoved)
            return false;
        this.companionBounds = companionBounds;
        return true;
    }

    /// <summary>
    /// Places the panel 8 pixels right of the button, or left of it when that would pass the
    /// monitor edge, then clamps it onscreen. Width has a 260-pixel floor capped by the monitor
    /// width, height a 40-pixel floor, and it is vertically centered on the button. A failed move
    /// or capture-safety call hides it and disables later hovers.
    /// </summary>
    private void ShowHoverStatus()
    {
        if (!baseCaptureSafe || !hoverStatusCaptureSafe || !companionVisible || !companion.IsVisible) return;
        var (screen, scaleX, scaleY) = NativeMethods.MonitorMetrics(companionLeft + companionWidth / 2.0,
            companionTop + companionHeight / 2.0);
        var screenWidth = Math.Max(1, screen.Right - screen.Left - 8);
        hoverStatusWidth = Math.Min(screenWidth, Math.Max(
            260, (int)Math.Ceiling(LogicalStatusWidth * scaleX)));
        hoverStatusHeight = Math.Max(40, (int)Math.Ceiling(LogicalStatusHeight * scaleY));
        var left = companionLeft + companionWidth + 8;
        if (left + hoverStatusWidth > screen.Right - 4)
            left = companionLeft - hoverStatusWidth - 8;
        left = Math.Clamp(left, screen.Left + 4,
            Math.Max(screen.Left + 4, screen.Right - hoverStatusWidth - 4));
        var top = Math.Clamp(companionTop + (companionHeight - hoverStatusHeight) / 2,
            screen.Top + 4, Math.Max(screen.Top + 4, screen.Bottom - hoverStatusHeight - 4));
        hoverStatus.Show();
        var moved = NativeMethods.SetWindowPos(hoverStatusHwnd, NativeMethods.HwndTopmost,
            left, top, hoverStatusWidth, hoverStatusHeight,
            SwpNoActivateShowWindow);
        hoverStatusCaptureSafe = moved && ApplyCaptureSafety(hoverStatusHwnd);
        if (!hoverStatusCaptureSafe) hoverStatus.Hide();
    }

    /// <summary>
    /// Only the left button starts a drag. The hover panel and menu hide so they do not trail the
    /// button, and mouse capture keeps move events coming when the pointer leaves the small window.
    /// </summary>
    private void BeginDrag(object sender, System.Windows.Input.MouseButtonEventArgs eventArgs)
    {
        if (eventArgs.ChangedButton != System.Windows.Input.MouseButton.Left) return;
        dragging = true; dragExceededThreshold = false; hoverStatus.Hide(); menu.Hide();
        dragStart = System.Windows.Forms.Control.MousePosition;
        dragStartLeft = companionLeft; dragStartTop = companionTop;
        companion.CaptureMouse(); eventArgs.Handled = true;
    }

    /// <summary>
    /// Movement below 5 pixels (squared distance 25) is ignored, so a click with jitter stays a
    /// click. Once past it, every move reclamps and repositions. If the windows cannot be moved,
    /// the previous position and userMoved flag are restored, the strip is cleared, and a displayed
    /// suggestion is reported through PresentationFailed.
    /// </summary>
    private void ContinueDrag(object sender, System.Windows.Input.MouseEventArgs eventArgs)
    {
        if (!dragging || eventArgs.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
        System.Drawing.Point mouse = System.Windows.Forms.Control.MousePosition;
        int dx = mouse.X - dragStart.X;
        int dy = mouse.Y - dragStart.Y;
        if (!dragExceededThreshold && dx * dx + dy * dy < 25) return;
        dragExceededThreshold = true;
        var previousMoved = userMoved;
        var previousLeft = companionLeft;
        var previousTop = companionTop;
        userMoved = true;
        ClampAndPosition(dragStartLeft + dx, dragStartTop + dy);
        if (!PositionWindows())
        {
            var failedSuggestion = displayedSuggestionId;
            companionLeft = previousLeft;
            companionTop = previousTop;
            userMoved = previousMoved;
            ClearNow();
            if (failedSuggestion is not null)
                PresentationFailed?.Invoke(failedSuggestion);
        }
        eventArgs.Handled = true;
    }

    /// <summary>
    /// A drag past the threshold saves the new position, and anything shorter is treated as a click
    /// that requests Settings.
    /// </summary>
    private void EndDrag(object sender, System.Windows.Input.MouseButtonEventArgs eventArgs)
    {
        if (!dragging || eventArgs.ChangedButton != System.Windows.Input.MouseButton.Left) return;
        dragging = false;
        companion.ReleaseMouseCapture();
        if (dragExceededThreshold)
            SavePreferences();
        else
            SettingsRequested?.Invoke();
        eventArgs.Handled = true;
    }

    /// <summary>
    /// A second right-click closes an open menu. Otherwise the menu opens beside the button, to the
    /// right or to the left when the right edge is too close, with its bottom aligned to the
    /// button's bottom and clamped to the work area. menuBounds updates only after the move and
    /// capture safety succeed; otherwise the menu hides again.
    /// </summary>
    private void OnCompanionRightClick(object sender, System.Windows.Input.MouseButtonEventArgs eventArgs)
    {
        if (!baseCaptureSafe) return;
        hoverStatus.Hide();
        if (menu.IsVisible)
        {
            menu.Hide();
            eventArgs.Handled = true;
            return;
        }
        var (work, scaleX, scaleY) = NativeMethods.MonitorMetrics(companionLeft + companionWidth / 2.0,
            companionTop + companionHeight / 2.0);
        var width = Math.Max(216, (int)Math.Ceiling(menu.Width * scaleX));
        var height = Math.Max(218, (int)Math.Ceiling(menu.Height * scaleY));
        var left = companionLeft + companionWidth + 8;
        if (left + width > work.Right - 4) left = companionLeft - width - 8;
        left = Math.Clamp(left, work.Left + 4, Math.Max(work.Left + 4, work.Right - width - 4));
        var top = Math.Clamp(companionTop + companionHeight - height, work.Top + 4,
            Math.Max(work.Top + 4, work.Bottom - height - 4));
        menu.Show();
        if (!NativeMethods.SetWindowPos(menuHwnd, NativeMethods.HwndTopmost, left, top, width, height,
            SwpNoActivateShowWindow) || !ApplyCaptureSafety(menuHwnd))
            menu.Hide();
        else
            menuBounds = new() { Left = left, Top = top, Right = left + width, Bottom = top + height };
        eventArgs.Handled = true;
    }

    /// <summary>
    /// The automation name drops the ellipsis, so "Settings…" is read as "Settings". Hiding the
    /// menu before the action means an action that reopens windows starts from a closed menu.
    /// </summary>
    private Button MenuButton(string text, Action action)
    {
        var button = new Button
        {
            Content = text,
            Height = 40,
            Padding = new(12, 0, 12, 0),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            BorderThickness = new(0),
            Foreground = Brush(theme.Text),
            FontFamily = new("Segoe UI Variable Text, Segoe UI"),
            FontSize = 13,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        AutomationProperties.SetName(button, text.Replace("…", "", StringComparison.Ordinal));
        button.Click += (_, _) =>
            {
                menu.Hide();
                action();
            };
        return button;
    }

    /// <summary>
    /// Keeps the visible label and automation name consistent, as MenuActionsMatchForSelfTest
    /// checks.
    /// </summary>
    private static void SetMenuButtonText(Button button, string text)
    {
        button.Content = text;
        AutomationProperties.SetName(button, text.Replace("…", "", StringComparison.Ordinal));
    }

    internal bool MenuActionsMatchForSelfTest(string pauseAction, string visibilityAction) =>
        Equals(pauseMenuButton.Content, pauseAction) &&
        AutomationProperties.GetName(pauseMenuButton) == pauseAction &&
        Equals(visibilityMenuButton.Content, visibilityAction) &&
        AutomationProperties.GetName(visibilityMenuButton) == visibilityAction;

    /// <summary>
    /// Also requires that no tooltip is set, since the status is shown only through the owned hover
    /// window.
    /// </summary>
    internal bool StatusVisualForSelfTest(string description, Color appText,
        Color screenText, Color combine) =>
        companion.ToolTip is null && hoverStatusText.Text == description &&
        AutomationProperties.GetName(companion) == "Galdeto. " + description &&
        statusLeftSegment.Stroke is SolidColorBrush appBrush && appBrush.Color == appText &&
        statusRightSegment.Stroke is SolidColorBrush screenBrush && screenBrush.Color == screenText &&
        statusCenter.Fill is SolidColorBrush combineBrush && combineBrush.Color == combine;

    internal bool OwnedStatusSurfaceForSelfTest =>
        companion.ToolTip is null && hoverStatusCaptureSafe && hoverStatusHwnd != IntPtr.Zero &&
        NativeMethods.GetWindowDisplayAffinity(hoverStatusHwnd, out var affinity) &&
        affinity == WdaExcludeFromCapture &&
        NativeMethods.GetProp(hoverStatusHwnd, CaptureExclusionProperty) == new IntPtr(1);

    /// <summary>
    /// Shows the hover panel, verifies it, and always hides it again.
    /// </summary>
    internal bool ShowOwnedStatusSurfaceForSelfTest()
    {
        ShowHoverStatus();
        var verified = hoverStatus.IsVisible && OwnedStatusSurfaceForSelfTest;
        hoverStatus.Hide();
        return verified;
    }

    internal bool SuggestionAccessibilityForSelfTest(string center, string right,
        bool automaticCenter = true, bool automaticRight = false) =>
        AutomationProperties.GetLiveSetting(strip) == AutomationLiveSetting.Polite &&
        AutomationProperties.GetName(literalText) == "Current word" &&
        AutomationProperties.GetName(centerText) == (center.Length == 0
            ? "First suggestion unavailable"
            : CandidateAnnouncement(Compact(center), "Tab", automaticCenter)) &&
        AutomationProperties.GetName(rightText) == (right.Length == 0
            ? "Second suggestion unavailable"
            : CandidateAnnouncement(Compact(right), "Shift+Tab", automaticRight)) &&
        AutomationProperties.GetName(strip) == SuggestionAnnouncement(
            Compact(center), Compact(right), automaticCenter, automaticRight) &&
        lastAccessibilityAnnouncement == SuggestionAnnouncement(
            Compact(center), Compact(right), automaticCenter, automaticRight);

    internal bool SuggestionEmphasisForSelfTest(bool automaticCenter, bool automaticRight) =>
        centerText.FontWeight == (automaticCenter ? FontWeights.SemiBold : FontWeights.Normal) &&
        rightText.FontWeight == (automaticRight ? FontWeights.SemiBold : FontWeights.Normal);

    internal bool DisarmedAccessibilityForSelfTest() =>
        AutomationProperties.GetName(strip) == "Suggestions updating." &&
        !AutomationProperties.GetName(centerText).Contains("Press ", StringComparison.OrdinalIgnoreCase) &&
        !AutomationProperties.GetName(rightText).Contains("Press ", StringComparison.OrdinalIgnoreCase) &&
        lastAccessibilityAnnouncement.Length == 0;

    /// <summary>
    /// A position is stored only after a user move. Otherwise both coordinates stay null, so the
    /// next start uses default placement again.
    /// </summary>
    private void SavePreferences()
    {
        preferenceStore.Save(new(companionVisible,
            userMoved ? companionLeft : null, userMoved ? companionTop : null));
    }

    /// <summary>
    /// Windows start at -32000, off-screen, and take their real place only from SetWindowPos. They
    /// are never activated or shown in the taskbar, and clickThrough turns off WPF hit testing.
    /// </summary>
    private Window BaseWindow(bool clickThrough, double width, double height)
    {
        return new Window
        {
            Width = width,
            Height = height,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -32000,
            Top = -32000,
            Focusable = false,
            IsHitTestVisible = !clickThrough
        };
    }

    /// <summary>
    /// Row 0 takes the remaining height for the text, and the optional hint sits in an auto-height
    /// row below it.
    /// </summary>
    private Border Cell(TextBlock text, TextBlock? shortcut, int column)
    {
        var content = new Grid();
        content.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        content.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Grid.SetRow(text, 0);
        content.Children.Add(text);
        if (shortcut is not null)
        {
            Grid.SetRow(shortcut, 1);
            content.Children.Add(shortcut);
        }
        var border = new Border
        {
            Padding = new(CellFontSize, 7, CellFontSize, 5),
            Child = content
        };
        Grid.SetColumn(border, column);
        return border;
    }

    private Border Divider(int column)
    {
        var border = new Border
        {
            Width = 1,
            Background = Brush(theme.Border),
            Margin = new(-0.5, 10, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Grid.SetColumn(border, column);
        return border;
    }

    private static TextBlock CellText(Color color) => new()
    {
        FontFamily = new("Segoe UI Variable Text, Segoe UI"),
        FontSize = CellFontSize,
        FontWeight = FontWeights.Normal,
        Foreground = Brush(color),
        TextAlignment = TextAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Stretch
    };

    private TextBlock ShortcutText(string text) => new()
    {
        Text = text,
        FontFamily = new("Segoe UI Variable Text, Segoe UI"),
        FontSize = 9,
        Foreground = Brush(theme.MutedText),
        HorizontalAlignment = HorizontalAlignment.Center
    };

    /// <summary>
    /// Strings of 36 or fewer text elements are returned as is. Longer ones keep the first 18 and
    /// last 18 text elements around an ellipsis, never splitting a combining sequence. Example: 40
    /// elements keep elements 0..17, then "…", then 22..39.
    /// </summary>
    internal static string Compact(string value)
    {
        // Preserve Unicode combining sequences/grapheme clusters.
        int[] boundaries = StringInfo.ParseCombiningCharacters(value);
        const int visibleGraphemes = 36;
        if (boundaries.Length <= visibleGraphemes) return value;

        int headLength = boundaries[18];
        int tailStart = boundaries[boundaries.Length - (visibleGraphemes - 18)];
        return value[..headLength] + "…" + value[tailStart..];
    }

    /// <summary>
    /// Each Configure method falls back to the current handle when the field is still zero.
    /// ConfigureWindow ignores a handle that does not exist yet.
    /// </summary>
    private void ConfigureStrip()
    {
        if (stripHwnd == IntPtr.Zero) stripHwnd = new WindowInteropHelper(strip).Handle;
        ConfigureWindow(stripHwnd, true);
    }

    private void ConfigureCompanion()
    {
        if (companionHwnd == IntPtr.Zero) companionHwnd = new WindowInteropHelper(companion).Handle;
        ConfigureWindow(companionHwnd, false);
    }

    private void ConfigureHoverStatus()
    {
        if (hoverStatusHwnd == IntPtr.Zero) hoverStatusHwnd = new WindowInteropHelper(hoverStatus).Handle;
        ConfigureWindow(hoverStatusHwnd, true);
    }

    private void ConfigureMenu()
    {
        if (menuHwnd == IntPtr.Zero) menuHwnd = new WindowInteropHelper(menu).Handle;
        ConfigureWindow(menuHwnd, false);
    }

    /// <summary>
    /// Read-modify-write of the extended style: tool-window and no-activate bits are always added,
    /// and the transparent bit is added for click-through windows and removed for interactive ones.
    /// The dark title-bar setting follows the theme.
    /// </summary>
    private void ConfigureWindow(IntPtr hwnd, bool transparent)
    {
        if (hwnd == IntPtr.Zero) return;
        var style = NativeMethods.GetWindowLongPtr(hwnd, GwlExStyle).ToInt64();
        style |= WsExToolWindowNoActivate;
        if (transparent) style |= WsExTransparent;
        else style &= ~WsExTransparent;
        NativeMethods.SetWindowLongPtr(hwnd, GwlExStyle, new IntPtr(style));
        NativeMethods.ApplyImmersiveDarkMode(hwnd, theme.IsDark);
    }

    private static bool ApplyCaptureSafety(IntPtr hwnd) => NativeMethods.ApplyPresentationCaptureSafety(hwnd);

    /// <summary>
    /// Frozen brushes are immutable, which lets WPF skip change tracking for them.
    /// </summary>
    private static SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Clears first so drag capture and state are released, then closes every window.
    /// </summary>
    public void Dispose()
    {
        ClearNow();
        menu.Close();
        hoverStatus.Close();
        companion.Close();
        strip.Close();
    }
}
