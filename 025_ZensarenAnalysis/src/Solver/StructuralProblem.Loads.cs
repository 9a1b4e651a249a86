using Zensaren.Analysis;
using Zensaren.Geometry;
using Zensaren.Platform.Analysis;

namespace Zensaren.Analysis.Solver;

/// <summary>
/// Places applied loads on the members and nodes of the <see cref="StructuralProblem"/>.
/// </summary>
public sealed partial class StructuralProblem
{
    private bool OnNode(MappedCase mc, int node, Vec3 f)
    {
        if (!_carrying[node] && !_shellNodes.Contains(node)) return false;
        mc.Loads.AddNodal(node, f);
        return true;
    }

    private void Unmapped(MappedCase mc, double kn, string source)
    {
        // Remainders at or below 1e-9 kN, including negative ones from over-carrying, are not
        // recorded.
        if (kn <= 1e-9) return;
        mc.Unmapped += kn;
        mc.UnmappedLoads++;
        mc.UnmappedSources.Add(source);
    }

    /// <summary>
    /// Distributes a uniform area load `q` over <paramref name="piece"/>.
    /// Meshed pieces hand the load to their finite elements. Every other piece is first split
    /// into the zones nearest each supported side and placed against that side; a piece with no
    /// supported side gives each carrying node on its boundary the load over its tributary cell.
    /// Returns the kN it carried.
    /// </summary>
    private double AreaOnPiece(MappedCase mc, Piece piece, IReadOnlyList<IReadOnlyList<Vec2>> rings,
                               Vec3 q, string source)
    {
        if (piece.Faces != null)
            return AreaOnMesh(mc, piece, piece.Faces, rings, q);

        var carried = 0.0;
        var mag = q.Length;
        // A zero load returns early so the direction is never formed by dividing by zero.
        if (mag < 1e-15) return 0;
        var dir = q * (1 / mag);

        var free = piece.Sides.Select(s => s.Supported).ToList();
        if (free.Any(x => x))
        {
            var zones = Tributary.Zones(piece.Plan, free);
            for (var k = 0; k < piece.Sides.Count; k++)
                if (zones[k].Count >= 3)
                {
                    // Rings that clip to fewer than three points have no area and are dropped.
                    var pieceRings = rings.Select(r => Tributary.ClipTo(r, zones[k]))
                                          .Where(r => r.Count >= 3).ToList();
                    if (pieceRings.Count == 0) continue;
                    var side = piece.Sides[k];
                    var profile = Tributary.Profile(pieceRings, side.A, side.Dir);
                    carried += PlaceOnSide(mc, side, profile, dir * mag, source);
                }
            return carried;
        }

        // With no supported side, the load goes to the carrying nodes on the piece's boundary,
        // each taking the share over its tributary cell.
        var deck = piece.Ring.Where(n => _carrying[n]).Distinct().ToList();
        if (deck.Count == 0) return 0;
        var cells = Tributary.Cells(piece.Plan, deck.Select(n => Problem.Nodes[n].Xy).ToList());
        for (var i = 0; i < deck.Count; i++)
        {
            if (cells[i].Count < 3) continue;
            var clipped = rings.Select(r => Tributary.ClipTo(r, cells[i]));
            var area = Tributary.Area(clipped);
            // Cells that clip to nothing contribute no force and no carried load.
            if (area <= 1e-12) continue;
            OnNode(mc, deck[i], dir * (mag * area));
            carried += mag * area;
        }
        return carried;
    }

