using System.Linq;
using System.Runtime.CompilerServices;

namespace Zensaren.Geometry;

/// <summary>The entry point: grow a body from a polyhedral cage.</summary>
public static class SubD
{
    /// <summary>Infinite sharpness: a crease infinitely sharp.</summary>
    public const double Infinite = 10d;

    /// <summary>How many times the cage is subdivided by default.</summary>
    public const int DefaultLevels = 4;

    /// <summary>How many faces the surface is allowed to have in all.</summary>
    public const int DefaultBudget = 200_000;

    /// <summary>How far a request may go, whatever it asks.</summary>
    public const int MaxLevels = 6;

    // One edge, kept whole.
    internal static long Key(int a, int b) => a < b ? (long)a << 32 | (uint)b : (long)b << 32 | (uint)a;

    /// <summary>What is wrong with this cage, if anything.</summary>
    public static string? Problem(SubDCage cage)
        => Net.Make(cage.Points, cage.Faces, cage.Creases, validate: true).Problem;

    /// <summary>The cage one step finer. Raises if the cage is not a cage.</summary>
    public static SubDCage Step(SubDCage cage)
    {
        var (net, why) = Net.Make(cage.Points, cage.Faces, cage.Creases, validate: true);
        // Step, Limit and Build go through the validating Make, so only the private Step and
        // Limits see an unchecked net.
        if (net is null) throw new System.ArgumentException(why);
        return Step(net).ToCage();
    }

    /// <summary>The limit surface of a cage: where subdividing forever would leave it.</summary>
    public static (Vec3[] Points, Vec3[] Normals) Limit(SubDCage cage)
    {
        var (net, why) = Net.Make(cage.Points, cage.Faces, cage.Creases, validate: true);
        if (net is null) throw new System.ArgumentException(why);
        if (net.F.Any(fc => fc.Length != 4))
        {
            // One step makes every face a quad; its first points are the cage's own points,
            // whose limit positions are the same.
            var fine = Step(net);
            var fineLim = Limits(fine);
            var cnt = net.P.Length;
            return (fineLim[..cnt], Normals(fine, fineLim)[..cnt]);
        }
        var lim = Limits(net);
        return (lim, Normals(net, lim));
    }

    /// <summary>
    /// A cage, in: a body out. The cage is subdivided until its limit surface stops moving
    /// by more than <c>SubDOptions.Tolerance</c> — at least as many levels as its sharpest
    /// finite crease needs, at most <c>MaxLevel</c>, and no further than the face budget
    /// allows — and is then made into a body: an open cage with a thickness gets a shell,
    /// otherwise the surface is taken as it stands.
    /// </summary>
    public static SubDResult Build(SubDCage cage, SubDOptions? options = null, string? tag = null)
    {
        var o = options ?? new();
        var (net, why) = Net.Make(cage.Points, cage.Faces, cage.Creases, validate: true);
        if (net is null) return new(null, 0, double.NaN, false, why);
        var closed = net.Boundary == 0;
        // A level request is always kept between 1 and MaxLevels, whatever it asks.
        var maxL = System.Math.Clamp(o.MaxLevel, 1, MaxLevels);

        // The sharpest finite crease, rounded up: that many levels at least before the
        // tolerance may stop the subdivision.
        var need = net.ES.Where(s => s > 0 && s < Infinite).DefaultIfEmpty(0d).Max();
        // The 1e-9 keeps a sharpness that is whole but for rounding, such as 2.0000000001, from
        // asking for one extra level; floor is never below 1 nor above maxL.
        var floor = System.Math.Clamp((int)System.Math.Ceiling(need - 1e-9), 1, maxL);
        // A budget below 1 is taken as 1.
        var budget = System.Math.Max(1, o.FaceBudget);
        // QuadsNext is the face count after one more step, since each n-sided face splits into n
        // quads: a cage of 10 triangles and 5 quads gives 50 faces.
        if (net.QuadsNext > budget)
            return new(null, 0, double.NaN, closed, $"The cage is too big to subdivide ({net.QuadsNext} faces after one step, at most {budget}).");

        // A zero or negative tolerance falls back to 1e-3.
        var tol = o.Tolerance > 0 ? o.Tolerance : 1e-3;
        var cur = Step(net);
        var n = 1;
        // Limits is taken of cage 1, not cage 0, because the smooth limit rule reads each face's
        // opposite corner and throws on any face that is not a quad; one step makes every face a
        // quad.
        var lim = Limits(cur);                      // cage 0's limit surface: cage 1's, exactly
        double delta, last = double.NaN;
        Vec3[] nl;
        while (true)
        {
            // The last step's deviation divided by 4 estimates this level's, since refinement
            // shrinks it about fourfold each level; if the budget stops the loop before any step
            // was measured, last is still NaN and so is the reported delta.
            if (cur.QuadsNext > budget) { delta = last / 4; break; }   // last one moved by `last`; geometric
            var next = Step(cur);
            var nextLim = Limits(next);
            var d = Deviation(cur, lim, nextLim);
            // The level cap wins over the tolerance, and the tolerance may stop the loop only once
            // n reaches floor, so a crease of sharpness 2.5 keeps refining to at least level 3
            // even if the surface has already settled.
            if (n >= maxL || n >= floor && d <= tol) { delta = d; break; }
            (last, lim, cur, n) = (d, nextLim, next, n + 1);
        }

        nl = Normals(cur, lim);
        var solid = Surface(cur, lim, nl, closed, o, tag);
        if (solid is null) return new(null, n, delta, closed, "The surface could not be made into a body.");
        return new(solid, n, delta, closed || o.Thickness > 0, null);
    }

