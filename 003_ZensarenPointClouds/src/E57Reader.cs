/*
 * Reads an ASTM E57 file as batches of world-space points: the constructor checks the 48-byte file
 * header, reads the XML section through the page layer and turns each point scan into a Scan
 * record holding its fields, pose and value limits. Read then walks each scan's data packets in
 * turn. It appends every bytestream's bytes to that field's Bits window, decodes whole records
 * across all streams, skips void points, converts spherical coordinates, applies the pose and
 * normalises colour and intensity. All file access goes through Paged, which checks each page's
 * CRC-32C before serving its bytes.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Zensaren.PointClouds;

/// <summary>
/// An ASTM E57 3D imaging file, version 1.0: every scan that has points, in the order the
/// file lists them, each placed by its own pose. Its XML section describes the scans; the
/// points are bit-packed per bytestream in data packets, spread over pages that each end
/// in a CRC-32C. No colour or no intensity leaves the channel flat, not an error.
/// </summary>
public sealed partial class E57Reader : IPointReader
{
    /// <summary>
    /// The source is kept so that Read can open its own stream later; the constructor's stream is
    /// closed when the constructor returns.
    /// </summary>
    private readonly IPointSource _source;
    /// <summary>
    /// The physical page length read from the file header, with its last 4 bytes holding the
    /// checksum; it is used by both Logical and Paged.
    /// </summary>
    private readonly long _pageSize;
    private readonly List<Scan> _scans = [];

    public PointCloudHeader Header { get; }

    public E57Reader(IPointSource source)
    {
        _source = source;
        using var h = source.Open();
        var head = new byte[48];
        // The file header is 48 bytes: an 8-byte signature, the major version at byte 8, then the
        // XML's physical offset at 24, its length at 32 and the page size at 40.
        if (h.ReadAtLeast(head, 48, throwOnEndOfStream: false) < 48
            || !head.AsSpan(0, 8).SequenceEqual("ASTM-E57"u8))
            throw new PointCloudException($"{source.Name} is not an E57 file.");

        var major = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(8));
        var xmlPos = (long)BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(24));
        var xmlLen = (long)BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(32));
        _pageSize = (long)BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(40));
        if (major != 1)
            throw new PointCloudException($"{source.Name}: E57 version {major} is not one Zensaren reads.");
        // The page size must lie between 64 bytes and 16 MiB, which keeps the int casts in Paged
        // in range.
        if (_pageSize is < 64 or > (1 << 24))
            throw new PointCloudException($"{source.Name}: its E57 page size ({_pageSize}) is not a page size.");
        // The XML length is capped at 256 MiB because the whole section is read into one array.
        if (xmlLen <= 0 || xmlLen > 256 << 20 || xmlPos >= source.Length)
            throw new PointCloudException($"{source.Name}: its E57 XML section is missing.");

        var pages = new Paged(h, _pageSize, source.Name);
        var xml = new byte[xmlLen];
        // The XML offset in the header is physical, so it is converted before the paged read.
        // Pages cost 4 bytes each, so the read spans more file bytes than xmlLen.
        pages.Read(Logical(xmlPos), xml);
        XDocument doc;
        // Trailing NULs and spaces are trimmed first, so padding after the closing tag does not
        // stop the parse.
        try { doc = XDocument.Parse(Encoding.UTF8.GetString(xml).TrimEnd('\0', ' ')); }
        catch (System.Xml.XmlException x) { throw new PointCloudException($"{source.Name}: its E57 XML does not read ({x.Message})."); }
        var root = doc.Root!;

        var notes = new List<string>();
        // Scans are kept in their XML order. A scan whose points are not a CompressedVector is
        // skipped without a note.
        foreach (var scan in FindChild(root, "data3D")?.Elements() ?? [])
        {
            var points = FindChild(scan, "points");
            if (points == null || (string?)points.Attribute("type") != "CompressedVector")
                continue;                                  // no grids or images here
            var prototype = FindChild(points, "prototype");
            var fields = new List<Field>();
            foreach (var f in prototype?.Elements() ?? [])
            {
                var fType = (string?)f.Attribute("type");
                // Only Float, Integer and ScaledInteger are accepted. Integer bounds left unset
                // default to the full long range, which gives a 64-bit field width.
                fields.Add(fType switch
                {
                    "Float" => new Field(f.Name.LocalName, (string?)f.Attribute("precision") == "single" ? Kind.Float32 : Kind.Float64, 0, 0, 1, 0),
                    "Integer" => new Field(f.Name.LocalName, Kind.Integer, Int(f, "minimum", long.MinValue), Int(f, "maximum", long.MaxValue), 1, 0),
                    "ScaledInteger" => new Field(f.Name.LocalName, Kind.Scaled, Int(f, "minimum", long.MinValue), Int(f, "maximum", long.MaxValue),
                                                 Dbl(f, "scale", 1), Dbl(f, "offset", 0)),
                    _ => throw new PointCloudException($"{source.Name}: a scan's field {f.Name.LocalName} is a {fType}, which E57 points do not have."),
                });
            }
            var names = fields.Select(f => f.Name).ToHashSet();
            // A scan is kept only if it has all three cartesian or all three spherical
            // coordinates. When both sets are present, Read uses the cartesian ones.
            if (!(names.Contains("cartesianX") && names.Contains("cartesianY") && names.Contains("cartesianZ"))
                && !(names.Contains("sphericalRange") && names.Contains("sphericalAzimuth") && names.Contains("sphericalElevation")))
            {
                notes.Add($"A scan of {source.Name} has neither cartesian nor spherical coordinates: left out.");
                continue;
            }

            var pose = FindChild(scan, "pose");
            var rot = FindChild(pose, "rotation");
            var trans = FindChild(pose, "translation");
            // A missing rotation gives the identity quaternion (w=1). A missing w element alone
            // also falls back to 1, while missing x, y or z fall back to 0.
            var q = rot != null
                ? new[] { ParseDoubleOr(FindChild(rot, "w"), 1), ParseDoubleOr(FindChild(rot, "x")), ParseDoubleOr(FindChild(rot, "y")), ParseDoubleOr(FindChild(rot, "z")) }
                : new[] { 1.0, 0, 0, 0 };
            var t = trans != null ? new[] { ParseDoubleOr(FindChild(trans, "x")), ParseDoubleOr(FindChild(trans, "y")), ParseDoubleOr(FindChild(trans, "z")) } : new double[3];
            var limI = FindChild(scan, "intensityLimits");
            var limC = FindChild(scan, "colorLimits");
            var fi = fields.FirstOrDefault(f => f.Name == "intensity");
            var fr = fields.FirstOrDefault(f => f.Name == "colorRed");
            // Without explicit intensityLimits, the limits come from the field's own range through
            // Raw and Hi. For example, an Integer with minimum 0 and maximum 2047 gives 0..2047.
            double iMin = limI != null ? ParseDoubleOr(FindChild(limI, "intensityMinimum"), Raw(fi)) : Raw(fi);
            double iMax = limI != null ? ParseDoubleOr(FindChild(limI, "intensityMaximum"), Hi(fi)) : Hi(fi);
            // Only the red limits are read; Color8 in Read applies them to green and blue as well.
            double cMin = limC != null ? ParseDoubleOr(FindChild(limC, "colorRedMinimum"), Raw(fr)) : Raw(fr);
            double cMax = limC != null ? ParseDoubleOr(FindChild(limC, "colorRedMaximum"), Hi(fr)) : Hi(fr);

            var scanName = (string?)FindChild(scan, "name") ?? $"scan {_scans.Count + 1}";
            // The fileOffset is a physical offset to the scan's compressed vector section header,
            // and recordCount is the scan's record count. Both must be non-negative integers.
            var offset = Required("fileOffset");
            if (offset >= source.Length)
                throw new PointCloudException($"{source.Name}: the points of {scanName} are past the end of the file.");
            _scans.Add(new Scan(scanName, offset, Required("recordCount"),
                               fields, q, t, iMin, iMax, cMin, cMax));

            long Required(string attribute)
                => long.TryParse((string?)points.Attribute(attribute), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v >= 0
                   ? v
                   : throw new PointCloudException($"{source.Name}: the points of {scanName} have no {attribute} (or not a number).");
        }
        if (_scans.Count == 0)
            throw new PointCloudException($"{source.Name} holds no scans with points.");

        // Only the first 4 to 6 digits after "EPSG" become Crs. The full text is still kept as
        // CrsText.
        var crsText = (string?)FindChild(root, "coordinateMetadata") ?? "";
        var m = EpsgRx().Match(crsText);
        Header = new PointCloudHeader
        {
            Format = $"E57 1.0, {_scans.Count} scan{(_scans.Count == 1 ? "" : "s")}",
            Count = _scans.Sum(s => s.Count),
            HasColor = _scans.Any(s => s.Fields.Any(f => f.Name == "colorRed")),
            HasIntensity = _scans.Any(s => s.Fields.Any(f => f.Name == "intensity")),
            Crs = m.Success ? "EPSG:" + m.Groups[1].Value : null,
            CrsText = crsText.Length > 0 ? crsText : null,
            Units = "m",
            Notes = notes,
        };
    }

    // ---------- the paged packets ----------

    /// <summary>The logical offset of a physical one: every page before it loses its 4 checksum bytes.</summary>
    private long Logical(long physical)
        => physical / _pageSize * (_pageSize - 4) + physical % _pageSize;

    /// <summary>
    /// Every page carries its data and, in its last 4 bytes, a CRC-32C of that data.
    /// Offsets handed to <see cref="Read"/> are <i>logical</i>: the physical offset, less
    /// 4 for every page boundary crossed.
    /// </summary>
    private sealed class Paged(Stream s, long pageSize, string name)
    {
        /// <summary>
        /// Only one page is held at a time, so reads that stay within a page check its CRC only
        /// once.
        /// </summary>
        private readonly byte[] _page = new byte[pageSize];
        private long _loaded = -1;

        private long Data => pageSize - 4;

        private void Load(long page)
        {
            if (page == _loaded) return;
            s.Position = page * pageSize;
            // A short read at the end of the file fails the whole read rather than handing out a
            // partial page.
            if (s.ReadAtLeast(_page, (int)pageSize, throwOnEndOfStream: false) < pageSize)
                throw new PointCloudException($"{name}: the E57 file ends inside a page.");
            // The checksum sits in the last 4 bytes, big-endian, and covers only the data bytes
            // before it.
            var stored = BinaryPrimitives.ReadUInt32BigEndian(_page.AsSpan((int)Data));
            if (Crc32C(_page.AsSpan(0, (int)Data)) != stored)
                throw new PointCloudException($"{name}: page {page} of the E57 file is damaged (its checksum does not match).");
            _loaded = page;
        }

        /// <summary>
        /// Reads run page by page. At each step, at most the data left in the current page is
        /// copied. For example, logical 2092 with 1020 data bytes per page starts at page 2, offset
        /// 52, and copies up to 968 bytes before moving to page 3.
        /// </summary>
        public void Read(long logical, Span<byte> dst)
        {
            for (var at = 0; at < dst.Length;)
            {
                var page = (logical + at) / Data;
                var off = (int)((logical + at) % Data);
                Load(page);
                var take = Math.Min(dst.Length - at, (int)Data - off);
                _page.AsSpan(off, take).CopyTo(dst.Slice(at));
                at += take;
            }
        }
    }

    /// <summary>CRC-32C, the reflected form: polynomial 0x82F63B78, init and final xor all bits.</summary>
    internal static uint Crc32C(ReadOnlySpan<byte> data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
            crc = CrcTable[(int)(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }

    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        // Each table entry is its index run through eight shift-and-xor steps, with the reversed
        // polynomial applied whenever the low bit is set.
        for (var i = 0; i < 8; i++) c = (c & 1) != 0 ? 0x82F63B78 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    // ---------- the XML plumbing ----------

    internal static XElement? FindChild(XElement? e, string name)
        => e?.Elements().FirstOrDefault(c => c.Name.LocalName == name);

    /// <summary>
    /// A missing element gives the fallback, and so does text that does not parse. Number parsing
    /// uses the invariant culture, so "0.5" reads the same everywhere.
    /// </summary>
    internal static double ParseDoubleOr(XElement? e, double fallback = 0)
        => e == null ? fallback
           : e.Value.Trim().Length == 0 ? 0
           : double.TryParse(e.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : fallback;

    private static long Int(XElement p, string a, long d)
        => long.TryParse((string?)p.Attribute(a), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : d;

    private static double Dbl(XElement p, string a, double d)
        => double.TryParse((string?)p.Attribute(a), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : d;

    /// <summary>
    /// This is the lowest real value a field can hold. For a ScaledInteger with minimum 0, scale
    /// 0.01 and offset 5, that is 5. Floats and absent fields give 0.
    /// </summary>
    private static double Raw(Field? f) => f == null ? 0
        : f.Kind == Kind.Scaled ? f.Min * f.Scale + f.Offset : f.Kind == Kind.Integer ? f.Min : 0;

    /// <summary>
    /// This is the matching highest value. Floats and absent fields give 1, so a float intensity is
    /// taken to lie in 0..1.
    /// </summary>
    private static double Hi(Field? f) => f == null ? 1
        : f.Kind == Kind.Scaled ? f.Max * f.Scale + f.Offset : f.Kind == Kind.Integer ? f.Max : 1;

    /// <summary>
    /// This matches "EPSG" in any case, followed by any quotes, commas, colons or whitespace, then
    /// 4 to 6 digits. For example, "epsg::4326" gives 4326.
    /// </summary>
    [GeneratedRegex(@"EPSG[""',:\s]*(\d{4,6})", RegexOptions.IgnoreCase)]
    private static partial Regex EpsgRx();

    /// <summary>
    /// A scan's bitstreams - the prototype's numeric fields - as bit windows: each field
    /// keeps as many bits as its own range needs, and the low window bit is read first
    /// off each byte. Floats are raw; integers are the <i>minimum</i> plus the window,
    /// scaled ones then scaled.
    /// </summary>
    private sealed class Bits
    {
        /// <summary>
        /// This buffer grows to hold unread bytes across packets. A record's bits may start in one
        /// packet and end in the next.
        /// </summary>
        private byte[] _b = new byte[4096];
        private int _len;
        /// <summary>
        /// The read position in bits from the start of _b. Append lowers it whenever whole consumed
        /// bytes are dropped.
        /// </summary>
        private long _bit;
        public readonly Field Field;
        private readonly int _width;

        public Bits(Field f) { Field = f; _width = f.Bits; }

        public void Append(ReadOnlySpan<byte> data)
        {
            var drop = (int)(_bit >> 3);                 // keep the window at the front
            // Only whole bytes already passed are dropped; a partly read byte stays. For example,
            // _bit 13 drops 1 byte and leaves _bit 5.
            if (drop > 0) { Buffer.BlockCopy(_b, drop, _b, 0, _len - drop); _len -= drop; _bit -= (long)drop << 3; }
            if (_len + data.Length > _b.Length) Array.Resize(ref _b, Math.Max(_b.Length * 2, _len + data.Length));
            data.CopyTo(_b.AsSpan(_len));
            _len += data.Length;
        }

        /// <summary>
        /// This counts whole values left in the buffer. A zero-width field (maximum equal to
        /// minimum) never limits the count, and its Next always returns the minimum.
        /// </summary>
        public long Available => _width == 0 ? long.MaxValue : (((long)_len << 3) - _bit) / _width;

        public double Next()
        {
            switch (Field.Kind)
            {
                case Kind.Float32:
                {
                    var v = BinaryPrimitives.ReadSingleLittleEndian(_b.AsSpan((int)(_bit >> 3)));
                    _bit += 32;
                    return v;
                }
                case Kind.Float64:
                {
                    var v = BinaryPrimitives.ReadDoubleLittleEndian(_b.AsSpan((int)(_bit >> 3)));
                    _bit += 64;
                    return v;
                }
                default:
                {
                    ulong n = 0;
                    // Bits are gathered low first, a byte at a time. For example, width 10 at _bit
                    // 5 takes bits 5 to 7 of one byte as value bits 0 to 2, then the low 7 bits of
                    // the next byte as bits 3 to 9.
                    for (var k = 0; k < _width;)
                    {
                        var at = (int)(_bit >> 3);
                        var o = (int)(_bit & 7);
                        var take = Math.Min(8 - o, _width - k);
                        n |= ((ulong)(_b[at] >> o) & ((1u << take) - 1)) << k;
                        k += take;
                        _bit += take;
                    }
                    // The window stores the offset from the minimum. For example, minimum -100
                    // with window value 30 gives -70, and a scale of 0.001 with offset 0 then
                    // gives -0.07.
                    var v = Field.Min + (long)n;
                    return Field.Kind == Kind.Scaled ? v * Field.Scale + Field.Offset : v;
                }
            }
        }
    }

    private enum Kind { Float32, Float64, Integer, Scaled }

    private sealed record Field(string Name, Kind Kind, long Min, long Max, double Scale, double Offset)
    {
        /// <summary>
        /// The width is the bit length of Max - Min. For example, 0..1000 needs 10 bits, because
        /// 1000 has 54 leading zeros in 64 bits.
        /// </summary>
        public int Bits => Kind is Kind.Float32 ? 32 : Kind is Kind.Float64 ? 64
            : Max > Min ? 64 - System.Numerics.BitOperations.LeadingZeroCount((ulong)(Max - Min)) : 0;
    }

    private sealed record Scan(string Name, long Offset, long Count, List<Field> Fields,
        double[] Rotation, double[] Translation,
        double IMin, double IMax, double CMin, double CMax);

    // ---------- reading ----------

    public IEnumerable<PointBatch> Read(int batch = 65536, CancellationToken cancel = default)
    {
        using var s = _source.Open();
        var pages = new Paged(s, _pageSize, _source.Name);
        // One PointBatch instance is yielded each time and then cleared and refilled. Callers must
        // use or copy its contents before asking for the next batch.
        var batch_ = new PointBatch(batch);
        foreach (var scan in _scans)
        {
            // The compressed vector section header: its id (1) first, then at byte 16
            // the physical offset of its first data packet.
            var sec = new byte[32];
            pages.Read(Logical(scan.Offset), sec);
            // Byte 0 of a compressed vector section header is its section id, which must be 1
            // here.
            if (sec[0] != 1) throw new PointCloudException($"{_source.Name}: the points of {scan.Name} are not where its XML says.");
            var dataAt = BinaryPrimitives.ReadUInt64LittleEndian(sec.AsSpan(16));
            if (dataAt >= (ulong)_source.Length)
                throw new PointCloudException($"{_source.Name}: the data packets of {scan.Name} are past the end of the file.");
            var pos = Logical((long)dataAt);

            var streams = scan.Fields.Select(f => new Bits(f)).ToArray();
            // Returns -1 when the prototype has no field of that name; every later use checks for
            // a negative index.
            int I(string n) => Array.FindIndex(streams, x => x.Field.Name == n);
            var cx = I("cartesianX"); var cy = I("cartesianY"); var cz = I("cartesianZ");
            var sr = I("sphericalRange"); var sa = I("sphericalAzimuth"); var se = I("sphericalElevation");
            var iInt = I("intensity"); var iR = I("colorRed"); var iG = I("colorGreen"); var iB = I("colorBlue");
            var iVoid = I("cartesianInvalidState");
            var iVoidS = I("sphericalInvalidState");
            var cartesian = cx >= 0 && cy >= 0 && cz >= 0;

            var q = scan.Rotation;
            // The quaternion is normalised before use. A zero quaternion gives the identity, and
            // so does a missing rotation, for which w=1 produces an identity matrix.
            double mq = Math.Sqrt(q[0] * q[0] + q[1] * q[1] + q[2] * q[2] + q[3] * q[3]);
            double w = mq > 0 ? q[0] / mq : 1, x = mq > 0 ? q[1] / mq : 0, y = mq > 0 ? q[2] / mq : 0, z = mq > 0 ? q[3] / mq : 0;
            double[] m = [1 - 2 * (y * y + z * z), 2 * (x * y - w * z), 2 * (x * z + w * y),
                          2 * (x * y + w * z), 1 - 2 * (x * x + z * z), 2 * (y * z - w * x),
                          2 * (x * z - w * y), 2 * (y * z + w * x), 1 - 2 * (x * x + y * y)];
            var t = scan.Translation;
            var vals = new double[streams.Length];

            // Colour maps CMin..CMax onto 0..255 and is clamped. For example, limits 0..65535 and
            // value 32768 give 128. A missing channel gives 0.
            ushort Color8(int idx)
                => idx < 0 ? (ushort)0 : (ushort)Math.Clamp(Math.Round((vals[idx] - scan.CMin) / Math.Max(scan.CMax - scan.CMin, 1e-9) * 255), 0, 255);

            var packet = new byte[6];
            for (var got = 0L; got < scan.Count;)
            {
                cancel.ThrowIfCancellationRequested();
                pages.Read(pos, packet);
                var kind = packet[0];
                // Bytes 2 and 3 of a packet hold its length minus one, so next is the full packet
                // length in bytes and the step to the following packet.
                var next = BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(2)) + 1;
                if (kind is 1)
                {
                    var nStreams = BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(4));
                    if (nStreams != streams.Length)
                        throw new PointCloudException($"{_source.Name}: a data packet of {scan.Name} has {nStreams} bytestreams, its prototype {streams.Length}.");
                    // A data packet has a 6-byte header, then one 2-byte byte count per
                    // bytestream, then the streams' bytes in prototype order.
                    var body = 6 + 2 * nStreams;
                    if (body > next) throw new PointCloudException($"{_source.Name}: a data packet of {scan.Name} is shorter than its header.");
                    var buf = new byte[next];
                    pages.Read(pos, buf);
                    var at = 6 + 2 * nStreams;
                    for (var j = 0; j < nStreams; j++)
                    {
                        var len = BinaryPrimitives.ReadUInt16LittleEndian(buf.AsSpan(6 + 2 * j));
                        if (at + len > next) throw new PointCloudException($"{_source.Name}: a bytestream of {scan.Name} runs past its data packet.");
                        streams[j].Append(buf.AsSpan(at, len));
                        at += len;
                    }

                    // Decoding stops at the stream with the fewest whole values. The rest stays
                    // buffered until the next packet supplies the missing bits. The count is also
                    // capped at the records not yet produced.
                    var ready = Math.Min(scan.Count - got, streams.Min(b => b.Available));
                    for (var r = 0L; r < ready; r++)
                    {
                        for (var j = 0; j < streams.Length; j++) vals[j] = streams[j].Next();
                        ++got;                             // a void point is still a point
                        // An invalid-state value of 2 or more marks a void record. It is counted
                        // toward scan.Count but never emitted.
                        if ((iVoid >= 0 && vals[iVoid] >= 2) || (iVoidS >= 0 && vals[iVoidS] >= 2)) continue;
                        double px, py, pz;
                        if (cartesian) { px = vals[cx]; py = vals[cy]; pz = vals[cz]; }
                        else
                        {
                            var rng = vals[sr]; var az = vals[sa]; var el = vals[se];
                            // Elevation is measured from the xy plane and azimuth from +x toward
                            // +y. For example, range 2, azimuth 0 and elevation 0 give (2, 0, 0).
                            px = rng * Math.Cos(el) * Math.Cos(az);
                            py = rng * Math.Cos(el) * Math.Sin(az);
                            pz = rng * Math.Sin(el);
                        }
                        // The scan's rotation matrix is applied first, then its translation,
                        // giving world coordinates.
                        double cxw = m[0] * px + m[1] * py + m[2] * pz + t[0];
                        double cyw = m[3] * px + m[4] * py + m[5] * pz + t[1];
                        double czw = m[6] * px + m[7] * py + m[8] * pz + t[2];
                        var intensity = iInt >= 0
                            ? (ushort)Math.Clamp(Math.Round((vals[iInt] - scan.IMin) / Math.Max(scan.IMax - scan.IMin, 1e-12) * 65535), 0, 65535) : (ushort)0;
                        // The batch is yielded only once full and a new point needs space, so the
                        // last partial batch is left for the final yield.
                        if (batch_.Full) { yield return batch_; batch_.Count = 0; }
                        batch_.Add(cxw, cyw, czw, Color8(iR), Color8(iG), Color8(iB), intensity, 0);
                    }
                }
                else if (kind != 0 && kind != 2)
                    throw new PointCloudException($"{_source.Name}: a packet of {scan.Name} is of a kind E57 does not have ({kind}).");
                // Packets of kind 0 and 2 are skipped whole; any kind other than 0, 1 or 2 stops
                // the read.
                pos += next;
            }
        }
        // Yields whatever points remain after all scans are read. When the last batch was already
        // yielded full and nothing followed it, its count is still above zero, so it is yielded a
        // second time.
        if (batch_.Count > 0) yield return batch_;
    }
}
