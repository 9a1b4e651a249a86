/*
 * Reads section values and product geometry out of a parsed IFC file for the partial IfcModel
 * class. SettleScales picks one scale per dimension by testing read values against properties
 * computed from their profiles, and GivenValues applies those scales, giving second moments and
 * moduli to whichever axes fit the computed ones better. The geometry methods look up the product
 * entity, take its placement from e[5] and walk the items of the representations reached through
 * e[6], choosing them by identifier. Extents, PartProfile and Bounds work instead from the meshes
 * that Shape returns, and Prisms recurses through mapped and boolean items via PrismItem,
 * collecting a reason for each item that yields no prism.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Zensaren.Alignments;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform.ProfileLibraries;

namespace Zensaren.Ifc
{
    public sealed partial class IfcModel
    {
        /// <summary>For each dimension, the scale among the assigned unit, the matching power of the
        /// length unit and one that best fits the values read to the properties computed from their
        /// profiles, judged by the median of the logarithmic misses. A value that carries its own
        /// scale is left out of the judgement.</summary>
        private Dictionary<string, double> SettleScales(List<(SectionProfile, Dictionary<string, RawValue>)> read)
        {
            var settled = new Dictionary<string, double>();
            // Profile properties are computed once per read entry, so computedSets[i] always
            // belongs to read[i].
            var computedSets = read.Select(r => ProfileProps.Compute(r.Item1).Values).ToList();
            foreach (string dim in new[] {"area", "inertia", "modulus", "warping", "mass", "length"})
            {
                // OfType drops a null candidate and Distinct drops repeats, so with a length unit
                // of 1 the power and 1 collapse into one candidate; order matters, because the
                // first candidate is the fallback and wins near ties.
                var candidates = new[] {AssignedUnit(dim), Power(dim), 1d}
                    .OfType<double>().Distinct().ToList();
                // When no value of this dimension can be compared, errs stays empty for every
                // candidate and the first candidate is kept.
                double best = candidates[0], bestScore = double.MaxValue;
                foreach (double candidate in candidates)
                {
                    List<double> errs = new();
                    for (int i = 0; i < read.Count; i++)
                    {
                        foreach (KeyValuePair<string, RawValue> kv in read[i].Item2)
                        {
                            if (kv.Value.Dimension != dim || kv.Value.Scale != null) continue;
                            // Only keys that ComputedFor maps, with a positive computed value and
                            // a non-zero read value, take part in the judgement.
                            if (ComputedFor(kv.Key, computedSets[i]) is not double c || c <= 0 ||
                                Math.Abs(kv.Value.Value) <= 0) continue;
                            // The miss is in decades: a read value of 1200 with candidate 1e-6
                            // against a computed 1.2e-3 gives log10(1) = 0, while candidate 1
                            // gives a miss of 6.
                            errs.Add(Math.Abs(Math.Log10(Math.Abs(kv.Value.Value) * candidate / c)));
                        }
                    }
                    if (errs.Count == 0) continue;
                    errs.Sort();
                    // The median of the sorted misses; with an even count this is the upper middle
                    // one, e.g. index 2 of four.
                    double score = errs[errs.Count / 2];
                    // A later candidate must beat the current best by more than 0.05 decades, so
                    // an earlier candidate keeps a near tie.
                    if (score < bestScore - 0.05) { bestScore = score; best = candidate; }
                }
                settled[dim] = best;
            }
            return settled;
            // The scale implied by the length unit: squared for area, fourth power for inertia,
            // cube for modulus, sixth power for warping, and 1 for mass or any other dimension.
            double Power(string dim) => dim switch
            {
                "area" => _len * _len, "inertia" => Math.Pow(_len, 4), "modulus" => Math.Pow(_len, 3),
                "warping" => Math.Pow(_len, 6), "length" => _len, _ => 1,
            };
        }

        /// <summary>
        /// Maps a read key to the computed value it is judged against, or null for an unmapped key.
        /// Axis-specific keys compare against the geometric mean of both axes, so the scale
        /// judgement does not depend on which axis a value belongs to. A missing property reads as
        /// 0 and is then excluded by the positive check in SettleScales.
        /// </summary>
        private static double? ComputedFor(string key, IReadOnlyDictionary<string, double> c) => key switch
        {
            "A" => c.GetValueOrDefault("A"), "mass" => c.GetValueOrDefault("mass"),
            "perimeter" => c.GetValueOrDefault("paint"), "It" => c.GetValueOrDefault("It"),
            "Iw" => c.GetValueOrDefault("Iw"),
            "IY" or "IZ" => Math.Sqrt(c.GetValueOrDefault("Iy") * c.GetValueOrDefault("Iz")),
            "WminY" or "WminZ" or "WmaxY" or "WmaxZ" =>
                Math.Sqrt(c.GetValueOrDefault("Wely") * c.GetValueOrDefault("Welz")),
            _ => null,
        };

        private static Dictionary<string, double> GivenValues(
            SectionProfile p, Dictionary<string, RawValue> values, Dictionary<string, double> scales)
        {
            // Null when the key is absent; otherwise the magnitude times the value's own scale,
            // else the settled scale of its dimension, else 1.
            double? V(string key) => values.TryGetValue(key, out var r)
                ? Math.Abs(r.Value) * (r.Scale ?? scales.GetValueOrDefault(r.Dimension, 1d)) : null;

            // A missing or non-positive value counts as no miss at all, so it favours neither
            // pairing.
            double Miss(double? given, double computed) =>
                given is > 0 && computed > 0 ? Math.Abs(Math.Log(given.Value / computed)) : 0;
            // True only when the crossed pairing fits strictly better: given 2 and 8 against
            // strong 8 and weak 2, crossed costs 0 and straight costs 2·ln 4 ≈ 2.77.
            bool Swapped(double? hi, double? id, double strong, double weak) =>
                Miss(hi, weak) + Miss(id, strong) < Miss(hi, strong) + Miss(id, weak);
            // The smaller of the two when both are present, otherwise whichever one is.
            double? Least(double? a, double? b) => a is not null && b is not null
                ? Math.Min(a.Value, b.Value) : a ?? b;

            var values2 = new Dictionary<string, double>();
            // No values means an empty result without computing the profile.
            if (values.Count == 0) return values2;
            const int Unknown = 0;
            IReadOnlyDictionary<string, double> c = ProfileProps.Compute(p).Values;
            if (V("A") is { } a) values2["A"] = a;
            if (V("mass") is { } m) values2["mass"] = m;
            // The perimeter is stored under the computed key it was compared against.
            if (V("perimeter") is { } g) values2["paint"] = g;
            if (V("It") is { } t) values2["It"] = t;
            // Iw is kept only when the raw value is positive as well, since V takes the magnitude
            // and would let a negative raw value through.
            if (V("Iw") is { } w) { if (w > Unknown && values["Iw"].Value > Unknown) values2["Iw"] = w; }

            // which given second moment belongs to which axis is decided by the closer fit
            // to the computed ones
            var iy = V("IY"); var iz = V("IZ");
            // With both values missing, each side costs 0, so the given labels are kept.
            bool ySwapped = Swapped(iy, iz, c.GetValueOrDefault("Iy"), c.GetValueOrDefault("Iz"));
            if ((ySwapped ? iz : iy) is { } a2) values2["Iy"] = a2;
            if ((ySwapped ? iy : iz) is { } a3) values2["Iz"] = a3;

            // likewise with the elastic moduli, taking the lesser of minimum and maximum
            double? wy = Least(V("WminY"), V("WmaxY")); double? wz = Least(V("WminZ"), V("WmaxZ"));
            bool wSwapped = Swapped(wy, wz, c.GetValueOrDefault("Wely"), c.GetValueOrDefault("Welz"));
            double? ely = wSwapped ? wz : wy, elz = wSwapped ? wy : wz;
            if (ely is { } a4) values2["Wely"] = a4;
            if (elz is { } a5) values2["Welz"] = a5;

            // the plastic moduli follow the same swap, as shape factors on the elastic ones
            double? py, pz;
            if (!wSwapped)
            { py = V("psY"); pz = V("psZ"); }
            else { py = V("psZ"); pz = V("psY"); }
            // A plastic modulus is its axis's elastic modulus times the factor: Wely 100 and a
            // factor of 1.14 give Wply 114. It is left out without an elastic modulus or a
            // positive factor.
            if (ely is { } a8 && py is > 0) values2["Wply"] = a8 * py.Value;
            if (elz is { } a9 && pz is > 0) values2["Wplz"] = a9 * pz.Value;
            return values2;
        }

        /// <summary>The product's Axis representation as a polyline in the world; null when it
        /// carries none.</summary>
        public IReadOnlyList<Vec3> AxisCurve(int product)
        {
            // An unknown product gives null.
            if (!File.Entities.TryGetValue(product, out StepEntity e)) return null;
            Affine3 place = Placement(e[5]);
            foreach (StepEntity rep in Items(File.Get(e[6])?[2]))
            {
                // The identifier must be a string, compared without regard to case.
                if (rep[1] is not string identifier || !string.Equals(identifier, "Axis",
                        StringComparison.OrdinalIgnoreCase)) continue;
                foreach (StepEntity item in Items(rep[3]))
                {
                    List<Vec3> pl = Curve(item);
                    // The first item whose curve has at least two points is returned; later items
                    // and representations are not looked at.
                    if (pl.Count < 2) continue;
                    var world = new List<Vec3>();
                    world.AddRange(pl.Select(place.Apply));
                    return new ReadOnlyView<Vec3>(world);
                }
            }
            return null;
        }

        /// <summary>The line edges riding along with the product's body: the curves among its body
        /// items, as segments in the world.</summary>
        public List<(Vec3 A, Vec3 B)> BodyLines(int product)
        {
            var lines = new List<(Vec3 A, Vec3 B)>();
            // Unlike AxisCurve, an unknown product gives an empty list rather than null.
            if (!File.Entities.TryGetValue(product, out StepEntity e)) return lines;
            Affine3 place = Placement(e[5]);
            foreach (StepEntity rep in Items(File.Get(e[6])?[2]))
            {
                // Representations named in NotBody are skipped, as for the body itself.
                if (rep[1] is string identifier && NotBody.Contains(identifier.ToUpperInvariant())) continue;
                foreach (StepEntity item in Items(rep[3]))
                    foreach (StepEntity curve in item.Type is "IFCGEOMETRICCURVESET" or "IFCGEOMETRICSET" ? Items(item[0]) : [item])
                    {
                        // A solid reads as no curve and gives no segment.
                        List<Vec3> pts = Curve(curve, out bool closed).Select(place.Apply).ToList();
                        // An open run of four points gives three segments, and a closed one adds a
                        // fourth back to the start.
                        for (int i = 1; i < pts.Count; i++) lines.Add((pts[i - 1], pts[i]));
                        if (closed) lines.Add((pts[^1], pts[0]));
                    }
            }
            return lines;
        }

        /// <summary>The loops of the product's FootPrint representation in plan, the largest
        /// first; null when the product carries none.</summary>
        public List<List<Vec2>> FootprintLoops(int product)
        {
            // The context carries the owner and the shared loop list through CollectItem, which
            // receives it by ref.
            var context = new FootprintContext();
            context.Owner = this;
            if (!File.Entities.TryGetValue(product, out StepEntity e)) return null; Affine3 place = Placement(e[5]);
            context.loops = new List<List<Vec2>>();
            foreach (StepEntity rep in Items(File.Get(e[6])?[2]))
            {
                if (rep[1] is not string identifier || !string.Equals(identifier, "FootPrint",
                        StringComparison.OrdinalIgnoreCase)) continue;
                foreach (StepEntity item in Items(rep[3])) CollectItem(item, place, 0, ref context);
            }
            if (context.loops.Count <= 0) return null;
            // Ordering by the magnitude of the signed area makes winding direction irrelevant.
            return context.loops.OrderByDescending(l => Math.Abs(Polygon2.SignedArea(l))).ToList();
        }

        /// <summary>The extent of the product's triangulated body along <paramref name="dir"/>,
        /// across it and in height, measured from <paramref name="origin"/>; null when the
        /// product produced no vertices.</summary>
        public Platform.AxisExtents? Extents(int product, Vec2 origin, Vec2 dir)
        {
            List<(MeshBuilder, string)> items =
                Shape(product, null).Item1; Vec2 across = new(-dir.Y, dir.X);
            // The sentinels are replaced by the first vertex; any records whether one was seen.
            double sM = double.MaxValue, sX = double.MinValue, cM = double.MaxValue, cX = double.MinValue,
                zM = double.MaxValue, zX = double.MinValue; bool any = false;
            foreach ((MeshBuilder b, _) in items) foreach (Vec3 v in b.Vertices)
                {
                    any = true;
                    Vec2 r = new(v.X, v.Y); Vec2 off = r - origin;
                    // Offsets are projected onto dir and across, so they are in multiples of dir's
                    // length: origin (0,0), dir (1,0) and vertex (3,4) give s 3 and c 4.
                    double s = Vec2.Dot(off, dir), c = Vec2.Dot(off, across);
                    sM = Math.Min(sM, s); sX = Math.Max(sX, s);
                    cM = Math.Min(cM, c); cX = Math.Max(cX, c);
                    zM = Math.Min(zM, v.Z);
                    zX = Math.Max(zX, v.Z);
                }
            if (!any) return null;
            return new Platform.AxisExtents(sM, sX, cM, cX, zM, zX);
        }

        /// <summary>The part profile of the product's body triangles along <paramref name="dir"/>
        /// from <paramref name="origin"/>.</summary>
        public Platform.PartProfile PartProfile(int product, Vec2 origin, Vec2 dir, ISolidBooleans booleans = null) =>
            Platform.PartProfiles.Of(Shape(product, booleans).Item1
                .Select(b => ((IReadOnlyList<Vec3>)b.Item1.Vertices, (IReadOnlyList<(int, int, int)>)b.Item1.Triangles)),
                origin, dir);

        /// <summary>The axis-aligned extent of every triangle the product produced, in the
        /// project's world; null when it produced none.</summary>
        public (Vec3 Min, Vec3 Max)? Bounds(int product)
        {
            // Each mesh vertex widens the box, starting from inverted sentinels.
            List<(MeshBuilder, string)> items = Shape(product, null).Item1; Vec3 mn = new(double.MaxValue, double.MaxValue, double.MaxValue), mx = new(double.MinValue, double.MinValue, double.MinValue); bool any = false;
            foreach ((MeshBuilder b, _) in items)
            {
                foreach (Vec3 v in b.Vertices)
                {
                    any = true; mn = new(Math.Min(mn.X, v.X), Math.Min(mn.Y, v.Y), Math.Min(mn.Z, v.Z)); mx = new(Math.Max(mx.X, v.X), Math.Max(mx.Y, v.Y), Math.Max(mx.Z, v.Z));
                }
            }
            return any ? (mn, mx) : null;
        }

        /// <summary>The product's body items read as prisms in the world. <paramref name="why"/>
        /// says why none came out when none did.</summary>
        public IReadOnlyList<Platform.ShapePrism> Prisms(int product, out string why)
        {
            why = null;
            // An unknown product gives an empty list and leaves why null.
            if (!File.Entities.TryGetValue(product, out StepEntity e)) return Array.Empty<Platform.ShapePrism>();
            Affine3 place = Placement(e[5]);
            var prisms = new List<Platform.ShapePrism>();
            var reasons = new List<string>();
            int bodies = 0;
            foreach (StepEntity rep in Items(File.Get(e[6])?[2]))
            {
                string identifier = rep[1] as string;
                if (identifier != null && NotBody.Contains(identifier.ToUpperInvariant())) continue;
                // Every item of a representation not listed in NotBody counts as a body, whether
                // or not it yields a prism.
                foreach (StepEntity item in Items(rep[3])) { bodies++; PrismItem(item, place, false, prisms, reasons); }
            }
            // why stays null whenever any prism came out, even if other items recorded reasons;
            // otherwise the first recorded reason is reported.
            if (bodies == 0) why = "no body";
            else if (prisms.Count == 0) why = reasons.Count > 0 ? reasons[0] : "not a prism";
            return prisms;
        }

        private void PrismItem(StepEntity item, Affine3 at, bool clipped, List<Platform.ShapePrism> o, List<string> reasons, int depth = 0)
        {
            Deeper(depth, item);
            switch (item.Type)
            {
                case "IFCMAPPEDITEM":
                    StepEntity source = File.Get(item[0]);
                    // The mapped items are placed by composing the product placement, the mapping
                    // operator and the mapped origin, in that order.
                    Affine3 inner = at.Then(Operator(File.Get(item[1]))).Then(Axis2(source?[0]));
                    foreach (StepEntity i in Items(File.Get(source?[1])?[3])) PrismItem(i, inner, clipped, o, reasons, depth + 1);
                    return;
                case "IFCBOOLEANCLIPPINGRESULT": case "IFCBOOLEANRESULT":
                    string operation = (item[0] as StepEnum)?.Value;
                    // anything but a union leaves the first operand clipped; only a union's
                    // second operand is a solid of its own
                    StepEntity first = File.Get(item[1]);
                    // Once clipped is set it stays set for everything nested below, because each
                    // call passes clipped || its own condition.
                    if (first != null) PrismItem(first, at, clipped || operation != "UNION", o, reasons, depth + 1);
                    if (operation == "UNION") { StepEntity second = File.Get(item[2]); if (second != null) PrismItem(second, at, clipped, o, reasons, depth + 1); }
                    return;
                case "IFCEXTRUDEDAREASOLID":
                    var extrusion = new ExtrusionContext();
                    List<(List<Vec3>, List<List<Vec3>>)> profile = Profile(File.Get(item[0]), 0);
                    // The direction defaults to +Z, and the depth is scaled by the length unit.
                    var dir = Direction(item[2]) ?? new Vec3(0, 0, 1); double depth2 = Num(item[3]) * _len;
                    // The negated comparison also rejects a NaN depth, since NaN > 0 is false.
                    if (profile.Count == 0 || !(depth2 > 0)) { reasons.Add("an extrusion without a readable profile"); return; }
                    // frame4 has to be set before ProjectAll maps the holes below; along is the
                    // whole extrusion vector in world terms.
                    Affine3 axis = at.Then(Axis2(item[1])); extrusion.frame4 = axis; Vec3 along = axis.Dir(dir * depth2);
                    foreach ((List<Vec3> outer, List<List<Vec3>> inner2) in profile)
                        o.Add(new Platform.ShapePrism(
                            new ReadOnlyView<Vec3>(new List<Vec3>(outer.Select(axis.Apply))),
                            new ReadOnlyView<IReadOnlyList<Vec3>>(new List<IReadOnlyList<Vec3>>(inner2.Select(extrusion.ProjectAll))),
                            along, clipped, "extrusion"));
                    return;
                case "IFCFACETEDBREP": case "IFCFACETEDBREPWITHVOIDS":
                    // The face count is checked before any face is read, so a large B-rep is
                    // turned down without building loops.
                    if (File.Get(item[0])?[0] is List<object> claimed && claimed.Count > MaxPrismFaces) { reasons.Add("a B-rep of too many faces to be a prism"); return; }
                    List<Platform.ShapePrism> brep = PrismsOfFaces(BrepFaces(Items(File.Get(item[0])?[0]), at), clipped);
                    if (brep.Count == 0) { reasons.Add("a B-rep that is not a prism"); return; }
                    o.AddRange(brep);
                    return;
                case "IFCPOLYGONALFACESET":
                    List<Platform.ShapePrism> faces = PrismsOfFaces(FaceSetFaces(item, at), clipped);
                    if (faces.Count == 0) { reasons.Add("a face set that is not a prism"); return; }
                    o.AddRange(faces);
                    return;
                default:
                    // The reason is built from the class name with its first three characters
                    // dropped, in lower case.
                    reasons.Add("a " + ClassName(item.Type).Substring(3).ToLowerInvariant() + " body");
                    return;
            }
        }

        private List<PolyFace> BrepFaces(IEnumerable<StepEntity> faces, Affine3 at)
        {
            // One reader serves every face and carries the owner and the world frame for
            // ReadBoundLoop.
            var reader = new BoundLoopReader();
            reader.owner = this;
            reader.frame5 = at;
            var outs = new List<PolyFace>();
            foreach (StepEntity face in faces)
            {
                List<StepEntity> bounds = Items(face[0]);
                // A bound typed as outer is preferred, otherwise the first bound; a face with no
                // bounds is skipped.
                StepEntity outer = bounds.FirstOrDefault(b => b.Type == "IFCFACEOUTERBOUND") ?? bounds.FirstOrDefault(); if (outer == null) continue;
                List<Vec3> loop = reader.ReadBoundLoop(outer);
                if (loop.Count < 3) continue;
                // All other bounds become holes, and holes of fewer than three points are dropped.
                outs.Add(new PolyFace(loop, bounds.Where(b => b != outer).Select(reader.ReadBoundLoop).Where(h => h.Count >= 3).ToList()));
            }
            return outs;
        }

        private List<PolyFace> FaceSetFaces(StepEntity s, Affine3 at)
        {
            var faceSet = new FaceSetContext();
            // The points are moved into the world once, so every face indexes already placed
            // points.
            faceSet.points = new List<Vec3>(PointList(s[0]).Select(at.Apply));
            faceSet.pointNumbers = Indices(s[3]);
            var outs = new List<PolyFace>();
            foreach (StepEntity f in Items(s[2]))
            {
                List<Vec3> loop = faceSet.SelectValidPoints(Indices(f[0])); if (loop.Count < 3) continue;
                // Voids are read only for the with-voids face type when its second attribute is a
                // list.
                List<List<Vec3>> inner = f.Type == "IFCINDEXEDPOLYGONALFACEWITHVOIDS" && f[1] is List<object> hs
                    ? hs.Select(faceSet.SelectPointsFrom).Where(h => h.Count >= 3).ToList()
                    : new List<List<Vec3>>();
                outs.Add(new PolyFace(loop, inner));
            }
            return outs;
        }

        /// <summary>The loop's unit normal by Newell's method, following its winding; zero for a
        /// degenerate loop.</summary>
        private static Vec3 Newell(List<Vec3> loop)
        {
            Vec3 n = VecMath.NewellNormal(loop);
            // Below 5e-15 the loop is treated as degenerate and gives zero instead of normalising
            // a vanishing vector.
            return n.Length < 5e-15 ? Vec3.Zero : n.Normalized();
        }

        /// <summary>A polygon with its repeated closure, its coincident points and its
        /// collinear vertices left out.</summary>
        private static List<Vec3> Clean(List<Vec3> loop, double tol)
        {
            var loop2 = new List<Vec3>();
            // Consecutive points within tol are merged by keeping the first of each run.
            foreach (Vec3 p in loop) if (loop2.Count == 0 || (loop2[^1] - p).Length > tol) loop2.Add(p);
            if (loop2.Count > 1 && (loop2[0] - loop2[^1]).Length <= tol) loop2.RemoveAt(loop2.Count - 1);
            // At most three passes, and removal stops once only three points remain.
            for (int pass = 0; pass < 3 && loop2.Count > 3; pass++)
            {
                bool changed = false;
                for (int i = 0; i < loop2.Count && loop2.Count > 3; i++)
                {
                    Vec3 p0 = loop2[(i + loop2.Count - 1) % loop2.Count]; Vec3 p1 = loop2[i]; Vec3 d2 = loop2[(i + 1) % loop2.Count] - p0;
                    // The distance of p1 from the line through its neighbours is |cross|/|d2|: p0
                    // (0,0,0), p1 (1,0.0001,0) and next (2,0,0) give 0.0002/2 = 0.0001, which is
                    // within a tol of 0.001, so p1 is removed.
                    if (d2.Length > tol && Vec3.Cross(d2, p1 - p0).Length / d2.Length <= tol)
                    {
                        loop2.RemoveAt(i);
                        // The step back re-examines the point that moved into index i, whose
                        // previous neighbour has changed.
                        i--;
                        changed = true;
                    }

                }
                // A pass that removed nothing ends the cleaning early.
                if (!changed) break;
            }
            return loop2;
        }
    }
}
