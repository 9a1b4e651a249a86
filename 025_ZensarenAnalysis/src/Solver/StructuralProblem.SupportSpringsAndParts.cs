using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Analysis;
using Zensaren.Platform.Analysis;

namespace Zensaren.Analysis.Solver;

public sealed partial class StructuralProblem
{
    /// <summary>Winkler's spring foundation for the supports carrying <c>ks</c> (the kN/m³): a kz = ks·A and the footprint's ks·I against
    /// turning on every node of a support with a footprint, a strip's line split between its nodes, and the explicit springs where they are
    /// set. Slabs on the ground get kz = ks × each node's share of their area.</summary>
    private void SupportSprings(IModelView m)
    {
        var settings = new Dictionary<string, SupportSettings>(); // support source -> what it says
        // A support's own settings, read once per source.
        SupportSettings? SupportSettings(string id) =>
            settings.TryGetValue(id, out var own) ? own : settings[id] = Zensaren.Analysis.SupportSettings.Of(m.Get(id))!;
        var supports = Model.Nodes.Select(n => n.Support).Distinct().OfType<AnalyticalSupport>().Where(s => s.Winkler is double).ToList();
        var underSupport = new Dictionary<AnalyticalSupport, List<int>>();
        if (supports.Count > 0)
        {
            var nodeByNum = NodeIndex.ToDictionary(x => x.Value, x => x.Key);
            for (int n = 0; n < Problem.Nodes.Count; n++)
            {   // the few fixed nodes: is a support of this model under it?
                if (Problem.Held[n] is null) continue;
                // The node's own support wins. Otherwise the first Winkler support found
                // geometrically under it is used.
                var s = nodeByNum.TryGetValue(n, out var an) && an.Support is { } own ? own : supports.FirstOrDefault(x => Under(x, Problem.Nodes[n]));
                // A node whose own support carries no ks is skipped, even if a Winkler support
                // lies under it.
                if (s is null || !supports.Contains(s)) continue;
                if (!underSupport.TryGetValue(s, out var list)) { underSupport[s] = list = new(); }
                list.Add(n);
            }
        }
        int stiffened = 0, strip = 0, slabs = 0, slabNodes = 0, onUplift = 0; // what the springs did: how many supports, how many nodes
        var notes = new List<string>();
        foreach (var (sup, nodes) in underSupport)
        {
            var s = SupportSettings(sup.SourceId);
            stiffened += nodes.Count;
            var len = new Dictionary<int, double>(); // each node's share of the strip's length
            var dir = default(Vec2);
            if (s.Winkler != null && sup.LineA is { } la0 && sup.LineB is { } lb0)
            {
                var delA = lb0 - la0; var len1 = delA.Length;
                // A zero-length line falls back to the x direction, so dir is always a unit
                // vector.
                dir = len1 > 1e-9 ? (lb0 - la0) * (1.0 / len1) : new Vec2(1, 0); // the stretch's direction, and its length
                // Nodes are projected onto the line and clamped to [0, len1] before sorting. With
                // nodes at s = 0, 2 and 6 on a line of length 8, the shares are 1, 3 and 4, which
                // sum to the whole length.
                var byS = nodes.Select(n => (n, s: Math.Clamp(Vec2.Dot(Problem.Nodes[n].Xy - la0, dir), 0, len1))).OrderBy(x => x.s).ToList();
                for (int i = 0; i < byS.Count; i++) // each node claims the span up to the midpoints either side, and no support juts past the stretch
                {
                    var from = i == 0 ? 0.0 : (byS[i - 1].s + byS[i].s) / 2;
                    var to = i == byS.Count - 1 ? len1 : (byS[i].s + byS[i + 1].s) / 2;
                    len[byS[i].n] = Math.Max(0, to - from); // each node's length along the strip
                }
            }
            // A Winkler support with neither footprint nor line is only named in the notes; its
            // nodes get no Winkler spring.
            if (s.Winkler != null && sup.Region == null && sup.LineA == null) notes.Add(sup.Name); // Winkler: a footprint, or the line of a strip; a column's base (a point) has none
            foreach (var n in nodes)
            {
                // The array is cloned so that freeing slots here never changes an array another
                // node may share.
                var h = (bool[])Problem.Held[n].Clone(); // the slots the springs stiffen are freed
                var kz = new double[36]; // 6×6, row by row, the slots ux uy uz rx ry rz
                if (s.Winkler is { } ks)
                {
                    if (sup.Region is { Count: >= 3 } outline) // the support's footprint
                    {
                        var (A, Ix, Iy, Ixy) = Footprint(outline);
                        var f = 1.0 / nodes.Count; // each node its share of the footprint
                        // Slots 14, 21 and 28 are the diagonal of uz, rx and ry in the row-major
                        // 6×6; 22 and 27 are the rx–ry pair, set equal so the matrix stays
                        // symmetric. Ix (the y² moment) resists turning about x. Each node gets an
                        // equal share, so three nodes under a footprint of area 3 m² each get
                        // ks·1.
                        kz[14] = ks * A * f; kz[21] = ks * Ix * f; kz[28] = ks * Iy * f; kz[27] = kz[22] = -ks * Ixy * f;
                        h[2] = h[3] = h[4] = false; strip++;
                    }
                    else if (len.TryGetValue(n, out var kzt)) // a node's stretch of the support's strip
                    {
                        var w = sup.Width;
                        kz[14] = ks * w * kzt; // the ups
                        var ac = new Vec2(-dir.Y, dir.X); // along the stretch, across it
                        // por = ks·L·w³/12 resists turning about the strip's own line, and por1 =
                        // ks·w·L³/12 resists turning across it. For a strip along x (dir = (1,0)),
                        // kz[21] = por, kz[28] = por1 and the coupling is 0.
                        var por = ks * kzt * w * w * w / 12; var por1 = ks * w * kzt * kzt * kzt / 12; // the stretch's moduli about its own axes
                        kz[21] = por * dir.X * dir.X + por1 * ac.X * ac.X; kz[28] = por * dir.Y * dir.Y + por1 * ac.Y * ac.Y; // about x and about y
                        kz[27] = kz[22] = por * dir.X * dir.Y + por1 * ac.X * ac.Y;
                        h[2] = h[3] = h[4] = false;
                        strip++;
                    }
                }
                if (s.Springs is { } txt) // the explicit spring, where it is set: its real values replace the slot's row and column
                    for (int i = 0; i < 6; i++)
                        if (txt[i] is double v) { for (int j = 0; j < 6; j++) { kz[i * 6 + j] = 0; kz[j * 6 + i] = 0; } kz[i * 6 + i] = v; h[i] = false; }
                Problem.Held[n] = h;
                // Only nonzero matrices become links, so a support with neither ks nor springs
                // adds none.
                if (kz.Any(x => x != 0)) Problem.Links.Add(Link.Spring(n, kz, "support:" + sup.SourceId + ":" + Problem.NodeIds[n]));
                // A compression-only node is listed for uplift even when it has no spring link.
                if (s.CompressionOnly) { Problem.Uplift.Add(n); onUplift++; }
            }
        }
        // Shells without a group share the key "".
        var mesh = Problem.Shells.GroupBy(x => x.Group ?? "").ToDictionary(g => g.Key, g => g.ToList());
        // a slab on the ground: its shells on Winkler's bed, kz = ks × each node's share of the slab's area; ux and uy held (the ground's friction)
        foreach (var (name, (source, _, _, _)) in Surfaces.Where(x => x.Value.Item3 == "slab"))
        {
            var s = SupportSettings(source); if (s?.Winkler is not { } ks) continue;
            if (!mesh.TryGetValue(name, out var shells)) continue;
            slabs++;
            var area = new Dictionary<int, double>(); // each node's share of the slab's area
            foreach (var ring in shells)
            {
                var p = ring.Nodes.Select(u => Problem.Nodes[u]).ToArray();
                // A quad's area is half the cross product of its diagonals; a triangle's is half
                // that of two sides. A 2×2 quad gives 4, which is 1 for each of its nodes.
                var a = 0.5 * (p.Length == 4 ? (Vec3.Cross(p[2] - p[0], p[3] - p[1])) : (Vec3.Cross(p[1] - p[0], p[2] - p[0]))).Length;
                // The area is split evenly among a shell's nodes and summed over the shells that
                // share a node.
                foreach (var r in ring.Nodes) area[r] = area.GetValueOrDefault(r) + a / ring.Count;
            }
            foreach (var (r, a) in area.OrderBy(x => x.Key))
            {
                // A slab node with no held slots gets a fresh array. Otherwise the array is cloned
                // before it changes.
                var h = Problem.Held[r]; h = h is null ? new bool[6] : (bool[])h.Clone();
                // Only ux and uy are held. uz is carried by the spring added below.
                h[0] = h[1] = true; Problem.Held[r] = h; // sideways: the ground's friction
                Problem.Links.Add(Link.Spring(r, [0, 0, ks * a, 0, 0, 0], "slab:" + source + ":" + Problem.NodeIds[r]));
                if (s.CompressionOnly) { Problem.Uplift.Add(r); onUplift++; }
                slabNodes++;
            }
        }
        foreach (var (_, (source, label, _, _)) in Surfaces.Where(x => x.Value.Item3 == "slab")) // a slab's support without ks: say so
            if (SupportSettings(source) is { Winkler: null }) Notes.Add("„" + label + "”: a slab takes Winkler's ks only; its other support values do nothing.");
        if (underSupport.Count == 0 && slabs == 0) // no springs set: say which beds do nothing
        {
            var floors = Model.Shells.Where(s => s.Source is { Kind: "slab" } s2 && SupportSettings(s2.SourceId)?.Winkler is not null).Select(s => s.Source.Name).Distinct().ToList();
            if (floors.Count > 0) Notes.Add("Winkler's bed under " + string.Join(", ", floors.Take(6)) + ": the slab is not analysed as a shell (the analysis options), so the bed does nothing.");
            // It returns before Springs is set, so the summary is left as it was.
            return;
        }
        Springs = new SpringSummary(underSupport.Count, stiffened, strip, slabs, slabNodes, onUplift);
        // At most six support names are listed; "…" marks the rest.
        if (underSupport.Count > 0) Notes.Add($"{underSupport.Count} support{(underSupport.Count == 1 ? "" : "s")} on springs ({string.Join(", ", underSupport.Keys.Select(s => s.Name).Distinct().Take(6))}{(underSupport.Count > 6 ? "…" : "")}): {stiffened} node{(stiffened == 1 ? "" : "s")}" + (strip > 0 ? $", {strip} on Winkler's bed (kz = ks·A, the footprint's ks·I against turning; across and along a strip each node its length)" : "") + "; the springs' forces are reactions.");
        if (slabs > 0) Notes.Add($"{slabs} slab{(slabs == 1 ? "" : "s")} on the ground on Winkler's bed: {slabNodes} nodes, kz = ks × each node's share of the area; ux and uy held there (the ground's friction).");
        if (onUplift > 0) Notes.Add($"{onUplift} support node{(onUplift == 1 ? "" : "s")} in compression only: each combination solved again where one would pull, lifted (free).");
        if (notes.Count > 0) Notes.Add("Winkler's ks on " + string.Join(", ", notes.Take(6)) + ": no footprint to take it on (a column base); give its springs instead.");
    }

