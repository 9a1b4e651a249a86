/*
 * Derives snow and wind area loads from the model's geometry and the site's climate, and appends
 * them with explanatory notes to the caller's lists. Snow puts one load on each roof plane for
 * each snow case. Wind first makes a simplified building from a convex hull of walls and columns,
 * with a façade profile on each hull side. It then zones those façades and the roof planes for
 * each wind direction and reads their pressure coefficients from the pitch tables by
 * interpolation. A "max" case whose loads match those of its twin case with the same direction is
 * emptied before the loads are added.
 */
using Zensaren.Analysis.Solver;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Analysis;

namespace Zensaren.Analysis;

/// <summary>
/// Snow and wind derived from the model's geometry and the site's climate, as area loads on
/// the roof planes and the façades.
/// </summary>
public static class ClimateLoads
{
    /// <summary>
    /// The pitches, in degrees, at which the six values of each table row below are given; At
    /// interpolates between them and clamps pitches outside 5° to 75°.
    /// </summary>
    private static readonly double[] Pitches = [5, 15, 30, 45, 60, 75];

    // Duopitch roof, wind across the ridge: cpe of zones F to J by pitch, the suction values
    // and the pressure values.
    private static readonly Dictionary<string, (double[] Input, double[] WindThere)> Duo0 = new()
    {
        ["F"] = ([-1.7, -0.9, -0.5, 0, 0.7, 0.8], [0, 0.2, 0.7, 0.7, 0.7, 0.8]),
        ["G"] = ([-1.2, -0.8, -0.5, 0, 0.7, 0.8], [0, 0.2, 0.7, 0.7, 0.7, 0.8]),
        ["H"] = ([-0.6, -0.3, -0.2, 0, 0.7, 0.8], [0, 0.2, 0.4, 0.6, 0.7, 0.8]),
        ["I"] = ([-0.6, -0.4, -0.4, -0.2, -0.2, -0.2], [-0.6, 0, 0, 0, -0.2, -0.2]),
        ["J"] = ([-0.6, -1, -0.5, -0.3, -0.3, -0.3], [0.2, 0, 0, 0, -0.3, -0.3]),
    };

    // Duopitch roof, wind along the ridge.
    private static readonly Dictionary<string, double[]> Duo90 = new()
    {
        ["F"] = [-1.6, -1.3, -1.1, -1.1, -1.1, -1.1],
        ["G"] = [-1.3, -1.3, -1.4, -1.4, -1.2, -1.2],
        ["H"] = [-0.7, -0.6, -0.8, -0.9, -0.8, -0.8],
        ["I"] = [-0.6, -0.5, -0.5, -0.5, -0.5, -0.5],
    };

    // Monopitch roof, wind on its low eaves: the suction values and the pressure values.
    private static readonly Dictionary<string, (double[] Input, double[] WindThere)> Mono0 = new()
    {
        ["F"] = ([-1.7, -0.9, -0.5, 0, 0.7, 0.8], [0, 0.2, 0.7, 0.7, 0.7, 0.8]),
        ["G"] = ([-1.2, -0.8, -0.5, 0, 0.7, 0.8], [0, 0.2, 0.7, 0.7, 0.7, 0.8]),
        ["H"] = ([-0.6, -0.3, -0.2, 0, 0.7, 0.8], [0, 0.2, 0.4, 0.6, 0.7, 0.8]),
    };

    // Monopitch roof, wind on its high edge.
    private static readonly Dictionary<string, double[]> Mono180 = new()
    {
        ["F"] = [-2.3, -2.5, -1.1, -0.6, -0.5, -0.5],
        ["G"] = [-1.3, -1.3, -0.8, -0.6, -0.5, -0.5],
        ["H"] = [-0.8, -0.9, -0.8, -0.7, -0.5, -0.5],
    };

    // Monopitch roof, wind along its slope's contour.
    private static readonly Dictionary<string, double[]> Mono90 = new()
    {
        ["Fup"] = [-2.1, -2.4, -2.1, -1.5, -1.2, -1.2],
        ["Flow"] = [-2.1, -1.6, -1.3, -1.3, -1.2, -1.2],
        ["G"] = [-1.8, -1.9, -1.5, -1.4, -1.2, -1.2],
        ["H"] = [-0.6, -0.8, -1, -1, -1, -1],
        ["I"] = [-0.5, -0.7, -0.8, -0.9, -0.7, -0.5],
    };

    /// <summary>
    /// Rounds to d decimals, then prints at most three decimals with the invariant culture, so the
    /// notes always use a decimal point.
    /// </summary>
    private static string N(double v, int d = 3) =>
        Math.Round(v, d).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>EN 1991-1-3 Table 5.2: the shape coefficient μ1 by the roof's pitch.</summary>
    public static double Mu1(double alpha)
    {
        // Flat to 30°, a linear fall to zero at 60°, zero beyond: at 45° this gives 0.8 × 15 / 30
        // = 0.4.
        if (alpha <= 30) return 0.8;
        if (alpha < 60) return 0.8 * (60 - alpha) / 30;
        return 0;
    }

