using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

// The reader's run: what it holds, the order of its passes, and the small readers they share.
public static partial class IfcImport
{
    /// <summary>A task's GlobalId; one without an id gets a stable one from its entity number.</summary>
    internal static string IfcGlobalId(StepEntity e) => IfcModel.Str(e[0]) ?? Step.Guid("task", e.Id.ToString(CultureInfo.InvariantCulture));

    private sealed partial class Reader
    {
        /// <summary>The elements this read left as references, for recognition from their triangles.</summary>
        readonly List<string> referenced = [];

        public Reader(Session session, StepFile file, IfcImportOptions options)
        {
            this.session = session;
            stepFile = file;
            this.options = options;
            model = new IfcModel(file);
            ReadProcesses = true;
            notes = []; definitions = []; containedIn = []; storeyOf = []; typeIds = []; layerSets = []; materialIds = [];
            seen = []; relations = []; contained = []; sketched = []; provisions = []; prepared = new(); unreadable = new();
            carryIndex = new(() => new IfcCarry.Index(file));
            recordsPut = []; bodiless = []; partParents = []; sharedBodies = []; recognizedByClass = []; referencesByClass = [];
            recognizedFills = []; gated = []; foreignReady = new(); foreignFailed = new(); sharedReads = new(); seeThrough = [];
            hashUses = new(); dropped = []; placed = []; contentBodies = []; containmentIds = [];
            foreach (var rel in file.OfType("IFCRELDEFINESBYPROPERTIES"))
                foreach (var o in Refs(rel[4])) (definitions.TryGetValue(o, out var l) ? l : definitions[o] = []).Add(Ref(rel[5]));
            foreach (var rel in file.OfType("IFCRELCONTAINEDINSPATIALSTRUCTURE"))
                foreach (var o in Refs(rel[4])) containedIn.TryAdd(o, Ref(rel[5]));
            foreach (var rel in file.OfType("IFCRELAGGREGATES"))
            {
                var whole = file.Get(rel[4]);
                if (whole is null || whole.Type is "IFCPROJECT" or "IFCSITE" or "IFCBUILDING") continue;
                foreach (var o in Refs(rel[5]))
                {
                    // A part under a storey stands in it; a part under an element stands where its whole does.
                    if (whole.Type == "IFCBUILDINGSTOREY") { containedIn.TryAdd(o, whole.Id); continue; }
                    partParents.TryAdd(o, whole.Id);
                }
            }
            foreach (var (part, whole) in partParents)
                if (containedIn.TryGetValue(whole, out var c)) containedIn.TryAdd(part, c);
        }

        /// <summary>The model storeys the file's storeys became.</summary>
        public IEnumerable<string> FileStoreys => storeyOf.Values.Distinct();

        RelIndexes Rels => rels ??= new RelIndexes(stepFile);

        internal static string? Str(object? v) => IfcModel.Str(v);
        internal static double Num(object? v) => IfcModel.Num(v);
        internal static int Ref(object? v) => IfcModel.Ref(v);
        internal static IEnumerable<int> Refs(object? v) => IfcModel.Refs(v);
        internal List<StepEntity> Items(object? v) => model.Items(v);
        /// <summary>An enumeration's value, or null for anything else.</summary>
        internal static string? Enum(object? v) => (v as StepEnum)?.Value;
        static string ClassName(string upper) => ProperNames.GetValueOrDefault(upper) ?? IfcElementClasses.Resolve(IfcModel.ClassName(upper)) ?? IfcModel.ClassName(upper);

        /// <summary>The spatial and auxiliary classes in their schema spelling, by their upper-case entity names.</summary>
        static Dictionary<string, string> BuildNames() =>
            new[] { "IfcProject", "IfcSite", "IfcBuilding", "IfcBuildingStorey", "IfcSpace", "IfcOpeningElement", "IfcOpeningStandardCase", "IfcAnnotation", "IfcGrid" }
                .ToDictionary(n => n.ToUpperInvariant(), n => n);

        /// <summary>Failures that mean the file describes something in a way that cannot be read.</summary>
        static bool Unreadable(Exception x) => x is FormatException or InvalidOperationException or ArgumentException
            or IndexOutOfRangeException or InvalidCastException or KeyNotFoundException or NullReferenceException or ArithmeticException;