    // How far the finer limit points stray from the edge midpoints and face centres
    // of the coarser limit points.
    private static double Deviation(Net cur, Vec3[] lim, Vec3[] nextLim)
    {
        var v = cur.P.Length;
        int e = cur.EA.Length, f = cur.F.Length;
        double worst = 0;

        for (int e0 = 0; e0 < e; e0++)
            worst = System.Math.Max(worst, (nextLim[v + e0] - (lim[cur.EA[e0]] + lim[cur.EB[e0]]) * 0.5).Length);
        for (int f0 = 0; f0 < f; f0++)
        {
            var centre = Vec3.Zero;
            foreach (var k in cur.F[f0]) centre += lim[k];
            // Face points sit after the vertex and edge points.
            worst = System.Math.Max(worst, (nextLim[v + e + f0] - centre * (1.0 / cur.F[f0].Length)).Length);
        }
        return worst;
    }

    // The body around a surface. A closed cage, or one with no thickness, is the surface
    // as it stands. An open cage with a thickness becomes a shell: the limit surface moved
    // along its normals to either side as the options say, and walls along the border
    // between the two. A cage that does not make a body comes back null.
    private static Solid? Surface(Net n, Vec3[] lim, Vec3[] normals, bool closed, SubDOptions o, string? tag)
    {
        var faces = new System.Collections.Generic.List<FaceInput>(n.F.Length * 2);
        // One quad of the surface, its corners one way round: one face if they lie in a
        // plane, otherwise two triangles split along the shorter diagonal.
        void Quad(System.Collections.Generic.IReadOnlyList<Vec3> pts, int a, int v, int w, int x, bool flip)
        {
            // When flipped, the corners are read in reverse so the face looks the other way.
            var q = flip ? new[] { x, w, v, a } : new[] { a, v, w, x };
            if (Flat(pts[q[0]], pts[q[1]], pts[q[2]], pts[q[3]]))
            {
                faces.Add(new(q));
                return;
            }
            // The split along the shorter diagonal gives the better-shaped pair of triangles.
            if ((pts[q[0]] - pts[q[2]]).Length <= (pts[q[1]] - pts[q[3]]).Length)
            { faces.Add(new([q[0], q[1], q[2]])); faces.Add(new([q[0], q[2], q[3]])); }
            else
            { faces.Add(new([q[1], q[2], q[3]])); faces.Add(new([q[1], q[3], q[0]])); }
        }
        if (closed || !(o.Thickness > 0))
        {
            foreach (var f in n.F) Quad(lim, f[0], f[1], f[2], f[3], false);
            var body = SolidBuilder.Make(lim, faces, tag);
            if (body.Faces.Length == 0) return null;
            // Only a closed body has a volume whose sign tells its orientation, so only that is
            // turned to face outward.
            return closed && Measure.SignedVolume(body) < 0 ? SolidBuilder.Flip(body) : body;
        }
        // Out is the default: the shell grows along the normals, with the limit surface as its
        // inner skin.
        var (up, down) = o.Side switch
        {
            SubDSide.In     => (0.0, -o.Thickness),
            SubDSide.Centre => (o.Thickness / 2, -o.Thickness / 2),
            _               => (o.Thickness, 0.0),
        };
        int v2 = lim.Length;
        var pts = new Vec3[2 * v2];
        for (int i = 0; i < v2; i++)
        {
            pts[i] = lim[i] + normals[i] * up;        // surface, seen from the outside
            pts[v2 + i] = lim[i] + normals[i] * down; // surface, seen from the inside
        }
        foreach (var f in n.F)
        {
            Quad(pts, f[0], f[1], f[2], f[3], false);
            // The inner copy is wound backwards so its faces look the other way from the outer
            // surface.
            Quad(pts, v2 + f[0], v2 + f[1], v2 + f[2], v2 + f[3], true);
        }
        // Walls along the open border: each border edge, taken the way round its one
        // face, joined to its copy on the other surface.
        for (int e = 0; e < n.EA.Length; e++)
            if (n.EF1[e] < 0)
            {
                var (a, b) = n.Directed(e);
                // The wall goes b, a down to their copies: the reverse of the face's edge, which
                // is how the next face along a shared edge must run.
                Quad(pts, b, a, v2 + a, v2 + b, false);
            }
        var body2 = SolidBuilder.Make(pts, faces, tag);
        if (body2.Faces.Length == 0) return null;
        // With walls, the shell is closed, so a negative signed volume means every face is inside
        // out and the whole body is flipped.
        return Measure.SignedVolume(body2) < 0 ? SolidBuilder.Flip(body2) : body2;
    }