    // A wall's external pressure coefficient by its zone: A, B and C along the side walls,
    // D the windward wall and E the leeward one, D and E by h/d.
    public static double WallCpe(string zone, double hd)
    {
        // Piecewise linear in h/d through the values at 0.25, 1 and 5, held constant outside that
        // range.
        double By(double at025, double at1, double at5)
        {
            // For example, D at h/d = 0.625 gives 0.7 + 0.1 × 0.375 / 0.75 = 0.75, and E at h/d =
            // 3 gives -0.5 − 0.2 × 2 / 4 = -0.6.
            return hd <= 0.25 ? at025 : hd <= 1 ? at025 + (at1 - at025) * (hd - 0.25) / 0.75
                : hd <= 5 ? at1 + (at5 - at1) * (hd - 1) / 4 : at5;
        }
        // A, B and C are constants; every zone other than A to D, not only "E", takes the leeward
        // values.
        return zone switch
        {
            "A" => -1.2, "B" => -0.8, "C" => -0.5,
            "D" => By(0.7, 0.8, 0.8), _ => By(-0.3, -0.5, -0.7),
        };
    }

    /// <summary>The correlation factor on zones D and E by h/d: 0.85 up to 1, full from 5.</summary>
    public static double Correlation(double hd) =>
        hd <= 1 ? 0.85 : hd >= 5 ? 1 : 0.85 + 0.15 * (hd - 1) / 4;

    /// <summary>
    /// The snow on the roofs in the model: each roof plane carries μ1·s0,k·Ce·Ct times γIs per
    /// m² of its plan. A case with a wind direction takes 0.5 μ1 on the duopitch planes facing
    /// the wind, and is left out where no plane faces it.
    /// </summary>
    public static void Snow(IModelView m, List<LoadCase> cases, List<RoofSurface> surfaces,
        List<DerivedLoad> derived, List<string> notes)
    {
        // Only cases that take snow count; with none, neither loads nor notes are added.
        var snow = cases.Where(c => c.Takes("snow")).ToList();
        if (snow.Count == 0) return;
        // Without site snow data no loads are made, and the note is written only where roofs could
        // have carried snow.
        var site = Climate.Snow(m);
        if (site is null)
        {
            if (surfaces.Count > 0)
                notes.Add("No snow on the roofs: the site's ground snow load s0,k is not set " +
                    "(Loads → Snow and wind, analysis.setClimate).");
            return;
        }

        // Keeps the largest plane count of any case that was kept, for the summary note; it is not
        // a total over the cases.
        var snowPlanes = 0;
        foreach (var c in snow)
        {
            // A snow case with a wind direction is a drifted case; its direction becomes a unit
            // vector used to find the planes facing the wind.
            var wind = c.WindDirection is string dir ? (Vec2?)Climate.Vector(dir) : null;
            var made = new List<DerivedLoad>();
            var drifted = 0;
            foreach (var s in surfaces)
            {
                // Only "duo" and "other" roofs take the drifted halving; monopitch and flat roofs
                // keep their full μ1 in every case.
                var flat = s.Shape is "duo" or "other";
                for (var i = 0; i < s.Planes.Count; i++)
                {
                    var p = s.Planes[i];
                    // Floor pieces and planes under 5° take the flat-roof value 0.8 whatever Mu1
                    // would give.
                    var cs = s.Floor || p.Slope < 5 ? 0.8 : Mu1(p.Slope);
                    // A plane faces the wind where its downslope direction lies within 60° of the
                    // opposite of the wind vector, i.e. the dot product is below -0.5.
                    if (wind is Vec2 u && flat && p.Slope >= 5 && Vec2.Dot(p.Downslope, u) < -0.5)
                    {
                        cs *= 0.5;
                        drifted++;
                    }
                    // The site turns the coefficient into kN/m²; planes at 60° and steeper give
                    // zero and are skipped by the next check.
                    var kn = site.S(cs);
                    if (kn <= 1e-9) continue;
                    // The load is per m² of plan, so its total is the value times the plan area;
                    // Projected marks sloped planes only, with null for level ones. The key
                    // carries the case and the plane's 1-based index.
                    made.Add(new DerivedLoad("snow", c.Id, s.SourceId, s.Name, s.StoreyId, "area", p.Plan, p.Outline[0].Z, kn, "kN/m²", kn * p.PlanArea) {
                        Points3 = p.Plan.Select(p.Lift).ToList(), Key = $"snow:{c.Id}:{i + 1}",
                        Projected = p.Slope < 0.01 ? null : true
                    });
                }
            }
            // A drifted case in which no plane was halved would only repeat the undrifted load, so
            // all its loads are dropped and a note says why.
            if (wind is not null && drifted == 0)
                notes.Add($"„{c.Code}” is the undrifted snow here (no roof plane faces the wind towards " +
                    $"{Climate.Label(c.WindDirection)}): left out.");
            else
            {
                snowPlanes = Math.Max(snowPlanes, made.Count);
                derived.AddRange(made);
            }
        }
        // The word "plane" is pluralised from the largest per-case count only.
        if (snowPlanes > 0)
            notes.Add($"Snow on {snowPlanes} roof plane{(snowPlanes == 1 ? "" : "s")} and uncovered floor piece{(snowPlanes == 1 ? "" : "s")}: s = γIs·μ1·Ce·Ct·s0,k = {N(site.Importance)} × μ1 × {N(site.Ce)} × {N(site.Ct)} × {N(site.S0k)} kN/m² " +
            $"per m² of plan, μ1 0.8 to 30°, 0.8(60 − α)/30 to 60°, 0 past; drifted with 0.5 μ1 " +
            $"on the planes facing the wind; {Climate.Indicative}.");
        notes.Add("Not derived yet: snow drifts at parapets and changes of level (EN 1991-1-3 §6.2), " +
            "snow overhanging the eaves (§6.3), the exceptional snow loads.");
    }

