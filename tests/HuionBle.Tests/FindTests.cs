/*
 * Checks the find command: each test edits the sample world, starts the program on it through Host
 * and checks the answer's peripheral or error code.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

namespace Tallera.HuionBle.Tests;

public sealed class FindTests
{
    [Fact]
    public async Task Find_answers_the_advertising_notebook_and_passes_over_other_devices()
    {
        var world = Host.SampleWorld();
        var other = Host.Notebook(world).DeepClone().AsObject();
        other["address"] = "11:22:33:44:55:66";
        other["name"] = "Headphones";
        // Put first so a scan meets it before the notebook; as a deep copy, it differs from the
        // notebook only in address and name.
        world["devices"]!.AsArray().Insert(0, other);
        using var host = new Host(world);

        var answer = await host.AskAsync("find", new JsonObject { ["timeoutMs"] = 5000 });
        Assert.Equal("""{"peripheralId":"AA:BB:CC:DD:EE:FF","name":"Huion Note X10"}""", answer["result"]!.ToJsonString());
    }

    [Fact]
    public async Task Find_answers_a_notebook_the_system_holds_without_a_scan()
    {
        var world = Host.SampleWorld();
        Host.Notebook(world)["advertises"] = false;
        // With advertising off, no scan reports the notebook; "connected" makes the system hold
        // it, so it can only be found among connected devices.
        Host.Notebook(world)["connected"] = true;
        using var host = new Host(world);

        Assert.Equal(Host.Address, (await host.AskAsync("find"))["result"]!["peripheralId"]!.GetValue<string>());
    }

    [Fact]
    public async Task Find_answers_notFound_once_the_window_held_to_a_second_ends()
    {
        var world = Host.SampleWorld();
        world["devices"] = new JsonArray();
        using var host = new Host(world);

        var clock = Stopwatch.StartNew();
        var answer = await host.AskAsync("find", new JsonObject { ["timeoutMs"] = 1 });
        Assert.Equal("notFound", Host.Code(answer));
        Assert.InRange(clock.ElapsedMilliseconds, 900, 10000);
    }

    [Fact]
    public async Task A_second_find_supersedes_the_first()
    {
        var world = Host.SampleWorld();
        world["devices"] = new JsonArray();
        using var host = new Host(world);

        var first = host.Send("find", new JsonObject { ["timeoutMs"] = 30000 });
        var second = host.Send("find", new JsonObject { ["timeoutMs"] = 1000 });
        // The first find's 30 s window outlasts Host's 20 s wait, so this answer can only arrive
        // because the second find ended it.
        Assert.Equal("superseded", Host.Code(await host.AnswerAsync(first)));
        Assert.Equal("notFound", Host.Code(await host.AnswerAsync(second)));
    }

    [Theory]
    [InlineData("Off", "bluetoothOff")]
    [InlineData(null, "unsupported")]
    public async Task Find_needs_the_radio_on(string? radio, string code)
    {
        var world = Host.SampleWorld();
        world["radio"] = radio;
        using var host = new Host(radio is null ? null : world);
        Assert.Equal(code, Host.Code(await host.AskAsync("find")));
    }
}
