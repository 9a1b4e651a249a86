using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

/// <summary>A roof: its outline, its eave height above the top of the storey's walls, and a
/// style. The style rules each edge, and the `edges` attribute overrides it per edge. The
/// maths is in `RoofSolver`.</summary>
public static partial class Roof
{
    /// <summary>The battens between the felt and the covering, in metres. Default 4 cm.</summary>
    public const double Battens = 0.04;

    /// <summary>How steep a new roof's planes are, in degrees. Default 30.</summary>
    public const double DefaultPitch = 30;

    /// <summary>The boarded deck's default thickness, in metres.</summary>
    public const double Deck = 0.16;

    /// <summary>A `WxH` cut to metres: centimetres, or millimetres where ` mm` follows.
    /// Anything unreadable falls back to the default.</summary>
    public static (double Width, double Depth) Section(string? text, (double Width, double Depth) fallback)
    {
        // Digits only, so no sign, decimal point or spaces around the x: "12x22" and "45x195 mm"
        // match, "12 x 22", "-8x16" and "12.5x22" fall back.
        var m = Regex.Match(text ?? "", @"^(\d+)x(\d+)( mm)?$");
        if (!m.Success) return fallback;
        // Group 3 is the optional " mm" suffix; without it the figures are centimetres, so "8x16"
        // is 0.08 by 0.16 and "45x95 mm" is 0.045 by 0.095.
        var unit = m.Groups[3].Success ? 0.001 : 0.01;
        // TryParse guards digit runs too long for a long, and the 100,000 cap bounds a cut at 1 km
        // in centimetres or 100 m in millimetres; either failure gives the fallback.
        return long.TryParse(m.Groups[1].Value, out var a)
            && long.TryParse(m.Groups[2].Value, out var b)
            && a <= 100_000 && b <= 100_000
            ? (a * unit, b * unit) : fallback;
    }

    /// <summary>A cut, as the saw makes it, laid where it falls: a flat one turned over.</summary>
    public static (double Width, double Depth) Laid((double Width, double Depth) section, bool flat)
        => flat ? (section.Depth, section.Width) : section;

    /// <summary>All the layers a roof is built of: `material` is the material's name,
    /// `thickness` each one's width, and `role` / `name` what it presents as. Entries without
    /// a usable thickness are skipped.</summary>
    public static IReadOnlyList<RoofLayer> LayersOf(Entity roof)
    {
        // A missing, non-array or empty `layers` attribute gives no layers, which is what makes
        // HasLayers false.
        if (roof.Attrs["layers"] is not JsonArray arr || arr.Count == 0) return [];
        var result = new List<RoofLayer>(arr.Count);
        foreach (var e in arr.OfType<JsonObject>())
        {
            // Zero, negative, non-finite or non-numeric thicknesses are skipped, so every layer
            // kept adds a positive amount to the stacked heights.
            if (Zensaren.Model.Json.Number(e["thickness"]) is not { } t || !double.IsFinite(t) || t <= 1e-6) continue;
            // A layer with no material keeps an empty name, never null; callers test Length > 0 to
            // choose the grey default colour.
            var material = ((string?)e["material"] ?? string.Empty).Trim();
            var role = ((string?)e["role"])?.Trim();
            var name = ((string?)e["name"])?.Trim();
            result.Add(new(material, t,
                string.IsNullOrEmpty(role) ? null : role,
                string.IsNullOrEmpty(name) ? null : name));
        }
        return result;
    }

    /// <summary>The outline: the roof's corners.</summary>
    public static IReadOnlyList<Vec2> Contour(Entity roof) => Slabs.Corners(roof);

    /// <summary>A roof together with where it stands: the eaves are that much above the top of
    /// the storey's walls. Returns `null` when the outline has fewer than three corners.</summary>
    public static Resolved? Resolve(Entity roof, IModelView m)
    {
        var outline = Contour(roof);
        if (outline.Count < 3) return null;
        var storey = Spatial.StoreyOf(m, roof.Id);
        // The wall plate level: storey elevation plus storey height plus the roof's own offset; a
        // roof on no storey starts from 0.
        double plate = (storey?.Num("elevation") ?? 0) + WallTop.StoreyHeight(storey)
            + roof.Num("eaveOffset");
        // Rules are worked out on the logical outline, one per stored corner, before any arcs are
        // expanded.
        var logicalRules = Rules(roof, outline);
        var rises = Slabs.Rises(roof);
        // Without rises the plan outline is the stored outline and EdgeOf stays null, so
        // LogicalEdge maps every edge to itself.
        if (rises is null) return new Resolved(roof, outline, logicalRules, plate);
        var edgeOf = new List<int>();
        // Arc edges become several plan points; edgeOf collects, for each plan edge, the logical
        // edge it came from.
        var planOutline = ArcOutline.Points(outline, rises, edgeOf);
        // Each plan edge inherits its logical edge's rule, so all segments of one arc share kind,
        // pitch and overhang.
        var rules = edgeOf.Select(i => logicalRules[i]).ToList();
        return new Resolved(roof, planOutline, rules, plate, edgeOf);
    }

