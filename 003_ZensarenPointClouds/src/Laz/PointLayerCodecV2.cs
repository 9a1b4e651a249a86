/*
 * Decodes successive point records from an arithmetic-coded stream, with each item predicting the
 * current point from the previous one. Each item is seeded once through First with the raw bytes
 * of the first point. After that, each Next call decodes one point into the output span and
 * updates the item's state. Point10V2 rebuilds a 20-byte record: a change mask picks which
 * attribute bytes are decoded, and x, y and z use median- and level-based predictions. GpsTimeV2
 * follows four time sequences, and the RGB and byte items decode values as deltas from the
 * previous point.
 */
namespace Zensaren.PointClouds.Laz;

/// <summary>
/// Keeps five sorted values and returns the middle one as the prediction. Starting from all zeros,
/// adding 5, 7 and 9 gives 0,0,5,7,9, so Get returns 5.
/// </summary>
internal struct StreamingMedian {
	private int _v0, _v1, _v2, _v3, _v4;
	private bool _low;
	public readonly int Get() => _v2;
	public void Add(int v) {
		// While _low is false, each Add drops the largest value and inserts v. The mode flips once
		// v lands at or above the middle; the other branch mirrors this by dropping the smallest
		// value.
		if (!_low) {
			if (v < _v2) {
				_v4 = _v3; _v3 = _v2;
				if (v < _v0) { _v2 = _v1; _v1 = _v0; _v0 = v; }
				else if (v < _v1) { _v2 = _v1; _v1 = v; }
				else _v2 = v;
			} else {
				if (v < _v3) { _v4 = _v3; _v3 = v; }
				else _v4 = v;
				_low = true;
			}
		} else {
			if (_v2 < v) {
				_v0 = _v1; _v1 = _v2;
				if (_v4 < v) { _v2 = _v3; _v3 = _v4; _v4 = v; }
				else if (_v3 < v) { _v2 = _v3; _v3 = v; }
				else _v2 = v;
			} else {
				if (_v1 < v) { _v0 = _v1; _v1 = v; }
				else _v0 = v;
				_low = false;
			}
		}
	}
}

internal sealed class Point10V2 : IPointwiseItem {
	/// <summary>
	/// Holds the last record: x, y and z at offsets 0, 4 and 8, intensity at 12, the return byte at
	/// 14, then classification, scan angle, user data and the 16-bit source id at 18.
	/// </summary>
	private readonly byte[] _last = new byte[20];
	private readonly ushort[] _lastIntensity = new ushort[16];
	private readonly StreamingMedian[] _xMedian = new StreamingMedian[16];
	private readonly StreamingMedian[] _yMedian = new StreamingMedian[16];
	private readonly int[] _lastHeight = new int[8];
	private readonly ArithmeticModel _changed = new(64);
	private readonly ArithmeticModel[] _scanAngle = new ArithmeticModel[2], _bitByte = new ArithmeticModel[256], _classification = new ArithmeticModel[256], _userData = new ArithmeticModel[256];
	private readonly IntegerDecompressor _intensity = new(16, 4, 8), _sourceId = new(16, 1, 8), _dx = new(32, 2, 8), _dy = new(32, 22, 8), _z = new(32, 20, 8);
	public int Size => 20;
	/// <summary>
	/// Intensity bytes are zeroed in the kept copy; Next always rewrites them from _lastIntensity.
	/// </summary>
	public void First(ReadOnlySpan<byte> raw) { raw[..20].CopyTo(_last); _last[12] = 0; _last[13] = 0; }
	private static ArithmeticModel M(ArithmeticModel[] a, int i, uint n = 256) => a[i] ??= new ArithmeticModel(n);
	public void Next(ArithmeticDecoder dec, Span<byte> o) {
		var s = _last.AsSpan();
		// Mask bits, from 32 down to 1, flag a change in the return byte, intensity,
		// classification, scan angle, user data and source id. A zero mask still decodes
		// coordinates.
		int c = (int)dec.DecodeSymbol(_changed);
		int p, r, b, lv, typ, x, y;
		if (c != 0) {
			if ((c & 32) != 0) s[14] = (byte)dec.DecodeSymbol(M(_bitByte, s[14]));
			// The low 3 bits and the next 3 bits of byte 14 look up b, which indexes the 16-entry
			// intensity and median arrays, and lv, which indexes the 8 last heights.
			p = s[14] & 7; r = s[14] >> 3 & 7; b = ReturnTables.Map[r, p]; lv = ReturnTables.Level[r, p];
			if ((c & 16) != 0) { var i = (ushort)_intensity.Decompress(dec, _lastIntensity[b], (uint)(b < 3 ? b : 3)); System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(s[12..], i); _lastIntensity[b] = i; }
			else System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(s[12..], _lastIntensity[b]);
			if ((c & 8) != 0) s[15] = (byte)dec.DecodeSymbol(M(_classification, s[15]));
			// The scan angle is decoded as a signed delta added to the previous value, wrapping in
			// 8 bits. Bit 6 of byte 14 picks one of the two models.
			if ((c & 4) != 0) { var u = s[14] >> 6 & 1; s[16] = unchecked((byte)((sbyte)s[16] + (sbyte)dec.DecodeSymbol(M(_scanAngle, u)))); }
			if ((c & 2) != 0) s[17] = (byte)dec.DecodeSymbol(M(_userData, s[17]));
			if ((c & 1) != 0) System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(s[18..], (ushort)_sourceId.Decompress(dec, System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(s[18..]), 0));
		} else {
			p = s[14] & 7; r = s[14] >> 3 & 7; b = ReturnTables.Map[r, p]; lv = ReturnTables.Level[r, p];
		}
		// The x delta is predicted by the median of earlier x deltas for the same b and added to
		// the stored x.
		x = _dx.Decompress(dec, _xMedian[b].Get(), (uint)(r == 1 ? 1 : 0));
		System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(s, System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(s) + x); _xMedian[b].Add(x);
		uint k = _dx.K;
		// The context is built from _dx.K, cleared to even and capped at 20, plus one when r is 1.
		// For example, K=7 and r=1 give 6+1=7.
		uint ctx = (uint)(r == 1 ? 1 : 0) + (k < 20 ? k & unchecked((uint)~1) : 20u);
		y = _dy.Decompress(dec, _yMedian[b].Get(), ctx);
		System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(s[4..], System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(s[4..]) + y); _yMedian[b].Add(y);
		k = (_dx.K + _dy.K) / 2u;
		ctx = (uint)(r == 1 ? 1 : 0) + (k < 18 ? k & unchecked((uint)~1) : 18u);
		// Unlike x and y, z is decoded as an absolute value predicted from the last height at
		// level lv, and it is stored back there.
		typ = _z.Decompress(dec, _lastHeight[lv], ctx);
		System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(s[8..], typ); _lastHeight[lv] = typ;
		s.CopyTo(o);
	}
}

