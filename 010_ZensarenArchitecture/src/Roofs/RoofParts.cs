/*
 * Builds a roof's timber members, gutter runs, snow-guard lines and the solids for gutters and
 * tubes from a resolved roof and its shape. Framing first turns each roof plane into a Frame, then
 * lays rafters, trimmers and purlins per plane. It then adds rafters along smooth curved runs,
 * stations across planes that follow the main axis, and ridges, hips, valleys and wall plates, and
 * finally drops members of 5 cm or less. Crossings, Merge and Minus work on spans along a line
 * through a polygon, given as parameters along a direction, and every layout step relies on them.
 * Gutters offsets low eave lines outward and mitres the runs that meet; Channel and Cap then turn
 * each Gutter into geometry.
 */
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Architecture.Roofs;

public static class RoofParts {

  /// <summary>
  /// A timber running from A to B with a Width by Depth section. Rafter fills Profile and Side;
  /// bent members carry Path.
  /// </summary>
  public sealed record Member(string Role, Vec3 A, Vec3 B, double Width, double Depth) {
    public double Length {
      get {
        var p = Path;
        // With no Path, or a single point, the length is the straight A to B distance; otherwise
        // it is the polyline length, e.g. points (0,0,0),(3,0,0),(3,4,0) give 3 + 4 = 7.
        if (p is null || p.Count <= 1) return (B - A).Length;
        return p.Zip(p.Skip(1), (x, y) => (y - x).Length).Sum();
      }
    }
    /// <summary>
    /// Length times the section, e.g. 7 × 0.1 × 0.2 = 0.14.
    /// </summary>
    public double Volume => Length * Width * Depth;
    /// <summary>
    /// -1 marks a member outside any truss; Stations sets a running truss index on chords and webs.
    /// </summary>
    public int Truss { get; init; } = -1;
    public IReadOnlyList<Vec3>? Profile { get; init; }
    public Vec3 Side { get; init; }
    public IReadOnlyList<Vec3>? Path { get; init; }

    /// <summary>
    /// A profile wins and is extruded along Side. A Path of more than two points gives a bent body,
    /// and anything else, including a two-point Path, gives a straight box from A to B.
    /// </summary>
    public Solid Body(string tag) => Profile is { } profile
      ? Prism.Extrude(profile, null, Side, tag)
      : Path is { Count: > 2 } arc
        ? RoofCurves.PathBody(arc, Width, Depth, tag)
        : Prism.SweepBox(A, B, Width, Depth, tag);
  }

  /// <summary>
  /// Per-plane data shared by the layout steps. D is the unit direction of the plane's outline
  /// edge, N its perpendicular in plan, and Z the plane's height at a plan point. Normal points up,
  /// and Tan is the tangent of the pitch.
  /// </summary>
  sealed record Frame(
    RoofPlane Plane,
    List<Vec2> Plan,
    Vec2 D,
    Vec2 N,
    Func<Vec2, double> Z,
    Vec3 Normal,
    double Tan);

  /// <summary>
  /// Rafter cutting data: section W by D, tail type, whether a seat notch is cut, plate top height
  /// and plate width.
  /// </summary>
  sealed record Cut(double W, double D, string Tail, bool Seat, double PlateTop, double PlateW);

  /// <summary>
  /// Out is the horizontal outward direction. StartMiter and EndMiter are in units of the gutter
  /// offset and shift each profile point along the run in Channel. The cap flags are cleared on
  /// mitred ends.
  /// </summary>
  public sealed record Gutter(Vec3 A, Vec3 B, Vec2 Out, int Edge = -1, double StartMiter = 0, double EndMiter = 0,
    bool CapStart = true, bool CapEnd = true) {
    public double Length => (B - A).Length;
  }

  /// <summary>
  /// "plumb" has no case of its own in TailProfile and, like any unknown name, adds no tail cut.
  /// </summary>
  public static readonly string[] TailTypes = ["plumb", "square", "level", "bevel", "stepped", "curved"];

  /// <summary>
  /// Roles without a label are returned unchanged.
  /// </summary>
  public static string RoleLabel(string role) => role switch {
    "rafter" => "Rafter",
    "trimmer" => "Trimmer",
    "purlin" => "Purlin",
    "ridge" => "Ridge beam",
    "hip" => "Hip rafter",
    "valley" => "Valley rafter",
    "plate" => "Wall plate",
    "collar" => "Collar tie",
    "topChord" => "Top chord",
    "bottomChord" => "Bottom chord",
    "web" => "Web",
    _ => role
  };

  /// <summary>
  /// One Frame per plane, in plane order. The edge direction wraps from the last outline vertex to
  /// the first, and Tan comes from the pitch in degrees, e.g. 30° gives about 0.577.
  /// </summary>
  static List<Frame> Frames(RoofShape s) =>
    s.Planes.Select(p => {
      int n = s.Outline.Count;
      var a = s.Outline[p.Edge];
      var d = (s.Outline[(p.Edge + 1) % n] - a).Normalized();
      var nn = VecMath.NewellNormal(p.Points).Normalized();
      // The Newell normal's sign follows the point order, so it is flipped to point up. Later
      // steps lift members along Normal and divide by its Z.
      if (nn.Z < 0) nn = -nn;
      return new Frame(p, p.Points.Select(q => q.Xy).ToList(), d, d.Perp, RoofSolver.PlaneZ(p.Points), nn,
        Math.Tan(p.Pitch * Math.PI / 180));
    }).ToList();

