using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform.Coordination;

/// <summary>Circle or rectangle, matching what a modeller does to the source.</summary>
/// <param name="Clearance">Metres of clearance added to the source's size.</param>
public sealed record OpeningRequest(double Clearance, bool Round, CutOrder.MepCut Rule);

/// <summary>
/// Punches a duct or pipe through one wall. Resolved like every other service, so coordination
/// asks without knowing whose modeller answers.
/// </summary>
public interface IOpeningMaker
{
    /// <summary>
    /// The new void's key, or null when nothing was made.
    /// </summary>
    /// <param name="ctx">Recording edit.</param>
    /// <param name="through">Bodies that were passed, in no particular order.</param>
    string? Make(IEdit ctx, Entity host, IReadOnlyList<Solid> through, OpeningRequest r);

    /// <summary>Whether the opening was enlarged to fit.</summary>
    bool Enlarge(IEdit ctx, Entity host, Entity opening, IReadOnlyList<Solid> through, OpeningRequest r);

    /// <summary>
    /// Same as <see cref="Make"/>, from the numbers an opening actually has.
    /// </summary>
    /// <param name="edit">Recording edit.</param>
    /// <param name="host">Wall, floor or roof — whichever this model offers.</param>
    /// <param name="centre">Where to place the opening.</param>
    /// <param name="width">Across the host.</param>
    /// <param name="height">Up the wall.</param>
    /// <param name="round">Whether the opening is round.</param>
    /// <param name="along">Host-surface position, when known.</param>
    /// <returns>Null where nothing was made.</returns>
    string? MakeAt(IEdit edit, Entity host, Vec3 centre, double width, double height, bool round,
        Vec2? along = null) => null;
}
