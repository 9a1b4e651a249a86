using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Drawing.Views;

namespace Zensaren.Drafting;

public static class ExteriorDimensions {
  public const string Key = "exteriorString";
  public const string WallsKey = "facadeWalls";
  const double MinEdge = 0.05;
  const double MinRun = 0.5; // a facade row shorter than this is noise
  const double Same = 0.001;

  static bool Blocks(string cls) => cls is "IfcWall" or "IfcColumn";

  /// In the structural core mode only the wall's core blocks;
  /// skins in front turn around the core.
  static bool Measures(IModelView m, ViewDrawing d,
                       DPolygon p, string measureTo,
                       Dictionary<string, string?> cores) {
    if (measureTo != "core") return true;
    // The result is cached per element, including a null key, so bands are looked up once per
    // element.
    if (!cores.TryGetValue(p.Element, out var key)) {
      key = LayerSets.BandsOf(m, p.Element)?
        .Where(b => b.Core).Select(b => $"layer:{b.Index}").FirstOrDefault();
      // A core band counts only if the drawing has a cut with that layer key. Otherwise the key
      // drops to null and every part of the element measures.
      if (key != null && !d.Cuts.Any(q => q.Element == p.Element && q.Key == key))
        key = null;
      cores[p.Element] = key;
    }
    // With no core key the whole element measures. Otherwise only the cut whose key is the core's
    // does.
    return key == null || p.Key == key;
  }

