/*
 * Appends each exception with a sortable local timestamp to errors.log in the data folder. Writes
 * happen under a lock so concurrent writers don't interleave, and any failure is swallowed.
 */
namespace Crumbs.Core;

/// <summary>
/// Appends to a file in the data folder. Never throws.
/// </summary>
public static class ErrorLog
{
    private static readonly object Gate = new();

    public static void Write(Exception e)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.Data);
                var path = Path.Combine(AppPaths.Data, "errors.log");
                // Past 256 KB the file is deleted and started afresh.
                if (File.Exists(path) && new FileInfo(path).Length > 256 * 1024)
                    File.Delete(path);
                File.AppendAllText(path, $"{DateTime.Now:s} {e}{Environment.NewLine}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
