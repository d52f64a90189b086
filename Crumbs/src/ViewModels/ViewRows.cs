using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Crumbs.Core;
using Crumbs.Platform;

namespace Crumbs.ViewModels;

/// A folder the user told Crumbs to ignore.
public sealed class IgnoreRow
{
    private readonly string path;
    public IgnoreRow(string path, AppModel m) { this.path = path; Remove = new RelayCommand(() => m.Unignore(this.path)); }

    public string Path => path;
    /// <summary>
    /// Trailing backslashes are trimmed first, so "D:\\Photos\\" shows "Photos". A drive root such
    /// as "D:\\" yields an empty file name and falls back to the full path.
    /// </summary>
    public string Name { get { var n = System.IO.Path.GetFileName(path.TrimEnd('\\')); return n.Length > 0 ? n : path; } }
    public System.Windows.Input.ICommand Remove { get; }
}

/// Something that holds up the start of the machine.
public sealed class SlowStartupRow
{
    private readonly SlowStartupItem s;
    private readonly bool divider;
    public SlowStartupRow(SlowStartupItem s, bool divider) { this.s = s; this.divider = divider; }

    public string Name => s.Name;
    /// <summary>
    /// For example, 4.25 seconds shows "4.3" and 3.0 shows "3".
    /// </summary>
    public string Detail => $"Held up startup by about {s.AverageSeconds:0.#} s";
    public bool Divider => divider;
}

/// A program that has stopped responding or keeps the processor busy.
public sealed class SlowRow
{
    private readonly ProcessGroup g;
    private readonly bool hung;
    private readonly bool divider;
    public SlowRow(ProcessGroup g, bool hung, AppModel m, bool divider)
    {
        this.g = g; this.hung = hung; this.divider = divider;
        // Quit goes ahead only when RequireLicense returns true. ForceQuit calls the model
        // directly.
        Quit = new RelayCommand(() => { if (m.RequireLicense()) m.Quit(this.g); });
        ForceQuit = new RelayCommand(() => m.ForceQuit(this.g));
    }

    public string Name => g.Name;
    public string? ExePath => g.ExePath;
    public bool Divider => divider;
    public bool Hung => hung;
    /// <summary>
    /// The CPU share is rounded to a whole number, so 12.6 shows "13%".
    /// </summary>
    public string Reason => hung ? "Not responding" : $"Using {g.Cpu:0}% of the processor";
    public System.Windows.Input.ICommand Quit { get; }
    public System.Windows.Input.ICommand ForceQuit { get; }
}

/// A backup of a phone or tablet kept on this machine.
public sealed class DeviceBackupRow
{
    private readonly MobileBackup b;
    private readonly bool divider;
    public DeviceBackupRow(MobileBackup b, AppModel m, bool divider)
    { this.b = b; this.divider = divider; Remove = new RelayCommand(() => m.RemoveDeviceBackup(this.b)); }

    public string Name => b.DeviceName;
    /// <summary>
    /// Missing parts are dropped by OfType, so no empty separators appear.
    /// </summary>
    public string Detail => string.Join(" · ",
        new[] { b.Model, b.IosVersion != null ? "iOS " + b.IosVersion : null,
                b.LastBackup is { } d ? "backed up " + AppModel.When(d) : null,
                Fmt.Bytes(b.Bytes) }.OfType<string>());
    public bool Divider => divider;

    /// Not backed up within the last month, or with no date at all.
    public bool IsOld => b.LastBackup is not { } d || DateTime.Now - d > TimeSpan.FromDays(30);
    public bool IsRecent => !IsOld;

    public System.Windows.Input.ICommand Remove { get; }
}

/// A row in the browser extensions list: the browser, its name and where it lives.
public sealed class ExtensionBrowserRow
{
    private readonly ExtensionBrowser b;
    public ExtensionBrowserRow(ExtensionBrowser b)
    {
        this.b = b;
        OpenPage = new RelayCommand(() =>
        {
            if (b.ExePath is null)
                return;
            try
            {
                // Runs the browser directly with its page arguments rather than through the shell.
                // The Process handle is disposed at once because the row does not track it. Only
                // start failures are swallowed; any other exception propagates.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(b.ExePath, b.PageArguments())
                { UseShellExecute = false })?.Dispose();
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        });
    }