    /// <summary>Each edge's rule: the style's kind, pitch and overhang, with the `edges`
    /// attribute overriding them per edge.</summary>
    public static List<EdgeRule> Rules(Entity roof, IReadOnlyList<Vec2> outline)
    {
        var n = outline.Count;
        // Any shape other than shed, gable or barrel, including a missing one, gives eaves all
        // round in Kinds.
        var shape = roof.Str("shape") ?? "hip";
        var pitch = roof.NumOrNull("pitch") ?? DefaultPitch;
        var overhang = roof.NumOrNull("overhang") ?? 0.5;
        var rake = roof.NumOrNull("gableOverhang") ?? 0.3;
        // A missing lowEdge becomes -1, which Kinds reads as "choose the low edge itself".
        var kinds = Kinds(shape, outline, roof.Str("ridgeDirection") ?? "auto",
            (int)(roof.NumOrNull("lowEdge") ?? -1), roof.Bool("shedFlip"));
        var overrides = roof.Attrs["edges"] as JsonArray;
        return Enumerable.Range(0, n).Select(i =>
        {
            // The `edges` array may be shorter than the outline, or hold non-objects; those edges
            // keep the style's values.
            var edge = overrides is { } e && i < e.Count ? e[i] as JsonObject : null;
            // Only "gable" and "eave" override; any other or missing kind keeps the style's kind
            // for that edge.
            var kind = (string?)edge?["kind"] switch
            {
                "gable" => EdgeKind.Gable,
                "eave" => EdgeKind.Eave,
                _ => kinds[i],
            };
            var edgePitch = Zensaren.Model.Json.Number(edge?["pitch"]) ?? pitch;
            // With no per-edge overhang, a gable edge takes the rake overhang (0.3 by default) and
            // an eave the eave overhang (0.5).
            var edgeOverhang = Zensaren.Model.Json.Number(edge?["overhang"])
                ?? (kind == EdgeKind.Gable ? rake : overhang);
            return new EdgeRule(kind, edgePitch, edgeOverhang);
        }).ToList();
    }

    /// <summary>The kind of each edge for a roof shape: a shed's one low eave, a gable's or
    /// barrel's gable ends (the short convex ends, or those across the ridge direction on a
    /// four-cornered outline), eaves all round otherwise.</summary>
    public static EdgeKind[] Kinds(string shape, IReadOnlyList<Vec2> outline, string ridgeDirection = "auto",
        int lowEdge = -1, bool flip = false)
    {
        var n = outline.Count;
        double Len(int i) => (outline[(i + 1) % n] - outline[i]).Length;
        var kinds = Enumerable.Repeat(EdgeKind.Eave, n).ToArray();
        switch (shape)
        {
            case "shed":
            {
                // An explicit lowEdge is used only when it indexes a real edge; otherwise the low
                // edge is chosen from the geometry.
                var low = lowEdge >= 0 && lowEdge < n ? lowEdge : ShedLow(outline, ridgeDirection);
                // Flipping moves the low eave to the farthest near-parallel edge across; where
                // none exists Across returns the same edge and nothing changes.
                if (flip) low = Across(outline, low);
                for (var e = 0; e < n; e++)
                    if (e != low) kinds[e] = EdgeKind.Gable;
                break;
            }
            case "gable":
            case "barrel":
            {
                // Convexity is judged against the outline's winding, so the test holds for
                // clockwise and counter-clockwise outlines alike.
                var ccw = Polygon2.SignedArea(outline) > 0;
                bool Convex(int v)
                {
                    var prev = outline[(v + n - 1) % n];
                    var at = outline[v];
                    var next = outline[(v + 1) % n];
                    return Vec2.Cross(at - prev, next - at) > 0 == ccw;
                }
                // With an explicit ridge direction on a four-cornered outline, edges running
                // across the ridge become gables: for "x", the edges whose Y change exceeds their
                // X change.
                if (n == 4 && ridgeDirection is "x" or "y")
                {
                    for (var i = 0; i < n; i++)
                    {
                        var d = outline[(i + 1) % n] - outline[i];
                        if (Math.Abs(d.Y) > Math.Abs(d.X) == (ridgeDirection == "x")) kinds[i] = EdgeKind.Gable;
                    }
                }
                else
                {
                    // Otherwise a gable is an edge between two convex corners and no longer than
                    // either neighbour; the 1e-9 slack keeps equal lengths counting.
                    for (var i = 0; i < n; i++)
                        if (Convex(i) && Convex((i + 1) % n)
                            && Len(i) <= Len((i + n - 1) % n) + 1e-9 && Len(i) <= Len((i + 1) % n) + 1e-9)
                            kinds[i] = EdgeKind.Gable;
                    // On a square every edge qualifies; making every other edge an eave leaves two
                    // facing gables and two eaves.
                    if (kinds.All(k => k == EdgeKind.Gable))
                        for (var i = 1; i < n; i += 2) kinds[i] = EdgeKind.Eave;
                }
                break;
            }
        }
        return kinds;
    }

