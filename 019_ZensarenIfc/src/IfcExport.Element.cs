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
        /// Writes one element with its placement, body representations, type, materials, parts,
        /// openings, properties and quantities. Spaces take their own path, and an element already
        /// in the written map is skipped, so calling this twice for one id writes it once.
        /// </summary>
        private void Element(Entity e, IVoidShapes voids, ElementGeometry? prepared = null)
        {
            if (e.Class == "IfcSpace")
            {
                Space(e);
                return;
            }

            // The space check comes before this guard, so a space is handed to Space even when its
            // id is already in the written map.
            if (written.ContainsKey(e.Id))
                return; // already written

            ElementGeometry? geometry = prepared ?? session.Geometry(e.Id, new(false, false, false));
            // Parts without faces are dropped here, so an element whose every part is empty is
            // treated exactly like one without geometry.
            List<GeometryPart> parts = geometry?.Parts.Where(p => p.Solid.Faces.Length > 0).ToList() ?? [];
            // An opening never counts as hosted, even when it has a voiding relation, so a
            // bodiless opening falls through to the divider and annotation checks.
            Entity? host = e.Class != "IfcOpeningElement"
                ? modelView.RelatingOf(e.Id, "IfcRelVoidsElement")
                : null;
            if (parts.Count == 0)
            {
                // A hosted element with no body is left to its host's opening handling and is not
                // written or noted.
                if (host != null)
                    return; // opening: nothing to extrude
                if (RoomDividers.Is(e) && geometry?.Plan is { Count: > 0 } divider)
                {
                    Virtual(e, divider); // a bare divider carries only its plan
                    return;
                }

                // No body: an annotation curve reads back as one, anything else is dropped.
                IfcAnnotationCurve? curve = session.Catalog.All<IIfcAnnotationCurves>().Select(x => x.CurveOf(modelView, e))
                    .FirstOrDefault(x => x is not null);
                if (curve is not null)
                    Annotation(e, curve);
                else if (geometry?.Diagnostics is { Count: > 0 } why)
                    Notes.Add($"„{e.Name}” has no body and was not exported: {why[0]}");
                return;
            }

            // Without a storey that has been written already, the element is contained in the site
            // at elevation zero.
            Entity? storey = Spatial.StoreyOf(modelView, e.Id) ?? HostStorey(e);
            string storeyPlacement, place;
            double storeyElevation;
            if (storey != null && storeyRef.TryGetValue(storey.Id, out string? storeyStep))
            {
                storeyPlacement = storeyStep;
                place = storeyPlace[storey.Id];
                storeyElevation = storeyZ[storey.Id];
            }
            else
            {
                storeyPlacement = siteRef;
                place = sitePlace;
                storeyElevation = 0.0;                       // contained directly in the site
            }

            // Under Ifc43 a road/railway part is nested in its linear placement instead of the storey.
            string? alignment = options.Ifc43 ? RailwayPart(e) : null;
            // A railway part overrides the storey container; its placement is replaced below by
            // the linear one when LinearPlace returns a value.
            if (alignment != null)
            {
                storeyPlacement = alignment;
                place = sitePlace;
                storeyElevation = 0.0;         // the body lies frame-relative on the alignment
            }
            else if (options.Ifc43)
            {
                // a bridge part likewise nests in its owner
                string? owner = BridgePart(e);
                if (owner != null)
                {
                    storeyPlacement = owner;
                    place = sitePlace;
                    storeyElevation = 0.0;
                }
            }

            // A linear part places along its own stationed alignment rather than to the storey.
            Frame frame = Frame.AtZ(storeyElevation);
            string? placement = null;
            if (alignment != null)
            {
                (string Placement, Frame Frame)? linear = LinearPlace(e);
                if (linear is { } lin) { placement = lin.Placement; frame = lin.Frame; }
            }
            Kind kind = KindOf(e);

            Entity? type = modelView.RelatingOf(e.Id, "IfcRelDefinesByType");

            // A roof whose parts carry several pieces writes each piece as a part of its own.
            bool split = options.RoofSlopes && kind.Class == "IfcRoof" && e.Attrs["ifc"] == null &&
                parts.Any(p => p.Pieces is { Count: > 1 });
            // Each multi-piece part is replaced by its pieces, and every piece keeps the part's
            // colour and material. Its key becomes "partKey:pieceKey", so pieces stay distinct
            // when parts are written later.
            if (split)
            {
                parts = parts.SelectMany(p => p.Pieces is not { Count: > 1 } planes ? [p]
                    : planes.Select(pc => new GeometryPart(pc.Name, p.Color, pc.Solid, p.Material,
                        $"{p.Key}:{pc.Key}"))).ToList();
            }

            // A split roof is always grouped. Otherwise grouping needs the option, a matching
            // class, more than one part, and at least one part whose key is not a "layer:" key. A
            // purely layered body stays a single body.
            bool grouped = split || options.Grouped
                && (kind.Class is "IfcWall" or "IfcRoof" or "IfcRamp" or "IfcFooting" or "IfcCurtainWall"
                        or "IfcStair" or "IfcElementAssembly"
                    || kind.Class == "IfcSlab" && parts.Any(p => (p.Key?.StartsWith("clt:", StringComparison.Ordinal) ?? false) || (p.Key?.StartsWith("wood:", StringComparison.Ordinal) ?? false) || (p.Key?.StartsWith("bb-", StringComparison.Ordinal) ?? false)))
                && parts.Count > 1 && !parts.All(p => (p.Key ?? "").StartsWith("layer:", StringComparison.Ordinal));

            // Joinery placement applies only to an ungrouped door or window. When a joinery
            // placement exists, the body is mapped through the joinery's local transform rather
            // than the frame, and the element is not recorded in placeOf.
            IJoineryIfc? joinerySource = e.Class is "IfcDoor" or "IfcWindow" && !grouped
                ? session.Catalog.Get<IJoineryIfc>()
                : null;
            IfcJoineryPlace? joinery = joinerySource?.Place(modelView, e);
            // A linear placement found above takes precedence over both the joinery and the storey
            // placements.
            placement ??= joinery != null ? JoineryPlace(place, joinery, storeyElevation) : Place(place, 0.0);

            // A cable-carrier segment's fittings are written as parts of their own.
            List<GeometryPart> detached = options.Grouped && !grouped && kind.Class == "IfcCableCarrierSegment"
                ? parts.Where(p => p.Key?.StartsWith("fitting:", StringComparison.Ordinal) ?? false).ToList()
                : [];
            // Fittings are split off only when some body remains. If every part is a fitting, or
            // there are no fittings, the element keeps all its parts and nothing is detached.
            if (detached.Count > 0 && detached.Count < parts.Count)
                parts = parts.Except(detached).ToList();
            else
                detached = [];

            // A wall's lintels are likewise split off and written as parts of their own.
            if (options.LintelBeams && !grouped && kind.Class == "IfcWall")
            {
                List<GeometryPart> beams = parts.Where(IsLintel).ToList();
                // Lintels are split off the same way, only when something else remains. They
                // replace any fittings list, which is empty for walls anyway.
                if (beams is { Count: > 0 } && beams.Count < parts.Count)
                {
                    parts = parts.Except(beams).ToList();
                    detached = beams;
                }
            }

            var copies = new List<string>();
            string? typeRef = type != null ? TypeMap(type) : null;

            // A swept element is written as its profile swept along its axis; a sweep that
            // does not match the body falls back to the tessellation.
            var sweep = !grouped && joinery == null && alignment == null ? SweptOf(e) : null;
            // A sweep is used only when it reproduces the body. Otherwise the next representation
            // in the chain is tried, down to the tessellated fallback.
            if (sweep is not null && !SweepIsBody(sweep, parts))
                sweep = null;
            if (sweep is not null)
            {
                copies.Add(SweptRep(sweep, parts[0].Color, frame));
            }
            // A body engine that repeats the same body returns it as one shared solid with a
            // per-instance placement; each unit is exported once as an IfcRepresentationMap
            // and placed by an IfcMappedItem, the instance transform carried by the item.
            else if (!grouped && joinery == null && alignment == null && geometry!.Instance is { } instance
                     && (instance.Local == null || typeRef != null && maps.GetValueOrDefault(instance.Body) == typeRef)
                     && Mapped(instance, storeyElevation) is { } mapped)
                copies.Add(mapped);
            // A planar body exports as exact B-rep topology rather than a tessellated facet shell.
            else if (!grouped && joinery == null && alignment == null && options.AdvancedBrep && parts.Count == 1
                     && ExactOf(e, parts[0].Solid) is { } exact)
                copies.Add(AdvancedRep(exact, StyleKey(parts[0]), frame));
            // Otherwise all parts export as one body at the element's placement, each with its own style.
            else if (!grouped)
                copies.Add(BodyOf(parts.Select(p => joinery is { } jp
                    ? Brep(p.Solid, StyleKey(p), v => Local(jp, v))
                    : Brep(p.Solid, StyleKey(p), frame))));

            // A grouped wall also carries all its parts as one body, sharing the items its
            // non-instanced parts reuse.
            List<string>? partItems = null;
            // Parts with a unit and instances get a null entry here, so Parts can write them
            // through their own mapped items. The wall's combined body builds fresh breps for
            // those parts instead.
            if (grouped && kind.Class == "IfcWall")
            {
                partItems = parts.Select(p => p.Unit is not null && p.Instances is { Count: > 0 }
                    ? null : Brep(p.Solid, StyleKey(p), frame)).ToList();
                copies.Add(BodyOf(parts.Select((p, i) => partItems[i] ?? Brep(p.Solid, StyleKey(p), frame))));
            }

            // A grouped slab also carries its floor body.
            if (grouped && options.FloorBody && kind.Class == "IfcSlab")
            {
                // Null when no envelope catalogue describes the slab; the slab is then written
                // without a floor body.
                string? reference = FloorBodyOf(e, frame, parts);
                if (reference != null)
                    copies.Add(reference);
            }

            string? axis = AxisOf(e);
            if (axis != null)
                copies.Add(axis);
            // A footprint outline and an arc axis are mutually exclusive; the arc axis is tried
            // only when there is no footprint.
            string? tread = ArcFootprint(e);
            if (tread != null)
                copies.Add(tread);
            else
            {
                string? arc = ArcAxis(e);
                if (arc != null)
                    copies.Add(arc);
            }
            copies.AddRange(Plan2dOf(e));
            string? light = LightRep(e, geometry!, frame);
            if (light != null)
                copies.Add(light);
            // An element with no representation at all is still written, with "$" as its shape.
            string representation = copies.Count > 0
                ? StepFile.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$", Step.L(copies))
                : "$";

            (double? Width, double? Depth) overall = Overall(e, type);
            bool wasMirrored = joinery?.Mirrored == true;
            // A mirrored door or window takes the mirrored type unless mirrored ones share the plain type.
            IfcJoineryType? typeNow = type != null && joinerySource != null ? joinerySource.Type(modelView, type, wasMirrored) : null;
            // keepsShape is true when a mirrored unit is to get its own type. typeShape is then
            // the mirrored type; otherwise the plain type supplies the shape.
            bool keepsShape = wasMirrored && !options.MirroredSameType;
            IfcJoineryType? typeShape = wasMirrored && !keepsShape && type != null && joinerySource != null
                ? joinerySource.Type(modelView, type, false)
                : typeNow;
            var ifc = e.Attrs["ifc"] as JsonObject;
            string? carried = ifc != null ? Carried(ifc, e, placement, representation) : null;
            // Carried attributes override the generated product. The tag falls back to the element
            // id when neither the stored mark nor the mark rules give a non-empty value.
            string product = carried ?? Product(kind, Gid(e.Id), e.Name,
                kind.ObjectType ?? type?.Name,
                placement, representation,
                (e.Str("mark") ?? MarkRules.Evaluate(modelView, e)) is { Length: > 0 } mark ? mark : e.Id,
                overall.Width,
                overall.Depth,
                typeNow,
                null,
                type?.Str("ifcOperation"));
            // Recorded before relations are written, so later lookups and the repeat guard see
            // this product.
            written[e.Id] = product;
            if (joinery == null)
                placeOf[e.Id] = (placement, storeyElevation);

            Contain(storeyPlacement, product);
            Elements++;
            if (type != null)
                TypeOf(type, kind, product, keepsShape, typeShape, e.Str("exportAs") is { Length: > 3 } tf && tf == kind.Class && tf != e.Class);
            // Material comes from the carried attributes when present; otherwise it is derived
            // from the parts and the type's material entry, keyed by the mirrored id when the type
            // keeps the mirrored shape.
            if (ifc?["material"] == null)
                MaterialsOf(e, product, parts, grouped,
                    type != null && types.TryGetValue(keepsShape ? type.Id + MirrorKey : type.Id, out var t)
                        ? (type.Id + (keepsShape ? MirrorKey : ""), t.Item1)
                        : null);
            if (grouped)
                Parts(e, kind, parts, placement, frame, product, partItems);
            if (detached.Count > 0)
                Parts(e, kind, detached, placement, frame, product, null);

            Openings(e, product, placement, storeyElevation, voids);
            KeptOpenings(e, product, placement, storeyElevation);
            if (sweep != null)
                SweptOpenings(e, sweep, product, placement, frame);
            // Swept parts are written only when a sweep survived the body check above.
            if (sweep?.Parts is { Count: > 0 })
                SweptParts(e, sweep, product, storeyPlacement, placement, frame, parts);
            Properties(e, kind, product, type,
                host == null ? null : [("ZensarenHost", host.Id)]);
            Quantities(e, product, grouped);
        }

        /// <summary>
        /// A slab's body as its plan outline extruded from the envelope's bottom by its depth, or the
        /// envelope's own body when the outline or depth is missing; null without an envelope.
        /// </summary>
        private string? FloorBodyOf(Entity e, Frame fr, IReadOnlyList<GeometryPart> parts)
        {
            IfcEnvelope? envelope = session.Catalog.All<IIfcEnvelopes>().Select(catalog => catalog.EnvelopeOf(modelView, e))
                .FirstOrDefault(catalog => catalog is not null);
            if (envelope is null)
                return null;

            // The body takes one colour, the concrete part's when there is one.
            string color = StyleKey(parts.FirstOrDefault(p => p.Key == "bb-concrete") ?? parts[0]) ?? "#a8a8a8";
            List<Vec2> contour = e.Attrs["contour"] is JsonArray ? Args.StoredPoints(e.Attrs["contour"]) : [];
            // A missing bottom, a depth of zero or less, or fewer than three outline points falls
            // back to the envelope's own body, tessellated.
            if (envelope.Bottom is not { } bottom || envelope.Depth is not { } d || d <= 0 || contour.Count < 3)
                return BodyOf([Brep(envelope.Body, color, fr)]);

            // The plan outline with its arcs and ellipses, its holes as inner loops.
            double[]? rises = ArcOutline.Rises(e.Attrs["arcs"], contour.Count);
            EllipseEdge[]? ellipses = EllipseEdge.Read(e.Attrs["ellipses"], contour.Count);
            string outline = IndexedLoop(contour, rises, ellipses);
            var holes = OutlineHoles.Of(e);
            string profile = holes.Count == 0
                ? StepFile.Add("IFCARBITRARYCLOSEDPROFILEDEF", Step.E("AREA"), "$", outline)
                : StepFile.Add("IFCARBITRARYPROFILEDEFWITHVOIDS", Step.E("AREA"), "$", outline,
                        Step.L(holes.Select(h => IndexedLoop(h.Corners, h.Rises, h.Ellipses))));
            // The extrusion starts at the envelope bottom converted into the frame. For example, a
            // bottom of 3.2 with a storey frame at 3.0 gives a local Z of 0.2.
            string at = StepFile.Add("IFCAXIS2PLACEMENT3D",
                StepFile.Add("IFCCARTESIANPOINT", Step.L([Step.R(0), Step.R(0), Step.R(fr.Local(new(0, 0, bottom)).Z)])), "$", "$");
            string solid = StepFile.Add("IFCEXTRUDEDAREASOLID", profile, at,
                StepFile.Add("IFCDIRECTION", "(0.,0.,1.)"), Step.R(d));
            StepFile.Add("IFCSTYLEDITEM", solid, Step.L([Style(color)]), "$");
            return StepFile.Add("IFCSHAPEREPRESENTATION", body, Step.S("Body"), Step.S("SweptSolid"), Step.L([solid]));
        }

        /// <summary>An arched, elliptic or holed element's outline as a 2D footprint representation, or null.</summary>
        private string? ArcFootprint(Entity e)
        {
            IReadOnlyList<OutlineHoles.Hole> holes = OutlineHoles.Of(e);
            // Null unless there is a contour and at least one of arcs, ellipses or holes. The
            // second check repeats this on the parsed data, because arc or ellipse arrays may read
            // back as nothing.
            if ((e.Attrs["arcs"] is not JsonArray) &&
                (e.Attrs["ellipses"] is not JsonArray) &&
                holes.Count == 0 ||
                e.Attrs["contour"] is not JsonArray)
                return null;
            List<Vec2> contour = Args.StoredPoints(e.Attrs["contour"]);
            double[]? rises = ArcOutline.Rises(e.Attrs["arcs"], contour.Count);
            EllipseEdge[]? ellipses = EllipseEdge.Read(e.Attrs["ellipses"], contour.Count);
            if (contour.Count < 3 || rises == null && ellipses == null && holes.Count == 0)
                return null;
            // The footprint subcontext is created on first use and reused by every later
            // footprint.
            if (footprint == "")
                footprint = StepFile.Add("IFCGEOMETRICREPRESENTATIONSUBCONTEXT", Step.S("FootPrint"), Step.S("Model"),
                    "*", "*", "*", "*", model, "$", Step.E("PLAN_VIEW"), "$");
            return StepFile.Add("IFCSHAPEREPRESENTATION", footprint, Step.S("FootPrint"), Step.S("Curve2D"), Step.L([
                OutlineLoop(contour, rises, ellipses),
                ..holes.Select(h => OutlineLoop(h.Corners, h.Rises, h.Ellipses)),
            ]));
        }

        /// <summary>An outline loop, its arcs and its elliptic segments exact.</summary>
        private string OutlineLoop(IReadOnlyList<Vec2> corners, IReadOnlyList<double>? rises, IReadOnlyList<EllipseEdge>? ellipses)
        {
            // Without any elliptic edge, the loop is written as the indexed polyline and arc
            // composite.
            if (ellipses == null || ellipses.All(x => x == null))
                // No elliptic edge, so the loop is the polyline/arc composite.
                return IndexedLoop(corners, rises);
            var segments = new List<string>();
            var count = corners.Count;
            for (var i = 0; i < count; i++)
            {
                Vec2 from = corners[i];
                // The last corner wraps around to the first, so the loop closes; n corners give n
                // segments.
                Vec2 to = corners[(i + 1) % count];
                string curve;
                if (i < ellipses.Count && ellipses[i] is { } ellipse)
                {
                    (double start, double turn) = ellipse.Span(from, to);
                    // Dividing the major-axis vector by its length A gives the unit direction; for
                    // example, M = (4, 0) with A = 4 gives (1, 0).
                    Vec2 axis = ellipse.M * (1.0 / ellipse.A);     // the major axis as a unit direction
                    string at = StepFile.Add("IFCAXIS2PLACEMENT2D", Point2D(ellipse.C),
                        StepFile.Add("IFCDIRECTION", Step.L([Step.R(axis.X), Step.R(axis.Y)])));
                    string basis = StepFile.Add("IFCELLIPSE", at, Step.R(ellipse.A), Step.R(ellipse.B));
                    curve = StepFile.Add("IFCTRIMMEDCURVE", basis,
                        Step.L([Step.Typed("IFCPARAMETERVALUE", Step.R(start))]),
                        Step.L([Step.Typed("IFCPARAMETERVALUE", Step.R(start + turn))]),
                        turn > 0 ? ".T." : ".F.", Step.E("PARAMETER"));
                }
                else
                {
                    PathCurve edgeCurve = ArcOutline.Edge(corners, rises, i);
                    if (edgeCurve.IsArc)
                    {
                        double begin = Math.Atan2(from.Y - edgeCurve.Centre.Y, from.X - edgeCurve.Centre.X);
                        double end = Math.Atan2(to.Y - edgeCurve.Centre.Y, to.X - edgeCurve.Centre.X);
                        string basis = StepFile.Add("IFCCIRCLE", StepFile.Add("IFCAXIS2PLACEMENT2D", Point2D(edgeCurve.Centre), "$"), Step.R(edgeCurve.Radius));
                        curve = StepFile.Add("IFCTRIMMEDCURVE", basis,
                            Step.L([Step.Typed("IFCPARAMETERVALUE", Step.R(begin))]),
                            Step.L([Step.Typed("IFCPARAMETERVALUE", Step.R(end))]),
                            edgeCurve.Rise < 0 ? ".T." : ".F.", Step.E("PARAMETER"));
                    }
                    else
                        curve = StepFile.Add("IFCPOLYLINE", Step.L([Point2D(from), Point2D(to)]));
                }
                segments.Add(StepFile.Add("IFCCOMPOSITECURVESEGMENT", Step.E("CONTINUOUS"), ".T.", curve));
            }
            return StepFile.Add("IFCCOMPOSITECURVE", Step.L(segments), ".F.");
        }
    }
}
