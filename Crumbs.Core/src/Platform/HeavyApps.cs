namespace Crumbs.Platform;

/// <summary>Apps that keep the CPU busy or stop responding over successive looks.</summary>
public sealed class HeavyApps {
	/// <summary>
	/// CPU minutes gained per wall-clock minute, summed over an app's processes, so multi-core apps
	/// can exceed 1. For example, 4 CPU minutes in 5 minutes is 0.8.
	/// </summary>
	public const double BusyShare = 0.8;
	public const int BusyLooks = 10, HungLooks = 2;
	public enum Finding { Busy, Hung }

	readonly Dictionary<string, (TimeSpan cpu, int busy, int hung)> apps = new (StringComparer.OrdinalIgnoreCase);

	/// Counts consecutive busy and hung looks per app and reports an app when a count reaches its threshold.
	public List<(string app, Finding what)> Update (IReadOnlyDictionary<string, (TimeSpan cpu, bool hung)> totals, double minutes) {
		var found = new List<(string, Finding)> ();
		foreach (var (app, (cpu, hung)) in totals) {
			apps.TryGetValue (app, out var p);
			// A first look has no earlier CPU time, so Share is 0 and a busy streak can start only
			// from the second look. A CPU total that drops, as when the app restarts, gives a
			// negative share and resets the streak.
			var busy = Share (p.cpu, cpu, minutes) >= BusyShare ? p.busy + 1 : 0;
			var hang = hung ? p.hung + 1 : 0;
			apps[app] = (cpu, busy, hang);
			// Equality reports each streak once. If Busy is reported on the look where the hang
			// count reaches 2, that hang streak is never reported, because the count keeps
			// climbing past 2.
			if (busy == BusyLooks) found.Add ((app, Finding.Busy));
			else if (hang == HungLooks) found.Add ((app, Finding.Hung));
		}
		// Apps missing from this look are forgotten, so a returning app starts with fresh counts.
		foreach (var gone in apps.Keys.Where ((string k) => ! totals.ContainsKey (k)).ToList ()) apps.Remove (gone);
		return found;
	}

	public static double Share (TimeSpan before, TimeSpan after, double minutes) => minutes > 0 && before > TimeSpan.Zero ? (after - before).TotalMinutes / minutes : 0;

	/// Per application in this session: CPU time summed across its processes; hung if any one of them is.
	public static Dictionary<string, (TimeSpan cpu, bool hung)> Look () {
		var totals = new Dictionary<string, (TimeSpan cpu, bool hung)> (StringComparer.OrdinalIgnoreCase);
		var session = System.Diagnostics.Process.GetCurrentProcess ().SessionId;
		foreach (var p in System.Diagnostics.Process.GetProcesses ()) using (p) try {
			// Skips this tool's own process and processes in other sessions.
			if (p.SessionId != session || p.Id == Environment.ProcessId) continue;
			totals.TryGetValue (p.ProcessName, out var t);
			totals[p.ProcessName] = (t.cpu + p.TotalProcessorTime, t.hung || Processes.IsHung (p));
		} catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
		return totals;
	}
}
