/*
 * Registers roof panel layouts with the platform: the profile catalogue, two part sources that
 * turn a roof's layout into panel rows and accessory rows, filters for geometry and cost, the two
 * shipped schedules, two commands and one query. setRoofPanels checks its arguments against the
 * resolved profile and writes a "panels" object into the roof's attributes, keeping only values
 * that differ from the profile's defaults. setFacePanels edits the per-plane exceptions inside
 * that object, so a roof needs a profile first. The layout query lays the roof as stored, or lays
 * the stored choice with the query's arguments placed over it. CheckFaces and CheckPhase hold the
 * validation that the commands and the query share.
 */
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.RoofPanels;

/// <summary>Lays roof panels on <c>IfcRoof</c> elements: the profile catalogue, the commands that set a roof's panels
/// and its planes' exceptions, the layout query, and the panel and accessory schedules.</summary>
public sealed class RoofPanelsModule : IZensarenModule
{
    public string Id => "roofpanels";
    public string Name => "Roof panel layout";

    /// <summary>The shipped schedule of the roofs' panels, grouped by profile, colour, length and whether bought.</summary>
    public const string ScheduleFields =
        "{\n" +
        "  \"source\": \"roofPanels\",\n" +
        "  \"filter\": { \"classes\": [\"IfcRoof\"] },\n" +
        "  \"groupBy\": [\"name\", \"panelProfile\", \"panelColor\", \"panelLength\", \"panelBought\"], \"groupColumns\": false, \"count\": false,\n" +
        "  \"sort\": [\"name\", { \"field\": \"panelBought\", \"desc\": true }, { \"field\": \"panelLength\", \"desc\": true }],\n" +
        "  \"columns\": [\n" +
        "    { \"field\": \"name\", \"heading\": \"Roof\", \"aggregate\": \"first\" },\n" +
        "    { \"field\": \"panelProfile\", \"heading\": \"Profile\", \"aggregate\": \"first\" },\n" +
        "    { \"field\": \"panelColor\", \"heading\": \"Colour\", \"aggregate\": \"first\" },\n" +
        "    { \"field\": \"panelLength\", \"heading\": \"Length (mm)\", \"aggregate\": \"first\", \"decimals\": 0 },\n" +
        "    { \"field\": \"panelBought\", \"heading\": \"Bought\", \"aggregate\": \"first\" },\n" +
        "    { \"field\": \"panelLength\", \"heading\": \"Pieces\", \"aggregate\": \"rows\" },\n" +
        "    { \"field\": \"panelRun\", \"heading\": \"Total length (m)\", \"aggregate\": \"sum\", \"decimals\": 2 },\n" +
        "    { \"field\": \"panelSheet\", \"heading\": \"Sheet bought (m²)\", \"aggregate\": \"sum\", \"decimals\": 2 }\n" +
        "  ]\n" +
        "}";

    /// <summary>The shipped schedule of the accessories the layouts take off.</summary>
    public const string ItemScheduleFields =
        "{\n" +
        "  \"source\": \"roofPanelItems\",\n" +
        "  \"filter\": { \"classes\": [\"IfcRoof\"] },\n" +
        "  \"groupBy\": [\"name\", \"itemGroup\", \"itemName\", \"itemUnit\"], \"groupColumns\": false, \"count\": false,\n" +
        "  \"sort\": [\"name\", \"itemOrder\"],\n" +
        "  \"columns\": [\n" +
        "    { \"field\": \"name\", \"heading\": \"Roof\", \"aggregate\": \"first\" },\n" +
        "    { \"field\": \"itemGroup\", \"heading\": \"Group\", \"aggregate\": \"first\" },\n" +
        "    { \"field\": \"itemName\", \"heading\": \"Item\", \"aggregate\": \"first\" },\n" +
        "    { \"field\": \"itemQuantity\", \"heading\": \"Quantity\", \"aggregate\": \"sum\", \"decimals\": 0 },\n" +
        "    { \"field\": \"itemUnit\", \"heading\": \"Unit\", \"aggregate\": \"first\" },\n" +
        "    { \"field\": \"itemNeed\", \"heading\": \"Needed\", \"aggregate\": \"sum\", \"decimals\": 2 },\n" +
        "    { \"field\": \"itemNeedUnit\", \"heading\": \"Needed in\", \"aggregate\": \"first\" }\n" +
        "  ]\n" +
        "}";

