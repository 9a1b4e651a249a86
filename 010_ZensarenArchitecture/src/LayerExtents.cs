using System.Text.Json.Nodes;
using Zensaren.Architecture.Roofs;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// Layer extents: a layer of a wall, a floor or a roof reaching past its element's edge (a positive
/// offset) or stopping short of it (a negative one), kept under "layerExtents" on the element or
/// on its type.
/// </summary>
public static partial class LayerExtents
{
    /// <summary>One stored row: the layer, the edge it reaches at (a wall's start, end, bottom or
    /// top; a floor's or a roof's outline, or one edge of it by index), the offset, and whether the
    /// reach cuts the elements it runs into.</summary>
    public sealed record Extent(int Layer, string Edge, int? Index, double Offset, bool Cuts = false)
    {
        /// <summary>The row as it is stored.</summary>
        public JsonObject ToJson()
        {
            var o = new JsonObject { ["layer"] = Layer, ["edge"] = Edge };
            if (Index is { } i) o["index"] = i;
            o["offset"] = Offset;
            if (Cuts) o["cuts"] = true;
            return o;
        }
    }

    /// <summary>A solid an extent adds: its body, material, name and part key, whether its layer is
    /// the core, and its bottom and top.</summary>
    public sealed record Piece(Solid Solid, string Material, string Name, string Key, bool Core, double Z0, double Z1);

    /// <summary>The cutter the platform hands other elements' parts to: each is trimmed by the
    /// reaching layers that cut.</summary>
    public sealed class Cuts : ILayerExtentCuts
    {
        public List<GeometryPart> Apply(Entity target, IModelView m, IServices services, List<GeometryPart> parts, List<string> problems)
            => CutBy(target, m, services, parts, problems);
    }

    /// <summary>The edges a wall's layer reaches at.</summary>
    public static readonly string[] WallEdges = ["start", "end", "bottom", "top"];

    /// <summary>The rows an element or a type holds itself; malformed rows are skipped.</summary>
    public static IReadOnlyList<Extent> Of(Entity e)
    {
        var list = new List<Extent>();
        if (e?.Attrs[LayerExtentReads.AttrKey] is not JsonArray rows) return list;
        foreach (var row in rows.OfType<JsonObject>())
        {
            if (Json.Number(row["layer"]) is not { } layer || layer < 0
                || row["edge"] is not JsonValue ev || !ev.TryGetValue(out string? edge) || edge is null
                || Json.Number(row["offset"]) is not { } offset) continue;
            int? index = Json.Number(row["index"]) is { } i ? (int)i : null;
            list.Add(new Extent((int)layer, edge, index, offset, CutsArg(row["cuts"]) is true));
        }
        return list;
    }

    /// <summary>The rows as stored, or null when there are none.</summary>
    public static JsonArray? ToJson(IEnumerable<Extent> extents)
    {
        var rows = extents.Select(x => (JsonNode?)x.ToJson()).ToArray();
        return rows.Length == 0 ? null : new JsonArray(rows);
    }

    /// <summary>Whether a "cuts" argument says the reach cuts: its boolean, or null for anything
    /// that is not one.</summary>
    public static bool? CutsArg(JsonNode? n) => n is JsonValue v && v.TryGetValue(out bool cuts) ? cuts : null;

    /// <summary>The type an element's extents fall back on, or null.</summary>
    public static Entity? TypeOf(IModelView m, Entity e)
        => LayerExtentReads.TypeClassOf(e.Class) is { } typeClass ? Types.Of(m, e.Id, typeClass) : null;

    /// <summary>Whether two rows stand at the same layer and edge.</summary>
    public static bool SamePlace(Extent a, Extent b) => a.Layer == b.Layer && a.Edge == b.Edge && a.Index == b.Index;

    /// <summary>The extents an element is built with: its type's, overridden at the same place by
    /// its own, those of no offset left out.</summary>
    public static IReadOnlyList<Extent> Effective(Entity e, IModelView m)
    {
        var own = Of(e);
        var typed = TypeOf(m, e) is { } type ? Of(type) : [];
        return [.. typed.Where(x => !own.Any(y => SamePlace(x, y))).Concat(own).Where(x => Math.Abs(x.Offset) > 1e-9)];
    }

