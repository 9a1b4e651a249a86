/*
 * Shapes the top of a floor slab from a spec kept as a JSON object under the slab's "surface"
 * attribute. The spec holds points, lines, drains and edge slopes, for the whole floor or for
 * regions of it. Solve reads the spec, has TopSurface solve it into pieces, and decides for each
 * piece whether the whole section bends or a single band is sculpted. Envelope, Reach, Parts,
 * Quantities, Marks and the "floorSlope" query all start from that result. The commands registered
 * in Register edit a deep copy of the spec taken by SurfaceOf. Each then hands the copy to Write,
 * which replaces the slab entity. No state is kept between calls.
 */
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// Shaping a floor's top: <c>attrs.surface</c>, a <c>TopSurface</c> spec with
/// points, lines, drains and edge slopes, over the whole floor or its regions.
/// </summary>
public static class FloorSlopes
{
    /// <summary>
    /// Attribute name holding the spec. Has, SurfaceOf, Write, resetFloorSlope and AddRegion all
    /// read or write the slab's attributes under this one key.
    /// </summary>
    public const string Key = "surface";
    /// <summary>
    /// Drawing layer given to every slope mark, arrow and label drawn below; the floor outline
    /// itself goes on "FLOORS" instead.
    /// </summary>
    public const string Layer = "LEVELS";
    /// <summary>
    /// Pen colour shared by all slope marks, channel bands, level labels and arrows.
    /// </summary>
    private const string Green = "#2d5a27";

    /// <summary>
    /// The accepted values of a command's "kind" argument, checked by KindArg; each has an entry in
    /// ListOf.
    /// </summary>
    public static readonly string[] Kinds = ["point", "line", "drain", "edge"];

    /// <summary>
    /// Maps a kind to the JSON array it is stored in on a target object, e.g. "edge" is kept in
    /// target["edges"] and "drain" in target["drains"].
    /// </summary>
    private static readonly Dictionary<string, string> ListOf = new()
    {
        ["point"] = "points",
        ["line"]  = "lines",
        ["drain"] = "drains",
        ["edge"]  = "edges",
    };

    /// <summary>
    /// A slab counts as shaped only when the attribute is a JSON object; a missing key or any other
    /// JSON value reads as unshaped.
    /// </summary>
    public static bool Has(Entity slab) => slab.Attrs[Key] is JsonObject;

    /// <summary>
    /// One floor solved: its pieces (regions, or one with none), in Z-up
    /// metres from the floor's top, and what could not be solved.
    /// </summary>
    public sealed record Built(IReadOnlyList<Shaped> Pieces, IReadOnlyList<string> Problems, double Top)
    {
        /// <summary>
        /// A piece's top at a vertex, as an offset from the floor's top.
        /// </summary>
        public double TopShift(Shaped p, int i) => p.Shift(0, i, true);
    }

    /// <summary>
    /// A solved piece and how it follows its slope: bent whole (<c>bend</c>) or
    /// by sculpting the layer at <paramref name="SculptAt"/> (<c>layer</c>), its
    /// surface kept no lower than <paramref name="Hold"/>.
    /// </summary>
    public sealed record Shaped(
        TopSurface.Piece Piece, string How, int SculptAt, double Hold,
        IReadOnlyList<(double From, double To)> Bands)
    {
        /// <summary>
        /// A piece's top at a vertex, as its offset from the floor's top; a
        /// sculpted layer's no lower than <c>Hold</c>.
        /// </summary>
        public double H(int i) => How == "layer" ? Math.Max(Piece.H(i), Hold) : Piece.H(i);

        /// <summary>
        /// How far a point of the layer at index <paramref name="j"/> shifts at
        /// vertex <paramref name="i"/>, on its top face or its bottom one.
        /// </summary>
        public double Shift(int j, int i, bool top)
        {
            // Bending moves every band, top and bottom faces alike, by H(i), so the whole section
            // rides up or down at that vertex.
            if (How != "layer") return H(i);
            // Bands listed before the sculpted one sit on top of it, so both their faces move by
            // the full H(i).
            if (j < SculptAt) return H(i);
            // The sculpted band moves only its top face, so its thickness changes by H(i): a 0.05
            // m band with H(i) = -0.02 becomes 0.03 m thick there.
            if (j == SculptAt) return top ? H(i) : 0;
            // Bands after the sculpted one stay where the section puts them.
            return 0;
        }
    }

    /// <summary>
    /// The floor's whole body: its solved top over the full depth of its
    /// section, as one solid.
    /// </summary>
    public static Solid? Envelope(Entity slab, IModelView m)
    {
        // Solved without services, so any room outlines used by regions are read through
        // Rooms.Live with null services.
        var built = Solve(m, slab, null);
        // An unshaped floor, or one that solves to no pieces, has no envelope.
        if (built == null || built.Pieces.Count == 0) return null;

        // From and To are offsets from the floor's top, so lo and hi span the whole depth of the
        // section.
        var section = Section(m, slab);
        var lo = section.Min(x => x.From);
        var hi = section.Max(x => x.To);
        var points = new List<Vec3>();
        var triangles = new List<(int A, int B, int C)>();

        foreach (var p in built.Pieces)
        {
            // The last band's bottom shift is the body's bottom. It is H(i) when bending and 0
            // when sculpting, so only a bent floor's underside follows the slope.
            int last = section.Count - 1;
            // The body's bottom and top heights are given per mesh vertex: the bottom from the
            // last band's lower face and the top from band 0's upper face.
            var body = p.Piece.Mesh.Body(
                i => built.Top + lo + p.Shift(last, i, false),
                i => built.Top + hi + p.Shift(0, i, true), "slab");
            // A piece whose body cannot be built is left out, and the others still count.
            if (body == null) continue;
            // With one piece its body is the envelope itself, with no merging.
            if (built.Pieces.Count == 1) return body;

            // Offset that turns this body's local vertex indices into indices in the combined
            // point list.
            int o = points.Count;
            points.AddRange(body.Vertices);
            foreach (var face in body.Faces)
                foreach (var t in Triangulator.Face(body.Vertices, face.Outer, face.Holes, face.Normal, 1e-14))
                    triangles.Add((o + t.A, o + t.B, o + t.C));
        }

        // Several pieces are merged into one solid from all their triangles; null if none of them
        // produced a body.
        return points.Count == 0 ? null
            : SolidFromMesh.Build(points, triangles, "slab", 0.000001, 0.0000001);
    }

    /// <summary>
    /// Lowest and highest point of a solved floor, in metres over its own top.
    /// </summary>
    public static (double Low, double High) Reach(
        IModelView m, Entity slab, IServices? services = null)
    {
        // Solved with the given services, so room-based regions can use live room outlines.
        var built = Solve(m, slab, services);
        if (built == null || built.Pieces.Count == 0) return (0, 0);

        // Both ends start at 0, so the result always includes the floor's nominal top: shifts all
        // between -0.03 and -0.01 give (-0.03, 0).
        double low = 0, high = 0;
        foreach (var p in built.Pieces)
            for (int i = 0; i < p.Piece.Mesh.Points.Count; i++)
            {
                // H applies Hold to sculpted pieces, so a layer held at its minimum reports the
                // held height, not the unclamped one.
                low = Math.Min(low, p.H(i));
                high = Math.Max(high, p.H(i));
            }
        return (low, high);
    }

