using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform.Analysis;

/// <summary>
/// The analytical model compiled from the modules' contributions: shared nodes, frames cut where
/// other members meet them, shells cut into convex pieces, the supports on the nodes they hold, and
/// what the compile found doubtful (free ends, unsupported feet, parts that float).
/// </summary>
public sealed class AnalyticalModel
{
    /// <summary>Points closer than this are one node.</summary>
    public const double Tolerance = 1e-3;

    /// <summary>How far a free end looks for a member it may have been meant to meet.</summary>
    public const double Reach = 0.5;

    public List<ANode> Nodes { get; } = [];
    public List<AFrame> Frames { get; } = [];
    public List<AShell> Shells { get; } = [];
    public List<AnalyticalLink> Links { get; } = [];
    public List<AnalyticalSupport> Supports { get; } = [];
    public List<AnalyticalRoof> Roofs { get; } = [];
    public List<LeftOut> LeftOut { get; } = [];
    public List<FreeEnd> FreeEnds { get; } = [];
    /// <summary>Nodes at the foot of a column or wall that nothing holds.</summary>
    public List<ANode> FreeBases { get; } = [];
    /// <summary>Groups of elements (by name) that no support holds, joined to nothing that is held.</summary>
    public List<List<string>> Floating { get; } = [];
    public List<string> Notes { get; } = [];
    /// <summary>Beam ends met to a column's joint by a rigid arm, their own level kept.</summary>
    public int LevelJoins { get; private set; }
    /// <summary>The storeys in the task, lowest first.</summary>
    public List<Entity> Storeys { get; } = [];

    private readonly Dictionary<(long, long), List<ANode>> _grid = [];

    /// <summary>The direction local 2 takes at a roll of 0: up, square to the bar; for an upright bar, +Y.</summary>
    public static Vec3 Reference(Vec3 axis)
    {
        var a = axis.Normalized();
        if (Math.Abs(a.Z) > 0.999999) return Vec3.UnitY;
        return (Vec3.UnitZ - a * a.Z).Normalized();
    }

    /// <summary>An angle in degrees folded into (−180, 180].</summary>
    public static double Normalize(double deg)
    {
        var d = Math.IEEERemainder(deg, 360);
        return d <= -180 ? d + 360 : d;
    }

    /// <summary>
    /// The rigid arm from the bar's line (the middle of the section's outline) to its centroid, in
    /// global axes: the centroid's depth along local 2 at the bar's roll, its width across it (mirrored
    /// where the member is).
    /// </summary>
    public static Vec3 CentroidOffset(AFrame frame, SectionProps sec)
    {
        var c = sec.Geometric?.Centroid ?? sec.Centroid;
        if (Math.Abs(c.X) < 1e-12 && Math.Abs(c.Y) < 1e-12) return Vec3.Zero;
        var axis = (frame.J.At + frame.OffJ - (frame.I.At + frame.OffI)).Normalized();
        var reference = Reference(axis);
        var angle = frame.RotationDeg * Math.PI / 180;
        var up = (reference * Math.Cos(angle) + Vec3.Cross(axis, reference) * Math.Sin(angle)).Normalized();
        var across = Vec3.Cross(up, axis).Normalized();
        return up * c.Y + across * (frame.Source.Mirrored ? -c.X : c.X);
    }

