using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Crumbs.Platform;

/// Values are read raw rather than through RegistryKey.GetValue, which expands %VAR%
/// and converts types, so a backup restores exactly what was there.
public static partial class RegExport
{
    private const string Header = "Windows Registry Editor Version 5.00";
    private const string UserHive = "HKEY_CURRENT_USER";
    private const string MachineHive = "HKEY_LOCAL_MACHINE";
    private const uint REG_SZ = 1, REG_BINARY = 3, REG_DWORD = 4;
    private const int ERROR_MORE_DATA = 234;

    /// Uninstall lists under which a single entry may be backed up.
    static readonly string[] UninstallLists =
    {
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\",
        @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\",
    };

    /// One key under one of those lists and nothing longer.
    internal static (RegistryHive Hive, string Path)? UninstallEntry(string key)
    {
        var i = key.IndexOf('\\');
        if (i < 0) return null;
        // Both the short and long hive names are accepted, in any case; any other hive makes the
        // key ineligible.
        RegistryHive? hive = key[..i].ToUpperInvariant() switch
        {
            "HKCU" or UserHive => RegistryHive.CurrentUser,
            "HKLM" or MachineHive => RegistryHive.LocalMachine,
            _ => null,
        };
        var path = key[(i + 1)..].TrimEnd('\\');
        if (hive is null) return null;
        foreach (var list in UninstallLists)
        {
            if (!path.StartsWith(list, StringComparison.OrdinalIgnoreCase)) continue;
            var sub = path[list.Length..];
            // Exactly one non-empty segment with no surrounding spaces may follow the list.
            // "...\Uninstall\App" passes, but "...\Uninstall\App\Sub" and "...\Uninstall\ App" do
            // not.
            return sub.Length > 0 && !sub.Contains('\\') && sub.Trim() == sub
                ? (hive.Value, path) : null;
        }
        return null;
    }

    [LibraryImport("advapi32.dll", EntryPoint = "RegQueryValueExW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int RegQueryValueEx(
        SafeRegistryHandle key, string name, nint reserved,
        out uint type, byte[]? data, ref uint size);

    /// Writes the given HKCU keys to a new .reg file in the folder. Returns null when
    /// none of them could be read, so nothing is written.
    public static string? Write(IEnumerable<string> keys, string folder, string name = "Crumbs registry backup")
    {
        var text = Text(keys, out var  written);
        return Save(text, written, folder, name);
    }

    /// Backs up a single uninstall entry. Returns null if the key is not one, is missing
    /// or unreadable; the caller decides what that means.
    public static string? WriteEntry(string key, string folder, string name)
    {
        if (UninstallEntry(key) is not { } entry) return null;
        var sb = new StringBuilder(Header).Append("\r\n\r\n");
        var written = 0;
        try
        {
            // The 64-bit view makes a WOW6432Node path be read as written rather than redirected.
            using var k = RegistryKey.OpenBaseKey(entry.Hive, RegistryView.Registry64).OpenSubKey(entry.Path);
            if (k is not null)
            {
                // The file header needs the long hive name, whichever form the key arrived in.
                AppendKey(sb, (entry.Hive == RegistryHive.LocalMachine ? MachineHive : UserHive) + "\\" + entry.Path, k);
                written = 1;
            }
        }
        catch (Exception x) when (x is SecurityException or UnauthorizedAccessException or IOException) { }
        return Save(sb.ToString(), written, folder, name);
    }

    static string? Save(string? text, int written, string folder, string name)
    {
        // If no key was read, no file is created and the folder is left untouched.
        if (written == 0) return null;
        Directory.CreateDirectory(folder);
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture);

        for (var i = 1; i < 100; i++)
        {
            var path = Path.Combine(folder, i == 1 ? safe + " " + stamp + ".reg" : $"{safe} {stamp} ({i}).reg");
            try
            {
                // Open and write in one call; CreateNew over an existing name throws.
                using var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                // UTF-16 little-endian with a byte-order mark, which "Version 5.00" .reg files
                // use.
                using var w = new StreamWriter(fs, new UnicodeEncoding(false, true));
                w.Write(text);
                return path;
            }
            catch (IOException) when (File.Exists(path)) { /* taken, try the next number */ }
        }
        return null;
    }