        /// <summary>Runs a read of one element; a failure that Unreadable accepts is remembered and gives null.</summary>
        T? Guarded<T>(StepEntity e, Func<T> read) where T : class
        {
            try { return read(); }
            catch (Exception x) when (Unreadable(x)) { unreadable[e.Id] = x.Message; return null; }
        }

        /// <summary>The file's intent set of an entity — through its property definitions, or the property sets a type holds.</summary>
        Intent? IntentOf(int id, object? sets)
        {
            var set = (definitions.GetValueOrDefault(id) ?? []).Select(d => stepFile.Entities.GetValueOrDefault(d)).Concat(Items(sets))
                .FirstOrDefault(s => s is { Type: "IFCPROPERTYSET" } && IfcExport.IsIntentSet(Str(s[2]) ?? ""));
            return set is null ? null : Parse(Items(set[4]));
        }

        /// <summary>The provision set of an opening: its source, shape and size, or null when it is no provision.</summary>
        Dictionary<string, object>? ProvisionOf(int opening)
        {
            foreach (int d in definitions.GetValueOrDefault(opening) ?? [])
                if (stepFile.Entities.GetValueOrDefault(d) is { Type: "IFCPROPERTYSET" } set && Str(set[2]) == IfcExport.ProvisionSetName)
                    return Items(set[4]).Where(p => p.Type == "IFCPROPERTYSINGLEVALUE" && Str(p[0]) is not null && Value(p[2]) is not null)
                        .GroupBy(p => Str(p[0])!).ToDictionary(g => g.Key, g => Value(g.First()[2])!);
            return null;
        }

        /// <summary>The storey an element without one goes to: the file's storey nearest the ground.</summary>
        string? DefaultStorey(IEdit edit) =>
            storeyOf.Values.Select(edit.Model.Get).OfType<Entity>().OrderBy(s => Math.Abs(s.Num("elevation", 0))).FirstOrDefault()?.Id
            ?? Spatial.Storeys(edit.Model).FirstOrDefault()?.Id;

        /// <summary>The leaves of a door or window: the panel properties of its type, else its own.</summary>
        IReadOnlyList<IfcJoineryPanel>? Panels(StepEntity host, StepEntity? type)
        {
            var sets = (type is null ? [] : Items(type[5])).Concat((definitions.GetValueOrDefault(host.Id) ?? []).Select(d => stepFile.Entities.GetValueOrDefault(d)).OfType<StepEntity>());
            var panels = new List<IfcJoineryPanel>();
            foreach (var p in sets)
            {
                // A door panel gives its operation, width ratio and position; a window panel its operation and position.
                if (p.Type == "IFCDOORPANELPROPERTIES")
                    panels.Add(new IfcJoineryPanel(Enum(p[5]) ?? "NOTDEFINED", Enum(p[7]) ?? "NOTDEFINED", p[6] is null ? null : Num(p[6])));
                else if (p.Type == "IFCWINDOWPANELPROPERTIES")
                    panels.Add(new IfcJoineryPanel(Enum(p[4]) ?? "NOTDEFINED", Enum(p[5]) ?? "NOTDEFINED"));
            }
            return panels.Count > 0 ? panels : null;
        }

        /// <summary>An element assembly without a body of its own: a whole over its parts. False when it has no parts.</summary>
        bool Assembly(IEdit edit, StepEntity e, string gid)
        {
            var rels = Rels.PartsOf[e.Id].Where(r => Ref(r[4]) == e.Id).ToList();
            var parts = rels.SelectMany(r => Refs(r[5]).Select(p => (Rel: r, Part: stepFile.Entities.GetValueOrDefault(p)))).Where(x => Str(x.Part?[0]) is not null).ToList();
            if (parts.Count == 0) return false;
            Put(edit, gid, "IfcElementAssembly", Str(e[2]) ?? "Assembly",
                new JsonObject { ["reference"] = true, ["ifcClass"] = "IfcElementAssembly", ["objectType"] = Str(e[4]), ["properties"] = PropertiesJson(e.Id) }, null, false);
            references++;
            referencesByClass["IfcElementAssembly"] = referencesByClass.GetValueOrDefault("IfcElementAssembly") + 1;
            var storey = StoreyFor(e.Id);
            relations.Add(x => Contain(x, gid, storey));
            foreach (var (rel, part) in parts)
            {
                string partId = Str(part![0])!, relId = Str(rel[0])!;
                relations.Add(x => Relate(x, relId, "IfcRelAggregates", gid, partId));
            }
            return true;
        }