    /// <summary>A shed roof's low edge: the longest, or with a ridge direction the longest
    /// edge along it, the lowest-lying of equals.</summary>
    private static int ShedLow(IReadOnlyList<Vec2> outline, string ridgeDirection)
    {
        var n = outline.Count;
        Vec2 Dir(int i) => outline[(i + 1) % n] - outline[i];
        var all = Enumerable.Range(0, n).ToList();
        // With no usable ridge direction, the longest edge is the low edge.
        if (ridgeDirection is not ("x" or "y")) return all.MaxBy(i => Dir(i).Length);
        var alongX = ridgeDirection == "x";
        var along = all.Where(i => alongX
            ? Math.Abs(Dir(i).X) > Math.Abs(Dir(i).Y)
            : Math.Abs(Dir(i).Y) > Math.Abs(Dir(i).X)).ToList();
        // When no edge runs mainly along the ridge direction, the longest edge is used.
        if (along.Count == 0) return all.MaxBy(i => Dir(i).Length);
        var longest = along.Max(i => Math.Abs(alongX ? Dir(i).X : Dir(i).Y));
        // Among edges within 1e-6 of the longest run, the one whose midpoint has the smallest
        // cross coordinate is taken: smallest Y for an x ridge.
        return along.Where(i => Math.Abs(alongX ? Dir(i).X : Dir(i).Y) >= longest - 1e-6)
            .MinBy(i => alongX ? outline[i].Y + Dir(i).Y / 2 : outline[i].X + Dir(i).X / 2);
    }

    /// <summary>The edge facing edge `i` across the outline: the farthest one running within
    /// 10° of parallel to it, `i` itself where there is none.</summary>
    private static int Across(IReadOnlyList<Vec2> outline, int i)
    {
        var n = outline.Count;
        var a = outline[i];
        var dir = (outline[(i + 1) % n] - a).Normalized();
        var best = i;
        // Starting above zero means an edge on the same line as `i` never counts as across from
        // it.
        var far = 1e-6;
        for (var j = 0; j < n; j++)
        {
            if (j == i) continue;
            var d = outline[(j + 1) % n] - outline[j];
            // Edges shorter than 1e-9 have no direction and are skipped; the cross product of unit
            // vectors is the sine of the angle between them, so this keeps edges within 10°.
            if (d.Length < 1e-9 || Math.Abs(Vec2.Cross(dir, d.Normalized())) > Math.Sin(10 * Math.PI / 180)) continue;
            // The distance from edge `i`'s line to the other edge's midpoint.
            var distance = Math.Abs(Vec2.Cross(dir, outline[j] + d * 0.5 - a));
            if (distance > far)
            {
                far = distance;
                best = j;
            }
        }
        return best;
    }

    /// <summary>A member's section in millimetres, `WxH mm`.</summary>
    public static string TimberSection(RoofParts.Member m)
        => $"{Math.Round(m.Width * 1000)}x{Math.Round(m.Depth * 1000)} mm";

    /// <summary>Why the roof cannot be solved, or `null`.</summary>
    public static string? Problem(Resolved r) => r.Flat ? null
        : r.Barrel ? RoofSolver.BarrelProblem(r.Outline, r.Rules, r.Rise)
        : RoofSolver.Problem(r.Outline, r.Rules);

    /// <summary>The solved shape, or `null` with the reason; `null` without one for a flat
    /// roof, which has nothing to solve.</summary>
    public static (RoofShape? Shape, string? Problem) Solve(Resolved r)
    {
        // A flat roof is built as prisms and has no shape to solve.
        if (r.Flat) return (null, null);
        // The solver reports an unsolvable outline or rule set by throwing ArgumentException; its
        // message becomes the problem text.
        try { return (RoofCurves.WithoutCreases(r, SolveShapeOnly(r.Outline, r.Rules, r.BaseZ, r.Barrel, r.Rise, r.Mansard)), null); }
        catch (ArgumentException x) { return (null, x.Message); }
    }

