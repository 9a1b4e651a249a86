/*
 * Sketch constraints are kept as JSON objects and checked, solved and described here. Recorded
 * turns a drafted item into its stored form, resolving {new, part} references to the ids of shapes
 * drawn alongside it, and AddAll writes a batch into a view's sketch. CheckLocal both validates a
 * constraint and rewrites it in place, while InvalidLocal runs it on a copy and returns only the
 * message. BuildLocal fills a SolverSketch whose Stored, Constraints and Owner lists SolveLocal
 * and DragLocal share with the solver run. ResolveLocal adds geometry and evaluated values to a
 * constraint, and Take records each view's shapes and constraints as they stood before an edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Geometry.Constraints;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

public static partial class SketchConstraints
{
    /// <summary>
    /// Returns either the recorded item or a message, never both. ids holds the shapes drawn with
    /// this item, by position: with ids [a, b], {new: 1} becomes shape b, while {new: 1.5} and
    /// {new: 2} both fail.
    /// </summary>
    static (JsonObject Item, string? Message) Recorded(JsonObject item, IReadOnlyList<string> ids)
    {
        var recorded = new JsonObject { ["kind"] = (string?)item["kind"] };
        var refs = new JsonArray();
        foreach (var n in item["refs"] as JsonArray ?? [])
        {
            if (n is not JsonObject r)
                return (null, "A reference is {shape, part} or {new, part}.");
            // A reference that gives no part stands for the whole shape.
            var part = (string?)r["part"] ?? "whole";
            if (r["new"] is JsonNode made)
            {
                var number = Json.Number(made);
                // Only a whole number can index; a fraction becomes -1 and fails the range check
                // below.
                int i = number is { } whole && whole == Math.Floor(whole) ? (int)whole : -1;
                if (i < 0 || i >= ids.Count)
                    return (null, $"No shape {made.ToJsonString()} was drawn.");
                refs.Add(new JsonObject { ["shape"] = ids[i], ["part"] = part });
            }
            else
                refs.Add(new JsonObject { ["shape"] = (string?)r["shape"], ["part"] = part });
        }
        recorded["refs"] = refs;
        if (item["value"] is JsonNode v)
            recorded["value"] = Json.Number(v) is { } number ? number : v.DeepClone();
        if ((string?)item["formula"] is string f) recorded["formula"] = f;
        // driving is kept only when it is a real boolean; any other value is dropped.
        if (item["driving"] is JsonValue driving && driving.TryGetValue<bool>(out var is_driving)) recorded["driving"] = is_driving;
        if (item["place"] is JsonObject place) recorded["place"] = place.DeepClone();
        return (recorded, null);
    }

    // Writes the constraints into the view's sketch. Every one is checked BEFORE anything is written: a bad one leaves
    // the file standing as it was.
    static List<string> AddAll(ICommandContext ctx, string view, IEnumerable<JsonObject> items)
    {
        var added = new List<string>();
        var list = ListOf(CarrierOf(ctx.Model, view));
        foreach (var wrote in items)
        {
            // The clone lets Check rewrite the item without touching the caller's object.
            var item = (JsonObject)wrote.DeepClone();
            // Check throws on a bad item, and since nothing has been written yet, the sketch stays
            // unchanged.
            Check(ctx.Model, item, view);
            var entity = new JsonObject { ["id"] = ctx.NewId() };
            // Values are cloned because each node already belongs to item.
            foreach (var (name, value) in item) entity[name] = value?.DeepClone();
            list.Add(entity);
            added.Add((string)entity["id"]!);
        }

        // The list is written once, after every item has passed its check.
        Write(ctx, view, list);
        AfterChange(ctx, view, null, false, true);
        return added;
    }

    /// <summary>
    /// Writes the earlier list back and trims report.Dropped back to mark entries: with mark 2 and
    /// five dropped entries, the last three are removed.
    /// </summary>
    static void Undo(ICommandContext ctx, string view, List<JsonObject> was, Outcome report, int mark)
    {
        Write(ctx, view, was);
        if (report.Dropped.Count > mark) report.Dropped.RemoveRange(mark, report.Dropped.Count - mark);
    }

    // These checks need only the shapes and the part's parameters, so a constraint that could not possibly work is
    // said to be so at once, in words you can use.
    internal static void CheckLocal(
        IReadOnlyDictionary<string, Shape> shapes, JsonObject c, IReadOnlyDictionary<string, double> ps)
    {
        string kind = (string?)c["kind"] ?? throw new CommandException("A constraint needs its kind.");
        if (!Patterns.TryGetValue(kind, out var patterns))
            throw new CommandException($"„{kind}” is not a constraint ({string.Join(", ", Kinds)}).");
        var refs = c["refs"] as JsonArray ?? throw new CommandException("A constraint needs its references: [{shape, part}].");

        var resolved = new List<(string Shape, string Part, RefKind Kind)>();
        foreach (var n in refs)
        {
            var r = n as JsonObject ?? throw new CommandException("A reference is {shape, part}.");
            string id = (string?)r["shape"] ?? throw new CommandException("A reference is {shape, part}.");
            if (!shapes.TryGetValue(id, out var shape)) throw new CommandException($"The sketch has no shape „{id}”.");
            var part = (string?)r["part"] ?? "whole";
            // The stored part is the name Classify returns, together with the kind of reference it
            // is.
            var kw = Classify(shape, part) ?? throw new CommandException($"„{id}” has no part „{part}”.");
            resolved.Add((id, kw.Item2, kw.Item1));
        }
        if (resolved.Count == 0) throw new CommandException("A constraint needs its references.");
        // The same shape and part named twice is rejected, even when the two references are
        // written differently.
        if (resolved.Select(f => (f.Shape, f.Part)).Distinct().Count() < resolved.Count)
            throw new CommandException("A constraint takes a reference once.");

        // Each reference becomes one letter, and these letters are compared with the kind's
        // patterns of one-letter strings.
        var sorted = resolved.Select(f => Letter(f.Kind)).ToArray();
        bool Fits(char[] letters) => patterns.Any(p => p.SequenceEqual(letters.Select(l => l.ToString())));
        if (!Fits(sorted))
            if (resolved.Count == 2 && Fits([sorted[1], sorted[0]])) resolved.Reverse();
            else throw new CommandException($"{Label(kind)} takes {Takes(kind)}.");
        // A tangent whose first reference is a point is the end-to-end form, so both references
        // are ends of curves.
        if (kind == "tangent" && resolved[0].Kind == RefKind.Point)
        {
            if (resolved.Any(f => f.Part == "center") || resolved[0].Shape == resolved[1].Shape)
                throw new CommandException("Tangent end to end takes the ends of two shapes, not a centre.");
            var curves = resolved.Select(f => ClassifyPart(shapes[f.Shape], f.Part)).ToList();
            // A part that ClassifyPart cannot read as a curve end is rejected with the
            // TangentCorner message.
            if (curves.Any(x => x == null)) throw new CommandException(TangentCorner);
            if (curves.All(x => x == 'L'))
                throw new CommandException("Tangent end to end needs an arc: two straight ends meeting tangent make one straight line (use coincident and parallel).");
        }

        c["kind"] = kind;
        // References are rewritten in the order that fits the pattern, using the resolved part
        // names.
        c["refs"] = RefsJson(resolved.Select(f => (f.Shape, f.Part)));

        // driving is true unless an actual boolean false is given.
        bool driving = c["driving"] is JsonValue d && d.TryGetValue<bool>(out bool dv) ? dv : true;
        if (!ValueKinds.Contains(kind))
        {
            if (c["value"] is not null || c["formula"] is not null)
                throw new CommandException($"{Label(kind)} takes no value.");
            if (c["place"] is not null)
                throw new CommandException($"{Label(kind)} has no place of its own; only a dimension is placed.");
            if (!driving) throw new CommandException($"{Label(kind)} is always driving; only a dimension may be driven.");
            // Removing the key before setting it puts driving last in the object's key order.
            c.Remove("driving");
            c["driving"] = true;
            c.Remove("place");
            return;
        }
        c.Remove("driving");
        c["driving"] = driving;
        if (c.ContainsKey("place"))
            CheckPlace(c, kind);

        // A formula that is only blanks counts as no formula and is removed.
        string? formula = ((string?)c["formula"])?.Trim();
        if (formula is { Length: 0 }) { formula = null; c.Remove("formula"); }
        if (formula is not null && c["value"] is not null)
            throw new CommandException("A dimension takes a value or a formula, not both.");
        if (formula is not null)
        {
            // Every name used in the formula must be a parameter of the part; how case is matched
            // depends on the comparer of ps.
            var unknown = Expr.Names(formula).Where(n => !ps.ContainsKey(n)).ToList();
            if (unknown.Count > 0)
                throw new CommandException(ps.Count == 0
                    ? $"„{string.Join("”, „", unknown)}” is not known: the part has no parameters."
                    : $"„{string.Join("”, „", unknown)}” is not a parameter of the part (it has {string.Join(", ", ps.Keys)}).");
            c["formula"] = formula;
            c.Remove("value");
        }
        else if (c["value"] is not null)
        {
            // The value is stored back as a plain number, so a value that only reads as a number
            // is normalised.
            if (Json.Number(c["value"]) is not { } r || !double.IsFinite(r))
                throw new CommandException("A dimension's value is a number.");
            c["value"] = r;
        }
        else if (driving)
            throw new CommandException($"A driving {Label(kind).ToLowerInvariant()} needs its value or a formula.");
        if (c["value"] is not null || formula is not null)
        {
            // The number the dimension stands for, from its value or its formula, is range-checked
            // against its kind.
            double v = Value(c, ps);
            switch (kind)
            {
                case "distance": if (v < 0) throw new CommandException("A distance is not negative."); break;
                case "radius" or "diameter": if (v <= 0) throw new CommandException($"A {kind} is more than nothing."); break;
                case "angle": if (!double.IsFinite(v)) throw new CommandException("An angle is a number of degrees."); break;
            }
            // Only a literal angle is passed through Angle; a formula is kept as written.
            if (kind == "angle" && formula is null) c["value"] = Angle(v);
        }
    }

    internal static string? InvalidLocal(
        IReadOnlyDictionary<string, Shape> shapes, JsonObject c, IReadOnlyDictionary<string, double> ps)
    {
        // CheckLocal rewrites the object it checks, so it is given a clone. The result is null
        // when the constraint is valid, and otherwise the reason it is not.
        try { CheckLocal(shapes, (JsonObject)c.DeepClone(), ps); return null; }
        catch (CommandException e) { return e.Message; }
    }

    internal static LocalSolve SolveLocal(
        IReadOnlyList<(string Id, Shape Shape)> shapes, IReadOnlyList<JsonObject> constraints,
        IReadOnlyDictionary<string, double> values, IReadOnlyDictionary<string, Shape>? edited = null)
    {
        var sketch = BuildLocal(shapes, constraints, values, edited);
        // With no edited shapes there are no goals, and the solver only has to satisfy the
        // constraints.
        var goals = edited is null ? [] : GoalsOf(sketch, edited);
        var result = Run(sketch, goals);
        if (!result.Succeeded) return new(sketch, result, Failure(sketch, result));
        // The solve worked but did not move the shapes to where the edit put them, so the result
        // carries the reason from Blocked.
        if (!Reached(goals, result)) return new(sketch, result, Blocked(sketch, goals, result));
        return new(sketch, result, null);
    }

    internal static LocalSolve DragLocal(
        IReadOnlyList<(string Id, Shape Shape)> shapes, IReadOnlyList<JsonObject> constraints,
        IReadOnlyDictionary<string, double> values, string shape, string part, Vec2 to)
    {
        var sketch = BuildLocal(shapes, constraints, values, null);
        // The dragged part must be a point that the solver sketch knows for that shape.
        int point = sketch.PointAt(shape, part)
            ?? throw new CommandException($"„{part}” is not a point of „{shape}”.");
        // The single goal pulls that point toward the target position.
        var goals = new List<DragGoal> { new(point, to.X, to.Y) };
        var result = Run(sketch, goals);
        if (!result.Succeeded) return new(sketch, result, Failure(sketch, result));
        if (!Reached(goals, result)) return new(sketch, result, Blocked(sketch, goals, result));
        return new(sketch, result, null);
    }

    // A constraint naming a shape the sketch does not have is kept out of the sketch and the rest are solved.
    static SketchConstraints.SolverSketch BuildLocal(
        IReadOnlyList<(string Id, Shape Shape)> shapes, IReadOnlyList<JsonObject> constraints,
        IReadOnlyDictionary<string, double> values, IReadOnlyDictionary<string, Shape>? edited)
    {
        var sketch = new SolverSketch();
        foreach (var (id, x) in shapes)
        {
            // The edited shape replaces the stored one as the current geometry only when Pairs
            // accepts the two; both shapes are passed to AddShape.
            var current = edited is not null && edited.TryGetValue(id, out var e) && Pairs(e, x) ? e : x;
            sketch.AddShape(id, id, x, current);
        }
        // A Dictionary passed in is used as is, keeping its comparer; any other map is copied with
        // case-insensitive keys.
        var ps = values as Dictionary<string, double> ?? new Dictionary<string, double>(values, StringComparer.OrdinalIgnoreCase);
        foreach (var c in constraints)
        {
            if (Refs(c).Any(r => !sketch.Now.ContainsKey(r.Item1))) continue;
            // item is the constraint's index in Stored. One constraint may translate into several
            // solver constraints, and Owner, kept in step with Constraints, points each of them
            // back to this index.
            int item = sketch.Stored.Count;
            sketch.Stored.Add(c);
            foreach (var built in Translate(sketch, c, () => ps))
            {
                sketch.Constraints.Add(built);
                sketch.Owner.Add(item);
            }
        }
        return sketch;
    }

    // The constraint with the geometry each reference stands on, a formula's value (or why it has none) and the
    // measured value written out.
    internal static JsonObject ResolveLocal(
        JsonObject c, IReadOnlyDictionary<string, Shape> shapes,
        IReadOnlyDictionary<string, double> values, double? measured)
    {
        var resolved = (JsonObject)c.DeepClone();
        var refs = new JsonArray();
        foreach (var (shape, part) in Refs(c))
        {
            var r = new JsonObject { ["shape"] = shape, ["part"] = part };
            if (shapes.TryGetValue(shape, out var s))
            {
                // The part is tried as a point, then as a segment, and then as a whole circle, arc
                // or polyline; a part that fits none of these gets no geometry.
                if (PointOf(s, part) is { } at) r["at"] = J(at);
                else if (SegmentOf(s, part) is (var a, var b)) { r["a"] = J(a); r["b"] = J(b); }
                else if (part == "whole" && s is Circle circle) { r["c"] = J(circle.C); r["r"] = circle.R; }
                else if (part == "whole" && s is Arc arc) { r["c"] = J(arc.C); r["r"] = arc.R; r["start"] = J(arc.At(arc.Start)); r["end"] = J(arc.At(arc.End)); }
                else if (part == "whole" && s is Polyline line) r["pts"] = new JsonArray(line.Pts.Select(q => (JsonNode)J(q)).ToArray());
            }
            else r["missing"] = true;
            refs.Add(r);
        }
        resolved["refs"] = refs;
        string kind = (string?)c["kind"] ?? "";
        if (ValueKinds.Contains(kind))
        {
            if ((string?)c["formula"] is string f)
            {
                // Names that are not in values evaluate to null, so the formula fails with a
                // problem message instead of a value.
                var (v, problem) = Expr.TryEval(f, k => values.TryGetValue(k, out var x) ? x : null);
                // The value is rounded to nine decimals.
                if (v is double value) resolved["value"] = Math.Round(value, 9);
                else resolved["problem"] = problem;
            }
            if (measured is double m)
                resolved["measured"] = Math.Round(kind == "angle" ? Angle(m * 180 / Math.PI) : m, 9);
        }
        return resolved;
    }

    // The geometry and constraints of each sketched view as they stood before the edit: a shape the edit changed is
    // read from its state before the change, and only when it lay in that view.
    internal static Snapshot? Take(IModelView m, IEdit edit)
    {
        var sketches = m.OfClass(Class).ToList();
        if (sketches.Count == 0) return null;
        // Only changes where IsExistingDraft holds before or after matter; with none there is nothing to
        // snapshot and null is returned.
        var changes = edit.EntityChanges.Where(c => IsExistingDraft(c.Before) || IsExistingDraft(c.After)).ToList();
        if (changes.Count == 0) return null;
        // sets maps each view to its shapes by id, and cons maps each view to its constraint list.
        var sets = new Dictionary<string, Dictionary<string, (Shape Shape, string Name)>>();
        var cons = new Dictionary<string, List<JsonObject>>();
        foreach (var e in sketches)
        {
            // A sketch without a viewId is filed under the empty view name.
            string view = e.Str("viewId") ?? "";
            var geometry = new Dictionary<string, (Shape Shape, string Name)>();
            foreach (var x in Drafts.On(m, view))
                if (x.Attrs["hatch"] is null && Drafts.ShapeOf(x) is var s and not null)
                    geometry[x.Id] = (s, x.Name);
            foreach (var c in changes)
            {
                // Each changed entity is first removed. It comes back only if, before the edit, it
                // was a non-hatch draft of this view, so a shape the edit created disappears and a
                // shape the edit moved out of the view is restored.
                geometry.Remove(c.Id);
                if (IsExistingDraft(c.Before) && c.Before.Str("viewId") == view && c.Before.Attrs["hatch"] is null
                    && Drafts.ShapeOf(c.Before) is var s and not null)
                    geometry[c.Id] = (s, c.Before.Name);
            }
            sets[view] = geometry;
            cons[view] = ListOf(e);
        }
        return new(sets, cons);
    }

    // Two shapes with the same key are the same geometry.
    static string Key(Shape s) => s.ToJson().ToJsonString();
}