    /// <summary>
    /// Each source name given to a schedule template ("roofPanels", "roofPanelItems") must equal
    /// the Source of a part source below and the "source" in its schedule JSON, or the schedule
    /// finds no rows.
    /// </summary>
    public void Register(IModuleRegistry r)
    {
        r.Catalog("profiles", PanelProfiles.Catalog());
        r.Service<IPartSource>(new Parts());
        r.Service<IPartSource>(new Items());
        // The panels' geometry.
        r.Service<IGeometryFilter>(new PanelBodies());
        r.Service<ShippedScheduleTemplate>(ShippedScheduleTemplate.Of("roofPanels", "Roof panels", null, ScheduleFields));
        r.Service<ShippedScheduleTemplate>(ShippedScheduleTemplate.Of("roofPanelItems", "Roof panel accessories", null, ItemScheduleFields));
        // The roofs' quantities priced from their panel layouts, and the price list template for it.
        r.Service<IQuantityFilter>(new PanelCost.Filter());
        r.Service<IPriceListTemplate>(new PanelCost.BilkaTemplate());
        // The project's own profiles.
        ProjectProfiles.Register(r);

        // When profile is missing or JSON null, the whole panels object is removed, face
        // exceptions included. Otherwise the object is rebuilt from the arguments alone, so a
        // setting that isn't passed goes back to its default; only the faces carry over when they
        // aren't passed.
        r.Command("setRoofPanels", "Roof panels", (ctx, a) =>
        {
            var roof = ctx.Model.Get((string?)a["id"] ?? "");
            if (roof is null || roof.Class != "IfcRoof") throw new CommandException("Pick a roof.");

            // The attributes are edited here and applied once at the end through roof.With and
            // ctx.Replace.
            var attrs = roof.CloneAttrs();
            if (a["profile"] is null) attrs.Remove("panels");
            else
            {
                // Only a plain value such as an id is accepted; an object describing a new profile
                // is refused, even though Resolve takes any node.
                if (a["profile"] is not JsonValue)
                    throw new CommandException("A roof names a profile of the catalogue or of the project (Roof panel profiles…): a profile of its own is made there first.");
                PanelProfile profile;
                // ArgumentExceptions from resolving the profile or its maximum length reach the
                // user as CommandExceptions, with their message kept.
                try
                {
                    profile = PanelProfiles.Resolve(a["profile"], ctx.Model);
                    profile.WithMaxLength(Json.Number(a["maxLength"]) is double max ? (int)max : null);
                }
                catch (ArgumentException ex) { throw new CommandException(ex.Message); }

                var color = (string?)a["color"];
                // A colour is checked only when the profile lists colours; if the list is empty,
                // any colour is stored.
                if (color is not null && profile.Colors.Count > 0 && !profile.Colors.Any(c => c.Code == color))
                    throw new CommandException($"{profile.Name} comes in {string.Join(", ", profile.Colors.Select(c => c.Code))}.");

                var o = new JsonObject { ["profile"] = profile.Id };
                if (color is not null) o["color"] = color;
                // maxLength is stored only when it differs from the profile's last listed length,
                // after truncation: with lengths ending at 6000, 6000 stores nothing, while 4500.7
                // stores 4500.
                if (Json.Number(a["maxLength"]) is double m && (int)m != profile.Lengths[^1]) o["maxLength"] = (int)m;
                if ((string?)a["support"] is { } sp)
                {
                    if (!profile.Support.Any(x => x.Id == sp))
                        throw new CommandException($"{profile.Name} is carried on {string.Join(" or ", profile.Support.Select(x => x.Id))}.");
                    // The profile's first support is the default, so only another one is written.
                    if (sp != profile.Support[0].Id) o["support"] = sp;
                }
                if ((string?)a["ridge"] is { } rd)
                {
                    // A profile with no ridge list refuses every ridge argument; otherwise the
                    // first ridge is the default and is left unstored.
                    if (!profile.Ridges.Contains(rd)) throw new CommandException(profile.Ridges.Count == 0
                        ? $"{profile.Name} has one ridge cap." : $"{profile.Name}'s ridge caps are {string.Join(" or ", profile.Ridges)}.");
                    if (rd != profile.Ridges[0]) o["ridge"] = rd;
                }
                if ((string?)a["fixing"] is { } fx)
                {
                    // The fixings are shared by all profiles, and the first one is the default.
                    var fixings = PanelProfiles.Shared.WoodFixings;
                    if (!fixings.Any(x => x.Code == fx))
                        throw new CommandException($"The battens are fixed with {string.Join(" or ", fixings.Select(x => x.Code))}.");
                    if (fx != fixings[0].Code) o["fixing"] = fx;
                }
                var rain = PanelProfiles.Rain;
                // An empty string or "auto" leaves drainage unset, which means automatic; any
                // other id must name a known rainwater system.
                if ((string?)a["drainage"] is { Length: > 0 } d and not "auto")
                {
                    if (rain.Find(d) is null)
                        throw new CommandException($"The rainwater system is Auto, {string.Join(" or ", rain.Systems.Select(x => x.Id))}.");
                    o["drainage"] = d;
                }
                if (a["downpipes"] is JsonValue dn)
                {
                    // Downpipes must be a whole number from 1 to 999: 2.5 and 0 are refused, 3 is
                    // stored as 3. A JSON null isn't a JsonValue, so it leaves downpipes unset,
                    // which is Auto.
                    if (Json.Number(dn) is not { } dnm || dnm < 1 || dnm != Math.Floor(dnm) || dnm > 999)
                        throw new CommandException("The downpipes are a whole number from 1, or Auto.");
                    o["downpipes"] = (int)dnm;
                }
                if (a["rain"] is JsonValue rn)
                {
                    // Writing !(rnm > 0) also refuses NaN, and the rain must not exceed 1. It is
                    // stored only when it differs from the system's default by more than 1e-9.
                    if (Json.Number(rn) is not { } rnm || !(rnm > 0) || rnm > 1) throw new CommandException("The rain's intensity is a positive number of l/s·m² (0.05 by default).");
                    if (Math.Abs(rnm - rain.Rain) > 1e-9) o["rain"] = rnm;
                }
                // A faces argument replaces all exceptions, and null clears them. Without it, the
                // exceptions stored on the roof are copied over.
                if (a.ContainsKey("faces"))
                {
                    var f = RoofPanels.FacesJson(CheckFaces(a["faces"]));
                    if (f is not null) o["faces"] = f;
                }
                else if (roof.Attrs["panels"]?["faces"] is JsonObject kept && kept.Count > 0) o["faces"] = kept.DeepClone();
                attrs["panels"] = o;
                // The roofing material follows the chosen profile and colour.
                RoofPanels.EnsureMaterial(ctx, profile, color ?? profile.Colors.FirstOrDefault()?.Code);

                // A change to the drainage, the downpipes or the rain re-sizes the roof's gutter and downpipe.
                if (a.ContainsKey("drainage") || a.ContainsKey("downpipes") || a.ContainsKey("rain"))
                {
                    // The choice and the rainwater system are read from the roof as it will be, so
                    // the new settings decide the sizes. The ! relies on the panels object written
                    // above yielding a choice.
                    var pick = RoofPanels.ChoiceOf(roof.With(null, attrs, null))!;
                    if (Rainwater.SystemFor(roof.With(null, attrs, null), ctx.Model, profile, pick.Options) is { } system)
                    {
                        // The system's sizes are divided by 1000 into metres (e.g. 125 becomes
                        // 0.125). When no system is found, the roof keeps its earlier gutter and
                        // downpipe sizes.
                        attrs["gutterWidth"] = system.Gutter / 1000.0;
                        attrs["downpipeDiameter"] = system.Pipe / 1000.0;
                    }
                }
            }
            ctx.Replace(roof.With(null, attrs, null));

            return null;
        });

        // One roof plane's exception: skipped by the layout, or restarted at a phase along the eave.
        r.Command("setFacePanels", "Roof plane panels", (ctx, a) =>
        {
            var roof = ctx.Model.Get((string?)a["id"] ?? "");
            if (roof is null || roof.Class != "IfcRoof") throw new CommandException("Pick a roof.");
            var choice = RoofPanels.ChoiceOf(roof);
            // The cast of attrs["panels"] below depends on this check that a panel choice exists.
            if (choice is null) throw new CommandException("The roof names no panel profile: pick one first.");
            // The code is trimmed and must be "A" followed by two or three digits: "A01" and
            // "A123" pass, "a01" and "A1" fail.
            var code = ((string?)a["face"])?.Trim() ?? "";
            if (!FaceCode.IsMatch(code)) throw new CommandException("Name a roof plane by its code (A01, A02…), as Panel layout shows it.");

            // The copy uses ordinal keys, so codes are case-sensitive. Edits here don't touch the
            // choice read from the roof.
            var faces = new Dictionary<string, RoofPanels.FaceRule>(choice.Faces ?? new Dictionary<string, RoofPanels.FaceRule>(), StringComparer.Ordinal);
            var existing = faces.GetValueOrDefault(code) ?? new RoofPanels.FaceRule(false, null);
            bool skip;
            // A skip argument that is missing keeps the plane's current skip, and a missing phase
            // keeps its phase. A phase of null clears it, because CheckPhase returns null.
            if (a["skip"] is JsonValue sk)
            {
                if (!sk.TryGetValue<bool>(out var b)) throw new CommandException("skip is true or false.");
                skip = b;
            }
            else skip = existing.Skip;
            var phase = a.ContainsKey("phase") ? CheckPhase(a["phase"]) : existing.Phase;
            // A rule that neither skips nor sets a phase is dropped, so the stored faces hold only
            // real exceptions.
            if (skip || phase is not null) faces[code] = new RoofPanels.FaceRule(skip, phase);
            else faces.Remove(code);

            var attrs = roof.CloneAttrs();
            var o = (JsonObject)attrs["panels"]!;
            var f = RoofPanels.FacesJson(faces);
            // When FacesJson gives null, the faces key is removed rather than written empty.
            if (f is not null) o["faces"] = f;
            else o.Remove("faces");
            ctx.Replace(roof.With(null, attrs, null));
            return null;
        });

        // The layout of one roof, as set or with the arguments laid over its settings.
        r.Query("layout", (q, a) =>
        {
            // Errors from checking the roof are thrown, not returned, unlike the layout problems
            // below, which come back as a "problem" object.
            var roof = q.Model.Get((string?)a["id"] ?? "");
            if (roof is null || roof.Class != "IfcRoof") throw new CommandException("Pick a roof.");
            try
            {
                // Without a profile the roof is laid as it is set.
                if (a["profile"] == null)
                {
                    if (RoofPanels.ChoiceOf(roof) == null) return new JsonObject { ["problem"] = "The roof names no panel profile." };
                    // RoofPanels.Of is tried first. When it yields nothing, the stored choice is
                    // laid explicitly, so its error reaches the catch as a problem message.
                    var l = RoofPanels.Of(roof, q.Model);
                    if (l is not null) return Done(l);
                    var chosen = RoofPanels.ChoiceOf(roof)!;
                    return Done(RoofPanels.Lay(roof, q.Model,
                        PanelProfiles.Resolve(JsonValue.Create(chosen.Profile), q.Model).WithMaxLength(chosen.MaxLength),
                        chosen.Color, chosen.Options, chosen.Faces));
                }
                // With a profile argument, each option falls back to the stored choice. For
                // drainage, downpipes and rain, the key's presence decides: an explicit null
                // clears the option instead of falling back. Downpipes are truncated here but
                // aren't range-checked as the command does.
                var built = PanelProfiles.Resolve(a["profile"], q.Model).WithMaxLength(Json.Number(a["maxLength"]) is { } m ? (int)m : null);
                var pick = RoofPanels.ChoiceOf(roof);
                var options = new Takeoff.Options(
                    (string?)a["support"] ?? pick?.Support,
                    (string?)a["ridge"] ?? pick?.Ridge,
                    (string?)a["fixing"] ?? pick?.Fixing,
                    a.ContainsKey("drainage") ? (string?)a["drainage"] : pick?.Drainage,
                    a.ContainsKey("downpipes") ? Json.Number(a["downpipes"]) is { } dn ? (int)dn : (int?)null : pick?.Downpipes,
                    a.ContainsKey("rain") ? Json.Number(a["rain"]) : pick?.Rain);
                var faces = a.ContainsKey("faces") ? CheckFaces(a["faces"]) : pick?.Faces;
                return Done(RoofPanels.Lay(roof, q.Model, built, (string?)a["color"], options, faces));
            }
            catch (ArgumentException ex) { return new JsonObject { ["problem"] = ex.Message }; }

            // A layout's wire form, with its cost estimated from the project's article prices.
            JsonObject Done(RoofPanels.Layout layout)
            {
                // The cost is estimated with the IArticlePrices service and added to the layout's
                // JSON under "cost".
                var o = RoofPanels.ToJson(layout);
                o["cost"] = PanelCost.Json(PanelCost.Estimate(layout, q.Services.Get<IArticlePrices>(), q.Model));
                return o;
            }
        });
    }

