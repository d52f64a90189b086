using System.Diagnostics;
using System.Text.RegularExpressions;
using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>
/// Store (packaged) apps, through Windows PowerShell's Appx module: which ones Windows keeps (it
/// refuses to remove them, so they are not offered), and removing one for this user.
/// </summary>
internal static class StorePackages
{
    /// <summary>Name_Version_Architecture_ResourceId_PublisherId, and nothing a shell would read as more.</summary>
    static readonly Regex FullName = new(
        @"^[A-Za-z0-9.\-]{1,50}_\d{1,5}(\.\d{1,5}){3}_(x86|x64|arm|arm64|neutral)_[A-Za-z0-9.\-]{0,30}_[a-hj-km-np-tv-z0-9]{13}\z",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>The families Windows reported as its own, kept from the last time it was asked.</summary>
    static HashSet<string>? kept;

    static string PowerShell => Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");

    /// <summary>Whether a name is a package's full name, and so safe to hand to Remove-AppxPackage.</summary>
    public static bool IsFullName(string? name) => name is not null && FullName.IsMatch(name);

    /// <summary>
    /// Which of <paramref name="families"/> Windows marks as not removable. Asking takes PowerShell a
    /// second or two, so only with <paramref name="ask"/> (the page is open); otherwise the last answer.
    /// </summary>
    public static HashSet<string> KeptByWindows(IReadOnlyCollection<string> families, bool ask)
    {
        if (ask || kept is null)
        {
            var answer = ask ? Run("Get-AppxPackage -PackageTypeFilter Main | Where-Object NonRemovable | ForEach-Object PackageFamilyName") : null;
            if (answer is { Exit: 0 }) kept = answer.Value.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        var known = kept;
        return families.Where(f => known?.Contains(f) == true).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Remove a Store app for this user, and say whether it went.</summary>
    public static async Task<UninstallResult> Remove(InstalledApp app)
    {
        if (!IsFullName(app.PackageFullName)) return UninstallResult.NotStarted;
        var ran = await Task.Run(() => Run($"Remove-AppxPackage -Package '{app.PackageFullName}'"));
        if (ran is null) return UninstallResult.NotStarted;
        // A package Windows refuses to remove fails with an error and stays.
        return InstalledApps.IsStillInstalled(app)
            ? ran.Value.Exit == 0 ? UninstallResult.StillInstalled : UninstallResult.NotStarted
            : UninstallResult.Removed;
    }

    /// <summary>One command in a hidden Windows PowerShell; null when it could not start or finish.</summary>
    static (int Exit, string Output)? Run(string command)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(PowerShell)
            {
                ArgumentList = { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", command },
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            });
            if (p is null) return null;
            var error = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(120_000)) { p.Kill(); return null; }
            error.Wait();
            HelperTools.Add(p.TotalProcessorTime);
            // A failed cmdlet leaves 0 as the exit code; what it wrote to the error stream counts.
            return (p.ExitCode != 0 || error.Result.Trim().Length > 0 ? 1 : 0, output);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return null;
        }
    }
}
