using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Drafting.Cad;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Drawing.Standards;
using static Zensaren.Platform.Args;

namespace Zensaren.Drafting
{
    /// <summary>
    /// The annotation kinds this module draws, each its own kind of dimension: `angular`,
    /// `radial`, `diameter`, `arc`, `slope`, `level`, `ordinate` and `coordinate` (a spot
    /// co-ordinate). `linear` and `aligned` are left to the measurement site.
    /// </summary>
    public static class DimensionKinds
    {
        public static readonly string[] Kinds =
            ["angular", "radial", "diameter", "arc", "slope", "level", "ordinate", "coordinate"];

        /// <summary>The co-ordinate systems a spot coordinate reads, in the order a form offers them —
        /// the map first, the project base point second, the plan's own origin last. The default is
        /// <c>map</c>, or <c>project</c> on a model that has no survey point.
        /// </summary>
        public static readonly string[] CoordinateSystems = ["map", "project", "internal"];

        /// <summary>The ways a slope is written.</summary>
        public static readonly string[] SlopeFormats = ["auto", "%", "deg", "ratio"];

        /// <summary>
        /// The two co-ordinates a <c>coordinate</c> dimension reads at a point, each formatted in
        /// <paramref name="unit"/>. <c>map</c> reads easting and northing where the project has a
        /// survey point and falls back to <c>project</c> otherwise; <c>project</c> reads from the
        /// project base point, <c>internal</c> from the plan's own origin.
        /// </summary>
        public static (string X, string Y) CoordinateText(IModelView m, Vec2 p, string system, string unit = "m")
        {
            // Metric figures always take three decimals with a point separator. For example,
            // 12.3456 becomes "12.346".
            string F(double v) => IsImperial(unit) ? FormatImperial(v, unit == "ft-in") : v.ToString("0.000", CultureInfo.InvariantCulture);
            switch (system)
            {
                case "map":   // the map grid (E east, N north), where the project has a survey point
                    if (Location.Survey(m) != null)
                    {
                        var (e, n) = GeoRef.ToMap(m, p);
                        return ("E " + F(e), "N " + F(n));
                    }
                    break;
                case "internal":
                    return ("X " + F(p.X), "Y " + F(p.Y));
            }
            // Reached for project, for map without a survey point, and for any unrecognised
            // system.
            var s = p - Location.Base(m).At;
            return ("X " + F(s.X), "Y " + F(s.Y));
        }

        static Vec2 P(JsonNode n) => PointOf(n);
        static JsonArray J(Vec2 p) => [p.X, p.Y];

        /// <summary>
        /// Whether the entity carries one of the kinds this module draws.
        /// </summary>
        public static bool IsKind(Entity dim)
        {
            var k = dim.Str("dimKind");
            return k != null && Kinds.Contains(k);
        }

        /// <summary>
        /// The circle or arc a dimension holds on, as its centre, its radius and the arc itself —
        /// <c>null</c> when it holds on none (no shape named, a dangling reference, or a shape that
        /// is neither).
        /// </summary>
        static (Vec2 C, double R, Arc A)? Round(IModelView m, Entity dim)
        {
            var s = dim.Str("shape");
            if (s == null) return null;
            // A dangling reference is given an empty entity in place of null, so ShapeOf is always
            // called with an entity.
            var e = m.Get(s) ?? new Entity("", "", "", []);
            return Drafts.ShapeOf(e) switch
            {
                Circle c => (c.C, c.R, null),
                Arc a => (a.C, a.R, a),
                _ => null
            };
        }

