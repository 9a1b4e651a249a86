using Zensaren.Architecture;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Transport;

/// <summary>
/// An elevator worked out in the model: its stops, the shaft around the car and the heights of pit, head and top.
/// Local coordinates put the shaft's clear inside at the origin, the entrance wall at −Y; <see cref="At"/> and
/// <see cref="Rotation"/> place it in plan.
/// </summary>
public sealed class ElevatorLayout
{
    /// <summary>One storey the shaft passes: its floor level and whether the car stops there.</summary>
    public sealed record Stop(Entity Storey, double Z, bool Served);

    public ElevatorSpec Spec { get; init; } = null!;
    public Vec2 At { get; init; }
    /// <summary>Degrees, counter-clockwise.</summary>
    public double Rotation { get; init; }
    /// <summary>The shaft's clear width and depth, m.</summary>
    public double Wi { get; init; }
    public double Di { get; init; }
    /// <summary>The shaft wall (or, for a vacuum lift, the margin round the tube), the pit floor and the shaft's
    /// ceiling (a vacuum lift's head unit), m.</summary>
    public double T { get; init; }
    public double Tp { get; init; }
    public double Tc { get; init; }
    /// <summary>The car's centre across the shaft, and its front and back, local m.</summary>
    public double Cx { get; init; }
    public double Cy0 { get; init; }
    public double Cy1 { get; init; }
    /// <summary>The door's opening across the entrance wall, local m.</summary>
    public double Dx0 { get; init; }
    public double Dx1 { get; init; }
    public IReadOnlyList<Stop> Stops { get; init; } = [];
    /// <summary>The shaft walls' (or the tube's) material id.</summary>
    public string? WallMaterial { get; init; }

    /// <summary>The counterweight's zone beside or behind the car; a hydraulic lift's jack zone.</summary>
    const double Zone = 0.3;
    const double MachineRoomHeight = 2.4, MachineRoomRoof = 0.2, BesideRoomWidth = 1.5;

    public double ZB => Stops[0].Z;
    public double ZT => Stops[^1].Z;
    public double Travel => ZT - ZB;
    public double ZPit => ZB - Spec.Pit;
    public double ZBottom => ZPit - Tp;
    public double ZHead => ZT + Spec.Headroom;
    /// <summary>The shaft opens up to its head: slabs below it are cut.</summary>
    public double ZOpenTo => ZHead;
    public double ZTop => ZHead + Tc + (Spec.MachineRoom == "top" ? MachineRoomHeight + MachineRoomRoof : 0);
    public double TubeR => Spec.TubeDiameter / 2;
    public double DoorH => Spec.Vacuum ? Math.Min(Spec.DoorHeight, Spec.CabinHeight) : Spec.DoorHeight;
    public double OuterW => Wi + 2 * T;
    public double OuterD => Di + 2 * T;
    public double FootprintArea => Spec.Vacuum ? Math.PI * (TubeR + T) * (TubeR + T) : OuterW * OuterD;

    /// <summary>The outline a floor opening follows, in plan.</summary>
    public Vec2[] Outer => Spec.Vacuum ? Circle(0, 0, TubeR + T).Select(P).ToArray()
        : Rect(-Wi / 2 - T, -Di / 2 - T, Wi / 2 + T, Di / 2 + T);
    /// <summary>The shaft's clear inside, in plan; none for a vacuum lift.</summary>
    public Vec2[] Inner => Spec.Vacuum ? [] : Rect(-Wi / 2, -Di / 2, Wi / 2, Di / 2);

    /// <summary>The counterweight (a hydraulic lift's jack) as x0, y0, x1, y1, local.</summary>
    public (double, double, double, double) Counterweight
    {
        get
        {
            double len = Spec.CabinDepth * 0.6, cy = (Cy0 + Cy1) / 2;
            string side = Spec.Drive == "hydraulic" ? (Spec.Counterweight == "right" ? "right" : "left") : Spec.Counterweight;
            return side switch
            {
                "back" => (Cx - Spec.CabinWidth * 0.4, Di / 2 - 0.05 - 0.2, Cx + Spec.CabinWidth * 0.4, Di / 2 - 0.05),
                "right" => (Wi / 2 - 0.05 - 0.2, cy - len / 2, Wi / 2 - 0.05, cy + len / 2),
                _ => (-Wi / 2 + 0.05, cy - len / 2, -Wi / 2 + 0.05 + 0.2, cy + len / 2),
            };
        }
    }

