using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Drawing.Views;

namespace Zensaren.Civil;

/// Walking and cycling ways — `Zensaren_Path`.
///
/// A base course of crushed stone under a surface course of asphalt, swept
/// along a centre line — the same [Chain] the roads use. The cross section
/// is one the engineer chooses: a simple path with no shoulder, or a
/// carriageway with gutters, kerbs and footways either side.
public static class Paths
{
    /// The two courses.
    public const string Color = "#b8ad9c";

    /// The depth of the slab under a gutter, and the fall across a footway
    /// per metre of its width.
    const double GutterSlab = 0.12;
    const double SidewalkFall = 0.02;

    /// The way's centre line as drawn.
    public static IReadOnlyList<Vec2> Path(Entity e) => Terrains.Contour(e, "path");

    /// One side of the way's cross-section.
    ///
    /// The same units either side, in one order from the centre out to the
    /// edge: gutter, kerb, footway. Every part of it is optional, so a
    /// single-width verge is this, with the kerb off.
    public sealed record Side(
        bool Gutter, bool Kerb, bool Sidewalk,
        double GutterWidth, double GutterDepth,
        double KerbWidth, double KerbHeight, double KerbDepth,
        double SidewalkWidth, double SidewalkThickness)
    {
        /// All of the side's width, out from the edge of the carriageway.
        public double Extent =>
            (Gutter ? GutterWidth : 0)
            + ((Kerb || Sidewalk) ? KerbWidth : 0)
            + (Sidewalk ? SidewalkWidth : 0);
    }

    /// The way's footprint for one station — which courses it has and their
    /// depths, the crossfall across it, and either side. The cross-section
    /// and the per-station placement all read this one description.
    public sealed record Template(
        string Kind,
        double Width,
        double Crossfall,
        string Fall,
        double Surface,
        double Base,
        Side L, Side R)
    {
        /// The layers that are built — one polygon, and one quantity, each.
        /// Null when the way is described the plain way, with one `surface`
        /// and one `base` course.
        public IReadOnlyList<MaterialLayer>? Layers { get; init; }

        public double Half => Width / 2;
        public double Left => Half + L.Extent;
        public double Right => Half + R.Extent;
    }

    /// One station's template, from a way's attributes — a road is two lanes
    /// wide, a path its own width.
    public static Template TemplateOf(Entity e, IModelView? m = null)
    {
        var c = Of(e);
        bool road = e.Str("template") == "road";
        // The lane width is held to at least 1, so a road is never narrower than 2. With the
        // default of 3, a road is 6 wide.
        double width = road ? 2 * Math.Max(1, e.Num("laneWidth", 3)) : c.Width;
        // A recognised fall stands; otherwise a road crowns and a path
        // falls to the right.
        string fall = e.Str("fall") is "crown" or "left" or "right"
            ? e.Str("fall")
            : road ? "crown" : "right";
        // The wearing depth under a kerb is the top layer's where the way's
        // type declares layers, else the surface course's.
        var names = m is null ? null : PathTypes.LayersOf(m, e);
        // A negative top-layer thickness counts as zero.
        double surface = names is { Count: > 0 }
            ? Math.Max(0, names[0].Thickness) : c.Surface;
        // The crossfall is read in percent, held to 0–20, and stored as a ratio: 2.5 becomes
        // 0.025.
        return new Template(road ? "road" : "alley", width,
            Math.Clamp(e.Num("crossfall", road ? 2.5 : 0), 0, 20) / 100, fall,
            c.Surface, c.Base,
            SideOf(e, "left", c, surface),
            SideOf(e, "right", c, surface))
        { Layers = names is { Count: > 0 } ? names : null };
    }

