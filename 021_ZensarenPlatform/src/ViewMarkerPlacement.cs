using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Moving, copying and mirroring a section or an elevation mark: an elevation's marker is only moved;
/// a section's ends, its points and its head offsets are carried by the placement, and mirroring it
/// swaps its ends.
/// </summary>
public sealed class ViewMarkerPlacement : IElementPlacement
{
    /// <summary>
    /// The `or` applies to the kind string only: the entity must be a ZensarenView whose kind is
    /// section or elevation.
    /// </summary>
    public bool Handles(Entity e) =>
        e.Class == "ZensarenView" && e.Str("kind") is "section" or "elevation";

    public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
        var moved = Carried(ctx, e, t);
        if (moved.Str("kind") == "section")
            moved = SectionViewAnchor.KeepOnModel(ctx, e, moved);
        ctx.Replace(moved);
    }

    public string Copy(ICommandContext ctx, Entity e, Placement2D t)
    {
        var view = Carried(ctx, e, t);
        // The copy gets a new id and a name from Views.CopyName, but the moved attributes.
        var copy = new Entity(ctx.NewId(), e.Class, Views.CopyName(ctx.Model, e.Name, e.Class), view.CloneAttrs(), e.PredefinedType);
        ctx.Add(copy);
        return copy.Id;
    }

    private static Entity Carried(ICommandContext ctx, Entity e, Placement2D t)
    {
        if (e.Str("kind") == "elevation")
        {
            // A turn over 1e-9 or any mirror is refused, as elevations face only the four compass
            // directions.
            if (Math.Abs(t.Turn) > 1e-9 || t.Mirrored)
                throw new CommandException("An elevation looks north, south, east or west: its marker is moved, not turned or mirrored.");
            // The marker is moved to where the placement takes the origin, so only the placement's
            // shift is used.
            return ElevationMarkers.Moved(ctx.Query, e, t.Point(new Zensaren.Geometry.Vec2()));
        }
        // Sections that follow an element are refused, as their position comes from that element.
        if (AcrossSections.Is(e) || !string.IsNullOrEmpty(e.Str("along")))
            throw new CommandException("„" + e.Name + "” follows its element: move the element, or stop following it first.");
        var attrs = e.CloneAttrs();
        foreach (var key in new[] { "start", "end" })
            if (attrs[key] is JsonArray p && p.Count >= 2)
                attrs[key] = Pts(t.Point(Args.PointOf(p)));
        if (attrs["pts"] is JsonArray corners)
        {
            // Entries in pts that are not arrays are dropped when the list is rebuilt.
            var points = corners.OfType<JsonArray>().Select(p => t.Point(Args.PointOf(p))).ToList();
            if (t.Mirrored)
            {
                // a mirrored section arcs the other way: an arc is laid out a point it starts from, one
                // it passes through and one it ends at — flipping the mark means swapping its two ends,
                // the middle one staying where it stood
                if (e.Str("curve") == "arc" && points.Count == 3) (points[0], points[2]) = (points[2], points[0]);
                else points.Reverse();
            }
            attrs["pts"] = new JsonArray(points.Select(p => (JsonNode)Pts(p)).ToArray());
        }
        // Swapped after both ends have been moved, so each stored value is already a placed point.
        if (t.Mirrored && attrs["start"] is JsonArray s && attrs["end"] is JsonArray n)
        {
            // the section's line carries its own end order — reversing it is what it means to look
            // the other way
            attrs["start"] = n.DeepClone();
            attrs["end"] = s.DeepClone();
        }
        // each head's offset is carried like its end of the section, the two swapping under a mirror;
        // a head with no offset is dropped
        var headA = SectionHeads.Offset(e, "a");
        var headB = SectionHeads.Offset(e, "b");
        var (hA, hB) = t.Mirrored ? (headB, headA) : (headA, headB);
        foreach (var (key, h) in new (string Key, Zensaren.Geometry.Vec2 V)[] { ("headA", hA), ("headB", hB) })
            if (h.Length > 1e-9) attrs[key] = Pts(t.Dir(h));
            else attrs.Remove(key);
        return e.With(null, attrs, null);
    }

    /// <summary>A point for a stored reference, rounded to nine decimals.</summary>
    internal static JsonArray Pts(Zensaren.Geometry.Vec2 p) => new() { (JsonNode)Math.Round(p.X, 9), (JsonNode)Math.Round(p.Y, 9) };
}
