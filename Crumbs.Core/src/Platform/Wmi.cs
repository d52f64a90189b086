using System.Management;
using System.Runtime.InteropServices;

namespace Crumbs.Platform;

/// <summary>
/// A read-only query against the Windows management service. Rows are copied out whole
/// (property name → value) before the query is disposed: callers get plain data, and the COM
/// object's lifetime stops leaking into them.
/// </summary>
internal static class Wmi
{
    // Scope and query from a fixed set of call sites; no input is interpolated into either.
    public static List<WmiRow> All(string scope, string query)
    {
        // Only these three exception types become an empty result; any other exception reaches the
        // caller.
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, query);
            using var results = searcher.Get();
            var rows = new List<WmiRow>();
            // Each row is disposed as soon as its properties are copied, so no COM object outlives
            // the loop.
            foreach (ManagementBaseObject o in results)
                using (o)
                    rows.Add(new WmiRow(o.Properties.Cast<PropertyData>()
                        .ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase)));
            return rows;
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException)
        {
            // A missing backend reads as "no data", never an exception into the caller.
            return new List<WmiRow>();
        }
    }

    /// <summary>
    /// Returns null on no rows or a failed query; Text then returns null for every property.
    /// </summary>
    public static WmiRow? First(string scope, string query) => All(scope, query).FirstOrDefault();

    /// <summary>A property as trimmed text; null when the row or the property is missing.</summary>
    public static string? Text(WmiRow? o, string property) => o?[property]?.ToString()?.Trim();
}

/// <summary>One WMI row, already copied out of its COM object — a case-insensitive property map, safe to keep.</summary>
internal sealed class WmiRow
{
    private readonly Dictionary<string, object?> values;

    /// <summary>
    /// The dictionary is stored as passed, not copied; All builds a fresh one for each row.
    /// </summary>
    public WmiRow(Dictionary<string, object?> values) => this.values = values;

    /// <summary>The raw value of a property, or null for one the provider doesn't expose here.</summary>
    public object? this[string property] => values.GetValueOrDefault(property);
}