    public string Name => b.Name;
    public string? ExePath => b.ExePath;
    public string Count
    {
        get
        {
            // For example: "3 extensions, 1 turned off".
            var count = Fmt.Plural(b.Extensions.Count, "extension");
            var off = b.Extensions.Count(e => !e.Enabled);
            return count + (off > 0 ? $", {off} turned off" : "");
        }
    }
    /// Profiles are named only when there is a choice to make between them.
    private bool ManyProfiles => b.Extensions.Select(e => e.ProfileFolder).Distinct().Count() > 1;
    /// <summary>
    /// Enabled extensions sort first, because false orders before true, then by name. Each read
    /// builds a new list of rows.
    /// </summary>
    public List<ExtensionRow> Items => b.Extensions
        .OrderBy(e => !e.Enabled)
        .ThenBy(e => e.Name)
        .Select(e => new ExtensionRow(e, ManyProfiles))
        .ToList();

    public bool CanOpen => b.CanOpenPage;
    public System.Windows.Input.ICommand OpenPage { get; }
}

/// One extension in the browser extensions list.
public sealed class ExtensionRow
{
    private readonly BrowserExtension e;
    private readonly bool showProfile;
    public ExtensionRow(BrowserExtension e, bool showProfile) { this.e = e; this.showProfile = showProfile; }

    public string Name => e.Name;
    public string Detail => (e.Enabled ? "On" : "Turned off")
        + (string.IsNullOrEmpty(e.Version) ? "" : " · " + e.Version)
        + (showProfile ? " · " + e.Profile : "");
}

/// One installed app in the list. The checkbox picks it up to remove, the way files are picked
/// up to recycle, and the button removes it on its own.
public sealed partial class InstalledAppRow : ObservableObject
{
    private readonly InstalledApp a;
    private readonly AppModel m;
    [ObservableProperty] private bool divider;
    /// True while the view is writing the state back in, so Select All is not read as a command.
    private bool quietly;

    public InstalledAppRow(InstalledApp app, AppModel model, bool picked)
    {
        // Assigns the backing field rather than the property, so building a row does not send the
        // model's own pick state back to it through PickInstalled.
        a = app; m = model; isChecked = picked;
        Uninstall = new RelayCommand(() => m.UninstallOne(a));
    }

    public InstalledApp App => a;
    public string Name => a.Name;
    public string? IconPath => IconFor(a);
    public string Detail => string.Join(" · ",
        new[]
        {
            a.UninstallerMissing ? "Uninstaller missing" : null,
            string.IsNullOrWhiteSpace(a.Publisher) ? null : a.Publisher,
            a.LastUsed is { } u ? Fmt.LastOpened(u, DateTime.Now) : null,
            a.InstallDate is { } d ? "Installed " + AppModel.When(d) : null,
        }.OfType<string>());
    /// The status reads in the caution colour: missing an uninstaller is a problem to fix.
    public Avalonia.Media.IBrush DetailBrush
        => new Avalonia.Media.SolidColorBrush(a.UninstallerMissing ? Crumbs.Theme.T.Caution : Crumbs.Theme.T.Text2);
    /// Blank until a scan has measured it.
    public string Size => a.Bytes > 0 ? Fmt.Bytes(a.Bytes) : "";
    /// Only things that can be acted on qualify. A registry entry that declares no uninstaller
    /// gives Crumbs nothing to run.
    public bool CanPick => !a.NoRemove
        && (a.IsStore || a.UninstallerMissing || a.IsWindowsInstaller
            || !string.IsNullOrWhiteSpace(a.UninstallString));
    /// The button's wording: Crumbs never pretends to remove what it cannot.
    public string ActionText => a.UninstallerMissing ? "Remove" : "Uninstall";
    public string ActionTip => a.UninstallerMissing ? "Its uninstaller is gone. Removes what it left behind and its entry in Settings › Apps."
        : a.IsStore ? "Removes it for you, the way Settings does."
        : "Runs its own uninstaller, then shows what it left behind.";
    public System.Windows.Input.ICommand Uninstall { get; }

