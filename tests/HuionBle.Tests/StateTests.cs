/*
 * Maps the simulated world's radio setting to the reported state, with a missing world standing
 * for no adapter.
 */
using Xunit;

namespace Tallera.HuionBle.Tests;

public sealed class StateTests
{
    [Fact]
    public async Task State_is_poweredOn_with_the_radio_on()
    {
        using var host = new Host(Host.SampleWorld());
        Assert.Equal("""{"state":"poweredOn"}""", (await host.AskAsync("state"))["result"]!.ToJsonString());
    }

    [Theory]
    [InlineData("Off", "poweredOff")]
    [InlineData("Unknown", "unknown")]
    [InlineData(null, "unsupported")]
    public async Task State_follows_the_radio_and_the_adapter(string? radio, string state)
    {
        var world = Host.SampleWorld();
        world["radio"] = radio;
        // A null radio passes no world at all, which yields unsupported rather than a radio state.
        using var host = new Host(radio is null ? null : world);
        Assert.Equal(state, (await host.AskAsync("state"))["result"]!["state"]!.GetValue<string>());
    }
}
