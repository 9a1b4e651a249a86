using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using Zensaren.Alignments;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Ifc;

using System.Text.Json.Nodes;
namespace Zensaren.Ifc;

public static partial class IfcImport
{
    sealed partial class Reader
    {
        public HashSet<string> Reverted { get; } = new();

        /// <summary>
        /// The project's ±0.00 at the file's altitude: the building's elevation, or else
        /// the site's, becomes the elevation of the project's location base, unless that
        /// base has an elevation already.
        /// </summary>
        void RefHeight(Zensaren.Model.IEdit edit)
        {
            // Elevation is read from argument 9 of a building, else argument 11 of a site. The
            // first value that is a number or a typed value wins, and shorter entities give null
            // rather than throwing.
            object? height =
                stepFile.OfType("IFCBUILDING").Select(b => b.Args.Count > 9 ? b[9] : null)
                   .FirstOrDefault(v => v is double or long or StepTyped)
                ?? stepFile.OfType("IFCSITE").Select(s => s.Args.Count > 11 ? s[11] : null)
                   .FirstOrDefault(v => v is double or long or StepTyped);
            if (height is null) return;
            double h = Length(height);
            // A zero or non-finite altitude leaves the project as it is, since a zero shift needs
            // no note.
            if (Math.Abs(h) < 1e-9 || !double.IsFinite(h)) return;
            Entity? project = Spatial.Project(edit.Model);
            // Without a project a building is ensured first, which makes one. This can happen even
            // when the check below then returns.
            if (project is null)
            {
                Spatial.EnsureBuilding(edit);
                project = Spatial.Project(edit.Model);
            }
            // An elevation the project already has always wins over the file's.
            if (Math.Abs(Location.Base(edit.Model).Elevation) > 1e-12) return;   // settled already
            JsonObject jo = project!.CloneAttrs();
            // The location is deep-cloned, and the base is cloned again below. A JsonNode can have
            // only one parent, so reattaching a node that is still held elsewhere would throw.
            JsonObject loc = (jo["location"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
            JsonObject bse = loc["base"] as JsonObject ?? new JsonObject();
            bse["elevation"] = h;
            loc["base"] = bse.DeepClone();
            jo["location"] = loc;
            edit.Replace(project!.With(attrs: jo));
            // The altitude is written with the invariant culture and at most three decimals, so
            // 12.3456 shows as "12.346".
            notes.Add("The project's ±0.00 is at the file's altitude, "
                + h.ToString("0.###", CultureInfo.InvariantCulture) + " m (Manage → Location).");
        }

        /// <summary>
        /// The project's <c>levelDatum.zeroStorey</c> names a storey by the file's Global
        /// Id; it is pointed at the storey made from that entity, or dropped when the file
        /// has no such storey.
        /// </summary>
        void ZeroStorey(Zensaren.Model.IEdit edit)
        {
            // Reference-only imports make no storeys, so the datum is left as it is.
            if (options.ReferenceOnly) return;
            Entity? project = Spatial.Project(edit.Model);
            // This returns when there is no datum or no zeroStorey string, or when that id already
            // names a storey in the model, meaning it is resolved already.
            if (project?.Attrs["levelDatum"] is not JsonObject jd
                || (string?)jd["zeroStorey"] is not { } gid
                || edit.Model.Get(gid) is { Class: "IfcBuildingStorey" }) return;
            StepEntity? datum = stepFile.OfType("IFCBUILDINGSTOREY").FirstOrDefault(x => IfcModel.Str(x[0]) == gid);
            JsonObject pj = project.CloneAttrs();
            JsonObject nd = (JsonObject)jd.DeepClone();
            // storeyOf maps the storey's file entity id to the id of the storey made from it.
            if (datum is not null && storeyOf.TryGetValue(datum.Id, out var id)) nd["zeroStorey"] = id;
            else nd.Remove("zeroStorey");
            // A datum left empty is removed rather than kept as an empty object.
            if (nd.Count > 0) pj["levelDatum"] = nd; else pj.Remove("levelDatum");
            edit.Replace(project.With(attrs: pj));
        }

        List<(string Key, string Value)> PropertiesOf(int id, string setName)
        {
            var props = new List<(string, string)>();
            // An element with no property definitions gives an empty list.
            foreach (int did in definitions.GetValueOrDefault(id) ?? new List<int>())
            {
                var pset = stepFile.Entities.GetValueOrDefault(did);
                // Only property sets whose name, argument 2, equals setName are read. Other
                // definition types are skipped.
                if (pset?.Type != "IFCPROPERTYSET" || Str(pset[2]) != setName) continue;
                foreach (var p in Items(pset[4]))
                    if (p.Type == "IFCPROPERTYSINGLEVALUE" && Str(p[0]) is { } key)
                        props.Add((key, Value(p[2]) is { } v
                            ? (v is bool b2 ? b2 ? "true" : "false"
                                : v is double d ? d.ToString(CultureInfo.InvariantCulture)
                                : v is JsonNode jn ? jn.ToJsonString()
                                : v.ToString() ?? "")
                            : ""));
            }
            return props;
        }

        /// <summary>
        /// Work schedules: the file's tasks, how they nest, what each builds
        /// (IfcRelAssignsToProduct) and consumes (IfcRelAssignsToProcess), grouped by the
        /// work schedule that controls them, are handed to every process importer.
        /// </summary>
        void Processes(Zensaren.Model.IEdit edit)
        {
            var cps = session.Catalog.All<IIfcProcesses>();
            // Nothing is read when no process importer is in the catalog or the file has no tasks.
            if (cps.Count == 0) return;
            // Tasks by id, in file order.
            var tasks = stepFile.OfType("IFCTASK").ToList();
            if (tasks.Count == 0) return;
            // IFC2X3 work schedules give no status date or type here, so those fall back below.
            bool ifc2x3 = stepFile.Schema.StartsWith("IFC2X3", StringComparison.OrdinalIgnoreCase);
            var byId = tasks.ToDictionary(t => t.Id);
            // Which tasks each work schedule controls.
            var controls = stepFile.OfType("IFCRELASSIGNSTOCONTROL").ToList();
            // Only nests whose relating object (argument 4) is a task are kept.
            var nests = stepFile.OfType("IFCRELNESTS").Where(r => byId.ContainsKey(Ref(r[4]))).ToList();
            var parentOf = new Dictionary<int, int>();              // child entity id → parent entity id
            var childOrder = new Dictionary<int, int>();            // child entity id → position in its nest
            foreach (var nest in nests)
            {
                int i = 0;
                foreach (int c in Refs(nest[5]))
                    if (byId.ContainsKey(c)) { parentOf.TryAdd(c, Ref(nest[4])); childOrder.TryAdd(c, i++); }
            }
            // What each task builds and what each consumes.
            var outputs = new Dictionary<int, List<string>>();
            foreach (StepEntity r in stepFile.OfType("IFCRELASSIGNSTOPRODUCT"))
            {
                // The product is argument 6, and outputs name it by its Global Id.
                StepEntity? product = stepFile.Get(r[6]);
                string? name;
                if (product is null || (name = Str(product[0])) is null) continue;
                foreach (int rel in Refs(r[4]))
                    if (byId.ContainsKey(rel))
                        (outputs.TryGetValue(rel, out var l) ? l : outputs[rel] = new()).Add(name);
            }
            var inputs = new Dictionary<int, List<string>>();
            foreach (StepEntity r in stepFile.OfType("IFCRELASSIGNSTOPROCESS"))
            {
                // Only assignments whose relating process (argument 6) is a task count.
                if (!byId.ContainsKey(Ref(r[6]))) continue;
                foreach (int rel in Refs(r[4]))
                {
                    StepEntity? s = stepFile.Get(new StepRef(rel));
                    string? name;
                    // Tasks and task types among the related objects are not inputs, and neither
                    // are objects without a Global Id.
                    if (s is null or { Type: "IFCTASK" or "IFCTASKTYPE" }
                        || (name = Str(s[0])) is null) continue;
                    (inputs.TryGetValue(Ref(r[6]), out var l) ? l : inputs[Ref(r[6])] = new()).Add(name);
                }
            }
            var calendars = stepFile.OfType("IFCWORKCALENDAR").ToList();
            var schedules = stepFile.OfType("IFCWORKSCHEDULE").ToList();
            var claimed = new HashSet<int>();   // tasks already carried by an earlier schedule
            var data = new List<IfcScheduleData>();
            var context = new ProcessImportContext { byId = byId, reader = this, parentOf = parentOf, childOrder = childOrder, claimed = claimed,
                calendars = calendars, controls = controls, ifc2x3 = ifc2x3, outputs = outputs, inputs = inputs, edit = edit };
            foreach (StepEntity ws in schedules)
            {
                var mine = controls
                    .Where(r => Ref(r[6]) == ws.Id).SelectMany(r => Refs(r[4])).Where(byId.ContainsKey)
                    .Select(i => byId[i])
                    .Where(t => claimed.Add(t.Id)).ToList();
                // Status date is argument 11 and type is argument 13. The type defaults to
                // "PLANNED".
                DateTime? status = ifc2x3 ? null : IfcWhen(ws[11]);
                string type = !ifc2x3 ? (ws[13] as StepEnum)?.Value ?? "PLANNED" : "PLANNED";
                // A schedule controlling no unclaimed task is not handed on. A missing Global Id
                // is derived from the entity id, and a missing name becomes "Work schedule".
                if (mine.Count > 0)
                    data.Add(context.BuildSchedule(Str(ws[0]) ?? Step.Guid("schedule", ws.Id.ToString(CultureInfo.InvariantCulture)), Str(ws[2]) ?? "Work schedule", status, type, mine));
            }
            // Tasks no work schedule claims get a schedule of their own.
            var stray = tasks.Where(t => !claimed.Contains(t.Id)).ToList();
            if (stray.Count > 0)
                data.Add(context.BuildSchedule(Step.Guid(FileName ?? "ifc", "schedule"), "Work schedule", null, "PLANNED", stray));
            if (data.Count == 0) return;
            // A name a reader claimed before: a type it places, a storey, or a product made anew.
            var mapped = new Dictionary<string, string>();
            // This maps a file Global Id to the model id of its storey or placed type, first entry
            // winning, then of what a recognizer made of the product, as the gate holds it and a
            // revert left it. Importers get names without an entry back unchanged.
            foreach ((int rel, string id) in storeyOf.Concat(typeIds))
                if (stepFile.Get(new StepRef(rel)) is { } e && Str(e[0]) is { } gid) mapped.TryAdd(gid, id);
            foreach (Gated g in gated)
                if (edit.Model.Get(g.Id) is not null && Str(g.E[0]) is { } gid) mapped.TryAdd(gid, g.Id);
            foreach (IIfcProcesses cp in cps)
            {
                IfcProcessImport r = cp.Import(edit, data, t => mapped.GetValueOrDefault(t, t));
                if (r.Tasks > 0) notes.Add($"Work schedule: {r.Tasks} task(s), {r.Sequences} link(s) (Planning → Gantt).");
                notes.AddRange(r.Notes);
            }
        }

        void PrepareRecognition()
        {
            // The recognizer order is fixed here as the catalog gives it; the first to succeed
            // wins in Recognize.
            recognizers = new ReadOnlyArray<IIfcRecognizer>(session.Catalog.All<IIfcRecognizer>().ToArray());
            recognition = new RecognitionContext(session.Catalog);
            // The relations recognition needs per element, indexed in one pass: fills,
            // openings, types, materials and the parts of an aggregate.
            fillOf = new Dictionary<int, StepEntity>();
            fillIdOf = new Dictionary<string, int>();
            foreach (StepEntity rel in stepFile.OfType("IFCRELFILLSELEMENT"))
                if (stepFile.Get(rel[5]) is { } fill)
                {
                    // A later fill relation for the same element replaces an earlier one.
                    fillOf[Ref(rel[4])] = fill;
                    if (Str(fill[0]) is { } fillGuid) fillIdOf[fillGuid] = fill.Id;
                }
            openingsOf = new Dictionary<int, List<StepEntity>>();
            foreach (StepEntity rel in stepFile.OfType("IFCRELVOIDSELEMENT"))
                if (stepFile.Get(rel[5]) is { Type: "IFCOPENINGELEMENT" } op)
                    (openingsOf.TryGetValue(Ref(rel[4]), out var l) ? l : openingsOf[Ref(rel[4])] = new()).Add(op);
            typeOf = new Dictionary<int, StepEntity>();
            foreach (StepEntity rel in stepFile.OfType("IFCRELDEFINESBYTYPE"))
                if (stepFile.Get(rel[5]) is { } def)
                    foreach (int o in Refs(rel[4])) typeOf[o] = def;
            materialOf = new Dictionary<int, StepEntity>();
            foreach (StepEntity rel in stepFile.OfType("IFCRELASSOCIATESMATERIAL"))
                if (stepFile.Get(rel[5]) is { } mat)
                    foreach (int o in Refs(rel[4])) materialOf[o] = mat;
            partsOf = new Dictionary<int, List<StepEntity>>();
            foreach (StepEntity rel in stepFile.OfType("IFCRELAGGREGATES"))
            {
                // Spatial aggregates are skipped, so parts are only those of element assemblies.
                if (stepFile.Get(rel[4]) is not { } whole
                    || whole.Type is "IFCPROJECT" or "IFCSITE" or "IFCBUILDING" or "IFCBUILDINGSTOREY") continue;
                foreach (int o in Refs(rel[5]))
                    if (stepFile.Entities.GetValueOrDefault(o) is { } part)
                        (partsOf.TryGetValue(whole.Id, out var l) ? l : partsOf[whole.Id] = new()).Add(part);
            }
            // Connections between elements: each end's Global Id and how it connects.
            foreach (StepEntity rel in stepFile.OfType("IFCRELCONNECTSPATHELEMENTS"))
            {
                StepEntity? element = stepFile.Get(rel[5]);
                if (element is null) continue;
                StepEntity? connector = stepFile.Get(rel[6]);
                if (connector is null) continue;
                string? guid = Str(element[0]);
                if (guid is null) continue;
                string? sys = Str(connector[0]);
                if (sys is null) continue;
                // A connection is kept only when both end types, from arguments 10 and 9, parse.
                // Shorter relations give null and are dropped.
                if (ParseConnection(rel.Args.Count > 10 ? Enum(rel[10]) : null) is { } et
                    && ParseConnection(rel.Args.Count > 9 ? Enum(rel[9]) : null) is { } rt)
                    recognition.Connections.Add(new ForeignConnection(guid, et, sys, rt));
            }
        }

        /// <summary>
        /// Tries every recognizer on this file's element, in catalog order, keeping what
        /// the first makes. An element whose Global Id is already placed by an earlier
        /// import is removed first, so what is made in its place carries that id.
        /// </summary>
        bool Recognize(Zensaren.Model.IEdit edit, StepEntity e)
        {
            if (recognition is null) PrepareRecognition();
            // Openings are never recognized on their own; they come with their host.
            if (recognizers.Count == 0 || e.Type == "IFCOPENINGELEMENT") return false;
            string guid = Str(e[0]) ?? "";
            // A missing Global Id gives "" and is rejected with other invalid ids.
            if (!GlobalId.IsValid(guid)) return false;
            bool taken = false;
            // An id made earlier in this import is kept. An element without "imported" is native
            // and is never replaced. Otherwise it is removed, and a success counts as an update.
            if (edit.Model.Get(guid) is { } placed)
            {
                if (!seen.Contains(guid))
                {
                    if (placed.Attrs["imported"] is null) return false;
                    edit.Remove(guid);
                    taken = true;
                }
            }
            // A body already digested on the pool is reused; otherwise it is digested here.
            ForeignElement? f;
            // TryRemove makes each prepared body serve once. Without one, it is digested here on
            // the calling thread.
            if (foreignReady.TryRemove(e.Id, out var ready)) f = ready;
            else f = ForeignOrNull(e, DefaultStorey(edit) ?? "");
            if (f is null) { recognition!.Skip("a body the file describes in a way that could not be read"); return false; }
            foreach (IIfcRecognizer rz in recognizers)
            {
                string? id;
                try { id = rz.Recognize(edit, f, recognition!); }
                catch (CommandException ex) { recognition!.Skip(ex.Message); continue; }
                // A null id means this recognizer does not handle the element.
                if (id is null) continue;
                var madeIds = Recorded(edit, e, id, taken, f.IfcClass, f.Name, f.ObjectType, f.TypeName, f.Properties);
                // The fills of the element's openings, as the file lists them.
                var fillIds = new List<int>();
                foreach (var op in f.Openings)
                    if (op.Fill is not null && fillIdOf != null && fillIdOf.TryGetValue(op.Fill.GlobalId, out int fillStepId))
                    { recognizedFills.Add(fillStepId); fillIds.Add(fillStepId); }
                // Spaces are not gated.
                if (options is { Gate.On: true } && f.IfcClass != "IfcSpace")
                    gated.Add(new Gated(e, id!, f.IfcClass, f.Prisms.Any(p => p.Clipped), madeIds, fillIds));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Records what a recognizer made of this file's element: the made element keeps what the
        /// file said of it and is counted. Returns the other elements made with it.
        /// </summary>
        List<(string Id, string Class)> Recorded(Zensaren.Model.IEdit edit, StepEntity e, string id, bool taken,
            string ifcClass, string? name, string? objectType, string? typeName, JsonObject? properties)
        {
            Entity? made = edit.Model.Get(id);
            // The counts below are taken even when the returned id does not resolve.
            if (made is not null)
            {
                // The made element keeps what the file said of it.
                JsonObject a = made.CloneAttrs();
                a["imported"] = new JsonObject
                {
                    ["ifcClass"] = ifcClass, ["name"] = name, ["objectType"] = objectType,
                    ["typeName"] = typeName,
                    ["properties"] = properties.DeepClone(),
                    ["shape"] = model.Describe(e.Id),
                };
                edit.Replace(made.With(attrs: a));
                seen.Add(id);
            }
            recognized++;
            if (taken) updated++;
            recognizedByClass[ifcClass] = recognizedByClass.GetValueOrDefault(ifcClass) + 1;
            var madeIds = new List<(string Id, string Class)>();
            // madeSeen is a cursor over recognition.Made kept across elements. Elements made
            // since the last call, other than the main one, are counted and tied to this
            // element's gate entry.
            while (madeSeen < recognition!.Made.Count)
            {
                var made2 = edit.Model.Get(recognition.Made[madeSeen]);
                if (made2 is not null && made2.Id != id)
                {
                    recognizedByClass[made2.Class] = recognizedByClass.GetValueOrDefault(made2.Class) + 1;
                    madeIds.Add((made2.Id, made2.Class));
                }
                madeSeen++;
            }
            return madeIds;
        }

        /// <summary>
        /// Lets every recognizer finish, builds the gate's file bodies, and notes what
        /// was left as reference and what the recognizers reported.
        /// </summary>
        void FinishRecognition(Zensaren.Model.IEdit edit)
        {
            if (recognition is null) return;
            // Recognizers finish before the gate, so bodies are measured against completed
            // elements.
            foreach (IIfcRecognizer rz in recognizers) rz.Finish(edit, recognition);
            Gate(edit);
            // Only the six most frequent skip reasons and notes are reported.
            foreach (var (what, count) in recognition.Skipped.OrderByDescending(kv => kv.Value).Take(6))
                notes.Add($"{count} left as reference: {what}.");
            foreach (var group in recognition.Notes.GroupBy(n => n).OrderByDescending(g => g.Count()).Take(6))
                notes.Add(group.Count() > 1 ? $"{group.Count()} × {group.Key}" : group.Key);
        }

        /// <summary>
        /// Applies the type mappings remembered for this file's name (Manage → Map
        /// imported types); types that could be mapped are noted.
        /// </summary>
        void MapTypes(Zensaren.Model.IEdit edit)
        {
            if (recognition is null) return;
            int mapped = TypeMappings.AfterImport(edit, session.Catalog, recognition.CreatedTypes, FileName);
            if (mapped > 0) notes.Add($"{mapped} imported type{(mapped == 1 ? "" : "s")} became the project's, as mapped before (Manage → Map imported types).");
            int could = TypeMappings.Mappable(edit.Model, recognition.CreatedTypes);
            if (could > 0) notes.Add($"{could} type{(could == 1 ? "" : "s")} came with the file where the project has its own of the kind: Manage → Map imported types makes them the project's.");
        }

        /// <summary>
        /// The gate: each gated element's file body is built on the pool, for
        /// <see cref="Enforce"/> to measure the native element against.
        /// </summary>
        void Gate(Zensaren.Model.IEdit edit)
        {
            // Nothing is built when the gate is off or nothing was gated.
            if (!(options is { Gate.On: true } ) || gated.Count == 0) return;
            gateTime = Stopwatch.StartNew();
            var booleans = session.Catalog.Get<ISolidBooleans>();
            model.Warm();
            // Each file body, less its openings, is built on the pool per candidate.
            gateBodies = new ConcurrentDictionary<int, List<MeshBuilder>>();
            // Bodies are written from pool threads, hence the concurrent dictionary. A body that
            // fails under Guarded becomes an empty list.
            Parallel.ForEach(gated, g => gateBodies[g.E.Id] = Guarded(g.E, () => FileBody(g.E, booleans)) ?? new());
            gateTime.Stop();
        }

        void Enforce(Zensaren.Model.IEdit edit)
        {
            // Enforcing needs the bodies from Gate. Its stopwatch is resumed, so the reported time
            // covers both phases.
            if (!(options is { Gate.Enforcing: true }) || gateBodies is null || gateTime is null) return;
            gateTime.Start();
            var booleans = session.Catalog.Get<ISolidBooleans>();
            // Measured against the native element as it is now.
            var checks = Checks(edit.Model, n => RecognitionFidelity.NativeGeometry(n, edit.Model, session.Catalog));
            var byG = ByGid();
            int back = 0;
            // Only the relations appended while reverting, after this mark, are replayed.
            int mark = relations.Count;
            // A revert is stamped onto its check.
            for (int i = 0; i < checks.Count; i++)
                if (checks[i].Measured && !checks[i].Pass && byG.TryGetValue(checks[i].Id, out var g))
                { Revert(edit, g, byG, booleans); checks[i] = checks[i] with { Reverted = true }; back++; }
            // The relations recorded while reverting are applied.
            foreach (var rel in relations.Skip(mark).ToList()) rel(edit);
            WriteContainment(edit);
            // Types left without instances after a revert are dropped.
            if (back > 0) RecognitionFidelity.DropUnusedTypes(edit, recognition);
            gateTime.Stop();
            fidelity = new FidelityReport(options.Gate, checks, back, gateTime.Elapsed.TotalMilliseconds);
            notes.Add(fidelity.Note());
        }
    }
}
