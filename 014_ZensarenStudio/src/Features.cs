using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

/// <summary>
/// Feature history.
///
/// A document can keep the operations after the shape has been built, and Studio runs them in
/// order. A step can be switched off, and a step that no longer fits is left out with a warning.
///
/// What the document keeps of one:
/// <code>
///   { "op":"pushPull", "off":true,
///     "point":[x,y,z], "normal":[x,y,z],        the face, where it sits now
///     "distance":0.05 }                         how far it moves out (negative: in)
///
///   { "op":"chamfer", "distance":0.01, "a":[x,y,z], "b":[x,y,z] }
///   { "op":"fillet",  "radius":0.01,   "a":[x,y,z], "b":[x,y,z] }
///   an edge is named by its two ends, "a"/"b", or by a list of "edges":[[x,y,z],[x,y,z]]
///
///   { "op":"shell", "thickness":0.003, ... }    the rest is read by the host
///
///   { "op":"slice", "point":[x,y,z], "normal":[x,y,z], "keep":"front" }
///
///   { "op":"array", "kind":"linear", "count":4, "step":[0.2,0,0] }
///   a grid adds "rows", "levels", "rowStep" and "levelStep"
///   { "op":"array", "kind":"polar",  "count":6, "centre":[0,0,0], "axis":[0,0,1], "angle":360 }
///
///   { "op":"move",   "by":[0,0,0.1] }
///   { "op":"rotate", "centre":[0,0,0], "axis":[0,0,1], "angle":90 }
///   { "op":"mirror", "point":[0,0,0], "normal":[1,0,0] }
/// </code>
/// </summary>
public static class Features
{
    /// <summary>The operations a step can hold.</summary>
    public static readonly string[] Ops =
        ["pushPull", "chamfer", "fillet", "shell", "slice", "array", "move", "rotate", "mirror"];

    /// <summary>
    /// What the history needs from its host and cannot build for itself: the boolean library,
    /// and for "shell" the inner body that is taken away from the shape.
    /// </summary>
    public sealed record Context(ISolidBooleans Booleans, Func<JsonObject, (Solid? Shell, string? Why)>? ShellInner = null);

