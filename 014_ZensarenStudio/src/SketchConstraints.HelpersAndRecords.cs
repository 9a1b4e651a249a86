using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Geometry.Constraints;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>
/// Keeps the constraints of registered sketches in step with the commands that edit their shapes.
/// </summary>
public static partial class SketchConstraints
{
    internal static bool IsDraft(Entity e) =>
        e is not null && e.Class == "IfcAnnotation" && e.PredefinedType == "DRAFT";

    internal static int SignedVertexCount(Shape s) =>
        s is Polyline p ? p.Pts.Count * (p.Closed ? -1 : 1) : 0;

    internal static (char Axis, int Sign) AxisOf(Vec2 d) =>
        Math.Abs(Math.Abs(d.X) - 1) < 1e-9 ? ('x', Math.Sign(d.X))
        : Math.Abs(Math.Abs(d.Y) - 1) < 1e-9 ? ('y', Math.Sign(d.Y))
        : ('-', 0);

    internal static Vec2 PointArg(JsonNode n) => Args.TryPoint(n) ?? new(0, 0);

    // A referenced shape's point, or null when the reference or its shape is missing.
    private static Vec2? PointAt(int i, ref ShapeArgs a)
    {
        if (i >= a.refs.Count || a.shapeOf(a.refs[i].Shape) is not { } s) return null;
        return PointOf(s, a.refs[i].Part);
    }

    // A referenced line's two points, or null when the reference or its shape is missing.
    private static (Vec2 A, Vec2 B)? SegmentAt(int i, ref ShapeArgs a)
    {
        if (i >= a.refs.Count || a.shapeOf(a.refs[i].Shape) is not { } s) return null;
        return SegmentOf(s, a.refs[i].Part);
    }

    // The perpendicular foot of p on the line through a and b.
    internal static Vec2 Foot(Vec2 p, Vec2 a, Vec2 b)
    {
        var d = b - a;
        var L = Vec2.Dot(d, d);
        // When a and b coincide within 1e-24 on the squared length there is no line to project on,
        // so a is returned rather than dividing by near zero.
        return L < 1e-24 ? a : a + d * (Vec2.Dot(p - a, d) / L);
    }

    // The solver's index of a stored shape's part, or an error naming what it does not have.
    private static int IndexOf(int i, ref SolveArgs a)
    {
        var r = a.s.PointAt(a.refs[i].Shape, a.refs[i].Part);
        return r ??
            throw new CommandException(
                $"„{a.s.Names[a.refs[i].Shape]}” has no point „{a.refs[i].Part}”.");
    }

    private static int EdgeIndexOf(int i, ref SolveArgs a)
    {
        var r = a.s.EntityAt(a.refs[i].Shape, a.refs[i].Part);
        return r ??
            throw new CommandException(
                $"„{a.s.Names[a.refs[i].Shape]}” has no edge „{a.refs[i].Part}”.");
    }

    private static bool HasPoint(int i, ref SolveArgs a) =>
        a.s.PointAt(a.refs[i].Shape, a.refs[i].Part) is not null;

    // A dimension's value, from its formula or its number.
    private static double Num(ref SolveArgs a) =>
        (string?)a.c["formula"] is null && a.c["value"] is null
        ? 0
        : Value(a.c, a.ps());

    // Degrees to radians.
    internal static double Radians(double deg) => deg * Math.PI / 180;

    // Whether two points differ by more than the tolerance.
    internal static bool Differs(Vec2 p, Vec2 q) =>
        Math.Abs(p.X - q.X) > 1e-9 || Math.Abs(p.Y - q.Y) > 1e-9;

    /// <summary>What the follow-ups record about the command that ran.</summary>
    internal sealed class Outcome
    {
        public int DroppedTold, AddedTold, CopiedTold;
        public JsonObject? SketchTold;
        public int Copied { get; set; }
        public Placement2D Transform { get; set; } = null!;
        public IReadOnlyDictionary<string, string> Copies { get; set; } = null!;
        public JsonObject Sketch { get; set; } = null!;
        public List<JsonObject> Dropped { get; } = [];
        public List<string> Added { get; } = [];
        public Dictionary<string, string> Solved { get; } = [];
    }

