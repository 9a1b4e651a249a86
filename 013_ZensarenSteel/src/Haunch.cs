using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Steel;

/// <summary>A haunch at a member's end, either cut from the section or welded
/// from plates. Carried in the entity's attrs under "haunches", with either
/// end's options under its own key.</summary>
/// <param name="Length">Along the member axis; Depth: how far it reaches below the section.</param>
public sealed record Haunch(double Length, double Depth, string Kind = "cut", double Web = 0.01, double Flange = 0.012, double Width = 0, bool Own = false)
{
    public const string Key = "haunches";
    public static readonly string[] Kinds = { "cut", "plates" };

    public JsonObject ToJson()
    {
        var o = new JsonObject { ["length"] = Length, ["depth"] = Depth, ["kind"] = Kind };
        if (Kind == "plates")
        {
            o["web"] = Web;
            o["flange"] = Flange;
            // A width of 0 means the section's width is used, so it is not written.
            if (Width > 0) o["width"] = Width;
        }
        if (Own) o["own"] = true;
        return o;
    }

    public static Haunch? From(JsonNode? n)
    {
        if (n is not JsonObject o
            || Json.Number(o["length"]) is not { } l || Json.Number(o["depth"]) is not { } d
            || l <= 0 || d <= 0)
            return null;
        var k = (string?)o["kind"];
        // An unknown or missing kind reads as "cut". A missing thickness reads as 10 mm web and 12
        // mm flange.
        return new Haunch(l, d, k is not null && Kinds.Contains(k) ? k : "cut",
            Json.Number(o["web"]) ?? 0.01, Json.Number(o["flange"]) ?? 0.012,
            Json.Number(o["width"]) ?? 0,
            o["own"] is JsonValue bo && bo.TryGetValue(out bool bb) && bb);
    }

    /// <summary>Parse a user-given value. Unlike From(), this reports what
    /// it rejected: an unknown kind, or a plate haunch without the plates.</summary>
    public static Haunch? Parse(JsonNode? n)
    {
        if (n is null) return null;
        // A kind is checked here before From() runs, because From() quietly falls back to "cut" on
        // an unknown kind.
        if (n is JsonObject o && (string?)o["kind"] is { } k && !Kinds.Contains(k))
            throw new CommandException($"A haunch is cut from the section or welded from plates, not „{k}”.");
        var h = From(n) ?? throw new CommandException("A haunch needs a length and a depth, both more than 0.");
        // From() fills a missing web or flange with a default, so a value of 0 or less here means
        // it was given explicitly.
        if (h.Kind == "plates" && (h.Web <= 0 || h.Flange <= 0 || h.Width < 0))
            throw new CommandException("A haunch welded from plates needs its web's and its flange's thickness.");
        return h;
    }

    /// <summary>The member's two haunch options (both ends).</summary>
    public static (Haunch? Start, Haunch? End) Of(Entity e)
    {
        var o = e.Attrs[Key] as JsonObject;
        return o is null ? (null, null) : (From(o["start"]), From(o["end"]));
    }

    public static JsonObject? Json2(Haunch? start, Haunch? end)
    {
        if (start is null && end is null) return null;
        var o = new JsonObject();
        if (start is not null) o["start"] = start.ToJson();
        if (end is not null) o["end"] = end.ToJson();
        return o;
    }

    /// <summary>The haunch's plates: a welded haunch's own, else the section's,
    /// with defaults where the section gives no thickness.</summary>
    public (double Web, double Flange, double Width) Plates(Structure.Section s) =>
        Kind == "plates"
            ? (Web, Flange, Width > 0 ? Width : s.Width)
            : (s.Web > 0 ? s.Web : 0.01, s.Flange > 0 ? s.Flange : 0.012, s.Width);
}

/// <summary>A haunch's two plates: the web outline and the flange outline,
/// with their thicknesses and the flange's width.</summary>
public sealed record HaunchShape(IReadOnlyList<Geometry.Vec2> WebOutline, IReadOnlyList<Geometry.Vec2> FlangeOutline, double Web, double Flange, double Width)
{
    /// <summary>Outline area × thickness.</summary>
    public double WebVolume => Math.Abs(Geometry.Polygon2.SignedArea(WebOutline)) * Web;
    /// <summary>
    /// The flange plate's outline lies in the station × rise plane, so its volume uses the width
    /// across the member, not the flange thickness.
    /// </summary>
    public double FlangeVolume => Math.Abs(Geometry.Polygon2.SignedArea(FlangeOutline)) * Width;
    public double Volume => WebVolume + FlangeVolume;
}

