/*
 * Decodes one RGB triple per point from a single arithmetic-coded layer, keeping four separate
 * model sets and last colours indexed by a context that the caller passes in. First seeds the
 * given context with the raw colour and marks the other three unused. ReadSizes and then
 * ReadLayers must run before Next, so that the decoder is set over its layer's bytes.
 */
using System;
using System.Buffers.Binary;

namespace Zensaren.PointClouds.Laz;

// Four RGB context sets, each with its own models, switched with the context passed in by the caller.

/// <summary>Decoder for version-3 RGB coding, LAZ point 1.4.</summary>
internal sealed class Rgb14V3
{
    private readonly RgbModels[] _models = [new(), new(), new(), new()];
    private readonly bool[] _unused = new bool[4];
    private readonly (ushort, ushort, ushort)[] _last = new (ushort, ushort, ushort)[4];
    private readonly ArithmeticDecoder _dec = new();

    private int _lastContext;
    private uint _size;
    private bool _has;

    public void First(ReadOnlySpan<byte> raw, int context)
    {
        Array.Fill(_unused, true);

        _last[context] = (
            BinaryPrimitives.ReadUInt16LittleEndian(raw),
            BinaryPrimitives.ReadUInt16LittleEndian(raw[2..]),
            BinaryPrimitives.ReadUInt16LittleEndian(raw[4..]));
        _unused[context] = false;
        _lastContext = context;
    }

    public void ReadSizes(byte[] b, ref int at)
    {
        _size = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));
        at += 4;
    }

    public void ReadLayers(byte[] b, ref int at)
    {
        _has = _size > 0;
        if (_has)
        {
            _dec.Reset(b, at, (int)_size);
            _dec.ReadInitBytes();
        }
        at += (int)_size;
    }

    public void Next(Span<byte> o, int context)
    {
        // Read before any switch, so that a context never used before can take the colour of the
        // context just left.
        var last = _last[_lastContext];

        if (_lastContext != context)
        {
            _lastContext = context;
            if (_unused[context])
            {
                _last[context] = last;
                _unused[context] = false;
            }
            last = _last[context];
        }

        // With an empty layer nothing is decoded, so each point repeats its context's last colour.
        if (_has)
            _last[_lastContext] = last = _models[_lastContext].Decode(_dec, last);

        BinaryPrimitives.WriteUInt16LittleEndian(o, last.Item1);
        BinaryPrimitives.WriteUInt16LittleEndian(o[2..], last.Item2);
        BinaryPrimitives.WriteUInt16LittleEndian(o[4..], last.Item3);
    }
}
