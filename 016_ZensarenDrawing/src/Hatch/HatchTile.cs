using Zensaren.Geometry;

namespace Zensaren.Drawing.Hatch;

/// <summary>An arc of a tile's closed internal linework. <paramref name="Start"/>
/// and <paramref name="Sweep"/> are in degrees.</summary>
public readonly record struct TileArc(Vec2 C, double R, double Start, double Sweep)
{
    /// <summary>Whether the sweep covers the full circle (a circle primitive).</summary>
    public bool Whole => Math.Abs(Sweep) >= 359.999999999;
}

/// <summary>An ACAD pattern repeat unit: the rectangle every rendering algorithm is
/// expressed against, plus the internal linework that makes it self-consistent.</summary>
/// <param name="Width">X extent of the column, in true pattern units (model units
/// for a model pattern, millimetres for a drafting pattern).</param>
/// <param name="Height">Y extent of the row.</param>
/// <param name="Lines">Straight internal segments, endpoints within the rectangle.</param>
/// <param name="Arcs">Internal circular arcs.</param>
public sealed record HatchTile(double Width, double Height, IReadOnlyList<TileLine> Lines, IReadOnlyList<TileArc> Arcs)
{
    /// <summary>Whether the tile is marked whole (the <c>;%ZENSAREN-WHOLE</c> extension).</summary>
    public bool Whole { get; init; }

    /// <summary>
    /// Equality compares the linework element by element, so two tiles with the same geometry are
    /// equal even if their lists are different instances.
    /// </summary>
    public bool Equals(HatchTile? o) => o is not null
        && Width == o.Width && Height == o.Height && Whole == o.Whole
        && Lines.SequenceEqual(o.Lines) && Arcs.SequenceEqual(o.Arcs);

    /// <summary>
    /// The hash uses only list counts, never list contents, so it stays consistent with Equals:
    /// equal tiles always have equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Width, Height, Lines.Count, Arcs.Count, Whole);
}
