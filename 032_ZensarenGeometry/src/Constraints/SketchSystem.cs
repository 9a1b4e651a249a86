/*
 * Maps a Sketch into one flat parameter vector of point coordinates and per-entity radius slots,
 * records which parameters are unknown, and turns arcs and driving constraints into residual rows
 * with Jacobian entries in a RowWriter. The constructor checks every entity's points and every
 * constraint's references, then records orientations from the start values, so later residuals
 * keep the configuration the sketch began in. Items number arcs first, then driving constraints;
 * Eval sends an item to the shared builders (Linear, Length, OverLength, Between, the angle
 * forms). Each builder writes one row, then its partial derivatives through V.Emit. Measure reuses
 * the same builders with value zero and derivatives off to read a dimension's current value.
 */
namespace Zensaren.Geometry.Constraints;

/// <summary>
/// The system's parameters and residual forms, in one place, so the module and the solver agree
/// on them. Points come first — x and y
/// of point i are 2i and 2i+1 — then each entity's radius in its own slot, whether or not the
/// entity has one.
/// </summary>
internal sealed class SketchSystem
{
  public readonly Sketch Sketch;
  public readonly int PointCount;
  public readonly int ParamCount;
  public readonly bool[] Unknown;
  public readonly double[] Start;
  /// <summary>
  /// Floors lengths and squared norms so division by a zero-length vector stays finite instead of
  /// producing infinity or NaN.
  /// </summary>
  private const double Tiny = 1e-300;
  //  Recorded once, at the start point: for a point-to-line distance or a line-circle tangent the
  //  side of the line the point or centre lies on; for two circles the sign of r₁ − r₂, with
  //  whether the tangency is internal or external.
  private readonly double[] side;
  /// <summary>
  /// Read only for two-circle tangents; false means external tangency.
  /// </summary>
  private readonly bool[] internalTangent;

  //  Arcs write two rows each (both ends on the radius); driving constraints write their own rows.
  public readonly System.Collections.Generic.List<int> Arcs = new();
  /// <summary>
  /// Holds constraint indices whose Driving flag is set; other constraints are still validated and
  /// sided but never become items.
  /// </summary>
  public readonly System.Collections.Generic.List<int> Driving = new();

  public SketchSystem(Sketch sketch)
  {
    Sketch = sketch;
    PointCount = sketch.Points.Count;
    // For example, 3 points and 2 entities give 6 + 2 = 8 parameters, and entity 1's radius is
    // parameter 7; a line's slot stays at Start 0 with Unknown false, because only circles and
    // arcs set theirs.
    ParamCount = 2 * PointCount + sketch.Entities.Count;
    Unknown = new bool[ParamCount];
    Start = new double[ParamCount];
    for (int p = 0; p < PointCount; p++)
    { Start[2 * p] = sketch.Points[p].X; Start[2 * p + 1] = sketch.Points[p].Y; Unknown[2 * p] = Unknown[2 * p + 1] = !sketch.Points[p].Fixed; }

    for (int e = 0; e < sketch.Entities.Count; e++)
    {
      var entity = sketch.Entities[e];
      foreach (var p in PointsOf(e))
      {
        if ((uint)p >= (uint)PointCount)
          throw new ArgumentException($"Entity {e} refers to point {p}, which does not exist.");
        // This only ever clears flags, so a Fixed point stays fixed even when a free entity uses
        // it, and a fixed entity freezes all its points.
        if (entity.Fixed) Unknown[2 * p] = Unknown[2 * p + 1] = false;
      }

      switch (entity)
      {
        case SketchCircle circle:
          Start[R(e)] = circle.Radius;
          Unknown[R(e)] = !circle.Fixed;
          break;
        case SketchArc arc:
          Start[R(e)] = arc.Radius;
          Unknown[R(e)] = !arc.Fixed;
          // An arc's position in this list is its item index.
          Arcs.Add(e);
          break;
      }
    }

    side = new double[sketch.Constraints.Count];
    internalTangent = new bool[sketch.Constraints.Count];
    for (int c = 0; c < sketch.Constraints.Count; c++)
    {
      // Validate runs first so that RecordSide and Constraint can cast references to lines and
      // circles without checking them.
      Validate(c);
      RecordSide(c);
      if (sketch.Constraints[c].Driving) Driving.Add(c);
    }
  }

