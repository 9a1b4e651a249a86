using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform.Cde.PdfRemarks;

/// <summary>
/// A <b>Zensaren Sheet Remark</b> is a comment a person wrote on a drawing, the way they would have in
/// Bluebeam or on a sheet — a cloud round a junction, a note, a pen mark, a little text box on a
/// pipe.
///
/// The comment is a PDF annotation, and every annotation knows its page, so every one lands on the
/// sheet it was written on, together with its replies and review state.
/// </summary>
public static class CdeRemarks
{
    public const string Class = "ZensarenSheetRemark";

    public static readonly string[] Statuses = ["open", "resolved", "closed"];

    /// <summary>Which file, and which of its pages, a PDF is.</summary>
    public sealed record SheetMatch(List<string?> PageSheets, string? Revision, string? IssueId, string By);

    /// <summary>
    /// Which sheets a PDF is.
    ///
    /// 1. The sheet the person chose.
    /// 2. The issue register, newest first: a PDF issued under the file's name, then one whose recorded
    ///    bytes match the file's.
    /// 3. The manifest that came with the file.
    /// 4. The file's name, read by the project's naming.
    /// </summary>
    public static SheetMatch Match(IModelView m, string fileName, int pages, IReadOnlyList<ManifestFile>? manifest, string? sheetId, byte[]? pdf = null)
    {
        var name = Path.GetFileName(fileName);

        // Always at least one entry, even for a file read as having zero pages.
        static List<string?> repeat(string? id, int pages) => [.. Enumerable.Repeat(id, Math.Max(pages, 1))];

        // A chosen sheet skips every lookup. The revision then comes only from the file's name.
        if (sheetId != null) return new(repeat(sheetId, pages), RevisionOf(name), null, "chosen");

        // What we have ourselves issued is the authority.
        // Newest first, so a later resubmission of a drawing that kept its name is the one believed.
        foreach (var issue in CdeIssues.All(m).AsEnumerable().Reverse())
        {
            // Names are compared case-insensitively, so the same name in a different case still
            // matches.
            if (issue.Files.FirstOrDefault(f => f.Kind == "pdf" && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) is not { } file) continue;

            if (file.SheetId != null) return new(repeat(file.SheetId, pages), issue.Revision, issue.Id, "issue");

            // A PDF that names no sheet: its pages follow the sheet PDFs of the same issue, in order.
            var order = issue.Files.Where(f => f.Kind == "pdf" && f.SheetId != null).Select(f => f.SheetId!).ToList();
            // For example, 3 pages and two sheet PDFs A and B in the issue give [A, B, null].
            // Pages beyond the issue's sheets stay unplaced.
            if (order.Count > 0) return new([.. Enumerable.Range(0, Math.Max(pages, 1)).Select(i => i < order.Count ? order[i] : null)], issue.Revision, issue.Id, "issue");
        }

        // Bytes the register recorded, for a renamed PDF. Checked after the match by name.
        if (pdf is not null)
        {
            foreach (var issue in CdeIssues.All(m).AsEnumerable().Reverse())
            {
                // Only the first Size bytes are hashed, so a file with bytes added after the
                // recorded length still matches. The recorded hash must be 64 hex characters.
                if (issue.Files.FirstOrDefault(f => f.Kind == "pdf" && f.Size > 0 && f.Size <= pdf.Length && f.Sha256.Length == 64 && Hashes.Sha256Hex(pdf.AsSpan(0, (int)f.Size)) == f.Sha256) is not { } file) continue;

                if (file.SheetId != null) return new(repeat(file.SheetId, pages), issue.Revision, issue.Id, "issue");

                // A JSON of the same name issued beside it: stop looking by bytes.
                if (issue.Files.Any(j => j.Kind == "json" && Path.GetFileNameWithoutExtension(j.Name) == Path.GetFileNameWithoutExtension(file.Name))) break;
                var order = issue.Files.Where(f => f.Kind == "pdf" && f.SheetId != null).Select(f => f.SheetId!).ToList();
                if (order.Count > 0) return new([.. Enumerable.Range(0, Math.Max(pages, 1)).Select(i => i < order.Count ? order[i] : null)], issue.Revision, issue.Id, "issue");
            }
        }

        if (manifest?.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) is { } file2)
        {
            // The sheet the manifest names, when the model still has it.
            if (file2.SheetId is { } id && m.Get(id) is { Class: "ZensarenSheet" } s) return new(repeat(id, pages), file2.Revision, file2.IssueId, "manifest");

            // A file that cannot prove which store sheet it is (no sheetId in the sidecar) is
            // matched to the PDFs of its issue in order.
            var order = manifest.Where(f => f.IssueId == file2.IssueId && f.SheetId != null && f.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).Select(f => f.SheetId!).ToList();
            if (file2.SheetId == null && order.Count > 0) return new([.. Enumerable.Range(0, Math.Max(pages, 1)).Select(i => i < order.Count ? order[i] : null)], file2.Revision, file2.IssueId, "manifest");
        }

