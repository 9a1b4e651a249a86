namespace Zensaren.Mep;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Zensaren.Architecture;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

/// <summary>Everything a carrier is, turned into solids: the straight or bent legs, the fittings at
/// the bends, and where a branch meets the trunk.</summary>
public static class CarrierBodies
{
  /// <summary>The least a fitting mouth stands off the wall it leaves.</summary>
  private const double Mouth = 0.05;

  private const string Steel = "#a7b0b8";
  private const string Lid = "#c5ccd3";
  private const string Pvc = "#e6e6e1";
  private const string Conduit = "#7f8c8d";

  private static double MouthOf(CarrierSpec trunk) => Math.Max(trunk.BendRadius, Mouth);

  private static string ColorOf(CarrierSpec s) => s.Kind.Key switch
  {
    "trunking" => Pvc,
    "conduit" => Conduit,
    _ => Steel,
  };

  /// <summary>The plan direction a branch leaves its trunk by, from the end that joins it.</summary>
  private static Vec2 Toward(IModelView m, Entity branch, string end)
  {
    List<Vec2> line = CableCarriers.Followed(m, branch).Item1;
    if (line.Count < 2) return new Vec2(1, 0);
    Vec2 d = end == "start" ? line[1] - line[0] : line[^2] - line[^1];
    return d.Length > 1e-9 ? d * (1 / d.Length) : new Vec2(1, 0);
  }

  /// <summary>Every branch joining the carrier, in station order; two leaving opposite ways at
  /// the same station make one cross.</summary>
  private static List<Junction> JunctionsOf(IModelView m, Entity e)
  {
    var junctions = new List<Junction>();
    foreach ((Entity branch, string end, double station) in CableCarriers.BranchesOf(m, e.Id)
               .Where(b => CableCarriers.Inside(e, b.Item3))
               .OrderBy(b => b.Item3))
    {
      Vec2 toward = Toward(m, branch, end);
      // A junction only pairs once: a cross is never grown past two branches. The second branch
      // must lie within 0.02 of station and point nearly opposite, with a dot product below −0.9,
      // about 154° or more apart.
      if (junctions.Count > 0 && junctions[^1] is { Branches.Count: 1 } last
          && Math.Abs(last.Station - station) < 0.02
          && Vec2.Dot(last.Branches[0].Item2, toward) < -0.9)
      {
        last.Branches.Add((branch, toward));
        continue;
      }
      junctions.Add(new Junction(station, new List<(Entity, Vec2)> { (branch, toward) }));
    }
    return junctions;
  }

  /// <summary>The carrier an end runs on to, and its size, if that end needs a reducer.</summary>
  private static (Entity Carrier, CarrierSpec Spec)? ReducerAt(IModelView m, Entity e, CarrierSpec s, string end)
  {
    CableCarriers.CarrierEnd? at = CableCarriers.EndOf(m, e, end);
    Entity? other = at is null ? null : m.Get(at.CarrierId);
    // An end that lands inside the other carrier's span is a tee on that trunk, not a reducer.
    // Only ends that meet the other carrier at one of its own ends can reduce.
    if (at is null || other is null || CableCarriers.Inside(other, at.Station)) return null;
    CarrierSpec spec = CableCarriers.SpecOf(m, other);
    // The sizes are taken as equal within 0.1 mm on both faces, and then no reducer is needed.
    if (!(Math.Abs(spec.Across - s.Across) > 1e-4 || Math.Abs(spec.Up - s.Up) > 1e-4)) return null;
    return (other, spec);
  }

  /// <summary>
  /// The reducer is as long as the change in width, with a floor of 0.1. For example, going from
  /// 0.3 to 0.1 across gives 0.2, and equal widths give 0.1.
  /// </summary>
  private static double ReducerLength(CarrierSpec s, CarrierSpec t) => Math.Max(0.1, Math.Abs(t.Across - s.Across));

