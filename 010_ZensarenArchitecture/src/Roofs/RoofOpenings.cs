/*
 * Reads roof windows and dormers from the roof entity's "openings" attribute, places each on the
 * first roof plane whose plan contains its point, and turns the placed ones into solids, plan
 * outlines and quantities. Place is the entry: it calls HostAt, then WindowHole or DormerShape for
 * the hole outline, and writes a reason to diags for every opening it rejects. WindowGeometry,
 * DormerGeometry, Quantities and DormerRoofs take the Placed records it returns, and the dormer
 * methods rebuild the shape from opening, host and center.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Drawing;
using Zensaren.Platform;
using System.Text.Json.Nodes;

namespace Zensaren.Architecture.Roofs;

/// <summary>
/// Åpninger i takflatene: takvinduer og kviste med saltak eller pulttak.
/// </summary>
public static class RoofOpenings
{
    /// <summary>
    /// Entries that RoofOpening.From turns into no RoofOpening are dropped; a missing or non-array
    /// attribute gives an empty list.
    /// </summary>
    public static List<RoofOpening> Of(Entity roof) =>
        (roof.Attrs["openings"] as JsonArray)?.Select(RoofOpening.From).OfType<RoofOpening>().ToList()
        ?? [];

    /// <summary>Takplanet punktet ligger på, med planets z-funksjon og vannretningen opp langs planet.</summary>
    public static Host? HostAt(RoofShape s, Vec2 p)
    {
        // Planes are tried in list order; the first whose plan outline contains p is the host.
        for (var e = 0; e < s.Planes.Count; e++)
        {
            var pl = s.Planes[e];
            if (!Polygon2.Contains(pl.Points.Select(q => q.Xy).ToList(), p)) continue;
            // D runs along the plane's outline edge from vertex Edge to the next, wrapping to 0;
            // its perpendicular N is used as the up-slope direction, and the pitch in degrees
            // becomes rise per horizontal unit (45° gives Tan 1).
            var a = s.Outline[pl.Edge]; var d = (s.Outline[(pl.Edge + 1) % s.Outline.Count] - a).Normalized();
            return new(e, pl, RoofSolver.PlaneZ(pl.Points), d, d.Perp, Math.Tan(pl.Pitch * Math.PI / 180));
        }
        return null;
    }

    /// <summary>Planlegger åpningene; avvisning sier hvorfor, som med elementene.</summary>
    public static List<Placed> Place(Entity roof, RoofShape s, IModelView m, List<string> diags)
    {
        var list = new List<Placed>();
        foreach (var n in Of(roof))
        {
            var host = HostAt(s, n.At);
            if (host is null) { diags.Add($"„{n.Name}” lies on no slope of the roof."); continue; }
            // Any kind other than "window" is built as a dormer; a null shape means the dormer
            // cannot meet the slope.
            Vec3[]? hole = n.Kind == "window" ? WindowHole(n, host, n.At) : DormerShape(n, host, n.At)?.Notch;
            if (hole is null) { diags.Add($"„{n.Name}”: the dormer is taller than the slope it sits on."); continue; }
            // Every hole corner must lie inside the outline offset by -0.15 on each edge, the 150
            // mm margin the diagnostic names.
            var inset = Polygon2.Offset(Polygon2.EnsureCcw(host.Plane.Points.Select(q => q.Xy).ToList()),
                [.. host.Plane.Points.Select(_ => -0.15)]);
            if (hole.Any(q => !Polygon2.Contains(inset, q.Xy))) { diags.Add($"„{n.Name}” does not fit on the slope (at least 150 mm from its edges)."); continue; }
            // Only openings already accepted on the same plane are compared, so of two overlapping
            // openings the one listed first is kept.
            if (list.Any(x => x.Host.PlaneIndex == host.PlaneIndex && Overlap(x.Hole, hole))) { diags.Add($"„{n.Name}” overlaps another opening."); continue; }
            list.Add(new(n, host, n.At, hole));
        }
        return list;
    }

    /// <summary>
    /// Works in plan and reports overlap when a corner of either polygon lies inside the other.
    /// </summary>
    static bool Overlap(IReadOnlyList<Vec3> a, IReadOnlyList<Vec3> b)
    {
        var pa = a.Select(p => p.Xy).ToList(); var pb = b.Select(p => p.Xy).ToList();
        return pa.Any(p => Polygon2.Contains(pb, p)) || pb.Any(p => Polygon2.Contains(pa, p));
    }

    static double Area(IReadOnlyList<Vec3> p) => VecMath.NewellNormal(p).Length;

    /// <summary>Den fire hjørnene et takvindu sitter over, målt omkring åpningskanten: planet er ikke vertikalt.</summary>
    static Vec3[] WindowHole(RoofOpening n, Host h, Vec2 c)
    {
        // Length is measured along the slope, so its half is projected to plan: at Tan 1 a 1.2 m
        // window gives dz = 0.6 × 0.707 ≈ 0.42 m each way along N; Width needs no projection since
        // D is level.
        var dz = n.Length / 2 * Math.Cos(Math.Atan(h.Tan));
        return
        [
            h.At(c, -n.Width / 2, -dz),
            h.At(c, +n.Width / 2, -dz),
            h.At(c, +n.Width / 2, +dz),
            h.At(c, -n.Width / 2, +dz),
        ];
    }

    public static (List<Solid> Frame, List<Solid> Glass, PlanItem Plan) WindowGeometry(Placed p, double coverTop)
    {
        var m = new List<Solid>(); var g = new List<Solid>();
        // The normal is flipped upward so the lift and the frame and glass offsets all move away
        // from the roof.
        var nrm = VecMath.NewellNormal(p.Hole.ToList()).Normalized(); if (nrm.Z < 0) nrm = -nrm;
        // A vertical shift of coverTop / nrm.Z puts the ring coverTop above the hole measured
        // square to the slope; at 45° and coverTop 0.05 that is 0.0707 m.
        var lift = new Vec3(0, 0, coverTop / nrm.Z);
        var ring = p.Hole.Select(q => q + lift).ToList();
        for (var e = 0; e < 4; e++)
        {
            var a = ring[e]; var b = ring[(e + 1) % 4];
            // n lies in the window plane square to the edge; each bar is offset 0.035 along it and
            // 0.06 along the normal before sweeping.
            var n = Vec3.Cross(nrm, b - a).Normalized();
            var f = Prism.SweepBox(a + nrm * 0.06 + n * 0.035, b + nrm * 0.06 + n * 0.035, 0.07, 0.12, "frame");
            if (f is not null) m.Add(f);
        }
        // Each glass corner moves 0.07 toward the opposite corner and 0.096 off the ring, then is
        // extruded 0.02 along the normal.
        var gl = Prism.Extrude(ring.Select((q, i) => q + nrm * 0.096 + (ring[(i + 2) % 4] - q).Normalized() * 0.07).ToArray(), null, nrm * 0.02, "glass");
        if (gl is not null) g.Add(gl);
        return (m, g, new("overhead", true, [.. p.Hole.Select(q => q.Xy)], MaxDetail: 2));
    }

    /// <summary>En kvist på takflaten: en sarg for åpningen og den vesle gavlveggen med takflaten på seg.</summary>
    public sealed record DormerParts(Vec3[] Notch, List<Vec3[]> RoofPlanes, Vec3[] Front, Vec3[] CheekL, Vec3[] CheekR, Vec3[]? FrontWindow, double Thickness);

    public static DormerParts? DormerShape(RoofOpening n, Host h, Vec2 c)
    {
        var w = n.Width; var wh = n.WallHeight; var shed = n.DormerShape == "shed";
        var th = n.Pitch * Math.PI / 180; var ov = n.Overhang; var t = n.Thickness;
        var tanD = Math.Tan(th);
        // The front wall rises WallHeight from the plane's height at the center; P places a point
        // at a along D and u along N with an explicit height.
        var zOpening = h.Z(c); var ridgeZ = zOpening + wh;
        Vec3 P(double a, double u, double z) { var q = c + h.D * a + h.N * u; return q.At(z); }
        double Zs(double a) => ridgeZ + a * tanD; // takflaten i dén stigningen, som den er
        var front = new List<Vec3> { P(-w / 2, 0, zOpening), P(+w / 2, 0, zOpening) };
        // How far up the slope the main plane climbs WallHeight, where the cheek tops meet it.
        var dzW = n.WallHeight / h.Tan;
        List<Vec3[]> roofs = [];
        Vec3[] notch;
        Vec3[]? sideWall;
        Vec3[] sideWallR;
        if (shed)
        {
            // A shed roof rising as steeply as the slope never meets it, so null is returned.
            if (tanD >= h.Tan - 1e-3) return null;
            // Where the dormer roof, starting at ridgeZ and rising tanD, meets the plane rising
            // h.Tan: with Tan 1, tanD ≈ 0.268 and WallHeight 1.2, fv ≈ 1.64 and rz = zOpening +
            // 1.64.
            var fv = wh / (h.Tan - tanD);
            var rz = zOpening + fv * h.Tan;
            notch = [P(-w / 2, 0, zOpening), P(+w / 2, 0, zOpening), P(+w / 2, fv, rz), P(-w / 2, fv, rz)];
            roofs.Add([P(-w / 2 - ov, -ov, Zs(-ov)), P(+w / 2 + ov, -ov, Zs(-ov)), P(+w / 2 + ov, fv, rz), P(-w / 2 - ov, fv, rz)]);
            front.AddRange([P(+w / 2, 0, ridgeZ), P(-w / 2, 0, ridgeZ)]);
            sideWall = [P(-w / 2, 0, zOpening), P(-w / 2, fv, rz), P(-w / 2, 0, ridgeZ)];
            sideWallR = [P(+w / 2, 0, zOpening), P(+w / 2, 0, ridgeZ), P(+w / 2, fv, rz)];
        }
        else
        {
            // For a saddle roof the ridge runs up the slope at the center line: alongTop is its
            // height and dist where it meets the main plane.
            var alongTop = ridgeZ + w / 2 * tanD;
            var dist = (alongTop - zOpening) / h.Tan;
            // zE is the eave height at the overhang and distE where that eave line meets the
            // plane; at or before -ov the roof halves have no length, so null.
            var zE = ridgeZ - ov * tanD; var distE = (zE - zOpening) / h.Tan;
            if (distE <= -ov) return null;
            notch = [P(-w / 2, 0, zOpening), P(w / 2, 0, zOpening), P(w / 2, dzW, ridgeZ), P(0, dist, alongTop), P(-w / 2, dzW, ridgeZ)];
            roofs.Add([P(-w / 2 - ov, -ov, zE), P(0, -ov, alongTop), P(0, dist, alongTop), P(-w / 2 - ov, distE, zE)]);
            roofs.Add([P(w / 2 + ov, -ov, zE), P(w / 2 + ov, distE, zE), P(0, dist, alongTop), P(0, -ov, alongTop)]);
            front.AddRange([P(w / 2, 0, ridgeZ), P(0, 0, alongTop), P(-w / 2, 0, ridgeZ)]);
            sideWall = [P(-w / 2, 0, zOpening), P(-w / 2, dzW, ridgeZ), P(-w / 2, 0, ridgeZ)];
            sideWallR = [P(w / 2, 0, zOpening), P(w / 2, 0, ridgeZ), P(w / 2, dzW, ridgeZ)];
        }
        // The window leaves 0.25 on each side and 0.15 above and below, and exists only when wider
        // than 0.3 in a wall over 0.6: a 1.2 m dormer gives 0.7 m.
        var win = w - 0.5;
        var frontWin = win > 0.3 && wh > 0.6 ? new[]
        {
            P(-win / 2, 0, zOpening + 0.15), P(win / 2, 0, zOpening + 0.15), P(win / 2, 0, ridgeZ - 0.15), P(-win / 2, 0, ridgeZ - 0.15),
        } : null;
        return new(notch, roofs, [.. front], sideWall, sideWallR, frontWin, t);
    }

    /// <summary>Kviste er skjematiserte murverk i to enheter, utstyret er glass.</summary>
    public static (List<Solid> Walls, List<Solid> Roofs, List<Solid> Glass, PlanItem Plan) DormerGeometry(Placed p, double coveringThickness)
    {
        // Recomputed from the same opening, host and center Place used, so a placed dormer yields
        // a shape.
        var dr = DormerShape(p.Opening, p.Host, p.Center)!;
        var m = new List<Solid>(); var roofs = new List<Solid>(); var g = new List<Solid>();
        // Thickness along N and D, levelled so walls extrude horizontally: the front up-slope,
        // each cheek toward the dormer's middle.
        var back = new Vec3(p.Host.N.X, p.Host.N.Y, 0) * dr.Thickness;
        var lat = new Vec3(p.Host.D.X, p.Host.D.Y, 0) * dr.Thickness;
        {
            // Frontveggen og kinnene er ett prisme hver.
            var front = Prism.Extrude(dr.Front, dr.FrontWindow is null ? null : [dr.FrontWindow], back, "dormer");
            if (front is not null) m.Add(front);
            var ch = Prism.Extrude(dr.CheekL, null, lat, "dormer"); if (ch is not null) m.Add(ch);
            var cr = Prism.Extrude(dr.CheekR, null, -lat, "dormer"); if (cr is not null) m.Add(cr);
        }
        foreach (var plane in dr.RoofPlanes)
        {
            var roofNormal = VecMath.NewellNormal(plane).Normalized();
            var roofCos = Math.Abs(roofNormal.Z);
            // Dividing by the normal's |Z| makes the slab coveringThickness + 0.12 thick measured
            // square to the roof plane.
            var sweep = new Vec3(0, 0, (coveringThickness + 0.12) / roofCos);
            var roof = Prism.Extrude(plane, null, sweep, "dormer-roof");
            if (roof is not null) roofs.Add(roof);
        }
        if (dr.FrontWindow is not null)
        {
            // Starting 0.4 of the thickness in and 0.2 thick, the glass sits centred in the front
            // wall.
            var gl = Prism.Extrude(dr.FrontWindow.Select(q => q + back * 0.4).ToArray(), null, back * 0.2, "glass");
            if (gl is not null) g.Add(gl);
        }
        return (m, roofs, g, new("overhead", true, [.. dr.Notch.Select(q => q.Xy)], MaxDetail: 2));
    }

    public static IEnumerable<Quantity> Quantities(IReadOnlyList<Placed> placed)
    {
        var windows = placed.Where(p => p.Opening.Kind == "window").ToList();
        var dormers = placed.Where(p => p.Opening.Kind == "dormer").ToList();
        if (windows.Count > 0) yield return new("RoofWindows", windows.Count, "COUNT", "Roof windows");
        // Without dormers the sequence ends after the window count.
        if (dormers.Count == 0) yield break;
        yield return new("Dormers", dormers.Count, "COUNT", "Dormers");
        {
            // Flatene av dem som finnes, veggen: fronten med sin åpning og begge kinn.
            var parts = dormers.Select(p => DormerShape(p.Opening, p.Host, p.Center)!).ToList();
            // Front less its window, plus both cheeks, summed over dormers.
            yield return new("DormerWallArea", parts.Sum(d => Area(d.Front) - (d.FrontWindow is null ? 0 : Area(d.FrontWindow)) + Area(d.CheekL) + Area(d.CheekR)), "AREA", "Dormer walls (front and cheeks)");
            yield return new("DormerRoofArea", parts.Sum(d => d.RoofPlanes.Sum(Area)), "AREA", "Dormer covering");
        }
    }

    /// <summary>Antall kviste og den samlede takflaten på dem.</summary>
    public static (int Count, double RoofArea) DormerRoofs(IReadOnlyList<Placed> placed)
    {
        // OfType drops dormers whose shape cannot be built, so they add to neither count nor area.
        var dormers = placed.Where(p => p.Opening.Kind == "dormer").Select(p => DormerShape(p.Opening, p.Host, p.Center)).OfType<DormerParts>().ToList();
        return (dormers.Count, dormers.Sum(d => d.RoofPlanes.Sum(Area)));
    }

    /// <summary>Takplanet under åpningen med planets z og dets vannrette retninger opp og bort.</summary>
    public sealed record Host(int PlaneIndex, RoofPlane Plane, System.Func<Vec2, double> Z, Vec2 D, Vec2 N, double Tan)
    {
        /// <summary>
        /// The height is read at the shifted point, so the result lies on the host plane.
        /// </summary>
        public Vec3 At(Vec2 c, double along, double up) { var q = c + D * along + N * up; return q.At(Z(q)); }
    }

    /// <summary>En åpning som er lagt på et konkret takplan.</summary>
    public sealed record Placed(RoofOpening Opening, Host Host, Vec2 Center, IReadOnlyList<Vec3> Hole);
}
