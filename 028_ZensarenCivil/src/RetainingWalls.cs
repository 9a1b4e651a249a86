using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>A retaining wall: a stem along a path with a footing under it. It is either a plain
/// rectangular stem and footing, or the section profile the wall names, swept along the path.</summary>
public static class RetainingWalls
{
    /// <summary>The class tag an element's attributes carry.</summary>
    public const string Class = "ZensarenRetainingWall";

    /// <summary>A wall's colour when it names no material.</summary>
    public const string Color = "#a8a8a8";

    /// <summary>A wall's path, the polyline it is built along.</summary>
    public static IReadOnlyList<Vec2> Path(Entity e) => Terrains.Contour(e, "path");

    /// <summary>Everything about a wall that is not where it is along its path: how thick its stem is, how
    /// high, where its top is where the ground does not say, how deep it is taken into the ground, and the
    /// width and thickness of its footing. <c>HighOnLeft</c> says which side of the path holds the retained
    /// ground, looking the way along it.</summary>
    public static Spec Of(Entity e)
    {
        // The stem is never thinner than 0.1, whatever the attribute says.
        double thickness = Math.Max(0.1, e.Num("thickness", 0.3));
        return new Spec(
            Thickness: thickness,
            Height: Math.Max(0, e.Num("height", 1.0)),
            TopElevation: e.NumOrNull("topElevation"),
            // embed: how far the footing is taken below the lower ground at the wall.
            Embed: Math.Max(0, e.Num("embed", 0.3)),
            FootingWidth: Math.Max(e.Num("thickness", 0.3), e.Num("footingWidth", 0.8)),
            FootingThickness: Math.Max(0, e.Num("footingThickness", 0.3)),
            HighOnLeft: e.Str("side") != "right");
    }

    /// <summary>The wall's levels along it, one per segment: the retained ground beside the stem, the top
    /// (its own elevation, else the retained ground plus the height) and the bottom of its footing, the
    /// lower ground less the embedment and the footing. Under a <em>design</em> corridor a wall with no
    /// set top takes its top from the corridor's red line.</summary>
    public static Built Levels(IModelView m, Entity e, Chain c)
    {
        var s = Of(e);
        var ground = Corridors.GroundOf(m, e, CorridorSpec.Of(e).Ground);
        double fallback = Corridors.Fallback(m, e);
        var levels = new List<Level>();
        for (int i = 0; i < c.Segments; i++)
        {
            (double a, double b) = (c.StationOf(i), c.StationOf(i + 1));
            // Each segment is sampled once, at its middle station, so a segment's ground and
            // bottom levels hold along its whole length.
            double mid = (a + b) / 2;
            var dir = c.DirectionAt(mid);
            var across = dir.Perp;
            double retainedSideSign = s.HighOnLeft ? 1 : -1;
            var onPath = c.PointAt(mid);
            // The ground is read half a metre out from each face of the stem.
            double offset = s.Thickness / 2 + 0.5;
            // The sign sends this reading to the retained side. Where the ground gives no value
            // there, the corridor's fallback level is used.
            double retainedSide = ground(onPath + across * (retainedSideSign * offset)) ?? fallback;
            // This is the mirror of the retained reading. A missing value here also takes the
            // fallback, so flat fallback ground puts both sides at one level.
            double lowSide = ground(onPath - across * (retainedSideSign * offset)) ?? fallback;
            // The footing's underside follows the lower of the two ground readings. For example,
            // retained ground 102, low ground 100, embed 0.3 and footing 0.3 give a bottom of
            // 99.4.
            double bottom = Math.Min(lowSide, retainedSide) - s.Embed - s.FootingThickness;
            levels.Add(new Level(Top: s.TopElevation ?? retainedSide + s.Height, Bottom: bottom, Ground: retainedSide, Length: b - a));
        }
        var spec = CorridorSpec.Of(e);
        // The red line is used only in design mode and only when the wall has no top elevation of
        // its own. Otherwise it stays null, and each segment's own top applies.
        var red = spec.Mode == "design" && s.TopElevation == null ? Corridors.RedLine(m, e, c) : null;
        // The top is never lower than just above the footing.
        return new Built(
            levels,
            (station, seg) => Math.Max(red?.Invoke(station) ?? levels[seg].Top, levels[seg].Bottom + s.FootingThickness + 0.05));
    }