  /// The exterior faces of the walls: wall edges that see out past walls, columns and
  /// opening boxes, grouped by outward normal and coordinate along it. Parts along the
  /// same line are joined where they touch or where an opening's box spans the gap.
  /// `Depth` is how far the facade's own walls reach behind its line.
  public static List<Facade> Facades(IModelView m, ViewDrawing d,
    IReadOnlyList<WallOpening> openings,
    string measureTo,
    IReadOnlyCollection<string>? wallIds) {
    var cores = new Dictionary<string, string?>();
    var segs = new List<Seg>();
    foreach (var p in d.Cuts.Where(p => Blocks(p.Class))) {
      foreach (var lp in p.Loops) for (int k = 0; k < lp.Length; k++)
        segs.Add(new Seg(lp[k], lp[(k + 1) % lp.Length], p.Element, p.Key, lp));
    }
    // Box returns an empty list for a degenerate opening, so only four-corner boxes remain.
    var boxes = openings.Select(o => (o, box: Box(o))).Where(b => b.box.Count == 4).ToList();
    foreach (var (o, box) in boxes)
      for (int k = 0; k < 4; k++)
        segs.Add(new Seg(box[k], box[(k + 1) % 4], o.OpeningId, null, box));
    var out_ = new List<(Seg Seg, Vec2 N)>();
    foreach (var p in d.Cuts.Where(p =>
        p.Class == "IfcWall" &&
        (wallIds == null || wallIds.Contains(p.Element)) &&
        Measures(m, d, p, measureTo, cores)))
      foreach (var lp in p.Loops) {
        bool ccw = Polygon2.SignedArea(lp) > 0;
        for (int k = 0; k < lp.Length; k++) {
          var A = lp[k]; var B = lp[(k + 1) % lp.Length]; var e = B - A;
          if (e.Length < MinEdge) continue;
          var u = e.Normalized();
          // For a counter-clockwise loop the right-hand perpendicular points away from the solid;
          // for a clockwise loop it is the left-hand one. Either way n is the outward normal of
          // this edge.
          var n = ccw ? new Vec2(u.Y, -u.X) : new Vec2(-u.Y, u.X);
          var self = new Seg(A, B, p.Element, p.Key, lp);
          var front = 0;
          foreach (double f in new[] { .25, .5, .75 }) {
            // The probe starts 0.0001 off the edge so its ray does not begin on the edge it is
            // testing.
            var probe = A + e * f + n * 0.0001;
            // Straight out, or turned 35 or 70 degrees either way.
            if (new[] { 0d, 35, -35, 70, -70 }.Any(deg => Clear(probe, Turn(n, deg), self)))
              front++;
          }
          // An edge counts as exterior only when at least two of its three probe points see out.
          // One clear probe alone, for example at a corner, is not enough.
          if (front >= 2) out_.Add((self, n));
        }
      }
    // Group by (normal, coordinate along the normal).
    var facade = new List<Facade>();
    var groups = new List<List<(Seg Seg, Vec2 N)>>();
    foreach (var f in out_) {
      var g = groups.FirstOrDefault(g =>
        Vec2.Dot(g[0].N, f.N) > .9999
        && Math.Abs(Vec2.Dot(f.Seg.A - g[0].Seg.A, g[0].N)) < 0.002);
      if (g == null) groups.Add([f]); else g.Add(f);
    }
    foreach (var g in groups) {
      var n = g[0].N; var u = new Vec2(-n.Y, n.X);
      double c = Vec2.Dot(g[0].Seg.A, n);
      // Segments along U: a window opening makes the face two parts.
      var raw = g.Select(f => {
        double a = Vec2.Dot(f.Seg.A, u), b = Vec2.Dot(f.Seg.B, u);
        return (lo: Math.Min(a, b), hi: Math.Max(a, b), f.Seg.Element);
      }).OrderBy(x => x.lo).ToList();
      // A gap spanned by an opening's box lying on the facade line joins the two parts.
      bool BoxGap(double lo, double hi) => boxes.Any(b => {
        var bu = b.box.Select(q => Vec2.Dot(q, u)).ToList();
        var bn = b.box.Select(q => Vec2.Dot(q, n)).ToList();
        return bu.Min() <= lo + MinEdge && bu.Max() >= hi - MinEdge
          && bn.Max() >= c - MinEdge && bn.Min() <= c + MinEdge;
      });
      var parts = new List<(double lo, double hi, HashSet<string> ids)>();
      foreach (var x in raw)
        if (parts.Count > 0
            && (x.lo <= parts[^1].hi + 0.002
                || BoxGap(parts[^1].hi, x.lo))) {
          // The larger hi is kept because an earlier, longer segment can already reach past x.
          parts[^1] = (parts[^1].lo, Math.Max(parts[^1].hi, x.hi), parts[^1].ids);
          parts[^1].ids.Add(x.Element);
        }
        else parts.Add((x.lo, x.hi, [x.Element]));
      foreach (var (lo, hi, walls) in parts) {
        if (hi - lo < MinRun) continue;
        // How far the facade's own walls reach behind its line, along edges parallel to it.
        double depth = 0;
        foreach (var dp in d.Cuts.Where(p =>
            walls.Contains(p.Element) && Measures(m, d, p, measureTo, cores)))
          foreach (var lp in dp.Loops) for (int k = 0; k < lp.Length; k++) {
            var A = lp[k]; var B = lp[(k + 1) % lp.Length];
            var e = B - A;
            // Only edges at least 0.1 long that run parallel to the facade (cross product under
            // 0.01) set the depth.
            if (e.Length < 0.1 || Math.Abs(Vec2.Cross(e.Normalized(), u)) > 0.01) continue;
            // The depth is how far the edge lies behind the facade line. Example: with c = 10 and
            // an inner face at 9.7 along n, the depth is 0.3.
            depth = Math.Max(depth, c - Vec2.Dot(A, n));
          }
        facade.Add(new Facade(n * c, u, n, lo, hi, walls, depth));
      }
    }

    return facade;

    // A probe sees out when no blocking edge but its own loop's stops it; in the core
    // mode the other layers of the same element don't count.
    bool Clear(Vec2 p, Vec2 dir, Seg self) {
      // Edges of the probe's own loop never block it, so the edge being tested cannot hide itself.
      foreach (var b in segs)
        if (b.Loop != self.Loop
            && !(measureTo == "core" && b.Element == self.Element && b.Key != self.Key)
            && Ray(p, dir, b.A, b.B))
          return false;
      return true;
    }
  }

  /// A wall or column cut by the line just behind the facade: its extent along the facade,
  /// its edge directions there, and where its axis crosses the facade line.
  sealed record Crosser(string Element, double Lo, Vec2 LoDir, double Hi, Vec2 HiDir,
    double? Axis);

  /// Turn a 2D direction by degrees, counter-clockwise.
  static Vec2 Turn(Vec2 v, double deg) {
    double r = deg * Math.PI / 180;
    // This is the standard 2D rotation: positive degrees turn counter-clockwise.
    return new Vec2(v.X * Math.Cos(r) - v.Y * Math.Sin(r), v.X * Math.Sin(r) + v.Y * Math.Cos(r));
  }

