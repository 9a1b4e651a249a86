using Zensaren.Geometry;
using Zensaren.Alignments;

namespace Zensaren.Civil;

/// <summary>A geometric path taken by station: straights, or an alignment's
/// segments where it has curves.</summary>
public sealed class Chain
{
    private readonly double[] _at;
    private readonly PreparedAlignment? _prep;
    private readonly bool[] _curved;

    /// <summary>The chain's vertices.</summary>
    public IReadOnlyList<Vec2> Path { get; }
    /// <summary>The chain's first station.</summary>
    public double Start { get; }
    /// <summary>Total length.</summary>
    public double Length => _at.Length == 0 ? 0 : _at[^1];
    /// <summary>End station.</summary>
    public double End => Start + Length;

    /// <summary>The domain alignment behind the chain (null on a chain of straights).</summary>
    public Alignment? Alignment { get; }

    /// <summary>Why the curves couldn't be built (null when they could); the chain
    /// then falls back to its straights.</summary>
    public string? Problem { get; }

    public Chain(IReadOnlyList<Vec2> path, double start = 0)
        : this(path, null, start) { }

    /// <summary>Drops each point lying within 1e-6 m of the last kept one, pairing every
    /// kept point with its curve (none where the curves run out).</summary>
    public static (List<Vec2> Path, List<PiCurve> Curves) Clean(
        IReadOnlyList<Vec2> path, IReadOnlyList<PiCurve>? curves = null)
    {
        var kept = new List<Vec2>();
        var kept2 = new List<PiCurve>();
        for (int i = 0; i < path.Count; i++)
        {
            // The comparison is against the last kept point, not the previous input point, so a
            // run of near-duplicates collapses to its first point.
            if (kept.Count > 0 && (path[i] - kept[^1]).Length <= 1e-6) continue;
            kept.Add(path[i]);
            // The curve kept is the one at the first point of each near-duplicate run.
            kept2.Add(curves is not null && i < curves.Count ? curves[i] : PiCurve.None);
        }
        return (kept, kept2);
    }

    public Chain(IReadOnlyList<Vec2> path, IReadOnlyList<PiCurve>? curves,
        double start = 0)
    {
        (path, curves) = Clean(path, curves);
        Start = start;
        // Only a real curve (not a plain corner) needs an alignment; with fewer than two points
        // none can be built.
        if (path.Count >= 2 && curves?.Any(c => !c.IsCorner) == true)
        {
            try
            {
                (Alignment, _prep, Path, _at, _curved) = OnSegments(
                    PiAlignment.Build(PiAlignment.Of(path, curves)).ToSegments(), start);
                // On success the straight fallback below is skipped.
                return;
            }
            // ArgumentException: a curve that doesn't fit its tangents.
            catch (ArgumentException e) { Problem = e.Message; }
        }
        (Path, _at) = (path, new double[path.Count]);
        // _at holds cumulative length from the first vertex: for vertices (0,0),(3,4),(3,10) it is
        // 0, 5, 11.
        for (int i = 1; i < path.Count; i++)
            _at[i] = _at[i - 1] + (path[i] - path[i - 1]).Length;
        // Without an alignment every run is a straight, so all flags stay false.
        _curved = new bool[Math.Max(0, path.Count - 1)];
    }

    /// <summary>A chain made straight from alignment segments, without cleaning.</summary>
    public static Chain FromSegments(IReadOnlyList<HorizontalSegment> segments,
        double start = 0) => new(segments, start, true);

    /// <summary>
    /// The unused bool only tells this overload apart from the public one taking points and curves.
    /// </summary>
    private Chain(IReadOnlyList<HorizontalSegment> segments, double start, bool _)
    {
        Start = start;
        if (segments.Count == 0) (Path, _at, _curved) = ([], [], []);
        else (Alignment, _prep, Path, _at, _curved) = OnSegments(segments, start);
    }

