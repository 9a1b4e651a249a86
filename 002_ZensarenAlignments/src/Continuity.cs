/*
 * Checks an alignment for continuity and internal consistency and returns its findings as a list
 * of diagnostics. Check prepares the alignment once, then walks the horizontal, vertical and cant
 * segments in turn, and the list keeps that order. Each neighbouring pair is compared by the
 * previous segment's end state against the next one's start state, and each segment is also
 * checked on its own for contradictory type data. Coverage then measures the vertical and cant
 * extents against the prepared length. Push sets each finding's severity from its kind through
 * Severity.
 */
using Zensaren.Geometry;
using System;
using System.Collections.Generic;

namespace Zensaren.Alignments;

/// <summary>Tolerances for the continuity check; the defaults are 0.0001 m / 10⁻⁶ rad / 10⁻⁷ 1/m.</summary>
public sealed record ContinuityTolerances(double Position = 1e-4, double Tangent = 1e-6, double Curvature = 1e-7);

/// <summary>One continuity finding.</summary>
public sealed record ContinuityDiagnostic(AlignmentLayer Layer, int Index, ContinuityKind Kind, string Severity, double Size, string Message);

/// <summary>
/// Checks a whole alignment's chain: horizontal segments pairwise, vertical segments pairwise, cant
/// segments pairwise, and the coverage of the vertical and cant layers against the horizontal.
/// </summary>
public static class Continuity
{
    /// <summary>
    /// Maps an angle into [-π, π). C# % keeps the sign of the dividend, so a negative remainder is
    /// shifted up by 2π first. For example, 3π/2 gives (5π/2 % 2π) − π = −π/2.
    /// </summary>
    private static double Wrap(double a)
    {
        double t = (a + Math.PI) % (2.0 * Math.PI);
        return ((t < 0) ? (t + 2.0 * Math.PI) : t) - Math.PI;
    }

    /// <summary>
    /// Converts metres to a millimetre string with one to three decimals in the invariant culture,
    /// so 0.00012 m becomes "0.12 mm".
    /// </summary>
    private static string Mm(double m) => FormattableString.Invariant($"{m * 1000.0:0.0##} mm");

    /// <summary>Maps a finding kind to its severity.</summary>
    private static string Severity(ContinuityKind k) => k switch
    {
        ContinuityKind.G2 => "info",
        ContinuityKind.G1 or ContinuityKind.Overlap or ContinuityKind.Inconsistent => "warning",
        _ => "error",
    };

