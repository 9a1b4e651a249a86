/*
 * Registers the structural-analysis module with the host: two entity classes (load cases and user
 * combinations), the commands and queries for loads, climate, combinations, analysis, buckling,
 * seismic figures and member checks, and this object as the update, deletion, view-annotation and
 * structural-loads service. Commands check their arguments, edit entities or project attributes
 * through the command context, and throw CommandException on bad input. Most queries hand off to
 * LoadsReport, AnalysisRun, SeismicRun or DesignRun. LoadsReport.Compute is the shared start: the
 * loads, preview and combinations queries and For all build on it, and Actions flattens its user
 * and derived loads into 3D actions that both the preview and the analytical model read. Marks
 * draws each storey's user loads on its plan views.
 */
using Zensaren.Analysis.Design;
using Zensaren.Analysis.Seismic;
using Zensaren.Analysis.Solver;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Analysis;
using System.Text.Json.Nodes;

namespace Zensaren.Analysis;

/// <summary>Structural analysis: the user's loads, the load cases and
/// combinations they group into, snow and wind, the analysis run, buckling,
/// seismic figures and member checks. The analytical model asks the loads
/// section, which gathers every piece.</summary>
public sealed class AnalysisModule : IZensarenModule, IElementUpdate, IDeletion, IViewAnnotations, IStructuralLoads
{
    /// <summary>
    /// The module's id, exposed as a constant so other code can name the module without an
    /// instance.
    /// </summary>
    public const string ModuleId = "analysis";
    public string Id => ModuleId;
    public string Name => "Structural analysis";

