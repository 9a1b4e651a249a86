using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Analysis;

namespace Zensaren.Analysis;

/// <summary>Ebenes Flächenstück eines Dachs.</summary>
public sealed class RoofPlane
{
    /// <summary>Rand in Weltkoordinaten.</summary>
    public required IReadOnlyList<Vec3> Outline { get; init; }
    public required Vec3 Normal { get; init; }
    public required List<Vec2> Plan { get; init; }

    /// <summary>Neigung gegen die Horizontale [°].</summary>
    public double Slope => double.Acos(Math.Clamp(Normal.Z, -1, 1)) * 180.0 / Math.PI;
    /// <summary>Richtung des Gefälles, im Grundriss (Einheit).</summary>
    public Vec2 Downslope { get { var g = new Vec2(Normal.X, Normal.Y); return g.Length > 1e-9 ? g * (1.0 / g.Length) : default; } }
    public double PlanArea => Math.Abs(Polygon2.SignedArea(Plan));

    /// <summary>Höhe der Ebene über einem Punkt des Grundrisses.</summary>
    public double ZAt(Vec2 p) { var o = Outline[0]; return o.Z - (Normal.X * (p.X - o.X) + Normal.Y * (p.Y - o.Y)) / Normal.Z; }
    /// <summary>Hebt einen Grundrisspunkt aufs Dach.</summary>
    public Vec3 Lift(Vec2 p) => p.At(ZAt(p));

    public static RoofPlane? Of(IReadOnlyList<Vec3> pts)
    {
        if (pts.Count < 3) return null;
        var n = VecMath.NewellNormal(pts.ToList());
        if (n.Length < 1e-12) return null;
        n = n.Normalized();
        // Flip so every plane faces up; Slope and Downslope then do not depend on the winding of
        // the outline.
        if (n.Z < 0) n = -n;
        // A normal with almost no upward part is a wall; it also keeps ZAt from dividing by a
        // near-zero Normal.Z.
        if (n.Z < 1e-6) return null;                                                // Wand, nicht Dach
        var plan = Polygon2.EnsureCcw(pts.Select(p => p.Xy).ToList()).ToList();
        // Rejects outlines whose plan area is almost zero, such as vertical or degenerate faces.
        if (Math.Abs(Polygon2.SignedArea(plan)) < 1e-6) return null;
        return new RoofPlane { Outline = pts, Normal = n, Plan = plan };
    }
}

/// <summary>
/// Ein Dach — Name, Geschoss und seine ebenen Flächenstücke.
/// </summary>
public sealed class RoofSurface
{
    /// <summary>Unter diesem Gefälle gilt die Fläche als waagerecht.</summary>
    public const double FlatBelow = 5.0;

    public required string SourceId { get; init; }
    public required string Name { get; init; }
    public string? StoreyId { get; init; }
    public required List<RoofPlane> Planes { get; init; }
    /// <summary>Die Fläche stammt aus einer waagerechten Decke, über der nichts liegt.</summary>
    public bool Floor { get; init; }

    /// <summary>Die Dachform — aus dem Gefälle und der Richtung des Gefälles.</summary>
    public string Shape
    {
        get
        {
            // Planes under FlatBelow degrees are ignored, so a pitched roof with a level strip
            // still counts as mono or duo.
            var sloped = Planes.Where(p => p.Slope >= FlatBelow).ToList();
            if (sloped.Count == 0) return "flat";
            // Mono when every sloped plane falls almost the same way as the first, within about
            // 8°.
            if (sloped.All(p => Vec2.Dot(p.Downslope, sloped[0].Downslope) > 0.99)) return "mono";
            // Duo needs exactly two sloped planes falling in nearly opposite directions, within
            // about 25° of opposite.
            if (sloped.Count == 2 && Vec2.Dot(sloped[0].Downslope, sloped[1].Downslope) < -0.9) return "duo";
            return "other";
        }
    }
}

