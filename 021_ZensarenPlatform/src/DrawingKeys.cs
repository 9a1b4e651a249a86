/*
 * Turns IfcAnnotation entities bound to a view by viewId into drawable marks: material or line
 * legends, scale bars and north arrows, each built as a ViewMark whose paper-millimetre sizes are
 * multiplied by the view's Mm factor. Marks dispatches on the annotation's predefined type to
 * LegendMark, ScaleBarMark or NorthArrowMark. Legend rows come from Entries, which walks the
 * placements on the view's sheet and gathers cut, seen or tagged materials, or pen line styles,
 * into a dictionary keyed by row name. Register adds four commands that create or change these
 * annotations; every one passes its arguments through Apply for validation, and the legend paths
 * call FreezeKeys once the entity has been added or replaced.
 */
namespace Zensaren.Platform;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

/// <summary>
/// The marks a sheet or view carries besides its drawings: a material or line legend, a scale bar and a north arrow.
/// Each is an <c>IfcAnnotation</c> tied to a view by <c>viewId</c>, drawn as a <see cref="ViewMark"/> in paper millimetres.
/// </summary>
public static class DrawingKeys
{
    /// <summary>
    /// Predefined-type values that mark an IfcAnnotation as one of the three keys; Marks, On,
    /// SiteKeys and the update command compare against them exactly.
    /// </summary>
    public const string Legend = "SHEETLEGEND";
    /// <summary>
    /// Also used as the layer name of the standard scale bar's cells, and NorthArrow below doubles
    /// as the arrow's layer off site plans.
    /// </summary>
    public const string ScaleBar = "SCALEBAR";
    public const string NorthArrow = "NORTHARROW";
    /// <summary>
    /// Default north arrow size in paper millimetres, and the reference for scaling: symbol and
    /// letter heights are multiplied by size / ArrowSize, so a 28 mm arrow draws everything at
    /// twice the base size.
    /// </summary>
    public const double ArrowSize = 14;
    /// <summary>
    /// Legend layout in paper millimetres, each multiplied by c.Mm when placed: row pitch, swatch
    /// width and height, label and title text heights, and the key-circle column width reserved
    /// when any row has a key.
    /// </summary>
    private const double Row = 7;
    private const double Swatch = 14;
    private const double SwatchH = 5;
    private const double Label = 2.5;
    private const double TitleH = 3.5;
    private const double KeyW = 8;

