/*
 * Builds the attribute object for a new roof from a catalogue style and its plan outline. Any
 * setting the style leaves unset gets a fixed default, and keys that only one shape reads are
 * added only for that shape.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Architecture.Roofs;

public static partial class Roof
{
    /// <summary>A new roof's attributes from a style and an outline.</summary>
    public static JsonObject Attrs(RoofCatalog.Style s, IEnumerable<Vec2> contour)
    {
        // `snowGuards` is stored as the string "True" or "False", and the style's own setting wins
        // over its covering's. `purlins` is 1 only when the structure is unset or "rafters".
        var a = new JsonObject
        {
            ["contour"] = Slabs.ContourJson(contour),
            ["style"] = s.Id,
            ["shape"] = s.Shape,
            ["ridgeDirection"] = "auto",
            ["pitch"] = s.Pitch,
            ["overhang"] = s.Overhang,
            ["gableOverhang"] = s.GableOverhang,
            ["covering"] = s.Covering,
            ["coveringMaterial"] = s.Covering,
            ["gutterProfile"] = s.GutterProfile,
            ["gutterMaterial"] = s.GutterMaterial,
            ["snowGuards"] = (s.SnowGuards ?? (RoofCatalog.CoveringOf(s.Covering)).SnowGuards ? "True" : "False"),
            ["structure"] = s.Structure ?? "rafters",
            ["rafterSection"] = s.RafterSection ?? "8x16",
            ["rafterSpacing"] = s.RafterSpacing ?? 0.8,
            ["purlins"] = s.Structure is null or "rafters" ? 1 : 0,
            ["eaveOffset"] = 0.0,
            ["timberGrade"] = s.TimberGrade ?? "C24",
            ["rafterTail"] = "plumb",
            ["rafterSeat"] = "birdsmouth",
        };
        if (s.WebSection is not null) a["webSection"] = s.WebSection;
        if (s.GutterColor.Length > 0) a["gutterColor"] = s.GutterColor;
        if (s.Shape == "mansard")
        {
            a["upperPitch"] = s.UpperPitch;
            a["mansardInset"] = s.MansardInset;
        }
        // The rise is the span times the style's rise ratio, rounded to the millimetre: an 8 m
        // span at 0.25 gives 2.0. Where the outline makes no barrel, no rise is written.
        if (s.Shape == "barrel" && BarrelSpan([.. contour]) is { } bspan)
            a["rise"] = Math.Round(bspan * s.BarrelRise, 3);   // eave-to-ridge height
        return a;
    }
}
