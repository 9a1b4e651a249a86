using System.Text.Json.Nodes;

using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform.ProfileLibraries;

namespace Zensaren.Architecture;

/// <summary>
/// How one imported section lies in the member's plane: rotated about
/// its origin, mirrored, and pulled off the member's centre line.
/// <c>Across</c> / <c>Along</c> say which edge of the transformed
/// section's extents sits on that line; <c>Dx</c> (along the member)
/// and <c>Dy</c> (across it) add a further offset. Rotation is in
/// degrees, CCW.
/// </summary>
public sealed record MemberPlace(
    double Rotate = 0.0,
    bool Mirror = false,
    string Across = "center",
    string Along = "center",
    double Dx = 0.0,
    double Dy = 0.0)
{
    public static readonly string[] AcrossModes = { "front", "center", "back" };
    public static readonly string[] AlongModes = { "start", "center", "end" };

    /// <summary>
    /// The 1e-9 tolerance treats tiny float residue as zero.
    /// </summary>
    public bool IsDefault =>
        Math.Abs(Rotate) < 1e-9 && !Mirror
        && Across == "center" && Along == "center"
        && Math.Abs(Dx) < 1e-9 && Math.Abs(Dy) < 1e-9;

    public static MemberPlace From(JsonNode? n, MemberPlace? fallback = null)
    {
        var f = fallback
            ?? new MemberPlace(0.0, false, "center", "center", 0.0, 0.0);
        if (n is not JsonObject o)
        {
            return f;
        }
        // Wraps any finite angle into [0, 360), so -90 becomes 270 and 450 becomes 90; NaN or
        // infinity keeps the fallback's rotation.
        double rotate = Json.Number(o["rotate"]) is { } r && double.IsFinite(r)
            ? (r % 360.0 + 360.0) % 360.0
            : f.Rotate;
        bool mirror = o["mirror"] is JsonValue mv
            && mv.TryGetValue<bool>(out var mb) ? mb : f.Mirror;
        // An unknown mode string keeps the fallback's value instead of failing.
        string across = (string?)o["across"] is { } ac && AcrossModes.Contains(ac) ? ac : f.Across;
        string along = (string?)o["along"] is { } ax && AlongModes.Contains(ax) ? ax : f.Along;
        double dx = Json.Number(o["dx"]) is { } x && double.IsFinite(x) ? x : f.Dx;
        double dy = Json.Number(o["dy"]) is { } y && double.IsFinite(y) ? y : f.Dy;
        return new MemberPlace(rotate, mirror, across, along, dx, dy);
    }

    public JsonObject ToJson()
    {
        var o = new JsonObject();
        // Only non-default values are written, and From with the default fallback restores them.
        // Rounding to 6 places keeps the stored numbers short.
        if (Math.Abs(Rotate) > 1e-9) o["rotate"] = Math.Round(Rotate, 6);
        if (Mirror) o["mirror"] = true;
        if (Across != "center") o["across"] = Across;
        if (Along != "center") o["along"] = Along;
        if (Math.Abs(Dx) > 1e-9) o["dx"] = Math.Round(Dx, 6);
        if (Math.Abs(Dy) > 1e-9) o["dy"] = Math.Round(Dy, 6);
        return o;
    }

    /// <summary>
    /// Mirrors (negating local X, reversing each ring so its winding
    /// holds), then rotates about the origin, then moves every ring by
    /// the Across/Along alignment plus Dx/Dy.
    /// </summary>
    public IReadOnlyList<MemberOutline> Apply(IReadOnlyList<MemberOutline> bodies)
    {
        // A default placement or an empty list returns the same list unchanged. The empty check
        // also keeps Min/Max below from throwing on no points.
        if (IsDefault || bodies.Count == 0)
        {
            return bodies;
        }
        double rad = Rotate * Math.PI / 180.0;
        double c = Math.Cos(rad), s = Math.Sin(rad);

        Vec2 T(Vec2 p)
        {
            double x = Mirror ? -p.X : p.X;
            return new Vec2(x * c - p.Y * s, x * s + p.Y * c);
        }

        // Negating X flips a ring's orientation, so mirrored rings are reversed to keep their
        // winding.
        IReadOnlyList<Vec2> TRing(IReadOnlyList<Vec2> r)
            => Mirror ? r.Select(T).Reverse().ToList() : r.Select(T).ToList();

        // Transform.
        var transformed = bodies.Select(b => new MemberOutline(
            TRing(b.Outer),
            b.Holes.Select(TRing).ToList())).ToList();

        // Pull into the resulting extents: to the chosen edge across the
        // member and the chosen end along it. The move is the same for
        // every body and ring.
        IReadOnlyList<Vec2> outer = transformed.SelectMany(b => b.Outer).ToList();
        // Extents come from outer rings only, since holes lie inside them.
        double minX = outer.Min(p => p.X), maxX = outer.Max(p => p.X);
        double minY = outer.Min(p => p.Y), maxY = outer.Max(p => p.Y);
        // "front" puts the top edge (maxY) on the line and "back" the bottom edge. "center" moves
        // nothing, so the section's own origin stays on the line.
        double acrossShift = Across switch
        {
            "front" => -maxY,
            "back" => -minY,
            _ => 0.0,
        };
        double alongShift = Along switch
        {
            "start" => -minX,
            "end" => -maxX,
            _ => 0.0,
        };
        // Along maps to X and across to Y, so Dx and Dy add after the edge alignment.
        var shift = new Vec2(alongShift + Dx, acrossShift + Dy);
        return transformed.Select(b => new MemberOutline(
            b.Outer.Select(p => p + shift).ToList(),
            b.Holes.Select(h => (IReadOnlyList<Vec2>)h.Select(p => p + shift).ToList()).ToList())).ToList();
    }
}
