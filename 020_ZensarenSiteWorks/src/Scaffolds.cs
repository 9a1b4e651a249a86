using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.SiteWorks.LayoutHelpers;

namespace Zensaren.SiteWorks;

/// <summary>Facade scaffolds: the type's spec, the run along a drawn line or along walls, the bays and
/// lifts laid out on it, its body, its quantities and the figures a preview shows.</summary>
public static class Scaffolds
{
    public const string Class = "ZensarenScaffold";
    public const string TypeClass = "ZensarenScaffoldType";
    public const string Color = "#8a8f98";
    private const string DeckColor = "#b08d57";

    /// <summary>The work top when neither walls nor a height give one.</summary>
    public const double DefaultHeight = 6;

    /// <summary>A scaffold type's knobs: the bay length, the deck width and its gap to the facade, the lift height,
    /// the guardrail over the top deck, the width of a deck board and the anchor spacing along and up.</summary>
    public sealed record ScaffoldSpec(double Bay, double Width, double Gap, double Lift, double Guard, double BoardWidth,
        double AnchorAlong, double AnchorUp);

    /// <summary>A line a scaffold runs along, open or closed.</summary>
    public sealed record ScaffoldLine(IReadOnlyList<Vec2> Points, bool Closed);

    /// <summary>A scaffold laid out: its levels, the run's length along the deck's middle, and its counts.</summary>
    public sealed record ScaffoldLayout(ScaffoldSpec Spec, double Base, double Top, double Length, int Bays, int Lifts,
        int DeckBoards, int Anchors)
    {
        /// <summary>From the base to the top of the guardrail.</summary>
        public double Height => Top - Base + Spec.Guard;
        public double Area => Length * Height;
    }

    /// <summary>Ties each built geometry to its layout, as formwork does, for the quantities.</summary>
    private static readonly ConditionalWeakTable<ElementGeometry, ScaffoldLayout> Built = new();

    public static JsonObject DefaultSpec() => new()
    {
        ["bay"] = 2.57, ["width"] = 0.73, ["gap"] = 0.3, ["lift"] = 2.0, ["guard"] = 1.0, ["boardWidth"] = 0.32,
        ["anchorAlong"] = 4.0, ["anchorUp"] = 4.0,
    };

    /// <summary>The defaults overlaid with what <paramref name="o"/> has of each knob, each with a floor under it.</summary>
    public static ScaffoldSpec Read(JsonObject? o)
    {
        var s = Merge(DefaultSpec(), o);
        return new ScaffoldSpec(Math.Max(0.5, Num(s, "bay", 2.57)), Math.Max(0.3, Num(s, "width", 0.73)), Math.Max(0, Num(s, "gap", 0.3)),
            Math.Max(0.5, Num(s, "lift", 2.0)), Math.Max(0, Num(s, "guard", 1.0)), Math.Max(0.1, Num(s, "boardWidth", 0.32)),
            Math.Max(1, Num(s, "anchorAlong", 4.0)), Math.Max(1, Num(s, "anchorUp", 4.0)));
    }

    /// <summary>The farthest apart two walls' ends may lie and still be followed as one run: a bay.</summary>
    public static double ChordOf(ScaffoldSpec spec) => spec.Bay;

    public static JsonArray PathJson(IReadOnlyList<Vec2> points) =>
        new(points.Select(p => (JsonNode?)new JsonArray(p.X, p.Y)).ToArray());

    public static Entity? TypeOf(IModelView m, Entity e) => Types.Of(m, e, TypeClass);

    /// <summary>The walls the scaffold follows, those still in the model.</summary>
    public static IEnumerable<Entity> WallsOf(IModelView m, Entity e) =>
        (e.Attrs["walls"] as JsonArray ?? []).Select(x => m.Get((string?)x ?? "")).OfType<Entity>().Where(w => w.Class == "IfcWall");