        /// <summary>One element's body and what goes with it, read from the file without touching the model.</summary>
        Prepared Prepare(StepEntity e, ISolidBooleans booleans)
        {
            var shared = model.SharedKey(e.Id);
            BodyRead body;
            KeptOpenings? kept = null;
            if (shared is { } s) body = SharedRead(s.Key, booleans);
            else
            {
                var parts = OwnBody(e, booleans, out var uncut);
                body = Read(parts.Select(p => (p.Name, p.Material, p.Vertices, (IReadOnlyList<(int I, int J, int K)>)p.Triangles)).ToList());
                if (Openings(e, booleans) is { } openings)
                    kept = new KeptOpenings(uncut?.Select(p => (p.Name, p.Material, p.Vertices, p.Triangles)).ToList(), openings);
            }
            var (lines, sections, elevations) = model.Drawing2d(e.Id);
            var keep = options.SkipSets == null ? null : (Func<string, bool>)(n => options.Keeps(n));
            return new Prepared(shared is { } sh ? (sh.Key, sh.Place) : null, body,
                shared is { } at ? at.Place.Apply(body.Centre) : body.Centre, IsPseudo(e), lines, sections, elevations,
                model.Describe(e.Id), PropertiesJson(e.Id),
                IfcCarry.Capture(stepFile, carryIndex.Value, e, Seed, keep, options.Numbers), kept);
        }

        /// <summary>Reads the file into the model, making the elements it adds editable when asked.</summary>
        public EditableReport? Apply(IEdit edit)
        {
            if (!options.Editable) { Read(edit); return null; }
            return EditableReferences.Around(edit, session.Catalog, Read);
        }

        void Read(IEdit edit)
        {
            Report("Reading the project", 0, 0);
            Project(edit);
            if (!options.ReferenceOnly)
            {
                Storeys(edit);
                Materials(edit);
                Types(edit);
            }
            var booleans = session.Catalog.Get<ISolidBooleans>();
            var natives = new List<(StepEntity E, Intent Intent)>();
            var others = new List<StepEntity>();
            foreach (var e in stepFile.Rooted.Where(x => (IsProduct(x) || x.Type == "IFCSPACE") && Takes(x)))
            {
                // An element with intent is the project's own, written back; one marked as a reference stays one.
                if (!options.ReferenceOnly && IntentOf(e.Id, null) is { } intent && intent.Attrs["reference"] is null) natives.Add((e, intent));
                else others.Add(e);
            }
            var nativeIds = natives.Select(n => n.E.Id).ToHashSet();
            // The parts of a native element are made again with their whole.
            others.RemoveAll(e => partParents.TryGetValue(e.Id, out var whole) && nativeIds.Contains(whole));
            foreach (var e in others)
                if (typeOfProduct(e.Id) is { } t && typeIds.ContainsKey(t)) sketched.Add(e.Id);
            // Fills come after their hosts, so a host recognised with its fills takes them along.
            others = others.OrderBy(e => e.Type is "IFCDOOR" or "IFCWINDOW" or "IFCDOORSTANDARDCASE" or "IFCWINDOWSTANDARDCASE" ? 1 : 0).ToList();
            bool recognize = !options.ReferenceOnly && session.Catalog.All<IIfcRecognizer>().Count + session.Catalog.All<IBodyRecognizer>().Count > 0;
            if (recognize) PrepareForeign(edit, others);

            model.Warm();
            var done = 0;
            Parallel.ForEach(others, e =>
            {
                if (Guarded(e, () => Prepare(e, booleans)) is { } p) prepared[e.Id] = p;
                var n = Interlocked.Increment(ref done);
                if (Due(n, others.Count)) Report("Reading the bodies", n, others.Count);
            });
            foreach (var p in prepared.Values)
                if (p.Shared is null && p.Body.Hash is { } h) hashUses[h] = hashUses.GetValueOrDefault(h) + 1;
            FindMiddle();

            foreach (var (e, intent) in natives) Native(edit, e, intent);
            foreach (var e in others)
            {
                if (recognizedFills.Contains(e.Id)) { prepared.TryRemove(e.Id, out _); continue; }
                if (recognize && (RecognizeBody(edit, e) || Recognize(edit, e))) { prepared.TryRemove(e.Id, out _); continue; }
                int before = references;
                Reference(edit, e, booleans);
                if (references > before) referenced.Add(Str(e[0])!);
            }
            foreach (var relate in relations) relate(edit);
            relations.Clear();
            WriteContainment(edit);
            ProvisionOpenings(edit);
            FinishRecognition(edit);
            MapTypes(edit);
            Enforce(edit);
            Georeference(edit);
            ZeroStorey(edit);
            if (ReadProcesses) { Processes(edit); Controls(edit); }
            RuleNotes();
            if (left2d > 0) notes.Add($"{left2d} drawing-only element(s) left out: 2D-only import is off.");
            if (without2d > 0) notes.Add($"{without2d} element(s) kept their bodies without their 2D symbols.");
            if (unreadable.Count > 0) notes.Add($"{unreadable.Count} element(s) could not be read: {unreadable.Values.First()}");
        }