  /// <summary>How far an end stops short of what it joins: the trunk’s wall and mouth, or a reducer.</summary>
  private static double TrimAt(IModelView m, Entity e, CarrierSpec s, string end)
  {
    CableCarriers.CarrierEnd? at = CableCarriers.EndOf(m, e, end);
    Entity? other = at is null ? null : m.Get(at.CarrierId);
    if (at is null || other is null) return 0;
    CarrierSpec spec = CableCarriers.SpecOf(m, other);
    // On a trunk, the end stops at the trunk's wall plus its mouth. For example, across 0.3 with a
    // bend radius of 0.02 gives 0.15 + 0.05 = 0.2.
    if (CableCarriers.Inside(other, at.Station)) return spec.Across / 2 + MouthOf(spec);
    return ReducerAt(m, e, s, end) is (_, CarrierSpec reduced) ? ReducerLength(s, reduced) : 0;
  }

  /// <summary>The fittings a carrier needs, counted by kind.</summary>
  public sealed record Fittings(int Bends, int Tees, int Crosses, int Reducers);

  /// <summary>Every bend, tee and cross the carrier needs, and every reducer it joins at an end.</summary>
  public static Fittings FittingsOf(IModelView m, Entity e)
  {
    CarrierSpec trunk = CableCarriers.SpecOf(m, e);
    // Every inner point counts as a bend, including the straight-through ones that Fillet turns
    // into plain corners.
    int bends = Math.Max(0, CableCarriers.Centreline(m, e).Count - 2);
    List<Junction> junctions = JunctionsOf(m, e);
    int reducers = new[] { "start", "end" }.Count(end => ReducerAt(m, e, trunk, end) is not null);
    return new Fittings(bends,
      junctions.Count(j => j.Branches.Count == 1),
      junctions.Count(j => j.Branches.Count > 1),
      reducers);
  }

  /// <summary>Trims a centreline’s first <paramref name="d"/> — where a reducer or the trunk sits.</summary>
  private static List<Vec3> TrimStart(List<Vec3> line, double d)
  {
    if (d <= 1e-9 || line.Count < 2) return line;
    // At least 1 mm of line is always left, so trimming never empties a short run.
    d = Math.Min(d, CableCarriers.Length(line) - 0.001);
    if (d <= 0) return line;
    for (int i = 1; i < line.Count; i++)
    {
      double len = (line[i] - line[i - 1]).Length;
      if (d < len - 1e-9)
        return new List<Vec3> { line[i - 1] + (line[i] - line[i - 1]).Normalized() * d }.Concat(line.Skip(i)).ToList();
      d -= len;
    }
    return line;
  }

  private static List<Vec3> TrimEnd(List<Vec3> line, double d)
  {
    List<Vec3> reversed = TrimStart(line.AsEnumerable().Reverse().ToList(), d);
    reversed.Reverse();
    return reversed;
  }

  private static Vec3 Rotate(Vec3 v, Vec3 n, double a) =>
    v * Math.Cos(a) + Vec3.Cross(n, v) * Math.Sin(a) + n * (Vec3.Dot(n, v) * (1 - Math.Cos(a)));

  /// <summary>The ‘up’ of every stretch: plain up, unless the stretch is vertical; then a
  /// neighbour’s horizontal heading is carried so the loft cannot twist.</summary>
  private static List<Vec3> Ups(List<Vec3> line)
  {
    // One unit tangent per stretch, so a line of n points gives n−1 ups. The caller must pass at
    // least two points.
    List<Vec3> t = Enumerable.Range(0, line.Count - 1).Select(i => (line[i + 1] - line[i]).Normalized()).ToList();
    var vertical = (int i) => Math.Abs(t[i].Z) > 0.9;
    var up = new List<Vec3>();
    for (int i = 0; i < line.Count - 1; i++)
    {
      if (!vertical(i)) { up.Add(Vec3.UnitZ); continue; }
      Vec3? kept = null;
      // The heading is made flat before it is normalized, so a sloped neighbour still gives a
      // level across.
      for (int j = i - 1; j >= 0 && kept is null; j--) if (!vertical(j)) kept = new Vec3(t[j].X, t[j].Y, 0).Normalized();
      for (int j = i + 1; j < line.Count - 1 && kept is null; j++) if (!vertical(j)) kept = -new Vec3(t[j].X, t[j].Y, 0).Normalized();
      Vec3 across = kept ?? new(1, 0, 0);
      // A vertical stretch's up lies across the plan heading and flips with the climb's sign, so
      // rising and falling risers keep one orientation. The heading is taken from the nearest
      // earlier horizontal stretch, or else the next later one with its sign reversed.
      up.Add(across * -Math.Sign(t[i].Z));
    }
    return up;
  }

