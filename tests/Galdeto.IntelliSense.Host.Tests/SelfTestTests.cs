using Galdeto.IntelliSense.Host;

namespace Galdeto.IntelliSense.Host.Tests;

public sealed class SelfTestTests
{
    [Fact]
    public void TheRunnersWindowlessSelfTestsPass() => Assert.Null(HybridCompletionSelfTest.RunWindowlessChecks());
}
