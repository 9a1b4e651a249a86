using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// Shared placement behaviour for any entity whose `points` + optional
/// `arcs` describe a path in 2D.
public sealed class LinePlacement : IElementPlacement
{
    private readonly string entityClass;

    /// `cls` is the entity's Class on the entity that the placement
    /// handles.
    public LinePlacement(string cls) { entityClass = cls; }

    public bool Handles(Entity e) =>
        // A hardscape ZensarenKerb is not placed on its own path; the own-path
        // behaviour below is only right for a standalone kerb.
        e.Class == entityClass && !(entityClass == "ZensarenKerb" && e.Str("hardscape") is not null);

    /// <summary>
    /// Rewrites points and, when mirrored, arcs and side together in one replacement; the moving
    /// set is not consulted, so every handled entity is placed the same way.
    /// </summary>
    public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
        // An entity without points has no path, so it is left untouched rather than replaced.
        if (e.Attrs["points"] is null) return;
        var s = FeatureLines.SpecOf(e.Attrs);          // arcs-aware corners
        // Edits go to a copy of the attributes, so the original entity stays unchanged until
        // Replace swaps it.
        var a = e.CloneAttrs();
        a["points"] = FeatureLines.PointsJson([.. s.Corners.Select(t.Point)], s.Z);
        // a mirrored path runs the other way round, so its arcs' centre
        // offsets follow (reflect n→−n, equivalently negate the value)
        if (t.Mirrored && a["arcs"] is JsonArray arcs)
            a["arcs"] = new JsonArray(arcs.Select(x => Json.Number(x) is double v
                                                       ? (JsonNode?)(-v)
                                                       : null).ToArray());
        // a busway kerb records which face it bounds; mirroring puts the
        // opposite face on this side
        if (t.Mirrored && entityClass == "ZensarenKerb")
            a["side"] = e.Str("side") == "left" ? "right" : "left";
        // When mirrored, a non-numeric arc entry becomes null, keeping the array the same length
        // as before.
        ctx.Replace(e.With(attrs: a));
    }
}
