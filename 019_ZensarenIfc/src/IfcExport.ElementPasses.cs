/*
 * Writes the IFC element entities into StepFile: element assemblies, curtain wall and part-proxy
 * aggregations, every element in phase, and reinforcing bars. The methods share the writer's
 * state: `written` maps a model id to its STEP reference, `contained` holds each container's list
 * of contained products, and storeyRef, storeyPlace and storeyZ give each storey's reference,
 * placement and level. Assemblies and CurtainWallParts aggregate only parts already in `written`.
 * They take those parts out of every `contained` list so that each part is contained only through
 * its aggregate. Failures and counts are reported through Notes, and each product written adds one
 * to Elements.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    private sealed partial class Writer
    {
        /// <summary>Assemblies not written yet, placed and aggregating the parts that were written.</summary>
        void Assemblies()
        {
            // Only an assembly not written already and without a stored body of its own.
            foreach(var e in modelView.OfClass("IfcElementAssembly")
                .Where(e => !written.ContainsKey(e.Id) && !StoredBodies.Has(e) && InPhase(e)).ToList())
            {
                // Parts not yet written give no reference from GetValueOrDefault, so
                // OfType<string> drops them.
                var parts = modelView.RelatedOf(e.Id, "IfcRelAggregates")
                    .Select(p => written.GetValueOrDefault(p.Id)).OfType<string>().ToList();
                // An assembly with no written part is skipped and stays out of `written`.
                if(parts.Count == 0)
                    continue;
                // Uses the assembly's own storey, else the storey of its first part that has one.
                var storey = Spatial.StoreyOf(modelView, e.Id)
                    ?? modelView.RelatedOf(e.Id, "IfcRelAggregates").Select(p => Spatial.StoreyOf(modelView, p.Id))
                       .FirstOrDefault(s => s != null);
                // A storey that has no entry in storeyRef falls back to the site, the same as no
                // storey at all.
                var (c, rel) = storey != null && storeyRef.TryGetValue(storey.Id, out var r)
                    ? (r, storeyPlace[storey.Id])
                    : (siteRef, sitePlace);
                var kind = new Kind("IfcElementAssembly",
                    e.PredefinedType ?? "USERDEFINED", e.Str("objectType"));
                var id = Product(kind, Gid(e.Id), e.Name, kind.ObjectType, Place(rel), "$", e.Id);
                // Recording the assembly lets later passes, such as the rebar host lookup, find
                // it.
                written[e.Id] = id;
                // Without this removal a part would be contained by its storey and also aggregated
                // by the assembly.
                foreach(var list in contained.Values) list.RemoveAll(parts.Contains);
                Contain(c, id);
                Elements++;
                StepFile.Add("IFCRELAGGREGATES", Gid(e.Id, "parts"), "$", "$", "$", id,
                    Step.L(parts));
            }
        }

        /// <summary>
        /// Curtain walls, and part proxies that carry member ids, aggregate the elements written for
        /// their parts. A proxy not written itself becomes an assembly, named after its type when it
        /// has one.
        /// </summary>
        void CurtainWallParts()
        {
            // Only proxies whose operation is "part" and whose memberIds attribute is a JSON
            // object are taken.
            foreach(var e in modelView.OfClass("IfcCurtainWall")
                .Concat(modelView.OfClass("IfcBuildingElementProxy")
                    .Where(e => e.Str("operation") == "part"
                        && e.Attrs["memberIds"] is JsonObject)))
            {
                var parts = modelView.RelatedOf(e.Id, "IfcRelAggregates")
                    .Select(p => written.GetValueOrDefault(p.Id)).OfType<string>().ToList();
                if(parts.Count == 0)
                    continue;
                // A curtain wall must already be written to act as the holder, but a proxy can get
                // a new holder here.
                if(!written.TryGetValue(e.Id, out var holder))
                {
                    // An unwritten curtain wall is never created here, and a proxy out of phase is
                    // skipped.
                    if(e.Class == "IfcCurtainWall" || !InPhase(e))
                        continue;
                    var storey = Spatial.StoreyOf(modelView, e.Id);
                    var (c, rel) = storey != null && storeyRef.TryGetValue(storey.Id, out var r)
                        ? (r, storeyPlace[storey.Id]) : (siteRef, sitePlace);
                    var occurrence = modelView.RelatingOf(e.Id, "IfcRelDefinesByType");
                    // The object type is the name of the related type object when one is found,
                    // else the proxy's own name.
                    var kind = new Kind("IfcElementAssembly", "USERDEFINED", occurrence?.Name ?? e.Name);
                    holder = Product(kind, Gid(e.Id), e.Name, kind.ObjectType, Place(rel), "$", e.Id);
                    written[e.Id] = holder;
                    Contain(c, holder);
                    Elements++;
                }
                // Runs whether the holder is new or existing, so the parts end up contained only
                // through the holder.
                foreach(var list in contained.Values) list.RemoveAll(parts.Contains);
                StepFile.Add("IFCRELAGGREGATES", Gid(e.Id, "elements"), "$", "$", "$", holder,
                    Step.L(parts));
            }
        }

        /// <summary>
        /// Elements are written in batches of a thousand. With a tolerance or face sets, each batch is
        /// meshed first and its larger solids simplified; an element that fails is noted, not written.
        /// </summary>
        void WriteElements()
        {
            var shapes = session!.Catalog.Get<IVoidShapes>();
            // Excluded ids and elements hidden by Superseded never reach the batches.
            var todo = modelView.Entities.Where(e => IsElement(e) && InPhase(e)
                && options.Exclude?.Contains(e.Id) != true && !Superseded.Hidden(modelView, e)).ToList();
            // The meshing pass runs only when a tolerance above zero or face sets are requested.
            var tolerant = options.Tolerance > 0 || options.FaceSet;
            for(var b = 0; b < todo.Count; b += 1000)
            {
                // For example, 2500 elements are processed as 1000, 1000 and 500.
                var bits = todo.GetRange(b, Math.Min(1000, todo.Count - b));
                var parts = new ElementGeometry?[bits.Count];
                if(tolerant)
                {
                    // Spaces are not meshed, and an element whose geometry throws one of the
                    // listed exceptions keeps a null entry.
                    for(var k = 0; k < bits.Count; k++)
                        if(bits[k].Class != "IfcSpace")
                            try { parts[k] = session.Geometry(bits[k].Id, new GeometryOptions(false, false, false)); }
                            catch(Exception ex) when(ex is ModelException or InvalidOperationException or ArgumentException)
                            { parts[k] = null; }
                    // Simplifying is the expensive step. A solid shared by several parts is
                    // simplified once, before anything is written, and in parallel.
                    Parallel.ForEach(parts.SelectMany(g => g?.Parts ?? [])
                        .Select(p => p.Solid).Where(x => x.Faces.Length > SimplifyFrom)
                        .Distinct<Solid>(ReferenceEqualityComparer.Instance).ToList(),
                        x => simplified[x] = Simplifier.Simplify(x, Math.Max(0, options.Tolerance)));
                }
                // The second pass writes the elements in order, after every solid in the batch has
                // been simplified.
                for(var k = 0; k < bits.Count; k++)
                {
                    var e = bits[k];
                    // Only these three exception types are turned into a note, and any other
                    // exception ends the export.
                    try { Element(e, shapes, parts[k]); }
                    catch(Exception ex) when(ex is ModelException or InvalidOperationException or ArgumentException)
                    {
                        Notes.Add($"„{e.Name}” was not exported: {ex.Message}");
                    }
                }
                // Clearing the cache after each batch keeps only the current batch's solids in
                // memory.
                simplified.Clear();
            }
        }

        /// <summary>
        /// Reinforcing bars, from the rebar sources in the catalog — each a swept disk along its axis,
        /// contained by the storey of its host (else the nearest storey by level), with its material,
        /// properties and quantities. The set is capped, and what was not written is said so.
        /// </summary>
        void Rebars()
        {
            if(!options.Rebar) return;
            var rebars = session!.Catalog.All<IIfcRebars>()
                .SelectMany(x => x.Rebars(modelView, session.Catalog, id => session.Geometry(id))).ToList();
            if(rebars.Count == 0) return;
            // Groups the bars by steel name, so that each steel gets one material and one
            // association.
            var groups = new Dictionary<string, (string Material, List<string> Bars)>();
            // Counts the bars per source, so each bar of a source gets its own global id.
            var marks = new Dictionary<string, int>();
            var done = 0;
            var left = 0;
            foreach(var r in rebars)
            {
                // A bar whose host is excluded is counted as left out and is not written.
                if(r.Host != null && options.Exclude?.Contains(r.Host) == true) { left++; continue; }
                // Once MaxRebars bars are written, the remaining bars are only counted.
                if(done >= MaxRebars) { left++; continue; }
                var host = r.Host != null ? modelView.Get(r.Host) : null;
                var storeyE = (host != null ? Spatial.StoreyOf(modelView, host.Id) : null)
                    ?? Spatial.StoreyOf(modelView, r.Source);
                string c; string rel; double z0;
                if(storeyE != null && storeyRef.TryGetValue(storeyE.Id, out var sr))
                    (c, rel, z0) = (sr, storeyPlace[storeyE.Id], storeyZ[storeyE.Id]);
                else
                {
                    // No storey reaches either the host or the rebar — pick the nearest one by
                    // its level instead of dumping everything on the site placement at z=0.
                    var zmin = r.Axis.Min(p => p.Z);
                    // Picks the highest storey at or below the bar's lowest axis point plus 0.05,
                    // else the lowest storey. For example, with storeys at 0, 3 and 6 and a lowest
                    // point at 2.98, the storey at 3 is chosen.
                    var nearest = storeyZ.Where(kv => kv.Value <= zmin + 0.05).OrderByDescending(kv => kv.Value).Select(kv => kv.Key)
                          .FirstOrDefault()
                    ?? storeyZ.OrderBy(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault();
                    if(nearest != null && storeyRef.TryGetValue(nearest, out var sc))
                        (c, rel, z0) = (sc, storeyPlace[nearest], storeyZ[nearest]);
                    else
                        (c, rel, z0) = (siteRef, sitePlace, 0);
                }
                // The first bar of a source gets mark 1, because GetValueOrDefault starts at 0.
                var mark = marks[r.Source] = marks.GetValueOrDefault(r.Source) + 1;
                var gid = $"rebar/{mark}";
                // Z is reduced by the chosen level, so the points are relative to that storey's
                // level.
                var pts = r.Axis.Select(p => StepFile.Add("IFCCARTESIANPOINT",
                    Step.L(Step.R(p.X), Step.R(p.Y), Step.R(p.Z - z0)))).ToArray();
                var curve = StepFile.Add("IFCPOLYLINE", Step.L(pts));
                // The disk radius is half the diameter.
                var disk = StepFile.Add("IFCSWEPTDISKSOLID", curve, Step.R(r.Diameter / 2), "$", "$", "$");
                var shape = StepFile.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$",
                    Step.L(StepFile.Add("IFCSHAPEREPRESENTATION", body, Step.S("Body"),
                        Step.S("AdvancedSweptSolid"), Step.L(disk))));
                var steelName = string.IsNullOrWhiteSpace(r.Steel) ? "Reinforcing steel" : r.Steel;
                // The cross-section area is πd²/4, so a diameter of 0.012 gives about 1.131e-4.
                var section = Math.PI * r.Diameter * r.Diameter / 4;
                // A LIGATURE role gives the object type "Stirrup", and any other role gives "Bar".
                // The role is also written as the enumeration.
                var bar = StepFile.Add("IFCREINFORCINGBAR", Gid(r.Source, gid), "$", Step.S(r.Name), "$",
                    Step.S(r.Role == "LIGATURE" ? "Stirrup" : "Bar"), Place(rel), shape,
                    Step.S(r.Mark), Step.S(steelName), Step.R(r.Diameter), Step.R(section),
                    Step.R(r.Length), Step.E(r.Role), "$");
                Contain(c, bar); Elements++; done++;
                // The material entity is created when a steel name is first seen, then reused for
                // later bars.
                if(!groups.TryGetValue(steelName, out var g))
                    groups[steelName] = g = (StepFile.Add("IFCMATERIAL", Step.S(steelName), "$", Step.S("Steel")), []);
                groups[steelName].Bars.Add(bar);
                var props = new List<string>
                {
                    Single("Role", Step.Typed("IFCLABEL", Step.S(r.Role)), null),
                    Single("Steel", Step.Typed("IFCLABEL", Step.S(steelName)), null),
                    Single("Diameter", Step.Typed("IFCPOSITIVELENGTHMEASURE", Step.R(r.Diameter)), null)
                };
                // Mark, shape and host are added as properties only when they are present.
                if(r.Mark != null) props.Add(Single("Mark", Step.Typed("IFCLABEL", Step.S(r.Mark)), null));
                if(r.Shape != null) props.Add(Single("Shape", Step.Typed("IFCLABEL", Step.S(r.Shape)), null));
                if(host != null) props.Add(Single("Host", Step.Typed("IFCLABEL", Step.S(host.Name)), null));
                // The property set and its relation take ids suffixed from the bar's own id, so
                // ids stay distinct per bar.
                Define(bar, StepFile.Add("IFCPROPERTYSET", Gid(r.Source, gid + "/pset"), "$",
                    Step.S("Zensaren_Rebar"), "$", Step.L(props)), Gid(r.Source, gid + "/pset-rel"));
                // Each bar counts as one, with its length and mass as the other quantities.
                var qs = new QuantitySet("Qto_ReinforcingElementBaseQuantities",
                [
                    new("Count", 1, "COUNT"),
                    new("Length", r.Length, "LENGTH"),
                    new("Weight", r.Mass, "WEIGHT")
                ]);
                Define(bar, StepFile.Add("IFCELEMENTQUANTITY", Gid(r.Source, gid + "/qto"), "$",
                    Step.S(qs.Name), "$", "$", Step.L(QuantityItems(qs))), Gid(r.Source, gid + "/qto-rel"));
                // The bar is connected to its host only if the host was itself written.
                if(host != null && written.TryGetValue(host.Id, out var hostRef))
                    StepFile.Add("IFCRELCONNECTSELEMENTS", Gid(r.Source, gid + "/host"), "$",
                        Step.S("Reinforcement"), "$", "$", hostRef, bar);
            }
            // One material association is written per steel name, listing every bar that uses it.
            foreach(var (steel, g) in groups)
                StepFile.Add("IFCRELASSOCIATESMATERIAL", Gid("rebar-material", steel), "$", "$", "$",
                    Step.L(g.Bars), g.Material);
            if(done > 0)
                Notes.Add($"{done} reinforcing bar{(done == 1 ? "" : "s")} written as IfcReinforcingBar.");
            // The left-out count covers bars both over the cap and on excluded hosts.
            if(left > 0)
                Notes.Add($"{left} reinforcing bar{(left == 1 ? " was" : "s were")} left out (over the limit of {MaxRebars}, or on an element left out).");
        }
    }
}
