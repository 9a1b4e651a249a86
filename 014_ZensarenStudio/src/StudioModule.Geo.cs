using System.Text.Json.Nodes;

using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Studio;

public sealed partial class StudioModule
{
    /// <summary>Sets a SubD solid's settings and its symmetry plane. A new plane mirrors the cage
    /// across it; <c>none</c> or an empty value clears the plane.</summary>
    private static JsonNode SubDSet(ICommandContext ctx, JsonObject a)
    {
        var e = SubDSolid(ctx.Model, (string)a["id"]!);
        var cage = CageOf(e.Attrs["cage"])
            ?? throw new CommandException("The SubD solid's cage is missing.");
        var (proj, size) = Frame(e);

        (Vec3, Vec3)? here = null;
        var clear = false;
        if (a.ContainsKey("symmetry"))
        {
            // A {point, normal} pair is turned into the solid's local frame; a normal of length
            // 1e-12 or less is rejected rather than normalised.
            here = a["symmetry"] switch
            {
                null => null,
                JsonValue v when v.TryGetValue<string>(out var w) => w.ToLowerInvariant() switch
                {
                    "x" => (Vec3.Zero, new Vec3(1, 0, 0)),
                    "y" => (Vec3.Zero, new Vec3(0, 1, 0)),
                    "z" => (Vec3.Zero, Vec3.UnitZ),
                    "none" or "" => ((Vec3, Vec3)?)null,
                    _ => throw new CommandException("A symmetry plane is x, y, z, a {point, normal} or none."),
                },
                JsonObject o when Features.P(o["point"]) is { } p0 && Features.P(o["normal"]) is { } n0
                    && n0.Length > 1e-12 => (Local(p0, proj, size), Turn(n0.Normalized(), -size)),
                _ => throw new CommandException("A symmetry plane is x, y, z, a {point, normal} or none."),
            };
            // A key that is present but null, "none" or empty leaves here null and so clears the
            // plane; without the key, clear stays false and the stored plane is kept.
            clear = here is null;
        }

        var moved = cage;
        // The cage is mirrored only when a plane is given; clearing the plane keeps the cage as it
        // is.
        if (here is (var point, var normal))
        {
            // With keep set to "negative" the normal is flipped, so the other side of the plane is
            // kept.
            var (result, problem) = SubD.Mirror(cage, point,
                (string?)a["keep"] == "negative" ? -normal : normal);
            // Mirror returns either a cage or a problem; the problem text becomes the error.
            moved = result ?? throw new CommandException(problem!);
        }

        WriteCage(ctx, e, moved, attrs =>
        {
            SettingsInto(attrs, a);
            // Clearing runs after the settings are copied, so the plane goes even if the settings
            // wrote one.
            if (clear)
            {
                attrs.Remove("symmetry");
            }

            if (here is (var point, var normal))
            {
                // The plane is stored in local coordinates, as computed above, not as the caller
                // sent it.
                attrs["symmetry"] = new JsonObject { ["point"] = Features.J(point), ["normal"] = Features.J(normal) };
            }
        });
        return null!;
    }

    /// <summary>Whether a JSON node is the value <c>true</c>.</summary>
    internal static bool IsTrue(JsonNode n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>Points to JSON.</summary>
    internal static JsonArray PointArray(IEnumerable<Vec3> l)
        => new([.. l.Select(q => (JsonNode?)new JsonArray(q.X, q.Y, q.Z))]);

    /// <summary>The solids of the element's geometry — none when it has no geometry.</summary>
    private static List<Solid> SolidsOf(ref FeatureCall a)
    {
        var geo = a.ctx.Query.Geometry(a.e.Id);
        // An element with no geometry yields an empty list rather than an error.
        return geo == null ? [] : [.. geo.Parts.Select(x => x.Solid)];
    }

    /// <summary>A positive number from the call — <paramref name="what"/> names it for the error.</summary>
    private static double PositiveNumber(string key, string what, ref FeatureCall a)
    {
        // The bound 1e-6 treats tiny values as zero, so 0.0000005 is refused like 0.
        if (Zensaren.Model.Json.Number(a.f[key]) is { } v && v > 1e-6)
        {
            return v;
        }

        throw new CommandException($"A {what} needs {(key == "radius"
            ? "a radius" : key == "thickness" ? "a thickness" : "a distance")} more than 0.");

    }

    /// <summary>Every edge of <paramref name="pts"/> as a segment — closed back to the first.</summary>
    internal static void AddSegments(List<(Vec2, Vec2)> into, IReadOnlyList<Vec2> pts, bool closed)
    {
        for (var i = 0; i + 1 < pts.Count; i++)
        {
            into.Add((pts[i], pts[i + 1]));
        }

        // Two points make a single edge; closing them would add the same segment reversed, so
        // closing needs at least three.
        if (closed && pts.Count > 2)
        {
            into.Add((pts[^1], pts[0]));
        }
    }

    /// <summary>The size named <paramref name="key"/> — the one given, else the call's size at
    /// <paramref name="at"/>, else <paramref name="fallback"/>; it must be more than 0.</summary>
    private static double SizeAt(string key, double? given, int at, double fallback, ref SubDPrimitiveCall a)
    {
        // An explicit value wins over the positional size, which wins over the fallback; with
        // sizes [2] and at 1 the fallback is used.
        var v = given ?? (at < a.sizes.Count ? a.sizes[at] : null) ?? fallback;
        // Written as !(v > 0) so that NaN is also refused.
        if (!(v > 0))
        {
            throw new CommandException($"The {key} of a SubD {a.shape} is more than 0.");
        }

        return v;
    }

    /// <summary>The number of rings, spans or sides at <paramref name="i"/> — else the only one
    /// given, else <paramref name="fallback"/> — clamped to 1 to 64.</summary>
    private static int CountAt(int i, int fallback, ref SubDPrimitiveCall a)
        => Math.Clamp(i < a.segs.Count ? a.segs[i]
            : a.segs.Count == 1 ? a.segs[0] : fallback, 1, 64);

    /// <summary>Numbers from a JSON array — anything that is not one is <c>-1</c>.</summary>
    internal static List<int> NumbersOf(JsonNode? n)
        => n is JsonArray a ? [.. a.Select(x => Zensaren.Model.Json.Number(x) is { } v ? (int)v : -1)] : [];

    /// <summary>Indices from a JSON array — anything that is not a number is <c>-1</c>.</summary>
    internal static List<int> IndicesOf(JsonNode? n)
        => n is JsonArray a ? [.. a.Select(x => Zensaren.Model.Json.Number(x) is { } v ? (int)v : -1)] : [];

    /// <summary>What a curve decides about a hole — the distance it is set by, and whether the
    /// start and the end of the path stay open.</summary>
    private sealed record Inner(double By, bool OpenStart, bool OpenEnd);

    /// <summary>A region given by its outline and its holes, and whether the holes cut through.</summary>
    internal sealed record FaceRegion(List<Vec3> Outline, List<List<Vec3>> Holes, bool FaceHoles);

    /// <summary>A SubD cage's conversion — the solid, the subdivision result, and the problem
    /// when there is one.</summary>
    private sealed partial record Built(Solid Solid, SubDResult? Result, string? Problem);
}
