using System.IO;
using System.Text.RegularExpressions;
using Crumbs.Core;
using Microsoft.Win32;

namespace Crumbs.Platform;

/// <summary>
/// The "System tab" readout: what the box is and how loaded it is, read only — never guessed.
/// Every field is read from Windows; a field Windows can't answer comes back empty rather than
/// as a made-up number. This stays read-only.
/// </summary>
internal static class SystemInfo
{
    // Placeholder strings firmware vendors leave in SMBIOS fields; none of them names a real product.
    private static readonly Regex Junk = new(
        "^(to be filled.*|system (product name|manufacturer|version)|default string|o\\.?e\\.?m\\.?|" +
        "not applicable|none|n/a|undefined|invalid|x\\.x|all series|type1productconfigid|0+|123456789|" +
        "base board.*|default)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>A point-in-time readout of the machine: model, CPU, memory, boot time, pagefile and system disk.</summary>
    public static SystemSnapshot Snapshot()
    {
        var s = new SystemSnapshot
        {
            Model = Model(),
            CpuName = CpuName(),
            Cores = Environment.ProcessorCount,
            RamBytes = Native.MemoryStatus().ullTotalPhys,
            BootTime = DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64),
            PagefileUsed = PagefileUsed(),
        };
        // A drive that vanished mid-read means no figure, not a non-snapshot.
        try
        {
            // GetPathRoot turns the system directory into its drive root, e.g.
            // "C:\\Windows\\system32" becomes "C:\\"; "C:\\" is used only if it returns null.
            var drive = new System.IO.DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\");
            // AvailableFreeSpace is the space open to the current user, which under disk quotas
            // can be less than TotalFreeSpace.
            s.DiskFree = drive.AvailableFreeSpace;
            s.DiskTotal = drive.TotalSize;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
        return s;
    }

    /// <summary>
    /// A firmware string worth showing: not empty, and not one of the "fill me in" placeholders OEMs leave set.
    /// </summary>
    private static bool Real(string? s) => !string.IsNullOrWhiteSpace(s) && !Junk.IsMatch(s.Trim());

    /// <summary>
    /// The vendor's actual name out of the various strings SMBIOS gives: "Micro-Star International Co., Ltd."
    /// is the board vendor's own form of what every user calls MSI; "ASUSTeK COMPUTER INC." is ASUS. An
    /// unlisted vendor falls through to its own string minus the corporate suffixes.
    /// </summary>
    internal static string PrettyVendor(string vendor)
    {
        string v = vendor.Trim();
        // The first matching prefix wins, so an entry must come before any shorter prefix it
        // should override.
        foreach (var (prefix, pretty) in Vendors)
            if (v.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return pretty;
        // An unlisted vendor loses everything from the first suffix word onward, e.g. "Foo
        // Technology Co., Ltd." becomes "Foo"; stray commas or dots left at the end are then
        // trimmed.
        return VendorSuffix.Replace(v, "").Trim().TrimEnd(',', '.').Trim();
    }

    /// <summary>
    /// The box's model, composed from the three WMI tables that each carry part of it: the computer system,
    /// the system product and the base board.
    /// </summary>
    private static string Model()
    {
        var system = Wmi.First("root\\cimv2", "SELECT Manufacturer, Model FROM Win32_ComputerSystem");
        var product = Wmi.First("root\\cimv2", "SELECT Vendor, Name, Version FROM Win32_ComputerSystemProduct");
        var board = Wmi.First("root\\cimv2", "SELECT Manufacturer, Product FROM Win32_BaseBoard");
        return ComposeModel(
            Wmi.Text(system, "Manufacturer"), Wmi.Text(system, "Model"),
            Wmi.Text(product, "Vendor"), Wmi.Text(product, "Version"),
            Wmi.Text(board, "Manufacturer"), Wmi.Text(board, "Product"));
    }

    /// <summary>
    /// The composition rule, kept free of WMI so it's testable: on Lenovo the product version is the
    /// friendlier name; elsewhere the system model wins unless the board product already contains it, in
    /// which case the board product (and its vendor) is used. A trailing parenthesised board code is dropped,
    /// a box naming no model is "{vendor} PC" or just "PC", and the vendor prefixes the model unless it's
    /// already there.
    /// </summary>
    internal static string ComposeModel(
        string? sysVendor, string? sysModel,
        string? productVendor, string? productVersion,
        string? boardVendor, string? boardProduct)
    {
        // Only the system or product vendor is used here; the board vendor is considered only when
        // the board product supplies the model.
        string? vendor = Real(sysVendor) ? sysVendor : Real(productVendor) ? productVendor : null;

        string? model = null;
        if (vendor != null && vendor.StartsWith("Lenovo", StringComparison.OrdinalIgnoreCase)
            && Real(productVersion))
        {
            model = productVersion;
        }
        else if (Real(sysModel) && (!Real(boardProduct) || !boardProduct!.Contains(sysModel!.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            // When the board product contains the system model, it is the more specific string and
            // is used instead. For example, a model "X1" with a board "X1 Pro (AB-12)" takes the
            // board branch.
            model = sysModel;
        }
        else if (Real(boardProduct))
        {
            model = boardProduct;
            // The vendor follows the board product so that the name and its maker come from the
            // same table.
            if (Real(boardVendor)) vendor = boardVendor;
        }
        else if (Real(sysModel)) model = sysModel;

        // A box with no usable model still gets a label, "Dell PC" or just "PC", never an empty
        // string.
        if (model == null) return vendor != null ? $"{PrettyVendor(vendor)} PC" : "PC";

        // The board code is stripped before the vendor prefix test. The match is case-sensitive,
        // so a lowercase code is kept.
        model = BoardCode.Replace(model.Trim(), "").Trim();
        if (vendor == null) return model;
        string pretty = PrettyVendor(vendor);
        // The test uses the pretty vendor name, so a model already starting with "Dell" is not
        // shown as "Dell Dell …".
        return model.StartsWith(pretty, StringComparison.OrdinalIgnoreCase) ? model : $"{pretty} {model}";
    }

    private static string CpuName()
    {
        // Read from the registry's processor description rather than WMI.
        try
        {
            // Only the first processor's entry is read.
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            if (key?.GetValue("ProcessorNameString") is string s && s is not null) return PrettyCpu(s);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
        }
        return "";
    }

    /// <summary>The registry's CPU name in a readout's shape: the (R)/(TM)/® trademark dust is noise and the doubled spaces left behind collapse to one.</summary>
    internal static string PrettyCpu(string name)
        => Regex.Replace(name.Replace("(R)", "").Replace("(TM)", "").Replace("(tm)", "").Replace("®", "").Replace("™", ""), @"\s+", " ").Trim();

    /// <summary>
    /// Pagefile currently in use in bytes, 0 without one. CurrentUsage is in megabytes and a uint, so it is
    /// widened to ulong before the shift to bytes.
    /// </summary>
    private static ulong PagefileUsed()
    {
        ulong total = 0;
        foreach (var row in Wmi.All("root\\cimv2", "SELECT CurrentUsage FROM Win32_PageFileUsage"))
            if (row["CurrentUsage"] is uint mb) total += (ulong)mb << 20;
        return total;
    }

    /// <summary>
    /// Total size of installed applications in bytes, from the uninstall registry — the same caveat as
    /// Settings ▸ Apps: it's self-reported, some installers lie about it. A program listed in more than
    /// one view (same name and version) counts once.
    /// </summary>
    public static long AppsBytes()
    {
        // Name and version are joined with a control character, so "A" + "1.2" and "A1" + ".2"
        // give different keys.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var entry in UninstallEntries())
            if (entry.SizeKb > 0 && seen.Add(entry.Name + "\x01" + entry.Version))
                total += entry.SizeKb * 1024;
        return total;
    }

    /// <summary>
    /// One installed-program row of the uninstall registry. Size is EstimatedSize in KB — the uninstall
    /// registry's own unit — and 0 when absent; entries with a ParentKeyName or an update ReleaseType are
    /// already filtered out.
    /// </summary>
    internal sealed record UninstallEntry(
        string Name, string Version, long SizeKb,
        string? DisplayIcon, string? InstallLocation);

    /// <summary>
    /// Every named, non-update program in the uninstall registry, across the machine's 64- and 32-bit views
    /// and the current user's.
    /// </summary>
    internal static List<UninstallEntry> UninstallEntries()
    {
        var list = new List<UninstallEntry>();
        // This order decides which view's row counts first when AppsBytes drops duplicates.
        foreach (var (hive, view) in new[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser,  RegistryView.Registry64),
        })
            try
            {
                // Open the hive in the requested view explicitly, so each view is read as itself.
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var root = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
                // A view without an Uninstall key adds nothing and the loop moves to the next
                // view.
                if (root is null) continue;
                foreach (var name in root.GetSubKeyNames())
                {
                    using var key = root.OpenSubKey(name);
                    // A subkey that can't be opened, or has no display name, is not a listed
                    // program.
                    if (key?.GetValue("DisplayName") is not string displayName || string.IsNullOrWhiteSpace(displayName))
                    {
                        continue;
                    }
                    // The ReleaseType test is an ordinal, case-sensitive Contains.
                    if (key.GetValue("ParentKeyName") is string      // an update bundled under its product
                        || key.GetValue("ReleaseType") is string release && release.Contains("Update"))
                    {
                        continue;
                    }
                    // Only a REG_DWORD arrives as int; a size stored as any other type counts as
                    // 0. A DWORD above int.MaxValue arrives negative here.
                    long kb = key.GetValue("EstimatedSize") is int kbInt ? kbInt : 0;
                    list.Add(new UninstallEntry(
                        displayName.Trim(),
                        (key.GetValue("DisplayVersion") as string ?? "").Trim(),
                        (uint)kb,                              // EstimatedSize is a DWORD read back as int: reinterpret as unsigned
                        key.GetValue("DisplayIcon") as string,
                        key.GetValue("InstallLocation") as string));
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                // One unreadable hive costs its own rows, not the whole overview.
            }
        return list;
    }

    // Corporate-noise words bolted on after the real vendor name, e.g. "Micro-Star International Co., Ltd.".
    private static readonly Regex VendorSuffix = new(
        @"[,.]?\s+(Inc\.?|Corporation|Corp\.?|Co\.,?\s*Ltd\.?|Ltd\.?|LLC|GmbH|Limited|Technology|Computer)\b.*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // prefix → display name, matched case-insensitively against the raw SMBIOS string.
    private static readonly (string Prefix, string Pretty)[] Vendors =
    {
        ("Micro-Star",   "MSI"),
        ("ASUSTeK",      "ASUS"),
        ("ASUS",         "ASUS"),
        ("Gigabyte",     "Gigabyte"),
        ("ASRock",       "ASRock"),
        ("Dell",         "Dell"),
        ("Hewlett-Packard", "HP"),
        ("HP",           "HP"),
        ("Lenovo",       "Lenovo"),
        ("Microsoft",    "Microsoft"),
        ("Acer",         "Acer"),
        ("Samsung",      "Samsung"),
        ("Razer",        "Razer"),
        ("Alienware",    "Alienware"),
        ("Framework",    "Framework"),
        ("Intel",        "Intel"),
        ("Apple",        "Apple"),
        ("Toshiba",      "Toshiba"),
        ("Dynabook",     "Dynabook"),
        ("Fujitsu",      "Fujitsu"),
        ("Sony",         "Sony"),
        ("LG Electronics","LG"),
        ("Huawei",       "Huawei"),
        ("Xiaomi",       "Xiaomi"),
        ("Medion",       "Medion"),
        ("Gateway",      "Gateway"),
        ("Biostar",      "Biostar"),
        ("EVGA",         "EVGA"),
        ("Supermicro",   "Supermicro"),
        ("VMware",       "VMware"),
        ("innotek",      "VirtualBox"),
        ("QEMU",         "QEMU"),
        ("Parallels",    "Parallels"),
    };

    // A trailing parenthesised board code on a model name, e.g. "(MS-7C56)", is dropped. Anchored at the
    // end, so a parenthesised part mid-string is left alone.
    private static readonly Regex BoardCode = new(@"\s*\([A-Z0-9]{2,}-?[A-Z0-9]+\)$", RegexOptions.Compiled);
}
