/*
 * Turns DXF underlay annotations into flat 3D line and triangle batches for a renderer, and keeps
 * the per-import and per-link flags that decide whether each underlay shows in 3D. Record adds a
 * shown import record to the project's attributes, and SetShown flips that flag on a link entity
 * or an import record. Batches walks every annotation and filters it by kind, layer, link or
 * import visibility and view kind. It maps outlines and hatch fills from view coordinates onto
 * each view's world plane, caching views and planes per view id, and groups the output per view,
 * cut, source and layer. Fill triangulates hatch loops, and Batch packs coordinates and colours
 * into base64 arrays that Register exposes through two queries and one command.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting.Cad;

public static class Underlays3d
{
    /// <summary>
    /// ImportKey is the annotation attribute naming the import record it came from, ImportsKey is
    /// the project attribute holding all records keyed by id, and ShownKey is the 3D visibility
    /// flag on records and links.
    /// </summary>
    public const string ImportKey = "dxfImport";
    public const string ImportsKey = "dxfImports";
    public const string ShownKey = "in3d";

    /// <summary>
    /// When there is no project or no record set this yields a fresh empty object; Register
    /// deep-clones the result before handing it out.
    /// </summary>
    public static JsonObject Imports(IModelView m) => Spatial.Project(m)?.Attrs[ImportsKey] as JsonObject ?? new();

    /// <summary>
    /// Edits a clone of the project's attributes and replaces the project through the context, so
    /// the change goes through the command. The new record starts shown, with a UTC timestamp to
    /// the minute in invariant culture.
    /// </summary>
    public static string Record(ICommandContext ctx, string file, string viewId)
    {
        var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
        var id = ctx.NewId();
        var attrs = project.CloneAttrs();
        var imports = attrs[ImportsKey] as JsonObject ?? new();
        imports[id] = new JsonObject
        {
            ["file"] = file,
            ["viewId"] = viewId,
            ["at"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            [ShownKey] = true
        };
        attrs[ImportsKey] = imports;
        ctx.Replace(project.With(attrs: attrs));

        return id;
    }

    /// <summary>
    /// Only an object whose in3d value is the boolean false counts as hidden; a missing record, a
    /// missing flag or a non-boolean value such as "no" all count as shown.
    /// </summary>
    private static bool Shown(JsonNode? record) =>
        record is not JsonObject o || o[ShownKey] is not JsonValue v || !v.TryGetValue(out bool flag) || flag;

    /// <summary>
    /// Is this annotation a DXF underlay: a draft or symbol that came from DXF or a recorded import,
    /// and that carries no heights.
    /// </summary>
    public static bool IsUnderlay(Entity e) =>
        e.Class == "IfcAnnotation"
        && e.PredefinedType is "DRAFT" or "SYMBOL"
        && (e.Bool("dxf") || e.Str(ImportKey) is not null)
        && e.Attrs["heights"] is not JsonArray;

    /// <summary>
    /// The id is tried as a ZensarenLink entity first, and the project's import records are used
    /// only when no such link exists.
    /// </summary>
    public static void SetShown(ICommandContext ctx, string id, bool shown)
    {
        var link = ctx.Model.Get(id);
        if (link?.Class == "ZensarenLink")
        {
            var attrs = link.CloneAttrs();
            attrs[ShownKey] = shown;
            ctx.Replace(link.With(attrs: attrs));

            return;
        }
        var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
        var all = project.CloneAttrs();
        // An id with no import record is an error here, even though Batches treats annotations
        // pointing at a missing record as shown.
        if (all[ImportsKey] is not JsonObject imports || imports[id] is not JsonObject o) throw new CommandException("There is no such DXF import.");
        // o is reached through all, so setting the flag here changes the attributes passed to With
        // below.
        o[ShownKey] = shown;
        ctx.Replace(project.With(attrs: all));
    }

    /// <summary>
    /// Any colour that fails to parse falls back to mid grey, 128,128,128.
    /// </summary>
    public static (byte R, byte G, byte B) Rgb(string? css) =>
        HexColor.TryParseCss(css, out var r, out var g, out var b) ? ((byte)r, (byte)g, (byte)b) : ((byte)128, (byte)128, (byte)128);

    /// <summary>
    /// Every DXF underlay's outlines and hatch fills, placed on the plane of the view it belongs to:
    /// one batch per view, cut, source and layer. A section's pieces lie in their cuts.
    /// </summary>
    public static JsonArray Batches(IModelView m, IServices services, string? viewId = null)
    {
        // Layer names must be unique for ToDictionary, and layer "0" must exist because it is the
        // fallback for unknown layers.
        var layers = Drafts.Layers(m).ToDictionary(l => l.Name);
        var links = Imports(m);
        // Both caches also store null results, so a missing view or a view without planes is
        // resolved only once.
        var planes = new Dictionary<string, ViewPlanes?>();
        var views = new Dictionary<string, Entity?>();
        var batches = new Dictionary<(string View, int Piece, string Source, string Layer), Batch>();
        foreach (var e in m.OfClass("IfcAnnotation"))
        {
            // When a viewId filter is given, annotations from every other view are skipped.
            if (!IsUnderlay(e) || e.Str("viewId") is not { } viewId0 || viewId is not null && viewId0 != viewId) continue;
            var layer = e.Str("layer") ?? "0";
            if (layer == "CONSTRUCTION" || e.Str("role") == "draft") continue;
            var propLayer = layers.GetValueOrDefault(layer) ?? layers["0"];
            if (!propLayer.Shows) continue;
            string? source = null;
            var halftone = false;
            if (Links.Of(m, e) is { } link)
            {
                // A hidden link, or one kept out of 3D, hides its underlay too.
                if (!Links.Visible(link) || !Links.In3d(link)) continue;
                source = link.Id;
                // A halftone link forces the grey colour chosen below.
                halftone = Links.IsHalftone(link);
            }
            else if (e.Str(ImportKey) is { } f)
            {
                // Linked underlays never reach this branch, because a link takes precedence over
                // an import record.
                if (!Shown(links[f])) continue;
                source = f;
            }
            if (!views.TryGetValue(viewId0, out var view)) views[viewId0] = view = Views.Find(m, viewId0);
            // 3D views have no drafting plane to place linework on, so their underlays are
            // skipped.
            if (view is null || view.Str("kind") == "3d") continue;
            if (!planes.TryGetValue(viewId0, out var vp)) planes[viewId0] = vp = ViewPlanes.Of(m, services, view);
            if (vp is null) continue;
            // Colour precedence is halftone grey, then the entity's own colour, then the layer
            // colour.
            var color = Rgb(halftone ? "#9ca3af" : e.Str("color") ?? propLayer.Color);
            List<List<Vec2>> loops;
            List<List<Vec2>> fills;
            if (e.PredefinedType == "SYMBOL")
            {
                // A block whose linework cannot be resolved is left out.
                if (SymbolInstances.Linework(m, e, view) is not { } linework) continue;
                (loops, fills) = linework;
            }
            else
            {
                var shape = Drafts.ShapeOf(e);
                loops = shape is null ? [] : Drafts.Flatten(shape);
                // A hatch fills its recorded boundary loops.
                fills = e.Attrs["hatch"] is JsonObject h && h["loops"] is JsonArray loops0
                    ? [.. loops0.Select(Loop).Where(l => l.Count >= 3)] : [];
            }
            // The x extent of all points picks the section cut the shape belongs to, and a shape
            // with no points is dropped.
            var at = loops.Concat(fills).SelectMany(r => r).Select(p => p.X).ToList();
            if (at.Count == 0) continue;
            // With x from 2 to 8 the midpoint is 5, so with cuts starting at 0 and 4, At(5)
            // returns piece 1.
            var i = vp.At((at.Min() + at.Max()) / 2);
            // The piece index is part of the key, so one layer spanning two cuts yields two
            // batches, each on its own plane.
            if (!batches.TryGetValue((viewId0, i, source!, propLayer.Name), out var batch))
                batches[(viewId0, i, source!, propLayer.Name)] = batch = new Batch(viewId0, view.Str("storeyId"), source!, propLayer.Name, vp[i]);
            var plane = batch.Plane;
            // Each loop is drawn as an open polyline, so its last point is joined to its first
            // only when the loop repeats that point.
            foreach (var loop in loops)
                for (var i0 = 0; i0 + 1 < loop.Count; i0++)
                    batch.Segment(plane.World(loop[i0]), plane.World(loop[i0 + 1]), color);
            if (fills.Count > 0) Fill(batch, fills, color);
        }

        return [.. batches.Values.Select(b => b.ToJson())];
    }

    /// <summary>
    /// Pieces pair the station where a cut starts with the plane that cut lies on.
    /// </summary>
    private sealed class ViewPlanes(List<(double From, WorkPlane Plane)> pieces)
    {
        /// <summary>The cut farthest along the section that still starts at or before <paramref name="x"/>.</summary>
        public int At(double x)
        {
            var at = 0;
            // The last piece whose start is at or before x wins, within 1e-9. With starts 0, 4 and
            // 9, x = 9 gives 2, and x = -1 gives 0.
            for (var i = 0; i < pieces.Count; i++) if (pieces[i].From <= x + 1e-9) at = i;

            return at;
        }

        public WorkPlane this[int k] => pieces[k].Plane;

        /// <summary>
        /// The planes a view's linework stands on: the one plane of a flat view, or one per cut of a
        /// section; null when there is none.
        /// </summary>
        public static ViewPlanes? Of(IModelView m, IServices services, Entity view)
        {
            if (view.Str("kind") == "section")
            {
                // A section whose path cannot be resolved has no planes, and cuts whose plane
                // cannot be computed are dropped.
                if (SectionPaths.Resolve(m, services, view).Pts is not { } path) return null;
                var pieces = SectionPaths.Cuts(view, path).Pieces
                    .Select(p => (p.Station, Plane: Views.PlaneOf(m, services, view, p.Station)))
                    .Where(p => p.Plane is not null).Select(p => (p.Station, p.Plane!)).ToList();

                return pieces.Count > 0 ? new ViewPlanes(pieces) : null;
            }
            var plane = Views.PlaneOf(m, services, view);

            // A flat view has one piece starting at negative infinity, so At always returns 0 for
            // it.
            return plane is null ? null : new ViewPlanes([(double.NegativeInfinity, plane)]);
        }
    }

    /// <summary>
    /// Lines holds six floats per segment and Fills nine per triangle, with one RGB triple per
    /// vertex in the matching colour list.
    /// </summary>
    private sealed class Batch(string viewId, string? storeyId, string source, string layer, WorkPlane plane)
    {
        public readonly string ViewId = viewId, Layer = layer, StoreyId = storeyId, Source = source;
        public readonly WorkPlane Plane = plane;
        public readonly List<float> Lines = [], Fills = [];
        public readonly List<byte> LineColors = [], FillColors = [];

        public void Segment(Vec3 a, Vec3 b, (byte R, byte G, byte B) c)
        {
            Lines.Add((float)a.X); Lines.Add((float)a.Y); Lines.Add((float)a.Z);
            Lines.Add((float)b.X); Lines.Add((float)b.Y); Lines.Add((float)b.Z);
            LineColors.Add(c.R); LineColors.Add(c.G); LineColors.Add(c.B);
            LineColors.Add(c.R); LineColors.Add(c.G); LineColors.Add(c.B);
        }

        public void Triangle(Vec3 a, Vec3 b, Vec3 c, (byte R, byte G, byte B) col)
        {
            foreach (var p in new[] { a, b, c })
            {
                Fills.Add((float)p.X); Fills.Add((float)p.Y); Fills.Add((float)p.Z);
                FillColors.Add(col.R); FillColors.Add(col.G); FillColors.Add(col.B);
            }
        }

        /// <summary>
        /// The key carries the plane's origin and normal in round-trip format, so different cuts of
        /// one section get distinct keys without the piece index.
        /// </summary>
        public JsonObject ToJson() => new()
        {
            ["key"] = $"{ViewId}|{Source}|{Layer}|{Plane.Origin.X:R},{Plane.Origin.Y:R},{Plane.Origin.Z:R}|{Plane.Normal.X:R},{Plane.Normal.Y:R},{Plane.Normal.Z:R}",
            ["viewId"] = ViewId,
            ["storeyId"] = StoreyId,
            ["source"] = Source,
            ["layer"] = Layer,
            ["normal"] = new JsonArray(Plane.Normal.X, Plane.Normal.Y, Plane.Normal.Z),
            ["segments"] = this.Lines.Count / 6,
            ["triangles"] = this.Fills.Count / 9,
            ["lines"] = Floats(this.Lines),
            ["lineColors"] = Convert.ToBase64String(LineColors.ToArray()),
            ["fills"] = Floats(this.Fills),
            ["fillColors"] = Convert.ToBase64String(FillColors.ToArray())
        };

        /// <summary>
        /// Floats are written in native order and swapped on big-endian hosts, so the base64 output
        /// is little-endian everywhere.
        /// </summary>
        private static string Floats(List<float> v)
        {
            var bytes = new byte[v.Count * 4];
            for (var i = 0; i < v.Count; i++) BitConverter.TryWriteBytes(bytes.AsSpan(i * 4), v[i]);
            if (!BitConverter.IsLittleEndian)
                for (var i = 0; i < bytes.Length; i += 4) Array.Reverse(bytes, i, 4);

            return Convert.ToBase64String(bytes);
        }
    }

    /// <summary>
    /// Reads [[x, y], ...] and silently drops entries that are not arrays of at least two numbers;
    /// a non-array gives an empty loop.
    /// </summary>
    private static List<Vec2> Loop(JsonNode? n) => n is JsonArray p
        ? [.. p.Select(v => v is JsonArray c && c.Count >= 2 && Json.Number(c[0]) is { } x && Json.Number(c[1]) is { } y ? (Vec2?)new Vec2(x, y) : null).OfType<Vec2>()]
        : [];

    private static double Area(IReadOnlyList<Vec2> l) => Polygon2.SignedArea(l);
    private static bool Inside(IReadOnlyList<Vec2> l, Vec2 p) => Polygon2.Contains(l, p);

    /// <summary>
    /// Triangulates the fill's loops in the batch's plane: rings are turned counter-clockwise, nesting
    /// depth decides holes, and each outer takes the holes lying directly inside it.
    /// </summary>
    private static void Fill(Batch batch, List<List<Vec2>> loops, (byte R, byte G, byte B) color)
    {
        // Rings with negative signed area are reversed so all wind counter-clockwise before
        // nesting is measured.
        var ccw = loops.Select(l => Area(l) < 0 ? l.AsEnumerable().Reverse().ToList() : l).ToList();
        var depth = new int[ccw.Count];
        var parent = new int[ccw.Count];
        for (var i = 0; i < ccw.Count; i++)
        {
            parent[i] = -1;
            // Depth counts the rings containing this ring's first point, and the parent is the
            // smallest containing ring. For A containing B containing C, depths are 0, 1 and 2,
            // and B's parent is A.
            for (var j = 0; j < ccw.Count; j++) if (i != j && Inside(ccw[j], ccw[i][0]))
                {
                    depth[i]++;
                    if (parent[i] < 0 || Math.Abs(Area(ccw[j])) < Math.Abs(Area(ccw[parent[i]]))) parent[i] = j;
                }
        }
        for (var i = 0; i < ccw.Count; i++)
        {
            // Even depth means an outer ring, so in the A, B, C case A and C fill, and B is A's
            // hole.
            if (depth[i] % 2 == 1 || Math.Abs(Area(ccw[i])) < 1e-12) continue; // a hole, or a degenerate ring
            var holes = Enumerable.Range(0, ccw.Count).Where(h => depth[h] % 2 == 1 && parent[h] == i).ToList();
            var pts = new List<Vec3>();
            // Appends a ring to the shared point list and returns its index range; holes are added
            // reversed, clockwise, opposite to the outer.
            int[] indices(List<Vec2> l, bool hole)
            {
                var start = pts.Count;
                var ring = hole ? l.AsEnumerable().Reverse() : l;
                foreach (var p in ring) pts.Add(new Vec3(p.X, p.Y, 0));

                return Enumerable.Range(start, ring.Count()).ToArray();
            }
            var outer = indices(ccw[i], false);
            var holeIdx = holes.Select(h => indices(ccw[h], true)).ToArray();
            List<(int A, int B, int C)> tris;
            // Points lie at z = 0 with UnitZ as normal, and a failed triangulation drops only this
            // outer ring and its holes.
            try { tris = Triangulator.Face(pts, outer, holeIdx.Length > 0 ? holeIdx : null, Vec3.UnitZ, 1e-12); }
            catch (Exception) { continue; }
            var plane = batch.Plane;
            foreach (var (a, b, c) in tris) batch.Triangle(
                plane.World(new Vec2(pts[a].X, pts[a].Y)),
                plane.World(new Vec2(pts[b].X, pts[b].Y)),
                plane.World(new Vec2(pts[c].X, pts[c].Y)), color);
        }
    }

    public static void Register(IModuleRegistry r)
    {
        // The optional viewId argument limits the batches to one view.
        r.Query("underlays3d", (q, a) => Batches(q.Model, q.Services, (string?)a["viewId"]));
        r.Query(ImportsKey, (q, _) => Imports(q.Model).DeepClone());
        r.Command("setUnderlay3d", "Show DXF in 3D", (ctx, a) =>
        {
            // The command needs a string id and a boolean shown value, and anything else raises a
            // CommandException.
            var id = (string?)a["id"] ?? throw new CommandException("Which import or link?");
            if (a["shown"] is not JsonValue v || !v.TryGetValue(out bool flag)) throw new CommandException("Shown or not?");
            SetShown(ctx, id, flag);

            return null;
        });
    }
}
