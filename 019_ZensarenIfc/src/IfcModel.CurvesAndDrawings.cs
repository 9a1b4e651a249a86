using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

/// An Industry Foundation Classes model read from its STEP exchange form.
public sealed partial class IfcModel
{
    /// <summary>
    /// Shorthand for callers that only need the points, not whether the curve is closed.
    /// </summary>
    private List<Vec3> Curve(StepEntity? c)
    {
        return Curve(c, out _);
    }

    /// <summary>A curve's points, for reading an alignment.</summary>
    internal List<Vec3> CurvePoints(int id)
    {
        return Curve(File.Get(new StepRef(id)));
    }

    /// Sampled points of a 3D curve, and whether it closes back on itself.
    private List<Vec3> Curve(StepEntity? c, out bool closed, int depth = 0)
    {
        closed = false;
        var pts = new List<Vec3>();
        if (c == null) return pts;
        // Guards recursion through nested composite curves; the depth rises by one for each piece
        // read.
        Deeper(depth, c);

        /// A circle or ellipse always closes back on itself.
        if (c.Type is "IFCCIRCLE" or "IFCELLIPSE") closed = true;

        switch (c.Type)
        {
            case "IFCPOLYLINE":
                pts.AddRange(Refs(c[0]).Select(PointFromRef));
                break;
            case "IFCINDEXEDPOLYCURVE":
            {
                var all = PointList(c[0]);
                // Without a segment list the whole point list is one polyline through every point
                // in order.
                if (c[1] is not List<object> segments) { pts.AddRange(all); break; }
                foreach (var s in segments.OfType<StepTyped>())
                {
                    // Indices are one-based; any index outside the point list is skipped rather
                    // than failing the whole curve.
                    var idx = Indices(s.Value).Where(i => i >= 1 && i <= all.Count)
                        .Select(i => all[i - 1]).ToList();
                    if (s.Type == "IFCARCINDEX" && idx.Count == 3)
                        /// An arc is taken through its end points and the point
                        /// between them, not straight across as a line would be.
                        pts.AddRange(Arc3(idx[0], idx[1], idx[2]));
                    else pts.AddRange(idx);
                }
                break;
            }
            case "IFCCOMPOSITECURVE":
                /// Pieces share their end points; the doubled points are
                /// dropped further down.
                foreach (var seg in Items(c[0]))
                {
                    var sub = Curve(File.Get(seg[2]), out _, depth + 1);
                    // A piece whose same-sense flag is "F" runs against the composite curve, so
                    // its points are reversed before they are joined to the rest.
                    if ((seg[1] as StepEnum)?.Value == "F") sub.Reverse();
                    pts.AddRange(sub);
                }
                break;
            case "IFCTRIMMEDCURVE":
                pts.AddRange(Trimmed(c));
                break;
            case "IFCBSPLINECURVEWITHKNOTS":
            case "IFCRATIONALBSPLINECURVEWITHKNOTS":
                pts.AddRange(SplineCurve(c));
                break;
            case "IFCCIRCLE":
            {
                var xf = Axis2(c[0]);
                // The radius is scaled by the model's length unit, so the chord count is worked
                // out in the same units as the points.
                double r = Num(c[1]) * _len;
                int n = Chords.Circle(r);
                pts.AddRange(Enumerable.Range(0, n).Select(i =>
                {
                    // The sampled angle stops one step short of a full turn, so the start point is
                    // not repeated. With n = 4 the angles are 0, π/2, π and 3π/2.
                    double a = 2 * Math.PI * i / n;
                    return xf.O + xf.X * (r * Math.Cos(a)) + xf.Y * (r * Math.Sin(a));
                }));
                break;
            }
            case "IFCELLIPSE":
            {
                var xf = Axis2(c[0]);
                double a = Num(c[1]) * _len, b = Num(c[2]) * _len;
                // The chord count follows the larger semi-axis, so the flatter side is sampled at
                // least as finely as the rounder one.
                int n = Chords.Circle(Math.Max(a, b));
                pts.AddRange(Enumerable.Range(0, n).Select(i =>
                {
                    double t = 2 * Math.PI * i / n;
                    return xf.O + xf.X * (a * Math.Cos(t)) + xf.Y * (b * Math.Sin(t));
                }));
                break;
            }
        }

        // Consecutive points closer than 1e-7 collapse to one, which drops the shared end points
        // of composite pieces.
        var clean = new List<Vec3>();
        foreach (var p in pts)
            if (clean.Count == 0 || (clean[^1] - p).Length > 1e-7) clean.Add(p);
        /// A curve that returns to its own start point is closed; the
        /// repeated end point is dropped.
        if (clean.Count > 2 && (clean[0] - clean[^1]).Length < 1e-7)
        {
            clean.RemoveAt(clean.Count - 1);
            closed = true;
        }
        return clean;
    }

