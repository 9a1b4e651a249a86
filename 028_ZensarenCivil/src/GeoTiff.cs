/*
 * Reads classic TIFF bytes into either a one-band elevation grid or an 8-bit RGB or RGBA image
 * that is re-encoded as PNG. Both public readers call Parse first, which walks the first IFD into
 * a TiffInfo holding the size, sample layout, strip or tile locations, a pixel-centre affine and
 * an optional EPSG code. DecodePixels then uses that info to decompress each strip or tile, undo
 * any predictor and assemble one row-major interleaved buffer whose samples keep the file's byte
 * order. ReadDem turns that buffer into doubles, mapping NoData to NaN. ReadOrthophoto passes it
 * to a small PNG writer that has its own CRC-32. When the file carries its own affine, that affine
 * is used instead of a supplied world file.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>
/// Minimal GeoTIFF (baseline TIFF + ModelPixelScale/ModelTiepoint tags) reader.
/// Supports uncompressed strips/tiles, Deflate (tag 8) and the classic
/// LZW (tag 5) with optional horizontal prediction. No third-party
/// native dependency. BigTIFF and other compressions are rejected with a clear error.
/// </summary>
public static class GeoTiff
{
    /// <summary>
    /// Reads an elevation GeoTIFF into an elevation grid. If the file has no
    /// georeferencing tags, a fallback world-file transform may be supplied.
    /// </summary>
    public static ElevationGrid ReadDem(byte[] bytes, double[]? worldFile = null)
    {
        // Parse validates the header, tags and dimensions before any pixel is decoded, so a
        // malformed file fails early with a CommandException.
        var info = Parse(bytes);
        if (info.SamplesPerPixel != 1)
        {
            throw new CommandException($"Expected a 1-band elevation GeoTIFF, got {info.SamplesPerPixel} bands (for RGB imagery, use Orthophoto).");
        }
        // The file's own affine wins. The world file is used only when Parse built no transform,
        // and it is expected in the same {a, d, b, e, c, f} order as TiffInfo.Transform.
        var transform = info.Transform ?? worldFile
            ?? throw new CommandException("The GeoTIFF has no georeferencing tags; provide a world file (.tfw) or corners.");
        var raster = DecodePixels(bytes, info);

        // There is one double per pixel in raster row order. Because only one band is accepted,
        // pixel i starts at byte i * bytesPerSample of the decoded buffer.
        var elevation = new double[info.Width * info.Height];
        var bytesPerSample = info.BitsPerSample / 8;
        var noData = info.NoData;
        for (var i = 0; i < elevation.Length; i++)
        {
            var o = i * bytesPerSample;
            // The reader is chosen from SampleFormat (1 unsigned, 2 signed, 3 IEEE float in the
            // TIFF standard) and from the depth, using the file's byte order. DecodePixels never
            // swaps bytes, so endianness is handled only here. Any other pairing, such as 16-bit
            // float or 64-bit integers, throws.
            double v = info switch
            {
                { SampleFormat: 3, BitsPerSample: 32 } =>
                    info.LittleEndian ? BinaryPrimitives.ReadSingleLittleEndian(raster.AsSpan(o, 4)) : BinaryPrimitives.ReadSingleBigEndian(raster.AsSpan(o, 4)),
                { SampleFormat: 3, BitsPerSample: 64 } =>
                    info.LittleEndian ? BinaryPrimitives.ReadDoubleLittleEndian(raster.AsSpan(o, 8)) : BinaryPrimitives.ReadDoubleBigEndian(raster.AsSpan(o, 8)),
                { SampleFormat: 2, BitsPerSample: 16 } =>
                    info.LittleEndian ? BinaryPrimitives.ReadInt16LittleEndian(raster.AsSpan(o, 2)) : BinaryPrimitives.ReadInt16BigEndian(raster.AsSpan(o, 2)),
                { SampleFormat: 2, BitsPerSample: 32 } =>
                    info.LittleEndian ? BinaryPrimitives.ReadInt32LittleEndian(raster.AsSpan(o, 4)) : BinaryPrimitives.ReadInt32BigEndian(raster.AsSpan(o, 4)),
                { SampleFormat: 1, BitsPerSample: 16 } =>
                    info.LittleEndian ? BinaryPrimitives.ReadUInt16LittleEndian(raster.AsSpan(o, 2)) : BinaryPrimitives.ReadUInt16BigEndian(raster.AsSpan(o, 2)),
                { SampleFormat: 1, BitsPerSample: 32 } =>
                    info.LittleEndian ? (double)BinaryPrimitives.ReadUInt32LittleEndian(raster.AsSpan(o, 4)) : BinaryPrimitives.ReadUInt32BigEndian(raster.AsSpan(o, 4)),
                { SampleFormat: 1, BitsPerSample: 8 } => raster[o],
                { SampleFormat: 2, BitsPerSample: 8 } => unchecked((sbyte)raster[o]),
                _ => throw new CommandException($"Unsupported GeoTIFF DEM sample format ({info.SampleFormat}) / depth ({info.BitsPerSample}-bit).")
            };
            // Non-finite values, and values within a relative tolerance of NoData, become NaN. For
            // example, NoData -9999 gives a tolerance of max(1e-6, 9999e-6) = 0.009999, so
            // -9999.005 counts as missing while -9999.02 is kept.
            if (!double.IsFinite(v) || (noData.HasValue && Math.Abs(v - noData.Value) <= Math.Max(1e-6, Math.Abs(noData.Value) * 1e-6)))
            {
                v = double.NaN;
            }
            elevation[i] = v;
        }
        return new ElevationGrid(info.Width, info.Height, elevation, transform, info.Crs);
    }

    /// <summary>
    /// Reads a georeferenced RGB orthophotograph GeoTIFF. The raw RGB rasters are re-encoded as a
    /// standard PNG and the four world corners are derived from its affine, exactly like a
    /// world-referenced image.
    /// </summary>
    public sealed record RgbImage(int Width, int Height, byte[] PngBytes, (double x, double y)[] MapCorners, string Crs);

    /// <summary>
    /// Only 3- or 4-sample 8-bit rasters are accepted, because EncodePng writes colour type 2 or 6
    /// at bit depth 8 and copies rows without any conversion.
    /// </summary>
    public static RgbImage ReadOrthophoto(byte[] bytes, double[]? worldFile = null)
    {
        var info = Parse(bytes);
        if (info.SamplesPerPixel is not (3 or 4) || info.BitsPerSample != 8)
        {
            throw new CommandException("A GeoTIFF orthophoto must be 8-bit RGB or RGBA.");
        }
        var transform = info.Transform ?? worldFile
            ?? throw new CommandException("The GeoTIFF has no georeferencing tags; provide a world file (.tfw).");

        var raster = DecodePixels(bytes, info);
        var png = EncodePng(info.Width, info.Height, info.SamplesPerPixel, raster);
        // The pixel-centre affine and raster size are passed on unchanged, so the corners follow
        // whatever convention Orthophotos.MapCorners applies to them.
        var corners = Orthophotos.MapCorners(transform, info.Width, info.Height);
        return new RgbImage(info.Width, info.Height, png, corners, info.Crs);
    }

    /// <summary>
    /// The check looks only at the byte-order mark and the classic version 42 in the matching
    /// order. A BigTIFF header (version 43) therefore returns false here, even though Parse gives
    /// it its own error. Eight bytes is the size of a classic header.
    /// </summary>
    public static bool IsTiff(ReadOnlySpan<byte> b)
    {
        return b.Length >= 8 && ((b[0] == 'I' && b[1] == 'I' && b[2] == 42 && b[3] == 0)
            || (b[0] == 'M' && b[1] == 'M' && b[2] == 0 && b[3] == 42));
    }

    // ---------------------------------------------------------------------
    // TIFF structure parsing
    // ---------------------------------------------------------------------

    private sealed class TiffInfo
    {
        public bool LittleEndian;
        public int Width, Height;
        /// <summary>
        /// These defaults apply when a tag is absent: one 8-bit unsigned sample, no compression and
        /// no predictor.
        /// </summary>
        public int SamplesPerPixel = 1, BitsPerSample = 8, Compression = 1, SampleFormat = 1, Predictor = 1;
        /// <summary>
        /// RowsPerStrip stays 0 when its tag is missing, and Parse then sets it to the full height.
        /// Tile sizes stay 0 in stripped files, and DecodePixels uses that to choose the strip
        /// path.
        /// </summary>
        public int RowsPerStrip, TileWidth, TileHeight;
        public long[] StripOffsets = [], StripByteCounts = [];
        public long[] TileOffsets = [], TileByteCounts = [];
        /// <summary>
        /// This is a pixel-centre affine with world x = a*col + b*row + c and y = d*col + e*row +
        /// f. It is null when no georeferencing tags were usable.
        /// </summary>
        public double[]? Transform; // {a, d, b, e, c, f}
        /// <summary>
        /// It is set only from the GeoKey directory, as "EPSG:" followed by the code.
        /// </summary>
        public string? Crs;
        /// <summary>
        /// It is parsed from the ASCII text of tag 42113 and stays null when that text is not a
        /// finite number.
        /// </summary>
        public double? NoData;
    }

    /// <summary>
    /// Reads the header and the first IFD of a classic TIFF and returns the collected layout. It
    /// throws CommandException for non-TIFF, BigTIFF or planar-separated files, a bad IFD offset,
    /// or images that are too small or too large.
    /// </summary>
    private static TiffInfo Parse(byte[] b)
    {
        if (b.Length < 8)
        {
            throw new CommandException("The file is too small to be a TIFF.");
        }
        bool le;
        if (b[0] == 'I' && b[1] == 'I') le = true;
        else if (b[0] == 'M' && b[1] == 'M') le = false;
        else throw new CommandException("The file is not a TIFF.");

        // These local readers are bound to the byte order found in the header, so every later tag
        // read honours it.
        ushort U16(int at) => le ? BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at, 2)) : BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at, 2));
        uint U32(int at) => le ? BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at, 4)) : BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at, 4));
        double F64(int at) => le ? BinaryPrimitives.ReadDoubleLittleEndian(b.AsSpan(at, 8)) : BinaryPrimitives.ReadDoubleBigEndian(b.AsSpan(at, 8));

        // The version word sits at offset 2 in the header's byte order. The value 43 marks
        // BigTIFF, whose 64-bit offsets this reader does not handle.
        var magic = U16(2);
        if (magic == 43)
        {
            throw new CommandException("BigTIFF is not supported yet; export as standard GeoTIFF.");
        }
        if (magic != 42)
        {
            throw new CommandException("The file is not a valid TIFF.");
        }

        // This is the offset of the first IFD. The check keeps at least its 2-byte entry count
        // inside the buffer. An offset above int.MaxValue turns negative in the cast, so the same
        // test rejects it.
        var ifdOffset = (int)U32(4);
        if (ifdOffset <= 0 || ifdOffset + 2 > b.Length)
        {
            throw new CommandException("Invalid TIFF IFD offset.");
        }

        var info = new TiffInfo { LittleEndian = le };
        // Gives the byte size of one value per TIFF field type: 1 for BYTE, ASCII, SBYTE and
        // UNDEFINED; 2 for SHORT and SSHORT; 4 for LONG, SLONG and FLOAT; 8 for RATIONAL,
        // SRATIONAL and DOUBLE. Unknown types count as 1.
        static int TypeSize(ushort type) => type switch
        {
            1 or 2 or 6 or 7 => 1,
            3 or 8 => 2,
            4 or 9 or 11 => 4,
            5 or 10 or 12 => 8,
            _ => 1
        };

        // Values totalling up to 4 bytes are stored inline in the entry's value field; larger ones
        // lie at the offset stored there. For example, three DOUBLEs (24 bytes) are read from
        // U32(valOff), while a single SHORT is read at valOff itself.
        int DataOffset(ushort type, int n, int valOff) => n * TypeSize(type) > 4 ? (int)U32(valOff) : valOff;

        // BYTE and SHORT are read at their own width, and every other type is read as a 32-bit
        // unsigned value.
        long ReadIntAt(int at, ushort type) => type switch
        {
            1 => b[at],
            3 => U16(at),
            4 => U32(at),
            _ => (long)U32(at)
        };

        // Used for scalar tags, it reads only the first value even when the count is larger. For
        // example, BitsPerSample listed as 8,8,8 in an RGB file yields 8.
        long FirstInt(ushort type, int n, int valOff) => ReadIntAt(DataOffset(type, n, valOff), type);

        long[] ReadInts(ushort type, int n, int valOff)
        {
            var at = DataOffset(type, n, valOff);
            var sz = TypeSize(type);
            var values = new long[n];
            // Reading stops at the buffer end, and any remaining entries stay zero.
            for (var i = 0; i < n && at + i * sz + sz <= b.Length; i++)
            {
                values[i] = ReadIntAt(at + i * sz, type);
            }
            return values;
        }

        double[] ReadDoubles(ushort type, int n, int valOff)
        {
            var at = DataOffset(type, n, valOff);
            var values = new double[n];
            // Each value is read as an 8-byte double whatever the field type says; reading stops
            // at the buffer end.
            for (var i = 0; i < n && at + i * 8 + 8 <= b.Length; i++)
            {
                values[i] = F64(at + i * 8);
            }
            return values;
        }

        ushort[] ReadShorts(ushort type, int n, int valOff)
        {
            var at = DataOffset(type, n, valOff);
            var values = new ushort[n];
            // Each value is read as 16 bits whatever the field type says; entries past the buffer
            // end stay zero.
            for (var i = 0; i < n && at + i * 2 + 2 <= b.Length; i++)
            {
                values[i] = U16(at + i * 2);
            }
            return values;
        }

        var ifd = ifdOffset;
        double[]? pixelScale = null, tiepoint = null, transformTag = null;
        ushort[]? geoKeys = null;
        // Each IFD entry is 12 bytes: tag, type, count, then a 4-byte value or offset. The loop
        // also stops when an entry would run past the buffer.
        var entries = U16(ifd);
        for (int k = ifd + 2, i = 0; i < entries && k + 12 <= b.Length; i++, k += 12)
        {
            var tag = U16(k);
            var type = U16(k + 2);
            var n = (int)U32(k + 4);
            var valOff = k + 8;
            switch (tag)
            {
                case 256: info.Width = (int)FirstInt(type, n, valOff); break;
                case 257: info.Height = (int)FirstInt(type, n, valOff); break;
                case 258: info.BitsPerSample = (int)FirstInt(type, n, valOff); break;
                case 259: info.Compression = (int)FirstInt(type, n, valOff); break;
                case 273: info.StripOffsets = ReadInts(type, n, valOff); break;
                case 277: info.SamplesPerPixel = (int)FirstInt(type, n, valOff); break;
                case 278: info.RowsPerStrip = (int)FirstInt(type, n, valOff); break;
                case 279: info.StripByteCounts = ReadInts(type, n, valOff); break;
                // PlanarConfiguration 2 stores each band in its own strips, and DecodePixels only
                // assembles interleaved pixels, so such files are rejected here.
                case 284:
                    if (FirstInt(type, n, valOff) == 2)
                    {
                        throw new CommandException("Planar-separated TIFFs are not supported; save with interleaved (chunky) pixels.");
                    }
                    break;
                case 317: info.Predictor = (int)FirstInt(type, n, valOff); break;
                case 322: info.TileWidth = (int)FirstInt(type, n, valOff); break;
                case 323: info.TileHeight = (int)FirstInt(type, n, valOff); break;
                case 324: info.TileOffsets = ReadInts(type, n, valOff); break;
                case 325: info.TileByteCounts = ReadInts(type, n, valOff); break;
                case 339: info.SampleFormat = (int)FirstInt(type, n, valOff); break;
                // These are the GeoTIFF tags ModelPixelScale, ModelTiepoint, ModelTransformation
                // and GeoKeyDirectory. They are kept in locals and turned into an affine and a CRS
                // only after the loop ends.
                case 33550: pixelScale = ReadDoubles(type, n, valOff); break;
                case 33922: tiepoint = ReadDoubles(type, n, valOff); break;
                case 34264: transformTag = ReadDoubles(type, n, valOff); break;
                case 34735: geoKeys = ReadShorts(type, n, valOff); break;
                case 42113:
                {
                    var at = DataOffset(type, n, valOff);
                    // The text is the NoData value, and it may carry trailing NULs or spaces,
                    // which are trimmed before invariant-culture parsing. The range check keeps
                    // GetString inside the buffer.
                    if (at >= 0 && at + n <= b.Length && double.TryParse(Encoding.ASCII.GetString(b, at, n).Trim('\0', ' '), NumberStyles.Float, CultureInfo.InvariantCulture, out var nd) && double.IsFinite(nd))
                    {
                        info.NoData = nd;
                    }
                    break;
                }
            }
        }

        // The long multiply keeps the 16-megapixel check itself from overflowing, and the cap
        // bounds the output buffers that DecodePixels and ReadDem allocate.
        if (info.Width < 2 || info.Height < 2)
        {
            throw new CommandException("Invalid TIFF image dimensions.");
        }
        if ((long)info.Width * info.Height > 16_000_000L)
        {
            throw new CommandException("GeoTIFF is larger than 16 megapixels; crop or resample it first.");
        }
        // A missing or zero RowsPerStrip means the whole image is stored as a single strip.
        if (info.RowsPerStrip <= 0)
        {
            info.RowsPerStrip = info.Height;
        }

        // ModelTransformation takes precedence over scale and tiepoint. For example, a=10, b=0,
        // c=500000, d=0, e=-10, f=4200000 gives centre offsets c=500005 and f=4199995.
        if (transformTag is { Length: >= 16 })
        {
            // ModelTransformation: M = [a b 0 c; d e 0 f; 0 0 1 0; 0 0 0 1] (row major, 4x4).
            var a = transformTag[0];
            var bb = transformTag[1];
            var c = transformTag[3];
            var d = transformTag[4];
            var e = transformTag[5];
            var f = transformTag[7];
            // Shift raster-corner-anchored affine to pixel centers (column -0.5, row -0.5).
            info.Transform = [a, d, bb, e, c + 0.5 * a + 0.5 * bb, f + 0.5 * d + 0.5 * e];
        }
        else if (pixelScale is { Length: >= 2 } && tiepoint is { Length: >= 6 } && pixelScale[0] > 0 && pixelScale[1] > 0)
        {
            var sx = pixelScale[0];
            // The y scale is negated because raster rows run downward while ModelPixelScale stores
            // a positive y size.
            var sy = -pixelScale[1];
            // Tiepoint: raster (i,j,k) maps to world (x,y,z). ModelTiepoint is anchored on raster corners,
            // so shift by half a pixel into the pixel-center convention used by ElevationGrid and the worldfile
            // affines (native-row, not image-top, orientation).
            var x0 = tiepoint[3] - tiepoint[0] * sx;
            // This moves the tiepoint back to raster (0,0). For example, scale (2,2) and tiepoint
            // (10,4,0, 1000,5000,0) give x0 = 1000 - 20 = 980 and y0 = 5000 + 8 = 5008, so the
            // transform is [2,0,0,-2,981,5007].
            var y0 = tiepoint[4] - tiepoint[1] * sy;
            info.Transform = [sx, 0, 0, sy, x0 + 0.5 * sx, y0 + 0.5 * sy];
        }

        // Eight shorts are the 4-value directory header plus at least one key entry.
        if (geoKeys is { Length: >= 8 })
        {
            info.Crs = ReadGeoKeysCrs(geoKeys);
        }

        return info;
    }

    private static string? ReadGeoKeysCrs(ushort[] keys)
    {
        // keys[3] = number of keys; each key: id, location, count, value.
        var count = keys[3];
        int? projected = null, geographic = null;
        // Entries beyond the array are ignored, even when the header claims more keys.
        for (var i = 0; i < count && 4 + (i + 1) * 4 <= keys.Length; i++)
        {
            var keyId = keys[4 + i * 4];
            var location = keys[4 + i * 4 + 1];
            var value = keys[4 + i * 4 + 3];
            // Only keys whose value is stored inline (location 0) are used. The values 0 and 32767
            // (user-defined in GeoTIFF) carry no EPSG code and are skipped.
            if (location != 0 || value == 0 || value == 32767)
            {
                continue;
            }
            if (keyId == 3072)
            {
                projected = value;
            }
            else if (keyId == 2048)
            {
                geographic = value;
            }
        }
        // A projected code wins over a geographic one when both are present. The method returns
        // null when neither key was found.
        var epsg = projected ?? geographic;
        return epsg is > 0 ? $"EPSG:{epsg}" : null;
    }

    // ---------------------------------------------------------------------
    // Pixel decoding (strips/tiles + Deflate + LZW + horizontal predictor)
    // ---------------------------------------------------------------------

    private static byte[] DecodePixels(byte[] file, TiffInfo info)
    {
        // Despite its name, this is bytes per pixel: samples times bytes per sample.
        var rowBytes = info.SamplesPerPixel * (info.BitsPerSample / 8);
        // This is the final interleaved raster, top row first, with samples left in the file's
        // byte order.
        var output = new byte[info.Width * info.Height * rowBytes];
        if (info.TileOffsets.Length > 0 && info.TileWidth > 0 && info.TileHeight > 0)
        {
            // The tile grid counts round up. For example, width 300 with 256-wide tiles gives 2
            // columns, and the second tile contributes only min(256, 300-256) = 44 pixels per row.
            var cols = (info.Width + info.TileWidth - 1) / info.TileWidth;
            var rows = (info.Height + info.TileHeight - 1) / info.TileHeight;
            var tileRowBytes = info.TileWidth * rowBytes;
            for (var ty = 0; ty < rows; ty++)
            {
                for (var tx = 0; tx < cols; tx++)
                {
                    var index = ty * cols + tx;
                    // When tile offsets run out, the rest of that tile row is skipped and its
                    // pixels stay zero.
                    if (index >= info.TileOffsets.Length)
                    {
                        break;
                    }
                    // Each tile is decoded at full tile size, including padding past the image
                    // edge, because the predictor and the row stride work on the whole tile.
                    var buf = Decompress(file, (int)info.TileOffsets[index], (int)info.TileByteCounts[index],
                        info.Compression, tileRowBytes * info.TileHeight);
                    UndoPredictor(buf, info.TileWidth, info.TileHeight, info);
                    var w = Math.Min(info.TileWidth, info.Width - tx * info.TileWidth);
                    var h = Math.Min(info.TileHeight, info.Height - ty * info.TileHeight);
                    for (var r = 0; r < h; r++)
                    {
                        // Only the in-image part of each tile row is copied into place in the
                        // output; padding columns and padding rows are dropped.
                        Buffer.BlockCopy(buf, r * tileRowBytes,
                            output, ((ty * info.TileHeight + r) * info.Width + tx * info.TileWidth) * rowBytes,
                            w * rowBytes);
                    }
                }
            }
        }
        else if (info.StripOffsets.Length > 0)
        {
            var stripRowBytes = info.Width * rowBytes;
            // Strips are consumed in order until the image height is covered. For example, height
            // 100 with RowsPerStrip 16 takes 7 strips, the last holding 4 rows.
            for (int strip = 0, row = 0; strip < info.StripOffsets.Length && row < info.Height; strip++)
            {
                var rowsInStrip = Math.Min(info.RowsPerStrip, info.Height - row);
                var buf = Decompress(file, (int)info.StripOffsets[strip], (int)info.StripByteCounts[strip],
                    info.Compression, rowsInStrip * stripRowBytes);
                UndoPredictor(buf, info.Width, rowsInStrip, info);
                // A strip that decompresses short copies only what it has, and the rest of its
                // rows stay zero.
                var count = Math.Min(buf.Length, rowsInStrip * stripRowBytes);
                Buffer.BlockCopy(buf, 0, output, row * stripRowBytes, count);
                row += rowsInStrip;
            }
        }
        else
        {
            throw new CommandException("The TIFF contains neither strips nor tiles.");
        }
        return output;
    }

    /// <summary>
    /// Checks the byte range against the file before choosing a decoder. expectedBytes lets each
    /// decoder stop once the strip or tile is full.
    /// </summary>
    private static byte[] Decompress(byte[] file, int offset, int count, int compression, int expectedBytes)
    {
        if (offset < 0 || count < 0 || offset + count > file.Length)
        {
            throw new CommandException("Corrupt TIFF strip/tile offset.");
        }
        return compression switch
        {
            1 => file.AsSpan(offset, count).ToArray(),
            // 8 (Adobe deflate) = zlib; 32946 (old style) also zlib.
            8 or 32946 => InflateZlib(file, offset, count, expectedBytes),
            5 => DecompressLzw(file, offset, count, expectedBytes),
            _ => throw new CommandException(
                $"Unsupported TIFF compression ({compression}). Supported: uncompressed, Deflate, LZW.")
        };
    }

    /// <summary>
    /// TIFF Deflate data is a zlib stream, with a 2-byte header and an Adler-32 trailer, which is
    /// why ZLibStream is used. A stream that ends early yields a shorter array.
    /// </summary>
    private static byte[] InflateZlib(byte[] file, int offset, int count, int expected)
    {
        using var input = new MemoryStream(file, offset, count, writable: false);
        using var zlib = new ZLibStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream(expected);
        var buffer = new byte[81920];
        int read;
        // Each read asks for at most the bytes still needed, so the output never exceeds expected
        // and data past a full block is not read.
        while (output.Length < expected
            && (read = zlib.Read(buffer, 0, (int)Math.Min(buffer.Length, expected - output.Length))) > 0)
        {
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>Classic MSB-first variable-length LZW as used by TIFF (clear code 256, EOI 257).</summary>
    private static byte[] DecompressLzw(byte[] file, int offset, int count, int expected)
    {
        var output = new List<byte>(expected);
        var table = new List<byte[]>(4096);
        // Restores the 256 single-byte entries plus the two reserved codes, so the next new entry
        // gets code 258.
        void Reset()
        {
            table.Clear();
            for (var i = 0; i < 256; i++)
            {
                table.Add([(byte)i]);
            }
            table.Add([]); // 256 clear
            table.Add([]); // 257 eoi
        }
        Reset();

        // bitPos counts bits from the start of the block, and codes are packed most significant
        // bit first.
        var bitPos = 0;
        var codeBits = 9;
        byte[]? old = null;
        while (true)
        {
            var byteIndex = bitPos >> 3;
            if (byteIndex >= count)
            {
                break;
            }
            var bitOffset = bitPos & 7;
            // Safe read of 24 bits across up to 3 bytes.
            uint bits = file[offset + byteIndex];
            // Up to three bytes are packed into the low 24 bits, with zeros past the end of the
            // block. Codes are at most 12 bits wide and the bit offset is at most 7, so the 19
            // bits needed always fit.
            if (byteIndex + 1 < count) bits = (bits << 8) | file[offset + byteIndex + 1];
            else bits <<= 8;
            if (byteIndex + 2 < count) bits = (bits << 8) | file[offset + byteIndex + 2];
            else bits <<= 8;
            bitPos += codeBits;
            // For example, bitPos 9 with 9-bit codes gives byteIndex 1, bitOffset 1 and a shift of
            // 24 - 1 - 9 = 14, followed by a 9-bit mask.
            var code = (int)((bits >> (24 - bitOffset - codeBits)) & ((1u << codeBits) - 1));

            if (code == 257)
            {
                break;
            }
            if (code == 256)
            {
                Reset();
                codeBits = 9;
                old = null;
                continue;
            }

            byte[] entry;
            // A known code maps straight to its string. A code equal to table.Count names the
            // entry about to be added, which is the previous string plus that string's first byte.
            // Any other code ends decoding with the output produced so far.
            if (code < table.Count)
            {
                entry = table[code];
            }
            else if (code == table.Count && old != null)
            {
                entry = new byte[old.Length + 1];
                Buffer.BlockCopy(old, 0, entry, 0, old.Length);
                entry[^1] = old[0];
            }
            else
            {
                break;
            }
            output.AddRange(entry);
            // Decoding stops as soon as the strip or tile is full, so trailing codes are never
            // read.
            if (output.Count >= expected)
            {
                break;
            }
            // The first code after a clear adds no entry. Each later code adds the previous string
            // plus the first byte of the current one. Once the table holds 4096 entries nothing
            // more is added, and the width stays at 12 bits.
            if (old != null && table.Count < 4096)
            {
                var add = new byte[old.Length + 1];
                Buffer.BlockCopy(old, 0, add, 0, old.Length);
                add[^1] = entry[0];
                table.Add(add);
                // TIFF "early change": fields grow one code EARLIER than classic
                // GIF — the decoder widens as soon as the next table index would
                // need the bit, i.e. growth check is table.Count == 2^codeBits - 1.
                if (table.Count is 511 or 1023 or 2047)
                {
                    codeBits++;
                }
            }
            old = entry;
        }
        return output.ToArray();
    }

    /// <summary>
    /// Reverses TIFF prediction in place on one decoded strip or tile; width and height are that
    /// block's size, not the image's. Predictor 1 and any unlisted value leave the buffer
    /// unchanged.
    /// </summary>
    private static void UndoPredictor(byte[] buf, int width, int height, TiffInfo info)
    {
        if (info.Predictor == 1)
        {
            return;
        }
        var samples = info.SamplesPerPixel;
        var bytesPerSample = info.BitsPerSample / 8;
        var rowBytes = width * samples * bytesPerSample;

        if (info.Predictor == 2)
        {
            for (var r = 0; r < height; r++)
            {
                var row = r * rowBytes;
                if (bytesPerSample == 1)
                {
                    // Each byte adds the byte of the same channel one pixel to its left, wrapping
                    // at 256. For example, RGB bytes 10,20,30,1,2,3 become 10,20,30,11,22,33.
                    for (var i = samples; i < rowBytes && row + i < buf.Length; i++)
                    {
                        buf[row + i] = (byte)(buf[row + i] + buf[row + i - samples]);
                    }
                }
                else if (bytesPerSample == 2)
                {
                    var stride = samples * 2;
                    // 16-bit samples are summed in the file's byte order and wrap modulo 65536;
                    // every sample from the second pixel onward adds the sample one pixel earlier.
                    for (var i = stride; i + 1 < rowBytes && row + i + 1 < buf.Length; i += 2)
                    {
                        var prev = info.LittleEndian
                            ? BinaryPrimitives.ReadUInt16LittleEndian(buf.AsSpan(row + i - stride, 2))
                            : BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(row + i - stride, 2));
                        var cur = info.LittleEndian
                            ? BinaryPrimitives.ReadUInt16LittleEndian(buf.AsSpan(row + i, 2))
                            : BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(row + i, 2));
                        var v = (ushort)(prev + cur);
                        if (info.LittleEndian)
                        {
                            BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(row + i, 2), v);
                        }
                        else
                        {
                            BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(row + i, 2), v);
                        }
                    }
                }
                else if (bytesPerSample == 4)
                {
                    var stride = samples * 4;
                    // Each 4-byte sample is summed as an unsigned integer wrapping modulo 2^32.
                    // Both the neighbour and the current sample are read and written in the file's
                    // byte order.
                    for (var i = stride; i + 3 < rowBytes && row + i + 3 < buf.Length; i += 4)
                    {
                        var prev = info.LittleEndian
                            ? BinaryPrimitives.ReadUInt32LittleEndian(buf.AsSpan(row + i - stride, 4))
                            : BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(row + i - stride, 4));
                        var cur = info.LittleEndian
                            ? BinaryPrimitives.ReadUInt32LittleEndian(buf.AsSpan(row + i, 4))
                            : BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(row + i, 4));
                        var v = unchecked(prev + cur);
                        if (info.LittleEndian)
                        {
                            BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(row + i, 4), v);
                        }
                        else
                        {
                            BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(row + i, 4), v);
                        }
                    }
                }
            }
        }
        else if (info.Predictor == 3)
        {
            // Per-row floating point predictor.
            var tmp = new byte[rowBytes];
            var widthSamples = width * samples;
            for (var r = 0; r < height; r++)
            {
                var row = r * rowBytes;
                if (row + rowBytes > buf.Length)
                {
                    break;
                }
                // Each row is copied to tmp because the deinterleave writes into buf at positions
                // that the byte planes still have to be read from.
                Buffer.BlockCopy(buf, row, tmp, 0, rowBytes);
                // Undo byte differencing.
                for (var i = 1; i < rowBytes; i++)
                {
                    // This predictor differences bytes across the whole row, so the running sum
                    // covers all rowBytes and not just one sample.
                    tmp[i] = (byte)(tmp[i] + tmp[i - 1]);
                }
                // Deinterleave byte planes back into samples.
                for (var s = 0; s < widthSamples; s++)
                {
                    for (var p = 0; p < bytesPerSample; p++)
                    {
                        // After the sum the row holds byte planes, most significant first: plane p
                        // of sample s is at p*widthSamples + s. For example, with width 2, one
                        // 4-byte sample and little-endian order, plane 0 (the high byte) of sample
                        // 1 is tmp[1] and goes to byte 3 of that sample.
                        var srcIndex = info.LittleEndian ? (bytesPerSample - 1 - p) : p;
                        buf[row + s * bytesPerSample + srcIndex] = tmp[p * widthSamples + s];
                    }
                }
            }
        }
    }

    // ---------------------------------------------------------------------
    // Minimal PNG writer (8-bit RGB or RGBA, filter 0, store)
    // ---------------------------------------------------------------------

    private static byte[] EncodePng(int width, int height, int channels, byte[] rgb)
    {
        // Builds a PNG in memory: the signature, one IHDR, a single IDAT in which every row is
        // prefixed by filter byte 0, and IEND.
        using var ms = new MemoryStream();
        // Each chunk is written as a big-endian length, then the type, the data, and a CRC
        // computed over type and data but not over the length.
        void WriteChunk(string type, byte[] data)
        {
            Span<byte> len = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(len, (uint)data.Length);
            ms.Write(len);
            var typeBytes = Encoding.ASCII.GetBytes(type);
            ms.Write(typeBytes);
            ms.Write(data);
            Span<byte> crc = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32(typeBytes, data));
            ms.Write(crc);
        }
        ms.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var ihdr = new byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(ihdr.AsSpan(0, 4), (uint)width);
        BinaryPrimitives.WriteUInt32BigEndian(ihdr.AsSpan(4, 4), (uint)height);
        ihdr[8] = 8; // bit depth
        ihdr[9] = (byte)(channels == 4 ? 6 : 2); // RGBA / RGB
        // Compression, filter and interlace methods are all 0: zlib compression, the basic
        // adaptive filter set, and no interlacing.
        ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0;
        WriteChunk("IHDR", ihdr);

        using var raw = new MemoryStream();
        // The zlib stream must be disposed before raw is read, so that its final block and
        // checksum are flushed. leaveOpen keeps raw usable after that.
        using (var zlib = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
        {
            var rowLen = width * channels;
            for (var y = 0; y < height; y++)
            {
                zlib.WriteByte(0); // filter: None
                // Rows are taken straight from DecodePixels, whose 8-bit interleaved layout
                // already matches PNG RGB and RGBA.
                zlib.Write(rgb, y * rowLen, rowLen);
            }
        }
        WriteChunk("IDAT", raw.ToArray());
        WriteChunk("IEND", []);
        return ms.ToArray();
    }

    private static uint Crc32(byte[] a, byte[] b)
    {
        // This is the CRC-32 that PNG requires: it starts at all ones, runs over both arrays as
        // one stream, and is inverted at the end.
        var crc = 0xFFFFFFFFu;
        foreach (var v in a) crc = CrcStep(crc, v);
        foreach (var v in b) crc = CrcStep(crc, v);
        return crc ^ 0xFFFFFFFFu;
    }

    private static uint CrcStep(uint crc, byte v)
    {
        crc ^= v;
        for (var i = 0; i < 8; i++)
        {
            // This is the bitwise form over the reflected polynomial 0xEDB88320, one bit per
            // round, with no lookup table.
            crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return (crc);
    }
}