    public void Register(IModuleRegistry r)
    {
        // A load case's editable attributes; the category choice is every known category key plus
        // "snow" and "wind", so climate cases fit the same list as occupancy cases.
        r.Class(new("IfcStructuralLoadCase", "Load case", [
            new("code", "Code", "text"),
            new("actionType", "Action", "choice", Choices: LoadCases.ActionTypes),
            new("actionSource", "Source", "choice", Choices: LoadCases.ActionSources),
            new("category", "Category", "choice", Choices:
                [.. Categories.All.Select(c => c.Key), "snow", "wind"]),
            new("selfWeight", "Self weight", "bool"),
            new("windDirection", "Wind towards", "choice", Choices: Climate.Directions),
            new("roofCpe", "Roof coefficients", "choice", Choices: Climate.RoofSets),
        ], "#c2410c", "resource"));
        // A user combination carries only its kind; the rest of its content is written by
        // UserCombinations.Write.
        r.Class(new("IfcStructuralLoadGroup", "Load combination", [
            new("kind", "Kind", "choice", Choices: UserCombinations.Kinds),
        ], "#c2410c", "resource"));
        // UserLoads registers its own classes and tools before the services below refer to
        // UserLoads.Classes.
        UserLoads.Register(r);
        // Projects created from now on receive the combination settings' starting state.
        r.Service<INewProject>(new CombinationSettings.NewProject());
        r.Service<IRuleSection>(LoadRuleSection.Instance);
        r.Service<IRuleSection>(ClimateRuleSection.Instance);
        // Its own update hook, and deleting a load case refuses while loads
        // still use it.
        r.Service<IElementUpdate>(this);
        r.Service<IDeletion>(this);
        r.Service<IViewAnnotations>(this);
        r.Service<IStructuralLoads>(this);
        // The loads' own placement tool.
        r.Service<IElementPlacement>(new UserLoads.Placement());
        // Both tables are offered as targets, one for the loads and one for the cases.
        r.Service<TableTarget>(AnalysisTables.Loads);
        r.Service<TableTarget>(AnalysisTables.Cases);
        // Returns the ids of whatever default cases EnsureDefaults made, as a selection.
        r.Command("defaultCases", "Default load cases", (ctx, _) =>
            AnalysisModule.Ids(LoadCases.EnsureDefaults(ctx)));
        r.Command("addCase", "New load case", (ctx, a) =>
        {
            // LoadCases.Write checks the arguments against the model and returns the name and
            // attributes to store; a bad argument fails there, before any entity is made.
            var (name, attrs) = LoadCases.Write(a, ctx.Model);
            var e = new Entity(ctx.NewId(), "IfcStructuralLoadCase", name, attrs);
            ctx.Add(e);
            return new JsonObject { ["id"] = e.Id };
        });
        r.Command("updateCase", "Change load case", (ctx, a) =>
        {
            // The id must name an existing load case; a missing id becomes "" and fails the same
            // lookup.
            if (ctx.Model.Get((string?)a["id"] ?? "") is not { Class: "IfcStructuralLoadCase" } g)
                throw new CommandException("There is no such load case.");
            // Passing the existing case lets Write merge the arguments into its current
            // attributes.
            var (name, attrs) = LoadCases.Write(a, ctx.Model, g);
            ctx.Replace(g.With(name, attrs));
            return null;
        });
        r.Command("removeCase", "Remove load case", (ctx, a) =>
        {
            if (ctx.Model.Get((string?)a["id"] ?? "") is not { Class: "IfcStructuralLoadCase" } g)
                throw new CommandException("There is no such load case.");
            // An empty set means no load is excused: any load still in this case blocks the
            // removal.
            RefuseInUse(ctx.Model, g, new HashSet<string>());
            ctx.Remove(g.Id);
            return null;
        });
        r.Command("addMissingCases", "Missing load cases", (ctx, _) =>
        {
            // Defaults first, then whatever the rooms use that the list has
            // not got.
            var made = LoadCases.EnsureDefaults(ctx);
            // Categories in use: each room's category, with "none" and duplicates dropped, sorted
            // ordinally so the new cases come out in a stable order.
            var used = ctx.Model.OfClass("IfcSpace").Select(Categories.OfRoom)
                .Where(c => c != "none").Distinct(StringComparer.Ordinal)
                .OrderBy(c => c, StringComparer.Ordinal);
            // A category gets a case only when no occupancy case takes it yet; e.g. rooms using
            // "A" and "B" with a case for "A" add just "B".
            foreach (var cat in used)
                if (LoadCases.Taking(LoadCases.All(ctx.Model), "occupancy", cat, null) is null)
                    made.Add(LoadCases.EnsureCategory(ctx, cat));
            return AnalysisModule.Ids(made);
        });
        r.Command("setOccupancy", "Category of use", (ctx, a) =>
        {
            // Every id must be a room; the first one that is not aborts the command.
            var ids = Args.Ids(a);
            if (ids.Count == 0) throw new CommandException("Select the rooms.");
            var cat = (string?)a["category"];
            // A null category clears it, "none" is stored as given, and anything else must be a
            // known category key.
            if (cat is not null and not "none" && Categories.Of(cat) is null)
                throw new CommandException($"„{cat}” is not a category of use: one of " +
                    $"{string.Join(", ", Categories.All.Select(c => c.Key))}, or none.");
            foreach (var id in ids)
            {
                if (ctx.Model.Get(id) is not { Class: "IfcSpace" } room)
                    throw new CommandException("A category of use is a room's.");
                // A null category removes the attribute, so the room falls back to no stored
                // category.
                var attrs = room.CloneAttrs();
                if (cat is null) attrs.Remove("loadCategory");
                else attrs["loadCategory"] = cat;
                ctx.Replace(room.With(attrs: attrs));
            }
            // Entering a category the list lacks brings it in, for the rooms
            // now using it.
            if (cat is not null and not "none") LoadCases.EnsureCategory(ctx, cat);
            return null;
        });
        // Sets or clears the project's own imposed load for one category, in kN/m².
        r.Command("setImposedLoad", "Imposed load", (ctx, a) =>
        {
            var cat = (string?)a["category"];
            if (Categories.Of(cat) is null)
                throw new CommandException("There is no such category of use.");
            // The override lives on the project entity, so a model without a project has nowhere
            // to keep it.
            var project = Spatial.Project(ctx.Model)
                ?? throw new CommandException("The model has no project.");
            var attrs = project.CloneAttrs();
            // A missing or non-object imposedLoads starts as an empty object.
            var loads = attrs["imposedLoads"] as JsonObject ?? new JsonObject();
            // A null or absent qk removes the override; otherwise it must be finite and from 0 to
            // 1000, e.g. 2.5 is stored and 1500 is refused.
            if (a["qk"] is null) loads.Remove(cat!);
            else if (Model.Json.Number(a["qk"]) is { } q && double.IsFinite(q) && q >= 0 && q <= 1000)
                loads[cat!] = q;
            else throw new CommandException("An imposed load is a number of kN/m², zero or more.");
            // Removing first and storing only a non-empty object means clearing the last override
            // drops the attribute altogether.
            attrs.Remove("imposedLoads");
            if (loads.Count > 0) attrs["imposedLoads"] = loads.DeepClone();
            ctx.Replace(project.With(attrs: attrs));
            return null;
        });
        // Sets snow, wind and a named region on the project's climate; any of the three may be
        // given, and a null clears that part.
        r.Command("setClimate", "Snow and wind", (ctx, a) =>
        {
            // At least one of the three keys must be present.
            if (!a.ContainsKey("snow") && !a.ContainsKey("wind") && !a.ContainsKey("region"))
                throw new CommandException("Say the snow, the wind, a region or both.");
            var project = Spatial.Project(ctx.Model)
                ?? throw new CommandException("The model has no project.");
            var attrs = project.CloneAttrs();
            var clim = attrs["climate"] as JsonObject;
            // Edits go into a deep copy, c, which is written back whole at the end.
            var c = clim is null ? new JsonObject() : (JsonObject)clim.DeepClone();
            bool snowSet = false, windSet = false;
            // The region is applied first so that explicit snow or wind in the same call overrides
            // the region's figures.
            if (a.ContainsKey("region"))
            {
                if (a["region"] is null) c.Remove("region");
                else
                {
                    // An empty region name is refused.
                    var name = (string?)a["region"] is { Length: > 0 } r && r != ""
                        ? r : throw new CommandException("A region is named by its name in the rules' climate list.");
                    // The region must be listed in the rule section in use.
                    var region = ClimateRuleSection.Find(ctx.Model, name)
                        ?? throw new CommandException($"The rules in use list no region „{name}” (Manage → Rules → Climate).");
                    // The region's characteristic snow load replaces s0k while ce, ct and
                    // importance carry over from the current snow, if any.
                    if (region.Sk is { } rs)
                    {
                        var snow = c["snow"] as JsonObject;
                        c["snow"] = Climate.WriteSnow(new JsonObject { ["s0k"] = rs, ["ce"] = snow?["ce"]?.DeepClone(), ["ct"] = snow?["ct"]?.DeepClone(), ["importance"] = snow?["importance"]?.DeepClone() });
                        snowSet = true;
                    }
                    // Likewise the region's wind pressure replaces qb and keeps the current
                    // terrain and importance.
                    if (region.Qb is { } rq)
                    {
                        var wind = c["wind"] as JsonObject;
                        c["wind"] = Climate.WriteWind(new JsonObject { ["qb"] = rq, ["terrain"] = wind?["terrain"]?.DeepClone(), ["importance"] = wind?["importance"]?.DeepClone() });
                        windSet = true;
                    }
                    c["region"] = region.Name;
                }
            }
            // Explicit snow replaces the whole snow object through WriteSnow, which checks its
            // fields; null clears it; any other value is refused.
            if (a.ContainsKey("snow"))
            {
                if (a["snow"] is JsonObject s) { c["snow"] = Climate.WriteSnow(s); snowSet = true; }
                else if (a["snow"] is null) c.Remove("snow");
                else throw new CommandException("The snow is {s0k, ce, ct, importance}.");
            }
            // Same rule for wind.
            if (a.ContainsKey("wind"))
            {
                if (a["wind"] is JsonObject w) { c["wind"] = Climate.WriteWind(w); windSet = true; }
                else if (a["wind"] is null) c.Remove("wind");
                else throw new CommandException("The wind is {qb, terrain, importance}.");
            }
            // A region name whose figures no longer match the rules is
            // dropped; the figures alone speak then.
            if ((string?)c["region"] is { } reg && !Climate.StillOf(ctx.Model, c, reg))
                c.Remove("region");
            // An emptied climate removes the attribute rather than leaving an empty object.
            attrs.Remove("climate");
            if (c.Count > 0) attrs["climate"] = c;
            ctx.Replace(project.With(attrs: attrs));
            // The flags say which of snow and wind were given figures in this call; EnsureCases
            // returns the ids of the cases it adds.
            return AnalysisModule.Ids(Climate.EnsureCases(ctx, snowSet, windSet));
        });
        r.Query("climate", (q, _) => Climate.ToJson(q.Model));
        r.Query("loads", (q, _) => AnalysisModule.LoadsJson(q.Model, LoadsReport.Compute(q)));
        // For each category, qk is the project override if present, otherwise the value from the
        // rule pack, otherwise the category's built-in figure; default skips the override.
        r.Query("categories", (q, _) =>
        {
            var own = Categories.Overrides(q.Model);
            return new JsonArray([.. Categories.All.Select(c => (JsonNode)new JsonObject
            {
                ["key"] = c.Key, ["label"] = c.Label,
                ["qk"] = own.TryGetValue(c.Key, out var v) ? v : Categories.PackQk(q.Model, c.Key) ?? c.Qk,
                ["default"] = Categories.PackQk(q.Model, c.Key) ?? c.Qk,
                ["overridden"] = own.ContainsKey(c.Key),
            })]);
        });
        // Combinations and notes come from one report; options and the list of kinds travel with
        // them for the editor.
        r.Query("combinations", (q, _) =>
        {
            var (combinations, notes) = Combinations.Of(LoadsReport.Compute(q), q.Model);
            return new JsonObject
            {
                ["combinations"] = new JsonArray([.. combinations.Select(c => (JsonNode)Combinations.ToJson(c))]),
                ["options"] = CombinationSettings.Of(q.Model).ToJson(),
                ["kinds"] = new JsonArray([.. UserCombinations.Kinds.Select(k => (JsonNode)k)]),
                ["notes"] = new JsonArray([.. notes.Select(n => (JsonNode)n)]),
            };
        });
        r.Command("setCombinationOptions", "Combination factors", (ctx, a) =>
        {
            CombinationSettings.Write(ctx, a);
            return null;
        });
        r.Command("setCombinationEnabled", "Switch combination", (ctx, a) =>
        {
            // The key is trimmed; an empty or missing key is refused.
            var key = ((string?)a["key"])?.Trim();
            if (string.IsNullOrEmpty(key)) throw new CommandException("Say the combination's key.");
            // enabled must be a JSON boolean; a string such as "true" is refused.
            if (a["enabled"] is not JsonValue v || !v.TryGetValue<bool>(out var on))
                throw new CommandException("Say enabled: true or false.");
            CombinationSettings.Enable(ctx, key, on);
            return null;
        });
        // The returned key "user/" plus the id is the same key the enable settings use for this
        // combination.
        r.Command("addCombination", "New combination", (ctx, a) =>
        {
            var (name, attrs) = UserCombinations.Write(a, ctx.Model);
            var e = new Entity(ctx.NewId(), "IfcStructuralLoadGroup", name, attrs);
            ctx.Add(e);
            return new JsonObject { ["id"] = e.Id, ["key"] = "user/" + e.Id };
        });
        r.Command("updateCombination", "Change combination", (ctx, a) =>
        {
            // Only a user combination entity can be changed here.
            if (ctx.Model.Get((string?)a["id"] ?? "") is not { Class: "IfcStructuralLoadGroup" } g)
                throw new CommandException("There is no such combination of yours.");
            var (name, attrs) = UserCombinations.Write(a, ctx.Model, g);
            ctx.Replace(g.With(name, attrs));
            return null;
        });
        r.Command("removeCombination", "Remove combination", (ctx, a) =>
        {
            if (ctx.Model.Get((string?)a["id"] ?? "") is not { Class: "IfcStructuralLoadGroup" } g)
                throw new CommandException("There is no such combination of yours.");
            // Once the combination is gone, its key is cleared from the disabled set by enabling
            // it, so no stale key remains.
            ctx.Remove(g.Id);
            var key = "user/" + g.Id;
            if (CombinationSettings.Of(ctx.Model).Disabled.Contains(key))
                CombinationSettings.Enable(ctx, key, true);
            return null;
        });
        // Lists one case's actions as areas, lines and points in plan, with their heights.
        r.Query("preview", (q, a) =>
        {
            // The case must be one of the report's cases; a missing caseId matches none and is
            // refused.
            var rep = LoadsReport.Compute(q);
            var caseId = (string?)a["caseId"];
            if (rep.Cases.All(c => c.Id != caseId)) throw new CommandException("There is no such load case.");
            var areas = new JsonArray(); var lines = new JsonArray(); var points = new JsonArray();
            // A derived action reports its source's id, so selecting it finds the element that
            // caused it.
            foreach (var x in AnalysisModule.Actions(q.Model, rep).Where(x => x.CaseId == caseId))
            {
                var o = new JsonObject
                {
                    ["value"] = x.Value, ["direction"] = AnalysisModule.DirectionName(x.Direction),
                    ["id"] = x.Derived ? x.SourceId : x.Id, ["derived"] = x.Derived,
                };
                // Kind "planar" comes out as an area, "curve" as a line, and any other kind as a
                // point.
                switch (x.Kind)
                {
                    case "planar":
                        {
                            // Plan points are rounded by P; z is taken from the first point.
                            o["points"] = new JsonArray([.. x.Points.Select(p => (JsonNode)AnalysisModule.P(p.Xy))]);
                            o["z"] = x.Points[0].Z;
                            // Only when some point's height differs from the first by more than
                            // 1e-6 are full 3D points added, e.g. a sloped roof area.
                            if (x.Points.Any(p => Math.Abs(p.Z - x.Points[0].Z) > 1e-6))
                                o["points3"] = new JsonArray([.. x.Points.Select(p => (JsonNode)new JsonArray(AnalysisModule.R(p.X), AnalysisModule.R(p.Y), AnalysisModule.R(p.Z)))]);
                            areas.Add(o);
                            break;
                        }
                    case "curve":
                        {
                            // A curve is read as its first two points only.
                            o["a"] = AnalysisModule.P(x.Points[0].Xy); o["b"] = AnalysisModule.P(x.Points[1].Xy);
                            o["z"] = x.Points[0].Z;
                            lines.Add(o);
                            break;
                        }
                    default:
                        {
                            o["at"] = AnalysisModule.P(x.Points[0].Xy); o["z"] = x.Points[0].Z;
                            points.Add(o);
                            break;
                        }
                }
            }
            return new JsonObject { ["areas"] = areas, ["lines"] = lines, ["points"] = points };
        });
        // Analysis results, diagrams and contours are all served by AnalysisRun from the query
        // context.
        r.Query("run", (q, _) => AnalysisRun.Of(q).RunJson());
        r.Query("results", (q, a) => AnalysisRun.Results(q, a));
        r.Query("diagram", (q, a) => AnalysisRun.Diagram(q, a));
        r.Query("contours", (q, a) => AnalysisRun.Contours(q, a));
        r.Query("options", (q, _) => AnalysisSettings.Of(q.Model).ToJson());
        r.Command("setOptions", "Analysis options", (ctx, a) =>
        {
            AnalysisSettings.Write(ctx, a);
            return null;
        });
        r.Command("setSupport", "Support springs", (ctx, a) =>
        {
            SupportSettings.Write(ctx, a);
            return null;
        });
        // A missing id is refused inside SupportJson.
        r.Query("supportOptions", (q, a) => SupportJson(q, (string?)a["id"]));
        // Marks bars as tension-only or compression-only, or clears the mark with null.
        r.Command("setOnly", "Tension or compression only", (ctx, a) =>
        {
            var ids = Args.Ids(a);
            if (ids.Count == 0) throw new CommandException("Select the bars.");
            // The key must be present so an omitted value is not taken as a request to clear.
            if (!a.ContainsKey("only"))
                throw new CommandException("Say only: tension, compression or null (both ways).");
            // null clears; otherwise the string must be one of OneWay.Choices.
            string? only = a["only"] is null ? null
                : (string?)a["only"] is { } o && OneWay.Choices.Contains(o) ? o
                : throw new CommandException("Only is tension, compression or null.");
            foreach (var id in ids)
            {
                var e = ctx.Model.Get(id) ?? throw new CommandException("There is no " + id + ".");
                // Loads, load cases and combinations are refused; any other entity takes the
                // attribute.
                if (UserLoads.Classes.Contains(e.Class) || e.Class == "IfcStructuralLoadCase" || e.Class == "IfcStructuralLoadGroup")
                    throw new CommandException("Only a bar works one way.");
                var attrs = e.CloneAttrs();
                if (only is not null) attrs["analysisOnly"] = only;
                else attrs.Remove("analysisOnly");
                ctx.Replace(e.With(attrs: attrs));
            }
            return null;
        });
        // Marks bars as braced by sheeting; with purlins: true, every member the analytical model
        // tags as a roof's purlin is added.
        r.Command("setSheeting", "Braced by sheeting", (ctx, a) =>
        {
            if (!a.ContainsKey("sheeting")) throw new CommandException("Say sheeting: true (braced) or null.");
            // A null sheeting gives false; a boolean gives its value, so false and null both
            // switch bracing off; any other value is refused.
            var on = a["sheeting"] is not null
                ? (a["sheeting"] is JsonValue v && v.TryGetValue<bool>(out var b) ? (bool?)b
                    : throw new CommandException("Sheeting is true or null.")) is { } k && k : false;
            var ids = Args.Ids(a).ToList();
            // A roof's purlins come by its name: the analytical model has
            // read them, so naming them is not a second reading.
            if (a["purlins"] is JsonValue p && p.TryGetValue<bool>(out var byName) && byName)
                ids.AddRange(Zensaren.Platform.Analysis.AnalyticalModel.Build(ctx.Model, ctx.Services, LoadsReport.Options).Roofs
                    .SelectMany(x => x.Members?.Where(kv => kv.Value == "purlin").Select(kv => kv.Key) ?? Array.Empty<string>()));
            // Duplicates, such as a selected purlin also found by name, are written once.
            ids = ids.Distinct().ToList();
            if (ids.Count == 0)
                throw new CommandException(a.ContainsKey("purlins") ? "No framed roof names its purlins." : "Select the bars.");
            foreach (var id in ids)
            {
                var e = ctx.Model.Get(id) ?? throw new CommandException("There is no " + id + ".");
                if (UserLoads.Classes.Contains(e.Class) || e.Class == "IfcStructuralLoadCase" || e.Class == "IfcStructuralLoadGroup")
                    throw new CommandException("Only a bar is braced by sheeting.");
                // A bar already in the asked state is skipped and not replaced.
                if (SheetingSettings.Of(e) == on) continue;
                var attrs = e.CloneAttrs();
                if (on) attrs["analysisSheeting"] = true; else attrs.Remove("analysisSheeting");
                ctx.Replace(e.With(attrs: attrs));
            }
            // The count covers every id handled, including those skipped as unchanged.
            return new JsonObject { ["members"] = ids.Count };
        });
        // Stability: the critical load factors and the governing modes of a
        // combination.
        r.Query("buckling", (q, a) => AnalysisRun.For(q).BucklingJson((string?)a["combination"], (int?)Model.Json.Number(a["modes"]) ?? 6, q.Cancellation));
        // The buckling modes themselves, for the drawing to show as deflections.
        r.Query("bucklingMode", (q, a) => AnalysisRun.For(q).BucklingModeJson(
            (string?)a["combination"] ?? throw new CommandException("Say the combination."),
            (int?)Model.Json.Number(a["mode"]) ?? 1, Model.Json.Number(a["scale"]) is { } s && double.IsFinite(s) ? s : null));
        // Seismic: its own parameters, modes, spectrum and figures.
        r.Command("setSeismic", "Seismic parameters", (ctx, a) =>
        {
            SeismicSettings.Write(ctx, a);
            return null;
        });
        r.Query("seismicOptions", (q, _) => SeismicSettings.Of(q.Model).OptionsJson());
        r.Query("modal", (q, _) => SeismicRun.Of(q).ModalJson());
        // mode defaults to 1; scale follows the same rule as for buckling modes.
        r.Query("mode", (q, a) => SeismicRun.Of(q).ModeShape(
            (int?)Model.Json.Number(a["mode"]) ?? 1,
            Model.Json.Number(a["scale"]) is { } s && double.IsFinite(s) ? s : null));
        r.Query("spectrum", (q, _) => SeismicRun.Of(q).SpectrumJson());
        r.Query("seismic", (q, _) => SeismicRun.Of(q).SeismicJson());
        // Checks of the members, downstream of the analysis.
        r.Query("checks", (q, a) => DesignRun.Of(q).ChecksJson((string?)a["material"], (string?)a["storeyId"]));
        r.Query("check", (q, a) => DesignRun.Of(q).CheckJson(
            (string?)a["id"] ?? throw new CommandException("Say the element (id).")));
        r.Query("walls", (q, _) => DesignRun.Of(q).WallsJson(q.Model));
        r.Query("reinforcement", (q, a) => DesignRun.Of(q).ReinforcementJson((string?)a["id"]));
        r.Query("designOptions", (q, _) => DesignSettings.ToJson(q.Model));
        r.Command("setDesign", "Design values", (ctx, a) => { DesignSettings.Write(ctx, a); return null; });
        // Marks bars as axial (true), beams (false), or lets their section and use decide (null).
        r.Command("setAxial", "Axial member", (ctx, a) =>
        {
            var ids = Args.Ids(a);
            if (ids.Count == 0) throw new CommandException("Select the bars.");
            if (!a.ContainsKey("axial")) throw new CommandException("Say axial: true (a rod or tie), false (a beam) or null (by its section and use).");
            // A present key with null clears; otherwise it must be a JSON boolean.
            bool? axial = a["axial"] is null ? null
                : a["axial"] is JsonValue v && v.TryGetValue<bool>(out var b) ? b
                : throw new CommandException("Axial is true, false or null.");
            foreach (var id in ids)
            {
                var o = ctx.Model.Get(id) ?? throw new CommandException("There is no " + id + ".");
                // Loads and load cases are refused here; other classes take the attribute.
                if (UserLoads.Classes.Contains(o.Class) || o.Class == "IfcStructuralLoadCase")
                    throw new CommandException("Only a bar works axially.");
                var attrs = o.CloneAttrs();
                if (axial.HasValue) attrs["analysisAxial"] = axial.Value; else attrs.Remove("analysisAxial");
                ctx.Replace(o.With(attrs: attrs));
            }
            return null;
        });
        // Sets end releases for end i, end j, or both, on each selected bar.
        r.Command("setReleases", "End releases", (ctx, a) =>
        {
            var ids = Args.Ids(a);
            if (ids.Count == 0) throw new CommandException("Select the bars.");
            if (!a.ContainsKey("i") && !a.ContainsKey("j"))
                throw new CommandException("Say the releases of end i, end j or both.");
            // Both ends are parsed once, before the loop; an absent or null key gives null, so
            // ContainsKey below decides between clearing an end and leaving it alone.
            var i = AnalysisModule.ReleasesOf(a["i"], "i"); var j = AnalysisModule.ReleasesOf(a["j"], "j");
            foreach (var id in ids)
            {
                var o = ctx.Model.Get(id) ?? throw new CommandException("There is no " + id + ".");
                if (UserLoads.Classes.Contains(o.Class) || o.Class == "IfcStructuralLoadCase")
                    throw new CommandException("Releases are a bar's.");
                var attrs = o.CloneAttrs();
                var r = attrs["analysisReleases"] as JsonObject;
                // Edits go into a copy of the bar's current releases, keeping the end not named in
                // this call.
                var releases = r is null ? new JsonObject() : (JsonObject)r.DeepClone();
                if (a.ContainsKey("i"))
                {
                    if (i is null) releases.Remove("i");
                    else releases["i"] = FrameReleases.ToJson(i);
                }
                if (a.ContainsKey("j"))
                {
                    if (j is null) releases.Remove("j");
                    else releases["j"] = FrameReleases.ToJson(j);
                }
                // Releases that leave the bar unstable are refused here,
                // where both ends are in hand.
                if (FrameReleases.Unstable(FrameReleases.Parse(releases["i"]) ?? FrameReleases.Fixed,
                                           FrameReleases.Parse(releases["j"]) ?? FrameReleases.Fixed) is { } why)
                    throw new CommandException($"„{o.Name}”: {why}.");
                attrs.Remove("analysisReleases");
                // A bar with no releases left loses the attribute.
                if (releases.Count > 0) attrs["analysisReleases"] = releases;
                ctx.Replace(o.With(attrs: attrs));
            }
            return null;
        });
    }

