/*
 * Builds a borderless, topmost, non-activating, transparent window that hosts suggestion cards,
 * and holds the state that the rest of the class shares. The constructor derives every brush from
 * one theme. It puts the main popup (rows plus a footer) into a horizontal row of cards, and
 * separately prepares the recall-source card, the successor-lane viewport and the interactive text
 * reader without adding them to that row. SetMemoryStyle switches the popup between the plain and
 * memory looks and then calls RebuildCatalogBody to reorder the popup body.
 * InitializeCaptureSafety forces a native handle so native configuration can run before the window
 * is first shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Media;

namespace Galdeto.IntelliSense.Host;

internal sealed partial class SuggestionOverlay : Window
{
    /// <summary>
    /// Snapshot that LastPresentationTimingForDiagnostic returns as it stands.
    /// </summary>
    private SuggestionOverlay.PresentationTiming lastPresentationTiming;
    private double presentationLayoutMs, presentationCaptureMs, presentationCompositorMs;
    /// <summary>
    /// Sizes are WPF device-independent units. SetMemoryStyle swaps MinimumPopupWidth and
    /// MaximumPopupWidth for the memory bounds when memory style is on.
    /// </summary>
    internal const double MinimumPopupWidth = 260, TypingPopupWidth = 300, TypingRowHeight = 32, MaximumPopupWidth = 430, MemoryPopupMaximumWidth = 560, RowFontSize = 14.5;
    private const double SuccessorLaneFontSize = 13.5;
    internal const double MinimumRowHeight = 30, PopupCornerRadius = 12, SelectionRailWidth = 2.5;
    /// <summary>
    /// MaximumVisibleCandidateElements works out to 6 * 6 = 36.
    /// </summary>
    internal const int PreviewRowCount = 3, BrowsingRowCount = 6, MaximumCatalogCandidates = 128, MaximumVisibleCandidateElements = BrowsingRowCount * 6;
    internal const double SuccessorLanePreferredWidth = 720,
        SuccessorLaneMaximumWidth = 1200,
        SuccessorLaneWorkAreaFraction = 0.82;
    internal const int SuccessorLaneCompactLines = 4,
        SuccessorLaneMaximumLines = 10;
    /// <summary>
    /// With a 20-unit line height, the 4 compact lines span 80 units and the 10 maximum lines span
    /// 200 units.
    /// </summary>
    internal const double SuccessorLaneLineHeight = 20,
        SuccessorLaneWorkAreaHeightFraction = 0.46;
    /// <summary>
    /// Caps on how much successor-lane history is kept: 2 scroll-history lines, 48 segments and
    /// 8192 UTF-16 code units.
    /// </summary>
    internal const int SuccessorLaneScrollHistoryLines = 2, SuccessorLaneMaximumRetainedSegments = 48, SuccessorLaneMaximumRetainedHistoryUtf16 = 8192;
    internal const double RecallSourceCardGap = 8,
        RecallSourceMinimumWidth = 280,
        RecallSourceMaximumWidth = 920;
    internal const double RecallSourceBodyFontSize = 13.5,
        RecallSourceBodyLineHeight = 20,
        RecallSourceMaximumIndent = 112;
    /// <summary>
    /// body is the popup's child and holds rows plus the footer; RebuildCatalogBody clears and
    /// refills it whenever the order has to change.
    /// </summary>
    private readonly StackPanel rows = new(), body = new(); private readonly TextBlock typingWriting = new(), typingMemory = new(),
        writingKey = new(), memoryKey = new(), countText, navigationText;
    private bool typingRowsAbove, typingAssistActive;
    private readonly Border footer;
    private readonly MotionCard popup;
    private readonly StackPanel overlayCards;
    private readonly StackPanel recallSourceBody;
    private readonly MotionCard recallSourcePopup;
    private readonly Border successorLaneHost;
    private readonly ScrollViewer successorLaneViewport;
    private readonly TextBlock successorLaneText;
    private readonly Canvas recallSourceCanvas;
    private readonly StackPanel recallSourceHeader;
    private readonly SourceCaption recallSourceTitle;
    private readonly TextBlock recallSourceMeta;
    private readonly Border recallSourceFooter;
    private readonly TextBlock recallSourceInstructions;
    private string readerHintsKey;
    private bool readerLayoutQueued;
    private readonly RecallTextReader recallTextReader;
    private readonly Border recallReaderSurface;
    private readonly AdornerDecorator recallReaderHost;
    private RecallSelectionSession interactiveRecallSession;
    private bool nativeReaderHookInstalled;
    private readonly IntellisenseVisualTheme theme;
    private IntellisenseVisualTheme readerTheme;
    private readonly OverlayMotion motion;
    /// <summary>
    /// The timer built from this interval calls ClearNow on each tick; the Closed handler stops it.
    /// </summary>
    internal const int FocusCloseGraceMilliseconds = 2_000;
    private readonly System.Windows.Threading.DispatcherTimer focusCloseTimer;
    private bool sourceClosing;
    /// <summary>
    /// Null when no request and suggestion pair owns the current motion.
    /// </summary>
    private (string RequestId, string SuggestionId)? motionOwner;
    /// <summary>
    /// Incremented in the Closed handler, so any value captured before the window closed no longer
    /// matches.
    /// </summary>
    private int sourceTransitionGeneration;
    /// <summary>
    /// Built once in the constructor from the theme, so theme-dependent colours are not recomputed
    /// on each paint.
    /// </summary>
    private readonly SolidColorBrush successorLaneAcceptedBrush, successorLanePendingBrush,
        successorLaneMarkerBrush, recallSourceSelectedBackgroundBrush,
        recallSourceEndpointBackgroundBrush, recallSourceSelectedForegroundBrush,
        recallSourceUnselectedBrush;
    private readonly System.Collections.Generic.List<System.Windows.Documents.Run> successorLaneRuns = [];
    private readonly System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<System.Windows.Documents.Inline>>
        successorLaneSegmentInlines = [];
    private readonly System.Collections.Generic.List<SuccessorLaneDisplayBreak>
        successorLaneDisplayBreaks = [];
    private readonly System.Collections.Generic.List<string> successorLaneSuggestionIds = [];
    private readonly System.Collections.Generic.List<double> successorLaneScrollStops = [];
    private readonly System.Collections.Generic.List<bool> recallSourceReconstructedSeparators = [];
    private readonly System.Collections.Generic.List<bool> recallSourceSeparatorOwnedWhenSelected = [];
    private readonly System.Collections.Generic.List<double> recallSourceSegmentTops = [];
    private readonly System.Collections.Generic.List<Rect> recallSourceSpatialBlocks = [];
    private readonly System.Collections.Generic.List<double> recallSourceBodyFontSizes = [];
    /// <summary>
    /// hwnd stays IntPtr.Zero until InitializeCaptureSafety creates the handle;
    /// InitializeCaptureSafety reports captureSafe to its caller.
    /// </summary>
    private IntPtr hwnd; private bool captureSafe; private int lastRenderedRowCount, lastSelectedIndex, lastViewportStart, lastTotalCount;
    private bool lastPlacementAbove; private Placement lastPlacement;
    private bool nonActionableShell;
    /// <summary>
    /// Starts as an empty string rather than null, so string comparisons need no null check.
    /// </summary>
    private string displayedSuggestionId = "";
    private int fullPlacementCount, fastRepositionCount;
    private bool successorLaneActive, successorLaneSelectionOnly;
    private bool recallSourceActive;
    private bool recallSourceLeadingTruncated;
    private int successorLaneMinimumAcceptedCount;
    private string successorLaneId = "";
    private string successorLaneMarker = "";
    private int successorLanePaintedAcceptedCount, successorLaneDesiredAcceptedCount;
    private int successorLanePageStart, successorLanePageSegmentCount;
    private bool successorLaneBoundaryExpansionUsed;
    private Run successorLaneMarkerRun;
    private TextBlock successorLaneMarkerHost;
    private bool recallSourceLayoutActive;
    private bool recallSourceOnLeft;
    private long successorLaneRenderQueuedGeneration, successorLaneGeneration;
    private int successorLaneLayoutCount, successorLanePlacementCount, successorLaneProgressPaintCount;
    private readonly MemoryDropdownVisuals memoryVisuals;
    private readonly FrameworkElement memoryHeader;
    private bool memoryStyle;
    private FieldRecallPresentation fieldRecallPresentation, renderedFieldRecall;
    private bool fieldRecallVisible;
    private FrameworkElement defaultMemoryHeader;
    private readonly StackPanel interactionPanel = new();
    private readonly System.Collections.Generic.List<Button> menuButtons = [];
    private readonly System.Collections.Generic.List<Action> menuCommands = [];
    private PreparedSuggestion interactionSuggestion;
    private string pressedRow = "";
    private int menuIndex;
    private string pixelPlacementOwner = "", pixelPlacementRequestId = "";
    private bool? pixelPreferredAbove;
    private PhysicalBounds pixelWindow, pixelAnchor, pixelField;
    private long pixelForeground, pixelFocus;
    private int pixelInspectWidth, pixelInspectHeight;
    private bool sourceReaderExpanded;
    private Button sourceReaderSizeButton;

    internal SuggestionOverlay.PresentationTiming LastPresentationTimingForDiagnostic() => lastPresentationTiming;

    /// <summary>
    /// True only while the typing assist is active, the window is not in memory-shell mode, and the
    /// window is visible.
    /// </summary>
    internal bool IsTypingAssistVisible => typingAssistActive && !IsMemoryShell && IsVisible;
    internal bool IsMemoryShell { get; private set; }

    internal event Action<int> RecallSourceNavigationRequested;
    internal event Action RecallSourceDismissRequested;
    internal event Action<int, int> RecallTextSelectionChanged;

    /// <summary>
    /// Both an interactive recall session and an active selection in the reader are required.
    /// </summary>
    internal bool RecallTextSelectionActive => interactiveRecallSession is not null && recallTextReader.TextSelectionActive;

    /// <summary>
    /// Returns null unless an interactive recall session exists.
    /// </summary>
    internal RecallTextReader InteractiveReaderForSelfTest => interactiveRecallSession is not null ? recallTextReader : null;

    /// <summary>
    /// Uses the measured size of the root content element; it falls back to the window's own actual
    /// size only when Content is not a FrameworkElement.
    /// </summary>
    private Size ContentSize => Content is FrameworkElement content
        ? new Size(content.ActualWidth, content.ActualHeight)
        : new Size(ActualWidth, ActualHeight);

    internal bool LastPlacementAbove => lastPlacementAbove;

    internal event Action<string, object> PrivateDebugStateChanged;

    private void SetMemoryStyle(bool enabled)
    {
        // Returns early when the style is unchanged, which skips the body rebuild and the visual
        // invalidation. Because memoryStyle starts false, calling this with false before any
        // change does nothing, so the constructor sets the plain values directly.
        if (memoryStyle == enabled) return;
        memoryStyle = enabled;
        popup.MinWidth = enabled ? MemoryDropdownVisuals.MinimumWidth : MinimumPopupWidth;
        popup.MaxWidth = enabled ? MemoryPopupMaximumWidth : MaximumPopupWidth;
        popup.Background = enabled ? memoryVisuals.Background : Brush(theme.Surface);
        popup.BorderBrush = enabled ? memoryVisuals.Border : Brush(theme.Border);
        popup.Padding = enabled ? new Thickness(7) : new Thickness(3);
        popup.CornerRadius = new CornerRadius(PopupCornerRadius);
        // The memory ears are hidden under the high-contrast theme. The 17-unit top margin on the
        // next line is applied only when the ears are shown.
        popup.ShowMemoryEars = enabled && theme.Name != "HIGH_CONTRAST";
        popup.Margin = new Thickness(0, popup.ShowMemoryEars ? 17 : 0, 0, 0);
        navigationText.Foreground = countText.Foreground = enabled ? memoryVisuals.MutedText : Brush(theme.MutedText);
        footer.BorderBrush = enabled ? memoryVisuals.Border : Brush(theme.Border);
        footer.Padding = enabled ? new Thickness(10, 7, 10, 3) : new Thickness(9, 3, 7, 3);
        // The footer and header order depends on the style, so the body is rebuilt using the last
        // placement direction.
        RebuildCatalogBody(lastPlacementAbove);
        // Hit testing is reapplied from whether an interactive recall session currently exists.
        SetReaderHitTesting(interactiveRecallSession is not null);
        popup.InvalidateVisual();
    }

    private void RebuildCatalogBody(bool above)
    {
        // Example: plain and above gives footer, rows; plain and below gives rows, footer; memory
        // style gives header, rows, footer, interaction panel whatever the direction. A visible
        // field recall shows the rows alone.
        body.Children.Clear();
        if (fieldRecallVisible) { body.Children.Add(rows); return; }
        if (memoryStyle) body.Children.Add(memoryHeader);
        if (above && !memoryStyle) body.Children.Add(footer);
        body.Children.Add(rows);
        if (!above || memoryStyle) body.Children.Add(footer);
        if (memoryStyle) body.Children.Add(interactionPanel);
    }

    internal SuggestionOverlay(string requestedTheme = "SYSTEM",
        bool? animationsEnabled = null)
    {
        // The timer is bound to this window's dispatcher, so each Tick, and therefore ClearNow,
        // runs on the UI thread.
        focusCloseTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Normal, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(FocusCloseGraceMilliseconds)
        };
        focusCloseTimer.Tick += (_, _) => ClearNow();
        theme = IntellisenseVisualTheme.ForSuggestions(requestedTheme);
        memoryVisuals = new(theme);
        memoryHeader = BuildInteractiveMemoryHeader();
        readerTheme = theme;
        // The handle is passed as a lambda because hwnd is assigned later, in
        // InitializeCaptureSafety. Motion is enabled only outside high contrast; an explicit
        // animationsEnabled argument overrides the system setting.
        motion = new(Dispatcher, () => hwnd, ClearNow,
            theme.Name != "HIGH_CONTRAST"
                && (animationsEnabled ?? OverlayMotion.SystemAllowsAnimation));
        // On close, the timer and motion are shut down and the transition generation is advanced.
        Closed += (_, _) =>
        {
            focusCloseTimer.Stop();
            motion.Dispose();
            sourceTransitionGeneration++;
        };
        successorLaneAcceptedBrush = Brush(theme.Text);
        successorLanePendingBrush = Brush(theme.MutedText);
        successorLaneMarkerBrush = Brush(theme.Accent);
        // Selection tint is the accent colour at alpha 74 on dark themes or 60 on light themes.
        // Under high contrast the system highlight colour is used instead.
        recallSourceSelectedBackgroundBrush = Brush(theme.Name == "HIGH_CONTRAST"
            ? SystemColors.HighlightColor
            : Color.FromArgb(theme.IsDark ? (byte)74 : (byte)60, theme.Accent.R,
                theme.Accent.G, theme.Accent.B));
        // Endpoints use a stronger alpha of the same accent (96 dark, 82 light), so they show
        // darker than the rest of the selection.
        recallSourceEndpointBackgroundBrush = Brush(theme.Name == "HIGH_CONTRAST"
            ? SystemColors.HighlightColor
            : Color.FromArgb(theme.IsDark ? (byte)96 : (byte)82, theme.Accent.R,
                theme.Accent.G, theme.Accent.B));
        recallSourceSelectedForegroundBrush = Brush(theme.Name == "HIGH_CONTRAST"
            ? SystemColors.HighlightTextColor : theme.Text);
        // Unselected text is muted text at alpha 172 on dark themes and 132 on light themes, and
        // fully opaque under high contrast.
        recallSourceUnselectedBrush = Brush(Color.FromArgb(
            theme.Name == "HIGH_CONTRAST" ? (byte)255 : theme.IsDark ? (byte)172 : (byte)132,
            theme.MutedText.R, theme.MutedText.G, theme.MutedText.B));
        // WPF requires WindowStyle.None when AllowsTransparency is true. Together with
        // ShowActivated false and Focusable false, the window never takes focus from the
        // application being typed in.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The window is parked far off-screen until a placement moves it.
        Left = -32000;
        Top = -32000;
        // The shell ignores the mouse; individual parts such as the reader have their hit testing
        // set separately.
        IsHitTestVisible = false;
        Focusable = false;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        // Display formatting with fixed hinting snaps glyphs to pixels, which keeps the small 10.5
        // to 14.5 sizes sharp.
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        TextOptions.SetTextHintingMode(this, TextHintingMode.Fixed);
        countText = new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"), FontSize = 10.5,
            Foreground = Brush(theme.MutedText),
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right
        };
        // The star column lets the navigation hint take the leftover width, and the auto column
        // keeps the count right-aligned at its natural width.
        var footerGrid = new Grid();
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        navigationText = new TextBlock
        {
            Text = "↑  ↓  browse",
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"), FontSize = 10.5,
            Foreground = Brush(theme.MutedText), VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(navigationText, 0); Grid.SetColumn(countText, 1);
        footerGrid.Children.Add(navigationText); footerGrid.Children.Add(countText);
        footer = new Border
        {
            BorderBrush = Brush(theme.Border),
            BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(9, 3, 7, 3), Margin = new Thickness(0, 1, 0, 0),
            Child = footerGrid
        };
        // The text wraps with no trimming and unlimited height, so its full length is laid out;
        // how much shows is decided by the viewport that scrolls it.
        successorLaneText = new TextBlock
        {
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontSize = SuccessorLaneFontSize,
            FontWeight = FontWeights.Normal,
            Foreground = successorLanePendingBrush,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.None,
            LineHeight = SuccessorLaneLineHeight,
            MaxHeight = double.PositiveInfinity,
            VerticalAlignment = VerticalAlignment.Top
        };
        // ClipToBounds keeps anything drawn past the canvas edges from painting outside the recall
        // card.
        var recallCanvas = new Canvas
        {
            ClipToBounds = true,
            Background = Brushes.Transparent,
            IsHitTestVisible = false
        };
        recallSourceCanvas = recallCanvas;
        // CanContentScroll false scrolls by pixels, not by items. The hidden vertical bar still
        // allows scrolling from code, and the disabled horizontal bar makes the text wrap to the
        // viewport width.
        successorLaneViewport = new ScrollViewer
        {
            Content = successorLaneText,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            CanContentScroll = false,
            Focusable = false,
            IsHitTestVisible = false
        };
        successorLaneHost = new Border
        {
            MinHeight = MinimumRowHeight,
            Padding = new Thickness(9, 6, 9, 6),
            Child = successorLaneViewport
        };
        recallSourceTitle = new(theme, 13, 11);
        recallSourceMeta = new()
        {
            FontFamily = new("Segoe UI Variable Text, Segoe UI"),
            FontSize = 11,
            Foreground = Brush(theme.MutedText),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new(0, 2, 0, 0)
        };
        recallSourceHeader = new()
        {
            Margin = new(10, 5, 6, 6)
        };
        recallSourceHeader.Children.Add(recallSourceTitle);
        recallSourceHeader.Children.Add(recallSourceMeta);
        recallSourceInstructions = new()
        {
            Text = "Tab selects more    Enter pastes",
            FontFamily = new("Segoe UI Variable Text, Segoe UI"),
            FontSize = 11.5,
            Foreground = Brush(theme.MutedText),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        recallSourceFooter = new()
        {
            BorderThickness = new(0),
            Padding = new(10, 8, 6, 5),
            Child = recallSourceInstructions
        };
        recallSourceBody = new();
        // The recall-source card is bounded between 280 and 920 units wide and copies the motion
        // setting chosen for this window.
        recallSourcePopup = new()
        {
            VerticalAlignment = VerticalAlignment.Top,
            MinWidth = RecallSourceMinimumWidth,
            MaxWidth = RecallSourceMaximumWidth,
            Background = Brush(theme.Surface),
            BorderBrush = Brush(theme.Border),
            BorderThickness = new(1),
            CornerRadius = new(PopupCornerRadius),
            Padding = new(3),
            Child = recallSourceBody,
            Effect = CardShadow(),
            MotionEnabled = motion.Enabled
        };
        // A polite live region lets screen readers announce changes without interrupting current
        // speech.
        AutomationProperties.SetLiveSetting(recallSourcePopup, AutomationLiveSetting.Polite);
        body.Children.Add(rows);
        body.Children.Add(footer);
        popup = new()
        {
            VerticalAlignment = VerticalAlignment.Top,
            MinWidth = MinimumPopupWidth, MaxWidth = MaximumPopupWidth, Background = Brush(theme.Surface),
            BorderBrush = Brush(theme.Border),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(PopupCornerRadius), Padding = new Thickness(3),
            Child = body,
            Effect = CardShadow(),
            MotionEnabled = motion.Enabled
        };
        AutomationProperties.SetLiveSetting(popup, AutomationLiveSetting.Polite);
        AutomationProperties.SetName(popup, "IntelliSense suggestions");
        // Only the main popup is placed in the horizontal card row here.
        overlayCards = new()
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Top
        };
        overlayCards.Children.Add(popup);
        Content = new Border
        {
            Padding = new Thickness(6, 4, 6, 8),
            Child = overlayCards,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        // SourceInitialized fires once the native handle exists, which is the earliest point
        // ConfigureNativeWindow can act on it.
        SourceInitialized += (_, _) => ConfigureNativeWindow();
        recallTextReader = new(theme);
        // The AdornerDecorator gives the reader an adorner layer of its own, and the bordered
        // surface wraps that host.
        recallReaderHost = new() { Child = recallTextReader };
        recallReaderSurface = new Border { Child = recallReaderHost, BorderThickness = new(1), Margin = new(6, 0, 6, 0) };
        // Selection changes are ignored unless an interactive session exists; otherwise the hints
        // switch to the selection commands and the range is forwarded.
        recallTextReader.ExactSelectionChanged += (start, end) =>
        {
            if (interactiveRecallSession is null) return;
            SetReaderHints(null, ("Tab", "Insert selection"), ("Ctrl+C", "Copy"), ("Esc", "Cancel selection"));
            RecallTextSelectionChanged?.Invoke(start, end);
        };
    }

    internal bool InitializeCaptureSafety()
    {
        // EnsureHandle creates the native window without showing it, and the handle is cached so
        // later calls reuse it.
        if (hwnd == IntPtr.Zero) hwnd = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        // ConfigureNativeWindow is called directly so it runs on every call, including when the
        // handle already existed before this method.
        ConfigureNativeWindow();
        return captureSafe;
    }
}
