using System.Buffers.Binary;
using System.Text;

namespace Zensaren.Mesh.Fragments;

/// <summary>
/// A FlatBuffers writer — the subset the IFC schema needs: tables, vectors, strings,
/// and the shared deduplicated ones (IFC data is repetitive: the same units, the same
/// property names, the same types).
/// </summary>
public sealed class FlatBuilder
{
	private byte[] _buf;
	private int _space;
	private int _minAlign = 1;
	private int[] _vtable = [];
	private int _vtableInUse;
	private int _objectStart;
	private readonly Dictionary<string, int> _strings = new(StringComparer.Ordinal);
	private readonly List<int> _vtables = [];
	private bool _nested;

	public FlatBuilder(int initial = 1 << 16)
	{
		// The size is never below 16, so Grow's doubling can always make room.
		_buf = new byte[Math.Max(initial, 16)];
		_space = _buf.Length;
	}

	public int Offset() => _buf.Length - _space;
	public void Pad(int n) { for (int i = 0; i < n; i++) _buf[--_space] = 0; }

	public void Prep(int size, int additional)
	{
		if (size > _minAlign) _minAlign = size;
		// Bytes of zero padding so that what is already written plus `additional` lands on a
		// multiple of `size`, which must be a power of two. For example, with 10 written,
		// additional 4 and size 8: (-14) & 7 = 2, and 10 + 2 + 4 = 16.
		int pad = ((~(_buf.Length - _space + additional)) + 1) & (size - 1);
		while (_space < pad + size + additional) Grow();
		Pad(pad);
	}

	private void Grow()
	{
		byte[] old = _buf;
		byte[] buf = new byte[old.Length * 2];
		// Old data goes to the tail of the new array because the buffer fills back to front, so
		// every offset measured from the end stays valid after growing.
		Buffer.BlockCopy(old, 0, buf, buf.Length - old.Length, old.Length);
		_space += buf.Length - old.Length;
		_buf = buf;
	}

	public void PutByte(byte v) => _buf[--_space] = v;
	public void PutSbyte(sbyte v) => _buf[--_space] = (byte)v;
	public void PutUshort(ushort v) { _space -= 2; BinaryPrimitives.WriteUInt16LittleEndian(_buf.AsSpan(_space), v); }
	public void PutInt(int v) { _space -= 4; BinaryPrimitives.WriteInt32LittleEndian(_buf.AsSpan(_space), v); }
	public void PutUint(uint v) { _space -= 4; BinaryPrimitives.WriteUInt32LittleEndian(_buf.AsSpan(_space), v); }
	public void PutFloat(float v) { _space -= 4; BinaryPrimitives.WriteSingleLittleEndian(_buf.AsSpan(_space), v); }
	public void PutDouble(double v) { _space -= 8; BinaryPrimitives.WriteDoubleLittleEndian(_buf.AsSpan(_space), v); }

	public void PrependSbyte(sbyte v) { Prep(1, 0); PutSbyte(v); }
	public void PrependUshort(ushort v) { Prep(2, 0); PutUshort(v); }
	public void PrependInt(int v) { Prep(4, 0); PutInt(v); }
	public void PrependUint(uint v) { Prep(4, 0); PutUint(v); }

	public void PrependUOffset(int off)
	{
		Prep(4, 0);
		if (off > Offset()) throw new InvalidOperationException("FlatBuffers: an offset must point at something already written.");
		// The stored value is the forward distance from this field to the target. The +4 counts
		// the int about to be written: with Offset() 100 and off 40, it writes 64.
		PutInt(Offset() - off + 4);
	}

	// ------- vectors & strings

	public void StartVector(int elemSize, int count, int alignment)
	{
		// Reserving room for the length int keeps it aligned after the elements; the second Prep
		// then aligns the elements themselves.
		Prep(4, elemSize * count);
		Prep(alignment, elemSize * count);
		_nested = true;
	}

	public int EndVector(int count)
	{
		_nested = false;
		PutInt(count);
		return Offset();
	}

