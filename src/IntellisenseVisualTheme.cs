namespace Galdeto.IntelliSense.Host;

using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

/// <summary>
/// The palette every Galdeto surface draws with. Name is "LIGHT", "DARK" or "HIGH_CONTRAST";
/// surfaces recognise high contrast only by that exact name. IsDark follows the surface colour, so
/// a `with` copy that swaps the surface also swaps IsDark.
/// </summary>
internal sealed record IntellisenseVisualTheme(
    string Name,
    Color Surface,
    Color SelectedSurface,
    Color Text,
    Color MutedText,
    Color Accent,
    Color Border,
    Color KeySurface,
    Color KeyBorder,
    Color Shadow)
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>
    /// The memory popup's palette: navy ink on a pale blue-white surface, blue accent.
    /// </summary>
    internal static readonly IntellisenseVisualTheme Light = new(
        "LIGHT",
        MemoryPopupPalette.SurfaceColor,
        Color.FromRgb(222, 228, 255),
        MemoryPopupPalette.TextColor,
        MemoryPopupPalette.MutedColor,
        MemoryPopupPalette.AccentColor,
        MemoryPopupPalette.BorderColor,
        MemoryPopupPalette.TextColor,
        MemoryPopupPalette.BorderColor,
        MemoryPopupPalette.TextColor);

    /// <summary>
    /// The launcher's dark palette: card surface #162532, border #2A3D4D, text #E6EEF3, muted text
    /// #9BB0BF, keys on the window background #0F1A24. The accent is a lighter tint of the memory
    /// blue so it keeps at least 4.5:1 against the surface.
    /// </summary>
    internal static readonly IntellisenseVisualTheme Dark = new(
        "DARK",
        Color.FromRgb(0x16, 0x25, 0x32),
        Color.FromRgb(0x21, 0x36, 0x4A),
        Color.FromRgb(0xE6, 0xEE, 0xF3),
        Color.FromRgb(0x9B, 0xB0, 0xBF),
        Color.FromRgb(0x7C, 0x95, 0xFF),
        Color.FromRgb(0x2A, 0x3D, 0x4D),
        Color.FromRgb(0x0F, 0x1A, 0x24),
        Color.FromRgb(0x2A, 0x3D, 0x4D),
        Color.FromRgb(0x05, 0x09, 0x0D));

    internal bool IsDark => !IsLight(Surface);

    /// <summary>
    /// A colour is light when black text on it contrasts at least as much as white text.
    /// </summary>
    internal static bool IsLight(Color color) =>
        ReaderSelectionColors.Contrast(color, Colors.Black) >=
        ReaderSelectionColors.Contrast(color, Colors.White);

    /// <summary>
    /// High contrast wins over any requested theme. "LIGHT" and "DARK" are taken as given; "SYSTEM"
    /// and any other value follow the Windows app theme.
    /// </summary>
    internal static IntellisenseVisualTheme Resolve(string? requestedTheme) =>
        ResolveForSelfTest(requestedTheme, SystemParameters.HighContrast);

    internal static IntellisenseVisualTheme ResolveForSelfTest(string? name, bool highContrast)
    {
        if (highContrast)
        {
            return HighContrast();
        }
        return name switch
        {
            "LIGHT" => Light,
            "DARK" => Dark,
            _ => SystemAppsUseLightTheme() ? Light : Dark,
        };
    }

    /// <summary>
    /// The suggestion list takes the requested theme as resolved. It is also the palette that
    /// ForSource keeps when the source gives no usable colour.
    /// </summary>
    internal static IntellisenseVisualTheme ForSuggestions(string? requestedTheme) =>
        Resolve(requestedTheme);

    /// <summary>
    /// The chrome around a source reader follows the source's own background: light for a light
    /// background, dark otherwise. High contrast and an unknown background keep the suggestion
    /// theme unchanged.
    /// </summary>
    internal static IntellisenseVisualTheme ForSource(Color? background, IntellisenseVisualTheme suggestions)
    {
        if (suggestions.Name == "HIGH_CONTRAST" || background is not { } color)
        {
            return suggestions;
        }
        return IsLight(color) ? Light : Dark;
    }

    /// <summary>
    /// Built from the current system colours on each call, so a changed contrast theme is picked
    /// up. Muted text uses the window text colour, since grey text would lower contrast; the
    /// shadow is transparent.
    /// </summary>
    private static IntellisenseVisualTheme HighContrast() => new(
        "HIGH_CONTRAST",
        SystemColors.WindowColor,
        SystemColors.HighlightColor,
        SystemColors.WindowTextColor,
        SystemColors.WindowTextColor,
        SystemColors.HighlightColor,
        SystemColors.WindowTextColor,
        SystemColors.ControlColor,
        SystemColors.WindowTextColor,
        Colors.Transparent);

    /// <summary>
    /// Reads AppsUseLightTheme under the current user's Personalize key. A missing or unreadable
    /// value counts as light, the Windows default.
    /// </summary>
    private static bool SystemAppsUseLightTheme()
    {
        try
        {
            using var personalize = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            return personalize?.GetValue("AppsUseLightTheme") is not int value || value != 0;
        }
        catch
        {
            return true;
        }
    }
}