    /// <summary>A hydraulic lift's machine room beside the shaft, on its jack side, local; null for none.</summary>
    public (double, double, double, double)? BesideRoom => Spec.MachineRoom != "beside" ? null
        : Spec.Counterweight == "right"
            ? (Wi / 2 + T, -Di / 2 - T, Wi / 2 + T + BesideRoomWidth, Di / 2 + T)
            : (-Wi / 2 - T - BesideRoomWidth, -Di / 2 - T, -Wi / 2 - T, Di / 2 + T);

    /// <summary>A local point in plan.</summary>
    public Vec2 P(Vec2 p)
    {
        double r = Rotation * Math.PI / 180, c = Math.Cos(r), s = Math.Sin(r);
        return new Vec2(At.X + p.X * c - p.Y * s, At.Y + p.X * s + p.Y * c);
    }

    /// <summary>A local rectangle in plan, counter-clockwise.</summary>
    public Vec2[] Rect(double x0, double y0, double x1, double y1)
        => [P(new(x0, y0)), P(new(x1, y0)), P(new(x1, y1)), P(new(x0, y1))];

    static IEnumerable<Vec2> Circle(double cx, double cy, double r, int n = 32)
        => Enumerable.Range(0, n).Select(i => new Vec2(cx + r * Math.Cos(2 * Math.PI * i / n), cy + r * Math.Sin(2 * Math.PI * i / n)));

    /// <summary>True when a storey at this elevation lies within the shaft, bottom stop to top.</summary>
    public bool Crosses(double elevation) => elevation >= ZB - 1e-6 && elevation < ZTop - 1e-6;

    /// <summary>
    /// Works an elevator out: its stops run from the storey it stands on to its top storey. Null, with the
    /// problem, when it cannot be.
    /// </summary>
    public static ElevatorLayout? Resolve(IModelView m, Entity e, out string? problem)
    {
        problem = null;
        var spec = new ElevatorSpec(e.Attrs);
        var bottom = Spatial.StoreyOf(m, e.Id);
        if (bottom == null) { problem = "The elevator stands on no storey."; return null; }
        double zb = bottom.Num("elevation", 0);
        var top = e.Str("topStoreyId") is { } tid ? m.Get(tid) : null;
        if (top == null) { problem = "The elevator's top storey is missing."; return null; }
        double zt = top.Num("elevation", 0);
        if (zt <= zb + 1e-6) { problem = "The elevator's top storey lies no higher than the one it stands on."; return null; }

        var unserved = e.Attrs["unserved"] is System.Text.Json.Nodes.JsonArray u ? u.Select(x => (string?)x).ToHashSet() : [];
        var stops = Spatial.Storeys(m)
            .Select(s => (s, z: s.Num("elevation", 0)))
            .Where(x => x.z >= zb - 1e-6 && x.z <= zt + 1e-6)
            .OrderBy(x => x.z)
            .Select(x => new Stop(x.s, x.z, !unserved.Contains(x.s.Id)))
            .ToList();

        var at = e.Attrs["at"] is System.Text.Json.Nodes.JsonArray a && a.Count >= 2
            ? new Vec2(Json.Number(a[0]) ?? 0, Json.Number(a[1]) ?? 0) : new Vec2(0, 0);
        double rot = Json.Number(e.Attrs["rotation"]) ?? 0;

        if (spec.Vacuum)
        {
            var tube = spec.TubeMaterial == "glass" ? TransportModule.GlassMaterial : TransportModule.PolycarbonateMaterial;
            return new ElevatorLayout
            {
                Spec = spec, At = at, Rotation = rot, Stops = stops, Wi = spec.TubeDiameter, Di = spec.TubeDiameter,
                T = spec.OpeningMargin, Tp = 0, Tc = spec.HeadUnitHeight, Cx = 0,
                Cy0 = -spec.CabinDiameter / 2, Cy1 = spec.CabinDiameter / 2,
                Dx0 = -Math.Min(spec.DoorWidth, spec.TubeDiameter * 0.9) / 2, Dx1 = Math.Min(spec.DoorWidth, spec.TubeDiameter * 0.9) / 2,
                WallMaterial = Materials.Find(m, tube)?.Id ?? Materials.Find(m, TransportModule.GlassMaterial)?.Id,
            };
        }

        // The shaft wall: a wall type's layers, or the given thickness of concrete (or glass).
        double t = spec.ShaftThickness;
        string? material = null;
        if (spec.ShaftWallType is { } wt && m.Get(wt) is { Class: "IfcWallType" })
        {
            var layers = WallTypes.LayersOf(m, wt);
            if (layers.Count > 0)
            {
                t = layers.Sum(l => l.Thickness);
                var core = layers.FirstOrDefault(l => l.Core) ?? layers.MaxBy(l => l.Thickness)!;
                material = m.Get(core.Material) is { Class: "IfcMaterial" } mat ? mat.Id : Materials.Find(m, core.Material)?.Id;
            }
        }
        material ??= Materials.Find(m, spec.ShaftGlass ? TransportModule.GlassMaterial : TransportModule.ShaftMaterial)?.Id;

        // Side, rail side, back and front clearances round the car; the counterweight or jack takes a zone of its own.
        var (side, rail, back, front) = spec.Clearances;
        string zoneSide = spec.Drive == "hydraulic" ? (spec.Counterweight == "right" ? "right" : "left") : spec.Counterweight;
        double left = zoneSide == "left" ? rail + Zone : side, right = zoneSide == "right" ? rail + Zone : side;
        double wi = spec.CabinWidth + left + right;
        // The landing door's panels need their wall.
        double extra = Math.Max(0, spec.DoorWallNeed - wi);
        wi += extra;
        double di = spec.CabinDepth + front + (spec.Through ? front : back) + (zoneSide == "back" ? Zone : 0);
        double cx = -wi / 2 + left + extra / 2 + spec.CabinWidth / 2;
        double dw = Math.Min(spec.DoorWidth, spec.CabinWidth);
        return new ElevatorLayout
        {
            Spec = spec, At = at, Rotation = rot, Stops = stops, Wi = wi, Di = di, T = t, Tp = 0.3, Tc = 0.2,
            Cx = cx, Cy0 = -di / 2 + front, Cy1 = -di / 2 + front + spec.CabinDepth,
            Dx0 = cx - dw / 2, Dx1 = cx + dw / 2, WallMaterial = material,
        };
    }

