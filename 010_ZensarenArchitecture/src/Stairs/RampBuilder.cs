using System.Runtime.InteropServices;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Stairs;

/// <summary>
/// The type that builds a <c>ramp</c>.
/// </summary>
///
/// <remarks>
/// <para>
/// <b>A ramp.</b> Flights and the landings between them, resolved by the <see cref="RampSolver"/> from
/// the <see cref="StairBuilder"/> specification, and turned into solids, a plan, quantities and the
/// opening it needs in the slab above.
/// </para>
/// </remarks>
public static class RampBuilder
{
    /// <summary>
    /// <para>The inputs that a ramp's own parameters give: width, slope and landing length, each where
    /// it is set.</para>
    /// </summary>
    public static RampInputs InputsOf(Entity e) =>
        new(e.NumOrNull("width"), e.NumOrNull("slope"), e.NumOrNull("landing"));

    /// <summary>
    /// <para>Resolve the ramp: where it stands, what it is made of, and what it makes of those.</para>
    /// </summary>
    public static (RampResolved ramp, StairPlacement place, StairSpec spec)? Resolve(IModelView m, Entity ramp)
    {
        Entity? storey = Zensaren.Platform.Spatial.StoreyOf(m, ramp.Id);
        if (storey is null) return null;
        StairSpec spec = StairBuilder.SpecOf(m, ramp);
        StairPlacement place = StairBuilder.PlacementOf(ramp, storey);
        return (RampSolver.Resolve(spec, StairBuilder.Height(m, ramp, storey), InputsOf(ramp), place.TurnLeft),
            place, spec);
    }