    /// The icon's path: Avalonia's loader addresses files and packaged assets, not a Windows
    /// resource table, so "prog.exe,1" is cut down to the file it names.
    internal static string? IconFor(InstalledApp a)
    {
        if (a.IsStore)
            return a.AppUserModelId is { } aumid ? "shell:AppsFolder\\" + aumid : null;
        if (string.IsNullOrWhiteSpace(a.DisplayIcon))
            return null;
        var path = a.DisplayIcon.Trim();
        var comma = path.LastIndexOf(',');
        // Cuts off a trailing resource index such as ",1" or ",-101", so "prog.exe,1" becomes
        // "prog.exe". If the part after the last comma is not a number, the text is kept as it
        // stands. A comma at index 0 is never treated as an index.
        if (comma > 0 && int.TryParse(path[(comma + 1)..].Trim(), out _))
            path = path[..comma];
        // The quotes are removed after the cut because the index follows the closing quote. For
        // example, "\"%ProgramFiles%\\a.exe\",0" becomes "%ProgramFiles%\\a.exe", which is then
        // expanded.
        return Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
    }

    /// Sets the box without passing the change back to the model.
    internal void SetChecked(bool on) { quietly = true; IsChecked = on; quietly = false; }
    /// <summary>
    /// Lets the model refresh the size text once a scan has measured the app.
    /// </summary>
    internal void SizeChanged() => OnPropertyChanged(nameof(Size));

    [ObservableProperty] private bool isChecked;
    /// <summary>
    /// The generated setter calls this only when the value actually differs. A click while quietly
    /// is false forwards the new state to the model.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) { if (!quietly) m.PickInstalled(a, value); }
}

/// One option in the filter row above the installed-apps list.
public sealed record FilterPill(string Label, string Count, bool On, System.Windows.Input.ICommand Pick);

/// One file in a list, with the reason it is there.
public sealed class SpaceFileRow : ObservableObject
{
    private readonly string path;
    private readonly long bytes;
    private readonly DateTime usedUtc;
    private readonly string reason;
    private readonly AppModel m;
    public SpaceFileRow(string path, long bytes, DateTime usedUtc, string reason, AppModel m)
    { this.path = path; this.bytes = bytes; this.usedUtc = usedUtc; this.reason = reason; this.m = m; Reveal = new RelayCommand(() => m.RevealInExplorerCommand.Execute(path)); }

    public string Name => Path.GetFileName(path);
    public string Folder => Path.GetDirectoryName(path) ?? "";
    public string Size => Fmt.Bytes(bytes);
    public string Reason => reason;
    /// <summary>
    /// DateTime.MinValue stands for an unknown date and shows blank. Otherwise the local short date
    /// is shown in the current culture.
    /// </summary>
    public string Used => usedUtc == DateTime.MinValue ? "" : usedUtc.ToLocalTime().ToString("d");
    /// Only a file that may be moved to the Recycle Bin can be picked.
    public bool CanPick => SpaceRules.CanMoveToRecycleBin(path);
    public bool IsPicked
    {
        // Pick state lives in the model's set keyed by path, so rows rebuilt from the same path
        // show the same pick.
        get => m.spacePicked.Contains(path);
        // File rows pass no node; the model gets only the path and size.
        set { m.PickSpace(path, bytes, null, value); OnPropertyChanged(); }
    }
    public System.Windows.Input.ICommand Reveal { get; }
}

/// One screenshot, download or installer the tidy finds worth tidying.
public sealed class TidyRow
{
    private readonly TidySuggestion s;
    private readonly bool divider;
    public TidyRow(TidySuggestion s, AppModel m, bool divider)
    {
        this.s = s; this.divider = divider;
        Recycle = new RelayCommand(() => m.RecycleTidy(s));
        Reveal = new RelayCommand(() =>
        {
            try
            {
                // The path is quoted so that names with spaces still select the right file in
                // Explorer.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "explorer.exe", "/select,\"" + s.Path + "\"") { UseShellExecute = true })?.Dispose();
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        });
    }

    public string Name => s.Name;
    public string Path => s.Path;
    public string Reason => s.Reason;
    /// <summary>
    /// Any kind not listed reads as "Duplicate".
    /// </summary>
    public string Kind => s.Kind switch { TidyKind.OldScreenshot => "Old screenshot", TidyKind.OldDownload => "Old download", TidyKind.Installer => "Installer", _ => "Duplicate" };
    public string Size => Fmt.Bytes(s.Bytes);
    public bool Divider => divider;
    public System.Windows.Input.ICommand Recycle { get; }
    public System.Windows.Input.ICommand Reveal { get; }
}

/// A group of duplicate files: the copy kept, and the ones that can go.
public sealed class DuplicateGroupRow
{
    private readonly DuplicateGroup g;
    private readonly AppModel m;
    public DuplicateGroupRow(DuplicateGroup g, AppModel m) { this.g = g; this.m = m; }

