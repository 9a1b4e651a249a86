/*
 * Finds extruded prisms inside faceted solids, summarises a product's geometric items and profiles
 * as JSON, and groups products whose bodies can come from one shared definition. PrismsOfSolid
 * turns vertex indices into point lists and hands them to PrismsOfFaces, which looks for pairs of
 * opposite parallel caps joined only by walls square to them. Describe walks a product's body
 * representations and recurses through DescribeItem and DescribeProfile, scaling lengths by _len
 * and angles by _angle. SharedKey relies on KeyOf and on the _uses table that CountUses fills
 * lazily, and Warm builds that table ahead of time.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Ifc;

/// <summary>An IFC file's building elements: project-coordinate prisms (each with its source colour)
/// for the model pane and 2-D plan markup for the drawing pane, from the same geometry walk.</summary>
public sealed partial class IfcModel
{
    /// <summary>
    /// Each face's outer loop and holes index into s.Vertices, and prisms found this way are never
    /// marked clipped.
    /// </summary>
    public static IReadOnlyList<ShapePrism> PrismsOfSolid(Solid s) => PrismsOfFaces(
        s.Faces.Select(f => new PolyFace(f.Outer.Select(i => s.Vertices[i]).ToList(),
            f.Holes.Select(h => h.Select(i => s.Vertices[i]).ToList()).ToList())).ToList(), false);

    private static List<ShapePrism> PrismsOfFaces(List<PolyFace> faces, bool clipped)
    {
        var prisms = new List<ShapePrism>();
        // Two caps and three walls make at least five faces, so fewer cannot be a prism; the check
        // repeats after cleaning because degenerate loops are dropped.
        if (faces.Count < 5) return prisms;
        // Holes left with fewer than three points are discarded, and a face whose outer loop falls
        // under three points is dropped entirely.
        faces = faces.Select(f => new PolyFace(Clean(f.Outer, 2e-4), f.Holes.Select(h => Clean(h, 2e-4)).Where(h => h.Count >= 3).ToList())).Where(f => f.Outer.Count >= 3).ToList();
        if (faces.Count < 5) return prisms;
        var normals = faces.Select(f => Newell(f.Outer)).ToList();
        // Scale is the largest distance of any outer vertex from the first one, so tol grows with
        // model size: scale 2000 gives 0.002, while a 10-unit part keeps the 5e-4 floor.
        double scale = 0; var origin = faces[0].Outer[0];
        foreach (var f in faces) foreach (var v in f.Outer) scale = Math.Max(scale, (v - origin).Length);
        double tol = Math.Max(5e-4, scale * 1e-6);
        for (int i = 0; i < faces.Count; i++)
        {
            var n = normals[i];
            // A zero-length normal marks a degenerate face, which cannot be a cap.
            if (n.Length == 0) continue;
            // a face is a cap only when every other face is opposite or square to it
            bool cap = true;
            for (int j = 0; j < faces.Count && cap; j++)
                if (j != i && normals[j].Length != 0)
                {
                    double align = Vec3.Dot(normals[j], n);
                    // Same direction means a dot above 0.9999, and square means within 0.001 of
                    // zero; a chamfer at dot 0.5 disqualifies the face.
                    if (align > 1 - 1e-4 || align >= -(1 - 1e-4) && Math.Abs(align) > .001) cap = false;
                }
            if (!cap) continue;
            for (int j = i + 1; j < faces.Count; j++)
            {
            // Only faces pointing opposite the cap, with a dot below -0.9999, can close it; the
            // loop starts after i, so each pair is tried once, from its lower index.
            if (normals[j].Length == 0 || Vec3.Dot(n, normals[j]) > -(1 - 1e-4)) continue;
            // Gap is the signed distance along n from the cap's plane to the opposite face's
            // plane; near zero means the two are coplanar.
            double gap = Vec3.Dot(n, faces[j].Outer[0] - faces[i].Outer[0]);
            if (Math.Abs(gap) <= tol) continue;
            var sweep = n * gap;
            // every side wall must lie between them
            bool solid = true;
            bool truncationCap = false;
            for (int k = 0; k < faces.Count && solid; k++)
                if (k != i && k != j)
                {
                    double a = Vec3.Dot(normals[k], n);
                    // An opposite-facing face lying on the far plane counts as part of a split far
                    // end rather than a blocker.
                    if (a < -(1 - 1e-4) && Math.Abs(Vec3.Dot(n, faces[k].Outer[0] - faces[j].Outer[0])) <= tol)
                        truncationCap = true;
                    else if (a < -(1 - 1e-4) || a > 1 - 1e-4 || Math.Abs(a) > .001)
                    { solid = false; break; }
                    // Every wall vertex must sit on one of the two cap planes, so a wall that
                    // stops partway breaks the prism.
                    foreach (var v in faces[k].Outer)
                    {
                        double d = Vec3.Dot(n, v - faces[i].Outer[0]);
                        if (Math.Abs(d) > tol && Math.Abs(d - gap) > tol) { solid = false; break; }
                    }
                }
            if (!solid) continue;
            // Without a split far end, both caps need the same number of outer vertices and of
            // holes.
            if (!truncationCap) { if (faces[i].Outer.Count != faces[j].Outer.Count) continue; if (faces[i].Holes.Count != faces[j].Holes.Count) continue; }
            // With a split far end, the opposite outline gathers the outer vertices of every
            // opposite-facing face.
            var opposite = truncationCap ? faces.Where((f, x) => x != i && Vec3.Dot(normals[x], n) < -(1 - 1e-4)).SelectMany(f => f.Outer).ToList() : faces[j].Outer;
            // Each cap vertex moved by the sweep must land within tol of some vertex of the
            // opposite outline.
            if (!faces[i].Outer.All(v => opposite.Any(o => (v + sweep - o).Length <= tol))) continue;
            // Without a split far end, a downward sweep is flipped so it points up: sweep (0,0,-3)
            // makes face j the base with normal (0,0,3).
            var (found, normal) = sweep.Z < -1e-9 && !truncationCap ? (faces[j], -sweep) : (faces[i], sweep);
            prisms.Add(new ShapePrism([.. found.Outer], [.. found.Holes.Select(hole => (IReadOnlyList<Vec3>)[.. hole])], normal, clipped, "brep"));
            // At most one prism is taken per cap face.
            break;
            }
        }
        return prisms;
    }

    /// <summary>
    /// Types missing from ItemNames fall back to ClassName.
    /// </summary>
    private static string ItemName(string upper) => ItemNames.TryGetValue(upper, out var n) ? n : ClassName(upper);

    // The geometric items a product is made of.
    public JsonArray Describe(int product)
    {
        var items = new JsonArray();
        var shape = File.Entities.GetValueOrDefault(product);
        if (shape == null) return items;
        // The budget caps the reply at 12 items across all representations.
        int budget = 12;
        foreach (var rep in Items(File.Get(shape[6])?[2]))
        {
            // Representations without a string identifier are skipped here, unlike in BodyItems.
            if (rep[1] is not string id || NotBody.Contains(id.ToUpperInvariant())) continue;
            foreach (var item in Items(rep[3]))
            {
                if (budget-- <= 0) { break; }
                items.Add(DescribeItem(item, 0));
            }
        }
        return items;
    }

    private JsonObject DescribeItem(StepEntity item, int depth)
    {
        double Round(double v) => Math.Round(v, 3);
        var node = new JsonObject { ["type"] = ItemName(item.Type) };
        // Past depth 4 only the type is reported, bounding recursion through nested boolean and
        // mapped items.
        if (depth > 4) return node;
        switch (item.Type)
        {
            case "IFCEXTRUDEDAREASOLID":
            case "IFCEXTRUDEDAREASOLIDTAPERED":
                if (File.Get(item[0]) is { } p) { node["profile"] = DescribeProfile(p); }
                // A raw depth of 2500 with _len of 0.001 reports 2.5.
                node["depth"] = Round(Num(item[3]) * _len);
                // A missing extrusion direction is reported as +Z.
                var d = Direction(item[2]) ?? new Vec3(0, 0, 1);
                node["direction"] = new JsonArray(Round(d.X), Round(d.Y), Round(d.Z));
                break;
            case "IFCFACETEDBREP":
            case "IFCFACETEDBREPWITHVOIDS":
            case "IFCADVANCEDBREP":
                // Faces are counted on the outer shell only; voids are not included.
                node["faces"] = Items(File.Get(item[0])?[0]).Count;
                break;
            case "IFCPOLYGONALFACESET":
                node["faces"] = Items(item[2]).Count;
                break;
            case "IFCTRIANGULATEDFACESET":
                node["triangles"] = item[3] is List<object> faces ? faces.Count : 0;
                break;
            case "IFCBOOLEANRESULT":
            case "IFCBOOLEANCLIPPINGRESULT":
                // An operator that is not an enum is reported as DIFFERENCE.
                node["operator"] = (item[0] as StepEnum)?.Value ?? "DIFFERENCE";
                if (File.Get(item[1]) is { } first) { node["first"] = DescribeItem(first, depth + 1); }
                if (File.Get(item[2]) is not { } second) break;
                node["second"] = DescribeItem(second, depth + 1);
                break;
            case "IFCMAPPEDITEM":
                var map = File.Get(item[0]);
                var mapped = new JsonArray();
                // At most six items of the mapped representation are described.
                foreach (var child in Items(File.Get(map?[1])?[3]).Take(6)) { mapped.Add(DescribeItem(child, depth + 1)); }
                node["items"] = mapped;
                break;
            case "IFCHALFSPACESOLID":
            case "IFCBOXEDHALFSPACE":
            case "IFCPOLYGONALBOUNDEDHALFSPACE":
                // Only an explicit F flag reports false; a missing flag reports true.
                node["agrees"] = (item[1] as StepEnum)?.Value != "F";
                break;
            case "IFCSWEPTDISKSOLID":
                node["radius"] = Round(Num(item[1]) * _len);
                break;
            case "IFCREVOLVEDAREASOLID":
                if (File.Get(item[0]) is { } p2) { node["profile"] = DescribeProfile(p2); }
                // Raw angle times _angle gives radians, converted to degrees: 90 with _angle of
                // π/180 reports 90.
                node["angle"] = Round(Num(item[3]) * _angle * 180 / Math.PI);
                break;
        }
        return node;
    }

    private JsonObject DescribeProfile(StepEntity p)
    {
        // Reads argument i, scales it by _len and rounds it to three decimals.
        double L(int i) => Math.Round(Num(p[i]) * _len, 3);
        var node = new JsonObject { ["type"] = ItemName(p.Type) };
        switch (p.Type)
        {
            case "IFCRECTANGLEPROFILEDEF":
            case "IFCROUNDEDRECTANGLEPROFILEDEF":
            case "IFCRECTANGLEHOLLOWPROFILEDEF":
                node["x"] = L(3);
                node["y"] = L(4);
                // Only the hollow rectangle reports a wall thickness.
                if (!p.Type.Contains("HOLLOW")) { break; }
                node["wall"] = L(5);
                break;
            case "IFCCIRCLEPROFILEDEF":
            case "IFCCIRCLEHOLLOWPROFILEDEF":
                node["radius"] = L(3);
                break;
            case "IFCELLIPSEPROFILEDEF":
                node["x"] = L(3);
                node["y"] = L(4);
                break;
            case "IFCISHAPEPROFILEDEF":
                node["width"] = L(3);
                node["depth"] = L(4);
                node["web"] = L(5);
                node["flange"] = L(6);
                break;
            case "IFCTSHAPEPROFILEDEF":
            case "IFCUSHAPEPROFILEDEF":
                node["depth"] = L(3);
                node["width"] = L(4);
                node["web"] = L(5);
                node["flange"] = L(6);
                break;
            case "IFCLSHAPEPROFILEDEF":
                node["depth"] = L(3);
                // A missing width falls back to depth, describing an equal-legged angle.
                node["width"] = p[4] == null ? L(3) : L(4);
                node["thickness"] = L(5);
                break;
            case "IFCARBITRARYCLOSEDPROFILEDEF":
                node["points"] = Curve(File.Get(p[2])).Count;
                break;
            case "IFCARBITRARYPROFILEDEFWITHVOIDS":
                node["points"] = Curve(File.Get(p[2])).Count;
                node["holes"] = Items(p[3]).Count;
                break;
            case "IFCCOMPOSITEPROFILEDEF":
                node["profiles"] = Items(p[2]).Count;
                break;
        }
        return node;
    }

    // A body key that several products share, with its placement; null when unshared, opened or mirrored.
    public (string Key, Affine3 Place)? SharedKey(int product)
    {
        var e = File.Entities.GetValueOrDefault(product);
        // Products with openings are never shared, and arguments 5 and 6 must exist to be read.
        if (e == null || e.Args.Count < 7 || _openings.ContainsKey(product)) return null;
        if (KeyOf(e) is not { } key) return null;
        _uses ??= CountUses();
        // A key used by fewer than two products gives nothing to share.
        if (_uses.GetValueOrDefault(key.Key) < 2) return null;
        // A mirrored copy would need the opposite winding.
        var s = key.Place.X; var t = key.Place.Y; var n = key.Place.Z;
        var x = t;
        // The triple product is the sign of the placement's determinant; a flat or mirrored
        // placement gives zero or less and is rejected.
        if (Vec3.Dot(Vec3.Cross(s, x), n) <= 0) return null;
        return key;
    }

    private (string Key, Affine3 Place)? KeyOf(StepEntity e)
    {
        // There are three kinds of key: one mapped item, several mapped items, or the shape entity
        // itself.
        if (File.Get(e[6]) is not { Type: "IFCPRODUCTDEFINITIONSHAPE" } shape) return null;
        var complete = BodyItems(shape).ToList();
        if (complete.Count == 0) return null;
        var place = Placement(e[5]);
        // The key joins the mapping source with the item's colour, and the placement chains the
        // product's placement, the item's transform operator and the mapping origin.
        if (complete is [{ Type: "IFCMAPPEDITEM" } item] && File.Get(item[0]) is { } map)
            return ($"map:{map.Id}:{_colours.GetValueOrDefault(item.Id)}",
                place.Then(Operator(File.Get(item[1]))).Then(Axis2(map[0])));
        if (complete.Count > 1 && complete.All(i => i.Type == "IFCMAPPEDITEM" && File.Get(i[0]) != null))
        {
            // Each transform is expressed relative to the inverse of the first, so products that
            // differ only in overall placement get the same key; the first must be invertible and
            // all must be right-handed.
            var transforms = complete.Select(i => Operator(File.Get(i[1])).Then(Axis2(File.Get(i[0])![0]))).ToList();
            if (Inverse(transforms[0]) is { } anchor && transforms.All(x => Vec3.Dot(Vec3.Cross(x.X, x.Y), x.Z) > 0))
                return ("maps:" + string.Join("|", complete.Select((item, k) =>
                    $"{File.Get(item[0])!.Id};{_colours.GetValueOrDefault(item.Id)};{Numbers(anchor.Then(transforms[k]))}")),
                    place.Then(transforms[0]));
        }
        // Any other body, including mixed or unresolved mapped items, is keyed by its shape entity
        // with the product's placement.
        return ($"shape:{shape.Id}", place);
    }

    private static Affine3? Inverse(Affine3 a)
    {
        // Only rotation times uniform scale is accepted: all three axes must share squared length
        // d and be mutually square within 1e-6·d.
        double d = Vec3.Dot(a.X, a.X);
        if (d < 1e-24 || Math.Abs(Vec3.Dot(a.Y, a.Y) - d) > 1e-6 * d || Math.Abs(Vec3.Dot(a.Z, a.Z) - d) > 1e-6 * d ||
            Math.Abs(Vec3.Dot(a.X, a.Y)) > 1e-6 * d || Math.Abs(Vec3.Dot(a.Y, a.Z)) > 1e-6 * d || Math.Abs(Vec3.Dot(a.X, a.Z)) > 1e-6 * d) return null;
        // The inverse linear part is the transpose divided by d, so axes of length 2 (d = 4)
        // invert to scale 1/2; the origin is that part applied to O, negated.
        var inv = 1 / d;
        return new Affine3(new(a.X.X * inv, a.Y.X * inv, a.Z.X * inv), new(a.X.Y * inv, a.Y.Y * inv, a.Z.Y * inv),
            new(a.X.Z * inv, a.Y.Z * inv, a.Z.Z * inv), Vec3.Zero) { O = new Affine3(new(a.X.X * inv, a.Y.X * inv, a.Z.X * inv),
                new(a.X.Y * inv, a.Y.Y * inv, a.Z.Y * inv), new(a.X.Z * inv, a.Y.Z * inv, a.Z.Z * inv), Vec3.Zero).Dir(a.O) * -1 };
    }
    /// <summary>
    /// Writes 12 numbers, X, Y, Z then O, at eight significant digits in invariant culture; values
    /// under 1e-9 become 0, so tiny noise or -0 cannot split a key.
    /// </summary>
    private static string Numbers(Affine3 x) => string.Join(",", new[] { x.X, x.Y, x.Z, x.O }.SelectMany(v => new[] { v.X, v.Y, v.Z })
        .Select(v => Math.Abs(v) < 1e-9 ? "0" : v.ToString("G8", CultureInfo.InvariantCulture)));
    /// <summary>
    /// Reads back the layout Numbers writes; fewer than 12 values throws.
    /// </summary>
    private static Affine3 ParseXf(string text)
    {
        var n = text.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        return new Affine3(new(n[0], n[1], n[2]), new(n[3], n[4], n[5]), new(n[6], n[7], n[8]), new(n[9], n[10], n[11]));
    }
    private Dictionary<string, int> CountUses()
    {
        var counts = new Dictionary<string, int>();
        // A product is counted when it has at least 7 arguments, a 22-character identifier (the
        // IFC GlobalId length) and a product definition shape.
        foreach (var e in File.Rooted)
            if (e.Args.Count >= 7 && e[0] is string id && id.Length == 22 && File.Get(e[6]) is { Type: "IFCPRODUCTDEFINITIONSHAPE" }
                && KeyOf(e) is { } key)
                counts[key.Key] = counts.GetValueOrDefault(key.Key) + 1;
        return counts;
    }
    private IEnumerable<StepEntity> BodyItems(StepEntity shape)
    {
        // Unlike Describe, representations with no string identifier are treated as body here.
        foreach (var rep in Items(shape[2]))
            if (rep[1] is not string id || !NotBody.Contains(id.ToUpperInvariant()))
                foreach (var item in Items(rep[3])) yield return item;
    }
    public void Warm()
    {
        // Results are discarded; these calls run so that their side effects, such as _uses being
        // set, happen now rather than on first use.
        foreach (var placement in File.OfType("IFCLOCALPLACEMENT"))
            Placement(new StepRef(placement.Id));
        foreach (var product in Products)
            Placement(File.Entities[product.Id][5]);
        _uses ??= CountUses();
        Styles2d();
        TypeOf(0);
    }
}