        /// <summary>
        /// What a dimension measures, and whether the value is a stale one (<c>Measured</c>: the
        /// shape it names is gone, or the elements an angle holds on no longer give one):
        /// <c>angular</c> the angle at <c>c</c> between the two rays (degrees in [0°, 360°), the
        /// reflex when <c>at</c> lies outside), <c>radial</c> the radius, <c>diameter</c> twice it,
        /// <c>arc</c> the arc length (radius times the swept angle), <c>slope</c> the difference in
        /// height over the difference in plan, <c>level</c> the stored elevation <c>z</c>, else the
        /// storey's elevation on a plan, else the point's height, <c>ordinate</c> the distance from
        /// <c>o</c> along the measured axis, and <c>coordinate</c> nothing. A radius or an arc
        /// length is read from the drafted shape named by <c>shape</c> when there is one, else
        /// from the dimension's own attributes. An <c>angular</c> dimension that holds on two
        /// elements reads its sides from them.
        /// </summary>
        public static (double Value, bool Measured) Measure(ViewContext c, IModelView m, Entity dim)
        {
            var kind = dim.Str("dimKind");
            var round = Round(m, dim);
            // The value is stale only when a shape is named but no longer resolves to a circle or
            // arc. A dimension with no shape is never stale on this count.
            var measured = dim.Str("shape") != null && round == null;
            var (cv, av, bv, atv) = (P(dim.Attrs["c"]), P(dim.Attrs["a"]), P(dim.Attrs["b"]), P(dim.Attrs["at"]));
            if (kind == "angular" && dim.Attrs["holds"] != null)
            {
                // Fresh held geometry replaces every stored anchor, including the label point used
                // for the reflex test.
                if (Held(m, dim) is (Vec2 c2, Vec2 a2, Vec2 b2, Vec2 t2)) { cv = c2; av = a2; bv = b2; atv = t2; }
                else measured = true;   // the elements are gone or parallel: the stored anchors stand in
            }
            switch (kind)
            {
                case "angular":
                    var u = av - cv; var w = bv - cv;
                    if (u.Length < 1e-9 || w.Length < 1e-9) return (0, measured);
                    // The angle between the sides from atan2 of cross and dot always falls in [0°,
                    // 180°]. For example, u = (1, 0) and w = (0, 1) give a cross of 1 and a dot of
                    // 0, so the angle is 90°.
                    var deg = Math.Abs(Math.Atan2(Vec2.Cross(u, w), Vec2.Dot(u, w))) * 180.0 / Math.PI;
                    var t = atv - cv;
                    // When the label anchor lies outside the smaller angle, the reflex is read
                    // instead, so 90° becomes 270°. An anchor on the vertex itself leaves the
                    // smaller angle.
                    if (t.Length > 1e-9 && !Between(u, w, t)) deg = 360 - deg;   // the reflex
                    return (deg, measured);
                case "radial": return (round?.R ?? (av - cv).Length, measured);
                case "diameter": return (2 * (round?.R ?? (av - cv).Length), measured);
                case "arc":
                    // radius times the swept angle, read from the drafted arc when one is held on,
                    // else from the dimension's own attributes
                    return (round?.A is { } arc ? arc.R * arc.Sweep : dim.Num("r") * Math.Abs(dim.Num("sweep")), measured);
                case "slope":
                    var d = bv - av;
                    // A run of zero in X, a vertical line, reads as infinity, which FormatSlope
                    // writes as ∞. For example, d = (4, 1) gives .25, and d = (4, −1) also gives
                    // .25.
                    return (Math.Abs(d.X) < 1e-12 ? double.PositiveInfinity : Math.Abs(d.Y / d.X), measured);
                case "level":
                    // The order is the stored z first, then the storey's elevation on a plan (0
                    // when the storey or its elevation is missing), then the point's Y.
                    return (dim.NumOrNull("z") is { } z ? z : c?.Kind == "plan"
                        ? m.Get(c.View.Str("storeyId") ?? "")?.Num("elevation") ?? 0 : av.Y, measured);
                case "ordinate":
                    var o = P(dim.Attrs["o"]);
                    // This is a signed distance, so a point before the origin reads negative.
                    return (dim.Str("axis") == "y" ? av.Y - o.Y : av.X - o.X, measured);
                default:
                    return (0, measured);
            }
        }

        /// <summary>
        /// The vertex and the ends of the two sides of the angle an <c>angular</c> dimension holds
        /// between two elements, as they stand in <paramref name="m"/>, together with the point the
        /// label sits toward — or <c>null</c> when an element is gone, is curved or has no axis, or
        /// the two are parallel. The sides are taken at the radius the dimension keeps in <c>r</c>,
        /// else at the distance from its vertex to its anchor.
        /// </summary>
        public static (Vec2 c, Vec2 a, Vec2 b, Vec2 at)? Held(IModelView m, Entity dim)
        {
            // Anything other than exactly two holds gives no angle.
            if (dim.Attrs["holds"] is not JsonArray h || h.Count != 2) return null;
            var sides = new List<(Vec2 P, Vec2 R)>(2);
            foreach (var n in h)
            {
                if (n is not JsonObject o || (string)o["element"] is not { } id
                    || m.Get(id) is not { } e || e.Attrs["start"] is not JsonArray || e.Attrs["end"] is not JsonArray) return null;
                // the element's axis from start to end, turned round where the hold's way is negative;
                // a curved element gives no side
                var path = PathCurve.Of(e);
                if (path.IsArc) return null;
                var s = P(e.Attrs["start"]); var f = P(e.Attrs["end"]);
                if ((f - s).Length < 1e-9) return null;   // an element drawn to a point reads no axis
                // The side's direction is a unit vector. A negative way reverses it, which picks
                // the other of the two angles the axes form. A missing way counts as positive.
                sides.Add((s, (f - s).Normalized() * ((Json.Number(o["way"]) ?? 1) < 0 ? -1 : 1)));
            }
            var (x, dx) = sides[0]; var (y, dy) = sides[1];
            var den = Vec2.Cross(dx, dy);
            // Near-parallel axes would push the vertex far off, so below 1e-6 no angle is given.
            if (Math.Abs(den) < 1e-6) return null;   // parallel: no angle
            // This is the crossing of the two axis lines, written x + dx·t with t = cross(y − x,
            // dy) / cross(dx, dy). For example, x = (0, 0), dx = (1, 0), y = (2, −1) and dy = (0,
            // 1) give t = 2 and a vertex at (2, 0).
            var v = x + dx * (Vec2.Cross(y - x, dy) / den);
            // the radius the arc opens at: the one kept, else the distance the anchor reads
            var gap = dim.NumOrNull("r") is { } g && g > 1e-6 ? g : Math.Max((P(dim.Attrs["at"]) - P(dim.Attrs["c"])).Length, .5);
            var bis = dx + dy;
            // The sum of the two unit sides points along the bisector. Where the sum vanishes, the
            // perpendicular of the first side stands in.
            var ab = (bis.Length > 1e-9 ? bis.Normalized() : dx.Perp) * gap;   // along the bisector
            return (v, v + dx * gap, v + dy * gap, v + ab);
        }

