namespace Zensaren.Wood;

/// <summary>
/// The framing of a wall: plates, end studs, corner and tee backing, opening framing, grid studs and
/// noggins. Each is a footprint in the wall's own coordinates (along it, up it) with a depth through
/// the core. The cavities between them and the warnings the layout raises come with them.
/// <see cref="Panelize"/> cuts a wall longer than <see cref="FrameSpec.PanelMax"/> into panels.
/// </summary>
public static class Framing
{
  /// <summary>Every role a member may have.</summary>
  public static readonly string[] Roles =
  [
    "plate", "end", "corner", "backer", "stud", "king", "jack",
    "header", "sill", "cripple", "noggin", "blocking"
  ];

  /// <summary>
  /// One piece of framing. It has a role and a footprint in the wall's plane, given as (along the
  /// wall, up the wall). It runs from <paramref name="Y0"/> to <paramref name="Y1"/> through the
  /// core. It also has a section, the opening it frames (if any), and the number of the panel it
  /// belongs to (0 when the wall is not cut into panels).
  /// </summary>
  public sealed record Member(string Role, IReadOnlyList<(double U, double Z)> Face, double Y0,
    double Y1, string Section, string? Opening = null, int Panel = 0)
  {
    /// <summary>Along the wall, of the footprint.</summary>
    public double U0 => Face.Min(p => p.U);
    /// <summary>Along the wall, of the footprint.</summary>
    public double U1 => Face.Max(p => p.U);
    /// <summary>Up the wall, of the footprint.</summary>
    public double Z0 => Face.Min(p => p.Z);
    /// <summary>Up the wall, of the footprint.</summary>
    public double Z1 => Face.Max(p => p.Z);

    public bool Upright => Role is "stud" or "king" or "jack" or "end" or "cripple"
                                or "corner" or "backer";

    /// <summary>Along the member's own length: its height for an upright member, along it otherwise.</summary>
    public double Length => Upright ? Z1 - Z0
      : Face.Count == 4 ? Math.Sqrt(Math.Pow(Face[1].U - Face[0].U, 2)
                                  + Math.Pow(Face[1].Z - Face[0].Z, 2))
      : U1 - U0;

    /// <summary>
    /// The footprint's area times its depth through the core. Abs makes the result the same
    /// whichever way the corners wind.
    /// </summary>
    public double Volume => Math.Abs(Area(Face)) * (Y1 - Y0);
  }

  /// <summary>
  /// The shoelace formula gives the signed area of a closed polygon, positive when
  /// counter-clockwise as Rect builds it. Rect(0, 1, 0, 2) gives (0·0 − 1·0 + 1·2 − 1·0 + 1·2 − 0·2
  /// + 0·0 − 0·0) / 2 = 2.
  /// </summary>
  private static double Area(IReadOnlyList<(double U, double Z)> f)
  {
    var a = 0d;
    for (var i = 0; i < f.Count; i++)
    {
      var (u0, z0) = f[i];
      // The modulo joins the last corner back to the first, which closes the polygon.
      var (u1, z1) = f[(i + 1) % f.Count];
      a += u0 * z1 - u1 * z0;
    }
    return a / 2;
  }

  /// <summary>An opening in the laid-out wall: its extent along the wall and up it.</summary>
  public sealed record Hole(string Id, double Along, double Sill, double Width, double Height,
    bool Door, OpeningRule? Own = null);

  /// <summary>
  /// A joint with another wall. <paramref name="U0"/>..<paramref name="U1"/> is its extent along this
  /// wall. <paramref name="Corner"/> marks a corner rather than a tee. <paramref name="Inward"/> is
  /// the side of the joint on which a corner stud stands. <paramref name="Left"/> puts blocking and
  /// a California corner at the <c>y1</c> face.
  /// </summary>
  public sealed record Junction(double U0, double U1, bool Corner, int Inward, bool Left);

  /// <summary>
  /// The members' rectangle at a location: along between <paramref name="u0"/> and <paramref name="u1"/>,
  /// up between <paramref name="z0"/> and <paramref name="z1"/>, four corners counter-clockwise.
  /// </summary>
  private static System.Collections.Generic.List<(double, double)> Rect(double u0, double u1,
    double z0, double z1) => [(u0, z0), (u1, z0), (u1, z1), (u0, z1)];