    private static bool Flat(Vec3 a, Vec3 b, Vec3 c, Vec3 d)
    {
        var nn = VecMath.NewellNormal([a, b, c, d]);
        double len = nn.Length;
        // A degenerate quad with no normal is never flat and gets split.
        if (len < 1e-18) return false;
        nn *= 1 / len;
        var centre = (a + b + c + d) * 0.25;
        return System.Math.Abs(Vec3.Dot(a - centre, nn)) <= 1.0000000000000002e-6 && System.Math.Abs(Vec3.Dot(b - centre, nn)) <= 1.0000000000000002e-6 && System.Math.Abs(Vec3.Dot(c - centre, nn)) <= 1.0000000000000002e-6 && System.Math.Abs(Vec3.Dot(d - centre, nn)) <= 1.0000000000000002e-6;
    }

    /// <summary>A half cage and its mirror image across a plane, made into one cage.</summary>
    /// <remarks>
    /// The faces kept are those on the side the normal points to; a face on the plane or
    /// behind it is dropped, and a face crossing the plane is refused. Points in the plane
    /// are moved onto it and shared by both halves; the creases are mirrored with them.
    /// </remarks>
    public static (SubDCage? Cage, string? Problem) Mirror(
        SubDCage half, Vec3 point, Vec3 normal, double tol = 1e-6)
    {
        if (normal.Length < 1e-12)
            return (null, "The symmetry plane needs a direction.");
        var n = normal.Normalized();
        var pts = half.Points;
        double D(int i) => Vec3.Dot(pts[i] - point, n);

        // Faces: on one side, or not at all.
        var keep = new System.Collections.Generic.List<int>();
        for (int f = 0; f < half.Faces.Length; f++)
        {
            bool p = false, q = false;
            foreach (var k in half.Faces[f])
            {
                if (k < 0 || k >= pts.Length)
                    return (null, $"Face {f} names point {k}, which the cage does not have.");
                double d = D(k);
                if (d > tol) p = true; else if (d < -tol) q = true;
            }
            if (p && q)
                return (null, $"Face {f} crosses the symmetry plane: "
                    + "put an edge loop on the plane first.");
            if (p) keep.Add(f);
        }
        if (keep.Count == 0)
            return (null, "Nothing of the cage lies on the kept side of the symmetry plane.");

        // Points: the kept ones, each once; the ones in the plane map to themselves.
        var map = new System.Collections.Generic.Dictionary<int, int>();
        var pos = new System.Collections.Generic.List<Vec3>();
        foreach (int f in keep)
            foreach (var k in half.Faces[f])
                if (!map.ContainsKey(k))
                {
                    double d = D(k);
                    map[k] = pos.Count;
                    // Points within tol of the plane are moved exactly onto it, so each half's
                    // copy matches exactly and they can be shared.
                    pos.Add(System.Math.Abs(d) <= tol ? pts[k] - n * d : pts[k]);
                }
        var mirror = new System.Collections.Generic.Dictionary<int, int>();
        // Going in order of the kept index gives mirrored points the same order as the kept ones
        // they copy.
        foreach (var (k, s) in map.OrderBy(x => x.Value))
        {
            double d = D(k);
            if (System.Math.Abs(d) <= tol) mirror[k] = s;
            else { mirror[k] = pos.Count; pos.Add(pts[k] - n * (2 * d)); }
        }

        var faces = new System.Collections.Generic.List<int[]>();
        foreach (int f in keep)
            faces.Add(half.Faces[f].Select(k => map[k]).ToArray());
        foreach (int f in keep)                // … in the other direction: one surface
            faces.Add(System.Linq.Enumerable.Reverse(half.Faces[f]).Select(k => mirror[k]).ToArray());

        var creases = new System.Collections.Generic.List<SubDCrease>();
        var seen = new System.Collections.Generic.HashSet<long>();
        void Crease(int a, int b, double s)
        { if (seen.Add(Key(a, b))) creases.Add(new(a, b, s)); }
        foreach (var c in half.Creases)
        {
            // A crease with an end off the kept faces has nowhere to go and is dropped.
            if (!map.TryGetValue(c.A, out int a) || !map.TryGetValue(c.B, out int b)) continue;
            Crease(a, b, c.Sharpness);
            Crease(mirror[c.A], mirror[c.B], c.Sharpness);
        }
        var sym = new SubDCage(pos, faces, creases);
        var edges = sym.Edges().Select(x => Key(x.A, x.B)).ToHashSet();
        // Creases whose edge did not survive are dropped, so the Problem check will not reject the
        // result for a crease on a missing edge.
        sym = new SubDCage(sym.Points, sym.Faces, sym.Creases.Where(c => edges.Contains(Key(c.A, c.B))).ToList());
        var why = Problem(sym);
        return why is null ? (sym, null) : (null, why);
    }