    /// <summary>A face's phase: a distance along the eave in mm, or none.</summary>
    private static int? CheckPhase(JsonNode? n)
    {
        // Null means no phase. The range 0–10000 is fixed and doesn't depend on the profile.
        // Math.Round rounds halves to even, so 120.4 and 120.5 both give 120, and 121.5 gives 122.
        if (n is null) return null;
        if (Json.Number(n) is not { } v || !double.IsFinite(v) || v < 0 || v > 10000)
            throw new CommandException("A phase is a distance along the eave in mm, from 0 to the profile's useful width.");
        return (int)Math.Round(v);
    }

    /// <summary>A roof plane's code: <c>A01</c>, <c>A02</c>…</summary>
    private static readonly Regex FaceCode = new("^A[0-9]{2,3}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Null gives no exceptions. Each key must be a plane code, each value an object, and each
    /// phase is checked; skip values aren't checked here. FacesOf then builds the rules.
    /// </summary>
    private static Dictionary<string, RoofPanels.FaceRule> CheckFaces(JsonNode? n)
    {
        if (n is null) return [];
        if (n is not JsonObject obj) throw new CommandException("The slopes' exceptions are {\"A01\": {\"skip\": true}, \"A02\": {\"phase\": 120}}.");
        foreach (var (code, rule) in obj)
        {
            if (!FaceCode.IsMatch(code)) throw new CommandException($"„{code}” is not a roof plane's code (A01, A02…).");
            if (rule is not JsonObject o) throw new CommandException($"{code}: an exception is {{skip, phase}}.");
            CheckPhase(o["phase"]);
        }
        return RoofPanels.FacesOf(obj);
    }

    /// <summary>Exports a roof's accessories to one row each, for the shipped <c>roofPanelItems</c> schedule.</summary>
    private sealed class Items : IPartSource
    {
        /// <summary>
        /// Group keys map to schedule headings; a group not listed here is shown under its own key.
        /// </summary>
        private static readonly Dictionary<string, string> Groups = new()
        {
            ["flashings"] = "Flashings",
            ["fixings"] = "Fixings",
            ["support"] = "Support",
        };

        public string Source => "roofPanelItems";
        public string Label => "Roof panel accessories";

        public IEnumerable<ElementPart> PartsOf(IQueryContext q, Entity e)
        {
            // Only roofs whose layout RoofPanels.Of can produce give rows; any other element gives
            // none.
            var l = e.Class == "IfcRoof" ? RoofPanels.Of(e, q.Model) : null;
            if (l is null) return [];

            // k is the item's index in the takeoff, stored as itemOrder. The item schedule sorts
            // by it, so rows keep the takeoff's order. A missing need becomes 0 and a missing need
            // unit an empty string.
            return l.Takeoff.Items.Select((i, k) => ElementPart.Of($"item:{i.Code}",
                ("itemCode", i.Code), ("itemName", i.Name), ("itemGroup", Groups.GetValueOrDefault(i.Group, i.Group)),
                ("itemQuantity", i.Quantity), ("itemUnit", i.Unit), ("itemNeed", i.Need ?? 0), ("itemNeedUnit", i.NeedUnit ?? ""),
                ("itemOrder", (double)k), ("panelProfile", l.Profile.Name)));
        }

        /// <summary>
        /// The second value of each pair is the field's display label.
        /// </summary>
        public IReadOnlyList<(string Name, string Unit)> Fields { get; } =
        [
            ("itemCode", "Item code"), ("itemName", "Item"), ("itemGroup", "Group"), ("itemQuantity", "Quantity"),
            ("itemUnit", "Unit"), ("itemNeed", "Needed"), ("itemNeedUnit", "Needed in"), ("itemOrder", "Order"), ("panelProfile", "Profile"),
        ];
    }

    /// <summary>Exports one roof's panels to a row each — their measures, colour, which plane they lie in, and
    /// whether they're bought or cut from a donor — with the panel's net as its points.</summary>
    private sealed class Parts : IPartSource
    {
        public string Source => "roofPanels";
        public string Label => "Roof panels";

        public IEnumerable<ElementPart> PartsOf(IQueryContext q, Entity e)
        {
            // A layout is built per roof, just as Items does, so both schedules describe the same
            // layout.
            var l = e.Class == "IfcRoof" ? RoofPanels.Of(e, q.Model) : null;
            if (l is null) return [];

            return l.Result.Panels.Select(p =>
            {
                // A panel listed in the layout's Reuse map is cut from its donor. An empty donor
                // marks it as bought: panelBought is true, and panelSheet charges length × gross
                // width, e.g. 4000 mm × 1150 mm gives 4.6 m². A cut panel counts 0 sheet.
                var from = l.Result.Reuse.TryGetValue(p.Id, out var d) ? d.Donor : "";
                // panelRun turns mm into metres. The points are the panel's net outline, placed in
                // 3D on its face at offset 0.
                return ElementPart.Of(p.Id, ("panelCode", p.Id), ("panelProfile", l.Profile.Name), ("panelColor", l.Color ?? ""),
                    ("panelFace", p.Face.Id), ("panelLength", (double)p.Length), ("panelBought", from.Length == 0),
                    ("panelDonor", from), ("panelArea", Math.Round(Clip.Area(p.Poly), 4)), ("panelRun", p.Length / 1000.0),
                    ("panelSheet", from.Length == 0 ? p.Length * l.Profile.GrossWidth / 1e6 : 0.0))
                    with { Points = p.Net.Select(v => p.Face.Xyz(v, 0)).ToArray() };
            });
        }

        /// <summary>
        /// Labels for the panel fields, in the same pairs as the accessory fields.
        /// </summary>
        public IReadOnlyList<(string Name, string Unit)> Fields { get; } =
        [
            ("panelCode", "Panel code"), ("panelProfile", "Profile"), ("panelColor", "Colour"), ("panelFace", "Roof plane"),
            ("panelLength", "Length (mm)"), ("panelBought", "Bought"), ("panelDonor", "Cut from"), ("panelArea", "Area cut (m²)"),
            ("panelRun", "Length (m)"), ("panelSheet", "Sheet bought (m²)"),
        ];
    }
}