    /// <summary>
    /// Describes one support's own spring settings, the typical ones, and the springs the analysis
    /// actually built for it.
    /// </summary>
    private static JsonObject SupportJson(IQueryContext q, string? id)
    {
        // A null id becomes "" and fails the lookup with the same message.
        var e = q.Model.Get(id ?? "") ?? throw new CommandException("Say the support (id).");
        if (!SupportSettings.Classes.Contains(e.Class))
            throw new CommandException($"„{e.Name}” is no footing, column base or slab.");
        var own = SupportSettings.Of(e);
        var o = new JsonObject
        {
            ["id"] = e.Id, ["name"] = e.Name,
            ["kind"] = e.Class == "IfcSlab" ? "slab" : e.Class == "IfcFooting" ? "footing" : "base",
            ["own"] = own?.ToJson(), ["typical"] = SupportSettings.Typical(),
            ["indicative"] = true,
        };
        // The computed springs, for the figures to show: the node's own six
        // and its foundation links' magnitudes.
        var pr = Zensaren.Analysis.Solver.AnalysisRun.Of(q).Problem.Problem;
        var nodes = new JsonArray();
        // Only ground links whose id starts with "support:" or "slab:" followed by this element's
        // id and a colon belong to it.
        foreach (var l in pr.Links.Where(l => l.Ground
            && (l.Id.StartsWith("support:" + e.Id + ":") || l.Id.StartsWith("slab:" + e.Id + ":"))))
        {
            // The link's first node is the one reported.
            var n = l.Nodes[0];
            nodes.Add(new JsonObject
            {
                ["node"] = pr.NodeIds[n],
                ["at"] = new JsonArray(R(pr.Nodes[n].X), R(pr.Nodes[n].Y), R(pr.Nodes[n].Z)),
                ["k"] = new JsonArray(Enumerable.Range(0, 6).Select(d => (JsonNode)R(l.K[d * 6 + d])).ToArray()),
                ["held"] = pr.Held[n] is { } h ? new JsonArray(h.Select(x => (JsonNode)x).ToArray()) : null,
                ["compressionOnly"] = pr.Uplift.Contains(n),
            });
        }
        o["nodes"] = nodes;
        return o;
    }

