using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>
/// The upgrade of older ramp solids. No older ramp form is held by this build's files, so
/// every project passes through unchanged.
/// </summary>
public sealed class RampSolidUpgrade : IProjectUpgrade
{
    public (IReadOnlyList<Entity> Entities, IReadOnlyList<Relation> Relations) Upgrade(
        IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations) => (entities, relations);
}
