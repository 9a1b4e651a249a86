/*
 * Immutable record grouping string settings, a size and an optional color, compared by value.
 */
namespace Zensaren.Drawing;

/// <summary>
/// Omitting Color leaves it null.
/// </summary>
public sealed record AxisStyle(
	string Id,
	string Name,
	string TextStyle,
	string Bubble,
	string Ends,
	double Size,
	string LineType,
	string FirstLabel,
	string? Color = null);