    /// <summary>Places one tributary profile along a side; returns the kN it carried.</summary>
    private double PlaceOnSide(MappedCase mc, Side side, List<Trapezoid> profile, Vec3 q, string source)
    {
        if (side.Owner.Faces != null)
            return LineOnMesh(mc, side, side.Owner.Faces, profile, q);

        var taken = 0.0;
        foreach (var tr in profile)
        {
            // Outside the segment the load has no bar of its own; it is lumped onto the
            // carrying nodes at the side's ends.
            if (tr.Clip(double.NegativeInfinity, 0) is { } before)
                taken += Lump(mc, side, 0, before.Integral, q);
            if (tr.Clip(side.Length, double.PositiveInfinity) is { } past)
                taken += Lump(mc, side, side.Length, past.Integral, q);

            if (tr.Clip(0, side.Length) is not { } inside) continue;
            for (var i = 0; i + 1 < side.Nodes.Count; i++)
            {
                var (s0, s1) = (side.Nodes[i].S, side.Nodes[i + 1].S);
                // Coincident nodes are skipped because X divides by s1 - s0.
                if (s1 - s0 < 1e-9) continue;
                if (inside.Clip(s0, s1) is not { } seg) continue;
                var bar = side.Bars[i];
                // A gap with no bar has its share lumped at the segment centroid onto the
                // neighbouring carrying nodes.
                if (bar < 0) { taken += Lump(mc, side, seg.Centroid, seg.Integral, q); continue; }

                var m = Problem.Elements[bar];
                var a = Frames[bar];
                var len = (a.J.At + a.OffJ - (a.I.At + a.OffI)).Length;
                var fromI = m.I == side.Nodes[i].Node;
                // End-to-end positions on the member, whichever way round it was drawn.
                double X(double s) => (fromI ? s - s0 : s1 - s) / (s1 - s0) * len;
                // The profile intensities are per unit of side length, and u converts them to per
                // unit of member length. For example, a 2 m side span on a 2.5 m member gives u =
                // 0.8.
                var u = (s1 - s0) / len;
                var (x0, x1, w0, w1) = (X(seg.S0), X(seg.S1), seg.W0 * u, seg.W1 * u);
                // When the member runs opposite to the side, the positions come out descending.
                // They are swapped together with their intensities so the span load keeps x0 <=
                // x1.
                if (x0 > x1) (x0, x1, (w0, w1)) = (x1, x0, (w1, w0));
                // Positions are clamped to [0, len] so rounding never puts the load off the
                // member.
                mc.Loads.Span.Add((bar, new SpanLoad(Math.Max(0, x0), Math.Min(len, x1),
                                                     q * w0, q * w1, false)));
                // The magnitude of the load rides in q, so the carried kN is the profile integral
                // scaled by |q|.
                taken += seg.Integral * q.Length;
            }
        }
        return taken;
    }

    /// <summary>
    /// A concentrated share that has no bar of its own. It is split between the carrying nodes
    /// either side of `s` on that side, in proportion to how far each is from it, or given whole
    /// to the one carrying node found when there is no pair around it.
    /// </summary>
    /// <returns>The magnitude of what was placed.</returns>
    private double Lump(MappedCase mc, Side side, double s, double amount, Vec3 q)
    {
        // A negligible amount is dropped so no zero forces are added.
        if (Math.Abs(amount) < 1e-15) return 0;
        var nodes = side.Nodes.Where(x => _carrying[x.Node]).ToList();
        if (nodes.Count == 0) return 0;
        // Both searches allow 1e-9, so a node sitting at s is found as both before and after. The
        // pair test then fails and that node takes the whole share.
        var before = nodes.Where(x => x.S <= s + 1e-9).Select(x => ((int Node, double S)?)x).LastOrDefault();
        var after = nodes.Where(x => x.S >= s - 1e-9).Select(x => ((int Node, double S)?)x).FirstOrDefault();
        var f = q * amount;
        if (before is { } b && after is { } n && n.S - b.S > 1e-9)
        {
            // The share is split linearly by position. For example, with b at 0, n at 4 and s = 1,
            // t = 0.25, so b takes 75 % and n takes 25 %.
            var t = (s - b.S) / (n.S - b.S);
            OnNode(mc, b.Node, f * (1 - t));
            OnNode(mc, n.Node, f * t);
        }
        else OnNode(mc, (before ?? after).Value.Node, f);
        return f.Length;
    }

