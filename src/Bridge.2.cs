/*
 * Turns each incoming command and its JSON parameters into exactly one Ok or Fail answer through
 * Output, while notebook notifications and link drops go out as unsolicited events. Find and
 * connect are long-running requests kept in the _find and _connect slots, and each Request must
 * win TryClaim before anything answers for it. That way replacement, disconnect, shutdown, timeout
 * and the operation itself never answer the same id twice. A claimed connect stores its Link in
 * _link under _sync, and write, readIdentity and disconnect all act on that current link.
 * Callbacks from a Link are dropped unless it is current or still being opened.
 */
using System.Text.Json.Nodes;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;

namespace Tallera.HuionBle;

// One command becomes one answer.
internal sealed class Bridge
{
    /// <summary>
    /// Bounds the whole connect, including its state read, because CancelAfter is set on the
    /// request token before the first await.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan StateTimeout = TimeSpan.FromSeconds(5); // the adapter query can hang
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(4); // one per characteristic, in parallel

    // The notebook advertises itself as "Huion Note".
    private const string NamePrefix = "huion note";
    /// <summary>
    /// Frames of 0 bytes or more than 64 bytes are answered as badRequest before anything is sent.
    /// </summary>
    private const int MaxFrameBytes = 64;

    private readonly Output _output;
    /// <summary>
    /// The pending find and connect requests. Replace keeps at most one of each. Each operation's
    /// finally clears its slot only if the slot still holds its own request, so a newer request is
    /// not wiped out.
    /// </summary>
    private Request? _find;
    private Request? _connect;
    /// <summary>
    /// Set only by a connect that claimed its request. Cleared by disconnect, shutdown,
    /// ReleaseAsync and OnLinkDropped.
    /// </summary>
    private Link? _link;
    /// <summary>
    /// Guards _find, _connect and _link, and the claim-and-publish step in ConnectAsync.
    /// </summary>
    private readonly object _sync = new();

    public Bridge(Output output) => _output = output;

    /// <summary>
    /// Every branch answers id itself. An exception that escapes a handler, such as a StateTimeout
    /// expiring in the state case, is answered here as internal.
    /// </summary>
    public async Task HandleAsync(string id, string cmd, JsonObject parameters)
    {
        try
        {
            switch (cmd)
            {
                case "state":
                    using (var deadline = new CancellationTokenSource(StateTimeout))
                        _output.Ok(id, new JsonObject { ["state"] = await ReadStateAsync(deadline.Token) });
                    break;
                case "find":
                    // A missing or non-numeric timeoutMs falls back to 15000 ms, and FindAsync
                    // then clamps the value to 1–60 s.
                    await FindAsync(id, ReadInt(parameters, "timeoutMs") ?? 15000);
                    break;
                case "connect":
                    await ConnectAsync(id, ReadString(parameters, "peripheralId"));
                    break;
                case "write":
                    await WriteAsync(id, ReadString(parameters, "hex"));
                    break;
                case "readIdentity":
                    await ReadIdentityAsync(id);
                    break;
                case "disconnect":
                    await DisconnectAsync(id);
                    break;
                default:
                    _output.Fail(id, "unknownCommand", cmd);
                    break;
            }
        }
        catch (Exception error)
        {
            // The log gets the full exception text, and the answer carries only the message.
            Output.Log($"huion-ble: {cmd} failed: {error}");
            _output.Fail(id, "internal", error.Message);
        }
    }

    // Runs before the process ends: calls off a pending find or connect and closes the link.
    public async Task ShutdownAsync()
    {
        // The link is taken and _link cleared under the lock, so a later command or OnLinkDropped
        // sees no current link.
        Link? link;
        lock (_sync)
        {
            link = _link;
            _link = null;
            // Claimed before they are cancelled, so a find or connect called off here does not answer.
            if (_find?.TryClaim() == true)
                _find.Cancellation.Cancel();
            if (_connect?.TryClaim() == true)
                _connect.Cancellation.Cancel();
        }
        // Dispose without an answer; a `connect` racing this finds its request claimed and closes its
        // own link.
        if (link is not null)
            await link.DisposeAsync();
    }

