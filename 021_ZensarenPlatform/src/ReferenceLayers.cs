/*
 * Reads a product's material layer set from the IFC snapshot its attributes point to, caches it
 * per entity, and uses it to cut the product's solids into one part per layer. Of reads the set
 * through Read and caches it. Split then picks a layer axis (AxisOf) and checks that the solids'
 * extent along that axis matches the set's total thickness (Fit). It builds one slab per layer
 * (Slab) and intersects each part with the slab through an ISolidBooleans service, merging a
 * layer's pieces with Join. SubOf, WholeSub and SubOfPart sort layers or whole products into
 * sub-layers. Text, Real and Enum unwrap the STEP-style values in the snapshot JSON.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Linq;
using System.Runtime.CompilerServices;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Wall layer geometry. An element's solid is divided at its material layer set's
/// interfaces where the solid's extent matches the set's total thickness; otherwise it stays whole.</summary>
public static class ReferenceLayers
{
    /// <summary>True where the entity carries attrs.reference = true.</summary>
    public static bool IsReference(Entity e) => e.Attrs["reference"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>
    /// Attribute holding an explicit three-number layer axis; AxisOf uses it, normalized and marked
    /// exact, whenever its length is nonzero.
    /// </summary>
    public const string AxisKey = "layerAxis";
    /// <summary>
    /// Attribute naming a host class; CategoryOf falls back to that class's category.
    /// </summary>
    public const string PartOfKey = "partOf";
    /// <summary>
    /// Absolute fit tolerance in the solids' length units; Fit accepts the larger of this and 1% of
    /// the extent.
    /// </summary>
    private const double FitTolerance = 0.003;

    /// <summary>
    /// Per-entity cache of Read's result with weak keys. Box wraps the set so that a null result is
    /// cached as well and is not re-read on each call.
    /// </summary>
    private static readonly ConditionalWeakTable<Entity, Box> _sets = new();
    /// <summary>
    /// Factors applied to the set's total thickness in Fit; the extent fits when any scaled total
    /// lands within tolerance.
    /// </summary>
    private static readonly double[] Units = [1, 0.001, 0.01, 0.0254, 0.3048];

    private sealed class Box
    {
        public readonly Set? Value;
        public Box(Set? value) => Value = value;
    }

    /// <summary>The product's material layer set, name/material/thickness, read off its material
    /// snapshot: an IfcMaterialLayerSetUsage with its direction and sense, or a bare
    /// IfcMaterialLayerSet along the class's default direction. Null where the product has none.</summary>
    public static Set? Of(IModelView m, Entity e)
    {
        // Non-reference entities get null without touching the cache.
        if (!IsReference(e)) return null;
        // Read runs only when the entity has no cached Box; later calls return the stored set even
        // if the model view has changed since.
        return _sets.GetValue(e, x => new Box(Read(m, x))).Value;
    }

    private static JsonObject? MaterialSnap(IModelView m, Entity e)
    {
        // The snapshot is found through attrs.ifc.material.record, an id looked up in the model
        // view, whose attrs.snap must be a JSON object.
        var id = (string?)e.Attrs["ifc"]?["material"]?["record"];
        return id != null && m.Get(id)?.Attrs["snap"] is JsonObject s ? s : null;
    }

    /// <summary>
    /// Snapshot nodes carry the STEP type in t and the arguments in a. A usage supplies the layer
    /// set, direction and sense as arguments 0 to 2; a bare set uses the class's default direction
    /// and positive sense.
    /// </summary>
    private static ReferenceLayers.Set? Read(IModelView m, Entity e)
    {
        if (MaterialSnap(m, e) is not { } s) return null;
        var t = (string?)s["t"];
        var a = s["a"] as JsonArray;
        JsonObject? set; string dir; bool neg = false, usage = false;
        if (t == "IFCMATERIALLAYERSETUSAGE")
        {
            set = (a?.ElementAtOrDefault(0) as JsonObject);
            // Direction and sense arrive as enumeration text such as .AXIS2.; a missing or
            // malformed direction falls back to the class default.
            dir = Enum(a?.ElementAtOrDefault(1)) ?? DefaultDirection(e.Class);
            neg = Enum(a?.ElementAtOrDefault(2)) == "NEGATIVE";
            usage = true;
        }
        else if (t == "IFCMATERIALLAYERSET")
        {
            set = s;
            dir = DefaultDirection(e.Class);
        }
        else return null;
        // The layers are the set's first argument; any other shape yields null.
        if ((string?)set?["t"] != "IFCMATERIALLAYERSET" || set["a"]?.AsArray().ElementAtOrDefault(0) is not JsonArray list) return null;
        var layers = new List<(string N, string Mat, double Th, string? Role)> { };
        foreach (var o in list.OfType<JsonObject>())
        {
            // Entries that are not layers, or that have no arguments, are skipped, so layer
            // indices (and the later "layer:N" keys) count only accepted layers.
            if ((string?)o["t"] != "IFCMATERIALLAYER") continue;
            if (o["a"] is not JsonArray p) continue;
            var mat = p.ElementAtOrDefault(0) as JsonObject;
            // The material's argument 0 is its name and argument 2 its category.
            var matName = mat == null ? null : Text(mat["a"]?.AsArray().ElementAtOrDefault(0));
            var matCat = mat == null ? null : Text(mat["a"]?.AsArray().ElementAtOrDefault(2));
            // Argument 1 is the thickness; an unparseable value becomes 0 and a negative value is
            // clamped to 0 below.
            var th = Real(p.ElementAtOrDefault(1)) ?? 0;
            var name = Text(p.ElementAtOrDefault(3));
            // The layer's own category (argument 5) takes precedence over the material's category.
            var cat = Text(p.ElementAtOrDefault(5)) ?? matCat;
            // Name and material fall back on each other; a layer with neither is named "Layer n"
            // (n is its 1-based position) with material "Material".
            layers.Add((name ?? matName ?? $"Layer {layers.Count + 1}", matName ?? name ?? "Material", Math.Max(0, th), cat));
        }
        if (layers.Count == 0) return null;
        var subs = layers.Select(r => SubOf(r.Role, r.Mat, r.N)).ToList();
        // A layer categorised as core or load-bearing is the core; failing that, the thickest
        // "otherLayers" layer, the earliest on a tie.
        var core = layers.FindIndex(r => r.Role != null
            && (r.Role.Equals("Core", StringComparison.OrdinalIgnoreCase) || r.Role.Equals("LoadBearing", StringComparison.OrdinalIgnoreCase)));
        // Example: subs otherLayers, insulation, otherLayers with thicknesses 0.2, 0.1 and 0.2
        // make index 0 the core, because the strict > keeps the first of two equal thicknesses.
        // With no otherLayers layer, core stays -1 and no layer is marked.
        if (core < 0)
        {
            double best = -1;
            for (var i = 0; i < layers.Count; i++)
                if (subs[i] == "otherLayers" && layers[i].Th > best) { best = layers[i].Th; core = i; }
        }
        // The core layer's Sub is replaced by "core"; every other layer keeps its classified
        // sub-layer.
        return new Set(layers.Select((r, i) => new Layer(r.N, r.Mat, r.Th, i == core ? "core" : subs[i], i == core)).ToList(),
            dir, neg, usage);
    }

    /// <summary>Walls lay their layers along AXIS2, every other class along AXIS3.</summary>
    private static string DefaultDirection(string cls) => cls is "IfcWall" or "IfcWallStandardCase" or "IfcCurtainWall" ? "AXIS2" : "AXIS3";

    public sealed record Layer(string Name, string Material, double Thickness, string Sub, bool Core);
    public sealed record Set(IReadOnlyList<Layer> Layers, string Direction, bool Negative, bool Usage);

    /// <summary>The sub-layer of a layer: "finishes", "insulation", "membranes" or "otherLayers",
    /// from its category first, then from its material and name.</summary>
    public static string? SubOf(string? category, string? material, string? name = null)
    {
        // Category matching is trimmed and case-insensitive. Core and load-bearing map to
        // otherLayers here; Read relabels the chosen core afterwards.
        switch (category?.Trim().ToLowerInvariant())
        {
            case "finish" or "finishes" or "finishing": return "finishes";
            case "insulation" or "thermalinsulation" or "acousticinsulation": return "insulation";
            case "membrane" or "airbarrier" or "vapourbarrier" or "waterproofing" or "vaporbarrier": return "membranes";
            case "core" or "loadbearing": return "otherLayers";
        }
        // Materials.IsFinish is asked with throwaway IfcMaterial entities named after the
        // material, then after the layer name.
        if (Materials.IsFinish(new Entity("", "IfcMaterial", material, new JsonObject(), null))
            || (name != null && Materials.IsFinish(new Entity("", "IfcMaterial", name, new JsonObject(), null))))
            return "finishes";
        // The keyword tests run on the folded text of material and name joined by a space. They
        // are checked in order, so a text that matches both a finish keyword and an insulation
        // keyword counts as a finish.
        var n = MaterialLook.Fold((material ?? "") + " " + name);
        if (n.Contains("putz", StringComparison.Ordinal) || n.Contains("fliese", StringComparison.Ordinal)
            || n.Contains("gipsplatte", StringComparison.Ordinal) || n.Contains("gipskarton", StringComparison.Ordinal)
            || n.Contains(" gips", StringComparison.Ordinal)
            || n.Contains("parkett", StringComparison.Ordinal) || n.Contains("anstrich", StringComparison.Ordinal))
            return "finishes";
        if (n.Contains("insulation", StringComparison.Ordinal) || n.Contains("insulat", StringComparison.Ordinal)
            || n.Contains("xps", StringComparison.Ordinal) || n.Contains("eps", StringComparison.Ordinal)
            || n.Contains("wool", StringComparison.Ordinal) || n.Contains("vata", StringComparison.Ordinal)
            || n.Contains("polistiren", StringComparison.Ordinal) || n.Contains("polystyren", StringComparison.Ordinal)
            || n.Contains("pir ", StringComparison.Ordinal) || n.Contains("pur ", StringComparison.Ordinal)
            || n.Contains("izolat", StringComparison.Ordinal) || n.Contains("dammung", StringComparison.Ordinal)
            || n.Contains("daemmung", StringComparison.Ordinal) || n.Contains("isolier", StringComparison.Ordinal))
            return "insulation";
        if (n.Contains("membrane", StringComparison.Ordinal) || n.Contains("membran", StringComparison.Ordinal)
            || n.Contains("foil", StringComparison.Ordinal) || n.Contains("folie", StringComparison.Ordinal)
            || n.Contains("barrier", StringComparison.Ordinal) || n.Contains("bariera", StringComparison.Ordinal)
            || n.Contains("hidroizol", StringComparison.Ordinal) || n.Contains("waterproof", StringComparison.Ordinal)
            || n.Contains("bitum", StringComparison.Ordinal) || n.Contains("abdichtung", StringComparison.Ordinal)
            || n.Contains("dampfbremse", StringComparison.Ordinal))
            return "membranes";
        // Anything unmatched becomes otherLayers, which makes it a core candidate in Read.
        return "otherLayers";
    }

    /// <summary>The sub-layer of a product whose whole material is of one kind: "finishes",
    /// "insulation" or "membranes"; null otherwise.</summary>
    public static string? WholeSub(IModelView m, Entity e)
    {
        // Only reference entities that have a material snapshot are classified.
        if (!IsReference(e) || MaterialSnap(m, e) is not { } s) return null;
        var t = (string?)s["t"]; var a = s["a"] as JsonArray; string? sub = null;
        switch (t)
        {
            case "IFCMATERIAL":
                // For a single material, argument 2 is the category and argument 0 the name.
                sub = SubOf(Text(a?.ElementAtOrDefault(2)), Text(a?.ElementAtOrDefault(0)) ?? "");
                break;
            case "IFCMATERIALLAYERSETUSAGE" or "IFCMATERIALLAYERSET":
                var set = Of(m, e);
                // Only a one-layer set counts. Read has overwritten the Sub of a core layer, so
                // such a layer is reclassified from its material and name alone.
                sub = set?.Layers is { Count: 1 } ones
                    ? ones[0].Sub == "core" ? SubOf(null, ones[0].Material, ones[0].Name) : ones[0].Sub
                    : null;
                break;
            case "IFCMATERIALCONSTITUENTSET":
                // Constituents are argument 2. For each one, the category is the constituent's
                // argument 4, else its material's argument 2; the material name is the material's
                // argument 0, and the constituent name is argument 0.
                var c = a?.ElementAtOrDefault(2) as JsonArray;
                var cc = c?.OfType<JsonObject>().Select(x =>
                {
                    var xa = x["a"] as JsonArray;
                    var mat = xa?.ElementAtOrDefault(2) as JsonObject;
                    var ma = mat?["a"]?.AsArray();
                    return SubOf(Text(xa?.ElementAtOrDefault(4)) ?? Text(ma?.ElementAtOrDefault(2)),
                        Text(ma?.ElementAtOrDefault(0)) ?? "", Text(xa?.ElementAtOrDefault(0)));
                }).Distinct().ToList();
                // A sub-layer is taken only when every constituent classifies the same way.
                if (cc is { Count: 1 }) sub = cc[0];
                break;
            case "IFCMATERIALLIST":
                // The materials of a list are its argument 0, under the same one-kind rule.
                var l = a?.ElementAtOrDefault(0) as JsonArray;
                var ll = l?.OfType<JsonObject>().Select(x => { var xa = x["a"] as JsonArray; return SubOf(Text(xa?.ElementAtOrDefault(2)), Text(xa?.ElementAtOrDefault(0)) ?? "", null); }).Distinct().ToList();
                if (ll is { Count: 1 }) sub = ll[0];
                break;
        }
        // otherLayers and unhandled snapshot types give null.
        return sub is "finishes" or "insulation" or "membranes" ? sub : null;
    }

    /// <summary>The drawing category of the entity's class, else of the class it is part of.</summary>
    public static string? CategoryOf(Entity e)
    {
        if (LineStyles.CategoryOf(e.Class) is { } c) return c;
        if (e.Str(PartOfKey) is not { } host) return null;
        return LineStyles.CategoryOf(host);
    }

    /// <summary>The sub-layer of the part keyed "layer:N", from the product's layer set.</summary>
    public static string? SubOfPart(IModelView m, Entity e, string partKey) =>
        partKey.StartsWith("layer:", StringComparison.Ordinal)
        && int.TryParse(partKey.AsSpan(6), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var i)
        && Of(m, e) is { } s && i >= 0 && i < s.Layers.Count ? s.Layers[i].Sub : null;

    /// <summary>
    /// Picks the layer normal: the layerAxis attribute, else vertical for AXIS3, else for AXIS2 the
    /// plan direction of the vertices. footprint = true skips the first two checks. Exact is false
    /// only for the plan estimate.
    /// </summary>
    private static (Vec3 Norm, bool Exact)? AxisOf(Entity e, ReferenceLayers.Set set, IReadOnlyList<GeometryPart> parts, bool footprint = false)
    {
        if (!footprint && e.Attrs[AxisKey] is JsonArray a && a.Count == 3
            && new Vec3(Json.Number(a[0]) ?? 0, Json.Number(a[1]) ?? 0, Json.Number(a[2]) ?? 0) is var v && v.Length > 1e-9) return (v.Normalized(), true);
        if (!footprint && set.Direction == "AXIS3") return (new Vec3(0, 0, 1), true);
        // A horizontal layer axis is taken from the principal direction of the footprint's vertices.
        if (set.Direction != "AXIS2") return null;
        // Covariance of the vertices' X and Y about their centroid; Z is ignored, and fewer than
        // three vertices give no axis.
        double sxx = 0, sxy = 0, syy = 0, cx = 0, cy = 0; var n = 0;
        foreach (var pt in parts)
            foreach (var q in pt.Solid.Vertices) { cx += q.X; cy += q.Y; n++; }
        if (n < 3) return null;
        cx /= n; cy /= n;
        foreach (var pt in parts)
            foreach (var q in pt.Solid.Vertices) { var dx = q.X - cx; var dy = q.Y - cy; sxx += dx * dx; sxy += dx * dy; syy += dy * dy; }
        // th is the angle of the widest spread, and the returned normal is that angle turned 90°
        // in plan. Example: vertices spread along X give sxy = 0 and sxx > syy, so th = 0 and the
        // normal is (0, 1, 0).
        var th = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
        return (new Vec3(-Math.Sin(th), Math.Cos(th), 0), false);
    }

    /// <summary>Divides the parts into one part per layer of the product's layer set, where the
    /// solids' extent along the layer axis matches the set's total thickness; otherwise the parts
    /// are returned unchanged.</summary>
    public static IReadOnlyList<GeometryPart> Split(IModelView m, Entity e, IReadOnlyList<GeometryPart> parts, IServices? services)
    {
        // At least two layers are needed. A part that has a mesh but no solid stops the split,
        // since only solids can be cut.
        if (parts.Count == 0 || Of(m, e) is not { Layers.Count: >= 2 } set
            || parts.Any(p => !p.HasSolid && p.Mesh is not null)) return parts;
        // Without a solid-boolean service the parts are returned unchanged.
        var bool_ = services?.Get<ISolidBooleans>(); if (bool_ is not { }) return parts;
        if (AxisOf(e, set, parts) is not (var axis, var exact)) return parts;
        // An inexact axis is only trusted for a symmetric set.
        if (!exact && !Symmetric(set)) return parts;
        // Where the axis does not fit, the footprint's axis is tried instead.
        var fit = Fit(parts, axis, set);
        // The retry applies only to AXIS2 sets. It is taken when the plan axis is within about 72°
        // of the first axis (|cos| > 0.3) or when the set is symmetric. The new axis's sign
        // follows the first axis so the layer order is kept.
        if (fit is null && set.Direction == "AXIS2"
            && AxisOf(e, set with { Direction = "AXIS2" }, parts, true) is (var fAxis, _)
            && (Math.Abs(Vec3.Dot(fAxis, axis)) > 0.3 || Symmetric(set)))
        {
            axis = Vec3.Dot(fAxis, axis) < 0 ? fAxis * -1 : fAxis;
            fit = Fit(parts, axis, set);
        }
        if (fit is not (var lo, var hi, var boxLo, var boxHi)) return parts;
        var ext = hi - lo;
        var total = set.Layers.Sum(l => l.Thickness);
        // scale maps set thickness onto model length so the layers fill lo to hi exactly. Example:
        // layers 0.1, 0.2 and 0.1 (total 0.4) over an extent of 400 give scale 1000 and bounds at
        // lo+0..100, 100..300 and 300..400.
        var scale = ext / total;
        var bounds = new List<(int I, double A, double B)>();
        var acc = 0.0;
        for (var i = 0; i < set.Layers.Count; i++)
        {
            var th = set.Layers[i].Thickness * scale;
            // A negative sense stacks layers down from hi instead of up from lo. Zero-thickness
            // layers get no bounds but keep their index, so the layer:N keys stay aligned with the
            // set.
            if (th > 1e-6) bounds.Add(set.Negative ? (i, hi - acc - th, hi - acc) : (i, lo + acc, lo + acc + th));
            acc += th;
        }
        // Fewer than two layers with thickness means there is nothing to divide.
        if (bounds.Count < 2) return parts;
        // Sideways reach is the bounding-box diagonal plus 1, so every slab extends past every
        // vertex.
        var reach = (boxHi - boxLo).Length + 1;
        var mid = (boxLo + boxHi) * 0.5;
        var outs = new List<GeometryPart>();
        foreach (var (idx, a, b) in bounds)
        {
            var layer = set.Layers[idx];
            // The outermost slabs reach past the solid so its outer faces are not cut.
            var s0 = Math.Abs(a - lo) < 1e-7 ? a - 1 : a;
            var s1 = Math.Abs(b - hi) < 1e-7 ? b + 1 : b;
            var slab = Slab(axis, mid, s0, s1, reach);
            var pieces = new List<Solid>();
            foreach (var pt in parts)
            {
                Solid? r;
                // A boolean failure abandons the whole split rather than returning some of the
                // layers.
                try { r = bool_.Intersection(pt.Solid, slab, $"layer:{idx}"); }
                catch (Exception) { return parts; }
                if (r is { Faces.Length: > 0 }) pieces.Add(r);
            }
            // A layer that leaves no material is skipped, so the output can lack some indices.
            if (pieces.Count == 0) continue;
            var solid = pieces.Count == 1 ? pieces[0] : Join(pieces);
            // The layer material's default colour is used unless it equals the one value compared
            // here, in which case the first part's colour is kept.
            outs.Add(new GeometryPart(layer.Name, Materials.DefaultColor(layer.Material) is var c && c != "#c9ced6" ? c : parts[0].Color,
                solid, layer.Material, $"layer:{idx}"));
        }
        // Fewer than two produced layers means no split.
        return outs.Count >= 2 ? outs : parts;
    }

    /// <summary>
    /// Projects every vertex onto the axis to get lo and hi. It also gathers the axis-aligned
    /// bounds that size the slabs.
    /// </summary>
    private static (double Lo, double Hi, Vec3 Min, Vec3 Max)? Fit(IReadOnlyList<GeometryPart> parts, Vec3 axis, ReferenceLayers.Set set)
    {
        var lo = double.MaxValue; var hi = double.MinValue;
        var mn = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue);
        var mx = new Vec3(double.MinValue, double.MinValue, double.MinValue);
        foreach (var pt in parts)
            foreach (var v in pt.Solid.Vertices)
            {
                var a = Vec3.Dot(v, axis);
                lo = Math.Min(lo, a); hi = Math.Max(hi, a);
                mn = new Vec3(Math.Min(mn.X, v.X), Math.Min(mn.Y, v.Y), Math.Min(mn.Z, v.Z));
                mx = new Vec3(Math.Max(mx.X, v.X), Math.Max(mx.Y, v.Y), Math.Max(mx.Z, v.Z));
            }
        // The extent must match the set's total thickness in one of the known units.
        var extent = hi - lo;
        var total = set.Layers.Sum(l => l.Thickness);
        // Example: a total of 300 against an extent of 0.3 fits through the factor 0.001 (300 ×
        // 0.001 = 0.3), with a tolerance of max(0.003, 0.003).
        if (extent <= 1e-4 || total <= 0 || Units.Min(u => Math.Abs(total * u - extent)) > Math.Max(FitTolerance, extent * 0.01)) return null;
        return (lo, hi, mn, mx);
    }

    /// <summary>True where the set reads the same from both sides, thickness and sub-layer.</summary>
    private static bool Symmetric(ReferenceLayers.Set s)
    {
        var l = s.Layers;
        // Layers are compared in pairs from both ends; the middle layer of an odd count is never
        // compared.
        for (int i = 0, j = l.Count - 1; i < j; i++, j--)
            if (Math.Abs(l[i].Thickness - l[j].Thickness) > 1e-9 || l[i].Sub != l[j].Sub) return false;
        return true;
    }

    /// <summary>A box between two planes normal to the axis at a and b, reaching out by reach
    /// on either side.</summary>
    private static Solid Slab(Vec3 axis, Vec3 centre, double a, double b, double reach)
    {
        // u is built from world Z unless the axis is nearly vertical (|Z| ≥ 0.9), in which case
        // world X is used, so the cross product never nears zero.
        var u = Vec3.Cross(axis, Math.Abs(axis.Z) < 0.9 ? new Vec3(0, 0, 1) : new Vec3(1, 0, 0)).Normalized();
        var v = Vec3.Cross(axis, u).Normalized();
        // c0 is the centre with its axial part removed, so P(h, …) sits at axial coordinate h
        // exactly, matching Fit's dot-product lo and hi for a unit axis.
        var c0 = centre - axis * Vec3.Dot(centre, axis);
        Vec3 P(double h, double su, double sv) => c0 + axis * h + u * (su * reach) + v * (sv * reach);
        // Vertices 0 to 3 form the face at a and 4 to 7 the face at b; the other four quads join
        // them side by side.
        int[][] faces = [[0, 3, 2, 1], [4, 5, 6, 7], [0, 1, 5, 4], [1, 2, 6, 5], [2, 3, 7, 6], [3, 0, 4, 7]];
        return SolidBuilder.Make([P(a, -1, -1), P(a, 1, -1), P(a, 1, 1), P(a, -1, 1),
                                  P(b, -1, -1), P(b, 1, -1), P(b, 1, 1), P(b, -1, 1)],
            faces.Select(f => new FaceInput(f, null, null, null)), null, 1e-6);
    }

    /// <summary>One solid holding all the pieces' vertices and faces.</summary>
    private static Solid Join(List<Solid> pieces)
    {
        // Each piece's face indices are shifted by the number of vertices already gathered.
        // Vertices are not merged, so the result holds separate shells.
        var pts = new List<Vec3>(); var faces = new List<Face>();
        foreach (var s in pieces)
        {
            var off = pts.Count; pts.AddRange(s.Vertices);
            foreach (var f in s.Faces)
                faces.Add(f with { Outer = f.Outer.Select(i => i + off).ToArray(),
                    Holes = f.Holes.Select(h => h.Select(i => i + off).ToArray()).ToArray() });
        }
        return new Solid(pts.ToArray(), faces.ToArray(), null);
    }

    /// <summary>
    /// Accepts STEP enumeration text .X. and returns X in upper case; anything else, including
    /// "..", gives null.
    /// </summary>
    private static string? Enum(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 2 && s[0] == '.' && s[^1] == '.'
        ? s[1..^1].ToUpperInvariant() : null;

    private static string? Text(JsonNode? n)
    {
        if (n is not JsonValue v || !v.TryGetValue<string>(out var s)) return null;
        s = s.Trim();
        // A typed wrapper such as IFCLABEL('x') is unwrapped to its argument first.
        if (s.StartsWith("IFC", StringComparison.Ordinal) && s.IndexOf('(') is var p and > 0 && s.EndsWith(')')) s = s[(p + 1)..^1];
        // Only quoted text yields a value. Doubled quotes become single quotes and StepText.Decode
        // handles the rest; an empty result becomes null.
        return s.Length >= 2 && s[0] == '\'' && s[^1] == '\''
            ? StepText.Decode(s[1..^1].Replace("''", "'")) is var d && d.Length > 0 ? d : null
            : null;
    }

    private static double? Real(JsonNode? n)
    {
        // Non-string JSON values are read by Json.Number.
        if (n is not JsonValue v || !v.TryGetValue<string>(out var s)) return Json.Number(n);
        s = s.Trim();
        // A wrapped measure such as IFCLENGTHMEASURE(0.2) is unwrapped before a culture-invariant
        // parse.
        if (s.IndexOf('(') is var p and > 0 && s.EndsWith(')')) s = s[(p + 1)..^1];
        return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
    }
}