	public int CreateString(string s)
	{
		byte[] b = Encoding.UTF8.GetBytes(s);
		StartVector(1, b.Length + 1, 1);
		PutByte(0); // the terminal NUL, on the wire
		_space -= b.Length;
		Buffer.BlockCopy(b, 0, _buf, _space, b.Length);
		// The length stored excludes the terminating NUL.
		return EndVector(b.Length);
	}

	public int CreateStringVector(IReadOnlyList<string> values, bool shared = false)
	{
		int[] offs = new int[values.Count];
		for (int i = 0; i < values.Count; i++) offs[i] = shared ? CreateSharedString(values[i]) : CreateString(values[i]);
		return CreateOffsetVector(offs);
	}

	/// <summary>
	/// The cache holds offsets into this builder, so a repeated string (compared ordinally) points
	/// at the first copy.
	/// </summary>
	public int CreateSharedString(string s) => _strings.TryGetValue(s, out int cached) ? cached : _strings[s] = CreateString(s);

	public int CreateOffsetVector(IReadOnlyList<int> offs)
	{
		StartVector(4, offs.Count, 4);
		for (int i = offs.Count - 1; i >= 0; i--) PrependUOffset(offs[i]);
		return EndVector(offs.Count);
	}

	public int CreateUintVector(IReadOnlyList<uint> values)
	{
		StartVector(4, values.Count, 4);
		for (int i = values.Count - 1; i >= 0; i--) PutUint(values[i]);
		return EndVector(values.Count);
	}

	public int CreateIntVector(IReadOnlyList<int> values)
	{
		StartVector(4, values.Count, 4);
		for (int i = values.Count - 1; i >= 0; i--) PutInt(values[i]);
		return EndVector(values.Count);
	}

	public int CreateUshortVector(IReadOnlyList<ushort> values)
	{
		StartVector(2, values.Count, 2);
		for (int i = values.Count - 1; i >= 0; i--) PutUshort(values[i]);
		return EndVector(values.Count);
	}

	// ------- tables

	public void StartObject(int fields)
	{
		if (_vtable.Length < fields) _vtable = new int[fields];
		// Only the slots this object uses are cleared; a larger array from an earlier object is
		// reused.
		Array.Clear(_vtable, 0, fields);
		_vtableInUse = fields;
		_objectStart = Offset();
		_nested = true;
	}

	private void Slot(int slot) => _vtable[slot] = Offset();

	public void AddOffset(int slot, int off) { if (off == 0) return; PrependUOffset(off); Slot(slot); }
	public void AddUint(int slot, uint v, uint def = 0, bool force = false) { if (v == def && !force) return; PrependUint(v); Slot(slot); }
	public void AddSbyte(int slot, sbyte v, sbyte def = 0) { if (v == def) return; PrependSbyte(v); Slot(slot); }
	public void AddUshort(int slot, ushort v, ushort def = 0) { if (v == def) return; PrependUshort(v); Slot(slot); }
	/// <summary>
	/// This records the current Offset(), so the struct must be the last thing prepended. Here off
	/// only signals presence.
	/// </summary>
	public void AddStruct(int slot, int off) { if (off == 0) return; Slot(slot); } // an inline struct is stored in its place

	public int EndObject()
	{
		PrependInt(0); // the space for the v-table's own offset
		int objectOffset = Offset();

		// Each entry is the field's distance from the object's vtable-offset int. 0 marks an
		// absent field.
		for (int i = _vtableInUse - 1; i >= 0; i--) PrependUshort((ushort)(_vtable[i] != 0 ? objectOffset - _vtable[i] : 0));
		PrependUshort((ushort)(objectOffset - _objectStart));
		// The vtable length in bytes includes its two header ushorts, so 3 fields give 10.
		PrependUshort((ushort)((_vtableInUse + 2) * 2));

		// A v-table an earlier object already wrote is reused — repeated per element.
		Span<byte> table = _buf.AsSpan(_space, (_vtableInUse + 2) * 2);
		int match = -1;
		foreach (int existing in _vtables)
		{
			int at = _buf.Length - existing;
			// Comparing the length first skips the full byte compare for vtables of a different
			// size.
			if (BinaryPrimitives.ReadUInt16LittleEndian(_buf.AsSpan(at)) != table.Length) continue;
			if (_buf.AsSpan(at, table.Length).SequenceEqual(table)) { match = existing; break; }
		}
		if (match >= 0)
		{
			// Rewinding to the object discards only the vtable just written, since it sits
			// directly in front of the object.
			_space = _buf.Length - objectOffset; // drop the v-table we just wrote
		}
		else
		{
			_vtables.Add(match = Offset());
		}
		// Both values count from the buffer end, so this difference is the vtable's absolute
		// position minus the object's, negated. The reader subtracts it from Pos to land on the
		// vtable.
		BinaryPrimitives.WriteInt32LittleEndian(_buf.AsSpan(_buf.Length - objectOffset), match - objectOffset);
		_nested = false;
		return objectOffset;
	}

