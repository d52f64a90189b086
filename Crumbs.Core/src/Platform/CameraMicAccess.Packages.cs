using System.IO;
using System.Security;
using Microsoft.Win32;
using Crumbs.Core;

namespace Crumbs.Platform;

public static partial class CameraMicAccess
{
    /// <summary>Display names for packaged apps, straight out of AppModel's repository, indirect
    /// resource strings included. Absence is "no answer" (a null); each consumer keeps its own
    /// fallback. The repository's list is read once and cached, one full name per family.</summary>
    private sealed class StorePackages
    {
        private const string Repository =
            @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

        /// <summary>
        /// The repository is listed only on the first lookup, and never if there are no packaged
        /// apps.
        /// </summary>
        private readonly Lazy<Dictionary<string, string>> newest = new(Newest);
        private readonly Dictionary<string, string?> names = new(StringComparer.OrdinalIgnoreCase);

        public string? Name(string family)
        {
            if (names.TryGetValue(family, out var cached)) return cached;
            // Misses are cached as null too, so a family with no name is not looked up again.
            return names[family] = newest.Value.TryGetValue(family, out var full) ? DisplayName(full) : null;
        }

        /// <summary>family → full name.</summary>
        private static Dictionary<string, string> Newest()
        {
            var newest = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var repository = Registry.CurrentUser.OpenSubKey(Repository);
                // Descending name order, so TryAdd keeps each family's highest-sorting full name.
                foreach (var full in (repository?.GetSubKeyNames() ?? [])
                         .OrderByDescending(n => n, StringComparer.OrdinalIgnoreCase))
                {
                    var parts = full.Split('_');
                    // Full names are Name_Version_Arch_ResourceId_PublisherId. For example,
                    // "Microsoft.ZuneMusic_1.0_x64__8wekyb3d8bbwe" splits into five parts, giving
                    // family "Microsoft.ZuneMusic_8wekyb3d8bbwe". Names with fewer parts are
                    // skipped.
                    if (parts.Length >= 5) newest.TryAdd(parts[0] + "_" + parts[^1], full);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException) { }
            // A failure partway returns whatever families were gathered before it.
            return newest;
        }

        /// <summary>The package's own DisplayName, resolved.</summary>
        private static string? DisplayName(string full)
        {
            try
            {
                using var package = Registry.CurrentUser.OpenSubKey(Repository + @"\" + full);
                return package?.GetValue("DisplayName") is string text
                    ? Resolve(text, full, full.Split('_')[0]) : null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
            {
                return null;
            }
        }

        /// <summary>A package's own name, in the form it's stored: literal text straight off;
        /// <c>@{…}</c> strings and <c>ms-resource:</c> references expanded as indirect strings,
        /// trying each resource-reference form in turn. Null when nothing resolves - "no
        /// answer", so each consumer keeps its own fallback.</summary>
        private static string? Resolve(string text, string fullName, string packageName)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // An empty expansion counts as unresolved, not as a name.
            if (text.StartsWith('@')) return Native.IndirectString(text) is { Length: > 0 } resolved ? resolved : null;
            if (!text.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase)) return text;

            var key = text["ms-resource:".Length..];
            foreach (var candidate in key.StartsWith("//", StringComparison.Ordinal) ? ["ms-resource:" + key]
                : key.StartsWith('/') ? ["ms-resource://" + packageName + key]
                : new[] { "ms-resource://" + packageName + "/resources/" + key, "ms-resource://" + packageName + "/" + key })
            {
                // The full name in "@{full?ref}" tells the lookup which package's resources to
                // search.
                if (Native.IndirectString($"@{{{fullName}?{candidate}}}") is { Length: > 0 } hit) return hit;
            }
            return null;
        }
    }
}
