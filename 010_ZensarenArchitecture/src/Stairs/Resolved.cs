using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;

namespace Zensaren.Architecture.Stairs;

/// <summary>A stair worked out from its inputs: its <see cref="Flight"/>s, <see cref="Landing"/>s,
/// <see cref="Winder"/>s and <see cref="StairCheck"/>s, over <see cref="Vec2"/>.</summary>
/// <param name="LandingLength">The landing extent in the run direction.</param>
/// <param name="Arc">The curved run; null for every other style.</param>
/// <param name="Corners">Per flight corner positions of a switchback; null for every other style.</param>
/// <param name="Between">The clear gap between the two runs of a dog-leg; 0 elsewhere.</param>
/// <param name="Sketch">The sketched run; null for every other style.</param>
public sealed record Resolved(
    StairSpec Spec,
    double Height,
    int Risers,
    double RiserHeight,
    double Tread,
    double Width,
    double LandingLength,
    IReadOnlyList<Flight> Flights,
    IReadOnlyList<Landing> Landings,
    IReadOnlyList<Winder> Winders,
    IReadOnlyList<StairCheck> Checks,
    ArcRun? Arc = null,
    IReadOnlyList<int>? Corners = null,
    int Between = 0,
    SketchRun? Sketch = null)
{
    /// <summary>
    /// With a 0.175 riser and a 0.25 tread, this is 0.60.
    /// </summary>
    public double Step => 2 * RiserHeight + Tread;

    /// <summary>
    /// This is true when there are no checks.
    /// </summary>
    public bool Ok => Checks.All(c => c.Ok);

    /// <summary>Where the top of the stair is, and which way the stair leaves it.</summary>
    public (Vec2 Point, Vec2 Dir) Top
    {
        get
        {
            if (Arc is { } a) { double t = a.Angle(a.Steps); return (a.At(t, a.Walk), a.Tangent(t)); }
            if (Sketch is { } p) return p.Across(p.Walk.Length - 1);
            var f = Flights[^1];
            // A flight of n risers has only n - 1 treads, because its last riser lands on the next
            // level. With 8 risers and a 0.25 tread, the top is 1.75 along the flight.
            return (f.Start + f.Dir * ((f.Risers - 1) * Tread), f.Dir);
        }
    }

    /// <summary>Where the run starts, the direction it climbs, the way across it, and its width.</summary>
    public (Vec2 Origin, Vec2 Dir, Vec2 Cross, double Width) Foot
    {
        get
        {
            // The width is taken from the first riser line of the sketch, measured from its first
            // point to its last.
            if (Sketch is { } p) { var (o, _) = p.Across(0); var (_, d) = p.Across(0); return (o, d, d.Perp, (p.Risers[0][^1] - p.Risers[0][0]).Length); }
            if (Arc is { } a) return (a.At(a.A0, a.Walk), a.Tangent(a.A0), a.Tangent(a.A0).Perp, Width);
            return (Flights[0].Start, Flights[0].Dir, Flights[0].Left, WidthOf(Flights[0]));
        }
    }

    /// <summary>The width a flight is built with: its own, or the stair's.</summary>
    public double WidthOf(Flight f) => f.Width ?? Width;

    /// <summary>The floor outline of one flight.</summary>
    public Vec2[] FlightOutline(Flight f)
    {
        // As in Top, the flight covers n - 1 treads: 8 risers at a 0.25 tread give 1.75.
        var along = (f.Risers - 1) * Tread;
        // Start lies on the flight's centreline, so half the width goes to each side.
        var half = f.Left * (WidthOf(f) / 2);

        // Corners run in order around the flight, so they form a closed ring.
        return [f.Start - half, f.Start + f.Dir * along - half, f.Start + f.Dir * along + half, f.Start + half];
    }

    /// <summary>The floor outline of the whole stair: flights, landings and winders.</summary>
    public IEnumerable<Vec2[]> Footprint() =>
        Flights.Select(FlightOutline).Concat(Landings.Select(l => l.Outline)).Concat(Winders.Select(w => w.Outline));
}