internal sealed class GpsTimeV2 : IPointwiseItem {
	/// <summary>
	/// Symbols run up to 516, which is MultiTotal. _zeroDiff covers 0 to 5.
	/// </summary>
	private readonly ArithmeticModel _multi = new(512 + 4), _zeroDiff = new(6);
	private readonly IntegerDecompressor _ic = new(32, 9, 8);
	private readonly long[] _times = new long[4];
	private readonly int[] _diffs = new int[4];
	private readonly int[] _extreme = new int[4];
	private int _last;
	private int _next;
	private const int Multi = 500, MultiMinus = -10, MultiUnchanged = Multi + 1 + 10, MultiCodeFull = MultiUnchanged + 1, MultiTotal = MultiCodeFull + 4;
	public int Size => 8;
	public void First(ReadOnlySpan<byte> raw) => _times[0] = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(raw);
	public void Next(ArithmeticDecoder dec, Span<byte> o) { Decode(dec); System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(o, _times[_last]); }
	private void Decode(ArithmeticDecoder dec) {
		// With no known difference, 0 leaves the time unchanged, 1 decodes a new difference, 2
		// reads a full time, and 3 to 5 switch to another slot, then decode again.
		if (_diffs[_last] == 0) {
			int m = (int)dec.DecodeSymbol(_zeroDiff);
			if (m == 1) { _diffs[_last] = _ic.Decompress(dec, 0, 0); _times[_last] += _diffs[_last]; _extreme[_last] = 0; }
			else if (m == 2) Full(dec);
			else if (m > 2) { _last = (_last + m - 2) & 3; Decode(dec); }
			return;
		}
		int st = (int)dec.DecodeSymbol(_multi);
		if (st == 1) { _times[_last] += _ic.Decompress(dec, _diffs[_last], 1); _extreme[_last] = 0; return; }
		// 0 marks an irregular difference; once it has been seen more than 3 times, it replaces
		// _diffs. 2 to 500 predict that multiple of the difference, and 501 to 510 map to -1 to
		// -10. For example, 503 gives -3 times the difference with context 5. 511 leaves the time
		// unchanged.
		if (st < MultiUnchanged) {
			int d;
			if (st == 0) { d = _ic.Decompress(dec, 0, 7); if (++_extreme[_last] > 3) { _diffs[_last] = d; _extreme[_last] = 0; } }
			else if (st < Multi) d = _ic.Decompress(dec, st * _diffs[_last], (uint)(st < 10 ? 2 : 3));
			else if (st == Multi) { d = _ic.Decompress(dec, st * _diffs[_last], 4); if (++_extreme[_last] > 3) { _diffs[_last] = d; _extreme[_last] = 0; } }
			else { st = Multi - st; if (st > MultiMinus) d = _ic.Decompress(dec, st * _diffs[_last], 5); else { d = _ic.Decompress(dec, MultiMinus * _diffs[_last], 6); if (++_extreme[_last] > 3) { _diffs[_last] = d; _extreme[_last] = 0; } } }
			_times[_last] += d; return;
		}
		if (st == MultiCodeFull) Full(dec);
		else if (st > MultiCodeFull) { _last = (_last + st - MultiCodeFull) & 3; Decode(dec); }
	}
	/// <summary>
	/// Moves to the next of the four slots. The high 32 bits are predicted from the current slot
	/// and the low bits come from a raw read. Resetting _diffs to 0 sends the next Decode through
	/// _zeroDiff.
	/// </summary>
	private void Full(ArithmeticDecoder dec) { _next = (_next + 1) & 3; _times[_next] = (long)_ic.Decompress(dec, (int)(_times[_last] >> 32), 8) << 32; _times[_next] |= dec.ReadInt(); _last = _next; _diffs[_last] = 0; _extreme[_last] = 0; }
}