    /// <summary>Checks the whole alignment.</summary>
    public static List<ContinuityDiagnostic> Check(Alignment alignment, ContinuityTolerances? tol = null)
    {
        // A null tolerance set falls back to the record defaults.
        var t = tol ?? new ContinuityTolerances();
        var diagnostics = new List<ContinuityDiagnostic>();
        // Supplies the per-segment evaluators and the total length that Coverage compares against.
        var prep = new PreparedAlignment(alignment);

        // Every finding goes through here, so its severity always matches its kind.
        void Push(AlignmentLayer layer, int index, ContinuityKind kind, double size, string message)
            => diagnostics.Add(new ContinuityDiagnostic(layer, index, kind, Severity(kind), size, message));

        // Treats the horizontal as running from 0 to prep.Length. Only a shortfall larger than the
        // position tolerance is reported. A layer that starts before 0 or runs past the end makes
        // leading or trailing negative and produces nothing.
        void Coverage(AlignmentLayer layer, double from, double to, int count)
        {
            var leading = from;
            // With to = 480 and a length of 500, trailing is 20 m, which is reported against the
            // last segment index.
            var trailing = prep.Length - to;
            var name = layer.ToString().ToLowerInvariant();
            if (leading > t.Position)
            {
                Push(layer, 0, ContinuityKind.Coverage, leading, FormattableString.Invariant($"The {name} layer starts {leading:0.000} m after the horizontal"));
            }
            if (trailing > t.Position)
            {
                Push(layer, count - 1, ContinuityKind.Coverage, trailing, FormattableString.Invariant($"The {name} layer ends {trailing:0.000} m before the horizontal"));
            }
        }

        // Horizontal.
        var horizontal = prep.Horizontal.Segments;
        for (int i = 0; i < horizontal.Count; i++)
        {
            var raw = horizontal[i].Segment;
            // A line that carries a radius is only flagged. Its size is 0 because there is no
            // single measure of the mismatch.
            if (raw.Type == HorizontalType.Line && (raw.StartRadius != 0.0 || raw.EndRadius != 0.0))
            {
                Push(AlignmentLayer.Horizontal, i, ContinuityKind.Inconsistent, 0.0,
                    $"Horizontal segment {i} is a LINE but has a radius");
            }
            // The size is the absolute radius difference. For example, radii of 300 and 310 give a
            // size of 10.
            if (raw.Type == HorizontalType.CircularArc && raw.StartRadius != raw.EndRadius)
            {
                Push(AlignmentLayer.Horizontal, i, ContinuityKind.Inconsistent, Math.Abs(raw.StartRadius - raw.EndRadius),
                    FormattableString.Invariant($"Horizontal segment {i} is a CIRCULARARC with start radius {raw.StartRadius} m ≠ end radius {raw.EndRadius} m (the start radius is used)"));
            }
            // The first segment has no predecessor, so only the per-segment checks above apply to
            // it.
            if (i == 0)
            {
                continue;
            }
            // The previous segment is read at its own full length, which is its end state, and the
            // next one at 0.
            var sa = horizontal[i - 1].At(horizontal[i - 1].Length);
            var sb = horizontal[i].At(0.0);
            double gap = Math.Sqrt((sb.X - sa.X) * (sb.X - sa.X) + (sb.Y - sa.Y) * (sb.Y - sa.Y));
            if (gap > t.Position)
            {
                Push(AlignmentLayer.Horizontal, i, ContinuityKind.G0, gap,
                    $"Horizontal segment {i} ({SegmentTypes.Ifc(raw.Type)}) starts {Mm(gap)} away from where segment {i - 1} ({SegmentTypes.Ifc(horizontal[i - 1].Segment.Type)}) ends");
            }
            // The difference is wrapped so that directions on either side of ±π count as close.
            // For example, 3.14 and −3.14 differ by about 0.003 rad, not 6.28.
            double kink = Math.Abs(Wrap(sb.Direction - sa.Direction));
            if (kink > t.Tangent)
            {
                Push(AlignmentLayer.Horizontal, i, ContinuityKind.G1, kink,
                    FormattableString.Invariant($"Kink of {kink * 180.0 / Math.PI:0.0000}° between horizontal segments {i - 1} and {i}"));
            }
            // The raw curvature difference is used here. This finding has G2 kind, which Severity
            // rates as info.
            double jump = Math.Abs(sb.Curvature - sa.Curvature);
            if (jump > t.Curvature)
            {
                Push(AlignmentLayer.Horizontal, i, ContinuityKind.G2, jump,
                    FormattableString.Invariant($"Curvature jumps by {jump:0.000e+00} 1/m between horizontal segments {i - 1} and {i}"));
            }
        }

        // A missing vertical layer becomes an empty list, so the loop does nothing.
        var vertical = alignment.Vertical ?? Array.Empty<VerticalSegment>();
        var profile = prep.Vertical;
        for (int i = 0; i < vertical.Count; i++)
        {
            var v = vertical[i];
            if (v.Type == VerticalType.ConstantGradient && Math.Abs(v.EndGradient - v.StartGradient) > t.Tangent)
            {
                Push(AlignmentLayer.Vertical, i, ContinuityKind.Inconsistent, Math.Abs(v.EndGradient - v.StartGradient),
                    FormattableString.Invariant($"Vertical segment {i} is a CONSTANTGRADIENT with end gradient {v.EndGradient} ≠ start gradient {v.StartGradient} (the start gradient is used)"));
            }
            // The per-segment gradient check above has already run, but pairwise checks need the
            // prepared profile.
            if (i == 0 || profile is null)
            {
                continue;
            }
            var prev = vertical[i - 1];
            // The signed gap separates gaps from overlaps, and nothing is reported within
            // ±tolerance. For example, a start of 100.00 after an end of 100.01 gives −0.01, which
            // is reported as a 10 mm overlap.
            double gap = v.StartDistAlong - prev.EndDistAlong;
            if (gap > t.Position)
            {
                Push(AlignmentLayer.Vertical, i, ContinuityKind.Gap, gap, $"Gap of {Mm(gap)} before vertical segment {i}");
            }
            if (gap < -t.Position)
            {
                Push(AlignmentLayer.Vertical, i, ContinuityKind.Overlap, -gap, $"Vertical segment {i} overlaps the previous one by {Mm(-gap)}");
            }
            // The previous segment is evaluated at its own horizontal length, not at an
            // alignment-wide distance.
            var a = profile.Segments[i - 1].At(prev.HorizontalLength);
            var b = profile.Segments[i].At(0.0);
            double dz = Math.Abs(b.Z - a.Z);
            if (dz > t.Position)
            {
                Push(AlignmentLayer.Vertical, i, ContinuityKind.G0, dz, $"Vertical segment {i} starts {Mm(dz)} {(b.Z > a.Z ? "above" : "below")} the end of segment {i - 1}");
            }
            double dgrade = Math.Abs(b.Gradient - a.Gradient);
            if (dgrade > t.Tangent)
            {
                // Gradients are ratios, so a difference of 0.005 is shown as 0.5000 %.
                Push(AlignmentLayer.Vertical, i, ContinuityKind.G1, dgrade, FormattableString.Invariant($"Grade break of {dgrade * 100.0:0.0000} % between vertical segments {i - 1} and {i}"));
            }
            double dcurv = Math.Abs(b.Curvature - a.Curvature);
            if (dcurv > t.Curvature)
            {
                Push(AlignmentLayer.Vertical, i, ContinuityKind.G2, dcurv, FormattableString.Invariant($"Vertical curvature jumps by {dcurv:0.000e+00} 1/m between vertical segments {i - 1} and {i}"));
            }
        }
        // Coverage uses the profile's own start and end rather than the raw segment distances.
        if (profile is not null)
        {
            Coverage(AlignmentLayer.Vertical, profile.Start, profile.End, vertical.Count);
        }

        // Cant.
        var cant = alignment.Cant;
        // A missing cant layer becomes an empty list, so no cant checks run.
        var segments = cant?.Segments ?? Array.Empty<CantSegment>();
        for (int i = 0; i < segments.Count; i++)
        {
            var s = segments[i];
            if (s.Type == CantType.ConstantCant && (s.EndLeft != s.StartCantLeft || s.EndRight != s.StartCantRight))
            {
                Push(AlignmentLayer.Cant, i, ContinuityKind.Inconsistent,
                    Math.Max(Math.Abs(s.EndLeft - s.StartCantLeft), Math.Abs(s.EndRight - s.StartCantRight)),
                    $"Cant segment {i} is CONSTANTCANT but its end cants differ from the start (the start values are used)");
            }
            // The pairwise checks below need the layer's rail head distance, so they start at the
            // second segment.
            if (i == 0 || cant is null)
            {
                continue;
            }
            var prev = segments[i - 1];
            double gap = s.StartDistAlong - prev.EndDistAlong;
            if (gap > t.Position)
            {
                Push(AlignmentLayer.Cant, i, ContinuityKind.Gap, gap, $"Gap of {Mm(gap)} before cant segment {i}");
            }
            if (gap < -t.Position)
            {
                Push(AlignmentLayer.Cant, i, ContinuityKind.Overlap, -gap, $"Cant segment {i} overlaps the previous one by {Mm(-gap)}");
            }
            // Both sides are evaluated with the layer's rail head distance so that the left and
            // right cants are comparable.
            var a = Cant.EvaluateSegment(prev, prev.HorizontalLength, cant.RailHeadDistance);
            var b = Cant.EvaluateSegment(s, 0.0, cant.RailHeadDistance);
            // The larger of the left and right jumps is compared with the position tolerance,
            // because cant is a height.
            double jump = Math.Max(Math.Abs(b.CantLeft - a.CantLeft), Math.Abs(b.CantRight - a.CantRight));
            if (jump > t.Position)
            {
                Push(AlignmentLayer.Cant, i, ContinuityKind.G0, jump, $"Cant jumps by {Mm(jump)} between cant segments {i - 1} and {i}");
            }
        }
        // Cant coverage uses the raw first start and last end, and it is skipped when there are no
        // segments.
        if (segments.Count > 0)
        {
            Coverage(AlignmentLayer.Cant, segments[0].StartDistAlong, segments[^1].EndDistAlong, segments.Count);
        }
        // The result is empty when nothing exceeds its tolerance.
        return diagnostics;
    }
}
