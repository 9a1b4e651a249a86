using System.Text.Json.Nodes;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Geometry.Constraints;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>
/// The solve of a sketch: its shapes and constraints put to the geometric solver, and
/// the solved shapes read back.
/// </summary>
public static partial class SketchConstraints
{
    /// <summary>A constraint's references and how a referenced shape is found.</summary>
    private struct ShapeArgs
    {
        public List<(string Shape, string Part)> refs;
        public Func<string, Shape?> shapeOf;
    }

    /// <summary>A constraint being solved: the solver's sketch, the constraint, its references
    /// and the sketch's parameters, read when a value needs them.</summary>
    private struct SolveArgs
    {
        public SolverSketch s;
        public JsonObject c;
        public List<(string Shape, string Part)> refs;
        public Func<IReadOnlyDictionary<string, double>> ps;
    }

    /// <summary>Whether an entity is a drafted shape (the predicate of <see cref="Take"/>).</summary>
    private static bool IsExistingDraft(Entity? e) => e is not null && IsDraft(e);

    /// <summary>Two shapes pair up point for point: the same kind with as many points.</summary>
    private static bool Pairs(Shape a, Shape b) => a.GetType() == b.GetType() && PointCount(a) == PointCount(b);

    /// <summary>The number of point places of a shape.</summary>
    private static int PointCount(Shape s) => PointParts(s).Count();

    /// <summary>Every straight edge of a shape with its two ends.</summary>
    private static IEnumerable<(string sub, Vec2 a, Vec2 b)> EdgeSegments(Shape s) =>
        EdgeParts(s).Select(p => (p, SegmentOf(s, p))).Where(x => x.Item2 is not null)
            .Select(x => (x.p, x.Item2!.Value.A, x.Item2!.Value.B));

    /// <summary>A point from JSON, the origin where there is none.</summary>
    private static Vec2 V2(JsonNode? n) => n is null ? new Vec2(0, 0) : PointArg(n);

    /// <summary>The view axis a direction lies on (x, y or '-') and its sign along it.</summary>
    private static (char Letter, int Sign) AxisOfNormalized(Vec2 d) => AxisOf(d.Length > 0 ? d * (1 / d.Length) : d);

    /// <summary>What a reference class letter is called in a message.</summary>
    private static string Noun(char k) => k switch
    {
        'P' => "a point",
        'L' => "a line",
        'C' => "a circle or an arc",
        _ => "a whole polyline",
    };

    /// <summary>Whether an end is the end of a line ('L') or an arc ('C'); null for a polyline's
    /// corner, or a place that is no end.</summary>
    private static char? ClassifyPart(Shape s, string part) => (s, part) switch
    {
        (Line, "start" or "end") => 'L',
        (Arc, "start" or "end") => 'C',
        (Polyline { Closed: false } p, _) when part == "vertex:0" || part == $"vertex:{p.Pts.Count - 1}" => 'L',
        _ => null,
    };

    /// <summary>Tangent end to end joins an end of a line, an arc or an open polyline to another,
    /// one of them an arc.</summary>
    private static void CheckTangentEnds(IModelView m, List<(string shape, string part, RefKind kind)> items)
    {
        var curves = items.Select(f => Drafts.ShapeOf(m.Get(f.shape)!) is { } s ? ClassifyPart(s, f.part) : null).ToList();
        if (curves.Any(x => x == null)) throw new CommandException(TangentCorner);
        if (curves.All(x => x == 'L'))
            throw new CommandException("Tangent end to end needs an arc: two straight ends meeting tangent make one straight line (use coincident and parallel).");
    }

    /// <summary>The place of a carried dimension: its offset grows with the scale and turns side
    /// under a mirror, and a radius' or a diameter's angle turns with the transform.</summary>
    private static void CarryPlace(JsonObject from, JsonObject to, Func<string, Shape?> was, Func<string, Shape?> now,
        Placement2D t, double scale)
    {
        if (from["place"] is not JsonObject place) return;
        var kept = (JsonObject)place.DeepClone();
        var angleKind = (string?)to["kind"] == "angle";
        if (Json.Number(place["offset"]) is { } off)
            kept["offset"] = Math.Round(off * (angleKind ? scale : scale * (t.Mirrored ? -1 : 1)), 9);
        if (Json.Number(place["angle"]) is { } a)
            kept["angle"] = Angle(t.Angle(Radians(a)) * 180 / Math.PI);
        to["place"] = kept;
    }

