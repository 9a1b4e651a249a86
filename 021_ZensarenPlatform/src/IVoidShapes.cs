using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Supplies the solids that cut openings into element bodies.</summary>
public interface IVoidShapes
{
    /// <summary>The cutting solid of an opening.</summary>
    Solid Shape(Entity opening, IModelView model);

    /// <summary>Named solids that cut through an element; none by default.</summary>
    public IEnumerable<(string Name, Solid Shape)> Through(Entity element, IModelView model) => [];
}
