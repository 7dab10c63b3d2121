using System.Text.Json;
using Galdeto.IntelliSense.Host;

namespace Galdeto.IntelliSense.Host.Tests;

public sealed class UniversalWritingCoordinatorTests
{
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Theory]
    [InlineData("{\"a\":\"abc\"}", false, "abc")]
    [InlineData("{\"a\":\"abcd\"}", false, null)]
    [InlineData("{\"a\":\"\"}", false, null)]
    [InlineData("{\"a\":\"\"}", true, "")]
    [InlineData("{\"a\":5}", true, null)]
    [InlineData("[\"a\"]", true, null)]
    public void TextAcceptsOnlyABoundedStringAndEmptyOnlyWhenAllowed(string json, bool allowEmpty, string? expected)
    {
        Assert.Equal(expected, UniversalWritingCoordinator.Text(Json(json), "a", 3, allowEmpty));
    }

    [Theory]
    [InlineData("{\"a\":null}", true, null)]
    [InlineData("{\"a\":\"x\"}", true, "x")]
    [InlineData("{\"a\":\"\"}", false, null)]
    public void OptionalTextTreatsAbsenceAsValidAndAMalformedValueAsAbsentOnlyWhenLenient(string json, bool valid, string? expected)
    {
        var element = Json(json);

        // A JSON null counts as absent and valid. An empty string under a limit of 2 fails
        // TryOptionalText, yet OptionalText still yields null.
        Assert.Equal(valid, UniversalWritingCoordinator.TryOptionalText(element, "a", 2, out var text));
        Assert.Equal(expected, text);
        Assert.Equal(expected, UniversalWritingCoordinator.OptionalText(element, "a", 2));
    }

    [Theory]
    [InlineData("recall-handle:1 · Chrome", true)]
    [InlineData("\ud83d\ude00 source", true)]
    [InlineData("", false)]
    [InlineData("a\nb", false)]
    public void ProtocolTextSafeRefusesEmptyAndControlText(string value, bool safe)
    {
        Assert.Equal(safe, UniversalWritingCoordinator.ProtocolTextSafe(value));
    }

    [Fact]
    public void ProtocolTextSafeRefusesLoneSurrogates()
    {
        // A high surrogate with nothing after it and a low surrogate with nothing before it are
        // each refused.
        Assert.False(UniversalWritingCoordinator.ProtocolTextSafe("a" + (char)0xD83D));
        Assert.False(UniversalWritingCoordinator.ProtocolTextSafe((char)0xDE00 + "a"));
    }

    [Theory]
    [InlineData("{\"b\":{\"x\":-10.5,\"y\":20,\"width\":0,\"height\":18,\"coordinateSpace\":\"GLOBAL_PHYSICAL_PIXELS\"}}", true)]
    [InlineData("{\"b\":{\"x\":\"1\",\"y\":2,\"width\":3,\"height\":4}}", false)]
    [InlineData("{\"b\":{\"x\":1,\"y\":2,\"width\":-3,\"height\":4}}", false)]
    [InlineData("{\"b\":[1,2,3,4]}", false)]
    public void BoundsReadsFiniteCoordinatesAndANonNegativeSize(string json, bool parsed)
    {
        var bounds = UniversalWritingCoordinator.Bounds(Json(json), "b");

        // Zero width and a negative x pass; a negative size, a string coordinate or an array does
        // not.
        Assert.Equal(parsed ? new PhysicalBounds(-10.5, 20, 0, 18) : null, bounds);
    }

    [Theory]
    [InlineData("the qu", 6, 4, 6, "qu", true)]
    [InlineData("the qu", 5, 4, 6, "qu", false)]
    [InlineData("the qa", 6, 4, 6, "qu", false)]
    [InlineData("the qu", 6, 5, 8, "u??", false)]
    public void RangeMatchesNeedsTheCaretAndTheExactReplacedTextInsideTheField(
        string text, int caret, int start, int end, string replaced, bool matches)
    {
        // Only the replaced text and its start and end vary between rows. A match needs the caret
        // exactly at the end, the field text at that range equal to it, and the range inside the
        // 6-character field; 5..8 runs past it.
        var candidate = new PreparedCandidate("l1", "f", "v", "quick", "quick", replaced, start, end, 9, true,
            replaced, "ick", "WORD", "LOCAL", "", "app", "2026-01-01T00:00:00Z", 1);

        Assert.Equal(matches, UniversalWritingCoordinator.RangeMatches(Snapshot(text, caret), candidate, 6));
    }

    [Fact]
    public void ReversingACorrectionRestoresTheTokenAndKeepsTheTypedBoundary()
    {
        var lease = new CorrectionReversalLease("a1", "field", "uia-field", "epoch", 1, 2, "u", "you", " ",
            0, 3, 4, "you there", "signature", "native_edit", 1, 1000);

        Assert.Equal(("u there", 2), CorrectionTextTransaction.Reverse(lease));
        // Setting the boundary to a comma, which does not match the space after "you" in "you
        // there", makes Reverse return null. In the valid case the caret lands at 2, the length of
        // "u" plus the one-character boundary.
        Assert.Null(CorrectionTextTransaction.Reverse(lease with { Boundary = "," }));
    }

    private static UiaSnapshot Snapshot(string text, int caret) => new(
        1, 2, 3, "app", "resource", "field", "carrier", "Edit", "ControlType.Edit", "EDIT", "GENERAL",
        "PLAIN", "en", "en", "en", "UIA", "ORDINARY", "NONE", false, true, false, text, caret, caret, caret,
        null, null, null, null, null, null, null, null, null, null, null, null, "FULL", false, "state", "geometry");
}
