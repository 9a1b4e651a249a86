#nullable enable
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// Moving or copying a filling and its opening is one design intent: dragging either
/// carries the other with it. Host: wall.
internal sealed class HostedOpenings : IHostedPlacement
{
    /// Both opening and filling: dragging the door carries the opening with it.
    public bool Handles(IModelView m, Entity e)
    {
        if (e.Class is "IfcDoor" or "IfcWindow")
            return Openings.OpeningOf(m, e.Id) is { } o
                && Openings.WallOf(m, o.Id) is { Class: "IfcWall" };
        return e.Class == "IfcOpeningElement"
            && Openings.WallOf(m, e.Id) is { Class: "IfcWall" };
    }

    public IReadOnlyList<string> Transform(ICommandContext ctx, IReadOnlyList<Entity> elements, Placement2D t, bool copy)
    {
        var m = ctx.Model;
        var targets = elements
            .Select(e => TargetOf(m, e, t))
            .DistinctBy(x => x.Opening.Id).ToList();
        if (copy) return targets.Select(x => Copy(ctx, x)).ToList();
        foreach (var x in targets)
        {
            var attrs = x.Opening.CloneAttrs();
            attrs["along"] = x.Along;
            ctx.Replace(x.Opening.With(attrs: attrs));
            // Rehost: the existing opening void only migrates together with its opening;
            // an alone-moved one needs the new void relationship. The fill already exists
            // and stays: it is the same kind of element being carried by the same door.
            if (x.Host.Id != x.Wall.Id)
            {
                // The old void link must be removed before the new one is added. Otherwise the
                // opening would void two walls.
                ctx.Unrelate("IfcRelVoidsElement", x.Opening.Id);
                ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelVoidsElement", x.Host.Id, [x.Opening.Id]));
                // The fill is re-contained only when the new host's storey differs from the fill's
                // current one, so a move along one storey leaves containment untouched.
                if (x.Fill is not null && Spatial.StoreyOf(m, x.Host.Id) is { } story
                    && Spatial.StoreyOf(m, x.Fill.Id)?.Id != story.Id)
                    Spatial.Contain(ctx, story.Id, x.Fill.Id);
            }
            // Item handedness is alive geometry for a door axis: mirroring the assembly
            // makes the door physically on the other side. The reference designation does
            // not change: GUID and type remain stable, while the content becomes another
            // instance of the same mark.
            if (x.Fill is not null && ctx.Model.Get(x.Fill.Id) is { } fill)
                ctx.Replace(fill.With(attrs: Flipped(fill, x)));
        }
        // After moving everything: an opening loaning studs from a neighbor must not
        // mask its own conflict or vote on the others.
        foreach (var x in targets)
            Openings.CheckFits(m, x.Host, x.Along, x.Sill, x.Width, x.Height, x.Opening.Id);
        return Array.Empty<string>();      // nothing new: GUIDs are stable
    }

    /// Where the opening will be after the transform: a filling may have been selected
    /// instead (the opening is under it), or the transform may have moved it to the next
    /// wall (the void migrates along).
    private static Target TargetOf(IModelView m, Entity e, Placement2D t)
    {
        // Handles has already confirmed that a selected filling has an opening and a wall, so the
        // null-forgiving lookups here rely on that check.
        var opening = e.Class == "IfcOpeningElement" ? e : Openings.OpeningOf(m, e.Id)!;
        var fill = e.Class == "IfcOpeningElement" ? Openings.FillOf(m, e.Id) : e;
        var wall = Openings.WallOf(m, opening.Id)!;
        var placed = Openings.Place(m, opening);
        // Frames on the old side: the opening's point is taken on its own wall axis,
        // transformed, and then located on the destination wall, which provides depth,
        // height and storey.
        var f = Openings.FrameOf(m, wall, placed.Along);
        var p = t.Point(f.Start + f.Dir * placed.Along);
        // A point off every finished wall falls back to the original wall, so the opening keeps
        // its old wall and overflows its ends instead of being dropped.
        var host = Inside(m, wall, p) ? wall
            : WallAt(m, wall, p) ?? wall;       // off every finished wall: overflow stays
        var along = Openings.AlongOf(host, p);
        var hf = Openings.FrameOf(m, host, along);
        return new Target(opening, fill, wall, host, along, placed.Sill, placed.Width, placed.Height,
            Vec2.Dot(t.Dir(f.Dir), hf.Dir) < 0,
            Vec2.Dot(t.Dir(f.Left), hf.Left) < 0);
    }

