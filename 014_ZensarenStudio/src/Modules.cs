using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
namespace Zensaren.Studio;

/// <summary>Moves and copies a design, carrying its sketch along when it is drawn on the plan.</summary>
public sealed class StudioPlacement : IElementPlacement
{
    public bool Handles(Entity e) => e.Str("operation") is not null && StudioModule.Classes.Contains(e.Class);

    /// <summary>A design's sketch: its profile's outline and holes, its guide, end profile and rail, and its further profiles.</summary>
    private static List<Entity> Sketch(IModelView m, Entity e)
    {
        var results = new List<Entity>();
        var source = m.Get(e.Str("profile") ?? "");
        if (source is null)
            return results;
        // When the profile has no outline, the profile itself stands for the outline.
        var ids = Sketches.OutlineOf(m, source)?.Ids.ToList() ?? [source.Id];
        ids.AddRange(Sketches.HoleOutlines(m, source, [source.Id]).SelectMany(h => h.Ids));
        ids.AddRange(new[]
        {
            e.Str("guide"), e.Str("endProfile"), e.Str("rail")
        }.OfType<string>());
        ids.AddRange((e.Attrs["profiles"] as JsonArray)?.Select(x => (string?)x).OfType<string>() ?? []);
        // Distinct keeps a shared sketch entity from being carried or copied twice; ids that no
        // longer resolve are dropped.
        results.AddRange(ids.Distinct().Select(m.Get).OfType<Entity>());
        return results;
    }

    public IEnumerable<string> Dependents(IModelView m, Entity e) => OnPlan(m, e) ? Sketch(m, e).Select(x => x.Id) : [];

    /// <summary>A design on the plan is one whose sketch lies in a plan view, or in no view at all.</summary>
    private static bool OnPlan(IModelView m, Entity e) => FromSketch(e)
        && (Views.Find(m, m.Get(e.Str("profile") ?? "")?.Str("viewId") ?? "")?.Str("kind") is null or "plan");

    /// <summary>Rings, boxes and walls can only be moved or copied when they are sketched on the plan.</summary>
    private static void ThickOnPlan(IModelView m, Entity e)
    {
        // These thick elements cannot be placed off the plan by a plan move, so the command stops
        // before anything changes.
        if (e.Str("operation") is "ring" or "box" or "wall" && !OnPlan(m, e))
            throw new CommandException($"„{e.Name}” is sketched on a section, an elevation or a reference plane: move its sketch there, or move the plane it lies on.");
    }

    private static bool FromSketch(Entity e) => e.Str("operation") is "extrude" or "revolve" or "sweep" or "loft" or "ring" or "wall" or "followMe" or "box";

    private static JsonObject Carried(IModelView m, Entity e, Placement2D t)
    {
        Vec3 PointOf(Vec3 p)
        {
            var a = t.Point(p.Xy);
            return new(a.X, a.Y, p.Z);
        }
        Vec3 DirOf(Vec3 v)
        {
            var a = t.Dir(v.Xy);
            return new(a.X, a.Y, v.Z);
        }
        var d = e.CloneAttrs();
        switch (e.Str("operation"))
        {
            case "primitive" or "body" or "subd":
                if (Features.P(d["at"]) is { } at)
                    d["at"] = Features.J(PointOf(at));
                d["rotation"] = t.Angle(e.Num("rotation") * System.Math.PI / 180) * 180 / System.Math.PI;
                break;
            case "prism":
                if (d["outline"] is JsonArray outline)
                    d["outline"] = new JsonArray(outline.Select(Features.P).OfType<Vec3>().Select(p => Features.J(PointOf(p))).ToArray());
                if (d["holes"] is JsonArray holes)
                    d["holes"] = new JsonArray(holes.OfType<JsonArray>().Select(h => (JsonNode)new JsonArray(h.Select(Features.P).OfType<Vec3>().Select(p => Features.J(PointOf(p))).ToArray())).ToArray());
                if (Features.P(d["normal"]) is Vec3 n)
                    d["normal"] = Features.J(DirOf(n));
                break;
            case "part":
                var point = t.Point(Args.TryPoint(e.Attrs["at"]).GetValueOrDefault());
                d["at"] = new JsonArray((JsonNode)point.X, point.Y);
                var rotation = t.Angle(e.Num("rotation") * System.Math.PI / 180) * 180 / System.Math.PI;
                // The double modulo folds negative angles into [0, 360), e.g. -90 becomes 270;
                // rounding to 9 places keeps float noise from yielding values like 359.9999999999.
                d["rotation"] = System.Math.Round((rotation % 360d + 360d) % 360d, 9);
                if (t.Mirrored)
                {
                    d["mirror"] = !e.Bool("mirror");
                    // A mirrored placement flips the part's mirror flag and turns it a further
                    // half turn, so -90 stored as 270 becomes 90.
                    d["rotation"] = System.Math.Round(((rotation + 180d) % 360d + 360d) % 360d, 9);
                }
                break;
        }
        // Off the plan, the stored placement is carried along as well.
        if (FromSketch(e) && !OnPlan(m, e))
        {
            // With no stored placement, the identity frame is used: three unit axes followed by a
            // zero origin.
            var old = StudioModule.Placed(e) ?? new double[] { 1d, 0d, 0d, 0d, 1d, 0d, 0d, 0d, 1d, 0d, 0d, 0d };
            // The placement holds twelve numbers: X, Y and Z axes at 0, 3 and 6, then the origin
            // at 9.
            Vec3 X(int v) => new(old[v], old[v + 1], old[v + 2]);
            var ax = DirOf(X(0));
            var ay = DirOf(X(3));
            var az = DirOf(X(6));
            // The origin is moved as a point, while the axes are only turned as directions.
            var origin = PointOf(X(9));
            d["placed"] = StoredBodies.WriteXf([ax.X, ax.Y, ax.Z, ay.X, ay.Y, ay.Z, az.X, az.Y, az.Z, origin.X, origin.Y, origin.Z]);
        }
        if (Features.Map(e.Attrs["features"] as JsonArray, t) is { } fs)
            d["features"] = fs;
        return d;
    }