    /// A side of a section's attributes — numbers under `left` or
    /// `right`, of which only the present ones count; what is missing
    /// or not a number reads as defaults. With no side at all the way's
    /// own kerb settings stand.
    static Side SideOf(Entity e, string key, Courses c, double wearing)
    {
        var o = e.Attrs[key] as JsonObject;
        // A side that is absent, or a value that is not a number, reads as the default.
        double N(string k, double d) => Json.Number(o?[k]) ?? d;
        // Only a real JSON boolean counts; anything else falls back to the default.
        bool B(string k, bool d) => (o?[k] as JsonValue)?.TryGetValue(out bool v) == true ? v : d;
        // The way's own kerb settings apply only when the side has no object at all. Once a side
        // object exists, the kerb defaults to off and the fixed sizes apply.
        return new Side(
            B("gutter", false),
            B("kerb", o is null && c.Kerb),
            B("sidewalk", false),
            Math.Max(0.1, N("gutterWidth", 0.5)),
            Math.Max(0, N("gutterDepth", 0.05)),
            Math.Max(0.02, N("kerbWidth", o is null ? c.KerbWidth : 0.15)),
            Math.Max(0, N("kerbHeight", o is null ? c.KerbHeight : 0.12)),
            Math.Max(0, N("kerbDepth", o is null ? wearing : 0.15)),
            Math.Max(0.3, N("sidewalkWidth", 1.5)),
            Math.Max(0.02, N("sidewalkThickness", 0.1)));
    }

    /// The height of the way's top at an offset across it, from the
    /// reference height at the centre line: a crown falls both ways from the
    /// centre, otherwise the surface falls to the left or to the right.
    public static double TopAt(Template t, double z0, double o)
        => t.Fall switch
        {
            "crown" => z0 - t.Crossfall * Math.Abs(o),
            "left" => z0 - t.Crossfall * o,
            _ => z0 + t.Crossfall * o,
        };

    /// The way's cross-section at one station — one polygon per course,
    /// and one per gutter, kerb and footway either side.
    public static List<SectionPart> SectionAt(Template t, double z0)
    {
        double Down(double o) => t.Fall switch
        {
            "crown" => z0 - t.Crossfall * Math.Abs(o),
            "left" => z0 - t.Crossfall * o,
            _ => z0 + t.Crossfall * o,
        };
        // A crown adds the centre offset so the ridge survives. A strip then has 6 points when
        // crowned and 4 otherwise.
        var across = t.Fall == "crown" ? [-t.Half, 0, t.Half] : new[] { -t.Half, t.Half };
        // One polygon per wearing course.
        List<Vec2> Strip(double down, double thick)
        {
            var p = new List<Vec2>();
            p.AddRange(across.Select(o => new Vec2(o, Down(o) - down)));
            // The lower edge runs back in reverse, so the ring goes round without crossing itself.
            p.AddRange(Enumerable.Reverse(across).Select(o => new Vec2(o, Down(o) - down - thick)));
            return p;
        }
        var parts = new List<SectionPart>();
        // A declared stack builds the courses it declares: one polygon and
        // one quantity per layer. A way defined the plain way keeps its two
        // courses, top down.
        var layers = t.Layers;
        if (layers is not null)
        {
            // The depth keeps accumulating even past a zero-thickness layer, and each key stays
            // the layer's own index. For thicknesses 0.04, 0.06 and 0.2, the strips span 0–0.04,
            // 0.04–0.10 and 0.10–0.30 below the top.
            double down = 0;
            for (int i = 0; i < layers.Count; i++)
            {
                double th = Math.Max(0, layers[i].Thickness);
                if (th > 0) parts.Add(new(PathTypes.LayerKey(i), Strip(down, th)));
                down += th;
            }
        }
        else
        {
            if (t.Surface > 0) parts.Add(new("surface", Strip(0, t.Surface)));
            // The base hangs from the bottom of the surface course, not from the top.
            if (t.Base > 0) parts.Add(new("base", Strip(t.Surface, t.Base)));
        }
        // The left side is built at positive offsets (sign 1) and the right at negative ones. Left
        // is handled first, which GroundCutters relies on for its keys.
        foreach (var (s, sign) in new[] { (t.L, 1), (t.R, -1) })
        {
            double o = sign * t.Half;
            // This is the height of the carriageway edge. The gutter rims sit at it, and the
            // kerb's height and depth are measured from it, not from the gutter floor.
            double down = Down(o);
            if (s.Gutter)
            {
                // The gutter dips to its depth at mid-width, on a slab
                // beneath it.
                double outer = o + sign * s.GutterWidth, mid = o + sign * s.GutterWidth / 2;
                // The floor lies a slab's depth below the gutter's low point. With a depth of
                // 0.05, the floor is 0.17 below the edge.
                double floor = down - s.GutterDepth - GutterSlab;
                parts.Add(new("gutter",
                    [new(o, down), new(mid, down - s.GutterDepth), new(outer, down),
                     new(outer, floor), new(o, floor)]));
                // Each part moves the offset outward, so whatever comes next starts at its outer
                // edge.
                o = outer;
            }
            if (s.Kerb || s.Sidewalk)
            {
                // The kerb stands at the carriageway's edge, and the footway
                // that needs one runs on from its top.
                double outer = o + sign * s.KerbWidth;
                parts.Add(new("kerb",
                    [new(o, down + s.KerbHeight), new(outer, down + s.KerbHeight),
                     new(outer, down - s.KerbDepth), new(o, down - s.KerbDepth)]));
                o = outer;
                // The footway starts at the kerb's top, not at the carriageway's level.
                down += s.KerbHeight;
            }
            if (s.Sidewalk)
            {
                // The footway rises gently away from the kerb.
                double outer = o + sign * s.SidewalkWidth;
                // The outer edge sits 0.02 higher per metre of width; a 1.5 m footway ends 0.03
                // above its inner edge.
                double falls = down + SidewalkFall * s.SidewalkWidth;
                parts.Add(new("sidewalk", [new(o, down), new(outer, falls),
                    new(outer, falls - s.SidewalkThickness),
                    new(o, down - s.SidewalkThickness)]));
            }
        }
        return parts;
    }

