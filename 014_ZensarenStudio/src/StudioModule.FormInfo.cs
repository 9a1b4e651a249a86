/*
 * Builds a JSON summary of one modeled form and holds small selector helpers and state-carrying
 * helper classes for geometry work. FormInfo looks up the form, finds its profile (through a box
 * entity for boxSlab forms), then that profile's view, outline and holes. It combines these with
 * labelled feature copies and the computed geometry's volume and diagnostics. The helper classes
 * keep their inputs in public fields (cage, origin, off, sym and the transform values), which must
 * be set before their methods are called.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Text.Json.Nodes;

using Zensaren.Drawing;

using Zensaren.Drafting;

using Zensaren.Geometry;

using Zensaren.Model;

using Zensaren.Platform;

namespace Zensaren.Studio
{
    public sealed partial class StudioModule : IZensarenModule, IGeometryFilter
    {
        private sealed partial record Built;

        private static JsonNode? FormInfo(IQueryContext q, JsonObject a)
        {
            // A missing id is looked up as an empty string; if no form or no operation is found,
            // the method returns null.
            var form = q.Model.Get((string?)a["id"] ?? "");
            var operation = form?.Str("operation");
            if (form is null || operation is null) return null;
            // boxSlab forms read their profile from the referenced box entity; other forms read it
            // from themselves. If that entity or profile is absent, view, outline and holes fall
            // back to null or empty.
            var box = operation == "boxSlab" ? q.Model.Get(form.Str("box") ?? "") : form;
            var profile = q.Model.Get(box?.Str("profile") ?? "");
            var view = profile is null ? null : Views.Find(q.Model, profile.Str("viewId") ?? "");
            var outline = profile is null ? null : Sketches.OutlineOf(q.Model, profile);
            var holes = profile is null ? [] : Sketches.HoleOutlines(q.Model, profile, ProfileIds(q.Model));
            // Sketch ids are the outline's ids, or just the profile id when no outline was found,
            // then guide, endProfile and rail when set, then the hole ids. Distinct drops repeats
            // and keeps the first occurrence.
            JsonNode[] sketch = (outline?.Ids ?? (profile is null ? Array.Empty<string>() : new[] { profile.Id }))
                .Concat(new[] { form.Str("guide"), form.Str("endProfile"), form.Str("rail") }.OfType<string>())
                .Concat(holes.SelectMany(h => h.Ids)).Distinct().Select(x => (JsonNode)x).ToArray();
            var features = new JsonArray();
            // Each feature is deep-cloned so that adding its label leaves the model's stored
            // attributes unchanged.
            foreach (var f in ((form.Attrs["features"] as JsonArray)?.OfType<JsonObject>() ?? [])) { var copy = (JsonObject)f.DeepClone(); copy["label"] = Features.Label(f); features.Add(copy); }
            var info = q.Geometry(form.Id);
            // Area is the absolute outer loop area minus each hole's absolute area, so winding
            // direction does not matter: a 10 by 5 outline with one 2 by 2 hole gives 50 - 4 = 46.
            // guide and upTo report "missing" when an id is set but no entity matches, and null
            // when no id is set.
            return new JsonObject
            { ["operation"] = operation, ["view"] = view?.Name, ["viewId"] = view?.Id,
              ["viewKind"] = view?.Str("kind"), ["profile"] = profile?.Id, ["holes"] = holes.Count,
              ["sketch"] = new JsonArray(sketch),
              ["area"] = outline is null ? null : Math.Abs(Polygon2.SignedArea(outline.Loop)) - holes.Sum(h => Math.Abs(Polygon2.SignedArea(h.Loop))),
              ["guide"] = form.Str("guide") is { } g ? (q.Model.Get(g) is { } guide ? guide.Name : "missing") : null,
              ["upTo"] = form.Attrs["upTo"] is JsonObject up ? (q.Model.Get((string?)up["id"] ?? "") is { } target ? target.Name : "missing") : null,
              ["features"] = features,
              ["volume"] = info is null ? null : info.Parts.Sum(p => Measure.Volume(p.Solid)),
              ["problems"] = info?.Diagnostics is { Count: > 0 } problems ? new JsonArray(problems.Select(x => (JsonNode)x).ToArray()) : null };
        }

        /// <summary>
        /// The profile and endProfile entries can be null when those attributes are absent; every
        /// entry of the profiles array follows them.
        /// </summary>
        internal static IEnumerable<string> ProfileIds(Entity e) => new[] { e.Str("profile"), e.Str("endProfile") }
            .Concat((e.Attrs["profiles"] as JsonArray)?.Select(x => (string)x!) ?? Array.Empty<string>());

        private static bool IsInterference(Relation x) => x.Class == "IfcRelInterferesElements";

        private static Solid CageSolid(GeometryPart p) => p.Solid;

        private static string Label(Relation x) => x.Id;

        private static Solid PipeSolid(GeometryPart p) => p.Solid;

        private static Solid SweepSolid(GeometryPart p) => p.Solid;

        private static Solid PlaneFeatureSolid(GeometryPart x) => x.Solid;

        private static JsonNode InfoPoint(Vec3 q) => Features.J(q);

        private static JsonNode InfoPointNode(Vec3 q) => Features.J(q);

        private JsonNode InfoPoints(IReadOnlyList<Vec3> h) =>
            new JsonArray(h.Select(q => Features.J(q)).ToArray());

        private static bool IsSingleProfile(Sketches.Outline h) => h.Ids.Count == 1;

        private static string SingleProfileId(Sketches.Outline h) => h.Ids[0];

        private static Solid MirrorCutSolid(GeometryPart x) => x.Solid;

        private static JsonNode BoundsInfo(ValueTuple<Vec3, Vec3> s) =>
            new JsonArray(Features.J(s.Item1), Features.J(s.Item2));

        private static Solid TaperSolid(GeometryPart x) => x.Solid;

        private static double CageBoundsMinX(ValueTuple<Vec3, Vec3> x) => x.Item1.X;

        private static double CageBoundsMinY(ValueTuple<Vec3, Vec3> x) => x.Item1.Y;

        private static double CageBoundsMinZ(ValueTuple<Vec3, Vec3> x) => x.Item1.Z;

        private static IReadOnlyList<Vec3> InfoPoints(List<Vec3> h) => h;

        private static IReadOnlyList<Vec2> OutlinePoints(Sketches.Outline h) => h.Loop;

        private static Solid OutlineSolid(GeometryPart p) => p.Solid;

        private static PlanItem OutlinePlanItem(IReadOnlyList<Vec2> h) => new("outline", true, h, 0, 2, null, null, null);

        private static double OutlineMinX(Vec2 p) => p.X;

        private static double OutlineMaxX(Vec2 p) => p.X;

        private static double OutlineMinY(Vec2 p) => p.Y;

        private static string JsonString(JsonNode x) => (string)x!;

        private static Solid PartSolid(GeometryPart x) => x.Solid;

        /// <summary>
        /// A null number becomes 1. Math.Round rounds halves to even, so 2.6 gives 3 and 2.5 gives
        /// 2.
        /// </summary>
        private static int VertexIndex(JsonNode? x) => (int)Math.Round(Json.Number(x) ?? 1d);

        private static bool HasHoles(Face f) => f.Holes.Length > 0;

        /// <summary>
        /// The face has no holes and a fixed +Z normal.
        /// </summary>
        private static Face OuterFace(int[] f) => new(f, [], Vec3.UnitZ, null);

        private static double MinX(Vec3 p) => p.X;

        private static double MinY(Vec3 p) => p.Y;

        private static double MaxX(Vec3 p) => p.X;

        private static double MaxY(Vec3 p) => p.Y;

        private static double Z(Vec3 p) => p.Z;

        private static bool IsSubDOperation(Entity x) => x.Str("operation") == SubDOperation;

        private sealed class LiveBuild
        {
            public Vec3 origin;

            public Vec3 BuildPlacement(Vec3 p) => p - origin;
        }

        private sealed class TopologyHelper
        {
            public int off;

            /// <summary>
            /// Shifts each outer index by off, so with off 8 the indices [0,1,2] become [8,9,10].
            /// </summary>
            public int[] Outer(Face f) => [.. f.Outer.Select(TranslateFace)];

            private int TranslateFace(int k) => k + off;
        }

        private sealed class TopologyTransform
        {
            public SubDCage cage = null!;

            public Vec3 at, middle, scale, move;
            public double rot, angle;
            public Vec3 axis;
            public ValueTuple<Vec3, Vec3> sym;

            public Vec3 World(Vec3 s, int k) => s + StudioModule.World(cage.Points[k], at, rot);

            /// <summary>
            /// Scales per axis about middle, then rotates by angle degrees around axis through
            /// middle, then adds move. Middle (1,0,0), scale (2,1,1) and w (2,0,0) give (3,0,0)
            /// plus move.
            /// </summary>
            public Vec3 Edge(Vec3 w)
            {
                var p = w - middle;
                p = new(p.X * scale.X, p.Y * scale.Y, p.Z * scale.Z);
                // Angles within 1e-12 of zero skip the rotation.
                if (Math.Abs(angle) > 1e-12) p = Features.Turn(middle + p, middle, axis, angle * Math.PI / 180) - middle;
                return middle + p + move;
            }

            /// <summary>
            /// Takes a point from the at/rot frame to world space, applies Edge, and maps the
            /// result back into that frame.
            /// </summary>
            public Vec3 Local(Vec3 p) => StudioModule.Local(Edge(StudioModule.World(p, at, rot)), at, rot);

            /// <summary>
            /// Dot product with sym.Item2 measured from sym.Item1; it equals the true distance only
            /// when sym.Item2 has unit length.
            /// </summary>
            public double Side(Vec3 p) => Vec3.Dot(p - sym.Item1, sym.Item2);

            /// <summary>
            /// With the plane through the origin and normal (1,0,0), point (3,0,0) has side 3 and
            /// reflects to (-3,0,0).
            /// </summary>
            public Vec3 Reflect(Vec3 p) => p - sym.Item2 * (2 * Side(p));

            /// <summary>
            /// Rounding to 9 decimals gives points within about 5e-10 of the plane a sign of 0.
            /// </summary>
            public int Sign(int k) => Math.Sign(Math.Round(Side(cage.Points[k]), 9));
        }

        private sealed class MirrorValidator
        {
            public SubDCage cage = null!;

            public ValueTuple<Vec3, Vec3> sym;

            /// <summary>
            /// Rejects indices outside cage.Points; Sign indexes the array without such a check.
            /// </summary>
            public bool Inside(int k) => k >= 0 && k < cage.Points.Length;

            public double Side(Vec3 p) => Vec3.Dot(p - sym.Item1, sym.Item2);

            public int Sign(int k) => Math.Sign(Math.Round(Side(cage.Points[k]), 9));
        }

        private sealed partial class SketchContext
        {
            public SketchPlane plane = null!;
            public Vec3 shift;
        }
    }
}
