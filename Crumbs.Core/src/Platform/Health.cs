namespace Crumbs.Platform;

/// <summary>Probes behind the health view.</summary>
public static class Health {
	/// <summary>
	/// Null on IO or access failure, so the view can leave the drive out instead of failing.
	/// </summary>
	public static Crumbs.Core.DriveInfo? Drive () { try { return Storage.SystemDrive (); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; } }
	public static Crumbs.Core.BatteryInfo? Battery () { try { return Crumbs.Platform.Battery.Read (); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; } }

	/// Caption from WMI, version and build from the registry.
	public static Crumbs.Core.WindowsInfo WindowsBasics () {
		var w = new Crumbs.Core.WindowsInfo ();
		var caption = Wmi.Text (Wmi.First ("root\\cimv2", "SELECT Caption FROM Win32_OperatingSystem"), "Caption");
		// For example, "Microsoft Windows 11 Pro" becomes "Windows 11 Pro".
		if (! string.IsNullOrWhiteSpace (caption)) w.Name = caption.StartsWith ("Microsoft ", StringComparison.OrdinalIgnoreCase) ? caption.Substring ("Microsoft ".Length).Trim () : caption.Trim ();
		(w.Version, w.Build) = VersionAndBuild ();
		return w;
	}

	/// (version, build) from the registry: "24H2" and "26100.4061". UBR is the servicing revision - the number a system-file fix moves.
	public static (string version, string build) VersionAndBuild () {
		try {
			using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey (@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
			// ReleaseId is the fallback when DisplayVersion is absent. If both are missing the
			// version is "".
			var version = key?.GetValue ("DisplayVersion") as string ?? key?.GetValue ("ReleaseId") as string ?? "";
			var build = key?.GetValue ("CurrentBuild") as string ?? key?.GetValue ("CurrentBuildNumber") as string ?? "";
			var ubr = key?.GetValue ("UBR");
			// UBR is a DWORD and so reads as int. It is appended only when a build is known:
			// "26100" and 4061 give "26100.4061".
			return (version, ubr is int u && build.Length > 0 ? $"{build}.{u}" : build);
		} catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return ("", ""); }
	}

	/// <summary>Updates waiting for a reboot to install.</summary>
	public static List<Crumbs.Core.WindowsUpdateItem> PendingUpdates () => WindowsUpdate.Pending (TimeSpan.FromSeconds (90));

	/// <summary>Third-party app updates through winget.</summary>
	public static List<Crumbs.Core.AppUpdate> AppUpdates () => Winget.Upgrades ();

	/// <summary>The Reliability Monitor's latest index, 1-10.</summary>
	public static double? ReliabilityIndex () { var latest = Wmi.All ("root\\cimv2", "SELECT SystemStabilityIndex, EndMeasurementDate FROM Win32_ReliabilityStabilityMetrics").MaxBy ((WmiRow r) => Wmi.Text (r, "EndMeasurementDate") ?? "", StringComparer.Ordinal); return latest?["SystemStabilityIndex"] is double d ? d : null; }
}
