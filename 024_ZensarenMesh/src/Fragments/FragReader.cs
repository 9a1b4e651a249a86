/*
 * Reads a Fragments model from raw or zlib-compressed bytes into a `FragModel`. `Read` inflates
 * the bytes when they look compressed, opens the FlatBuffers root with `FlatTable` and reads each
 * field by its slot number. The geometry table is required and is decoded from vectors of
 * fixed-size structs at set byte strides. The spatial tree is optional and is walked recursively
 * with guards against cycles and excessive depth.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace Zensaren.Mesh.Fragments;

/// <summary>
/// Reads a Fragments (<c>.frag</c>) model: the root table and the geometry tree and buffers below it.
/// </summary>
public static class FragReader
{
    /// <summary>How far a compressed model may expand, relative to its compressed bytes.</summary>
    public const long MaxInflation = 1032;

    /// <summary>The deepest the spatial structure may nest.</summary>
    private const int MaxDepth = 256;

    /// <summary>Decompresses a model file's bytes: the <c>zlib</c> stream, or the bytes it already is.</summary>
    public static byte[] Decompress(byte[] data)
    {
        // A first byte of 0x78 is the usual zlib header. If the stream then fails to decompress,
        // the bytes are returned unchanged, so an uncompressed model that happens to start with
        // 0x78 still reads.
        if (data.Length > 1 && data[0] == 0x78)
        {
            // For example, 1,000 compressed bytes give a ceiling of 1,000 × 1,032 + 1,024 =
            // 1,033,024, clamped to `Array.MaxLength`. `MaxInflation` is a long, so the product
            // cannot overflow an int.
            long ceiling = long.Min(Array.MaxLength, data.Length * MaxInflation + 1024);
            try
            {
                using ZLibStream stream = new(new MemoryStream(data), CompressionMode.Decompress);
                return Zensaren.Model.BoundedRead.ToEnd(stream, ceiling, "The Fragments model");
            }
            catch (InvalidDataException) { }
        }
        return data;
    }

    /// <summary>Reads a model's geometry.</summary>
    /// <param name="data">The file's bytes.</param>
    /// <exception cref="FormatException">The bytes are not a Fragments model.</exception>
    public static FragModel Read(byte[] data)
    {
        byte[] bytes = Decompress(data);
        // Eight bytes is the floor before any offset is followed.
        if (bytes.Length < 8) throw new FormatException("Not a Fragments model: the file is too short.");

        FlatTable root = FlatTable.Root(bytes);
        // Only the meshes table in slot 6 is mandatory. Strings and id vectors fall back to empty
        // arrays, but attributes, relations and relation items stay null when absent, and
        // `FragModel`'s lookups allow for that.
        if (root.Table(6) is not { } geometry) throw new FormatException("Not a Fragments model: it has no meshes table.");
        string? metadata = root.String(0);
        string[] guids = root.Strings(1) ?? [];
        uint[] guidsItems = root.Uints(2) ?? [];
        uint maxLocalId = root.Uint(3, 0);
        uint[] localIds = root.Uints(4) ?? [];
        string[] categories = root.Strings(5) ?? [];
        FragMeshes meshes = Meshes(geometry);
        // Each attribute or relation row is a table whose slot 0 holds its strings; a row without
        // them becomes an empty array.
        string[][]? attributes = root.Tables(7)?.Select(a => a.Strings(0) ?? []).ToArray();
        string[][]? relations = root.Tables(8)?.Select(r => r.Strings(0) ?? []).ToArray();
        int[]? relationItems = root.Ints(9);
        string? guid = root.String(10);
        FragSpatial? spatial = root.Table(11) is { } spatialTable ? Spatial(spatialTable) : null;
        return new(metadata, guids, guidsItems, maxLocalId, localIds, categories, meshes, attributes, relations, relationItems, guid, spatial);
    }

    /// <summary>
    /// A transform takes 48 bytes: three little-endian doubles at offsets 0, 8 and 16, then six
    /// floats at 24 through 44.
    /// </summary>
    private static FragTransform Transform(byte[] buf, int at)
    {
        ReadOnlySpan<byte> s = buf.AsSpan(at);
        return new(BinaryPrimitives.ReadDoubleLittleEndian(s), BinaryPrimitives.ReadDoubleLittleEndian(s[8..]), BinaryPrimitives.ReadDoubleLittleEndian(s[16..]),
            BinaryPrimitives.ReadSingleLittleEndian(s[24..]), BinaryPrimitives.ReadSingleLittleEndian(s[28..]), BinaryPrimitives.ReadSingleLittleEndian(s[32..]),
            BinaryPrimitives.ReadSingleLittleEndian(s[36..]), BinaryPrimitives.ReadSingleLittleEndian(s[40..]), BinaryPrimitives.ReadSingleLittleEndian(s[44..]));
    }

    private static FragTransform[] Transforms(FlatTable t, int slot)
    {
        // An absent vector yields an empty array rather than null.
        if (t.Vector(slot, 48) is not var (position, length)) return [];
        FragTransform[] result = new FragTransform[length];
        // Element i starts at position + i × 48, so element 2 starts 96 bytes in.
        for (int i = 0; i < length; i++) result[i] = Transform(t.Buf, position + i * 48);
        return result;
    }

    private static FragMeshes Meshes(FlatTable t)
    {
        byte[] buf = t.Buf;
        // A negative struct offset means the representative transform is absent, and it becomes
        // null in the result.
        int representative = t.Struct(0);

        FragSample[] samples = [];
        if (t.Vector(2, 16) is var (samplePos, sampleLen))
        {
            samples = new FragSample[sampleLen];
            for (int i = 0; i < sampleLen; i++)
            {
                ReadOnlySpan<byte> s = buf.AsSpan(samplePos + i * 16);
                // Each sample is 16 bytes holding four little-endian uint32s.
                samples[i] = new(BinaryPrimitives.ReadUInt32LittleEndian(s), BinaryPrimitives.ReadUInt32LittleEndian(s[4..]), BinaryPrimitives.ReadUInt32LittleEndian(s[8..]), BinaryPrimitives.ReadUInt32LittleEndian(s[12..]));
            }
        }

        FragRepresentation[] representations = [];
        if (t.Vector(3, 32) is var (repPos, repLen))
        {
            representations = new FragRepresentation[repLen];
            for (int i = 0; i < repLen; i++)
            {
                int at = repPos + i * 32;
                float F(int off) => BinaryPrimitives.ReadSingleLittleEndian(buf.AsSpan(at + off));
                // Each representation is 32 bytes: a uint32 at 0, two float triples from 4 to 24,
                // and an sbyte at 28. Bytes 29 to 31 are not read.
                representations[i] = new(BinaryPrimitives.ReadUInt32LittleEndian(buf.AsSpan(at)), [F(4), F(8), F(12)], [F(16), F(20), F(24)], (sbyte)buf[at + 28]);
            }
        }

        FragMaterial[] materials = [];
        if (t.Vector(4, 6) is var (matPos, matLen))
        {
            materials = new FragMaterial[matLen];
            for (int i = 0; i < matLen; i++)
            {
                ReadOnlySpan<byte> s = buf.AsSpan(matPos + i * 6);
                // Each material is 6 bytes: four plain bytes followed by two signed ones.
                materials[i] = new(s[0], s[1], s[2], s[3], (sbyte)s[4], (sbyte)s[5]);
            }
        }

        FragShell[] shells = t.Tables(6)?.Select(Shell).ToArray() ?? [];
        // Slot 5's tables are only counted. Slot 1 defaults to empty, but slots 9 to 13 pass null
        // when absent.
        return new(representative < 0 ? null : Transform(buf, representative), t.Uints(1) ?? [], samples, representations, materials, shells,
            t.Tables(5)?.Length ?? 0, Transforms(t, 7), Transforms(t, 8),
            t.Uints(9), t.Uints(10), t.Uints(11), t.Uints(12), t.Uints(13));
    }

    private static FragShell Shell(FlatTable t)
    {
        float[] vertices = t.Floats(2, 3) ?? [];
        // Only a stored 1 selects the 32-bit index tables in slots 3 and 4. Any other value,
        // including an absent field that reads as 0, selects the 16-bit tables in slots 0 and 1.
        bool extended = t.Sbyte(5, 0) == 1;
        int[][] runs;
        (int[] Triangles, int Color)[] chords;
        if (extended)
        {
            runs = (t.Tables(3) ?? []).Select(p => (p.Uints(0) ?? []).Select(x => (int)x).ToArray()).ToArray();
            // Each chord pairs its index list with a colour read from slot 1, which defaults to 0.
            chords = (t.Tables(4) ?? []).Select(h => ((h.Uints(0) ?? []).Select(x => (int)x).ToArray(), (int)h.Ushort(1, 0))).ToArray();
        }
        else
        {
            runs = (t.Tables(0) ?? []).Select(p => (p.Ushorts(0) ?? []).Select(x => (int)x).ToArray()).ToArray();
            chords = (t.Tables(1) ?? []).Select(h => ((h.Ushorts(0) ?? []).Select(x => (int)x).ToArray(), (int)h.Ushort(1, 0))).ToArray();
        }
        return new(vertices, runs, chords, t.Ushorts(6) ?? [], extended);
    }

    private static FragSpatial Spatial(FlatTable t) => Spatial(t, [], 0);

    private static FragSpatial Spatial(FlatTable t, HashSet<int> seen, int depth)
    {
        // `seen` is shared across the whole walk. Any table position reached twice, whether from a
        // true cycle or a subtree shared by two parents, throws.
        if (!seen.Add(t.Pos)) throw new FormatException("the node hierarchy has a cycle.");
        // The root is at depth 0, so depths 0 through 256 are accepted and depth 257 throws.
        if (depth > MaxDepth) throw new FormatException($"the spatial tree is deeper than {MaxDepth} levels.");
        // `Has` separates an absent local id, which becomes null, from a stored 0.
        uint? localid = t.Has(0) ? t.Uint(0, 0) : null;
        string? category = t.String(1);
        FragSpatial[] children = t.Tables(2)?.Select(c => Spatial(c, seen, depth + 1)).ToArray() ?? [];
        return new(localid, category, children);
    }
}