    // --- bodies ---

    Solid? Box(double x0, double y0, double x1, double y1, double z0, double z1)
        => x1 - x0 > 1e-6 && y1 - y0 > 1e-6 && z1 - z0 > 1e-6 ? Prism.ExtrudeFootprint(Rect(x0, y0, x1, y1), z0, z1 - z0) : null;

    Solid? Ring(double r0, double r1, double z0, double z1)
        => z1 - z0 > 1e-6 ? Prism.ExtrudeFootprint(Circle(0, 0, r1).Select(P).ToList(),
            [Circle(0, 0, r0).Select(P).ToList()], z0, z1 - z0) : null;

    /// <summary>One wall with a door at each served stop, across x0..x1 at y0..y1.</summary>
    IEnumerable<Solid?> DoorWall(double x0, double x1, double y0, double y1)
    {
        yield return Box(x0, y0, Dx0, y1, ZPit, ZHead);
        yield return Box(Dx1, y0, x1, y1, ZPit, ZHead);
        double z = ZPit;
        foreach (var s in Stops.Where(s => s.Served)) { yield return Box(Dx0, y0, Dx1, y1, z, s.Z); z = s.Z + DoorH; }
        yield return Box(Dx0, y0, Dx1, y1, z, ZHead);
    }

    /// <summary>The elevator's solids: role, label, solids and what they are made of.</summary>
    public IEnumerable<(string Role, string Label, IReadOnlyList<Solid> Solids, string Kind)> Bodies()
    {
        static IReadOnlyList<Solid> L(IEnumerable<Solid?> s) => s.OfType<Solid>().ToList();
        var s = Spec;
        if (s.Vacuum)
        {
            double r = TubeR, z0 = ZB + s.BaseRingHeight, z1 = ZHead - s.RingBeamHeight;
            yield return ("base", "Base ring", L([Ring(r - ElevatorSpec.RingWidth, r + 0.01, ZB, z0)]), "frame");
            yield return ("tube", "Tube", L([Ring(r - s.TubeWall, r, z0, z1)]), "tube");
            yield return ("ringBeam", "Ring beam", L([Ring(r - ElevatorSpec.RingWidth, r + 0.01, z1, ZHead)]), "frame");
            yield return ("head", "Head unit", L([Prism.Cylinder(At, ZHead, r + 0.01, Tc)]), "frame");
            if (s.Columns > 0)
                yield return ("columns", "Columns", L(Enumerable.Range(0, s.Columns).Select(i =>
                {
                    double a = 2 * Math.PI * (i + 0.5) / s.Columns, d = r + s.ColumnSize / 2;
                    var c = P(new Vec2(d * Math.Cos(a), d * Math.Sin(a)));
                    return Prism.Box(new Vec3(c.X, c.Y, (ZB + ZHead) / 2), s.ColumnSize, s.ColumnSize, ZHead - ZB);
                })), "frame");
            yield return ("cabin", "Cabin", L([Prism.Cylinder(At, ZB + s.BaseRingHeight, s.CabinDiameter / 2, s.CabinHeight)]), "cabin");
            if (s.DoorKind != "none")
                yield return ("doors", "Landing doors", L(Stops.Where(x => x.Served).Select(x =>
                {
                    var d = DoorDirection(x.Storey.Id);
                    var c = d * (r + 0.02);
                    var h = new Vec2(-d.Y, d.X) * ((Dx1 - Dx0) / 2 + s.DoorFrame);
                    double z = x.Z + s.BaseRingHeight;
                    return Prism.SweepBox(P(c - h).At(z), P(c + h).At(z), 0.04, DoorH);
                })), "doors");
            yield break;
        }

        double w = Wi / 2, dh = Di / 2, t = T;
        var walls = new List<Solid?>
        {
            Box(-w - t, -dh - t, w + t, dh + t, ZBottom, ZPit),
            Box(-w - t, -dh - t, w + t, dh + t, ZHead, ZHead + Tc),
            Box(-w - t, -dh, -w, dh, ZPit, ZHead),
            Box(w, -dh, w + t, dh, ZPit, ZHead),
        };
        walls.AddRange(DoorWall(-w - t, w + t, -dh - t, -dh));
        walls.AddRange(s.Through ? DoorWall(-w - t, w + t, dh, dh + t) : [Box(-w - t, dh, w + t, dh + t, ZPit, ZHead)]);
        yield return ("shaft", "Shaft", L(walls), "shaft");

        yield return ("car", "Car", L([Box(Cx - s.CabinWidth / 2, Cy0, Cx + s.CabinWidth / 2, Cy1, ZB, ZB + s.CabinHeight)]), s.Glass ? "glass" : "steel");

        var (x0, y0, x1, y1) = Counterweight;
        if (s.Drive == "hydraulic")
            yield return ("jack", "Jack", L([Prism.Cylinder(P(new Vec2((x0 + x1) / 2, (y0 + y1) / 2)), ZPit, 0.08, ZB - ZPit + s.CabinHeight)]), "steel");
        else
        {
            double dip = Math.Clamp(Travel * 0.3, 1.0, 2.5);
            yield return ("counterweight", "Counterweight", L([Box(x0, y0, x1, y1, ZHead - 0.4 - dip, ZHead - 0.4)]), "metal");
        }

        if (s.MachineRoom == "top")
        {
            double g = ZHead + Tc, z = g + MachineRoomHeight;
            yield return ("machineRoom", "Machine room", L([
                Box(-w - t, -dh - t, -w - t + 0.2, dh + t, g, z), Box(w + t - 0.2, -dh - t, w + t, dh + t, g, z),
                Box(-w - t + 0.2, -dh - t, w + t - 0.2, -dh - t + 0.2, g, z), Box(-w - t + 0.2, dh + t - 0.2, w + t - 0.2, dh + t, g, z),
                Box(-w - t, -dh - t, w + t, dh + t, z, z + MachineRoomRoof)]), "shaft");
        }
        else if (BesideRoom is var (b0, c0, b1, c1))
        {
            double z0 = ZB, z = ZB + MachineRoomHeight;
            yield return ("machineRoom", "Machine room", L([
                Box(b0, c0, b0 + 0.2, c1, z0, z), Box(b1 - 0.2, c0, b1, c1, z0, z),
                Box(b0 + 0.2, c0, b1 - 0.2, c0 + 0.2, z0, z), Box(b0 + 0.2, c1 - 0.2, b1 - 0.2, c1, z0, z),
                Box(b0, c0, b1, c1, z, z + MachineRoomRoof)]), "shaft");
        }
    }

