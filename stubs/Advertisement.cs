// Stand-in for Windows' advertisement watcher: a scan hears each advertising device in reach of the world.
using Windows.Foundation;

namespace Windows.Devices.Bluetooth.Advertisement;

public enum BluetoothLEScanningMode
{
    Passive,
    Active,
}

public sealed class BluetoothLEAdvertisement
{
    internal BluetoothLEAdvertisement(string localName) => LocalName = localName;

    public string LocalName { get; }
}

public sealed class BluetoothLEAdvertisementReceivedEventArgs
{
    internal BluetoothLEAdvertisementReceivedEventArgs(ulong address, BluetoothLEAdvertisement advertisement)
    {
        BluetoothAddress = address;
        Advertisement = advertisement;
    }

    public ulong BluetoothAddress { get; }
    public BluetoothLEAdvertisement Advertisement { get; }
}

public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
{
    internal BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError error) => Error = error;

    public BluetoothError Error { get; }
}

public sealed class BluetoothLEAdvertisementWatcher
{
    private volatile bool _scanning;

    public BluetoothLEScanningMode ScanningMode { get; set; }

    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;
    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs>? Stopped;

    /// <summary>
    /// Advertisements arrive on another thread, as the stack's do, until Stop.
    /// </summary>
    public void Start()
    {
        _scanning = true;
        _ = Task.Run(() =>
        {
            // Each device in reach that advertises is reported once per Start, and then the pass
            // ends, whereas Windows keeps raising Received for every advertisement it hears until
            // Stop; ScanningMode changes nothing here.
            foreach (var device in World.Current?.Devices ?? [])
                if (_scanning && device.InReach && device.Advertises)
                    Received?.Invoke(this, new(device.Address, new(device.Name)));
        });
    }

    public void Stop()
    {
        _scanning = false;
        Stopped?.Invoke(this, new(BluetoothError.Success));
    }
}