    /// <summary>
    /// Correspondence for the points of the cage and of its mirror image: each point's
    /// partner. A point in the plane is its own; one whose image is no point of the cage
    /// has none — -1.
    /// </summary>
    public static int[] Partners(SubDCage cage, Vec3 point, Vec3 normal, double tol = 1e-6)
    {
        var n = normal.Normalized();
        var img = new int[cage.Points.Length];
        System.Array.Fill(img, -1);
        var im = cage.Points.Select(p => p - n * (2 * Vec3.Dot(p - point, n))).ToList();
        for (int i = 0; i < cage.Points.Length; i++)
            if (System.Math.Abs(Vec3.Dot(cage.Points[i] - point, n)) <= tol)
                img[i] = i;
            else for (int j = 0; j < cage.Points.Length; j++)
                if ((cage.Points[j] - im[i]).Length <= tol * Infinite) { img[i] = j; break; }
        return img;
    }

    // One subdivision: every cage face comes back split into quads, every corner moved
    // to where the smoothing puts it. The creases follow their edges, each one less
    // sharp (an infinitely sharp one stays so) until they run out.
    private static Net Step(Net n)
    {
        int v = n.P.Length, e = n.EA.Length, f = n.F.Length;
        var P = new Vec3[v + e + f];
        var fp = new Vec3[f];                       // each face's point
        int[][] q = new int[System.Linq.Enumerable.Sum(n.F, x => x.Length)][];
        int qn = 0;

        for (int i = 0; i < f; i++)                 // the face point: its corners' average
        {
            var c = Vec3.Zero;
            foreach (var k in n.F[i]) c += n.P[k];
            P[v + e + i] = fp[i] = c * (1.0 / n.F[i].Length);
        }
        for (int i = 0; i < e; i++)                 // the edge point
        {
            var mid = (n.P[n.EA[i]] + n.P[n.EB[i]]) * 0.5;
            var s = n.Sharp(i);
            // At sharpness 1 or more, and always on a border, the edge point is the plain
            // midpoint; between 0 and 1 it is a linear blend, so 0.5 lands halfway between the
            // smooth point and the midpoint.
            if (s >= 1) { P[v + i] = mid; continue; }
            // Only reached when the edge has two faces, since a border edge is sharp and took the
            // branch above, so EF1 is a valid face here.
            var smooth = (n.P[n.EA[i]] + n.P[n.EB[i]] + fp[n.EF0[i]] + fp[n.EF1[i]]) * 0.25;
            P[v + i] = s <= 0 ? smooth : smooth + (mid - smooth) * s;
        }
        for (int k = 0; k < v; k++)                 // the points
        {
            var S = n.P[k];
            var edges = n.VE[k];
            int deg = edges.Count;
            Vec3 Smooth()                           // the Catmull–Clark rule: F/n + 2R/n + S(n-3)/n
            {
                var f2 = Vec3.Zero; foreach (var i in n.VF[k]) f2 += fp[i];
                f2 *= 1.0 / n.VF[k].Count;
                var r = Vec3.Zero; foreach (var i in edges) r += (n.P[n.EA[i]] + n.P[n.EB[i]]) * 0.5;
                r *= 1.0 / deg;
                return (f2 + r * 2 + S * (deg - 3)) * (1.0 / deg);
            }
            if (deg == 0) { P[k] = S; continue; }
            var (creased, s0, c0, c1, ends) = n.Creases(k);
            if (creased < 2 && !ends) { P[k] = Smooth(); continue; }
            // A corner, a crease end, or a crease point: the crease rule, blended toward
            // the smooth rule where the creases are softer than 1.
            var r3 = ends || creased != 2 ? S : (n.P[c0] + S * 6 + n.P[c1]) * 0.125;
            if (s0 >= 1) P[k] = r3;
            else { var sm = Smooth(); P[k] = sm + (r3 - sm) * s0; }
        }

        for (int i = 0; i < f; i++)                 // the quads tying them all together
        {
            var fc = n.F[i];
            for (int j = 0; j < fc.Length; j++)
            {
                int cur = fc[j], nxt = fc[(j + 1) % fc.Length], prv = fc[(j + fc.Length - 1) % fc.Length];
                // Each quad runs corner, next edge point, face point, previous edge point, keeping
                // the parent face's winding so neighbouring quads stay consistent.
                q[qn++] = [cur, v + n.Edge[Key(cur, nxt)], v + e + i, v + n.Edge[Key(prv, cur)]];
            }
        }

        var creases = new System.Collections.Generic.List<SubDCrease>();
        for (int i = 0; i < e; i++)
        {
            double s = n.ES[i];
            // Border edges are always treated as infinitely sharp through Sharp, so a crease
            // stored on one carries no meaning and is not passed on.
            if (s <= 0 || n.EF1[i] < 0) continue;   // no crease, or a border edge
            // A sharpness of Infinite (10) passes on unchanged, while a finite one drops by 1 each
            // level: 2.5 becomes 1.5, then 0.5, then is dropped at the next step.
            double two = s >= Infinite ? s : s - 1; // a finite sharpness loses one each level
            if (two <= 1e-12) continue;
            // The new edge point sits at index v + i, so the crease runs along both halves of the
            // split edge.
            creases.Add(new(n.EA[i], v + i, two));  // both halves of the edge carry it on
            creases.Add(new(v + i, n.EB[i], two));
        }
        // Validation is skipped because a step of a valid net keeps it valid, and the crease edges
        // made above all exist.
        return Net.Make(P, q, creases, validate: false).Net!;
    }