    /// <summary>The outer faces of the walls as one line, starting with the first wall and chaining every wall whose
    /// end lies within the chord of the run's ends; a ring of three walls or more is closed, and turned so that its
    /// outside is the line's left. Null when a wall has no straight faces to follow.</summary>
    public static ScaffoldLine? FromWalls(IReadOnlyList<Entity> walls, IModelView m, IServices services, double chord)
    {
        var runs = new List<(Vec2 A, Vec2 B, double Half)>();
        foreach (var w in walls)
        {
            var faces = ElementFaces.Of(services, w, m);
            if (faces.FirstOrDefault(f => f.Role == "End.Start") is not { } start || faces.FirstOrDefault(f => f.Role == "End.End") is not { } end)
                return null;
            var across = start.Outline.Select(p => p.Xy).ToList();
            runs.Add((start.Centre.Xy, end.Centre.Xy, across.Max(p => across.Max(q => (q - p).Length)) / 2));
        }
        if (runs.Count == 0) return null;
        var chain = new List<(Vec2 A, Vec2 B, double Half)> { runs[0] };
        runs.RemoveAt(0);
        for (var grown = true; grown && runs.Count > 0;)
        {
            grown = false;
            foreach (var r in runs)
            {
                var flip = (r.B, r.A, r.Half);
                if ((r.A - chain[^1].B).Length <= chord) chain.Add(r);
                else if ((r.B - chain[^1].B).Length <= chord) chain.Add(flip);
                else if ((r.B - chain[0].A).Length <= chord) chain.Insert(0, r);
                else if ((r.A - chain[0].A).Length <= chord) chain.Insert(0, flip);
                else continue;
                runs.Remove(r); grown = true; break;
            }
        }
        var closed = chain.Count >= 3 && (chain[^1].B - chain[0].A).Length <= chord;
        // The axis: each joint halfway between the ends that meet there.
        var axis = new List<Vec2> { closed ? (chain[^1].B + chain[0].A) * 0.5 : chain[0].A };
        for (var i = 1; i < chain.Count; i++) axis.Add((chain[i - 1].B + chain[i].A) * 0.5);
        if (!closed) axis.Add(chain[^1].B);
        var half = chain.Select(r => r.Half).ToList();
        // An anticlockwise ring has its outside on the right: walked the other way it is on the left.
        if (closed && Polygon2.SignedArea(axis) > 0)
        {
            axis.Reverse(); axis.Insert(0, axis[^1]); axis.RemoveAt(axis.Count - 1);
            half.Reverse();
        }
        // Each stretch moves out by its own wall's half thickness; the corners are where the moved stretches meet.
        var n = axis.Count;
        var segments = closed ? n : n - 1;
        var lines = Enumerable.Range(0, segments).Select(i =>
        {
            var a = axis[i]; var d = (axis[(i + 1) % n] - a).Normalized();
            return (P: a + d.Perp * half[i], D: d);
        }).ToList();
        var points = new List<Vec2>();
        for (var i = 0; i < n; i++)
        {
            if (!closed && i == 0) { points.Add(lines[0].P); continue; }
            if (!closed && i == n - 1) { points.Add(axis[i] + lines[^1].D.Perp * half[^1]); continue; }
            var (prev, next) = (lines[(i - 1 + segments) % segments], lines[i % segments]);
            points.Add(Polyline2.LineIntersection(prev.P, prev.D, next.P, next.D) ?? next.P);
        }
        return new ScaffoldLine(points, closed);
    }

    /// <summary>The scaffold's line as stored: its points, and whether it closes.</summary>
    private static ScaffoldLine LineOf(Entity e) =>
        new((e.Attrs["path"] as JsonArray ?? []).Select(Args.PointOf).ToList(), e.Attrs["closed"] is JsonValue c && c.TryGetValue(out bool b) && b);

    /// <summary>The levels the scaffold spans: its foot (on the storey, or on the ground where the site has one) and
    /// its top deck (fixed, else the walls' highest top, else its height above the foot).</summary>
    private static (double Base, double Top) Levels(Entity e, IModelView m, IServices services, ScaffoldLine line)
    {
        var foot = Spatial.Base(m, e);
        if (!(e.Attrs["onStorey"] is JsonValue on && on.TryGetValue(out bool onStorey) && onStorey)
            && services.Get<IGround>() is { } ground
            && line.Points.Select(p => ground.ElevationAt(m, p.X, p.Y)).OfType<double>().DefaultIfEmpty(double.NaN).Min() is var g && double.IsFinite(g))
            foot = g + e.Num("baseOffset", 0);
        if (e.NumOrNull("top") is { } top) return (foot, top);
        var walls = WallsOf(m, e).Select(w => Extent(ElementFaces.Of(services, w, m))).OfType<(Vec2[] Outline, double Z0, double Z1)>().ToList();
        return (foot, walls.Count > 0 ? walls.Max(w => w.Z1) : foot + (e.NumOrNull("height") ?? DefaultHeight));
    }

    /// <summary>The counts of a run of the given length, from its foot to its top deck.</summary>
    private static ScaffoldLayout Count(ScaffoldSpec s, double foot, double top, double length, int bays, bool closed)
    {
        var lifts = Math.Max(1, (int)Math.Ceiling((top - foot) / s.Lift - 1e-9));
        var boards = (int)Math.Ceiling(s.Width / s.BoardWidth - 1e-9);
        // Anchors stand in columns along the run (one more on an open run's far end) and rows up it, the first row one
        // anchor spacing above the foot.
        var columns = (int)Math.Ceiling(length / s.AnchorAlong - 1e-9) + (closed ? 0 : 1);
        var rows = Math.Max(1, (int)Math.Floor((top - foot) / s.AnchorUp + 1e-9));
        return new ScaffoldLayout(s, foot, top, length, bays, lifts, bays * lifts * boards, columns * rows);
    }