    // ── state ───────────────────────────────────────────────────────────────

    private static async Task<string> ReadStateAsync(CancellationToken token)
    {
        BluetoothAdapter? adapter;
        try
        {
            // Cancellation is deliberately not caught, so a StateTimeout expiry reaches the caller
            // as an exception instead of being reported as unsupported.
            adapter = await BluetoothAdapter.GetDefaultAsync().AsTask(token);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return "unsupported"; // no adapter, or Windows will not say
        }
        // Both LE support and the central role are required, because this bridge scans for the
        // notebook and connects to it as a client.
        if (adapter is null || !adapter.IsLowEnergySupported || !adapter.IsCentralRoleSupported)
            return "unsupported";

        var radio = await adapter.GetRadioAsync().AsTask(token);
        if (radio is null)
            return "unsupported";
        // For example, RadioState.Unknown becomes "unknown", which AnswerUnlessPoweredOn then
        // answers as bluetoothOff.
        return radio.State switch
        {
            RadioState.On => "poweredOn",
            RadioState.Off or RadioState.Disabled => "poweredOff",
            _ => "unknown",
        };
    }

    /// <summary>
    /// Returns true only for poweredOn. Otherwise it has already sent the Fail answer, so the
    /// caller must return without answering again.
    /// </summary>
    private bool AnswerUnlessPoweredOn(string id, string state)
    {
        switch (state)
        {
            case "poweredOn":
                return true;
            case "unsupported":
                _output.Fail(id, "unsupported", "This computer has no Bluetooth LE");
                return false;
            default:
                _output.Fail(id, "bluetoothOff", "Bluetooth is off");
                return false;
        }
    }

    // ── find ────────────────────────────────────────────────────────────────

    private async Task FindAsync(string id, int timeoutMs)
    {
        // Runs before the request is registered, so a state timeout throws to HandleAsync and is
        // answered as internal without touching _find.
        string state;
        using (var deadline = new CancellationTokenSource(StateTimeout))
            state = await ReadStateAsync(deadline.Token);
        if (!AnswerUnlessPoweredOn(id, state))
            return;

        // Already connected at the system level: the scan below would find nothing.
        var connected = await FindConnectedAsync();
        if (connected is { } found)
        {
            _output.Ok(id, Found(found.Address, found.Name));
            return;
        }

        var request = new Request(id);
        // Any earlier pending find is cancelled and answered as superseded.
        Replace(ref _find, request, "a newer find replaced this one");

        // TrySetResult means only the first matching advertisement counts and later repeats are
        // ignored. Asynchronous continuations keep the awaiting code off the watcher's event
        // thread.
        var answer = new TaskCompletionSource<(ulong Address, string Name)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var watcher = new Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcher
        {
            // Active asks for the scan response, where a shortened name lives.
            ScanningMode = Windows.Devices.Bluetooth.Advertisement.BluetoothLEScanningMode.Active,
        };
        watcher.Received += (_, args) =>
        {
            var name = args.Advertisement.LocalName;
            if (IsHuionNote(name))
                answer.TrySetResult((args.BluetoothAddress, name));
        };
        // Stopped also fires for the Stop call in the finally block. With Success it leaves the
        // answer untouched, so only a scan error faults the task.
        watcher.Stopped += (_, args) =>
        {
            if (args.Error != BluetoothError.Success)
                answer.TrySetException(new InvalidOperationException($"the scan stopped: {args.Error}"));
        };

        try
        {
            watcher.Start();
            // For example, a timeoutMs of 500 waits 1000 ms and 90000 waits 60000 ms. Cancelling
            // the request makes the delay end early; WhenAny does not throw, so control falls
            // through to the claim check.
            var window = Task.Delay(Math.Clamp(timeoutMs, 1000, 60000), request.Cancellation.Token);
            await Task.WhenAny(answer.Task, window);
            // If Replace or ShutdownAsync already claimed the request, they own the answer or
            // chose to send none, so this path stays silent.
            if (!request.TryClaim())
                return;
            // Checked in this order: a match wins, then a scan error, and anything else means the
            // window ran out with no match.
            if (answer.Task.IsCompletedSuccessfully)
            {
                var (address, name) = answer.Task.Result;
                _output.Ok(id, Found(address, name));
            }
            else if (answer.Task.IsFaulted)
            {
                _output.Fail(id, "scanFailed", answer.Task.Exception?.InnerException?.Message ?? "the scan failed");
            }
            else
            {
                _output.Fail(id, "notFound", "no Huion Note answered");
            }
        }
        catch (Exception error)
        {
            // Covers a failure such as Start throwing. The claim keeps this from answering a
            // request that was already superseded.
            if (request.TryClaim())
                _output.Fail(id, "scanFailed", error.Message);
        }
        finally
        {
            // Stopping here runs on every path, including success and supersession, so no scan
            // outlives its request.
            watcher.Stop();
            lock (_sync)
                if (ReferenceEquals(_find, request))
                    _find = null;
        }
    }