    /// Each way, swept by its own template — an alley is narrower, and a
    /// road carries two lanes.
    public static Dictionary<string, List<Solid>> Solids(IModelView m, Entity e)
    {
        var path = Corridors.ChainOf(e);
        // A chain without segments yields no bodies.
        if (path.Segments == 0) return new Dictionary<string, List<Solid>>();
        var t = TemplateOf(e, m);
        var red = Corridors.RedLine(m, e, path);
        return Corridors.Sweep(path, Corridors.Runs(path, CorridorSpec.Of(e)),
            (s, _) => SectionAt(t, red(s)), 2);
    }

    /// The bodies the way cuts out of the ground — the `SectionAt` polygons,
    /// kerbs aside, lofted along the centre line segment by segment. A part
    /// whose outline changes its vertex count starts a new loft.
    public static List<Solid> GroundCutters(IModelView m, Entity e)
    {
        var path = Corridors.ChainOf(e);
        var solids = new List<Solid>();
        if (path.Segments == 0) return solids;
        var t = TemplateOf(e, m);
        var red = Corridors.RedLine(m, e, path);
        foreach (var (from, to) in Corridors.Runs(path, CorridorSpec.Of(e)))
            for (int i = 0; i < path.Segments; i++)
            {
                // Clip the run to this segment and skip slivers under 1e-6, so every loft lies
                // within one straight segment and never turns a corner.
                double a = Math.Max(from, path.StationOf(i)), b = Math.Min(to, path.StationOf(i + 1));
                if (b - a < 1e-6) continue;
                var open = new Dictionary<(string, int), List<IReadOnlyList<Vec3>>>();
                void Close((string, int) k)
                {
                    if (!open.Remove(k, out var loft)) return;
                    var body = SiteGeometry.LoftMany(loft, k.Item1);
                    if (body is not null) solids.Add(body);
                }
                foreach (var st in path.StationsBetween(a, b, 2))
                {
                    var o = path.PointAt(st);
                    var across = path.Across(st, i);
                    var made = new Dictionary<string, int>();
                    var here = new HashSet<(string, int)>();
                    // The kerb is the only part a cut leaves out.
                    foreach (var part in SectionAt(t, red(st)).Where(p => p.Key != "kerb"))
                    {
                        // The key pairs a part's name with how many times that name has already
                        // appeared at this station, because the section emits each side's gutter
                        // and footway under one shared name. The left side comes first, so
                        // ("gutter", 0) is the left gutter and ("gutter", 1) the right. This holds
                        // only while SectionAt keeps that order.
                        var k = (part.Key, made[part.Key] = made.GetValueOrDefault(part.Key, -1) + 1);
                        here.Add(k);
                        // Section X is the offset across the way and Y is the height, so each
                        // polygon becomes a 3D ring around the station's point.
                        var ring = part.Polygon.Select(v => (o + across * v.X).At(v.Y)).ToList();
                        // A loft needs the same vertex count in every ring. When a part's outline
                        // changes its count, for example a 6-point crowned strip meeting a 4-point
                        // one, the open loft is closed and a new one starts.
                        if (open.TryGetValue(k, out var so) && so[^1].Count != ring.Count)
                            Close(k);
                        (open.TryGetValue(k, out var loft) ? loft : open[k] = []).Add(ring);
                    }
                    // A part missing at this station ends its loft here, so a gap in the part is
                    // never bridged by the next station that has it.
                    foreach (var k in open.Keys.Where(k => !here.Contains(k)).ToList()) Close(k);
                }
                // Close everything at the segment's end; the next segment starts fresh lofts.
                foreach (var k in open.Keys.ToList()) Close(k);
            }
        return solids;
    }

