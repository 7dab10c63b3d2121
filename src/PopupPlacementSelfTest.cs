/*
 * Runs a visual self-test that opens the suggestion overlay and checks where it is placed. Run
 * starts a WPF Application, calls AssertVisual, prints {"visual":true} and returns 0. Any failed
 * check throws instead, with a message beginning popup_placement_. AssertVisual tries eight
 * setups: two themes, with and without contrast, and the popup above or below the caret. For each
 * one it shows, grows, reopens and switches the card, checks placement after each step, and then
 * confirms that the foreground window and focus did not change.
 */
using System.Windows.Threading;
using System.Text.Json;

namespace Galdeto.IntelliSense.Host;

internal static class PopupPlacementSelfTest
{
    internal static int Run()
    {
        NativeMethods.EnsurePerMonitorV2();
        // OnExplicitShutdown keeps the Application running when overlays close between iterations.
        // The default WPF mode would shut down when the last window closes.
        _ = new System.Windows.Application
        {
            ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown
        };
        AssertVisual();
        Console.Out.WriteLine(JsonSerializer.Serialize(new { visual = true }));
        return 0;
    }

    internal static void AssertVisual()
    {
        // The work area is the rectangle every position and bounds check below is measured against.
        var work = NativeMethods.MonitorMetrics(0, 0).work;
        var baseSuggestion = HybridCompletionSelfTest.Suggestion(clampCursorColumn: false);
        foreach (var theme in new[] { "LIGHT", "DARK" })
        {
            foreach (var contrast in new[] { false, true })
            {
                foreach (var above in new[] { true, false })
                {
                    // In the above case the caret sits 112 px above the work-area bottom, which
                    // leaves little room below. In the below case it sits 80 px under the top,
                    // which leaves little room above.
                    var caret = new PhysicalBounds(
                        work.Left + 240,
                        above ? work.Bottom - 112 : work.Top + 80,
                        1,
                        19);
                    var suggestion = baseSuggestion with
                    {
                        TypingPresentation = "MEMORY",
                        CaretBounds = caret,
                        FieldBounds = caret with { Width = 700, Height = 44 },
                        WindowBounds = new PhysicalBounds(
                            work.Left, work.Top,
                            work.Right - work.Left, work.Bottom - work.Top)
                    };
                    var overlay = new SuggestionOverlay(theme, contrast);
                    try
                    {
                        // These values are captured before anything is shown, so the
                        // focus_preserved check can compare them afterwards.
                        var before = NativeMethods.GetForegroundWindow();
                        var beforeFocus = NativeMethods.ForegroundFocus(before);
                        Require(overlay.InitializeCaptureSafety(), "capture_safety");
                        Require(
                            overlay.ShowSuggestion(
                                suggestion, 0, 1, null, false, false, null),
                            "cold_show");
                        AssertBounds(overlay, caret, work, above, "cold");
                        // Invoking an empty action at ApplicationIdle waits until the dispatcher
                        // has run its higher-priority work, including layout, so the second check
                        // sees the bounds after layout.
                        overlay.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
                        AssertBounds(overlay, caret, work, above, "cold_after_layout");

                        // The phrase is 46 characters, so five copies joined by spaces give 234
                        // characters, which makes a much larger card.
                        var longText = string.Join(" ", Enumerable.Repeat("Delivery reference and collection instructions", 5));
                        var expanded = suggestion with
                        {
                            SuggestionId = "larger-card",
                            Candidates = new[]
                            {
                                baseSuggestion.Selected with
                                {
                                    ExactCandidate = longText,
                                    ExactReplacement = longText,
                                    RemainingSuffix = longText,
                                    MemoryPresentation = null,
                                    Category = "OTHER"
                                }
                            }
                        };
                        Require(
                            overlay.ShowSuggestion(expanded, 0, 1, null, false, false, null),
                            "grow");
                        // The grown card is measured only after the overlay's motion has been
                        // advanced by 120.
                        overlay.AdvanceMotionForSelfTest(120);
                        AssertBounds(overlay, caret, work, above, "grown");
                        // Clearing and then showing the original suggestion checks that a smaller
                        // card opened after a larger one is still placed correctly.
                        overlay.ClearNow();
                        Require(
                            overlay.ShowSuggestion(suggestion, 0, 1, null, false, false, null),
                            "reopen_smaller");
                        AssertBounds(overlay, caret, work, above, "reopened");
                        // The hold reuses the same caret, field and window bounds, so the recall
                        // button is anchored where the suggestion was.
                        var hold = new TypingHold(
                            "FOCUSED_UIA", "notepad", "hybrid-field",
                            suggestion.SurfaceId, suggestion.FieldEpoch, 1L, 0L, 0, "", 0, 0,
                            caret, suggestion.FieldBounds, suggestion.WindowBounds,
                            false, "MEMORY");
                        var buttonRecall = new FieldRecallPresentation(
                            Guid.NewGuid().ToString(), "Family names", true, false, hold);
                        Require(overlay.ShowFieldRecall(buttonRecall), "category_button");
                        Require(
                            overlay.ShowSuggestion(
                                expanded, 0, 1, null, false, false, null),
                            "button_to_picker");
                        overlay.AdvanceMotionForSelfTest(120);
                        AssertBounds(overlay, caret, work, above, "button_to_picker");
                        // This runs only in the below case. The caret moves to 330 px above the
                        // bottom, which leaves enough room below for the small card, so the side
                        // is still expected to be below. Three wrapped long candidates then need
                        // more height than that, so the expected side switches to above.
                        if (!above)
                        {
                            var lowCaret = caret with { Y = work.Bottom - 330 };
                            var lowSuggestion = suggestion with
                            {
                                CaretBounds = lowCaret,
                                FieldBounds = lowCaret with { Width = 700, Height = 44 }
                            };
                            Require(
                                overlay.ShowSuggestion(
                                    lowSuggestion, 0, 1, null, false, false, null),
                                "small_below");
                            overlay.AdvanceMotionForSelfTest(120);
                            AssertBounds(overlay, lowCaret, work, false, "small_below");
                            var wrapped = lowSuggestion with
                            {
                                Candidates = Enumerable.Range(0, 3)
                                    .Select(index => expanded.Selected with
                                    {
                                        LiteralId = "wrapped-" + index
                                    })
                                    .ToArray(),
                                DisplayCandidateIndices = new[] { 0, 1, 2 },
                                TotalCandidateCount = 3
                            };
                            Require(
                                overlay.ShowSuggestion(
                                    wrapped, 0, 3, null, false, false, null),
                                "grow_beyond_below_space");
                            overlay.AdvanceMotionForSelfTest(120);
                            AssertBounds(overlay, lowCaret, work, true,
                                "measured_side_switch");
                        }
                        // Showing, growing and switching the overlay must leave the same window in
                        // the foreground with the same focus.
                        Require(
                            NativeMethods.GetForegroundWindow() == before &&
                            NativeMethods.ForegroundFocus(before) == beforeFocus,
                            "focus_preserved");
                    }
                    finally
                    {
                        // Closing in finally means a failed check does not leave an overlay window
                        // open.
                        overlay.Close();
                    }
                }
            }
        }
    }

