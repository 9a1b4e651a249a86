using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>Where a bar is placed in concrete, and what those bars look like in a drawing.</summary>
public static class Rebar3D {
  /// <summary><c>n</c> positions spread across the host's cover band; a single bar sits mid-way.</summary>
  public static List<double> Spread(int n, double lo, double hi) =>
    n > 0 ? n == 1 ? [(lo + hi) / 2] : [.. Enumerable.Range(0, n).Select(i => lo + (hi - lo) * i / (n - 1))] : [];

  static readonly HashSet<string> Hosts = ["IfcBeam", "IfcColumn", "IfcWall", "IfcFooting", "IfcSlab", "IfcStair"];

  /// <summary>The placed parts that form the member proper. A stair is taken by its flights, landings and winders
  /// alone; every other host by all of its parts.</summary>
  public static IEnumerable<GeometryPart> Body(Entity host, ElementGeometry g) => host.Class != "IfcStair" ? g.Parts :
    g.Parts.Where(p => (p.Key ?? "").Split(':')[0] is "flight" or "landing" or "winders");

  /// <summary>The element a 2D point lies on in the view the command is drawn in; <c>null</c> when it falls on none.</summary>
  public static string? HostAt(ICommandContext ctx, Entity view, Vec2 at) {
    var (render, spec, _) = Views.Generate(ctx.Query, view);
    if (render is null || spec is null) return null;
    // A cut face under the point names its element outright.
    foreach (var p in render.Cuts)
      if (p.Loops.Count > 0 && Polygon2.Inside([.. p.Loops.Select(l => l.ToArray())], at)
        && ctx.Model.Get(p.Element) is { } e && Hosts.Contains(e.Class)) return p.Element;
    // When no cut face holds the point, members seen in the view are matched by their 2D extent
    // instead.
    string? best = null;
    var a = double.PositiveInfinity;
    foreach (var e in ctx.Model.Entities) {
      if (!Hosts.Contains(e.Class)) continue;
      var g = ctx.Query.Geometry(e.Id);
      if (g?.Parts is not { Count: > 0 }) continue;
      var points = Body(e, g).SelectMany(p => p.Solid.Vertices).ToList();
      // A member with any vertex more than a micrometre behind the view plane is not a candidate.
      if (points.Count == 0 || points.Min(spec.Frame.Depth) < -1E-6) continue;
      var l = points.Min(p => spec.Frame.Map(p).X); var r = points.Max(p => spec.Frame.Map(p).X);
      var y0 = points.Min(p => spec.Frame.Map(p).Y); var y1 = points.Max(p => spec.Frame.Map(p).Y);
      // Only the member's bounding box in view coordinates is tested, not its outline.
      if (at.X < l || at.X > r || at.Y < y0 || at.Y > y1) continue;
      var area = (r - l) * (y1 - y0);
      // When bounding boxes overlap, the smallest one wins, so a beam inside a slab's extent is
      // picked over the slab.
      if (area < a) { a = area; best = e.Id; }
    }
    return best;
  }

  /// <summary>The frame of the view the bars are drawn in; <c>null</c> when there is no view, or it is an elevation
  /// or a 3D view.</summary>
  public static ViewFrame? FrameOf(IModelView m, IServices services, Entity? view) {
    var kind = view is null ? "" : view.Str("kind") ?? "";
    return view is null || kind is ("elevation" or "3d") ? null : Views.Spec(m, view, [], services).Spec?.Frame;
  }