  private sealed record Seg(Vec3 A, Vec3 B, Vec3 U, string Key)
  {
    public Vec3 T => (B - A).Normalized();
    public double Length => (B - A).Length;
  }

  private sealed record Junction(double Station, List<(Entity, Vec2)> Branches)
  {
    /// <summary>
    /// A tee is keyed by its one branch id and a cross by both ids, so every fitting gets its own
    /// solid group.
    /// </summary>
    public string Key => Branches.Count <= 1
      ? "fitting:tee:" + Branches[0].Item1.Id
      : "fitting:cross:" + string.Join("+", Branches.Select(b => b.Item1.Id));
  }

  /// <summary>The centreline as straight legs and bend segments, each bend eaten back from its
  /// legs by one tangent length so legs and fittings join end to end.</summary>
  private static List<Seg> Fillet(List<Vec3> line, CarrierSpec s)
  {
    var segs = new List<Seg>();
    static void Leg(List<Seg> segs, Vec3 a, Vec3 q, Vec3 t)
    { if ((q - a).Length > 1e-6) segs.Add(new(a, q, t, "leg")); }

    if (line.Count < 2) return segs;
    List<Vec3> ups = Ups(line);
    Vec3 from = line[0];
    int bend = 0;
    for (int i = 1; i < line.Count - 1; i++)
    {
      Vec3 P = line[i], d1 = (P - line[i - 1]).Normalized(), d2 = (line[i + 1] - P).Normalized();
      double angle = Math.Acos(Math.Clamp(Vec3.Dot(d1, d2), -1, 1));
      string key = $"fitting:bend:{bend++}";
      // A straight-through or fully reversed point has no bend plane, and its cross product would
      // be zero, so it is passed as a plain leg corner. It still uses up a bend number, so the
      // keys of later bends stay tied to their points.
      if (angle < 1e-6 || angle > Math.PI - 1e-6)
      {
        Leg(segs, from, P, ups[i - 1]);
        from = P;
        continue;
      }
      Vec3 n = Vec3.Cross(d1, d2).Normalized();
      // The bend radius is measured to the inner wall: add half the width of whichever face
      // the turn bends.
      double R = s.BendRadius + (Math.Abs(n.Z) > 0.7 ? s.Across : s.Up) / 2;
      // The last bend may use the whole of the final stretch, but an inner stretch lends only half
      // to each of its two bends, so two neighbouring arcs never overlap.
      double cap = Math.Min((P - from).Length,
        (line[i + 1] - P).Length * (i == line.Count - 2 ? 1 : 0.5));
      double tangent = R * Math.Tan(angle / 2);
      // When the arc would overrun its room the tangent is held just under the cap and the radius
      // shrunk to match. For example, a 90° turn has tan(45°) = 1, so a cap of 0.2 gives a tangent
      // of 0.1998 and R = 0.1998.
      if (tangent > cap) { tangent = cap * 0.999; R = tangent / Math.Tan(angle / 2); }
      if (tangent < 1e-4)
      {
        // No room for an arc at all.
        Leg(segs, from, P, ups[i - 1]);
        from = P;
        continue;
      }
      Vec3 t1 = P - d1 * tangent, t2 = P + d2 * tangent;
      Vec3 side = t1 + Vec3.Cross(n, d1).Normalized() * R;
      Leg(segs, from, t1, ups[i - 1]);
      int steps = Chords.Count(R, angle, 2, Math.PI / 12);
      // Point k of the arc swings t1 about the centre `side` by angle·k/steps; the last point is
      // pinned to t2 exactly so the following leg starts where the arc ends.
      Vec3 At(int k) { double a = angle * k / steps; return k == steps ? t2 : side + (t1 - side) * Math.Cos(a) + d1 * (R * Math.Sin(a)); }
      // Each chord's up is the stretch's up turned about the bend axis to the chord's midpoint, so
      // the section follows the arc without twisting.
      for (int k = 0; k < steps; k++) segs.Add(new(At(k), At(k + 1), Rotate(ups[i - 1], n, angle * (k + .5) / steps), key));
      from = t2;
    }
    Leg(segs, from, line[^1], ups[^1]);
    return segs;
  }

