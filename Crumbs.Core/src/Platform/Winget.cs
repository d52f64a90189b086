using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>
/// App updates through winget (the Windows Package Manager): `winget upgrade` lists what has a newer
/// version as a table, which is read here by its columns.
/// </summary>
internal static class Winget
{
    static readonly Lazy<string?> exe = new(() =>
    {
        // The app execution alias the App Installer puts in every user's WindowsApps folder.
        string alias = Path.Combine(Folders.LocalAppData, @"Microsoft\WindowsApps\winget.exe");
        return File.Exists(alias) ? alias : CommandLine.ResolveBare("winget");
    });

    /// <summary>Colour and cursor sequences a console program may write even into a pipe.</summary>
    static readonly Regex Escapes = new(@"\x1B\[[0-9;?]*[A-Za-z]", RegexOptions.Compiled);

    /// <summary>Where winget is, or null when this PC has none.</summary>
    public static string? Exe => exe.Value;

    /// <summary>The apps winget can update; empty when winget is missing or fails.</summary>
    public static List<AppUpdate> Upgrades()
    {
        if (Exe is not { } path) return [];
        try
        {
            using var p = Process.Start(new ProcessStartInfo(path)
            {
                ArgumentList = { "upgrade", "--accept-source-agreements" },
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8,
            });
            if (p is null) return [];
            string output = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(180_000)) { p.Kill(); return []; }
            HelperTools.Add(p.TotalProcessorTime);
            return Parse(output);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return [];
        }
    }

    /// <summary>
    /// The first table in winget's output: the header line above the line of dashes gives where each
    /// column starts (Name, Id, Version, Available, Source, in any language), and rows follow until a
    /// blank line or the closing count. A progress spinner's frames end in a carriage return and are dropped.
    /// </summary>
    internal static List<AppUpdate> Parse(string output)
    {
        var lines = Escapes.Replace(output, "").Split('\n')
            .Select(l => l.TrimEnd('\r')).Select(l => l[(l.LastIndexOf('\r') + 1)..]).ToList();
        int dashes = lines.FindIndex(l => l.Length >= 10 && l.Trim().All(c => c == '-'));
        if (dashes < 1) return [];

        string header = lines[dashes - 1];
        var starts = Enumerable.Range(0, header.Length)
            .Where(i => header[i] != ' ' && (i == 0 || header[i - 1] == ' ')).ToList();
        if (starts.Count < 4) return [];

        var updates = new List<AppUpdate>();
        foreach (var line in lines.Skip(dashes + 1))
        {
            if (line.Length <= starts[3]) break;
            string Cell(int n) => line[Math.Min(starts[n], line.Length)..(n + 1 < starts.Count ? Math.Min(line.Length, starts[n + 1]) : line.Length)].Trim();
            string id = Cell(1), latest = Cell(3);
            if (id.Length == 0 || id.Contains(' ') || latest.Length == 0) break;
            updates.Add(new AppUpdate
            {
                Name = Cell(0), Id = id, Installed = Cell(2), Latest = latest,
                Source = starts.Count > 4 && Cell(4) is { Length: > 0 } source ? source : "winget",
            });
        }
        return updates;
    }
}