  /// <summary>
  /// Returns an empty list when the roof is not framed. Ridges, hips, valleys and plates are added
  /// only after all rafters, purlins and stations.
  /// </summary>
  public static List<Member> Framing(Roof.Resolved r, RoofShape s, IReadOnlyList<RoofOpenings.Placed>? openings = null) {
    List<Member> o = [];
    if (!r.Framed) return o;
    var (c1, rd) = r.Rafter;
    var (tw, td) = r.WallPlateSection;
    var (pw, pdp) = r.PurlinSection;
    var (rw, rdh) = r.RidgeBeamSection;
    // Spacing defaults to 0.8 and never drops below 0.3, so an entry of 0.1 becomes 0.3.
    double spacing = Math.Max(0.3, r.Roof.NumOrNull("rafterSpacing") ?? 0.8);
    // Purlins exist only in the "rafters" scheme: the count is truncated and clamped to 0..3, e.g.
    // 2.7 gives 2 and 5 gives 3.
    int purlins = r.Scheme == "rafters"
      ? Math.Clamp((int)(r.Roof.NumOrNull("purlins") ?? 1), 0, 3)
      : 0;
    // The seat notch is cut unless rafterSeat is "none", and the tail defaults to "plumb". The
    // plate top comes from BaseZ.
    var cut = new Cut(c1, rd, r.Roof.Str("rafterTail") ?? "plumb",
      r.Roof.Str("rafterSeat") != "none", r.BaseZ, tw);

    var frames = Frames(s);
    // The smallest upward normal Z belongs to the steepest plane, and it is 1 with no planes. rd /
    // minNz is then the vertical height of a rafter of depth rd on that plane and sets how far
    // hips and valleys are lifted.
    double minNz = frames.Count == 0 ? 1 : frames.Min(f => f.Normal.Z);
    Vec2? axis = null;
    // Only the collar and truss schemes get a main axis: the longest ridge over 0.1, or the edge
    // direction of a single plane. Without an axis no stations are built.
    if (r.Scheme != "rafters") {
      var main = s.Lines.Where(l => l.Kind == LineKind.Ridge && l.Length > 0.1).MaxBy(l => l.Length);
      if (main is not null) {
        var d3 = main.B - main.A;
        axis = d3.Xy.Normalized();
      } else if (frames.Count == 1) {
        axis = frames[0].D;
      }
    }
    // chainOf maps an outline edge to its chain index, or to a negative value for edges on no
    // chain.
    var chains = RoofCurves.Chains(r, s);
    var chainOf = RoofCurves.ChainOf(r, s, chains);
    // For each chain, the highest plane point among the planes on its edges, or 0 when it has
    // none; purlins on a chain share this top height.
    var chainZ = chains.Select(c => frames.Where(f => c.Contains(f.Plane.Edge)).Select(f => f.Plane.Points.Max(q => q.Z)).DefaultIfEmpty(0).Max()).ToList();

    // Purlins on curved chains are joined into one member per chain and row.
    var purlinPoints = new List<(int chain, int idx, Vec3 A, Vec3 B)>();

    // Edges in a smooth run get their rafters from the run, not from their own plane.
    var smoothChains = RoofCurves.SmoothRuns(r, s);
    // Indexed by outline edge; OnAxis and the rafter grid both skip flagged edges.
    var alongCurve = new bool[s.Outline.Count];
    foreach (var (run, _) in smoothChains)
      foreach (int j in run) alongCurve[j] = true;

    // Planes running along the main axis are framed by stations instead.
    bool OnAxis(Frame f) => !alongCurve[f.Plane.Edge] && axis is { } ax
      && Math.Abs(Vec2.Dot(f.D, ax)) > Math.Cos(10 * Math.PI / 180);

    // Each plane's layout is measured from its outline edge start a, with D along the edge and N
    // up the slope.
    foreach (var f in frames) {
      var a = s.Outline[f.Plane.Edge];

      // Rafters — the main grid of the sloped run.
      var holes = HolesOn(f, openings);
      // A chain index of zero or more sends this plane's purlins to joining and gives them the
      // chain's top height.
      int cj = chainOf[f.Plane.Edge];
      // Planes on the axis get their rafters from Stations, and edges in smooth runs get theirs
      // later, so only the remaining planes take this grid.
      if (!OnAxis(f) && !alongCurve[f.Plane.Edge]) {
        // Positions along D are inset by half a rafter width. For a run from 0 to 5 with width 0.1
        // and spacing 0.8, k0 = 0.05 and k1 = 4.95, n = round(6.125) = 6, which gives 7 rafters
        // about 0.817 apart.
        var run1 = f.Plan.Select(q => Vec2.Dot(q - a, f.D)).ToList();
        double k0 = run1.Min() + c1 / 2, k1 = run1.Max() - c1 / 2;
        int n = Math.Max(1, (int)Math.Round((k1 - k0) / spacing));
        for (int i = 0; i <= n; i++) {
          // When the inset leaves no span, a single rafter sits at the middle.
          double k = k1 > k0 ? k0 + (k1 - k0) * i / n : (k0 + k1) / 2;
          var p = a + f.D * k;
          var blockers = holes.SelectMany(h => Crossings(h, p, f.N)).ToList();
          // Openings split each rafter span. A span that crosses k = 0, the outline edge line,
          // gets its seat notch at that wall position.
          foreach (var (k3, k5) in Minus(Crossings(f.Plan, p, f.N), blockers))
            o.Add(Rafter("rafter", p, f.N, k3, k5, q => f.Z(p + f.N * q), cut, k3 < 0 && k5 > 0 ? 0 : null));
        }
      }

      // Trimmers around holes
      foreach (var h in holes) {
        // A trimmer reaches one spacing past the opening along D on each side and runs just
        // outside the opening's N extent, half a rafter width away.
        double lo = h.Min(q => Vec2.Dot(q - a, f.D)) - spacing, hi = h.Max(q => Vec2.Dot(q - a, f.D)) + spacing;
        foreach (double k in new[] { h.Min(q => Vec2.Dot(q - a, f.N)) - c1 / 2, h.Max(q => Vec2.Dot(q - a, f.N)) + c1 / 2 }) {
          var p0 = a + f.N * k;
          Vec3 OnPlane(double at) {
            var q = p0 + f.D * at;
            // Raised half a rafter depth along the normal so the member's centreline sits on the
            // rafter layer.
            return q.At(f.Z(q)) + f.Normal * (rd / 2);
          }
          // Plane spans along D are clipped to the trimmer range, and empty pieces are dropped.
          foreach (var (k1, k2) in Crossings(f.Plan, p0, f.D).Select(x => (Math.Max(x.K0, lo), Math.Min(x.K1, hi))).Where(x => x.Item2 > x.Item1))
            o.Add(new Member("trimmer", OnPlane(k1), OnPlane(k2), c1, rd));
        }
      }

      // Purlins — evenly spaced in height between eave and top, along the plane.
      double zTop = cj >= 0 ? chainZ[cj] : f.Plane.Points.Max(q => q.Z);
      // Purlin rows divide the height from the edge start to the top into equal steps. With 2
      // purlins, zLo 3 and zTop 6, rows sit at z 4 and 5, and with Tan 0.5 they lie 2 and 4 up the
      // slope along N.
      double zLo = f.Z(a);
      for (int i = 1; i <= purlins; i++) {
        double zv = zLo + (zTop - zLo) * i / (purlins + 1);
        var pu = a + f.N * ((zv - zLo) / f.Tan);
        foreach (var (k0, k1) in Crossings(f.Plan, pu, f.D)) {
          // Lowered by half the purlin depth so the purlin's top is at the row height.
          Vec3 pa = (pu + f.D * k0).At(zv - pdp / 2), pb = (pu + f.D * k1).At(zv - pdp / 2);
          if (cj >= 0) purlinPoints.Add((cj, i, pa, pb));
          else o.Add(new Member("purlin", pa, pb, pw, pdp));
        }
      }
    }

    // Pieces with the same chain and row are joined into paths, and each path becomes one straight
    // or bent purlin.
    foreach (var grp in purlinPoints.GroupBy(x => (x.chain, x.idx)))
      foreach (var path in RoofCurves.Join(grp.Select(x => (x.A, x.B)), 180))
        o.Add(Level("purlin", path, pw, pdp));

    // Smooth runs: rafters spaced along the whole run, each perpendicular to
    // the edge it starts on and cut at holes of the run's planes.
    foreach (var (c, closed) in smoothChains) {
      // Edges without a plane give null entries here. They are skipped as stations but still count
      // in the run length.
      var fr = c.Select(j => frames.FirstOrDefault(f => f.Plane.Edge == j)).ToList();
      int n = s.Outline.Count;
      var len = c.Select(j => (s.Outline[(j + 1) % n] - s.Outline[j]).Length).ToList();
      double total = len.Sum();
      // Open runs are inset by half a rafter width at both ends, and closed runs use the full
      // length.
      double along0 = closed ? 0 : c1 / 2;
      double along1 = closed ? total : total - c1 / 2;
      int k = Math.Max(1, (int)Math.Round((along1 - along0) / spacing));
      var present = fr.OfType<Frame>().ToList();
      var runHoles = present.SelectMany(f => HolesOn(f, openings)).ToList();
      // A closed run stops one station short because the last station would land on the first.
      for (int i = 0; i <= (closed ? k - 1 : k); i++) {
        double along = along1 > along0 ? along0 + (along1 - along0) * i / k : total / 2;
        // Walks the edges to find which one holds this station. With lengths [2, 3] and along 2.5,
        // the loop leaves j = 1 and along 0.5.
        int j = 0; for (; j < len.Count - 1 && along > len[j]; along -= len[j], j++) { }
        var f = fr[j];
        if (f is null) continue;
        var p = s.Outline[c[j]] + f.D * Math.Clamp(along, 0, len[j]);

        // Crossings from planes whose N is within 20° of this edge's are merged, and the span that
        // starts at or behind p and reaches past it is taken. The nullable cast makes an empty
        // result null.
        var span = Merge(present.Where(x => Vec2.Dot(x.N, f.N) >= Math.Cos(20 * Math.PI / 180)).SelectMany(x => Crossings(x.Plan, p, f.N)))
          .Where(x => x.K0 <= 1e-6 && x.K1 > 1e-6).Cast<(double K0, double K1)?>().FirstOrDefault();
        if (span is not { } ray) continue;
        var blockers = runHoles.SelectMany(h => Crossings(h, p, f.N)).ToList();
        foreach (var (k3, k5) in Minus([ray], blockers))
          o.Add(Rafter("rafter", p, f.N, k3, k5, q => f.Z(p + f.N * q), cut, k3 < 0 && k5 > 0 ? 0 : null));
      }
    }

    if (axis is { } stationAxis) {
      var main = frames.Where(OnAxis).ToList();
      if (main.Count > 0)
        Stations(r, s, frames, main, stationAxis, spacing, cut, openings, o);
    }

    // Ridges, hips and valleys. Hips and valleys on a roof with curved chains
    // are joined into bent members.
    List<(string Role, Vec3 A, Vec3 B)> curvedLines = [];
    // Ridge beams appear only in the "rafters" scheme and are lowered by half their depth so their
    // top lies on the ridge line.
    foreach (var l in s.Lines)
      if (l.Kind == LineKind.Ridge && r.Scheme == "rafters")
        o.Add(new Member("ridge", l.A with { Z = l.A.Z - rdh / 2 }, l.B with { Z = l.B.Z - rdh / 2 }, rw, rdh));
      else if (l.Kind is LineKind.Hip or LineKind.Valley) {
        // Lifts hip and valley lines by a rafter's vertical height on the steepest plane, minus
        // half the hip depth.
        double lift = rd / minNz - Roof.HipRafter.D / 2;
        string role = l.Kind == LineKind.Hip ? "hip" : "valley";
        Vec3 la = l.A with { Z = l.A.Z + lift }, lb = l.B with { Z = l.B.Z + lift };
        // Once any curved chain exists, every hip and valley is held back and joined by role.
        if (chains.Count > 0) curvedLines.Add((role, la, lb));
        else o.Add(new Member(role, la, lb, Roof.HipRafter.W, Roof.HipRafter.D));
      }
    foreach (var grp in curvedLines.GroupBy(x => x.Role))
      foreach (var line in RoofCurves.Join(grp.Select(x => (x.A, x.B)), 20)) {
        // A joined line of two points gives a straight member; a longer one gives a bent member
        // carrying the path.
        var member = line.Count == 2 ? new Member(grp.Key, line[0], line[1], Roof.HipRafter.W, Roof.HipRafter.D) : new Member(grp.Key, line[0], line[^1], Roof.HipRafter.W, Roof.HipRafter.D) { Path = line };
        o.Add(member);
      }

    // Wall plates along the sloped edges.
    double plateZ = r.PlateZ + td / 2;
    // Eave edges outside any chain get a straight plate at plate height. The chain line that
    // follows builds one plate through the chain's vertices and the vertex after its last edge.
    for (int j = 0; j < s.Outline.Count; j++)
      if (s.Rules[j].Kind == EdgeKind.Eave && chainOf[j] < 0)
        o.Add(new Member("plate", s.Outline[j].At(plateZ), s.Outline[(j + 1) % s.Outline.Count].At(plateZ), tw, td));
    foreach (var c in chains) if (s.Rules[c[0]].Kind == EdgeKind.Eave) o.Add(Level("plate", [.. c.Select(j => s.Outline[j].At(plateZ)), s.Outline[(c[^1] + 1) % s.Outline.Count].At(plateZ)], tw, td));

    // Members of 5 cm or less, such as slivers left by opening cuts, are dropped.
    return o.Where(m => m.Length > .05).ToList();
  }

