using System.Text.Json;
using Galdeto.IntelliSense.Host;

namespace Galdeto.IntelliSense.Host.Tests;

public sealed class UniversalWritingCoordinatorTests
{
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Theory]
    [InlineData("{\"a\":\"abc\"}", 3, false, "abc")]
    [InlineData("{\"a\":\"abcd\"}", 3, false, null)]
    [InlineData("{\"a\":\"\"}", 3, false, null)]
    [InlineData("{\"a\":\"\"}", 3, true, "")]
    [InlineData("{\"a\":5}", 3, true, null)]
    [InlineData("{\"a\":null}", 3, true, null)]
    [InlineData("{}", 3, true, null)]
    [InlineData("[\"a\"]", 3, true, null)]
    public void TextAcceptsOnlyABoundedStringAndEmptyOnlyWhenAllowed(string json, int maximum, bool allowEmpty, string? expected)
    {
        Assert.Equal(expected, UniversalWritingCoordinator.Text(Json(json), "a", maximum, allowEmpty));
    }

    [Theory]
    [InlineData("{}", true, null)]
    [InlineData("{\"a\":null}", true, null)]
    [InlineData("{\"a\":\"x\"}", true, "x")]
    [InlineData("{\"a\":\"\"}", false, null)]
    [InlineData("{\"a\":7}", false, null)]
    [InlineData("{\"a\":\"xyz\"}", false, null)]
    public void OptionalTextTreatsAbsenceAsValidAndAMalformedValueAsAbsentOnlyWhenLenient(string json, bool valid, string? expected)
    {
        var element = Json(json);

        Assert.Equal(valid, UniversalWritingCoordinator.TryOptionalText(element, "a", 2, out var text));
        Assert.Equal(expected, text);
        Assert.Equal(expected, UniversalWritingCoordinator.OptionalText(element, "a", 2));
    }

    [Theory]
    [InlineData("recall-handle:1 · Chrome", true)]
    [InlineData("\ud83d\ude00 source", true)]
    [InlineData("", false)]
    [InlineData("a\tb", false)]
    [InlineData("a\nb", false)]
    [InlineData("a\u0000", false)]
    [InlineData("a\u200e", true)]
    public void ProtocolTextSafeRefusesEmptyAndControlText(string value, bool safe)
    {
        Assert.Equal(safe, UniversalWritingCoordinator.ProtocolTextSafe(value));
    }

    [Fact]
    public void ProtocolTextSafeRefusesLoneSurrogates()
    {
        Assert.False(UniversalWritingCoordinator.ProtocolTextSafe("a" + (char)0xD83D));
        Assert.False(UniversalWritingCoordinator.ProtocolTextSafe((char)0xDE00 + "a"));
        Assert.False(UniversalWritingCoordinator.ProtocolTextSafe(new string([(char)0xD83D, 'a'])));
    }

    [Theory]
    [InlineData("{\"b\":{\"x\":-10.5,\"y\":20,\"width\":0,\"height\":18,\"coordinateSpace\":\"GLOBAL_PHYSICAL_PIXELS\"}}", true)]
    [InlineData("{\"b\":{\"x\":1,\"y\":2,\"width\":3}}", false)]
    [InlineData("{\"b\":{\"x\":1,\"y\":2,\"width\":-3,\"height\":4}}", false)]
    [InlineData("{\"b\":{\"x\":\"1\",\"y\":2,\"width\":3,\"height\":4}}", false)]
    [InlineData("{\"b\":[1,2,3,4]}", false)]
    [InlineData("{}", false)]
    public void BoundsReadsFiniteCoordinatesAndANonNegativeSize(string json, bool parsed)
    {
        var bounds = UniversalWritingCoordinator.Bounds(Json(json), "b");

        Assert.Equal(parsed ? new PhysicalBounds(-10.5, 20, 0, 18) : null, bounds);
    }

    [Theory]
    [InlineData(100u, 100u, true)]
    [InlineData(99u, 100u, false)]
    [InlineData(5u, 0xFFFFFFF0u, true)]
    [InlineData(0xFFFFFFF0u, 5u, false)]
    [InlineData(0x90000000u, 0u, true)]
    public void FocusEventTimesCompareAcrossTickWrapAndAnUnknownStartBoundsNothing(uint eventTime, uint startedAt, bool atOrAfter)
    {
        Assert.Equal(atOrAfter, UniversalWritingCoordinator.NativeObjectFocusAtOrAfterEpoch(eventTime, startedAt));
    }

    [Theory]
    [InlineData(12L, 11L, 13, true)]
    [InlineData(11L, 11L, 13, false)]
    [InlineData(12L, 99L, 13, false)]
    [InlineData(12L, 11L, 99, false)]
    public void FocusEventMatchesOnlyTheTargetsFocusedWindowRootAndProcess(long hwnd, long root, int processId, bool matches)
    {
        var target = new KeyboardEpochTarget(11, 12, 13, 14, 15);

        Assert.Equal(matches, UniversalWritingCoordinator.NativeObjectFocusMatchesCurrentTarget(target, hwnd, root, processId));
        Assert.False(UniversalWritingCoordinator.NativeObjectFocusMatchesCurrentTarget(null, hwnd, root, processId));
    }

    [Fact]
    public void ReannouncementIsTheSameObjectWhateverItsEpochAndTime()
    {
        var first = new NativeObjectFocusEventStamp("e1", 12, 11, 13, -4, 7, 21, 100);

        Assert.True(UniversalWritingCoordinator.NativeObjectFocusReannouncesSameObject(first, first with { EpochId = "e2", EventTime = 900 }));
        Assert.False(UniversalWritingCoordinator.NativeObjectFocusReannouncesSameObject(first, first with { ChildId = 8 }));
        Assert.False(UniversalWritingCoordinator.NativeObjectFocusReannouncesSameObject(first, first with { Hwnd = 99 }));
        Assert.False(UniversalWritingCoordinator.NativeObjectFocusReannouncesSameObject(null, first));
    }

    [Theory]
    [InlineData("the qu", 6, 4, 6, "qu", true)]
    [InlineData("the qu", 5, 4, 6, "qu", false)]
    [InlineData("the qa", 6, 4, 6, "qu", false)]
    [InlineData("the qu", 6, 5, 8, "u??", false)]
    [InlineData("the qu", 6, 6, 6, "", true)]
    public void RangeMatchesNeedsTheCaretAndTheExactReplacedTextInsideTheField(
        string text, int caret, int start, int end, string replaced, bool matches)
    {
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
        Assert.Null(CorrectionTextTransaction.Reverse(lease with { Boundary = "," }));
    }

    private static UiaSnapshot Snapshot(string text, int caret) => new(
        1, 2, 3, "app", "resource", "field", "carrier", "Edit", "ControlType.Edit", "EDIT", "GENERAL",
        "PLAIN", "en", "en", "en", "UIA", "ORDINARY", "NONE", false, true, false, text, caret, caret, caret,
        null, null, null, null, null, null, null, null, null, null, null, null, "FULL", false, "state", "geometry");
}
