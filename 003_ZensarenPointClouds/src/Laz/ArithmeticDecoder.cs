namespace Zensaren.PointClouds.Laz;

/// <summary>
/// The range decoder behind LASzip's entropy coding: a 32-bit interval, narrowed by each symbol
/// and widened a byte at a time once it falls below 2^24. Reads one coded stream, a slice of a
/// byte array.
/// </summary>
internal sealed class ArithmeticDecoder
{
    private const uint MinLength = 1u << 24;

    private byte[] _buf = [];
    private int _at, _end;
    private uint _value, _length;

    public ArithmeticDecoder() { }

    public ArithmeticDecoder(byte[] buf, int offset, int length) => Reset(buf, offset, length);

    /// <summary>Points the decoder at another stream; <see cref="ReadInitBytes"/> starts it.</summary>
    public void Reset(byte[] buf, int offset, int length)
    {
        _buf = buf;
        _at = offset;
        _end = Math.Min(buf.Length, offset + length);
    }

    /// <summary>Reads the four bytes a coded stream opens with.</summary>
    public void ReadInitBytes()
    {
        _length = uint.MaxValue;
        _value = Byte() << 24 | Byte() << 16 | Byte() << 8 | Byte();
    }

    /// <summary>Decodes one symbol of an adaptive model, and updates the model.</summary>
    public uint DecodeSymbol(ArithmeticModel m)
    {
        uint x = 0, y = _length, sym = 0, n = m.Symbols;
        _length >>= ArithmeticModel.LengthShift;
        // Bisection for the symbol whose cumulative share holds the value.
        uint k = n >> 1;
        do
        {
            uint z = _length * m.Distribution[k];
            if (z > _value) { n = k; y = z; }
            else { sym = k; x = z; }
        } while ((k = (sym + n) >> 1) != sym);

        _value -= x;
        _length = y - x;
        if (_length < MinLength) Renormalise();
        m.Count(sym);
        return sym;
    }

    /// <summary>Decodes one bit of an adaptive bit model, and updates the model.</summary>
    public uint DecodeBit(ArithmeticBitModel m)
    {
        uint x = m.Bit0Prob * (_length >> ArithmeticBitModel.LengthShift);
        uint bit = _value >= x ? 1u : 0u;
        if (bit == 0) _length = x;
        else { _value -= x; _length -= x; }
        if (_length < MinLength) Renormalise();
        m.Count(bit);
        return bit;
    }

    /// <summary>Reads 1 to 32 raw bits; more than 19 are read as a short and the rest.</summary>
    public uint ReadBits(int bits)
    {
        if (bits > 19)
        {
            uint low = ReadShort();
            return ReadBits(bits - 16) << 16 | low;
        }
        uint sym = _value / (_length >>= bits);
        _value -= _length * sym;
        if (_length < MinLength) Renormalise();
        return sym;
    }

    public uint ReadShort() => ReadBits(16);

    /// <summary>Reads a raw 32-bit integer, low half first.</summary>
    public uint ReadInt()
    {
        uint low = ReadShort();
        return ReadShort() << 16 | low;
    }

    private void Renormalise()
    {
        do _value = _value << 8 | Byte();
        while ((_length <<= 8) < MinLength);
    }

    // A stream is read as zeros past its end.
    private uint Byte() => _at < _end ? _buf[_at++] : 0u;
}
