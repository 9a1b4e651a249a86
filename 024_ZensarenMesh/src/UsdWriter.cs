/*
 * Writes a MeshScene as a USD layer, either as USDA text or packed with its texture maps into a
 * USDZ zip. Text walks the scene once. It writes a stage header, then a root Xform carrying the
 * scene offset, then a Materials scope with one Material per scene material and an optional edge
 * material. Last come building, group and element Xforms whose meshes and curves bind to those
 * materials by path. MapFiles names every texture file, and the layer's asset paths and the zip's
 * entry names both come from it, so they agree. Identifier and the Names helper make unique ASCII
 * prim names, and Package writes the store-only, 64-byte-aligned zip.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Zensaren.Platform;

namespace Zensaren.Mesh;

/// <summary>
/// Universal Scene Description: the interchange format Apple's AR Quick Look, Pixar's tools
/// and NVIDIA's Omniverse all read. Two forms from the one scene: USDA, text, for reading
/// the generated model without a viewer; USDZ, a zero-compression zip of the same layer
/// with its maps alongside, which is what Quick Look opens.
///
/// The hierarchy maps onto the IFC spatial structure — Xform for each group and element,
/// sub-meshes as children, material bindings via relationship targets. Metres per unit
/// and Z-up are declared outright rather than left to the defaults, and
/// <c>float3[] extent</c> is written per mesh.
/// </summary>
public static partial class UsdWriter
{
    /// <summary>
    /// The text layer goes into the package first, ahead of any texture, which is where USDZ
    /// readers look for the root layer.
    /// </summary>
    public const string LayerName = "model.usda";

    /// <summary>
    /// Encoding.UTF8.GetBytes emits no byte-order mark, so the bytes begin directly with the "#usda
    /// 1.0" header.
    /// </summary>
    public static byte[] Usda(MeshScene scene) => Encoding.UTF8.GetBytes(Text(scene));

    public static byte[] Usdz(MeshScene scene)
    {
        var entries = new List<(string Name, byte[] Data)> { (LayerName, Usda(scene)) };
        // Text references only the colour, normal, roughness and ao maps, and bump maps are left
        // out of the package. Any other tag is still packed under its MapFiles name.
        entries.AddRange(MapFiles(scene).Where(t => t.Tag != "bump")
            .Select(t => (t.File, t.Texture.Bytes)));
        return Package(entries);
    }

    /// <summary>
    /// A filtered view of MapFiles, so the colour file names match the packed entries exactly. Text
    /// turns it into a dictionary keyed by material index.
    /// </summary>
    public static List<(int Material, string File, MeshTexture Texture)> TextureFiles(MeshScene scene) =>
        MapFiles(scene).Where(x => x.Tag == "color").Select(x => (x.Material, x.File, x.Texture)).ToList();

    /// <summary>
    /// The material index keeps names distinct even when two material names reduce to the same
    /// identifier. For example, a JPEG colour map on material 3 named "Brick Wall" becomes
    /// textures/Brick_Wall_3.jpg, and its PNG normal map becomes textures/Brick_Wall_3_normal.png.
    /// Any MIME type other than image/jpeg gets the png extension.
    /// </summary>
    public static List<(int Material, string Tag, string File, MeshTexture Texture)> MapFiles(MeshScene scene)
    {
        // Every file the scene's materials reference — colour maps plus the other
        // maps each material carries, named by material and tag.
        return scene.Materials.SelectMany((m, i) => m.Maps().Select(x => (i, x.Key,
            $"textures/{Identifier(m.Name)}_{i}{(x.Key == "color" ? "" : "_" + x.Key)}.{(x.Map.Mime == "image/jpeg" ? "jpg" : "png")}", x.Map)))
            .ToList();
    }

    /// <summary>
    /// Backslashes are doubled first, so the backslashes added for quotes and newlines are not
    /// doubled again. Carriage returns are dropped and newlines become the two-character escape.
    /// </summary>
    private static string Quote(string s) =>
        "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "") + "\"";

    /// <summary>
    /// A USD prim identifier. Names constantly lead with a digit — a room's own Name is
    /// the room number — so such a result gains a leading underscore.
    /// </summary>
    public static string Identifier(string name)
    {
        // Each character is folded if it can be, and then kept only if it is an ASCII letter,
        // digit or underscore. Everything else becomes an underscore.
        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
        {
            var ch = Fold.TryGetValue(c, out var folded) ? folded : c;
            sb.Append(ch < 128 && (char.IsLetterOrDigit(ch) || ch == '_') ? ch : '_');
        }
        // Runs of underscores collapse and the ends are trimmed. "Room  1.02" becomes "Room_1_02"
        // and "101 Office" becomes "101_Office". A name with nothing usable, such as "—", falls
        // back to "Prim".
        var id = Regex.Replace(sb.ToString(), "_+", "_").Trim('_');
        if (id.Length == 0)
            id = "Prim";
        // Trimming removed any leading underscore, so one is added back only when the result
        // starts with a digit: "101_Office" becomes "_101_Office".
        return char.IsDigit(id[0]) ? "_" + id : id;
    }

    /// <summary>
    /// Identifiers are ASCII, so accented letters are folded to their base letter here
    /// rather than dropped. Letters such as ß, æ and œ have no one-letter base and are
    /// left unfolded.
    /// </summary>
    private static readonly Dictionary<char, char> Fold = BuildFold();

    /// <summary>
    /// Each character maps to exactly one base letter. Both the comma-below and the cedilla forms
    /// of s and t are listed, so either spelling folds the same way.
    /// </summary>
    private static Dictionary<char, char> BuildFold()
    {
        var map = new Dictionary<char, char>();
        void Add(string from, char to)
        {
            foreach (var c in from)
                map[c] = to;
        }
        Add("ăâàáäãåā", 'a'); Add("ĂÂÀÁÄÃÅĀ", 'A');
        Add("îìíïī", 'i'); Add("ÎÌÍÏĪ", 'I');
        Add("șşśš", 's'); Add("ȘŞŚŠ", 'S');
        Add("țţť", 't'); Add("ȚŢŤ", 'T');
        Add("èéêëēę", 'e'); Add("ÈÉÊËĒĘ", 'E');
        Add("òóôöõøō", 'o'); Add("ÒÓÔÖÕØŌ", 'O');
        Add("ùúûüū", 'u'); Add("ÙÚÛÜŪ", 'U');
        Add("çćč", 'c'); Add("ÇĆČ", 'C');
        Add("ñń", 'n'); Add("ÑŃ", 'N');
        Add("žźż", 'z'); Add("ŽŹŻ", 'Z');
        Add("ýÿ", 'y'); Add("Ý", 'Y');
        Add("ďđ", 'd'); Add("ĎĐ", 'D');
        Add("łľ", 'l'); Add("ŁĽ", 'L');
        Add("řŕ", 'r'); Add("ŘŔ", 'R');
        Add("ğ", 'g'); Add("Ğ", 'G');
        return map;
    }

    /// <summary>
    /// Sibling USD prims must not share a name, so a repeated identifier gets a numeric
    /// suffix rather than letting the collision become a pipeline error.
    /// </summary>
    private sealed class Names
    {
        /// <summary>
        /// Holds the final names handed out, suffixed ones included, so a later name that sanitises
        /// to an already issued "Door_2" gets "Door_2_2".
        /// </summary>
        private readonly HashSet<string> _taken = new();
        public string Of(string name)
        {
            var id = Identifier(name);
            var candidate = id;
            // The first use of an identifier returns it as is, and repeats get _2, _3 and so on.
            // Three elements named "Door" become Door, Door_2 and Door_3.
            for (var n = 2; !_taken.Add(candidate); n++)
                candidate = $"{id}_{n}";
            return candidate;
        }
    }

    private static string Text(MeshScene scene)
    {
        var o = new StringBuilder();
        var root = Identifier(scene.Project);
        // Metres per unit and the Z up axis are stated here, so readers do not apply their own
        // defaults to the coordinates.
        o.Append("#usda 1.0\n(\n");
        o.Append($"    defaultPrim = {Quote(root)}\n");
        o.Append("    doc = \"Zensaren\"\n");
        o.Append("    metersPerUnit = 1\n");
        o.Append("    upAxis = \"Z\"\n");
        o.Append(")\n\n");

        o.Append($"def Xform {Quote(root)} (\n    kind = \"assembly\"\n)\n{{\n");
        var (ox, oy, oz) = scene.RootOffset;
        // The translate op is written only when the scene's root offset is nonzero.
        if (ox != 0 || oy != 0 || oz != 0)
        {
            o.Append($"    double3 xformOp:translate = ({MeshMath.F(ox)}, {MeshMath.F(oy)}, {MeshMath.F(oz)})\n");
            o.Append("    uniform token[] xformOpOrder = [\"xformOp:translate\"]\n");
        }

        // One Names set covers every prim in the Materials scope, so the edge material reserved
        // below cannot collide with a scene material that is itself named "Edges".
        var names = new Names();
        // Indexed by material index, in loop order, so a part's Material index finds its binding
        // path in Element and Mesh.
        var materialPaths = new List<string>();
        o.Append("\n    def Scope \"Materials\"\n    {\n");
        var texturesByMaterial = TextureFiles(scene).ToDictionary(t => t.Material, t => t.File);
        var allMaps = MapFiles(scene);
        var normalsByMaterial = allMaps.Where(t => t.Tag == "normal").ToDictionary(t => t.Material, t => t.File);
        for (var mi = 0; mi < scene.Materials.Count; mi++)
        {
            var mat = scene.Materials[mi];
            var id = names.Of(mat.Name);
            var path = $"/{root}/Materials/{id}";
            materialPaths.Add(path);
            // The prim name is the sanitised identifier, and displayName keeps the original
            // material name for viewers.
            o.Append($"        def Material {Quote(id)} (\n            displayName = {Quote(mat.Name)}\n        )\n        {{\n");
            o.Append($"            token outputs:surface.connect = <{path}/Surface.outputs:surface>\n");
            if (mat.Category != null)
                o.Append($"            custom string zensaren:category = {Quote(mat.Category)}\n");
            o.Append("\n            def Shader \"Surface\"\n            {\n");
            o.Append("                uniform token info:id = \"UsdPreviewSurface\"\n");
            if (texturesByMaterial.ContainsKey(mi))
                o.Append($"                color3f inputs:diffuseColor.connect = <{path}/Image.outputs:rgb>\n");
            else
                // Linear: preview surface colours are linear-light floats, converted from
                // the material's sRGB.
                o.Append($"                color3f inputs:diffuseColor = ({MeshMath.F(GltfWriter.Linear(mat.R))}, {MeshMath.F(GltfWriter.Linear(mat.G))}, {MeshMath.F(GltfWriter.Linear(mat.B))})\n");
            // Glow: UsdPreviewSurface emissiveColor, linear.
            var pbr = mat.Pbr;
            if (pbr.Emissive != null)
            {
                var (er, eg, eb) = MeshScene.Rgb(pbr.Emissive);
                // A glow's colour is its hue scaled by the authored strength, never below 1.
                var k = (float)Math.Max(1.0, pbr.EmissiveStrength);
                o.Append($"                color3f inputs:emissiveColor = ({MeshMath.F(GltfWriter.Linear(er) * k)}, {MeshMath.F(GltfWriter.Linear(eg) * k)}, {MeshMath.F(GltfWriter.Linear(eb) * k)})\n");
            }
            // The ior is written only when it differs from 1.5, the UsdPreviewSurface default, by
            // more than 1e-6.
            if (Math.Abs(pbr.Ior - 1.5) > 1e-6)
                o.Append($"                float inputs:ior = {MeshMath.F((float)pbr.Ior)}\n");
            o.Append($"                float inputs:metallic = {MeshMath.F((float)pbr.Metalness)}\n");
            // Transparent materials: opacity from alpha.
            if (mat.Alpha < 1f)
                o.Append($"                float inputs:opacity = {MeshMath.F(mat.Alpha)}\n");
            // Only the first roughness map and the first ao map of this material are used.
            var roughFile = allMaps.Where(t => t.Material == mi && t.Tag == "roughness")
                .Select(t => t.File).FirstOrDefault();
            var occlFile = allMaps.Where(t => t.Material == mi && t.Tag == "ao")
                .Select(t => t.File).FirstOrDefault();
            if (roughFile != null)
                o.Append($"                float inputs:roughness.connect = <{path}/Roughness.outputs:r>\n");
            else
                o.Append($"                float inputs:roughness = {MeshMath.F((float)pbr.Roughness)}\n");
            if (occlFile != null)
                o.Append($"                float inputs:occlusion.connect = <{path}/Occlusion.outputs:r>\n");
            if (normalsByMaterial.ContainsKey(mi))
                o.Append($"                normal3f inputs:normal.connect = <{path}/Normal.outputs:rgb>\n");
            o.Append("                token outputs:surface\n");
            o.Append("            }\n");
            // Scalar maps are raw data (sRGB would corrupt them), sampled through the
            // material's shared primvars:st reader.
            foreach (var (sid, file, scalar) in new[] {
                ("Roughness", roughFile, (float)pbr.Roughness),
                ("Occlusion", occlFile, 1f) })
            {
                if (file == null) continue;
                // UsdPreviewSurface has no occlusionStrength, so the ao strength bakes into the
                // input — a bias pulling it toward 1 when softened (strength 1 is identity).
                var bias = sid == "Occlusion" ? 1f - (float)pbr.AoStrength : 0f;
                // Roughness multiplies the map by the authored roughness. Occlusion maps a texel t
                // to t·s + (1 − s) for strength s. With s = 0.6, a texel of 0.2 becomes 0.52, and
                // s = 0 gives a constant 1, meaning no occlusion.
                var scale = sid == "Occlusion" ? (float)pbr.AoStrength : scalar;
                o.Append($"\n            def Shader \"{sid}\"\n            {{\n");
                o.Append("                uniform token info:id = \"UsdUVTexture\"\n");
                o.Append($"                asset inputs:file = @{file}@\n");
                o.Append("                token inputs:sourceColorSpace = \"raw\"\n");
                o.Append($"                float4 inputs:scale = ({MeshMath.F(scale)}, {MeshMath.F(scale)}, {MeshMath.F(scale)}, 1)\n");
                if (bias != 0f)
                    o.Append($"                float4 inputs:bias = ({MeshMath.F(bias)}, {MeshMath.F(bias)}, {MeshMath.F(bias)}, 0)\n");
                o.Append($"                float2 inputs:st.connect = <{path}/St.outputs:result>\n");
                o.Append("                token inputs:wrapS = \"repeat\"\n                token inputs:wrapT = \"repeat\"\n");
                o.Append("                float outputs:r\n");
                o.Append("            }\n");
            }
            // Each material gets exactly one St reader. The normal block and the colour block each
            // write their own St, so it is written here only when neither map exists. Writing it
            // more than once would define the same prim twice.
            if ((roughFile != null || occlFile != null) && !texturesByMaterial.ContainsKey(mi) && !normalsByMaterial.ContainsKey(mi))
            {
                o.Append("\n            def Shader \"St\"\n            {\n");
                o.Append("                uniform token info:id = \"UsdPrimvarReader_float2\"\n");
                o.Append("                string inputs:varname = \"st\"\n");
                o.Append("                float2 outputs:result\n");
                o.Append("            }\n");
            }
            if (normalsByMaterial.TryGetValue(mi, out var normalFile))
            {
                var strength = (float)pbr.NormalStrength;
                o.Append("\n            def Shader \"Normal\"\n            {\n");
                o.Append("                uniform token info:id = \"UsdUVTexture\"\n");
                o.Append($"                asset inputs:file = @{normalFile}@\n");
                // Raw: the normal map is a vector field, not colour — the same rule the
                // scalar maps above follow.
                o.Append("                token inputs:sourceColorSpace = \"raw\"\n");
                // Scale and bias map a texel t in [0,1] to s·(2t − 1) on x and y, and to 2t − 1 on
                // z. With strength s = 0.5, a texel of 1 gives 0.5 and a texel of 0.5 gives 0, so
                // only the tangent-plane tilt is weakened.
                o.Append($"                float4 inputs:scale = ({MeshMath.F(2f * strength)}, {MeshMath.F(2f * strength)}, 2, 1)\n");
                o.Append($"                float4 inputs:bias = ({MeshMath.F(-strength)}, {MeshMath.F(-strength)}, -1, 0)\n");
                o.Append($"                float2 inputs:st.connect = <{path}/St.outputs:result>\n");
                o.Append("                token inputs:wrapS = \"repeat\"\n                token inputs:wrapT = \"repeat\"\n");
                o.Append("                float3 outputs:rgb\n");
                o.Append("            }\n");
                // When a colour map exists, its block writes the shared St, so it is skipped here.
                if (!texturesByMaterial.ContainsKey(mi))
                {
                    o.Append("\n            def Shader \"St\"\n            {\n");
                    o.Append("                uniform token info:id = \"UsdPrimvarReader_float2\"\n");
                    o.Append("                string inputs:varname = \"st\"\n");
                    o.Append("                float2 outputs:result\n");
                    o.Append("            }\n");
                }
            }
            if (texturesByMaterial.TryGetValue(mi, out var colorFile))
            {
                // Unlike the scalar and normal maps, the colour map sets no sourceColorSpace, so
                // the reader's default colour handling applies.
                o.Append("\n            def Shader \"Image\"\n            {\n");
                o.Append("                uniform token info:id = \"UsdUVTexture\"\n");
                o.Append($"                asset inputs:file = @{colorFile}@\n");
                o.Append($"                float2 inputs:st.connect = <{path}/St.outputs:result>\n");
                o.Append("                token inputs:wrapS = \"repeat\"\n                token inputs:wrapT = \"repeat\"\n");
                o.Append("                float3 outputs:rgb\n");
                o.Append("            }\n");
                o.Append("\n            def Shader \"St\"\n            {\n");
                o.Append("                uniform token info:id = \"UsdPrimvarReader_float2\"\n");
                o.Append("                string inputs:varname = \"st\"\n");
                o.Append("                float2 outputs:result\n");
                o.Append("            }\n");
            }
            o.Append("        }\n");
        }

        // The name is reserved even when no edge material is written; edgePath is still passed
        // down to Element.
        var edgePath = $"/{root}/Materials/{names.Of("Edges")}";
        // Six floats make one segment, two xyz points. This matches the threshold Element uses
        // before writing curves.
        if (scene.Groups.Any(g => g.Elements.Any(e => e.Edges.Length >= 6)))
        {
            // The prim name is the last component of edgePath, which is the suffixed identifier
            // that Names returned.
            o.Append($"        def Material {Quote(edgePath[(edgePath.LastIndexOf('/') + 1)..])}\n        {{\n");
            o.Append($"            token outputs:surface.connect = <{edgePath}/Surface.outputs:surface>\n");
            o.Append("\n            def Shader \"Surface\"\n            {\n                uniform token info:id = \"UsdPreviewSurface\"\n                color3f inputs:diffuseColor = (0, 0, 0)\n                token outputs:surface\n            }\n        }\n");
        }
        o.Append("    }\n");

        // "Materials" is reserved first, so a building with that name becomes Materials_2 instead
        // of clashing with the scope.
        var rootNames = new Names();
        rootNames.Of("Materials");
        var building = rootNames.Of(scene.Building);
        o.Append($"\n    def Xform {Quote(building)} (\n        displayName = {Quote(scene.Building)}\n    )\n    {{\n");
        // Group names are unique within the building, and each group starts a fresh element name
        // set because uniqueness is only needed among siblings.
        var groupNames = new Names();
        foreach (var group in scene.Groups)
        {
            o.Append($"        def Xform {Quote(groupNames.Of(group.Name))} (\n            displayName = {Quote(group.Name)}\n        )\n        {{\n");
            o.Append($"            custom string zensaren:globalId = {Quote(group.GlobalId)}\n");
            o.Append($"            custom string zensaren:ifcClass = {Quote(group.IfcClass)}\n");
            o.Append($"            custom double zensaren:elevation = {MeshMath.F(group.Elevation)}\n");
            var elementNames = new Names();
            foreach (var element in group.Elements)
                Element(o, scene, element, elementNames, materialPaths, edgePath, "            ");
            o.Append("        }\n");
        }
        o.Append("    }\n}\n");
        return o.ToString();
    }

    private static void Element(StringBuilder o, MeshScene scene, MeshElement e, Names siblings,
        List<string> materialPaths, string edgePath, string indent)
    {
        // Xforms nest recursively. Each level's indent is four more spaces than its parent's,
        // which keeps the text layout readable.
        o.Append($"\n{indent}def Xform {Quote(siblings.Of(e.Name))} (\n{indent}    displayName = {Quote(e.Name)}\n{indent})\n{indent}{{\n");
        o.Append($"{indent}    custom string zensaren:globalId = {Quote(e.GlobalId)}\n");
        o.Append($"{indent}    custom string zensaren:ifcClass = {Quote(e.IfcClass)}\n");
        if (e.Type != null)
            o.Append($"{indent}    custom string zensaren:type = {Quote(e.Type)}\n");

        // Part meshes, the edge curves and child elements are all siblings under this Xform, so
        // one Names set serves all of them. Two parts in "Concrete" become Concrete and
        // Concrete_2.
        var partNames = new Names();
        foreach (var p in e.Parts)
            Mesh(o, partNames.Of(scene.Materials[p.Material].Name), p, materialPaths[p.Material], indent + "    ");

        if (e.Edges.Length >= 6)
            Curves(o, partNames.Of("Edges"), e.Edges, edgePath, indent + "    ");

        // A null Children list is treated as empty.
        foreach (var child in e.Children ?? [])
            Element(o, scene, child, partNames, materialPaths, edgePath, indent + "    ");

        o.Append($"{indent}}}\n");
    }

    private static void Points(StringBuilder o, string type, string name, float[] xyz, string indent,
        string? meta = null)
    {
        o.Append($"{indent}{type} {name} = [");
        // Positions are flat xyz triples. A trailing incomplete triple is ignored.
        for (var i = 0; i + 2 < xyz.Length; i += 3)
        {
            if (i > 0) o.Append(", ");
            o.Append('(').Append(MeshMath.F(xyz[i])).Append(", ").Append(MeshMath.F(xyz[i + 1])).Append(", ").Append(MeshMath.F(xyz[i + 2])).Append(')');
        }
        o.Append(']');
        // The optional metadata, such as interpolation, goes in parentheses after the array.
        if (meta != null)
            o.Append(" (\n").Append(indent).Append("    ").Append(meta).Append('\n').Append(indent).Append(')');
        o.Append('\n');
    }

    private static void Extent(StringBuilder o, float[] xyz, string indent)
    {
        // MeshMath.Bounds supplies per-axis minimum and maximum arrays, read here at indices 0 to
        // 2.
        var (lo, hi) = MeshMath.Bounds(xyz);
        o.Append($"{indent}float3[] extent = [({MeshMath.F(lo[0])}, {MeshMath.F(lo[1])}, {MeshMath.F(lo[2])}), ({MeshMath.F(hi[0])}, {MeshMath.F(hi[1])}, {MeshMath.F(hi[2])})]\n");
    }

    private static void Mesh(StringBuilder o, string name, MeshPart p, string material, string indent)
    {
        var inner = indent + "    ";
        o.Append($"\n{indent}def Mesh {Quote(name)} (\n{inner}prepend apiSchemas = [\"MaterialBindingAPI\"]\n{indent})\n{indent}{{\n");
        Extent(o, p.Positions, inner);
        // Every face is a triangle, so the counts array holds Indices.Length / 3 threes. Any
        // leftover indices past a multiple of three still appear in faceVertexIndices.
        o.Append($"{inner}int[] faceVertexCounts = [");
        for (var i = 0; i < p.Indices.Length / 3; i++)
            o.Append(i > 0 ? ", 3" : "3");
        o.Append("]\n");
        o.Append($"{inner}int[] faceVertexIndices = [");
        for (var i = 0; i < p.Indices.Length; i++)
        {
            if (i > 0) o.Append(", ");
            o.Append(p.Indices[i]);
        }
        o.Append("]\n");
        o.Append($"{inner}rel material:binding = <{material}>\n");
        // Normals and UVs use vertex interpolation, one entry per position, indexed by the same
        // faceVertexIndices.
        Points(o, "normal3f[]", "normals", p.Normals, inner, "interpolation = \"vertex\"");
        o.Append($"{inner}uniform token orientation = \"rightHanded\"\n");
        Points(o, "point3f[]", "points", p.Positions, inner, null);
        if (p.Uvs is { } uvs)
        {
            o.Append($"{inner}texCoord2f[] primvars:st = [");
            for (var i = 0; i + 1 < uvs.Length; i += 2)
            {
                if (i > 0) o.Append(", ");
                o.Append($"({MeshMath.F(uvs[i])}, {MeshMath.F(uvs[i + 1])})");
            }
            o.Append($"] (\n{inner}    interpolation = \"vertex\"\n{inner})\n");
        }
        // USD meshes subdivide with Catmull-Clark unless told otherwise, so "none" keeps the
        // triangles flat.
        o.Append($"{inner}uniform token subdivisionScheme = \"none\"\n");
        o.Append($"{indent}}}\n");
    }

    /// <summary>
    /// Polyline segments, two points apiece, as linear USD BasisCurves bound to the edge
    /// material.
    /// </summary>
    private static void Curves(StringBuilder o, string name, float[] segments, string material, string indent)
    {
        var inner = indent + "    ";
        o.Append($"\n{indent}def BasisCurves {Quote(name)} (\n{inner}prepend apiSchemas = [\"MaterialBindingAPI\"]\n{indent})\n{indent}{{\n");
        o.Append($"{inner}uniform token type = \"linear\"\n");
        o.Append($"{inner}int[] curveVertexCounts = [");
        // Each six floats form one two-point linear curve.
        for (var i = 0; i < segments.Length / 6; i++)
            o.Append(i > 0 ? ", 2" : "2");
        o.Append("]\n");
        Extent(o, segments, inner);
        o.Append($"{inner}rel material:binding = <{material}>\n");
        Points(o, "point3f[]", "points", segments, inner, null);
        // The width is in scene units, and metersPerUnit is 1, so the lines are 5 mm wide.
        o.Append($"{inner}float[] widths = [0.005] (\n{inner}    interpolation = \"constant\"\n{inner})\n");
        o.Append($"{indent}}}\n");
    }

    // ---- ZIP: the store-only container USDZ is defined as ----

    private static readonly uint[] Crc = Enumerable.Range(0, 256).Select(n =>
    {
        // Builds the 256-entry table for the reflected CRC-32 polynomial that zip uses, processing
        // one byte at a time.
        var c = (uint)n;
        for (var k = 0; k < 8; k++)
            c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        // Starts from all ones and inverts at the end, as the zip CRC-32 requires.
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
            crc = Crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFF;
    }

    /// <summary>
    /// The entries as a store-only zip whose file data each start on a 64-byte boundary, as USDZ
    /// requires; the padding rides in an extra field of the local header.
    /// </summary>
    private static byte[] Package(List<(string Name, byte[] Data)> entries)
    {
        using var o = new System.IO.MemoryStream();
        // 46 bytes is a central directory record. The same buffer is sliced to 30 bytes for a
        // local header and to 22 for the end record.
        Span<byte> b = stackalloc byte[46];
        var central = new List<(byte[] Name, uint Crc, int Size, int At)>();
        foreach (var (name, data) in entries)
        {
            var bytes = Encoding.UTF8.GetBytes(name);
            // The offset of this entry's local header, recorded for the central directory.
            var at = (int)o.Position;
            // Data begins at at + 30 + name length + pad. For the first entry, "model.usda" (10
            // bytes) gives 40, so pad is 24 and the data starts at 64.
            var pad = (64 - (at + 30 + bytes.Length) % 64) % 64;
            // An extra field needs four bytes of its own, so a shorter gap takes another 64.
            if (pad is > 0 and < 4) pad += 64;
            var crc = Crc32(data);
            // The extra-field length in the local header is the padding, so readers skip straight
            // to the aligned data.
            Header(b, 0x04034b50, crc, data.Length, bytes.Length, pad);
            o.Write(b[..30]);
            o.Write(bytes);
            if (pad > 0)
            {
                var extra = new byte[pad];
                // The extra field begins with a 2-byte id and a 2-byte length of pad − 4. The rest
                // stays zero.
                BinaryPrimitives.WriteUInt16LittleEndian(extra, 0x1986);
                BinaryPrimitives.WriteUInt16LittleEndian(extra.AsSpan(2), (ushort)(pad - 4));
                o.Write(extra);
            }
            o.Write(data);
            central.Add((bytes, crc, data.Length, at));
        }
        // The central directory starts right after the last entry's data; the end record needs
        // both this offset and its size.
        var start = (int)o.Position;
        foreach (var (name, crc, size, at) in central)
        {
            // The buffer still holds the last record, so it is cleared; comment length, disk
            // number and attributes stay zero.
            b.Clear();
            BinaryPrimitives.WriteUInt32LittleEndian(b, 0x02014b50);
            // A central record has "version made by" before "version needed". Header is therefore
            // called on the buffer shifted by two bytes, and a zero signature stops it from
            // overwriting bytes already written.
            BinaryPrimitives.WriteUInt16LittleEndian(b[4..], 20);
            Header(b[2..], 0, crc, size, name.Length, 0);
            // Offset 42 holds the local header position captured when the entry was written.
            BinaryPrimitives.WriteUInt32LittleEndian(b[42..], (uint)at);
            o.Write(b);
            o.Write(name);
        }
        var end = (int)o.Position;
        b.Clear();
        // The 22-byte end record gives the entry count twice, once for this disk and once in
        // total, followed by the directory's size and start offset.
        BinaryPrimitives.WriteUInt32LittleEndian(b, 0x06054b50);
        BinaryPrimitives.WriteUInt16LittleEndian(b[8..], (ushort)central.Count);
        BinaryPrimitives.WriteUInt16LittleEndian(b[10..], (ushort)central.Count);
        BinaryPrimitives.WriteUInt32LittleEndian(b[12..], (uint)(end - start));
        BinaryPrimitives.WriteUInt32LittleEndian(b[16..], (uint)start);
        o.Write(b[..22]);
        return o.ToArray();

        // The fields a local header and a central record share, from "version needed" on: stored,
        // dated 1 January 1980.
        static void Header(Span<byte> h, uint signature, uint crc, int size, int nameLength, int extraLength)
        {
            // Only the local header passes a signature here; the central record writes its own
            // before the shift.
            if (signature != 0) BinaryPrimitives.WriteUInt32LittleEndian(h, signature);
            BinaryPrimitives.WriteUInt16LittleEndian(h[4..], 20);
            BinaryPrimitives.WriteUInt16LittleEndian(h[6..], 0);
            // Method 0 means stored: there is no compression, so the compressed and uncompressed
            // sizes below are the same value.
            BinaryPrimitives.WriteUInt16LittleEndian(h[8..], 0);
            BinaryPrimitives.WriteUInt16LittleEndian(h[10..], 0);
            BinaryPrimitives.WriteUInt16LittleEndian(h[12..], 0x21);
            BinaryPrimitives.WriteUInt32LittleEndian(h[14..], crc);
            BinaryPrimitives.WriteUInt32LittleEndian(h[18..], (uint)size);
            BinaryPrimitives.WriteUInt32LittleEndian(h[22..], (uint)size);
            BinaryPrimitives.WriteUInt16LittleEndian(h[26..], (ushort)nameLength);
            BinaryPrimitives.WriteUInt16LittleEndian(h[28..], (ushort)extraLength);
        }
    }
}
