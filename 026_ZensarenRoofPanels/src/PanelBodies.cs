using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Architecture.Roofs;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.RoofPanels;

/// <summary>
/// Replaces each roof's single covering slab with the sheeting as it will be laid.
///
/// Only <c>covering</c> or the outermost <c>layer:n</c> is replaced — a panel stands on the
/// insulation, it does not replace it — and the geometry is handed down unchanged whenever the
/// roof is flat, a barrel vault, cannot be resolved, or has no panel layout.
/// </summary>
public sealed class PanelBodies : IGeometryFilter
{
    /// <summary>
    /// Colour of a panel that is cut from another panel's offcut.
    /// </summary>
    public const string Reused = "#a15c29";

    public ElementGeometry? Apply(Entity entity, ElementGeometry geometry, IModelView model, IServices services)
    {
        // Roofs with no panel choice are returned untouched (null means no change).
        if (entity.Class != "IfcRoof" || RoofPanels.ChoiceOf(entity) is null)
            return null;

        // When geometry options are present with CutOpenings off, this flag makes every panel a
        // prism body with no sheet mesh. When no options are registered it stays false and panels
        // get meshes.
        var cut = services.Get<GeometryOptions>() is { CutOpenings: false };

        // Flat and barrel roofs, and roofs that cannot be resolved, keep their geometry.
        if (Roof.Resolve(entity, model) is not { Flat: false, Barrel: false } resolved)
            return null;

        var layout = RoofPanels.Of(entity, model);
        if (layout is null)
            return null;

        // A compound roof says so: its manner of construction is its matching layer, not its
        // overall thickness. A single-construction pitched roof is the covering slab as ever.
        double below;
        double thickness;
        string key;
        if (!resolved.HasLayers)
        {
            below = resolved.StructureDepth;
            thickness = resolved.Covering.Thickness;
            key = "covering";
        }
        else
        {
            // The last layer is the outermost one. Its key index matches its list position, and
            // everything beneath it is the total minus its own thickness.
            var topmost = resolved.Layers[resolved.Layers.Count - 1];
            key = "layer:" + (resolved.Layers.Count - 1);
            below = resolved.Thickness - topmost.Thickness;
            thickness = topmost.Thickness;
        }
        var covering = geometry.Parts.FirstOrDefault(p => p.Key == key);
        if (covering is null)
            return null;

        // The covering is dropped here and replaced by panels. Skipped planes get their slab back
        // below.
        var parts = geometry.Parts.Where(p => p != covering).ToList();
        var plan = (geometry.Plan ?? Array.Empty<PlanItem>()).ToList();
        // If the chosen colour code is not in the profile, or no colour is chosen, the covering's
        // own colour is kept. The material falls back in the same way.
        var colour = layout.Profile.Colors.FirstOrDefault(c => c.Code == layout.Color)?.Rgb ?? covering.Color;
        var material = Materials.Find(model, RoofPanels.MaterialName(layout.Profile, layout.Color))?.Id
            ?? covering.Material;

        // Thickness is floored at 0.002 so a zero or missing layer thickness still yields a solid
        // panel.
        foreach (var part in Parts(layout, below, Math.Max(0.002, thickness), colour, material, cut))
            parts.Add(part);

        // What the lay-out kept free belongs to the roof still: its slab was dropped whole at
        // first, so put the slab back over each skipped plane.
        foreach (var f in layout.Skipped)
            if (SkippedCovering(f, below, Math.Max(0.002, thickness), covering) is { } part)
                parts.Add(part);

        // Each panel's outline drawn in the overhead plan.
        foreach (var p in layout.Result.Panels)
            plan.Add(new PlanItem(
                "overhead",
                true,
                [.. p.Net.Select(v => p.Face.Xyz(v, 0).Xy)],
                2,
                2));

        return geometry with { Parts = parts, Plan = plan, Instance = null };
    }

