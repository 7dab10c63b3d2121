/*
 * Renders the settings window into PNG screenshots in the given directory and checks its layout,
 * throwing an InvalidOperationException with a reason code when any check fails. Run builds the
 * window from a fixed initial state. It then applies sample states and captures each page at three
 * scales, in a narrow size and in high contrast. Last, it walks keyboard focus and prints a JSON
 * summary. Select and Save both call Drain first, so that queued dispatcher work finishes before
 * elements are looked up or rendered. The window is closed in a finally block whether or not a
 * check threw.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Galdeto.IntelliSense.Host;

internal static class SettingsPreview
{
    /// <summary>
    /// Returns 0 on success and throws on every failed check, so there is no non-zero return path.
    /// </summary>
    internal static int Run(string directory)
    {
        Directory.CreateDirectory(directory);
        NativeMethods.EnsurePerMonitorV2();
        // With OnExplicitShutdown, closing the preview window does not end the Application on its
        // own.
        Application application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        List<string> commands = [];
        TrayControlInitialState state = new(
            "OFF", true, "ALT+CTRL+M", "CTRL+SHIFT+SPACE", false, true, "READY", "READY",
            "1.0.0", "REQUIRED", "TRIAL_ACTIVE", true,
            DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeSeconds(), 0L, "NONE");
        // The command callback only records the command name; the check after the narrow-layout
        // pass requires this list to be empty.
        WritingControlWindow window = new(state, (command, _) => commands.Add(command), true, false);
        try
        {
            window.Show();
            // Lets the initial show and layout finish before any state is pushed into the window.
            Drain();
            window.ApplyState(null, null, null, null, null, null, null, null, "READY", null, null);
            window.ApplyMemoryTypes([], false);
            window.ApplyHiddenSuggestions([], false);
            window.ApplyDesktopState(true, [], "CURRENT", "1.0.0", false);
            // Any of these names that still resolves in the window's name scope fails the run.
            string[] retired = ["SummonShortcutBox", "RememberShortcutBox", "ShortcutsExpander"];
            foreach (string id in retired)
            {
                if (window.FindName(id) is not null)
                {
                    throw new InvalidOperationException("retired_settings_control_present");
                }
            }
            if (!window.AccessibilityContractForSelfTest || !window.PlainLanguageContractForSelfTest)
            {
                throw new InvalidOperationException("settings_accessibility_failed");
            }
            // Each scale is multiplied by 100 and formatted without decimals for the file name, so
            // 1.5 on the Privacy page gives "privacy-150.png".
            double[] scales = [1, 1.5, 2];
            foreach (double scale in scales)
            {
                foreach (string page in new[] { "Suggestions", "Privacy", "App" })
                {
                    Select(window, page);
                    Save(window, directory, $"{page.ToLowerInvariant()}-{scale * 100:0}.png", scale);
                }
            }
            Select(window, "Suggestions");
            // The direct casts throw if a named element is missing or has another type, which also
            // fails the preview.
            Expander suggestionTypesExpander = (Expander)window.FindName("SuggestionTypesExpander");
            suggestionTypesExpander.IsExpanded = true;
            Save(window, directory, "suggestion-types.png", 1);
            ScrollViewer suggestionsPage = (ScrollViewer)window.FindName("SuggestionsPage");
            suggestionsPage.ScrollToEnd();
            Save(window, directory, "suggestion-types-bottom.png", 1);
            suggestionTypesExpander.IsExpanded = false;
            // A single hidden item is shown and captured; the error flag is then set for one
            // capture and cleared again.
            window.ApplyHiddenSuggestions(
                [new WritingControlWindow.HiddenSuggestionItem(
                    "example",
                    "example@mail.example")],
                false);
            Expander hiddenExpander = (Expander)window.FindName("HiddenSuggestionsExpander");
            hiddenExpander.IsExpanded = true;
            suggestionsPage.ScrollToTop();
            Save(window, directory, "hidden-suggestions.png", 1);
            window.ApplyHiddenSuggestions([], true);
            Save(window, directory, "hidden-suggestions-error.png", 1);
            window.ApplyHiddenSuggestions([], false);
            hiddenExpander.IsExpanded = false;
            // Each call passes nulls except for the fields being varied, and the screenshot is
            // named for the resulting look. The last call restores "READY" before the narrow pass.
            window.ApplyState(true, null, null, null, null, null, null, null, null, null, null);
            Save(window, directory, "paused.png", 1);
            window.ApplyState(false, null, null, null, null, null, null, "RAM_ONLY", null, null, null);
            Save(window, directory, "save-error.png", 1);
            window.ApplyState(null, null, null, null, null, null, null, "READY", null, null, null);
            // At 520×460, every page must fit without horizontal scrolling. If a page scrolls
            // vertically, ScrollToEnd must move the offset away from 0.
            window.Width = 520;
            window.Height = 460;
            foreach (string page in new[] { "Suggestions", "Privacy", "App" })
            {
                Select(window, page);
                 ScrollViewer pageView = (ScrollViewer)window.FindName(page + "Page");
                Save(window, directory, page.ToLowerInvariant() + "-narrow.png", 1);
                if (pageView.ScrollableWidth != 0)
                {
                    throw new InvalidOperationException("settings_horizontal_overflow");
                }
                if (pageView.ScrollableHeight > 0)
                {
                    pageView.ScrollToEnd();
                    Save(window, directory, page.ToLowerInvariant() + "-narrow-bottom.png", 1);
                    if (pageView.VerticalOffset == 0)
                    {
                        throw new InvalidOperationException("settings_scroll_failed");
                    }
                }
                // High contrast is switched on for one capture and off again, so the next page
                // starts in the normal theme.
                IntellisenseHubWindowSupport.ApplyHighContrastForSelfTest(window, true);
                Save(window, directory, page.ToLowerInvariant() + "-high-contrast.png", 1);
                IntellisenseHubWindowSupport.ApplyHighContrastForSelfTest(window, false);
            }
            // An empty list shows that none of the state changes or captures above sent a command
            // through the callback.
            if (commands.Count != 0)
            {
                throw new InvalidOperationException("settings_preview_mutated_preferences");
            }
            Select(window, "Suggestions");
            suggestionTypesExpander.IsExpanded = true;
            Drain();
            ((RadioButton)window.FindName("SuggestionsNavigation")).Focus();
            // The flag is sticky through |=, so focus landing on WritingHelpToggle at any of the
            // 20 steps counts, even if focus later moves past it.
            bool keyboardReachedToggle = false;
            for (int traversal = 0; traversal < 20; traversal++)
            {
                if (Keyboard.FocusedElement is UIElement focused)
                {
                    focused.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                }
                keyboardReachedToggle |= Keyboard.FocusedElement == window.FindName("WritingHelpToggle");
            }
            if (!keyboardReachedToggle)
            {
                throw new InvalidOperationException("settings_keyboard_toggle_unreachable");
            }
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                ok = true,
                pages = 3,
                accessibility = true,
                plainLanguage = true,
                keyboard = true,
                scales = new[] { 100, 150, 200 }
            }));
            return 0;
        }
        finally
        {
            // AllowClose runs before Close on every exit path, including when a check threw.
            window.AllowClose();
            window.Close();
        }
    }

    /// <summary>
    /// Checks the page's navigation radio button, then drains the dispatcher. It removes any
    /// opacity animation on the page's ScrollViewer by passing null, which lets the local value of
    /// 1 take effect. The capture therefore shows the page fully opaque and scrolled to the top.
    /// </summary>
    private static void Select(WritingControlWindow window, string page)
    {
        ((RadioButton)window.FindName(page + "Navigation")).IsChecked = true;
        Drain();
        ScrollViewer view = (ScrollViewer)window.FindName(page + "Page");
        view.BeginAnimation(UIElement.OpacityProperty, null);
        view.Opacity = 1;
        view.ScrollToTop();
        window.UpdateLayout();
    }

    /// <summary>
    /// Renders only the window's content, not its frame. Pixel size is the actual size times the
    /// scale, rounded up, at 96 × scale DPI, so 800×600 DIPs at 1.5 gives a 1200×900 bitmap at 144
    /// DPI. File.Create overwrites an existing file of the same name.
    /// </summary>
    private static void Save(Window window, string directory, string name, double scale)
    {
        Drain();
        window.UpdateLayout();
        FrameworkElement view = (FrameworkElement)window.Content;
        RenderTargetBitmap bitmap = new((int)Math.Ceiling(view.ActualWidth * scale),
            (int)Math.Ceiling(view.ActualHeight * scale), 96 * scale, 96 * scale,
            PixelFormats.Pbgra32);
        bitmap.Render(view);
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream stream = File.Create(Path.Combine(directory, name));
        encoder.Save(stream);
    }

    private static void Drain()
    {
        // A synchronous Invoke at ApplicationIdle returns only after the work queued at higher
        // priorities, such as layout and rendering, has run.
        Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
    }
}
