/*
 * Builds the two reference tables a project table can draw on: the urbanism certificate's
 * checklist as a permits table, and a filtered list of all reference documents. A source string is
 * a fixed path, optionally followed by a query such as "?type=a,b&folder=x&status=all". Table
 * splits the string and Filter parses the query. The builders reuse ReferenceDocumentFields for
 * today's date, ordering, status words and row values. Headings and column titles switch between
 * Romanian and English by the format's language.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform.Cde.References;

namespace Zensaren.Platform.Documents;

/// <summary>The reference sources a project table may use: the permits and agreements
/// of its urbanism certificate and the whole list of documents.</summary>
public static class ReferenceTables
{
    /// <summary>
    /// Sources starting with this prefix are routed here rather than to the module's tables.
    /// </summary>
    public const string Prefix = "references:";
    public const string Permits = "references:permits";
    public const string List = "references:documents";

    public static IEnumerable<DocTableChoice> Choices =>
    [
        new(Permits, "Permits and agreements"),
        new(List, "Reference documents")
    ];

    /// <summary>The filter attributes of a source, as given in the choosers' URL syntax.</summary>
    public static Dictionary<string, string> Filter(string source)
    {
        var f = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var q = source.IndexOf('?');
        if (q < 0) return f;
        // Pairs without "=" or with an empty name are skipped, names and values are unescaped and
        // trimmed, and a repeated name keeps its last value. For example, "x?type=a%2Cb&&folder=
        // f1" gives type "a,b" and folder "f1".
        foreach (var pair in source[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq > 0)
                f[Uri.UnescapeDataString(pair[..eq]).Trim()] = Uri.UnescapeDataString(pair[(eq + 1)..]).Trim();
        }
        return f;
    }

    static bool Ro(DocFormat f) => ReferenceDocumentFields.NameLang(f) == "ro";

    public static ScheduleGrid? Table(IQueryContext q, string source, DocFormat f)
    {
        var key = source.IndexOf('?');
        // Only the part before "?" picks the table, so the permits source ignores any query and an
        // unknown path gives null.
        var path = key < 0 ? source : source[..key];
        return path switch
        {
            Permits => PermitsTable(q, f),
            List => DocumentsTable(q, f, Filter(source)),
            _ => null
        };
    }

    static ScheduleGrid? PermitsTable(IQueryContext q, DocFormat f)
    {
        var m = q.Model;
        var today = ReferenceDocumentFields.Today();
        var cert = ReferenceDocumentFields.CertificateOf(m, today);
        // No valid certificate means no table at all, not an empty one.
        if (cert is null) return null;
        var ro = Ro(f);
        var lang = ReferenceDocumentFields.NameLang(f);
        var chk = References.Checklist(m, cert, today);
        var rows = new List<IReadOnlyList<string>>();
        // Rows are numbered from 1 in the checklist's own order.
        var n = 0;
        foreach (var i in (chk["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var state = (string?)i["state"] ?? "missing";
            rows.Add(
            [
                (++n).ToString(CultureInfo.InvariantCulture),
                References.NameOf(i["label"], lang),
                (string?)i["issuer"] ?? "",
                (string?)i["number"] ?? "",
                ReferenceDocumentFields.Date((string?)i["date"], f) ?? "",
                ReferenceDocumentFields.Date((string?)i["validUntil"], f) ?? "",
                ReferenceDocumentFields.StatusText(state, f)
            ]);
        }
        // The certificate's number is added to the heading only when it has one.
        return new ScheduleGrid(
            ro ? $"Avize și acorduri cerute prin certificatul de urbanism{(cert.Str("number") is { } certNr ? " nr. " + certNr : "")}"
               : $"Permits and agreements the urbanism certificate{(cert.Str("number") is { } certNo ? " no. " + certNo : "")} requires",
            ro ? new[] { "Nr.", "Aviz / acord", "Emitent", "Număr", "Data", "Valabil până la", "Stare" }
               : new[] { "No.", "Permit or agreement", "Issuer", "Number", "Date", "Valid until", "State" },
            rows, null);
    }

    static ScheduleGrid? DocumentsTable(IQueryContext q, DocFormat f, Dictionary<string, string> filter)
    {
        var m = q.Model;
        var today = ReferenceDocumentFields.Today();
        var folders = References.Index(References.Folders(m));
        var types = References.Types(m);
        var ro = Ro(f);
        // Type filter: comma-separated ids, trimmed, with empties dropped; null means every type
        // passes.
        HashSet<string>? types_f = filter.TryGetValue("type", out var t) && t.Length > 0
            ? t.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal) : null;
        HashSet<string>? folder_f = null;
        if (filter.TryGetValue("folder", out var fo) && fo.Length > 0)
        {
            // The folder filter covers the named folder and every folder whose ancestor chain
            // reaches it.
            folder_f = [fo];
            foreach (var fol in folders.Values)
            {
                var p = fol.Parent;
                var seen = new HashSet<string>(StringComparer.Ordinal);
                while (p is not null && seen.Add(p))
                {
                    if (p == fo) { folder_f.Add(fol.Id); break; }
                    // A parent missing from the index ends the walk; a parent already visited ends
                    // it too, so parents that form a cycle stop the climb.
                    p = folders.GetValueOrDefault(p)?.Parent;
                }
            }
        }
        var status_f = filter.TryGetValue("status", out var s) && s.Length > 0 ? s : null;
        var rows = new List<IReadOnlyList<string>>();
        // The running number counts only rows that pass the filters, so the numbering has no gaps.
        var n = 0;
        foreach (var e in ReferenceDocumentFields.Ordered(m, folders))
        {
            if (types_f is not null && !types_f.Contains(e.Str("type") ?? "")) continue;
            if (folder_f is not null && !folder_f.Contains(e.Str("folder") ?? "")) continue;
            var status = References.StatusOf(e, today);
            // With no status filter, superseded and withdrawn documents are hidden. "all" keeps
            // everything, and a list such as "received,expired" keeps only those statuses.
            if (status_f is null ? status is "superseded" or "withdrawn"
                : status_f != "all" && !status_f.Split(',').Select(x => x.Trim()).Contains(status)) continue;
            // Values come from Item, so dates and status words are already formatted for this
            // language.
            var row = ReferenceDocumentFields.Item(q, e, f, today, folders, types);
            rows.Add(
            [
                (++n).ToString(CultureInfo.InvariantCulture),
                row["typeName"],
                row["title"],
                row["issuer"],
                row["number"],
                row["date"],
                row["validUntil"],
                row["statusText"],
                row["pages"]
            ]);
        }
        return new ScheduleGrid(ro ? "Documente de referință" : "Reference documents",
            ro ? new[] { "Nr.", "Tip", "Titlu", "Emitent", "Număr", "Data", "Valabil până la", "Stare", "Pagini" }
               : new[] { "No.", "Type", "Title", "Issuer", "Number", "Date", "Valid until", "State", "Pages" },
            rows, null);
    }
}