    /// <summary>The solver's sketch of a view: the shapes the constraints reach (from
    /// <paramref name="scope"/> where given), with the edited shapes laid out where they stood
    /// before the edit, and the constraints whose shapes are all in it.</summary>
    private static SolverSketch Build(IModelView m, IReadOnlyList<JsonObject> constraints, IEnumerable<string>? scope,
        IReadOnlyDictionary<string, Shape>? editedFrom, string viewId)
    {
        Shape? shapeOf(string id) => m.Get(id) is { } e && IsDraft(e) && e.Attrs["hatch"] is null ? Drafts.ShapeOf(e) : null;
        var ids = new List<string>();
        if (scope is null)
            ids.AddRange(constraints.SelectMany(c => Refs(c).Select(r => r.Shape)).Distinct());
        else
        {
            ids.AddRange(scope);
            // The shapes tied to the scope through the constraints, grown until none is added.
            for (var grew = true; grew;)
            {
                grew = false;
                foreach (var c in constraints)
                {
                    var refs = Refs(c).Select(r => r.Shape).ToList();
                    if (!refs.Any(ids.Contains)) continue;
                    foreach (var id in refs.Where(id => !ids.Contains(id))) { ids.Add(id); grew = true; }
                }
            }
        }
        var sketch = new SolverSketch();
        foreach (var id in ids)
        {
            if (shapeOf(id) is not { } now) continue;
            var start = editedFrom is not null && editedFrom.TryGetValue(id, out var before) && Pairs(before, now) ? before : now;
            sketch.AddShape(id, m.Get(id)!.Name, now, start);
        }
        IReadOnlyDictionary<string, double>? ps = null;
        foreach (var c in constraints)
        {
            if (Refs(c).Any(r => !sketch.Now.ContainsKey(r.Shape))) continue;
            int item = sketch.Stored.Count;
            sketch.Stored.Add(c);
            foreach (var built in Translate(sketch, c, () => ps ??= ParamsOf(m, viewId)))
            {
                sketch.Constraints.Add(built);
                sketch.Owner.Add(item);
            }
        }
        return sketch;
    }

    /// <summary>A stored constraint as the solver's constraints, per its kind and its references.</summary>
    private static IEnumerable<SketchConstraint> Translate(SolverSketch s, JsonObject c,
        Func<IReadOnlyDictionary<string, double>> ps)
    {
        var a = new SolveArgs { s = s, c = c, refs = Refs(c).ToList(), ps = ps };
        var n = a.refs.Count;
        var driving = c["driving"] is not JsonValue d || !d.TryGetValue<bool>(out var dv) || dv;
        bool isPoint(int i) => HasPoint(i, ref a);
        bool isLine(int i) => !isPoint(i) && s.EntityAt(a.refs[i].Shape, a.refs[i].Part) is { } k && s.Entities[k] is SketchLine;
        var list = new List<SketchConstraint>();
        switch ((string?)c["kind"])
        {
            case "coincident": list.Add(SketchConstraint.Coincident(IndexOf(0, ref a), IndexOf(1, ref a))); break;
            case "pointOn": list.Add(SketchConstraint.PointOn(IndexOf(0, ref a), EdgeIndexOf(1, ref a))); break;
            case "horizontal":
                list.Add(n == 1 ? SketchConstraint.Horizontal(EdgeIndexOf(0, ref a))
                    : SketchConstraint.HorizontalPoints(IndexOf(0, ref a), IndexOf(1, ref a))); break;
            case "vertical":
                list.Add(n == 1 ? SketchConstraint.Vertical(EdgeIndexOf(0, ref a))
                    : SketchConstraint.VerticalPoints(IndexOf(0, ref a), IndexOf(1, ref a))); break;
            case "parallel": list.Add(SketchConstraint.Parallel(EdgeIndexOf(0, ref a), EdgeIndexOf(1, ref a))); break;
            case "perpendicular": list.Add(SketchConstraint.Perpendicular(EdgeIndexOf(0, ref a), EdgeIndexOf(1, ref a))); break;
            case "tangent" when isPoint(0):
                list.Add(SketchConstraint.TangentAt(EndEntity(s, a.refs[0]), IndexOf(0, ref a), EndEntity(s, a.refs[1]), IndexOf(1, ref a)));
                break;
            case "tangent": list.Add(SketchConstraint.Tangent(EdgeIndexOf(0, ref a), EdgeIndexOf(1, ref a))); break;
            case "equal": list.Add(SketchConstraint.Equal(EdgeIndexOf(0, ref a), EdgeIndexOf(1, ref a))); break;
            case "symmetric":
                list.Add(isPoint(2) ? SketchConstraint.SymmetricAboutPoint(IndexOf(0, ref a), IndexOf(1, ref a), IndexOf(2, ref a))
                    : SketchConstraint.Symmetric(IndexOf(0, ref a), IndexOf(1, ref a), EdgeIndexOf(2, ref a))); break;
            case "midpoint": list.Add(SketchConstraint.Midpoint(IndexOf(0, ref a), EdgeIndexOf(1, ref a))); break;
            case "fix":
                if (isPoint(0)) list.Add(SketchConstraint.FixPoint(IndexOf(0, ref a)));
                else if (s.EntityAt(a.refs[0].Shape, a.refs[0].Part) is { } fe) list.Add(SketchConstraint.FixEntity(fe));
                else
                {
                    // A whole polyline is held by all its corners.
                    var (first, count, _) = s.Span[a.refs[0].Shape];
                    for (var k = 0; k < count; k++) list.Add(SketchConstraint.FixPoint(first + k));
                }
                break;
            case "distanceX" or "distanceY":
            {
                var x = (string?)c["kind"] == "distanceX";
                var v = Num(ref a);
                list.Add(n == 2 ? (x ? SketchConstraint.DistanceX(IndexOf(0, ref a), IndexOf(1, ref a), v, driving)
                                     : SketchConstraint.DistanceY(IndexOf(0, ref a), IndexOf(1, ref a), v, driving))
                    : isPoint(0) ? (x ? SketchConstraint.DistanceXFromOrigin(IndexOf(0, ref a), v, driving)
                                      : SketchConstraint.DistanceYFromOrigin(IndexOf(0, ref a), v, driving))
                    : x ? SketchConstraint.DistanceXOfLine(EdgeIndexOf(0, ref a), v, driving)
                        : SketchConstraint.DistanceYOfLine(EdgeIndexOf(0, ref a), v, driving));
                break;
            }
            case "distance":
            {
                var v = Num(ref a);
                list.Add(n == 1 ? SketchConstraint.Length(EdgeIndexOf(0, ref a), v, driving)
                    : isLine(1) ? SketchConstraint.DistancePointLine(IndexOf(0, ref a), EdgeIndexOf(1, ref a), v, driving)
                    : SketchConstraint.Distance(IndexOf(0, ref a), IndexOf(1, ref a), v, driving));
                break;
            }
            case "radius": list.Add(SketchConstraint.Radius(EdgeIndexOf(0, ref a), Num(ref a), driving)); break;
            case "diameter": list.Add(SketchConstraint.Diameter(EdgeIndexOf(0, ref a), Num(ref a), driving)); break;
            case "angle":
            {
                var v = Radians(Num(ref a));
                list.Add(n == 1 ? SketchConstraint.AngleToX(EdgeIndexOf(0, ref a), v, driving)
                    : SketchConstraint.Angle(EdgeIndexOf(0, ref a), EdgeIndexOf(1, ref a), v, driving));
                break;
            }
        }
        return list;
    }

