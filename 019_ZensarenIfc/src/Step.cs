using System.Globalization;
using System.Text;
using Zensaren.Platform;

namespace Zensaren.Ifc;

/// <summary>
/// An IFC (ISO 10303-21) file authored as plain text. Strings are written with ASCII escapes:
/// quote and backslash doubled, any other character outside printable ASCII as
/// <c>\X2\...\X0\</c> or <c>\X4\...\X0\</c>.
/// </summary>
/// <remarks>
/// Instances are buffered as UTF-8 text in chunks as they are added, so the whole file is
/// never held as one string. Each instance is identified by the id <see cref="Add"/> returns.
/// </remarks>
public sealed class Step
{
	/// <summary>
	/// The 64 digits of the GUIDs written by Guid; reordering them changes every id already
	/// produced.
	/// </summary>
	const string Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
	const int ChunkSize = 1 << 20;

	public const string Null = "$";
	public const string Derived = "*";
	public const string True = ".T.";
	public const string False = ".F.";

	/// <summary>The filled chunks of instance text, each with the number of bytes used.</summary>
	readonly List<(byte[] Bytes, int Length)> _chunks = [];

	/// <summary>
	/// Starts empty so that the first Append always cuts a chunk.
	/// </summary>
	byte[] _chunk = [];
	/// <summary>
	/// Ids start at #1 and only count up, so no id is given twice and ids follow the order of Add
	/// calls.
	/// </summary>
	int _used, _next = 1;

	/// <summary>Total instance text so far, in bytes.</summary>
	public long DataLength => _chunks.Sum(c => (long)c.Length) + _used;

	public string? Author { get; set; }
	public string? Organization { get; set; }
	public string Application { get; set; } = "Zensaren";

	// ---------------- instances --------------------------------------------------------------

	/// <summary>One entity: the id to refer to it by, writing the instance itself.</summary>
	public string Add(string entity, params string[] attributes)
	{
		var id = $"#{_next++}";
		Append($"{id}={entity}({string.Join(',', attributes)});\n");
		return id;
	}

	/// <summary>
	/// A complex entity instance: several partial entities, each with its own attributes, in one instance.
	/// </summary>
	public string AddComplex(params (string Type, string[] Attributes)[] parts)
	{
		var id = $"#{_next++}";
		Append($"{id}=({string.Concat(parts.Select(p => p.Type + "(" + string.Join(',', p.Attributes) + ")"))});\n");
		return id;
	}



	/// <summary>Append one instance line, cutting a fresh chunk when it would not fit in the current - whose unused tail it leaves.</summary>
	void Append(string line)
	{
		// Measured in UTF-8 bytes, not chars, because the chunks are byte arrays.
		var size = Encoding.UTF8.GetByteCount(line);
		// With 1,048,000 bytes used, a 1,000-byte line does not fit, so the last 576 bytes of the
		// chunk stay unused and are never written.
		if (_used + size > _chunk.Length)
		{
			// An empty chunk (the first call) is not kept.
			if (_used > 0) _chunks.Add((_chunk, _used));
			// A line longer than ChunkSize gets a chunk of its own size, so a line is never split.
			_chunk = new byte[Math.Max(ChunkSize, size)];
			_used = 0;
		}

		_used += Encoding.UTF8.GetBytes(line, _chunk.AsSpan(_used));
	}



	/// <summary>The buffered instance text, chunk by chunk - for writing the file and counting it.</summary>
	IEnumerable<ReadOnlyMemory<byte>> Data()
	{
		// Only the used bytes of each chunk; the current chunk comes last, keeping the order of
		// Add calls.
		foreach (var (b, c) in _chunks) yield return b.AsMemory(0, c);
		if (_used > 0) yield return _chunk.AsMemory(0, _used);
	}

	// ---------------- part programs' building blocks ------------------------------------------

	/// <summary>An IFC4 string: ASCII printables everywhere but quote and backslash, the rest escaped.</summary>
	public static string EscapeString(string? s)
	{
		if (s is null) return "$";
		var sb = new StringBuilder("'");
		foreach (var r in s.EnumerateRunes())
		{
			// Quote and backslash are tested before the printable range, which contains both. For
			// example, a'b gives 'a''b', and é (U+00E9) gives \X2\00E9\X0\.
			if (r.Value == '\'')
				sb.Append("''");
			else if (r.Value == '\\')
				sb.Append("\\\\"); // a lone \ is not valid STEP and strict readers reject the file
			else if (r.Value is >= 32 and < 127)
				sb.Append((char)r.Value);
			else if (r.IsBmp)
				sb.Append("\\X2\\").Append(r.Value.ToString("X4", CultureInfo.InvariantCulture)).Append("\\X0\\");
			else
				sb.Append("\\X4\\").Append(r.Value.ToString("X8", CultureInfo.InvariantCulture)).Append("\\X0\\");
		}
		return sb.Append('\'').ToString();
	}

