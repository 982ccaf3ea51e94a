// Stand-in for Windows' device enumeration: it lists the world's devices in reach by connection status.
using Windows.Devices.Bluetooth;
using Windows.Foundation;

namespace Windows.Devices.Enumeration;

public sealed class DeviceInformation
{
    private DeviceInformation(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; }
    public string Name { get; }

    /// <summary>
    /// Only selectors made by BluetoothLEDevice.GetDeviceSelectorFromConnectionStatus are known.
    /// </summary>
    public static IAsyncOperation<IReadOnlyList<DeviceInformation>> FindAllAsync(string selector) =>
        new AsyncOperation<IReadOnlyList<DeviceInformation>>(
            (World.Current?.Devices ?? [])
                .Where(device => device.InReach && selector == BluetoothLEDevice.GetDeviceSelectorFromConnectionStatus(device.ConnectionStatus))
                .Select(device => new DeviceInformation(device.Id, device.Name))
                .ToList());
}
