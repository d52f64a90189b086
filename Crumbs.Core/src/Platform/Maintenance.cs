using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Crumbs.Platform;

/// <summary>
/// The Maintenance page's jobs — the plumbing Disk Cleanup can't reach, each done with a tool or
/// call the OS itself ships.
/// </summary>
public static class Maintenance
{
    /// <summary>
    /// Pack = 4 puts each long at a 4-byte boundary, as the native FILETIME pairs of DWORDs are.
    /// Without it, CreationTime would move from offset 4 to 8, and every later field would read
    /// shifted. The struct is 36 bytes: 4 + 3×8 + 4 + 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
    private struct WIN32_FILE_ATTRIBUTE_DATA
    {
        public uint FileAttributes;
        public long CreationTime, LastAccessTime, LastWriteTime;
        public uint FileSizeHigh, FileSizeLow;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetFileAttributesEx(string name, int infoLevel,
        out WIN32_FILE_ATTRIBUTE_DATA data);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint session, int flags, string key);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint session);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint session, uint files, string[] fileNames,
        uint apps, nint applications, uint services, nint serviceNames);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmShutdown(uint session, uint flags, nint callback);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmRestart(uint session, int reserved, nint callback);

    /// <summary>
    /// A full path under the system directory means the tool is not looked up through PATH.
    /// </summary>
    private static string System32(string exe) =>
        Path.Combine(Environment.SystemDirectory, exe);

    /// <summary>Empty the resolver cache. No privilege the service doesn't already hold.</summary>
    public static bool FlushDns() => RunQuiet(System32("ipconfig.exe"), "/flushdns");

    /// <summary>
    /// <c>ie4uinit -show</c> flushes the shell's icon cache and repaints the desktop — not the
    /// thumbnail cache, whose databases Explorer holds open (<see cref="RebuildThumbnailCache"/>
    /// does that one, through Restart Manager).
    /// </summary>
    public static bool RefreshIconCache() => RunQuiet(System32("ie4uinit.exe"), "-show");

    /// <summary>Explorer's thumbnail databases — <c>thumbcache_32</c>.<c>db</c> and friends.</summary>
    private static string ExplorerData => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Microsoft", "Windows", "Explorer");

    public static (List<string> Files, long Bytes) ThumbnailCache()
    {
        try
        {
            List<string> files = Directory.EnumerateFiles(ExplorerData, "thumbcache_*.db").ToList();
            // A file removed between enumeration and sizing throws FileNotFoundException, which is
            // an IOException. The whole scan then reports empty.
            return (files, files.Sum(f => new FileInfo(f).Length));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ([], 0);
        }
    }

    /// <summary>
    /// Delete the thumbnail cache. Whatever can be deleted goes at once; the databases still held
    /// open are registered with Restart Manager, which closes their holders, then they are deleted
    /// and the holders restarted. Returns the bytes freed.
    /// </summary>
    public static long RebuildThumbnailCache()
    {
        List<string> files = ThumbnailCache().Files;
        if (files.Count == 0) return 0;
        long freed = DeleteAll(files);

        // Whatever still exists after the first pass is treated as held open.
        List<string> locked = files.Where(File.Exists).ToList();
        if (locked.Count == 0) return freed;

        // Any Restart Manager failure returns only what the first pass freed.
        if (RmStartSession(out uint session, 0, Guid.NewGuid().ToString("N")) != 0) return freed;
        try
        {
            string[] names = locked.ToArray();
            if (RmRegisterResources(session, (uint)names.Length, names, 0, 0, 0, 0) != 0) return freed;
            // No flags: not forced, so an app that can't be closed gracefully makes the shutdown
            // fail instead of being killed
            if (RmShutdown(session, 0, 0) != 0) return freed;

            freed += DeleteAll(locked);
            // The holders are restarted only after the deletion, so they reopen with the databases
            // gone. The restart result does not change the bytes returned.
            RmRestart(session, 0, 0);
        }
        finally
        {
            // This runs on every path once a session was started, including the early returns.
            RmEndSession(session);
        }
        return freed;
    }

    private static long DeleteAll(System.Collections.Generic.IEnumerable<string> files)
    {
        long freed = 0;
        foreach (string file in files)
        {
            try
            {
                // The size is read before deleting because the file is gone afterwards. Only files
                // actually deleted are counted.
                long size = new FileInfo(file).Length;
                File.Delete(file);
                freed += size;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A file still locked is left standing
            }
        }
        return freed;
    }

    /// <summary>The hibernation file, hiberfil.sys in the system drive's root.</summary>
    public static string HibernationFile => Path.Combine(Path.GetPathRoot(Environment.SystemDirectory)!, "hiberfil.sys");

    /// <summary>
    /// Hibernation and its file together: the setting is read from HKLM, and the size of
    /// <c>hiberfil.sys</c> in the system drive's root comes from <c>GetFileAttributesEx</c>,
    /// without opening the file.
    /// </summary>
    public static (bool Enabled, long Bytes) Hibernation()
    {
        bool enabled = false;
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Power");
            // A missing value or one that is not a DWORD reads as off.
            enabled = key?.GetValue("HibernateEnabled") is int value && value != 0;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            // unreadable: show it off
        }

        long bytes = 0;
        // Level 0 is GetFileExInfoStandard. It reads the attributes by name, so the size is
        // available even while the system holds the file open. If the call fails, the size stays
        // 0.
        if (GetFileAttributesEx(HibernationFile, 0, out WIN32_FILE_ATTRIBUTE_DATA data))
            bytes = ((long)data.FileSizeHigh << 32) | data.FileSizeLow;

        return (enabled, bytes);
    }

    public static bool SetHibernation(bool on, out bool declined) =>
        Elevated.Run(System32("powercfg.exe"), on ? "/hibernate on" : "/hibernate off", out declined);

    private static bool RunQuiet(string exe, string args)
    {
        try
        {
            using Process? p = Process.Start(new ProcessStartInfo(exe, args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
            });
            // A tool still running after 30 seconds is reported as failure and is not waited on
            // further.
            if (p is null || !p.WaitForExit(30_000)) return false;
            return p.ExitCode == 0;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
