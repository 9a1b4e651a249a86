using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>The IfcFooting path service, with its frames read by StripFootings.</summary>
internal sealed class FootingPaths : IPathElements
{
    /// <summary>
    /// Only the exact class name counts; the comparison is ordinal and case-sensitive.
    /// </summary>
    public bool IsPath(string ifcClass) => ifcClass == "IfcFooting";

    /// <summary>
    /// The frame comes from StripFootings whatever the footing's kind, so pads get their frame by
    /// the same rule.
    /// </summary>
    public JoinWall FrameOf(Entity entity, IModelView model)
        => StripFootings.Frame(entity, model);

    public static readonly FootingPaths Instance = new();
}

/// <summary>The IFC swept body of a footing, as StripFootings reads it.</summary>
internal sealed class FootingIfcBodies : IIfcSweptBodies
{
    public IfcSweptBody? BodyOf(IModelView model, Entity element)
        => StripFootings.IfcBody(model, element);
}