    /// <summary>The section of a plain wall at a station: the stem standing on its footing, or the stem
    /// alone where the footing has no thickness.</summary>
    public static List<SectionPart> SectionAt(Spec s, Built b, double station, int seg)
    {
        double b0 = b.Levels[seg].Bottom, top = b.Top(station, seg);
        var (xf, yf) = (s.FootingWidth / 2, s.FootingThickness);
        double xs = s.Thickness / 2;

        var outline = new List<Vec2>();
        if (yf > 0)
        {
            outline.AddRange(new[]
            {
                new Vec2(-xf, b0), new Vec2(xf, b0),
                new Vec2(xf, b0 + yf), new Vec2(xs, b0 + yf), new Vec2(xs, top),
                new Vec2(-xs, top), new Vec2(-xs, b0 + yf), new Vec2(-xf, b0 + yf),
            });
        }
        else
            outline.AddRange(new[] { new Vec2(-xs, b0), new Vec2(xs, b0), new Vec2(xs, top), new Vec2(-xs, top) });
        return new List<SectionPart> { new("wall", outline) };
    }

    /// <summary>The geometry of a wall: every station's <see cref="SectionAt"/> swept along the path, or
    /// the named profile's section where it names one, with the stem's outline in plan and a line
    /// across it at each joint.</summary>
    public static ElementGeometry Geometry(Entity e, IModelView m)
    {
        var profile = ProfileOf(m, e);
        // A wall that names a usable profile is built from that profile, and the plain-section
        // path below is skipped.
        if (profile != null) return ProfileGeometry(e, m, profile);
        var c = Corridors.ChainOf(e);
        // A chain with no segments means the path has fewer than two points.
        if (c.Segments == 0) return new ElementGeometry(Array.Empty<GeometryPart>(), null, null, new[] { "The retaining wall needs two points at least." });
        var s = Of(e);
        var b = Levels(m, e, c);
        var spec = CorridorSpec.Of(e);
        if (!Corridors.Sweep(c, Corridors.Runs(c, spec), (st, seg) => SectionAt(s, b, st, seg),
            spec.Mode == "design" ? 1 : 1e9).TryGetValue("wall", out var bodies) || bodies.Count == 0)
            return new ElementGeometry(Array.Empty<GeometryPart>(), null, null, new[] { "The retaining wall could not be built." });

        string? material = e.Str("material");
        var parts = new List<GeometryPart>
        {
            new("Retaining wall", material != null ? Materials.ColorOf(m, material) : Color,
                Paths.Combine(bodies, "retaining"), material, Key: "wall"),
        };
        var items = new List<PlanItem>
        {
            new("cut", true, Corridors.Outline(c, s.Thickness / 2, -s.Thickness / 2), 0, 2),
        };
        foreach (double station in Corridors.Joints(c, spec))
        {
            var (p, q) = Corridors.LineAcross(c, station, s.Thickness / 2, -s.Thickness / 2);
            items.Add(new("cut", false, new[] { p, q }, 0, 2));
        }
        return new ElementGeometry(parts, items, new[] { c.Path[0], c.Path[^1] }, c.Problem != null ? new[] { c.Problem } : null);
    }

