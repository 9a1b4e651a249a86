/*
 * Gives a view's drawing code its context, collects what it draws, and manages view boundaries.
 * ViewContext bundles the model, the view entity, its frame, scale and style book, maps model
 * points into view coordinates and tests whether a point is hidden behind element faces. ViewMark
 * gathers lines, texts, fills, snap points and other output for one owner, through chaining
 * helpers. ViewBoundaries registers a boundary class and two commands that create and edit
 * rectangles stored per view. Its Marks method turns the current view's boundaries into dashed
 * ViewMarks with a name label and corner snaps.
 */
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Geometry maps an entity id to its element geometry; while it is null, Occluded reports every
/// point as visible.
/// </summary>
public sealed record ViewContext(IModelView Model, Entity View, string Kind,
    ViewFrame Frame, double Scale, StyleBook Book, ViewDrawing Drawing, Func<string, ElementGeometry>? Geometry = null)
{
    public IServices Services { get; init; }
    public IQueryContext Query { get; init; }

    public SeenSurfaces Seen { get; init; }

    // Is a point hidden behind a face of the model's elements? Spaces and
    // openings never count.
    public bool Occluded(Vec3 point, IReadOnlySet<string> except)
    {
        if (Geometry is null) return false;
        // p is the point's position on the view plane and depth its depth along the view; eye is
        // the frame-plane point at the same 2D position, and a ray from it along Frame.Dir is
        // tested against each face.
        var p = Map(point); var depth = Frame.Depth(point);
        var eye = Frame.Origin + Frame.Right * p.X + Frame.Up * p.Y;
        foreach (var e in Model.Entities)
        {
            if (except.Contains(e.Id) || e.Class is "IfcOpeningElement" or "IfcSpace") continue;
            // Elements not placed on any storey are left out of the test.
            if (Spatial.StoreyOf(Model, e.Id) is null) continue;
            var elem = Geometry?.Invoke(e.Id);
            if (elem is null) continue;
            foreach (var part in elem.Parts)
            {
                var s = part.Solid;
                foreach (var f in s.Faces)
                {
                    // Only faces turned toward the viewer, with a normal against Frame.Dir and at
                    // least three outer corners, can hide the point; back faces and edge-on faces
                    // are skipped.
                    var toward = Vec3.Dot(f.Normal, Frame.Dir); if (toward > -1e-6 || f.Outer.Length < 3) continue;
                    var o = s.Vertices[f.Outer[0]];
                    // t is how far along the ray from eye the face's plane lies, found from one
                    // outer vertex; a face behind eye, or not at least 1e-3 nearer than the point,
                    // is ignored, so a face the point lies on does not hide it.
                    var t = Vec3.Dot(f.Normal, o - eye) / toward; if (t < 0 || t > depth - 1e-3) continue;
                    // The outer ring and every hole are projected to 2D and passed together, so
                    // Polygon2.Inside can account for the holes.
                    var rings = new Vec2[1 + f.Holes.Length][]; rings[0] = f.Outer.Select(i => Map(s.Vertices[i])).ToArray();
                    for (var k = 0; k < f.Holes.Length; k++) rings[k + 1] = f.Holes[k].Select(i => Map(s.Vertices[i])).ToArray();
                    // The first face that covers the point ends the whole search.
                    if (Polygon2.Inside(rings, p)) return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Scale divided by 1000, e.g. 0.1 at a scale of 100.
    /// </summary>
    public double Mm => Scale / 1000.0;
    public Vec2 Map(Vec3 p) => Frame.Map(p);
    /// <summary>
    /// Lifts a plan point to height z before projecting it through the frame.
    /// </summary>
    public Vec2 Map(Vec2 p, double z = 0) => Frame.Map(new Vec3(p.X, p.Y, z));
}

// What a view has drawn and, if asked, where things are.
public sealed class ViewMark
{
    public ViewMark(string? owner = null) { Owner = owner; }
    public string? Owner { get; }
    public bool Under { get; init; }
    public bool Pick { get; init; }
    public List<(Vec2 A, Vec2 B, string Layer, double Width, string Color, double[]? Dash)> Lines { get; } = new();
    public List<(PenText Text, string Color)> Texts { get; } = new();
    public List<Vec2> Snaps { get; } = new();
    public List<(Vec2 A, Vec2 B)> Edges { get; } = new();
    public (IReadOnlyList<IReadOnlyList<Vec2>> Rings, bool Paper)? Hit { get; set; }
    public List<(IReadOnlyList<IReadOnlyList<Vec2>> Rings, string Color)> Fills { get; } = new();
    public List<PenImage> Images { get; } = new();
    public List<JsonObject> Shapes { get; } = new();
    public List<PenCurve> Curves { get; } = new();
    public JsonObject? Data { get; set; }

    /// <summary>
    /// An empty dash array is stored as null; each helper returns this so calls can chain.
    /// </summary>
    public ViewMark Line(Vec2 a, Vec2 b, string layer, double width, string color = "#000000", double[]? dash = null)
    { Lines.Add((a, b, layer, width, color, dash is { Length: > 0 } ? dash : null)); return this; }
    /// <summary>
    /// Closed adds the segment from the last point back to the first: four points give three
    /// segments open and four closed. An open list needs two points for any segment; a single
    /// closed point gives one zero-length segment.
    /// </summary>
    public ViewMark Polyline(IReadOnlyList<Vec2> pts, bool closed, string layer, double width, string color = "#000000", double[]? dash = null)
    { for (var i = 0; i + 1 < pts.Count + (closed ? 1 : 0); i++) Line(pts[i], pts[(i + 1) % pts.Count], layer, width, color, dash); return this; }
    public ViewMark Text(PenText t, string color = "#000000") { Texts.Add((t, color)); return this; }

    // Points on a circle: n evenly spaced, or as many as Chords.Ring makes when n is 0.
    public static Vec2[] Circle(Vec2 c, double r, int n = 0)
        => n > 0 ? Enumerable.Range(0, n).Select(k => c + new Vec2(Math.Cos(2 * Math.PI * k / n), Math.Sin(2 * Math.PI * k / n)) * r).ToArray()
                 : Chords.Ring(c, r, false).ToArray();
}

/// <summary>
/// The nullable result pairs a hide flag with a color; the overload taking a query context defaults
/// to calling the model overload with q.Model.
/// </summary>
public interface IViewElementFilter
{
    (bool Hide, string Color)? For(IModelView model, Entity view, Entity element);

    (bool Hide, string Color)? For(IQueryContext q, Entity view, Entity element)
        => For(q.Model, view, element);
}

// Named rectangles drawn on a plan, a section or an elevation, kept per view
// by its "viewId".
public static class ViewBoundaries
{
    public const string Class = "ZensarenViewBoundary";
    public const string Color = "#b4502a";

    /// <summary>
    /// Writes a point as a two-number JSON array rounded to six decimals.
    /// </summary>
    static JsonArray J(Vec2 p) => new() { (JsonNode)Math.Round(p.X, 6), (JsonNode)Math.Round(p.Y, 6) };

    public static (Vec2 A, Vec2 B) Box(Entity b)
    {
        // The stored corners are reordered into lower-left and upper-right, so swapped min and max
        // still give a proper box.
        var a = Args.PointOf(b.Attrs["min"]); var c = Args.PointOf(b.Attrs["max"]);
        return (new(Math.Min(a.X, c.X), Math.Min(a.Y, c.Y)), new(Math.Max(a.X, c.X), Math.Max(a.Y, c.Y)));
    }

    public static IEnumerable<Entity> Of(IModelView m, string viewId) => m.OfClass(Class).Where(b => b.Str("viewId") == viewId);

    static string NextName(IModelView m)
    {
        // Picks the lowest free number, compared case-insensitively: with Boundary 1 and boundary
        // 3 taken it returns Boundary 2.
        var taken = m.OfClass(Class).Select(b => b.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (var n = 1; ; ++n) if (!taken.Contains($"Boundary {n}")) return $"Boundary {n}";
    }

    // Boundaries are told apart by name, so no two may share one.
    static string CheckName(IModelView m, string name, string? self)
    {
        // Trimming first means a blank name is refused and the stored name has no outer spaces.
        name = name.Trim();
        if (name.Length == 0) throw new CommandException("A view boundary needs a name.");
        // self is the boundary being renamed, so keeping its own name is not a clash.
        if (m.OfClass(Class).Any(b => b.Id != self && string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new CommandException("There is a view boundary named „" + name + "” already.");
        return name;
    }

    static (Vec2 A, Vec2 B) CheckBox(Vec2 a, Vec2 b)
    {
        var lo = new Vec2(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y));
        var hi = new Vec2(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        // Both sides must be at least 0.05 units; e.g. corners (0,0) and (0.04,2) are refused.
        if (hi.X - lo.X < 0.05 || hi.Y - lo.Y < 0.05) throw new CommandException("A view boundary is 5 cm across at least.");
        return (lo, hi);
    }

    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "View boundary", Array.Empty<FieldDescriptor>(), Color, "annotation"));
        r.Command("view.addBoundary", "View boundary", (ctx, a) =>
        {
            // viewId must name an existing view whose kind is not 3d.
            var view = Views.Find(ctx.Model, (string?)a["viewId"] ?? "") ?? throw new CommandException("A view boundary is drawn on a view.");
            if (view.Str("kind") == "3d") throw new CommandException("A view boundary is drawn on a plan, a section or an elevation.");
            var (lo, hi) = CheckBox(Args.Point(a["a"], "a corner"), Args.Point(a["b"], "the opposite corner"));
            // A missing name gets the next free one; a clashing one is refused.
            var name = (string?)a["name"] is { Length: > 0 } n ? CheckName(ctx.Model, n, null) : NextName(ctx.Model);
            // The corners are stored already reordered and rounded.
            var b = new Entity(ctx.NewId(), Class, name,
                new JsonObject { ["viewId"] = view.Id, ["min"] = J(lo), ["max"] = J(hi) }, null);
            ctx.Add(b);
            return new JsonObject { ["id"] = b.Id, ["name"] = name };
        });
        r.Command("view.updateBoundary", "View boundary", (ctx, a) =>
        {
            // id must name an entity of the boundary class.
            var b = ctx.Model.Get((string?)a["id"] ?? "") is { Class: Class } x ? x
                : throw new CommandException("Not a view boundary.");
            var (lo, hi) = Box(b);
            // Either corner may be sent alone; the other keeps its stored value, and the pair is
            // checked and reordered again.
            if (a.ContainsKey("min") || a.ContainsKey("max"))
            {
                // A corner may be dragged past the other over the screen; the box stays straight.
                var (nlo, nhi) = CheckBox(a.ContainsKey("min") ? Args.Point(a["min"], "a corner") : lo,
                                          a.ContainsKey("max") ? Args.Point(a["max"], "a corner") : hi);
                (lo, hi) = (nlo, nhi);
            }
            // min and max are rewritten even when no corner was sent.
            var attrs = b.CloneAttrs(); attrs["min"] = J(lo); attrs["max"] = J(hi);
            // A missing name keeps the current one; a given name goes through CheckName with this
            // boundary excluded.
            var name = (string?)a["name"]; name = name is not null ? CheckName(ctx.Model, name, b.Id) : b.Name;
            ctx.Replace(b.With(name, attrs));
            return null;
        });
    }

    // A dashed rectangle and its name, drawn beside the view it bounds.
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        // k scales the label offset: at scale 100 the name sits 0.25 above the top edge, at scale
        // 50 it sits 0.125 above.
        var k = c.Scale / 100.0;
        // Text height and font come from the style book with no overrides.
        var text = Standards.ResolveText(c.Book, new JsonObject());
        foreach (var b in Of(c.Model, c.View.Id))
        {
            var (lo, hi) = Box(b);
            var m = new ViewMark(b.Id);
            // Corners run lower-left, lower-right, upper-right, upper-left, and each joins the
            // next, wrapping back to the first.
            var corners = new[] { lo, new Vec2(hi.X, lo.Y), hi, new Vec2(lo.X, hi.Y) };
            for (var i = 0; i < 4; i++)
                m.Line(corners[i], corners[(i + 1) % 4], "CONSTRUCTION", 0.35, Color, LineStyles.DashOf("dashed"));
            // The name is anchored above the top-left corner, aligned at its start and bottom.
            m.Text(new PenText(new Vec2(lo.X, hi.Y + 0.25 * k), b.Name, text.Height, 0, "start", "bottom", false, text.Font), Color);
            // The corners are offered as snap points.
            m.Snaps.AddRange(corners);
            yield return m;
        }
    }
}