    /// <summary>
    /// <para>
    /// The ramp's solids: flights and landings, a finish in its own colour, railings, and an axis.
    /// </para>
    /// </summary>
    public static ElementGeometry Geometry(Entity ramp, IModelView m)
    {
        var resolved = Resolve(m, ramp);
        if (resolved is null)
            return new ElementGeometry(Array.Empty<GeometryPart>(), Diagnostics: ["The ramp stands on no storey."]);
        var (r, place, spec) = resolved.Value;
        double tread = spec.Finish.TreadThickness;
        string? concrete = Zensaren.Platform.Materials.Find(m, spec.Construction.Concrete)?.Id;
        string? tread_mat = Zensaren.Platform.Materials.Find(m, spec.Finish.TreadMaterial)?.Id;
        string colour = concrete is null ? "#a8a8a8" : Zensaren.Platform.Materials.ColorOf(m, concrete);
        string finish_colour = tread_mat is null ? "#d9d2c5" : Zensaren.Platform.Materials.ColorOf(m, tread_mat);
        bool solid = spec.Construction.Kind == "solid";
        var parts = new List<GeometryPart>();
        var finishes = new List<Solid>();
        var warnings = new List<string>();
        for (int i = 0; i < r.Flights.Count; i++)
        {
            var fl = r.Flights[i];
            // The waist is measured square to the slope; dividing out the cosine turns it into the
            // vertical depth the profile needs. At a slope of 0.06 a 0.20 m waist gives about
            // 0.2004 m.
            double w = spec.Construction.Waist * Math.Sqrt(1 + fl.Slope * fl.Slope);
            // Profile points are (distance along the flight, height), with the top lowered by the
            // finish thickness so the finish sits on the structure and its top is the walking
            // surface.
            var profile = !solid
                ? new List<(double, double)>(4)
                    { (0, fl.Z0 - tread), (fl.Length, fl.Z1 - tread), (fl.Length, fl.Z1 - tread - w), (0, fl.Z0 - tread - w) }
                : new List<(double, double)>(4)
                    { (0, fl.Z0 - tread), (fl.Length, fl.Z1 - tread), (fl.Length, -tread), (0, -tread) };
            // With a solid construction the underside runs down to the zero level; when the flight
            // starts at zero the two bottom-left points coincide, so the last one is dropped to
            // keep the outline free of a repeated vertex.
            if (solid && fl.Z0 < 1e-9) profile.RemoveAt(3);
            // A waisted first flight is cut off flat at the ground: its underside meets zero where
            // the waist line would cross it, at w / slope along the run, kept 0.01 short of the
            // flight's end so the outline stays a proper polygon.
            if (!solid && i == 0 && fl.Slope > 1e-9)
                profile[3] = (Math.Min(w / fl.Slope, fl.Length - 0.01), -tread);
            var flight = Profile(fl, place, profile, "flight");
            if (flight is not null) parts.Add(new GeometryPart($"Flight {i + 1}", colour,
                flight, Material: concrete, Key: $"flight:{i}"));
            else warnings.Add($"Flight {i + 1} could not be built.");
            // The finish is a band of the tread thickness laid along the flight's slope, between
            // the lowered structure top and the walking surface.
            if (tread > 0) { var f = Profile(fl, place, new List<(double, double)> { (0, fl.Z0 - tread), (fl.Length, fl.Z1 - tread), (fl.Length, fl.Z1), (0, fl.Z0) }, "finish"); if (f is not null) finishes.Add(f); }
        }
        for (int i = 0; i < r.Landings.Count; i++)
        {
            var lz = r.Landings[i];
            var outline = lz.Outline.Select(p => place.World(p)).ToArray();
            // A solid ramp fills each landing down to zero, so its thickness is the landing's own
            // height; a landing at zero then gets no slab, only its finish.
            double thickness = solid ? lz.Z : spec.Construction.LandingThickness;
            if (thickness > 1e-6)
            { var slab = Prism.ExtrudeFootprint(outline, place.Z0 + lz.Z - tread - thickness, thickness, "landing");
              if (slab is not null) parts.Add(new GeometryPart($"Landing {i + 1}", colour, slab, Material: concrete, Key: $"landing:{i}")); }
            if (tread > 0) { var f = Prism.ExtrudeFootprint(outline, place.Z0 + lz.Z - tread, tread, "finish"); if (f is not null) finishes.Add(f); }
        }
        // All finish pieces are merged into one part so the finish is scheduled and coloured as a
        // single element.
        if (finishes.Count > 0)
            parts.Add(new GeometryPart("Finish", finish_colour, Openings.Combine(finishes, "finish"), Material: tread_mat, Key: "finish"));
        StairRailing rail = StairBuilder.RailingOf(ramp, spec);
        foreach (string side in new[] { "left", "right" })
        {
            if (rail.Sides != side && rail.Sides != "both") continue;
            var path = RailingPath(r, place, rail, side == "left").Select(p => place.World(p.Item1, p.Item2)).ToList();
            var (uprights, glass) = Railings.Solids(path, rail, null, null);
            if (uprights.Count > 0) parts.Add(new GeometryPart("Railing (" + side + ")",
                rail.Color ?? "#4a4a4a", Openings.Combine(uprights, "railing"), Key: "railing:" + side));
            if (glass.Count > 0) parts.Add(new GeometryPart("Railing glass (" + side + ")", "#9cc8e8",
                Openings.Combine(glass, "glass"), Key: "railing-glass:" + side));
        }
        // The axis runs across the foot of the first flight, from its right edge to its left, then
        // to the ramp's top; this assumes at least one flight.
        var first = r.Flights[0];
        var axis = new[]
        {
            place.World(first.Start - first.Left * (first.Width / 2)),
            place.World(first.Start + first.Left * (first.Width / 2)),
            place.World(r.Top.Item1),
        };
        foreach (var c in r.Checks.Where(c => !c.Ok))
            warnings.Add($"{c.Label} {Fmt(c)} is outside {(c.Min is { } lo ? Fmt(c, lo) : "—")} … {(c.Max is { } hi ? Fmt(c, hi) : "—")}.");
        if (StairBuilder.TooHigh(m, ramp) is { } warn) warnings.Add(warn);
        return new ElementGeometry(parts, Plan(r, place), axis,
            warnings.Count > 0 ? warnings : null);
    }