    /// <summary>The edge an end point belongs to: a line's or an arc's own, or the first or the last
    /// edge of an open polyline.</summary>
    private static int EndEntity(SolverSketch s, (string Shape, string Part) r)
    {
        var part = s.Now[r.Shape] is Polyline p
            ? (r.Part == "vertex:0" ? "edge:0" : $"edge:{p.Pts.Count - 2}")
            : "whole";
        return s.EntityAt(r.Shape, part)
            ?? throw new CommandException($"„{s.Names[r.Shape]}” has no end „{r.Part}”.");
    }

    /// <summary>Solves the sketch, pulling the goals' points toward where they were asked to go.</summary>
    private static SolveResult Run(SolverSketch s, IReadOnlyList<DragGoal> goals) =>
        SketchSolver.Solve(s.ToSketch(), new SolverOptions { DragGoals = goals });

    /// <summary>Why a solve failed, naming the constraints in conflict where the solver finds them.</summary>
    private static string Failure(SolverSketch s, SolveResult r) =>
        r.Status == SolveStatus.Conflicting
            ? (r.Conflicting.Count > 0
                ? $"The sketch's constraints contradict each other ({Named(s, r.Conflicting)})."
                : "The sketch's constraints contradict each other.")
            : "The sketch's constraints could not be solved.";

    /// <summary>The stored constraints that the given solver constraints were built from, once each.</summary>
    private static List<JsonObject> OwnersOf(SolverSketch s, IEnumerable<int> ix) =>
        [.. ix.Where(i => i >= 0 && i < s.Owner.Count).Select(i => s.Owner[i]).Distinct().Select(k => s.Stored[k])];

    /// <summary>The kinds of the stored constraints behind the given solver constraints, for a message.</summary>
    private static string Named(SolverSketch s, IEnumerable<int> ix) =>
        string.Join(", ", OwnersOf(s, ix).Select(c => Label((string?)c["kind"] ?? "")).Distinct());

    /// <summary>A shape as the solve leaves it, read from its block of solved points and radius.</summary>
    private static Shape After(SolverSketch s, SolveResult r, string id)
    {
        var (first, count, entity) = s.Span[id];
        Vec2 P(int k) => new(r.Points[first + k].X, r.Points[first + k].Y);
        double Radius() => entity < r.Radii.Count ? r.Radii[entity] : 0;
        switch (s.Now[id])
        {
            case Line: return new Line(P(0), P(1));
            case Polyline pl: return new Polyline([.. Enumerable.Range(0, count).Select(P)], pl.Closed);
            case Circle: return new Circle(P(0), Radius());
            case Arc:
            {
                var c = P(0);
                var (ps, pe) = (P(1) - c, P(2) - c);
                return new Arc(c, Radius(), Math.Atan2(ps.Y, ps.X), Math.Atan2(pe.Y, pe.X));
            }
            default: return s.Now[id];
        }
    }

    /// <summary>Whether a solved shape stands elsewhere than the stored one.</summary>
    private static bool Moved(Shape after, Shape now) =>
        after.GetType() != now.GetType()
        || PointParts(now).Any(p => PointOf(after, p) is not { } a || PointOf(now, p) is not { } b || Differs(a, b))
        || Math.Abs(Radius(after) - Radius(now)) > 1e-9;
}