    /// <summary>A selection, in the order each id gave.</summary>
    private static JsonObject Ids(IEnumerable<string> ids) =>
        new() { ["ids"] = new JsonArray([.. ids.Select(i => (JsonNode)i)]) };

    /// <summary>A point for the json, rounded past the floating noise — an
    /// axis line is keyed by its points' exact values, which must not flap.</summary>
    private static JsonArray P(Vec2 p) => new(Math.Round(p.X, 6), Math.Round(p.Y, 6));
    /// <summary>
    /// Same rounding as P, for single numbers.
    /// </summary>
    private static double R(double v) => Math.Round(v, 6);
    /// <summary>
    /// Vertical wins first: Z below -0.5 is down, above 0.5 is up, then ±x, then +y; anything else,
    /// a zero vector included, is "-y". E.g. (0.7, 0, -0.7) is "down".
    /// </summary>
    private static string DirectionName(Vec3 d) =>
        d.Z < -0.5 ? "down" : d.Z > 0.5 ? "up"
        : d.X > 0.5 ? "+x" : d.X < -0.5 ? "-x" : d.Y > 0.5 ? "+y" : "-y";
    /// <summary>Refuses while a case still holds loads outside the deleted set.</summary>
    private static void RefuseInUse(IModelView m, Entity c, IReadOnlySet<string> deleting)
    {
        // Loads in the deleted set do not count, so a case deleted together with its loads passes.
        var held = LoadCases.UserLoadsOf(m, c.Id).Count(l => !deleting.Contains(l.Id));
        if (held > 0)
            throw new CommandException($"„{c.Str("code") ?? c.Name}” holds {held} load{(held == 1 ? "" : "s")}: move or delete {(held == 1 ? "it" : "them")} first.");
    }