    /// `Zensaren_Path`: its courses and their edges, each with its own key,
    /// name and fallback colour.
    static readonly (string Key, string Name, string Color)[] PartNames =
    [
        ("surface", "Surface course", "#b8ad9c"),
        ("base", "Base course", "#a39888"),
        ("gutter", "Gutters", "#9a9a9a"),
        ("kerb", "Kerbs", "#8f8f8f"),
        ("sidewalk", "Sidewalks", "#c3bdb2"),
    ];

    /// The way's placed courses — one part per course, each its own body
    /// swept along the centre line — and its plan outline, centre line and
    /// edge lines.
    public static ElementGeometry? Geometry(Entity e, IModelView m)
    {
        var path = Corridors.ChainOf(e);
        if (path.Segments == 0)
            return new ElementGeometry([],
                Diagnostics: ["The path needs two points at least."]);
        var solids = Solids(m, e);
        var parts = new List<GeometryPart>();
        var surface = e.Str("surfaceMaterial");
        var below = e.Str("baseMaterial");
        // Declared layers ship one part each, keyed by their index.
        var layers = PathTypes.LayersOf(m, e);
        // Declared layers come first. Their solids are keyed by index, so the "surface" and "base"
        // entries below find nothing and only the gutters, kerbs and footways get added from that
        // list.
        if (layers is { Count: > 0 })
            for (int i = 0; i < layers.Count; i++)
                if (solids.TryGetValue(PathTypes.LayerKey(i), out var body) && body.Count > 0)
                    parts.Add(new(PathTypes.LayerName(m, layers, i),
                        Materials.ColorOf(m, layers[i].Material),
                        Combine(body, PathTypes.LayerKey(i)), layers[i].Material,
                        PathTypes.LayerKey(i)));
        foreach (var (key, name, fallback) in PartNames)
        {
            if (!solids.TryGetValue(key, out var body) || body.Count == 0) continue;
            string? material = key == "surface" ? surface : key == "base" ? below : null;
            parts.Add(new(name, material is null ? fallback : Materials.ColorOf(m, material),
                Combine(body, key), material, key));
        }
        // In plan: the extent of what the way occupies, outlined heavily the
        // way a wall is; the centre line; and the carriageway's edge on each
        // side that has anything beyond it.
        var way = TemplateOf(e, m);
        var plan = new List<PlanItem>
        {
            new("heavy", true, Corridors.Outline(path, way.Left, -way.Right)),
            new("symbol", false, path.Axis(0.01)),
        };
        // An edge line is drawn only on a side that has something beyond the carriageway.
        if (way.L.Extent > 0) plan.Add(new("symbol", false, OffsetLine(path, way.Half)));
        if (way.R.Extent > 0) plan.Add(new("symbol", false, OffsetLine(path, -way.Half)));
        // A line across the way at each of its joints.
        foreach (var s in Corridors.Joints(path, CorridorSpec.Of(e)))
        {
            var (a, b) = Corridors.LineAcross(path, s, way.Left, -way.Right);
            plan.Add(new("symbol", false, [a, b]));
        }
        return new ElementGeometry(parts, plan,
            Snaps: [path.Path[0], path.Path[^1]],
            Diagnostics: path.Problem is { } p ? [p] : null);
    }