    internal sealed record LocalSolve(
        SolverSketch S, SolveResult? R, string? Error)
    {
        // Every shape in scope, solved where the solve is consistent and left
        // where the command put it where it is not. Keyed by shape id.
        public Dictionary<string, Shape> Shapes() => S.Order.ToDictionary(
            id => id,
            id => Error is null ? After(S, R!, id) : S.Now[id]);

        // What a constraint's value settled at in the solve, or null where it has none.
        public double? Measured(int stored)
        {
            // A stored constraint may map to no solver entry, giving -1, and a non-finite solve
            // value is reported as null rather than passed on.
            var k = S.Owner.IndexOf(stored);
            return k >= 0 && k < R!.Values.Count && double.IsFinite(R.Values[k])
                ? R.Values[k] : null;
        }

        // What the sketch has left to move, and what the solve found redundant or
        // conflicting, along with the problem when the placement was refused.
        public JsonObject Status()
        {
            // The stored ids of the constraints that own the given entries.
            JsonArray IdsOf(IEnumerable<int> ix) =>
                new(OwnersOf(S, ix).Select(c => (JsonNode?)(string)c["id"]!).ToArray());

            var free = new JsonArray();
            // Free points are listed before free edges, each by its shape id and part name.
            for (var i = 0; i < S.Points.Count; i++)
                if (R!.PointIsFree[i]) free.Add(new JsonObject
                {
                    ["shape"] = S.PointParts[i].Shape,
                    ["part"] = S.PointParts[i].Part,
                });
            for (var i = 0; i < S.Entities.Count; i++)
                if (R!.EntityIsFree[i]) free.Add(new JsonObject
                {
                    ["shape"] = S.EntityParts[i].Shape,
                    ["part"] = S.EntityParts[i].Part,
                });
            var st = new JsonObject
            {
                ["status"] = StatusName(R!.Status),
                ["dof"] = R.DegreesOfFreedom,
                ["freeShapes"] = free,
                ["redundant"] = IdsOf(R.Redundant),
                ["conflicting"] = IdsOf(R.Conflicting),
            };
            // A problem appears only when the placement was refused; the rest of the status is
            // filled in from the solve either way.
            if (Error is not null) st["problem"] = Error;
            return st;
        }
    }

    // The transform a command applied, and the copies it made of its inputs.
    internal sealed record Carry(
        Placement2D T, double Scale, bool Copy,
        IReadOnlyList<string> Inputs, IReadOnlyDictionary<string, string> Copies);

    // What the registered sketches held before the command ran: their shapes, and
    // their stored constraints.
    internal sealed record Snapshot(
        Dictionary<string, Dictionary<string, (Shape, string)>> Shapes,
        Dictionary<string, List<JsonObject>> Constraints);

    private sealed class FollowUp : ICommandFollowUp
    {
        public JsonNode? After(ICommandContext ctx, IEdit edit, string command,
            JsonObject args, JsonNode? result)
        {
            // The snapshot is taken first, so a command that touched no registered sketch gets no
            // remap and only has the report attached.
            var snap = Take(ctx.Model, edit);
            if (snap is not null)
            {
                var o = Report(ctx);
                if (command == "drafting.transform")
                    Remap(ctx, snap, Mode.Transform, CarryOf(args), false);
                else if (command == "element.transform" && o.Transform is { } t)
                    // The committed transform is the one the command actually ran.
                    Remap(ctx, snap, Mode.Transform, new Carry(t, 1,
                        (string?)args["op"] == "copy" ||
                            ((args["copy"] as JsonValue)?.TryGetValue<bool>(out var cp) == true && cp),
                        Args.Ids(args), o.Copies),
                        false);
                else
                    Remap(ctx, snap,
                        Replacing.Contains(command) ? Mode.Reshape : Mode.Geometric,
                        null, command == "element.delete");
            }

            return Attach(ctx, result);
        }
    }