    /// Inside the wall in both directions: lengthwise (axis) and crosswise (between its
    /// faces), with a small tolerance.
    internal static bool Inside(IModelView m, Entity wall, Vec2 p)
    {
        var along = Openings.AlongOf(wall, p);
        // The 1e-6 tolerance keeps a point sitting exactly on a wall end inside that wall.
        if (along < -1e-6 || along > PathCurve.Of(wall).Length + 1e-6) return false;
        var wf = Openings.FrameOf(m, wall, along);
        // Signed crosswise offset from the axis point at along, measured on the left normal and
        // compared against the face range YMin to YMax.
        var y = Vec2.Dot(p - (wf.Start + wf.Dir * along), wf.Left);
        return y >= wf.YMin - 1e-6 && y <= wf.YMax + 1e-6;
    }

    /// Same storey and another wall containing the point: where the opening lands
    /// crossing from one wall to the next.
    internal static Entity? WallAt(IModelView m, Entity wall, Vec2 p)
    {
        var storey = Spatial.StoreyOf(m, wall.Id);
        // The first matching wall wins. Where two walls on the same storey overlap at p, list
        // order decides the host.
        return m.OfClass("IfcWall").FirstOrDefault(w => w.Id != wall.Id
            && Spatial.StoreyOf(m, w.Id)?.Id == storey?.Id
            && Inside(m, w, p));
    }

    /// Mirrored item handedness for the final host frame: each reversed axis toggles
    /// the corresponding flag.
    private static JsonObject Flipped(Entity fill, Target x)
    {
        var attrs = fill.CloneAttrs();
        if (x.FlipHand) attrs["flipHand"] = !fill.Bool("flipHand");
        if (x.FlipSide) attrs["flipSide"] = !fill.Bool("flipSide");
        return attrs;
    }

    /// Copy: new opening (clone along the host frame) and new filling, fresh GUIDs.
    private static string Copy(ICommandContext ctx, Target x)
    {
        var m = ctx.Model;
        // A copy is fit-checked before it exists, with no id to exclude. The original opening
        // therefore still counts as a neighbour here.
        Openings.CheckFits(m, x.Host, x.Along, x.Sill, x.Width, x.Height);
        var attrs = x.Opening.CloneAttrs();
        attrs["along"] = x.Along;
        var copy = new Entity(ctx.NewId(), "IfcOpeningElement", x.Opening.Name, attrs, x.Opening.PredefinedType);
        ctx.Add(copy);
        ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelVoidsElement", x.Host.Id, [copy.Id]));
        if (x.Fill is null) return copy.Id;
        // New instance from the same type: the pattern creates new numbers without
        // inventing a new part.
        var type = m.RelatingOf(x.Fill.Id, "IfcRelDefinesByType");
        var mark = (type is null ? null : JoinerySpec.From(type.Attrs["spec"]))?.Mark ?? "";
        // A type with a non-empty mark gives mark plus the next number counted across all elements
        // of the fill's class. Without a type or mark, the copy reuses the source name.
        var name = mark.Length > 0 ? $"{mark}{Numbering.Next(m.OfClass(x.Fill.Class))}" : x.Fill.Name;
        var filling = new Entity(ctx.NewId(), x.Fill.Class, name, Flipped(x.Fill, x), x.Fill.PredefinedType);
        ctx.Add(filling);
        ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelFillsElement", copy.Id, [filling.Id]));
        // Same type as the original: the copy is another instance, not another thing.
        if (type is not null) ctx.Relate("IfcRelDefinesByType", type.Id, filling.Id);
        if (Spatial.StoreyOf(m, x.Host.Id) is { } s)
            Spatial.Contain(ctx, s.Id, filling.Id);
        return filling.Id;
    }

    private readonly record struct Target(Entity Opening, Entity? Fill,
        Entity Wall, Entity Host, double Along, double Sill, double Width, double Height,
        bool FlipHand, bool FlipSide);
}
