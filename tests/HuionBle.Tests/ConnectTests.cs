/*
 * Checks the connect command: each test starts the program through Host on the sample world,
 * edited or not, sends connect and checks the answer's maxWriteLength or error code.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Tallera.HuionBle.Tests;

public sealed class ConnectTests
{
    [Fact]
    public async Task Connect_answers_the_write_length_and_a_second_connect_keeps_the_link()
    {
        using var host = new Host(Host.SampleWorld());

        var answer = await host.ConnectAsync();
        Assert.Equal("""{"maxWriteLength":244}""", answer["result"]!.ToJsonString());

        var again = await host.AskAsync("connect", new JsonObject { ["peripheralId"] = "AABBCCDDEEFF" });
        Assert.Equal("""{"maxWriteLength":244}""", again["result"]!.ToJsonString());
        await host.CloseAsync();
        // One link opened, the same kept.
        Assert.Single((await host.Stderr).Split('\n'), line => line.StartsWith("huion-ble: connected"));
    }

    [Fact]
    public async Task Connect_offers_no_less_than_20_bytes_a_write()
    {
        var world = Host.SampleWorld();
        // A PDU of 21 less the 3-byte ATT write header would give 18, so expecting 20 tests the
        // floor.
        Host.Notebook(world)["maxPduSize"] = 21;
        using var host = new Host(world);

        var answer = await host.ConnectAsync();
        Assert.Equal(20, answer["result"]!["maxWriteLength"]!.GetValue<int>());
    }

    /// <summary>
    /// Each row is a change to the world, the peripheralId sent and the code expected; a five-byte
    /// id counts as malformed, not as absent.
    /// </summary>
    [Theory]
    [InlineData("", null, "badRequest")]
    [InlineData("", "AA:BB:CC:DD:EE", "badRequest")]
    [InlineData("", "11:22:33:44:55:66", "notFound")]
    [InlineData("radio off", Host.Address, "bluetoothOff")]
    [InlineData("no ffe0", Host.Address, "notHuion")]
    [InlineData("no ffe2", Host.Address, "notHuion")]
    public async Task Connect_refuses(string change, string? peripheralId, string code)
    {
        var world = Host.SampleWorld();
        var huionService = Host.Notebook(world)["services"]![0]!.AsObject();
        switch (change)
        {
            case "radio off":
                world["radio"] = "Off";
                break;
            case "no ffe0":
                // Gives the first service another uuid, so the notebook keeps its characteristics
                // under a service the program does not accept.
                huionService["uuid"] = "ffe5";
                break;
            case "no ffe2":
                huionService["characteristics"]!.AsArray().RemoveAt(1);
                break;
        }
        using var host = new Host(world);

        var answer = await host.AskAsync("connect", new JsonObject { ["peripheralId"] = peripheralId });
        Assert.Equal(code, Host.Code(answer));
    }
}
