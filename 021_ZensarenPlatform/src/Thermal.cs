using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Platform;

/// <summary>
/// A building element's thermal resistance and U-value after ISO 6946, worked out
/// from the layers it is made of (with what each layer is made of) and their thickness.
/// </summary>
public static class Thermal
{
    /// <summary>The library's defaults, editable per model on the Info sheet.</summary>
    public static readonly ThermalCase[] Cases =
    [
        new("wall", "External wall", "horizontal", 0.13, 0.04),
        new("wallUnheated", "Wall to an unheated space", "horizontal", 0.13, 0.13),
        // ISO 6946 takes no external resistance against the ground.
        new("wallGround", "Wall against the ground", "horizontal", 0.13, 0.0),
        new("roof", "Roof", "upward", 0.10, 0.04),
        new("ceilingUnheated", "Ceiling under an unheated space", "upward", 0.10, 0.10),
        new("floor", "Floor over outside air", "downward", 0.17, 0.04),
        new("floorUnheated", "Floor over an unheated space", "downward", 0.17, 0.17),
        new("floorGround", "Floor on the ground", "downward", 0.17, 0.0),
    ];

    /// <summary>The project's attribute that carries per-model settings.</summary>
    public const string SettingsKey = "thermalSettings";
    /// <summary>An element's own case: which boundary of the building it stands on.</summary>
    public const string CaseKey = "thermalCase";

    /// <summary>
    ///   Indicative conductivity by material name — the common reference tables'
    ///   ballpark, and an ASSUMPTION the sheet always names: a number here was not
    ///   measured and not reviewed, so it never passes for one.
    /// </summary>
    static readonly (Regex pattern, double lambda, string material)[] Table =
    [
        (R("gypsum ?(plaster)?board|plasterboard|drywall|rigips|gips ?carton|placa de gips"), 0.25, "gypsum board"),
        (R("gypsum plaster|tencuiala (de )?gips|ipsos"), 0.40, "gypsum plaster"),
        (R(@"reinforced concrete|beton armat|\bc\d\d/\d\d"), 2.30, "reinforced concrete"),
        (R(@"aerated|\baac\b|\bbca\b|ytong|gasbeton|celular"), 0.16, "autoclaved aerated concrete"),
        (R(@"screed|\bsapa\b"), 1.40, "cement screed"),
        (R("concrete|beton"), 2.00, "concrete"),
        (R("hollow brick|perforated brick|caramida cu goluri|\\bgvp\\b"), 0.46, "hollow brick masonry"),
        (R("ceramic block|bloc(uri)? ceramic|porotherm|thermoblock"), 0.30, "ceramic block masonry"),
        (R("brick|caramid|clinker"), 0.80, "solid brick masonry"),
        (R(@"\bxps\b|extruded|extrudat"), 0.035, "extruded polystyrene (XPS)"),
        (R("graphite|grafit|\\beps ?(gri|grey|gray)"), 0.032, "graphite EPS"),
        (R(@"\beps\b|polystyren|polistiren"), 0.040, "expanded polystyrene (EPS)"),
        (R(@"\bpir\b|\bpur\b|polyurethane|poliuretan"), 0.024, "PIR / PUR board"),
        (R("mineral wool|rock ?wool|stone ?wool|glass ?wool|\\bwool\\b|vata"), 0.040, "mineral wool"),
        (R("wood fibre|wood fiber|fibra lemnoasa"), 0.045, "wood fibre board"),
        (R(@"\bosb\b|plywood|placaj|\bclt\b|glulam|timber|softwood|lumber|\bwood\b|\blemn\b|rasinoase"), 0.13, "softwood timber"),
        (R(@"\boak\b|stejar|hardwood|parquet|parchet"), 0.18, "hardwood"),
        (R(@"laminate|laminat"), 0.17, "laminate flooring"),
        (R(@"ceramic tile|floor tile|\btiles?\b|gresie|faianta"), 1.30, "ceramic tiles"),
        (R(@"carpet|mocheta"), 0.06, "carpet"),
        (R("render|tencuiala|plaster|mortar"), 0.87, "lime-cement plaster"),
        (R("vapou?r|foil|folie|polyethylene|polietilena"), 0.33, "polyethylene foil"),
        (R("bitum|waterproof|hidroizola|membrane|membrana"), 0.23, "bitumen"),
        (R("glass|sticla|\\bgeam\\b"), 1.00, "glass"),
        (R("alumin"), 160.00, "aluminium"),
        (R("stainless|\\binox\\b"), 17.00, "stainless steel"),
        (R(@"steel|\botel\b"), 50.00, "steel"),
    ];

