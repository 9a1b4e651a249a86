using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Zensaren.Alignments;
using Zensaren.Drawing.Documents;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>LandXML 1.2 — the interchange format (Civil 3D, Bentley, surveying). This writes a
/// valid core document: Units, Surfaces with their TIN faces (COGO survey points too), Alignments
/// with Line/Curve/Spiral geometry, Profiles with vertical curves. The SaveFile command picks the
/// TIN surfaces and the project's alignments and elevation; API callers hand both in directly.</summary>
public static class LandXml
{
    /// <summary>Speed rule containing this station — rules are ordered by From.</summary>
    static SpeedOut? SpeedAt(IReadOnlyList<SpeedOut>? rows, double station)
    {
        if (rows is null || rows.Count == 0) return null;
        var best = rows[0];
        foreach (var row in rows)
        {
            // Stops at the first rule starting beyond the station, so the result is the last rule
            // with From ≤ station. A station before every rule still gets the first rule, not
            // null.
            if (row.From > station + 1e-9) break;
            best = row;
        }
        return best;
    }

    /// <summary>Chainage label — 1+234.50 reads better in a Speeds property than 1234.5,
    /// and matches the panel's live stationing display.</summary>
    static string Km(double station)
    {
        // Floor keeps negative stations consistent: -0.5 gives km -1 and a remainder of 999.50, so
        // "-1+999.50".
        var km = Math.Floor(station / 1000);
        return $"{km.ToString("0", CultureInfo.InvariantCulture)}+{(station - km * 1000).ToString("000.00", CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Three decimals (millimetres) is enough for coordinates; trailing zeros are dropped, and the
    /// invariant culture keeps '.' as the decimal mark whatever the locale.
    /// </summary>
    static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Most rail fields are metres-scale until the last: gauge 1.440453/1.5 and
    /// radius 1188.546… come back bit-exact, where three decimals would lose 1e-4.</summary>
    static string F6(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

    static string Esc(string s) => DocText.Xml(s);

    /// <summary>LandXML co-ordinates are "northing easting" — Y is north, X is east.</summary>
    static string NE(double x, double y) => F(y) + " " + F(x);

    /// <summary>A LandXML document: surfaces (<see cref="Zensaren.Geometry.Tin"/> faces) and alignments.
    /// Each surface brings its own level <c>Shift</c>; an alignment brings its speeds, station
    /// equations and measured points.</summary>
    public static string Write(IReadOnlyList<(string Name, Tin Tin, double Shift)> surfaces, IReadOnlyList<AlignmentOut>? alignments = null)
    {
        var sb = new StringBuilder();
        var now = DateTime.UtcNow;
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
        sb.Append($"<LandXML xmlns=\"http://www.landxml.org/schema/LandXML-1.2\" version=\"1.2\" date=\"{now:yyyy-MM-dd}\" time=\"{now:HH:mm:ss}\">\n");
        sb.Append("  <Units><Metric linearUnit=\"meter\" areaUnit=\"squareMeter\" volumeUnit=\"cubicMeter\" temperatureUnit=\"celsius\" pressureUnit=\"milliBars\" angularUnit=\"decimal degrees\" directionUnit=\"decimal degrees\"/></Units>\n");
        sb.Append("  <Application name=\"Zensaren\" manufacturer=\"Dorrovel BIM Studio\"/>\n");

        if (surfaces.Count > 0)
        {
            sb.Append("  <Surfaces>\n");
            foreach (var (name, tin, shift) in surfaces)
            {
                sb.Append($"    <Surface name=\"{Esc(name)}\">\n      <Definition surfType=\"TIN\">\n        <Pnts>\n");
                for (int i = 0; i < tin.Points.Count; i++)
                {
                    var p = tin.Points[i];
                    // Ids are 1-based positions, matching the 1-based face indices below. The
                    // level shift is added to Z only.
                    sb.Append($"          <P id=\"{i + 1}\">{F(p.Y)} {F(p.X)} {F(p.Z + shift)}</P>\n");
                }
                sb.Append("        </Pnts>\n        <Faces>\n");
                foreach (var (a, b, c) in tin.Triangles) sb.Append($"          <F>{a + 1} {b + 1} {c + 1}</F>\n");
                sb.Append("        </Faces>\n      </Definition>\n    </Surface>\n");
            }
            sb.Append("  </Surfaces>\n");
        }

        // CgPoints are written before Alignments, one block per alignment that has measured
        // points.
        foreach (var a in alignments ?? [])
        {
            // Measured centre line — LandXML wants north,east first, and Z last (omitted when NaN).
            // Chainage rides in desc.
            if (a.Existing is { Count: > 0 } ex)
            {
                sb.Append($"  <CgPoints name=\"{Esc(a.Name)} existing\" desc=\"Measured centre line\">\n");
                for (int i = 0; i < ex.Count; i++)
                {
                    var e = ex[i];
                    sb.Append($"    <CgPoint name=\"{Esc(a.Name)} {i + 1}\" code=\"EXISTING\" desc=\"{Km(e.Chainage)}\">{NE(e.P.X, e.P.Y)}{(double.IsNaN(e.P.Z) ? "" : " " + F(e.P.Z))}</CgPoint>\n");
                }
                sb.Append("  </CgPoints>\n");
            }
        }

        if (alignments is { Count: > 0 })
        {
            sb.Append("  <Alignments>\n");
            foreach (var a in alignments) WriteAlignment(sb, a);
            sb.Append("  </Alignments>\n");
        }
        sb.Append("</LandXML>\n");
        return sb.ToString();
    }

    static void WriteAlignment(StringBuilder sb, AlignmentOut a)
    {
        var prepared = a.Alignment.Prepared();
        var h = prepared.Horizontal;
        sb.Append($"    <Alignment name=\"{Esc(a.Name)}\" length=\"{F(prepared.Length)}\" staStart=\"{F(prepared.StartStation)}\"{(a.Description is null ? "" : $" desc=\"{Esc(a.Description)}\"")}>\n      <CoordGeom>\n");
        for (int k = 0; k < h.Segments.Count; k++)
        {
            var s = h.Segments[k].Segment;
            double start = h.Starts[k], len = s.Length;
            var p0 = h.At(start); var p1 = h.At(start + len);
            double c1 = Alignment.CurvatureOf(s.StartRadius), c2 = Alignment.CurvatureOf(s.EndRadiusOf);
            // A segment with zero curvature at both ends is written as a Line whatever its type.
            if (s.Type == HorizontalType.Line || (c1 == 0 && c2 == 0))
            {
                sb.Append($"        <Line length=\"{F(len)}\"><Start>{NE(p0.X, p0.Y)}</Start><End>{NE(p1.X, p1.Y)}</End></Line>\n");
            }
            else if (s.Type == HorizontalType.CircularArc)
            {
                // Only one end radius may be set on an arc, so either is taken. Positive curvature
                // bends left (ccw), and the centre lies 1/c along the left normal; a negative c
                // puts it on the right.
                double c = c1 != 0 ? c1 : c2;
                var centre = p0.P + p0.Left * (1 / c);
                sb.Append($"        <Curve rot=\"{(c > 0 ? "ccw" : "cw")}\" radius=\"{F(Math.Abs(1 / c))}\" length=\"{F(len)}\"><Start>{NE(p0.X, p0.Y)}</Start><Center>{NE(centre.X, centre.Y)}</Center><End>{NE(p1.X, p1.Y)}</End></Curve>\n");
            }
            else
            {
                double cross = Math.Cos(p0.Direction) * Math.Sin(p1.Direction) - Math.Sin(p0.Direction) * Math.Cos(p1.Direction);
                // Intersects the start tangent with the end tangent to place the PI: arm is the
                // distance from Start along the start tangent. With nearly parallel tangents
                // (cross under 1e-12) there is no intersection, so the PI falls at half the
                // length.
                double arm = Math.Abs(cross) > 1e-12 ? ((p1.X - p0.X) * Math.Sin(p1.Direction) - (p1.Y - p0.Y) * Math.Cos(p1.Direction)) / cross : len / 2;
                var pi = p0.P + p0.Tangent * arm;
                sb.Append($"        <Spiral length=\"{F(len)}\" radiusStart=\"{R(c1)}\" radiusEnd=\"{R(c2)}\" rot=\"{((c1 != 0 ? c1 : c2) > 0 ? "ccw" : "cw")}\" spiType=\"{SpiralTypes.GetValueOrDefault(s.Type, "clothoid")}\"><Start>{NE(p0.X, p0.Y)}</Start><PI>{NE(pi.X, pi.Y)}</PI><End>{NE(p1.X, p1.Y)}</End></Spiral>\n");
            }
        }
        sb.Append("      </CoordGeom>\n");

        // Equation positions are distances along the alignment, so the start station is added to
        // give staInternal.
        foreach (var eq in new Stationing(prepared.StartStation, prepared.Length, a.Equations).Equations)
            sb.Append($"      <StaEquation staAhead=\"{F(eq.Ahead)}\" staBack=\"{F(eq.Back)}\" staInternal=\"{F(prepared.StartStation + eq.At)}\"/>\n");

        var vertical = a.Alignment.Vertical ?? [];
        // Only points with an elevation can enter the profile; they are sorted by station because
        // the PntList2D must run in order.
        var existing = a.Existing?.Where(e => !double.IsNaN(e.P.Z)).OrderBy(e => e.Station).ToList() ?? [];
        bool profile = vertical.Count > 0 && prepared.Vertical is not null;
        // Metres to millimetres; NaN (no recorded value) writes nothing.
        static string Mm(double rx) => double.IsNaN(rx) ? "" : (rx * 1000).ToString("0.0", CultureInfo.InvariantCulture);
        string R(double κ) => κ == 0 ? "INF" : F(Math.Abs(1 / κ));
        // The Profile element holds a ProfSurf, a ProfAlign, or both. It needs either at least two
        // existing points or a vertical profile that has been prepared.
        if (profile || existing.Count >= 2)
        {
            sb.Append($"      <Profile name=\"{Esc(a.Name)}\">\n");
        }
        // The surveyed existing grade as station/elevation pairs.
        if (existing.Count >= 2)
            sb.Append($"        <ProfSurf name=\"{Esc(a.Name)} existing\"><PntList2D>{string.Join(" ", existing.Select(e => F(e.Station) + " " + F(e.P.Z)))}</PntList2D></ProfSurf>\n");
        if (profile)
        {
            string St(double d) => F(prepared.StartStation + d);
            sb.Append($"        <ProfAlign name=\"{Esc(a.Name)}\">\n");
            // The first PVI is the profile start. A grade segment adds a PVI only where it meets
            // the grade before it directly; its other ends are the PVIs of the curves around it.
            sb.Append($"          <PVI>{St(vertical[0].StartDistAlong)} {F(vertical[0].StartHeight)}</PVI>\n");
            VerticalSegment? before = null;
            foreach (var v in vertical)
            {
                if (v.Type == VerticalType.ConstantGradient && before?.Type == VerticalType.ConstantGradient)
                    sb.Append($"          <PVI>{St(v.StartDistAlong)} {F(v.StartHeight)}</PVI>\n");
                before = v;
                if (v.Type != VerticalType.ConstantGradient)
                {
                    // The end height comes from the stored profile, not from re-integrating the gradients.
                    double len = v.HorizontalLength, g1 = v.StartGradient, g2 = v.EndGradient;
                    // Falls back to the parabolic end height when the prepared profile has no
                    // value at that distance.
                    double end = prepared.Vertical.At(v.EndDistAlong) is { } pt ? pt.Z : v.StartHeight + (g1 + g2) / 2 * len;
                    // Offset of the intersection of the two grade lines from the curve start,
                    // solved so the PVI sits where g1 from the start meets g2 back from the end.
                    // For a symmetric parabola, end = start + (g1+g2)/2·len gives d = len/2; with
                    // equal grades the same midpoint is used.
                    double d = Math.Abs(g1 - g2) > 1e-12 ? (end - v.StartHeight - g2 * len) / (g1 - g2) : len / 2;
                    string mid = $"{St(v.StartDistAlong + d)} {F(v.StartHeight + g1 * d)}";
                    // Only a circular curve with a non-zero radius is written as CircCurve;
                    // anything else is written as a parabola.
                    if (v.Type == VerticalType.CircularArc && v.RadiusOfCurvature is { } rv && rv != 0)
                        sb.Append($"          <CircCurve length=\"{F(len)}\" radius=\"{F(System.Math.Abs(rv))}\">{mid}</CircCurve>\n");
                    else
                        sb.Append($"          <ParaCurve length=\"{F(len)}\">{mid}</ParaCurve>\n");
                }
            }
            var last = vertical[^1];
            // The closing PVI takes its height from the prepared profile, and the start height is
            // used if that is unavailable.
            sb.Append($"          <PVI>{St(last.EndDistAlong)} {F(prepared.Vertical.At(last.EndDistAlong)?.Z ?? last.StartHeight)}</PVI>\n");
            sb.Append("        </ProfAlign>\n");
        }
        if (profile || existing.Count >= 2) sb.Append("      </Profile>\n");

        var cant = a.Alignment.Cant;
        if (cant is { Segments: { Count: > 0 } })
        {
            // With one rail level everywhere, rotation is about the inside rail.
            bool flat = cant.Segments.All(s => Math.Min(Math.Abs(s.StartCantLeft), Math.Abs(s.StartCantRight)) < 1e-9
                && Math.Min(Math.Abs(s.EndLeft), Math.Abs(s.EndRight)) < 1e-9);
            sb.Append($"      <Cant name=\"{Esc(a.Name)}\" gauge=\"{F6(cant.RailHeadDistance)}\" rotationPoint=\"{(flat ? "insideRail" : "center")}\">\n");
            void Station(double d, double left, double right, CantType? next)
            {
                // Curvature sets the rotation sense; on a straight (κ0 = 0) the sign of the cant
                // itself stands in. The clamp keeps d within the horizontal length, since cant may
                // run past its ends.
                double cant = right - left, κ0 = h.At(Math.Clamp(d, 0, h.Length)).Curvature; double κ = κ0 != 0 ? κ0 : cant;
                var speed = SpeedAt(a.Speeds, prepared.StartStation + d);
                sb.Append($"        <CantStation station=\"{F(prepared.StartStation + d)}\" appliedCant=\"{F6(Math.Abs(cant))}\" curvature=\"{(κ < 0 ? "cw" : "ccw")}\"");
                if (speed is not null) sb.Append($" speed=\"{F(speed.Speed)}\"");
                if (next is { } t && CantTransitions.TryGetValue(t, out var name)) sb.Append($" transitionType=\"{name}\"");
                // Cant against the curve's bend is flagged adverse; it is never flagged on a
                // straight or with zero cant.
                if (κ0 != 0 && cant != 0 && Math.Sign(κ0) != Math.Sign(cant)) sb.Append(" adverse=\"true\"");
                sb.Append("/>\n");
            }
            // Each segment writes only its start station, and the type given is the transition
            // that follows it. The last segment's end is written after the loop with no
            // transition.
            foreach (var s in cant.Segments) Station(s.StartDistAlong, s.StartCantLeft, s.StartCantRight, s.Type);
            var last = cant.Segments[^1];
            Station(last.EndDistAlong, last.EndLeft, last.EndRight, null);
            sb.Append("      </Cant>\n");
        }

        // Design speed per zone.
        if (a.Speeds is { Count: > 0 })
        {
            sb.Append("      <Feature code=\"Speeds\" source=\"Zensaren\">\n");
            foreach (var r in a.Speeds)
                sb.Append($"        <Property label=\"{F(r.From)}\" value=\"{F(r.Speed)}{(r.MinSpeed is { } m ? " " + F(m) : "")}\"/>\n");
            sb.Append("      </Feature>\n");
        }
        // Each measured point's deviation — value carries chainage then slew then lift in
        // millimetres; LandXML 1.2 has no typed home for either.
        if (a.Existing is { Count: > 0 } shifted)
        {
            // Sorted by station, so the order can differ from the CgPoints above, which keep the
            // input order.
            sb.Append("      <Feature name=\"Shifts: chainage, slew (+ left), lift (+ up), mm\" code=\"TrackShifts\" source=\"Zensaren\">\n");
            foreach (var e in shifted.OrderBy(e => e.Station))
                sb.Append($"        <Property label=\"{F(e.Station)}\" value=\"{F(e.Chainage)} {Mm(e.Slew)} {Mm(e.Lift)}\"/>\n");
            sb.Append("      </Feature>\n");
        }
        sb.Append("    </Alignment>\n");
    }


    /// <summary>The file's native length unit as metres per unit — survey LandXML is
    /// often feet or millimetres, and ignoring the tag leaves the surface vertically wrong.
    /// Defaults to one metre (per the Units block this writer emits).</summary>
    public static double LinearUnit(XDocument doc)
        => doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Units")
            ?.Elements().Select(e => (string?)e.Attribute("linearUnit")).FirstOrDefault(u => u is not null) switch
        {
            "millimeter" => 0.001,
            "centimeter" => 0.01,
            "kilometer" => 1000.0,
            "foot" => 0.3048,      // international foot
            "USSurveyFoot" => 0.3048006096012192,
            "inch" => 0.0254,
            "mile" => 1609.344,
            _ => 1.0,
        };

    /// <summary>Whitespace-separated numbers — LandXML packs coordinates as text.</summary>
    static double[] Numbers(string text)
        => text.Split([' ', '\t', '\n', '\r', ','], StringSplitOptions.RemoveEmptyEntries)
            .Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN)
            .ToArray();

