// Stand-in for what Windows' Bluetooth stack has in reach: the world file that the environment
// variable BLUETOOTH_WORLD names, and what becomes of each device in it while this process runs.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;

namespace Windows.Devices.Bluetooth;

internal sealed class World
{
    private static readonly Lazy<World?> Loaded = new(Load);

    public RadioState Radio { get; init; } = RadioState.On;
    public List<Peripheral> Devices { get; init; } = [];

    /// <summary>
    /// Null when BLUETOOTH_WORLD is not set: this machine then has no Bluetooth adapter.
    /// </summary>
    public static World? Current => Loaded.Value;

    /// <summary>
    /// The first device in reach that matches; a device gone out of reach is not seen any more.
    /// </summary>
    public static Peripheral? Find(Func<Peripheral, bool> match) =>
        Current?.Devices.FirstOrDefault(device => device.InReach && match(device));

    /// <summary>
    /// A short id such as "ffe1" lies on the Bluetooth base UUID; anything longer is a whole GUID.
    /// </summary>
    public static Guid ParseUuid(string text) => text.Length <= 8
        ? BluetoothUuidHelper.FromShortId(uint.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture))
        : Guid.Parse(text);

    private static World? Load()
    {
        var path = Environment.GetEnvironmentVariable("BLUETOOTH_WORLD");
        if (string.IsNullOrEmpty(path))
            return null;
        // Enums such as the radio's state and a characteristic's properties are written by name.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
        return JsonSerializer.Deserialize<World>(File.ReadAllText(path), options);
    }
}

/// <summary>
/// One device of the world: what the file says of it, and whether it is connected and in reach now.
/// </summary>
internal sealed class Peripheral
{
    private readonly object _lock = new();
    private readonly List<BluetoothLEDevice> _handles = [];
    private readonly HashSet<GattSession> _holders = [];
    // Built once, so every handle on the device sees the same characteristics and their
    // notification switches.
    private readonly Lazy<IReadOnlyList<GattDeviceService>> _gatt;
    private bool _gone;
    // Counts each connect and disconnect, so an out-of-reach timer from an earlier connection
    // does nothing.
    private int _changes;

    public Peripheral() => _gatt = new(() => Services.Select(service => new GattDeviceService(this, service)).ToList());

    [JsonPropertyName("address")]
    public string AddressText { get; init; } = "";
    public string Name { get; init; } = "";
    public bool Advertises { get; init; }
    /// <summary>
    /// The system already holds a connection to it, whoever else lets go.
    /// </summary>
    [JsonPropertyName("connected")]
    public bool HeldBySystem { get; init; }
    public ushort MaxPduSize { get; init; } = 23;
    public List<ServiceSpec> Services { get; init; } = [];
    /// <summary>
    /// Frame hex written to the device → the notifications it sends back.
    /// </summary>
    public Dictionary<string, List<NotificationSpec>> Answers { get; init; } = [];
    public int? OutOfReachAfterMs { get; init; }

    [JsonIgnore]
    public ulong Address => ulong.Parse(AddressText.Replace(":", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    public string Id => "BluetoothLE#" + AddressText;
    public IReadOnlyList<GattDeviceService> GattServices => _gatt.Value;

    public bool InReach
    {
        get { lock (_lock) return !_gone; }
    }

    public bool IsConnected
    {
        get { lock (_lock) return IsUp; }
    }

    public BluetoothConnectionStatus ConnectionStatus =>
        IsConnected ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;

    private bool IsUp => !_gone && (HeldBySystem || _holders.Count > 0);

    public void Open(BluetoothLEDevice handle)
    {
        lock (_lock) _handles.Add(handle);
    }

    public void Close(BluetoothLEDevice handle)
    {
        lock (_lock) _handles.Remove(handle);
    }

    /// <summary>
    /// A session that maintains the connection holds the device connected; the last to let go
    /// disconnects it, a moment later, as a radio link goes down.
    /// </summary>
    public void Hold(GattSession session, bool maintain)
    {
        if (maintain)
            Change(() => _holders.Add(session));
        else
            _ = Task.Run(() => Change(() => _holders.Remove(session)));
    }

    private void Change(Action change)
    {
        BluetoothLEDevice[] handles;
        lock (_lock)
        {
            var wasUp = IsUp;
            change();
            if (wasUp == IsUp)
                return;
            var current = ++_changes;
            if (IsUp && OutOfReachAfterMs is { } ms)
                _ = Task.Delay(ms).ContinueWith(_ => Change(() => _gone |= current == _changes));
            handles = [.. _handles];
        }
        // The stack reports the change on a thread of its own, after the call that caused it.
        _ = Task.Run(() =>
        {
            foreach (var handle in handles)
                handle.OnConnectionStatusChanged();
        });
    }
}

internal sealed class ServiceSpec
{
    public string Uuid { get; init; } = "";
    public List<CharacteristicSpec> Characteristics { get; init; } = [];
}

internal sealed class CharacteristicSpec
{
    public string Uuid { get; init; } = "";
    public GattCharacteristicProperties Properties { get; init; }
    /// <summary>
    /// Hex of what a read gives.
    /// </summary>
    public string Value { get; init; } = "";
}

internal sealed class NotificationSpec
{
    public string Characteristic { get; init; } = "";
    public string Hex { get; init; } = "";
}
