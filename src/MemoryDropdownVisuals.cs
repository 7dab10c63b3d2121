/*
 * Builds the WPF pieces of a suggestion dropdown: a header, one bordered row per candidate, and
 * two filled shapes drawn just above the popup's top edge. Each row stacks the candidate value, an
 * optional context line and an optional source line next to an icon badge and a "Tab" key hint,
 * and it sets an automation name that combines these parts. Brushes come from the fixed
 * MemoryPopupPalette unless the theme is named "HIGH_CONTRAST", in which case the theme's own
 * colors are used. MemoryPopupPalette also maps a base theme to a light reader theme.
 */
namespace Galdeto.IntelliSense.Host;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

internal sealed class MemoryDropdownVisuals
{
    /// <summary>
    /// Width limits for callers to read; the row texts cap themselves separately with MaxWidth 428.
    /// </summary>
    internal const double MinimumWidth = 360;
    internal const double MaximumWidth = 560;

    private readonly IntellisenseVisualTheme theme;
    /// <summary>
    /// This is an exact name match, and every brush choice below branches on it.
    /// </summary>
    private bool HighContrast => theme.Name == "HIGH_CONTRAST";
    /// <summary>
    /// In high contrast each access builds a new brush from the theme colors; otherwise the shared
    /// frozen palette brushes are returned.
    /// </summary>
    internal Brush Background => HighContrast ? new SolidColorBrush(theme.Surface) : Surface;
    internal Brush Border => HighContrast ? new SolidColorBrush(theme.Border) : MemoryPopupPalette.Border;
    internal Brush MutedText => HighContrast ? new SolidColorBrush(theme.MutedText) : Muted;

    internal MemoryDropdownVisuals(IntellisenseVisualTheme theme)
    {
        this.theme = theme;
    }

