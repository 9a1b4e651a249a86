using Zensaren.Alignments;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Mat = Zensaren.Platform.Materials;

namespace Zensaren.Civil;

/// <summary>The wall's element geometry, its plan lines and its cross-section.</summary>
public static partial class BatteredWalls
{
    /// <summary>The wall as an element: one solid, or one per part where it was
    /// split, with its plan lines, its two ends and its notes.</summary>
    public static ElementGeometry Geometry(Entity e, IModelView m, IServices services)
    {
        Built b = Build(e, m, services.Get<ISolidBooleans>());
        Solid? wall = b.Solid;
        if (wall is null || wall.Faces.Length == 0)
            return new ElementGeometry([], null, null, ["The retaining wall could not be built."]);
        // The material's colour when one is on the wall, else concrete grey.
        string? mat = e.Str("material");
        string colour = mat is not null ? Mat.ColorOf(m, mat) : "#a8a8a8";
        // A wall with one part or none comes back as a single solid keyed "wall".
        List<GeometryPart> parts = b.Parts.Count <= 1
            ? [new GeometryPart("Retaining wall", colour, wall, mat, "wall")]
            : [.. b.Parts.Select(p => new GeometryPart(p.Name, colour, p.Solid, mat, p.Key))];
        IEnumerable<Vec2> path = b.Legs.Select(g => g.A).Append(b.Legs[^1].B);
        List<Vec2> ends = [.. path];
        return new ElementGeometry(parts, Plan(e, b), [ends[0], ends[^1]], b.Notes.Count > 0 ? b.Notes : null);
    }

    /// <summary>One line along the whole wall at the offset <paramref name="w"/>
    /// gives: through each corner's crossing of that line, through the stations
    /// the stem is sampled at, and out to each free end as it is cut.</summary>
    static List<Vec2> Along(Built b, string key, Func<Leg, double, double> w, string level = "crown")
    {
        var pts = new List<Vec2>();
        foreach (Leg g in b.Legs)
        {
            Corner? cA = g.StartCorner ? b.Corners[g.Index - 1] : null, cB = g.EndCorner ? b.Corners[g.Index] : null;
            if (cA is not null && cA.Crossings.TryGetValue(key, out Vec2 ca))
            {
                // A crossing equal to the point before it is not repeated.
                if (pts.Count == 0 || (pts[^1] - ca).Length > 1e-9) pts.Add(ca);
            }
            else pts.Add(FreeEnd(g, false, w, level));
            foreach (double x in AllSamples(g, b.Pieces.Warps))
                if ((cA is not null || x >= Cut(g, false, w, level) - 1e-12) &&
                    (cB is not null || x <= Cut(g, true, w, level) + 1e-12))
                    pts.Add(g.P2(x, w(g, x)));
            if (cB is not null && cB.Crossings.TryGetValue(key, out Vec2 cbv))
                pts.Add(cbv);
            else pts.Add(FreeEnd(g, true, w, level));
        }
        var o = new List<Vec2>();
        foreach (Vec2 p in pts) if (o.Count == 0 || (o[^1] - p).Length > 1e-9) o.Add(p);
        return o;
    }

    /// <summary>The station a line at the offset <paramref name="w"/> gives ends
    /// at, where a shaped free end cuts it at the given level.</summary>
    static double Cut(Leg g, bool atEnd, Func<Leg, double, double> w, string level)
    {
        double x = atEnd ? g.L : 0;
        if (!g.Shaped(atEnd)) return x;
        double s = atEnd ? 1 : -1;
        (double lean, double turn) = atEnd ? (g.EndLean, g.EndTurn) : (g.StartLean, g.StartTurn);
        double top = atEnd ? g.Z1 : g.Z0;
        double reach = level switch
        {
            "base" => (top - g.Zf) * lean,
            "foot" => (top - g.Zf) * lean + FootSpare(g, atEnd),
            _ => 0,
        };
        double c = x;
        // The cut station depends on the offset at that station, so four fixed-point steps settle
        // it. With a constant offset one step is exact.
        for (int k = 0; k < 4; k++) c = x + s * (w(g, Math.Clamp(c, 0, g.L)) * turn + reach);
        return c;
    }

    static Vec2 FreeEnd(Leg g, bool atEnd, Func<Leg, double, double> w, string level)
    {
        double x = Cut(g, atEnd, w, level);
        return g.P2(x, w(g, Math.Clamp(x, 0, g.L)));
    }

