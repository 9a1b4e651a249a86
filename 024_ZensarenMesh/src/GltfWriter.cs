/*
 * Serializes a MeshScene into glTF 2.0, either as a GLB or as a .gltf whose buffer and images are
 * base64 data URIs. Write first packs all binary data into one growing buffer through Buffers:
 * geometry, UVs, edge lines, point clouds and (for GLB) image bytes. Each append gets a
 * 4-byte-aligned buffer view and a deferred accessor closure, and returns the index the JSON will
 * later refer to. The JSON is then written from those same lists in the same order, so every
 * stored index stays valid. For GLB the JSON and buffer are framed as chunks after a 12-byte
 * header; ReadGlb checks and splits that layout again.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using Zensaren.Platform;

namespace Zensaren.Mesh;

/// <summary>glTF 2.0 编写器——一个 GLB(二进制)或一个 .gltf 文本,带它自己的 base64 缓冲。
/// 两种形态共享同一套判断:几何由 <see cref="MeshScene"/> 给出(z-up,写出时转成 y-up),
/// 材料由它的基础色、PBR 参数与颜色类别给出。</summary>
public static class GltfWriter
{
  /// <summary>
  /// glTF enum codes written as the bufferView target, accessor componentType and primitive mode.
  /// </summary>
  private const int ArrayBuffer = 34962;
  private const int ElementArrayBuffer = 34963;
  private const int Float = 5126;
  private const int UnsignedInt = 5125;
  private const int Triangles = 4;
  private const int Lines = 1;

  /// <summary>GLB 的几何体积上限。更大的模型导出为 Fragments 或 USD——命令在这里给清楚的话,
  /// 而不是 OutOfMemoryException。</summary>
  public const long MaxGlbBytes = 1_500_000_000;

  /// <summary>.gltf 的上限:它的几何是 base64 文本(膨胀三分之一)再进 JSON,只装得下小的模型。</summary>
  public const long MaxGltfBytes = 750_000_000;

  /// <summary>一个模型的 GLB 原样。</summary>
  public static byte[] Glb(MeshScene scene) => Write(scene, binary: true, MaxGlbBytes);

  /// <summary>一个模型的 .gltf 原样(JSON 加 base64 的缓冲)。</summary>
  public static byte[] Gltf(MeshScene scene) => Write(scene, binary: false, MaxGltfBytes);

  /// <summary>glTF 的基础色是线性的:一个 0–1 的 sRGB 分量按 IEC 61966-2-1 线性化。</summary>
  public static float Linear(float c) => c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);

  /// <summary>读回 GLB:JSON 树与 BIN 段。</summary>
  public static (JsonDocument Json, byte[] Bin) ReadGlb(byte[] glb)
  {
    // 20 bytes is the 12-byte header plus the JSON chunk's 8-byte header; the first word must be
    // the glTF magic.
    if (glb.Length < 20 || BinaryPrimitives.ReadUInt32LittleEndian(glb) != 0x46546C67 /* glTF */)
      throw new InvalidDataException("Not a GLB file.");
    // The header's total length at offset 8 must match the array exactly.
    if (BinaryPrimitives.ReadUInt32LittleEndian(glb.AsSpan(8)) != glb.Length)
      throw new InvalidDataException("The GLB's length is wrong.");
    // JSON chunk length at offset 12 and its type at offset 16; the length must be a multiple of
    // 4, as Write pads it with spaces.
    int jsonLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(glb.AsSpan(12));
    if (BinaryPrimitives.ReadUInt32LittleEndian(glb.AsSpan(16)) != 0x4E4F534A || jsonLength % 4 != 0)
      throw new InvalidDataException("The GLB's JSON chunk is wrong.");
    // The parsed text is taken as is, so trailing padding spaces reach the parser as whitespace.
    var json = JsonDocument.Parse(Encoding.UTF8.GetString(glb, 20, jsonLength));
    // The BIN chunk starts right after the JSON chunk's data.
    int at = 20 + jsonLength;
    // Write omits the BIN chunk when buffer 0 is empty, so a file ending after JSON reads back
    // with an empty buffer.
    if (at >= glb.Length) return (json, Array.Empty<byte>());
    int binaryLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(glb.AsSpan(at));
    if (BinaryPrimitives.ReadUInt32LittleEndian(glb.AsSpan(at + 4)) != 0x004E4942 || binaryLength % 4 != 0)
      throw new InvalidDataException("The GLB's BIN chunk is wrong.");
    // Copies only the chunk's data, skipping its 8-byte length/type header.
    return (json, glb.AsSpan(at + 8, binaryLength).ToArray());
  }

  // ----------------------------------------------------- 编写 ----
  /// <summary>缓冲 0 的内容,连同它的缓冲视图与访问器。</summary>
  private sealed class Buffers(long limit, bool binary)
  {
    /// <summary>
    /// Byte cap on buffer 0, checked on every append; GLB and .gltf pass different caps.
    /// </summary>
    private readonly long limit = limit;
    private readonly bool binary = binary;
    /// <summary>
    /// Buffer 0 itself; every view's offset points into this stream.
    /// </summary>
    public readonly MemoryStream Bin = new();
    public readonly List<(int Offset, int Length, int Target)> Views = [];
    /// <summary>
    /// Accessor bodies are deferred closures because the JSON writer only exists later; a list
    /// position is the accessor index.
    /// </summary>
    public readonly List<Action<Utf8JsonWriter>> Accessors = [];

    private int View(ReadOnlySpan<byte> bytes, int target)
    {
      // Adds 3 for the worst-case alignment padding before the check; the caps also keep offsets
      // inside int range for the cast below.
      if (Bin.Length + 3L + bytes.Length > limit)
        throw new CommandException($"The model is too large for one {(binary ? "GLB" : ".gltf")} file (at most {limit / 1_000_000} MB of geometry): export a part of it (a 3D view, some storeys), or as Fragments or USD.");
      while (Bin.Length % 4 != 0) Bin.WriteByte(0);
      int offset = (int)Bin.Length;
      Bin.Write(bytes);
      Views.Add((offset, bytes.Length, target));
      // Returns the view index, which accessors reference as bufferView.
      return Views.Count - 1;
    }
    /// <summary>
    /// Appends xyz triples as floats and returns the new accessor index; n is length/3, so a
    /// trailing partial triple is dropped.
    /// </summary>
    public int Vec3(float[] zUp, bool bounds, bool yUp = true)
    {
      // z-up 的三元组转成 y-up 再存为 float;bounds 时访问器带 min/max。
      int n = zUp.Length / 3;
      // Converted copy; the caller's array is left unchanged.
      var m = new float[n * 3];
      for (int i = 0; i < n; i++)
      {
        // Per-point colours pass yUp false and are stored as they are, with no axis change.
        var (x, y, z) = yUp ? MeshMath.ToYUp(zUp[i * 3], zUp[i * 3 + 1], zUp[i * 3 + 2]) : (zUp[i * 3], zUp[i * 3 + 1], zUp[i * 3 + 2]);
        m[i * 3] = (float)x; m[i * 3 + 1] = (float)y; m[i * 3 + 2] = (float)z;
      }
      // Min/max are taken over the converted floats so they match the stored data; they are
      // computed every time but written only when bounds is set.
      var (min, max) = MeshMath.Bounds(m);
      var bytes = new byte[m.Length * 4];
      // Four little-endian bytes per component, as glTF requires.
      for (int i = 0; i < m.Length; i++) BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * 4), m[i]);
      int view = View(bytes, ArrayBuffer);
      // The closure captures view, n and the bounds so the accessor can be written after all
      // geometry is packed.
      Accessors.Add(w =>
      {
        w.WriteNumber("bufferView", view);
        w.WriteNumber("componentType", Float);
        w.WriteNumber("count", n);
        w.WriteString("type", "VEC3");
        if (bounds)
        {
          w.WriteStartArray("min"); foreach (float v in min) w.WriteNumberValue(v); w.WriteEndArray();
          w.WriteStartArray("max"); foreach (float v in max) w.WriteNumberValue(v); w.WriteEndArray();
        }
      });
      // Accessor index equals its position in Accessors, matching the order of the JSON accessors
      // array.
      return Accessors.Count - 1;
    }
    /// <summary>原样的字节(图像)进一个不带 target 的缓冲视图。</summary>
    public int Raw(byte[] bytes) => View(bytes, 0);
    /// <summary>
    /// Stores UV pairs as VEC2 floats with v negated.
    /// </summary>
    public int Vec2Flip(float[] uv)
    {
      // IfcIndexedTriangleTextureMap 的 UV 左下角原点——glTF 的 UV 左上角原点(翻 v)。
      var bytes = new byte[uv.Length * 4];
      // Odd positions are v; -v sampled with the REPEAT wrap set below lands on 1 - v, e.g. v =
      // 0.25 becomes -0.25, read as 0.75.
      for (int i = 0; i < uv.Length; i++) BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * 4), i % 2 == 1 ? -uv[i] : uv[i]);
      int view = View(bytes, ArrayBuffer);
      Accessors.Add(w =>
      {
        w.WriteNumber("bufferView", view);
        w.WriteNumber("componentType", Float);
        w.WriteNumber("count", uv.Length / 2);
        w.WriteString("type", "VEC2");
      });
      return Accessors.Count - 1;
    }
    /// <summary>
    /// Indices stored as 32-bit unsigned ints in an element-array view.
    /// </summary>
    public int Indices(int[] indices)
    {
      var bytes = new byte[indices.Length * 4];
      for (int i = 0; i < indices.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(i * 4), (uint)indices[i]);
      int view = View(bytes, ElementArrayBuffer);
      Accessors.Add(w =>
      {
        w.WriteNumber("bufferView", view);
        w.WriteNumber("componentType", UnsignedInt);
        w.WriteNumber("count", indices.Length);
        w.WriteString("type", "SCALAR");
      });
      return Accessors.Count - 1;
    }
  }

  /// <summary>写出 GLB 或 .gltf;limit 是缓冲 0 的体积上限。</summary>
  internal static byte[] Write(MeshScene scene, bool binary, long limit)
  {
    // One Buffers instance holds everything for this file, so view and accessor indices are global
    // to it.
    var buffers = new Buffers(limit, binary);
    // 网格:每个有几何的构件一个,每部分一个图元,边线另成一个图元。
    var meshes = new List<(string Name, List<(int P, int N, int I, int M, int? Uv)> Prims, int? Edges)>();
    // Maps an element to its mesh index so its node can point at it later.
    var meshOf = new Dictionary<MeshElement, int>();
    // The edge material is appended after all scene materials, so its index is the material count.
    int editor = scene.Materials.Count;   // 边线材料的下标(材料表尾部)。
    foreach (MeshGroup g in scene.Groups)
      foreach (MeshElement e in g.Elements.SelectMany(x => x.Flatten()))
      {
        // Six floats is two points, the minimum for one line segment; elements without parts or a
        // segment get no mesh.
        if (e.Parts.Count == 0 && e.Edges.Length < 6) continue;   // 没有几何的构件不成网格。
        // ToList forces the buffer writes now, in order: positions, normals, indices, then UVs
        // when present.
        var prims = e.Parts.Select(p => (buffers.Vec3(p.Positions, true), buffers.Vec3(p.Normals, false),
          buffers.Indices(p.Indices), p.Material, p.Uvs == null ? (int?)null : buffers.Vec2Flip(p.Uvs))).ToList();
        int? edges = e.Edges.Length >= 6 ? buffers.Vec3(e.Edges, true) : null;
        meshes.Add((e.Name, prims, edges));
        meshOf[e] = meshes.Count - 1;
      }
    // The black edge material is written only if some mesh has an edge primitive.
    bool wireframe = meshes.Any(x => x.Edges != null);
    // 点云进同一个文件:一个 POINTS 图元,COLOR_0 是逐点颜色(0–255 的 sRGB 线性化),不带材料。
    var clouds = scene.Clouds.Where(c => c.Positions.Length >= 3).Select(c =>
    {
      var colors = new float[c.Colors.Length];
      // Colours arrive as 0–255 sRGB bytes and are scaled and linearized, e.g. 128 → 0.502 → about
      // 0.216.
      for (int i = 0; i < colors.Length; i++) colors[i] = Linear(c.Colors[i] / 255f);
      // Colours go through Vec3 with no axis change and no min/max.
      return (c.Name, buffers.Vec3(c.Positions, true), buffers.Vec3(colors, false, yUp: false));
    }).ToList();

    // 材料的图像:每份颜色图、法线图、粗糙度图与遮蔽图各一个图像,纹理按这个表的下标。
    var textured = new List<MeshTexture>();   // 进文件里的,下标即图像下标。
    var imageViews = new List<int>();   // 各图像的缓冲视图(GLB 内;.gltf 逐个 data URI)。
    Dictionary<int, int> textureOf = new Dictionary<int, int>(), normalOf = new Dictionary<int, int>(), roughnessOf = new Dictionary<int, int>(), occlusionOf = new Dictionary<int, int>();
    // Each map present on a material adds one image; the dictionaries map a material index to that
    // image index.
    for (int i = 0; i < scene.Materials.Count; i++)
    {
      MeshMaterial m = scene.Materials[i];
      if (m.Texture != null) textureOf[i] = AddImage(m.Texture);
      if (m.NormalMap != null) normalOf[i] = AddImage(m.NormalMap);
      // Only materials with metalness exactly 0 get the roughness map.
      if (m.RoughnessMap != null && m.Pbr.Metalness == 0.0) roughnessOf[i] = AddImage(m.RoughnessMap);   // 粗糙度图只给非金属的材料。
      if (m.OcclusionMap != null) occlusionOf[i] = AddImage(m.OcclusionMap);
      int AddImage(MeshTexture t)
      {
        textured.Add(t);
        // .gltf stores -1 because its images are written as data URIs, not buffer views.
        imageViews.Add(binary ? buffers.Raw(t.Bytes) : -1);
        return textured.Count - 1;
      }
    }

    // Holds the JSON text; buffer 0 stays in buffers.Bin.
    using var bin = new MemoryStream();   // JSON 文本。
    using (var w = new Utf8JsonWriter(bin))
    {
      w.WriteStartObject();
      w.WriteStartObject("asset"); w.WriteString("version", "2.0"); w.WriteString("generator", "Zensaren"); w.WriteEndObject();
      // Must be computed by the same tests Material uses to emit extensions.
      var extensions = Extensions(scene);
      if (extensions.Count > 0) { w.WriteStartArray("extensionsUsed"); foreach (string ex in extensions) w.WriteStringValue(ex); w.WriteEndArray(); }
      w.WriteNumber("scene", 0);   // 场景只有项目根节点 0。
      w.WriteStartArray("scenes"); w.WriteStartObject();
      w.WriteString("name", scene.Project); w.WriteStartArray("nodes"); w.WriteNumberValue(0); w.WriteEndArray();
      w.WriteEndObject(); w.WriteEndArray();
      // 节点:0 项目 > 1 楼 > 每层一节点 > 每个构件一节点(子构件挂在它下面)。mesh 在带几何的
      // 节点;extras 带 globalId、IFC 类、类型与所在的层。
      // 先放项目节点 0 与楼节点 1(children 之后填)。
      var nodes = new List<Action<Utf8JsonWriter>>();
      // Placeholders for project and building nodes, filled once the group and cloud node indices
      // are known.
      nodes.Add(null!); nodes.Add(null!);
      var groupNodes = new List<int>();
      foreach (MeshGroup g in scene.Groups)
      {
        // Reserving the index before recursing gives pre-order numbering: a group precedes its
        // elements.
        int groupNode = nodes.Count; nodes.Add(null!);
        groupNodes.Add(groupNode);
        // ToList runs the recursion now, so child node indices exist before the closure is built.
        var children = g.Elements.Select(e => BuildElementNode(e, g)).ToList();
        nodes[groupNode] = w =>
        {
          w.WriteStartObject();
          w.WriteString("name", g.Name);
          w.WriteStartArray("children"); foreach (int c in children) w.WriteNumberValue(c); w.WriteEndArray();
          w.WriteStartObject("extras");
          w.WriteString("globalId", g.GlobalId);
          w.WriteString("ifcClass", g.IfcClass);
          w.WriteNumber("elevation", g.Elevation);
          w.WriteEndObject();
          w.WriteEndObject();
        };
      }
      // 点云节点挂在项目根下,与楼并列,不进 IFC 层级。
      var cloudNodes = new List<int>();
      // This closure reads cloudNodes only when invoked, after the cloud loop below has filled it.
      nodes[0] = w =>   // 项目:RootOffset 的平移(转成 y-up)。
      {
        w.WriteStartObject();
        w.WriteString("name", scene.Project);
        // The offset is converted to y-up like the geometry and omitted when it is zero.
        var (tx, ty, tz) = MeshMath.ToYUp(scene.RootOffset.Item1, scene.RootOffset.Item2, scene.RootOffset.Item3);
        if (tx != 0 || ty != 0 || tz != 0) { w.WriteStartArray("translation"); w.WriteNumberValue(tx); w.WriteNumberValue(ty); w.WriteNumberValue(tz); w.WriteEndArray(); }
        w.WriteStartArray("children"); w.WriteNumberValue(1);
        foreach (int cn in cloudNodes) w.WriteNumberValue(cn);
        w.WriteEndArray(); w.WriteEndObject();
      };
      // The building node lists every group node as a child.
      nodes[1] = w =>
      {
        w.WriteStartObject();
        w.WriteString("name", scene.Building);
        w.WriteStartArray("children"); foreach (int gn in groupNodes) w.WriteNumberValue(gn); w.WriteEndArray();
        w.WriteStartObject("extras"); w.WriteString("ifcClass", "IfcBuilding"); w.WriteEndObject();
        w.WriteEndObject();
      };
      for (int i = 0; i < clouds.Count; i++)   // 由项目根 children 引用;无点云时 cloudNodes 为空。
      {
        // Cloud meshes are written after all element meshes, so cloud i has mesh index
        // meshes.Count + i.
        string name = clouds[i].Name; int mesh = meshes.Count + i;
        cloudNodes.Add(nodes.Count);
        nodes.Add(w => { w.WriteStartObject(); w.WriteString("name", name); w.WriteNumber("mesh", mesh);
          w.WriteStartObject("extras"); w.WriteString("kind", "pointCloud"); w.WriteEndObject(); w.WriteEndObject(); });
      }
      int BuildElementNode(MeshElement e, MeshGroup g)
      {
        // Reserves the slot first so children get higher indices.
        int ni = nodes.Count; nodes.Add(null!);
        var children = (e.Children ?? []).Select(c => BuildElementNode(c, g)).ToList();   // 子构件的节点挂在它下面。
        nodes[ni] = w =>
        {
          w.WriteStartObject();
          w.WriteString("name", e.Name);
          // Only elements that got a mesh in the packing pass carry one.
          if (meshOf.TryGetValue(e, out int mi)) w.WriteNumber("mesh", mi);
          if (children.Count > 0) { w.WriteStartArray("children"); foreach (int c in children) w.WriteNumberValue(c); w.WriteEndArray(); }
          w.WriteStartObject("extras");
          w.WriteString("globalId", e.GlobalId);
          w.WriteString("ifcClass", e.IfcClass);
          if (e.Type != null) w.WriteString("type", e.Type);
          w.WriteString("storey", g.Name);
          w.WriteEndObject();
          w.WriteEndObject();
        };
        return ni;
      }
      // Closures run in list order, so each node's list position is its JSON index.
      w.WriteStartArray("nodes"); foreach (var n in nodes) n(w); w.WriteEndArray();

      w.WriteStartArray("meshes");
      foreach (var (name, prims, edges) in meshes)
      {
        w.WriteStartObject(); w.WriteString("name", name); w.WriteStartArray("primitives");
        // Material index m is the scene's own index, valid because materials are written in scene
        // order.
        foreach (var (p, n, i, m, uv) in prims)
        {
          w.WriteStartObject();
          w.WriteStartObject("attributes"); w.WriteNumber("POSITION", p); w.WriteNumber("NORMAL", n);
          if (uv is int t) w.WriteNumber("TEXCOORD_0", t);
          w.WriteEndObject();
          w.WriteNumber("indices", i); w.WriteNumber("material", m); w.WriteNumber("mode", Triangles);
          w.WriteEndObject();
        }
        if (edges is int ei)
        {
          // 边线是同一网格里的一个 LINES 图元。
          w.WriteStartObject();
          w.WriteStartObject("attributes"); w.WriteNumber("POSITION", ei); w.WriteEndObject();
          // 纯黑边线:用材料表尾部的 Edges 材料,不依赖查看器的默认色。
          w.WriteNumber("material", editor); w.WriteNumber("mode", Lines);
          w.WriteEndObject();
        }
        w.WriteEndArray(); w.WriteEndObject();
      }
      // Point-cloud meshes follow element meshes, matching the indices given to cloud nodes.
      foreach (var (name, pi, ci) in clouds)
      {
        w.WriteStartObject(); w.WriteString("name", name); w.WriteStartArray("primitives");
        w.WriteStartObject();
        w.WriteStartObject("attributes"); w.WriteNumber("POSITION", pi); w.WriteNumber("COLOR_0", ci);
        w.WriteEndObject();
        // Points carry COLOR_0 and no material.
        w.WriteNumber("mode", 0);   // POINTS
        w.WriteEndObject();
        w.WriteEndArray(); w.WriteEndObject();
      }
      w.WriteEndArray();

      // PBR:图像(GLB 里是缓冲 0 中原样的字节,.gltf 里是 data URI)+ 一个采样器 + 每个图像一个纹理。
      if (textured.Count > 0)
      {
        w.WriteStartArray("images");
        for (int i = 0; i < textured.Count; i++)
        {
          w.WriteStartObject(); w.WriteString("name", textured[i].Name);
          // GLB images point at raw bytes in buffer 0; the MIME type is required because there is
          // no URI.
          if (binary) { w.WriteNumber("bufferView", imageViews[i]); w.WriteString("mimeType", textured[i].Mime); }
          else w.WriteString("uri", "data:" + textured[i].Mime + ";base64," + Convert.ToBase64String(textured[i].Bytes));
          w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteStartArray("samplers"); w.WriteStartObject();
        // glTF sampler codes; one sampler is shared by all textures.
        w.WriteNumber("magFilter", 9729); w.WriteNumber("minFilter", 9987);   // LINEAR / LINEAR_MIPMAP_LINEAR。
        w.WriteNumber("wrapS", 10497); w.WriteNumber("wrapT", 10497);     // REPEAT。
        w.WriteEndObject(); w.WriteEndArray();
        w.WriteStartArray("textures");
        for (int i = 0; i < textured.Count; i++)
        {
          w.WriteStartObject();
          // Texture i always uses image i, so image indices serve as texture indices.
          w.WriteNumber("sampler", 0); w.WriteNumber("source", i);
          w.WriteEndObject();
        }
        w.WriteEndArray();
      }

      w.WriteStartArray("materials");
      for (int i = 0; i < scene.Materials.Count; i++)
      {
        MeshMaterial m = scene.Materials[i];
        // Each map lookup becomes null when the material has none.
        int? texture = textureOf.TryGetValue(i, out int t) ? t : null;
        int? normal = normalOf.TryGetValue(i, out int n) ? n : null;
        int? roughness = roughnessOf.TryGetValue(i, out int q) ? q : null;
        int? occlusion = occlusionOf.TryGetValue(i, out int o) ? o : null;
        // A colour map is multiplied by baseColorFactor, so the factor is white to keep the map's
        // colours.
        if (texture is int set)   // 颜色贴图的材料:基础色保白(因子与贴图相乘)。
          Material(w, m.Name, 1, 1, 1, m.Alpha, m.Category, set, m.Pbr, normal, roughness, occlusion);
        else
          Material(w, m.Name, Linear(m.R), Linear(m.G), Linear(m.B), m.Alpha, m.Category, null, m.Pbr, normal, roughness, occlusion);
      }
      // Written last, at index scene.Materials.Count, which the edge primitives use.
      if (wireframe) Material(w, "Edges", 0, 0, 0, 1, null);
      w.WriteEndArray();

      w.WriteStartArray("accessors");
      // Written in the order Buffers added them, matching the returned indices.
      foreach (var a in buffers.Accessors) { w.WriteStartObject(); a(w); w.WriteEndObject(); }
      w.WriteEndArray();
      w.WriteStartArray("bufferViews");
      foreach (var (offset, length, target) in buffers.Views)
      {
        w.WriteStartObject();
        w.WriteNumber("buffer", 0);   // 只有一个缓冲。
        w.WriteNumber("byteOffset", offset); w.WriteNumber("byteLength", length);
        // Image views have target 0, which is left out.
        if (target != 0) w.WriteNumber("target", target);
        w.WriteEndObject();
      }
      w.WriteEndArray();
      while (buffers.Bin.Length % 4 != 0) buffers.Bin.WriteByte(0);
      w.WriteStartArray("buffers"); w.WriteStartObject();
      w.WriteNumber("byteLength", buffers.Bin.Length);
      // GetBuffer avoids a copy; the length limits encoding to the written bytes.
      if (!binary) w.WriteString("uri", "data:application/octet-stream;base64," + Convert.ToBase64String(buffers.Bin.GetBuffer(), 0, (int)buffers.Bin.Length));
      w.WriteEndObject(); w.WriteEndArray();
      w.WriteEndObject();
    }   // JSON 写完才能拼 GLB(JSON 段在 BIN 段之前)。

    // .gltf is just the JSON text with its data URIs.
    if (!binary) return bin.ToArray();
    // GLB = 12 字节头 + JSON 段(空格补到 4)+ BIN 段(0 补到 4)。
    var json = bin.ToArray();
    // Rounds up to 4, e.g. 101 bytes become 104 with 3 spaces.
    int jsonPad = (json.Length + 3) & ~3;
    var buffer0 = buffers.Bin.ToArray();
    // 12-byte header, 8-byte JSON chunk header, padded JSON, then BIN header and data only when
    // buffer 0 is not empty.
    int total = 12 + 8 + jsonPad + (buffer0.Length is 0 ? 0 : 8 + buffer0.Length);
    var glb = new byte[total];
    BinaryPrimitives.WriteUInt32LittleEndian(glb, 0x46546C67);   // "glTF"
    // Container version 2.
    BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(4), 2);
    BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(8), (uint)total);
    BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(12), (uint)jsonPad);
    BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(16), 0x4E4F534A);  // "JSON"
    json.CopyTo(glb, 20);
    glb.AsSpan(20 + json.Length, jsonPad - json.Length).Fill(0x20);   // JSON 段补空格。
    if (buffer0.Length is not 0)
    {
      int at = 12 + 8 + jsonPad;
      BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(at), (uint)buffer0.Length);
      BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(at + 4), 0x004E4942);  // "BIN"
      buffer0.CopyTo(glb, at + 8);
    }
    return glb;
  }

  // 材料用到的扩展汇成 extensionsUsed:透射、折射率与发光强度各有一个 KHR 扩展。
  private static List<string> Extensions(MeshScene scene)
  {
    // Each test mirrors the one Material uses to emit that extension; they must stay in step so
    // every used extension is declared.
    var used = new List<string>();
    if (scene.Materials.Any(m => m.Pbr.Transmission > 0)) used.Add("KHR_materials_transmission");
    // 1.5 is glTF's default IOR, so only other values need the extension.
    if (scene.Materials.Any(m => Math.Abs(m.Pbr.Ior - 1.5) > 1e-6)) used.Add("KHR_materials_ior");
    if (scene.Materials.Any(m => m.Pbr.Emissive != null && m.Pbr.EmissiveStrength > 1)) used.Add("KHR_materials_emissive_strength");
    return used;
  }

  // 一个材料;颜色类别进 extras。
  private static void Material(Utf8JsonWriter w, string name, float r, float g, float b, float a, string? category, int? texture = null, MaterialLook? look = null, int? normal = null, int? roughness = null, int? occlusion = null)
  {
    // Falls back to Plain when no look is given, as for the edge material.
    MaterialLook pbr = look ?? MaterialLook.Plain;
    w.WriteStartObject(); w.WriteString("name", name);
    w.WriteStartObject("pbrMetallicRoughness");
    w.WriteStartArray("baseColorFactor"); w.WriteNumberValue(r); w.WriteNumberValue(g); w.WriteNumberValue(b); w.WriteNumberValue(a); w.WriteEndArray();
    if (texture is int t) { w.WriteStartObject("baseColorTexture"); w.WriteNumber("index", t); w.WriteEndObject(); }
    // Factors are rounded to 4 decimals to keep the JSON short.
    w.WriteNumber("metallicFactor", Math.Round(pbr.Metalness, 4));   // 金属/粗糙度的单值,有贴图时与纹素相乘。
    w.WriteNumber("roughnessFactor", Math.Round(pbr.Roughness, 4));
    if (roughness is int rg) { w.WriteStartObject("metallicRoughnessTexture"); w.WriteNumber("index", rg); w.WriteEndObject(); }
    w.WriteEndObject();   // pbrMetallicRoughness
    // Normal and occlusion textures sit outside pbrMetallicRoughness with their own scale and
    // strength.
    if (normal is int n) { w.WriteStartObject("normalTexture"); w.WriteNumber("index", n); w.WriteNumber("scale", Math.Round(pbr.NormalStrength, 4)); w.WriteEndObject(); }
    if (occlusion is int oc) { w.WriteStartObject("occlusionTexture"); w.WriteNumber("index", oc); w.WriteNumber("strength", Math.Round(pbr.AoStrength, 4)); w.WriteEndObject(); }
    // glTF 的 emissiveFactor 是线性 RGB:发光色按 sRGB 线性化。
    if (pbr.Emissive is string em)
    {
      // The emissive string is split into components and each is linearized like the base colour.
      var (er, eg, eb) = MeshScene.Rgb(em);
      w.WriteStartArray("emissiveFactor"); w.WriteNumberValue(Linear(er)); w.WriteNumberValue(Linear(eg)); w.WriteNumberValue(Linear(eb)); w.WriteEndArray();
    }
    // Alpha below 1 switches to BLEND; otherwise glTF's default OPAQUE applies.
    if (a < 1) w.WriteString("alphaMode", "BLEND");
    w.WriteBoolean("doubleSided", true);   // IFC 面的朝向不定。
    // Opens extensions only when one of the three conditions holds.
    if (pbr.Transmission > 0 || Math.Abs(pbr.Ior - 1.5) > 1e-6 || (pbr.Emissive is not null && pbr.EmissiveStrength > 1))
    {
      w.WriteStartObject("extensions");
      if (pbr.Transmission > 0) { w.WriteStartObject("KHR_materials_transmission"); w.WriteNumber("transmissionFactor", Math.Round(pbr.Transmission, 4)); w.WriteEndObject(); }
      if (Math.Abs(pbr.Ior - 1.5) > 1e-6) { w.WriteStartObject("KHR_materials_ior"); w.WriteNumber("ior", Math.Round(pbr.Ior, 4)); w.WriteEndObject(); }
      if (pbr.Emissive is not null && pbr.EmissiveStrength > 1) { w.WriteStartObject("KHR_materials_emissive_strength"); w.WriteNumber("emissiveStrength", Math.Round(pbr.EmissiveStrength, 4)); w.WriteEndObject(); }
      w.WriteEndObject();
    }
    if (category != null) { w.WriteStartObject("extras"); w.WriteString("category", category); w.WriteEndObject(); }
    w.WriteEndObject();
  }

}