  /// <param name="Insulation">The cavities between the members, to be filled with insulation.</param>
  public sealed record Result(System.Collections.Generic.List<Member> Members,
    System.Collections.Generic.List<Cavity> Insulation, System.Collections.Generic.List<string> Warnings,
    System.Collections.Generic.Dictionary<string, (OpeningRule Rule, double Span0, double Span1,
      double Sill, double Top)> Openings, System.Collections.Generic.List<(double U0, double U1)>? Panels = null);

  /// <summary>
  /// Lays out the wall from <paramref name="u0"/> to <paramref name="u1"/>. A wall longer than
  /// <see cref="FrameSpec.PanelMax"/> is cut into panels, each no shorter than
  /// <see cref="FrameSpec.PanelMin"/>, at points that keep clear of openings and joints. All panels
  /// share one stud grid, a multiple of the spacing from <paramref name="origin"/>.
  /// <paramref name="junctions"/> are the joints with other walls.
  /// </summary>
  public static Result Panelize(FrameSpec spec, double u0, double u1, System.Func<double, double> top,
    System.Collections.Generic.IReadOnlyList<double> bends, double y0, double y1,
    System.Collections.Generic.IReadOnlyList<Hole> holes, double origin,
    System.Collections.Generic.IReadOnlyList<Junction>? junctions = null,
    StudEdits? edits = null)
  {
    // A wall no longer than PanelMax, or one with no PanelMax, is laid out whole. A longer wall is
    // cut into panels, each laid out on its own, and their members are numbered by panel.
    var whole = Layout(spec, u0, u1, top, bends, y0, y1, holes, origin, junctions, edits);
    // The 1e-6 tolerance keeps a wall exactly PanelMax long from being cut by rounding.
    if (spec.PanelMax <= 0 || u1 - u0 <= spec.PanelMax + 1e-6)
    {
      // With no PanelMax, members keep Panel 0 and Panels stays null. A wall short enough to fit
      // has one panel, numbered 1.
      return spec.PanelMax <= 0 ? whole
        : whole with
      {
        Members = [.. whole.Members.Select(m => m with { Panel = 1 })],
        Panels = [(u0, u1)]
      };
    }
    var t = spec.Stud.Item1;
    var margin = spec.EndStuds * t + spec.MinGap;
    // A cut keeps clear of the whole wall's opening framing and of its corner, backer and blocking
    // members. The clearance is the end studs plus the minimum gap.
    var zones = whole.Members
      .Where(m => m.Opening is not null || m.Role is "backer" or "blocking" or "corner")
      .Select(m => (From: m.U0 - margin, Until: m.U1 + margin)).OrderBy(z => z.From)
      .Aggregate(new System.Collections.Generic.List<(double From, double Until)>(), (acc, z) =>
      {
        // The zones are sorted by From, so overlapping or touching zones merge into one. A cut is
        // then tested against disjoint stretches.
        if (acc.Count > 0 && z.From <= acc[^1].Until)
          acc[^1] = (acc[^1].From, Math.Max(acc[^1].Until, z.Until));
        else
          acc.Add(z);
        return acc;
      });
    // Only the strict inside of a zone is blocked, so a cut may fall exactly on a zone's edge.
    System.Func<double, bool> free = u => !zones.Any(z => u > z.From + 1e-9 && u < z.Until - 1e-9);
    // A cut falls on the stud grid where it can, and otherwise on a zone's edge.
    var grid = new System.Collections.Generic.List<double>();
    if (spec.Spacing > 0)
    {
      // This is the first grid point at or after u0. For example, with origin 0, spacing 0.6 and
      // u0 0.25 it is 0.6. The loop uses strict <, so no cut is offered at u1 itself.
      var g = origin + Math.Ceiling((u0 - origin) / spec.Spacing) * spec.Spacing;
      while (g < u1 - 1e-9)
      {
        grid.Add(g);
        g += spec.Spacing;
      }
    }
    // A zone's edges are the fallback cut points when no grid point is free.
    var needed = zones.SelectMany(z => new[] { z.From, z.Until }).ToList();
    // A panel must hold its end studs and gap at both ends plus at least one stud. For example,
    // with t 0.045, two end studs and MinGap 0.01, margin is 0.1 and least is 0.245, unless
    // PanelMin is larger.
    var least = Math.Max(2 * margin + t, spec.PanelMin);
    var warnings = new System.Collections.Generic.List<string>();
    var bounds = new System.Collections.Generic.List<double> { u0 };
    while (u1 - bounds[^1] > spec.PanelMax + 1e-6)
    {
      var a = bounds[^1];
      // A cut must leave this panel at least `least` long and no longer than PanelMax. It must
      // also leave at least `least` for the rest of the wall, and stay outside every zone.
      System.Func<double, bool> clear = u => u >= a + least - 1e-9 && u <= a + spec.PanelMax + 1e-9
        && u1 - u >= least - 1e-9 && free(u);
      // The last clear grid point is taken, which makes each panel as long as allowed.
      double? cut = grid.Where(clear).Select(u => (double?)u).LastOrDefault();
      cut ??= needed.Where(clear).Select(u => (double?)u).Max();
      // If no cut at or short of PanelMax clears what it must without leaving the last panel
      // under PanelMin, the earliest point that does is used instead of refusing the wall.
      if (cut is null)
      {
        cut = grid.Concat(needed)
          .Where(u => u > a + spec.PanelMax && u1 - u >= least - 1e-9 && free(u))
          .Select(u => (double?)u).Min();
        // With no clear point past PanelMax either, cutting stops. The remainder then becomes one
        // final panel longer than PanelMax, and no warning is given for it.
        if (cut is null) break;
        warnings.Add($"A panel is {Math.Round((cut.Value - a) * 1000)} mm long: no joint within {Math.Round(spec.PanelMax * 1000)} mm clears the openings.");
      }
      bounds.Add(cut.Value);
    }
    bounds.Add(u1);
    var members = new System.Collections.Generic.List<Member>();
    var insulation = new System.Collections.Generic.List<Cavity>();
    var rules = new System.Collections.Generic.Dictionary<string, (OpeningRule, double, double, double, double)>();
    var grids = new System.Collections.Generic.List<(double, double)>();
    for (var i = 0; i + 1 < bounds.Count; i++)
    {
      var (b0, b1) = (bounds[i], bounds[i + 1]);
      // An opening goes to the panel that holds its centre. A joint goes to every panel it
      // overlaps. Each panel is laid out with the shared origin, so grid studs line up across
      // panels.
      var r = Layout(spec, b0, b1, top, bends, y0, y1,
        holes.Where(h => h.Along > b0 && h.Along < b1).ToList(),
        origin, (junctions ?? []).Where(j => j.U1 > b0 && j.U0 < b1).ToList(), edits);
      members.AddRange(r.Members.Select(m => m with { Panel = i + 1 }));
      insulation.AddRange(r.Insulation);
      warnings.AddRange(r.Warnings);
      foreach (var (id, v) in r.Openings) rules[id] = v;
      grids.Add((b0, b1));
    }
    // Every panel is checked against the same spec, so the same warning can come from several
    // panels. Distinct lists each one once.
    return new(members, insulation, [.. warnings.Distinct()], rules, grids);
  }

