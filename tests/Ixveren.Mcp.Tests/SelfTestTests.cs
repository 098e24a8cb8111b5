using Xunit;

// The stand-in desktop keeps one foreground window per process, so tests that read or move it run
// one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixveren.Mcp.Tests;

public class SelfTestTests
{
    [Fact]
    public void SelfTestPassesThroughTheDesktop()
    {
        Assert.Equal(0, SelfTest.Run());
    }
}
