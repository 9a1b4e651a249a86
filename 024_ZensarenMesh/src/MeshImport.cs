using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mesh;

/// <summary>
/// Brings a triangle mesh into the model as proxies, one per piece or per shared element.
/// </summary>
/// <remarks>
/// <para>
/// The small part of glTF it needs (triangles, the node hierarchy and a piece's colour
/// and material name) is read here against the spec itself.
/// </para>
/// <para>
/// <b>Which way is up.</b> A glTF is always Y-up and is turned into the building's Z-up
/// here. An OBJ is taken as Y-up and the other formats as Z-up, unless <c>up</c> says
/// otherwise.
/// </para>
/// </remarks>
public static class MeshImport
{
    /// <summary>No material is grey.</summary>
    private const string Grey = "#c9ced6";

    /// <summary>How deep a glTF node hierarchy may go.</summary>
    private const int MaxDepth = 256;

    /// <summary>The file kinds this importer reads.</summary>
    public static readonly string[] Formats = ["obj", "stl", "gltf", "glb", "ply"];

    /// <summary>
    /// Reads the named mesh and decomposes it into proxies in a group that undoes
    /// as one step.
    /// </summary>
    public static MeshImportResult Run(
        Session session,
        byte[] bytes,
        string name,
        JsonObject options,
        string? folder,
        out Diff diff)
    {
        // The file kind is chosen by its extension only, not by what the bytes hold.
        var extension = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
        var notes = new List<string>();
        List<MeshPiece> pieces;
        try
        {
            pieces = extension switch
            {
                "obj" => Obj(bytes, notes),
                "stl" => Stl(bytes, Path.GetFileNameWithoutExtension(name)),
                "gltf" or "glb" => Gltf(bytes, extension == "glb", folder, notes),
                "ply" => PlyMesh.Read(bytes, name, notes),
                _ => throw new CommandException($"„{name}” is not a mesh Zensaren reads (OBJ, STL, glTF, GLB, PLY).")
            };
        }
        catch (Exception failure) when (failure is FormatException or IndexOutOfRangeException
            or ArgumentException or InvalidDataException
            or System.Text.Json.JsonException or KeyNotFoundException
            or InvalidCastException or InvalidOperationException or NullReferenceException
            or OverflowException)
        {
            // Only the failures a malformed file can cause are turned into a message for the user;
            // others pass on unchanged.
            throw new CommandException($"„{name}” could not be read: {failure.Message}");
        }

        // Pieces left empty, e.g. by skipping flat triangles, are dropped before anything is
        // counted or made.
        pieces = pieces.Where(p => p.Triangles.Count > 0).ToList();
        if (pieces.Count == 0) throw new CommandException($"„{name}” holds no triangles.");

        // A scale that is missing, zero or negative is taken as 1.
        double scale = Json.Number(options["scale"]) is > 0 and var given ? given : 1;
        // A glTF is always Y-up. The others follow `up`; without it an OBJ is taken
        // as Y-up and the rest as Z-up.
        string up = extension is "gltf" or "glb" ? "y" : (string?)options["up"] ?? (extension == "obj" ? "y" : "z");
        // An `at` with fewer than three numbers places the mesh at the origin.
        Vec3 at = options["at"] is JsonArray a && a.Count >= 3
                 && Json.Number(a[0]) is { } x && Json.Number(a[1]) is { } y && Json.Number(a[2]) is { } z
            ? new Vec3(x, y, z)
            : Vec3.Zero;

        // Scaled, turned Z-up, then moved to where it is placed.
        Vec3 Place(Vec3 p)
        {
            var q = p * scale;
            // "-y" turns the model so its −Y points up; any value other than "y" or "-y" leaves
            // the axes as they are.
            var shifted = up switch
            {
                "y" => MeshMath.FromYUp(q.X, q.Y, q.Z),
                "-y" => new Vec3(q.X, q.Z, -q.Y),
                _ => q
            };
            return shifted + at;
        }
        // Vertices are placed in the pieces themselves, before any joining, so a joined element is
        // already in place.
        foreach (var p in pieces)
            for (int i = 0; i < p.Vertices.Count; i++) p.Vertices[i] = Place(p.Vertices[i]);

        // "As one element": every piece joined into one, each piece's triangles
        // renumbered past the vertices that came before it.
        if (Flag(options["oneElement"]) && pieces.Count > 1)
        {
            // The joined element takes the first piece's colour and has no part name or element of
            // its own, so it makes one proxy.
            var whole = new MeshPiece(Path.GetFileNameWithoutExtension(name), pieces[0].Color,
                [], [], null, null);
            foreach (var p in pieces)
            {
                // Each piece's indices are moved past the vertices already joined, e.g. a second
                // piece's vertex 0 after a first piece of 8 vertices becomes 8.
                int off = whole.Vertices.Count;
                whole.Vertices.AddRange(p.Vertices);
                whole.Triangles.AddRange(p.Triangles.Select(t => (t.A + off, t.B + off, t.C + off)));
            }
            pieces = [whole];
        }

        int elements = 0;
        bool editable = options["editable"] is JsonValue ev && ev.TryGetValue<bool>(out var ek) && ek;
        EditableReport? report = null;
        var made = new List<string>();
        diff = session.Edit($"Import {name}", outer => Groups.Around(outer, Path.GetFileNameWithoutExtension(name), edit =>
        {
            string? storeyId = (string?)options["storeyId"];
            // A storey id that is missing or names no storey falls back to a storey made or found
            // for the product.
            var storey = storeyId is { Length: > 0 } && edit.Model.Get(storeyId) is { Class: "IfcBuildingStorey" } s
                ? s
                : Spatial.EnsureStorey(edit, session.Product);
            // Pieces naming the same element share one proxy; a piece with no element gets a key
            // of its own from its position, which a real element name starting with a null
            // character cannot match.
            foreach (var group in pieces.Select((p, i) => (Piece: p, At: i)).GroupBy(x => x.Piece.Element ?? $"\0{x.At}"))
            {
                var parts = group.Select(x => x.Piece).ToList();
                var attrs = new JsonObject
                {
                    ["body"] = StoredBodies.Write(parts.Select(p =>
                        (p.Name, p.Color, (IReadOnlyList<Vec3>)p.Vertices, (IReadOnlyList<(int, int, int)>)p.Triangles))),
                    ["source"] = name
                };
                var proxy = new Entity(edit.NewId(), "IfcBuildingElementProxy",
                    parts[0].Element ?? parts[0].Name, attrs, null);
                edit.Add(proxy);
                made.Add(proxy.Id);
                Spatial.Contain(edit, storey.Id, proxy.Id);
                elements++;
            }
            // Editable references are made only after every proxy exists, inside the same undo
            // step.
            if (editable)
                report = EditableReferences.Make(edit, session.Catalog, made, 5000);
        }));
        // The triangle count is taken after joining, which keeps every triangle, so it is the same
        // either way.
        return new MeshImportResult(elements, pieces.Sum(p => p.Triangles.Count), notes, report);
    }

