using System.Text.Json.Nodes;

namespace Zensaren.Architecture;

/// <summary>
/// The catalogue of outdoor shades set against a window opening: their kinds, each with its parameters and defaults,
/// the named styles built on them, and the names of the roles their parts play.
/// </summary>
public static partial class Sunshades
{
    // The overhang notches, shared by the kinds that project off a window's jambs and head: the side ones are measured out
    // from a jamb, the top one off the head, so negative means inset.
    static readonly ShadeParam[] OverWindow =
    [
        L("overhangLeft", "Past the left jamb", -1, 3), L("overhangRight", "Past the right jamb", -1, 3),
        L("gap", "Over the head", -0.5, 2),
    ];

    // The same notches across the opening (louvres and jalousies).
    static readonly ShadeParam[] AcrossWindow =
    [
        L("overhangLeft", "Past the left jamb", -1, 3), L("overhangRight", "Past the right jamb", -1, 3),
        L("below", "Below the sill", 0, 2), L("above", "Above the head", 0, 2),
        L("height", "Height (on a wall or free)", 0.1, 12),
    ];

    // The catalogue.
    public static readonly IReadOnlyList<ShadeKind> Kinds =
    [
        // A horizontal slab, solid, louvred or glass, tilted if wanted: a concrete or timber canopy, a tiled hood.
        new("canopy", "Canopy", "USERDEFINED", "Canopy", true,
            [
                L("projection", "Projection", 0.1, 6), L("thickness", "Thickness", 0.01, 0.6),
                A("tilt", "Tilt (falls outwards)", -30, 45),
                C("surface", "Surface", ["solid", "louvred", "glass"]),
                L("bladeWidth", "Blade width", 0.02, 0.5, ("surface", ["louvred"])),
                L("bladeSpacing", "Blade spacing", 0.03, 1, ("surface", ["louvred"])),
                A("bladeAngle", "Blade angle", -80, 80, ("surface", ["louvred"])),
                L("frameWidth", "Frame width", 0.02, 0.3, ("surface", ["louvred"])),
                L("fascia", "Fascia below the front", 0, 0.8, ("surface", ["solid", "louvred"])),
                C("supports", "Supports", ["none", "brackets", "tieRods", "posts"]),
                L("supportSpacing", "Support spacing", 0.3, 6, ("supports", ["brackets", "tieRods", "posts"])),
                .. OverWindow, M("material", "Material"), M("supportMaterial", "Supports' material", ("supports", ["brackets", "tieRods", "posts"])),
                M("glassMaterial", "Glass", ("surface", ["glass"])),
            ],
            D(("projection", 0.9), ("thickness", 0.12), ("tilt", 0), ("surface", "solid"),
              ("bladeWidth", 0.1), ("bladeSpacing", 0.15), ("bladeAngle", 0), ("frameWidth", 0.06), ("fascia", 0),
              ("supports", "none"), ("supportSpacing", 1.5),
              ("overhangLeft", 0.15), ("overhangRight", 0.15), ("gap", 0.15),
              ("material", "Concrete"), ("supportMaterial", "Steel black"), ("glassMaterial", "Glass"))),

        // Vertical fins spaced across the opening, turned to an angle off the wall's normal.
        new("fins", "Vertical fins", "USERDEFINED", "Fins", false,
            [
                L("projection", "Fin depth", 0.05, 2), L("thickness", "Fin thickness", 0.01, 0.4),
                L("spacing", "Spacing", 0.1, 4),
                A("angle", "Angle to the wall's normal", -75, 75),
                L("standoff", "Off the wall", 0, 1),
                B("rails", "Rails top and bottom"),
                .. AcrossWindow, M("material", "Material"), M("supportMaterial", "Rails' material", ("rails", ["true"])),
            ],
            D(("projection", 0.35), ("thickness", 0.05), ("spacing", 0.6), ("angle", 0), ("standoff", 0),
              ("rails", false), ("overhangLeft", 0), ("overhangRight", 0), ("below", 0), ("above", 0), ("height", 2.4),
              ("material", "Aluminium anodised"), ("supportMaterial", "Aluminium anodised"))),

        // Horizontal blades across the opening, all turned to one angle.
        new("louvres", "Louvres (brise-soleil)", "LOUVER", null, false,
            [
                L("bladeDepth", "Blade depth", 0.03, 1), L("bladeThickness", "Blade thickness", 0.003, 0.2),
                L("spacing", "Spacing", 0.05, 1.5), A("angle", "Blade angle", -80, 80),
                C("profile", "Blade profile", ["flat", "aerofoil", "box"]),
                L("standoff", "Off the wall", 0, 1.5), B("endPlates", "End plates"),
                .. AcrossWindow, M("material", "Material"), M("supportMaterial", "End plates' material", ("endPlates", ["true"])),
            ],
            D(("bladeDepth", 0.2), ("bladeThickness", 0.03), ("spacing", 0.25), ("angle", 30), ("profile", "aerofoil"),
              ("standoff", 0.12), ("endPlates", true), ("overhangLeft", 0.1), ("overhangRight", 0.1), ("below", 0), ("above", 0.15),
              ("height", 1.6), ("material", "Aluminium anodised"), ("supportMaterial", "Aluminium anodised"))),

        // A grid of fins crossing: vertical fins and horizontal louvres at once, the classic solar screen over a wall or window.
        new("eggcrate", "Egg-crate", "USERDEFINED", "Egg-crate", false,
            [
                L("projection", "Depth", 0.05, 2), L("thickness", "Thickness", 0.01, 0.4),
                L("hSpacing", "Horizontal spacing", 0.1, 3), L("vSpacing", "Vertical spacing", 0.1, 3), L("standoff", "Off the wall", 0, 1),
                .. AcrossWindow, M("material", "Material"),
            ],
            D(("projection", 0.3), ("thickness", 0.04), ("hSpacing", 0.45), ("vSpacing", 0.5), ("standoff", 0),
              ("overhangLeft", 0.05), ("overhangRight", 0.05), ("below", 0), ("above", 0), ("height", 1.6), ("material", "Concrete"))),

        // A perforated plate over the window, on brackets standing it off the wall.
        new("screen", "Perforated screen", "USERDEFINED", "Screen", false,
            [
                L("thickness", "Thickness", 0.002, 0.1), L("standoff", "Off the wall", 0.02, 1.5),
                C("pattern", "Perforation", ["round", "square", "slots"]),
                L("holeSize", "Hole size", 0.005, 0.5), L("pitch", "Pitch", 0.01, 1), L("frameWidth", "Margin", 0, 0.5),
                .. AcrossWindow, M("material", "Material"), M("supportMaterial", "Brackets' material"),
            ],
            D(("thickness", 0.006), ("standoff", 0.12), ("pattern", "round"), ("holeSize", 0.05), ("pitch", 0.1), ("frameWidth", 0.06),
              ("overhangLeft", 0.1), ("overhangRight", 0.1), ("below", 0.1), ("above", 0.1), ("height", 2.4),
              ("material", "Corten steel"), ("supportMaterial", "Steel black"))),

        // A fabric: a projection, a slope and a valance, with a cassette over it and arms folding it out.
        new("awning", "Awning", "AWNING", null, true,
            [
                L("projection", "Projection", 0.2, 5), A("slope", "Slope", 0, 75), L("valance", "Valance", 0, 0.6),
                B("cassette", "Cassette"), B("arms", "Folding arms"),
                .. OverWindow, M("material", "Fabric"), M("supportMaterial", "Frame's material"),
            ],
            D(("projection", 1.2), ("slope", 20), ("valance", 0.2), ("cassette", true), ("arms", true),
              ("overhangLeft", 0.15), ("overhangRight", 0.15), ("gap", 0.25), ("material", "Awning fabric"), ("supportMaterial", "Aluminium grey"))),

        // Rafters on beams over the opening's top, with slats on them and posts to the floor if wanted.
        new("pergola", "Pergola", "USERDEFINED", "Pergola", true,
            [
                L("projection", "Projection", 0.5, 8), L("rafterSpacing", "Rafter spacing", 0.2, 3),
                L("rafterWidth", "Rafter width", 0.03, 0.4), L("rafterDepth", "Rafter depth", 0.05, 0.6),
                L("beamWidth", "Beam width", 0.05, 0.5), L("beamDepth", "Beam depth", 0.05, 0.8),
                B("slats", "Slats on top"), L("slatSpacing", "Slat spacing", 0.05, 1, ("slats", ["true"])),
                L("slatSize", "Slat size", 0.01, 0.2, ("slats", ["true"])),
                B("posts", "Posts to the floor"), L("postSize", "Post size", 0.05, 0.5, ("posts", ["true"])),
                .. OverWindow, M("material", "Material"), M("supportMaterial", "Ledger's material"),
            ],
            D(("projection", 2.5), ("rafterSpacing", 0.6), ("rafterWidth", 0.06), ("rafterDepth", 0.18),
              ("beamWidth", 0.12), ("beamDepth", 0.24), ("slats", true), ("slatSpacing", 0.2), ("slatSize", 0.04),
              ("posts", true), ("postSize", 0.12),
              ("overhangLeft", 0.3), ("overhangRight", 0.3), ("gap", 0.3),
              ("material", "Timber larch"), ("supportMaterial", "Steel black"))),

        // An external venetian blind: a head box over the window and a curtain of angled slats, lowered part or all of the way.
        new("jalousie", "External venetian blind", "JALOUSIE", null, false,
            [
                L("slatWidth", "Slat width", 0.02, 0.3), L("slatThickness", "Slat thickness", 0.001, 0.02),
                L("spacing", "Spacing", 0.02, 0.3), A("angle", "Slat angle", -80, 80),
                 N("lowered", "Lowered (0–1)", 0, 1),
                L("boxHeight", "Head box height", 0.05, 0.5), L("boxDepth", "Head box depth", 0.05, 0.5),
                B("rails", "Guide rails"), L("standoff", "Off the wall", 0, 0.5),
                .. AcrossWindow, M("material", "Material"),
            ],
            D(("slatWidth", 0.08), ("slatThickness", 0.004), ("spacing", 0.07), ("angle", 45), ("lowered", 1),
              ("boxHeight", 0.15), ("boxDepth", 0.14), ("rails", true), ("standoff", 0.03),
              ("overhangLeft", 0.03), ("overhangRight", 0.03), ("below", 0), ("above", 0), ("height", 1.5),
              ("material", "Aluminium grey"))),
    ];