  /// <summary>
  /// Sorts spans by start and fuses those that overlap or touch within 1e-4, e.g. (0,1),
  /// (1.00005,2) and (3,4) give (0,2) and (3,4).
  /// </summary>
  static List<(double K0, double K1)> Merge(IEnumerable<(double K0, double K1)> xs) {
    List<(double K0, double K1)> o = [];
    foreach (var (K0, K1) in xs.OrderBy(x => x.K0))
      if (o.Count > 0 && K0 <= o[^1].K1 + 1e-4) o[^1] = (o[^1].K0, Math.Max(o[^1].K1, K1));
      else o.Add((K0, K1));
    return o;
  }

  /// Where a line along direction u through p runs inside the polygon.
  public static List<(double K0, double K1)> Crossings(IReadOnlyList<Vec2> poly, Vec2 p, Vec2 u) {
    // Solves p + k·u = a + f·e for each edge and skips edges parallel to u. The half-open f range
    // counts a shared vertex once, and k is in units of u.
    List<double> ks = [];
    for (int j = 0; j < poly.Count; j++) {
      var a = poly[j];
      var e = poly[(j + 1) % poly.Count] - a;
      double den = Vec2.Cross(u, e);
      if (Math.Abs(den) < 1e-12) continue;
      var w = a - p;
      double k = Vec2.Cross(w, e) / den, f = Vec2.Cross(w, u) / den;
      if (f >= 0 && f < 1) ks.Add(k);
    }
    // Sorted hits pair up into inside spans by even-odd. For a square from (0,0) to (2,2), p =
    // (1,1) and u = (1,0) give hits −1 and 1, so the span is (−1, 1).
    ks.Sort();
    List<(double, double)> o = [];
    for (int v = 0; v + 1 < ks.Count; v += 2)
      if (ks[v + 1] - ks[v] > 1e-6) o.Add((ks[v], ks[v + 1]));
    return o;
  }

