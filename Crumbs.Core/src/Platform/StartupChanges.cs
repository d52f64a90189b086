using System.Text;
using Crumbs.Core;
using Microsoft.Win32;

namespace Crumbs.Platform;

/// <summary>
/// Turning startup items off and on the way Task Manager does (their StartupApproved value, so the
/// entry itself stays), removing them with a backup first, and putting removed ones back.
/// Everyone's entries (HKLM, the common Startup folder, scheduled tasks) go through Elevated.
/// </summary>
internal static class StartupChanges
{
    /// <summary>The RegistryKey a removed scheduled task's backup carries: its value is the task's XML.</summary>
    internal const string TaskBackup = "Task Scheduler";

    static string Schtasks => Path.Combine(Environment.SystemDirectory, "schtasks.exe");

    /// <summary>Twelve bytes: 02 for on; 03 and the time it was turned off for off, as Task Manager writes it.</summary>
    internal static byte[] Approved(bool enabled, DateTime now)
    {
        var value = new byte[12];
        value[0] = enabled ? (byte)2 : (byte)3;
        if (!enabled) BitConverter.TryWriteBytes(value.AsSpan(4), now.ToFileTimeUtc());
        return value;
    }

    public static bool SetEnabled(StartupItem item, bool enabled)
    {
        try
        {
            switch (item.Source)
            {
                case StartupSource.ScheduledTask:
                    return item.TaskPath is { } task && Elevated.IsPlain(task)
                        && Elevated.Run(Schtasks, $"/Change /TN {Elevated.Quote(task)} {(enabled ? "/ENABLE" : "/DISABLE")}", out _);

                case StartupSource.StoreApp:
                    // 2 is on, 1 is off by the user; Settings reads the same value.
                    if (item.RegistryKey is not { } storeKey || RegExport.UserPath(storeKey) is not { } storePath) return false;
                    using (var key = Registry.CurrentUser.OpenSubKey(storePath, writable: true))
                    {
                        if (key is null) return false;
                        key.SetValue("State", enabled ? 2 : 1, RegistryValueKind.DWord);
                    }
                    return true;

                default:
                    // The approved value is named like the Run value, or like the Startup folder's file.
                    string? name = item.Source == StartupSource.StartupFolder ? Path.GetFileName(item.FilePath) : item.Label;
                    if (item.ApprovedKey is not { } approved || string.IsNullOrEmpty(name)) return false;
                    byte[] value = Approved(enabled, DateTime.Now);
                    if (RegExport.UserPath(approved) is { } path)
                    {
                        using var key = Registry.CurrentUser.CreateSubKey(path, writable: true);
                        key.SetValue(name, value, RegistryValueKind.Binary);
                        return true;
                    }
                    return Elevated.SetRegistry([Elevated.RegChange.Binary(approved, name, value)], out _);
            }
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            ErrorLog.Write(e);
            return false;
        }
    }

    /// <summary>
    /// Remove each item, after writing down how to put it back: Run values and scheduled tasks as
    /// backups, Startup-folder files through the Recycle Bin. Everyone's entries are only touched with
    /// <paramref name="askForAdmin"/>; Store apps' startup tasks cannot be removed, only turned off.
    /// </summary>
    public static StartupOutcome Remove(IReadOnlyList<StartupItem> items, bool askForAdmin)
    {
        int removed = 0;
        var backups = new List<StartupBackup>();
        var recycled = new List<RecycledEntry>();
        bool declined = false;
        foreach (var item in items)
        {
            if (!item.IsUserScope && !askForAdmin) continue;
            try
            {
                switch (item.Source)
                {
                    case StartupSource.RunKey:
                    {
                        // No value is deleted without its backup.
                        if (item.RegistryKey is not { } runKey || Backup(runKey, item.Label, item.ApprovedKey ?? "") is not { } backup) continue;
                        bool ok;
                        if (RegExport.UserPath(runKey) is { } runPath)
                        {
                            using (var run = Registry.CurrentUser.OpenSubKey(runPath, writable: true)) run?.DeleteValue(item.Label, false);
                            if (RegExport.UserPath(backup.ApprovedKey) is { } approvedPath)
                                using (var approved = Registry.CurrentUser.OpenSubKey(approvedPath, writable: true)) approved?.DeleteValue(item.Label, false);
                            ok = true;
                        }
                        else
                        {
                            List<Elevated.RegChange> changes = [Elevated.RegChange.Delete(runKey, item.Label)];
                            if (backup.Approved.Length > 0) changes.Add(Elevated.RegChange.Delete(backup.ApprovedKey, item.Label));
                            ok = Elevated.SetRegistry(changes, out bool no);
                            declined |= no;
                        }
                        if (ok) { removed++; backups.Add(backup); }
                        break;
                    }
                    case StartupSource.StartupFolder:
                    {
                        if (item.FilePath is not { } file) continue;
                        bool no = false;
                        var outcome = item.IsUserScope ? Remover.RecycleChecked([file]) : Remover.RecycleAsAdmin([file], out no);
                        declined |= no;
                        if (!File.Exists(file)) { removed++; recycled.AddRange(outcome.Recycled); }
                        break;
                    }
                    case StartupSource.ScheduledTask:
                    {
                        if (item.TaskPath is not { } task || !Elevated.IsPlain(task) || TaskXml(task) is not { } xml) continue;
                        if (Elevated.Run(Schtasks, $"/Delete /TN {Elevated.Quote(task)} /F", out bool no))
                        {
                            removed++;
                            backups.Add(new StartupBackup(TaskBackup, task, xml, "", []));
                        }
                        declined |= no;
                        break;
                    }
                }
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                ErrorLog.Write(e);
            }
        }
        return new StartupOutcome(removed, backups, recycled, declined);
    }

