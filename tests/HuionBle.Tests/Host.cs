using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Tallera.HuionBle.Tests;

/// <summary>
/// The built program started as the host starts it: a child process speaking one JSON object a
/// line, with BLUETOOTH_WORLD naming a world that the test wrote for the stand-in.
/// </summary>
internal sealed class Host : IDisposable
{
    public const string Address = "AA:BB:CC:DD:EE:FF";
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    private readonly Process _process;
    private readonly Channel<JsonObject> _lines = Channel.CreateUnbounded<JsonObject>();
    // Lines read while waiting for another one, kept for a later wait.
    private readonly List<JsonObject> _seen = [];
    private readonly string? _worldPath;
    private int _ids;

    /// <param name="world">null: no world, so the machine has no Bluetooth adapter.</param>
    public Host(JsonObject? world)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "huion-ble.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment.Remove("BLUETOOTH_WORLD");
        if (world is not null)
        {
            _worldPath = Path.GetTempFileName();
            File.WriteAllText(_worldPath, world.ToJsonString());
            start.Environment["BLUETOOTH_WORLD"] = _worldPath;
        }
        _process = Process.Start(start)!;
        Stderr = _process.StandardError.ReadToEndAsync();
        _ = Task.Run(async () =>
        {
            while (await _process.StandardOutput.ReadLineAsync() is { } line)
                _lines.Writer.TryWrite(JsonNode.Parse(line)!.AsObject());
            _lines.Writer.Complete();
        });
    }

    public Task<string> Stderr { get; }

    /// <summary>
    /// The sample world of stubs/world.json: radio on, one notebook at <see cref="Address"/>.
    /// </summary>
    public static JsonObject SampleWorld() =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "world.json")))!.AsObject();

    public static JsonObject Notebook(JsonObject world) => world["devices"]![0]!.AsObject();

    public static string? Code(JsonObject answer) => answer["error"]?["code"]?.GetValue<string>();

    public void SendLine(string line) => _process.StandardInput.WriteLine(line);

    /// <returns>The request's id.</returns>
    public string Send(string cmd, JsonObject? parameters = null)
    {
        var id = (++_ids).ToString();
        SendLine(new JsonObject { ["id"] = id, ["cmd"] = cmd, ["params"] = parameters }.ToJsonString());
        return id;
    }

    public async Task<JsonObject> AskAsync(string cmd, JsonObject? parameters = null) => await AnswerAsync(Send(cmd, parameters));

    public Task<JsonObject> ConnectAsync() => AskAsync("connect", new JsonObject { ["peripheralId"] = Address });

    public Task<JsonObject> AnswerAsync(string id) => WaitForAsync(line => line["id"]?.GetValue<string>() == id);

    public Task<JsonObject> EventAsync(string name) => WaitForAsync(line => line["event"]?.GetValue<string>() == name);

    /// <summary>
    /// The next line, whatever it is; null once stdout closes.
    /// </summary>
    public async Task<JsonObject?> NextAsync()
    {
        using var timeout = new CancellationTokenSource(Wait);
        return await _lines.Reader.WaitToReadAsync(timeout.Token) ? await _lines.Reader.ReadAsync(timeout.Token) : null;
    }

    /// <summary>
    /// Whether a line that was read but not yet waited for matches.
    /// </summary>
    public bool Saw(Func<JsonObject, bool> match) => _seen.Any(match);

    /// <summary>
    /// Closes stdin, as the host does when it is done, and gives the exit code.
    /// </summary>
    public async Task<int> CloseAsync()
    {
        _process.StandardInput.Close();
        using var timeout = new CancellationTokenSource(Wait);
        await _process.WaitForExitAsync(timeout.Token);
        return _process.ExitCode;
    }

    public void Dispose()
    {
        if (!_process.HasExited)
            _process.Kill();
        _process.Dispose();
        if (_worldPath is not null)
            File.Delete(_worldPath);
    }

    private async Task<JsonObject> WaitForAsync(Func<JsonObject, bool> match)
    {
        var index = _seen.FindIndex(line => match(line));
        if (index >= 0)
        {
            var earlier = _seen[index];
            _seen.RemoveAt(index);
            return earlier;
        }
        while (await NextAsync() is { } line)
        {
            if (match(line))
                return line;
            _seen.Add(line);
        }
        throw new InvalidOperationException("stdout closed before the line came");
    }
}
