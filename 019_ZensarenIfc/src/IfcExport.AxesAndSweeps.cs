using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Alignments;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Drawing;
using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    sealed partial class Writer
    {
        /// <summary>
        /// A closed outline as an IfcIndexedPolyCurve: one segment per edge,
        /// an IFCARCINDEX through the bow's midpoint where the edge is an arc.
        /// </summary>
        string IndexedLoop(IReadOnlyList<Vec2> corners, IReadOnlyList<double> rises, IReadOnlyList<EllipseEdge?>? ellipses = null)
        {
            // The list starts as a copy of the corners because arc midpoints are appended to it,
            // and the corner indices used by the segments must keep pointing at the corners.
            var points = new List<Vec2>(corners);
            var segments = new List<string>();
            for (int i = 0; i < corners.Count; i++)
            {
                // IFC point indices are 1-based, so corner i is index i + 1; the last edge wraps
                // back to index 1 to close the loop without repeating the first corner.
                int a = i + 1, b = (i + 1) % corners.Count + 1;
                var edge = ArcOutline.Edge(corners, rises, i);
                // An elliptic edge has no indexed segment of its own, so it is written as a run
                // of chords through its sampled points.
                if (ellipses?.ElementAtOrDefault(i) is { } ellipse)
                {
                    var run = new List<int> { a };
                    foreach (var p in ellipse.Points(corners[i], corners[b - 1]).Skip(1).SkipLast(1)) { points.Add(p); run.Add(points.Count); }
                    segments.Add(Step.Typed("IFCLINEINDEX", Step.L(run.Append(b))));
                }
                else if (!edge.IsArc) segments.Add(Step.Typed("IFCLINEINDEX", Step.L(a, b)));
                else
                {
                    // An arc edge needs a third point on the curve; the bow's midpoint is appended
                    // after the corners, so its index is the current list count and corner indices
                    // stay unchanged.
                    points.Add(edge.PointAt(edge.Length / 2));
                    segments.Add(Step.Typed("IFCARCINDEX", Step.L(a, points.Count, b)));
                }
            }
            var list = StepFile.Add("IFCCARTESIANPOINTLIST2D",
                Step.L(points.Select(p => Step.L(Step.R(p.X), Step.R(p.Y)))), "$");
            return StepFile.Add("IFCINDEXEDPOLYCURVE", list, Step.L(segments), ".F.");
        }

        /// <summary>
        /// An open line with stored arcs, written as an axis whose bows are
        /// kept as arcs rather than chords.
        /// </summary>
        string ArcAxis(Entity e)
        {
            // Only a stored open line qualifies: it needs both "arcs" and "points" arrays, no
            // "contour", and a class the catalog does not treat as a path; anything else returns
            // null so the caller can fall back to another form.
            if (e.Attrs["arcs"] is not JsonArray || e.Attrs["contour"] is not null
                || e.Attrs["points"] is not JsonArray || session.Catalog.IsPath(e.Class)) return null;
            var corners = Args.StoredPoints(e.Attrs["points"]);
            if (corners.Count < 2) return null;
            // An open line of n corners has n - 1 edges, so exactly that many rises are asked for;
            // a null result means the arcs could not be matched and no axis is written.
            var rises = ArcOutline.Rises(e.Attrs["arcs"], corners.Count - 1);
            if (rises is null) return null;
            var points = new List<Vec2>(corners);
            var segments = new List<string>();
            // There is no wrap-around edge here, unlike a closed loop: edge i joins corners i and
            // i + 1, written as 1-based indices i + 1 and i + 2.
            for (int i = 0; i + 1 < corners.Count; i++)
            {
                var edge = new PathCurve(corners[i], corners[i + 1], rises[i]);
                if (!edge.IsArc) segments.Add(Step.Typed("IFCLINEINDEX", Step.L(i + 1, i + 2)));
                else
                {
                    // The midpoint is appended after all corners, so its index is the list count
                    // just after adding it.
                    points.Add(edge.PointAt(edge.Length / 2));
                    segments.Add(Step.Typed("IFCARCINDEX", Step.L(i + 1, points.Count, i + 2)));
                }
            }
            var list = StepFile.Add("IFCCARTESIANPOINTLIST2D",
                Step.L(points.Select(p => Step.L(Step.R(p.X), Step.R(p.Y)))), "$");
            var rep = StepFile.Add("IFCINDEXEDPOLYCURVE", list, Step.L(segments), ".F.");
            return StepFile.Add("IFCSHAPEREPRESENTATION", axis, Step.S("Axis"),
                Step.S("Curve2D"), Step.L(rep));
        }

        /// <summary>
        /// An annotation's curves as a 3D axis representation, heights taken
        /// relative to its storey, contained in its storey or else the site.
        /// </summary>
        void Annotation(Entity e, IfcAnnotationCurve curve)
        {
            var ss = Spatial.StoreyOf(modelView, e.Id);
            string spatial, placement; double z0;
            if (ss is not null && storeyRef.TryGetValue(ss.Id, out var sr))
            { spatial = sr; placement = storeyPlace[ss.Id]; z0 = storeyZ[ss.Id]; }
            else
            { spatial = siteRef; placement = sitePlace; z0 = 0; }

            // Curves with fewer than two points cannot form a polyline and are dropped; heights
            // are written relative to the storey's elevation, so a point at z 12.5 on a storey at
            // 9.5 is written at 3.0.
            var refs = curve.Curves.Where(c => c.Count >= 2)
                .Select(c => StepFile.Add("IFCPOLYLINE",
                    Step.L(c.Select(p => StepFile.Add("IFCCARTESIANPOINT",
                        Step.L(Step.R(p.X), Step.R(p.Y), Step.R(p.Z - z0))))))).ToArray();
            // With no usable curve nothing is written, leaving the entity without an entry in
            // written.
            if (refs.Length == 0) return;

            var shape = StepFile.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$", Step.L(
                StepFile.Add("IFCSHAPEREPRESENTATION", axis, Step.S("Axis"),
                    Step.S("Curve3D"), Step.L(refs))));
            // IFC4.3 carries the kind as PredefinedType; ObjectType is written where
            // the kind is user-defined or the schema has no PredefinedType here.
            var objectType = options.Ifc43 && curve.Predefined != "USERDEFINED" ? null : curve.ObjectType;
            var args = new List<string> { Gid(e.Id), "$", Step.S(e.Name), "$", Step.S(objectType), Place(placement), shape };
            if (options.Ifc43) args.Add(Step.E(curve.Predefined));
            var anno = StepFile.Add("IFCANNOTATION", [.. args]);
            // Recorded before containment and definition so later relations can find the
            // annotation by entity id.
            written[e.Id] = anno;
            Contain(spatial, anno);
            Elements++;

            Define(anno, IntentOf(e, Gid(e.Id, "Pset_Zensaren_Intent"),
                new Kind("IfcAnnotation", "", objectType)), Gid(e.Id, "intent-rel"));
        }

        /// <summary>
        /// An element drawn only in plan: its lines as a FootPrint
        /// representation, then its properties and quantities.
        /// </summary>
        void Virtual(Entity e, IReadOnlyList<PlanItem> lines)
        {
            var ss = Spatial.StoreyOf(modelView, e.Id);
            string spatial, placement;
            if (ss is not null && storeyRef.TryGetValue(ss.Id, out var sr))
                (spatial, placement) = (sr, storeyPlace[ss.Id]);
            else (spatial, placement) = (siteRef, sitePlace);

            // The FootPrint subcontext is created once, on first use.
            if (footprint == "")
                footprint = StepFile.Add("IFCGEOMETRICREPRESENTATIONSUBCONTEXT", Step.S("FootPrint"),
                    Step.S("Model"), "*", "*", "*", "*", model, "$", Step.E("PLAN_VIEW"), "$");
            // A closed line repeats its first point at the end, because an IfcPolyline is closed
            // only by returning to its start.
            var segments = lines.Where(l => l.Points.Count >= 2).Select(l =>
                StepFile.Add("IFCPOLYLINE", Step.L((l.Closed
                    ? l.Points.Concat([l.Points[0]]).ToList() : l.Points.ToList()).Select(Point2D)))).ToArray();
            var shape = StepFile.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$",
                Step.L(StepFile.Add("IFCSHAPEREPRESENTATION", footprint, Step.S("FootPrint"),
                    Step.S("Curve2D"), Step.L(segments))));
            var kind = KindOf(e);
            var product = Product(kind, Gid(e.Id), e.Name, kind.ObjectType,
                Place(placement), shape, e.Id);
            written[e.Id] = product;
            Contain(spatial, product);
            Elements++;
            Properties(e, kind, product, null, null);
            Quantities(e, product, false);
        }

        /// <summary>
        /// The first recess that one of the catalog's kinds reports for the entity.
        /// </summary>
        Solid RecessOf(Entity e)
        {
            foreach (var r in session.Catalog.All<IIfcRecesses>())
            {
                var s = r.RecessOf(modelView, session.Catalog, e);
                if (s is not null) return s;
            }
            return null;
        }

        /// <summary>
        /// The exact body of a named part, as the first of the catalog's kinds
        /// that states one gives it; a kind that fails leaves a note and the
        /// part is written as its facets.
        /// </summary>
        ExactBody ExactOfPart(Entity e, string key, Solid solid)
        {
            foreach (var x in session.Catalog.All<IIfcExactBodies>())
            {
                try
                {
                    var b = x.ExactOfPart(modelView, session.Catalog, e, key, solid);
                    if (b is not null) return b;
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
                {
                    // Only argument and state errors are caught; the loop goes on to the next
                    // kind, so one failing kind can leave a note and still be followed by another
                    // that succeeds.
                    Notes.Add($"A part of „{e.Name}” was written as its facets: {ex.Message}");
                }
            }
            return null;
        }

        ExactBody ExactOf(Entity e, Solid solid)
        {
            foreach (var x in session.Catalog.All<IIfcExactBodies>())
            {
                try
                {
                    var b = x.ExactOf(modelView, session.Catalog, e, solid);
                    if (b is not null) return b;
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
                {
                    // A note is left for each kind that throws, so one entity may get several
                    // notes; when no kind returns a body, null sends the caller to the faceted
                    // form.
                    Notes.Add($"„{e.Name}” was written as its facets: {ex.Message}");
                }
            }
            return null;
        }

        /// <summary>
        /// The representation of an exact body as an advanced brep, moved into
        /// the frame, styled where a colour is given.
        /// </summary>
        string AdvancedRep(ExactBody b, string hex, Frame fr)
        {
            // The exact writer is made once and reused for every brep in this file.
            exactWriter ??= new ExactWriter(StepFile, true);
            // The body is moved into the frame first, so the brep's coordinates are local to the
            // element's placement.
            var bRel = b.Moved(fr.Local, fr.Turn);
            var item = exactWriter.Brep(bRel);
            if (hex is not null)
                StepFile.Add("IFCSTYLEDITEM", item, Step.L(Style(hex)), "$");
            ExactBodies++;
            return StepFile.Add("IFCSHAPEREPRESENTATION", body, Step.S("Body"),
                Step.S("AdvancedBrep"), Step.L(item));
        }

        /// <summary>
        /// The sweep body the first of the catalog's kinds makes of the entity.
        /// </summary>
        IfcSweptBody SweptOf(Entity e)
        {
            foreach (var x in session.Catalog.All<IIfcSweptBodies>())
            {
                var b = x.BodyOf(modelView, session.Catalog, e);
                if (b is not null) return b;
            }
            return null;
        }

        /// <summary>
        /// True where the sweep carries clippings, openings or parts of its own,
        /// or where it matches the single faceted part in its bounds and volume.
        /// </summary>
        static bool SweepIsBody(IfcSweptBody b, List<GeometryPart> parts)
        {
            // Clippings, openings or parts can only be expressed through the sweep, so it is used
            // without comparing it to the facets.
            if (b.Clips.Count > 0 || b.Openings.Count > 0 || b.Parts.Count > 0) return true;
            if (parts.Count != 1 || Measure.Bounds(parts[0].Solid) is not { } bounds) return false;

            var w = b.Body;
            var yref = Vec3.Cross(w.Axis, w.XDir);
            var d = w.Direction ?? w.Axis;
            // The swept box's corners are every profile point placed at both ends of the extrusion
            // along d, which may be inclined from the axis.
            Vec3[] ends = [w.Origin, w.Origin + d * w.Depth];
            var corners = w.Profile
                .SelectMany(q => ends.Select(o => o + w.XDir * q.X + yref * q.Y)).ToList();
            static bool Near(double a, double c) => Math.Abs(a - c) <= 1e-4;
            var (lo, hi) = bounds;
            if (!Near(corners.Min(c => c.X), lo.X) || !Near(corners.Max(c => c.X), hi.X)
                || !Near(corners.Min(c => c.Y), lo.Y) || !Near(corners.Max(c => c.Y), hi.Y)
                || !Near(corners.Min(c => c.Z), lo.Z) || !Near(corners.Max(c => c.Z), hi.Z))
                return false;

            // Profile area less its holes, times the depth measured along the axis: an inclined
            // direction keeps the same volume as a prism of height Depth times the cosine between
            // d and the axis. For a 2 by 3 profile, depth 4, and direction at 60° to the axis,
            // that is 6 × 4 × 0.5 = 12.
            var volume = (Math.Abs(Polygon2.SignedArea(w.Profile))
                - w.Holes.Sum(h => Math.Abs(Polygon2.SignedArea(h))))
                * w.Depth * Math.Abs(Vec3.Dot(d, w.Axis));
            // The volume must agree to one part in ten thousand, with a floor of 1e-9 so a
            // near-zero volume is not compared against a zero tolerance.
            return Math.Abs(volume - Measure.Volume(parts[0].Solid)) <= Math.Max(1e-9, volume * 1e-4);
        }

        /// <summary>
        /// A body whose kind carries its own parametric form: the swept solid
        /// is IfcParameterizedProfileDef IDENTIFYING that profile and
        /// restating its points explicitly — so a consumer that recognises
        /// the profile gets its parameterisation and dimensions, one that
        /// does not gets the same outline as before.
        /// </summary>
        string Sweep(IfcSweep w, Frame fr)
        {
            var outer = Polygon2.EnsureCcw(w.Profile);
            string AddProfileDef(string? name) => new ProfileWriter { Owner = this, Sweep2 = w, outer = outer }.AddProfileDef(name);
            string Dir(Vec3 n) => StepFile.Add("IFCDIRECTION", Step.L(Step.R(n.X), Step.R(n.Y), Step.R(n.Z)));

            string def;
            if (w.Parametric is { } p)
            {
                // Profiles with an IFC form are shared by their parameters alone; those without
                // one also key on the outline, so two that differ only in their points get
                // separate definitions.
                var key = p.ToJson().ToJsonString() + (p.HasIfcForm ? "" :
                    string.Join(' ', outer.Select(q => $"{q.X:0.######},{q.Y:0.######}")));
                if (!profileDefs.TryGetValue(key, out def))
                {
                    // Where the parameters have no IFC form, a plain profile definition under the
                    // parametric name is written instead.
                    def = ProfileIfc.Parametric(StepFile, p, 1, null)
                        ?? AddProfileDef(p.Name);
                    ProfileIfc.WriteProperties(StepFile, p, def, profileUnits ??= new ProfileIfc.SiUnits(StepFile));
                    profileDefs[key] = def;
                }
            }
            else def = AddProfileDef(null);

            // The body's frame: the sweep's axis as Z, its XDir as the
            // reference direction.
            var place = fr.Local(w.Origin);
            var frame = StepFile.Add("IFCAXIS2PLACEMENT3D",
                StepFile.Add("IFCCARTESIANPOINT", Step.L(Step.R(place.X), Step.R(place.Y), Step.R(place.Z))),
                Dir(fr.Turn(w.Axis)), Dir(fr.Turn(w.XDir)));
            // A direction parallel to the axis, with a cross product near zero, is written as the
            // plain local Z direction.
            if (w.Direction is { } d && Vec3.Cross(d, w.Axis).Length > 1e-9)
            {
                // The extrusion in the body's own frame: with an inclined
                // direction ExtrudedDirection is resolved against
                // Position.RefDirection — the line axis IS that reference,
                // so X = RefDirection and Y = Axis × RefDirection turn the
                // axis-aligned extrusion into the computed one exactly.
                var yref = Vec3.Cross(w.Axis, w.XDir);
                return StepFile.Add("IFCEXTRUDEDAREASOLID", def, frame,
                    StepFile.Add("IFCDIRECTION", Step.L(Step.R(Vec3.Dot(d, w.XDir)),
                        Step.R(Vec3.Dot(d, yref)), Step.R(Vec3.Dot(d, w.Axis)))),
                    Step.R(w.Depth));
            }
            return StepFile.Add("IFCEXTRUDEDAREASOLID", def, frame,
                StepFile.Add("IFCDIRECTION", "(0.,0.,1.)"), Step.R(w.Depth));

        }

        /// <summary>
        /// The representation of a sweep body: its extrusion, clipped by each
        /// of its half spaces, styled where a colour is given.
        /// </summary>
        string SweptRep(IfcSweptBody b, string hex, Frame fr)
        {
            string Dir(Vec3 n) =>
                StepFile.Add("IFCDIRECTION", Step.L(Step.R(n.X), Step.R(n.Y), Step.R(n.Z)));

            var item = Sweep(b.Body, fr);
            foreach (var clip in b.Clips)
            {
                // The plane's normal is the negated clip normal, with agreement flag .T., so the
                // material removed by DIFFERENCE is on the side the clip normal points to.
                var local = fr.Local(clip.Point); var axis = fr.Turn(-clip.Normal);
                var plane = StepFile.Add("IFCPLANE",
                    StepFile.Add("IFCAXIS2PLACEMENT3D", StepFile.Add("IFCCARTESIANPOINT",
                        Step.L(Step.R(local.X), Step.R(local.Y), Step.R(local.Z))),
                        Dir(axis), "$"));
                // Each clip wraps the previous result, so the clippings nest in the order the body
                // lists them.
                item = StepFile.Add("IFCBOOLEANCLIPPINGRESULT", Step.E("DIFFERENCE"), item,
                    StepFile.Add("IFCHALFSPACESOLID", plane, ".T."));
            }
            if (hex is not null)
                StepFile.Add("IFCSTYLEDITEM", item, Step.L(Style(hex)), "$");
            return StepFile.Add("IFCSHAPEREPRESENTATION", body,
                Step.S("Body"), Step.S(b.Clips.Count > 0 ? "Clipping" : "SweptSolid"), Step.L(item));
        }

        /// <summary>
        /// Each opening of a sweep body as an opening element voiding the element.
        /// </summary>
        void SweptOpenings(Entity e, IfcSweptBody b, string entity, string place, Frame fr)
        {
            for (int i = 0; i < b.Openings.Count; i++)
            {
                var o = StepFile.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$", Step.L(
                    StepFile.Add("IFCSHAPEREPRESENTATION", body, Step.S("Body"), Step.S("SweptSolid"),
                        Step.L(Sweep(b.Openings[i], fr)))));
                // The opening ids are derived from the index, so they stay stable only while the
                // openings keep their order.
                var hole = StepFile.Add("IFCOPENINGELEMENT", Gid(e.Id, $"cut{i}"),
                    "$", Step.S("Cope"), "$", "$", Place(place), o, "$", Step.E("OPENING"));
                StepFile.Add("IFCRELVOIDSELEMENT", Gid(e.Id, $"cut{i}-rel"), "$", "$", "$", entity, hole);
            }
        }

        /// <summary>
        /// Each named part of a sweep body as its own product beside the
        /// element, all aggregated into an element assembly that takes the
        /// element's place in its spatial container.
        /// </summary>
        void SweptParts(Entity e, IfcSweptBody b, string entity, string spatial,
            string place, Frame fr, List<GeometryPart> parts)
        {
            var members = new List<string> { entity };
            // Every part takes the colour and material of the element's first geometry part, so
            // parts must hold at least one entry.
            var hex = parts[0].Color;
            var material = parts[0].Material;
            foreach (var p in b.Parts)
            {
                var items = p.Items.Select(w => Sweep(w, fr)).ToList();
                if (hex is not null)
                    foreach (var it in items) StepFile.Add("IFCSTYLEDITEM", it, Step.L(Style(hex)), "$");
                var o = StepFile.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$", Step.L(
                    StepFile.Add("IFCSHAPEREPRESENTATION", body, Step.S("Body"), Step.S("SweptSolid"),
                        Step.L([.. items]))));
                var part = Product(new Kind(p.Class, p.Predefined, p.ObjectType),
                    Gid(e.Id, p.Key), p.Name, p.ObjectType, Place(place), o,
                    e.Id + "/" + p.Key);
                // The parts take the material of the element's first geometry part.
                if (material is not null) UseMaterial(material, part);
                // Stored by element and part key so later relations can find each part.
                partRefs[(e.Id, p.Key)] = part;
                members.Add(part);
                PartCount++;
            }
            var assembly = StepFile.Add("IFCELEMENTASSEMBLY", Gid(e.Id, "assembly"),
                "$", Step.S(e.Name), "$", Step.S(b.Assembly), Place(place), "$",
                Step.S(e.Id + "/assembly"), Step.E("FACTORY"), Step.E("USERDEFINED"));
            // The element leaves every spatial container it was put in; only the assembly is
            // contained, and the element reaches the storey through the aggregation.
            foreach (var list in contained.Values) list.Remove(entity);
            Contain(spatial, assembly);
            StepFile.Add("IFCRELAGGREGATES", Gid(e.Id, "assembly-parts"), "$", "$", "$", assembly,
                Step.L(members));
        }

    }
}
