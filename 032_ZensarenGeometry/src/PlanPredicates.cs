namespace Zensaren.Geometry;

/// <summary>Plan predicates evaluated in double arithmetic.</summary>
public static class PlanPredicates
{
    /// <summary>Twice the signed triangle area; positive is CCW.</summary>
    public static double Orient(double ax, double ay, double bx, double by, double cx, double cy)
        => (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);

    /// <summary>InCircle(pa,pb,pc,pd): true when pd is strictly inside the
    /// circumcircle of the CCW triangle pa,pb,pc.</summary>
    public static bool InCircle(double pax, double pay, double pbx, double pby,
                                double pcx, double pcy, double pdx, double pdy)
    {
        double ax = pax - pdx, ay = pay - pdy;
        double bx = pbx - pdx, by = pby - pdy;
        double cx = pcx - pdx, cy = pcy - pdy;
        // The points are translated so that pd is the origin, which keeps magnitudes small before
        // forming the 3x3 lifted determinant.
        double det = (ax * ax + ay * ay) * (bx * cy - cx * by)
                   - (bx * bx + by * by) * (ax * cy - cx * ay)
                   + (cx * cx + cy * cy) * (ax * by - bx * ay);
        // The 1e-12 margin counts near-cocircular points as outside, so such flips are not taken
        // and legalisation cannot loop on ties.
        return det > 1e-12;
    }
}
