using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>
/// Assigns structure types to their instances: a strip footing through the strip
/// footing rules, any other element by a plain type relation.
/// </summary>
public sealed class TypeAssigner : ITypeAssigner
{
    /// <summary>The type classes this assigner handles.</summary>
    public IReadOnlyCollection<string> TypeClasses { get; } =
        new[] { "IfcColumnType", "IfcBeamType", "IfcFootingType" };

    public void Assign(IEdit edit, IServices services, Entity element, Entity type)
    {
        // A strip footing's type is set through the strip footing rules.
        if (element.Class == "IfcFooting" && element.PredefinedType == "STRIP_FOOTING")
            StripFootings.SetType(edit, element, type);
        else edit.Relate("IfcRelDefinesByType", type.Id, element.Id);
    }
}
