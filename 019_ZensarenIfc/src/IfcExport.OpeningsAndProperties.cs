/*
 * Writes a host element's openings and property sets into the STEP file that the Writer is
 * building, and returns each new entity as a STEP reference from StepFile.Add. Openings follows
 * the host's void relations. A removal becomes a recess opening carved from its shape, a voiding
 * product is written in the host's container and queued in pendingVoids, and an ordinary opening
 * takes its body from the void shapes, with its fills queued in pendingFills. Through-openings and
 * cutting provisions are added after that. KeptOpenings replays openings stored on a kept host and
 * queues their fills by id. Properties builds the common, standard, intent, phase, light,
 * parameter and alignment sets, then sends a carried IFC record back out without the sets it
 * already wrote.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Coordination;
using Zensaren.Platform.Documents;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    private sealed partial class Writer
    {
        /// <summary>
        /// Only relations in which the host is the relating side are followed, and ToList collects
        /// them up front. When voids is null, ordinary openings are written without a body and no
        /// through-openings are written.
        /// </summary>
        void Openings(Entity e, string entity, string place, double z0, IVoidShapes voids)
        {
            foreach (var rel in modelView.RelationsOf(e.Id, "IfcRelVoidsElement")
                .Where(r => r.Relating == e.Id).ToList())
            {
                foreach (var oid in rel.Related)
                {
                    var op = modelView.Get(oid);
                    // A related id that has no element in the model view is skipped, so nothing is
                    // written for it.
                    if (op is null) continue;
                    // This check comes before the general non-opening branch, so a voiding element
                    // that has a recess shape is carved here and never reaches pendingVoids.
                    if (op.Class is not "IfcOpeningElement"
                        && RecessOf(op) is { } recess)
                    {
                        // A removal: carved into the host, never stored as a hole.
                        var orep = StepFile.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$", Step.L(
                            BodyOf(Brep(recess, frame: Frame.AtZ(z0)))));
                        // An element with no predefined type of its own is exported with the
                        // RECESS predefined type.
                        var pdt = op.PredefinedType ?? "RECESS";
                        var oel = StepFile.Add("IFCOPENINGELEMENT", Gid(op.Id), "$", Step.S(op.Name),
                            "$", "$", Place(place, 0), orep, Step.S(op.Id), Step.E(pdt));
                        // written maps the model id to the new STEP reference. The product branch
                        // below checks this map so that it does not write the same element twice.
                        written[op.Id] = oel;
                        // The voids relation's GlobalId is seeded from the stored relation's id,
                        // so it stays the same for that relation from one export to the next.
                        StepFile.Add("IFCRELVOIDSELEMENT", Gid(rel.Id), "$", "$", "$", entity, oel);
                        // The intent set is given the exported kind (IfcOpeningElement with pdt),
                        // not the element's own class.
                        Define(oel, IntentOf(op, Gid(op.Id, "Pset_Zensaren_Intent"),
                            new Kind("IfcOpeningElement", pdt)), Gid(op.Id, "intent-rel"));
                        Quantities(op, oel, false);
                        continue;
                    }
                    // A voiding element without a recess is written as a product at most once.
                    // This happens only when the catalog has no geometry for its class and it is
                    // an element class. Either way, the triple is queued in pendingVoids instead
                    // of being related here.
                    if (op.Class is not "IfcOpeningElement")
                    {
                        // A voiding element that is not an opening is written as a
                        // product of its own, in its host's container.
                        if (!written.ContainsKey(oid)
                            && session.Catalog.Geometry(op.Class) is null
                            && IsElementClass(op))
                        {
                            var okind = KindOf(op);
                            var odef = Product(okind, Gid(op.Id), op.Name,
                                okind.ObjectType, Place(place, 0), "$", op.Id);
                            written[oid] = odef;
                            // The container is the key whose list holds the host's reference.
                            // First throws if the host is in no container.
                            var block = contained.First(c => c.Value.Contains(entity)).Key;
                            Contain(block, odef);
                            // The extra ZensarenHost pair goes through Properties into the intent
                            // set, so the product records which element it voids.
                            Properties(op, okind, odef, null, [("ZensarenHost", e.Id)]);
                            Elements++;
                        }
                        pendingVoids.Add((rel, e.Id, oid));
                        continue;
                    }
                    // The opening's body comes from the void shapes, when there are any.
                    var aperture = voids?.Shape(op, modelView);
                    var openingShape = aperture is not null
                        ? StepFile.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$", Step.L(
                            BodyOf(Brep(aperture, frame: Frame.AtZ(z0)))))
                        : "$";
                    var opel = StepFile.Add("IFCOPENINGELEMENT", Gid(op.Id), "$", Step.S(op.Name),
                        "$", "$", Place(place, 0), openingShape, Step.S(op.Id), Step.E("OPENING"));
                    written[op.Id] = opel;
                    StepFile.Add("IFCRELVOIDSELEMENT", Gid(rel.Id), "$", "$", "$", entity, opel);
                    Define(opel, IntentOf(op, Gid(op.Id, "Pset_Zensaren_Intent")),
                        Gid(op.Id, "intent-rel"));
                    // Fills of this opening are only collected here, from relations where the
                    // opening is the relating side.
                    pendingFills.AddRange(modelView.RelationsOf(op.Id, "IfcRelFillsElement")
                        .Where(r => r.Relating == op.Id));
                }
            }

            // Each (via, aperture) pair gives one opening on this host. The GlobalId is seeded
            // from via plus "through/" and the host id, so a via element that passes through hosts
            // w1 and w2 gets two different ids, "through/w1" and "through/w2".
            if (voids is not null)
                foreach (var (via, aperture) in voids.Through(e, modelView))
                {
                    var orep = StepFile.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$", Step.L(
                        BodyOf(Brep(aperture, frame: Frame.AtZ(z0)))));
                    // The name falls back to "Opening". The description names the element that via
                    // itself voids, or "another element" when that cannot be found.
                    var opel = StepFile.Add("IFCOPENINGELEMENT", Gid(via, "through/" + e.Id), "$",
                        Step.S(modelView.Get(via)?.Name ?? "Opening"),
                        Step.S("Through " + (modelView.Get(via) is { } host
                            && modelView.RelatingOf(host.Id, "IfcRelVoidsElement") is { } relating
                                ? relating.Name
                                : "another element")),
                        "$", Place(place, 0), orep, Step.S(via), Step.E("OPENING"));
                    StepFile.Add("IFCRELVOIDSELEMENT", Gid(via, "through-voids/" + e.Id), "$", "$",
                        "$", entity, opel);
                }

            // Provision voids: each cutting provision is an opening on the host,
            // with a property set for its source, shape and size.
            if (e.Class is "IfcWall" or "IfcSlab" or "IfcRoof")
                foreach (var p in Zensaren.Platform.Coordination.Provisions.Of(modelView, session.Catalog, e)
                    .Where(p => p.Cuts))
                {
                    // Provisions are read only for walls, slabs and roofs, and only those that cut
                    // get an opening. Each provision's cutter solid becomes the opening body.
                    var orep = StepFile.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$", Step.L(BodyOf(Brep(
                        p.Cutter, frame: Frame.AtZ(z0)))));
                    // The GlobalId here is the provision's own GlobalId, not one derived through
                    // Gid. The provision key goes in the Tag slot.
                    var opel = StepFile.Add("IFCOPENINGELEMENT", Step.S(p.GlobalId), "$",
                        Step.S("Provision opening"), "$", "$", Place(place, 0), orep, Step.S(p.Key), Step.E("OPENING"));
                    StepFile.Add("IFCRELVOIDSELEMENT", Gid(p.Key, "provision-voids"), "$", "$", "$",
                        entity, opel);
                    // Width, Height and Depth are written as positive length measures. The source
                    // is written as the GlobalId of the element that made the provision.
                    var attrs = new List<string>
                    {
                        Single("Source", Step.Typed("IFCIDENTIFIER", Step.S(GlobalIdOf(p.SourceId))), null),
                        Single("Shape", Step.Typed("IFCLABEL", Step.S(p.Shape)), null),
                        Single("Width", Step.Typed("IFCPOSITIVELENGTHMEASURE", Step.R(p.Width)), null),
                        Single("Height", Step.Typed("IFCPOSITIVELENGTHMEASURE", Step.R(p.Height)), null),
                        Single("Depth", Step.Typed("IFCPOSITIVELENGTHMEASURE", Step.R(p.Depth)), null)
                    };
                    // The set and its relation are seeded from the provision key, so their ids
                    // stay stable while the key does.
                    Define(opel, StepFile.Add("IFCPROPERTYSET", Gid(p.Key, "provision-pset"), "$",
                        Step.S(ProvisionSetName), "$", Step.L(attrs)), Gid(p.Key, "provision-pset-rel"));
                }
        }
        /// <summary>
        /// A kept host's stored openings are written back as they were read: an
        /// IfcVoidingFeature where the record says so, otherwise an
        /// IfcOpeningElement, each voiding the host. Stored relation ids are
        /// reused where valid; the openings' fills are queued for later.
        /// </summary>
        void KeptOpenings(Entity e, string entity, string place, double z0)
        {
            // Nothing is written unless the host has stored bodies and its ifcOpenings attribute
            // is a JSON array. Entries that are not objects are ignored.
            if (!StoredBodies.Has(e)
                || e.Attrs["ifcOpenings"] is not JsonArray openings) return;
            foreach (var o in openings.OfType<JsonObject>())
            {
                // An entry with no id or no body object is skipped, and its fills are dropped with
                // it.
                if ((string)o["id"] is not { } oid) continue;
                if (o["body"] is not JsonObject part) continue;
                // Only parts whose solid has at least one face count. If none are left, the entry
                // is skipped completely: no opening, no relation, no fills.
                var boundaries = StoredBodies.PartsOf(part)
                    .Where(p => p.Solid.Faces.Length > 0)
                    .Select(p => Brep(p.Solid, frame: Frame.AtZ(z0))).ToList();
                if (boundaries.Count == 0) continue;
                var shape = StepFile.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$", Step.L(
                    BodyOf(boundaries)));
                // Only the exact class string IfcVoidingFeature gives a voiding feature; any other
                // value, or no value, gives an opening element.
                var voiding = (string)o["class"] == "IfcVoidingFeature";
                var keptOpening = StepFile.Add(voiding ? "IFCVOIDINGFEATURE" : "IFCOPENINGELEMENT",
                    Gid(oid), "$", Step.S((string)o["name"]), "$",
                    Step.S((string)o["objectType"]), Place(place, 0), shape, "$",
                    (string)o["predefined"] is { Length: > 0 } pre ? Step.E(pre) : "$");
                // A stored relation id is reused only if GlobalId.IsValid accepts it. Otherwise
                // one is derived from the opening id plus "voids".
                StepFile.Add("IFCRELVOIDSELEMENT", (string)o["rel"] is { } srel
                    && GlobalId.IsValid(srel) ? Step.S(srel) : Gid(oid, "voids"),
                    "$", "$", "$", entity, keptOpening);
                // A missing fills array is treated as empty, and fills without an id are skipped.
                // Each queued entry holds the relation GlobalId, the opening reference and the
                // fill's id.
                foreach (var cf in (o["fills"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    if ((string)cf["id"] is { } coid)
                        pendingKeptFills.Add(((string)cf["rel"] is { } crel
                            && GlobalId.IsValid(crel) ? Step.S(crel) : Gid(oid, "fills/" + coid),
                            keptOpening, coid));
            }
        }

        /// <summary>
        /// props gathers the common-set values in order, and the first entry with a given name is
        /// the one kept. extra is passed on only to the intent set.
        /// </summary>
        private void Properties(Entity e, Kind kind, string entity, Entity type,
            IReadOnlyList<(string, string)> extra = null)
        {
            // (name, literal) pairs for the element's common set.
            var props = new List<(string, string)>();

            // The type's mark, or else its name, is the element's reference.
            if (type is not null)
                props.Add(("Reference",
                    Step.Typed("IFCIDENTIFIER", Step.S(MarkRules.TypeMark(modelView, type) is { Length: > 0 } mark ? mark : type.Name))));

            // LoadBearing: what the element says of itself first, then the
            // classes that always bear, then the derived usage when asked for.
            if (StructuralUsage.Classes.Contains(e.Class)
                && StructuralUsage.SaidOf(modelView, e) is { } said)
                props.Add(("LoadBearing", Step.Typed("IFCBOOLEAN", said.Said ? ".T." : ".F.")));
            else if (kind.Class is "IfcColumn" or "IfcBeam" or "IfcFooting")
                props.Add(("LoadBearing", Step.Typed("IFCBOOLEAN", ".T.")));
            else if (options.DerivedLoadBearing
                     && StructuralUsage.Classes.Contains(e.Class))
                props.Add(("LoadBearing", Step.Typed("IFCBOOLEAN",
                    StructuralUsage.ForViews(modelView, e).Effective ? ".T." : ".F.")));

            // IsExternal on doors and windows, from the type's spec.
            if (e.Class is "IfcDoor" or "IfcWindow")
            {
                // With no type, or a type whose spec has no isExternal value, IsExternal is left
                // out.
                var spec = type?.Attrs["spec"] as JsonObject;
                // The property is added only when isExternal reads as a boolean; a string or
                // number value is ignored.
                if (spec?["isExternal"] is JsonValue v && v.TryGetValue<bool>(out var ext))
                    props.Add(("IsExternal", Step.Typed("IFCBOOLEAN", ext ? ".T." : ".F.")));
            }

            // A stair's riser and tread counts and sizes, from its quantities.
            if (kind.Class == "IfcStair")
            {
                // Riser and tread data are written only when the stair has its
                // Zensaren_StairQuantities set.
                var stq = session.Quantities(e.Id).FirstOrDefault(q => q.Name == "Zensaren_StairQuantities");
                // Without the Zensaren_StairQuantities set, no riser or tread property is written.
                if (stq is not null)
                {
                    // The tread count is summed over the stair's flights.
                    var treads = session.Quantities(e.Id)
                        .Where(q => q.Name == "Qto_StairFlightBaseQuantities")
                        .Sum(q => q.Quantities.FirstOrDefault(x => x.Name == "NumberOfTreads")?.Value ?? 0);
                    // The count is truncated by the int cast, so a stored 15.7 is written as 15.
                    if (Base("NumberOfRiser") is { } risers)
                        props.Add(("NumberOfRiser", Step.Typed("IFCCOUNTMEASURE",
                            ((int)risers).ToString(System.Globalization.CultureInfo.InvariantCulture))));
                    // NumberOfTreads is written even when the stair has no flight sets. It is then
                    // 0; with flights of 8 and 7 treads it is 15.
                    props.Add(("NumberOfTreads", Step.Typed("IFCCOUNTMEASURE",
                        ((int)treads).ToString(System.Globalization.CultureInfo.InvariantCulture))));
                    // A length is written only when it is above zero, because the positive length
                    // measure excludes zero.
                    if (Base("RiserHeight") is { } rh && rh > 0)
                        props.Add(("RiserHeight", Step.Typed("IFCPOSITIVELENGTHMEASURE", Step.R(rh))));
                    if (Base("TreadLength") is { } tl && tl > 0)
                        props.Add(("TreadLength", Step.Typed("IFCPOSITIVELENGTHMEASURE", Step.R(tl))));

                    // This local function reads one named base quantity from the stair set and
                    // gives null when it is missing.
                    double? Base(string name)
                        => stq.Quantities.FirstOrDefault(x => x.Name == name)?.Value;
                }
            }

            // The IFC module's own record: the sets it carries are not derived again.
            var ifc = e.Attrs["ifc"] as JsonObject;
            // Set names carried by the IFC record are not derived again below. Without a record,
            // carried is empty.
            var carried = ifc is not null
                ? IfcCarry.Writer.SetNames(ifc).ToHashSet()
                : [];
            // A common set is derived only for elements without a carried record whose class is in
            // CommonSets. For example, IfcWall gives "Pset_WallCommon", because [3..] removes
            // "Ifc".
            var commonName = ifc is null && CommonSets.Contains(kind.Class)
                ? "Pset_" + kind.Class[3..] + "Common" : null;
            // Status is added only when the standard definition of that common set declares a
            // Status property.
            if (commonName is not null && PhaseStatus(e) is { } pstatus
                && StandardPsets.All.Any(s => s.Name == commonName && s.Properties.ContainsKey("Status")))
                // The phase status is the element's own property data — IfcLabel.
                props.Add(("Status", Step.Typed("IFCLABEL", Step.S(pstatus))));
            // Standard property sets from the Platform, for elements without a
            // carried IFC record.
            var standards = ifc is null
                ? session.Catalog.All<Zensaren.Platform.IIfcElementSets>()
                    .SelectMany(x => x.Sets(modelView, e)).ToList()
                : [];
            // Standard values are merged into props only under names not used yet, so Reference or
            // LoadBearing added above wins over a standard property with the same name.
            foreach (var ss in standards.Where(s => !carried.Contains(s.Name)))
                foreach (var sp in ss.Properties)
                    if (!props.Any(c => c.Item1 == sp.Name))
                        props.Add((sp.Name, StandardValue(sp)));
            // Each standard set that is not carried is also written as its own property set, keyed
            // by its name. Sets with no properties are skipped.
            foreach (var ss in standards.Where(s => !carried.Contains(s.Name)))
            {
                var exprs = ss.Properties.Select(sp => Single(sp.Name, StandardValue(sp), null)).ToList();
                if (exprs.Count > 0)
                    Define(entity, StepFile.Add("IFCPROPERTYSET", Gid(e.Id, "pset/" + ss.Name), "$",
                        Step.S(ss.Name), "$", Step.L(exprs)), Gid(e.Id, "pset-rel/" + ss.Name));
            }
            // The common set is written only when CommonWith returns at least one property.
            var common = commonName is not null ? CommonWith(e, commonName, props) : [];
            if (common.Count > 0)
                Define(entity, StepFile.Add("IFCPROPERTYSET", Gid(e.Id, "common"), "$",
                    Step.S(commonName), "$", Step.L(common)), Gid(e.Id, "common-rel"));
            NamedSets(e, entity, commonName, carried);

            // The intent set is always written, with any extra pairs passed to IntentOf.
            Define(entity, IntentOf(e, Gid(e.Id, "Pset_Zensaren_Intent"), kind, extra),
                Gid(e.Id, "intent-rel"));

            // Phase stamp: created and demolished phases by name; an element
            // created and demolished in the same phase is temporary. Only set
            // values are emitted.
            var pProps = new List<string>();
            // For example, created and demolished both "p1" writes Created and Demolished with
            // that phase's name, plus Status TEMPORARY. A phase that is not set writes nothing.
            if (e.Str("phaseCreated") is { } pc) pProps.Add(Single("Created", Step.Typed("IFCLABEL", Step.S(PhaseName(pc))), null));
            if (e.Str("phaseDemolished") is { } pd) pProps.Add(Single("Demolished", Step.Typed("IFCLABEL", Step.S(PhaseName(pd))), null));
            if (e.Str("phaseCreated") is { } ps && ps == e.Str("phaseDemolished")) pProps.Add(Single("Status", Step.Typed("IFCLABEL", Step.S("TEMPORARY")), null));
            if (pProps.Count > 0)
                Define(entity, StepFile.Add("IFCPROPERTYSET", Gid(e.Id, PhaseKey), "$", Step.S(PhaseSetName), "$",
                    Step.L(pProps)), Gid(e.Id, "phase-rel"));

            // Light and parameter sets are attached only when their builders return one. Otherwise
            // they return null.
            var lightSet = LightSet(e, Gid(e.Id, LightSetName));
            if (lightSet is not null) Define(entity, lightSet, Gid(e.Id, "light-rel"));

            var paramsSet = ParamsOf(e, Gid(e.Id, ParamsKey));
            if (paramsSet is not null) Define(entity, paramsSet, Gid(e.Id, "params-rel"));

            // Alignment sets for the whole element use no part and are seeded from the element id.
            StandardSets(e, null, entity, e.Id);
            // A carried IFC record travels back out with its original sets,
            // less the sets written above.
            if (ifc is null) return;
            // taken lists the set names written above, so that Carry does not write them again
            // from the record.
            var taken = new HashSet<string> { IntentSetName, "Pset_Zensaren_Intent" };
            if (pProps.Count > 0) taken.Add(PhaseSetName);
            if (paramsSet is not null) taken.Add(ParamsSetName);
            // Parameter values are kept only for sets the record carries. ToDictionary needs each
            // such set name to appear once.
            var values = NamedParams(e)
                .Where(x => carried.Contains(x.Set))
                .ToDictionary(x => x.Set, x => x.Item2);
            Carry.Element(modelView, ifc, entity, GlobalIdOf(e.Id), values, taken,
                (name, reference) =>
                {
                    // A reference whose GlobalId is not valid resolves to null.
                    var r = GlobalIdOf(reference);
                    return GlobalId.IsValid(r) ? r : null;
                });
        }

        /// <summary>
        /// The property at its declared measure: booleans as <c>.T.</c>/<c>.F.</c>,
        /// doubles as reals, integers as invariant integers, anything else as a string.
        /// </summary>
        string StandardValue(Zensaren.Platform.IfcStandardProperty p)
            => p.Value switch
            {
                bool b => Step.Typed(p.Measure, b ? ".T." : ".F."),
                double d => Step.Typed(p.Measure, Step.R(d)),
                int i => Step.Typed(p.Measure, i.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                var o => Step.Typed(p.Measure, Step.S(o.ToString()))
            };

        /// <summary>
        /// The alignment modules' standard sets, attached to the element; written
        /// only when the target is IFC4.3.
        /// </summary>
        void StandardSets(Entity e, GeometryPart part, string entity, string seed)
        {
            // Alignment sets are written only when the options target IFC4.3.
            if (!options.Ifc43) return;
            foreach (var std in session.Catalog.All<Zensaren.Platform.IIfcAlignments>())
                foreach (var set in std.StandardSets(modelView, e, part))
                {
                    // Values are typed the same way as in StandardValue: booleans, reals,
                    // invariant integers, and strings for anything else.
                    var exprs = set.Properties.Select(p => Single(p.Name, p.Value switch
                    {
                        bool b => Step.Typed(p.Measure, b ? ".T." : ".F."),
                        double d => Step.Typed(p.Measure, Step.R(d)),
                        int i => Step.Typed(p.Measure, i.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                        var o => Step.Typed(p.Measure, Step.S(o.ToString()))
                    }, null)).ToList();
                    // A set with no properties gives no entity and no relation.
                    if (exprs.Count == 0) continue;
                    // Ids come from seed plus the set name, so each seed gets its own set for the
                    // same name.
                    Define(entity, StepFile.Add("IFCPROPERTYSET", Gid(seed, "pset/" + set.Name),
                        "$", Step.S(set.Name), "$", Step.L(exprs)),
                        Gid(seed, "pset-rel/" + set.Name));
                }
        }

        /// <summary>The project's information as IfcProject properties — the
        /// known fields that have a value (multi-line text as IfcText), then the
        /// custom fields typed by their declared type (number and date as IFC
        /// types, anything else as label).</summary>
        List<string> ProjectInformation()
        {
            // The result is a list of single-value properties. This method only builds it and does
            // not create a property set.
            var props = new List<string>();
            // Known fields keep the order of ProjectInfo.Fields, and only fields with a value are
            // written. A value with a line break is written as IfcText.
            foreach (var (key, _) in ProjectInfo.Fields)
                if (ProjectInfo.Get(modelView, key) is { } known)
                    props.Add(Single(key, Step.Typed(
                        known.Contains('\n') ? "IFCTEXT" : "IFCLABEL", Step.S(known)), null));
            // Custom fields without a value are skipped.
            foreach (var c in ProjectInfo.Customs(modelView))
                if (c.Value is { } raw)
                {
                    // A number that parses as an invariant float is written as IfcReal, so "12.5"
                    // gives a real and "abc" falls back to a label. Dates are written as the raw
                    // string.
                    var typed = c.Type switch
                    {
                        "number" when double.TryParse(raw,
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var num)
                            => Step.Typed("IFCREAL", Step.R(num)),
                        "date" => Step.Typed("IFCDATE", Step.S(raw)),
                        _ => Step.Typed("IFCLABEL", Step.S(raw))
                    };
                    // The custom field's label goes into Single's third argument, which the other
                    // properties here leave null.
                    props.Add(Single(c.Key, typed, c.Label));
                }
            // Known fields come first in the list, followed by the custom fields in their listed
            // order.
            return props;
        }
    }
}
