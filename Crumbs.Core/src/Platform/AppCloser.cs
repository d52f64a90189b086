using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Crumbs.Core;

namespace Crumbs.Platform;

// Close open app windows the same way the OS does on shutdown: post WM_CLOSE to the process's
// top-level windows, the message the X button posts, which gives the app its own save path.
// Then remember which apps were open and which of them were browsers, so they can be brought back.
static class AppCloser {
  internal delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);

  [DllImport("user32.dll", EntryPoint = "EnumWindows")]
  internal static extern bool EnumWindows(EnumProc callback, IntPtr lParam);

  [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
  internal static extern bool IsWindowVisible(IntPtr hwnd);

  [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
  internal static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

  [DllImport("user32.dll", EntryPoint = "PostMessage")]
  private static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

  private const uint WM_CLOSE = 0x0010;
  // These restore their own tabs when relaunched, so reopening may pass --restore-last-session
  private static readonly HashSet<string> Chromium = new(StringComparer.OrdinalIgnoreCase) {
    "chrome", "msedge", "brave", "vivaldi", "opera"
  };
  /// <summary>
  /// Chromium names plus firefox; only the Chromium ones get the restore switch on reopen.
  /// </summary>
  private static readonly HashSet<string> Browsers = new(Chromium, StringComparer.OrdinalIgnoreCase) { "firefox" };

  // Ask each app in the selection to close by its own rules (prompts and all), wait until they're
  // gone, and remember which apps were open so they can be started again
  public static async Task<CloseOutcome> CloseApps(IReadOnlyList<OwnerApp> owners) {
    int me = Environment.ProcessId; // never close ourselves
    // Owners with no running process in this session drop out here, so they are neither posted to
    // nor waited on.
    var groups = owners.Select(o => (o, pids: Running(o.ProcessName).Where(id => id != me).ToList()))
      .Where(g => g.pids.Count > 0).ToList();
    // Where each app was started from: its known path, or else read from one of its running processes
    var exes = groups.ToDictionary(g => g.o, g => g.o.ExePath
      ?? g.pids.Select(Native.ImagePath).FirstOrDefault(p => p != null));
    // Every app is asked first, then all share one 12-second wait rather than each waiting in
    // turn.
    foreach (var g in groups) PostClose(g.pids);

    var deadline = DateTime.UtcNow.AddSeconds(12);
    while (DateTime.UtcNow < deadline && groups.Any(g => g.pids.Any(Alive))) await Task.Delay(250);

    var refused = groups.Where(g => g.pids.Any(Alive)).Select(g => g.o).ToList(); // prompt or still running
    // Owners that were not running at all land in closed too, since only groups can be refused.
    var closed = owners.Where(o => !refused.Contains(o)).Select(o => o.Name).Order().ToList();
    // Each distinct executable to start again, flagged when it is a browser
    var reopen = groups.Where(g => !refused.Contains(g.o) && exes[g.o] != null)
      .Select(g => new ReopenTarget(exes[g.o]!, Browsers.Contains(g.o.ProcessName)))
      .DistinctBy(t => t.ExePath).ToList();
    if (closed.Count > 0) await Task.Delay(400); // give a midway shutdown a beat to disappear
    return new CloseOutcome(closed, refused, reopen);
  }

  // Bring back what was open. Best effort.
  public static void Reopen(IReadOnlyList<ReopenTarget> targets, bool restoreTabs) {
    foreach (var target in targets) {
      try {
        // Matched by the executable's file name, so "chrome.exe" gets the switch; Firefox and
        // other apps start with no arguments.
        var restore = restoreTabs && Chromium.Contains(Path.GetFileNameWithoutExtension(target.ExePath))
          ? "--restore-last-session" : "";
        // Nothing is tracked after start, so the handle is released at once; Start may return null
        // when no new process is created.
        Process.Start(new ProcessStartInfo(target.ExePath, restore) {
          UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(target.ExePath)
        })?.Dispose();
      } catch (Exception) {
        // best effort
      }
    }
  }

  // End the given processes immediately (ignoring prompts).
  // Only kills processes whose session matches ours: other users' copies of the
  // same process name can be open in their own sessions and should not be touched.
  public static int ForceQuit(IEnumerable<int> pids) {
    int n = 0;
    int mySession = Process.GetCurrentProcess().SessionId;
    foreach (int pid in pids) {
      try {
        using var p = Process.GetProcessById(pid);
        if (p.SessionId != mySession) continue;
        p.Kill();
        // Counts only processes actually killed; ones that exited meanwhile or are denied throw
        // and are skipped.
        n++;
      } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception) {
        // exited or inaccessible: already closed, or not ours to close
      }
    }
    return n;
  }

  // Ask the given processes (never ourselves) to close before an uninstall, and report whether a window
  // is still open, a process is still running in the background, or everything has closed.
  public static async Task<AppCloseState> CloseForUninstall(IReadOnlyList<int> pids) {
    var mine = pids.Where(id => id != Environment.ProcessId).Distinct().ToList();
    PostClose(mine);
    // Give the windows a while to close; one may be waiting on the user to answer a prompt
    var deadline = DateTime.UtcNow.AddSeconds(12);
    while (DateTime.UtcNow < deadline && mine.Any(Alive) && Windows(mine).Count > 0) await Task.Delay(250);
    if (Windows(mine).Count > 0) return AppCloseState.StillOpen;
    int checks = 0;
    // Up to 8 × 250 ms = 2 more seconds for a windowless process to exit.
    while (checks < 8 && mine.Any(Alive)) {
      await Task.Delay(250);
      checks++;
    }
    if (mine.Any(Alive)) return AppCloseState.StillInBackground;
    await Task.Delay(400); // let a shutdown that was already in flight finish tearing itself down
    return AppCloseState.Closed;
  }

  // Returns true if every window closed
  public static async Task<bool> Close(ProcessGroup group) {
    PostClose(group.Pids);
    for (int i = 0; i < 40; i++) { // wait up to ~10 seconds
      await Task.Delay(250);
      // Checked only after each 250 ms pause; true means no visible window is left, even if the
      // process still runs.
      if (Windows(group.Pids).Count == 0) return true;
    }
    return false;
  }

  private static List<int> Running(string processName) {
    try {
      using var processes = Process.GetCurrentProcess();
      int session = processes.SessionId;
      // GetProcessesByName wants the name without extension: "chrome.exe" becomes "chrome".
      string name = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? processName[..^4] : processName;
      var all = Process.GetProcessesByName(name);
      // Only the current session: leave other logged-in users' apps alone, in a multi-user session
      var ids = all.Where(p => InSession(p, session)).Select(p => p.Id).ToList();
      foreach (var p in all) p.Dispose();
      return ids;
    } catch (Exception) { return new List<int>(); }
  }

  private static bool InSession(Process p, int session) {
    try { return p.SessionId == session; }
    catch (InvalidOperationException) { return false; } // already exited
  }

  private static bool Alive(int pid) {
    try {
      using var p = Process.GetProcessById(pid);
      return !p.HasExited;
    } catch (Exception) { return false; }
  }

  private static void PostClose(IEnumerable<int> pids) {
    foreach (var h in Windows(pids)) PostMessage(h, WM_CLOSE, 0, 0);
  }

  // The top-level windows that belong to the given processes
  private static List<nint> Windows(IEnumerable<int> pids) {
    var set = pids.ToHashSet();
    var found = new List<IntPtr>();
    EnumWindows((hwnd, _) => {
      // Only visible windows are closed or counted; a zero thread id means the window's owner
      // could not be resolved.
      if (IsWindowVisible(hwnd) && GetWindowThreadProcessId(hwnd, out uint pid) != 0 && set.Contains((int)pid))
        found.Add(hwnd);
      return true;
    }, IntPtr.Zero);
    return found;
  }
}