    internal static string Text(IEnumerable<string> keys, out int written)
    {
        var sb = new StringBuilder(Header).Append("\r\n\r\n");
        written = 0;
        foreach (var key in keys)
        {
            // Keys that are not under HKCU are skipped silently and do not count toward written.
            var path = UserPath(key);
            if (path is null) continue;
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(path);
                if (k is null) continue;
                AppendKey(sb, "HKEY_CURRENT_USER\\" + path, k);
                written++;
            }
            catch (Exception x) when (x is SecurityException or UnauthorizedAccessException or IOException) { }
        }
        return sb.ToString();
    }

    internal static string? UserPath(string key)
    {
        foreach (var prefix in (string[])[UserHive + "\\", "HKCU\\"])
        {
            if (!key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            var path = key[prefix.Length..].TrimEnd('\\');
            // Rejects empty segments, so "HKCU\A\\B" yields null rather than a different key.
            return path.Length > 0 && path.Split('\\').All(p => p.Length > 0) ? path : null;
        }
        return null; // HKCU itself or a path form nobody emits
    }

    static void AppendKey(StringBuilder sb, string name, RegistryKey key)
    {
        sb.Append('[').Append(name).Append("]\r\n");
        // A key's values must come before its subkeys' blocks, as in a .reg file.
        foreach (var v in key.GetValueNames()) AppendValue(sb, key, v);
        sb.Append("\r\n");
        foreach (var sub in key.GetSubKeyNames())
        {
            using var s = key.OpenSubKey(sub);
            if (s is not null) AppendKey(sb, name + "\\" + sub, s);
        }
    }

    static void AppendValue(StringBuilder sb, RegistryKey key, string name)
    {
        if (Raw(key, name) is not (var type, var data)) return;
        // An empty value name is the key's default value, which is written as "@=".
        var prefix = name.Length == 0 ? "@=" : "\"" + Escape(name) + "\"=";
        sb.Append(prefix);
        // A string that cannot be quoted faithfully is written as hex(1) so its bytes survive.
        if (type == REG_SZ && PlainString(data) is { } text) sb.Append('"').Append(Escape(text)).Append('"');
        else if (type == REG_DWORD && data.Length == 4) sb.Append("dword:").Append(BitConverter.ToUInt32(data).ToString("x8", CultureInfo.InvariantCulture));
        else Hex(sb, prefix.Length, type, data);
        sb.Append("\r\n");
    }

    internal static string Escape(string s) => s.Replace(@"\", @"\\").Replace("\"", "\\\"");

    /// A REG_SZ that needs nothing but quote-escaping. Anything else keeps its type.
    static string? PlainString(byte[] data)
    {
        // An odd byte count cannot be UTF-16 text.
        if (data.Length % 2 != 0) return null;
        var text = Encoding.Unicode.GetString(data);
        var nul = text.IndexOf('\0');
        if (nul >= 0)
        {
            // Data after the first NUL would be lost in quoted form. Trailing NULs alone are
            // dropped because the import adds a terminator back.
            if (text[nul..].Any(c => c != '\0')) return null;
            text = text[..nul];
        }
        // A quoted .reg string cannot span lines.
        return text.Contains('\r') || text.Contains('\n') ? null : text;
    }

    /// reg.exe breaks its lines at 80 columns including the two-space continuation indent.
    static void Hex(StringBuilder sb, int column, uint type, byte[] data)
    {
        // For example, REG_EXPAND_SZ (2) gives "hex(2):" and REG_MULTI_SZ (7) gives "hex(7):".
        var head = type == REG_BINARY ? "hex:" : $"hex({type:x}):";
        sb.Append(head);
        column += head.Length;
        for (var i = 0; i < data.Length; i++)
        {
            sb.Append(data[i].ToString("x2", CultureInfo.InvariantCulture));
            if (i == data.Length - 1) break;
            sb.Append(',');
            // Each byte plus its comma takes three columns. From 77 onward the line continues
            // after a backslash with a two-space indent.
            column += 3;
            if (column >= 77) { sb.Append("\\\r\n  "); column = 2; }
        }
    }

    static (uint Type, byte[] Data)? Raw(RegistryKey key, string name)
    {
        uint size = 0;
        // A null buffer asks only for the size.
        var rc = RegQueryValueEx(key.Handle, name, 0, out var type, null, ref size);
        for (var tries = 0; tries < 4 && (rc == 0 || rc == ERROR_MORE_DATA); tries++)
        {
            // A zero-length value is returned as empty data, not as a failure.
            if (size == 0) return (type, Array.Empty<byte>());
            var buf = new byte[size];
            rc = RegQueryValueEx(key.Handle, name, 0, out type, buf, ref size);
            // The value may have shrunk since the size query, so the buffer is cut to the reported
            // size.
            if (rc == 0) return (type, size == buf.Length ? buf : buf[..(int)size]);
            // For example, a failed 100-byte read retries with at least 200 bytes.
            size = Math.Max(size, (uint)(buf.Length * 2)); // it can still grow between the two calls
        }
        return null; // unreadable or kept changing; better to say nothing
    }
}
