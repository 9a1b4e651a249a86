/*
 * Turns a MeshScene into Wavefront text. Write builds an .mtl with one material per scene material
 * and an .obj with one object per flattened element that has parts, and Zip packs both, plus the
 * texture files, into one archive. Texture file names come from UsdWriter.MapFiles and are looked
 * up by material index and tag, so the .mtl references match the returned texture entries.
 * Material names go through Name once, into a list indexed like scene.Materials, which each part's
 * usemtl line reuses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
namespace Zensaren.Mesh;

public static class ObjWriter
{
    public const string ObjName = "model.obj";
    public const string MtlName = "model.mtl";

    /// <summary>
    /// Writes the .obj as a zip with its .mtl and textures beside it.
    /// </summary>
    public static byte[] Zip(MeshScene scene)
    {
        var (obj, mtl, textures) = Write(scene);
        using var ms = new MemoryStream();
        // leaveOpen is true so ms can still be read once the archive is disposed; the archive must
        // be disposed, at the end of this block, before ToArray, or the zip's central directory is
        // missing.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            void Add(string name, byte[] bytes)
            {
                using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
                stream.Write(bytes);
            }
            Add(ObjName, Encoding.UTF8.GetBytes(obj));
            Add(MtlName, Encoding.UTF8.GetBytes(mtl));
            foreach (var (file, bytes) in textures) Add(file, bytes);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// A material name made obj-safe.
    /// </summary>
    public static string Name(string name)
    {
        // Splitting on null separators splits on whitespace, so each run of spaces becomes one
        // underscore, e.g. " Brick  wall " gives "Brick_wall"; an empty or all-whitespace name
        // falls back to "material".
        var safe = string.Join("_", name.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return safe.Length == 0 ? "material" : safe;
    }

    /// <summary>
    /// The .obj text, the .mtl text and the texture image files.
    /// </summary>
    public static (string Obj, string Mtl, List<(string Name, byte[] Bytes)> Textures) Write(MeshScene scene)
    {
        var files = UsdWriter.MapFiles(scene);
        // ToDictionary throws if MapFiles yields the same material index and tag twice.
        var mapped = files.ToDictionary(t => (t.Material, t.Tag), t => t.File);
        var names = scene.Materials.Select(m => Name(m.Name)).ToList();

        var mtl = new StringBuilder();
        mtl.Append("# Zensaren: one material per project material, after its name\n");
        for (var i = 0; i < scene.Materials.Count; i++)
        {
            var material = scene.Materials[i];
            var look = material.Pbr;
            mtl.Append($"\nnewmtl {names[i]}\n");
            mtl.Append("Ka 0 0 0\n");
            mtl.Append($"Kd {MeshMath.F(material.R)} {MeshMath.F(material.G)} {MeshMath.F(material.B)}\n");
            var dielectricF0 = 0.04 + 0.96 * look.Metalness;
            // Metalness 0 gives a grey Ks of 0.04, and 0.5 gives 0.52 grey; only above 0.5 is the
            // F0 tinted by the base colour, so metalness 1 gives Ks equal to the colour.
            var (ksR, ksG, ksB) = !(look.Metalness > 0.5)
                ? (dielectricF0, dielectricF0, dielectricF0)
                : (material.R * dielectricF0, material.G * dielectricF0, material.B * dielectricF0);
            mtl.Append($"Ks {MeshMath.F(Math.Round(ksR, 4))} {MeshMath.F(Math.Round(ksG, 4))} {MeshMath.F(Math.Round(ksB, 4))}\n");
            // Shininess falls as roughness rises: roughness 0.3 gives 0.7² × 1000 = 490, and
            // roughness 1 gives 0.
            mtl.Append($"Ns {MeshMath.F(Math.Round(Math.Pow(1.0 - look.Roughness, 2) * 1000, 2))}\n");
            if (look.Emissive != null)
            {
                var (r, g, b) = MeshScene.Rgb(look.Emissive);
                mtl.Append($"Ke {MeshMath.F(r)} {MeshMath.F(g)} {MeshMath.F(b)}\n");
            }
            mtl.Append($"Ni {MeshMath.F(Math.Round(look.Ior, 4))}\n");
            mtl.Append($"d {MeshMath.F(material.Alpha)}\n");
            mtl.Append($"Tr {MeshMath.F(Math.Round(1F - material.Alpha, 4))}\n");
            mtl.Append($"Pr {MeshMath.F(Math.Round(look.Roughness, 4))}\n");
            mtl.Append($"Pm {MeshMath.F(Math.Round(look.Metalness, 4))}\n");
            // Mode 4 is chosen for any see-through material, whether by alpha below 1 or by
            // transmission; otherwise mode 2.
            mtl.Append($"illum {(material.Alpha < 1F || look.Transmission > 0 ? 4 : 2)}\n");
            if (mapped.TryGetValue((i, "color"), out var colourMap))
            {
                mtl.Append($"map_Kd {colourMap}\n");
            }
            // With a bump map present, map_Bump uses it at BumpStrength and the normal map only
            // gets the norm line; without one, the normal map fills map_Bump at NormalStrength.
            var hasBump = mapped.TryGetValue((i, "bump"), out var bumpMap);
            if (mapped.TryGetValue((i, "normal"), out var normalMap))
            {
                mtl.Append($"norm {normalMap}\n");
                if (!hasBump) mtl.Append($"map_Bump -bm {MeshMath.F(Math.Round(look.NormalStrength, 4))} {normalMap}\n");
            }
            if (hasBump) mtl.Append($"map_Bump -bm {MeshMath.F(Math.Round(look.BumpStrength, 4))} {bumpMap}\n");
            if (mapped.TryGetValue((i, "roughness"), out var roughnessMap))
            {
                mtl.Append($"map_Pr {roughnessMap}\n");
            }
        }

        var sb = new StringBuilder();
        sb.Append($"# Zensaren: {scene.Project}, metres, Y up\nmtllib {MtlName}\n");
        var vertexCount = 0;
        var textureCount = 0;
        foreach (var group in scene.Groups)
        {
            foreach (var element in group.Elements.SelectMany(x => x.Flatten()))
            {
                if (element.Parts.Count == 0) continue;
                sb.Append($"\no {Name(element.Name)}_{element.GlobalId}\n");
                foreach (var part in element.Parts)
                {
                    // Normals are read at the same count as positions, so both arrays must hold
                    // three values per point.
                    var pointCount = part.Positions.Length / 3;
                    for (var i = 0; i < pointCount; i++) // metres, Y up, right-handed
                        sb.Append($"v {MeshMath.F(part.Positions[(i * 3)])} {MeshMath.F(part.Positions[(i * 3) + 2])} {MeshMath.F(-part.Positions[(i * 3) + 1])}\n");
                    for (var i = 0; i < pointCount; i++)
                        sb.Append($"vn {MeshMath.F(part.Normals[(i * 3)])} {MeshMath.F(part.Normals[(i * 3) + 2])} {MeshMath.F(-part.Normals[(i * 3) + 1])}\n");
                    // UVs are used only when there are exactly two per point; otherwise the faces
                    // use the v//vn form.
                    var hasUv = part.Uvs != null && part.Uvs.Length == pointCount * 2;
                    if (hasUv)
                        for (var i = 0; i < pointCount; i++)
                            sb.Append($"vt {MeshMath.F(part.Uvs![(i * 2)])} {MeshMath.F(part.Uvs[(i * 2) + 1])}\n");
                    sb.Append($"usemtl {names[part.Material]}\n");
                    // Trailing indices that don't fill a whole triangle are skipped.
                    for (var i = 0; i + 2 < part.Indices.Length; i += 3)
                    {
                        sb.Append('f');
                        for (var j = 0; j < 3; j++)
                        {
                            // OBJ indices are 1-based and file-wide, so local index 0 after 100
                            // earlier vertices becomes 101; textureCount only grows for parts with
                            // UVs, which keeps vt numbering aligned.
                            var index = part.Indices[i + j] + 1;
                            sb.Append(hasUv ? $" {vertexCount + index}/{textureCount + index}/{vertexCount + index}" : $" {vertexCount + index}//{vertexCount + index}");
                        }
                        sb.Append('\n');
                    }
                    vertexCount += pointCount;
                    if (hasUv) textureCount += pointCount;
                }
            }
        }
        var textures = files.Select(f => (f.File, f.Texture.Bytes)).ToList();
        return (sb.ToString(), mtl.ToString(), textures);
    }
}