  public int Items => Arcs.Count + Driving.Count;

  public int R(int entity) => 2 * PointCount + entity;

  /// <summary>
  /// The <c>Sketch.Constraints</c> index an item answers to, or -1 for an arc's own rows.
  /// </summary>
  public int ConstraintOf(int item) => item >= Arcs.Count ? Driving[item - Arcs.Count] : -1;

  public IEnumerable<int> PointsOf(int entity) => Sketch.Entities[entity] switch
  {
    SketchLine l => new[] { l.P1, l.P2 },
    SketchCircle c => new[] { c.Center },
    SketchArc a => new[] { a.Center, a.Start, a.End },
    _ => Array.Empty<int>(),
  };

  public bool IsCircular(int entity) => Sketch.Entities[entity] is SketchCircle or SketchArc;

  private int CenterOf(int entity) => Sketch.Entities[entity] switch
  {
    SketchCircle c => c.Center,
    SketchArc a => a.Center,
    _ => throw new InvalidOperationException(),
  };

  private SketchLine LineOf(int entity) => (SketchLine)Sketch.Entities[entity];

  private void Validate(int ci)
  {
    var c = Sketch.Constraints[ci];
    var refs = c.Refs;
    foreach (var r in refs)
      if ((uint)r.Index >= (uint)((r.Kind == SketchRefKind.Point ? PointCount : Sketch.Entities.Count)))
        throw Bad(ci, $"refers to {r.Kind.ToString().ToLowerInvariant()} {r.Index}, which does not exist");

    bool shapeOk = c.Kind switch
    {
      ConstraintKind.Coincident => Is(refs, "PP"),
      ConstraintKind.PointOn => Is(refs, "PE"),
      ConstraintKind.Horizontal or ConstraintKind.Vertical => Is(refs, "L") || Is(refs, "PP"),
      ConstraintKind.Parallel or ConstraintKind.Perpendicular => Is(refs, "LL"),
      ConstraintKind.Tangent => (Is(refs, "EE") || Is(refs, "EEPP")) && (IsCircular(refs[0].Index) || IsCircular(refs[1].Index)),
      ConstraintKind.Equal => Is(refs, "LL") || Is(refs, "CC"),
      ConstraintKind.Symmetric => Is(refs, "PPL") || Is(refs, "PPP"),
      ConstraintKind.Midpoint => Is(refs, "PL"),
      ConstraintKind.Fix => Is(refs, "P") || Is(refs, "E"),
      ConstraintKind.Distance => Is(refs, "PP") || Is(refs, "PL") || Is(refs, "L"),
      ConstraintKind.DistanceX or ConstraintKind.DistanceY => Is(refs, "PP") || Is(refs, "L") || Is(refs, "P"),
      ConstraintKind.Radius or ConstraintKind.Diameter => Is(refs, "C"),
      ConstraintKind.Angle => Is(refs, "LL") || Is(refs, "L"),
      _ => false,
    };
    if (!shapeOk) throw Bad(ci, $"has references that do not fit a {c.Kind} constraint");
  }

  private static ArgumentException Bad(int ci, string what) => new($"Constraint {ci} {what}.");

  /// <summary>
  /// The count check means a pattern also fixes the number of references; P is a point, E any
  /// entity, L a line, C a circle or arc.
  /// </summary>
  private bool Is(IReadOnlyList<SketchRef> r, string pattern)
  {
    if (r.Count != pattern.Length) return false;
    for (int k = 0; k < r.Count; k++)
    {
      bool ok = pattern[k] switch
      {
        'P' => r[k].Kind == SketchRefKind.Point,
        'E' => r[k].Kind == SketchRefKind.Entity,
        'L' => r[k].Kind == SketchRefKind.Entity && Sketch.Entities[r[k].Index] is SketchLine,
        'C' => r[k].Kind == SketchRefKind.Entity && IsCircular(r[k].Index),
        _ => false,
      };
      if (!ok) return false;
    }
    return true;
  }