    /// <summary>An end's releases from the arguments: null where none are given.</summary>
    internal static bool[]? ReleasesOf(JsonNode? n, string key) =>
        n is null ? null
        : FrameReleases.Parse(n) ?? throw new CommandException("End " + key + "'s releases are six booleans [ux, uy, uz, rx, ry, rz], or „fixed” or „pinned”.");

    /// <summary>
    /// Builds the loads query's answer: cases with counts and totals, totals per storey and case,
    /// derived loads, categories without a case, and notes.
    /// </summary>
    private static JsonObject LoadsJson(IModelView m, LoadsReport rep)
    {
        var cases = new JsonArray();
        foreach (var c in rep.Cases)
            cases.Add(new JsonObject
            {
                ["id"] = c.Id, ["code"] = c.Code, ["name"] = c.Name, ["actionType"] = c.ActionType, ["actionSource"] = c.ActionSource, ["category"] = c.Category, ["selfWeight"] = c.SelfWeight,
                ["derives"] = new JsonArray([.. c.Derives.Select(d => (JsonNode)d)]),
                ["psi"] = c.Variable ? c.Psi.ToJson() : null,
                ["windDirection"] = c.WindDirection,
                ["roofCpe"] = c.RoofCpe,
                ["userLoads"] = rep.UserLoads.Count(l => l.CaseId == c.Id),
                ["total"] = R(rep.Total(c)),
                ["empty"] = rep.Empty(c),
            });
        // Each storey's figure for a case adds the vertical part of the user loads found in that
        // storey to the totals of the derived loads tagged with it.
        var storeys = new JsonArray();
        foreach (var s in rep.Model.Storeys)
        {
            var by = new JsonObject();
            foreach (var c in rep.Cases)
                by[c.Id] = R(
                    rep.UserLoads.Where(l => l.CaseId == c.Id && Zensaren.Platform.Spatial.StoreyOf(m, l.Entity.Id)?.Id == s.Id).Sum(l => l.Vertical)
                    + rep.Derived.Where(d => d.CaseId == c.Id && d.StoreyId == s.Id).Sum(d => d.Total));
            storeys.Add(new JsonObject { ["id"] = s.Id, ["name"] = s.Name, ["byCase"] = by });
        }
        // Derived loads other than snow and wind are listed one by one.
        var derived = new JsonArray(rep.Derived.Where(d => d.Kind is not ("snow" or "wind")).Select(d => (JsonNode)new JsonObject
        {
            ["kind"] = d.Kind, ["caseId"] = d.CaseId, ["sourceId"] = d.SourceId,
            ["sourceName"] = d.SourceName, ["storeyId"] = d.StoreyId,
            ["value"] = R(d.Value), ["unit"] = d.Unit, ["total"] = R(d.Total),
        }).ToArray());
        // Snow and wind group into one entry per case and source: the
        // project's own loads as the façades, the rest by their name without
        // the zone. The value is the largest, the total the sum.
        foreach (var d in rep.Derived.Where(d => d.Kind is "snow" or "wind")
            .GroupBy(d => (d.Kind, d.CaseId, d.SourceId, Name: d.SourceId == Zensaren.Platform.Spatial.Project(m)?.Id
                ? "Façades" : d.SourceName.Split(", zone ")[0])))
            derived.Add(new JsonObject
            {
                ["kind"] = d.Key.Kind, ["caseId"] = d.Key.CaseId, ["sourceId"] = d.Key.SourceId,
                ["sourceName"] = d.Key.Name, ["storeyId"] = d.First().StoreyId,
                ["value"] = R(d.Max(x => x.Value)), ["unit"] = d.First().Unit, ["total"] = R(d.Sum(x => x.Total)),
            });
        // Categories used by rooms but lacking a case, sorted ordinally, each with its rooms' ids.
        var missing = new JsonArray([.. rep.Missing.OrderBy(x => x.Key, StringComparer.Ordinal)
            .Select(x => (JsonNode)new JsonObject { ["category"] = x.Key, ["rooms"] = new JsonArray([.. x.Value.Select(id => (JsonNode)id)]) })]);
        return new JsonObject
        {
            ["cases"] = cases, ["storeys"] = storeys, ["derived"] = derived,
            ["missing"] = missing,
            ["notes"] = new JsonArray([.. rep.Notes.Select(n => (JsonNode)n)]),
        };
    }

