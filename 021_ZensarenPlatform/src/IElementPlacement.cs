using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// How an element follows a change of placement (Move, Rotate, Mirror, Align): its own geometry and
/// what is written inside it besides the element itself.
/// </summary>
public interface IElementPlacement
{
    /// <summary>Whether this service carries a placement change to that element's own geometry.</summary>
    bool Handles(Entity e);

    /// <summary>Applies the motion to the element; <paramref name="moving"/> holds the ids moving with it.</summary>
    void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving);

    /// <summary>Writes a moved copy of the element and returns its id, or null when it writes none.</summary>
    public string? Copy(ICommandContext ctx, Entity e, Placement2D t)
    {
        // By default this writes no copy; implementations override it.
        return null;
    }

    /// <summary>Everything that follows when the element moves.</summary>
    public IEnumerable<string> Dependents(IModelView m, Entity e)
    {
        // By default nothing depends on the element.
        return System.Array.Empty<string>();
    }

    /// <summary>The attributes placing an element inside another after the motion, or null.</summary>
    public JsonObject? Carried(IModelView m, Entity e, Placement2D t)
    {
        return null;
    }
}

/// <summary>
/// How an element hosted by another follows a change of placement.
/// </summary>
public interface IHostedPlacement
{
    /// <summary>Whether this service moves that element.</summary>
    bool Handles(IModelView m, Entity e);

    /// <summary>Moves (or copies) the elements and returns the ids it replaced or wrote.</summary>
    IReadOnlyList<string> Transform(ICommandContext ctx, IReadOnlyList<Entity> elements, Placement2D t, bool copy);

    /// <summary>The id of the element's host, or null when it has none.</summary>
    public string? HostOf(IModelView m, Entity e)
    {
        return null;
    }
}

/// <summary>
/// Raises elements in height, either through an IElementRise service or by shifting their
/// elevation-offset attributes.
/// </summary>
public static class ElementRise
{
    /// <summary>Raises the element by <paramref name="dz"/> when it carries a height, else it is left alone.</summary>
    public static bool Lift(ICommandContext ctx, Entity e, double dz)
    {
        // a service that models the element's height on a class of its own is asked first, in
        // place of the length fallback (IElementRise).
        var custom = ctx.Services.All<IElementRise>().FirstOrDefault(r => r.Handles(e));
        // When a custom service handles the element, its result is returned as is and the
        // attribute fallback below is never used.
        if (custom != null) return custom.Lift(ctx, e, dz);
        if (e.Class == "IfcAnnotation") return false;   // never raised
        var keys = KeysOf(e, ctx.Describe(e.Class));
        // An element with no elevation key is reported as not lifted, and no revision is written
        // for it.
        if (keys.Count == 0) return false;
        var a = e.CloneAttrs();
        foreach (var k in keys)
            a[k] = System.Math.Round(((Json.Number(a[k]) ?? 0) + dz) * 1e6) / 1e6;
        ctx.Replace(e.With(null, a, null));
        return true;
    }

    /// <summary>The attribute keys the elevation lives under: the declared plane of the element, where it has one.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> KeysOf(Entity e, ClassDescriptor? c)
    {
        // Only editable length fields count as planes; read-only lengths are never shifted.
        var fields = c?.Fields.Where(f => f.Kind == "length" && !f.ReadOnly).Select(f => f.Key).ToHashSet()
            ?? new System.Collections.Generic.HashSet<string>();
        bool Used(string k) => fields.Contains(k) || Json.Number(e.Attrs[k]) != null;
        // Base and top offsets are shifted by the same amount, so the element's height is kept.
        var both = new[] { "baseOffset", "topOffset" }.Where(Used).ToList();   // both planes move together
        if (both.Count > 0) return both;
        // eaveOffset is checked before offset, so an element with both only has eaveOffset raised.
        foreach (var k in new[] { "eaveOffset", "offset" })   // else the first plane found
            if (Used(k)) return new[] { k };
        return System.Array.Empty<string>();
    }
}
