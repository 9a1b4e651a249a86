using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.SiteWorks.Formwork;

namespace Zensaren.SiteWorks;

/// <summary>What a slab's layout works from: the slab, its spec and levels, the layout axes and the
/// support props stand on, with the tests and placings the layout applies to each piece.</summary>
internal sealed class PropPlanner
{
    public IServices services;
    public IModelView model;
    public Entity slab;
    public SlabSpec spec;
    public double topLevelZ, levelZ, thickness, under;
    public Vec2[] outline;
    public Vec2 uAxis, vAxis;
    public Support support;

    /// <summary>A spacing row serves a slab no thicker than the row.</summary>
    public bool ThicknessFits(Row row) => thickness <= row.Thickness + 1e-9;

    /// <summary>A body passes through the soffit's level: it stands under the slab or hangs below it.</summary>
    public bool SpansLevel(Body b) => b.Bottom < levelZ - 1e-6 && b.Top > levelZ - 0.01;

    /// <summary>The outline's edge from corner i to the next.</summary>
    public Vec2 EdgeVector(int i) => outline[(i + 1) % outline.Length] - outline[i];

    public double ProjectOnU(Vec2 p) => Vec2.Dot(p, uAxis);
    public double ProjectOnV(Vec2 p) => Vec2.Dot(p, vAxis);

    /// <summary>The plan point at x along the layout direction and y across it.</summary>
    public Vec2 PointAt2(double x, double y) => uAxis * x + vAxis * y;

    /// <summary>A prop at a point, from what it stands on up to the underside of the build-up, sized to its length.</summary>
    public Prop PlaceProp(Vec2 p)
    {
        var ground = support.At(p, under);
        return new Prop(p, ground, under, PropFor(spec.Props, under - ground));
    }

    public bool IsNotSlab(Entity e) => e.Id != slab.Id;
    public ElementFace? FindTopFace(Entity e) => ElementFaces.Find(services, e, model, "Top");

    /// <summary>Another slab's top at this slab's top level closes an edge.</summary>
    public bool IsAtTopLevel(ElementFace f) => Math.Abs(f.Outline[0].Z - topLevelZ) < 0.01;

    /// <summary>The stock lengths a primary is cut from.</summary>
    public IEnumerable<double> CoverLengths(Member m) => LayoutHelpers.Cover(m.Length, spec.Lengths);

    /// <summary>The stock lengths a secondary is cut from, as a primary's.</summary>
    public IEnumerable<double> CoverLengthsAlt(Member m) => CoverLengths(m);
}
