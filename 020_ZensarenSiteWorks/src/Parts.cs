using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.SiteWorks;

/// <summary>Collects solids into named, coloured parts, kept in the order first added.
/// The result is a <c>GeometryPart</c> list with one combined solid per part.
/// </summary>
public sealed class Parts
{
    public void Add(string key, string name, string color, Solid? s)
    {
        // A null solid adds nothing, and a key seen only with null never becomes a part.
        if (s is null) return;
        if (!parts.TryGetValue(key, out var p))
        {
            // Name and colour come from the first add for a key; later adds with other values do
            // not change them.
            parts[key] = p = (name, color, new List<Solid>());
            order.Add(key);
        }
        p.Solids.Add(s);
    }

    public int Count(string key) => parts.TryGetValue(key, out var p) ? p.Solids.Count : 0;

    public List<GeometryPart> Build() => order
        .Select(k => (k, parts[k]))
        .Select(x => new GeometryPart(x.Item2.Name, x.Item2.Color, Combine(x.Item2.Solids, x.k), null, x.k))
        .ToList();

    /// <summary>Concatenate solids into one (each sub-solid's own outward faces).</summary>
    public static Solid Combine(IReadOnlyList<Solid> solids, string tag)
    {
        // A single solid is returned as is, keeping its own tag rather than the part key.
        if (solids.Count == 1) return solids[0];
        var verts = new List<Vec3>();
        var faces = new List<Face>();
        foreach (var s in solids)
        {
            // Each solid's face indices are shifted by the vertices already gathered, e.g. a
            // second solid after 8 vertices has index 0 become 8.
            var at = verts.Count;
            verts.AddRange(s.Vertices);
            faces.AddRange(s.Faces.Select(f => f with
            {
                Outer = f.Outer.Select(i => i + at).ToArray(),
                Holes = f.Holes.Select(h => h.Select(i => i + at).ToArray()).ToArray()
            }));
        }
        return new Solid(verts.ToArray(), faces.ToArray(), tag);
    }

    private readonly Dictionary<string, (string Name, string Color, List<Solid> Solids)> parts = new();
    private readonly List<string> order = new();
}