  /// <summary>Where each bar of the stack lies along the view, in metres: down the measured member's own section
  /// when there is one, else out from its line.</summary>
  public static List<double> Depths(IModelView m, Func<string, ElementGeometry?>? geometry, Entity e, ViewFrame? frame, RebarSettings st) {
    var across = Across.Of(e);
    if (across is null) return [0];
    // In cover mode the stack is spread over the host's own depth, inside its cover.
    if (across.Mode == "cover" && e.Str("host") is { } hostId && m.Get(hostId) is { } host
      && geometry?.Invoke(hostId) is { Parts: { Count: > 0 } } g) {
      // The frame is not null on this path, because Bars returns before this point when the frame
      // is null.
      var ds = Body(host, g).SelectMany(p => p.Solid.Vertices).Select(frame!.Depth).ToList();
      var stirrup = TypeStirrups.SpecOf(m, host);
      var d = e.NumOrNull("diameter") ?? .012;
      // Cover is measured to the bar's centre: the clear cover, plus the stirrup's diameter when
      // stirrups are enabled, plus half the bar. For example, 0.03 + 0.008 + 0.006 gives 0.044 m.
      var cover = (stirrup?.Cover ?? st.Cover) + ((stirrup is { Enabled: true } s) ? s.Diameter : 0) + d / 2;
      // The band runs from the host's shallowest vertex plus the cover to its deepest vertex minus
      // the cover. If the host is thinner than twice the cover, the band is empty, and the stack
      // falls back to stepping about the offset.
      if (ds.Count > 0) { var lo = ds.Min() + cover; var hi = ds.Max() - cover; if (hi >= lo) return Spread(across.Count, lo, hi); }
    }
    // The stack is centred on the offset. With 3 bars, a step of 0.05 and an offset of 0, the
    // depths are -0.05, 0 and 0.05. With an even count of 2, they are -0.025 and 0.025.
    return [.. Enumerable.Range(0, across.Count).Select(k => across.Offset + (k - (across.Count - 1) / 2d) * across.Step)];
  }

  /// <summary>Each bar of the set as a polyline in model space: the shape's segments placed at the bar's point and
  /// sampled like <see cref="RebarShapes.Chain"/>, repeated over the set's columns, rows and depths.</summary>
  public static List<Vec3[]> Bars(IModelView m, IServices services, Func<string, ElementGeometry?>? geometry, Entity e,
      RebarSettings st, Func<IReadOnlyList<Seg>, List<Vec2>>? sample = null, bool dotsAlong = false) {
    var v = Views.Find(m, e.Str("viewId") ?? "");
    var frame = FrameOf(m, services, v);
    if (frame is null) return [];
    var s = Rebars.SpecOf(e);
    var at = Rebars.At(e);
    List<Vec2> vertices;
    if (s.Shape == "dot") vertices = [at];
    else {
      vertices = (sample ?? RebarShapes.Chain)([.. RebarShapes.Segments(s).Select(x => RebarShapes.Place(s, at, x))]);
    }
    if (vertices.Count == 0) return [];
    // A dot drawn along the view is a short bar, half its length to each side.
    var along0 = dotsAlong && s.Shape == "dot" ? s["length"] / 2 : 0;
    // The set repeats in columns and rows across the view.
    var (cols, pitchH, rows, pitchV) = Rebars.Array(e);
    var set = new List<Vec3[]>();
    foreach (var depth in Depths(m, geometry, e, frame, st))
      for (int col = 0; col < cols; col++)
        for (int row = 0; row < rows; row++) {
          Vec3 Along(Vec2 p, double along) => frame!.Origin + frame.Right * (p.X + col * pitchH)
            + frame.Up * (p.Y + row * pitchV) + frame.Dir * (depth + along);
          // A dot drawn along the view becomes a two-point bar centred on its depth. Otherwise the
          // sampled polyline is shifted by the column and row pitch.
          set.Add(along0 > 0 ? [Along(vertices[0], -along0), Along(vertices[0], along0)] : [.. vertices.Select(p => Along(p, 0))]);
        }
    return set;
  }

  /// <summary>A copy of another bar set, which is not drawn again.</summary>
  public static bool IsCopy(Entity e) => e.Str("original") is not null;