  static bool Ray(Vec2 p, Vec2 dir, Vec2 a, Vec2 b) {
    var e = b - a; double den = Vec2.Cross(dir, e);
    if (Math.Abs(den) < 1e-12) return false;
    double t = Vec2.Cross(a - p, e) / den, s = Vec2.Cross(a - p, dir) / den;
    // t > 0 keeps hits in front of the probe only. s within [0, 1], with a small slack, keeps hits
    // on the segment including its ends. A ray parallel to the segment never counts as a hit.
    return t > 1e-9 && s >= -1e-9 && s <= 1 + 1e-9;
  }

  /// The opening's corners boxed in plan, aligned with its left-to-right span.
  static List<Vec2> Box(WallOpening o) {
    var span = new Vec2(o.Right.X - o.Left.X, o.Right.Y - o.Left.Y);
    // A zero-length span or an opening with no corners gives no box.
    if (span.Length < 1e-6 || o.Corners.Count == 0) return [];
    var u = span.Normalized(); var n = u.Perp;
    var prj = o.Corners.Select(q => new Vec2(q.X, q.Y)).ToList();
    double lo = prj.Min(q => Vec2.Dot(q, u)), hi = prj.Max(q => Vec2.Dot(q, u));
    double c = prj.Min(q => Vec2.Dot(q, n)), t = prj.Max(q => Vec2.Dot(q, n));
    // A box with no thickness across the span is dropped.
    if (t - c < 1e-6) return [];
    return [u * lo + n * c, u * hi + n * c, u * hi + n * t, u * lo + n * t];
  }

  static List<Crosser> Crossers(IModelView m, ViewDrawing d, Facade f,
    string measureTo) {
    // The test line lies 0.02 behind the deepest face of the facade's own walls, so it cuts only
    // members that meet the facade from behind.
    double z = f.C - f.Depth - 0.02; // just past the facade's depth
    var hits = new Dictionary<string, List<(double Lo, Vec2 Dir)>>();
    var cores = new Dictionary<string, string?>();
    foreach (var p in d.Cuts.Where(p => Blocks(p.Class) && !f.Walls.Contains(p.Element)))
      if (Measures(m, d, p, measureTo, cores))
        foreach (var lp in p.Loops)
          for (int k = 0; k < lp.Length; k++) {
            var A = lp[k]; var B = lp[(k + 1) % lp.Length];
            double a = Vec2.Dot(A, f.N) - z, b = Vec2.Dot(B, f.N) - z;
            // Both ends on the same side means no crossing. Equal offsets would divide by zero
            // below.
            if (a * b > 0 || Math.Abs(a - b) < 1e-12) continue;
            // a / (a - b) lies in [0, 1] and is where the edge crosses the test line.
            var P = A + (B - A) * (a / (a - b));
            (hits.TryGetValue(p.Element, out var h) ? h : hits[p.Element] = [])
              .Add((Vec2.Dot(P, f.U), (B - A).Normalized()));
          }
    var list = new List<Crosser>();
    foreach (var (e, hs) in hits) {
      var lo = hs.MinBy(x => x.Lo); var hi = hs.MaxBy(x => x.Lo);
      // Members lying wholly outside the facade (with 0.01 slack) are skipped, and so are cuts
      // narrower than 0.001.
      if (hi.Lo < f.S0 - .01 || lo.Lo > f.S1 + .01 || hi.Lo - lo.Lo < 0.001) continue;
      // Where the member's axis crosses the facade line.
      double? axis = null;
      if (m.Get(e) is {} member && Dimensions.Frame(member) is (var A, var nrm)
          && member.Attrs["end"] is JsonArray) {
        double dd = Vec2.Dot(nrm, f.N);
        // An axis nearly parallel to the facade (|cos| ≤ 0.1) has no usable crossing, so the axis
        // stays null.
        if (Math.Abs(dd) > 0.1) axis = Vec2.Dot(A + nrm * ((f.C - Vec2.Dot(A, f.N)) / dd), f.U);
      }
      list.Add(new(e, lo.Lo, lo.Dir, hi.Lo, hi.Dir, axis));
    }
    return [.. list.OrderBy(c => c.Lo)];
  }