    // the footprint's area, and its second moments and product of inertia about its centroid
    public static (double a, double ixx, double iyy, double ixy) Footprint(IReadOnlyList<Vec2> outline)
    {
        double a = 0, sx = 0, sy = 0, sxx = 0, syy = 0, sxy = 0; var o = outline[0];
        for (int i = 0; i < outline.Count; i++)
        {
            // Each term is measured from the first vertex to keep the numbers small. w is twice
            // the signed area of the triangle o, p, q.
            var p = outline[i] - o; var q = outline[(i + 1) % outline.Count] - o; var w = p.X * q.Y - q.X * p.Y;
            a += w; sx += (p.X + q.X) * w; sy += (p.Y + q.Y) * w;
            sxx += (p.Y * p.Y + p.Y * q.Y + q.Y * q.Y) * w; syy += (p.X * p.X + p.X * q.X + q.X * q.X) * w; sxy += (p.X * q.Y + 2 * p.X * p.Y + 2 * q.X * q.Y + q.X * p.Y) * w;
        }
        // A collinear or empty-area outline returns all zeros, so the centroid division below
        // never sees zero.
        a /= 2; if (Math.Abs(a) < 1e-15) return (0, 0, 0, 0);
        var (x, y) = (sx / (6 * a), sy / (6 * a));
        var (ixx, iyy, ixy) = (sxx / 12, syy / 12, sxy / 24);
        // The centroid is moved back with the parallel-axis rule. The sign of a makes a clockwise
        // outline give the same product as an anticlockwise one. For a 2×1 rectangle this gives A
        // = 2, Ixx ≈ 0.167, Iyy ≈ 0.667 and Ixy = 0.
        return (Math.Abs(a), Math.Abs(ixx - a * y * y), Math.Abs(iyy - a * x * x), Math.Sign(a) * (ixy - a * x * y));
    }
    private static bool Under(AnalyticalSupport s, Vec3 at)
    {
        // The node may sit up to 0.05 below the support's bottom and up to 2 above its top.
        if (at.Z < s.Bottom - .05 || at.Z > s.Top + 2) return false;
        var p = at.Xy;
        if (s.Region is { Count: >= 3 } r) return Polygon2.Contains(r, p, .05); // a footing's footprint under it
        if (s.LineA is { } la && s.LineB is { } lb) return Segment(p, la, lb) <= s.Width / 2 + .05; // a strip: within half its width of its line
        return false;
    }
    private static double Segment(Vec2 p, Vec2 a, Vec2 b)
    { var d = b - a; var l = Vec2.Dot(d, d); var t = l > 1e-18 ? Math.Clamp(Vec2.Dot(p - a, d) / l, 0, 1) : 0; return (p - (a + d * t)).Length; }
    public HashSet<string> Axial { get; init; } = new();
    private List<Piece> _pieces = new();
    private bool[] _carrying = Array.Empty<bool>();
    private Dictionary<(int, int), int> _barOn = new();
    private List<Roof> _roofs = new();
    /// <summary>The working case set in the analysis options.</summary>
    public AnalysisSettings Settings { get; init; } = new("both", 0.5, false, false);
    /// <summary>The solving-ready members.</summary>
    public List<FrameElement> Members { get; } = new();
    /// <summary>Per member, its solving-ready pieces.</summary>
    public List<List<MemberPiece>> PieceMap { get; } = new();
    /// <summary>Per mesh group, the model surface it stands for.</summary>
    public Dictionary<string, (string SourceId, string Name, string Kind, Vec3 Normal)> Surfaces { get; } = new();
    private readonly Dictionary<AShell, List<MeshedFace>> _faces = new();
    private readonly HashSet<int> _shellNodes = new();
    private readonly List<(int s, Vec3[] v, Vec3 n)> _wallFaces = new();
    private List<int>[] _paths = Array.Empty<List<int>>();