        /// <summary>
        /// Asks the body recognizers that take the element's class, in catalog order, with its body as the file
        /// gives it; the first to make something keeps it, recorded as <see cref="Recognize"/> records it.
        /// </summary>
        bool RecognizeBody(IEdit edit, StepEntity e)
        {
            string cls = ClassName(e.Type), guid = Str(e[0]) ?? "";
            var takers = session.Catalog.All<IBodyRecognizer>().Where(b => b.Takes(cls)).ToList();
            if (takers.Count == 0 || !GlobalId.IsValid(guid)) return false;
            if (recognition is null) PrepareRecognition();
            var type = typeOf!.GetValueOrDefault(e.Id);
            // The body as the file gives it: its shells as solids, the lines riding along with them.
            var body = Guarded(e, () => new ForeignBody(guid, cls, Str(e[2]) ?? "", type is null ? "" : Str(type[2]) ?? "", Str(e[4]) ?? "",
                StoreyFor(e.Id) ?? DefaultStorey(edit) ?? "",
                OwnBody(e, session.Catalog.Get<ISolidBooleans>()).Select(p => SolidFromMesh.Build(p.Vertices, p.Triangles, null, 1e-06, 1e-07)).OfType<Solid>().ToList(),
                model.BodyLines(e.Id), PropertiesJson(e.Id)));
            if (body is null) return false;
            takers = takers.Where(b => b.Takes(body)).ToList();
            if (takers.Count == 0) return false;
            // As in Recognize: an id made earlier in this import is kept, a native one is never replaced,
            // one an earlier import placed is removed and a success counts as an update.
            bool taken = false;
            if (edit.Model.Get(guid) is { } placed && !seen.Contains(guid))
            {
                if (placed.Attrs["imported"] is null) return false;
                edit.Remove(guid);
                taken = true;
            }
            foreach (var rz in takers)
            {
                string? id;
                try { id = rz.Recognize(edit, body, recognition!); }
                catch (CommandException ex) { recognition!.Skip(ex.Message); continue; }
                if (id is null) continue;
                var madeIds = Recorded(edit, e, id, taken, cls, body.Name, body.ObjectType, body.TypeName, body.Properties);
                if (options is { Gate.On: true })
                    gated.Add(new Gated(e, id, cls, model.Prisms(e.Id, out _).Any(p => p.Clipped), madeIds, []));
                return true;
            }
            return false;
        }

        int? typeOfProduct(int id) => Rels.TypeOf[id].Select(r => (int?)Ref(r[5])).FirstOrDefault();

