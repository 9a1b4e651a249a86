namespace Zensaren.PointClouds.Laz;

/// <summary>
/// Decodes an integer as a prediction plus a corrector. The corrector's bit length k is coded
/// first, in the model of the caller's context; then the corrector within its interval, its high
/// bits (at most <c>bitsHigh</c>) in a model for that k and any lower bits raw. The result wraps
/// within the integer's range.
/// </summary>
internal sealed class IntegerDecompressor
{
    private readonly int _bitsHigh;
    private readonly uint _range;       // 0 for the full 32 bits
    private readonly int _min;
    private readonly ArithmeticModel[] _k;
    private readonly ArithmeticBitModel _bit = new();
    private readonly ArithmeticModel[] _corrector;

    /// <summary>The bit length of the last corrector, which callers use as a context.</summary>
    public uint K { get; private set; }

    public IntegerDecompressor(uint bits = 16, uint contexts = 1, uint bitsHigh = 8, uint range = 0)
    {
        _bitsHigh = (int)bitsHigh;
        int corrBits;
        if (range != 0)
        {
            corrBits = 0;
            for (uint r = range; r != 0; r >>= 1) corrBits++;
            if (range == 1u << (corrBits - 1)) corrBits--;
            _range = range;
            _min = -(int)(range / 2);
        }
        else if (bits is > 0 and < 32)
        {
            corrBits = (int)bits;
            _range = 1u << (int)bits;
            _min = -(int)(_range / 2);
        }
        else
        {
            corrBits = 32;
            _range = 0;
            _min = int.MinValue;
        }
        _k = [.. Enumerable.Range(0, (int)contexts).Select(_ => new ArithmeticModel((uint)corrBits + 1))];
        _corrector = new ArithmeticModel[corrBits + 1];
        for (int i = 1; i <= corrBits; i++)
            _corrector[i] = new ArithmeticModel(1u << Math.Min(i, _bitsHigh));
    }

    public int Decompress(ArithmeticDecoder dec, int pred, uint context)
    {
        int real = unchecked(pred + Corrector(dec, _k[context]));
        if (real < 0) real = unchecked(real + (int)_range);
        else if ((uint)real >= _range) real = unchecked(real - (int)_range);
        return real;
    }

    private int Corrector(ArithmeticDecoder dec, ArithmeticModel kModel)
    {
        K = dec.DecodeSymbol(kModel);
        // k = 0 codes a corrector of 0 or 1 as a single bit.
        if (K == 0) return (int)dec.DecodeBit(_bit);
        if (K >= 32) return _min;
        int k = (int)K;
        int c = (int)dec.DecodeSymbol(_corrector[k]);
        if (k > _bitsHigh)
        {
            int low = k - _bitsHigh;
            c = c << low | (int)dec.ReadBits(low);
        }
        // [0, 2^(k-1)) holds the negative correctors -(2^k - 1) .. -2^(k-1); the rest, the
        // positive ones 2^(k-1) + 1 .. 2^k.
        return c >= 1 << (k - 1) ? c + 1 : unchecked(c - ((1 << k) - 1));
    }
}