    /// <summary>Compiles the model: every module's contribution, within the options' storeys, kinds and exclusions.</summary>
    public static AnalyticalModel Build(IModelView m, IServices? services, AnalyticalOptions? options = null)
    {
        var o = options ?? new AnalyticalOptions();
        var into = new AnalyticalContribution { Services = services };
        foreach (var module in services?.All<IAnalyticalElements>() ?? [])
            module.Contribute(m, into);
        var am = new AnalyticalModel();
        am.Storeys.AddRange(Spatial.Storeys(m).Where(s => o.On(s.Id)).OrderBy(s => s.Num("elevation", 0)));
        am.LeftOut.AddRange(into.LeftOut.Where(x => o.Keeps(x.SourceId)));
        am.Links.AddRange(into.Links);
        am.Roofs.AddRange(into.Roofs.Where(r => o.Keeps(r.SourceId) && o.On(r.StoreyId) && o.Takes("roofs")));

        var frames = into.Frames.Where(f => o.Keeps(f.SourceId) && o.On(f.StoreyId) && o.Takes(f.Category)).ToList();
        var shells = new List<AnalyticalShell>();
        int idle = 0, unsaid = 0;
        foreach (var s in into.Shells.Where(s => o.Keeps(s.SourceId) && o.On(s.StoreyId) && o.Takes(CategoryOf(s))))
        {
            // A wall that carries nothing is no part of the structure unless every wall is asked for.
            if (s.Kind == "wall" && !s.LoadBearing && !o.AllWalls) { if (s.Unsaid) unsaid++; else idle++; continue; }
            shells.Add(s);
        }
        if (idle > 0) am.Notes.Add($"{idle} wall(s) that carry no load are left out; ask for all walls to take them in.");
        if (unsaid > 0) am.Notes.Add($"{unsaid} wall(s) do not say whether they carry load and are left out; ask for all walls to take them in.");

        // Frames as drawn, and their points lifted onto a slab they hang under.
        var lines = new List<(AnalyticalFrame Source, List<Vec3> Points, double OffsetZ)>();
        foreach (var f in frames)
        {
            if (f.Points.Count < 2 || Enumerable.Range(1, f.Points.Count - 1).All(i => (f.Points[i] - f.Points[i - 1]).Length < Tolerance))
            { am.LeftOut.Add(new(f.SourceId, f.Name, f.IfcClass, "no length")); continue; }
            var pts = f.Points.ToList();
            var offset = 0.0;
            if (UnderSlab(f, shells) is { } slabZ)
            {
                offset = pts[0].Z - slabZ;
                pts = pts.Select(p => new Vec3(p.X, p.Y, slabZ)).ToList();
            }
            lines.Add((f, pts, offset));
        }

        // Slabs first: cut along the walls and beams on them, and through the columns that meet them.
        foreach (var s in shells.Where(s => s.Kind != "wall"))
            am.Slab(s, shells, lines);
        foreach (var s in shells.Where(s => s.Kind == "wall"))
            am.Wall(s);
        foreach (var line in lines)
            am.Frame(line.Source, line.Points, line.OffsetZ);
        am.Connect();
        am.Hold(into.Supports, o, m);
        am.Check();
        return am;
    }

    private static string CategoryOf(AnalyticalShell s) => s.Kind == "wall" ? "walls" : s.IfcClass == "IfcRoof" ? "roofs" : "slabs";

    private static double SlabZ(AnalyticalShell s, Vec2 p) => s.Z + Vec2.Dot(s.Gradient, p);

    /// <summary>The level of the flat slab a level beam hangs under, where both its ends lie on the slab's plan and its axis within reach below it.</summary>
    private static double? UnderSlab(AnalyticalFrame f, List<AnalyticalShell> shells)
    {
        var a = f.Points[0];
        if (f.Points.Any(p => Math.Abs(p.Z - a.Z) > Tolerance) || f.Kind == "column") return null;
        foreach (var s in shells)
        {
            if (s.Kind == "wall" || s.Outline is not { Count: >= 3 } outline || s.Gradient.Length > 1e-9) continue;
            var dz = s.Z - a.Z;
            if (dz <= Tolerance || dz > f.Depth / 2 + s.Thickness / 2 + 0.05) continue;
            if (f.Points.All(p => Polygon2.Contains(outline, p.Xy, 0.01))) return s.Z;
        }
        return null;
    }

    // ---- nodes ------------------------------------------------------------------------------

    private (long, long) Cell(Vec2 p) => ((long)Math.Floor(p.X / 0.05), (long)Math.Floor(p.Y / 0.05));

