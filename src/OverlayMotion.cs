/*
 * Moves and resizes the native topmost overlay window frame by frame, and adds fade and slide-in
 * helpers plus a bordered card whose outline and content clip ease to a new size.
 * OverlayMotion.Place either paints the destination at once, or records a start and a target and
 * lets a 16 ms render-priority timer call Advance. Advance paints eased rectangles through
 * SetWindowPos until 120 ms have passed. The last successfully painted rectangle is the state
 * later placements animate from, and Stop clears it so the next placement jumps. MotionCard reacts
 * to its own SizeChanged, apart from that timer. OverlayMotionSelfTest drives a SuggestionOverlay
 * through moves, resizes, source open and close, clears and focus grace periods, and throws on the
 * first failed check.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Galdeto.IntelliSense.Host;

// The only surface allowed to animate is the native TOPMOST popup holding our
// exact pixels (plus non-interactive windows that mirror it, e.g. Recall
// source). Positioning stays native and idempotent; the source window is
// never animated, observed as a child, or asked for focus.
internal sealed class OverlayMotion : IDisposable
{
    /// <summary>
    /// MoveMilliseconds sets how long the position eases; ResizeMilliseconds sets when a move ends,
    /// since frames keep the larger of the old and new sizes until then and Advance stops at that
    /// point.
    /// </summary>
    internal const int MoveMilliseconds = 85, ResizeMilliseconds = 120, OpenMilliseconds = 110, CloseMilliseconds = 75;
    /// <summary>
    /// Limits only the horizontal distance that may be animated; the vertical limit of 64 pixels is
    /// written inline in Place, and a larger jump on either axis is painted at once.
    /// </summary>
    private const double MaxAnimatedDistance = 160;
    /// <summary>
    /// SWP_NOACTIVATE keeps every reposition from taking focus from the source window;
    /// SWP_SHOWWINDOW makes the window visible if it was hidden.
    /// </summary>
    private const uint SwpNoActivate = 0x0010, SwpShowWindow = 0x0040;
    private readonly System.Windows.Threading.DispatcherTimer timer;
    /// <summary>
    /// Read again on every paint, so each frame goes to whatever window handle the owner currently
    /// supplies.
    /// </summary>
    private readonly Func<nint> handle;
    /// <summary>
    /// Invoked only from Advance, after a frame fails to paint and motion has been stopped; a
    /// failed paint inside Place is reported through its return value instead.
    /// </summary>
    private readonly Action failed;

    internal OverlayMotion(System.Windows.Threading.Dispatcher dispatcher, Func<nint> handle, Action failed, bool enabled)
    {
        this.handle = handle;
        this.failed = failed;
        Enabled = enabled;
        timer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Render, dispatcher) { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) => Tick();
    }

    internal bool Enabled { get; }
    internal bool IsRunning => timer.IsEnabled;
    /// <summary>
    /// Counts every successful SetWindowPos, jumps included, so a count that stays the same while
    /// the dispatcher runs shows that no idle work is being done.
    /// </summary>
    internal int FrameCount { get; private set; }
    /// <summary>
    /// The rectangle last painted successfully; null before the first paint and after Stop, and
    /// Place animates only from a non-null value.
    /// </summary>
    private Rect? current;
    private Rect start, target;
    /// <summary>
    /// Work area of the last placement; an animation is allowed only when the new placement reports
    /// the same four edges.
    /// </summary>
    private NativeMethods.Rect work;
    private long started;

    internal static bool SystemAllowsAnimation =>
        SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast;

    /// <summary>
    /// Returns false only when a paint fails. Example: from 300x100 at X 500 to X 570 with the same
    /// size, the timer starts and true is returned with nothing painted yet, so the first frame
    /// comes on the next tick. From 300x100 to 300x160, Frame(0) is painted at once at the start
    /// position with the taller height.
    /// </summary>
    internal bool Place(int x, int y, int width, int height, NativeMethods.Rect bounds, bool animate)
    {
        var destination = new Rect(x, y, width, height);
        // Any one failed condition (motion disabled, nothing painted yet, another work area, or a
        // distance over the limits) makes the placement go straight to the destination below.
        if (Enabled && animate && current is { } origin && SameWorkArea(work, bounds)
            && Math.Abs(origin.X - x) <= MaxAnimatedDistance && Math.Abs(origin.Y - y) <= 64)
        {
            // A repeat of the target already in flight keeps the running clock, so repeated
            // identical requests do not restart the easing.
            if (timer.IsEnabled && target == destination) return true;
            // Starting from the last painted rectangle lets a retarget in mid-flight continue from
            // where the window is now.
            start = origin;
            target = destination;
            work = bounds;
            started = Stopwatch.GetTimestamp();
            bool moving = start != target;
            if (moving) timer.Start(); else timer.Stop();
            // The && binds before ||, so Paint is skipped only for a same-size move; when the size
            // changes, the grown first frame is painted at once, and a zero-length move paints the
            // destination.
            return moving && start.Size == target.Size || Paint(moving ? Frame(0) : destination);
        }
        // A jump cancels any move still running, so a later tick cannot drag the window back
        // toward an old target.
        timer.Stop();
        target = destination;
        work = bounds;
        return Paint(destination);
    }

    /// <summary>
    /// Position follows a cubic ease-out over MoveMilliseconds. At 30 ms, p = 30/85 ≈ 0.353 and t =
    /// 1 − 0.647³ ≈ 0.729, so a 70 pixel move has covered about 51 pixels.
    /// </summary>
    private Rect Frame(double elapsed)
    {
        var p = Math.Clamp(elapsed / MoveMilliseconds, 0, 1);
        double t = 1 - Math.Pow(1 - p, 3);
        // Keeping the larger size until the resize time ends stops the window from cropping
        // content that is still laid out at the other size.
        double width = elapsed < ResizeMilliseconds ? Math.Max(start.Width, target.Width) : target.Width;
        double height = elapsed < ResizeMilliseconds ? Math.Max(start.Height, target.Height) : target.Height;
        // Keeps a 4 pixel margin inside the work area; the Math.Max keeps the upper bound from
        // falling below the lower one when the window is wider than the work area.
        double x = Math.Clamp(start.X + (target.X - start.X) * t, work.Left + 4,
            Math.Max(work.Left + 4, work.Right - width - 4));
        double y = Math.Clamp(start.Y + (target.Y - start.Y) * t, work.Top + 4,
            Math.Max(work.Top + 4, work.Bottom - height - 4));
        return new Rect(x, y, width, height);
    }

    /// <summary>
    /// Elapsed time comes from the Stopwatch, not from the tick count, so late or dropped ticks
    /// still land on the correct eased position.
    /// </summary>
    private void Tick() => Advance(Stopwatch.GetElapsedTime(started).TotalMilliseconds);

    /// <summary>
    /// Also called directly with a chosen elapsed time, so a frame can be checked without waiting
    /// for the timer.
    /// </summary>
    internal void Advance(double elapsed)
    {
        // The end is reached at ResizeMilliseconds, not MoveMilliseconds, because the size stays
        // enlarged until then; the last frame paints the exact target instead of an eased one.
        bool done = elapsed >= ResizeMilliseconds;
        if (done) timer.Stop();
        // Stop clears the current rectangle before the callback runs, so the next Place jumps
        // rather than animating from a position that never painted.
        if (!Paint(done ? target : Frame(elapsed))) { Stop(); failed(); }
    }

    private bool Paint(Rect rect)
    {
        // Position is rounded and size is rounded up, so a fractional frame is never one pixel too
        // small for its content.
        bool ok = NativeMethods.SetWindowPos(handle(), NativeMethods.HwndTopmost,
            (int)Math.Round(rect.X), (int)Math.Round(rect.Y), (int)Math.Ceiling(rect.Width), (int)Math.Ceiling(rect.Height),
            SwpNoActivate | SwpShowWindow);
        // On failure the current rectangle keeps its last good value.
        if (ok) { current = rect; FrameCount++; }
        return ok;
    }

    /// <summary>
    /// Clearing the current rectangle means the next placement has no origin and is painted
    /// directly.
    /// </summary>
    internal void Stop() { timer.Stop(); current = null; }
    public void Dispose() => Stop();

    private static bool SameWorkArea(NativeMethods.Rect a, NativeMethods.Rect b) =>
        a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom;

    /// <summary>
    /// Opacity is set to the final value before the animation starts; because FillBehavior is Stop,
    /// the element stays at that base value once the animation ends and drops its hold.
    /// </summary>
    internal static void Fade(FrameworkElement element, double from, double to, int milliseconds, Action? completed = null)
    {
        element.Opacity = to;
        var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(milliseconds))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop,
        };
        if (completed is not null)
        {
            // The callback runs when the opacity animation completes; a later BeginAnimation on
            // the same property replaces it before that happens.
            animation.Completed += (_, _) => completed();
        }
        element.BeginAnimation(UIElement.OpacityProperty, animation);
    }

    /// <summary>
    /// Fades in over OpenMilliseconds while sliding from the offset (x, y), by default 3 pixels
    /// down, back to zero.
    /// </summary>
    internal static void Reveal(FrameworkElement element, double x = 0, double y = 3)
    {
        Fade(element, 0, 1, OpenMilliseconds);
        // A new TranslateTransform replaces any earlier transform, so an earlier slide cannot add
        // to this one; its base offset is zero, which is where it rests after the Stop fill
        // behaviour.
        element.RenderTransform = new TranslateTransform();
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var transform = (TranslateTransform)element.RenderTransform;
        transform.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(x, 0, TimeSpan.FromMilliseconds(OpenMilliseconds)) { EasingFunction = ease, FillBehavior = FillBehavior.Stop });
        transform.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(y, 0, TimeSpan.FromMilliseconds(OpenMilliseconds)) { EasingFunction = ease, FillBehavior = FillBehavior.Stop });
    }
}

// A retained outline that animates its own size on content change,
// independent of the native popup timer; content remains actionable while
// geometry is intermediate.
internal sealed class MotionCard : Border
{
    /// <summary>
    /// When false, or before a nonzero size has been recorded, every size change is applied at once
    /// with no animation.
    /// </summary>
    internal bool MotionEnabled { get; set; }
    internal bool ShowMemoryEars { get; set; }
    /// <summary>
    /// Reads the outline's effective Rect, so during an animation it gives the size currently drawn
    /// rather than the final one.
    /// </summary>
    internal Size PaintedSize => outline.Rect.Size;
    private readonly RectangleGeometry outline = new();
    private readonly RectangleGeometry contentClip = new();
    /// <summary>
    /// Size from the previous SizeChanged; zero after construction or ResetMotion, which turns off
    /// animation for the next change.
    /// </summary>
    private Size previous;

    internal MotionCard()
    {
        SizeChanged += (_, _) =>
        {
            var rect = new Rect(0, 0, ActualWidth, ActualHeight);
            // Read before the new value is set; since a WPF property read returns the animated
            // value, a resize in mid-animation starts from the rectangle now shown.
            var old = outline.Rect;
            outline.RadiusX = outline.RadiusY = CornerRadius.TopLeft;
            contentClip.RadiusX = contentClip.RadiusY = CornerRadius.TopLeft;
            var oldContent = contentClip.Rect;
            // The child's coordinates start inside the border and padding, so the clip is shifted
            // back by both to cover the whole card in the child's space.
            var content = new Rect(-BorderThickness.Left - Padding.Left, -BorderThickness.Top - Padding.Top, rect.Width, rect.Height);
            contentClip.Rect = content;
            if (Child is not null) Child.Clip = contentClip;
            // The new rectangle becomes the base value, so each Stop-fill animation below ends
            // exactly on it.
            outline.Rect = rect;
            // Size is animated only when motion is on, the card is shown, a real earlier size
            // exists and the rectangle actually changed.
            if (MotionEnabled && IsVisible && previous.Width > 0 && previous.Height > 0 && old != rect)
            {
                outline.BeginAnimation(RectangleGeometry.RectProperty,
                    new RectAnimation(old, rect, TimeSpan.FromMilliseconds(OverlayMotion.ResizeMilliseconds))
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                        FillBehavior = FillBehavior.Stop,
                    });
                // The clip follows the same easing and duration as the outline, so content never
                // shows outside the drawn card while it resizes.
                contentClip.BeginAnimation(RectangleGeometry.RectProperty,
                    new RectAnimation(oldContent, content, TimeSpan.FromMilliseconds(OverlayMotion.ResizeMilliseconds))
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                        FillBehavior = FillBehavior.Stop,
                    });
            }
            else
            {
                // A fresh hybrid answer, reopen, or motion-off change must show
                // its final physical size immediately; no old outline or clip
                // is held during a separate native jump.
                outline.BeginAnimation(RectangleGeometry.RectProperty, null);
                // Removing both animations lets the base values set above show at once.
                contentClip.BeginAnimation(RectangleGeometry.RectProperty, null);
            }
            previous = rect.Size;
            // The outline is drawn in OnRender, so a redraw is requested after every change to it.
            InvalidateVisual();
        };
    }

    /// <summary>
    /// Returns the card to an unanimated state: the next size change is applied at once, the
    /// outline matches the current size, and any fade or slide left by Reveal or Fade is removed.
    /// </summary>
    internal void ResetMotion()
    {
        previous = default;
        outline.BeginAnimation(RectangleGeometry.RectProperty, null);
        contentClip.BeginAnimation(RectangleGeometry.RectProperty, null);
        outline.Rect = new Rect(0, 0, ActualWidth, ActualHeight);
        // Clearing the opacity animation first is what lets the base value of 1 take effect at
        // once.
        BeginAnimation(UIElement.OpacityProperty, null);
        Opacity = 1;
        RenderTransform = Transform.Identity;
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (ShowMemoryEars) MemoryDropdownVisuals.DrawEars(dc, ActualWidth);
        // Only the left border thickness sets the pen width, and no pen is used when BorderBrush
        // is null; the ears are drawn first, so the card is painted over them.
        dc.DrawGeometry(Background, BorderBrush is null ? null : new Pen(BorderBrush, BorderThickness.Left), outline);
    }
}

/// <summary>
/// Caret offsets at which the self-test publishes a typing hold. An inline hold carries no
/// literal text, so its caret is expected at offset 0, where the hold begins.
/// </summary>
internal static class PublishedPresentation
{
    internal const int Inline = 0;
}

internal static class OverlayMotionSelfTest
{
    // 95th percentile of the repositioning times in the last self-test run, so
    // the diagnostics record can show where the budget gets spent.
    internal static double RepositionP95Ms { get; private set; }

    internal static void Run()
    {
        // Shared mutable state for the test: the suggestion that sessions are built from and the
        // counter read by the cancellation predicate.
        var h = new Holder();
        // The work area returned for point (0, 0); every bounds below are placed relative to it,
        // so the popup starts well inside that area.
        var work = NativeMethods.MonitorMetrics(0, 0).work;
        var prepared = HybridCompletionSelfTest.Suggestion();
        // Ordinary-word bundle: caret adjacent to the typed text, like in a
        // browser field, so the native popup sits directly under the word.
        h.suggestion = prepared with
        {
            CaretBounds = new PhysicalBounds(work.Left + 180, work.Top + 160, 1, 20),
            FieldBounds = new PhysicalBounds(work.Left + 100, work.Top + 100, 700, 350),
            WindowBounds = new PhysicalBounds(work.Left, work.Top, work.Right - work.Left, work.Bottom - work.Top),
        };
        // Foreground window captured before anything is shown, and compared later to prove no
        // animation took focus.
        nint probe = NativeMethods.GetForegroundWindow();
        // The using declaration clears and closes the overlay even when a Require throws.
        using var lifetime = new OverlayLifetime(new SuggestionOverlay("DARK", true));
        var overlay = lifetime.Overlay;
        Require(overlay.InitializeCaptureSafety() && overlay.ShowSuggestion(h.suggestion, 0, 3), "initial_show");
        Require(overlay.DisplaysSuggestion(h.suggestion.SuggestionId), "actionable_during_open");
        // 180 ms is longer than the 120 ms resize time, so any open animation has settled before
        // the reference bounds are taken.
        Pump(180);
        var first = overlay.NativeBoundsForSelfTest();

        // A 70 pixel move is within the 160 pixel limit, so it is expected to animate rather than
        // jump.
        var moved = h.suggestion.CaretBounds with { X = h.suggestion.CaretBounds.X + 70 };
        Require(overlay.RepositionVisible(moved, h.suggestion.FieldBounds, h.suggestion.WindowBounds), "move_started");
        Require(overlay.MotionStateForSelfTest().motion, "move_is_asynchronous");
        Require(overlay.NativeBoundsForSelfTest().X < first.X + 70, "does_not_jump_to_destination");
        // At 30 ms the cubic ease covers about 51 of the 70 pixels, strictly between the bounds
        // checked next.
        overlay.AdvanceMotionForSelfTest(30);
        double intermediate = overlay.NativeBoundsForSelfTest().X;
        Require(intermediate > first.X && intermediate < first.X + 70, "intermediate_position");
        // The retarget comes in mid-flight; the final position must be the sum of both moves, 105
        // pixels from the start, within one pixel.
        moved = moved with { X = moved.X + 35 };
        Require(overlay.RepositionVisible(moved, h.suggestion.FieldBounds, h.suggestion.WindowBounds), "retarget");
        Pump(180);
        Require(Math.Abs(overlay.NativeBoundsForSelfTest().X - first.X - 105) <= 1
            && !overlay.MotionStateForSelfTest().motion, "settles_at_latest_caret");
        // An unchanged frame count across 60 ms of dispatcher time proves the timer stopped once
        // the move settled.
        int frames = overlay.MotionStateForSelfTest().frames;
        Pump(60);
        Require(overlay.MotionStateForSelfTest().frames == frames, "no_idle_animation_work");
        // Track caret motion frame to frame on the same engine/target.
        var tracked = new List<double>();
        // Twenty-four 2 pixel steps with a short pump in between imitate typing; each call is
        // timed to feed RepositionP95Ms.
        for (int i = 0; i < 24; i++)
        {
            moved = moved with { X = moved.X + 2 };
            long at = Stopwatch.GetTimestamp();
            Require(overlay.RepositionVisible(moved, h.suggestion.FieldBounds, h.suggestion.WindowBounds), "rapid_typing_move");
            tracked.Add(Stopwatch.GetElapsedTime(at).TotalMilliseconds);
            Pump(20);
        }
        Pump(180);
        tracked.Sort();
        RepositionP95Ms = tracked[(int)Math.Ceiling(tracked.Count * 0.95) - 1];

        // One very long candidate plus two more forces the popup to grow in both width and height.
        var grown = h.suggestion with
        {
            Candidates = new[]
            {
                h.suggestion.Selected with { ExactCandidate = "AnExtremelyLongRememberedDocumentName.txt" },
                h.suggestion.Selected with { ExactCandidate = "Aneta" },
                h.suggestion.Selected with { ExactCandidate = "Anita" },
            },
            DisplayCandidateIndices = [0, 1, 2], TotalCandidateCount = 3,
        };
        Require(overlay.ShowSuggestion(grown, 0, 3, animateOpen: true), "grow");
        Pump(180);
        var expanded = overlay.NativeBoundsForSelfTest();
        Require(expanded.Height > first.Height && expanded.Width > first.Width, "expanded_dimensions");
        Require(overlay.ShowSuggestion(h.suggestion, 0, 3, animateOpen: true), "shrink");
        var collapsed = overlay.CardSizeForSelfTest();
        // Right after the shrink, the card's target height must still exceed its destination
        // height, which shows the outline is easing down rather than snapping.
        Require(collapsed.target.Height > collapsed.destination.Height, "outline_shrinks_instead_of_jumping");
        Require(overlay.DisplaysSuggestion(h.suggestion.SuggestionId), "new_word_immediately_actionable_during_resize");
        Pump(180);
        var settled = overlay.NativeBoundsForSelfTest();
        Require(Math.Abs(settled.Width - first.Width) <= 1 && Math.Abs(settled.Height - first.Height) <= 1, "shrinks_to_content");
        var recall = HybridCompletionSelfTest.View("a");
        // Recolouring every block gives a light and a dark source, so the reader must keep the
        // source's own colours while the suggestion frame stays dark.
        var white = recall with
        {
            Layout = recall.Layout with
            {
                Blocks = recall.Layout.Blocks.Select(block =>
                    block with { BackgroundColor = "#ffffff", ForegroundColor = "#202124" }).ToArray(),
            },
        };
        var dark = recall with
        {
            Layout = recall.Layout with
            {
                Blocks = recall.Layout.Blocks.Select(block =>
                    block with { BackgroundColor = "#18191b", ForegroundColor = "#f0f0f2" }).ToArray(),
            },
        };
        // Catalog position taken before the source opens; opening and closing must leave it within
        // one pixel.
        var whiteAnchor = overlay.CatalogBoundsForSelfTest();
        Require(overlay.ShowRecallSource(h.Session(white)), "white_source_open");
        Require(overlay.InteractiveReaderForSelfTest!.BlockColors.All(pair => pair.Background == "#ffffff"), "white_source_preserved");
        Require(IntellisenseVisualTheme.IsLight(overlay.MotionStateForSelfTest().source)
            && !IntellisenseVisualTheme.IsLight(overlay.MotionStateForSelfTest().suggestions), "mixed_frame_palette");
        Pump(180);
        Require(Math.Abs(overlay.CatalogBoundsForSelfTest().X - whiteAnchor.X) <= 1,
            "opening_keeps_catalog_anchor");

        // Showing the suggestion again closes the source; the reader must be disarmed at once
        // while the close is still running, without delaying the word.
        Require(overlay.ShowSuggestion(h.suggestion, 0, 3, animateOpen: true), "source_close");
        Require(overlay.InteractiveReaderForSelfTest is null && overlay.MotionStateForSelfTest().closing
            && overlay.DisplaysSuggestion(h.suggestion.SuggestionId), "closing_reader_disarmed_without_delaying_word");
        // Reopening during that close must not be undone when the old close finishes.
        Require(overlay.ShowRecallSource(h.Session(dark)), "reopen_during_close");
        Pump(180);
        Require(overlay.InteractiveReaderForSelfTest is not null && !overlay.MotionStateForSelfTest().closing
            && !IntellisenseVisualTheme.IsLight(overlay.MotionStateForSelfTest().source), "old_close_cannot_remove_new_source");
        Require(overlay.InteractiveReaderForSelfTest!.BlockColors.All(pair => pair.Background == "#18191b"), "dark_source_preserved");
        Require(overlay.ShowSuggestion(h.suggestion, 0, 3, animateOpen: true), "close_again");
        // A longer pump than usual gives the close time to finish before its end state is checked.
        Pump(220);
        Require(!overlay.MotionStateForSelfTest().closing && overlay.InteractiveReaderForSelfTest is null
            && Math.Abs(overlay.CatalogBoundsForSelfTest().X - whiteAnchor.X) <= 1, "close_keeps_catalog_anchor");

        // A far caret move must jump, not sweep across the screen.
        var far = moved with { X = work.Right - 280 };
        // This X is far beyond the 160 pixel limit, so the move must finish with no motion
        // running.
        Require(overlay.RepositionVisible(far, h.suggestion.FieldBounds, h.suggestion.WindowBounds) && !overlay.MotionStateForSelfTest().motion,
            "large_jump_does_not_fly_across_screen");
        // After the jump the catalog keeps its anchor while the source opens and closes.
        var leftFrame = overlay.CatalogBoundsForSelfTest();
        Require(overlay.ShowRecallSource(h.Session(white)), "left_side_source");
        Pump(180);
        Require(Math.Abs(overlay.CatalogBoundsForSelfTest().X - leftFrame.X) <= 1, "left_open_preserves_catalog");
        Require(overlay.ShowSuggestion(h.suggestion, 0, 3, animateOpen: true), "left_source_close");
        Pump(220);
        Require(Math.Abs(overlay.CatalogBoundsForSelfTest().X - leftFrame.X) <= 1, "left_close_preserves_catalog");
        Require(overlay.RepositionVisible(moved with { X = moved.X + 20 }, h.suggestion.FieldBounds, h.suggestion.WindowBounds), "move_before_hide");
        // Clearing right after a move has started must cancel it; nothing may stay visible or
        // actionable after the pump.
        overlay.ClearNow();
        Pump(180);
        Require(!overlay.IsVisible && !overlay.MotionStateForSelfTest().motion && !overlay.DisplaysSuggestion(h.suggestion.SuggestionId),
            "immediate_clear_cancels_all_motion");
        // Every show, move and clear above ran without changing the foreground window captured at
        // the start.
        Require(NativeMethods.GetForegroundWindow() == probe, "animations_never_take_focus");

        // A clear cancels a pending close, and an immediate reshow leaves no
        // stale source card behind.
        Require(overlay.ShowSuggestion(h.suggestion, 0, 3, animateOpen: false) && overlay.ShowRecallSource(h.Session(white)), "show_before_cancelled_close");
        // An open fade is still running when the hard clear comes, and the reshow that follows
        // must not bring the old source card back.
        Require(overlay.ShowSuggestion(h.suggestion, 0, 3, animateOpen: true), "fade_before_clear");
        overlay.ClearNow();
        Require(overlay.ShowSuggestion(h.suggestion, 0, 3, animateOpen: false), "immediate_reshow_after_clear");
        Pump(180);
        Require(overlay.InteractiveReaderForSelfTest is null && !overlay.MotionStateForSelfTest().closing
            && Math.Abs(overlay.NativeBoundsForSelfTest().Width - first.Width) <= 1,
            "cancelled_close_leaves_no_ghost_card");
        var suggestionTheme = IntellisenseVisualTheme.ResolveForSelfTest("DARK", true);
        // Guarded focus transition: pixels remain, actions are revoked at once.
        overlay.ClearAfterFocusGrace();
        Require(overlay.IsVisible && !overlay.DisplaysSuggestion(h.suggestion.SuggestionId),
            "focus_grace_keeps_pixels_but_disarms_immediately");
        // Still visible 1450 ms after the first call, and still disarmed.
        Pump(1450);
        Require(overlay.IsVisible && !overlay.DisplaysSuggestion(h.suggestion.SuggestionId),
            "focus_grace_covers_saved_gmail_gap_without_rearming");
        // The second call must not restart the grace period: 650 ms more, 2100 ms from the first
        // call, is enough to hide the overlay.
        overlay.ClearAfterFocusGrace();
        Pump(650);
        Require(!overlay.IsVisible, "repeated_focus_hints_do_not_extend_grace");
        Require(overlay.ShowSuggestion(h.suggestion, 0, 3, animateOpen: false), "opening_has_no_grace_delay");
        overlay.ClearAfterFocusGrace();
        // A new suggestion shown during the grace period must survive the old timer, checked after
        // a pump longer than the whole period.
        var fresh = h.suggestion with { SuggestionId = "fresh-after-focus" };
        Require(overlay.ShowSuggestion(fresh, 0, 3, animateOpen: false), "refresh_during_focus_grace");
        Pump(2100);
        Require(overlay.IsVisible && overlay.DisplaysSuggestion(fresh.SuggestionId),
            "old_focus_timer_cannot_hide_replacement");
        overlay.ClearAfterFocusGrace();
        // ClearNow hides at once even while a grace period is pending.
        overlay.ClearNow();
        Require(!overlay.IsVisible, "hard_clear_does_not_wait_for_focus_grace");
        // Cancellation becomes authoritative after preparation but before the
        // native and visual transaction. No popup, source, or hold can remain.
        h.presentationChecks = 0;
        Require(!overlay.ShowSuggestion(h.suggestion, 0, 3, animateOpen: false, canPresent: h.Current)
                && !overlay.IsVisible,
            "cancel_during_preparation_never_shows_popup");
        Require(overlay.ShowSuggestion(fresh, 0, 3, animateOpen: false), "fresh_prepare_after_cancellation");
        overlay.ClearAfterFocusGrace();
        // An inline hold with empty text, its caret at offset 0, shown over a pending grace
        // period.
        var hold = new TypingHold("FOCUSED_UIA", "notepad", "hybrid-field", "surface", "epoch", 1, 0,
            PublishedPresentation.Inline, "", 0, 0, h.suggestion.CaretBounds, h.suggestion.FieldBounds,
            h.suggestion.WindowBounds, true, "COMPACT");
        Require(overlay.ShowTypingHold(hold, animateOpen: false), "typing_hold_supersedes_focus_grace");
        Pump(2100);
        Require(overlay.IsTypingAssistVisible, "old_focus_timer_cannot_hide_new_typing_hold");
        // ForSource given white returns the resolved suggestion theme unchanged, and given null
        // returns the DARK suggestion theme unchanged.
        Require(IntellisenseVisualTheme.ForSource(System.Windows.Media.Colors.White, suggestionTheme) == suggestionTheme,
            "source_respects_high_contrast");
        Require(IntellisenseVisualTheme.ForSource(null, IntellisenseVisualTheme.ForSuggestions("DARK")) == IntellisenseVisualTheme.ForSuggestions("DARK"),
            "unknown_palette_retains_galdeto_fallback");

        // Reduced motion is an option on the retained engine, not a fallback;
        // tracking still moves deterministically in one step.
        using var reduced = new OverlayLifetime(new SuggestionOverlay("DARK", false));
        Require(reduced.Overlay.InitializeCaptureSafety() && reduced.Overlay.ShowSuggestion(h.suggestion, 0, 3, animateOpen: false), "reduced_show");
        double origin = reduced.Overlay.NativeBoundsForSelfTest().X;
        Require(reduced.Overlay.RepositionVisible(
            h.suggestion.CaretBounds with { X = h.suggestion.CaretBounds.X + 40 },
            h.suggestion.FieldBounds, h.suggestion.WindowBounds), "reduced_move");
        Require(!reduced.Overlay.MotionStateForSelfTest().motion
            && Math.Abs(reduced.Overlay.NativeBoundsForSelfTest().X - origin - 40) <= 1, "reduced_motion_is_immediate");
    }

    /// <summary>
    /// Runs nested dispatcher frames until the time is up; each frame ends only when an
    /// ApplicationIdle item runs, after higher-priority work such as Render-priority ticks, and the
    /// short sleep keeps the loop from spinning.
    /// </summary>
    private static void Pump(int milliseconds)
    {
        var timer = Stopwatch.StartNew();
        while (timer.ElapsedMilliseconds < milliseconds)
        {
            var frame = new System.Windows.Threading.DispatcherFrame();
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() => frame.Continue = false));
            System.Windows.Threading.Dispatcher.PushFrame(frame);
            Thread.Sleep(2);
        }
    }
    private static void Require(bool condition, string message)
    {
        // The prefix plus the step name identifies which check failed first.
        if (!condition) throw new InvalidOperationException("overlay_motion_" + message);
    }

    private sealed class OverlayLifetime(SuggestionOverlay overlay) : IDisposable
    {
        internal SuggestionOverlay Overlay => overlay;
        /// <summary>
        /// Clears before closing, so no motion or pending timer is left on a window that is being
        /// closed.
        /// </summary>
        public void Dispose()
        {
            overlay.ClearNow();
            overlay.Close();
        }
    }

    private sealed class Holder
    {
        public PreparedSuggestion suggestion = null!;
        public int presentationChecks;
        /// <summary>
        /// Builds a recall session from the current suggestion and its selected candidate, with a
        /// fixed keyboard target and the given source view.
        /// </summary>
        internal RecallSelectionSession Session(RecallSourceView source)
        {
            var target = new KeyboardEpochTarget(0x0b, 0x0c, 0x0d, 0x0e, 0x0f);
            return new RecallSelectionSession(suggestion, suggestion.Selected, 0, source, target, 1, 0, null);
        }
        // The first two checks pass; from the third on the request counts as stale.
        internal bool Current() => ++presentationChecks < 3;
    }
}