    /// The covering slab restored over one roof plane the lay-out skipped, with the plane's
    /// openings cut out where the extrusion allows it.
    private static GeometryPart? SkippedCovering(RoofFace f, double below, double thickness, GeometryPart covering)
    {
        // Planes with fewer than three points or negligible area get no slab.
        if (f.Poly.Count < 3 || Clip.Area(f.Poly) < 1e-8)
            return null;
        // Rising by thickness / cos(pitch) vertically gives the layer its true thickness
        // perpendicular to the plane. At 30°, 0.02 becomes about 0.0231. The clamp avoids dividing
        // by zero on a vertical face.
        var cosH = Math.Max(1e-6, f.N.Z);
        var ext = f.Poly.Select(v => f.Xyz(v, below)).ToList();
        var holes = f.Holes.Where(h => h.Ring.Count >= 3)
            .Select<FaceHole, IReadOnlyList<Vec3>>(h => [.. h.Ring.Select(v => f.Xyz(v, below))]).ToList();
        // If extruding with the openings fails, the plane is restored without them rather than not
        // at all.
        var solid = Prism.Extrude(ext, holes.Count > 0 ? holes : null,
                       new Vec3(0, 0, thickness / cosH), "covering")
                    ?? Prism.Extrude(ext, null, new Vec3(0, 0, thickness / cosH), "covering");
        return solid is null ? null : new GeometryPart(covering.Name + " · " + f.Id,
            covering.Color, solid, covering.Material, "covering:" + f.Id);
    }

    /// <summary>
    /// One part per laid panel: its sheet mesh (<see cref="Sheet"/>) with a prism body behind it,
    /// or the prism alone when <paramref name="ifc"/> is set. Each part carries the panel's
    /// properties, measures and quantities and is grouped by its roof plane.
    /// </summary>
    public static IEnumerable<GeometryPart> Parts(RoofPanels.Layout l, double below,
        double thickness, string colour, string material, bool ifc = false)
    {
        var planes = new Dictionary<string, PartGroup>();
        // Each plane's group is built once and cached by face id, so its panel count and covered
        // area are only summed the first time a panel of that plane asks.
        PartGroup Plane(RoofFace face)
        {
            if (planes.TryGetValue(face.Id, out var g))
                return g;
            // Panels are matched to the plane by reference, and only panels that would produce a
            // part are counted.
            var laid = l.Result.Panels
                .Where(x => ReferenceEquals(x.Face, face) && x.Net.Count >= 3 && Clip.Area(x.Net) >= 1e-8)
                .ToList();
            return planes[face.Id] = new PartGroup(face.Id, face.Id, l.Roof.Name, "Roof plane",
                "Zensaren_RoofPlane",
                [
                    ("RoofPlane", face.Id),
                    ("Profile", l.Profile.Name),
                ],
                [
                    new("Pitch", face.PitchDegrees, "ANGLE"),
                    new("Area", Clip.Area(face.Poly), "AREA"),
                    new("CoveredArea", laid.Sum(x => Clip.Area(x.Net)), "AREA"),
                    new("Panels", laid.Count, "COUNT"),
                ]);
        }

        var reuse = l.Result.Reuse;
        // Maps a source panel's id to the sorted, comma-joined ids of every panel cut from its
        // offcut. The ordinal sort keeps the property text the same from run to run.
        var offcutTo = reuse.GroupBy(kv => kv.Value.Item1).ToDictionary(g => g.Key,
            g => string.Join(", ", g.Select(kv => kv.Key).Order(StringComparer.Ordinal)));
        // The highest column per plane is needed to count run order backwards when the profile is
        // OnOrder.
        var columns = l.Result.Panels.GroupBy(p => p.Face.Id).ToDictionary(g => g.Key, g => g.Max(p => p.Col));

        foreach (var p in l.Result.Panels)
        {
            var cutFrom = reuse.TryGetValue(p.Id, out var from) ? from.Item1 : null;
            // With OnOrder set, the run order counts from the last column back. If a plane's
            // highest column is 4, column 4 gets order 1 and column 1 gets order 4. The order
            // feeds the sheet's lift, so this reverses which panel lies on top at a side lap.
            var order = l.Profile.OnOrder ? columns[p.Face.Id] - p.Col + 1 : p.Col;
            var sheet = ifc ? default : Sheet(p, l.Profile, below, order);
            // A panel whose mesh comes out empty is left out entirely, not given a bare prism.
            if (!ifc && sheet.Item2.Length == 0)
                continue;
            var face = p.Face;
            var cos = Math.Max(1e-6, face.N.Z);
            var net = p.Net.Select(v => face.Xyz(v, below)).ToList();
            if (net.Count < 3 || Clip.Area(p.Net) < 1e-8)
                continue;                                         // too fine to be its own thing
            var paint = cutFrom is not null ? Reused
                : (p.Col + p.Row) % 2 == 1 ? HexColor.Mix(colour, 0.08) : colour;
            var properties = new List<(string, string)>(3)
            {
                ("Code", p.Id),
                ("Profile", l.Profile.Name),
                ("RoofPlane", face.Id),
            };
            if (l.Color is { } color)
                properties.Add(("Colour", color));
            if (cutFrom is not null)
                properties.Add(("CutFrom", cutFrom));
            if (offcutTo.TryGetValue(p.Id, out var to))
                properties.Add(("OffcutTo", to));
            var measures = new List<PartMeasure>(8)
            {
                new("Length", p.Length / 1000d, "LENGTH"),
                new("GrossWidth", l.Profile.Gross, "LENGTH"),
                new("UsefulWidth", l.Profile.Width, "LENGTH"),
                new("SlopeLap", l.Profile.Lap, "LENGTH"),
                new("CoveredArea", Clip.Area(p.Net), "AREA"),
                new("Pitch", face.PitchDegrees, "ANGLE"),
                new("Column", p.Col, "COUNT"),
                new("Row", p.Row, "COUNT"),
            };
            if (cutFrom is not null)
                measures.Add(new("Shift", from.Item2 / 1000d, "LENGTH"));
            var qto = new QuantitySet("Qto_CoveringBaseQuantities", [
                new("Width", thickness, "LENGTH", "Thickness"),
                new("GrossArea", Clip.Area(p.Poly), "AREA", "The sheet as laid"),
                new("NetArea", Clip.Area(p.Net), "AREA", "What it covers"),
            ]);
            var label = $"Panel {p.Id} · {p.Length} mm";
            var key = "panel:" + p.Id;

            var part = ifc
                ? new GeometryPart(label, paint, Body(), material, key)
                : new GeometryPart(label, paint, sheet, () => Body(), material, key);
            yield return part with
            {
                PropertySet = "Zensaren_RoofPanel",
                Properties = properties,
                Measures = measures,
                Quantities = [qto],
                Group = Plane(face),
            };
            continue;

            // If the clipped outline cannot be extruded, the uncut sheet outline is tried before
            // giving up, so the body can be null.
            Solid? Body() => Prism.Extrude(net, null, new Vec3(0, 0, thickness / cos), "panel")
                ?? Prism.Extrude(p.Poly.Select(v => face.Xyz(v, below)).ToList(), null,
                    new Vec3(0, 0, thickness / cos), "panel");
        }
    }

