/*
 * Self-checks for the memory dropdown. AssertProtocol serializes a JSON metadata object, parses it
 * with MemoryPresentation.Parse, and checks which fields survive and when a candidate loses its
 * context after its recall source changes. AssertVisual drives a live SuggestionOverlay through
 * several candidate sets built from one basis suggestion. It checks row text, width, placement
 * inside the work area, icon layout per kind and high-contrast colours, and writes optional PNG
 * snapshots next to the output path. AssertInteraction runs on the email set and records the
 * actions the overlay raises through PopupActionRequested. A failed Require throws
 * InvalidOperationException named "memory_dropdown_" plus the check name.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;

namespace Galdeto.IntelliSense.Host;

internal static class MemoryDropdownSelfTest
{
    internal static void AssertProtocol()
    {
        // The candidate's RecallSourceIdentity is used both as the wire sourceIdentity and as the
        // expected identity, so the baseline parse matches.
        var candidate = HybridCompletionSelfTest.Suggestion(false).Selected;
        var wire = new JsonObject
        {
            ["kind"] = "PERSON",
            ["component"] = "GIVEN_NAME",
            ["sourceIdentity"] = candidate.RecallSourceIdentity,
            ["contextText"] = "Anna Maria Kowalska"
        };
        // The lambda serializes wire again on every call, so each change made to wire below is
        // seen by the next parse.
        Func<MemoryPresentation?> parse = () =>
            MemoryPresentation.Parse(JsonSerializer.SerializeToElement(wire), candidate.RecallSourceIdentity);
        // A null here means the valid baseline was rejected; it throws under its own name instead
        // of going through Require.
        var parsed = parse() ?? throw new InvalidOperationException("memory_metadata_parse");
        candidate = candidate with { MemoryPresentation = parsed };
        Require(parsed.ContextFor(candidate) == "Anna Maria Kowalska", "context_same_source");
        // EffectiveRecallSources must hold at least two entries; switching to the second one must
        // clear the attached presentation.
        Require(candidate.WithRecallSource(candidate.EffectiveRecallSources[1]).MemoryPresentation == null,
            "source_switch_drops_previous_context");
        // Staying on the same source but changing its OccurrenceHandle must also clear the
        // presentation.
        Require(candidate.WithRecallSource(candidate.EffectiveRecallSources[0] with
        {
            OccurrenceHandle = "other-occurrence"
        }).MemoryPresentation == null, "same_source_different_occurrence_drops_context");
        var replacement = candidate.ExactReplacement;
        // 161 characters is one more than the 160 limit that StringValue applies to contextText.
        // The object still parses, but with ContextText null, and the candidate's ExactReplacement
        // stays as it was.
        wire["contextText"] = new string('x', 161);
        var bounded = parse();
        Require(bounded != null && bounded.ContextText == null
            && candidate.ExactReplacement == replacement, "bounded_context_no_insertion_authority");
        // A newline is a control character, so StringValue rejects it and only the context is
        // dropped.
        wire["contextText"] = "unsafe\nline";
        bounded = parse();
        Require(bounded != null && bounded.ContextText == null, "control_characters_omitted");
        // An identity mismatch makes Parse return null for the whole object, not just for one
        // field.
        wire["sourceIdentity"] = "foreign-source";
        Require(parse() == null, "foreign_context_omitted");
        // With the identity restored, a GENERAL_NAME object without component or contextText must
        // still parse, with both of those null.
        wire["sourceIdentity"] = candidate.RecallSourceIdentity;
        wire["kind"] = "GENERAL_NAME";
        wire.Remove("component");
        wire.Remove("contextText");
        bounded = parse();
        Require(bounded != null && bounded.Kind == "GENERAL_NAME" && bounded.Component == null
            && bounded.ContextText == null, "general_name_neutral_metadata");
    }

    internal static void AssertVisual(
        SuggestionOverlay overlay,
        PreparedSuggestion basis,
        string? output)
    {
        PreparedCandidate Candidate(string text, string kind, string? context = null,
            string? component = null)
        {
            return basis.Selected with
            {
                ExactCandidate = text,
                ExactReplacement = text,
                RemainingSuffix = text,
                ExpectedPrefix = "",
                ExpectedReplacedText = "",
                ReplacementStart = 0,
                ReplacementEnd = 0,
                ExpectedPostCaret = text.Length,
                LiteralId = "preview-" + kind + "-" + text.Length,
                DisplaySource = "Messages",
                ApplicationId = "",
                ObservedAt = DateTimeOffset.UtcNow.AddDays(-1).ToString("O"),
                MemoryPresentation = new MemoryPresentation(
                    kind, component, basis.Selected.RecallSourceIdentity, context)
            };
        }

        // Shows every candidate in order with row 0 selected. It requires a successful render, row
        // texts equal to each ExactCandidate in order, and a catalog at least 360 wide. For output
        // "run.txt" the snapshot is "run.memory-address.png".
        PreparedSuggestion Show(string name, PreparedCandidate[] candidates)
        {
            var suggestion = basis with
            {
                Candidates = candidates,
                SelectedIndex = 0,
                ExpectedCaret = 0,
                LiteralText = "",
                ExpectedSelectionStart = 0,
                ExpectedSelectionEnd = 0,
                DisplayCandidateIndices = Enumerable.Range(0, candidates.Length).ToArray(),
                TotalCandidateCount = candidates.Length
            };
            Require(overlay.ShowSuggestion(suggestion, 0, candidates.Length), name + "_render");
            Require(overlay.VisualHoldStateForSelfTest().Rows.Select(row => row.Text)
                .SequenceEqual(candidates.Select(row => row.ExactCandidate)),
                name + "_exact_primary_values");
            var bounds = overlay.CatalogBoundsForSelfTest();
            Require(bounds is not null && bounds.Width >= 360d, name + "_width");
            if (output is not null)
                overlay.RenderInspectionPng(
                    Path.ChangeExtension(output, "memory-" + name + ".png"));
            return suggestion;
        }

        var address = Show("address", new[]
        {
            Candidate("48 Harbor Lane", "POSTAL_ADDRESS", "Apt 3B, Portland, OR 97209",
                "ADDRESS_LINE_1"),
            Candidate("212 Maple Street", "POSTAL_ADDRESS", "San Francisco, CA 94103",
                "ADDRESS_LINE_1")
        });
        Require(address.Selected.ExactReplacement == "48 Harbor Lane",
            "address_line_one_unchanged");
        // The caret sits 40 left of the right edge and 30 above the bottom of the work area, which
        // leaves little room below. The check only requires that the native window stays inside
        // that work area.
        var monitor = NativeMethods.MonitorMetrics(0d, 0d).work;
        var nearBottom = address with
        {
            CaretBounds = new PhysicalBounds(monitor.Right - 40d, monitor.Bottom - 30d, 1d, 20d),
            FieldBounds = new PhysicalBounds(monitor.Right - 300d, monitor.Bottom - 150d, 280d, 130d)
        };
        Require(overlay.ShowSuggestion(nearBottom, 0, 2), "above_edge_render");
        var nativeBounds = overlay.NativeBoundsForSelfTest();
        Require(nativeBounds.X >= monitor.Left && nativeBounds.X + nativeBounds.Width <= monitor.Right
            && nativeBounds.Y >= monitor.Top
            && nativeBounds.Y + nativeBounds.Height <= monitor.Bottom, "bounded_to_work_area");
        if (output is not null)
            overlay.RenderInspectionPng(Path.ChangeExtension(output, "memory-above.png"));

        var apartment = Show("apartment", new[]
        {
            Candidate("Apt 3B", "POSTAL_ADDRESS", "48 Harbor Lane, Apt 3B, Portland, OR 97209",
                "ADDRESS_LINE_2")
        });
        Require(apartment.Selected.ExactReplacement == "Apt 3B", "apartment_separate");
        Show("name", new[]
        {
            Candidate("Anna", "PERSON", "Anna Maria Kowalska", "GIVEN_NAME"),
            Candidate("Sarah", "PERSON", "Sarah Chen", "GIVEN_NAME")
        });
        var email = Show("email", new[]
        {
            Candidate("sarah@studio.example", "EMAIL"),
            Candidate("s.chen@example.com", "EMAIL")
        });
        // Interaction runs while the email set is showing; afterwards the set is re-rendered with
        // the selection moved by one row.
        AssertInteraction(overlay, email, output);
        Require(overlay.ShowSuggestion(email.Navigate(1), 1, 2), "navigation_render");
        if (output is not null)
            overlay.RenderInspectionPng(Path.ChangeExtension(output, "memory-navigated.png"));
        Show("code", new[]
        {
            Candidate("PKG-9A72-4061", "IDENTIFIER"),
            Candidate("git switch feature/memory-ui", "COMMAND")
        });
        Show("unicode", new[]
        {
            Candidate("Łukasz Żółkiewicz", "PERSON"),
            Candidate("東京都渋谷区神宮前一丁目", "POSTAL_ADDRESS")
        });
        Show("remembered-text", new[]
        {
            Candidate("Alder Freight", "GENERAL_NAME"),
            Candidate("Summer Sale", "GENERAL_NAME")
        });
        // The same fifteen kinds that Parse accepts, so every icon variant is laid out at least
        // once.
        foreach (var kind in new[]
        {
            "PERSON",
            "POSTAL_ADDRESS",
            "EMAIL",
            "PHONE",
            "COMMAND",
            "URL",
            "FILE",
            "PATH",
            "DATE",
            "DATE_TIME",
            "TIME",
            "IDENTIFIER",
            "ORGANIZATION",
            "GENERAL_NAME",
            "UNKNOWN"
        })
        {
            var standaloneTheme = new MemoryDropdownVisuals(
                IntellisenseVisualTheme.Light);
            var row = standaloneTheme.Row(Candidate("Value", kind), true, "Source", 1, 1);
            // Each row is measured at width 344 with unbounded height; it must fit that width and
            // be at least 58 tall.
            row.Measure(new Size(344d, double.PositiveInfinity));
            row.Arrange(new Rect(0d, 0d, 344d, row.DesiredSize.Height));
            Require(row.DesiredSize.Width <= 344d && row.DesiredSize.Height >= 58d,
                "icon_layout_" + kind);
        }
        // In this theme the selected row must use the system highlight brush for its background
        // and its text.
        var contrast = new MemoryDropdownVisuals(
            IntellisenseVisualTheme.ResolveForSelfTest("LIGHT", true)).Row(
            Candidate("48 Harbor Lane", "POSTAL_ADDRESS"), true, "Source", 1, 1);
        Require(contrast.Background is SolidColorBrush background
            && background.Color == SystemColors.HighlightColor,
            "high_contrast_system_selection");
        // Relies on the row's child being a Grid that holds exactly one nested Grid; Single throws
        // if that shape changes.
        var contrastGrid = ((Grid)contrast.Child).Children.OfType<Grid>().Single();
        var contrastText = contrastGrid.Children.OfType<TextBlock>().First();
        Require(contrastText.Foreground is SolidColorBrush foreground
            && foreground.Color == SystemColors.HighlightTextColor,
            "high_contrast_selection_text");
    }

    private static void Require(bool condition, string name)
    {
        if (!condition)
            throw new InvalidOperationException("memory_dropdown_" + name);
    }

    private static void AssertInteraction(
        SuggestionOverlay overlay,
        PreparedSuggestion suggestion,
        string? output)
    {
        // Each raised action is stored as a tuple; the finally block unsubscribes so later use of
        // the overlay adds nothing here.
        var actions = new List<(string Action, string Id, int Index)>();
        Action<string, string, int> record = (action, id, index) => actions.Add((action, id, index));
        overlay.PopupActionRequested += record;
        try
        {
            var hwnd = new WindowInteropHelper(overlay).Handle;
            // No-activate must be set and transparent must be clear, so the window takes mouse
            // input without taking focus.
            var extended = (long)NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE);
            Require((extended & NativeMethods.WS_EX_NOACTIVATE) != 0
                && (extended & NativeMethods.WS_EX_TRANSPARENT) == 0, "mouse_without_activation");
            // This key must open the item menu without raising any action.
            Require(overlay.HandlePopupMenuKey(93) && overlay.PopupMenuOpen,
                "keyboard_menu");
            Require(actions.Count == 0, "menu_does_not_insert");
            if (output is not null)
                overlay.RenderInspectionPng(
                    Path.ChangeExtension(output, "memory-item-menu.png"));
            // One step down in the menu and the following key must produce exactly one action:
            // hide, for the selected row's index.
            Require(overlay.HandlePopupMenuKey(NativeMethods.VK_DOWN) && overlay.HandlePopupMenuKey(13),
                "keyboard_hide");
            var hide = actions.Single();
            Require(hide == ("hide", suggestion.SuggestionId, suggestion.SelectedIndex), "exact_row_hide");
            actions.Clear();
            // Buttons are found by automation name; Single throws if none or several match.
            Buttons(overlay).Single(button =>
                AutomationProperties.GetName(button) == "Pause suggestions or open Settings")
                .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if (output is not null)
                overlay.RenderInspectionPng(
                    Path.ChangeExtension(output, "memory-popup-menu.png"));
            // This key must close the menu and raise nothing.
            Require(overlay.HandlePopupMenuKey(27) && !overlay.PopupMenuOpen
                && actions.Count == 0, "escape_menu_only");
            Buttons(overlay).Single(button =>
                AutomationProperties.GetName(button) == "Dismiss · Esc")
                .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            var close = actions.Single();
            // Dismiss reports the suggestion id with index -1, not the selected row.
            Require(close == ("dismiss", suggestion.SuggestionId, -1), "close_identity");
            actions.Clear();
            var bounds = overlay.CatalogBoundsForSelfTest();
            // A downward wheel delta 12 pixels inside the catalog's top-left corner must be
            // consumed and raise "next". The same delta at a point far outside must return false.
            Require(overlay.HandlePopupMouseWheel(
                new NativeMethods.Point { X = (int)bounds.X + 12, Y = (int)bounds.Y + 12 }, -120),
                "wheel_owned");
            Require(actions.Single().Action == "next", "wheel_browse");
            Require(!overlay.HandlePopupMouseWheel(
                new NativeMethods.Point { X = -32000, Y = -32000 }, -120), "outside_wheel_passthrough");
            // The notice carries "undo-id", and its Restore button must report that id with index
            // -1.
            overlay.ShowSuggestionPreferenceNotice(suggestion, null, "HIDDEN", "undo-id");
            if (output is not null)
                overlay.RenderInspectionPng(Path.ChangeExtension(output, "memory-undo.png"));
            actions.Clear();
            Buttons(overlay).Single(button =>
                AutomationProperties.GetName(button) == "Restore this suggestion")
                .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            var restore = actions.Single();
            Require(restore == ("restore", "undo-id", -1), "undo_identity");
            overlay.ClosePopupMenu();
        }
        finally
        {
            overlay.PopupActionRequested -= record;
        }
    }

    /// <summary>
    /// Depth-first walk of the visual tree that yields the node itself when it is a Button and then
    /// its descendants, so buttons nested inside buttons are also returned.
    /// </summary>
    private static IEnumerable<Button> Buttons(DependencyObject root)
    {
        if (root is Button button)
            yield return button;
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            foreach (var child in Buttons(VisualTreeHelper.GetChild(root, index)))
                yield return child;
    }
}
