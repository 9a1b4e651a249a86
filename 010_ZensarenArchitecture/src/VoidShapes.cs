/*
 * Finds the solid an opening cuts from its host, chosen by the host's class, and the leaned
 * cutters of the openings running through a wall.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Which opening cuts what: the solids behind the plan's void marks.</summary>
internal sealed class VoidShapes : IVoidShapes
{
    public Solid? Shape(Entity opening, IModelView m)
    {
        // An opening that voids no element, or whose host is neither a wall nor a slab, yields no
        // shape.
        Entity? host = m.RelatingOf(opening.Id, "IfcRelVoidsElement");
        if (host is null) return null;
        return host.Class switch
        {
            "IfcWall" => Openings.CutterIn(m, host, Openings.Place(m, opening)),
            "IfcSlab" => Slabs.OpeningSolid(m, host, opening),
            _ => null
        };
    }

    public IEnumerable<(string Name, Solid Shape)> Through(Entity element, IModelView m)
    {
        if (element.Class != "IfcWall") yield break;
        foreach ((Openings.Placed p, _) in ThroughOpenings.Into(m, element))
        {
            // Each cutter is leaned with the wall and named by its opening's id; a null lean skips
            // that opening.
            Solid? leaned = WallLean.Leaned(m, element, Openings.Cutter(Openings.FrameOf(m, element), p));
            if (leaned is not null) yield return (p.Opening.Id, leaned);
        }
    }
}
