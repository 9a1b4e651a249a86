using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>This library's IFC sweeps in the shared body vocabulary, the columns bounded by their
/// end rings (the APIP rule) - so the column bodies are written once, here, instead of separately
/// into the IFC export and the viewer. Only when the body is plainly the column body, so a host
/// with its own body never has it shown twice.</summary>
internal sealed class FrameIfcBodies : IIfcSweptBodies
{
    public IfcSweptBody BodyOf(IModelView m, Entity e) => BodyOf(m, null, e);

    public IfcSweptBody BodyOf(IModelView m, IServices? services, Entity e)
    {
        // A shaped column (its section reaches the end) is bounded by its end rings.
        if (services is not null && e.Class == "IfcColumn" && e.Attrs["at"] is not null
            && !StoredBodies.Has(e) && e.Attrs["steelEnds"] is not JsonObject
            && Columns.Layers(m, e).Count == 0
            && Columns.Built(m, e, services) is { Shaped: true } built)
            return Clipped(m, services, e, built);
        if (e.Class is not ("IfcColumn" or "IfcBeam"))
            return null;
        // A host that has CUT the beam has no body of its own grounds to supersede.
        if (StoredBodies.Has(e) || e.Attrs["steelEnds"] is JsonObject)
            return null;
        if (e.Class == "IfcColumn")
        {
            // A column swaps between its rectangular and round tables with `shape`, and both
            // sweep their own plan.
            if (e.Attrs["at"] is null || Columns.Layers(m, e).Count > 0)
                return null;
            var (section, _, length) = Columns.Spec(m, e);
            // The negated test also rejects a NaN length.
            if (!(length > 0)) return null;
            var at = Place.Point(e, "at");
            var angle = e.Num("rotation", 0) * Math.PI / 180;
            return new IfcSweptBody(
                section.Sweep(m, at.At(Place.Elevation(m, e) + e.Num("baseOffset", 0)),
                    new Vec3(Math.Cos(angle), Math.Sin(angle), 0), Vec3.UnitZ, length),
                Array.Empty<IfcClip>(), Array.Empty<IfcSweep>());
        }
        if (e.Attrs["start"] is null || Beams.Frame(e, m) is null)
            return null;
        var span = Beams.SpanOf(m, e);
        if (span.Curve.IsArc || span.Empty)
            return null;
        // The section from its own table - built-up sections included - as the viewer
        // draws it: its depth on the local z, its width across.
        var (beamSection, _) = Beams.Spec(m, e);
        var direction = (span.End - span.Start).Normalized();
        // The sweep starts half the section depth below the beam top, so the section is centred
        // vertically on that point.
        var bottom = span.Start.At(Beams.Top(m, e) - beamSection.Depth / 2);
        return new IfcSweptBody(
            beamSection.Sweep(m, bottom, new Vec3(-direction.Y, direction.X, 0), new Vec3(direction.X, direction.Y, 0),
                (span.End - span.Start).Length, e.Bool("flipped")),
            Array.Empty<IfcClip>(), Array.Empty<IfcSweep>());
    }

    /// <summary>A shaped column as one body: the section generally - tapered, twisted,
    /// built-up or a compound circle - swept to its own axis, CUT by the end rings the way the
    /// APIP requires, and bounded by clipping planes where an end is not level or has more than
    /// one plane. Null when part of it, or the clipping, will not prove out - and
    /// then the viewer shows the steel, which is what it always showed.</summary>
    private static IfcSweptBody? Clipped(IModelView m, IServices services, Entity e, BuiltColumn b)
    {
        // Boolean ends have no plane form to clip with, so they have no swept body.
        if (b.Top.Boolean || b.Bottom.Boolean)
            return null;
        var (outer, rings) = ColumnEnds.Rings(e, b.Section, false);
        // The sweep must reach the farthest point an end touches on the outer ring. A single-plane
        // end is sampled at each ring point (top takes the max, bottom the min), a multi-plane end
        // uses its Reach, and an unshaped end stays at its axis height.
        double Extreme(ColumnEnd end, bool top) =>
            end.Shaped
                ? (top ? outer.Max(at => end.Planes.Count == 1 ? end.Planes[0].Z(at) : end.Reach)
                    : outer.Min(at => end.Planes.Count == 1 ? end.Planes[0].Z(at) : end.Reach))
                : end.Axis;
        var warnings = new List<string>();
        // The column is exported as a sweep only when its proven end-ring body and its drawn
        // geometry agree: one part, volumes within a relative 1e-6 (at least 1e-9 absolute). Any
        // mismatch returns null, so no body is exported instead of a wrong one.
        if (ColumnEnds.Body(b, outer, rings, services, warnings) is not { } proven || Columns.Geometry(e, m, services)
                is not { Parts.Count: 1 } geometry
            || Math.Abs(Measure.Volume(proven) - Measure.Volume(geometry.Parts[0].Solid)) > Math.Max(1e-9, Measure.Volume(proven) * 1e-6))
            return null;
        var low = Extreme(b.Bottom, false);
        var high = Extreme(b.Top, true);
        // A sweep of zero or negative height, or a NaN height, is not a solid, so the body is
        // dropped.
        if (!(high - low > 1e-6))
            return null;
        var clips = new List<IfcClip>();
        var at = Place.Point(e, "at");
        // A canted end's plane is not level.
        static bool Level(ColumnPlane p) => Math.Abs(p.Bx) < 1e-12 && Math.Abs(p.By) < 1e-12;
        // An end of several planes, or one that is not level, is clipped plane by plane.
        foreach (var (end, top) in new[] { (b.Top, true), (b.Bottom, false) })
            foreach (var p in end.Planes)
                if (end.Planes.Count > 1 || !Level(p))
                    clips.Add(new IfcClip(at.At(p.Z(at)), p.Normal(top)));
        var angle = e.Num("rotation", 0) * Math.PI / 180;
        return new IfcSweptBody(
            b.Section.Sweep(m, at.At(low), new Vec3(Math.Cos(angle), Math.Sin(angle), 0), Vec3.UnitZ, high - low),
            clips, Array.Empty<IfcSweep>());
    }
}