    public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
        ThickOnPlan(ctx.Model, e);
        // The sketch underfoot is carried with it rather than left pointing at where the element used to be.
        if (OnPlan(ctx.Model, e))
            foreach (var d in Sketch(ctx.Model, e).Where(d => !moving.Contains(d.Id)))
                if (Drafts.ShapeOf(d) is { } s)
                    Drafts.Set(ctx, d, AnnotationPlacement.Map(s, t));
        ctx.Replace(e.With(null, attrs: Carried(ctx.Model, e, t)));
    }

    public string Copy(ICommandContext ctx, Entity e, Placement2D t)
    {
        // A box slab is not copied on its own: its own id is returned.
        if (e.Str("operation") == "boxSlab")
            return e.Id;
        ThickOnPlan(ctx.Model, e);
        // Attributes are computed from the original before any new sketch is added, so the plan
        // check still sees the original's profile.
        var attrs = Carried(ctx.Model, e, t);
        if (OnPlan(ctx.Model, e))
        {
            // A new copy of its drawing, not the original's.
            var map = new Dictionary<string, string>();
            foreach (var d in Sketch(ctx.Model, e))
                if (Drafts.ShapeOf(d) is { } s)
                    map[d.Id] = Drafts.Add(ctx, d.Str("viewId"), d.Str("layer"), AnnotationPlacement.Map(s, t)).Id;
            foreach (var key in new[] { "profile", "guide", "endProfile", "rail" })
                if (e.Str(key) is { } v)
                    attrs[key] = map.GetValueOrDefault(v) ?? v;
            if (e.Attrs["profiles"] is JsonArray list)
                attrs["profiles"] = new JsonArray(list.Select(x => (JsonNode?)(map.GetValueOrDefault((string?)x ?? "") ?? (string?)x)).ToArray());
            // Constraints are copied only among the new sketch entities, using the old-to-new id
            // map.
            SketchConstraints.CopyAmong(ctx, map, t);
        }
        var copy = new Entity(ctx.NewId(), e.Class, e.Name, attrs, e.PredefinedType);
        ctx.Add(copy);
        // The copy joins the original's storey and type so it sits where the original does.
        if (Spatial.StoreyOf(ctx.Model, e.Id) is { } storey)
            Spatial.Contain(ctx, storey.Id, copy.Id);
        if (ctx.Model.RelatingOf(e.Id, "IfcRelDefinesByType") is { } type)
            ctx.Relate("IfcRelDefinesByType", type.Id, copy.Id);
        if (e.Str("operation") == "box")
            Boxes.Reconcile(ctx, copy);
        return copy.Id;
    }
}

/// <summary>Moves a design's point with its storey.</summary>
public sealed class StudioStoreyShift : IStoreyShift
{
    /// <summary>A primitive, body or subdivision surface has its point raised by the storey's shift; anything else is left alone.</summary>
    public JsonObject? Shifted(Entity e, double dz)
    {
        // Only point-placed designs carry a height in "at"; returning null leaves everything else
        // to other handlers.
        if (e.Str("operation") is not ("primitive" or "body" or "subd") || Features.P(e.Attrs["at"]) is not { } p)
            return null;
        var a = e.CloneAttrs();
        a["at"] = Features.J(new Vec3(p.X, p.Y, p.Z + dz));
        return a;
    }
}

/// <summary>Raises a design by a move step at the end of its features.</summary>
public sealed class StudioRise : IElementRise
{
    public bool Handles(Entity e) => e.Str("operation") is not null && StudioModule.Classes.Contains(e.Class);

    /// <summary>A last move that is only vertical takes up the rise, and is dropped when it comes to nothing; otherwise a new move is added.</summary>
    public bool Lift(ICommandContext ctx, Entity e, double dz)
    {
        // Features are deep-cloned so the edits below never touch the entity's stored attributes
        // before the replace.
        var features = (e.Attrs["features"] as JsonArray)?.OfType<JsonObject>().Select(f => (JsonObject)f.DeepClone()).ToList() ?? [];
        JsonObject? last = features.Count > 0 ? features[^1] : null;
        // Only an enabled move whose X and Y are both effectively zero may absorb the rise; any
        // sideways component means a new step is added instead.
        if (last is not null && (string?)last["op"] == "move" && !Features.Off(last) && Features.P(last["by"]) is { } by
            && System.Math.Abs(by.X) < 1e-12 && System.Math.Abs(by.Y) < 1e-12)
        {
            // The sum is rounded to micrometre-scale steps so repeated rises do not pile up float
            // error, e.g. 0.1 + 0.2 stores 0.3.
            var z = System.Math.Round((by.Z + dz) * 1e6) / 1e6;
            // A rise that cancels the earlier one leaves no step at all rather than a zero move.
            if (System.Math.Abs(z) < 1e-9)
                features.RemoveAt(features.Count - 1);
            else
                last["by"] = new JsonArray(0d, 0d, z);
        }
        else
            features.Add(new JsonObject { ["op"] = "move", ["by"] = new JsonArray(0d, 0d, dz) });
        var a = e.CloneAttrs();
        // An empty feature list is removed entirely rather than stored as an empty array.
        if (features.Count == 0)
            a.Remove("features");
        else
            a["features"] = new JsonArray(features.Select(f => (JsonNode)f).ToArray());
        ctx.Replace(e.With(null, attrs: a));
        return true;
    }
}
