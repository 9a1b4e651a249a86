using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Lighting;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    private sealed partial class Writer
    {
        /// <summary>
        /// Writes a type once per key (a mirrored type is its own key) with
        /// its property sets and material, and records the occurrence under it.
        /// </summary>
        private void TypeOf(Entity type, Kind kind, string entity, bool mirrored = false,
            IfcJoineryType? terms = null, bool retyped = false)
        {
            // A mirrored type gets its own key, so it is written as a separate type entity with
            // its own GlobalId and set ids, and never shares the unmirrored type's entry or its
            // representation maps.
            var key = mirrored ? type.Id + MirrorKey : type.Id;
            if (!types.TryGetValue(key, out var entry))
            {
                // A type already of an exported type class keeps it; any other
                // takes the occurrence's class.
                var ifcClass = !retyped && type.Class.EndsWith("Type", StringComparison.Ordinal)
                    && Classes.ContainsKey(type.Class[..^4])
                    ? type.Class : kind.Class + "Type";
                var globalId = mirrored ? Gid(type.Id, MirrorKey) : Gid(type.Id);

                var extras = new List<(string, string)>();
                if (mirrored)
                {
                    extras.Add(("ZensarenMirrorOf", GlobalIdOf(type.Id)));
                }

                if (ifcClass != type.Class)
                {
                    extras.Add(("ZensarenClass", type.Class));
                }

                foreach (var shapes in session.Catalog.All<IIfcTypeShapes>())
                {
                    extras.AddRange(shapes.TypeIntent(modelView, type));
                }

                var propertySets = new List<string>
                {
                    IntentOf(type, Gid(key, "Pset_Zensaren_Intent"), null, extras.Count > 0 ? extras : null, null),
                };
                var parameters = ParamsOf(type, Gid(key, ParamsKey));
                if (parameters is not null)
                {
                    propertySets.Add(parameters);
                }

                var light = LightSet(type, Gid(key, LightSetName));
                if (light is not null)
                {
                    propertySets.Add(light);
                }

                // The joinery terms join the joinery's own parameter set, or
                // make one of their own when it has none.
                var joinery = (terms?.Properties ?? Array.Empty<(string, string)>())
                    .Select(p => (p.Item1, Step.Typed("IFCLABEL", Step.S(p.Item2))))
                    .ToList();
                foreach (var (setName, props) in NamedParams(type))
                {
                    var merged = props;
                    if (joinery.Count > 0 && setName == "Zensaren_Joinery")
                    {
                        // Properties already in the joinery set keep their own value; a term whose
                        // name is already there is dropped rather than written twice. Clearing the
                        // list afterwards stops the fallback set below from repeating the terms.
                        merged = [.. props, .. joinery.Where(j => !props.Any(p => p.Item1 == j.Item1))];
                        joinery.Clear();
                    }

                    propertySets.Add(StepFile.Add("IFCPROPERTYSET", Gid(key, "params:" + setName), "$",
                        Step.S(setName), "$",
                        Step.L(merged.Select(p => Single(p.Item1, p.Item2, null)).ToArray())));
                }

                // Reached only when the type has no Zensaren_Joinery set of its own, so the terms
                // still appear, in a set of the same name and the same Gid it would have used.
                if (joinery.Count > 0)
                {
                    propertySets.Add(StepFile.Add("IFCPROPERTYSET", Gid(key, "params:Zensaren_Joinery"), "$",
                        Step.S("Zensaren_Joinery"), "$",
                        Step.L(joinery.Select(p => Single(p.Item1, p.Item2, null)).ToArray())));
                }

                if (terms is not null)
                {
                    propertySets.AddRange(JoinerySets(key, terms));
                }

                foreach (var shapes in session.Catalog.All<IIfcTypeShapes>())
                {
                    if (shapes.TypeSet(modelView, type) is { Properties.Count: > 0 } standard)
                    {
                        propertySets.Add(StepFile.Add("IFCPROPERTYSET", Gid(key, "type-set:" + standard.Name), "$",
                            Step.S(standard.Name), "$",
                            Step.L(standard.Properties
                                .Select(p => Single(p.Name, StandardValue(p), p.Description)).ToArray())));
                    }
                }

                // A fan's airflow is given per hour; the schema measures per second.
                if (kind.Class == "IfcFan" && type.Attrs["spec"] is JsonObject spec
                    && Json.Number(spec["airflow"]) is { } airflow)
                {
                    var fanProperties = new List<string>
                    {
                        Single("NominalAirFlowRate", Step.Typed("IFCVOLUMETRICFLOWRATEMEASURE", Step.R(airflow / 3600d)), null),
                    };
                    if (Json.Number(spec["power"]) is { } power)
                    {
                        fanProperties.Add(Single("NominalPowerRate", Step.Typed("IFCPOWERMEASURE", Step.R(power)), null));
                    }

                    propertySets.Add(StepFile.Add("IFCPROPERTYSET", Gid(key, "fan-common"), "$",
                        Step.S("Pset_FanTypeCommon"), "$", Step.L(fanProperties)));
                }

                // An empty predefined type is written as NOTDEFINED; the object type field further
                // on is filled only when the predefined type is USERDEFINED.
                var predefined = Step.E(kind.Predefined.Length == 0 ? "NOTDEFINED" : kind.Predefined);
                var name = mirrored ? type.Name + " (mirrored)" : type.Name;
                // A mirrored type gets no representation map, so its occurrences cannot borrow the
                // unmirrored geometry.
                var representationMaps = !mirrored && typeMaps.GetValueOrDefault(type.Id) is { } map
                    ? Step.L(new[] { map }) : "$";
                string[] fields =
                [
                    globalId, "$", Step.S(name), "$", "$", Step.L(propertySets), representationMaps,
                    Step.S(type.Id), Step.S(kind.Predefined == "USERDEFINED" ? kind.ObjectType : null),
                ];
                var entityName = ifcClass.ToUpperInvariant();
                var operation = terms?.In(options.Ifc43);
                // Joinery terms take precedence over the type's stored operation. The user
                // operation is written only when the operation comes from the terms, or when the
                // stored operation is USERDEFINED.
                var operationType = Step.E(operation?.Item1 ?? type.Str("ifcOperation") ?? "NOTDEFINED");
                var userOperation = Step.S(operation.HasValue
                    ? operation.Value.Item2
                    : type.Str("ifcOperation") == "USERDEFINED" ? type.Str("ifcUserOperation") : null);

                // The trailing attributes differ by class. Doors and windows add the operation and
                // a false parametrisation flag; furniture puts NOTDEFINED before its predefined
                // type; a class listed in Classes with null predefined types gets no predefined
                // attribute at all.
                var created = kind.Class switch
                {
                    "IfcDoor" or "IfcWindow" => StepFile.Add(entityName,
                        [.. fields, predefined, operationType, ".F.", userOperation]),
                    "IfcFurniture" => StepFile.Add(entityName, [.. fields, Step.E("NOTDEFINED"), predefined]),
                    _ when Classes.TryGetValue(kind.Class, out var predefinedTypes) && predefinedTypes is null =>
                        StepFile.Add(entityName, fields),
                    _ => StepFile.Add(entityName, [.. fields, predefined]),
                };
                // The entry is stored before the material association is written, and later calls
                // with the same key skip the whole block, so the type entity and its sets are
                // written only once.
                entry = (created, new List<string>());
                types[key] = entry;

                // A layer set wins over a single material, and module layers are used only when
                // neither applies. The type is associated with at most one material definition.
                var relating = modelView.RelatingOf(type.Id, "IfcRelAssociatesMaterial");
                if (relating is { Class: "IfcMaterialLayerSet" })
                {
                    StepFile.Add("IFCRELASSOCIATESMATERIAL", Gid(key, "material"), "$", "$", "$",
                        Step.L(new[] { created }), LayerSet(relating));
                }
                else if (type.Str("material") is { } materialId
                    && modelView.Get(materialId) is { Class: "IfcMaterial" })
                {
                    UseMaterial(materialId, created);
                }
                else if (ModuleLayers(x => x.TypeLayers(modelView, type)) is { } moduleLayers)
                {
                    StepFile.Add("IFCRELASSOCIATESMATERIAL", Gid(key, "material"), "$", "$", "$",
                        Step.L(new[] { created }), ModuleLayerSet(moduleLayers));
                }
            }

            // Runs on every call, cached or not, so each occurrence is listed under its type
            // exactly once per call; calling twice for one occurrence lists it twice.
            entry.Item2.Add(entity);
        }

        /// <summary>
        /// A layer set's IfcMaterialLayerSet, written once per set. A layer
        /// that extends to the floor below or above carries its joins as
        /// material properties.
        /// </summary>
        private string LayerSet(Entity layerSet)
        {
            // The cache is keyed by the layer-set entity id, so every type that shares a set
            // points to one IfcMaterialLayerSet.
            if (layerSets.TryGetValue(layerSet.Id, out var cached))
            {
                return cached;
            }

            var layers = Layers.Read(layerSet).Select(l =>
            {
                var layer = StepFile.Add("IFCMATERIALLAYER",
                    Material(l.Material),
                    Step.R(l.Thickness),
                    "$",
                    Step.S(l.Name ?? modelView.Get(l.Material)?.Name),
                    Step.S(l.Note),
                    Step.S(l.Core ? "Core" : l.Category),
                    l.Priority is { } priority ? Step.I(Math.Clamp(priority, 0, 100)) : "$");
                // The joins set is written only when at least one flag is true; both flags then
                // appear, and a null flag counts as false.
                if (l.ExtendDown == true || l.ExtendUp == true)
                {
                    StepFile.Add("IFCMATERIALPROPERTIES", Step.S(LayerJoinsSetName), "$",
                        Step.L(new[]
                        {
                            Single("ExtendToFloorBelow", Step.Typed("IFCBOOLEAN", l.ExtendDown == true ? ".T." : ".F."), null),
                            Single("ExtendToFloorAbove", Step.Typed("IFCBOOLEAN", l.ExtendUp == true ? ".T." : ".F."), null),
                        }), layer);
                }

                return layer;
            }).ToList();
            return layerSets[layerSet.Id] = StepFile.Add("IFCMATERIALLAYERSET",
                Step.L(layers), Step.S(layerSet.Name), "$");
        }

        private string Material(string id)
        {
            // Caching by id means each material is written once, with its property sets and
            // styles, no matter how many layers or constituents refer to it.
            if (materials.TryGetValue(id, out var cached))
            {
                return cached;
            }

            var material = modelView.Get(id);
            var global = StepFile.Add("IFCMATERIAL",
                Step.S(material?.Name ?? id),
                Step.S(material?.Str("description") is { Length: > 0 } d ? d : null),
                Step.S(material?.Str("category") is { Length: > 0 } category ? category : material?.Str("ifcCategory")));
            // The material is cached before its property and style entities are added, so they are
            // written only on the first call for that id.
            materials[id] = global;
            if (material is not null)
            {
                StepFile.Add("IFCMATERIALPROPERTIES", Step.S(IntentSetName),
                    "$", Step.L(IntentProperties(material, null,
                    [ new ValueTuple<string, string>("ZensarenId", material.Id) ], null)), global);
            }

            // A material's light — a luminaire's output (lumens, colour
            // temperature, on/off). Exported beside the intent set under its
            // own name.
            if (material?.Attrs["light"] is JsonObject lightJson)
            {
                var output = LightSpec.Read(lightJson, null);
                StepFile.Add("IFCMATERIALPROPERTIES", Step.S(LightSetName), "$",
                    Step.L(new List<string>
                    {
                        Single("Lumens", Step.Typed("IFCLUMINOUSFLUXMEASURE", Step.R(output.Lumens)), null),
                        Single("ColourTemperature", Step.Typed("IFCTHERMODYNAMICTEMPERATUREMEASURE", Step.R(output.Kelvin)), null),
                        Single("On", Step.Typed("IFCBOOLEAN", output.On ? ".T." : ".F."), null),
                    }), global);
            }

            // The material's own sets. The row's values are the ones placed;
            // `--structural` adds the analysis source of each value.
            var materialSets = material is null
                ? new List<(string, List<(string, string)>)>() : MaterialSets(material);
            // When the entity is absent, a placeholder material built from the id stands in, so
            // that analysis sources can still be looked up; its sets stay empty because
            // materialSets was built from the null entity.
            var sources = options.Structural
                ? AnalysisValues(material ?? Materials.Find(modelView, id)
                    ?? new Entity("zensaren-material-" + id, "IfcMaterial", id, new JsonObject(), null), materialSets)
                : null;
            foreach (var (set, properties) in materialSets)
            {
                StepFile.Add("IFCMATERIALPROPERTIES", Step.S(set), "$",
                    Step.L(properties.Select(p => Single(p.Item1, p.Item2,
                        sources?.GetValueOrDefault((set, p.Item1)))).ToArray()),
                    global);
            }

            // The material's own section preview — what a member cut through
            // it looks like: its fill, its cut, its cut through, its
            // background, its own spacing and scale. One style per material,
            // carrying the pattern its drawn sections carry, so the section
            // here repeats theirs. Bound (IfcMaterialDefinitionRepresentation)
            // for the schema's sake — IfcStyledItem.Item is optional, and
            // IfcPresentationStyle alone is not a Representation, so a lone
            // one is invalid — and left unplaced: it stands for nothing in
            // model space. Sections draw from this same resolution.
            var style = Style(MaterialKey + id);
            // The style is attached even when the material is missing or has no fill pieces, so
            // each material gets exactly one definition representation.
            var parts = material is null
                ? new List<string>() : FillAreaStyles(material);
            StepFile.Add("IFCMATERIALDEFINITIONREPRESENTATION",
                "$",
                "$",
                Step.L(new[]
                {
                    StepFile.Add("IFCSTYLEDREPRESENTATION", model,
                        "$", "$",
                        Step.L(new[]
                        {
                            StepFile.Add("IFCSTYLEDITEM", "$",
                                Step.L([ style, .. parts ]), "$"),
                        })),
                }),
                global);
            return global;
        }

        /// <summary>
        /// The material's own IfcFillAreaStyle pieces — its fill, its
        /// background hatch and its hatch — one style per drawing kind the
        /// material defines, in the order the sections layer them.
        /// </summary>
        private List<string> FillAreaStyles(Entity mat)
        {
            var result = new List<string>();
            var patterns = DraftingResources.Patterns(modelView);
            var buffer = new ColourBuffer { Owner = this, patterns = patterns };
            foreach (var kind in MaterialGraphics.Kinds)
            {
                // Only kinds the material defines as objects produce a style; Kinds sets the order
                // of the output.
                if (mat.Attrs[kind] is not JsonObject)
                {
                    continue;
                }

                // The per-kind graphics separate the colour, the hatch and
                // its scale (a hatch carries no default colour).
                var resolved = MaterialGraphics.Resolve(mat, kind,
                    standard: MaterialStandards.Of(modelView));
                // Surface-only membrane materials do not acquire a 3D cut style.
                if (resolved.Membrane)
                {
                    continue;
                }
                var styles = new List<string>();
                if (resolved.Fill is not null)
                {
                    styles.Add(AddColourFromHex(resolved.Fill, ref buffer));
                }

                if (resolved.Background is { } background)
                {
                    // A background without its own scale uses the material's hatch scale, and
                    // without its own weight uses the default pen weight.
                    var backgroundHatch = AddHatchStyle(background.Hatch, "Background " + background.Hatch,
                        background.HatchScale ?? resolved.HatchScale, background.HatchAngle ?? 0,
                        background.HatchColor, background.HatchWeight ?? Pens.Default.Item4, ref buffer);
                    if (backgroundHatch is not null)
                    {
                        styles.Add(backgroundHatch);
                    }
                }

                var pattern = AddHatchStyle(resolved.Hatch, resolved.Hatch ?? "",
                    resolved.HatchScale, resolved.HatchAngle, resolved.HatchColor,
                    resolved.HatchWeight ?? Pens.Default.Item4, ref buffer);
                if (pattern is not null)
                {
                    styles.Add(pattern);
                }

                // A hatch in schematic units marks the style as model-originated.
                var derived = resolved.Hatch
                    != null && Zensaren.Drawing.Hatch.HatchLibrary.Find(resolved.Hatch, patterns)
                        is { } family && Zensaren.Drawing.Hatch.HatchScale.UnitsOf(family, resolved.HatchUnits)
                            == Zensaren.Drawing.Hatch.HatchUnits.Paper;

                // A kind with no fill, background or hatch gives no IfcFillAreaStyle, so the
                // result can be shorter than the number of kinds defined.
                if (styles.Count > 0)
                {
                    result.Add(StepFile.Add("IFCFILLAREASTYLE", Step.S(FillAreaStyleNames[kind]),
                        Step.L(styles.ToArray()), derived ? ".T." : ".F."));
                }
            }

            return result;
        }

        /// <summary>
        /// A joinery's own constituents, as an IfcMaterialConstituentSet a
        /// schedule sums per constituent — its frame, its leaf, its glass.
        /// Null when fewer than two named constituents carry a material of
        /// their own: the joinery's own material carries it whole. Repeats
        /// share one set per distinct assignment (the cache).
        /// </summary>
        private string? ConstituentsOf(Entity e, List<GeometryPart> parts)
        {
            // In part order, one entry per constituent. A part not named in
            // JoineryConstituents, or without a material of its own, is
            // skipped; the first part of a constituent names its material.
            var list = new List<(string Name, string Material)>();
            foreach (var part in parts)
            {
                if (part.Key is not { } key
                    || JoineryConstituents.Name(key) is not { } name
                    || part.Material is not { } material
                    || modelView.Get(material) is not { Class: "IfcMaterial" })
                {
                    continue;
                }

                // Only the first part of each constituent name counts, so a later part that names
                // the same constituent with a different material is ignored.
                if (!list.Any(item => item.Name == name))
                {
                    list.Add((name, material));
                }
            }

            if (list.Count < 2)
            {
                return null;
            }

            // One set per distinct assignment — a type's shared one, a single
            // occurrence's own.
            var signature = string.Join("|", list.Select(item => item.Name + "=" + item.Material));
            if (constituentSets.TryGetValue(signature, out var cached))
            {
                return cached.Item1;
            }

            var entries = list.Select(item => StepFile.Add("IFCMATERIALCONSTITUENT", Step.S(item.Name),
                "$", Material(item.Material), "$", "$")).ToArray();
            var set = StepFile.Add("IFCMATERIALCONSTITUENTSET",
                Step.S(e.Class == "IfcDoor" ? "Door" : "Window"), "$", Step.L(entries));
            // The cached GlobalId is taken from the first element that builds this signature;
            // later elements with the same assignment reuse this set.
            constituentSets[signature] = (set, Gid(e.Id, "constituents"), []);
            return set;
        }

        /// <summary>
        /// A layered column's drawn bands, as an IfcMaterialConstituentSet
        /// with one constituent per band and its category. Null unless the
        /// column has at least two bands drawn as layer parts, each of a
        /// material of its own.
        /// </summary>
        private string? ColumnConstituentsOf(Entity e, List<GeometryPart> parts)
        {
            if (e.Class != "IfcColumn")
            {
                return null;
            }

            var bands = LayerSets.DrawnBandsOf(modelView, e.Id);
            // At least two drawn bands and at least one layer part are required; otherwise the
            // column carries its material whole.
            if (bands is null || bands.Count <= 1
                || !parts.Any(p => p.Key is { } key && key.StartsWith("layer:", StringComparison.Ordinal)))
            {
                return null;
            }

            // Bands whose material is not an IfcMaterial are dropped before the count check, so
            // two bands with one such material give null.
            var list = bands
                .Where(b => modelView.Get(b.Material) is { Class: "IfcMaterial" })
                .Select(b => (Name: b.Core ? "Core" : b.Name, b.Material, Category: b.Core
                    ? "Core"
                    : LayerSets.SubOf(modelView, b) switch
                    {
                        "finishes" => "Finish",
                        "insulation" => "Insulation",
                        "membranes" => "Membrane",
                        _ => "Other",
                    }))
                .ToList();
            if (list.Count < 2)
            {
                return null;
            }

            // The column prefix keeps column signatures apart from joinery signatures in the
            // shared cache, and the category is part of the key, so equal bands with a different
            // category make a new set.
            var signature = "column|" + string.Join("|",
                list.Select(item => item.Name + "=" + item.Material + "=" + item.Category));
            if (constituentSets.TryGetValue(signature, out var cached))
            {
                return cached.Item1;
            }

            var entries = list.Select(item => StepFile.Add("IFCMATERIALCONSTITUENT", Step.S(item.Name),
                "$", Material(item.Material), "$", Step.S(item.Category))).ToArray();
            var set = StepFile.Add("IFCMATERIALCONSTITUENTSET",
                Step.S(Types.Of(modelView, e.Id, null)?.Name ?? "Column"), "$", Step.L(entries));
            constituentSets[signature] = (set, Gid(e.Id, "constituents"), []);
            return set;
        }
    }
}
