/*
 * Turns a placed downpipe into its built form: tube solids along its chain, a plan disc at the
 * foot and lines for sloping stretches. It also records a Length property, which Quantities
 * prefers over recomputing the length. Marks exposes each downpipe's gutter, outlet and station in
 * view coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

public static partial class Drainage
{
    public static GeometryPart PipePart(string name, string color, Solid solid, string key, IReadOnlyList<Vec3> chain) =>
        new(name, color, solid, null, key)
        {
            Properties = new[] { ("Length", LengthOf(chain).ToString("0.0###", System.Globalization.CultureInfo.InvariantCulture)) },
            PropertySet = "Zensaren_Downpipe",
        };

    /// <summary>The length a part records, if any.</summary>
    public static double? BuiltLength(GeometryPart part) =>
        double.TryParse(part.Properties?.FirstOrDefault(x => x.Item1 == "Length").Item2, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : null;


    /// <summary>A downpipe's tubes, with its foot and any sloping stretches in plan, in its roof's gutter colour.</summary>
    public static ElementGeometry? Geometry(Entity pipe, IModelView m, IServices services)
    {
        // Passing services lets the last leg stop at the terrain rather than the ground floor.
        if (Place(m, pipe, services) is not { } p) return null;
        var solids = PipeSolids(p.Chain, p.Diameter / 2, "downpipe");
        if (solids.Count == 0) return null;
        var foot = p.Chain[^1].Xy;
        // Sixteen points around the foot at half the diameter, which is 0.05 m for a 100 mm pipe.
        var disc = Enumerable.Range(0, 16).Select(i => foot + new Vec2(Math.Cos(i * Math.PI / 8), Math.Sin(i * Math.PI / 8)) * (p.Diameter / 2)).ToArray();
        var plan = new List<PlanItem> { new("symbol", true, disc, 0, 2) };
        // Only stretches that move more than 1 cm in plan are drawn.
        for (int i = 0; i + 1 < p.Chain.Count; i++)
            if ((p.Chain[i + 1].Xy - p.Chain[i].Xy).Length > 0.01)
                plan.Add(new PlanItem("symbol", false, new[] { p.Chain[i].Xy, p.Chain[i + 1].Xy }, 0, 2));
        string color = p.Roof.Str("gutterColor") is { Length: > 0 } gc ? gc : "#6b7178";
        return new ElementGeometry(new[] { PipePart(pipe.Name, color, Openings.Combine(solids, "downpipe"), "downpipe", p.Chain) }, plan, new[] { foot, p.Outlet.Xy });
    }


    // ---- quantities ------------------------------------------------------

    private static IEnumerable<QuantitySet> Quantities(Entity pipe, ElementGeometry? built, IModelView m)
    {
        if (Place(m, pipe) is not { } p) yield break;
        // Quantities place the pipe without services, so the ground is only the floor level, and
        // the length recorded by the built geometry wins when present.
        double length = built?.Parts.Select(BuiltLength).FirstOrDefault(x => x is not null) ?? LengthOf(p.Chain);
        yield return new QuantitySet("Qto_PipeSegmentBaseQuantities", new[]
        {
            new Quantity("Length", length, "LENGTH", $"Downpipe Ø{Math.Round(p.Diameter * 1000)}"),
            new Quantity("OuterSurfaceArea", Math.PI * p.Diameter * length, "AREA", "Outside"),
        });
        // Each inner chain point is a bend, so start, drop end and shoe end give one bend.
        yield return new QuantitySet("Zensaren_DownpipeQuantities", new[] { new Quantity("Bends", Math.Max(0, p.Chain.Count - 2), "COUNT", "Bends") });
    }

    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        foreach (var pipe in c.Model.OfClass(DownpipeClass))
        {
            if (Place(c.Model, pipe) is not { } p) continue;
            // A plan view skips pipes on another storey; a pipe with no storey, or a view with no
            // storeyId, is shown.
            if (c.Kind == "plan" && Spatial.StoreyOf(c.Model, pipe.Id) is { } storey
                && c.View.Str("storeyId") is { } at && at != storey.Id)
                continue;
            var a = c.Map(p.Gutter.A);
            var b = c.Map(p.Gutter.B);
            var o = c.Map(p.Outlet);
            yield return new ViewMark(pipe.Id + ":gutter")
            {
                Data = new JsonObject
                {
                    ["a"] = new JsonArray(Math.Round(a.X, 5), Math.Round(a.Y, 5)),
                    ["b"] = new JsonArray(Math.Round(b.X, 5), Math.Round(b.Y, 5)),
                    ["outlet"] = new JsonArray(Math.Round(o.X, 5), Math.Round(o.Y, 5)),
                    ["length"] = Math.Round(p.Gutter.Length, 5),
                    ["station"] = Math.Round(p.Station, 5),
                },
                Snaps = { o },
            };
        }
    }
}