    /// <summary>The wall's plan lines: the crown as a cut outline, the stem's foot
    /// on each battered side, the footing's outline, the joints and the feet of
    /// leaning free ends.</summary>
    static List<PlanItem> Plan(Entity e, Built b)
    {
        List<Vec2> crownF = Along(b, "crownF", (g, _) => -g.T / 2, "crown");
        List<Vec2> crownB = Along(b, "crownB", (g, _) => g.T / 2, "crown");
        var plan = new List<PlanItem> { new("cut", true,
            [.. crownF, .. ((IEnumerable<Vec2>)crownB).Reverse()]) };
        // A stem foot line is drawn only where some leg has a batter on that side.
        if (b.Legs.Any(g => g.Kf0 > 0 || g.Kf1 > 0))
            plan.Add(new("outline", false, Along(b, "baseF", (g, x) => g.WF(x, g.Zf), "base")));
        if (b.Legs.Any(g => g.Kb0 > 0 || g.Kb1 > 0))
            plan.Add(new("dashed", false, Along(b, "baseB", (g, x) => g.WB(x, g.Zf), "base")));
        if (b.Legs.Any(g => g.Footing))
        {
            List<Vec2> footF = Along(b, "footF", (g, _) => g.Fa, "foot"), footB = Along(b, "footB", (g, _) => g.Fb, "foot");
            plan.Add(new("dashed", true, [.. footF, .. ((IEnumerable<Vec2>)footB).Reverse()]));
        }
        foreach ((Leg g, double x) in JointPlaces(e, b.Legs))
            plan.Add(new("cut", false, [g.P2(x, -g.T / 2), g.P2(x, g.T / 2)]));
        // Each leaning free end's foot, from face to face.
        foreach ((Leg g, bool atEnd) in new[] { (b.Legs[0], false), (b.Legs[^1], true) })
            if (g.Shaped(atEnd) && (atEnd ? g.EndLean : g.StartLean) > 1e-9)
                plan.Add(new("outline", false,
                    [FreeEnd(g, atEnd, (l, x) => l.WF(x, l.Zf), "base"), FreeEnd(g, atEnd, (l, x) => l.WB(x, l.Zf), "base")]));
        return plan;
    }

    /// <summary>The wall's cross-section at a station, as one outline with the
    /// high side to the left, and its rightmost and leftmost offsets.</summary>
    public static (IReadOnlyList<SectionPart>, double, double) SectionAt(IModelView m, Entity e, double station)
    {
        List<Leg> legs = Resolve(m, e).Item1;
        CorridorSpec spec = CorridorSpec.Of(e);
        Chain chain = new(Chain.Clean(RetainingWalls.Path(e), null).Item1, spec.StationStart);
        if (legs.Count == 0) return (Array.Empty<SectionPart>(), 0, 0);
        // A station off the path falls onto the first or last leg, clamped to its ends.
        int i = Math.Clamp(chain.SegmentAt(station), 0, legs.Count - 1);
        Leg g = legs[i];
        double x = Math.Clamp(station - chain.StationOf(i), 0, g.L);
        double top = g.Top(x);
        var ring = new List<Vec2>();
        if (g.Footing)
        {
            ring.Add(new Vec2(g.Fa, g.Bottom));
            if (g.KeyA is { } ka && g.KeyB is { } kb)
            {
                ring.Add(new Vec2(ka, g.Bottom));
                ring.Add(new Vec2(ka, g.KeyBottom));
                ring.Add(new Vec2(kb, g.KeyBottom));
                ring.Add(new Vec2(kb, g.Bottom));
            }
            ring.Add(new Vec2(g.Fb, g.Bottom));
            ring.Add(new Vec2(g.Fb, g.Zf));
        }
        ring.Add(new Vec2(g.WB(x, g.Zf), g.Zf));
        ring.Add(new Vec2(g.T / 2, top));
        ring.Add(new Vec2(-g.T / 2, top));
        ring.Add(new Vec2(g.WF(x, g.Zf), g.Zf));
        if (g.Footing) ring.Add(new Vec2(g.Fa, g.Zf));
        var pts = new List<Vec2>();
        foreach (Vec2 p in ring) if (pts.Count == 0 || (pts[^1] - p).Length > 1e-9) pts.Add(p);
        // The ring closes on itself, so a last point equal to the first is dropped.
        if (pts.Count > 1 && (pts[0] - pts[^1]).Length <= 1e-9) pts.RemoveAt(pts.Count - 1);
        List<Vec2> outline = RetainingWalls.Of(e).HighOnLeft
            ? pts
            : ((IEnumerable<Vec2>)pts).Reverse().Select(p => new Vec2(-p.X, p.Y)).ToList();
        return (new[] { new SectionPart("wall", outline) }, outline.Max(p => p.X), outline.Min(p => p.X));
    }
}