  //  Orderings that matter to the residual are recorded where the values are known:
  //  a point's side of a line for a signed distance, an internal or external tangent between
  //  two circles, read off the measured gap.

  private void RecordSide(int ci)
  {
    var c = Sketch.Constraints[ci];
    var refs = c.Refs;
    // The default of 1 lets constraints without an orientation multiply by one.
    side[ci] = 1;
    var q = Start;
    if (c.Kind == ConstraintKind.Distance && Is(refs, "PL"))
    {
      var l = LineOf(refs[1].Index);
      // Positive when the point lies left of P1→P2; a point exactly on the line also gets +1
      // through SignOf.
      side[ci] = SignOf(Cross(V.Diff(l.P2, l.P1).Eval(q), V.Diff(refs[0].Index, l.P1).Eval(q)));
      return;
    }
    if (c.Kind == ConstraintKind.Tangent && refs.Count == 2)
    {
      int e0 = refs[0].Index, e1 = refs[1].Index;
      if (IsCircular(e0) && IsCircular(e1))
      {
        var (dx, dy) = V.Diff(CenterOf(e1), CenterOf(e0)).Eval(q);
        var gap = Math.Sqrt(dx * dx + dy * dy);
        double r0 = q[R(e0)], r1 = q[R(e1)];
        // The tangency is internal when the gap is nearer |r0 − r1| than r0 + r1; for example, r0
        // = 5, r1 = 2 and gap 3.2 give 0.2 against 3.8, so internal, with side +1.
        internalTangent[ci] = Math.Abs(gap - Math.Abs(r0 - r1)) < Math.Abs(gap - (r0 + r1));
        side[ci] = SignOf(r0 - r1);
        return;
      }
      // Validation guarantees that at least one entity is circular, so the other one is read as
      // the line.
      int circle = IsCircular(e0) ? e0 : e1, line = IsCircular(e0) ? e1 : e0;
      var l = LineOf(line);
      side[ci] = SignOf(Cross(V.Diff(l.P2, l.P1).Eval(q), V.Diff(CenterOf(circle), l.P1).Eval(q)));
    }
  }

  private static double SignOf(double v) => v < 0 ? -1 : 1;
  private static double Cross((double X, double Y) a, (double X, double Y) b) => a.X * b.Y - a.Y * b.X;

  /// <summary>
  /// Writes an item's rows at <paramref name="q"/>: an arc's two ends on its radius, or a driving
  /// constraint's residuals against its value.
  /// </summary>
  public void Eval(int item, double[] q, RowWriter w)
  {
    // Tags every row written below with this item.
    w.Item = item;
    if (item < Arcs.Count)
    {
      int e = Arcs[item];
      var arc = (SketchArc)Sketch.Entities[e];
      // Each row is |end − centre| − r, with derivative −1 on the radius, keeping both ends of the
      // arc on its circle.
      Length(w, q, V.Diff(arc.Start, arc.Center), -q[R(e)], R(e), -1);
      Length(w, q, V.Diff(arc.End, arc.Center), -q[R(e)], R(e), -1);
      return;
    }
    int ci = Driving[item - Arcs.Count];
    Constraint(ci, Sketch.Constraints[ci].Value, q, w);
  }

  /// <summary>
  /// The measured value of a dimensional constraint at <paramref name="q"/> (angles in [0, 2π)),
  /// or NaN for a constraint that has no value.
  /// </summary>
  public double Measure(int ci, double[] q)
  {
    var c = Sketch.Constraints[ci];
    if (c.Kind is not (ConstraintKind.Distance or ConstraintKind.DistanceX or ConstraintKind.DistanceY
        or ConstraintKind.Radius or ConstraintKind.Diameter or ConstraintKind.Angle))
      return double.NaN;
    // With value 0 the residual is the measured quantity itself, such as |p1 − p0| for a distance
    // or 2r for a diameter; with Derivatives off, D returns before reading ColOf, so an empty
    // ColOf is fine.
    var w = new RowWriter { Derivatives = false };
    Constraint(ci, 0, q, w);
    double m = w.Residual[0];
    // atan2 gives (−π, π]; negative angles are shifted up, so −π/2 becomes 3π/2.
    if (c.Kind == ConstraintKind.Angle && m < 0) m += 2 * Math.PI;
    return m;
  }

