using System.Collections.Generic;
using Zensaren.Geometry;

namespace Zensaren.Drawing.Import;

/// <summary>
/// HATCH entity. <paramref name="Loops"/> is one polygon per outline; holes share the fill with
/// the outer loop. Non-solid patterns also carry their line definitions so the hatch can be redrawn.
/// </summary>
public sealed record DxfHatch(string Pattern, bool Solid, double Scale, double AngleDeg,
    List<Vec2[]> Loops, List<DxfPatternLine> Definition) : DxfEntity;
