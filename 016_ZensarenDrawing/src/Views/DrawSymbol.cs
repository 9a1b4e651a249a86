using Zensaren.Geometry;

namespace Zensaren.Drawing.Views;

/// <summary>
/// One graphic symbol of a drawing member instance:
/// the rows of the symbol's own coordinate
/// space (mm, centered on the instance origin, x to the right, y up),
/// projected by the same pose its member instance is placed with — the
/// shared mapper flips y for the screen once, in one place.
/// </summary>
public sealed record DrawSymbol(
    IReadOnlyList<Vec2> Points,
    bool Closed,
    string Element,
    string Class,
    string Role,
    LineStyleSpec? Own = null)
{
    /// <summary>
    /// 3D symbol rows (a lead label's text chars): the drawing that owns
    /// this part lifts every row in the symbol's local plane by its
    /// rotation into that plane from the symbol plane's
    /// <see cref="Views.View.Frame"/>. Null for the 2D
    /// symbol forms.
    /// </summary>
    public IReadOnlyList<Vec3>? Points3 { get; init; }
}
