using Galdeto.IntelliSense.Host;

namespace Galdeto.IntelliSense.Host.Tests;

public sealed class SelfTestTests
{
    [Fact]
    public void ClipboardTypingFallbackContractHoldsForTheMemoryWordCompletion()
    {
        var template = HybridCompletionSelfTest.Suggestion() with { TypingPresentation = "MEMORY" };
        var emptyField = HybridCompletionSelfTest.Snapshot(template with
        {
            LiteralText = "", ExpectedCaret = 0, ExpectedSelectionStart = 0, ExpectedSelectionEnd = 0,
        });
        ClipboardTypingFallbackSelfTest.AssertContract(template, emptyField);
    }

    [Fact]
    public void MemoryDropdownProtocolHolds() => MemoryDropdownSelfTest.AssertProtocol();

    [Fact]
    public void SourceCaptionProtocolHolds() => SourceCaptionSelfTest.AssertProtocol();

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void CaretStaysInsideTheFieldOnlyWhenItsColumnIsClamped(bool clampCursorColumn, bool inside)
    {
        var suggestion = HybridCompletionSelfTest.Suggestion(clampCursorColumn);
        var field = suggestion.FieldBounds;
        Assert.Equal(inside, suggestion.CaretBounds.X + suggestion.CaretBounds.Width <= field.X + field.Width);
    }

    [Fact]
    public void FixtureCandidateFitsItsCaretAndItsSourceView()
    {
        var suggestion = HybridCompletionSelfTest.Suggestion();
        var candidate = suggestion.Selected;
        var view = HybridCompletionSelfTest.View("a");
        Assert.True(candidate.ValidForCaret(suggestion.ExpectedCaret));
        Assert.Equal(suggestion.LiteralText[..candidate.ReplacementStart] + "Jane", candidate.ApplyExact(suggestion.LiteralText));
        Assert.Equal(candidate.ExactCandidate, view.SelectedText(view.SuggestedSegmentCount));
        Assert.Equal("Jane Sample", view.ExactText[view.KeyboardRange(2).Start..view.KeyboardRange(2).End]);
        Assert.Equal(
            new[] { view.OccurrenceHandle, HybridCompletionSelfTest.View("b").OccurrenceHandle },
            candidate.EffectiveRecallSources.Select(source => source.OccurrenceHandle));
        Assert.Throws<ArgumentOutOfRangeException>(() => HybridCompletionSelfTest.View("c"));
    }
}
