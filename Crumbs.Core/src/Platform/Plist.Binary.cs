namespace Crumbs.Platform;

static partial class Plist
{
    /// <summary>
    /// A "bplist00" file: the 32-byte trailer gives the widths, the object count, the top object
    /// and where the offset table starts; <see cref="BinaryList"/> decodes the objects into the
    /// same shapes <see cref="Xml"/> gives. Null when the file is malformed.
    /// </summary>
    static object? Binary(byte[] data)
    {
        const int TrailerBytes = 32;
        // The header, at least one object marker and the trailer.
        if (data.Length < 8 + 1 + TrailerBytes) return null;
        try
        {
            var trailer = data.AsSpan(data.Length - TrailerBytes);
            // Bytes 0-5 unused, 6 offset width, 7 reference width, then three 8-byte big-endian
            // numbers: object count, top object, offset table position.
            int offsetSize = trailer[6], refSize = trailer[7];
            long count = Unsigned(trailer.Slice(8, 8)), top = Unsigned(trailer.Slice(16, 8)), table = Unsigned(trailer.Slice(24, 8));
            long tableEnd = data.Length - TrailerBytes;
            if (offsetSize is < 1 or > 8 || refSize is < 1 or > 8 || count < 1 || top < 0 || top >= count
                || table < 8 || table > tableEnd || count > (tableEnd - table) / offsetSize)
            {
                return null;
            }
            var offsets = new long[count];
            for (long i = 0; i < count; i++)
            {
                offsets[i] = Unsigned(data.AsSpan((int)(table + i * offsetSize), offsetSize));
            }
            return new BinaryList(data, offsets, refSize).Object(top, 0);
        }
        catch (Exception e) when (e is FormatException or OverflowException) { return null; }
    }
}