  /// <summary>Cuts <paramref name="half"/> either side of <paramref name="p"/> out of the legs,
  /// leaving a gap for a branch to pass through.</summary>
  private static void SplitAt(List<Seg> segs, Vec3 p, double half, string key)
  {
    int best = -1;
    // Only a leg within one mouth of the junction point is split. A point farther away, or one
    // lying on a bend, leaves the legs untouched.
    double bestD = Mouth;
    double bestS = 0;
    for (int i = 0; i < segs.Count; i++)
    {
      if (segs[i].Key != "leg") continue;
      Seg sg = segs[i];
      double t = Math.Clamp(Vec3.Dot(p - sg.A, sg.T), 0, sg.Length);
      double d = (sg.A + sg.T * t - p).Length;
      if (d < bestD) { bestD = d; best = i; bestS = t; }
    }
    if (best < 0) return;
    Seg s = segs[best];
    // The gap is clamped to the leg it is cut from, so a junction near a leg's end cuts short
    // rather than spilling onto the next segment.
    double a = Math.Max(0, bestS - half), b = Math.Min(s.Length, bestS + half);
    var pieces = new List<Seg>();
    if (a > 1e-6) pieces.Add(s with { B = s.A + s.T * a });
    pieces.Add(new Seg(s.A + s.T * a, s.A + s.T * b, s.U, key));
    if (s.Length - b > 1e-6) pieces.Add(s with { A = s.A + s.T * b });
    segs.RemoveAt(best);
    segs.InsertRange(best, pieces);
  }

