using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Transport;

// Keeps elevators in step when they are moved, mirrored, copied, edited or deleted, and reruns their derived
// openings and switches when a slab or an elevator changes.
internal sealed class ElevatorFollowers : IElementPlacement, ITransformFollowers, IElementUpdate, IDeletion
{
    public bool Handles(Entity e) => e.Class == "IfcTransportElement";

    // Mirrors the element's own attributes: the rotation turns half way round, a left/right hand swaps sides and
    // every door angle is reflected.
    static JsonObject Mirrored(JsonObject attrs)
    {
        // A rotation of 90 becomes 270; the double modulo keeps a negative stored rotation inside
        // 0 to 360, and rounding drops floating noise.
        attrs["rotation"] = Math.Round((((Json.Number(attrs["rotation"]) ?? 0) + 180) % 360 + 360) % 360, 6);
        foreach (var key in new[] { "counterweight", "jackSide" })
            if (((string?)attrs[key]) is "left" or "right") attrs[key] = (string?)attrs[key] == "left" ? "right" : "left";
        // Reflection maps an angle a to 360 - a, so 90 becomes 270 and 0 stays 0.
        if (Json.Number(attrs["doorAngle"]) is { } a) attrs["doorAngle"] = Math.Round(((360 - a) % 360 + 360) % 360, 6);
        if (attrs["doorAngles"] is JsonObject angles)
            foreach (var k in angles.Select(x => x.Key).ToList())
                if (Json.Number(angles[k]) is { } d) angles[k] = Math.Round(((360 - d) % 360 + 360) % 360, 6);
        return attrs;
    }

    public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
        var attrs = Placement.Carry(e, t);
        ctx.Replace(e.With(attrs: t.Mirrored ? Mirrored(attrs) : attrs));
    }

    public string Copy(ICommandContext ctx, Entity e, Placement2D t)
    {
        var copy = Placement.DeepCopy(ctx, e, t);
        // The deep copy carries placement only, so a mirrored copy is reflected afterwards on the
        // entity as stored.
        if (t.Mirrored)
            if (ctx.Model.Get(copy) is { } m) ctx.Replace(m.With(attrs: Mirrored(m.CloneAttrs())));
        return copy;
    }

    public object? Before(ICommandContext ctx, IReadOnlySet<string> moving, IReadOnlySet<string> selected) => null;

    // Once an elevator or a slab has been moved or copied, every elevator is synced against the finished move.
    public void After(ICommandContext ctx, object? state, Placement2D t, Placement2D plan,
        IReadOnlySet<string> moving, IReadOnlySet<string> selected, IReadOnlyDictionary<string, string> copies)
    {
        bool built(Model.IModelView m, string id) => m.Get(id)?.Class is "IfcTransportElement" or "IfcSlab";
        // Copies are checked too, since a copied slab or lift can add a landing without anything
        // in the moving set being one.
        if (!moving.Any(id => built(ctx.Model, id)) && !copies.Values.Any(id => built(ctx.Model, id))) return;
        // The class list is materialised because syncing replaces entities while the loop runs.
        foreach (var lift in ctx.Model.OfClass("IfcTransportElement").ToList())
            TransportModule.Sync(ctx, lift.Id);
    }

    public void Updated(ICommandContext ctx, Entity before, Entity after)
    {
        if (after.Class == "IfcSlab")
        {
            // A changed slab may move a landing, so every elevator is synced again.
            foreach (var lift in ctx.Model.OfClass("IfcTransportElement").ToList())
                TransportModule.Sync(ctx, lift.Id);
            return;
        }
        if (after.Class != "IfcTransportElement") return;
        var a = after.CloneAttrs();
        // Normalization gets the previous attributes so it can compare against them; the entity is
        // replaced only when the text actually differs, which avoids a needless replace.
        TransportModule.Normalize(a, before.Attrs);
        if (a.ToJsonString() != after.Attrs.ToJsonString()) ctx.Replace(after.With(attrs: a));
        // Retype and sync run after the replace so they read the normalized attributes.
        TransportModule.Retype(ctx, after.Id);
        TransportModule.Sync(ctx, after.Id);
    }

    // An opening is cut by the lift and nothing else can say what it is for, so a lift that disappears without
    // taking its own openings with it leaves structural voids whose type names an object that no longer exists.
    public bool Delete(ICommandContext ctx, string id)
    {
        var e = ctx.Model.Get(id);
        if (e is not { Class: "IfcTransportElement" }) return false;
        // Openings are removed before the lift itself, while their link to it can still be looked
        // up.
        foreach (var o in TransportModule.OpeningsOf(ctx.Model, id).ToList()) ctx.Remove(o.Id);
        // The type is looked up before removal because afterwards the lift no longer points to it.
        var type = TransportModule.TypeOf(ctx.Model, e);
        ctx.Remove(id);
        // The type goes with its last occurrence, unless it still names articles.
        if (type?.Str("key") is not null && type.Attrs["articles"] is null
            && !ctx.Model.RelatedOf(type.Id, "IfcRelDefinesByType").Any())
            ctx.Remove(type.Id);
        return true;
    }
}
