using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

public static class LabelParts
{
    /// <summary>
    /// The corrective offset, turn, and extent a parts object records for one key: an
    /// offset `d` in paper millimetres, `rot` in degrees, `ext` in paper millimetres.
    /// A part too broken to read is none.
    /// </summary>
    public static Part Of(JsonObject parts, string key) => parts?[key] is JsonObject part
        ? new Part(
            part["d"] is JsonArray d && d.Count >= 2 && Json.Number(d[0]) is { } x && Json.Number(d[1]) is { } y ? new Vec2(x, y) : null,
            Json.Number(part["rot"]),
            Json.Number(part["ext"]))
        : default;

    /// <summary>One part's offset, turn, and extent as read off the wire; each null when absent.</summary>
    public readonly record struct Part(Vec2? D, double? Rot, double? Ext)
    {
        public bool Edited => D != null || Rot != null || Ext != null;
    }

    /// <summary>
    /// The parts object with the part `a` names reset, or with its offset, turn or extent
    /// set from `a`; null when no part remains.
    /// </summary>
    public static JsonObject Apply(JsonObject parts, JsonObject a)
    {
        // The input is never changed: the whole object is cloned, and the part is cloned again
        // below, so a caller's stored parts stay as they were.
        JsonObject next = parts?.DeepClone() as JsonObject ?? new JsonObject();
        string key = ((string)a["part"])?.Trim();
        // Only a JSON true resets; a string "true" or a number falls through and is read as an
        // edit.
        if (a["reset"] is JsonValue flag && flag.TryGetValue<bool>(out bool clear) && clear)
        {
            // A reset with no part named clears every part at once.
            if (string.IsNullOrEmpty(key)) return null;
            next.Remove(key);
            return next.Count > 0 ? next : null;
        }
        // With nothing to set, the clone comes back unchanged, and an empty object still comes
        // back as null.
        if (!a.ContainsKey("offset") && !a.ContainsKey("rot") && !a.ContainsKey("ext"))
            return next.Count > 0 ? next : null;
        if (string.IsNullOrEmpty(key)) throw new CommandException("Which part of the label?");
        JsonObject part = next[key]?.DeepClone() as JsonObject ?? new JsonObject();
        if (a.ContainsKey("offset"))
        {
            // A JSON null offset removes the stored offset rather than setting it to zero.
            if (a["offset"] == null) part.Remove("d");
            else if (a["offset"] is JsonArray d && d.Count >= 2 && Json.Number(d[0]) is { } x
                     && Json.Number(d[1]) is { } y && double.IsFinite(x) && double.IsFinite(y))
                part["d"] = new JsonArray { Math.Round(x, 3), Math.Round(y, 3) };
            else throw new CommandException("An offset is two numbers, paper mm along and across.");
        }
        foreach (string axis in new[] { "rot", "ext" })
        {
            if (!a.ContainsKey(axis)) continue;
            if (a[axis] == null) { part.Remove(axis); continue; }
            if (Json.Number(a[axis]) is not { } raw || !double.IsFinite(raw))
                throw new CommandException(axis == "rot"
                    ? "A turn is in degrees."
                    : "A line's end reaches a number of paper mm.");
            // A turn is folded first, so 360 is stored as nothing and 270 as -90; an extent is
            // kept as given, sign and all.
            double turn = axis == "rot" ? Normal(raw) : raw;
            // A value within 1e-9 of zero counts as no edit and is dropped, so a part holding only
            // zeros disappears.
            if (Math.Abs(turn) < 1e-9) part.Remove(axis);
            else part[axis] = Math.Round(turn, 3);
        }
        // An emptied part is removed, so an emptied parts object returns null rather than {}.
        if (part.Count > 0) next[key] = part; else next.Remove(key);
        return next.Count > 0 ? next : null;
    }

    /// <summary>`deg` into (-180, 180].</summary>
    public static double Normal(double deg)
    {
        // C# % keeps the dividend's sign, so -540 gives -180, which the next line turns to 180.
        deg %= 360;
        return deg > 180 ? deg - 360 : deg <= -180 ? deg + 360 : deg;
    }

    /// <summary>
    /// `Normal` folded into (-90, 90]: a turn of more than a quarter reads upside down, so it
    /// is turned half round.
    /// </summary>
    public static double Upright(double deg)
    {
        deg = Normal(deg);
        // The 1e-9 margins send values a hair over 90 to the negative side and keep -90 itself at
        // 90; 135 gives -45, -100 gives 80.
        return deg > 90 + 1e-9 ? deg - 180 : deg <= -90 + 1e-9 ? deg + 180 : deg;
    }

    /// <summary>The unit direction a degree names, in drawing space (x right, y up).</summary>
    public static Vec2 Dir(double deg) => new(Math.Cos(deg * Math.PI / 180), Math.Sin(deg * Math.PI / 180));

    /// <summary>The angle, degrees, of direction `d`: zero at +x, counterclockwise.</summary>
    public static double AngleOf(Vec2 d) => Math.Atan2(d.Y, d.X) * 180 / Math.PI;

    /// <summary>The advance width of `text` at `h` mm, in the font its view names.</summary>
    public static double Width(string text, double h, string/*?*/ font = null, bool bold = false, bool italic = false) => TextMeasure.Width(text.Length == 0 ? "x" : text, h, font, bold, italic);

    /// <summary>
    /// Six decimals hide float noise in returned coordinates; stored edits are rounded to three.
    /// </summary>
    static JsonArray J(Vec2 p) => new() { Math.Round(p.X, 6), Math.Round(p.Y, 6) };

