namespace Zensaren.PointClouds.Laz;

/// <summary>
/// An adaptive model of an alphabet of 2 to 2048 symbols: counts the symbols decoded and, at
/// growing intervals, turns the counts into the cumulative distribution the decoder splits by.
/// </summary>
internal sealed class ArithmeticModel
{
    /// <summary>The bits of the interval length the distribution leaves out.</summary>
    internal const int LengthShift = 15;
    private const uint MaxCount = 1u << LengthShift;

    internal readonly uint Symbols;
    internal readonly uint[] Distribution;
    private readonly uint[] _counts;
    private uint _total, _cycle, _untilUpdate;

    public ArithmeticModel(uint symbols)
    {
        Symbols = symbols;
        Distribution = new uint[symbols];
        _counts = new uint[symbols];
        Array.Fill(_counts, 1u);
        _cycle = symbols;
        Update();
        _untilUpdate = _cycle = (symbols + 6) >> 1;
    }

    internal void Count(uint sym)
    {
        _counts[sym]++;
        if (--_untilUpdate == 0) Update();
    }

    private void Update()
    {
        // The counts are halved once their total passes the maximum.
        if ((_total += _cycle) > MaxCount)
        {
            _total = 0;
            for (int i = 0; i < _counts.Length; i++)
                _total += _counts[i] = (_counts[i] + 1) >> 1;
        }
        uint sum = 0, scale = 0x80000000u / _total;
        for (int i = 0; i < _counts.Length; i++)
        {
            Distribution[i] = (scale * sum) >> (31 - LengthShift);
            sum += _counts[i];
        }
        _cycle = (5 * _cycle) >> 2;
        _cycle = Math.Min(_cycle, (Symbols + 6) << 3);
        _untilUpdate = _cycle;
    }
}

/// <summary>An adaptive model of one bit: the chance of a 0, updated at growing intervals.</summary>
internal sealed class ArithmeticBitModel
{
    internal const int LengthShift = 13;
    private const uint MaxCount = 1u << LengthShift;

    internal uint Bit0Prob = 1u << (LengthShift - 1);
    private uint _bit0Count = 1, _bitCount = 2, _cycle = 4, _untilUpdate = 4;

    internal void Count(uint bit)
    {
        if (bit == 0) _bit0Count++;
        if (--_untilUpdate != 0) return;
        if ((_bitCount += _cycle) > MaxCount)
        {
            _bitCount = (_bitCount + 1) >> 1;
            _bit0Count = (_bit0Count + 1) >> 1;
            if (_bit0Count == _bitCount) ++_bitCount;
        }
        Bit0Prob = (_bit0Count * (0x80000000u / _bitCount)) >> (31 - LengthShift);
        _cycle = Math.Min((5 * _cycle) >> 2, 64u);
        _untilUpdate = _cycle;
    }
}
