using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>
/// How worn the battery is, taken from powercfg's battery report: design and full-charge capacities,
/// capacity history, recent charge and runtime estimates. Null if the battery reports nothing or
/// powercfg won't run.
/// </summary>
public static class BatteryReport
{
	/// <returns>The report, or null if the battery reports nothing or powercfg won't run.</returns>
	public static BatteryReportInfo? Read()
	{
		using Background _ = Background.Enter();
		try
		{
			// A desktop, or no battery reported - nothing to read.
			if (Battery.Read() == null)
				return null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return null;
		}

		string? xml = Run(TimeSpan.FromSeconds(30));
		if (xml == null)
			return null;
		try
		{
			return Parse(xml);
		}
		catch (XmlException)
		{
			return null;
		}
	}

	/// <summary>
	/// Runs <c>powercfg /batteryreport /xml</c>, into a scratch directory of its own. It is time-boxed,
	/// runs at <b>BelowNormal</b> priority, and its CPU time is handed to <c>HelperTools</c>.
	/// </summary>
	private static string? Run(TimeSpan timeout)
	{
		// powercfg lives in System32; without it there is nothing to read.
		string exe = Path.Combine(Environment.SystemDirectory, "powercfg.exe");
		if (!File.Exists(exe))
			return null;
		DirectoryInfo? scratch = null;
		try
		{
			// A fresh directory per call, so two runs never share an output file.
			scratch = Directory.CreateTempSubdirectory("crumbs-battery-");
			string file = Path.Combine(scratch.FullName, "battery.xml");
			var psi = new ProcessStartInfo(exe)
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			// ArgumentList quotes each argument, so a temp path with spaces stays one argument.
			foreach (string arg in new[] { "/batteryreport", "/xml", "/output", file })
				psi.ArgumentList.Add(arg);
			using Process? process = Process.Start(psi);
			if (process == null)
				return null;
			try
			{
				process.PriorityClass = ProcessPriorityClass.BelowNormal;
			}
			catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
			{
			}

			// Output is read in and discarded so the pipes never fill.
			process.StandardOutput.ReadToEndAsync();
			process.StandardError.ReadToEndAsync();
			// On timeout the whole tree is killed and any partly written file is ignored.
			if (!process.WaitForExit(timeout))
			{
				try
				{
					process.Kill(entireProcessTree: true);
				}
				catch (InvalidOperationException)
				{
				}
				return null;
			}
			try
			{
				HelperTools.Add(process.TotalProcessorTime);
			}
			catch (InvalidOperationException)
			{
			}

			// A nonzero exit gives null even if a file was written.
			return process.ExitCode == 0 && File.Exists(file) ? File.ReadAllText(file) : null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
		{
			return null;
		}
		finally
		{
			try
			{
				// Runs on every path, timeout included; if deletion fails, the directory is left
				// behind.
				scratch?.Delete(true);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
			}
		}
	}

	internal static BatteryReportInfo? Parse(string xml)
	{
		var root = XDocument.Parse(xml).Root;
		if (root == null)
			return null;
		// A pack that reports neither capacity is dropped; matching on local name also finds
		// elements when the report carries a namespace.
		var batteries = (Child(root, "Batteries")?.Elements() ?? [])
			.Where(b => b.Name.LocalName == "Battery")
			.Select(b => new BatteryPack(
				ChildText(b, "Id"),
				ChildText(b, "Manufacturer"),
				Chemistry(ChildText(b, "Chemistry")),
				Long(ChildText(b, "DesignCapacity")),
				Long(ChildText(b, "FullChargeCapacity")),
				Cycles(ChildText(b, "CycleCount"))))
			.Where(b => b.DesignCapacity > 0 || b.FullChargeCapacity > 0)
			.ToList();
		// No usable pack is treated like no battery at all.
		if (batteries.Count == 0)
			return null;
		// History points need a start time and both capacities above zero; they are sorted by
		// date, not kept in report order.
		var history = (Child(root, "History")?.Elements() ?? [])
			.Where(e => e.Name.LocalName == "HistoryEntry")
			.Select(e => (
				Start: LocalTime(e, "LocalStartDate", "StartDate"),
				Design: Long((string?)e.Attribute("DesignCapacity")),
				Full: Long((string?)e.Attribute("FullChargeCapacity")),
				Cycles: Cycles((string?)e.Attribute("CycleCount"))))
			.Where(e => e.Start != null && e.Design > 0 && e.Full > 0)
			.Select(e => new CapacityPoint(e.Start!.Value, e.Design, e.Full, e.Cycles))
			.OrderBy(p => p.Date)
			.ToList();
		// Charge becomes a rounded percentage of that entry's full capacity, e.g. 30000 of 40000
		// is 75; the clamp keeps a charge above full, or odd input, within 0 to 100.
		var recent = (Child(root, "RecentUsage")?.Elements() ?? [])
			.Where(e => e.Name.LocalName == "UsageEntry")
			.Select(e => (
				Time: LocalTime(e, "LocalTimestamp", "Timestamp"),
				Charge: Long((string?)e.Attribute("ChargeCapacity")),
				Full: Long((string?)e.Attribute("FullChargeCapacity")),
				Ac: (string?)e.Attribute("Ac") == "1"))
			.Where(e => e.Time != null && e.Full > 0)
			.Select(e => new ChargePoint(e.Time!.Value, (int)Math.Clamp(Math.Round(e.Charge * 100.0 / e.Full), 0, 100), e.Ac))
			.OrderBy(c => c.Time)
			.ToList();
		XElement? runtime = Child(root, "RuntimeEstimates");
		return new BatteryReportInfo
		{
			Batteries = batteries,
			History = history,
			RecentCharge = recent,
			RuntimeNow = Duration(ChildText(Child(runtime, "FullChargeCapacity"), "ActiveRuntime")),
			RuntimeWhenNew = Duration(ChildText(Child(runtime, "DesignCapacity"), "ActiveRuntime")),
		};
	}

	/// <summary>
	/// Text that is missing, non-numeric, zero or negative becomes 0, which the filters above drop.
	/// </summary>
	private static long Long(string? s) => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) && v > 0 ? v : 0;

