using System.Collections.Generic;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>
/// A path, a retaining wall and a ditch are all built the same way: a set of
/// section parts along a chain. What differs is what the parts are.
/// </summary>
public interface ICorridorKind
{
    /// <summary>
    /// The name reported as the element's kind.
    /// </summary>
    string Kind { get; }
    bool Is(Entity e);

    /// <summary>The parts at one station, and how far design may reach either way.</summary>
    (IReadOnlyList<SectionPart> Parts, double Left, double Right) Section(IModelView m, Entity e, Chain c, double station);

    /// <summary>Its own hatching and fill; null = the defaults.</summary>
    string? MaterialOf(Entity e, string key) => null;

    /// <summary>Called after the element's corridor was changed.</summary>
    public void AfterChange(ICommandContext ctx, string? id) { }
}

/// <summary>
/// Starts empty, so Of returns null until kinds are assigned to All.
/// </summary>
public static class CorridorKinds
{
    /// <summary>
    /// The first kind whose Is matches wins, so the order of All settles overlaps.
    /// </summary>
    public static ICorridorKind? Of(Entity e)
    {
        foreach (var k in All)
            if (k.Is(e)) return k;
        return null;
    }

    /// <summary>The kinds known, tried in turn by Of.</summary>
    public static IReadOnlyList<ICorridorKind> All { get; set; } = System.Array.Empty<ICorridorKind>();
}