    /// <summary>The pieces lying under a point at this height, highest first.</summary>
    private IEnumerable<Piece> PiecesUnder(Vec2 at, double z)
    {
        // Pieces may overlap in plan, so the supporting ones are found by point, allowing a
        // little depth for the cladding thickness.
        return _pieces
            .Where(pc => Polygon2.Contains(pc.Plan, at, 0.01)
                      && pc.ZAt(at) <= z + 0.30 && pc.ZAt(at) >= z - 1.0)
            .OrderByDescending(pc => pc.ZAt(at));
    }

    /// <summary>A load on one level: its tributary share over its supporting cover or floor.</summary>
    private void Planar(MappedCase mc, StructuralActionData a, string source)
    {
        var normal = VecMath.NewellNormal(a.Points.ToList());
        if (normal.Length > 1e-12)
        {
            var unit = normal.Normalized();
            // A near-vertical load belongs to a wall and is handed over whole.
            if (Math.Abs(unit.Z) < FaceReach)
            {
                Facade(mc, a, source);
                return;
            }
        }

        // A degenerate outline with no usable normal is treated as horizontal.
        normal = normal.Length > 1e-12 ? normal.Normalized() : Vec3.UnitZ;
        var p0 = a.Points[0];
        var rings = Tributary.Oriented(a.Points.Select(x => x.Xy).ToList(),
                                       a.Holes.Select(h => h.Select(x => x.Xy).ToList()));
        var plan = a.Points.Average(p => p.Z);
        var direction = a.Direction * a.Value;
        var total = Tributary.Area(rings) * a.Value;
        var carried = 0.0;
        var mine = new List<Piece>();
        var rest = rings.ToList();
        foreach (var (pc, clipped, inside) in _pieces
                     .Select(pc =>
                     {
                         var clipped = rings.Select(r => Tributary.ClipTo(r, pc.Plan)).ToList();
                         return (pc, clipped, inside: Tributary.Area(clipped));
                     })
                     .Where(x => x.inside > 1e-9)
                     .OrderByDescending(x => x.pc.ZAt(Polygon2.InteriorPoint(x.clipped[0])))
                     .ToList())
        {
            // A piece from another source overlapping one already taken is the same footprint
            // seen twice; it is skipped.
            if (mine.Any(t => t.Shell.Source.SourceId != pc.Shell.Source.SourceId &&
                              Tributary.Area([Tributary.ClipTo(pc.Plan, t.Plan)]) > FaceReach)) continue;
            mine.Add(pc);
            // A load given per sloped area is scaled by 1/|nz| so the piece takes the full load.
            // For example, with nz = 0.8 the factor is 1.25, so 10 m² of plan at 2 kN/m² places 25
            // kN. Dividing by the factor afterwards brings the count back to plan terms (20 kN),
            // so it can be compared with total.
            var factor = (a.Projected ?? mc.Snow) is false && Math.Abs(pc.Normal.Z) > 1e-9
                ? 1 / Math.Abs(pc.Normal.Z) : 1.0;
            carried += AreaOnPiece(mc, pc, clipped, direction * factor, source) / factor;
            // Each covered ring is added back with reversed winding so its area cancels the
            // matching part of rest. What remains in rest is the uncovered footprint.
            foreach (var r in clipped) rest.Add(r.AsEnumerable().Reverse().ToList());
        }
        // What no piece carried goes to the framed roofs, and only the remainder is counted
        // as unmapped.
        if (_roofs.Count > 0 && rest.Count > 0)
            carried += OnFramedRoofs(mc, rest, plan, a.Direction, a.Value, a.Projected ?? mc.Snow);
        // Whatever neither the pieces nor the framed roofs carried is recorded against this
        // source.
        Unmapped(mc, total - carried, source);
    }
}
