using System.Text.Json.Serialization;
using Zensaren.Model;

namespace Zensaren.Architecture;

/// <summary>
/// A finish slab under an element. The authored data is just the material, the depth, and how far the
/// slab extends beyond the outline.
/// </summary>
public sealed record FinishSlab(
    string Material = "Reinforced concrete",
    double Thickness = 0.15,
    double Extend = 0.0);

/// <summary>
/// The plan-view finish hatch for the slab under this element. Mode is <c>"material"</c> (default;
/// respect the slab's material), <c>"own"</c> (use this element's own pattern/scale/angle/color), or
/// <c>"none"</c> (no hatch).
/// </summary>
public sealed record FinishHatch(
    string Mode = "material",
    string? Pattern = null,
    double Scale = 1.0,
    double Angle = 0.0,
    string? Color = null)
{
    /// <summary>
    /// The accepted Mode values, with "material" first to match the default. Mode is a plain
    /// string, so a value outside this list is not rejected when the record is built.
    /// </summary>
    public static readonly string[] Modes = { "material", "own", "none" };
}