    // The limit position of every point of the cage: where subdividing it forever would
    // put it — the Catmull–Clark rule, and the creased one along a crease, which keeps
    // the crease in the limit surface.
    private static Vec3[] Limits(Net n)
    {
        var L = new Vec3[n.P.Length];
        for (int k = 0; k < n.P.Length; k++)
        {
            var S = n.P[k];
            var edges = n.VE[k];
            int d = edges.Count;
            Vec3 Smooth()
            {
                var e = Vec3.Zero;
                foreach (var i in edges) e += n.P[n.EA[i] == k ? n.EB[i] : n.EA[i]];
                var f = Vec3.Zero;                  // each adjacent face's opposite point
                foreach (var i in n.VF[k])
                {
                    var fc = n.F[i];
                    if (fc.Length != 4)
                        throw new System.InvalidOperationException(
                            "Limit positions need a mesh of quads: subdivide once first.");
                    // The opposite corner is two places round the quad from k, whichever way the
                    // face runs.
                    f += n.P[fc[(System.Array.IndexOf(fc, k) + 2) % 4]];
                }
                // Catmull–Clark limit mask: the point weighted d², each edge neighbour 4 and each
                // opposite corner 1, over d(d+5); at valence 4 that is 16+16+4 = 36.
                return (S * (d * d) + e * 4.0 + f) * (1.0 / (d * (d + 5)));
            }
            if (d == 0) { L[k] = S; continue; }
            var (creased, s, c0, c1, ends) = n.Creases(k);
            if (creased < 2 && !ends) { L[k] = Smooth(); continue; }
            // A corner, a crease end, or a crease point: the limit of the crease rule,
            // blended toward the smooth rule where the creases are softer than 1.
            var r = ends || creased != 2 ? S : (n.P[c0] + S * 4 + n.P[c1]) * (1.0 / 6);
            if (s >= 1) L[k] = r;
            else { var sm = Smooth(); L[k] = sm + (r - sm) * s; }
        }
        return L;
    }

