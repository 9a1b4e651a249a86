namespace Zensaren.Studio;

/// <summary>
/// Free-form elements beside the studio's solids. SubD solids declare themselves in the
/// solid classes (<see cref="StudioModule.Words"/>), so no further class is offered.
/// </summary>
public static class FreeForm
{
    /// <summary>The classes free forms add to the studio's offered vocabulary.</summary>
    public static readonly string[] OffersClasses = [];
}
