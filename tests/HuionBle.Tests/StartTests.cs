using Xunit;

namespace Tallera.HuionBle.Tests;

public sealed class StartTests
{
    [Fact]
    public async Task Start_says_ready_skips_malformed_lines_and_exits_0_when_stdin_closes()
    {
        using var host = new Host(null);
        Assert.Equal("""{"event":"ready","protocol":1}""", (await host.NextAsync())!.ToJsonString());

        // Not JSON, not an object, no string id, no string cmd: each is skipped without a word.
        foreach (var line in new[] { "not json", "[1]", """{"id":1,"cmd":"state"}""", """{"id":"9"}""" })
            host.SendLine(line);
        host.Send("fly");
        Assert.Equal("""{"id":"1","ok":false,"error":{"code":"unknownCommand","message":"fly"}}""", (await host.NextAsync())!.ToJsonString());

        Assert.Equal(0, await host.CloseAsync());
        Assert.Null(await host.NextAsync());
    }
}