    // The normal at every limit point: the average of the normals of the faces round it,
    // and, at an ordinary smooth point, the cross product of the limit surface's two
    // tangents there, turned to agree with that average.
    private static Vec3[] Normals(Net n, Vec3[] lim)
    {
        var faceN = new Vec3[n.F.Length];
        for (int f = 0; f < n.F.Length; f++)
            faceN[f] = VecMath.NewellNormal(n.F[f].Select(k => lim[k]).ToArray());
        var nl = new Vec3[n.P.Length];
        for (int k = 0; k < n.P.Length; k++)
        {
            var s = Vec3.Zero;
            foreach (var f in n.VF[k]) s += faceN[f];
            // Where the face normals cancel, UnitZ is a placeholder so the normal is never zero.
            s = s.Length > 1e-18 ? s.Normalized() : Vec3.UnitZ;
            nl[k] = s;
            var (mult, _, _, _, ends) = n.Creases(k);
            // Creased, cornered, border and low-valence points keep the averaged face normal; the
            // tangent formula assumes a smooth ring of quads.
            if (mult > 0 || ends || n.VF[k].Count < 3) continue;
            if (Tangents(n, k) is not { } t) continue;
            var z = Vec3.Cross(t.Item1, t.Item2);
            if (z.Length < 1e-18) continue;
            z = z.Normalized();
            // The cross product's sign depends on the ring's direction, so it is turned to agree
            // with the face-normal average.
            nl[k] = Vec3.Dot(z, s) < 0 ? -z : z;
        }
        return nl;
    }

    // Two tangents of the limit surface at a point of an all-quad mesh, weighted round
    // its ring of edge neighbours and opposite face corners.
    // Null where the mesh is not ordinary there: a face round the point is not a quad,
    // or its ring of faces does not close.
    private static (Vec3, Vec3)? Tangents(Net n, int k)
    {
        var v = n.VF[k];
        int val = v.Count;
        var nbrs = new System.Collections.Generic.Dictionary<int, (int, int)>();
        foreach (var i in v)
        {
            var f = n.F[i];
            if (f.Length != 4) return null;
            int t = System.Array.IndexOf(f, k);
            nbrs[f[(t + 1) % 4]] = (f[(t + 2) % 4], f[(t + 3) % 4]);
        }
        // Two faces reaching the same neighbour means the ring folds back on itself, which is not
        // an ordinary point.
        if (nbrs.Count != val) return null;
        var q = new Vec3[val];
        var r = new Vec3[val];
        int a = nbrs.Keys.First();
        for (int i = 0; i < val; i++)
        {
            // A neighbour not in the map means the ring does not close, as at a border.
            if (!nbrs.TryGetValue(a, out var nb)) return null;
            q[i] = n.P[a]; r[i] = n.P[nb.Item1]; a = nb.Item2;
        }
        // The tangent weight for valence val; at valence 4 it is 1 + 0 + (√2/2)·√18 = 4.
        double w = 1 + System.Math.Cos(2 * System.Math.PI / val)
            + System.Math.Cos(System.Math.PI / val) * System.Math.Sqrt(2 * (9 + System.Math.Cos(2 * System.Math.PI / val)));
        var du = Vec3.Zero; var dv = Vec3.Zero;
        for (int i = 0; i < val; i++)
        {
            double a2 = 2 * System.Math.PI * i / val, b = 2 * System.Math.PI * (i + 1) / val;
            du += q[i] * (w * System.Math.Cos(a2)) + r[i] * (System.Math.Cos(a2) + System.Math.Cos(b));
            dv += q[i] * (w * System.Math.Sin(a2)) + r[i] * (System.Math.Sin(a2) + System.Math.Sin(b));
        }
        return (du, dv);
    }

