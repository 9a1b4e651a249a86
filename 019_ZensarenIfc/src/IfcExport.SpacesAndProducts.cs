using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    private sealed partial class Writer
    {
        private void Space(Entity e)
        {
            ElementGeometry? a = session.Geometry(e.Id);
            IReadOnlyList<PlanItem> c = a?.Plan ?? [];
            // Only the first plan item of kind "room" is the outline; a space with fewer than
            // three outline points has no area and is skipped with a note instead of being
            // written.
            IReadOnlyList<Vec2>? d = c.FirstOrDefault(p => p.Kind == "room")?.Points;
            if (d == null || d.Count < 3)
            {
                Notes.Add($"„{e.Name}” has no outline and was not exported.");
                return;
            }

            // Islands are holes in the profile (IfcArbitraryProfileDefWithVoids).
            List<IReadOnlyList<Vec2>> g = [.. c.Where(p => p.Kind == "roomIsland" && p.Points.Count >= 3).Select(p => p.Points)];
            // A space with no storey, or whose storey was not written, is placed under the
            // building at site placement and elevation 0, so every space still gets a container.
            Entity? h = Spatial.StoreyOf(modelView, e.Id);
            string j;
            double l;
            string k;
            if (h != null && storeyRef.TryGetValue(h.Id, out string? n))
            {
                j = n;
                k = storeyPlace[h.Id];
                l = storeyZ[h.Id];
            }
            else
            {
                j = buildingRef!;
                k = sitePlace!;
                l = 0.0;
            }

            // The space's height: the tallest part's Z extent, else the storey's height (3 when the storey has none).
            double o = a!.Parts.Select(p => Measure.Bounds(p.Solid)).OfType<(Vec3 min, Vec3 max)>().Select(b => b.max.Z - b.min.Z).DefaultIfEmpty(h?.NumOrNull("height") ?? 3.0).Max();
            string q;
            if (options.SpaceBrep && a.Parts.Count > 0)
            {
                // The brep parts are placed in a frame at the storey's Z plus the base offset,
                // matching the placement the IFCSPACE gets below.
                Frame fr = Frame.AtZ(l + e.Num("baseOffset", 0.0));
                q = StepFile.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$",
                    Step.L(new[] { BodyOf(a.Parts.Select(p => Brep(p.Solid, StyleKey(p), fr))) }));
            }
            else
            {
                // An auto space takes its outline from the plan polygon; only a drawn contour
                // keeps its arcs and ellipse edges.
                double[]? bg = !e.Bool("auto") ? ArcOutline.RisesOf(e, "contour", "arcs") : null;
                EllipseEdge[]? by = !e.Bool("auto") ? EllipseEdge.Of(e, "contour") : null;
                // The polygon outline is forced counter-clockwise so the profile's outer loop has
                // one winding whatever order the plan gives.
                string cs = bg != null || by != null ? OutlineLoop(ArcOutline.CornersOf(e, "contour"), bg, by) : AddClosedLoop(Polygon2.EnsureCcw(d));
                string ct = g.Count == 0
                    ? StepFile.Add("IFCARBITRARYCLOSEDPROFILEDEF", Step.E("AREA"), "$", cs)
                    : StepFile.Add("IFCARBITRARYPROFILEDEFWITHVOIDS", Step.E("AREA"), "$", cs, Step.L(g.Select(i => AddClosedLoop([.. Polygon2.EnsureCcw(i).Reverse()])))); // holes wind opposite the outer loop

                // The solid sits at the origin of the space's own placement, which already carries
                // storey elevation and base offset; extruding along +Z by the height.
                string @do = StepFile.Add("IFCAXIS2PLACEMENT3D", StepFile.Add("IFCCARTESIANPOINT", "(0.,0.,0.)"), "$", "$");
                string el = StepFile.Add("IFCEXTRUDEDAREASOLID", ct, @do, StepFile.Add("IFCDIRECTION", "(0.,0.,1.)"), Step.R(o));
                // The styled item points at the solid; when there are no parts it falls back to a
                // fixed light blue.
                StepFile.Add("IFCSTYLEDITEM", el, Step.L(new[] { Style(a.Parts.FirstOrDefault()?.Color ?? "#9ec5e8") }), "$");
                q = StepFile.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$",
                    Step.L(new[] { StepFile.Add("IFCSHAPEREPRESENTATION", body!, Step.S("Body"), Step.S("SweptSolid"), Step.L(new[] { el })) }));
            }

            string r = Place(k, e.Num("baseOffset", 0.0));
            string? t = e.Str("number");
            // An empty number or function counts as none, so Name falls back to the entity name
            // and LongName... the function writes as "$".
            string? s = t != null && t.Length > 0 ? t : null;
            string? v = e.Str("function");
            string? u = v != null && v.Length > 0 ? v : null;
            string w = StepFile.Add("IFCSPACE", Gid(e.Id), "$", Step.S(s ?? e.Name), "$", Step.S(u), r, q, Step.S(e.Name), Step.E("ELEMENT"), Step.E("SPACE"), "$");
            // placeOf keeps the elevation so later children of this space can be placed relative
            // to it.
            written[e.Id] = w; placeOf[e.Id] = (r, l);
            (spaces.TryGetValue(j, out List<string>? all) ? all : spaces[j] = []).Add(w);
            Elements++;

            // Pset_SpaceCommon with its fixed core: Reference (the room number, when given) and IsExternal, alongside the common properties.
            List<(string, string)> fixedCore = [("IsExternal", Step.Typed("IFCBOOLEAN", ".F."))];
            // Reference goes first, ahead of IsExternal, and only when a room number exists.
            if (s != null) fixedCore.Insert(0, ("Reference", Step.Typed("IFCIDENTIFIER", Step.S(s))));
            Define(w, StepFile.Add("IFCPROPERTYSET", Gid(e.Id, "common"), "$", Step.S("Pset_SpaceCommon"), "$", Step.L(CommonWith(e, "Pset_SpaceCommon", fixedCore))), Gid(e.Id, "common-rel"));
            Define(w, IntentOf(e, Gid(e.Id, "Pset_Zensaren_Intent"), new("IfcSpace", "SPACE")), Gid(e.Id, "intent-rel"));
            if (ParamsOf(e, Gid(e.Id, ParamsKey)) is { } es) Define(w, es, Gid(e.Id, "params-rel"));
            // The common set is passed so named sets do not write Pset_SpaceCommon a second time.
            NamedSets(e, w, "Pset_SpaceCommon", new HashSet<string>());
            Quantities(e, w, false);
        }

        /// <summary>The storey of the element whose opening this fill sits in.</summary>
        private Entity? HostStorey(Entity e)
        {
            // Returns null at any missing link: a fill not in an opening, or an opening not
            // voiding an element.
            Entity? fill = modelView.RelatingOf(e.Id, "IfcRelFillsElement"); // the opening it fills
            if (fill == null) return null;
            Entity? storage = modelView.RelatingOf(fill.Id, "IfcRelVoidsElement"); // the element that opening voids
            return storage == null ? null : Spatial.StoreyOf(modelView, storage.Id);
        }

        /// <summary>
        /// The exported IFC class of an entity (its <c>exportAs</c> attribute when it names an Ifc class, else its own
        /// class) and its predefined type. A type the class does not list goes out as USERDEFINED, with the real type
        /// as the object type.
        /// </summary>
        private Kind KindOf(Entity e)
        {
            string? clsName = e.Str("exportAs");
            // exportAs is used only when longer than "Ifc" and starting with it; anything else
            // falls back to the entity's class.
            string cls = clsName is { Length: > 3 } cn && cn.StartsWith("Ifc", StringComparison.Ordinal) ? cn : e.Class;
            // Earthworks, pavement and kerbs are 4.3-only classes; in IFC4 they go out as a proxy or slab with the concept named.
            if (cls == "IfcEarthworksCut" && !options.Ifc43)
                return new("IfcBuildingElementProxy", "USERDEFINED", e.PredefinedType == "TRENCH" ? "Trench" : e.Str("objectType") ?? "Earthworks cut");
            if (cls == "IfcEarthworksFill" && !options.Ifc43)
                return new("IfcBuildingElementProxy", "USERDEFINED", e.Str("objectType") ?? "Earthworks fill");
            if (cls == "IfcPavement" && !options.Ifc43)
                return new("IfcSlab", "USERDEFINED", "Pavement");
            if (cls == "IfcKerb" && !options.Ifc43)
                return new("IfcBuildingElementProxy", "USERDEFINED", "Kerb");
            // Vegetation exists only in 4.3, so in IFC4 it falls through to the normal type check.
            if (cls == "IfcGeographicElement" && e.PredefinedType == "VEGETATION" && options.Ifc43)
                return new(cls, "VEGETATION");
            string[]? types, types43;
            // Classes43 is checked only for 4.3 output; an IFC4 file always uses the IFC4 lists.
            if (options.Ifc43 && Classes43.TryGetValue(cls, out types43))
                types = types43; // 4.3's type lists, only for a 4.3 file
            else if (cls == "IfcElementAssembly")
                types = AssemblyTypes4;
            else if (!Classes.TryGetValue(cls, out types))
                return new("IfcBuildingElementProxy", "USERDEFINED", cls); // an unrepresentable class: a proxy carrying its real class as the object type
            // A class found with a null type list has no PredefinedType attribute, signalled by an
            // empty predefined string.
            if (types == null)
                return new(cls, ""); // a class without a predefined type

            string? type = e.PredefinedType?.ToUpperInvariant();
            // A roof with no recorded type takes it from its shape.
            type ??= cls == "IfcRoof" ? e.Str("shape") switch { "flat" => "FLAT_ROOF", "gable" => "GABLE_ROOF", "hip" => "HIP_ROOF", "mansard" => "MANSARD_ROOF", "shed" => "SHED_ROOF", "barrel" => "BARREL_ROOF", _ => null } : null;
            // A geographic element with no recorded type is terrain.
            type ??= cls == "IfcGeographicElement" ? "TERRAIN" : null;
            // No recorded type and no derived one gives NOTDEFINED rather than USERDEFINED.
            if (type == null)
                return new(cls, "NOTDEFINED");
            // USERDEFINED means the real type travels as ObjectType.
            if (type == "USERDEFINED")
                return new(cls, type, e.Str("objectType"));
            // An unlisted type with an object type keeps that object type as the name; without
            // one, the type itself becomes the object type below.
            if (!types.Contains(type) && type != "NOTDEFINED")
            {
                // A type the class does not list, with an object type given: that object type names it.
                string? pt = e.Str("objectType");
                if (!string.IsNullOrEmpty(pt))
                    return new(cls, "USERDEFINED", pt);
            }
            return types.Contains(type) || type == "NOTDEFINED" ? new(cls, type, e.Str("objectType")) : new(cls, "USERDEFINED", type);
        }

        /// <summary>
        /// A stair flight's riser and tread counts, riser height and tread length, read from its stair-flight quantity
        /// set; null where it has none.
        /// </summary>
        private StairFlightNumbers FlightOf(Entity e, string key)
        {
            QuantityLookup lookup = new() { key = key };
            // key is set before the set search, since the quantity-set test may read it.
            lookup.set = session.Quantities(e.Id).FirstOrDefault(lookup.IsStairFlightQuantitySet);
            if (lookup.set == null) return null;
            // Counts are cast to int so they write as STEP integers, not reals.
            return new((int?)lookup.FindQuantityValue("NumberOfRiser"), (int?)lookup.FindQuantityValue("NumberOfTreads"), lookup.FindQuantityValue("RiserHeight"), lookup.FindQuantityValue("TreadLength"));
        }

        /// <summary>
        /// Writes <paramref name="e"/> as the class carried in <paramref name="src"/>: its own id, name, placement and
        /// shape, and the carried values for every other attribute; null where the carried class is unknown or has
        /// fewer than eight attributes.
        /// </summary>
        private string? Carried(JsonObject src, Entity e, string place, string shape)
        {
            // Fewer than eight attributes means the common id, name, placement and shape slots
            // cannot be filled, so nothing is written.
            if (IfcCarry.Writer.ClassOf(src) is not (string name, int n) || n < 8) return null;
            string[] args = new string[n];
            // Slots 3 and 4 (Description, ObjectType) and everything after 6 come from the carried
            // values; missing ones write as "$".
            for (int i = 0; i < n; i++)
                args[i] = i switch
                {
                    0 => Gid(e.Id),
                    1 => "$", // OwnerHistory
                    2 => Step.S(e.Name),
                    5 => place,
                    6 => shape,
                    _ => IfcCarry.Writer.ArgOf(src, i) ?? "$", // the carried attribute as written
                };
            return StepFile.Add(name, args);
        }

        /// <summary>
        /// Adds the product with the attributes its class carries after the common eight; nulls write as "$".
        /// </summary>
        private string Product(Kind k, string gid, string name, string? objectType, string place, string shape,
            string tag, double? height = null, double? width = null, IfcJoineryType? terms = null, StairFlightNumbers flight = null, string? operationOfType = null)
        {
            // The common eight: GlobalId, OwnerHistory, Name, Description, ObjectType, placement,
            // shape, Tag.
            string[] head = [gid, "$", Step.S(name), "$", Step.S(objectType), place, shape, Step.S(tag)];
            string b = k.Class.ToUpperInvariant();
            (string type, string predefined)? entry = terms?.In(options.Ifc43);
            // The joinery type's operation wins over operationOfType; with neither, NOTDEFINED.
            string q = Step.E(entry?.type ?? operationOfType ?? "NOTDEFINED"); // OperationType/PartitioningType — both ENUMs
            string r = Step.S(entry?.predefined); // the matching UserDefined…Type
            return k.Class switch
            {
                "IfcDoor" => StepFile.Add(b, [.. head, Opt(height), Opt(width), Step.E(k.Predefined), q, r]),
                "IfcWindow" => StepFile.Add(b, [.. head, Opt(height), Opt(width), Step.E(k.Predefined), q, r]),
                "IfcElementAssembly" => StepFile.Add(b, [.. head, "$", Step.E(k.Predefined)]),
                "IfcMechanicalFastener" => StepFile.Add(b, [.. head, "$", "$", Step.E(k.Predefined)]),
                // IfcStairFlight: riser and tread counts as integers, then riser height and tread length.
                "IfcStairFlight" => StepFile.Add(b, [.. head,
                    flight?.Risers is { } risers ? risers.ToString(CultureInfo.InvariantCulture) : "$",
                    flight?.Treads is { } treads ? treads.ToString(CultureInfo.InvariantCulture) : "$",
                    Opt(flight?.RiserHeight), Opt(flight?.TreadLength), Step.E(k.Predefined)]),
                _ when k.Predefined.Length == 0 => StepFile.Add(b, head),
                _ => StepFile.Add(b, [.. head, Step.E(k.Predefined)]),
            };
        }

        /// <summary>
        /// A door's or window's overall height and width: the joinery adapter's size, else its type's spec dimensions,
        /// else those of the opening it fills; (null, null) for anything else.
        /// </summary>
        private (double? h, double? w) Overall(Entity e, Entity? type)
        {
            string cls = e.Class;
            bool joinery = cls is "IfcDoor" or "IfcWindow" || e.Str("exportAs") is "IfcDoor" or "IfcWindow";
            if (!joinery) return (null, null);
            // The adapter returns width first; it is swapped to match the (height, width) result.
            if (session.Catalog.Get<IJoineryIfc>()?.Size(modelView, e) is (double width, double height)) return (height, width);
            var spec = type?.Attrs["spec"] as JsonObject;
            Entity? storage = modelView.RelatingOf(e.Id, "IfcRelFillsElement");
            // Each dimension falls back independently, so height may come from the spec and width
            // from the opening.
            return (Json.Number(spec?["height"]) ?? storage?.NumOrNull("height"), Json.Number(spec?["width"]) ?? storage?.NumOrNull("width"));
        }

        /// <summary>The element's axis as a 2D polyline (Axis/Curve2D); null where it is not a path or has no end points.</summary>
        private string? AxisOf(Entity e)
        {
            // Only path classes with both end points parse get an axis.
            if (!session.Catalog.IsPath(e.Class) || ParsePoint(e.Attrs["start"]) is not { } a || ParsePoint(e.Attrs["end"]) is not { } b) return null;
            PathCurve curve = PathCurve.Of(e); // an arc is sampled along its length
            // A straight path is just its two end points; an arc is sampled over its full length.
            List<Vec2> points = curve.IsArc ? curve.Line(0.0, curve.Length, 0.0) : [a, b];
            return StepFile.Add("IFCSHAPEREPRESENTATION", axis!, Step.S("Axis"), Step.S("Curve2D"), Step.L(new[] { StepFile.Add("IFCPOLYLINE", Step.L(points.Select(Point2D).ToArray())) }));
        }

        /// <summary>The element's 2D plan drawing as FootPrint and Annotation representations in the plan context; empty where it has none.</summary>
        private List<string> Plan2dOf(Entity e)
        {
            List<string> all = [];
            IReadOnlyList<Plan2dItem> items = Plan2d.Read(e);
            // With no items nothing is written, so the plan context is created only when some
            // element has a plan drawing.
            if (items.Count == 0) return all;

            // One plan context for the whole model.
            plan2dContext ??= StepFile.Add("IFCGEOMETRICREPRESENTATIONSUBCONTEXT",
                Step.S("Annotation"), Step.S("Plan"), "*", "*", "*", "*", model!, "$", Step.E("PLAN_VIEW"), "$");

            // Footprint items go to a FootPrint representation, the rest to an Annotation one.
            var sets = new (string identifier, string type, bool footprint)[]
            {
                ("FootPrint", "GeometricCurveSet", true), ("Annotation", "Annotation2D", false),
            };
            foreach (var (identifier, type, footprint) in sets)
            {
                // Items that cannot be drawn, such as a line with under two points or text without
                // a string, become null and are dropped.
                List<(string? id, bool curve)> parts = [.. items.Where(i => i.Footprint == footprint).Select<Plan2dItem, (string? id, bool curve)>(i => i.Kind switch
                {
                    "line" when i.Points.Count >= 2 => (AddPolyline(i.Points, i.Closed), true),
                    "fill" => (StepFile.Add("IFCANNOTATIONFILLAREA", AddPolyline(i.Loops[0], true),
                        i.Loops.Count > 1 ? Step.L(i.Loops.Skip(1).Select(l => AddPolyline(l, true)).ToArray()) : "$"), false),
                    "text" when i.Text != null => (StepFile.Add("IFCTEXTLITERAL", Step.S(i.Text),
                        StepFile.Add("IFCAXIS2PLACEMENT2D", Point2D(i.Points[0]),
                            StepFile.Add("IFCDIRECTION", Step.L(new[] { Step.R(Math.Cos(i.Angle * Math.PI / 180.0)), Step.R(Math.Sin(i.Angle * Math.PI / 180.0)) }))),
                        Step.E("RIGHT")), false),
                    _ => (null, false),
                }).Where(p => p.id != null)];
                List<string> records = [.. parts.Select(p => p.id!)];
                // Fill areas and text cannot sit in a curve set, so with any of them every item is
                // its own, in the drawing's order.
                bool loose = parts.Any(p => !p.curve);
                // An empty set writes no representation, so an element can have only FootPrint or
                // only Annotation.
                if (records.Count == 0) continue;
                if (!loose) records = [StepFile.Add("IFCGEOMETRICCURVESET", Step.L(records))];
                all.Add(StepFile.Add("IFCSHAPEREPRESENTATION", plan2dContext, Step.S(identifier), Step.S(loose ? "Annotation2D" : type), Step.L(records)));
            }
            return all;
        }
    }
}
