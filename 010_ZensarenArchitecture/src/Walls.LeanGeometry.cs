using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

public static partial class Walls
{
    private sealed partial class WallCuts
    {
        /// <summary>What a wall's parts are cut with: the booleans, the openings' cutters, the lintel
        /// boxes and the other walls' lintels reaching into the core, the wall's base, the plan cut
        /// and the run's start, direction, shift and height; problems are added to the list.</summary>
        internal ISolidBooleans? booleans;
        internal List<(Openings.Placed O, Solid B)> cutters = [];
        internal List<(Lintel L, int S, Solid B)> lintelBoxes = [];
        internal List<(double Bottom, double Top, Solid B)> intoCore = [];
        internal List<string> problems = [];
        internal double z, planCut, shift, height;
        internal Vec2 start, dir;

        /// <summary>
        /// Cuts the openings that reach into z0..z1 out of the part; from a core,
        /// the lintel boxes and the cuts into the core as well.
        /// </summary>
        internal GeometryPart Cut(GeometryPart part, double z0, double z1, bool isCore = false)
        {
            if (booleans == null) return part;
            // An opening is cut only if its sill-to-head range overlaps z0..z1 by more than 1e-9,
            // so one that merely touches the part's top or bottom is left alone.
            IEnumerable<Solid> cuts = cutters.Where(c => c.O.Sill < z1 - 1e-9 && c.O.Sill + c.O.Height > z0 + 1e-9).Select(c => c.B);

            if (isCore)
            {
                cuts = cuts.Concat(lintelBoxes.Where(b => b.L.Z0 < z1 - 1e-9 && b.L.Z1 > z0 + 1e-9).Select(b => b.B));
                // Core cuts carry absolute heights, so z is taken off to compare them with the
                // part-relative z0..z1.
                cuts = cuts.Concat(intoCore.Where(b => b.Bottom - z < z1 - 1e-9 && b.Top - z > z0 + 1e-9).Select(b => b.B));
            }
            var list = cuts.ToList();
            if (list.Count == 0) return part;
            // A failed boolean keeps the uncut part and records a problem instead of aborting the
            // whole wall.
            try { return part with { Solid = booleans.Difference(part.Solid, list, part.Solid.Tag) }; }
            catch (InvalidOperationException e) { problems.Add($"{part.Name}: an opening could not be cut ({e.Message})."); return part; }
        }

        /// <summary>
        /// Only openings that span the plan-cut height strictly, not ones ending exactly at it,
        /// count as crossing it.
        /// </summary>
        internal bool CrossesPlanCut(Openings.Placed o) => o.Sill < planCut && o.Sill + o.Height > planCut;

        internal (double, double) Span(Openings.Placed o) => (o.Along - o.Width / 2 - shift, o.Along + o.Width / 2 - shift);

        internal IReadOnlyList<Vec2> At(double h, ref Edges a)
        {
            var pts = new List<Vec2>();
            // Points are interpolated linearly from foot to head by h/height, so h = height/2
            // gives the midpoints of each foot-head pair.
            pts.AddRange(a.Foot.Zip(a.Head, (p, q) => p + (q - p) * (h / height)));
            return pts;
        }

        /// <summary>
        /// Heights are relative to the wall base; z lifts them to model elevation for the loft.
        /// </summary>
        internal Solid Slice(double h0, double h1, string tag, ref Edges a)
            => WallLean.Loft(At(h0, ref a), z + h0, At(h1, ref a), z + h1, tag);

        internal double Along(Vec2 q) => Vec2.Dot(q - start, dir);

        internal double AlongEnd(Vec2 q) => Vec2.Dot(q - start, dir);
    }