        /// <summary>Whether <paramref name="w"/> lies between the rays along vectors
        /// <paramref name="u"/> and <paramref name="v"/>, on the side of the smaller angle.</summary>
        static bool Between(Vec2 u, Vec2 v, Vec2 w)
        {
            // The sign of the cross product shows which way u turns toward v. The point w is
            // between them when it turns the same way from u and on to v. Equality counts as
            // inside, so a point on a side reads the smaller angle.
            if (Vec2.Cross(u, v) >= 0)
                return Vec2.Cross(u, w) >= 0 && Vec2.Cross(w, v) >= 0;
            return Vec2.Cross(u, w) <= 0 && Vec2.Cross(w, v) <= 0;
        }

        /// <summary>
        /// The text a <c>level</c> dimension writes for <paramref name="value"/>: in imperial units
        /// the datum's own imperial notation; otherwise a number with the dimension's level decimals
        /// and trailing-zero choice (<c>keep</c>, <c>suppress</c>), falling back to the style book's.
        /// <para>With a <paramref name="datum"/> the figure is written relative to it, in the mode
        /// the dimension names; without one the plain figure is written.</para>
        /// </summary>
        public static string LevelText(StyleBook book, Entity dim, double value, string unit,
            LevelDatum datum = null)
        {
            Func<double, string> f;
            if (IsImperial(unit))
            {
                f = v => LevelDatum.InUnits(v, unit);
            }
            else
            {
                var decimals = dim.NumOrNull("levelDecimals") is { } d ? (int)Math.Round(d) : book.LevelDecimals;
                // Keep maps to no suppression. Any other or missing value takes the style book's
                // choice.
                var zeros = dim.Str("levelZeros") switch { "keep" => false, "suppress" => true, _ => SuppressesLevelZeros(book) };
                f = v => LevelDatum.Number(v, decimals, zeros);
            }
            return datum != null ? datum.As(dim.Str("datum")).TextWith(value, f) : f(value);
        }

        /// <summary>
        /// A rise-over-run ratio as its reading: <c>auto</c> in percent below 15% and in degrees
        /// from there on, <c>%</c>, <c>deg</c> and <c>ratio</c> (1:N) always. A non-negative
        /// <paramref name="precision"/> (at most 6) replaces the usual number of decimals.
        /// </summary>
        public static string FormatSlope(double ratio, string format, int precision = -1)
        {
            if (double.IsInfinity(ratio)) return "∞";
            // In auto, below .15 the slope is written in percent, and from .15 on in degrees. For
            // example, .1 gives "10.0 %" and .2 gives "11.3°".
            var way = format == "auto" ? ratio < .15 ? "%" : "deg" : format;
            var inv = CultureInfo.InvariantCulture;
            // The precision is capped at 6 places. A negative precision keeps the usual pattern.
            string N(double v, string usual) => v.ToString(precision >= 0 ? "F" + Math.Min(precision, 6) : usual, inv);
            return way switch
            {
                "deg" => N(Math.Atan(ratio) * 180.0 / Math.PI, "0.0") + "°",
                "ratio" => ratio < 1e-9 ? "0" : "1:" + N(1 / ratio, "0.#"),
                _ => N(ratio * 100, "0.0") + " %",
            };
        }

        /// <summary>
        /// An angle in decimal degrees: at most one decimal place by default, or exactly
        /// <paramref name="precision"/> places (at most 6) when one is given, followed by the
        /// degree sign.
        /// </summary>
        public static string FormatAngle(double degrees, int precision = -1)
            => degrees.ToString(precision >= 0 ? "F" + Math.Min(precision, 6) : "0.#", CultureInfo.InvariantCulture) + "°";

