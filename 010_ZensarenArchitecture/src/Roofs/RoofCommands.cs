using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

public static partial class Roof
{
    /// <summary>The default sections, width by depth in metres: a wall plate 140/140, a ridge
    /// beam 140/200, a hip rafter 100/200 and a purlin 140/160.</summary>
    public static readonly (double Width, double Depth) WallPlate = (0.14, 0.14);
    /// <summary>
    /// Default sections, width by depth in metres, used where a roof's own section text cannot be
    /// read.
    /// </summary>
    public static readonly (double Width, double Depth) RidgeBeam = (0.14, 0.20);
    public static readonly (double W, double D) HipRafter = (0.10, 0.20);
    public static readonly (double Width, double Depth) Purlin = (0.14, 0.16);

    /// <summary>The sections offered for rafters and for beams: `WxH` in centimetres, or in
    /// millimetres with ` mm`.</summary>
    public static readonly string[] RafterSections =
        ["8x16", "10x16", "10x18", "10x20", "12x22", "45x95 mm", "45x120 mm", "45x145 mm", "45x170 mm",
         "45x195 mm", "45x220 mm", "45x245 mm", "70x220 mm"];

    /// <summary>
    /// Entries follow the format Section reads, so every offered section parses back to a cut.
    /// </summary>
    public static readonly string[] BeamSections =
        ["10x16", "10x18", "10x20", "12x22", "14x14", "14x16", "14x20", "16x24",
         "45x145 mm", "45x170 mm", "45x195 mm", "45x220 mm", "45x245 mm", "70x220 mm"];
    /// <summary>
    /// Only "collar" and "trusses" are kept by Scheme; any other value, "none" included, reads as
    /// rafters, while "none" also unframes the roof.
    /// </summary>
    public static readonly string[] Structures = ["rafters", "collar", "trusses", "none"];
    public static readonly string[] TimberGrades = ["C14", "C16", "C18", "C24", "C30", "GL24h", "GL28h", "GL30c"];
}