    /// <summary>
    /// Both the icon and the label use MutedText, so the header follows the high-contrast switch;
    /// the icon is not hit-testable, so it takes no mouse input.
    /// </summary>
    internal FrameworkElement Header()
    {
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 5, 10, 10) };
        header.Children.Add(new System.Windows.Shapes.Path {
                Data = Geometry.Parse("M1,14 L2,2 L8,6 Q12,4 16,6 L22,2 L23,14 Q12,22 1,14 Z"),
                Fill = MutedText, Width = 16, Height = 14, Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false });
        header.Children.Add(new TextBlock {
                Text = "Remembered by Galdeto", FontFamily = BodyFont, FontSize = 11.5,
                FontWeight = FontWeights.SemiBold, Foreground = MutedText });
        return header;
    }

    /// <summary>
    /// The selected flag switches the ink, the background, the badge alpha and the key-hint
    /// visibility, while position and total feed only the automation id and name.
    /// </summary>
    internal Border Row(PreparedCandidate candidate, bool selected, string source, int position, int total)
    {
        Brush ink = HighContrast
            ? new SolidColorBrush(selected ? SystemColors.HighlightTextColor : theme.Text) : Navy;
        Brush sourceInk = HighContrast ? ink : selected ? GoldInk : Muted;
        // A null MemoryPresentation falls back to the candidate's Category, and that kind picks
        // both the font and the icon.
        string presentationKind = candidate.MemoryPresentation?.Kind ?? candidate.Category;
        // These kinds get the monospace CodeFont, and every other kind gets BodyFont.
        bool code = presentationKind == "EMAIL" || presentationKind == "URL"
            || presentationKind == "FILE" || presentationKind == "PATH"
            || presentationKind == "COMMAND" || presentationKind == "IDENTIFIER";
        // With LineHeight 20 and MaxHeight 108, the value wraps to about five lines before the
        // word ellipsis trims it, and the tooltip keeps the full text.
        var value = new TextBlock {
            Text = candidate.ExactCandidate,
            FontFamily = code ? CodeFont : BodyFont, FontSize = 14.5,
            FontWeight = FontWeights.SemiBold, Foreground = ink,
            TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.WordEllipsis,
            MaxHeight = 108, LineHeight = 20, MaxWidth = 428, ToolTip = candidate.ExactCandidate
        };
        var text = new Grid { VerticalAlignment = VerticalAlignment.Center };
        // The id suffix is the row position, so the value text of each row gets a distinct id.
        AutomationProperties.SetAutomationId(value, "GaldetoSuggestionText-" + position);
        text.RowDefinitions.Add(new() { Height = GridLength.Auto });
        text.Children.Add(value);
        // This is null when MemoryPresentation is null, and null or whitespace-only context adds
        // no row.
        string securityContext = candidate.MemoryPresentation?.ContextFor(candidate);
        if (!string.IsNullOrWhiteSpace(securityContext)) {
            text.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var context = new TextBlock {
                Text = securityContext, FontFamily = BodyFont, FontSize = 12,
                Foreground = ink, Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = securityContext, MaxWidth = 428
            };
            Grid.SetRow(context, 1);
            text.Children.Add(context);
        }
        if (source.Length > 0) {
            text.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var detail = new TextBlock {
                Text = source, FontFamily = BodyFont, FontSize = 10.5, Foreground = sourceInk,
                Margin = new Thickness(0, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = source, MaxWidth = 428
            };
            // Count - 1 puts the source in grid row 1 when there is no context line and in row 2
            // when there is one.
            Grid.SetRow(detail, text.RowDefinitions.Count - 1);
            text.Children.Add(detail);
        }
        // An alpha of 105 when selected, rather than 190 out of 255, lets more of the gold
        // background show through the badge.
        var badge = new Border {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(8),
            Background = HighContrast ? Brushes.Transparent
                : new SolidColorBrush(Color.FromArgb(selected ? (byte)105 : (byte)190, 255, 255, 255)),
            Child = Icon(presentationKind, ink), Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Hidden rather than Collapsed keeps the key's column width reserved, so the text column
        // stays the same width when the selection moves.
        var key = new Border {
            CornerRadius = new CornerRadius(5),
            Background = HighContrast ? ink : Navy, Padding = new Thickness(7, 3, 7, 4),
            Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Visibility = selected ? Visibility.Visible : Visibility.Hidden,
            Child = new TextBlock {
                Text = "Tab", FontFamily = BodyFont, FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = HighContrast ? new SolidColorBrush(theme.SelectedSurface) : Brushes.White
            }
        };
        // The columns are badge (auto), text (star, taking the rest) and key (auto); the badge
        // stays in the default column 0.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Grid.SetColumn(text, 1); Grid.SetColumn(key, 2);
        grid.Children.Add(badge); grid.Children.Add(text); grid.Children.Add(key);
        var border = new Border {
            Padding = new Thickness(10, 9, 10, 9), Margin = new Thickness(0, 1, 0, 1),
            CornerRadius = new CornerRadius(9),
            Background = !selected ? Brushes.Transparent
                : HighContrast ? new SolidColorBrush(theme.SelectedSurface) : Gold,
            Child = grid, MinHeight = 58
        };
        // The automation name is attached to the outer border, so the whole row is announced as
        // one item.
        string visibleText = candidate.ExactCandidate;
        // Reads, for example, "value. 2 of 5. Context: … . Source: … ." Key hints are added only
        // for the selected row. Context is left out when it has no visible row, and source when it
        // is empty.
        AutomationProperties.SetName(border, visibleText + ". " + position
            + " of " + total + "." + (string.IsNullOrWhiteSpace(securityContext) ? ""
            : " Context: " + securityContext + ".") + (source.Length == 0 ? ""
            : " Source: " + source + ".") + (selected ? " Selected. Press Tab to insert this value."
            + " Right opens its source." : ""));
        return border;
    }

    /// <summary>
    /// Maps a kind to stroke-only path data drawn in a 24x24 box, which the Viewbox scales down to
    /// 17x17; any kind not listed gets the default shape.
    /// </summary>
    private static Viewbox Icon(string kind, Brush ink)
    {
        string path = kind switch {
            "PERSON" => "M16,7 A4,4 0 1 1 8,7 A4,4 0 1 1 16,7 M4,21 L4,19 C4,12 20,12 20,19 L20,21",
            "GENERAL_NAME" => "M4,6 L20,6 M4,12 L16,12 M4,18 L19,18",
            "POSTAL_ADDRESS" => "M12,22 C10,19 4,13 4,9 A8,8 0 1 1 20,9 C20,13 14,19 12,22 M15,9 A3,3 0 1 1 9,9 A3,3 0 1 1 15,9",
            "EMAIL" => "M2,5 L22,5 L22,19 L2,19 Z M2,5 L12,13 L22,5",
            "PHONE" => "M5,2 L9,7 L7,10 Q9,15 14,17 L17,15 L22,19 Q20,24 15,21 Q3,17 2,7 Q1,3 5,2 Z",
            "COMMAND" => "M3,5 L9,11 L3,17 M12,18 L21,18",
            "URL" => "M9,15 L15,9 M8,10 L5,13 C0,18 6,24 11,19 L14,16 M10,8 L13,5 C18,0 24,6 19,11 L16,14",
            "FILE" or "PATH" => "M5,2 L14,2 L20,8 L20,22 L5,22 Z M14,2 L14,8 L20,8 M8,13 L16,13 M8,17 L16,17",
            "DATE" or "DATE_TIME" => "M3,5 L21,5 L21,21 L3,21 Z M3,10 L21,10 M7,2 L7,7 M17,2 L17,7 M8,14 L10,14 M14,14 L16,14",
            "TIME" => "M22,12 A10,10 0 1 1 2,12 A10,10 0 1 1 22,12 M12,5 L12,12 L17,15",
            "IDENTIFIER" => "M3,3 L12,3 L22,13 L13,22 L3,12 Z M8,7 L8,8",
            "ORGANIZATION" => "M4,22 L4,3 L20,3 L20,22 Z M9,22 L9,17 L15,17 L15,22 M8,7 L10,7 M14,7 L16,7 M8,12 L10,12 M14,12 L16,12",
            _ => "M5,2 L19,2 L19,22 L12,17 L5,22 Z"
        };
        return new Viewbox { Width = 17, Height = 17, Child = new Path {
            Data = Geometry.Parse(path), Stroke = ink, StrokeThickness = 1.65,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round, Width = 24, Height = 24
        }};
    }

    /// <summary>
    /// The translate puts the shapes' origin at width - 77, near the right edge, and the negative y
    /// values draw them above the top edge at y = 0. Pop undoes the transform, so the
    /// DrawingContext is left as it was found.
    /// </summary>
    internal static void DrawEars(DrawingContext dc, double width)
    {
        dc.PushTransform(new TranslateTransform(width - 77, 0));
        dc.DrawGeometry(Blue, null, Geometry.Parse("M0,4 L3,-14 Q3,-17 6,-15 L21,0 L32,0 L47,-15 Q50,-17 50,-13 L53,4 Z"));
        dc.DrawGeometry(Pink, null, Geometry.Parse("M6,-10 L7,1 L17,1 Z M45,-10 L36,1 L47,1 Z"));
        dc.Pop();
    }

    /// <summary>
    /// Each font string lists a fallback family after the preferred one.
    /// </summary>
    private static readonly FontFamily BodyFont = new FontFamily(
        "Segoe UI Variable Text, Segoe UI");
    private static readonly FontFamily CodeFont = new FontFamily(
        "Cascadia Mono, Consolas");
    private static readonly Brush Navy = MemoryPopupPalette.Text;
    private static readonly Brush Muted = MemoryPopupPalette.Muted;
    private static readonly Brush GoldInk = Solid("#5B4300");
    private static readonly Brush Surface = MemoryPopupPalette.Surface;
    private static readonly Brush Gold = MemoryPopupPalette.Selection;
    private static readonly Brush Blue = MemoryPopupPalette.Accent;
    private static readonly Brush Pink = Solid("#FF93BC");
    /// <summary>
    /// Freezing makes the shared static brushes immutable, so WPF can use them from any thread
    /// without copying them.
    /// </summary>
    private static SolidColorBrush Solid(string hex)
    {
        SolidColorBrush brush = new((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}

internal static class MemoryPopupPalette
{
    /// <summary>
    /// A high-contrast theme is returned unchanged; any other theme is copied with the "with"
    /// expression, so the properties not listed here keep the basis values.
    /// </summary>
    internal static IntellisenseVisualTheme ReaderTheme(IntellisenseVisualTheme basis)
    {
        return basis.Name == "HIGH_CONTRAST" ? basis : basis with {
            Name = "LIGHT", Surface = SurfaceColor,
            SelectedSurface = Color.FromRgb(222, 228, 255), Border = BorderColor,
            Text = TextColor, MutedText = MutedColor, Accent = AccentColor,
            KeySurface = TextColor, KeyBorder = BorderColor
        };
    }

    /// <summary>
    /// The palette brushes are frozen for the same reason as in MemoryDropdownVisuals.Solid.
    /// </summary>
    private static SolidColorBrush Solid(Color color)
    {
        SolidColorBrush brush = new(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The points are in relative coordinates, so the gradient runs from top to bottom of whatever
    /// element it fills.
    /// </summary>
    private static LinearGradientBrush Gradient(Color top, Color bottom)
    {
        LinearGradientBrush brush = new(top, bottom,
            new Point(0, 0), new Point(0, 1));
        brush.Freeze();
        return brush;
    }

    internal static readonly Color TextColor = Color.FromRgb(14, 20, 71);
    internal static readonly Color MutedColor = Color.FromRgb(90, 100, 168);
    internal static readonly Color AccentColor = Color.FromRgb(63, 91, 255);
    internal static readonly Color GoldColor = Color.FromRgb(255, 194, 58);
    internal static readonly Color SurfaceColor = Color.FromRgb(247, 248, 255);
    internal static readonly Color BorderColor = Color.FromRgb(205, 211, 240);
    internal static readonly Brush Text = Solid(TextColor);
    internal static readonly Brush Muted = Solid(MutedColor);
    internal static readonly Brush Accent = Solid(AccentColor);
    internal static readonly Brush Border = Solid(BorderColor);
    /// <summary>
    /// Used as the row surface and background when high contrast is off.
    /// </summary>
    internal static readonly Brush Surface = Gradient(
        SurfaceColor, Color.FromRgb(233, 237, 255));
    /// <summary>
    /// Fills the selected row, running from GoldColor at the top to a deeper shade at the bottom.
    /// </summary>
    internal static readonly Brush Selection = Gradient(
        GoldColor, Color.FromRgb(255, 178, 30));
}