    /// <summary>Every load the model states, the user's and the derived,
    /// flattened into whole-model coordinates.</summary>
    public static List<StructuralActionData> Actions(IModelView m, LoadsReport rep)
    {
        // User actions keep their own entity as source and are not derived; derived actions carry
        // their source id and are marked derived.
        var actions = new List<StructuralActionData>();
        // Only a load in a known case leaves: deleting a case must stop the
        // loads keyed to it, not leave them modelled by id.
        var known = rep.Cases.Select(c => c.Id).ToHashSet();
        // Loads with no case or a case not in the report are dropped.
        foreach (var l in rep.UserLoads.Where(l => l.CaseId is not null && known.Contains(l.CaseId)))
        {
            // Height is the load's storey level plus its own offset, and every point is lifted to
            // it.
            var flat = UserLoads.Level(m, l.Entity) + l.Z;
            actions.Add(new(l.Entity.Id, l.Entity.Name, l.CaseId!, l.ActionKind,
                l.Points.Select(p => p.At(flat)).ToList(), l.Dir, l.Value, l.Entity.Id, false));
        }
        // A derived area is one planar action with its holes; a derived line
        // is one curve per segment.
        foreach (var d in rep.Derived.Where(d => d.CaseId is not null && d.Shape != "none"))
        {
            // A derived load with no direction acts straight down.
            var dir = d.Direction ?? new Vec3(0, 0, -1);
            if (d.Shape == "area")
            {
                // Points3 is used when present, for areas that are not flat; otherwise the plan
                // points sit at d.Z. The key defaults to the kind.
                actions.Add(new(d.SourceId, d.SourceName + ": " + d.Kind, d.CaseId!, "planar",
                    d.Points3 ?? d.Points.Select(p => p.At(d.Z)).ToList(), dir, d.Value, d.SourceId, true, d.Key ?? d.Kind)
                    {
                        // Holes are always placed at d.Z.
                        Holes = d.Holes.Select(h => (IReadOnlyList<Vec3>)h.Select(p => p.At(d.Z)).ToList()).ToList(),
                        Projected = d.Projected,
                    });
                continue;
            }
            // A polyline of n points gives n-1 curves, keyed kind#1, kind#2 and so on when there
            // is more than one segment; a single point gives none.
            for (var i = 0; i + 1 < d.Points.Count; i++)
                actions.Add(new(d.SourceId, d.SourceName + ": " + d.Kind, d.CaseId!, "curve",
                    [d.Points[i].At(d.Z), d.Points[i + 1].At(d.Z)], dir, d.Value, d.SourceId, true,
                    d.Points.Count > 2 ? $"{d.Kind}#{i + 1}" : d.Kind));
        }
        return actions;
    }

