/*
 * Gives an IfcSlab its plan footprint and, unless it slopes, the vertical band its section spans,
 * returning null for other classes or slabs with no footprint.
 */
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Geometry;

namespace Zensaren.Architecture;
/// Slab footprint and elevation band. A sloped slab gets its footprint alone.
public sealed class SlabEnvelopes : IIfcEnvelopes {
    public IfcEnvelope EnvelopeOf(IModelView model, Entity element) {
        var footprint = element.Class is not "IfcSlab" ? null : Slabs.Envelope(element, model);
        if (footprint is null) return null;
        if (FloorSlopes.Has(element)) return new(footprint);
        var section = Slabs.Section(model, element);
        var z0 = section.Min(b => b.Item1);
        // The band is measured from the slab top, so with top 3.0 and section (-0.2, 0) it starts
        // at 2.8 with height 0.2.
        return new(footprint, Slabs.Top(model, element) + z0, section.Max(b => b.Item2) - z0);
    }
}