    /// <summary>The surfaces of a LandXML document as engine-ready records: vertices as the
    /// file's own X=easting/Y=northing/Z=up (N/E swapped from the wire), faces converted to
    /// 0-based indices. Faces needing vertices never declared are dropped rather than guessed.</summary>
    public static List<Surface> Surfaces(string xml)
    {
        XDocument doc;
        // Malformed XML is reported as a command error rather than a parser exception.
        try { doc = XDocument.Parse(xml); }
        catch (XmlException e) { throw new CommandException($"Not a LandXML file: {e.Message}"); }
        var found = new List<Surface>();
        double unit = LinearUnit(doc);
        foreach (var surface in doc.Descendants().Where(e => e.Name.LocalName == "Surface"))
        {
            var points = new List<Vec3>();
            var byId = new Dictionary<string, int>(); // wire id → index, -1 = rejected
            foreach (var p in surface.Descendants().Where(e => e.Name.LocalName == "P"))
            {
                var n = Numbers(p.Value);
                // A point without an id gets its ordinal, counting the points rejected so far.
                var id = (string?)p.Attribute("id") ?? (byId.Count + 1).ToString(CultureInfo.InvariantCulture);
                // Points with fewer than three finite numbers are marked -1, so faces that use
                // them are dropped. TryAdd keeps the first entry when an id is repeated.
                if (n.Length < 3 || !n.Take(3).All(double.IsFinite))
                    byId.TryAdd(id, -1);
                else
                {
                    byId.TryAdd(id, points.Count);
                    // Document native → metres.
                    points.Add(new Vec3(n[1] * unit, n[0] * unit, n[2] * unit));
                }
            }
            // A surface with fewer than three usable points is skipped entirely.
            if (points.Count < 3) continue;
            // i="1" marks a hole boundary: "Defines the interior areas that should be ignored
            // when building a TIN" — these are outlines, not faces, and counting their three
            // vertices as a triangle would both invent and orphan.
            var fs = surface.Descendants().Where(e => e.Name.LocalName == "F").ToList();
            var triangles = new List<(int, int, int)>();
            foreach (var f in fs)
            {
                if ((string?)f.Attribute("i") == "1") continue;
                var n = f.Value.Split([' ', '\t', '\n', '\r', ','], StringSplitOptions.RemoveEmptyEntries);
                if (n.Length < 3) continue;
                var idx = n.Take(3)
                    .Select(x => byId.TryGetValue(x, out int i) ? i : -1)
                    .ToArray();
                // Faces that name an unknown or rejected vertex, or repeat a vertex, are
                // degenerate and are skipped.
                if (idx.All(i => i >= 0) && idx.Distinct().Count() == 3)
                    triangles.Add((idx[0], idx[1], idx[2]));
            }
            // Points no face uses are dropped and the faces re-indexed.
            var used = triangles.SelectMany(t => new[] { t.Item1, t.Item2, t.Item3 }).ToHashSet();
            // When there are no triangles at all, every point is kept unchanged.
            if (triangles.Count > 0 && used.Count < points.Count)
            {
                int[] index = new int[points.Count];
                var compact = new List<Vec3>();
                for (int i = 0; i < points.Count; i++)
                {
                    index[i] = used.Contains(i) ? compact.Count : -1;
                    if (index[i] >= 0) compact.Add(points[i]);
                }
                triangles = triangles.Select(t => (index[t.Item1], index[t.Item2], index[t.Item3])).ToList();
                points = compact;
            }
            // Faces is the raw count of F elements, holes and dropped faces included, so it can
            // exceed the number of triangles.
            found.Add(new Surface((string?)surface.Attribute("name") ?? "Surface", points, fs.Count, triangles));
        }
        return found;
    }

