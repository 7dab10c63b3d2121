/*
 * Chooses the background, foreground and border colors for a reader selection highlight. High
 * contrast mode uses the system highlight colors. Otherwise the fill depends on textSelection, and
 * the border is whichever of the palette text color or white contrasts more with the background.
 */
using System.Windows.Media;

namespace Galdeto.IntelliSense.Host;

internal sealed record ReaderSelectionColors(
    Color Background,
    Color Foreground,
    Color Border)
{
    internal static ReaderSelectionColors ForBackground(
        Color background,
        bool highContrast,
        bool textSelection = false)
    {
        if (highContrast)
            return new ReaderSelectionColors(
                System.Windows.SystemColors.HighlightColor,
                System.Windows.SystemColors.HighlightTextColor,
                System.Windows.SystemColors.WindowTextColor);
        // A tie keeps the palette text color.
        var border = Contrast(MemoryPopupPalette.TextColor, background) >=
                         Contrast(Colors.White, background)
            ? MemoryPopupPalette.TextColor
            : Colors.White;
        return textSelection
            ? new ReaderSelectionColors(
                MemoryPopupPalette.AccentColor,
                Colors.White,
                border)
            : new ReaderSelectionColors(
                MemoryPopupPalette.GoldColor,
                MemoryPopupPalette.TextColor,
                border);
    }

    /// <summary>
    /// Returns the WCAG contrast ratio, which runs from 1 for equal colors to 21 for black on
    /// white: (1 + 0.05) / (0 + 0.05). Argument order does not matter because the lighter luminance
    /// is always the numerator.
    /// </summary>
    internal static double Contrast(Color first, Color second)
    {
        // Converts an 8-bit sRGB channel to linear light.
        static double Linear(byte channel)
        {
            var value = channel / 255.0;
            return value <= 0.04045
                ? value / 12.92
                : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        static double Luminance(Color color) =>
            0.2126 * Linear(color.R) +
            0.7152 * Linear(color.G) +
            0.0722 * Linear(color.B);
        var firstLuminance = Luminance(first);
        var secondLuminance = Luminance(second);
        return (Math.Max(firstLuminance, secondLuminance) + 0.05) /
               (Math.Min(firstLuminance, secondLuminance) + 0.05);
    }
}
