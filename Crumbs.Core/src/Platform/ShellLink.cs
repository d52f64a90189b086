using System.Buffers.Binary;
using System.Text;

namespace Crumbs.Platform;

/// <summary>
/// What a .lnk shortcut points at, read from the file itself (the Shell Link binary format), so
/// no COM object is needed: the local path its LinkInfo records, else its relative path.
/// </summary>
internal static class ShellLink
{
    const uint HasIdList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, HasRelativePath = 0x8, IsUnicode = 0x80;

    /// <summary>The file or folder the shortcut opens, or null when the file is no shortcut or names no path.</summary>
    public static string? Target(string lnk)
    {
        try
        {
            var info = new FileInfo(lnk);
            // A shortcut is a few kilobytes; anything far larger is not one.
            if (!info.Exists || info.Length < 0x4C || info.Length > 1 << 20) return null;
            return Parse(File.ReadAllBytes(lnk), Path.GetDirectoryName(lnk) ?? "");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    static string? Parse(byte[] data, string folder)
    {
        var span = data.AsSpan();
        if (BinaryPrimitives.ReadUInt32LittleEndian(span) != 0x4C) return null;
        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(span[20..]);
        int at = 0x4C;
        try
        {
            if ((flags & HasIdList) != 0) at += 2 + BinaryPrimitives.ReadUInt16LittleEndian(span[at..]);

            string? local = null;
            if ((flags & HasLinkInfo) != 0)
            {
                var block = span[at..];
                int size = (int)BinaryPrimitives.ReadUInt32LittleEndian(block);
                int header = (int)BinaryPrimitives.ReadUInt32LittleEndian(block[4..]);
                uint linkFlags = BinaryPrimitives.ReadUInt32LittleEndian(block[8..]);
                // VolumeIDAndLocalBasePath: the target is on a local drive, spelled out here.
                if ((linkFlags & 1) != 0)
                {
                    int suffix = (int)BinaryPrimitives.ReadUInt32LittleEndian(block[24..]);
                    local = header >= 0x24
                        ? Unicode(block, (int)BinaryPrimitives.ReadUInt32LittleEndian(block[28..]))
                          + Unicode(block, (int)BinaryPrimitives.ReadUInt32LittleEndian(block[32..]))
                        : Ansi(block, (int)BinaryPrimitives.ReadUInt32LittleEndian(block[16..])) + Ansi(block, suffix);
                }
                at += size;
            }
            if (local is { Length: > 0 }) return local;

            // StringData: the name comes first, then the relative path.
            bool unicode = (flags & IsUnicode) != 0;
            if ((flags & HasName) != 0) at += 2 + BinaryPrimitives.ReadUInt16LittleEndian(span[at..]) * (unicode ? 2 : 1);
            if ((flags & HasRelativePath) == 0) return null;
            int count = BinaryPrimitives.ReadUInt16LittleEndian(span[at..]);
            var bytes = span.Slice(at + 2, count * (unicode ? 2 : 1));
            string relative = unicode ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
            return Path.GetFullPath(Path.Combine(folder, relative));
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>A NUL-terminated string at an offset inside the block; offset 0 means absent.</summary>
    static string Ansi(ReadOnlySpan<byte> block, int offset)
    {
        if (offset <= 0) return "";
        var rest = block[offset..];
        int end = rest.IndexOf((byte)0);
        return Encoding.Latin1.GetString(end < 0 ? rest : rest[..end]);
    }

    static string Unicode(ReadOnlySpan<byte> block, int offset)
    {
        if (offset <= 0) return "";
        var rest = block[offset..];
        int end = 0;
        while (end + 1 < rest.Length && (rest[end] | rest[end + 1]) != 0) end += 2;
        return Encoding.Unicode.GetString(rest[..end]);
    }
}