    private static void AssertBounds(
        SuggestionOverlay overlay,
        PhysicalBounds caret,
        NativeMethods.Rect work,
        bool above,
        string stage)
    {
        // Native bounds must stay inside the work area, while the catalog bounds are the ones
        // tested against the caret.
        var native = overlay.NativeBoundsForSelfTest();
        var catalog = overlay.CatalogBoundsForSelfTest();
        // The three rectangles are serialized once and appended to the bounds failure messages, so
        // a failure shows the values it checked.
        var evidence = JsonSerializer.Serialize(new { caret, catalog, native });
        Require(overlay.LastPlacementAbove == above, stage + "_side");
        Require(native.X >= work.Left && native.X + native.Width <= work.Right &&
            native.Y >= work.Top && native.Y + native.Height <= work.Bottom,
            stage + "_screen_bounds:" + evidence);
        // The catalog must not overlap the caret line. Above, its bottom must be at or above
        // caret.Y. Below, its top must be at or below caret.Y + caret.Height; with a caret at
        // work.Top + 80 and height 19, that is work.Top + 99.
        Require(above
                ? catalog.Y + catalog.Height <= caret.Y
                : catalog.Y >= caret.Y + caret.Height,
            stage + "_text_uncovered:" + evidence);
    }

    private static void Require(bool condition, string name)
    {
        // A failure becomes an exception named after the stage, for example
        // popup_placement_cold_show, so Run never returns a non-zero code.
        if (!condition)
        {
            throw new InvalidOperationException("popup_placement_" + name);
        }
    }
}