    // ----- OBJ -----

    /// <summary>
    /// One piece per <c>o</c>/<c>g</c> and per change of material colour, every face
    /// fanned along its corners. Polygon faces fan exactly when convex.
    /// A face naming a vertex it does not have is a FormatException, not an
    /// IndexOutOfRangeException.
    /// </summary>
    public static List<MeshPiece> Obj(byte[] bytes, List<string> notes)
    {
        var verts = new List<Vec3>();
        var pieces = new List<MeshPiece>();
        var taken = new HashSet<string>();
        MeshPiece? cur = null;
        var map = new Dictionary<int, int>(); // obj vertex index -> welded index, per piece
        string name = "Object", color = Grey;

        // The piece is only closed here; a new one is made at the next face, so a group with no
        // faces makes no piece.
        void Piece(string n)
        {
            cur = null;
            name = n;
        }

        string text = System.Text.Encoding.UTF8.GetString(bytes);
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var f = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            switch (f[0])
            {
                case "v":
                    if (f.Length < 4) break; // `v`, then fewer than three numbers: not a vertex
                    verts.Add(new Vec3(Num(f[1]), Num(f[2]), Num(f[3])));
                    break;
                case "o" or "g":
                    Piece(f.Length > 1 ? string.Join(' ', f.Skip(1)) : "Object");
                    break;
                case "usemtl":
                    if (f.Length <= 1) break;
                    color = HashColor(f[1]);
                    // Only an open piece of another colour is closed; the next face starts a new
                    // one under the same name, renumbered if taken.
                    if (cur != null && cur.Color != color) cur = null; // a new piece per colour
                    break;
                case "f" when f.Length >= 4:
                    if (cur == null)
                    {
                        // A name already taken gets the piece's number after it, so two groups
                        // both named "Box" become "Box" and "Box 2".
                        cur = new MeshPiece(taken.Add(name) ? name : name + " " + (pieces.Count + 1),
                            color, [], [], null, null);
                        taken.Add(cur.Name);
                        pieces.Add(cur);
                        map = [];
                    }
                    var corners = new List<int>();
                    foreach (var c in f.Skip(1))
                    {
                        int at = int.Parse(c.Split('/')[0], CultureInfo.InvariantCulture);
                        // OBJ indices start at 1, and a negative one counts back from the vertices
                        // read so far. Example: with 10 vertices, 3 is index 2 and −1 is index 9.
                        int index = at > 0 ? at - 1 : verts.Count + at;
                        if (index < 0 || index >= verts.Count)
                            throw new FormatException($"a face names vertex {at}, which is not there.");
                        // Each piece keeps its own copy of the vertices it uses, numbered in the
                        // order its faces first name them; map is reset with every new piece.
                        if (!map.TryGetValue(index, out int w)) { w = cur.Vertices.Count; cur.Vertices.Add(verts[index]); map[index] = w; }
                        corners.Add(w);
                    }
                    // A face of n corners becomes n − 2 triangles sharing its first corner, e.g. a
                    // quad 0,1,2,3 gives (0,1,2) and (0,2,3).
                    for (int i = 1; i + 1 < corners.Count; i++) cur.Triangles.Add((corners[0], corners[i], corners[i + 1]));
                    break;
            }
        }
        if (text.Contains("mtllib")) notes.Add("The OBJ's material library was not read: its pieces take a colour per material name.");
        return pieces;
    }

    /// <summary>Each material name its own light colour.</summary>
    private static string HashColor(string s)
    {
        uint hash = 0;
        foreach (char c in s) hash = hash * 31 + c;
        // Each channel takes 150 to 229, keeping every colour light. Example: a hash of 6500 gives
        // r = 150 + 20, g = 150 + 1, b = 150 + 1.
        uint r = 150 + hash % 80, g = 150 + (hash / 80) % 80, b = 150 + (hash / 6400) % 80;
        return $"#{r:x2}{g:x2}{b:x2}";
    }

    // ----- STL -----

    /// <summary>Binary unless the file is plainly a text STL, which is read as text.</summary>
    public static List<MeshPiece> Stl(byte[] bytes, string name)
    {
        var piece = new MeshPiece(name, Grey, [], [], null, null);
        var weld = new MeshMath.Welder(piece.Vertices);

        int V(double x, double y, double z) => weld.Add(new Vec3(x, y, z));

        if (IsBinaryStl(bytes))
        {
            uint n = BitConverter.ToUInt32(bytes, 80);
            for (uint i = 0; i < n; i++)
            {
                // Each facet is 50 bytes after the 84-byte header: a 12-byte normal, three 12-byte
                // corners and a 2-byte attribute count. Example: facet 2 starts at 84 + 100 = 184,
                // its first corner at 196.
                int at = 84 + (int)(50 * i) + 12; // the facet normal, then three 12-byte corners
                int P(int k) => V(BitConverter.ToSingle(bytes, at + 12 * k),
                                  BitConverter.ToSingle(bytes, at + 12 * k + 4),
                                  BitConverter.ToSingle(bytes, at + 12 * k + 8));
                int a = P(0), b = P(1), c = P(2);
                // A facet whose corners weld to the same vertex is skipped, as it has no area.
                if (a != b && b != c && a != c) piece.Triangles.Add((a, b, c));
            }
            return [piece];
        }

        var corners = new List<int>();
        foreach (var raw in System.Text.Encoding.UTF8.GetString(bytes).Split('\n'))
        {
            var f = raw.Trim().Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (f.Length >= 4 && f[0] == "vertex") corners.Add(V(Num(f[1]), Num(f[2]), Num(f[3])));
            else if (f.Length >= 1 && f[0] == "endfacet")
            {
                for (int i = 1; i + 1 < corners.Count; i++)
                    if (corners[0] != corners[i] && corners[i] != corners[i + 1] && corners[0] != corners[i + 1])
                        piece.Triangles.Add((corners[0], corners[i], corners[i + 1]));
                corners.Clear();
            }
        }
        // A file of 84 bytes or more that yields no triangle as text was neither kind; a shorter
        // one is let through as an empty piece and is refused later as holding no triangles.
        if (piece.Triangles.Count == 0 && bytes.Length >= 84) throw new FormatException("it is neither a binary STL nor a text one.");
        return [piece];
    }

    /// <summary>
    /// True when the file is exactly the size 84 + 50·triangles says, or bigger than
    /// that without plainly being a text STL.
    /// </summary>
    private static bool IsBinaryStl(byte[] bytes)
    {
        if (bytes.Length < 84) return false;
        // The count is widened to long so 50 times a large header count cannot overflow. Example:
        // 2 triangles means exactly 184 bytes.
        long n = 84L + 50L * BitConverter.ToUInt32(bytes, 80);
        if (n == bytes.Length) return true;
        // Smaller than the count says cannot hold the facets, so it is read as text.
        if (n > bytes.Length) return false;
        // Bigger than the count says can still be a text STL, or a binary one with more
        // after its facets. It is read as text only when it plainly is one: it opens
        // with "solid" and names a "facet".
        string head = System.Text.Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 1024)).TrimStart();
        // Binary unless both hold; a binary STL whose 80-byte header happens to open with "solid"
        // is still taken as binary unless "facet" also appears in its first 1024 bytes.
        return !head.StartsWith("solid", StringComparison.Ordinal) || !head.Contains("facet", StringComparison.Ordinal);
    }

    // ----- glTF -----

    /// <summary>
    /// glTF, read against the specification rather than against a converter's output:
    /// the accessors' three component types, a view's byte stride, and the node
    /// hierarchy that carries the meshes to where they stand.
    /// </summary>
    public static List<MeshPiece> Gltf(byte[] bytes, bool glb, string? folder, List<string> notes)
    {
        byte[]? binary = null;
        JsonNode doc;
        if (glb)
        {
            if (bytes.Length < 20 || BitConverter.ToUInt32(bytes, 0) != 0x46546C67)
                throw new FormatException("it is not a GLB (its magic number is wrong).");
            int at = 12;
            doc = null!;
            while (at + 8 <= bytes.Length)
            {
                uint length = BitConverter.ToUInt32(bytes, at);
                // The chunk's end is checked as a long, so a huge length cannot wrap past the test
                // and make the range below fail.
                if (at + 8L + length > bytes.Length) throw new FormatException("a GLB chunk runs past the end of the file.");
                int payload = (int)length;
                uint type = BitConverter.ToUInt32(bytes, at + 4);
                if (type == 0x4E4F534A)
                    doc = JsonNode.Parse(System.Text.Encoding.UTF8.GetString(bytes, at + 8, payload))!;
                else if (type == 0x004E4942) binary = bytes[(at + 8)..(at + 8 + payload)];
                // A chunk of any other type is stepped over, not read.
                at += 8 + (int)length;
            }
            if (doc == null) throw new FormatException("the GLB has no JSON chunk.");
        }
        else doc = JsonNode.Parse(System.Text.Encoding.UTF8.GetString(bytes))
            ?? throw new FormatException("its JSON is empty.");

        var buffers = new List<byte[]>();
        foreach (var b in doc["buffers"]?.AsArray() ?? [])
        {
            string? uri = (string?)b?["uri"];
            if (uri == null) buffers.Add(binary ?? throw new FormatException("a buffer without a uri needs a GLB's binary chunk."));
            else if (uri.StartsWith("data:", StringComparison.Ordinal))
                buffers.Add(Convert.FromBase64String(uri[(uri.IndexOf(',') + 1)..]));
            else if (folder is not { } g || !File.Exists(HostFiles.Check(Path.Combine(g, Uri.UnescapeDataString(uri)))))
                throw new FormatException($"its buffer „{uri}” is a file beside it: open the .gltf from its folder on the desktop, or use a .glb.");
            else buffers.Add(File.ReadAllBytes(HostFiles.Check(Path.Combine(g, Uri.UnescapeDataString(uri)))));
        }
        var views = doc["bufferViews"]?.AsArray() ?? [];
        var accessors = doc["accessors"]?.AsArray() ?? [];
        var meshes = doc["meshes"]?.AsArray() ?? [];
        var materials = doc["materials"]?.AsArray() ?? [];
        var nodes = doc["nodes"]?.AsArray() ?? [];

        // One accessor, read by the byte its buffer view names, at the stride the
        // spec gives when the view does not say.
        (byte[] data, int at, int stride, int count) Span(int accessor, int size)
        {
            var acc = accessors[accessor] ?? throw new FormatException($"accessor {accessor} is missing.");
            var view = views[Int(acc, "bufferView", $"accessor {accessor}")] ?? throw new FormatException($"the view of accessor {accessor} is missing.");
            var buffer = buffers[Int(view, "buffer", $"a view of accessor {accessor}")];
            // The accessor's offset is added to its view's, and a view without a stride is packed
            // tight at the element size. Example: offset 8, stride 12, count 3 reaches byte 8 +
            // 2·12 + 12 = 44, so a buffer shorter than 44 bytes is refused here rather than read
            // past its end.
            int offset = ((int?)view["byteOffset"] ?? 0) + (int)(acc["byteOffset"] ?? 0);
            int stride = (int)(view["byteStride"] ?? size);
            int count = Int(acc, "count", $"accessor {accessor}");
            // The last element starts at offset + (count − 1)·stride and runs size bytes further;
            // the sum is taken as a long so a large count cannot wrap it below the buffer's
            // length.
            if (offset < 0 || stride < size || count < 0 || (count > 0 && offset + (long)(count - 1) * stride + size > buffer.Length))
                throw new FormatException($"accessor {accessor} runs past the end of its buffer.");
            return (buffer, offset, stride, count);
        }
        List<Vec3> Positions(int accessor)
        {
            var acc = accessors[accessor] ?? throw new FormatException($"accessor {accessor} is missing.");
            if (Int(acc, "componentType", $"accessor {accessor}") != 5126 || (string?)acc["type"] != "VEC3")
                throw new FormatException("its positions are not floats in threes.");
            var (data, at, stride, count) = Span(accessor, 12);
            var ps = new List<Vec3>(count);
            for (int i = 0; i < count; i++)
            {
                int a = at + i * stride;
                ps.Add(new Vec3(BitConverter.ToSingle(data, a), BitConverter.ToSingle(data, a + 4), BitConverter.ToSingle(data, a + 8)));
            }
            return ps;
        }
        List<int> Indices(int accessor)
        {
            int type = Int(accessors[accessor] ?? throw new FormatException($"accessor {accessor} is missing."), "componentType", $"accessor {accessor}");
            int width = type switch { 5121 => 1, 5123 => 2, 5125 => 4, _ => throw new FormatException("its indices are not bytes, shorts or ints.") };
            var (data, at, stride, count) = Span(accessor, width);
            var ix = new List<int>(count);
            for (int i = 0; i < count; i++)
            {
                int a = at + i * stride;
                ix.Add((int)(width == 2 ? BitConverter.ToUInt16(data, a) : width == 4 ? BitConverter.ToUInt32(data, a) : data[a]));
            }
            return ix;
        }
        string Colour(JsonNode? prim)
        {
            if ((int?)prim?["material"] is not { } m || m >= materials.Count) return Grey;
            var c = materials[m]?["pbrMetallicRoughness"]?["baseColorFactor"];
            if (c is not JsonArray arr || arr.Count < 3) return Grey;
            // Each factor is clamped to 0–1 before scaling to a byte, so 0.5 becomes 128 and 1.2
            // becomes 255; alpha is ignored.
            int E(int k) => (int)Math.Round(Math.Clamp((double)arr[k]!, 0, 1) * 255);
            return $"#{E(0):x2}{E(1):x2}{E(2):x2}";
        }
        string? PartName(JsonNode? prim)
        {
            if ((int?)prim?["material"] is not { } m || m >= materials.Count) return null;
            return (string?)materials[m]?["name"];
        }

        var pieces = new List<MeshPiece>();
        int skipped = 0;
        var placed = new HashSet<int>();
        var path = new HashSet<int>();
        void Node(int index, double[] parent, int depth)
        {
            if (path.Contains(index)) throw new FormatException("the node hierarchy has a cycle.");
            if (depth > MaxDepth) throw new FormatException($"the node hierarchy is deeper than {MaxDepth} levels.");
            // A node reached twice through different parents is read once only, at the first path;
            // path, unlike placed, holds only the chain now being walked, so a node seen again
            // there is a cycle, not a shared child.
            if (!placed.Add(index)) return;
            path.Add(index);
            var n = nodes[index] ?? throw new FormatException($"node {index} is missing.");
            // World is parent after own, so a child's point goes through its own placement first
            // and its parents' after, outermost last.
            double[] world = Mul(parent, Matrix(n));
            if ((int?)n["mesh"] is { } m && m < meshes.Count)
            {
                var mesh = meshes[m]!;
                string name = (string?)n["name"] ?? (string?)mesh["name"] ?? $"Mesh {m}";
                foreach (var p in mesh["primitives"]?.AsArray() ?? [])
                {
                    // Only triangle lists (mode 4, or no mode) are read; any other mode is counted
                    // and reported in the notes.
                    if ((int?)p?["mode"] is not (null or 4)) { skipped++; continue; }
                    if ((int?)p?["attributes"]?["POSITION"] is not { } pa) continue;
                    var world3 = Positions(pa).Select(v => Apply(world, v)).ToList();
                    var idx = (int?)p!["indices"] is { } ia ? Indices(ia) : Enumerable.Range(0, world3.Count).ToList();
                    if (idx.Any(k => k < 0 || k >= world3.Count))
                        throw new FormatException($"a primitive of mesh {m} names a vertex it does not have.");
                    var vs = new List<Vec3>();
                    var weld = new MeshMath.Welder(vs);
                    // Each glTF vertex is mapped to its welded index, so corners that land on one
                    // point share one vertex and the triangles below index the welded list.
                    var again = world3.Select(weld.Add).ToArray();
                    // A node that mirrors (a negative determinant) turns its faces inside
                    // out, so their winding is reversed.
                    bool flip = Det(world) < 0;
                    var ts = new List<(int, int, int)>();
                    for (int i = 0; i + 2 < idx.Count; i += 3)
                    {
                        int a = again[idx[i]], b = again[idx[i + 1]], c = again[idx[i + 2]];
                        // A triangle whose welded corners coincide is dropped, as it has no area.
                        if (a != b && b != c && a != c) ts.Add(flip ? (a, c, b) : (a, b, c));
                    }
                    pieces.Add(new(name, Colour(p), vs, ts, PartName(p), null));
                }
            }
            foreach (var c in n["children"]?.AsArray() ?? [])
                Node((int?)c ?? throw new FormatException($"node {index} has an empty child."), world, depth + 1);
            path.Remove(index);
        }

        double[] identity = [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1];
        // Which nodes a scene starts from, or else the roots the file does not point at.
        var scenes = doc["scenes"]?.AsArray();
        int s = (int?)doc["scene"] ?? 0;
        // A scene index past the scenes, or no scenes at all, falls through to the roots no node
        // points at.
        var roots = scenes is not null && s < scenes.Count ? scenes[s]?["nodes"]?.AsArray().Select(x => (int)x!).ToList() : null;
        // A .gltf with no scene of its own starts from the nodes no other node points at:
        // reading ALL the nodes instead begins a second time at every child, and the
        // meshes come in a second time at each one's own transform.
        if (roots == null)
        {
            // Every node named as a child is collected, so the nodes left over are the roots.
            var children = nodes.SelectMany(n => n?["children"]?.AsArray().Select(c => (int)c!) ?? []).ToHashSet();
            roots = Enumerable.Range(0, nodes.Count).Where(i => !children.Contains(i)).ToList();
        }
        foreach (var root in roots) Node(root, identity, 0);
        if (skipped > 0) notes.Add($"{skipped} primitive(s) of lines or points were left out.");
        return pieces;
    }

    /// <summary>A node's own placement: its matrix, or the translation, rotation (a quaternion) and scale composed in glTF's order — scale, then rotation, then translation.</summary>
    private static double[] Matrix(JsonNode node)
    {
        if (node["matrix"] is JsonArray m && m.Count == 16)
            return m.Select(x => (double)x!).ToArray(); // already column-major

        var t = node["translation"] is JsonArray ta ? ta.Select(x => (double)x!).ToArray() : [0, 0, 0];
        var r = node["rotation"] is JsonArray ra ? ra.Select(x => (double)x!).ToArray() : [0, 0, 0, 1];
        var s = node["scale"] is JsonArray sa ? sa.Select(x => (double)x!).ToArray() : [1, 1, 1];
        double x = r[0], y = r[1], z = r[2], w = r[3];
        var rot = new[]
        {
            new[] {1-2*(y*y+z*z), 2*(x*y+z*w),  2*(x*z-y*w)},
            new[] {2*(x*y-z*w),   1-2*(x*x+z*z), 2*(y*z+x*w)},
            new[] {2*(x*z+y*w),   2*(y*z-x*w),  1-2*(x*x+y*y)},
        };
        var columns = new[]
        {
            rot[0][0]*s[0], rot[0][1]*s[0], rot[0][2]*s[0], 0,
            rot[1][0]*s[1], rot[1][1]*s[1], rot[1][2]*s[1], 0,
            rot[2][0]*s[2], rot[2][1]*s[2], rot[2][2]*s[2], 0,
            t[0], t[1], t[2], 1,
        };
        return columns;
    }

    /// <summary>Matrix product in the convention above.</summary>
    private static double[] Mul(double[] a, double[] b) // a after b  (column-vector convention)
    {
        var o = new double[16];
        for (int c = 0; c < 4; c++)
            for (int r = 0; r < 4; r++)
                for (int k = 0; k < 4; k++)
                    o[c * 4 + r] += a[k * 4 + r] * b[c * 4 + k];
        return o;
    }

    private static Vec3 Apply(double[] a, Vec3 p) => new(
        a[0] * p.X + a[4] * p.Y + a[8] * p.Z + a[12],
        a[1] * p.X + a[5] * p.Y + a[9] * p.Z + a[13],
        a[2] * p.X + a[6] * p.Y + a[10] * p.Z + a[14]);

    private static double Det(double[] a) =>
        a[0] * (a[5] * a[10] - a[9] * a[6]) - a[4] * (a[1] * a[10] - a[9] * a[2]) + a[8] * (a[1] * a[6] - a[5] * a[2]);

    private static int Int(JsonNode node, string key, string what)
        => (int?)node[key] ?? throw new FormatException($"{what} has no {key}.");

    private static bool Flag(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    private static double Num(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
}
