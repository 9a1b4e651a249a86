/*
 * Writes the model's alignments into the IFC step file, but only for IFC 4.3 output and only when
 * some catalog provider supplies alignments. For each alignment it builds geometry (parametric
 * composite, gradient and segmented reference curves, or a plain 2D polyline), then the alignment
 * product, its nested horizontal, vertical and cant layers of semantic segments, referents placed
 * by distance along the curve, and stationing property sets. Each StepFile.Add returns a reference
 * that later entities take as an argument, so entities are written before anything that points to
 * them. Curve segments are grouped by layer and source index so that each semantic segment can
 * carry its own geometry. The writer fields footprint and alignmentCurves are shared with the rest
 * of the export.
 */
using System.Globalization;
using Zensaren.Alignments;
using Zensaren.Model;
using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Ifc;

/// Export of the model as IFC.
public static partial class IfcExport
{
    private sealed partial class Writer
    {
        private void Alignments()
        {
            // Alignment segments, linear placements and the curve segment entities below belong to
            // the IFC 4.3 schema, so other schema versions get nothing from this method.
            if (!options.Ifc43)
                return;
            // Flattens the alignments of every registered provider into one list, so the emptiness
            // check and the loop share a single enumeration.
            var alignments = session.Catalog.All<IIfcAlignments>().SelectMany(src => src.Alignments(modelView)).ToList();

            // Writes one curve segment. Its placement is 2D when the location has fewer than three
            // coordinates, otherwise 3D, with the axis left unset when none is given. Start and
            // length are written as typed length measures.
            string CurveSegment(IfcCurveSegmentSpec spec)
            {
                var location = StepFile.Add("IFCCARTESIANPOINT", Step.L(spec.Location.Select(X)));
                var direction = StepFile.Add("IFCDIRECTION", Step.L(spec.RefDirection.Select(X)));
                var placement = spec.Location.Count < 3
                    ? StepFile.Add("IFCAXIS2PLACEMENT2D", location, direction)
                    : StepFile.Add("IFCAXIS2PLACEMENT3D", location,
                        spec.Axis is null ? "$" : StepFile.Add("IFCDIRECTION", Step.L(spec.Axis.Select(X))), direction);
                return StepFile.Add("IFCCURVESEGMENT", Step.E(spec.Transition), placement,
                    Step.Typed("IFCLENGTHMEASURE", X(spec.Start)), Step.Typed("IFCLENGTHMEASURE", X(spec.Length)), Parent(spec.Parent));
            }

            // Maps a parent-curve kind to its entity. Every parametric curve sits at its own
            // origin placement, and the curve segment's placement positions it. An unrecognised
            // kind falls back to a unit-direction line from (0,0) along x.
            string Parent(IfcParentCurve curve)
            {
                switch (curve.Kind)
                {
                    case "circle":
                        return StepFile.Add("IFCCIRCLE", StepFile.Add("IFCAXIS2PLACEMENT2D", StepFile.Add("IFCCARTESIANPOINT", Step.L(new[] { X(curve.Centre.X), X(curve.Centre.Y) })), "$"),
                            X(curve.Radius));
                    case "clothoid":
                        return StepFile.Add("IFCCLOTHOID", Origin(), X(curve.A));
                    case "polynomial":
                        return StepFile.Add("IFCPOLYNOMIALCURVE", Origin(), Step.L(curve.X.Select(X)), Step.L(curve.Y.Select(X)), "$");
                    case "spiral":
                        // Null terms are written as unset through T.
                        var terms = curve.Terms;
                        // Terms are written in reverse order after the origin, so terms [a, b, c]
                        // become (origin, c, b, a).
                        var arguments = new[] { Origin() }.Concat(terms.Reverse().Select(T)).ToArray();
                        // The entity depends on the term count: 3 gives second order, 4 gives
                        // third order, and any other count gives seventh order.
                        return StepFile.Add(terms.Count switch { 3 => "IFCSECONDORDERPOLYNOMIALSPIRAL", 4 => "IFCTHIRDORDERPOLYNOMIALSPIRAL", _ => "IFCSEVENTHORDERPOLYNOMIALSPIRAL" },
                            arguments);
                    case "cosine":
                        // The trigonometric term is always written, while the constant term may be
                        // unset.
                        return StepFile.Add("IFCCOSINESPIRAL", Origin(), X(curve.Trig), T(curve.Constant));
                    case "sine":
                        return StepFile.Add("IFCSINESPIRAL", Origin(), X(curve.Trig), T(curve.Linear), T(curve.Constant));
                    default:
                        return StepFile.Add("IFCLINE", StepFile.Add("IFCCARTESIANPOINT", "(0.,0.)"),
                            StepFile.Add("IFCVECTOR", StepFile.Add("IFCDIRECTION", "(1.,0.)"), Step.R(1)));
                }
            }

            // 17 significant digits round-trip a double exactly
            string X(double value)
            {
                // NaN and infinities have no STEP form, so they are written as 0.
                if (!double.IsFinite(value))
                    value = 0;
                // G17 can produce "5" or "1E+20", but STEP reals need a decimal point. The point
                // is added to the mantissa before any exponent: 5 becomes "5.", 1E+20 becomes
                // "1.E+20", and 0.25 stays as it is.
                var text = value.ToString("G17", CultureInfo.InvariantCulture);
                var exponent = text.IndexOf('E');
                var mantissa = exponent < 0 ? text : text[..exponent];
                if (!mantissa.Contains('.'))
                    mantissa += ".";
                return exponent < 0 ? mantissa : mantissa + text[exponent..];
            }

            // For a parabolic arc, the height rises by the mean gradient over the length. Start 10
            // with gradients 0.02 and 0.04 over 100 gives 10 + 0.03 × 100 = 13. Every other type
            // uses the start gradient alone, so 10 + 0.02 × 100 = 12.
            double EndHeight(IfcVerticalSegment segment) => segment.Type == "PARABOLICARC"
                ? segment.StartHeight + (segment.StartGradient + segment.EndGradient) / 2 * segment.HorizontalLength
                : segment.StartHeight + segment.StartGradient * segment.HorizontalLength;

            // The end of the horizontal alignment is the last plan point. With an empty plan it
            // falls back to the start of the last segment.
            Vec2 EndOf(IReadOnlyList<Vec2> plan, IfcHorizontalSegment last) =>
                plan.Count > 0 ? plan[^1] : last.Start;

            // Returning here means no empty aggregation or containment relationships are written
            // for the project.
            if (alignments.Count == 0)
                return;
            var alignmentRefs = new List<string>();
            foreach (var alignment in alignments)
            {
                // Builds ids for this alignment's sub-entities from the alignment id plus a
                // path-like key, so each key yields a distinct, repeatable id.
                string Gi(string key) => Gid(alignment.Id, "alignment/" + key);
                var representations = new List<string>();
                string? horizontalCurve = null, gradientCurve = null;
                string place;
                // Maps (layer, source segment index) to the curve segments generated from that
                // source. Seg reads it to decide whether a semantic segment gets geometry.
                var segmentItems = new Dictionary<(string Layer, int Source), List<string>>();

                // A segment with recorded curves gets the alignment placement and an Axis/Segment
                // representation; any other segment has placement and representation unset. The
                // closure reads place only when called, and every call comes after place is
                // assigned below.
                string Seg(string gid, string design, string layer, int source) =>
                    segmentItems.TryGetValue((layer, source), out var segmentCurves)
                        ? StepFile.Add("IFCALIGNMENTSEGMENT", gid, "$", "$", "$", "$", place,
                            StepFile.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$",
                                Step.L(new[] { StepFile.Add("IFCSHAPEREPRESENTATION", axis, Step.S("Axis"), Step.S("Segment"), Step.L(segmentCurves)) })),
                            design)
                        : StepFile.Add("IFCALIGNMENTSEGMENT", gid, "$", "$", "$", "$", "$", "$", design);

                // Writes the curve segments for one layer and returns them as a list for the
                // enclosing curve. It also records each one under its source index, so several
                // curve segments can belong to one semantic segment.
                string Items(IReadOnlyList<IfcCurveSegmentSpec> specs, string layer)
                {
                    var curveSegments = new List<string>();
                    foreach (var curveSpec in specs)
                    {
                        var curveSegment = CurveSegment(curveSpec);
                        curveSegments.Add(curveSegment);
                        if (!segmentItems.TryGetValue((layer, curveSpec.Source), out var layerItems))
                            segmentItems[(layer, curveSpec.Source)] = layerItems = new List<string>();
                        layerItems.Add(curveSegment);
                    }
                    return Step.L(curveSegments);
                }

                // The horizontal composite curve is always written. The gradient curve is written
                // only with vertical specs, and the cant curve only when both cant specs and a
                // gradient curve exist, because each one is built on the previous one.
                if (alignment.Curves is var curves and not null)
                {
                    horizontalCurve = StepFile.Add("IFCCOMPOSITECURVE", Items(curves.Horizontal, "horizontal"), ".F.");
                    if (curves.Vertical is not null)
                        gradientCurve = StepFile.Add("IFCGRADIENTCURVE", Items(curves.Vertical, "vertical"), ".F.", horizontalCurve, "$");
                    string? cantCurve = curves.Cant is not null && gradientCurve is not null ? StepFile.Add("IFCSEGMENTEDREFERENCECURVE", Items(curves.Cant, "cant"), ".F.", gradientCurve, "$") : null;
                    // The footprint subcontext is created once, on the first alignment with
                    // curves, and reused; an empty string means it has not been created yet.
                    if (footprint == "")
                        footprint = StepFile.Add("IFCGEOMETRICREPRESENTATIONSUBCONTEXT", Step.S("FootPrint"), Step.S("Model"), "*", "*", "*", "*",
                            model, "$", Step.E("PLAN_VIEW"), "$");
                    representations.Add(StepFile.Add("IFCSHAPEREPRESENTATION", footprint, Step.S("FootPrint"), Step.S("Curve2D"), Step.L(new[] { horizontalCurve })));
                    // The Axis representation uses the most complete curve available: cant, then
                    // gradient, then the 2D horizontal curve.
                    representations.Add(cantCurve is not null ? StepFile.Add("IFCSHAPEREPRESENTATION", axis, Step.S("Axis"), Step.S("Curve3D"), Step.L(new[] { cantCurve })) :
                        gradientCurve is not null ? StepFile.Add("IFCSHAPEREPRESENTATION", axis, Step.S("Axis"), Step.S("Curve3D"), Step.L(new[] { gradientCurve })) :
                        StepFile.Add("IFCSHAPEREPRESENTATION", axis, Step.S("Axis"), Step.S("Curve2D"), Step.L(new[] { horizontalCurve })));
                }
                else if (alignment.Plan.Count >= 2)
                {
                    // Without parametric curves, a plan of two or more points is exported as a
                    // polyline axis only. segmentItems stays empty, so no segment gets geometry.
                    var pointList = StepFile.Add("IFCCARTESIANPOINTLIST2D", Step.L(alignment.Plan.Select(p => Step.L(new[] { Step.R(p.X), Step.R(p.Y) }))), "$");
                    representations.Add(StepFile.Add("IFCSHAPEREPRESENTATION", axis, Step.S("Axis"), Step.S("Curve2D"),
                        Step.L(new[] { StepFile.Add("IFCINDEXEDPOLYCURVE", pointList, "$", ".F.") })));
                }
                // With no representation, the alignment's shape is unset.
                var shape = representations.Count > 0 ? StepFile.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$", Step.L(representations)) : "$";
                place = Place(sitePlace);
                // Records the gradient curve if there is one, else the horizontal curve, together
                // with the placement, for later lookups by alignment id. The cant curve is not
                // recorded.
                var alignmentCurve = gradientCurve ?? horizontalCurve;
                if (alignmentCurve is not null)
                    alignmentCurves[alignment.Id] = (alignmentCurve, place);
                var alignmentRef = StepFile.Add("IFCALIGNMENT", Gid(alignment.Id, "alignment"), "$", Step.S(alignment.Name), "$", "$", place, shape, "$");
                alignmentRefs.Add(alignmentRef);
                var layers = new List<string>();
                var horizontalSegments = new List<string>();
                // The index passed to Seg matches the Source index of the "horizontal" curve
                // specs, which links each semantic segment to its geometry.
                foreach (var (horizontal, index) in alignment.Horizontal.Select((x, i) => (x, i)))
                    horizontalSegments.Add(Seg(Gi($"h/{index}"), StepFile.Add("IFCALIGNMENTHORIZONTALSEGMENT", "$", "$", Point2D(horizontal.Start), Step.R(horizontal.Direction), Step.R(horizontal.StartRadius),
                        Step.R(horizontal.EndRadius), Step.R(horizontal.Length), horizontal.GravityCenterLineHeight is double height ? Step.R(height) : "$", Step.E(horizontal.Type)), "horizontal", index));
                // Appends a zero-length LINE closing segment at the plan's end point. It uses the
                // last direction and the last end radius for both radii, and source -1, so it gets
                // geometry only if some spec uses source -1.
                if (alignment.Horizontal.Count > 0)
                {
                    var lastHorizontal = alignment.Horizontal[^1];
                    horizontalSegments.Add(Seg(Gi("h/end"), StepFile.Add("IFCALIGNMENTHORIZONTALSEGMENT", "$", "$", Point2D(EndOf(alignment.Plan, lastHorizontal)), Step.R(lastHorizontal.Direction), Step.R(lastHorizontal.EndRadius),
                        Step.R(lastHorizontal.EndRadius), Step.R(0), "$", Step.E("LINE")), "horizontal", -1));
                }
                // The horizontal layer is always written and nested, even with an empty segment
                // list.
                var horizontalLayer = StepFile.Add("IFCALIGNMENTHORIZONTAL", Gi("h"), "$", Step.S("Horizontal"), "$", "$", "$", "$");
                StepFile.Add("IFCRELNESTS", Gi("h/nests"), "$", "$", "$", horizontalLayer, Step.L(horizontalSegments));
                layers.Add(horizontalLayer);
                if (alignment.Vertical is { Count: > 0 } verticals)
                {
                    var verticalSegments = new List<string>();
                    // Vertical segments are written only when the list is present and non-empty.
                    foreach (var (vertical, index) in verticals.Select((x, i) => (x, i)))
                        verticalSegments.Add(Seg(Gi($"v/{index}"), StepFile.Add("IFCALIGNMENTVERTICALSEGMENT", "$", "$", Step.R(vertical.StartDistAlong), Step.R(vertical.HorizontalLength),
                            Step.R(vertical.StartHeight), Step.R(vertical.StartGradient), Step.R(vertical.EndGradient), vertical.Radius is double radius ? Step.R(radius) : "$", Step.E(vertical.Type)), "vertical", index));
                    var lastVertical = verticals[^1];
                    // The closing vertical segment starts where the last one ends: start 200 with
                    // length 150 gives 350. It carries the computed end height and the last end
                    // gradient as both gradients.
                    verticalSegments.Add(Seg(Gi("v/end"), StepFile.Add("IFCALIGNMENTVERTICALSEGMENT", "$", "$", Step.R(lastVertical.StartDistAlong + lastVertical.HorizontalLength), Step.R(0),
                        Step.R(EndHeight(lastVertical)), Step.R(lastVertical.EndGradient), Step.R(lastVertical.EndGradient), "$", Step.E("CONSTANTGRADIENT")), "vertical", -1));
                    var verticalLayer = StepFile.Add("IFCALIGNMENTVERTICAL", Gi("v"), "$", Step.S("Vertical"), "$", "$", "$", "$");
                    StepFile.Add("IFCRELNESTS", Gi("v/nests"), "$", "$", "$", verticalLayer, Step.L(verticalSegments));
                    layers.Add(verticalLayer);
                }
                if (alignment.Cant is { Segments: { Count: > 0 } } cant)
                {
                    var cantSegments = new List<string>();
                    // Cant segments are written only when the cant and its segment list are
                    // non-empty.
                    foreach (var (cantSegment, index) in cant.Segments.Select((x, i) => (x, i)))
                        cantSegments.Add(Seg(Gi($"c/{index}"), StepFile.Add("IFCALIGNMENTCANTSEGMENT", "$", "$", Step.R(cantSegment.StartDistAlong), Step.R(cantSegment.HorizontalLength),
                            Step.R(cantSegment.StartCantLeft), cantSegment.EndCantLeft is double endLeft ? Step.R(endLeft) : "$", Step.R(cantSegment.StartCantRight),
                            cantSegment.EndCantRight is double endRight ? Step.R(endRight) : "$", Step.E(cantSegment.Type)), "cant", index));
                    var lastCant = cant.Segments[^1];
                    // For a closing cant segment, an unset end cant falls back to the start cant
                    // on each side.
                    cantSegments.Add(Seg(Gi("c/end"), StepFile.Add("IFCALIGNMENTCANTSEGMENT", "$", "$", Step.R(lastCant.StartDistAlong + lastCant.HorizontalLength), Step.R(0),
                        Step.R(lastCant.EndCantLeft ?? lastCant.StartCantLeft), "$", Step.R(lastCant.EndCantRight ?? lastCant.StartCantRight), "$", Step.E("CONSTANTCANT")), "cant", -1));
                    var cantLayer = StepFile.Add("IFCALIGNMENTCANT", Gi("c"), "$", Step.S("Cant"), "$", "$", "$", "$", Step.R(cant.RailHeadDistance));
                    StepFile.Add("IFCRELNESTS", Gi("c/nests"), "$", "$", "$", cantLayer, Step.L(cantSegments));
                    layers.Add(cantLayer);
                }
                // Referents need a base curve to measure along, with the gradient curve preferred.
                // Without one, all referents are skipped.
                if (alignment.Referents is { Count: > 0 } referents && (gradientCurve ?? horizontalCurve) is { } baseCurve)
                    foreach (var (referent, index) in referents.Select((x, i) => (x, i)))
                    {
                        // Each referent sits at its distance along the base curve, placed relative
                        // to the alignment placement.
                        var point = StepFile.Add("IFCPOINTBYDISTANCEEXPRESSION", Step.Typed("IFCLENGTHMEASURE", X(referent.DistanceAlong)), "$", "$", "$", baseCurve);
                        var linearPlacement = StepFile.Add("IFCLINEARPLACEMENT", place, StepFile.Add("IFCAXIS2PLACEMENTLINEAR", point, "$", "$"), "$");
                        var referentRef = StepFile.Add("IFCREFERENT", Gi($"referent/{index}"), "$", Step.S(referent.Name), "$", "$", linearPlacement, "$", Step.E(referent.Type));
                        // Station is always set, while the increasing-station flag and incoming
                        // station are added only when present.
                        var properties = new List<string> { Single("Station", Step.Typed("IFCLENGTHMEASURE", Step.R(referent.Station)), null) };
                        if (referent.HasIncreasingStation is bool increasing)
                            properties.Add(Single("HasIncreasingStation", Step.Typed("IFCBOOLEAN", increasing ? ".T." : ".F."), null));
                        if (referent.IncomingStation is double incoming)
                            properties.Add(Single("IncomingStation", Step.Typed("IFCLENGTHMEASURE", Step.R(incoming)), null));
                        Define(referentRef, StepFile.Add("IFCPROPERTYSET", Gi($"referent/{index}/stationing"), "$", Step.S("Pset_Stationing"), "$", Step.L(properties)),
                            Gi($"referent/{index}/stationing-rel"));
                        layers.Add(referentRef);
                    }
                // Nests the layers and referents under the alignment in this order: horizontal,
                // vertical, cant, then referents.
                StepFile.Add("IFCRELNESTS", Gi("layers"), "$", "$", "$", alignmentRef, Step.L(layers));
                // Stores the alignment's start station in its own property set.
                Define(alignmentRef, StepFile.Add("IFCPROPERTYSET", Gi("stationing"), "$", Step.S("Zensaren_Stationing"), "$",
                    Step.L(new[] { Single("StartStation", "IFCLENGTHMEASURE(" + Step.R(alignment.StartStation) + ")", null) })),
                    Gi("stationing-rel"));
            }

            // Each call writes a new origin placement, so no two parent curves share one.
            string Origin() => StepFile.Add("IFCAXIS2PLACEMENT2D", StepFile.Add("IFCCARTESIANPOINT", "(0.,0.)"), "$");

            // A null polynomial term becomes "$", the STEP unset marker.
            string T(double? term) => term is double value ? X(value) : "$";
            // All alignments are aggregated under the project and, in the next statement,
            // referenced in the site's spatial structure.
            StepFile.Add("IFCRELAGGREGATES", Gid(project.Id, "aggregates/alignments"), "$", "$", "$", projectRef, Step.L(alignmentRefs));
            StepFile.Add("IFCRELREFERENCEDINSPATIALSTRUCTURE", Gid(project.Id, "site/alignments"), "$", "$", "$", Step.L(alignmentRefs), siteRef);
        }
    }
}
