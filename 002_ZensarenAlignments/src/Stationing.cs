using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zensaren.Alignments;

/// <summary>One region of the connected line, between stationing equations.
/// Distances over a region and stations over an equation's Back side are tied by <c>from + (station − start)</c>.</summary>
public sealed record StationRegion(double From, double To, double Start);

/// <summary>The alignment's chainage: a start station and stationing equations that split the line into regions,
/// each with its own start station.</summary>
public sealed class Stationing
{
    /// <summary>Tolerance for distance comparisons.</summary>
    private const double Eps = 1e-9;

    public double StartStation { get; }
    public double Length { get; }

    /// <summary>Normalized: finite rows strictly inside 0..Length, sorted by <c>At</c>, one per position,
    /// with <c>Back</c> recomputed from the region before.</summary>
    public IReadOnlyList<StationEquation> Equations { get; }

    public IReadOnlyList<StationRegion> Regions { get; }

    public Stationing(double startStation, double length, IEnumerable<StationEquation>? equations = null)
    {
        StartStation = startStation;
        Length = length;
        // Equations outside 0..Length are dropped here, so a station equation sitting exactly at
        // either end never creates an empty region.
        Equations = Normalize(startStation, equations ?? [], length);

        // Regions always number one more than the kept equations; with no equations there is a
        // single region from 0 to Length starting at StartStation.
        var regions = new List<StationRegion>();
        double from = 0, start = startStation;
        foreach (var e in Equations)
        {
            regions.Add(new(from, e.At, start));
            from = e.At;
            start = e.Ahead;
        }

        regions.Add(new(from, length, start));
        Regions = regions;
    }

    /// <summary>Drop what can't be an equation, order by <c>At</c> (the last wins where two rows share one), and set Back to the
    /// previous region's start station plus the distance covered.</summary>
    public static List<StationEquation> Normalize(double startStation, IEnumerable<StationEquation> equations,
        double length = double.PositiveInfinity)
    {
        // The bounds are open with Eps margin, so a row at or next to 0 or Length can't make a
        // zero-length region.
        bool open(StationEquation e) => double.IsFinite(e.At) && double.IsFinite(e.Ahead) && e.At > Eps && e.At < length - Eps;
        // The original index breaks ties in At, so among rows at the same position the later input
        // row sorts last and survives the next step.
        var rows = equations.Select((e, i) => (e, i)).Where(x => open(x.e))
            .OrderBy(x => x.e.At).ThenBy(x => x.i).Select(x => x.e).ToList();

        var kept = new List<StationEquation>();
        foreach (var e in rows)
        {
            // Rows within 1e-6 of the previous kept row count as the same position; the earlier
            // one is removed, so the last given wins.
            if (kept.Count > 0 && Math.Abs(kept[^1].At - e.At) < 1e-6) kept.RemoveAt(kept.Count - 1);
            kept.Add(e);
        }

        double d0 = 0, ahead = startStation;
        for (var i = 0; i < kept.Count; i++)
        {
            // Back is never read from input: e.g. start 1000, first equation At 300 gives Back
            // 1300 whatever the row said.
            kept[i] = kept[i] with { Back = ahead + (kept[i].At - d0) };
            d0 = kept[i].At;
            ahead = kept[i].Ahead;
        }

        return kept;
    }

    // ------------------------------------------------------------- map queries

    int RegionOf(double d)
    {
        // A distance at or just before a seam, within Eps, belongs to the region ahead, matching
        // how Regions are built from each equation's At.
        var k = 0;
        while (k + 1 < Regions.Count && d >= Regions[k + 1].From - Eps) k++;
        return k;
    }

    /// <summary>Station at distance <paramref name="d"/> and the index of its region.</summary>
    public (double Station, int Region) StationOf(double d) { int k = RegionOf(d); return (Regions[k].Start + (d - Regions[k].From), k); }

    double? InRegion(double station, int k)
    {
        if (k < 0 || k >= Regions.Count) return null;
        var (from, to, start) = Regions[k];
        var d = from + (station - start);
        var last = k == Regions.Count - 1;
        // A station outside the region by more than 1e-7 in distance does not occur there; small
        // overshoots are clamped below.
        if (d < from - 1e-7 || d > to + 1e-7) return null;
        // A station reached at the end of a region that is also the next region's start is
        // reported only in the next region, so a seam with Ahead equal to Back is not counted
        // twice.
        if (!last && d > to - 1e-7 && Math.Abs(Regions[k + 1].Start - station) < 1e-7) return null;
        return Math.Clamp(d, from, to);
    }

