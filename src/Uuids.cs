/*
 * Expands 16-bit Bluetooth short ids into full 128-bit UUIDs for the Huion private service with
 * its data and command characteristics, and for the standard device information and battery
 * services.
 */
using Windows.Devices.Bluetooth;

namespace Tallera.HuionBle;

/// <summary>
/// The Huion private service and the standard services around it.
/// </summary>
internal static class Uuids
{
    public static readonly Guid HuionService = BluetoothUuidHelper.FromShortId(0xFFE0);
    public static readonly Guid Data = BluetoothUuidHelper.FromShortId(0xFFE1);
    public static readonly Guid Command = BluetoothUuidHelper.FromShortId(0xFFE2);

    // Standard services.
    public static readonly Guid DeviceInfoService = BluetoothUuidHelper.FromShortId(0x180A);
    /// <summary>
    /// These two are characteristics read under the device information service.
    /// </summary>
    public static readonly Guid SystemId = BluetoothUuidHelper.FromShortId(0x2A23);
    public static readonly Guid Manufacturer = BluetoothUuidHelper.FromShortId(0x2A29);
    public static readonly Guid BatteryService = BluetoothUuidHelper.FromShortId(0x180F);
    public static readonly Guid Battery = BluetoothUuidHelper.FromShortId(0x2A19);
}