    /// <summary>The node at a point: one within <see cref="Tolerance"/> in plan and <paramref name="rise"/> in height, else a new one.</summary>
    private ANode Node(Vec3 p, string? storey, double rise = Tolerance)
    {
        var (cx, cy) = Cell(p.Xy);
        ANode? best = null;
        for (var i = -1; i <= 1; i++)
            for (var j = -1; j <= 1; j++)
                if (_grid.TryGetValue((cx + i, cy + j), out var list))
                    foreach (var n in list)
                        if ((n.At.Xy - p.Xy).Length <= Tolerance && Math.Abs(n.At.Z - p.Z) <= rise
                            && (best is null || Math.Abs(n.At.Z - p.Z) < Math.Abs(best.At.Z - p.Z)))
                            best = n;
        if (best is not null) return best;
        var node = new ANode(Nodes.Count, p) { Id = "N" + (Nodes.Count + 1), StoreyId = storey };
        Nodes.Add(node);
        if (!_grid.TryGetValue((cx, cy), out var cell)) _grid[(cx, cy)] = cell = [];
        cell.Add(node);
        return node;
    }

    // ---- shells -----------------------------------------------------------------------------

    private void Slab(AnalyticalShell s, List<AnalyticalShell> shells, List<(AnalyticalFrame Source, List<Vec3> Points, double OffsetZ)> frames)
    {
        if (s.Outline is not { Count: >= 3 } outline) { LeftOut.Add(new(s.SourceId, s.Name, s.IfcClass, "no outline")); return; }
        var reach = s.Thickness / 2 + 0.05;
        bool OnSlab(Vec3 p) => Math.Abs(p.Z - SlabZ(s, p.Xy)) <= reach && Polygon2.Contains(outline, p.Xy, 0.01);
        // The walls under or over it and the beams on it cut it; the columns meeting it cut it through their points.
        var cuts = new List<(Vec2, Vec2)>();
        var points = new List<Vec2>();
        foreach (var w in shells.Where(w => w.Kind == "wall" && w.Line is { Count: >= 2 }))
            for (var i = 0; i + 1 < w.Line!.Count; i++)
                if (OnSlab(w.Line[i].At(w.Z1)) || OnSlab(w.Line[i].At(w.Z0)) || OnSlab(w.Line[i + 1].At(w.Z1)) || OnSlab(w.Line[i + 1].At(w.Z0)))
                {
                    cuts.Add((w.Line[i], w.Line[i + 1]));
                    points.Add(w.Line[i]); points.Add(w.Line[i + 1]);
                }
        foreach (var (f, pts, _) in frames)
        {
            var ends = new[] { pts[0], pts[^1] };
            if (f.Kind == "column") points.AddRange(ends.Where(OnSlab).Select(p => p.Xy));
            else
                for (var i = 0; i + 1 < pts.Count; i++)
                    if (OnSlab(pts[i]) && OnSlab(pts[i + 1])) { cuts.Add((pts[i].Xy, pts[i + 1].Xy)); points.Add(pts[i].Xy); points.Add(pts[i + 1].Xy); }
        }
        var holes = s.Holes.Where(h => h.Count >= 3).Select(h => (IReadOnlyList<Vec2>)ShellPieces.Clean(h)).ToList();
        var pieces = ShellPieces.Pieces(ShellPieces.Clean(outline), cuts, points, new Vec2(1, 0), holes, Tolerance, 0.01);
        if (pieces.Count == 0) { LeftOut.Add(new(s.SourceId, s.Name, s.IfcClass, "no piece of it is wide enough")); return; }
        for (var k = 0; k < pieces.Count; k++)
            Shells.Add(new AShell("S" + (Shells.Count + 1), s, k + 1, pieces.Count,
                pieces[k].Select(p => Node(p.At(SlabZ(s, p)), s.StoreyId)).Distinct().ToList()));
    }

