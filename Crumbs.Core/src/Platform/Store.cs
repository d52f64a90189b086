using System.Text.Json;

namespace Crumbs.Platform;

/// <summary>Saving a remembered state as JSON, so a failed or half-done write never leaves a broken file behind.</summary>
public static class Store
{
    /// <summary>
    /// Writes <paramref name="value"/> to <paramref name="path"/> through a temporary file moved
    /// over it. A file that already holds exactly this is left alone; after a write that changed
    /// it, <paramref name="onChanged"/> runs. A write that fails is dropped, and the next load sees
    /// the previous file.
    /// </summary>
    public static void SaveTo<T>(string path, T value, Action? onChanged)
    {
        try
        {
            string json = JsonSerializer.Serialize(value);
            if (File.Exists(path) && File.ReadAllText(path) == json)
            {
                return;
            }
            if (Path.GetDirectoryName(path) is { Length: > 0 } folder)
            {
                Directory.CreateDirectory(folder);
            }
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }
        onChanged?.Invoke();
    }
}