  /// Replace the view's exterior dimensions: per facade, one row for each kind in the
  /// rules' order. Returns (facades dimensioned, rows written).
  public static (int Facades, int Rows) Add(ICommandContext ctx, Entity view,
    IReadOnlyCollection<string> wallIds, DimensionRules rules, ViewDrawing? drawing,
    double tolerance) {
    var m = ctx.Model;
    // When wallIds is null every exterior dimension of the view is removed. Otherwise only those
    // that name one of these walls are removed.
    foreach (var a in m.OfClass("IfcAnnotation").Where(a =>
        a.PredefinedType == "DIMENSION" && a.Str("viewId") == view.Id && a.Str(Key) != null
        && (wallIds == null || (a.Attrs[WallsKey] as JsonArray ?? new JsonArray())
              .Any(w => wallIds.Contains((string?)w ?? ""))))
      .ToList())
      ctx.Remove(a.Id);
    // Old rows are removed before this check, so a null drawing still clears them.
    if (drawing is null) return (0, 0);
    var storey = view.Str("storeyId");
    var openings = ctx.Services.All<IWallOpenings>()
      .SelectMany(s => s.Openings(m))
      .Where(o => storey == null || o.StoreyId == null || o.StoreyId == storey)
      .ToList();
    var facades = Facades(m, drawing, openings, rules.MeasureTo, wallIds);
    // Row offsets are in paper millimetres; the view scale brings them to the model.
    var scale = view.NumOrNull("scale") ?? 100.0;
    var grids = m.OfClass("IfcGrid").SelectMany(g =>
      Grids.Axes(g).Select(ax => (Id: g.Id, Axis: ax))).ToList();
    // m2 is kept apart from the model variable m.
    int n = 0, m2 = 0;
    foreach (var f in facades) {
      var crossers = rules.Has("rooms") || rules.MeasureTo == "axes"
        ? Crossers(m, drawing, f, rules.MeasureTo)
        : [];
      // The openings running along this facade, with their two ends.
      var ops = openings
        .Where(o => f.Walls.Contains(o.WallId) && o.Width >= rules.MinOpening - 1e-9)
        .Select(o => {
          var l = o.Left; var r = o.Right;
          var a = new Vec2(l.X, l.Y); var b = new Vec2(r.X, r.Y);
          return (o, un: Vec2.Dot(a, f.U), ul: Vec2.Dot(b, f.U));
        })
        .Where(x => (x.un + x.ul) / 2 > f.S0 && (x.un + x.ul) / 2 < f.S1)
        .ToList();
      var rows = new List<(string Kind, List<(Vec2 P, DimEndRef End)> Pts)>();
      foreach (string kind in rules.Order) {
        var pts = new Points(f);
        switch (kind) {
          case "details":
            // The facade's corners and both edges of every opening.
            Extremes(pts, true);
            foreach (var (o, un, ul) in ops)
              foreach (double x in new[] { un, ul })
                pts.Add(x, f.At(x), Dimensions.HoldOnOpening(m, o.OpeningId, f.At(x), f.N));
            break;
          case "openings":
            // The facade's ends and the middle of every opening.
            Extremes(pts, false);
            foreach (var (o, un, ul) in ops) {
              var mid = f.At((un + ul) / 2);
              pts.Add((un + ul) / 2, mid, Dimensions.HoldOnOpening(m, o.OpeningId, mid));
            }
            break;
          case "axes":
            // The facade's ends and where each grid axis crosses the facade line.
            Extremes(pts, false);
            foreach (var g in grids) {
              double ds = Vec2.Dot(g.Axis.B - g.Axis.A, f.N);
              var dd = g.Axis.B - g.Axis.A;
              // Axes shorter than 1e-9, or close to parallel to the facade, are skipped.
              if (dd.Length < 1e-9 || Math.Abs(ds) / dd.Length < .1) continue;
              var hit = g.Axis.A + (g.Axis.B - g.Axis.A) *
                ((f.C - Vec2.Dot(g.Axis.A, f.N)) / ds);
              pts.Add(Vec2.Dot(hit, f.U), hit,
                      Dimensions.HoldOnGrid(g.Id, g.Axis, hit), 0);
            }
            break;
          case "rooms":
            // The facade's ends and both sides of every crossing member, or its axis when
            // measuring to axes.
            Extremes(pts, false);
            foreach (var c in crossers)
              if (rules.MeasureTo == "axes" && c.Axis is { } ax)
                pts.Add(ax, f.At(ax), Dimensions.HoldOnAxis(m, c.Element, f.At(ax)));
              else {
                pts.Add(c.Lo, f.At(c.Lo),
                        Dimensions.HoldOn(m, "plan", drawing, c.Element, f.At(c.Lo), c.LoDir));
                pts.Add(c.Hi, f.At(c.Hi),
                        Dimensions.HoldOn(m, "plan", drawing, c.Element, f.At(c.Hi), c.HiDir));
              }
            break;
          case "overall":
            Extremes(pts, false);
            break;
        }
        var pl = pts.Done();
        // An overall row needs only its two ends. Every other kind needs a third point, because
        // two points would only repeat the overall row.
        if (pl.Count >= 2 && (kind == "overall" || pl.Count >= 3)) rows.Add((kind, pl));
      }
      for (int ri = 0; ri < rows.Count; ri++) {
        var (kind, use) = rows[ri];
        var at = f.At((f.S0 + f.S1) / 2)
          + f.N * ((rules.Offset + ri * rules.Spacing) * scale / 1000);
        var line = new JsonObject
          { ["viewId"] = view.Id, ["at"] = new JsonArray(at.X, at.Y), [Key] = kind,
            [WallsKey] = new JsonArray([.. f.Walls.Order(StringComparer.Ordinal)
              .Select(w => (JsonNode)w)]) };
        if (rules.DimStyle != null) line["dimStyle"] = rules.DimStyle;
        Dimensions.Write(line, use);
        ctx.Add(new Entity(ctx.NewId(), "IfcAnnotation", "Exterior dimension", line,
          predefinedType: "DIMENSION"));
      }
      // n counts the facades that got at least one row; m2 counts all rows written.
      if (rows.Count > 0) n++;
      m2 += rows.Count;

      void Extremes(Points pts, bool corners) {
        (Vec2 p, DimEndRef r) First() => (f.At(f.S0),
          Dimensions.Associate(m, "plan", drawing, f.At(f.S0), tolerance, f.U));
        (Vec2 p, DimEndRef r) Last() => (f.At(f.S1),
          Dimensions.Associate(m, "plan", drawing, f.At(f.S1), tolerance, f.U));
        (Vec2 p, DimEndRef r) Tight(bool first) {
          double s = first ? f.S0 : f.S1;
          if (rules.MeasureTo == "axes") {
            var c = first ? crossers.FirstOrDefault() : crossers.LastOrDefault();
            // The axis is used only when the first or last crosser reaches that facade end to
            // within 0.01.
            if (c != null && c.Axis is { } ax
                && (first ? c.Lo <= f.S0 + .01 : c.Hi >= f.S1 - .01)) {
              var held = Dimensions.HoldOnAxis(m, c.Element, f.At(ax));
              if (held != null) return (f.At(ax), held);
            }
          }
          return (f.At(s), Dimensions.Associate(m, "plan", drawing, f.At(s), tolerance, f.U));
        }
        (Vec2 p, DimEndRef r) a, b;
        if (corners) { a = First(); b = Last(); } else { a = Tight(true); b = Tight(false); }
        pts.Add(Vec2.Dot(a.p, f.U), a.p, a.r, 0);
        pts.Add(Vec2.Dot(b.p, f.U), b.p, b.r, 0);
      }
    }

    return (n, m2);
  }