    private void Wall(AnalyticalShell s)
    {
        if (s.Line is not { Count: >= 2 } line) { LeftOut.Add(new(s.SourceId, s.Name, s.IfcClass, "no line")); return; }
        if (!(s.Z1 - s.Z0 > Tolerance)) { LeftOut.Add(new(s.SourceId, s.Name, s.IfcClass, "no height")); return; }
        var made = new List<List<Vec3>>();
        for (var i = 0; i + 1 < line.Count; i++)
        {
            var (a, b) = (line[i], line[i + 1]);
            var length = (b - a).Length;
            if (length < Tolerance) continue;
            var dir = (b - a) * (1 / length);
            // The face in its own axes: along the chord, and up. A straight wall follows its top.
            var face = new List<Vec2> { new(0, s.Z0), new(length, s.Z0) };
            if (s.Top is { Count: >= 2 } top && line.Count == 2)
                face.AddRange(top.Select(t => new Vec2(Vec2.Dot(t.Xy - a, dir), t.Z)).Reverse());
            else face.AddRange([new(length, s.Z1), new(0, s.Z1)]);
            var holes = s.Openings
                .Select(op => (At: Vec2.Dot(op.At - a, dir), op))
                .Where(x => x.At + x.op.HalfWidth > 0 && x.At - x.op.HalfWidth < length && Math.Abs(Vec2.Cross(dir, x.op.At - a)) < 0.5)
                .Select(x => (IReadOnlyList<Vec2>)new List<Vec2>
                {
                    new(x.At - x.op.HalfWidth, x.op.Z0), new(x.At + x.op.HalfWidth, x.op.Z0),
                    new(x.At + x.op.HalfWidth, x.op.Z1), new(x.At - x.op.HalfWidth, x.op.Z1),
                }).ToList();
            foreach (var piece in ShellPieces.Pieces(ShellPieces.Clean(face), [], [], new Vec2(0, 1), holes, Tolerance, 0.01))
                made.Add(piece.Select(p => (a + dir * p.X).At(p.Y)).ToList());
        }
        if (made.Count == 0) { LeftOut.Add(new(s.SourceId, s.Name, s.IfcClass, "no piece of it is wide enough")); return; }
        // A wall's top meets the slab over it within the slab's half depth.
        for (var k = 0; k < made.Count; k++)
            Shells.Add(new AShell("S" + (Shells.Count + 1), s, k + 1, made.Count,
                made[k].Select(p => Node(p, s.StoreyId, Math.Abs(p.Z - s.Z0) < Tolerance ? Tolerance : 0.3)).Distinct().ToList()));
    }

    // ---- frames -----------------------------------------------------------------------------

    private readonly List<(AnalyticalFrame Source, List<ANode> Path, double OffsetZ)> _paths = [];

    private void Frame(AnalyticalFrame f, List<Vec3> pts, double offsetZ)
    {
        // A column's ends meet the slab they stand on or carry within its half depth.
        var rise = f.Kind == "column" ? 0.3 : Tolerance;
        var path = new List<ANode>();
        for (var i = 0; i < pts.Count; i++)
        {
            var n = Node(pts[i], f.StoreyId, i == 0 || i == pts.Count - 1 ? rise : Tolerance);
            if (path.Count == 0 || path[^1] != n) path.Add(n);
        }
        if (path.Count >= 2) _paths.Add((f, path, offsetZ));
        else LeftOut.Add(new(f.SourceId, f.Name, f.IfcClass, "no length"));
    }

