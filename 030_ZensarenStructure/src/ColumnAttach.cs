using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>How a column's top and bottom attach to bodies. A column goes to a level by its own height and
/// base offset, so a level is refused. A steel column's ends attach with the steel members, and a column with
/// no point to stand on can't attach at all. The result reports the drawn and built heights and the base. It
/// also gives how the end is shaped (its own cut, one plane, several planes or a boolean), the planes' normals,
/// and the end's height at each break along the section's outline.</summary>
internal sealed class ColumnAttach : IAttachable
{
    public IReadOnlyList<string> Classes => ["IfcColumn"];
    public bool Handles(Entity e) => e.Class == "IfcColumn";
    public IReadOnlyList<string> Ends(Entity e) => ["top", "bottom"];

    public string? Refuse(IModelView m, Entity e, AttachSpec spec, IReadOnlyList<Entity> targets)
    {
        if (spec.Level != null)
            return $"„{e.Name}” goes to a level by its own height and base offset; its {spec.End} attaches to bodies.";
        // Steel ends are refused before the missing-point check, so a steel column without a point
        // reports its steel ends.
        if (e.Attrs["steelEnds"] is JsonObject)
            return $"„{e.Name}” has steel ends: a steel column's ends attach with the steel members (a later stage).";
        // A column with no "at" point has nowhere to place its section or base, so nothing can be
        // worked out for it.
        return e.Attrs["at"] == null ? $"„{e.Name}” has no point to stand on." : null;
    }

    public void Attach(ICommandContext ctx, Entity e, AttachSpec spec) => AttachRelations.Set(ctx, e, spec);
    public void Detach(ICommandContext ctx, Entity e, string end) => AttachRelations.Clear(ctx, e, end);
    public AttachState? StateOf(IModelView m, Entity e, string end) => AttachRelations.State(m, e, end);

    public JsonObject Result(IModelView m, IServices services, Entity e, string end, AttachSpec? asIf)
    {
        // With asIf, the ends are built as if that spec were already attached, and the model is
        // not changed.
        var built = asIf != null ? ColumnEnds.Preview(m, e, services, asIf) : ColumnEnds.Of(m, e, services);
        var mine = end == "top" ? built.Top : built.Bottom;
        (IReadOnlyList<Vec2> ring, _) = ColumnEnds.Rings(e, built.Section, false);
        var outline = new JsonArray();
        for (int i = 0; i < ring.Count; i++)
        {
            var p = ring[i];
            var q = ring[(i + 1) % ring.Count];
            // Breaks gives fractions along p→q that end at the next corner. Dropping the last one
            // keeps each corner once, because the next edge starts there.
            foreach (double t in ColumnEnds.Breaks(mine, p, q, services, m).SkipLast(1)) // one segment per break
            {
                // A break at t = 0.25 on the edge (0,0)→(4,0) lands at (1,0). Its height is the
                // end's height at that point.
                var d = p + (q - p) * t;
                outline.Add(new JsonArray(d.X, d.Y, mine.At(d)));
            }
        }
        return new JsonObject { ["height"] = built.DrawnHeight, ["built"] = built.Height, ["base"] = built.Base,
            ["axis"] = mine.Axis, ["path"] = !mine.Shaped ? "own" : mine.Boolean ? "boolean" : mine.Planes.Count == 1 ? "plane" : "planes",
            ["planes"] = new JsonArray(mine.Planes.Select(pl => { var n = pl.Normal(mine.Top); return (JsonNode)new JsonArray(n.X, n.Y, n.Z); }).ToArray()),
            ["outline"] = outline,
            ["problems"] = new JsonArray(built.Problems.Select(p => (JsonNode)p).ToArray()) };
    }
}