  /// <summary>
  /// Removes each cut from every run in turn, e.g. (0,5) minus (2,3) leaves (0,2) and (3,5); pieces
  /// of 1e-6 or less are dropped.
  /// </summary>
  static List<(double, double)> Minus(List<(double K0, double K1)> runs, List<(double K0, double K1)> cuts) {
    foreach (var (c0, c1) in cuts) runs = runs.SelectMany(r =>
      r.K1 <= c0 || r.K0 >= c1 ? [r] : new[] { (r.K0, Math.Min(r.K1, c0)), (Math.Max(r.K0, c1), r.K1) }
      .Where(x => x.Item2 - x.Item1 > 1e-6)).ToList();
    return runs;
  }

  /// <summary>
  /// Openings hosted on this frame's plane, as plan polygons; with no openings the list is empty.
  /// </summary>
  static List<List<Vec2>> HolesOn(Frame f, IReadOnlyList<RoofOpenings.Placed>? openings) =>
    openings?.Where(o => o.Host.Plane == f.Plane).Select(o => o.Hole.Select(q => q.Xy).ToList()).ToList() ?? [];

  /// A member along a path; a path of more than two points makes a bent member.
  static Member Level(string role, IReadOnlyList<Vec3> path, double width, double depth) =>
    path.Count == 2 ? new Member(role, path[0], path[1], width, depth)
      : new Member(role, path[0], path[^1], width, depth) { Path = path };

  /// The length of the tail cut at the low end of a rafter and the outline
  /// points it adds, from front (k=0) backwards. Plumb and unknown tails add none.
  static (double Tan, List<(double, double)> Outline) TailProfile(string tail, double run, double d, double v, double tan, double secant, Func<double, double> zs) {
    List<(double, double)> o = [];
    // Runs under 1 mm get no tail.
    if (run < 1e-3) return (0, o);
    switch (tail) {
      case "square": {
        double l = tan / secant;
        return (d * l < run * .5 ? d * l : 0, o);
      }
      case "level":
        if (tan <= 1e-4) return (0, o);
        // The level cut rises at most half the vertical depth and stays within 45% of the run; its
        // length along the run is that rise over tan.
        double v0 = Math.Min(v * .5, run * .45 * tan), l0 = v0 / tan;
        if (l0 < 1e-4) return (0, o);
        o.Add((0, zs(0) + v0));
        return (l0, o);
      case "bevel": {
        double l = Math.Min(d * .85, run * .45);
        if (l < 1e-4) return (0, o);
        o.Add((0, zs(0) + v * .3));
        return (l, o);
      }
      case "stepped": {
        // The step width is the smallest of the depth, 45% of the run and a slope-based limit. The
        // step's two levels sit at 68% and 48% of the vertical depth above the low end.
        double vw = d, vr = run * .45, vh = tan <= 1e-6 ? d : .45 * v / tan, wv = Math.Min(vw, Math.Min(vr, vh));
        if (wv < .0002) return (0, o);
        double h1 = wv * .5, yc = zs(0) + v * .68, yb = zs(0) + v * .48;
        o.Add((0, yc)); o.Add((h1, yc)); o.Add((h1, yb)); o.Add((wv, yb));
        return (wv, o);
      }
      case "curved":
        // The curve's width is the smallest of 1.2 times the depth, 45% of the run and a
        // slope-based limit.
        double rw = d * 1.2, rr = run * .45, rh = tan <= 1e-6 ? d * 1.2 : .55 * v / tan;
        double w = Math.Min(rw, Math.Min(rr, rh));
        if (w < .0002) return (0, o);
        // The curve runs from 72% of the vertical depth down to the bottom line at width w. y1
        // must stay above y0 or no curve is cut.
        double y1 = zs(0) + v * .72, y0 = zs(w), r1 = y1 - y0;
        if (r1 < 1e-4) return (0, o);
        double ca = (y1 + y0) * .5;
        int qs = Chords.Ellipse(w * .5, r1 * .5, Math.PI / 2, 2);
        o.Add((0, y1));
        // The first quarter-ellipse runs from the top point toward the centre height, and the
        // second runs from there down to the bottom line at w, without repeating its end.
        for (int i = 1; i <= qs; i++) { double th = Math.PI / 2 * (1 - (double)i / qs); o.Add((w * .5 * Math.Cos(th), ca + r1 * .5 * Math.Sin(th))); }
        for (int i = 1; i < qs; i++) { double th = Math.PI / 2 * ((double)i / qs); o.Add((w - w * .5 * Math.Cos(th), ca - r1 * .5 * Math.Sin(th))); }
        return (w, o);
      default:
        return (0, o);
    }
  }

