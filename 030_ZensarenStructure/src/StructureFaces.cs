/*
 * Builds the named faces of beams, columns and footings. FacesOf dispatches on the entity class to
 * Beam, Column or Footing, and each reads placement, type values and helper geometry from the
 * model view. Each returns a list of ElementFace, each face carrying an id, a label, corner points
 * and a normal. Plan shapes are built in 2D and lifted to heights with At or handed to
 * ElementFaces helpers with z values. An unknown class or an input that does not resolve yields an
 * empty list, and only the column path passes the optional services on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>
///     Faces for the built-in structural elements – a beam, a column and a footing.
/// </summary>
/// <remarks>
///     The beam's faces follow its join frame; where the beam span is trimmed, the frame
///     takes the trimmed ends. A curved beam follows its arc. A column is either a prism
///     along its elevation or a shaped column whose ends follow the attached surfaces.
///     A footing is a pad or a plinth (horizontal steps stacked up), a strip footing with
///     a profile, or a plain strip footing with a sole and a stem.
/// </remarks>
public sealed class StructureFaces : IElementFaces
{
    /// <summary>
    /// Returns true for exactly the three classes that FacesOf handles; the string comparison is
    /// ordinal and case-sensitive, so "ifcbeam" is not covered.
    /// </summary>
    public bool Covers(string ifcClass)
    {
        bool a;
        if (ifcClass != "IfcBeam" && ifcClass != "IfcColumn")
            a = ifcClass == "IfcFooting";
        else
            a = true;

        return a;
    }

    public IReadOnlyList<ElementFace> FacesOf(Entity e, IModelView m)
    {
        // Delegates with null services, so a shaped column built through this overload gets no
        // services for its end surfaces.
        return FacesOf(e, m, null);
    }

    public IReadOnlyList<ElementFace> FacesOf(Entity e, IModelView m, IServices? services)
    {
        List<ElementFace> a;
        // Any class outside the three cases returns an empty list, which keeps this method in step
        // with Covers.
        switch (e.Class)
        {
            case "IfcBeam":
                a = Beam(e, m);
                break;

            case "IfcColumn":
                a = Column(e, m, services);
                break;

            case "IfcFooting":
                a = Footing(e, m);
                break;

            default:
                a = new List<ElementFace>();
                break;
        }

        return a;
    }

    /// <summary>Builds faces for a beam.</summary>
    private static List<ElementFace> Beam(Entity beam, IModelView m)
    {
        // Lifts a plan direction into a horizontal 3D vector, used for the side and edge normals.
        static Vec3 Flat(Vec2 pe)
        {
            return new Vec3(pe.X, pe.Y, 0d);
        }

        // A beam without a join frame or with an empty span produces no faces at all, not a
        // partial set.
        var join = Beams.Frame(beam, m);
        if (join == null) return new List<ElementFace>();

        var span = Beams.SpanOf(m, beam);
        if (span.Empty) return new List<ElementFace>();

        var path = span.Curve;
        var top = Beams.Top(m, beam);
        // The bottom is the top minus the depth from the first item of the spec, so a top at 3.0
        // with depth 0.5 gives a bottom at 2.5.
        var bottom = top - Beams.Spec(m, beam).Item1.Depth;
        var down = -Vec3.UnitZ;
        // A curved beam is handled from the span parameters s0 and s1; the trimmed join ends used
        // by the straight case below are not consulted here.
        if (path.IsArc)
        {
            var s0 = span.S0;
            var s1 = span.S1;
            var band = path.Band(_ => s0, _ => s1, join.YMin, join.YMax);
            var tangentAtStart = path.TangentAt(s0);
            var tangentAtEnd = path.TangentAt(s1);
            // Both long sides share one normal taken from the mid-arc tangent, so each curved side
            // face carries a single direction rather than one per point.
            var tangentAtMid = path.TangentAt((s0 + s1) / 2d);
            var leftAtMid = tangentAtMid.Perp;
            const int arcFaceCount = 9;
            var arcFaces = new List<ElementFace>(arcFaceCount);
            // SetCount sizes the list to nine default entries and AsSpan writes them in place. All
            // nine slots are assigned before the return, so callers get a fixed order of faces.
            CollectionsMarshal.SetCount(arcFaces, arcFaceCount);
            var arcSlots = CollectionsMarshal.AsSpan(arcFaces);
            arcSlots[0] = ElementFaces.Level("Bottom", "Bottom", band, bottom, true);
            arcSlots[1] = ElementFaces.Level("Top", "Top", band, top, false);
            // The start face points against the start tangent and the end face along the end
            // tangent, so both face away from the beam body.
            arcSlots[2] = ElementFaces.Upright("End.Start", "Start", path.At(s0, join.YMin),
                path.At(s0, join.YMax), bottom, top, -tangentAtStart);
            arcSlots[3] = ElementFaces.Upright("End.End", "End", path.At(s1, join.YMin),
                path.At(s1, join.YMax), bottom, top, tangentAtEnd);
            // The axis is the arc at offset 0, placed at the bottom height and facing straight
            // down.
            arcSlots[4] = ElementFaces.Along("Axis", "Axis", path.Line(s0, s1, 0d), bottom, down);
            arcSlots[5] = ElementFaces.Along("Side.Left", "Left side", path.Line(s0, s1, join.YMax), bottom,
                Flat(leftAtMid));
            arcSlots[6] = ElementFaces.Along("Side.Right", "Right side", path.Line(s0, s1, join.YMin), bottom,
                Flat(-leftAtMid));
            // Each bottom edge normal is the side normal plus down, normalised; for a side normal
            // (0,1,0) this gives about (0,0.707,-0.707).
            arcSlots[7] = ElementFaces.Along("Edge.BottomLeft", "Bottom left edge", path.Line(s0, s1, join.YMax),
                bottom, (Flat(leftAtMid) + down).Normalized());
            arcSlots[8] = ElementFaces.Along("Edge.BottomRight", "Bottom right edge",
                path.Line(s0, s1, join.YMin), bottom, (Flat(-leftAtMid) + down).Normalized());
            return arcFaces;
        }

        // Only for a straight beam with a trimmed end does the span override the frame's start and
        // end; the with expression keeps YMin, YMax and the other frame values.
        if (span.TrimmedStart || span.TrimmedEnd)
            join = join with
            {
                Start = span.Start,
                End = span.End
            };

        var direction = join.End - join.Start;
        var u = direction.Normalized();
        var leftPerp = u.Perp;

        // P moves a point sideways along leftPerp. The le and re corners lie at the YMax offset,
        // while lS and rE lie at YMin.
        Vec2 P(Vec2 q, double w)
        {
            return q + leftPerp * w;
        }

        var le = P(join.Start, join.YMax);
        var re = P(join.End, join.YMax);
        var lS = P(join.Start, join.YMin);
        var rE = P(join.End, join.YMin);
        // The corners run along the YMin side from start to end, then back along the YMax side,
        // giving a closed quad for top and bottom.
        var outline = new[] {lS, rE, re, le};
        const int faceCount = 9;
        var faces = new List<ElementFace>(faceCount);
        CollectionsMarshal.SetCount(faces, faceCount);
        var slots = CollectionsMarshal.AsSpan(faces);
        slots[0] = ElementFaces.Level("Bottom", "Bottom", outline, bottom, true);
        slots[1] = ElementFaces.Level("Top", "Top", outline, top, false);
        slots[2] = ElementFaces.Upright("Side.Left", "Left side", le, re, bottom, top, leftPerp);
        slots[3] = ElementFaces.Upright("Side.Right", "Right side", lS, rE, bottom, top, -leftPerp);
        slots[4] = ElementFaces.Upright("End.Start", "Start", lS, le, bottom, top, -u);
        slots[5] = ElementFaces.Upright("End.End", "End", rE, re, bottom, top, u);
        slots[6] = ElementFaces.Along("Axis", "Axis", new[] {join.Start, join.End}, bottom, down);
        // Unlike the arc case, the straight bottom edges are built directly as 3D segments at the
        // bottom height rather than through Along.
        slots[7] = new ElementFace("Edge.BottomLeft", "Bottom left edge", new[] {le.At(bottom), re.At(bottom)},
            (Flat(leftPerp) + down).Normalized());
        slots[8] = new ElementFace("Edge.BottomRight", "Bottom right edge", new[] {lS.At(bottom), rE.At(bottom)},
            (Flat(-leftPerp) + down).Normalized());
        return faces;
    }

    /// <summary>
    ///     Builds faces for a column.
    /// </summary>
    private static List<ElementFace> Column(Entity column, IModelView m, IServices? services)
    {
        // Built resolves the section, height and shape of the column; a shaped column leaves for
        // AttachedColumn before any prism is built.
        var built = Columns.Built(m, column, services);
        if (built.Shaped) return AttachedColumn(column, m, services, built);

        var section = built.Section;
        _ = built.Material;
        var h = built.Height;
        // The section is placed at the "at" point and turned by "rotation" (default 0), then made
        // counter-clockwise so every side can use the same normal rule, -e.Perp.
        var outline = Polygon2.EnsureCcw(section.Outline()
            .Placed(Place.Point(column, "at"), column.Num("rotation", 0d)));
        // Fewer than three corners or a height that is not positive gives no faces; !(h > 0) also
        // rejects NaN.
        if (outline.Count < 3 || !(h > 0d)) return new List<ElementFace>();

        // The base is the storey elevation plus "baseOffset". With elevation 0, an offset of 0.1
        // and a height of 3, the faces span 0.1 to 3.1.
        var z0 = Place.Elevation(m, column) + column.Num("baseOffset", 0d);
        var z1 = z0 + h;
        var list = new List<ElementFace>
        {
            ElementFaces.Level("Bottom", "Bottom", outline, z0, true),
            ElementFaces.Level("Top", "Top", outline, z1, false)
        };
        for (var i = 0; i < outline.Count; i++)
        {
            var start = outline[i];
            var p1 = outline[(i + 1) % outline.Count];
            // Near-zero edges are skipped but i still advances, so side ids can have gaps, for
            // example Side[0] followed by Side[2].
            if ((p1 - start).Length < 0.000001) continue;

            var e = (p1 - start).Normalized();
            list.Add(ElementFaces.Upright($"Side[{i}]", $"Side {i + 1}", start, p1, z0, z1, -e.Perp));
        }

        return list;
    }

    /// <summary>Builds faces for a shaped, attached column.</summary>
    private static List<ElementFace> AttachedColumn(Entity column, IModelView m, IServices? services,
        BuiltColumn built)
    {
        // Only the first ring from Rings is used; fewer than three points means no faces.
        var ring = ColumnEnds.Rings(column, built.Section, false).Item1;
        if (ring.Count < 3) return new List<ElementFace>();

        var top = new List<Vec3>();
        var bottom = new List<Vec3>();
        var sides = new List<ElementFace>();
        for (var i = 0; i < ring.Count; i++)
        {
            var start = ring[i];
            var end = ring[(i + 1) % ring.Count];
            var edge = end - start;
            if (edge.Length < 0.000001) continue;

            // Break parameters from the top and bottom surfaces are merged (Union drops exact
            // duplicates), sorted and turned into points along the edge.
            var points = Enumerable.ToList(Enumerable.Select(
                Enumerable.ToList(
                    Enumerable.OrderBy(ColumnEnds.Breaks(built.Top, start, end, services, m).Union(
                        ColumnEnds.Breaks(built.Bottom, start, end, services, m)), t => t)),
                t => start + (end - start) * t));
            // The side outline climbs along the edge on the bottom surface and comes back on the
            // top surface in reverse order. This follows any bends where an end surface changes
            // slope.
            var corners = Enumerable.ToList(
                Enumerable.Concat(Enumerable.Select(points, p2 => p2.At(built.Bottom.At(p2))),
                    Enumerable.Select(
                        Enumerable.Reverse(Enumerable.AsEnumerable(points)), p2 => p2.At(built.Top.At(p2)))));
            edge = end - start;
            var normal = -edge.Normalized().Perp;
            sides.Add(new ElementFace($"Side[{i}]", $"Side {i + 1}", corners, new Vec3(normal.X, normal.Y, 0d)));
            // The last point of each edge is left out. When it matches the next edge's first
            // point, this keeps that corner from appearing twice in the top and bottom rings.
            top.AddRange(Enumerable.Select(Enumerable.SkipLast(points, 1), p3 => p3.At(built.Top.At(p3))));
            bottom.AddRange(Enumerable.Select(Enumerable.SkipLast(points, 1), p4 => p4.At(built.Bottom.At(p4))));
        }

        // The bottom ring is reversed so that its winding runs opposite to the top. Both normals
        // then come from the Newell normal of the winding, not from a fixed up or down.
        bottom.Reverse();
        var faces = new List<ElementFace>
        {
            new("Bottom", "Bottom", bottom, VecMath.NewellNormal(bottom).Normalized()),
            new("Top", "Top", top, VecMath.NewellNormal(top).Normalized())
        };
        faces.AddRange(sides);
        return faces;
    }

    /// <summary>
    ///     Builds the faces for the footing: it dispatches on the type — a pad or a plinth
    ///     (horizontal steps stacked up), a strip footing whose section derives from its profile,
    ///     or a plain strip footing with a sole and a stem – or draws nothing when the type does
    ///     not resolve or the run is curved.
    /// </summary>
    private static List<ElementFace> Footing(Entity footing, IModelView m)
    {
        var type = Place.TypeOf(m, footing.Id);
        if (type == null) return new List<ElementFace>();

        // The type's "bottom" value, default -1.8, is an offset from the footing's elevation.
        var bottom = Place.Elevation(m, footing) + type.Num("bottom", -1.8);
        var list = new List<ElementFace>();
        // Steps are stacked from the bottom upward. Steps with heights 0.5 and 0.3 from -1.8 span
        // -1.8 to -1.3 and -1.3 to -1.0, with the top at -1.0. Only the first step gets a Bottom
        // face and only the last a Top face; with no steps the list stays empty.
        if (PadFootings.IsPad(type))
        {
            var elevation = bottom;
            var steps = PadFootings.Steps(type);
            for (var i = 0; i < steps.Count; i++)
            {
                var outline = Polygon2.EnsureCcw(Section.Rectangle(steps[i].Length, steps[i].Width).Outline()
                    .Placed(Place.Point(footing, "at"), footing.Num("rotation", 0d)));
                if (i == 0) list.Add(ElementFaces.Level("Bottom", "Bottom", outline, elevation, true));

                for (var j = 0; j < outline.Count; j++)
                {
                    var start = outline[j];
                    var end = outline[(j + 1) % outline.Count];
                    var edge = end - start;
                    list.Add(ElementFaces.Upright($"Step[{i}].Side[{j}]", $"Step {i + 1}, side {j + 1}", start, end,
                        elevation, elevation + steps[i].Height, -edge.Normalized().Perp));
                }

                elevation += steps[i].Height;
                if (i == steps.Count - 1) list.Add(ElementFaces.Level("Top", "Top", outline, elevation, false));
            }

            return list;
        }

        var profile = StripFootings.ProfileOf(m, type);
        if (profile != null)
        {
            // A profiled strip on a curved run yields no faces.
            if (PathCurve.Of(footing).IsArc) return new List<ElementFace>();

            var runStart = Joins.Start(footing);
            var runEnd = Joins.End(footing);
            var run = runEnd - runStart;
            var perp = run.Normalized().Perp;
            var polygon = profile.Outline();
            var side = 0;
            var tops = 0;
            // Each profile edge is classified. A vertical edge becomes a wall at offset X across
            // the run, a horizontal edge becomes a level rectangle over its X range, and a sloped
            // edge is skipped. Profile Y is measured up from the bottom.
            for (var n = 0; n < polygon.Count; n++)
            {
                var p = polygon[n];
                var q = polygon[(n + 1) % polygon.Count];
                var dx = q.X - p.X;
                var dy = q.Y - p.Y;
                if (Math.Abs(dx) < 0.000001 && Math.Abs(dy) > 0.000001)
                {
                    // A rising edge faces along perp and a falling edge faces against it.
                    var normal = dy > 0d ? perp : -perp;
                    var name = $"Side[{side}]";
                    // The assignment inside the label increments the counter, so the first wall
                    // gets id Side[0] and label "Side 1".
                    list.Add(ElementFaces.Upright(name, $"Side {side = side + 1}", runStart + perp * p.X,
                        runEnd + perp * p.X, bottom + Math.Min(p.Y, q.Y), bottom + Math.Max(p.Y, q.Y), normal));
                }
                else if (Math.Abs(dy) < 0.000001 && Math.Abs(dx) > 0.000001)
                {
                    var min = Math.Min(p.X, q.X);
                    var max = Math.Max(p.X, q.X);
                    var rectangle = new List<Vec2>
                    {
                        runStart + perp * min,
                        runEnd + perp * min,
                        runEnd + perp * max,
                        runStart + perp * max
                    };
                    // Left-to-right horizontal edges become Bottom faces, and right-to-left ones
                    // become tops numbered Top, Top[1], Top[2].
                    if (dx > 0d)
                        list.Add(ElementFaces.Level("Bottom", "Bottom", rectangle, bottom + p.Y, true));
                    else
                        list.Add(ElementFaces.Level(tops == 0 ? "Top" : $"Top[{tops}]",
                            tops == 0 ? "Top" : $"Top {tops + 1}", rectangle, bottom + p.Y, false));

                    if (dx < 0d) tops++;
                }
            }

            return list;
        }

        // The plain strip needs a strip type, a straight run and a join frame.
        if (!StripFootings.IsStrip(type) || PathCurve.Of(footing).IsArc)
            return new List<ElementFace>();

        var join = StripFootings.Frame(footing, m);
        if (join == null) return new List<ElementFace>();

        var stripStart = Joins.Start(footing);
        var stripEnd = Joins.End(footing);
        var value = stripEnd - stripStart;
        value = value.Normalized();
        var left = value.Perp;

        Vec2 P(Vec2 origin, double amount)
        {
            return origin + left * amount;
        }

        // Defaults are a 0.4 sole, a 1.4 stem and a 0.6 sole width; the sole sits symmetrically
        // about the run, 0.3 to each side by default.
        var soleHeight = type.Num("footingHeight", 0.4);
        var stemHeight = type.Num("stemHeight", 1.4);
        var soleWidth = type.Num("footingWidth", 0.6);
        var soleRightStart = P(stripStart, -soleWidth / 2d);
        var soleRightEnd = P(stripEnd, -soleWidth / 2d);
        var soleLeftEnd = P(stripEnd, soleWidth / 2d);
        var soleLeftStart = P(stripStart, soleWidth / 2d);
        list.Add(ElementFaces.Level("Bottom", "Bottom",
            new[] {soleRightStart, soleRightEnd, soleLeftEnd, soleLeftStart}, bottom, true));
        list.Add(ElementFaces.Upright("Sole.Left", "Sole, left", soleLeftStart, soleLeftEnd, bottom,
            bottom + soleHeight, left));
        list.Add(ElementFaces.Upright("Sole.Right", "Sole, right", soleRightStart, soleRightEnd, bottom,
            bottom + soleHeight, -left));
        // The stem walls use the frame's YMin and YMax and are drawn only for a positive stem
        // height.
        if (stemHeight > 0d)
        {
            list.Add(ElementFaces.Upright("Stem.Left", "Stem, left", P(stripStart, join.YMax), P(stripEnd, join.YMax),
                bottom + soleHeight, bottom + soleHeight + stemHeight, left));
            list.Add(ElementFaces.Upright("Stem.Right", "Stem, right", P(stripStart, join.YMin), P(stripEnd, join.YMin),
                bottom + soleHeight, bottom + soleHeight + stemHeight, -left));
        }

        // The top always spans the frame's YMin to YMax at sole plus stem height. With a bottom at
        // -1.8 and the defaults, that height is 0.0.
        list.Add(ElementFaces.Level("Top", "Top",
            new[] {P(stripStart, join.YMin), P(stripEnd, join.YMin), P(stripEnd, join.YMax), P(stripStart, join.YMax)},
            bottom + soleHeight + stemHeight, false));
        return list;
    }
}