    /// <summary>The loads for the analytical model: the cases, the actions
    /// and the static combinations.</summary>
    public StructuralLoadsData For(IQueryContext query, AnalyticalOptions? options = null)
    {
        // options reach the report, which may shape what it finds.
        var rep = LoadsReport.Compute(query, options);
        return new(
            [.. rep.Cases.Select(c => new StructuralLoadCaseData(
                c.Id, c.Code, c.Name, c.ActionType, c.ActionSource, c.SelfWeight))],
            Actions(query.Model, rep),
            [.. Combinations.Static(Combinations.Of(rep, query.Model).Item1)
                .Select(Combinations.ToData)]);
    }

    /// <summary>
    /// After an edit, loads are checked, and combinations and cases are brought to the form Write
    /// produces from empty arguments.
    /// </summary>
    public void Updated(ICommandContext ctx, Entity before, Entity after)
    {
        if (UserLoads.Classes.Contains(after.Class)) UserLoads.Check(ctx.Model, after);
        else if (after.Class == "IfcStructuralLoadGroup")
        {
            // Replaces only when the rewritten attributes differ as JSON, so an entity already in
            // that form is left untouched.
            var attrs = UserCombinations.Write(new JsonObject(), ctx.Model, after).Item2;
            if (attrs.ToJsonString() != after.Attrs.ToJsonString())
                ctx.Replace(after.With(attrs: attrs));
        }
        else if (after.Class == "IfcStructuralLoadCase")
        {
            var attrs = LoadCases.Write(new JsonObject(), ctx.Model, after).Item2;
            if (attrs.ToJsonString() != after.Attrs.ToJsonString())
                ctx.Replace(after.With(attrs: attrs));
        }
    }

    /// <summary>
    /// Always answers false whatever the id, handling no deletion itself; refusals come from Check.
    /// </summary>
    public bool Delete(ICommandContext ctx, string id) => false;

    /// <summary>A load case that still holds loads refuses deletion. Asked
    /// before the pass, about the whole deleted set.</summary>
    public void Check(IModelView m, Entity e, IReadOnlySet<string> deleting)
    {
        // Other classes pass without a check.
        if (e.Class == "IfcStructuralLoadCase") RefuseInUse(m, e, deleting);
    }