    // Records the transform a move applied and the copies it made, for the follow-up.
    private sealed class TransformWatch : ITransformFollowers
    {
        public object? Before(ICommandContext ctx, IReadOnlySet<string> moving,
            IReadOnlySet<string> selected) => null;

        public void After(ICommandContext ctx, object? state, Placement2D t,
            Placement2D plan, IReadOnlySet<string> moving, IReadOnlySet<string> selected,
            IReadOnlyDictionary<string, string> copies)
        {
            // Models with no elements of this class record nothing, so a move there leaves
            // Transform and Copies unset.
            if (!ctx.Model.OfClass(Class).Any()) return;
            var o = Report(ctx);
            o.Transform = t;
            // The copy map is copied into a new dictionary so the outcome keeps its own entries
            // after the command moves on.
            o.Copies = copies.ToDictionary(kv => kv.Key, kv => kv.Value);
        }
    }

    /// <summary>
    /// The solver's view of a sketch: points and edges indexed by shape id and part name.
    /// </summary>
    internal sealed partial class SolverSketch
    {
        public int? PointAt(string shape, string part) =>
            point.TryGetValue((shape, part), out var i) ? i : null;
        public int? EntityAt(string shape, string part) =>
            entity.TryGetValue((shape, part), out var i) ? i : null;

        // The sketch the solver works on, over this sketch's own lists.
        public Sketch ToSketch() => new(Points, Entities, Constraints);

        // Registers a shape's points and edges under its id and part names.
        public void AddShape(string id, string name, Shape now, Shape start)
        {
            void P(Vec2 p, string part)
            {
                // The index is taken before the add, so it names the slot the point is about to
                // fill; registering the same id and part again points the map at the newer slot.
                point[(id, part)] = Points.Count;
                PointParts.Add((id, part));
                Points.Add(new(p.X, p.Y, false));
            }
            void E(SketchEntity x, string part)
            {
                entity[(id, part)] = Entities.Count;
                EntityParts.Add((id, part));
                Entities.Add(x);
            }

            var first = Points.Count;
            var firstEntity = Entities.Count;
            // Points and edges are laid out from the start shape, while a circle's or arc's radius
            // comes from the current shape when it is still the same kind, so part names stay tied
            // to where the shape began.
            switch (start)
            {
                case Line ln:
                    P(ln.A, "start"); P(ln.B, "end");
                    E(new SketchLine(first, first + 1, false), "whole");
                    break;
                case Polyline pl:
                    for (var i = 0; i < pl.Pts.Count; i++)
                        P(pl.Pts[i], $"vertex:{i}");
                    var n = pl.Pts.Count;
                    // An open polyline with n points gets n - 1 edges, a closed one n, the last
                    // joining vertex n-1 back to vertex 0 through the modulo; e.g. four closed
                    // points give edges 0-1, 1-2, 2-3, 3-0.
                    for (var i = 0; i < (pl.Closed ? n : n - 1); i++)
                        E(new SketchLine(first + i, first + (i + 1) % n, false),
                            $"edge:{i}");
                    break;
                case Circle c:
                    P(c.C, "center");
                    E(new SketchCircle(first, now is Circle rc ? rc.R : c.R, false),
                        "whole");
                    break;
                case Arc a:
                    P(a.C, "center"); P(a.At(a.Start), "start"); P(a.At(a.End), "end");
                    E(new SketchArc(first, first + 1, first + 2,
                        now is Arc ra ? ra.R : a.R, false), "whole");
                    break;
                // Shapes of other kinds register nothing and are left out of Order, Now, Names and
                // Span, so later lookups by their id find no parts.
                default: return;
            }
            Order.Add(id);
            Now[id] = now;
            Names[id] = name;
            // Span records the first point index, the number of points this shape added and the
            // first edge index, so the shape's solved parts can be read back as one block.
            Span[id] = (first, Points.Count - first, firstEntity);
        }
    }
}
