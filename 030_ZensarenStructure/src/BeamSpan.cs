using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>
/// A beam's axis with the span left between its trimmed ends and the column gaps
/// along it.
/// </summary>
/// <param name="Curve">The beam's frozen axis.</param>
/// <param name="S0">Where the span starts, along that axis.</param>
/// <param name="S1">Where it ends.</param>
/// <param name="Columns">The column gaps to leave out — runs already merged.</param>
public sealed record BeamSpan(PathCurve Curve, double S0, double S1, IReadOnlyList<(double From, double To)> Columns) {
    /// <summary>The start was trimmed back from the axis's start.</summary>
    public bool TrimmedStart => S0 > 1e-9;
    /// <summary>The end was trimmed back from the axis's end.</summary>
    public bool TrimmedEnd => S1 < Curve.Length - 1e-9;
    /// <summary>There is no beam left — the span is too short.</summary>
    public bool Empty => S1 - S0 <= 0.001;
    /// <summary>The actual start point of the beam.</summary>
    public Vec2 Start => Curve.PointAt(S0);
    /// <summary>The actual end point of the beam.</summary>
    public Vec2 End => Curve.PointAt(S1);

    /// <summary>The spans between the gaps — the concrete itself.</summary>
    public List<(double From, double To)> Pieces {
        get {
            List<(double, double)> pieces = [];
            // An empty span is 1 mm or shorter, and it has no pieces even when there are no
            // columns.
            if (Empty) {
                return pieces;
            }
            // The walk takes the gaps in order along the axis and carries the end of the last gap
            // in from. For example, a span of 0–6 with gaps 2–2.4 and 4–4.4 gives pieces 0–2,
            // 2.4–4 and 4.4–6, a clear length of 5.2.
            double from = S0;
            foreach ((double f, double t) in Columns) {
                // Gaps lying wholly outside the span are skipped. A gap overlapping one end still
                // moves from or closes the last piece.
                if (t <= S0 || f >= S1) {
                    continue;                        // off either end
                }
                // Slivers of 1e-6 or less between gaps are dropped rather than kept as pieces.
                if (f - from > 1e-6) {
                    pieces.Add((from, f));           // the concrete before the column
                }
                from = Math.Max(from, t);            // past it — merged gaps just push this further
            }
            // The concrete after the last gap runs to S1, unless a gap already reaches it.
            if (S1 - from > 1e-6) {
                pieces.Add((from, S1));
            }
            return pieces;
        }
    }

    /// <summary>The length left once the columns are counted.</summary>
    public double ClearLength => Pieces.Sum(p => p.To - p.From);
}