  /// One rafter along u from k0 to k1 over the heights z: a side profile
  /// extruded across the rafter's width, with its tail cut at the low end and
  /// a seat notch where it crosses a wall.
  static Member Rafter(string role, Vec2 p, Vec2 u, double k0, double k1, Func<double, double> z, Cut c, double? wall, int truss = -1) {
    // The low end is whichever end has the lower height. Profile distances sv are measured from it
    // along dir.
    double z0 = z(k0), z1 = z(k1);
    double low = 0, dir = 1;
    (low, dir) = z0 <= z1 ? (k0, 1) : (k1, -1);
    double zs(double sv) => z(low + dir * sv);

    double l = k1 - k0;
    // tan is the rafter's slope, and v = D·sec is its vertical depth, e.g. D 0.2 at slope 0.75
    // gives 0.25.
    double tan = Math.Abs((z1 - z0) / (k1 - k0));
    double sec = Math.Sqrt(1 + tan * tan);
    double v = c.D * sec;
    var side = new Vec2(-u.Y, u.X);
    // Profile points lie in a vertical plane offset half the width to one side, and the body is
    // extruded across the width from there.
    Vec3 Pt(double sv, double zv) => (p + u * (low + dir * sv) - side * (c.W / 2)).At(zv);
    // End points sit half the vertical depth above the surface height, on the rafter's centreline.
    Vec3 Mid(double k) => (p + u * k).At(z(k) + v / 2);

    // The outline runs along the bottom from the tail start through any seat notch to the high
    // end, then back along the top to the low end, and then through the tail points.
    var (tl, outline) = TailProfile(c.Tail, l, c.D, v, tan, sec, zs);
    List<Vec3> pty = [Pt(tl, zs(tl))];

    // Seat notch over the wall plate.
    if (wall is { } wallZ && c.Seat && tan > 1e-6) {
      // wall is a position along u, like k0 and k1, and sw is its distance from the low end. The
      // notch starts at least at the tail and no more than half a plate width before the wall.
      double sw = Math.Abs(wallZ - low), t = Math.Max(Math.Max(tl, 0), sw - c.PlateW / 2);
      // Limits the notch's vertical cut to a third of the vertical depth. With tan 0.5, v 0.24, sw
      // 1 and plate width 0.14, the bounds give 0.93 and 0.84, so t = 0.93 and the cut is 0.035
      // deep.
      t = Math.Max(t, sw - (v / 3) / tan);
      if (sw > t + 1e-4 && sw < l - 1e-4) { pty.Add(Pt(t, zs(t))); pty.Add(Pt(t, zs(sw))); pty.Add(Pt(sw, zs(sw))); }
    }
    pty.Add(Pt(l, zs(l))); pty.Add(Pt(l, zs(l) + v)); pty.Add(Pt(0, zs(0) + v));
    foreach (var (sv, zv) in outline)
      pty.Add(Pt(sv, zv));

    // Side is the horizontal extrusion vector across the width, matching the half-width offset in
    // Pt.
    return new Member(role, Mid(k0), Mid(k1), c.W, c.D) { Profile = pty, Side = (side * c.W).At(0), Truss = truss };
  }

