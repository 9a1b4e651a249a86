using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Stairs;

/// <summary>
/// L'escalier tracé : deux côtés, et des contremarches tracées ou également réparties, d'où se
/// déduisent les marches, les paliers et les contrôles.
/// </summary>
public static class StairSketch
{
    /// <summary>
    /// Endpoints closer than this count as joined when chaining pieces. Pieces shorter than this
    /// are dropped. Risers whose side abscissas differ by less than this count as meeting at one
    /// point.
    /// </summary>
    private const double Tol = 1e-3;
    /// <summary>
    /// How far a drawn riser is extended at each end so that it still meets a side it stops just
    /// short of. It is also the floor on the stair height.
    /// </summary>
    private const double Reach = 0.05;

    /// <summary>Longueur minimale d'un palier (m).</summary>
    private const double LandingMin = 0.5;

    /// <summary>
    /// Reprend ce que l'utilisateur a tracé. Lève <see cref="CommandException"/> quand il manque une
    /// pièce ou que les pièces ne se succèdent pas bout à bout.
    /// </summary>
    public static Resolved Resolve(
        StairSpec spec, double height, StairInputs inputs, StairSketchData sketch)
    {
        // Une hauteur nulle donnerait des contremarches sans hauteur.
        height = Math.Max(height, Reach);

        var rules = spec.Rules;

        // Le contour en chaînes ; une chaîne fermée sur elle-même ne fait pas un côté.
        var sides = Chains(sketch.Boundary).ToList();
        if (sides.Any(c => c.Closed))
            throw new CommandException(
                "The stair's boundary is a closed outline: draw its two sides apart, " +
                "the first riser and the last closing it.");
        if (sides.Count != 2)
            throw new CommandException(sides.Count < 2
                ? "Draw the stair's two sides as boundary lines (lines or arcs end to end), one on each side."
                : $"The boundary holds {sides.Count} separate lines: the stair has two sides, each one line or several end to end.");
        var e = Poly.Of(sides[0].Pieces);
        var f = Poly.Of(sides[1].Pieces);
        if (e.Length < Tol || f.Length < Tol)
            throw new CommandException("A side of the stair has no length.");

        // Le premier point de la plus longue ligne de foulée marque le départ de la montée.
        var start = sketch.Path.Count > 0
            ? Chains(sketch.Path).OrderByDescending(
                c => c.Pieces.Sum(p => (p.B - p.A).Length)).First().Pieces[0].A
            : (Vec2?)null;

        List<(double S, double T, Vec2[] Pts)> bw;
        if (sketch.Riser.Count == 0)
        {
            // Les deux côtés sont mis dans le même sens.
            if ((e.At(0) - f.End).Length + (e.End - f.At(0)).Length
              < (e.At(0) - f.At(0)).Length + (e.End - f.End).Length)
                f = f.Reversed();

            // Un départ plus proche de la fin que du début inverse le sens de montée.
            bool fl = sketch.Flip;
            if (start.HasValue)
            {
                // The start point is compared with the midpoints of the two end pairs. If it lies
                // nearer the far pair, the climb runs the other way.
                var a = start.Value; var m = a - (e.At(0) + f.At(0)) * 0.5;
                if (m.Length > (a - (e.End + f.End) * 0.5).Length)
                    fl = !fl;
            }
            if (fl)
            {
                e = e.Reversed(); f = f.Reversed();
            }

            // Le nombre de contremarches demandé, sinon celui d'un escalier droit de même hauteur.
            int count = inputs?.Risers is int r ? Math.Clamp(r, 2, 400)
                : Math.Max(2, StairSolver.Resolve(spec with { Shape = "straight" }, height, inputs, true).Risers);
            bw = Even(e, f, count);
        }
        else
        {
            bw = new List<(double S, double T, Vec2[] Pts)>();
            // The 1-based number of the riser, used in error messages.
            int k = 0;
            foreach (var (pieces, closed) in Chains(sketch.Riser))
            {
                k++;
                if (closed)
                    throw new CommandException(
                        $"Riser {k} is a closed outline: a riser runs from one side of the stair to the other.");
                bw.Add(Across(e, f, Poly.Of(pieces), k));
            }
            if (bw.Count < 2)
                throw new CommandException("A stair needs two risers at least: its first and its last.");
            // Sorting by abscissa on side e puts the risers in climbing order along that side.
            bw.Sort((x, y) => x.S.CompareTo(y.S));

            // Les contremarches se suivent dans le même ordre sur les deux côtés, sans se toucher.
            for (int i = 1; i < bw.Count; i++)
                if (bw[i].S - bw[i - 1].S < Tol)
                    throw new CommandException("Two risers meet a side at the same point: keep one.");
            // The risers must run the same way along f as along e. If T decreases, f is reversed
            // and each T is remapped to f.Length - T. For example, T = 1.2 on a 5 m side becomes
            // 3.8.
            var f0 = bw[^1].T > bw[0].T;
            for (int i = 1; i < bw.Count; i++)
                if ((bw[i].T > bw[i - 1].T) != f0 || Math.Abs(bw[i].T - bw[i - 1].T) < Tol)
                    throw new CommandException("Two risers cross each other: each riser goes from one side to the other without crossing another.");
            if (!f0)
            {
                var d = f.Length;
                f = f.Reversed();
                bw = [.. bw.Select(r => (r.S, d - r.T, r.Pts))];
            }

            // Un départ plus proche de la dernière contremarche que de la première inverse le sens de montée.
            bool fl = sketch.Flip;
            if (start.HasValue)
            {
                var a = start.Value; var m = a - Middle(bw[0].Pts);
                if (m.Length > (a - Middle(bw[^1].Pts)).Length)
                    fl = !fl;
            }
            if (fl)
            {
                // Reversing the climb reverses both sides and the riser order. Abscissas are
                // remapped from the far end so they still measure along the reversed sides.
                var (lc, ld) = (e.Length, f.Length);
                e = e.Reversed(); f = f.Reversed();
                bw.Reverse();
                bw = [.. bw.Select(r => (lc - r.S, ld - r.T, r.Pts))];
            }
        }

        // Le milieu de chaque contremarche, et de quel côté de la montée part la première.
        var mids = bw.Select(r => Middle(r.Pts)).ToArray();
        var run = mids[1] - mids[0];
        // The sign of the first riser's start, projected on the perpendicular of the run, tells
        // which side it starts on. The result orients every riser left to right.
        bool aLeft = Vec2.Dot(bw[0].Pts[0] - mids[0], run.Perp) > 0;

        // Les contremarches de gauche à droite, et chaque côté avec un sommet à chaque contremarche.
        var inners = bw.Select(r => aLeft ? r.Pts : r.Pts.Reverse().ToArray()).ToList();
        // Each side gets a vertex at each riser. leftAt and rightAt give the index of that vertex in
        // side and outer.
        var (side, leftAt) = Side(aLeft ? e : f, [.. bw.Select(r => aLeft ? r.S : r.T)]);
        var (outer, rightAt) = Side(aLeft ? f : e, [.. bw.Select(r => aLeft ? r.T : r.S)]);
        var n = bw.Count; var h = height / n;
        // Chaque marche : sa contremarche, le côté droit, la contremarche suivante à rebours,
        // puis le côté gauche à rebours.
        var specs = new List<(Vec2[] Ring, double Going)>();
        for (int i = 0; i + 1 < n; i++)
        {
            var ring = new List<Vec2>();
            // Consecutive duplicate points are skipped so the ring has no zero-length edges.
            void Add(Vec2 p) { if (ring.Count == 0 || (ring[^1] - p).Length > 1e-7) ring.Add(p); }
            foreach (var p in inners[i]) Add(p);
            // The range excludes the vertices at the risers themselves, because the riser lines
            // already supply those corners.
            for (int m = rightAt[i] + 1; m < rightAt[i + 1]; m++) Add(outer[m]);
            foreach (var p in inners[i + 1].Reverse()) Add(p);
            for (int m = leftAt[i + 1] - 1; m > leftAt[i]; m--) Add(side[m]);
            // The ring is implicitly closed, so a last point that repeats the first is dropped.
            if (ring.Count > 2 && (ring[^1] - ring[0]).Length <= 1e-7) ring.RemoveAt(ring.Count - 1);
            if (ring.Count < 3 || Math.Abs(Polygon2.SignedArea(ring)) < 1e-6)
                throw new CommandException($"The tread between risers {i + 1} and {i + 2} has no area: keep the risers apart.");
            // Treads are kept with positive signed area.
            if (Polygon2.SignedArea(ring) < 0) ring.Reverse();
            // The second value is the distance between the midpoints of the two risers, not a
            // surface.
            specs.Add((ring.ToArray(), (mids[i + 1] - mids[i]).Length));
        }

        // Un palier : une marche dont le pas d'une contremarche à l'autre dépasse une fois et
        // demie le giron maximal.
        double landingFrom = Math.Max(LandingMin, 1.5 * rules.TreadMax);
        var landings = specs.Select(v => v.Going >= landingFrom).ToArray();

        var winders = new List<Winder>();
        var landingList = new List<Landing>();
        for (int i = 0; i < specs.Count; i++)
            if (landings[i]) landingList.Add(new Landing(specs[i].Ring, (i + 1) * h));
            else winders.Add(new Winder(specs[i].Ring, (i + 1) * h, i + 1));

        // Le giron se juge sur les marches hors paliers.
        var tg = specs.Where((_, i) => !landings[i]).Select(v => v.Going).ToList();
        // With no ordinary treads, the going is set from the step rule. For example, with StepMin
        // = 0.60, StepMax = 0.65 and h = 0.175, it is 0.625 - 0.35 = 0.275, then clamped to the
        // tread range.
        var going = tg.Count > 0 ? tg.Average() : Math.Clamp((rules.StepMin + rules.StepMax) / 2 - 2 * h, rules.TreadMin, rules.TreadMax);
        var wide = inners.Select(l => Enumerable.Range(0, l.Length - 1)
            .Sum(i => (l[i + 1] - l[i]).Length)).ToList();
        var mn = wide.Min();
        var landingLength = landingList.Count > 0 ? specs.Where((_, i) => landings[i]).Min(v => v.Going) : mn;

        // Le nombre de contremarches de chaque volée, les paliers les séparant.
        var flightRisers = new List<int>();
        // A flight counts its risers. It starts at 1, each ordinary tread adds one, and each
        // landing closes the flight. For example, tread, tread, landing, tread gives flights of 3
        // and 2.
        int g = 1;
        for (int i = 0; i < specs.Count; i++)
            if (landings[i]) { flightRisers.Add(g); g = 1; }
            else g++;
        flightRisers.Add(g);

        var checks = new List<StairCheck>
        {
            new("riser", "Riser", h, rules.RiserMin, rules.RiserMax, h >= rules.RiserMin - 1e-6 && h <= rules.RiserMax + 1e-6),
            new("tread", "Tread", going, rules.TreadMin, rules.TreadMax, tg.All(d => d >= rules.TreadMin - 1e-6 && d <= rules.TreadMax + 1e-6)),
            new("step", "2h + b", 2*h + going, rules.StepMin, rules.StepMax, 2*h + going >= rules.StepMin - 1e-6 && 2*h + going <= rules.StepMax + 1e-6),
            // La largeur est celle de la contremarche la plus courte.
            new("width", "Width", mn, rules.MinWidth, null, mn >= rules.MinWidth - 1e-6),
            new("flight", "Risers in a flight", flightRisers.Max(), rules.MinRisers, rules.MaxRisers,
                flightRisers.All(x => x >= rules.MinRisers && x <= rules.MaxRisers)),
        };
        if (landingList.Count > 0)
            checks.Add(new("landing", "Landing", landingLength, mn, null, landingLength >= mn - 1e-6));

        var sketchRun = new SketchRun(inners, side, outer, leftAt, rightAt, mids, landings);
        return new Resolved(spec with { Shape = "sketch" }, height, n, h, going,
            wide.Average(), landingLength, [], landingList, winders, checks, null, null, 0,
            sketchRun);
    }

