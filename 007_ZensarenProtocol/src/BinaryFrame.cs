using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Zensaren.Protocol;

/// <summary>
/// The frame format of the engine's replies. <c>LPF1</c>, a four-byte little-endian
/// length, the message as JSON, then the numbers it carried, each as its own
/// little-endian bytes behind a four-byte alignment. The message says where each one
/// is: <c>{"$buf":0,"n":1142,"t":"f32"}</c>.
/// </summary>
public static class BinaryFrame
{
    /// <summary>The mark at the head of every frame.</summary>
    public static ReadOnlySpan<byte> Mark => "LPF1"u8;

    /// <summary>Writes a reference to a buffer: its offset, how many numbers it holds, and their type.</summary>
    private static void Ref(Utf8JsonWriter w, long offset, int count, string type)
    {
        w.WriteStartObject();
        w.WriteNumber("$buf", offset);
        w.WriteNumber("n", count);
        w.WriteString("t", type);
        w.WriteEndObject();
    }

    /// <summary>
    /// Collects the numbers of one frame in order. Each part's offset counts from the start of the
    /// buffer region, and each part is padded to a multiple of four bytes.
    /// </summary>
    private sealed class Buffers
    {
        private readonly List<(Array, int, int)> _parts = [];
        public long Length { get; private set; }

        public long Add(float[] a) => Add(a, 0, a.Length * sizeof(float));
        public long Add(int[] a) => Add(a, 0, a.Length * sizeof(int));
        /// <summary>
        /// A segment with no array adds nothing but still gets an offset. Its count is then zero.
        /// </summary>
        public long Add(ArraySegment<byte> a) => Add(a.Array ?? [], a.Offset, a.Count);
        private long Add(Array array, int start, int count)
        {
            long at = Length;
            _parts.Add((array, start, count));
            // The offset returned is the length before this part is added. Five bytes advance the
            // length by eight, so every later part starts on a four-byte boundary.
            Length += (count + 3) & ~3;
            return at;
        }

        public void CopyTo(Span<byte> o)
        {
            int q = 0;
            foreach ((Array a, int start, int count) in _parts)
            {
                // Float and int arrays always go in whole, because Add gave them a start of 0 and
                // their full byte length. Only a byte segment uses its own start and count.
                ReadOnlySpan<byte> bytes = a switch
                {
                    float[] f => MemoryMarshal.AsBytes(f.AsSpan()),
                    int[] i => MemoryMarshal.AsBytes(i.AsSpan()),
                    _ => ((byte[])a).AsSpan(start, count),
                };
                // The padding after each part is not written. It stays zero because Encode hands
                // over a freshly allocated frame.
                bytes.CopyTo(o[q..]);
                // This must step exactly as Add did, or the bytes would not sit at the offsets
                // already written into the JSON.
                q += (count + 3) & ~3;
            }
        }
    }

    private sealed class FloatsConverter : JsonConverter<float[]>
    {
        /// <summary>
        /// Frames are read through Decode and the helpers below, never by deserializing.
        /// </summary>
        public override float[] Read(ref Utf8JsonReader reader, Type typeToConvert,
            JsonSerializerOptions options) => throw new NotSupportedException();
        public override void Write(Utf8JsonWriter w, float[] value, JsonSerializerOptions options)
            => Ref(w, _current!.Add(value), value.Length, "f32");
    }

    private sealed class IntsConverter : JsonConverter<int[]>
    {
        public override int[] Read(ref Utf8JsonReader reader, Type typeToConvert,
            JsonSerializerOptions options) => throw new NotSupportedException();
        public override void Write(Utf8JsonWriter w, int[] value, JsonSerializerOptions options)
            => Ref(w, _current!.Add(value), value.Length, "i32");
    }

    /// <remarks>
    /// Inside a frame the bytes go to the buffer and the message holds a reference to
    /// them; outside one they are written as base64.
    /// </remarks>
    public sealed class FrameBytesConverter : JsonConverter<FrameBytes>
    {
        public override FrameBytes Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            throw new NotSupportedException();

        public override void Write(Utf8JsonWriter w, FrameBytes value, JsonSerializerOptions options)
        {
            // _current is set only while Encode runs on this thread. Any other serialization of
            // FrameBytes gets base64.
            if (_current is { } f)
                Ref(w, f.Add(value.Bytes), value.Bytes.Count, "u8");
            else
                w.WriteBase64StringValue(value.Bytes);
        }
    }

    // An untyped value is written through the contract of its runtime type, so the
    // converters above still reach the numbers it holds.
    private sealed class AnyConverter : JsonConverter<object>
    {
        public override object Read(ref Utf8JsonReader reader, Type typeToConvert,
            JsonSerializerOptions options) => throw new NotSupportedException();

        public override void Write(Utf8JsonWriter w, object value, JsonSerializerOptions options)
        {
            // A JsonNode is already JSON, so it is written as it stands.
            if (value is JsonNode n) { n.WriteTo(w, options); return; }
            // This uses the runtime type's contract, not object's, so float and int members inside
            // still reach the converters.
            JsonSerializer.Serialize(w, value, options.GetTypeInfo(value.GetType()));
        }
    }

    /// <summary>
    /// Per thread, so concurrent Encode calls each fill their own Buffers while sharing the same
    /// options.
    /// </summary>
    [ThreadStatic] private static Buffers? _current;