  /* Stations across the planes along the main axis: ordinary rafters, a pair
     of rafters with a collar tie, or a truss of top chords, a bottom chord and
     webs. */
  static void Stations(Roof.Resolved r, RoofShape s,
    List<Frame> frames, List<Frame> main, Vec2 u, double spacing,
    Cut cut, IReadOnlyList<RoofOpenings.Placed>? openings, List<Member> o) {
    // Stations are spaced along u over every main plane's plan, inset half a width. Each station
    // looks across the roof along n.
    var n = new Vec2(-u.Y, u.X);
    double width = cut.W, depth = cut.D;
    var ab = main.SelectMany(f => f.Plan).Select(q => Vec2.Dot(q, u)).ToList();
    double lo = ab.Min() + width / 2, hi = ab.Max() - width / 2;
    int n2 = Math.Max(1, (int)Math.Round((hi - lo) / spacing));
    var skip = frames.Where(f => !main.Contains(f)).ToList();
    var holes = main.ToDictionary(f => f, f => HolesOn(f, openings));
    int truss = 0;

    for (int i = 0; i <= n2; i++) {
      var p = u * (hi > lo ? lo + (hi - lo) * i / n2 : (lo + hi) / 2);
      // The main-plane spans crossed by this station, ordered along n.
      var segs = main.SelectMany(f => Crossings(f.Plan, p, n).Select(x => (f, x.K0, x.K1))).OrderBy(x => x.K0).ToList();
      if (segs.Count == 0) continue;
      double ZAt(Frame f, double at) => f.Z(p + n * at);

      // The outline span that overlaps the plane spans the most is taken as the wall-to-wall span.
      var k = Crossings(s.Outline, p, n).OrderByDescending(w => Math.Min(w.K1, segs[^1].K1) - Math.Max(w.K0, segs[0].K0)).FirstOrDefault();

      // Crossing any plane off the axis, or any opening on a main plane, sends the station to
      // plain rafters.
      bool inHole = skip.Any(f => Crossings(f.Plan, p, n).Count > 0);
      bool inWall = segs.Any(x => holes[x.f].Any(h => Crossings(h, p, n).Count > 0));
      // Two spans that meet and rise to their shared point form a ridge, and only these get a
      // collar pair or a two-sided truss.
      bool seamStraddle = segs.Count == 2 && Math.Abs(segs[0].K1 - segs[1].K0) < 1e-4
        && ZAt(segs[0].f, segs[0].K1) > ZAt(segs[0].f, segs[0].K0)
        && ZAt(segs[1].f, segs[1].K0) > ZAt(segs[1].f, segs[1].K1);
      bool oneSided = segs.Count == 1;
      // Stations without a wall span, and single spans outside the "trusses" scheme, also fall
      // back to rafters. The collar branch below needs exactly the two spans of a ridge.
      if (inHole || inWall || !(k.K1 > k.K0) || !(seamStraddle || oneSided && r.Scheme == "trusses")) {
        foreach (var x in segs)
          foreach (var (k1, k2) in Minus([(x.K0, x.K1)], holes[x.f].SelectMany(h => Crossings(h, p, n)).ToList()))
            o.Add(Rafter("rafter", p, n, k1, k2, q => ZAt(x.f, q), cut, WallOn(k, k1, k2, q => ZAt(x.f, q))));
      } else {
        var (kL, kR) = k;
        if (r.Scheme == "collar") {
          var (left, right) = (segs[0], segs[1]);
          o.Add(Rafter("rafter", p, n, left.K0, left.K1, q => ZAt(left.f, q), cut, WallOn(k, left.K0, left.K1, q => ZAt(left.f, q))));
          o.Add(Rafter("rafter", p, n, right.K0, right.K1, q => ZAt(right.f, q), cut, WallOn(k, right.K0, right.K1, q => ZAt(right.f, q))));
          var (cw, cd) = r.CollarSection;
          // The collar sits at a clamped fraction of the rise from BaseZ to the ridge, e.g. 3 + (6
          // − 3) × 0.66 = 4.98, plus half the collar depth.
          double h = Math.Clamp(r.Roof.NumOrNull("collarHeight") ?? 0.66, 0.3, 0.9);
          double zc = r.BaseZ + (ZAt(left.f, left.K1) - r.BaseZ) * h + cd / 2;
          double slopeA = (ZAt(left.f, left.K1) - ZAt(left.f, left.K0)) / (left.K1 - left.K0), slopeB = (ZAt(right.f, right.K1) - ZAt(right.f, right.K0)) / (right.K1 - right.K0);
          double strutA = depth * Math.Sqrt(1 + slopeA * slopeA), strutB = depth * Math.Sqrt(1 + slopeB * slopeB);
          // Finds where each rafter's surface reaches the collar's centre height minus half the
          // rafter's vertical depth, measured along n. That gives the collar's two ends.
          double dist0 = left.K0 + (zc - strutA / 2 - ZAt(left.f, left.K0)) / slopeA;
          double dist1 = right.K0 + (zc - strutB / 2 - ZAt(right.f, right.K0)) / slopeB;
          if (dist1 - dist0 > 0.2) {
            // Shifted along the axis by half of both widths so the collar sits beside the rafters
            // instead of inside them.
            o.Add(new Member("collar",
              (p + n * dist0).At(zc) + (u * ((width + cw) / 2)).At(0),
              (p + n * dist1).At(zc) + (u * ((width + cw) / 2)).At(0),
              cw, cd));
          }
        } else {
          // Truss: top chords on the planes, a bottom chord at plate height
          // and webs between them.
          var chordCut = cut with { Seat = false };
          // The bottom chord is centred half a rafter depth above BaseZ and runs past each wall by
          // half a plate width.
          double zb = r.BaseZ + depth / 2;
          var (ww, wd) = r.Web;
          double start = kL - cut.PlateW / 2, end = kR + cut.PlateW / 2;
          Vec3 Low(double at) => (p + n * at).At(zb);
          Vec3 Top(Frame f, double at) => (p + n * at).At(ZAt(f, at));
          void Web(Vec3 a0, Vec3 a1) {
            if ((a1 - a0).Length > 0.1) o.Add(new Member("web", a0, a1, ww, wd) { Truss = truss });
          }
          foreach (var x in segs)
            o.Add(Rafter("topChord", p, n, x.K0, x.K1, q => ZAt(x.f, q), chordCut, null, truss));
          o.Add(new Member("bottomChord", Low(start), Low(end), width, depth) { Truss = truss });
          double side = kR - kL;
          if (seamStraddle) {
            var (left, right) = (segs[0], segs[1]);
            double apex = left.K1, zApex = ZAt(left.f, apex);
            // Spans under 3 get a single upright at the apex; wider ones get webs from the third
            // points to the apex and to the middle of each chord.
            if (side < 3) Web(Low(apex), (p + n * apex).At(zApex));
            else {
              double third1 = kL + side / 3, third2 = kL + side * 2 / 3;
              Web(Low(third1), Top(left.f, (kL + apex) / 2));
              Web(Low(third1), (p + n * apex).At(zApex));
              Web(Low(third2), (p + n * apex).At(zApex));
              Web(Low(third2), Top(right.f, (apex + kR) / 2));
            }
          } else {
            var x = segs[0];
            // On a one-sided truss the foot upright stands at the wall under the high side, half a
            // plate width inside it, and far is the opposite wall.
            double foot = ZAt(x.f, kR) > ZAt(x.f, kL) ? kR - cut.PlateW / 2 : kL + cut.PlateW / 2;
            double far = foot > (kL + kR) / 2 ? kL : kR;
            Web(Low(foot), Top(x.f, foot));
            if (side >= 3) {
              double mid = (kL + kR) / 2;
              Web(Low(mid), Top(x.f, mid));
              Web(Low(mid), Top(x.f, (mid + foot) / 2));
              Web(Low((far + mid) / 2), Top(x.f, mid));
            }
          }
          // The index only advances for trusses, so collar and fallback stations leave it
          // unchanged.
          truss++;
        }
      }
    }
  }

  /// The wall position along a rafter: the outline end at its low side, if it
  /// lies strictly between k0 and k1.
  static double? WallOn((double K0, double K1) walls, double k0, double k1, Func<double, double> z) {
    // An empty wall span gives no seat.
    if (walls.K1 <= walls.K0) return null;
    // The seat is taken from the wall under the rafter's lower end and is kept only if it lies
    // strictly inside the rafter.
    double k = z(k0) <= z(k1) ? walls.K0 : walls.K1;
    if (!(k > k0) || !(k < k1)) return null;
    return k;
  }