    /// <summary>La première contremarche de l'escalier tracé.</summary>
    public static (Vec2 A, Vec2 B) Foot(
        StairSpec spec, double height, StairInputs inputs, StairSketchData sketch)
    {
        var r = Resolve(spec, height, inputs, sketch);
        // This resolves the whole stair, with all its checks and exceptions, only to return the
        // first riser.
        return r.Sketch!.Across(0);
    }

    // ---------------------------------------------------------------------
    //  Placement : le tracé passe des coordonnées du monde au repère de l'escalier et retour.
    // ---------------------------------------------------------------------

    public static StairSketchData ToLocal(StairSketchData world, Vec2 at, Vec2 dir) =>
        Map(world, p => new(Vec2.Dot(p - at, dir), Vec2.Dot(p - at, dir.Perp)));

    public static StairSketchData ToWorld(StairSketchData local, StairPlacement place) =>
        Map(local, place.World);

    public static StairSketchData Map(StairSketchData s, Func<Vec2, Vec2> f) =>
        new([.. s.Boundary.Select(p => new SketchPiece(f(p.A), f(p.B), p.Rise))],
            [.. s.Riser.Select(p => new SketchPiece(f(p.A), f(p.B), p.Rise))],
            [.. s.Path.Select(p => new SketchPiece(f(p.A), f(p.B), p.Rise))], s.Flip);

