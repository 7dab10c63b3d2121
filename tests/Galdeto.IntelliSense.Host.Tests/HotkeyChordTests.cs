using Galdeto.IntelliSense.Host;

namespace Galdeto.IntelliSense.Host.Tests;

public sealed class HotkeyChordTests
{
    [Theory]
    [InlineData("alt + ctrl + m", true)]
    [InlineData("Space+Ctrl", true)]
    [InlineData("SPACE", false)]
    [InlineData("CTRL+SHIFT", false)]
    [InlineData("CTRL+", false)]
    [InlineData("CTRL+CTRL+A", false)]
    [InlineData("CTRL+TAB", false)]
    [InlineData("CTRL+É", false)]
    public void ShortcutNeedsOneKnownKeyAndAModifier(string value, bool valid)
    {
        Assert.Equal(valid, HotkeyChord.IsValid(value));
    }

    [Theory]
    [InlineData("", 0x20, "Ctrl+Shift+Space")]
    [InlineData("alt+ctrl+m", 'M', "Ctrl+Alt+M")]
    [InlineData("WIN+SHIFT+F5", 0x74, "Shift+Win+F5")]
    [InlineData("CTRL+TAB", 0x20, "Ctrl+Space")]
    public void ParseReadsTheKeyAndModifiersAndLabelsThemInFixedOrder(string value, int key, string label)
    {
        var chord = HotkeyChord.Parse(value);

        Assert.Equal(key, chord.Key);
        Assert.Equal(label, chord.DisplayLabel);
    }
}
