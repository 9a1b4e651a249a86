using System.Text.Json.Nodes;

namespace Zensaren.Architecture;

/// <summary>Structural opening checks.</summary>
public static class Lintels {
  const double Eps = 1e-9;

  /// <summary>Standard 1.0-4.0 m concrete beam lengths in 0.25 m steps.</summary>
  public static readonly double[] PrecastLengths = [.. Enumerable.Range(0, 13).Select(i => 1.0 + i * 0.25)];

  /// <summary>Invalid lintel settings.</summary>
  public static IReadOnlyList<string> Problems(LintelRule r) {
    var issues = new List<string>();
    if (r.Mode is not ("none" or "cast" or "precast")) issues.Add("unknown lintel mode");
    // The negated comparisons also reject NaN.
    if (!(r.Bearing >= 0)) issues.Add("the bearing must be zero or more");
    if (!(r.Height > 0)) issues.Add("the lintel height must be positive");
    if (r.BearingEnd is { } be && !(be >= 0)) issues.Add("the end bearing must be zero or more");
    if (r.Width is { } w && !(w > 0)) issues.Add("the lintel width must be positive");
    if (r.Pieces is { } pieces && pieces is < 1 or > 6) issues.Add("pieces must be 1 to 6");
    if (r.Product is { } p && !(p.Width > 0 && p.Height > 0
        && (p.Lengths is { Length: > 0 } || r.BeamType is not null) && p.Lengths!.All(l => l > 0)))
      issues.Add("the product needs a section and at least one length");
    return issues;
  }

  /// <summary>Smallest standard beam over the whole stated lintel bearing need.</summary>
  public static double PrecastLength(double need) =>
    PrecastLengths.Cast<double?>().FirstOrDefault(l => l >= need - Eps)
      ?? Math.Ceiling(need / 0.25 - Eps) * 0.25;

  /// <summary>Smallest declared product length for a need.</summary>
  public static double? ProductLength(LintelProduct p, double need) =>
    p.Lengths.Length == 0
      ? need
      : p.Lengths.OrderBy(x => x).Cast<double?>().FirstOrDefault(l => l >= need - Eps);

  static double BarArea(double d) => Math.PI * d * d / 4;

  const double SteelKgM3 = 7850;

  /// <summary>Mass in kg of a reinforcement over the bearing length.</summary>
  public static double ReinforcementMass(LintelReinforcement? r, double length, double width,
    double height) {
    if (r is null) return 0;
    double area = 0;
    foreach (var b in new[] { r.Top, r.Bottom })
      if (b is not null && b.Count > 0 && b.Diameter > 0) area += b.Count * BarArea(b.Diameter) * length;
    if (r.Stirrups is { } s && s.Diameter > 0 && s.Spacing > 0) {
      double cover = r.Cover ?? 0.025;
      // The stirrup loop runs inside the cover on both faces, and each side is floored at zero
      // when the cover exceeds the section.
      double perimeter = 2 * (Math.Max(0, width - 2 * cover) + Math.Max(0, height - 2 * cover));
      // The stirrup count includes both ends. A 1.0 m length at 0.2 m spacing gives 6 stirrups,
      // and Eps keeps an exact multiple from losing one to rounding.
      area += (Math.Floor(length / s.Spacing + Eps) + 1) * perimeter * BarArea(s.Diameter);
    }
    return area * SteelKgM3;
  }

  /// <summary>Lintel wall segments in plan.</summary>
  public static List<(double A, double B)> Slices(LintelRule? rule, double yMin, double yMax,
    bool outerAtMin) {
    double thickness = yMax - yMin;
    double stacked = rule?.Mode == "precast" && rule.Product is { } p
      ? p.Width * (rule.Pieces ?? 1) : rule?.Width ?? thickness;
    double width = Math.Min(thickness, stacked);
    // The lintel is centred by default. Outer or inner placement pushes it against the matching
    // wall face.
    double y0 = yMin + (thickness - width) / 2;
    if (rule?.Placement == "outer") y0 = outerAtMin ? yMin : yMax - width;
    if (rule?.Placement == "inner") y0 = outerAtMin ? yMax - width : yMin;
    int n = Math.Max(1, rule?.Pieces ?? 1);
    // The width is split into equal strips, one per piece. For example, 0.3 m in 3 pieces gives
    // strips of 0.1 m.
    return [.. Enumerable.Range(0, n).Select(i => (y0 + width * i / n, y0 + width * (i + 1) / n))];
  }