    // The points and their edges, with what the mesh is made of.
    private sealed class Net
    {
        public Vec3[] P = [];
        public int[][] F = [];
        public int[] EA = [], EB = [];           // edge i runs EA→EB, f its first face
        public int[] EF0 = [], EF1 = [];         // −1: a border
        public double[] ES = [];                 // Infinite: infinitely sharp
        public System.Collections.Generic.List<int>[] VE = [], VF = [];
        public System.Collections.Generic.Dictionary<long, int> Edge = new();
        public int Boundary;
        public int QuadsNext => F.Sum(f => f.Length);

        /// <summary>
        /// Border edges read as infinitely sharp, so the border of an open cage stays a hard edge
        /// and ends in the limit.
        /// </summary>
        public double Sharp(int e) => EF1[e] >= 0 ? ES[e] : double.PositiveInfinity;

        // A border edge, the way round its one face goes.
        public (int A, int B) Directed(int e)
        {
            var fc = F[EF0[e]];
            int t = System.Array.IndexOf(fc, EA[e]);
            // Returns the edge the way its one face runs, so a wall quad built on it faces out
            // consistently with the surface.
            return fc[(t + 1) % fc.Length] == EB[e] ? (EA[e], EB[e]) : (EB[e], EA[e]);
        }
        public (int Count, double Sharp, int A, int B, bool Ends) Creases(int k)
        {
            int count = 0, a = -1, b = -1;
            double sum = 0; bool border = false;
            foreach (var e in VE[k])
            {
                double s = Sharp(e);
                if (EF1[e] < 0) { border = true; }
                if (s <= 0) continue;
                count++;
                sum += System.Math.Min(s, Infinite);
                int o = EA[e] == k ? EB[e] : EA[e];
                if (a < 0) a = o; else if (b < 0) b = o;
            }
            // A corner: three creases or more, or a border point with a single face.
            bool corner = count > 2 || border && VF[k].Count == 1;
            // The point's sharpness is the mean over its creased edges, with border edges counted
            // as Infinite.
            return (count, count > 0 ? sum / count : 0, a, b, corner);
        }
        public SubDCage ToCage()
        {
            var creases = new System.Collections.Generic.List<SubDCrease>();
            for (int e = 0; e < EA.Length; e++)
                if (ES[e] > 0) creases.Add(new(EA[e], EB[e], ES[e]));
            return new SubDCage(P, F, creases);
        }

