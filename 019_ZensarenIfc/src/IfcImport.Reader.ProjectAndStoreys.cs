/*
 * Imports an IFC step file into a model edit. It matches or creates storeys and fills `storeyOf`,
 * which `StoreyFor` and `Contain` later read. It merges the project's attributes and project
 * information, maps materials into `materialIds`, and turns property single values into intents.
 * It keeps dropped provision openings as openings of their hosts. Entities and relations are
 * written through `Put` and `Relate`, which update the `seen` set and the counters. `Contain` only
 * queues storey containment in `contained`, so `WriteContainment` must run after the last
 * `Contain` call to write those relations.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Coordination;
using Zensaren.Platform.Documents;

namespace Zensaren.Ifc;

public static partial class IfcImport
{
    sealed partial class Reader
    {
        void ProvisionOpenings(IEdit edit)
        {
            var context = new ModelContext { reader = this, edit = edit };
            // The context is built before the empty check, but no work is done when there are no
            // provisions.
            if (provisions.Count == 0) return;
            var makers = session.Catalog.All<IOpeningMaker>();
            int kept = 0, lost = 0;
            // A missing host or missing provision properties skips the pair without counting it.
            // Only geometry, size or maker failures count as lost.
            foreach (var (hostId, property) in provisions)
            {
                var candidate = new OpeningCandidate { context = context };
                candidate.host = candidate.context.edit.Model.Get(hostId);
                if (candidate.host is null) continue;
                candidate.properties = ProvisionOf(property.Id);
                if (candidate.properties is null) continue;
                candidate.source = candidate.properties.GetValueOrDefault("Source") as string;
                // A source-tagged provision is skipped when an opening already on the host is cut
                // by that same source, so it is never made twice.
                if (candidate.source != null
                    && Provisions.Of(candidate.context.edit.Model, session.Catalog, candidate.host, 0, null).Any(o => candidate.IsCutBySource(o)))
                    continue;

                // Flattens every vertex of every shape item of the provision into one list, used
                // for both the bounding box and the hull.
                var points = model.Shape(property.Id, null).Item1.SelectMany(b => b.Item1.Vertices).ToList();
                (candidate.width, candidate.height) = (candidate.GetScaledNumber("Width"), candidate.GetScaledNumber("Height"));
                // Empty geometry, or a scaled width or height of zero or less, counts as lost.
                if (points.Count == 0 || candidate.width <= 0 || candidate.height <= 0)
                {
                    lost++;
                    continue;
                }

                candidate.min = new Vec3(points.Min(q => q.X), points.Min(q => q.Y), points.Min(q => q.Z));
                candidate.max = new Vec3(points.Max(q => q.X), points.Max(q => q.Y), points.Max(q => q.Z));
                candidate.round = candidate.properties.GetValueOrDefault("Shape") as string == "Round";
                candidate.along = null;
                var hull = Polygon2.ConvexHull(points.Select(q => q.Xy).ToList());
                // Takes the first hull edge whose length is within 0.002 of the width, wrapping
                // from the last vertex back to the first. For example, a width of 0.800 matches an
                // edge of 0.8015 but not one of 0.803. When no edge matches, `along` stays null.
                for (int n = 0; n < hull.Length && !candidate.along.HasValue; n++)
                {
                    var edge = hull[(n + 1) % hull.Length] - hull[n];
                    if (Math.Abs(edge.Length - candidate.width) < 0.002) candidate.along = edge.Normalized();
                }

                try
                {
                    // Select is lazy, so makers are tried in catalog order and the search stops at
                    // the first one that returns a non-null opening.
                    if (makers.Select(m => candidate.MakeOpening(m)).FirstOrDefault(x => x != null) != null) kept++;
                    else lost++;
                }
                catch (Exception ex) when (ex is CommandException or ModelException or ArgumentException or InvalidOperationException)
                {
                    // Only these four exception kinds are counted as lost; any other exception
                    // propagates out of the import.
                    lost++;
                }
            }
            // Notes are added only for non-zero counts, so an import with no provisions leaves no
            // note.
            if (kept > 0) notes.Add($"{kept} provision opening(s) came without the MEP run that cut them: kept as openings of their hosts.");
            if (lost > 0) notes.Add($"{lost} provision opening(s) came without their run and could not be kept as openings.");
        }

        /// <summary>
        /// Builds an intent from property single values. The reserved names go to their own fields,
        /// and the version and part id names are dropped. Every other named value becomes an
        /// attribute, and a later duplicate name overwrites an earlier one.
        /// </summary>
        Intent Parse(IEnumerable<StepEntity> properties)
        {
            var attrs = new JsonObject();
            string? cls = null, predefined = null, host = null, id = null;
            foreach (var property in properties)
            {
                if (property.Type != "IFCPROPERTYSINGLEVALUE") continue;
                if (Str(property[0]) is not string name) continue;
                var value = Value(property[2]);
                switch (name)
                {
                    case "ZensarenVersion":
                    case "ZensarenPartId":
                        continue;
                    case "ZensarenClass":
                        cls = value as string;
                        continue;
                    case "ZensarenPredefinedType":
                        predefined = value as string;
                        continue;
                    case "ZensarenHost":
                        host = value as string;
                        continue;
                    case "ZensarenId":
                        id = value as string;
                        continue;
                    default:
                        // A value of any other kind, such as null, is stored as a present key with
                        // a null node rather than being left out.
                        attrs[name] = value switch
                        {
                            JsonNode node => node,
                            bool b => (JsonNode)b,
                            double n => (JsonNode)n,
                            string s => (JsonNode)s,
                            _ => null,
                        };
                        continue;
                }
            }
            return new Intent(attrs, cls, predefined, host, id);
        }

        /// <summary>
        /// Boolean and logical values are true only for the enum "T", so "F" and "U" both give
        /// false. Text values go through the JSON parse, other typed values are unwrapped
        /// recursively, and integers are widened to double.
        /// </summary>
        static object? Value(object? v) => v switch
        {
            StepTyped { Type: "IFCBOOLEAN" or "IFCLOGICAL", Value: StepEnum flag } => flag.Value == "T",
            StepTyped { Type: "IFCTEXT", Value: string text } => Json(text),
            StepTyped typed => Value(typed.Value),
            double d => d,
            long l => (double)l,
            string s => s,
            StepEnum e => e.Value,
            _ => null,
        };

        /// <summary>
        /// Text that is valid JSON becomes a node, for example "[1,2]" becomes an array, while
        /// plain text such as "hello" fails to parse and is returned unchanged.
        /// </summary>
        static object? Json(string text)
        {
            try
            {
                return JsonNode.Parse(text);
            }
            catch (JsonException)
            {
                return text;
            }
        }

        static bool IsProduct(StepEntity e) => IsProductEntity(e);

        bool Takes(StepEntity e, IReadOnlyDictionary<int, int>? parentOf = null)
        {
            // With no filter every entity is taken. Otherwise the kind filter applies first, and
            // then the storey filter if one is set.
            if (!options.Filtered) return true;
            if (options.Kinds != null && !options.Kinds.Contains(IfcSurvey.KindOf(e))) return false;
            if (options.Storeys == null) return true;
            // The storey resolver is built on first use and cached in `storeyOfProduct` for later
            // calls.
            int storey = (storeyOfProduct ??= IfcSurvey.StoreyResolver(stepFile))(e.Id);
            // A product with no storey (0), or with an id not in the file, gets the name "", so it
            // is kept only when the storey set contains "".
            string name = storey == 0 || !stepFile.Entities.TryGetValue(storey, out var entity) ? "" : Str(entity[0]) ?? "";
            return options.Storeys.Contains(name);
        }

        void Report(string stage, int done, int total) => session.Progress?.Invoke(stage, done, total);

        /// <summary>
        /// True about every 1% of the total and at the end. For total 250 the step is 2, so every
        /// even count is due. For total 50 the step becomes 1, so every call is due. A total of 0
        /// is never due.
        /// </summary>
        static bool Due(int done, int total) => total > 0 && (done == total || done % Math.Max(1, total / 100) == 0);

        /// <summary>
        /// Marks the id as seen. When the id exists with the same class, the entity is updated in
        /// place and counted as updated. With a different class it is removed and re-added. The
        /// `counts` flag lets callers keep an entity out of both counters.
        /// </summary>
        Entity Put(IEdit edit, string id, string cls, string name, JsonObject attrs, string? predefined = null, bool counts = true)
        {
            seen.Add(id);
            var existing = edit.Model.Get(id);
            if (existing is not null)
            {
                if (existing.Class == cls)
                {
                    var changed = existing.With(name, attrs, predefined);
                    edit.Replace(changed);
                    if (counts) updated++;
                    return changed;
                }
                edit.Remove(id);
            }
            var added = new Entity(id, cls, name, attrs, predefined);
            edit.Add(added);
            if (counts) elements++;
            return added;
        }

        void Relate(IEdit edit, string? id, string cls, string relating, string related, JsonObject? attrs = null)
        {
            // Nothing is written when either end is missing or when a relation of this class from
            // `relating` already lists `related`.
            if (edit.Model.Get(relating) is null || edit.Model.Get(related) is null) return;
            var existing = edit.Model.RelationsOf(relating, cls).Where(r => r.Relating == relating).ToList();
            if (existing.Any(r => r.Related.Contains(related))) return;
            // The incoming id is reused only when it is a valid GlobalId and no relation in the
            // model already has it.
            bool keepId = id != null && GlobalId.IsValid(id) && edit.Model.GetRelation(id) == null;
            // Type and material associations go through the edit's own `Relate` when the relating
            // side already has such a relation or the id cannot be kept. Otherwise a new relation
            // with a single related entity is added.
            if (cls is "IfcRelDefinesByType" or "IfcRelAssociatesMaterial" && (existing.Count > 0 || !keepId))
            {
                edit.Relate(cls, relating, related);
                return;
            }
            edit.AddRelation(new Relation(keepId ? id! : edit.NewId(), cls, relating, [related], attrs));
        }

        void Contain(IEdit edit, string elementId, string? storeyId)
        {
            // With no storey given, `DefaultStorey` is used when replacing storeys and some were
            // mapped. Otherwise the model's first storey is used. With no storey at all, nothing
            // is queued.
            storeyId ??= ReplaceStoreys && storeyOf.Count > 0 ? DefaultStorey(edit) : Spatial.Storeys(edit.Model).FirstOrDefault()?.Id;
            if (storeyId == null) return;
            var current = Spatial.StoreyOf(edit.Model, elementId);
            if (current?.Id == storeyId) return;
            // An element already in another storey is unrelated first, so it ends up contained in
            // exactly one storey.
            if (current is not null) edit.Unrelate("IfcRelContainedInSpatialStructure", elementId);
            contained[elementId] = storeyId;
        }

        void WriteContainment(IEdit edit)
        {
            // Queued elements are grouped by storey. Each group is appended to that storey's
            // existing containment relation, or a new relation is created for it.
            foreach (var group in contained.GroupBy(c => c.Value, c => c.Key))
            {
                var existing = edit.Model.RelationsOf(group.Key, "IfcRelContainedInSpatialStructure").FirstOrDefault(r => r.Relating == group.Key);
                if (existing == null)
                    edit.AddRelation(new Relation(edit.NewId(), "IfcRelContainedInSpatialStructure", group.Key, group.ToList(), null));
                else
                    edit.ReplaceRelation(existing with { Related = [.. existing.Related, .. group] });
            }
            // Clearing the queue keeps a second call from appending the same elements again.
            contained.Clear();
            KeepContainmentIds(edit);
        }

        /// <summary>
        /// Two lookups: the product's containing structure, then the model storey mapped from it.
        /// The result is null when either step is missing, for instance when the structure is not a
        /// mapped storey.
        /// </summary>
        string? StoreyFor(int product) =>
            containedIn.TryGetValue(product, out var structure) && storeyOf.TryGetValue(structure, out var storey) ? storey : null;

        void Project(IEdit edit)
        {
            // Reference-only imports leave the project untouched. A file with no project, or a
            // project without an intent, also changes nothing.
            if (options.ReferenceOnly) return;
            var project = stepFile.OfType("IFCPROJECT").FirstOrDefault();
            if (project is null || IntentOf(project.Id, null) is not { } intent) return;

            var entity = Spatial.Project(edit.Model) ?? Spatial.Project(edit.Model);
            if (entity is null)
            {
                // When the model has no project, `EnsureBuilding` is called and the project is
                // then read again.
                Spatial.EnsureBuilding(edit);
                entity = Spatial.Project(edit.Model);
            }
            var attrs = entity.CloneAttrs();
            // Intent attributes are deep-cloned over the existing ones, so intent keys win and
            // other existing keys are kept.
            foreach (var (key, value) in intent.Attrs) attrs[key] = value?.DeepClone();
            locationFromIntent = intent.Attrs.ContainsKey("location");
            ProjectInformation(project.Id, attrs);
            // The name comes from the project's attribute at index 2 and falls back to the
            // existing name.
            edit.Replace(entity.With(Str(project[2]) ?? entity.Name, attrs, null));
        }

        void ProjectInformation(int project, JsonObject attrs)
        {
            // Fills the `info` object from the project information property set, working on a
            // clone of `info` so the existing object is not changed. Nothing is done when the set
            // has no values.
            var values = PropertiesOf(project, "Zensaren_ProjectInformation");
            if (values.Count == 0) return;
            var info = (attrs["info"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
            var custom = info["custom"] as JsonArray ?? new JsonArray();

            var labels = new Dictionary<string, (string? Label, string Type)>();
            // Collects the label and value type of each property in the set: dates become "date",
            // reals and integers become "number", and anything else becomes "text".
            foreach (int id in definitions.GetValueOrDefault(project) ?? [])
            {
                var set = stepFile.Entities.GetValueOrDefault(id);
                if (set is null || set.Type != "IFCPROPERTYSET" || Str(set[2]) != "Zensaren_ProjectInformation") continue;
                foreach (var property in Items(set[4]))
                {
                    if (property.Type != "IFCPROPERTYSINGLEVALUE" || Str(property[0]) is not string key) continue;
                    labels[key] = (Str(property[1]), property[2] switch
                    {
                        StepTyped { Type: "IFCDATE" } => "date",
                        StepTyped { Type: "IFCREAL" or "IFCINTEGER" } => "number",
                        _ => "text",
                    });
                }
            }

            foreach (var (name, value) in values)
            {
                // Empty values are skipped.
                if (value.Length == 0) continue;
                // Known fields are filled only when absent, so values already on the project win.
                if (ProjectInfo.Fields.Any(x => x.Item1 == name))
                {
                    if (info[name] == null) info[name] = value;
                }
                else if (!custom.OfType<JsonObject>().Any(c => string.Equals((string?)c["key"], name, StringComparison.OrdinalIgnoreCase))
                    && Regex.IsMatch(name, "^[A-Za-z][A-Za-z0-9_]{0,39}$"))
                {
                    var (label, type) = labels.GetValueOrDefault(name, (null, "text"));
                    custom.Add(new JsonObject
                    {
                        ["key"] = name,
                        ["label"] = label ?? name,
                        ["type"] = type,
                        ["group"] = "other",
                        ["value"] = value,
                    });
                }
            }
            if (custom.Count > 0) info["custom"] = custom;
            if (info.Count > 0) attrs["info"] = info;
        }

        void Storeys(IEdit edit)
        {
            var building = Spatial.EnsureBuilding(edit);
            var matched = new HashSet<string>();
            foreach (var storey in stepFile.OfType("IFCBUILDINGSTOREY"))
            {
                string globalId = Str(storey[0]) ?? "";
                // The name falls back from attribute 2 to attribute 7 and then to "Level".
                string name = Str(storey[2]) ?? Str(storey[7]) ?? "Level";
                double z = Length(storey[9]);
                // `matched` keeps two IFC storeys from mapping onto the same model storey.
                var free = Spatial.Storeys(edit.Model).Where(x => !matched.Contains(x.Id)).ToList();
                var byId = edit.Model.Get(globalId);
                // A storey with the same GlobalId wins. When storeys are replaced, no other match
                // is tried and a new storey is made. Otherwise the first unmatched storey with the
                // same name, ignoring case, is used, and failing that one whose elevation is
                // within 1e-6.
                var existing = byId is not null && byId.Class == "IfcBuildingStorey" ? byId
                    : ReplaceStoreys ? null
                    : free.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                      ?? free.FirstOrDefault(x => Math.Abs(x.Num("elevation", 0) - z) < 1e-6);
                // Intent attributes are used unless the import is reference-only, then the
                // existing attributes, then an empty object. The elevation is always overwritten,
                // and a height of 3.0 is set only when none is present.
                var attrs = (options.ReferenceOnly ? null : IntentOf(storey.Id, null)?.Attrs) ?? existing?.CloneAttrs() ?? new JsonObject();
                attrs["elevation"] = z;
                if (attrs["height"] == null) attrs["height"] = 3.0;
                if (existing is not null)
                {
                    edit.Replace(existing.With(name, attrs, null));
                    storeyOf[storey.Id] = existing.Id;
                    matched.Add(existing.Id);
                    KeepContainmentId(storey, existing.Id);
                }
                else
                {
                    // A new storey keeps the file's GlobalId when it is valid and unused, and it
                    // is aggregated under the building. Only newly created storeys are counted.
                    var created = new Entity(GlobalId.IsValid(globalId) && edit.Model.Get(globalId) is null ? globalId : edit.NewId(), "IfcBuildingStorey", name, attrs, null);
                    edit.Add(created);
                    edit.Relate("IfcRelAggregates", building.Id, created.Id);
                    storeyOf[storey.Id] = created.Id;
                    matched.Add(created.Id);
                    KeepContainmentId(storey, created.Id);
                    storeys++;
                }
            }
        }

        /// <summary>
        /// Converts to model units and rounds to 9 decimals. For example, 3000 with a scale of
        /// 0.001 gives 3.0.
        /// </summary>
        double Length(object v) => Math.Round(Num(v) * model.Scale, 9);

        void Materials(IEdit edit)
        {
            foreach (var material in stepFile.OfType("IFCMATERIAL"))
            {
                string name = Str(material[0]) ?? "Material";
                var set = Rels.PropertiesOf[material.Id].FirstOrDefault(p => IfcExport.IsIntentSet(Str(p[0])));
                var intent = set == null ? null : Parse(Items(set[2]));
                string id;
                // A material with a valid intent id is written under that id without touching the
                // element counters. The file colour fills `color` only when the intent has no
                // colour.
                if (intent?.ZensarenId is string zensarenId && GlobalId.IsValid(zensarenId))
                {
                    var attrs = intent.Attrs;
                    if (attrs["color"] == null && Colour(material.Id) is string colour) attrs["color"] = colour;
                    MaterialMaps(edit, material.Id, attrs);
                    id = Put(edit, zensarenId, "IfcMaterial", name, attrs, null, false).Id;
                }
                else
                {
                    // `existing` is read before `Ensure`, so a material that `Ensure` creates is
                    // treated as new and takes the file's transparency.
                    var existing = Platform.Materials.Find(edit.Model, name);
                    var found = Platform.Materials.Ensure(edit, name, Colour(material.Id));
                    if (Transparency(material.Id) is double transparency && (existing is null || existing.Attrs["transparency"] == null))
                    {
                        var attrs = found.CloneAttrs();
                        attrs["transparency"] = Math.Round(transparency, 3);
                        found = found.With(null, attrs, null);
                        edit.Replace(found);
                    }
                    // Fill graphics are applied only when the material has none of the graphic
                    // kinds set, so graphics already in the model are kept.
                    if (!MaterialGraphics.Kinds.Any(k => found.Attrs[k] != null))
                    {
                        var graphics = FillGraphics(material.Id, DraftingResources.Patterns(edit.Model));
                        if (graphics != null && graphics.Count > 0)
                        {
                            var attrs = found.CloneAttrs();
                            foreach (var (key, value) in graphics) attrs[key] = value.DeepClone();
                            found = found.With(null, attrs, null);
                            edit.Replace(found);
                        }
                    }
                    id = found.Id;
                    if (ForeignData(found, material) is { } foreign) edit.Replace(foreign);
                }
                // Maps the step material id to the model material id for later lookups.
                materialIds[material.Id] = id;
            }
        }
    }
}
