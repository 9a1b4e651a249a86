/*
 * Holds a catalogue of furniture kinds, each with a default size, typed parameters, default values
 * and material roles, and builds and edits the JSON specs that describe placed pieces. NewSpec
 * lays down a kind's size and defaults, gives every material role its standard material, and then
 * passes any asked-for fields to Merge. Merge checks each field against the kind's parameters and
 * throws a CommandException on the first bad one, so a spec can be left partly updated. Model
 * kinds share StartModel, which loads a model's own size, mount and extra roles. IfcOf and ClassOf
 * map a spec to IFC types.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Furniture;

/// <summary>The furniture kinds: a sofa, an armchair, a bed, a table, storage, a kitchen and more,
/// each with its size, parameters, defaults and material roles, and the checks that merge asked-for
/// fields into a spec.</summary>
public static class FurnitureKinds
{
    /// <summary>Each standard role's default material name and colour (the preset palette).</summary>
    public static readonly IReadOnlyDictionary<string, (string Name, string Colour)> RoleDefaults =
        new Dictionary<string, (string, string)>
        {
            // The keys of this table are the only material roles Merge accepts. NewSpec and
            // StartModel index it by role, so every role a kind or model lists must appear here or
            // the lookup throws KeyNotFoundException.
            ["body"] = ("Oak veneer", "#b98b5a"),
            ["upholstery"] = ("Upholstery fabric grey", "#8e9399"),
            ["top"] = ("Oak solid wood", "#a87b4c"),
            ["fronts"] = ("Lacquered MDF white", "#ece9e2"),
            ["linen"] = ("Linen white", "#f2efe8"),
            ["metal"] = ("Brushed steel", "#9ea4aa"),
            ["glass"] = ("Black glass", "#202326"),
            ["plinth"] = ("Plinth anthracite", "#3c3f43"),
            ["handles"] = ("Brushed steel", "#9ea4aa"),
            ["back"] = ("HDF white", "#efece6"),
            ["legs"] = ("Black powder-coated steel", "#2b2c2e"),
            ["accent"] = ("Fabric charcoal", "#4a4d52"),
            ["shade"] = ("Lamp shade linen", "#f1e6c8"),
            ["foliage"] = ("Plant foliage", "#5f8a4a"),
            ["pot"] = ("Terracotta", "#b8673f"),
            ["ceramic"] = ("Sanitary ceramic white", "#f4f3ef"),
            ["seat"] = ("Plastic white", "#f1f0ec"),
            ["fittings"] = ("Chrome", "#c9ced3"),
            ["screen"] = ("Clear glass", "#cfe3e8"),
            ["steel"] = ("Stainless steel", "#b7bcc1"),
            ["mirror"] = ("Mirror glass", "#dfe8ec"),
        };

    /// <summary>The order the material roles are listed in.</summary>
    public static readonly string[] RoleOrder =
        ["body", "upholstery", "top", "fronts", "linen", "metal", "glass", "plinth", "handles", "back", "legs", "accent", "shade", "foliage", "pot", "ceramic", "seat", "fittings", "screen", "steel", "mirror"];

    /// <summary>Colours of further named materials, beyond the role defaults.</summary>
    public static readonly IReadOnlyDictionary<string, string> MaterialColors =
        new Dictionary<string, string>
        {
            ["Walnut veneer"] = "#6b4a32",
            ["Lacquered MDF sage"] = "#9caf88",
            ["Lacquered MDF terracotta"] = "#c4704f",
            ["Lacquered MDF anthracite"] = "#3d4044",
            ["White melamine"] = "#f3f2ee",
            ["Clear glass"] = "#cfe3e8",
            ["Brass"] = "#b5a06a",
            ["Linen beige"] = "#d8cbb3",
            ["Bouclé off-white"] = "#ece6da",
            ["Velvet sage"] = "#8fa58a",
            ["Velvet terracotta"] = "#b5644a",
            ["Velvet navy"] = "#2f3d5c",
            ["Leather cognac"] = "#8a4f2a",
            ["Black-stained ash"] = "#2a2826",
            ["Marble white"] = "#eceae6",
            ["Opal glass"] = "#f4f4f0",
            ["Olive foliage"] = "#7d8a5a",
            ["Concrete grey"] = "#a3a29d",
            ["Ceramic white"] = "#f2f0ea",
        };

    /// <summary>One standard colour by name, or nothing.</summary>
    public static string? ColorOf(string name) =>
        RoleDefaults.Values.FirstOrDefault(v => v.Name == name).Colour
        ?? MaterialColors.GetValueOrDefault(name);

    /// <summary>The IFC predefined type and object-type name of a spec: a casework preset's, a
    /// sanitary item's, a furniture model's (its name when USERDEFINED), or else the kind's.</summary>
    public static (string? Type, string? Label) IfcOf(Spec s)
    {
        // The order matters: casework and sanitary items use their own mapping before any model or
        // kind lookup.
        if (s.Kind.Key == "casework") return Casework.Ifc(s);
        // Sanitary kinds are recognised by Sanitary.Is rather than by a single key, because they
        // come from Sanitary.Kinds.
        if (Sanitary.Is(s.Kind)) return Sanitary.Ifc(s);
        if (s.Kind.Key == "model")
        {
            // The label is given only for USERDEFINED models. It uses the model's ObjectType and
            // falls back to its Name, so a standard IFC type gets a null label.
            var m = FurnitureModels.Of(s);
            return (m.Predefined,
                m.Predefined == "USERDEFINED" ? m.ObjectType ?? m.Name : null);
        }
        // Every other kind answers from its own definition. A wardrobe gives ("USERDEFINED",
        // "Wardrobe") and a sofa gives ("SOFA", null).
        return (s.Kind.Predefined, s.Kind.ObjectType);
    }

    /// <summary>Whether a kind's object is retyped by its preset, model or item: these are an open
    /// set of names, not one enum value.</summary>
    public static bool Retypes(FurnitureKind k) => k.Key == "casework" || k.Key == "model" || k.Key == "bathAccessory";

    /// <summary>The IFC class a placed piece gets.</summary>
    public static string ClassOf(Spec s) => s.Kind.IfcClass;

    /// <summary>
    /// Builds a length parameter. If no range is given, it runs from 0 to 3.
    /// </summary>
    private static KindParam L(string k, string l, double min = 0, double max = 3) => new(k, l, "length", min, max);
    /// <summary>
    /// Builds a number parameter, which needs an explicit range. Merge rounds it to a whole number
    /// when its maximum is above 1.
    /// </summary>
    private static KindParam N(string k, string l, double min, double max) => new(k, l, "number", min, max);
    /// <summary>
    /// Builds a choice parameter with no numeric bounds. Only the listed strings are accepted
    /// later.
    /// </summary>
    private static KindParam C(string k, string l, params string[] c) => new(k, l, "choice", null, null, c);
    /// <summary>
    /// Returns a copy of the parameter that is limited to the named kitchen layouts. The original
    /// parameter is not changed.
    /// </summary>
    private static KindParam In(KindParam p, params string[] layouts) => p with { Layouts = layouts };
    /// <summary>
    /// Builds an on/off parameter, with no bounds or choices.
    /// </summary>
    private static KindParam B(string k, string l) => new(k, l, "bool");

    /// <summary>
    /// Builds a defaults object from key/value pairs, using the implicit conversions from int,
    /// double, string and bool to JsonNode. If a key repeats, the later value replaces the earlier
    /// one.
    /// </summary>
    private static JsonObject D(params (string, JsonNode)[] v)
    {
        var o = new JsonObject();
        foreach (var (k, n) in v) o[k] = n;
        return o;
    }

    /// <summary>
    /// Holds the sofa's parameters as a separate array, referenced by the sofa kind in All.
    /// </summary>
    private static readonly KindParam[] SofaParams =
    [
        N("seats", "Seats", 1, 6),
        C("arms", "Arms", "both", "left", "right", "none"),
        L("armWidth", "Arm width", 0.05, 0.4),
        L("seatHeight", "Seat height", 0.3, 0.6),
        C("chaise", "Chaise longue", "none", "left", "right"),
        L("chaiseLength", "Chaise length", 0.4, 1.6),
        B("legs", "Legs"),
    ];

    /// <summary>The kinds you can ask Zensaren for.</summary>
    public static readonly IReadOnlyList<FurnitureKind> All = new List<FurnitureKind>
    {
        new("sofa", "Sofa", "Seating", "SOFA", null, 2.2, 0.95, 0.82, SofaParams,
            D(("seats", 3), ("arms", "both"), ("armWidth", 0.18), ("seatHeight", 0.43), ("chaise", "none"), ("chaiseLength", 0.75), ("legs", true)),
            ["upholstery", "metal"]),
        new("cornerSofa", "Corner sofa", "Seating", "SOFA", null, 2.7, 0.95, 0.82,
        [
            C("corner", "Corner on the", "left", "right"),
            L("cornerLength", "Length of the corner side", 1.2, 3.5),
            N("seats", "Seats on the long side", 1, 6),
            C("arms", "Arms", "both", "left", "right", "none"),
            L("armWidth", "Arm width", 0.05, 0.4),
            L("seatHeight", "Seat height", 0.3, 0.6),
            B("legs", "Legs"),
        ],
        D(("corner", "left"), ("cornerLength", 1.9), ("seats", 2), ("arms", "both"), ("armWidth", 0.15), ("seatHeight", 0.43), ("legs", true)),
        ["upholstery", "metal"]),
        new("armchair", "Armchair", "Seating", "CHAIR", null, 0.85, 0.85, 0.85,
        [
            L("armWidth", "Arm width", 0.05, 0.4),
            L("seatHeight", "Seat height", 0.3, 0.6),
            B("legs", "Legs"),
        ],
        D(("armWidth", 0.17), ("seatHeight", 0.42), ("legs", true)),
        ["upholstery", "metal"]),
        new("chair", "Chair", "Seating", "CHAIR", null, 0.45, 0.52, 0.85,
        [
            L("seatHeight", "Seat height", 0.3, 0.8),
            B("arms", "Arms"),
            B("upholstered", "Upholstered seat"),
        ],
        D(("seatHeight", 0.46), ("arms", false), ("upholstered", true)),
        ["body", "upholstery"]),
        new("bed", "Bed", "Beds", "BED", null, 1.6, 2.05, 0.95,
        [
            L("mattressHeight", "Top of the mattress", 0.3, 0.8),
            B("headboard", "Headboard (as high as the bed)"),
            B("footboard", "Footboard"),
            N("pillows", "Pillows", 0, 4),
            B("duvet", "Duvet turned down"),
        ],
        D(("mattressHeight", 0.5), ("headboard", true), ("footboard", false), ("pillows", 2), ("duvet", true)),
        ["body", "upholstery", "linen"]),
        new("bedside", "Bedside table", "Beds", "USERDEFINED", "Bedside table", 0.45, 0.4, 0.5,
        [
            N("drawers", "Drawers", 0, 4),
            B("legs", "Legs"),
        ],
        D(("drawers", 2), ("legs", true)),
        ["body", "fronts", "metal"]),
        new("wardrobe", "Wardrobe", "Storage", "USERDEFINED", "Wardrobe", 2, 0.6, 2.3,
        [
            N("doors", "Doors", 1, 8),
            C("opening", "Doors", "hinged", "sliding"),
            N("drawers", "Drawers at the bottom", 0, 4),
            L("plinth", "Plinth", 0, 0.2),
        ],
        D(("doors", 3), ("opening", "hinged"), ("drawers", 0), ("plinth", 0.08)),
        ["body", "fronts", "metal"]),
        new("chest", "Chest of drawers", "Storage", "USERDEFINED", "Chest of drawers", 1, 0.48, 0.85,
        [
            N("rows", "Rows of drawers", 1, 8),
            N("columns", "Columns", 1, 4),
            B("legs", "Legs"),
        ],
        D(("rows", 4), ("columns", 1), ("legs", false)),
        ["body", "fronts", "metal"]),
        new("bookcase", "Bookcase", "Storage", "SHELF", null, 1, 0.35, 2,
        [
            N("shelves", "Shelves", 1, 10),
            L("doorsHeight", "Doors at the bottom, as high as", 0, 1.5),
        ],
        D(("shelves", 5), ("doorsHeight", 0.0)), // 0: no doors — the whole case is shelves
        ["body", "fronts", "metal"]),
        new("sideboard", "Sideboard", "Storage", "USERDEFINED", "Sideboard", 1.8, 0.45, 0.75,
        [
            N("doors", "Doors", 0, 6),
            N("drawers", "Drawers on top", 0, 6),
            B("legs", "Legs"),
        ],
        D(("doors", 3), ("drawers", 3), ("legs", true)),
        ["body", "fronts", "metal"]),
        new("table", "Table", "Tables", "TABLE", null, 1.6, 0.9, 0.75,
        [
            C("shape", "Shape", "rectangular", "round", "oval"),
            C("base", "Legs", "four", "pedestal"),
            L("topThickness", "Top thickness", 0.015, 0.1),
        ],
        D(("shape", "rectangular"), ("base", "four"), ("topThickness", 0.03)),
        ["top", "metal"]),
        new("coffeeTable", "Coffee table", "Tables", "TABLE", null, 1.1, 0.6, 0.42,
        [
            C("shape", "Shape", "rectangular", "round", "oval"),
            B("shelf", "Shelf under the top"),
        ],
        D(("shape", "rectangular"), ("shelf", true)),
        ["top", "metal"]),
        new("desk", "Desk", "Tables", "DESK", null, 1.4, 0.7, 0.75,
        [
            C("pedestal", "Drawer pedestal", "none", "left", "right"),
            N("drawers", "Drawers", 1, 5),
        ],
        D(("pedestal", "right"), ("drawers", 3)),
        ["top", "fronts", "metal"]),
        new("kitchen", "Kitchen", "Kitchen", "USERDEFINED", "Kitchen", 3, 0.6, 0.9,
        [
            C("layout", "Layout", KitchenLayouts.Keys),
            L("worktop", "Worktop thickness", 0.01, 0.08),
            L("plinth", "Plinth", 0, 0.2),
            L("unit", "Base unit width", 0.3, 1.2),
            In(C("corner", "Corner on the", "left", "right"), "l-shaped", "peninsula"),
            In(L("leg", "Leg length from the back wall", 1.2, 6), "l-shaped", "u-shaped", "peninsula"),
            In(L("leg2", "Second leg length", 1.2, 6), "u-shaped"),
            In(L("gap", "Aisle between the runs", 0.8, 3), "galley", "island"),
            In(L("secondRun", "Opposite run length (0: as long as the first)", 0, 12), "galley"),
            In(L("islandLength", "Island length", 0.6, 6), "island"),
            In(L("islandDepth", "Island depth", 0.6, 1.6), "island"),
            In(N("islandAt", "Island at (0–1 along)", 0, 1), "island"),
            In(L("peninsula", "Peninsula length", 0.6, 4), "peninsula"),
            In(L("overhang", "Worktop overhang for stools", 0, 0.5), "peninsula"),
            C("sinkOn", "Sink on", "run", "other"),
            N("sinkAt", "Sink at (0–1 along)", 0, 1),
            C("hobOn", "Hob on", "run", "other"),
            N("hobAt", "Hob at (0–1 along)", 0, 1),
            B("wallUnits", "Wall units"),
            L("wallFrom", "Wall units from", 1.2, 1.8),
            L("wallHeight", "Wall unit height", 0.3, 1.2),
            L("wallDepth", "Wall unit depth", 0.2, 0.5),
            C("tall", "Tall unit (fridge)", "none", "left", "right"),
            In(B("islandHood", "Hood over the hob there"), "island", "peninsula"),
        ],
        D(("layout", "one-wall"), ("worktop", 0.04), ("plinth", 0.1), ("unit", 0.6), ("corner", "left"), ("leg", 2.4), ("leg2", 2.4), ("gap", 1.2), ("secondRun", 0.0),
            ("islandLength", 1.8), ("islandDepth", 0.9), ("islandAt", 0.5), ("peninsula", 1.2), ("overhang", 0.30),
            ("sinkOn", "run"), ("sinkAt", 0.3), ("hobOn", "run"), ("hobAt", 0.72), ("wallUnits", true), ("wallFrom", 1.45), ("wallHeight", 0.72), ("wallDepth", 0.35),
            ("tall", "right"), ("islandHood", false)),
        ["body", "fronts", "top", "plinth", "handles", "metal", "glass"]),
        new("casework", "Casework", "Casework", "USERDEFINED", "Casework", 1.8, 0.45, 0.8,
        [
            C("preset", "Preset", Casework.PresetKeys),
            C("form", "Form", "cabinet", "bed"),
            L("carcassBoard", "Carcass boards", 0.008, 0.04),
            L("backBoard", "Back panel", 0.003, 0.025),
            L("shelfBoard", "Shelves", 0.012, 0.04),
            L("frontBoard", "Fronts", 0.012, 0.03),
            C("topOn", "Top and bottom", "between", "over"),
            C("back", "Back", "inset", "overlay"),
            C("base", "Base", "plinth", "legs", "floating", "none"),
            L("plinthHeight", "Plinth height", 0.03, 0.2),
            L("plinthRecess", "Plinth set back", 0, 0.1),
            C("legs", "Legs", "metal", "tapered", "sled"),
            L("legHeight", "Leg height", 0.05, 0.5),
            L("mount", "Hung at (its underside)", 0, 2.4),
            C("top", "Top", "none", "overhang", "worktop"),
            L("topThickness", "Top thickness", 0.012, 0.06),
            L("overhang", "Overhang", 0, 0.1),
            B("basin", "Basin cut-out in the top"),
            C("handles", "Handles", "none", "jprofile", "bar", "knob", "edge"),
            C("frontStyle", "Front style", "slab", "framed", "fluted"),
            N("sliding", "Sliding doors across it (0: none)", 0, 6),
            L("mattressHeight", "Top of the mattress", 0.25, 0.8),
            N("bedDrawers", "Drawers under it, each side", 0, 4),
            C("drawersOn", "Drawers on", "both", "left", "right"),
        ],
        D(("preset", "sideboard"), ("form", "cabinet"),
            ("carcassBoard", 0.018), ("backBoard", 0.008), ("shelfBoard", 0.018), ("frontBoard", 0.018),
            ("topOn", "between"), ("back", "inset"), ("base", "legs"),
            ("plinthHeight", 0.10), ("plinthRecess", 0.05),
            ("legs", "tapered"), ("legHeight", 0.18), ("mount", 0.30),
            ("top", "overhang"), ("topThickness", 0.025), ("overhang", 0.010), ("basin", false),
            ("handles", "bar"), ("frontStyle", "slab"), ("sliding", 0),
            ("mattressHeight", 0.50), ("bedDrawers", 0), ("drawersOn", "both"),
            ("carcasses", Casework.DefaultCarcasses())),
        ["body", "fronts", "top", "back", "plinth", "legs", "handles", "glass", "metal", "linen"]),
        new("model", "From a model", "Models", FurnitureModels.All[0].Predefined, null,
            FurnitureModels.All[0].Size[0], FurnitureModels.All[0].Size[1], FurnitureModels.All[0].Size[2],
        [
            C("model", "Model", FurnitureModels.All.Select(m => m.Id).ToArray()),
            L("mount", "Hung at (its underside)", 0, 3),
        ],
        D(("model", FurnitureModels.All[0].Id), ("mount", FurnitureModels.All[0].Mount)),
        FurnitureModels.Roles),
    }.Concat(Sanitary.Kinds).ToList();

    /// <summary>The kind with this key, or nothing.</summary>
    public static FurnitureKind? Find(string key) => All.FirstOrDefault(k => k.Key == key);

    /// <summary>A new spec of a kind: its size and defaults, each part's standard material, then the
    /// given fields merged in.</summary>
    public static JsonObject NewSpec(FurnitureKind k, JsonObject? given = null)
    {
        // Size comes first, so defaults and the model step below can override width, depth and
        // height.
        var o = new JsonObject
        {
            ["kind"] = k.Key,
            ["width"] = k.Width,
            ["depth"] = k.Depth,
            ["height"] = k.Height,
        };
        // Each default is deep-cloned because a JsonNode can have only one parent. Adding the
        // kind's own node to a second object would throw, and editing it would change the kind's
        // defaults.
        foreach (var (key, v) in k.Defaults) o[key] = v?.DeepClone();
        // If the model named in the given fields is unknown, the first model is used here. Merge
        // then rejects that name with a CommandException. The materials object does not exist yet,
        // so StartModel adds no roles at this point.
        if (k.Key == "model") StartModel(o, FurnitureModels.Find((string?)given?["model"]) ?? FurnitureModels.All[0], given);
        // Every part gets its standard material, so one part at a time can be overridden.
        var materials = new JsonObject();
        // Roles are read from the spec after the model step, so a model kind gets the roles of the
        // chosen model.
        foreach (var r in FurnitureModels.RolesOf(new Spec(o))) materials[r] = RoleDefaults[r].Name;
        o["materials"] = materials;
        // Merging last lets given sizes, parameters and materials override the defaults set above.
        if (given != null) Merge(o, given, k);
        return o;
    }

    /// <summary>Checks an ask's fields against the kind, and copies the changed ones into a spec.</summary>
    public static void Merge(JsonObject spec, JsonObject given, FurnitureKind k)
    {
        // A model names its own measurements and mount when it is picked: the sizes and a mount
        // meant for another model do not carry over.
        var modelChanged = k.Key == "model";
        // The flag is true whenever the kind is "model", whether or not the given fields name a
        // model. It makes the loop below skip the model key and clamp the sizes.
        if (modelChanged && given["model"] is { } mm)
        {
            // Casting reads the node as a string.
            var name = (string)mm;
            // An unknown model name stops the whole merge before any field is copied.
            var m = FurnitureModels.Find(name)
                ?? throw new CommandException($"There is no furniture model „{name}”.");
            // The model is restarted only when its id differs from the spec's. Resizing the
            // current model therefore keeps its other values.
            if ((string?)spec["model"] != m.Id) StartModel(spec, m, given);
        }

        // A bath accessory's item setup runs before the fields are copied, so the loop sees the
        // spec as StartItem left it.
        if (k.Key == "bathAccessory") Sanitary.StartItem(spec, given);
        // Fields are applied in the order they are given. The first invalid one throws, and any
        // fields already copied stay in the spec.
        foreach (var (key, node) in given)
        {
            // For a model kind, the model key was handled above. For other kinds, a "model" field
            // falls through to the parameter lookup.
            if ((key == "kind" || key == "model") && modelChanged) continue;
            // The kind of a spec is never changed by a merge.
            if (key == "kind") continue;
            // Model sizes are clamped instead of rejected, so a size outside the model's range
            // still succeeds.
            if (modelChanged && (key == "width" || key == "depth" || key == "height"))
            {
                // A model's size is clamped to what the model allows.
                if (Json.Number(node) is not { } forSize) throw new CommandException($"The {key} is a length in metres.");
                // Maps the size field to an index into the model's size: width is 0, depth is 1,
                // height is 2. This is the same order StartModel uses.
                var asSize = key == "width" ? 0 : key == "depth" ? 1 : 2;
                // Rounding to six decimals trims floating-point noise, so a clamped 0.8000000001
                // is stored as 0.8.
                spec[key] = Math.Round(FurnitureModels.Of(new Spec(spec)).Clamp(asSize, forSize), 6);
            }
            else if (key == "materials")
            {
                // Existing role choices are updated in place, so roles the request does not
                // mention keep their materials.
                var into = spec["materials"] as JsonObject ?? new JsonObject();
                // A materials value that is not an object changes nothing; the current materials
                // are written back unchanged.
                if (node is JsonObject m0) foreach (var (role, mat) in m0)
                {
                    // Any standard role is accepted here, even one the kind does not use.
                    if (!RoleDefaults.ContainsKey(role))
                        throw new CommandException($"„{role}” is not a material role: {string.Join(", ", RoleOrder)}.");
                    // A role is reset to its standard material when the value is null or empty. A
                    // value of only spaces has a length, so it is trimmed and stored as an empty
                    // name.
                    into[role] = (string?)mat is { Length: > 0 } nm
                        ? nm.Trim()
                        : RoleDefaults[role].Name; // null/"" puts the role back to its standard material
                }
                // Writing the object back makes sure a spec that had no materials object now has
                // one.
                spec["materials"] = into;
            }
            else if (key == "planSymbol")
            {
                // null/"" removes it
                var txt = (string?)node;
                // As with materials, a value of spaces only becomes an empty symbol rather than
                // being removed.
                if (txt is { Length: > 0 }) spec[key] = txt.Trim();
                else spec.Remove(key);
            }
            else if (key == "units" || key == "upper")
            {
                // Unit lists are only meaningful on kitchens. The flag tells Normalise whether the
                // list is for wall units ("upper") or base units.
                if (k.Key != "kitchen") throw new CommandException($"A {k.Label.ToLowerInvariant()} has no „{key}”.");
                var units = KitchenUnits.Normalise(node, key == "upper");
                // An empty list removes the key rather than storing an empty array.
                if (units.Count == 0) spec.Remove(key);
                else spec[key] = units;
            }
            else if (key == "carcasses")
            {
                // Carcass lists are only meaningful on casework.
                if (k.Key != "casework") throw new CommandException($"A {k.Label.ToLowerInvariant()} has no „{key}”.");
                var cs = Casework.Normalise(node);
                // Unlike kitchen units, an empty carcass list restores the default carcasses
                // rather than removing the key.
                spec[key] = cs.Count == 0 ? Casework.DefaultCarcasses() : cs;
            }
            else if (key == "width" || key == "depth" || key == "height")
            {
                // Plain sizes are checked strictly, with no tolerance, unlike parameters.
                if (Json.Number(node) is not { } size) throw new CommandException($"The {key} is a length in metres.");
                // Sanitary items may be as small as 10 mm, while other furniture starts at 100 mm.
                // The error message prints the minimum as 10 or 100 mm.
                var min = Sanitary.Is(k) ? 0.01 : 0.1;
                // The checks are written as negations so that NaN, which fails every comparison,
                // is rejected.
                if (!(size >= min) || !(size <= 12))
                    throw new CommandException($"A piece of furniture's {key} is between {min * 1000:0} mm and 12 m.");
                spec[key] = size;
            }
            else
            {
                // Every remaining key must be one of the kind's parameters. A parameter's layout
                // list is not consulted here.
                var p = k.Params.FirstOrDefault(x => x.Key == key)
                    ?? throw new CommandException($"A {k.Label.ToLowerInvariant()} has no „{key}”.");
                // A null value puts the parameter back to its default. If the kind has no default
                // for it, the value becomes null.
                if (node == null) { spec[key] = k.Defaults[key]?.DeepClone(); continue; }
                switch (p.Kind)
                {
                    case "length" or "number":
                        if (Json.Number(node) is not { } v) throw new CommandException(p.Label + " is a number.");
                        // A missing bound counts as open. The 1e-9 tolerance accepts values a hair
                        // outside the range, such as 0.4000000001 for a 0.4 maximum, and stores
                        // them as given.
                        if (v < (p.Min ?? double.NegativeInfinity) - 1e-9 || v > (p.Max ?? double.PositiveInfinity) + 1e-9)
                            throw new CommandException($"{p.Label} is between {F(p.Min)} and {F(p.Max)}.");
                        // Counts such as seats (1 to 6) are rounded to whole numbers, so 2.6
                        // becomes 3. Math.Round rounds halves to even, so 2.5 becomes 2. Fractions
                        // such as sinkAt (0 to 1) keep their decimals.
                        spec[key] = p.Kind == "number" && p.Max > 1 ? Math.Round(v) : v;
                        break;
                    // A choice must match one of the listed strings exactly, including its case.
                    case "choice":
                        if ((string?)node is not { } s || !p.Choices.Contains(s))
                            throw new CommandException(p.Label + ": one of " + string.Join(", ", p.Choices) + ".");
                        spec[key] = s;
                        break;
                    case "bool":
                        // The value must be a JSON boolean. Text such as "true" fails TryGetValue
                        // and is rejected.
                        if (node is not JsonValue { } bv || !bv.TryGetValue<bool>(out var b))
                            throw new CommandException(p.Label + " is on or off.");
                        spec[key] = b;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Sets the spec to a model and loads its measurements. Size and mount come from the model only
    /// where the given fields have no value, because Merge then applies the given ones. A model
    /// size still passes through Clamp.
    /// </summary>
    private static void StartModel(JsonObject spec, FurnitureModel m, JsonObject given)
    {
        spec["model"] = m.Id;
        // This order matches the model's Size array and the index mapping in Merge.
        string[] rings = ["width", "depth", "height"];
        // Any size the request leaves out is filled from the model; a given size is left for Merge
        // to clamp.
        for (int i = 0; i < 3; i++)
            if (given?[rings[i]] == null) spec[rings[i]] = m.Size[i];
        // The mount is taken from the model only when the request does not give one.
        if (given?["mount"] == null) spec["mount"] = m.Mount;
        // Add this model's own parts to the standard ones.
        if (spec["materials"] is JsonObject mats)
            foreach (var r in m.Roles)
                if (mats[r] == null) mats[r] = RoleDefaults[r].Name;
    }

    /// <summary>
    /// Formats a range bound with up to three decimals in invariant culture for error text, so
    /// 0.015 becomes "0.015" and 3 becomes "3". A missing bound prints as an empty string.
    /// </summary>
    private static string F(double? v) => v?.ToString("0.###", CultureInfo.InvariantCulture) ?? "";

    /// <summary>All kinds as JSON, for a catalogue.</summary>
    public static JsonArray Catalog() => new(All.Select(k => k.ToJson()).ToArray());
}
