namespace Zensaren.Platform;

using Zensaren.Geometry;

/// <summary>A single-line text element: the text string + its text font (Font name, Bold/Italic
/// flags, nominal <paramref name="Height"/>) + orientation <paramref name="Angle"/>, anchored by
/// <paramref name="Anchor"/> (L/C/R horizontal × T/M/B vertical) and <paramref name="Baseline"/>
/// (BL/C/T). Renderer-neutral scene geometry.</summary>
public sealed record SymText(
    Vec2 At,
    string Text,
    double Height,
    double Angle,
    string Anchor,
    string Baseline,
    bool Bold,
    string Font,
    bool Italic,
    string Color,
    double Alpha = 1.0);
