using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Crumbs.Core;
using Microsoft.Win32;

namespace Crumbs.Platform;

/// <summary>
/// The Protection page's check-up: drive encryption, the firewall, virus protection, Windows Update
/// and the screen lock, each read the way Windows Security and Settings show it, with the settings
/// page that changes it.
/// </summary>
internal static class SecurityCheckup
{
    const string FirewallPolicy = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy";

    /// <summary>Updates older than this are worth a look.</summary>
    const int UpdateDays = 35;

    static readonly Regex Hex = new(@"0x([0-9a-fA-F]{8})", RegexOptions.Compiled);

    public static List<SecurityCheck> Run() => [Encryption(), Firewall(), Malware(), Updates(), ScreenLock()];

    /// <summary>BitLocker (or device encryption) on the system drive, as Explorer reports it to anyone.</summary>
    static SecurityCheck Encryption()
    {
        string drive = (Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\").TrimEnd('\\');
        // System.Volume.BitLockerProtection: 1 on, 2 off, 3 encrypting, 4 decrypting, 5 suspended, 6 locked.
        object? state = OnSta(() =>
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")!)!;
            try { return (object?)shell.NameSpace(17).ParseName(drive).ExtendedProperty("System.Volume.BitLockerProtection"); }
            finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
        });
        int value = state is int i ? i : state is uint u ? (int)u : 0;
        bool on = value is 1 or 3 or 6;
        return new("encryption", "Drive encryption", on ? CheckStatus.Ok : CheckStatus.Attention,
            on ? $"The system drive ({drive}) is encrypted."
               : value == 5 ? "Encryption is suspended on the system drive, so its files could be read if the PC were stolen."
               : "The system drive isn't encrypted. If the PC were stolen, its files could be read.",
            "ms-settings:deviceencryption");
    }

