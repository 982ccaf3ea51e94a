/*
 * Exercises the link lifecycle: an explicit disconnect, the notebook dropping out on its own, and
 * stdin closing while connected or during a pending find. Each case is judged by what the process
 * shows afterwards, such as a write answered notConnected, the exit code, stderr text or the end
 * of output.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Tallera.HuionBle.Tests;

public sealed class LinkTests
{
    [Fact]
    public async Task Disconnect_lets_go_of_the_notebook()
    {
        using var host = new Host(Host.SampleWorld());
        await host.ConnectAsync();

        Assert.Equal("{}", (await host.AskAsync("disconnect"))["result"]!.ToJsonString());
        // A write serves as the probe that the link is really gone.
        Assert.Equal("notConnected", Host.Code(await host.AskAsync("write", new JsonObject { ["hex"] = "cd01" })));
    }

    [Fact]
    public async Task A_notebook_going_out_of_reach_is_reported_once()
    {
        var world = Host.SampleWorld();
        // With 300 ms set, the notebook drops after connecting, and the test waits for the event
        // instead of sleeping.
        Host.Notebook(world)["outOfReachAfterMs"] = 300;
        using var host = new Host(world);
        await host.ConnectAsync();

        await host.EventAsync("disconnected");
        Assert.Equal("notConnected", Host.Code(await host.AskAsync("write", new JsonObject { ["hex"] = "cd01" })));
        // One disconnected event was already consumed, so any further one fails the test.
        Assert.False(host.Saw(line => line["event"]?.GetValue<string>() == "disconnected"));
    }

    [Fact]
    public async Task Closing_stdin_while_connected_lets_go_and_exits_0()
    {
        using var host = new Host(Host.SampleWorld());
        await host.ConnectAsync();

        Assert.Equal(0, await host.CloseAsync());
        // The notebook confirmed the disconnect, so shutdown did not wait it out.
        Assert.DoesNotContain("still up", await host.Stderr);
    }

    [Fact]
    public async Task Closing_stdin_calls_off_a_waiting_find_without_an_answer()
    {
        var world = Host.SampleWorld();
        // With no devices, find can never match and stays pending.
        world["devices"] = new JsonArray();
        using var host = new Host(world);
        host.Send("find", new JsonObject { ["timeoutMs"] = 30000 });
        // Awaiting this answer makes sure find was read before stdin closes.
        await host.AskAsync("state");

        Assert.Equal(0, await host.CloseAsync());
        Assert.Null(await host.NextAsync());
    }
}
