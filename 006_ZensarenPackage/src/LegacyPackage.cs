using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Zensaren.Model;
namespace Zensaren.Package;
/// <summary>
/// The earlier save formats: a project written before the native file,
/// read back as the objects it held so that it can be imported.
/// </summary>
public static class LegacyPackage
{
    /// <summary>
    /// The element kinds, in load order.
    /// </summary>
    private static readonly string[] Kinds =
    {
        "wall", "slab", "beam", "column",
        "opening", "door", "window", "solid", "system"
    };
    /// <summary>A zip entry, as it sits.</summary>
    internal static byte[] Bytes(ZipArchiveEntry e)
    {
        using Stream s = e.Open();
        using MemoryStream m = new();
        s.CopyTo(m);
        return m.ToArray();
    }
    /// <summary>Is this one?</summary>
    public static bool Is(string path)
    {
        using FileStream f = File.OpenRead(path);
        return Is(f);
    }
    /// <summary>Is this one, from a stream of any shape, with the position put back.</summary>
    public static bool Is(Stream input)
    {
        // Restoring the position in finally lets the caller read the same stream again after the
        // check, so the stream must be seekable.
        long at = input.Position;
        // A stream that is not a zip throws InvalidDataException and counts as not one.
        try { return IsOld(input); }
        catch (InvalidDataException) { return false; }
        finally { input.Position = at; }
    }
    /// <summary>Is this a project written before the native file, whatever its earlier name?</summary>
    static bool IsOld(Stream input)
    {
        using ZipArchive z = new(input, ZipArchiveMode.Read, true);
        ZipArchiveEntry? e = z.GetEntry("manifest.json");
        if (e is null) { return false; }
        using Stream s = e.Open();
        JsonObject? m = JsonNode.Parse(s) as JsonObject;
        string? format = (string?)m?["format"];
        // A missing version counts as 0, so a "zensaren-project" with no version is treated as
        // old.
        double version = Json.Number(m?["version"]) ?? 0;
        return format == "bimvoice-project"
            || (format == "zensaren-project" && version < 3);
    }
    /// <summary>The rows of an Arrow file, as the JSON objects they were.</summary>
    static List<JsonObject> Rows(byte[] bytes, bool jsonCells)
    {
        /// <summary>The file format if it opens as one, else the stream.</summary>
        IEnumerable<RecordBatch> Batches()
        {
            List<RecordBatch> r = new();
            try
            {
                using ArrowFileReader f = new(new MemoryStream(bytes));
                for (RecordBatch? b; (b = f.ReadNextRecordBatch()) is not null; ) { r.Add(b); }
            }
            catch (Exception)
            {
                // The file reader may have added batches before it failed. Clearing them keeps the
                // stream pass from repeating rows. A failure in the stream pass is not caught.
                r.Clear();
                using ArrowStreamReader s = new(new MemoryStream(bytes));
                for (RecordBatch? b; (b = s.ReadNextRecordBatch()) is not null; ) { r.Add(b); }
            }
            return r;
        }
        List<JsonObject> rows = new();
        foreach (RecordBatch b in Batches())
        {
            for (int row = 0; row < b.Length; row++)
            {
                JsonObject o = new();
                for (int c = 0; c < b.ColumnCount; c++)
                {
                    // Cells are keyed by field name, so a repeated name keeps the last column's
                    // value.
                    string name = b.Schema.GetFieldByIndex(c).Name;
                    JsonNode? v = b.Column(c) switch
                    {
                        DoubleArray d => d.GetValue(row) is { } x ? JsonValue.Create(x) : null,
                        BooleanArray t => t.GetValue(row) is { } x ? JsonValue.Create(x) : null,
                        StringArray sa => JsonValue.Create(sa.GetString(row)),
                        _ => null
                    };
                    // a ‘what the writer could not say’ column is its own
                    // text, read back as a node (a wall’s usage): here,
                    // where it is read, not until it is saved again
                    if (v is JsonValue jv && jv.TryGetValue(out string? s) && (jsonCells || LooksJson(s!)))
                    {
                        // A cell that fails to parse keeps its string value.
                        try { v = JsonNode.Parse(s!); }
                        catch (JsonException) { /* it was text */ }
                    }
                    // A null cell still writes its key, so every row has every column name. A
                    // column of any other array type also reads as null.
                    o[name] = v;
                }
                rows.Add(o);
            }
        }
        return rows;
    }
    /// <summary>Does a ‘what the writer could not say’ column hold its own text, and not a word that is not one.</summary>
    static bool LooksJson(string s) =>
        s.Length > 1 && (s[0] == '[' || s[0] == '{') && (s[^1] == ']' || s[^1] == '}');
    /// <summary>Reads one, from a file.</summary>
    public static LegacyProject Read(string path)
    {
        using FileStream f = File.OpenRead(path);
        return Read(f);
    }
    /// <summary>Reads one, from a stream of any shape.</summary>
    public static LegacyProject Read(Stream input)
    {
        using ZipArchive z = new(input, ZipArchiveMode.Read, true);
        List<JsonObject> storeys = new(), materials = new(), types = new();
        Dictionary<string, List<JsonObject>> elements = new();
        List<string> skipped = new();
        string dir = "";
        /// <summary>A member, as it sits; null if it is not there.</summary>
        JsonNode? JsonAt(string name)
        {
            ZipArchiveEntry? m = z.GetEntry(name);
            // A member that is present but not valid JSON throws.
            return m is null ? null : JsonNode.Parse(Bytes(m));
        }
        /// <summary>One native directory’s table, as rows.</summary>
        List<JsonObject> Table(string name, bool json = false)
        {
            ZipArchiveEntry? entry = z.GetEntry(dir + name);
            // A missing table reads as no rows rather than an error.
            return entry is null ? new List<JsonObject>() : Rows(Bytes(entry), json);
        }
        // one native directory per model
        IEnumerable<ZipArchiveEntry> bodies = z.Entries.Where(e =>
            e.FullName.EndsWith("/native/manifest.json", StringComparison.Ordinal));
        foreach (ZipArchiveEntry manifestEntry in bodies)
        {
            // The directory keeps its trailing slash: "a/native/manifest.json" gives "a/native/".
            // Table reads the current dir, so it must be set before any table of this model is
            // read.
            dir = manifestEntry.FullName[..^"manifest.json".Length];
            storeys.AddRange(Table("storeys.arrow"));
            materials.AddRange(Table("materials.arrow"));
            types.AddRange(Table("types.arrow", json: true));
            foreach (string kind in Kinds)
            {
                List<JsonObject> rows = Table("elements/" + kind + ".arrow");
                // An absent table and an empty one are treated alike, and neither adds a key to
                // elements.
                if (rows.Count == 0) { continue; }
                // solids and systems have nothing to open them as here:
                // they are counted, not read
                if (kind is "solid" or "system")
                { skipped.Add($"{rows.Count} {kind} element(s)"); continue; }
                (elements.TryGetValue(kind, out List<JsonObject>? list) ? list : elements[kind] = new List<JsonObject>())
                    .AddRange(rows);
            }
        }
        // a model with no native: the IFC file itself, kept as it was
        if (storeys.Count == 0
            && z.Entries.Any(e => e.FullName.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase)))
        { skipped.Add("a model without native tables (an IFC kept as it was): open it as IFC"); }
        List<JsonObject> views = JsonAt("project/views.json")?["views"] is JsonArray a
            ? a.OfType<JsonObject>().ToList() : new List<JsonObject>();
        // The document name is preferred, then the manifest's projectName, then "Project".
        string name = (string?)JsonAt("project/document.json")?["name"]
            ?? (string?)JsonAt("manifest.json")?["projectName"] ?? "Project";
        List<JsonObject> sheets = JsonAt("project/sheets.json")?["sheets"] is JsonArray s
            ? s.OfType<JsonObject>().ToList() : new List<JsonObject>();
        return new LegacyProject(name, storeys, materials, types, elements, views, skipped, sheets);
    }
}
/// <summary>Everything readable of an old project, as the objects it held.</summary>
public sealed record LegacyProject(
    string Name,
    List<JsonObject> Storeys,
    List<JsonObject> Materials,
    List<JsonObject> Types,
    Dictionary<string, List<JsonObject>> Elements,
    List<JsonObject> Views,
    List<string> Skipped,
    List<JsonObject>? Sheets = null)
{
    /// <summary>The elements of a kind; empty if there were none.</summary>
    public IEnumerable<JsonObject> Of(string kind) =>
        Elements.GetValueOrDefault(kind) ?? new List<JsonObject>();
}
/// <summary>
/// One element that changed: its id, its class and its name, with the
/// properties that differ.
/// </summary>
public sealed record EntityChange(
    string Id, string Class, string? Name, IReadOnlyList<string> Fields)
{
    /// <summary>An element added or removed whole: no fields to name.</summary>
    public EntityChange(string Id, string Class, string? Name) : this(Id, Class, Name, []) { }
}