    /// <summary>The line a step shows in the panel.</summary>
    public static string Label(JsonObject f)
    {
        // Invariant culture keeps "0.05" from becoming "0,05". A missing value shows as 0.
        static string N(double? v) => (v ?? 0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        return (string?)f["op"] switch
        {
            "pushPull" => $"Push/pull {N(Json.Number(f["distance"]))} m",
            "chamfer" => $"Chamfer {N(Json.Number(f["distance"]))} m",
            "fillet" => $"Fillet r {N(Json.Number(f["radius"]))} m",
            "shell" => $"Shell {N(Json.Number(f["thickness"]))} m",
            "slice" => "Slice",
            "array" => (string?)f["kind"] == "polar"
                ? $"Polar array × {N(Json.Number(f["count"]))}"
                : (GridOf(f) is var g && g.rows * g.levels <= 1
                    ? $"Array × {N(Json.Number(f["count"]))}"
                    : $"Array {N(Json.Number(f["count"]))} × {g.rows}" + (g.levels > 1 ? $" × {g.levels}" : "")),
            "move" => "Move",
            "rotate" => $"Rotate {N(Json.Number(f["angle"]))}°",
            "mirror" => "Mirror",
            var op => op ?? "Step",
        };
    }

    /// <summary>Whether a step is switched off.</summary>
    public static bool Off(JsonObject f) => f["off"] is JsonValue v && v.TryGetValue<bool>(out var off) && off;

    /// <summary>
    /// Applies the history, in order, to a shape. A step that no longer makes sense (its face is
    /// gone, its cut would be empty, ...) is left out, and says so — the rest of the shape stays.
    /// </summary>
    public static (Solid Shape, List<string> Warnings) Apply(Solid start, JsonArray? features, Context c)
    {
        var w = new List<string>();
        var cur = start;
        // A null history returns the start shape and no warnings.
        if (features == null) return (cur, w);
        var i = 0;
        foreach (var node in features.OfType<JsonObject>())
        {
            // Switched-off steps are still counted, so warning numbers keep their place. Entries
            // that are not objects are not counted.
            i++;
            if (Off(node)) continue;
            // Only an InvalidOperationException becomes a warning. Any other exception leaves
            // Apply.
            try
            {
                var (shape, why) = One(cur, node, c);
                if (why != null) w.Add($"Step {i} ({Label(node)}): {why}");
                // A step can change the shape and warn at the same time, for example when some of
                // its edges fail. A null shape keeps the current one.
                if (shape != null) cur = shape;
            }
            catch (InvalidOperationException ex) { w.Add($"Step {i} ({Label(node)}): {ex.Message}"); }
        }
        return (cur, w);
    }

    private static string? Boolean(Context c)
        => c.Booleans != null ? null : "it needs the boolean library (manifold), missing here.";

    private static (Solid?, string?) One(Solid cur, JsonObject f, Context c)
    {
        switch ((string?)f["op"])
        {
            case "pushPull":
            {
                // Boolean returns a message whenever no boolean library was supplied.
                if (Boolean(c) is { } no) return (null, no);
                var point = P(f["point"]);
                var normal = P(f["normal"]);
                if (point is not { } pt || normal is not { } nm) return (null, "its face is not given.");
                var d = Json.Number(f["distance"]) ?? 0;
                // A zero distance changes nothing and gives no warning.
                if (Math.Abs(d) < 1e-9) return (null, null);
                var face = BrepPick.Face([cur], pt, nm);
                if (face == null) return (null, "its face is gone.");
                return PushPull(cur, face, d, c.Booleans);
            }
            case "chamfer":
            case "fillet":
            {
                if (Boolean(c) is { } no) return (null, no);
                var round = (string?)f["op"] == "fillet";
                var size = Json.Number(f[round ? "radius" : "distance"]) ?? 0;
                // A missing, zero or negative size gives a warning, not a no-op.
                if (size <= 1e-6) return (null, "it needs a size.");
                var ends = new List<(Vec3 A, Vec3 B)>();
                if (P(f["a"]) is { } endA && P(f["b"]) is { } endB) ends.Add((endA, endB));
                if (f["edges"] is JsonArray es)
                    foreach (var e in es.OfType<JsonArray>())
                        if (e.Count >= 2 && P(e[0]) is { } p && P(e[1]) is { } q) ends.Add((p, q));
                if (ends.Count == 0) return (null, "its edge is not given.");
                var bodyCurrent = cur;
                var missing = 0;
                string? why = null;
                // Each edge is looked up on the body as the earlier rounds left it. An edge those
                // rounds removed counts as missing.
                foreach (var (a, b) in ends)
                {
                    // The search tolerance is never below 0.05 and grows with the size.
                    var edge = BrepPick.Find([bodyCurrent], a, b, Math.Max(0.05, size));
                    if (edge == null) { missing++; continue; }
                    var (shape, err) = Round(bodyCurrent, edge, size, round, c.Booleans);
                    if (shape != null) bodyCurrent = shape;
                    else { missing++; why = err; }
                }
                // The step is dropped only when every edge failed. On a partial failure the shape
                // is kept, and the warning carries the last error.
                if (missing == ends.Count) return (null, why ?? "its edge is gone.");
                return (bodyCurrent, missing > 0 ? $"{missing} of its {ends.Count} edges could not be done" + (why != null ? ": " + why : ".") : null);
            }
            case "shell":
            {
                if (Boolean(c) is { } no) return (null, no);
                if (c.ShellInner == null) return (null, "this operation cannot be hollowed.");
                var (inner, why) = c.ShellInner(f);
                if (inner == null) return (null, why ?? "the inner body could not be made.");
                var hollow = c.Booleans.Difference(cur, new[] { inner }, cur.Tag);
                return hollow != null ? (hollow, null) : (null, "nothing would be left.");
            }
            case "slice":
            {
                if (Boolean(c) is { } no) return (null, no);
                var point = P(f["point"]); var n = P(f["normal"]);
                if (point is not { } pt || n is not { } nm || nm.Length < 1e-9) return (null, "its plane is not given.");
                // Any "keep" other than "front", including none, keeps the side against the
                // normal.
                var half = HalfSpace(cur, pt, nm.Normalized(), (string?)f["keep"] != "front");
                if (half == null) return (null, "the plane could not be made.");
                var keep = c.Booleans.Intersection(cur, Flush.Proud(half, cur), cur.Tag);
                return keep != null ? (keep, null) : (null, "nothing is left on the side kept.");
            }
            case "array":
            {
                // A missing count means 1. Math.Round rounds halves to even, so 2.5 gives 2.
                var count = Json.Number(f["count"]) is { } nc ? (int)Math.Round(nc) : 1;
                int rows, levels;
                if ((string?)f["kind"] != "polar")
                    (rows, levels) = GridOf(f);
                else (rows, levels) = (1, 1);
                // A polar array never takes the grid path, because its rows and levels are fixed
                // at 1.
                if (rows > 1 || levels > 1)
                {
                    // A grid: columns × rows × levels, each direction spaced by its own step.
                    if (count < 1 || rows < 1 || levels < 1) return (null, "a grid has at least one column, one row and one level.");
                    // The product is taken as long so large counts cannot overflow int. For
                    // example, 4 × 5 × 30 = 600 is refused.
                    if ((long)count * rows * levels > 500) return (null, "an array keeps to 500 copies.");
                    var u = P(f["step"]) ?? new Vec3(1, 0, 0);
                    var v = P(f["rowStep"]) ?? new Vec3(0, 1, 0);
                    var z = P(f["levelStep"]) ?? new Vec3(0, 0, 1);
                    // Cells are indexed [level, row, column] and keep each placed copy, so later
                    // copies can sink into the neighbours that came before them.
                    var cell = new Solid[levels, rows, count];
                    var parts = new List<Solid>();
                    for (var k = 0; k < levels; k++)
                        for (var j = 0; j < rows; j++)
                            for (var i = 0; i < count; i++)
                            {
                                var at = u * i + v * j + z * k;
                                // The first cell is the shape itself, not a translated copy.
                                var part = i + j + k == 0 ? cur : SolidBuilder.Translate(cur, at);
                                // Sink each copy into the cells before it, so touching copies
                                // share no coplanar faces.
                                if (i > 0) part = Flush.Sunk(part, cell[k, j, i - 1]);
                                if (j > 0) part = Flush.Sunk(part, cell[k, j - 1, i]);
                                if (k > 0) part = Flush.Sunk(part, cell[k - 1, j, i]);
                                cell[k, j, i] = part;
                                parts.Add(part);
                            }
                    return c.Booleans == null ? (null, "it needs the boolean library (manifold), missing here.") : (c.Booleans.Union(parts, cur.Tag), null);
                }
                // A count below 2, including 0 or a negative count, leaves the shape as it is,
                // with no warning.
                if (count < 2) return (null, null);
                if (count > 500) return (null, "an array keeps to 500 copies.");
                var copies = new List<Solid> { cur };
                for (var i = 1; i < count; i++)
                {
                    Func<Vec3, Vec3> shift;
                    if ((string?)f["kind"] == "polar")
                    {
                        var centre = P(f["centre"]) ?? Vec3.Zero;
                        // A missing or zero-length axis falls back to Z.
                        var axis = P(f["axis"]) is { } a && a.Length > 1e-9 ? a.Normalized() : Vec3.UnitZ;
                        // A missing angle means a full turn.
                        var sweep = Json.Number(f["angle"]) ?? 360;
                        // A full turn closes the ring, so its copies are spread over count steps;
                        // a partial sweep ends on its last copy.
                        var step = Math.Abs(Math.Abs(sweep) - 360) < 1e-9 ? sweep / count : sweep / (count - 1);
                        var t = step * i * Math.PI / 180;
                        shift = p => Turn(p, centre, axis, t);
                    }
                    else
                    {
                        var step = P(f["step"]) ?? new Vec3(1, 0, 0);
                        var by = step * i;
                        shift = p => p + by;
                    }
                    copies.Add(SolidBuilder.Transform(cur, shift));
                }
                if (c.Booleans == null) return (null, "it needs the boolean library (manifold), missing here.");
                // Copies that touch share coplanar faces, and a ring's last copy meets its first:
                // sink each into the one before it.
                for (var i = 1; i < copies.Count; i++) copies[i] = Flush.Sunk(copies[i], copies[i - 1]);
                // This is also done for linear arrays. It needs three or more copies, because with
                // two the last was already sunk into the first by the loop above.
                if (copies.Count > 2) copies[^1] = Flush.Sunk(copies[^1], copies[0]);
                return (c.Booleans.Union(copies, cur.Tag), null);
            }
            case "move":
            {
                var by = P(f["by"]) ?? Vec3.Zero;
                return (SolidBuilder.Translate(cur, by), null);
            }
            case "rotate":
            {
                var centre = P(f["centre"]) ?? Vec3.Zero;
                var axis = P(f["axis"]) is { } a && a.Length > 1e-9 ? a.Normalized() : Vec3.UnitZ;
                // A missing angle is 0, which leaves every point where it was.
                var t = (Json.Number(f["angle"]) ?? 0) * Math.PI / 180;
                return (SolidBuilder.Transform(cur, p => Turn(p, centre, axis, t)), null);
            }
            case "mirror":
            {
                var point = P(f["point"]); var n = P(f["normal"]);
                if (point is not { } pt || n is not { } nm || nm.Length < 1e-9) return (null, "its plane is not given.");
                var u = nm.Normalized();
                // This reflects across the plane through pt. For the plane x = 0, the point
                // (1,0,0) goes to (−1,0,0). u must be a unit vector.
                return (SolidBuilder.Transform(cur, p => p - u * (2 * Vec3.Dot(p - pt, u))), null);
            }
            default:
                return (null, $"„{(string?)f["op"]}” is not a step Studio knows.");
        }
    }

    private static (int rows, int levels) GridOf(JsonObject f)
        => ((int)Math.Round(Json.Number(f["rows"]) ?? 1), (int)Math.Round(Json.Number(f["levels"]) ?? 1));

    /// <summary>Rotates <paramref name="p"/> about an axis through <paramref name="c"/> by <paramref name="t"/> (Rodrigues).</summary>
    public static Vec3 Turn(Vec3 p, Vec3 c, Vec3 axis, double t)
    {
        var k = p - c;
        var (cos, sin) = (Math.Cos(t), Math.Sin(t));
        // This is Rodrigues' formula, and it holds only for a unit axis. The callers here
        // normalise it first.
        return c + k * cos + Vec3.Cross(axis, k) * sin + axis * (Vec3.Dot(axis, k) * (1 - cos));
    }

    /// <summary>Pushes a face out of (d > 0) or into (d &lt; 0) the body.</summary>
    public static (Solid?, string?) PushPull(Solid cur, BrepFace face, double d, ISolidBooleans booleans)
    {
        var n = face.Normal;
        var prism = Prism.Extrude(face.Outer.ToList(), face.Holes.Select(h => (IReadOnlyList<Vec3>)h.ToList()).ToList(), n * d, cur.Tag);
        if (prism == null) return (null, d > 0 ? "the face could not be pulled." : "the face could not be pushed.");
        if (d > 0)
        {
            // The prism only touches the body at the face's plane; sink it a little so the
            // union is not made of coplanar faces.
            var fused = booleans.Union(new[] { cur, Flush.Sunk(prism, cur) }, cur.Tag);
            return (fused, null);
        }
        // Pushed in: the prism is lifted past the face, so nothing of it stays coplanar with it.
        var box = Flush.Proud(prism, cur);
        var cut = booleans.Difference(cur, new[] { box }, cur.Tag);
        return cut != null ? (cut, null) : (null, "nothing would be left.");
    }

    /// <summary>
    /// Chamfers — <paramref name="round"/>: false — or fillets one edge: a cutter with the band's
    /// profile is run along the edge and joined to, or taken away from, the body.
    /// </summary>
    public static (Solid?, string?) Round(Solid cur, BrepEdge edge, double size, bool round, ISolidBooleans booleans)
    {
        var second = edge.Second;
        if (second == null) return (null, "the edge has a face on one side only.");
        var e = edge.Dir;
        var first = edge.First.Normal;
        Vec3 n = first, w = second.Normal;
        var mid = (edge.A + edge.B) * 0.5;
        // The direction across a face away from the edge: the side of the edge the face lies on.
        Vec3 OutOf(BrepFace f, Vec3 x) { var d = Vec3.Cross(x, e).Normalized(); return BrepPick.Inside(f, mid + d * 1e-3) ? d : -d; }
        var u = OutOf(edge.First, n); var v = OutOf(second, w);
        var outward = Math.Acos(Math.Clamp(Vec3.Dot(u, v), -1, 1));
        // An angle of 0 or π means the two faces are flat to each other, and tan(θ/2) in the cut
        // would be 0 or unbounded.
        if (outward < 1e-3 || Math.PI - outward < 1e-3) return (null, "the faces on either side lie in one plane: there is no corner to round.");
        // When u points against the second face's normal, the cutter is taken away from the body.
        // Otherwise it is joined to it.
        var concave = Vec3.Dot(u, w) < 0;
        // A round that touches both faces meets each at r / tan(θ/2) from the edge, θ being the
        // angle between u and v. At a square corner θ = 90°, so the cut equals the radius; at θ =
        // 60° it is about 1.73 × the radius. A chamfer cuts back the given distance.
        var cut = round ? size / Math.Tan(outward / 2) : size;
        var reach = Math.Min(Reach(edge.First, edge, u), Reach(second, edge, v));
        // The band may not run past either face's outline. For example, a 0.02 cut on a face
        // reaching 0.015 from the edge fails.
        if (cut > reach + 1e-9) return (null, (round ? "the radius" : "the distance") + " is larger than the faces beside the edge.");
        // the cutter reaches a little past the body's faces, so no faces of the two coincide
        var tab = Math.Max(size, 0.01) * 0.5;
        // The band's profile, across the edge, with the edge at its origin.
        var A = u * cut; var M = v * cut;
        var fillet = new List<Vec3>();
        var band = new List<Vec3> { A };
        if (round)
        {
            // The arc's centre lies on the bisector of u and v, at r / sin(θ/2) from the edge. At
            // θ = 90° that is about 1.414 r.
            var c0 = (u + v).Normalized() * (size / Math.Sin(outward / 2));
            var a = A - c0; var b = M - c0;
            var subtend = Math.Acos(Math.Clamp(Vec3.Dot(a.Normalized(), b.Normalized()), -1, 1));
            var segs = Chords.Count(size, subtend, 2);
            var axis = Vec3.Cross(a, b).Normalized();
            // Only the inner arc points are added here. A and M are the arc's ends, so the band
            // holds segs + 1 points.
            for (var k = 1; k < segs; k++) band.Add(c0 + Turn(a, Vec3.Zero, axis, subtend * k / segs));
        }
        band.Add(M);
        if (concave)
        {
            fillet.AddRange(band);
            fillet.AddRange(new[] { M + w * tab, (n + w) * tab, A + n * tab });
        }
        else
        {
            fillet.AddRange(band);
            fillet.AddRange(new[] { M - w * tab, -(n + w) * tab, A - n * tab });
        }
        // The cutter runs past both ends of the edge. With cut 0.01 and tab 0.005, rise is 0.025
        // and the cutter is 0.05 longer than the edge.
        var rise = 2 * cut + tab;
        var start = edge.A - e * rise;
        var cutter = Prism.Extrude(fillet.Select(p => p + start).ToList(), null, e * (edge.Length + 2 * rise), cur.Tag);
        if (cutter == null) return (null, "the edge's piece could not be made.");
        if (concave) return booleans.Difference(cur, new[] { cutter }, cur.Tag) is { } cut0 ? (cut0, null) : (null, "nothing would be left.");
        return (booleans.Union(new[] { cur, cutter }, cur.Tag), null);
    }

    /// <summary>How far a face reaches out along <paramref name="w"/> past an edge — its outline projected onto the direction leaving the edge.</summary>
    private static double Reach(BrepFace f, BrepEdge edge, Vec3 w)
        => f.Outer.Concat(f.Holes.SelectMany(h => h)).Max(p => Vec3.Dot(p - edge.A, w));

    /// <summary>
    /// The half that is kept — a box larger than <paramref name="body"/>, its face at
    /// <paramref name="at"/>, reaching along <paramref name="n"/> or, when
    /// <paramref name="behind"/>, against it; null if the body has no extent.
    /// </summary>
    private static Solid? HalfSpace(Solid body, Vec3 at, Vec3 n, bool behind)
    {
        if (Measure.Bounds(body) is not var (lo, hi)) return null;
        // This size always covers the body. For a unit cube centred on a plane point at its
        // centre, b = 1.732 + 0 + 1 ≈ 2.73.
        var b = (hi - lo).Length + (at - (lo + hi) * 0.5).Length + 1;
        var (u, v) = VecMath.PlaneBasis(n);
        return Prism.Extrude(new List<Vec3> { at - u * b - v * b, at + u * b - v * b, at + u * b + v * b, at - u * b + v * b },
            null, n * (behind ? -b : b), body.Tag);
    }

    /// <summary>"[x,y,z]" from the document; null unless it holds three numbers.</summary>
    public static Vec3? P(JsonNode? n)
    {
        // Elements past the third are ignored.
        if (n is JsonArray a && a.Count >= 3 && Json.Number(a[0]) is { } x && Json.Number(a[1]) is { } y && Json.Number(a[2]) is { } z)
            return new Vec3(x, y, z);
        return null;
    }

    /// <summary>Numbers, the natural way in a JSON file.</summary>
    public static JsonArray J(Vec3 v) => new((JsonNode)Math.Round(v.X, 9), (JsonNode)Math.Round(v.Y, 9), (JsonNode)Math.Round(v.Z, 9));

    /// <summary>
    /// A document's features carried along with a new placement of the shape: every point, edge
    /// end and direction a step holds is mapped through <paramref name="t"/> in plan, its height
    /// kept, and under a mirrored placement (<see cref="Placement2D.Mirrored"/>) the angle of a
    /// rotation or an array turns the other way.
    /// </summary>
    public static JsonArray? Map(JsonArray? features, Placement2D t)
    {
        if (features == null) return null;
        var @out = new JsonArray();
        foreach (var n in features)
        {
            // Entries that are not objects are dropped from the result.
            if (n is not JsonObject f) continue;
            // The step is cloned because a JsonNode that already has a parent cannot be added to
            // another array, and because the input must stay unchanged.
            var c = (JsonObject)f.DeepClone();
            // points move in plan; their height stays
            foreach (var key in new[] { "point", "a", "b", "centre" })
                if (P(c[key]) is { } p) { var q = t.Point(p.Xy); c[key] = J(new Vec3(q.X, q.Y, p.Z)); }
            // an edge's ends move the same way
            if (c["edges"] is JsonArray edges)
                foreach (var e in edges.OfType<JsonArray>())
                    for (var i = 0; i < e.Count; i++)
                        if (P(e[i]) is { } p) { var q = t.Point(p.Xy); e[i] = J(new Vec3(q.X, q.Y, p.Z)); }
            // Directions are turned in plan but not moved, and their Z is kept.
            foreach (var key in new[] { "normal", "step", "rowStep", "levelStep", "axis", "by" })
                if (P(c[key]) is { } v) { var d = t.Dir(v.Xy); c[key] = J(new Vec3(d.X, d.Y, v.Z)); }
            // a mirrored placement turns a rotation the other way
            if (t.Mirrored && Json.Number(c["angle"]) is { } ang && (string?)c["op"] is "rotate" or "array")
                c["angle"] = -ang;
            @out.Add(c);
        }
        return @out;
    }
}