  public sealed record Facade(Vec2 O, Vec2 U, Vec2 N, double S0, double S1,
                HashSet<string> Walls, double Depth) {
    public Vec2 At(double s) => O + U * s;
    public double C => Vec2.Dot(O, N);
  }

  sealed record Seg(Vec2 A, Vec2 B, string Element, string? Key, object Loop);

  // One row's points within the facade, ordered along it; where two coincide, the lower
  // rank names the dimension's reference.
  sealed class Points {
    Facade f;
    readonly List<(double S, Vec2 P, DimEndRef R, int Rank)> pts = [];
    public Points(Facade f) => this.f = f;
    public void Add(double s, Vec2 p, DimEndRef r, int rank = 1) {
      // Points past either end, beyond the Same tolerance, are dropped.
      if (s < f.S0 - Same || s > f.S1 + Same) return;
      pts.Add((s, p, r, rank));
    }
    public List<(Vec2, DimEndRef)> Done() {
      var m = new List<(double S, Vec2 P, DimEndRef R, int Rank)>();
      // Ordering by rank among equal positions puts rank 0 ends and grid points ahead of rank 1
      // points.
      foreach (var x in pts.OrderBy(x => x.S).ThenBy(x => x.Rank))
        if (m.Count > 0 && x.S - m[^1].S < Same) {
          // Within Same of the previous point, a lower rank replaces it. Otherwise the earlier
          // point stays.
          if (x.Rank < m[^1].Rank) m[^1] = x;
        } else m.Add(x);
      return [.. m.Select(x => (x.P, x.R))];
    }
  }
}