        var naming = Cde.Naming(m);
        if (naming.Parse(name) is { } parsed)
        {
            // The sheet whose produced name is the file's stem, else the one whose name ends in the
            // part the naming read from the file.
            var stem = Path.GetFileNameWithoutExtension(name).Split('_')[0];
            // The stem is the part before the first '_'. For example, "A-101_P02.pdf" gives
            // "A-101".
            var s = m.OfClass("ZensarenSheet").FirstOrDefault(s => string.Equals(naming.For(m, s), stem, StringComparison.OrdinalIgnoreCase))
                    ?? m.OfClass("ZensarenSheet").FirstOrDefault(s => naming.For(m, s).Split('-')[^1] == parsed.Item7);
            if (s is not null) return new(repeat(s.Id, pages), parsed.Item8.Revision, null, "name");
        }

        return new(repeat(null, pages), RevisionOf(name), null, "none");
    }

    static string? RevisionOf(string name)
    {
        var parts = Path.GetFileNameWithoutExtension(name).Split('_');
        // A revision needs at least three '_' parts. For example, "X_Y_P02" gives "P02" when
        // IsRevision accepts it.
        return parts.Length >= 3 && CdeRevisions.IsRevision(parts[^1]) ? parts[^1] : null;
    }

    /// <summary>
    /// Read the remarks in a PDF. Each remark comes back with where it sits on the paper — a rectangle and,
    /// where there are lines, paths, in sheet millimetres — and with the sheet it was written on, ready to
    /// be handed to <see cref="Import"/>.
    ///
    /// Annotations on a page that no sheet was matched to are not read as remarks: the report counts them
    /// as unplaced.
    /// </summary>
    public static JsonObject FromPdf(IModelView m, byte[] pdf, string fileName, IReadOnlyList<ManifestFile>? manifest, string? sheetId)
    {
        var name = Path.GetFileName(fileName);
        PdfRead read;
        try { read = PdfAnnotations.Read(pdf); }
        catch (Exception e) { read = new([], [], ["The file could not be read: " + e.Message], 0); }

        var match = Match(m, name, read.Pages.Count, manifest, sheetId, pdf);
        var warnings = new List<string>(read.Warnings);
        var remarks = new JsonArray();
        int unplaced = 0;
        var readAt = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);

        var sheets = new JsonArray();
        for (int pi = 0; pi < read.Pages.Count; pi++)
        {
            var id = pi < match.PageSheets.Count ? match.PageSheets[pi] : null;
            // A matched id counts only while the model still holds it as a sheet.
            var sheet = id != null ? m.Get(id) is { Class: "ZensarenSheet" } s ? s : null : null;
            var page = read.Annotations.Where(a => a.Page == pi).ToList();
            sheets.Add(new JsonObject { ["page"] = pi + 1, ["sheetId"] = sheet?.Id, ["number"] = sheet?.Str("number"), ["name"] = sheet?.Name, ["annotations"] = page.Count });
            // Annotations on a page with no sheet are counted here and never turned into remarks.
            if (sheet is null) { unplaced += page.Count; continue; }

            var (sw, sh) = Sheets.PaperOf(sheet);
            var map = new PdfPageMap(read.Pages[pi], sw, sh);
            // There are 72/25.4 ≈ 2.8346 PDF points per millimetre.
            if (map.Scaled) warnings.Add($"Page {pi + 1} is {map.Displayed.Item1 / 2.834645669291339:0} × {map.Displayed.Item2 / 2.834645669291339:0} mm, not the sheet's {sw:0} × {sh:0} mm: its remarks were scaled onto the paper.");

            foreach (var remark in Thread(page, map, sheet.Id, name, match.Revision, match.IssueId, pi + 1, readAt))
                remarks.Add(remark);
        }

        return new()
        {
            ["file"] = name,
            ["pages"] = read.Pages.Count,
            ["annotations"] = read.Annotations.Count,
            ["skipped"] = read.Skipped,
            ["unplaced"] = unplaced,
            ["by"] = match.By,
            ["revision"] = match.Revision,
            ["issueId"] = match.IssueId,
            ["sheets"] = sheets,
            ["remarks"] = remarks,
            ["warnings"] = new JsonArray([.. warnings.Distinct().Select(x => (JsonNode)x)]),
        };
    }

    /// <summary>How an annotation was drawn, in the words the panel shows.</summary>
    public static string KindOf(string? subtype, string? intent) => subtype switch
    {
        "Text" => "note",
        "FreeText" => intent == "FreeTextCallout" ? "callout" : "text",
        "Highlight" => "highlight",
        "Underline" => "underline",
        "Squiggly" => "squiggly",
        "StrikeOut" => "strike",
        "Ink" => "ink",
        "Square" => "rect",
        "Circle" => "ellipse",
        "Line" => intent == "LineArrow" ? "arrow" : "line",
        "Polygon" => intent == "PolygonCloud" ? "cloud" : "polygon",
        "PolyLine" => "polyline",
        "Stamp" => "stamp",
        "Caret" => "caret",
        "Redact" => "redact",
        "FileAttachment" => "attachment",
        _ => "other",
    };

    /// <summary>
    /// Group a page's annotations into remarks and convert each to a sheet-space remark.
    ///
    /// Replies are gathered under the annotation that started the thread, oldest first; the last review
    /// state set on the thread becomes the remark's state.
    /// </summary>
    static IEnumerable<JsonObject> Thread(List<PdfAnnotation> page, PdfPageMap map, string sheetId, string file, string? revision, string? issueId, int pageNumber, string readAt)
    {
        // Keys must be unique within a page. A duplicate key makes ToDictionary throw.
        var byKey = page.ToDictionary(a => a.Key);
        var replies = page
            .Where(a => a.InReplyTo != null && byKey.ContainsKey(a.InReplyTo))
            .GroupBy(a => { var c = a; for (int i = 0; c.InReplyTo != null && byKey.TryGetValue(c.InReplyTo, out var p) && i < 32; i++) c = p; return c.Key; })
            .ToDictionary(g => g.Key, g => g.OrderBy(a => a.Modified ?? a.Created ?? "").ToList());

        // Annotations that start a thread, and replies whose parent is gone, are remarks; a state
        // change whose parent is gone is not.
        foreach (var a in page)
        {
            // A reply whose parent is on this page belongs inside that parent's thread, not as a
            // remark of its own.
            if (a.InReplyTo != null && byKey.ContainsKey(a.InReplyTo)) continue;
            // Only state changes whose parent is missing reach this line, and they are dropped
            // rather than shown as empty remarks.
            if (a.StateModel != null && a.InReplyTo != null) continue;
            var mine = replies.GetValueOrDefault(a.Key) ?? [];
            var r = new JsonObject
            {
                ["sheetId"] = sheetId,
                ["kind"] = KindOf(a.Subtype, a.Intent),
                ["text"] = a.Contents,
                ["subject"] = a.Subject,
                ["author"] = a.Author,
                ["date"] = a.Modified ?? a.Created,
                ["color"] = a.Color,
                ["source"] = new JsonObject { ["file"] = file, ["revision"] = revision, ["issueId"] = issueId, ["page"] = pageNumber, ["annot"] = a.Name ?? a.Key, ["read"] = readAt },
            };

            if (Geometry(a, map, out var rect, out var paths))
            {
                r["rect"] = rect;
                if (paths.Count > 0) r["paths"] = paths;
            }

            var thread = new JsonArray();
            string? state = null;
            foreach (var x in mine)
            {
                if (x.StateModel != null)
                {
                    // Only the Review state model counts, and "None" is ignored. The replies run
                    // oldest first, so the last state set on the thread wins.
                    if (x.StateModel == "Review" && x.State is { Length: > 0 } s and not "None") state = s;
                    continue;
                }
                thread.Add(new JsonObject { ["annot"] = x.Name ?? x.Key, ["author"] = x.Author, ["date"] = x.Modified ?? x.Created, ["text"] = x.Contents });
            }
            r["replies"] = thread;
            if (state != null) r["state"] = state;
            yield return r;
        }
    }

    /// <summary>
    /// An annotation's shape in sheet millimetres, as the rectangle round it and its lines.
    /// </summary>
    static bool Geometry(PdfAnnotation a, PdfPageMap map, out JsonArray rect, out JsonArray paths)
    {
        rect = [];
        paths = [];
        var xs = new List<double>();
        var ys = new List<double>();
        void Extend((double sx, double sy) p) { xs.Add(p.sx); ys.Add(p.sy); }
        JsonArray Trace(IEnumerable<(double x, double y)> pts)
        {
            var path = new JsonArray();
            foreach (var p in pts) { Extend(p); path.Add(Pair(p)); }
            return path;
        }
        IEnumerable<(double x, double y)> OnSheet(double[] flat) { for (int i = 0; i + 1 < flat.Length; i += 2) yield return map.ToSheet(flat[i], flat[i + 1]); }

        // The rectangle's corners always count towards the bounds, even when the annotation also
        // has paths.
        if (a.Rect is { } r)
            foreach (var (x, y) in new[] { (r[0], r[1]), (r[2], r[1]), (r[2], r[3]), (r[0], r[3]) })
            { var p = map.ToSheet(x, y); Extend(p); }

        switch (a.Subtype)
        {
            case "Ink":
                foreach (var stroke in a.InkList ?? [])
                    paths.Add(Trace(OnSheet(stroke)));
                break;
            case "Line":
                if (a.Line is { } line) paths.Add(Trace(OnSheet(line)));
                break;
            case "Polygon" or "PolyLine":
                if (a.Vertices is { } v) paths.Add(Trace(OnSheet(v)));
                break;
            case "Squiggly" or "Highlight" or "Underline" or "StrikeOut" or "Redact" when a.QuadPoints is { } q:
                // The corners are taken in the order 0, 1, 3, 2 so the path goes round the box
                // instead of crossing it diagonally.
                for (int i = 0; i + 7 < a.QuadPoints.Length; i += 8)
                    paths.Add(Trace(new[]
                    {
                        map.ToSheet(q[i], q[i+1]), map.ToSheet(q[i+2], q[i+3]),
                        map.ToSheet(q[i+6], q[i+7]), map.ToSheet(q[i+4], q[i+5]),
                    }));
                break;
        }

        // With no rectangle and no points there is nothing to place, and the remark carries no
        // rect.
        if (xs.Count == 0) return false;
        rect = [Math.Round(xs.Min(), 3), Math.Round(ys.Min(), 3), Math.Round(xs.Max(), 3), Math.Round(ys.Max(), 3)];
        return true;
    }

    internal static JsonArray Pair((double x, double y) p) => [p.x, p.y];

    public static JsonObject ToJson(Entity e)
    {
        var a = e.CloneAttrs();
        a["id"] = e.Id;
        a["name"] = e.Name;
        return a;
    }

    /// <summary>Every remark in the model, the oldest first.</summary>
    public static List<Entity> Of(IModelView m, string? sheetId = null) =>
        [.. m.OfClass(Class).Where(e => sheetId is null || e.Str("sheetId") == sheetId).OrderBy(e => e.Str("date") ?? "")];

    /// <summary>What a remark is called: what it says, else the kind of mark it is.</summary>
    static string Title(JsonObject r)
    {
        var line = string.Concat(((string?)r["text"] ?? "").Trim().Split('\n').FirstOrDefault(l => l.Trim().Length > 0) ?? "")
            .Trim();
        // 59 characters plus the ellipsis keeps the title at 60.
        if (line.Length > 60) line = line[..59] + "…";
        if (line.Length > 0) return line;
        var subject = (string?)r["subject"];
        if (!string.IsNullOrEmpty(subject)) return subject;
        return ((string?)r["kind"] ?? "remark") switch
        {
            "note" => "Note",
            "ink" => "Pen mark",
            "cloud" => "Cloud",
            var k => char.ToUpperInvariant(k[0]) + k[1..],
        };
    }

    /// <summary>
    /// Read remarks into a sheet. Writing one that is already there updates it — the key is where it was
    /// written — so reading the same PDF twice adds nothing.
    /// </summary>
    public static (int added, int updated, List<string> ids) Import(ICommandContext ctx, JsonArray remarks)
    {
        // Keys stay unique because Import updates a match instead of adding a second remark under
        // the same key.
        var existing = Of(ctx.Model).ToDictionary(KeyOf, e => e);
        int added = 0, updated = 0;
        var ids = new List<string>();

        foreach (JsonNode? n in remarks)
        {
            if (n is not JsonObject r) continue;
            var sheetId = (string?)r["sheetId"] ?? throw new CommandException("A remark names its sheet.");
            if (ctx.Model.Get(sheetId) is not { Class: "ZensarenSheet" }) throw new CommandException("There is no such sheet.");

            var attrs = (JsonObject)r.DeepClone();
            attrs.Remove("id");
            attrs.Remove("name");
            var state = (string?)attrs["state"];
            // The PDF's review state is used only when a remark is added. An update keeps the
            // stored status, so a status set by a person survives reading the PDF again.
            attrs.Remove("state");

            var key = KeyOf(attrs);
            if (existing.TryGetValue(key, out var hit))
            {
                attrs["status"] = hit.Str("status") ?? "open";
                ctx.Replace(hit.With(Title(attrs), attrs));
                ids.Add(hit.Id);
                updated++;
            }
            else
            {
                // "Completed" and "Accepted" arrive as "resolved". Every other state, or none,
                // arrives as "open".
                attrs["status"] = state is "Completed" or "Accepted" ? "resolved" : "open";
                var e = new Entity(ctx.NewId(), Class, Title(attrs), attrs);
                ctx.Add(e);
                // Recorded at once, so the same key appearing twice in one batch updates the first
                // remark instead of adding two.
                existing[key] = e;
                ids.Add(e.Id);
                added++;
            }
        }
        return (added, updated, ids);
    }

    /// <summary>Where it was written. A second look at the same PDF then finds the remark already there.</summary>
    static string KeyOf(Entity e) => KeyOf(e.Attrs);

    static string KeyOf(JsonObject attrs)
    {
        var src = attrs["source"] as JsonObject;
        // The file name is lower-cased so a change only in its case still finds the remark. For
        // example, a key reads "sheetId|drawing.pdf|annotName".
        return $"{(string?)attrs["sheetId"]}|{((string?)src?["file"] ?? "").ToLowerInvariant()}|{(string?)src?["annot"]}";
    }

    /// <summary>The remarks a command names — one, or several: the screen moves them together.</summary>
    static List<Entity> Chosen(ICommandContext ctx, JsonObject a)
    {
        // "ids" takes precedence over "id", and entries that are not strings are dropped.
        var ids = (a["ids"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToList()
            ?? ((string?)a["id"] is { } one ? [one] : []);
        // One unknown id fails the whole command before any remark is changed.
        var es = ids.Select(id => ctx.Model.Get(id) is { Class: Class } e ? e : throw new CommandException("There is no such remark.")).ToList();
        if (es.Count == 0) throw new CommandException("Which remark?");
        return es;
    }

    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "Remark", [], "#c0392b", "resource", false));

        r.Command("cde.importRemarks", "Read PDF remarks", (ctx, a) =>
        {
            var (added, updated, ids) = Import(ctx, (a["remarks"] as JsonArray) ?? []);
            return new JsonObject { ["added"] = added, ["updated"] = updated, ["ids"] = new JsonArray(ids.Select(x => (JsonNode)x).ToArray()) };
        });

        r.Command("cde.setRemarkStatus", "Remark status", (ctx, a) =>
        {
            var state = (string?)a["status"] ?? "";
            // The status is checked before any remark is touched.
            if (!Statuses.Contains(state)) throw new CommandException("A remark is open, resolved or closed.");
            foreach (var e in Chosen(ctx, a))
            {
                var attrs = e.CloneAttrs();
                attrs["status"] = state;
                ctx.Replace(e.With(null, attrs));
            }
            return null;
        });

        r.Command("cde.deleteRemarks", "Delete remarks", (ctx, a) =>
        {
            foreach (var e in Chosen(ctx, a)) ctx.Remove(e.Id);
            return null;
        });

        r.Query("cde.remarks", (q, a) => new JsonArray([.. Of(q.Model, (string?)a["sheetId"]).Select(e => (JsonNode)ToJson(e))]));

        // What is written on a PDF, proposed rather than committed: nothing is saved until
        // the person has looked, which is the point of a review.
        r.Query("cde.pdfRemarks", (q, a) =>
        {
            byte[] bytes;
            // A missing "data" field decodes to no bytes and is reported as an empty file.
            try { bytes = Convert.FromBase64String((string?)a["data"] ?? ""); }
            catch (FormatException) { throw new CommandException("The file's bytes are not base64."); }
            if (bytes.Length == 0) throw new CommandException("The file is empty.");
            // No manifest is passed here, so matching uses the chosen sheet, the issue register or
            // the file's name.
            return FromPdf(q.Model, bytes, (string?)a["name"] ?? "file.pdf", null, (string?)a["sheetId"]);
        });
    }
}

/// <summary>One PDF an issue manifest lists beside the file: its name, sheet and revision, and the manifest (issue) it came in.</summary>
public sealed record ManifestFile(string Name, string? SheetId, string Revision, string IssueId);