    /// <summary>
    /// Joins the frames: an end that stops short of another member, within the two sections' reach,
    /// meets it by a rigid arm; then every frame is cut at the nodes that lie along it.
    /// </summary>
    private void Connect()
    {
        var used = new Dictionary<ANode, int>();
        foreach (var (_, path, _) in _paths) foreach (var n in path) used[n] = used.GetValueOrDefault(n) + 1;
        foreach (var s in Shells) foreach (var n in s.Nodes) used[n] = used.GetValueOrDefault(n) + 1;
        var arms = new Dictionary<(int, bool), (ANode Node, Vec3 Arm, string On)>();
        for (var k = 0; k < _paths.Count; k++)
        {
            var (f, path, _) = _paths[k];
            foreach (var atStart in new[] { true, false })
            {
                var end = atStart ? path[0] : path[^1];
                if (used[end] > 1) continue;
                var own = Math.Max(f.Depth, f.Width) / 2;
                (double D, int Other, Vec3 Foot)? best = null;
                for (var j = 0; j < _paths.Count; j++)
                {
                    if (j == k) continue;
                    var (g, other, _) = _paths[j];
                    for (var i = 0; i + 1 < other.Count; i++)
                    {
                        var foot = Foot(end.At, other[i].At, other[i + 1].At);
                        var d = (foot - end.At).Length;
                        if (d <= own + Math.Max(g.Depth, g.Width) / 2 + 0.01 && (best is null || d < best.Value.D)) best = (d, j, foot);
                    }
                }
                if (best is not { } b) continue;
                var at = Node(b.Foot, f.StoreyId);
                arms[(k, atStart)] = (at, end.At - at.At, _paths[b.Other].Source.Name);
                if (f.Kind != "column" && _paths[b.Other].Source.Kind == "column") LevelJoins++;
                if (atStart) path[0] = at; else path[^1] = at;
                used[at] = used.GetValueOrDefault(at) + 1;
            }
        }
        // Each frame cut where another member's node lies on it.
        for (var k = 0; k < _paths.Count; k++)
        {
            var (f, path, offsetZ) = _paths[k];
            var cut = new List<ANode> { path[0] };
            for (var i = 0; i + 1 < path.Count; i++)
            {
                var (a, b) = (path[i].At, path[i + 1].At);
                var length = (b - a).Length;
                var dir = (b - a) * (1 / Math.Max(length, 1e-12));
                cut.AddRange(Nodes.Where(n => n != path[i] && n != path[i + 1])
                    .Select(n => (n, t: Vec3.Dot(n.At - a, dir)))
                    .Where(x => x.t > Tolerance && x.t < length - Tolerance && (a + dir * x.t - x.n.At).Length <= Tolerance)
                    .OrderBy(x => x.t).Select(x => x.n));
                cut.Add(path[i + 1]);
            }
            var roll = Roll(f, (cut[^1].At - cut[0].At).Normalized());
            for (var i = 0; i + 1 < cut.Count; i++)
            {
                var (armI, armJ) = (Vec3.Zero, Vec3.Zero);
                string? connection = null;
                if (i == 0 && arms.TryGetValue((k, true), out var ai)) { armI = ai.Arm; connection = $"eccentric: on „{ai.On}” by a rigid arm"; }
                if (i + 1 == cut.Count - 1 && arms.TryGetValue((k, false), out var aj)) { armJ = aj.Arm; connection ??= $"eccentric: on „{aj.On}” by a rigid arm"; }
                Frames.Add(new AFrame("F" + (Frames.Count + 1), f, i + 1, cut.Count - 1, cut[i], cut[i + 1], roll, offsetZ)
                    { OffI = armI, OffJ = armJ, Connection = connection });
            }
        }
    }

    private static Vec3 Foot(Vec3 p, Vec3 a, Vec3 b)
    {
        var d = b - a;
        var l = Vec3.Dot(d, d);
        var t = l > 1e-18 ? Math.Clamp(Vec3.Dot(p - a, d) / l, 0, 1) : 0;
        return a + d * t;
    }

    /// <summary>The turn of the section's depth about the bar from <see cref="Reference"/>, in degrees.</summary>
    private static double Roll(AnalyticalFrame f, Vec3 axis)
    {
        var d = f.DepthDir - axis * Vec3.Dot(f.DepthDir, axis);
        if (d.Length < 1e-9) return 0;
        var r = Reference(axis);
        return Normalize(Math.Atan2(Vec3.Dot(Vec3.Cross(axis, r), d), Vec3.Dot(r, d)) * 180 / Math.PI);
    }

    // ---- supports ---------------------------------------------------------------------------

