namespace Zensaren.Drawing.Hatch;

/// <summary>
/// Paper spacing stays fixed on the printed sheet, while Model spacing scales with the drawing.
/// </summary>
public enum HatchUnits
{
    /// <summary>Pattern distances are measured on the paper.</summary>
    Paper,

    /// <summary>Pattern distances are measured in model units.</summary>
    Model,
}
