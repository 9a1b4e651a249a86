/*
 * Builds the IFC property and quantity sets that the exporter writes for an entity: resolved
 * parameters, material sets with structural analysis values, the intent set of the entity's own
 * attributes, lintel beam types and quantity sets, and stationed linear placements. WorkedOut
 * feeds both ParamsOf, which takes params without a set, and NamedParams, which groups params by
 * set for NamedSets and CommonWith. ParamValue types values for the parameter and material paths.
 * Every entity is emitted through StepFile.Add, and most are linked to their owner with Define.
 * Quantities relies on the partRefs and partSolids maps and on LintelPieces to route part sets to
 * beams.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Analysis;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    private sealed partial class Writer
    {
        /// <summary>
        /// Resolves the entity's params against its type. If TypePropertiesOnOccurrences is on and
        /// a type exists, the type's named, non-default params are appended after the own ones,
        /// unless a param with the same set and name is already there. Example: own Dims/Width plus
        /// type Dims/Width and Dims/Height gives own Width followed by the type's Height.
        /// </summary>
        private List<JsonObject> WorkedOut(Entity e)
        {
            var type = modelView.RelatingOf(e.Id, "IfcRelDefinesByType");
            var own = ParamFormulas.Resolved(modelView, e, type);
            if (!options.TypePropertiesOnOccurrences || type == null) return own;
            // The type's params are resolved against the type's own type, one level further up.
            var shadowed = ParamFormulas.Resolved(modelView, type, modelView.RelatingOf(type.Id, "IfcRelDefinesByType"))
                .Where(p => !Params.IsInstanceDefault(p) && (string?)p["name"] is string name && !own.Any(x => Params.Same(x, Params.SetOf(p), name)));
            return [.. own, .. shadowed];
        }

        // Worked-out values where the recipe computes them; literals pass through unchanged.
        private string? ParamsOf(Entity e, string gid)
        {
            // Only params without a set land here; params that belong to a set are written by
            // NamedParams and NamedSets instead.
            var props = new List<string>();
            foreach (var p in WorkedOut(e))
                if (Params.SetOf(p) == null && !Params.IsInstanceDefault(p) && (string?)p["name"] is string name && ParamValue(p) is { } value)
                    props.Add(Single(name, value));
            // Returns null rather than writing an empty property set.
            return props.Count == 0 ? null : StepFile.Add("IFCPROPERTYSET", gid, "$", Step.S(ParamsSetName), "$", Step.L(props));
        }

        /// <summary>
        /// Maps a param's kind to an IFC measure. It returns null when the value is missing or a
        /// numeric or boolean kind fails to parse, and callers then drop the property. Angles go
        /// from degrees to radians, so 90 becomes about 1.5708. A choice is always IFCLABEL;
        /// unknown kinds become IFCLABEL in standard sets and IFCTEXT elsewhere.
        /// </summary>
        private static string? ParamValue(JsonObject p, bool standard = false)
        {
            if (p["value"] == null) return null;
            return (string?)p["kind"] switch
            {
                // Non-standard sets take IfcText (IfcLabel is 255 chars).
                "length" => Json.Number(p["value"]) is { } v ? Step.Typed("IFCLENGTHMEASURE", Step.R(v)) : null,
                "area" => Json.Number(p["value"]) is { } v ? Step.Typed("IFCAREAMEASURE", Step.R(v)) : null,
                "angle" => Json.Number(p["value"]) is { } v ? Step.Typed("IFCPLANEANGLEMEASURE", Step.R(v * Math.PI / 180)) : null,
                "number" => Json.Number(p["value"]) is { } v ? Step.Typed("IFCREAL", Step.R(v)) : null,
                "bool" => p["value"] is JsonValue jv && jv.TryGetValue<bool>(out var b) ? Step.Typed("IFCBOOLEAN", b ? ".T." : ".F.") : null,
                "choice" => Step.Typed("IFCLABEL", Step.S(p["value"]!.ToString())),
                _ => Step.Typed(standard ? "IFCLABEL" : "IFCTEXT", Step.S(p["value"]!.ToString()))
            };
        }

        // The material's declared params, one property set per set name.
        private static List<(string Set, List<(string Name, string Value)>)> MaterialSets(Entity mat)
        {
            // Sets are matched case-insensitively, and the first spelling seen names the set.
            var sets = new List<(string, List<(string, string)>)>();
            foreach (var p in (mat.Attrs["params"] as JsonArray)?.OfType<JsonObject>() ?? [])
            {
                // Unnamed or empty-named params cannot become properties and are skipped.
                if ((string?)p["name"] is not string name || name.Length == 0) continue;
                // Params without a set go to "Zensaren_Material".
                var set = Params.SetOf(p) ?? "Zensaren_Material";
                var standard = StandardPsets.IsStandard(set);
                string? value;
                // In a standard set, a number param whose name has a MaterialMeasures entry takes
                // that measure type instead of IFCREAL.
                if (standard && (string?)p["kind"] == "number" && StandardPsets.MaterialMeasures.TryGetValue(name, out var measure)
                    && Json.Number(p["value"]) is { } v) value = Step.Typed(measure, Step.R(v));
                else value = ParamValue(p, standard);
                // A value that could not be typed is dropped, and it creates no empty set.
                if (value == null) continue;
                var i = sets.FindIndex(x => string.Equals(x.Item1, set, StringComparison.OrdinalIgnoreCase));
                if (i < 0) sets.Add((set, [(name, value)])); else sets[i].Item2.Add((name, value));
            }
            return sets;
        }

        // The structural material's analysis values join the sets; keys are set-qualified
        // (names are case-insensitively unique only within a set).
        private Dictionary<(string Set, string Name), string> AnalysisValues(Entity mat, List<(string Set, List<(string, string)>)> sets)
        {
            var sources = new Dictionary<(string, string), string>();
            // The accumulator shares the caller's sets list and the sources dictionary, so
            // whatever AddMaterialValue adds lands in the caller's list. The returned map is the
            // one the accumulator filled.
            var structural = StructuralMaterials.Of(modelView, mat);
            var a = new AnalysisAccumulator { sets = sets, sources = sources };
            // Young's modulus and Poisson's ratio go to Pset_MaterialMechanical; density goes to
            // Pset_MaterialCommon.
            AddMaterialValue("Pset_MaterialMechanical", "YoungModulus", structural.E, ref a);
            AddMaterialValue("Pset_MaterialMechanical", "PoissonRatio", structural.Poisson, ref a);
            AddMaterialValue("Pset_MaterialCommon", "MassDensity", structural.Density, ref a);
            return sources;

            // User declarations win per key.
            void AnalysisEntry(string set, string name, double? value)
            {
                if (value == null || sources.ContainsKey((set, name))) return;
                var i = sets.FindIndex(x => x.Set == set);
                if (i < 0) sets.Add((set, [(name, Step.Typed("IFCREAL", Step.R(value.Value)))]));
                else if (!sets[i].Item2.Any(x => x.Item1 == name)) sets[i].Item2.Add((name, Step.Typed("IFCREAL", Step.R(value.Value))));
            }
        }

        // Declared params grouped by their set (order kept).
        private List<(string Set, List<(string Name, string Value)>)> NamedParams(Entity e)
        {
            // Keeps only named, non-default params that belong to a set and have a typed value,
            // grouped case-insensitively in first-seen order.
            var sets = new List<(string, List<(string, string)>)>();
            foreach (var p in WorkedOut(e))
            {
                if (Params.SetOf(p) is not { } set || Params.IsInstanceDefault(p) || (string?)p["name"] is not string name) continue;
                // The standard flag decides whether fallback kinds become IFCLABEL or IFCTEXT.
                if (ParamValue(p, StandardPsets.IsStandard(set)) is not { } value) continue;
                var i = sets.FindIndex(x => string.Equals(x.Item1, set, StringComparison.OrdinalIgnoreCase));
                if (i < 0) sets.Add((set, [(name, value)])); else sets[i].Item2.Add((name, value));
            }
            return sets;
        }

        // User rows named like these win (no duplicate properties); the rest join them
        // as computed ones.
        private List<string> CommonWith(Entity e, string setName, List<(string Name, string Value)> computed)
        {
            // The set is looked up by exact name. A missing set yields a default tuple whose list
            // is null, hence the empty fallback. Computed rows come first, minus any name a user
            // row repeats, and the user rows follow. Example: computed Width and Height with user
            // Height gives computed Width, then user Height.
            var user = NamedParams(e).FirstOrDefault(x => x.Set == setName).Item2 ?? [];
            return computed.Where(c => !user.Any(u => u.Name == c.Name)).Concat(user).Select(p => Single(p.Name, p.Value)).ToList();
        }

        /// <summary>
        /// Writes one IFCPROPERTYSET per named param set and relates it to the entity. The gids are
        /// keyed by the set name, so each set gets its own pair of ids.
        /// </summary>
        private void NamedSets(Entity e, string entity, string except, IReadOnlySet<string> carried)
        {
            foreach (var (set, props) in NamedParams(e))
            {
                if (set == except || carried.Contains(set)) continue; // standard-set rows live where the standard says — carried types included
                Define(entity, StepFile.Add("IFCPROPERTYSET", Gid(e.Id, "params:" + set), "$", Step.S(set), "$", Step.L(props.Select(p => Single(p.Name, p.Value)).ToArray())),
                    Gid(e.Id, "params-rel:" + set));
            }
        }

        // The entity's own attributes as the intent pset, each a single value typed by
        // its catalogue field, plus the class echo as Zensaren attributes. `only` restricts
        // the set to the keys handed in.
        private string IntentOf(Entity e, string gid, Kind? kind = null, IReadOnlyList<(string, string)>? extra = null, IReadOnlySet<string>? only = null)
            => StepFile.Add("IFCPROPERTYSET", gid, "$", Step.S(IntentSetName), "$", Step.L(IntentProperties(e, kind, extra, only)));

        private List<string> IntentProperties(Entity e, Kind? kind, IReadOnlyList<(string, string)>? extra = null, IReadOnlySet<string>? only = null)
        {
            // Grouping keeps the first kind per field key, so duplicate keys cannot make
            // ToDictionary throw.
            var fieldKinds = (session.Catalog.Class(e.Class)?.Fields ?? []).GroupBy(x => x.Key).ToDictionary(g => g.Key, g => g.First().Kind);
            var props = new List<string>();
            // Each attribute is filtered against geometry and internal keys, private keys, the
            // optional `only` list and the private-key filters, then typed by its JSON shape.
            foreach (var (key, node) in e.Attrs)
            {
                if (node == null || key is "body" or "solidBody" or "bodyOf" or "xf" || StoredBodies.ExportOnly.Contains(key) || key is "plan2d" or "ifc" or "fileQuantities" or "layerAxis" or "partOf"
                    || privateKeys.Contains(key) || (only != null && !only.Contains(key)) || filters.Any(f => f.IsPrivate(e, key))) continue;
                if (key == "properties" && e.Attrs["ifc"] != null) continue; // legacy metadata bag: its IFC attributes are the keys themselves
                var kindName = fieldKinds.GetValueOrDefault(key);
                string value;
                if (node is JsonValue v)
                {
                    // The order is boolean, string, number, other scalar. Numbers become
                    // IFCLENGTHMEASURE only when the catalogue field is a length. Objects and
                    // arrays go out as their JSON text in IFCTEXT.
                    if (v.TryGetValue<bool>(out var b)) value = Step.Typed("IFCBOOLEAN", b ? ".T." : ".F.");
                    else if (v.GetValueKind() == System.Text.Json.JsonValueKind.String) value = Step.Typed("IFCLABEL", Step.S(v.ToString()));
                    else if (Json.Number(v) is { } n) value = Step.Typed(kindName == "length" ? "IFCLENGTHMEASURE" : "IFCREAL", Step.R(n));
                    else value = Step.Typed("IFCLABEL", Step.S(v.ToString()));
                }
                else value = Step.Typed("IFCTEXT", Step.S(node.ToJsonString(Json.Options)));
                // Angle-kind fields pass "degrees" to Single alongside the value.
                props.Add(Single(key, value, kindName == "angle" ? "degrees" : null));
            }
            // Entities with stored bodies are flagged as references, unless they already carry a
            // reference attribute, which the loop wrote instead.
            if (StoredBodies.Has(e) && e.Attrs["reference"] == null) props.Add(Single("reference", Step.Typed("IFCBOOLEAN", ".T.")));
            // The class is echoed only when the exported kind's class differs from the entity's
            // class.
            if (kind != null && kind.Class != e.Class) props.Add(Single("ZensarenClass", Step.Typed("IFCLABEL", Step.S(e.Class))));
            if (e.PredefinedType != null) props.Add(Single("ZensarenPredefinedType", Step.Typed("IFCLABEL", Step.S(e.PredefinedType))));
            foreach (var (k, value) in extra ?? []) props.Add(Single(k, Step.Typed("IFCLABEL", Step.S(value)))); // attributes set this session
            // ZensarenVersion is always written last, so the set is never empty.
            props.Add(Single("ZensarenVersion", Step.Typed("IFCLABEL", Step.S("1"))));
            return props;
        }

        // Lintel parts: keys under `lintel:`.
        private static bool IsLintel(GeometryPart p) => p.Key?.StartsWith("lintel:", StringComparison.Ordinal) == true;

        // The beams resulting from a lintel or downstand part, each with its share of
        // the part's volume.
        private List<(string Kind, string Value, double Weight)> LintelPieces(string element, string part)
        {
            // The pieces are partRefs entries of the same element exactly one level below the
            // part. "lintel:a:1" matches "lintel:a", because its last colon sits at the part's
            // length; "lintel:a:1:x" does not match. Pieces are sorted by ordinal key for a fixed
            // order.
            if (!part.StartsWith("lintel:", StringComparison.Ordinal) && !part.StartsWith("downstand:", StringComparison.Ordinal)) return [];
            var pieces = partRefs.Where(x => x.Key.Item1 == element && x.Key.Item2.StartsWith(part + ":", StringComparison.Ordinal)
                && x.Key.Item2.LastIndexOf(':') == part.Length)
                .Select(x => (Key: x.Key.Item2, X: x.Value, V: partSolids.TryGetValue(x.Key, out var s) ? Measure.Volume(s) : 0))
                .OrderBy(x => x.Key, StringComparer.Ordinal).ToList();
            var total = pieces.Sum(x => x.V);
            // Weights are volume shares. Volumes of 2 and 6 give 0.25 and 0.75; if every volume is
            // 0, two pieces get 0.5 each.
            return pieces.Select(x => (x.Key, x.X, total > 0 ? x.V / total : 1.0 / pieces.Count)).ToList();
        }

        // A quantity set scaled to one piece's share; lengths and counts stay whole.
        private static QuantitySet Shared(QuantitySet set, double share) => set with
        {
            Quantities = [.. set.Quantities.Select(x =>
                x.Kind is "LENGTH" or "COUNT" ? x : x with { Value = x.Value * share })]
        };

        // One IfcBeamType per distinct (name, material) for lintels;
        // occurrences are collected under the type.
        private void LintelType(GeometryPart p, string r)
        {
            // The material shows by its model name and falls back to the raw reference.
            var mat = p.Material == null ? null : modelView.Get(p.Material)?.Name ?? p.Material;
            var t = mat == null ? p.Name ?? "Lintel" : p.Name + " · " + mat;
            var key = "lintel-type:" + t;
            // The type name is the key, so parts with the same name and material share one
            // IfcBeamType.
            if (!types.TryGetValue(key, out var ty))
            {
                var e = StepFile.Add("IFCBEAMTYPE", Gid("lintel-type", t), "$", Step.S(t), "$", "$", "$", "$", "$", "$", Step.E("LINTEL"));
                // A material is associated only when the reference resolves to an IfcMaterial
                // entity.
                if (p.Material != null && modelView.Get(p.Material) is { Class: "IfcMaterial" } mm) UseMaterial(p.Material, e);
                types[key] = ty = (e, []);
            }
            // The occurrence ref is collected on the type's list.
            ty.Item2.Add(r);
        }

        // The element's quantity sets: lintel and downstand parts go to their beams,
        // grouped parts to their part occurrences; sets the carried IFC data names are skipped.
        private void Quantities(Entity e, string entity, bool grouped)
        {
            HashSet<string> names;
            // Set names carried in the entity's IFC data; same-named computed sets are skipped
            // below.
            names = e.Attrs["ifc"] is JsonObject ifc ? [.. IfcCarry.Writer.SetNames(ifc)] : [];
            // Entities with carried IFC data that ReferenceQuantities applies to get no computed
            // quantity sets at all.
            if (e.Attrs["ifc"] != null && ReferenceQuantities.Applies(e)) return;
            foreach (var set in session.Quantities(e.Id))
            {
                // Carried wholesale through IfcRelDefinesByType: a same-named
                // set here would duplicate the property on the element.
                if (names.Contains(set.Name)) continue;
                // Sets with no quantity lines are not written.
                var lines = QuantityItems(set);
                if (lines.Count == 0) continue;
                // Lintel and downstand sets go to the resulting beams, shared by volume.
                if (set.Part != null && (grouped || options.LintelBeams) && LintelPieces(e.Id, set.Part) is { Count: > 0 } pieces)
                {
                    // Each beam piece gets its own element quantity. A single piece reuses the
                    // unscaled lines; otherwise the quantities are scaled by weight, so a volume
                    // of 10 split 0.25 and 0.75 gives 2.5 and 7.5, while lengths and counts stay
                    // whole.
                    foreach (var (kind, key, weight) in pieces)
                    {
                        var l = pieces.Count == 1 ? lines : QuantityItems(Shared(set, weight));
                        Define(key, StepFile.Add("IFCELEMENTQUANTITY", Gid(e.Id, "qto/" + set.Name + "/" + kind), "$", Step.S(set.Name), "$", "$", Step.L(l)),
                            Gid(e.Id, "qto-rel/" + set.Name + "/" + kind));
                    }
                    // The set now lives on the beams and is not also attached to the element.
                    continue;
                }
                // In grouped mode, a part set goes to that part's occurrence when one is
                // registered, and otherwise to the element.
                var owner = set.Part != null && grouped && partRefs.TryGetValue((e.Id, set.Part), out var pr) ? pr : entity;
                // Including the part in the key gives per-part sets distinct gids.
                var setKey = set.Part != null ? set.Name + "/" + set.Part : set.Name;
                // The description names the part only when a part set stays on the element itself.
                var part = owner == entity && set.Part != null ? set.PartName ?? set.Part : null;
                Define(owner, StepFile.Add("IFCELEMENTQUANTITY", Gid(e.Id, "qto/" + setKey), "$", Step.S(set.Name), Step.S(part), "$", Step.L(lines)),
                    Gid(e.Id, "qto-rel/" + setKey));
            }
        }

        // Stationed placement: IfcLinearPlacement + IfcPointByDistanceExpression.
        // The tangent follows the placement's heading; the normal is the vertical.
        private (string Axis, Frame F)? LinearPlace(Entity e)
        {
            // The first provider that reports a placement on an exported alignment wins.
            foreach (var provider in session.Catalog.All<IIfcAlignments>())
            {
                var ld = provider.LinearPlacementOf(modelView, e);
                // Alignments without an exported curve cannot anchor the placement, so the next
                // provider is tried.
                if (ld == null || !alignmentCurves.TryGetValue(ld.AlignmentId, out var curve)) continue;
                var point = StepFile.Add("IFCPOINTBYDISTANCEEXPRESSION", Step.Typed("IFCLENGTHMEASURE", Step.R(ld.DistanceAlong)), "$", "$", "$", curve.Item1);
                var normal = StepFile.Add("IFCDIRECTION", "(0.,0.,1.)");
                // The tangent is the heading in radians in the horizontal plane: 0 gives (1,0,0)
                // and π/2 gives (0,1,0).
                var tangent = StepFile.Add("IFCDIRECTION", Step.L(Step.R(Math.Cos(ld.Heading)), Step.R(Math.Sin(ld.Heading)), Step.R(0)));
                var axis3 = StepFile.Add("IFCAXIS2PLACEMENT3D", StepFile.Add("IFCCARTESIANPOINT", Step.L(Step.R(ld.Origin.X), Step.R(ld.Origin.Y), Step.R(ld.Origin.Z))), normal, tangent);
                // The linear placement is relative to the site placement; the returned Frame
                // carries the same origin and heading.
                return (StepFile.Add("IFCLINEARPLACEMENT", sitePlace, StepFile.Add("IFCAXIS2PLACEMENTLINEAR", point, normal, tangent), axis3), new Frame(ld.Origin, ld.Heading));
            }
            // No provider placed the entity on an exported alignment.
            return null;
        }
    }
}
