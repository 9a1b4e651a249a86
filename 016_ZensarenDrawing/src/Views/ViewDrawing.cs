/*
 * Holds one projected view as layers of flat primitives and lets views be set side by side by
 * shifting along X, merged by concatenating their layers, and measured by a bounding box.
 */
using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

/// <summary>One projected view in flat view-space coordinates.</summary>
public sealed record ViewDrawing(
    List<DPolygon> Cuts,
    List<DLine> Lines,
    List<DFill>? Fills = null,
    List<DText>? Texts = null,
    List<DLine>? Outlines = null)
{
    /// <summary>A copy of this drawing translated by <paramref name="dx"/> — for placing a view beside others.</summary>
    public ViewDrawing Shifted(double dx)
    {
        // A near-zero shift returns this same instance, not a copy.
        if (Math.Abs(dx) < 1e-12) return this;
        // Only X moves, so shifted views stay level; dx=5 takes (1,2) to (6,2).
        var d = new Vec2(dx, 0);
        return new ViewDrawing(
            Cuts.Select(c => c with { Loops = c.Loops.Select(l => l.Select(p => p + d).ToArray()).ToList() }).ToList(),
            Lines.Select(l => l with { A = l.A + d, B = l.B + d }).ToList(),
            Fills?.Select(f => f with { Loops = f.Loops.Select(l => l.Select(p => p + d).ToArray()).ToList() }).ToList(),
            Texts?.Select(t => t with { At = t.At + d }).ToList(),
            Outlines?.Select(l => l with { A = l.A + d, B = l.B + d }).ToList());
    }

    /// <summary>Combine pieces into one drawing, concatenating layers (for a longitudinal section of several spans).</summary>
    public static ViewDrawing Join(IReadOnlyList<ViewDrawing> pieces)
    {
        // One piece is returned as is; an empty list yields empty cuts and lines and null optional
        // layers.
        if (pieces.Count == 1) return pieces[0];
        // An optional layer stays null only when it is null in every piece; otherwise null pieces
        // count as empty.
        return new ViewDrawing(
            pieces.SelectMany(p => p.Cuts).ToList(),
            pieces.SelectMany(p => p.Lines).ToList(),
            pieces.Any(p => p.Fills != null) ? pieces.SelectMany(p => p.Fills ?? new List<DFill>()).ToList() : null,
            pieces.Any(p => p.Texts != null) ? pieces.SelectMany(p => p.Texts ?? new List<DText>()).ToList() : null,
            pieces.Any(p => p.Outlines != null) ? pieces.SelectMany(p => p.Outlines ?? new List<DLine>()).ToList() : null);
    }

    /// <summary>Bounding box over everything in the drawing.</summary>
    public (Vec2 Min, Vec2 Max)? Bounds
    {
        get
        {
            // Outlines are left out, so they do not widen the box.
            var pts = Cuts.SelectMany(c => c.Loops.SelectMany(l => l)).Concat(Lines.SelectMany(l => new[] { l.A, l.B }))
                          .Concat((Fills ?? new()).SelectMany(f => f.Loops.SelectMany(l => l)))
                          .Concat((Texts ?? new()).Select(t => t.At)).ToList();
            // Null when nothing is drawn; Min and Max are taken per axis.
            return pts.Count == 0 ? null : (new Vec2(pts.Min(p => p.X), pts.Min(p => p.Y)),
                                             new Vec2(pts.Max(p => p.X), pts.Max(p => p.Y)));
        }
    }
}
