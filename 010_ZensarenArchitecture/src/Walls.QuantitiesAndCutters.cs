using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static System.Math;

namespace Zensaren.Architecture;

public static partial class Walls
{
    public sealed partial record ExtentFrame;

    /// <summary>
    /// A wall's quantities: its length, height and thickness, its side areas and volumes, gross over
    /// its whole section and net as built; then one set for each layer as built, and one for each
    /// zone of its core.
    /// </summary>
    public static IEnumerable<QuantitySet> Quantities(Entity wall, ElementGeometry g, IModelView m)
    {
        if (g == null || g.Parts.Count == 0) yield break;
        var bands = SectionPlumb(m, wall);
        var thickness = bands.Max(b => b.To) - bands.Min(b => b.From);
        var length = PathCurve.Of(wall).Length;
        var height = HeightOf(m, wall);
        // The wall's own parts: its layers and zones, not the lintels and linings it carries.
        var own = g.Parts.Where(p => p.Key is { } k && (k.StartsWith("layer:", StringComparison.Ordinal) || k.StartsWith("zone:", StringComparison.Ordinal))).ToList();
        var net = own.Sum(p => Measure.Volume(p.Solid));
        yield return new QuantitySet("Qto_WallBaseQuantities",
        [
            new("Length", length, "LENGTH"),
            new("Height", height, "LENGTH"),
            new("Width", thickness, "LENGTH"),
            new("GrossSideArea", length * height, "AREA", "Gross side area"),
            new("NetSideArea", thickness > 0 ? net / thickness : 0, "AREA", "Net side area"),
            new("GrossVolume", length * height * thickness, "VOLUME", "Gross volume"),
            new("NetVolume", net, "VOLUME", "Net volume"),
        ]);
        foreach (var b in bands)
        {
            var width = b.To - b.From;
            var volume = own.Where(p => p.Key == $"layer:{b.Index}").Sum(p => Measure.Volume(p.Solid));
            // A layer whose parts were all cut away, or that lies in zones, reports no set of its own.
            if (width <= 1e-9 || volume <= 0) continue;
            yield return new QuantitySet("Zensaren_WallLayerQuantities",
            [
                new("Width", width, "LENGTH"),
                new("NetSideArea", volume / width, "AREA", "Net side area"),
                new("NetVolume", volume, "VOLUME", "Net volume"),
            ], $"layer:{b.Index}", b.Name, b.Material);
        }
        if (TypeOf(m, wall.Id) is not { } type || bands.FirstOrDefault(b => b.Core) is not { Core: true } core) yield break;
        foreach (var zb in WallZones.Bands(WallZones.Of(type), height))
        {
            var volume = own.Where(p => p.Key == "zone:" + zb.Zone.Key).Sum(p => Measure.Volume(p.Solid));
            yield return WallZones.Quantities(zb.Zone, zb.Z0, zb.Z1, length, core.To - core.From, volume);
        }
    }

    readonly record struct Cutter(Vec2 Point, Vec2 Dir);

    readonly record struct Crossing(Cutter A, Cutter B, double Z0, double Z1)
    {
        public bool Whole => double.IsNegativeInfinity(Z0) && double.IsPositiveInfinity(Z1);
        /// <summary>
        /// The 1e-9 slack accepts heights that land on a bound after rounding.
        /// </summary>
        public bool At(double z) => z >= Z0 - 1e-9 && z <= Z1 + 1e-9;
        public (Cutter, Cutter) Lines => (A, B);
    }

    /// A corner end's edges: the bounds of its core and the band edges lying
    /// beyond the core on either side, each list starting at the core.
    sealed class CornerEdges
    {
        public readonly double CoreLo;
        public readonly double CoreHi;
        public readonly List<double> Outer;
        public readonly List<double> Inner;

        /// The height here that matches one of the other end's edges; a height
        /// on none of its edges is interpolated between the two core bounds.
        public double Partner(CornerEdges mine, double y) {
            int i;
            if ((i = mine.Outer.FindIndex(e => Abs(e - y) < 1e-9)) >= 0)
                return Outer[Min(i, Outer.Count - 1)];
            if ((i = mine.Inner.FindIndex(e => Abs(e - y) < 1e-9)) >= 0)
                return Inner[Min(i, Inner.Count - 1)];
            // A height on no listed edge is mapped linearly: with mine's core at 0..200 and this
            // end's at 10..250, y = 100 gives t = 0.5 and returns 130.
            var t = (y - mine.Outer[0]) / (mine.Inner[0] - mine.Outer[0]);
            return Outer[0] + (Inner[0] - Outer[0]) * t;
        }

        public CornerEdges(IReadOnlyList<Band> bands, int inner) {
            var core = bands.Where(b => b.Core && b.To - b.From > 1e-12).ToList();
            // The thickest band then serves as core, so CoreLo and CoreHi always exist; an empty
            // band list throws here.
            if (core.Count == 0)   // no bare concrete — the deepest band stands
                core = [bands.OrderByDescending(b => b.To - b.From).First()];
            CoreLo = core.Min(b => b.From);
            CoreHi = core.Max(b => b.To);
            var edges = bands.SelectMany(b => new[] { b.From, b.To }).Distinct().ToList();
            // Each list starts at its core bound and runs outward, so index 0 pairs the core
            // bounds of both ends.
            var outer = edges.Where(y => y < CoreLo - 1e-9).OrderByDescending(y => y)
                             .Prepend(CoreLo).ToList();
            var innerE = edges.Where(y => y > CoreHi + 1e-9).OrderBy(y => y)
                              .Prepend(CoreHi).ToList();
            (Outer, Inner) = inner <= 0 ? (innerE, outer) : (outer, innerE);
        }
    }
}