        public static (Net? Net, string? Problem) Make(
            System.Collections.Generic.IReadOnlyList<Vec3> points,
            System.Collections.Generic.IReadOnlyList<int[]> faces,
            System.Collections.Generic.IReadOnlyList<SubDCrease> creases, bool validate)
        {
            var n = new Net { P = points as Vec3[] ?? points.ToArray(), F = faces as int[][] ?? faces.ToArray() };
            int v = n.P.Length;
            if (validate)
            {
                if (n.F.Length == 0) return (null, "The cage has no faces.");
                for (int i = 0; i < v; i++)
                    if (!double.IsFinite(n.P[i].X) || !double.IsFinite(n.P[i].Y) || !double.IsFinite(n.P[i].Z))
                        return (null, $"Point {i} of the cage is not a finite point.");
                for (int f = 0; f < n.F.Length; f++)
                {
                    var fc = n.F[f];
                    if (fc is null || fc.Length < 3) return (null, $"Face {f} has fewer than 3 corners.");
                    var seen = new System.Collections.Generic.HashSet<int>();
                    foreach (var k in fc)
                    {
                        if (k < 0 || k >= v) return (null, $"Face {f} names point {k}, which the cage does not have.");
                        if (!seen.Add(k)) return (null, $"Face {f} passes through point {k} twice.");
                    }
                }
            }

            // The edges, and which faces carry each.
            var A = new System.Collections.Generic.List<int>();
            var B = new System.Collections.Generic.List<int>();
            var f0 = new System.Collections.Generic.List<int>();
            var f1 = new System.Collections.Generic.List<int>();
            for (int f = 0; f < n.F.Length; f++)
            {
                var fc = n.F[f];
                for (int j = 0; j < fc.Length; j++)
                {
                    int a = fc[j], b = fc[(j + 1) % fc.Length];
                    long key = Key(a, b);
                    if (!n.Edge.TryGetValue(key, out int e))
                    {
                        n.Edge[key] = A.Count; A.Add(a); B.Add(b); f0.Add(f); f1.Add(-1);
                        continue;
                    }
                    if (validate)
                    {
                        // One face already holds both sides of this edge, so a third would make
                        // the cage non-manifold.
                        if (f1[e] >= 0) return (null, $"The edge between points {System.Math.Min(a, b)} and {System.Math.Max(a, b)} has three faces or more: a cage is manifold, each edge in one or two faces.");
                        // A second face running the same way along a shared edge means the two
                        // faces' normals point opposite ways.
                        if (A[e] == a && B[e] == b) return (null,
                            $"Faces {f0[e]} and {f} run the same way along their edge {a}–{b}: " +
                            "the cage's faces must all face the same way.");
                    }
                    f1[e] = f;
                }
            }
            n.EA = [.. A]; n.EB = [.. B]; n.EF0 = [.. f0]; n.EF1 = [.. f1];
            n.ES = new double[n.EA.Length];
            foreach (var c in creases)
            {
                if (!n.Edge.TryGetValue(Key(c.A, c.B), out int e))
                {
                    if (validate) return (null, $"A crease names the edge {c.A}–{c.B}, which the cage does not have.");
                    continue;
                }
                // The check is written as !(s >= 0) so a NaN sharpness is refused too.
                if (validate && !(c.Sharpness >= 0)) return (null, $"The crease on the edge {c.A}–{c.B} has a sharpness below 0.");
                // Sharpness above Infinite is capped there, so anything at 10 or more counts as
                // infinitely sharp.
                n.ES[e] = System.Math.Min(c.Sharpness, Infinite);
            }

            n.VE = new System.Collections.Generic.List<int>[v];
            n.VF = new System.Collections.Generic.List<int>[v];
            for (int k = 0; k < v; k++) { n.VE[k] = []; n.VF[k] = []; }
            for (int e = 0; e < n.EA.Length; e++)
            {
                n.VE[n.EA[e]].Add(e); n.VE[n.EB[e]].Add(e);
                if (n.EF1[e] < 0) n.Boundary++;
            }
            for (int f = 0; f < n.F.Length; f++)
                foreach (var k in n.F[f]) n.VF[k].Add(f);
            if (validate)
                for (int k = 0; k < v; k++)
                    if (n.VF[k].Count > 0 && Fans(n, k) > 1)
                        return (null, $"Faces meet at point {k} by their corners only: "
                            + "a cage is manifold, the faces round each point one fan.");
            return (n, null);
        }

        // How many fans the faces round a point make: two faces are joined when they
        // share a two-sided edge at the point.
        private static int Fans(Net n, int k)
        {
            var v = n.VF[k];
            var parent = new System.Collections.Generic.Dictionary<int, int>();
            foreach (var f in v) parent[f] = f;
            foreach (var e in n.VE[k])
                if (n.EF1[e] >= 0) parent[Root(n.EF0[e])] = Root(n.EF1[e]);
            return v.Select(Root).Distinct().Count();
            // Path halving: each step hooks x to its grandparent, keeping the trees shallow.
            int Root(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
        }
    }
}