/// <summary>The haunch geometry.</summary>
public static class Haunches
{
    /// <summary>The two plates of a haunch, from the cut plane at the member's
    /// end. Outlines are in the station × rise plane. A haunch that would not
    /// clear its flange, or reaches past its member, is reported and skipped.</summary>
    public static HaunchShape? Shape(MemberAxis ax, CutPlane plane, Haunch h, bool atEnd,
        double s0, double s1, List<string> problems)
    {
        // The profile's lowest point.
        var y0 = ax.Profile.Outer.Min(p => p.Y);
        var u = ax.U;
        // The station where a profile point's line along the axis crosses the cut plane.
        double Station(Geometry.Vec2 p) =>
            Geometry.Vec3.Dot(plane.Normal, plane.Point - ax.At(p, 0)) / Geometry.Vec3.Dot(plane.Normal, u);
        var (web, flange, width) = h.Plates(ax.Section);
        // The haunch runs from the cut back into the member, so an end haunch grows toward lower
        // stations.
        var sign = atEnd ? -1 : +1;
        var p = new Geometry.Vec2(Station(new(0, y0)), y0);
        var far = new Geometry.Vec2(p.X + sign * h.Length, y0);
        // The haunch tip takes its station from where that depth meets the cut plane, so a sloped
        // end cut slants the haunch's cut edge.
        var top = new Geometry.Vec2(Station(new(0, y0 - h.Depth)), y0 - h.Depth);
        // The far end must stop at least 1 mm short of the member's other end. At the end cut the
        // haunch runs back toward s0, and at the start toward s1.
        if (atEnd ? far.X < s0 + 1e-3 : far.X > s1 - 1e-3)
        {
            problems.Add("A haunch is longer than its member.");
            return null;
        }
        var dx = far.X - top.X;
        var dy = far.Y - top.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        // dMax is the perpendicular distance from the corner p to the sloped edge top→far: |cross|
        // / edge length. E.g. length 0.5 and depth 0.2 with a square cut give 0.1/0.539 ≈ 0.186.
        var dMax = Math.Abs(Cross(far - top, p - top)) / len;
        // The haunch's sloped edge must lie farther from the corner than the flange is thick.
        if (flange >= dMax - 1e-4)
        {
            problems.Add("A haunch is too shallow for its flange.");
            return null;
        }
        // Scaling p→far and p→top by f keeps above→below parallel to the sloped edge, one flange
        // thickness inside it. With dMax 0.186 and flange 0.012, f ≈ 0.935.
        var f = 1 - flange / dMax;
        var above = p + (far - p) * f;
        var below = p + (top - p) * f;
        // The web plate is the corner triangle inside the flange. The flange plate is the strip
        // along the sloped edge, between the outer edge and above→below.
        return new(new ReadOnlyArray<Geometry.Vec2>(new[] { p, above, below }),
            new ReadOnlyArray<Geometry.Vec2>(new[] { top, far, above, below }), web, flange, width);
    }

    private static double Cross(Geometry.Vec2 a, Geometry.Vec2 b) => a.X * b.Y - a.Y * b.X;

    /// <summary>A haunch solid: the outline, in station × rise, extruded
    /// across the member over its thickness.</summary>
    public static Geometry.Solid Solid(MemberAxis ax, IReadOnlyList<Geometry.Vec2> outline,
        double t, string tag) =>
        Geometry.Prism.Extrude(outline.Select(p => ax.At(new(-t / 2, p.Y), p.X)).ToList(),
            null, ax.Frame.Right * t, tag);

    /// <summary>A haunch plate as a swept solid for IFC export: the outline
    /// swept over the plate's thickness.</summary>
    public static Platform.IfcSweep Sweep(MemberAxis ax, IReadOnlyList<Geometry.Vec2> outline, double t) =>
        new(outline, Array.Empty<IReadOnlyList<Geometry.Vec2>>(), ax.At(new(t / 2, 0), 0), ax.U, -ax.Frame.Right, t);

    /// <summary>The haunch shapes a member carries, at each end that has a
    /// haunch. A haunch too long for the member, or too shallow for its
    /// flange, is added to the problems and skipped.</summary>
    public static List<(string End, Haunch Haunch, HaunchShape Shape)> Of(
        Entity e, MemberAxis ax, SteelBody.Built built, List<string> problems)
    {
        var result = new List<(string, Haunch, HaunchShape)>();
        var (start, end) = Haunch.Of(e);
        if (start is not null && Shape(ax, built.Start, start, false, built.S0, built.S1, problems) is { } s)
            result.Add(("start", start, s));
        if (end is not null && Shape(ax, built.End, end, true, built.S0, built.S1, problems) is { } t)
            result.Add(("end", end, t));
        return result;
    }
}
