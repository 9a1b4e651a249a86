using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// A material's <b>look</b> — the numbers a viewer's PBR shader reads (Three.js
/// <c>MeshStandardMaterial</c>, glTF's <c>pbrMetallicRoughness</c> block, which are
/// nearly the same numbers):
/// <list type="bullet">
///   <item><b>Roughness</b> 0 mirror, 1 chalk. Concrete is high, polished chrome near zero.</item>
///   <item><b>Metalness</b> 0 insulator, 1 metal. Chrome and stainless are high; anything
///         else is near zero — metalness is not a material density.</item>
///   <item><b>Transparency / Transmission / Ior</b> — see-through materials: glass,
///         water, plastic.</item>
/// </list>
/// The material command sets them:
/// <code>material select "Glass*" color roughness=0.05 transmission=0.9 ior=1.52</code>
/// <see cref="Of"/> is the renderer's reader: a material's own numbers, and
/// <see cref="Guess"/> from its name for any it does not carry.
/// </summary>
public sealed record MaterialLook(double Roughness, double Metalness, double Transparency,
    double Transmission, double Ior, string? Emissive, double EmissiveStrength,
    double TextureRotation) {

    /// <summary>The defaults <see cref="Guess"/> falls back to.</summary>
    public static readonly MaterialLook Plain = new(0.85, 0, 0, 0, 1.5, null, 1, 0);

    /// <summary>The weight of a normal map.</summary>
    public double NormalStrength { get; init; } = 1;

    /// <summary>The weight of a bump map.</summary>
    public double BumpStrength { get; init; } = 1;

    /// <summary>The weight of an ambient occlusion map.</summary>
    public double AoStrength { get; init; } = 1;

    /// <summary>
    /// The numeric keys a material command can set, with their ranges.
    /// </summary>
    public static readonly (string Key, double Min, double Max)[] Numbers = [
        ("roughness", 0, 1), ("metalness", 0, 1), ("transparency", 0, 1),
        ("transmission", 0, 1), ("ior", 1, 3), ("emissiveStrength", 0, 100),
        ("textureRotation", -360, 360), ("normalStrength", 0, 10), ("bumpStrength", 0, 10),
        ("aoStrength", 0, 1),
    ];

    /// <summary>Fold a name the way <see cref="Guess"/> keys on: lower case, accents
    /// taken off, a space on each side.</summary>
    public static string Fold(string name) {
        // The leading space, and the trailing one added on return, let keys such as " eps", " mat
        // " and "ral " match at the start or end of a name as well as between words. A null name
        // folds to two spaces and so matches no key.
        var f = new StringBuilder(" ");
        // Lower-casing comes before the lookup because Base holds only lower-case letters, so "É"
        // goes to "é" and then to "e".
        foreach (var c in (name ?? "").ToLowerInvariant()) {
            f.Append(Base.TryGetValue(c, out var b) ? b : c);
        }
        return f.Append(' ').ToString();
    }

    /// <summary>
    /// The look the name says: the groups are tried in order and the first that matches
    /// sets the numbers; a name that matches none gets <see cref="Plain"/>.
    /// </summary>
    public static MaterialLook Guess(string name) {
        var n = Fold(name);
        // The groups are tried in order and the first match wins. Insulation comes first so that
        // "mineral wool" or "EPS" never reaches the stone, fabric or concrete groups further down.
        if (Has(n, "insul", "wool", "vata", " eps", " xps", "polistiren", "mineral"))
            return Plain with { Roughness = 0.97 };
        // Glass is tried before the paint and metal groups, so a "glass with aluminium frame" name
        // gets the glass look.
        if (Has(n, "glass", "glazing", "sticla", "geam", "vitra", "verre", "vidrio",
                "glas", "szklo", "vetro", "vidro"))
            // frosted/mat/satin/sablat is a rough surface more than a smoother pane.
            return Plain with {
                Roughness = Has(n, "frosted", "matt", " mat ", "satin", "sablat") ? 0.45 : 0.05,
                Transparency = Has(n, "frosted", "satin", "sablat") ? 0.35 : 0.6,
                Transmission = 0.9, Ior = 1.52,
            };
        // Painted steel reads as paint — low metalness unless "metallic" says otherwise.
        if (Has(n, "ral ", "powder", "painted", "vopsit", "lacuit", "coated"))
            return Plain with {
                Roughness = 0.45,
                Metalness = Has(n, "metallic", "metalizat") ? 0.6 : 0.1,
            };
        // Chrome and polished finishes come before the general metal group, so "polished steel"
        // gets roughness 0.08 and not 0.35.
        if (Has(n, "chrome", "crom", "mirror", "oglinda", "polished", "lustruit"))
            return Plain with { Roughness = 0.08, Metalness = 1 };
        // Brushed or anodised metal reads smoother, galvanised or weathered metal duller.
        if (Has(n, "steel", "otel", "inox", "alumin", "metal", "zinc", "copper",
                "cupru", "brass", "alama", "iron", "fier", "titan", "anodi",
                "hardware", "feronerie"))
            return Plain with {
                Roughness = Has(n, "brushed", "periat", "anodi")
                    ? 0.3 : Has(n, "galvan", "zinc", "rust", "corten")
                    ? 0.55 : 0.35,
                Metalness = 1,
            };
        // Tile and stone slabs read smooth unless named matt.
        if (Has(n, "tile", "ceramic", "gresie", "faianta", "porcelain", "portelan",
                "marble", "marmur", "granite", "granit"))
            return Plain with { Roughness = Has(n, "matt", " mat ") ? 0.55 : 0.2 };
        // " apa " is padded because the bare word would match inside longer words.
        if (Has(n, "water", " apa ", "pool", "piscina"))
            return Plain with { Roughness = 0.02, Transparency = 0.5, Transmission = 0.8, Ior = 1.33 };
        if (Has(n, "plastic", "pvc", "acrylic", "acril", "polycarb", "policarb"))
            return Plain with { Roughness = 0.4 };
        // Lacquered and parquet names are tried before the wood group, so "oak parquet" gets 0.45
        // and not 0.7.
        if (Has(n, "parquet", "parchet", "laminat", "lacquer", "varnish", "lac "))
            return Plain with { Roughness = 0.45 };
        // Wood and structural boards read matte.
        if (Has(n, "timber", "wood", "lemn", "oak", "stejar", "pine", "pin ", "brad",
                "beech", "fag", "walnut", "nuc", "plank", "deck",
                "osb", "clt", "plywood", "placaj"))
            return Plain with { Roughness = 0.7 };
        // A name with "painted" has already been taken by the painted-steel group above, so this
        // group only sees the other paint words.
        if (Has(n, "paint", "vopsea", "lavabil", "enamel", "email"))
            return Plain with { Roughness = 0.6 };
        // Textile and granular media are the most diffuse of all.
        if (Has(n, "fabric", "textil", "carpet", "mocheta", "cushion", "perna",
                "felt", "earth", "soil", "pamant", "gravel", "pietris"))
            return Plain with { Roughness = 0.97 };
        // Concrete and masonry come late, so a name that also says tile, wood or paint takes that
        // group's look.
        if (Has(n, "concrete", "beton", "brick", "caramid", "plaster", "render",
                "tencu", "stone", "piatra", "screed", "sapa", "gips", "gypsum", "mortar"))
            return Plain with { Roughness = 0.9 };
        // A light fixture is a source: a warm white emission.
        if (Has(n, "lamp", " led ", "diffuser", "difuzor", "lumina", "luminaire"))
            return Plain with { Roughness = 0.5, Emissive = "#fff4e0", EmissiveStrength = 1 };
        // A name that matches no group gets Plain.
        return Plain;
    }

    /// <summary>
    /// This is a plain ordinal substring test, not a whole-word match. That is why some keys carry
    /// spaces to limit where they can match.
    /// </summary>
    private static bool Has(string n, params string[] words)
        => words.Any(w => n.Contains(w, StringComparison.Ordinal));

    /// <summary>
    /// A rough metal whose colour is dark reads as painted: a look with metalness of at
    /// least 0.9 and roughness of at least 0.2, given a <c>#rrggbb</c> colour whose
    /// luminance is below 0.3, becomes roughness 0.45 and metalness 0.1. Any other look
    /// is returned as it is.
    /// </summary>
    public static MaterialLook PaintedMetal(MaterialLook g, string? color) {
        // Only a rough metal look with a colour of the exact form "#rrggbb" goes further. Any
        // other look or colour string returns g unchanged. Six hex digits always fit in an int.
        if (g.Metalness < 0.9 || g.Roughness < 0.2 || color is null
            || color.Length != 7 || color[0] != '#'
            || !int.TryParse(color.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            return g;
        // This takes one channel and scales it to 0..1. For #808080 each channel is 128/255 ≈
        // 0.502.
        double C(int shift) => ((rgb >> shift) & 255) / 255.0;
        // Rec. 709 relative luminance.
        var luminance = 0.2126 * C(16) + 0.7152 * C(8) + 0.0722 * C(0);
        // #808080 gives luminance ≈ 0.502 and stays metal. #333333 gives 0.2 and becomes paint.
        return luminance >= 0.3 ? g : g with { Roughness = 0.45, Metalness = 0.1 };
    }

    /// <summary>What a material is worth to the renderer: its own PBR numbers, the name
    /// guess for any it does not carry, and the paint rule for a colour on plain steel.
    /// No material gets <see cref="Plain"/>.</summary>
    public static MaterialLook Of(Entity material) {
        // A null material yields Plain.
        if (material is null) return Plain;
        // The guess and the paint rule give only the fallbacks. Every number the material carries
        // replaces them afterwards, so the paint rule never overrides a stored metalness.
        var g = PaintedMetal(Guess(material.Name), material.Str("color"));
        double V(string key, double fallback) {
            var v = material.NumOrNull(key);
            // A missing value, or a stored NaN or infinity, falls back to the guessed number.
            return v is { } d && double.IsFinite(d) ? d : fallback;
        }
        // The key's presence decides, not its value. A stored null or empty emissive fails the
        // length check below, which clears a glow the name guess would have given.
        var emissive = material.Attrs.ContainsKey("emissive") ? material.Str("emissive") : g.Emissive;
        return new MaterialLook(
            V("roughness", g.Roughness), V("metalness", g.Metalness), V("transparency", g.Transparency),
            V("transmission", g.Transmission), V("ior", g.Ior),
            emissive is { Length: 7 } ? emissive : null,
            V("emissiveStrength", g.EmissiveStrength), V("textureRotation", g.TextureRotation)) {
            // These are init-only properties outside the constructor. Without these lines they
            // would stay at 1 and not take the material's values.
            NormalStrength = V("normalStrength", g.NormalStrength),
            BumpStrength = V("bumpStrength", g.BumpStrength),
            AoStrength = V("aoStrength", g.AoStrength),
        };
    }

    /// <summary>
    /// The look as JSON for the frontend, with the keys the material itself carries
    /// listed under <c>own</c>.
    /// </summary>
    public JsonObject ToJson(Entity? material) {
        var j = new JsonObject {
            ["roughness"] = Roughness, ["metalness"] = Metalness,
            ["transparency"] = Transparency, ["transmission"] = Transmission,
            ["ior"] = Ior, ["emissive"] = Emissive,
            ["emissiveStrength"] = EmissiveStrength, ["textureRotation"] = TextureRotation,
            ["normalStrength"] = NormalStrength, ["bumpStrength"] = BumpStrength,
            ["aoStrength"] = AoStrength,
        };
        // The keys are listed in the order of Numbers, then emissive. A null material gives an
        // empty array.
        var own = new JsonArray();
        foreach (var k in Numbers.Select(n => n.Key).Append("emissive")) {
            // A key stored with a JSON null value still counts as the material's own.
            if (material?.Attrs.ContainsKey(k) == true) own.Add(k);
        }
        j["own"] = own;
        return j;
    }

    /// <summary>
    /// Stage a material command's look numbers onto its attributes: each key set
    /// validates before it lands, JSON null deletes it.
    /// </summary>
    public static void Apply(JsonObject attrs, JsonObject a) {
        foreach (var (k, lo, hi) in Numbers) {
            if (!a.ContainsKey(k)) continue;
            // An explicit JSON null removes the key, so Of goes back to the name guess for it.
            if (a[k] is null) { attrs.Remove(k); continue; }
            var v = Json.Number(a[k]);
            // The bounds are inclusive. NaN fails the finite check, so it never reaches attrs.
            if (v is not { } d || !double.IsFinite(d) || d < lo || d > hi)
                throw new CommandException($"{Label(k)} is {lo} to {hi}.");
            attrs[k] = d;
        }
        if (a.ContainsKey("emissive")) {
            var e = (string?)a["emissive"];
            if (e is { Length: > 0 }) {
                if (!Regex.IsMatch(e, "^#[0-9a-fA-F]{6}$")) throw new CommandException("An emissive colour is #rrggbb.");
                attrs["emissive"] = e;
            } else {
                // JSON null removes emissive and brings back the guessed glow. An empty string
                // keeps the key with a null value, which makes Of give no emissive even when the
                // name would guess one.
                if (a["emissive"] is null) attrs.Remove("emissive"); else attrs["emissive"] = null;
            }
        }
    }

    /// <summary>
    /// Keys without their own wording are capitalised as they stand, so "roughness" becomes
    /// "Roughness".
    /// </summary>
    private static string Label(string key) => key switch {
        "ior" => "The index of refraction",
        "emissiveStrength" => "The emissive strength",
        "textureRotation" => "The texture's rotation",
        "normalStrength" => "The normal map's strength",
        "bumpStrength" => "The bump map's strength",
        "aoStrength" => "The occlusion map's strength",
        _ => char.ToUpperInvariant(key[0]) + key[1..]
    };

    /// <summary>
    /// Accented letters folded onto the base letter <see cref="Fold"/> keys on: é to e
    /// and the rest of the Latin diacriticals.
    /// </summary>
    private static readonly Dictionary<char, char> Base = new() {
        ['ă'] = 'a', ['â'] = 'a', ['á'] = 'a', ['à'] = 'a', ['ä'] = 'a', ['ã'] = 'a', ['å'] = 'a', ['ą'] = 'a',
        ['î'] = 'i', ['í'] = 'i', ['ì'] = 'i', ['ï'] = 'i',
        ['ș'] = 's', ['ş'] = 's', ['ś'] = 's', ['ț'] = 't', ['ţ'] = 't',
        ['é'] = 'e', ['è'] = 'e', ['ê'] = 'e', ['ë'] = 'e', ['ę'] = 'e',
        ['ó'] = 'o', ['ò'] = 'o', ['ô'] = 'o', ['ö'] = 'o', ['õ'] = 'o', ['ø'] = 'o',
        ['ú'] = 'u', ['ù'] = 'u', ['û'] = 'u', ['ü'] = 'u', ['ç'] = 'c', ['ć'] = 'c',
        ['ñ'] = 'n', ['ń'] = 'n', ['ł'] = 'l', ['ź'] = 'z', ['ż'] = 'z', ['æ'] = 'a', ['ß'] = 's',
    };
}