    /// <summary>
    /// Builds the shape with the solver's eave at z = 0 and lifts every plane, gable, line and the
    /// arc centre by baseZ.
    /// </summary>
    private static RoofShape SolveShapeOnly(IReadOnlyList<Vec2> outline, IReadOnlyList<EdgeRule> rules,
        double baseZ, bool barrel, double? rise, Mansard? mansard)
    {
        // The solver works with z = 0 at the eave; everything is lifted to baseZ.
        var shape = barrel ? RoofSolver.SolveBarrel(outline, rules, rise)
            : RoofSolver.Solve(outline, rules, mansard);
        List<RoofPlane> planes = [.. shape.Planes.Select(p => p with
            {
                Points = p.Points.Select(p => p with { Z = p.Z + baseZ }).ToArray()
            })];
        List<(int, Vec3[])> gables = [.. shape.Gables.Select(x => (x.Item1,
            x.Item2.Select(p => p with { Z = p.Z + baseZ }).ToArray()))];
        List<RoofLine> lines = [.. shape.Lines.Select(l => l with
        {
            A = l.A with { Z = l.A.Z + baseZ },
            B = l.B with { Z = l.B.Z + baseZ }
        })];
        return shape with
        {
            Planes = planes,
            Gables = gables,
            Lines = lines,
            Arc = shape.Arc is { } a ? a with { Zc = a.Zc + baseZ } : null,
        };
    }

    /// <summary>Each plan-outline edge's offset for layer `layerIndex`, from the roof's layer
    /// extents, in the solver's winding; `null` where the roof has none.</summary>
    public static double[] LayerOffsets(Resolved r, int layerIndex)
    {
        // No layer extents means no offsets; callers test for null.
        var extents = LayerExtents.Of(r.Roof); if (extents.Count == 0) return null!;
        // Layer extents are stored per logical edge, so an arc-expanded roof counts the stored
        // corners rather than the plan points.
        var edgeCount = r.EdgeOf is null ? r.Outline.Count : Contour(r.Roof).Count;
        var logical = LayerExtents.SlabDistances(extents, layerIndex, edgeCount, x => x.Offset);
        if (logical is null) return null!;
        // Each plan edge takes its logical edge's offset; an edge beyond the extents gets 0.
        var raw = Enumerable.Range(0, r.Outline.Count)
            .Select(k => { var i = r.LogicalEdge(k); return i >= 0 && i < logical.Length ? logical[i] : 0; })
            .ToArray();
        // Winding guard.
        var loop = r.Outline.ToList();
        // A closing point repeating the first would throw off the count and the index mapping.
        if (loop.Count > 1 && (loop[0] - loop[^1]).Length < 1e-9) loop.RemoveAt(loop.Count - 1);
        var n = loop.Count;
        // The solver orients outlines counter-clockwise; on a clockwise loop the offsets are
        // reversed so each one stays with its edge. With n = 4, j = 0 takes raw[2], j = 1 raw[1],
        // j = 2 raw[0] and j = 3 raw[3].
        if (n >= 3 && Polygon2.SignedArea(loop) < 0)
            raw = Enumerable.Range(0, n).Select(j => raw[(2 * n - 2 - j) % n]).ToArray();
        return raw;
    }

    /// <summary>Layer `layerIndex`'s eave contour: the roof's outline pushed out by each edge's
    /// overhang plus the layer's offset. `null` where that gives no proper, simple outline.</summary>
    public static Vec2[] LayerEaveOutline(Resolved r, int layerIndex)
    {
        // Orient puts outline and rules into the solver's winding, the same order LayerOffsets
        // returns.
        var (outline, rules) = RoofSolver.Orient(r.Outline, r.Rules);
        var offsets = LayerOffsets(r, layerIndex);
        var d = offsets is null ? rules.Select(x => x.Overhang).ToArray()
            : Enumerable.Range(0, outline.Count).Select(i => rules[i].Overhang + offsets[i]).ToArray();
        var eave = RoofSolver.OffsetEdges(outline, d);
        // A self-intersecting or inverted eave contour gives null; callers then use the roof's own
        // footprint.
        return Polygon2.SignedArea(eave) > 1e-6 && LayerExtents.Simple(eave) ? eave : null!;
    }

