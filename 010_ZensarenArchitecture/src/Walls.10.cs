using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

public static partial class Walls
{
    private sealed partial class akh
    {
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

    private sealed class BoxClip
    {
        public Solid box;
        public akh cut;

        internal Solid Clip(Solid c) => cut.booleans.Intersection(box, c, box.Tag);
    }

    private sealed class HeightRange
    {
        public double z1, z0;
        public akh cut;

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