    /// <summary>
    /// Linear interpolation in a six-value table row over Pitches, with the pitch clamped to 5°–75°
    /// first. Duo0 "F" suction at 20° gives -0.9 + 0.4 × 5 / 15 ≈ -0.767.
    /// </summary>
    private static double At(double[] ys, double alpha)
    {
        var a = Math.Clamp(alpha, Pitches[0], Pitches[^1]);
        for (var i = 0; i + 1 < Pitches.Length; i++)
            if (a <= Pitches[i + 1])
                return ys[i] + (ys[i + 1] - ys[i]) * (a - Pitches[i]) / (Pitches[i + 1] - Pitches[i]);
        // Reached only if no interval matched, which the clamp leaves only for NaN input.
        return ys[^1];
    }

    /// <summary>
    /// The building the wind acts on: its outline the convex hull of its walls and columns, its
    /// ground and height, and each side's façade in (along the side, level) up to the roofs,
    /// walls and frames above it.
    /// </summary>
    private sealed record Building(List<Vec2> Hull, double Ground, double Height,
        List<(Vec2 A, Vec2 B, List<Vec2> Facade)> Sides);

    /// <summary>
    /// Returns null when no outline or height can be made; otherwise the hull is counterclockwise,
    /// so each side's right-hand normal points outward.
    /// </summary>
    private static Building? BuildingOf(AnalyticalModel model, AnalyticalContribution contributed,
        List<RoofSurface> surfaces, AnalyticalOptions opts)
    {
        // Only walls with a line of at least two points and a source the options keep give outline
        // points.
        var walls = contributed.Shells
            .Where(s => s.Kind == "wall" && s.Line is { Count: >= 2 } && opts.Keeps(s.SourceId)).ToList();
        var pts = walls.SelectMany(w => w.Line).ToList();
        pts.AddRange(model.Frames.Where(f => f.Source.Kind == "column").SelectMany(f => new[] { f.I.At.Xy, f.J.At.Xy }));
        // Where walls and columns give fewer than three points, the ends of every frame are added
        // as well.
        if (pts.Count < 3)
            pts.AddRange(model.Frames.SelectMany(f => new[] { f.I.At.Xy, f.J.At.Xy }));
        var hull = Polygon2.ConvexHull(pts).ToList();
        // A hull of under 0.5 m² is treated as no building.
        if (hull.Count < 3 || Math.Abs(Polygon2.SignedArea(hull)) < 0.5) return null;
        hull = Polygon2.EnsureCcw(hull).ToList();

        // Ground is the lowest node or wall base, and height runs from it to the highest node,
        // wall top, or roof outline point.
        var lows = model.Nodes.Select(n => n.At.Z).Concat(walls.Select(w => w.Z0)).ToList();
        if (lows.Count == 0) return null;
        var ground = lows.Min();
        var height = model.Nodes.Select(n => n.At.Z)
            .Concat(walls.Select(w => w.Top is { Count: > 0 } top ? top.Max(p => p.Z) : w.Z1))
            .Concat(surfaces.SelectMany(s => s.Planes.SelectMany(p => p.Outline.Select(q => q.Z))))
            .Max() - ground;
        // Buildings lower than 0.5 m are rejected.
        if (height < 0.5) return null;

        var sides = new List<(Vec2 A, Vec2 B, List<Vec2> Facade)>();
        for (var h = 0; h < hull.Count; h++)
        {
            var a = hull[h];
            var b = hull[(h + 1) % hull.Count];
            var length = (b - a).Length;
            // Sides shorter than 0.3 m get no façade.
            if (length < 0.3) continue;
            var u = (b - a) * (1 / length);
            // Right-hand normal of the side; outward because the hull is counterclockwise.
            var outward = new Vec2(u.Y, -u.X);

            // Stations every 25 cm along the side, and where a roof's corner lies on it.
            var stations = new List<double>();
            // Stations lie at most 25 cm apart: a 1.1 m side has 5 steps and 6 stations, 0.22 m
            // apart.
            var steps = Math.Max(1, (int)Math.Ceiling(length / 0.25));
            for (var v = 0; v <= steps; v++)
                stations.Add(length * v / steps);
            foreach (var s in surfaces)
                foreach (var plane in s.Planes)
                    foreach (var q in plane.Plan)
                    {
                        // Roof plan corners within 1 m of the side's line add stations, so the
                        // façade profile picks up each roof's edge exactly.
                        if (Math.Abs(Vec2.Dot(q - a, outward)) > 1) continue;
                        var along = Vec2.Dot(q - a, u);
                        if (along > 0 && along < length) stations.Add(along);
                    }

            // Each distinct station takes the height of whatever stands above it; stations with
            // nothing above, or only up to ground level, drop out.
            var tops = stations.Distinct().Order()
                .Select(sv => (S: sv, Z: TopAt(a + u * sv, outward)))
                .Where(x => double.IsFinite(x.Z) && x.Z > ground + 0.01).ToList();
            if (tops.Count < 2) continue;
            // The façade is a polygon in (distance along the side, level): the ground from the
            // first to the last station, then the tops back from last to first, giving a
            // counterclockwise outline.
            var outline = new List<Vec2> { new(tops[0].S, ground), new(tops[^1].S, ground) };
            for (var i = tops.Count - 1; i >= 0; i--)
                outline.Add(new Vec2(tops[i].S, tops[i].Z));
            var facade = ShellPieces.Clean(outline);
            // Only façades with a positive area after cleaning become sides.
            if (facade.Count >= 3 && Polygon2.SignedArea(facade) > 0.01)
                sides.Add((a, b, facade));
        }
        return new Building(hull, ground, height, sides);

        // The highest roof, wall top or frame just inside the side at a point of it.
        double TopAt(Vec2 p, Vec2 outward)
        {
            // The point is moved 5 cm inward so that the roofs and walls on the hull's edge are
            // found.
            var q = p - outward * 0.05;
            var top = double.NegativeInfinity;
            foreach (var s in surfaces)
                foreach (var plane in s.Planes)
                    if (Polygon2.Contains(plane.Plan, q, 0.1))
                        top = Math.Max(top, plane.ZAt(q));
            foreach (var w in walls)
                for (var k = 0; k + 1 < w.Line.Count; k++)
                {
                    // Only walls whose segment lies within half their thickness plus 0.3 m of the
                    // point count.
                    if (Polyline2.SegmentDistance(q, w.Line[k], w.Line[k + 1]) > w.Thickness / 2 + 0.3) continue;
                    var z = w.Z1;
                    var wallTop = w.Top;
                    if (wallTop is { Count: >= 2 })
                    {
                        // The nearest top vertex gives a first guess; the first top segment whose
                        // projection covers the point then gives a linear interpolation instead.
                        z = wallTop.MinBy(x => (x.Xy - q).Length).Z;
                        for (var n = 0; n + 1 < wallTop.Count; n++)
                        {
                            var d = wallTop[n + 1].Xy - wallTop[n].Xy;
                            var dd = Vec2.Dot(d, d);
                            if (dd < 1e-12) continue;
                            var t = Vec2.Dot(q - wallTop[n].Xy, d) / dd;
                            if (t >= -1e-9 && t <= 1.000000001)
                            {
                                z = wallTop[n].Z + (wallTop[n + 1].Z - wallTop[n].Z) * Math.Clamp(t, 0.0, 1.0);
                                break;
                            }
                        }
                    }
                    top = Math.Max(top, z);
                }
            // Frames within 0.6 m in plan count with the level of their nearest point, offsets
            // included; a vertical frame takes its higher end.
            foreach (var f in model.Frames)
            {
                var i = f.I.At + f.OffI;
                var j = f.J.At + f.OffJ;
                var d = j.Xy - i.Xy;
                var dd = Vec2.Dot(d, d);
                var t = dd > 1e-12 ? Math.Clamp(Vec2.Dot(q - i.Xy, d) / dd, 0.0, 1.0) : 0;
                if ((i.Xy + d * t - q).Length <= 0.6)
                    top = Math.Max(top, dd > 1e-12 ? i.Z + (j.Z - i.Z) * t : Math.Max(i.Z, j.Z));
            }
            // Negative infinity when nothing stands there, which BuildingOf filters out.
            return top;
        }
    }