        /// <summary>
        /// The marks of every dimension of these kinds on the view: lines, arcs, arrowheads,
        /// extension lines and text, styled by the dimension's style. A stale value (see
        /// <see cref="Measure"/>) is drawn in red. A dimension's own <c>text</c>, where set,
        /// replaces the measured figure.
        /// </summary>
        public static IEnumerable<ViewMark> Marks(ViewContext c)
        {
            foreach (var dim in c.Model.OfClass("IfcAnnotation").Where(x =>
                x.PredefinedType == "DIMENSION" && x.Str("viewId") == c.View.Id && IsKind(x)))
            {
                var (style, text) = (Standards.ResolveDim(c.Book, Dimensions.ParamsOf(dim)), Standards.ResolveText(c.Book, Dimensions.ParamsOf(dim)));
                var (value, measured) = Measure(c, c.Model, dim);
                // A stale value overrides every part's colour with red, whatever the style sets.
                var ink = measured ? "#c0392b" : style.Color ?? "#000000";
                var mm = c.Mm;
                var w = style.DimLineWeightOr(Pens.Default.Item4);
                var extw = style.ExtWeightOr(Pens.Default.Item4);
                var dash = Standards.DashOf(c.Book, style.DimLineType);        // the dimension line
                var extDash = Standards.DashOf(c.Book, style.ExtLineType);     // the extension lines
                // each part takes its own colour from the style, falling back to the dimension's
                var lineColor = measured ? ink : style.DimLineColor ?? ink;
                var extColor = measured ? ink : style.ExtColor ?? ink;
                var textColor = measured ? ink : Standards.DimTextColor(Dimensions.ParamsOf(dim), style, text) ?? ink;
                var mk = new ViewMark(dim.Id);
                var (cv, av, bv, atv) = (P(dim.Attrs["c"]), P(dim.Attrs["a"]), P(dim.Attrs["b"]), P(dim.Attrs["at"]));
                // The drawing uses the same held geometry as the measured value, so the arc and
                // the figure agree when an element moves.
                var arc = cv;   // where an angle's arc is centred: the stored vertex unless the held elements give one
                if (dim.Str("dimKind") is "angular" && Held(c.Model, dim) is (Vec2 hc, Vec2 hs, Vec2 hb, Vec2 ht))
                    (arc, av, bv, atv) = (hc, hs, hb, ht);
                // where an extension line starts: a fixed-length line where the style asks for one and
                // it fits, else the gap off the measured point
                Vec2 End(Vec2 centre, Vec2 ray, double reach, Vec2 gapStart, double from)
                    => style.ExtFixed is { } fixedLen && fixedLen > 0 && reach - fixedLen * mm > from + style.ExtGap * mm
                        ? centre + ray * (reach - fixedLen * mm) : gapStart;
                void Arrow(Vec2 tip, Vec2 dir) => DimArrow.Draw(mk, style, mm, tip, -dir, -dir.Perp, w, lineColor);
                void Write(Vec2 pos, string s, double angleDeg = 0, string anchor = "middle", string baseline = "bottom")
                    => mk.Text(new PenText(pos, dim.Str("text") is { Length: > 0 } own ? own : s, text.Height,
                        -Standards.ReadableDeg(-angleDeg), anchor, baseline, text.Bold, text.Font, text.Italic), textColor);
                switch (dim.Str("dimKind"))
                {
                    case "angular":
                        {
                            // The arc radius follows the anchor, but never under 4 mm on paper, so
                            // a label placed on the vertex still gets a visible arc.
                            var r = Math.Max((atv - arc).Length, 4 * mm);
                            var u = (av - arc).Normalized(); var v = (bv - arc).Normalized();
                            var start = Math.Atan2(u.Y, u.X);
                            double a0 = start, sweep = value * Math.PI / 180;
                            var far = Math.Atan2(v.Y, v.X);
                            // the arc sweeps from the first side unless the angle turns from the second
                            if (Math.Abs(((far - a0) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI) - sweep) >= 1e-6)
                                a0 = far;
                            var n = Chords.Count(r, sweep);
                            // There are n chords, so n + 1 points, and the first and last sit on
                            // the two sides, which is where the arrows go.
                            var arch = Enumerable.Range(0, n + 1).Select(i => arc + new Vec2(Math.Cos(a0 + sweep * i / n), Math.Sin(a0 + sweep * i / n)) * r).ToList();
                            mk.Polyline(arch, false, "DIMENSION", w, lineColor, dash);
                            // each extension line runs along the side it measures, past the arc a little
                            foreach (var (leg, dir, at) in new[] { (0, u, av), (1, v, bv) })
                            {
                                // An extension line is drawn only where the side's point lies
                                // inside the arc's radius. Otherwise the arc already reaches the
                                // side.
                                if ((at - arc).Length >= r || style.SuppressesExtension(leg)) continue;
                                mk.Line(End(arc, dir, r, at + dir * (style.ExtGap * mm), (at - arc).Length),
                                    arc + dir * (r + style.ExtOver * mm), "DIMENSION", extw, extColor, extDash);
                            }
                            Arrow(arch[0], (arch[0] - arch[1]).Normalized());
                            Arrow(arch[arch.Count - 1], (arch[arch.Count - 1] - arch[arch.Count - 2]).Normalized());
                            var ac = a0 + sweep / 2;
                            var label = arc + new Vec2(Math.Cos(ac), Math.Sin(ac)) * (r + style.TextGap * mm);
                            Write(label, FormatAngle(value, style.Precision), ac * 180 / Math.PI - 90);
                            mk.Snaps.AddRange([arc, arch[0], arch[arch.Count - 1]]);
                            break;
                        }
                    case "radial":
                    case "diameter":
                        {
                            // a dimension held on a drafted circle measures it, centre and radius alike
                            var (cc, rr) = Round(c.Model, dim) is var hl && hl.HasValue ? (hl.Value.C, hl.Value.R) : (cv, (av - cv).Length);
                            // The direction falls back from the anchor to the point on the circle,
                            // and then to +X, so a zero vector is never normalised.
                            var d = (atv - cc).Length > 1e-9 ? atv - cc : (av - cc).Length > 1e-9 ? av - cc : new Vec2(1, 0);
                            d = d.Normalized();
                            var far = cc + d * rr;
                            var diameter = dim.Str("dimKind") is "diameter";
                            var start = diameter ? cc - d * rr : cc;
                            // the line reaches the anchor when it lies outside the circle, else the circle
                            var to = (atv - cc).Length > rr ? atv : far;
                            mk.Line(start, to, "DIMENSION", w, lineColor, dash);
                            Arrow(far, d);
                            if (diameter) Arrow(cc - d * rr, -d);
                            var id = (diameter ? "Ø" : "R") + FormatDimension(value, style.Unit, style.Precision, style.SuppressesZeros);
                            var a = Math.Atan2(d.Y, d.X) * 180 / Math.PI;
                            Write(to + d * (style.TextGap * mm), id, a, d.X >= 0 ? "start" : "end", "middle");
                            mk.Snaps.AddRange([cc, far]);
                            break;
                        }
                    case "arc":
                        {
                            // the drafted arc held on, else the dimension's own centre, radius and angles
                            Vec2 centre; double r, start, sweep;
                            if (Round(c.Model, dim) is { A: { } da })
                                (centre, r, start, sweep) = (da.C, da.R, da.Start, da.Sweep);
                            else
                                (centre, r, start, sweep) = (cv, dim.Num("r"), dim.Num("start"), dim.Num("sweep"));
                            // A zero radius or zero sweep draws nothing. With no lines, no mark is
                            // produced.
                            if (r < 1e-9 || Math.Abs(sweep) < 1e-9) break;

                            // the dimension arc runs outside the measured one, so it reads apart
                            var off = Math.Max((atv - centre).Length, r + 4 * mm);
                            var n = Chords.Count(off, sweep);
                            Vec2 At(int i) { var a = start + sweep * i / n; return centre + new Vec2(Math.Cos(a), Math.Sin(a)) * off; }
                            var pts = Enumerable.Range(0, n + 1).Select(At).ToList();
                            mk.Polyline(pts, false, "DIMENSION", w, lineColor, dash);
                            // each extension line runs radially from the measured arc's end past the dimension arc
                            foreach (var (leg, end) in new[] { (0, start), (1, start + sweep) })
                            {
                                if (style.SuppressesExtension(leg)) continue;
                                var dir = new Vec2(Math.Cos(end), Math.Sin(end));
                                mk.Line(End(centre, dir, off, centre + dir * (r + style.ExtGap * mm), r),
                                    centre + dir * (off + style.ExtOver * mm), "DIMENSION", extw, extColor, extDash);
                            }
                            Arrow(pts[0], (pts[0] - pts[1]).Normalized());
                            Arrow(pts[pts.Count - 1], (pts[pts.Count - 1] - pts[pts.Count - 2]).Normalized());
                            var am = start + sweep / 2;
                            Write(centre + new Vec2(Math.Cos(am), Math.Sin(am)) * (off + style.TextGap * mm),
                                "⌒" + FormatDimension(value, style.Unit, style.Precision, style.SuppressesZeros), am * 180 / Math.PI - 90);
                            break;
                        }
                    case "slope":
                        {
                            var run = bv - av;
                            if (run.Length < 1e-9) break;
                            var d0 = run.Normalized();
                            // The arrow points along whichever way of the line has Y not above
                            // zero. A flat line therefore keeps its stored direction.
                            var uphill = d0.Y <= 0 ? d0 : -d0;
                            var mid = (av + bv) * .5;
                            // The perpendicular is flipped to have Y ≥ 0, so the arrow and text
                            // always sit on that side of the line.
                            var across = d0.Perp; across = across.Y >= 0 ? across : -across;
                            var textAt = mid + across * (style.TextGap * mm * 2);   // off the line, clear of it
                            // the arrow along the slope, set off the line beside its middle
                            var from = mid - uphill * (Math.Min(run.Length * .5, 18 * mm) / 2) + textAt - mid;
                            var to = mid + uphill * (Math.Min(run.Length * .5, 18 * mm) / 2) + textAt - mid;
                            mk.Line(from, to, "DIMENSION", w, lineColor);
                            Arrow(to, uphill);
                            // the figure, written along the line with its tilt
                            Write(mid + textAt - mid + across * (style.TextGap * mm), FormatSlope(value, dim.Str("format") ?? "auto", style.Precision), Math.Atan2(d0.Y, d0.X) * 180 / Math.PI);
                            mk.Snaps.AddRange([av, bv]);
                            break;
                        }
                    case "level":
                        {
                            var off = 2.5 * mm;
                            // The anchor level with the point counts as the right-hand side.
                            var rise = atv.X >= av.X ? 1 : -1;   // the note reads on the side the anchor lies
                            mk.Polyline([av, av + new Vec2(-off * .6, off), av + new Vec2(off * .6, off)], true, "DIMENSION", w, lineColor);
                            // The shelf is at least 12 mm on paper, and longer when the anchor
                            // lies farther off.
                            var to = av + new Vec2(rise * Math.Max(Math.Abs(atv.X - av.X), 12 * mm), off);
                            mk.Line(av + new Vec2(rise * off * .6, off), to, "DIMENSION", w, lineColor);
                            Write(av + new Vec2(rise * off, off + style.TextGap * mm),
                                LevelText(c.Book, dim, value, style.Unit, LevelDatum.Of(c)), 0, rise > 0 ? "start" : "end", "bottom");
                            mk.Snaps.Add(av);
                            break;
                        }
                    case "ordinate":
                        {
                            mk.Line(av, atv, "DIMENSION", w, lineColor);
                            var back = (atv - av).Length > 1e-9 ? atv - av : new Vec2(0, 1);
                            back = back.Normalized();
                            Write(atv + back * (style.TextGap * mm), FormatDimension(value, style.Unit, style.Precision, style.SuppressesZeros), Math.Atan2(back.Y, back.X) * 180 / Math.PI, back.X >= 0 ? "start" : "end", "middle");
                            mk.Snaps.Add(av);
                            break;
                        }
                    case "coordinate":
                        // a spot coordinate: the point's two co-ordinates, read from the point as it
                        // stands so a move updates the readings with it
                        {
                            var r = 1.2 * mm;   // the symbol's radius
                            mk.Polyline(ViewMark.Circle(av, r), true, "DIMENSION", w, lineColor);
                            mk.Line(av - new Vec2(r * 1.6, 0), av + new Vec2(r * 1.6, 0), "DIMENSION", w, lineColor)
                              .Line(av - new Vec2(0, r * 1.6), av + new Vec2(0, r * 1.6), "DIMENSION", w, lineColor);
                            var (xs, ys) = CoordinateText(c.Model, av, dim.Str("system"), style.Unit);
                            var side = atv.X >= av.X ? 1 : -1;
                            // the shelf under the readings is as long as the longer of the two
                            var wide = Math.Max(TextMeasure.Width(xs, text, null), TextMeasure.Width(ys, text, null)) * mm;
                            if ((atv - av).Length > r)
                                mk.Line(av + (atv - av).Normalized() * r, atv, "DIMENSION", w, lineColor);
                            var tip = atv + new Vec2(side * wide, 0);
                            mk.Line(atv, tip, "DIMENSION", w, lineColor);
                            var back = side > 0 ? "start" : "end";
                            // one reading above the shelf, the other below it
                            var gap = atv + new Vec2(side * style.TextGap * mm, 0);
                            var offset = new Vec2(0, style.TextGap * mm);
                            // These readings use the dimension's ink and the computed co-ordinates
                            // directly, not Write.
                            mk.Text(new PenText(gap + offset, xs,
                                    text.Height, 0, back, "bottom", text.Bold, text.Font, text.Italic),
                                ink);
                            mk.Text(new PenText(gap - new Vec2(0, offset.Y + text.Height * mm),
                                    ys, text.Height, 0, back, "bottom", text.Bold, text.Font, text.Italic),
                                ink);
                            mk.Snaps.Add(av);
                            break;
                        }
                }
                // Only marks that drew at least one line are returned.
                if (mk.Lines.Count > 0) yield return mk;
            }
        }

