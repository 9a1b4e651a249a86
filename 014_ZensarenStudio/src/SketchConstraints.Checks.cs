/*
 * Checks, normalises, resolves and measures sketch constraints held as JSON objects, and prunes
 * those that stop holding after an edit. Check matches each reference's classified part against
 * the kind's patterns, swapping a pair that fits only the other way round. It then enforces the
 * rules on value, formula, place and driving, and returns the sketch's view. Resolve and Measure
 * read the same references through Refs, PointOf and SegmentOf to report where each one lies now
 * and what value the shapes give. AfterChange runs Invalid over a view's stored constraints;
 * Invalid re-runs Check on a clone. It writes back the survivors only when something was dropped,
 * then solves them, collecting dropped reasons on the context's Outcome.
 */
using System.Text.Json.Nodes;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

public static partial class SketchConstraints
{
    /// <summary>
    /// Checks one constraint and normalises it in place, or throws the reason it is not one. Where two
    /// references fit only in the other order, they are swapped. Returns the view of the sketch that the
    /// references lie on.
    /// </summary>
    private static string Check(
        IModelView m, System.Text.Json.Nodes.JsonObject c, string? viewId
    )
    {
        // A missing or null kind throws; the kind must also be a key of Patterns, and the refusal
        // lists every known kind.
        var kind = (string?)c["kind"] ?? throw new CommandException("A constraint needs its kind.");
        if (!Patterns.TryGetValue(kind, out var patterns))
        {
            throw new CommandException($"„{kind}” is not a constraint ({string.Join(", ", Kinds)}).");
        }

        // Any node other than a JSON array, null included, is refused.
        if (c["refs"] is not System.Text.Json.Nodes.JsonArray refs)
        {
            throw new CommandException("A constraint needs its references: [{shape, part}].");
        }

        var items = new List<(string shape, string part, RefKind kind)>();
        // The caller's view fixes the sketch when given. Otherwise the first reference's view
        // fixes it, and an entity with no viewId counts as view "". Every later reference must lie
        // on the same view.
        var sketch = viewId;
        foreach (var node in refs)
        {
            if (node is not System.Text.Json.Nodes.JsonObject o || (string?)o["shape"] is not { } id)
            {
                throw new CommandException("A reference is {shape, part}.");
            }

            // Only unhatched DRAFT annotations can be referenced; an id that Get does not find
            // fails the pattern and throws the same message.
            var entity =
                m.Get(id)
                is { Class: "IfcAnnotation", PredefinedType: "DRAFT", } e
                && e.Attrs["hatch"] is null
                    ? e
                    : throw new CommandException($"„{id}” is not a drafted line, polyline, circle or arc.");
            var shape =
                Drafts.ShapeOf(entity)
                ?? throw new CommandException($"„{entity.Name}” has no shape.");
            // A reference without a part means the whole shape. Classify gives the part's kind and
            // normalised name, and the normalised name is stored.
            var part = (string?)o["part"] ?? "whole";
            var (rk, normal) =
                Classify(shape, part)
                ?? throw new CommandException($"„{entity.Name}” has no part „{part}”.");
            var on = entity.Str("viewId") ?? "";
            if (sketch is null)
            {
                sketch = on;
            }
            else if (sketch != on)
            {
                throw new CommandException(
                    "A constraint's references lie on one sketch: its shapes are on another view."
                );
            }

            items.Add((id, normal, rk));
        }

        if (items.Count == 0)
        {
            throw new CommandException("A constraint needs its references.");
        }

        // Duplicates are found by shape and normalised part, so two spellings of one part are
        // caught.
        if (items.Select(f => (f.shape, f.part)).Distinct().Count() < items.Count)
        {
            throw new CommandException("A constraint takes a reference once.");
        }

        var letters = items.Select(f => Letter(f.kind)).ToArray();
        // Each pattern lists one set of allowed letters per reference. A reference list fits when
        // its length matches and each letter lies in the set at its position.
        bool Fits(char[] ls) =>
            patterns.Any(w =>
                w.Length == ls.Length && w.Select((@set, y) => @set.Contains(ls[y])).All(cc => cc)
            );
        if (!Fits(letters))
        {
            // Only a two-reference constraint is retried reversed. When that fits, the stored
            // order is swapped, so later code can rely on the pattern's order.
            if (items.Count == 2 && Fits([letters[1], letters[0]]))
            {
                items.Reverse();
            }
            else
            {
                throw new CommandException(Label(kind) + " takes " + Takes(kind) + ".");
            }
        }

        // A tangent whose first reference is a point joins shape ends. Centres and two ends of one
        // shape are refused before CheckTangentEnds runs.
        if (kind == "tangent" && items[0].kind == RefKind.Point)
        {
            if (items.Any(f => f.part == "center"))
            {
                throw new CommandException(
                    "Tangent end to end takes the ends of two shapes, not a centre."
                );
            }

            if (items[0].shape == items[1].shape)
            {
                throw new CommandException("Tangent end to end takes the ends of two shapes.");
            }

            CheckTangentEnds(m, items);
        }

        // Writes the references back in their checked order and with normalised parts, so a
        // swapped pair is stored swapped.
        c["kind"] = kind;
        c["refs"] = RefsJson(items.Select(f => (f.shape, f.part)));
        var valueKind = ValueKinds.Contains(kind);
        // Driving defaults to true when absent or not a boolean.
        var driving =
            c["driving"] is System.Text.Json.Nodes.JsonValue dd && dd.TryGetValue(out bool dv)
                ? dv
                : true;
        // Constraints that are not dimensions carry no value, formula or place, and are always
        // driving.
        if (!valueKind)
        {
            if (c["value"] is not null || c["formula"] is not null)
            {
                throw new CommandException(Label(kind) + " takes no value.");
            }

            if (c["place"] is not null)
            {
                throw new CommandException(
                    Label(kind) + " has no place of its own; only a dimension is placed."
                );
            }

            if (!driving)
            {
                throw new CommandException(
                    Label(kind) + " is always driving; only a dimension may be driven."
                );
            }

            c.Remove("driving");
            c["driving"] = true;
            return sketch;
        }

        c["driving"] = driving;

        CheckPlace(c, kind);
        // A formula that is blank after trimming counts as absent and its key is removed.
        var f2 = ((string?)c["formula"])?.Trim();
        if (f2 is { Length: 0, })
        {
            f2 = null;
            c.Remove("formula");
        }

        if (f2 is not null && c["value"] is not null)
        {
            throw new CommandException("A dimension takes a value or a formula, not both.");
        }

        if (f2 is not null)
        {
            var ps = ParamsOf(m, sketch);
            // Every name the formula uses must be a parameter of the sketch's part. The message
            // differs when the part has no parameters at all.
            var bad = Expr.Names(f2).Where(n => !ps.ContainsKey(n)).ToList();
            if (bad.Count > 0)
            {
                throw new CommandException(
                    ps.Count == 0
                        ? "„" + string.Join("”, „", bad) + "” is not known: the sketch belongs to no part with parameters."
                        : $"„{string.Join("”, „", bad)}” is not a parameter of the part (it has {
                            string.Join(", ", ps.Keys)
                        }).");
            }

            // The trimmed formula is kept and any value removed, so the formula alone defines the
            // dimension.
            c["formula"] = f2;
            c.Remove("value");
        }
        else if (c["value"] is not null)
        {
            // The value must convert to a finite number and is stored back as that number.
            c["value"] = Json.Number(c["value"])
                is { } vv
                && double.IsFinite(vv)
                    ? vv
                    : throw new CommandException("A dimension's value is a number.");
        }
        else if (driving)
        {
            throw new CommandException(
                "A driving " + Label(kind).ToLowerInvariant() + " needs its value or a formula."
            );
        }

