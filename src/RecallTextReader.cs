/*
 * A read-only scroll viewer that shows source text as wrapped, read-only TextBox blocks on a
 * canvas. The layout is either one block or blocks placed from a usable spatial layout. The
 * selection is kept as anchor and active display offsets, and RecallTextProjection maps them to
 * source offsets. Mouse input and HandleSelectionKey move those offsets, and PublishSelection
 * clamps them, repaints and raises ExactSelectionChanged. Painting runs in two steps:
 * PaintSelection sets per-block ranges, then a queued Render-priority pass clips each block's
 * overlay TextBox to the visible selected lines, and an adorner draws borders and accepted-range
 * underlines.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Galdeto.IntelliSense.Host;

// This read-only surface reuses TextBox character geometry for a quiet,
// non-owning current-selection highlight.
internal sealed class RecallTextReader : ScrollViewer
{
    /// <summary>
    /// Holds each block's visible TextBox and its selection overlay, positioned with
    /// Canvas.Left/Top. The canvas width and height are set by BuildBlocks.
    /// </summary>
    private readonly Canvas canvas = new() { ClipToBounds = false };
    /// <summary>
    /// Blocks in the order they were added, which is reading order. Each block covers a source
    /// range of the whole text, and neighbouring ranges may share an end offset.
    /// </summary>
    private readonly List<ReaderBlock> blocks = [];
    /// <summary>
    /// Fallback brushes are used when the layout gives no usable color or in high contrast.
    /// SetFallbackTheme replaces them, but existing blocks only pick up the change at the next
    /// BuildBlocks.
    /// </summary>
    private Brush fallbackBackground;
    private Brush fallbackForeground;
    /// <summary>
    /// Fixed at construction from the theme name. When true, layout colors are ignored everywhere.
    /// </summary>
    private readonly bool highContrast;
    /// <summary>
    /// Maps between source offsets in the exact text and display offsets in Text. It starts over an
    /// empty string so offset calls made before SetSource still work.
    /// </summary>
    private RecallTextProjection projection = RecallTextProjection.Create("");
    /// <summary>
    /// Divides layout-space distances when converting them to reader pixels, and scales the 16-unit
    /// merge gap in ReadingBlocks. Kept positive and finite by SetSource.
    /// </summary>
    private double sourceDisplayScale = 1;
    /// <summary>
    /// Bumped by every reveal request, every publish and every resize. A queued reveal only runs if
    /// the value is still the one it captured.
    /// </summary>
    private int revealGeneration;
    /// <summary>
    /// When true, the next reveal places the selection start about 28% down the viewport instead of
    /// scrolling the minimum amount.
    /// </summary>
    private bool openingSelection;
    /// <summary>
    /// Set when a reveal is requested. It stays true when the reader was not yet loaded, so the
    /// Loaded handler can replay it.
    /// </summary>
    private bool revealPending;
    /// <summary>
    /// Anchor is the fixed end and active is the moving end, both display offsets into Text. They
    /// can be in either order, so readers take Math.Min and Math.Max.
    /// </summary>
    private int anchor;
    private int active;
    private bool dragging;
    /// <summary>
    /// True only after a mouse selection or the self-test selection. Keyboard, progress and source
    /// updates reset it. It gates HandleSelectionKey and selects the active or inactive selection
    /// colors.
    /// </summary>
    internal bool TextSelectionActive { get; private set; }
    private ReaderSelectionAdorner selectionAdorner;
    /// <summary>
    /// Rectangles in reader coordinates from the last paint pass, each tagged with its block's
    /// border pen. The adorner draws from this list.
    /// </summary>
    private IReadOnlyList<(Rect, Pen)> paintedSelection = [];
    /// <summary>
    /// Keeps at most one Render-priority refresh pending at a time.
    /// </summary>
    private bool selectionRefreshQueued;
    /// <summary>
    /// Canvas origin in reader coordinates at the last paint. LayoutUpdated compares against it to
    /// detect that the text moved without a scroll event.
    /// </summary>
    private Point paintedCanvasOrigin;
    /// <summary>
    /// Accepted range in source offsets, not display offsets. SelectionRegions compares it directly
    /// against block source ranges.
    /// </summary>
    private int acceptedStart;
    private int acceptedEnd;
    private IReadOnlyList<(Rect, Pen)> paintedAccepted = [];
    /// <summary>
    /// Raised with the ordered start and end of the selection as source offsets into the exact
    /// text.
    /// </summary>
    internal event Action<int, int> ExactSelectionChanged;
    internal bool IsReadOnly => true;
    internal bool IsInactiveSelectionHighlightEnabled => true;
    internal string Text => projection.DisplayText;
    /// <summary>
    /// Uses display offsets, so the substring comes from Text, not from the exact source.
    /// </summary>
    internal string SelectedText
    {
        get
        {
            string text = Text;
            int start = Math.Min(anchor, active);
            return text.Substring(start, Math.Max(anchor, active) - start);
        }
    }
    internal bool SpatialLayoutActive { get; private set; }
    /// <summary>
    /// Canvas-space bounds of each block after measurement, in reading order.
    /// </summary>
    internal IReadOnlyList<Rect> SpatialBlocks => blocks.Select(block => block.CanvasBounds).ToArray();
    internal Size SourceCanvasSize => new(canvas.Width, canvas.Height);
    /// <summary>
    /// Lowercase #rrggbb strings per block, or null where a brush is not a SolidColorBrush.
    /// </summary>
    internal IReadOnlyList<(string Background, string Foreground)> BlockColors =>
        blocks.Select(block => (
            ColorText(block.Control.Background),
            ColorText(block.Control.Foreground))).ToArray();
    /// <summary>
    /// All on an empty block list yields true.
    /// </summary>
    internal bool NativeCopyMenusDisabled =>
        blocks.All(block => !ContextMenuService.GetIsEnabled(block.Control));

    /// <summary>
    /// The reader never takes focus. Keys arrive through HandleSelectionKey, and mouse selection is
    /// handled in the preview phase so the inner TextBoxes never see the clicks.
    /// </summary>
    internal RecallTextReader(IntellisenseVisualTheme theme)
    {
        AutomationProperties.SetAutomationId(this, "GaldetoRecallTextReader");
        AutomationProperties.SetName(this, "Remembered source text");
        Focusable = false;
        IsTabStop = false;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        CanContentScroll = false;
        BorderThickness = new Thickness(0);
        fallbackBackground = FrozenBrush(theme.Surface);
        fallbackForeground = FrozenBrush(theme.Text);
        highContrast = theme.Name == "HIGH_CONTRAST";
        Background = fallbackBackground;
        Padding = new Thickness(10, 8, 10, 10);
        MinHeight = 40;
        Cursor = System.Windows.Input.Cursors.IBeam;
        Content = canvas;
        ReaderScrollbars.Install(this);

        PreviewMouseLeftButtonDown += OnReaderMouseDown;
        PreviewMouseMove += OnReaderMouseMove;
        // On release, the offset under the pointer becomes the final active end. Capture is then
        // released so later moves stop extending the drag.
        PreviewMouseLeftButtonUp += (_, args) =>
        {
            if (!dragging) return;
            int offset = SelectionOffsetFromPoint(args.GetPosition(this));
            if (offset >= 0 && offset != active)
            {
                active = offset;
                PublishSelection();
            }
            dragging = false;
            ReleaseMouseCapture();
            args.Handled = true;
        };
        // A lost capture stops dragging without moving the selection.
        LostMouseCapture += (_, _) => dragging = false;
        // The adorner layer only exists once the reader is in a visual tree, so the adorner is
        // created here. A reveal requested before loading is replayed here.
        Loaded += (_, _) => { EnsureSelectionAdorner(); UpdateLayout(); RefreshSelectionLayers(); if (revealPending) BringActiveBlockIntoView(); };
        SizeChanged += (_, _) => RefreshSelectionLayers();
        // Repaints only when a non-empty selection exists, nothing is queued and the canvas moved
        // relative to the reader since the last paint. This catches movement that raises no
        // ScrollChanged.
        LayoutUpdated += (_, _) => { if (IsLoaded && IsArrangeValid && !selectionRefreshQueued && anchor != active && canvas.TranslatePoint(new Point(0, 0), this) != paintedCanvasOrigin) RefreshSelectionLayers(); };
        // Scrolling changes which lines are visible, so the clip rectangles must be recomputed.
        AddHandler(ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => RefreshSelectionLayers()));
    }

    internal void SetFallbackTheme(IntellisenseVisualTheme theme)
    {
        fallbackBackground = FrozenBrush(theme.Surface);
        fallbackForeground = FrozenBrush(theme.Text);
    }

    /// <summary>
    /// The projection must be replaced before SetKeyboardSelection converts offsets. The accepted
    /// range is cleared. A NaN, infinite, zero or negative scale becomes 1.
    /// </summary>
    internal void SetSource(RecallSourceView view, int selectedCount, double displayScale = 1, bool preserveScroll = false)
    {
        sourceDisplayScale = double.IsFinite(displayScale) && displayScale > 0 ? displayScale : 1;
        projection = RecallTextProjection.Create(view.ExactText);
        TextSelectionActive = false;
        acceptedStart = acceptedEnd = 0;
        BuildBlocks(view);
        // A fresh source gets the opening reveal placement; preserveScroll requests the
        // minimal-scroll placement instead.
        openingSelection = !preserveScroll;
        SetKeyboardSelection(view, selectedCount);
    }

    /// <summary>
    /// The view supplies the range as source offsets, which are converted to display offsets before
    /// painting and revealing.
    /// </summary>
    internal void SetKeyboardSelection(RecallSourceView view, int selectedCount)
    {
        TextSelectionActive = false;
        (int start, int end) = view.KeyboardRange(selectedCount);
        anchor = projection.DisplayOffset(start);
        active = projection.DisplayOffset(end);
        PaintSelection();
        BringActiveBlockIntoView();
    }

    /// <summary>
    /// Rewraps the blocks at a new width while keeping a chosen character at the same vertical
    /// spot. Any pending reveal is cancelled first.
    /// </summary>
    internal void ResizeViewport(RecallSourceView view, double width, double maxHeight)
    {
        UpdateLayout();
        // Uses the last selected character rather than the end offset, which can sit on the next
        // line. Example: anchor 10 and active 15 give reference 14.
        int reference = active > anchor ? active - 1 : active;
        var priorReference = GetRectFromCharacterIndex(reference, false);
        bool wasFullyVisible = !priorReference.IsEmpty && priorReference.Top >= Padding.Top &&
            priorReference.Bottom <= Padding.Top + ViewportHeight;
        // If the reference was not fully visible, it falls back to the character at the viewport's
        // top-left, just inside the padding.
        int anchorTopCharacter = wasFullyVisible
            ? reference : Math.Max(0, SelectionOffsetFromPoint(new Point(Padding.Left + 2, Padding.Top + 2)));
        var priorAnchor = GetRectFromCharacterIndex(anchorTopCharacter, false);
        revealGeneration++;
        revealPending = openingSelection = false;
        Width = width;
        MaxHeight = maxHeight;
        BuildBlocks(view);
        UpdateLayout();
        var restoredAnchor = GetRectFromCharacterIndex(anchorTopCharacter, false);
        if (!priorAnchor.IsEmpty && !restoredAnchor.IsEmpty)
        {
            // A visible reference keeps its old top, clamped so the rewrapped line still fits
            // inside the viewport. Otherwise the raw old top is used.
            double priorDocumentTop = wasFullyVisible
                ? Math.Clamp(priorAnchor.Top, Padding.Top, Math.Max(Padding.Top, Padding.Top + ViewportHeight - restoredAnchor.Height))
                : priorAnchor.Top;
            // Scrolls by the distance the character moved. Example: an old top of 50 and a new top
            // of 80 add 30 to the offset, clamped to the scrollable range.
            ScrollToVerticalOffset(Math.Clamp(VerticalOffset + restoredAnchor.Top - priorDocumentTop, 0, ScrollableHeight));
            UpdateLayout();
        }
        PaintSelection();
    }

    /// <summary>
    /// Segments before next, up to acceptedCount of them, become the accepted range. Segment next
    /// becomes the selection, or an empty range at its start when it is not ready. Example: next 3
    /// with acceptedCount 2 accepts segments 1 and 2 and selects segment 3.
    /// </summary>
    internal void SetProgress(RecallSourceView view, int nextIndex, int acceptedCount, bool nextReady = true)
    {
        TextSelectionActive = false;
        int next = Math.Clamp(nextIndex, 0, view.Segments.Count);
        acceptedStart = view.SegmentStart(Math.Max(0, next - acceptedCount));
        acceptedEnd = next > 0 ? view.SegmentStart(next - 1) + view.Segments[next - 1].ExactText.Length : acceptedStart;
        int start = view.SegmentStart(next);
        int end = nextReady && next < view.Segments.Count ? start + view.Segments[next].ExactText.Length : start;
        anchor = projection.DisplayOffset(start);
        active = projection.DisplayOffset(end);
        PaintSelection();
        BringActiveBlockIntoView();
    }

    /// <summary>
    /// Rebuilds every block pair and the canvas size from the current Width. The painted selection
    /// list is emptied because its pens belonged to the old blocks.
    /// </summary>
    private void BuildBlocks(RecallSourceView view)
    {
        blocks.Clear();
        paintedSelection = [];
        canvas.Children.Clear();
        // Space reserved for the vertical scrollbar: the system width in high contrast, otherwise
        // 9 pixels.
        double scrollbar = SystemParameters.HighContrast ? SystemParameters.VerticalScrollBarWidth : 9;
        double minimumCanvasWidth = 40;
        double sourceWidth = Math.Max(minimumCanvasWidth, Width - Padding.Left - Padding.Right - scrollbar - 2);
        // The spatial path runs only when the layout has blocks and passes SpatialLayoutUsable.
        // Otherwise one block holds the whole text.
        SpatialLayoutActive = view.Layout is { Blocks.Count: > 0 } && SpatialLayoutUsable(view.Layout);
        if (!SpatialLayoutActive)
        {
            // Even the single-block fallback takes its colors from the first layout block, if
            // there is one.
            var firstLayoutBlock = view.Layout?.Blocks.FirstOrDefault();
            Background = (highContrast ? null : BrushFromHex(firstLayoutBlock?.BackgroundColor)) ?? fallbackBackground;
            AddBlock(view.ExactText, 0, view.ExactText.Length,
                new Rect(0, 0, sourceWidth, 20), firstLayoutBlock);
            MeasureBlock(0);
        }
        else
        {
            RecallSourceLayout layout = view.Layout;
            Background = (highContrast ? null : DominantBackground(layout.Blocks)) ?? fallbackBackground;
            IReadOnlyList<RecallSourceLayoutBlock> readingBlocks = ReadingBlocks(layout);
            double nextY = 0;
            int lineStart = 0;
            double previousLineBottom = 0;
            // Groups consecutive reading blocks into lines. A block joins the line while it starts
            // at or right of the previous block's right edge and its Y is within 40% of the
            // smaller height of it and the line's first block. Example: first at Y 100 height 20,
            // next at Y 106 height 30 gives 6 ≤ 8, so they share a line.
            while (lineStart < readingBlocks.Count)
            {
                int end = lineStart + 1;
                while (end < readingBlocks.Count)
                {
                    var previous = readingBlocks[end - 1];
                    var current = readingBlocks[end];
                    if (current.X < previous.X + previous.Width ||
                        Math.Abs(current.Y - readingBlocks[lineStart].Y) >
                        Math.Min(current.Height, readingBlocks[lineStart].Height) * 0.4) break;
                    end++;
                }
                var line = readingBlocks.Skip(lineStart).Take(end - lineStart).ToArray();
                if (lineStart > 0)
                {
                    // The gap between lines is the layout gap divided by the display scale,
                    // clamped to 4..12 pixels. Example: a gap of 30 at scale 2 gives 15, which
                    // becomes 12.
                    nextY += Math.Clamp((line[0].Y - previousLineBottom) / sourceDisplayScale, 4, 12);
                }
                // Indentation follows the layout X proportionally, capped at 28 pixels.
                double startX = Math.Min(28, (double)line[0].X / layout.Width * sourceWidth);
                double availableWidth = sourceWidth - startX;
                // Side-by-side columns require every block to get at least 80 pixels, plus
                // 12-pixel gutters. Example: three blocks need 264 pixels.
                bool columns = line.Length > 1 && availableWidth >= line.Length * 80 + (line.Length - 1) * 12;
                double totalWidth = line.Sum(block => block.Width);
                // Width left after the minimums is shared in proportion to layout widths. Example:
                // 400 available, widths 300 and 100 leave 228, giving 251 and 137 plus a 12
                // gutter, which is 400.
                double remainingAfterMinimums = availableWidth - (line.Length - 1) * 12 - line.Length * 80;
                double x = startX;
                double lineBottom = nextY;
                foreach (var (block, blockIndex) in line.Select((block, index) => (block, index)))
                {
                    (int startOffset, int endOffset) = BlockSourceRange(view, block);
                    double width = columns
                        ? 80 + remainingAfterMinimums * block.Width / totalWidth
                        : availableWidth;
                    AddBlock(view.ExactText[startOffset..endOffset], startOffset, endOffset,
                        new Rect(x, nextY, width, 20), block);
                    MeasureBlock(blocks.Count - 1);
                    lineBottom = Math.Max(lineBottom, blocks[^1].CanvasBounds.Bottom);
                    // Without columns, the blocks of one line stack vertically, each placed 4
                    // pixels below the tallest so far.
                    if (columns) x += width + 12;
                    else if (blockIndex + 1 < line.Length) nextY = lineBottom + 4;
                }
                // The next line starts below the tallest block of this line.
                nextY = lineBottom;
                // Kept in layout units so the next gap can be scaled.
                previousLineBottom = line.Max(block => block.Y + block.Height);
                lineStart = end;
            }
        }
        canvas.Width = sourceWidth;
        // The block list is not empty here: the fallback adds one block, and the spatial path has
        // at least one layout block.
        canvas.Height = Math.Max(1, blocks.Max(block => block.CanvasBounds.Bottom) + 2);
    }

    /// <summary>
    /// Merges a layout block into the previous one when its segments follow on directly, it sits to
    /// the right within 16 scaled units, it is aligned within 40% of the smaller height, and both
    /// colors match case-insensitively. The merged block spans the union of both rectangles.
    /// </summary>
    private IReadOnlyList<RecallSourceLayoutBlock> ReadingBlocks(RecallSourceLayout layout)
    {
        var blocks = new List<RecallSourceLayoutBlock>();
        foreach (var block in layout.Blocks)
        {
            if (blocks.Count > 0)
            {
                var last = blocks[^1];
                if (last is not null &&
                    last.StartSegment + last.SegmentCount == block.StartSegment &&
                    block.X >= last.X + last.Width &&
                    block.X - last.X - last.Width <= 16 * sourceDisplayScale &&
                    Math.Abs(block.Y - last.Y) <= Math.Min(block.Height, last.Height) * 0.4 &&
                    string.Equals(last.BackgroundColor, block.BackgroundColor, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(last.ForegroundColor, block.ForegroundColor, StringComparison.OrdinalIgnoreCase))
                {
                    int y = Math.Min(last.Y, block.Y);
                    blocks[^1] = last with
                    {
                        SegmentCount = last.SegmentCount + block.SegmentCount,
                        Width = block.X + block.Width - last.X,
                        Y = y,
                        Height = Math.Max(last.Y + last.Height, block.Y + block.Height) - y
                    };
                    continue;
                }
            }
            blocks.Add(block);
        }
        return blocks;
    }

    /// <summary>
    /// Measures at the fixed width with unlimited height, with a minimum of 20. The overlay gets
    /// the same height so its glyphs line up with the visible box. The record is replaced because
    /// CanvasBounds is init-only.
    /// </summary>
    private void MeasureBlock(int index)
    {
        var block = blocks[index];
        block.Control.Measure(new Size(block.Control.Width, double.PositiveInfinity));
        double height = Math.Max(20, block.Control.DesiredSize.Height);
        block.Control.Height = height;
        block.SelectionLayer.Height = height;
        blocks[index] = block with { CanvasBounds = block.CanvasBounds with { Width = block.Control.Width, Height = height } };
    }

    /// <summary>
    /// Each block is two identically configured TextBoxes at the same position. The lower one shows
    /// and hit-tests the text. The upper one shows selection colors and is clipped to the selected
    /// lines. Each block has its own projection over its slice of text.
    /// </summary>
    private void AddBlock(string exact, int sourceStart, int sourceEnd, Rect bounds,
                          RecallSourceLayoutBlock appearance)
    {
        var blockProjection = RecallTextProjection.Create(exact);
        // Both boxes share every layout setting so they wrap identically. Foreground comes from
        // the layout color, or the high-contrast fallback, or a readable tone derived from the
        // block background. SelectionOpacity 0 hides the TextBox's own selection.
        TextBox CreateText(bool selected) => new SelectionTextBox(selected)
        {
            Text = blockProjection.DisplayText,
            IsReadOnly = true,
            Focusable = false,
            IsTabStop = false,
            IsReadOnlyCaretVisible = false,
            IsInactiveSelectionHighlightEnabled = true,
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(1),
            Background = (highContrast ? null : BrushFromHex(appearance?.BackgroundColor)) ?? Background ?? fallbackBackground,
            Foreground = (highContrast ? null : BrushFromHex(appearance?.ForegroundColor)) ??
                (highContrast ? fallbackForeground : ReadableFallback((highContrast ? null : BrushFromHex(appearance?.BackgroundColor)) ?? Background)),
            SelectionOpacity = 0,
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontSize = 13.5,
            MinWidth = bounds.Width,
            Width = bounds.Width,
            MinHeight = bounds.Height,
            Cursor = System.Windows.Input.Cursors.IBeam,
            UseLayoutRounding = true,
            SnapsToDevicePixels = true
        };
        var control = CreateText(false);
        // A non-solid background is treated as white when picking colors. The initial colors use
        // the inactive state.
        var selectedColors = ReaderSelectionColors.ForBackground(
            (control.Background as SolidColorBrush)?.Color ?? System.Windows.Media.Colors.White, highContrast, false);
        var selection = CreateText(true);
        selection.Background = FrozenBrush(selectedColors.Background);
        selection.Foreground = FrozenBrush(selectedColors.Foreground);
        selection.IsHitTestVisible = false;
        // The empty clip keeps the overlay invisible until PaintSelectionLayers assigns selected
        // rectangles.
        selection.Clip = Geometry.Empty;
        // Each block gets its own pen instance. PaintSelectionLayers relies on this to match
        // regions to blocks by reference.
        var selectionBorder = new Pen(FrozenBrush(selectedColors.Border), 1);
        selectionBorder.Freeze();
        ContextMenuService.SetIsEnabled(control, false);
        Canvas.SetLeft(control, bounds.X);
        Canvas.SetTop(control, bounds.Y);
        Canvas.SetLeft(selection, bounds.X);
        Canvas.SetTop(selection, bounds.Y);
        canvas.Children.Add(control);
        canvas.Children.Add(selection);
        blocks.Add(new ReaderBlock(
            control, blockProjection, sourceStart, sourceEnd, bounds,
            selectionBorder, selection));
    }

    /// <summary>
    /// Picks dark or light text from the background's lightness. High contrast or a non-solid brush
    /// uses the fallback foreground.
    /// </summary>
    private Brush ReadableFallback(Brush background) =>
        highContrast || background is not SolidColorBrush brush ? fallbackForeground :
        FrozenBrush(IntellisenseVisualTheme.IsLight(brush.Color) ?
            System.Windows.Media.Color.FromRgb(0x25, 0x26, 0x2A) : System.Windows.Media.Color.FromRgb(0xF0, 0xF0, 0xF2));

    /// <summary>
    /// A block ends just before the separator that precedes the next segment, or at the end of the
    /// text when it holds the last segment. The end never falls before the start.
    /// </summary>
    private static (int Start, int End) BlockSourceRange(
        RecallSourceView view, RecallSourceLayoutBlock block)
    {
        int start = view.SegmentStart(block.StartSegment);
        int next = block.StartSegment + block.SegmentCount;
        int end = next == view.Segments.Count
            ? view.ExactText.Length
            : view.SegmentStart(next) - view.Segments[next].SeparatorBefore.Length;
        return (start, Math.Max(start, end));
    }

    /// <summary>
    /// Rejects layouts with empty sizes, blocks outside the layout bounds, or any pair overlapping
    /// by more than 30% of the smaller area. Example: 100x20 and 50x20 overlapping 20x20 give 400
    /// &gt; 300, so the layout is rejected. Every pair is compared.
    /// </summary>
    private static bool SpatialLayoutUsable(RecallSourceLayout layout)
    {
        if (layout.Width < 1 || layout.Height < 1 || layout.Blocks.Count < 1) return false;
        for (int i = 0; i < layout.Blocks.Count; i++)
        {
            var block = layout.Blocks[i];
            if (block.Width < 1 || block.Height < 1 || block.X < 0 || block.Y < 0 ||
                block.X + block.Width > layout.Width || block.Y + block.Height > layout.Height)
                return false;
            for (int j = i + 1; j < layout.Blocks.Count; j++)
            {
                var other = layout.Blocks[j];
                double overlapX = Math.Max(0, Math.Min(block.X + block.Width, other.X + other.Width) - Math.Max(block.X, other.X));
                double overlapY = Math.Max(0, Math.Min(block.Y + block.Height, other.Y + other.Height) - Math.Max(block.Y, other.Y));
                double overlap = overlapX * overlapY;
                double smaller = Math.Min(block.Width * block.Height, other.Width * other.Height);
                if (smaller > 0 && overlap > smaller * 0.3) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Picks the background color covering the largest total block area, with ties broken by
    /// ordinal key. Returns null when no block has a color.
    /// </summary>
    private static Brush DominantBackground(IReadOnlyList<RecallSourceLayoutBlock> layoutBlocks) =>
        BrushFromHex(layoutBlocks
            .Where(block => block.BackgroundColor is not null)
            .GroupBy(block => block.BackgroundColor!, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Sum(block => (long)block.Width * block.Height))
            .ThenBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => group.Key!)
            .FirstOrDefault());

    /// <summary>
    /// Accepts only a seven-character value starting with '#', read as RGB hex. Anything else
    /// yields null so callers fall through to the next brush.
    /// </summary>
    private static SolidColorBrush BrushFromHex(string value) =>
        value is { Length: 7 } && value[0] == '#' &&
        uint.TryParse(value.AsSpan(1), System.Globalization.NumberStyles.HexNumber,
            CultureInfo.InvariantCulture, out uint color)
            ? FrozenBrush(System.Windows.Media.Color.FromRgb((byte)(color >> 16), (byte)(color >> 8), (byte)color))
            : null;

    private static SolidColorBrush FrozenBrush(System.Windows.Media.Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Formats as lowercase #rrggbb for SolidColorBrush; any other brush gives null.
    /// </summary>
    private static string ColorText(Brush brush) =>
        brush is SolidColorBrush solid
            ? $"#{solid.Color.R:x2}{solid.Color.G:x2}{solid.Color.B:x2}"
            : null;

    /// <summary>
    /// Clicks on the scrollbar are ignored. Shift keeps the anchor to extend the selection. A
    /// double click expands to the word, including whitespace after it. The mouse is captured so
    /// dragging continues outside the reader.
    /// </summary>
    private void OnReaderMouseDown(object sender, MouseButtonEventArgs args)
    {
        Point point = args.GetPosition(this);
        if (!IsSelectionPoint(point)) return;
        int offset = SelectionOffsetFromPoint(point);
        if (offset < 0) return;
        TextSelectionActive = true;
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) anchor = offset;
        active = offset;
        if (args.ClickCount >= 2)
        {
            anchor = WordBoundary(offset, -1);
            active = WordBoundary(offset, 1);
        }
        dragging = true;
        CaptureMouse();
        PublishSelection();
        args.Handled = true;
    }

    /// <summary>
    /// Walks up from the hit element to the reader, refusing any point inside a ScrollBar.
    /// </summary>
    private bool IsSelectionPoint(Point point)
    {
        for (var visual = InputHitTest(point) as DependencyObject;
             visual is not null && visual != this; visual = VisualTreeHelper.GetParent(visual))
            if (visual is System.Windows.Controls.Primitives.ScrollBar) return false;
        return true;
    }

    /// <summary>
    /// Dragging above or below the reader scrolls 20 pixels per move event while extending the
    /// selection.
    /// </summary>
    private void OnReaderMouseMove(object sender, MouseEventArgs args)
    {
        if (!dragging || args.LeftButton != MouseButtonState.Pressed) return;
        Point point = args.GetPosition(this);
        if (point.Y < 0) ScrollToVerticalOffset(Math.Max(0, VerticalOffset - 20));
        else if (point.Y > ActualHeight) ScrollToVerticalOffset(VerticalOffset + 20);
        int offset = SelectionOffsetFromPoint(point);
        if (offset >= 0 && offset != active)
        {
            active = offset;
            PublishSelection();
        }
        args.Handled = true;
    }

    /// <summary>
    /// Picks the nearest block, where the distance is zero inside it and ties go to the earliest
    /// source start. Takes the character index there, maps block display to block source to global
    /// source, then back to a global display offset. Returns -1 when there are no blocks.
    /// </summary>
    internal int SelectionOffsetFromPoint(Point point)
    {
        if (blocks.Count == 0) return -1;
        var canvasPoint = TranslatePoint(point, canvas);
        var block = blocks.OrderBy(block => DistanceSquared(canvasPoint, block.CanvasBounds))
            .ThenBy(block => block.SourceStart).First();
        var blockPoint = canvas.TranslatePoint(canvasPoint, block.Control);
        int local = CharacterIndexFromPoint(block.Control, blockPoint);
        int source = block.SourceStart + block.Projection.SourceOffset(local);
        return projection.DisplayOffset(Math.Clamp(source, 0, projection.SourceOffset(Text.Length)));
    }

    private static double DistanceSquared(Point point, Rect rectangle)
    {
        double x = point.X < rectangle.Left ? rectangle.Left - point.X : point.X > rectangle.Right ? point.X - rectangle.Right : 0;
        double y = point.Y < rectangle.Top ? rectangle.Top - point.Y : point.Y > rectangle.Bottom ? point.Y - rectangle.Bottom : 0;
        return x * x + y * y;
    }

    /// <summary>
    /// GetCharacterIndexFromPoint returns the character under the point. This moves to the next
    /// boundary once the point passes the middle of that character on the same line, in either
    /// writing direction. A miss maps to the end when X is positive, otherwise to 0.
    /// </summary>
    private static int CharacterIndexFromPoint(TextBox text, Point point)
    {
        int index = text.GetCharacterIndexFromPoint(point, true);
        if (index < 0) return point.X > 0 ? text.Text.Length : 0;
        if (index >= text.Text.Length) return text.Text.Length;
        var before = text.GetRectFromCharacterIndex(index);
        var after = text.GetRectFromCharacterIndex(index, true);
        if (!before.IsEmpty && !after.IsEmpty && Math.Abs(before.Y - after.Y) < 1 &&
            ((after.X > before.X && point.X >= (before.X + after.X) / 2) ||
             (after.X < before.X && point.X <= (before.X + after.X) / 2)))
            return index + 1;
        return index;
    }

    /// <summary>
    /// Returns a rectangle in reader coordinates. Boundaries count as inside at both ends, so an
    /// offset shared by two blocks resolves to the earlier block.
    /// </summary>
    internal Rect GetRectFromCharacterIndex(int position, bool trailingEdge)
    {
        int source = projection.SourceOffset(Math.Clamp(position, 0, Text.Length));
        ReaderBlock block = blocks.FirstOrDefault(value => source >= value.SourceStart && source <= value.SourceEnd);
        // Publicly positioned boundaries can land between two blocks.
        block ??= blocks.OrderBy(value => Math.Min(Math.Abs(source - value.SourceStart), Math.Abs(source - value.SourceEnd))).FirstOrDefault();
        if (block is null) return Rect.Empty;
        int local = Math.Clamp(source - block.SourceStart, 0, block.SourceEnd - block.SourceStart);
        int display = block.Projection.DisplayOffset(local);
        Rect rectangle = block.Control.GetRectFromCharacterIndex(display, trailingEdge);
        if (rectangle.IsEmpty) return Rect.Empty;
        Point origin = block.Control.TranslatePoint(new Point(rectangle.X, rectangle.Y), this);
        return new Rect(origin.X, origin.Y, rectangle.Width, rectangle.Height);
    }

    /// <summary>
    /// Works only after a mouse selection. Returns whether the key was handled. Left and Right
    /// without Shift or Control collapse a selection to its edge. Home and End stay within the
    /// current block, while Control makes them span the whole text.
    /// </summary>
    internal bool HandleSelectionKey(uint key, bool shift, bool control)
    {
        if (!TextSelectionActive) return false;
        if (key == NativeMethods.VK_A && control)
        {
            anchor = 0;
            active = Text.Length;
            PublishSelection();
            return true;
        }
        if (key is not (NativeMethods.VK_LEFT or NativeMethods.VK_RIGHT or NativeMethods.VK_HOME or
            NativeMethods.VK_END or NativeMethods.VK_PRIOR or NativeMethods.VK_NEXT or NativeMethods.VK_UP or NativeMethods.VK_DOWN))
            return false;
        int next;
        if (key is NativeMethods.VK_LEFT or NativeMethods.VK_RIGHT)
        {
            int direction = key == NativeMethods.VK_LEFT ? -1 : 1;
            next = !shift && anchor != active && !control
                ? (direction < 0 ? Math.Min(anchor, active) : Math.Max(anchor, active))
                : control ? WordBoundary(active, direction) : CharacterBoundary(active, direction);
        }
        else if (control && key is NativeMethods.VK_HOME or NativeMethods.VK_END)
        {
            next = key == NativeMethods.VK_HOME ? 0 : Text.Length;
        }
        else
        {
            int source = projection.SourceOffset(active);
            int blockIndex = Math.Max(0, blocks.FindIndex(block => source >= block.SourceStart && source <= block.SourceEnd));
            if (key == NativeMethods.VK_HOME) next = projection.DisplayOffset(blocks[blockIndex].SourceStart);
            else if (key == NativeMethods.VK_END) next = projection.DisplayOffset(blocks[blockIndex].SourceEnd);
            else
            {
                // Up and Down move one block, Page Up and Page Down move eight. The offset from
                // the block start is kept but limited to the target's end. Example: source 25 in a
                // block starting at 20 lands at the target start plus 5.
                int direction = key is NativeMethods.VK_PRIOR or NativeMethods.VK_UP ? -1 : 1;
                int stride = key is NativeMethods.VK_PRIOR or NativeMethods.VK_NEXT ? 8 : 1;
                var current = blocks[blockIndex];
                var target = blocks[Math.Clamp(blockIndex + direction * stride, 0, blocks.Count - 1)];
                int localOffset = Math.Max(0, source - current.SourceStart);
                next = projection.DisplayOffset(Math.Min(target.SourceEnd, target.SourceStart + localOffset));
            }
        }
        active = Math.Clamp(next, 0, Text.Length);
        // Without Shift, the selection collapses to the new caret.
        if (!shift) anchor = active;
        PublishSelection();
        BringActiveBlockIntoView();
        return true;
    }

    /// <summary>
    /// Steps by text elements, so surrogate pairs and combining sequences move as one unit. Moving
    /// left from the first element yields 0.
    /// </summary>
    private int CharacterBoundary(int position, int direction)
    {
        int[] boundaries = [.. StringInfo.ParseCombiningCharacters(Text), Text.Length];
        return direction < 0
            ? boundaries.LastOrDefault(value => value < position)
            : boundaries.FirstOrDefault(value => value > position, Text.Length);
    }

    /// <summary>
    /// Backward skips whitespace, then the word. Forward skips the word, then the whitespace after
    /// it. Example: in "ab  cd", forward from 1 stops at 4 and backward from 5 stops at 4.
    /// </summary>
    private int WordBoundary(int position, int direction)
    {
        int next = Math.Clamp(position, 0, Text.Length);
        if (direction < 0)
        {
            while (next > 0 && char.IsWhiteSpace(Text[next - 1])) next--;
            while (next > 0 && !char.IsWhiteSpace(Text[next - 1])) next--;
        }
        else
        {
            while (next < Text.Length && !char.IsWhiteSpace(Text[next])) next++;
            while (next < Text.Length && char.IsWhiteSpace(Text[next])) next++;
        }
        return next;
    }

    /// <summary>
    /// Bumps the generation so a queued reveal cannot scroll away from a selection the user just
    /// made. Clamps both ends before painting and notifying.
    /// </summary>
    private void PublishSelection()
    {
        revealGeneration++;
        revealPending = false;
        openingSelection = false;
        anchor = Math.Clamp(anchor, 0, Text.Length);
        active = Math.Clamp(active, 0, Text.Length);
        PaintSelection();
        ExactSelectionChanged?.Invoke(
            projection.SourceOffset(Math.Min(anchor, active)),
            projection.SourceOffset(Math.Max(anchor, active)));
    }

    /// <summary>
    /// Colors are rebuilt only when the active state or the background changes the computed set,
    /// and each block gets a fresh pen of its own. Blocks outside the selection get an empty local
    /// range through clamping.
    /// </summary>
    private void PaintSelection()
    {
        int start = projection.SourceOffset(Math.Min(anchor, active));
        int end = projection.SourceOffset(Math.Max(anchor, active));
        foreach (var block in blocks)
        {
            var colors = ReaderSelectionColors.ForBackground(
                (block.Control.Background as SolidColorBrush)?.Color ?? System.Windows.Media.Colors.White,
                highContrast, TextSelectionActive);
            if (block.SelectionColors != colors)
            {
                block.SelectionColors = colors;
                block.SelectionLayer.Background = FrozenBrush(colors.Background);
                block.SelectionLayer.Foreground = FrozenBrush(colors.Foreground);
                var border = new Pen(FrozenBrush(colors.Border), 1);
                border.Freeze();
                block.SelectionBorder = border;
            }
            int localStart = Math.Clamp(start - block.SourceStart, 0, block.SourceEnd - block.SourceStart);
            int localEnd = Math.Clamp(end - block.SourceStart, 0, block.SourceEnd - block.SourceStart);
            block.SelectionStart = block.Projection.DisplayOffset(localStart);
            block.SelectionEnd = block.Projection.DisplayOffset(localEnd);
        }
        EnsureSelectionAdorner();
        RefreshSelectionLayers();
    }

    /// <summary>
    /// The scroll is deferred to Loaded priority so it runs after layout. If the reader is not
    /// loaded, only revealPending is left set. The request is dropped when newer work bumped the
    /// generation or the selection mode changed.
    /// </summary>
    private void BringActiveBlockIntoView()
    {
        int generation = ++revealGeneration;
        revealPending = true;
        bool manualSelection = TextSelectionActive;
        if (!IsLoaded) return;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            if (generation != revealGeneration || !IsLoaded) return;
            revealPending = false;
            if (TextSelectionActive != manualSelection) return;
            UpdateLayout();
            int reference = openingSelection ? Math.Min(anchor, active) : active > anchor ? active - 1 : active;
            var rect = GetRectFromCharacterIndex(reference, false);
            if (rect.IsEmpty || ViewportHeight <= 0) return;
            double target = VerticalOffset;
            // The opening placement puts the reference 28% down the viewport. Example: viewport
            // 200, padding 8 and top 300 add 236. Otherwise the view scrolls just enough to show
            // the reference.
            if (openingSelection) target += rect.Top - Padding.Top - ViewportHeight * 0.28;
            else if (rect.Top < Padding.Top) target += rect.Top - Padding.Top;
            else if (rect.Bottom > Padding.Top + ViewportHeight) target += rect.Bottom - Padding.Top - ViewportHeight;
            openingSelection = false;
            ScrollToVerticalOffset(Math.Clamp(target, 0, ScrollableHeight));
        });
    }

    /// <summary>
    /// Created once. The adorner layer can be missing before loading, so both Loaded and
    /// PaintSelection retry.
    /// </summary>
    private void EnsureSelectionAdorner()
    {
        if (selectionAdorner is not null ||
            AdornerLayer.GetAdornerLayer(this) is not { } layer) return;
        selectionAdorner = new ReaderSelectionAdorner(this) { IsHitTestVisible = false };
        layer.Add(selectionAdorner);
    }

    internal IEnumerable<(TextBox Control, int Start, int End)> BlockSelectionsForSelfTest =>
        blocks.Select(block => (block.Control, block.SelectionStart, block.SelectionEnd));

    internal IReadOnlyList<Rect> PaintedSelectionRectanglesForSelfTest =>
        paintedSelection.Select(region => region.Item1).ToArray();

    /// <summary>
    /// Computes fresh rectangles rather than returning the last painted ones.
    /// </summary>
    internal IReadOnlyList<Rect> SelectionRectangles() =>
        SelectionRegions().Select(region => region.Rectangle).ToArray();

    /// <summary>
    /// For each block that intersects the reader surface, produces one rectangle per visible line,
    /// from the leading edge of the first selected character to the trailing edge of the last. Each
    /// rectangle is at least 4 pixels wide and clipped to the surface. With accepted set, the
    /// accepted source range is mapped per block instead.
    /// </summary>
    private IReadOnlyList<(Rect Rectangle, Pen Border)> SelectionRegions(bool accepted = false)
    {
        var regions = new List<(Rect, Pen)>();
        var surface = new Rect(RenderSize);
        if (surface.IsEmpty || surface.Width <= 0 || surface.Height <= 0) return regions;
        Point canvasOrigin = canvas.TranslatePoint(new Point(0, 0), this);
        foreach (var block in blocks)
        {
            var text = block.Control;
            int rangeStart = accepted
                ? block.Projection.DisplayOffset(Math.Clamp(acceptedStart - block.SourceStart, 0, block.SourceEnd - block.SourceStart))
                : block.SelectionStart;
            int rangeEnd = accepted
                ? block.Projection.DisplayOffset(Math.Clamp(acceptedEnd - block.SourceStart, 0, block.SourceEnd - block.SourceStart))
                : block.SelectionEnd;
            if (rangeEnd <= rangeStart) continue;
            Point origin = canvasOrigin + VisualTreeHelper.GetOffset(text);
            var blockBounds = new Rect(origin, text.RenderSize);
            if (!surface.IntersectsWith(blockBounds)) continue;
            foreach (var line in VisibleLines(block, origin, surface))
            {
                int first = Math.Max(rangeStart, line.Start);
                int last = Math.Min(rangeEnd, line.End);
                if (last <= first) continue;
                // At line edges the cached leading and trailing rectangles are reused, avoiding
                // extra geometry queries.
                var startRect = first == line.Start ? line.Leading : text.GetRectFromCharacterIndex(first);
                var endRect = last == line.End ? line.Trailing : text.GetRectFromCharacterIndex(last - 1, true);
                if (startRect.IsEmpty || endRect.IsEmpty) continue;
                var rectangle = new Rect(origin.X + startRect.X, origin.Y + startRect.Y,
                                         Math.Max(4, endRect.Right - startRect.X),
                                         Math.Max(startRect.Height, endRect.Height));
                rectangle.Intersect(surface);
                if (!rectangle.IsEmpty) regions.Add((rectangle, block.SelectionBorder));
            }
        }
        return regions;
    }

    /// <summary>
    /// Finds the lines between the block's visible top and bottom, plus one extra line on each
    /// side. The result is cached per block and reused while size, DPI, inner scroll offsets and
    /// the visible band are unchanged.
    /// </summary>
    private static IReadOnlyList<ReaderLine> VisibleLines(ReaderBlock block, Point origin, Rect viewport)
    {
        var text = block.Control;
        double blockTop = Math.Max(0, -origin.Y);
        double blockBottom = Math.Min(text.ActualHeight, viewport.Bottom - origin.Y);
        var dpi = VisualTreeHelper.GetDpi(text);
        if (block.VisibleLines is { } cached && cached.Size == text.RenderSize && cached.Dpi.Equals(dpi) &&
            cached.HorizontalOffset == text.HorizontalOffset && cached.VerticalOffset == text.VerticalOffset &&
            cached.Top == blockTop && cached.Bottom == blockBottom) return cached.Lines;
        var lines = new List<ReaderLine>();
        int top = text.GetCharacterIndexFromPoint(new Point(0, blockTop), true);
        int bottom = text.GetCharacterIndexFromPoint(new Point(0, blockBottom), true);
        if (top >= 0 && bottom >= 0)
        {
            int first = Math.Max(0, text.GetLineIndexFromCharacterIndex(top) - 1);
            int last = Math.Min(text.LineCount - 1, text.GetLineIndexFromCharacterIndex(bottom) + 1);
            for (int index = first; index <= last; index++)
            {
                int start = text.GetCharacterIndexFromLineIndex(index);
                // GetLineLength includes line-break characters, so the end is clamped to the text.
                // Empty lines are skipped.
                int end = Math.Min(text.Text.Length, start + text.GetLineLength(index));
                if (end > start) lines.Add(new ReaderLine(start, end,
                    text.GetRectFromCharacterIndex(start), text.GetRectFromCharacterIndex(end - 1, true)));
            }
        }
        block.VisibleLines = new VisibleLineCache(
            text.RenderSize, dpi, text.HorizontalOffset, text.VerticalOffset, blockTop, blockBottom, lines);
        return lines;
    }

    /// <summary>
    /// CanvasBounds changes only by replacing the record. Selection range, colors, pen, clip
    /// rectangles and line cache are updated in place on the stored instance.
    /// </summary>
    private sealed record ReaderBlock(TextBox Control, RecallTextProjection Projection,
        int SourceStart, int SourceEnd, Rect CanvasBounds, Pen InitialSelectionBorder, TextBox SelectionLayer)
    {
        internal Pen SelectionBorder { get; set; } = InitialSelectionBorder;
        internal ReaderSelectionColors SelectionColors { get; set; }
        internal VisibleLineCache VisibleLines { get; set; }
        internal Rect[] PaintedRectangles { get; set; } = [];
        internal int SelectionStart { get; set; }
        internal int SelectionEnd { get; set; }
    }

    /// <summary>
    /// The overlay box returns no automation peer, so assistive technology reads each block's text
    /// once.
    /// </summary>
    private sealed class SelectionTextBox(bool selectionLayer) : TextBox
    {
        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() =>
            selectionLayer ? null : base.OnCreateAutomationPeer();
    }

    private sealed record ReaderLine(int Start, int End, Rect Leading, Rect Trailing);

    private sealed record VisibleLineCache(
        Size Size, DpiScale Dpi, double HorizontalOffset, double VerticalOffset,
        double Top, double Bottom, IReadOnlyList<ReaderLine> Lines);

    // Paint above overflow-scrolled text: an adorner is outside each
    // text box's clipping, so it remains visible through WPF's ScrollViewer.
    private sealed class ReaderSelectionAdorner(RecallTextReader owner) : Adorner(owner)
    {
        /// <summary>
        /// Everything is clipped to the reader. Accepted regions get a 45%-opacity underline one
        /// pixel above their bottom. Selected regions get a rounded border inflated by half a
        /// pixel.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.PushClip(new RectangleGeometry(new Rect(owner.RenderSize)));
            foreach (var (rectangle, border) in owner.paintedAccepted)
            {
                drawingContext.PushOpacity(0.45);
                drawingContext.DrawLine(border,
                    new Point(rectangle.Left, rectangle.Bottom - 1),
                    new Point(rectangle.Right, rectangle.Bottom - 1));
                drawingContext.Pop();
            }
            foreach (var (rectangle, border) in owner.paintedSelection)
            {
                var inflated = rectangle;
                inflated.Inflate(0.5, 0.5);
                drawingContext.DrawRoundedRectangle(null, border, inflated, 1.5, 1.5);
            }
            drawingContext.Pop();
        }

    }

    /// <summary>
    /// Marks the selection as user-made, so keys are accepted and active colors are used.
    /// </summary>
    internal void SelectExactRangeForSelfTest(int start, int end)
    {
        TextSelectionActive = true;
        anchor = projection.DisplayOffset(start);
        active = projection.DisplayOffset(end);
        PublishSelection();
    }

    /// <summary>
    /// Coalesces repeated requests into one Render-priority pass. The finally block clears the flag
    /// even if painting throws.
    /// </summary>
    private void RefreshSelectionLayers()
    {
        if (!IsLoaded || selectionRefreshQueued) return;
        selectionRefreshQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
        {
            try
            {
                if (!IsLoaded) return;
                UpdateLayout();
                PaintSelectionLayers();
            }
            finally { selectionRefreshQueued = false; }
        });
    }

    /// <summary>
    /// Stores both region lists for the adorner, then converts each block's regions to block-local
    /// coordinates and clips its overlay to them, so only selected glyphs show the selection
    /// colors. A block whose rectangles are unchanged keeps its existing clip.
    /// </summary>
    private void PaintSelectionLayers()
    {
        var regions = SelectionRegions();
        paintedSelection = regions;
        paintedAccepted = SelectionRegions(accepted: true);
        var origin = canvas.TranslatePoint(new Point(0, 0), this);
        paintedCanvasOrigin = origin;
        foreach (var block in blocks)
        {
            var blockOrigin = origin + VisualTreeHelper.GetOffset(block.Control);
            var rectangles = regions.Where(region => ReferenceEquals(region.Border, block.SelectionBorder))
                .Select(region => { var rectangle = region.Rectangle; rectangle.Offset(-blockOrigin.X, -blockOrigin.Y); return rectangle; })
                .ToArray();
            if (rectangles.SequenceEqual(block.PaintedRectangles)) continue;
            block.PaintedRectangles = rectangles;
            var group = new GeometryGroup();
            foreach (var rectangle in rectangles) group.Children.Add(new RectangleGeometry(rectangle));
            group.Freeze();
            block.SelectionLayer.Clip = group;
        }
        selectionAdorner?.InvalidateVisual();
    }
}
