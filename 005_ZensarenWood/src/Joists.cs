using System.Globalization;
using Zensaren.Architecture;
using Zensaren.Architecture.Roofs;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Wood;

/// <summary>A timber joist frame laid in the core layer of a slab: joists
/// along one axis, rims round the outline, trimmers and headers round each
/// opening, and rows of blocking between the joists.</summary>
public static class Joists
{
    /// <summary>One framing member: a plan outline spanning the core height.
    /// <c>Role</c> is "joist", "tail", "trimmer", "header", "rim" or
    /// "blocking".</summary>
    public sealed record Member(string Role, IReadOnlyList<Vec2> Outline, double Z0, double Z1, string Section)
    {
        public double Length
        {
            get
            {
                // The rectangle's long dimension: the longer of the two
                // sides between corners.
                var sides = Enumerable.Range(0, Outline.Count)
                                      .Select(i => (Outline[(i + 1) % Outline.Count] - Outline[i]).Length)
                                      .ToList();
                // With four sides the outline is taken as a rectangle, so two adjacent sides give
                // both dimensions; any other count falls back to the longest side.
                return sides.Count == 4 ? System.Math.Max(sides[0], sides[1]) : sides.Max();
            }
        }
        /// <summary>
        /// The absolute area keeps the volume positive whichever way the outline winds.
        /// </summary>
        public double Volume => System.Math.Abs(Polygon2.SignedArea(Outline.ToList())) * (Z1 - Z0);
    }

    /// <param name="Along">the joist direction</param>
    public sealed record Result(List<Member> Members, List<string> Warnings, Vec2 Along);

    /// <summary>A slab with its joist spec and the frame laid in its core layer.</summary>
    public sealed record FloorFrame(Entity Slab, JoistSpec Spec, Result Result, int CoreIndex, string CoreMaterial);

