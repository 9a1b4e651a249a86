/*
 * Computes the stations of repeated bars along a length and a text for their spacing. Without
 * zones, the positions are evenly spaced, using the fewest gaps that keep each gap at most step.
 * With zones, each zone is filled at its own step, and the last zone takes whatever length
 * remains.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Rebar;

public static class Runs
{
    /// min(0.01) is how we put a ceiling on the lenght of the positions set.
    /// 1m/0,01 = 100 positions.
    public const double MinStep = 0.01;

    /// <summary>
    /// Upper bound on the number of positions in one run.
    /// </summary>
    public const int MaxPositions = 100000;

    public static List<double> Positions(double length, double step, IReadOnlyList<Zone>? zones = null) =>
        length <= Args.LengthEps ? [0.0]
        : zones is not { Count: > 0 } && step <= Args.LengthEps ? [0.0, length]
        : zones is not { Count: > 0 }
        ? Enumerable.Range(0, Count(length, step)).Select(k => length * k / (Count(length, step) - 1)).ToList()
        : Zoned(length, zones);

    public static string StepText(double length, double step, IReadOnlyList<Zone>? zones)
    {
        if (zones is not { Count: > 0 })
            return RebarShapes.Mm(length <= Args.LengthEps ? step
                : step <= Args.LengthEps ? length
                : length / (Count(length, step) - 1));
        var steps = new List<double>();
        double done = 0;

        for (var z = 0; z < zones.Count && done < length - Args.LengthEps; z++)
        {
            // The last zone absorbs the remaining length whatever its own Length says.
            double section = z == zones.Count - 1 ? length - done : Math.Min(zones[z].Length, length - done);
            double count = Math.Clamp(Math.Ceiling(section / zones[z].Step - Args.LengthEps), 1, Runs.MaxPositions);

            steps.Add(section / count);
            done += section;
        }
        // Zones were given, but the length is too short to fill any of them.
        if(steps.Count == 0)
            return RebarShapes.Mm(step);

        double lo = steps.Min(), hi = steps.Max();
        // A single value when all the zone spacings agree within Eps, otherwise a "lo-hi" range.
        return Math.Abs(hi - lo) < Args.Eps ? RebarShapes.Mm(lo) : RebarShapes.Mm(lo) + "-" + RebarShapes.Mm(hi);
    }

    /// <summary>
    /// Always between 2 and MaxPositions.
    /// </summary>
    static int Count(double length, double step) => (int)Math.Clamp(Math.Ceiling(length / step + 1 - Args.LengthEps), 2, MaxPositions);

    static List<double> Zoned(double length, IReadOnlyList<Zone> zones)
    {
        var list = new List<double>();
        double done = 0;

        for (var z = 0; z < zones.Count && done < length - Args.LengthEps; z++)
        {
            bool last = z == zones.Count - 1;
            double section = last ? length - done : Math.Min(zones[z].Length, length - done);
            // What is left of the position budget, kept at least 1 so each zone still gets a
            // position.
            double left = Math.Max(1, MaxPositions - list.Count);
            long count = (long)Math.Clamp(Math.Ceiling(section / zones[z].Step - Args.LengthEps), 1, left);

            // Each zone places its start and its inner positions; the end is left to the next zone
            // or to the final Add. For example, length 1.5 with zones (1, 0.3) and (x, 0.25) gives
            // 0, 0.25, 0.5, 0.75, 1, 1.25, 1.5.
            for (long k = 0; k < count; k++)
                list.Add(done + (section * k) / count);
            done += section;
        }
        list.Add(length);
        return list;
    }

    public sealed record Zone(double Length, double Step)
    {
        public JsonObject ToJson() => new() { ["length"] = Math.Round(Length, 6), ["step"] = Math.Round(Step, 6) };

        public static Zone? From(JsonNode? n)
        {
            // Returns null for a non-object, a missing number, a length that is not positive, or a
            // step below MinStep.
            if (n is not JsonObject o
                || Json.Number(o["length"]) is not { } length
                || Json.Number(o["step"]) is not { } step
                || length <= 0 || step < MinStep - Args.LengthEps)
                return null;
            return new Zone(length, step);
        }
    }
}
