/*
 * Builds the JSON object the app paints for one roof: it copies the roof's attributes, resolves
 * the roof and stops with a `problem` text at the first stage that fails (resolving,
 * `Roof.Problem`, solving). Flat roofs get a plan-area summary and, with layers, a section;
 * pitched roofs are solved into a shape whose non-eave lines, framing members, section, gutters
 * and downpipe outlets are written out. `FlatSection` and `Section` return the same layout: items
 * with a role and a flat x,z point list, a bounding box, span, wall crossings, plate and top
 * heights. Coordinates are rounded to four decimals, and display numbers are formatted in the
 * invariant culture.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Architecture.Roofs;

/// A roof as the app sees it: the outline to sketch, plus — when it builds — the faces as polygons
/// and the derived lines, and the summary the Roofs palette shows. The browser does no geometry; it
/// paints this. `problem` (and only `problem` of the derived fields) is set when the roof does not
/// build, so the palette can say *why* instead of drawing nothing.
public static class RoofPreview
{
    /// <summary>
    /// Rounds each coordinate to four decimal places and writes the point as a two-element [x, y]
    /// array.
    /// </summary>
    private static JsonArray Pt(Vec2 p) => new(Math.Round(p.X, 4), Math.Round(p.Y, 4));
    private static JsonArray Pts(IEnumerable<Vec2> ps) => new(ps.Select(Pt).ToArray());
    /// <summary>
    /// The invariant culture keeps the decimal point a '.', whatever the machine's locale;
    /// N(12.345, "0.0") gives "12.3".
    /// </summary>
    private static string N(double v, string f) => v.ToString(f, System.Globalization.CultureInfo.InvariantCulture);

    public static JsonObject Of(Entity roof, IModelView m)
    {
        // The attributes are deep-cloned because a JsonNode can have only one parent, so adding
        // the entity's own node to this object would throw.
        var result = new JsonObject { ["attrs"] = roof.Attrs.DeepClone() };
        var r = Roof.Resolve(roof, m);
        // When resolving fails, the result holds only the attributes and this message; no outline
        // is drawn.
        if (r is null) { result["problem"] = "A roof needs three corners at least."; return result; }
        var outline = Roof.Contour(roof);
        var kinds = Roof.Rules(roof, outline);
        // The outline, edge kinds and eave outline are written before the problem check, so a roof
        // that does not build can still be sketched.
        result["outline"] = Pts(outline);
        // When edges were mapped, the outline the roof was actually built on.
        if (r.EdgeOf != null) result["builtOutline"] = Pts(r.Outline);
        // There is one entry per rule: `Gable` becomes "gable" and every other kind becomes
        // "eave".
        result["kinds"] = new JsonArray(kinds.Select(x => (JsonNode?)(x.Kind == EdgeKind.Gable ? "gable" : "eave")).ToArray());
        result["eaves"] = Pts(Roof.EaveOutline(r));
        var problem = Roof.Problem(r);
        // A roof that resolves but has a problem returns here, with outlines and no summary.
        if (problem != null) { result["problem"] = problem; return result; }
        if (r.Flat)
        {
            // Nothing to solve: the plan area, plus the layers (with a section) or the deck.
            if (r.HasLayers) result["section"] = FlatSection(r);
            // The absolute value is needed because the sign of the signed area depends on winding;
            // a 10 × 8 outline wound clockwise gives -80 and is shown as "80.0 m²".
            var area = N(Math.Abs(Polygon2.SignedArea(Roof.EaveOutline(r))), "0.0") + " m²";
            result["summary"] = r.HasLayers
                ? new JsonArray(Row("Roof area", area), LayersRow(r))
                : new JsonArray(Row("Covering", area), DeckRow(r));
            return result;
        }
        var (shape, problemUnsolved) = Roof.Solve(r);
        // A null shape is reported with the solver's own text, or with a generic message if it
        // gave none.
        if (shape is null) { result["problem"] = problemUnsolved ?? "The roof does not build."; return result; }
        // Eave lines are left out because the eave outline is already sent as `eaves`; each kind
        // name is lowercased, so `Ridge` becomes "ridge".
        result["lines"] = new JsonArray(shape.Lines.Where(l => l.Kind != LineKind.Eave)
            .Select(l => (JsonNode?)new JsonObject { ["kind"] = l.Kind.ToString().ToLowerInvariant(), ["a"] = Pt(l.A.Xy), ["b"] = Pt(l.B.Xy) }).ToArray());
        var openingsPlaced = RoofOpenings.Place(roof, shape, m, new List<string>());
        var parts = RoofParts.Framing(r, shape, openingsPlaced);
        result["section"] = Section(r, shape, parts);
        var summary = new JsonArray(
            Row(r.HasLayers ? "Roof area" : "Covering",
                r.HasLayers ? N(shape.Planes.Sum(p => VecMath.NewellNormal(p.Points).Length), "0.0") + " m²"
                            : N(shape.Planes.Sum(p => VecMath.NewellNormal(p.Points).Length), "0.0") + " m² · " + r.Covering.Id),
            Row("Height over the plates", N(shape.Height - r.BaseZ, "0.00") + " m"));
        if (r.HasLayers) summary.Add(LayersRow(r));
        else if (!r.Framed) summary.Add(DeckRow(r));
        if (parts.Count > 0)
        {
            // A member whose `Truss` is negative belongs to no truss; the distinct truss indices
            // of the rest give the count.
            var trussCount = parts.Where(x => x.Truss >= 0).Select(x => x.Truss).Distinct().Count();
            if (trussCount > 0) summary.Add(Row("Trusses", $"{trussCount}"));
            // This fixed list sets the row order. Members with other roles count only toward the
            // Timber total.
            foreach (var role in new[] { "rafter", "collar", "purlin", "ridge", "hip", "valley", "trimmer" })
            {
                var g = parts.Where(x => x.Role == role).ToList();
                // The label is pluralised by appending "s". Rafters and collars show count and
                // total length ("12 · 54.0 m"); the other roles show length only.
                if (g is { Count: > 0 }) summary.Add(Row(
                    RoofParts.RoleLabel(role) + "s",
                    role is "rafter" or "collar" ? $"{g.Count} · {N(g.Sum(x => x.Length), "0.0")} m" : N(g.Sum(x => x.Length), "0.0") + " m"));
            }
            // The volume sums over all parts, including roles that get no row of their own.
            summary.Add(Row("Timber",
                N(parts.Sum(x => x.Volume), "0.00") + " m³ · " + r.Grade));
        }
        // Gutters and where the water leaves them; `downpipes` defaults to auto.
        var gutters = RoofParts.Gutters(r, shape);
        // Outlets are computed even when there are no gutters, but the gutter row is added only
        // when gutters exist.
        var outlets = Drainage.Outlets(m, r, gutters);
        if (gutters.Count > 0)
            summary.Add(Row("Gutters", $"{N(gutters.Sum(x => x.Length), "0.0")} m · {outlets.Count} downpipes"));
        result["outlets"] = new JsonArray(outlets.Select(x =>
        {
            var g = gutters[x.Gutter];
            // The outlet is placed by linear interpolation along its gutter: station 2.5 on a 10 m
            // gutter gives the point a quarter of the way from A to B. It is then pushed outward
            // along `Out` by the spec's `R`.
            var p = (g.A + (g.B - g.A) * (x.Station / g.Length)).Xy + g.Out * Drainage.Spec.Of(roof).R;
            return (JsonNode?)Pt(p);
        }).ToArray());
        // The raw `downpipes` attribute is passed through unchanged; it becomes "auto" only when
        // the attribute is absent.
        result["downpipes"] = r.Roof.Str("downpipes") ?? "auto";
        result["summary"] = summary;
        return result;
    }

    /// <summary>
    /// Each summary row is a two-element [label, value] array.
    /// </summary>
    private static JsonArray Row(string label, string value) => new(label, value);

    /// <summary>
    /// A null or empty deck name shows as "—". The depth is shown in centimetres: 0.185 gives "18.5
    /// cm" and 0.2 gives "20 cm".
    /// </summary>
    private static JsonArray DeckRow(Roof.Resolved r) =>
        Row("Deck", (RoofCoverings.DeckNameOf(r.Roof) is { Length: > 0 } dn ? dn : "—") + " · " + N(r.StructureDepth * 100, "0.#") + " cm");

    /// <summary>
    /// The total layer thickness is shown in centimetres; layers of 0.02, 0.16 and 0.012 give "3 ·
    /// 19.2 cm".
    /// </summary>
    private static JsonArray LayersRow(Roof.Resolved r) =>
        Row("Layers", $"{r.Layers.Count} · {N(r.Layers.Sum(l => l.Thickness) * 100, "0.#")} cm");

    /// <summary>
    /// Flat roof in section: cut through the outline's centre, square to its longest edge, with the
    /// layers stacked from the plate and the walls under the outline.
    /// </summary>
    private static JsonObject FlatSection(Roof.Resolved r)
    {
        // The modulo wrap includes the closing edge from the last corner back to the first when
        // looking for the longest edge.
        var axis = Enumerable.Range(0, r.Outline.Count).Select(i => r.Outline[(i + 1) % r.Outline.Count] - r.Outline[i])
            .MaxBy(d => d.Length);
        var axisN = axis.Normalized();
        // `n` is the axis turned a quarter turn counter-clockwise, so the cut runs across the
        // longest edge. `c` is the plain average of the corners, not the area centroid.
        var n = new Vec2(-axisN.Y, axisN.X);
        var c = r.Outline.Aggregate(new Vec2(0, 0), (s, p) => s + p) * (1.0 / r.Outline.Count);
        var items = new JsonArray();
        void Add(string role, IEnumerable<(double, double)> pts, string? name = null, string? material = null, string? layerRole = null)
        {
            // The points are flattened into [x0, z0, x1, z1, …]; name, material and layer role are
            // omitted when null.
            var o = new JsonObject { ["role"] = role, ["pts"] = new JsonArray(pts.SelectMany(p => new JsonNode?[] { Math.Round(p.Item1, 4), Math.Round(p.Item2, 4) }).ToArray()) };
            if (name != null) o["name"] = name;
            if (material != null) o["material"] = material;
            if (layerRole != null) o["layerRole"] = layerRole;
            items.Add(o);
        }
        // `h` tracks the top of the stack so far: it starts at `BaseZ` and grows by each layer's
        // thickness.
        var h = r.BaseZ;
        // Per-layer sections along the short run.
        var baseOutline = Roof.EaveOutline(r);
        for (var i = 0; i < r.Layers.Count; i++)
        {
            var l = r.Layers[i];
            // A layer may have its own eave outline; without one, the roof's eave outline is used.
            var eave = Roof.LayerEaveOutline(r, i) ?? baseOutline;
            // Each (a, b) pair is used as one stretch of the cut inside the outline, measured
            // along `n` from `c`; every stretch gets a rectangle from `h` to `h` plus the layer's
            // thickness.
            foreach (var (a, b) in RoofParts.Crossings(eave, c, n))
                Add($"layer:{i}", [(a, h), (b, h), (b, h + l.Thickness), (a, h + l.Thickness)], l.DisplayName, l.Material, l.Role);
            h += l.Thickness;
        }
        // Wall outlines under the plate.
        foreach (var (a, b) in RoofParts.Crossings(r.Outline, c, n))
            foreach (var s in new[] { a, b }) Add("wall", [
                (s - 0.15, r.PlateZ - 0.8), (s + 0.15, r.PlateZ - 0.8), (s + 0.15, r.PlateZ), (s - 0.15, r.PlateZ)]);
        // Even indices in a point list are x and odd ones are z. `DefaultIfEmpty(0)` keeps Min and
        // Max from throwing when there are no items, which gives a box of [0, 0, 0, 0].
        var xs = items.SelectMany(i => i!["pts"]!.AsArray().Where((_, k) => k % 2 == 0).Select(v => (double)v!)).DefaultIfEmpty(0).ToList();
        var zs = items.SelectMany(i => i!["pts"]!.AsArray().Where((_, k) => k % 2 == 1).Select(v => (double)v!)).DefaultIfEmpty(0).ToList();
        var ends = RoofParts.Crossings(r.Outline, c, n);
        return new JsonObject
        {
            ["items"] = items,
            ["box"] = new JsonArray(xs.Min(), zs.Min(), xs.Max(), zs.Max()),
            ["span"] = ends.Count > 0 ? Math.Round(ends[^1].Item2 - ends[0].Item1, 3) : null,
            ["walls"] = new JsonArray(ends.SelectMany(w => new JsonNode?[] { Math.Round(w.Item1, 4), Math.Round(w.Item2, 4) }).ToArray()),
            ["plate"] = Math.Round(r.BaseZ, 4),
            ["top"] = Math.Round(h, 4)
        };
    }

    /// <summary>
    /// Draws the pitched roof in section across a cut line. It adds layer bands (or covering and
    /// deck bands), walls, and members in profile, as bands or as cross-sections, then returns the
    /// same layout as `FlatSection`, with the shape's height as its top.
    /// </summary>
    private static JsonObject Section(Roof.Resolved r, RoofShape shape, List<RoofParts.Member> members)
    {
        // The cut runs across the longest ridge; without one, across the longest eave, else across
        // the outline's first edge.
        var ridg = shape.Lines.Where(l => l.Kind == LineKind.Ridge && l.Length > 0.1).MaxBy(l => l.Length);
        var eaveAxis = Enumerable.Range(0, r.Outline.Count)
            .Where(i => r.Rules[i].Kind == EdgeKind.Eave)
            .Select(i => r.Outline[(i + 1) % r.Outline.Count] - r.Outline[i])
            .DefaultIfEmpty(r.Outline[1] - r.Outline[0])
            .MaxBy(d => d.Length);
        var axis = ridg != null ? (ridg.B - ridg.A).Xy.Normalized() : eaveAxis.Normalized();
        var n = new Vec2(-axis.Y, axis.X);
        // The cut passes through the ridge's midpoint, or through the corner average when there is
        // no ridge.
        var c = ridg != null ? (ridg.A.Xy + ridg.B.Xy) * 0.5
            : r.Outline.Aggregate(new Vec2(0, 0), (s, p) => s + p) * (1.0 / r.Outline.Count);
        double V(Vec3 p) => Vec2.Dot(p.Xy - c, n);            // along the cut — graphic X
        double W(Vec3 p) => Vec2.Dot(p.Xy - c, axis);         // along the roof — profile depth
        var items = new JsonArray();
        void Add(string role, IEnumerable<(double, double)> pts, string? name = null, string? material = null, string? layerRole = null)
        {
            var o = new JsonObject { ["role"] = role, ["pts"] = new JsonArray(pts.SelectMany(p => new JsonNode?[] { Math.Round(p.Item1, 4), Math.Round(p.Item2, 4) }).ToArray()) };
            if (name != null) o["name"] = name;
            if (material != null) o["material"] = material;
            if (layerRole != null) o["layerRole"] = layerRole;
            items.Add(o);
        }

        if (r.HasLayers)
        {
            // Each layer as a band parallel to its plane, stacked from the base offset up.
            var shifted = r.BaseLayerOffset;
            for (var li = 0; li < r.Layers.Count; li++)
            {
                var l = r.Layers[li];
                var shift = Roof.LayerShape(r, shape, li);
                var next = shifted + l.Thickness;
                foreach (var f in shift!.Planes)
                {
                    // `PlaneZ` gives a height function over plan points; `Z(k)` is the plane's
                    // height at distance k along the cut.
                    var za = RoofSolver.PlaneZ(f.Points);
                    double Z(double k) => za(c + n * k);
                    foreach (var (a, b) in RoofParts.Crossings(f.Points.Select(q => q.Xy).ToList(), c, n))
                    {
                        // The slope factor turns a thickness measured square to the plane into a
                        // vertical offset; with a rise of 1 over a run of 1 it is √2, so a 0.2
                        // layer spans about 0.283 vertically.
                        var slope = Math.Sqrt(1 + Math.Pow((Z(b) - Z(a)) / (b - a), 2));
                        var t0 = shifted * slope;
                        var t1 = next * slope;
                        Add($"layer:{li}", [(a, Z(a) + t0), (b, Z(b) + t0),
                            (b, Z(b) + t1), (a, Z(a) + t1)], l.DisplayName, l.Material, l.Role);
                    }
                }
                shifted = next;
            }
        }
        else
        {
            // Each plane as the covering band above the structure, plus the deck where the roof is
            // not framed.
            foreach (var f in shape.Planes)
            {
                var za = RoofSolver.PlaneZ(f.Points);
                double Z(double k) => za(c + n * k);
                foreach (var (a, b) in RoofParts.Crossings(f.Points.Select(q => q.Xy).ToList(), c, n))
                {
                    var slope = Math.Sqrt(1 + Math.Pow((Z(b) - Z(a)) / (b - a), 2));
                    // The covering spans from `StructureDepth` to `Thickness` above the plane, and
                    // the deck fills from the plane up to `StructureDepth`.
                    Add("covering", [(a, Z(a) + r.StructureDepth * slope), (b, Z(b) + r.StructureDepth * slope),
                        (b, Z(b) + r.Thickness * slope), (a, Z(a) + r.Thickness * slope)]);
                    if (!r.Framed) Add("deck", [(a, Z(a)), (b, Z(b)),
                        (b, Z(b) + r.StructureDepth * slope), (a, Z(a) + r.StructureDepth * slope)]);
                }
            }
        }
        // Wall outlines under the plate.
        foreach (var (a, b) in RoofParts.Crossings(r.Outline, c, n))
            foreach (var s in new[] { a, b }) Add("wall", [
                (s - 0.15, r.PlateZ - 0.8), (s + 0.15, r.PlateZ - 0.8), (s + 0.15, r.PlateZ), (s - 0.15, r.PlateZ)]);
        // Profiled members square to the axis: on each pitch side, those nearest the cut are drawn as
        // their profile; the other members of their trusses, and collars beside them, as bands.
        var padded = members.Where(x => x.Profile != null && Math.Abs(Vec2.Dot(x.Side.Xy.Normalized(), axis)) > 0.99).ToList();
        var nearest = padded.Count == 0 ? 0.0
            : padded.Select(x => W(x.A)).OrderBy(v => Math.Round(Math.Abs(v), 6)).ThenBy(v => v).First();
        var drawn = new List<RoofParts.Member>();
        // The sign of rise times horizontal run along `n` separates the two pitch sides; level
        // members fall into a group of their own.
        foreach (var side in padded.GroupBy(x => Math.Sign((x.B.Z - x.A.Z) * Vec2.Dot((x.B - x.A).Xy, n))))
        {
            var d = side.Min(x => Math.Abs(W(x.A) - nearest));
            // On each side, members whose distance from `nearest` is within 1 cm of that side's
            // minimum are drawn, so a side can choose members at a different depth from `nearest`.
            drawn.AddRange(side.Where(x => Math.Abs(Math.Abs(W(x.A) - nearest) - d) < 0.01));
        }
        var trusses = drawn.Where(x => x.Truss >= 0).Select(x => x.Truss).ToHashSet();
        var near = drawn.Select(x => W(x.A)).ToList();
        foreach (var m in drawn)
            Add(m.Role, m.Profile!.Select(p => (V(p), p.Z)));
        // A collar is banded when its depth is within 1.5 widths plus 1 cm of any drawn member's
        // depth.
        foreach (var m in members.Where(x => x.Profile == null && (x.Truss >= 0 && trusses.Contains(x.Truss) || x.Role == "collar" && near.Any(a => Math.Abs(W(x.A) - a) < x.Width * 1.5 + 0.01))))
        {
            var p0 = (X: V(m.A), Z: m.A.Z);
            var p1 = (X: V(m.B), Z: m.B.Z);
            var len = Math.Sqrt(Math.Pow(p1.X - p0.X, 2) + Math.Pow(p1.Z - p0.Z, 2));
            // A member that projects to a point in the drawing plane, because it runs straight
            // along the axis, is skipped.
            if (len < 1e-6) continue;
            // The offset is the member's in-plane normal scaled to half its `Depth`, which gives a
            // band of full depth centred on the member's line.
            var ox = -(p1.Z - p0.Z) / len * m.Depth / 2;
            var oz = (p1.X - p0.X) / len * m.Depth / 2;
            Add(m.Role, [(p0.X + ox, p0.Z + oz), (p1.X + ox, p1.Z + oz),
                (p1.X - ox, p1.Z - oz), (p0.X - ox, p0.Z - oz)]);
        }
        // Members running along the roof that cross the drawing plane are drawn at their section —
        // width against depth; steep ones are left out.
        foreach (var m in members.Where(x => x.Profile == null && x.Truss < 0 && x.Role != "collar"))
        {
            var k0 = W(m.A); var k1 = W(m.B);
            // A product of k0 and k1 above zero means both ends lie on the same side of the cut.
            // Otherwise t interpolates the crossing point: k0 = -1 and k1 = 3 give t = 0.25.
            if (k0 * k1 > 0 || Math.Abs(k1 - k0) < 1e-9) continue;
            var t = k0 / (k0 - k1);
            var at = m.A + (m.B - m.A) * t;
            // Members whose unit direction has a vertical part above 0.3 (about 17.5°) are
            // skipped.
            if (Math.Abs((m.B - m.A).Normalized().Z) > 0.3) continue;
            var s = V(at);
            var zAt = at.Z;
            Add(m.Role, [(s - m.Width / 2, zAt - m.Depth / 2), (s + m.Width / 2, zAt - m.Depth / 2),
                (s + m.Width / 2, zAt + m.Depth / 2), (s - m.Width / 2, zAt + m.Depth / 2)]);
        }
        var xs = items.SelectMany(i => i!["pts"]!.AsArray().Where((_, k) => k % 2 == 0).Select(v => (double)v!)).DefaultIfEmpty(0).ToList();
        var zs = items.SelectMany(i => i!["pts"]!.AsArray().Where((_, k) => k % 2 == 1).Select(v => (double)v!)).DefaultIfEmpty(0).ToList();
        var ends = RoofParts.Crossings(r.Outline, c, n);
        return new JsonObject
        {
            ["items"] = items,
            ["box"] = new JsonArray(xs.Min(), zs.Min(), xs.Max(), zs.Max()),
            ["span"] = ends.Count > 0 ? Math.Round(ends[^1].Item2 - ends[0].Item1, 3) : null,
            ["walls"] = new JsonArray(ends.SelectMany(w => new JsonNode?[] { Math.Round(w.Item1, 4), Math.Round(w.Item2, 4) }).ToArray()),
            ["plate"] = Math.Round(r.BaseZ, 4),
            ["top"] = Math.Round(shape.Height, 4)
        };
    }
}