  private void Constraint(int ci, double value, double[] q, RowWriter w)
  {
    var c = Sketch.Constraints[ci];
    var refs = c.Refs;
    switch (c.Kind)
    {
      case ConstraintKind.Coincident:
        // One row per axis: the coordinate of refs[1] minus that of refs[0].
        Linear(w, q, 0, 2 * refs[1].Index, 1, 2 * refs[0].Index, -1);
        Linear(w, q, 0, 2 * refs[1].Index + 1, 1, 2 * refs[0].Index + 1, -1);
        return;

      case ConstraintKind.PointOn:
      {
        int p = refs[0].Index, e = refs[1].Index;
        if (Sketch.Entities[e] is SketchLine l)
        {
          // The cross product divided by the line's length is the point's signed perpendicular
          // distance, zero on the line.
          OverLength(w, q, V.Diff(l.P2, l.P1), V.Diff(p, l.P1), true, 1, 0);
          return;
        }
        // Distance from the centre minus the radius.
        Length(w, q, V.Diff(p, CenterOf(e)), -q[R(e)], R(e), -1);
        return;
      }

      case ConstraintKind.Horizontal:
      case ConstraintKind.Vertical:
      {
        // Horizontal equates y (offset 1), Vertical equates x (offset 0).
        int axis = c.Kind == ConstraintKind.Horizontal ? 1 : 0;
        int from, to;
        if (refs.Count == 1) { from = LineOf(refs[0].Index).P1; to = LineOf(refs[0].Index).P2; }
        else { from = refs[0].Index; to = refs[1].Index; }
        Linear(w, q, 0, 2 * to + axis, 1, 2 * from + axis, -1);
        return;
      }

      case ConstraintKind.Parallel:
      case ConstraintKind.Perpendicular:
      {
        var l0 = LineOf(refs[0].Index);
        var l1 = LineOf(refs[1].Index);
        // Parallel drives the normalised cross product (sine of the angle) to zero, Perpendicular
        // the normalised dot product (cosine); neither depends on which way the lines point.
        Between(w, q, V.Diff(l0.P2, l0.P1), V.Diff(l1.P2, l1.P1), c.Kind == ConstraintKind.Parallel);
        return;
      }

      case ConstraintKind.Tangent:
        Tangent(ci, q, w);
        return;

      case ConstraintKind.Equal:
      {
        int e0 = refs[0].Index, e1 = refs[1].Index;
        if (IsCircular(e0))
        {
          // Refs were validated as CC, so only the radii are compared.
          Linear(w, q, 0, R(e1), 1, R(e0), -1);
          return;
        }
        var l0 = LineOf(e0);
        var l1 = LineOf(e1);
        var (x0, y0) = V.Diff(l0.P2, l0.P1).Eval(q);
        var (x1, y1) = V.Diff(l1.P2, l1.P1).Eval(q);
        double n0 = Math.Max(Math.Sqrt(x0 * x0 + y0 * y0), Tiny);
        double n1 = Math.Max(Math.Sqrt(x1 * x1 + y1 * y1), Tiny);
        w.Row(n1 - n0);
        // Difference of lengths; each length's gradient is its unit direction, signed by which
        // line it belongs to.
        V.Diff(l1.P2, l1.P1).Emit(w, x1 / n1, y1 / n1);
        V.Diff(l0.P2, l0.P1).Emit(w, -x0 / n0, -y0 / n0);
        return;
      }

      case ConstraintKind.Symmetric:
      {
        int p0 = refs[0].Index, p1 = refs[1].Index;
        if (refs[2].Kind == SketchRefKind.Point)
        {
          int mid = refs[2].Index;
          for (int k = 0; k < 2; k++)
            Linear3(w, q, 2 * p0 + k, 0.5, 2 * p1 + k, 0.5, 2 * mid + k, -1);
          return;
        }
        var axisLine = LineOf(refs[2].Index);
        var dir = V.Diff(axisLine.P2, axisLine.P1);
        // The first row puts the midpoint of p0 and p1 on the axis line; the second makes p1 − p0
        // perpendicular to the axis (zero dot product).
        OverLength(w, q, dir, new V(p0, 0.5, p1, 0.5, axisLine.P1, -1), true, 1, 0);
        OverLength(w, q, dir, V.Diff(p1, p0), false, 1, 0);
        return;
      }

      case ConstraintKind.Midpoint:
      {
        int p = refs[0].Index;
        var l = LineOf(refs[1].Index);
        for (int k = 0; k < 2; k++)
          Linear3(w, q, 2 * p + k, 1, 2 * l.P1 + k, -0.5, 2 * l.P2 + k, -0.5);
        return;
      }

      case ConstraintKind.Fix:
      {
        if (refs[0].Kind == SketchRefKind.Point)
        {
          Hold(w, q, refs[0].Index);
          return;
        }
        int e = refs[0].Index;
        // Skips a point listed twice by PointsOf, so no duplicate rows are written.
        var held = new System.Collections.Generic.List<int>();
        foreach (var p in PointsOf(e))
          if (!held.Contains(p))
          {
            held.Add(p);
            Hold(w, q, p);
          }
        // Holds the radius at the value the system was built with, not at q.
        if (IsCircular(e)) Linear(w, q, -Start[R(e)], R(e), 1, -1, 0);
        return;
      }

      case ConstraintKind.Distance:
      {
        if (Is(refs, "PP"))
        {
          Length(w, q, V.Diff(refs[1].Index, refs[0].Index), -value, -1, 0);
          return;
        }
        if (Is(refs, "L"))
        {
          var l = LineOf(refs[0].Index);
          Length(w, q, V.Diff(l.P2, l.P1), -value, -1, 0);
          return;
        }
        var line = LineOf(refs[1].Index);
        // Signed: side·g − value keeps the point on the side recorded at the start. With value 4
        // and the point starting on the right, the row is −g − 4, zero only at distance 4 on the
        // right.
        OverLength(w, q, V.Diff(line.P2, line.P1), V.Diff(refs[0].Index, line.P1), true, side[ci], -value);
        return;
      }

      case ConstraintKind.DistanceX:
      case ConstraintKind.DistanceY:
      {
        int axis = c.Kind == ConstraintKind.DistanceX ? 0 : 1;
        if (Is(refs, "P"))
        {
          // Coordinate of a single point minus the value, measured from the origin.
          Linear(w, q, -value, 2 * refs[0].Index + axis, 1, -1, 0);
          return;
        }
        int from, to;
        if (Is(refs, "L")) { from = LineOf(refs[0].Index).P1; to = LineOf(refs[0].Index).P2; }
        else { from = refs[0].Index; to = refs[1].Index; }
        // to minus from, so the order of the references or of the line's ends fixes the sign.
        Linear(w, q, -value, 2 * to + axis, 1, 2 * from + axis, -1);
        return;
      }

      case ConstraintKind.Radius:
        Linear(w, q, -value, R(refs[0].Index), 1, -1, 0);
        return;

      case ConstraintKind.Diameter:
        Linear(w, q, -value, R(refs[0].Index), 2, -1, 0);
        return;

      case ConstraintKind.Angle:
      {
        if (refs.Count == 1)
        {
          var l = LineOf(refs[0].Index);
          // Direction P1→P2 measured from the positive x axis.
          AngleOf(w, q, V.Diff(l.P2, l.P1), value);
          return;
        }
        var l0 = LineOf(refs[0].Index);
        var l1 = LineOf(refs[1].Index);
        // Counter-clockwise angle from the first line's direction to the second's, through
        // atan2(cross, dot).
        AngleBetween(w, q, V.Diff(l0.P2, l0.P1), V.Diff(l1.P2, l1.P1), value);
        return;
      }

      default:
        return;
    }
  }