	/// <summary>A real, formatted de-localized with a guaranteed decimal point. NaN and infinities are written as 0.</summary>
	public static string FormatReal(double v)
	{
		if (!double.IsFinite(v)) v = 0;
		// For example, 1.5 gives "1.5", 2 gives "2" and 1e-10 rounds to "0". The format never uses
		// an exponent.
		var s = Math.Round(v, 9).ToString("0.#########", CultureInfo.InvariantCulture);
		// The trailing point keeps a whole number a real, e.g. "2.", rather than an integer.
		return s.Contains('.') ? s : s + ".";
	}

	public static string FormatInt(int v) => v.ToString(CultureInfo.InvariantCulture);

	/// <summary>An enumeration value, wrapped in full stops.</summary>
	public static string FormatEnum(string v) => "." + v + ".";

	/// <summary>A reference to a defined instance.</summary>
	public static string Ref(string id) => id;

	public static string FormatList<T>(IEnumerable<T> items) => "(" + string.Join(',', items) + ")";

	public static string FormatList(params string[] items) => FormatList((IEnumerable<string>)items);

	// Short forms the part programs write.
	public const string Dollar = Null;
	public static string S(string? s) => EscapeString(s);
	public static string R(double v) => FormatReal(v);
	public static string I(int v) => FormatInt(v);
	public static string E(string v) => FormatEnum(v);
	public static string L<T>(IEnumerable<T> items) => FormatList(items);
	public static string L(params string[] items) => FormatList(items);
	public static string L(params int[] items) => FormatList(items);

	/// <summary>A typed value, e.g. <c>IFCLABEL('...')</c>.</summary>
	public static string Typed(string type, string value) => type + "(" + value + ")";

	/// <summary>An IFC GUID: deterministic from (model identity, element identity) so reruns are identical.</summary>
	public static string Guid(string seed, string key)
	{
		// The newline keeps seed "ab" with key "c" apart from seed "a" with key "bc".
		var digest = Md5.HashData(Encoding.UTF8.GetBytes(seed + "\n" + key));
		// 128 bits as 22 base-64 digits, most significant first; the top four bits are zero.
		var n = new System.Numerics.BigInteger(digest, isUnsigned: true, isBigEndian: true);
		// 22 digits of 6 bits make 132 bits, so the first digit is always one of 0 to 3.
		var chars = new char[22];
		for (var i = 21; i >= 0; i--)
		{
			chars[i] = Chars[(int)(n % 64)];
			n /= 64;
		}
		return new string(chars);
	}

	// ---------------- writing ----------------------------------------------------------------

	/// <summary>Write the file to disk atomically.</summary>
	public void Write(string path, string name, string description, string schema = "IFC4")
		=> AtomicFile.Write(path, (Stream f) => Write(f, name, description, schema));

	/// <summary>Write the file - instances as they come, the header and footer framing them - to a stream.</summary>
	public void Write(Stream output, string name, string description, string schema = "IFC4")
	{
		// header and footer are the framing; instances stream between them
		output.Write(Header(name, description, schema));
		foreach (var part in Data()) output.Write(part.Span);
		output.Write(Footer);
	}

	/// <summary>The whole file as bytes.</summary>
	public byte[] ToArray(string name, string description, string schema = "IFC4")
	{
		var header = Header(name, description, schema);
		// This is a long, so an oversized total is caught below rather than wrapping.
		var total = header.Length + DataLength + Footer.Length;
		if (total > Array.MaxLength)
			throw new InvalidOperationException($"The IFC file would be {total / 1e9:0.0} GB: more than one file can be made of in memory.");

		var file = new byte[total];
		header.CopyTo(file, 0);
		var j = header.Length;
		foreach (var part in Data())
		{
			part.Span.CopyTo(file.AsSpan(j));
			j += part.Length;
		}

		Footer.CopyTo(file.AsSpan(j));
		return file;
	}

	/// <summary>
	/// Closes the DATA section opened by the header.
	/// </summary>
	static readonly byte[] Footer = "ENDSEC;\nEND-ISO-10303-21;\n"u8.ToArray();

	byte[] Header(string name, string description, string schema)
	{
		// The time stamp is UTC, so it has no zone suffix.
		var time = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
		// A null author or organization is written as the empty string ''. The application fills
		// both the preprocessor and the originating-system fields.
		var file = Encoding.UTF8.GetBytes("ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION((" + EscapeString(description) + "),'2;1');\n" +
			$"FILE_NAME({EscapeString(name)},'{time}',({EscapeString(Author ?? "")}),({EscapeString(Organization ?? "")}),{EscapeString(Application)},{EscapeString(Application)},'');\n" +
			"FILE_SCHEMA(('" + schema + "'));\nENDSEC;\nDATA;\n");
		return file;
	}
}