    /// <summary>A vacuum lift's door direction at a landing, local: 0° faces −Y.</summary>
    Vec2 DoorDirection(string storeyId)
    {
        double a = Spec.LandingAngle(storeyId) * Math.PI / 180;
        return new Vec2(Math.Sin(a), -Math.Cos(a));
    }

    // --- plan ---

    /// <summary>What the elevator draws on a storey: the car with its cross, the counterweight and the landing door.</summary>
    public IReadOnlyList<PlanItem> PlanOn(string storeyId)
    {
        var items = new List<PlanItem>();
        var stop = Stops.FirstOrDefault(x => x.Storey.Id == storeyId);
        if (Spec.Vacuum)
        {
            items.AddRange(VacuumPlan(storeyId).Select(i => i with { Points = i.Points.Select(P).ToList() }));
            return items;
        }
        var car = Rect(Cx - Spec.CabinWidth / 2, Cy0, Cx + Spec.CabinWidth / 2, Cy1);
        items.Add(new PlanItem("symbol", true, car));
        items.Add(new PlanItem("symbol", false, [car[0], car[2]]));
        items.Add(new PlanItem("symbol", false, [car[1], car[3]]));
        var (x0, y0, x1, y1) = Counterweight;
        items.Add(new PlanItem("symbol", true, Rect(x0, y0, x1, y1)));
        if (stop is { Served: true })
        {
            items.Add(new PlanItem("symbol", false, [P(new(Dx0, -Di / 2 - T)), P(new(Dx1, -Di / 2 - T))]));
            if (Spec.Through) items.Add(new PlanItem("symbol", false, [P(new(Dx0, Di / 2 + T)), P(new(Dx1, Di / 2 + T))]));
        }
        return items;
    }