  private void Tangent(int ci, double[] q, RowWriter w)
  {
    var refs = Sketch.Constraints[ci].Refs;
    int e0 = refs[0].Index, e1 = refs[1].Index;
    bool c0 = IsCircular(e0), c1 = IsCircular(e1);
    if (refs.Count == 4)
    {
      int p0 = refs[2].Index, p1 = refs[3].Index;
      // When both references are one point, the tie rows would be identically zero, so they are
      // left out.
      if (p0 != p1)
      {
        Linear(w, q, 0, 2 * p1, 1, 2 * p0, -1);
        Linear(w, q, 0, 2 * p1 + 1, 1, 2 * p0 + 1, -1);
      }
      if (c0 && c1)
      {
        // The two centre-to-contact radii must be parallel.
        Between(w, q, V.Diff(p0, CenterOf(e0)), V.Diff(p0, CenterOf(e1)), true);
        return;
      }
      var l = LineOf(c0 ? e1 : e0);
      // The line's direction must be perpendicular to the radius from the centre to the contact
      // point.
      OverLength(w, q, V.Diff(l.P2, l.P1), V.Diff(p0, CenterOf(c0 ? e0 : e1)), false, 1, 0);
      return;
    }

    if (c0 && c1)
    {
      int center0 = CenterOf(e0), center1 = CenterOf(e1);
      if (!internalTangent[ci])
        Length2(w, q, V.Diff(center1, center0), R(e0), -1, R(e1), -1);
      else
        Length2(w, q, V.Diff(center1, center0), R(e0), -side[ci], R(e1), side[ci]);
      return;
    }

    int line = c0 ? e1 : e0, circle = c0 ? e0 : e1;
    var ln = LineOf(line);
    // The centre's signed distance on its recorded side, minus the radius.
    OverLength(w, q, V.Diff(ln.P2, ln.P1), V.Diff(CenterOf(circle), ln.P1), true, side[ci], -q[R(circle)]);
    // The radius entered only as a constant, so its derivative −1 is added here.
    w.D(R(circle), -1);
  }