  // Whether a view shows projected bars, how deep a section looks, and whether the view is a plan.
  public static bool Shows(ViewContext c, out double limit, out bool plan) {
    var kind = c.View.Str("kind") ?? "plan"; plan = kind == "plan";
    // A section looks as deep as its own depth. Failing that, an across-section looks as deep as
    // its margin, 0.5 m by default. Any other section is unlimited.
    var limit2 = kind == "section" ? c.View.NumOrNull("depth") ?? (Zensaren.Platform.AcrossSections.Is(c.View) ? c.View.NumOrNull("margin") ?? .5 : double.PositiveInfinity) : double.PositiveInfinity;
    limit = limit2;
    return kind is "plan" or "elevation" or "section"
      && (kind is not ("plan" or "elevation") || string.Equals(c.View.Str("discipline"), "Structure", StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>Where each bar of the set shows in the view: outside a plan, a dot where a segment pierces the view
  /// plane, else a line for a segment reaching into the view's depth; in a plan every segment is a line. A segment
  /// seen end-on is a dot.</summary>
  public static (List<Vec2> Dots, List<(Vec2 P, Vec2 Q)> Lines) Project(ViewContext c, IEnumerable<Vec3[]> bars, double limit, bool plan) {
    var dots = new List<Vec2>(); var lines = new List<(Vec2 P, Vec2 Q)>();
    foreach (var b in bars)
      for (int k = 0; k + 1 < b.Length; k++) {
        var p = b[k]; var q = b[k + 1];
        var dp = c.Frame.Depth(p); var dq = c.Frame.Depth(q);
        // Outside a plan, a segment crossing the view plane shows as the dot where it pierces it.
        if (!plan && dp < -1E-9 != dq < -1E-9 && Math.Abs(dq - dp) > 1E-12) {
          // Linear interpolation to the plane, where depth is zero: with dp = 0.2 and dq = -0.3, t
          // = 0.2 / 0.5 = 0.4, so the dot lies 40% of the way from p to q. The strict-sign test
          // above and the non-zero depth difference keep the divisor away from zero.
          var t = dp / (dp - dq);
          dots.Add(c.Map(p + (q - p) * t));
        }
        else if (plan || !(dp < -1E-9 || dp > limit + 1E-9) || !(dq < -1E-9 || dq > limit + 1E-9)) {
          var a = c.Map(p); var z = c.Map(q);
          if ((z - a).Length < 1E-6) dots.Add(a); else lines.Add((a, z));
        }
      }
    return (dots, lines);
  }

  /// <summary>Draws projected bars: each dot a filled circle, each line a stroke of the bar's width. Returns the
  /// colour used.</summary>
  public static string Draw(ViewMark mk, ViewContext c, RebarSettings st, List<Vec2> dots,
      List<(Vec2 P, Vec2 Q)> lines, double d, string layer) {
    var col = st.ColorByDiameter ? RebarShapes.ColorOf(d) : "#000000";
    // The stroke width is the bar's diameter in millimetres divided by the view scale, never less
    // than 0.25. For example, a 0.012 m bar at scale 50 gives 0.24, which is raised to 0.25.
    var stroke = Math.Max(.25, d * 1000 / c.Scale); // the bar to scale, with a floor at small view scales
    foreach (var p in dots) {
      // The dot radius is half the bar's diameter, but never less than 0.6 of the view's
      // millimetre unit, so thin bars stay visible.
      var o = ViewMark.Circle(p, Math.Max(d / 2, .6 * c.Mm), 24);
      mk.Fills.Add(([o], col)); mk.Polyline(o, true, layer, .18, col);
    }
    foreach (var (p, q) in lines) mk.Line(p, q, layer, stroke, col);
    // Each dot is a snap point.
    mk.Snaps.AddRange(dots);
    return col;
  }

  /// <summary>Marks and label requests for the bars a plan, elevation or section shows.</summary>
  public static IEnumerable<ViewMark> Marks(ViewContext c, RebarSettings st, List<LabelRequest> labels,
      Func<Entity, bool>? hidden = null) {
    var m = c.Model;
    if (!Shows(c, out var limit, out var plan)) yield break;
    var hiddenLayers = (c.View.Attrs["hiddenLayers"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToHashSet() ?? [];
    var storey = c.View.Str("storeyId");
    // In a plan, a hosted bar shows in its host's storey; a bar without a host shows when it reaches into the
    // plan's range.
    var range = plan ? Views.Range(m, c.View) : null;
    foreach (var e in m.OfClass("ZensarenRebar")) {
      // Bars placed in this very view are skipped here, as are copies.
      if (e.Str("viewId") == c.View.Id || IsCopy(e)) continue;
      var s = Rebars.SpecOf(e);
      var layer = e.Str("layer") ?? RebarShapes.Def(s.Shape).Layer;
      if (hiddenLayers.Contains(layer) || hidden?.Invoke(e) == true) continue;
      var host = m.Get(e.Str("host") ?? "");
      if (host is not null && hidden?.Invoke(host) == true) continue;
      if (plan && host is not null && Spatial.StoreyOf(m, host.Id)?.Id != storey) continue;
      var bars = Bars(m, c.Services, c.Geometry, e, st);
      if (bars.Count == 0) continue;
      // An unhosted bar in a plan is kept only when some point of it lies within the plan's
      // depth-to-top range. An open end of the range counts as unbounded.
      if (plan && host is null && range is not null
        && !bars.Any(b => b.Any(p => p.Z >= (range.Depth ?? double.NegativeInfinity) - 1E-6 && p.Z <= (range.Top ?? double.PositiveInfinity) + 1E-6)))
        continue;
      var (dots, lines) = Project(c, bars, limit, plan);
      if (dots.Count == 0 && lines.Count == 0) continue;
      var mm = new ViewMark(e.Id + ":projection");
      var col = Draw(mm, c, st, dots, lines, s.Diameter, layer);
      var style = LabelStyle.Resolve("bars", st, null, RebarLabels.StyleOf(e));
      var text = style.Text(RebarLabels.FactsOf(e, s, st, Rebars.Pieces(e).ToString(CultureInfo.InvariantCulture)), st.Notation);
      // Each label request refers to the mark it annotates, together with the dots and lines the
      // label can attach to.
      labels.Add(new(mm, e.Id, "projection", style, text, Rebars.Mark(e), col, lines, dots, RebarLabels.AlongOf(lines), RebarLabels.PlacedOn(c.View, e.Id, "projection")) { MarkText = RebarMarks.TextOf(st, e) });
      yield return mm;
    }
  }

  /// <summary>How a stack of identical bars repeats down the view's depth: <c>Count</c> bars, spread inside the
  /// host's cover when <c>Mode</c> is "cover" and the host allows it, else <c>Step</c> apart about <c>Offset</c>.</summary>
  public sealed record Across(int Count, string Mode, double Step, double Offset = 0) {
    public const int MaxCount = 40;

    /// <summary>The JSON object a panel stores: the offset only when it is set.</summary>
    public JsonObject ToJson() {
      var o = new JsonObject { ["count"] = Count, ["mode"] = Mode, ["step"] = Math.Round(Step, 6) };
      // An offset within 1E-9 of zero is left out, so reading the object back gives the default of
      // 0.
      if (Math.Abs(Offset) > 1E-09) o["offset"] = Math.Round(Offset, 6);
      return o;
    }

    /// <summary>What a bar's placement says of the stack it is one of: <c>null</c> when the bar is alone.</summary>
    public static Across? Of(Entity e) {
      if (e.Attrs["across"] is not JsonObject o) return null;
      // The count is clamped to between 1 and MaxCount. Any mode other than "step" is read as
      // "cover". A missing step defaults to 0.05, and a missing offset to 0.
      return new((int)Math.Clamp(Json.Number(o["count"]) ?? 1, 1, MaxCount),
        (string?)o["mode"] == "step" ? "step" : "cover", Json.Number(o["step"]) ?? .05,
        Json.Number(o["offset"]) ?? 0);
    }
  }
}