    static string Fmt(StairCheck c, double? v = null)
    {
        double x = v ?? c.Value;
        // Slopes are shown as percentages with one decimal, all other checks in metres with two,
        // both in invariant culture so the warning text does not depend on the machine's locale.
        return c.Key == "slope"
            ? (x * 100).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " %"
            : x.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m";
    }

    /// <summary>One profile on a flight, stood upright along its direction.</summary>
    static Solid? Profile(RampFlight fl, StairPlacement place, List<(double, double)> profile, string tag)
    {
        var right = fl.Start - fl.Left * (fl.Width / 2);
        var outline = profile.Select(p => place.World(right + fl.Dir * p.Item1, p.Item2)).ToList();
        var span = place.World(fl.Left * fl.Width, 0) - place.World(new Vec2(0, 0), 0);
        return StairBuilder.Oriented(outline, span, tag);
    }

    /// <summary>
    /// The railing path on one side of a ramp, from the first flight's foot to the last's top. On the
    /// side away from a turn it goes round the landing's corners; both ends get the railing's extension.
    /// </summary>
    static List<(Vec2 pt, double z)> RailingPath(RampResolved r, StairPlacement place, StairRailing rail, bool left)
    {
        // The inset is kept between 0 and 0.3 m so the railing never leaves the ramp or crosses
        // its middle.
        double inset = Math.Clamp(rail.Inset, 0.0, 0.3);
        double side = left ? 1.0 : -1.0;
        var turn_left = new Vec2(0.0, place.TurnLeft ? 1.0 : -1.0);
        var path = new List<(Vec2, double)>();
        for (int i = 0; i < r.Flights.Count; i++)
        {
            var fl = r.Flights[i];
            double offset = side * (fl.Width / 2 - inset);
            var lateral = fl.Left * offset;
            path.Add((fl.Start + lateral, fl.Z0));
            path.Add((fl.End + lateral, fl.Z1));
            // At the turn, the outer side goes round the landing at its depth instead of jumping across.
            bool outer = Vec2.Dot(lateral, turn_left) < 0;
            if (outer && i + 1 < r.Flights.Count && r.Spec.Shape is "l" or "u")
            {
                // An L landing is square, as deep as the flight is wide; a U landing is as deep as
                // the set landing length.
                double depth = r.Spec.Shape == "l" ? fl.Width : r.LandingLength;
                var next = r.Flights[i + 1];
                var next_lateral = next.Left * (side * (next.Width / 2 - inset));
                // The path is carried past the flight's end to the landing's far edge, held back
                // by the inset, at the landing height.
                path.Add((fl.End + fl.Dir * (depth - inset) + lateral, fl.Z1));
                if (r.Spec.Shape == "u")
                    path.Add((next.Start + fl.Dir * (depth - inset) + next_lateral, fl.Z1));
            }
        }
        // Each end is pushed outward along its own first or last segment by the extension, at the
        // height of that end, so the extension stays level.
        if (rail.Extension > 0 && path.Count >= 2)
        {
            var first_d = (path[0].Item1 - path[1].Item1).Normalized();
            var last_d = (path[^1].Item1 - path[^2].Item1).Normalized();
            path.Insert(0, (path[0].Item1 + first_d * rail.Extension, path[0].Item2));
            path.Add((path[^1].Item1 + last_d * rail.Extension, path[^1].Item2));
        }
        return path;
    }