    /// <summary>How far a layer reaches past one of a wall's edges (negative: short of it); 0
    /// where it has no row there.</summary>
    public static double Offset(IReadOnlyList<Extent> xs, int layer, string edge)
        => xs.LastOrDefault(x => x.Layer == layer && x.Edge == edge)?.Offset ?? 0;

    /// <summary>How far a layer stops short of one of a wall's edges, as a negative offset; 0 where
    /// it reaches to the edge or past it.</summary>
    public static double Short(IReadOnlyList<Extent> xs, int layer, string edge) => Math.Min(0, Offset(xs, layer, edge));

    /// <summary>Each outline edge's distance for a layer: the row for that edge, else the row for the
    /// whole outline, read through <paramref name="offsetOf"/>. Null when no edge moves.</summary>
    public static double[]? SlabDistances(IReadOnlyList<Extent> extents, int layer, int edgeCount, Func<Extent, double> offsetOf)
    {
        var all = extents.LastOrDefault(x => x.Layer == layer && x.Edge == "outline");
        var d = new double[edgeCount];
        for (var i = 0; i < edgeCount; i++)
        {
            var one = extents.LastOrDefault(x => x.Layer == layer && x.Edge == "edge" && x.Index == i);
            d[i] = one is not null ? offsetOf(one) : all is not null ? offsetOf(all) : 0;
        }
        return d.Any(x => Math.Abs(x) > 1e-9) ? d : null;
    }

    /// <summary>A layer's outline: each edge of <paramref name="contour"/> moved out by its distance.
    /// The contour itself where no edge moves; null where the moved outline turns over or crosses
    /// itself.</summary>
    public static IReadOnlyList<Vec2>? SlabContour(IReadOnlyList<Vec2> contour, IReadOnlyList<Extent> extents, int layer, Func<Extent, double> offsetOf)
    {
        var n = contour.Count;
        if (n < 3 || SlabDistances(extents, layer, n, offsetOf) is not { } d) return contour;
        var ccw = Polygon2.SignedArea(contour) >= 0;
        // Reversed, edge k of the ring runs along the contour's edge n - 2 - k.
        var ring = ccw ? contour : [.. contour.Reverse()];
        var dist = ccw ? d : [.. Enumerable.Range(0, n).Select(k => d[(2 * n - 2 - k) % n])];
        var moved = Polygon2.Offset(ring, dist);
        if (Polygon2.SignedArea(moved) <= 1e-9 || !Simple(moved)) return null;
        return ccw ? moved : [.. moved.Reverse()];
    }

    /// <summary>Whether a closed outline's edges cross nowhere but at its corners.</summary>
    public static bool Simple(IReadOnlyList<Vec2> ring) => ArcOutline.Simple(ring);

    /// <summary>The extents carried from an outline's old corners to its new ones: an edge row goes
    /// to every new edge that lies along its old edge and is dropped where none does.</summary>
    public static IReadOnlyList<Extent> RemapEdges(IReadOnlyList<Extent> extents, IReadOnlyList<Vec2> was, IReadOnlyList<Vec2> now,
        int[]? from = null, Func<Extent, bool>? keep = null)
    {
        from ??= RoofEdges.Match(was, now);
        var mapped = new List<Extent>();
        foreach (var x in extents)
        {
            if (keep is not null && !keep(x)) continue;
            if (x.Edge != "edge" || x.Index is not { } i) { mapped.Add(x); continue; }
            for (var k = 0; k < from.Length; k++)
                if (from[k] == i) mapped.Add(x with { Index = k });
        }
        return mapped;
    }