    /// <summary>
    /// The panel as a profiled surface mesh clipped to its outline: vertex positions (x, y, z
    /// per vertex, the top face followed by the face just beneath it) and triangle indices,
    /// with side walls along the outline. <paramref name="order"/> is the panel's place in its
    /// run and lifts it over the panels it laps. Empty arrays when nothing is left of the panel.
    /// </summary>
    public static (double[], int[]) Sheet(PanelLayout.Panel p, PanelProfile profile, double below, int order)
    {
        var cell = p.Poly;
        if (cell.Count < 3 || Clip.Area(cell) < 1e-8)
            return ([], []);

        // Across the slope the sheet spans its gross width, up the slope its effective length.
        double x = p.X, y = p.Y;
        var span = profile.Gross;
        double y1 = y + profile.EffectiveLength(p.Length);
        // For example, row 2 with order 3 gives 0.002 + 0.00085 × 5 = 0.00625. Every later panel
        // therefore sits a little above the ones it laps, and overlapping sheets never share a
        // plane.
        var height0 = 0.002 + 0.00085 * (p.Row + order);          // raised by row and run order so panels lap
        var wave = profile.WaveHeight / 1000d;
        List<double> xs, ys;
        Func<double, double, double> height;

        if (profile.Staggered || profile.Waves <= 0)
        {
            // Staggered or wave-less profiles use a hand-tuned cross-section across the sheet.
            double[] us = [0, .01, .017, .024, .032, .127, .130, .139,
                           .142, .262, .265, .274, .277, .493, .500, .508, .515, .523, .542];
            double[] hk = [0, 0, .024, .025, .002, 0, .003, .003, 0, 0,
                           .003, .003, 0, 0, .025, .025, .02, 0, 0];
            // Scale the cross-section to the gross width and to the profile's wave height.
            var ku = span / us[^1];
            var kh = wave / .025;
            us = us.Select(a => a * ku).ToArray();
            hk = hk.Select(h => h * kh).ToArray();
            xs = us.Select(u => x + u).ToList();
            ys = [y, y1];
            height = (u, _) => height0 + Interp(u - x, us, hk);
        }
        else
        {
            // Other profiles repeat a smooth wave across the slope and drop a little at each
            // step down the slope.
            var pitch = profile.Width / profile.Waves;                 // one wave
            double[] fr = [0, .15, .35, .50, .65, .85, 1];
            double[] wh = [1, .85, .25, 0, .25, .85, 1];
            var xsl = new SortedSet<double> { p.X, p.X + span };
            for (int j = -1; j <= profile.Waves + 1; j++)
                foreach (var t in fr)
                {
                    // The break points use the same phase as the height function (the +.15 there
                    // cancels the −.15 here). Each profile knot therefore lands exactly on a grid
                    // line. Running j from −1 to Waves + 1 covers the gross width, which can reach
                    // past Waves × pitch.
                    var u = p.X + ((j + t - .15) * pitch);
                    if (u > p.X + 1e-9 && u < p.X + span - 1e-9)
                        xsl.Add(u);
                }
            xs = xsl.ToList();

            var step = profile.Pitch;                              // down the slope
            const double ShadowDrop = 0.018;                // a little fall at the panel
            var ysl = new SortedSet<double> { p.Y, y1 };
            for (int i = 0; i <= Math.Ceiling((y1 - p.Y) / step); i++)
            {
                foreach (var dy in new[] { 0.0, ShadowDrop })
                {
                    var v = p.Y + (i * step) + dy;
                    if (v > p.Y + 1e-9 && v < y1 - 1e-9)
                        ysl.Add(v);
                }
            }
            ys = ysl.ToList();
            height = (u, v) =>
            {
                // The modulo of a negative value stays negative. It is shifted back into [0, 1) so
                // Interp sees a valid phase.
                var t = ((u - p.X) / pitch + .15) % 1;
                if (t < 0)
                    t++;
                // Adding step before the second modulo keeps w in [0, step) even for points just
                // below p.Y.
                var w = ((v - p.Y) % step + step) % step;
                return height0 + wave * Interp(t, fr, wh)
                               + .02 * Interp(w, [0, ShadowDrop, step], [0, .96, 0]);
            };
        }

        var x0 = Clip.MinX(cell); var x1 = Clip.MaxX(cell);
        var yy0 = Clip.MinY(cell); var y2 = Clip.MaxY(cell);
        var coords = new List<(double, double, double)>();
        var index = new Dictionary<(long, long), int>();
        int Vertex(Vec2 q)
        {
            // Positions are keyed at 1e-8 resolution, so neighbouring strips reuse one vertex for
            // a shared corner. The outline-edge test further down depends on this: edges that are
            // not merged would all look like outline and get walls.
            var k = ((long)Math.Round(q.X * 1e8), (long)Math.Round(q.Y * 1e8));
            if (index.TryGetValue(k, out var i)) return i;
            coords.Add((q.X, q.Y, height(q.X, q.Y)));
            return index[k] = coords.Count - 1;
        }

        var tris = new List<(int, int, int)>();
        for (int i = 0; i + 1 < xs.Count; i++)
            if (xs[i] < x1 && xs[i + 1] > x0)
                for (int j = 0; j + 1 < ys.Count; j++)
                    if (ys[j] < y2 && ys[j + 1] > yy0)
                    {
                        var sq = Clip.Strip(cell, xs[i], xs[i + 1], ys[j], ys[j + 1]);
                        if (sq.Count >= 3 && Clip.Area(sq) >= 1e-10)
                            foreach (var (a, b, c) in Triangles(sq))
                            {
                                var ia = Vertex(a); var ib = Vertex(b); var ic = Vertex(c);
                                // After merging, a sliver triangle can collapse onto two indices.
                                // It is dropped so no zero-area faces or self-edges reach the edge
                                // count.
                                if (ia != ib && ib != ic && ia != ic)
                                    tris.Add((ia, ib, ic));
                            }
                    }
        if (tris.Count == 0)
            return ([], []);

        // An edge that only one triangle uses in its direction is on the outline: it gets a
        // side wall joining the top face to the face beneath it.
        var edges = new Dictionary<(int, int), int>();
        foreach (var (a, b, c) in tris)
        {
            var e = new[] { (a, b), (b, c), (c, a) };
            for (int k = 0; k < 3; k++) edges[e[k]] = edges.GetValueOrDefault(e[k]) + 1;
        }

        var n = coords.Count;
        var dx = new List<int>(tris.Count * 6 + 64);
        foreach (var (a, b, c) in tris) dx.AddRange([a, b, c]);
        // The lower copy's indices are offset by n and wound the other way, so its normals point
        // away from the top face.
        foreach (var (a, b, c) in tris) dx.AddRange([c + n, b + n, a + n]);     // the reverse face
        // An inner edge is used once in each direction by its two triangles, so the counts cancel.
        // Only edges used more often one way than the other get a wall of two triangles between
        // the top copy (i) and the lower copy (i + n).
        foreach (var ((a, b), k) in edges)
            if (k > edges.GetValueOrDefault((b, a)))
                dx.AddRange([b, a, a + n, b, a + n, b + n]);

        var face = p.Face;
        // Holds two copies of every vertex, x, y, z each: the first n are the top face, the next n
        // sit 0.0005 lower.
        var pos = new double[n * 6];
        for (int side = 0; side < 2; side++)
            for (int i = 0; i < n; i++)
            {
                var (u, v, h) = coords[i];
                var w = face.Xyz(new(u, v), below + h - side * 0.0005);   // the reverse face
                int j = (side * n + i) * 3;
                pos[j] = w.X; pos[j + 1] = w.Y; pos[j + 2] = w.Z;
            }
        return (pos, [.. dx]);
    }