  /// <summary>Lays out the framing of one stretch of wall, <paramref name="u0"/>..<paramref name="u1"/>,
  /// in the wall's own coordinates.</summary>
  public static Result Layout(FrameSpec spec, double u0, double u1,
    System.Func<double, double> top, System.Collections.Generic.IReadOnlyList<double> bends,
    double y0, double y1, System.Collections.Generic.IReadOnlyList<Hole> holes, double origin,
    System.Collections.Generic.IReadOnlyList<Junction>? junctions = null,
    StudEdits? edits = null)
  {
    var members = new System.Collections.Generic.List<Member>();
    var warnings = new System.Collections.Generic.List<string>();
    // Every opening, keyed by id, with its rule, its span along the wall, and its sill and top.
    var rules = new System.Collections.Generic.Dictionary<string, (OpeningRule Rule, double Span0,
      double Span1, double Sill, double Top)>();

    var (t, depth) = spec.Stud;
    var stud = spec.StudSection;
    // A core within 3 mm of the stud depth raises no warning.
    if (Math.Abs(y1 - y0 - depth) > 0.003)
      warnings.Add($"The core is {Math.Round((y1 - y0) * 1000)} mm thick and the studs {Math.Round(depth * 1000)} mm deep.");

    // The top of the bottom plates, where the studs stand.
    var eBot = spec.BottomPlates * t;

    // Every opening's rough opening with its gaps added. Each carries its rule (its own, or the
    // spec's rule for its width) and the span its jacks and kings take, ordered along the wall.
    var ros = holes.Select(h =>
    {
      var a = h.Along - h.Width / 2 - spec.GapSide;
      var b = h.Along + h.Width / 2 + spec.GapSide;
      // A door's rough opening starts at its sill without the bottom gap. A window's starts
      // GapBottom lower.
      var s = h.Door ? h.Sill : h.Sill - spec.GapBottom;
      var e = h.Sill + h.Height + spec.GapTop;
      var hr = h.Own ?? spec.RuleFor(b - a);
      // In a wall that carries nothing, an opening without a rule of its own takes a header of
      // the plain stud section.
      if (!spec.LoadBearing && h.Own is null)
        hr = hr with { Header = new("none", stud, 1) };
      // The stored sill is the raw value, which may be below 0. The tuple below clamps it at 0.
      rules[h.Id] = (hr, a, b, s, e);
      // Span0 and Span1 include jacks and kings. They are used to group openings into runs and to
      // check distance from the wall's ends.
      return (h, A: a, B: b, Sill: Math.Max(0, s), Top: e, hr,
        Span0: a - (hr.Jacks + hr.Kings) * t, Span1: b + (hr.Jacks + hr.Kings) * t);
    }).OrderBy(o => o.A).ToList();
    // Openings whose framings stand closer than MinPier share one run: one header over them all
    // and one set of kings at its ends.
    var runs = new System.Collections.Generic.List<System.Collections.Generic.List<int>>();
    for (var i = 0; i < ros.Count; i++)
    {
      // The openings are ordered by A, so each one is compared only with the last opening of the
      // current run.
      if (runs.Count > 0 && ros[i].Span0 - ros[runs[^1][^1]].Span1 < spec.MinPier)
      {
        runs[^1].Add(i);
        continue;
      }
      runs.Add([i]);
    }
    var margin = spec.EndStuds * t;
    foreach (var o in ros)
      if (o.Span0 < u0 + margin + spec.MinGap - 1e-9 || o.Span1 > u1 - margin - spec.MinGap + 1e-9)
        warnings.Add($"{o.h.Id}: too close to the wall's end for its king and jack studs.");
    // The bottom plates are cut out under doors and under openings that reach the floor.
    var framed = ros.Where(o => o.h.Door || o.Sill <= 1e-6)
      .Select(o => (o.A, o.B)).OrderBy(x => x.Item1).ToList();

    for (var p = 0; p < spec.BottomPlates; p++)
    {
      var from = u0;
      // The sentinel (u1, u1) lays the last piece up to the wall's end. Taking the Max of from and
      // c1 keeps overlapping cut-outs from moving the start backwards.
      foreach (var (c0, c1) in framed.Append((u1, u1)))
      {
        var to = Math.Min(c0, u1);
        // A piece of plate shorter than 1 cm is not laid.
        if (to - from > 0.01) Lay("plate", Rect(from, to, p * t, (p + 1) * t), stud);
        from = Math.Max(from, c1);
      }
    }
    // The top plates follow the top, running straight between its bends.
    var steps = new System.Collections.Generic.List<double> { u0 };
    steps.AddRange(bends.Where(b => b > u0 + 1e-6 && b < u1 - 1e-6).OrderBy(b => b));
    steps.Add(u1);
    for (var id = 0; id < spec.TopPlates; id++)
      for (var i = 0; i + 1 < steps.Count; i++)
      {
        var x0 = steps[i];
        var x1 = steps[i + 1];
        // Each top plate is a quadrilateral under the top line between two bends, so it follows a
        // rake. The id-th plate lies id stud thicknesses below the top.
        Lay("plate", [
          (x0, top(x0) - (id + 1) * t), (x1, top(x1) - (id + 1) * t),
          (x1, top(x1) - id * t), (x0, top(x0) - id * t)
        ], stud);
      }
    // The end studs: EndStuds of them at each end of the stretch.
    for (var lo = 0; lo < spec.EndStuds; lo++)
    {
      // An end stud's height is taken at its own centre, so under a raked top each stud of the
      // pack ends at a different height.
      Lay("end", Rect(u0 + lo * t, u0 + (lo + 1) * t, eBot, Below(u0 + (lo + .5) * t)), stud);
      Lay("end", Rect(u1 - (lo + 1) * t, u1 - lo * t, eBot, Below(u1 - (lo + .5) * t)), stud);
    }

    // The stretches the joints take, which no grid stud may stand in.
    var allBacked = new System.Collections.Generic.List<(double U0, double U1)>();
    foreach (var j in junctions ?? [])
    {
      // The band one stud thick at the y0 or y1 face, used for blocking and California corners
      // that do not fill the full core depth.
      var clear = j.Left ? (y1 - t, y1) : (y0, y0 + t);
      if (j.Corner)
      {
        var edge = j.Inward > 0 ? j.U1 : j.U0;
        if (spec.Corner == "three")
        {
          // A three-stud corner adds one stud just beyond the joint, on the Inward side of it.
          var (from, to) = j.Inward > 0 ? (edge, edge + t) : (edge - t, edge);
          Lay("corner", Rect(from, to, eBot, Below((from + to) / 2)), stud);
          allBacked.Add((Math.Min(from, j.U0), Math.Max(to, j.U1)));
        }
        else if (spec.Corner == "california")
        {
          // A California corner stud is the stud depth wide along the wall and one stud thick at
          // one face, so it is laid flat.
          var (from, to) = j.Inward > 0 ? (edge, edge + depth) : (edge - depth, edge);
          Lay("corner", Rect(from, to, eBot, Below((from + to) / 2)), stud,
            null, clear.Item1, clear.Item2);
          allBacked.Add((Math.Min(from, j.U0), Math.Max(to, j.U1)));
        }
        else
          // Any other corner lays nothing of its own; its stretch is only kept free.
          allBacked.Add((j.U0, j.U1));
        continue;
      }
      var (c0, c1) = (j.U0, j.U0 + t);
      var (d0, d1) = (j.U1 - t, j.U1);
      // A ladder tee moves the backers just outside the joint's stretch instead of just inside it.
      if (spec.Tee == "ladder")
      {
        c0 = j.U0 - t;
        c1 = j.U0;
        d0 = j.U1;
        d1 = j.U1 + t;
      }
      Lay("backer", Rect(c0, c1, eBot, Below((c0 + c1) / 2)), stud);
      Lay("backer", Rect(d0, d1, eBot, Below((d0 + d1) / 2)), stud);
      if (spec.Tee == "ladder")
        for (var z = eBot + .6; z < Math.Min(Below(c1), Below(d0)) - t; z += .6)
          Lay("blocking", Rect(c1, d0, z, z + t), stud, null, clear.Item1, clear.Item2);
      allBacked.Add((c0, d1));
    }

    var uppers = new System.Collections.Generic.List<double>();
    if (spec.Spacing > 0)
    {
      var g = origin + Math.Ceiling((u0 - origin) / spec.Spacing) * spec.Spacing;
      // Unlike the panel cut grid, this grid uses <=, so a point at u1 is kept. The end-margin
      // test below drops it.
      while (g <= u1 + 1e-9) { uppers.Add(g); g += spec.Spacing; }
    }
    // Every opening's jacks, king studs, header and sill are laid per run. A run's openings share
    // one header over their combined framing, with kings at its two ends. A stud on the regular
    // pitch that falls within a run gives way to cripples above the header and below each sill.
    var uncripple = new System.Collections.Generic.List<(double A, double B)>();
    foreach (var run in runs)
    {
      var (first, last) = (ros[run[0]], ros[run[^1]]);
      var (kings0, kings1) = (first.hr.Kings, last.hr.Kings);
      var jacks = run.Select(i => ros[i].hr.Jacks).ToList();
      var span0 = first.A - first.hr.Jacks * t;
      var span1 = last.B + last.hr.Jacks * t;
      // A run takes the rule of its widest-ruled opening. In a wall that carries load, a run of
      // several openings with no rules of their own takes the rule for its whole span.
      var applied = spec.Openings.Length == 0 ? first.hr
        : run.Select(i => ros[i].hr).MaxBy(r => r.MaxWidth)!;
      if (run.Count > 1 && run.All(i => ros[i].h.Own is null))
        applied = spec.LoadBearing ? spec.RuleFor(span1 - span0) : applied;
      var head = run.Max(i => ros[i].Top);
      // If the section size cannot be read, the header is taken as one stud thick and 0.195 deep.
      var (thick, deep) = FrameSpec.Size(applied.Header.Section, (t, 0.195));
      var flat = applied.Header.Kind == "none";
      // A header of kind "none" is laid flat, so its depth up the wall is its thickness.
      var headerDepth = flat ? thick : deep;
      var room = Math.Min(Below(span0), Below(span1)) - head;
      if (room < headerDepth - 1e-6)
      {
        warnings.Add($"{first.h.Id}: the header ({Math.Round(headerDepth * 1000)} mm) "
          + $"does not fit under the top plate ({Math.Round(Math.Max(0, room) * 1000)} mm).");
        // A header that does not fit is cut down to the room left. With no room at all, the next
        // check leaves it out.
        headerDepth = Math.Max(0, room);
      }
      var headerId = first.h.Id;
      if (headerDepth > 0.005)
      {
        if (flat)
          Lay("header", Rect(span0, span1, head, head + headerDepth), applied.Header.Section, headerId);
        else
        {
          var plies = Math.Max(1, applied.Header.Plies);
          var stack = plies * thick;
          if (stack > y1 - y0 + 1e-6)
            warnings.Add($"{first.h.Id}: {plies} × {Math.Round(thick * 1000)} mm of header is wider than the core.");
          // The plies are centred in the core, one thickness apart.
          var clearZ = (y0 + y1) / 2 - stack / 2;
          for (var ply = 0; ply < plies; ply++)
            Lay("header", Rect(span0, span1, head, head + headerDepth), applied.Header.Section,
              headerId, clearZ + ply * thick, clearZ + (ply + 1) * thick);
        }
      }
      var underside = head + headerDepth;
      for (var k = 0; k < kings0; k++)
      {
        var x0 = span0 - (k + 1) * t;
        Lay("king", Rect(x0, x0 + t, eBot, Below(x0 + t / 2)), stud, headerId);
      }
      for (var k = 0; k < kings1; k++)
      {
        var x0 = span1 + k * t;
        Lay("king", Rect(x0, x0 + t, eBot, Below(x0 + t / 2)), stud, headerId);
      }
      // Every jack pair of the run is laid in one pass, so a jack standing where two meet is laid
      // once, not twice.
      var jackAt = new System.Collections.Generic.List<(double, double)>();
      for (var a = 0; a < run.Count; a++)
      {
        var o = ros[run[a]];
        if (jacks[a] > 0)
        {
          jackAt.Add((o.A - jacks[a] * t, o.A));
          jackAt.Add((o.B, o.B + jacks[a] * t));
        }
      }
      // Jacks of neighbouring openings that touch or overlap within 1e-6 merge into one stretch,
      // so a shared jack is laid once.
      jackAt = jackAt.OrderBy(x => x.Item1).Aggregate(new System.Collections.Generic.List<(double, double)>(),
        (acc, x) =>
        {
          if (acc.Count > 0 && x.Item1 <= acc[^1].Item2 + 1e-6)
            acc[^1] = (acc[^1].Item1, Math.Max(acc[^1].Item2, x.Item2));
          else
            acc.Add(x);
          return acc;
        });
      foreach (var (a0, a1) in jackAt)
      {
        var start = a0;
        while (start < a1 - 1e-6)
        {
          // Jacks stand on the bottom plates up to the header's bottom. The last jack of a stretch
          // is cut to fit when the stretch is not a whole number of studs wide.
          Lay("jack", Rect(start, Math.Min(a1, start + t), eBot, head), stud, headerId);
          start += t;
        }
      }
      // A grid stud counts as inside a run only if it clears the run's jack span by MinGap on both
      // sides.
      System.Func<double, bool> crowded = g => g - t / 2 > span0 + spec.MinGap && g + t / 2 < span1 - spec.MinGap;
      foreach (var gx in uppers.Where(crowded))
        if (Below(gx) - underside > 0.05)
          Lay("cripple", Rect(gx - t / 2, gx + t / 2, underside, Below(gx)), stud, headerId);
      foreach (var i in run)
      {
        var o = ros[i];
        // A door, or an opening at the level of the bottom plates, takes no sill and no cripples
        // under it.
        if (o.h.Door || o.Sill <= eBot + 1e-6) continue;
        var sillFoot = o.Sill - o.hr.Sill * t;
        for (var s = 0; s < o.hr.Sill; s++)
          Lay("sill", Rect(o.A, o.B, o.Sill - (s + 1) * t, o.Sill - s * t), stud, o.h.Id);
        foreach (var gx in uppers.Where(g => g - t / 2 > o.A + spec.MinGap && g + t / 2 < o.B - spec.MinGap))
          if (sillFoot - eBot > 0.05)
            Lay("cripple", Rect(gx - t / 2, gx + t / 2, eBot, sillFoot), stud, o.h.Id);
      }
      // No grid stud stands in this zone. It covers the kings as well, plus MinGap on each side.
      uncripple.Add((span0 - kings0 * t - spec.MinGap, span1 + kings1 * t + spec.MinGap));
    }
    foreach (var g in uppers)
    {
      var gx0 = g - t / 2;
      var gx1 = gx0 + t;
      // Grid studs too close to the end studs are skipped. This also drops the grid point at u1.
      if (gx0 < u0 + margin + spec.MinGap || gx1 > u1 - margin - spec.MinGap)
        continue;
      // A stud on the pitch that would stand where an opening's framing or a joint's members do
      // is left out of the wall.
      if (uncripple.Any(z => gx1 > z.A && gx0 < z.B) || allBacked.Any(z => gx1 > z.U0 - spec.MinGap && gx0 < z.U1 + spec.MinGap))
        continue;
      // A stud removed by hand is left out: any removal within half a stud of it counts.
      if (edits is not null && edits.Remove.Any(r => Math.Abs(r - g) < t / 2)) continue;
      Lay("stud", Rect(gx0, gx1, eBot, Below(g)), stud);
    }
    // A stud added by hand stands at its own position and is laid again each time the wall is laid
    // out. It is refused where it would stand on another upright member or inside an opening's
    // framing.
    foreach (var a in edits?.Add ?? [])
    {
      var (a0, a1) = (a - t / 2, a + t / 2);
      // An added stud outside this stretch is skipped without a warning. Panelize passes each
      // panel the whole edit list.
      if (a < u0 || a > u1) continue;
      // This check runs against the members laid so far. Noggins come after it and do not block an
      // added stud.
      if (a0 < u0 + margin - 1e-9 || a1 > u1 - margin + 1e-9
        || uncripple.Any(z => a1 > z.A + spec.MinGap && a0 < z.B - spec.MinGap)
        || members.Any(m => m.Upright && a1 > m.U0 + 1e-6 && a0 < m.U1 - 1e-6))
      {
        warnings.Add($"The stud added at {Math.Round(a * 1000)} mm stands on another member or an opening's framing: left out.");
        continue;
      }
      Lay("stud", Rect(a0, a1, eBot, Below(a)), stud);
    }
    // A noggin goes at each of the spec's heights, between neighbouring upright members at the
    // y0 face. It is left out where a member other than a plate already crosses that height,
    // inside an opening, and above the top plates.
    foreach (var z in spec.Noggins)
    {
      // Only uprights reaching the y0 face count. This leaves out a California corner stud laid at
      // the y1 face. Distinct drops the duplicates where plies or jacks share an extent.
      var band = members.Where(m => m.Upright && m.Z0 < z - t / 2 && m.Z1 > z + t / 2
        && m.Y0 <= y0 + 1e-9).Select(m => (m.U0, m.U1)).Distinct().OrderBy(x => x.U0).ToList();
      for (var i = 0; i + 1 < band.Count; i++)
      {
        var (_, a) = band[i];
        var b = band[i + 1].U0;
        // A gap under 2 cm between uprights gets no noggin.
        if (b - a < 0.02) continue;
        var mid = (a + b) / 2;
        if (members.Any(m => !m.Upright && m.Role != "plate"
            && m.U0 < mid && m.U1 > mid && m.Z0 < z + t && m.Z1 > z - t))
          continue;
        // The noggin is tested at the middle of the bay only.
        if (ros.Any(o => o.A < mid && o.B > mid && o.Sill < z && o.Top > z))
          continue;
        if (z + t / 2 > Below(mid))
          continue;
        Lay("noggin", Rect(a, b, z - t / 2, z + t / 2), stud);
      }
    }
    // The cavities are bounded by every member but the plates and blocking, and by every opening.
    var horizontals = members.Where(m => m.Role is not ("plate" or "blocking"))
      .Select(m => (m.U0, m.U1, m.Z0, m.Z1)).Concat(ros.Select(o => (o.A, o.B, o.Sill, o.Top)))
      .ToList();
    // The cuts include the top's bends, so a cavity under a raked top is straight between its two
    // end heights.
    var cuts = horizontals.SelectMany(s => new[] { s.Item1, s.Item2 }).Append(u0).Append(u1)
      .Where(u => u >= u0 - 1e-9 && u <= u1 + 1e-9).Concat(steps).Distinct().OrderBy(u => u).ToList();
    var cavities = new System.Collections.Generic.List<Cavity>();
    for (var i = 0; i + 1 < cuts.Count; i++)
    {
      var (a, b) = (cuts[i], cuts[i + 1]);
      if (b - a < 0.005) continue;
      var mid = (a + b) / 2;
      var stack = horizontals.Where(o => o.Item1 < mid && o.Item2 > mid)
        .Select(o => (o.Item3, o.Item4)).OrderBy(o => o.Item1).ToList();
      var from = eBot;
      var (z0, z1) = (Below(a), Below(b));
      foreach (var (o0, o1) in stack.Append((double.PositiveInfinity, double.PositiveInfinity)))
      {
        // A cavity stops at the next obstruction or at the lower of the two top heights, whichever
        // comes first.
        var p = Math.Min(o0, Math.Min(z0, z1));
        if (double.IsPositiveInfinity(o0))
        {
          // The topmost cavity takes the sloped top as its lid, with Z1Left and Z1Right differing.
          if (Math.Min(z0, z1) - from <= .01) break;
          cavities.Add(new(a, b, from, z0, z1));
          break;
        }
        if (p - from > .01) cavities.Add(new(a, b, from, p, p));
        // Max keeps stacked obstructions that overlap from lowering the next cavity's floor.
        from = Math.Max(from, o1);
      }
    }
    return new(members, cavities, warnings, rules);

    void Lay(string role, System.Collections.Generic.List<(double, double)> face, string section,
      string? opening = null, double? ya = null, double? yb = null) =>
      members.Add(new(role, face, ya ?? y0, yb ?? y1, section, opening));

    // The underside of the top plates at a point along the wall.
    double Below(double u) => top(u) - spec.TopPlates * t;
  }

