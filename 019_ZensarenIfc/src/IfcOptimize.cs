/*
 * Reads an IFC file, opening an .ifczip first, and writes a copy in which triangulated, polygonal
 * and faceted shell bodies are welded, rounded or simplified, repeated bodies are drawn once as
 * mapped items, and resources nothing uses any more are left out. A Scan walks the DATA section
 * once into parallel arrays of ids, byte ranges, types and signed references. Pass builds from
 * these a reverse index of who cites each entity. Pass.Run must come before Pass.Write: Run
 * records every change as an edit, an added entity or a removed ordinal without touching the
 * bytes, and Write streams the source bytes with those changes applied. Annotation links from
 * styled items and layer assignments are stored negated, so they never count as uses.
 */
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

/// Draws clean geometry in a copy of the file, so a viewer loads less; the drawing of the faces does not change.
public static class IfcOptimize {
	/// <summary>
	/// Used by CleanSuffix when no suffix is given; Target puts the suffix between the stem and the
	/// .ifc or .ifczip ending.
	/// </summary>
	public const string DefaultSuffix = ".optimized";

	/// Where the copy goes: next to the original or in the folder given, same name with the ending before the file type.
	public static string Target(string source, string suffix, string folder, bool zip) {
		string name = Path.GetFileName(source);
		// Both endings are matched in any case and cut by length: "House.IFCZIP" loses its last 7
		// characters to give "House", "wall.ifc" loses 4, and any other name loses only its last
		// extension.
		string stem = name.EndsWith(".ifczip", StringComparison.OrdinalIgnoreCase) ? name[..^7]
			: name.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase) ? name[..^4]
			: Path.GetFileNameWithoutExtension(name);
		// A blank folder puts the copy beside the source; the path is made full first so a bare
		// file name still yields a directory, with "." only when none can be had.
		string dir = string.IsNullOrWhiteSpace(folder) ? Path.GetDirectoryName(Path.GetFullPath(source)) ?? "." : folder;
		// The zip flag alone picks the ending, whatever the source had: source "House.ifczip" with
		// suffix ".optimized" and no zip gives "House.optimized.ifc" in the source's folder.
		return Path.Combine(dir, stem + suffix + (zip ? ".ifczip" : ".ifc"));
	}

	/// Keeps the ending and folds out anything a file name cannot hold.
	public static string? CleanSuffix(string? suffix) {
		// A null suffix stands for DefaultSuffix, while an empty or blank one stays empty and so
		// ends as null below.
		string s = (suffix ?? DefaultSuffix).Trim();
		// Every character FileNames.IsRefused rejects is dropped, wherever it stands.
		s = new string(s.Where(c => !FileNames.IsRefused(c)).ToArray());
		// One trailing ".ifc" is cut so Target does not double the ending: ".opt.ifc" becomes
		// ".opt".
		if (s.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase)) s = s[..^4];
		// Null tells the caller nothing usable is left, as for ".ifc" alone or a text made only of
		// refused characters.
		return s.Length == 0 ? null : s;
	}

	/// A copy on disk, written whole into a file that appears only when it is finished.
	public static IfcOptimizeReport RunFile(string source, string target, IfcOptimizeOptions o,
		Action<string, int, int>? progress = null, CancellationToken ct = default) {
		// The check runs on full paths before anything is read, so a copy that would land on the
		// source file stops here with nothing written.
		if (SamePath(source, target))
			throw new InvalidOperationException("The copy would overwrite the original: choose another ending or folder.");
		// The whole file is read into memory and, if zipped, opened to its .ifc bytes.
		byte[] b = ReadSource(source);
		// The report is set only inside the callback, so this relies on AtomicFile.Write running
		// that callback before it returns.
		IfcOptimizeReport report = null!;
		// Run writes the copy into the stream AtomicFile.Write hands over, and the source's file
		// name decides the entry name when zipping.
		AtomicFile.Write(target, outStream => report = Run(b, outStream, o, progress, ct, Path.GetFileName(source)));
		// The size on disk replaces the byte count Run took from the stream.
		report.BytesAfter = new FileInfo(target).Length;
		return report;
	}

	/// The bytes of a file of either kind, a zipped .ifczip opened down to the .ifc it carries.
	public static byte[] ReadSource(string path) => Unzipped(File.ReadAllBytes(path));

	/// A zip's bytes as the .ifc they carry; the bytes as they are when they are not a zip.
	public static byte[] Unzipped(byte[] bytes) {
		// Anything shorter than four bytes is taken as plain text, as is every buffer not opening
		// with the two zip bytes.
		if (bytes.Length < 4 || bytes[0] != 0x50 || bytes[1] != 0x4B) return bytes; // "PK": the zips' start
		using var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
		// Only the first entry whose name ends in ".ifc", in any case, is read; other entries are
		// ignored and a zip without one throws.
		using var entry = (archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase))
			?? throw new InvalidDataException("The zip holds no .ifc file.")).Open();
		using var copy = new MemoryStream();
		// The entry is decompressed whole into memory, so the result is as large as the unzipped
		// model.
		entry.CopyTo(copy);
		return copy.ToArray();
	}

	/// Whether two paths are the same file on the disk of the system in hand.
	public static bool SamePath(string a, string b) => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
		OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Pass.Run finishes every change before Pass.Write is called, since Write needs the scan,
	/// edits, additions and removals Run leaves; progress and cancellation reach both.
	/// </summary>
	public static IfcOptimizeReport Run(byte[] input, Stream output, IfcOptimizeOptions o,
		Action<string, int, int>? progress = null, CancellationToken ct = default, string name = "model.ifc") {
		var clock = System.Diagnostics.Stopwatch.StartNew();
		// Unzipping again lets a caller hand over zipped bytes directly; plain bytes come back
		// unchanged, and BytesBefore then measures the unzipped size.
		input = Unzipped(input);
		var pass = new Pass(input, o, progress, ct);
		var report = pass.Run();
		// Counting the bytes as they pass lets the report give the output size without seeking the
		// caller's stream.
		var counted = new CountingStream(output);
		if (o.Zip) {
			// The archive leaves the caller's stream open, and because it is disposed at the end
			// of this block, its closing records are counted before Written is read.
			using var bundle = new ZipArchive(counted, ZipArchiveMode.Create, true);
			// "House.ifczip" becomes the entry "House.ifc" by dropping its last three characters,
			// "a.ifc" stays, and "model" becomes "model.ifc".
			string entry = name.EndsWith(".ifczip", StringComparison.OrdinalIgnoreCase) ? name[..^3]
				: name.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase) ? name : name + ".ifc";
			using var writing = bundle.CreateEntry(entry, CompressionLevel.Optimal).Open();
			pass.Write(writing);
		} else pass.Write(counted);
		report.BytesBefore = input.Length;
		// Written counts the zipped bytes when zipping and the plain bytes otherwise.
		report.BytesAfter = counted.Written;
		report.Seconds = clock.Elapsed.TotalSeconds;
		return report;
	}

	/// A file's every entity by id, with its type and its text; for the proofs.
	public static Dictionary<int, (string Type, string Raw)> Entities(byte[] bytes) {
		// Zipped bytes are opened first, as Run does.
		bytes = Unzipped(bytes);
		var scan = Scan.Of(bytes, CancellationToken.None);
		// An id that occurs twice keeps the text of its later entity.
		var result = new Dictionary<int, (string, string)>(scan.Count);
		for (int i = 0; i < scan.Count; i++)
			result[scan.Id[i]] = (scan.Type[i], Encoding.Latin1.GetString(bytes, scan.Start[i], scan.End[i] - scan.Start[i]));
		return result;
	}

	/// Where the reference sits in what follows the type; argument 0 of IFCSTYLEDITEM is the item being painted.
	private static void RefsOf(string type, IReadOnlyList<string> args, List<int> into) {
		// References in argument 0 of a styled item or argument 2 of a layer assignment are added
		// negated, marking an annotation and not a use; -1 marks no such argument. For a layer
		// assignment whose argument 2 is "(#12,#7)" this adds -12 and -7.
		int skip = type == "IFCSTYLEDITEM" ? 0 : type.StartsWith("IFCPRESENTATIONLAYERASSIGNMENT", StringComparison.Ordinal) ? 2 : -1;
		for (int j = 0; j < args.Count; j++) {
			string a = args[j];
			// Text between single quotes is passed over, so a '#' inside a string is no reference.
			bool quote = false;
			for (int i = 0; i < a.Length; i++) {
				char c = a[i];
				if (quote) { if (c == '\'') quote = false; continue; }
				if (c == '\'') { quote = true; continue; }
				if (c != '#') continue;
				long n = 0; bool any = false;
				// Digits are gathered in a long so an id above int.MaxValue can be told apart and
				// left out.
				while (i + 1 < a.Length && char.IsAsciiDigit(a[i + 1])) { n = n * 10 + (a[++i] - '0'); any = true; }
				// a reference too large for an entity id is left out, as in the scan
				if (any && n <= int.MaxValue) into.Add(j == skip ? -(int)n : (int)n);
			}
		}
	}

	/// <summary>
	/// Splits an entity's text into its type and its top-level arguments, each trimmed and kept as
	/// raw text, nested lists and all.
	/// </summary>
	private static (string Type, List<string> Args) RawArgs(byte[] b, int start, int end) {
		string raw = Encoding.Latin1.GetString(b, start, end - start);
		// The type lies between the '=' and the first '(' after it: "#5=
		// IFCCARTESIANPOINT((0.,1.,2.));" gives "IFCCARTESIANPOINT" and the one argument
		// "(0.,1.,2.)".
		int assign = raw.IndexOf('=');
		int paren = raw.IndexOf('(', assign + 1);
		string type = raw[(assign + 1)..paren].Trim();
		var args = new List<string>();
		int depth = 0;
		bool quote = false;
		int argStart = paren + 1;
		for (int i = paren + 1; i < raw.Length; i++) {
			char c = raw[i];
			if (quote) { if (c == '\'') quote = false; continue; }  // '' inside a string stays open-close-open; irrelevant here
			if (c == '\'') { quote = true; continue; }
			// Depth rises inside nested lists, so their commas stay inside one argument and only a
			// closing parenthesis at depth zero ends the list.
			if (c == '(') depth++;
			else if (c == ')') {
				if (depth == 0) {
					string last = raw[argStart..i].Trim();
					// An empty last argument is added only after earlier ones, so "()" gives no
					// arguments while "(a,)" gives "a" and "".
					if (last.Length > 0 || args.Count > 0) args.Add(last);
					break;
				}
				depth--;
			} else if (c == ',' && depth == 0) { args.Add(raw[argStart..i].Trim()); argStart = i + 1; }
		}
		return (type, args);
	}

	/// <summary>
	/// Collects every '#' followed by digits in any text, quoted or not and at any depth, in the
	/// order met: "(#3,#14)" gives 3 and 14. Unlike RefsOf it keeps no argument position and no
	/// sign.
	/// </summary>
	private static List<int> ListRefs(string raw) {
		var ids = new List<int>();
		for (int i = 0; i < raw.Length; i++)
			if (raw[i] == '#') { int n = 0; bool any = false; while (i + 1 < raw.Length && char.IsAsciiDigit(raw[i + 1])) { n = n * 10 + (raw[++i] - '0'); any = true; } if (any) ids.Add(n); }
		return ids;
	}

	/// <summary>
	/// Writes ids back as a STEP list in invariant culture: 3 and 14 give "(#3,#14)", no ids give
	/// "()".
	/// </summary>
	private static string RefList(IEnumerable<int> ids) => "(" + string.Join(",", ids.Select(i => "#" + i.ToString(CultureInfo.InvariantCulture))) + ")";

	/// <summary>
	/// The same set RemoveOrphans draws on, read-only to callers.
	/// </summary>
	public static IReadOnlySet<string> Resources => Removable;

	/// <summary>
	/// Only entities of these types can be taken away by RemoveOrphans, and only once nothing
	/// counts them and they carry no global id.
	/// </summary>
	private static readonly HashSet<string> Removable = [
		"IFCCARTESIANPOINT", "IFCCARTESIANPOINTLIST2D", "IFCCARTESIANPOINTLIST3D", "IFCDIRECTION", "IFCVECTOR",
		"IFCAXIS1PLACEMENT", "IFCAXIS2PLACEMENT2D", "IFCAXIS2PLACEMENT3D", "IFCLOCALPLACEMENT",
		"IFCPOLYLOOP", "IFCFACE", "IFCFACEOUTERBOUND", "IFCFACEBOUND", "IFCCLOSEDSHELL", "IFCOPENSHELL", "IFCCONNECTEDFACESET",
		"IFCFACETEDBREP", "IFCFACETEDBREPWITHVOIDS", "IFCSHELLBASEDSURFACEMODEL", "IFCFACEBASEDSURFACEMODEL",
		"IFCTRIANGULATEDFACESET", "IFCPOLYGONALFACESET", "IFCINDEXEDPOLYGONALFACE", "IFCINDEXEDPOLYGONALFACEWITHVOIDS", "IFCPOLYLINE",
		"IFCSHAPEREPRESENTATION", "IFCPRODUCTDEFINITIONSHAPE", "IFCREPRESENTATIONMAP", "IFCMAPPEDITEM",
		"IFCCARTESIANTRANSFORMATIONOPERATOR3D", "IFCCARTESIANTRANSFORMATIONOPERATOR3DNONUNIFORM",
		"IFCEXTRUDEDAREASOLID", "IFCRECTANGLEPROFILEDEF", "IFCARBITRARYCLOSEDPROFILEDEF", "IFCARBITRARYPROFILEDEFWITHVOIDS", "IFCCIRCLEPROFILEDEF",
		"IFCBOOLEANRESULT", "IFCBOOLEANCLIPPINGRESULT", "IFCHALFSPACESOLID", "IFCPOLYGONALBOUNDEDHALFSPACE", "IFCPLANE",
		"IFCSURFACESTYLE", "IFCSURFACESTYLERENDERING", "IFCSURFACESTYLESHADING", "IFCCOLOURRGB", "IFCPRESENTATIONSTYLEASSIGNMENT",
	];

	/// <summary>
	/// Passes writes through to the inner stream and counts them; reading, seeking and setting the
	/// position throw, and Length and Position report the count.
	/// </summary>
	private sealed class CountingStream(Stream inner) : Stream {
		public long Written { get; private set; }
		public override bool CanRead => false;
		public override bool CanSeek => false;
		public override bool CanWrite => true;
		public override long Length => Written;
		public override long Position { get => Written; set => throw new NotSupportedException(); }
		public override void Flush() => inner.Flush();
		public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
		/// <summary>
		/// Both Write overloads add to the count, so whichever one a writer calls is measured.
		/// </summary>
		public override void Write(byte[] buffer, int offset, int count) { inner.Write(buffer, offset, count); Written += count; }
		public override void Write(ReadOnlySpan<byte> buffer) { inner.Write(buffer); Written += buffer.Length; }
	}

	/// What the list walk found: every entity, the range away from it, the ids in the order, and the route to what each refers to.
	private sealed class Scan {
		/// <summary>
		/// Parallel arrays indexed by ordinal, the order entities appear in: Start is the offset of
		/// the '#', End the offset just past the closing semicolon.
		/// </summary>
		public int[] Id = [], Start = [], End = [];
		public string[] Type = [];
		/// <summary>
		/// True where the first argument is a quoted 22-character text; RemoveOrphans never takes
		/// such an entity away.
		/// </summary>
		public bool[] Rooted = [];
		/// <summary>
		/// A prefix index of Count + 1 entries: the references of ordinal i are Refs[RefAt[i]] up
		/// to Refs[RefAt[i + 1]], each an id, negated where it sits in an annotation argument.
		/// </summary>
		public int[] RefAt = [];
		public int[] Refs = [];
		/// <summary>
		/// HeaderEnd is the start of the first entity, or DataEnd when there is none; DataEnd is
		/// where ENDSEC starts, or the end of the bytes.
		/// </summary>
		public int Count, HeaderEnd, DataEnd, MaxId;

		/// From the DATA heading onward, one entity at a time.
		public static Scan Of(byte[] b, CancellationToken ct) {
			// The first "DATA;" anywhere in the bytes opens the walk; everything before it is kept
			// as it is.
			int dataBody = b.AsSpan().IndexOf("DATA;"u8);
			if (dataBody < 0) throw new FormatException("The file has no DATA section.");

			var ids = new List<int>();
			var entAt = new List<int>();
			var bodyAt = new List<int>();
			var types = new List<string>();
			var rooted = new List<bool>();
			var refAt = new List<int> { 0 };
			var refs = new List<int>();
			var names = new Dictionary<string, string>();
			int at = dataBody + 5, dataEnd = b.Length, maxId = 0;
			while (at < b.Length) {
				byte c = b[at];
				if (c is 9 or 10 or 13 or 32) { at++; continue; }
				// A comment is skipped whole; one that never closes ends the walk.
				if (c == '/' && at + 1 < b.Length && b[at + 1] == '*') { int close = b.AsSpan(at + 2).IndexOf("*/"u8); at = close < 0 ? b.Length : at + 2 + close + 2; continue; }
				if (b.AsSpan(at).StartsWith("ENDSEC"u8)) { dataEnd = at; break; }
				// Any statement that does not open with '#' is skipped through its next semicolon.
				if (c != '#') { int semi = Array.IndexOf(b, (byte)';', at); at = semi < 0 ? b.Length : semi + 1; continue; }
				// Cancellation is checked once every 65,536 entities, at 0, 65,536 and so on.
				if ((ids.Count & 0xFFFF) == 0) ct.ThrowIfCancellationRequested();
				int start = at;
				long id = 0; at++;
				// The id is checked while its digits grow, so a value beyond int.MaxValue throws
				// with the byte offset where the entity starts.
				while (at < b.Length && b[at] is >= 48 and <= 57) { id = id * 10 + (b[at] - '0'); if (id > int.MaxValue) throw new FormatException($"STEP: an entity id too large at byte {start}."); at++; }
				while (at < b.Length && (b[at] == ' ' || b[at] == '\t' || b[at] == '\r' || b[at] == '\n')) at++;
				// The '=' is taken when present, with or without spaces around it.
				if (at < b.Length && b[at] == '=') at++;
				while (at < b.Length && (b[at] == ' ' || b[at] == '\t' || b[at] == '\r' || b[at] == '\n')) at++;
				int nameStart = at;
				while (at < b.Length && (char.IsAsciiLetterOrDigit((char)b[at]) || b[at] == '_')) at++;
				// Type names are upper-cased, and each distinct name is stored once so all
				// entities of a type share one string.
				string type = Encoding.ASCII.GetString(b, nameStart, at - nameStart).ToUpperInvariant();
				if (!names.TryGetValue(type, out string? shared)) names[type] = shared = type;
				// The same annotation argument as in the static RefsOf: 0 for a styled item, 2 for
				// a layer assignment, -1 otherwise.
				int skip = shared == "IFCSTYLEDITEM" ? 0 : shared.StartsWith("IFCPRESENTATIONLAYERASSIGNMENT", StringComparison.Ordinal) ? 2 : -1;
				while (at < b.Length && (b[at] == ' ' || b[at] == '\t' || b[at] == '\r' || b[at] == '\n')) at++;
				// Rooted needs a '(' followed by a quoted 22-character text, and at least 25 bytes
				// from here to the end of the file.
				bool rooting = at + 24 < b.Length && b[at] == '(' && Quote22(b, at + 1);
				// The parameters' way in: a reference counts against the position it sits at, resolved later.
				int depth = 0, arg = 0;
				bool quote = false;
				while (at < b.Length) {
					byte d = b[at++];
					if (quote) { if (d == '\'') quote = false; continue; }
					if (d == '\'') { quote = true; continue; }
					// Only a semicolon outside quotes and at depth zero or below ends the entity;
					// End then points just past it.
					if (d == ';' && depth <= 0) break;
					// Depth follows the parentheses, and commas at depth 1 separate top-level
					// arguments, so arg is the position a reference sits in; a reference beyond
					// int.MaxValue is left out, and one in the annotation argument is stored
					// negated.
					if (d == '(') depth++;
					else if (d == ')') depth--;
					else if (d == ',' && depth == 1) arg++;
					else if (d == '#') { long n = 0; bool any = false; while (at < b.Length && b[at] is >= 48 and <= 57) { n = n * 10 + (b[at++] - '0'); any = true; } if (any && n <= int.MaxValue) refs.Add(arg == skip ? -(int)n : (int)n); }
				}
				ids.Add((int)id);
				entAt.Add(start);
				bodyAt.Add(at);
				types.Add(shared);
				rooted.Add(rooting);
				// Appending the running total after each entity keeps RefAt one longer than the
				// entity count.
				refAt.Add(refs.Count);
				maxId = Math.Max(maxId, (int)id);
			}

			// Entities are kept in file order, so ordinals follow the byte offsets and Write can
			// copy the gaps between them.
			return new Scan { Count = ids.Count, Id = ids.ToArray(), Start = entAt.ToArray(), End = bodyAt.ToArray(), Type = types.ToArray(),
				Rooted = rooted.ToArray(), RefAt = refAt.ToArray(), Refs = refs.ToArray(),
				HeaderEnd = entAt.Count > 0 ? entAt[0] : dataEnd, DataEnd = dataEnd, MaxId = maxId };
		}

		/// A quoted 22-character text at the very start: the global id that rooted entities open with.
		private static bool Quote22(byte[] b, int p) {
			while (p < b.Length && (b[p] == 9 || b[p] == 10 || b[p] == 13 || b[p] == 32)) p++;
			// The first argument must be exactly 22 characters between two quotes, with no quote
			// inside.
			return p + 23 < b.Length && b[p] == '\'' && b[p + 23] == '\'' && b.AsSpan(p + 1, 22).IndexOf((byte)'\'') < 0;
		}
	}

	/// <summary>
	/// Tri is a triangulated face set, Poly a polygonal face set, Shell a closed shell, open shell
	/// or connected face set read from a faceted brep or surface model.
	/// </summary>
	private enum Kind { Tri, Poly, Shell }

	/// One body that can be meshed, with what reading and changing it found.
	private sealed class Unit {
		/// <summary>
		/// The ordinal of the face set or shell the unit reads and rewrites.
		/// </summary>
		public int Ord;
		public Kind Kind;
		public int TrianglesBefore;
		/// <summary>
		/// OwnsFaces holds when each face, bound and loop of a shell is used by one entity only and
		/// no face is annotated; Improve calls CleanShell's in-place loop edits only then.
		/// </summary>
		public bool Editable, OwnsFaces;

		/// <summary>
		/// P holds x, y, z per point; T holds three 0-based indices into P's points per triangle.
		/// </summary>
		public double[] P = [];
		public int[] T = [];
		/// <summary>
		/// For a shell, the id of the point entity behind each point of P, so rewritten loops can
		/// cite the same points.
		/// </summary>
		public int[] PointIds = [];
		/// <summary>
		/// Per face ordinal, each bound's ordinal, its loop's ordinal, its point indices into P,
		/// whether it is the outer bound and its orientation flag.
		/// </summary>
		public List<(int Face, List<(int Bound, int Loop, int[] P, bool Outer, bool Sense)> Bounds)> Faces = [];
		/// <summary>
		/// For a face set the raw text of its Closed argument, for a shell its type name; Hash and
		/// Same compare it, so open and closed bodies never match.
		/// </summary>
		public string Closed = "$";

		/// <summary>
		/// Dropped marks a body now drawn through a mapped item; Written marks a body whose change
		/// was recorded as edits or added entities.
		/// </summary>
		public bool Dropped, Simplified, Cleaned, Written;
		/// <summary>
		/// The improved mesh from Improve, null where nothing changed or where a shell only cleans
		/// its loops.
		/// </summary>
		public double[]? NewP;
		public int[]? NewT;
		/// <summary>
		/// The largest movement of any point, in file units; WriteUnits turns it into millimetres
		/// for the report.
		/// </summary>
		public double Stray;
		/// <summary>
		/// Loop ordinal to its new list of point ids, faces to leave out of the shell, and face
		/// ordinal to the bounds it keeps; all set by CleanShell.
		/// </summary>
		public Dictionary<int, int[]>? Loops;
		public HashSet<int>? DroppedFaces;
		public Dictionary<int, List<int>>? FaceBounds;
		public int TrianglesAfter;
	}

	/// <summary>
	/// Holds all the state of one pass over the file: Run reads and changes it in memory, Write
	/// puts the result out, and both check the cancellation token as they go.
	/// </summary>
	private sealed class Pass {
		private readonly byte[] _bytes; private readonly IfcOptimizeOptions _options; private readonly Action<string, int, int>? _progress; private readonly CancellationToken _ct;
		public Pass(byte[] b, IfcOptimizeOptions o, Action<string, int, int>? progress, CancellationToken ct) { _bytes = b; _options = o; _progress = progress; _ct = ct; }

		private Scan _s = null!;
		private StepFile _f = null!;
		/// <summary>
		/// Stores ordinal + 1 per id so that 0 marks an id that does not occur.
		/// </summary>
		private int[]? _ordById;
		private Dictionary<int, int>? _ordSparse;
		// Back references: ordinal → [first,last) in _by of whatever cites it, negative where an annotation cites it.
		private int[] _byAt = [];
		/// <summary>
		/// Each entry is the citing ordinal u, or -u-1 where it cites through an annotation
		/// argument, so ordinal 0 still becomes negative.
		/// </summary>
		private int[] _by = [];
		/// <summary>
		/// Metres per file unit as the code uses it: millimetre options are divided by 1000 and by
		/// this to get file units.
		/// </summary>
		private double _len = 1;
		private string _schema = "";
		private readonly IfcOptimizeReport _r = new();

		/// <summary>
		/// Ordinal to its replacement type and arguments; Args reads this first, so a later edit
		/// builds on an earlier one.
		/// </summary>
		private readonly Dictionary<int, (string Type, List<string> Args)> _edit = [];
		/// <summary>
		/// New entities with their ids, written after the last entity in the order they were added.
		/// </summary>
		private readonly List<(int Id, string Type, List<string> Args)> _added = [];
		private readonly HashSet<int> _removed = [];
		/// <summary>
		/// Ids for added entities start just above the largest id in the file, so they clash with
		/// none.
		/// </summary>
		private int _nextId;
		/// <summary>
		/// The line break put between added entities, "\r\n" when one is found near the start of
		/// the file.
		/// </summary>
		private string _nl = "\n";

		private readonly Dictionary<int, Unit> _units = [];
		/// <summary>
		/// The bytes charged for each occurrence when Share weighs drawing a body once against
		/// drawing it in every place.
		/// </summary>
		private const int MappedCost = 160;
		/// <summary>
		/// Ids of the one origin point and identity operator every shared body uses, added on first
		/// need and -1 until then.
		/// </summary>
		private int _origin = -1, _identity = -1;
		/// <summary>
		/// An id's ordinal, or -1 for an id that does not occur, whether looked up in the table or
		/// the dictionary.
		/// </summary>
		private int Ord(int id) => _ordById is { } a
			? (id >= 0 && id < a.Length ? a[id] - 1 : -1)
			: (_ordSparse!.TryGetValue(id, out int o) ? o : -1);
		private string TypeOf(int id) { int i = Ord(id); return i >= 0 ? _s.Type[i] : ""; }

		/// <summary>
		/// An ordinal's references as stored in the scan, negative ones included, so edits made
		/// since are not seen.
		/// </summary>
		private IEnumerable<int> RefsOf(int ord) { for (int k = _s.RefAt[ord]; k < _s.RefAt[ord + 1]; k++) yield return _s.Refs[k]; }
		/// <summary>
		/// Only positive entries count as users; Annotators returns the citing ordinals of negative
		/// entries, decoded back from -u-1.
		/// </summary>
		private IEnumerable<int> Users(int ord) { for (int k = _byAt[ord]; k < _byAt[ord + 1]; k++) if (_by[k] >= 0) yield return _by[k]; }
		private IEnumerable<int> Annotators(int ord) { for (int k = _byAt[ord]; k < _byAt[ord + 1]; k++) if (_by[k] < 0) yield return -_by[k] - 1; }
		/// <summary>
		/// The edited arguments where an edit exists, else the arguments parsed from the bytes on
		/// each call.
		/// </summary>
		private (string Type, List<string> Args) Args(int ord) => _edit.TryGetValue(ord, out var e) ? e : RawArgs(_bytes, _s.Start[ord], _s.End[ord]);
		private void Edit(int ord, string type, List<string> args) => _edit[ord] = (type, args);
		/// <summary>
		/// Returns the new entity's id, which callers write into references as "#" + id.
		/// </summary>
		private int Add(string type, params string[] args) { int id = _nextId++; _added.Add((id, type, [.. args])); return id; }
		private void Progress(string stage, int done = 0, int total = 0) { _ct.ThrowIfCancellationRequested(); _progress?.Invoke(stage, done, total); }

		/// Reads the file, changes it in memory and counts what changed; Write puts out the copy.
		public IfcOptimizeReport Run() {
			Progress("Reading the file");
			_s = Scan.Of(_bytes, _ct);
			// Only the first 64 KiB are searched for a CRLF; finding one makes added lines end the
			// same way.
			int headEnd = _bytes.AsSpan(0, Math.Min(_bytes.Length, 64 * 1024)).IndexOf("\r\n"u8);
			if (headEnd >= 0) _nl = "\r\n";
			_r.EntitiesBefore = _s.Count;

			// Dense ids are looked up in a table, sparse ones in a dictionary.
			if (_s.MaxId <= 4L * _s.Count + 1_000_000) {
				// The table is used while the largest id is at most four times the count plus a
				// million: 10,000 entities with ids up to 1,200,000 exceed the limit of 1,040,000
				// and use the dictionary.
				_ordById = new int[_s.MaxId + 1];
				for (int i = 0; i < _s.Count; i++) _ordById[_s.Id[i]] = i + 1;
			} else {
				_ordSparse = new Dictionary<int, int>(_s.Count);
				for (int i = 0; i < _s.Count; i++) _ordSparse[_s.Id[i]] = i;
			}
			_nextId = _s.MaxId + 1;

			// A counting sort builds the reverse index: each reference adds one to its target's
			// slot, prefix sums give each target's range, and the second walk fills the ranges. If
			// ordinals 0 and 1 both cite ordinal 2 of three, cnt ends as [0, 0, 0, 2] and _by
			// holds 0 and 1.
			var cnt = new int[_s.Count + 1];
			foreach (int x in _s.Refs) { int r = Ord(Math.Abs(x)); if (r >= 0) cnt[r + 1]++; }
			for (int i = 0; i < _s.Count; i++) cnt[i + 1] += cnt[i];
			_byAt = cnt;
			_by = new int[cnt[_s.Count]];
			var fill = (int[])cnt.Clone();
			for (int u = 0; u < _s.Count; u++) foreach (int x in RefsOf(u)) { int r = Ord(Math.Abs(x)); if (r >= 0) _by[fill[r]++] = x < 0 ? -u - 1 : u; }

			// The bytes are parsed a second time by StepFile for typed access to arguments while
			// the bodies are read.
			_f = StepFile.Read(_bytes);
			_schema = _f.Schema;
			_r.Schema = _schema;
			_len = IfcModel.ProjectUnits(_f).Item1;
			// A unit factor that is zero, negative or NaN becomes 1, so the tolerances below stay
			// finite.
			if (!(_len > 0)) _len = 1;
			ReadUnits();
			// Sharing runs before Process, so dropped bodies are not simplified, and before
			// WriteUnits, which skips them.
			if (_options.Share) { Share(); MergeMaps(); }
			Process();
			WriteUnits();
			// Dropping empty representations comes before RemoveOrphans, so the representations it
			// unlinks can then be taken away as unused.
			if (_options.Orphans) DropEmptyRepresentations();
			RemoveOrphans();
			// Removals are counted by ordinal and additions by entry, so the count follows what
			// Write will put out.
			_r.EntitiesAfter = _s.Count - _removed.Count + _added.Count;
			return _r;
		}

		/// <summary>
		/// Ifc4 holds for every schema not starting with IFC2X; X3 picks the argument order of
		/// IFC4X3 face sets and point lists.
		/// </summary>
		private bool Ifc4 => !_schema.StartsWith("IFC2X", StringComparison.Ordinal);
		private bool X3 => _schema.StartsWith("IFC4X3", StringComparison.Ordinal);

		#region Reading

		// The bodies: face sets themselves, and the shells that faceted breps and surface models are built from.
		private void ReadUnits() {
			// Shells reached from faceted breps and surface models; Distinct gives a shell cited
			// by several of them one unit only.
			var mine = new List<int>();
			for (int i = 0; i < _s.Count; i++) switch (_s.Type[i]) {
				case "IFCTRIANGULATEDFACESET": _units[i] = new Unit { Ord = i, Kind = Kind.Tri }; break;
				case "IFCPOLYGONALFACESET": _units[i] = new Unit { Ord = i, Kind = Kind.Poly }; break;
				case "IFCFACETEDBREP" or "IFCFACETEDBREPWITHVOIDS" or "IFCSHELLBASEDSURFACEMODEL" or "IFCFACEBASEDSURFACEMODEL":
					foreach (int r in RefsOf(i)) { int o = Ord(r); if (o >= 0 && _s.Type[o] is "IFCCLOSEDSHELL" or "IFCOPENSHELL" or "IFCCONNECTEDFACESET") mine.Add(o); }
					break;
			}
			foreach (int o in mine.Distinct()) _units[o] = new Unit { Ord = o, Kind = Kind.Shell };
			var list = _units.Values.ToList();

			int done = 0;
			Progress("Reading the bodies", 0, list.Count);
			// Bodies are read in parallel, each task writing only its own unit; these four
			// exception types mark the body not editable, and any other ends the run.
			Parallel.ForEach(list, new ParallelOptions { CancellationToken = _ct }, u => {
				try { Read(u); }
				catch (FormatException) { u.Editable = false; }
				catch (InvalidCastException) { u.Editable = false; }
				catch (IndexOutOfRangeException) { u.Editable = false; }
				catch (ArgumentException) { u.Editable = false; }
				int k = Interlocked.Increment(ref done);
				// Progress is reported once every 256 bodies.
				if ((k & 255) == 0) _progress?.Invoke("Reading the bodies", k, list.Count);
			});
			_r.Bodies = list.Count;
			_r.TrianglesBefore = list.Sum(u => (long)u.TrianglesBefore);
			// Kept counts triangulated face sets with triangles that could not be edited.
			_r.Kept = list.Count(u => u.Kind == Kind.Tri && !u.Editable && u.T.Length > 0);
		}

		private static double N(object? v) => IfcModel.Num(v);

		private void Read(Unit u) {
			var e = _f.Entities.Parse(_s.Id[u.Ord]);
			switch (u.Kind) {
				case Kind.Tri: {
					double[] pts = PointList(e[0]);
					var ix = e[4] as List<object>;
					int[] pn = ix is not null ? ix.Select(x => (int)N(x)).ToArray() : [];
					// A 1-based index maps to a 0-based point, through PnIndex when present, or to
					// -1 when out of range: with PnIndex (5, 2) and at least 5 points, index 1
					// gives point 4.
					int V(int p) => pn.Length == 0 ? (p >= 1 && p <= pts.Length / 3 ? p - 1 : -1)
						: (p >= 1 && p <= pn.Length ? (pts.Length / 3 > pn[p - 1] - 1 ? pn[p - 1] - 1 : -1) : -1);
					var t = new List<int>();
					if (e[3] is List<object> faces) foreach (var f3 in faces.OfType<List<object>>()) {
						if (f3.Count != 3) continue;
						int a = V((int)N(f3[0])), b = V((int)N(f3[1])), c = V((int)N(f3[2]));
						if (a < 0 || b < 0 || c < 0) continue; // a triangle with a bad index is left out
						t.Add(a); t.Add(b); t.Add(c);
					}
					u.P = pts; u.T = [.. t];
					u.TrianglesBefore = t.Count / 3;
					// A non-empty list in argument 1 or 2 keeps the body as it is; these are the
					// slots FaceSetArgs fills with "$" beside Closed in either argument order.
					bool flat = e[1] as List<object> is { Count: > 0 } || e[2] as List<object> is { Count: > 0 };
					// Closed is taken as raw text from argument 2, or argument 1 for IFC4X3.
					u.Closed = Args(u.Ord).Args.ElementAtOrDefault(X3 ? 1 : 2) ?? "$";
					// A body cited by a colour or texture map is left as it is, as is one without
					// points.
					u.Editable = !flat && !Mapped(u.Ord) && pts.Length > 0;
					break;
				}
				case Kind.Poly: {
					double[] pts = PointList(e[0]);
					int[] pn = (e[3] as List<object>)?.Select(x => (int)N(x)).ToArray() ?? [];
					int count = pts.Length / 3;
					// Unlike the triangulated case, the value found through PnIndex must itself
					// lie between 1 and the point count.
					int V(int p) => pn.Length == 0 ? (p >= 1 && p <= count ? p - 1 : -1) : (p >= 1 && p <= pn.Length && pn[p - 1] >= 1 && pn[p - 1] <= count ? pn[p - 1] - 1 : -1);
					var mesh = new MeshBuilder();
					for (int k = 0; k < count; k++) mesh.Add(new Vec3(pts[3 * k], pts[3 * k + 1], pts[3 * k + 2]));
					// A loop's indices that fall out of range are left out of the loop, not the
					// whole face.
					int[] plist(object? l) => l is List<object> lo ? lo.Select(x => V((int)N(x))).Where(x => x >= 0).ToArray() : [];
					if (e[2] as List<object> is { } faces) foreach (var f in faces) {
						var fe = _f.Get(f);
						if (fe is null) continue;
						// Each face's outer loop, with its inner loops for a face with voids, goes
						// to MeshBuilder.Polygon, whose triangles become T.
						mesh.Polygon(plist(fe[0]), fe.Type == "IFCINDEXEDPOLYGONALFACEWITHVOIDS" && fe[1] as List<object> is { } h ? h.Select(plist).ToArray() : []);
					}
					u.P = pts; u.T = Flat(mesh.Triangles);
					u.TrianglesBefore = mesh.Triangles.Count;
					u.Closed = Args(u.Ord).Args.ElementAtOrDefault(1) ?? "$";
					u.Editable = !Mapped(u.Ord) && pts.Length > 0;
					break;
				}
				case Kind.Shell: {
					// Point entity id to local index, so a point shared by several loops is one
					// point of the mesh.
					var point = new Dictionary<int, int>();
					var pos = new List<double>();
					var ids = new List<int>();
					var mesh = new MeshBuilder();
					// Any face, bound, loop or point of another form sets ok to false, and the
					// shell is then left as it is.
					bool ok = true;
					bool oneFaceEach = true;
					foreach (var f in (e[0] as List<object>) ?? []) {
						var fe = _f.Get(f);
						if (fe is null || fe.Type != "IFCFACE" || fe[0] as List<object> is not { } bounds) { ok = false; break; }
						int fi = Ord(fe.Id);
						// A face used by anything besides this shell, or annotated, clears
						// OwnsFaces; bounds and loops are checked below.
						oneFaceEach &= Users(fi).Count() == 1 && !Annotators(fi).Any();
						var face = new List<(int Bound, int Loop, int[] P, bool Outer, bool Sense)>();
						foreach (var b in bounds) {
							var bd = _f.Get(b);
							if (bd is null || bd.Type is not ("IFCFACEOUTERBOUND" or "IFCFACEBOUND") || _f.Get(bd[0]) is not { Type: "IFCPOLYLOOP" } l || l[0] as List<object> is not { } loop) { ok = false; break; }
							oneFaceEach &= Users(Ord(bd.Id)).Count() == 1 && Users(Ord(l.Id)).Count() == 1;
							var tri = new int[loop.Count];
							for (int q = 0; q < loop.Count; q++) {
								if (loop[q] is not StepRef r) { ok = false; break; }
								// Each point entity is read once; it must be an IFCCARTESIANPOINT
								// with three coordinates.
								if (!point.TryGetValue(r.Id, out int p)) {
									var pe = _f.Get(r);
									if (pe is not { Type: "IFCCARTESIANPOINT" } || pe[0] as List<object> is not { Count: 3 } ps) { ok = false; break; }
									p = point[r.Id] = ids.Count; ids.Add(r.Id);
									pos.Add(N(ps[0])); pos.Add(N(ps[1])); pos.Add(N(ps[2]));
									mesh.Add(new Vec3(N(ps[0]), N(ps[1]), N(ps[2])));
								}
								tri[q] = p;
							}
							if (!ok) break;
							// The orientation argument counts as reversed only when it is exactly
							// .F.; OrientedLoop then reverses the loop before meshing.
							bool sense = bd[1] is not StepEnum { Value: "F" };
							face.Add((Ord(bd.Id), Ord(l.Id), tri, bd.Type == "IFCFACEOUTERBOUND", sense));
						}
						if (!ok) break;
						u.Faces.Add((fi, face));
						// The outer bound, else the first, with the other bounds as holes.
						var outer = face.FirstOrDefault(x => x.Outer);
						if (outer.P is null) outer = face.FirstOrDefault();
						if (outer.P is not null) mesh.Polygon([.. OrientedLoop(outer)], [.. face.Where(x => x.Bound != outer.Bound).Select(OrientedLoop)]);
					}
					// On failure the faces read so far are cleared and the shell stays not
					// editable.
					if (!ok) { u.Editable = false; u.Faces.Clear(); break; }
					u.P = [.. pos]; u.PointIds = [.. ids]; u.T = Flat(mesh.Triangles);
					u.TrianglesBefore = mesh.Triangles.Count;
					// OwnsFaces is set only after all faces are read.
					u.OwnsFaces = oneFaceEach;
					// The shell's type name stands for Closed, so open and closed shells hash and
					// compare apart.
					u.Closed = _s.Type[u.Ord];
					// A shell counts as editable once its faces gave at least one triangle.
					u.Editable = u.T.Length > 0;
					break;
				}
			}
		}

		/// <summary>
		/// Indexed colour and texture maps index the body's points, so a body with such a user is
		/// not edited.
		/// </summary>
		private bool Mapped(int ord) => Users(ord).Any(k => _s.Type[k] is "IFCINDEXEDCOLOURMAP" or "IFCINDEXEDTRIANGLETEXTUREMAP" or "IFCINDEXEDPOLYGONALTEXTUREMAP");
		private static int[] Flat(List<(int, int, int)> t) { var r = new int[t.Count * 3]; for (int i = 0; i < t.Count; i++) { r[3 * i] = t[i].Item1; r[3 * i + 1] = t[i].Item2; r[3 * i + 2] = t[i].Item3; } return r; }

		/// <summary>
		/// Reads the referenced entity's first argument into flat x, y, z; 2D points get z = 0, an
		/// entry that is no list stays at 0, 0, 0, and a missing list gives no points.
		/// </summary>
		private double[] PointList(object? r) {
			if (_f.Get(r) is not { } e || e[0] as List<object> is not { } pts) return [];
			double[] o = new double[pts.Count * 3];
			for (int i = 0; i < pts.Count; i++) if (pts[i] is List<object> xyz) { o[3 * i] = N(xyz.ElementAtOrDefault(0)); o[3 * i + 1] = N(xyz.ElementAtOrDefault(1)); o[3 * i + 2] = xyz.Count > 2 ? N(xyz[2]) : 0; }
			return o;
		}

		/// What a representation item is, as bodies to weld; null for what is not a weldable body, which the rest leaves as it is.
		private List<Unit>? ItemUnits(int itemOrd) {
			// A face set or shell is its own unit; one without triangles gives null.
			if (_units.TryGetValue(itemOrd, out var own)) return own.T.Length == 0 ? null : [own];
			// Otherwise only faceted breps and surface models qualify, as the list of their
			// shells.
			if (_s.Type[itemOrd] is not ("IFCFACETEDBREP" or "IFCFACETEDBREPWITHVOIDS" or "IFCSHELLBASEDSURFACEMODEL" or "IFCFACEBASEDSURFACEMODEL")) return null;
			var result = new List<Unit>();
			foreach (int r in RefsOf(itemOrd)) {
				int o = Ord(r);
				// One unresolved reference spoils the whole item; references that are no unit are
				// skipped.
				if (o < 0) return null;
				if (_units.TryGetValue(o, out var sh)) { if (sh.T.Length == 0) return null; result.Add(sh); }
			}
			return result.Count > 0 ? result : null;
		}

		/// The styles that paint an item, each as its item-free text, sorted; null where handling them by content would not be sound: one that is no styled item, or one the model refers back to.
		private string? StyleOf(int itemOrd) {
			var found = new List<string>();
			foreach (int i in Annotators(itemOrd)) {
				// Null as soon as any annotator is not a styled item, or any styled item has users
				// of its own.
				if (_s.Type[i] != "IFCSTYLEDITEM" || Users(i).Any()) return null;
				var args = Args(i).Args;
				// Arguments after the first are kept; references in them are replaced by Deep's
				// id-free description, so two styled items with equal styles but different ids
				// give the same text.
				found.Add(string.Join(",", args.Skip(1).Select(a => IfcOptimize.ListRefs(a) is { Count: > 0 } rs ? string.Join("+", rs.Select(r => Deep(Ord(r), 0))) : a)));
			}
			// Sorting makes the order of styled items not matter; an item with none gives an empty
			// text, not null.
			found.Sort(StringComparer.Ordinal);
			return string.Join("|", found);
		}

		/// Every body a representation draws as its items' meshes now, for sharing; null where the list is not a pure list of bodies.
		private (List<int> Items, List<List<Unit>> Units, string Style)? Bodies(int repOrd, bool structuralOnlyHere) {
			var rp = Args(repOrd).Args;
			// Argument 3 is the item list, so fewer than four arguments mean no items to check.
			if (rp.Count < 4) return null;
			var item = IfcOptimize.ListRefs(rp[3]).Select(Ord).ToList();
			if (item.Count == 0 || item.Any(i => i < 0)) return null;
			var units = new List<List<Unit>>();
			var style = new System.Text.StringBuilder();
			foreach (var it in item) {
				var us = ItemUnits(it);
				// Every unit of every item must be editable, or the whole representation is left
				// out of sharing.
				if (us is null || us.Any(x => !x.Editable)) return null;
				// An item that something besides this representation uses is left alone.
				if (structuralOnlyHere && Users(it).Any(x => x != repOrd)) return null;
				// The item's styles are part of what has to match.
				var sty = StyleOf(it);
				if (sty is null) return null;
				// The style text records each item's type and styles in item order, so only
				// representations whose items have the same types and styles can share a hash.
				units.Add(us); style.Append(_s.Type[it]).Append(':').Append(sty).Append(';');
			}
			return (item, units, style.ToString());
		}

		/// What a body's shape is, its numbers taken that close; a surface's bodies' handles are folded in.
		private ulong Hash(List<List<Unit>> units, string style, string head, (double X, double Y, double Z) t, double eps) {
			// Head and style go in first, then per unit its kind, Closed text, sizes, points and
			// triangle indices.
			var hash = new XxHash();
			hash.Add(head); hash.Add(style);
			foreach (var us in units) foreach (var u in us) {
				hash.Add((int)u.Kind); hash.Add(u.Closed); hash.Add(u.P.Length); hash.Add(u.T.Length);
				for (int i = 0; i < u.P.Length; i += 3) {
					// Points are taken relative to t and rounded to multiples of eps, so a copy
					// moved by a whole vector hashes alike; coordinates on either side of a
					// rounding step hash apart, which only loses a match, as Same decides.
					hash.Add((long)Math.Round((u.P[i] - t.X) / eps));
					hash.Add((long)Math.Round((u.P[i + 1] - t.Y) / eps));
					hash.Add((long)Math.Round((u.P[i + 2] - t.Z) / eps));
				}
				// Indices are hashed exactly, so the same shape with points or triangles in
				// another order never matches.
				foreach (int i in u.T) hash.Add(i);
			}
			return hash.Value;
		}

		/// Whether one body's geometry is the other's moved by a vector, apart from the points where two pieces meet.
		private static bool Same(List<List<Unit>> a, (double X, double Y, double Z) ta, List<List<Unit>> b, (double X, double Y, double Z) tb, double eps) {
			// Units must line up one to one, with the same kind, Closed text, point count and
			// identical triangle indices.
			if (a.Count != b.Count) return false;
			for (int s = 0; s < a.Count; s++) {
				if (a[s].Count != b[s].Count) return false;
				for (int i = 0; i < a[s].Count; i++) {
					var ua = a[s][i]; var ub = b[s][i];
					if (ua.Kind != ub.Kind || ua.Closed != ub.Closed || ua.P.Length != ub.P.Length
						|| !ua.T.AsSpan().SequenceEqual(ub.T)) return false;
					// Each coordinate, measured from its own body's reference point, may differ by
					// at most eps.
					for (int p = 0; p < ua.P.Length; p += 3)
						if (Math.Abs(ua.P[p] - ta.X - (ub.P[p] - tb.X)) > eps
							|| Math.Abs(ua.P[p + 1] - ta.Y - (ub.P[p + 1] - tb.Y)) > eps
							|| Math.Abs(ua.P[p + 2] - ta.Z - (ub.P[p + 2] - tb.Z)) > eps) return false;
				}
			}
			return true;
		}

		/// <summary>
		/// The first point of the first unit is the reference; the translation between two matched
		/// bodies is the difference of their first points.
		/// </summary>
		private static (double X, double Y, double Z) First(List<List<Unit>> units) { var u = units[0][0]; return (u.P[0], u.P[1], u.P[2]); }

		/// What one body's meshes weigh in the file, the references its conversion would give back left in.
		private long Bytes(List<List<Unit>> units) {
			// The sum of the entity texts that would no longer be needed, used to weigh whether a
			// change makes the file smaller.
			long bytes = 0;
			foreach (var unit in units) foreach (var u in unit) {
				// The unit's own entity text counts first.
				bytes += _s.End[u.Ord] - _s.Start[u.Ord];
				// What its conversion stops referencing, which the guard would otherwise count twice.
				if (u.Kind != Kind.Shell) foreach (int r in RefsOf(u.Ord).Take(1)) { int o = Ord(r); if (o >= 0) bytes += _s.End[o] - _s.Start[o]; }
				else {
					foreach (var (face, bounds) in u.Faces) {
						// A shell's faces, bounds and loops count by their text.
						bytes += _s.End[face] - _s.Start[face];
						foreach (var bound in bounds) bytes += _s.End[bound.Bound] - _s.Start[bound.Bound] + _s.End[bound.Loop] - _s.Start[bound.Loop];
					}
					// Each point of a shell is estimated at 40 bytes, the same rate WriteUnits
					// uses for new point entities.
					bytes += u.PointIds.Length * 40L;
				}
			}
			return bytes;
		}

		/// Repeated bodies sit once, each slot in the drawing it moves to as a mapped body.
		private void Share() {
			Progress("Finding shared bodies");
			// A matching tolerance of 1e-6 metres in file units: with millimetre units (_len
			// 0.001) eps is 0.001.
			double eps = 1e-6 / _len;
			var keyed = new List<(int Rep, List<int> Items, List<List<Unit>> Units, (double X, double Y, double Z) T, ulong Hash)>();
			for (int i = 0; i < _s.Count; i++) {
				// Only representations that are used, and used only by product definition shapes,
				// are candidates.
				if (_s.Type[i] != "IFCSHAPEREPRESENTATION" || !Users(i).Any() || Users(i).Any(x => _s.Type[x] != "IFCPRODUCTDEFINITIONSHAPE")) continue;
				var b = Bodies(i, true);
				if (b is null) continue;
				var args = Args(i).Args;
				// The context, identifier and type must match as text too.
				string head = string.Join(",", args.Take(3));
				var t = First(b.Value.Units);
				keyed.Add((i, b.Value.Items, b.Value.Units, t, Hash(b.Value.Units, b.Value.Style, head, t, eps)));
			}
			// Only hash groups of two or more can share; each group is split further by Same.
			foreach (var group in keyed.GroupBy(r => r.Hash).Where(g => g.Count() > 1)) {
				_ct.ThrowIfCancellationRequested();
				var rest = group.ToList();
				// The first remaining entry takes every match, the matched leave the group, and
				// the rest go round again.
				while (rest.Count > 1) {
					var same = rest[0];
					var matched = rest.Where(r => Same(same.Units, same.T, r.Units, r.T, eps)).ToList();
					rest = rest.Except(matched).ToList();
					if (matched.Count < 2) continue;
					long meshBytes = Bytes(same.Units);
					// Sharing must save more than the mapped items cost: 3 matches of a 300-byte
					// body save 600 against 480 and are shared, while a 200-byte body saves 400
					// and is not.
					if ((matched.Count - 1) * meshBytes <= matched.Count * MappedCost) continue;
					var head = Args(same.Rep).Args;
					// One new map is made per shared body, placed at the origin, drawing a copy of
					// the first representation's head and items.
					_origin = _origin >= 0 ? _origin : Add("IFCCARTESIANPOINT", "(0.,0.,0.)");
					_identity = _identity >= 0 ? _identity : Add("IFCCARTESIANTRANSFORMATIONOPERATOR3D", "$", "$", "#" + _origin, "1.", "$");
					int axis = Add("IFCAXIS2PLACEMENT3D", "#" + _origin, "$", "$");
					int shape = Add("IFCSHAPEREPRESENTATION", head[0], head[1], head[2], head[3]);
					int map = Add("IFCREPRESENTATIONMAP", "#" + axis, "#" + shape);
					foreach (var m in matched) {
						string operatorRef;
						// The first occurrence keeps its own bodies under the new map through the
						// identity operator, so its units stay; the others are dropped.
						if (m.Rep == same.Rep) operatorRef = "#" + _identity;
						else {
							double dx = m.T.X - same.T.X, dy = m.T.Y - same.T.Y, dz = m.T.Z - same.T.Z;
							// The other occurrences are moved by the difference of first points,
							// rounded to nine decimals.
							int point = Add("IFCCARTESIANPOINT", $"({Num(Math.Round(dx, 9))},{Num(Math.Round(dy, 9))},{Num(Math.Round(dz, 9))})");
							int op = Add("IFCCARTESIANTRANSFORMATIONOPERATOR3D", "$", "$", "#" + point, "1.", "$");
							operatorRef = "#" + op;
							foreach (var unit in m.Units) foreach (var u in unit) u.Dropped = true;
						}
						int mi = Add("IFCMAPPEDITEM", "#" + map, operatorRef);
						var (mt, ma) = Args(m.Rep);
						// Each matched representation now draws one mapped item, its type argument
						// set to 'MappedRepresentation'.
						Edit(m.Rep, mt, new List<string>(ma) { [2] = "'MappedRepresentation'", [3] = $"(#{mi})" });
					}
					_r.Shared += matched.Count; _r.SharedBodies++;
				}
			}
			// A dropped body that something still draws, apart from the representations now mapped, stays.
			foreach (var u in _units.Values.Where(u => u.Dropped))
				if (Users(u.Ord).Any(x => !_units.ContainsKey(x) && !_edit.ContainsKey(x) && !DroppedItem(x))) u.Dropped = false;
		}

		/// <summary>
		/// True when an item's bodies were all dropped by sharing.
		/// </summary>
		private bool DroppedItem(int ord) { var us = ItemUnits(ord); return us is not null && us.All(u => u.Dropped); }

		/// Representation maps with the same body: their mapped items point at the first, the others' bodies go.
		private void MergeMaps() {
			// The same tolerance as in Share.
			double eps = 1e-6 / _len;
			var maps = new List<(int Id, List<List<Unit>> Units, ulong Hash)>();
			for (int i = 0; i < _s.Count; i++) {
				if (_s.Type[i] != "IFCREPRESENTATIONMAP") continue;
				var args = Args(i).Args;
				if (args.Count < 2) continue;
				// Argument 1 is the mapped representation; it must be a shape representation used
				// by this map alone.
				int body = Ord(IfcOptimize.ListRefs(args[1]).FirstOrDefault());
				if (body < 0 || _s.Type[body] != "IFCSHAPEREPRESENTATION" || Users(body).Any(x => x != i)) continue;
				var bd = Bodies(body, true);
				if (bd is null) continue;
				// The map origin, described by Deep, and the representation's first three
				// arguments are part of what must match; points are compared at zero offset, so
				// only bodies at the same coordinates merge.
				string head = Deep(Ord(IfcOptimize.ListRefs(args[0]).FirstOrDefault()), 0) + "|" + string.Join(",", Args(body).Args.Take(3));
				maps.Add((i, bd.Value.Units, Hash(bd.Value.Units, bd.Value.Style, head, (0, 0, 0), eps)));
			}
			foreach (var g in maps.GroupBy(m => m.Hash).Where(g => g.Count() > 1)) {
				var rest = g.ToList();
				while (rest.Count > 1) {
					var same = rest[0];
					var matched = rest.Where(r => Same(same.Units, (0, 0, 0), r.Units, (0, 0, 0), eps)).ToList();
					rest = rest.Except(matched).ToList();
					// The first map of each match stays; the others' mapped items are pointed at
					// it.
					foreach (var m in matched.Skip(1)) {
						var users = Users(m.Id).ToList();
						if (users.Count == 0 || users.Any(x => _s.Type[x] != "IFCMAPPEDITEM")) continue; // a map used by anything but mapped items stays
						foreach (int user in users) {
							var (type, ua) = Args(user);
							// Argument 0 of a mapped item is its map.
							Edit(user, type, new List<string>(ua) { [0] = "#" + _s.Id[same.Id] });
						}
						foreach (var unit in m.Units) foreach (var u in unit) u.Dropped = true; // its body leaves with its own map
						_r.MapsMerged++;
					}
				}
			}
		}

		/// What an item is without any identifiers, to tell two bodies apart by their shape alone.
		private string Deep(int ord, int depth) {
			// Past eight levels, or for an unknown ordinal, the text is "?", which keeps every
			// description finite.
			if (ord < 0 || depth > 8) return "?";
			var (type, args) = Args(ord);
			var sb = new System.Text.StringBuilder(type).Append('(');
			foreach (string raw in args) {
				var refs = IfcOptimize.ListRefs(raw);
				// References are replaced by their descriptions joined with '+', so
				// #5=IFCCARTESIANPOINT((0.,0.,0.)) gives "IFCCARTESIANPOINT((0.,0.,0.),)" whatever
				// its id.
				sb.Append(refs.Count == 0 ? raw : string.Join("+", refs.Select(r => Deep(Ord(r), depth + 1)))).Append(',');
			}
			return sb.Append(')').ToString();
		}

		private void Process() {
			// A 1 mm tolerance with millimetre units (_len 0.001) gives 1 file unit.
			double tol = _options.ToleranceMm / 1000.0 / _len; // file units
			// The weld distance is 1e-5 metres in file units, or the tolerance if smaller: 0.01
			// with millimetre units.
			double weld = Math.Min(1e-5 / _len, tol);
			// Rounding is off at zero; 0.5 mm in metre units gives 0.0005.
			double round = _options.RoundMm > 0 ? _options.RoundMm / 1000.0 / _len : 0;

			// Dropped or uneditable bodies are not improved; the rest run in parallel, ordered by
			// index count from largest down.
			var work = _units.Values.Where(u => u.Editable && !u.Dropped).OrderByDescending(u => u.T.Length).ToList();
			int done = 0;
			Progress("Simplifying", 0, work.Count);
			Parallel.ForEach(work, new ParallelOptions { CancellationToken = _ct }, u => {
				Improve(u, tol, weld, round);
				int k = Interlocked.Increment(ref done);
				// Progress is reported once every 64 bodies.
				if ((k & 63) == 0) _progress?.Invoke("Simplifying", k, work.Count);
			});
		}

		private void Improve(Unit u, double tol, double weld, double round) {
			// TrianglesAfter starts equal, so a body with no change keeps its count.
			u.TrianglesAfter = u.TrianglesBefore;
			double[] p = u.P; int[] t = u.T;
			double stray = 0;
			bool changed = false;

			if (round > 0) {
				var q = new double[p.Length];
				// Each coordinate moves by up to half a step, and the point by up to √3 times the
				// largest coordinate change: 0.123 rounded to 0.01 gives 0.12, counted as 0.003 ×
				// √3 ≈ 0.0052.
				for (int i = 0; i < p.Length; i++) { q[i] = Math.Round(p[i] / round) * round; stray = Math.Max(stray, Math.Abs(q[i] - p[i]) * Math.Sqrt(3)); }
				changed |= !q.AsSpan().SequenceEqual(p);
				p = q;
			}

			int[]? weldMap = null;
			double weldStray = 0;
			if (_options.Clean || _options.Simplify) {
				var w = Weld(p, t, weld);
				// A weld reduced the mesh when it has fewer points or fewer triangle indices.
				bool reduced = w.Triangles.Length != t.Length || w.Positions.Length != p.Length;
				// Only with Clean does a reduction count as a change on its own; with Simplify
				// alone the welded mesh is only its input.
				if (_options.Clean && reduced) { u.Cleaned = true; changed = true; stray = Math.Max(stray, w.Stray); }
				if (_options.Clean || reduced) { p = w.Positions; t = w.Triangles; weldMap = w.Map; weldStray = w.Stray; }
			}

			// Only meshes with at least 8 triangles (24 indices) are simplified.
			if (_options.Simplify && t.Length >= 24) {
				var s = Zensaren.Geometry.MeshSimplify.Reduce(p, t, tol);
				// A null result means no simplification; its stray adds to the weld's, and the
				// weld map is cleared because the points were renumbered.
				if (s is not null) { p = s.Positions; t = s.Indices; stray = Math.Max(stray, s.Stray + weldStray); u.Simplified = true; changed = true; weldMap = null; }
			}

			// An unchanged body keeps NewP null, so WriteUnits leaves it alone.
			if (!changed) return;
			u.Stray = stray;

			// A shell that stays a brep: only its loops are cleaned, and only where it owns its faces.
			if (u.Kind == Kind.Shell && !u.Simplified && !(_options.BrepsToFaceSets && Ifc4)) {
				// Rounding, shared faces or a missing weld map leave the shell as it is, since
				// CleanShell rewrites loops with existing point ids alone.
				if (!u.OwnsFaces || weldMap is null || round > 0) { u.Cleaned = false; return; }
				CleanShell(u, weldMap);
				return;
			}
			// The new mesh is stored for WriteUnits to weigh and write.
			u.NewP = p; u.NewT = t; u.TrianglesAfter = t.Length / 3;
		}

		private static (double[] Positions, int[] Triangles, int[] Map, double Stray) Weld(double[] p, int[] t, double tol) {
			// Points fall into grid cells of size tol and each cell's first point stands for the
			// rest: with tol 0.01, x values 0.004 and 0.006 share cell 0, while 0.009 and 0.011
			// fall in cells 0 and 1 and stay apart.
			int n = p.Length / 3;
			var key = new Dictionary<(long, long, long), int>();
			var map = new int[n];
			double stray = 0;
			for (int i = 0; i < n; i++) {
				var k = ((long)Math.Floor(p[3 * i] / tol), (long)Math.Floor(p[3 * i + 1] / tol), (long)Math.Floor(p[3 * i + 2] / tol));
				// Stray records the largest distance from a point to the one it joined.
				if (key.TryGetValue(k, out int first)) { map[i] = first; stray = Math.Max(stray, Dist(p, i, first)); }
				else key[k] = map[i] = i;
			}
			var keepT = new List<int>(t.Length);
			var seen = new HashSet<(int, int, int)>();
			for (int i = 0; i + 2 < t.Length; i += 3) {
				int a = map[t[i]], b = map[t[i + 1]], c = map[t[i + 2]];
				// Triangles with two equal corners, or whose doubled area is at most tol² × 1e-6,
				// are left out.
				if (a == b || b == c || a == c || Area2(p, a, b, c) <= tol * tol * 1e-6) continue;
				// Rotating the smallest index first keeps orientation, so a repeat in any rotation
				// is left out while a reversed copy stays.
				var canon = a < b && a < c ? (a, b, c) : b < c ? (b, c, a) : (c, a, b);
				if (!seen.Add(canon)) continue;
				keepT.Add(a); keepT.Add(b); keepT.Add(c);
			}
			var renum = new int[n];
			Array.Fill(renum, -1);
			var kept = new List<double>();
			var order = new List<int>();
			// Points still used are renumbered in their old order, and unused ones are left out.
			foreach (int v in keepT) if (renum[v] == -1) { renum[v] = -2; order.Add(v); }
			order.Sort();
			for (int i = 0; i < order.Count; i++) { renum[order[i]] = i; kept.Add(p[3 * order[i]]); kept.Add(p[3 * order[i] + 1]); kept.Add(p[3 * order[i] + 2]); }
			var tri = new int[keepT.Count];
			for (int i = 0; i < keepT.Count; i++) tri[i] = renum[keepT[i]];
			// Map holds, per old point, the old index of the point it joined, not the new
			// numbering; CleanShell looks up P and PointIds with it.
			var m = new int[n];
			for (int i = 0; i < n; i++) m[i] = map[i];
			return (kept.ToArray(), tri, m, stray);
		}

		private static double Dist(double[] p, int i, int k) { double x = p[3 * i] - p[3 * k], y = p[3 * i + 1] - p[3 * k + 1], z = p[3 * i + 2] - p[3 * k + 2]; return Math.Sqrt(x * x + y * y + z * z); }
		/// <summary>
		/// Returns the length of the cross product, twice the triangle's area.
		/// </summary>
		private static double Area2(double[] p, int a, int b, int c) { double ux = p[3 * b] - p[3 * a], uy = p[3 * b + 1] - p[3 * a + 1], uz = p[3 * b + 2] - p[3 * a + 2], vx = p[3 * c] - p[3 * a], vy = p[3 * c + 1] - p[3 * a + 1], vz = p[3 * c + 2] - p[3 * a + 2]; double wx = uy * vz - uz * vy, wy = uz * vx - ux * vz, wz = ux * vy - uy * vx; return Math.Sqrt(wx * wx + wy * wy + wz * wz); }

		/// A shell keeps its faces: welded loops are rewritten, faces that collapse or repeat are left out.
		private void CleanShell(Unit u, int[] weldMap) {
			var loops = new Dictionary<int, int[]>();
			var dropped = new HashSet<int>();
			var bounds = new Dictionary<int, List<int>>();
			var seen = new HashSet<string>();
			int kept = 0;
			foreach (var (face, bd) in u.Faces) {
				var bs = new List<int>();
				int[]? outer = null;
				foreach (var bound in bd) {
					var loop = new List<int>();
					// Points are mapped through the weld, consecutive repeats collapse, and a loop
					// that comes back to its first point drops the closing repeats.
					foreach (int i in bound.P) { int v = weldMap[i]; if (loop.Count == 0 || loop[^1] != v) loop.Add(v); }
					while (loop.Count > 1 && loop[0] == loop[^1]) loop.RemoveAt(loop.Count - 1);
					// A collapsed inner bound of a face with several bounds is left out; a
					// collapsed outer or only bound drops the whole face.
					if (loop.Count < 3) { if (!bound.Outer && bd.Count != 1) continue; outer = null; bs.Clear(); break; }
					// Only loops that changed are recorded, as point entity ids for the rewritten
					// IFCPOLYLOOP.
					if (!loop.SequenceEqual(bound.P)) loops[bound.Loop] = loop.Select(v => u.PointIds[v]).ToArray();
					bs.Add(bound.Bound);
					// The outer bound's loop is meshed, else the first kept bound's.
					if (bound.Outer || outer is null) outer = [.. loop];
				}
				if (outer is null || bs.Count == 0) { dropped.Add(face); continue; }
				var mesh2 = new MeshBuilder();
				foreach (int i in outer) mesh2.Add(new Vec3(u.P[3 * i], u.P[3 * i + 1], u.P[3 * i + 2]));
				mesh2.Polygon([.. Enumerable.Range(0, outer.Length)], []);
				// A face whose outer loop meshes to no triangle is dropped too.
				if (mesh2.Triangles.Count == 0) { dropped.Add(face); continue; }
				if (bd.Count == 1) {
					// A single-loop face over the same points as one before it is left out.
					string plane = string.Join(",", outer.Order());
					if (!seen.Add(plane)) { dropped.Add(face); continue; }
				}
				// A face that lost bounds gets its reduced bound list recorded.
				if (bs.Count != bd.Count) bounds[face] = bs;
				kept += mesh2.Triangles.Count;
			}
			// Nothing to rewrite leaves the shell as it was and not counted as cleaned.
			if (loops.Count == 0 && dropped.Count == 0 && bounds.Count == 0) { u.Cleaned = false; return; }
			u.Loops = loops; u.DroppedFaces = dropped; u.FaceBounds = bounds;
			// Only the outer loops' triangles are counted, as the cleaned shell's triangle count.
			u.TrianglesAfter = kept;
		}

		#endregion

		#region Writing

		/// <summary>
		/// Writes a double as a STEP real: non-finite values become 0, and a decimal point is
		/// always present, 3 as "3." and 1E-07 as "1.E-07".
		/// </summary>
		private static string Num(double v) {
			if (!double.IsFinite(v)) v = 0;
			string s = v.ToString("R", CultureInfo.InvariantCulture);
			int e = s.IndexOfAny(['E', 'e']);
			if (e >= 0) { string m = s[..e]; return (m.Contains('.') ? m : m + ".") + "E" + s[(e + 1)..]; }
			return s.Contains('.') ? s : s + ".";
		}

		/// <summary>
		/// The flat values 1 to 6 become "((1.,2.,3.),(4.,5.,6.))".
		/// </summary>
		private static string Coords(double[] p) { var sb = new System.Text.StringBuilder(p.Length * 8); sb.Append('('); for (int i = 0; i < p.Length; i += 3) { if (i > 0) sb.Append(','); sb.Append('(').Append(Num(p[i])).Append(',').Append(Num(p[i + 1])).Append(',').Append(Num(p[i + 2])).Append(')'); } return sb.Append(')').ToString(); }
		/// <summary>
		/// Indices are written 1-based: 0, 1, 2 become "((1,2,3))".
		/// </summary>
		private static string Indices(int[] t) { var sb = new System.Text.StringBuilder(t.Length * 4); sb.Append('('); for (int i = 0; i < t.Length; i += 3) { if (i > 0) sb.Append(','); sb.Append('(').Append(t[i] + 1).Append(',').Append(t[i + 1] + 1).Append(',').Append(t[i + 2] + 1).Append(')'); } return sb.Append(')').ToString(); }

		private string PointListFor(int ownerOrd, double[] p) {
			// The old coordinate list is rewritten when nothing else uses it; otherwise a new one is added.
			var args = Args(ownerOrd).Args;
			// Argument 0 is the face set's point list.
			int older = Ord(IfcOptimize.ListRefs(args.ElementAtOrDefault(0) ?? "").FirstOrDefault());
			string coords = Coords(p);
			// The list is rewritten in place only when it is a 3D point list, used by this owner
			// alone and not edited already.
			if (older >= 0 && _s.Type[older] == "IFCCARTESIANPOINTLIST3D" && Users(older).Count() == 1 && !_edit.ContainsKey(older)) {
				var (type, ea) = Args(older);
				Edit(older, type, [coords, .. ea.Skip(1)]);
				return "#" + _s.Id[older];
			}
			// An IFC4X3 point list carries a second argument, written as "$".
			return "#" + (X3 ? Add("IFCCARTESIANPOINTLIST3D", coords, "$") : Add("IFCCARTESIANPOINTLIST3D", coords));
		}

		/// <summary>
		/// IFC4X3 puts Closed second and the other order puts it third; normals and PnIndex are
		/// written as "$".
		/// </summary>
		private List<string> FaceSetArgs(string pointList, string closed, int[] t) => X3
			? [pointList, closed, "$", Indices(t), "$"]
			: [pointList, "$", closed, Indices(t), "$"];

		private void WriteUnits() {
			Progress("Writing the bodies");
			// A faceted BREP becomes its face set where nothing reaches it but its own list item: a face set is nothing
			// a user wires, a representation of a face set is what the specification allows, and a drawing is the same.
			var convert = _options.BrepsToFaceSets && Ifc4 ? ConvertibleBreps() : [];
			// Dropped bodies are not written; their entities are left for RemoveOrphans.
			foreach (var u in _units.Values) {
				if (u.Dropped) continue;
				switch (u.Kind) {
					case Kind.Tri:
						if (u.NewP == null) break;
						// Without rounding, a new mesh is written only when its text is shorter
						// than the body's and its point list's text now; with rounding it always
						// is.
						if (_options.RoundMm <= 0 && Coords(u.NewP).Length + Indices(u.NewT!).Length >= Bytes([[u]])) break;
						var (triType, triArgs) = Args(u.Ord);
						// Argument 0 gets the point list, argument 3 the triangles, and argument
						// 4, PnIndex, is cleared because the new indices point straight at the new
						// points.
						var ta = new List<string>(triArgs); ta[0] = PointListFor(u.Ord, u.NewP); if (ta.Count > 3) ta[3] = Indices(u.NewT!); if (ta.Count > 4) ta[4] = "$";
						Edit(u.Ord, triType, ta);
						u.Written = true;
						break;
					case Kind.Poly:
						if (u.NewP == null) break;
						// A polygonal set is rewritten only when its new triangles, estimated at
						// four bytes an index, weigh less than it and the faces only it uses;
						// otherwise its counts go back.
						if (Coords(u.NewP).Length + u.NewT!.Length * 4 >= Bytes([[u]]) + RefsOf(u.Ord).Skip(1).Sum(r => { int o = Ord(r); return o >= 0 && Users(o).Count() == 1 ? _s.End[o] - _s.Start[o] : 0L; })) { u.Simplified = u.Cleaned = false; u.TrianglesAfter = u.TrianglesBefore; break; }
						// The polygonal set becomes a triangulated face set with the same Closed
						// text, under the same id.
						Edit(u.Ord, "IFCTRIANGULATEDFACESET", FaceSetArgs(PointListFor(u.Ord, u.NewP), u.Closed, u.NewT!));
						u.Written = true;
						break;
					case Kind.Shell:
						if (u.Loops != null) {
							// Each changed loop is rewritten with its new point ids.
							foreach (var (bound, loop) in u.Loops) { var a0 = Args(bound).Type; Edit(bound, a0, [IfcOptimize.RefList(loop)]); }
							// Faces that lost bounds keep the rest of their arguments with the
							// shorter bound list.
							foreach (var (face, bsc) in u.FaceBounds!) { var (type, ea) = Args(face); Edit(face, type, [IfcOptimize.RefList(bsc.Select(k => _s.Id[k])), .. ea.Skip(1)]); }
							// The shell's face list then leaves out the dropped faces.
							if (u.DroppedFaces!.Count > 0) { var (type, ea) = Args(u.Ord); Edit(u.Ord, type, [IfcOptimize.RefList(IfcOptimize.ListRefs(ea[0]).Where(id => !u.DroppedFaces.Contains(Ord(id)))), .. ea.Skip(1)]); }
							u.Written = true;
						} else if (u.NewP != null) {
							// A shell whose brep is converted is written by the loop below
							// instead.
							if (convert.Count > 0 && Users(u.Ord).Any(convert.Contains)) break; // its brep becomes a face set below
							// The new faces are estimated at 40 bytes a point and 90 a triangle:
							// 100 points and 150 triangles give 17,500.
							long bytes = u.NewP.Length / 3 * 40L + u.NewT!.Length / 3 * 90L;
							if (bytes >= Bytes([[u]])) { u.Simplified = u.Cleaned = false; u.TrianglesAfter = u.TrianglesBefore; break; }
							var pts = new int[u.NewP.Length / 3];
							// Each new point, loop, bound and face is an added entity; the old
							// faces are left for RemoveOrphans.
							for (int i = 0; i < pts.Length; i++) pts[i] = Add("IFCCARTESIANPOINT", $"({Num(u.NewP[3 * i])},{Num(u.NewP[3 * i + 1])},{Num(u.NewP[3 * i + 2])})");
							var faces = new List<int>(u.NewT.Length / 3);
							for (int i = 0; i < u.NewT.Length; i += 3) {
								int line = Add("IFCPOLYLOOP", IfcOptimize.RefList([pts[u.NewT[i]], pts[u.NewT[i + 1]], pts[u.NewT[i + 2]]]));
								// Each triangle becomes a face with one outer bound of orientation
								// .T. over a three-point loop.
								int outer = Add("IFCFACEOUTERBOUND", "#" + line, ".T.");
								faces.Add(Add("IFCFACE", $"(#{outer})"));
							}
							var (type, ea) = Args(u.Ord);
							Edit(u.Ord, type, [IfcOptimize.RefList(faces), .. ea.Skip(1)]);
							u.Written = true;
						}
						break;
				}
			}
			// The faceted breps to convert become face sets in their own place.
			foreach (int rep in convert) {
				// The shell's new mesh, or its mesh welded where it did not change.
				var pick = _units[Ord(IfcOptimize.ListRefs(Args(rep).Args[0]).First())];
				// pick is the unit of the brep's one shell, argument 0, which ConvertibleBreps has
				// checked.
				double[] cp = pick.NewP ?? pick.P;
				int[] ct = pick.NewT ?? pick.T;
				// A mesh that did not change is welded at 1e-9 first, which joins only points
				// sharing a grid cell of that size.
				if (pick.NewP is null) { var welded = Weld(cp, ct, 1e-9); cp = welded.Positions; ct = welded.Triangles; }
				int list = X3 ? Add("IFCCARTESIANPOINTLIST3D", Coords(cp), "$") : Add("IFCCARTESIANPOINTLIST3D", Coords(cp));
				// The brep entity itself becomes the face set and keeps its id, so every reference
				// to it now points at the face set; a closed shell gives Closed .T., others .F.
				Edit(rep, "IFCTRIANGULATEDFACESET", FaceSetArgs("#" + list, _s.Type[pick.Ord] == "IFCCLOSEDSHELL" ? ".T." : ".F.", ct));
				pick.TrianglesAfter = ct.Length / 3;
				pick.Written = true;
				// Representations that called it a Brep now call it a Tessellation.
				foreach (int user in Users(rep).Where(x => _s.Type[x] == "IFCSHAPEREPRESENTATION")) {
					var (type, ea) = Args(user);
					// Only a type argument of 'Brep', in any case, becomes 'Tessellation'.
					if (ea.Count > 2 && ea[2].Trim('\'').Equals("Brep", StringComparison.OrdinalIgnoreCase)) Edit(user, type, [ea[0], ea[1], "'Tessellation'", .. ea.Skip(3)]);
				}
				_r.Converted++;
			}
			// Bodies that were not written get their flags and counts back, so the report counts
			// only written changes.
			foreach (var u in _units.Values) if (!u.Dropped && !u.Written) { u.Simplified = u.Cleaned = false; u.TrianglesAfter = u.TrianglesBefore; }
			_r.TrianglesAfter = _units.Values.Where(u => !u.Dropped).Sum(u => (long)u.TrianglesAfter);
			_r.Simplified = _units.Values.Count(u => u.Written && u.Simplified);
			_r.Cleaned = _units.Values.Count(u => u.Written && u.Cleaned);
			// The largest stray among written bodies, from file units to millimetres; 0 when none
			// was written.
			_r.DeviationMm = _units.Values.Where(u => u.Written).Select(u => u.Stray * _len * 1000).DefaultIfEmpty(0).Max();
		}

		/// A faceted BREP whose one shell is an editable body only it uses, drawn only where a face set may stand.
		private HashSet<int> ConvertibleBreps() {
			var result = new HashSet<int>();
			for (int i = 0; i < _s.Count; i++) {
				// Faceted breps with voids are not converted.
				if (_s.Type[i] != "IFCFACETEDBREP") continue;
				var items = RefsOf(i).Select(Ord).ToList();
				// The brep must cite exactly one thing: an editable shell unit, not dropped, used
				// by this brep alone.
				if (items.Count != 1 || !_units.TryGetValue(items[0], out var u) || !u.Editable || u.Dropped || Users(items[0]).Count() != 1) continue;
				// Shared bodies: only where what else reads the representation can read the face set instead.
				if (Users(i).Any(k => _s.Type[k] is not ("IFCBOOLEANRESULT" or "IFCBOOLEANCLIPPINGRESULT")
					&& (_s.Type[k] != "IFCSHAPEREPRESENTATION" || IfcOptimize.ListRefs(Args(k).Args.ElementAtOrDefault(3) ?? "").Select(Ord).Any(o => o < 0 || _s.Type[o] is not ("IFCFACETEDBREP" or "IFCTRIANGULATEDFACESET" or "IFCPOLYGONALFACESET"))))) continue;
				// It is converted only when each of its users is a boolean result, or a shape
				// representation whose items are all breps or face sets.
				result.Add(i);
			}
			return result;
		}

		/// A shape representation left with no items is taken out of the product shapes that list it beside others.
		private void DropEmptyRepresentations() {
			for (int i = 0; i < _s.Count; i++) {
				if (_s.Type[i] != "IFCSHAPEREPRESENTATION") continue;
				var rp = Args(i).Args;
				// Only an item list that is exactly "()" counts as empty.
				if (rp.Count < 4 || IfcOptimize.ListRefs(rp[3]).Count > 0 || rp[3].Trim() != "()") continue;
				var owners = Users(i).ToList();
				// Every owner must be a product definition shape.
				if (owners.Count == 0 || owners.Any(u => _s.Type[u] != "IFCPRODUCTDEFINITIONSHAPE")) continue;
				// Each owner must list at least two representations, so none is left with an empty
				// list.
				if (owners.Any(u => IfcOptimize.ListRefs(Args(u).Args.ElementAtOrDefault(2) ?? "").Count < 2)) continue;
				foreach (int u in owners) {
					var (type, ea) = Args(u);
					// Argument 2 of a product definition shape is its list of representations.
					Edit(u, type, [ea[0], ea[1], IfcOptimize.RefList(IfcOptimize.ListRefs(ea[2]).Where(id => id != _s.Id[i]))]);
				}
			}
		}

		/// A chain of resources nothing reaches any more is taken away whole, with the paintings and layer entries of what goes.
		private void RemoveOrphans() {
			Progress("Removing what nothing uses");
			int n = _s.Count;
			// count holds the live references to each entity from the copy as it now stands:
			// edited arguments, unedited bytes and added entities.
			var count = new int[n];
			var original = new int[n];
			// Users at the scan, so an entity that had users and lost them all can be told from
			// one never used.
			for (int i = 0; i < n; i++) original[i] = Users(i).Count();
			var buf = new List<int>();
			for (int i = 0; i < n; i++) {
				if (_edit.TryGetValue(i, out var e)) {
					// The type is upper-cased so the annotation argument of an edited entity is
					// found as in the scan.
					buf.Clear(); IfcOptimize.RefsOf(e.Type.ToUpperInvariant(), e.Args, buf);
					foreach (int r in buf) AddLink(r, 1);
				} else foreach (int r in RefsOf(i)) AddLink(r, 1);
			}
			foreach (var (id, type, args) in _added) { buf.Clear(); IfcOptimize.RefsOf(type, args, buf); foreach (int r in buf) AddLink(r, 1); }
			// Without the Orphans option, resources already unused in the source file stay unless
			// this pass edited them.
			bool Removable(int k) => !_removed.Contains(k) && count[k] == 0 && !_s.Rooted[k] && IfcOptimize.Removable.Contains(_s.Type[k])
				&& (_options.Orphans || original[k] > 0 || _edit.ContainsKey(k))
				&& Annotators(k).All(a => _s.Type[a] != "IFCSTYLEDITEM" || count[a] == 0); // an unreferenced painting is dropped with the item it cannot paint
			// Annotation links are not counted, so they never keep an entity alive.
			void AddLink(int r, int d) { if (r < 0) return; int o = Ord(r); if (o >= 0) count[o] += d; }

			var queue = new Queue<int>();
			// Every entity removable now seeds the queue; removing one lowers the counts of what
			// it cites, which may queue those in turn.
			for (int i = 0; i < n; i++) if (Removable(i)) queue.Enqueue(i);
			int removed = 0;
			bool again;
			do {
				while (queue.Count > 0) {
					int k = queue.Dequeue();
					// Counts may have changed since it was queued, so the test runs again.
					if (!Removable(k)) continue;
					_removed.Add(k); removed++;
					buf.Clear();
					// The references released are those of the entity's current text, edited or
					// not.
					if (_edit.TryGetValue(k, out var kept)) IfcOptimize.RefsOf(kept.Type.ToUpperInvariant(), kept.Args, buf); else buf.AddRange(RefsOf(k));
					foreach (int r in buf) {
						if (r < 0) continue;
						int o = Ord(r); if (o < 0) continue;
						count[o]--;
						if (Removable(o)) queue.Enqueue(o);
					}
				}
				// A painting of what went goes too when nothing uses it; a layer keeps what is left of its items.
				again = false;
				// Once the queue empties, each removed entity's annotators are handled; a styled
				// item nothing counts goes and releases its styles, which can refill the queue.
				foreach (int o in _removed.ToList()) foreach (int p in Annotators(o)) {
					if (_removed.Contains(p)) continue;
					var (type, ea) = Args(p);
					if (_s.Type[p] == "IFCSTYLEDITEM") { if (count[p] > 0) continue; _removed.Add(p); removed++;
						buf.Clear(); IfcOptimize.RefsOf("IFCSTYLEDITEM", ea, buf);
						foreach (int r in buf) { if (r < 0) continue; int ox = Ord(r); if (ox < 0) continue; count[ox]--; if (Removable(ox)) { queue.Enqueue(ox); again = true; } }
					} else if (_s.Type[p].StartsWith("IFCPRESENTATIONLAYERASSIGNMENT", StringComparison.Ordinal) && ea.Count > 2) {
						// A layer assignment keeps its remaining items in argument 2, and goes
						// only when none are left and nothing counts it.
						var keep = IfcOptimize.ListRefs(ea[2]).Where(id => { int ox = Ord(id); return ox >= 0 && !_removed.Contains(ox); }).ToList();
						if (keep.Count > 0) Edit(p, type, [ea[0], ea[1], IfcOptimize.RefList(keep), .. ea.Skip(3)]);
						else if (count[p] == 0) { _removed.Add(p); removed++; }
					}
				}
			} while (again || queue.Count > 0);
			// Orphans counts every removal, styled items and layer assignments included.
			_r.Orphans = removed;
		}

		public void Write(Stream output) {
			Progress("Writing the copy");
			// A 1 MiB buffer gathers the many small writes.
			using var o = new BufferedStream(output, 1 << 20);
			// Everything before the first entity is copied as it is.
			o.Write(_bytes, 0, _s.HeaderEnd);
			int previous = _s.HeaderEnd;
			for (int i = 0; i < _s.Count; i++) {
				if ((i & 0xFFFF) == 0) _ct.ThrowIfCancellationRequested();
				// Each entity owns the bytes from its start up to the next entity, so spacing and
				// comments between entities go with the entity before them.
				int next = i + 1 < _s.Count ? _s.Start[i + 1] : _s.DataEnd;
				if (_removed.Contains(i)) { previous = next; continue; }
				if (_edit.TryGetValue(i, out var e)) {
					// An edited entity is written on one line in place of its old text, followed
					// by the bytes that came after it.
					o.Write(Encoding.Latin1.GetBytes($"#{_s.Id[i]}={e.Type}({string.Join(",", e.Args)});"));
					o.Write(_bytes, _s.End[i], next - _s.End[i]);
				} else o.Write(_bytes, _s.Start[i], next - _s.Start[i]);
				previous = next;
			}
			if (_added.Count > 0) {
				var nl = Encoding.ASCII.GetBytes(_nl);
				// The last two bytes before ENDSEC tell whether a line break is needed before the
				// added entities.
				string tail = Encoding.ASCII.GetString(_bytes, Math.Max(_s.HeaderEnd, previous - 2), Math.Min(2, previous - _s.HeaderEnd));
				if (_s.Count > 0 && !tail.EndsWith('\n')) o.Write(nl);
				// Added entities go after the last entity and before ENDSEC, each on its own line.
				foreach (var (id, type, args) in _added) { o.Write(Encoding.Latin1.GetBytes($"#{id}={type}({string.Join(",", args)});")); o.Write(nl); }
			}
			// ENDSEC and everything after it are copied as they are.
			o.Write(_bytes, _s.DataEnd, _bytes.Length - _s.DataEnd);
			o.Flush();
		}

		/// <summary>
		/// A bound with orientation .F. has its loop reversed.
		/// </summary>
		private static int[] OrientedLoop((int Bound, int Loop, int[] P, bool Outer, bool Sense) x) => x.Sense ? x.P : [.. Enumerable.Reverse(x.P)];
	}

	#endregion

	/// A 64-bit hash, of constants of its own and not .NET's representation, for its shapes to keep after a update too.
	private sealed class XxHash {
		/// <summary>
		/// P1, P2 and P3 mix every value, and the state starts from the same value as P3.
		/// </summary>
		private const ulong P1 = 11400714785074694791UL, P2 = 14029467366897019727UL, P3 = 1609587929392839161UL;
		private ulong _h = 1609587929392839161UL;
		/// <summary>
		/// Each value is mixed on its own, then folded into the state, which is rotated by 27 bits,
		/// multiplied and offset, so the order of values matters.
		/// </summary>
		public void Add(long v) { _h ^= Round((ulong)v); _h = (_h << 27 | _h >> 37) * P1 + P3; }
		public void Add(int v) => Add((long)v);
		/// <summary>
		/// The length goes in first, so "ab" then "c" hashes differently from "a" then "bc".
		/// </summary>
		public void Add(string s) { Add(s.Length); foreach (char c in s) Add(c); }
		private static ulong Round(ulong v) { v *= P2; v = (v << 31) | (v >> 33); return v * P1; }
		/// <summary>
		/// Reading Value mixes a copy of the state without changing it, so adding can go on
		/// afterwards.
		/// </summary>
		public ulong Value { get { ulong h = _h ^ (_h >> 33); h *= P2; h ^= h >> 29; h *= P3; return h ^ (h >> 32); } }
	}
}
