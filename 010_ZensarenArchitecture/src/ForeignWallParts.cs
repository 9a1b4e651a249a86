namespace Zensaren.Architecture;
using Zensaren.Geometry;
using Zensaren.Platform;

// Reads a foreign wall whose parts are layers side by side across it into a layered wall.
// A wall of any other shape is declined with the reason, so it goes in whole and never in
// pieces.
internal static class ForeignWallParts {

    private const double Tol = 0.001;

    internal sealed record Wall(List<LayerSpec> Layers, (bool, double) Usage, double BaseZ, double Height,
        List<(double, double)>? Top, IReadOnlyList<Vec2> Footprint, double Start, double End,
        List<double[]>? LayerEnds, IReadOnlyDictionary<ForeignOpening, double>? HoleFloors = null);

    internal static Wall? Read(ForeignElement e, Vec2 a, Vec2 b, out string? reason) {
        reason = null;
        var parts = (e.Parts ?? Enumerable.Empty<ForeignPart>()).Where(p => p.Extents.HasValue).ToList();
        if (parts.Any(p => p.Profile == null)) {
            reason = "a wall whose parts are too detailed to read as layers";
            return null;
        }
        var profiled = parts.Select(p => (part: p, prof: p.Profile!))
            .Where(x => x.prof.Thickness >= 0.003).OrderBy(x => x.prof.V0).ToList();
        if (profiled.Count == 0) {
            reason = "a wall whose parts are not layers side by side";
            return null;
        }
        for (int i = 0; i + 1 < profiled.Count; i++) {
            double gap = profiled[i + 1].prof.V0 - profiled[i].prof.V1;
            if (gap > Tol) {
                reason = "a wall whose parts leave a gap between them (an air layer the file does not model)";
                return null;
            }
            // Overlaps use the same 0.001 allowance as gaps, so neighbouring layers may differ by
            // up to 1 mm either way.
            if (gap < -0.001) {
                reason = "a wall whose parts overlap across it (studs within the insulation)";
                return null;
            }
        }
        var dir = (b - a).Normalized();
        // In the wall's own frame: the openings, then each layer's pieces, shape and bottom.
        var openings = Boxes(e, a, dir);
        bool InOpening(double u) => openings.Any(o => u > o.U0 - Tol && u < o.U1 + Tol);
        double BottomAt(PartProfile p) => p.Bottom!.Where(q => !InOpening(q.X)).Min(q => q.Y);
        foreach (var (part, prof) in profiled) {
            // A gap along a layer is allowed only when an opening covers it completely, within
            // Tol.
            if (prof.Top is null || prof.Bottom is null || (prof.Gaps ?? Enumerable.Empty<(double, double)>()).Any(g =>
                !openings.Any(o => g.Item1 >= o.U0 - Tol && g.Item2 <= o.U1 + Tol))) {
                reason = "a wall whose parts are in pieces along it";
                return null;
            }
            if (!prof.Band) { reason = "a wall whose parts are not plain layers (notched or stepped across)"; return null; }
            var bot = prof.Bottom.Where(q => !InOpening(q.X)).Select(q => q.Y).ToList();
            if (bot.Count == 0 || bot.Max() - bot.Min() > Tol) { reason = "a wall whose layers' bottoms are not flat (stepped or sloped)"; return null; }
        }
        // Each part's volume must be its band's, with or without what the openings take out.
        foreach (var (_, prof) in profiled) {
            if (prof.BandVolume() is not double volume) {
                reason = "a wall whose parts are in pieces along it";
                return null;
            }
            double holes = Holes(openings, prof);
            // The tolerance is 0.5% of the part's volume, but never less than 0.0001; for example,
            // a volume of 0.4 allows a difference of 0.002.
            bool Matches(double expected) => Math.Abs(prof.Volume - expected) <= Math.Max(0.0001, 0.005 * prof.Volume);
            // A part is accepted whether or not its stored volume already has the openings taken
            // out.
            if (!Matches(volume) && !Matches(volume - holes)) {
                reason = "a wall whose parts are not bands along it (recesses, or holes its openings do not make)";
                return null;
            }
        }
        // Bottoms are read away from the openings, so a sill cut into a layer does not lower the
        // wall's base.
        double baseZ = profiled.Min(x => BottomAt(x.prof));
        var upper = Upper(profiled.Select(x => x.prof.Top!).ToList());
        if (upper is null) { reason = "a wall whose parts are in pieces along it"; return null; }
        double height = upper.Max(q => q.Y);
        var layers = new List<LayerSpec>();
        // The thickest layer is marked structural. When two are equally thick, the one found first
        // in the V0 order wins.
        var outer = profiled.OrderByDescending(x => x.prof.Thickness).First();
        foreach (var (part, prof) in profiled) {
            double top = prof.Top!.Where(q => !InOpening(q.X)).Select(q => q.Y).DefaultIfEmpty(prof.Top!.Max(q => q.Y)).Max();
            // A layer's top must follow the wall's top, or be flat under it, just either side
            // of every bend of either and at the layer's middle, away from the openings.
            var samples = prof.Top!.Select(q => q.X).Concat(upper.Select(q => q.X))
                .Where(u => u > prof.Top![0].X + 1e-6 && u < prof.Top![^1].X - 1e-6)
                .SelectMany(u => new[] { u - 1e-5, u + 1e-5 })
                .Append((prof.Top![0].X + prof.Top![^1].X) / 2);
            foreach (var u in samples.Where(u => !InOpening(u)))
                if (Math.Abs(PartProfiles.At(prof.Top!, u, true) - Math.Min(PartProfiles.At(upper, u, true), top)) > Tol) {
                    reason = "a wall whose layers have tops of their own (neither the wall's top nor flat under it)";
                    return null;
                }
            double bottom = BottomAt(prof) - baseZ;
            layers.Add(new LayerSpec(Material: part.Material ?? part.Name ?? "Material",
                Thickness: Math.Round(prof.Thickness, 4), Core: part == outer.part,
                From: bottom > Tol ? Math.Round(bottom, 4) : null,
                To: height - top > Tol ? Math.Round(top - baseZ, 4) : null));
        }
        bool square = Square(profiled.Select(x => x.prof), p => p.Right.Item1, p => p.Left.Item1);
        bool squareY = Square(profiled.Select(x => x.prof), p => p.Right.Item2, p => p.Left.Item2);
        var ys = profiled[0].prof; var ye = profiled[^1].prof; var outerP = outer.prof;
        double end0 = profiled.Min(x => Math.Min(x.prof.Right.Item1, x.prof.Left.Item1));
        double end1 = profiled.Max(x => Math.Max(x.prof.Right.Item2, x.prof.Left.Item2));
        // Ends that are not square across the layers are given per layer, measured from the
        // structural layer's middle.
        List<double[]>? layerEnds = null;
        // If either end is not square, Start and End become the middle of the structural layer's
        // ends rather than the overall extremes.
        if (!square || !squareY) {
            double centreY = (outerP.Right.Item1 + outerP.Left.Item1) / 2, centreZ = (outerP.Right.Item2 + outerP.Left.Item2) / 2;
            end1 = centreZ; end0 = centreY;
            // Each layer gets four offsets: right and left start as distances before end0, and
            // right and left end as distances past end1. All are measured from the middle of the
            // structural layer's ends.
            layerEnds = profiled.Select(x => new[] { end0 - x.prof.Right.Item1, end0 - x.prof.Left.Item1, x.prof.Right.Item2 - end1, x.prof.Left.Item2 - end1 }
                .Select(v => Math.Round(v, 6)).ToArray()).ToList();
        }
        bool flatTop = height - upper.Min(q => q.Y) <= Tol;
        var n = dir.Perp;
        // The footprint runs along the first layer's outer face (V0) and back along the last
        // layer's face (V1), using each face's own end positions.
        IReadOnlyList<Vec2> footprint = [F(ys.Right.Item1, ys.V0), F(ys.Right.Item2, ys.V0),
            F(ye.Left.Item2, ye.V1), F(ye.Left.Item1, ye.V1)];
        return new(layers,
            Usage: (false, profiled[0].prof.V0),
            BaseZ: baseZ, Height: height - baseZ,
            Top: flatTop ? null : PartProfiles.Simplify(upper.Select(q => new Vec2(Math.Round(q.X - end0, 6), Math.Round(q.Y - baseZ, 6))).ToList(), 0.0001)
                .Select(q => (q.X, q.Y)).ToList(),
            Footprint: footprint,
            Start: end0, End: end1, LayerEnds: layerEnds,
            HoleFloors: HoleFloors(e, a, dir, [.. profiled.Select(x => x.prof)], BottomAt));
        Vec2 F(double u, double v) => a + dir * u + n * v;
    }

