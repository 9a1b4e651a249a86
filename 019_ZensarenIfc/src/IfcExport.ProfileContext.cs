/*
 * Writes closed 2D polylines and area profiles, attaching to an outer boundary the holes that lie
 * inside it. Each hole is assigned by testing only its first vertex against the outer polygon, in
 * both ProfileContext and HoleFilter.
 */
using System.Collections.Concurrent;
using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    sealed partial class Writer
    {
        sealed class ProfileContext
        {
            public Writer Owner;
            public List<List<Vec2>> holes;
            /// <summary>
            /// Closes the ring by appending its first point again, so a four-corner square is
            /// written as five points.
            /// </summary>
            internal string WritePolyline(IReadOnlyList<Vec2> r) => Owner.StepFile.Add("IFCPOLYLINE", Step.L(r.Concat(r.Take(1)).Select(Owner.Point2D)));
            internal string WriteProfileWithHoles(IReadOnlyList<Vec2> outside, string? name)
            {
                // Only h[0] is tested for containment, so every hole must have at least one point.
                List<List<Vec2>> inner = [.. holes.Where(h => Polygon2.Contains(outside, h[0]))];
                string outer = Owner.StepFile.Add("IFCPOLYLINE", Step.L(outside.Concat(outside.Take(1)).Select(Owner.Point2D)));
                // With no hole inside, a plain closed profile is written instead of the voided
                // type.
                return inner.Count > 0
                    ? Owner.StepFile.Add("IFCARBITRARYPROFILEDEFWITHVOIDS", Step.E("AREA"), Step.S(name), outer,
                        Step.L(inner.Select(WritePolyline)))
                    : Owner.StepFile.Add("IFCARBITRARYCLOSEDPROFILEDEF", Step.E("AREA"), Step.S(name), outer);
            }
            /// <summary>
            /// Writes a profile with no name.
            /// </summary>
            internal string WriteProfile(List<Vec2> x) => WriteProfileWithHoles(x, null);
        }

        sealed class HoleFilter
        {
            public IReadOnlyList<Vec2> outside;
            internal bool IsHoleInside(List<Vec2> h) => Polygon2.Contains(outside, h[0]);
        }
    }
}