    /// <summary>
    /// Solves the floor <paramref name="slab"/>: its pieces, how each follows
    /// its slope, and what could not be solved; null when it has no shape.
    /// <paramref name="contour"/> stands in for the floor's own outline.
    /// </summary>
    public static Built? Solve(IModelView m, Entity slab, IServices? services,
        IReadOnlyList<Vec2>? contour = null)
    {
        // Corners give the edge count that edge slopes are indexed against.
        var corners = Slabs.Corners(slab);
        // Fewer than three corners, or a spec that TopSurface cannot read for that corner count,
        // means the floor has no shape and null is returned.
        if (corners.Count < 3 || TopSurface.ReadShaped(slab.Attrs, corners.Count) is not { } shaped) return null;

        // Parts passes each layer's own outline here; all other callers solve against the floor's
        // contour.
        var outline = contour ?? Slabs.Contour(slab);
        var top = Slabs.Top(m, slab);
        var holes = OutlineHoles.Built(slab);
        // The lambda turns a region's room id into that room's live outer outline. Any entity that
        // is not an IfcSpace, or an unknown id, yields null.
        var pieces = TopSurface.SolveShaped(shaped, outline, corners, holes,
            top, id =>
            {
                var r = m.Get(id);
                return r?.Class == "IfcSpace" ? Rooms.Live(r, m, services)?.Outer : null;
            }, Slabs.Rises(slab));

        // The section is captured per Shaped so that Shift can be evaluated band by band later.
        var section = Section(m, slab);
        var bands = section.Select(b => (b.From, b.To)).ToList();
        var problems = new List<string>();

        // Settings on the whole floor serve as the fallback for each region piece that leaves them
        // unset.
        var main = shaped.Main;
        // Beam and block floors are detected only to warn when one would be bent.
        var bedHasBlocks = BeamBlock.Of(m, slab) != null;
        var shapedPieces = new List<Shaped>();
        foreach (var p in pieces)
        {
            // Notes from the surface solver carry through as problems of the floor.
            problems.AddRange(p.Notes);
            // A region's own "how" wins, then the floor's; it may still be null here.
            var how = p.Shape.How ?? main.How;
            // No layer asked: the floor's default one to sculpt.
            var layer = p.Shape.Layer ?? main.Layer;
            // "at" is a position in the section list, not the stored layer index; PositionOf gives
            // -1 when that layer is gone.
            var at = layer != null ? PositionOf(m, slab, layer.Value) : DefaultSculpt(m, slab);
            // With no "how" asked, a piece sculpts when a band was found and bends otherwise.
            how ??= at >= 0 ? "layer" : "bend";
            // Short-circuiting keeps bands[at] from being read with at = -1. A missing or
            // zero-thickness band falls back to bending and records why.
            if (how == "layer" && (at < 0 || bands[at].To - bands[at].From <= 1e-9))
            {
                problems.Add(layer != null
                    ? "The sculpted layer is not in the floor's type now (or has no thickness): the whole floor follows the slope instead."
                    : "No layer above the core to sculpt: the whole floor follows the slope instead.");
                how = "bend";
            }
            // Bending a beam and block floor is only reported here; the setFloorSlope command is
            // what refuses it.
            if (how == "bend" && bedHasBlocks)
                problems.Add("A beam and block floor is not bent: sculpt its screed instead.");

            // Bent pieces keep negative infinity, which H never uses because it clamps only
            // sculpted layers.
            var hold = double.NegativeInfinity;
            if (how == "layer")
            {
                // The sculpted band's thickness.
                var layerTo = bands[at].To - bands[at].From;
                // The minimum comes from the region, then the floor, then DefaultMin, and is
                // clamped to between 0 and the band's thickness.
                var want = Math.Clamp(
                    p.Shape.MinThickness ?? main.MinThickness ?? DefaultMin(m, slab, at), 0, layerTo);
                // Hold is the lowest offset the top may reach. A 0.05 m screed with a 0.03 m
                // minimum gives hold = -0.02, so the top can drop at most 20 mm.
                hold = want - layerTo;
                // The value returned is reported as an area in m² held at the minimum; anything up
                // to 1e-6 is ignored.
                var held = TopSurface.Hold(p, hold);
                if (held > 1e-6)
                    problems.Add($"{section[at].Name}: held at its {want * 1000:0} mm minimum over {held:0.0#} m²" +
                                 $"{(p.Region >= 0 ? $" (region {p.Region + 1})" : "")}.");
            }
            // Every piece is kept, bent or sculpted, with the hold and bands it was solved with.
            shapedPieces.Add(new Shaped(p, how, at, hold, bands));
        }
        return new Built(shapedPieces, problems, top);
    }

    /// <summary>
    /// The position in the floor's section of its layer <paramref name="index"/>.
    /// </summary>
    private static int PositionOf(IModelView m, Entity slab, int index)
        => Section(m, slab).ToList().FindIndex(b => b.Index == index);

    /// <summary>
    /// A floor's section: each band's (from, to), material, name and layer index.
    /// </summary>
    private static IReadOnlyList<(double From, double To, string Material, string Name, int Index)> Section(
        IModelView m, Entity slab)
        => Slabs.Section(m, slab);

    /// <summary>
    /// The band sculpted when none is asked: a screed above the core, else the
    /// last band above it with a thickness; -1 when there is none.
    /// </summary>
    public static int DefaultSculpt(IModelView m, Entity slab)
    {
        // Positions returned here index this section list, matching Shaped.SculptAt.
        var section = Section(m, slab);
        // Layer-set bands are used only for their core flag, matched to the section by position.
        var bands = LayerSets.BandsOf(m, slab.Id);
        // -1 when the slab has no layer-set bands or none is marked core.
        int core = bands?.ToList().FindIndex(b => b.Core) ?? -1;
        // With no core, the last band stands in for it, so every band above the last is a
        // candidate. An empty section gives -1 here, and Math.Max below keeps the range empty.
        if (core < 0) core = section.Count - 1;
        // Candidates are the bands before the core with a thickness above 1e-9.
        var above = Enumerable.Range(0, Math.Max(0, core))
            .Where(j => section[j].To - section[j].From > 1e-9).ToList();
        // Nothing to sculpt: -1 makes Solve bend the floor.
        if (above.Count == 0) return -1;

        // The first screed from the top wins.
        foreach (var j in above)
            if (IsScreed(m, section[j].Name, section[j].Material)) return j;
        // Otherwise the candidate with the highest position, the one nearest the core.
        return above[^1];
    }