    // ---------------------------------------------------------------------
    //  Géométrie du tracé
    // ---------------------------------------------------------------------

    private sealed class Poly
    {
        public readonly List<Vec2> P;
        public readonly double[] S;   // abscisse curviligne de chaque sommet

        public Poly(List<Vec2> pts, bool keepAll = false)
        {
            P = [];
            foreach (var q in pts)
            {
                // Near-duplicate vertices are merged unless keepAll is set. Even sets keepAll so
                // that vertex i stays sample i.
                if (!keepAll && P.Count > 0 && (P[^1] - q).Length <= 1e-9) continue;
                P.Add(q);
            }
            // A single point is doubled so that there is always at least one segment for Seg and
            // At.
            if (P.Count == 1) P.Add(P[0]);
            S = new double[P.Count];
            for (int i = 1; i < P.Count; i++) S[i] = S[i - 1] + (P[i] - P[i - 1]).Length;
        }

        /// <summary>La suite de pièces en polyligne, les pièces cintrées mises en cordes.</summary>
        public static Poly Of(List<SketchPiece> pieces)
        {
            var pts = new List<Vec2> { pieces[0].A };
            pts.AddRange(pieces.Select(p => p.B));
            return new Poly(Railings.Chorded(pts, [.. pieces.Select(p => p.Rise)]).Item1);
        }

