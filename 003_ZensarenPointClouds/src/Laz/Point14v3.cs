using System;
using System.Buffers.Binary;
using System.Linq;

namespace Zensaren.PointClouds.Laz;

// Point 1.4 codec v3: separate coding layers over four context sets.

/// <summary>Decoder for version-3 point coding, LAZ point 1.4.</summary>
internal sealed class Point14V3 {

    public const int Size = 30;

    // One context set. The last point's state lives in the context, because the decoder switches
    // context between points.
    private sealed class Context {
        public int X, Y, Z;
        public bool Unused = true;
        public ushort Intensity;
        public int Return;
        public int Returns;
        public byte Classification;
        public bool GpsChange;

        public readonly ushort[] LastIntensity = new ushort[8];
        public readonly StreamingMedian[] XMedian = new StreamingMedian[12];   // by (2 * return class + GPS changed)
        public readonly StreamingMedian[] YMedian = new StreamingMedian[12];
        public readonly int[] LastZ = new int[8];                              // by return level

        // Changed-values models, by first/last return and GPS-change context.
        public readonly ArithmeticModel[] Changed =
            [.. Enumerable.Range(0, 8).Select(_ => new ArithmeticModel(128))];
        public readonly ArithmeticModel ScannerChannel = new(3);
        public readonly ArithmeticModel[] NumberOfReturns = new ArithmeticModel[16];
        public readonly ArithmeticModel[] ReturnNumber = new ArithmeticModel[16];
        public readonly ArithmeticModel[] Classes = new ArithmeticModel[64];
        public readonly ArithmeticModel ReturnGpsSame = new(13);

        public readonly IntegerDecompressor Dx = new(32, 2, 8);
        public readonly IntegerDecompressor Dy = new(32, 22, 8);
        public readonly IntegerDecompressor Dz = new(32, 20, 8);
        public readonly IntegerDecompressor DIntensity = new(16, 4, 8);

        // Seeds this context from another context's last point.
        public void From(Context c)
            => From(c.X, c.Y, c.Z, c.Intensity, c.Return, c.Returns, c.Classification);

        // Init of a never-decoded context from a raw first point.
        public void From(int x, int y, int z, ushort intensity, int ret, int rets, byte cls)
        {
            Unused = false; X = x; Y = y; Z = z; Intensity = intensity;
            Return = ret; Returns = rets; Classification = cls;
            GpsChange = false;
            Array.Fill(LastIntensity, intensity);
            Array.Fill(LastZ, z);
        }
    }

    private readonly Context[] _ctx = [new(), new(), new(), new()];
    private int _current;

    // One decoder per layer.
    private readonly ArithmeticDecoder _xy = new(), _z = new(), _class = new(), _intensity = new();
    private readonly uint[] _sizes = new uint[9];
    private bool _hasZ, _hasClass, _hasIntensity;

    public int Current => _current;

    public void First(ReadOnlySpan<byte> raw)
    {
        // Every set is marked unused so that a set reached later copies the state of the set just
        // left instead of keeping values from an earlier chunk.
        foreach (var c in _ctx)
            c.Unused = true;

        // The scanner channel sits in bits 4 and 5 of byte 15 and picks the context set that owns
        // the first point; the other three are seeded only when a point first switches to them.
        _current = (raw[15] >> 4) & 3;
        _ctx[_current].From(
            BinaryPrimitives.ReadInt32LittleEndian(raw),
            BinaryPrimitives.ReadInt32LittleEndian(raw[4..]),
            BinaryPrimitives.ReadInt32LittleEndian(raw[8..]),
            BinaryPrimitives.ReadUInt16LittleEndian(raw[12..]),
            raw[14] & 15,
            raw[14] >> 4,
            raw[16]);
    }