    /// <summary>Distance of <paramref name="station"/> in the given region, or its first occurrence when no region is given; null when it does not occur.</summary>
    public double? DistanceOf(double station, int? region = null)
    {
        if (region is { } k) return InRegion(station, k);
        for (var i = 0; i < Regions.Count; i++) if (InRegion(station, i) is { } d) return d;
        return null;
    }

    /// <summary>All distances where <paramref name="station"/> occurs — maybe none, one, or more (a station straddling or ending at an equation appears twice).</summary>
    public List<(double Distance, int Region)> Occurrences(double station)
    {
        // The result is in region order, so the first entry matches DistanceOf with no region
        // given.
        return Enumerable.Range(0, Regions.Count).Select(k => (d: InRegion(station, k), k)).Where(x => x.d is not null).Select(x => (x.d!.Value, x.k)).ToList();
    }

    /// <summary>Referents every <paramref name="every"/> of station, restarting at each equation seam's ahead side; a station that
    /// occurs more than once carries its region. <c>kind</c> defaults to kilometre posts when the interval is a kilometre and above,
    /// otherwise a plain station marker.</summary>
    public List<Referent> Generate(double every, string? kind = null, string prefix = "ref")
    {
        var result = new List<Referent>();
        // The negated test also rejects NaN, and a zero or negative interval gives an empty list
        // instead of looping forever.
        if (!(every > 0)) return result;
        kind ??= every >= 1000 ? "kmpost" : "station";

        for (var k = 0; k < Regions.Count; k++)
        {
            var (from, to, start) = Regions[k];
            var lastRegion = k == Regions.Count - 1;
            var distFrom = start;
            var distTo = start + (to - from);
            // Starts at the first multiple of every not below the region's start station; the 1e-6
            // slack keeps a start like 999.9999999 from skipping 1000.
            long i = (long)Math.Ceiling((distFrom - 1e-6) / every);
            const double Snap = 1e-6;
            while (true)
            {
                // Rounding to micrometres stops i * every from drifting, so ids and names stay
                // stable, e.g. 3 * 0.1 gives 0.3.
                var s = Math.Round(i * every * 1e6) / 1e6;
                if (s > distTo + Snap) break;
                if (!lastRegion && s > distTo - Snap && Math.Abs(Regions[k + 1].Start - s) < Snap) break; // ahead of the equation: only the next region's own loop emits it
                result.Add(new(
                    Id: $"{prefix}_{k}_{s.ToString(CultureInfo.InvariantCulture)}",
                    Name: ReferentName(s),
                    Station: s,
                    Region: Occurrences(s).Count > 1 ? k : null,
                    Kind: kind));
                i++;
            }
        }

        return result;
    }