    private static (Alignment, PreparedAlignment, IReadOnlyList<Vec2>, double[], bool[])
        OnSegments(IReadOnlyList<HorizontalSegment> segments, double start)
    {
        var alignment = new Alignment(segments, null, null, start, null);
        var prep = PreparedAlignment.Of(alignment);
        // Vertices are the segment starts plus the alignment's end point, so there is always one
        // more vertex than segments.
        var path = segments.Select(s => s.Start)
            .Append(prep.Horizontal.At(prep.Length).P).ToList();
        return (alignment, prep, path,
            [.. prep.Horizontal.Starts, prep.Length],
            [.. segments.Select(s => s.Type is not HorizontalType.Line)]);
    }

    /// <summary>How many runs the chain is: one between each pair of vertices.</summary>
    public int Segments => Math.Max(0, Path.Count - 1);
    /// <summary>The station at <paramref name="vertex"/>.</summary>
    public double StationOf(int vertex) => Start + _at[vertex];

    /// <summary>Whether a run is not a straight line.</summary>
    public bool IsCurved(int segment) => _curved[segment];

    /// <summary>Direction of travel at the start of a run.</summary>
    public Vec2 Direction(int segment) =>
        _prep is null ? (Path[segment + 1] - Path[segment]).Normalized()
        : _prep.Horizontal.Segments[segment].At(0).Tangent;

    /// <summary>Direction of travel at a station — on a curve the curve's own tangent.</summary>
    public Vec2 DirectionAt(double station) =>
        _prep is null ? Segments == 0 ? new(1, 0) : Direction(SegmentAt(station))
        : _prep.Horizontal.At(Math.Clamp(station - Start, 0, Length)).Tangent;

    /// <summary>The offset direction at a station: the left normal, or at an inner
    /// vertex the corner's bisector, lengthened so a parallel line keeps its distance
    /// (steepness clamped; a full reversal takes the next run's normal).</summary>
    public Vec2 Across(double station, int segment)
    {
        double s = station - Start;
        // Within 1e-9 m, the station is read as lying on the run's start or end vertex.
        int? v = Math.Abs(s - _at[segment]) < 1e-9 ? segment
            : Math.Abs(s - _at[segment + 1]) < 1e-9 ? segment + 1 : null;
        // At the chain's ends or inside a run there is no corner, so the plain left normal is
        // used.
        if (v is not (int i) || i == 0 || i == Path.Count - 1)
            return _prep is not null ? DirectionAt(station).Perp : Direction(segment).Perp;
        var a = EndDirection(i - 1).Perp; var b = Direction(i).Perp;
        var sum = a + b;
        if (sum.Length < 1e-9) return b;                 // a full reversal: choose one
        var u = sum.Normalized();
        // Dividing by cos of the half-angle keeps a parallel offset at full distance across the
        // corner: at a 90° turn k≈0.707, so the vector is about 1.414 long. The 0.25 floor caps
        // the lengthening at 4× on sharp turns.
        double k = Math.Max(0.25, Vec2.Dot(u, a));       // clamp the steepness
        return u * (1 / k);
    }

    /// <summary>
    /// On an alignment a run's end tangent can differ from its start (an arc turns), so the tangent
    /// at the segment's length is taken.
    /// </summary>
    private Vec2 EndDirection(int segment) => _prep is not null
        ? _prep.Horizontal.Segments[segment].At(_prep.Horizontal.Segments[segment].Length).Tangent
        : Direction(segment);

    /// <summary>The nearest point on the chain (never beyond the ends): its station,
    /// and the signed offset to the left, in metres.</summary>
    public (double Station, double Off) Project(Vec2 q)
    {
        if (_prep is not null)
        {
            var r = _prep.StationOf(q);
            return (Start + r.S, r.Offset);
        }
        var best = (Station: Start, Off: 0.0, Dist: double.MaxValue);
        for (int i = 0; i < Segments; i++)
        {
            var dir = Direction(i); double len = _at[i + 1] - _at[i];
            // The foot is clamped into the run, so points beyond an end project onto the end
            // vertex with the full distance.
            double t = Math.Clamp(Vec2.Dot(q - Path[i], dir), 0, len);
            var foot = Path[i] + dir * t;
            double dist = (q - foot).Length;
            // Ties keep the earlier run, because the comparison is strict.
            if (dist < best.Dist) best = (Start + _at[i] + t, Vec2.Dot(q - foot, dir.Perp), dist);
        }
        return (best.Station, best.Off);
    }

