using System.ComponentModel;
using System.Diagnostics;
using Crumbs.Core;

namespace Crumbs.Platform;

// Runs commands with administrator rights, behind a UAC prompt
static class Elevated {

  // Run a file by its path and check the exit code.
  // wait: how long to wait; null means one minute.
  // Recycling passes 10 minutes.
  public static bool Run(string exe, string arguments, out bool declined, TimeSpan? wait = null) {
    declined = false;
    try {
      var info = new ProcessStartInfo(exe, arguments) {
        UseShellExecute = true,
        Verb = "runas", // elevate
        WindowStyle = ProcessWindowStyle.Hidden,
        CreateNoWindow = true
      };
      using var p = Process.Start(info);
      // A failed start or a timeout gives false; only exit code 0 counts as success.
      if (p == null || !p.WaitForExit(wait ?? TimeSpan.FromMinutes(1))) return false;
      return p.ExitCode == 0;
    } catch (Win32Exception w) when (w.NativeErrorCode == 1223) {
      declined = true; // user declined UAC
      return false;
    } catch (Win32Exception) {
      return false;
    } catch (InvalidOperationException) {
      return false; // the process handle couldn't be set up
    }
  }

  /// <summary>
  /// Full path in the system directory, so reg.exe is not looked up through the search path.
  /// </summary>
  static string RegExe => Path.Combine(Environment.SystemDirectory, "reg.exe");

  // One uninstall entry, as reg.exe names it. Only HKLM ones, and only plain key paths
  public static bool DeleteUninstallEntry(string key, out bool declined) {
    declined = false;
    var parsed = RegExport.UninstallEntry(key);
    // Anything other than a plain HKLM path returns false before any prompt, with declined left
    // false.
    if (parsed is not (Microsoft.Win32.RegistryHive.LocalMachine, { } path) || !IsPlain(path)) return false;
    // /f skips reg.exe's confirmation and /reg:64 selects the 64-bit registry view.
    return Run(RegExe, $"delete {Quote($"HKLM\\{path}")} /f /reg:64", out declined);
  }

  // Recycle the given folders as Administrator with one prompt instead of one per folder. Only plain, fully
  // qualified paths are passed, and only to this program's own executable.
  // The elevated process gets up to 10 minutes: recycling a lot of data can take a while.
  public static bool RecycleAsAdmin(IReadOnlyList<string> paths, out bool declined) {
    declined = false;
    // An empty list, or any one non-plain or relative path, rejects the whole batch without a
    // prompt.
    if (paths.Count == 0 || paths.Any(p => !IsPlain(p) || !Path.IsPathFullyQualified(p))) return false;
    var me = Environment.ProcessPath;
    if (me == null || !Path.GetFileName(me).Equals("Crumbs.exe", StringComparison.OrdinalIgnoreCase)) return false;
    return Run(me, "--recycle-as-admin " + string.Join(' ', paths.Select(Quote)), out declined,
      wait: TimeSpan.FromMinutes(10));
  }

  // Apply each change with reg.exe, stopping at the first one that is malformed or fails
  public static bool SetRegistry(IReadOnlyList<RegChange> changes, out bool declined) {
    declined = false;
    foreach (var change in changes) {
      if (change.Arguments() is not { } arguments) return false;
      // Changes already applied stay applied; declined reflects only the last attempted run.
      if (!Run(RegExe, arguments, out declined)) return false;
    }
    return true;
  }

  // A value safe to pass as a single argument: no control characters, and nothing that reads as a switch
  internal static bool IsPlain(string s) => !s.Any(char.IsControl) && !s.StartsWith('/') && !s.StartsWith('-');

  // A Win32 command-line argument: wrap it whole in quotes, escape each double quote along with the backslashes
  // right before it, and double any backslash run at its end.
  internal static string Quote(string s) {
    var out_ = new System.Text.StringBuilder("\"");
    int slashes = 0;
    foreach (char ch in s) {
      // Example: a\"b becomes "a\\\"b" (one backslash before a quote turns into three), and
      // C:\dir\ becomes "C:\dir\\"; other backslashes stay as they are.
      if (ch == '\\') { slashes++; continue; }
      out_.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes).Append(ch);
      slashes = 0;
    }
    return out_.Append('\\', slashes * 2).Append('"').ToString();
  }

  // One thing reg.exe has to change
  public sealed record RegChange(string Key, string Name, string? Type, string? Data) {
    public static RegChange Delete(string key, string name) => new(key, name, null, null);
    public static RegChange Binary(string key, string name, byte[] value) => new(key, name, "REG_BINARY", Convert.ToHexString(value));
    /// <summary>
    /// A value containing % is stored as REG_EXPAND_SZ so references like %SystemRoot% expand when
    /// read.
    /// </summary>
    public static RegChange Text(string key, string name, string value) => new(key, name, value.Contains('%') ? "REG_EXPAND_SZ" : "REG_SZ", value);

    // The command line handed to reg.exe, or null if this change is not one that will run
    internal string? Arguments() {
      if (!Key.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase) || !IsPlain(Key)
        || Name.Length == 0 || !IsPlain(Name) || Data != null && !IsPlain(Data)) return null;
      string on = $"{Quote(Key)} /v {Quote(Name)}";
      // Null data deletes the value; otherwise add overwrites it.
      return Data == null ? $"delete {on} /f /reg:64" : $"add {on} /t {Type} /d {Quote(Data)} /f /reg:64";
    }
  }
}
