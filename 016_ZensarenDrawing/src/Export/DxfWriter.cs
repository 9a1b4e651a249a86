using System.Globalization;
using System.Reflection;
using System.Text;
using Zensaren.Geometry;
using Zensaren.Drawing.Views;
using static System.Math;

namespace Zensaren.Drawing.Export;

/// <summary>
/// Writes a <see cref="PaperPage"/> as an AutoCAD R2000 DXF. Line types, layers, block records, blocks and entities are collected
/// while writing and then filled into an embedded skeleton file, which supplies the header and the fixed tables.
/// </summary>
public sealed class DxfWriter
{
    const string LtypeTable = "2";
    const string LayerTable = "1";
    const string ModelSpace = "17";
    const string PlotStyle = "13";
    const string BlockRecordTable = "9";

    /// <summary>Standard lineweights in hundredths of a millimetre.</summary>
    static readonly int[] Weights = [0, 5, 9, 13, 15, 18, 20, 25, 30, 35, 40, 50, 53, 60, 70, 80, 90, 100, 106, 120, 140, 158, 200, 211];
    /// <summary>ACI palette, AutoCAD's first nine colors.</summary>
    static readonly (int I, int R, int G, int B)[] Aci = [(1, 255, 0, 0), (2, 255, 255, 0), (3, 0, 255, 0), (4, 0, 255, 255), (5, 0, 0, 255), (6, 255, 0, 255), (7, 0, 0, 0), (8, 128, 128, 128), (9, 192, 192, 192)];
    sealed record LayerDef(string Color, string LineType, int Weight);

    readonly double _patternScale;
    readonly Dictionary<string, LayerDef> _layers = new();
    readonly Dictionary<string, double[]> _lineTypes = new();
    readonly Dictionary<string, string> _lineTypeOf = new();

    readonly List<string> _out = [], _blockRecords = [], _blocks = [];
    int _blockCount;

    // Records go through whatever list <see cref="_target"/> points to: the model space list or the body of one block.
    List<string>? _target;
    string _owner = ModelSpace;

    int _handle = 0x100;

    string Next() => (_handle++).ToString("X");

    /// <summary>
    /// <paramref name="patternScale"/> scales the dash and gap lengths of line types as they are written.
    /// </summary>
    public DxfWriter(double patternScale) { _patternScale = patternScale; }
    public DxfWriter() : this(1) { }

    // Layers are deduplicated and defined once per page level drawing.

    /// <summary>
    /// The standard lineweight nearest to a width in millimetres, in hundredths of a millimetre.
    /// </summary>
    public static int LineWeight(double mm)
    {
        int v = (int)Round(mm * 100);
        // The seed 25 is the fallback, not a tie-breaker only: with the strict comparison an
        // equally near weight never replaces an earlier best, e.g. 0.225 mm (22.5 rounds to 22)
        // picks 20 over 25 by distance 2 versus 3.
        return Weights.Aggregate(25, (best, w) => Abs(w - v) < Abs(best - v) ? w : best);
    }

    public static (int R, int G, int B) Rgb(string css) => HexColor.Bytes(css);
    /// <summary>
    /// The nearest of the nine basic ACI colors.
    /// </summary>
    public static int AciOf(string css)
    {
        var (r, g, b) = Rgb(css);
        // Nearest by squared RGB distance; ties go to the lower index since MinBy keeps the first
        // minimum. Black maps to index 7.
        return Aci.MinBy(a => (r - a.R) * (r - a.R) + (g - a.G) * (g - a.G) + (b - a.B) * (b - a.B)).I;
    }
    static int TrueColor(string css) { var (r, g, b) = Rgb(css); return (r << 16) | (g << 8) | b; }