    public string Name => g.Keep.Name;
    public string Detail => Fmt.Plural(g.Files.Count, "copy", "copies") + " of " + Fmt.Bytes(g.Length) + " · keeping the newest";
    public string KeepFolder => Path.GetDirectoryName(g.Keep.Path) ?? "";
    /// <summary>
    /// Each read builds new rows, all with the reason "Copy".
    /// </summary>
    public List<SpaceFileRow> Copies => g.Removable.Select(f => new SpaceFileRow(f.Path, f.Bytes, f.ModifiedUtc, "Copy", m)).ToList();
}

/// One crumb of the path above the contents: a place to go to directly.
public sealed class SpaceCrumb
{
    private readonly SpaceNode node;
    private readonly bool first, current;
    public SpaceCrumb(SpaceNode node, AppModel m, bool first, bool current)
    { this.node = node; this.first = first; this.current = current; Open = new RelayCommand(() => m.OpenSpace(node)); }

    /// <summary>
    /// A root such as "C:\\" shows as "C:". A name made only of backslashes trims to nothing and is
    /// shown as it stands.
    /// </summary>
    public string Name { get { var p = node.Name.TrimEnd('\\'); return p.Length > 0 ? p : node.Name; } }
    public bool IsFirst => first;
    public bool IsCurrent => current;
    public System.Windows.Input.ICommand Open { get; }
}

/// One thing on the disk: a folder, a file, a link or some smaller files lumped together.
public sealed class SpaceRow : ObservableObject
{
    private readonly SpaceNode node;
    private readonly double fraction;
    private readonly AppModel m;
    public SpaceRow(SpaceNode node, double fraction, AppModel m)
    {
        this.node = node; this.fraction = fraction; this.m = m;
        Open = new RelayCommand(() => m.OpenSpace(node));
        Reveal = new RelayCommand(() => m.RevealInExplorerCommand.Execute(node.Path));
    }

    /// <summary>
    /// For example, 1234 lumped files read "1,234 smaller files" in an English culture.
    /// </summary>
    public string Name => node.IsOtherFiles ? $"{node.Items:N0} smaller files" : node.Name;
    public string Icon => node.IsLink ? "Link" : node.IsOtherFiles ? "DocumentMultiple" : node.IsFolder ? "Folder" : "Document";
    public string Size => node.NoAccess ? "No access" : Fmt.Bytes(node.Bytes);
    public double Fraction => fraction;
    /// <summary>
    /// Written as a negated comparison so that NaN also reads "&lt;1%". For example, 0.0004 gives
    /// "&lt;1%" and 0.256 gives "26%".
    /// </summary>
    public string Share => !(node.ShareOfParent >= 0.001) ? "<1%" : node.ShareOfParent.ToString("P0");
    public string Items => node.IsFolder ? node.Items.ToString("N0") : "";
    public string Modified => node.ModifiedUtc == DateTime.MinValue ? "" : node.ModifiedUtc.ToLocalTime().ToString("d");
    /// <summary>
    /// Links, unreadable folders and lumped files cannot be opened.
    /// </summary>
    public bool CanOpen => node.IsFolder && !node.IsLink && !node.NoAccess && !node.IsOtherFiles;
    /// Only things the move to the Recycle Bin can act on.
    /// Windows, the programs and other people's files are shown but have no check box.
    public bool CanPick => !node.IsOtherFiles && SpaceRules.CanMoveToRecycleBin(node);
    public string PickTip => CanPick ? "Pick to move to the Recycle Bin"
        : "Part of Windows, an app, or another person: Crumbs leaves it alone";
    public bool IsPicked
    {
        get => m.spacePicked.Contains(node.Path);
        set { m.PickSpace(node.Path, node.Bytes, node, value); OnPropertyChanged(); }
    }
    public System.Windows.Input.ICommand Open { get; }
    public System.Windows.Input.ICommand Reveal { get; }
}