  /// <summary>Studs added and removed by hand, stored on the wall under <see cref="Key"/> as
  /// positions along it. <see cref="Slice"/> takes those inside a stretch, measured from its start.</summary>
  public sealed record StudEdits(System.Collections.Generic.IReadOnlyList<double> Add,
    System.Collections.Generic.IReadOnlyList<double> Remove)
  {
    public const string Key = "frameStuds";
    public bool Empty => Add.Count == 0 && Remove.Count == 0;

    /// <summary>
    /// A wall without the key yields null rather than an error, because From accepts null.
    /// </summary>
    public static StudEdits? Of(Zensaren.Model.Entity wall) => From(wall.Attrs[Key]);

    public static StudEdits? From(System.Text.Json.Nodes.JsonNode? n)
    {
      // Anything but a JSON object means no edits. An empty list also gives null, so callers need
      // to check for null only.
      if (n is not System.Text.Json.Nodes.JsonObject o) return null;
      var e = new StudEdits(Nums(o["add"]), Nums(o["remove"]));
      return e.Empty ? null : e;
    }

    public System.Text.Json.Nodes.JsonObject ToJson() => new()
    {
      ["add"] = new System.Text.Json.Nodes.JsonArray(Add.Order().Select(u => System.Text.Json.Nodes.JsonValue.Create(
        Math.Round(u, 4))).ToArray()),
      ["remove"] = new System.Text.Json.Nodes.JsonArray(Remove.Order().Select(u =>
        System.Text.Json.Nodes.JsonValue.Create(Math.Round(u, 4))).ToArray())
    };

    public StudEdits? Slice(double s0, double s1)
    {
      // The bounds are exclusive, and positions are made relative to s0 to match a stretch laid
      // out from 0.
      var e = new StudEdits([.. Add.Where(u => u > s0 && u < s1).Select(u => u - s0)],
        [.. Remove.Where(u => u > s0 && u < s1).Select(u => u - s0)]);
      return e is null || e.Empty ? null : e;
    }

    internal static System.Collections.Generic.List<double> Nums(
      System.Text.Json.Nodes.JsonNode? x) => x is System.Text.Json.Nodes.JsonArray a
      ? [.. a.Select(Zensaren.Model.Json.Number).OfType<double>().Where(double.IsFinite)] : [];
  }

  /// <summary>A void of the laid-out wall, to be filled with insulation. It runs from
  /// <paramref name="U0"/> to <paramref name="U1"/> along the wall and from <paramref name="Z0"/> up
  /// to the underside of whatever lies over it. <paramref name="Z1Left"/> and
  /// <paramref name="Z1Right"/> give that underside at its two ends, which differ under a raked
  /// top.</summary>
  public sealed record Cavity(double U0, double U1, double Z0, double Z1Left, double Z1Right);
}