        public double Length => S[^1];
        public Vec2 End => P[^1];

        public Vec2 At(double s)
        {
            s = Math.Clamp(s, 0.0, Length);
            int i = Seg(s);
            double d = S[i + 1] - S[i];
            return d < 1e-12 ? P[i] : P[i] + (P[i + 1] - P[i]) * ((s - S[i]) / d);
        }

        // Le segment qui porte l'abscisse, par recherche dichotomique.
        private int Seg(double s)
        {
            int i = Array.BinarySearch(S, s);
            if (i < 0) i = ~i - 1;
            return Math.Clamp(i, 0, P.Count - 2);
        }

        /// <summary>L'indice fractionnaire du sommet à cette abscisse, ramené à 0..1.</summary>
        public double Fraction(double s)
        {
            s = Math.Clamp(s, 0.0, Length);
            int i = Seg(s);
            double d = S[i + 1] - S[i];
            // The result is the vertex index divided by the segment count. On the 401-sample axis
            // in Even, 0.5 means sample 200, the point halfway along each side.
            return (i + (d < 1e-12 ? 0.0 : (s - S[i]) / d)) / (P.Count - 1);
        }

        public Poly Reversed()
        {
            var r = new List<Vec2>(P);
            r.Reverse();
            return new(r);
        }

