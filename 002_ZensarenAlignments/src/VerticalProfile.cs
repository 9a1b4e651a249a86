namespace Zensaren.Alignments;
/// <summary>A PVI: a point where the gradient changes, with the length of the parabola joining the grades.</summary>
public sealed record Pvi(double Station, double Elevation, double Length = 0);

/// <summary>
/// A vertical profile through PVIs with parabolic grade transitions; it can also follow
/// the existing ground, reduced to a few PVIs.
/// </summary>
public sealed class VerticalProfile
{
    private readonly Pvi[] _p;
    private readonly double[] _grades;

    private VerticalProfile(Pvi[] p)
    {
        _p = p;
        // grades[i] is the gradient between PVI i and PVI i+1, so it has one entry fewer than the
        // PVIs.
        _grades = p.Skip(1).Select((q, i) => (q.Elevation - p[i].Elevation) / (q.Station - p[i].Station)).ToArray();
    }

    public IReadOnlyList<Pvi> Pvis => _p;

    public double StartStation => _p[0].Station;

    public double EndStation => _p[^1].Station;

    /// <summary>Why the control points cannot form a profile, or null when they can.</summary>
    public static string? Problem(IReadOnlyList<Pvi> pvis)
    {
        // Sorted here as well, because callers may pass PVIs in any order.
        Pvi[] p = pvis.OrderBy(v => v.Station).ToArray();
        if (p.Length < 2)
        {
            return "A profile needs two points (PVIs) at least.";
        }

        for (int i = 1; i < p.Length; i++)
        {
            if (p[i].Station - p[i - 1].Station < 1e-6)
            {
                // Reported numbers count from 1 in station order, not in input order.
                return $"PVIs {i} and {i + 1} are at the same station.";
            }

            // The parabola at a PVI runs Length/2 either side; the two must not meet.
            double before = i == 1 ? 0 : p[i - 1].Length / 2;
            double after = i == p.Length - 1 ? 0 : p[i].Length / 2;
            if (before + after > p[i].Station - p[i - 1].Station + 1e-9)
            {
                return $"The vertical curves at PVIs {i} and {i + 1} overlap: shorten them.";
            }
        }

        return null;
    }

    /// <summary>PVIs ordered by station; throws InvalidOperationException when they cannot form a profile.</summary>
    public static VerticalProfile Build(IReadOnlyList<Pvi> pvis) =>
        Problem(pvis) is { } problem ? throw new InvalidOperationException(problem) : new VerticalProfile(pvis.OrderBy(v => v.Station).ToArray());

    /// <summary>Elevation at a station, inside the parabolic transitions.</summary>
    public double ElevationAt(double station)
    {
        double x = Math.Clamp(station, StartStation, EndStation);
        // Only interior PVIs have curves; at a shared boundary the earlier PVI's parabola wins.
        for (int i = 1; i < _p.Length - 1; i++)
        {
            double l = _p[i].Length;
            double lo = _p[i].Station - (l / 2);
            if (l > 0 && x >= lo && x <= _p[i].Station + (l / 2))
            {
                double xx = x - lo;
                // Parabola starting at lo on the incoming grade: it meets the incoming grade at lo
                // and the outgoing grade at lo + l.
                return _p[i].Elevation - (_grades[i - 1] * l / 2) + (_grades[i - 1] * xx) + ((_grades[i] - _grades[i - 1]) * xx * xx / (2 * l));
            }
        }

        for (int i = 1; i < _p.Length; i++)
        {
            if (x <= _p[i].Station)
            {
                return _p[i - 1].Elevation + (_grades[i - 1] * (x - _p[i - 1].Station));
            }
        }

        return _p[^1].Elevation;
    }

    /// <summary>Gradient as a fraction at a station.</summary>
    public double GradeAt(double station)
    {
        // Outside the profile the grade is 0, whereas ElevationAt clamps to the end elevation.
        if (station < StartStation || station > EndStation)
        {
            return 0;
        }

        for (int i = 1; i < _p.Length - 1; i++)
        {
            double l = _p[i].Length;
            if (l > 0 && station >= _p[i].Station - (l / 2) && station <= _p[i].Station + (l / 2))
            {
                return _grades[i - 1] + ((_grades[i] - _grades[i - 1]) * (station - (_p[i].Station - (l / 2))) / l);
            }
        }

        for (int i = 1; i < _p.Length; i++)
        {
            // Strict comparison: exactly at an interior PVI the outgoing grade applies.
            if (station < _p[i].Station)
            {
                return _grades[i - 1];
            }
        }

        return _grades[^1];
    }

    /// <summary>PVIs following the existing ground, sampled at a fixed step and then simplified.</summary>
    public static List<Pvi> FromGround(double from, double to, Func<double, double?> groundAt, double fallback, double every = 5, double tolerance = 0.1)
    {
        var pts = new List<(double S, double Z)>();
        // The 1e-9 margin keeps a step landing on `to` from being sampled twice; stations without
        // ground are skipped.
        for (double s = from; s < to - 1e-9; s += every)
        {
            if (groundAt(s) is { } z)
            {
                pts.Add((s, z));
            }
        }

        if (groundAt(to) is { } end)
        {
            pts.Add((to, end));
        }

        if (pts.Count < 2)
        {
            // With fewer than two ground heights the profile is flat at the fallback height.
            return [new Pvi(from, fallback), new Pvi(to, fallback)];
        }

        // Stations and heights are rounded to thousandths after simplification.
        var simplified = Simplify(pts, tolerance).Select(k => new Pvi(Math.Round(k.S * 1000) / 1000, Math.Round(k.Z * 1000) / 1000)).ToList();
        for (int i = 1; i < simplified.Count - 1; i++)
        {
            // Parabolas must not run into one another; a generous fraction of the grid is enough.
            double l = Math.Min(simplified[i].Station - simplified[i - 1].Station, simplified[i + 1].Station - simplified[i].Station);
            // 0.8 of the shorter neighbouring gap gives each half-curve at most 0.4 of the gap, so
            // two neighbours together use at most 0.8 of it and Problem does not report an overlap
            // (before rounding to hundredths).
            simplified[i] = simplified[i] with { Length = Math.Round((l * 0.8) * 100) / 100 };
        }

        return simplified;
    }

    /// <summary>Drop points that another one stands in for, within a tolerance (Ramer–Douglas–Peucker).</summary>
    private static List<(double S, double Z)> Simplify(List<(double S, double Z)> pts, double tol)
    {
        if (pts.Count <= 2)
        {
            return pts;
        }

        var (x1, y1) = pts[0];
        var (x2, y2) = pts[^1];
        double distance = 0;
        int index = 0;
        for (int i = 1; i < pts.Count - 1; i++)
        {
            // Deviation is measured vertically against the chord; the stations are increasing, so
            // x2 > x1.
            double f = (pts[i].S - x1) / (x2 - x1);
            double d = Math.Abs(pts[i].Z - (y1 + ((y2 - y1) * f)));
            if (d > distance)
            {
                distance = d;
                index = i;
            }
        }

        if (distance <= tol)
        {
            return [pts[0], pts[^1]];
        }

        // The split point ends the left half and starts the right half; SkipLast drops its
        // duplicate.
        return Simplify(pts[..(index + 1)], tol).SkipLast(1).Concat(Simplify(pts[index..], tol)).ToList();
    }
}
