using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Crumbs.Platform;

/// <summary>
/// The Win32 calls the probes share, in one place. Wrappers answer null, false or an empty set
/// when Windows refuses, and never throw for that; constants and structs keep their Windows names.
/// </summary>
internal static unsafe class Native
{
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    public const uint DIGCF_PRESENT = 0x2;
    public const uint DIGCF_DEVICEINTERFACE = 0x10;
    public const nint INVALID_HANDLE_VALUE = -1;
    /// <summary>The reparse-tag bit of links: the entry stands for another named place.</summary>
    public const uint NameSurrogate = 0x20000000;

    private const uint FILE_SHARE_READ = 0x1, FILE_SHARE_WRITE = 0x2, OPEN_EXISTING = 3;
    private const uint INVALID_FILE_SIZE = 0xFFFFFFFF;
    private const int ERROR_INSUFFICIENT_BUFFER = 122;

    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_MEMORY_COUNTERS_EX2
    {
        public uint cb;
        public uint PageFaultCount;
        public nuint PeakWorkingSetSize;
        public nuint WorkingSetSize;
        public nuint QuotaPeakPagedPoolUsage;
        public nuint QuotaPagedPoolUsage;
        public nuint QuotaPeakNonPagedPoolUsage;
        public nuint QuotaNonPagedPoolUsage;
        public nuint PagefileUsage;
        public nuint PeakPagefileUsage;
        public nuint PrivateUsage;
        public nuint PrivateWorkingSetSize;
        public ulong SharedCommitUsage;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SP_DEVICE_INTERFACE_DATA
    {
        public uint cbSize;
        public Guid InterfaceClassGuid;
        public uint Flags;
        public nuint Reserved;
    }

    /// <summary>The full path of a running process's executable, or null when it can't be opened or read.</summary>
    public static string? ImagePath(int pid)
    {
        nint handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, (uint)pid);
        if (handle == 0) return null;
        try { return ImagePath(handle); }
        finally { CloseHandle(handle); }
    }

    /// <summary>The executable path behind an open process handle (with query-limited rights at least).</summary>
    public static string? ImagePath(nint handle)
    {
        // Most paths fit the first buffer; a long one gets the 32K characters that are the most
        // Windows hands out.
        foreach (int capacity in (ReadOnlySpan<int>)[1024, 32768])
        {
            char[] buffer = new char[capacity];
            int size = buffer.Length;
            if (QueryFullProcessImageName(handle, 0, buffer, ref size)) return size > 0 ? new string(buffer, 0, size) : null;
            if (Marshal.GetLastPInvokeError() != ERROR_INSUFFICIENT_BUFFER) return null;
        }
        return null;
    }

    /// <summary>Expands an "@dll,-id" or "@{package?ms-resource:…}" string; null when it doesn't resolve.</summary>
    public static string? IndirectString(string source)
    {
        var buffer = new StringBuilder(1024);
        return SHLoadIndirectString(source, buffer, (uint)buffer.Capacity, 0) == 0 ? buffer.ToString() : null;
    }

    /// <summary>A known folder's current path (moved and redirected folders included), or null when the shell has none.</summary>
    public static string? KnownFolder(Guid id)
    {
        if (SHGetKnownFolderPath(in id, 0, 0, out nint path) != 0)
        {
            Marshal.FreeCoTaskMem(path);
            return null;
        }
        try { return Marshal.PtrToStringUni(path); }
        finally { Marshal.FreeCoTaskMem(path); }
    }

    /// <summary>The long form of a path ("C:\PROGRA~1" becomes "C:\Program Files"); the path itself when it can't be expanded.</summary>
    public static string LongPath(string path)
    {
        char[] buffer = new char[32768];
        uint length = GetLongPathName(path, buffer, (uint)buffer.Length);
        return length > 0 && length < buffer.Length ? new string(buffer, 0, (int)length) : path;
    }

    /// <summary>Physical memory and commit figures right now. All zero when the call fails.</summary>
    public static MEMORYSTATUSEX MemoryStatus()
    {
        var status = new MEMORYSTATUSEX { dwLength = (uint)sizeof(MEMORYSTATUSEX) };
        return GlobalMemoryStatusEx(ref status) ? status : default;
    }

    /// <summary>The process ids that own a visible top-level window with a title - the apps a user sees.</summary>
    public static HashSet<int> ProcessesWithWindows()
    {
        var pids = new HashSet<int>();
        // The window calls AppCloser declares for closing apps; only the title length is asked here.
        AppCloser.EnumWindows((window, _) =>
        {
            if (AppCloser.IsWindowVisible(window) && GetWindowTextLength(window) > 0
                && AppCloser.GetWindowThreadProcessId(window, out uint pid) != 0)
            {
                pids.Add((int)pid);
            }
            return true;
        }, 0);
        return pids;
    }

