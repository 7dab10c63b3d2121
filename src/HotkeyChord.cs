namespace Galdeto.IntelliSense.Host;

internal sealed record HotkeyChord(int Key, bool Control, bool Alt, bool Shift, bool Windows)
{
    internal string DisplayLabel
    {
        get
        {
            var parts = new[] { Control ? "Ctrl" : null, Alt ? "Alt" : null, Shift ? "Shift" : null, Windows ? "Win" : null, Key switch
            {
                32 => "Space",
                >= 0x70 and <= 0x7B => $"F{Key - 0x70 + 1}",
                _ => ((char)Key).ToString(),
            } };
            return string.Join("+", parts.Where(part => part != null));
        }
    }

    /// <summary>
    /// Modifier states must equal the flags exactly, so an extra held modifier rejects the press;
    /// either Win key counts.
    /// </summary>
    internal bool Matches(uint key)
        => key == Key && NativeMethods.Modifier(0x11) == Control && NativeMethods.Modifier(0x12) == Alt
        && NativeMethods.Modifier(0x10) == Shift && (NativeMethods.Modifier(0x5B) || NativeMethods.Modifier(0x5C)) == Windows;

    /// <summary>
    /// Valid is one key (a letter A–Z, a digit, Space or F1–F12) with at least one of Ctrl, Alt,
    /// Shift and Win, each part once, joined by '+' in any order and case. Blank text, an empty,
    /// unknown or repeated part, or no key is invalid, although Parse reads those with defaults.
    /// </summary>
    internal static bool IsValid(string value)
    {
        var tokens = value.ToUpperInvariant().Split('+', StringSplitOptions.TrimEntries);
        if (tokens.Any(part => part.Length == 0) || tokens.Distinct(StringComparer.Ordinal).Count() != tokens.Length)
        {
            return false;
        }
        var keys = tokens.Where(part => part is not ("CTRL" or "ALT" or "SHIFT" or "WIN")).ToArray();
        if (keys.Length != 1 || (keys[0].Length == 1 && !char.IsAsciiLetterOrDigit(keys[0][0])))
        {
            return false;
        }
        // Parse reads an unknown key as Space, so a key read as Space must have been written so.
        var chord = Parse(value);
        return (chord.Key != 0x20 || keys[0] == "SPACE") && (chord.Control || chord.Alt || chord.Shift || chord.Windows);
    }

    internal static HotkeyChord Parse(string value)
    {
        // Blank input means Ctrl+Shift+Space; tokens ignore case and order, and the last
        // non-modifier token is the key.
        var tokens = (string.IsNullOrWhiteSpace(value) ? "CTRL+SHIFT+SPACE" : value).ToUpperInvariant()
            .Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var control = tokens.Contains("CTRL");
        var alt = tokens.Contains("ALT");
        var shift = tokens.Contains("SHIFT");
        var windows = tokens.Contains("WIN");
        var keyToken = tokens.LastOrDefault(part => part is not ("CTRL" or "ALT" or "SHIFT" or "WIN")) ?? "SPACE";
        // Unknown tokens such as "F13" or "TAB" fall back to Space; "a" becomes 'A' (0x41) and
        // "F5" becomes 0x74.
        var key = keyToken switch
        {
            "SPACE" => 0x20, { Length: 1 } when char.IsLetterOrDigit(keyToken[0]) => keyToken[0],
            _ when keyToken.StartsWith('F') && int.TryParse(keyToken[1..], out var number) && number is >= 1 and <= 12 => 0x70 + number - 1,
            _ => 0x20,
        };
        return new HotkeyChord(key, control, alt, shift, windows);
    }
}