    /// <summary>The wind on the building's façades and roofs, one set of area loads per wind case.</summary>
    public static void Wind(IModelView m, List<LoadCase> cases, AnalyticalModel model,
        AnalyticalContribution contributed, List<RoofSurface> surfaces,
        List<DerivedLoad> derived, List<string> notes, AnalyticalOptions opts)
    {
        // Only wind cases with a direction give loads.
        var wind = cases.Where(c => c.Takes("wind") && c.WindDirection != null).ToList();
        if (wind.Count == 0) return;
        var climate = Climate.Wind(m);
        if (climate is null)
        {
            notes.Add("No wind: the site's reference wind pressure qb is not set " +
                "(Loads → Snow and wind, analysis.setClimate).");
            return;
        }
        var building = BuildingOf(model, contributed, surfaces, opts);
        if (building is null)
        {
            notes.Add("No wind: the model has no walls or columns to make a building's outline of.");
            return;
        }

        // Façade loads carry the project's id, or the literal "project" when there is none, as
        // their source.
        var project = Spatial.Project(m)?.Id ?? "project";
        var h = building.Height;
        // The roofs take the peak velocity pressure at the building's height, the façades that
        // of each band's reference height.
        var qpRoof = climate.Importance * climate.Qp(h);

        // Loads are held per case until the twin check below, and only then appended to the
        // derived list.
        var byCase = new Dictionary<string, List<DerivedLoad>>();
        var noWind = new HashSet<string>();
        foreach (var c in wind)
        {
            var made = new List<DerivedLoad>();
            byCase[c.Id] = made;
            var dir = Climate.Vector(c.WindDirection!);
            var across = dir.Perp;
            // Extents of the hull along the wind (its depth d) and across it (its width b).
            var sMin = building.Hull.Min(p => Vec2.Dot(p, dir));
            var sMax = building.Hull.Max(p => Vec2.Dot(p, dir));
            var rMin = building.Hull.Min(p => Vec2.Dot(p, across));
            var rMax = building.Hull.Max(p => Vec2.Dot(p, across));
            // e is the smaller of the width and twice the height: a 12 m wide, 5 m high building
            // gives e = 10 m.
            var e = Math.Min(rMax - rMin, 2 * h);
            // h/d falls back to 1 when the hull has no depth along the wind.
            var hd = sMax - sMin > 1e-6 ? h / (sMax - sMin) : 1;
            var maxSet = c.RoofCpe == "max";

            // A rectangle in wind-aligned coordinates, turned back into plan coordinates; bounds
            // of ±1e4 stand for open edges.
            List<Vec2> Rect(double x0, double x1, double y0, double y1) =>
                [dir * x0 + across * y0, dir * x1 + across * y0, dir * x1 + across * y1, dir * x0 + across * y1];

            // The "max" case reads the pressure values, the other case the suction values.
            double Duo0Cpe(RoofPlane p, string z) => At(maxSet ? Duo0[z].WindThere : Duo0[z].Input, p.Slope);

            // The building's sides: D the windward wall, E the leeward one, the others A, B and
            // C by their distance from the windward edge, each in its height bands.
            for (var w = 0; w < building.Sides.Count; w++)
            {
                // Each façade is in (along the side, level); its outward normal decides its zone.
                var (a, b, facade) = building.Sides[w];
                var u = (b - a).Normalized();
                var outward = new Vec2(u.Y, -u.X);
                var uw = Vec2.Dot(outward, dir); // -1 the windward facade, +1 the leeward one
                var zones = new List<(string Zone, List<Vec2> Part)>();
                // A wall facing within 60° of upwind is D, one facing within 60° of downwind is E,
                // and the rest are side walls split by their distance downwind.
                if (uw <= -0.5) zones.Add(("D", facade));
                else if (uw >= 0.5) zones.Add(("E", facade));
                else
                {
                    // Distance downwind from the hull's windward extreme of the point s metres
                    // along the side.
                    double ProgressAt(double s)
                    {
                        var q = a + u * s;
                        return Vec2.Dot(q, dir) - sMin;
                    }
                    // Change in downwind distance per metre along the side, used to turn a
                    // downwind range into an along-side range.
                    var slope = ProgressAt(1.0) - ProgressAt(0.0);
                    List<Vec2> Band(double x0, double x1)
                    {
                        // A side with no change in downwind distance lies in one zone as a whole,
                        // the zone whose range holds its distance.
                        if (Math.Abs(slope) < 1e-9)
                            return ProgressAt(0.0) >= x0 && ProgressAt(0.0) < x1 ? facade : new List<Vec2>();
                        // The downwind bounds become along-side bounds, swapped where the side
                        // runs upwind, and the façade is clipped to them in two half-plane cuts.
                        var s0 = (x0 - ProgressAt(0.0)) / slope;
                        var (lo, hi) = (s0, (x1 - ProgressAt(0.0)) / slope);
                        if (lo > hi) (lo, hi) = (hi, lo);
                        var inFacade = Tributary.Clip(facade, new Vec2(-1, 0), -lo);
                        return inFacade.Count < 3 ? new List<Vec2>() : Tributary.Clip(inFacade, new Vec2(1, 0), hi);
                    }
                    // A to e/5, B from e/5 to e, C beyond; with e = 10 m, A ends 2 m downwind and
                    // B at 10 m.
                    zones.Add(("A", Band(double.NegativeInfinity, e / 5)));
                    zones.Add(("B", Band(e / 5, e)));
                    zones.Add(("C", Band(e, double.PositiveInfinity)));
                }
                foreach (var (zone, part) in zones)
                {
                    if (part.Count < 3 || Math.Abs(Polygon2.SignedArea(part)) < 1e-4) continue;
                    var cpe = WallCpe(zone, hd);
                    // Only D and E take the h/d correlation factor.
                    var cor = (zone == "D" || zone == "E") ? Correlation(hd) : 1.0;
                    var cpe1 = cpe * cor;
                    // Each zone is cut into height bands above ground, each loaded with the
                    // velocity pressure at its own reference height.
                    foreach (var (x0, x1, plateEnd) in Bands(h, rMax - rMin))
                    {
                        // Clipped to the band's levels above ground.
                        var band = Tributary.Clip(Tributary.Clip(part, new Vec2(0, -1), -(building.Ground + x0)),
                            new Vec2(0, 1), building.Ground + x1);
                        if (band.Count < 3 || Math.Abs(Polygon2.SignedArea(band)) < 1e-4) continue;
                        // With positive cpe the pressure pushes into the wall, against the outward
                        // normal; with negative cpe it sucks outward.
                        var pressure = climate.Importance * climate.Qp(plateEnd) * cpe1;
                        var direction = cpe1 > 0 ? -outward : outward; // the way the pressure acts
                        // Back from (along, level) to 3D points on the side's line.
                        var pts3 = band.Select(p => (a + u * p.X).At(p.Y)).ToList();
                        // The value is the magnitude in kN/m², with the sign carried by Direction.
                        // The total stays 0 for façades, and the key includes the band's lower
                        // level so bands stay distinct.
                        made.Add(new DerivedLoad("wind", c.Id, project,
                            $"Façade {w + 1}, zone {zone}",
                            null, "area", pts3.Select(p => p.Xy).ToList(), pts3.Min(p => p.Z), Math.Abs(pressure), "kN/m²", 0) {
                            Points3 = pts3, Direction = direction.At(0), Key = $"wind:{c.Id}:facade{w + 1}:{zone}:{N(x0, 2)}",
                            Projected = false
                        });
                    }
                }
            }
            foreach (var s in surfaces)
            {
                var shape = s.Shape;
                // Roofs of shape "other" get no wind and are named in a note.
                if (shape == "other") { noWind.Add(s.Name); continue; }
                // The across-wind and upwind extents are those of the whole roof, not of single
                // planes.
                var region = s.Planes.SelectMany(p => p.Plan).ToList();
                var yLo = region.Min(p => Vec2.Dot(p, across));
                var yHi = region.Max(p => Vec2.Dot(p, across));
                var xMin = region.Min(p => Vec2.Dot(p, dir));

                // One zone of a roof plane: the part of its plan in the rectangle, loaded on its
                // true area, the pressure acting along the plane's normal.
                void Piece(RoofPlane p, int index, string zone, double cpe, List<Vec2> rect)
                {
                    // A zone is the part of the plane's plan in the rectangle; slivers and zero
                    // pressures are skipped.
                    var part = Tributary.ClipTo(p.Plan, rect);
                    if (part.Count < 3 || Math.Abs(Polygon2.SignedArea(part)) < 1e-4) return;
                    var pressure = qpRoof * cpe;
                    if (Math.Abs(pressure) < 1e-12) return;
                    var direction = cpe > 0 ? -p.Normal : p.Normal; // the way the pressure acts
                    // The total is the pressure on the true sloped area times the downward share
                    // of its direction, since -direction.Z is positive where the force points
                    // down.
                    var area = TrueArea(p, part);
                    made.Add(new DerivedLoad("wind", c.Id, s.SourceId, s.Name + ", zone " + zone, s.StoreyId, "area", part, p.Outline[0].Z,
                        Math.Abs(pressure), "kN/m²", Math.Abs(pressure) * area * -direction.Z)
                    {
                        Points3 = part.Select(p.Lift).ToList(), Direction = direction, Key = $"wind:{c.Id}:{index + 1}:{zone}",
                        Projected = false
                    });
                }

                // The zones of a roof plane from its windward edge x0: `fLow` and `fHigh` the
                // corner zones at the low and high side across the wind, G between them, then
                // H, and I past e/2 where `withI`.
                void Patch(RoofPlane p, int index, double x0, Func<string, double> cpe, bool withI,
                    string fLow = "F", string fHigh = "F", bool lowAtYLo = true)
                {
                    // lowAtYLo says which across-wind edge the low corner zone is on; otherwise
                    // the two names swap.
                    string low, high;
                    if (lowAtYLo) { low = fLow; high = fHigh; } else { low = fHigh; high = fLow; }
                    // Corner zones reach e/10 downwind and e/4 in from each across-wind edge; with
                    // e = 10 m they are 1 m by 2.5 m.
                    Piece(p, index, low, cpe(low), Rect(x0 - 1e4, x0 + e / 10, yLo - 1e4, yLo + e / 4));
                    Piece(p, index, high, cpe(high), Rect(x0 - 1e4, x0 + e / 10, yHi - e / 4, yHi + 1e4));
                    // G fills the gap between the corners only where the roof is wider than e/2
                    // across the wind.
                    if (yHi - yLo > e / 2)
                        Piece(p, index, "G", cpe("G"), Rect(x0 - 1e4, x0 + e / 10, yLo + e / 4, yHi - e / 4));
                    if (withI)
                    {
                        Piece(p, index, "H", cpe("H"), Rect(x0 + e / 10, x0 + e / 2, yLo - 1e4, yHi + 1e4));
                        Piece(p, index, "I", cpe("I"), Rect(x0 + e / 2, x0 + 1e4, yLo - 1e4, yHi + 1e4));
                    }
                    else
                        Piece(p, index, "H", cpe("H"), Rect(x0 + e / 10, x0 + 1e4, yLo - 1e4, yHi + 1e4));
                }

                // Coefficients for "flat" roofs; the two cases differ only in I, +0.2 in the "max"
                // case and -0.2 in the other.
                double Routed(string z) => maxSet
                    ? (z switch { "F" => -1.8, "G" => -1.2, "H" => -0.7, _ => 0.2 })
                    : (z switch { "F" => -1.8, "G" => -1.2, "H" => -0.7, _ => -0.2 });
                if (shape == "flat")
                {
                    for (var i = 0; i < s.Planes.Count; i++)
                        Patch(s.Planes[i], i, xMin, Routed, true);
                }
                else if (shape == "duo")
                {
                    // The sloped planes of a "duo" roof, with their indices; only the first two
                    // are used when the wind is across the ridge.
                    var peaks = s.Planes.Select((p, i) => (Plane: p, I: i)).Where(x => x.Plane.Slope >= 5).ToList();
                    var peakAlong = Vec2.Dot(peaks[0].Plane.Downslope, dir);
                    // Wind within 60° of the first plane's downslope line counts as across the
                    // ridge.
                    if (Math.Abs(peakAlong) >= 0.5)
                    {
                        // Wind across the ridge: the windward plane's own zones F, G and H, the
                        // leeward plane J along the ridge and I beyond.
                        var (windward, leeward) = peakAlong < 0 ? (peaks[0], peaks[1]) : (peaks[1], peaks[0]);
                        // The windward plane is zoned from its own upwind edge, with no I.
                        Patch(windward.Plane, windward.I,
                            windward.Plane.Plan.Min(p => Vec2.Dot(p, dir)), z => Duo0Cpe(windward.Plane, z),
                            false);
                        var peakX = leeward.Plane.Plan.Min(p => Vec2.Dot(p, dir));
                        Piece(leeward.Plane, leeward.I, "J", Duo0Cpe(leeward.Plane, "J"),
                            Rect(peakX - 1e4, peakX + e / 10, yLo - 1e4, yHi + 1e4));
                        Piece(leeward.Plane, leeward.I, "I", Duo0Cpe(leeward.Plane, "I"),
                            Rect(peakX + e / 10, peakX + 1e4, yLo - 1e4, yHi + 1e4));
                    }
                    else
                        foreach (var (p, i) in peaks)
                            Patch(p, i, xMin, z => At(Duo90[z], p.Slope), true);
                }
                else if (shape == "mono")
                {
                    foreach (var (p, i) in s.Planes.Select((p, i) => (Plane: p, I: i))
                        .Where(x => x.Plane.Slope >= 5))
                    {
                        var tilt = Vec2.Dot(p.Downslope, dir);
                        var front = p.Plan.Min(q => Vec2.Dot(q, dir));
                        // The downslope pointing upwind puts the low eaves windward, the Mono0
                        // case; pointing downwind puts the high edge windward, the Mono180 case.
                        if (tilt <= -0.5)
                            Patch(p, i, front, z => maxSet ? At(Mono0[z].WindThere, p.Slope) : At(Mono0[z].Input, p.Slope), false);
                        else if (tilt >= 0.5)
                            Patch(p, i, front, z => At(Mono180[z], p.Slope), false);
                        else
                        {
                            // A downslope toward lower across-wind values puts the low side at
                            // yLo, so "Flow" goes there and "Fup" to the other edge.
                            var maxPitch = Vec2.Dot(p.Downslope, across) < 0;
                            Patch(p, i, front, z => At(Mono90[z], p.Slope), true, "Flow", "Fup", maxPitch);
                        }
                    }
                }
            }
        }
        // A "max" case whose loads equal those of its twin with the same direction would duplicate
        // it, so its loads are cleared.
        foreach (var c in wind.Where(c => c.RoofCpe == "max"))
        {
            var twin = wind.FirstOrDefault(x => x.WindDirection == c.WindDirection && x.RoofCpe != "max");
            // The signatures compare loads in order, so both lists must be built in the same
            // order, which the shared loops above provide.
            if (twin is null || Sig(byCase[c.Id]) != Sig(byCase[twin.Id])) continue;
            byCase[c.Id].Clear();
            notes.Add($"„{c.Code}” is „{twin.Code}” here (no roof whose pressure coefficients differ): left out.");
        }
        // Each load's key has its "wind:case:" prefix cut off, the search starting after "wind:",
        // so the keys of two cases compare equal.
        string Sig(IEnumerable<DerivedLoad> ds) => string.Join(";",
            ds.Select(d => $"{d.SourceId}:{d.Key?[(d.Key.IndexOf(':', 5) + 1)..]}:{Math.Round(d.Value, 9)}:{d.Direction}"));
        foreach (var made in byCase.Values) derived.AddRange(made);

        notes.Add($"Wind: qp(ze) = ce(ze)·qb, ce from terrain category {climate.Terrain} " +
            $"(z0 = {N(climate.Z0)} m), qb = {N(climate.Qb)} kN/m², γIw = {N(climate.Importance)}; " +
            $"the building {N(h, 2)} m high from its lowest node, its outline the hull of its walls and " +
            $"columns; cpe,10 by EN 1991-1-4 Tables 7.1–7.4; {Climate.Indicative}.");
        notes.Add("Wind on the façades goes to the beams, rails and floor edges in their plane by vertical " +
            "strips (half way to the next), its lowest strip to the ground; wind on a roof to its rafters " +
            "or purlins as the snow does, per area of the roof.");
        // Names at most six skipped roofs, with an ellipsis after them.
        if (noWind.Count > 0)
            notes.Add("No wind derived on " + string.Join(", ", noWind.Take(6)) +
                (noWind.Count > 6 ? "…" : "") + ": hipped roofs and roofs of more than two planes " +
                "(EN 1991-1-4 Table 7.5) are not made yet.");
        notes.Add("Not derived yet: the internal pressure cpi, friction, canopies and free-standing walls, " +
            "the dynamic factor of tall or slender buildings.");
    }

