using System.Text.Json.Nodes;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>An arrayed line: a drawn line, arc or circle to repeat along.</summary>
internal sealed class ShapeArrayPaths : IArrayPaths
{
    public ArrayPath? PathOf(IModelView m, Entity e)
    {
        if (e.Class != "IfcAnnotation" || Drafts.ShapeOf(e) is not { } shape) return null;
        // The path is spoken in a plan that the drawing carries; one in an elevation says nothing of
        // the horizontal extent of what it follows
        if (e.Str("viewId") is { } viewId && m.Get(viewId) is { } vw && (vw.Str("kind") ?? "plan") != "plan")
            throw new CommandException("„" + e.Name + "” is drawn on a section or an elevation: an array follows a line drawn in a plan.");
        // An arc or a circle is followed by the exact length of the curve, a circle as a closed path
        if (shape is Arc arc)
            return new ArrayPath(arc.R * arc.Sweep,
                s => {
                    // Arc length s over radius gives the angle: with R 2 and s 1, the angle is
                    // Start plus half a radian.
                    var a = arc.Start + s / arc.R;
                    // The second value is the unit tangent, perpendicular to the radius, pointing
                    // the way the angle grows.
                    return (arc.At(a), new Vec2(-Math.Sin(a), Math.Cos(a)));
                }, Geo.Polylines(arc)[0]);
        if (shape is Circle circle)
            return new ArrayPath(2 * Math.PI * circle.R,
                s => {
                    // The circle path starts at angle zero, so s 0 is the point at C plus (R, 0).
                    var a = s / circle.R;
                    return (circle.C + new Vec2(Math.Cos(a), Math.Sin(a)) * circle.R, new Vec2(-Math.Sin(a), Math.Cos(a)));
                }, Geo.Polylines(circle)[0], true);
        var lines = Geo.Polylines(shape);
        // Degenerate lines that clean down to fewer than two points give no path.
        return lines is { Count: > 0 } && SectionPaths.Clean(lines[0]).Count >= 2 ? ArrayPath.Polyline(lines[0]) : null;
    }
}

/// <summary>The curve of a section to split at — its drawn line.</summary>
internal sealed class ShapeSectionPaths : ISectionPaths
{
    public FollowedPath? PathOf(IModelView m, Entity e)
    {
        if (e.Class != "IfcAnnotation" || Drafts.ShapeOf(e) is not { } shape
            || Geo.Polylines(shape) is not { Count: > 0 } lines || lines[0].Count < 2) return null;
        return new FollowedPath(lines[0]);
    }
}

/// <summary>The drafted geometry of a graphic part is the runs of its drawn shape.</summary>
internal sealed class ShapeDraftedGeometry : IDraftedGeometry
{
    public IReadOnlyList<DraftedRun> RunsOf(IModelView model, IServices services, Entity element)
    {
        return Drafts.Runs(element, model, services);
    }
}
