/*
 * Covers the write command: a connected write returns an empty result and the notebook's replies
 * arrive as value events, frames outside 1 to 64 bytes of hex are refused as badRequest, and
 * writes or identity reads before connecting fail with notConnected.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Tallera.HuionBle.Tests;

public sealed class WriteTests
{
    [Fact]
    public async Task Write_sends_the_frame_and_the_notebook_answers_as_value_events()
    {
        using var host = new Host(Host.SampleWorld());
        await host.ConnectAsync();

        // Uppercase hex is accepted, while the value events report lowercase.
        var answer = await host.AskAsync("write", new JsonObject { ["hex"] = "CD01" });
        Assert.Equal("{}", answer["result"]!.ToJsonString());
        // The sample notebook answers cd01 on both of its characteristics.
        Assert.Equal("""{"event":"value","characteristic":"ffe2","hex":"cd0101"}""", (await host.EventAsync("value")).ToJsonString());
        // The events are expected in this order, ffe2 before ffe1.
        Assert.Equal("""{"event":"value","characteristic":"ffe1","hex":"a1b2c3"}""", (await host.EventAsync("value")).ToJsonString());
    }

    [Fact]
    public async Task Write_refuses_frames_that_are_not_1_to_64_bytes_of_hex()
    {
        using var host = new Host(Host.SampleWorld());
        await host.ConnectAsync();

        // abc has an odd digit count, zz is not hex, the empty string is zero bytes and 130
        // characters make 65 bytes; 128 characters, exactly 64 bytes, passes.
        foreach (var hex in new[] { "abc", "zz", "", new string('a', 130) })
            Assert.Equal("badRequest", Host.Code(await host.AskAsync("write", new JsonObject { ["hex"] = hex })));
        Assert.Null(Host.Code(await host.AskAsync("write", new JsonObject { ["hex"] = new string('a', 128) })));
    }

    [Fact]
    public async Task Write_and_readIdentity_before_any_connect_are_notConnected()
    {
        using var host = new Host(Host.SampleWorld());
        Assert.Equal("notConnected", Host.Code(await host.AskAsync("write", new JsonObject { ["hex"] = "cd01" })));
        Assert.Equal("notConnected", Host.Code(await host.AskAsync("readIdentity")));
    }
}
