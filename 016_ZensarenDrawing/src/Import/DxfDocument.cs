using System.Collections.Generic;

namespace Zensaren.Drawing.Import;

/// <summary>
/// A DXF document reduced to what rendering needs: the drawable entities,
/// the INSERT/block structure, and the measurement unit the file declares.
/// </summary>
public sealed class DxfDocument
{
    /// <summary>
    /// Layer names match case-insensitively, so "Walls" and "WALLS" resolve to the same layer.
    /// </summary>
    public Dictionary<string, DxfLayer> Layers { get; } = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Pattern per line type: lengths of its dash/gap alternation.</summary>
    public Dictionary<string, double[]> LineTypes { get; } = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// INSERT references find their block whatever the case of the name.
    /// </summary>
    public Dictionary<string, DxfBlock> Blocks { get; } = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Entities in drawing space.</summary>
    public List<DxfEntity> Entities { get; } = [];

    /// <summary>$INSUNITS, the drawing's stated unit; 0 when unitless.</summary>
    public int Units { get; init; }

    /// <summary>Number of sections read.</summary>
    public int Sections { get; init; }

    /// <summary>Whether the run actually reached `0 EOF'.</summary>
    public bool Ended { get; init; }

    /// <summary>Metres per drawing unit; null when $INSUNITS is unset or
    /// unknown, the caller then guesses from the extent.</summary>
    public double? UnitFactor => DxfUnits.Factor(Units);

    /// <summary>$ACADVER as declared, e.g. "AC1024" (AutoCAD 2010).</summary>
    public string Version { get; init; } = "";
}
