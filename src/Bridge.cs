using System.Text.Json.Nodes;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace Tallera.HuionBle;

/// <summary>
/// One request that has not been answered yet.
/// </summary>
internal sealed class Request(string id)
{
    /// <summary>
    /// 0 until the request is claimed, then 1; set only through TryClaim.
    /// </summary>
    private int _answered;

    public string Id { get; } = id;
    public CancellationTokenSource Cancellation { get; } = new();
    public Link? Opening { get; set; }

    /// <summary>
    /// Returns true the first time it is called.
    /// </summary>
    public bool TryClaim() => Interlocked.Exchange(ref _answered, 1) == 0;
}

/// <summary>
/// A connect failure with the code the host acts on and its message. The code
/// is decided in one place against the GATT communication status.
/// </summary>
internal sealed class ConnectException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;

    public static ConnectException From(GattCommunicationStatus status, string message)
    {
        // Unreachable and AccessDenied keep the message as given; other statuses fall back to
        // connectFailed with the status appended.
        return status switch
        {
            GattCommunicationStatus.Unreachable => new ConnectException("connectFailed", message),
            GattCommunicationStatus.AccessDenied => new ConnectException("unauthorized", message),
            _ => new ConnectException("connectFailed", $"{message} ({status})")
        };
    }
}
