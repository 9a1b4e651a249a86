namespace Zensaren.Platform;

using System.Text.Json.Nodes;
using Geometry;
using Model;

// ── Section profiles ────────────────────────────────────────────────────
// A profile is a closed polygon in the section plane with optional bulged
// (arc) edges, carried in the SECTION frame — a point (u, v) is measured
// from the chosen insertion point.

public sealed record ProfileShape(string Name, IReadOnlyList<ProfileVertex> Vertices, Vec2 Insertion = default)
{
    public string Name { get; init; } = Name;
    public IReadOnlyList<ProfileVertex> Vertices { get; init; } = Vertices;
    public Vec2 Insertion { get; init; } = Insertion;

    // Round-trip precision for JSON numbers — drops floating-point noise.
    private static double R(double x) => Math.Round(x, 9);

    // Counter-clockwise outline with arcs flattened into chords,
    // insertion-relative.
    public List<Vec2> Outline()
    {
        List<Vec2> outline = [];
        int n = Vertices.Count;
        for (int i = 0; i < n; i++)
        {
            ProfileVertex a = Vertices[i], b = Vertices[(i + 1) % n];
            Vec2 p = new(a.U, a.V), q = new(b.U, b.V);
            outline.Add(p - Insertion);
            double chord = (q - p).Length;
            // Zero-length edges skip the arc, which avoids dividing by a zero chord when computing
            // dir.
            if (Math.Abs(a.Bulge) >= 1e-9 && chord >= 1e-9)
            {
                // Bulge is the tangent of a quarter of the arc's sweep, so a bulge of 1 gives a
                // half circle (sweep π) and a negative bulge sweeps clockwise.
                double sweep = 4 * Math.Atan(a.Bulge);
                Vec2 dir = (q - p) * (1 / chord), perp = dir.Perp;
                // The centre sits d along the left normal from the chord midpoint; for bulge 1 the
                // sweep is π, tan(π/2) is huge, d is about 0 and r is half the chord.
                double d = chord / 2 / Math.Tan(sweep / 2),
                       r = (p - ((p + q) * 0.5 + perp * d)).Length;
                Vec2 c = (p + q) * 0.5 + perp * d;
                double start = Math.Atan2(p.Y - c.Y, p.X - c.X);
                // Only interior points s = 1 … k−1 are added, because p is already in the outline
                // and q is added as the next vertex.
                int k = Chords.Count(r, Math.Abs(sweep), 2, 0.2617993877991494);
                for (int s = 1; s < k; s++)
                {
                    double phi = start + sweep * s / k;
                    outline.Add(new Vec2(c.X + r * Math.Cos(phi), c.Y + r * Math.Sin(phi)) - Insertion);
                }
            }
        }
        // Dedupe repeats (arc endpoints equal neighbours), drop the closing dup.
        List<Vec2> clean = [];
        foreach (Vec2 p in outline)
            if (clean.Count == 0 || (p - clean[^1]).Length > 1e-7) clean.Add(p);
        // A ring that closes on its own start point would otherwise count that point twice.
        if (clean.Count > 1 && (clean[0] - clean[^1]).Length <= 1e-7) clean.RemoveAt(clean.Count - 1);
        // Winding is fixed here, so callers get a counter-clockwise outline whatever order the
        // vertices came in.
        return Polygon2.SignedArea(clean) < 0 ? [.. clean.AsEnumerable().Reverse()] : clean; // CCW
    }

    public double Area => Math.Abs(Polygon2.SignedArea(Outline()));

    public (double MinU, double MaxU, double MinV, double MaxV) Bounds
    {
        get
        {
            List<Vec2> o = Outline();
            return o.Count == 0 ? (0, 0, 0, 0)
                : (o.Min(p => p.X), o.Max(p => p.X), o.Min(p => p.Y), o.Max(p => p.Y));
        }
    }

    // {name, points: [[u,v], […], [u,v,bulge] …], insertion: [u,v]}
    public JsonObject ToJson() => new()
    {
        ["name"] = Name,
        ["points"] = new JsonArray(Vertices.Select(v => (JsonNode)(Math.Abs(v.Bulge) > 1e-12
            ? new JsonArray(R(v.U), R(v.V), R(v.Bulge))
            : new JsonArray(R(v.U), R(v.V)))).ToArray()),
        ["insertion"] = new JsonArray(R(Insertion.X), R(Insertion.Y)),
    };

    // → shape; null when malformed (any bad node voids the shape).
    public static ProfileShape? From(JsonNode? n, string? name = null)
    {
        if (n is not JsonObject o || o["points"] is not JsonArray pts) return null;
        List<ProfileVertex> vs = [];
        foreach (JsonNode? node in pts)
        {
            if (node is not JsonArray a || a.Count < 2
                || Json.Number(a[0]) is not double u || Json.Number(a[1]) is not double v
                || !double.IsFinite(u) || !double.IsFinite(v)) return null;
            // A bulge that is missing or not a number is treated as a straight edge rather than
            // voiding the shape.
            double bulge = a.Count > 2 ? (Json.Number(a[2]) ?? 0) : 0;
            // Clamping to ±1 caps each arc at a half circle.
            vs.Add(new ProfileVertex(u, v, double.IsFinite(bulge) ? Math.Clamp(bulge, -1, 1) : 0));
        }
        if (vs.Count < 2) return null;
        // A missing or unreadable insertion falls back to the section origin.
        Vec2 ins = Args.TryPoint(o["insertion"]) ?? default;
        ProfileShape shape = new(name ?? (string?)o["name"] ?? "Profile", vs, ins);
        // ≥3 outline points: a single edge can flatten to exactly two, whose
        // signed area is zero.
        List<Vec2> ring = shape.Outline();
        return ring == null || ring.Count < 3 || Math.Abs(Polygon2.SignedArea(ring)) <= 1e-8 ? null : shape;
    }
}

// One catalogue entry: a named, parameterised generator.  Params are
// (key, label, default), and Make receives a resolver (override ?? default).
// InsertionAt is a function of the same resolver (null → the section origin).
public sealed record CatalogueProfile(
    string Id, string Label, string Use,
    IReadOnlyList<(string Key, string Label, double Default)> Params,
    Func<Func<string, double>, List<ProfileVertex>> Make,
    Func<Func<string, double>, Vec2>? InsertionAt = null)
{
    // A shape from the generator at the override-or-default values.
    // values: the override object (null → all defaults).
    public ProfileShape Shape(JsonObject? values = null, string? name = null)
    {
        // Overrides that are zero, negative or non-finite are ignored, so every dimension stays
        // positive. A key missing from Params makes First throw.
        double V(string k) => Json.Number(values?[k]) is { } n && double.IsFinite(n) && n > 0
            ? n : Params.First(p => p.Key == k).Default;
        return new ProfileShape(name ?? Label, Make(V), InsertionAt?.Invoke(V) ?? default);
    }
}