    /// <summary>
    /// Yields lazily, one mark per annotation on the current view. Unknown predefined types and
    /// builders that return null add nothing. The try only wraps construction because C# forbids
    /// yield return inside a try that has a catch; a CommandException from one annotation drops
    /// that mark and the rest are still drawn.
    /// </summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        foreach (var annotation in c.Model.OfClass("IfcAnnotation").Where(x => x.Str("viewId") == c.View.Id))
        {
            ViewMark mark = null;
            try
            {
                if (annotation.PredefinedType == Legend)
                    mark = LegendMark(c, annotation);
                else if (annotation.PredefinedType == ScaleBar)
                    mark = ScaleBarMark(c, annotation);
                else if (annotation.PredefinedType == NorthArrow)
                    mark = NorthArrowMark(c, annotation);
            }
            catch (CommandException)
            {
            }
            if (mark != null)
                yield return mark;
        }
    }

    /// <summary>
    /// Invariant culture with at most two decimals and no trailing zeros: 0.5 gives "0.5", 2.0
    /// gives "2", 1.256 gives "1.26".
    /// </summary>
    private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Fills the row template with the material's fields, splits the result on em dashes, trims and
    /// drops empty pieces, then rejoins with " — ". A field that fills to nothing therefore leaves
    /// no dangling dash: "Brick — " becomes "Brick". If every piece is empty the material's own
    /// name is used.
    /// </summary>
    public static string RowText(IModelView m, Entity mat, string key, string template)
    {
        var parts = TagText.Fill(template, m, mat, MaterialKeys.Fields(m, mat, key), "mm", null)
            .Split('—', StringSplitOptions.None)
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .ToList();
        if (parts.Count != 0)
            return string.Join(" — ", parts);
        return mat.Name;
    }

    /// <summary>
    /// Built-in kinds come first, then the Kind of each registered ILegendKind; Apply checks a
    /// requested kind against this list. Duplicates are kept.
    /// </summary>
    public static IReadOnlyList<string> KindsOf(IServices services)
    {
        var kinds = new List<string>();
        kinds.AddRange(LegendKinds);
        kinds.AddRange(services.All<ILegendKind>().Select(k => k.Kind));
        return kinds.AsReadOnly();
    }

    /// <summary>
    /// Picks the views a custom legend kind reads. An explicit sourceViewId wins only if it
    /// resolves to a view that is not paper; otherwise all placed views on the sheet holding the
    /// view are used, then the view itself when it is not paper, and an empty list when it is a
    /// paper view on no sheet.
    /// </summary>
    public static List<Entity> SourceViews(IQueryContext q, Entity view, Entity legend)
    {
        var model = q.Model;
        string sourceId = legend.Str("sourceViewId");
        if (sourceId != null)
        {
            var source = Views.Find(model, sourceId);
            if (source is not null && !PaperViews.Is(source))
                return new List<Entity> { source };
        }
        var sheet = PaperViews.SheetOf(model, view);
        if (sheet is not null)
            return PaperViews.Placements(q, sheet).Where(p => !p.Content).Select(p => p.View).ToList();
        if (!PaperViews.Is(view))
            return new List<Entity> { view };
        return new List<Entity>();
    }

    /// <summary>
    /// Builds the rows of a built-in legend from the views placed on the sheet that holds view;
    /// with no sheet it returns no rows. Without a how the material source defaults to cut with no
    /// keys.
    /// </summary>
    public static List<Entry> Entries(IQueryContext q, Entity view, string kind, string lang = null, MaterialRows how = null)
    {
        how ??= new MaterialRows("cut", false, null);
        var m = q.Model;
        var sheet = PaperViews.SheetOf(m, view);
        if (sheet is null)
            return new List<Entry>();
        // Placements flagged Content are left out here, as in every placement lookup in this
        // class.
        var placements = PaperViews.Placements(q, sheet).Where(p => !p.Content).ToList();

        // Line legend: one row per distinct role, line type and width. Pens with no segments, no
        // stroke, zero width or a layer outside Roles are skipped. TryAdd keeps the first pen's
        // stroke and dash for a repeated label. Rows are sorted widest first, then by ordinal
        // name, and capped at 30.
        if (kind == "lines")
        {
            var book = DraftingResources.Book(m);
            var lines = new Dictionary<string, Entry>();
            foreach (var pen in placements.SelectMany(p => p.Drawing.Pens))
            {
                if (pen.Segments.Count == 0 || pen.Stroke == null || pen.Width <= 0 || !Roles.TryGetValue(pen.Layer, out var role))
                    continue;
                string lineType = LineTypeName(book, pen.Dash);
                // Untranslated, a continuous 0.5 mm pen on CUT reads "Cut · continuous · 0.5 mm";
                // the role and line-type words pass through DrawingWords.Of with the legend's
                // language.
                string name = $"{DrawingWords.Of(role, lang)} · {DrawingWords.Of(lineType, lang)} · {Num(pen.Width)} mm";
                lines.TryAdd(name, new Entry(name, Stroke: pen.Stroke, Width: pen.Width, Dash: pen.Dash));
            }
            return lines.Values
                .OrderByDescending(r => r.Width)
                .ThenBy(r => r.Name, StringComparer.Ordinal)
                .Take(30)
                .ToList();
        }

        // Rows are keyed case-insensitively by name, so materials whose names differ only in
        // letter case share a single row.
        var rows = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        foreach (var placement in placements)
        {
            // A placement whose drawing has no generated result contributes nothing.
            var drawing = placement.Drawing.Generated;
            if (drawing is null)
                continue;
            // Seen and tagged sources are gathered by SeenRows from the placement's own marks, and
            // the cut scan below is skipped for that placement.
            if (how.Of != "cut")
            {
                SeenRows(m, placement, how.Of == "tagged", rows);
                continue;
            }
            // Plan drawings resolve materials with plan graphics; every other drawing kind uses
            // section graphics.
            string mode = placement.Drawing.Kind == "plan" ? "plan" : "section";
            var visibility = VisibilityGraphics.Of(m, placement.View);
            var graphics = new ViewMaterialGraphics(m, mode, placement.Drawing.Scale, ViewStyles.Of(m, placement.View), visibility, false);
            // Per-placement cache of drawn layer bands by element, so an element cut many times is
            // looked up once. A null result is cached too, because TryGetValue then finds the key.
            var bands = new Dictionary<string, IReadOnlyList<LayerBand>>();
            foreach (var cut in drawing.Cuts)
            {
                // When a view filter overrides an element's cut hatch or cut fill, a row named
                // after the filter is added. It keeps only the overridden hatch or fill and has no
                // background. No row is added when one named by the look's Names already exists.
                if (visibility.HasFilterGraphics)
                {
                    var element = m.Get(cut.Element);
                    var look = element is null ? null : visibility.FilterGraphics(element);
                    if (look is not null && (look.Gives("cutHatch") || look.Gives("cutFill")) && !rows.ContainsKey(look.Names))
                    {
                        var band = graphics.Band(cut);
                        string filterName = band?.Filters;
                        if (filterName != null)
                        {
                            var filtered = band with
                            {
                                Name = filterName,
                                Hatch = look.Gives("cutHatch") ? band.Hatch : null,
                                Fill = look.Gives("cutFill") ? band.Fill : null,
                                Background = null,
                            };
                            // A hatch scale of zero or less becomes 1; SeenRows and the material
                            // rows below apply the same rule.
                            rows[filterName] = new Entry(filterName, filtered.Fill, filtered.Hatch, filtered.HatchScale <= 0 ? 1 : filtered.HatchScale, filtered.HatchAngle, Look: filtered);
                        }
                    }
                }

                // A cut that carries its own material gives one id. Otherwise each drawn layer
                // band of the element gives one, and an element with no bands gives none.
                IEnumerable<string> materials;
                if (cut.Material != null)
                {
                    materials = new[] { cut.Material };
                }
                else
                {
                    if (!bands.TryGetValue(cut.Element, out var drawn))
                        drawn = bands[cut.Element] = LayerSets.DrawnBandsOf(m, cut.Element);
                    materials = drawn?.Select(x => x.Material) ?? Array.Empty<string>();
                }

                // Empty ids, materials the view graphics cannot resolve, membranes and names
                // already listed are skipped, so the first cut to show a material fixes its row.
                foreach (string id in materials.Where(x => !string.IsNullOrEmpty(x)))
                {
                    var material = graphics.Material(id);
                    if (material is null || material.Membrane || rows.ContainsKey(material.Name))
                        continue;
                    rows[material.Name] = new Entry(material.Name, material.Fill, material.Hatch, material.HatchScale <= 0 ? 1 : material.HatchScale, material.HatchAngle, Look: material, Material: id);
                }
            }
        }

        // Unkeyed legends sort by name in the current culture, ignoring case, and keep at most 40
        // rows.
        if (!how.Keys)
            return rows.Values.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).Take(40).ToList();

        // Keyed legends give each row whose material exists and has a key that key, and rename it
        // through RowText with the legend's row template, or KeyedRow by default. Keyed rows sort
        // first by MaterialKeys.Compare, then unkeyed rows by name. The 40-row cap comes after
        // sorting, so unkeyed rows are dropped first.
        var keys = MaterialKeys.Keys(m);
        string template = how.Row ?? MaterialRows.KeyedRow;
        return rows.Values
            .Select(r => r.Material != null && m.Get(r.Material) is { } material && keys.TryGetValue(r.Material, out var key)
                ? r with { Key = key, Name = RowText(m, material, key, template) }
                : r)
            .ToList()
            .OrderBy(r => r.Key == null ? 1 : 0)
            .ThenBy(r => r.Key, Comparer<string>.Create(MaterialKeys.Compare))
            .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(40)
            .ToList();
    }

    /// <summary>
    /// Adds one placement's seen or tagged materials to the shared dictionary o. Cut graphics use
    /// the drawing's plan or section mode and seen graphics use elevation mode, so one material can
    /// look different cut and in view.
    /// </summary>
    private static void SeenRows(IModelView m, Sheets.Placement pl, bool tagged, Dictionary<string, Entry> o)
    {
        var visibility = VisibilityGraphics.Of(m, pl.View);
        var style = ViewStyles.Of(m, pl.View);
        var cutGraphics = new ViewMaterialGraphics(m, pl.Drawing.Kind == "plan" ? "plan" : "section", pl.Drawing.Scale, style, visibility, false);
        var seenGraphics = new ViewMaterialGraphics(m, "elevation", pl.Drawing.Scale, style, visibility, false);
        // Ids of materials the placement's seen result reports as cut; they choose the look below
        // and are listed first in the untagged case.
        var cut = (pl.Drawing.Seen?.Cut() ?? Array.Empty<string>()).ToHashSet();

        IEnumerable<string> ids;
        if (tagged)
        {
            // Tagged mode reads the material id from each mark's data; marks without a string
            // material yield null, which OfType removes.
            ids = pl.Drawing.Marks.Select(mk => (string)mk.Data?["material"]).OfType<string>();
        }
        else
        {
            var seen = pl.Drawing.Seen?.Seen() ?? Array.Empty<string>();
            ids = cut.Concat(seen).ToArray();
        }

        foreach (string id in ids.Distinct())
        {
            var material = m.Get(id);
            // Ids that are not IfcMaterial entities are skipped, and so are ids that already have
            // a row, matched by material id. A material seen in several placements is therefore
            // listed once.
            if (material is null || material.Class != "IfcMaterial" || o.Values.Any(e => e.Material == id))
                continue;
            // The seen look is used for materials that are not cut, and for every material in
            // tagged mode; cut materials, or seen ones with no seen look, fall back to the cut
            // look. Membranes are dropped unless tagged.
            var seenLook = !cut.Contains(id) || tagged ? seenGraphics.Material(id) : null;
            var look = seenLook ?? cutGraphics.Material(id);
            if (look is not null && look.Membrane && !tagged)
                continue;
            // Assigning by name replaces any row of the same name, compared ignoring case.
            // SwatchScale carries the drawing's scale only when the seen look was chosen, and is 0
            // otherwise.
            string name = look?.Name ?? material.Name;
            o[name] = look is not null
                ? new Entry(name, look.Fill, look.Hatch, look.HatchScale <= 0 ? 1 : look.HatchScale, look.HatchAngle, Look: look, Material: id, SwatchScale: seenLook is not null ? pl.Drawing.Scale : 0)
                : new Entry(name, Material: id);
        }
    }

    /// <summary>
    /// A null or empty dash gives "continuous". Otherwise standard line types are tried first, then
    /// the book's own, and the first name whose pattern has the same length and matches each
    /// element within 1e-6 is returned. An unmatched dash gives "dashes".
    /// </summary>
    private static string LineTypeName(StyleBook book, double[] dash)
    {
        if (dash == null || dash.Length <= 0)
            return "continuous";
        var names = Standards.LineTypes.Concat(book.LineTypes?.Select(l => l.Name) ?? Array.Empty<string>());
        foreach (string name in names)
        {
            double[] pattern = Standards.DashOf(book, name);
            if (pattern != null && pattern.Length > 0 && pattern.Length == dash.Length
                && pattern.Zip(dash).All(z => Math.Abs(z.First - z.Second) < 1e-6))
                return name;
        }
        return "dashes";
    }

    /// <summary>
    /// Returns null without a query context, since rows need sheet placements. A kind that is not
    /// built in is looked up among the registered ILegendKind services. With no match it falls back
    /// to materials, because only an exact "lines" gives a line legend.
    /// </summary>
    private static ViewMark LegendMark(ViewContext c, Entity e)
    {
        if (c.Query == null)
            return null;
        Vec2 at = Args.PointOf(e.Attrs["at"]);
        string requested = e.Str("kind");
        ILegendKind custom = requested != null && !LegendKinds.Contains(requested)
            ? c.Query.Services.All<ILegendKind>().FirstOrDefault(x => x.Kind == requested)
            : null;
        string kind = custom?.Kind ?? (e.Str("kind") == "lines" ? "lines" : "materials");
        string lang = DrawingWords.Known(e.Str("lang"));
        // Only material legends read source, keys and row settings from the annotation; for lines
        // Entries ignores how.
        MaterialRows how = kind == "materials" ? MaterialRows.Of_(e) : null;
        List<Entry> rows = custom != null
            ? custom.Entries(c.Query, SourceViews(c.Query, c.View, e), lang)
            : Entries(c.Query, c.View, kind, lang, how);
        // If any row has a key, every row is shifted right by KeyW so that labels stay aligned.
        bool keyed = rows.Any(r => r.Key != null);
        double keyWidth = keyed ? KeyW : 0;
        double mm = c.Mm;
        // Resolves the book's text style with an empty override object; only the font and height
        // are used below.
        var text = Standards.ResolveText(c.Book, new JsonObject());
        var mark = new ViewMark(e.Id);

        string title = e.Str("title");
        // An explicit title is passed through PaperViews.Fill. Otherwise a custom kind supplies
        // its own title, and built-in kinds use the LEGEND or LINES word in the legend's language.
        string heading = !string.IsNullOrEmpty(title)
            ? PaperViews.Fill(c, title)
            : custom != null ? custom.Title(lang) : DrawingWords.Of(kind == "lines" ? "LINES" : "LEGEND", lang);
        // at is the top-left corner: the title baseline sits TitleH mm below it, and the first row
        // starts 7.5 mm below it.
        mark.Text(new PenText(at - new Vec2(0, TitleH * mm), heading, TitleH, 0, "start", "bottom", true, text.Font, false), "#000000");

        var patterns = DraftingResources.Patterns(c.Model);
        double y = at.Y - 7.5 * mm;
        // Frame width in mm: key column, swatch, a 4 mm gap and 1.5 mm per character of the
        // longest name, counting at least 12 characters. An unkeyed legend whose longest name has
        // 20 characters is 0 + 14 + 4 + 30 = 48 mm wide; an empty legend is 36 mm.
        double width = keyWidth + Swatch + 4 + 1.5 * Math.Max(12, rows.Count == 0 ? 0 : rows.Max(r => r.Name.Length));
        if (rows.Count == 0)
        {
            // The grey placeholder names a single view only for a custom kind on a view that is
            // not paper; every other case refers to the sheet's views. It takes one row's height.
            string none = custom != null && !PaperViews.Is(c.View) ? "(none in this view)" : "(none on this sheet's views)";
            mark.Text(new PenText(new Vec2(at.X, y - 5 * mm), DrawingWords.Of(none, lang), Label, 0, "start", "bottom", false, text.Font, false), "#808080");
            y -= Row * mm;
        }

        foreach (var row in rows)
        {
            // Glyph rows size themselves and return the next row's top, so they skip the fixed
            // step at the end of the loop.
            if (row.Glyph != null)
            {
                y = GlyphRow(mark, row, at.X, y, mm, text.Font);
                continue;
            }
            // The key circle is centred 3 mm from the left edge and one label height below the row
            // top; its 3.2 mm radius fits inside the 8 mm key column.
            if (row.Key != null)
                KeyCircle(mark, row.Key, new Vec2(at.X + 4 * mm - 1 * mm, y - Label * mm), mm, text.Font, "LEGEND", "#000000");

            double left = at.X + keyWidth * mm;
            double right = at.X + (keyWidth + Swatch) * mm;
            double top = y;
            double bottom = y - SwatchH * mm;
            IReadOnlyList<Vec2> box = new[] { new Vec2(left, bottom), new Vec2(right, bottom), new Vec2(right, top), new Vec2(left, top) };
            // A line sample is drawn for line legends, and for custom rows that carry only a
            // stroke with no look, fill or hatch. Since && binds tighter than ||, the custom
            // conditions apply only to custom rows.
            if (kind == "lines" || custom != null && row.Stroke != null && row.Look is null && row.Fill == null && row.Hatch == null)
            {
                double middle = (bottom + top) / 2;
                mark.Line(new Vec2(left, middle), new Vec2(right, middle), "LEGEND", row.Width, row.Stroke ?? "#000000", row.Dash);
            }
            else
            {
                // A row without a resolved look gets one built from its own fill, hatch, scale and
                // angle. MaterialSample then turns that look into filled loops and stroked
                // segments clipped to the swatch box, and the box is outlined afterwards so the
                // outline draws over the hatch.
                var look = row.Look ?? new ResolvedMaterial(row.Name, row.Hatch, row.HatchScale, row.Fill, null, false, false, null, "own", row.HatchAngle, "view", true);
                foreach (var pen in MaterialSample.Swatch(look, box, mm, patterns, 4000, row.SwatchScale))
                {
                    if (pen.Fill != null && pen.Loops.Count > 0)
                        mark.Fills.Add((pen.Loops, pen.Fill));
                    if (pen.Stroke != null)
                    {
                        foreach (var (start, end) in pen.Segments)
                            mark.Line(start, end, "LEGEND", pen.Width, pen.Stroke, pen.Dash);
                    }
                }
                mark.Polyline(box, true, "LEGEND", 0.18, "#000000", null);
            }
            // The label starts 4 mm right of the swatch, with its baseline 1 mm above the swatch
            // bottom.
            mark.Text(new PenText(new Vec2(right + 4 * mm, bottom + 1 * mm), row.Name, Label, 0, "start", "bottom", false, text.Font, false), "#000000");
            y -= Row * mm;
        }

        // The frame runs from at down to 2 mm above the last row's top. It is the hit area and the
        // four edges, and at is the single snap point. Data records the kind, the row count and,
        // for keyed legends, the keys in row order.
        double rightEdge = at.X + width * mm;
        IReadOnlyList<Vec2> frame = new[] { new Vec2(at.X, y + 2 * mm), new Vec2(rightEdge, y + 2 * mm), new Vec2(rightEdge, at.Y), new Vec2(at.X, at.Y) };
        mark.Hit = (new[] { frame }, true);
        for (int i = 0; i < 4; i++)
            mark.Edges.Add((frame[i], frame[(i + 1) % 4]));
        mark.Snaps.Add(at);
        mark.Data = new JsonObject { ["legend"] = kind, ["rows"] = rows.Count };
        if (keyed)
            mark.Data["keys"] = new JsonArray(rows.Where(r => r.Key != null).Select(r => (JsonNode)r.Key).ToArray());
        return mark;
    }

    /// <summary>
    /// Draws a key in a 3.2 mm-radius circle. The text height starts at Label, and if the estimated
    /// width of 0.6 × height per character is over 5.2 mm it is shrunk to fit: "A12" is 4.5 mm wide
    /// and keeps 2.5, while "A123" would be 6.0 mm wide and drops to about 2.17.
    /// </summary>
    public static void KeyCircle(ViewMark mk, string key, Vec2 centre, double mm, string font, string layer = "LEGEND", string color = "#000000")
    {
        double height = Label;
        double width = height * 0.6 * key.Length;
        if (width > 5.2)
            height *= 5.2 / width;
        mk.Polyline(ViewMark.Circle(centre, 3.2 * mm, 32), true, layer, 0.18, color, null);
        mk.Text(new PenText(centre, key, height, 0, "middle", "middle", false, font, false), color);
    }

    /// <summary>
    /// Scales a custom row's glyphs into the swatch area. The bounding box uses each path's points,
    /// and for text its anchor plus an estimated box 0.7 × height per character wide and one height
    /// tall; with no points it falls back to the origin.
    /// </summary>
    private static double GlyphRow(ViewMark mk, Entry r, double x, double y, double mm, string font)
    {
        var points = r.Glyph.SelectMany<LegendGlyph, Vec2>(g => g.Text == null
            ? g.Points
            : new[] { g.Points[0], g.Points[0] + new Vec2(g.Height * 0.7 * g.Text.Length, g.Height) }).ToList();
        if (points.Count == 0)
            points.Add(new Vec2(0, 0));
        double minX = points.Min(p => p.X);
        double minY = points.Min(p => p.Y);
        double maxX = points.Max(p => p.X);
        double maxY = points.Max(p => p.Y);
        // The scale k fits the box into Swatch mm wide and 10 mm tall but never enlarges, and the
        // 1e-6 floors avoid dividing by a zero extent. A 28 × 5 glyph gets k = min(1, 0.5, 2) =
        // 0.5, and its row height is max(5, 2.5) = 5.
        double k = Math.Min(1, Math.Min(Swatch / Math.Max(maxX - minX, 1e-6), 10 / Math.Max(maxY - minY, 1e-6)));
        double height = Math.Max(SwatchH, (maxY - minY) * k);
        // The glyph box's centre maps to a point 7 mm right of x, in the middle of the swatch
        // width, and half the row height below y.
        var centre = new Vec2(x + 7 * mm, y - height / 2 * mm);
        var mid = new Vec2((minX + maxX) / 2, (minY + maxY) / 2);
        Vec2 ToPaper(Vec2 q) => centre + (q - mid) * (k * mm);

        string color = r.Stroke ?? "#000000";
        foreach (var glyph in r.Glyph)
        {
            if (glyph.Text != null)
            {
                // Text glyphs keep their anchor and scale their height by k, never going below
                // 0.5.
                mk.Text(new PenText(ToPaper(glyph.Points[0]), glyph.Text, Math.Max(0.5, glyph.Height * k), 0, "start", "bottom", false, font, false), color);
                continue;
            }
            var path = glyph.Points.Select(ToPaper).ToList();
            if (glyph.Fill)
            {
                // Filled paths need at least three points to enclose an area; shorter ones are
                // skipped.
                if (path.Count >= 3)
                    mk.Fills.Add((new[] { path }, color));
            }
            else
            {
                mk.Polyline(path, glyph.Closed, "LEGEND", glyph.Width, color, null);
            }
        }
        // The label begins 18 mm right of x, the swatch width plus the 4 mm gap, with its baseline
        // 1.25 mm below the glyph centre.
        mk.Text(new PenText(new Vec2(x + 18 * mm, centre.Y - 1.25 * mm), r.Name, Label, 0, "start", "bottom", false, font, false), "#000000");
        // The next row starts Row mm lower, or the glyph height plus 2 mm if that is more: a 5 mm
        // glyph steps 7 mm, a 10 mm glyph steps 12 mm.
        return y - Math.Max(Row, height + 2) * mm;
    }

    /// <summary>
    /// Off paper the view's own scale is returned. On a sheet the placement named by viewportId
    /// wins, then a positive scale attribute, then the first placement. Without a query or sheet a
    /// positive scale attribute is used, and 100 otherwise.
    /// </summary>
    public static double ScaleOf(ViewContext c, Entity e)
    {
        if (!PaperViews.Is(c.View))
            return c.Scale;
        if (c.Query != null)
        {
            var sheet = PaperViews.SheetOf(c.Model, c.View);
            if (sheet is not null)
            {
                var placements = PaperViews.Placements(c.Query, sheet).Where(p => !p.Content).ToList();
                string viewportId = e.Str("viewportId");
                if (viewportId != null)
                {
                    var placement = placements.FirstOrDefault(p => p.Viewport.Id == viewportId);
                    if (placement is not null)
                        return placement.Drawing.Scale;
                }
                if (e.NumOrNull("scale") is double given && given > 0)
                    return given;
                if (placements.Count > 0)
                    return placements[0].Drawing.Scale;
            }
        }
        return e.NumOrNull("scale") is double scale && scale > 0 ? scale : 100;
    }

    /// <summary>
    /// Converts paperMm at the given scale to ground metres and returns the largest of 5, 2 or 1
    /// times the power of ten not above it. At 1:100, 80 mm is 8 m and gives 5 m; at 1:1250 it is
    /// 100 m and gives 100 m, and the 1.0001 allowance keeps floating-point noise from rejecting an
    /// exact fit.
    /// </summary>
    public static double NiceLength(double scale, double paperMm = 80)
    {
        double ground = paperMm * scale / 1000;
        double decade = Math.Pow(10, Math.Floor(Math.Log10(ground)));
        foreach (double step in new double[] { 5, 2, 1 })
        {
            if (step * decade <= ground * 1.0001)
                return step * decade;
        }
        return decade;
    }

    /// <summary>
    /// Takes the length's leading value: a 2 gives 4 divisions, a 1 or 5 gives 5, and anything else
    /// gives 4. For example, 200 m is split into four 50 m cells and 5 m into five 1 m cells.
    /// </summary>
    public static int DivisionsOf(double length)
    {
        double lead = length / Math.Pow(10, Math.Floor(Math.Log10(length)));
        if (Math.Abs(lead - 2) < 1e-6)
            return 4;
        if (Math.Abs(lead - 5) < 1e-6 || Math.Abs(lead - 1) < 1e-6)
            return 5;
        return 4;
    }

    /// <summary>
    /// Only model views with drawing bounds get an automatic position, and paper views return null.
    /// The bounds are padded by 8 mm. A north arrow is centred right of the padded box, clear by 4
    /// mm plus half its size and below the top by half its size plus 6 mm; other keys start 6 mm
    /// below the padded bottom-left corner.
    /// </summary>
    public static Vec2? AutoAt(ViewContext c, Entity e)
    {
        if (PaperViews.Is(c.View) || c.Drawing.Bounds is not { } bounds)
            return null;
        double mm = c.Mm;
        Vec2 min = bounds.Item1 - new Vec2(8 * mm, 8 * mm);
        Vec2 max = bounds.Item2 + new Vec2(8 * mm, 8 * mm);
        if (e.PredefinedType == NorthArrow)
        {
            double half = SizeOf(e) / 2 * mm;
            return new Vec2(max.X + 4 * mm + half, max.Y - half - 6 * mm);
        }
        return new Vec2(min.X, min.Y - 6 * mm);
    }

    /// <summary>
    /// An explicit point wins; otherwise the automatic position is used, and null means the mark
    /// cannot be placed.
    /// </summary>
    private static Vec2? AtOf(ViewContext c, Entity e) => Args.TryPoint(e.Attrs["at"]) ?? AutoAt(c, e);

    public static double SizeOf(Entity e) => e.NumOrNull("size") is double size && size > 0 ? size : ArrowSize;

    private static bool SiteLook(Entity e) => e.Str("look") == "site";

    /// <summary>
    /// Records the position actually used, and whether it was computed because the at attribute was
    /// not a point array.
    /// </summary>
    private static JsonObject KeyData(Entity e, Vec2 at) => new JsonObject
    {
        ["at"] = new JsonArray(at.X, at.Y),
        ["auto"] = e.Attrs["at"] is not JsonArray,
    };

    /// <summary>
    /// On paper views ground metres are divided by the scale to get drawing distances; on other
    /// views lengths are used unscaled.
    /// </summary>
    private static ViewMark ScaleBarMark(ViewContext c, Entity e)
    {
        static string Whole(double q) => q.ToString("0", CultureInfo.InvariantCulture);

        if (AtOf(c, e) is not { } at)
            return null;
        double scale = ScaleOf(c, e);
        double mm = c.Mm;
        double toPaper = PaperViews.Is(c.View) ? 1 / scale : 1;
        var text = Standards.ResolveText(c.Book, new JsonObject());
        var mark = new ViewMark(e.Id);

        // The site look uses a given length or SitePlans.Nice of 60 paper millimetres in ground
        // metres, 1.5 mm-high cells on the SITE layer with even cells filled, and labels only at
        // 0, half and full length: a 40 m bar reads "0", "20", "40 m". The scale is written
        // beneath it.
        if (SiteLook(e))
        {
            double length = e.NumOrNull("length") is double given && given > 0 ? given : SitePlans.Nice(60 * scale / 1000);
            // The divisions attribute is cut to a whole number and clamped: 7.9 gives 7, 0 gives
            // 1, 50 gives 20.
            int divisions = Math.Clamp((int)e.NumOrNull("divisions").GetValueOrDefault(5), 1, 20);
            double step = length / divisions * toPaper;
            double height = 1.5 * mm;
            for (int i = 0; i < divisions; i++)
            {
                Vec2 low = at + new Vec2(i * step, 0);
                Vec2 high = at + new Vec2((i + 1) * step, height);
                Vec2[] cell = { low, new Vec2(high.X, low.Y), high, new Vec2(low.X, high.Y) };
                mark.Polyline(cell, true, "SITE", Pens.Default.Item2, "#000000", null);
                if (i % 2 == 0)
                    mark.Fills.Add((new IReadOnlyList<Vec2>[] { cell }, "#000000"));
            }
            foreach (var (offset, label) in new[] { (0d, "0"), (length / 2, Whole(length / 2)), (length, Whole(length) + " m") })
                mark.Text(new PenText(at + new Vec2(offset * toPaper, height + 1.2 * mm), label, text.Height * 0.8, 0, "middle", "bottom", false, text.Font, false), "#000000");
            mark.Text(new PenText(at + new Vec2(0, -2.5 * mm), "1:" + Whole(scale), text.Height * 0.8, 0, "start", "top", false, text.Font, false), "#000000");
            double end = at.X + length * toPaper;
            IReadOnlyList<Vec2> frame = new[]
            {
                new Vec2(at.X, at.Y - 5 * mm), new Vec2(end, at.Y - 5 * mm),
                new Vec2(end, at.Y + height + 4 * mm), new Vec2(at.X, at.Y + height + 4 * mm),
            };
            mark.Hit = (new[] { frame }, true);
            mark.Snaps.AddRange(new[] { at, new Vec2(end, at.Y) });
            mark.Data = KeyData(e, at);
            mark.Data["scale"] = scale;
            mark.Data["length"] = length;
            mark.Data["divisions"] = divisions;
            return mark;
        }

        // The standard bar covers 80 paper millimetres and is split by DivisionsOf unless given.
        // Each 2 mm-high cell is labelled at its left edge with its distance and the end is
        // labelled in metres: at 1:100 this gives 5 m in five cells labelled 0, 1, 2, 3, 4 and "5
        // m".
        double barLength = e.NumOrNull("length") is double wanted && wanted > 0 ? wanted : NiceLength(scale, 80);
        int count = Math.Clamp((int)(e.NumOrNull("divisions") ?? DivisionsOf(barLength)), 1, 20);
        double barHeight = 2 * mm;
        double cellWidth = barLength / count * toPaper;
        for (int i = 0; i < count; i++)
        {
            double left = at.X + i * cellWidth;
            double right = at.X + (i + 1) * cellWidth;
            IReadOnlyList<Vec2> bar = new[] { new Vec2(left, at.Y), new Vec2(right, at.Y), new Vec2(right, at.Y + barHeight), new Vec2(left, at.Y + barHeight) };
            if (i % 2 == 0)
                mark.Fills.Add((new[] { bar }, "#000000"));
            mark.Polyline(bar, true, ScaleBar, 0.18, "#000000", null);
            mark.Text(new PenText(new Vec2(left, at.Y + barHeight + 1 * mm), Num(barLength / count * i), 2, 0, "middle", "bottom", false, text.Font, false), "#000000");
        }
        double barEnd = at.X + barLength * toPaper;
        mark.Text(new PenText(new Vec2(barEnd, at.Y + barHeight + 1 * mm), Num(barLength) + " m", 2, 0, "middle", "bottom", false, text.Font, false), "#000000");
        mark.Text(new PenText(new Vec2(at.X, at.Y - TitleH * mm), $"1:{scale:0}", Label, 0, "start", "bottom", true, text.Font, false), "#000000");
        // The hit outline extends 4 mm below and above the bar to take in the scale text and the
        // distance labels.
        IReadOnlyList<Vec2> outline = new[]
        {
            new Vec2(at.X, at.Y - 4 * mm), new Vec2(barEnd, at.Y - 4 * mm),
            new Vec2(barEnd, at.Y + barHeight + 4 * mm), new Vec2(at.X, at.Y + barHeight + 4 * mm),
        };
        mark.Hit = (new[] { outline }, true);
        mark.Snaps.AddRange(new[] { at, new Vec2(barEnd, at.Y) });
        mark.Data = KeyData(e, at);
        mark.Data["scale"] = scale;
        mark.Data["length"] = barLength;
        mark.Data["divisions"] = count;
        return mark;
    }

    /// <summary>
    /// Turns the project's north angle in degrees, 0 when unset, into a unit vector turned
    /// anticlockwise from +Y: 0 gives (0, 1) and 90 gives (-1, 0). On a sheet it maps a unit step
    /// north from the chosen placement's middle through ToPaper, negates the Y of the result and
    /// normalises it, keeping model north when the step vanishes.
    /// </summary>
    public static Vec2 NorthOf(ViewContext c, Entity e)
    {
        double angle = Location.Base(c.Model).NorthAngle.GetValueOrDefault() * Math.PI / 180;
        var north = new Vec2(-Math.Sin(angle), Math.Cos(angle));
        if (!PaperViews.Is(c.View) || c.Query == null)
            return north;
        var sheet = PaperViews.SheetOf(c.Model, c.View);
        if (sheet is null)
            return north;
        var placements = PaperViews.Placements(c.Query, sheet).Where(p => !p.Content).ToList();
        string viewportId = e.Str("viewportId");
        // The placement named by viewportId is used first, then the first plan on the sheet.
        var placement = (viewportId != null ? placements.FirstOrDefault(p => p.Viewport.Id == viewportId) : null)
            ?? placements.FirstOrDefault(p => p.Drawing.Kind == "plan");
        if (placement is null)
            return north;
        Vec2 onPaper = placement.ToPaper(placement.Middle + north) - placement.ToPaper(placement.Middle);
        var up = new Vec2(onPaper.X, -onPaper.Y);
        return up.Length < 1e-12 ? north : up * (1 / up.Length);
    }

    /// <summary>
    /// The annotation's own northArrow symbol slot is tried first, then the view's, each only if
    /// its symbol definition exists. After that SymbolSlots decides, and a null result leads to the
    /// built-in arrow.
    /// </summary>
    private static string ArrowSymbol(IModelView m, Entity e, Entity view)
    {
        foreach (var source in new[] { e, view })
        {
            string symbol = (string)source.Attrs["symbolSlots"]?["northArrow"];
            if (!string.IsNullOrEmpty(symbol) && Symbols.DefOf(m, symbol) is not null)
                return symbol;
        }
        return SymbolSlots.SymbolFor(m, "northArrow", null);
    }

    /// <summary>
    /// The arrow is drawn on the SITE layer on site plans and on NORTHARROW elsewhere. A chosen
    /// symbol is drawn rotated to north and scaled by size / ArrowSize.
    /// </summary>
    private static ViewMark NorthArrowMark(ViewContext c, Entity e)
    {
        if (AtOf(c, e) is not { } at)
            return null;
        double mm = c.Mm;
        double size = SizeOf(e);
        Vec2 north = NorthOf(c, e);
        // East is north turned 90° clockwise: north (0, 1) gives east (1, 0).
        var east = new Vec2(north.Y, -north.X);
        double radius = size / 2 * mm;
        string layer = SitePlans.Of(c.View) != null ? "SITE" : NorthArrow;
        var mark = new ViewMark(e.Id);
        string symbol = ArrowSymbol(c.Model, e, c.View);
        if (symbol != null)
        {
            SymbolSlots.Draw(c, mark, symbol, at, north, false, size / ArrowSize, layer, "#000000", _ => (false, null));
        }
        else
        {
            // The built-in arrow is a circle of radius size / 2 and a kite whose tip lies 1.25
            // radii along north, whose tail lies 0.8 back and whose shoulders lie 0.45 back and
            // 0.45 to each side. The east half is filled, and an "N" sits one label height beyond
            // the tip.
            var text = Standards.ResolveText(c.Book, new JsonObject());
            mark.Polyline(ViewMark.Circle(at, radius, 48), true, layer, Pens.Default.Item2, "#000000", null);
            Vec2 tip = at + north * (radius * 1.25);
            Vec2 tail = at - north * (radius * 0.8);
            Vec2 left = at - north * (radius * 0.45) - east * (radius * 0.45);
            Vec2 right = at - north * (radius * 0.45) + east * (radius * 0.45);
            mark.Polyline(new[] { tip, right, tail, left }, true, layer, Pens.Default.Item2, "#000000", null);
            mark.Fills.Add((new IReadOnlyList<Vec2>[] { new[] { tip, right, tail } }, "#000000"));
            mark.Text(new PenText(tip + north * (Label * mm), "N", text.Height * 1.2 * size / ArrowSize, 0, "middle", "bottom", true, text.Font, false), "#000000");
        }
        // The hit square reaches 1.6 radii each way, plus 3 mm on top for the letter. The north
        // vector is stored rounded to six decimals.
        double reach = radius * 1.6;
        IReadOnlyList<Vec2> frame = new[]
        {
            at + new Vec2(-reach, -reach), at + new Vec2(reach, -reach),
            at + new Vec2(reach, reach + 3 * mm), at + new Vec2(-reach, reach + 3 * mm),
        };
        mark.Hit = (new[] { frame }, true);
        mark.Snaps.Add(at);
        mark.Data = KeyData(e, at);
        mark.Data["size"] = size;
        mark.Data["north"] = new JsonArray(Math.Round(north.X, 6), Math.Round(north.Y, 6));
        return mark;
    }

    /// <summary>
    /// The view must exist and must not be 3d; a missing viewId is looked up as an empty id.
    /// </summary>
    private static Entity ViewOf(ICommandContext ctx, JsonObject a)
    {
        var view = Views.Find(ctx.Model, (string)a["viewId"] ?? "");
        if (view is null || view.Str("kind") == "3d")
            throw new CommandException("Which view? A plan, a section, an elevation or a sheet's paper.");
        return view;
    }

    /// <summary>
    /// The point is stored as a plain [x, y] array, the form KeyData later tests for to tell a
    /// placed mark from an automatic one.
    /// </summary>
    private static JsonArray At(JsonNode n)
    {
        if (Args.TryPoint(n) is not { } point)
            throw new CommandException("Where? [x, y].");
        return new JsonArray(point.X, point.Y);
    }

    /// <summary>
    /// Merges command arguments into attrs for all three key types. An absent field is left
    /// untouched, a present null or empty value removes it, and an invalid value throws
    /// CommandException. kind can be set but never removed; title and row are trimmed; "cut" is
    /// stored as the absence of "of".
    /// </summary>
    private static void Apply(JsonObject attrs, JsonObject a, IReadOnlyList<string> kinds)
    {
        string kind = (string)a["kind"];
        if (kind != null)
        {
            if (!kinds.Contains(kind))
                throw new CommandException($"„{kind}” is not a legend's kind ({string.Join(", ", kinds)}).");
            attrs["kind"] = kind;
        }

        if (a.ContainsKey("sourceViewId"))
        {
            string source = (string)a["sourceViewId"];
            if (!string.IsNullOrEmpty(source))
                attrs["sourceViewId"] = source;
            else
                attrs.Remove("sourceViewId");
        }

        if (a.ContainsKey("title"))
        {
            string title = (string)a["title"];
            if (!string.IsNullOrEmpty(title))
                attrs["title"] = title.Trim();
            else
                attrs.Remove("title");
        }

        if (a.ContainsKey("of"))
        {
            string of = (string)a["of"];
            if (!string.IsNullOrEmpty(of) && of != "cut")
            {
                if (!MaterialSources.Contains(of))
                    throw new CommandException("A material legend lists " + string.Join(", ", MaterialSources) + ".");
                attrs["of"] = of;
            }
            else
            {
                attrs.Remove("of");
            }
        }

        if (a.ContainsKey("keys"))
        {
            if (a["keys"] == null)
            {
                attrs.Remove("keys");
            }
            else
            {
                // keys must be a JSON boolean; a null value was handled above and removes the
                // setting.
                if (a["keys"] is not JsonValue value || !value.TryGetValue<bool>(out bool keys))
                    throw new CommandException("Keys are on or off (true or false).");
                attrs["keys"] = keys;
            }
        }

        if (a.ContainsKey("row"))
        {
            string row = ((string)a["row"])?.Trim();
            if (!string.IsNullOrEmpty(row))
            {
                if (row.Length > 200)
                    throw new CommandException("A legend's row is at most 200 characters.");
                attrs["row"] = row;
            }
            else
            {
                attrs.Remove("row");
            }
        }

        if (a.ContainsKey("lang"))
        {
            string lang = (string)a["lang"];
            if (!string.IsNullOrEmpty(lang))
                attrs["lang"] = DrawingWords.Known(lang) ?? throw new CommandException($"„{lang}” is not a language a legend is written in ({string.Join(", ", DrawingWords.Languages)}).");
            else
                attrs.Remove("lang");
        }

        foreach (string name in new[] { "length", "scale" })
        {
            if (!a.ContainsKey(name))
                continue;
            // Length and scale must be positive, finite and under 1e6; zero, negatives or
            // non-numbers throw unless the value is null.
            if (Zensaren.Model.Json.Number(a[name]) is double number && number > 0 && double.IsFinite(number) && number < 1e6)
                attrs[name] = number;
            else if (a[name] == null)
                attrs.Remove(name);
            else
                throw new CommandException("The " + name + " is a positive number.");
        }

        if (a.ContainsKey("divisions"))
        {
            // Divisions from 1 to 20 are stored as a whole number, so 4.7 becomes 4.
            if (Zensaren.Model.Json.Number(a["divisions"]) is double divisions && divisions >= 1 && divisions <= 20)
                attrs["divisions"] = (int)divisions;
            else if (a["divisions"] == null)
                attrs.Remove("divisions");
            else
                throw new CommandException("A scale bar has 1 to 20 divisions.");
        }

        if (a.ContainsKey("viewportId"))
        {
            string viewportId = (string)a["viewportId"];
            if (!string.IsNullOrEmpty(viewportId))
                attrs["viewportId"] = viewportId;
            else
                attrs.Remove("viewportId");
        }

        if (a.ContainsKey("size"))
        {
            // Size is in paper millimetres and limited to 3–200 mm; a null value removes it, which
            // brings back ArrowSize.
            if (Zensaren.Model.Json.Number(a["size"]) is double size && size >= 3 && size <= 200)
                attrs["size"] = size;
            else if (a["size"] == null)
                attrs.Remove("size");
            else
                throw new CommandException("A north arrow is 3 to 200 mm across on paper.");
        }

        if (a.ContainsKey("look"))
        {
            string look = (string)a["look"];
            if (!string.IsNullOrEmpty(look))
            {
                // Only names in Looks are stored; no look means the standard bar.
                if (!Looks.Contains(look))
                    throw new CommandException("„" + look + "” is not a scale bar's look (site, or none: Zensaren's).");
                attrs["look"] = look;
            }
            else
            {
                attrs.Remove("look");
            }
        }
    }

    /// <summary>
    /// Creates entities for the caller to add: a north arrow with no position, so it is placed
    /// automatically, and a site-look scale bar. newId is called only as each entity is enumerated.
    /// </summary>
    public static IEnumerable<Entity> SiteKeys(Func<string> newId, string viewId, bool arrow = true, bool bar = true)
    {
        if (arrow)
            yield return new Entity(newId(), "IfcAnnotation", "North arrow", new JsonObject { ["viewId"] = viewId }, NorthArrow);
        if (bar)
            yield return new Entity(newId(), "IfcAnnotation", "Scale bar", new JsonObject { ["viewId"] = viewId, ["look"] = "site" }, ScaleBar);
    }

    public static IEnumerable<Entity> On(IModelView m, string viewId, string predefined) =>
        m.OfClass("IfcAnnotation").Where(x => x.PredefinedType == predefined && x.Str("viewId") == viewId);

    /// <summary>
    /// Acts only on material legends whose keys are on, either set explicitly or on by default for
    /// seen or tagged sources. It passes the material ids of the rows the legend would list in that
    /// view to MaterialKeys.Freeze.
    /// </summary>
    private static void FreezeKeys(ICommandContext ctx, Entity view, Entity legend)
    {
        if ((legend.Str("kind") ?? "materials") != "materials")
            return;
        var how = MaterialRows.Of_(legend);
        if (how is null || !how.Keys)
            return;
        MaterialKeys.Freeze(ctx, Entries(ctx.Query, view, "materials", null, how).Select(r => r.Material));
    }

    /// <summary>
    /// The add commands validate the view, build attrs, run Apply and then add the entity.
    /// updateKey applies the same checks to a copy of each listed key's attributes and replaces it.
    /// </summary>
    public static void Register(IModuleRegistry r)
    {
        r.Command("sheet.addLegend", "Legend", new CommandHandler((ctx, a) =>
        {
            var view = ViewOf(ctx, a);
            // Legends always need a point, and their kind defaults to materials.
            var attrs = new JsonObject { ["viewId"] = view.Id, ["at"] = At(a["at"]), ["kind"] = "materials" };
            Apply(attrs, a, KindsOf(ctx.Services));
            var custom = ctx.Services.All<ILegendKind>().FirstOrDefault(x => x.Kind == (string)attrs["kind"]);
            // Built-in legends need a paper view; a registered custom kind may go on any view
            // ViewOf accepts.
            if (custom == null && !PaperViews.Is(view))
                throw new CommandException("A legend goes on a sheet: open the sheet and annotate it.");
            string sourceId = (string)attrs["sourceViewId"];
            if (sourceId != null)
            {
                var source = Views.Find(ctx.Model, sourceId);
                if (source is null || PaperViews.Is(source))
                    throw new CommandException("The legend lists a view: a plan, a section or an elevation.");
            }
            string id = ctx.NewId();
            string name = custom?.Name ?? ((string)attrs["kind"] == "lines" ? "Line legend" : "Material legend");
            var legend = new Entity(id, "IfcAnnotation", name, attrs, Legend);
            ctx.Add(legend);
            FreezeKeys(ctx, view, legend);
            return new JsonObject { ["id"] = legend.Id };
        }));

        r.Command("sheet.addScaleBar", "Scale bar", new CommandHandler((ctx, a) =>
        {
            var view = ViewOf(ctx, a);
            var attrs = new JsonObject { ["viewId"] = view.Id };
            // On paper views a point is required, because At throws on null; on model views it may
            // be left out for automatic placement.
            if (a["at"] != null || PaperViews.Is(view))
                attrs["at"] = At(a["at"]);
            Apply(attrs, a, KindsOf(ctx.Services));
            var bar = new Entity(ctx.NewId(), "IfcAnnotation", "Scale bar", attrs, ScaleBar);
            ctx.Add(bar);
            return new JsonObject { ["id"] = bar.Id };
        }));

        r.Command("sheet.addNorthArrow", "North arrow", new CommandHandler((ctx, a) =>
        {
            var view = ViewOf(ctx, a);
            // Views with no kind attribute count as plans.
            if (!PaperViews.Is(view) && (view.Str("kind") ?? "plan") != "plan")
                throw new CommandException("A north arrow goes on a plan or a sheet.");
            var attrs = new JsonObject { ["viewId"] = view.Id };
            if (a["at"] != null)
                attrs["at"] = At(a["at"]);
            else if (PaperViews.Is(view))
                throw new CommandException("Where? [x, y].");
            Apply(attrs, a, KindsOf(ctx.Services));
            var arrow = new Entity(ctx.NewId(), "IfcAnnotation", "North arrow", attrs, NorthArrow);
            ctx.Add(arrow);
            return new JsonObject { ["id"] = arrow.Id };
        }));

        r.Command("sheet.updateKey", "Change legend", new CommandHandler((ctx, a) =>
        {
            var ids = Args.Ids(a);
            if (ids.Count == 0)
                throw new CommandException("Which legend, scale bar or north arrow?");
            foreach (string id in ids)
            {
                var current = ctx.Model.Get(id);
                bool isKey = current is not null && current.Class == "IfcAnnotation"
                    && current.PredefinedType is Legend or ScaleBar or NorthArrow;
                if (!isKey)
                    throw new CommandException("Not a legend, a scale bar or a north arrow.");
                var attrs = current.CloneAttrs();
                // A point moves the key. A JSON null removes the position, which is allowed only
                // for a scale bar or north arrow on a model view, where AutoAt can place it again.
                if (a["at"] != null)
                {
                    attrs["at"] = At(a["at"]);
                }
                else if (a.ContainsKey("at"))
                {
                    bool onView = current.PredefinedType != Legend
                        && Views.Find(ctx.Model, current.Str("viewId") ?? "") is { } host
                        && !PaperViews.Is(host);
                    if (!onView)
                        throw new CommandException("On a sheet it stays where it is placed: give it a point.");
                    attrs.Remove("at");
                }
                Apply(attrs, a, KindsOf(ctx.Services));
                var updated = current.With(null, attrs, null);
                ctx.Replace(updated);
                // Legends have their keys frozen again after the change, since the source, keys or
                // template may have changed.
                if (updated.PredefinedType == Legend && Views.Find(ctx.Model, updated.Str("viewId") ?? "") is { } view)
                    FreezeKeys(ctx, view, updated);
            }
            return null;
        }));
    }

    /// <summary>
    /// Values Apply accepts for a scale bar's look.
    /// </summary>
    public static readonly string[] Looks = { "site" };
    /// <summary>
    /// LegendMark looks for a registered custom kind only when the requested name is not in this
    /// list.
    /// </summary>
    public static readonly string[] LegendKinds = { "materials", "lines" };
    /// <summary>
    /// Material sources a legend may list; cut is the default and is stored as no "of" attribute.
    /// </summary>
    public static readonly string[] MaterialSources = { "cut", "seen", "tagged" };

    /// <summary>
    /// Pen layers a line legend lists, each mapped to the word passed to DrawingWords.Of; pens on
    /// other layers are left out.
    /// </summary>
    private static readonly Dictionary<string, string> Roles = new()
    {
        ["CUT"] = "Cut",
        ["SEEN"] = "Seen",
        ["HIDDEN"] = "Hidden",
        ["OVERHEAD"] = "Overhead",
        ["BEYOND"] = "Beyond",
        ["MEMBRANE"] = "Membrane",
    };

    /// <summary>
    /// One legend row. Material rows use Fill, Hatch and Look; line rows use Stroke, Width and
    /// Dash; custom rows may carry glyphs. Key and Material tie a row to a keyed material, and
    /// SwatchScale is 0 unless a seen look set the drawing's scale.
    /// </summary>
    public sealed record Entry(
        string Name,
        string Fill = null,
        string Hatch = null,
        double HatchScale = 1,
        double HatchAngle = 0,
        string Stroke = null,
        double Width = 0,
        double[] Dash = null,
        ResolvedMaterial Look = null,
        IReadOnlyList<LegendGlyph> Glyph = null,
        string Key = null,
        string Material = null,
        double SwatchScale = 0);

    public sealed record MaterialRows(string Of = "cut", bool Keys = false, string Row = null)
    {
        /// <summary>
        /// Default template for keyed rows, split and rejoined on the em dash by RowText.
        /// </summary>
        public const string KeyedRow = "{name} — {description}";

        /// <summary>
        /// A missing or unknown "of" gives cut. An explicit boolean keys attribute wins; otherwise
        /// keys are on for seen and tagged and off for cut, so a legend with only of = "seen" is
        /// keyed. An empty row template becomes null.
        /// </summary>
        public static MaterialRows Of_(Entity legend)
        {
            string of = legend.Str("of");
            string source = of != null && MaterialSources.Contains(of) ? of : "cut";
            bool keys = legend.Attrs["keys"] is JsonValue value && value.TryGetValue<bool>(out bool on) ? on : source != "cut";
            string row = legend.Str("row");
            return new MaterialRows(source, keys, string.IsNullOrEmpty(row) ? null : row);
        }
    }
}
