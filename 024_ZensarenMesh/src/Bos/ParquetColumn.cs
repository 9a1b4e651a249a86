/*
 * Holds a named column whose values sit in whichever typed array is set, and converts between the
 * numeric arrays on request.
 */
using System.Buffers;
using System.IO.Compression;
using System.Linq;
using Zensaren.Platform;
using Zensaren.Model;
using CompressionLevel = System.IO.Compression.CompressionLevel;

#pragma warning disable IDE0059

namespace Zensaren.Mesh.Bos;

/// <summary>
/// One column of a Parquet file: a name and one array holding its values.
/// </summary>
public sealed class ParquetColumn(string name)
{
    public string Name { get; } = name;

    public int[]?    Ints    { get; set; }
    public long[]?   Longs   { get; set; }
    public float[]?  Floats  { get; set; }
    public double[]? Doubles { get; set; }
    public bool[]?   Bools   { get; set; }
    public string[]? Strings { get; set; }

    public bool Byte { get; set; }

    /// <summary>
    /// Reports the length of the first non-null array, checked in the order Ints, Longs, Floats,
    /// Doubles, Bools, Strings, or 0 if none is set.
    /// </summary>
    public int Count => Ints?.Length ?? Longs?.Length ?? Floats?.Length
                      ?? Doubles?.Length ?? Bools?.Length ?? Strings?.Length ?? 0;

    /// <summary>
    /// Casts truncate toward zero, e.g. 2.9f gives 2; a column holding only bools or strings yields
    /// an empty array.
    /// </summary>
    public int[] AsInts() => Ints ?? (Longs is { } l ? l.Select(v => (int)v).ToArray()
                                    : Floats is { } f ? f.Select(v => (int)v).ToArray()
                                    : Doubles is { } d ? d.Select(v => (int)v).ToArray()
                                    : Array.Empty<int>());

    /// <summary>
    /// Only Ints are widened; any other array gives an empty result.
    /// </summary>
    public long[] AsLongs() => Longs ?? (Ints is { } i ? i.Select(v => (long)v).ToArray()
                                       : Array.Empty<long>());

    /// <summary>
    /// When Floats is null, Doubles are taken before Ints.
    /// </summary>
    public float[] AsFloats() => Floats ?? (Doubles is { } d ? d.Select(v => (float)v).ToArray()
                                          : Ints is { } i ? i.Select(v => (float)v).ToArray()
                                          : Array.Empty<float>());
}