    /// <summary>
    /// A band counts as screed when its name contains either word, ignoring case, or when its
    /// material does. The material is read by its entity's name when the id resolves, else as the
    /// raw string.
    /// </summary>
    private static bool IsScreed(IModelView m, string name, string? material)
        => name.Contains("screed", StringComparison.OrdinalIgnoreCase)
           || name.Contains("șapă", StringComparison.OrdinalIgnoreCase)
           || (material != null && (m.Get(material)?.Name ?? material).Contains("screed", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Default minimum thickness of a sculpted band: 0.03 m for a screed, 0.01 m otherwise, never
    /// more than the band itself. An out-of-range position gets 0.01.
    /// </summary>
    public static double DefaultMin(IModelView m, Entity slab, int at)
    {
        var section = Section(m, slab);
        // A 0.02 m screed gives min(0.03, 0.02) = 0.02, so the whole band is held and cannot be
        // thinned.
        return at < 0 || at >= section.Count ? 0.01 : Math.Min(IsScreed(m, section[at].Name, section[at].Material) ? 0.03 : 0.01, section[at].To - section[at].From);
    }

    /// <summary>
    /// Builds the floor's geometry band by band: a plain prism for any band no piece shifts, else
    /// one body per piece. Each part is keyed "layer:{index}", the key Quantities sums volumes by.
    /// </summary>
    public static List<GeometryPart> Parts(
        Entity slab, IModelView m, IServices? services,
        IReadOnlyList<Vec2> contour,
        Func<int, IReadOnlyList<Vec2>?> layerContour,
        IReadOnlyList<IReadOnlyList<Vec2>> own, List<string> problems)
    {
        var parts = new List<GeometryPart>();
        var section = Section(m, slab);
        var top = Slabs.Top(m, slab);

        // Layers repeat outlines, and Solve is the costly part: once per contour.
        var solved = new List<(IReadOnlyList<Vec2> Outline, Built? Built)>();
        // Memo of solves by outline, compared point by point with Same. A null result is cached
        // too, so a failing outline is not solved twice.
        Built? Shaped(IReadOnlyList<Vec2> c)
        {
            foreach (var (o, b) in solved)
                if (Same(o, c)) return b;
            var built = Solve(m, slab, services, c);
            solved.Add((c, built));
            return built;
        }

        // The floor's own contour is solved first; if it has no shape, no parts and no problems
        // are returned.
        var built = Shaped(contour);
        if (built == null) return parts;
        // Only the problems of the floor's own solve are reported; solves for layer outlines add
        // none.
        problems.AddRange(built.Problems);

        for (int k = 0; k < section.Count; k++)
        {
            var (from, to, material, name, index) = section[k];
            // Zero-thickness bands produce no part.
            if (to - from <= 1e-9) continue;
            // The layer's own outline, the floor's when it has none.
            var layer = layerContour(index) ?? contour;
            // If the layer's outline does not solve, the floor's solution is used for that layer.
            var layerBuilt = Shaped(layer) ?? built;
            var color = Materials.ColorOf(m, material);
            // No piece shifts this layer: a plain prism.
            bool IsWhole(Shaped p) => Enumerable.Range(0, p.Piece.Mesh.Points.Count).Any(i =>
                Math.Abs(p.Shift(k, i, true)) > 1e-12 || Math.Abs(p.Shift(k, i, false)) > 1e-12);
            // No piece moves this band, so it is extruded flat between top + from and top + to,
            // with the holes in "own" cut out.
            if (!layerBuilt.Pieces.Any(IsWhole))
            {
                // A prism that cannot be built is skipped without a problem.
                var layerSlab = Prism.ExtrudeFootprint(layer, own, top + from, to - from, name);
                if (layerSlab != null)
                    parts.Add(new GeometryPart(name, color, layerSlab, material, $"layer:{index}"));
                continue;
            }

            // Each piece gives a body whose faces follow Shift for band k. A sculpted band has its
            // bottom at top + from and its top at top + to + H(i).
            foreach (var p in layerBuilt.Pieces)
            {
                var body = p.Piece.Mesh.Body(
                    i => top + from + p.Shift(k, i, false),
                    i => top + to + p.Shift(k, i, true), name);
                if (body != null)
                    parts.Add(new GeometryPart(name, color, body, material, $"layer:{index}"));
            }
        }
        return parts;
    }

    /// <summary>
    /// Whether two outlines are the same, point by point.
    /// </summary>
    private static bool Same(IReadOnlyList<Vec2> a, IReadOnlyList<Vec2> b)
        => ReferenceEquals(a, b) || (a.Count == b.Count &&
            a.Zip(b).All(p => (p.First - p.Second).Length < 1e-9));

    /// <summary>
    /// The floor's whole volume; null when it has no shape.
    /// </summary>
    public static double? GrossVolume(Entity slab, IModelView m)
        => Envelope(slab, m) is { } e ? Measure.Volume(e) : null;

    /// <summary>
    /// A shaped floor's quantities: each layer's average, least and greatest
    /// thickness, and its top's surface area, fall and slope.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<QuantitySet> Quantities(
        Entity slab, ElementGeometry g, IModelView m)
    {
        // Solved without services, as Envelope is, so volumes and thicknesses describe the same
        // shape.
        var built = Solve(m, slab, null);
        // Unshaped floors yield no quantity sets.
        if (built == null || built.Pieces.Count == 0) yield break;
        var section = Section(m, slab);
        // Plan area of all pieces together, the divisor for average thickness.
        double area = built.Pieces.Sum(p => p.Piece.Mesh.Area);

        for (int k = 0; k < section.Count; k++)
        {
            var (from, to, material, name, index) = section[k];
            if (to - from <= 1e-9) continue;
            // Volume comes from the parts already in the geometry that carry this band's key, not
            // from a new solve.
            var volume = g.Parts.Where(p => p.Key == $"layer:{index}")
                               .Sum(p => Measure.Volume(p.Solid));
            double min = double.PositiveInfinity, max = double.NegativeInfinity;
            foreach (var p in built.Pieces)
                for (int i = 0; i < p.Piece.Mesh.Points.Count; i++)
                {
                    // Nominal thickness plus the top face's shift minus the bottom face's. A 0.05
                    // m screed sculpted with H(i) = -0.02 gives 0.03 there.
                    double t = to - from + p.Shift(k, i, true) - p.Shift(k, i, false);
                    min = Math.Min(min, t);
                    max = Math.Max(max, t);
                }
            // Average thickness is volume over plan area, e.g. 0.6 m³ over 20 m² gives 0.03 m;
            // with zero area it is 0.
            yield return new QuantitySet("Zensaren_SlabLayerThickness",
                [new("AverageThickness", area > 0 ? volume / area : 0, "LENGTH", "Average thickness"),
                 new("MinThickness", min, "LENGTH", "Least thickness"),
                 new("MaxThickness", max, "LENGTH", "Greatest thickness")], $"layer:{index}", name, material);
        }

        double surface = 0, lowest = double.PositiveInfinity, highest = double.NegativeInfinity;
        foreach (var p in built.Pieces)
        {
            var mesh = p.Piece.Mesh;
            foreach (var (a, b, c) in mesh.Triangles)
            {
                // Each triangle's corners are lifted to their top shifts, so the sum below is the
                // area on the slope, at least the plan area.
                var A = mesh.Points[a].At(built.TopShift(p, a));
                var B = mesh.Points[b].At(built.TopShift(p, b));
                var C = mesh.Points[c].At(built.TopShift(p, c));
                surface += Vec3.Cross(B - A, C - A).Length / 2;
            }
            for (int i = 0; i < mesh.Points.Count; i++)
            {
                // Lowest and highest top shifts over every vertex of every piece; their difference
                // is the fall.
                lowest = Math.Min(lowest, built.TopShift(p, i));
                highest = Math.Max(highest, built.TopShift(p, i));
            }
        }
        var values = new List<Quantity>
            { new("SurfaceArea", surface, "AREA", "Surface area (on the slope)"),
              new("Fall", highest - lowest, "LENGTH", "Fall") };
        // A single uniform slope: the Slope property fits.
        if (built.Pieces.Count == 1 && built.Pieces[0].Piece.Plane is var (_, gx, gy))
            values.Add(new("Slope", Math.Sqrt(gx * gx + gy * gy), "RATIO", "Slope"));
        // The slope set comes after one thickness set per band with a thickness.
        yield return new("Zensaren_SlabSlopeQuantities", values);
    }

    // ── marks ─────────────────────────────────────────────────────────

    public static System.Collections.Generic.IEnumerable<ViewMark> Marks(ViewContext c)
    {
        // Marks are drawn only in views tied to a storey, and only for slabs on that storey.
        var m = c.Model;
        var storey = c.View.Str("storeyId");
        if (storey == null) yield break;
        var hidden = ViewHiding.Hidden(c.View);
        var graphics = VisibilityGraphics.Of(m, c.View);

        // Text style resolved with no overrides, shared by arrows and level labels.
        var text = Standards.ResolveText(c.Book, new JsonObject());
        // When the scale turns annotation off, arrows and level labels are dropped. Drains, lines
        // and region outlines are still drawn.
        bool annotate = c.Book.ShowsFloorSlopeMarks(c.Scale);
        // Stamp boxes are computed at most once per call, and only if some arrow is drawn.
        List<(Vec2, Vec2)>? stamps = null;

        foreach (var slab in m.OfClass("IfcSlab"))
        {
            // Unshaped, hidden, filtered-out and other-storey slabs are skipped.
            if (!Has(slab) || hidden.Contains(slab.Id) || graphics.Hides(slab)
                || Spatial.StoreyOf(m, slab.Id)?.Id != storey) continue;
            // A floor whose shape fails to solve is left undrawn.
            Built? built;
            // Any exception while solving skips just this slab, so one bad spec does not stop the
            // view.
            try { built = Solve(m, slab, c.Services); } catch (Exception) { continue; }
            if (built == null) continue;

            // The floor's outline and holes, under the rest.
            var under = new ViewMark(slab.Id) { Under = true };
            // The floor outline and each hole are drawn as closed polylines in black, in a
            // separate mark placed under the others.
            under.Polyline(Slabs.Contour(slab), true, "FLOORS", Pens.Default.Item2, "#000000");
            foreach (var hole in OutlineHoles.Built(slab)) under.Polyline(hole, true, "FLOORS", Pens.Default.Item2, "#000000");
            yield return under;

            // Collects this slab's slope marks; it is yielded only if something was drawn into it.
            var mk = new ViewMark(slab.Id);
            // Not null here: Solve read the same attributes against the same corner count and
            // returned a result.
            var shaped = TopSurface.ReadShaped(slab.Attrs, Slabs.Corners(slab).Count);
            // Each label pairs a plan point with its top shift; the level text is added per label
            // at the end.
            var labels = new List<(Vec2 At, double Level)>();

            foreach (var p in built.Pieces)
            {
                // Arrows down the piece's slopes.
                if (annotate) Arrows(mk, built, p, c.Mm, text, stamps ??= Rooms.StampBoxes(c));

                var shape = p.Piece.Shape;
                foreach (var drain in shape.Drains)
                {
                    // Half the grate width, but at least 1.2 × c.Mm, so small grates still show.
                    var half = Math.Max(drain.Grate / 2, 1.2 * c.Mm);
                    if (drain.To is { } to)
                    {
                        // A channel: a band along its run, as wide as its grate.
                        var direction = (to - drain.At).Normalized();
                        // A perpendicular offset of half the width; the band runs ±side either
                        // side of the channel's axis.
                        var side = direction.Perp * half;
                        mk.Polyline([drain.At + side, to + side, to - side, drain.At - side], true,
                            Layer, Pens.Default.Item2, Green);
                        // Levels are read at the mesh vertex nearest each end, not interpolated
                        // inside a triangle.
                        labels.Add((drain.At, built.TopShift(p, Near(p, drain.At))));
                        labels.Add((to, built.TopShift(p, Near(p, to))));
                    }
                    else
                    {
                        // A point drain: a crossed square.
                        var a = new[]
                        {
                            drain.At + new Vec2(-half, -half), drain.At + new Vec2(half, -half),
                            drain.At + new Vec2(half, half), drain.At + new Vec2(-half, half),
                        };
                        // Square outline with the second pen, then its two diagonals.
                        mk.Polyline(a, true, Layer, Pens.Default.Item2, Green);
                        mk.Line(a[0], a[2], Layer, Pens.Default.Item4, Green);
                        mk.Line(a[1], a[3], Layer, Pens.Default.Item4, Green);
                        // Point drains get one level label at their centre.
                        labels.Add((drain.At, built.TopShift(p, Near(p, drain.At))));
                    }
                }
                // Each drawn slope's own marks, where there are any.
                foreach (var point in shape.Points) labels.Add((point.At, built.TopShift(p, Near(p, point.At))));
                // Lines are dashed with the same [3, 1.5] pattern as region outlines, and both
                // ends get a level label.
                foreach (var line in shape.Lines)
                {
                    mk.Line(line.A, line.B, Layer, Pens.Default.Item4, Green, [3, 1.5]);
                    labels.Add((line.A, built.TopShift(p, Near(p, line.A))));
                    labels.Add((line.B, built.TopShift(p, Near(p, line.B))));
                }

                // A shape with nothing drawn on it and not flat reads low at its
                // lowest point and high at its highest.
                if (shape.Drains.Count == 0 && shape.Points.Count == 0 && shape.Lines.Count == 0
                    && p.Piece.Mesh.Points.Count > 0)
                {
                    // On an unmarked piece, the highest and lowest vertices are found by top
                    // shift. With shifts 0, -0.01 and -0.03, labels go at the 0 and -0.03
                    // vertices.
                    var all = Enumerable.Range(0, p.Piece.Mesh.Points.Count).ToList();
                    int hi = all.MaxBy(i => built.TopShift(p, i));
                    int lo = all.MinBy(i => built.TopShift(p, i));
                    // A piece whose rise is 1e-6 or less counts as flat and gets no labels.
                    if (built.TopShift(p, hi) - built.TopShift(p, lo) > 1e-6)
                    {
                        labels.Add((p.Piece.Mesh.Points[hi], built.TopShift(p, hi)));
                        labels.Add((p.Piece.Mesh.Points[lo], built.TopShift(p, lo)));
                    }
                }
            }

            // Region outlines, dashed.
            foreach (var region in shaped.Regions)
                if (region.Outline is { } outline)
                    mk.Polyline(outline, true, Layer, Pens.Default.Item4, Green, [3, 1.5]);
            // Each region piece's mesh boundary is also dashed, which outlines regions taken from
            // rooms that keep no stored outline.
            foreach (var p in built.Pieces.Where(x => x.Piece.Region >= 0))
                foreach (var (i, j) in p.Piece.Mesh.BoundaryEdges())
                    mk.Line(p.Piece.Mesh.Points[i], p.Piece.Mesh.Points[j], Layer, Pens.Default.Item4, Green, [3, 1.5]);

            // Labels closer than 4 × c.Mm to one already placed are dropped; the first added wins,
            // in order drains, points, lines, then extremes, piece by piece.
            var annotated = new List<Vec2>();
            // Without annotation the loop runs over nothing, so no crosses, texts or snaps are
            // added.
            foreach (var (at, level) in annotate ? labels : [])
            {
                if (annotated.Any(q => (q - at).Length < 4 * c.Mm)) continue;
                annotated.Add(at);
                // Each label is a small cross of half-size 0.9 × c.Mm with its level text just up
                // and to the right.
                double r = 0.9 * c.Mm;
                mk.Line(at + new Vec2(-r, 0), at + new Vec2(r, 0), Layer, Pens.Default.Item4, Green);
                mk.Line(at + new Vec2(0, -r), at + new Vec2(0, r), Layer, Pens.Default.Item4, Green);
                // The label shows an absolute level: the floor's top plus the vertex's top shift.
                mk.Text(new PenText(at + new Vec2(1.2 * c.Mm, 0.6 * c.Mm),
                    LevelDatum.Text(c, built.Top + level, false), text.Height * 0.75, 0, "start", "bottom", Font: text.Font), Green);
                // Labelled points become snap points in the view.
                mk.Snaps.Add(at);
            }
            // A slab with nothing but its outline yields only the mark underneath.
            if (mk.Lines.Count > 0 || mk.Texts.Count > 0) yield return mk;
        }
    }

    /// <summary>
    /// The nearest stored shape's point, the one a level is read at.
    /// </summary>
    private static int Near(Shaped p, Vec2 at)
    {
        // Linear search for the vertex nearest the point; the lower index wins a tie, and 0 is
        // returned when no vertex is nearer.
        var all = p.Piece.Mesh.Points;
        int best = 0;
        for (int i = 1; i < all.Count; i++)
            if ((all[i] - at).Length < (all[best] - at).Length) best = i;
        return best;
    }

    /// <summary>
    /// Arrows down a piece's slopes with their grades, one for each larger group
    /// of triangles of the same gradient. An arrow that would land on one of
    /// <paramref name="avoid"/> is moved to free room nearby, and stays where
    /// it was when there is none.
    /// </summary>
    private static void Arrows(ViewMark mk, Built b, Shaped p, double mm, TextStyle text,
        IReadOnlyList<(Vec2 A, Vec2 B)> avoid)
    {
        // Arrows are placed on this piece's own mesh, using top shifts from the floor's result.
        var mesh = p.Piece.Mesh;
        // Total plan area of the piece, against which the 4% group cut-off is measured.
        var total = mesh.Area;
        // Triangles grouped by their gradient, flat ones left out.
        var ar = new Dictionary<(long, long), (double Area, Vec2 Centroid, double MaxArea, Vec2 Grad, double GradNorm, List<(double, Vec2)> Tris)>();
        foreach (var (i, j, k) in mesh.Triangles)
        {
            var p0 = mesh.Points[i]; var p1 = mesh.Points[j]; var p2 = mesh.Points[k];
            double z0 = b.TopShift(p, i), z1 = b.TopShift(p, j), z2 = b.TopShift(p, k);
            // Twice the triangle's signed plan area; near-degenerate triangles are skipped.
            double det = Vec2.Cross(p1 - p0, p2 - p0);
            if (Math.Abs(det) < 1e-12) continue;
            // Solves the triangle's plane for its x and y gradients by Cramer's rule. With corners
            // (0,0), (1,0), (0,1) and heights 0, 0.01, 0: det = 1, dzdx = 0.01, dzdy = 0.
            double dzdx = ((z1 - z0) * (p2.Y - p0.Y) - (z2 - z0) * (p1.Y - p0.Y)) / det;
            double dzdy = ((z2 - z0) * (p1.X - p0.X) - (z1 - z0) * (p2.X - p0.X)) / det;
            double grad = Math.Sqrt(dzdx * dzdx + dzdy * dzdy);
            // Triangles with a grade under 1e-5 count as flat and get no arrow.
            if (grad < 1e-5) continue;
            // A gradient of (0.01, 0) keys as (100, 0), so triangles within about 0.00005 of each
            // other share a group.
            var key = ((long)Math.Round(dzdx * 1e4), (long)Math.Round(dzdy * 1e4));
            double a = Math.Abs(det) / 2;
            var cen = (p0 + p1 + p2) * (1.0 / 3.0);
            if (ar.TryGetValue(key, out var v))
            {
                v.Tris.Add((a, cen));
                // Area accumulates, and the centroid follows the largest triangle so far, so the
                // arrow sits on a real triangle of the group. Direction and grade stay those of
                // the first triangle.
                ar[key] = (v.Area + a, a > v.MaxArea ? cen : v.Centroid, Math.Max(a, v.MaxArea), v.Grad, v.GradNorm, v.Tris);
            }
            else ar[key] = (a, cen, a, new Vec2(-dzdx, -dzdy) * (1 / grad), grad, [(a, cen)]);
        }
        // The larger groups, an arrow each.
        double len = 7 * mm, h = text.Height * 0.8 * mm;
        // Only groups covering at least 4% of the piece get an arrow, largest first, at most 12.
        foreach (var g in ar.Values.Where(g => g.Area >= 0.04 * total).OrderByDescending(g => g.Area)
            .Take(12))
        {
            var label = GradeText(g.GradNorm);
            var at = g.Centroid;
            // The arrow moves only when there are boxes to avoid and its default spot is covered.
            if (avoid.Count > 0 && Covers(at, g.Grad, len, label, h, mm, avoid))
            {
                // Candidates are 4, 8, 12 and 16 mm out, and at each distance across the slope
                // both ways, then along it both ways.
                var n = g.Grad.Perp;
                var dirs = new List<Vec2>();
                foreach (int step in new[] { 1, 2, 3, 4 })
                    foreach (var d in new[] { n, -n, g.Grad, -g.Grad })
                        dirs.Add(g.Centroid + d * (step * 4 * mm));
                // Candidates outside the mesh are dropped. The centroids of the group's 40 largest
                // triangles follow as fallbacks, and the first that covers no box wins.
                var moved = dirs.Where(q => mesh.Locate(q, 1e-9) != null)
                    .Concat(g.Tris.OrderByDescending(t => t.Item1).Take(40).Select(t => t.Item2))
                    .FirstOrDefault(q => !Covers(q, g.Grad, len, label, h, mm, avoid), new Vec2(double.NaN, double.NaN));
                // NaN marks that nothing was free, so the arrow stays at the group's centroid.
                if (double.IsFinite(moved.X)) at = moved;
            }
            // Centred on "at": the tail is uphill and the head downhill.
            SlopeArrow(mk, at - g.Grad * (len / 2), at + g.Grad * (len / 2), mm, label, text.Height, text.Font);
        }
    }

    /// <summary>
    /// Whether an arrow or its grade's text, with a margin, overlaps any of the
    /// boxes.
    /// </summary>
    private static bool Covers(Vec2 at, Vec2 down, double len, string label, double h, double mm,
        IReadOnlyList<(Vec2 A, Vec2 B)> boxes)
    {
        // The perpendicular on the same side that SlopeArrow offsets its label to.
        var across = new Vec2(-down.Y, down.X);
        var a = at - down * (len / 2);
        var b = at + down * (len / 2);
        // The label's centre, 2.2 mm across from the shaft, as SlopeArrow places it.
        var mid = at + across * (2.2 * mm);
        // Half the label's width, estimated at 0.6 × h per character: "1.5 %" with h = 2 gives 3.
        double w = label.Length * h * 0.6 / 2;
        // Eight points bound the drawing: both shaft ends, both ends offset by the head's width,
        // and the label's four corners.
        var footprint = new[]
        {
            a, b,
            a + across * (1.2 * mm), b + across * (1.2 * mm),
            mid + down * w + across * (h / 2), mid - down * w + across * (h / 2),
            mid + down * w - across * (h / 2), mid - down * w - across * (h / 2),
        };
        // The arrow's axis-aligned bounding box is what gets tested.
        double x0 = footprint.Min(q => q.X), y0 = footprint.Min(q => q.Y);
        double x1 = footprint.Max(q => q.X), y1 = footprint.Max(q => q.Y);
        foreach (var (o, q) in boxes)
        {
            // Each box, given as low corner A and high corner B, is grown by 1 mm before the
            // overlap test.
            if (x1 > o.X - mm && x0 < q.X + mm && y1 > o.Y - mm && y0 < q.Y + mm)
                return true;
        }
        return false;
    }

    /// <summary>
    /// A slope's grade as it is drawn over the room.
    /// </summary>
    public static string GradeText(double g) => g * 100 < 1 ? $"{g * 100:0.00} %" : $"{g * 100:0.0#} %";

    /// <summary>
    /// The slope between two points of a floor's surface, as an architect
    /// draws one on a plan: an arrow along its run, pointing down it, with
    /// the percentage above.
    /// </summary>
    public static void SlopeArrow(ViewMark mk, Vec2 a, Vec2 b,
        double mm, string label, double textHeight, string font)
    {
        // Unit direction of the run; the head is drawn at b, the downhill end.
        var along = (b - a).Normalized();
        var across = new Vec2(-along.Y, along.X);
        // Head legs are 1.2 mm long along the run and spread 0.45 of that to each side.
        double head = 1.2 * mm;
        mk.Line(a, b, Layer, Pens.Default.Item2, Green);
        mk.Line(b, b - along * head + across * (head * 0.45), Layer, Pens.Default.Item2, Green);
        mk.Line(b, b - along * head - across * (head * 0.45), Layer, Pens.Default.Item2, Green);
        // The run's angle in degrees, passed through Standards.ReadableDeg with the sign flipped
        // on both sides, so the text keeps to a readable angle.
        double angle = -Standards.ReadableDeg(-Math.Atan2(along.Y, along.X) * 180 / Math.PI);
        // The grade text is centred beside the shaft's midpoint at 0.8 of the style's height.
        mk.Text(new PenText((a + b) * 0.5 + across * (2.2 * mm), label,
            textHeight * 0.8, angle, "middle", "middle", true, font), Green);
    }

    /// <summary>
    /// A plan point as JSON, [x, y].
    /// </summary>
    private static JsonArray J(Vec2 p) => new(Math.Round(p.X, 9), Math.Round(p.Y, 9));

    /// <summary>
    /// A plan point read from JSON, [x, y] in metres.
    /// </summary>
    private static Vec2 Point(JsonNode? n, string what)
        => n is JsonArray a && a.Count >= 2 && Json.Number(a[0]) is { } x && Json.Number(a[1]) is { } y
            && double.IsFinite(x) && double.IsFinite(y)
            ? new Vec2(x, y) : throw new CommandException(what + ": a point in plan, [x, y] in metres.");

    // ── commands ──────────────────────────────────────────────────────

    public static void Register(IModuleRegistry r)
    {
        // Edits a target's "how", "layer" and "minThickness", plus its base settings: mode,
        // elevation, grade, direction, origin, corner heights, or an arrow.
        r.Command("setFloorSlope", "Floor slope", (ctx, a) =>
        {
            var slab = FloorOf(ctx, a);
            var surface = SurfaceOf(slab);
            var target = Target(surface, a);
            // Editing the whole floor when Target returned the surface object itself rather than a
            // region.
            bool whole = ReferenceEquals(target, surface);

            // A key present with null removes the setting; "bend" and "layer" set it. Bending is
            // refused outright for beam and block floors.
            if (a.ContainsKey("how"))
            {
                var how = (string?)a["how"];
                if (how is not (null or "bend" or "layer"))
                    throw new CommandException("A floor follows its slope bent (bend) or by a sculpted layer (layer).");
                if (how == "bend" && BeamBlock.Of(ctx.Model, slab) != null)
                    throw new CommandException("A beam and block floor is not bent: sculpt its screed.");
                if (how == null) target.Remove("how");
                else target["how"] = how;
            }
            // Stores the layer's index, not its position, after checking that it is in the section
            // with a thickness; a non-number removes it.
            if (a.ContainsKey("layer"))
            {
                if (Json.Number(a["layer"]) is { } l)
                {
                    var p = PositionOf(ctx.Model, slab, (int)l);
                    if (p < 0 || Section(ctx.Model, slab)[p].To - Section(ctx.Model, slab)[p].From <= 1e-9)
                        throw new CommandException("The floor's type has no such layer with a thickness.");
                    target["layer"] = (int)l;
                }
                else target.Remove("layer");
            }
            // Minimum thickness is in metres, from 0 to 0.5; a non-number removes it.
            if (a.ContainsKey("minThickness"))
            {
                if (Json.Number(a["minThickness"]) is { } mt)
                {
                    if (mt < 0 || mt > 0.5) throw new CommandException("A minimum thickness is between 0 and 500 mm.");
                    target["minThickness"] = mt;
                }
                else target.Remove("minThickness");
            }

            // The whole floor's settings count against its corners; a region's count against its
            // room or point outline.
            var outline = whole ? Slabs.Corners(slab) : OutlineFor(ctx.Model, ctx.Services, slab, target, surface);
            var set = TopSurface.Read(target, outline.Count);
            // topMode is checked against TopSurface.Modes before it is applied.
            if (a["topMode"] is { } mode && !TopSurface.Modes.Contains((string)mode!))
                throw new CommandException("A floor's base is level, a slope or by its corners' heights.");
            if (a["topMode"] is { }) set = set with { Mode = (string)a["topMode"]! };
            if (Json.Number(a["elevation"]) is { } e) set = set with { Elevation = e };
            // A grade switches to slope mode unless the same call names a mode.
            if (a["grade"] != null)
            {
                set = set with { Grade = GradeArg(a["grade"]) };
                if ((string?)a["topMode"] == null) set = set with { Mode = "slope" };
            }
            if (Json.Number(a["slopeDirection"]) is { } d) set = set with { Direction = d };
            if (a["slopeOrigin"] is JsonArray) set = set with { Origin = Point(a["slopeOrigin"], "The slope's origin") };
            // Corner heights are padded or cut to the outline's count: 4 corners with [0, 0.01]
            // gives [0, 0.01, null, null]. They imply corners mode.
            if (a["cornerZ"] is JsonArray cz)
            {
                set = set with { CornerZ = outline.Select((_, i) =>
                    i < cz.Count ? Json.Number(cz[i]) : null).ToList() };
                if ((string?)a["topMode"] == null) set = set with { Mode = "corners" };
            }
            // An arrow sets the slope from two plan points with a grade or two heights, through
            // TopSurface.Arrow.
            if (a["arrow"] is JsonObject arrow)
                set = TopSurface.Arrow(set,
                    Point(arrow["from"], "The arrow's start"), Point(arrow["to"], "The arrow's end"),
                    arrow["grade"] == null ? null : GradeArg(arrow["grade"]),
                    Json.Number(arrow["fromZ"]), Json.Number(arrow["toZ"]));
            // A sloping floor slopes about its own centre by default.
            if (set.Mode == "slope" && set.Origin == null && outline.Count >= 3)
                set = set with { Origin = Polygon2.Centroid(outline) };
            // The settings go into the target first; Write then puts the whole surface, with any
            // regions, back on the slab.
            TopSurface.Write(target, set);
            Write(ctx, slab, surface);
            return null;
        });

        // Adds a point, line, drain or edge to the floor or a region, and returns its index in
        // that kind's list.
        r.Command("addFloorSlope", "Floor slope", (ctx, a) =>
        {
            var slab = FloorOf(ctx, a);
            var surface = SurfaceOf(slab);
            var target = Target(surface, a);
            var kind = KindArg(a);
            var outline = OutlineFor(ctx.Model, ctx.Services, slab, target, surface);
            // Edge indices count against the floor's corners for the whole floor, and against the
            // region outline's points for a region.
            int count = ReferenceEquals(target, surface) ? Slabs.Corners(slab).Count : outline.Count;

            var list = target[ListOf[kind]] as JsonArray ?? [];
            // Item checks and normalises the arguments, throwing before anything is stored.
            var item = Item(kind, a, slab, outline, count);
            // An edge's slope stands once: setting it again restates it.
            if (kind == "edge")
            {
                // Edges are matched by edge number. With edges [{edge 0}, {edge 2}], adding edge 2
                // replaces position 1 and returns 1.
                int at = list.OfType<JsonObject>().ToList().FindIndex(
                    x => Json.Number(x["edge"]) == Json.Number(item["edge"]));
                if (at >= 0)
                {
                    list[at] = item;
                    target[ListOf[kind]] = list;
                    Write(ctx, slab, surface);
                    return new JsonObject { ["index"] = at };
                }
            }
            list.Add(item);
            target[ListOf[kind]] = list;
            Write(ctx, slab, surface);
            return new JsonObject { ["index"] = list.Count - 1 };
        });

        // Changes one stored item by index: the arguments are folded onto a copy and the result
        // checked again as if it were new.
        r.Command("updateFloorSlope", "Floor slope", (ctx, a) =>
        {
            var slab = FloorOf(ctx, a);
            var surface = SurfaceOf(slab);
            var target = Target(surface, a);
            var kind = KindArg(a);
            var all = target[ListOf[kind]] as JsonArray ?? [];
            // A missing index reads as -1 and is refused like any index out of range.
            int at = (int?)Json.Number(a["index"]) ?? -1;
            if (at < 0 || at >= all.Count)
                throw new CommandException("The floor has no such " + kind + ".");

            var outline = OutlineFor(ctx.Model, ctx.Services, slab, target, surface);
            int count = ReferenceEquals(target, surface) ? Slabs.Corners(slab).Count : outline.Count;
            // What was asked folded onto what it has, then checked again whole.
            // ('null' takes a field off.)
            var merged = (JsonObject)all[at]!.DeepClone();
            // Copies every argument except the ones that address the item; a JSON null is copied
            // as null.
            foreach (var (k, v) in a)
                if (k is not ("id" or "region" or "kind" or "index")) merged[k] = v?.DeepClone();
            // What names the height wins: a 'level' drops a stated 'offset',
            // an 'offset' drops a stated 'level'.
            if (kind == "point" && a.ContainsKey("offset") && !a.ContainsKey("level")) merged.Remove("level");
            if (kind == "point" && a.ContainsKey("level")) merged.Remove("offset");
            if (kind == "line" && a.ContainsKey("offset") && !a.ContainsKey("level")) merged.Remove("level");
            if (kind == "line" && a.ContainsKey("level")) merged.Remove("offset");
            // "until": null takes an edge's stop off entirely.
            if (kind == "edge" && a.ContainsKey("until") && a["until"] == null) merged.Remove("until");
            // The item is checked again whole and replaced at the same position.
            all[at] = Item(kind, merged, slab, outline, count);
            target[ListOf[kind]] = all;
            Write(ctx, slab, surface);
            return null;
        });

        // Removing an item moves every later item of that kind down one index.
        r.Command("removeFloorSlope", "Remove floor slope", (ctx, a) =>
        {
            var slab = FloorOf(ctx, a);
            var surface = SurfaceOf(slab);
            var target = Target(surface, a);
            var kind = KindArg(a);
            var all = target[ListOf[kind]] as JsonArray ?? [];
            int at = (int?)Json.Number(a["index"]) ?? -1;
            if (at < 0 || at >= all.Count)
                throw new CommandException("The floor has no such " + kind + ".");

            all.RemoveAt(at);
            // An emptied list is removed from the target rather than kept as [].
            if (all.Count == 0) target.Remove(ListOf[kind]);
            else target[ListOf[kind]] = all;
            Write(ctx, slab, surface);
            return null;
        });

        // Adds a region from a room or points and returns its number, its position in the regions
        // list.
        r.Command("addFloorSlopeRegion", "Floor region", (ctx, a) =>
        {
            var slab = FloorOf(ctx, a);
            var surface = SurfaceOf(slab);
            int at = AddRegion(ctx, slab, surface, a);
            Write(ctx, slab, surface);
            return new JsonObject { ["region"] = at };
        });

        // Removing a region renumbers every later region down by one, and their items go with
        // them.
        r.Command("removeFloorSlopeRegion", "Remove floor region", (ctx, a) =>
        {
            var slab = FloorOf(ctx, a);
            var surface = SurfaceOf(slab);
            var all = surface["regions"] as JsonArray ?? [];
            int at = (int?)Json.Number(a["region"]) ?? -1;
            if (at < 0 || at >= all.Count)
                throw new CommandException("The floor has no such region.");

            all.RemoveAt(at);
            if (all.Count == 0) surface.Remove("regions");
            else surface["regions"] = all;
            Write(ctx, slab, surface);
            return null;
        });

        // Takes a single "id" or a list of ids, and drops the whole spec from each shaped slab.
        // Slabs with none are skipped.
        r.Command("resetFloorSlope", "Reset floor shape", (ctx, a) =>
        {
            var ids = (string?)a["id"] is { } one ? new List<string> { one } : Args.Ids(a).ToList();
            foreach (var id in ids)
            {
                // This command does not go through FloorOf, so floors kept from their file are
                // reset too.
                var slab = Spatial.Require(ctx.Model, id, "IfcSlab");
                if (!Has(slab)) continue;
                var attrs = slab.CloneAttrs();
                attrs.Remove(Key);
                ctx.Replace(slab.With(null, attrs));
            }
            return null;
        });

        r.Command("slopeRoom", "Slope room", (ctx, a) =>
        {
            var m = ctx.Model;
            var space = Spatial.Require(m, (string)a["roomId"]!, "IfcSpace");
            // The room's live outline; without one the command stops.
            var outline = Rooms.Live(space, m, ctx.Services)?.Outer
                ?? throw new CommandException("The room has no outline: place it again.");
            // A point inside the room picks the floor under it.
            var mid = Polygon2.InteriorPoint(outline);
            var storey = Spatial.StoreyOf(m, space.Id)?.Id;
            // With no floorId, the floor is the slab on the room's storey whose contour holds that
            // point; ties go to the smallest absolute "offset".
            var floor = (string?)a["floorId"] is { } id ? Spatial.Require(m, id, "IfcSlab")
                : m.OfClass("IfcSlab")
                    .Where(s => Spatial.StoreyOf(m, s.Id)?.Id == storey
                        && Polygon2.Contains(Slabs.Contour(s), mid))
                    .OrderBy(s => Math.Abs(s.Num("offset")))
                    .FirstOrDefault()
                 ?? throw new CommandException("No floor lies under the room on its storey: draw the floor first.");

            if (StoredBodies.Has(floor) || floor.Attrs["reference"] != null)
                throw new CommandException("A floor kept as it came from its file is not shaped here.");
            var surface = SurfaceOf(floor);

            // A room covering (nearly) the whole floor shapes the floor itself;
            // a smaller one gets a region of its own, the rest left as it is.
            double floorArea = Math.Abs(Polygon2.SignedArea(Slabs.Contour(floor)));
            // The room shapes the whole floor when its area is at least 98% of the floor's: a 20
            // m² floor and a 19.7 m² room gives 19.7 ≥ 19.6, so whole.
            bool whole = Math.Abs(Polygon2.SignedArea(outline)) >= floorArea * 0.98;
            JsonObject target;
            int? region;
            // AddRegion has already appended the region to surface, so the target is fetched from
            // there by its number.
            if (whole) { target = surface; region = null; }
            else { region = AddRegion(ctx, floor, surface, new JsonObject { ["roomId"] = space.Id }); target = (JsonObject)((JsonArray)surface["regions"]!)[region.Value]!; }

            // "how" and "layer" are copied as given, without the checks setFloorSlope makes.
            foreach (var k in new[] { "how", "layer" })
                if (a[k] != null) target[k] = a[k]!.DeepClone();
            var shaping = outline;
            if (a["edge"] is JsonObject edge)
            {
                // An edge is checked with an empty outline, so no containment test; its edge
                // number counts against the floor's corners or the room outline's points.
                var item = Item("edge", edge, floor, [], whole ? Slabs.Corners(floor).Count : outline.Count);
                target["edges"] = new JsonArray(item);
            }
            else
            {
                // Without an edge, one drain is set: 0.02 m deep unless given, at the given point
                // or else at the centre, with an optional grate.
                var d = a["drain"] as JsonObject ?? new JsonObject();
                var drain = new JsonObject { ["depth"] = d["depth"]?.DeepClone() ?? (JsonNode)0.02 };
                if (d["at"] != null) drain["at"] = d["at"]!.DeepClone();
                else drain["centre"] = true;
                if (d["grate"] != null) drain["grate"] = d["grate"]!.DeepClone();
                // A drain with "centre" and no "at" takes Item's centre case, which needs no
                // outline or corner count.
                var item = Item("drain", drain, floor, shaping, 0);
                // The target's drain list becomes just this drain, replacing any it had.
                target["drains"] = new JsonArray(item);
            }
            Write(ctx, floor, surface);
            // Returns the floor's id, and the region's number when one was added.
            var result = new JsonObject { ["id"] = floor.Id };
            if (region != null) result["region"] = region.Value;
            return result;
        });

        // Reports a floor's layers and default sculpt layer, and, when it solves, its top,
        // problems and each piece's settings and height range.
        r.Query("floorSlope", (q, a) =>
        {
            var slab = Spatial.Require(q.Model, (string)a["id"]!, "IfcSlab");
            var section = Section(q.Model, slab);
            var bands = LayerSets.BandsOf(q.Model, slab.Id);
            var result = new JsonObject
            {
                ["layers"] = new JsonArray([.. section.Select((k, j) => (JsonNode)new JsonObject
                {
                    ["index"] = k.Index,
                    ["name"] = k.Name,
                    ["thickness"] = Math.Round(k.To - k.From, 9),
                    ["core"] = bands?.ElementAtOrDefault(j).Core ?? false,
                })]),
            };
            // The default sculpt band as its layer index, or null when there is none.
            result["defaultLayer"] = DefaultSculpt(q.Model, slab) is var di and >= 0 ? (JsonNode)section[di].Index : null;
            var def = result;
            var built = Solve(q.Model, slab, q.Services);
            // An unshaped floor returns only its layers and default layer.
            if (built == null) return def;

            result["top"] = built.Top;
            result["problems"] = new JsonArray([.. built.Problems.Select(p => (JsonNode)p)]);
            result["pieces"] = new JsonArray([.. built.Pieces.Select(p => (JsonNode)new JsonObject
            {
                // A piece in no region reports a negative region number.
                ["region"] = p.Piece.Region,
                ["how"] = p.How,
                ["layer"] = p.SculptAt is >= 0 and var si && si < section.Count ? (JsonNode)section[si].Index : null,
                ["minThickness"] = p.How == "layer" && p.SculptAt >= 0
                    ? (JsonNode)Math.Round(p.Hold + section[p.SculptAt].To - section[p.SculptAt].From, 9) : null,
                ["min"] = Math.Round(Enumerable.Range(0, p.Piece.Mesh.Points.Count)
                    .Select(i => built.TopShift(p, i)).DefaultIfEmpty(0).Min(), 9),
                ["max"] = Math.Round(Enumerable.Range(0, p.Piece.Mesh.Points.Count)
                    .Select(i => built.TopShift(p, i)).DefaultIfEmpty(0).Max(), 9),
                ["grade"] = p.Piece.Plane is var (_, gx, gy) ? (JsonNode)Math.Round(Math.Sqrt(gx * gx + gy * gy), 9) : null,
            })]);
            return result;
        });
    }

    /// <summary>
    /// The floor a command names, refused when it is kept as it came from its file.
    /// </summary>
    private static Entity FloorOf(ICommandContext ctx, JsonObject a)
    {
        // Only IfcSlab entities are accepted; Spatial.Require is left to handle a missing or wrong
        // id.
        var slab = Spatial.Require(ctx.Model, (string)a["id"]!, "IfcSlab");
        // Floors with stored bodies or a "reference" are refused, and every editing command except
        // resetFloorSlope goes through this.
        if (StoredBodies.Has(slab) || slab.Attrs["reference"] != null)
            throw new CommandException("A floor kept as it came from its file is not shaped here.");
        return slab;
    }

    /// <summary>
    /// Without a region the whole floor; with one that region of it.
    /// Region numbers are positions in the list.
    /// </summary>
    private static JsonObject Target(JsonObject surface, JsonObject a)
    {
        // No numeric "region" means the whole floor; the returned object is the one edits are made
        // on.
        if (Json.Number(a["region"]) is not { } k) return surface;
        var regions = surface["regions"] as JsonArray ?? new JsonArray();
        // The region object is returned live inside surface, so changes to it are written back
        // when surface is.
        return (int)k >= 0 && (int)k < regions.Count && regions[(int)k] is JsonObject r
            ? r
            : throw new CommandException("The floor has no such region.");
    }

    /// <summary>
    /// The slab is replaced with a copy of its attributes carrying the edited surface; nothing
    /// changes until this runs.
    /// </summary>
    private static void Write(ICommandContext ctx, Entity slab, JsonObject surface)
    {
        var attrs = slab.CloneAttrs();
        attrs[Key] = surface;
        ctx.Replace(slab.With(null, attrs));
    }

    /// <summary>
    /// Deep copied, so a command that throws partway leaves the slab's stored spec untouched; an
    /// unshaped slab starts from an empty object.
    /// </summary>
    private static JsonObject SurfaceOf(Entity slab)
        => slab.Attrs[Key] is JsonObject s ? (JsonObject)s.DeepClone() : new JsonObject();

    /// <summary>
    /// The outline an edit is checked against: the floor's for the whole floor,
    /// else the region's room or its own points; empty when neither can be read.
    /// </summary>
    private static IReadOnlyList<Vec2> OutlineFor(IModelView m, IServices? services,
        Entity slab, JsonObject target, JsonObject surface)
    {
        // The whole floor is checked against its contour.
        if (ReferenceEquals(target, surface)) return Slabs.Contour(slab);
        // A room that has no live outline gives an empty outline, which Item treats as no
        // containment check.
        if ((string?)target["roomId"] is { } room && m.Get(room) is { } r)
            return Rooms.Live(r, m, services)?.Outer ?? [];
        return target["outline"] is JsonArray o
            ? new List<Vec2>(o.Select(n => Point(n, "A region's corner"))) : [];
    }

    /// <summary>
    /// A grade as <c>TopSurface</c> reads it: more than zero and at most one.
    /// </summary>
    private static double GradeArg(JsonNode? n)
    {
        // TopSurface.Grade parses the value, and a sign is dropped: -0.02 is taken as 0.02.
        // Results outside (0, 1] are refused.
        double g = TopSurface.Grade(n) ?? throw new CommandException("A grade is a fraction (0.015), a percentage (1.5 %) or one in n (1:50).");
        g = Math.Abs(g);
        return g > 0 && g <= 1 ? g : throw new CommandException("A floor's slope is more than 0 and at most 100 %.");
    }

    /// <summary>
    /// Checks one item's arguments and builds its stored JSON, keeping only the known fields.
    /// </summary>
    private static JsonObject Item(string kind, JsonObject a, Entity slab, IReadOnlyList<Vec2> outline, int corners)
    {
        // Outlines under three points skip the check, so everything counts as inside.
        bool In(Vec2 p) => outline.Count < 3 || Polygon2.Contains(outline, p, 1e-6);
        var o = new JsonObject();
        switch (kind)
        {
            case "point":
                var point = Point(a["at"], "A point");
                if (!In(point)) throw new CommandException("The point lies outside the floor.");
                o["at"] = J(point);
                // A level wins; without one an offset is required.
                if (Json.Number(a["level"]) is { } level) o["level"] = level;
                else o["offset"] = Json.Number(a["offset"]) ?? throw new CommandException("At what height? An offset from the floor's top (m), or a level.");
                break;
            case "line":
                var la = Point(a["a"], "A line's start");
                var lb = Point(a["b"], "A line's end");
                // Line ends closer than 1 mm are refused.
                if ((lb - la).Length < 1e-3) throw new CommandException("A line needs two different points.");
                if (!In(la) || !In(lb)) throw new CommandException("The line's ends lie outside the floor.");
                o["a"] = J(la);
                o["b"] = J(lb);
                // Heights are stored as a [start, end] pair; a bare number applies to both ends,
                // and no height means [0, 0].
                if (Arity(a["level"]) is { } lz) o["level"] = lz;
                else o["offset"] = Arity(a["offset"]) ?? [0.0, 0.0];
                break;
            // The centre case applies only when "centre" is true and no "at" is given; otherwise
            // the drain falls to the point case.
            case "drain" when a["centre"] is JsonValue v && v.TryGetValue<bool>(out var c) && c && a["at"] == null:
                o["centre"] = true;
                double depth = Json.Number(a["depth"]) ?? 0.02;
                if (depth <= 0 || depth > 0.2)
                    throw new CommandException("A drain sits more than 0 and at most 200 mm below the floor round it.");
                o["depth"] = depth;
                // Here a grate outside (0, 1] is silently left out, while the point case below
                // refuses one over 1 m.
                if (Json.Number(a["grate"]) is { } gr && gr > 0 && gr <= 1) o["grate"] = gr;
                break;
            case "drain":
                var p = Point(a["at"], "A drain");
                if (!In(p)) throw new CommandException("The drain lies outside the floor.");
                o["at"] = J(p);
                if (a["to"] != null)
                {
                    var to = Point(a["to"], "A channel's end");
                    if (!In(to)) throw new CommandException("The channel's end lies outside the floor.");
                    // A channel's two ends must be at least 50 mm apart.
                    if ((to - p).Length < 0.05) throw new CommandException("A channel drain is at least 50 mm long.");
                    o["to"] = J(to);
                }
                double depth2 = Json.Number(a["depth"]) ?? 0.02;
                if (depth2 <= 0 || depth2 > 0.2)
                    throw new CommandException("A drain sits more than 0 and at most 200 mm below the floor round it.");
                o["depth"] = depth2;
                if (Json.Number(a["grate"]) is { } g && g > 0)
                {
                    if (g > 1) throw new CommandException("A drain's grate is at most 1 m across.");
                    o["grate"] = g;
                }
                break;
            case "edge":
                // The edge must be a whole number from 0 to corners - 1: with 4 corners, 4 and 1.5
                // are refused.
                int edge = Json.Number(a["edge"]) is { } e && e >= 0 && e == Math.Floor(e) && e < corners
                    ? (int)e : throw new CommandException("Which edge? Its index, from 0.");
                o["edge"] = edge;
                o["grade"] = GradeArg(a["grade"]);
                // Only "out" is kept as given; anything else, including absence, is stored as
                // "in".
                o["fall"] = (string?)a["fall"] == "out" ? "out" : "in";
                if (Json.Number(a["offset"]) is { } off) o["offset"] = off;
                // An "until" with an offset keeps just that. One with a positive distance also
                // keeps whether it is measured along the slope or in plan, plan by default. Any
                // other "until" is dropped.
                if (a["until"] is JsonObject u)
                {
                    if (Json.Number(u["offset"]) is { } until) o["until"] = new JsonObject { ["offset"] = until };
                    else if (Json.Number(u["distance"]) is { } dist)
                    {
                        if (dist <= 0) throw new CommandException("A slope runs a distance of more than 0 from its edge.");
                        o["until"] = new JsonObject
                        {
                            ["distance"] = dist,
                            ["along"] = (string?)u["along"] == "slope" ? "slope" : "plan",
                        };
                    }
                }
                break;
            // Only reached when a kind outside Kinds gets past the command, as KindArg refuses
            // such kinds first.
            default:
                throw new CommandException("A floor slope is a point, a line, a drain or an edge.");
        }
        return o;
    }

    /// <summary>
    /// Missing or unknown kinds are refused with the list of accepted ones.
    /// </summary>
    private static string KindArg(JsonObject a)
        => (string?)a["kind"] is { } k && Kinds.Contains(k) ? k
            : throw new CommandException("Which kind? point, line, drain or edge.");

    /// <summary>
    /// A pair of heights, [from, to], read from a pair or a bare number;
    /// <c>null</c> for the wrong shape.
    /// </summary>
    internal static JsonArray? Arity(JsonNode? n)
    {
        // A two-number array is kept as is, and a bare number is doubled: 0.01 gives [0.01, 0.01].
        // Anything else gives null.
        if (n is JsonArray a && a.Count == 2 && Json.Number(a[0]) is { } low && Json.Number(a[1]) is { } high)
            return [low, high];

        return Json.Number(n) is { } bare ? [bare, bare] : null;
    }

    /// <summary>
    /// Adds a region to <paramref name="surface"/>, outlined by a room or by
    /// points, and returns its number; refused when it would shape none of
    /// the floor.
    /// </summary>
    private static int AddRegion(ICommandContext ctx, Entity slab, JsonObject surface, JsonObject a)
    {
        // The region is built and tested on a copy; only if it shapes part of the floor is it
        // appended to the caller's surface.
        var m = ctx.Model;
        var region = new JsonObject();
        IReadOnlyList<Vec2> outline;
        // A room region keeps only the room's id, so its outline follows the room when the room
        // changes.
        if ((string?)a["roomId"] is { } roomId)
        {
            var space = Spatial.Require(m, roomId, "IfcSpace");
            outline = Rooms.Live(space, m, ctx.Services)?.Outer
                ?? throw new CommandException("The room has no outline: place it again.");
            region["roomId"] = space.Id;
        }
        else
        {
            var points = (a["points"] as JsonArray)?.Select(n => Point(n, "A region's corner")).ToList()
                ?? throw new CommandException("A region needs its outline: points, [[x, y], …].");
            // Fewer than three points, or an area under 1e-6 m², is refused.
            if (points.Count < 3 || Math.Abs(Polygon2.SignedArea(points)) < 1e-6)
                throw new CommandException("A region needs three corners at least, round an area.");
            // Stored counter-clockwise.
            if (Polygon2.SignedArea(points) < 0) points.Reverse();
            // Counter-clockwise points are stored rounded to 9 decimals by J.
            outline = points;
            region["outline"] = new JsonArray([.. points.Select(J)]);
        }
        // An elevation, when given, is stored on the region.
        if (Json.Number(a["elevation"]) is { } elevation) region["elevation"] = elevation;
        // The live regions list of the caller's surface; nothing is appended until the check
        // passes.
        var sections = surface["regions"] as JsonArray ?? [];
        // Trial copy of the whole surface with the new region last, used only for the check.
        var result = (JsonObject)surface.DeepClone();
        var list = result["regions"] as JsonArray ?? [];
        list.Add(region.DeepClone());
        result["regions"] = list;
        var moved = slab.CloneAttrs();
        moved[Key] = result;
        // The new region must shape some of the floor.
        var built = TopSurface.ReadShaped(moved, Slabs.Corners(slab).Count);
        // Solved at a top of 0 with no rises; the new region is the last index, and if no piece
        // comes from it the region is refused.
        if (TopSurface.SolveShaped(built, Slabs.Contour(slab),
                Slabs.Corners(slab), OutlineHoles.Built(slab),
                0,
                id => { var r = m.Get(id); return r == null ? null : Rooms.Live(r, m, ctx.Services)?.Outer; },
                null)
            .All(p => p.Region != built.Regions.Count - 1))
        {
            // When any point of the outline lies outside the floor, the message points to
            // splitting the floor; otherwise the region is blocked by holes or other regions.
            throw new CommandException(outline.Count >= 3 && !outline.All(p => Polygon2.Contains(Slabs.Contour(slab), p))
                ? "The region must lie inside the floor: to give part of a floor running to its edge its own slope, split the floor (Modify → Split)."
                : "The region must lie inside the floor, clear of its holes and its other regions.");
        }
        // Appended to the caller's surface, which the caller still has to Write; its number is its
        // position in the list.
        sections.Add(region);
        surface["regions"] = sections;
        return sections.Count - 1;
    }
}