  public static List<Gutter> Gutters(Roof.Resolved r, RoofShape s) {
    // A profile of "none" disables gutters, and the profile defaults to "half_round".
    if ((r.Roof.Str("gutterProfile") ?? "half_round") == "none") return [];
    var spec = Drainage.Spec.Of(r.Roof);
    var inside = s.Outline;

    // An eave is guttered only at the low side of its plane.
    bool LowEdge(RoofLine l) {
      // The plane whose points include both line ends. The eave counts only when neither end is
      // above that plane's lowest point, and a line matching no plane always counts.
      var plane = s.Planes.FirstOrDefault(p => p.Points.Any(q => (q - l.A).Length < 1e-6) && p.Points.Any(q => (q - l.B).Length < 1e-6));
      if (plane is not null) return Math.Max(l.A.Z, l.B.Z) <= plane.Points.Min(q => q.Z) + 1e-6;
      return true;
    }

    var runs = s.Lines.Where(l => l.Kind == LineKind.Eave && LowEdge(l)).Select(l => {
      var d = (l.B - l.A).Xy.Normalized();
      var outDir = d.Perp;
      var mid = ((l.A + l.B) * 0.5).Xy;
      int edge = Drainage.EdgeOf(r, l);
      double reach = (edge >= 0 ? r.Rules[edge].Overhang : 0) + 0.05;
      // If a point just beyond the overhang plus 5 cm falls inside the outline, the perpendicular
      // points inward and is flipped.
      if (Polygon2.Contains(inside, mid + outDir * reach)) outDir = -outDir;
      // Moved outward by the gutter offset and vertically by the structure depth minus the gutter
      // drop.
      var off = new Vec3(outDir.X, outDir.Y, 0) * spec.Offset + new Vec3(0, 0, r.StructureDepth - spec.Drop);
      return (G: new Gutter(l.A + off, l.B + off, outDir, edge), A: l.A, B: l.B);
    }).Where(x => x.G.Length > (r.EdgeOf != null ? 0.02 : 0.3) && Drainage.HasGutter(r.Roof, r.LogicalEdge(x.G.Edge))).ToList();

    // Gutters meeting at a corner are mitred into each other.
    for (int i = 0; i < runs.Count; i++)
      for (int j = i + 1; j < runs.Count; j++) {
        var (g1, a1, b1) = runs[i];
        var (g2, a2, b2) = runs[j];
        (int End1, int End2)? meet = null;
        // Runs are compared by their original eave ends, and the first matching pair of ends
        // decides which ends are mitred.
        if ((a1 - a2).Length < 1e-4) meet = (0, 0);
        else if ((a1 - b2).Length < 1e-4) meet = (0, 1);
        else if ((b1 - a2).Length < 1e-4) meet = (1, 0);
        else if ((b1 - b2).Length < 1e-4) meet = (1, 1);
        if (meet is not { } ends) continue;
        var d1 = (b1 - a1).Xy.Normalized();
        var d2 = (b2 - a2).Xy.Normalized();
        double cross = Vec2.Cross(d1, d2);
        double t1 = 0, t2 = 0;
        // Parallel runs are left unmitred, and they are uncapped only when they face the same way.
        if (Math.Abs(cross) < 1e-4) {
          if (Vec2.Dot(g1.Out, g2.Out) < 0.999) continue;
        } else {
          // Solves where the two offset lines cross, in units of the offset. At a square corner
          // with d1 (1,0), Out1 (0,−1), d2 (0,1) and Out2 (1,0), t1 = 1 and t2 = −1, so both runs
          // reach out one offset to meet.
          t1 = Vec2.Cross(g2.Out - g1.Out, d2) / cross;
          t2 = Vec2.Cross(g1.Out - g2.Out, d1) / -cross;
        }
        var s1 = new Vec3(d1.X, d1.Y, 0) * (spec.Offset * t1);
        var s2 = new Vec3(d2.X, d2.Y, 0) * (spec.Offset * t2);
        runs[i] = (ends.End1 != 0
          ? g1 with { B = g1.B + s1, EndMiter = t1, CapEnd = false }
          : g1 with { A = g1.A + s1, StartMiter = t1, CapStart = false }, a1, b1);
        runs[j] = (ends.End2 != 0
          ? g2 with { B = g2.B + s2, EndMiter = t2, CapEnd = false }
          : g2 with { A = g2.A + s2, StartMiter = t2, CapStart = false }, a2, b2);
      }
    return runs.Select(x => x.G).ToList();
  }

  /// <summary>
  /// Snow guards are laid only when the option is the string "True". Each sits above the plane by
  /// the structure depth, the covering thickness and 3 cm.
  /// </summary>
  public static List<(Vec3, Vec3)> SnowGuards(Roof.Resolved r, RoofShape s, IReadOnlyList<RoofOpenings.Placed>? openings = null) {
    List<(Vec3, Vec3)> o = [];
    if (r.Roof.Str("snowGuards") != "True") return o;
    double lift = r.StructureDepth + r.Covering.Thickness + 0.03;
    foreach (var f in Frames(s)) {
      var a = s.Outline[f.Plane.Edge];
      double overhang = s.Rules[f.Plane.Edge].Overhang;
      double run = f.Plan.Max(q => Vec2.Dot(q - a, f.N)) + overhang;
      // Rows are measured from the overhang's outer edge: one at 0.6, and another at mid-run when
      // the run is over 6.
      foreach (double t in run > 6 ? new[] { 0.6, run / 2 } : new[] { 0.6 }) {
        var p = a + f.N * (t - overhang);
        // Openings are widened by 0.15 on each side. Pieces under 0.5 are skipped, and guard ends
        // are inset 0.15.
        var cuts = HolesOn(f, openings).SelectMany(h => Crossings(h, p, f.D)).Select(x => (x.K0 - 0.15, x.K1 + 0.15)).ToList();
        Vec3 Guard(double k) {
          var q = p + f.D * k;
          return q.At(f.Z(q)) + f.Normal * lift;
        }
        foreach (var (k0, k1) in Minus(Crossings(f.Plan, p, f.D), cuts)) {
          if (k1 - k0 < 0.5) continue;
          o.Add((Guard(k0 + 0.15), Guard(k1 - 0.15)));
        }
      }
    }
    return o;
  }

