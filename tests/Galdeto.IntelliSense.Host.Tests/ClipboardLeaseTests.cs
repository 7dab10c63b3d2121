using Galdeto.IntelliSense.Host;

namespace Galdeto.IntelliSense.Host.Tests;

public sealed class ClipboardLeaseTests
{
    [Fact]
    public void PrivatePublisherHoldsTheBuiltInClipboardContract()
    {
        ClipboardLeaseSelfTest.AssertContract();
    }
}