    /// <summary>A vacuum lift in plan, local: the tube, the cabin, the columns and the door at a landing.</summary>
    IEnumerable<PlanItem> VacuumPlan(string? storeyId)
    {
        var s = Spec;
        yield return new PlanItem("wall", true, Circle(0, 0, TubeR).ToList());
        yield return new PlanItem("wall", true, Circle(0, 0, TubeR - s.TubeWall).ToList());
        yield return new PlanItem("symbol", true, Circle(0, 0, s.CabinDiameter / 2).ToList());
        for (int i = 0; i < s.Columns; i++)
        {
            double a = 2 * Math.PI * (i + 0.5) / s.Columns, d = TubeR + s.ColumnSize / 2, h = s.ColumnSize / 2;
            double x = d * Math.Cos(a), y = d * Math.Sin(a);
            yield return new PlanItem("symbol", true, [new(x - h, y - h), new(x + h, y - h), new(x + h, y + h), new(x - h, y + h)]);
        }
        var stop = storeyId == null ? Stops[0] : Stops.FirstOrDefault(x => x.Storey.Id == storeyId);
        if (stop is { Served: true } && s.DoorKind != "none")
        {
            double a = s.LandingAngle(stop.Storey.Id) * Math.PI / 180;
            var d = new Vec2(Math.Sin(a), -Math.Cos(a)) * (TubeR + 0.02);
            var h = new Vec2(Math.Cos(a), Math.Sin(a)) * ((Dx1 - Dx0) / 2);
            yield return new PlanItem("door", false, [d - h, d + h]);
        }
    }

    /// <summary>The vacuum lift's plan for the page: at the origin, unrotated, with the first stop's door.</summary>
    public IEnumerable<PlanItem> VacuumPlanPreview() => VacuumPlan(null);

    /// <summary>The vacuum lift's section bands: role, y0, y1, z0, z1 (local y, absolute z).</summary>
    public IEnumerable<(string, double, double, double, double)> VacuumSection()
    {
        var s = Spec;
        double r = TubeR, z0 = ZB + s.BaseRingHeight, z1 = ZHead - s.RingBeamHeight;
        yield return ("base", -r - 0.01, r + 0.01, ZB, z0);
        yield return ("tube", -r, -r + s.TubeWall, z0, z1);
        yield return ("tube", r - s.TubeWall, r, z0, z1);
        yield return ("ring", -r - 0.01, r + 0.01, z1, ZHead);
        yield return ("head", -r - 0.01, r + 0.01, ZHead, ZHead + Tc);
        yield return ("cabin", -s.CabinDiameter / 2, s.CabinDiameter / 2, z0, z0 + s.CabinHeight);
        if (s.DoorKind != "none")
            foreach (var x in Stops.Where(x => x.Served))
                yield return ("door", -r - 0.02, -r + s.TubeWall, x.Z + s.BaseRingHeight, x.Z + s.BaseRingHeight + DoorH);
    }

    /// <summary>Notes on a placed vacuum lift: the landings whose floor the tube does not open.</summary>
    public IEnumerable<string> VacuumNotes(IModelView m)
    {
        var cut = TransportModule.FloorsCut(m, this).Select(f => Slabs.Top(m, f)).ToList();
        foreach (var x in Stops.Skip(1))
            if (!cut.Any(z => Math.Abs(z - x.Z) < 0.05))
                yield return $"No floor slab at {x.Storey.Name} is opened for the tube.";
    }
}