    /// <summary>The band a layer of no thickness is measured on: the nearest one with thickness
    /// towards the core, else beyond; -1 where there is none.</summary>
    public static int ZeroLayerSupport(int count, int layer, int core, Func<int, double> thickness)
    {
        var step = core >= layer ? 1 : -1;
        for (var j = layer + step; j >= 0 && j < count; j += step)
            if (thickness(j) > 1e-9) return j;
        for (var j = layer - step; j >= 0 && j < count; j -= step)
            if (thickness(j) > 1e-9) return j;
        return -1;
    }

    /// <summary>A piece with the solids <paramref name="over"/> taken out of it; null when nothing
    /// is left. A failed cut keeps the piece whole.</summary>
    public static Piece? Cut(Piece p, IReadOnlyList<Solid> over, ISolidBooleans booleans)
    {
        try
        {
            var cut = booleans.Difference(p.Solid, over, p.Solid.Tag);
            return cut is null || Measure.Volume(cut) <= 1e-9 ? null : p with { Solid = cut };
        }
        catch (InvalidOperationException) { return p; }
    }

    /// <summary>Adds an extent's part, united with a part of the same key and material it touches
    /// where the booleans allow; added on its own otherwise.</summary>
    public static void AddJoined(List<GeometryPart> parts, GeometryPart piece, ISolidBooleans? booleans)
    {
        if (booleans is not null && Measure.Bounds(piece.Solid) is { } b)
        {
            var at = parts.FindIndex(p => p.Key == piece.Key && p.Material == piece.Material
                && Measure.Bounds(p.Solid) is { } pb && Touch(pb, b));
            if (at >= 0)
            {
                Solid? grown;
                try { grown = booleans.Union([parts[at].Solid, piece.Solid], parts[at].Solid.Tag); }
                catch (InvalidOperationException) { grown = null; }
                if (grown is not null) { parts[at] = parts[at] with { Solid = grown }; return; }
            }
        }
        parts.Add(piece);
    }

    /// <summary>The parts of <paramref name="target"/> with the reaching layers of the walls and
    /// floors around it that cut taken out of them.</summary>
    public static List<GeometryPart> CutBy(Entity target, IModelView m, IServices? services, List<GeometryPart> parts, List<string> problems)
    {
        if (parts.Count == 0 || services?.Get<ISolidBooleans>() is not { } booleans) return parts;
        var cutters = new List<Solid>();
        foreach (var cls in new[] { "IfcWall", "IfcSlab" })
            foreach (var id in LayerExtentReads.Holders(m, cls))
            {
                if (id == target.Id || m.Get(id) is not { } other || !Effective(other, m).Any(x => x.Cuts && x.Offset > 1e-9)) continue;
                var pieces = cls == "IfcWall" ? Walls.ExtentPieces(other, m, services, true) : Slabs.ExtentPieces(other, m, services, true);
                cutters.AddRange(pieces.Select(p => p.Solid));
            }
        if (cutters.Count == 0) return parts;
        var result = new List<GeometryPart>();
        foreach (var part in parts)
        {
            var hits = Measure.Bounds(part.Solid) is { } pb
                ? cutters.Where(c => Measure.Bounds(c) is { } cb && Touch(pb, cb)).ToList() : [];
            if (hits.Count == 0) { result.Add(part); continue; }
            try
            {
                var cut = booleans.Difference(part.Solid, hits, part.Solid.Tag);
                // A part the reaching layers take whole is dropped.
                if (cut is not null && Measure.Volume(cut) > 1e-9) result.Add(part with { Solid = cut });
            }
            catch (InvalidOperationException e)
            {
                problems.Add($"{part.Name}: a layer reaching into it could not be cut ({e.Message}).");
                result.Add(part);
            }
        }
        return result;
    }

    /// <summary>Whether two boxes overlap or touch.</summary>
    private static bool Touch((Vec3 Min, Vec3 Max) a, (Vec3 Min, Vec3 Max) b)
        => a.Min.X <= b.Max.X + 1e-6 && b.Min.X <= a.Max.X + 1e-6
        && a.Min.Y <= b.Max.Y + 1e-6 && b.Min.Y <= a.Max.Y + 1e-6
        && a.Min.Z <= b.Max.Z + 1e-6 && b.Min.Z <= a.Max.Z + 1e-6;
}
