/*
 * Solves the constraint sketch of a drafting view and applies or reports the result. Solve builds
 * a solver sketch from a view's constraint list and turns shapes edited since then into point
 * goals. It runs the solver and writes the moved shapes back to the model through WriteBack, or
 * refuses or reports what the constraints block. The dragSketch command and dragPreview query go
 * through DragArgs and Drag to solve a single point goal, then either write the moved shapes back
 * or return them as JSON. StatusOf solves without goals and reports status, freedoms, redundant
 * and conflicting constraints and dimension values for the sketchStatus query.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Geometry.Constraints;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>
/// The dimensional and geometric constraints between the drafted shapes of a
/// sketch view: solving them, reporting their state and dragging a point
/// while they hold.
/// </summary>
public static partial class SketchConstraints
{
    /// <summary>
    /// Every relation name a stored constraint may carry; Patterns has an entry for each of these
    /// 17 names.
    /// </summary>
    public static readonly string[] Kinds = { "coincident", "pointOn", "horizontal", "vertical", "parallel",
        "perpendicular", "tangent", "equal", "symmetric", "fix", "distanceX", "distanceY", "distance",
        "radius", "diameter", "angle", "midpoint" };

    /// The kinds measured as a length or an angle; their value may be given
    /// by a formula.
    public static readonly string[] ValueKinds = { "distanceX", "distanceY", "distance", "radius", "diameter", "angle" };

    /// The classes each relation accepts per its references, in their order:
    /// <c>P</c> (a point), <c>L</c> (a line), <c>C</c> (a circle or an arc),
    /// <c>S</c> (a whole polyline).
    private static readonly Dictionary<string, string[][]> Patterns = new() {
        ["coincident"] = new[] { new[] { "P", "P" } },
        ["pointOn"] = new[] { new[] { "P", "LC" } },
        ["horizontal"] = new[] { new[] { "L" }, new[] { "P", "P" } },
        ["vertical"] = new[] { new[] { "L" }, new[] { "P", "P" } },
        ["parallel"] = new[] { new[] { "L", "L" } },
        ["perpendicular"] = new[] { new[] { "L", "L" } },
        ["tangent"] = new[] { new[] { "L", "C" }, new[] { "C", "L" }, new[] { "C", "C" }, new[] { "P", "P" } },
        ["equal"] = new[] { new[] { "L", "L" }, new[] { "C", "C" } },
        ["symmetric"] = new[] { new[] { "P", "P", "L" }, new[] { "P", "P", "P" } },
        ["fix"] = new[] { new[] { "P" }, new[] { "L" }, new[] { "C" }, new[] { "S" } },
        ["distanceX"] = new[] { new[] { "P" }, new[] { "P", "P" }, new[] { "L" } },
        ["distanceY"] = new[] { new[] { "P" }, new[] { "P", "P" }, new[] { "L" } },
        ["distance"] = new[] { new[] { "P", "P" }, new[] { "L" }, new[] { "P", "L" } },
        ["radius"] = new[] { new[] { "C" } },
        ["diameter"] = new[] { new[] { "C" } },
        ["angle"] = new[] { new[] { "L" }, new[] { "L", "L" } },
        ["midpoint"] = new[] { new[] { "P", "L" } }
    };

    /// <summary>What a context's commands dropped, added or copied, and how much of it was told.
    /// A <c>ConditionalWeakTable</c> rather than a property on the context, so that the context's
    /// own contract stays as it is; an entry goes away with its context.</summary>
    private static readonly ConditionalWeakTable<ICommandContext, Outcome> Outcomes = new();

    private static readonly string[] Replacing = { "drafting.trim", "drafting.extend",
        "drafting.fillet", "drafting.chamfer", "drafting.join", "drafting.explode",
        "drafting.offset", "element.delete" };

    /// The shapes the solve moved, in the sketch's order.
    private static List<(string Id, Shape Shape)> Changes(SolverSketch s, SolveResult r)
    {
        // Compares each shape's post-solve form against its current one with Moved, so the result
        // follows the sketch's order and leaves out shapes the solve left in place.
        return s.Order
            .Select(id => (id, After(s, r, id)))
            .Where(x => Moved(x.Item2, s.Now[x.Item1]))
            .ToList();
    }

    private static void WriteBack(ICommandContext ctx, SolverSketch s, SolveResult r)
    {
        foreach (var (id, shape) in Changes(s, r))
        {
            // Each moved shape is set on its model element, and Key(shape) is recorded under its
            // id in the context's report's Solved map.
            Drafts.Set(ctx, ctx.Model.Get(id), shape);
            Report(ctx).Solved[id] = Key(shape);
        }
    }

    /// The points of the edited shapes that now stand elsewhere than in the
    /// sketch, as goals for the solver.
    private static List<DragGoal> GoalsOf(SolverSketch s, IReadOnlyDictionary<string, Shape> from)
    {
        var goals = new List<DragGoal>();
        foreach (var id in s.Order)
        {
            // Shapes that were not edited, or whose prior form fails Pairs against the current
            // one, give no goals.
            if (!from.TryGetValue(id, out var before) || !Pairs(before, s.Now[id]))
            {
                continue;
            }
            // Span gives the shape's first index and point count, so start + k indexes Points and
            // PointParts together.
            var (start, count, _) = s.Span[id];
            for (var k = 0; k < count; k++)
            {
                var part = s.PointParts[start + k].Item2;
                // Parts that have no point in the current shape are skipped.
                if (PointOf(s.Now[id], part) is not { } at)
                {
                    continue;
                }
                var point = s.Points[start + k];
                // A goal is made only where the shape's point and the sketch's point differ by
                // more than 1e-9 on an axis; an endpoint at (10, 0) in the sketch but (10, 5) in
                // the edited shape yields the goal (10, 5).
                if (Math.Abs(point.X - at.X) > 1e-9 || Math.Abs(point.Y - at.Y) > 1e-9)
                {
                    goals.Add(new DragGoal(start + k, at.X, at.Y));
                }
            }
        }
        return goals;
    }

    /// Why a goal was not reached: the first point held back and, where the
    /// solver names them, the constraints holding it.
    private static string Blocked(SolverSketch s, IReadOnlyList<DragGoal> goals, SolveResult r)
    {
        // First would throw if every goal were met, but Blocked is only called after Reached
        // fails, so at least one goal misses by more than GoalTol.
        var first = goals.First(g => Math.Abs(r.Points[g.Point].X - g.X) > GoalTol
            || Math.Abs(r.Points[g.Point].Y - g.Y) > GoalTol);
        var (shape, part) = s.PointParts[first.Point];
        var sketch = s.ToSketch();
        var constraints = sketch.Constraints.ToList();
        foreach (var goal in goals)
        {
            // Every goal is pinned by X and Y distances from the origin and re-solved, so the
            // solver names the constraints that fight the pins.
            constraints.Add(SketchConstraint.DistanceXFromOrigin(goal.Point, goal.X, true));
            constraints.Add(SketchConstraint.DistanceYFromOrigin(goal.Point, goal.Y, true));
        }
        SolveResult pinned;
        try
        {
            pinned = SketchSolver.Solve(sketch with { Constraints = constraints }, null);
        }
        catch (ArgumentException)
        {
            // If the pinned sketch is rejected, the conflicts of the original solve are used
            // instead.
            pinned = r;
        }
        // The pins come after the sketch's own constraints, so only indices below
        // s.Constraints.Count name sketch constraints.
        var conflicting = pinned.Conflicting.Where(i => i < s.Constraints.Count).ToList();
        var what = "„" + s.Names[shape] + "” " + part;
        // When no sketch constraint is named, the message leaves out the parenthesised list.
        if (conflicting.Count <= 0)
        {
            return "The edit cannot be made: the sketch's constraints hold " + what + ".";
        }
        return $"The edit cannot be made: the sketch's constraints hold {what} ({Named(s, conflicting)}).";
    }

    private static bool Reached(IReadOnlyList<DragGoal> goals, SolveResult r)
    {
        // An empty goal list counts as reached, so a solve without goals only has to succeed.
        return goals.All(g => Math.Abs(r.Points[g.Point].X - g.X) <= GoalTol
            && Math.Abs(r.Points[g.Point].Y - g.Y) <= GoalTol);
    }

    /// Solves the sketch of a view and writes the moved shapes back. A strict
    /// solve refuses what the constraints don't allow; a lenient one reports
    /// a failed solve and leaves the shapes as they are.
    private static void Solve(ICommandContext ctx, string viewId, IReadOnlyList<JsonObject> list,
        IReadOnlyDictionary<string, Shape>? editedFrom, bool lenient)
    {
        // The edited shapes' prior forms go into Build together with the view's constraints.
        var s = Build(ctx.Model, list, null, editedFrom, viewId);
        // With no constraints there is nothing to solve and the shapes stay as edited.
        if (s.Constraints.Count == 0)
        {
            return;
        }
        var goals = editedFrom != null ? GoalsOf(s, editedFrom) : new List<DragGoal>();
        var r = Run(s, goals);
        if (!r.Succeeded)
        {
            if (!lenient)
            {
                throw new CommandException(Failure(s, r) + " Nothing was changed.");
            }
            // A lenient failure records the view's status and conflicting constraint ids in the
            // context's report and writes no shapes back.
            Report(ctx).Sketch = new JsonObject {
                ["viewId"] = viewId,
                ["status"] = StatusName(r.Status),
                ["conflicting"] = new JsonArray(OwnersOf(s, r.Conflicting)
                    .Select(c => (JsonNode?)(string?)c["id"]).ToArray())
            };
            return;
        }
        // Goals the solve could not reach end a strict solve with the reason from Blocked; a
        // lenient one returns without writing anything.
        if (!Reached(goals, r))
        {
            if (!lenient)
            {
                throw new CommandException(Blocked(s, goals, r));
            }
            return;
        }
        if (editedFrom != null && !lenient)
        {
            // In a strict edit each edited circle or arc is checked for its radius being pulled
            // back.
            foreach (var id in s.Order.Where(editedFrom.ContainsKey))
            {
                if (s.Now[id] is not (Circle or Arc))
                {
                    continue;
                }
                var after = After(s, r, id);
                // Refuses only when the edit itself changed the radius and the solve moves it away
                // again: a circle edited from r 5 to r 8 and solved back to 5 differs by 3 on both
                // tests and throws. A circle whose center alone was moved may have its radius
                // changed by the solve.
                if (Math.Abs(Radius(after) - Radius(s.Now[id])) > 1e-6
                    && Math.Abs(Radius(editedFrom[id]) - Radius(s.Now[id])) > 1e-9)
                {
                    throw new CommandException("The edit cannot be made: the sketch's constraints hold „"
                        + s.Names[id] + "”'s radius.");
                }
            }
        }
        WriteBack(ctx, s, r);
    }

    private static double Radius(Shape s)
    {
        // Shapes other than circles and arcs count as radius 0.
        return s switch {
            Circle circle => circle.R,
            Arc arc => arc.R,
            _ => 0d
        };
    }

    private static string StatusName(SolveStatus st)
    {
        // Any status not named here, such as a solve that did not converge, is reported as
        // "notConverged".
        return st switch {
            SolveStatus.Solved => "solved",
            SolveStatus.Underconstrained => "underconstrained",
            SolveStatus.Redundant => "redundant",
            SolveStatus.Conflicting => "conflicting",
            _ => "notConverged"
        };
    }

    /// The valid constraints of a view's sketch.
    private static List<JsonObject> Sound(IModelView m, string viewId)
    {
        // Constraints that Invalid finds a problem with are dropped, so one bad constraint does
        // not stop the sketch from solving.
        return ListOf(CarrierOf(m, viewId)).Where(c => Invalid(m, c, viewId) == null).ToList();
    }

    /// The state of a view's sketch: its solver status, degrees of freedom,
    /// free points and shapes, redundant and conflicting constraints, and the
    /// value of each dimension. A scope limits it to the constraints reaching
    /// those shapes, directly or through other constraints.
    public static JsonObject StatusOf(IModelView m, string viewId, IReadOnlyCollection<string>? scope = null)
    {
        var sound = Sound(m, viewId);
        List<JsonObject> chosen;
        IEnumerable<string> shapeIds;
        if (scope == null)
        {
            chosen = sound;
            // Without a scope all sound constraints count, and every drafted shape on the view
            // except hatches.
            shapeIds = Drafts.On(m, viewId).Where(e => e.Attrs["hatch"] == null).Select(e => e.Id);
        }
        else
        {
            var shapes = scope.ToHashSet();
            chosen = new List<JsonObject>();
            var rest = sound.ToList();
            // Grows the shape set until a pass adds no constraint: each constraint touching a
            // shape in the set is chosen and all its referenced shapes join the set. With scope
            // {A} and constraints on (A, B), (B, C) and (D, E), the first pass takes both of the
            // first two (B joins before (B, C) is checked), the second adds nothing, and (D, E)
            // stays out.
            var grew = true;
            while (grew)
            {
                grew = false;
                foreach (var c in rest.ToList())
                {
                    if (!Refs(c).Any(r => shapes.Contains(r.Item1)))
                    {
                        continue;
                    }
                    chosen.Add(c);
                    rest.Remove(c);
                    foreach (var (shape, _) in Refs(c))
                    {
                        shapes.Add(shape);
                    }
                    grew = true;
                }
            }
            // The shapes passed to Build stay the scope as given, while the chosen constraints may
            // reach further shapes.
            shapeIds = scope;
        }
        var s = Build(m, chosen, shapeIds, null, viewId);
        // Maps solver constraint indices back to the ids of the stored constraints they came from.
        JsonArray IdsOf(IEnumerable<int> ix) =>
            new(OwnersOf(s, ix).Select(c => (JsonNode?)(string?)c["id"]).ToArray());

        SolveResult result;
        try
        {
            result = SketchSolver.Solve(s.ToSketch(), null);
        }
        catch (ArgumentException e)
        {
            // A sketch the solver rejects is reported as "invalid" with the solver's message and
            // no other fields.
            return new JsonObject { ["status"] = "invalid", ["problem"] = e.Message };
        }
        var free = new JsonArray();
        // Free points and free entities are both listed by owning shape and part.
        for (var i = 0; i < s.Points.Count; i++)
        {
            if (result.PointIsFree[i])
            {
                free.Add(new JsonObject { ["shape"] = s.PointParts[i].Item1, ["part"] = s.PointParts[i].Item2 });
            }
        }
        for (var i = 0; i < s.Entities.Count; i++)
        {
            if (result.EntityIsFree[i])
            {
                free.Add(new JsonObject { ["shape"] = s.EntityParts[i].Item1, ["part"] = s.EntityParts[i].Item2 });
            }
        }
        // View parameters are loaded once, and only when the first dimension with a formula or
        // value is evaluated.
        Dictionary<string, double>? parameters = null;
        var dimensions = new JsonArray();
        foreach (var stored in s.Stored)
        {
            if (!ValueKinds.Contains((string?)stored["kind"] ?? ""))
            {
                continue;
            }
            var dimension = new JsonObject { ["id"] = (string?)stored["id"], ["kind"] = (string?)stored["kind"] };
            if ((string?)stored["formula"] != null || stored["value"] != null)
            {
                try
                {
                    // The value is rounded to 9 decimals; a CommandException from evaluating it
                    // becomes the dimension's "problem" and it gets no value.
                    dimension["value"] = Math.Round(Value(stored, parameters ??= ParamsOf(m, viewId)), 9);
                }
                catch (CommandException e)
                {
                    dimension["problem"] = e.Message;
                }
            }
            else
            {
                dimension["value"] = null;
            }
            // "measured" is added only where Measure returns a value.
            if (Measure(m, stored) is { } measured)
            {
                dimension["measured"] = Math.Round(measured, 9);
            }
            // A dimension is driving unless "driving" is stored as the boolean false; a missing or
            // non-boolean value counts as driving.
            dimension["driving"] = stored["driving"] is not JsonValue driving
                || !driving.TryGetValue<bool>(out var isDriving) || isDriving;
            dimensions.Add(dimension);
        }
        return new JsonObject {
            ["viewId"] = viewId,
            ["status"] = StatusName(result.Status),
            ["dof"] = result.DegreesOfFreedom,
            ["freeShapes"] = free,
            ["redundant"] = IdsOf(result.Redundant),
            ["conflicting"] = IdsOf(result.Conflicting),
            ["dimensions"] = dimensions
        };
    }

    /// Solves a drag of a shape's point; the result is null and the problem
    /// set where the constraints don't allow it.
    private static (SolverSketch Sketch, SolveResult? Result, string? Problem) Drag(IModelView m, string viewId,
        string shape, string part, Vec2 to)
    {
        // Only the dragged shape is passed as the shape scope, with all sound constraints of the
        // view.
        var s = Build(m, Sound(m, viewId), [shape], null, viewId);
        var point = s.PointAt(shape, part)
            ?? throw new CommandException("„" + part + "” is not a point of the shape.");
        var goals = new List<DragGoal> { new(point, to.X, to.Y) };
        var r = Run(s, goals);
        // Failures come back as a problem rather than an exception, so the preview can report them
        // without throwing.
        if (!r.Succeeded)
        {
            return (s, null, Failure(s, r));
        }
        if (!Reached(goals, r))
        {
            return (s, null, Blocked(s, goals, r));
        }
        return (s, r, null);
    }

    private static (string ViewId, string ShapeId, string Part, Vec2 To) DragArgs(IModelView m, string? viewId,
        string? shapeId, string? part, JsonNode? to)
    {
        // Only non-hatch drafted annotations can be dragged.
        if (shapeId == null
            || m.Get(shapeId) is not { Class: "IfcAnnotation", PredefinedType: "DRAFT" } element
            || element.Attrs["hatch"] != null)
        {
            throw new CommandException("Drag which drafted line, polyline, circle or arc?");
        }
        var shape = Drafts.ShapeOf(element) ?? throw new CommandException("„" + element.Name + "” has no shape.");
        // Without a view argument the element's own view is used, or an empty id when it has none.
        var view = viewId ?? element.Str("viewId") ?? "";
        if (element.Str("viewId") != view)
        {
            throw new CommandException("„" + element.Name + "” is not on that sketch.");
        }
        // The part must classify as a point, and the name Classify returns is used from here on
        // instead of the raw argument.
        if (Classify(shape, part ?? "") is not (RefKind.Point, var point))
        {
            throw new CommandException("Drag a point: start, end, center or vertex:i.");
        }
        var at = Args.TryPoint(to) ?? throw new CommandException("Where to: [x, y].");
        return (view, element.Id, point, at);
    }

    private static void RegisterSolve(IModuleRegistry r)
    {
        r.Query("sketchStatus", (q, a) =>
            StatusOf(q.Model, (string?)a["viewId"] ?? throw new CommandException("Which sketch: {viewId}?")));
        r.Command("dragSketch", "Drag in sketch", (ctx, a) =>
        {
            var (viewId, shape, part, to) = DragArgs(ctx.Model, (string?)a["viewId"], (string?)a["shape"],
                (string?)a["part"], a["to"]);
            var (s, result, problem) = Drag(ctx.Model, viewId, shape, part, to);
            if (problem != null)
            {
                throw new CommandException(problem);
            }
            // The ids are collected before WriteBack, from the same result it writes.
            var ids = Changes(s, result!).Select(x => (JsonNode?)x.Id).ToArray();
            WriteBack(ctx, s, result!);
            return new JsonObject { ["ids"] = new JsonArray(ids) };
        });
        r.Query("dragPreview", (q, a) =>
        {
            var (viewId, shape, part, to) = DragArgs(q.Model, (string?)a["viewId"], (string?)a["shape"],
                (string?)a["part"], a["to"]);
            var (s, result, problem) = Drag(q.Model, viewId, shape, part, to);
            if (problem != null)
            {
                // The preview reports a blocked drag as ok false with its reason and no shapes,
                // and never writes to the model.
                return new JsonObject { ["ok"] = false, ["reason"] = problem, ["shapes"] = new JsonArray() };
            }
            return new JsonObject {
                ["ok"] = true,
                ["shapes"] = new JsonArray(Changes(s, result!)
                    .Select(x => (JsonNode?)new JsonObject { ["id"] = x.Id, ["shape"] = x.Shape.ToJson() })
                    .ToArray())
            };
        });
    }
}
