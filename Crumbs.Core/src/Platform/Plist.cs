/*
 * Turns a property list, read from a path or given as bytes, into plain .NET values: dictionaries
 * keyed by string, lists, strings, longs, doubles, booleans, UTC DateTimes and byte arrays. Input
 * that opens with the binary magic goes to the binary decoder, and everything else is parsed as
 * XML under settings that ignore DTDs and resolve nothing. The XML walk and BinaryList both throw
 * FormatException past MaxDepth, and the XML path turns that into null. BinaryList decodes binary
 * objects by index through an offset table and caches each one, so a shared container is built
 * once.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Crumbs.Platform;

/// <summary>Just enough Property List reader.</summary>
/// <remarks>XML and binary are both handled; everything else wants a dependency.</remarks>
static partial class Plist
{
    /// <summary>
    /// 256L &lt;&lt; 20 is 268,435,456 bytes (256 MiB); a longer file is refused before any buffer
    /// is allocated.
    /// </summary>
    const long MaxBytes = 256L << 20;
    const int MaxDepth = 64;

    /// <summary>
    /// Returns null when the file is too large or cannot be opened or read; the share flags let it
    /// read a file that another process still has open for writing or deleting.
    /// </summary>
    public static object? ReadFile(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length > MaxBytes) return null;
            var data = new byte[stream.Length];
            // If the file shrinks between the Length check and the read, ReadExactly throws
            // EndOfStreamException, which is an IOException, so the caller gets null.
            stream.ReadExactly(data);
            return Read(data);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The eight-byte magic "bplist00" picks the binary decoder; anything else, an empty array
    /// included, goes to the XML parser, where non-XML fails and yields null.
    /// </summary>
    public static object? Read(byte[] data) =>
        data.AsSpan().StartsWith("bplist00"u8) ? Binary(data) : Xml(data);

    /// <remarks>Names, never resolved entities: a plist arrives straight from disk and is no more trusted than one from a Web server.</remarks>
    static readonly XmlReaderSettings SafeSettings = new()
    {
        DtdProcessing = DtdProcessing.Ignore,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreProcessingInstructions = true
    };

    static object? Xml(byte[] data)
    {
        try
        {
            using var reader = XmlReader.Create(new MemoryStream(data), SafeSettings);
            var root = XDocument.Load(reader).Root;
            // The root must be a plist element, and only its first child element is decoded; later
            // siblings are ignored.
            if (root?.Name.LocalName != "plist") return null;
            var value = root.Elements().FirstOrDefault();
            return value is null ? null : Value(value, 0);
        }
        catch (Exception e) when (e is XmlException or FormatException) { return null; }
    }

    /// <exception cref="FormatException">Nested deeper than Apple's format allows, which no real file does and so means it was made to be.</exception>
    static object? Value(XElement e, int depth)
    {
        // depth counts container levels from the top value at 0, so a value at depth 65 throws.
        if (depth > MaxDepth) throw new FormatException();
        // The trimmed text is used for numbers, dates and base64, while a string keeps its
        // whitespace through e.Value.
        string text = e.Value.Trim();
        var culture = CultureInfo.InvariantCulture;
        switch (e.Name.LocalName)
        {
            case "dict":
                var dict = new Dictionary<string, object?>();
                string? key = null;
                foreach (var child in e.Elements())
                {
                    // A key element sets the pending key, and the next non-key element is stored
                    // under it. A key followed by another key is lost, a value with no key before
                    // it is dropped, and a repeated key keeps its last value.
                    if (child.Name.LocalName == "key") key = child.Value;
                    else if (key is not null) { dict[key] = Value(child, depth + 1); key = null; }
                }
                return dict;
            case "array":
                return e.Elements().Select(c => Value(c, depth + 1)).ToList();
            case "string":
                return e.Value;
            case "integer":
                // Only an optional sign is allowed, so hex forms, digit grouping or values outside
                // the long range give null rather than an exception.
                return long.TryParse(text, NumberStyles.AllowLeadingSign, culture, out var i) ? i : null;
            case "real":
                return double.TryParse(text, NumberStyles.Float, culture, out var r) ? r : null;
            case "true":
                return true;
            case "false":
                return false;
            case "date":
                // Times without a zone are taken as UTC, and every result is converted to UTC.
                return DateTime.TryParse(text, culture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
            case "data":
                // Malformed base64 gives null for this one value instead of failing the whole
                // document.
                try { return Convert.FromBase64String(text); }
                catch (FormatException) { return null; }
            default:
                // Unknown element names decode to null, which still takes a slot in an array and
                // is stored as a null value in a dict.
                return null;
        }
    }

    // The binary format, as laid out in Apple's CFBinaryPList.c.

    static readonly DateTime AppleEpoch = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Folds big-endian bytes into a long, so 01 02 gives 0x0102 = 258. More than eight bytes
    /// throws, and an eight-byte value with its top bit set comes out negative.
    /// </summary>
    static long Unsigned(ReadOnlySpan<byte> b)
    {
        if (b.Length > 8) throw new FormatException();
        long v = 0;
        foreach (var by in b) v = v << 8 | by;
        return v;
    }

    /// <summary>
    /// data is the whole file, offsets maps each object index to its byte position, and refSize is
    /// the width in bytes of each object reference inside arrays and dictionaries.
    /// </summary>
    sealed class BinaryList(byte[] data, long[] offsets, int refSize)
    {
        /// <summary>One day a container is reachable from two keys, and decoding it twice would quietly multiply memory by the fan-in.</summary>
        readonly object?[] done = new object?[offsets.Length];
        /// <summary>
        /// isDone is kept apart from done because a decoded value may itself be null.
        /// </summary>
        readonly bool[] isDone = new bool[offsets.Length];

        /// <summary>
        /// Index and depth are checked before the cache, so a bad reference throws FormatException.
        /// An object is cached only once its decoding finishes, so a reference cycle recurses until
        /// depth passes MaxDepth and throws.
        /// </summary>
        public object? Object(long index, int depth)
        {
            if (index < 0 || index >= offsets.Length || depth > MaxDepth) throw new FormatException();
            if (isDone[index]) return done[index];
            var result = Parse(offsets[index], depth);
            done[index] = result;
            isDone[index] = true;
            return result;
        }

        object? Parse(long at, int depth)
        {
            // The marker byte carries the type in its high nibble and a size or subtype in its low
            // one, so 0x5A is an ASCII string of ten bytes.
            var db = Bytes(at, 1)[0];
            int type = db >> 4, info = db & 0xF;
            at++;
            switch (type)
            {
                // Marker 0x08 is false and 0x09 is true; every other type-0 marker, 0x00 included,
                // yields null.
                case 0x0: return info switch { 0x8 => false, 0x9 => true, _ => null };
                case 0x1:
                {
                    // info is the power of two of the width: 0 gives one byte and 3 gives eight.
                    // Widths above eight other than sixteen are rejected by Unsigned.
                    var width = 1 << info;
                    var bytes = Bytes(at, width);
                    // Eight-byte integers are signed in the format; of a sixteen-byte one the low eight bytes are kept.
                    return width switch { 8 => BinaryPrimitives.ReadInt64BigEndian(bytes), 16 => BinaryPrimitives.ReadInt64BigEndian(bytes[8..]), _ => Unsigned(bytes) };
                }
                // Both arms share the type double, so a four-byte float is returned widened to
                // double.
                case 0x2: return info switch { 0x2 => BinaryPrimitives.ReadSingleBigEndian(Bytes(at, 4)), 0x3 => BinaryPrimitives.ReadDoubleBigEndian(Bytes(at, 8)), _ => throw new FormatException() };
                case 0x3:
                    if (info != 0x3) throw new FormatException();
                    var seconds = BinaryPrimitives.ReadDoubleBigEndian(Bytes(at, 8));
                    // Seconds count from AppleEpoch. The 3e10-second bound, roughly 950 years,
                    // keeps AddSeconds inside DateTime's range, and a value outside it, NaN or
                    // infinity becomes null.
                    return double.IsFinite(seconds) && Math.Abs(seconds) < 3e10 ? AppleEpoch.AddSeconds(seconds) : null;
                case 0x4:
                {
                    var (len, start) = Length(info, at);
                    return Bytes(start, len).ToArray();
                }
                case 0x5:
                {
                    var (len, start) = Length(info, at);
                    // Decoded as Latin-1, so each byte maps to exactly one character.
                    return Encoding.Latin1.GetString(Bytes(start, len));
                }
                case 0x6:
                {
                    var (len, start) = Length(info, at);
                    // The length counts UTF-16 code units, so the byte span is twice that; checked
                    // keeps the doubling from wrapping.
                    return Encoding.BigEndianUnicode.GetString(Bytes(start, checked(len * 2)));
                }
                // A UID is read as info + 1 unsigned big-endian bytes.
                case 0x8: return Unsigned(Bytes(at, info + 1));
                // Arrays (0xA) and sets (0xC) both become lists. Each entry is a refSize-wide
                // index into the offset table and is decoded one level deeper.
                case 0xA:
                case 0xC:
                {
                    var (count, start) = Length(info, at);
                    var table = Bytes(start, checked(count * refSize));
                    var list = new List<object?>(count);
                    for (int i = 0; i < count; i++) list.Add(Object(Unsigned(table.Slice(i * refSize, refSize)), depth + 1));
                    return list;
                }
                case 0xD:
                {
                    var (count, start) = Length(info, at);
                    // The table holds count key references followed by count value references, so
                    // key i pairs with entry count + i.
                    var table = Bytes(start, checked(count * 2 * refSize));

                    static long Ref(ReadOnlySpan<byte> t, int n, int size) => Unsigned(t.Slice(n * size, size));
                    var dict = new Dictionary<string, object?>(count);
                    for (int i = 0; i < count; i++)
                    {
                        // Each key must decode to a string, and a repeated key keeps its last
                        // value.
                        if (Object(Ref(table, i, refSize), depth + 1) is not string key) throw new FormatException();
                        dict[key] = Object(Ref(table, count + i, refSize), depth + 1);
                    }
                    return dict;
                }
                default: throw new FormatException();
            }
        }

        /// <exception cref="FormatException">Rather than an OverflowException, which would let a malicious length run past the end further down.</exception>
        (int Length, long Start) Length(int info, long at)
        {
            // A low nibble below 0xF is the length itself. 0xF means an integer object follows and
            // gives the length, so 5F 10 14 is a twenty-byte string starting two bytes after the
            // marker.
            if (info != 0xF) return (info, at);
            var marker = Bytes(at, 1)[0];
            if (marker >> 4 != 0x1) throw new FormatException();
            var width = 1 << (marker & 0xF);
            var length = Unsigned(Bytes(at + 1, width));
            // Capping at data.Length keeps the cast to int exact, since no run can be longer than
            // the file.
            if (length < 0 || length > data.Length) throw new FormatException();
            return ((int)length, at + 1 + width);
        }

        /// <exception cref="FormatException">Covers the header, since a pointer must never reach backwards into it.</exception>
        ReadOnlySpan<byte> Bytes(long at, int length)
        {
            // An offset below 8 would land in the magic header. Comparing at against data.Length -
            // length instead of at + length avoids overflow: with 100 bytes, at 96 and length 8,
            // the check 96 > 92 fails the read.
            if (at < 8 || length < 0 || at > data.Length - length) throw new FormatException();
            return data.AsSpan((int)at, length);
        }
    }
}