        public IEnumerable<Vec2> Between(double s0, double s1)
        {
            for (int i = 0; i < P.Count; i++)
                if (S[i] > s0 + 1e-9 && S[i] < s1 - 1e-9) yield return P[i];
        }

        /// <summary>Les sommets entre deux abscisses, dans l'ordre du tracé.</summary>
        public Vec2[] Slice(double s0, double s1)
        {
            var r = new List<Vec2> { At(s0) };
            r.AddRange(Between(s0, s1));
            r.Add(At(s1));
            return [.. r];
        }

        /// <summary>Prolongé de <paramref name="d"/> à chaque extrémité.</summary>
        public Poly Extended(double d)
        {
            var p = new List<Vec2>(P);
            // This needs at least two vertices, because the end directions come from the end
            // segments.
            var d0 = (P[0] - P[1]).Normalized();
            var e = (P[^1] - P[^2]).Normalized();
            p[0] = P[0] + d0 * d;
            p[^1] = P[^1] + e * d;
            return new(p);
        }

        /// <summary>Les points d'intersection avec <paramref name="q"/>.</summary>
        public IEnumerable<(double S, double T, Vec2 At)> Hits(Poly q)
        {
            for (int i = 0; i + 1 < P.Count; i++)
                for (int j = 0; j + 1 < q.P.Count; j++)
                {
                    Vec2 d = P[i + 1] - P[i], e = q.P[j + 1] - q.P[j];
                    var den = Vec2.Cross(d, e);
                    if (Math.Abs(den) < 1e-12) continue;
                    // sNum and tNum are segment parameters in 0..1, with a small tolerance. They
                    // are turned into abscissas on each polyline. Parallel segments never give a
                    // hit.
                    var sNum = Vec2.Cross(q.P[j] - P[i], e) / den;
                    var tNum = Vec2.Cross(q.P[j] - P[i], d) / den;
                    if (sNum is < -1e-9 or > 1 + 1e-9 || tNum is < -1e-9 or > 1 + 1e-9) continue;
                    yield return (S[i] + sNum * d.Length, q.S[j] + tNum * e.Length, P[i] + d * sNum);
                }
        }
    }

    // ---------------------------------------------------------------------
    //  Chaînes et contremarches
    // ---------------------------------------------------------------------

    /// <summary>Les pièces mises bout à bout, chaîne par chaîne, et si chaque chaîne se ferme.</summary>
    public static IEnumerable<(List<SketchPiece> Pieces, bool Closed)> Chains(IEnumerable<SketchPiece> all)
    {
        // Zero-length pieces are removed before chaining, so they cannot split or close a chain.
        var left = all.Where(p => (p.B - p.A).Length > Tol).ToList();
        while (left.Count > 0)
        {
            var chain = new List<SketchPiece> { left[0] };
            left.RemoveAt(0);
            bool grew = true;
            while (grew)
            {
                grew = false;
                for (int i = 0; i < left.Count; i++)
                {
                    var p = left[i];
                    // Pieces are attached at either end of the chain, turned around when needed.
                    // The scan restarts after each attachment until nothing more joins.
                    if (Same(p.A, chain[^1].B)) chain.Add(p);
                    else if (Same(p.B, chain[^1].B)) chain.Add(p.Reversed);
                    else if (Same(p.B, chain[0].A)) chain.Insert(0, p);
                    else if (Same(p.A, chain[0].A)) chain.Insert(0, p.Reversed);
                    else continue;
                    left.RemoveAt(i);
                    grew = true;
                    break;
                }
            }
            // A single piece never counts as closed, even when its own ends meet.
            yield return (chain, chain.Count > 1 && Same(chain[^1].B, chain[0].A));
        }
    }