    /// <summary>Lay the frame: joists at <c>spec.Spacing</c> centres spanning
    /// the shorter plan dimension (or per <c>spec.Direction</c>), rims along
    /// the outline, and trimmers beside every opening with headers at its
    /// ends.</summary>
    public static Result Layout(JoistSpec spec, IReadOnlyList<Vec2> outline, IReadOnlyList<IReadOnlyList<Vec2>> holes, double z0, double z1)
    {
        var members = new List<Member>();
        var warnings = new List<string>();

        // When the section gives no size, 0.045 by 0.22 is used; t is the joist width across the
        // rows and depth its height.
        var (t, depth) = FrameSpec.Size(spec.Section, (0.045, 0.22));
        // A 3 mm tolerance; a mismatch only warns, and the members still fill z0 to z1 exactly.
        if (Math.Abs(z1 - z0 - depth) > 0.003)
        {
            warnings.Add($"The core is {Math.Round((z1 - z0) * 1000)} mm thick and the joists {Math.Round(depth * 1000)} mm deep.");
        }

        double minX = outline.Min(p => p.X), maxX = outline.Max(p => p.X),
               minY = outline.Min(p => p.Y), maxY = outline.Max(p => p.Y);

        // The joists span the shorter dimension: u along d, v across n.
        bool joistsOverX = spec.Direction == "x"
            || (spec.Direction == "auto" && (maxX - minX) <= (maxY - minY));
        var d = joistsOverX ? new Vec2(1, 0) : new Vec2(0, 1);
        // n is d turned a quarter left, so every plan point splits into u along the joists and v
        // across them.
        var n = new Vec2(-d.Y, d.X);
        Vec2 World(double u, double v) => d * u + n * v;

        // The joist rows are placed by their v, so the outline's extent along n bounds them.
        var boundary = outline.Select(p => Vec2.Dot(p, n)).ToList();
        double lo = boundary.Min(), hi = boundary.Max();

        List<Vec2> Tile(double u0, double u1, double v0, double v1) =>
            new() { World(u0, v0), World(u1, v0), World(u1, v1), World(u0, v1) };

        void Add(string role, List<Vec2> o) =>
            members.Add(new Member(role, o, z0, z1, spec.Section));

        // Rims — one along each outline edge, a joist width wide; the joist
        // rows start inside them.
        double rim = spec.Rim ? t : 0;
        if (spec.Rim)
        {
            // Set off each edge to the side the outline's winding gives.
            bool ccw = Polygon2.SignedArea(outline.ToList()) > 0;
            for (int i = 0; i < outline.Count; i++)
            {
                var a = outline[i];
                var b = outline[(i + 1) % outline.Count];
                // Edges shorter than 5 cm get no rim, so tiny slivers in the contour make no
                // members.
                if ((b - a).Length < 0.05) continue;
                var dir = (b - a).Normalized();
                var outward = ccw ? dir.Perp : -dir.Perp;
                Add("rim", new List<Vec2> { a, b, b + outward * t, a + outward * t });
            }
        }

        // Each opening gets spec.Trimmers trimmer rows along each side and
        // spec.HeaderPlies header plies across each end.
        var holeInfo = holes.Where(h => h.Count >= 3).Select(Opening).ToList();
        // The v bands, opening and trimmers, where joist rows are dropped.
        var blocked = new List<(double lo, double hi)>();
        // Each opening's v extent and the u band its headers take.
        var stops = new List<(double lo, double hi, double uLo, double uHi)>();
        foreach (var h in holeInfo)
        {
            // The trimmer band runs Trimmers joist widths past each side; with 2 trimmers and t =
            // 0.045 it reaches 0.09 beyond the opening.
            double tLo = h.vMin - spec.Trimmers * t, tHi = h.vMax + spec.Trimmers * t;
            for (int k = 0; k < spec.Trimmers; k++)
            {
                // Ply k is centred (k + 0.5) widths out, so the plies sit side by side against the
                // opening's edge.
                foreach (var tv in new[] { h.vMin - (k + 0.5) * t, h.vMax + (k + 0.5) * t })
                {
                    foreach (var (a0, a1) in Crossings(tv))
                    {
                        Add("trimmer", Tile(a0, a1, tv - t / 2, tv + t / 2));
                    }
                }
            }

            double hLo = h.uMin - spec.HeaderPlies * t, hHi = h.uMax + spec.HeaderPlies * t;
            for (int k = 0; k < spec.HeaderPlies; k++)
            {
                // Headers sit just outside the opening's u ends and only span its own v extent,
                // between the innermost trimmers.
                Add("header", Tile(h.uMin - (k + 1) * t, h.uMin - k * t, h.vMin, h.vMax));
                Add("header", Tile(h.uMax + k * t, h.uMax + (k + 1) * t, h.vMin, h.vMax));
            }

            // The blocked band is widened 5 cm each way, so a row that nearly touches a trimmer is
            // dropped as well.
            blocked.Add((tLo - 0.05, tHi + 0.05));
            stops.Add((h.vMin, h.vMax, hLo, hHi));
        }

        // Joist rows at the spacing, the first a half joist inside the rim;
        // a last row against the far rim is added when the remainder is more
        // than a third of the spacing.
        var rows = new List<double>();
        // The 1e-9 lets a row landing exactly on the far limit in.
        for (double v = lo + rim + t / 2; v <= hi - rim - t / 2 + 1e-9; v += spec.Spacing)
        {
            rows.Add(v);
        }

        double last = hi - rim - t / 2;
        // With hi - rim - t/2 = 3.0, spacing 0.4 and the last row at 2.8, the 0.2 remainder
        // exceeds 0.133 and a row goes at 3.0; with a remainder of 0.1 none is added and the bay
        // stays a little wide.
        if (rows.Count == 0 || last - rows[^1] > spec.Spacing / 3)
        {
            rows.Add(last);
        }

        // The joist rows with their spans, gathered as the joists go in, for
        // the blocking.
        var blockingRows = new List<(double v, List<(double a0, double a1)> spans)>();

        // Rows beside an opening are kept here, since they become tail joists.
        var keep = rows.Where(v => !BlockedBy(v)).ToList();
        var trim = holeInfo.SelectMany(b => Enumerable.Range(0, spec.Trimmers)
                                                      .SelectMany(i => new[] { b.vMin - (i + 0.5) * t, b.vMax + (i + 0.5) * t }))
                           .ToList();
        // Trimmers count as supports, so a gap is measured from the nearest trimmer as well as
        // from kept rows.
        var cuts = keep.Concat(trim).OrderBy(v => v).ToList();
        // Gaps wider than the spacing, between kept rows and trimmers, get
        // evenly spaced extra rows.
        var tail = new List<double>();
        for (int k = 0; k + 1 < cuts.Count; k++)
        {
            double gap = cuts[k + 1] - cuts[k];
            if (gap <= spec.Spacing + 1e-6)
            {
                continue;
            }

            // A gap of 1.0 at spacing 0.4 gives ceil(2.5) - 1 = 2 extra rows, at a third and two
            // thirds of the gap; the 1e-9 stops an exact multiple from adding one too many.
            int extra = (int)Math.Ceiling(gap / spec.Spacing - 1e-9) - 1;
            for (int q = 1; q <= extra; q++)
            {
                tail.Add(cuts[k] + gap * q / (extra + 1));
            }
        }

        // The loop takes rows in v order, which the blocking relies on, since it pairs neighbours
        // in blockingRows.
        foreach (double v in keep.Concat(tail).OrderBy(v => v))
        {
            // Rows in a blocked band are skipped unless they run beside an
            // opening; there they are tail joists stopped at its headers.
            if (blocked.Any(b => v + t / 2 > b.lo && v - t / 2 < b.hi
                                 && !stops.Any(s => v > s.lo && v < s.hi)))
            {
                continue;
            }

            var spans = Crossings(v);
            // Each opening whose v extent the row crosses cuts its spans at that opening's header
            // band; pieces of 5 cm or less are dropped.
            foreach (var (_, _, hlo, hhi) in stops.Where(s => v > s.lo && v < s.hi))
            {
                spans = spans.SelectMany(r =>
                    r.a1 <= hlo || r.a0 >= hhi
                        ? new[] { r }
                        : new[] { (a0: r.a0, a1: Math.Min(r.a1, hlo)), (a0: Math.Max(r.a0, hhi), a1: r.a1) })
                    .Where(x => x.a1 - x.a0 > 0.05).ToList();
            }

            bool tail_ = stops.Any(s => v > s.lo && v < s.hi);
            foreach (var (u0, u1) in spans)
            {
                Add(tail_ ? "tail" : "joist", Tile(u0, u1, v - t / 2, v + t / 2));
            }
            // Rows are recorded even when no span is left, so an empty row breaks blocking on both
            // of its sides.
            blockingRows.Add((v, spans));
        }

        // Blocking runs across the joists at equal divisions of the span, in
        // each bay where both joists reach it and no opening is in the way.
        if (spec.BlockingRows > 0 && blockingRows.Count > 1)
        {
            // This is the extent along d, the u direction, in spite of the names; blocking rows
            // divide it evenly.
            var vcs = outline.Select(p => Vec2.Dot(p, d)).ToList();
            double vLo = vcs.Min(), vHi = vcs.Max();
            for (int i = 1; i <= spec.BlockingRows; i++)
            {
                // With 2 rows and a u extent of 0 to 6, the rows fall at 2 and 4.
                double uc = vLo + (vHi - vLo) * i / (spec.BlockingRows + 1);
                for (int g = 0; g + 1 < blockingRows.Count; g++)
                {
                    var (va, a) = blockingRows[g];
                    var (vb, b) = blockingRows[g + 1];
                    // Blocking only goes where both neighbouring joists run through uc, so it
                    // never hangs off a missing joist.
                    if (!(a.Any(s => uc > s.a0 && uc < s.a1)
                          && b.Any(s => uc > s.a0 && uc < s.a1)))
                    {
                        continue;
                    }

                    // The t margin keeps blocking out of the header plies; bays narrower than 2 cm
                    // clear get none.
                    if (!holeInfo.Any(h => uc > h.uMin - t && uc < h.uMax + t && vb > h.vMin && va < h.vMax)
                        && !trim.Any(tv => tv > va && tv < vb)
                        && vb - va - t >= 0.02)
                    {
                        Add("blocking", Tile(uc - t / 2, uc + t / 2, va + t / 2, vb - t / 2));
                    }
                }
            }
        }

        return new Result(members, warnings, d);

        // The spans of the outline along row v, less the rims.
        List<(double a0, double a1)> Crossings(double v) =>
            RoofParts.Crossings(outline, n * v, d)
                     .Select(c => (a0: c.Item1 + rim, a1: c.Item2 - rim))
                     .Where(c => c.a1 - c.a0 > 0.05)
                     .ToList();

        // Whether row v falls in a blocked band without running beside an
        // opening.
        bool BlockedBy(double v)
        {
            return blocked.Any(b => v + t / 2 > b.lo && v - t / 2 < b.hi
                                    && !stops.Any(s => v > s.lo && v < s.hi));
        }

        (double vMin, double vMax, double uMin, double uMax) Opening(IReadOnlyList<Vec2> h)
        {
            double uMin = h.Min(p => Vec2.Dot(p, d)), uMax = h.Max(p => Vec2.Dot(p, d));
            double vMin = h.Min(p => Vec2.Dot(p, n)), vMax = h.Max(p => Vec2.Dot(p, n));
            return (vMin, vMax, uMin, uMax);
        }
    }

