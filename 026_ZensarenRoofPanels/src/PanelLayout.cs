using Zensaren.Geometry;

namespace Zensaren.RoofPanels;

/// <summary>
/// Lays a profile's panels on roof faces: columns of the useful width along the eave from the face's phase, each
/// column run up the slope in rows of the profile's lengths, lapped by the slope lap. Where the profile allows it,
/// a short panel is cut from another panel's offcut instead of being bought.
/// </summary>
public static class PanelLayout
{
    /// <summary>The narrowest strip of eave a phase may leave, m.</summary>
    public const double Sliver = 0.22;

    /// <summary>One panel: its code, face, column and row (from 1), nominal length in mm, its sheet's lower left
    /// corner (X, Y) in the face's chart, the sheet as laid (<see cref="Poly"/>), what it covers (<see cref="Net"/>)
    /// and the kinds of edge it meets.</summary>
    public sealed record Panel(string Id, RoofFace Face, int Col, int Row, int Length, double X, double Y,
        List<Vec2> Poly, List<Vec2> Net, IReadOnlyList<string> Tags)
    {
        /// <summary>True for a panel that laps over one below it.</summary>
        public bool Upper => Row > 1;
    }

    /// <summary>A face as laid, with the phase its columns start at along the eave, m.</summary>
    public sealed record FaceLayout(RoofFace Face, double Phase);

    /// <summary>The panels, the panels cut from another's offcut (donor and the mm into the donor's sheet the cut
    /// starts at), the lengths the profile is bought in and each face's phase, in the faces' order.</summary>
    public sealed record Result(List<Panel> Panels, Dictionary<string, (string Donor, int Shift)> Reuse,
        IReadOnlyList<int> Stock, IReadOnlyList<FaceLayout> Faces);

    /// <summary>A face's phase, m.</summary>
    public static double PhaseOf(FaceLayout f, PanelProfile p) => Norm(f.Phase, p.Width);

    static double Norm(double phase, double w) => (phase % w + w) % w;

    /// <summary>The face's eave from its low end to its high end in the chart; the target's extent without eaves.</summary>
    static (double A, double B) EaveOf(RoofFace f)
    {
        var t = f.Target.Count >= 3 ? f.Target : [.. f.Poly];
        return f.EaveSpans.Count > 0 ? (f.EaveSpans.Min(s => s.MinU), f.EaveSpans.Max(s => s.MaxU)) : (Clip.MinX(t), Clip.MaxX(t));
    }

    /// <summary>True when a phase leaves a strip at either end of the eave narrower than <see cref="Sliver"/>.</summary>
    public static bool LeavesSliver(RoofFace face, PanelProfile profile, double phase)
    {
        double w = profile.Width, s = EaveOf(face).B - EaveOf(face).A, ph = Norm(phase, w);
        double first = ph, last = Norm(s - ph, w);
        static bool Thin(double x) => x > 1e-6 && x < Sliver - 1e-9;
        return s > 1e-6 && (Thin(first) && first < s - 1e-6 || Thin(last) && last < s - 1e-6);
    }

    /// <summary>The phase a face is laid at: its fixed one, else none, else one that shares the odd width
    /// between both ends when none leaves a sliver.</summary>
    static double PhaseFor(RoofFace f, PanelProfile p)
    {
        if (f.FixedPhase is { } fixedPhase) return Norm(fixedPhase, p.Width);
        if (!LeavesSliver(f, p, 0)) return 0;
        var (a, b) = EaveOf(f);
        return Norm(((b - a) % p.Width + p.Width) / 2, p.Width);
    }

    /// <summary>The shortest length the panel is made in that is at least <paramref name="need"/> mm; the longest otherwise.</summary>
    static int LengthFor(PanelProfile p, int need) => p.Lengths.Where(n => n >= need).DefaultIfEmpty(p.Lengths[^1]).Min();

