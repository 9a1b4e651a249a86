/*
 * Exposes the project's reference documents to document templates in three ways: single fields per
 * type taken from the newest valid document, a flat list of all documents, and the rows of the
 * urbanism certificate's checklist. Each entry point computes today's ISO date once and passes it
 * down, so every status check in one call uses the same day. Item builds the row dictionary that
 * ReferenceTables also reuses for its table. Pages feeds that row a page count read from PDF files
 * and kept in a process-wide cache keyed by file hash.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform.Cde.References;

namespace Zensaren.Platform.Documents;

/// <summary>Reference documents of the CDE as document fields: per type the most recent
/// valid document (<c>ref.&lt;type&gt;.number/.date/.issuer/...</c>) and the collections
/// of the whole list and of the urbanism certificate's checklist.</summary>
public sealed class ReferenceDocumentFields : IDocumentFields
{
    /// <summary>
    /// Type id of the urbanism certificate; the newest valid document of this type is the one whose
    /// checklist ChecklistItems and the permits table read.
    /// </summary>
    public const string Certificate = "cu";

    /// <summary>
    /// StatusText falls back to the raw code for any status not listed here.
    /// </summary>
    static readonly Dictionary<string, (string Ro, string EN)> StatusWords = new(StringComparer.Ordinal)
    {
        ["requested"] = ("solicitat", "requested"),
        ["received"] = ("primit", "received"),
        ["expired"] = ("expirat", "expired"),
        ["superseded"] = ("înlocuit", "superseded"),
        ["withdrawn"] = ("retras", "withdrawn"),
        ["missing"] = ("lipsă", "missing")
    };

    /// <summary>
    /// Shared by all instances and threads; a stored null means the PDF was tried and could not be
    /// read, so it is not parsed again.
    /// </summary>
    static readonly ConcurrentDictionary<string, int?> _pages = new(StringComparer.Ordinal);

    /// <summary>
    /// Any language tag beginning with "ro" in any case, such as "ro-RO", selects Romanian; every
    /// other tag, the empty one included, selects English.
    /// </summary>
    public static string NameLang(DocFormat f) =>
        f.Lang.StartsWith("ro", StringComparison.OrdinalIgnoreCase) ? "ro" : "en";

    /// <summary>
    /// The local date is kept in ISO form so that the ordinal string comparisons in Valid and
    /// Ordered sort it correctly.
    /// </summary>
    public static string Today() => ReferenceDates.Iso8601(DateOnly.FromDateTime(DateTime.Now));

    /// <summary>
    /// A value ReferenceDates cannot parse is returned unchanged rather than dropped, and null
    /// stays null, which callers turn into an empty string.
    /// </summary>
    public static string? Date(string? iso, DocFormat f) =>
        iso is not null && ReferenceDates.Day(iso) is { } d ? DocNumbers.Date(d.ToDateTime(TimeOnly.MinValue), f) : iso;

    /// <summary>The valid reference documents of one type, the most recently filed first (at the date).</summary>
    public static List<Entity> Valid(IModelView m, string type, string today) =>
        References.All(m).Where(e => e.Str("type") == type && References.StatusOf(e, today) == "received")
                  .OrderByDescending(e => e.Str("date") ?? "", StringComparer.Ordinal)
                  .ThenByDescending(e => e.Str("addedAt") ?? "", StringComparer.Ordinal).ToList();

    /// <summary>The certificate itself: the one the checklist is of.</summary>
    public static Entity? CertificateOf(IModelView m, string today) => Valid(m, Certificate, today).FirstOrDefault();

    /// <summary>
    /// Emits six fields for each reference type with a non-empty id. Labels always use the English
    /// type name. Values come from the newest valid document and are null when the type has none,
    /// except count, which is then "0".
    /// </summary>
    public IEnumerable<DocField> Fields(IQueryContext q, DocFormat f)
    {
        var m = q.Model;
        var today = Today();
        foreach (var t in References.Types(m).OfType<JsonObject>())
        {
            var id = (string?)t["id"];
            if (id is null || id.Length == 0) continue;
            var name = References.NameOf(t["name"], "en");
            var valid = Valid(m, id, today);
            var e = valid.FirstOrDefault();
            yield return new DocField($"ref.{id}.number", name + ": number", e?.Str("number"));
            yield return new DocField($"ref.{id}.date", name + ": date", Date(e?.Str("date"), f));
            yield return new DocField($"ref.{id}.issuer", name + ": issuer", e?.Str("issuer"));
            yield return new DocField($"ref.{id}.validUntil", name + ": valid until", Date(e?.Str("validUntil"), f));
            yield return new DocField($"ref.{id}.title", name + ": title", e?.Name);
            yield return new DocField($"ref.{id}.count", name + ": how many", valid.Count.ToString(CultureInfo.InvariantCulture));
        }
    }

    public IEnumerable<DocCollection> Collections =>
        new[]
        {
            new DocCollection("references", "Reference documents", "reference"),
            new DocCollection("checklist", "Urbanism certificate's checklist", "check")
        };

    /// <summary>
    /// An unrecognised collection name yields an empty list, not an error.
    /// </summary>
    public IEnumerable<IReadOnlyDictionary<string, string>> Items(IQueryContext q, string collection, DocFormat f) =>
        collection switch
        {
            "references" => ReferenceItems(q, f),
            "checklist" => ChecklistItems(q, f),
            _ => new List<Dictionary<string, string>>()
        };

    public static string StatusText(string code, DocFormat f) =>
        StatusWords.TryGetValue(code, out var w) ? NameLang(f) == "ro" ? w.Ro : w.EN : code;

    public static List<Entity> Ordered(IModelView m, Dictionary<string, References.FolderInfo> folders)
    {
        var order = folders.Keys.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i, StringComparer.Ordinal);
        return References.All(m).OrderBy(e => order.TryGetValue(e.Str("folder") ?? "", out var i) ? i : int.MaxValue)
                  .ThenBy(e => e.Str("date") ?? "\uFFFF", StringComparer.Ordinal)
                  .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>The top area of a folder (its first-level ancestor, itself at the top).</summary>
    public static string? TopOf(Dictionary<string, References.FolderInfo> folders, string? id)
    {
        var cur = id;
        // Climbs parents until a folder has no parent, is missing from the index, or 32 steps are
        // taken, which bounds the walk if parents loop. For c→b→a with a at the top it returns a;
        // an id not in the index is returned as is.
        for (var hops = 0; cur is not null && folders.TryGetValue(cur, out var fol) && fol.Parent is not null && hops < 32; hops++)
            cur = fol.Parent;
        return cur;
    }

    /// <summary>
    /// The row ignores key case and holds no nulls, because missing values become empty strings.
    /// Callers pass in today's date, the folder index and the types so they are computed once per
    /// list.
    /// </summary>
    public static Dictionary<string, string> Item(IQueryContext q, Entity e, DocFormat f, string today,
        Dictionary<string, References.FolderInfo> folders, JsonArray types)
    {
        var lang = NameLang(f);
        var t = types.OfType<JsonObject>().FirstOrDefault(x => (string?)x["id"] == e.Str("type"));
        var files = References.Files(e);
        var status = References.StatusOf(e, today);
        var folder = e.Str("folder");
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = e.Id,
            ["type"] = e.Str("type") ?? "",
            ["typeName"] = t is null ? e.Str("type") ?? "" : References.NameOf(t["name"], lang),
            ["title"] = e.Name,
            ["issuer"] = e.Str("issuer") ?? "",
            ["number"] = e.Str("number") ?? "",
            ["date"] = Date(e.Str("date"), f) ?? "",
            ["validFrom"] = Date(e.Str("validFrom"), f) ?? "",
            ["validUntil"] = Date(e.Str("validUntil"), f) ?? "",
            ["status"] = status,
            ["statusText"] = StatusText(status, f),
            ["folder"] = folder ?? "",
            ["topFolder"] = TopOf(folders, folder) ?? "",
            ["folderPath"] = folder is not null && folders.TryGetValue(folder, out var fol) ? fol.Path(lang) : "",
            ["phase"] = string.Join(", ", (e.Attrs["phase"] as JsonArray ?? new JsonArray()).Select(x => (string?)x).OfType<string>()),
            ["discipline"] = e.Str("discipline") ?? "",
            ["files"] = files.Count.ToString(CultureInfo.InvariantCulture),
            ["fileNames"] = string.Join(", ", files.Select(x => x.Name)),
            ["pages"] = Pages(q, e)?.ToString(CultureInfo.InvariantCulture) ?? ""
        };
        // Custom fields are added after the built-in keys with TryAdd, so a custom key such as
        // "Number" cannot overwrite "number". String values go in as text; any other JSON goes in
        // as its serialised form.
        foreach (var (k, v) in e.Attrs["fields"] as JsonObject ?? new JsonObject())
            if (v is not null) d.TryAdd(k, v is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : v.ToJsonString());
        foreach (var fd in (t?["fields"] as JsonArray) ?? new JsonArray())
        {
            var key = (string?)fd?["key"];
            // Keys the type declares but the document leaves unset become empty strings, so a
            // template can reference them on every row of that type.
            if (key is not null && key.Length > 0) d.TryAdd(key, "");
        }
        return d;
    }

    static List<Dictionary<string, string>> ReferenceItems(IQueryContext q, DocFormat f)
    {
        var m = q.Model;
        var today = Today();
        var folders = References.Index(References.Folders(m));
        var types = References.Types(m);
        return Ordered(m, folders).Select(e => Item(q, e, f, today, folders, types)).ToList();
    }

    static List<Dictionary<string, string>> ChecklistItems(IQueryContext q, DocFormat f)
    {
        var m = q.Model;
        var today = Today();
        // Without a valid certificate there is no checklist, so the collection is empty.
        if (CertificateOf(m, today) is not { } cert) return [];
        var lang = NameLang(f);
        var chk = References.Checklist(m, cert, today);
        var rows = new List<Dictionary<string, string>>();
        foreach (var i in (chk["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var state = (string?)i["state"] ?? "missing";
            // The linked document supplies only the id and title; the number, date, issuer and
            // validity shown come from the checklist item itself.
            var d = (string?)i["document"] is { } id ? m.Get(id) : null;
            rows.Add(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["id"] = cert.Id + ":" + (string?)i["key"],
                ["key"] = (string?)i["key"] ?? "",
                ["label"] = References.NameOf(i["label"], lang),
                ["state"] = state,
                ["stateText"] = StatusText(state, f),
                ["document"] = d?.Id ?? "",
                ["title"] = d?.Name ?? "",
                ["number"] = (string?)i["number"] ?? "",
                ["date"] = Date((string?)i["date"], f) ?? "",
                ["issuer"] = (string?)i["issuer"] ?? "",
                ["validUntil"] = Date((string?)i["validUntil"], f) ?? ""
            });
        }
        return rows;
    }

    /// <summary>The pages of a reference document's files (an image counts as one);
    /// <see langword="null"/> when no file's page count is known.</summary>
    public static int? Pages(IQueryContext q, Entity e)
    {
        // known separates "no file had a count" (null) from a real sum: a 3-page PDF, a PNG and a
        // DOCX give 4, while a lone DOCX gives null.
        var known = false;
        var sum = 0;
        foreach (var file in References.Files(e))
        {
            var pages = PagesOf(q, e, file);
            if (pages is null) continue;
            known = true;
            sum += pages.Value;
        }
        return known ? sum : null;
    }

    static int? PagesOf(IQueryContext q, Entity e, ReferenceFile file)
    {
        var ext = Path.GetExtension(file.Name).ToLowerInvariant();
        // Images count as one page without reading their bytes. A file is parsed only when its
        // extension or MIME type says PDF; any other kind gives null.
        if (ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp" or ".bmp") return 1;
        if (ext is not ".pdf" && file.Mime != "application/pdf") return null;
        // A cached entry, including a cached null, skips loading and parsing.
        if (_pages.TryGetValue(file.Sha256, out var cached)) return cached;
        var pages = (int?)null;
        try
        {
            var bytes = References.Bytes(q, e, file.Name).Item2;
            pages = Zensaren.Platform.Cde.PdfRemarks.PdfDocument.Load(bytes).Pages().Count;
        }
        catch (CommandException) { return null; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { pages = null; }
        // A CommandException returns before this line, so that failure is not remembered and is
        // retried next time. Out-of-memory propagates, and every other failure is cached as null.
        _pages[file.Sha256] = pages;
        return pages;
    }
}
