using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A plan's level tags (Views.TagMarks): the room and space numbers and names a view owns, kept as
/// annotations naming the view as their <c>owner</c> and what they are <c>on</c>, each with its place and its
/// strokes in paper millimetres.</summary>
internal static class Tags
{
    /// <summary>The class a level tag is kept as.</summary>
    public const string Class = "IfcAnnotation";

    /// <summary>A tag as it stands on a drawing: its strokes in view units.</summary>
    public sealed record Placed(List<(Vec2 A, Vec2 B)> Lines);

    /// <summary>Where a tag stands at a drawing scale: its strokes (<c>lines</c>, [x0, y0, x1, y1] in paper
    /// millimetres) laid at its point (<c>at</c>) by the model units a paper millimetre takes; null for a tag
    /// without a point.</summary>
    public static Placed? Position(IModelView m, Entity tag, double scaleRatio)
    {
        if (Args.TryPoint(tag.Attrs["at"]) is not { } at) return null;
        var lines = (tag.Attrs["lines"] as JsonArray ?? []).OfType<JsonArray>().Where(l => l.Count >= 4)
            .Select(l => (at + new Vec2(Json.Number(l[0]) ?? 0, Json.Number(l[1]) ?? 0) * scaleRatio,
                at + new Vec2(Json.Number(l[2]) ?? 0, Json.Number(l[3]) ?? 0) * scaleRatio)).ToList();
        return new(lines);
    }
}

/// <summary>The members the level tags are read through (Views.TagMarks).</summary>
internal static class TagMembers
{
    extension(Entity e)
    {
        /// <summary>What a level tag is on: rooms or spaces.</summary>
        public string? On => e.Str("on");
    }

    extension(IModelView m)
    {
        /// <summary>Whether an entity owns a component of this kind (an entity naming it as its <c>owner</c> and the
        /// kind as its <c>component</c>) that passes the test.</summary>
        public bool Component(Entity owner, string kind, Func<Entity, bool> test) =>
            m.Entities.Any(x => x.Str("owner") == owner.Id && x.Str("component") == kind && test(x));
    }

    extension(ViewContext c)
    {
        /// <summary>The model units one paper millimetre takes at the view's scale.</summary>
        public double ScaleRatio => c.Mm;
    }
}