        if (c["value"] is not null || f2 is not null)
        {
            // The range checks use the literal value, or the formula's value with the part's
            // current parameters.
            var v =
                f2 is null
                    ? Json.Number(c["value"])!.Value
                    : Value(c, ParamsOf(m, sketch));
            switch (kind)
            {
                case "distance" when v < 0:
                    throw new CommandException("A distance is not negative.");
                case "radius" or "diameter" when v <= 0:
                    throw new CommandException("A " + kind + " is more than nothing.");
                case "angle" when !double.IsFinite(v):
                    throw new CommandException("An angle is a number of degrees.");
            }

            // Only a literal angle is normalised; a formula stays as written.
            if (kind == "angle" && f2 is null)
            {
                c["value"] = Angle(v);
            }
        }

        return sketch;
    }

    // An angle, to a constraint, is a number of degrees in (-180, 180].
    private static double Angle(double deg)
    {
        // The remainder keeps the sign of deg. For example, 190 gives -170; -180 becomes 180; 540
        // gives 180 and stays there. The result is rounded to 9 decimals.
        var z = deg % 360;
        if (z <= -180)
        {
            z += 360;
        }

        if (z > 180)
        {
            z -= 360;
        }

        return double.Round(z, 9);
    }

    // The constraint, named, for the reasons it is refused.
    private static string Label(string kind) =>
        kind switch
        {
            "pointOn" => "Point on object",
            "distanceX" => "Horizontal distance",
            "distanceY" => "Vertical distance",
            _ => char.ToUpperInvariant(kind[0]) + kind[1..],
        };

    // Its form, in words, for when it is refused.
    private static string Takes(string kind) =>
        string.Join("; or ", Patterns[kind].Select(p => string.Join(" and ", p.Select(@set => string.Join(" or ", @set.Select(Noun))))));

    /// <summary>
    /// The constraint with each reference's location as it stands now: a point, the two ends of a
    /// segment, or a whole circle, arc or polyline. A reference whose shape is gone is marked
    /// <c>missing</c>. For a dimension, the value its formula gives (or the problem with it) and the
    /// value the shapes already have, the measured value, go with it.
    /// </summary>
    public static JsonObject Resolve(
        IModelView m, string? viewId, JsonObject c, IReadOnlyDictionary<string, double>? ps = null
    )
    {
        // The clone leaves the stored constraint untouched while the view and resolved references
        // are added.
        var o = (JsonObject)c.DeepClone();
        o["viewId"] = viewId;
        var refs = new JsonArray();
        foreach (var (id, normal) in Refs(c))
        {
            var r = new JsonObject { ["shape"] = id, ["part"] = normal, };
            // A point part wins over a segment part, and whole circles, arcs and polylines follow.
            // A shape that matches none of these keeps only its shape and part.
            if (m.Get(id) is { } e && Drafts.ShapeOf(e) is { } shape)
            {
                if (PointOf(shape, normal) is { } p)
                {
                    r["at"] = J(p);
                }
                else if (SegmentOf(shape, normal) is var (a, b))
                {
                    r["a"] = J(a);
                    r["b"] = J(b);
                }
                else if (normal == "whole" && shape is Circle circ)
                {
                    r["c"] = J(circ.C);
                    r["r"] = circ.R;
                }
                else if (normal == "whole" && shape is Arc arc)
                {
                    r["c"] = J(arc.C);
                    r["r"] = arc.R;
                    // The arc's ends are the points at its start and end parameters.
                    r["start"] = J(arc.At(arc.Start));
                    r["end"] = J(arc.At(arc.End));
                }
                else if (normal == "whole" && shape is Polyline poly)
                {
                    r["pts"] = new JsonArray(poly.Pts.Select(q => (JsonNode)J(q)).ToArray());
                }
            }
            else
            {
                r["missing"] = true;
            }

            refs.Add(r);
        }

        o["refs"] = refs;
        if (ValueKinds.Contains((string?)c["kind"]))
        {
            if ((string?)c["formula"] is { } f)
            {
                // Caller-supplied parameters are used when given; otherwise they are read for the
                // view. A failed evaluation gives a problem in place of a value.
                ps ??= ParamsOf(m, viewId);
                var (val, why) = Expr.TryEval(f, k => ps.TryGetValue(k, out var p) ? p : null);
                if (val is { } x)
                {
                    o["value"] = double.Round(x, 9);
                }
                else
                {
                    o["problem"] = why;
                }
            }

            if (Measure(m, c) is { } mv)
            {
                o["measured"] = double.Round(mv, 9);
            }
        }

        return o;
    }

    private static JsonArray J(Vec2 p)
    {
        // Both coordinates are rounded to 9 decimals, like the values beside them.
        return new JsonArray { double.Round(p.X, 9), double.Round(p.Y, 9), };
    }

    /// <summary>
    /// The value the referenced shapes now have for the dimension, or <c>null</c> where they have none.
    /// </summary>
    public static double? Measure(IModelView m, JsonObject c)
    {
        // The direction of a vector, in degrees counter-clockwise from east.
        static double Deg(Vec2 v) => Math.Atan2(v.Y, v.X) * 180 / Math.PI;
        // If any referenced shape is gone, the whole measure is null.
        var shapes = new List<(Shape shape, string part)>();
        // The i-th reference as a point, or as a segment (none gives a zero segment).
        Vec2? Point(int i) => i < shapes.Count ? PointOf(shapes[i].shape, shapes[i].part) : null;
        (Vec2 A, Vec2 B) Segment(int i) => i < shapes.Count && SegmentOf(shapes[i].shape, shapes[i].part) is { } sg ? sg : default;
        foreach (var (id, normal) in Refs(c))
        {
            if (m.Get(id) is not { } e || Drafts.ShapeOf(e) is not { } shape)
            {
                return null;
            }

            shapes.Add((shape, normal));
        }

        switch ((string?)c["kind"])
        {
            case "distanceX" or "distanceY":
                // distanceY measures along y, distanceX along x; the results are signed, second
                // minus first.
                var ax = (string?)c["kind"] == "distanceY";
                if (shapes.Count == 1 && Point(0) is { } p0)
                {
                    return (ax ? p0.Y : p0.X);
                }

                if (shapes.Count == 1 && Segment(0) is var (sa, sb))
                {
                    var sd = sb - sa;
                    return ax ? sd.Y : sd.X;
                }

                if (shapes.Count == 2 && Point(0) is { } ea && Point(1) is { } eb)
                {
                    var ed = eb - ea;
                    return ax ? ed.Y : ed.X;
                }

                return null;
            case "distance":
                if (shapes.Count == 1 && Segment(0) is var (na, nb))
                {
                    return (nb - na).Length;
                }

                if (Point(0) is { } q0 && Point(1) is { } q1)
                {
                    return (q1 - q0).Length;
                }

                // The result is the perpendicular distance from the point to the segment's line,
                // cross product over length. For example, point (0,2) and segment (0,0)–(4,0):
                // dv=(4,0), cross 4·2−0=8, divided by 4 gives 2. A segment shorter than 1e-12
                // falls back to the distance to its first end.
                if (Point(0) is { } pa && Segment(1) is var (la, lb))
                {
                    var dv = lb - la;
                    return dv.Length < 1e-12
                        ? (pa - la).Length
                        : Math.Abs((dv.X * (pa.Y - la.Y) - dv.Y * (pa.X - la.X)) / dv.Length);
                }

                return null;
            case "radius" or "diameter":
                // Only the first reference's shape counts; anything other than a circle or arc has
                // no radius.
                var r = shapes[0].shape switch
                {
                    Circle ci => ci.R,
                    Arc ar => ar.R,
                    _ => double.NaN,
                };
                return double.IsNaN(r) ? null : (string?)c["kind"] == "diameter" ? 2 * r : r;
            case "angle":
                if (shapes.Count == 1 && Segment(0) is var (va, vb))
                {
                    // A single segment gives its direction from east, normalised into (-180, 180].
                    return Angle(Deg(vb - va));
                }

                if (
                    shapes.Count == 2 && Segment(0) is var (ua, ub) && Segment(1) is var (wa, wb)
                )
                {
                    // This is the turn from the first segment to the second. For example, east
                    // then north gives 90 − 0 = 90, and north then east gives -90.
                    return Angle(Deg(wb - wa) - Deg(ub - ua));
                }

                return null;
            default:
                return null;
        }
    }

    // After a change on a view: drops the constraints that no longer hold, writes the rest back where
    // any were dropped, and solves what remains.
    internal static void AfterChange(
        ICommandContext ctx,
        string? viewId,
        IReadOnlyDictionary<string, Shape>? editedFrom = null,
        bool lenient = false,
        bool solve = true
    )
    {
        // A view with no stored constraints has nothing to drop or solve.
        var carrier = CarrierOf(ctx.Model, viewId);
        var all = ListOf(carrier);
        if (all.Count == 0)
        {
            return;
        }

        var kept = new List<JsonObject>();
        foreach (var c in all)
        {
            var why = Invalid(ctx.Model, c, viewId);
            if (why is not null)
            {
                // Each dropped constraint is recorded with its id, kind and reason on the
                // context's report.
                Report(ctx).Dropped.Add(Dropped(c, why));
            }
            else
            {
                kept.Add(c);
            }
        }

        // Writing back only when something was dropped leaves an untouched list as it is.
        if (kept.Count != all.Count)
        {
            Write(ctx, viewId, kept);
        }

        // Callers can skip solving, and an empty list is never solved.
        if (solve && kept.Count > 0)
        {
            Solve(ctx, viewId, kept, editedFrom, lenient);
        }
    }

    // Why a stored constraint no longer holds, or null: a shape that was deleted, left the sketch or
    // lost the referenced part, or a constraint that its check now refuses.
    private static string? Invalid(IModelView m, JsonObject c, string? viewId)
    {
        foreach (var (id, part) in Refs(c))
        {
            // These are the same entity rules as in Check, but here a failure means the shape was
            // deleted.
            if (m.Get(id) is not { Class: "IfcAnnotation", PredefinedType: "DRAFT", } e
                || Drafts.ShapeOf(e) is not { } shape)
            {
                return "its shape was deleted";
            }

            if (e.Str("viewId") != viewId)
            {
                return "its shape left the sketch";
            }

            // The stored part must still classify to that same normalised name; a different name
            // counts as a lost part.
            if (Classify(shape, part) is not { } k || k.Item2 != part)
            {
                return "its shape no longer has the part „" + part + "”";
            }
        }

        // The constraint as a whole must still pass its check, e.g. a formula whose parameters are gone.
        try
        {
            // Checking a clone keeps Check's normalising writes off the stored constraint; any
            // refusal message becomes the reason.
            Check(m, (JsonObject)c.DeepClone(), viewId);
        }
        catch (CommandException ex)
        {
            return ex.Message;
        }

        return null;
    }

    // A dropped constraint, for the report of a command.
    private static JsonObject Dropped(JsonObject c, string reason) =>
        new() { ["id"] = (string?)c["id"], ["kind"] = (string?)c["kind"], ["reason"] = reason, };

    /// <summary>
    /// Gets the Outcome kept for this context, with a new one supplied when there is none, so
    /// reports from one command gather together.
    /// </summary>
    internal static Outcome Report(ICommandContext ctx) =>
        Outcomes.GetValue(ctx, _ => new Outcome());
}
