/*
 * Writes the IFC STEP entities for the project's spatial frame: geometric contexts, units, the
 * project with its property sets, site, building, storeys and their aggregations, the map
 * conversion, grids, and shared representation maps for types and repeated solids. WriteSpatial
 * fills the writer fields that the other methods read: `body` for every shape representation,
 * `model` and `metre` for MapConversion, and `storeyPlace` and `storeyRef` for Grids. It must
 * therefore run before BodyOf, Mapped, TypeMap or Grids produce output. The phase helpers read the
 * ordered phase list in the project attributes to filter elements and to label their construction
 * status.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    private sealed partial class Writer
    {
        /// <summary>
        /// Returns one shared IFCREPRESENTATIONMAP per type id, or null when no IIfcTypeShapes
        /// provider yields a body with parts. Providers are asked in catalog order and the first
        /// non-empty body wins. A null result is cached too, so a type without shapes is queried
        /// only once.
        /// </summary>
        private string? TypeMap(Entity type)
        {
            // TryGetValue also succeeds for a stored null, so a type already found to have no
            // shape returns null here without asking the providers again.
            if (typeMaps.TryGetValue(type.Id, out var m))
            {
                return m;
            }
            string? hit = null;
            foreach (var tb in session.Catalog.All<IIfcTypeShapes>())
            {
                if (tb.TypeBody(modelView, type) is { Parts: { Count: > 0 } } body)
                {
                    // The map origin is a placement at (0,0,0) with default axes, so the parts
                    // keep the coordinates the provider gives them.
                    hit = StepFile.Add("IFCREPRESENTATIONMAP",
                        StepFile.Add("IFCAXIS2PLACEMENT3D", StepFile.Add("IFCCARTESIANPOINT", "(0.,0.,0.)"), "$", "$"),
                        BodyOf(body.Parts.Select(p => Brep(p.Solid, StyleKey(p), 0))));
                    // The same map is also recorded under the body's own key, so lookups by body
                    // key and by type id reach one STEP entity.
                    maps[body.Key] = hit;
                    break;
                }
            }
            // The assignment stores the result, null included, and returns it in the same step.
            return typeMaps[type.Id] = hit;
        }
        /// <summary>
        /// Every body representation hangs off the `body` subcontext that WriteSpatial creates. The
        /// representation type follows the FaceSet option, so it matches what Brep emits.
        /// </summary>
        private string BodyOf(params IEnumerable<string> breps) => StepFile.Add("IFCSHAPEREPRESENTATION", body, Step.S("Body"), Step.S(options.FaceSet ? "Tessellation" : "Brep"), Step.L(breps));

        /// <summary>
        /// Writes the unit solid once inside a representation map, then one mapped item per copy
        /// through InstanceMapWriter, which shares the map and the frame `fr`. The returned
        /// representation holds only those mapped items.
        /// </summary>
        private string Mapped(Solid unit, IReadOnlyList<PartInstance> copies, string hex, Frame fr)
        {
            // The unit is written at Frame.AtZ(0), so each copy's placement comes from its mapped
            // item, not from the shared geometry.
            var rep = StepFile.Add("IFCSHAPEREPRESENTATION", body, Step.S("Body"), Step.S(options.FaceSet ? "Tessellation" : "Brep"), Step.L(new[] { Brep(unit, hex, Frame.AtZ(0)) }));
            var map = StepFile.Add("IFCREPRESENTATIONMAP",
                StepFile.Add("IFCAXIS2PLACEMENT3D", StepFile.Add("IFCCARTESIANPOINT", "(0.,0.,0.)"), "$", "$"), rep);
            var items = copies.Select(new InstanceMapWriter { Owner = this, map = map, fr = fr }.WriteMappedItem).ToList();
            return StepFile.Add("IFCSHAPEREPRESENTATION", body, Step.S("Body"), Step.S("MappedRepresentation"), Step.L(items));
        }

        private void WriteSpatial()
        {
            var pt = StepFile.Add("IFCCARTESIANPOINT", "(0.,0.,0.)");
            var ax = StepFile.Add("IFCAXIS2PLACEMENT3D", pt, "$", "$");
            // A missing north angle counts as 0. Degrees become radians for the true-north
            // direction below.
            var rot = (Location.Base(modelView).NorthAngle ?? 0) * Math.PI / 180;
            // True north is (−sin, cos) of the angle. At 0° it is (0,1), the +Y axis. At 90° it is
            // (−1,0).
            var refDir = StepFile.Add("IFCDIRECTION", Step.L(new[] { Step.R(-Math.Sin(rot)), Step.R(Math.Cos(rot)) }));
            // The model context is three-dimensional with a precision of 1e-5. Both subcontexts
            // below refer to it.
            model = StepFile.Add("IFCGEOMETRICREPRESENTATIONCONTEXT", "$", Step.S("Model"), "3", Step.R(1e-5), ax, refDir);
            body = StepFile.Add("IFCGEOMETRICREPRESENTATIONSUBCONTEXT", Step.S("Body"), Step.S("Model"), "*", "*", "*", "*", model, "$", Step.E("MODEL_VIEW"), "$");
            axis = StepFile.Add("IFCGEOMETRICREPRESENTATIONSUBCONTEXT", Step.S("Axis"), Step.S("Model"), "*", "*", "*", "*", model, "$", Step.E("GRAPH_VIEW"), "$");
            // The metre unit is kept in a field because MapConversion reuses it as the CRS map
            // unit.
            metre = StepFile.Add("IFCSIUNIT", "*", Step.E("LENGTHUNIT"), "$", Step.E("METRE"));
            var si = new List<string>
            {
                metre,
                StepFile.Add("IFCSIUNIT", "*", Step.E("AREAUNIT"), "$", Step.E("SQUARE_METRE")),
                StepFile.Add("IFCSIUNIT", "*", Step.E("VOLUMEUNIT"), "$", Step.E("CUBIC_METRE")),
                StepFile.Add("IFCSIUNIT", "*", Step.E("PLANEANGLEUNIT"), "$", Step.E("RADIAN")),
            };
            if (options.Structural)
            {
                si.AddRange(StructuralUnits());
            }

            // The currency comes from the first cost schedule of all IIfcControls providers. A
            // monetary unit is added only when that currency is a non-empty string.
            var cost = session.Catalog.All<IIfcControls>().SelectMany(c => c.CostSchedules(session.Reader)).Select(c => c.Currency).FirstOrDefault();
            if (cost is { Length: > 0 })
            {
                si.Add(StepFile.Add("IFCMONETARYUNIT", Step.S(cost)));
            }

            var unitAssign = StepFile.Add("IFCUNITASSIGNMENT", Step.L(si));

            projectRef = StepFile.Add("IFCPROJECT", Gid(project.Id), "$", Step.S(project.Name), "$", "$",
                Step.S(project.Str("longName")), Step.S(project.Str("phase")), Step.L(new[] { model }), unitAssign);
            var ola = project;
            // The level datum names its zero storey by model id. A deep clone of the datum has
            // that id replaced with the storey's GlobalId, and `ola`, built from it, is used only
            // for the project's intent set.
            if (project.Attrs["levelDatum"] is JsonObject ld && (string?)ld["zeroStorey"] is { } z)
            {
                var a = project.CloneAttrs();
                var l = (JsonObject)ld.DeepClone();
                l["zeroStorey"] = GlobalIdOf(z);
                a["levelDatum"] = l;
                ola = project.With(null, a, null);
            }
            Define(projectRef, IntentOf(ola, Gid(project.Id, "Pset_Zensaren_Intent"), null, null, ProjectIntent),
                Gid(project.Id, "intent-rel"));
            // The project-information set is written only when ProjectInformation returns at least
            // one property.
            if (ProjectInformation() is { Count: > 0 } pi)
            {
                Define(projectRef,
                    StepFile.Add("IFCPROPERTYSET", Gid(project.Id, ProjectInfoSetName), "$",
                        Step.S(ProjectInfoSetName), "$", Step.L(pi)), Gid(project.Id, "Zensaren_ProjectInformation-rel"));
            }
            // With the BonsaiStyles option, a BBIM_Documentation set carries the stylesheet and
            // pattern file paths that BonsaiStyles.FileNames derives from IfcName.
            if (options.BonsaiStyles)
            {
                var (css, pat) = BonsaiStyles.FileNames(IfcName);
                Define(projectRef, StepFile.Add("IFCPROPERTYSET", Gid(project.Id, "BBIM_Documentation"), "$", Step.S("BBIM_Documentation"), "$", Step.L(new[]
                    {
                        Single("StylesheetPath", Step.Typed("IFCTEXT", Step.S(css))),
                        Single("PatternsPath", Step.Typed("IFCTEXT", Step.S(pat))),
                    })),
                    Gid(project.Id, "BBIM_Documentation-rel"));
            }
            var site = modelView.OfClass("IfcSite").FirstOrDefault();
            var building = Spatial.Building(modelView);
            var baseP = Location.Base(modelView);
            // The site sits at the origin with no parent placement. The building and every storey
            // are chained below it.
            sitePlace = Place(null, 0);
            // Without an IfcSite entity the site takes the project's id, and its GlobalId uses the
            // "site" suffix on the project id.
            string hostSite = site?.Id ?? project.Id;
            var refPlace = GeoRef.BasePlace(modelView);
            // Reference latitude and longitude come from GeoRef.BasePlace as compound angles, or
            // are left unset. The reference elevation is the base point's elevation.
            siteRef = StepFile.Add("IFCSITE", site is not null ? Gid(site.Id) : Gid(project.Id, "site"), "$", Step.S(site?.Name ?? "Site"), "$", "$", sitePlace, "$", "$",
                Step.E("ELEMENT"),
                refPlace is { } rp ? CompoundAngle(rp.Item1) : "$",
                refPlace is { } rq ? CompoundAngle(rq.Item2) : "$",
                Step.R(baseP.Elevation), "$", "$");
            // refIdOf maps each STEP reference back to the model id it stands for.
            refIdOf[siteRef] = hostSite;
            var bPlace = Place(sitePlace, 0);
            string hostBuilding = building?.Id ?? project.Id;
            // The building's elevation is written only when its magnitude exceeds 1e-12. Otherwise
            // the attribute stays unset.
            buildingRef = StepFile.Add("IFCBUILDING", building is not null ? Gid(building.Id) : Gid(project.Id, "building"), "$",
                Step.S(building?.Name ?? "Building"), "$", "$", bPlace, "$", "$",
                Step.E("ELEMENT"), Math.Abs(baseP.Elevation) > 1e-12 ? Step.R(baseP.Elevation) : "$", "$", "$");
            StepFile.Add("IFCRELAGGREGATES", SpatialGid(project.Id, "IfcRelAggregates", site?.Id ?? "", project.Id, "aggregates"), "$", "$", "$",
                projectRef, Step.L(new[] { siteRef }));
            StepFile.Add("IFCRELAGGREGATES", SpatialGid(hostSite, "IfcRelAggregates", building?.Id ?? "", hostSite, "aggregates/building"), "$", "$", "$", siteRef,
                Step.L(new[] { buildingRef }));
            // Each storey is placed inside the building at its "elevation" attribute, with 0 when
            // the attribute is absent. Later element placement reads the placement and height from
            // storeyPlace and storeyZ.
            var storeys = Spatial.Storeys(modelView).ToList();
            foreach (var st in storeys)
            {
                double z2 = st.Num("elevation", 0);
                string sp = Place(bPlace, z2);
                storeyPlace[st.Id] = sp;
                storeyZ[st.Id] = z2;
                string sref = StepFile.Add("IFCBUILDINGSTOREY", Gid(st.Id), "$", Step.S(st.Name), "$", "$", sp, "$", "$",
                    Step.E("ELEMENT"), Step.R(z2));
                Define(sref, IntentOf(st, Gid(st.Id, "Pset_Zensaren_Intent"), null, null, null), Gid(st.Id, "intent-rel"));
                storeyRef[st.Id] = sref;
                refIdOf[sref] = st.Id;
            }
            // IfcRelAggregates needs at least one related object, so the relation is skipped when
            // there are no storeys.
            if (storeys.Count > 0)
            {
                StepFile.Add("IFCRELAGGREGATES", SpatialGid(hostBuilding, "IfcRelAggregates", storeys[0].Id, hostBuilding, "aggregates/storeys"), "$", "$", "$",
                    buildingRef, Step.L(storeys.Select(st => storeyRef[st.Id])));
            }
            StoreyCount = storeys.Count;
            MapConversion();
        }

        /// <summary>
        /// The projected CRS and the map conversion onto it, when the model is tied to a
        /// coordinate system, with a note where the tie is only approximate.
        /// </summary>
        private void MapConversion()
        {
            // MapConversion writes nothing when the model has no coordinate-system tie.
            var tie = GeoRef.Tie(modelView);
            if (tie is null)
            {
                return;
            }
            var known = tie.Known;
            // Name, datum and projection come from the known CRS record when there is one, and are
            // otherwise left unset. The map unit is the metre written earlier.
            string crs = StepFile.Add("IFCPROJECTEDCRS", Step.S(tie.Name),
                known is not null ? Step.S(known.Name) : "$", known is not null ? Step.S(known.Datum) : "$", "$",
                known is not null ? Step.S(known.Projection) : "$", tie.Zone is { } z ? Step.S(z) : "$", metre);
            // Under Ifc43 two unset trailing attributes follow the scale of 1.
            var vals = options.Ifc43 ? new[] { Step.R(1.0), "$", "$" } : new[] { Step.R(1.0) };
            StepFile.Add("IFCMAPCONVERSION", [model, crs, Step.R(tie.Eastings), Step.R(tie.Northings), Step.R(tie.Height), Step.R(tie.XAxisAbscissa), Step.R(tie.XAxisOrdinate), .. vals]);
            // At most one note is added. A UTM-derived tie takes precedence over a geographic CRS,
            // and that over a survey point near the origin.
            if (tie.Utm)
            {
                Notes.Add("The project has a latitude and longitude but no projected coordinate system: the map conversion is in its UTM zone (" + tie.Name + ").");
            }
            else if (known is not null && known.Geographic)
            {
                Notes.Add("The project's coordinate system " + known.Id + " is not a projected one: the map conversion needs eastings and northings (Manage → Location).");
            }
            else if (!tie.Derived && known is not null && Math.Abs(tie.Eastings) < 1 && Math.Abs(tie.Northings) < 1)
            {
                // Eastings and northings each below 1 in magnitude count as zero. The note applies
                // only to a tie that is not derived and has a known CRS.
                Notes.Add("The survey point's eastings and northings are 0: the model is placed at the origin of the coordinate system (Manage → Location).");
            }
        }

        /// <summary>Decimal degrees as IFC's <c>IfcCompoundPlaneAngleMeasure</c>: degrees,
        /// minutes, seconds and millionths of a second, each carrying the sign.</summary>
        private static string CompoundAngle(double degrees)
        {
            // The angle is rounded to whole millionths of a second before splitting. For example,
            // 51.5° gives a = 185,400,000,000, so deg 51, min 30, sec 0, us 0.
            long a = (long)Math.Round(Math.Abs(degrees) * 3.6e9), deg = a / 3_600_000_000, min = a / 60_000_000 % 60, sec = a / 1_000_000 % 60, us = a % 1_000_000;
            // The sign is applied to every component. For example, −0.25° gives (0,−15,0,0).
            int sign = degrees < 0 ? -1 : 1;
            return Step.L(new[] { deg, min, sec, us }.Select(v => ((long)sign * v).ToString(CultureInfo.InvariantCulture)));
        }

        private void Grids()
        {
            // Every grid is contained in the first storey, and no grid is written when the model
            // has no storey.
            var sref = Spatial.Storeys(modelView).FirstOrDefault();
            if (sref is null)
            {
                return;
            }
            foreach (var g in modelView.OfClass("IfcGrid"))
            {
                // Axes without both endpoints, or shorter than 1e-9, are dropped. A missing tag
                // becomes "?".
                var axes = (g.Attrs["axes"] as JsonArray)?.OfType<JsonObject>()
                    .Select(o => (Tag: (string?)o["tag"] ?? "?", A: ParsePoint(o["a"]), B: ParsePoint(o["b"])))
                    .Where(x => x.A is not null && x.B is not null && (x.B.Value - x.A.Value).Length > 1e-9)
                    .Select(x => (x.Tag, x.A!.Value, x.B!.Value)).ToList() ?? [];
                // An axis whose Y span is at least its X span goes in the first list, so a 45°
                // axis from (0,0) to (3,3) counts as running along Y. All other axes go in the
                // second list.
                var axes1 = axes.Where(x => Math.Abs(x.Item3.Y - x.Item2.Y) >= Math.Abs(x.Item3.X - x.Item2.X)).ToList();
                var axes2 = axes.Where(x => Math.Abs(x.Item3.Y - x.Item2.Y) < Math.Abs(x.Item3.X - x.Item2.X)).ToList();
                // An IfcGrid needs both axis lists. A grid with axes in only one direction is
                // skipped with a note, and an empty grid is skipped silently.
                if (axes1.Count == 0 || axes2.Count == 0)
                {
                    if (axes.Count > 0)
                    {
                        Notes.Add("The grid needs axes in two directions to be written as an IfcGrid.");
                    }
                    continue;
                }
                // The grid is RECTANGULAR only when every first-list axis is parallel to Y and
                // every second-list axis is parallel to X, within 1e-6. Any slanted axis makes it
                // IRREGULAR.
                bool orth = axes1.All(x => Math.Abs(x.Item3.X - x.Item2.X) < 1e-6) &&
                    axes2.All(x => Math.Abs(x.Item3.Y - x.Item2.Y) < 1e-6);
                var gr = StepFile.Add("IFCGRID", Gid(g.Id), "$", Step.S(g.Name), "$", "$", Place(storeyPlace[sref.Id], 0), "$",
                    Step.L(axes1.Select(GridAxis)), Step.L(axes2.Select(GridAxis)), "$", Step.E(orth ? "RECTANGULAR" : "IRREGULAR"));
                Contain(storeyRef[sref.Id], gr);
                Define(gr, IntentOf(g, Gid(g.Id, "Pset_Zensaren_Intent"), null, null, null), Gid(g.Id, "intent-rel"));
            }
        }

        /// <summary>
        /// An element needs either catalog geometry for its class or a stored body, and also an
        /// element class.
        /// </summary>
        private bool IsElement(Entity e) =>
            (session.Catalog.Geometry(e.Class) is not null || StoredBodies.Has(e)) && IsElementClass(e);

        /// <summary>
        /// A class unknown to the catalog defaults to the "element" kind. Openings, grids and
        /// annotations are always excluded.
        /// </summary>
        private bool IsElementClass(Entity e) => e.Class is not ("IfcOpeningElement" or "IfcGrid" or "IfcAnnotation") &&
            (session.Catalog.Class(e.Class)?.Kind ?? "element") == "element";
        // The element belongs to a phase if it was built by then and not removed before it.
        // A phase that is not modelled keeps its element: nothing was asked to drop it.
        private bool InPhase(Entity e)
        {
            if (options.Phase is null)
            {
                return true;
            }
            // Phase order in the project's phases array is the time order. Indexes compare
            // positions in this list.
            List<JsonObject> phases = (project.Attrs["phases"] as JsonObject)?["phases"] as JsonArray is { } a ? a.OfType<JsonObject>().ToList() : [];
            int FindPhaseIndex(string? id) => id is null ? -1 : phases.FindIndex(p => (string?)p["id"] == id);
            int at = FindPhaseIndex(options.Phase), from = FindPhaseIndex(e.Str("phaseCreated")), to = FindPhaseIndex(e.Str("phaseDemolished"));
            // An export phase not found in the list keeps every element.
            if (at < 0)
            {
                return true;
            }
            // A missing or unknown creation phase falls back to the first "construction" phase, or
            // to index 0 when there is none. With phases [existing, construction, future] and
            // export at construction, an element demolished in existing is dropped. One demolished
            // in construction is kept.
            if (from < 0)
            {
                from = phases.FindIndex(p => (string?)p["kind"] == "construction");
                from = Math.Max(0, from);
            }
            return from <= at && (to < 0 || to >= at);
        }
        // IfcPhysicalOrVirtualEnum-like status of the element's construction: new, existing,
        // demolished, or temporary. An element with no phases at all reports nothing.
        private string? PhaseStatus(Entity e)
        {
            var from = e.Str("phaseCreated");
            var to = e.Str("phaseDemolished");
            if (from is null && to is null)
            {
                return null;
            }
            // An element created and demolished in the same phase is TEMPORARY, whatever the
            // export phase.
            if (from is not null && from == to)
            {
                return "TEMPORARY";
            }
            List<JsonObject> phases = (project.Attrs["phases"] as JsonObject)?["phases"] as JsonArray is { } a ? a.OfType<JsonObject>().ToList() : [];
            int FindPhaseIndex(string? id) => id is null ? -1 : phases.FindIndex(p => (string?)p["id"] == id);
            int at = FindPhaseIndex(options.Phase), end = FindPhaseIndex(to);
            // A known demolition phase means DEMOLISH when no export phase is resolved, or when
            // demolition falls at or before the export phase.
            if (end >= 0 && (at < 0 || end <= at))
            {
                return "DEMOLISH";
            }
            int begin = FindPhaseIndex(from);
            // Unlike InPhase, there is no fallback to index 0 here. Without a construction phase,
            // begin stays −1 and the element reports NEW.
            if (begin < 0)
            {
                begin = phases.FindIndex(p => (string?)p["kind"] == "construction");
            }
            // EXISTING applies when the start phase has kind "existing", or when the element began
            // before the export phase. With export at construction, an element created in an
            // earlier phase is EXISTING, and one created at or after it is NEW.
            return begin < 0 || ((string?)phases[begin]["kind"] != "existing" && (at < 0 || begin >= at)) ? "NEW" : "EXISTING";
        }

        /// <summary>
        /// Falls back to the id itself when the phase is not found or has no name.
        /// </summary>
        private string PhaseName(string id)
        {
            var phases = (project.Attrs["phases"] as JsonObject)?["phases"] as JsonArray;
            return phases?.OfType<JsonObject>().FirstOrDefault(p => (string?)p["id"] == id) is { } ph ? (string?)ph["name"] ?? id : id;
        }
    }
}