        /// <summary>An element of the project's own, written back with its intent, its storey, type, material, joins, openings and fills.</summary>
        void Native(IEdit edit, StepEntity e, Intent intent)
        {
            string gid = Str(e[0])!;
            string cls = intent.Class ?? ClassName(e.Type);
            Put(edit, gid, cls, Str(e[2]) ?? cls[3..], intent.Attrs, intent.Predefined);
            var storey = StoreyFor(e.Id) ?? (partParents.TryGetValue(e.Id, out var whole) ? StoreyFor(whole) : null);
            relations.Add(x => Contain(x, gid, storey));
            foreach (var rel in Rels.TypeOf[e.Id])
                if (typeIds.TryGetValue(Ref(rel[5]), out var typeId))
                {
                    var relId = Str(rel[0]);
                    relations.Add(x => Relate(x, relId, "IfcRelDefinesByType", typeId, gid));
                }
            foreach (var rel in Rels.MaterialOf[e.Id])
            {
                var relId = Str(rel[0]);
                if (stepFile.Get(rel[5]) is not { } m) continue;
                // A layer set usage comes back as the element's usage of its set; a single material is the element's material.
                string? materialId = m.Type switch
                {
                    "IFCMATERIAL" => MaterialId(edit, m.Id),
                    "IFCMATERIALLAYERSETUSAGE" when stepFile.Get(m[0]) is { } set => Usage(edit, m, LayerSet(edit, set.Id, gid), gid),
                    "IFCMATERIALLAYERSET" => LayerSet(edit, m.Id, gid),
                    _ => null,
                };
                if (materialId is not null) relations.Add(x => Relate(x, relId, "IfcRelAssociatesMaterial", materialId, gid));
            }
            // The file's path joins to the project's own elements, kept as the platform keeps them.
            foreach (var join in Rels.JoinsOf[e.Id])
            {
                if (stepFile.Get(join[6]) is not { } other || Str(other[0]) is not { } otherId
                    || IntentOf(other.Id, null) is not { } oi || oi.Attrs["reference"] is not null) continue;
                var joinId = Str(join[0]);
                var attrs = new JsonObject { ["relatingConnection"] = Enum(join[10]), ["relatedConnection"] = Enum(join[9]), ["kind"] = Str(join[2]) };
                if (Str(join[3]) == Joins.StopsOn) attrs[Joins.StopsOn] = true;
                else attrs["style"] = Str(join[3]);
                relations.Add(x => Relate(x, joinId, Joins.Class, gid, otherId, attrs));
            }
            foreach (var voids in Rels.VoidsOf[e.Id])
            {
                if (stepFile.Get(voids[5]) is not { } opening || Str(opening[0]) is not { } openingId) continue;
                if (ProvisionOf(opening.Id) is not null) { provisions.Add((gid, opening)); continue; }
                // The model's own openings come back with their intent, voiding the host and filled as the file says.
                if (IntentOf(opening.Id, null) is not { } oi) continue;
                Put(edit, openingId, oi.Class ?? "IfcOpeningElement", Str(opening[2]) ?? "Opening", oi.Attrs, oi.Predefined, false);
                var voidsId = Str(voids[0]);
                relations.Add(x => Relate(x, voidsId, "IfcRelVoidsElement", gid, openingId));
                foreach (var fill in Rels.FillsOf[opening.Id])
                    if (stepFile.Get(fill[5]) is { } filler && Str(filler[0]) is { } fillerId)
                    {
                        var fillId = Str(fill[0]);
                        relations.Add(x => Relate(x, fillId, "IfcRelFillsElement", openingId, fillerId));
                    }
            }
            if (options.Gate.On) gated.Add(new Gated(e, gid, ClassName(e.Type), false, [], []) { Native = true });
        }

        /// <summary>An element's use of a layer set, made as the platform makes it, with the file's direction, sense and offset.</summary>
        string Usage(IEdit edit, StepEntity usage, string setId, string ownerId)
        {
            var attrs = Layers.WriteUsage(new LayerUsage(setId, Enum(usage[2]) == "NEGATIVE", Length(usage[3])));
            attrs["layerSetDirection"] = Enum(usage[1]) ?? "AXIS2";
            return Put(edit, Step.Guid(ownerId, "layerusage"), "IfcMaterialLayerSetUsage", "", attrs, null, false).Id;
        }