    /// A line at a fixed offset from the centre line.
    static List<Vec2> OffsetLine(Chain c, double offset) => c.Offset(offset, 0.01);

    /// One body from a course's solids: one is returned as it is; more are
    /// joined into one solid under the given tag, their faces renumbered
    /// onto the shared vertex list.
    public static Solid Combine(IReadOnlyList<Solid> solids, string tag)
    {
        // A single solid comes back as it is and keeps its own tag, not the one given.
        if (solids.Count == 1) return solids[0];
        var vertices = new List<Vec3>();
        var faces = new List<Face>();
        foreach (var s in solids)
        {
            // Face indices shift by the vertices already gathered. If the first solid has 8
            // vertices, the second's index 0 becomes 8.
            int at = vertices.Count;
            vertices.AddRange(s.Vertices);
            faces.AddRange(s.Faces.Select(f => f with
            {
                Outer = f.Outer.Select(i => i + at).ToArray(),
                Holes = f.Holes.Select(h => h.Select(i => i + at).ToArray()).ToArray(),
            }));
        }
        return new Solid(vertices.ToArray(), faces.ToArray(), tag);
    }

    /// Pavement quantities — length, area, course volumes, kerbs, gutters
    /// and footways — and, for declared layers, one set per layer.
    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry g, IModelView m)
    {
        if (g is null) yield break;
        // Volumes come from the geometry's parts, so they follow the keys Geometry gave them.
        double Volume(string key) => g.Parts.Where(p => p.Key == key).Sum(p => Measure.Volume(p.Solid));
        var path = Corridors.ChainOf(e);
        var t = TemplateOf(e, m);
        double length = path.Length;
        var sides = new[] { t.L, t.R };
        if (t.Layers is { } ls)
        {
            // The first declared layer is reported as the surface course and all the rest are
            // summed as base. With one layer, the range is empty and the base volume is 0.
            double top = Volume(PathTypes.LayerKey(0));
            double below = Enumerable.Range(1, ls.Count - 1)
                .Sum(i => Volume(PathTypes.LayerKey(i)));
            yield return new("Zensaren_PavementQuantities", [
                new("Length", length, "LENGTH"),
                new("Width", t.Width, "LENGTH"),
                new("GrossArea", length * t.Width, "AREA", "Paved area"),
                new("SurfaceVolume", top, "VOLUME", "Surface course"),
                new("BaseVolume", below, "VOLUME", "Base course"),
                new("KerbLength", sides.Count(s => s.Kerb || s.Sidewalk) * length, "LENGTH", "Kerbs"),
                new("GutterLength", sides.Count(s => s.Gutter) * length, "LENGTH", "Gutters"),
                new("SidewalkArea", sides.Where(s => s.Sidewalk).Sum(s => s.SidewalkWidth) * length, "AREA", "Sidewalks")]);
            for (int i = 0; i < ls.Count; i++)
                yield return new("Zensaren_PavementLayerQuantities", [
                    new("Thickness", ls[i].Thickness, "LENGTH", "Thickness"),
                    new("Area", length * t.Width, "AREA", "Area"),
                    new("Volume", Volume(PathTypes.LayerKey(i)), "VOLUME", "Volume")],
                    PathTypes.LayerKey(i), PathTypes.LayerName(m, ls, i), ls[i].Material);
            yield break;
        }
        yield return new("Zensaren_PavementQuantities", [
            new("Length", length, "LENGTH"),
            new("Width", t.Width, "LENGTH"),
            new("GrossArea", length * t.Width, "AREA", "Paved area"),
            new("SurfaceVolume", Volume("surface"), "VOLUME", "Surface course"),
            new("BaseVolume", Volume("base"), "VOLUME", "Base course"),
            new("KerbLength", sides.Count(s => s.Kerb || s.Sidewalk) * length, "LENGTH", "Kerbs"),
            new("GutterLength", sides.Count(s => s.Gutter) * length, "LENGTH", "Gutters"),
            new("SidewalkArea", sides.Where(s => s.Sidewalk).Sum(s => s.SidewalkWidth) * length, "AREA", "Sidewalks")]);
    }

    /// A new way's attributes from its centre line and courses, with either
    /// material where one is given.
    public static System.Text.Json.Nodes.JsonObject Attrs(
        IReadOnlyList<Vec2> path, Courses c, string? surfaceMaterial, string? baseMaterial)
    {
        // Only the plain courses and kerb are written; crossfall, fall and side sections are left
        // to their defaults.
        var a = new System.Text.Json.Nodes.JsonObject
        {
            ["path"] = Terrains.ContourJson(path),
            ["width"] = c.Width,
            ["surfaceThickness"] = c.Surface,
            ["baseThickness"] = c.Base,
            ["kerb"] = c.Kerb,
            ["kerbHeight"] = c.KerbHeight,
            ["kerbWidth"] = c.KerbWidth,
        };
        if (surfaceMaterial is not null) a["surfaceMaterial"] = surfaceMaterial;
        if (baseMaterial is not null) a["baseMaterial"] = baseMaterial;
        return a;
    }

    /// A way's width, course thicknesses, and its kerb.
    public sealed record Courses(
        double Width,
        double Surface,
        double Base,
        bool Kerb,
        double KerbHeight,
        double KerbWidth);

    /// A way's courses from its attributes, each held to a minimum.
    public static Courses Of(Entity e) => new(
        Math.Max(0.2, e.Num("width", 1.5)),
        Math.Max(0, e.Num("surfaceThickness", 0.06)),
        Math.Max(0, e.Num("baseThickness", 0.2)),
        e.Bool("kerb"),
        Math.Max(SidewalkFall, e.Num("kerbHeight", 0.1)),
        Math.Max(SidewalkFall, e.Num("kerbWidth", 0.1)));

    /// One side's section, the edited fields written over a copy of the old:
    /// the flags only as booleans, the dimensions only as finite numbers, no
    /// less than zero.
    public static JsonObject? MergeSide(JsonNode? had, JsonNode? given)
    {
        // Work on a copy so the old section is left untouched; with no old object, start empty.
        var section = had as JsonObject is { } had_ ? (JsonObject)had_.DeepClone() : new JsonObject();
        if (given is JsonObject g)
            foreach (var (k, v) in g)
            {
                if (k is "gutter" or "kerb" or "sidewalk")
                {
                    // A flag that is not a boolean is ignored and the old value stays.
                    if ((v as JsonValue)?.TryGetValue(out bool b) == true) section[k] = b;
                }
                else if (k is "gutterWidth" or "gutterDepth" or "kerbWidth" or "kerbDepth"
                    or "kerbHeight" or "sidewalkWidth" or "sidewalkThickness"
                    && Json.Number(v) is { } n && double.IsFinite(n))
                    section[k] = Math.Max(0, n);
            }
        return section;
    }
}
