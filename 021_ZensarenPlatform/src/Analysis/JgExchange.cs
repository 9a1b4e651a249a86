/*
 * Builds the exchange JSON and its report from the structural model, and registers the three
 * queries that serve them: a survey, a preview and an export. Export builds the analytical model
 * once, then writes its sections in a fixed order: stories, grids, materials, sections, nodes,
 * frames, shells. Missing values and warnings are gathered along the way. The frame pass reads the
 * principal-axis angles that the section pass stores. Shell sections join the same sections array
 * as each shell is first written. The finished root is checked by JgValidator, and the report's
 * ready flag combines those errors with the missing values, unsupported bases, floating groups and
 * whether any node is restrained.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform.Analysis;

/// <summary>
/// JG Structures analytical exchange: the JSON this program writes for JG's app from a structural model — stories, grids, materials, sections,
/// nodes, frames, shells, supports, in the chosen units, every axis system written down, every unknown value left null.
///
/// Beside the contract's fields it carries a “zensaren” block: every element's own identity, a support's source, the section's geometric axes
/// beside its principal ones, the eccentric member's offsets.
///
/// Its checks are <see cref="JgValidator"/>'s.
/// </summary>
public static class JgExchange
{
    public const string ContractName = "JG_Structures_v2_exchange";
    public const string SchemaVersion = "1.0.0";
    /// <summary>What a material whose type names nothing is listed as, so a member's material_id is always a materials[].id.</summary>
    public const string UnknownMaterial = "zensaren-unknown-material";

    /// <summary>The contract's shape name for each section kind; a kind not listed is written in lower case.</summary>
    private static readonly Dictionary<string, string> Shapes = new()
    {
        ["rectangle"] = "rectangle",
        ["circle"] = "circle",
        ["I"] = "i_wide_flange",
        ["U"] = "channel",
        ["T"] = "tee",
        ["L"] = "angle",
        ["RHS"] = "box",
        ["CHS"] = "pipe",
        ["C"] = "cold_formed_c",
        ["Z"] = "cold_formed_z",
        ["SIGMA"] = "cold_formed_sigma",
    };

    /// <summary>
    /// The frame's local axes, written under the coordinate system and again in the documentation.
    /// </summary>
    public const string AxesText =
        "Local 1 runs from node_i to node_j (a column from its foot up). Before rotation, local 2 is global +X for a vertical frame "
      + "(local 1 within 0.001 rad of Z), else the upward unit vector perpendicular to local 1 in the vertical plane containing it; local 3 = local 1 × local 2 (right-handed). "
      + "local_axis_rotation_deg turns local 2 and 3 about local 1 by the right-hand rule. "
      + "The section's depth h lies along local 2, its width b along local 3: a beam at 0° has its depth vertical (I33 its strong axis); a column at 0° has its depth along X.";

    /// <summary>The strings of a JSON array as a set, or null when the node is not an array.</summary>
    internal static IReadOnlySet<string>? Ids(JsonNode? n) =>
        n is JsonArray a ? a.Select(x => (string?)x).OfType<string>().ToHashSet() : null;

    /// <summary>The export's options, read from a query's arguments.</summary>
    public static Options OptionsFrom(JsonObject a) => new(
        Units.Of((string?)a["units"]),
        new AnalyticalOptions(Ids(a["storeys"]), Ids(a["kinds"]), a["allWalls"] is JsonValue w && w.TryGetValue(out bool all) && all, (string?)a["footings"] == "pinned" ? "pinned" : "fixed", null));

    /// <summary>
    /// The survey and export queries both go through Export or AnalyticalModel.Build. Preview and
    /// export share OptionsFrom, so they see the same model for the same arguments.
    /// </summary>
    public static void Register(IModuleRegistry r)
    {
        // Counts use distinct source ids because one element can be split into several frame or
        // shell pieces. Roofs are counted from IfcRoof shells and "roofs" frames together, so an
        // element present in both is counted once. Slabs exclude IfcRoof, so a roof deck is not
        // also counted as a slab.
        r.Query("jg.survey", (q, _) =>
        {
            // Built with null storey and kind sets, all walls and fixed footings, whatever the
            // caller sends, so the counts describe the model before any choice is made.
            var m = AnalyticalModel.Build(q.Model, q.Services, new AnalyticalOptions(null, null, true, "fixed", null));
            var c = new JsonObject
            {
                ["columns"] = m.Frames.Where(f => f.Source.Category == "columns").Select(f => f.Source.SourceId).Distinct().Count(),
                ["beams"] = m.Frames.Where(f => f.Source.Category == "beams").Select(f => f.Source.SourceId).Distinct().Count(),
                ["members"] = m.Frames.Where(f => f.Source.Category == "members").Select(f => f.Source.SourceId).Distinct().Count(),
                ["walls"] = m.Shells.Where(s => s.Source.Kind == "wall").Select(s => s.Source.SourceId).Distinct().Count(),
                ["slabs"] = m.Shells.Where(s => s.Source.Kind == "slab" && s.Source.IfcClass != "IfcRoof").Select(s => s.Source.SourceId).Distinct().Count(),
                ["roofs"] = m.Shells.Where(s => s.Source.IfcClass == "IfcRoof").Select(s => s.Source.SourceId)
                    .Concat(m.Frames.Where(f => f.Source.Category == "roofs").Select(f => f.Source.SourceId)).Distinct().Count(),
                ["supports"] = m.Nodes.Count(n => n.Restraints is not null),
            };
            return new JsonObject
            {
                ["storeys"] = new JsonArray(m.Storeys.Select(s => (JsonNode)new JsonObject
                {
                    // The elevation is the stored value, not converted, since the survey takes no
                    // units argument.
                    ["id"] = s.Id, ["name"] = s.Name, ["elevation"] = s.Num("elevation"),
                }).ToArray()),
                ["kinds"] = c,
                ["footings"] = "fixed",
            };
        });
        // Runs the whole export but returns only the report; the file itself is discarded.
        r.Query("jg.preview", (q, a) => Export(q, OptionsFrom(a)).report);
        r.Query("jg.export", (q, a) =>
        {
            // The same options as preview, so a preview that reports no errors gives an export
            // that does not throw here.
            var (root, report) = Export(q, OptionsFrom(a));
            // Only the first validator error goes into the message; the full list stays in the
            // report that preview returns.
            if (report["errors"] is JsonArray errs && errs.Count > 0)
                throw new CommandException("The exchange file does not pass its checks: " + (string?)errs[0]);
            var bytes = Encoding.UTF8.GetBytes(root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            // The file travels as base64 in the query result, named after the title or "project"
            // with ".jg.json".
            return new JsonObject
            {
                ["name"] = (q.Title ?? "project") + ".jg.json",
                ["data"] = Convert.ToBase64String(bytes),
                ["report"] = report,
            };
        });
    }

    // Rounded to nine significant digits, so a computed value is written without its floating-point noise.
    private static double R(double x) => x == 0 ? 0 : double.Parse(x.ToString("G9", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

    /// <summary>A number, or null for one that is not finite — JSON has no NaN, and zero would be a lie.</summary>
    private static JsonNode? N(double? x) => x is { } v && double.IsFinite(v) ? JsonValue.Create(R(v)) : null;

    /// <summary>
    /// The exchange file for a model, and the report on it: counts, the validator's errors, warnings, missing values and whether it is ready.
    /// </summary>
    public static (JsonObject root, JsonObject report) Export(IQueryContext q, Options o)
    {
        // All lengths, stresses and densities below pass through u, the units chosen in the
        // options.
        var (kept, u) = (q.Model, o.Units);
        // Everything written below comes from this one analytical model; none of the sections
        // rereads geometry.
        var m = AnalyticalModel.Build(kept, q.Services, o.Analytical);
        // Without a title, every source.file field in the output is null.
        var file = q.Title is { } t ? t + ".zensaren" : null;

        // A copy, so the warnings added below do not change the model's own list; it becomes both
        // documentation.warnings and the report's warnings.
        var notes = new List<string>(m.Notes);

        // ---- project ----
        var proj = kept.OfClass("IfcProject").FirstOrDefault();

        // ---- stories ----
        var stories = new JsonArray();
        // A height that is absent, zero or negative is written as null rather than 0, keeping the
        // null policy stated in the documentation.
        foreach (var s in m.Storeys)
            stories.Add(new JsonObject
            {
                ["id"] = s.Id, ["name"] = s.Name, ["elevation"] = N(u.L(s.Num("elevation"))),
                ["height"] = s.NumOrNull("height") is { } h && h > 0 ? N(u.L(h)) : null,
                ["zensaren"] = new JsonObject { ["globalId"] = s.Id },
            });

        // ---- grids: cartesian only; an oblique model axis does not leave the file ----
        var grids = new JsonArray();
        // Each grid axis is classified by its direction; only axes parallel to X or Y survive.
        foreach (var g in kept.OfClass("IfcGrid"))
        {
            var xs = new JsonArray(); var ys = new JsonArray();
            // A grid with no axes attribute, or one that is not an array, yields no axes and is
            // dropped at the count test below.
            foreach (var ax in (g.Attrs["axes"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
            {
                // An axis whose end points cannot be read is skipped without a note.
                if (Args.TryPoint(ax["a"]) is not Vec2 a || Args.TryPoint(ax["b"]) is not Vec2 b) continue;
                var tag = (string?)ax["tag"] ?? "";
                var d = b - a;
                // A zero-length axis has no direction and is skipped silently.
                if (d.Length < 1e-9) continue;
                // Tolerance relative to length: a=(5,0), b=(5.000001,10) has |dX| = 1e-6 ≤
                // 1e-6·10, so it is a line of constant X written with coordinate 5 in the xs list;
                // the same test on dY puts a horizontal axis in ys at a.Y.
                if (Math.Abs(d.X) <= 1e-6 * d.Length) xs.Add(new JsonObject { ["id"] = tag, ["coordinate"] = N(u.L(a.X)) });
                else if (Math.Abs(d.Y) <= 1e-6 * d.Length) ys.Add(new JsonObject { ["id"] = tag, ["coordinate"] = N(u.L(a.Y)) });
                else notes.Add($"Grid „{g.Name}”, axis {tag}: oblique, a cartesian grid has no place for it (left out).");
            }
            // A grid whose axes were all oblique or unreadable is left out entirely, not written
            // empty.
            if (xs.Count + ys.Count == 0) continue;
            grids.Add(new JsonObject { ["id"] = g.Id, ["type"] = "cartesian", ["x"] = xs, ["y"] = ys, ["zensaren"] = new JsonObject { ["globalId"] = g.Id, ["name"] = g.Name } });
        }

        // ---- materials: their values, each with the standard and grade when one could be read ----
        var materials = new JsonArray();
        // Shared by materials and sections; each entry names the entity, its id and the fields an
        // analysis would need.
        var missing = new JsonArray();
        // Synthetic materials by the name they were made from, so a name resolves to one entity
        // across all members.
        var named = new Dictionary<string, Entity>();
        // Resolution order: a model entity with that id, then whatever Materials.Find returns,
        // then a synthetic one already cached, and only then a new synthetic material.
        Entity? RefMat(string? id)
        {
            if (id is null) return null;
            if ((kept.Get(id) ?? Materials.Find(kept, id)) is { } own) return own;
            if (named.TryGetValue(id, out var made)) return made;
            // A name that matches no project material becomes a synthetic IfcMaterial whose id
            // keeps letters and digits and turns every other character into '-'. For example,
            // "S235 JR" becomes "zensaren-material-S235-JR". The entity is cached in named only
            // when StructuralMaterials can read a grade from it; otherwise RefMat returns null and
            // the member falls back to UnknownMaterial.
            var e = new Entity("zensaren-material-" + new string(id.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()), "IfcMaterial", id, new JsonObject(), null);
            // A synthetic material that yields no grade is not cached, so the same name is rebuilt
            // and tested again on every call and keeps returning null.
            return StructuralMaterials.Of(kept, e).Grade is null ? null : named[id] = e;
        }
        // Uses the same resolution as the materials list, so each member's material_id names an
        // entry that list wrote, or UnknownMaterial.
        string MaterialRef(string? id) => RefMat(id) is { } e ? e.Id : UnknownMaterial;

        // Source names become resolved ids and are deduplicated twice: two names can resolve to
        // the same entity, and every unresolved name collapses into one null that yields the
        // single UnknownMaterial entry.
        foreach (var id in m.Frames.Select(f => f.Source.MaterialId).Concat(m.Shells.Select(s => s.Source.MaterialId))
                                   .Distinct().Select(RefMat).Select(x => x?.Id).Distinct().ToList())
        {
            // A project entity is found by id; a synthetic one is not in the model, so it is
            // looked up among the cached synthetics.
            var mat = id is null ? null : kept.Get(id) ?? named.Values.FirstOrDefault(x => x.Id == id);
            var present = mat is null ? null : StructuralMaterials.Of(kept, mat);
            // Unresolved: every value is null and the source kind is "absent".
            if (mat is null)
            {
                materials.Add(new JsonObject
                { ["id"] = UnknownMaterial, ["name"] = "Unknown material", ["kind"] = "other", ["elastic_modulus"] = null,
                  ["poisson_ratio"] = null, ["yield_strength"] = null, ["compressive_strength"] = null, ["weight_density"] = null,
                  ["source"] = new JsonObject { ["kind"] = "absent", ["note"] = "The element's type names no material." } });
                // Strength is not listed for the unknown material because its kind is "other"; the
                // strength rules below apply only to steel and concrete.
                missing.Add(Missing("materials", UnknownMaterial, "Unknown material", ["elastic_modulus", "poisson_ratio", "weight_density"]));
            }
            else
            {
                // Non-null here because present is computed whenever mat is not null.
                var v = present!;
                var src = new JsonObject();
                // Each value's source is stored under the same key as the value field, so values
                // holds only the properties that were read.
                void put(string key, MaterialValue? x) { if (x is not null) src[key] = x.Source; }
                put("elastic_modulus", v.E); put("poisson_ratio", v.Poisson); put("yield_strength", v.Fy);
                put("compressive_strength", v.Fc); put("weight_density", v.Density);
                // The kind is "standard" when a grade was read, "project_data" when only some
                // values have a source, and otherwise "absent".
                var property = new JsonObject { ["kind"] = v.Grade is not null ? "standard" : src.Count > 0 ? "project_data" : "absent",
                    ["standard"] = v.Standard, ["grade"] = v.Grade, ["file"] = file, ["reference"] = $"Material „{mat.Name}”", ["values"] = src };
                if (v.Sources.Count > 0) property["notes"] = new JsonArray(v.Sources.Select(s => (JsonNode)s).ToArray());
                // A material found through the synthetic cache is flagged as made from its name,
                // not taken from the project.
                if (named.ContainsValue(mat)) property["note"] = $"„{mat.Name}” is not a material of the project: its values are read from the class its name says.";
                materials.Add(new JsonObject
                {
                    ["id"] = mat.Id, ["name"] = mat.Name, ["kind"] = v.Kind,
                    ["elastic_modulus"] = N(v.E is { } e ? u.Stress(e.Value) : null),
                    ["poisson_ratio"] = N(v.Poisson?.Value),
                    ["yield_strength"] = N(v.Fy is { } fy ? u.Stress(fy.Value) : null),
                    ["compressive_strength"] = N(v.Fc is { } fc ? u.Stress(fc.Value) : null),
                    ["weight_density"] = N(v.Density is { } d ? u.WeightDensity(d.Value) : null),
                    ["source"] = property,
                    // The project's material id; null for a material made from its name.
                    ["zensaren"] = new JsonObject { ["materialId"] = named.ContainsValue(mat) ? null : mat.Id },
                });
                // What an analysis needs and the source does not give: named, not invented.
                var lack = new List<string>();
                // Elastic modulus, Poisson's ratio and weight density are needed for every kind.
                if (v.E is null) lack.Add("elastic_modulus");
                if (v.Poisson is null) lack.Add("poisson_ratio");
                // Yield strength is required only for steel and compressive strength only for
                // concrete. For example, concrete with E, ν and fc but no density is listed as
                // missing ["weight_density"].
                if (v.Kind == "steel" && v.Fy is null) lack.Add("yield_strength");
                if (v.Kind == "concrete" && v.Fc is null) lack.Add("compressive_strength");
                if (v.Density is null) lack.Add("weight_density");
                if (lack.Count > 0) missing.Add(Missing("materials", mat.Id, mat.Name, lack));
            }
        }

        // ---- sections: a property that could not be computed is listed as missing, by name ----
        var sections = new JsonArray();
        // Principal-axis angle per section key, filled only for sections whose properties carry
        // geometric-axis values; the frame pass uses it to turn local 2.
        var sectorPrincipal = new Dictionary<string, double>();
        // One entry per section key; when several frames share a key, the first frame's section is
        // the one written.
        foreach (var fr in m.Frames.Select(f => f.Source).DistinctBy(f => f.Section.Key))
        {
            var (json, lack) = FrameSectionJson(fr.Section, u, file);
            // Computed again here, beside FrameSectionJson, only to read whether the section has
            // geometric values and its principal angle.
            var sp = SectionProperties.Of(fr.Section.Shape);
            if (sp?.Geometric is not null) sectorPrincipal[fr.Section.Key] = sp.PrincipalDeg;
            sections.Add(json);
            // Any frame property that came out null is listed by name under the section's key.
            if (lack.Count > 0) missing.Add(Missing("sections", fr.Section.Key, fr.Section.Name, lack));
        }

        // One file, so the thickness is part of the section's id: a 150 wall is not the 200 one.
        var shellThickness = new Dictionary<string, double>();
        // The first shell with a key takes the plain key. A later one with a different thickness
        // gets the key plus thickness×1000 rounded to 0.1. For example, "W1" at 0.2 then 0.15
        // gives "W1" and "W1-150"; a third at 0.15 reuses "W1-150". The comparison is always
        // against the thickness recorded under the plain key.
        string ShellSection(AnalyticalShell s)
        {
            var id = shellThickness.TryGetValue(s.SectionKey, out var th) && Math.Abs(th - s.Thickness) > 1e-6
                ? $"{s.SectionKey}-{Math.Round(s.Thickness * 1000, 1).ToString(CultureInfo.InvariantCulture)}" : s.SectionKey;
            // An id already written is reused, so each section is added once however many shells
            // share it.
            if (shellThickness.ContainsKey(id)) return id;
            shellThickness[id] = s.Thickness;
            sections.Add(new JsonObject
            {
                ["id"] = id, ["name"] = s.SectionName, ["category"] = s.Kind, ["kind"] = "user_defined", ["catalog"] = null,
                ["geometry"] = new JsonObject { ["shape"] = "shell_thin", ["dimensions"] = new JsonObject(), ["source"] = new JsonObject {
                    ["kind"] = "project_data", ["file"] = file, ["reference"] = $"Core layer of „{s.SectionName}”" } },
                ["properties"] = new JsonObject(),
                ["thickness"] = N(u.L(s.Thickness)), ["property_status"] = "derived_user_geometry",
                ["source"] = new JsonObject { ["kind"] = "project_data", ["file"] = file, ["reference"] = $"Core layer of „{s.SectionName}”",
                    ["note"] = "The thickness is the core layer's; finishes are left out of the analytical section." }
            });
            // Shell sections are added while shells are written, so they follow the frame sections
            // in order of first use.
            return id;
        }

        // ---- nodes ----
        var nodes = new JsonArray();
        // Restraints are copied as given; a node without them gets null, not a free array, which
        // the documentation reads as "unknown".
        foreach (var n in m.Nodes)
        {
            // The node's storey id is written as the model gives it.
            var o2 = new JsonObject
            {
                ["id"] = n.Id,
                ["coordinates"] = new JsonArray(N(u.L(n.At.X)), N(u.L(n.At.Y)), N(u.L(n.At.Z))),
                ["story_id"] = n.StoreyId,
                ["restraints"] = n.Restraints is { } rs ? new JsonArray(rs.Select(x => (JsonNode)x).ToArray()) : null,
            };
            // A support's kind and where it comes from.
            if (n.Restraints is not null) o2["zensaren"] = new JsonObject { ["support"] = n.RestraintKind, ["source"] = n.RestraintSource };
            // Node ids are written as the model gives them, and frames and shells refer to them by
            // the same ids.
            nodes.Add(o2);
        }

        // ---- frames ----
        var frames = new JsonArray();
        // Frames are written in model order, each with its own identity block for finding results
        // again.
        foreach (var f in m.Frames)
        {
            // piece and pieces place this frame within its split source element.
            var j = new JsonObject { ["globalId"] = f.Source.SourceId, ["piece"] = f.Piece, ["pieces"] = f.Pieces,
                ["name"] = f.Source.Name, ["ifcClass"] = f.Source.IfcClass };
            if (f.Source.Role is not null) j["role"] = f.Source.Role;
            // A vertical offset within 1e-9 counts as none and is not written.
            if (Math.Abs(f.OffsetZ) > 1e-9) j["offset_z"] = N(u.L(f.OffsetZ));
            if (f.Source.Mirrored) j["mirrored"] = true;
            if (f.Source.Note is { } note) j["note"] = note;
            // A section given about its principal axes turns the frame's local 2 onto them; the geometric rotation rides beside it.
            double twist = f.RotationDeg;
            // The turn is the section's principal angle, negated for a normal member and kept for
            // a mirrored one, because mirroring flips the section's x across. For example,
            // rotation 0 and a 10° angle give −10° (mirrored: +10°), passed through Normalize.
            if (sectorPrincipal.TryGetValue(f.Source.Section.Key, out var dev) && Math.Abs(dev) > 1e-9)
            {
                var turn = f.Source.Mirrored ? dev : -dev;
                twist = AnalyticalModel.Normalize(twist + turn);
                // The unturned rotation and the turn are both kept, so a reader can return to the
                // geometric axes.
                j["geometric_rotation_deg"] = N(f.RotationDeg);
                j["principal_turn_deg"] = N(turn);
            }
            JsonObject? offsets = null;
            // Offsets are written only for an eccentric frame; otherwise end_offsets is null, as
            // the documentation describes. The connection is recorded only in that case.
            if (f.Eccentric)
            {
                offsets = new JsonObject { ["system"] = "global", ["unit"] = u.Length,
                    ["i"] = new JsonArray(N(u.L(f.OffI.X)), N(u.L(f.OffI.Y)), N(u.L(f.OffI.Z))),
                    ["j"] = new JsonArray(N(u.L(f.OffJ.X)), N(u.L(f.OffJ.Y)), N(u.L(f.OffJ.Z))),
                    ["rigid"] = true };
                if (f.Connection is not null) j["connection"] = f.Connection;
            }
            frames.Add(new JsonObject
            {
                ["id"] = f.Id, ["kind"] = f.Source.Kind,
                ["node_i"] = f.I.Id, ["node_j"] = f.J.Id,
                ["section_id"] = f.Source.Section.Key,
                ["material_id"] = MaterialRef(f.Source.MaterialId),
                ["local_axis_rotation_deg"] = N(twist),
                ["end_offsets"] = offsets,
                ["zensaren"] = j,
            });
        }

        // ---- shells ----
        var shells = new JsonArray();
        // Each shell's section id is assigned during this loop, which is also where shell sections
        // are added to the array.
        foreach (var s in m.Shells)
        {
            // The same identity block as frames, without the frame-only fields.
            var j = new JsonObject { ["globalId"] = s.Source.SourceId, ["piece"] = s.Piece, ["pieces"] = s.Pieces,
                ["name"] = s.Source.Name, ["ifcClass"] = s.Source.IfcClass };
            if (s.Source.Note is { } note) j["note"] = note;
            shells.Add(new JsonObject
            {
                ["id"] = s.Id, ["kind"] = s.Source.Kind,
                ["node_ids"] = new JsonArray(s.Nodes.Select(n => (JsonNode)n.Id).ToArray()),
                ["section_id"] = ShellSection(s.Source),
                ["material_id"] = MaterialRef(s.Source.MaterialId),
                ["pier_label"] = null, ["spandrel_label"] = null,
                ["zensaren"] = j,
            });
        }

        // Warnings about the model's connections and supports.
        foreach (var n2 in m.FreeBases)
            notes.Add($"Node {n2.Id} at the foot of {string.Join(", ", m.Frames.Where(f => f.I == n2 || f.J == n2).Select(f => "„" + f.Source.Name + "”")
                    .Concat(m.Shells.Where(s => s.Nodes.Contains(n2)).Select(s => "„" + s.Source.Name + "”")).Distinct())} stands on nothing and has no support: its restraints are null.");
        // Ends that meet no member though one passes within reach. The message counts ends but
        // names at most 8 distinct members, with "…" when there are more than 8 ends.
        var caught = m.FreeEnds.Where(x => !x.Cantilever).ToList();
        if (caught.Count > 0)
            notes.Add($"{caught.Count} frame end(s) meet no other member though one passes within reach: "
                + string.Join(", ", caught.Select(x => $"„{x.Frame.Source.Name}” (by „{x.Near}”)").Distinct().Take(8)) + (caught.Count > 8 ? "…" : "") + ".");
        // Cantilever tips get their own warning, naming at most 6 members.
        var free = m.FreeEnds.Count(x => x.Cantilever);
        if (free > 0)
            notes.Add($"{free} frame end(s) are free: cantilever tips (nothing is near them), "
                + string.Join(", ", m.FreeEnds.Where(x => x.Cantilever).Select(x => "„" + x.Frame.Source.Name + "”").Distinct().Take(6)) + (m.FreeEnds.Count(x => x.Cantilever) > 6 ? "…" : "") + ".");
        // A single floating element is named without a count; a larger group is prefixed with its
        // size and shows at most 6 names.
        foreach (var group in m.Floating)
            notes.Add($"No support holds {(group.Count == 1 ? "" : $"{group.Count} elements joined together: ")}{string.Join(", ", group.Take(6).Select(x => "„" + x + "”"))}{(group.Count > 6 ? "…" : "")}: they are not connected to the supported structure.");
        // Only when nodes exist, so an empty model does not get this warning.
        if (m.Nodes.Count > 0 && !m.Nodes.Any(n => n.Restraints is not null))
            notes.Add("No node is restrained: add footings under the columns and walls, or steel column bases.");

        // What was kept out, with why.
        var left = new JsonArray(m.LeftOut.Select(x => (JsonNode)new JsonObject
        {
            // Each excluded element keeps its id, name, class and the model's reason.
            ["id"] = x.SourceId, ["name"] = x.Name, ["ifcClass"] = x.IfcClass, ["reason"] = x.Reason
        }).ToArray());

        // A local copy of the constant, used both under coordinate_system and in the
        // documentation.
        var AxesText = JgExchange.AxesText;

        // ---- the file ----
        var projectName = proj?.Name is { Length: > 0 } p ? p : q.Title ?? "Project";
        // missing and left_out are cloned into the documentation, and warnings is built twice,
        // because a JsonNode can have only one parent and the originals also go into the report.
        var root = new JsonObject
        {
            ["contract"] = ContractName, ["schema_version"] = SchemaVersion,
            ["project"] = new JsonObject { ["id"] = proj?.Id ?? "zensaren-project", ["name"] = projectName, ["source_application"] = "Zensaren", ["source_file"] = file },
            ["units"] = u.ToJson(),
            ["coordinate_system"] = new JsonObject
            {
                ["handedness"] = "right", ["x_axis"] = "east", ["y_axis"] = "north", ["z_axis"] = "up", ["frame_local_axes"] = AxesText,
            },
            ["stories"] = stories, ["grids"] = grids, ["materials"] = materials, ["sections"] = sections,
            ["nodes"] = nodes, ["frames"] = frames, ["shells"] = shells,
            ["documentation"] = new JsonObject
            {
                ["purpose"] = "The analytical model of a Zensaren project for JG Structures: derived from the physical model, not drawn by an engineer; check it before analysis.",
                ["json_comments_allowed"] = false,
                ["coordinate_order"] = "[X, Y, Z]", ["node_restraint_order"] = "[UX, UY, UZ, RX, RY, RZ]",
                ["null_policy"] = "null: Zensaren does not know the value. It is never 0 and never estimated.",
                ["units_note"] = u.Name == "si" ? "SI: lengths in m, forces in kN, stresses in kN/m2 (kPa), weight densities in kN/m3 (ρ·g, g = 9.80665 m/s2). SI is Zensaren's proposal for the contract's 1.1."
                    : "Zensaren works in SI (m, N, Pa, kg/m3). Converted with 1 kgf = 9.80665 N exactly: lengths ×100 (m → cm), stresses Pa / 98066.5 (kgf/cm2), weight densities kg/m3 × 1e-6 (kgf/cm3, a kilogram weighing one kilogram-force).",
                ["analytical_model"] = "Columns, beams, steel members and a framed roof's timber members on their axes (the section's box centre); load-bearing walls "
                    + "on their core's centre plane up to their top (a wall under a roof or an attached slab follows it), slabs and roof decks on their core's mid-plane, "
                    + "finishes left out. A beam carrying a slab lies in the slab's mid-plane (its eccentricity in zensaren.offset_z); column and wall ends meet the beam or slab at their foot and head; beam ends lie on column axes; slab corners on their supports' nodes (within 0.5 m); points within 1 cm are one node. Eccentric connections (a purlin on a rafter, a rail on a column, a brace on its gusset, a bar ending or crossing near another member's axis or a shell) have their node on the supporting member's axis or the shell's plane, the supporting member split there, and the eccentricity in the frame's end_offsets. Shells are convex and without holes: a non-convex outline is cut at its re-entrant corners (along a support line through the corner first), every piece is split along the beams and walls crossing it and at the nodes on it, and openings (doors, windows, floor and roof openings) are left out as the strips round them; the pieces of one element are GlobalId#n and share their nodes. Curved members are chords (at most 1 mm off the arc). Supports: the lowest column and wall feet on a footing are "
                    + (o.Analytical.Footings == "pinned" ? "pinned (as this export asked; fixed by default)" : "fixed (the default; an export may make them pinned)") + "; a steel column base is pinned or fixed as its connection says.",
                ["end_offsets"] = "A frame's end_offsets, when not null: {\"system\": \"global\", \"unit\": <the length unit>, \"i\": [dx, dy, dz], "
                    + "\"j\": [dx, dy, dz], \"rigid\": true}. i (j) is the vector from node_i (node_j) to the member's own end, in global axes: "
                    + "the flexible member runs between node_i + i and node_j + j, each end joined to its node by a rigid link. "
                    + "[0, 0, 0] at an end without one. The local axes are then those of the member between its own ends.",
                ["frame_local_axes"] = AxesText,
                ["section_axes"] = "A section's depth h lies along local 2 and its width b along local 3: I33 = ∫ y2² dA (bending about local 3, a beam's strong axis), I22 = ∫ y3² dA, about the centroid; S = I / farthest fibre, Z = plastic modulus about the equal-area axis; J the torsion constant (its method in the section's source). "
                    + "An unsymmetric section (an angle, a Z, an outline with a product of inertia) is given about its principal axes: local 2 is the principal axis nearest the section's depth, its angle from the depth "
                    + "folded into local_axis_rotation_deg (zensaren.principal_turn_deg on the frame, zensaren.principal_axes on the section); the geometric axes' values are under the section's zensaren.geometric_axes.",
                ["catalog_policy"] = "Zensaren holds no tabulated profile data: a catalogue profile carries its exact designation and product standard, its properties derived from the nominal dimensions (property_status derived_user_geometry), never verified_tabulated.",
                ["zensaren_namespace"] = "Items may carry a \"zensaren\" object (the element's GlobalId, its piece of it, its name and IFC class, a support's source): Zensaren's own, for a results file to find its elements again; an importer may ignore it.",
                ["analysis_notice"] = missing.Count > 0 ? "Some values needed for analysis are missing (documentation.missing): analyses that need them must stay disabled until they are given."
                    : "Every material and section has the values a linear analysis needs.",
                ["missing"] = missing.DeepClone(), ["left_out"] = left.DeepClone(),
                ["warnings"] = new JsonArray(notes.Select(x => (JsonNode)x).ToArray()),
            },
        };

        // ---- the report ----
        var errors = JgValidator.Validate(root);
        // supports counts restrained nodes. freeEnds and cantilevers split the model's free ends
        // by the same Cantilever flag the warnings use.
        var report = new JsonObject
        {
            ["units"] = u.Name,
            ["counts"] = new JsonObject
            {
                ["stories"] = stories.Count, ["grids"] = grids.Count, ["materials"] = materials.Count, ["sections"] = sections.Count,
                ["nodes"] = nodes.Count, ["frames"] = frames.Count, ["shells"] = shells.Count,
                ["supports"] = m.Nodes.Count(n => n.Restraints is not null),
                ["eccentric"] = m.Frames.Count(f => f.Eccentric),
                ["freeEnds"] = m.FreeEnds.Count(x => !x.Cantilever), ["cantilevers"] = m.FreeEnds.Count(x => x.Cantilever),
            },
            ["errors"] = new JsonArray(errors.Select(x => (JsonNode)x).ToArray()),
            ["warnings"] = new JsonArray(notes.Select(x => (JsonNode)x).ToArray()),
            ["missing"] = missing, ["leftOut"] = left,
            // Ready only when the file passes its checks, nothing is missing, every base and element is supported and some node is restrained;
            // free ends only warn.
            ["ready"] = errors.Count == 0 && missing.Count == 0 && m.FreeBases.Count == 0 && m.Floating.Count == 0
                && m.Nodes.Any(n => n.Restraints is not null),
        };
        // The report is built from the same arrays as the file, so its counts match what was
        // written.
        return (root, report);
    }

    /// <summary>One missing value, named: the entity, what it is called in the source and the fields a linear analysis needs.</summary>
    private static JsonObject Missing(string entity, string id, string name, IEnumerable<string> fields) =>
        new() { ["entity"] = entity, ["id"] = id, ["name"] = name, ["fields"] = new JsonArray(fields.Select(x => (JsonNode)x).ToArray()) };

    /// <summary>One frame cross-section: its geometry in the contract's shape vocabulary, its project-data properties, its provenance.</summary>
    private static (JsonObject section, List<string> missing) FrameSectionJson(FrameSection fs, Units u, string? file)
    {
        // The shape's kind selects both the dimension names written and the contract's shape name.
        var s = fs.Shape;
        // Null when the properties cannot be computed; every property is then null and the status
        // is "pending".
        var sp = SectionProperties.Of(s);
        // A three-part catalogue entry for the designation, or null when the designation is not in
        // the catalogue; the third part is the radius used below.
        var cat = SectionProperties.CatalogueOf(s.Designation);
        // Filled by D, which converts each length and writes null for a non-finite one.
        var dims = new JsonObject { };
        void D(string k, double v) => dims[k] = N(u.L(v));
        // Each case writes the dimension names that shape uses in the exchange vocabulary.
        switch (s.Kind)
        {
            case "rectangle": D("b", s.Width); D("h", s.Depth); break;
            case "circle": D("d", s.Width); break;
            // A pipe's wall thickness comes from the shape's web value.
            case "CHS": D("d", s.Width); D("t", s.Web); break;
            case "RHS":
                D("h", s.Depth); D("b", s.Width); D("t", s.Web);
                // The radius is written only for a catalogued profile with a positive radius.
                if (cat is var (sA, fA, rA) && rA > 0) D("r_outer", rA);    // we carry the outside radius
                break;
            case "SIGMA": case "C": case "Z":
                D("h", s.Depth); D("b", s.Width); D("t", s.Web);
                // The lip is written only when positive, so a plain channel or Z has no lip key.
                if (s.Lip > 0) D("lip", s.Lip);
                break;
            case "L":
                // An angle's leg thickness comes from the flange value.
                D("h", s.Depth); D("b", s.Width); D("t", s.Flange);
                if (cat is var (sL, fL, rL) && rL > 0) D("r", rL);          // the angle's root radius
                break;
            // Also catches any kind outside this switch, which then gets I-shape dimension names.
            default:                                                        // an I, a U, a T: h, b, tw, tf
                D("h", s.Depth); D("b", s.Width); D("tw", s.Web); D("tf", s.Flange);
                if (cat is var (sX, fX, rX) && rX > 0) D("r", rX);
                break;
        }
        // Converted with area, inertia and modulus units (L2, L4, L3); J uses the L4 conversion.
        var props = new JsonObject
        {
            ["area"] = N(sp is null ? null : u.L2(sp.Area)),
            ["I22"] = N(sp is null ? null : u.L4(sp.I22)), ["I33"] = N(sp is null ? null : u.L4(sp.I33)),
            ["S22"] = N(sp is null ? null : u.L3(sp.S22)), ["S33"] = N(sp is null ? null : u.L3(sp.S33)),
            ["Z22"] = N(sp is null ? null : u.L3(sp.Z22)), ["Z33"] = N(sp is null ? null : u.L3(sp.Z33)),
            ["J"] = N(sp is null ? null : u.L4(sp.J)),
        };
        // The reference is the frame section's own source text.
        var src = new JsonObject { ["kind"] = "project_data", ["file"] = file, ["reference"] = fs.Source };
        JsonObject? catalog = null;
        // A catalogued designation makes the section's kind "catalog"; its properties are still
        // the ones computed from the dimensions.
        if (cat is var (std, family, root))
            catalog = new JsonObject { ["standard"] = std, ["family"] = family, ["designation"] = s.Designation,
                ["source"] = new JsonObject { ["kind"] = "zensaren_catalogue", ["reference"] = $"Zensaren's steel profile catalogue: nominal dimensions of {s.Designation}; root radius after {std}" } };
        // The shape name falls back to the kind in lower case when the Shapes table has no entry.
        var json = new JsonObject
        {
            ["id"] = fs.Key, ["name"] = fs.Name, ["category"] = "frame",
            ["kind"] = cat is not null ? "catalog" : "user_defined", ["catalog"] = catalog,
            ["geometry"] = new JsonObject { ["shape"] = Shapes.GetValueOrDefault(s.Kind, s.Kind.ToLowerInvariant()), ["dimensions"] = dims, ["source"] = src },
            ["properties"] = props, ["thickness"] = null,
            ["property_status"] = sp is not null ? "derived_user_geometry" : "pending",
            ["source"] = new JsonObject
            {
                ["kind"] = sp is not null ? "computed" : "absent",
                ["method"] = sp?.Method,
                ["note"] = cat is not null ? "Derived from the nominal dimensions, not taken from a table: Zensaren holds no tabulated profile data, so the section is not verified_tabulated." : null,
            },
        };
        // The section's own: its centroid offset, and its principal and geometric axes when it has geometric values.
        var zensaren = new JsonObject();
        // A centroid within 1e-9 of the box centre is treated as none and not written.
        if (sp is { } here && here.Centroid.Length > 1e-9)
            zensaren["centroid_offset"] = new JsonArray(N(u.L(here.Centroid.X)), N(u.L(here.Centroid.Y)));
        // The same condition that fills the sectorPrincipal map in Export, so a section that shows
        // principal_axes is also one whose frames get a principal turn.
        if (sp is not null && sp.Geometric is { } raw)
        {
            zensaren["principal_axes"] = new JsonObject { ["angle_deg"] = N(sp.PrincipalDeg),
                ["note"] = "The angle, in the section's drawing (x across, y up its depth h), from y to the principal axis taken as local 2, positive towards +x. The properties above are about the principal axes; each frame turns its local 2 onto it (zensaren.principal_turn_deg)." };
            zensaren["geometric_axes"] = new JsonObject {
                ["I22"] = N(u.L4(raw.I22)), ["I33"] = N(u.L4(raw.I33)), ["I23_drawing"] = N(u.L4(raw.Ixy)),
                ["S22"] = N(u.L3(raw.S22)), ["S33"] = N(u.L3(raw.S33)), ["Z22"] = N(u.L3(raw.Z22)), ["Z33"] = N(u.L3(raw.Z33)),
                ["note"] = "About the centroidal axes parallel to the section's width (I33) and depth (I22); I23_drawing = ∫x·y dA in the section's drawing." };
        }
        // The block is added only when it has content, with the centroid note only beside an
        // offset.
        if (zensaren.Count > 0)
        {
            if (zensaren["centroid_offset"] is not null) zensaren["centroid_note"] = "The centroid from the section's box centre, in its drawing (x across, y up the depth): x lies along −local 3 (+local 3 for a mirrored member), y along local 2.";
            json["zensaren"] = zensaren;
        }
        // A property is missing when its value is null, either because it could not be computed or
        // because it came out non-finite; for example, no torsion constant gives ["J"].
        var missing = props.Where(kv => kv.Value is null).Select(kv => kv.Key).ToList();
        return (json, missing);
    }

    /// <summary>The export's units and the analytical model's options.</summary>
    public sealed record Options(Units Units, AnalyticalOptions Analytical);
}