    /// <summary>Alignment sources, each yielding the alignments it finds in a model view.</summary>
    public static IReadOnlyList<Func<IModelView, IEnumerable<AlignmentOut>>> AlignmentSources { get; set; } = [];

    static readonly Dictionary<HorizontalType, string> SpiralTypes = new()
    {
        [HorizontalType.Clothoid] = "clothoid",
        [HorizontalType.Cubic] = "cubic",
        [HorizontalType.BlossCurve] = "bloss",
        [HorizontalType.CosineCurve] = "cosine",
        [HorizontalType.SineCurve] = "sinusoid",
        [HorizontalType.HelmertCurve] = "biquadratic",
        [HorizontalType.VienneseBend] = "weinerBogen",
    };
    static readonly Dictionary<CantType, string> CantTransitions = new()
    {
        [CantType.LinearTransition] = "clothoid",
        [CantType.BlossCurve] = "bloss",
        [CantType.CosineCurve] = "cosine",
        [CantType.SineCurve] = "sinusoid",
        [CantType.HelmertCurve] = "biquadraticParabola",
        [CantType.VienneseBend] = "weinerBogen",
    };

    /// <summary>One alignment, with everything the writer needs beyond geometry: stationing resets,
    /// the project speed rules as surveyor properties and the measured points.</summary>
    /// <param name="Existing">Measured centre-line points — written as &lt;CgPoints&gt; with code
    /// <c>EXISTING</c> and the chainage label in desc.</param>
    public sealed record AlignmentOut(
        string Id,
        string Name,
        Alignment Alignment,
        IReadOnlyList<SpeedOut>? Speeds = null,
        string? Description = null,
        IReadOnlyList<StationEquation>? Equations = null,
        IReadOnlyList<ExistingPoint>? Existing = null);

    /// <summary>A speed rule applying from station From on.</summary>
    public sealed record SpeedOut(double From, double Speed, double? MinSpeed = null);

    /// <summary>A measured point: chainage label, station on the alignment, position, and its
    /// slew (+ left) and lift (+ up) in metres.</summary>
    public sealed record ExistingPoint(double Chainage, double Station, Vec3 P, double Slew, double Lift);

    public sealed record Surface(
        string Name,
        List<Vec3> Points,
        int Faces,
        IReadOnlyList<(int A, int B, int C)> Triangles);
}