        /// <summary>The file's cost schedules, their items nested as the file nests them, handed to every control importer.</summary>
        void Controls(IEdit edit)
        {
            var importers = session.Catalog.All<IIfcControls>();
            var items = stepFile.OfType("IFCCOSTITEM").ToList();
            if (importers.Count == 0 || items.Count == 0) return;
            var ctx = new ControlsContext { byId = items.ToDictionary(i => i.Id), edit = edit, reader = this, parentOf = [], childOrder = [], measured = [], tasksOf = [] };
            foreach (var nest in stepFile.OfType("IFCRELNESTS").Where(ctx.HasKnownParent))
            {
                int i = 0;
                foreach (int c in Refs(nest[5]))
                    if (ctx.byId.ContainsKey(c)) { ctx.parentOf.TryAdd(c, Ref(nest[4])); ctx.childOrder.TryAdd(c, i++); }
            }
            ctx.children = ctx.parentOf.GroupBy(x => x.Value).ToDictionary(g => g.Key, ctx.SortedChildIds);
            var controls = stepFile.OfType("IFCRELASSIGNSTOCONTROL").ToList();
            // What each item measures, and the tasks it controls.
            foreach (var r in controls.Where(r => ctx.byId.ContainsKey(Ref(r[6]))))
                foreach (int o in Refs(r[4]))
                    if (stepFile.Entities.GetValueOrDefault(o) is { } x && Str(x[0]) is { } gid)
                    {
                        var into = x.Type == "IFCTASK" ? ctx.tasksOf : ctx.measured;
                        (into.TryGetValue(Ref(r[6]), out var l) ? l : into[Ref(r[6])] = []).Add(gid);
                    }
            var data = new List<IfcCostScheduleData>();
            foreach (var s in stepFile.OfType("IFCCOSTSCHEDULE"))
            {
                var acc = new CostItemAccumulator { seen = [], items = [] };
                foreach (var r in controls.Where(r => Ref(r[6]) == s.Id))
                    foreach (int i in Refs(r[4]))
                        if (ctx.byId.ContainsKey(i) && ctx.IsTopLevel(i)) ctx.CollectCostItems(i, null, ref acc);
                if (acc.items.Count == 0) continue;
                var properties = PropertiesOf(s.Id, "Zensaren_Estimate");
                data.Add(new IfcCostScheduleData(Str(s[0]) ?? Step.Guid("cost-schedule", s.Id.ToString(CultureInfo.InvariantCulture)),
                    Str(s[2]) ?? "Cost schedule", Enum(s[6]), properties.FirstOrDefault(p => p.Key == "Currency").Value, acc.items, "Zensaren_Estimate", properties));
            }
            if (data.Count == 0) return;
            foreach (var c in importers)
            {
                var r = c.Import(edit, data, gid => ctx.ResolveGlobalId(gid) ?? gid);
                if (r.Items > 0) notes.Add($"Cost: {r.Schedules} schedule(s), {r.Items} item(s).");
                notes.AddRange(r.Notes);
            }
        }

        /// <summary>What the read produced.</summary>
        public IfcImportResult Result()
        {
            var skipped = new Dictionary<string, int>(dropped);
            foreach (var (cls, n) in bodiless) skipped[$"{cls} without a body"] = n;
            if (left2d > 0) skipped["drawing-only elements"] = left2d;
            if (unreadable.Count > 0) skipped["unreadable"] = unreadable.Count;
            return new IfcImportResult(elements, updated, references, storeys, [.. notes], recognized,
                recognizedByClass, referencesByClass, skipped, Fidelity: fidelity);
        }

        /// <summary>
        /// In elements mode, what the recognizers declined from the file's shapes is read again from
        /// the triangles it was stored as.
        /// </summary>
        public MeshRecognitionReport? FromTriangles(IEdit edit) =>
            string.Equals(options.Mode, "elements", StringComparison.OrdinalIgnoreCase) && referenced.Count > 0
                ? MeshRecognition.Recognize(edit, session.Catalog, referenced, options.Gate) : null;

        private sealed partial record Prepared
        {
            BodyRead body = Body;
            Vec3 centre = Centre;
            bool pseudo = Pseudo;
            List<Plan2dItem> plan2d = Plan2d;
            int sections2d = Sections2d, elevations2d = Elevations2d;
            JsonNode shape = Shape;
            JsonObject properties = Properties;
            (JsonObject Extra, List<IfcCarry.Shared> Shared) carried = Carried;
            KeptOpenings openings = Openings;
        }
    }
}