    /// <summary>The display name of a member role.</summary>
    public static string Label(string role) => role switch
    {
        "joist" => "Joist", "tail" => "Tail joist", "trimmer" => "Trimmer",
        "header" => "Header", "rim" => "Rim joist", "blocking" => "Blocking",
        _ => role,
    };

    /// <summary>The joist frame of a slab whose type carries a joist spec
    /// (see <see cref="JoistSpec.Of"/>), laid in its core layer band with its
    /// openings — nothing when there is no spec, no core layer or no usable
    /// outline.</summary>
    public static FloorFrame? Of(IModelView m, Entity slab)
    {
        // Only slabs whose type yields a joist spec get a frame.
        if (slab.Class != "IfcSlab"
            || JoistSpec.Of(m.RelatingOf(slab.Id, "IfcRelDefinesByType")) is not { } spec)
        {
            return null;
        }

        var bands = LayerSets.BandsOf(m, slab.Id);
        if (bands is null || !bands.Any(b => b.Core))
        {
            return null;
        }

        // The first core band is used; any others are left as they are.
        var core = bands.First(b => b.Core);
        var outline = Slabs.Contour(slab);
        if (outline.Count < 3)
        {
            return null;
        }

        double top = Slabs.Top(m, slab);
        var holes = m.RelatedOf(slab.Id, "IfcRelVoidsElement")
                     .Where(o => o.Class == "IfcOpeningElement" && o.Attrs["contour"] is not null)
                     .Select(o => Slabs.Contour(o))
                     .ToList();
        return new(slab, spec,
            Layout(spec, outline, holes, top + core.From, top + core.To),
            core.Index, core.Material);
    }

