using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.SiteWorks.Formwork;

namespace Zensaren.SiteWorks;

/// <summary>What a beam's layout works from: its levels, span, end face and free stretches, with the
/// tests it puts the neighbouring bodies and slabs to.</summary>
internal sealed class LayoutContext
{
    public IServices services;
    public IModelView model;
    public double topZ, baseZ, spanLength;
    public List<Vec2> ends;
    public List<(double A, double B)> free;

    /// <summary>How far a point lies from each point of the start face: the widest is the beam's width.</summary>
    public IEnumerable<double> DistancesToEnds(Vec2 p) => ends.Select(q => (q - p).Length);

    /// <summary>A body that carries the beam: it stands under it and reaches up to its bottom.</summary>
    public bool IsBlockingBody(Body b) => b.Bottom < baseZ - 1e-6 && b.Top > baseZ - 0.01;

    /// <summary>A range in fractions of the span, as stations along it.</summary>
    public (double A, double B) ScaleRange((double A, double B) r) => (r.A * spanLength, r.B * spanLength);

    /// <summary>A slab's soffit and top faces; either is null where the slab has none.</summary>
    public (ElementFace?, ElementFace?) FindSlabFaces(Entity slab) =>
        (ElementFaces.Find(services, slab, model, "Soffit"), ElementFaces.Find(services, slab, model, "Top"));

    /// <summary>A slab that reaches into the beam's height, from its soffit to its top.</summary>
    public bool IsRelevantBody((Vec2[] Outline, double Z, double OtherZ) s) => s.Z < topZ - 1e-6 && s.OtherZ > baseZ + 1e-6;

    /// <summary>Another beam meeting this one's sides within its height.</summary>
    public bool IsBeamAcross(Body b) => b.Element.Class == "IfcBeam" && b.Top > baseZ + 1e-6 && b.Bottom < topZ - 1e-6;

    /// <summary>How much of the stations sa to sb is free.</summary>
    public double FreeOverlap(double sa, double sb) => free.Sum(f => Math.Max(0, Math.Min(f.B, sb) - Math.Max(f.A, sa)));

    /// <summary>A yoke serves a beam no deeper than the yoke.</summary>
    public bool FitsDepth(Yoke y) => topZ - baseZ <= y.Depth + 1e-9;
}