  /// <summary>The cross-section of the run, each ring flagged if it is the lid.</summary>
  private static List<(List<Vec2> Ring, bool Lid)> Profile(CarrierSpec s)
  {
    // The wall thickness has a floor of 0.5 mm so the U and side rings never collapse into
    // degenerate faces.
    double w = s.Width / 2, h = s.Height / 2, t = Math.Max(s.Thickness, 5e-4);
    List<Vec2> U(double top) => new() { new(-w, top), new(-w, -h), new(w, -h), new(w, top), new(w - t, top), new(w - t, -h + t), new(-w + t, -h + t), new(-w + t, top) };
    List<Vec2> Rect(double x0, double x1, double y0, double y1) => new() { new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1) };
    return s.Kind.Key switch
    {
      "conduit" => new() { (Chords.Ring(new(0, 0), s.Diameter / 2, false), false) },
      "ladder" => new() { (Rect(-w, -w + t, -h, h), false), (Rect(w - t, w, -h, h), false) },
      "trunking" => new() { (U(h - t), false), (Rect(-w, w, h - t, h), true) },
      _ => new() { (U(h), false) },
    };
  }

  private static Vec3 Across(Vec3 t, Vec3 u) => Vec3.Cross(u, t).Normalized();

  /// <summary>A point of the cross-section, with <paramref name="mitre"/> the normal of the joint
  /// it stands against — walls are mitred, not butt-cut, so joints are watertight.</summary>
  private static Vec3 On(Vec3 v, Vec3 t, Vec3 u, Vec3 mitre, Vec2 q)
  {
    var along = Across(t, u) * q.X + u * q.Y;
    double d = Vec3.Dot(t, mitre);
    // The point slides along the tangent onto the mitre plane through v. A mitre square to the
    // tangent would divide by about zero, so no shift is made then.
    return v + along + t * (Math.Abs(d) > 1e-6 ? -Vec3.Dot(along, mitre) / d : 0);
  }

  private static Solid? Loft(IReadOnlyList<Vec3[]> rings, Vec3 t0, Vec3 t1, string tag)
  {
    if (rings.Count < 2 || rings[0].Length < 3) return null;
    int n = rings[0].Length;
    var v = new List<Vec3>();
    foreach (Vec3[] r in rings) v.AddRange(r);
    var faces = new List<FaceInput>
    {
      new(Enumerable.Range(0, n).Reverse().ToArray(), null, -t0, "start"),
      new(Enumerable.Range((rings.Count - 1) * n, n).ToArray(), null, t1, "end"),
    };
    for (int r = 0; r + 1 < rings.Count; r++)
      for (int i = 0; i < n; i++)
      {
        int j = (i + 1) % n;
        Vec3 out0 = Vec3.Cross(rings[r][j] - rings[r][i], rings[r + 1][i] - rings[r][i]);
        faces.Add(new FaceInput(new[] { r * n + i, r * n + j, (r + 1) * n + j, (r + 1) * n + i }, null, out0.Length > 1e-12 ? out0 : null, "side"));
      }
    return SolidBuilder.Make(v, faces, tag, 1e-6);
  }

  /// <summary>
  /// The joint plane bisects the two tangents. A full reversal sums to zero, so the second tangent
  /// is used instead.
  /// </summary>
  private static Vec3 Mitre(Vec3 a, Vec3 b) => (a + b).Length > 1e-6 ? (a + b).Normalized() : b;

  /// <summary>Lofts legs <paramref name="from"/>..<paramref name="to"/> into one run, mitring the
  /// cross-section at every joint.</summary>
  private static List<(Solid Solid, bool Lid)> Sweep(List<Seg> segs, int from, int to, CarrierSpec s, string tag)
  {
    // The end faces mitre with a neighbouring run only where that run actually touches. Otherwise
    // the end is cut square.
    Seg? before = from > 0 && (segs[from - 1].B - segs[from].A).Length < 1e-6 ? segs[from - 1] : null;
    Seg? after = to + 1 < segs.Count && (segs[to].B - segs[to + 1].A).Length < 1e-6 ? segs[to + 1] : null;
    var parts = new List<(Solid, bool)>();
    foreach ((List<Vec2> ring, bool lid) in Profile(s))
    {
      var rings = new List<Vec3[]>();
      for (int i = from; i <= to + 1; i++)
      {
        Vec3 p;
        Seg sg;
        Vec3 mitre;
        if (i == from) { sg = segs[from]; p = sg.A; mitre = before is null ? sg.T : Mitre(before.T, sg.T); }
        else { sg = segs[i - 1]; p = sg.B; mitre = i <= to ? Mitre(sg.T, segs[i].T) : after is null ? sg.T : Mitre(sg.T, after.T); }
        rings.Add(ring.Select(q => On(p, sg.T, sg.U, mitre, q)).ToArray());
      }
      Solid? solid = Loft(rings, segs[from].T, segs[to].T, tag);
      if (solid is not null) parts.Add((solid, lid));
    }
    return parts;
  }

  /// <summary>A single straight stretch of the given section, lofted like a leg.</summary>
  private static List<(Solid Solid, bool Lid)> Straight(Vec3 a, Vec3 b, Vec3 up, CarrierSpec s, string tag)
  {
    if ((b - a).Length < 1e-6) return new();
    List<Seg> segs = [new(a, b, up, tag)];
    return Sweep(segs, 0, 0, s, tag);
  }

  /// <summary>The geometry of a cable carrier: its legs, fittings and plan symbols.</summary>
  public static ElementGeometry Geometry(Entity e, IModelView m)
  {
    CarrierSpec s = CableCarriers.SpecOf(m, e);
    List<Vec3> raw = CableCarriers.Centreline(m, e);
    if (raw.Count < 2)
      return new([], null, null, new[] { "A cable carrier needs two points apart." }, null);
    if (s.Across < 1e-3 || s.Up < 1e-3)
      return new([], null, null, new[] { "A cable carrier needs a size." }, null);
    // Ends are trimmed for trunks or reducers before filleting, so bends are fitted to the
    // shortened line.
    List<Vec3> line = CableCarriers.Clean(TrimEnd(TrimStart(raw, TrimAt(m, e, s, "start")), TrimAt(m, e, s, "end")));
    List<Seg> segs = Fillet(line, s);
    double z0 = Nodes.StoreyZ(m, e);
    var extra = new Dictionary<string, List<Solid>>();
    void Add(string key, IEnumerable<Solid> solids)
    {
      if (!extra.TryGetValue(key, out List<Solid>? bag)) extra[key] = bag = new();
      bag.AddRange(solids);
    }
    double mouth = MouthOf(s);

    // Junctions, in station order.
    var plan = new List<PlanItem>();
    foreach (Junction j in JunctionsOf(m, e))
    {
      (Vec2 p, double station, Vec2 along) = CableCarriers.OnTrunk(e, j.Station);
      Vec3 at = new(p.X, p.Y, z0 + station);
      // The cut has to reach the widest branch on the junction, plus the mouth.
      double half = j.Branches.Max(b => CableCarriers.SpecOf(m, b.Item1).Across) / 2 + mouth;
      SplitAt(segs, at, half, j.Key);

      foreach ((Entity branch, Vec2 toward) in j.Branches)
      {
        CarrierSpec b = CableCarriers.SpecOf(m, branch);
        Vec3 dir = new Vec3(toward.X, toward.Y, 0).Normalized();
        // The branch stub starts just inside the trunk’s wall and stands off by the mouth.
        Vec3 start = at + dir * Math.Max(0, s.Across / 2 - s.Thickness);
        Vec3 end = at + dir * (s.Across / 2 + mouth);
        Add(j.Key, Straight(start, end, Vec3.UnitZ, b, "tee").Select(x => x.Solid));
        Vec2 across = new Vec2(-dir.Y, dir.X) * (b.Across / 2);
        plan.Add(new PlanItem("symbol", false, new[] { start.Xy + across, end.Xy + across }));
        plan.Add(new PlanItem("symbol", false, new[] { start.Xy - across, end.Xy - across }));
      }
    }

    // A reducer at either end: the trimmed end lofted ring for ring to the next carrier’s section.
    foreach (string end in new[] { "start", "end" })
    {
      if (ReducerAt(m, e, s, end) is not ((Entity reducer, CarrierSpec other)) || line.Count < 2) continue;
      Vec3 q = end == "start" ? line[0] : line[^1];
      // The reducer spans the gap left by trimming, from the trimmed end q back to the drawn end.
      Vec3 pEnd = end == "start" ? raw[0] : raw[^1];
      if ((pEnd - q).Length < 1e-6) continue;
      Vec3 t = (pEnd - q).Normalized();
      Vec3 up = Math.Abs(t.Z) > 0.9 ? new Vec3(1, 0, 0) : Vec3.UnitZ;
      // Only the section sizes come from the other carrier, so the two profiles have the same kind
      // and ring count to loft one for one.
      CarrierSpec otherS = s with { Width = other.Width, Height = other.Height, Diameter = other.Diameter };
      var trunk = Profile(s);
      var smaller = Profile(otherS);
      string key = $"fitting:reducer:{reducer.Id}";
      for (int i = 0; i < trunk.Count && i < smaller.Count; i++)
      {
        Vec3[] a = trunk[i].Ring.Select(x => On(q, t, up, t, x)).ToArray();
        Vec3[] b = smaller[i].Ring.Select(x => On(pEnd, t, up, t, x)).ToArray();
        Solid? solid = Loft([a, b], t, t, "reducer");
        if (solid is not null) Add(key, new[] { solid });
      }
      // The symbol: two lines of the width joined to the two of the reduced one.
      Vec2 ninety = new Vec2(-t.Y, t.X);
      if (ninety.Length > 1e-6)
      {
        ninety *= 1 / ninety.Length;
        plan.Add(new PlanItem("symbol", false, new[] { q.Xy + ninety * (s.Across / 2), pEnd.Xy + ninety * (other.Across / 2) }));
        plan.Add(new PlanItem("symbol", false, new[] { q.Xy - ninety * (s.Across / 2), pEnd.Xy - ninety * (other.Across / 2) }));
      }
    }

    // The legs and the fittings: consecutive segments with the same key that touch are lofted
    // as one run.
    var legs = new List<Solid>();
    var lids = new List<Solid>();
    for (int i = 0; i < segs.Count;)
    {
      int to = i;
      while (to + 1 < segs.Count && segs[to + 1].Key == segs[i].Key && (segs[to].B - segs[to + 1].A).Length < 1e-6) to++;
      string key = segs[i].Key;
      List<(Solid Solid, bool Lid)> run = Sweep(segs, i, to, s, key == "leg" ? "carrier" : "fitting");
      if (key == "leg")
        foreach ((Solid solid, bool lid) in run) (lid ? lids : legs).Add(solid);
      else
        Add(key, run.Select(x => x.Solid));
      i = to + 1;
    }

    // Ladder rungs, every 300mm along the legs.
    var rungs = new List<Solid>();
    if (s.Kind.Key == "ladder")
    {
      double r = s.Width / 2 - s.Thickness, v = s.Height / 2;
      Vec2[] rung = { new(-r, -v), new(r, -v), new(r, -v + 0.012), new(-r, -v + 0.012) };
      foreach (Seg g in segs.Where(x => x.Key == "leg"))
        for (double u = 0.15; u + 0.03 < g.Length - 0.02; u += 0.30)
        {
          Vec3 foot = g.A + g.T * u;
          List<Vec3> poly = new();
          poly.AddRange(rung.Select(q => On(foot, g.T, g.U, g.T, q)));
          Solid? solid = Prism.Extrude(poly, null, g.T * 0.03, "rung");
          if (solid is not null) rungs.Add(solid);
        }
    }

    string colour = ColorOf(s);
    var parts = new List<GeometryPart>();
    if (legs.Count > 0) parts.Add(new(s.Kind.Label, colour, Openings.Combine(legs, "carrier"), null, "carrier"));
    if (lids.Count > 0) parts.Add(new("Lid", s.Kind.Key == "trunking" ? Pvc : Lid, Openings.Combine(lids, "lid"), null, "lid"));
    if (rungs.Count > 0) parts.Add(new("Rungs", colour, Openings.Combine(rungs, "rung"), null, "rungs"));
    // Fittings are ordered by key with an ordinal comparison, so the parts come out in a stable
    // order.
    foreach ((string key, List<Solid> solids) in extra.OrderBy(x => x.Key, StringComparer.Ordinal))
      if (solids.Count > 0) parts.Add(new(FittingLabel(key), colour, Openings.Combine(solids, "fitting"), null, key));

    // The plan: the two sides of the run.
    var path = new List<Vec2>();
    void Touch(Vec2 p) { if (path.Count == 0 || (p - path[^1]).Length > 1e-6) path.Add(p); }
    foreach (Seg g in segs) { Touch(g.A.Xy); Touch(g.B.Xy); }
    if (path.Count >= 2)
    {
      plan.Add(new PlanItem("symbol", false, Pipes.Offset(path, s.Across / 2)));
      plan.Add(new PlanItem("symbol", false, Pipes.Offset(path, -s.Across / 2)));
    }
    // The axis: the drawn ends joined through the filleted path.
    List<Vec2> centre = new();
    void AddAxis(Vec2 p) { if (centre.Count == 0 || (p - centre[^1]).Length > 1e-6) centre.Add(p); }
    // The axis runs from the drawn ends, not the trimmed ones, so in plan it reaches the trunk or
    // the next carrier.
    AddAxis(raw[0].Xy);
    foreach (Vec2 p in path) AddAxis(p);
    AddAxis(raw[^1].Xy);
    if (centre.Count >= 2)
      plan.Add(new PlanItem("symbol", false, centre, 0, 2, new LineStyleSpec(null, null, "center")));

    // A vertical stretch is a riser: its box in plan, crossed by both diagonals.
    foreach (Seg g in segs.Where(x => x.Key == "leg" && Math.Abs(x.T.Z) > 0.9))
    {
      Vec3 across = Across(g.T, g.U);
      double along = s.Across / 2, up = s.Up / 2;
      Vec2 C(double x, double y) => (g.A + across * x + g.U * y).Xy;
      plan.Add(new PlanItem("symbol", true, new[] { C(-along, -up), C(along, -up), C(along, up), C(-along, up) }));
      plan.Add(new PlanItem("symbol", false, new[] { C(-along, -up), C(along, up) }));
      plan.Add(new PlanItem("symbol", false, new[] { C(along, -up), C(-along, up) }));
    }

    // With too few axis points the hit line falls back to the two drawn ends.
    plan.Add(new PlanItem("hit", false, centre.Count >= 2 ? centre : new List<Vec2> { raw[0].Xy, raw[^1].Xy }));
    return new(parts, plan, centre);
  }

  private static string FittingLabel(string key) => key.Split(':') is [_, string kind, ..] ? kind switch
  {
    "bend" => "Bend", "tee" => "Tee", "cross" => "Cross", "reducer" => "Reducer", _ => "Fitting"
  } : "Fitting";
}
