using System.Runtime.InteropServices;
using Crumbs.Core;

namespace Crumbs.Platform;

/// Reads the pending updates from the Windows Update agent and tells Windows updates from the others.
internal static class WindowsUpdate
{
    private static readonly object Gate = new();
    private static Task<List<WindowsUpdateItem>?>? searching;

    /// The pending updates, waiting at most <paramref name="timeout"/> for the check. Null is returned when the
    /// check failed or has not finished in time. A check that is still under way is joined rather than started
    /// again. It is not canceled when the wait gives up. The check runs on a background thread, so it cannot
    /// keep the process alive.
    public static List<WindowsUpdateItem>? Pending(TimeSpan timeout)
    {
        Task<List<WindowsUpdateItem>?> searching;
        lock (Gate)
        {
            // Only a running check is shared; a finished one, even a failed one, is started again,
            // so results are never cached.
            if (WindowsUpdate.searching is null || WindowsUpdate.searching.IsCompleted)
                WindowsUpdate.searching = Start();
            searching = WindowsUpdate.searching;
        }
        // The wait happens outside the lock so slow checks do not block other callers from
        // joining.
        return searching.Wait(timeout) ? searching.Result : null;
    }

    private static Task<List<WindowsUpdateItem>?> Start()
    {
        TaskCompletionSource<List<WindowsUpdateItem>?> done = new();
        Thread thread = new(() =>
        {
            List<WindowsUpdateItem>? updates = null;
            try
            {
                updates = Search();
            }
            catch (Exception ex) when (ex is COMException or UnauthorizedAccessException
                or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                return;
            }
            finally
            {
                // Runs after the caught failures too, so waiters get null at once instead of
                // blocking until their timeout.
                done.TrySetResult(updates);
            }
        }) { IsBackground = true, Name = "Windows Update check" };
        // The update agent's COM objects are created on this thread, so it gets its own
        // single-threaded apartment whatever the caller's apartment is.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    /// Null when the update session is not available or the search did not succeed; an empty list is an
    /// up-to-date system.
    private static List<WindowsUpdateItem>? Search()
    {
        Type? type = Type.GetTypeFromProgID("Microsoft.Update.Session");
        if (type is null)
            return null;
        dynamic session = Activator.CreateInstance(type)!;
        try
        {
            dynamic result = session.CreateUpdateSearcher().Search("IsInstalled=0 and IsHidden=0");
            if ((int)result.ResultCode is not (2 or 3)) // Succeeded or SucceededWithErrors
                return null;
            List<WindowsUpdateItem> updates = new();
            dynamic list = result.Updates;
            for (int i = 0; i < list.Count; i++)
            {
                dynamic update = list.Item(i);
                string title = update.Title ?? "";
                List<string> categories = new();
                dynamic categoryList = update.Categories;
                for (int j = 0; j < categoryList.Count; j++)
                    categories.Add((string)(categoryList.Item(j).Name ?? ""));
                long size = 0;
                // The size comes back from COM as a decimal; when it cannot be read, it stays 0.
                try { size = (long)(decimal)update.MaxDownloadSize; }
                catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
                updates.Add(new()
                {
                    Title = title,
                    SizeBytes = size,
                    IsWindows = IsWindowsUpdate(title, categories),
                });
            }
            // Windows updates come first, then each group sorts by title ignoring case, so "b"
            // comes before "C".
            return updates
                .OrderBy(u => u.IsWindows ? 0 : 1)
                .ThenBy(u => u.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        finally
        {
            Marshal.ReleaseComObject(session);
        }
    }

    /// Whether the title and categories make an update a Windows one. Driver and Definition Update categories
    /// and the Malicious Software Removal Tool, .NET, Defender, Silverlight, Office and Edge updates do not.
    internal static bool IsWindowsUpdate(string title, IEnumerable<string> categories)
    {
        List<string> list = categories.ToList();
        // Categories are checked first, so a driver whose title mentions Windows is still
        // excluded.
        if (list.Any(c => c is "Drivers" or "Definition Updates"))
            return false;
        if (new[] { ".NET", "Malicious Software Removal Tool", "Defender", "Security Intelligence", "Windows Security platform", "Microsoft Edge", "Office", "Silverlight" }
            .Any(t => title.Contains(t, StringComparison.OrdinalIgnoreCase)))
            return false;
        // An upgrade counts as Windows even without "Windows" in its title, but only after the
        // exclusions above.
        if (list.Contains("Upgrades"))
            return true;
        if (!title.Contains("Windows", StringComparison.OrdinalIgnoreCase))
            return false;
        return new[] { "Cumulative Update", "Feature update", "Security Update", "Quality Update", "Windows 11, version", "Windows 10, version" }
            .Any(t => title.Contains(t, StringComparison.OrdinalIgnoreCase));
    }
}
