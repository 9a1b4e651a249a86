/*
 * Serializes a mesh scene into a Collada 1.4.1 document as UTF-8 bytes, written in a single
 * forward pass through an XmlWriter. Dae first writes effects and materials. It then writes one
 * geometry per element that has triangles or edge lines, recording each element's geometry id in a
 * dictionary. Last comes a node tree of project, building, groups and elements, which looks those
 * ids up to instance the geometry. Geometry builds shared position and normal sources through
 * Source and Input, and Identity ends every group and element node with an extra block of IFC
 * identity data.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using Zensaren.Platform;

namespace Zensaren.Mesh;

/// <summary>
/// Collada writer for the IFC geometry a <see cref="MeshScene"/> holds —
/// a take-home open document format. Triangles where geometry exists, a
/// <c>medges</c> line material where only wireframe survived (and alongside
/// the triangles where both exist).
/// <para>
/// XmlWriter does the escaping XML demands; the one thing it cannot say
/// right is a number — French locale writes 0.5 as <c>0,5</c>, which is
/// not a float — so <see cref="MeshMath.F"/> pins formatting to the
/// invariant culture.
/// </para>
/// </summary>
public static class ColladaWriter
{
    /// <summary>
    /// Collada 1.4.1 schema namespace, declared on the root element.
    /// </summary>
    private const string Ns = "http://www.collada.org/2005/11/COLLADASchema";

    /// <summary>
    /// Every name written to the document goes through the USD writer's identifier conversion, so
    /// both writers name things alike.
    /// </summary>
    static string Name(string name) => UsdWriter.Identifier(name);

    /// <summary>
    /// Returns the whole document as bytes. A given now pins the created and modified stamps;
    /// without it they come from the current UTC clock.
    /// </summary>
    public static byte[] Dae(MeshScene scene, DateTime? now = null)
    {
        using var stream = new MemoryStream();
        // UTF8Encoding(false) leaves out the byte order mark.
        var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, IndentChars = " " };
        using var w = XmlWriter.Create(stream, settings);
        w.WriteStartDocument();
        w.WriteStartElement("COLLADA", Ns);
        w.WriteAttributeString("version", "1.4.1");
        // ToUniversalTime makes the trailing Z true for a local now; as in .NET generally, an
        // Unspecified kind is treated as local and shifted.
        string stamp = (now ?? DateTime.UtcNow).ToUniversalTime()
            .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        w.WriteStartElement("asset");
        w.WriteStartElement("contributor");
        w.WriteElementString("authoring_tool", "Zensaren");
        w.WriteEndElement();
        w.WriteElementString("created", stamp);
        w.WriteElementString("modified", stamp);
        w.WriteStartElement("unit");
        w.WriteAttributeString("name", "meter");
        w.WriteAttributeString("meter", "1");
        w.WriteEndElement();
        w.WriteElementString("up_axis", "Z_UP");
        w.WriteEndElement();
        // At least six floats means at least one segment of two x, y, z points. The same test
        // decides, per element, whether lines are written further down.
        bool edges = scene.Groups.Any(g => g.Elements.SelectMany(x => x.Flatten()).Any(e => e.Edges.Length >= 6));
        // Material ids follow list position, m0 for the first scene material. Geometry's material
        // attribute m{index} and the bind lookup materials[i] both rely on this numbering.
        var materials = scene.Materials.Select((m, i) => (id: $"m{i}", name: Name(m.Name), m.R, m.G, m.B, m.Alpha, m.Pbr)).ToList<(string id, string name, float R, float G, float B, float Alpha, MaterialLook Pbr)>();
        // medges goes last so scene materials keep their index-based ids; it is black, opaque and
        // plain.
        if (edges)
            materials.Add(("medges", "Edges", 0f, 0f, 0f, 1f, MaterialLook.Plain));
        w.WriteStartElement("library_effects");
        foreach (var m in materials)
        {
            w.WriteStartElement("effect");
            w.WriteAttributeString("id", m.id + "-fx");
            w.WriteStartElement("profile_COMMON");
            w.WriteStartElement("technique");
            w.WriteAttributeString("sid", "common");
            w.WriteStartElement("lambert");
            // Emission is written only when the look defines an emissive colour, with alpha fixed
            // at 1.
            if (m.Pbr.Emissive is { } emissive)
            {
                var (er, eg, eb) = MeshScene.Rgb(emissive);
                w.WriteStartElement("emission");
                w.WriteElementString("color", $"{MeshMath.F(er)} {MeshMath.F(eg)} {MeshMath.F(eb)} 1");
                w.WriteEndElement();
            }
            w.WriteStartElement("diffuse");
            w.WriteStartElement("color");
            w.WriteAttributeString("sid", "diffuse");
            w.WriteString($"{MeshMath.F(m.R)} {MeshMath.F(m.G)} {MeshMath.F(m.B)} 1");
            w.WriteEndElement();
            w.WriteEndElement();
            // Shininess is approximated from roughness and metalness. Roughness 0.5 gives 0.5 ×
            // 0.1 = 0.05 with metalness 0, and 0.5 with metalness 1.
            double specularity = Math.Round((1 - m.Pbr.Roughness) * (0.1 + 0.9 * m.Pbr.Metalness), 4);
            // Values of 0.01 or less are dropped: roughness 0.95 with metalness 0 gives 0.005 and
            // writes no reflectivity.
            if (specularity > 0.01)
            {
                w.WriteStartElement("reflectivity");
                w.WriteElementString("float", MeshMath.F(specularity));
                w.WriteEndElement();
            }
            // Opaque materials write no transparency. With A_ONE, opacity is the transparent
            // colour's alpha times the factor 1, so an alpha of 0.3 renders 30% opaque.
            if (m.Alpha < 1f)
            {
                w.WriteStartElement("transparent");
                w.WriteAttributeString("opaque", "A_ONE");
                w.WriteElementString("color", "1 1 1 " + MeshMath.F(m.Alpha));
                w.WriteEndElement();
                w.WriteStartElement("transparency");
                w.WriteElementString("float", "1");
                w.WriteEndElement();
            }
            // 1.5 counts as the default index of refraction. It is written only when it differs
            // from that, or when the material transmits light.
            if (Math.Abs(m.Pbr.Ior - 1.5) > 1e-6 || m.Pbr.Transmission > 0)
            {
                w.WriteStartElement("index_of_refraction");
                w.WriteElementString("float", MeshMath.F(m.Pbr.Ior));
                w.WriteEndElement();
            }
            // Closes lambert, technique, profile_COMMON and effect, innermost first.
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndElement();
        }
        w.WriteEndElement();
        w.WriteStartElement("library_materials");
        foreach (var m in materials)
        {
            w.WriteStartElement("material");
            w.WriteAttributeString("id", m.id);
            w.WriteAttributeString("name", m.name);
            w.WriteStartElement("instance_effect");
            w.WriteAttributeString("url", "#" + m.id + "-fx");
            w.WriteEndElement();
            w.WriteEndElement();
        }
        w.WriteEndElement();
        // Maps each element given a geometry to that geometry's id, so the node pass can tell
        // geometry-bearing elements from pure assemblies.
        var geometryOf = new Dictionary<MeshElement, string>();
        w.WriteStartElement("library_geometries");
        // Geometry ids g0, g1, ... run across all groups in traversal order.
        int gi = 0;
        foreach (var group in scene.Groups)
            foreach (var e in group.Elements.SelectMany(x => x.Flatten()))
                if (e.Parts.Count != 0 || e.Edges.Length >= 6)
                {
                    // The same gid prefixes the geometry's source, vertex and array ids, and later
                    // its node id.
                    string gid = $"g{gi++}";
                    geometryOf[e] = gid;
                    Geometry(w, gid, e);
                }
        w.WriteEndElement();
        w.WriteStartElement("library_visual_scenes");
        w.WriteStartElement("visual_scene");
        w.WriteAttributeString("id", "scene");
        w.WriteAttributeString("name", Name(scene.Project));
        w.WriteStartElement("node");
        w.WriteAttributeString("id", "project");
        w.WriteAttributeString("name", Name(scene.Project));
        // A nonzero root offset becomes a translate on the project node, moving everything beneath
        // it; a zero offset writes no transform.
        var (rx, ry, rz) = scene.RootOffset;
        if (rx != 0 || ry != 0 || rz != 0)
        {
            w.WriteStartElement("translate");
            w.WriteAttributeString("sid", "location");
            w.WriteString($"{MeshMath.F(rx)} {MeshMath.F(ry)} {MeshMath.F(rz)}");
            w.WriteEndElement();
        }
        w.WriteStartElement("node");
        w.WriteAttributeString("id", "building");
        w.WriteAttributeString("name", Name(scene.Building));
        int si = 0, assemblies = 0;
        foreach (var group in scene.Groups)
        {
            w.WriteStartElement("node");
            w.WriteAttributeString("id", $"s{si++}");
            w.WriteAttributeString("name", Name(group.Name));
            foreach (var e in group.Elements)
                Node(e);
            // Identity comes after the child nodes because Collada requires extra to be a node's
            // last content. Groups pass no type and no storey.
            Identity(w, group.GlobalId, group.IfcClass, null, group.Name, null);
            w.WriteEndElement();
            // Local recursive function that shares w, the geometry lookup, the assemblies counter
            // and the current group's name.
            void Node(MeshElement e)
            {
                // Elements with geometry take their geometry id plus -node. Others get a0-node,
                // a1-node, ... from a counter shared by all groups, so ids stay unique.
                string id = geometryOf.TryGetValue(e, out var gid) ? gid + "-node" : $"a{assemblies++}-node";
                w.WriteStartElement("node");
                w.WriteAttributeString("id", id);
                w.WriteAttributeString("name", Name(e.Name));
                // gid is null when the lookup fails, so assemblies without geometry get no
                // instance_geometry.
                if (gid != null)
                {
                    w.WriteStartElement("instance_geometry");
                    w.WriteAttributeString("url", "#" + gid);
                    w.WriteStartElement("bind_material");
                    w.WriteStartElement("technique_common");
                    // Binds each distinct material index used by the element's parts, plus medges
                    // when it has lines. Symbol equals target because triangles and lines name
                    // their materials by these same ids.
                    foreach (string used in e.Parts.Select(p => p.Material).Distinct().Select(i => materials[i].id)
                        .Concat(e.Edges.Length >= 6 ? new[] { "medges" } : Array.Empty<string>()))
                    {
                        w.WriteStartElement("instance_material");
                        w.WriteAttributeString("symbol", used);
                        w.WriteAttributeString("target", "#" + used);
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                // A null Children list is treated as empty; children nest inside this node, ahead
                // of its extra block.
                foreach (var c in e.Children ?? new List<MeshElement>())
                    Node(c);
                // Elements carry their enclosing group's name as storey.
                Identity(w, e.GlobalId, e.IfcClass, e.Type, e.Name, group.Name);
                w.WriteEndElement();
            }
        }
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteStartElement("scene");
        w.WriteStartElement("instance_visual_scene");
        w.WriteAttributeString("url", "#scene");
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndDocument();
        // Close flushes the writer's buffer into the stream before ToArray reads it; reading
        // earlier could return a truncated document.
        w.Close();
        return stream.ToArray();
    }

    /// <summary>
    /// Writes an extra block under a custom technique profile carrying IFC identity; the type and
    /// storey elements are left out when null.
    /// </summary>
    static void Identity(XmlWriter w, string globalId, string ifcClass, string type, string name, string storey)
    {
        w.WriteStartElement("extra");
        w.WriteStartElement("technique");
        w.WriteAttributeString("profile", "Zensaren");
        w.WriteElementString("globalId", globalId);
        w.WriteElementString("ifcClass", ifcClass);
        if (type != null)
            w.WriteElementString("type", type);
        w.WriteElementString("name", name);
        if (storey != null)
            w.WriteElementString("storey", storey);
        w.WriteEndElement();
        w.WriteEndElement();
    }

    /// <summary>
    /// All parts and edges share one position source and one normal source. Triangles index both
    /// with the same offset-0 index, so each part needs exactly one normal per position.
    /// </summary>
    static void Geometry(XmlWriter w, string id, MeshElement e)
    {
        var positions = new List<float>();
        var normals = new List<float>();
        var byMaterial = new List<(int Material, List<int> Indices)>();
        foreach (var p in e.Parts)
        {
            // baseIndex, the vertex count so far, shifts this part's local indices into the shared
            // arrays: after a first part of 4 vertices, the second part's index 0 becomes 4.
            int baseIndex = positions.Count / 3;
            positions.AddRange(p.Positions);
            normals.AddRange(p.Normals);
            // FirstOrDefault yields a default tuple with null Indices when the material is new,
            // which marks a missing group.
            var group = byMaterial.FirstOrDefault(x => x.Material == p.Material);
            if (group.Indices == null)
            {
                group = (p.Material, new List<int>());
                byMaterial.Add(group);
            }
            // The tuple is a copy, but its list is the same object as the one in byMaterial, so
            // appending here updates that entry. Parts with the same material end up in one
            // triangles block.
            group.Indices.AddRange(p.Indices.Select(i => i + baseIndex));
        }
        // Edge points are appended after every part vertex, so lines index from here.
        int lineBase = positions.Count / 3;
        if (e.Edges.Length >= 6)
        {
            positions.AddRange(e.Edges);
            // One placeholder normal (0, 0, 1) per edge point keeps the normal source as long as
            // the position source.
            for (int i = 0; i < e.Edges.Length / 3; i++)
                normals.AddRange(new[] { 0f, 0f, 1f });
        }
        w.WriteStartElement("geometry");
        w.WriteAttributeString("id", id);
        w.WriteAttributeString("name", Name(e.Name));
        w.WriteStartElement("mesh");
        Source(w, id + "-positions", positions, ["X", "Y", "Z"]);
        Source(w, id + "-normals", normals, ["X", "Y", "Z"]);
        w.WriteStartElement("vertices");
        w.WriteAttributeString("id", id + "-vertices");
        w.WriteStartElement("input");
        w.WriteAttributeString("semantic", "POSITION");
        w.WriteAttributeString("source", "#" + id + "-positions");
        w.WriteEndElement();
        w.WriteEndElement();
        foreach (var (material, indices) in byMaterial)
        {
            w.WriteStartElement("triangles");
            w.WriteAttributeString("material", $"m{material}");
            // Count is in triangles, three indices each.
            w.WriteAttributeString("count", (indices.Count / 3).ToString(CultureInfo.InvariantCulture));
            Input(w, "VERTEX", id + "-vertices");
            Input(w, "NORMAL", id + "-normals");
            w.WriteElementString("p", string.Join(' ', indices));
            w.WriteEndElement();
        }
        if (e.Edges.Length >= 6)
        {
            // Each segment is six floats, two consecutive points; integer division drops any
            // leftover floats.
            int n = e.Edges.Length / 6;
            w.WriteStartElement("lines");
            w.WriteAttributeString("material", "medges");
            w.WriteAttributeString("count", n.ToString(CultureInfo.InvariantCulture));
            Input(w, "VERTEX", id + "-vertices");
            // Lines index the appended points in order: with 4 part vertices and 12 edge floats,
            // lineBase is 4, n is 2 and the list is 4 5 6 7.
            w.WriteElementString("p", string.Join(' ', Enumerable.Range(lineBase, n * 2)));
            w.WriteEndElement();
        }
        w.WriteEndElement();
        w.WriteEndElement();
    }

    /// <summary>
    /// Every input uses offset 0, so each index in p addresses all inputs of its primitive at once.
    /// </summary>
    static void Input(XmlWriter w, string semantic, string source)
    {
        w.WriteStartElement("input");
        w.WriteAttributeString("semantic", semantic);
        w.WriteAttributeString("source", "#" + source);
        w.WriteAttributeString("offset", "0");
        w.WriteEndElement();
    }

    /// <summary>
    /// Writes values as a flat float array plus an accessor that reads it in groups of
    /// names.Length. With X, Y, Z, 12 floats give count 12 on the array and 4 on the accessor.
    /// </summary>
    static void Source(XmlWriter w, string id, List<float> values, string[] names)
    {
        w.WriteStartElement("source");
        w.WriteAttributeString("id", id);
        w.WriteStartElement("float_array");
        w.WriteAttributeString("id", id + "-array");
        w.WriteAttributeString("count", values.Count.ToString(CultureInfo.InvariantCulture));
        w.WriteString(string.Join(' ', values.Select(MeshMath.F)));
        w.WriteEndElement();
        w.WriteStartElement("technique_common");
        w.WriteStartElement("accessor");
        w.WriteAttributeString("source", "#" + id + "-array");
        w.WriteAttributeString("count", (values.Count / names.Length).ToString(CultureInfo.InvariantCulture));
        w.WriteAttributeString("stride", names.Length.ToString(CultureInfo.InvariantCulture));
        foreach (var name in names)
        {
            w.WriteStartElement("param");
            w.WriteAttributeString("name", name);
            w.WriteAttributeString("type", "float");
            w.WriteEndElement();
        }
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndElement();
    }
}