    /// Points along part of another curve, between two boundaries. A curve
    /// drawn backwards trims from the far end instead.
    private IEnumerable<Vec3> Trimmed(StepEntity c)
    {
        var basis = File.Get(c[0]);
        // Anything other than an explicit "F", including a missing value, counts as the forward
        // sense.
        bool sense = (c[3] as StepEnum)?.Value != "F";
        string master = (c[4] as StepEnum)?.Value;
        var trims = new MappedRef { Owner = this, master = master };

        if (basis?.Type is "IFCCIRCLE" or "IFCELLIPSE")
        {
            var xf = Axis2(basis[0]);
            double a = Num(basis[1]) * _len;
            double b = basis.Type == "IFCELLIPSE" ? Num(basis[2]) * _len : a;
            // A zero, negative or non-finite radius yields no points instead of a collapsed or NaN
            // arc.
            if (a <= 0 || b <= 0 || !double.IsFinite(a) || !double.IsFinite(b)) return [];
            // A trim's angle: its parameter in the file's angle unit, else the angle of its point.
            double ArcParameterOf(object trim) => HasNonCartesianTrim(trim, ref trims) ? (TrimParameter(trim) ?? double.NaN) * _angle
                : TrimPoint(trim, ref trims) is { } p ? Math.Atan2(Vec3.Dot(p - xf.O, xf.Y) / b, Vec3.Dot(p - xf.O, xf.X) / a) : double.NaN;
            double a1 = ArcParameterOf(c[1]), a2 = ArcParameterOf(c[2]);
            if (!double.IsFinite(a1) || !double.IsFinite(a2)) return [];
            double sweep = Sweep(a1, a2, sense);
            // Sweep returns 0 only for non-finite input; coincident ends give a full turn instead.
            if (sweep == 0) return [];
            // Only the start angle is normalised; the sweep already carries the direction and
            // length.
            a1 = Math.IEEERemainder(a1, 2 * Math.PI);
            // n + 1 points include both ends of the open arc, unlike the closed circle above.
            int n = Chords.Count(Math.Max(a, b), sweep);
            return Enumerable.Range(0, n + 1).Select(i =>
            {
                double t = a1 + sweep * i / n;
                return xf.O + xf.X * (a * Math.Cos(t)) + xf.Y * (b * Math.Sin(t));
            });
        }

        if (basis?.Type == "IFCLINE")
        {
            /// A line does not stop at its point and its direction, so the two
            /// boundaries say where the part kept lies along it.
            var origin = Point(basis[0]);
            var vector = File.Get(basis[1]);
            // With no direction given the line runs along +X. The vector's magnitude scales it, in
            // model units.
            var dir = (Direction(vector?[0]) ?? new Vec3(1, 0, 0)) * (Num(vector?[1]) * _len);
            // A parameter trim lies that many direction vectors, magnitude included, from the
            // origin; a trim with a point alone, or preferring it, is read as that point.
            var ray = new AxisRay { origin = origin, dir = dir };
            var ends = new[] { ResolveTrimPoint(c[1], ref trims, ref ray), ResolveTrimPoint(c[2], ref trims, ref ray) }.OfType<Vec3>().Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z)).ToList();
            // Both ends must resolve to finite points, or the trimmed line is dropped entirely.
            return ends.Count == 2 ? ends : [];
        }

        // Other basis curves keep only their two trim points, joined straight, in the order the
        // sense gives.
        var pts = new[] { TrimPoint(c[1], ref trims), TrimPoint(c[2], ref trims) }.OfType<Vec3>().ToList();
        return sense ? pts : pts.AsEnumerable().Reverse();
    }

    /// How far one arc boundary turns from the other. An arc trimmed in the
    /// reverse sense must still pass through the angles between its ends.
    internal static double Sweep(double a1, double a2, bool sense)
    {
        // The raw difference is first wrapped into [-π, π], then pushed to the side the sense asks
        // for. For example, a1 = 3π/2 and a2 = π/2 give s = -π, which forward sense turns into +π.
        double s = Math.IEEERemainder(a2 - a1, 2 * Math.PI);
        if (!double.IsFinite(s)) return 0;
        // A forward sweep of zero or less becomes a positive one; equal angles give a full 2π
        // turn.
        if (sense) { if (s <= 1e-12) s += 2 * Math.PI; }
        else if (s >= -1e-12) s -= 2 * Math.PI;
        return s;
    }

    /// Points along the arc through three given points.
    private static IEnumerable<Vec3> Arc3(Vec3 a, Vec3 b, Vec3 c)
    {
        // A is twice the signed area of the triangle. Near zero the points are collinear, so they
        // are kept as a straight path.
        double A = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
        if (Math.Abs(A) < 1e-12) return [a, b, c];
        // (ux, uy) is the circumcentre in plan; Z is ignored and the sampled points lie at Z = 0.
        double ux = ((a.X * a.X + a.Y * a.Y) * (b.Y - c.Y) + (b.X * b.X + b.Y * b.Y) * (c.Y - a.Y)
                   + (c.X * c.X + c.Y * c.Y) * (a.Y - b.Y)) / A;
        double uy = ((a.X * a.X + a.Y * a.Y) * (c.X - b.X) + (b.X * b.X + b.Y * b.Y) * (a.X - c.X)
                   + (c.X * c.X + c.Y * c.Y) * (b.X - a.X)) / A;
        double r = Math.Sqrt((a.X - ux) * (a.X - ux) + (a.Y - uy) * (a.Y - uy));
        double t0 = Math.Atan2(a.Y - uy, a.X - ux), t1 = Math.Atan2(b.Y - uy, b.X - ux), t2 = Math.Atan2(c.Y - uy, c.X - ux);
        static double Ccw(double from, double to) { double d = to - from; while (d < 0) d += 2 * Math.PI; return d; }
        // The arc runs counter-clockwise when b is met before c going counter-clockwise from a, so
        // the arc always passes through b.
        bool ccw = Ccw(t0, t1) < Ccw(t0, t2);
        double sweep = ccw ? Ccw(t0, t2) : -Ccw(t2, t0);
        int n = Chords.Count(r, sweep);
        return Enumerable.Range(0, n + 1).Select(i =>
        {
            double t = t0 + sweep * i / n;
            return new Vec3(ux + r * Math.Cos(t), uy + r * Math.Sin(t));
        });
    }

    /// What an IFC view representation shows. The file does not say in words
    /// what each one is, so it is read from the context it draws into and its
    /// own detail. A 3D model or a reflected plan shows the same geometry from
    /// above and is not a floor plan of this one; an axis line carries the
    /// logical axes but no lines of the footprint.
    private string View2d(StepEntity rep)
    {
        if (rep == null) return null;
        // The identifier is compared case-insensitively. A missing identifier becomes empty, so it
        // cannot be excluded here.
        string ident = (Str(rep[1]) ?? "").ToUpperInvariant();
        if (ident is "AXIS" or "BOX" or "LIGHTSOURCE" or "PROFILE" or "SURFACE"
            or "CLEARANCE" or "REFERENCE") return null;
        var ctx = File.Get(rep[0]);
        string target = null, name = null;
        if (ctx?.Type == "IFCGEOMETRICREPRESENTATIONSUBCONTEXT")
        {
            target = (ctx[8] as StepEnum)?.Value;
            // A subcontext with no name of its own falls back to the name of its parent context.
            name = Str(ctx[1]) ?? Str(File.Get(ctx[6])?[1]);
        }
        else if (ctx?.Type == "IFCGEOMETRICREPRESENTATIONCONTEXT") name = Str(ctx[1]);

        /// The target view is a statement of intent rather than proof of it,
        /// which is why the data underneath decides as well.
        if (target == "SECTION_VIEW") return "section";
        if (target == "ELEVATION_VIEW") return "elevation";
        // A footprint still counts as a plan even when its target view is one of these.
        if ((target == "REFLECTED_PLAN_VIEW" || target == "MODEL_VIEW" || target == "GRAPH_VIEW")
            && ident != "FOOTPRINT") return null;

        if (ident == "FOOTPRINT" || target == "PLAN_VIEW" || string.Equals(name, "Plan", StringComparison.OrdinalIgnoreCase))
            return "plan";
        return null;
    }

    /// Lines a model's own plan drawing declares, in the plan's plane,
    /// alongside how many section and elevation drawings the model carries.
    /// Parametric geometry is not read here, only the drawing the producer
    /// left in the file.
    public (List<Plan2dItem> Lines, int Sections, int Elevations) Drawing2d(int product)
    {
        var lines = new List<Plan2dItem>();
        int sections = 0, elevations = 0;
        var self = File.Entities.GetValueOrDefault(product);
        // The product's representation is its seventh attribute, so fewer attributes leaves
        // nothing to read.
        if (self == null || self.Args.Count < 7) return (lines, 0, 0);
        var placement = Placement(self[5]);
        // Mapped sources already drawn here are remembered, so the type fallback does not draw
        // them a second time.
        var covered = new HashSet<int>();
        Affine3? shared = null;

        foreach (var rep in Items(File.Get(self[6])?[2]))
        {
            string view = View2d(rep);
            foreach (var item in Items(rep[3]))
            {
                /// A model type keeps its drawing once, shared by every
                /// occurrence, and is read where the occurrence places it.
                if (item.Type == "IFCMAPPEDITEM" && File.Get(item[0]) is { } src)
                {
                    covered.Add(src.Id);
                    var at = placement.Then(Operator(File.Get(item[1])));
                    // The first mapped placement is reused below to place the type's own drawings.
                    shared ??= at;
                    var srcRep = File.Get(src[1]);
                    // A representation of no known view takes its view from the mapped source
                    // instead.
                    string v = view ?? View2d(srcRep);
                    // Mapped items are read from the product placement; Read2d applies the mapping
                    // operator itself.
                    if (v == "plan") Read2d(item, placement, lines, null, IsFootprint(rep) || IsFootprint(srcRep));
                    else if (v == "section") sections++;
                    else if (v == "elevation") elevations++;
                }
                else if (view == "plan") Read2d(item, placement, lines, null, IsFootprint(rep));
            }
            // Each section or elevation representation counts once, besides any mapped items
            // counted inside it.
            if (view == "section") sections++;
            else if (view == "elevation") elevations++;
        }

        /// An occurrence that carries no drawing of its own still keeps the
        /// drawing its type declares.
        if (lines.Count == 0 && TypeOf(product) is { Args.Count: > 6 } type)
            foreach (var rep in Items(type[6]))
            {
                if (covered.Contains(rep.Id)) continue;
                var srcRep = File.Get(rep[1]);
                if (View2d(srcRep) != "plan") continue;
                var at = (shared ?? placement).Then(Axis2(rep[0]));
                foreach (var item in Items(srcRep[3])) Read2d(item, at, lines, null, IsFootprint(srcRep));
            }
        return (lines, sections, elevations);
    }

    /// Whether an occurrence carries a plan drawing, and whether it carries
    /// another view. Some only place a model type and never hold any
    /// geometry of their own.
    public (bool Plan, bool Body) Has2d(int product)
    {
        var self = File.Entities.GetValueOrDefault(product);
        if (self == null || self.Args.Count < 7) return (false, false);
        bool plan = false, body = false;
        // The walk recurses through mapped representations, stopping after eight levels so that
        // mapped cycles end.
        void CollectBodyFlags(StepEntity rep, int depth)
        {
            if (rep.Type != "IFCSHAPEREPRESENTATION" || depth > 8) return;
            string v = View2d(rep);
            if (v == "plan") plan = true;
            else if (v != null) body = true;
            foreach (var item in Items(rep[3]))
                if (item.Type == "IFCMAPPEDITEM")
                {
                    // These casts assume the mapped item's arguments are references.
                    var src = File.Get(((StepRef)item[0]).Id);
                    var def = File.Get(((StepRef)item[1]).Id);
                    if (def is { Type: "IFCSHAPEREPRESENTATION" } && src != null) CollectBodyFlags(def, depth + 1);
                }
        }
        foreach (var rep in Items(File.Get(self[6])?[2])) CollectBodyFlags(rep, 0);
        if (!plan && TypeOf(product) is { Args.Count: > 6 } type)
            foreach (var rep in Items(type[6]))
                if (View2d(File.Get(rep[1])) == "plan") plan = true;
        return (plan, body);
    }

    private static bool IsFootprint(StepEntity rep) =>
        string.Equals(Str(rep?[1]), "FootPrint", StringComparison.OrdinalIgnoreCase);

    private StepEntity TypeOf(int product)
    {
        // The product-to-type map is built on first use and cached for later calls.
        if (_typeOf == null)
        {
            _typeOf = [];
            foreach (var r in File.OfType("IFCRELDEFINESBYTYPE"))
                foreach (int id in Refs(r[4])) _typeOf[id] = Ref(r[5]);
        }
        return _typeOf.TryGetValue(product, out int t) ? File.Entities.GetValueOrDefault(t) : null;
    }

    /// Plan co-ordinates of a point: the 2D drawing has no elevation of its own.
    private static Vec2 OnPlan(Vec3 p) => new(p.X, p.Y);

    /// Drawn geometry, with the styles a drawing carries.
    private void Read2d(StepEntity item, Affine3 at, List<Plan2dItem> o, Style2d inherited, bool footprint, int depth = 0)
    {
        if (depth > 8) return;
        // Styles attached by id take precedence over the style inherited from the enclosing item.
        var style = Styles2d().GetValueOrDefault(item.Id)?.Over(inherited) ?? inherited;
        switch (item.Type)
        {
            case "IFCMAPPEDITEM":
            {
                var src = File.Get(item[0]);
                if (src == null) return;
                var sat = at.Then(Operator(File.Get(item[1])));
                // The mapping operator is applied first, then the source's own origin, so the
                // placement composes from the outside in.
                var local = sat.Then(Axis2(src[0]));
                foreach (var sub in Items(File.Get(src[1])?[3])) Read2d(sub, local, o, style, footprint, depth + 1);
                return;
            }
            case "IFCGEOMETRICCURVESET" or "IFCGEOMETRICSET":
                foreach (var sub in Items(item[0])) Read2d(sub, at, o, style, footprint, depth + 1);
                return;
            case "IFCSTYLEDITEM" or "IFCANNOTATIONCURVEOCCURRENCE"
                or "IFCANNOTATIONFILLAREAOCCURRENCE" or "IFCANNOTATIONTEXTOCCURRENCE"
                or "IFCANNOTATIONSYMBOLOCCURRENCE":
            {
                var wrapped = File.Get(item[0]);
                if (wrapped != null) Read2d(wrapped, at, o, ParseStyle(item[1]).Over(style), footprint, depth + 1);
                return;
            }
            case "IFCANNOTATIONFILLAREA":
            {
                var outer = Curve(File.Get(item[0]));
                // A fill boundary needs at least three points. Holes with fewer are skipped, and a
                // short outer boundary drops the whole area.
                if (outer.Count < 3) return;
                var rings = new List<IReadOnlyList<Vec2>> { outer.Select(p => OnPlan(at.Apply(p))).ToList() };
                foreach (var hole in Items(item[1]))
                {
                    var ring = Curve(hole);
                    if (ring.Count >= 3) rings.Add(ring.Select(p => OnPlan(at.Apply(p))).ToList());
                }
                string fill = style?.Fill;
                // With no fill colour the area is drawn as outlines, one closed line per ring.
                if (fill != null) o.Add(new("fill", true, rings, fill));
                else foreach (var ring in rings) o.Add(new("line", true, [ring], style?.Line, style?.Pattern, Footprint: footprint));
                return;
            }
            case "IFCTEXTLITERAL" or "IFCTEXTLITERALWITHEXTENT":
            {
                string text = Str(item[0]);
                if (string.IsNullOrEmpty(text)) return;
                var xf = at.Then(Axis2(item[1]));
                // Text height is scaled by the length of the placement's Y axis, so a scaled
                // mapping scales text with it.
                double scale = xf.Y.Length;
                double? height = style?.TextHeight * scale
                    ?? ((item.Type == "IFCTEXTLITERALWITHEXTENT" && File.Get(item[3]) is { } ex && Num(ex[1]) > 0) ? Num(ex[1]) * _len * scale : null);
                double angle = Math.Atan2(xf.X.Y, xf.X.X) * 180 / Math.PI;
                o.Add(new("text", false, [new[] { OnPlan(xf.O) }], style?.Line, null, text, height, angle));
                return;
            }
        }
        var pts = Curve(item, out bool ringed);
        if (pts.Count < 2) return;
        var path = pts.Select(p => OnPlan(at.Apply(p))).ToList();
        var poly = new List<Vec2>();
        foreach (var p in path)
            if (poly.Count == 0 || (poly[^1] - p).Length > 1e-6) poly.Add(p);
        if (poly.Count < 2) return;
        // A closed curve reduced to two points is drawn as an open line.
        o.Add(new("line", ringed && poly.Count > 2, [poly], style?.Line, style?.Pattern, Footprint: footprint));
    }

    /// What an IFC drawing says each of its lines and areas should look like,
    /// by the item each style is attached to.
    private Dictionary<int, Style2d> Styles2d()
    {
        if (_styles2d != null) return _styles2d;
        _styles2d = [];
        foreach (var item in new[] { "IFCSTYLEDITEM", "IFCANNOTATIONCURVEOCCURRENCE", "IFCANNOTATIONFILLAREAOCCURRENCE", "IFCANNOTATIONTEXTOCCURRENCE" }
                     .SelectMany(File.OfType).OrderBy(x => x.Id))
            if (item.Args[0] is StepRef r)
            {
                var s = ParseStyle(item[1]);
                _styles2d[r.Id] = _styles2d.TryGetValue(r.Id, out var s0) ? s.Over(s0) : s;
            }
        return _styles2d;
    }

    private Style2d ParseStyle(object styles, int depth = 0)
    {
        string line = null, pattern = null, fill = null;
        double? text = null;
        foreach (var sel in Items(styles))
            switch (sel.Type)
            {
                case "IFCPRESENTATIONSTYLEASSIGNMENT":
                    Deeper(depth, sel);
                    var sub = ParseStyle(sel[0], depth + 1);
                    // Within one list the first value found for each property wins; later entries
                    // only fill gaps.
                    line ??= sub.Line;
                    pattern ??= sub.Pattern;
                    fill ??= sub.Fill;
                    text ??= sub.TextHeight;
                    break;
                case "IFCCURVESTYLE":
                    line ??= DrawingColour(File.Get(sel[3]), true);
                    pattern ??= Pattern(File.Get(sel[1]));
                    break;
                case "IFCFILLAREASTYLE":
                    foreach (var fs in Items(sel[1])) fill ??= DrawingColour(fs, false);
                    break;
                case "IFCSURFACESTYLE":
                    foreach (var fs in Items(sel[2])) fill ??= DrawingColour(File.Get(fs[0]), false);
                    break;
                case "IFCTEXTSTYLE":
                {
                    var attrs = File.Get(sel[1]);
                    if (attrs != null) line ??= DrawingColour(File.Get(attrs[0]), true);
                    var font = File.Get(sel[3]);
                    // Only a font model's explicit length measure gives a text height, converted
                    // by the length unit.
                    if (font?.Type == "IFCTEXTSTYLEFONTMODEL" && font[5] is StepTyped td
                        && td.Type is "IFCLENGTHMEASURE" or "IFCPOSITIVELENGTHMEASURE"
                        && Num(td) > 0) text ??= Num(td) * _len;
                    break;
                }
            }
        return new Style2d(line, pattern, fill, text);
    }

    /// A colour as it is given in the file: RGB, or a predefined name. White,
    /// the paper's own colour, is dropped for lines and text rather than
    /// drawn over the model.
    private string DrawingColour(StepEntity c, bool paper)
    {
        string rgb = c?.Type switch
        {
            "IFCCOLOURRGB" => HexColor.Of(Num(c[1]), Num(c[2]), Num(c[3])),
            "IFCDRAUGHTINGPREDEFINEDCOLOUR" when Str(c[0]) is { } n
                && Predefined.TryGetValue(n, out var hex) => hex,
            _ => null,
        };
        // White is dropped only for lines and text; a white fill is kept.
        return rgb is "#ffffff" && paper ? null : rgb;
    }
}
