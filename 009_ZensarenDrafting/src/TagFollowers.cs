/*
 * Keeps page-local tags with their elements through a move or rotate. Before returns the ids of
 * annotation tags that are selected or whose element moves, and After receives that list back as
 * its state. In After, a tag that is not selected moves only when no copies were made, its element
 * moves and it lies in plan. Each tag is then held against its element and replaced only if its
 * attributes changed. A copied tag is held against the copy of its element when that copy exists,
 * and otherwise against the original element.
 */
using System.Text.Json.Nodes;

using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>Keeps page-local tags with their elements through a move or rotate: a tag follows the
/// plan when its element moves with it, and a copied tag is held against the copy of its element.</summary>
public sealed class TagFollowers : ITransformFollowers
{
    private static Vec2 Pt(JsonNode n) => Args.PointOf(n);

    private static JsonArray J(Vec2 p) => [(JsonNode)p.X, (JsonNode)p.Y];

    /// <summary>The tags the change touches: those selected and those whose element moves.</summary>
    public object? Before(ICommandContext ctx, IReadOnlySet<string> moving, IReadOnlySet<string> selected)
        => ctx.Model.OfClass("IfcAnnotation").Where(TagHold.IsTag)
            .Where(t => selected.Contains(t.Id) || TagHold.Moves(ctx.Model, t.Str("element"), moving))
            .Select(t => t.Id).ToList();

    public void After(ICommandContext ctx, object? state, Placement2D t, Placement2D plan, IReadOnlySet<string> moving, IReadOnlySet<string> selected, IReadOnlyDictionary<string, string> copies)
    {
        // Any state other than the list that Before returned does nothing.
        if (state is not List<string> tags) return;
        var m = ctx.Model;
        bool made = copies.Count > 0;
        foreach (string id in tags)
        {
            var tag = m.Get(id); if (tag == null) continue;
            var oc = m.Get(tag.Str("element") ?? "") ?? default(Entity);
            bool inPlan = TagHold.InPlan(m, tag);
            // Once any copies exist, the original tag never follows its element by the plan.
            bool followA = !made && oc != null && TagHold.Moves(m, oc.Id, moving);
            var a = tag.CloneAttrs();
            if (!selected.Contains(id))
            {
                // A tag that is not selected and does not follow in plan is skipped, and so is its
                // copy.
                if (!(followA && inPlan)) continue;
                foreach (string k in new[] { "at", "elbow", "end" })
                    if (a[k] is JsonArray) a[k] = J(plan.Point(Pt(a[k]!)));
            }
            TagHold.Hold(m, a, oc, inPlan, null, followA ? plan : null);
            if (!JsonNode.DeepEquals(a, tag.Attrs)) ctx.Replace(tag.With(attrs: a));
            if (!copies.TryGetValue(id, out string? dupT)) continue;
            var twin = m.Get(dupT); if (twin == null) continue;
            var ta = twin.CloneAttrs();
            var target = oc;
            string? dupO = oc == null ? null : (copies.TryGetValue(oc.Id, out var x) ? x : null);
            var newEl = dupO == null ? null : m.Get(dupO);
            if (dupO != null && newEl != null)
            {
                ta["element"] = newEl.Id; target = newEl;
                // The copy's end comes from the original's stored end, mapped by t rather than by
                // plan.
                if (tag.Attrs["end"] is JsonArray) ta["end"] = J(t.Point(Pt(tag.Attrs["end"]!)));
                ta["hold"] = a["hold"]?.DeepClone();
                // If the original has no hold, the key is dropped rather than kept as null.
                if (ta["hold"] == null) ta.Remove("hold");
                TagHold.Hold(m, ta, target, inPlan, null, plan);
            }
            else TagHold.Hold(m, ta, target, inPlan, null, null);
            ctx.Replace(twin.With(attrs: ta));
        }
    }
}
