using System.Text;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Zensaren.Model;
namespace Zensaren.Ifc;
/// <summary>
/// A STEP physical file, indexed rather than parsed.
///
/// <see cref="Index"/> makes one byte-level pass that builds an id → (offset, type, rooted) table
/// and a per-type id list. Everything after that - a type, a reference, a header entry - parses
/// only what it is asked for.
///
/// <c>Get</c> and <c>OfType</c> can be called from several threads at once: each thread parses
/// with its own scratch tables.
/// </summary>
public sealed class StepFile
{
    readonly byte[] _bytes;
    readonly Index _index;
    /// <summary>The schema, as the file names it - "IFC2X3", "IFC4", "IFC4X3_ADD2", and so forth.</summary>
    public string Schema { get; private set; } = "";
    readonly ConcurrentDictionary<string, List<StepEntity>> _byType = new();

    /// <summary>How deeply values may nest: far past real schemas, a guard against runaway input rather than a semantic limit.</summary>
    public const int MaxDepth = 64;

    StepFile(byte[] bytes, Index index)
    {
        _bytes = bytes;
        _index = index;
        Entities = new EntityTable(this);
    }

    public EntityTable Entities { get; }

    /// <summary>The entity a reference names, parsed from the file on request.</summary>
    public StepEntity? Get(object r) => r is StepRef reference ? Entities.Parse(reference.Id) : null;

    /// <summary>
    /// Every entity of an exact type, in file order, parsed on request, and the list kept with the
    /// file afterwards.
    /// </summary>
    public IEnumerable<StepEntity> OfType(string type) =>
        _index.ByType.TryGetValue(type, out var ids)
            ? _byType.GetOrAdd(type, _ => ids.Select(id => Entities.Parse(id)).ToList()!)
            : [];

    /// <summary>The rooted entities - those with a GlobalId - without parsing anything else.</summary>
    public IEnumerable<StepEntity> Rooted
    {
        get
        {
            if (_rooted != null) return _rooted;
            // The lock is taken only when the list is not yet built; two threads that arrive
            // together build it once, and later reads return the stored list without locking.
            lock (_byType) return _rooted ??= _index.RootedIds().Select(id => Entities.Parse(id)).ToList()!;
        }
    }
    List<StepEntity>? _rooted;
    public int ComplexCount => _index.ByType.TryGetValue(Complex, out var l) ? l.Count : 0;
    /// <summary>
    /// The empty string is the type recorded for a complex instance, since its keyword position
    /// holds '(' and the scanned name is empty.
    /// </summary>
    public const string Complex = "";

    /// <summary>The partial records of a complex entity, by id; <c>null</c> for a simple one or an unknown id.</summary>
    public List<(string Type, List<object?> Args)>? Partials(int id)
    {
        if (!_index.TryGet(id, out var offset, out var type) || type != Complex) return null;
        // The scratch tables are per thread, so concurrent calls never share a Names or Enums
        // dictionary.
        try { return new Parser(_bytes, offset, _bytes.Length, _scratch ??= new()).ComplexParts(); }
        catch (FormatException) { return null; }
    }
    [ThreadStatic] static Scratch? _scratch;

