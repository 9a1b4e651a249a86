using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

public static partial class Roof
{
    /// <summary>A roof with its placement settled: the roof itself, its plan outline and edge
    /// rules, and the level of its wall plate.</summary>
    public sealed record Resolved(
        Entity Roof,
        IReadOnlyList<Vec2> Outline,
        IReadOnlyList<EdgeRule> Rules,
        double PlateZ,
        IReadOnlyList<int>? EdgeOf = null)
    {
        /// <summary>
        /// Each parameter is redeclared as an init property so a `with` copy can replace it.
        /// </summary>
        public Entity Roof { get; init; } = Roof;
        public IReadOnlyList<Vec2> Outline { get; init; } = Outline;
        public IReadOnlyList<EdgeRule> Rules { get; init; } = Rules;
        public double PlateZ { get; init; } = PlateZ;
        public IReadOnlyList<int>? EdgeOf { get; init; } = EdgeOf;

        /// <summary>The solver's logical edge a plan-outline edge belongs to.</summary>
        public int LogicalEdge(int i) => EdgeOf is null || i < 0 || i >= EdgeOf.Count ? i : EdgeOf[i];

        /// <summary>
        /// Shape is read from the entity each time, so the flags follow any change to the roof.
        /// </summary>
        public bool Flat => Roof.Str("shape") == "flat";
        public bool Barrel => Roof.Str("shape") == "barrel";

        /// <summary>The barrel's eave-to-ridge height, where one is given.</summary>
        public double? Rise => Roof.NumOrNull("rise");
        public Mansard? Mansard => Roof.Str("shape") == "mansard"
            ? new Mansard(Roof.NumOrNull("upperPitch") ?? DefaultPitch,
                (Roof.NumOrNull("mansardInset") ?? 1) * Math.Tan((Roof.NumOrNull("pitch") ?? DefaultPitch) * Math.PI / 180))
            : null;

        /// <summary>
        /// Flat and barrel roofs have no framing, whatever `structure` says.
        /// </summary>
        public bool Framed => !Flat && !Barrel && Roof.Str("structure") != "none";
        public string Scheme => Roof.Str("structure") is "collar" or "trusses" ? Roof.Str("structure")! : "rafters";

        /// <summary>The roof's timber grade, C24 where none is given.</summary>
        public string Grade => Roof.Str("timberGrade") is { Length: > 0 } grade ? grade : "C24";

        /// <summary>
        /// A web defaults to the rafter's width and 95 mm deep.
        /// </summary>
        public (double Width, double Depth) Web => Section(Roof.Str("webSection"), (Rafter.Width, 0.095));
        public RoofCatalog.Covering Covering
        {
            get
            {
                var c = RoofCatalog.CoveringOf(Roof.Str("covering"));
                // A covering thickness of 1 mm or less, or none, keeps the catalogue's thickness.
                return Roof.NumOrNull("coveringThickness") is { } t && t > 0.001 ? c with { Thickness = t } : c;
            }
        }

        public (double Width, double Depth) Rafter => Section(Roof.Str("rafterSection"), (0.08, Deck));
        public (double Width, double Depth) WallPlateSection => Laid(Section(Roof.Str("plateSection"), WallPlate), Roof.Bool("plateFlat"));
        public (double Width, double Depth) RidgeBeamSection => Laid(Section(Roof.Str("ridgeSection"), RidgeBeam), Roof.Bool("ridgeFlat"));
        public (double Width, double Depth) PurlinSection => Laid(Section(Roof.Str("purlinSection"), Purlin), Roof.Bool("purlinFlat"));
        public (double Width, double Depth) CollarSection => Laid(Section(Roof.Str("collarSection"), Rafter), Roof.Bool("collarFlat"));
        /// <summary>
        /// A framed roof's planes start on top of the wall plate, so its depth lifts BaseZ.
        /// </summary>
        public double BaseZ => PlateZ + (Framed ? WallPlateSection.Depth : 0);
        public double DeckThickness
        {
            get
            {
                var t = Roof.NumOrNull("deckThickness");
                // A deck of 5 mm or less, or none, uses the 16 cm default.
                return t is > 0.005 ? t.Value : Roofs.Roof.Deck;
            }
        }

        /// <summary>The roof's layers, read from its `layers` attribute; empty for a roof
        /// without them.</summary>
        public IReadOnlyList<RoofLayer> Layers { get; } = Roofs.Roof.LayersOf(Roof);

        public bool HasLayers => Layers.Count > 0;

        /// <summary>Where a layered roof's first layer starts: on top of the rafters when
        /// framed.</summary>
        public double BaseLayerOffset => Framed ? Rafter.Depth : 0;

        /// <summary>The structure's depth above BaseZ: an unframed roof's deck, a framed roof's
        /// rafters and battens, or for a layered roof the rafters when framed and the layers
        /// stacked otherwise.</summary>
        public double StructureDepth => !HasLayers ? (Framed ? Rafter.Depth + Roofs.Roof.Battens : DeckThickness)
            : Framed ? Rafter.Depth
            : Layers.Sum(l => l.Thickness);

        /// <summary>The whole build-up's thickness: the structure and the covering, or the
        /// layers stacked on their base offset.</summary>
        public double Thickness => HasLayers ? BaseLayerOffset + Layers.Sum(l => l.Thickness)
            : StructureDepth + Covering.Thickness;
    }
}
