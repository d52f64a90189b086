/*
 * Runs as the elevated helper: it takes every argument after the switch, drops empty ones and
 * case-insensitive duplicates, and keeps only the paths that Leftovers.MayRemoveAsAdmin allows for
 * the current leftover places and installed apps. It then recycles those through
 * Remover.RecycleChecked.
 */
using System.Diagnostics;
using Crumbs.Core;

namespace Crumbs.Platform;

/// <summary>
/// The elevated half of a Recycle Bin cleanup: recycles the paths passed after
/// the switch, once each has passed the leftover checks.
/// </summary>
internal static class ElevatedRecycle
{
    public const string Switch = "--recycle-as-admin";

    /// <summary>Recycles each named path, logging any error.</summary>
    /// <returns>0 when every path was recycled; 1 otherwise.</returns>
    public static int Run(string[] args)
    {
        var at = Array.IndexOf(args, Switch);
        // A missing switch, or nothing after it, leaves no paths, so Run returns 1.
        var paths = at < 0 ? [] : args.Length > at + 1 ? args[(at + 1)..] : [];
        var wanted = paths.Where(a => a.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (wanted.Count == 0) return 1;

        try
        {
            var places = LeftoverPlaces.Current;
            var installed = InstalledApps.List();
            var allowed = wanted.Where(path =>
                    Leftovers.MayRemoveAsAdmin(path, places, installed))
                .ToList();

            // A refused path still gives 1 even when every allowed path was recycled; for example,
            // 3 wanted, 2 allowed and 2 recycled returns 1.
            return Remover.RecycleChecked(allowed).Ok && allowed.Count == wanted.Count ? 0 : 1;
        }
        catch (Exception exception)
        {
            ErrorLog.Write(exception);
            return 1;
        }
    }
}
