/*
 * Reads newline-delimited JSON requests from stdin and hands each one to the bridge. It sends a
 * ready event with the protocol version before reading anything, and shuts the bridge down once
 * stdin ends. Malformed lines are logged to stderr and skipped, so one bad line never ends the
 * loop.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace Tallera.HuionBle;

internal static class Program
{
    private const int ProtocolVersion = 1;

    private static async Task<int> Main()
    {
        var output = new Output();
        var bridge = new Bridge(output);

        output.Emit(new JsonObject { ["event"] = "ready", ["protocol"] = ProtocolVersion });

        using var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));

        while (true)
        {
            var line = await stdin.ReadLineAsync();
            // A null line means stdin has reached end of stream.
            if (line == null) break;
            if (!TryParse(line, out var id, out var cmd, out var parameters))
            {
                Output.Log("huion-ble: ignoring malformed line");
                continue;
            }
            // Requests are not awaited: one in flight must not make the next wait behind it.
            _ = bridge.HandleAsync(id, cmd, parameters);
        }

        await bridge.ShutdownAsync();
        return 0;
    }

    private static bool TryParse(string line, out string id, out string cmd, out JsonObject parameters)
    {
        id = string.Empty;
        cmd = string.Empty;
        parameters = new JsonObject();

        JsonObject? root;
        try { root = JsonNode.Parse(line) as JsonObject; }
        catch (System.Text.Json.JsonException) { return false; }
        // root is null for valid JSON that is not an object; a numeric id or cmd fails the string
        // check.
        if (root?["id"] is not JsonValue idValue || !idValue.TryGetValue<string>(out var requestId)) return false;
        if (root["cmd"] is not JsonValue cmdValue || !cmdValue.TryGetValue<string>(out var command)) return false;
        id = requestId;
        cmd = command;
        // A missing or non-object params stays an empty object.
        if (root["params"] is JsonObject p) parameters = p;
        return true;
    }
}