  private static void Linear(RowWriter w, double[] q, double constant, int a, double ca, int b, double cb)
  {
    // b < 0 marks a single-parameter row; q[b] is then not read.
    w.Row(constant + ca * q[a] + (b >= 0 ? cb * q[b] : 0.0));
    w.D(a, ca);
    if (b >= 0) w.D(b, cb);
  }

  private static void Linear3(RowWriter w, double[] q, int a, double ca, int b, double cb, int c, double cc)
  {
    w.Row(ca * q[a] + cb * q[b] + cc * q[c]);
    w.D(a, ca);
    w.D(b, cb);
    w.D(c, cc);
  }

  private void Hold(RowWriter w, double[] q, int p)
  {
    // Pins both coordinates to their start values.
    Linear(w, q, -Start[2 * p], 2 * p, 1, -1, 0);
    Linear(w, q, -Start[2 * p + 1], 2 * p + 1, 1, -1, 0);
  }

  //  |u| + constant, plus an optional parameter term with its own derivative.
  private static void Length(RowWriter w, double[] q, V u, double constant, int extra, double extraCoeff)
  {
    var (x, y) = u.Eval(q);
    double len = Math.Sqrt(x * x + y * y);
    w.Row(len + constant);
    // At zero length the direction is undefined, so (1, 0) is used to keep the row from having no
    // derivatives.
    if (len < Tiny) u.Emit(w, 1, 0);
    else u.Emit(w, x / len, y / len);
    if (extra >= 0) w.D(extra, extraCoeff);
  }

