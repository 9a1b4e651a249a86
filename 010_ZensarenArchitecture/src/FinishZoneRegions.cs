using Zensaren.Geometry;

namespace Zensaren.Architecture;

public static partial class FinishZones
{
    /// <summary>Lengths in face coordinates closer than this are one (m).</summary>
    const double Tol = 1e-6;

    /// <summary>A region of a face: its loop in face coordinates, its area and a point inside it.</summary>
    public sealed record Region(List<Vec2> Loop, double Area, Vec2 Inside);
}

/// <summary>What one layer of a finish zone measured: its place in the stack, material and thickness,
/// the zone's gross and net areas, and the layer's own volume.</summary>
public sealed record ZoneMeasure(int Layer, string Material, double Thickness, double Gross, double Net, double Volume);
