using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Tallera.HuionBle;

/// <summary>
/// Serializes outbound messages. Every line written to stdout goes through
/// here, so writes never interleave.
/// </summary>
internal sealed class Output
{
    private readonly object _lock = new();
    private readonly StreamWriter _stdout = new(Console.OpenStandardOutput(), new UTF8Encoding(false))
    {
        AutoFlush = true,
        NewLine = "\n"
    };

    /// <summary>
    /// Serialization happens outside the lock so only the write itself is serialized.
    /// </summary>
    public void Emit(JsonObject message)
    {
        var line = message.ToJsonString();
        try
        {
            // AutoFlush pushes each line out at once, so the host sees it without waiting for a
            // buffer to fill.
            lock (_lock) _stdout.WriteLine(line);
        }
        catch (IOException)
        {
            // The host hung up; there is no one left to tell.
        }
    }

    public void Ok(string id, JsonObject? result = null)
    {
        // A missing result is sent as an empty object, never as null.
        Emit(new JsonObject { ["id"] = id, ["ok"] = true, ["result"] = result ?? new JsonObject() });
    }

    public void Fail(string id, string code, string message)
    {
        Emit(new JsonObject
        {
            ["id"] = id,
            ["ok"] = false,
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message }
        });
    }

    /// <summary>
    /// Diagnostics go to stderr so they cannot corrupt the JSON stream on stdout.
    /// </summary>
    public static void Log(string message)
    {
        try { Console.Error.WriteLine(message); }
        catch (IOException) { }
    }
}
