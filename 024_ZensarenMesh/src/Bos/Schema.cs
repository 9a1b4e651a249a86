/*
 * Reads and writes structures in the Thrift compact protocol, and defines two enums of numeric
 * codes. Reader walks a byte array from a given start and decodes each field header and value into
 * a Fields dictionary keyed by field id. Nested structures come back as nested Fields, and lists,
 * sets and maps come back as lists. Afterwards Position tells the caller where the structure
 * ended. Writer appends headers and values to a memory stream and encodes each field id as a delta
 * from the previous id at the same nesting level. Its Begin/End and BeginElement/End calls must
 * therefore pair up, and Finish closes the top level before ToArray.
 */
namespace Zensaren.Mesh.Bos;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>The Thrift binary compact protocol.</summary>
public static class Thrift
{
    /// <summary>
    /// These are the type codes of the compact protocol. For a field, True and False carry the
    /// boolean in the type itself, and list elements use the same codes.
    /// </summary>
    public const byte TStop = 0x00, TTrue = 0x01, TFalse = 0x02, TByte = 0x03, TI16 = 0x04,
        TI32 = 0x05, TI64 = 0x06, TDouble = 0x07, TBinary = 0x08, TList = 0x09, TSet = 0x0A,
        TMap = 0x0B, TStruct = 0x0C;

    /// <summary>A read structure, keyed by field id.</summary>
    public sealed class Fields : Dictionary<short, object?>
    {
        /// <summary>
        /// A missing id, or a value of another type, yields the default. Integer fields of every
        /// width are stored as long, so this is the getter for all of them.
        /// </summary>
        public long Long(short id, long or = 0) => this.TryGetValue(id, out object? value) && value is long v ? v : or;
        /// <summary>
        /// Narrows with an unchecked cast, so a long beyond int range wraps instead of failing.
        /// </summary>
        public int Int(short id, int or = 0) => (int)this.Long(id, or);
        public bool Bool(short id, bool or = false) => this.TryGetValue(id, out object? value) && value is bool v ? v : or;
        /// <summary>
        /// Decodes the stored bytes as UTF-8, and returns null rather than an empty string when the
        /// field is absent.
        /// </summary>
        public string? Text(short id) => this.TryGetValue(id, out object? value) && value is byte[] bytes ? Encoding.UTF8.GetString(bytes) : null;
        public Fields? Sub(short id) => this.TryGetValue(id, out object? value) ? value as Fields : null;
        /// <summary>
        /// Returns a new empty list when the field is absent, so callers can iterate without a null
        /// check. Maps also come back here, as flat key, value, key, value lists.
        /// </summary>
        public List<object?> Items(short id) => this.TryGetValue(id, out object? value) && value is List<object?> list ? list : [];
    }

    /// <summary>Reads one Thrift structure; <see cref="Position"/> says where it ended.</summary>
    public sealed class Reader
    {
        /// <summary>
        /// Holds the whole buffer; reading starts at the constructor's position and may stop before
        /// the end.
        /// </summary>
        byte[] data;
        public int Position { get; private set; }

        public Reader(byte[] data, int position) { this.data = data; this.Position = position; }

        /// <summary>
        /// Every single-byte read goes through here, so running off the buffer raises
        /// InvalidDataException instead of an index error.
        /// </summary>
        byte Next()
        {
            if (this.Position >= this.data.Length)
                throw new InvalidDataException("The Thrift structure ends early.");
            return this.data[this.Position++];
        }

        /// <summary>
        /// Decodes little-endian base-128: each byte adds its low 7 bits, and a clear top bit ends
        /// the number. For example, 0xAC 0x02 gives 0x2C + (2 &lt;&lt; 7) = 300.
        /// </summary>
        ulong Varint()
        {
            ulong v = 0;
            for (var shift = 0; shift < 64; shift += 7)
            {
                byte b = Next();
                v |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                    return v;
            }
            // At most ten bytes are read, which is enough for 64 bits; a longer run is treated as
            // corrupt.
            throw new InvalidDataException("A Thrift varint is too long.");
        }

        long Zigzag()
        {
            ulong n = this.Varint();
            // Undoes zigzag coding: 3 becomes 1 ^ -1 = -2, and 4 becomes 2.
            return (long)(n >> 1) ^ -((long)(n & 1));
        }

        /// <summary>
        /// Rejects a length or count larger than the bytes left, before the cast to int. A size
        /// read from the data therefore cannot allocate more slots than bytes remain, and cannot
        /// overflow the cast.
        /// </summary>
        int Count(ulong n, string what)
        {
            if (n > (ulong)(this.data.Length - this.Position))
                throw new InvalidDataException($"A Thrift {what} runs past the end.");
            return (int)n;
        }

