/*
 * Checks that readIdentity, once connected to the sample notebook, answers with one JSON object
 * holding the peripheral id, name, system id, manufacturer and battery level, and that fields the
 * notebook cannot supply come back null.
 */
using Xunit;

namespace Tallera.HuionBle.Tests;

public sealed class IdentityTests
{
    [Fact]
    public async Task ReadIdentity_reads_system_id_manufacturer_and_battery()
    {
        using var host = new Host(Host.SampleWorld());
        await host.ConnectAsync();

        var answer = await host.AskAsync("readIdentity");
        Assert.Equal(
            """{"peripheralId":"AA:BB:CC:DD:EE:FF","name":"Huion Note X10","systemId":"0123456789abcdef","manufacturer":"Example Co","battery":85}""",
            answer["result"]!.ToJsonString());
    }

    [Fact]
    public async Task ReadIdentity_gives_null_for_what_the_notebook_lacks()
    {
        var world = Host.SampleWorld();
        // The sample world is edited before it is handed to Host, so the simulated notebook starts
        // without these pieces.
        var services = Host.Notebook(world)["services"]!.AsArray();
        services[1]!["characteristics"]!.AsArray().RemoveAt(0); // no System ID
        services.RemoveAt(2); // no Battery service
        using var host = new Host(world);
        await host.ConnectAsync();

        var result = (await host.AskAsync("readIdentity"))["result"]!;
        // Manufacturer still resolves, so a missing field leaves the others intact.
        Assert.Null(result["systemId"]);
        Assert.Equal("Example Co", result["manufacturer"]!.GetValue<string>());
        Assert.Null(result["battery"]);
    }
}