        /// <summary>The attributes a dimension of one of the eight kinds is created with, checked
        /// against what the kind needs — <c>null</c> for <c>linear</c>, <c>aligned</c> or no kind
        /// at all, which are not this module's.</summary>
        public static JsonObject Attrs(ICommandContext ctx, string viewId, JsonObject a)
        {
            var k = (string)a["dimKind"];
            // Returning null hands these kinds back to the caller's own handling.
            if (k is null or "linear" or "aligned") return null;
            if (!Kinds.Contains(k))
                throw new CommandException($"„{k}” is not a kind of dimension (aligned, linear, {string.Join(", ", Kinds)}).");
            var attrs = new JsonObject { ["viewId"] = viewId, ["dimKind"] = k, ["at"] = J(P(a["at"])) };
            foreach (var key in new[] { "c", "a", "b", "o" })
                if (a[key] is JsonArray) attrs[key] = J(P(a[key]));
            if (a["dimStyle"] is { } ds) attrs["dimStyle"] = (string)ds;   // the per-dimension style
            switch (k)
            {
                case "angular":
                    if (a["c"] is null || a["a"] is null || a["b"] is null)
                        throw new CommandException("An angle needs its vertex and a point on each side.");
                    if (a["holds"] is JsonArray hd)
                    {
                        if (hd.Count != 2)
                            throw new CommandException("An angle holds on two elements.");
                        var holds = new JsonArray();
                        foreach (var n in hd)
                        {
                            var el = (string)n?["element"] ?? throw new CommandException("Which element does the angle hold on?");
                            var wall = ctx.Model.Get(el);
                            if (wall == null || wall.Attrs["start"] is not JsonArray || wall.Attrs["end"] is not JsonArray)
                                throw new CommandException("An angle holds on straight elements with an axis (walls, beams).");
                            // Way is stored only as −1 or 1. A missing way becomes 1.
                            holds.Add(new JsonObject { ["element"] = el, ["way"] = (Json.Number(n["way"]) ?? 1) < 0 ? -1 : 1 });
                        }
                        attrs["holds"] = holds;
                        if (a["locked"] is JsonValue lv && lv.TryGetValue(out bool lk) && lk)
                            attrs["locked"] = true;
                        // the radius the arc opens at, where it was drawn
                        attrs["r"] = Math.Max((P(a["at"]) - P(a["c"])).Length, .05);
                        // a hold with no angle to read is an error, not a 0° dimension
                        var held = new Entity("", "IfcAnnotation", "", attrs, "DIMENSION");
                        if (Held(ctx.Model, held) == null)
                            throw new CommandException("The two elements are parallel: there is no angle between them.");
                    }
                    break;
                case "radial" or "diameter" or "arc":
                {
                    // a drafted circle or arc the dimension holds on — or, with none, the dimension's
                    // own geometry
                    if ((string)a["shape"] is { } sid)
                    {
                        var circle = Drafts.Require(ctx.Model, sid, editable: false);
                        var host = Drafts.ShapeOf(circle);
                        if (k == "arc" ? host is not Arc : host is not (Circle or Arc))
                            throw new CommandException(k == "arc"
                                ? "An arc length is measured on an arc."
                                : "A radius is measured on a circle or an arc.");
                        attrs["shape"] = circle.Id;
                    }
                    else if (k == "arc")
                    {
                        // a free arc length needs its radius and sweep; the start defaults to zero
                        if (Json.Number(a["r"]) is not { } r || Json.Number(a["sweep"]) is not { } sweep)
                            throw new CommandException("An arc length needs an arc.");
                        attrs["r"] = r; attrs["start"] = Json.Number(a["start"]) ?? 0; attrs["sweep"] = sweep;
                    }
                    else if (a["c"] is null || a["a"] is null)
                        throw new CommandException("A radius needs a centre and a point on the circle, or the circle.");
                    break;
                }
                case "slope":
                    if (a["a"] is null || a["b"] is null) throw new CommandException("A slope needs two points on its line.");
                    if ((string)a["format"] is { } fmt)
                    {
                        if (!SlopeFormats.Contains(fmt)) throw new CommandException("A slope is written as " + string.Join(", ", SlopeFormats) + ".");
                        attrs["format"] = fmt;
                    }
                    break;
                case "level":
                    if (a["a"] is null) throw new CommandException("A level needs its point.");
                    // an elevation given with the level is the one it reads
                    if (Json.Number(a["z"]) is { } z) attrs["z"] = z;
                    // the decimals, where given — unset: the project's on each redraw
                    if (a["decimals"] is { } decs)
                        attrs["levelDecimals"] = Standards.LevelDecimalsOf(decs)
                            ?? throw new CommandException("A level is written with 0 to 4 decimals.");
                    if ((string)a["zeros"] is { } zeros && zeros is not "project")
                        attrs["levelZeros"] = zeros is "keep" or "suppress" ? zeros
                            : throw new CommandException("A level's trailing zeros are kept, suppressed or as the project's.");
                    // the datum the level is written relative to — unset: the project's
                    if ((string)a["datum"] is { } datum && datum is not "project")
                        attrs["datum"] = LevelDatum.ModeOf(datum)
                            ?? throw new CommandException("A level is written relative to ±0.00, as an altitude or both.");
                    break;
                case "ordinate":
                    if (a["a"] is null) throw new CommandException("An ordinate needs its point.");
                    // An ordinate without an origin measures from (0, 0).
                    if (a["o"] is null) attrs["o"] = J(new Vec2(0, 0));
                    // Any axis other than y is stored as x.
                    attrs["axis"] = (string)a["axis"] == "y" ? "y" : "x";
                    break;
                case "coordinate":
                {
                    if (a["a"] is null) throw new CommandException("A spot coordinate needs its point.");
                    // only a plan has a place on the map
                    if (Views.Find(ctx.Model, viewId) is not { } dimView || dimView.Str("kind") is not ("plan" or null))
                        throw new CommandException("A spot coordinate is written on a plan: a section or elevation has no place on the map.");
                    // With no system given, the default follows the survey point. An explicit map
                    // is still rejected below when there is none.
                    var system = (string)a["system"] ?? (Location.Survey(ctx.Model) != null ? "map" : "project");
                    if (!CoordinateSystems.Contains(system))
                        throw new CommandException("A spot coordinate reads the map (map), the project base point (project) or the plan's origin (internal).");
                    if (system == "map" && Location.Survey(ctx.Model) == null)
                        throw new CommandException("The project has no survey point: Manage → Location ties it to the map first.");
                    attrs["system"] = system;
                    break;
                }
            }
            return attrs;
        }

