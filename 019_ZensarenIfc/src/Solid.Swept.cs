using Zensaren.Geometry;

namespace Zensaren.Ifc;

public sealed partial class IfcModel
{
    public sealed partial record Product
    {
        /// <summary>
        /// Position of the placed product, set once at creation.
        /// </summary>
        public Vec3 At { get; init; } = At;
    }

    /// <summary>Line, pattern, fill and text height of a 2-D style; whatever is unset falls back to the style beneath.</summary>
    private sealed record Style2d(string? Line, string? Pattern, string? Fill, double? TextHeight)
    {
        /// <summary>
        /// Fields set here win and only null fields take the layer beneath; a null under returns
        /// this instance unchanged, so stacking calls resolves top layer first.
        /// </summary>
        public Style2d Over(Style2d? under) =>
            under is null ? this : new Style2d(Line ?? under.Line, Pattern ?? under.Pattern, Fill ?? under.Fill, TextHeight ?? under.TextHeight);
    }

    /// <summary>A measured value as written, with its dimension and an optional unit scale.</summary>
    private readonly record struct RawValue(double Value, string Dimension, double? Scale);
}
