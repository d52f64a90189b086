using System.Diagnostics;
using System.IO;
using System.Security;
using Microsoft.Win32;
using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>Which apps have used the camera, microphone and other sensors, read from the
/// CapabilityAccessManager "ConsentStore".</summary>
/// <remarks>Packaged apps are subkeys of each capability's key; desktop programs sit under its
/// <c>NonPackaged</c> subkey, named by their path with <c>#</c> instead of <c>\</c>. The
/// machine-wide store only contributes the device-level switch.
/// <para>Values: <c>Deny</c> in <c>Value</c> blocks; <c>LastUsedTimeStart</c> later than
/// <c>LastUsedTimeStop</c> means in use right now.</para></remarks>
public static partial class CameraMicAccess
{
    // The capabilities shown, keyed by their ConsentStore subkey; a new capability is one row,
    // not another branch.
    private static readonly Kind[] Kinds =
    [
        new(PrivacyCapability.Camera, "webcam", "Camera"),
        new(PrivacyCapability.Microphone, "microphone", "Microphone"),
        new(PrivacyCapability.Location, "location", "Location"),
        new(PrivacyCapability.ScreenCapture, "graphicsCaptureProgrammatic", "Screen capture"),
        new(PrivacyCapability.ScreenCaptureWithoutBorder, "graphicsCaptureWithoutBorder", "Screen capture without border"),
    ];

    internal const string StorePath =
        @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore";

    private sealed record Kind(PrivacyCapability Capability, string Key, string Name);

    /// <summary>The Settings page for one capability.</summary>
    public static string SettingsUri(PrivacyCapability capability) =>
        $"ms-settings:privacy-{Kinds.First(k => k.Capability == capability).Key}";

    /// <summary>Reads the live consent store of the current user and the machine, naming
    /// packaged apps from the AppModel repository.</summary>
    public static List<CapabilityAccess> Scan()
    {
        try
        {
            using var userStore = Registry.CurrentUser.OpenSubKey(StorePath);
            // The 64-bit view keeps a 32-bit process from being redirected to a different copy of
            // the machine store.
            using var machineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var machineStore = machineKey.OpenSubKey(StorePath);
            return Read(
                KeyReader.From(userStore),
                KeyReader.From(machineStore),
                new StorePackages().Name,
                IsRunning);
        }
        // An unreadable store yields no rows.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
        {
            return [];
        }
    }

    /// <summary>The scan itself, over readers instead of the live registry and <paramref
    /// name="packageName"/>/<paramref name="isRunning"/> instead of the package repository and the
    /// process list - so a test can build a store in memory and run it here. <see cref="Scan"/> is
    /// this with the real sources wired in.</summary>
    internal static List<CapabilityAccess> Read(KeyReader user, KeyReader machine,
        Func<string, string?> packageName, Func<string, bool> isRunning)
    {
        var results = new List<CapabilityAccess>();
        foreach (var kind in Kinds)
        {
            var userApps = user.SubKeys(kind.Key);
            // A capability missing from both stores gets no row; if only the machine store has it,
            // the row still appears, with no apps.
            if (userApps is null && machine.SubKeys(kind.Key) is null)
                continue; // this device has no such sensor

            // Layering: a Deny at any level blocks.
            var deviceGrant = !Denied(machine.Value(kind.Key, "Value"));
            var userGrant = !Denied(user.Value(kind.Key, "Value"));
            var win32Path = kind.Key + @"\NonPackaged";
            var win32Grant = !Denied(user.Value(win32Path, "Value"));

            var apps = new List<AppAccess>();
            foreach (var family in userApps ?? [])
            {
                // NonPackaged holds the desktop programs, which are read separately below;
                // skipping it keeps it from being listed as a packaged app.
                if (family.Equals("NonPackaged", StringComparison.OrdinalIgnoreCase)) continue;
                var path = kind.Key + @"\" + family;
                var (last, inUse) = Usage(user, path);
                var name = packageName(family);
                apps.Add(new AppAccess(
                    kind.Capability,
                    string.IsNullOrEmpty(name) ? PrettyFamily(family) : name,
                    family,
                    true,
                    deviceGrant && userGrant && !Denied(user.Value(path, "Value")),
                    last,
                    inUse));
            }
            foreach (var exe in user.SubKeys(win32Path) ?? [])
            {
                var path = win32Path + @"\" + exe;
                var (last, inUse) = Usage(user, path);
                // "C:#Tools#cam.exe" becomes "C:\Tools\cam.exe".
                var fullPath = exe.Replace('#', '\\');
                // For desktop programs a start past stop is not enough: a process at that path
                // must also be running.
                apps.Add(new AppAccess(kind.Capability, DesktopName(fullPath), fullPath, false,
                    deviceGrant && userGrant && win32Grant && !Denied(user.Value(path, "Value")),
                    last, inUse && isRunning(fullPath)));
            }

            // Rows follow the order of Kinds. Apps never used sort after dated ones, because a
            // null date counts as DateTime.MinValue.
            results.Add(new(kind.Capability, kind.Name, SettingsUri(kind.Capability),
                deviceGrant, userGrant, win32Grant,
                apps.OrderByDescending(a => a.InUse)                        // on now, always
                    .ThenByDescending(a => a.LastUsed ?? DateTime.MinValue) // then newest first
                    .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList()));
        }
        return results;
    }