        /// <summary>Drives what a dimension holds on from a typed value: a <c>radial</c> or
        /// <c>diameter</c> dimension sets the radius of the drafted circle or arc it holds on, an
        /// <c>angular</c> one held between two elements turns the second element about the vertex
        /// until the angle reads the value.</summary>
        public static void Drive(ICommandContext ctx, Entity dim, double value)
        {
            if (dim.Str("dimKind") == "angular" && dim.Attrs["holds"] != null) { DriveAngle(ctx, dim, value); return; }
            if (dim.Str("dimKind") is not ("radial" or "diameter"))
                throw new CommandException("Only a radius or a diameter held on a drafted circle, or an angle held on two elements, drives it.");
            if (dim.Str("shape") is not { } id || ctx.Model.Get(id) is not { } shape)
                throw new CommandException("The dimension holds on no drafted circle: there is nothing to change.");
            // A typed diameter sets half as the radius. For example, 600 gives 300.
            var r = dim.Str("dimKind") == "diameter" ? value / 2 : value;
            if (r <= 0) throw new CommandException("A radius is above zero.");
            var s = Drafts.ShapeOf(shape) switch
            {
                Circle c => (Shape)(c with { R = r }),
                Arc a => a with { R = r },
                _ => null
            } ?? throw new CommandException("The dimension holds on no drafted circle.");
            // The shape is set through Require with plan true, which may check more than the
            // lookup above.
            Drafts.Set(ctx, Drafts.Require(ctx.Model, id, editable: true), s);
        }

