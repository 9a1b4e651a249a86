/*
 * Upgrades a project by renaming rooms, returning a new entity list alongside the unchanged
 * relations.
 */
using System.Collections.Generic;
using System.Linq;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

public sealed class RoomNameUpgrade : IProjectUpgrade
{
    public (IReadOnlyList<Entity> Entities, IReadOnlyList<Relation> Relations) Upgrade(
        IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations)
    {
        // Only an IfcSpace still named "Room" with a non-blank function is renamed, to
        // Rooms.DefaultName of that function.
        return (entities.Select(e => e is { Class: "IfcSpace", Name: "Room" }
                && !string.IsNullOrWhiteSpace(e.Str("function"))
            ? e.With(name: Rooms.DefaultName(e.Str("function")))
            : e).ToList(), relations);
    }
}