    private static bool Square(IEnumerable<PartProfile> parts, Func<PartProfile, double> right, Func<PartProfile, double> left) {
        var ends = parts.SelectMany(p => new[] { right(p), left(p) }).ToList();
        return ends.Max() - ends.Min() <= Tol;
    }

    // Every opening's shape as its extent: (u0, u1, z0, z1), from its prisms and sweeps.
    private static List<(double U0, double U1, double Z0, double Z1)> Boxes(ForeignElement e, Vec2 a, Vec2 dir) {
        var boxes = new List<(double U0, double U1, double Z0, double Z1)>();
        foreach (var op in e.Openings!)
            if (op.Prisms.Count != 0) boxes.Add(Box(op, a, dir));
        return boxes;
    }

    private static (double, double, double, double) Box(ForeignOpening op, Vec2 a, Vec2 dir) {
        var pts = op.Prisms.SelectMany(q => q.Outer.Concat(q.Outer.Select(x => x + q.Sweep))).ToList();
        var us = pts.Select(q => Vec2.Dot(new Vec2(q.X, q.Y) - a, dir)).ToList();
        return (us.Min(), us.Max(), pts.Min(q => q.Z), pts.Max(q => q.Z));
    }

    // An opening's floor: the lowest layer floor, kept only where the opening stands clear
    // above it and every layer runs below the opening, up to its top, at both jambs (a little
    // in) and at its middle.
    private static Dictionary<ForeignOpening, double> HoleFloors(ForeignElement e, Vec2 a, Vec2 dir,
        IReadOnlyList<PartProfile> parts, Func<PartProfile, double> floor) {
        var floors = new Dictionary<ForeignOpening, double>();
        foreach (var op in e.Openings!)
            if (op.Prisms.Count != 0) {
                var (u0, u1, z0, z1) = Box(op, a, dir);
                if (u1 - u0 < 0.004) continue;
                var floorZ = parts.Min(floor);
                // An opening whose bottom sits at the lowest layer floor, within Tol, already
                // reaches the floor, so it gets no floor of its own.
                if (z0 - floorZ <= Tol) continue;
                // The jamb samples are set 0.002 in from each side; openings narrower than 0.004
                // are skipped before this point, so the samples always lie inside the opening.
                double[] samples = { u0 + 0.002, (u0 + u1) / 2, u1 - 0.002 };
                var ok = parts.All(p => p.Bottom != null && floor(p) < z0 - Tol
                    && samples.All(u => u > p.Bottom[0].X && u < p.Bottom[^1].X && PartProfiles.At(p.Bottom, u, true) >= z1 - Tol));
                if (ok) floors[op] = floorZ;
            }
        return floors;
    }

