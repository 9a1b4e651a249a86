using System;
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Architecture.Stairs;

/// <summary>One straight faceted flight of a ramp.</summary>
public sealed record RampFlight(Geometry.Vec2 Start, Geometry.Vec2 Dir, double Length, double Z0, double Z1, double Width)
{
    public Geometry.Vec2 Left => Dir.Perp;
    public Geometry.Vec2 End => Start + Dir * Length;
    /// <summary>rise ÷ run</summary>
    public double Slope => Length > 1e-9 ? (Z1 - Z0) / Length : 0;

    public Geometry.Vec2[] Outline()
    {
        var ln = Left * (Width / 2);
        return new[] { Start - ln, End - ln, End + ln, Start + ln };
    }
}

public sealed record RampInputs(double? Width = null, double? Slope = null, double? Landing = null);

public sealed record RampResolved(
    StairSpec Spec, double Height, double Slope, double Width, double LandingLength,
    IReadOnlyList<RampFlight> Flights, IReadOnlyList<Landing> Landings, IReadOnlyList<StairCheck> Checks)
{
    public bool Ok => Checks.All(c => c.Ok);
    public double Run => Flights.Sum(f => f.Length);

    /// <summary>End point and outward heading of the top of the ramp.</summary>
    public (Geometry.Vec2 Point, Geometry.Vec2 Dir) Top
    {
        // Resolve always builds at least one flight, so this index exists.
        get { var f = Flights[Flights.Count - 1]; return (f.End, f.Dir); }
    }

    /// <summary>Every quad the element occupies: the flights and the landing pads.</summary>
    public IEnumerable<Geometry.Vec2[]> Footprint() =>
        Flights.Select(f => f.Outline()).Concat(Landings.Select(l => l.Outline));
}

/// <summary>
/// Resolve a <see cref="StairSpec"/> into actual geometry and a rule check. All lengths metres.
///
/// Pure. No world state and no randomness, so the same inputs always give back the same
/// ramp.
///
/// Flights are always axis aligned.
/// </summary>
public static class RampSolver
{
    public static RampResolved Resolve(StairSpec spec, double height, RampInputs inputs = null, bool turnLeft = true)
    {
        inputs ??= new RampInputs();
        var rules = spec.Rules;
        // The floor keeps the total run and each flight's rise above zero for a zero or negative
        // height.
        height = Math.Max(height, 0.01);
        // Clamping keeps height ÷ slope finite and bounded; for example, 0.6 m at 0.05 gives a 12
        // m total run.
        var slope = Math.Clamp(inputs.Slope ?? spec.Slope, 0.005, 0.5);
        var width = inputs.Width ?? spec.Width;
        var landing = inputs.Landing ?? (spec.LandingLength > 0 ? spec.LandingLength : Math.Max(1.5, width));

        var total = height / slope;
        var maxRun = spec.MaxRun > 0 ? spec.MaxRun : double.PositiveInfinity;
        // l / u always need their turn flights, so at least two of them.
        var n = spec.Shape switch
        {
            "straight" => 1,
            "l" => 2,
            "u" => Math.Max(2, (int)Math.Ceiling(total / maxRun - 1e-9)),
            _ => Math.Max(1, (int)Math.Ceiling(total / maxRun - 1e-9)),
        };
        // Rise and run are split evenly, so every flight has the same slope; for example, 12 m and
        // 0.6 m over two flights gives 6 m and 0.3 m each.
        var segRun = total / n;
        var segRise = height / n;

        // This is the side that turns go to; it is perpendicular to the first heading, +x.
        var fwd0 = new Geometry.Vec2(0, turnLeft ? 1 : -1);
        var flights = new List<RampFlight>();
        var landings = new List<Landing>();
        var lw = width;
        var cur = new Geometry.Vec2(0, 0);
        var fwd = new Geometry.Vec2(1, 0);

        for (var k = 0; k < n; k++)
        {
            var fl = new RampFlight(cur, fwd, segRun, k * segRise, (k + 1) * segRise, lw);
            flights.Add(fl);
            // There is no landing after the last flight, so there are always n − 1 landings.
            if (k == n - 1) break;

            var a = fl.End;
            var z = fl.Z1;
            switch (spec.Shape)
            {
                case "l":
                    // Landing sits at the end of this run and spans both, so the turn lives on it.
                    var hw = fwd0 * (lw / 2);
                    landings.Add(new Landing(new[] { a - hw, a + fwd * lw - hw, a + fwd * lw + hw, a + hw }, z));
                    // The next flight starts at the middle of the landing's side edge, heading
                    // sideways.
                    cur = a + fwd * (lw / 2) + fwd0 * (lw / 2);
                    fwd = fwd0;
                    break;
                case "u":
                    var h1 = fwd0 * (lw / 2);
                    var h2 = fwd0 * (lw / 2 + spec.Gap + lw);
                    landings.Add(new Landing(new[] { a - h1, a + fwd * landing - h1, a + fwd * landing + h2, a + h2 }, z));
                    // The return flight runs back parallel, shifted by one width plus the gap.
                    cur = a + fwd0 * (lw + spec.Gap);
                    fwd = -fwd;
                    break;
                default:
                    var h = fwd0 * (lw / 2);
                    landings.Add(new Landing(new[] { a - h, a + fwd * landing - h, a + fwd * landing + h, a + h }, z));
                    // A straight run simply continues past the landing.
                    cur = a + fwd * landing;
                    break;
            }
        }

        // The tolerances keep floating noise at exactly the limit from failing a check.
        var checks = new List<StairCheck>
        {
            new("slope", "Slope", slope, null, rules.MaxSlope, slope <= rules.MaxSlope + 1e-9),
            new("width", "Width", width, rules.MinWidth, null, width >= rules.MinWidth - 1e-6),
        };
        // The flight length check only applies when a MaxRun is set.
        if (spec.MaxRun > 0)
            checks.Add(new StairCheck("run", "Flight length", segRun, null, spec.MaxRun,
                segRun <= spec.MaxRun + 1e-6));
        if (landings.Count > 0 && spec.Shape != "l")
            // l sizes its landing from the width, so the landing length does not apply there.
            checks.Add(new StairCheck("landing", "Landing", landing, Math.Min(1.5, width), null,
                landing >= Math.Min(1.5, width) - 1e-6));

        return new RampResolved(spec, height, slope, width, landing, flights, landings, checks);
    }
}