    /// <summary>
    /// The data returned for a text part: the key, the kind (`text`), where it reads now,
    /// its base, the directions `u` along and `v` across, the paper scale, its angle and
    /// the angle it started from, the point it turns about, its box, and whether it has
    /// moved or turned.
    /// </summary>
    public static JsonObject TextData(string key, Vec2 at, Vec2 @base, Vec2 u, Vec2 v, double mm, double angle, double from, Vec2 rotAt, Part p, (Vec2 Center, double HalfLen, double HalfH, double Angle) box) => new()
    {
        ["key"] = key, ["kind"] = "text", ["at"] = J(at), ["base"] = J(@base), ["u"] = J(u), ["v"] = J(v), ["mm"] = mm,
        ["angle"] = Math.Round(angle, 6), ["from"] = Math.Round(from, 6), ["rotAt"] = J(rotAt),
        ["box"] = new JsonArray { Math.Round(box.Center.X, 6), Math.Round(box.Center.Y, 6), Math.Round(box.HalfLen, 6), Math.Round(box.HalfH, 6), Math.Round(box.Angle, 6) },
        ["moved"] = p.D != null, ["turned"] = p.Rot != null,
    };

    /// <summary>
    /// The data returned for an end line: the key, the kind (`end`), where the terminal
    /// reads now, its base, the measurement's direction, the paper scale, and whether its
    /// reach moved.
    /// </summary>
    public static JsonObject EndData(string key, Vec2 at, Vec2 @base, Vec2 dir, double mm, Part p) => new()
    {
        ["key"] = key, ["kind"] = "end", ["at"] = J(at), ["base"] = J(@base), ["dir"] = J(dir), ["mm"] = mm, ["moved"] = p.Ext != null,
    };

    /// <summary>Where a point reads once its part's offset is applied.</summary>
    public static Vec2 Moved(Vec2 p, Part part, Vec2 u, Vec2 v, double mm)
    {
        if (part.D is not { } d) return p;
        // The offset is in paper mm along u and v, and mm converts it to drawing units: d (2, 1),
        // mm 0.5 gives u + 0.5 v.
        return p + (u * d.X + v * d.Y) * mm;
    }

    /// <summary>
    /// Whether the segment from `a` to `b` crosses the box, edges included, by Liang-Barsky
    /// clipping against its four half-planes.
    /// </summary>
    public static bool Crosses((Vec2 Center, double HalfLen, double HalfH, double Angle) box, Vec2 a, Vec2 b)
    {
        // The segment is moved into the box's frame, where the box becomes an axis-aligned
        // rectangle about the origin.
        Vec2 u = Dir(box.Angle), v = new(-u.Y, u.X), c = box.Center;
        Vec2 L(Vec2 r) => new(Vec2.Dot(r - c, u), Vec2.Dot(r - c, v));
        Vec2 p = L(a), q = L(b), d = p;
        double tIn = 0, tOut = 1;
        Vec2 e = q - d;
        foreach ((double q2, double num) in new[] { (-e.X, d.X + box.HalfLen), (e.X, box.HalfLen - d.X), (-e.Y, d.Y + box.HalfH), (e.Y, box.HalfH - d.Y) })
        {
            // A segment running parallel to an edge crosses only when it lies on the inner side of
            // that edge's line.
            if (Math.Abs(q2) < 1e-15) { if (num < 0) return false; continue; }
            double t = num / q2;
            // An entering edge may only raise tIn and a leaving edge may only lower tOut; once tIn
            // passes tOut the segment misses.
            if (q2 < 0) { if (t > tOut) return false; if (t > tIn) tIn = t; }
            else { if (t < tIn) return false; if (t < tOut) tOut = t; }
        }
        return tIn <= tOut;
    }

    /// <summary>The four sides of the box, each from one corner to the next.</summary>
    public static IEnumerable<(Vec2 A, Vec2 B)> Sides((Vec2 Center, double HalfLen, double HalfH, double Angle) box)
    {
        // The corners run counterclockwise from the back lower one, so each side joins
        // neighbouring corners.
        Vec2 u = Dir(box.Angle) * box.HalfLen, v = new Vec2(-Dir(box.Angle).Y, Dir(box.Angle).X) * box.HalfH;
        Vec2[] q = { box.Center - u - v, box.Center + u - v, box.Center + u + v, box.Center - u + v };
        for (int i = 0; i < 4; i++) yield return (q[i], q[(i + 1) % 4]);
    }

    /// <summary>
    /// `t`'s box at `mm` millimetres per unit: its centre placed from the text's anchor and
    /// baseline, its half length half the string's width, its half height half the text's
    /// height, and the text's angle.
    /// </summary>
    public static (Vec2 Center, double HalfLen, double HalfH, double Angle) BoxOf(PenText t, double mm)
    {
        // An empty string is measured as "x", so an empty label still has a box to hit.
        double h = t.Height * mm, w = Width(t.Text, h, t.Font, t.Bold, t.Italic);
        // A start anchor puts the text ahead of At, so the centre moves forward by half the width;
        // bottom or alphabetic baselines put it above, so the centre moves up by half the height.
        Vec2 f = Dir(t.Angle), g = new(-f.Y, f.X), c = t.At + f * t.Anchor switch { "start" => w / 2, "end" => -w / 2, _ => 0 } + g * t.Baseline switch { "bottom" or "alphabetic" => h / 2, "top" or "hanging" => -h / 2, _ => 0 };
        return (c, w / 2, h / 2, t.Angle);
    }
}