    /// <summary>The shape a layer is built to: the same roof with each edge's overhang extended
    /// by the layer's offset, solved afresh; where the layer stops short of an edge, its planes
    /// are clipped back there. Falls back to `baseShape`, saying so in `diags`, where the
    /// extended roof cannot be built.</summary>
    public static RoofShape LayerShape(Resolved r, RoofShape baseShape, int layerIndex,
        List<string>? diags = null)
    {
        var offsets = LayerOffsets(r, layerIndex);
        if (offsets is null) return baseShape;
        var n = baseShape.Outline.Count;
        var rules = baseShape.Rules;
        // A combined overhang below zero is solved as zero; the planes are clipped back to the
        // true line afterwards.
        var extended = Enumerable.Range(0, n).Select(i => rules[i] with
        {
            Overhang = Math.Max(0, rules[i].Overhang + offsets[i])
        }).ToList();
        RoofShape? built = null;
        // The problem check runs first so the common failures are reported without relying on the
        // thrown exception.
        var problem = r.Barrel ? RoofSolver.BarrelProblem(baseShape.Outline, extended, r.Rise)
            : RoofSolver.Problem(baseShape.Outline, extended);
        if (problem is null)
        {
            try { built = SolveShapeOnly(baseShape.Outline, extended, r.BaseZ, r.Barrel, r.Rise, r.Mansard); }
            catch (ArgumentException) { built = null; }
        }
        if (built is null)
        {
            diags?.Add($"Layer {layerIndex + 1}: its edge extensions could not be built; using the roof's outline.");
            return baseShape;
        }

        var planes = built.Planes.ToList();
        for (var i = 0; i < n; i++)
        {
            var netOh = rules[i].Overhang + offsets[i];
            // Clipping is needed only where the layer ends inside the wall line.
            if (netOh >= -1e-9) continue;
            // The layer stops short of this edge: clip back every plane at a gable, the
            // edge's own plane at an eave.
            var a = built.Outline[i]; var b = built.Outline[(i + 1) % n];
            var edge = (b - a).Normalized();
            var nIn = edge.Perp;                                   // inward (Orient is CCW)
            for (var k = 0; k < planes.Count; k++)
            {
                // At an eave only the edge's own plane reaches the line, but at a gable every
                // plane meeting the gable end must be cut back.
                if (rules[i].Kind == EdgeKind.Eave && planes[k].Edge != i) continue;
                // The kept side lies at least |netOh| inward of the edge: a point is kept where
                // its inward distance plus netOh is positive.
                var pts = RoofSolver.ClipHalf(planes[k].Points,
                    q => Vec2.Dot(q.Xy - a, nIn) + netOh);
                planes[k] = planes[k] with { Points = pts };
            }
        }
        return built with { Planes = planes };
    }

    /// <summary>A barrel roof's span: the distance between its two eaves. `null` where the
    /// outline does not make a barrel.</summary>
    public static double? BarrelSpan(IReadOnlyList<Vec2> outline)
    {
        // Builds throwaway rules from the barrel kinds only so BarrelProblem can test whether the
        // outline is barrel-shaped.
        var (o, rs) = RoofSolver.Orient(outline, Kinds("barrel", outline)
            .Select(k => new EdgeRule(k, DefaultPitch, 0)).ToList());
        if (RoofSolver.BarrelProblem(o, rs, null) is not null) return null;
        // A valid barrel has four edges, so First always finds an eave among edges 0 to 3.
        var first = Enumerable.Range(0, 4).First(k => rs[k].Kind == EdgeKind.Eave);
        // o[first + 2] is the far corner; its distance along the eave's inward normal is the span.
        // The index stays in range only because first is at most 1 for a valid barrel.
        var d = o[first + 2] - o[first]; var n = (o[first + 1] - o[first]).Normalized().Perp;
        return Vec2.Dot(d, n);
    }

    /// <summary>The eave line: the roof's outline pushed out by each edge's overhang.</summary>
    public static Vec2[] EaveOutline(Resolved r)
    {
        var (outline, rules) = RoofSolver.Orient(r.Outline, r.Rules);
        return RoofSolver.OffsetEdges(outline, rules.Select(x => x.Overhang).ToArray());
    }

    /// <summary>The colour of the gutters and downpipes: the roof's own, else the gutter
    /// material's.</summary>
    private static string MetalColor(Entity roof)
    {
        var c = roof.Str("gutterColor");
        // An explicit gutter colour wins; otherwise the colour follows the gutter material, with a
        // grey for an unknown one.
        return string.IsNullOrEmpty(c)
            ? roof.Str("gutterMaterial") switch { "copper" => "#b87333", "zinc_titanium" => "#8c9399", "painted" => "#3c4247", _ => "#a9b0b6" }
            : c;
    }
}