        /// <summary>
        /// The depth counts nested structures and collections; past 32 the input is rejected, which
        /// keeps recursion bounded.
        /// </summary>
        public Fields ReadStruct(int depth = 0)
        {
            if (depth > 32)
                throw new InvalidDataException("The Thrift structure nests too deeply.");
            var result = new Fields();
            // Field ids are delta-coded against the previous id in this same structure, starting
            // from 0.
            short last = 0;
            for (;;)
            {
                byte head = this.Next();
                if (head == TStop)
                    return result;
                byte type = (byte)(head & 0x0F);
                // A nonzero high nibble is the id delta; for example, head 0x25 after id 3 is an
                // I32 field with id 5. Zero means the full id follows as a zigzag varint.
                int delta = head >> 4;
                short id = delta != 0 ? (short)(last + delta) : (short)this.Zigzag();
                last = id;
                // A repeated id overwrites the earlier value.
                result[id] = this.Value(type, depth);
            }
        }

        object? Value(byte type, int depth)
        {
            if (depth > 32)
                throw new InvalidDataException("The Thrift structure nests too deeply.");
            switch (type)
            {
                case TTrue: return true;
                case TFalse: return false;
                // Sign-extends the byte, so 0xFF reads as -1, and widens it to long like the other
                // integers.
                case TByte: return (long)(sbyte)this.Next();
                case TI16: case TI32: case TI64: return this.Zigzag();
                case TDouble:
                    if (this.Position + 8 > this.data.Length)
                        throw new InvalidDataException("The Thrift structure ends early.");
                    // Takes the eight bytes in the machine's byte order via BitConverter.
                    double d = System.BitConverter.ToDouble(this.data, this.Position);
                    this.Position += 8;
                    return d;
                case TBinary:
                    int length = this.Count(this.Varint(), "binary");
                    // Copies the bytes out so the result does not share the source buffer.
                    byte[] bytes = this.data.AsSpan(this.Position, length).ToArray();
                    this.Position += length;
                    return bytes;
                case TList: case TSet:
                {
                    // The high nibble is the element count and the low nibble the element type. A
                    // count nibble of 15 means the real count follows as a varint. Sets come back
                    // as lists too.
                    byte head = this.Next();
                    byte element = (byte)(head & 0x0F);
                    int count = (head >> 4) == 15 ? this.Count(this.Varint(), "list") : this.Count((ulong)(head >> 4), "list");
                    var list = new List<object?>(count);
                    for (int i = 0; i < count; i++)
                        list.Add(this.Element(element, depth + 1));
                    return list;
                }
                case TMap:
                {
                    int count = this.Count(this.Varint(), "map");
                    // An empty map is a single zero byte, with no key/value type byte after it.
                    if (count == 0)
                        return new List<object?>();
                    byte head = this.Next();
                    // Each pair needs at least two bytes, so a count that cannot fit in the
                    // remaining bytes is rejected before allocating.
                    if ((ulong)count * 2 > (ulong)(this.data.Length - this.Position))
                        throw new InvalidDataException("A Thrift map runs past the end.");
                    var pairs = new List<object?>(count * 2);
                    for (int i = 0; i < count; i++)
                    {
                        // The type byte holds the key type in its high nibble and the value type
                        // in the low one. Each pair is appended in turn to one flat list.
                        pairs.Add(this.Element((byte)(head >> 4), depth + 1));
                        pairs.Add(this.Element((byte)(head & 0x0F), depth + 1));
                    }
                    return pairs;
                }
                case TStruct: return this.ReadStruct(depth + 1);
                default:
                    throw new InvalidDataException($"An unknown Thrift type {type}.");
            }
        }

        object? Element(byte type, int depth)
        {
            // Inside a collection a boolean takes a whole byte, and it reads as true only when
            // that byte equals 1.
            if (type is TTrue or TFalse)
                return this.Next() == TTrue;
            return this.Value(type, depth);
        }
    }

    /// <summary>Writes one Thrift structure; delta field ids are taken from the nesting itself.</summary>
    public sealed class Writer
    {
        /// <summary>
        /// Accumulates the output; ToArray returns a copy of everything written so far.
        /// </summary>
        readonly MemoryStream stream = new();
        /// <summary>
        /// Saves the enclosing level's last field id while a nested structure or list element is
        /// being written.
        /// </summary>
        readonly Stack<short> lasts = new();
        short last;

