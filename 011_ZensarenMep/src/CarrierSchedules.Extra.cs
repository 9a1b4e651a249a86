/*
 * Builds a cable carrier schedule, moves carriers by transforming their run points, and exposes
 * carrier ends and branch ties as IFC ports and port connections. The schedule orders carriers by
 * type name and then name, adds one row per carrier, and then adds total rows keyed by type and
 * size. Port names are "start", "end" and "tee:" plus the branch id. Connections rebuilds the same
 * names so each connection refers to a port that PortsOf yields.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>Schedule of cable carriers: one row per carrier, then a total row per type and size.</summary>
public sealed class CarrierSchedule : IScheduleSource
{
    public string Kind => "mep-carriers";
    public string Label => "Cable carriers schedule";
    public ScheduleGrid Grid(IQueryContext q)
    {
        var m = q.Model;
        var rows = new List<IReadOnlyList<string>>();
        // Tuple fields are length, bends, tees, crosses and reducers, summed per key of type name
        // plus size label.
        var totals = new Dictionary<string, (double L, int B, int T, int C, int R)>();
        foreach (var c in CableCarriers.All(m).OrderBy(c => CableCarriers.TypeOf(m, c)?.Name).ThenBy(c => c.Name))
        {
            var spec = CableCarriers.SpecOf(m, c); var ty = CableCarriers.TypeOf(m, c)?.Name ?? "";
            var len = CableCarriers.Length(CableCarriers.Centreline(m, c));
            var f = CarrierBodies.FittingsOf(m, c); var fill = CableCarriers.FillOf(m, c);
            // The fill cell stays blank when the carrier holds no cables, and " !" marks an
            // overfilled carrier. For example, 72.46 is shown as "72.5".
            rows.Add(new[]{ c.Name, ty, spec.Kind.Label, spec.SizeLabel, Spatial.StoreyOf(m, c.Id)?.Name ?? "", iv(len), f.Bends.ToString(CultureInfo.InvariantCulture), f.Tees.ToString(CultureInfo.InvariantCulture), f.Crosses.ToString(CultureInfo.InvariantCulture), f.Reducers.ToString(CultureInfo.InvariantCulture), fill.Count > 0 ? iv(fill.Percent, "0.#") + (fill.Over ? " !" : "") : "" });
            // A key seen for the first time starts from the all-zero tuple. For example, two "Tray
            // 300" carriers of 4 m with 1 bend and 2.5 m with 2 bends total 6.5 m and 3 bends.
            var k = ty + " " + spec.SizeLabel; totals[k] = totals.GetValueOrDefault(k) with { L = totals.GetValueOrDefault(k).L + len, B = totals.GetValueOrDefault(k).B + f.Bends, T = totals.GetValueOrDefault(k).T + f.Tees, C = totals.GetValueOrDefault(k).C + f.Crosses, R = totals.GetValueOrDefault(k).R + f.Reducers };
        }
        // Trim removes the leading space that the key gets when a carrier has no type name.
        foreach (var (k, v) in totals.OrderBy(x => x.Key))
            rows.Add(new[]{ "Total", k.Trim(), "", "", "", iv(v.L), v.B.ToString(CultureInfo.InvariantCulture), v.T.ToString(CultureInfo.InvariantCulture), v.C.ToString(CultureInfo.InvariantCulture), v.R.ToString(CultureInfo.InvariantCulture), "" });
        return new ScheduleGrid(Label, new[]{"Name","Type","Kind","Size (mm)","Storey","Length (m)","Bends","Tees","Crosses","Reducers","Fill (%)"}, rows);
    }
    /// <summary>
    /// The invariant culture always gives a point as decimal separator, and the default format
    /// keeps up to two decimals, so 3.14159 becomes "3.14".
    /// </summary>
    internal static string iv(double v, string f = "0.##") => v.ToString(f, CultureInfo.InvariantCulture);
}

/// <summary>Moves a cable carrier by transforming the points of its run.</summary>
internal sealed class CarrierPlacement : IElementPlacement
{
    public bool Handles(Entity e) => CableCarriers.IsCarrier(e);
    public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
        var attrs = e.CloneAttrs();
        // Only the points attribute is rewritten; every other attribute is carried over from the
        // clone.
        attrs["points"] = Runs.J(CableCarriers.Points(e).Select(p => t.Point(p)).ToList());
        ctx.Replace(e.With(attrs: attrs));
    }
}

/// <summary>Ports and port connections of cable carriers: a run's two ends, and a port on the trunk for each branch tied inside it.</summary>
internal sealed class CarrierNetwork : IIfcNetwork
{
    public IEnumerable<IfcPort> PortsOf(IModelView m, Entity e)
    {
        if (!CableCarriers.IsCarrier(e)) yield break;
        var line = CableCarriers.Centreline(m, e); if (line.Count < 2) yield break;
        // The end direction points outward, from the neighbouring point towards the end point.
        yield return new IfcPort("start", line[0], (line[0] - line[1]).Normalized(), "SOURCEANDSINK", "CABLECARRIER", "ELECTRICAL");
        yield return new IfcPort("end", line[^1], (line[^1] - line[^2]).Normalized(), "SOURCEANDSINK", "CABLECARRIER", "ELECTRICAL");
        // A tee or cross branch gets a port on the trunk at its station.
        var z0 = Nodes.StoreyZ(m, e);
        foreach (var (run, end, station) in CableCarriers.BranchesOf(m, e.Id))
        {
            // Branches tied outside the trunk's interior get no tee port; Connections maps them to
            // the trunk's start or end port instead.
            if (!CableCarriers.Inside(e, station)) continue;
            var (body, zoff, along) = CableCarriers.OnTrunk(e, station);
            var pts = CableCarriers.Points(run);
            // The branch's own end segment points away from the trunk. A branch with fewer than
            // two points falls back to the trunk direction turned 90 degrees.
            var dir = pts.Count >= 2 ? (end == "start" ? pts[1] - pts[0] : pts[^2] - pts[^1]) : new Vec2(-along.Y, along.X);
            yield return new IfcPort("tee:" + run.Id, new Vec3(body.X, body.Y, z0 + zoff), new Vec3(dir.X, dir.Y, 0).Normalized(), "SOURCEANDSINK", "CABLECARRIER", "ELECTRICAL");
        }
    }
    public IEnumerable<IfcPortConnection> Connections(IModelView m)
    {
        foreach (var c in CableCarriers.All(m)) foreach (var end in new[] { "start", "end" })
        {
            var tie = CableCarriers.EndOf(m, c, end); if (tie is null) continue;
            var trunk = m.Get(tie.CarrierId); if (trunk is null) continue;
            var len = Pipes.Length(CableCarriers.Points(trunk));
            // A tie outside the interior goes to the nearer end. For example, on a 10 m trunk,
            // station 3 maps to "start" and station 10 maps to "end".
            var p = CableCarriers.Inside(trunk, tie.Station) ? "tee:" + c.Id : tie.Station < len / 2 ? "start" : "end";
            yield return new IfcPortConnection(c.Id, end, trunk.Id, p);
        }
    }
    public IEnumerable<IfcSystemGroup> Systems(IModelView m) => [];
}