    private static bool IsHuionNote(string? name)
    {
        // A null name becomes empty and never matches. Otherwise the match is a trimmed,
        // case-insensitive prefix test against NamePrefix.
        var trimmed = (name ?? string.Empty).Trim();
        return trimmed.StartsWith(NamePrefix, StringComparison.OrdinalIgnoreCase);
    }

    // First Huion Note among the Bluetooth LE devices Windows already holds a connection to.
    private static async Task<(ulong Address, string Name)?> FindConnectedAsync()
    {
        try
        {
            var selector = BluetoothLEDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Connected);
            var all = await DeviceInformation.FindAllAsync(selector);
            foreach (var info in all)
            {
                if (!IsHuionNote(info.Name))
                    continue;
                // The device is disposed once its address and name are read. If FromIdAsync yields
                // null, the loop moves on to the next match.
                using var device = await BluetoothLEDevice.FromIdAsync(info.Id);
                if (device is not null)
                    return (device.BluetoothAddress, string.IsNullOrEmpty(device.Name) ? info.Name : device.Name);
            }
        }
        catch (Exception error)
        {
            // A failed listing counts as no connected notebook.
            Output.Log($"huion-ble: listing connected devices failed: {error.Message}");
        }
        return null;
    }

    // ── connect ─────────────────────────────────────────────────────────────

    private async Task ConnectAsync(string id, string? peripheralId)
    {
        // Accepts 12 hex digits with or without colons, as TryParseAddress shows, and otherwise
        // answers badRequest without registering a request.
        if (peripheralId is null || !TryParseAddress(peripheralId, out var address))
        {
            _output.Fail(id, "badRequest", "peripheralId must be a Bluetooth address");
            return;
        }

        var request = new Request(id);
        Replace(ref _connect, request, "a newer connect replaced this one");
        // Expiry surfaces from whichever await is running as OperationCanceledException and is
        // answered as timeout, unless a disconnect claimed the request first.
        request.Cancellation.CancelAfter(ConnectTimeout);

        // Held until success; held on the request while the open is still awaiting, so a disconnect
        // arriving in between can still find and close it.
        Link? link = null;
        try
        {
            var state = await ReadStateAsync(request.Cancellation.Token);
            if (state != "poweredOn")
            {
                // The claim check lets a disconnect or a newer connect that already answered for
                // this request keep this path silent.
                if (request.TryClaim())
                    AnswerUnlessPoweredOn(id, state);
                return;
            }

            // Already connected to this notebook: keep the existing session.
            Link? existing;
            lock (_sync) { existing = _link; }
            // A link to the same address that has dropped is not reused. It is released below and
            // a fresh link is opened.
            if (existing is not null && existing.Address == address && existing.IsConnected)
            {
                if (request.TryClaim())
                    _output.Ok(id, new JsonObject { ["maxWriteLength"] = existing.MaxWriteLength });
                return;
            }
            // ReleaseAsync clears _link only if it still holds this link, so it cannot remove a
            // link another path has just stored.
            if (existing is not null)
                await ReleaseAsync(existing);

            // On failure OpenLinkAsync disposes its own link and rethrows, so link stays null in
            // the catch below.
            link = await OpenLinkAsync(address, request);
            bool claimed;
            // Claiming and publishing under one lock means a disconnect or shutdown either claims
            // first, so this link is disposed here, or finds it in _link and closes it.
            lock (_sync)
            {
                claimed = request.TryClaim();
                if (claimed)
                    _link = link;
            }
            if (!claimed)
            {
                await link.DisposeAsync();
                return;
            }
            _output.Ok(id, new JsonObject { ["maxWriteLength"] = link.MaxWriteLength });
        }
        catch (Exception error)
        {
            // Non-null only when OpenLinkAsync succeeded and a later step threw.
            if (link is not null)
                await link.DisposeAsync();
            if (!request.TryClaim())
                return;
            switch (error)
            {
                case ConnectException typed:
                    _output.Fail(id, typed.Code, typed.Message);
                    break;
                // A ConnectException is tested first, so its own code wins. Plain cancellation
                // here comes from ConnectTimeout, because the other cancellers claim before they
                // cancel and the claim check above has already returned.
                case OperationCanceledException:
                    _output.Fail(id, "timeout", "the notebook did not finish connecting");
                    break;
                default:
                    Output.Log($"huion-ble: connect failed: {error}");
                    _output.Fail(id, "connectFailed", error.Message);
                    break;
            }
        }
        finally
        {
            lock (_sync)
                if (ReferenceEquals(_connect, request))
                    _connect = null;
        }
    }

    /// <summary>
    /// Opens the device, keeps a GATT session, finds the service and its two characteristics, then
    /// enables notifications. Any failure after the Link exists disposes it and rethrows to
    /// ConnectAsync.
    /// </summary>
    private async Task<Link> OpenLinkAsync(ulong address, Request request)
    {
        var token = request.Cancellation.Token;
        var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address).AsTask(token)
            ?? throw new ConnectException("notFound", "that notebook is no longer in reach");
        var link = new Link(this, address, device);
        // Exposed on the request so OnValue forwards notifications that arrive before ConnectAsync
        // stores the link as current.
        request.Opening = link;

        try
        {
            // The session keeps Windows holding the connection while it lives.
            link.Session = await GattSession.FromDeviceIdAsync(device.BluetoothDeviceId).AsTask(token);
            link.Session.MaintainConnection = true;

            // Uncached makes Windows ask the device itself rather than use stored results. A
            // non-success status becomes a ConnectException through ConnectException.From.
            var services = await device.GetGattServicesForUuidAsync(Uuids.HuionService, BluetoothCacheMode.Uncached).AsTask(token);
            if (services.Status != GattCommunicationStatus.Success)
                throw ConnectException.From(services.Status, "could not reach the notebook");
            foreach (var extra in services.Services.Skip(1))
                extra.Dispose(); // only the first is used
            link.Service = services.Services.FirstOrDefault()
                ?? throw new ConnectException("notHuion", "this device has no Huion service");

            var characteristics = await link.Service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached).AsTask(token);
            if (characteristics.Status != GattCommunicationStatus.Success)
                throw ConnectException.From(characteristics.Status, "could not read the notebook's characteristics");
            // Both characteristics are looked up by UUID, and missing either one fails the connect
            // as notHuion.
            link.Data = characteristics.Characteristics.FirstOrDefault(c => c.Uuid == Uuids.Data);
            link.Command = characteristics.Characteristics.FirstOrDefault(c => c.Uuid == Uuids.Command);
            if (link.Data is null || link.Command is null)
                throw new ConnectException("notHuion", "the notebook's data characteristics are missing");

            // Logged: the PDU size the session settled on, and any later change to it.
            Output.Log($"huion-ble: connected, MaxPduSize {link.Session.MaxPduSize}");
            link.Session.MaxPduSizeChanged += (session, _) => Output.Log($"huion-ble: MaxPduSize is now {session.MaxPduSize}");
            link.Subscribe();

            // Notifications on Data are required, so a refused descriptor write fails the whole
            // connect.
            var written = await link.Data.WriteClientCharacteristicConfigurationDescriptorWithResultAsync(
                GattClientCharacteristicConfigurationDescriptorValue.Notify).AsTask(token);
            if (written.Status != GattCommunicationStatus.Success)
                throw ConnectException.From(written.Status, "the notebook refused notifications");

            // Optional: a failure here is only logged.
            var properties = link.Command.CharacteristicProperties;
            // Notify is preferred, then Indicate. If Command supports neither, no descriptor is
            // written.
            var descriptor = properties.HasFlag(GattCharacteristicProperties.Notify) ? GattClientCharacteristicConfigurationDescriptorValue.Notify
                : properties.HasFlag(GattCharacteristicProperties.Indicate) ? GattClientCharacteristicConfigurationDescriptorValue.Indicate
                : GattClientCharacteristicConfigurationDescriptorValue.None;
            if (descriptor != GattClientCharacteristicConfigurationDescriptorValue.None)
            {
                try
                {
                    // The result status is not checked, and cancellation still propagates through
                    // the filter below.
                    await link.Command.WriteClientCharacteristicConfigurationDescriptorWithResultAsync(descriptor).AsTask(token);
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    Output.Log($"huion-ble: subscribing to FFE2 failed: {error.Message}");
                }
            }
            return link;
        }
        catch
        {
            await link.DisposeAsync();
            throw;
        }
    }

    // ── write ───────────────────────────────────────────────────────────────

    private async Task WriteAsync(string id, string? hex)
    {
        var link = CurrentLink();
        // A link without a Command characteristic, or one that has dropped, is answered the same
        // way as no link at all.
        if (link?.Command is null || !link.IsConnected)
        {
            _output.Fail(id, "notConnected", "no notebook is connected");
            return;
        }
        // For example, "0a0b" gives 2 bytes and is sent. An empty string, text that does not
        // parse, or 65 bytes is rejected.
        if (!Bytes.TryParseHex(hex, out var frame) || frame.Length is 0 or > MaxFrameBytes)
        {
            _output.Fail(id, "badRequest", $"hex must be 1–{MaxFrameBytes} bytes");
            return;
        }

        GattWriteResult result;
        try
        {
            // Write without response means Success only says the stack accepted the frame, not
            // that the notebook acknowledged it.
            result = await link.Command.WriteValueWithResultAsync(Bytes.ToBuffer(frame), GattWriteOption.WriteWithoutResponse);
        }
        catch (Exception error) // ObjectDisposed, COMException: the link went away while writing
        {
            _output.Fail(id, "notConnected", error.Message);
            return;
        }

        switch (result.Status)
        {
            case GattCommunicationStatus.Success:
                _output.Ok(id, null);
                break;
            // Unreachable uses the same code as a missing link, so the client handles both the
            // same way.
            case GattCommunicationStatus.Unreachable:
                _output.Fail(id, "notConnected", "the notebook is out of reach");
                break;
            default:
                _output.Fail(id, "writeFailed", result.Status.ToString());
                break;
        }
    }

    // ── identity ────────────────────────────────────────────────────────────

    private async Task ReadIdentityAsync(string id)
    {
        var link = CurrentLink();
        if (link is null || !link.IsConnected)
        {
            _output.Fail(id, "notConnected", "no notebook is connected");
            return;
        }

        // One 4 s deadline is shared by three reads running in parallel. Each read returns null
        // instead of throwing, so WhenAll always completes and any missing field becomes null in
        // the answer.
        using var deadline = new CancellationTokenSource(ReadTimeout);
        var systemId = ReadCharacteristicAsync(link.Device, Uuids.DeviceInfoService, Uuids.SystemId, deadline.Token);
        var manufacturer = ReadCharacteristicAsync(link.Device, Uuids.DeviceInfoService, Uuids.Manufacturer, deadline.Token);
        var battery = ReadCharacteristicAsync(link.Device, Uuids.BatteryService, Uuids.Battery, deadline.Token);
        await Task.WhenAll(systemId, manufacturer, battery);

        // The system id is sent as hex only when non-empty. The manufacturer is decoded as UTF-8
        // with trailing NULs trimmed. The battery level is the first byte, so [0x57] gives 87.
        string? systemIdHex = systemId.Result is { Length: > 0 } raw ? Bytes.ToHex(raw) : null;
        string? made = manufacturer.Result is { } m ? System.Text.Encoding.UTF8.GetString(m).TrimEnd('\0') : null;
        int? level = battery.Result is { Length: > 0 } b ? b[0] : null;

        _output.Ok(id, new JsonObject
        {
            ["peripheralId"] = FormatAddress(link.Address),
            ["name"] = string.IsNullOrEmpty(link.Device.Name) ? "Huion Note" : link.Device.Name,
            ["systemId"] = systemIdHex,
            ["manufacturer"] = made,
            ["battery"] = level,
        });
    }

    /// <summary>
    /// Fetches the service, then the characteristic, then its value, all uncached. A failed status,
    /// a missing item, an exception or cancellation each yield null.
    /// </summary>
    private static async Task<byte[]?> ReadCharacteristicAsync(BluetoothLEDevice device, Guid serviceUuid, Guid characteristicUuid, CancellationToken token)
    {
        GattDeviceServicesResult? services = null;
        try
        {
            services = await device.GetGattServicesForUuidAsync(serviceUuid, BluetoothCacheMode.Uncached).AsTask(token);
            var service = services.Status == GattCommunicationStatus.Success ? services.Services.FirstOrDefault() : null;
            if (service is null)
                return null;

            var characteristics = await service.GetCharacteristicsForUuidAsync(characteristicUuid, BluetoothCacheMode.Uncached).AsTask(token);
            var characteristic = characteristics.Status == GattCommunicationStatus.Success ? characteristics.Characteristics.FirstOrDefault() : null;
            if (characteristic is null)
                return null;

            var read = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached).AsTask(token);
            return read.Status == GattCommunicationStatus.Success ? Bytes.From(read.Value) : null;
        }
        catch (Exception error)
        {
            Output.Log($"huion-ble: reading {characteristicUuid} failed: {error.Message}");
            return null;
        }
        finally
        {
            // Every service returned is disposed here, including the one that was read, once its
            // value is copied out.
            if (services is not null)
                foreach (var service in services.Services)
                    service.Dispose();
        }
    }

    // ── disconnect / link ───────────────────────────────────────────────────

    private async Task DisconnectAsync(string id)
    {
        // Always answers Ok, even when nothing was connected or pending.
        Link? link;
        Request? pending = null;
        lock (_sync)
        {
            link = _link;
            _link = null;

            // A disconnect answers the connect it cancels; connect's own cancellation path doesn't
            // answer, so the two never compete to answer one request.
            if (_connect is { } request && request.TryClaim())
                pending = request;
        }
        if (pending is not null)
        {
            // Cancelled only after the claim, so the connect's own catch finds the request claimed
            // and stays silent while its pending await ends.
            pending.Cancellation.Cancel();
            _output.Fail(pending.Id, "cancelled", "a disconnect called this connect off");
        }
        if (link is not null)
            await link.DisposeAsync();
        _output.Ok(id, null);
    }

    /// <summary>
    /// Used by connect to drop a link it is about to replace.
    /// </summary>
    private async Task ReleaseAsync(Link link)
    {
        lock (_sync)
            if (ReferenceEquals(_link, link))
                _link = null;
        await link.DisposeAsync();
    }

    private Link? CurrentLink()
    {
        lock (_sync)
            return _link;
    }

    // Called by a Link on its own notifications, and on the session ending.
    internal void OnValue(Link link, string characteristic, byte[] value)
    {
        // Checked under the lock, but the event is emitted outside it.
        lock (_sync)
            if (!ReferenceEquals(_link, link) && !ReferenceEquals(_connect?.Opening, link))
                return; // from a link that is neither current nor being opened
        _output.Emit(new JsonObject { ["event"] = "value", ["characteristic"] = characteristic, ["hex"] = Bytes.ToHex(value) });
    }

    /// <summary>
    /// Only the current link raises the disconnected event, so a link that was replaced, released
    /// or disconnected on purpose drops silently.
    /// </summary>
    internal void OnLinkDropped(Link link)
    {
        lock (_sync)
        {
            if (!ReferenceEquals(_link, link))
                return; // the one being replaced, or already answered for
            _link = null;
        }
        _output.Emit(new JsonObject { ["event"] = "disconnected" });
        // The disposal runs without being awaited, so a callback from the link does not wait on
        // its own disposal.
        _ = link.DisposeAsync().AsTask();
    }

    // ── helpers ─────────────────────────────────────────────────────────────

    private void Replace(ref Request? slot, Request next, string reason)
    {
        // The swap happens under the lock, and the old request is claimed outside it. An old
        // request that already claimed itself, having answered or finished, is left alone.
        Request? previous;
        lock (_sync)
        {
            previous = slot;
            slot = next;
        }
        if (previous is not null && previous.TryClaim())
        {
            previous.Cancellation.Cancel();
            _output.Fail(previous.Id, "superseded", reason);
        }
    }

    /// <summary>
    /// An empty or null advertised name falls back to a fixed display name.
    /// </summary>
    private static JsonObject Found(ulong address, string? name) => new()
    {
        ["peripheralId"] = FormatAddress(address),
        ["name"] = string.IsNullOrEmpty(name) ? "Huion Note" : name,
    };

    /// <summary>
    /// Prints the low six bytes, most significant first. For example, 0xA1B2C3D4E5F6 gives
    /// "A1:B2:C3:D4:E5:F6", and the top two bytes of the ulong are ignored.
    /// </summary>
    internal static string FormatAddress(ulong address)
    {
        return string.Join(':', Enumerable.Range(0, 6).Select(i =>
            ((address >> (8 * (5 - i))) & 0xFF).ToString("X2", System.Globalization.CultureInfo.InvariantCulture)));
    }

    private static bool TryParseAddress(string text, out ulong address)
    {
        // Colons are stripped anywhere. Exactly 12 hex digits must remain, so "A1:B2:C3:D4:E5:F6"
        // and "a1b2c3d4e5f6" both parse to 0xA1B2C3D4E5F6, while a "0x" prefix fails.
        var raw = text.Replace(":", string.Empty, StringComparison.Ordinal);
        address = 0;
        return raw.Length == 12 && ulong.TryParse(raw, System.Globalization.NumberStyles.AllowHexSpecifier,
            System.Globalization.CultureInfo.InvariantCulture, out address);
    }

    private static string? ReadString(JsonObject parameters, string name)
    {
        // Returns null when the key is missing or the value is not a JSON string. Numbers are not
        // converted to text.
        if (parameters[name] is not JsonValue value || !value.TryGetValue<string>(out var text))
            return null;
        return text;
    }

    /// <summary>
    /// Accepts a whole number, or a finite fractional number truncated toward zero, so 2500.9 gives
    /// 2500. Strings, NaN and infinities give null.
    /// </summary>
    private static int? ReadInt(JsonObject parameters, string name)
    {
        if (parameters[name] is not JsonValue value)
            return null;
        if (value.TryGetValue<int>(out var whole))
            return whole;
        if (!value.TryGetValue<double>(out var fraction) || !double.IsFinite(fraction))
            return null;
        return (int)fraction;
    }
}