    /// <summary>
    /// <para>
    /// The plan of a ramp: the outline of each flight and each landing, and a walking line from a
    /// small mark at its foot to an arrow at its top.
    /// </para>
    /// </summary>
    static List<PlanItem> Plan(RampResolved r, StairPlacement place)
    {
        var items = new List<PlanItem>();
        var path = new List<Vec2>();
        foreach (var fl in r.Flights)
        {
            items.Add(new PlanItem("symbol", true,
                fl.Outline().Select(p => place.World(p)).ToArray(), MaxDetail: 2));
            // The walking line begins a little way up the first flight.
            path.Add(place.World(path.Count == 0
                ? fl.Start + fl.Dir * Math.Min(0.3, fl.Length / 4)
                : fl.Start));
            path.Add(place.World(fl.End));
        }
        foreach (var lz in r.Landings)
            items.Add(new PlanItem("symbol", true, lz.Outline.Select(p => place.World(p)).ToArray(), MaxDetail: 2));
        if (path.Count >= 2)
        {
            items.Add(new PlanItem("symbol", false, path.ToArray(), MaxDetail: 2));
            var tip = path[^1];
            var dir = (path[^1] - path[^2]).Normalized();
            // The arrowhead is at most 0.3 m and shrinks to a quarter of the width on narrow
            // ramps, so a 1.0 m ramp gets 0.25 m.
            double o = Math.Min(0.3, r.Width * 0.25);
            items.Add(new PlanItem("symbol", false,
                new[] { tip - dir * o + dir.Perp * (o / 2), tip, tip - dir * o - dir.Perp * (o / 2) }, MaxDetail: 2));
            var beg = path[0];
            items.Add(new PlanItem("symbol", true, new[]
            {
                beg + new Vec2(0.04, 0), beg + new Vec2(0, 0.04), beg - new Vec2(0.04, 0), beg - new Vec2(0, 0.04),
            }, MaxDetail: 2));
        }
        return items;
    }

    /// <summary>
    /// <para>
    /// The quantities behind the schedule: the ramp as a whole first, then each flight and each
    /// landing, with volumes measured from the built solids.
    /// </para>
    /// </summary>
    public static IEnumerable<QuantitySet> Quantities(Entity ramp, ElementGeometry g, IModelView m)
    {
        if (g == null) yield break;
        // Nothing is scheduled for a ramp that stands on no storey.
        if (Resolve(m, ramp) is not var (r, _, spec)) yield break;

        var parts = new List<QuantitySet>();
        for (int i = 0; i < r.Flights.Count; i++)
        {
            var fl = r.Flights[i];
            parts.Add(new QuantitySet("Qto_RampFlightBaseQuantities", new[]
            {
                new Quantity("Length", fl.Length, "LENGTH"),
                new Quantity("Width", fl.Width, "LENGTH"),
                // A flight has no opening of its own, so its gross and net volumes are the one number.
                new Quantity("GrossVolume", Volume($"flight:{i}"), "VOLUME"),
                new Quantity("NetVolume", Volume($"flight:{i}"), "VOLUME"),
            }, Part: $"flight:{i}", PartName: $"Flight {i + 1}", Material: MaterialOf($"flight:{i}")));
        }
        // Landings are grouped by key so that a landing whose slab came out of several solids
        // still gives one volume.
        foreach (var lz in g.Parts.Where(p => p.Key is { } k && k.StartsWith("landing:", StringComparison.Ordinal))
                                  .GroupBy(p => p.Key))
        {
            double v = lz.Sum(p => Measure.Volume(p.Solid));
            parts.Add(new QuantitySet("Zensaren_RampLandingQuantities", new[]
            {
                new Quantity("GrossVolume", v, "VOLUME"),
                new Quantity("NetVolume", v, "VOLUME"),
            }, Part: lz.Key, PartName: lz.First().Name, Material: MaterialOf(lz.Key!)));
        }

        // The finish area takes each flight's sloped length times its width, plus each landing's
        // plan area; the absolute value makes it independent of the outline's winding.
        double run = r.Flights.Sum(fl => fl.Length * Math.Sqrt(1 + fl.Slope * fl.Slope) * fl.Width)
                   + r.Landings.Sum(l => Math.Abs(Polygon2.SignedArea(l.Outline)));
        double concrete = g.Parts.Where(p => p.Key is { } k && (k.StartsWith("flight:", StringComparison.Ordinal) ||
                                                                k.StartsWith("landing:", StringComparison.Ordinal)))
                                 .Sum(p => Measure.Volume(p.Solid));
        var rail = StairBuilder.RailingOf(ramp, spec);
        // Any other side value than both or none counts as one railing.
        int railings = rail.Sides == "both" ? 2 : rail.Sides == "none" ? 0 : 1;
        yield return new QuantitySet("Zensaren_RampQuantities", new[]
        {
            new Quantity("Width", r.Width, "LENGTH"),
            new Quantity("Height", r.Height, "LENGTH"),
            new Quantity("Slope", r.Slope * 100, "RATIO", "Slope (%)"),
            new Quantity("Length", r.Run, "LENGTH", "Run in plan"),
            new Quantity("NumberOfFlights", r.Flights.Count, "COUNT", "Flights"),
            new Quantity("ConcreteVolume", concrete, "VOLUME", "Concrete"),
            new Quantity("GrossVolume", concrete, "VOLUME"),
            new Quantity("NetVolume", concrete, "VOLUME"),
            new Quantity("FinishArea", run, "AREA", "Finish"),
            new Quantity("RailingLength", r.Flights.Sum(fl => fl.Length * Math.Sqrt(1 + fl.Slope * fl.Slope))
                         * railings, "LENGTH", "Railing"),
        });
        foreach (var q in parts) yield return q;

        double Volume(string key) =>
            g.Parts.Where(p => p.Key == key).Sum(p => Measure.Volume(p.Solid));
        string? MaterialOf(string key) =>
            g.Parts.FirstOrDefault(p => p.Key == key)?.Material
            ?? Zensaren.Platform.Materials.Find(m, spec.Construction.Concrete)?.Id;
    }