    /// <summary>1000 → "km 1", 1432.5 → "1+432,500".</summary>
    public static string ReferentName(double station)
    {
        // Adding 0.0 turns -0 into 0, so rounding a tiny negative never prints "km -0".
        var s = Math.Round(station * 1000) / 1000 + 0.0;
        // Whole kilometres read "km N"; otherwise whole metres get no decimals and fractional
        // metres three, e.g. 1432 → "1+432".
        return s % 1000 != 0 ? FormatKm(s, s == Math.Floor(s) ? 0 : 3) : "km " + (s / 1000).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>5432.5 at 3 decimals, comma separator: <c>"5+432,500"</c>. The parts are computed in integers.</summary>
    public static string FormatKm(double station, int decimals = 3, char sep = ',')
    {
        if (!double.IsFinite(station)) return "—";
        var scale = Math.Pow(10, decimals);
        // Rounding the absolute value in scaled integers keeps 999.9996 from printing as
        // "0+1000,000"; it carries into "1+000,000".
        var m = (long)Math.Round(Math.Abs(station) * scale);
        // The sign shows only when something non-zero is left after rounding, so -0.0001 at 3
        // decimals prints "0+000,000".
        var neg = station < 0 && m > 0;
        var km = m / (long)(1000 * scale);
        var rest = m - km * (long)(1000 * scale);
        var whole = (rest / (long)scale).ToString(CultureInfo.InvariantCulture).PadLeft(3, '0');
        var frac = decimals <= 0 ? "" : sep + (rest % (long)scale).ToString(CultureInfo.InvariantCulture).PadLeft(decimals, '0');
        return $"{(neg ? "-" : "")}{km}+{whole}{frac}";
    }

    // Group 1 is the sign, group 2 the km, group 3 the metres; the plain form accepts either decimal separator and a leading minus.
    static readonly Regex KmPattern = new(@"^(-?)(\d+)\+(\d+(?:[.,]\d*)?)$", RegexOptions.Compiled);
    /// <summary>
    /// The plain form allows a trailing separator with no digits, such as "12.", which parses as
    /// 12.
    /// </summary>
    static readonly Regex PlainPattern = new(@"^-?\d+(?:[.,]\d*)?$", RegexOptions.Compiled);

    /// <summary>Accepts <c>1432.5</c>, <c>1432,5</c>, <c>1+432</c>, <c>1+432.5</c>, a leading minus, a <c>km</c> prefix and spaces. Null when not a station.</summary>
    public static double? ParseKm(string text)
    {
        // Every space is removed, so "1 + 432" reads as "1+432".
        var t = Regex.Replace(text.Trim(), @"^km\s*", "", RegexOptions.IgnoreCase).Replace(" ", "");
        if (t.Length == 0) return null;
        if (KmPattern.Match(t) is { Success: true } m)
        {
            // Metres must be below 1000 inside the km form, so "1+1000" is rejected instead of
            // being read as 2000.
            if (!double.TryParse(m.Groups[3].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var rest) || rest >= 1000) return null;
            // The km digits match \d+ so Parse can't fail here; a very long run only becomes a
            // large or infinite double.
            var stat = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * 1000 + rest;
            return m.Groups[1].Value.Length > 0 ? -stat : stat;
        }

        if (!PlainPattern.IsMatch(t)) return null;
        return double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var plain) ? plain : null;
    }

    // ------------------------------------------------------------- save format

    /// <summary>Tolerant: accepts two or three numbers per row, or an object; non-finite rows are dropped.</summary>
    public static List<StationEquation> ReadEquations(JsonNode? n)
    {
        // Anything that is not an array, including null, reads as no equations.
        if (n is not JsonArray arr) return [];
        return arr.Select(r => r switch
            {
                JsonArray a when a.Count >= 2 => new StationEquation(Json.Number(a[0]) ?? double.NaN,
                    a.Count > 2 ? Json.Number(a[1]) ?? 0 : 0, Json.Number(a[^1]) ?? double.NaN),
                JsonObject o => new StationEquation(Json.Number(o["at"]) ?? double.NaN,
                    Json.Number(o["back"]) ?? 0, Json.Number(o["ahead"]) ?? double.NaN),
                _ => null,
            }).OfType<StationEquation>().Where(e => double.IsFinite(e.At) && double.IsFinite(e.Ahead)).ToList();
    }

    /// <summary>
    /// Rows are written as three-number arrays, the form ReadEquations reads back with Back in the
    /// middle.
    /// </summary>
    public static JsonArray WriteEquations(IEnumerable<StationEquation> rows) =>
        new([.. rows.Select(e => (JsonNode)new JsonArray(e.At, e.Back, e.Ahead))]);

    public static List<Referent> ReadReferents(JsonNode? n)
    {
        if (n is not JsonArray arr) return [];
        // The fallback id uses the position among object entries, counted from 1.
        return arr.OfType<JsonObject>().Select((o, i) => new Referent(
                (string?)o["id"] is { Length: > 0 } id ? id : $"r{i + 1}",
                (string?)o["name"] is { Length: > 0 } name ? name : ReferentName(Json.Number(o["station"]) ?? 0),
                Json.Number(o["station"]) ?? double.NaN,
                Json.Number(o["region"]) is { } k ? (int)k : null,
                Referent.Kinds.Contains((string?)o["kind"]) ? (string)o["kind"]! : "other"))
            .Where(r => double.IsFinite(r.Station)).ToList();
    }

    public static JsonArray WriteReferents(IEnumerable<Referent> rows) =>
        new([.. rows.Select(r =>
            {
                var o = new JsonObject { ["id"] = r.Id, ["name"] = r.Name, ["station"] = r.Station, ["kind"] = r.Kind };
                // Region is written only when set, matching Generate, which sets it just for
                // stations that occur more than once.
                if (r.Region is { } k) o["region"] = k;
                return (JsonNode)o;
            })]);
}
