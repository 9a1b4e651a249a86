using System;
using System.Collections.Generic;
using Zensaren.Geometry;

namespace Zensaren.Architecture.Stairs;

// A space under a straight flight: its lateral extent (width and depth from the side
// given by Sign), its span along the flight's arc (S0..S1) and the soffit profile above
// it, sampled as (arc, underside height) stations.
public sealed record UnderSpace(StairPlacement Place, Flight Flight, int Index, int Sign,
    double Width, double Depth, double S0, double S1, double Run,
    IReadOnlyList<(double S, double Top)> Soffit, Resolved Stair) {
    // The underside at arc s, interpolated linearly between the soffit stations and
    // extended along the first or last segment beyond them; the lower of two stations
    // that share the same arc.
    public double Top(double s) {
        var soffit = Soffit;
        if (soffit.Count == 1) return soffit[0].Top;
        var i = 0;
        while (i < soffit.Count - 2 && s > soffit[i + 1].S) i++;
        var (s0, t0) = soffit[i];
        var (sn, tn) = soffit[i + 1];
        // When two stations share one arc, dividing by their near-zero gap would blow up, so the
        // lower underside is taken instead.
        return Math.Abs(sn - s0) < 1e-12 ? Math.Min(t0, tn) :
            t0 + (s - s0) * (tn - t0) / (sn - s0);
    }

    // The first arc in [from..to] where the underside reaches the given height: from
    // itself when it is already clear there, null when even the far end is not clear,
    // otherwise found by bisection.
    public double? Where(double height, double from, double to) {
        if (Top(from) >= height - 1e-9) return from;
        if (Top(to) < height - 1e-9) return null;
        double lo = from, hi = to;
        // Sixty halvings shrink the bracket by 2^-60, which is finer than double resolution for
        // any practical span.
        for (var i = 0; i < 60; i++) {
            var mid = (lo + hi) / 2;
            if (Top(mid) >= height) hi = mid;
            else lo = mid;
        }
        // Returning hi keeps the answer on the side already shown to be clear.
        return hi;
    }

    // The lateral offset from the flight's centre line for a depth d measured in from
    // the space's own side.
    private double T(double d) => Sign * Width / 2 - Sign * d;

    /// <summary>
    /// With Sign 1 and Width 1.2, depth 0 sits 0.6 left of the centre line and depth 1.2 sits 0.6
    /// right of it.
    /// </summary>
    public Vec3 World(double s, double d, double z) =>
        Place.World(Flight.Start + Flight.Dir * s + Flight.Left * T(d), z);

    public Vec2 Plan(double s, double d) =>
        Place.World(Flight.Start + Flight.Dir * s + Flight.Left * T(d));
}
