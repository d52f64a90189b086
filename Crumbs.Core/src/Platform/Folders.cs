using System.Runtime.InteropServices;

namespace Crumbs.Platform;

static class Folders {
	/// <summary>
	/// The identifier of the LocalLow known folder; it has no Environment.SpecialFolder value.
	/// </summary>
	static readonly Guid LocalLowId = new ("A520A1A4-1780-4FF6-BD18-167343C5AF16");
	static readonly Guid DownloadsId = new ("374DE290-123F-4565-9164-39C4925E467B");

	public static string LocalAppData => Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData);   // %LocalAppData% = %UserProfile%\AppData\Local
	public static string RoamingAppData => Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData);      // %AppData%      = %UserProfile%\AppData\Roaming
	public static string Windows => Environment.GetFolderPath (Environment.SpecialFolder.Windows);

	// %UserProfile%\AppData\LocalLow has no .NET SpecialFolder. Ask for the known folder and fall back to deriving it from LocalAppData.
	public static string LocalLow => Native.KnownFolder (LocalLowId) is { Length: > 0 } known ? known : Path.Combine (Path.GetDirectoryName (LocalAppData) ?? "", "LocalLow");
	/// <summary>
	/// Null when the known-folder lookup gives nothing. The forbidden list drops nulls, so
	/// Downloads is then simply not guarded.
	/// </summary>
	public static string? Downloads => Native.KnownFolder (DownloadsId) is { Length: > 0 } d ? d : null;

	// %TEMP%, but only when it is the standard temp folder of this profile; otherwise null.
	static readonly Lazy<string?> temp = new (() => {
		try {
			// GetTempPath ends with a backslash. It is trimmed so the returned value matches the
			// trimmed forms compared below.
			var t = Path.GetTempPath ().TrimEnd ('\\');
			var profile = Environment.GetFolderPath (Environment.SpecialFolder.UserProfile);
			// All three paths go through the same Native.LongPath conversion, so they are compared
			// in one form.
			return IsStandardTemp (Native.LongPath (Path.GetFullPath (t)), Native.LongPath (LocalAppData), Native.LongPath (profile)) ? t : null;
		} catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException) {
			return null;
		}
	});
	public static string? Temp => temp.Value;

	// True for ...\AppData\Local\Temp itself or a numbered session folder directly under it.
	internal static bool IsStandardTemp (string temp, string localAppData, string profile) {
		var t = temp.TrimEnd ('\\');
		// The profile-derived candidate still matches when LocalAppData resolves elsewhere. An
		// empty profile gives "", which is skipped.
		foreach (var raw in new[] { localAppData, profile.Length > 0 ? profile.TrimEnd ('\\') + @"\AppData\Local" : "" }) {
			if (raw.Length == 0) continue;
			var standard = raw.TrimEnd ('\\') + @"\Temp";
			if (t.Equals (standard, StringComparison.OrdinalIgnoreCase)) return true;
			// For example, ...\AppData\Local\Temp\2 matches, while ...\Temp\abc and ...\Temp\2\x
			// do not.
			if (IsUnder (t, standard) && t[(standard.Length + 1)..].All (char.IsAsciiDigit)) return true;
		}
		return false;
	}

	// Folders a walk may never touch. Resolved through the API so moved or cloud-backed folders are caught; drive roots are left out.
	static readonly Lazy<string[]> forbidden = new (() => Enumerable.Where ([
		Environment.GetFolderPath (Environment.SpecialFolder.MyDocuments),
		Environment.GetFolderPath (Environment.SpecialFolder.DesktopDirectory),
		Environment.GetFolderPath (Environment.SpecialFolder.MyPictures),
		Environment.GetFolderPath (Environment.SpecialFolder.MyVideos),
		Environment.GetFolderPath (Environment.SpecialFolder.MyMusic),
		Environment.GetFolderPath (Environment.SpecialFolder.ProgramFiles),
		Environment.GetFolderPath (Environment.SpecialFolder.ProgramFilesX86),
		Environment.GetEnvironmentVariable ("ProgramW6432"),
		Environment.GetEnvironmentVariable ("OneDrive"),
		Environment.GetEnvironmentVariable ("OneDriveConsumer"),
		Environment.GetEnvironmentVariable ("OneDriveCommercial"),
		Windows, Downloads,
	], (string p) => !string.IsNullOrWhiteSpace (p)).Select ((string p) => Path.GetFullPath (p)).Where ((string p) => Path.GetPathRoot (p)?.TrimEnd ('\\') != p.TrimEnd ('\\')).Distinct (StringComparer.OrdinalIgnoreCase).ToArray ());
	public static IReadOnlyList<string> Forbidden => forbidden.Value;

	/// <summary>
	/// This is a purely textual, case-insensitive test, so paths must already be full. They divide
	/// at backslashes and, off Windows, at this system's own separator too, where an empty root (a
	/// folder this system lacks) holds nothing. The separator check keeps C:\Program Files (x86)
	/// from counting as under C:\Program Files.
	/// </summary>
	public static bool IsUnder (string path, string root) {
		var p = path.TrimEnd ('\\', Path.DirectorySeparatorChar);
		var r = root.TrimEnd ('\\', Path.DirectorySeparatorChar);
		return p.Equals (r, StringComparison.OrdinalIgnoreCase) || p.StartsWith (r + "\\", StringComparison.OrdinalIgnoreCase)
			|| r.Length > 0 && p.StartsWith (r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// True for a forbidden folder itself as well as anything below it.
	/// </summary>
	public static bool IsForbidden (string path) => Forbidden.Any ((string f) => IsUnder (path, f));

	// A path whose attributes cannot be read counts as a reparse point, so it is never followed.
	public static bool IsReparsePoint (string path) { try { return (File.GetAttributes (path) & FileAttributes.ReparsePoint) != 0; } catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return true; } }

	/// <summary>
	/// Returns null if root is missing, or if any later step is missing or is a reparse point. The
	/// root itself is only checked for existence.
	/// </summary>
	public static string? RealDirectory (string root, params string[] parts) {
		var d = root;
		if (!Directory.Exists (d)) return null;
		foreach (var part in parts) {
			d = Path.Combine (d, part);
			if (!Directory.Exists (d) || IsReparsePoint (d)) return null;
		}
		return d;
	}

	// The direct subfolders of a folder, skipping reparse points.
	public static IEnumerable<string> RealSubdirectories (string dir) {
		// ToList runs the lazy enumeration inside the try, so its IO errors are caught here and
		// not in the caller's loop.
		try { return new DirectoryInfo (dir).EnumerateDirectories ("*", NoLinks).Select ((DirectoryInfo d) => d.FullName).ToList (); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return Array.Empty<string> (); }
	}
	/// <summary>
	/// Inaccessible entries are skipped silently and reparse points are never listed.
	/// </summary>
	static readonly EnumerationOptions NoLinks = new () { RecurseSubdirectories = false, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
}