    private static Vec2 Mid(Vec2 p, Vec2 q) => (p + q) * 0.5;

    /// <summary>Le milieu d'une suite de sommets, à mi-longueur.</summary>
    private static Vec2 Middle(Vec2[] line) => new Poly([.. line]).At(new Poly([.. line]).Length / 2);

    /// <summary>Les contremarches également espacées le long de la ligne médiane des deux côtés.</summary>
    private static List<(double S, double T, Vec2[] Pts)> Even(Poly a, Poly b, int n)
    {
        // La ligne médiane, échantillonnée en M + 1 points.
        const int M = 400;
        var mid = new List<Vec2>();
        // Sample i pairs the points at the same fraction of each side's length.
        for (int i = 0; i <= M; i++) mid.Add(Mid(a.At(a.Length * i / M), b.At(b.Length * i / M)));
        var axis = new Poly(mid, true);

        var bw = new List<(double S, double T, Vec2[] Pts)>();
        for (int i = 0; i < n; i++)
        {
            // Risers are spaced evenly along the axis length. i = 0 gives the start and i = n - 1
            // the end. The axis fraction then gives the same fraction on each side.
            var end = axis.Fraction(axis.Length * i / (n - 1));
            var s = a.Length * end; var t = b.Length * end;
            bw.Add((s, t, [a.At(s), b.At(t)]));
        }
        return bw;
    }

    /// <summary>
    /// La contremarche tracée d'un côté de l'escalier à l'autre, prolongée de <see cref="Reach"/>
    /// à chaque bout : ses abscisses sur les deux côtés et son tracé entre eux.
    /// </summary>
    private static (double S, double T, Vec2[] Pts) Across(Poly a, Poly b, Poly riser, int k)
    {
        var over = riser.Extended(Reach);
        // Hits are ordered by their position along the extended riser.
        var hs = a.Hits(over).OrderBy(x => x.T).ToList();
        var ht = b.Hits(over).OrderBy(x => x.T).ToList();
        if (hs.Count == 0 || ht.Count == 0)
            throw new CommandException($"Riser {k} does not reach both sides of the stair: draw it from one boundary to the other.");
        // Le couple d'intersections le plus proche le long de la contremarche.
        var (onA, onB) = hs.SelectMany(p => ht.Select(q => (P: p, Q: q)))
            .MinBy(x => Math.Abs(x.P.T - x.Q.T));
        // The slice is always taken forward, then reversed when side b comes first, so the path
        // runs from side a to side b.
        var path = onA.T <= onB.T ? over.Slice(onA.T, onB.T) : over.Slice(onB.T, onA.T).AsEnumerable().Reverse().ToArray();
        path[0] = onA.At;
        path[^1] = onB.At;
        return (onA.S, onB.S, path);
    }

    /// <summary>Un côté de l'escalier avec un sommet à chaque contremarche, et l'indice de ces sommets.</summary>
    private static (Vec2[] Side, int[] At) Side(Poly side, double[] at)
    {
        var pts = new List<Vec2> { side.At(at[0]) };
        var idx = new int[at.Length];
        for (int i = 0; i + 1 < at.Length; i++)
        {
            pts.AddRange(side.Between(at[i], at[i + 1]));
            // idx[0] stays 0, the first point added. Each later index points at the vertex placed
            // exactly on the riser.
            idx[i + 1] = pts.Count;
            pts.Add(side.At(at[i + 1]));
        }
        return (pts.ToArray(), idx);
    }

    private static bool Same(Vec2 p, Vec2 q) => (p - q).Length <= Tol;
}
