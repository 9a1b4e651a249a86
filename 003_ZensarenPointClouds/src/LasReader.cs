/*
 * Opens the source once to check the "LASF" signature and read the header, the VLRs and, for LAS
 * 1.4, the extended VLRs. The point layout, count, scale and offset are kept in properties, and a
 * PointCloudHeader is built with bounds, CRS and units. Read opens the source again for each
 * enumeration. Uncompressed records are decoded by ReadRaw and AddRecord; compressed ones go to
 * Laz.LazDecoder, which is handed this reader. A WKT record or a GeoKey directory is turned into
 * an "EPSG:" key and a short unit name by FromWkt or FromGeoKeys.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;


namespace Zensaren.PointClouds;
/// <summary>
/// LAS 1.0-1.4, with point formats 0 to 10. Reads an uncompressed record straight, and a LAZ
/// one through <see cref="Laz.LazDecoder" />. Points come out in the coordinates the header's scale and
/// offset name, because an integer is not usable until it is scaled.
/// </summary>
public sealed partial class LasReader : IPointReader
{
    private readonly IPointSource _source;
    internal int PointFormat { get; }
    internal int RecordLength { get; }
    internal long PointCount { get; }
    internal long PointOffset { get; }
    internal double[] Scale { get; } = new double[3];
    internal double[] Offset { get; } = new double[3];
    internal bool Compressed { get; }
    internal byte[] LazVlr { get; private set; }
    internal int VersionMinor { get; }
    public PointCloudHeader Header { get; }

    public LasReader(IPointSource source)
    {
        _source = source;
        using Stream s = source.Open();
        // The buffer has room for the 1.4 header, but only 227 bytes must be present: the last
        // field every version has, minZ at 219, ends at byte 227.
        byte[] h = new byte[375];
        int got = s.ReadAtLeast(h, 227, throwOnEndOfStream: false);
        if (got < 227 || !h.AsSpan(0, 4).SequenceEqual("LASF"u8))
            throw new PointCloudException($"{source.Name} is not a LAS file.");
        byte vmaj = h[24], vmin = h[25];
        VersionMinor = vmin;
        ushort hsize = BinaryPrimitives.ReadUInt16LittleEndian(h.AsSpan(94));
        PointOffset = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(96));
        uint nVlr = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(100));
        // The high bit flags compression and the low six bits give the format, so 0x83 reads as
        // compressed, format 3.
        byte fmt = h[104]; Compressed = (fmt & 0x80) != 0; PointFormat = fmt & 0x3F;
        RecordLength = BinaryPrimitives.ReadUInt16LittleEndian(h.AsSpan(105));
        long count = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(107));
        for (int i = 0; i < 3; i++)
        {
            Scale[i] = BinaryPrimitives.ReadDoubleLittleEndian(h.AsSpan(131 + 8 * i));
            Offset[i] = BinaryPrimitives.ReadDoubleLittleEndian(h.AsSpan(155 + 8 * i));
        }
        // The header stores each axis as max then min, so taking 187 before 179 reorders the
        // values into min-first.
        double[] bounds = [At(187), At(203), At(219), At(179), At(195), At(211)]; // minX,minY,minZ,maxX,maxY,maxZ
        double At(int p) => BinaryPrimitives.ReadDoubleLittleEndian(h.AsSpan(p));

        // LAS 1.4 keeps a 64-bit count, and the place and number of its extended VLRs, further along the header.
        long edOffset = 0;
        uint edCount = 0;
        // All three checks are needed so that an older or truncated header is never read at these
        // offsets; a 64-bit count of zero keeps the 32-bit one.
        if (vmin >= 4 && got >= 375 && hsize >= 375)
        {
            edOffset = (long)BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(235));
            edCount = BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(243));
            long n64 = (long)BinaryPrimitives.ReadUInt64LittleEndian(h.AsSpan(247));
            if (n64 > 0) count = n64;
        }
        PointCount = count;
        if (PointFormat > 10)
            throw new PointCloudException($"{source.Name}: LAS point format {PointFormat} is not one the specification knows.");
        // Format is at most 10 by now, so BaseLength is never the 0 fallback here; longer records
        // are allowed, and their extra bytes are skipped because reads step by RecordLength.
        if (RecordLength < BaseLength(PointFormat))
            throw new PointCloudException($"{source.Name}: its points are {RecordLength} bytes, shorter than format {PointFormat}'s {BaseLength(PointFormat)}.");
        // Written as !(x > 0) so that NaN fails too, since every comparison with NaN is false.
        if (Scale.Any(x => !(x > 0) || double.IsInfinity(x)))
            throw new PointCloudException($"{source.Name}: its header's scale is not a number above zero.");

        var notes = new List<string>();
        string wkt = null;
        ushort[] geoKeys = null;   // the GeoKeyDirectoryTag, ours only when the WKT is not

        // VLRs start where the file says its header ends, not at a fixed 375.
        s.Position = hsize;
        var vheader = new byte[54];
        // The position test stops the scan once another 54-byte VLR header would reach the point
        // data, even if nVlr claims more.
        for (int i = 0; i < nVlr && s.Position + 54 <= PointOffset; i++)
        {
            s.ReadExactly(vheader);
            string user = Encoding.ASCII.GetString(vheader, 2, 16).TrimEnd('\0', ' ');
            ushort id = BinaryPrimitives.ReadUInt16LittleEndian(vheader.AsSpan(18));
            int len = BinaryPrimitives.ReadUInt16LittleEndian(vheader.AsSpan(20));
            byte[] body = new byte[len];
            s.ReadExactly(body);
            Vlr(user, id, body);
        }
        // Extended VLRs, which is where 1.4 puts anything too big for the old kind.
        if (edCount > 0 && edOffset > 0 && edOffset < source.Length)
        {
            s.Position = edOffset;
            var e = new byte[60];
            // Extended VLR headers are 60 bytes, with a 64-bit body length at offset 20 instead of
            // 16 bits.
            for (int i = 0; i < edCount && s.Position + 60 <= source.Length; i++)
            {
                s.ReadExactly(e);
                string user = Encoding.ASCII.GetString(e, 2, 16).TrimEnd('\0', ' ');
                ushort id = BinaryPrimitives.ReadUInt16LittleEndian(e.AsSpan(18));
                long len = (long)BinaryPrimitives.ReadUInt64LittleEndian(e.AsSpan(20));
                // An oversized or overrunning body ends the scan; records already read are kept.
                if (len > 16 * 1024 * 1024 || s.Position + len > source.Length) break;
                byte[] body = new byte[len];
                s.ReadExactly(body);
                Vlr(user, id, body);
            }
        }

        // The LAZ decoder needs the LASzip record, so a compressed file without one is refused
        // here rather than during reading.
        if (Compressed && LazVlr == null)
            throw new PointCloudException($"{source.Name} says its points are compressed, but it has no LASzip record.");

        (string crs, string units) named = wkt == null && geoKeys == null ? (null, null) : wkt != null ? FromWkt(wkt) : FromGeoKeys(geoKeys);
        // When both are present the WKT wins; with neither, crs and units stay null.
        string crs = named.crs, units = named.units;
        string format = $"{(Compressed ? "LAZ" : "LAS")} {vmaj}.{vmin}, point format {PointFormat}";
        // Bounds are kept only when finite and maxX is not below minX. HasColor lists the same
        // formats RgbAt gives an offset for. Precision gets a copy of Scale.
        Header = new PointCloudHeader
        {
            Format = format, Count = count,
            Bounds = bounds.All(double.IsFinite) && bounds[3] >= bounds[0] ? bounds : null,
            HasColor = PointFormat is 2 or 3 or 5 or 7 or 8 or 10, HasIntensity = true, HasClassification = true,
            Crs = crs, CrsText = wkt, Units = units, Precision = Scale.ToArray(),
            Notes = notes,
        };

        // A later record of the same kind replaces an earlier one, so an extended VLR overrides a
        // regular VLR. A GeoKey body needs at least its 8-byte directory header, and an odd
        // trailing byte is dropped.
        void Vlr(string user, ushort id, byte[] body)
        {
            if (user == "LASF_Projection" && id == 2112)
                wkt = Encoding.UTF8.GetString(body).TrimEnd('\0');
            else if (user == "LASF_Projection" && id == 34735 && body.Length >= 8)
            {
                geoKeys = new ushort[body.Length / 2];
                for (int k = 0; k < geoKeys.Length; k++) geoKeys[k] = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(2 * k));
            }
            else if (user == "laszip encoded" && id == 22204) LazVlr = body;
        }
    }

    // The bytes a point occupies with no optional block at all, per the LAS 1.4 specification.
    internal static int BaseLength(int format) => format switch
    {
        0 => 20, 1 => 28, 2 => 26, 3 => 34, 4 => 57, 5 => 63, 6 => 30, 7 => 36, 8 => 38, 9 => 59, 10 => 67, _ => 0,
    };

    /// <summary>
    /// Byte offset of red within a record, with green and blue following; -1 for formats without
    /// colour, e.g. 28 for format 3.
    /// </summary>
    internal static int RgbAt(int format) => format switch
    {
        2 => 20, 3 or 5 => 28, 7 or 8 or 10 => 30, _ => -1,
    };

    public System.Collections.Generic.IEnumerable<PointBatch> Read(int batch = 1 << 16, CancellationToken cancel = default)
        => Compressed ? Laz.LazDecoder.Read(this, _source, batch, cancel) : ReadRaw(batch, cancel);

    IEnumerable<PointBatch> ReadRaw(int batch, CancellationToken cancel)
    {
        using Stream s = _source.Open();
        s.Position = PointOffset;
        var b = new PointBatch(batch);
        // Holds at most 8192 records whatever the batch: with 34-byte records and the default
        // batch that is 278,528 bytes.
        byte[] buffer = new byte[RecordLength * Math.Min(batch, 8192)];
        long left = PointCount;
        while (left > 0)
        {
            cancel.ThrowIfCancellationRequested();
            int n = (int)Math.Min(left, buffer.Length / RecordLength);
            // Integer division drops a partial record at the end of the stream.
            int got = s.ReadAtLeast(buffer.AsSpan(0, n * RecordLength), n * RecordLength, throwOnEndOfStream: false) / RecordLength;
            if (got == 0) break;
            for (int i = 0; i < got; i++)
            {
                // The same PointBatch is yielded and then reset, so a consumer must finish with it
                // before moving the enumerator on.
                if (b.Full) { yield return b; b.Count = 0; }
                AddRecord(b, buffer.AsSpan(i * RecordLength, RecordLength));
            }
            left -= got;
            // A short read means the file ended early, so reading stops even though left is still
            // above zero.
            if (got < n) break;
        }
        if (b.Count > 0) yield return b;
    }

    // The bytes of one point record, decoded. The scale is applied here: every X/Y/Z a point ever has is
    // in the header's own units, never the integers they were stored as.
    internal void AddRecord(PointBatch b, System.ReadOnlySpan<byte> r)
    {
        // Stored 123456 with scale 0.01 and offset 500000 gives 501234.56.
        double x = BinaryPrimitives.ReadInt32LittleEndian(r) * Scale[0] + Offset[0];
        double y = BinaryPrimitives.ReadInt32LittleEndian(r.Slice(4)) * Scale[1] + Offset[1];
        double z = BinaryPrimitives.ReadInt32LittleEndian(r.Slice(8)) * Scale[2] + Offset[2];
        ushort i = BinaryPrimitives.ReadUInt16LittleEndian(r.Slice(12));
        // Formats 6 and above have a whole classification byte at 16; older ones keep it in the
        // low five bits of byte 15, so 0x85 gives class 5.
        byte cls = PointFormat >= 6 ? r[16] : (byte)(r[15] & 0x1F);
        ushort red = 0, grn = 0, blu = 0;
        int rgb = RgbAt(PointFormat);
        if (rgb >= 0) { red = BinaryPrimitives.ReadUInt16LittleEndian(r.Slice(rgb)); grn = BinaryPrimitives.ReadUInt16LittleEndian(r.Slice(rgb + 2)); blu = BinaryPrimitives.ReadUInt16LittleEndian(r.Slice(rgb + 4)); }
        b.Add(x, y, z, red, grn, blu, i, cls);
    }
    // What a WKT says about itself: the EPSG key and the linear unit, read from the file's own text.
    internal static (string crs, string units) FromWkt(string wkt)
    {
        string keVa = null;
        var all = AuthorityRx().Matches(wkt);
        string wktU = wkt.TrimStart();
        if (all.Count > 0)
        {
            // Nested GEOGCS and DATUM keys come before the projection's own key inside PROJCS,
            // hence the search for the bracket's extent.
            if (wktU.IndexOf("PROJCS[", StringComparison.OrdinalIgnoreCase) is var p and >= 0)
            {
                int end = Closing(wkt, p + 6);
                var inside = all.Where(m => m.Index > p && m.Index < end).ToList();
                // The projection's own key is the last AUTHORITY inside PROJCS[ ].
                if (inside.Count > 0) keVa = inside[^1].Groups[1].Value;
            }
            // With no PROJCS, or no key inside it, the last AUTHORITY in the whole text is taken.
            keVa ??= all[^1].Groups[1].Value;
        }
        string units = null;
        foreach (System.Text.RegularExpressions.Match m in UnitRx().Matches(wkt))
        {
            string u = m.Groups[1].Value.ToLowerInvariant();
            if (u.Contains("degree") || u.Contains("radian") || u.Contains("grad")) continue; // the angular one, not the linear
            // An unrecognised linear name leaves units unchanged, yet still ends the search.
            units = u.Contains("us survey") || u.Contains("foot_us") || u.Contains("us_survey") ? "usft"
                  : u.Contains("foot") || u.Contains("feet") ? "ft" : u.Contains("met") ? "m" : units;
            break;   // the first linear unit is the one taken
        }
        return (keVa != null ? "EPSG:" + keVa : null, units);
    }
    // The bracket that closes the one opened at open, counting depth rather than seeking the first ']'.
    static int Closing(string s, int open)
    {
        // For "A[B[1]]" with open at 1, depth goes 1, 2, 1, 0 and returns 6; unbalanced text
        // returns s.Length.
        int level = 0;
        for (int i = open; i < s.Length; i++)
            if (s[i] == '[') level++;
            else if (s[i] == ']' && --level == 0) return i;
        return s.Length;
    }
    // Takes the projected CRS key and the linear unit key.
    internal static (string crs, string units) FromGeoKeys(ushort[] k)
    {
        string crs = null, units = null;
        // The first four shorts are the directory header, with k[3] the key count; each entry then
        // holds key, tag location, count and value.
        int n = k.Length >= 4 ? k[3] : 0;
        // The second condition stops at the array's end if the key count claims more entries than
        // the body holds.
        for (int i = 0; i < n && 4 + 4 * i + 3 < k.Length; i++)
        {
            ushort key = k[4 + 4 * i], tagLoc = k[4 + 4 * i + 1], val = k[4 + 4 * i + 3];
            if (tagLoc != 0) continue;   // stored at a location, not as a value
            // Only values from 1 to 32766 are taken as codes.
            if (key == 3072 && val > 0 && val < 32767) crs = $"EPSG:{val}"; // ProjectedCSTypeGeoKey
            else if (key == 3076) units = val switch { 9001 => "m", 9002 => "ft", 9003 => "usft", _ => units };
        }
        return (crs, units);
    }
    /// <summary>
    /// The number may be quoted or bare; group 1 holds its digits.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"AUTHORITY\[\s*""EPSG""\s*,\s*""?(\d+)""?\s*\]", System.Text.RegularExpressions.RegexOptions.IgnoreCase)] private static partial System.Text.RegularExpressions.Regex AuthorityRx();
    /// <summary>
    /// Group 1 captures the quoted name after UNIT[ or LENGTHUNIT[.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?:UNIT|LENGTHUNIT)\[\s*""([^""]+)""", System.Text.RegularExpressions.RegexOptions.IgnoreCase)] private static partial System.Text.RegularExpressions.Regex UnitRx();
}