    /// <summary>
    /// <para>The opening a ramp needs in the slab above: the box in plan around the parts of its
    /// flights and landings that rise past the headroom under that slab.</para>
    /// </summary>
    public static IReadOnlyList<Vec2>? OpeningContour(IModelView m, Entity ramp, double slabThickness)
    {
        if (Resolve(m, ramp) is not var (r, place, spec)) return null;
        // Anything above this height leaves less than the headroom under the slab above, measured
        // from the ramp's base.
        double limit = r.Height - slabThickness - spec.Rules.Headroom;
        var outline = new List<Vec2>();
        foreach (var fl in r.Flights)
        {
            if (fl.Z1 <= limit) continue;
            // A flight starting below the limit is cut where it crosses it: at slope 0.05 with the
            // limit 0.4 m above the flight's foot, 8 m along. A flat flight is taken whole.
            double start = fl.Z0 >= limit || fl.Slope < 1e-9 ? 0 : (limit - fl.Z0) / fl.Slope;
            var left = fl.Left * (fl.Width / 2);
            outline.AddRange(new[] { fl.Start + fl.Dir * start - left, fl.Start + fl.Dir * start + left,
                                     fl.End - left, fl.End + left });
        }
        foreach (var lz in r.Landings)
            if (lz.Z > limit) outline.AddRange(lz.Outline);
        // With fewer than three points nothing rises past the limit, so no opening is needed.
        if (outline.Count < 3) return null;
        // The opening is the axis-aligned box around the collected points in the ramp's own plan
        // frame, turned into world coordinates only afterwards.
        double x0 = outline.Min(p => p.X), x1 = outline.Max(p => p.X);
        double y0 = outline.Min(p => p.Y), y1 = outline.Max(p => p.Y);
        return [place.World(new Vec2(x0, y0)), place.World(new Vec2(x1, y0)),
                place.World(new Vec2(x1, y1)), place.World(new Vec2(x0, y1))];
    }
}