    private static readonly string[] Sloping = { "rafter", "trimmer", "hip", "valley", "topChord" };
    private static readonly string[] Longitudinal = { "purlin", "ridge" };

    private (int, Vec3, Vec3) FrameEnds(int k) => (k, Frames[k].I.At + Frames[k].OffI, Frames[k].J.At + Frames[k].OffJ);
    private static double ParameterAt(Placed x, double s) => x.T(s);

    private sealed class Piece
    {
        public required AShell Shell;
        public required List<int> Ring;
        public required List<Vec2> Plan;
        public required List<int> Corners;
        public Vec3 Normal;
        public Vec3 Origin;
        public double Area;
        public required List<Side> Sides;
        public List<MeshedFace>? Faces;
        public bool Meshed => Faces != null;
        /// <summary>
        /// A piece with a near-horizontal normal cannot be solved for z, so its origin height is
        /// used.
        /// </summary>
        public double ZAt(Vec2 p) => Math.Abs(Normal.Z) < 1e-9 ? Origin.Z : Origin.Z - (Normal.X * (p.X - Origin.X) + Normal.Y * (p.Y - Origin.Y)) / Normal.Z;
    }

    private sealed class Side
    {
        public required Piece Owner;
        public Vec2 A;
        public Vec2 Dir;
        public double Length;
        public required List<(int Node, double S)> Nodes;
        public required List<int> Bars;
        public bool Supported;
    }

    private sealed partial record FacadeCarrier(int Bar, Side Side, double S0, double Z0, double S1, double Z1)
    {
        public double Z(double s)
        {
            // Linear interpolation between the two ends. A level carrier or an empty or non-finite
            // span returns Z0.
            if (!(Math.Abs(Z1 - Z0) < 1e-12) && S1 - S0 > 1e-12 && double.IsFinite(S1 - S0)) return Z0 + (Z1 - Z0) * (s - S0) / (S1 - S0);
            return Z0;
        }
    }
}
