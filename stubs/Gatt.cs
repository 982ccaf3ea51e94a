// Stand-in for Windows' GATT client: sessions, services and characteristics of the world's devices.
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

public enum GattCommunicationStatus
{
    Success,
    Unreachable,
    ProtocolError,
    AccessDenied,
}

public enum GattClientCharacteristicConfigurationDescriptorValue
{
    None,
    Notify,
    Indicate,
}

[Flags]
public enum GattCharacteristicProperties
{
    None = 0,
    Broadcast = 1,
    Read = 2,
    WriteWithoutResponse = 4,
    Write = 8,
    Notify = 16,
    Indicate = 32,
}

public enum GattWriteOption
{
    WriteWithResponse,
    WriteWithoutResponse,
}

/// <summary>
/// While a session maintains the connection, the device stays connected.
/// </summary>
public sealed class GattSession : IDisposable
{
    private readonly Peripheral _peripheral;
    private bool _maintain;

    private GattSession(Peripheral peripheral) => _peripheral = peripheral;

    public bool MaintainConnection
    {
        get => _maintain;
        set
        {
            _maintain = value;
            _peripheral.Hold(this, value);
        }
    }

    public ushort MaxPduSize => _peripheral.MaxPduSize;

    /// <summary>
    /// The world fixes each device's PDU size, so it never changes.
    /// </summary>
    public event TypedEventHandler<GattSession, object>? MaxPduSizeChanged
    {
        add { }
        remove { }
    }

    public static IAsyncOperation<GattSession> FromDeviceIdAsync(BluetoothDeviceId id) =>
        new AsyncOperation<GattSession>(new GattSession(id.Peripheral));

    public void Dispose() => MaintainConnection = false;
}

public sealed class GattDeviceServicesResult
{
    internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
    {
        Status = status;
        Services = services;
    }

    public GattCommunicationStatus Status { get; }
    public IReadOnlyList<GattDeviceService> Services { get; }
}

public sealed class GattDeviceService : IDisposable
{
    private readonly Peripheral _peripheral;
    private readonly IReadOnlyList<GattCharacteristic> _characteristics;

    internal GattDeviceService(Peripheral peripheral, ServiceSpec spec)
    {
        _peripheral = peripheral;
        Uuid = World.ParseUuid(spec.Uuid);
        _characteristics = spec.Characteristics.Select(characteristic => new GattCharacteristic(peripheral, characteristic)).ToList();
    }

    internal Guid Uuid { get; }
    internal IReadOnlyList<GattCharacteristic> Characteristics => _characteristics;

    /// <summary>
    /// The cache mode is ignored, and the list comes from the world file; on Windows, Uncached asks
    /// the device itself.
    /// </summary>
    public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode mode) => Select(null);

    public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid uuid, BluetoothCacheMode mode) => Select(uuid);

    /// <summary>
    /// The stand-in holds no system handle for a service, so there is nothing to let go.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// All characteristics, or those with the uuid; a uuid the service lacks gives none.
    /// </summary>
    private AsyncOperation<GattCharacteristicsResult> Select(Guid? uuid) =>
        new(_peripheral.InReach
            ? new(GattCommunicationStatus.Success, [.. _characteristics.Where(characteristic => uuid is null || characteristic.Uuid == uuid)])
            : new(GattCommunicationStatus.Unreachable, []));
}

public sealed class GattCharacteristicsResult
{
    internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
    {
        Status = status;
        Characteristics = characteristics;
    }

    public GattCommunicationStatus Status { get; }
    public IReadOnlyList<GattCharacteristic> Characteristics { get; }
}

public sealed class GattCharacteristic
{
    private readonly Peripheral _peripheral;
    private readonly byte[] _value;
    private volatile bool _notifying;

    internal GattCharacteristic(Peripheral peripheral, CharacteristicSpec spec)
    {
        _peripheral = peripheral;
        Uuid = World.ParseUuid(spec.Uuid);
        CharacteristicProperties = spec.Properties;
        _value = Convert.FromHexString(spec.Value);
    }

    public Guid Uuid { get; }
    public GattCharacteristicProperties CharacteristicProperties { get; }

    public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

    /// <summary>
    /// Notify or Indicate switches this characteristic's notifications on, None switches them off.
    /// </summary>
    public IAsyncOperation<GattWriteResult> WriteClientCharacteristicConfigurationDescriptorWithResultAsync(
        GattClientCharacteristicConfigurationDescriptorValue value)
    {
        if (!_peripheral.InReach)
            return new AsyncOperation<GattWriteResult>(new(GattCommunicationStatus.Unreachable));
        // The characteristic's Notify and Indicate properties are not checked, so any
        // characteristic can be switched on; Windows fails this write where the characteristic has
        // no configuration descriptor.
        _notifying = value != GattClientCharacteristicConfigurationDescriptorValue.None;
        return new AsyncOperation<GattWriteResult>(new(GattCommunicationStatus.Success));
    }

    /// <summary>
    /// A connected device takes the frame, then sends the notifications that the world maps to it
    /// on the characteristics whose notifications are on.
    /// </summary>
    public IAsyncOperation<GattWriteResult> WriteValueWithResultAsync(IBuffer value, GattWriteOption option)
    {
        if (!_peripheral.IsConnected)
            return new AsyncOperation<GattWriteResult>(new(GattCommunicationStatus.Unreachable));

        // The write option and the Write properties are ignored, and the frame is looked up in the
        // world's answers whichever characteristic took it, where Windows sends it to that
        // characteristic on the device.
        var frame = ((ByteBuffer)value).Bytes;
        var answer = _peripheral.Answers.FirstOrDefault(pair => Convert.FromHexString(pair.Key).SequenceEqual(frame)).Value ?? [];
        var characteristics = _peripheral.GattServices.SelectMany(service => service.Characteristics).ToList();
        _ = Task.Run(() =>
        {
            foreach (var notification in answer)
            {
                var target = characteristics.FirstOrDefault(characteristic => characteristic.Uuid == World.ParseUuid(notification.Characteristic));
                if (target is { _notifying: true })
                    target.ValueChanged?.Invoke(target, new(new ByteBuffer(Convert.FromHexString(notification.Hex))));
            }
        });
        return new AsyncOperation<GattWriteResult>(new(GattCommunicationStatus.Success));
    }

    /// <summary>
    /// Every read gives the world file's fixed value, which writes never change, and the Read
    /// property is not checked.
    /// </summary>
    public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode mode) =>
        new AsyncOperation<GattReadResult>(_peripheral.InReach
            ? new(GattCommunicationStatus.Success, new ByteBuffer(_value))
            : new(GattCommunicationStatus.Unreachable, null));
}

public sealed class GattValueChangedEventArgs
{
    internal GattValueChangedEventArgs(IBuffer value) => CharacteristicValue = value;

    public IBuffer CharacteristicValue { get; }
}

public sealed class GattWriteResult
{
    internal GattWriteResult(GattCommunicationStatus status) => Status = status;

    public GattCommunicationStatus Status { get; }
}

public sealed class GattReadResult
{
    internal GattReadResult(GattCommunicationStatus status, IBuffer? value)
    {
        Status = status;
        // Null when the read failed, as on Windows, whose projection does not mark it.
        Value = value!;
    }

    public GattCommunicationStatus Status { get; }
    public IBuffer Value { get; }
}