    /// <summary>Lays the profile on the faces; <paramref name="edges"/> give each panel the edges it meets.</summary>
    public static Result Lay(List<RoofFace> faces, List<RoofEdge> edges, PanelProfile p)
    {
        var panels = new List<Panel>();
        var layouts = new List<FaceLayout>();
        double w = p.Width, maxRun = p.EffectiveLength(p.Lengths[^1]);
        foreach (var f in faces)
        {
            double phase = PhaseFor(f, p);
            layouts.Add(new FaceLayout(f, phase));
            if (f.Target.Count < 3) continue;
            var own = edges.Where(e => e.Faces.Contains(f.Id)).Select(e => (e.Kind, A: f.Uv(e.A), B: f.Uv(e.B))).ToList();
            var e0 = EaveOf(f).A + phase;
            double uMin = Clip.MinX(f.Target), uMax = Clip.MaxX(f.Target);
            double u0 = e0 + Math.Floor((uMin - e0) / w + 1e-9) * w;
            for (int col = 1; u0 < uMax - 1e-6; col++, u0 += w)
            {
                var strip = Clip.Strip(f.Target, u0, u0 + w);
                if (strip.Count < 3 || Clip.Area(strip) < 1e-6) continue;
                double v0 = Clip.MinY(strip), v1 = Clip.MaxY(strip);
                // Rows from the eave up; a staggered profile starts every second column a stagger shorter.
                var starts = new List<(double Y, double Run)>();
                double y = v0, cap = p.Staggered && col % 2 == 0 && v1 - v0 > maxRun ? maxRun - p.Stagger / 1000d : maxRun;
                while (v1 - y > cap + 1e-9)
                {
                    starts.Add((y, cap));
                    y += cap - p.Lap;
                    cap = maxRun;
                }
                starts.Add((y, v1 - y));
                for (int r = 0; r < starts.Count; r++)
                {
                    var (ry, run) = starts[r];
                    int length = LengthFor(p, (int)Math.Ceiling(run * 1000 - 1e-6) + p.EndFold);
                    double top = r + 1 < starts.Count ? starts[r + 1].Y : v1;
                    var net = Clip.Strip(f.Target, u0, u0 + w, ry, top);
                    if (net.Count < 3 || Clip.Area(net) < 1e-8) continue;
                    // A cell wholly inside a roof hole takes no panel.
                    if (f.Holes.Any(h => Clip.Area(Clip.Strip(h.Ring, u0, u0 + w, ry, top)) >= Clip.Area(net) - 1e-8)) continue;
                    var poly = Clip.Strip(f.Poly, u0, u0 + p.Gross, ry, ry + p.EffectiveLength(length));
                    double x0 = Clip.MinX(net) - 1e-3, x1 = Clip.MaxX(net) + 1e-3, y0 = Clip.MinY(net) - 1e-3, y1 = Clip.MaxY(net) + 1e-3;
                    var tags = own.Where(e => Clip.Strip([e.A, e.B], x0, x1, y0, y1).Count > 0).Select(e => e.Kind).Distinct().ToList();
                    panels.Add(new Panel($"{f.Id}-{col:00}-{r + 1}", f, col, r + 1, length, u0, ry, poly, net, tags));
                }
            }
        }

        // Offcuts: a panel that fits in what is left of a bought one is cut from it, each offcut giving once.
        var reuse = new Dictionary<string, (string Donor, int Shift)>();
        if (p.ReuseOffcuts && !p.OnOrder)
        {
            var need = panels.ToDictionary(x => x.Id, x => (int)Math.Ceiling((Clip.MaxY(x.Net) - x.Y) * 1000 - 1e-6) + p.EndFold);
            var offcuts = new List<(string Donor, int Used, int Left)>();
            foreach (var x in panels.OrderByDescending(x => x.Length).ThenBy(x => x.Id, StringComparer.Ordinal))
            {
                int i = offcuts.FindIndex(o => o.Left >= need[x.Id]);
                if (i >= 0)
                {
                    reuse[x.Id] = (offcuts[i].Donor, offcuts[i].Used);
                    offcuts.RemoveAt(i);
                }
                else if (x.Length - need[x.Id] > p.SlopeLap + p.EndFold)
                    offcuts.Add((x.Id, need[x.Id], x.Length - need[x.Id]));
            }
            // A reused panel is as long as its cut.
            for (int i = 0; i < panels.Count; i++)
                if (reuse.ContainsKey(panels[i].Id)) panels[i] = panels[i] with { Length = need[panels[i].Id] };
        }
        return new Result(panels, reuse, p.Lengths, layouts);
    }
}