  //  |u| + a·q[ra] + b·q[rb].
  private static void Length2(RowWriter w, double[] q, V u, int ra, double a, int rb, double b)
  {
    var (x, y) = u.Eval(q);
    double len = Math.Sqrt(x * x + y * y);
    w.Row(len + a * q[ra] + b * q[rb]);
    if (len < Tiny) u.Emit(w, 1, 0);
    else u.Emit(w, x / len, y / len);
    w.D(ra, a);
    w.D(rb, b);
  }

  //  s · (d × u or d · u) / |d| + constant.
  private static void OverLength(RowWriter w, double[] q, V d, V u, bool cross, double s, double constant)
  {
    var (dx, dy) = d.Eval(q);
    var (ux, uy) = u.Eval(q);
    double len = Math.Max(Math.Sqrt(dx * dx + dy * dy), Tiny);
    double g = (cross ? dx * uy - dy * ux : dx * ux + dy * uy) / len;
    w.Row(s * g + constant);
    double gdx = cross ? uy : ux;
    double gdy = cross ? -ux : uy;
    double gux = cross ? -dy : dx;
    double guy = cross ? dx : dy;
    // Quotient rule: ∂(f/|d|) = ∇f/|d| − g·d/|d|². For the cross product f = dx·uy − dy·ux, so
    // ∂f/∂dx = uy and ∂f/∂dy = −ux.
    d.Emit(w, s * (gdx / len - g * dx / (len * len)), s * (gdy / len - g * dy / (len * len)));
    u.Emit(w, s * gux / len, s * guy / len);
  }

  //  (u × v or u · v) / (|u| |v|).
  private static void Between(RowWriter w, double[] q, V u, V v, bool cross)
  {
    var (ux, uy) = u.Eval(q);
    var (vx, vy) = v.Eval(q);
    double uu = Math.Max(ux * ux + uy * uy, Tiny);
    double vv = Math.Max(vx * vx + vy * vy, Tiny);
    double norm = Math.Sqrt(uu * vv);
    double h = (cross ? ux * vy - uy * vx : ux * vx + uy * vy) / norm;
    w.Row(h);
    double gux = cross ? vy : vx;
    double guy = cross ? -vx : vy;
    double gvx = cross ? -uy : ux;
    double gvy = cross ? ux : uy;
    // Each gradient is ∇(numerator)/norm − h·u/|u|², the quotient rule applied to both lengths.
    u.Emit(w, gux / norm - h * ux / uu, guy / norm - h * uy / uu);
    v.Emit(w, gvx / norm - h * vx / vv, gvy / norm - h * vy / vv);
  }

  private static void AngleBetween(RowWriter w, double[] q, V u, V v, double value)
  {
    var (ux, uy) = u.Eval(q);
    var (vx, vy) = v.Eval(q);
    double sin = ux * vy - uy * vx;
    double cos = ux * vx + uy * vy;
    double den = Math.Max(sin * sin + cos * cos, Tiny);
    // Wrap keeps the residual in (−π, π], so a target of 350° against a measured −10° gives zero
    // rather than 2π.
    w.Row(Wrap(Math.Atan2(sin, cos) - value));
    // d atan2(s, c) = (c·ds − s·dc)/(s² + c²); for example, ∂/∂ux uses ∂sin = vy and ∂cos = vx.
    u.Emit(w, (cos * vy - sin * vx) / den, (cos * -vx - sin * vy) / den);
    v.Emit(w, (cos * -uy - sin * ux) / den, (cos * ux - sin * uy) / den);
  }

  private static void AngleOf(RowWriter w, double[] q, V u, double value)
  {
    var (x, y) = u.Eval(q);
    double den = Math.Max(x * x + y * y, Tiny);
    w.Row(Wrap(Math.Atan2(y, x) - value));
    u.Emit(w, -y / den, x / den);
  }

  /// <summary>An angle reduced to (−π, π].</summary>
  public static double Wrap(double a)
  {
    a = Math.IEEERemainder(a, 2 * Math.PI);
    // IEEERemainder can return exactly −π; that is moved to π so the range is half-open.
    return a <= -Math.PI ? a + 2 * Math.PI : a;
  }
}