internal sealed class RgbModels {
	public readonly ArithmeticModel Used = new(128), LowRedModel = new(256), HighRedModel = new(256), LowGreenModel = new(256), HighGreenModel = new(256), LowBlueModel = new(256), HighBlueModel = new(256);
	private static byte Clamp(int v) => (byte)Math.Clamp(v, 0, 255);
	public (ushort R, ushort G, ushort B) Decode(ArithmeticDecoder dec, (ushort R, ushort G, ushort B) last) {
		// Mask bits 1 to 32 select the low and high bytes of red, green and blue. Without 0x40,
		// green and blue copy red.
		uint u = dec.DecodeSymbol(Used);
		int r = (u & 1) != 0 ? (byte)((uint)dec.DecodeSymbol(LowRedModel) + (last.R & 0xFF)) : last.R & 0xFF;
		r |= (u & 2) != 0 ? (byte)((uint)dec.DecodeSymbol(HighRedModel) + (last.R >> 8)) << 8 : last.R & 0xFF00;
		int g, b;
		if ((u & 0x40) != 0) {
			// Green's prediction is the previous green plus red's change, clamped to 0 to 255. For
			// example, a red change from 100 to 110 with green 50 predicts 60. Blue then uses half
			// the summed red and green changes.
			int diff = (r & 0xFF) - (last.R & 0xFF);
			g = (u & 4) != 0 ? (byte)(dec.DecodeSymbol(LowGreenModel) + Clamp(diff + (last.G & 0xFF))) : last.G & 0xFF;
			if ((u & 16) != 0) { diff = (diff + (g & 0xFF) - (last.G & 0xFF)) / 2; b = (byte)(dec.DecodeSymbol(LowBlueModel) + Clamp(diff + (last.B & 0xFF))); }
			else b = last.B & 0xFF;
			diff = (r >> 8) - (last.R >> 8);
			if ((u & 8) != 0) g |= (byte)(dec.DecodeSymbol(HighGreenModel) + Clamp(diff + (last.G >> 8))) << 8; else g |= last.G & 0xFF00;
			if ((u & 32) != 0) { diff = (diff + (g >> 8) - (last.G >> 8)) / 2; b |= (byte)(dec.DecodeSymbol(HighBlueModel) + Clamp(diff + (last.B >> 8))) << 8; }
			else b |= last.B & 0xFF00;
		}
		else { g = r; b = r; }
		return ((ushort)r, (ushort)g, (ushort)b);
	}
}

internal sealed class Rgb12V2 : IPointwiseItem {
	private readonly RgbModels _m = new();
	private (ushort R, ushort G, ushort B) _last;
	public int Size => 6;
	public void First(ReadOnlySpan<byte> raw) => _last = (System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(raw), System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(raw[2..]), System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(raw[4..]));
	public void Next(ArithmeticDecoder dec, Span<byte> o) { _last = _m.Decode(dec, _last); System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(o, _last.R); System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(o[2..], _last.G); System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(o[4..], _last.B); }
}

internal sealed class BytesV2 : IPointwiseItem {
	private readonly byte[] _last;
	private readonly ArithmeticModel[] _m;
	private int _count;
	/// <summary>
	/// Each byte position has its own 256-symbol model. Next adds the decoded symbol to the
	/// previous byte, modulo 256.
	/// </summary>
	public BytesV2(int count) { _count = count; _last = new byte[_count]; _m = Enumerable.Range(0, _count).Select(_ => new ArithmeticModel(256)).ToArray(); }
	public int Size => _count;
	public void First(ReadOnlySpan<byte> raw) => raw[.._count].CopyTo(_last);
	public void Next(ArithmeticDecoder dec, Span<byte> o) { for (int i = 0; i < _count; i++) _last[i] = (byte)(_last[i] + dec.DecodeSymbol(_m[i])); _last.CopyTo(o); }
}
