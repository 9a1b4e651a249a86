/*
 * Declares lookups that read alignments, railway parts, linear placements, standard property sets
 * and material layers from a model view, plus records for layer and property results.
 */
using System.Collections.Generic;
using Zensaren.Alignments;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

public interface IIfcAlignments
{
    IEnumerable<IfcAlignmentData> Alignments(IModelView model);

    string RailwayPartOf(IModelView model, Entity element);

    /// <summary>
    /// The default returns null, so implementations without linear placement need not override it,
    /// and callers must check for null.
    /// </summary>
    IfcLinearPlacementData LinearPlacementOf(IModelView model, Entity element) => null;

    IEnumerable<IfcStandardSet> StandardSets(IModelView model, Entity element, GeometryPart part)
        => System.Array.Empty<IfcStandardSet>();
}

public interface IIfcLayerSets
{
    IfcLayerSet ElementLayers(IModelView model, Entity element);

    IfcLayerSet TypeLayers(IModelView model, Entity type) => null;
}

public sealed record IfcLayer(string Material, double Thickness, string Name = null,
    string Note = null, string Category = null);

public sealed record IfcLayerSet(string Name, IReadOnlyList<IfcLayer> Layers,
    string Direction = "AXIS3", bool Negative = false, double Offset = 0);

public sealed record IfcStandardProperty(string Name, string Measure,
    object Value, string Description = null);