    public void ReadSizes(byte[] b, ref int at)
    {
        for (int k = 0; k < 9; k++)
        {
            // Nine sizes are read even though only five layers are decoded, so that the read
            // position always moves past the whole size table.
            _sizes[k] = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));
            at += 4;
        }
    }

    // Coded layers in order: x and y share one layer, then z, classification, GPS time and intensity;
    // the remaining layers are skipped.
    public void ReadLayers(byte[] b, ref int at)
    {
        void layer(ArithmeticDecoder d, uint size, ref bool has, bool want, ref int pos)
        {
            has = false;
            // An empty or unwanted layer leaves its decoder untouched and marks the layer absent,
            // so Next keeps the previous value for that field.
            if (want && size > 0) { d.Reset(b, pos, (int)size); d.ReadInitBytes(); has = true; }
            // The position moves past every layer, decoded or not, because the layers lie back to
            // back.
            pos += (int)size;
        }

        bool hasXy = true;
        layer(_xy, _sizes[0], ref hasXy, true, ref at);  // x, y
        layer(_z, _sizes[1], ref _hasZ, true, ref at);
        layer(_class, _sizes[2], ref _hasClass, true, ref at);
        at += (int)_sizes[3];                   // gps time
        layer(_intensity, _sizes[4], ref _hasIntensity, true, ref at);

        for (int k = 5; k < 9; k++)
            at += (int)_sizes[k];
    }

    public void Next(Span<byte> o)
    {
        var c = _ctx[_current];

        // Context index in 0..7, with 1 for a first return, 2 for a last return and 4 when the GPS
        // time changed, all taken from the previous point of this set.
        int ctx = (c.Return == 1 ? 1 : 0) + (c.Return >= c.Returns ? 2 : 0) + (c.GpsChange ? 4 : 0);
        uint changed = _xy.DecodeSymbol(c.Changed[ctx]);

        if ((changed & 64) != 0)
        {
            // Scanner channel: which of the four context sets this point belongs to, coded by
            // its difference from the set just used.
            int sc = (int)_xy.DecodeSymbol(c.ScannerChannel), ch = (_current + sc + 1) % 4;
            if (_ctx[ch].Unused)
                _ctx[ch].From(c);
            _current = ch;
            // All later fields decode with the new set's models and state.
            c = _ctx[_current];
        }

        bool gpsChange = (changed & 16) != 0;

        int returns = (changed & 4) != 0
            ? (int)_xy.DecodeSymbol(c.NumberOfReturns[c.Returns] ??= new ArithmeticModel(16))
            : c.Returns;
        c.Returns = returns;

        // Return number by its delta from the last return: same, next or previous.
        int ret = (changed & 3) switch
        {
            0 => c.Return,
            1 => (c.Return + 1) % 16,
            2 => (c.Return + 15) % 16,
            _ => gpsChange
                ? (int)_xy.DecodeSymbol(c.ReturnNumber[c.Return] ??= new ArithmeticModel(16))
                : (int)((c.Return + _xy.DecodeSymbol(c.ReturnGpsSame) + 2) % 16),
        };
        c.Return = ret;

        // Return class and z level from the tables; context flags the first and the last return.
        byte mapped = ReturnTables.Map6[returns, ret];
        int level = ReturnTables.Level8[returns, ret];
        int context = (ret == 1 ? 2 : 0) + (ret >= returns ? 1 : 0);

        // The medians for x and y are selected by return class and whether the GPS time changed.
        int bucket = (mapped << 1) | (gpsChange ? 1 : 0);

        // x first; y and z take their contexts from the k of the axes already decoded.
        int dx = c.Dx.Decompress(_xy, c.XMedian[bucket].Get(), (uint)(returns == 1 ? 1 : 0));
        c.X += dx;
        c.XMedian[bucket].Add(dx);

        uint kx = c.Dx.K;
        // The y context is the count of x bits rounded down to even and capped at 20, plus 1 for a
        // single return; with k = 7 and one return it is 6 + 1 = 7.
        uint crossover = (returns == 1 ? 1u : 0u) + (kx < 20 ? kx & ~1u : 20u);
        int dy = c.Dy.Decompress(_xy, c.YMedian[bucket].Get(), crossover);
        c.Y += dy;
        c.YMedian[bucket].Add(dy);

        if (_hasZ)
        {
            uint kxy = (c.Dx.K + c.Dy.K) / 2;
            uint zCrossover = (returns == 1 ? 1u : 0u) + (kxy < 18 ? kxy & ~1u : 18u);
            // z is predicted from the last z at the same return level, not from the previous
            // point.
            c.Z = c.Dz.Decompress(_z, c.LastZ[level], zCrossover);
            c.LastZ[level] = c.Z;
        }

        // Classification by the previous class and whether this is the only return.
        if (_hasClass)
        {
            // The previous class's low five bits are doubled, and bit 0 is set only for a point
            // that is both first and last return, so idx is at most 63.
            int idx = ((c.Classification & 0x1F) << 1) | (context == 3 ? 1 : 0);
            c.Classification = (byte)_class.DecodeSymbol(c.Classes[idx] ??= new ArithmeticModel(256));
        }

        if (_hasIntensity)
        {
            int bucket2 = (context << 1) | (gpsChange ? 1 : 0);
            c.Intensity = (ushort)c.DIntensity.Decompress(
                _intensity, c.LastIntensity[bucket2], (uint)context);
            c.LastIntensity[bucket2] = c.Intensity;
        }

        // This is kept for the next point's changed-values context, so it has to be stored after
        // all fields are decoded.
        c.GpsChange = gpsChange;

        BinaryPrimitives.WriteInt32LittleEndian(o, c.X);
        BinaryPrimitives.WriteInt32LittleEndian(o[4..], c.Y);
        BinaryPrimitives.WriteInt32LittleEndian(o[8..], c.Z);
        BinaryPrimitives.WriteUInt16LittleEndian(o[12..], c.Intensity);
        o[14] = (byte)((c.Return & 15) | (c.Returns << 4));
        // Only the scanner channel goes into byte 15; its other bits are written as zero.
        o[15] = (byte)(_current << 4);
        o[16] = c.Classification;
    }
}