    /// <summary>The catalogue's named variants, each a kind with some of its defaults overridden.</summary>
    public static readonly IReadOnlyList<(string Id, string Label, string Kind, JsonObject Spec)> Styles =
    [
        S("concrete-canopy", "Concrete canopy", "canopy",
            ("thickness", 0.15), ("projection", 0.9), ("material", "Concrete")),
        S("timber-canopy", "Timber canopy on brackets", "canopy",
            ("thickness", 0.1), ("projection", 1.0), ("material", "Timber larch"), ("supports", "brackets"), ("supportSpacing", 1.2)),
        S("glass-canopy", "Glass canopy on tie rods", "canopy",
            ("surface", "glass"), ("thickness", 0.02), ("projection", 1.1), ("tilt", 5), ("supports", "tieRods"), ("supportMaterial", "Stainless steel")),
        S("louvred-canopy", "Louvred canopy", "canopy",
            ("surface", "louvred"), ("projection", 1.2), ("thickness", 0.15), ("bladeAngle", 30),
            ("material", "Aluminium anodised"), ("supports", "tieRods")),
        S("tiled-hood", "Tiled hood on brackets", "canopy", ("tilt", 25), ("thickness", 0.12), ("projection", 0.7),
            ("material", "Clay roof tiles"), ("supports", "brackets"), ("supportMaterial", "Timber larch")),
        S("brise-soleil", "Brise-soleil", "louvres"),
        S("vertical-fins", "Vertical fins", "fins", ("projection", 0.4), ("spacing", 0.5)),
        S("concrete-egg-crate", "Concrete egg-crate", "eggcrate", ("thickness", 0.08), ("projection", 0.35)),
        S("corten-screen", "Perforated Corten screen", "screen"),
        S("fabric-awning", "Fabric awning", "awning"),
        S("timber-pergola", "Timber pergola", "pergola"),
        S("venetian-blind", "External venetian blind", "jalousie"),
    ];

    /// <summary>
    /// The display names of the roles a shade's parts play, by role key.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> RoleNames =
        new Dictionary<string, string> { ["main"] = "Body", ["support"] = "Supports", ["glass"] = "Glass" };
}