  /// <summary>One opening's rule, or null for the no-lintel case.</summary>
  static LintelRule? RuleFor(LintelOpening o, LintelRule? wall) {
    var rule = o.NoLintel ? null : (o.Rule ?? wall);
    return rule is not null && rule.Mode != "none" ? rule : null;
  }

  /// <summary>The range a lintel bridges over one placed opening: its width along the wall and its
  /// height up from the wall's base, with the rule its joinery names; none where the joinery says none.</summary>
  public static LintelOpening Of(Zensaren.Model.IModelView m, Openings.Placed o) {
    var own = o.Spec?.Lintel;
    return new(o.Opening.Id, o.Along - o.Width / 2, o.Along + o.Width / 2, o.Sill, o.Sill + o.Height,
      own is not null && own.Mode != "none" ? own.Resolve(m) : null, own?.Mode == "none");
  }

  /// <summary>Lintels needed over one wall's openings.</summary>
  public static List<Lintel> ForWall(IReadOnlyList<LintelOpening> openings,
      IReadOnlyList<ZoneBand> bands, LintelRule? wallRule,
      (double ChainStart, double ChainEnd, double WallHeight) wall) {
    var ring = bands.FirstOrDefault(b => b.Zone.Role == "ringBeam");
    // openings whose required rule actually applies, left to right
    var chain = openings.Select(o => (o, Rule: RuleFor(o, wallRule)))
      .Where(w => w.Rule is not null
        && w.o.X1 - w.o.X0 >= w.Rule.MinWidth.GetValueOrDefault() - Eps
        && w.o.Z1 < wall.WallHeight - Eps)
      .OrderBy(w => w.o.X0).ToList();
    var chains = new List<(LintelRule Rule, List<LintelOpening> Chain)>();
    foreach (var (o, rule) in chain) {
      var last = chains.Count > 0 ? chains[^1] : default;
      var prev = last.Chain?.LastOrDefault();
      // the chain only joins with the same rule and head height when the gap does not exceed both bearings
      if (prev is not null && last.Rule is not null
          && last.Rule.ToJson().ToJsonString() == rule.ToJson().ToJsonString()
          && Math.Abs(prev.Z1 - o.Z1) <= 1e-6
          && o.X0 - prev.X1 <= rule.Bearing + rule.EndBearing + Eps) last.Chain.Add(o);
      else chains.Add((rule, [o]));
    }
    var result = new List<Lintel>();
    foreach (var (rule, ch) in chains) {
      var top = ch[0].Z1;
      double a = ch[0].X0, b = ch.Max(g => g.X1);
      string key = string.Join("+", ch.Select(g => g.Key));
      // a ring beam starting within one lintel height above the head replaces the lintel; a gap below it gets a downstand
      if (ring is not null && ring.Z0 - top < rule.LintelHeight - Eps) {
        if (ring.Z0 - top > Eps) {
          // The downstand span is trimmed to the chain limits, but its recorded length is the
          // unclamped bearing span.
          var (a0, a1) = Clamp(a - rule.Bearing, b + rule.EndBearing, wall);
          result.Add(new(key, "downstand", false, b - a + rule.Bearing + rule.EndBearing, a0, a1,
            top, ring.Z0));
        }
        continue;
      }
      double basic = b - a + rule.Bearing + rule.EndBearing;
      // a declared product must supply a length; never cut one down
      double? sized = rule.Mode == "precast" && rule.Product is { } p ? ProductLength(p, basic) : null;
      // Precast without a product rounds up to a standard length. A product with no fitting length
      // keeps the basic length and is flagged as not sized.
      double len = rule.Mode != "precast" ? basic
        : rule.Product is not null ? sized.GetValueOrDefault(basic) : PrecastLength(basic);
      // The beam is centred on the bearing span, so with unequal bearings the extra length splits
      // evenly. For example, a 1.0 m gap with 0.2 and 0.1 bearings has a basic length of 1.3 m,
      // and a rounded 1.5 m beam gains 0.1 m on each side.
      double mid = (a - rule.Bearing + b + rule.EndBearing) / 2;
      // The lintel top never rises above the wall height.
      double top2 = Math.Min(top + rule.LintelHeight, wall.WallHeight);
      var (x0, x1) = Clamp(mid - len / 2, mid + len / 2, wall);
      result.Add(new(key, "lintel", rule.Mode == "precast", len, x0, x1, top, top2, rule,
        rule.Product is null || rule.Mode != "precast" || sized.HasValue));
    }
    return result;
  }

  static (double, double) Clamp(double x0, double x1,
      (double ChainStart, double ChainEnd, double WallHeight) wall) =>
    (Math.Max(x0, wall.ChainStart), Math.Min(x1, wall.ChainEnd));
}