	private static int? Cycles(string? s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) && v > 0 ? v : null;

	/// <summary>xs:duration, or null where powercfg printed nothing or no positive estimate.</summary>
	private static TimeSpan? Duration(string s)
	{
		if (s.Length == 0)
			return null;
		try
		{
			// The text is an xs:duration such as "PT2H30M"; a zero or negative estimate counts as
			// none.
			TimeSpan v = XmlConvert.ToTimeSpan(s);
			return v.Ticks > 0 ? v : null;
		}
		catch (System.FormatException)
		{
			return null;
		}
	}

	/// <summary>
	/// LocalStartDate/LocalTimestamp where present, else the UTC attribute converted to local time.
	/// </summary>
	private static DateTime? LocalTime(XElement e, string local, string utc)
	{
		// The local attribute is taken as written; only the UTC one is shifted to local time.
		if (DateTime.TryParse((string?)e.Attribute(local), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime l))
			return DateTime.SpecifyKind(l, DateTimeKind.Local);
		return DateTime.TryParse((string?)e.Attribute(utc), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime u)
			? DateTime.SpecifyKind(u, DateTimeKind.Utc).ToLocalTime()
			: null;
	}

	// Battery chemistry codes as powercfg writes them, spelled out; an unknown code passes through as written.
	internal static string Chemistry(string code) => code.Trim().ToUpperInvariant() switch
	{
		"" => "",
		"LION" or "LI-I" or "LI-ION" or "LIION" => "Lithium-ion",
		"LIPO" or "LI-P" or "LIPOLY" or "LIP" => "Lithium polymer",
		"NIMH" => "Nickel metal hydride",
		"NICD" => "Nickel cadmium",
		"PBAC" => "Lead acid",
		"RAM" => "Rechargeable alkaline",
		_ => code.Trim(),
	};

	/// <summary>First child of a report element by local name, namespace or not.</summary>
	internal static XElement? Child(XElement? e, string name) => e?.Elements().FirstOrDefault(x => x.Name.LocalName == name);

	/// <summary>
	/// A missing element gives an empty string, never null, which Chemistry and Duration rely on.
	/// </summary>
	internal static string ChildText(XElement? e, string name) => Child(e, name)?.Value.Trim() ?? "";
}
