using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Crumbs.Core;

// Checks version.json for a Windows release newer than this build, to prompt the user to update
public static class Updates {
  // Where people are sent to install a newer release by hand
  public const string DownloadUrl = "https://downloads.example/crumbs/download/windows";

  /// <summary>
  /// One shared client; hitting the 12-second timeout throws, so a slow server also ends as null.
  /// </summary>
  private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

  // Returns the newer version number when there is one, null when there isn't (or the check can't run)
  public static async Task<string?> CheckAsync(int myBuild) {
    try {
      var manifest = await Http.GetFromJsonAsync<Manifest>("https://downloads.example/crumbs/version.json");
      // Only the build number decides: with myBuild 41, build 42 returns its version, while 41 or
      // a missing "windows" entry returns null.
      return manifest?.Windows is { } w && w.Build > myBuild ? w.Version : null;
    } catch (Exception) {
      return null; // no network, not published yet, bad file: just stay quiet, nothing to report
    }
  }

  private sealed record Manifest([property: JsonPropertyName("windows")] Release Windows);

  private sealed record Release(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("build")] int Build,
    [property: JsonPropertyName("url")] string Url);
}