    public IEnumerable<ViewMark> Marks(ViewContext c)
    {
        // User loads live in storeys: they draw on the plans of their own
        // storey.
        if (c.Kind != "plan") yield break;
        // The active storey's own loads, or none with no storey active.
        if (c.View.Str("storeyId") is null) yield break;
        // Loads are drawn in the view's mapped coordinates, so lengths below are scaled by s; e.g.
        // a Scale of 50 gives s = 0.5.
        var m = c.Model;
        var s = c.Scale / 100.0; // sheet metres per metre of building
        // The sheet's text style.
        var st = Standards.ResolveText(c.Book, new JsonObject());
        // The case's code rides every figure, so a schedule's numbers find
        // their load.
        var codes = LoadCases.All(m).ToDictionary(x => x.Id, x => x.Code);
        foreach (var u in UserLoads.All(m))
        {
            // A load with no points draws nothing.
            if (u.Points.Count == 0) continue;
            var storey = Zensaren.Platform.Spatial.StoreyOf(m, u.Entity.Id);
            // Loads outside the view's storey, or in no storey, are skipped.
            if (storey?.Id != c.View.Str("storeyId")) continue;
            var z = UserLoads.Level(m, u.Entity) + u.Z;
            var mk = new ViewMark(u.Entity.Id);
            // The label is the formatted value and unit, with the case code in brackets when it is
            // known.
            var value = UserLoads.Format(u.Value) + " " + UserLoads.Unit(u.Kind)
                + (u.CaseId is not null && codes.TryGetValue(u.CaseId, out var code) ? " (" + code + ")" : "");
            var dir2 = new Vec2(u.Dir.X, u.Dir.Y); // the direction in plan
            switch (u.Kind)
            {
                case "area":
                    {
                        // An outline with a hatch of short parallel strokes,
                        // and the value printed at the middle.
                        var poly = u.Points.Select(p => c.Map(p, z)).ToArray();
                        mk.Polyline(poly, true, "LOADS", 0.35, "#c2410c");
                        // The bounding box of the mapped outline sets the hatch's range.
                        var min = new Vec2(poly.Min(p => p.X), poly.Min(p => p.Y));
                        var max = new Vec2(poly.Max(p => p.X), poly.Max(p => p.Y));
                        // A diagonal hatch of fixed spacing, each chord of the
                        // outline drawn.
                        var spacing = 1.0 * s;
                        var chords = new List<(double a, double b)>();
                        // Each stroke rises at 45° across the box's height h; starting d at min.X
                        // minus h lets strokes that enter from the left edge still reach the box.
                        for (var d = min.X - (max.Y - min.Y); d <= max.X; d += spacing)
                        {
                            var a = new Vec2(d, min.Y);
                            var b = new Vec2(d + (max.Y - min.Y), max.Y);
                            chords.Clear();
                            // Only the parts of each stroke inside the outline are drawn, as
                            // parameter intervals between 0 and 1 along it.
                            Polygon2.InsideIntervals(new[] { poly }, a, b, 0, 1, chords);
                            foreach (var (t0, t1) in chords)
                                mk.Line(a + (b - a) * t0, a + (b - a) * t1, "LOADS", 0.13, "#c2410c");
                        }
                        // An interior point keeps the label inside outlines that are not convex.
                        var at = Polygon2.InteriorPoint(poly);
                        mk.Text(new PenText(at, value, st.Height, 0, "middle", "bottom", false, st.Font, false), "#c2410c");
                        // The outline is the mark's hit area.
                        mk.Hit = (new[] { (IReadOnlyList<Vec2>)poly }, false);
                        break;
                    }
                case "line":
                    {
                        var a2 = c.Map(u.Points[0], z); var b2 = c.Map(u.Points[1], z);
                        mk.Line(a2, b2, "LOADS", 0.5, "#c2410c");
                        // A load with a plan direction draws its arrows that way; a purely
                        // vertical one draws them across the line, on the side of the negated
                        // perpendicular.
                        var along = (b2 - a2).Normalized();
                        var across = dir2.Length > 0.5 ? dir2.Normalized() : -along.Perp;
                        // Five arrows, at the ends, quarters and middle of the line.
                        for (var i = 0; i <= 4; i++) Arrow(mk, a2 + (b2 - a2) * (i / 4.0), across, 0.4 * s, "LOADS");
                        // The label sits at the middle, offset 0.6·s along the perpendicular.
                        mk.Text(new PenText((a2 + b2) * 0.5 + along.Perp * (0.6 * s), value, st.Height, 0, "middle", "bottom", false, st.Font, false), "#c2410c");
                        mk.Edges.Add((a2, b2));
                        break;
                    }
                default:
                    {
                        var a = c.Map(u.Points[0], z);
                        // A point load with no plan direction takes a fixed diagonal arrow.
                        var across = dir2.Length > 0.5 ? dir2.Normalized() : new Vec2(-1, -1).Normalized();
                        Arrow(mk, a, across, 0.8 * s, "LOADS");
                        // The label starts 0.9·s behind the tip, just past the 0.8·s shaft's tail.
                        mk.Text(new PenText(a - across * (0.9 * s), value, st.Height, 0, "start", "bottom", false, st.Font, false), "#c2410c");
                        mk.Edges.Add((a - across * (0.8 * s), a));
                        break;
                    }
            }
            // Every load point is a snap point, at the load's height.
            mk.Snaps.AddRange(u.Points.Select(p => c.Map(p, z)));
            yield return mk;
        }
    }

    /// <summary>
    /// Draws a shaft of the given length ending at tip and two barbs; e.g. length 0.8 gives barbs
    /// 0.24 back and 0.12 to each side.
    /// </summary>
    private static void Arrow(ViewMark mk, Vec2 tip, Vec2 dir, double length, string layer)
    {
        var back = tip - dir * length;
        mk.Line(back, tip, layer, 0.25, "#c2410c");
        var head = length * 0.3;
        mk.Line(tip, tip - dir * head + dir.Perp * (head * 0.5), layer, 0.25, "#c2410c");
        mk.Line(tip, tip - dir * head - dir.Perp * (head * 0.5), layer, 0.25, "#c2410c");
    }
}
