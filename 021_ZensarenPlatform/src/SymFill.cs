namespace Zensaren.Platform;

using Zensaren.Geometry;

/// <summary>A filled N-loop region: a 2D set (not a boundary single path), emitted as
/// <c>&lt;fill-rule&gt;</c> (nonzero) <c>&lt;polygon&gt;</c>. <paramref name="Loops"/>
/// are closed <em>given</em> point loops (first may repeat last); a multi-loop region (an outer loop
/// plus holes) fills > 1 loop under nonzero winding. Renderer-neutral scene geometry.</summary>
public sealed record SymFill(
    IReadOnlyList<IReadOnlyList<Vec2>> Loops,
    string Color,
    double Alpha = 1.0);
