using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>
/// The exact bodies of the studio's solids for IFC export, from <see cref="StudioModule.Exact"/>;
/// null for other elements and where no exact body fits the solid.
/// </summary>
internal sealed class StudioExactBodies : IIfcExactBodies
{
    public ExactBody? ExactOf(IModelView model, IServices services, Entity element, Solid body) =>
        element.Str("operation") is not null && StudioModule.Classes.Contains(element.Class)
            ? StudioModule.Exact(element, model, services, body).Body
            : null;
}