    /// <summary>Opens a device (or file) for DeviceIoControl; null when it can't be opened.</summary>
    public static SafeFileHandle? OpenDevice(string path, uint access)
    {
        var handle = CreateFile(path, access, FILE_SHARE_READ | FILE_SHARE_WRITE, 0, OPEN_EXISTING, 0, 0);
        if (!handle.IsInvalid) return handle;
        handle.Dispose();
        return null;
    }

    /// <summary>Bytes per cluster of the volume holding this path; null when the volume can't be read.</summary>
    public static long? ClusterSize(string path)
    {
        char[] volume = new char[32768];
        if (!GetVolumePathName(path, volume, (uint)volume.Length)) return null;
        string root = new string(volume).TrimEnd('\0');
        return GetDiskFreeSpace(root, out uint sectorsPerCluster, out uint bytesPerSector, out _, out _)
            ? (long)sectorsPerCluster * bytesPerSector
            : null;
    }

    /// <summary>What a file really takes on disk when compressed or sparse; null when it can't be read.</summary>
    public static long? CompressedSize(string path)
    {
        uint low = GetCompressedFileSize(path, out uint high);
        if (low == INVALID_FILE_SIZE && Marshal.GetLastPInvokeError() != 0) return null;
        return ((long)high << 32) | low;
    }

    /// <summary>
    /// A reparse point's tag, read from its directory entry; null when it can't be read. Tags
    /// with the name-surrogate bit (symlinks, junctions) point at another place; the rest (cloud
    /// placeholders, deduplicated or WOF-compressed files) are the file itself.
    /// </summary>
    public static uint? ReparseTag(string path)
    {
        nint find = FindFirstFileEx(path, 1, out WIN32_FIND_DATA data, 0, 0, 0); // FindExInfoBasic, FindExSearchNameMatch
        if (find == INVALID_HANDLE_VALUE) return null;
        FindClose(find);
        return data.dwReserved0;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
    private struct WIN32_FIND_DATA
    {
        public uint dwFileAttributes;
        public long ftCreationTime, ftLastAccessTime, ftLastWriteTime;
        public uint nFileSizeHigh, nFileSizeLow;
        public uint dwReserved0, dwReserved1;
        public fixed char cFileName[260];
        public fixed char cAlternateFileName[14];
    }

    [DllImport("kernel32.dll", EntryPoint = "FindFirstFileExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint FindFirstFileEx(string path, int infoLevel, out WIN32_FIND_DATA data, int searchOp, nint filter, uint flags);

    [DllImport("kernel32.dll")]
    private static extern bool FindClose(nint find);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetProcessTimes(nint process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", EntryPoint = "K32GetProcessMemoryInfo", SetLastError = true)]
    public static extern bool GetProcessMemoryInfo(nint process, PROCESS_MEMORY_COUNTERS_EX2* counters, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool DeviceIoControl(SafeHandle device, uint code, void* input, int inputSize, void* output, int outputSize, out uint returned, nint overlapped);

    [DllImport("kernel32.dll")]
    public static extern nint GetCurrentThread();

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetThreadPriority(nint thread, int priority);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint SetupDiGetClassDevs(ref Guid classGuid, nint enumerator, nint parent, uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    public static extern bool SetupDiEnumDeviceInterfaces(nint set, nint device, ref Guid interfaceClass, uint index, ref SP_DEVICE_INTERFACE_DATA data);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool SetupDiGetDeviceInterfaceDetail(nint set, ref SP_DEVICE_INTERFACE_DATA data, void* detail, uint detailSize, out uint requiredSize, nint deviceInfo);

    [DllImport("setupapi.dll", SetLastError = true)]
    public static extern bool SetupDiDestroyDeviceInfoList(nint set);

    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, char[] name, ref int size);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int SHLoadIndirectString(string source, StringBuilder output, uint size, nint reserved);

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(in Guid id, uint flags, nint token, out nint path);

    [DllImport("kernel32.dll", EntryPoint = "GetLongPathNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetLongPathName(string shortPath, char[] longPath, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW")]
    private static extern int GetWindowTextLength(nint window);

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", EntryPoint = "GetVolumePathNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumePathName(string path, char[] volume, uint size);

    [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpace(string root, out uint sectorsPerCluster, out uint bytesPerSector, out uint freeClusters, out uint totalClusters);

    [DllImport("kernel32.dll", EntryPoint = "GetCompressedFileSizeW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetCompressedFileSize(string path, out uint high);
}