    // What the openings take out of a part: each opening's box crossed with the part's own
    // extent, through the part's thickness.
    private static double Holes(List<(double U0, double U1, double Z0, double Z1)> openings, PartProfile p) {
        double holes = 0;
        double u0 = p.Top![0].X, u1 = p.Top[^1].X, d = p.Bottom!.Min(q => q.Y), u = p.Top.Max(q => q.Y);
        foreach (var o in openings) {
            // The overlap is clipped to the part's own length and height, so an opening that runs
            // past a layer removes only what lies inside it.
            double w = Math.Min(u1, o.U1) - Math.Max(u0, o.U0), h = Math.Min(u, o.Z1) - Math.Max(d, o.Z0);
            if (w > 0 && h > 0) holes += w * h * p.Thickness;
        }
        return holes;
    }

    // The upper outlines of a layer's slices laid beside one another: where no outline
    // crosses another's, the highest outline's own sequence; where they cross, that
    // sequence with the crossings' points added, each from whichever outline is higher just
    // on either side.
    internal static List<Vec2>? Upper(IReadOnlyList<IReadOnlyList<Vec2>> outlines) {
        // Every vertex position of every outline is an event; between two adjacent events each
        // outline is a straight run, so the highest is known from its value there.
        var evts = outlines.SelectMany(o => o.Select(q => q.X)).OrderBy(u => u).ToList();
        double? Reach(double u) {
            double? y = null;
            foreach (var o in outlines) { if (u < o[0].X || u > o[^1].X) continue; var v = PartProfiles.At(o, u, false); if (y is null || v > y) y = v; }
            return y;
        }
        var uniq = new List<double>();
        // Events closer than 1e-6 are merged so that the probes at plus or minus 1e-6 fall clear
        // of every vertex.
        foreach (var u in evts) if (uniq.Count == 0 || u - uniq[^1] > 1e-6) uniq.Add(u);
        var best = new List<Vec2>();
        for (int i = 0; i < uniq.Count; i++) {
            double? left = i == 0 ? null : Reach(uniq[i] - 1e-6);
            double? right = i == uniq.Count - 1 ? null : Reach(uniq[i] + 1e-6);
            // A stretch with no outline over it, inside the overall span, means the slices do not
            // join along the wall, so no single outline exists.
            if (i > 0 && left is null || i < uniq.Count - 1 && right is null) return null;
            if (i > 0) {
                double? mid = Reach((uniq[i - 1] + uniq[i]) / 2);
                if (mid is { } m && best.Count > 0) {
                    var A = best[^1]; var B = new Vec2(uniq[i], (double)left!);
                    // If the highest outline at the midpoint departs from the straight line
                    // between the last kept point and this event, two outlines cross in between,
                    // and that midpoint is kept as a bend.
                    double u = (uniq[i - 1] + uniq[i]) / 2, expected = A.Y + (B.Y - A.Y) * (u - A.X) / Math.Max(B.X - A.X, 1e-12);
                    if (Math.Abs(m - expected) > 1e-4) best.Add(new Vec2(u, m));
                }
            }
            if (left is { } v0) best.Add(new Vec2(uniq[i], v0));
            // A second point at the same u is added only where the value jumps by more than 1e-4,
            // which gives a vertical step in the outline.
            if (right is { } v1 && (left is null || Math.Abs(v1 - (double)left) > 1e-4)) best.Add(new Vec2(uniq[i], v1));
        }
        // Fewer than two points cannot form an outline, so null is returned and the caller
        // declines the wall.
        return best.Count < 2 ? null : PartProfiles.Simplify(best, 0.0001);
    }
}