    private static bool Denied(object? value) =>
        value is string s && s.Equals("Deny", StringComparison.OrdinalIgnoreCase);

    /// <summary>Both timestamps are FILETIMEs; a start past its stop means “still in use”.</summary>
    private static (DateTime? Last, bool InUse) Usage(KeyReader keys, string path)
    {
        var start = FileTime(keys.Value(path, "LastUsedTimeStart"));
        var stop = FileTime(keys.Value(path, "LastUsedTimeStop"));
        // Start 200 and stop 100 give last 200 and in use. Both 0 give no date and not in use.
        var last = Math.Max(start, stop);
        return (last > 0 ? DateTime.FromFileTimeUtc(last).ToLocalTime() : null, start > stop);
    }

    /// <summary>Widens a QWORD or DWORD registry value to the FILETIME it encodes; 0 when
    /// there's no usable timestamp.</summary>
    private static long FileTime(object? value)
    {
        // DWORD values are widened. Any other type, or no value, reads as 0.
        var v = value switch { long l => l, int i => i, _ => 0L };
        // Zero, negative or past-MaxValue ticks become 0. Otherwise FromFileTimeUtc would throw on
        // them, and one bad record would end the scan.
        return v > 0 && v <= MaxFileTime ? v : 0;
    }

    /// <summary><see cref="DateTime.MaxValue"/> as a FILETIME - the ceiling of the
    /// representable range.</summary>
    private static readonly long MaxFileTime = DateTime.MaxValue.ToFileTimeUtc();

    /// <summary>The exe's own description, else a name made from its file name.</summary>
    private static string DesktopName(string exe) =>
        AppNames.Describe(exe) ?? AppNames.ForExe(Path.GetFileName(exe), null);

    /// <summary>"Microsoft.ZuneMusic_8wekyb3d8bbwe" → a label made from "ZuneMusic".</summary>
    internal static string PrettyFamily(string family)
    {
        // With no underscore the whole family is the stem. With no dot the whole stem is the
        // label.
        var stem = family.Split('_')[0];
        var dot = stem.LastIndexOf('.');
        return AppNames.PrettyLabel(dot >= 0 ? stem[(dot + 1)..] : stem);
    }

    private static bool IsRunning(string exe)
    {
        var name = Path.GetFileNameWithoutExtension(exe);
        // A path with no file name can't match a process, so it reads as not running.
        if (name.Length == 0) return false;
        var processes = Process.GetProcessesByName(name);
        try
        {
            // A same-named process whose image path can't be read counts as a match, which leans
            // toward reporting the app in use.
            return processes.Any(p => Native.ImagePath(p.Id) is not { } path
                                      || path.Equals(exe, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            // Each Process holds an OS handle, and all of them are released even if the check
            // throws.
            foreach (var process in processes) process.Dispose();
        }
    }


    /// <summary>A store handed to <see cref="Read"/> - subkeys and named values, the only two
    /// things a <c>ConsentStore</c> holds. From the live registry via <see cref="From"/>; memory
    /// in the tests.</summary>
    internal sealed class KeyReader(Func<string, string[]?> subKeys, Func<string, string, object?> value)
    {
        /// <summary>Null when the key doesn't exist - "this device has no such sensor", which is
        /// distinct from an empty list.</summary>
        public string[]? SubKeys(string path) => subKeys(path);
        public object? Value(string path, string name) => value(path, name);

        /// <summary>
        /// Every read opens its subkey afresh and disposes it, so no key stays open between calls.
        /// </summary>
        public static KeyReader From(RegistryKey? root) => new(
            path => Open(root, path, k => k.GetSubKeyNames()),
            (path, name) => Open(root, path, k => k.GetValue(name)));

        private static T? Open<T>(RegistryKey? root, string path, Func<RegistryKey, T> read) where T : class
        {
            // A missing hive reads as no subkeys and no values everywhere.
            if (root is null) return null;
            try
            {
                using var k = root.OpenSubKey(path);
                return k is null ? null : read(k);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
            {
                return null;
            }
        }
    }
}
