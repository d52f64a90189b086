/*
 * Builds binary property lists byte by byte, and checks that the reader decodes them or returns
 * null when one is malformed. Build lays the objects after the header and records each start in a
 * one-byte offset table. It ends with a trailer naming the top object and where that table sits.
 */
using System.Buffers.Binary;
using System.Text;
using Crumbs.Platform;

namespace Crumbs.Tests;

public class PlistTests
{
    /// <summary>A binary plist: "bplist00", the objects, a one-byte offset table and the 32-byte trailer.</summary>
    private static byte[] Build(long top, params byte[][] objects)
    {
        var bytes = new List<byte>("bplist00"u8.ToArray());
        var offsets = new List<byte>();
        foreach (byte[] o in objects)
        {
            // Offsets are single bytes, so every object must start before byte 256.
            offsets.Add((byte)bytes.Count);
            bytes.AddRange(o);
        }
        long table = bytes.Count;
        bytes.AddRange(offsets);
        var trailer = new byte[32];
        trailer[6] = 1; // offset width
        trailer[7] = 1; // reference width
        BinaryPrimitives.WriteInt64BigEndian(trailer.AsSpan(8), objects.Length);
        BinaryPrimitives.WriteInt64BigEndian(trailer.AsSpan(16), top);
        BinaryPrimitives.WriteInt64BigEndian(trailer.AsSpan(24), table);
        bytes.AddRange(trailer);
        return [.. bytes];
    }

    /// <summary>
    /// The length shares the marker byte, so this only works for strings of up to 15 characters.
    /// </summary>
    private static byte[] Ascii(string s) => [(byte)(0x50 | s.Length), .. Encoding.ASCII.GetBytes(s)];

    [Fact]
    public void BinaryReadsDictsArraysStringsNumbersAndDates()
    {
        // Reals and dates are stored big-endian, and Reverse makes BitConverter's output so on a
        // little-endian host.
        byte[] data = Build(0,
            [0xD3, 1, 2, 3, 4, 5, 6],              // dict: keys 1-3, values 4-6
            Ascii("name"), Ascii("size"), Ascii("list"),
            [0x61, 0x00, 0xE9],                     // UTF-16 "é"
            [0x11, 0x01, 0x2C],                     // 300
            [0xA3, 7, 8, 9],                        // array of three
            [0x09],                                 // true
            [0x23, .. BitConverter.GetBytes(1.5).Reverse()],
            [0x33, .. BitConverter.GetBytes(86400.0).Reverse()]);

        var dict = Assert.IsType<Dictionary<string, object?>>(Plist.Read(data));
        Assert.Equal("é", dict["name"]);
        Assert.Equal(300L, dict["size"]);
        // The date object holds 86400 seconds, one day after the 2001-01-01 base that this
        // expected value implies.
        Assert.Equal([true, 1.5, new DateTime(2001, 1, 2, 0, 0, 0, DateTimeKind.Utc)], Assert.IsType<List<object?>>(dict["list"]));
    }

    [Fact]
    public void BinaryRejectsACycleAndABadTrailer()
    {
        Assert.Null(Plist.Read(Build(0, [0xA1, 0])));   // an array holding itself
        Assert.Null(Plist.Read(Build(1, Ascii("x"))));  // top object past the end
        // Cutting 20 bytes leaves only part of the 32-byte trailer.
        Assert.Null(Plist.Read(Build(0, Ascii("x"))[..^20]));
    }
}
