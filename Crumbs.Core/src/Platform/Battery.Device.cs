namespace Crumbs.Platform;

internal static partial class Battery
{
    /// <summary>
    /// The device path (\\?\…) of one enumerated battery interface, to open for the battery
    /// IOCTLs; null when SetupDi won't give it.
    /// </summary>
    private static unsafe string? DevicePath(nint set, ref Native.SP_DEVICE_INTERFACE_DATA iface)
    {
        // The first call only reports how big the detail block is.
        Native.SetupDiGetDeviceInterfaceDetail(set, ref iface, null, 0, out uint size, 0);
        if (size == 0)
        {
            return null;
        }
        byte* detail = stackalloc byte[(int)size];
        // SP_DEVICE_INTERFACE_DETAIL_DATA_W: cbSize, then the path as UTF-16 from offset 4. cbSize
        // is the fixed part's size - 8 in a 64-bit process (padded), 6 in a 32-bit one.
        *(uint*)detail = IntPtr.Size == 8 ? 8u : 6u;
        if (!Native.SetupDiGetDeviceInterfaceDetail(set, ref iface, detail, size, out _, 0))
        {
            return null;
        }
        return new string((char*)(detail + 4));
    }
}
