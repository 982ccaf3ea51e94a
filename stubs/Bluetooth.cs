// Stand-in for Windows' Bluetooth LE adapter and devices, played from the world file (World.cs).
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth;

public enum BluetoothConnectionStatus
{
    Disconnected,
    Connected,
}

public enum BluetoothCacheMode
{
    Cached,
    Uncached,
}

public enum BluetoothError
{
    Success,
    RadioNotAvailable,
}

public static class BluetoothUuidHelper
{
    /// <summary>
    /// The short id takes the first 32 bits of the Bluetooth base UUID 00000000-0000-1000-8000-00805F9B34FB.
    /// </summary>
    public static Guid FromShortId(uint shortId) => new(shortId, 0x0000, 0x1000, 0x80, 0x00, 0x00, 0x80, 0x5F, 0x9B, 0x34, 0xFB);
}

public sealed class BluetoothAdapter
{
    private readonly World _world;

    private BluetoothAdapter(World world) => _world = world;

    public bool IsLowEnergySupported => true;
    public bool IsCentralRoleSupported => true;

    public static IAsyncOperation<BluetoothAdapter?> GetDefaultAsync() =>
        new AsyncOperation<BluetoothAdapter?>(World.Current is { } world ? new BluetoothAdapter(world) : null);

    public IAsyncOperation<Radio> GetRadioAsync() => new AsyncOperation<Radio>(new Radio(_world.Radio));
}

public sealed class BluetoothDeviceId
{
    internal BluetoothDeviceId(Peripheral peripheral) => Peripheral = peripheral;

    internal Peripheral Peripheral { get; }
}

/// <summary>
/// One handle on a device; every open handle hears of its connection changing.
/// </summary>
public sealed class BluetoothLEDevice : IDisposable
{
    private readonly Peripheral _peripheral;

    private BluetoothLEDevice(Peripheral peripheral)
    {
        _peripheral = peripheral;
        BluetoothDeviceId = new BluetoothDeviceId(peripheral);
        peripheral.Open(this);
    }

    public ulong BluetoothAddress => _peripheral.Address;
    public string Name => _peripheral.Name;
    public BluetoothDeviceId BluetoothDeviceId { get; }
    public BluetoothConnectionStatus ConnectionStatus => _peripheral.ConnectionStatus;

    public event TypedEventHandler<BluetoothLEDevice, object>? ConnectionStatusChanged;

    /// <summary>
    /// DeviceInformation.FindAllAsync lists the devices whose status gives this same selector.
    /// </summary>
    public static string GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus status) =>
        $"System.Devices.Aep.ProtocolId:=BluetoothLE AND ConnectionStatus:={status}";

    public static IAsyncOperation<BluetoothLEDevice?> FromIdAsync(string id) => Open(World.Find(device => device.Id == id));

    /// <summary>
    /// Null for an address that is not in reach.
    /// </summary>
    public static IAsyncOperation<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong address) =>
        Open(World.Find(device => device.Address == address));

    public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid uuid, BluetoothCacheMode mode) =>
        new AsyncOperation<GattDeviceServicesResult>(_peripheral.InReach
            ? new(GattCommunicationStatus.Success, [.. _peripheral.GattServices.Where(service => service.Uuid == uuid)])
            : new(GattCommunicationStatus.Unreachable, []));

    public void Dispose() => _peripheral.Close(this);

    internal void OnConnectionStatusChanged() => ConnectionStatusChanged?.Invoke(this, EventArgs.Empty);

    private static AsyncOperation<BluetoothLEDevice?> Open(Peripheral? peripheral) =>
        new(peripheral is null ? null : new BluetoothLEDevice(peripheral));
}
