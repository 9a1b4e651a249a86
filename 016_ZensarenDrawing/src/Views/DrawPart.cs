using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

/// <summary>
/// One solid's worth of the picture, carrying the naming of its source
/// element — a picture is never a flat soup of lines, it remembers
/// the model entity each of its parts came from.
/// </summary>
public sealed record DrawPart(
    Solid Solid,
    string Element,
    string Class,
    string? Key = null,
    string? Material = null,
    bool CutInPlan = false)
{
    /// <summary>
    /// Init-only and outside the positional list, so it defaults to false unless set in an object
    /// initializer or a with-expression.
    /// </summary>
    public bool BySilhouette { get; init; }

    public bool Smooth { get; init; }
}