    /// <summary>
    /// The geometry of a wall that leans or tapers, or of a plumb one joined to one: each band lofted
    /// from its footprint at the wall's base to its footprint at its top, as its section and joins
    /// leave it at those levels, and cut by its openings leaned with it; its plan cut at the plan cut
    /// height. Null where the two levels do not give footprints to loft, the wall then built plumb.
    /// </summary>
    private static ElementGeometry? LeanGeometry(Entity wall, IModelView m, IServices? services, List<string> problems)
    {
        var z = Spatial.Base(m, wall);
        var height = HeightOf(m, wall);
        Layout? LaidAt(double level) { using (WallLean.At(level)) return LayoutOf(wall, m, services, []); }
        if (LaidAt(z) is not { } foot || LaidAt(z + height) is not { } head || foot.Bands.Count != head.Bands.Count) return null;
        var cut = new WallCuts
        {
            booleans = services?.Get<ISolidBooleans>(), z = z, problems = problems, height = height,
            start = foot.Start, dir = foot.Dir, planCut = PlanCutAbove(m, wall),
            shift = Vec2.Dot(foot.Start - Start(wall), foot.Dir),
        };
        var hosted = Openings.PlacedOn(m, wall.Id);
        if (services?.Get<GeometryOptions>()?.CutOpenings ?? true)
            cut.cutters = [.. hosted.Select(o => (o, Openings.CutterIn(m, wall, o))).Where(x => x.Item2 != null).Select(x => (x.o, x.Item2!))];
        var type = TypeOf(m, wall.Id);
        var zones = type == null ? (IReadOnlyList<ZoneBand>)System.Array.Empty<ZoneBand>() : WallZones.Bands(WallZones.Of(type), height);
        var parts = new List<GeometryPart>();
        for (var k = 0; k < foot.Bands.Count; k++)
        {
            var band = foot.Bands[k];
            var (feet, heads) = (foot.Footprints(band), head.Footprints(head.Bands[k]));
            if (feet.Count != heads.Count) continue;
            // A core with zones stacks its zones, any other band its parts.
            var pieces = band.Core && zones.Count > 0
                ? zones.Select(zb => (zb.Z0, zb.Z1, zb.Zone.Material, zb.Zone.Name, Key: "zone:" + zb.Zone.Key)).ToList()
                : LayerSpan(band, height) is var (lo, hi)
                    ? HeightPieces(m, band, lo, hi).Select(x => (x.Z0, x.Z1, x.Material, x.Name, Key: $"layer:{band.Index}")).ToList()
                    : [];
            for (var i = 0; i < feet.Count; i++)
            {
                var edges = new Edges { Foot = feet[i], Head = heads[i] };
                if (edges.Foot.Count != edges.Head.Count) continue;
                foreach (var (z0, z1, material, name, key) in pieces)
                    if (cut.Slice(z0, z1, name, ref edges) is { } solid)
                        parts.Add(cut.Cut(new GeometryPart(name, Materials.ColorOf(m, material), solid, material, key), z0, z1, band.Core));
            }
        }
        parts = CutPriorities.Apply(wall, m, services, parts, problems);
        parts = LayerExtents.CutBy(wall, m, services, parts, problems);

        // The plan: each band at the plan cut height, broken where the openings cross it.
        var plan = new List<PlanItem>();
        Layout? atCut;
        using (WallLean.At(z + cut.planCut)) atCut = LayoutOf(wall, m, services, []);
        if (atCut is not null)
        {
            var shift = Vec2.Dot(atCut.Start - Start(wall), atCut.Dir);
            var gaps = hosted.Where(cut.CrossesPlanCut).Select(o => (Lo: o.Along - o.Width / 2 - shift, Hi: o.Along + o.Width / 2 - shift))
                .OrderBy(g => g.Lo).ToList();
            var layers = LayerSets.BandsOf(m, wall.Id);
            foreach (var band in atCut.Bands)
                foreach (var pts in atCut.Footprints(band))
                {
                    var lo = pts.Min(q => Vec2.Dot(q - atCut.Start, atCut.Dir));
                    var hi = pts.Max(q => Vec2.Dot(q - atCut.Start, atCut.Dir));
                    foreach (var gap in gaps.Append((Lo: hi, Hi: hi)))
                    {
                        var piece = ClipX(pts, atCut.Start, atCut.Dir, lo, gap.Lo);
                        if (piece.Count >= 3)
                            plan.Add(new PlanItem("cut", true, piece, 0, 2, null, null,
                                layers is not null && band.Index < layers.Count ? LayerSets.SubOf(m, layers[band.Index]) : null));
                        lo = Math.Max(lo, gap.Hi);
                    }
                }
        }
        return new ElementGeometry(parts, plan, new[] { Start(wall), End(wall) }, problems.Count > 0 ? problems : null);
    }

    private sealed class BoxClip
    {
        public Solid box;
        public WallCuts cut;

        internal Solid Clip(Solid c) => cut.booleans.Intersection(box, c, box.Tag);
    }

    private sealed class HeightRange
    {
        public double z1, z0;
        public WallCuts cut;

        internal bool CutterInRange((Openings.Placed O, Solid B) c)
            => c.O.Sill < z1 - 1e-9 && c.O.Sill + c.O.Height > z0 + 1e-9;

        internal bool LintelInRange((Lintel L, int S, Solid B) b)
            => b.L.Z0 < z1 - 1e-9 && b.L.Z1 > z0 + 1e-9;

        /// <summary>
        /// Same overlap rule as Cut: core cut heights are absolute and have the wall base cut.z
        /// removed.
        /// </summary>
        internal bool CoreCutInRange((double Bottom, double Top, Solid B) b)
            => b.Bottom - cut.z < z1 - 1e-9 && b.Top - cut.z > z0 + 1e-9;
    }

    private struct WallLocal
    {
        public (Entity, int, bool, Vec2, Vec2, double, double, (IReadOnlyList<Band>, Func<double, double>)) w;
    }

    private struct BandLocal
    {
        public Band b;
    }

    private struct RangeLocal
    {
        public (double, double) q;
        public (double, double) p;
    }

    private struct Edges
    {
        public IReadOnlyList<Vec2> Foot;
        public IReadOnlyList<Vec2> Head;
    }
}