    /// <summary>Write removed entries back, values and on/off state alike; the count of those that went back.</summary>
    public static int Restore(IEnumerable<StartupBackup> backups)
    {
        int restored = 0;
        foreach (var b in backups)
        {
            try
            {
                if (b.RegistryKey == TaskBackup)
                {
                    // schtasks takes a task's definition from a file, in UTF-16 as the service writes it.
                    string file = Path.Combine(Path.GetTempPath(), "crumbs-task-" + Guid.NewGuid().ToString("N") + ".xml");
                    File.WriteAllText(file, b.Value, Encoding.Unicode);
                    try
                    {
                        if (Elevated.IsPlain(b.ValueName)
                            && Elevated.Run(Schtasks, $"/Create /TN {Elevated.Quote(b.ValueName)} /XML {Elevated.Quote(file)} /F", out _))
                            restored++;
                    }
                    finally { File.Delete(file); }
                }
                else if (RegExport.UserPath(b.RegistryKey) is { } path)
                {
                    using (var run = Registry.CurrentUser.CreateSubKey(path, writable: true))
                        run.SetValue(b.ValueName, b.Value, b.Value.Contains('%') ? RegistryValueKind.ExpandString : RegistryValueKind.String);
                    if (b.Approved.Length > 0 && RegExport.UserPath(b.ApprovedKey) is { } approvedPath)
                        using (var approved = Registry.CurrentUser.CreateSubKey(approvedPath, writable: true))
                            approved.SetValue(b.ValueName, b.Approved, RegistryValueKind.Binary);
                    restored++;
                }
                else
                {
                    List<Elevated.RegChange> changes = [Elevated.RegChange.Text(b.RegistryKey, b.ValueName, b.Value)];
                    if (b.Approved.Length > 0) changes.Add(Elevated.RegChange.Binary(b.ApprovedKey, b.ValueName, b.Approved));
                    if (Elevated.SetRegistry(changes, out _)) restored++;
                }
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                ErrorLog.Write(e);
            }
        }
        return restored;
    }

    /// <summary>The Run value as it is stored (variables unexpanded) and its StartupApproved value, if any.</summary>
    static StartupBackup? Backup(string runKey, string name, string approvedKey)
    {
        var hive = RegExport.UserPath(runKey) is not null ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var run = root.OpenSubKey(runKey[5..]);
        if (run?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string value) return null;
        using var approved = approvedKey.Length > 5 ? root.OpenSubKey(approvedKey[5..]) : null;
        return new StartupBackup(runKey, name, value, approvedKey, approved?.GetValue(name) as byte[] ?? []);
    }

    /// <summary>A task's definition, read through the Task Scheduler service.</summary>
    static string? TaskXml(string path)
    {
        dynamic? service = null;
        try
        {
            service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")!)!;
            service.Connect();
            int cut = path.LastIndexOf('\\');
            dynamic folder = service.GetFolder(cut <= 0 ? @"\" : path[..cut]);
            return (string)folder.GetTask(path[(cut + 1)..]).Xml;
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or UnauthorizedAccessException or ArgumentNullException)
        {
            return null;
        }
        finally { if (service is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(service); }
    }
}