        public byte[] ToArray() => this.stream.ToArray();

        void Varint(ulong v)
        {
            while (v >= 0x80)
            {
                this.stream.WriteByte((byte)(v | 0x80));
                v >>= 7;
            }
            this.stream.WriteByte((byte)v);
        }

        /// <summary>
        /// Maps -1 to 1, 1 to 2 and -2 to 3, so small values of either sign stay short.
        /// </summary>
        void Zigzag(long v) => this.Varint((ulong)((v << 1) ^ (v >> 63)));

        /// <summary>
        /// A delta of 1 to 15 from the previous id fits in the header byte; for example, last 3 and
        /// id 5 give one byte with high nibble 2. A decreasing id, or a jump over 15, writes the
        /// type byte followed by the id as a zigzag varint.
        /// </summary>
        void Head(short id, byte type)
        {
            int delta = id - this.last;
            if (delta > 0 && delta <= 15)
                this.stream.WriteByte((byte)((delta << 4) | type));
            else
            {
                this.stream.WriteByte(type);
                this.Zigzag(id);
            }
            this.last = id;
        }

        /// <summary>
        /// Always tagged as I32 even though it takes a long; the reader returns it as long either
        /// way.
        /// </summary>
        public Writer Int(short id, long v) { this.Head(id, TI32); this.Zigzag(v); return this; }
        public Writer Long(short id, long v) { this.Head(id, TI64); this.Zigzag(v); return this; }
        public Writer SByte(short id, sbyte v) { this.Head(id, TByte); this.stream.WriteByte((byte)v); return this; }
        /// <summary>
        /// The value travels in the type nibble, so no payload byte follows.
        /// </summary>
        public Writer Bool(short id, bool v) { this.Head(id, v ? TTrue : TFalse); return this; }
        public Writer Text(short id, string v)
        {
            this.Head(id, TBinary);
            var bytes = Encoding.UTF8.GetBytes(v);
            this.Varint((ulong)bytes.Length);
            this.stream.Write(bytes);
            return this;
        }

        /// <summary>
        /// Opens a nested structure whose field ids restart at 0. End must close it, which writes
        /// the stop byte and restores the outer last id.
        /// </summary>
        public Writer Begin(short id) { this.Head(id, TStruct); this.lasts.Push(this.last); this.last = 0; return this; }
        public Writer End() { this.stream.WriteByte(TStop); this.last = this.lasts.Pop(); return this; }

        /// <summary>
        /// Writes only the list header. The caller then writes exactly count elements of the
        /// declared type, using the List methods or BeginElement/End, none of which write field
        /// headers.
        /// </summary>
        public Writer BeginList(short id, byte element, int count)
        {
            this.Head(id, TList);
            // A count up to 14 shares the byte with the element type. A count of 15 or more sets
            // the nibble to 15 and appends the count as a varint.
            if (count < 15)
                this.stream.WriteByte((byte)((count << 4) | element));
            else
            {
                this.stream.WriteByte((byte)(0xF0 | element));
                this.Varint((ulong)count);
            }
            return this;
        }

        /// <summary>
        /// Starts a structure element inside a list: no header is written, field ids restart at 0,
        /// and End closes it.
        /// </summary>
        public Writer BeginElement() { this.lasts.Push(this.last); this.last = 0; return this; }
        public Writer ListInt(long v) { this.Zigzag(v); return this; }
        public Writer ListText(string v)
        {
            var bytes = Encoding.UTF8.GetBytes(v);
            this.Varint((ulong)bytes.Length);
            this.stream.Write(bytes);
            return this;
        }

        /// <summary>
        /// Closes the top-level structure. Unlike End it pops nothing, so it belongs after all
        /// Begin/End pairs are balanced.
        /// </summary>
        public Writer Finish() { this.stream.WriteByte(TStop); return this; }
    }
}

/// <summary>
/// Each member has an explicit number, so these integers stay fixed even if members are reordered.
/// </summary>
public enum BosRelation
{
    PartOf = 0, MemberOf = 1, ContainedIn = 2, HostedBy = 3, ChildOf = 4, HasLayer = 5,
    HasMaterial = 6, ConnectsTo = 7, HasConnector = 8, BoundedBy = 9, TraverseTo = 10,
    Voids = 11, Fills = 12, Covers = 13, Serves = 14,
}

/// <summary>
/// The explicit numbers are the codes; reordering the members leaves them unchanged.
/// </summary>
public enum BosParameterType
{
    Int = 0, Number = 1, Entity = 2, String = 3, Point = 4,
}
