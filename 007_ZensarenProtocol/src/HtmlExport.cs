using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Package;
using Zensaren.Platform;
using Zensaren.Drawing.Export;
using Zensaren.Drawing.Views;

namespace Zensaren.Protocol;

/// <summary>
/// One self-contained HTML document: every drawing view and sheet as an SVG, the model as a base64
/// GLB, the tables, the properties of every element they pick, the storeys and the viewer script,
/// with the project package behind the page when asked for. <see cref="Write"/> writes it headless.
/// </summary>
public static class HtmlExport
{
    public const string Format = "zensaren-html";
    public const int Version = 1;
    const double Margin = 10; // the margin around each drawing on the paper

    /// <summary>The drawings the document offers by default: per storey a plan of its own when no
    /// floor plan draws it, then every plan of that storey; then sections and elevations by name;
    /// then sheets by number and name.</summary>
    public static List<JsonObject> DefaultDrawings(IModelView m)
    {
        var all = new List<JsonObject>();
        var views = m.OfClass("ZensarenView").ToList();
        foreach (var storey in Spatial.Storeys(m).OrderBy(s => s.Num("elevation", 0)))
        {
            // A storey with no floor plan of its own gets a synthetic "plan:" id so every storey
            // is offered.
            if (views.Where(v => FloorPlanOf(v, storey.Id)).ToList().Count == 0)
                all.Add(Item("plan:" + storey.Id, storey.Name, "plan"));
            foreach (var v in views.Where(v => (v.Str("kind") ?? "plan") == "plan" && v.Str("storeyId") == storey.Id))
                all.Add(Item(v.Id, v.Name, "plan"));
        }
        foreach (var kind in new[] { "section", "elevation" })
            foreach (var v in views.Where(v => v.Str("kind") == kind).OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase))
                all.Add(Item(v.Id, v.Name, kind));
        // Sheet numbers sort ordinally, so "10" comes before "2"; names break ties ignoring case.
        foreach (var s in m.OfClass("ZensarenSheet").OrderBy(s => s.Str("number") ?? "", StringComparer.Ordinal)
                 .ThenBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase))
            all.Add(Item(s.Id, s.Name, "sheet", s.Str("number")));
        return all;
    }

    // a plan view that draws the storey it names, is not on the site and is not a foundation plan. A view that
    // never named a kind still counts as a plan.
    static bool FloorPlanOf(Entity v, string storeyId)
    {
        if ((v.Str("kind") ?? "plan") != "plan" || v.Str("storeyId") != storeyId || v.Str("site") != null) return false;
        // A foundation flag that is not a boolean counts as set whenever its text is non-empty.
        if (v.Attrs["foundation"] is JsonValue fj && (fj.TryGetValue<bool>(out var b) ? b : fj.ToString().Length > 0)) return false;
        return true;
    }

    static JsonObject Item(string id, string name, string kind, string? number = null)
    {
        var o = new JsonObject { ["id"] = id, ["name"] = name, ["kind"] = kind };
        // the sheet's number rides along
        if (number is { Length: > 0 }) o["number"] = number;
        return o;
    }

    // ---- drawing: one view on a sheet -----------------------------

    /// <summary>A rendered view on paper: model metres scaled to millimetres by the view's scale, turned by
    /// <paramref name="turn"/>, Y flipped so height reads up, with a margin around. The pens and the picks
    /// are clipped to the page. <paramref name="title"/> and <paramref name="lineCap"/> go to the page.</summary>
    public static (PaperPage Page, List<SvgPick> Picks) ViewOnPaper(Views.Rendered r, string title = "", string lineCap = "round", double turn = 0)
    {
        // At 1:100, 1000/100 = 10 mm of paper per model metre.
        double k = 1000.0 / r.Scale; // paper mm per model metre
        // the bounds of the turned pens when turned; a unit box when there is nothing to bound
        var (min, max) = (turn == 0 ? r.Bounds : Turning.Bounds(r.Pens, turn)) ?? (new Vec2(0, 0), new Vec2(1, 1));
        Vec2 P(Vec2 p) // model metres -> paper mm, Y down
            { p = Turning.Turn(p, turn); return new Vec2(Margin + (p.X - min.X) * k, Margin + (max.Y - p.Y) * k); }
        // At least 20 mm each way so a tiny or point-sized drawing still has a page; e.g. a 2 m
        // wide plan at 1:100 is 20 mm plus 20 mm margins, 40 mm.
        double w = Math.Max(20, (max.X - min.X) * k + 2 * Margin), h = Math.Max(20, (max.Y - min.Y) * k + 2 * Margin);
        // The turn goes to ClipToBox in degrees and the scale as metres of model per paper
        // millimetre.
        var pens = r.Pens.Select(p => Sheets.ClipToBox(p, P, 0, 0, w, h, null, turn * 180 / Math.PI, r.Scale / 1000))
            .OfType<Pen>().ToList();
        return (new PaperPage(w, h, pens, title, lineCap),
            Picks(r.Marks, P, 0, 0, w, h));
    }

    /// <summary>Every pickable mark with an owner as a pick: its PICK lines and the loops in its data, taken to
    /// paper and clipped to the box; a mark with nothing left is dropped.</summary>
    static List<SvgPick> Picks(IEnumerable<ViewMark> marks, System.Func<Vec2, Vec2> toPaper, double x0, double y0, double x1, double y1)
    {
        var outp = new List<SvgPick>();
        foreach (var m in marks)
        {
            if (!m.Pick || m.Owner == null) continue;
            var pick = new Pen("PICK", "#000000", 0);
            foreach (var (p1, p2, color, w, _, _) in m.Lines)
                if (color == "PICK") pick.Segments.Add((p1, p2));
            // each loop a flat [x0, y0, x1, y1, ...] list
            foreach (var a in m.Data?["loops"] as JsonArray ?? new JsonArray())
            {
                if (a is not JsonArray p) continue;
                var pts = new List<Vec2>();
                // Steps two numbers at a time; an odd trailing value is ignored, a non-number
                // reads as 0, and fewer than three points make no loop.
                for (int i = 0; i + 1 < p.Count; i += 2)
                    pts.Add(new Vec2(Json.Number(p[i]) ?? 0, Json.Number(p[i + 1]) ?? 0));
                if (pts.Count >= 3) pick.Loops.Add(pts);
            }
            if (Sheets.ClipToBox(pick, toPaper, x0, y0, x1, y1) is { } clipped)
                // a pick that has loops leaves out its segments when there are more than 400 of them
                outp.Add(new SvgPick(m.Owner, clipped.Loops, clipped.Loops.Count > 0 && clipped.Segments.Count > 400 ? Array.Empty<(Vec2, Vec2)>() : clipped.Segments));
        }
        return outp;
    }

    /// <summary>The SVG of a sheet or of a drawing view, its paper size, and whether it has anything to pick
    /// (a sheet also when it places content). Null for a 3D view, an id that is no view, or a view with nothing
    /// to draw.</summary>
    public static (string Svg, double W, double H, bool Taken)? Drawing(IQueryContext q, string id)
    {
        var m = q.Model;
        string lineCap = DraftingResources.Book(m).LineCap;
        // only images carry bytes to embed
        byte[]? ImageBytes(string imgId) => m.Get(imgId) is { Class: "ZensarenImage" } img ? Images.Bytes(img) : null;
        if (m.Get(id) is { Class: "ZensarenSheet" } sheet)
        {
            var placed = Sheets.Place(q, sheet);
            var page = Sheets.Compose(q, sheet, placed);
            // every drawing placement's picks
            var picks = placed.Where(p => !p.Content)
                .SelectMany(p => Picks(p.Drawing!.Marks, p.ToPaper, p.X0, p.Y0, p.X1, p.Y1))
                .ToList();
            return (SvgWriter.Write(page, picks, ImageBytes), page.W, page.H,
                picks.Count > 0 || placed.Any(p => p.Content));
        }
        // A 3D view returns null here because the model travels as the GLB instead.
        if (Views.Find(m, id) is not { } v || v.Str("kind") == "3d") return null; // a 3D view is the GLB's
        var r = Views.Render(q, v);
        if (r.Problem != null || r.Bounds == null || r.Pens.Count == 0) return null; // nothing to draw
        var (viewPage, viewPicks) = ViewOnPaper(r, v.Name, lineCap, Views.Turn(m, v));
        return (SvgWriter.Write(viewPage, viewPicks, ImageBytes), viewPage.W, viewPage.H, viewPicks.Count > 0);
    }

    /// <summary>Whether a drawing is taken by default: one that has something to pick is; one whose render
    /// throws a <see cref="CommandException"/> counts as taken too.</summary>
    public static bool TakenByDefault(IQueryContext q, string id)
    {
        // A render that throws counts as taken so a failing drawing is still offered rather than
        // hidden.
        try { return Drawing(q, id) is { Taken: true }; }
        catch (CommandException) { return true; }
    }

    // ---- the picking behind the tables: properties + quantities -

    /// <summary>One element's entry in the <c>elements</c> map: name, class, type, storey, materials, the
    /// class's own fields by kind, its property sets and its quantity sets.</summary>
    public static JsonObject Properties(IQueryContext q, ModuleCatalog catalog, Entity e)
    {
        var m = q.Model;
        var o = new JsonObject { ["name"] = e.Name, ["class"] = e.Class };
        var type = m.RelatingOf(e.Id, "IfcRelDefinesByType");
        if (type != null) o["type"] = type.Name;
        var st = Spatial.StoreyOf(m, e.Id);
        if (st != null) o["storey"] = st.Name;
        var materials = new List<string>();
        var layers = LayerSets.BandsOf(m, e.Id);
        if (layers != null)
            foreach (var band in layers)
                if (band.Material is { } mid && m.Get(mid)?.Name is { } mn && !materials.Contains(mn)) materials.Add(mn);
        if (materials.Count == 0)
        {
            // The direct material is only tried when no layer set gave one, the element's own
            // before its type's.
            var dir = DirectMaterial(e, m) ?? (type != null ? DirectMaterial(type, m) : null);
            if (dir != null) materials.Add(dir);
        }
        if (materials.Count > 0) o["material"] = string.Join(", ", materials);
        var sets = new JsonArray();
        var fields = catalog.Class(e.Class);
        if (fields != null)
        {
            var props = new JsonArray();
            foreach (var f in fields.Fields)
                if (Value(m, f, e.Attrs[f.Key]) is { } v) props.Add(new JsonArray(f.Label, v));
            if (props.Count > 0) sets.Add(new JsonObject { ["name"] = fields.Label, ["props"] = props });
        }
        var entity = e.Attrs["properties"] as JsonObject
            ?? e.Attrs["imported"]?["properties"] as JsonObject
            ?? new JsonObject();
        foreach (var s in entity)
            if (s.Value is JsonObject set)
            {
                var props = new JsonArray();
                foreach (var p in set)
                    if (p.Value is JsonValue jv) props.Add(new JsonArray(p.Key, jv.ToString()));
                if (props.Count > 0) sets.Add(new JsonObject { ["name"] = s.Key, ["props"] = props });
            }
        o["sets"] = sets;
        var quantities = new JsonArray();
        IReadOnlyList<QuantitySet> sets2;
        // An element whose quantities cannot be computed still gets an entry, with no quantity
        // sets.
        try { sets2 = q.Quantities(e.Id); } catch (CommandException) { sets2 = Array.Empty<QuantitySet>(); }
        foreach (var set in sets2)
        {
            var props = new JsonArray();
            foreach (var kv in set.Quantities)
                props.Add(new JsonArray(kv.Label ?? kv.Name, kv.Value.ToString(kv.Kind == "COUNT" ? "0" : "0.###", CultureInfo.InvariantCulture) + (kv.Unit.Length > 0 ? " " + kv.Unit : "")));
            // A set for one part of the element is named "set · part" to keep parts apart.
            if (props.Count > 0) quantities.Add(new JsonObject { ["name"] = set.PartName is { Length: > 0 } p ? set.Name + " · " + p : set.Name, ["props"] = props });
        }
        o["quantities"] = quantities;
        return o;
    }

    static string? Value(IModelView m, FieldDescriptor f, JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        return f.Kind switch
        {
            "table" or "color" => null,
            "bool" => v.TryGetValue<bool>(out var b) ? (b ? "Yes" : "No") : null,
            "ref" or "material" => v.TryGetValue<string>(out var id) ? m.Get(id)?.Name ?? id : null,
            "length" => Json.Number(v) is { } x && double.IsFinite(x) ? x.ToString("0.###", CultureInfo.InvariantCulture) + " m" : null,
            "angle" => Json.Number(v) is { } x2 && double.IsFinite(x2) ? x2.ToString("0.##", CultureInfo.InvariantCulture) + "°" : null,
            "number" => Json.Number(v) is { } x3 && double.IsFinite(x3) ? x3.ToString("0.###", CultureInfo.InvariantCulture) : null,
            _ => v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null,
        };
    }

    // the name of an IfcMaterial the entity names itself, or else the one associated with it
    static string? DirectMaterial(Entity x, IModelView m)
    {
        Entity? mat = x.Str("material") is { } mid && m.Get(mid) is { Class: "IfcMaterial" } s ? s : m.RelatingOf(x.Id, "IfcRelAssociatesMaterial");
        return mat?.Class == "IfcMaterial" ? mat.Name : null;
    }

    // ---- the whole document: one file -------------------------------

    /// <summary>Makes a text safe inside a script element: "&lt;/script" is written "&lt;\/script" and
    /// "&lt;!--" is written "&lt;\!--". <see cref="Unscript"/> is its inverse.</summary>
    public static string Script(string s) =>
        Regex.Replace(s, @"</(script)", @"<\/$1", RegexOptions.IgnoreCase).Replace("<!--", @"<\!--");
    /// <summary>
    /// Undoes Script only for the two sequences Script writes, so a text that already held
    /// "&lt;\/script" before Script is also turned back, and the round trip is not exact for such
    /// input.
    /// </summary>
    public static string Unscript(string s) => Regex.Replace(s, @"<\\/(script)", "</$1", RegexOptions.IgnoreCase).Replace(@"<\!--", "<!--");

    // Relaxed escaping; "<" is escaped by hand below so the JSON can never close its script element.
    static readonly JsonSerializerOptions Relaxed = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public static string JsonText(JsonNode data) =>
        data.ToJsonString(Relaxed).Replace("<", "\\u003c");

    public static string Page(JsonObject data, string? glbBase64, IReadOnlyList<(string Name, string Svg)> drawings, string? viewer, string title, string lang, string? hint = null)
    {
        // Writing straight into one StringBuilder avoids the string-concat temporaries per drawing.
        var b = new StringBuilder();
        // title is caller-supplied (a project's own name), and the <title> element below is an HTML
        // context - escape its text content too, not just the tab name.
        string te = SvgWriter.Escape(title);
        b.Append("<!DOCTYPE html>\n<html lang=\"").Append(SvgWriter.Escape(lang)).Append("\">\n")
            .Append("<head>\n<meta charset=\"utf-8\">\n").Append(HtmlPackage.Meta).Append('\n')
            .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n")
            .Append(ZaltanorLocale.Thai ? "<meta name=\"generator\" content=\"ZaltanorBIM\">\n" : "<meta name=\"generator\" content=\"Zensaren\">\n")
            .Append("<title>").Append(te).Append("</title>\n")
            .Append("<style>html,body{margin:0;height:100%;font:14px/1.45 system-ui,-apple-system,'Segoe UI',sans-serif;background:#f6f7f9;color:#1f2328}")
            .Append("@media (prefers-color-scheme:dark){html,body{background:#16181c;color:#e6e8eb}}")
            .Append("#zensaren-start{max-width:36rem;margin:12vh auto;padding:0 16px}#zensaren-start h1{font-size:1.4rem;margin:0 0 .5rem}")
            .Append("plaintext{display:none}")
            .Append("</style>\n</head>\n<body>\n")
            .Append("<div id=\"zensaren-start\"><h1>").Append(te).Append("</h1><p>").Append(SvgWriter.Escape(hint ?? "A Zensaren project. To work on it, open this file in Zensaren: File → Open.")).Append("</p><noscript><p>Turn on JavaScript to see the model and its drawings.</p></noscript></div>\n");
        b.Append("<script type=\"application/json\" id=\"zensaren-data\">").Append(JsonText(data)).Append("</script>\n");
        if (glbBase64 != null) b.Append("<script type=\"application/octet-stream\" id=\"zensaren-glb\">").Append(glbBase64).Append("</script>\n");
        foreach (var (name, svg) in drawings)
            b.Append("<script type=\"image/svg+xml\" data-drawing=\"").Append(SvgWriter.Escape(name)).Append("\">").Append(Script(svg)).Append("</script>\n");
        if (viewer != null)
            b.Append("<script id=\"zensaren-viewer\">").Append(Script(viewer)).Append("</script>\n");
        return b.Append("</body>\n</html>").ToString();
    }

    // ---- write side (headless emit.html) -----------------------------------------------------

    static string Title(Session session) => Sheets.ProjectName(session.Reader);

    public static (byte[] Html, JsonObject Sizes) Write(Session session, ProjectFiles files, HtmlExportOptions o, Func<Session, string?, (string Text, IReadOnlyCollection<string> Ids)?>? glb = null)
    {
        IQueryContext q = session.Reader;
        IModelView m = session.Model;
        string title = Title(session);
        var sizes = new JsonObject();
        // The drawings: the ids asked for, or else every default drawing that is taken by default.
        var defaults = DefaultDrawings(m).ToDictionary(d => (string)d["id"]!);
        var ids = o.Drawings ?? defaults.Keys.ToArray();
        var shown = new JsonArray();
        var drawings = new List<(string Name, string Svg)>();
        var props = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in ids.Distinct())
        {
            // With explicit ids every drawing that renders is kept even when it has nothing to
            // pick; with defaults only taken ones survive. Null from Drawing (3D view, unknown id,
            // empty render) always skips the id.
            (string Svg, double W, double H, bool Taken)? drawn;
            try { drawn = Drawing(q, id); } catch (CommandException) { continue; }
            if (drawn is not (var svg, var w, var h, var taken) || (o.Drawings == null && !taken)) continue;
            // A default drawing's item is cloned so adding w and h does not change the dictionary
            // entry; an id that is neither default, entity nor view still gets a plan item named
            // by its id.
            var item = defaults.TryGetValue(id, out var d) ? (JsonObject)d.DeepClone()
                : m.Get(id) is { } sheet ? Item(id, sheet.Name, sheet.Class == "ZensarenSheet" ? "sheet" : sheet.Str("kind") ?? "plan", sheet.Str("number"))
                : Views.Find(m, id) is { } v ? Item(id, v.Name, v.Str("kind") ?? "plan")
                : Item(id, id, "plan");
            item["w"] = Math.Round(w, 2);
            item["h"] = Math.Round(h, 2);
            shown.Add(item);
            drawings.Add((id, svg));
            // every element a drawn group picks
            foreach (Match mt in Regex.Matches(svg, @"data-gid=""([^""]+)"""))
                props.Add(mt.Groups[1].Value);
        }
        // Bytes of UTF-8 SVG before script escaping, so it can run slightly under what the page
        // holds.
        sizes["drawings"] = drawings.Sum(s => (long)Encoding.UTF8.GetByteCount(s.Svg));
        // the model: this view's GLB and the elements it holds
        string? model3d = null;
        if (o.Model3d && glb != null && glb(session, o.ViewId) is (var text, var ids3d)) { model3d = text; props.UnionWith(ids3d); }
        // Counts characters of the base64 text, which equal its bytes since base64 is ASCII.
        sizes["model3d"] = model3d?.Length ?? 0;
        // The tables: every registered module's table, with the elements its rows name.
        var tables = new JsonArray();
        if (o.Tables)
            foreach (var mt in session.Catalog.All<IPageTables>())
            {
                PageTable? t;
                try { t = mt.Table(q); } catch (CommandException) { continue; }
                if (t == null) continue;
                tables.Add(t.ToJson());
                foreach (var row in t.Rows) props.UnionWith(row.Elements);
            }
        // The picking: the properties of exactly the ids anything shown picks, in a stable order.
        var elements = new JsonObject();
        // Ordinal order keeps the elements map in the same order for the same model, whatever
        // order drawings, the GLB and tables added ids; ids no longer in the model are left out.
        foreach (var id in props.Order(StringComparer.Ordinal))
            if (m.Get(id) is { } e) elements[id] = Properties(q, session.Catalog, e);
        var storeys = new JsonArray(Spatial.Storeys(m).OrderBy(s => s.Num("elevation", 0))
            .Select(s => (JsonNode)new JsonObject { ["id"] = s.Id, ["name"] = s.Name, ["elevation"] = s.Num("elevation", 0) })
            .ToArray());
        var data = new JsonObject
        {
            ["format"] = HtmlExport.Format,
            ["version"] = HtmlExport.Version,
            ["project"] = title,
            ["edition"] = o.Edition ?? session.Product.Name,
            ["app"] = o.App ?? "Zensaren", // the footer always has a name to read
            ["date"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            ["lang"] = o.Lang,
            ["strings"] = o.Strings?.DeepClone() ?? new JsonObject(),
            ["theme"] = o.Theme?.DeepClone(),
            ["hasProject"] = o.Project,
            ["model3d"] = model3d != null,
            ["storeys"] = storeys,
            ["drawings"] = shown,
            ["tables"] = tables,
            ["elements"] = elements,                 // the elements the marks and rows pick
        };
        // the start page's text, from the strings when they have it, else the English
        string Res(string en) => (string?)o.Strings?[en] is { Length: > 0 } s ? s : en;
        // The hint says to open in Zensaren only when the project is embedded, since only then can it
        // be reopened.
        string startHint = Res(o.Project
            ? "A Zensaren project. To work on it, open this file in Zensaren: File → Open."
            : "A model exported from Zensaren, to look at in a browser.");
        string page = Page(data, model3d, drawings, o.Viewer, title + " — " + (o.Edition ?? session.Product.Name), o.Lang, startHint);
        sizes["page"] = Encoding.UTF8.GetByteCount(page);
        sizes["viewer"] = o.Viewer?.Length ?? 0;
        using var ms = new MemoryStream();
        long before = 0;
        // The callback records the stream position before the project package goes in, so the
        // project size below is what the package added; without a project it stays zero.
        HtmlPackage.Write(ms, page,
            o.Project ? s => { before = s.Position; ProjectPackage.Write(session, s, files.Versions(session), files.IssueFilesOf(session), files.Foreign(session)); } : null);
        sizes["project"] = o.Project ? ms.Length - before : 0;
        sizes["total"] = ms.Length;
        return (ms.ToArray(), sizes);
    }

    /// <summary>The estimate before writing: the default drawings, each marked whether it is taken by default
    /// (and empty when not), whether any table has content, and the sizes - the project package as written, the
    /// model's GLB when <paramref name="glbSize"/> can tell, and fixed guesses per drawing and per sheet.</summary>
    public static JsonObject Plan(Session session, ProjectFiles files, Func<Session, string?, long>? glbSize = null, string? viewId = null)
    {
        IQueryContext q = session.Reader;
        var all = DefaultDrawings(session.Model);
        // Each default drawing is rendered once here to decide taken, so planning costs about one
        // render per drawing.
        foreach (var d in all) { bool taken = TakenByDefault(q, (string)d["id"]!); d["default"] = taken; if (!taken) d["empty"] = true; }
        bool hasTables = false;
        foreach (var mt in session.Catalog.All<IPageTables>())
        {
            // One table with content is enough; the rest are not asked.
            try { if (mt.Table(q) != null) { hasTables = true; break; } }
            catch (CommandException) { }
        }
        using var ms = new MemoryStream();
        // The project package is written in full so its size is exact, unlike the fixed guesses
        // for drawings.
        ProjectPackage.Write(session, ms, files.Versions(session), files.IssueFilesOf(session), files.Foreign(session));
        var sizes = new JsonObject
        {
            ["project"] = ms.Length,
            ["model3d"] = glbSize?.Invoke(session, viewId) ?? 0,
            // rough sizes of one drawing's and one sheet's svg
            ["drawing"] = 60000,
            ["sheet"] = 150000,
        };
        return new JsonObject { ["drawings"] = new JsonArray(all.ToArray()), ["tables"] = hasTables, ["sizes"] = sizes };
    }

    /// <summary>The document's own name: the session's own file when there is one, the project's own name
    /// otherwise.</summary>
    public static string FileName(Session session)
    {
        string? path = session.Path;
        // Without a saved file the project name is made file-safe, falling back to "project".
        string stem = path != null ? System.IO.Path.GetFileNameWithoutExtension(path) : SafeName(Title(session));
        return stem + ".html";
    }

    static string SafeName(string s) => FileNames.Stem(s, "project", "_");
}
