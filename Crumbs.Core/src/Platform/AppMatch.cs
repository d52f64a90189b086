using System.Text;
using System.Text.RegularExpressions;
using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>Links an item on disk to the installed application that owns it, matched by normalized name.</summary>
internal static class AppMatch
{
	/// <summary>
	/// Dots are kept so a dotted version reaches VersionToken as one piece.
	/// </summary>
	static readonly Regex Bracketed = new(@"\([^)]*\)|\[[^\]]*\]", RegexOptions.Compiled);
	static readonly Regex Bitness = new(@"\b(x86[-_]64|(64|32)[- ]?bit)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
	/// <summary>
	/// Matches dotted versions like "1.2.3" or "v2.0b", and "v10"; a bare "7" is not a version and
	/// stays a word.
	/// </summary>
	static readonly Regex VersionToken = new(@"^v?\d+(\.\d+)+[a-z0-9]*$|^v\d+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
	static readonly Regex Separators = new(@"[^\p{L}\p{N}.]+", RegexOptions.Compiled);

	static readonly HashSet<string> Architectures = new(StringComparer.Ordinal) { "x64", "x86", "x32", "amd64", "arm64", "aarch64", "win64", "win32", "ia32" };
	static readonly HashSet<string> CompanyWords = new(StringComparer.Ordinal)
	{
		"inc", "llc", "ltd", "limited", "corporation", "corp", "co", "company", "gmbh", "ab", "ag", "sa", "sas",
		"bv", "srl", "spa", "pty", "plc", "oy", "kk", "software", "technologies", "technology", "foundation",
		"team", "project", "contributors", "developers", "the", "labs", "studios"
	};

	/// <summary>Keys that never identify an application: a vendor or a generic container.</summary>
	static readonly HashSet<string> Generic = new(StringComparer.Ordinal)
	{
		"microsoft", "microsoftcorporation", "google", "apple", "applecomputer", "windows", "intel", "nvidia", "nvidiacorporation", "amd",
		"commonfiles", "programfiles", "programdata", "packages", "packagecache", "temp", "tmp", "programs", "update", "updater", "updates",
		"setup", "installer", "install", "installation", "launcher", "client", "app", "apps", "application", "applications", "applicationdata",
		"data", "cache", "caches", "log", "logs", "config", "settings", "default", "common", "shared", "local", "roaming", "locallow", "low",
		"user", "users", "userdata", "plugins", "extensions", "profiles", "tool", "tools", "service", "services", "helper", "desktop", "documents",
		"downloads", "music", "pictures", "videos", "startmenu", "startup", "crashdumps", "crashreports", "diagnostics",
		"downloadedinstallations", "virtualstore", "software", "system", "system32", "syswow64", "drivers", "games", "publishers", "identities",
		"comms", "connecteddevicesplatform", "d3dscache", "history", "fonts", "themes", "credentials", "vault", "protect", "crypto",
		"systemcertificates", "tokenbroker", "identitycache", "oneauth",
		"pro", "free", "lite", "plus", "edition", "beta", "studio", "player", "browser", "home", "web", "online"
	};

	/// <summary>Words an installer file carries that its product never does, so an installer matches what it installs.</summary>
	static readonly HashSet<string> InstallerWords = new(StringComparer.Ordinal)
	{
		"setup", "installer", "install", "installation", "full", "offline", "online", "web", "latest", "stable",
		"release", "user", "system", "win", "windows", "bootstrapper", "en", "us", "lts", "final", "signed"
	};

	/// <summary>Installer names whose initials spell no word of the product, mapped to the key that product's apps are keyed by.</summary>
	static readonly Dictionary<string, string> InstallerAliases = new(StringComparer.Ordinal)
	{
		["vscode"] = "visualstudiocode",
		["npp"] = "notepad"
	};

	/// <summary>Trailing words an application name may carry past the product an installer names.</summary>
	static readonly HashSet<string> EditionWords = new(StringComparer.Ordinal) { "launcher", "client", "desktop", "app", "browser", "player" };

	/// <summary>A package publisher id appended to a file name.</summary>
	static readonly Regex PublisherId = new(@"_[a-z0-9]{13}$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>The lowercase word sequence of a name with punctuation, bitness and version dropped.</summary>
	public static List<string> Words(string text)
	{
		// Brackets are removed before bitness; ® and ™ are deleted rather than replaced by a
		// space.
		string cleaned = Bitness.Replace(Bracketed.Replace(text, " "), " ").Replace("®", "").Replace("™", "");
		StringBuilder split = new(cleaned.Length + 8);
		for (int i = 0; i < cleaned.Length; i++)
		{
			char ch = cleaned[i];
			// Splits camel case before a capital that follows a lowercase letter, and before the
			// last capital of a run that is followed by lowercase, so "HTMLEditor" gives "html
			// editor".
			if (i > 0 && char.IsUpper(ch)
				&& (char.IsLower(cleaned[i - 1]) || char.IsUpper(cleaned[i - 1]) && i + 1 < cleaned.Length && char.IsLower(cleaned[i + 1])))
				split.Append(' ');
			split.Append(char.ToLowerInvariant(ch));
		}

		List<string> words = [];
		foreach (string piece in Separators.Split(split.ToString()))
		{
			string word = piece.Trim('.');
			if (word.Length == 0 || VersionToken.IsMatch(word))
				continue;
			// In a dotted word, parts made only of digits are version numbers.
			bool numeric = word.Contains('.');
			// "node.js" gives "node" and "js", while "app.1.2" leaves only "app"; architecture
			// names are dropped from every word.
			foreach (string part in word.Split('.', StringSplitOptions.RemoveEmptyEntries))
				if (!Architectures.Contains(part) && !(numeric && part.All(char.IsAsciiDigit)))
					words.Add(part);
		}
		return words;
	}

	/// <summary>Folds a word list into the single token installed-app names are keyed by.</summary>
	public static string Compact(IEnumerable<string> words) => string.Concat(words);

	public static string Key(string name) => Compact(Words(name));

	/// <summary>The publisher's words without company suffixes.</summary>
	public static HashSet<string> PublisherWords(string publisher)
	{
		HashSet<string> words = [.. Words(publisher).Where(w => !CompanyWords.Contains(w))];
		// Microsoft's products also carry the short form.
		if (words.Contains("microsoft")) words.Add("ms");
		return words;
	}

	/// <summary>Keys cleanup may attach to a publisher when reaping that publisher's leftovers.</summary>
	public static HashSet<string> PublisherKeys(string? publisher)
	{
		HashSet<string> keys = new(StringComparer.Ordinal);
		if (string.IsNullOrWhiteSpace(publisher)) return keys;
		keys.Add(Key(publisher));
		// "Mozilla Foundation" yields "mozillafoundation" and "mozilla"; when both keys are equal
		// the set keeps one.
		keys.Add(Compact(Words(publisher).Where(w => !CompanyWords.Contains(w))));
		keys.RemoveWhere(k => k.Length < 3);
		return keys;
	}

	public static HashSet<string> NameKeys(InstalledApp app)
	{
		List<string> name = Words(app.Name);
		HashSet<string> keys = [Compact(name)];
		HashSet<string> pub = PublisherWords(app.Publisher);
		// The name without publisher words: "Google Chrome" by Google LLC gives "chrome". It is
		// kept only at four letters or more.
		string bare = Compact(name.Where(w => !pub.Contains(w)));
		if (bare.Length >= 4)
			keys.Add(bare);
		keys.RemoveWhere(k => k.Length < 3 || IsGeneric(k));
		return keys;
	}

	/// <summary>
	/// Any key containing "crumbs" counts as generic, so it never identifies an application.
	/// </summary>
	public static bool IsGeneric(string key)
		=> key.Length < 3 || Generic.Contains(key) || key.Contains("crumbs", StringComparison.Ordinal);

	/// <summary>The installed application an installer file is an installer of, or null.</summary>
	public static InstalledApp? ForInstaller(string fileName, IReadOnlyList<InstalledApp> apps)
	{
		// The publisher id is stripped before splitting; single letters are dropped, but single
		// digits are kept.
		List<string> file = Words(PublisherId.Replace(Path.GetFileNameWithoutExtension(fileName), ""))
			.Where(w => !InstallerWords.Contains(w) && (w.Length != 1 || !char.IsLetter(w[0]))).ToList();
		string product = Compact(file);
		// The alias also replaces the word list, so the prefix test compares against the alias.
		if (InstallerAliases.TryGetValue(product, out string? alias))
		{
			file = [alias];
			product = alias;
		}
		// This also rejects an empty product, since its length is under 3.
		if (IsGeneric(product)) return null;

		InstalledApp? best = null;
		int bestScore = 0;
		foreach (InstalledApp app in apps)
		{
			List<string> all = Words(app.Name);
			if (all.Count == 0) continue;
			HashSet<string> pub = PublisherWords(app.Publisher);
			// The name without the publisher's words.
			List<string> name = [.. all.Where(w => !pub.Contains(w))];
			// Up to four keys: the full name and the publisher-free name, each with and without
			// installer words; keys under 3 letters are dropped.
			HashSet<string> keys = [.. new List<string>[] { all, name }.SelectMany(n => new[]
				{ Compact(n), Compact(n.Where(w => !InstallerWords.Contains(w))) }).Where(n => n.Length >= 3)];
			string bare = Compact(file.Where(w => !pub.Contains(w)));
			int score = 0;
			// An exact key scores 2; a name that begins with the file's words and adds only
			// edition words scores 1.
			if (keys.Contains(product) || bare.Length >= 3 && keys.Contains(bare)) score = 2;
			else if (StartsWith(all, file) || StartsWith(name, file)) score = 1;
			// The test is strictly greater, so on a tie the earlier app in the list wins.
			if (score > bestScore)
			{
				bestScore = score;
				best = app;
			}
		}
		return best;
	}

	/// <summary>
	/// The name must be longer than the words, so "steam" matches "Steam Client" here.
	/// </summary>
	static bool StartsWith(List<string> name, List<string> words)
		=> words.Count > 0 && name.Count > words.Count
			&& name.Take(words.Count).SequenceEqual(words)
			&& name.Skip(words.Count).All(EditionWords.Contains);
}
