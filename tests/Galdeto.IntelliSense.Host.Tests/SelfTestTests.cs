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
}
