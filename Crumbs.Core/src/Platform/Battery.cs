/*
 * Sums capacity and charge across the system batteries the battery class driver exposes, and
 * returns null when none qualify. Read walks the present device interfaces of the battery class
 * through SetupDi, opens each one, binds to it with its tag, then asks for its information block,
 * its status and its temperature. Batteries that are not system batteries, or are short-term, are
 * skipped. The totals are combined into health and charge percentages only once the device list is
 * released.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace Crumbs.Platform;

/// <summary>
/// Battery state and per-battery wear, straight from the battery class driver.
///
/// Everything here comes from SetupDi plus the IOCTL_BATTERY_QUERY_TAG,
/// IOCTL_BATTERY_QUERY_INFORMATION and IOCTL_BATTERY_QUERY_STATUS controls.
/// A capacity of 0xFFFFFFFF reads as "unknown", not as empty.
///
/// Never throws: a machine with no battery, or a driver that refuses, returns null.
/// </summary>
internal static partial class Battery
{
    private static readonly Guid BatteryClass = new("72631E54-78A4-11D0-BCF7-00AA00B7B32A");

    private const uint IOCTL_BATTERY_QUERY_TAG = 0x294040;
    private const uint IOCTL_BATTERY_QUERY_INFORMATION = 0x294044;
    private const uint IOCTL_BATTERY_QUERY_STATUS = 0x29404C;

    private const int BatteryInformation = 0;
    private const int BatteryTemperature = 2;

    private const uint SystemBattery = 0x80000000;
    private const uint ShortTerm = 0x20000000;
    private const uint PowerOnline = 0x1;
    private const uint Charging = 0x4;
    private const uint Unknown = 0xFFFFFFFF;

    private const uint GenericRead = 0x80000000;

    public static unsafe Crumbs.Core.BatteryInfo? Read()
    {
        var classGuid = BatteryClass;
        var set = Native.SetupDiGetClassDevs(ref classGuid, 0, 0, Native.DIGCF_PRESENT | Native.DIGCF_DEVICEINTERFACE);
        // No device list means no readable battery, so null here rather than an empty result.
        if (set == nint.Zero || set == Native.INVALID_HANDLE_VALUE)
        {
            return null;
        }

        // Capacities are summed in long across all counted batteries, so several large uint
        // readings cannot overflow.
        long designedCapacity = 0;
        long fullChargedCapacity = 0;
        long remainingCapacity = 0;
        int dischargeCycles = 0;
        bool anySystem = false;
        bool charging = false;
        bool pluggedIn = false;
        double? temperatureC = null;

        // These stack buffers are reused for every battery. The request is the tag, an information
        // level and a zero argument, and each pass overwrites whatever it needs.
        uint* request = stackalloc uint[3];
        byte* information = stackalloc byte[36];
        uint* status = stackalloc uint[5];
        uint* statusBuffer = stackalloc uint[4];

        try
        {
            // At most eight interfaces are looked at, and the first failed enumeration ends the
            // walk.
            for (uint index = 0; index < 8; index++)
            {
                var iface = new Native.SP_DEVICE_INTERFACE_DATA { cbSize = (uint)sizeof(Native.SP_DEVICE_INTERFACE_DATA) };
                if (!Native.SetupDiEnumDeviceInterfaces(set, 0, ref classGuid, index, ref iface))
                {
                    break;
                }

                var path = DevicePath(set, ref iface);
                if (path is null)
                {
                    continue;
                }

                using var device = Native.OpenDevice(path, access: GenericRead);
                if (device is null)
                {
                    continue;
                }

                // Bind to one battery with its tag; only system batteries that
                // are not short-term (such as a UPS) are counted.
                uint tag = 0;
                uint bound = 0;
                // A tag of zero means no battery is bound to this device, so it is skipped like a
                // failed call.
                if (!Native.DeviceIoControl(device, IOCTL_BATTERY_QUERY_TAG, &tag, 4, &bound, 4, out _, 0)
                    || bound == 0)
                {
                    continue;
                }
                request[0] = bound;
                // This line resets the level on every pass, because the temperature query below
                // leaves request[1] set to BatteryTemperature.
                request[1] = BatteryInformation;
                request[2] = 0;

                if (!Native.DeviceIoControl(device, IOCTL_BATTERY_QUERY_INFORMATION, request, 12, information, 36, out _, 0))
                {
                    continue;
                }

                var info = new ReadOnlySpan<byte>(information, 36);
                // The capabilities flags are the first four bytes of the information block.
                uint capabilities = BinaryPrimitives.ReadUInt32LittleEndian(info);
                if ((capabilities & SystemBattery) == 0 || (capabilities & ShortTerm) != 0)
                {
                    continue;
                }
                uint designed = BinaryPrimitives.ReadUInt32LittleEndian(info[12..]);
                uint fullCharged = BinaryPrimitives.ReadUInt32LittleEndian(info[16..]);
                uint cycles = BinaryPrimitives.ReadUInt32LittleEndian(info[32..]);

                // The status request is the battery's tag followed by zeros.
                new Span<uint>(status, 5).Clear();
                status[0] = bound;
                if (!Native.DeviceIoControl(device, IOCTL_BATTERY_QUERY_STATUS, status,
                        20, statusBuffer, 16, out _, 0))
                {
                    continue;
                }

                // A battery only counts once its tag, information and status queries have all
                // succeeded.
                anySystem = true;
                // Capacities the driver reports as unknown stay out of the totals.
                if (designed != Unknown && fullCharged != Unknown)
                {
                    designedCapacity += designed;
                    fullChargedCapacity += fullCharged;
                }
                var rate = new ReadOnlySpan<uint>(statusBuffer, 4);
                if (rate[1] != Unknown)
                {
                    remainingCapacity += rate[1];
                }
                // Cycles keep the highest count of any battery rather than a sum, clamped so the
                // int cast cannot wrap.
                dischargeCycles = Math.Max(dischargeCycles, (int)Math.Min(cycles, int.MaxValue));
                charging |= (rate[0] & Charging) != 0;
                pluggedIn |= (rate[0] & PowerOnline) != 0;

                // Battery temperature in tenths of a Kelvin, worked out in one
                // double so no intermediate can overflow.
                request[1] = BatteryTemperature;
                uint temperature = 0;
                // Only the first battery that reports a temperature above 2000 sets it. The
                // reading is converted from tenths of a Kelvin to Celsius and rounded to one
                // decimal.
                if (temperatureC is null
                    && Native.DeviceIoControl(device, IOCTL_BATTERY_QUERY_INFORMATION, request, 12, &temperature, 4, out _, 0)
                    && temperature > 2000)
                {
                    temperatureC = Math.Round((temperature / 10.0) - 273.15, 1);
                }
            }
        }
        finally
        {
            // Runs on every exit, including the continues and any exception, so the device list is
            // always destroyed.
            Native.SetupDiDestroyDeviceInfoList(set);
        }

        if (!anySystem)
        {
            return null;
        }

        // Health truncates: full 39,999 against designed 50,000 gives 3,999,900 / 50,000 = 79.
        // Charge rounds instead: remaining 20,000 of full 40,000 gives 50. Both are capped at 100,
        // and each is null when its inputs are zero.
        return new Crumbs.Core.BatteryInfo
        {
            HealthPercent = designedCapacity > 0 && fullChargedCapacity > 0
                ? (int)Math.Min(100, fullChargedCapacity * 100 / designedCapacity)
                : null,
            Cycles = dischargeCycles > 0 ? dischargeCycles : null,
            ChargePercent = fullChargedCapacity > 0 && remainingCapacity > 0
                ? (int)Math.Min(100, Math.Round(remainingCapacity * 100.0 / fullChargedCapacity))
                : null,
            TemperatureC = temperatureC,
            Charging = charging,
            PluggedIn = pluggedIn,
        };
    }
}
