/*
 * Turns foreign IFC columns, beams, members and footings into native entities that share types.
 * Recognize sends each element by its IFC class to one path, and each path has the same shape. One
 * picks the single prism that stands for the body. A section or footprint is then measured from
 * it, and Type or Sized finds or creates a type through ctx.TypeIds. Last, the entity is added,
 * contained in its storey, related to its type and recorded in ctx.Made. Finish runs after
 * recognition and joins the recorded beams, using the plan footprints that Beam left in
 * ctx.Footprints.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.ProfileLibraries;

namespace Zensaren.Structure;

/// <summary>Makes what an IFC model brings as finished columns, beams, and footings out of
/// recognisable prisms.</summary>
/// <remarks>
/// A foreign column leaves no trace of the standard it followed: the section is measured off
/// its outline instead, and rectangles, regular polygons and circles become Zensaren sections.
/// Hollow columns and shaped beams are left out rather than invented, unless sections may be
/// kept as outlines. Finishing a pass joins the recognised beams at their ends.
/// </remarks>
public sealed class ForeignMembers : IIfcRecognizer
{
    /// <summary>
    /// Relative area tolerance used by Fits: a candidate section passes when its area is within
    /// 0.5% of the measured outline's area.
    /// </summary>
    private const double RoundTolerance = 0.005;

    public bool Takes(string ifcClass)
        => ifcClass is "IfcColumn" or "IfcBeam" or "IfcMember" or "IfcFooting";

    /// <summary>
    /// IfcMember goes down the beam path. A null result means the element was skipped, and the
    /// helpers have already given the reason through ctx.Skip.
    /// </summary>
    public string? Recognize(IEdit edit, ForeignElement e, RecognitionContext ctx)
        => e.IfcClass switch
        {
            "IfcColumn" => Column(edit, e, ctx),
            "IfcBeam" or "IfcMember" => Beam(edit, e, ctx),
            "IfcFooting" => Footing(edit, e, ctx),
            _ => null,
        };

    public void Finish(IEdit edit, RecognitionContext ctx)
    {
        // Without a path-elements service there is nothing to join with, so the pass ends quietly.
        if (ctx.Services.Get<IPathElements>() is not { } paths) return;
        // Sections kept as outlines leave the beams unjoined.
        if (ctx.OutlineSections) return;
        // ctx.Made also holds columns and footings, so only entities whose class is IfcBeam are
        // handed to the join.
        var made = ctx.Made.Where(id => edit.Model.Get(id)?.Class == "IfcBeam").ToList();

        // A failed join becomes a note instead of aborting the import, and the beams stay as they
        // were made.
        try { FoundJoins.Make(edit, paths, made, ctx.Footprints, 0.001, null); }
        catch (CommandException ex) { ctx.Notes.Add($"Beams not joined: {ex.Message}"); }
    }

    // ----- columns --------------------------------------------------------

    /// <summary>The section of a column's plan outline: a rectangle, a regular polygon or a
    /// circle.</summary>
    private static (Section Section, Vec2 At, double Rotation)? ColumnSection(
        IReadOnlyList<Vec2> plan)
    {
        // A rectangle is tried first and keeps its measured rotation, rounded to three decimals.
        if (Footprints.Rectangle(plan) is var (at, width, depth, angle))
            return (Section.Rectangle(Round(width), Round(depth)), at, Math.Round(angle, 3));

        // The absolute value makes the comparison independent of the outline's winding.
        var area = Math.Abs(Polygon2.SignedArea(plan));
        // For example, a measured area of 1.0 accepts a candidate area between 0.995 and 1.005.
        bool Fits(Section k) => Math.Abs(Math.Abs(Polygon2.SignedArea(k.Outline())) - area)
            <= RoundTolerance * area;

        // A polygon with many sides whose area a circle matches is taken as that circle.
        if (Footprints.RegularPolygon(plan) is var (polyAt, radius, sides, polyAngle))
        {
            // The polygon's radius reaches its corners, so the circle has diameter 2 × radius. A
            // 64-gon holds about 99.84% of that circle's area and passes Fits, while a 32-gon
            // holds about 99.36% and fails.
            var circled = Section.Circle(Round(2 * radius));
            // Fewer than 8 sides never becomes a circle, even if the area test were met.
            if (sides >= 8 && Fits(circled)) return (circled, polyAt, 0);
            // A polygon with more than 64 sides that no circle matched falls through to the circle
            // fit below.
            if (sides <= 64)
                return (Section.Polygon(Round(2 * radius), sides), polyAt, Math.Round(polyAngle, 3));
        }
        // A circle is accepted only when its area passes Fits. A circle's rotation is meaningless,
        // so 0 is returned.
        if (Footprints.Circle(plan) is var (circleAt, circleRadius)
            && Section.Circle(Round(circleRadius)) is var circle && Fits(circle))
            return (circle, circleAt, 0);

        // Null lets Column fall back to OwnSection when outlines are allowed, or skip the column
        // otherwise.
        return null;
    }

    /// <summary>The outline itself as a section, turned to its smallest bounding box; the
    /// built-in profile the type name stands for is taken instead where the outline matches
    /// it at a quarter turn.</summary>
    private static (Section Section, Vec2 At, double Rotation)? OwnSection(
        IReadOnlyList<Vec2> plan, string? typeName)
    {
        // Fewer than three points enclose no area.
        if (plan.Count < 3) return null;
        var ccw = Polygon2.EnsureCcw(plan.ToArray());

        // The turn that gives the smallest bounding box.
        double angle = 0;
        double best = double.MaxValue;
        // Each edge in turn is laid along the X axis, and the turn whose axis-aligned box has the
        // least area is kept.
        for (var i = 0; i < ccw.Count; i++)
        {
            var edge = ccw[(i + 1) % ccw.Count] - ccw[i];
            // Zero-length edges from repeated points have no heading.
            if (edge.Length < 1e-6) continue;
            var heading = Math.Atan2(edge.Y, edge.X);
            var (sin, cos) = (Math.Sin(-heading), Math.Cos(-heading));
            var turned = ccw.Select(p => new Vec2(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos))
                .ToList();
            var area = (turned.Max(p => p.X) - turned.Min(p => p.X))
                * (turned.Max(p => p.Y) - turned.Min(p => p.Y));
            // Only a strictly smaller area (by more than 1e-9) replaces the best, so among tied
            // edges the first one found wins.
            if (area < best - 1e-9)
            {
                best = area;
                angle = heading;
            }
        }
        while (angle > Math.PI / 4 + 1e-9) angle -= Math.PI / 2;
        while (angle <= -Math.PI / 4 + 1e-9) angle += Math.PI / 2;

        // The points are turned by −angle into the box's own frame, where the box is axis-aligned.
        var (sin0, cos0) = (Math.Sin(-angle), Math.Cos(-angle));
        var local = ccw.Select(p => new Vec2(p.X * cos0 - p.Y * sin0, p.X * sin0 + p.Y * cos0))
            .ToList();
        var mid = new Vec2((local.Max(p => p.X) + local.Min(p => p.X)) / 2,
            (local.Max(p => p.Y) + local.Min(p => p.Y)) / 2);
        // The box centre is turned back by +angle to give the section's placement in plan.
        var at = new Vec2(mid.X * Math.Cos(angle) - mid.Y * Math.Sin(angle),
            mid.X * Math.Sin(angle) + mid.Y * Math.Cos(angle));
        var centred = new List<Vec2>();
        // Points are centred on the box and rounded to six decimals, so that equal outlines
        // produce equal keys in KeyOf.
        centred.AddRange(local.Select(p => new Vec2(
            Math.Round(p.X - mid.X, 6), Math.Round(p.Y - mid.Y, 6))));
        var outline = Polygon2.EnsureCcw(centred);

        // Width and depth are the box's sides in its own frame, rounded to four decimals.
        var width = Round(local.Max(p => p.X) - local.Min(p => p.X));
        var depth = Round(local.Max(p => p.Y) - local.Min(p => p.Y));
        // The angle is returned in degrees, as the rotation attribute expects.
        var rotation = Math.Round(angle * 180 / Math.PI, 3);

        var own = new Section("outline", width, depth, 0, 0, "Outline")
        {
            Rings = new[] { (IReadOnlyList<Vec2>)outline },
        };
        // Each quarter turn of the catalogue profile is compared with the measured outline, within
        // 0.002 at every point. The first match replaces the outline, and its quarter is added to
        // the rotation.
        if (Catalogue(typeName) is { } curated)
            foreach (var quarter in new[] { 0, 90, 180, 270 })
            {
                var rad = quarter * Math.PI / 180;
                var turnedOutline = curated.Outline().Select(
                    p => new Vec2(p.X * Math.Cos(rad) - p.Y * Math.Sin(rad),
                        p.X * Math.Sin(rad) + p.Y * Math.Cos(rad))).ToList();
                if (SameOutline(turnedOutline, outline, 0.0020))
                    return (curated, at, Math.Round(rotation + quarter, 3));
            }
        return (own, at, rotation);
    }

    /// <summary>The built-in section a type name stands for, read whole or after its last
    /// colon.</summary>
    private static Section? Catalogue(string? typeName)
    {
        // A null or empty type name has no catalogue entry.
        if (typeName is not { Length: > 0 }) return null;
        // The whole name is tried first, then the text after its last colon. A name without a
        // colon is simply tried twice.
        foreach (var asked in new[] { typeName, typeName.Split(':').Last().Trim() })
            if (BuiltInProfiles.Find(asked) is { } profile)
                try { return Section.Parse(profile.SectionJson()); }
                catch (CommandException) { return null; }
        return null;
    }

    /// <summary>Whether every point of each outline lies within the tolerance of the
    /// other.</summary>
    private static bool SameOutline(
        IReadOnlyList<Vec2> a, IReadOnlyList<Vec2> b, double tol)
        => a.Count >= 3 && b.Count >= 3
            && a.All(p => Gap(p, b) <= tol) && b.All(p => Gap(p, a) <= tol);

    /// <summary>
    /// Distance from p to the nearest point on the closed boundary of poly, closing edge included.
    /// Testing edges rather than vertices means a point lying midway along a side counts as on the
    /// outline.
    /// </summary>
    private static double Gap(Vec2 p, IReadOnlyList<Vec2> poly)
    {
        var best = double.MaxValue;
        for (var i = 0; i < poly.Count; i++)
        {
            var a = poly[i];
            var d = poly[(i + 1) % poly.Count] - a;
            // t is p's projection onto the edge, clamped to the segment. The 1e-12 floor keeps a
            // zero-length edge from dividing by zero.
            var t = Math.Clamp(Vec2.Dot(p - a, d) / Math.Max(1e-12, Vec2.Dot(d, d)), 0, 1);
            best = Math.Min(best, (a + d * t - p).Length);
        }
        return best;
    }

    /// <summary>The built-in section of the type name where its outline matches the measured
    /// one; otherwise the measured section.</summary>
    private static Section CatalogueOr(Section own, string? typeName)
        => Catalogue(typeName) is { } curated && own.Rings is [{ } outline, ..]
            && SameOutline(curated.Outline(), outline, 0.0020)
            ? curated : own;

    /// <summary>The identity of a section as a type: a shape's label alone is a name, not an
    /// identity, and an outlined section carries its rings as well.</summary>
    private static string KeyOf(Section s)
        => s.Kind == "outline" && s.Rings is { } rings
            ? s.Label + ":" + string.Join(";", rings.Select(r =>
                string.Join(" ", r.Select(p =>
                    FormattableString.Invariant($"{Math.Round(p.X, 5)},{Math.Round(p.Y, 5)}")))))
            : s.Label;

    /// <summary>
    /// Two outline sections must also be equal as objects. Every other kind is compared by kind,
    /// sides and dimensions to within 1e-4, so a null a never matches.
    /// </summary>
    private static bool Same(Section a, Section b)
        => a != null
            && (a.Kind != "outline" && b.Kind != "outline" || a.Equals(b))
            && a.Kind == b.Kind && a.Sides == b.Sides && Math.Abs(a.Width - b.Width) < 1e-4
            && Math.Abs(a.Depth - b.Depth) < 1e-4 && Math.Abs(a.Web - b.Web) < 1e-4
            && Math.Abs(a.Flange - b.Flange) < 1e-4;

    private string? Column(IEdit edit, ForeignElement e, RecognitionContext ctx)
    {
        // Columns accept only vertical prisms.
        if (!One(e, ctx, p => p.Vertical,
            "a column whose body is not one vertical prism", out var prism)) return null;
        if (prism.Holes.Count > 0) { ctx.Skip("a column with holes in its section"); return null; }
        // Outline measurement is used only when sections may be kept as outlines, and it may take
        // a catalogue profile named by the element's type.
        var measured = ColumnSection(Footprints.Plan(prism.Outer))
            ?? (ctx.OutlineSections ? OwnSection(Footprints.Plan(prism.Outer), e.TypeName) : null);
        if (measured is not { } measurement)
        {
            ctx.Skip("a column whose section is not a rectangle, a regular polygon or a circle");
            return null;
        }
        var (section, at, rotation) = measurement;
        // A circle that does not lie on the outline is read again as a regular polygon, or
        // as the outline itself.
        if (ctx.OutlineSections && section.Kind == "circle")
        {
            var plan = Footprints.Plan(prism.Outer);
            // The circle found by area may not lie on the actual boundary. It is placed at `at`
            // and checked against the plan to within 0.001.
            if (!SameOutline(section.Outline().Select(p => p + at).ToList(), plan, 0.001))
            {
                // A regular polygon of at most 64 sides is kept only if its placed outline matches
                // the plan. Otherwise the plain outline is used, with no catalogue lookup.
                if (Footprints.RegularPolygon(plan) is var (polyAt, polyRadius, sides, polyAngle)
                    && sides <= 64
                    && Section.Polygon(Round(2 * polyRadius), sides) is var polygon
                    && SameOutline(Place.Placed(polygon.Outline(), polyAt,
                        Math.Round(polyAngle, 3)).ToArray(), plan, 0.001))
                    (section, at, rotation) = (polygon, polyAt, Math.Round(polyAngle, 3));
                else if (OwnSection(plan, null) is { } own)
                    (section, at, rotation) = own;
            }
        }
        // The column's placement is stored relative to its storey, so a column without a storey is
        // skipped.
        if (edit.Model.Get(e.StoreyId) is not { } storey)
        {
            ctx.Skip("a column without a storey");
            return null;
        }

        // Heights are rounded to four decimals, like every dimension that goes into a type key.
        var height = Round(prism.Height);
        // A rectangle may match a type stored the other way round; the column then turns a
        // quarter.
        var turned = section.Kind == "rectangle" ? Section.Rectangle(section.Depth, section.Width) : null;
        // Without an authored type name, the key combines section, height and material, so
        // identical columns share one type. The fits test accepts an existing type whose section
        // matches in either orientation.
        var co = Type(edit, ctx, "IfcColumnType", e,
            $"column:{KeyOf(section)}:{height}:{e.Material}",
            $"Column {section.Label}", section.Label,
            name => Columns.CreateType(
                edit, name, section, height,
                e.Material ?? (section.IsProfile ? "Steel" : "Reinforced concrete")),
            t => { var x = Section.From(t.Attrs["section"]); return Same(x, section) || turned != null && Same(x, turned); });
        // When the reused type holds the swapped rectangle, the column turns a quarter and the
        // result is normalised into 0–360. For example, 300 becomes 30.
        if (turned != null && !Same(Section.From(co.Attrs["section"]), section))
            rotation = Math.Round(((rotation + 90) % 360 + 360) % 360, 3);

        var attrs = new JsonObject { ["at"] = Place.Json2(at), ["rotation"] = rotation };
        // The base offset is the prism's base above the storey elevation, and it is written only
        // when it is nonzero.
        var offset = Math.Round(prism.BaseZ - storey.Num("elevation"), 6);
        if (Math.Abs(offset) > 1e-6) attrs["baseOffset"] = offset;
        // The column's own height is written only where it differs from the type's height, a
        // missing type height counting as 0.
        if (Math.Abs((co.NumOrNull("height") ?? 0) - height) > 1e-6) attrs["height"] = height;

        // The foreign GlobalId is kept, and the element's name falls back to the type's name.
        var column = new Entity(e.GlobalId, "IfcColumn", e.Name ?? co.Name, attrs, "COLUMN");
        edit.Add(column);
        Spatial.Contain(edit, storey.Id, column.Id);
        edit.Relate("IfcRelDefinesByType", co.Id, column.Id);
        ctx.Made.Add(column.Id);
        return column.Id;
    }

    // ----- beams ----------------------------------------------------------

    private string? Beam(IEdit edit, ForeignElement e, RecognitionContext ctx)
    {
        // Beams may be swept horizontally or extruded vertically from a plan footprint.
        static bool Lying(ShapePrism p) => p.Horizontal || p.Vertical;
        if (!One(e, ctx, Lying, "a beam whose body is not one prism", out var prism)) return null;
        if (edit.Model.Get(e.StoreyId) is not { } storey) { ctx.Skip("a beam without a storey"); return null; }

        // Where the authored type already has a section, the prism that reads as that
        // section is the beam's body.
        var typeKey = TypeKey("IfcBeamType", e);
        // Where the authored type already has a section, lying prisms are scanned longest first.
        // The first whose rectangle matches that section replaces One's choice. ReadBeam is called
        // here without ctx, so rejected candidates leave no skip reasons.
        if (typeKey != null && ctx.TypeIds.TryGetValue(typeKey, out var typeId)
            && Section.From(edit.Model.Get(typeId)?.Attrs["section"]) is { } typed)
            foreach (var candidate in e.Prisms.Where(p => Lying(p)).OrderByDescending(p => p.Height))
            {
                var read = ReadBeam(candidate);
                if (read is { } c && Same(typed, Section.Rectangle(c.Width, c.Depth)))
                { prism = candidate; break; }
            }

        // A one-slot array lets ReadBeam hand back an outline section. It exists only when
        // outlines are allowed.
        Section[]? ringCarrier = ctx.OutlineSections ? new Section[1] : null;

        if (ReadBeam(prism, ctx, ringCarrier) is not var (start, end, width, depth, topZ, plan))
            return null;
        // An outline is exchanged for the catalogue profile of the type name when the two match as
        // they stand. Otherwise the beam gets a plain width × depth rectangle.
        var beamSection = ringCarrier?[0] is { } found
                && CatalogueOr(found, e.TypeName) is { } forbeam
            ? forbeam
            : Section.Rectangle(width, depth);
        var co = Type(edit, ctx, "IfcBeamType", e, $"beam:{KeyOf(beamSection)}:{e.Material}",
            $"Beam {beamSection.Label}", beamSection.Label,
            name => Beams.CreateType(edit, name, beamSection,
                e.Material ?? "Reinforced concrete"),
            t => Same(Section.From(t.Attrs["section"]), beamSection));

        var attrs = new JsonObject
        {
            ["start"] = Place.Json2(start), ["end"] = Place.Json2(end),
            ["topOffset"] = Math.Round(topZ - storey.Num("elevation") - storey.Num("height", 3), 6),
        };
        if (ctx.OutlineSections) attrs["throughColumns"] = true;
        var beam = new Entity(e.GlobalId, "IfcBeam", e.Name ?? co.Name, attrs, "BEAM");
        edit.Add(beam);
        Spatial.Contain(edit, storey.Id, beam.Id);
        edit.Relate("IfcRelDefinesByType", co.Id, beam.Id);
        // Only a real polygon is stored for Finish to join against.
        if (plan.Count >= 3) ctx.Footprints[beam.Id] = plan;
        ctx.Made.Add(beam.Id);
        return beam.Id;
    }

    private static (Vec2 A, Vec2 B, double Width, double Depth, double TopZ, IReadOnlyList<Vec2> Plan)? ReadBeam(
        ShapePrism prism, RecognitionContext? ctx = null, Section[]? outline = null)
    {
        Vec2 start, end;
        double width, depth, topZ;
        IReadOnlyList<Vec2> plan;

        // In a horizontal prism the outer ring is the profile at one end, and Sweep carries it
        // along the beam.
        if (prism.Horizontal)
        {
            // A profile swept along the beam: its extent across the sweep is the width, its
            // height the depth.
            var span = new Vec2(prism.Sweep.X, prism.Sweep.Y).Normalized();
            var across = new Vec2(-span.Y, span.X);
            // Off is the signed distance across the span from the first profile point. Cut maps a
            // profile vertex into the profile's own plane as (across, z).
            var origin = new Vec2(prism.Outer[0].X, prism.Outer[0].Y);
            double Off(Vec2 p) => Vec2.Dot(p - origin, across);
            Vec2 Cut(Vec3 v) => new Vec2(Off(new Vec2(v.X, v.Y)), v.Z);
            double lo = double.MaxValue, hi = double.MinValue, bt = double.MaxValue, top = double.MinValue;
            foreach (var v in prism.Outer)
            {
                var o = Off(new Vec2(v.X, v.Y));
                lo = Math.Min(lo, o); hi = Math.Max(hi, o);
                bt = Math.Min(bt, v.Z); top = Math.Max(top, v.Z);
            }
            // Width is the extent across the span, depth the vertical extent, and the top is the
            // highest profile point.
            width = Round(hi - lo);
            depth = Round(top - bt);
            topZ = top;

            // A profile that does not fill its box is not a rectangle: it is kept as its
            // outline where that is allowed, and skipped otherwise.
            var underside = Math.Abs(Polygon2.SignedArea(new ReadOnlySpan<Vec2>(
                prism.Outer.Select(Cut).ToArray())))
                - prism.Holes.Sum(h => Math.Abs(Polygon2.SignedArea(new ReadOnlySpan<Vec2>(
                    h.Select(Cut).ToArray()))));
            // A rectangular profile fills its box. Anything under 99% of the box area, holes
            // subtracted, is treated as shaped.
            if (underside < 0.99 * (hi - lo) * (top - bt))
            {
                // A shaped profile that is shorter along the sweep than its own largest side is
                // taken as a body running across the beam, and is skipped.
                if (outline != null && prism.Holes.Count == 0 && prism.Height
                    < Math.Max(hi - lo, top - bt))
                {
                    ctx?.Skip("a beam whose body runs across its length (a sloped or shaped end)");
                    return null;
                }
                if (outline != null && prism.Holes.Count == 0)
                {
                    // The outline is centred on the middle of its box, in the same way OwnSection
                    // centres column outlines.
                    var cu = (lo + hi) / 2;
                    var cv = (bt + top) / 2;
                    outline[0] = new Section("outline", width, depth, 0, 0, "Outline")
                    {
                        Rings = new[]
                        {
                            (IReadOnlyList<Vec2>)Polygon2.EnsureCcw(prism.Outer.Select(Cut).Select(q =>
                                new Vec2(Math.Round(q.X - cu, 6), Math.Round(q.Y - cv, 6))).ToList())
                        },
                    };
                }
                else
                {
                    ctx?.Skip("a beam whose profile is not a rectangle (a shaped section, or a sloping beam)");
                    return null;
                }
            }

            // The axis runs through the middle of the profile's across-extent, from the start face
            // to a point one sweep length further on.
            var middle = origin + across * ((lo + hi) / 2);
            start = middle;
            end = middle + span * prism.Height;
            var d1 = middle + across * ((lo - hi) / 2);
            var d2 = middle + across * ((hi - lo) / 2);
            // The plan footprint is the rectangle spanned by the width and the swept length.
            plan = new[] { d1, d2, d2 + span * prism.Height, d1 + span * prism.Height };
        }
        else // vertical: the plan footprint carries the beam's axis
        {
            var footprint = Footprints.Plan(prism.Outer);
            // The footprint must give an axis. A span under 0.5 is rejected, as is a reported
            // length greater than the distance between the axis ends, since the beam would then be
            // wider than it is long.
            if (Footprints.Axis(footprint) is not var (p1, p2, length, span) || span < 0.5 || length > (p2 - p1).Length)
            {
                ctx?.Skip("a beam whose footprint has no axis");
                return null;
            }
            start = p1; end = p2;
            // The value Axis reports as length becomes the width, and the prism's extrusion height
            // becomes the depth.
            width = Round(length);
            depth = Round(prism.Height);
            topZ = prism.TopZ;
            plan = footprint;
        }

        // Zero sizes, or an axis shorter than 0.001, leave no beam to make.
        if (width <= 0 || depth <= 0 || (end - start).Length < 1e-3)
        {
            ctx?.Skip("a beam without a section");
            return null;
        }
        return (start, end, width, depth, topZ, plan);
    }

    // ----- footings -------------------------------------------------------

    /// <summary>Makes a strip footing of a long rectangular footing, running along its
    /// longer side.</summary>
    private string? StripFooting(
        IEdit edit, ForeignElement e, ShapePrism prism,
        (Vec2 At, double Length, double Width, double Angle) r, Entity storey,
        RecognitionContext ctx)
    {
        // The footprint angle comes in degrees, and back points along the footprint's first side.
        var angle = r.Angle * Math.PI / 180;
        var back = new Vec2(Math.Cos(angle), Math.Sin(angle));
        var (length, width) = r.Length >= r.Width ? (r.Length, r.Width) : (r.Width, r.Length);
        // When the first side is the shorter one, the strip runs along the other side instead.
        if (r.Length < r.Width) back = back.Perp;
        var height = Round(prism.Height);
        var bottom = Math.Round(prism.BaseZ - storey.Num("elevation"), 6);
        var material = e.Material ?? "Reinforced concrete";
        // The key holds width, height and bottom, so strips with the same cross-section share a
        // type. Sizes are shown ×100 in the name, so a width of 0.6 reads as 60.
        var lt = Sized(edit, ctx, e, $"strip:{Round(width)}:{height}:{bottom}",
            $"SF {width * 100:0}×{height * 100:0}",
            name => StripFootings.CreateType(edit, name,
                new[] { new LayerSpec(material, Round(width)) }, height / 2,
                Round(width), height / 2, bottom, material));
        // The strip's end points lie half its length either side of the footprint centre.
        var start = r.At - back * (length / 2);
        var end = r.At + back * (length / 2);
        var strip = new Entity(e.GlobalId, "IfcFooting", e.Name ?? lt.Name,
            new JsonObject { ["start"] = Place.Json2(start), ["end"] = Place.Json2(end) },
            "STRIP_FOOTING");
        edit.Add(strip);
        Spatial.Contain(edit, storey.Id, strip.Id);
        // Strip footings are typed through StripFootings.SetType instead of a direct relation.
        StripFootings.SetType(edit, strip, lt);
        ctx.Made.Add(strip.Id);
        return strip.Id;
    }

    /// <summary>Makes a pad footing of a rectangular footing, or a strip footing where it is
    /// more than four times as long as it is wide.</summary>
    private string? Footing(IEdit edit, ForeignElement e, RecognitionContext ctx)
    {
        if (!One(e, ctx, p => p.Vertical, "a footing whose body is not one vertical prism", out var prism))
            return null;
        if (Footprints.Rectangle(Footprints.Plan(prism.Outer)) is not var (at, length, width, angle))
        { ctx.Skip("a footing that is not a rectangle"); return null; }
        if (edit.Model.Get(e.StoreyId) is not { } storey)
        { ctx.Skip("a footing without a storey"); return null; }

        const double StripRatio = 4.0;
        // Longer than four times the width makes a strip. For example, 5 × 1 becomes a strip,
        // while 4 × 1 stays a pad.
        if (Math.Max(length, width) > StripRatio * Math.Min(length, width))
            return StripFooting(edit, e, prism, (at, length, width, angle), storey, ctx);

        var height = Round(prism.Height);
        var bottom = Math.Round(prism.BaseZ - storey.Num("elevation"), 6);
        // A pad is built from one step with the footprint's rounded sizes and the prism's height.
        var ps = new PadStep(Round(length), Round(width), height);
        // The bottom level is part of the key, so pads of equal size at different depths get
        // separate types.
        var pt = Sized(edit, ctx, e,
            $"pad:{ps.Length}:{ps.Width}:{ps.Height}:{bottom}",
            $"PF {ps.Length * 100:0}×{ps.Width * 100:0}",
            name => PadFootings.CreateType(edit, name,
                new[] { ps }, bottom, e.Material ?? "Reinforced concrete"));
        var pad = new Entity(e.GlobalId, "IfcFooting", e.Name ?? pt.Name,
            new JsonObject
            {
                ["at"] = Place.Json2(at), ["rotation"] = Math.Round(angle, 3),
                ["followColumn"] = false,
            },
            "PAD_FOOTING");
        edit.Add(pad);
        Spatial.Contain(edit, storey.Id, pad.Id);
        edit.Relate("IfcRelDefinesByType", pt.Id, pad.Id);
        ctx.Made.Add(pad.Id);
        return pad.Id;
    }

    // ----- shared guts ----------------------------------------------------

    private static string? TypeKey(string cls, ForeignElement e)
        => e.TypeName is { Length: > 0 } t ? $"{cls}:type:{t}" : null;

    /// <summary>A type named for what it is, not the element, so that copies share one type.
    /// An element with an authored type name shares the type of that name; where that type
    /// does not fit, a type with the label appended, and a number if needed, is used
    /// instead.</summary>
    private static Entity Type(
        IEdit edit, RecognitionContext ctx, string cls, ForeignElement e,
        string key, string fallbackName, string label,
        Func<string, Entity> create,
        Func<Entity, bool> fits)
    {
        // An authored type name takes over both the key and the name, so every element of that
        // type lands on one type, whatever it measures.
        var fallback = fallbackName;
        if (TypeKey(cls, e) is { } typeKey)
        {
            fallback = e.TypeName;
            key = typeKey;
            // When the type already under that key does not fit, the label is added to the key and
            // the name. Then 2, 3 and so on are appended until a key is free or holds a fitting
            // type. For example, B1 becomes "B1 <label>", then "B1 <label> (2)".
            if (ctx.TypeIds.TryGetValue(key, out var taken)
                && edit.Model.Get(taken) is { } authored && !fits(authored))
            {
                key = typeKey + ":" + label;
                fallback = $"{e.TypeName} {label}";
                for (var n = 2; ctx.TypeIds.TryGetValue(key, out var seen)
                    && edit.Model.Get(seen) is { } held && !fits(held); n++)
                {
                    key = $"{typeKey}:{label}:{n}";
                    fallback = $"{e.TypeName} {label} ({n})";
                }
            }
        }

        // An existing entity under the final key is reused without testing fits again. Only a
        // missing key or a deleted entity creates a new type.
        if (ctx.TypeIds.TryGetValue(key, out var id)
            && edit.Model.Get(id) is { } existing) return existing;
        var t = create(fallback);
        // The new type is recorded both as created by this import and under its key.
        ctx.CreatedTypes.Add(t.Id);
        ctx.TypeIds[key] = t.Id;
        return t;
    }

    /// <summary>
    /// Every existing type fits, so only the key decides whether a type is reused.
    /// </summary>
    private static Entity Type(
        IEdit edit, RecognitionContext ctx, string cls, ForeignElement e,
        string key, string fallbackName, Func<string, Entity> create)
        => Type(edit, ctx, cls, e, key, fallbackName, "", create, _ => true);

    private static Entity Sized(
        IEdit edit, RecognitionContext ctx, ForeignElement e,
        string sizes, string fallbackName, Func<string, Entity> create)
    {
        // The mark records which type was first made for these exact sizes. A footing type fits
        // only if it is the type marked for the same sizes.
        string mark = "sizes:" + sizes;
        var t = Type(edit, ctx, "IfcFootingType", e, sizes, fallbackName, fallbackName, create,
            t => ctx.TypeIds.GetValueOrDefault(mark) == t.Id);
        // TryAdd keeps the first type that took these sizes.
        ctx.TypeIds.TryAdd(mark, t.Id);
        return t;
    }

    /// <summary>Rounds a measurement to four decimals.</summary>
    private static double Round(double v) => Math.Round(v, 4);

    /// <summary>The bounding box of a prism's body, its swept end included.</summary>
    private static (Vec3 Min, Vec3 Max) Span(ShapePrism p)
    {
        // The swept copy of the outer ring is included, so the box covers both ends of the body.
        var all = p.Outer.Concat(p.Outer.Select(q => q + p.Sweep)).ToList();
        return (new Vec3(all.Min(q => q.X), all.Min(q => q.Y), all.Min(q => q.Z)),
            new Vec3(all.Max(q => q.X), all.Max(q => q.Y), all.Max(q => q.Z)));
    }

    /// <summary>Makes of an element's body the one prism it is, or says why it is not.</summary>
    /// <param name="wanted">Which prisms may stand for the body.</param>
    private static bool One(
        ForeignElement e, RecognitionContext ctx, Func<ShapePrism, bool> wanted,
        string reason, out ShapePrism? prism)
    {
        prism = null;
        if (e.Prisms.Count == 0)
        {
            // An element with no prisms reports its shape note, prefixed with the part of the
            // reason before " whose". For example, "a column: <note>".
            ctx.Skip(e.ShapeNote is { } want ? $"{reason.Split(" whose")[0]}: {want}" : reason);
            return false;
        }
        // Brep prisms that share one bounding box (within 1e-3) count as a single body, and
        // otherwise as two.
        var breps = e.Prisms.Where(p => p.Source == "brep")
            .Select(p => Span(p)).ToList();
        var solids = breps.All(b => (b.Min - breps[0].Min).Length <= 1e-3
            && (b.Max - breps[0].Max).Length <= 1e-3);
        // Every prism not from a brep counts as its own body, and more than one body in all is
        // refused.
        if (e.Prisms.Count(p => p.Source != "brep") + (breps.Count == 0 ? 0 : solids ? 1 : 2) > 1)
        {
            ctx.Skip($"{reason.Split(" whose")[0]} made of several bodies");
            return false;
        }
        var list = e.Prisms.Where(wanted).ToList();
        if (list.Count == 0) { ctx.Skip(reason); return false; }
        // Vertical prisms come first except for IfcBeam, so IfcMember prefers a vertical body.
        // Ties go to the tallest prism.
        prism = list.OrderByDescending(p => wanted(p) && p.Vertical
                && e.IfcClass != "IfcBeam" ? 1 : 0)
            .ThenByDescending(p => p.Height).First();
        return true;
    }
}
