/*
 * Helpers for the IFC writer that tie analytical loads to the frames and slab shells carrying
 * them, and that emit small STEP entities such as section profiles, polylines, grid axes and
 * colours. Under picks one frame or shell entity name for an action from a single reference point.
 * Stretches cuts a line action in plan into runs, each paired with the frame lying under it.
 * Middle and Distance are the shared geometry for both searches. The emitting methods append
 * entities through StepFile.Add and return the reference it gives, so callers nest these
 * references as arguments of later entities.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Platform.Analysis;
using Zensaren.Platform.ProfileLibraries;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Ifc;

/// <summary>
/// STEP physical-file serializer for the Model and analytical objects.
/// </summary>
public static partial class IfcExport
{
    private sealed partial class Writer
    {
        /// <summary>
        /// Returns the STEP reference of the element an action rests on, or null. Planar actions
        /// whose Newell normal is almost horizontal (a vertical face) get null at once. The search
        /// first tries, for point actions only, the nearest frame whose offset axis lies within
        /// 0.3. Next comes a slab shell that contains the point in plan and whose surface is from
        /// 0.05 above to 1 below it, preferring the action's own source and then the highest. Last
        /// is the same-source shell whose plan centre is closest.
        /// </summary>
        private static string? Under(AnalyticalModel am, StructuralActionData a,
            Dictionary<AFrame, string> frames, Dictionary<AShell, string> shells)
        {
            Vec3 normal = a.Kind == "planar" ? VecMath.NewellNormal(a.Points.ToList()) : default;
            if (a.Kind == "planar" && normal.Length > 1e-12)
            {
                if (Math.Abs(normal.Normalized().Z) < 1e-6) return null;
            }

            Vec3 at;
            switch (a.Kind)
            {
                case "planar":
                    // The plan centre is lifted onto the action's plane: with normal (0,1,1),
                    // first point (0,0,2) and centre (0,2), Z = 2 - (1*2)/1 = 0. A zero normal
                    // leaves at as the default vector.
                    Vec2 centre = Middle(a.Points.Select(p => p.Xy).ToList());
                    at = normal.Length > 1e-12
                        ? centre.At(a.Points[0].Z
                            - (normal.X * (centre.X - a.Points[0].X) + normal.Y * (centre.Y - a.Points[0].Y)) / normal.Z)
                        : default;
                    break;
                case "curve":
                    // Curve actions use the midpoint of their first two points, and other kinds
                    // use the first point.
                    at = (a.Points[0] + a.Points[1]) * 0.5;
                    break;
                default:
                    at = a.Points[0];
                    break;
            }

            if (a.Kind == "point")
            {
                var nearest = frames.Keys
                    .Select(fr => (fr, Distance(at, fr.I.At + fr.OffI, fr.J.At + fr.OffJ)))
                    .Where(x => x.Item2 <= 0.3)
                    .OrderBy(x => x.Item2)
                    .FirstOrDefault();
                if (nearest.Item1 != null) return frames[nearest.Item1];
            }

            var below = shells.Keys
                .Where(sh => sh.Source.Kind == "slab"
                    && Polygon2.Contains(sh.Nodes.Select(n => n.At.Xy).ToList(), at.Xy))
                .Select(sh => (sh, sh.Source.Z + Vec2.Dot(sh.Source.Gradient, at.Xy)))
                .Where(x => x.Item2 <= at.Z + 0.05 && at.Z - x.Item2 <= 1)
                .OrderByDescending(x => x.Item1.Source.SourceId == a.SourceId)
                .ThenByDescending(x => x.Item2)
                .FirstOrDefault();
            if (below.Item1 != null) return shells[below.Item1];

            var own = shells.Keys
                .Where(sh => sh.Source.SourceId == a.SourceId)
                .OrderBy(sh => (Middle(sh.Nodes.Select(n => n.At.Xy).ToList()) - at.Xy).Length)
                .FirstOrDefault();
            return own == null ? null : shells[own];
        }

        /// <summary>
        /// Splits a line action's first two points into runs along its plan direction, each with
        /// the frame carrying it or null. A frame counts when it is not a column, runs within 10
        /// degrees of the action in plan, overlaps it, lies within 0.3 sideways at the overlap
        /// middle, and sits at most 0.3 above or 1 below the action's mean height. Example: a frame
        /// covering t from 0.2 to 0.6 gives breaks 0, 0.2, 0.6 and 1, and runs (0,0.2,null),
        /// (0.2,0.6,frame) and (0.6,1,null).
        /// </summary>
        private static List<(Vec3, Vec3, AFrame?)> Stretches(AnalyticalModel am, StructuralActionData act)
        {
            var sampler = new SegmentPointSampler { StartPoint = act.Points[0], EndPoint = act.Points[1] };
            Vec2 start = sampler.StartPoint.Xy;
            Vec2 end = sampler.EndPoint.Xy;
            double level = (sampler.StartPoint.Z + sampler.EndPoint.Z) / 2;
            double length = (end - start).Length;
            // A segment with no plan length cannot be split, so it comes back whole with no frame.
            if (length < 1e-9) return [(sampler.StartPoint, sampler.EndPoint, null)];

            Vec2 dir = (end - start) * (1 / length);
            var spans = new List<(AFrame Frame, double From, double To, double Z, double Offset)>();
            foreach (AFrame fr in am.Frames)
            {
                if (fr.Source.Kind == "column") continue;
                Vec3 i = fr.I.At + fr.OffI;
                Vec3 j = fr.J.At + fr.OffJ;
                Vec2 v = j.Xy - i.Xy;
                double len = v.Length;
                if (len < 1e-6 || Math.Abs(Vec2.Cross(v * (1 / len), dir)) > Math.Sin(0.17453292519943295)) continue;

                Vec2 axis = v * (1 / len);
                // t0 and t1 are the frame ends projected onto the action as fractions of its plan
                // length, later clipped to 0..1.
                double t0 = Vec2.Dot(i.Xy - start, dir) / length;
                double t1 = Vec2.Dot(j.Xy - start, dir) / length;
                double from = Math.Max(0, Math.Min(t0, t1));
                double to = Math.Min(1, Math.Max(t0, t1));
                if (to - from < 1e-9) continue;

                Vec2 mid = start + (end - start) * ((from + to) / 2);
                double offset = Math.Abs(Vec2.Cross(axis, mid - i.Xy));
                if (offset > 0.3) continue;

                double s = Vec2.Dot(mid - i.Xy, axis) / len;
                // The frame height is read at the overlap middle, clamped to the frame's own span.
                double z = i.Z + (j.Z - i.Z) * Math.Clamp(s, 0, 1);
                if (z > level + 0.3 || z < level - 1) continue;
                spans.Add((fr, from, to, z, offset));
            }

            var breaks = spans.SelectMany(c => new[] { c.From, c.To }).Append(0d).Append(1d).Distinct().Order().ToList();
            var runs = new List<(double From, double To, AFrame? Frame)>();
            for (int n = 0; n + 1 < breaks.Count; n++)
            {
                double lo = breaks[n];
                double hi = breaks[n + 1];
                if (hi - lo < 1e-9) continue;
                double um = (lo + hi) / 2;
                // Where frames overlap, the highest one wins, then the one closest in plan.
                AFrame? fr = spans
                    .Where(c => c.From <= um && c.To >= um)
                    .OrderByDescending(c => c.Z)
                    .ThenBy(c => c.Offset)
                    .Select(c => c.Frame)
                    .FirstOrDefault();
                // Neighbouring pieces with the same frame, including null, are merged so each run
                // is as long as possible.
                if (runs.Count > 0 && ReferenceEquals(runs[^1].Frame, fr))
                    runs[^1] = (runs[^1].From, hi, fr);
                else
                    runs.Add((lo, hi, fr));
            }

            if (runs.Count != 0) return runs.Select(sampler.SamplePoints).ToList();
            return [(sampler.StartPoint, sampler.EndPoint, null)];
        }

        /// <summary>
        /// Area centroid of a plan polygon by the shoelace sums. area holds twice the signed area,
        /// so dividing by 3*area equals the usual 6A. For the unit square (0,0),(1,0),(1,1),(0,1),
        /// area is 2 and cx is 3, giving 0.5. If the area is near zero or the centroid falls
        /// outside, as with an L shape, Polygon2.InteriorPoint is used.
        /// </summary>
        private static Vec2 Middle(IReadOnlyList<Vec2> ring)
        {
            double area = 0, cx = 0, cy = 0;
            for (int e = 0; e < ring.Count; e++)
            {
                Vec2 g = ring[e];
                Vec2 h = ring[(e + 1) % ring.Count];
                double cross = Vec2.Cross(g, h);
                area += cross;
                cx += (g.X + h.X) * cross;
                cy += (g.Y + h.Y) * cross;
            }
            if (Math.Abs(area) > 1e-12)
            {
                var c = new Vec2(cx / (3 * area), cy / (3 * area));
                if (Polygon2.Contains(ring, c)) return c;
            }
            return Polygon2.InteriorPoint(ring);
        }

        /// <summary>
        /// Distance from p to segment a-b. The projection parameter is clamped to 0..1, so points
        /// past an end measure to that end, and a zero-length segment measures to a.
        /// </summary>
        private static double Distance(Vec3 p, Vec3 a, Vec3 b)
        {
            Vec3 c = b - a;
            double d = Vec3.Dot(c, c);
            double e = d > 0 ? Math.Clamp(Vec3.Dot(p - a, c) / d, 0, 1) : 0;
            return (a + c * e - p).Length;
        }

        /// <summary>
        /// Writes a profile for a frame section and returns its reference. A nonzero below shifts a
        /// parametric profile by that amount along local Y, and the polygon fallbacks ignore it.
        /// Rings with positive area are outer boundaries, and those with negative area are holes.
        /// No outer ring gives a rectangle of at least 0.001 by 0.001. Several give a composite of
        /// one profile per outer ring, and one gives a single profile with holes.
        /// </summary>
        private string StructuralProfile(FrameSection section, double below = 0)
        {
            var ctx = new ProfileContext { Owner = this };
            SectionShape shape = section.Shape;
            var profile = new SectionProfile
            {
                Name = section.Name, Kind = shape.Kind,
                H = shape.Kind == "circle" ? shape.Width : shape.Depth,
                B = shape.Width, Tw = shape.Web, Tf = shape.Flange, Lip = shape.Lip,
                R1 = shape.Root.GetValueOrDefault(), R2 = shape.Toe.GetValueOrDefault(),
                Slope = shape.Slope, B2 = shape.Width2, Tf2 = shape.Flange2, Rings = shape.Rings
            };
            string? position = Math.Abs(below) > 1e-9
                ? StepFile.Add("IFCAXIS2PLACEMENT2D",
                    StepFile.Add("IFCCARTESIANPOINT", Step.L(new[] { Step.R(0), Step.R(below) })), "$")
                : null;
            string? parametric = ProfileIfc.Parametric(StepFile, profile, 1, position);
            if (parametric != null) return parametric;

            var rings = SectionProperties.RingsOf(shape, false) ?? new List<List<Vec2>>();
            var outers = rings.Where(r => r.Count >= 3 && Polygon2.SignedArea(r) > 0).ToList();
            if (outers.Count == 0)
                return StepFile.Add("IFCRECTANGLEPROFILEDEF", Step.E("AREA"), Step.S(section.Name), "$",
                    Step.R(Math.Max(shape.Width, 0.001)), Step.R(Math.Max(shape.Depth, 0.001)));

            ctx.holes = rings.Where(r => r.Count >= 3 && Polygon2.SignedArea(r) < 0).ToList();
            if (outers.Count != 1)
                return StepFile.Add("IFCCOMPOSITEPROFILEDEF", Step.E("AREA"), Step.S(section.Name),
                    Step.L(outers.Select(ctx.WriteProfile)), "$");
            return ctx.WriteProfileWithHoles(outers[0], section.Name);
        }

        private static readonly HashSet<string> ProjectIntent = new()
        { "location", "phases", "lengthUnit", "longName", "phase", "crs", "levelDatum" };
        private static readonly HashSet<string> BridgePartTypes = new()
        { "ABUTMENT", "DECK", "DECK_SEGMENT", "FOUNDATION", "PIER", "PIER_SEGMENT", "PYLON",
          "SUBSTRUCTURE", "SUPERSTRUCTURE", "SURFACESTRUCTURE" };
        /// <summary>
        /// "$" is the STEP unset value. OptionalFraction writes v only in (0,1], OptionalPositive
        /// only above zero, and NaN fails both tests. OptionalAt gives "$" when the list has no
        /// entry n.
        /// </summary>
        internal static string OptionalFraction(double v) => v is > 0 and <= 1 ? Step.R(v) : "$";
        internal static string OptionalPositive(double v) => v is > 0 ? Step.R(v) : "$";
        internal static string OptionalAt(IReadOnlyList<double> v, int n) => v.Count <= n ? "$" : OptionalFraction(v[n]);
        /// <summary>
        /// Grid axis built from its tag and a two-point polyline, with the same-sense flag set
        /// true.
        /// </summary>
        private string GridAxis((string, Vec2, Vec2) x) => StepFile.Add("IFCGRIDAXIS", Step.S(x.Item1),
            StepFile.Add("IFCPOLYLINE", Step.L(new[] { Point2D(x.Item2), Point2D(x.Item3) })), ".T.");
        /// <summary>
        /// Returns -1 for a null id or when no phase has a matching "id" entry.
        /// </summary>
        internal static int FindPhaseIndex(string? id, ref JsonPhaseSet a) => id == null ? -1 : a.phases.FindIndex(q => (string?)q["id"] == id);
        internal static int FindPhaseIndex(string? id, ref JsonPhaseList a) => id == null ? -1 : a.phases.FindIndex(q => (string?)q["id"] == id);
        /// <summary>
        /// The first point is appended to close the polyline, so the loop needs at least one point.
        /// </summary>
        private string AddClosedLoop(IReadOnlyList<Vec2> loop)
            => StepFile.Add("IFCPOLYLINE", Step.L(loop.Append(loop[0]).Select(Point2D).ToArray()));
        /// <summary>
        /// Normalises to counter-clockwise and then reverses, so the written loop is always
        /// clockwise.
        /// </summary>
        private string AddClockwiseLoop(IReadOnlyList<Vec2> i) => AddClosedLoop(Enumerable.Reverse(Polygon2.EnsureCcw(i)).ToList());
        private string AddPolyline(IReadOnlyList<Vec2> pts, bool closed)
            => StepFile.Add("IFCPOLYLINE", Step.L((closed ? pts.Append(pts[0]) : pts).Select(Point2D).ToArray()));
        private string AddColourFromHex(string hex, ref ColourBuffer p)
        {
            // HexColor.Unit gives unit-range red, green and blue, and the colour name is left
            // unset.
            var (r, g, b) = HexColor.Unit(hex);
            return StepFile.Add("IFCCOLOURRGB", "$", Step.R(r), Step.R(g), Step.R(b));
        }
    }
}