    /// <summary>
    /// Non-finite values become "0" so the file stays parseable; four decimals suffice for
    /// coordinates, Fmt6 keeps nine for ellipse parameters in radians.
    /// </summary>
    static string Fmt(double v) => double.IsFinite(v) ? Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture) : "0";
    static string Fmt6(double v) => double.IsFinite(v) ? Round(v, 9).ToString("0.#########", CultureInfo.InvariantCulture) : "0";
    /// <summary>
    /// Characters illegal in DXF symbol names become underscores; a name that ends empty becomes
    /// layer "0". The 255 cap is applied before escaping, so escapes may lengthen it.
    /// </summary>
    static string Safe(string s) => new string(s.Select(c => "<>/\\\":;?*|=`,".Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim() is { Length: > 0 } t ? Cp1252(t[..Min(255, t.Length)]) : "0";

    /// <summary>
    /// The name of the line type for a dash pattern of alternating dash and gap lengths, defined on first use (null or empty is continuous).
    /// </summary>
    string LineType(double[]? dash)
    {
        if (dash is not { Length: > 0 }) return "Continuous";
        // Dash patterns are keyed by their formatted text, so patterns equal to four decimals
        // share one line type.
        string k = string.Join(",", dash.Select(Fmt));
        if (_lineTypeOf.TryGetValue(k, out var n)) return n;
        // Names are numbered by definition order, so the same drawing always yields the same
        // names.
        n = $"ZENSAREN{_lineTypes.Count + 1}";
        _lineTypes[n] = dash;
        return _lineTypeOf[k] = n;
    }

    /// <summary>
    /// Defines a layer under the sanitized form of <paramref name="raw"/> the first time it is named; later calls keep the first definition.
    /// </summary>
    public string Layer(string raw, string color, double width, double[]? dash)
    {
        string name = Safe(raw);
        // The first call fixes colour, line type and weight; later pens with other settings get
        // entity overrides from Own instead.
        if (!_layers.ContainsKey(name)) _layers[name] = new(color, LineType(dash), LineWeight(width));
        return name;
    }

    /// <summary>
    /// Entity overrides of color, line type, lineweight and transparency; whatever matches the layer stays ByLayer.
    /// </summary>
    IEnumerable<string> Own(string layer, string? color, double? width, double[]? dash)
    {
        var l = _layers[layer];
        // Both the ACI and the true colour are compared since distinct colours can share an ACI
        // index.
        if (color is not null && (AciOf(color) != AciOf(l.Color) || TrueColor(color) != TrueColor(l.Color)))
        {
            yield return "62"; yield return AciOf(color).ToString(CultureInfo.InvariantCulture);
            yield return "420"; yield return TrueColor(color).ToString(CultureInfo.InvariantCulture);
        }
        string lt = LineType(dash);
        // A null dash means the pen has no opinion and stays ByLayer; an empty dash still forces
        // Continuous if the layer differs.
        if (dash is not null && lt != l.LineType) { yield return "6"; yield return lt; }
        if (width is double w && LineWeight(w) != l.Weight) { yield return "370"; yield return LineWeight(w).ToString(CultureInfo.InvariantCulture); }
        // Transparency 440 sets flag 0x02000000 with alpha scaled to 0..255; alphas from 0.999 up
        // are treated as opaque.
        if (color is not null && HexColor.Alpha(color) is var a and < 0.999) { yield return "440"; yield return (0x02000000 | (int)Round(a * 255)).ToString(CultureInfo.InvariantCulture); }
    }

    void Head(string kind, string layer, string? color = null, double? width = null, double[]? dash = null)
    {
        // Records land in <see cref="_target"/> when a block is open.
        (_target ?? _out).AddRange([0.ToString(), kind, 5.ToString(), Next(), 330.ToString(), _owner, 100.ToString(), "AcDbEntity", 8.ToString(), layer, .. Own(layer, color, width, dash)]);
    }

    /// <summary>
    /// The list entity records currently go to: the body of the open block, else model space.
    /// </summary>
    List<string> Target => _target ?? _out;

    /// <summary>
    /// Defines a block named <paramref name="rawName"/> from the entities <paramref name="body"/> writes while the block is open,
    /// followed by one attribute definition per entry of <paramref name="attributes"/>.
    /// </summary>
    public void Block(string rawName, Action body,
        IReadOnlyList<(string Tag, string Value, Vec2 At, double Height, double Angle, string Align, string Layer)> attributes)
    {
        string name = Safe(rawName), handle = Next();
        // Counts toward BLOCKRECORDCOUNT, on top of the two skeleton records for the model and
        // paper space.
        _blockCount++;
        // The record exists regardless of whether anything uses the block: a table that names a missing BLOCK is an error, an unused block is not.
        _blockRecords.AddRange([0.ToString(), "BLOCK_RECORD", 5.ToString(), handle, 330.ToString(), "9", 100.ToString(), "AcDbSymbolTableRecord", 100.ToString(), "AcDbBlockTableRecord", 2.ToString(), name, 340.ToString(), "0"]);

        var body_ = new List<string>();
        // Flag 2 on the block marks it as having attribute definitions.
        body_.AddRange([0.ToString(), "BLOCK", 5.ToString(), Next(), 330.ToString(), handle, 100.ToString(), "AcDbEntity", 8.ToString(), "0",
            100.ToString(), "AcDbBlockBegin", 2.ToString(), name, 70.ToString(), attributes.Count > 0 ? "2" : "0",
            10.ToString(), "0", 20.ToString(), "0", 30.ToString(), "0", 3.ToString(), name, 1.ToString(), ""]);

        (_target, _owner) = (body_, handle);
        // The finally restores model space even if body throws, so later entities never land
        // inside a half-built block.
        try
        {
            body();
            foreach (var a in attributes)
            {
                Head("ATTDEF", a.Layer);
                body_.AddRange(TextBody(a.At, Cp1252(a.Value), a.Height, a.Angle, a.Align));
                body_.AddRange(["100", "AcDbAttributeDefinition", "3", a.Tag, "2", a.Tag, "70", "0"]);
            }
        }
        finally { _target = null; _owner = ModelSpace; }

        body_.AddRange([0.ToString(), "ENDBLK", 5.ToString(), Next(), 330.ToString(), handle, 100.ToString(), "AcDbEntity", 8.ToString(), "0", 100.ToString(), "AcDbBlockEnd"]);

        // The block is copied out only after ENDBLK, so a failing body leaves no partial block in
        // the file.
        _blocks.AddRange(body_);
    }

    /// <summary>
    /// Inserts a reference to the block <paramref name="rawName"/> at the origin on <paramref name="layer"/>.
    ///
    /// With attributes, each value follows as an ATTRIB owned by the insert, and a SEQEND closes the list.
    /// </summary>
    public void Insert(string rawName, string layer,
        IReadOnlyList<(string Tag, string Value, Vec2 At, double Height, double Angle, string Align, string Layer)> attributes)
    {
        string name = Safe(rawName), handle = Next();
        _out.AddRange([0.ToString(), "INSERT", 5.ToString(), handle, 330.ToString(), ModelSpace, 100.ToString(), "AcDbEntity", 8.ToString(), layer, 100.ToString(), "AcDbBlockReference"]);
        // Group 66 tells readers ATTRIB entities and a SEQEND follow; without attributes it must
        // be absent.
        if (attributes.Count > 0) _out.AddRange([66.ToString(), 1.ToString()]);
        _out.AddRange([2.ToString(), name, 10.ToString(), "0", 20.ToString(), "0", 30.ToString(), "0"]);
        if (attributes.Count == 0) return;
        foreach (var a in attributes)
        {
            _out.AddRange([0.ToString(), "ATTRIB", 5.ToString(), Next(), 330.ToString(), handle, 100.ToString(), "AcDbEntity", 8.ToString(), a.Layer]);
            _out.AddRange(TextBody(a.At, Cp1252(a.Value), a.Height, a.Angle, a.Align));
            _out.AddRange(["100", "AcDbAttribute", "2", a.Tag, "70", "0"]);
        }
        _out.AddRange([0.ToString(), "SEQEND", 5.ToString(), Next(), 330.ToString(), handle, 100.ToString(), "AcDbEntity", 8.ToString(), layer]);
    }

    /// <summary>
    /// The AcDbText group shared by attribute definitions and attributes.
    /// </summary>
    static List<string> TextBody(Vec2 at, string value, double height, double rotation, string align)
    {
        var body = new List<string>(["100", "AcDbText", 10.ToString(), Fmt(at.X), "20", Fmt(at.Y), "30", "0", 40.ToString(), Fmt(height), "1", value, "50", Fmt(rotation), "7", "Standard"]);
        // Any alignment other than center or right is written as left, which needs no second
        // point.
        int a = align == "center" ? 1 : align == "right" ? 2 : 0;
        if (a != 0) body.AddRange([72.ToString(), a.ToString(CultureInfo.InvariantCulture), 11.ToString(), Fmt(at.X), "21", Fmt(at.Y), "31", "0"]);
        return body;
    }

    /// <summary>Appends a LINE entity.</summary>
    public void Line(Vec2 a, Vec2 b, string layer, string? color = null, double? width = null, double[]? dash = null)
    {
        Head("LINE", layer, color, width, dash);
        Target.AddRange(["100", "AcDbLine", 10.ToString(), Fmt(a.X), "20", Fmt(a.Y), "30", "0", 11.ToString(), Fmt(b.X), "21", Fmt(b.Y), "31", "0"]);
    }

    /// <summary>
    /// Appends an LWPOLYLINE entity.
    /// </summary>
    public void Polyline(IReadOnlyList<Vec2> pts, string layer, bool closed, string? color = null, double? width = null)
    {
        // A polyline needs two points; fewer write nothing.
        if (pts.Count < 2) return;
        Head("LWPOLYLINE", layer, color, width);
        Target.AddRange(["100", "AcDbPolyline", 90.ToString(), pts.Count.ToString(CultureInfo.InvariantCulture), 70.ToString(), closed ? "1" : "0"]);
        foreach (var p in pts) Target.AddRange([10.ToString(), Fmt(p.X), "20", Fmt(p.Y)]);
    }

    /// <summary>
    /// Appends a CIRCLE entity.
    /// </summary>
    public void Circle(Vec2 c, double r, string layer, string? color = null, double? width = null, double[]? dash = null)
    {
        Head("CIRCLE", layer, color, width, dash);
        Target.AddRange(["100", "AcDbCircle", 10.ToString(), Fmt(c.X), "20", Fmt(c.Y), "30", "0", 40.ToString(), Fmt(r)]);
    }

    /// <summary>
    /// Appends an ARC entity from <paramref name="startDeg"/> to <paramref name="endDeg"/> counterclockwise around the +z axis.
    /// </summary>
    public void Arc(Vec2 c, double r, double startDeg, double endDeg, string layer, string? color = null, double? width = null, double[]? dash = null)
    {
        Head("ARC", layer, color, width, dash);
        Target.AddRange(["100", "AcDbCircle", 10.ToString(), Fmt(c.X), "20", Fmt(c.Y), "30", "0", 40.ToString(), Fmt(r), "100", "AcDbArc", 50.ToString(), Fmt(startDeg), "51", Fmt(endDeg)]);
    }

    /// <summary>
    /// Appends an ELLIPSE entity around the +z axis: <paramref name="major">the major axis as a vector from the center (not a length)</paramref>,
    /// <paramref name="ratio">minor/major</paramref>, and the <paramref name="start"/> and <paramref name="end"/> parameters in radians.
    /// </summary>
    public void Ellipse(Vec2 c, Vec2 major, double ratio, double start, double end, string layer, string? color = null, double? width = null, double[]? dash = null)
    {
        Head("ELLIPSE", layer, color, width, dash);
        Target.AddRange(["100", "AcDbEllipse", 10.ToString(), Fmt(c.X), "20", Fmt(c.Y), "30", "0", 11.ToString(), Fmt(major.X), "21", Fmt(major.Y), "31", "0", 210.ToString(), "0", 220.ToString(), "0", 230.ToString(), "1", 40.ToString(), Fmt(ratio), "41", Fmt6(start), "42", Fmt6(end)]);
    }

    /// <summary>
    /// Writes the part of a <see cref="PenCurve"/> between two of its parameter values as a CIRCLE, an ARC or an ELLIPSE.
    /// The curve's conjugate semi-axes are turned into principal axes; equal axes give a circle or an arc, unequal ones an ellipse.
    /// A curve that runs clockwise is written from its other end, since DXF arcs and ellipses always run counterclockwise.
    /// </summary>
    public void Curve(PenCurve k, double from, double to, string layer, string? color = null, double? width = null, double[]? dash = null)
    {
        static double Norm(double s) { s %= Tau; return s < 0 ? s + Tau : s; }
        static double Deg(double rad) { double t = rad * 180 / PI % 360; return t < 0 ? t + 360 : t; }

        var u = k.M;
        var n = k.N;

        // Rotating the conjugate pair M, N by this angle makes the two vectors perpendicular: the principal axes.
        double angle = 0.5 * Atan2(2 * Vec2.Dot(u, n), Vec2.Dot(u, u) - Vec2.Dot(n, n));
        var major = u * Cos(angle) + n * Sin(angle);
        var minor = n * Cos(angle) - u * Sin(angle);
        // The angle formula can land on either axis; swapping with the minor negated keeps the
        // pair's turning sense, so the clockwise test below still holds.
        if (minor.Length > major.Length)
        {
            // Keep the longer axis as the major one, so the ratio stays at most 1.
            angle += PI / 2;
            (major, minor) = (minor, major * -1);
        }
        // A degenerate curve with both semi-axes near zero writes nothing.
        if (major.Length < 1e-12) return;

        // A clockwise curve is written from its other end with the parameters negated.
        bool swapped = Vec2.Cross(major, minor) > 0;
        double from_, to_;
        // Counterclockwise pairs negate and reverse the range, so the DXF start is angle - to;
        // clockwise pairs only shift by the axis angle. Both leave to_ - from_ equal to to - from.
        if (!swapped) { (var from__, var to__) = (angle - to, angle - from); (from_, to_) = (from__, to__); }
        else { (var from__, var to__) = (from - angle, to - angle); (from_, to_) = (from__, to__); }
        // A span within 1e-9 of Tau counts as a full revolution, so rounding in Split cannot leave
        // a hairline gap.
        var full = to - from >= Tau - 1e-9;
        var ratio = minor.Length / major.Length;

        // Axes within 1e-7 of each other in ratio are treated as a circle; a true ellipse with
        // ratio 1 would be written as an ellipse otherwise.
        if (Abs(ratio - 1) < 1e-7)
        {
            // Equal axes: a complete revolution is a CIRCLE, a part of one an ARC.
            if (full) { Circle(k.C, major.Length, layer, color, width, dash); return; }
            // psi is the major axis direction; arc angles in DXF are measured from +x, so the
            // parameters are offset by it.
            double psi = Atan2(major.Y, major.X);
            Arc(k.C, major.Length, Deg(psi + from_), Deg(psi + to_), layer, color, width, dash);
            return;
        }
        if (full) { Ellipse(k.C, major, ratio, 0, Tau, layer, color, width, dash); return; }

        // The start is normalised into [0, Tau) but the end keeps the span's length, so it may
        // exceed Tau; e.g. start 6.0 with span 1.0 ends at 7.0.
        double start = Norm(from_);
        Ellipse(k.C, major, ratio, start, start + (to_ - from_), layer, color, width, dash);
    }

    /// <summary>
    /// Splits a pen's stroke segments into pieces of its curves and the straight segments left over.
    /// A segment whose two ends lie on a curve, spanning a short enough parameter interval, is taken as part of that curve;
    /// the intervals taken on one curve are merged into spans.
    /// </summary>
    /// <param name="segments">the stroke geometry: one (from, to) per segment of the stroke</param>
    /// <param name="curves">the curves the stroke may trace</param>
    /// <returns>the curve spans found, and the segments that belong to none of them</returns>
    public static (List<(PenCurve Curve, double From, double To)> Chosen, List<(Vec2 A, Vec2 B)> Left) Split(
        IReadOnlyList<(Vec2 A, Vec2 B)> segments, IReadOnlyList<PenCurve> curves)
    {
        var chosen = new List<(PenCurve, double, double)>();
        if (curves.Count == 0) return (chosen, segments.ToList());
        var used = new bool[segments.Count];
        double eps = 1e-6;

        // Segments sorted by their smaller x, so the ones near a curve are found by binary search.
        int[] order = Enumerable.Range(0, segments.Count).OrderBy(i => Min(segments[i].A.X, segments[i].B.X)).ToArray();
        double[] keys = order.Select(i => Min(segments[i].A.X, segments[i].B.X)).ToArray();

        foreach (var k in curves.Distinct())
        {
            var parts = new List<(double From, double To)>();
            double reach = (k.M.Length + k.N.Length) * 1.000001; // no point of the curve lies farther than this from its center in either direction
            // BinarySearch returns the complement of the insertion point when the key is absent;
            // on duplicates it may return any match, hence the backward walk to the first key in
            // range.
            int i0 = Array.BinarySearch(keys, k.C.X - reach);
            if (i0 < 0) i0 = ~i0;
            while (i0 > 0 && keys[i0 - 1] >= k.C.X - reach) i0--;
            for (int i = i0; i < order.Length && keys[i] <= k.C.X + reach; i++)
            {
                int n = order[i];
                if (used[n]) continue;
                var dA = segments[n].A - k.C;
                var dB = segments[n].B - k.C;

                // A box test before ParamOf, which is dearer; reach bounds |M|+|N| times a tiny
                // margin against rounding.
                if (Abs(dA.X) > reach || Abs(dA.Y) > reach || Abs(dB.X) > reach || Abs(dB.Y) > reach) continue;
                if (k.ParamOf(segments[n].A, eps) is not { } a || k.ParamOf(segments[n].B, eps) is not { } b) continue;
                // On an open curve a parameter just under T0 + Tau is the start point reached from
                // the far side and is folded back to T0.
                if (!k.Whole) { if (a > k.T0 + Tau - 1e-7) a = k.T0; if (b > k.T0 + Tau - 1e-7) b = k.T0; }
                var (lo, hi) = a <= b ? (a, b) : (b, a);

                // On a closed curve the short way between the two parameters crosses the seam.
                if (hi - lo > PI) { if (!k.Whole) continue; (lo, hi) = (hi, lo + Tau); }

                // Too wide a span is no segment of the curve, and a zero span tells nothing.
                if (hi - lo > 2 * PI / 5 || hi - lo < 1e-12) continue;

                // An open curve ends at T0 + Sweep.
                if (!k.Whole && hi > k.T0 + k.Sweep + 1e-7) continue;

                // Marking the segment used keeps a later curve from claiming it, so the first
                // matching curve in Distinct order wins.
                used[n] = true;
                parts.Add((lo, hi));
            }
            if (parts.Count == 0) continue;
            parts.Sort();

            var merged = new List<(double, double)>();
            foreach (var p in parts)
            {
                // Spans touching within 1e-7 are merged; sorting first makes one pass enough.
                if (merged.Count > 0 && p.Item1 <= merged[^1].Item2 + 1e-7) merged[^1] = (merged[^1].Item1, Max(merged[^1].Item2, p.Item2));
                else merged.Add(p);
            }
            // On a closed curve, a last span that reaches round to the first is joined with it across the seam.
            if (k.Whole && merged.Count > 1 && merged[^1].Item2 >= merged[0].Item1 + Tau - 1e-7)
            {
                // The joined span starts at the last span's start and ends past Tau at the first
                // span's end plus Tau.
                merged[0] = (merged[^1].Item1, merged[0].Item2 + Tau);
                merged.RemoveAt(merged.Count - 1);
            }
            foreach (var (lo, hi) in merged)
                chosen.Add((k, lo, Min(hi, lo + Tau)));
        }

        // The leftover segments keep their input order.
        return (chosen, segments.Where((_, i) => !used[i]).ToList());
    }

    /// <summary>
    /// Appends a triangle as a SOLID. A fourth corner equal to the third marks the SOLID as a triangle.
    /// </summary>
    public void Solid(Vec2 a, Vec2 b, Vec2 c, string layer, string? color = null)
    {
        Head("SOLID", layer, color);
        // The AcDbTrace subclass name is what DXF uses for SOLID.
        Target.AddRange(["100", "AcDbTrace", 10.ToString(), Fmt(a.X), "20", Fmt(a.Y), "30", "0", 11.ToString(), Fmt(b.X), "21", Fmt(b.Y), "31", "0", 12.ToString(), Fmt(c.X), "22", Fmt(c.Y), "32", "0", 13.ToString(), Fmt(c.X), "23", Fmt(c.Y), "33", "0"]);
    }

    /// <summary>
    /// Appends a TEXT entity.
    /// </summary>
    /// <param name="at">insertion point</param>
    /// <param name="value">string</param>
    /// <param name="height">height</param>
    /// <param name="layer">layer name</param>
    /// <param name="rotation">counterclockwise, degrees</param>
    /// <param name="align">left, center, right.</param>
    /// <param name="color">overwrites the layer</param>
    /// <param name="oblique">oblique angle, degrees</param>
    public void Text(Vec2 at, string value, double height, string layer, double rotation = 0, string align = "left", string? color = null, double oblique = 0)
    {
        string value_ = Cp1252(value.Replace("\r", " ").Replace("\n", " ").Trim());
        // Text empty after trimming, or with a height that is not positive or is NaN, is dropped.
        if (value_.Length == 0 || !(height > 0)) return;
        Head("TEXT", layer, color);
        Target.AddRange(["100", "AcDbText", 10.ToString(), Fmt(at.X), "20", Fmt(at.Y), "30", "0", 40.ToString(), Fmt(height), "1", value_, "50", Fmt(rotation), "7", "Standard"]);
        // Italic text arrives here as a 12 degree oblique.
        if (oblique != 0) Target.AddRange([51.ToString(), Fmt(oblique)]);
        int a = align == "center" ? 1 : align == "right" ? 2 : 0;
        if (a != 0) Target.AddRange([72.ToString(), a.ToString(CultureInfo.InvariantCulture), 11.ToString(), Fmt(at.X), "21", Fmt(at.Y), "31", "0"]);
        Target.AddRange(["100", "AcDbText"]);
    }

    /// <summary>
    /// The characters CP1252 places in 0x80..0x9F.
    /// </summary>
    static readonly HashSet<char> Cp1252Extra = ['€', '‚', 'ƒ', '„', '…', '†', '‡', 'ˆ', '‰', 'Š', '‹', 'Œ', 'Ž', '‘', '’', '“', '”', '•', '–', '—', '˜', '™', 'š', '›', 'œ', 'ž', 'Ÿ'];
    /// <summary>
    /// Keeps what Windows-1252 can encode and writes any other character as a <c>\U+XXXX</c> escape; a character outside the BMP becomes U+FFFD.
    /// </summary>
    static string Cp1252(string s)
    {
        var b = new StringBuilder(s.Length);
        foreach (var r in s.EnumerateRunes())
        {
            int c = r.Value;
            // Code points 0x80..0x9F pass only when they are CP1252's own characters; C1 controls
            // are escaped.
            if (c < 0x80 || c is >= 0xA0 and <= 0xFF || r.IsBmp && Cp1252Extra.Contains((char)c)) { b.Append(r); continue; }
            b.Append(@"\U+"); b.Append((r.IsBmp ? c : 0xFFFD).ToString("X4"));
        }
        return b.ToString();
    }

    /// <summary>
    /// The LTYPE records of the line types used. Each element of a pattern is written as a simple dash (positive) or gap (negative),
    /// scaled by the pattern scale.
    /// </summary>
    List<string> LineTypes()
    {
        var o = new List<string>();
        foreach (var (n, vs) in _lineTypes)
        {
            // Even indices are dashes and stay positive, odd ones are gaps and turn negative, as
            // LTYPE expects.
            double[] p = [.. vs.Select((v, i) => (i % 2 == 0 ? v : -v) * _patternScale)];
            o.AddRange(["0", "LTYPE", 5.ToString(), Next(), 330.ToString(), "2", 100.ToString(), "AcDbSymbolTableRecord", 100.ToString(), "AcDbLinetypeTableRecord",
                2.ToString(), n, 70.ToString(), "0", 3.ToString(), n, 72.ToString(), "65", 73.ToString(), p.Length.ToString(CultureInfo.InvariantCulture), 40.ToString(), Fmt(p.Sum(Abs))]);
            foreach (double v in p) o.AddRange(["49", Fmt(v), "74", "0"]);
        }
        return o;
    }

    /// <summary>The <see cref="_layers"/> entries as LAYER table records, bar those the skeleton already defines.</summary>
    List<string> LayerTableRecords()
    {
        var o = new List<string>();
        foreach (var (n, l) in _layers)
        {
            if (SkeletonLayers.Contains(n, StringComparer.OrdinalIgnoreCase)) continue;
            o.AddRange(["0", "LAYER", 5.ToString(), Next(), 330.ToString(), "1", 100.ToString(), "AcDbSymbolTableRecord", 100.ToString(), "AcDbLayerTableRecord",
                2.ToString(), n, 70.ToString(), "0", 62.ToString(), AciOf(l.Color).ToString(CultureInfo.InvariantCulture), 420.ToString(), TrueColor(l.Color).ToString(CultureInfo.InvariantCulture),
                6.ToString(), l.LineType, 370.ToString(), l.Weight.ToString(CultureInfo.InvariantCulture), 390.ToString(), PlotStyle]);
        }
        return o;
    }

    // The R2000 frame around the entities comes from the embedded `dxf-r2000-skeleton.dxf`, which holds placeholders for the
    // line types, layers, block records, blocks, entities, their counts and the handle seed. Its layer table already holds these layers.
    static readonly string[] SkeletonLayers = ["0", "Defpoints"];
    const int SkeletonLineTypes = 3; // ByBlock, ByLayer, Continuous

    static string Skeleton()
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(DxfWriter), "dxf-r2000-skeleton.dxf")!;
        return new StreamReader(s).ReadToEnd().ReplaceLineEndings("\n");
    }

    /// <summary>
    /// The $INSUNITS value written to the header; 4 (millimetres) is the skeleton's own.
    /// </summary>
    public int Units { get; init; } = 4;

    /// <summary>
    /// Completes the skeleton with everything written so far and returns the file as Windows-1252 bytes,
    /// with <paramref name="comment"/> on one line as its leading 999 comment.
    /// </summary>
    public byte[] Bytes(string comment)
    {
        // Group code / value pairs one per line, codes right-aligned to three columns.
        static string Pairs(List<string> l) => string.Concat(l.Select((v, i) => (i % 2 == 0 ? v.PadLeft(3) : v) + "\n"));

        var lineTypes = LineTypes();
        var layers = LayerTableRecords();
        // Must count the same layers LayerTableRecords writes, plus the skeleton's own, or the
        // table count is wrong.
        int layerCount = SkeletonLayers.Length + _layers.Keys.Count(n => !SkeletonLayers.Contains(n, StringComparer.OrdinalIgnoreCase));

        // The skeleton begins with a 999 comment line; it is replaced by the caller's comment.
        string body = Skeleton() is var d && d.IndexOf('\n', 4) is var c1 ? "999\n" + comment.Replace("\n", " ") + d[c1..] : d;
        // Replaced only when it differs, since the skeleton already holds 4.
        if (Units is not 4) body = body.Replace("$INSUNITS\n 70\n4\n", "$INSUNITS\n 70\n" + Units.ToString(CultureInfo.InvariantCulture) + "\n");
        body = body
            .Replace($"{{{{BLOCKRECORDS}}}}\n", Pairs(_blockRecords))
            .Replace($"{{{{BLOCKS}}}}\n", Pairs(_blocks))
            .Replace("{{BLOCKRECORDCOUNT}}", (2 + _blockCount).ToString(CultureInfo.InvariantCulture));
        // HANDSEED is read after LineTypes and LayerTableRecords ran, since they draw handles too.
        body = body.Replace("{{LTYPES}}\n", Pairs(lineTypes))
            .Replace("{{LAYERS}}\n", Pairs(layers))
            .Replace("{{ENTITIES}}\n", Pairs(_out))
            .Replace("{{HANDSEED}}", _handle.ToString("X"))
            .Replace("{{LTYPECOUNT}}", (SkeletonLineTypes + _lineTypes.Count).ToString(CultureInfo.InvariantCulture))
            .Replace("{{LAYERCOUNT}}", layerCount.ToString(CultureInfo.InvariantCulture));

        // Encoded as Windows-1252, the range Cp1252 keeps text in.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(1252).GetBytes(body);
    }

    /// <summary>Writes a whole page as a DXF file, with y flipped to point up.</summary>
    public static byte[] Page(PaperPage page, string comment, int units = 4, List<string>? warnings = null)
    {
        // Page y grows downward; DXF y grows upward.
        Vec2 FlipY(Vec2 p) => new(p.X, page.H - p.Y);
        var w = new DxfWriter { Units = units };

        // Pens that belong to a named block are written into that block's definition, and their tagged texts become its attributes.
        // Each block is inserted once, after the free pens.
        var inserts = new List<(string Name, List<(string Tag, string Value, Vec2 At, double Height, double Angle, string Align, string Layer)> Attrs)>();
        foreach (var group in page.Pens.Where(p => p.Block is not null).GroupBy(p => p.Block!))
        {
            var attrs = new List<(string, string, Vec2, double, double, string, string)>();
            var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pen in group)
                foreach (var t in pen.Texts.Where(t => t.Tag is not null))
                {
                    string tag = Safe(t.Tag!).ToUpperInvariant().Replace(' ', '_');
                    string name = tag;
                    // Tags are deduplicated ignoring case, e.g. two "Date" tags become DATE and
                    // DATE_2.
                    for (int i = 2; !tags.Add(name); i++) name = $"{tag}_{i}";
                    var (a, align) = AttributeAnchor(t, FlipY);
                    attrs.Add((name, t.Text.Replace("\r", " ").Replace("\n", " ").Trim(), a, t.Height, t.Angle, align, w.Layer("TEXT", pen.Stroke ?? "#000000", 0.18, null)));
                }

            w.Block(group.Key, () =>
            {
                // Tagged texts are left out of the block body because they are written as
                // attributes.
                foreach (var pen in group) Emit(w, pen, FlipY, t => t.Tag is null, warnings);
            }, attrs);
            inserts.Add((group.Key, attrs));
        }
        foreach (var pen in page.Pens.Where(p => p.Block is null)) Emit(w, pen, FlipY, _ => true, warnings);
        // Blocks are inserted after the free pens so their inserts come last in the entities.
        foreach (var (name, attrs) in inserts) w.Insert(name, w.Layer("TITLE", "#000000", 0.25, null), attrs);
        return w.Bytes(comment);
    }

    /// <summary>
    /// The flipped insertion point of a text and its DXF alignment; a text centred on its baseline is moved down by half its height.
    /// </summary>
    static (Vec2 At, string Align) AttributeAnchor(PenText t, Func<Vec2, Vec2> flip)
    {
        double rad = t.Angle * PI / 180;
        // Only a middle baseline is shifted, along the text's rotated up direction.
        var topOf = t.Baseline switch { "middle" => new Vec2(-Sin(rad), Cos(rad)) * (t.Height / 2), _ => new Vec2(0, 0) };
        string align = t.Anchor switch { "middle" => "center", "end" => "right", _ => "left" };
        return (flip(t.At) - topOf, align);
    }

    /// <summary>
    /// Writes one pen's fill, stroke and the texts <paramref name="keep"/> accepts, each point passed through <paramref name="flip"/>.
    /// </summary>
    static void Emit(DxfWriter w, Pen pen, Func<Vec2, Vec2> flip, Func<PenText, bool> keep, List<string>? warnings)
    {
        if (pen.Fill is not null && pen.Loops.Count > 0)
        {
            string l = w.Layer(pen.Layer, pen.Fill!, 0, null);

            // Loops that could not be triangulated, written as closed outlines instead.
            var fallback = new List<Vec2[]>();

            void Face(Vec2 a, Vec2 b, Vec2 c, string layer, string? color)
            {
                var sa = flip(a); var sb = flip(b); var sc = flip(c);
                w.Solid(sa, sb, sc, layer, color);
            }

            foreach (var (a, b, c) in Triangles(pen.Loops, fallback)) Face(a, b, c, l, pen.Fill);

            foreach (var loop in fallback) w.Polyline(loop.Select(flip).ToList(), l, true, pen.Fill);
            if (fallback.Count > 0) warnings?.Add($"A fill on layer {pen.Layer} could not be filled in the DXF: its outline ({fallback.Count} loop{(fallback.Count == 1 ? "" : "s")}) is written instead.");
        }
        if (pen.Stroke is not null && pen.Segments.Count > 0)
        {
            string l = w.Layer(pen.Layer, pen.Stroke!, pen.Width, pen.Dash);

            // Segments that trace the pen's curves are written as arcs and ellipses, the rest as lines.
            var (chosen, rest) = Split(pen.Segments, pen.Curves);
            foreach (var (k, from, to) in chosen) w.Curve(k.Map(flip), from, to, l, pen.Stroke, pen.Width, pen.Dash);
            foreach (var (a, b) in rest) w.Line(flip(a), flip(b), l, pen.Stroke, pen.Width, pen.Dash);
        }
        if (pen.Texts.Count > 0)
        {
            string l = w.Layer("TEXT", pen.Stroke ?? "#000000", 0.18, null);
            foreach (var t in pen.Texts.Where(keep))
            {
                var (a, align) = AttributeAnchor(t, flip);
                w.Text(a, t.Text, t.Height, l, t.Angle, align, pen.Stroke, t.Italic ? 12 : 0);
            }
        }
    }

    /// <summary>
    /// Triangulates the area the loops enclose by nesting depth: even depth is material, odd depth a hole.
    /// Loops the triangulator rejects are added to <paramref name="failed"/>.
    /// </summary>
    public static IEnumerable<(Vec2 A, Vec2 B, Vec2 C)> Triangles(List<IReadOnlyList<Vec2>> loops, List<Vec2[]>? failed = null)
    {
        // The depth of a loop is the number of other loops that contain a point inside it.
        var ls = loops.Where(l => l.Count >= 3).Select(l => l.ToArray()).ToList();
        var inner = ls.Select(Polygon2.InteriorPoint).ToArray();
        var box = ls.Select(p => (X0: p.Min(v => v.X), Y0: p.Min(v => v.Y), X1: p.Max(v => v.X), Y1: p.Max(v => v.Y))).ToArray();
        int[] depth = [.. Enumerable.Range(0, ls.Count).Select(i => Enumerable.Range(0, ls.Count).Count(j =>
            j != i && inner[i].X >= box[j].X0 && inner[i].X <= box[j].X1 && inner[i].Y >= box[j].Y0 && inner[i].Y <= box[j].Y1 && Polygon2.Contains(ls[j], inner[i])))];
        for (int i = 0; i < ls.Count; i++)
        {
            // Odd depths are holes; each even loop is triangulated with the loops one level deeper
            // that it contains.
            if (depth[i] % 2 != 0) continue;
            var holes = Enumerable.Range(0, ls.Count).Where(j => depth[j] == depth[i] + 1 && Polygon2.Contains(ls[i], inner[j])).ToList();
            var pts = new List<Vec3>();
            int[] outer = [.. ls[i].Select(p => { int j = pts.Count; pts.Add(new(p.X, p.Y, 0)); return j; })];
            var group = holes.Select(j => ls[j].Select(p => { int k = pts.Count; pts.Add(new(p.X, p.Y, 0)); return k; }).ToArray()).ToArray();
            IEnumerable<(int A, int B, int C)> tris;
            // The tolerance 1e-14 is passed to the triangulator as is; the normal +z fixes the
            // winding sense.
            try { tris = Triangulator.Face(pts, outer, group, new(0, 0, 1), 1e-14).ToList(); }

            // A face the triangulator rejects is handed back with its holes, to be written as outlines.
            catch (Exception) { failed?.Add(ls[i]); failed?.AddRange(holes.Select(j => ls[j])); continue; }
            foreach (var (a, b, c) in tris) yield return (new(pts[a].X, pts[a].Y), new(pts[b].X, pts[b].Y), new(pts[c].X, pts[c].Y));
        }
    }
}
