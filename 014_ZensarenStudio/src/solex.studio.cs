using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Drafting;
using Zensaren.Drafting.Cad;
using Zensaren.Platform;
using Zensaren.Model;
using Zensaren.Geometry;
using Zensaren.Drawing;

namespace Zensaren.Studio;
public static class StairSketches
{
/// <summary>The key a stair-sketch view keeps its stair under, or the storey and type a new stair takes.</summary>
public const string OfKey = "stairSketchOf";

/// <summary>Its climb, inverted.</summary>
public const string FlipKey = "stairSketchFlip";

/// <summary>The command this gesture runs, from the catalog; a product without the module
/// still stops short, in words, where it stopped.</summary>
static CommandEntry Command(ICommandContext ctx, string name) =>
    (ctx.Services as ModuleCatalog)?.Command(name) is { } c ? c
        : throw new CommandException($"A stair by sketch needs {name}, not in this product.");

/// <summary>The view a stair's sketch draws on, or none.</summary>
public static Entity? ViewOf(IModelView m, string stairId) =>
    m.OfClass("ZensarenView").FirstOrDefault(v => v.Str(OfKey) == stairId);

/// <summary>A shape's sides, each a path: a line and each piece of a polyline with rise 0, an
/// arc as one piece bowed by its rise. A circle and an ellipse draw no stair's sides: a throw
/// in words.</summary>
public static IEnumerable<JsonArray> Pieces(Shape s)
{
    // A shape of any other kind yields no pieces, so it adds nothing to the stair.
    switch (s)
    {
        case Drafting.Cad.Line l: yield return PieceOf(l.A, l.B, 0); break;
        case Drafting.Cad.Polyline p:
            // A closed polyline adds the piece from its last point back to its first. Four points
            // give four pieces when closed and three when open. An open polyline of no points
            // gives none.
            for (int i = 0; i < (p.Closed ? p.Pts.Count : p.Pts.Count - 1); i++)
                yield return PieceOf(p.Pts[i], p.Pts[(i + 1) % p.Pts.Count], 0);
            break;
        // The rise is the arc's sagitta, negated: R = 2 with a sweep of π gives 2 · (1 − cos(π/2))
        // = 2, so the rise is −2. ShapeOf reads a negative rise as running from Start to End, so
        // the two signs must change together.
        case Drafting.Cad.Arc a: yield return PieceOf(a.At(a.Start), a.At(a.End), -a.R * (1 - Math.Cos(a.Sweep / 2))); break;
        case Drafting.Cad.Circle: throw new CommandException("A circle is no line of a stair's sketch: draw the sides as arcs, each from one end to the other.");
        case Drafting.Cad.Ellipse: throw new CommandException("An ellipse is no line of a stair's sketch: draw the sides as lines and arcs.");
    }
}

/// <summary>The shape one path describes: an arc where its rise bows it, else a line.</summary>
public static Shape ShapeOf(Vec2 a, Vec2 b, double rise)
{
    var c = new PathCurve(a, b, rise);
    double Angle(Vec2 p) => Math.Atan2(p.Y - c.Centre.Y, p.X - c.Centre.X);
    // A positive rise bows the other way, so the angles are swapped to keep the arc on the side
    // the rise names.
    return !c.IsArc ? new Drafting.Cad.Line(a, b)
        : rise < 0 ? new Drafting.Cad.Arc(c.Centre, c.Radius, Angle(a), Angle(b))
        : new Drafting.Cad.Arc(c.Centre, c.Radius, Angle(b), Angle(a));
}

public static void Register(IModuleRegistry r)
{
    r.Command("editStairSketch", "Stair by sketch", (ctx, a) =>
    {
        var model = ctx.Model;
        Entity? stair = null;
        Entity stairStorey;
        JsonNode of;
        string? sid = (string?)a["id"];
        if (sid is not null)
        {
            stair = model.Get(sid) ?? throw new CommandException("The stair is not in the project.");
            if (stair.Class != "IfcStair") throw new CommandException("Only a stair is drawn by sketch.");
            if (stair.Attrs["reference"] is not null) throw new CommandException("A stair kept as a reference from its file is not drawn by sketch.");
            // The stair's own view, when open already, is answered as it stands.
            if (ViewOf(model, sid) is { } mine) return new JsonObject
            {
                ["viewId"] = mine.Id,
                ["ids"] = new JsonArray([.. Drafts.On(model, mine.Id).Select(d => (JsonNode?)d.Id)]),
            };
            stairStorey = Spatial.StoreyOf(model, sid) ?? throw new CommandException("The stair stands on no storey.");
            of = sid;
        }
        else
        {
            // Or on a storey chosen, the first where none is named.
            stairStorey = (a["storeyId"] is { } sz ? model.Get((string)sz!) : Spatial.Storeys(model).FirstOrDefault())
                ?? throw new CommandException("The project has no storey.");
            if (stairStorey.Class != "IfcBuildingStorey") throw new CommandException("A stair stands on a storey.");
            var opts = new JsonObject { ["storeyId"] = stairStorey.Id };
            if ((string?)a["typeId"] is { } sty) opts["typeId"] = sty;
            of = opts;
        }
        var made = Command(ctx, "view.create").Handler(ctx, new JsonObject
        {
            ["kind"] = "plan", ["storeyId"] = stairStorey.Id,
            ["name"] = stair is not null ? "Sketch: " + stair.Name : "Sketch: new stair",
        }) as JsonObject;
        // A result with no id looks up the empty id and ends in the same refusal.
        var view = model.Get((string?)made?["id"] ?? "")
            ?? throw new CommandException("The sketch's view could not be made.");
        var rec = view.CloneAttrs();
        // A JsonNode can belong to only one parent, so the stored copy is a clone of the id or
        // options.
        rec[OfKey] = of.DeepClone();
        // Its element stands down while the sketch is open.
        if (stair is not null) rec["hiddenElements"] = new JsonArray((JsonNode)stair.Id);
        var done = new List<string>();
        // Its lines as the stair's own sketch gives them, each drawn with its role.
        if (stair is not null && ctx.Services is ModuleCatalog cat
            && cat.Query("architecture.stairSketch")?.Invoke(ctx.Query, new JsonObject { ["id"] = stair.Id }) is JsonObject at)
        {
            if (at["flip"] is JsonValue f && f.TryGetValue<bool>(out var fl) && fl) rec[FlipKey] = true;
            foreach (var (key, role) in new[] { ("boundary", "boundary"), ("riser", "riser"), ("path", "path") })
                foreach (var pt in (at[key] as JsonArray ?? []).OfType<JsonArray>())
                {
                    // A missing or non-numeric entry reads as 0. A path of four numbers takes a
                    // rise of 0 and draws as a line.
                    var c = pt.Select(x => Json.Number(x) ?? 0).ToArray();
                    done.Add(Drafts.Add(ctx, view.Id, "0",
                        ShapeOf(new Vec2(c[0], c[1]), new Vec2(c[2], c[3]), c.Length > 4 ? c[4] : 0), role).Id);
                }
        }
        else rec.Remove("hiddenElements");
        ctx.Replace(view.With(attrs: rec));
        return new JsonObject { ["viewId"] = view.Id, ["ids"] = new JsonArray([.. done.Select(x => (JsonNode?)x)]) };
    });
    // Finish: a new stair is added of the sketch's lines, an edited one updated by them, and
    // the view and its drafts go.
    r.Command("finishStairSketch", "Finish stair sketch", (ctx, a) =>
    {
        var view = Views.Find(ctx.Model, (string)a["viewId"]! ?? "") ?? throw new CommandException("There is no such view.");
        var of = view.Attrs[OfKey] ?? throw new CommandException("That view is not a stair's sketch.");
        var drafts = Drafts.On(ctx.Model, view.Id).ToList();
        var p = Lines(drafts);
        // A missing flip is the view's own.
        if (a["flip"] is JsonValue f && f.TryGetValue<bool>(out var fl) ? fl : view.Bool(FlipKey)) p["flip"] = true;
        string made;
        if (of is JsonObject st)
        {
            // A new stair, on the storey the sketch was opened on.
            p["storeyId"] = (string)st["storeyId"]!;
            // A type that is no longer in the project is dropped, and the stair is added without
            // one.
            if ((string?)st["typeId"] is { } ty && ctx.Model.Get(ty) is not null) p["typeId"] = ty;
            made = (string)(Command(ctx, "architecture.addSketchStair").Handler(ctx, p) as JsonObject)!["id"]!;
        }
        else
        {
            // An edited stair: the same lines into it.
            made = (string?)of ?? "";
            if (ctx.Model.Get(made) is null) throw new CommandException("The stair whose sketch this is is gone.");
            p["id"] = made;
            Command(ctx, "architecture.updateStairSketch").Handler(ctx, p);
        }
        // The sketch is dropped only after the stair command returns. A command that throws leaves
        // the view and its lines in place.
        Drop(ctx, view, drafts);
        return new JsonObject { ["id"] = made };
    });
    // The sketch's climb turned the other way, or set as asked.
    r.Command("flipStairSketch", "Stair sketch climbs the other way", (ctx, a) =>
    {
        var view = Views.Find(ctx.Model, (string)a["viewId"]! ?? "") ?? throw new CommandException("There is no such view.");
        if (view.Attrs[OfKey] is null) throw new CommandException("That view is not a stair's sketch.");
        var rec = view.CloneAttrs();
        // With no flip given, the stored flip is toggled. Its key is removed, not set to false,
        // when the climb is not inverted.
        if (a["flip"] is JsonValue f && f.TryGetValue<bool>(out var fl) ? fl : !view.Bool(FlipKey)) rec[FlipKey] = true;
        else rec.Remove(FlipKey);
        ctx.Replace(view.With(attrs: rec));
        return null;
    });
    // Cancel: the stair is left as it was; the view and its drafts go.
    r.Command("cancelStairSketch", "Cancel stair sketch", (ctx, a) =>
    {
        var view = Views.Find(ctx.Model, (string)a["viewId"]! ?? "") ?? throw new CommandException("There is no such view.");
        if (view.Attrs[OfKey] is null) throw new CommandException("That view is not a stair's sketch.");
        Drop(ctx, view, Drafts.On(ctx.Model, view.Id).ToList());
        return null;
    });
    // What finishing would say of the sketch as it stands: the stair command's own check, its
    // refusal answered as an error. A view that is no stair's sketch answers nothing.
    r.Query("stairSketchCheck", (q, a) =>
    {
        // A missing view and a view with no stair key both answer null, not an error.
        if (Views.Find(q.Model, (string)a["viewId"]! ?? "") is not { } v || v.Attrs[OfKey] is not { } of) return null;
        var p = Lines(Drafts.On(q.Model, v.Id));
        if (a["flip"] is JsonValue f && f.TryGetValue<bool>(out var fl) ? fl : v.Bool(FlipKey)) p["flip"] = true;
        if (of is JsonObject st)
        {
            p["storeyId"] = (string)st["storeyId"]!;
            if ((string?)st["typeId"] is { } ty) p["typeId"] = ty;
        }
        else p["id"] = (string)of!;
        // Without the catalog or the check query, the answer is null. Only a CommandException
        // becomes an ok false answer; other exceptions pass through.
        try { return (q.Services as ModuleCatalog)?.Query("architecture.stairSketchCheck")?.Invoke(q, p); }
        catch (CommandException ex) { return new JsonObject { ["ok"] = false, ["error"] = ex.Message }; }
    });
}

/// <summary>The sketch's lines by role — boundary, riser, path — each shape's pieces as paths;
/// fills, other roles and drafts without a shape are left out.</summary>
static JsonObject Lines(IEnumerable<Entity> drafts)
{
    // All three roles are always present, empty when the sketch has none of that role.
    var p = new JsonObject { ["boundary"] = new JsonArray(), ["riser"] = new JsonArray(), ["path"] = new JsonArray() };
    foreach (var d in drafts)
    {
        // A draft with a hatch is a fill and adds no line, even when its role is one of the three.
        if (d.Str("role") is not { } role || role is not ("boundary" or "riser" or "path")
            || d.Attrs["hatch"] is not null || Drafts.ShapeOf(d) is not { } s) continue;
        foreach (var j in Pieces(s)) ((JsonArray)p[role]!).Add(j);
    }
    return p;
}

/// <summary>Take the sketch away: its view's drafts, the view's constraint carrier if it has
/// one, and the view itself.</summary>
static void Drop(ICommandContext ctx, Entity view, IEnumerable<Entity> drafts)
{
    foreach (var d in drafts) ctx.Remove(d.Id);
    // The carrier goes before the view it is found by.
    if (SketchConstraints.CarrierOf(ctx.Model, view.Id) is { } car) ctx.Remove(car.Id);
    ctx.Remove(view.Id);
}

/// <summary>One path as the stair commands take it: its ends and its rise.</summary>
internal static JsonArray PieceOf(Vec2 a, Vec2 b, double rise) => [a.X, a.Y, b.X, b.Y, rise];
}

/// <summary>The fill cut elements are drawn with: white paper, for any cut that is not a void.</summary>
internal sealed class StudioCutFill : ICutFill
{
    public const string Paper = "#ffffff";
    /// <summary>
    /// Null leaves an element unfilled. That is the answer for an element with no operation, and
    /// for a void.
    /// </summary>
    public string? FillOf(Zensaren.Model.IModelView model, Zensaren.Model.Entity element) =>
        element.Str("operation") is null || StudioModule.IsVoid(element) ? null : Paper;
}