    /// <summary>The quantities of a wall: a profiled wall's read off its solid, a battered wall's by its
    /// own rules, and a plain wall's from its levels.</summary>
    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry? g, IModelView m)
    {
        if (g == null) yield break;
        // The checks run in order: a profile first, then a battered wall, then a plain wall. Only
        // the first that applies reports.
        if (ProfileOf(m, e) != null) { foreach (var set in Profiled(e, g, m)) yield return set; yield break; }
        if (BatteredWalls.Is(e)) { foreach (var set in BatteredWalls.Quantities(e, g, m)) yield return set; yield break; }
        foreach (var set in Plain(e, g, m)) yield return set;
    }

    /// <summary>The outer ring of the section profile a wall names: the first ring with a positive area
    /// and at least three points, or null where the wall names no profile.</summary>
    public static IReadOnlyList<Vec2>? ProfileOf(IModelView m, Entity e)
    {
        string? id = e.Str("profileId");
        // The id must resolve to an element of the section-profile class; any other element counts
        // as no profile.
        if (string.IsNullOrEmpty(id) || m.Get(id) is not { Class: "ZensarenSectionProfile" } profile) return null;
        // Only a ring with positive signed area is taken, so rings wound the other way are passed
        // over. A ring with fewer than three points yields null.
        return Platform.ProfileLibraries.ProjectProfiles.Read(profile)?.Rings?
            .FirstOrDefault(r => Polygon2.SignedArea(r) > 1e-9) is { Count: >= 3 } ring ? ring : null;
    }

    private static (double level, double footing) profileLevels(Entity e, Built b, Chain c, double station, int seg)
    {
        var run = BatteredWalls.SegmentOf(e, seg);
        double footing = run.FootingLevel ?? b.Levels[seg].Bottom;
        double from = c.StationOf(seg), to = c.StationOf(seg + 1);
        // A segment shorter than 1e-9 gives u = 0 rather than a division by zero. Stations outside
        // the segment clamp to its ends.
        double u = to - from < 1e-9 ? 0 : Math.Clamp((station - from) / (to - from), 0, 1);
        double ts = run.TopStart ?? b.Top(from, seg), te = run.TopEnd ?? b.Top(to, seg);
        // The top runs straight from start to end only where the segment sets a start or an end
        // top. An end left unset takes the built top at that end. With neither set, the built top
        // is read at the station itself.
        return (run.TopStart != null || run.TopEnd != null ? ts + (te - ts) * u : b.Top(station, seg), footing);
    }

    /// <summary>The parts at a station of a profiled wall: the profile's ring scaled between the footing's
    /// top and the wall's top there, centred on the path and turned to the side the wall retains, and
    /// the footing slab under it where it has one.</summary>
    public static List<SectionPart> ProfileSectionAt(IModelView m, Entity e, IReadOnlyList<Vec2> ring, double station, int seg)
    {
        var c = Corridors.ChainOf(e);
        // The segment index is clamped into range, so out-of-range callers get the first or last
        // segment.
        return ProfileSection(e, ring, Of(e), Levels(m, e, c), c, station,
            Math.Clamp(seg, 0, Math.Max(0, c.Segments - 1)));
    }

    private static List<SectionPart> ProfileSection(Entity e, IReadOnlyList<Vec2> ring, Spec s, Built b, Chain c, double station, int seg)
    {
        var (level, footing) = profileLevels(e, b, c, station, seg);
        double zf = footing + s.FootingThickness;
        // This keeps the stem at least 0.05 above the footing's top, the same floor that Levels
        // applies to plain walls.
        level = Math.Max(level, zf + 0.05);
        double xLo = ring.Min(p => p.X), xHi = ring.Max(p => p.X);
        double yLo = ring.Min(p => p.Y), yHi = ring.Max(p => p.Y);
        double xm = (xLo + xHi) / 2, side = s.HighOnLeft ? 1 : -1;
        // The ring keeps its width but is stretched to fill the height between the footing's top
        // and the wall's top. For example, a ring with y from 0 to 2, a footing top of 100 and a
        // top of 103 maps y = 1 to 101.5. The 1e-9 floor stops a flat ring from dividing by zero.
        var outline = ring.Select(p => new Vec2(side * (p.X - xm), zf + (p.Y - yLo) / Math.Max(yHi - yLo, 1e-9) * (level - zf))).ToList();
        // Mirroring x reverses the ring's winding, so reversing the list restores its original
        // orientation.
        if (!s.HighOnLeft) outline.Reverse();
        var sections = new List<SectionPart> { new SectionPart("wall", outline) };
        if (s.FootingThickness > 1e-6)
        {
            // The footing reaches past the stem by its toe on one side and its heel on the other.
            double toe = e.NumOrNull("toe") ?? Math.Max(0.05, (s.FootingWidth - (xHi - xLo)) / 2);
            double heel = e.NumOrNull("heel") ?? toe;
            double left = -(xHi - xLo) / 2 - toe, right = (xHi - xLo) / 2 + heel;
            (double x0, double x1) = s.HighOnLeft ? (left, right) : (-right, -left);
            sections.Add(new SectionPart("wall", new[]
            {
                new Vec2(x0, footing), new Vec2(x1, footing), new Vec2(x1, zf), new Vec2(x0, zf),
            }));
        }
        return sections;
    }

    private static ElementGeometry ProfileGeometry(Entity e, IModelView m, IReadOnlyList<Vec2> ring)
    {
        var c = Corridors.ChainOf(e);
        if (c.Segments == 0) return new ElementGeometry(Array.Empty<GeometryPart>(), null, null, new[] { "The retaining wall needs two points at least." });
        var s = Of(e);
        var b = Levels(m, e, c);
        var cs = CorridorSpec.Of(e);
        if (!Corridors.Sweep(c, Corridors.Runs(c, cs), (st, seg) => ProfileSection(e, ring, s, b, c, st, seg),
            cs.Mode == "design" ? 1 : 1e9).TryGetValue("wall", out var bodies) || bodies.Count == 0)
            return new ElementGeometry(Array.Empty<GeometryPart>(), null, null, new[] { "The retaining wall could not be built." });

        string? material = e.Str("material");
        var parts = new List<GeometryPart>
        {
            new("Retaining wall", material != null ? Materials.ColorOf(m, material) : Color,
                Paths.Combine(bodies, "retaining"), material, Key: "wall"),
        };
        // The plan: the ring's extent across the wall, run along the path.
        double half = (ring.Max(p => p.X) - ring.Min(p => p.X)) / 2;
        var planItems = new List<PlanItem> { new("cut", true, Corridors.Outline(c, half, -half), 0, 2) };
        return new ElementGeometry(parts, planItems, new[] { c.Path[0], c.Path[^1] }, c.Problem != null ? new[] { c.Problem } : null);
    }

    /// <summary>A profiled wall's quantities, read off its solid: its volume, the area of its upright
    /// faces as formwork, and the area of its upward faces as crown.</summary>
    private static IEnumerable<QuantitySet> Profiled(Entity e, ElementGeometry g, IModelView m)
    {
        var body = g.Parts.FirstOrDefault(p => p.Key == "wall")?.Solid;
        if (body == null) yield break;
        double total = Measure.Volume(body), formwork = 0, crown = 0;
        for (int i = 0; i < body.Faces.Length; i++)
        {
            var n = body.Faces[i].Normal;
            // A face whose normal has |Z| under 0.5 counts as formwork. A face with Z over 0.5
            // counts as crown, and the tops of footings are counted there too. Faces pointing
            // downward, and faces at exactly 0.5, are in neither total.
            if (Math.Abs(n.Z) < 0.5) formwork += Measure.FaceArea(body, i);
            else if (n.Z > 0.5) crown += Measure.FaceArea(body, i);
        }
        // A material is reported only when its name resolves to an IfcMaterial element.
        string? material = e.Str("material") is { } name && m.Get(name) is { Class: "IfcMaterial" } ? name : null;
        yield return new QuantitySet("Zensaren_RetainingWallQuantities",
        [
            new("Length", Corridors.ChainOf(e).Length, "LENGTH"),
            new("ConcreteVolume", total, "VOLUME", "Concrete"),
            new("GrossVolume", total, "VOLUME"),
            new("NetVolume", total, "VOLUME"),
            new("FormworkArea", formwork, "AREA", "Formwork"),
            new("CrownArea", crown, "AREA", "Crown, footing's top too"),
        ], null, null, material);
    }

    /// <summary>A plain wall's quantities: per segment the stem's height averaged along it, its length
    /// less its share of the joints, and from those the stem, footing and formwork; the concrete read
    /// off the geometry.</summary>
    private static IEnumerable<QuantitySet> Plain(Entity e, ElementGeometry g, IModelView m)
    {
        var c = Corridors.ChainOf(e);
        if (c.Segments == 0) yield break;
        var s = Of(e);
        var b = Levels(m, e, c);
        var spec = CorridorSpec.Of(e);
        int joints = Corridors.Joints(c, spec).Count;
        double length = c.Length;

        double Stem(int i)
        {
            double from = c.StationOf(i), to = c.StationOf(i + 1);
            // The top is averaged over 11 evenly spaced stations, ends included, so a sloping red
            // line is weighed along the segment.
            double top = Enumerable.Range(0, 11).Average(k => b.Top(from + (to - from) * k / 10, i));
            return Math.Max(0, top - b.Levels[i].Bottom - s.FootingThickness);
        }
        // Joint width is taken out of each segment in proportion to its length. For example, 2
        // joints of 0.02 over a 20 m wall leave 0.998 of every segment. The 1e-9 floor avoids a
        // division by zero on a zero-length chain.
        double Net(int i) => b.Levels[i].Length * (1 - joints * spec.JointWidth / Math.Max(length, 1e-9));

        double stem = Enumerable.Range(0, c.Segments).Sum(i => s.Thickness * Stem(i) * Net(i));
        double slab = Enumerable.Range(0, c.Segments).Sum(i => s.FootingWidth * s.FootingThickness * Net(i));
        // This counts both faces of the stem and both edges of the footing. The ends of the wall
        // are not counted.
        double formwork = Enumerable.Range(0, c.Segments).Sum(i => 2 * Stem(i) * Net(i) + 2 * s.FootingThickness * Net(i));
        // The concrete volume comes from the built solids, so it can differ from the stem volume
        // plus the footing volume computed above.
        double body = g.Parts.Sum(p => Measure.Volume(p.Solid));
        string? material = e.Str("material") is { } name && m.Get(name) is { Class: "IfcMaterial" } ? name : null;
        yield return new QuantitySet("Zensaren_RetainingWallQuantities",
        [
            new("Length", length, "LENGTH"),
            new("MaxHeight", Enumerable.Range(0, c.Segments).Max(i => Stem(i) + s.FootingThickness), "LENGTH", "Height, footing included"),
            new("ConcreteVolume", body, "VOLUME", "Concrete"),
            new("GrossVolume", body, "VOLUME"),
            new("NetVolume", body, "VOLUME"),
            new("StemVolume", stem, "VOLUME", "Stem"),
            new("FootingVolume", slab, "VOLUME", "Footing"),
            new("FormworkArea", formwork, "AREA", "Formwork"),
            new("Joints", joints, "COUNT", "Joints"),
        ], null, null, material);
    }

    /// <summary>
    /// These are the attributes that Of reads back, plus an export class tag.
    /// </summary>
    public static JsonObject Attrs(IReadOnlyList<Vec2> path, Spec s, string? material)
    {
        var a = new JsonObject
        {
            ["path"] = Terrains.ContourJson(path),
            ["thickness"] = s.Thickness,
            ["height"] = s.Height,
            ["embed"] = s.Embed,
            ["footingWidth"] = s.FootingWidth,
            ["footingThickness"] = s.FootingThickness,
            ["side"] = s.HighOnLeft ? "left" : "right",
            ["exportAs"] = "IfcWall",
        };
        // The top elevation is written only when it is set, so reading it back with Of gives null
        // again and the top follows the ground.
        if (s.TopElevation is double top) a["topElevation"] = top;
        if (material != null) a["material"] = material;
        return a;
    }

    public sealed record Spec(double Thickness, double Height, double? TopElevation, double Embed,
        double FootingWidth, double FootingThickness, bool HighOnLeft);

    /// <summary>
    /// Top and Bottom are absolute levels, Ground is the retained ground level, and Length is the
    /// segment's length along the path.
    /// </summary>
    public sealed record Level(double Top, double Bottom, double Ground, double Length);

    /// <summary>
    /// Top takes a station and a segment index and returns the wall's top there. It already applies
    /// the red line and the floor above the footing.
    /// </summary>
    public sealed record Built(IReadOnlyList<Level> Levels, Func<double, int, double> Top);
}