    private void Hold(List<AnalyticalSupport> supports, AnalyticalOptions o, IModelView m)
    {
        // The nodes an element rises from: what a footing holds.
        var feet = new HashSet<ANode>();
        foreach (var f in Frames.Where(f => f.Source.Kind == "column")) feet.Add(f.I.At.Z <= f.J.At.Z ? f.I : f.J);
        foreach (var s in Shells.Where(s => s.Source.Kind == "wall"))
            foreach (var n in s.Nodes.Where(n => n.At.Z <= s.Source.Z0 + Tolerance)) feet.Add(n);
        foreach (var support in supports.Where(s => o.Keeps(s.SourceId)))
        {
            var spec = support.Spec;
            if (support.MemberEnd is null && o.Footings == "pinned" && spec.Kind == "fixed")
                spec = SupportSpec.Pinned(spec.Source + " (pinned, as the task asks)");
            var ks = Json.Number((m.Get(support.SourceId)?.Attrs["analysisSupport"] as JsonObject)?["winkler"]);
            var held = support with { Spec = spec, Winkler = ks is > 0 ? ks : null };
            var nodes = new List<ANode>();
            if (held.MemberEnd is { } member)
            {
                var pieces = Frames.Where(f => f.Source.SourceId == member).ToList();
                if (pieces.Count > 0) nodes.Add(held.AtStart ? pieces.MinBy(f => f.Piece)!.I : pieces.MaxBy(f => f.Piece)!.J);
            }
            else
                nodes.AddRange(feet.Where(n => Under(held, n.At)));
            if (nodes.Count == 0) { Notes.Add($"The support „{held.Name}” holds no node of the model."); continue; }
            Supports.Add(held);
            foreach (var n in nodes)
            {
                n.Restraints = [.. spec.Dofs];
                n.RestraintKind = spec.Kind;
                n.RestraintSource = spec.Source;
                n.Support = held;
            }
        }
    }

    private static bool Under(AnalyticalSupport s, Vec3 at)
    {
        if (at.Z < s.Bottom - 0.05 || at.Z > s.Top + 0.6) return false;
        if (s.Region is { Count: >= 3 } r) return Polygon2.Contains(r, at.Xy, 0.05);
        if (s.LineA is { } a && s.LineB is { } b) return Polyline2.SegmentDistance(at.Xy, a, b) <= s.Width / 2 + 0.05;
        return false;
    }

    // ---- checks -----------------------------------------------------------------------------

    private void Check()
    {
        var elements = Frames.Select(f => (Name: f.Source.Name, Nodes: (IReadOnlyList<ANode>)[f.I, f.J], Vertical: f.Source.Kind == "column" || f.Source.Kind == "wall"))
            .Concat(Shells.Select(s => (Name: s.Source.Name, Nodes: s.Nodes, Vertical: s.Source.Kind == "wall"))).ToList();
        var on = new Dictionary<ANode, List<int>>();
        for (var e = 0; e < elements.Count; e++)
            foreach (var n in elements[e].Nodes) (on.TryGetValue(n, out var l) ? l : on[n] = []).Add(e);

        // Free ends: a frame's end no other element meets, and nothing holds.
        foreach (var f in Frames)
            foreach (var (n, start) in new[] { (f.I, true), (f.J, false) })
            {
                if (n.Restraints is not null || on[n].Count > 1) continue;
                if (start ? f.Piece != 1 : f.Piece != f.Pieces) continue;
                var near = Frames.Where(g => g.Source != f.Source && (Foot(n.At, g.I.At, g.J.At) - n.At).Length <= Reach)
                    .Select(g => g.Source.Name).FirstOrDefault();
                FreeEnds.Add(new FreeEnd(f, n, near is null, near ?? ""));
            }

        // Feet that stand on nothing: every element at the node rises from it, and nothing holds it.
        foreach (var (n, list) in on)
            if (n.Restraints is null && list.Any(e => elements[e].Vertical)
                && list.All(e => elements[e].Nodes.All(x => x.At.Z >= n.At.Z - Tolerance) && elements[e].Nodes.Any(x => x.At.Z > n.At.Z + Tolerance)))
                FreeBases.Add(n);

        // Parts joined to nothing that is held, where anything is held at all.
        if (!Nodes.Any(n => n.Restraints is not null)) return;
        var group = new int[elements.Count];
        Array.Fill(group, -1);
        var g = 0;
        for (var e = 0; e < elements.Count; e++)
        {
            if (group[e] >= 0) continue;
            var stack = new Stack<int>([e]);
            group[e] = g;
            var members = new List<int>();
            while (stack.Count > 0)
            {
                var x = stack.Pop();
                members.Add(x);
                foreach (var n in elements[x].Nodes)
                    foreach (var y in on[n])
                        if (group[y] < 0) { group[y] = g; stack.Push(y); }
            }
            if (!members.SelectMany(x => elements[x].Nodes).Any(n => n.Restraints is not null))
                Floating.Add(members.Select(x => elements[x].Name).Distinct().ToList());
            g++;
        }
    }
}