    public static ElementGeometry Geometry(Entity e, IModelView m, IServices services)
    {
        var spec = Read(TypeOf(m, e)?.Attrs["spec"] as JsonObject);
        var line = LineOf(e);
        if (line.Points.Count < 2) return new([], null, null, ["The scaffold has no line to stand along."]);
        var (foot, top) = Levels(e, m, services, line);
        if (top - foot < 0.1) return new([], null, null, ["The scaffold's work top is not above its foot."]);
        // Left of the line, or right of it: the deck stands the gap away from it.
        var sign = e.Str("side") == "right" ? -1 : 1;
        var closed = line.Closed && line.Points.Count >= 3;
        var inner = Polyline2.Offset(line.Points, sign * spec.Gap, closed);
        var outer = Polyline2.Offset(line.Points, sign * (spec.Gap + spec.Width), closed);
        var middle = Polyline2.Offset(line.Points, sign * (spec.Gap + spec.Width / 2), closed);
        var n = line.Points.Count;
        var parts = new Parts();
        var plan = new List<PlanItem>();
        var layout = Count(spec, foot, top, 0, 0, closed);
        var length = 0.0; var bays = 0;
        for (var i = 0; i < (closed ? n : n - 1); i++)
        {
            var j = (i + 1) % n;
            var run = (middle[j] - middle[i]).Length;
            if (run < 1e-6) continue;
            var count = (int)Math.Ceiling(run / spec.Bay - 1e-9);
            length += run; bays += count;
            plan.Add(new PlanItem("outline", true, [inner[i], inner[j], outer[j], outer[i]]));
            for (var k = 0; k < count; k++)
            {
                Vec2 At(IReadOnlyList<Vec2> l, double t) => l[i] + (l[j] - l[i]) * t;
                var (t0, t1) = ((double)k / count, (double)(k + 1) / count);
                foreach (var l in new[] { inner, outer })
                    parts.Add("standards", "Standards", Color, Prism.Cylinder(At(l, t0), foot, 0.024, top - foot + spec.Guard));
                for (var lift = 1; lift <= layout.Lifts; lift++)
                {
                    var z = foot + (top - foot) * lift / layout.Lifts;
                    parts.Add("decks", "Decks", DeckColor, Prism.ExtrudeFootprint(Polygon2.EnsureCcw([At(inner, t0), At(inner, t1), At(outer, t1), At(outer, t0)]), z - 0.05, 0.05));
                }
                foreach (var rail in new[] { top + spec.Guard / 2, top + spec.Guard })
                    parts.Add("rails", "Guardrails", Color, Prism.SweepBox(At(outer, t0).At(rail), At(outer, t1).At(rail), 0.04, 0.04));
            }
            // An open run's last standards close its last bay.
            if (!closed && j == n - 1)
                foreach (var l in new[] { inner, outer })
                    parts.Add("standards", "Standards", Color, Prism.Cylinder(l[j], foot, 0.024, top - foot + spec.Guard));
        }
        var g = new ElementGeometry(parts.Build(), plan, [.. line.Points]);
        Built.AddOrUpdate(g, Count(spec, foot, top, length, bays, closed));
        return g;
    }

    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry? g, IModelView m)
    {
        if (g is null || !Built.TryGetValue(g, out var l)) yield break;
        yield return new QuantitySet("Zensaren_ScaffoldQuantities",
        [
            new("Length", l.Length, "LENGTH"), new("Height", l.Height, "LENGTH"), new("Area", l.Area, "AREA"),
            new("Bays", l.Bays, "COUNT"), new("Lifts", l.Lifts, "COUNT"), new("DeckBoards", l.DeckBoards, "COUNT", "Deck boards"),
            new("Anchors", l.Anchors, "COUNT"),
        ]);
    }

    /// <summary>The figures of a straight run of the given length up to a work top at the given height.</summary>
    public static JsonObject Preview(JsonObject? spec, double length, double height)
    {
        var s = Read(spec);
        var bays = (int)Math.Ceiling(length / s.Bay - 1e-9);
        var l = Count(s, 0, height, length, bays, false);
        return new JsonObject
        {
            ["bay"] = s.Bay, ["width"] = s.Width, ["bays"] = l.Bays, ["lifts"] = l.Lifts, ["deckBoards"] = l.DeckBoards,
            ["anchors"] = l.Anchors, ["height"] = Math.Round(l.Height, 3), ["area"] = Math.Round(l.Area, 3),
        };
    }
}