    /// Triangulates one clipped strip of a panel, every triangle counter-clockwise.
    private static IEnumerable<(Vec2, Vec2, Vec2)> Triangles(List<Vec2> cell)
    {
        // Already convex — the usual case, one panel clipped both ways — fans from a vertex;
        // anything else is ear-clipped, which is correct on any simple polygon.
        if (Polygon2.SignedArea(cell) < 0)
            cell.Reverse();            // counter-clockwise
        var convex = true;
        for (int i = 0; i < cell.Count && convex; i++)
            if (Vec2.Cross(cell[(i + 1) % cell.Count] - cell[i],
                cell[(i + 2) % cell.Count] - cell[(i + 1) % cell.Count]) < -1e-12)
                convex = false;

        if (convex)
        {
            for (int i = 1; i + 1 < cell.Count; i++)
                if (Vec2.Cross(cell[i] - cell[0], cell[i + 1] - cell[0]) > 1e-14)
                    yield return (cell[0], cell[i], cell[i + 1]);
            yield break;
        }

        var flat = cell.Select(q => new Vec3(q.X, q.Y, 0)).ToList();
        foreach (var (a, b, c) in Triangulator.Face(flat, [.. Enumerable.Range(0, cell.Count)], null, Vec3.UnitZ, 1e-14))
        {
            var (p, q, r) = (cell[a], cell[b], cell[c]);
            var cr = Vec2.Cross(q - p, r - p);
            // The triangulator's winding is not relied on: each triangle is reordered
            // counter-clockwise, and degenerate ones are dropped.
            if (cr > 1e-14) yield return (p, q, r);
            else if (cr < -1e-14) yield return (p, r, q);
        }
    }

    /// Linear interpolation over ordinates — the panel's height along its width.
    private static double Interp(double t, IReadOnlyList<double> xs, IReadOnlyList<double> ys)
    {
        if (t <= xs[0]) return ys[0];
        for (int j = 1; j < xs.Count; j++)
            if (t <= xs[j])
                return xs[j] - xs[j - 1] < 1e-15 ? ys[j] : ys[j - 1] + ((ys[j] - ys[j - 1])
                    * (t - xs[j - 1]) / (xs[j] - xs[j - 1]));
        return ys[^1];
    }
}