    /// <summary>The run containing a station (clamped to the ends).</summary>
    public int SegmentAt(double station)
    {
        double s = station - Start;
        // The last run isn't tested: anything past the second-to-last boundary, including stations
        // beyond the end, falls into it.
        for (int i = 0; i < Segments - 1; i++)
            if (s < _at[i + 1] - 1e-9) return i;
        return Math.Max(0, Segments - 1);
    }

    /// <summary>The point at a station (clamped to the ends).</summary>
    public Vec2 PointAt(double station) =>
        _prep is not null ? _prep.Horizontal.At(Math.Clamp(station - Start, 0, Length)).P
        : SegmentAt(station) is var seg
          && Math.Clamp(station - Start - _at[seg], 0, _at[seg + 1] - _at[seg]) is var t
          ? Path[seg] + Direction(seg) * t : default;

    /// <summary>The stations from <paramref name="from"/> to <paramref name="to"/>
    /// (clamped to the chain), at most <paramref name="step"/> metres apart; on an
    /// alignment sampled finer through its curves.</summary>
    public List<double> StationsBetween(double from, double to, double step)
    {
        double a = Math.Max(Start, from), b = Math.Min(End, to);
        // A range that is empty or reversed after clamping gives just its clamped start.
        if (b - a < 1e-9) return [a];
        if (_prep is not null)
            return _prep.SampleStations(new(ChordTol: 0.005, MaxStep: step, Vertical: 0.01,
                AlongFrom: a - Start, AlongTo: b - Start)).Select(s => Start + s).ToList();
        // The 1e-9 stops a length that is an exact multiple of step from gaining an extra
        // interval: 100 m at step 25 gives n=4, so five stations 25 m apart.
        int n = Math.Max(1, (int)Math.Ceiling((b - a) / step - 1e-9));
        return Enumerable.Range(0, n + 1).Select(i => a + (b - a) * i / n).ToList();
    }

    /// <summary>Where the axis is cut into chords: the station at the start of each run,
    /// the stations sampled through each curved run, and the end, each paired with
    /// its run.</summary>
    /// <param name="chord">The chord tolerance on curves (metres).</param>
    public List<(double Station, int Segment)> PlanStations(double chord = 0.01)
    {
        var xs = new List<(double Station, int Segment)>();
        for (int i = 0; i < Segments; i++)
        {
            xs.Add((StationOf(i), i));
            if (_curved[i] && _prep is not null)
                xs.AddRange(_prep.SampleStations(new(ChordTol: chord,
                    MaxStep: 20, Vertical: 0.01,
                    AlongFrom: _at[i], AlongTo: _at[i + 1])).Skip(1).SkipLast(1)
                    .Select(s => (Start + s, i)));
        }
        if (Segments > 0) xs.Add((End, Segments - 1));
        return xs;
    }

    /// <summary>The chain's own axis: its vertices, or on an alignment the points at
    /// <see cref="PlanStations"/>.</summary>
    public List<Vec2> Axis(double chord = 0.01) =>
        _prep is not null
            ? [.. PlanStations(chord).Select(x => PointAt(x.Station))]
            : [.. Path];

    /// <summary>The chain's line at a constant <paramref name="offset"/> (+left,
    /// −right, metres), taken at <see cref="PlanStations"/> along
    /// <see cref="Across"/>.</summary>
    public List<Vec2> Offset(double offset, double chord = 0.01) =>
        PlanStations(chord).Select(x => PointAt(x.Station) + Across(x.Station, x.Segment) * offset).ToList();

    /// <summary>A station as the road reads it: whole kilometres, then metres.
    /// Signed, so a negative station keeps its sign.</summary>
    public static string Label(double station)
    {
        string sign = station < 0 ? "-" : "";
        double m = Math.Abs(station);
        // The 1e-9 keeps values a hair below a whole kilometre from flooring down: 2000 gives
        // "2+000.00", and -1234.5 gives "-1+234.50".
        double road = Math.Floor(m / 1000 + 1e-9);
        return $"{sign}{road:0}+{m - road * 1000:000.00}";
    }
}
