/*
 * Defines the balcony attribute schema as field descriptors, a baseline holding a value for every
 * attribute, and a catalogue of named styles that override parts of that baseline. Whether the
 * editor shows a field depends on conditions built by If, If2 and When over other fields' values.
 * Read and Style.Fields both start from Base and overlay values on it: Read takes them from an
 * entity's attributes and Fields from a style's, and both clone each node so the source JSON is
 * not re-parented. Clean filters incoming JSON down to the descriptors and drops any value that
 * Fields.Check rejects. EnsureMaterials then adds to the model every material named in the
 * material-typed fields.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Balconies
{
    /// <summary>
    /// The attribute list of a balcony and its styles. A balcony is a
    /// cantilevered (or supported) slab with a tiled surface to a fall, a
    /// soffit, a thermal break from the floor slab, and a railing on the
    /// edges — glass, balusters, bars, cable, panels — or a solid parapet.
    /// Juliet balconies, corner balconies, loggias and mezzanine edges are
    /// the other kinds.
    ///
    /// A style is a name over these attributes.
    /// </summary>
    public static class BalconySpec
    {
        /// <summary>
        /// The kind field's choices. Several of these names also appear in Shaped, Projecting and
        /// the styles' kind values, so renaming one here means renaming it there too, or the ShowIf
        /// conditions stop matching.
        /// </summary>
        public static readonly string[] Kinds =
            { "juliet", "cantilever", "posts", "brackets", "loggia", "corner", "mezzanine" };

        /// <summary>
        /// Outline choices. cornerRadius is shown only for "rounded" and bulge only for "curved",
        /// and both also require a Shaped kind.
        /// </summary>
        public static readonly string[] Outlines = { "rect", "rounded", "curved", "polygon" };

        /// <summary>
        /// Edge profiles; only "tapered" brings up edgeThickness.
        /// </summary>
        public static readonly string[] Edges = { "square", "drip", "nosing", "tapered" };

        /// <summary>
        /// Railing choices. "parapet" and "none" are outside Railed, so neither shows handrail
        /// settings. The railHeight, railSides and railInset conditions name "none" with a leading
        /// "!".
        /// </summary>
        public static readonly string[] RailStyles =
            { "bar", "balusters", "glass", "cable", "panel", "parapet", "none" };

        /// <summary>
        /// Carrier choices for projecting kinds. SupportOf returns only "posts", "brackets" or
        /// "none" from this list.
        /// </summary>
        public static readonly string[] Supports = { "none", "posts", "brackets", "hangers" };

        // What each Kind carries, where the Kind leaves it open.
        private static readonly string[] Projecting = { "juliet", "cantilever", "posts", "brackets", "corner" };
        /// <summary>
        /// Kinds that offer an outline choice. Loggia, corner and mezzanine are left out, so their
        /// outline, cornerRadius and bulge stay hidden.
        /// </summary>
        private static readonly string[] Shaped = { "juliet", "cantilever", "posts", "brackets" };
        /// <summary>
        /// Rail styles that have a handrail; only these show railProfile, barSize and railColor.
        /// </summary>
        private static readonly string[] Railed = { "bar", "balusters", "glass", "cable", "panel" };
        /// <summary>
        /// Rail styles spaced by posts. postSize is shown for these plus balusters and panel, while
        /// postSpacing is shown only for these three.
        /// </summary>
        private static readonly string[] Posted = { "bar", "glass", "cable" };

        /// <summary>
        /// Declares the style attributes in order, and this order is also the order of Keys and of
        /// the fields Clean writes. The two numbers on length and number fields are passed as they
        /// are to FieldDescriptor; for example, width gets 0.3 and 40, with Base at 3.0. Static
        /// initializers run in textual order, so the lists used in ShowIf must stay declared above
        /// this array, or they would still be null when it is built. Each When call here holds one
        /// condition set; for example, thermalBreak is shown for the five Projecting kinds plus
        /// loggia, and so never for mezzanine.
        /// </summary>
        public static readonly FieldDescriptor[] StyleFields =
        {
            new("kind", "Kind", "choice", Choices: Kinds),
            new("outline", "Outline", "choice", Choices: Outlines, ShowIf: When(If("kind", Shaped))),
            new("width", "Width", "length", 0.3, 40),
            new("depth", "Depth", "length", 0, 10),
            new("cornerRadius", "Corner radius", "length", 0.05, 5,
                ShowIf: When(If2("kind", Shaped, "outline", new[] { "rounded" }))),
            new("bulge", "Front bulge", "length", 0.05, 5,
                ShowIf: When(If2("kind", Shaped, "outline", new[] { "curved" }))),
            new("returnLength", "Return along the side", "length", 0.3, 20,
                ShowIf: When(If("kind", "corner"))),
            new("cornerSide", "Corner on the", "choice", Choices: new[] { "right", "left" },
                ShowIf: When(If("kind", "corner"))),
            new("gallerySlab", "Gallery slab", "bool",
                ShowIf: When(If("kind", "mezzanine"))),
            new("fascia", "Fascia height", "length", 0, 1.5,
                ShowIf: When(If("kind", "mezzanine"))),
            new("thickness", "Slab thickness", "length", 0.04, 0.6),
            new("edge", "Edge", "choice", Choices: Edges),
            new("edgeThickness", "Edge thickness", "length", 0.03, 0.6,
                ShowIf: When(If("edge", "tapered"))),
            new("material", "Slab material", "material"),
            new("finishThickness", "Finish thickness", "length", 0, 0.15),
            new("finishMaterial", "Finish material", "material"),
            new("fall", "Fall (%)", "number", 0, 5),
            new("soffitThickness", "Soffit thickness", "length", 0, 0.1),
            new("soffitMaterial", "Soffit material", "material"),
            new("thermalBreak", "Thermal break", "bool",
                ShowIf: When(If("kind", Projecting.Append("loggia").ToArray()))),
            new("railStyle", "Railing", "choice", Choices: RailStyles),
            new("railHeight", "Railing height", "length", 0.3, 2.5,
                ShowIf: When(If("railStyle", "!none"))),
            new("railSides", "Railing on", "choice", Choices: new[] { "front", "all" },
                ShowIf: When(If2("kind", Projecting, "railStyle", new[] { "!none" }))),
            new("railInset", "Railing in from the edge", "length", 0, 0.5,
                ShowIf: When(If("railStyle", "!none"))),
            new("railProfile", "Handrail", "choice", Choices: new[] { "round", "square" },
                ShowIf: When(If("railStyle", Railed))),
            new("barSize", "Handrail size", "length", 0.02, 0.15,
                ShowIf: When(If("railStyle", Railed))),
            new("postSize", "Railing post size", "length", 0.01, 0.15,
                ShowIf: When(If("railStyle", Posted.Append("balusters").Append("panel").ToArray()))),
            new("postSpacing", "Railing post spacing", "length", 0.3, 3,
                ShowIf: When(If("railStyle", Posted))),
            new("balusterSpacing", "Baluster spacing", "length", 0.05, 0.3,
                ShowIf: When(If("railStyle", "balusters"))),
            new("parapetThickness", "Parapet thickness", "length", 0.05, 0.5,
                ShowIf: When(If("railStyle", "parapet"))),
            new("parapetMaterial", "Parapet material", "material",
                ShowIf: When(If("railStyle", "parapet"))),
            new("railColor", "Railing colour", "color",
                ShowIf: When(If("railStyle", Railed))),
            new("support", "Carried by", "choice", Choices: Supports,
                ShowIf: When(If("kind", Projecting))),
            new("supportShape", "Post shape", "choice", Choices: new[] { "round", "square" },
                ShowIf: When(If2("kind", Projecting, "support", new[] { "posts" }))),
            new("supportSize", "Post, bracket or rod size", "length", 0.01, 0.6,
                ShowIf: When(If2("kind", Projecting, "support", new[] { "posts", "brackets", "hangers" }))),
            new("supportSpacing", "Support spacing", "length", 0.3, 10,
                ShowIf: When(If2("kind", Projecting, "support", new[] { "posts", "brackets" }))),
            new("bracketDepth", "Bracket depth", "length", 0.05, 3,
                ShowIf: When(If2("kind", Projecting, "support", new[] { "brackets" }))),
            new("bracketHeight", "Bracket height", "length", 0.05, 2,
                ShowIf: When(If2("kind", Projecting, "support", new[] { "brackets" }))),
            new("hangerHeight", "Rods fixed above the slab", "length", 0.3, 6,
                ShowIf: When(If2("kind", Projecting, "support", new[] { "hangers" }))),
            new("supportMaterial", "Support material", "material",
                ShowIf: When(If2("kind", Projecting, "support", new[] { "posts", "brackets", "hangers" }))),
            new("recessHeight", "Recess height", "length", 1.8, 10,
                ShowIf: When(If("kind", "loggia"))),
            new("cheekThickness", "Side walls", "length", 0.05, 0.6,
                ShowIf: When(If("kind", "loggia"))),
            new("projection", "Slab past the face", "length", 0, 3,
                ShowIf: When(If("kind", "loggia"))),
            new("ceiling", "Ceiling slab", "bool",
                ShowIf: When(If("kind", "loggia"))),
            new("backWall", "Back wall", "bool",
                ShowIf: When(If("kind", "loggia"))),
        };

        // The placing fields.
        public static readonly FieldDescriptor[] PlaceFields =
        {
            new("along", "Along the wall", "length", -100, 1000),
            new("baseOffset", "Floor above the storey", "length", -3, 3),
            new("flip", "Other side", "bool",
                ShowIf: When(If("kind", "mezzanine"))),
        };

        /// <summary>Every balcony has the same attributes.</summary>
        public static IEnumerable<string> Keys => StyleFields.Select(f => f.Key);

        /// <summary>
        /// Builds one condition set with a single key. Because of params, a call can pass one
        /// value, as in If("kind", "corner"), or a whole list, as in If("kind", Shaped).
        /// </summary>
        private static Dictionary<string, string[]> If(string key, params string[] values) =>
            new() { [key] = values };

        /// <summary>
        /// Puts two keys into one condition set, as cornerRadius needs, since it depends on both
        /// kind and outline.
        /// </summary>
        private static Dictionary<string, string[]> If2(string k1, string[] v1, string k2, string[] v2) =>
            new() { [k1] = v1, [k2] = v2 };

        // Alternatives: the EDITOR shows a field if ANY of them matches.
        private static IReadOnlyList<IReadOnlyDictionary<string, string[]>> When(
            params Dictionary<string, string[]>[] any) => any;

        /// <summary>
        /// The baseline a balcony starts from — a cantilevered concrete slab
        /// off a thermal break from the floor slab, tiled to a fall, with a
        /// plastered soffit and a glass railing.
        /// </summary>
        public static JsonObject Base() => new()
        {
            ["kind"] = "cantilever",
            ["outline"] = "rect",
            ["width"] = 3.0,
            ["depth"] = 1.5,
            ["cornerRadius"] = 0.4,
            ["bulge"] = 0.4,
            ["returnLength"] = 2d,
            ["cornerSide"] = "right",
            ["gallerySlab"] = true,
            ["fascia"] = 0.3,
            ["thickness"] = 0.18,
            ["edge"] = "drip",
            ["edgeThickness"] = 0.12,
            ["material"] = "Reinforced concrete",
            ["finishThickness"] = 0.05,
            ["finishMaterial"] = "Ceramic tiles",
            ["fall"] = 1.5,
            ["soffitThickness"] = 0.015,
            ["soffitMaterial"] = "Exterior plaster",
            ["thermalBreak"] = true,
            ["railStyle"] = "glass",
            ["railHeight"] = 1.0,
            ["railSides"] = "all",
            ["railInset"] = 0.05,
            ["railProfile"] = "round",
            ["barSize"] = 0.045,
            ["postSize"] = 0.04,
            ["postSpacing"] = 1.2,
            ["balusterSpacing"] = 0.11,
            ["parapetThickness"] = 0.15,
            ["parapetMaterial"] = "Reinforced concrete",
            ["railColor"] = "#3a3d42",
            ["support"] = "none",
            ["supportShape"] = "round",
            ["supportSize"] = 0.15,
            ["supportSpacing"] = 3.0,
            ["bracketDepth"] = 0.6,
            ["bracketHeight"] = 0.45,
            ["hangerHeight"] = 2.2,
            ["supportMaterial"] = "Steel",
            ["recessHeight"] = 2.6,
            ["cheekThickness"] = 0.2,
            ["projection"] = 0d,
            ["ceiling"] = true,
            ["backWall"] = true,
        };

        /// <summary>
        /// A named combination of the attributes: what "style" makes a balcony
        /// carry, and what the catalogue offers it as.
        /// </summary>
        public static Style StyleOf(string id) => Styles.FirstOrDefault(s => s.Id == id);

        /// <summary>
        /// The support a Kind implies; the other kinds carry none.
        /// </summary>
        public static string SupportOf(string kind) => kind switch
        {
            "posts" => "posts",
            "brackets" or "juliet" => "brackets",
            _ => "none",
        };

        /// <summary>The style's attributes on the basis of a balcony's own.</summary>
        public static JsonObject Read(Entity e)
        {
            // Because Base holds a value for every key in StyleFields, every attribute has a value
            // even when the entity stores none.
            var v = Base();
            // Keys covers StyleFields only, so placing attributes such as along, baseOffset or
            // flip are never copied here.
            foreach (var key in Keys)
                if (e.Attrs[key] is { } a)
                    v[key] = a.DeepClone();
            // Example: an entity that stores only kind "corner" and width 4 yields width 4,
            // returnLength 2 and everything else from Base.
            return v;
        }

        /// <summary>Keeps only known fields, each checked against its descriptor.</summary>
        public static JsonObject Clean(JsonObject from)
        {
            // Unlike Read, the result is not filled from Base, so a key that is absent or null in
            // the input stays absent.
            var o = new JsonObject();
            foreach (var d in StyleFields)
            {
                // Null or missing values are skipped rather than passed to the check.
                if (from[d.Key] is not { } v)
                    continue;
                // Input keys that are not in StyleFields, the placing fields among them, are never
                // looked at and so are dropped without error.
                try
                {
                    // The value is cloned first because System.Text.Json will not attach a node
                    // that still belongs to another object, here the input.
                    o[d.Key] = Fields.Check(d, v.DeepClone());
                }
                catch (CommandException)
                {
                    // a value that fails its check is dropped
                }
            }

            // An input in which every value fails its check yields an empty object.
            return o;
        }

        /// <summary>Makes sure the materials a set of fields names are in the model.</summary>
        public static void EnsureMaterials(IEdit edit, JsonObject fields)
        {
            // Five fields are material-typed: the slab, finish, soffit, parapet and support
            // materials.
            foreach (var d in StyleFields.Where(f => f.Kind == "material"))
            {
                // A missing or null key gives null here, and null or empty names are skipped
                // below. Names are ensured whether or not their field is currently shown; for
                // example, parapetMaterial is ensured under a glass railing.
                var name = fields[d.Key]?.GetValue<string>();
                // A name used by more than one field, such as "Reinforced concrete" for both slab
                // and parapet in Base, leads to one Ensure call per field.
                if (!string.IsNullOrEmpty(name))
                    Materials.Ensure(edit, name);
            }
        }

        /// <summary>
        /// A catalogue entry whose Attrs holds only the attributes the style fixes.
        /// </summary>
        public sealed record Style(string Id, string Label, string Description, JsonObject Attrs)
        {
            /// <summary>A balcony's attributes after the style; those the style leaves open keep the baseline.</summary>
            public JsonObject Fields()
            {
                // Because the result starts from Base, any attribute the style does not name comes
                // from the baseline, not from any existing balcony.
                var o = Base();
                // A key present with a null value overwrites the baseline with null. Cloning keeps
                // the style's own Attrs unchanged and reusable across calls.
                foreach (var (k, v) in Attrs)
                    o[k] = v?.DeepClone();
                // Example: "rounded" gives cornerRadius 0.6 over the baseline 0.4 and balusters as
                // its railing, and keeps balusterSpacing 0.11 from Base.
                return o;
            }
        }

        /// <summary>
        /// Ten styles with distinct ids; StyleOf searches them in order and returns null when none
        /// matches. Ids are not always kinds: "stacked" uses kind posts, and "hung" uses kind
        /// cantilever with support set to hangers explicitly, since SupportOf("cantilever") would
        /// give "none".
        /// </summary>
        public static readonly IReadOnlyList<Style> Styles = new[]
        {
            new Style("juliet", "Juliet balcony",
                "A railing in front of a French door over a small stone ledge on two brackets.",
                new() { ["kind"] = "juliet", ["width"] = 1.6, ["depth"] = 0.3, ["thickness"] = 0.1,
                    ["edge"] = "square", ["material"] = "Natural stone", ["finishThickness"] = 0d,
                    ["fall"] = 0d, ["soffitThickness"] = 0d, ["thermalBreak"] = false,
                    ["railStyle"] = "balusters", ["railHeight"] = 1.0, ["railSides"] = "all",
                    ["railInset"] = 0.04, ["railProfile"] = "square",
                    ["barSize"] = 0.04, ["postSize"] = 0.02, ["railColor"] = "#1f2124",
                    ["support"] = "brackets", ["supportSize"] = 0.12,
                    ["bracketDepth"] = 0.26, ["bracketHeight"] = 0.3, ["supportSpacing"] = 1.2,
                    ["supportMaterial"] = "Natural stone" }),
            new Style("cantilever", "Cantilevered slab, glass",
                "A concrete slab cantilevered from the floor through a thermal break, tiled to a fall, glass railing on three sides.",
                new() { ["kind"] = "cantilever", ["width"] = 3.0, ["depth"] = 1.5, ["thickness"] = 0.18,
                    ["edge"] = "drip", ["railStyle"] = "glass" }),
            new Style("stacked", "Stacked, on posts",
                "A slab on steel posts at its front corners, repeated storey over storey; glass railing.",
                new() { ["kind"] = "posts", ["width"] = 3.6, ["depth"] = 1.8, ["thickness"] = 0.2,
                    ["edge"] = "square", ["support"] = "posts", ["supportShape"] = "round",
                    ["supportSize"] = 0.14, ["supportSpacing"] = 3.6,
                    ["railStyle"] = "glass", ["railColor"] = "#2b2d30", ["thermalBreak"] = true }),
            new Style("brackets", "On steel brackets",
                "A thin slab on steel brackets fixed to the wall, posts and a handrail.",
                new() { ["kind"] = "brackets", ["width"] = 2.4, ["depth"] = 1.0, ["thickness"] = 0.12,
                    ["edge"] = "nosing", ["support"] = "brackets", ["supportSize"] = 0.08,
                    ["bracketDepth"] = 0.8, ["bracketHeight"] = 0.5, ["supportSpacing"] = 1.2,
                    ["railStyle"] = "bar", ["railProfile"] = "square", ["thermalBreak"] = false }),
            new Style("hung", "Hung from tie rods",
                "A light slab hung from the wall above by steel tie rods at its front corners; cable railing.",
                new() { ["kind"] = "cantilever", ["width"] = 2.8, ["depth"] = 1.2, ["thickness"] = 0.14,
                    ["edge"] = "tapered", ["edgeThickness"] = 0.08, ["support"] = "hangers",
                    ["supportSize"] = 0.03, ["hangerHeight"] = 2.4, ["railStyle"] = "cable" }),
            new Style("rounded", "Rounded corners",
                "A cantilevered slab with rounded front corners and balusters.",
                new() { ["kind"] = "cantilever", ["outline"] = "rounded", ["width"] = 3.2,
                    ["depth"] = 1.4, ["cornerRadius"] = 0.6, ["railStyle"] = "balusters",
                    ["railProfile"] = "round" }),
            new Style("curved", "Curved front",
                "A cantilevered slab with a segmental front and a solid parapet.",
                new() { ["kind"] = "cantilever", ["outline"] = "curved", ["width"] = 3.6,
                    ["depth"] = 1.6, ["bulge"] = 0.6, ["railStyle"] = "parapet",
                    ["railHeight"] = 1.0, ["parapetThickness"] = 0.15 }),
            new Style("loggia", "Loggia",
                "Recessed into the facade: the floor inside the building line, side walls and a ceiling, the railing at the face.",
                new() { ["kind"] = "loggia", ["width"] = 3.0, ["depth"] = 1.6, ["thickness"] = 0.2,
                    ["edge"] = "square", ["railStyle"] = "balusters", ["railProfile"] = "square",
                    ["railColor"] = "#1f2124", ["recessHeight"] = 2.6, ["cheekThickness"] = 0.2,
                    ["projection"] = 0.1, ["ceiling"] = true, ["backWall"] = true }),
            new Style("corner", "Corner balcony",
                "Round a building's corner: along this wall and back along the side one, glass railing.",
                new() { ["kind"] = "corner", ["width"] = 3.0, ["depth"] = 1.5, ["returnLength"] = 2.0,
                    ["railStyle"] = "glass" }),
            new Style("mezzanine", "Mezzanine gallery edge",
                "An interior gallery over a double-height space: the gallery's edge, its fascia and a bar railing.",
                new() { ["kind"] = "mezzanine", ["width"] = 5.0, ["depth"] = 1.2, ["thickness"] = 0.2,
                    ["edge"] = "square", ["finishThickness"] = 0.03, ["finishMaterial"] = "Oak flooring",
                    ["fall"] = 0d, ["soffitThickness"] = 0d, ["thermalBreak"] = false,
                    ["gallerySlab"] = true, ["fascia"] = 0.3,
                    ["railStyle"] = "balusters", ["railProfile"] = "square", ["railColor"] = "#1f2124",
                    ["railHeight"] = 1.1 }),
        };
    }
}
