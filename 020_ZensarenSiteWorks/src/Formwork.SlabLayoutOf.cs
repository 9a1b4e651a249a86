/*
 * Works out the falsework and edge forms for one slab. It resolves the host slab and its soffit
 * and top faces, and gives null when there is no slab or no top face. A PropPlanner carries the
 * shared state (model, spec, levels, outline, axes, support). Its fields are set before the
 * helpers that read them, so the axes come before any projection. Soffit falsework is laid out
 * only when "Soffit" is asked for: either props on a panel grid, or primaries, their props and the
 * secondaries on top, each clipped to the pourable region. Edge forms, notes about missing props,
 * and cover lengths follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.SiteWorks;

public static partial class Formwork
{
    /// <summary>What is needed to stand and pour one slab: the region its soffit
    /// covers, the primaries, secondaries and props under it, and the edge forms
    /// of the faces asked for.</summary>
    public static SlabLayout SlabLayoutOf(Entity e, IModelView m, IServices services)
    {
        var a = new PropPlanner();
        a.services = services;
        a.model = m;
        Entity slab = HostOf(m, e);
        a.slab = slab;
        if (slab is null || slab.Class != "IfcSlab") return null;
        IReadOnlyList<ElementFace> faces = ElementFaces.Of(services, slab, m);
        ElementFace soffit = faces.FirstOrDefault(f => f.Role == "Soffit");
        ElementFace top = soffit is null ? null : faces.FirstOrDefault(f => f.Role == "Top");
        if (top is null) return null;
        SlabSpec spec = ReadSlab(TypeOf(m, e)?.Attrs["spec"] as System.Text.Json.Nodes.JsonObject);
        a.spec = spec;
        var notes = new List<string>();
        // Levels come from the first outline point of each face; a soffit at 3.00 and a top at
        // 3.25 give a thickness of 0.25.
        double zs = soffit.Outline[0].Z, zt = top.Outline[0].Z;
        a.topLevelZ = zt;
        a.levelZ = zs;
        double thickness = zt - zs;
        a.thickness = thickness;
        Row row = spec.Rows.FirstOrDefault(a.ThicknessFits);
        // When no row fits, the last row is used, which the note describes as the table's
        // thickest.
        if (row is null) { row = spec.Rows[^1];
            notes.Add($"The floor is {LayoutHelpers.M(thickness)} m thick, thicker than the type's spacing table goes ({LayoutHelpers.M(row.Thickness)} m): its last row is used."); }
        Vec2[] outline = soffit.Outline.Select(p => p.Xy).ToArray();
        a.outline = outline;
        var loops = new List<Vec2[]> { outline };
        loops.AddRange((soffit.Holes ?? Array.Empty<IReadOnlyList<Vec3>>()).Select(h => h.Select(p => p.Xy).ToArray()));
        // Beams, walls and columns that pass the level test are cut out of the region, along with
        // the soffit's holes, so no member or prop is placed inside them.
        List<Vec2[]> cuts = Bodies(m, services, slab.Id, "IfcBeam", "IfcWall", "IfcColumn").Where(a.SpansLevel).Select(b => b.Footprint).ToList();
        var region = new Region(loops, cuts);
        IReadOnlyList<string> roles = FacesOf(e);
        bool s = roles.Contains("Soffit");

        // The layout runs along the given direction, or else along the longest edge.
        Vec2 longest = Enumerable.Range(0, outline.Length).Select(a.EdgeVector).MaxBy(v => v.Length);
        // The angle is in degrees. A longest edge of (0, 5) gives atan2(5, 0) = 90°, so the u axis
        // points along +Y.
        double u = e.NumOrNull("direction") ?? Math.Round(Math.Atan2(longest.Y, longest.X) * 180d / Math.PI, 6);
        a.uAxis = new Vec2(Math.Cos(u * Math.PI / 180d), Math.Sin(u * Math.PI / 180d));
        a.vAxis = a.uAxis.Perp;
        List<double> along = outline.Select(a.ProjectOnU).ToList();
        List<double> across = outline.Select(a.ProjectOnV).ToList();
        // These are the outline's extents in layout coordinates, which bound every grid line
        // below.
        double u0 = along.Min(), u1 = along.Max(), v0 = across.Min(), v1 = across.Max();

        var primaries = new List<Member>();
        var secondaries = new List<Member>();
        var props = new List<Prop>();
        a.support = new Support(m, services, slab.Id);
        bool panels = spec.System == "panels";
        // This is the level just below the forming build-up. With plywood 0.018 and secondaries
        // and primaries 0.2 each, it lies 0.418 below the soffit.
        a.under = panels ? zs - spec.PanelThickness : zs - spec.Plywood - spec.SecondaryHeight - spec.PrimaryHeight;
        if (s && panels)
        {
            foreach (double x in LayoutHelpers.Spread(u0, u1, spec.PanelLength, Math.Min(spec.EdgeInset, spec.PanelLength / 2d)))
                foreach (double y in LayoutHelpers.Spread(v0, v1, spec.PanelWidth, Math.Min(spec.EdgeInset, spec.PanelWidth / 2d)))
                    if (region.Contains(a.PointAt2(x, y)))
                        props.Add(a.PlaceProp(a.PointAt2(x, y)));
        }
        else if (s)
        {
            // Both member levels are centrelines: the secondaries sit on the plywood and the
            // primaries sit under the secondaries.
            double secondaryZ = zs - spec.Plywood - spec.SecondaryHeight / 2d;
            double primaryZ = zs - spec.Plywood - spec.SecondaryHeight - spec.PrimaryHeight / 2d;
            // Primaries run along the layout direction, propped along their length.
            foreach (double y in LayoutHelpers.Spread(v0, v1, row.Primary, spec.EdgeInset))
            {
                // The line is extended 1 beyond each end so it crosses the whole outline;
                // Intervals then gives the inside stretches as fractions of p0 to p1.
                Vec2 p0 = a.PointAt2(u0 - 1d, y), p1 = a.PointAt2(u1 + 1d, y);
                foreach ((double t0, double t1) in region.Intervals(p0, p1))
                {
                    // For example, t0 = 0.25 starts the piece a quarter of the way from p0.
                    Vec2 from = p0 + (p1 - p0) * t0, to = p0 + (p1 - p0) * t1;
                    double length = (to - from).Length;
                    // Stretches shorter than 0.1 are dropped, and so get no member or props.
                    if (length < 0.1) continue;
                    primaries.Add(new Member(from.At(primaryZ), to.At(primaryZ), spec.BeamWidth, spec.PrimaryHeight));
                    // The end inset is capped at half the length, so a short primary never gets an
                    // inset longer than itself.
                    foreach (double d in LayoutHelpers.Spread(0d, length, row.Prop, Math.Min(0.3, length / 2d)))
                        props.Add(a.PlaceProp(from + (to - from) * (d / length)));
                }
            }
            // Secondaries cross them, on top.
            foreach (double x in LayoutHelpers.Spread(u0, u1, row.Secondary, Math.Min(spec.EdgeInset, row.Secondary / 2d)))
            {
                Vec2 p0 = a.PointAt2(x, v0 - 1d), p1 = a.PointAt2(x, v1 + 1d);
                foreach ((double t0, double t1) in region.Intervals(p0, p1))
                {
                    Vec2 from = p0 + (p1 - p0) * t0, to = p0 + (p1 - p0) * t1;
                    if ((to - from).Length >= 0.1)
                        secondaries.Add(new Member(from.At(secondaryZ), to.At(secondaryZ), spec.BeamWidth, spec.SecondaryHeight));
                }
            }
        }

        var edges = new List<Edge>();
        // These are the top faces of other slabs at this top level, used to spot edges that abut a
        // neighbour.
        List<List<Vec2>> cores = m.OfClass("IfcSlab").Where(a.IsNotSlab).Select(a.FindTopFace).OfType<ElementFace>()
                                  .Where(a.IsAtTopLevel).Select(f => f.Outline.Select(p => p.Xy).ToList()).ToList();
        foreach (ElementFace ef in faces.Where(f => f.Role.StartsWith("Edge[", StringComparison.Ordinal)))
        {
            if (roles.Contains(ef.Role) || roles.Contains("Edges"))
            {
                // The two lowest vertices give the face's bottom edge in plan.
                List<Vec2> o = ef.Outline.OrderBy(p => p.Z).Take(2).Select(p => p.Xy).ToList();
                var outside = new Vec2(ef.Normal.X, ef.Normal.Y).Normalized();
                // The midpoint is nudged 0.05 outward to test what lies just beyond the edge.
                Vec2 mid = (o[0] + o[1]) * 0.5 + outside * 0.05;
                // An edge named outright is always formed. Under the blanket "Edges" request, an
                // edge is skipped when the nudged point falls inside another slab's top face.
                if (roles.Contains(ef.Role) || !cores.Any(c => Polygon2.Contains(c, mid)))
                    edges.Add(new Edge(ef.Role, o[0], o[1], outside, thickness + spec.Upstand));
            }
        }

        // Take(1) makes one note for all props with no fitting size, quoting the first prop's
        // length.
        foreach (Prop first in props.Where(p => p.Size is null).Take(1)) notes.Add(
            $"{props.Count(x => x.Size is null)} prop(s) need a length no prop of the type takes ({LayoutHelpers.M(first.Length)} m here): a tower or a longer prop is needed.");
        // Area is counted only when the soffit is formed.
        double poured = s ? region.Area() : 0;
        return new SlabLayout(spec, row, zs, zt, u, region, s, poured, edges, primaries, secondaries, props,
            primaries.SelectMany(a.CoverLengths).ToList(),
            secondaries.SelectMany(a.CoverLengthsAlt).ToList(), notes);
    }
}
