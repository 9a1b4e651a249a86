using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>An IFC element's geometry and properties as read from the file.</summary>
public sealed record ForeignBody(string GlobalId, string IfcClass, string Name, string TypeName,
    string ObjectType, string StoreyId, IReadOnlyList<Solid> Solids, IReadOnlyList<(Vec3 A, Vec3 B)> Lines, JsonObject Properties);

/// <summary>
/// Line edges riding along with an element's surfaces - a grid line's centreline, which isn't on the
/// mesh. Persisted as a plain coordinate array so it round-trips through the model package; each
/// segment is (x, y, z, x, y, z).
/// </summary>
public static class BodyLines
{
    public const string Key = "bodyLines";

    /// <summary>
    /// Each segment becomes its own six-number array, A then B; coordinates are rounded to six
    /// decimals so stored values stay short and stable.
    /// </summary>
    public static JsonArray Write(IEnumerable<(Vec3 A, Vec3 B)> segments) => new(segments.Select(s => (JsonNode)new JsonArray(
        R(s.A.X), R(s.A.Y), R(s.A.Z), R(s.B.X), R(s.B.Y), R(s.B.Z))).ToArray());

    public static List<(Vec3 A, Vec3 B)> Read(Entity e)
    {
        var list = new List<(Vec3, Vec3)>();
        // A missing or non-array attribute yields an empty list rather than failing.
        if (e.Attrs[Key] is not JsonArray a) return list;
        foreach (var node in a)
        {
            // Entries that are not six-element arrays are skipped silently, so one bad segment
            // does not drop the rest.
            if (node is not JsonArray s || s.Count != 6) continue;
            var v = s.Select(Json.Number).ToArray();
            // A segment is kept only when all six values parse as numbers; otherwise it is dropped
            // whole.
            if (v.All(x => x is not null)) list.Add((new Vec3(v[0]!.Value, v[1]!.Value, v[2]!.Value), new Vec3(v[3]!.Value, v[4]!.Value, v[5]!.Value)));
        }
        return list;
    }

    /// <summary>
    /// Example: 1.23456789 is stored as 1.234568.
    /// </summary>
    private static double R(double v) => Math.Round(v, 6);
}

/// <summary>
/// Recognises IFC elements. <see cref="IfcFile.Read"/> walks the payloads once and dispatches each entity to every
/// registered recogniser's <see cref="Recognize"/>.
/// </summary>
public interface IIfcRecognizer
{
    /// <summary>Claim the element (create a Zensaren element, or record that Zensaren won't draw it as one)
    /// and return its note, or <see langword="null"/> to pass it along.</summary>
    string? Recognize(IEdit edit, ForeignElement element, RecognitionContext ctx);

    /// <summary>The classes to dispatch to this recogniser. Default: all of them.</summary>
    bool Takes(string ifcClass) => true;

    /// <summary>Runs after the storey pass, once every wall exists, to resolve anything element-to-element.</summary>
    void Finish(IEdit edit, RecognitionContext ctx) { }
}
