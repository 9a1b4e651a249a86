namespace Zensaren.Drawing;

/// <summary>How a drawing's framed element draws: the leader to it and the inset around it. The standard owns
/// who draws these and with what; the property owns the exception. <see cref="Weight"/> is millimetres on
/// paper; <see cref="Color"/> is a display colour; <see cref="LineType"/> names one of the style book's line types.</summary>
public sealed record FrameLine(double? Weight = null, string? Color = null, string? LineType = null);
