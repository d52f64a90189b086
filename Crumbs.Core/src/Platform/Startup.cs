using System.Xml;
using System.Xml.Linq;
using Crumbs.Core;
using Microsoft.Win32;

namespace Crumbs.Platform;

/// <summary>
/// Everything that starts when you log in, the places Task Manager's Startup tab reads: the Run keys,
/// the Startup folders, scheduled tasks started at log-on and Store apps' startup tasks. Broken
/// entries (the program they start is gone) are listed too, so they can be removed.
/// </summary>
internal static class Startup
{
    internal const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string Run32Path = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    internal const string ApprovedPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";
    const string StoreTasksPath = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData";

    public static List<StartupItem> Scan()
    {
        var items = new List<StartupItem>();
        // Each Run key goes with the StartupApproved key where Task Manager records it as on or off.
        items.AddRange(RunKey(RegistryHive.CurrentUser, RunPath, ApprovedPath + @"\Run"));
        items.AddRange(RunKey(RegistryHive.LocalMachine, RunPath, ApprovedPath + @"\Run"));
        items.AddRange(RunKey(RegistryHive.LocalMachine, Run32Path, ApprovedPath + @"\Run32"));
        items.AddRange(Folder(Environment.GetFolderPath(Environment.SpecialFolder.Startup), RegistryHive.CurrentUser));
        items.AddRange(Folder(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), RegistryHive.LocalMachine));
        items.AddRange(Tasks());
        items.AddRange(StoreApps());
        return [.. items.OrderBy(i => i.DisplayName, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>"HKCU\..." or "HKLM\...", the form reg.exe and the backups use.</summary>
    internal static string Name(RegistryHive hive, string path) => (hive == RegistryHive.CurrentUser ? @"HKCU\" : @"HKLM\") + path;

    /// <summary>
    /// Off when the first byte of its StartupApproved value is odd (Task Manager writes 03 and the time
    /// it was turned off); no value at all means on.
    /// </summary>
    internal static bool IsApproved(byte[]? value) => value is not { Length: > 0 } || (value[0] & 1) == 0;

    static List<StartupItem> RunKey(RegistryHive hive, string path, string approvedPath)
    {
        var found = new List<StartupItem>();
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var run = root.OpenSubKey(path);
            using var approved = root.OpenSubKey(approvedPath);
            foreach (var name in run?.GetValueNames() ?? [])
            {
                // The unnamed default value is not an entry.
                if (name.Length == 0 || run!.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string command) continue;
                var item = Entry(CommandLine.Target(command), command, name);
                item.Label = name;
                item.IsUserScope = hive == RegistryHive.CurrentUser;
                item.Enabled = IsApproved(approved?.GetValue(name) as byte[]);
                item.Source = StartupSource.RunKey;
                item.RegistryKey = Name(hive, path);
                item.ApprovedKey = Name(hive, approvedPath);
                found.Add(item);
            }
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        return found;
    }

    static List<StartupItem> Folder(string folder, RegistryHive hive)
    {
        var found = new List<StartupItem>();
        if (folder.Length == 0 || !Directory.Exists(folder)) return found;
        try
        {
            string approvedPath = ApprovedPath + @"\StartupFolder";
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var approved = root.OpenSubKey(approvedPath);
            foreach (var file in Directory.GetFiles(folder))
            {
                string name = Path.GetFileName(file);
                if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                // A shortcut starts what it points at; any other file starts itself.
                string? target = name.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? ShellLink.Target(file) : file;
                var item = Entry(target, target ?? file, Path.GetFileNameWithoutExtension(file));
                item.Label = name;
                item.IsUserScope = hive == RegistryHive.CurrentUser;
                item.Enabled = IsApproved(approved?.GetValue(name) as byte[]);
                item.Source = StartupSource.StartupFolder;
                item.FilePath = file;
                item.ApprovedKey = Name(hive, approvedPath);
                found.Add(item);
            }
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        return found;
    }

    /// <summary>
    /// Tasks with a log-on trigger, through the Task Scheduler service (its files are not readable
    /// without an administrator). Windows's own, under \Microsoft, are left out.
    /// </summary>
    static List<StartupItem> Tasks()
    {
        var found = new List<StartupItem>();
        dynamic? service = null;
        try
        {
            service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")!)!;
            service.Connect();
            var folders = new Stack<dynamic>();
            folders.Push(service.GetFolder(@"\"));
            while (folders.Count > 0)
            {
                dynamic folder = folders.Pop();
                // The service's collections count from 1.
                dynamic subs = folder.GetFolders(0);
                for (int i = 1; i <= (int)subs.Count; i++)
                    if (!((string)subs.Item(i).Path).StartsWith(@"\Microsoft", StringComparison.OrdinalIgnoreCase)) folders.Push(subs.Item(i));
                // 1 = TASK_ENUM_HIDDEN: hidden tasks start at log-on just the same.
                dynamic tasks = folder.GetTasks(1);
                for (int i = 1; i <= (int)tasks.Count; i++)
                {
                    dynamic task = tasks.Item(i);
                    if (FromTask((string)task.Path, (string)task.Name, (string)task.Xml, (bool)task.Enabled) is { } item) found.Add(item);
                }
            }
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or UnauthorizedAccessException
                                       or ArgumentNullException or PlatformNotSupportedException or XmlException) { }
        finally { if (service is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(service); }
        return found;
    }

    /// <summary>One task's definition, as its XML has it: started at log-on, by a program it runs.</summary>
    internal static StartupItem? FromTask(string path, string name, string xml, bool enabled)
    {
        var root = XDocument.Parse(xml).Root;
        if (root is null) return null;
        XElement? Child(XElement? e, string local) => e?.Elements().FirstOrDefault(c => c.Name.LocalName == local);
        bool logon = Child(root, "Triggers")?.Elements().Any(t => t.Name.LocalName == "LogonTrigger"
            && !string.Equals(Child(t, "Enabled")?.Value.Trim(), "false", StringComparison.OrdinalIgnoreCase)) == true;
        var exec = Child(Child(root, "Actions"), "Exec");
        if (!logon || Child(exec, "Command")?.Value.Trim() is not { Length: > 0 } program) return null;

        string quoted = program.Contains(' ') && !program.StartsWith('"') ? "\"" + program + "\"" : program;
        string command = (quoted + " " + Child(exec, "Arguments")?.Value.Trim()).Trim();
        var item = Entry(CommandLine.Target(command), command, name);
        item.Label = name;
        item.IsUserScope = false;
        item.Enabled = enabled;
        item.Source = StartupSource.ScheduledTask;
        item.TaskPath = path;
        return item;
    }

    /// <summary>Store apps' startup tasks, with their state as Settings keeps it: 2 and 4 are on.</summary>
    static List<StartupItem> StoreApps()
    {
        var found = new List<StartupItem>();
        try
        {
            using var tasks = Registry.CurrentUser.OpenSubKey(StoreTasksPath);
            if (tasks is null) return found;
            var apps = InstalledApps.StoreApps().Where(a => a.PackageFamilyName is not null)
                .DistinctBy(a => a.PackageFamilyName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(a => a.PackageFamilyName!, StringComparer.OrdinalIgnoreCase);
            foreach (var family in tasks.GetSubKeyNames())
            {
                using var package = tasks.OpenSubKey(family);
                foreach (var id in package?.GetSubKeyNames() ?? [])
                {
                    using var task = package!.OpenSubKey(id);
                    if (task?.GetValue("State") is not int state) continue;
                    apps.TryGetValue(family, out var app);
                    found.Add(new StartupItem
                    {
                        DisplayName = app?.Name ?? AppNames.PrettyLabel(family.Split('_')[0]),
                        Label = app is { Publisher.Length: > 0 } ? app.Publisher : id,
                        IsUserScope = true,
                        Enabled = state is 2 or 4,
                        Command = app?.AppUserModelId ?? family,
                        Source = StartupSource.StoreApp,
                        RegistryKey = Name(RegistryHive.CurrentUser, StoreTasksPath + @"\" + family + @"\" + id),
                        PackageKey = family,
                    });
                }
            }
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        return found;
    }

    /// <summary>What every source shares: the name to show and whether the program is still there.</summary>
    static StartupItem Entry(string? target, string command, string name)
    {
        bool exists = target is not null && CommandLine.Exists(target);
        return new StartupItem
        {
            DisplayName = (exists ? AppNames.Describe(target!) : null) ?? AppNames.PrettyLabel(name),
            Command = command,
            Target = target,
            AppPath = exists ? target : null,
            TargetMissing = CommandLine.IsMissing(target, _ => exists),
        };
    }
}
