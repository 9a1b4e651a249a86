/*
 * Reads a PLY mesh from bytes. It parses the text header into elements and their properties, then
 * reads every element's rows in header order through one value reader that handles ASCII words or
 * binary numbers of either byte order. Vertex rows build a list of positions and colours. Face
 * rows are fanned into triangles and grouped into one MeshPiece per colour, and each piece has its
 * own welder that merges equal positions. A face may only name vertices already read, so the
 * vertex element has to come before the faces.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using Zensaren.Geometry;

namespace Zensaren.Mesh;

/// <summary>
/// A PLY mesh (ASCII or binary, either byte order): its vertices and faces, one piece per
/// colour the faces or their first corners carry, grey where they carry none.
/// </summary>
public static class PlyMesh
{
    /// <summary>No colour is grey.</summary>
    private const string Grey = "#c9ced6";

    public static List<MeshPiece> Read(byte[] bytes, string name, List<string> notes)
    {
        // Only the first 65536 bytes are searched for the header, so a longer header is not found
        // and the file is rejected as not PLY.
        var text = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 65536));
        var endHeader = text.IndexOf("end_header", StringComparison.Ordinal);
        // ASCII decoding gives one character per byte, so this character index is also the byte
        // offset just past the newline that ends the end_header line.
        var dataAt = endHeader < 0 ? -1 : text.IndexOf('\n', endHeader) + 1;
        if (!text.StartsWith("ply", StringComparison.Ordinal) || dataAt <= 0) throw new FormatException("it is not a PLY file (it has no header).");
        string? format = null;
        var elements = new List<(string Name, long Count, List<(string Name, string Type, string? Count)> Props)>();
        // A list property line such as "property list uchar int vertex_indices" is stored as
        // (name, item type, count type); a scalar property has a null count type. Property lines
        // before any element are ignored.
        foreach (var line in text[..dataAt].Split('\n'))
        {
            // Splitting on null splits on any whitespace, which also drops a trailing carriage
            // return.
            var t = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length >= 2 && t[0] == "format") format = t[1];
            else if (t.Length >= 3 && t[0] == "element") elements.Add((t[1], long.Parse(t[2], CultureInfo.InvariantCulture), []));
            else if (t.Length >= 5 && t[0] == "property" && t[1] == "list" && elements.Count > 0) elements[^1].Props.Add((t[4], t[3], t[2]));
            else if (t.Length >= 3 && t[0] == "property" && elements.Count > 0) elements[^1].Props.Add((t[2], t[1], null));
        }
        if (format is not ("ascii" or "binary_little_endian" or "binary_big_endian")) throw new FormatException($"its format „{format}” is not ascii or binary.");
        if (!elements.Any(e => e.Name == "face" && e.Count > 0)) throw new FormatException("it has no faces: a PLY of points is read as a point cloud.");

        // One value at a time, whatever the encoding: the next word of the text, or the next number of its type.
        var at = dataAt;
        // In ASCII the whole body is split into words once and read by index; in binary this stays
        // empty and the byte offset advances instead.
        var words = format == "ascii" ? Encoding.ASCII.GetString(bytes, dataAt, bytes.Length - dataAt).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries) : [];
        var word = 0;
        var big = format == "binary_big_endian";
        double Next(string type)
        {
            if (format == "ascii") return word < words.Length ? double.Parse(words[word++], CultureInfo.InvariantCulture) : throw new FormatException("it ends before its data does.");
            // An unknown type is sized at 4 bytes here, and the switch below then throws on it.
            var size = type switch { "char" or "int8" or "uchar" or "uint8" => 1, "short" or "int16" or "ushort" or "uint16" => 2, "double" or "float64" => 8, _ => 4 };
            if (at + size > bytes.Length) throw new FormatException("it ends before its data does.");
            var s = bytes.AsSpan(at, size);
            at += size;
            return type switch
            {
                "char" or "int8" => (sbyte)s[0],
                "uchar" or "uint8" => s[0],
                "short" or "int16" => big ? BinaryPrimitives.ReadInt16BigEndian(s) : BinaryPrimitives.ReadInt16LittleEndian(s),
                "ushort" or "uint16" => big ? BinaryPrimitives.ReadUInt16BigEndian(s) : BinaryPrimitives.ReadUInt16LittleEndian(s),
                "int" or "int32" => big ? BinaryPrimitives.ReadInt32BigEndian(s) : BinaryPrimitives.ReadInt32LittleEndian(s),
                "uint" or "uint32" => big ? BinaryPrimitives.ReadUInt32BigEndian(s) : BinaryPrimitives.ReadUInt32LittleEndian(s),
                "float" or "float32" => big ? BinaryPrimitives.ReadSingleBigEndian(s) : BinaryPrimitives.ReadSingleLittleEndian(s),
                "double" or "float64" => big ? BinaryPrimitives.ReadDoubleBigEndian(s) : BinaryPrimitives.ReadDoubleLittleEndian(s),
                _ => throw new FormatException($"its type „{type}” is not one PLY knows."),
            };
        }
        // A channel as a byte: floats run from 0 to 1, integers from 0 to 255.
        static int Channel(double v, string type) => (int)Math.Clamp(type is "float" or "float32" or "double" or "float64" ? Math.Round(v * 255) : v, 0, 255);
        // All three of red, green and blue must be present. Each channel is scaled by its own
        // declared type: a float red of 0.5 rounds 127.5 to 128, giving "80".
        string? Colour(List<(string Name, string Type, string? Count)> props, Dictionary<string, double> row) =>
            row.TryGetValue("red", out var r) && row.TryGetValue("green", out var g) && row.TryGetValue("blue", out var b)
                ? $"#{Channel(r, props.First(p => p.Name == "red").Type):x2}{Channel(g, props.First(p => p.Name == "green").Type):x2}{Channel(b, props.First(p => p.Name == "blue").Type):x2}"
                : null;

        var title = Path.GetFileNameWithoutExtension(name);
        var vertices = new List<(Vec3 At, string? Colour)>();
        var pieces = new Dictionary<string, (MeshPiece Piece, MeshMath.Welder Weld)>();
        // Counts the faces dropped for having fewer than three corners.
        int small = 0;
        foreach (var (element, count, props) in elements)
            for (long i = 0; i < count; i++)
            {
                var row = new Dictionary<string, double>();
                List<int>? corners = null;
                foreach (var (prop, type, countType) in props)
                {
                    // Every property is read, even ones not used, so the reader stays in step with
                    // the data.
                    if (countType is null) { row[prop] = Next(type); continue; }
                    var n = (long)Next(countType);
                    // The count is checked against the file's length before the list is allocated.
                    if (n < 0 || n > bytes.Length) throw new FormatException("a list is longer than the file.");
                    var list = new List<int>((int)n);
                    for (long k = 0; k < n; k++) list.Add((int)Next(type));
                    if (prop is "vertex_indices" or "vertex_index") corners = list;
                }
                if (element == "vertex")
                    vertices.Add((new Vec3(row.GetValueOrDefault("x"), row.GetValueOrDefault("y"), row.GetValueOrDefault("z")), Colour(props, row)));
                else if (element == "face" && corners is not null)
                {
                    if (corners.Count < 3) { small++; continue; }
                    if (corners.Any(c => c < 0 || c >= vertices.Count)) throw new FormatException("a face names a vertex that is not there.");
                    // The face's own colour comes first, then the colour of its first vertex, then
                    // grey.
                    var colour = Colour(props, row) ?? vertices[corners[0]].Colour ?? Grey;
                    if (!pieces.TryGetValue(colour, out var piece))
                    {
                        // The first piece takes the file's title, and later pieces take "title 2",
                        // "title 3" and so on in the order their colours first appear.
                        var made = new MeshPiece(pieces.Count == 0 ? title : $"{title} {pieces.Count + 1}", colour, [], [], null, null);
                        pieces[colour] = piece = (made, new MeshMath.Welder(made.Vertices));
                    }
                    // Corner indices are mapped to this piece's welded vertices, so a position
                    // shared by several faces is stored once per piece.
                    var w = corners.Select(c => piece.Weld.Add(vertices[c].At)).ToList();
                    // A face of n corners is fanned from its first, and corners that weld together leave no triangle.
                    for (int k = 1; k + 1 < w.Count; k++)
                        if (w[0] != w[k] && w[k] != w[k + 1] && w[0] != w[k + 1]) piece.Piece.Triangles.Add((w[0], w[k], w[k + 1]));
                }
            }
        // Faces dropped for too few corners are reported through the caller's notes rather than as
        // an error.
        if (small > 0) notes.Add($"{small} face(s) of fewer than three corners were left out.");
        return pieces.Values.Select(p => p.Piece).ToList();
    }
}