    /// <summary>
    /// A wall's height bands by its height h and crosswind width b, each with its reference
    /// height: one band where h ≤ b, two where h ≤ 2b, else b at the foot and at the top with
    /// strips of at most 3 m between.
    /// </summary>
    private static List<(double Lo, double Hi, double PlateEnd)> Bands(double h, double b)
    {
        // h = 10, b = 3: one band (-1000 to 3 at 3), strips of ceil(4/3) = 2 from 3 to 5 and from
        // 5 to 7, then 7 up at 10; each strip's reference height is its top.
        if (h <= b)
            return [(-1e3, 1e3, h)];
        if (h <= 2 * b)
            return [(-1e3, b, b), (b, 1e3, h)];
        var r = new List<(double Lo, double Hi, double PlateEnd)> { (-1e3, b, b) };
        // At least one strip, each no more than 3 m high.
        var n = Math.Max(1, (int)Math.Ceiling((h - 2 * b) / 3));
        for (var i = 0; i < n; i++)
        {
            var t1 = b + (h - 2 * b) * i / n;
            var y1 = b + (h - 2 * b) * (i + 1) / n;
            r.Add((t1, y1, y1));
        }
        r.Add((h - b, 1e3, h));
        return r;
    }

    /// <summary>The true area on the plane of a part of its plan.</summary>
    private static double TrueArea(RoofPlane p, IReadOnlyList<Vec2> plan) =>
        Math.Abs(Polygon2.SignedArea(plan)) / Math.Abs(p.Normal.Z);
}
