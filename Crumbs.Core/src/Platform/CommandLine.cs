using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Crumbs.Platform;

/// <summary>
/// The one place a command line is read: what program it names, and whether that program is still there.
/// `rundll32 shell32.dll,...` names the DLL it loads rather than `rundll32`, and a script host names its script.
/// </summary>
internal static class CommandLine
{
    /// <summary>
    /// The suffixes counted as programs, the same list ProgramWithExtension matches; a target with
    /// any other suffix is never judged missing.
    /// </summary>
    private static readonly string[] ProgramExtensions = { ".exe", ".com", ".bat", ".cmd", ".lnk", ".vbs", ".ps1", ".dll" };

    /// <summary>An unquoted program path may contain spaces, so take it up to the first known program suffix.</summary>
    private static readonly Regex ProgramWithExtension = new(@"^(.*?\.(?:exe|com|bat|cmd|lnk|vbs|ps1|dll))(?=$|[\s,""])", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>The part you would type first, and the rest. Expanded first, because `%SystemRoot%\system32\rundll32.exe shell32.dll,#79 /ShellHWND:557254` parsed raw is "%SystemRoot%\system32\rundll32.exe" below.</summary>
    public static (string file, string parameters) Split(string command)
    {
        string text = Environment.ExpandEnvironmentVariables(command).Trim();
        if (text.Length == 0)
            return ("", "");

        if (text[0] == '"')
        {
            int end = text.IndexOf('"', 1);
            // With no closing quote, everything after the opening quote is the file and there are
            // no parameters.
            return end < 0 ? (text[1..].Trim(), "") : (text[1..end].Trim(), text[(end + 1)..].Trim());
        }

        // rundll32 [/d] filename,entrypoint [arguments] - the file ends at the comma before the entry point
        if (ProgramWithExtension.Match(text) is { Success: true } known)
            return (known.Groups[1].Value.Trim(), text[known.Length..].Trim());

        // With no known suffix, the first space splits: `notepad /p` gives `notepad` and `/p`.
        int blank = text.IndexOf(' ');
        return blank < 0 ? (text, "") : (text[..blank], text[(blank + 1)..].Trim());
    }

    /// <summary>
    /// The program a command actually runs - for `rundll32` the DLL it loads, for `wscript`/`cscript` the
    /// script it is given; a bare name is looked up through App Paths and PATH rather than taken as is.
    /// </summary>
    public static string? Target(string command, Func<string, string?>? resolve = null)
    {
        if (string.IsNullOrWhiteSpace(command))
            return null;

        (string file, string parameters) = Split(command);
        if (file.Length == 0)
            return null;

        string name = Path.GetFileNameWithoutExtension(file);
        // Without arguments, rundll32 itself stays the program.
        if (name.Equals("rundll32", StringComparison.OrdinalIgnoreCase) && parameters.Length > 0)
        {
            string entry = Split(parameters).file;
            // A module named without a suffix fails the regex and keeps its entry point, so
            // `mymod,Entry` is cut to `mymod`.
            int comma = entry.IndexOf(',');
            if (comma >= 0)
                entry = entry[..comma].Trim();
            if (entry.Length > 0)
                // a module named without an extension is a DLL
                file = Path.HasExtension(entry) ? entry : entry + ".dll";
        }
        else if (name.Equals("wscript", StringComparison.OrdinalIgnoreCase) || name.Equals("cscript", StringComparison.OrdinalIgnoreCase))
        {
            // //nologo //e:vbscript - the script comes after the switches, which each take one word
            string rest = parameters;
            // Each switch drops one word. `//nologo //e:vbscript C:\s\run.vbs` leaves
            // `C:\s\run.vbs`; a trailing switch leaves nothing, and the host stays the program.
            while (rest.StartsWith('/'))
            {
                int gap = rest.IndexOf(' ');
                rest = gap < 0 ? "" : rest[(gap + 1)..].TrimStart();
            }
            string script = Split(rest).file;
            if (script.Length > 0)
                file = script;
        }

        // Only a name with no separator is looked up; `bin\x.exe` is returned as is. An unresolved
        // bare name comes back unchanged, and IsMissing never judges it because it is not fully
        // qualified.
        return !Path.IsPathFullyQualified(file) && file.IndexOfAny(['\\', '/']) < 0
            ? (resolve ?? ResolveBare)(file) ?? file
            : file;
    }

    /// <summary>Whether a command's program has gone: a full local path to a program file whose drive answers but whose file does not.</summary>
    public static bool IsMissing(string? target, Func<string, bool> exists, Func<string, bool>? rootExists = null)
    {
        // nothing there, a relative path or a network path cannot be judged here
        if (string.IsNullOrEmpty(target) || !Path.IsPathFullyQualified(target) || target!.StartsWith(@"\\", StringComparison.Ordinal))
            return false;

        if (!ProgramExtensions.Contains(Path.GetExtension(target), StringComparer.OrdinalIgnoreCase))
            return false;
        // a drive that is not there may only be offline, so the program may well still exist

        string? root = Path.GetPathRoot(target);
        if (string.IsNullOrEmpty(root) || !(rootExists ?? Directory.Exists)(root))
            return false;

        return !exists(target);
    }

    /// <summary>A bare program name, looked up in App Paths and then in the system folders and on PATH.</summary>
    public static string? ResolveBare(string name)
    {
        try
        {
            // without an extension, the .exe is tried first
            string[] candidates = Path.HasExtension(name) ? [name] : [name + ".exe", name];

            // The current user's registration is tried before the machine's.
            RegistryKey[] hives = [Registry.CurrentUser, Registry.LocalMachine];
            foreach (RegistryKey hive in hives)
            {
                using RegistryKey? app = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + candidates[0]);
                if (app?.GetValue(null) is string path && path.Length > 0)
                {
                    string answer = Environment.ExpandEnvironmentVariables(path.Trim('"'));
                    // A registered path whose file is absent falls through to the next hive and
                    // then the folder search.
                    if (File.Exists(answer))
                        return answer;
                }
            }

            // The system folders are searched before any PATH entry.
            List<string> folders = new()
            {
                Environment.SystemDirectory,
                Folders.Windows!,
            };
            foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                folders.Add(folder);
            foreach (string folder in folders)
            foreach (string each in candidates)
            {
                string path = Path.Combine(Environment.ExpandEnvironmentVariables(folder), each);
                // A relative PATH entry such as `.` is skipped, so the current directory is never
                // searched.
                if (Path.IsPathFullyQualified(path) && File.Exists(path))
                    return path;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or SecurityException)
        {
        }
        // A lookup error gives null, and Target then keeps the bare name.
        return null;
    }

    /// <summary>Also the SysWOW64 view - `drwatson /prelaunch_dlg` and `dwwin.exe` are in System32, asked by a 32-bit process and answered "no file".</summary>
    public static bool Exists(string path)
    {
        if (File.Exists(path) || Directory.Exists(path))
            return true;

        string system = Environment.SystemDirectory;
        // Example: `C:\Windows\System32\dwwin.exe` is also tried as
        // `C:\Windows\SysWOW64\dwwin.exe`; only files are checked there, not folders.
        return Folders.IsUnder(path, system) && File.Exists(Path.Combine(Folders.Windows!, "SysWOW64", Path.GetRelativePath(system, path)));
    }
}