    static readonly Regex Air = R(@"\bair\b|cavity|\baer\b|lama de aer");

    static Regex R(string p) =>
        new(p, RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>The indicative λ and the entry it matched, by the material's name.</summary>
    public static (double lambda, string material)? IndicativeLambda(string? name)
    {
        // The name is folded before matching, so the patterns are written against the folded form.
        var n = MaterialLook.Fold(name);
        // The first pattern that matches wins, so the order of Table is part of the rules.
        // "reinforced concrete", "aerated" and "screed" must stay above plain "concrete", "hollow
        // brick" above "brick", and XPS and graphite EPS above plain EPS. Otherwise the more
        // general entry would take them.
        foreach (var (pattern, lambda, material) in Table)
            if (pattern.IsMatch(n)) return (lambda, material);
        return null;
    }

    /// <summary>Plainly an air gap, so ISO 6946 takes a resistance and calls it air.</summary>
    public static bool IsAir(string? name) =>
        Air.IsMatch(MaterialLook.Fold(name));

    // ISO 6946 Table 7: the still-air resistance of an unventilated layer, and capped
    // where a layer is more than 300 mm thick.
    static readonly double[] AirThickness = [0, 5, 7, 10, 15, 25, 50, 100, 300];

    static readonly double[] AirUp = [0, 0.11, 0.13, 0.15, 0.16, 0.16, 0.16, 0.16, 0.16];
    static readonly double[] AirHorizontal = [0, 0.11, 0.13, 0.15, 0.17, 0.18, 0.18, 0.18, 0.18];
    static readonly double[] AirDown = [0, 0.11, 0.13, 0.15, 0.17, 0.19, 0.21, 0.22, 0.23];

    /// <summary>An unventilated air layer's resistance, interpolated by its thickness in metres.</summary>
    public static double AirResistance(double thickness, string flow)
    {
        var res = flow switch
        {
            "upward" => AirUp,
            "downward" => AirDown,
            _ => AirHorizontal,
        };
        var mm = thickness * 1000;
        // At 300 mm and beyond, Table 7 gives no further rise, so the last resistance holds for
        // any thicker layer.
        if (mm >= AirThickness[^1]) return res[^1];
        // Straight-line interpolation between neighbouring rows. For example, 20 mm of horizontal
        // flow lies between 15 mm (0.17) and 25 mm (0.18), giving 0.17 + 0.01 × 5/10 = 0.175
        // m²K/W.
        for (var i = 1; i < AirThickness.Length; i++)
            if (mm <= AirThickness[i])
                return res[i - 1] + (res[i] - res[i - 1]) * (mm - AirThickness[i - 1]) / (AirThickness[i] - AirThickness[i - 1]);
        // Reached only when no comparison holds, as with a NaN thickness, since every finite value
        // below 300 mm returns inside the loop.
        return res[^1];
    }

    /// <summary>The conductivity a material states itself, if it states a usable one.</summary>
    public static double? OwnLambda(Entity? material)
    {
        if (material is null) return null;
        var fields = MaterialFields.Of(material);
        // The keys are tried in this order and the first usable one wins. Only a positive, finite
        // number counts; zero, a negative or text that is not a number falls through to the next
        // key.
        foreach (var key in new[] { "Pset_MaterialThermal.ThermalConductivity", "ThermalConductivity", "λ", "lambda" })
            if (fields.Param(key) is { } p && Number(p.Value) is { } v && v > 0 && double.IsFinite(v))
                return v;
        return null;
    }

    // A number, also where it is written as text with its unit.
    static double? Number(JsonNode? v) =>
        v is JsonValue value && value.TryGetValue<string>(out var text)
            ? FieldValue.StrictNumber(text.Replace("W/mK", "").Replace("W/m²K", "").Trim())
            : Json.Number(v);

    /// <summary>Adds the derived fields, the queries and the commands.</summary>
    public static void Register(IModuleRegistry r)
    {
        foreach (var cls in new[] { "IfcWall", "IfcWallType", "IfcSlab", "IfcSlabType", "IfcRoof" })
            AddFields(cls);

        r.Query("thermal.of", (q, a) =>
        {
            // A missing id is looked up as the empty string and ends in the same error as an
            // unknown one.
            var e = q.Model.Get((string?)a["id"] ?? "")
                ?? throw new CommandException("Which element?");
            return Of(q.Model, e)?.ToJson();
        });

        r.Query("thermal.settings", (q, _) => new JsonObject
        {
            ["indicative"] = UsesIndicative(q.Model),
            ["cases"] = new JsonArray(Cases.Select(c =>
            {
                var (rsi, rse, own) = Resistances(q.Model, c.Id);
                return (JsonNode)new JsonObject
                {
                    ["id"] = c.Id, ["label"] = c.Label, ["flow"] = c.Flow,
                    ["rsi"] = rsi, ["rse"] = rse,
                    ["defaultRsi"] = c.Rsi, ["defaultRse"] = c.Rse, ["own"] = own,
                };
            }).ToArray()),
        });

        // Patches, like setRole: each named input changes alone (a null value clears it),
        // and an unnamed input changes nothing.
        r.Command("thermal.setSettings", "Thermal settings", (ctx, a) =>
        {
            var project = Spatial.Project(ctx.Model)
                ?? throw new CommandException("The model has no project.");
            var attrs = project.CloneAttrs();
            var set = attrs[SettingsKey] as JsonObject ?? new JsonObject();
            if (a["cases"] is JsonObject cases)
            {
                var own = set["cases"] as JsonObject ?? new JsonObject();
                foreach (var (id, node) in cases)
                {
                    if (!Cases.Any(c => c.Id == id))
                        throw new CommandException($"„{id}” is not a case ({string.Join(", ", Cases.Select(c => c.Id))}).");
                    // A null entry restores the library default for that case.
                    if (node is null) { own.Remove(id); continue; }
                    var rsi = Json.Number(node["rsi"]); var rse = Json.Number(node["rse"]);
                    // Both resistances must be given together, each from 0 to 1 inclusive; a
                    // partial entry is rejected.
                    if (rsi is null || rse is null || rsi < 0 || rsi > 1 || rse < 0 || rse > 1)
                        throw new CommandException("Rsi and Rse are resistances from 0 to 1 m²K/W.");
                    own[id] = new JsonObject { ["rsi"] = rsi.Value, ["rse"] = rse.Value };
                }
                // An emptied cases object is dropped rather than stored as {}.
                set.Remove("cases");
                if (own.Count > 0) set["cases"] = own;
            }
            else if (a.ContainsKey("cases") && a["cases"] is not null)
                throw new CommandException("The cases are {id: {rsi, rse}}.");

            if (a["indicative"] is JsonValue iv)
            {
                if (!iv.TryGetValue<bool>(out var yes))
                    throw new CommandException("Indicative is yes or no.");
                // Indicative values are on unless the model says otherwise, so only false is
                // stored and true clears the key.
                if (yes) set.Remove("indicative"); else set["indicative"] = false;
            }

            // The whole attribute is removed when nothing remains, which leaves the project as it
            // was before any setting.
            if (set.Count > 0) attrs[SettingsKey] = set; else attrs.Remove(SettingsKey);
            ctx.Replace(project.With(attrs: attrs));
            return null;
        });

        // One element, or several: the Info sheet sets every selected element's case.
        r.Command("thermal.setCase", "Thermal case", (ctx, a) =>
        {
            // When "ids" is present it wins over "id"; entries that are not strings are dropped
            // and duplicates are removed.
            var many = a["ids"] as JsonArray;
            List<string> targets = many is null
                ? ((string?)a["id"] is { } one ? [one] : [])
                : many.Select(x => (string?)x).OfType<string>().Distinct().ToList();
            if (targets.Count == 0) throw new CommandException("Which elements?");
            var id = (string?)a["case"];
            // A null or empty case clears the element's own case, so its type's case or the
            // default applies again.
            if (id is not null && id.Length > 0 && !Cases.Any(x => x.Id == id))
                throw new CommandException($"„{id}” is not a case ({string.Join(", ", Cases.Select(x => x.Id))}).");
            foreach (var t in targets)
            {
                var e = ctx.Model.Get(t) ?? throw new CommandException("No such element.");
                // Each element is checked just before it is changed, so an element without layers
                // stops the command at that point in the list.
                if (LayersOf(ctx.Model, e) is null)
                    throw new CommandException($"„{e.Name}” has no layers to work out.");
                var attrs = e.CloneAttrs();
                if (id is null || id.Length == 0) attrs.Remove(CaseKey);
                else attrs[CaseKey] = id;
                ctx.Replace(e.With(attrs: attrs));
            }
            return null;
        });
    }

    /// <summary>
    ///   Every class whose instances may have layers: Info's Thermal section is
    ///   offered for these.
    /// </summary>
    public static IEnumerable<string> Classes =>
        new[] { "IfcWall", "IfcWallType", "IfcSlab", "IfcSlabType" }.Concat(Providers.Keys).Distinct();

    /// <summary>
    ///   A provider may read layers its own way — the module that owns the class
    ///   knows its own fields, and this one knows none of them.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<
        string, Func<IModelView, Entity, (string provider, IReadOnlyList<ThermalLayerInput> layers, string source, IReadOnlyList<string> notModelled)?>>
        Providers = new(StringComparer.Ordinal);

    /// <summary>
    ///   Register the layers of these instances with whoever owns the class.
    ///   Returning null means the instance has no layers to work out.
    /// </summary>
    public static void AddLayers(string cls,
        Func<IModelView, Entity, (string provider, IReadOnlyList<ThermalLayerInput> layers, string source, IReadOnlyList<string> notModelled)?> layers)
            => Providers[cls] = layers;

    // The layers an element is made of, each named by the layer, else by its material.
    static IReadOnlyList<ThermalLayerInput> Inputs(IModelView m, IReadOnlyList<MaterialLayer> layers) =>
        [.. layers.Select((l, i) => new ThermalLayerInput(
            string.IsNullOrEmpty(l.Name) ? m.Get(l.Material)?.Name ?? $"Layer {i + 1}" : l.Name,
            l.Material, l.Thickness))];

    static (string provider, IReadOnlyList<ThermalLayerInput> layers, string source, IReadOnlyList<string> notModelled)? LayersOf(IModelView m, Entity e)
    {
        // A registered provider replaces the built-in reading even for IfcWall and IfcSlab.
        if (Providers.TryGetValue(e.Class, out var provider))
            return provider(m, e);
        var cls = e.Class switch
        {
            "IfcWall" or "IfcWallType" => "wall",
            "IfcSlab" or "IfcSlabType" => "floor",
            _ => null,
        };
        if (cls is null) return null;
        // A slab carrying the roof predefined type is a roof.
        if (cls == "floor" && Kind(m, e) == "ROOF") cls = "roof";
        if (e.Class is "IfcWallType" or "IfcSlabType")
        {
            var own = LayerSets.LayersOf(m, e.Id);
            return own is { Count: > 0 }
                ? (cls, Inputs(m, own), "type", [])
                : null;
        }
        var usage = LayerSets.UsageOf(m, e.Id);
        if (usage is not null && Layers.ReadUsage(usage) is { } use
            && m.Get(use.ForLayerSet) is { } set)
        {
            // If that layer set is one the element's own type names, the library was
            // the type's, as good as stated there; otherwise the element's own.
            var type = m.RelatingOf(e.Id, "IfcRelDefinesByType");
            // The layers are marked as the type's only when the usage points at the very set the
            // type names.
            var from = type is not null && LayerSets.Of(m, type.Id)?.Id == set.Id ? "type" : "element";
            var own = Layers.Read(set);
            return own.Count > 0 ? (cls, Inputs(m, own), from, []) : null;
        }
        // With no usable layer-set usage, the instance falls back to its type's own layers.
        var t = m.RelatingOf(e.Id, "IfcRelDefinesByType");
        if (t is not null)
        {
            var lib = LayerSets.LayersOf(m, t.Id);
            if (lib is { Count: > 0 }) return (cls, Inputs(m, lib), "type", []);
        }
        return null;
    }

    /// <summary>
    /// NOTDEFINED and empty both defer to the type's predefined type.
    /// </summary>
    static string? Kind(IModelView m, Entity e) =>
        // The kind is what the instance says; its type answers where it doesn't.
        !string.IsNullOrEmpty(e.PredefinedType) && e.PredefinedType != "NOTDEFINED"
            ? e.PredefinedType
            : m.RelatingOf(e.Id, "IfcRelDefinesByType")?.PredefinedType;

    /// <summary>
    /// The kind is the provider string from LayersOf. Only a slab whose kind is BASESLAB defaults
    /// to the ground case; every other non-wall, non-roof element is treated as a floor over
    /// outside air.
    /// </summary>
    static string DefaultCase(IModelView m, Entity e, string kind) => kind switch
    {
        "wall" => "wall",
        "roof" => "roof",
        _ when Kind(m, e) == "BASESLAB" => "floorGround",
        _ => "floor",
    };

    static string? OwnCase(IModelView m, Entity e)
    {
        var mine = e.Str(CaseKey);
        // A stored case id that is not in Cases is ignored, as if the element had none, so the
        // type's case or the default applies.
        if (mine is not null && Cases.Any(x => x.Id == mine)) return mine;
        var theirs = m.RelatingOf(e.Id, "IfcRelDefinesByType")?.Str(CaseKey);
        return theirs is not null && Cases.Any(x => x.Id == theirs) ? theirs : null;
    }

    /// <summary>Rsi, Rse and whether the model overrides them.</summary>
    public static (double rsi, double rse, bool own) Resistances(IModelView m, string caseId)
    {
        // caseId must be one of Cases; First throws for any other id.
        var c = Cases.First(x => x.Id == caseId);
        // An override is used only when both rsi and rse read as numbers; otherwise both defaults
        // apply together, never one of each.
        if (Settings(m)?["cases"]?[caseId] is JsonObject own
            && Json.Number(own["rsi"]) is { } rsi && Json.Number(own["rse"]) is { } rse)
            return (rsi, rse, true);
        return (c.Rsi, c.Rse, false);
    }

    static JsonObject? Settings(IModelView m) =>
        Spatial.Project(m)?.Attrs[SettingsKey] as JsonObject;

    /// <summary>Whether results without λ are worked out on indicative references.</summary>
    public static bool UsesIndicative(IModelView m) =>
        Settings(m)?["indicative"] is not JsonValue v || !v.TryGetValue<bool>(out var yes) || yes;

    /// <summary>
    ///   The U-value stated on the element, else on its type.
    /// </summary>
    public static double? Typed(IModelView m, Entity e)
    {
        // Stated values come first from parameters, instance before type, and only then from
        // imported tags. A parameter holding a formula, and any value of zero or below, is never
        // taken as a U-value.
        var type = m.RelatingOf(e.Id, "IfcRelDefinesByType");
        // The instance's own property before its type's: Info owns Parameters, and
        // properties a file brought with it sit beside them.
        foreach (var owner in new[] { e, type })
        {
            var parameters = owner?.Attrs["params"] is JsonArray pa
                ? pa.OfType<JsonObject>()
                : null;
            foreach (var p in parameters ?? [])
            {
                // Names are squashed before comparison, so spelling variants of both property
                // names match.
                var name = TagText.Squash((string?)p["name"] ?? "");
                if ((name == "thermaltransmittance" || name == "uvalue")
                    && !ParamFormulas.IsFormula(p)
                    && Number(p["value"]) is { } v && v > 0) return v;
            }
        }
        foreach (var owner in new[] { e, type })
        {
            var tag = TagText.ImportedNode(owner, "ThermalTransmittance");
            if (tag is null) continue;
            // An imported tag may be the value itself or an object that carries it under "value".
            var node = tag is JsonObject o ? o["value"] : tag;
            var value = Number(node);
            if (value is > 0) return value;
        }
        return null;
    }

    /// <summary>The whole calculation, or null where what is asked has no thickness.</summary>
    public static ThermalResult? Of(IModelView m, Entity e)
    {
        var layers = LayersOf(m, e);
        // No layers, or a total thickness of zero or less, gives no result at all, rather than a
        // U-value from the surface resistances alone.
        if (!layers.HasValue || layers.Value.layers.Count == 0
            || layers.Value.layers.Sum(l => l.Thickness) <= 0) return null;
        var own = OwnCase(m, e);
        // The element's own case, else its type's, else a default chosen by kind.
        var caseId = own ?? DefaultCase(m, e, layers.Value.provider);
        var flow = Cases.First(x => x.Id == caseId).Flow;
        var (rsi, rse, stated) = Resistances(m, caseId);
        // Default surface resistances count as assumed; only values the model overrides count as
        // stated.
        var assumed = !stated;
        var assume = UsesIndicative(m);

        var rows = new List<ThermalLayer>();
        var missing = new List<string>();
        var rlayers = 0.0;
        for (var i = 0; i < layers.Value.layers.Count; i++)
        {
            var input = layers.Value.layers[i];
            var owner = input.MaterialId is not null ? m.Get(input.MaterialId) : null;
            var name = owner?.Name;
            // Nothing to compute: no thickness, no resistance.
            if (input.Thickness <= 1e-9)
            { rows.Add(new(i, input.Name, name, input.MaterialId, input.Thickness, null, "skipped", null, 0)); continue; }
            // Precedence for each layer is: the material's own λ, then air, then an indicative λ.
            // A layer named as air whose material states a λ is therefore computed from that λ,
            // not from Table 7.
            if (OwnLambda(owner) is { } ownLambda)
            {
                var r = input.Thickness / ownLambda;
                rlayers += r;
                rows.Add(new(i, input.Name, name, input.MaterialId, input.Thickness, ownLambda, "material", null, r));
                continue;
            }
            // Either the material's name or the layer's own name is enough to mark an air layer.
            if (IsAir(name) || IsAir(input.Name))
            {
                // ISO 6946 Table 7.
                var air = AirResistance(input.Thickness, flow);
                rlayers += air;
                // A Table 7 value is an assumption, so the result is flagged even when every other
                // layer is stated.
                assumed = true; // this air layer was not supplied by the model
                rows.Add(new(i, input.Name, name, input.MaterialId, input.Thickness, null, "air",
                    "unventilated air layer", air));
                continue;
            }
            // The material's name is looked up before the layer's name. When indicative values are
            // switched off, a layer without its own λ that is not air ends up missing.
            if (assume && (IndicativeLambda(name) ?? IndicativeLambda(input.Name)) is { } found)
            {
                var (lambda, source) = found;
                var r = input.Thickness / lambda;
                rlayers += r;
                assumed = true;
                rows.Add(new(i, input.Name, name, input.MaterialId, input.Thickness, lambda,
                    "indicative", source, r));
                continue;
            }
            // A missing layer contributes no resistance, and its row carries null instead of a
            // number.
            missing.Add(input.Name);
            rows.Add(new(i, input.Name, name, input.MaterialId, input.Thickness, null, "none", null, null));
        }

        var rt = rsi + rlayers + rse;
        // U exists only when every layer with thickness was resolved. For example, 0.13 + 0.2 m /
        // 0.04 (= 5.0) + 0.04 gives Rt = 5.17 and U ≈ 0.193 W/m²K.
        double? u = missing.Count == 0 && rt > 0 ? 1 / rt : null;
        return new(e.Id, layers.Value.provider, caseId, own, layers.Value.source,
            rsi, rse, rows, rlayers, rt, u, missing, Typed(m, e), assumed,
            layers.Value.notModelled);
    }

    /// <summary>
    /// Rounded to at most three decimals with an invariant decimal point, for example 0.19342
    /// becomes "0.193".
    /// </summary>
    static string N(double v, int digits = 3) =>
        Math.Round(v, digits).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Derived values read in the products sheet for this class.</summary>
    public static void AddFields(string cls)
    {
        DerivedFields.Add(cls, new DerivedField("UValue", "U-value, worked out (W/m²K)",
            (m, e) => Of(m, e)?.U is { } u ? DerivedFields.Number(u) : null));
        DerivedFields.Add(cls, new DerivedField("RValue", "Thermal resistance R, worked out (m²K/W)",
            (m, e) => Of(m, e) is { Complete: true } t ? DerivedFields.Number(t.RTotal) : null));
        DerivedFields.Add(cls, new DerivedField("UValueMissing", "U-value: layers without λ",
            (m, e) => Of(m, e) is { Missing.Count: > 0 } t ? string.Join(", ", t.Missing) : null));
        DerivedFields.Add(cls, new DerivedField("ThermalTransmittance", "Thermal transmittance U (typed, else worked out)",
            (m, e) => (Typed(m, e) ?? Of(m, e)?.U) is { } u ? N(u) : null));
    }
}