        /// <summary>Turns the angle an <c>angular</c> dimension holds between two elements to
        /// <paramref name="value"/>°: the element of the second hold is rotated about the vertex by
        /// the difference, and what it then meets is joined again.
        /// </summary>
        static void DriveAngle(ICommandContext ctx, Entity dim, double value)
        {
            // Held only yields angles strictly between 0° and 180°, so values outside that range
            // cannot be reached.
            if (value <= 0 || value >= 180)
                throw new CommandException("An angle between two elements is above 0° and under 180°.");
            var (c, a, b, _) = Held(ctx.Model, dim) ?? throw new CommandException("The angle lost one of its elements: there is nothing to turn.");
            var u = (a - c).Normalized(); var v = (b - c).Normalized();
            var cur = Math.Abs(Math.Atan2(Vec2.Cross(u, v), Vec2.Dot(u, v))) * 180.0 / Math.PI;
            // When v turns counterclockwise from u, widening the angle is a positive turn.
            // Otherwise the sign flips. For example, a current 60° with 90° typed gives a delta of
            // +30 or −30.
            var sign = Vec2.Cross(u, v) >= 0 ? 1.0 : -1.0;
            var delta = sign * (value - cur);
            if (Math.Abs(delta) < 1e-9) return;   // nothing to turn
            var second = (string)dim.Attrs["holds"][1]["element"];
            // a locked angle records the new value first, so the turn is taken as the designer's
            if (AngleLocks.IsLocked(dim)) AngleLocks.Record(ctx, ctx.Model.Get(dim.Id), value);
            var moved = ElementTransform.Run(ctx, new JsonObject
            {
                ["ids"] = new JsonArray((JsonNode)second),   // the element of the second hold
                ["op"] = "rotate",
                ["center"] = J(c),                            // the vertex
                ["angle"] = delta                             // degrees
            }, null, null);
            // Joining runs after the rotation, on the elements that moved.
            ElementTransform.JoinWhatMeets(ctx, moved, null);
        }
    }
}