    private static readonly JsonSerializerOptions Options = CreateOptions(contractsOnly: false);
    private static readonly JsonSerializerOptions ContractsOnly = CreateOptions(contractsOnly: true);

    [UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Reflection only where the runtime allows it (JsonSerializer.IsReflectionEnabledByDefault, a feature switch): the desktop. A trimmed engine turns the switch off and uses the generated contracts alone.")]
    private static JsonSerializerOptions CreateOptions(bool contractsOnly)
    {
        // The Web defaults give camelCase names and case-insensitive reading.
        JsonSerializerOptions o = new(JsonSerializerDefaults.Web)
        {
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            // The generated contracts, combined with reflection where the runtime
            // allows reflection and the caller did not ask for the contracts alone.
            TypeInfoResolver = JsonSerializer.IsReflectionEnabledByDefault && !contractsOnly ? JsonTypeInfoResolver.Combine(ProtocolJson.Default, new DefaultJsonTypeInfoResolver()) : ProtocolJson.Default,
        };
        o.Converters.Add(new FloatsConverter());
        o.Converters.Add(new IntsConverter());
        o.Converters.Add(new AnyConverter());
        // Both option sets are shared by every caller, so they are locked against change.
        o.MakeReadOnly();
        return o;
    }

    /// <summary>A reply: the mark, a length, the message, the buffers.</summary>
    public static byte[] Encode(object message) => Encode(message, contractsOnly: false);
    public static byte[] Encode(object message, bool contractsOnly)
    {
        // The frame format is little-endian by construction: the numbers in the buffers
        // are copied as they are in memory, so a big-endian runtime would write a frame
        // that is misread.
        if (!BitConverter.IsLittleEndian)
            throw new PlatformNotSupportedException("The frame format is little-endian.");
        // This is set before serializing so the converters can find it. The finally clears it even
        // when serializing throws.
        Buffers f = _current = new Buffers();
        byte[] body;
        // This uses the runtime type, so members a derived message adds are written too.
        try { body = JsonSerializer.SerializeToUtf8Bytes(message, (contractsOnly ? ContractsOnly : Options).GetTypeInfo(message.GetType())); }
        finally { _current = null; }
        // The JSON is padded to four bytes so the buffers begin aligned. A body of 37 bytes takes
        // 40.
        int json = (body.Length + 3) & ~3;
        // The 8 is the four-byte mark plus the four-byte length.
        byte[] frame = new byte[8 + json + f.Length];
        Mark.CopyTo(frame);
        // The length written is the padded one. Decode therefore starts the buffers right after
        // the padding.
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(4), (uint)json);
        body.CopyTo(frame, 8);
        // The padding is spaces, which JSON allows as whitespace, so the header still parses.
        // HeaderText trims them.
        frame.AsSpan(8 + body.Length, json - body.Length).Fill(0x20);
        f.CopyTo(frame.AsSpan(8 + json));
        return frame;
    }

    /// <summary>
    /// A frame's header, and the buffers after it. The header is the message as the
    /// engine's JSON, so a message's named fields are where they always were.
    /// </summary>
    public static (JsonDocument header, ReadOnlyMemory<byte> buffers) Decode(byte[] frame)
    {
        if (frame.Length < 8 || !frame.AsSpan(0, 4).SequenceEqual(Mark))
            throw new InvalidDataException("Not a Zensaren frame.");
        // Reference offsets in the header count from 8 + length, not from the start of the frame.
        int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(4));
        return (JsonDocument.Parse(frame.AsMemory(8, length)), frame.AsMemory(8 + length));
    }

    /// <summary>
    /// ToArray copies, so the result does not keep the frame alive.
    /// </summary>
    public static float[] Floats(JsonElement reference, ReadOnlyMemory<byte> buffers) =>
        MemoryMarshal.Cast<byte, float>(Slice(reference, buffers, sizeof(float))).ToArray();
    public static int[] Ints(JsonElement reference, ReadOnlyMemory<byte> buffers) =>
        MemoryMarshal.Cast<byte, int>(Slice(reference, buffers, sizeof(int))).ToArray();

    /// <summary>
    /// A member that is bytes: a reference into the buffer, or the bytes as a base64 string.
    /// </summary>
    public static byte[] Bytes(JsonElement value, ReadOnlyMemory<byte> buffers) =>
        value.ValueKind == JsonValueKind.String ? value.GetBytesFromBase64()
                                                : Slice(value, buffers, 1).ToArray();

    private static ReadOnlySpan<byte> Slice(JsonElement r, ReadOnlyMemory<byte> buffers, int size)
    {
        ReadOnlySpan<byte> all = buffers.Span;
        // An offset or count that runs past the buffers makes Slice throw.
        return all.Slice(r.GetProperty("$buf").GetInt32(), r.GetProperty("n").GetInt32() * size);
    }

    /// <summary>The header's text.</summary>
    public static string HeaderText(byte[] frame) => Encoding.UTF8.GetString(
        frame, 8, (int)BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(4))).TrimEnd();
}

/// <summary>
/// Bytes in a message: in a frame they go to the buffer, elsewhere they are base64.
/// </summary>
[JsonConverter(typeof(BinaryFrame.FrameBytesConverter))]
public sealed class FrameBytes(ArraySegment<byte> bytes)
{
    public ArraySegment<byte> Bytes { get; } = bytes;
}
