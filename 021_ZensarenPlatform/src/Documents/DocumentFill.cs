/*
 * Turns a document entity's stored body (a JSON page, a block array and input slots) into filled
 * blocks for drawing, using values from the current model. The public static methods collect
 * fields and collections from every IDocumentFields service. Fill and FillPart then build a
 * private Filler, which loads one merged field map, reads the page and walks the block array
 * recursively. The Filler keeps a stack of scopes, each an alias with one record's values, which
 * repeat blocks and Enter push. Every reference, table, view, boundary, collection or input that
 * cannot be resolved is recorded once in Missing, in the order first met.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Documents;
using Zensaren.Model;

namespace Zensaren.Platform.Documents;

/// Binds a <see cref="DocBlock"/> tree to one document entity: paper and
/// field values are read, field references are resolved through every
/// registered <see cref="IDocumentFields"/> provider, and misses are
/// collected so the editor can offer defaults.
public static class DocumentFill
{
    /// Reference paper metrics in millimetres, portrait.
    public static readonly Dictionary<string, (double W, double H)> Papers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A4"] = (210, 297), ["A3"] = (297, 420), ["A5"] = (148, 210),
        ["Letter"] = (215.9, 279.4), ["Legal"] = (215.9, 355.6)
    };

    /// The drawing's units and area rounding, the document's language
    /// ("ro" when it has none), and the drawing's date format.
    public static DocFormat FormatOf(IModelView m, Entity doc)
    {
        StyleBook book = DraftingResources.Book(m);
        string lang = doc.Str("lang");
        // An empty lang string counts as absent, the same as null, so both fall back to "ro".
        return new DocFormat(lang is { Length: > 0 } ? lang : "ro", book.Units, book.AreaRounding)
            { DateFormat = book.DateFormat, Book = book, Datum = LevelDatum.Of(m, null, null) };
    }

    /// Every field every provider offers for the context, first key wins.
    public static List<DocField> AllFields(IQueryContext q, DocFormat f)
    {
        // Keys compare case-insensitively, so "Project.Name" from a later provider is dropped when
        // an earlier one gave "project.name". A provider that throws one of the kinds Safe
        // catches, or returns null, adds nothing and does not stop the others.
        List<DocField> list = [];
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (IDocumentFields provider in q.Services.All<IDocumentFields>())
            foreach (DocField field in Safe(() => provider.Fields(q, f)?.ToList()) ?? [])
                if (seen.Add(field.Key))
                    list.Add(field);
        return list;
    }

    /// Every collection every provider offers for the context, first key wins.
    public static List<DocCollection> AllCollections(IQueryContext q)
    {
        List<DocCollection> list = [];
        // Unlike AllFields, keys compare case-sensitively here, and Collections is read without
        // the Safe guard, so an exception from a provider reaches the caller.
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (IDocumentFields p in q.Services.All<IDocumentFields>())
            foreach (DocCollection c in p.Collections)
                if (seen.Add(c.Key)) list.Add(c);
        return list;
    }

    /// Every record of a collection, from every provider that publishes it,
    /// merged by `id` in provider order.
    public static List<Dictionary<string, string>> Items(IQueryContext q, string collection, DocFormat f)
    {
        // Two passes. Providers that publish the collection supply the records, and other
        // providers can only add missing keys to records with a matching id.
        IReadOnlyList<IDocumentFields> ps = q.Services.All<IDocumentFields>();
        List<Dictionary<string, string>> all = [];
        // Each record is copied into a case-insensitive dictionary, so later lookups such as "id"
        // or a where field ignore case.
        foreach (IDocumentFields p in ps.Where(p => p.Collections.Any(c => c.Key == collection)))
            all.AddRange((Safe(() => p.Items(q, collection, f)?.ToList())
                          ?? [])
                .Select(i => new Dictionary<string, string>(i, StringComparer.OrdinalIgnoreCase)));
        // Indexes each id to its first record. Records without an id stay in the result but cannot
        // be enriched, and later duplicates of an id are kept but never receive added keys.
        Dictionary<string, Dictionary<string, string>> merged = all.Where(i => i.ContainsKey("id"))
            .GroupBy(i => i["id"])
            .ToDictionary(g => g.Key, g => g.First());
        // Example: a publisher gives {id:"3", name:"Room"} and another provider gives {id:"3",
        // name:"X", area:"12"}. TryAdd keeps the publisher's name, so the result is {id:"3",
        // name:"Room", area:"12"}. Records with ids the publishers never gave are dropped.
        foreach (IDocumentFields p in ps.Where(p => p.Collections.All(c => c.Key != collection)))
            foreach (var item in Safe(() => p.Items(q, collection, f)?.ToList())
                                 ?? [])
                if (item.TryGetValue("id", out string? id) && merged.TryGetValue(id, out Dictionary<string, string>? target))
                    foreach ((string k, string v) in item)
                        target.TryAdd(k, v);
        // The merge targets are the same dictionary objects held in all, so the keys added above
        // show up in the returned list.
        return all;
    }

    /// <summary>
    /// Turns only the listed exception kinds into null, and any other exception propagates. Callers
    /// treat null as an empty result.
    /// </summary>
    private static T? Safe<T>(Func<T?> f) where T : class
    {
        try { return f(); }
        catch (Exception e) when (e is ModelException or InvalidOperationException or ArgumentException
            or KeyNotFoundException or NullReferenceException)
        { return null; }
    }

    /// The document's own fields, which shadow every provider's.
    public static IEnumerable<DocField> OwnFields(Entity doc) =>
    [
        new DocField("document.name", "Document name", doc.Name),
        new DocField("document.revision", "Document revision", doc.Str("revision")),
        new DocField("document.status", "Document status", doc.Str("status")),
        new DocField("document.template", "Template", doc.Str("templateTitle") ?? doc.Str("template"))
    ];

    /// The body filled from the current model, plus the values that
    /// could not be filled so the editor can offer defaults before saving.
    public static (FilledDocument Document, IReadOnlyList<string> Missing) Fill(IQueryContext q, Entity doc)
    {
        // The format is built first because both the field map and the number formatting depend on
        // the language and units.
        DocFormat f = FormatOf(q.Model, doc);
        Filler filler = new(q, doc, f);
        // Page also fills the header and footer, so their unresolved references are recorded in
        // Missing before any body block.
        DocPage page = filler.Page(doc.Attrs["page"] as JsonObject);
        // Must be set before Blocks so that images are sized to this page's text width rather than
        // the A4 default.
        filler.TextWidth = page.TextWidth;
        // An empty root path gives top-level blocks the paths "0", "1" and so on, which become
        // part of image keys.
        var blocks = filler.Blocks((doc.Attrs["blocks"] as JsonArray) ?? [], "");
        JsonObject info = ProjectInfo.Of(q.Model);
        // The author falls back to the designer, then to an empty string.
        DocMeta meta = new((string?)info["author"] ?? (string?)info["designer"] ?? "",
            doc.Str("templateTitle") ?? "", doc.Str("revision") ?? "", doc.Str("status") ?? "", f.Lang);
        return (new FilledDocument(doc.Name, page, blocks, meta), filler.Missing);
    }

    /// The values a body part's blocks read: its scopes only, missing
    /// included. Used by the full-page sheet view of the part.
    public static (List<DocBlock> Blocks, IReadOnlyList<string> Missing, Dictionary<string, string> Values, List<int> Counts) FillPart(
        IQueryContext q, Entity doc, JsonArray blocks, IReadOnlyList<DocScope> scopes)
    {
        // The page is read here only for its text width. Its header and footer are still run, so
        // their misses are included in Missing.
        Filler filler = new(q, doc, FormatOf(q.Model, doc));
        filler.TextWidth = filler.Page(doc.Attrs["page"] as JsonObject).TextWidth;
        // Scopes are entered in order and never removed, so the blocks see all of them, with later
        // ones shadowing earlier ones that share an alias. Each count is the number of matching
        // records, or -1 for an unknown collection.
        List<int> counts = scopes.Select(s => filler.Enter(s.Collection, s.As, s.Where, s.Index)).ToList();
        // The tuple is evaluated left to right, so ScopeValues runs after Blocks. Repeat pops its
        // own scopes, so only the entered scopes remain.
        return (filler.Blocks(blocks, "part"), filler.Missing, filler.ScopeValues(), counts);
    }

    /// The document's input slots with their current values: the declared
    /// slots first, in their order, then a value filed for a key the
    /// declaration has since left out.
    public static List<(DocInput Input, string Value)> Inputs(Entity doc)
    {
        JsonObject? values = doc.Attrs["inputs"] as JsonObject;
        List<DocInput> defined = (doc.Attrs["inputDefs"] as JsonArray)?
            .Select(DocInput.From).OfType<DocInput>().ToList() ?? [];
        // A filed value wins over the declared default.
        List<(DocInput, string)> result = defined.Select(d => (d, (string?)values?[d.Key] ?? d.Default)).ToList();
        // Keys filed without a declaration are appended in the JSON object's order, each built
        // from its key alone.
        foreach ((string key, JsonNode? value) in values ?? new JsonObject())
            if (defined.All(d => d.Key != key))
                result.Add((new DocInput(key, key, true, null, null), (string)value!));
        return result;
    }

    /// <summary>
    /// Holds the state for one fill: the flat field map, a per-collection record cache, the scope
    /// stack and the missing list. A Filler is used for one document and then discarded.
    /// </summary>
    private sealed class Filler
    {
        private readonly IQueryContext _q;
        private readonly Entity _doc;
        private readonly DocFormat _f;
        /// <summary>
        /// The merged flat field map, case-insensitive. Document fields come first, so they shadow
        /// the providers' fields.
        /// </summary>
        private readonly Dictionary<string, string> _fields;
        /// <summary>
        /// Caches each collection's records for this Filler's lifetime, so repeating over the same
        /// collection asks the providers only once.
        /// </summary>
        private readonly Dictionary<string, List<Dictionary<string, string>>> _items = [];
        /// <summary>
        /// The scope stack, innermost last. Value searches it from the end.
        /// </summary>
        private readonly List<(string AsName, IReadOnlyDictionary<string, string> Values)> _scopes = [];
        private readonly List<string> _missing = [];
        /// <summary>
        /// Uses the default comparer, so references that differ only in case are each recorded.
        /// </summary>
        private readonly HashSet<string> _seen = [];
        /// <summary>
        /// AllCollections has already removed duplicate keys under the same ordinal comparison, so
        /// ToDictionary cannot meet a duplicate.
        /// </summary>
        private readonly IReadOnlyDictionary<string, DocCollection> _collections;

        public Filler(IQueryContext q, Entity doc, DocFormat f)
        {
            _q = q;
            _doc = doc;
            _f = f;
            _fields = Load(q, doc, f);
            _collections = AllCollections(q).ToDictionary(c => c.Key);
            // The A4 width applies until the caller sets the width from the document's page.
            TextWidth = DocPage.A4.TextWidth;
        }

        public double TextWidth { get; set; }

        public IReadOnlyList<string> Missing => _missing;

        private static Dictionary<string, string> Load(IQueryContext q, Entity doc, DocFormat f)
        {
            Dictionary<string, string> m = new(StringComparer.OrdinalIgnoreCase);
            // TryAdd keeps the first value for a key, which is what lets OwnFields shadow the
            // providers.
            foreach (DocField field in OwnFields(doc).Concat(AllFields(q, f)))
                m.TryAdd(field.Key, field.Value);
            return m;
        }

        private void Miss(string key)
        {
            if (_seen.Add(key))
                _missing.Add(key);
        }

        /// <summary>
        /// Resolves a reference against the innermost scope whose alias prefixes the key. That
        /// scope alone decides, even when it lacks the field: the search does not fall back to
        /// outer scopes or to the field map. Blank values count as unresolved.
        /// </summary>
        private string? Value(string key)
        {
            for (int i = _scopes.Count - 1; i >= 0; i--)
            {
                (string asName, IReadOnlyDictionary<string, string> v) = _scopes[i];
                if (!key.StartsWith(asName + ".", StringComparison.OrdinalIgnoreCase))
                    continue;
                string tail = key[(asName.Length + 1)..];
                // Example: with scope ("room", {area:"12"}), "room.area" gives "12", while
                // "room.name" gives null without consulting the fields.
                return v.TryGetValue(tail, out string? inner) && !string.IsNullOrWhiteSpace(inner) ? inner : null;
            }
            return _fields.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value) ? value : null;
        }

        /// `**bold**` and `*italic*`, with `{{field}}` references filled in;
        /// a reference that cannot be resolved stays as `{{field}}` and is
        /// reported once, so the editor can offer a default for it.
        public List<DocRun> Runs(string? text, bool record = true)
        {
            // Example: "**Area** {{room.area}} m" with room.area = "12" gives the runs "Area"
            // (bold), " ", "12", " m".
            List<DocRun> runs = [];
            if (string.IsNullOrEmpty(text))
                return runs;
            StringBuilder sb = new();
            bool bold = false, italic = false;
            void Flush()
            {
                if (sb.Length > 0)
                    runs.Add(new DocRun(sb.ToString(), bold, italic));
                sb.Clear();
            }
            for (int n = 0; n < text.Length; n++)
            {
                if (text[n] == '{' && n + 1 < text.Length && text[n + 1] == '{')
                {
                    // The search starts after the opening braces, so close is either -1 or past n.
                    // An unclosed "{{" falls through and is kept as literal text.
                    int close = text.IndexOf("}}", n + 2, StringComparison.Ordinal);
                    if (close > 0)
                    {
                        Flush();
                        string key = text[(n + 2)..close].Trim();
                        // Page numbers are left as empty field runs so the renderer can number
                        // them after layout.
                        if (key is "page" or "pages")
                            runs.Add(new DocRun("", bold, italic, Field: key));
                        else if (Value(key) is { } value)
                            runs.Add(new DocRun(value, bold, italic));
                        else
                        {
                            // A missing run carries the key as its text, so the gap stays visible
                            // in the output.
                            runs.Add(new DocRun(key, bold, italic, Missing: true));
                            if (record)
                                Miss(key);
                        }
                        // Landing on the first closing brace lets the loop increment step past the
                        // second.
                        n = close + 1;
                        continue;
                    }
                }
                // There is no escape for a literal asterisk. A lone "*" toggles italic, which then
                // stays on until the next asterisk or the end of the text.
                if (text[n] is '*')
                {
                    Flush();
                    // "**" toggles bold and consumes both characters, so "***" switches bold first
                    // and then italic.
                    if (n + 1 < text.Length && text[n + 1] is '*')
                    {
                        bold = !bold;
                        n++;
                    }
                    else
                        italic = !italic;
                    continue;
                }
                sb.Append(text[n]);
            }
            Flush();
            return runs;
        }

        /// The plain text of a line, for contexts where styling is not kept.
        private string Plain(string? text, bool record = false) =>
            string.Concat(Runs(text, record).Where(r => !r.Missing && r.Field is null).Select(r => r.Text));

        /// The page part of the document.
        public DocPage Page(JsonObject? p)
        {
            (double w, double h) = Papers.GetValueOrDefault((string?)p?["size"] ?? "A4", Papers["A4"]);
            // A margin is used only if "margins" has exactly four entries and this one is a number
            // from zero up to below a third of the shorter side. Otherwise the A4 margin for that
            // side applies. Example: for A5 the limit is 148/3 ≈ 49.3, so 50 falls back.
            double M(int i, double fallback) =>
                p?["margins"] is JsonArray { Count: 4 } a && Json.Number(a[i]) is { } mm && mm >= 0 &&
                mm < Math.Min(w, h) / 3 ? mm : fallback;
            // The swap leaves the margin limit unchanged, because it uses the shorter side. An
            // unknown size name falls back to the A4 dimensions.
            if ((string?)p?["orientation"] == "landscape")
                (w, h) = (h, w);
            DocPage page = DocPage.A4;
            // The margins are read in the order top, right, bottom, left.
            return new DocPage(w, h, M(0, page.Top), M(1, page.Right), M(2, page.Bottom), M(3, page.Left),
                Runs((string?)p?["header"]), Runs((string?)p?["footer"]),
                DocumentStyles.Parse(p?["style"]));
        }

        public List<DocBlock> Blocks(JsonArray blocks, string path)
        {
            List<DocBlock> o = [];
            // Non-object entries are skipped but still use up an index, so paths match positions
            // in the JSON array.
            for (int i = 0; i < blocks.Count; i++)
                if (blocks[i] is JsonObject b)
                    Block(b, path.Length == 0 ? "" + i : $"{path}.{i}", o);
            return o;
        }

        private void Block(JsonObject b, string path, List<DocBlock> o)
        {
            // A block with an unknown or absent kind produces nothing.
            switch ((string?)b["kind"])
            {
                case "heading":
                    // The level is truncated, then clamped: 2.7 becomes 2, and 5 becomes 3.
                    o.Add(new DocHeading(Math.Clamp((int)(Json.Number(b["level"]) ?? 1), 1, 3),
                        Runs((string?)b["text"])));
                    break;
                case "paragraph":
                    o.Add(new DocParagraph(Runs((string?)b["text"]),
                        (string?)b["style"] is "caption" or "note" ? (string?)b["style"]! : "normal"));
                    break;
                case "list":
                    // Items with no text produce no runs and are dropped, and the list is left out
                    // when none remain.
                    List<IReadOnlyList<DocRun>> items = (b["items"] as JsonArray)?
                        .Select(x => (IReadOnlyList<DocRun>)Runs((string?)x))
                        .Where(r => r.Count > 0).ToList() ?? [];
                    if (items.Count > 0)
                        o.Add(new DocList(b["ordered"] is JsonValue v && v.TryGetValue<bool>(out bool ord) && ord, items));
                    break;
                case "fields":
                    Fields(b, o);
                    break;
                case "table":
                    Table(b, o);
                    break;
                case "image":
                    Image(b, path, o);
                    break;
                case "repeat":
                    Repeat(b, path, o);
                    break;
                case "if":
                {
                    // The field is looked up the same way as a reference, through scopes and then
                    // fields, but an unresolved field here is not recorded as missing.
                    bool holds = !DocNumbers.IsEmpty(Value((string?)b["field"] ?? ""));
                    if (b["not"] is JsonValue neg && neg.TryGetValue<bool>(out bool not) && not)
                        holds = !holds;
                    JsonArray? branch = (holds ? b["blocks"] : b["else"]) as JsonArray;
                    if (branch is not null)
                        o.AddRange(Blocks(branch, path + (holds ? "" : "e")));
                    break;
                }
                case "input":
                    Input(b, o);
                    break;
                case "toc":
                    o.Add(new DocToc((string?)b["title"] is { Length: > 0 } ttl
                        ? Plain(ttl) : _f.Lang.StartsWith("ro", StringComparison.OrdinalIgnoreCase)
                            ? "Cuprins" : "Contents"));
                    break;
                case "pageBreak":
                    o.Add(new DocPageBreak());
                    break;
            }
        }

        /// Label and value pairs laid out in two columns; `skipEmpty` drops
        /// any row whose value is absent.
        private void Fields(JsonObject b, List<DocBlock> o)
        {
            // With skipping on, value references are not recorded as missing, since the row may be
            // dropped. Label references are always recorded.
            bool skip = b["skipEmpty"] is JsonValue v && v.TryGetValue<bool>(out bool s) && s;
            var rows = new List<IReadOnlyList<IReadOnlyList<DocRun>>>();
            foreach (JsonNode? node in (b["rows"] as JsonArray) ?? [])
                if (node is JsonArray pair && pair.Count >= 2)
                {
                    List<DocRun> value = Runs((string?)pair[1], record: !skip);
                    // All is true on an empty list, so a value that yields no runs at all also
                    // drops the row.
                    if (skip && value.All(r => r.Missing || r.Text.Trim().Length == 0))
                        continue;
                    rows.Add([Runs((string?)pair[0]), value]);
                }
            if (rows.Count > 0)
                o.Add(new DocTable([], rows, new HashSet<int>(), null, false, true, (string?)b["title"] is { Length: > 0 } ttl
                    ? Plain(ttl) : null));
        }

        /// An attached schedule, drawn as a table; an unknown source stays
        /// as a visible gap.
        private void Table(JsonObject b, List<DocBlock> o)
        {
            string source = (string?)b["source"] ?? "";
            ScheduleGrid? grid;
            // A CommandException from the table lookup is treated the same as an unknown source.
            try { grid = DocumentTables.Table(_q, source, _f); }
            catch (CommandException) { grid = null; }
            if (grid is null)
            {
                Miss("table:" + source);
                o.Add(new DocParagraph([new DocRun("table:" + source, Missing: true)], "normal"));
                return;
            }
            List<int> cols = Enumerable.Range(0, grid.Columns.Count).ToList();
            if (b["columns"] is JsonArray names && names.Count > 0)
            {
                // Requested names are matched to trimmed headers ignoring case. Unknown names are
                // skipped and duplicates are removed, while the requested order is kept. If
                // nothing matches, all columns stay.
                List<int> picked = names.Select(x => (string?)x).OfType<string>().Select(name =>
                        grid.Columns.ToList().FindIndex(c => string.Equals(c.Trim(), name.Trim(),
                            StringComparison.OrdinalIgnoreCase)))
                    .Where(i => i >= 0).Distinct().ToList();
                if (picked.Count > 0)
                    cols = picked;
            }
            var rows = grid.Rows.ToList();
            // The last row is taken as a total only when there is one key per row and the last key
            // is null.
            bool total = grid.Keys is { Count: > 0 } keys && keys.Count == rows.Count && keys[^1] is null;
            // The total is kept unless "total" is a JSON false.
            bool keepTotal = b["total"] is not JsonValue tv || !tv.TryGetValue<bool>(out bool keep) || keep;
            if (total && !keepTotal)
                rows.RemoveAt(rows.Count - 1);
            // Numeric columns right-align; an id column keeps its values as written.
            HashSet<int> numeric = new();
            // The column indices k are positions in cols, not in the grid. Blank cells are
            // ignored, so a column that is entirely blank is not numeric.
            for (int k = 0; k < cols.Count; k++)
            {
                List<string> cells = rows.Select(r => Cell(r, cols[k])).Where(x => x.Trim().Length > 0).ToList();
                if (cells.Count > 0 && cells.All(x => DocNumbers.Parse(x) is not null))
                    numeric.Add(k);
            }
            var table = new List<IReadOnlyList<IReadOnlyList<DocRun>>>(rows.Select(r =>
                (IReadOnlyList<IReadOnlyList<DocRun>>)cols.Select((c, k) =>
                {
                    string value = Cell(r, c);
                    // A number is reformatted only in a numeric column whose header is not an id
                    // header, and only when the third component of its parse is positive.
                    // Otherwise it keeps its text.
                    if (numeric.Contains(k) && !IsIdColumn(grid.Columns[c]) && DocNumbers.Parse(value) is { Item3: > 0 })
                        value = DocNumbers.Reformat(value, _f);
                    IReadOnlyList<DocRun> cell = value.Length > 0 ? new[] { new DocRun(value) } : Array.Empty<DocRun>();
                    return cell;
                }).ToList()));
            o.Add(new DocTable(cols.Select(c => grid.Columns[c]).ToList(), table, numeric, null,
                total && keepTotal, false,
                b.ContainsKey("title") ? (string?)b["title"] is { Length: > 0 } ttl ? Plain(ttl) : null : grid.Title));
        }

        /// A column that numbers entities, or that names or marks one. Its
        /// values begin with a number without being one.
        private static bool IsIdColumn(string header) => header.Trim().ToLowerInvariant() is "number"
            or "no." or "nr." or "cod" or "nr" or "id" or "mark" or "code" or "număr" or "marca" or "marcă";

        /// One cell of a schedule row; a column past the row's end is empty.
        internal static string Cell(IReadOnlyList<string> row, int c) => c < row.Count ? row[c] ?? "" : "";

        /// A view image, or the view's name when it cannot be seen.
        private void Image(JsonObject b, string path, List<DocBlock> o)
        {
            // References in the view name are resolved against the current scopes without being
            // recorded.
            string view = Plain((string?)b["view"]);
            // The key combines the block path with the view name, so the same view placed twice
            // gets distinct keys.
            string key = "img-" + path + "-" + view;
            // Unlike the view name, caption references are recorded as missing.
            string? caption = (string?)b["caption"] is { Length: > 0 } cap ? Plain(cap, record: true) : null;
            string? boundary = (string?)b["boundary"];
            string? boundaryName = boundary is { Length: > 0 } bd ? Plain(bd) : null;
            if (boundaryName is not null)
                key += "-" + boundaryName;
            DocImage? image;
            try
            {
                image = DocumentImages.Draw(_q, view, Json.Number(b["scale"]), Json.Number(b["width"]), TextWidth, key,
                    caption, boundaryName);
            }
            catch (CommandException) when (boundaryName is not null && Views.Find(_q.Model, view) is not null)
            {
                Miss("boundary:" + boundaryName);
                o.Add(new DocParagraph([new DocRun("boundary:" + boundaryName, Missing: true)], "caption"));
                return;
            }
            catch (CommandException) { image = null; }
            if (image is null)
            {
                Miss("view:" + view);
                o.Add(new DocParagraph([new DocRun("view:" + view, Missing: true)], "caption"));
                return;
            }
            o.Add(image);
        }

        /// The records a collection offers, filtered by the scopes entered
        /// on the way down.
        private List<Dictionary<string, string>> ItemsOf(string over) =>
            _items.TryGetValue(over, out var list) ? list : _items[over] = DocumentFill.Items(_q, over, _f);

        /// <summary>
        /// Where values are resolved against the current scopes. A record stays only if, for every
        /// pair, the field or its "Id" variant equals the expected text exactly. Example:
        /// {"level":"{{lvl.id}}"} keeps items whose levelId equals that id.
        /// </summary>
        private List<Dictionary<string, string>> Matching(string over, JsonObject? whereObj)
        {
            List<(string Field, string Expected)> where = whereObj?
                .Select(kv => (kv.Key, Plain((string?)kv.Value))).ToList() ?? [];
            return ItemsOf(over).Where(item => !where.Any(w =>
                    !string.Equals(item.GetValueOrDefault(w.Field) ?? "", w.Expected, StringComparison.Ordinal) &&
                    !string.Equals(item.GetValueOrDefault(w.Field + "Id") ?? "", w.Expected, StringComparison.Ordinal)))
                .ToList();
        }

        /// Opens a scope on a collection, at an index, with the given or
        /// default alias and every value the record offers; a collection
        /// that cannot be read opens nothing and returns -1. Used by parts.
        public int Enter(string over, string? alias, JsonObject? where, int index)
        {
            // An unknown collection pushes no scope.
            if (!_collections.TryGetValue(over, out DocCollection? col))
                return -1;
            var records = Matching(over, where);
            string asName = alias is { Length: > 0 } a ? a : col.ItemPrefix;
            // Example: with three records, index 7 becomes 2 and index -1 becomes 0.
            int at = Math.Clamp(index, 0, Math.Max(records.Count - 1, 0));
            // The one-based "index" replaces any field of the same name. With no records, an empty
            // scope is still pushed, so the alias's references resolve to missing instead of
            // reaching the field map.
            Dictionary<string, string> values = records.Count > 0
                ? new Dictionary<string, string>(records[at],
                    StringComparer.OrdinalIgnoreCase) { ["index"] = (at + 1).ToString(CultureInfo.InvariantCulture) }
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _scopes.Add((asName, values));
            return records.Count;
        }

        /// Every value of the open scopes, keyed as `alias.field`.
        public Dictionary<string, string> ScopeValues()
        {
            // Scopes are visited from outer to inner, so an inner scope overwrites outer values
            // under the same alias.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach ((string asName, IReadOnlyDictionary<string, string> scope) in _scopes)
                foreach ((string k, string v) in scope)
                    values[asName + "." + k] = v;
            return values;
        }

        private void Repeat(JsonObject b, string path, List<DocBlock> o)
        {
            string over = (string?)b["over"] ?? "";
            if (!_collections.TryGetValue(over, out var col))
            {
                // Unlike a missing table or view, an unknown collection leaves no visible gap in
                // the output.
                Miss("collection:" + over);
                return;
            }
            string asName = (string?)b["as"] is { Length: > 0 } a ? a : col.ItemPrefix;
            JsonArray blocks = (b["blocks"] as JsonArray) ?? [];
            int n = 0;
            // The where filter is resolved once, in the enclosing scopes, before any record is
            // pushed.
            foreach (var values in Matching(over, b["where"] as JsonObject))
            {
                n++;
                // The index counts from 1. The path uses the same number, so each repetition's
                // images get their own keys.
                Dictionary<string, string> itemValues = new(values, StringComparer.OrdinalIgnoreCase) { ["index"] = n.ToString(CultureInfo.InvariantCulture) };
                _scopes.Add((asName, itemValues));
                try { o.AddRange(Blocks(blocks, $"{path}.{n}")); }
                finally { _scopes.RemoveAt(_scopes.Count - 1); }
            }
            // The empty branch runs only when no record matched.
            if (n == 0 && b["empty"] is JsonArray empty)
                o.AddRange(Blocks(empty, path + "e"));
        }

        /// A slot's filed value, or its declared default; lines that begin
        /// with `- ` or `• ` are drawn as bullets, other lines as paragraphs.
        private void Input(JsonObject b, List<DocBlock> o)
        {
            string key = (string?)b["key"] ?? "";
            // A filed value counts only if it is a JSON string. Otherwise the default of the first
            // declaration with this key is used.
            string? value = (_doc.Attrs["inputs"] as JsonObject)?[key] is JsonValue v &&
                            v.TryGetValue<string>(out string? filed)
                ? filed
                : (_doc.Attrs["inputDefs"] as JsonArray)?.Select(DocInput.From)
                      .FirstOrDefault(d => d?.Key == key)?.Default;
            if (string.IsNullOrWhiteSpace(value))
            {
                Miss("input." + key);
                o.Add(new DocParagraph([new DocRun("input." + key, Missing: true)], "normal"));
                return;
            }
            List<IReadOnlyList<DocRun>>? bullets = null;
            void Flush()
            {
                if (bullets is { Count: > 0 })
                    o.Add(new DocList(false, bullets.ToArray()));
                bullets = null;
            }
            // Line endings are normalized and each line is trimmed. Consecutive bullet lines form
            // one list, while a blank line or a plain line ends it.
            foreach (string raw in value.Replace("\r\n", "\n").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0)
                    Flush();
                else if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("• ", StringComparison.Ordinal))
                    (bullets ??= []).Add(Runs(line[2..].TrimStart()));
                else
                {
                    Flush();
                    o.Add(new DocParagraph(Runs(line), "normal"));
                }
            }
            // Closes a bullet list that runs to the end of the value.
            Flush();
        }
    }
}