    /// <summary>The slab geometry with its core layer replaced by the joist
    /// frame and, when the spec asks for fill, the core less the joists as
    /// infill.</summary>
    public static ElementGeometry? Apply(Entity slab, ElementGeometry g, IModelView m, IServices services, FloorFrame f)
    {
        // The core part is found by its layer index key; when none matches, corePart is null and
        // only the infill is skipped.
        var corePart = g.Parts.FirstOrDefault(p => p.Key == $"layer:{f.CoreIndex}");
        var rest = g.Parts.Where(p => p != corePart).ToList();

        var solids = new List<Solid>();
        var counts = new Dictionary<string, int>();
        foreach (var mb in f.Result.Members)
        {
            // Members that do not extrude are left out both as parts and from the solids cut out
            // of the infill.
            if (Prism.ExtrudeFootprint(mb.Outline.ToList(), mb.Z0, mb.Z1 - mb.Z0, mb.Role) is not { } j)
            {
                continue;
            }

            solids.Add(j);
            // Numbers run per role from 1, giving keys such as wood:joist:3.
            int k = counts[mb.Role] = counts.GetValueOrDefault(mb.Role) + 1;
            var section = WoodModule.Section(mb.Section);
            rest.Add(new(Label(mb.Role) + " " + section,
                mb.Role is "rim" or "header" ? "#a87a46" : "#c99a64", j, null, $"wood:{mb.Role}:{k}")
            { PropertySet = "Zensaren_Timber",
              Properties = [("Role", Label(mb.Role)), ("Section", section),
                            ("Grade", f.Spec.Grade),
                            ("Length", Math.Round(mb.Length, 3).ToString(CultureInfo.InvariantCulture))] });
        }

        // The infill is the core less the members.
        if (f.Spec.Fill && corePart is not null && services.Get<ISolidBooleans>() is { } kernel)
        {
            // A failed boolean throws; then the frame goes in without infill and the core part is
            // not put back.
            try
            {
                if (kernel.Difference(corePart.Solid, solids, "infill") is { } infill)
                {
                    rest.Add(new("Infill", corePart.Color, infill, f.CoreMaterial, "wood-insulation"));
                }
            }
            catch (InvalidOperationException)
            {
                // The frame stands without the infill.
            }
        }

        // Warnings are appended after any existing diagnostics; with none, the diagnostics are
        // left untouched.
        return g with { Parts = rest, Diagnostics = f.Result.Warnings.Count > 0 ? [.. g.Diagnostics ?? [], .. f.Result.Warnings] : g.Diagnostics };
    }
}
