// An opening cut in a host wall: every standing gate hosted by a wall is cut out of it, through the whole wall thickness and height.
// Nothing is cut where the geometry options turn opening cuts off; without the boolean library the wall stays whole and says why.
// A plain IGeometryFilter: no new plugin contract.
using Zensaren.Architecture;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using System.Linq;

namespace Zensaren.Architecture.Gates;

/// <summary>Boolean-cut each host wall at the level of detail where it matters, and only there.</summary>
internal sealed class GateCuts : IGeometryFilter
{
    /// <summary>
    /// Returns null to leave the wall's geometry as it is; a new geometry is returned only when
    /// there is something to cut or a reason to report.
    /// </summary>
    public ElementGeometry? Apply(Entity entity, ElementGeometry geometry, IModelView model, IServices services)
    {
        if (entity.Class != "IfcWall" || geometry.Parts.Count == 0)
            return null;
        // Opening cuts switched off: keep the wall continuous.
        if (services.Get<GeometryOptions>() is { CutOpenings: false })
            return null;
        // Only gates not yet demolished and hosted by this very wall are cut; a demolished gate
        // leaves its wall whole.
        var gates = model.OfClass("ZensarenGate")
            .Where(g => g.Str("phaseDemolished") is null && Gates.HostOf(model, g)?.Id == entity.Id)
            .ToList();
        if (gates.Count == 0)
            return null;
        // Without the boolean operations the parts stay uncut, but the geometry gains a diagnostic
        // line, appended to any already there.
        if (services.Get<ISolidBooleans>() is not { } ops)
            return geometry with { Diagnostics = (geometry.Diagnostics ?? System.Array.Empty<string>()).Concat(new[]
            {
                "A gate's cut needs the boolean library (manifold), missing here.",
            }).ToArray() };
        var profile = Walls.Section(model, entity);
        double zLow = Spatial.Base(model, entity);
        double zHigh = zLow + Walls.HeightOf(model, entity);
        var start = Walls.Start(entity);
        var axis = (Walls.End(entity) - start).Normalized();
        var cutters = new System.Collections.Generic.List<Solid>();
        foreach (var g in gates)
        {
            var spec = Gates.SpecOf(model, g);
            // u is the gate's distance along the wall axis from its start, e.g. a gate at 3.0
            // along the axis with Overall 1.2 is cut from 2.4 to 3.6.
            double u = Vec2.Dot(Args.PointOf(g.Attrs["at"]) - start, axis);
            // The locally-sized body of the opening; through the whole wall thickness plus a sliver either side.
            double half = spec.Overall / 2;
            // The cutter reaches 0.05 past the outermost layer faces, so coplanar faces do not
            // leave a skin of wall behind.
            double faceInPerp = profile.Min(x => x.From) - 0.05;
            double faceOutPerp = profile.Max(x => x.To) + 0.05;
            // The cutter runs 0.01 below the wall base and 0.01 above its top, for the same reason
            // as the sliver on the faces.
            var cutter = Prism.ExtrudeFootprint(new Vec2[]
            {
                start + axis * (u - half) + axis.Perp * faceInPerp,
                start + axis * (u + half) + axis.Perp * faceInPerp,
                start + axis * (u + half) + axis.Perp * faceOutPerp,
                start + axis * (u - half) + axis.Perp * faceOutPerp,
            }, zLow - 0.01, zHigh - zLow + 0.02, "opening");
            // A gate whose footprint yields no prism is skipped; the other gates are still cut.
            if (cutter is not null) cutters.Add(cutter);
        }
        // NEVER drop the wall. If a cut fails, keep the uncut wall - a gate must not erase its host.
        var parts = new System.Collections.Generic.List<GeometryPart>();
        foreach (var part in geometry.Parts)
        {
            try
            {
                // A null result keeps the original part; a failed boolean is caught per part, so
                // one bad part does not cost the rest.
                var body = ops.Difference(part.Solid, cutters, part.Solid.Tag);
                parts.Add(body is null ? part : part with { Solid = body });
            }
            catch (System.InvalidOperationException) { parts.Add(part); }
        }
        return geometry with { Parts = parts };
    }
}
