using Zensaren.Geometry;
using Zensaren.Model;
using System.Collections.Generic;


namespace Zensaren.Drawing.Views;

/// <summary>
/// Style and Own are optional and stay null when omitted.
/// </summary>
public sealed record DLine(Vec2 A, Vec2 B, string Role, string Element,
                           string Class, LineStyleSpec? Style = null, LineStyleSpec? Own = null);

/// <summary>
/// Record equality compares Loops by reference, so fills with identical points are unequal unless
/// they share one list.
/// </summary>
public sealed record DFill(IReadOnlyList<Vec2[]> Loops, string Element, string Class, string Color);

/// <summary>
/// Height may be null.
/// </summary>
public sealed record DText(Vec2 At, string Text, double? Height,
                           double Angle, string Element, string Class, string Color);
/// Polygon made of one or more loops. Unlike DFill it carries the
/// identifying Key and the Material name.
public sealed record DPolygon(IReadOnlyList<Vec2[]> Loops, string Element, string Class,
                              string Key, string Material);
