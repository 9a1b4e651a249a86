/*
 * Holds a fixed, in-memory catalogue of roof coverings, shapes, gutter options and named roof
 * styles, with lookups by string id. A style names its covering by the covering's Id string, and
 * its shape, gutter profile and gutter material by ids found in the matching arrays. Every style
 * in the list uses ids that are present there, so a lookup on them finds an exact match.
 * CoveringOf and StyleOf handle a missing id differently: the first falls back to a default
 * covering, the second returns null.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zensaren.Architecture.Roofs;

public static class RoofCatalog
{
    /// <summary>
    /// A roofing material. Styles refer to it by Id, and matching is exact and case-sensitive, so
    /// renaming an Id means changing every style that uses it. The catalogue itself does not
    /// compare a style's Pitch with the MinPitch of its covering.
    /// </summary>
    public sealed record Covering(string Id, double Thickness, string Color, double MinPitch, bool SnowGuards);
    /// <summary>
    /// The order matters, because CoveringOf falls back to the first entry. Each Id appears only
    /// once, so a lookup by Id has a single possible result.
    /// </summary>
    public static readonly IReadOnlyList<Covering> Coverings =
    [
        new Covering("Clay tile",       0.05, "#b0563d", 22, true),
        new Covering("Concrete tile",   0.05, "#7a5f52", 22, true),
        new Covering("Metal sheet",     0.03, "#3c4247",  8, true),
        new Covering("Timber shingle",  0.04, "#8a6a48", 30, false),
        new Covering("Bitumen shingle", 0.03, "#4d4a47", 15, true),
        new Covering("Slate",           0.04, "#4b5058", 22, true),
        new Covering("Thatch",          0.30, "#b89c63", 40, false),
        new Covering("Green roof",      0.20, "#6f8f4f", 1,  false),
        new Covering("Bitumen membrane",0.02, "#3d3d3d", 1,  false),
    ];
    /// <summary>
    /// This is a linear search that returns the first covering whose Id equals the given one. An
    /// unknown, misspelt or null id gives "Clay tile", the first entry, and never null. For
    /// example, "metal sheet" in lower case does not equal "Metal sheet", so it also returns Clay
    /// tile.
    /// </summary>
    public static Covering CoveringOf(string id) => Coverings.FirstOrDefault(c => c.Id == id) ?? Coverings[0];

    /// <summary>
    /// These are shape ids, and ShapeLabels holds their display names at the same index. Every
    /// Shape value in Styles is one of these six.
    /// </summary>
    public static readonly string[] Shapes = { "hip", "gable", "shed", "mansard", "barrel", "flat" };
    /// <summary>
    /// This array is aligned by index with Shapes. Both must be reordered or extended together, or
    /// a shape will show another shape's label.
    /// </summary>
    public static readonly string[] ShapeLabels = { "Hip", "Gable", "Shed", "Mansard", "Barrel", "Flat" };
    /// <summary>
    /// These are gutter profile ids, aligned by index with GutterProfileLabels. Styles without
    /// gutters use "none".
    /// </summary>
    public static readonly string[] GutterProfiles = { "half_round", "box", "none" };
    public static readonly string[] GutterProfileLabels = { "Half-round", "Box", "No gutters" };
    /// <summary>
    /// These are gutter material ids, aligned by index with GutterMaterialLabels. In the listed
    /// styles, only those using "painted" give a non-empty GutterColor. The rest leave it as "".
    /// </summary>
    public static readonly string[] GutterMaterials = { "galvanized", "painted", "copper", "zinc_titanium" };
    public static readonly string[] GutterMaterialLabels = { "Galvanized", "Painted", "Copper", "Zinc-titanium" };

    /// <summary>
    /// A named roof preset. The positional parameters up to GutterColor carry no default in a call,
    /// so callers pass them in order. The Thai entries go on positionally into GableOverhang and
    /// SnowGuards without naming them, so reordering these parameters would silently move their
    /// values. SnowGuards defaults to null, and only alpine_chalet and the Thai styles set it.
    /// UpperPitch and MansardInset are set away from their defaults only by classic_mansard.
    /// BarrelRise is never overridden. The optional timber fields stay null unless a style gives a
    /// structural specification.
    /// </summary>
    public sealed record Style(string Id, string Label, string Family, string Region,
        string Shape, double Pitch, double Overhang, string Covering,
        string GutterProfile = "half_round", string GutterMaterial = "galvanized",
        string GutterColor = "", double GableOverhang = 0.30, bool? SnowGuards = null,
        string Description = "",
        double UpperPitch = 30, double MansardInset = 1.0, double BarrelRise = 0.30,
        // Timber specification.
        string? Structure = null, string? RafterSection = null, double? RafterSpacing = null,
        string? WebSection = null, string? TimberGrade = null);

    /// <summary>
    /// This is the full list of presets, grouped by the section comments. Ids are unique across the
    /// list. Family and Region are free text, not checked against any list, and the Thai entries
    /// use Thai text for both.
    /// </summary>
    public static readonly IReadOnlyList<Style> Styles =
    [
        // ------------------- Romania -------------------
        new Style("traditional_campie", "Plains traditional", "traditional", "Romania",
            "hip", 28, 0.6, "Clay tile", "half_round", "galvanized", "",
            Description: "A low hip roof, wide eaves over the porch."),
        new Style("traditional_maramures", "Maramureș traditional", "traditional", "Romania",
            "hip", 50, 0.7, "Timber shingle", "half_round", "painted", "#4A3426",
            Description: "A tall, steep shingle roof that dominates the house."),
        new Style("traditional_bucovina", "Bukovina traditional", "traditional", "Romania",
            "hip", 42, 0.7, "Timber shingle", "half_round", "painted", "#4A3426",
            Description: ""),
        new Style("traditional_bucovina_modern", "Bukovina modern", "traditional", "Romania",
            "hip", 42, 0.6, "Bitumen shingle", "half_round", "painted", "#2E3236",
            Description: ""),
        new Style("traditional_dobrogea", "Dobruja traditional", "traditional", "Romania",
            "hip", 25, 0.5, "Clay tile", "half_round", "galvanized", "",
            Description: "A low pitch on a low, sunny house."),
        new Style("traditional_moldova", "Moldavian traditional", "traditional", "Romania",
            "hip", 40, 0.8, "Timber shingle", "half_round", "galvanized", "",
            Description: ""),
        new Style("traditional_basarabia", "Bessarabian traditional", "traditional", "Romania",
            "hip", 32, 0.6, "Metal sheet", "half_round", "galvanized", "",
            Description: ""),
        new Style("ro_saxon", "Saxon house", "traditional", "Romania",
            "gable", 45, 0.3, "Clay tile", "half_round", "galvanized", "",
            Description: "A gable to the street, a steep pitch."),
        new Style("ro_neoromanesc", "Neo-Romanian", "traditional", "Romania",
            "hip", 40, 0.9, "Clay tile", "half_round", "galvanized", "",
            Description: "Very wide eaves on brackets."),

        // ------------------- Modern -------------------
        new Style("modern_minimalist", "Minimalist", "modern", "International",
            "flat", 2, 0.0, "Bitumen membrane", "none", "galvanized", ""),
        new Style("modern_barn", "Barn house", "modern", "International",
            "gable", 42, 0.0, "Metal sheet", "box", "painted", "#2E3236",
            GableOverhang: 0.0, Description: "No eaves: a clean volume, standing-seam metal."),
        new Style("modern_barrel", "Barrel vault", "modern", "International",
            "barrel", 30, 0.15, "Metal sheet", "box", "painted", "#2E3236",
            Description: "A curved roof between two gable ends, standing-seam metal, rising 0.3 of its span; the eaves go on round the curve a little past the walls."),
        new Style("modern_monopitch", "Contemporary mono-pitch", "modern", "International",
            "shed", 10, 0.5, "Metal sheet", "box", "painted", "#2E3236"),
        new Style("nordic_modern", "Nordic modern", "modern", "Scandinavia",
            "gable", 35, 0.15, "Metal sheet", "box", "painted", "#25282B",
            GableOverhang: 0.10, Description: ""),
        new Style("de_bauhaus", "Bauhaus", "modern", "Germany",
            "flat", 2, 0.0, "Bitumen membrane", "none", "galvanized", ""),
        new Style("us_prairie", "Prairie", "modern", "USA",
            "hip", 16, 1.5, "Clay tile", "half_round", "galvanized", "",
            Description: "A low pitch, deep eaves, horizontal lines."),

        // ------------------- Classic Europe -------------------
        new Style("classic_neoclassical", "Neoclassical villa", "classic", "Europa",
            "hip", 26, 0.5, "Metal sheet", "half_round", "copper", ""),
        new Style("classic_mansard", "French mansard", "classic", "France",
            "mansard", 70, 0.2, "Slate", "half_round", "zinc_titanium", "",
            Description: "A near-vertical lower slope with a whole storey under it; a low pitch above.",
            UpperPitch: 25, MansardInset: 0.9),
        new Style("de_stadtvilla", "Stadtvilla", "classic", "Germany",
            "hip", 22, 0.8, "Clay tile", "half_round", "painted", "#3B3F44"),
        new Style("en_georgian", "Georgian", "classic", "England",
            "hip", 30, 0.3, "Slate", "half_round", "painted", "#2B2D30"),

        // ------------------- Traditional Europe -------------------
        new Style("med_tuscan", "Tuscan", "traditional", "Italy",
            "hip", 22, 0.5, "Clay tile", "half_round", "galvanized", ""),
        new Style("fr_provence", "Provence", "traditional", "France",
            "gable", 24, 0.3, "Clay tile", "half_round", "galvanized", ""),
        new Style("dk_parcelhus", "Danish parcelhus", "traditional", "Denmark",
            "gable", 30, 0.35, "Slate", "half_round", "zinc_titanium", ""),
        new Style("dk_thatched", "Danish thatched house", "traditional", "Denmark",
            "hip", 48, 0.45, "Thatch", "none", "galvanized", ""),
        new Style("dk_murermester", "Danish 1930s villa", "traditional", "Denmark",
            "hip", 45, 0.3, "Clay tile", "half_round", "zinc_titanium", ""),

        // ------------------- Scandinavia and the Alps -------------------
        new Style("se_truss", "Swedish truss roof", "traditional", "Sweden",
            "gable", 27, 0.5, "Concrete tile", "half_round", "painted", "#25282B",
            Description: "Prefabricated trusses (takstolar) at 1200 mm, chords 45×170, webs 45×95, C24.",
            Structure: "trusses", RafterSection: "45x170 mm", RafterSpacing: 1.2, WebSection: "45x95 mm", TimberGrade: "C24"),
        new Style("nordic_collar", "Nordic collar-tie roof", "traditional", "Scandinavia",
            "gable", 38, 0.4, "Metal sheet", "half_round", "painted", "#25282B",
            Description: "Rafters 45×195 at 600 mm in couples with collar ties, C24.",
            Structure: "collar", RafterSection: "45x195 mm", RafterSpacing: 0.6, TimberGrade: "C24"),
        new Style("se_falu_red", "Scandinavian red house", "traditional", "Sweden",
            "gable", 38, 0.4, "Metal sheet", "half_round", "painted", "#25282B",
            Description: ""),
        new Style("no_white_house", "Norwegian white house", "traditional", "Norway",
            "gable", 40, 0.4, "Slate", "half_round", "painted", "#F2F2EE",
            Description: ""),
        new Style("no_turf_cabin", "Norwegian turf cabin", "traditional", "Norway",
            "gable", 27, 0.5, "Green roof", "none", "galvanized", "",
            Description: ""),
        new Style("alpine_chalet", "Alpine chalet", "traditional", "Alps",
            "gable", 24, 1.2, "Metal sheet", "half_round", "painted", "#3A2E26",
            GableOverhang: 1.0, SnowGuards: true,
            Description: "A low pitch, large overhangs all round, snow guards."),

        // ------------------- Steep gables -------------------
        new Style("de_fachwerk", "Fachwerk", "traditional", "Germany",
            "gable", 50, 0.4, "Clay tile", "half_round", "galvanized", "",
            Description: ""),
        new Style("en_tudor", "Tudor", "traditional", "England",
            "gable", 50, 0.35, "Slate", "half_round", "painted", "#2B2D30",
            Description: ""),
        new Style("us_modern_farmhouse", "Modern farmhouse", "traditional", "USA",
            "gable", 40, 0.3, "Metal sheet", "half_round", "painted", "#1F2124",
            Description: ""),

        // ------------------- Thailand (ประเทศไทย) -------------------
        new Style("th_gable_tile", "จั่ว กระเบื้องลอนคู่", "ไทย", "ไทย",
            "gable", 30, 1.0, "Concrete tile", "box", "painted", "#3B3F44", 0.8, false,
            Description: "หลังคาจั่วมุงกระเบื้องลอนคู่ ชายคายื่น 1.0 ม. ใช้กับบ้านทั่วไป"),
        new Style("th_hip_tile", "ปั้นหยา กระเบื้องลอนคู่", "ไทย", "ไทย",
            "hip", 30, 1.0, "Concrete tile", "box", "painted", "#3B3F44", 0.3, false,
            Description: "หลังคาปั้นหยา 4 ด้าน ชายคายื่นโดยรอบกันแดดกันฝน"),
        new Style("th_thai_hip", "ทรงไทย ปั้นหยาชัน กระเบื้องดินเผา", "ไทย", "ไทย",
            "hip", 40, 1.2, "Clay tile", "box", "painted", "#3B3F44", 0.3, false,
            Description: "ทรงไทยประยุกต์ ชันกว่าบ้านทั่วไป ชายคายื่น 1.2 ม."),
        new Style("th_gable_metal", "จั่ว เมทัลชีท", "ไทย", "ไทย",
            "gable", 20, 0.8, "Metal sheet", "box", "painted", "#3C4247", 0.6, false,
            Description: "หลังคาจั่วมุงเมทัลชีท เบา ลาดเอียงน้อย ประหยัดโครงสร้าง"),
        new Style("th_shed_metal", "เพิงหมาแหงน เมทัลชีท", "ไทย", "ไทย",
            "shed", 12, 0.8, "Metal sheet", "box", "painted", "#3C4247", 0.3, false,
            Description: "หลังคาเพิงหมาแหงนลาดด้านเดียว ใช้กับบ้านโมเดิร์น โรงรถ ส่วนต่อเติม"),
        new Style("th_flat_roof", "ดาดฟ้าคอนกรีต กันซึม", "ไทย", "ไทย",
            "flat", 2, 0.0, "Bitumen membrane", "none", "galvanized", "", 0.3, false,
            Description: "ดาดฟ้าพื้นคอนกรีตเทลาดเล็กน้อย ทาหรือปูกันซึม"),
    ];

    /// <summary>
    /// This is a linear search for the first style with this exact, case-sensitive id. Unlike
    /// CoveringOf, it returns null when nothing matches, so callers must handle a missing style.
    /// With the current unique ids, a duplicate added later would be hidden behind the earlier
    /// entry.
    /// </summary>
    public static Style? StyleOf(string id) => Styles.FirstOrDefault(s => s.Id == id);
}