    /// <summary>Windows Firewall for each kind of network (a policy wins over the setting), or another firewall that is on.</summary>
    static SecurityCheck Firewall()
    {
        var off = new List<string>();
        foreach (var (profile, name) in new[] { ("DomainProfile", "work"), ("StandardProfile", "private"), ("PublicProfile", "public") })
        {
            int? policy = Dword(Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\WindowsFirewall\" + profile, "EnableFirewall");
            if ((policy ?? Dword(Registry.LocalMachine, FirewallPolicy + @"\" + profile, "EnableFirewall")) == 0) off.Add(name);
        }
        var other = Products("FirewallProduct").FirstOrDefault(p => p.On);
        if (off.Count == 0 || other.Name is not null)
            return new("firewall", "Firewall", CheckStatus.Ok,
                off.Count == 0 ? "On for every network." : other.Name + " is on.", "windowsdefender://network");
        return new("firewall", "Firewall", CheckStatus.Attention,
            $"Off for {string.Join(" and ", off)} networks, so other devices there can reach this PC.", "windowsdefender://network");
    }

    /// <summary>The antivirus Windows Security Center knows of: on, and with current definitions.</summary>
    static SecurityCheck Malware()
    {
        var products = Products("AntiVirusProduct");
        var on = products.Where(p => p.On).ToList();
        var current = on.FirstOrDefault(p => p.UpToDate);
        if (current.Name is not null)
            return new("malware", "Virus protection", CheckStatus.Ok, $"{current.Name} is on and up to date.", "windowsdefender://threat");
        return new("malware", "Virus protection", CheckStatus.Attention,
            on.Count > 0 ? $"{on[0].Name} is on, but its virus definitions are out of date." : "No virus protection is on.",
            "windowsdefender://threat");
    }

    /// <summary>Paused updates, or none installed for a while, from the Windows Update agent.</summary>
    static SecurityCheck Updates()
    {
        using (var ux = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings"))
            if (ux?.GetValue("PauseUpdatesExpiryTime") is string until
                && DateTime.TryParse(until, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var expiry) && expiry > DateTime.UtcNow)
                return new("updates", "Windows Update", CheckStatus.Attention,
                    $"Updates are paused until {Fmt.ShortDate(expiry.ToLocalTime())}.", "ms-settings:windowsupdate");

        DateTime? installed = null;
        try
        {
            dynamic auto = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.AutoUpdate")!)!;
            try { installed = auto.Results.LastInstallationSuccessDate is DateTime d && d.Year > 2000 ? d.ToLocalTime() : null; }
            finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(auto); }
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or ArgumentNullException or InvalidCastException) { }

        if (installed is { } last && (DateTime.Now - last).TotalDays <= UpdateDays)
            return new("updates", "Windows Update", CheckStatus.Ok, $"Up to date. Last installed {Fmt.Relative(last)}.", "ms-settings:windowsupdate");
        return new("updates", "Windows Update", CheckStatus.Attention,
            installed is { } old ? $"No updates installed since {Fmt.ShortDate(old)}." : "Windows can't say when it last installed updates.",
            "ms-settings:windowsupdate");
    }

    /// <summary>
    /// Whether the PC locks by itself when left: a lock policy, a screen saver that asks to sign in, or
    /// sleep (when plugged in) with sign-in required on waking.
    /// </summary>
    static SecurityCheck ScreenLock()
    {
        int? minutes = null;
        if (Dword(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "InactivityTimeoutSecs") is > 0 and var policy)
            minutes = policy / 60;
        using (var desktop = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop"))
            if (desktop?.GetValue("ScreenSaveActive") as string == "1" && desktop.GetValue("ScreenSaverIsSecure") as string == "1"
                && int.TryParse(desktop.GetValue("ScreenSaveTimeOut") as string, out int seconds) && seconds > 0)
                minutes = Math.Min(minutes ?? int.MaxValue, seconds / 60);
        // Sleep after (seconds, 0 = never), and whether waking asks for the password (1).
        if (PowerSetting("SUB_SLEEP", "STANDBYIDLE") is > 0 and var sleep && PowerSetting("SUB_NONE", "CONSOLELOCK") != 0)
            minutes = Math.Min(minutes ?? int.MaxValue, sleep / 60);

        return minutes is { } m
            ? new("screenlock", "Screen lock", CheckStatus.Ok, $"The PC locks after {Fmt.Plural(Math.Max(1, m), "minute")} away.", "ms-settings:signinoptions")
            : new("screenlock", "Screen lock", CheckStatus.Attention,
                "The PC doesn't lock by itself, so anyone can use it while you're away.", "ms-settings:signinoptions");
    }

    // ---- Helpers ---------------------------------------------------------

    static int? Dword(RegistryKey hive, string path, string name)
    {
        try
        {
            using var key = hive.OpenSubKey(path);
            return key?.GetValue(name) as int?;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }

    /// <summary>
    /// Security Center's products of one kind. Its productState packs the state as 0x0WSSDD: SS 0x10
    /// or 0x11 when on, DD 0x00 when the definitions are current.
    /// </summary>
    static List<(string? Name, bool On, bool UpToDate)> Products(string kind) =>
        Wmi.All(@"root\SecurityCenter2", $"SELECT displayName, productState FROM {kind}")
            .Select(r => (Wmi.Text(r, "displayName"), Convert.ToInt64(r["productState"] ?? 0L)))
            .Select(p => (p.Item1, ((p.Item2 >> 12) & 0xF) == 1, ((p.Item2 >> 4) & 0xF) == 0)).ToList();

    /// <summary>The current plan's plugged-in value of one power setting, read through powercfg; null when unknown.</summary>
    static int? PowerSetting(string group, string setting)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "powercfg.exe"))
            {
                ArgumentList = { "/query", "SCHEME_CURRENT", group, setting },
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
            });
            if (p is null) return null;
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(10_000);
            HelperTools.Add(p.TotalProcessorTime);
            // The last two values are the current AC and DC indexes; the plugged-in one comes first.
            var values = Hex.Matches(output);
            return values.Count >= 2 ? Convert.ToInt32(values[^2].Groups[1].Value, 16) : null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { return null; }
    }

    /// <summary>Shell objects want a single-threaded apartment; the check-up runs on the thread pool.</summary>
    static object? OnSta(Func<object?> read)
    {
        object? result = null;
        var thread = new Thread(() =>
        {
            try { result = read(); }
            catch (Exception e) when (e is System.Runtime.InteropServices.COMException or ArgumentNullException
                                           or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return result;
    }
}
