/*
 * Writes the material and part structure of model elements into a STEP file as IFC entities.
 * MaterialsOf attaches one material to each element. It tries door and window constituent sets
 * first, then column constituent sets, then catalog-supplied layer sets, then the element's own
 * layer set usage, and finally a single shared part material. Layer sets are cached in layerSets
 * by a content key, so identical sets are written once. Parts emits one product per geometry part,
 * gathers roof truss and wall panel parts into element assemblies and aggregates the rest under
 * the parent. PartProperties and QuantityItems turn part data into property and quantity entities.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;

using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc
{
    public static partial class IfcExport
    {
        private sealed partial class Writer
        {
            /// <summary>
            /// Returns the first layer set offered by the catalog's IIfcLayerSets providers that
            /// still has layers after non-IfcMaterial materials are dropped. The returned copy
            /// carries only the kept layers, and null means no provider gave a usable set. The
            /// session must already be set, because it is dereferenced without a check.
            /// </summary>
            IfcLayerSet? ModuleLayers(Func<IIfcLayerSets, IfcLayerSet?> ask)
            {
                foreach (var x in session!.Catalog.All<IIfcLayerSets>())
                {
                    var set = ask(x);
                    if (set is null) continue;
                    // Only material layers may be owned by an IFC4 IfcMaterialLayerSet.
                    var layers = set.Layers.Where(l => modelView.Get(l.Material) is { } material &&
                        material.Class == "IfcMaterial").ToList();
                    if (layers.Count > 0) return set with { Layers = layers };
                }
                return null;
            }
            string ModuleLayerSet(IfcLayerSet set)
            {
                // The key covers every field written into the layers, with thickness in round-trip
                // invariant form. Two sets therefore share an entity only when their output would
                // match, and a thickness of 0.1 keys as 0.1 whatever the current culture.
                var key = "module|" + set.Name + "|" + string.Join("|", set.Layers.Select(l =>
                    $"{l.Material}={l.Thickness.ToString("R", CultureInfo.InvariantCulture)}={l.Name}={l.Note}={l.Category}"));
                if (layerSets.TryGetValue(key, out var reused)) return reused;
                // Each layer points at the material entity returned by Material, and falls back to
                // the material's own name when the layer has none.
                var layers = set.Layers.Select(l => StepFile.Add("IFCMATERIALLAYER",
                    Material(l.Material), Step.R(l.Thickness), "$",
                    Step.S(l.Name ?? modelView.Get(l.Material)?.Name), Step.S(l.Note), Step.S(l.Category), "$")).ToArray();
                return layerSets[key] = StepFile.Add("IFCMATERIALLAYERSET", Step.L(layers), Step.S(set.Name), "$");
            }
            /// <summary>
            /// Adds the entity to the constituent set whose STEP id matches; First throws if no set
            /// with that id has been registered.
            /// </summary>
            void Associate(string set, string entity) => constituentSets.Values.First(x => x.Set == set).Members.Add(entity);
            /// <summary>
            /// Collects entities per material id, creating the list the first time that id is used.
            /// </summary>
            void UseMaterial(string materialId, string entity)
                => (materialUses.TryGetValue(materialId, out var list) ? list : materialUses[materialId] = new()).Add(entity);
            /// <summary>
            /// Attaches material in exactly one way, returning after the first branch that applies.
            /// Grouped elements skip every branch except an explicit layer set usage. When a type
            /// is passed, its type entity joins the same constituent set only the first time that
            /// type is added to constituentTypes, so each type is associated once.
            /// </summary>
            void MaterialsOf(Entity e, string entity, List<GeometryPart> parts, bool grouped,
                (string Type, string TypeEntity)? type = null)
            {
                if (!grouped && e.Class is "IfcDoor" or "IfcWindow" &&
                    ConstituentsOf(e, parts) is { } set)
                {
                    Associate(set, entity);
                    if (type is { } typed && constituentTypes.Add(typed.Type)) Associate(set, typed.TypeEntity);
                    return;
                }
                if (!grouped && ColumnConstituentsOf(e, parts) is { } columnSet)
                {
                    Associate(columnSet, entity);
                    if (type is { } typed && constituentTypes.Add(typed.Type)) Associate(columnSet, typed.TypeEntity);
                    return;
                }
                // Catalog layer sets apply only when the model holds no layer set usage for the
                // element, so a stored usage always reaches the next branch instead.
                if (!grouped && LayerSets.UsageOf(modelView, e.Id) is null &&
                    ModuleLayers(x => x.ElementLayers(modelView, e)) is { } set2)
                {
                    // A new usage entity is written per element, while the layer set itself comes
                    // from the shared cache.
                    var usageId = StepFile.Add("IFCMATERIALLAYERSETUSAGE", ModuleLayerSet(set2),
                        Step.E(set2.Direction), Step.E(set2.Negative ? "NEGATIVE" : "POSITIVE"), Step.R(set2.Offset), "$");
                    StepFile.Add("IFCRELASSOCIATESMATERIAL", Gid(e.Id, "material"), "$", "$", "$", Step.L(entity), usageId);
                    return;
                }
                if (LayerSets.UsageOf(modelView, e.Id) is { } usage && Layers.ReadUsage(usage) is { } u &&
                    modelView.Get(u.ForLayerSet) is { } layerSet)
                {
                    // Slabs and roofs are forced to AXIS3 whatever is stored. Other elements keep
                    // AXIS3 only when it is stored and otherwise get AXIS2.
                    var direction = e.Class is "IfcSlab" or "IfcRoof" || usage.Str("layerSetDirection") == "AXIS3"
                        ? "AXIS3" : "AXIS2";
                    var usageId = StepFile.Add("IFCMATERIALLAYERSETUSAGE", LayerSet(layerSet), Step.E(direction),
                        Step.E(u.DirectionSense), Step.R(u.Offset), "$");
                    // When the model already has an association relation pointing at this usage,
                    // its id feeds the GlobalId so the exported relation keeps that identity;
                    // otherwise the id is derived from the element.
                    var assoc = modelView.RelationsOf(e.Id, "IfcRelAssociatesMaterial").FirstOrDefault(r => r.Relating == usage.Id);
                    StepFile.Add("IFCRELASSOCIATESMATERIAL", assoc is not null ? Gid(assoc.Id) : Gid(e.Id, "material"),
                        "$", "$", "$", Step.L(entity), usageId);
                    return;
                }
                if (grouped) return;
                // The fallback needs all parts to agree. Parts in oak and pine link no material,
                // while parts all in oak, or oak plus parts with no material, link the entity to
                // oak.
                var materials = parts.Select(p => p.Material).OfType<string>().Distinct().ToList();
                if (materials.Count == 1) UseMaterial(materials[0], entity);
            }
            /// <summary>
            /// Emits one product per part, in part order, with a GlobalId derived from the element
            /// id and part key. Products go into truss or panel assemblies or straight into the
            /// aggregate under parent. Groups are written after the aggregate, and PartCount grows
            /// by one per part.
            /// </summary>
            private void Parts(Entity e, Kind kind, List<GeometryPart> parts, string place, Frame fr, string parent,
                IReadOnlyList<string>? items = null)
            {
                var aggregate = new List<string>();
                var trusses = new Dictionary<string, List<string>>();
                var panels = new Dictionary<string, List<string>>();
                var groups = new Dictionary<string, (PartGroup Group, List<string> Products)>();
                // Zones come from the element's type relation as a JSON array of objects; anything
                // else leaves the list empty.
                var zones = (modelView.RelatingOf(e.Id, "IfcRelDefinesByType")?.Attrs["zones"] as System.Text.Json.Nodes.JsonArray)
                    ?.OfType<System.Text.Json.Nodes.JsonObject>().ToList() ?? new();
                for (var i = 0; i < parts.Count; i++, PartCount++)
                {
                    var part = parts[i];
                    // Parts without a key get a positional one such as part:2, so their ids shift
                    // if the parts are reordered.
                    var key = part.Key ?? $"part:{i}";
                    var kindForPart = PartKind(kind.Class, key, part, zones);
                    // An exact representation is tried only when the option is on, no prebuilt
                    // item exists at this index and the part is not a mapped unit.
                    var exact = options.AdvancedBrep && (items is null || items[i] is null) && part.Unit is null
                        ? ExactOfPart(e, key, part.Solid) : null;
                    // Representation precedence: mapped instances of a unit, then the exact
                    // representation, then the prebuilt item, then a Brep built from the part
                    // solid.
                    var rep = StepFile.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$", Step.L(
                        part.Unit is not null && part.Instances is { Count: > 0 }
                            ? Mapped(part.Unit, part.Instances, StyleKey(part), fr)
                            : exact is not null ? AdvancedRep(exact, StyleKey(part), fr)
                            : BodyOf([items?[i] ?? Brep(part.Solid, StyleKey(part), fr)])));
                    var product = Product(kindForPart, Gid(e.Id, key), part.Name,
                        kindForPart.ObjectType, Place(place), rep, e.Id + "/" + key,
                        null, null, null, kindForPart.Class == "IfcStairFlight" ? FlightOf(e, key) : null);
                    if (part.Material is not null) UseMaterial(part.Material, product);
                    // A part's own type wins. Lintel typing applies only to wall parts without a
                    // type, and only when the option is set.
                    if (part.TypeId is { } productType && modelView.Get(productType) is { } type)
                        TypeOf(type, kindForPart, product, false);
                    else if (options.LintelBeams && kind.Class == "IfcWall" && IsLintel(part))
                        LintelType(part, product);
                    StandardSets(e, part, product, e.Id + "/" + key);
                    if ((part.Properties?.Count ?? 0) + (part.Measures?.Count ?? 0) > 0)
                        Define(product, StepFile.Add("IFCPROPERTYSET", Gid(e.Id, key + "/pset"), "$",
                            Step.S(part.PropertySet ?? "Zensaren_Part"), "$",
                            Step.L(PartProperties(part.Properties, part.Measures))),
                            Gid(e.Id, key + "/pset-rel"));
                    foreach (var set in part.Quantities ?? [])
                    {
                        if (QuantityItems(set) is not { Count: > 0 } quantity) continue;
                        Define(product, StepFile.Add("IFCELEMENTQUANTITY", Gid(e.Id, key + "/qto/" + set.Name), "$",
                            Step.S(set.Name), "$", "$", Step.L(quantity)),
                            Gid(e.Id, key + "/qto-rel/" + set.Name));
                    }
                    if (part.Group is { } group)
                    {
                        if (!groups.TryGetValue(group.Key, out var bucket)) groups[group.Key] = bucket = (group, new());
                        bucket.Products.Add(product);
                    }
                    // Indexing by element id and key lets later steps find the product and solid
                    // of a given part.
                    partRefs[(e.Id, key)] = product;
                    partSolids[(e.Id, key)] = part.Solid;
                    // A roof key such as truss:3:top sends the product into truss 3, and a wall
                    // part with a non-empty Panel property joins that panel. A missing Panel
                    // property yields a default tuple with a null value, so the part falls through
                    // to the aggregate.
                    if (kind.Class == "IfcRoof" && key.Split(':') is ["truss", var id, ..])
                        (trusses.TryGetValue(id, out var t) ? t : trusses[id] = new()).Add(product);
                    else if (kind.Class == "IfcWall" && part.Properties?.FirstOrDefault(x => x.Item1 == "Panel").Item2 is { Length: > 0 } panel)
                        (panels.TryGetValue(panel, out var p) ? p : panels[panel] = new()).Add(product);
                    else aggregate.Add(product);
                }
                // Trusses are nested for assembly presentation.
                foreach (var (id, members) in trusses)
                {
                    // Each assembly takes the element's placement and is added to the aggregate
                    // itself, so the parent holds assemblies and loose parts side by side.
                    var truss = StepFile.Add("IFCELEMENTASSEMBLY", Gid(e.Id, "truss:" + id), "$", Step.S("Truss " + id),
                        "$", "$", Place(place), "$", Step.S(e.Id + "/truss:" + id), Step.E("FACTORY"), Step.E("TRUSS"));
                    StepFile.Add("IFCRELAGGREGATES", Gid(e.Id, "truss-parts:" + id), "$", "$", "$", truss, Step.L(members));
                    aggregate.Add(truss);
                }
                foreach (var (id, members) in panels)
                {
                    var panel = StepFile.Add("IFCELEMENTASSEMBLY", Gid(e.Id, "panel:" + id), "$", Step.S(id),
                        "$", Step.S("Timber frame panel"), Place(place), "$", Step.S(id), Step.E("FACTORY"),
                        Step.E("USERDEFINED"));
                    StepFile.Add("IFCRELAGGREGATES", Gid(e.Id, "panel-parts:" + id), "$", "$", "$", panel, Step.L(members));
                    aggregate.Add(panel);
                }
                // The parent aggregation is written even when the list is empty.
                StepFile.Add("IFCRELAGGREGATES", Gid(e.Id, "parts"), "$", "$", "$", parent, Step.L(aggregate));
                foreach (var (key, (group, products)) in groups)
                {
                    // Parts sharing a group key collapse into one group that uses the first such
                    // part's group data.
                    var ifcGroup = StepFile.Add("IFCGROUP", Gid(e.Id, "group:" + key), "$", Step.S(group.Name),
                        Step.S(group.Description), Step.S(group.ObjectType));
                    StepFile.Add("IFCRELASSIGNSTOGROUP", Gid(e.Id, "group-members:" + key), "$", "$", "$", Step.L(products), "$", ifcGroup);
                    if ((group.Properties?.Count ?? 0) + (group.Measures?.Count ?? 0) > 0)
                        Define(ifcGroup, StepFile.Add("IFCPROPERTYSET", Gid(e.Id, "group:" + key + "/pset"), "$",
                            Step.S(group.PropertySet ?? "Zensaren_Group"), "$",
                            Step.L(PartProperties(group.Properties, group.Measures))),
                            Gid(e.Id, "group:" + key + "/pset-rel"));
                }
            }

            /// <summary>
            /// Builds single-value properties, text labels first and then finite measures typed by
            /// kind; NaN and infinite measures are dropped. An ANGLE of 90 becomes about 1.5708,
            /// and a COUNT of 2.5 becomes 2 because Math.Round rounds halves to even.
            /// </summary>
            string[] PartProperties(IReadOnlyList<(string Name, string Value)>? texts,
                IReadOnlyList<PartMeasure>? measures)
                => [..
                (texts ?? []).Select(x => Single(x.Name, Step.Typed("IFCLABEL", Step.S(x.Value)), null)),
                ..(measures ?? []).Where(x => double.IsFinite(x.Value)).Select(x => Single(x.Name,
                    x.Kind switch
                    {
                        "LENGTH" => Step.Typed("IFCLENGTHMEASURE", Step.R(x.Value)),
                        "AREA" => Step.Typed("IFCAREAMEASURE", Step.R(x.Value)),
                        // Zaltanor stores engineering setout angles in degrees; ISO 16739-1
                        // IFCPLANEANGLEMEASURE is radians.
                        "ANGLE" => Step.Typed("IFCPLANEANGLEMEASURE", Step.R(x.Value * Math.PI / 180)),
                        "COUNT" => Step.Typed("IFCINTEGER", Step.I((int)Math.Round(x.Value))),
                        _ => Step.Typed("IFCREAL", Step.R(x.Value))
                    }, null))];
            // IfcPhysicalQuantity names must be unique within one element quantity
            // set; repeated names are kept with a deterministic ordinal.
            List<string> QuantityItems(QuantitySet set)
            {
                // A quantity named Width seen three times yields Width, Width (2) and Width (3).
                // Non-finite values never reach the counter, and kinds outside the five listed
                // produce no entity.
                var counts = new Dictionary<string, int>();
                var items = new List<string>();
                foreach (var x in set.Quantities.Where(x => double.IsFinite(x.Value)))
                {
                    var occurrence = counts[x.Name] = counts.GetValueOrDefault(x.Name) + 1;
                    var name = Step.S(occurrence == 1 ? x.Name : $"{x.Name} ({occurrence})");
                    var type = x.Kind switch
                    {
                        "LENGTH" => "IFCQUANTITYLENGTH",
                        "AREA" => "IFCQUANTITYAREA",
                        "VOLUME" => "IFCQUANTITYVOLUME",
                        "WEIGHT" => "IFCQUANTITYWEIGHT",
                        "COUNT" => "IFCQUANTITYCOUNT",
                        _ => null
                    };
                    if (type is null) continue;
                    // Count quantities take a rounded integer, while the other kinds keep the real
                    // value.
                    items.Add(StepFile.Add(type, name, Step.S(x.Label), "$",
                        type == "IFCQUANTITYCOUNT" ? Step.I((int)Math.Round(x.Value)) : Step.R(x.Value), "$"));
                }
                return items;
            }
        }
    }
}