/// <summary>Bildet die Dachflächen des Modells.</summary>
public static class RoofSurfaces
{
    public static List<RoofSurface> Of(AnalyticalModel model, IModelView m)
    {
        var result = new List<RoofSurface>();
        string Named(string id, string? fallback) => m.Get(id)?.Name is { Length: > 0 } v ? v : fallback ?? id;

        foreach (var r in model.Roofs)
        {
            var ps = r.Planes.Select(RoofPlane.Of).OfType<RoofPlane>().ToList();
            if (ps.Count > 0)
                result.Add(new RoofSurface
                {
                    SourceId = r.SourceId,
                    Name = r.Name ?? Named(r.SourceId, null),
                    StoreyId = r.StoreyId ?? Spatial.StoreyOf(m, r.SourceId)?.Id,
                    Planes = ps
                });
        }

        // Platten eines IfcRoof — die Höhe folgt aus Z und dem Gefälle
        foreach (var g in model.Shells
            .Select(s => s.Source)
            .Where(s => s.IfcClass == "IfcRoof" && s.Kind == "slab" && s.Outline is { Count: >= 3 })
            .Distinct()
            .GroupBy(s => s.SourceId))
        {
            // Slab outlines are flat in plan; each corner is lifted to Z plus the gradient dotted
            // with its plan point, so a gradient of (0.1, 0) raises a corner at x = 4 by 0.4.
            var ps = g.Select(s => RoofPlane.Of(s.Outline!.Select(p => p.At(s.Z + Vec2.Dot(s.Gradient, p))).ToList()))
                      .OfType<RoofPlane>().ToList();
            if (ps.Count > 0)
                result.Add(new RoofSurface
                {
                    SourceId = g.Key,
                    Name = Named(g.Key, g.First().Name),
                    StoreyId = g.First().StoreyId,
                    Planes = ps
                });
        }

        // Taken before the flat slabs are added, so only pitched and IfcRoof planes can cover a
        // slab here.
        var all = result.SelectMany(s => s.Planes).ToList();

        // Flachdächer — waagerechte Flächen aus Decken
        var slabs = model.Shells.Select(s => s.Source)
            .Where(s => s.Kind == "slab" && s.Outline is { Count: >= 3 }).Distinct().ToList();

        // Starts from the lowest storey elevation, or the lowest node if that lies higher; slabs
        // within 0.3 of this level are not treated as roofs.
        var top = model.Storeys.Count > 0 ? model.Storeys.Min(s => s.Num("elevation", 0)) : double.NegativeInfinity;
        if (model.Nodes.Count > 0) top = Math.Max(top, model.Nodes.Min(n => n.At.Z));

        foreach (var g in model.Shells.Where(s => s.Source.Kind == "slab" && s.Source.IfcClass != "IfcRoof"
                                                  && s.Source.Gradient.Length < 1e-9)
                        .GroupBy(s => s.Source.SourceId))
        {
            var low = new List<RoofPlane>();
            foreach (var s in g)
            {
                var p = RoofPlane.Of(s.Nodes.Select(n => n.At).ToList());
                if (p is null) continue;
                var z = p.Outline[0].Z;
                if (z <= top + 0.3) continue;                                   // Decken auf der untersten Höhe sind kein Dach
                // liegt über der Decke ein Dach oder eine andere Decke, ist sie kein Dach
                var at = Polygon2.InteriorPoint(p.Plan);
                // Probes one interior point only, so a slab partly covered by a higher plane
                // counts as covered or open depending on where that point falls.
                if (all.Any(c => Polygon2.Contains(c.Plan, at) && c.ZAt(at) > z + 0.05)) continue;
                // Other slabs are compared through their own outline and gradient; the slab's own
                // group is skipped so it cannot cover itself.
                if (slabs.Any(s2 => s2.SourceId != g.Key && Polygon2.Contains(s2.Outline!, at)
                                    && s2.Z + Vec2.Dot(s2.Gradient, at) > z + 0.05)) continue;
                low.Add(p);
            }
            if (low.Count > 0)
                result.Add(new RoofSurface
                {
                    SourceId = g.Key,
                    Name = Named(g.Key, g.First().Source.Name),
                    StoreyId = g.First().Source.StoreyId,
                    Planes = low,
                    Floor = true
                });
        }

        return result;
    }
}