	public byte[] Finish(int root)
	{
		if (_nested) throw new InvalidOperationException("FlatBuffers: a table or vector is still open.");
		// Aligning with the root offset included keeps the whole buffer aligned to the largest
		// alignment any field used.
		Prep(_minAlign, 4);
		PrependUOffset(root);
		byte[] result = new byte[_buf.Length - _space];
		Buffer.BlockCopy(_buf, _space, result, 0, result.Length);
		return result;
	}
}

/// <summary>
/// A FlatBuffers reader over a finished buffer. Every offset is checked against the
/// buffer length — a corrupt file throws FormatException, it doesn't read whatever
/// lives past it.
/// </summary>
public readonly struct FlatTable
{
	public readonly byte[] Buf;
	public readonly int Pos;
	public FlatTable(byte[] buf, int pos) { Buf = buf; Pos = pos; }

	public static FlatTable Root(byte[] buf) => new(buf, Within(buf, BinaryPrimitives.ReadInt32LittleEndian(buf), 4));

	private static int Within(byte[] buf, long at, long size)
	{
		// The arithmetic is done in long so a huge offset or length can't wrap around and pass the
		// check.
		if (at < 0 || size < 0 || at + size > buf.Length) throw new FormatException("an offset or a length points outside the file.");
		return (int)at;
	}

	/// <summary>The relative position of a field within its table, or 0 when absent.</summary>
	private int Field(int slot)
	{
		int vtable = Within(Buf, (long)Pos - BinaryPrimitives.ReadInt32LittleEndian(Buf.AsSpan(Pos)), 4);
		ushort vtableSize = BinaryPrimitives.ReadUInt16LittleEndian(Buf.AsSpan(vtable));
		int at = 4 + slot * 2;
		// A slot past the end of the vtable reads as absent, so callers get the default.
		if (at >= vtableSize) return 0;
		return BinaryPrimitives.ReadUInt16LittleEndian(Buf.AsSpan(Within(Buf, vtable + at, 2)));
	}

	/// <summary>A reference field: follows the offset to the table it points at.</summary>
	private int Indirect(int at) => Within(Buf, (long)at + BinaryPrimitives.ReadInt32LittleEndian(Buf.AsSpan(at)), 4);

	// ------- scalars

	public bool Has(int slot) => Field(slot) != 0;
	public uint Uint(int slot, uint def = 0) { int p = Field(slot); return p == 0 ? def : BinaryPrimitives.ReadUInt32LittleEndian(Buf.AsSpan(Pos + p)); }
	public sbyte Sbyte(int slot, sbyte def = 0) { int p = Field(slot); return p == 0 ? def : (sbyte)Buf[Pos + p]; }
	public ushort Ushort(int slot, ushort def = 0) { int p = Field(slot); return p == 0 ? def : BinaryPrimitives.ReadUInt16LittleEndian(Buf.AsSpan(Pos + p)); }
	/// <summary>
	/// An absolute position is returned, so absence is signalled by -1 rather than 0.
	/// </summary>
	public int Struct(int slot) { int p = Field(slot); return p == 0 ? -1 : Pos + p; } // the struct, inline — or no struct at all

	// ------- references

	public FlatTable? Table(int slot) { int p = Field(slot); return p == 0 ? null : new FlatTable(Buf, Indirect(Pos + p)); }
	public string? String(int slot) { int p = Field(slot); return p == 0 ? null : ReadString(Indirect(Pos + p)); }

	private string ReadString(int at)
	{
		int len = BinaryPrimitives.ReadInt32LittleEndian(Buf.AsSpan(at));
		// The length excludes the trailing NUL, which is never read.
		return Encoding.UTF8.GetString(Buf, Within(Buf, at + 4L, len), len);
	}

	/// <summary>The element count and the absolute start of a vector; null when absent.</summary>
	public (int Start, int Count)? Vector(int slot, int elementSize)
	{
		int p = Field(slot);
		if (p == 0) return null;
		int vector = Indirect(Pos + p);
		int count = BinaryPrimitives.ReadInt32LittleEndian(Buf.AsSpan(vector));
		if (count < 0) throw new FormatException("a vector has a negative length.");
		// count * elementSize is computed in long so a corrupt count can't overflow before the
		// bounds check.
		return (Within(Buf, vector + 4L, (long)count * elementSize), count);
	}

	public uint[]? Uints(int slot)
	{
		if (Vector(slot, 4) is not var (start, count)) return null;
		uint[] r = new uint[count];
		for (int i = 0; i < count; i++) r[i] = BinaryPrimitives.ReadUInt32LittleEndian(Buf.AsSpan(start + i * 4));
		return r;
	}

	public int[]? Ints(int slot)
	{
		if (Vector(slot, 4) is not var (start, count)) return null;
		int[] r = new int[count];
		for (int i = 0; i < count; i++) r[i] = BinaryPrimitives.ReadInt32LittleEndian(Buf.AsSpan(start + i * 4));
		return r;
	}

	public ushort[]? Ushorts(int slot)
	{
		if (Vector(slot, 2) is not var (start, count)) return null;
		ushort[] r = new ushort[count];
		for (int i = 0; i < count; i++) r[i] = BinaryPrimitives.ReadUInt16LittleEndian(Buf.AsSpan(start + i * 2));
		return r;
	}

	public float[]? Floats(int slot, int perElement)
	{
		// Each vector element spans perElement floats, so the result holds count * perElement
		// values.
		if (Vector(slot, 4 * perElement) is not var (start, count)) return null;
		float[] r = new float[count * perElement];
		for (int i = 0; i < r.Length; i++) r[i] = BinaryPrimitives.ReadSingleLittleEndian(Buf.AsSpan(start + i * 4));
		return r;
	}

	public string?[]? Strings(int slot)
	{
		if (Vector(slot, 4) is not var (start, count)) return null;
		string?[] r = new string?[count];
		for (int i = 0; i < count; i++) r[i] = ReadString(Indirect(start + i * 4));
		return r;
	}

	public FlatTable[]? Tables(int slot)
	{
		if (Vector(slot, 4) is not var (start, count)) return null;
		FlatTable[] r = new FlatTable[count];
		for (int i = 0; i < count; i++) r[i] = new FlatTable(Buf, Indirect(start + i * 4));
		return r;
	}
}

/// <param name="Value">The original value, as its JSON form.</param>
/// <param name="Type">The IFC measure type, so a consumer doesn't re-guess from the value's shape.</param>
public sealed record FragValue(string Name, System.Text.Json.Nodes.JsonNode? Value, string? Type);

/// <param name="Items">
/// Applicable values, in file order — not grouped, because a set can legitimately
/// state a property twice.
/// </param>
public sealed record FragSet(string? Name, bool Quantities, string? Description, IReadOnlyList<FragSetItem> Items);

/// <param name="Category">
/// The applicable property or quantity, as <c>Property.Name</c> or, for a quantity,
/// <c>Quantity.Name</c> + <c>.Length</c> / <c>.Area</c> / <c>.Volume</c> / <c>.Count</c>
/// / <c>.Weight</c>.
/// </param>
/// <param name="Name">The IFC property the category points at.</param>
public sealed record FragSetItem(string Category, string Name, FragValue Value, string? Description = null);
