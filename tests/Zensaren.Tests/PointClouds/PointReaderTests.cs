/*
 * Tests the point readers and the indexer on small inputs. These are a LAS file assembled byte by
 * byte in Las, the LAZ samples, PTS and PLY text, files that must be refused, and an index built
 * from a LAZ sample. Open wraps the bytes in a BytesSource and lets PointReaders.Open choose the
 * reader. Points drains every batch from Read into one list of tuples. The LAZ cases compare each
 * decoded point with LazSamples.Expected after scale and offset, within 1e-6.
 */
using System.Buffers.Binary;
using System.Text;
using Xunit;
using Zensaren.PointClouds;

namespace Zensaren.Tests.PointClouds;

public class PointReaderTests
{
    /// <summary>
    /// A WKT projection whose last AUTHORITY is EPSG 28992 and whose unit is metre; the reader
    /// reports these as the header's Crs and Units.
    /// </summary>
    const string RdNew = "PROJCS[\"Amersfoort / RD New\",GEOGCS[\"Amersfoort\",AUTHORITY[\"EPSG\",\"4289\"]],"
        + "UNIT[\"metre\",1,AUTHORITY[\"EPSG\",\"9001\"]],AUTHORITY[\"EPSG\",\"28992\"]]";

    /// <summary>A LAS 1.2 file of point format 2 (scale 0.01, offset 1000/2000/0) with its WKT in a VLR.</summary>
    static byte[] Las(params (int X, int Y, int Z, byte Class, ushort Red)[] points)
    {
        byte[] wkt = Encoding.ASCII.GetBytes(RdNew + "\0");
        // 227 bytes of LAS 1.2 header, a 54-byte VLR header, the WKT payload, then 26 bytes per
        // point.
        var h = new byte[227 + 54 + wkt.Length + 26 * points.Length];
        "LASF"u8.CopyTo(h);
        // Version major 1, minor 2.
        h[24] = 1; h[25] = 2;
        // Header size, then the offset to point data: the header plus the one VLR.
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(94), 227);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(96), (uint)(227 + 54 + wkt.Length));
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(100), 1);
        // Point format 2 uses a 26-byte record: the 20-byte base plus three 16-bit colours.
        h[104] = 2;
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(105), 26);
        // The legacy 32-bit point count.
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(107), (uint)points.Length);
        // Scale x, y, z then offset x, y, z from byte 131; a stored integer X becomes X * 0.01 +
        // 1000.
        double[] scaleOffset = [0.01, 0.01, 0.01, 1000, 2000, 0];
        double[] bounds = [1010, 1000, 2030, 2000, 5, 0];   // max x, min x, max y, min y, max z, min z
        for (int i = 0; i < 6; i++) BinaryPrimitives.WriteDoubleLittleEndian(h.AsSpan(131 + 8 * i), scaleOffset[i]);
        for (int i = 0; i < 6; i++) BinaryPrimitives.WriteDoubleLittleEndian(h.AsSpan(179 + 8 * i), bounds[i]);
        "LASF_Projection"u8.CopyTo(h.AsSpan(227 + 2));
        // The user id is written just above; record id 2112 marks an OGC WKT record, and its
        // length counts the terminating NUL.
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(227 + 18), 2112);
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(227 + 20), (ushort)wkt.Length);
        wkt.CopyTo(h, 227 + 54);
        int at = 227 + 54 + wkt.Length;
        foreach (var p in points)
        {
            BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(at), p.X);
            BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(at + 4), p.Y);
            BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(at + 8), p.Z);
            h[at + 15] = (byte)(0x80 | p.Class);                 // the withheld flag above the class
            // Red sits at byte 20 of the record; green and blue stay zero.
            BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(at + 20), p.Red);
            at += 26;
        }
        return h;
    }

    static IPointReader Open(string name, byte[] bytes) => PointReaders.Open(new BytesSource(name, bytes));

    static IPointReader Open(string name, string text) => Open(name, Encoding.ASCII.GetBytes(text));

    static List<(double X, double Y, double Z, ushort R, ushort G, ushort B, ushort I, byte C)> Points(IPointReader reader, int batch = 65536)
    {
        var all = new List<(double, double, double, ushort, ushort, ushort, ushort, byte)>();
        foreach (var b in reader.Read(batch))
            for (int k = 0; k < b.Count; k++)
                all.Add((b.X[k], b.Y[k], b.Z[k], b.R[k], b.G[k], b.B[k], b.Intensity[k], b.Class[k]));
        return all;
    }

    [Fact]
    public void ALasFileGivesItsHeaderAndScaledPoints()
    {
        // Stored (1000, 3000, 500) scales to (1010, 2030, 5), and (0, 0, 0) to the offset (1000,
        // 2000, 0); these match the header's max and min bounds.
        var reader = Open("site.las", Las((1000, 3000, 500, 6, 65535), (0, 0, 0, 2, 0)));

        var h = reader.Header;
        Assert.Equal("LAS 1.2, point format 2", h.Format);
        Assert.Equal(2, h.Count);
        // Bounds come back as min x, min y, min z, max x, max y, max z, not in the file's
        // max-then-min order.
        Assert.Equal([1000, 2000, 0, 1010, 2030, 5], h.Bounds);
        Assert.True(h.HasColor);
        Assert.Equal("EPSG:28992", h.Crs);
        Assert.Equal("m", h.Units);
        Assert.Equal([0.01, 0.01, 0.01], h.Precision);

        var p = Points(reader);
        Assert.Equal(2, p.Count);
        // Class 6 comes back as 6 even though the byte also holds the withheld bit 0x80, so only
        // the class bits are kept.
        Assert.Equal((1010.0, 2030.0, 5.0, (ushort)65535, (byte)6), (p[0].X, p[0].Y, p[0].Z, p[0].R, p[0].C));
        Assert.Equal((1000.0, 2000.0, 0.0, (byte)2), (p[1].X, p[1].Y, p[1].Z, p[1].C));
    }

    [Theory]
    [InlineData(LazSamples.Laz12, "LAZ 1.2, point format 3", 0.01, 1000, 2000, 3000)]
    [InlineData(LazSamples.Laz14, "LAZ 1.4, point format 7", 0.001, 0, 0, 0)]
    public void ALazFileDecodesToTheSamePointsItWasCompressedFrom(string base64, string format, double scale, double ox, double oy, double oz)
    {
        var reader = Open("scan.laz", Convert.FromBase64String(base64));
        Assert.Equal(format, reader.Header.Format);

        // A batch smaller than a chunk, so that batches and chunks end apart.
        var p = Points(reader, 16);
        Assert.Equal(LazSamples.Count, p.Count);
        for (int i = 0; i < p.Count; i++)
        {
            var e = LazSamples.Expected(i);
            // The expected integers are scaled and offset as the InlineData says; for the 1.4
            // sample, X * 0.001 + 0.
            Assert.Equal((e.X * scale + ox, e.Y * scale + oy, e.Z * scale + oz), (p[i].X, p[i].Y, p[i].Z), new NearTuple());
            Assert.Equal((e.I, e.C, e.R, e.G, e.B), (p[i].I, p[i].C, p[i].R, p[i].G, p[i].B));
        }
    }

    /// <summary>
    /// Compares coordinate triples within 1e-6; GetHashCode is constant, so Equals alone decides.
    /// </summary>
    sealed class NearTuple : IEqualityComparer<(double, double, double)>
    {
        public bool Equals((double, double, double) a, (double, double, double) b)
            => Math.Abs(a.Item1 - b.Item1) < 1e-6 && Math.Abs(a.Item2 - b.Item2) < 1e-6 && Math.Abs(a.Item3 - b.Item3) < 1e-6;

        public int GetHashCode((double, double, double) a) => 0;
    }

    [Fact]
    public void APtsFileTakesItsCountLineAndScalesItsIntensity()
    {
        // The first line gives the count, and each point line holds x y z, an intensity, then r g
        // b.
        var reader = Open("scan.pts", "2\n1.5 2.5 3.5 -2048 10 20 30\n4 5 6 2047 40 50 60\n");

        Assert.Equal("PTS", reader.Header.Format);
        Assert.Equal(2, reader.Header.Count);
        Assert.True(reader.Header.HasColor && reader.Header.HasIntensity);
        var p = Points(reader);
        // Intensity from -2048 to 2047 is shifted and multiplied by 16: -2048 becomes 0 and 2047
        // becomes 4095 * 16 = 65520. Colours stay as written.
        Assert.Equal([(1.5, 2.5, 3.5, (ushort)10, (ushort)20, (ushort)30, (ushort)0), (4.0, 5.0, 6.0, (ushort)40, (ushort)50, (ushort)60, (ushort)65520)],
            p.Select(x => (x.X, x.Y, x.Z, x.R, x.G, x.B, x.I)));
    }

    [Fact]
    public void APlyMeshCountsItsFacesAndReadsItsVertices()
    {
        var reader = Open("part.ply", "ply\nformat ascii 1.0\nelement vertex 3\nproperty float x\nproperty float y\nproperty float z\n"
            + "property uchar red\nproperty uchar green\nproperty uchar blue\nelement face 1\nproperty list uchar int vertex_indices\nend_header\n"
            + "0 0 0 255 0 0\n1 0 0 0 255 0\n0 1 0.5 0 0 255\n3 0 1 2\n");

        // The final line is a face: it is counted in Faces and not read as a point. The 8-bit
        // colours keep their values.
        Assert.Equal(1, reader.Header.Faces);
        Assert.True(reader.Header.HasColor);
        var p = Points(reader);
        Assert.Equal([(0.0, 0.0, 0.0, (ushort)255, (ushort)0), (1.0, 0.0, 0.0, (ushort)0, (ushort)255), (0.0, 1.0, 0.5, (ushort)0, (ushort)0)],
            p.Select(x => (x.X, x.Y, x.Z, x.R, x.G)));
    }

    public static TheoryData<string, byte[], string> Unreadable()
    {
        var laz = Convert.FromBase64String(LazSamples.Laz12);
        // The offset to point data at byte 96, less a LASzip payload of 34 bytes plus 6 per item
        // for three items, gives the first byte of that payload, its compressor field.
        int vlr = BinaryPrimitives.ReadInt32LittleEndian(laz.AsSpan(96)) - 34 - 6 * 3;
        var oldCompressor = (byte[])laz.Clone();
        // The reader refuses compressor 9 and names it in the message.
        oldCompressor[vlr] = 9;
        return new()
        {
            { "scan.las", Encoding.ASCII.GetBytes("this is no point cloud at all, whatever its name says"), "is not a LAS file" },
            { "scan.laz", oldCompressor, "compressor (9)" },
            { "part.ply", Encoding.ASCII.GetBytes("ply\nformat ascii 1.0\nelement vertex 1\n"), "has no end_header" },
            { "scan.xyz", Encoding.ASCII.GetBytes("\n\n"), "is empty" },
        };
    }

    [Theory]
    [MemberData(nameof(Unreadable))]
    public void AnUnreadableFileIsRefusedWithAMessage(string name, byte[] bytes, string message)
    {
        // Some failures surface only while points are read, so the whole read runs inside the
        // assertion.
        var e = Assert.Throws<PointCloudException>(() => Points(Open(name, bytes)));
        Assert.Contains(message, e.Message);
    }

    [Fact]
    public void AnIndexHoldsEveryPointOfTheCloud()
    {
        string dir = Path.Combine(Path.GetTempPath(), "zensaren-index-" + Guid.NewGuid().ToString("N"));
        try
        {
            var bytes = Convert.FromBase64String(LazSamples.Laz14);
            // The store is disposed at the end of the try block, before the finally block deletes
            // its folder.
            using var store = Indexer.Build(Open("scan.laz", bytes), dir, "key", bytes.Length);

            Assert.Equal(LazSamples.Count, store.Points);
            Assert.True(store.HasColor && store.HasClassification);
            // The nodes together hold as many points as the cloud.
            Assert.Equal(LazSamples.Count, store.Nodes.Sum(n => n.Count));
            var root = store.Read("r");
            // Node r is the root; its first point's x lies between Bounds[0] and Bounds[3], with
            // 0.001 slack to match the sample's precision.
            Assert.InRange(root.PositionX(0), store.Bounds[0] - 0.001, store.Bounds[3] + 0.001);
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
