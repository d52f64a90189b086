using System.Diagnostics.Eventing.Reader;
using System.Xml;
using System.Xml.Linq;
using Crumbs.Core;

namespace Crumbs.Platform;

/// Event-log history of the last days: memory exhaustion, blue screens, unexpected shutdowns, and app crashes and hangs. Blue screens and shutdowns are counted, not listed.
static class History {
	public sealed class Result {
		public List<MemoryEvent> Memory { get; } = new ();
		public int BlueScreens { get; set; }
		public List<AppEvent> Apps { get; } = new ();
		public int UnexpectedShutdowns { get; set; }
	}

	public static Result Read (int days = 30) {
		var r = new Result ();
		var running = RunningNames ();
		r.Memory.AddRange (Query ("System", "Microsoft-Windows-Resource-Exhaustion-Detector", 2004, days, (EventRecord e) => {
			string? message = null;
			try { message = e.FormatDescription (); } catch (EventLogException) { }
			var parsed = (message != null ? ParseMemoryMessage (message) : null) ?? ParseMemoryXml (e);
			if (parsed is not { } hit || e.TimeCreated is not { } when) return null;
			// Running processes are keyed by exe file name and take priority over AppNames.ForExe.
			return new MemoryEvent (when, running.TryGetValue (hit.name, out var app) ? app : AppNames.ForExe (hit.name), hit.bytes);
		}));
		// Every matching event is counted, so these counts are capped at 2,000 by Query.
		r.BlueScreens = Query<object> ("System", "Microsoft-Windows-WER-SystemErrorReporting", 1001, days, (EventRecord _) => true).Count;
		r.UnexpectedShutdowns = Query<object> ("System", "Microsoft-Windows-Kernel-Power", 41, days, (EventRecord _) => true).Count;
		var windows = Folders.Windows;
		r.Apps.AddRange (Query ("Application", "Application Error", 1000, days, (EventRecord e) => AppFacts (e, "Crashed", "AppPath", 10, running, windows)));
		r.Apps.AddRange (Query ("Application", "Application Hang", 1002, days, (EventRecord e) => AppFacts (e, "Stopped responding", "ExeFileName", 5, running, windows)));
		// Merges crashes and hangs into one newest-first list.
		r.Apps.Sort ((AppEvent a, AppEvent b) => b.Date.CompareTo (a.Date));
		return r;
	}

	// The English text of the 2004 message: process name, process id in parentheses, and the bytes it consumed.
	static readonly System.Text.RegularExpressions.Regex MemoryMessage = new (@"virtual memory:\s*(?<name>[^,]+?)\s*\(\d+\)\s*consumed\s*(?<bytes>\d+)\s*bytes", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

	// Newest first, capped at 2,000 events: a noisy log can hold far more.
	static List<T> Query<T> (string log, string provider, int id, int days, Func<EventRecord, T?> map) where T : class {
		var found = new List<T> ();
		// The range is long because 30 days is 2,592,000,000 ms, which is past int.MaxValue.
		var ms = days * 86400000L;
		var query = $"*[System[Provider[@Name='{provider}'] and (EventID={id}) and TimeCreated[timediff(@SystemTime) <= {ms}]]]";
		try {
			// Reading newest first means the cap keeps the most recent events.
			using var reader = new EventLogReader (new EventLogQuery (log, PathType.LogName, query) { ReverseDirection = true });
			// Events that map to null are dropped, but they still count toward the 2,000 cap.
			for (var n = 0; n < 2000; n++) { using var e = reader.ReadEvent (); if (e == null) break; if (map (e) is { } m) found.Add (m); }
		} catch (Exception e) when (e is EventLogException or UnauthorizedAccessException or InvalidOperationException) { }
		return found;
	}

	// Process name and bytes from the resolved 2004 message text.
	public static (string name, ulong bytes)? ParseMemoryMessage (string message) {
		var m = MemoryMessage.Match (message);
		// NumberStyles.None allows digits only. A value too large for ulong makes the result null.
		return m.Success && ulong.TryParse (m.Groups["bytes"].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var bytes) && m.Groups["name"].Value.Trim () is { Length: > 0 } name ? (name, bytes) : null;
	}

	// Fallback when the message text is missing or not in English: Name and CommitCharge of the first Process_ element.
	static (string name, ulong bytes)? ParseMemoryXml (EventRecord e) {
		try {
			var doc = XDocument.Parse (e.ToXml ());
			// Prefers Process_1 and otherwise takes the first Process_ element of any number.
			var proc = doc.Descendants ().FirstOrDefault ((XElement x) => x.Name.LocalName == "Process_1") ?? doc.Descendants ().FirstOrDefault ((XElement x) => x.Name.LocalName.StartsWith ("Process_", StringComparison.Ordinal));
			var name = proc?.Elements ().FirstOrDefault ((XElement x) => x.Name.LocalName == "Name")?.Value;
			var bytes = proc?.Elements ().FirstOrDefault ((XElement x) => x.Name.LocalName == "CommitCharge")?.Value;
			return ! string.IsNullOrWhiteSpace (name) && ulong.TryParse (bytes, out var b) ? (name!.Trim (), b) : null;
		} catch (Exception ex) when (ex is XmlException or EventLogException) { return null; }
	}

	static Dictionary<string, string> RunningNames () {
		var names = new Dictionary<string, string> (StringComparer.OrdinalIgnoreCase);
		foreach (var p in System.Diagnostics.Process.GetProcesses ()) using (p) {
			// The first process seen with a given name decides its app name. Processes without an
			// image path are skipped.
			try { if (! names.ContainsKey (p.ProcessName + ".exe") && Native.ImagePath (p.Id) is { } path) names[p.ProcessName + ".exe"] = AppNames.ForProcess (path, p.ProcessName); }
			catch (InvalidOperationException) { }
		}
		return names;
	}

	static AppEvent? AppFacts (EventRecord e, string kind, string pathField, int pathIndex, IDictionary<string, string> running, string windows) {
		if (e.TimeCreated is not { } when) return null;
		var data = EventData (e);
		var name = Field (data, "AppName", 0);
		if (string.IsNullOrWhiteSpace (name)) return null;
		var rawPath = Field (data, pathField, pathIndex);
		// Empty or relative paths are dropped, so they are never resolved against the working
		// directory.
		var path = string.IsNullOrWhiteSpace (rawPath) || ! Path.IsPathFullyQualified (rawPath) ? null : rawPath;
		// The file on disk names the app first, then a running process, then the exe name.
		var app = path != null && File.Exists (path) ? AppNames.ForProcess (path, name!)
			: running.TryGetValue (name!, out var live) ? live : AppNames.ForExe (name!);
		// The flag is false when no usable path is known.
		return new AppEvent (when, app, kind, path != null && Folders.IsUnder (path, windows));
	}

	// The Data elements of the event's XML, with their Name attribute where the provider gives one; positions are the fallback when it does not.
	static List<(string? name, string value)> EventData (EventRecord e) {
		try { return XDocument.Parse (e.ToXml ()).Descendants ().Where ((XElement x) => x.Name.LocalName == "Data").Select ((XElement x) => (x.Attribute ("Name")?.Value, x.Value)).ToList (); }
		catch (Exception ex) when (ex is XmlException or EventLogException) { return new (); }
	}
	static string? Field (List<(string? name, string value)> data, string name, int index) {
		foreach (var (n, value) in data) if (n == name) return value;
		// The position is used only when that element is unnamed. For example, Field(data,
		// "AppName", 0) falls back to the first Data value only if it carries no Name attribute.
		return data.Count > index && data[index].name == null ? data[index].value : null;
	}
}
