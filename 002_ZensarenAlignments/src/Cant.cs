namespace Zensaren.Alignments;

/// <summary>
/// Lateral superelevation along a cant layer: each rail's height is interpolated across a segment with that
/// segment's transition function (EU-Trasse "Querneigung längs"), and the bank angle the deck adopts is the
/// arcsine of the rail height difference over the head distance (EU-Trasse "Querschnittsneigung").
/// </summary>
public static class Cant
{
    private const double Eps = 1e-9;

    /// <summary>Bank angle (rad) for a rail height difference over the head distance; zero with no head distance.</summary>
    public static double BankAngle(double superelevation, double b)
        => b > 0 ? Math.Asin(Math.Clamp(superelevation / b, -1, 1)) : 0;

    /// <summary>Heights and bank angle at distance `d` along a segment, for a layer with head distance
    /// `railHeadDistance` (metres). A segment type with no transition function keeps its start heights.</summary>
    public static CantPoint EvaluateSegment(CantSegment seg, double d, double railHeadDistance)
    {
        // t runs 0 to 1 across the segment; a zero length gives a non-finite ratio, left to the
        // shape function.
        double t = Transitions.Of(seg.Type) is TransitionShape shape ? Transitions.Shape(shape, d / seg.HorizontalLength) : 0;
        double left = seg.StartCantLeft + t * (seg.EndLeft - seg.StartCantLeft);
        double right = seg.StartCantRight + t * (seg.EndRight - seg.StartCantRight);
        // Positive when the right rail stands higher than the left.
        double se = right - left;
        return new CantPoint(left, right, se, BankAngle(se, railHeadDistance));
    }

    /// <summary>Cant at distance `d` along the layer, or null outside its extent.</summary>
    public static CantPoint? Evaluate(CantLayer layer, double d)
    {
        var segs = layer.Segments;
        if (segs.Count == 0) return null;
        // Eps lets a distance a hair past either end still evaluate, clamped onto the segment.
        if (d < segs[0].StartDistAlong - Eps || d > segs[^1].EndDistAlong + Eps) return null;
        int i = 0;
        while (i + 1 < segs.Count && segs[i + 1].StartDistAlong <= d) i++;
        var seg = segs[i];
        return EvaluateSegment(seg, Math.Clamp(d - seg.StartDistAlong, 0, seg.HorizontalLength), layer.RailHeadDistance);
    }

    /// <summary>Change, across the segment starting at `startDistAlong`, of the rail height difference per unit
    /// head distance; zero where the layer has no head distance or no segment starts there.</summary>
    public static double AngleChangeAt(CantLayer layer, double startDistAlong)
    {
        // A missing, zero or NaN head distance all give zero.
        if (layer is null || !(layer.RailHeadDistance > 0)) return 0;
        // Start distances match to within a micrometre.
        var seg = layer.Segments.FirstOrDefault(c => Math.Abs(c.StartDistAlong - startDistAlong) < 1e-6);
        if (seg is null) return 0;
        double b = layer.RailHeadDistance;
        double right0 = (seg.StartCantRight - seg.StartCantLeft) / b;
        double right1 = (seg.EndRight - seg.EndLeft) / b;
        return right1 - right0;
    }
}