  /// <summary>
  /// A prism with a polygon section of the given radius from a to b. The sides come from
  /// Chords.Circle when none are given, and the result is null for zero length.
  /// </summary>
  public static Solid? Tube(Vec3 a, Vec3 b, double radius, int sides = 0, string? tag = null) {
    var d = b - a;
    if (d.Length < 1e-6) return null;
    if (sides <= 0) sides = Chords.Circle(radius);
    var (u, v) = VecMath.PlaneBasis(d.Normalized());
    return Prism.Extrude(Enumerable.Range(0, sides).Select(k => {
      double t = 2 * Math.PI * k / sides;
      return a + u * (radius * Math.Cos(t)) + v * (radius * Math.Sin(t));
    }).ToArray(), null, d, tag);
  }

  /// <summary>
  /// The section is drawn in (outward, height) coordinates from the gutter line. The box is 2R wide
  /// and 0.09 deep, while the half-round has an outer semicircle of radius R traced back along an
  /// inner one 6 mm smaller, so the solid is a 6 mm shell.
  /// </summary>
  public static Solid? Channel(Gutter g, bool box, string? tag = null, double R = 0.0625) {
    var outV = new Vec3(g.Out.X, g.Out.Y, 0);
    List<(double, double)> profile = [];
    if (box) {
      double w = 2 * R, h = 0.09;
      profile = [(0, 0), (0, -h), (w, -h), (w, 0), (w - 0.006, 0), (w - 0.006, -h + 0.006), (0.006, -h + 0.006), (0.006, 0)];
    } else {
      int k = Chords.Count(R, Math.PI, 2, Math.PI / 12);
      for (int i = 0; i <= k; i++) {
        double a = Math.PI * i / k;
        profile.Add((R * (1 - Math.Cos(a)), -R * Math.Sin(a)));
      }
      for (int i = k; i >= 0; i--) {
        double a = Math.PI * i / k;
        profile.Add((R - (R - 0.006) * Math.Cos(a), -(R - 0.006) * Math.Sin(a)));
      }
    }
    // Unmitred gutters are a straight extrusion from A to B.
    if (Math.Abs(g.StartMiter) < 1e-9 && Math.Abs(g.EndMiter) < 1e-9)
      return Prism.Extrude(profile.Select(p => g.A + outV * p.Item1 + new Vec3(0, 0, p.Item2)).ToList(), null, g.B - g.A, tag);

    var dirXY = new Vec3(g.B.X - g.A.X, g.B.Y - g.A.Y, 0);
    if (dirXY.Length < 1e-9) return null;
    dirXY = dirXY.Normalized();
    // Each point is shifted along the run by its outward distance times the mitre, which slants
    // the end faces to meet the neighbouring gutter.
    var startRing = profile.Select(p => g.A + outV * p.Item1 + dirXY * (p.Item1 * g.StartMiter) + new Vec3(0, 0, p.Item2)).ToList();
    var endRing = profile.Select(p => g.B + outV * p.Item1 + dirXY * (p.Item1 * g.EndMiter) + new Vec3(0, 0, p.Item2)).ToList();
    var n0 = VecMath.NewellNormal(startRing);
    if (n0.Length < 1e-12) return null;
    // Both rings are reversed together so the start face normal points along the run, keeping
    // vertex pairing between the rings.
    if (Vec3.Dot(n0, dirXY) < 0) {
      startRing.Reverse();
      endRing.Reverse();
      n0 = -n0;
    }
    var n1 = VecMath.NewellNormal(endRing);
    if (n1.Length < 1e-12) return null;
    if (Vec3.Dot(n1, dirXY) < 0) n1 = -n1;
    int count = startRing.Count;
    var verts = new List<Vec3>(count * 2);
    verts.AddRange(startRing);
    verts.AddRange(endRing);
    var faces = new List<FaceInput> {
      new(Enumerable.Range(0, count).Reverse().ToArray(), null, -n0, "start"),
      new(Enumerable.Range(count, count).ToArray(), null, n1, "end")
    };
    // Sloped gutters split their side quads into triangles, since a quad between slanted ends need
    // not be flat.
    bool sloped = Math.Abs(g.B.Z - g.A.Z) > 1e-9;
    for (int i = 0; i < count; i++) {
      int j = (i + 1) % count;
      if (sloped) {
        faces.Add(new FaceInput([i, j, count + j], null, Vec3.Cross(startRing[j] - startRing[i], endRing[j] - startRing[i]), "side"));
        faces.Add(new FaceInput([i, count + j, count + i], null, Vec3.Cross(endRing[j] - startRing[i], endRing[i] - startRing[i]), "side"));
      } else {
        faces.Add(new FaceInput([i, j, count + j, count + i], null, Vec3.Cross(startRing[j] - startRing[i], endRing[i] - startRing[i]), "side"));
      }
    }
    return SolidBuilder.Make(verts, faces, tag, 1e-6);
  }

  /// <summary>
  /// A 4 mm plate closing the gutter at A, extruded along the run. Its outline is the channel's
  /// outer shape: a rectangle for the box, or a semicircle for the half-round.
  /// </summary>
  public static Solid Cap(Gutter g, bool box, double R, string? tag = null) {
    var outV = new Vec3(g.Out.X, g.Out.Y, 0);
    var c = g.A + outV * R;
    Vec3 At(double x, double z) => c + outV * (x - R) + new Vec3(0, 0, z);
    List<Vec3> ring;
    if (box) ring = [At(0, 0), At(0, -.09), At(2 * R, -.09), At(2 * R, 0)];
    else {
      int k = Chords.Count(R, Math.PI, 2, Math.PI / 12);
      ring = Enumerable.Range(0, k + 1).Select(i => {
        double a = Math.PI * i / k;
        return c + outV * (-R * Math.Cos(a)) + new Vec3(0, 0, -R * Math.Sin(a));
      }).ToList();
    }
    var dir = (g.B - g.A).Normalized();
    return Prism.Extrude(ring, null, dir * 0.004, tag);
  }
}
