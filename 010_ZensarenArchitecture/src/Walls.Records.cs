using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using System;
using System.Collections.Generic;

namespace Zensaren.Architecture;

/// <summary>Walls built on Platform.</summary>
public static partial class Walls
{
    /// <summary>One material band in a wall layout.
    /// Core marks the structural span. A plain wall is one band, core; a double wall is several,
    /// each with its own material.</summary>
    public readonly partial record struct Band
    {
        private readonly IReadOnlyList<LayerPart>? parts = Parts;
        private readonly int rank = Rank;
        private readonly bool extendDown = ExtendDown;
        private readonly bool extendUp = ExtendUp;

        /// <summary>
        /// Parts is nullable, so readers must handle a band that carries no layer parts.
        /// </summary>
        public IReadOnlyList<LayerPart>? Parts { get => parts; init => parts = value; }

        /// <summary>
        /// Rank has no range check here; any int is accepted on init.
        /// </summary>
        public int Rank { get => rank; init => rank = value; }

        /// <summary>
        /// ExtendDown and ExtendUp are independent flags, so a band may extend both ways or
        /// neither.
        /// </summary>
        public bool ExtendDown { get => extendDown; init => extendDown = value; }

        public bool ExtendUp { get => extendUp; init => extendUp = value; }

        /// <summary>
        /// The order of these out parameters is the positional pattern order; reordering it
        /// silently changes what each slot binds to in any deconstruction.
        /// </summary>
        public void Deconstruct(out double From, out double To, out string Material, out string Name, out bool Core,
            out int Index, out double? Z0, out double? Z1, out IReadOnlyList<LayerPart>? Parts,
            out int Rank, out bool ExtendDown, out bool ExtendUp)
        {
            // Each value is read through its property, so the deconstructed values match what the
            // accessors return.
            From = this.From;
            To = this.To;
            Material = this.Material;
            Name = this.Name;
            Core = this.Core;
            Index = this.Index;
            Z0 = this.Z0;
            Z1 = this.Z1;
            Parts = this.Parts;
            Rank = this.Rank;
            ExtendDown = this.ExtendDown;
            ExtendUp = this.ExtendUp;
        }
    }

    /// <summary>A wall laid out along its location line: start, end, direction, length, base height and height,
    /// its bands, and a function turning a band into that band's footprint polylines.</summary>
    public sealed record Layout(Vec2 Start, Vec2 End, Vec2 Dir, double Length, double Z, double Height,
        IReadOnlyList<Band> Bands, Func<Band, List<IReadOnlyList<Vec2>>> Footprints,
        Func<int, Band, bool, double>? BaseReach = null);

    /// <summary>A band extension at a slab: the slab, the band, the solid grown for it, and whether it grows down.</summary>
    public sealed record Extension(string Slab, Band Band, Solid Solid, bool Down);

    /// <summary>A wall's extent frame: the axis, the band end function, the bands, base height and height,
    /// the built length, the zones, the footprints per band, the roof line and the above-roof probe.</summary>
    public sealed partial record ExtentFrame(PathCurve Axis, Func<int, Band, bool, double> EndAt,
        IReadOnlyList<Band> Bands, double Z, double Height, double Built,
        IReadOnlyList<ZoneBand> Zones, Func<Band, List<IReadOnlyList<Vec2>>> Footprints,
        List<(double, double)> RoofLine, Func<double, List<Solid>> AboveRoof);
}
