namespace Zensaren.Platform;

/// <summary>The post-removal observation: which materials are still displayed in the drawing,
/// in paint order, and what is seen at a drawing point.  A cut removes area from every surface
/// behind it, so a material with no area left is no longer observed.</summary>
public sealed class SeenSurfaces(Drawing.Views.ViewDrawing drawing, IReadOnlyList<SurfaceHatches.Piece> pieces,
    IReadOnlyList<Drawing.Views.DrawPart> parts, string viewId)
{
    /// <summary>
    /// Filled on the first call to Seen and returned as is afterwards, so the list reflects the
    /// pieces and parts as they were then.
    /// </summary>
    private List<string>? seen;
    /// <summary>What is seen at a drawing point: a cut's own material where a cut contains the
    /// point, otherwise the nearest face containing it.  A nearest face without a material hides
    /// what lies behind it.  With an element given, only that element's cuts and faces count.</summary>
    public Hit? At(Geometry.Vec2 at, string? element = null)
    {
        // A cut face is the front at each point of itself.
        foreach (var c in drawing.Cuts)
        {
            // A cut without a material cuts nothing, so it reports nothing
            if (string.IsNullOrEmpty(c.Material)) continue;
            // Cuts are checked in order, so where cuts overlap the first one listed wins.
            if ((element == null || c.Element == element) && Geometry.Polygon2.Inside(c.Loops, at))
                return new Hit(c.Element, c.Material);
        }
        Hit? best = null;
        double bestDepth = double.PositiveInfinity;
        foreach (var p in pieces)
        {
            // Each piece sits at its own station along X, so the point is shifted into the piece's
            // local frame before any test.
            var q = at - new Geometry.Vec2(p.Station, 0);
            if (SurfaceHatches.WindowOf(p.Spec) is { } window
                && (q.X < window.Span.Item1 || q.X > window.Span.Item2 || q.Y < window.Rise.Item1 || q.Y > window.Rise.Item2))
                continue;
            var s = p.Scene();
            foreach (var f in s.SeenFaces)
            {
                // A face whose owner index falls outside the parts list has no material to report
                // and is skipped.
                if (f.Face.Owner < 0 || f.Face.Owner >= parts.Count) continue;
                var part = parts[f.Face.Owner];
                if (element != null && part.Element != element) continue;
                // Box before the polygon: most faces do not contain the point, the polygon
                // inclusion is the real work.  A point on the box's edge still counts.
                if (q.X < f.Box.min.X - 1e-9 || q.X > f.Box.max.X + 1e-9 || q.Y < f.Box.min.Y - 1e-9 || q.Y > f.Box.max.Y + 1e-9) continue;
                if (!Geometry.Polygon2.Inside(f.View, q)) continue;
                var depth = s.DepthOn(f.Face.Normal, f.P0, q);
                // A face must be nearer by more than 1e-6 to replace the current best, so on a
                // near tie the face found first is kept.
                if (depth >= bestDepth - 1e-6) continue;
                bestDepth = depth;
                var material = part.Material;
                // A nearer face with no material clears any earlier hit, because it hides
                // everything behind it.
                best = string.IsNullOrEmpty(material) ? null : new Hit(part.Element, material);
            }
        }
        return best;
    }

    public IEnumerable<string> Cut() => drawing.Cuts.Select(c => c.Material).OfType<string>().Where(x => x.Length > 0).Distinct();
    public IReadOnlyList<string> Seen()
    {
        if (seen != null) return seen;
        var list = new List<string>();
        var seenMat = new HashSet<string>();
        foreach (var p in pieces)
        {
            var s = p.Scene();
            // With more than one piece each gets its own visibility cache, keyed for example
            // "v1#2" for piece 2; a single piece uses the plain view id.
            var visibility = SurfaceHatches.CacheOf(viewId + (pieces.Count > 1 ? "#" + p.Index : "")).For(s);
            var window = SurfaceHatches.WindowOf(p.Spec);
            // The owner bound is checked before indexing parts, so faces with an out-of-range
            // owner never reach the loop body.
            foreach (var (f, view) in s.VisibleAll(f => f.Face.Owner >= 0 && f.Face.Owner < parts.Count ? !string.IsNullOrEmpty(parts[f.Face.Owner].Material) : false, visibility))
            {
                var material = parts[f.Face.Owner].Material!;
                if (seenMat.Contains(material)) continue;
                // the material's seen area in this piece, outside-the-window polygons skipped;
                // absolute signed areas so the loops need no particular order, and a
                // zero-width sliver never counts
                double area = 0;
                foreach (var poly in view)
                {
                    // A polygon is dropped only when every vertex lies outside the window; one
                    // vertex inside keeps the whole area.
                    if (window != null && poly.All(p2 => p2.X < window.Value.Span.Item1 || p2.X > window.Value.Span.Item2 || p2.Y < window.Value.Rise.Item1 || p2.Y > window.Value.Rise.Item2)) continue;
                    area += Math.Abs(Geometry.Polygon2.SignedArea(poly));
                }
                // A material counts once its area in a single piece reaches 1e-4; areas are not
                // summed across pieces.
                if (area < 1e-4) continue;
                seenMat.Add(material);
                list.Add(material);
            }
        }
        return seen = list;
    }

    /// <summary>A seen-at over no scenes: the cuts only.</summary>
    public static SeenSurfaces CutsOnly(Drawing.Views.ViewDrawing drawing, string viewId) => new(drawing, [], [], viewId);

    /// <summary>A seen-at answer: the part's element, and the material seen there.</summary>
    public readonly record struct Hit(string Element, string Material);
}
