using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;

namespace Tallera.HuionBle;

/// <summary>
/// A connection to a pen: the device itself and, once set up, its GATT session, service and
/// characteristics.
/// </summary>
internal sealed class Link : IAsyncDisposable
{
    /// <remarks>
    /// How long to wait for the connection to go down after letting go of it.
    /// </remarks>
    private static readonly TimeSpan DisconnectWait = TimeSpan.FromSeconds( 5 );

    private readonly Bridge _bridge;

    /// <remarks>Created by <see cref="DisposeAsync"/>; completed when the device reports it has disconnected.</remarks>
    private TaskCompletionSource? _down;

    /// <remarks>1 once we have said we're done with this link, else 0.</remarks>
    private int _released; // Interlocked

    public Link(Bridge bridge, ulong address, BluetoothLEDevice device)
    {
        _bridge = bridge;
        Address = address;
        Device = device;
        Device.ConnectionStatusChanged += OnConnectionStatusChanged;
    }

    public ulong Address { get; }
    public BluetoothLEDevice Device { get; }
    public GattSession? Session { get; set; }
    public GattDeviceService? Service { get; set; }
    public GattCharacteristic? Data { get; set; }
    public GattCharacteristic? Command { get; set; }

    /// <summary>
    /// What one write to the command characteristic can carry: the session's maximum PDU size
    /// with the three bytes of attribute protocol header taken off, but never less than 20.
    /// Without a session the default PDU size of 23 is assumed.
    /// </summary>
    public int MaxWriteLength => Math.Max( 20, ( Session?.MaxPduSize ?? 23 ) - 3 );

    /// <summary>
    /// Whether the link is up, its command characteristic is known, and it has not been released.
    /// </summary>
    public bool IsConnected => Volatile.Read( ref _released ) == 0
        && Command is not null
        && Device.ConnectionStatus == BluetoothConnectionStatus.Connected;

    /// <summary>Listen for notifications on both the data and the command characteristics.</summary>
    public void Subscribe()
    {
        // Requires Data and Command to have been set first, or this throws.
        Data!.ValueChanged += OnValueChanged;
        Command!.ValueChanged += OnValueChanged;
    }

    public async ValueTask DisposeAsync()
    {
        // Let go exactly once.
        if ( Interlocked.Exchange( ref _released, 1 ) != 0 )
            return;

        if ( Data is not null )
            Data.ValueChanged -= OnValueChanged;
        if ( Command is not null )
            Command.ValueChanged -= OnValueChanged;

        // Continuations run asynchronously so that completing this from the status-change handler
        // doesn't run the rest of disposal on the device's event thread.
        var down = new TaskCompletionSource( TaskCreationOptions.RunContinuationsAsynchronously );
        Volatile.Write( ref _down, down );

        // Read before the session is let go, since releasing it may start the disconnect and the
        // status would then no longer show whether there was anything to wait for.
        var wasUp = Device.ConnectionStatus == BluetoothConnectionStatus.Connected;

        // Stop keeping the connection alive and release our handles on it.
        if ( Session is not null )
        {
            Session.MaintainConnection = false;
            Session.Dispose();
        }
        Service?.Dispose();

        // Dropping our handles isn't proof the link is gone, so if it was up, wait for the
        // device to report the disconnection.
        if ( wasUp && Device.ConnectionStatus != BluetoothConnectionStatus.Disconnected )
        {
            try
            {
                // If the device reports the disconnect between the status check above and this
                // wait, the handler has already completed the task, so the wait returns at once
                // rather than timing out.
                await down.Task.WaitAsync( DisconnectWait );
            }
            catch ( TimeoutException )
            {
                // The link is torn down anyway; the message only records that the device never
                // confirmed within the wait.
                Output.Log( "huion-ble: the link was still up 5 s after letting go of it" );
            }
        }

        // Unhooked only after the wait, because the wait depends on this handler completing the
        // task.
        Device.ConnectionStatusChanged -= OnConnectionStatusChanged;
        Device.Dispose();
    }

    private void OnValueChanged( GattCharacteristic sender, GattValueChangedEventArgs args )
    {
        // A notification can still arrive after disposal has started; once released, nothing more
        // is forwarded.
        if ( Volatile.Read( ref _released ) != 0 )
            return;

        // Any characteristic other than the data one is reported as the command channel.
        var characteristic = sender.Uuid == Uuids.Data ? "ffe1" : "ffe2";
        _bridge.OnValue( this, characteristic, Bytes.From( args.CharacteristicValue ) );
    }

    private void OnConnectionStatusChanged( BluetoothLEDevice sender, object args )
    {
        if ( sender.ConnectionStatus != BluetoothConnectionStatus.Disconnected )
            return;

        // Completes the wait in DisposeAsync; it is a no-op before disposal has created the task.
        Volatile.Read( ref _down )?.TrySetResult();
        // A drop during our own release is expected and is not reported as a lost link.
        if ( Volatile.Read( ref _released ) == 0 )
            _bridge.OnLinkDropped( this );
    }
}