    /// <summary>
    /// A header entity's arguments, straight from the file's HEADER section, not through the id
    /// index, which is built over DATA only.
    /// </summary>
    public List<object?>? Header(string keyword)
    {
        // A keyword that also appears in DATA is accepted only when its first occurrence lies
        // before DATA;, which stops a DATA record being read as a header entry.
        var data = IndexOf(_bytes, "DATA;"u8, 0);             // the header is before it
        var at = IndexOf(_bytes, Encoding.ASCII.GetBytes(keyword + "("), 0);
        if (at < 0 || (data >= 0 && at > data)) return null;
        // Parsing starts just past the keyword, at its '(', so the whole argument list comes back
        // as one list.
        try { return new Parser(_bytes, at + keyword.Length, _bytes.Length, _scratch ??= new()).ParseValue() as List<object?>; }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentOutOfRangeException) { return null; }
    }

    public static StepFile Read(string path) => Read(File.ReadAllBytes(path));

    public static StepFile Read(byte[] bytes)
    {
        // The schema is in the header ("IFC2X3", "IFC4", "IFC4X3_ADD2", …) and rules what its entities
        // mean; the API reads it once, where the bytes are already scanned.
        var schema = "";
        var fs = IndexOf(bytes, "FILE_SCHEMA"u8, 0);
        if (fs >= 0)
        {
            // The schema is the text between the first two apostrophes after FILE_SCHEMA; with
            // fewer than two, it stays empty.
            int q = Array.IndexOf(bytes, (byte)'\'', fs), q2 = q >= 0 ? Array.IndexOf(bytes, (byte)'\'', q + 1) : -1;
            if (q2 > q) schema = Encoding.ASCII.GetString(bytes, q + 1, q2 - q - 1).ToUpperInvariant();
        }
        var data = IndexOf(bytes, "DATA;"u8, 0);
        if (data < 0) throw new FormatException("The file has no DATA section.");
        // Indexing begins after the five bytes of "DATA;".
        return new StepFile(bytes, Index.Build(bytes, data + 5)) { Schema = schema };
    }

    public static StepFile Parse(string text) => Read(Encoding.UTF8.GetBytes(text));

    static int IndexOf(byte[] b, ReadOnlySpan<byte> what, int from)
    {
        var i = b.AsSpan(from).IndexOf(what);
        return i >= 0 ? from + i : -1;
    }

    /// <summary>
    /// An identifier's canonical form - reserved words and entity names are case-insensitive, so
    /// they are kept in upper case, one string per name.
    /// </summary>
    static string Name(ReadOnlySpan<byte> b, Dictionary<string, string> names)
    {
        Span<char> u = stackalloc char[Math.Min(b.Length, 256)];
        // A name longer than 256 bytes is upper-cased without being interned, so only short names
        // share a string.
        if (b.Length > u.Length) return Encoding.ASCII.GetString(b).ToUpperInvariant();
        for (int i = 0; i < b.Length; i++) u[i] = char.ToUpperInvariant((char)b[i]);
        // The span lookup finds an existing name without allocating; a string is made only the
        // first time a name is seen.
        var lookup = names.GetAlternateLookup<ReadOnlySpan<char>>();
        if (lookup.TryGetValue(u, out var s)) return s;
        var canonical = new string(u);
        names[canonical] = canonical;
        return canonical;
    }

    static bool Space(byte c) => c is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n';
    static bool Digit(byte c) => c is >= (byte)'0' and <= (byte)'9';
    static bool Letter(byte c) => c is >= (byte)'a' and <= (byte)'z' or >= (byte)'A' and <= (byte)'Z';

    /// <summary>
    /// The points at which to cut the DATA section into <c>n</c> roughly equal partitions: each cut
    /// is the start of a line that begins with '#' right after a line that ends in ';', so no cut
    /// falls inside a record.
    /// </summary>
    static List<int> Cuts(byte[] b, int from, int n)
    {
        var cuts = new List<int> { from };
        var size = (b.Length - from) / Math.Max(n, 1);
        for (int k = 1; k < n; k++)
        {
            // Each cut starts at least one byte past the last, so two cuts never coincide even
            // when the nominal size is zero or a record is longer than a partition.
            var at = Math.Max(from + k * size, cuts[^1] + 1);
            while (at < b.Length)
            {
                var j = Array.IndexOf(b, (byte)'\n', at);
                if (j < 0) { at = b.Length; break; }        // no further line starts
                var i = j + 1;
                while (i < b.Length && b[i] is (byte)' ' or (byte)'\t' or (byte)'\r') i++;
                var e = j - 1;
                while (e > from && b[e] is (byte)' ' or (byte)'\t' or (byte)'\r') e--;
                // A cut needs both a '#' at a line start and a ';' ending the line before, so a
                // line inside a long record that happens to begin with '#' is not taken for a
                // record start.
                if (i < b.Length && b[i] == (byte)'#' && b[e] == (byte)';') { at = i; break; }
                at = j + 1;
            }
            // When no record start is found before the end, the remaining cuts are dropped; the
            // list then has fewer partitions than asked for but still ends at b.Length.
            if (at >= b.Length) break;
            cuts.Add(at);
        }
        cuts.Add(b.Length);
        return cuts;
    }

    /// <summary>Decode a STEP string: apostrophes are ''-escaped, and \X2\…\X0\ carries UTF-16BE.</summary>
    public static string Decode(string s) => StepText.Decode(s);

    /// <summary>An entity id → where its record is, built in one pass.</summary>
    sealed class Index
    {
        // A dense id → offset table when the ids are dense, and a sparse one when they are not:
        // a dense array costs an int per id up to the largest, whether or not a record sits in
        // the slot.
        readonly int[]? _offsetByIdPlus1;   // zero = no record (offsets are stored +1)
        readonly Dictionary<int, (int Offset, int Type, bool Rooted)>? _sparse;
        readonly List<int>? _sparseIds;
        public int Count { get; private set; }
        public readonly List<string> TypeNames = [];
        public readonly Dictionary<string, List<int>> ByType = [];
        readonly int[]? _typeById;
        readonly bool[]? _rootedById;

        Index(int maxId, int count)
        {
            // The dense tables cost three arrays of maxId + 1 entries, so they are used only while
            // the largest id stays within four slots per record plus a fixed million; e.g. 10,000
            // records with ids up to 1,040,000 stay dense, and one id of 2,000,000 makes the table
            // sparse.
            if (maxId <= 4L * count + 1000000L)
            {
                _offsetByIdPlus1 = new int[maxId + 1]; _typeById = new int[maxId + 1]; _rootedById = new bool[maxId + 1];
            }
            else { _sparse = []; _sparseIds = []; }
        }

        /// <summary>
        /// One pass, in parallel: the file is cut into roughly equal partitions at points where a
        /// record starts, each partition is scanned alone into its own table, and the tables are
        /// joined once - so the id table is one allocation rather than one per partition. An IFC
        /// names a few hundred entity types, so the dictionary work after the scan is trivial.
        /// </summary>
        public static Index Build(byte[] b, int from)
        {
            // Files under 8 MiB are scanned as one partition, because splitting them would cost
            // more than it saves; larger ones get four partitions per processor so that uneven
            // partitions still keep every core busy.
            var cuts = Cuts(b, from, b.Length < 8 << 20 ? 1 : Environment.ProcessorCount * 4);
            var parts = new (List<Entry> Entries, List<string> Types)[cuts.Count - 1];
            if (parts.Length == 1) parts[0] = Scan(b, cuts[0], cuts[1]);
            else try { Parallel.For(0, parts.Length, k => { parts[k] = Scan(b, cuts[k], cuts[k + 1]); }); }
            catch (AggregateException x) when (x.InnerExceptions[0] is FormatException f) { ExceptionDispatchInfo.Throw(f); }
            int count = 0, maxId = 0;
            foreach (var (entries, _) in parts) { count += entries.Count; foreach (var e in entries) maxId = Math.Max(maxId, e.Id); }
            var index = new Index(maxId, count);
            var typeOf = new Dictionary<string, int>();
            foreach (var (entries, names) in parts)
            {
                // Each partition numbers its types from zero in the order it meets them, so its
                // local numbers are mapped to the one global numbering before any entry is stored.
                var map = new int[names.Count];             // local type → global type id
                for (int i = 0; i < names.Count; i++)
                {
                    if (!typeOf.TryGetValue(names[i], out var g))
                    {
                        g = index.TypeNames.Count;
                        typeOf[names[i]] = g;
                        index.TypeNames.Add(names[i]);
                        index.ByType[names[i]] = [];
                    }
                    map[i] = g;
                }
                // Partitions are joined in order 0, 1, …, which is what keeps each type's id list
                // in file order.
                foreach (var e in entries) index.Put(e.Id, e.Offset, map[e.Type], e.Rooted);
            }
            return index;
        }

        // Ids are added to their type's list in file order: the partitions are appended 0, 1, …,
        // so the order is the file's, with no sort at all.
        void Put(int id, int offset, int type, bool rooted)
        {
            if (_offsetByIdPlus1 != null)
            {
                // A record whose id is already present is counted once and the later record wins
                // the slot, while its id is still appended to the type list again.
                if (_offsetByIdPlus1[id] == 0) Count++;
                _offsetByIdPlus1[id] = offset + 1;
                _typeById![id] = type;
                _rootedById![id] = rooted;
            }
            else
            {
                if (!_sparse!.ContainsKey(id)) { Count++; _sparseIds!.Add(id); }
                _sparse[id] = (offset, type, rooted);
            }
            ByType[TypeNames[type]].Add(id);
        }

        public bool TryGet(int id, out int offset, out string type)
        {
            if (_offsetByIdPlus1 != null)
            {
                if (id >= 0 && id < _offsetByIdPlus1.Length && _offsetByIdPlus1[id] != 0)
                { offset = _offsetByIdPlus1[id] - 1; type = TypeNames[_typeById![id]]; return true; }
            }
            else if (_sparse!.TryGetValue(id, out var s)) { offset = s.Offset; type = TypeNames[s.Type]; return true; }
            offset = -1; type = ""; return false;
        }

        public IEnumerable<int> Ids()
        {
            if (_offsetByIdPlus1 != null)
            {
                for (int id = 0; id < _offsetByIdPlus1.Length; id++) if (_offsetByIdPlus1[id] != 0) yield return id;
            }
            else foreach (var id in _sparseIds!.Order()) yield return id;
        }
        public IEnumerable<int> RootedIds()
        {
            if (_rootedById != null)
            {
                for (int id = 0; id < _rootedById.Length; id++) if (_rootedById[id]) yield return id;
            }
            else foreach (var id in _sparseIds!.Order()) if (_sparse![id].Rooted) yield return id;
        }

        readonly record struct Entry(int Id, int Offset, int Type, bool Rooted);

        /// <summary>
        /// Index a byte range, stopping at <c>ENDSEC</c> - names resolved against a per-partition
        /// table, so the body never allocates a string for a name it has already seen. A record
        /// whose first attribute is a 22-character string - an IFC GlobalId - is flagged rooted,
        /// so later passes can find those entities without parsing anything to find out which.
        /// </summary>
        static (List<Entry> Entries, List<string> Types) Scan(byte[] b, int from, int end)
        {
            var list = new List<Entry>();
            var seen = new List<string>();
            var idx = new Dictionary<string, int>();
            var scratch = new Dictionary<string, string>();
            int i = from;
            while (i < end)
            {
                if (Space(b[i])) { i++; continue; }
                if (b[i] == '/' && i + 1 < b.Length && b[i + 1] == '*')
                {
                    var close = IndexOf(b, "*/"u8, i + 2);
                    i = close < 0 ? b.Length : close + 2;
                    continue;
                }
                // A comment is skipped before this check, so an ENDSEC written inside a comment
                // does not stop the scan.
                bool section = b.AsSpan(i).StartsWith("ENDSEC"u8);
                if (section) break;
                if (b[i] != (byte)'#')
                {
                    var semi = Array.IndexOf(b, (byte)';', i);   // DATA consists of entities, end of story
                    i = semi < 0 ? b.Length : semi + 1;
                    continue;
                }
                int record = i++;
                long idValue = 0;
                while (i < b.Length && Digit(b[i]) && idValue <= int.MaxValue) idValue = idValue * 10 + (b[i++] - '0');
                if (idValue > int.MaxValue) throw new FormatException($"STEP: an entity id too large at byte {record}.");
                while (i < b.Length && Space(b[i])) i++;
                // The '=' is optional here; the scan only indexes, and NextEntity still requires
                // it when the record is parsed.
                if (i < b.Length && b[i] == '=') i++;
                while (i < b.Length && Space(b[i])) i++;
                int ns = i;
                while (i < b.Length && (Letter(b[i]) || Digit(b[i]) || b[i] == '_')) i++;
                var type = Name(b.AsSpan(ns, i - ns), scratch);
                // Names are interned per partition, so the same type name is one string within a
                // partition and costs no allocation after its first occurrence.
                if (!idx.TryGetValue(type, out var t)) { t = seen.Count; idx[type] = t; seen.Add(type); }
                while (i < b.Length && Space(b[i])) i++;
                bool rooted = false;
                if (i < b.Length && b[i] == '(')                 // a 22-character first string: a GlobalId
                {
                    int p = i + 1; while (p < b.Length && Space(b[p])) p++;
                    // The quote at p + 23 and no quote in the 22 bytes between make exactly 22
                    // characters of content, e.g. #5=IFCWALL('0123456789abcdefghijkl',…) is
                    // rooted; an escaped '' inside the string disqualifies it.
                    if (p + 23 < b.Length && b[p] == '\'' && b[p + 23] == '\'' && b.AsSpan(p + 1, 22).IndexOf((byte)'\'') < 0) rooted = true;
                }
                // The flag flips on every apostrophe, so an escaped '' flips it twice and leaves
                // it unchanged; a ';' inside a string never ends the record.
                bool hex = false;                                 // the end is the first unquoted ';'
                while (i < b.Length) { var c = b[i++]; if (c == '\'') hex = !hex; else if (c == ';' && !hex) break; }
                list.Add(new((int)idValue, record, t, rooted));
            }
            return (list, seen);
        }
    }

    /// <summary>
    /// Entities addressed by id, parsed from the bytes on demand and not retained - nothing that
    /// walks the file needs more than the records it is standing on.
    /// </summary>
    public sealed class EntityTable : IReadOnlyDictionary<int, StepEntity>
    {
        StepFile f;
        public EntityTable(StepFile file) => f = file;

        public StepEntity? Parse(int id)
        {
            if (!f._index.TryGet(id, out var offset, out var type)) return null;
            return new Parser(f._bytes, offset, f._bytes.Length, _scratch ??= new()).NextEntity(type);
        }
        public StepEntity this[int id] => Parse(id) ?? throw new KeyNotFoundException($"No entity #{id}.");
        public bool ContainsKey(int id) => f._index.TryGet(id, out _, out _);
        /// <summary>
        /// The value is null when the id is unknown; the return value says which.
        /// </summary>
        public bool TryGetValue(int id, out StepEntity value) { value = Parse(id)!; return value != null; }
        public int Count => f._index.Count;
        public IEnumerable<int> Keys => f._index.Ids();
        public IEnumerable<StepEntity> Values => f._index.Ids().Select(id => Parse(id)!);
        public IEnumerator<KeyValuePair<int, StepEntity>> GetEnumerator() =>
            f._index.Ids().Select(id => new KeyValuePair<int, StepEntity>(id, Parse(id)!)).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Names and enumeration values a parser has already turned into objects, kept per thread.</summary>
    sealed class Scratch
    {
        public readonly Dictionary<string, string> Names = [];
        public readonly Dictionary<string, StepEnum> Enums = [];
    }

    /// <summary>The STEP value grammar, byte by byte.</summary>
    sealed class Parser
    {
        readonly byte[] s;
        int end;                 // the region being read
        readonly Scratch scratch;
        int i;
        public Parser(byte[] s, int i, int end, Scratch scratch) { this.s = s; this.end = end; this.scratch = scratch; this.i = i; }

        void Skip()
        {
            while (i < s.Length)
            {
                if (Space(s[i])) { i++; continue; }
                if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '*')      // comments are allowed anywhere
                {
                    var close = IndexOf(s, "*/"u8, i + 2);
                    i = close < 0 ? s.Length : close + 2;
                    continue;
                }
                break;
            }
        }

        /// <summary>One argument value: a list, a string, a number, an enumeration, or a reference.</summary>
        public object? ParseValue() => Value(0);

        /// <summary>Skip to the next record and return it, or null at the end of the section or file.</summary>
        public StepEntity? NextEntity(string? type = null)
        {
            for (; ; )
            {
                Skip();
                // The stop at end or ENDSEC is checked after skipping space and comments, so
                // trailing whitespace before ENDSEC still ends the section.
                if (i >= end || s.AsSpan(i).StartsWith("ENDSEC"u8)) return null;
                if (s[i] == '#') break;
                // Not a #id - something we do not recognise; step past the record so we cannot loop.
                var semi = Array.IndexOf(s, (byte)';', i);
                // A run with no further ';' moves to the end of the file, so the loop always makes
                // progress.
                i = semi < 0 ? s.Length : semi + 1;
            }
            i++;
            int id = Id();
            try
            {
                Skip(); Expect('='); Skip();
                var keyword = Keyword();
                Skip();
                // An empty keyword followed by '(' marks a complex instance; its partials are
                // parsed only to check the syntax, and the entity carries no arguments.
                if (keyword.Length == 0 && At() == '(')
                {
                    // Complex entity instance - #id=(A(...)B(...)): the type is the combination of
                    // the partial records. See StepFile.Partials.
                    Partials(); Skip(); Expect(';');
                    return new StepEntity(id, Complex, []);
                }
                if (Value(0) is not List<object?> args) throw new FormatException("its attributes are not a list.");
                Skip(); Expect(';');
                // The indexed type is preferred over the keyword read here, so the type always
                // matches the index table.
                return new StepEntity(id, type ?? keyword, args);
            }
            catch (FormatException e) { throw new FormatException($"STEP #{id}: {e.Message}", e); }
        }
        /// <summary>A complex entity instance's partial records: a parenthesised run of keywords, each with its attribute list.</summary>
        List<(string Type, List<object?> Args)> Partials()
        {
            var parts = new List<(string, List<object?>)>();
            Expect('(');
            for (; ; )
            {
                Skip();
                if (At() == ')') { i++; return parts; }
                if (!Letter(At())) throw new FormatException($"a partial record expected at byte {i}.");
                var t = Keyword(); Skip();
                // Partials start at depth 1, since they already sit one level inside the outer
                // parentheses.
                if (Value(1) is not List<object?> a) throw new FormatException("a partial record's attributes are not a list.");
                parts.Add((t, a));
            }
        }

        /// <summary>The partial records of the complex entity instance the parser stands at.</summary>
        public List<(string, List<object?>)> ComplexParts()
        {
            Skip(); Expect('#'); Id(); Skip(); Expect('=');
            Skip();
            return Partials();
        }

        void Expect(char c) { if (i >= s.Length || s[i] != c) throw new FormatException($"'{c}' expected at byte {i}."); i++; }

        int Id()
        {
            var start = i;
            while (i < s.Length && Digit(s[i])) i++;
            if (!int.TryParse(s.AsSpan(start, i - start), System.Globalization.CultureInfo.InvariantCulture, out var id))
                throw new FormatException($"STEP: no entity id at byte {start} (or one too large).");
            return id;
        }

        byte At() => i < s.Length ? s[i] : throw new FormatException("the file ends inside an entity.");

        string Keyword()
        {
            int start = i;
            while (i < s.Length && (Letter(s[i]) || Digit(s[i]) || s[i] == '_')) i++;
            return Name(s.AsSpan(start, i - start), scratch.Names);
        }

        object? Value(int depth)
        {
            // Depth grows by one per nested list or typed value, so deeply nested input fails with
            // a FormatException instead of overflowing the stack.
            if (depth > MaxDepth) throw new FormatException($"values nested deeper than {MaxDepth}.");
            Skip();
            switch (At())
            {
                case (byte)'(':
                {
                    i++;
                    var list = new List<object?>();
                    Skip();
                    if (At() == ')') { i++; return list; }
                    for (; ; )
                    {
                        list.Add(Value(depth + 1));
                        Skip();
                        if (At() == ',') { i++; continue; }
                        Expect(')');
                        return list;
                    }
                }
                case (byte)'$':
                    i++;
                    return null;                                    // unset
                case (byte)'*':
                    i++;
                    return null;                                    // derived
                case (byte)'#':
                    i++;
                    return new StepRef(Id());
                case (byte)'\'':
                    return Str();
                case (byte)'.':
                {
                    var start = i + 1;
                    int j = start;
                    while (j < s.Length && (Letter(s[j]) || Digit(s[j]) || s[j] == '_')) j++;
                    if (j >= s.Length || s[j] != '.') throw new FormatException($"an enumeration at byte {i} has no closing '.'.");
                    var name = Name(s.AsSpan(start, j - start), scratch.Names);
                    i = j + 1;
                    // Enumeration values are shared per thread, so the same name read twice on one
                    // thread gives the same StepEnum object.
                    if (!scratch.Enums.TryGetValue(name, out var e)) scratch.Enums[name] = e = new StepEnum(name);
                    return e;
                }
                case (byte)'"':
                {
                    // A binary: hex digits between double quotes.
                    var end = Array.IndexOf(s, (byte)'"', i + 1);
                    // The closing quote must fall within the region being read, so a binary cannot
                    // run past it.
                    if (end < 0 || end > this.end) throw new FormatException($"a binary at byte {i} has no closing '\"'.");
                    var hex = Encoding.ASCII.GetString(s, i + 1, end - i - 1);
                    i = end + 1;
                    return hex;
                }
                default:
                    if (Letter(At()))
                    {
                        // A typed value, as in IFCLABEL('…').
                        var type = Keyword();
                        Skip();
                        Expect('(');
                        Skip();
                        // An empty typed value gives null, and its type name is not kept.
                        if (At() == ')') { i++; return null; }       // an empty select
                        var inner = Value(depth + 1);
                        Skip();
                        Expect(')');
                        return new StepTyped(type, inner);
                    }
                    return Number();
            }
        }

        object? Number()
        {
            // A number: 1., .5, 3.14E-2, -7: delimited by a following ',' or ')'.
            int start = i;
            while (i < s.Length && (Digit(s[i]) || s[i] is (byte)'+' or (byte)'-' or (byte)'.' or (byte)'E' or (byte)'e')) i++;
            var text = s.AsSpan(start, i - start);
            // A STEP number with no decimal point or exponent is an INTEGER, and it stays one: a
            // double cannot carry an integer above 2^53.
            if (text.IndexOfAny((byte)'.', (byte)'E', (byte)'e') < 0 &&
                long.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n))
                return n;
            if (double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d))
                return d;
            // Anything that is neither a long nor a double, including an empty run of number
            // characters, fails here.
            throw new FormatException($"no value at byte {start}.");
        }

        /// <summary>Strings are decoded as strict UTF-8; bytes that are not UTF-8 - Latin-1, as older files carry -
        /// fall back to Latin-1 rather than turning into replacement characters.</summary>
        static readonly UTF8Encoding Strict = new(false, true);
        string Str()
        {
            i++;
            int start = i;
            bool apostrophe = false;
            for (; ; )
            {
                if (i >= s.Length) throw new FormatException("STEP: a string runs to the end of the file.");
                if (s[i] == '\'')
                {
                    // A doubled apostrophe is kept in the raw span and collapsed only after
                    // decoding, so the byte-level scan never misreads it as the end of the string.
                    if (i + 1 < s.Length && s[i + 1] == '\'') { apostrophe = true; i += 2; continue; }
                    break;
                }
                i++;
            }
            var raw = s.AsSpan(start, i - start);
            i++;
            string text;
            try { text = Strict.GetString(raw); }
            catch (DecoderFallbackException) { text = Encoding.Latin1.GetString(raw); }
            if (apostrophe) text = text.Replace("''", "'");
            // Decode runs last, after the apostrophes are collapsed, so any \X2\…\X0\ escapes are
            // read from plain text.
            return Decode(text);
        }
    }
}
