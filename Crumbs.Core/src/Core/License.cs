/*
 * Keeps the Pro licence as a signed token in a file under the data folder and decides from it
 * whether Pro applies. Activate normalizes a typed key and posts it with the machine id. It then
 * checks the returned token with Verify and only then writes it to disk. Load later reads that
 * file and runs the same Verify, so starting needs no network. StillValid asks the server at most
 * weekly whether the key still stands, and Remove deletes the file before asking the server to
 * free this machine. MachineId is computed once, sent with every call and compared with each
 * token's M field.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Crumbs.Core;

/// <summary>
/// Pro status handling. The token is signed with Ed25519 by the activation
/// server; this file holds the machine binding, the key format, and the
/// server calls. Everything works offline once a token exists.
/// </summary>
public static class License
{
    public const string Price = "$5";
    public const string BuyUrl = "https://ixvabex.example/crumbs/buy";
    /// <summary>
    /// Used here only in the TooMany message text; this code does not count machines itself.
    /// </summary>
    public const int MaxComputers = 3;

    private static readonly Uri ActivateUrl = new("https://ixvabex.example/api/crumbs/activate");
    private static readonly Uri DeactivateUrl = new("https://ixvabex.example/api/crumbs/deactivate");
    private static readonly Uri CheckUrl = new("https://ixvabex.example/api/crumbs/check");

    /// <summary>
    /// Thirty characters, leaving out I, L, O, U, 0 and 1; Normalize rejects any key character
    /// outside this set.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKMNPQRSTVWXYZ23456789";
    /// <summary>
    /// Computed on each access, so a change to AppPaths.Data applies to later reads and writes.
    /// </summary>
    private static string FilePath => Path.Combine(AppPaths.Data, "license");
    private static string CheckedPath => Path.Combine(AppPaths.Data, "license-checked");

    /// <summary>
    /// One client shared by all calls; a request that runs past the 20-second timeout surfaces as
    /// TaskCanceledException, which the callers catch.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Public half of the activation-server Ed25519 pair.</summary>
    private const string PublicKey = "WqHrRVt6ELfeUveftXtiadAqzZLB7nF8V/eFBmHlcdg=";

    /// <summary>The MachineGuid from the registry, folded into the first 16 bytes of a SHA-256 as hex.</summary>
    public static readonly string MachineId = MakeMachineId(ReadMachineGuid());

    // ── Loading and verifying ──

    /// <summary>The signature check is the protection. Everything else trusts the signed contents.</summary>
    public static Token? Load()
    {
        // A missing or unreadable file gives null, the same as a bad token; other exception types
        // propagate.
        try
        {
            return File.Exists(FilePath) ? Verify(File.ReadAllText(FilePath).Trim()) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static Token? Verify(string token, string? machine = null)
    {
        // The expected shape is two base64url parts joined by a dot, the JSON payload then its
        // signature; any other number of dots is rejected.
        string[] parts = token.Split('.');
        if (parts.Length != 2)
            return null;

        byte[]? payload = FromBase64Url(parts[0]);
        byte[]? signature = FromBase64Url(parts[1]);
        // Ed25519 signatures are 64 bytes, so any other length is rejected before the verifier
        // runs.
        if (payload == null || signature is not { Length: 64 })
            return null;

        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(PublicKey)));
        // The signature covers the payload's raw bytes, so they are checked before being parsed as
        // JSON.
        verifier.BlockUpdate(payload, 0, payload.Length);
        if (!verifier.VerifySignature(signature))
            return null;

        try
        {
            Token? token1 = JsonSerializer.Deserialize<Token>(payload);
            // M must equal the given machine, or MachineId when none is passed; a null deserialize
            // result has a null M and never matches.
            return token1?.M == (machine ?? MachineId) ? token1 : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Property names map to the one-letter JSON keys of the signed payload; only Key and M are
    /// read in this file.
    /// </summary>
    public sealed record Token(
        [property: JsonPropertyName("v")] int V,
        [property: JsonPropertyName("key")] string Key,
        [property: JsonPropertyName("m")] string M,
        [property: JsonPropertyName("t")] long T,
        [property: JsonPropertyName("p")] string P);

    /// <summary>Strip formatting, return the canonical key, or null if it isn't one.</summary>
    public static string? Normalize(string input)
    {
        // Uppercases, drops spaces, dashes and other non-alphanumerics, then strips an optional
        // CRMB prefix. Example: "crmb 2345-6789 abcd efgh" becomes "23456789ABCDEFGH" and is
        // returned as "CRMB-2345-6789-ABCD-EFGH"; the same characters typed without the prefix
        // give the same result.
        string chars = new(input.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        if (chars.StartsWith("CRMB"))
            chars = chars[4..];

        // Exactly 16 characters, all from Alphabet, must remain; they are regrouped into four
        // blocks of four after the prefix.
        return chars.Length == 16 && chars.All(Alphabet.Contains)
            ? "CRMB-" + string.Join("-", Enumerable.Range(0, 4).Select(i => chars.Substring(i * 4, 4)))
            : null;
    }

    // ── Server calls ──

    public static async Task<Token> Activate(string input, string version)
    {
        // A key that fails Normalize never reaches the network.
        string key = Normalize(input) ?? throw Failure.Format;

        Reply? reply = null;
        HttpResponseMessage response;
        try
        {
            response = await Http.PostAsJsonAsync(ActivateUrl,
                new Dictionary<string, string>
                {
                    ["key"] = key,
                    ["machine"] = MachineId,
                    ["platform"] = "windows",
                    ["version"] = version,
                });
            // An unreadable body leaves reply null, so the error mapping below falls back to
            // Server.
            try { reply = await response.Content.ReadFromJsonAsync<Reply>(); } catch (JsonException) { }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // Network failures and timeouts, whether during the post or while reading the body,
            // are all reported as Offline.
            throw Failure.Offline;
        }

        using (response)
        {
            // The server's token is stored only after it verifies for this machine; an OK status
            // with a missing or invalid token falls through to the error mapping.
            if (response.IsSuccessStatusCode && reply?.Token is { } tokenString
                && Verify(tokenString) is { } result)
            {
                Directory.CreateDirectory(AppPaths.Data);
                File.WriteAllText(FilePath, tokenString);
                return result;
            }

            // Missing or unrecognized error codes, including a success status with a bad token,
            // become Server.
            throw reply?.Error switch
            {
                "unknown_key" => Failure.UnknownKey,
                "refunded" => Failure.Refunded,
                "too_many_machines" => Failure.TooMany,
                _ => Failure.Server,
            };
        }
    }

    private sealed record Reply([property: JsonPropertyName("token")] string? Token,
        [property: JsonPropertyName("error")] string? Error);

    /// <summary>
    /// Each property builds a new exception, so thrown instances are never shared.
    /// </summary>
    public sealed class Failure(string message) : Exception(message)
    {
        public static Failure Format => new("That doesn't look like a Crumbs key. It starts with CRMB-.");
        public static Failure UnknownKey => new("We couldn't find that key. Check it against your receipt email.");
        public static Failure Refunded => new("This key was refunded, so it can't be activated.");
        public static Failure TooMany => new($"This key is already on {MaxComputers} computers. Email support@ixvabex.example to move it.");
        public static Failure Offline => new("Couldn't reach IxvaBex. Check your internet connection and try again.");
        public static Failure Server => new("Activation didn't go through. Please try again in a minute.");
    }

    /// <summary>
    /// Returns null for a non-success status and the reply's status value otherwise, or an empty
    /// string when the body is JSON null or has no status key; network and JSON errors propagate to
    /// the caller.
    /// </summary>
    internal static async Task<string?> ServerStatus(Token token, string version)
    {
        using HttpResponseMessage response = await Http.PostAsJsonAsync(CheckUrl,
            new Dictionary<string, string>
            {
                ["key"] = token.Key,
                ["machine"] = MachineId,
                ["platform"] = "windows",
                ["version"] = version,
            });
        if (!response.IsSuccessStatusCode)
            return null;
        Dictionary<string, string>? reply = await response.Content.ReadFromJsonAsync<
            Dictionary<string, string>>();
        return reply?.GetValueOrDefault("status") ?? "";
    }

    /// <summary>
    /// Asks the server about the licence at most once a week (the time of the last answer that kept
    /// it is kept in license-checked, so a dropped licence is asked about again on the next start).
    /// False only when the server answers that it no longer stands: it refused, or the key is unknown
    /// or refunded. An unreachable server keeps the licence, since everything works offline once a
    /// token exists.
    /// </summary>
    public static async Task<bool> StillValid(Token token, string version)
    {
        // Only the marker file's write time counts, not its contents; under seven days old means
        // no server call.
        if (File.Exists(CheckedPath) && DateTime.Now - File.GetLastWriteTime(CheckedPath) < TimeSpan.FromDays(7))
            return true;
        string? status;
        try { status = await ServerStatus(token, version); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or JsonException)
        {
            // An unreachable server or an unreadable reply keeps the licence.
            return true;
        }
        // Null here comes only from a non-success status; any other status value, even an empty
        // string, keeps the licence and renews the marker.
        if (status is null or "unknown_key" or "refunded")
            return false;
        try
        {
            Directory.CreateDirectory(AppPaths.Data);
            // Writing the marker is best effort; if it fails, the next call asks the server again.
            File.WriteAllText(CheckedPath, DateTime.Now.ToString("O"));
        }
        catch (IOException) { }
        return true;
    }

    public static async Task<bool> Remove(Token token)
    {
        // The local file goes first, so Pro is gone on this machine even if the server call below
        // fails; an IOException on delete is ignored.
        try { File.Delete(FilePath); }
        catch (IOException) { }

        try
        {
            using HttpResponseMessage response = await Http.PostAsJsonAsync(DeactivateUrl,
                new Dictionary<string, string> { ["key"] = token.Key, ["machine"] = MachineId, ["platform"] = "windows" });
            // The result only reports whether the server accepted the deactivation.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    // ── Machine identity ──

    internal static string MakeMachineId(string machineGuid) =>
        Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("crumbs:" + machineGuid))[..16]);

    /// <summary>
    /// Reads the 64-bit registry view, so the value is found from a 32-bit process as well.
    /// </summary>
    private static string ReadMachineGuid()
    {
        // The registry exists only on Windows; elsewhere the guid reads as missing.
        try
        {
            using RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or value gives "unknown", so every such machine hashes to the same id.
            return key?.GetValue("MachineGuid") as string ?? "unknown";
        }
        catch (PlatformNotSupportedException) { return "unknown"; }
    }

    internal static byte[]? FromBase64Url(string s)
    {
        // Converts base64url to standard base64 and restores the = padding. Example: 22 characters
        // get (4 - 22 % 4) % 4 = 2 pad characters to reach 24; a length already divisible by 4
        // gets none.
        string b64 = s.Replace('-', '+').Replace('_', '/');
        b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
        try
        {
            return Convert.FromBase64String(b64);
        }
        catch (FormatException)
        {
            // Malformed input yields null, which Verify treats as a rejected token.
            return null;
        }
    }
}
