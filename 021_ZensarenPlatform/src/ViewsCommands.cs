using System.Numerics;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using Zensaren.Alignments;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.PointClouds;

namespace Zensaren.Platform;

/// <summary>Views — declared ways of looking at the model: section boxes, cameras, the
/// storeys a 3D view shows, and what a view gathers to draw.</summary>
public static partial class Views {
    /// <summary>The name for a copy, unique among the entities of its class: „Name copy",
    /// then „Name copy 2", „Name copy 3" and so on. Copying a copy does not stack suffixes.</summary>
    public static string CopyName(IModelView m, string name, string cls) {
        var names = m.OfClass(cls).Select(e => e.Name).ToHashSet();
        // Strips a trailing " copy" or " copy N", so "Wall copy 3" gives the base "Wall" and the
        // result is "Wall copy" or the first free "Wall copy N".
        var baseName = System.Text.RegularExpressions.Regex.Replace(name, @" copy( \d+)?$", "");
        var copy = baseName + " copy";
        // Numbering starts at 2 because the bare " copy" counts as the first copy.
        for (var i = 2; names.Contains(copy); i++) copy = $"{baseName} copy {i}";
        return copy;
    }

    /// <summary>Validates a section box and gives it back normalised: min and max ordered per
    /// axis, and a rotation (radians) kept only when it is not zero.</summary>
    public static JsonObject SectionBox(JsonNode? n) {
        if (n is not JsonObject o || o["min"] is not JsonArray mn || o["max"] is not JsonArray mx
            || mn.Count < 3 || mx.Count < 3)
            throw new CommandException("A section box is {min: [x, y, z], max: [x, y, z], rot}.");
        double At(JsonArray v, int i) => Json.Number(v[i]) is { } d && double.IsFinite(d) ? d
            : throw new CommandException("A section box is {min: [x, y, z], max: [x, y, z], rot}.");
        double[] min = new double[3], max = new double[3];
        for (var i = 0; i < 3; i++) {
            var a = At(mn, i); var b = At(mx, i);
            // The two corners may come in either order: min [0,0,0] with max [2,1,0] gives min
            // [0,0,0] and max [2,1,0.05].
            min[i] = Math.Min(a, b);
            // A section is at least 5 cm thick on every axis: a zero-height slab paints nothing.
            max[i] = Math.Max(Math.Max(a, b), Math.Min(a, b) + 0.05);
        }
        var r = new JsonObject {
            ["min"] = new JsonArray(min[0], min[1], min[2]),
            ["max"] = new JsonArray(max[0], max[1], max[2]),
        };
        if (Json.Number(o["rot"]) is { } rot && double.IsFinite(rot) && Math.Abs(rot) > 1e-9)
            r["rot"] = Math.IEEERemainder(rot, 2 * Math.PI);
        return r;
    }

    /// <summary>The 3D viewpoint to remember: what it takes to put the next viewer's camera
    /// back. Validated on the way in, so no view holds a viewpoint it could not restore.</summary>
    public static JsonObject Camera(JsonNode? n) {
        if (n is not JsonObject o) throw new CommandException(
            "A camera is {azimuth, pitch, distance, target: [x, y, z], ortho}.");
        double Num(string i) => Json.Number(o[i]) is { } v ? v
            : throw new CommandException($"The camera needs its {i}.");
        if (o["target"] is not JsonArray t || t.Count < 3)
            throw new CommandException("The camera needs its target [x, y, z].");
        var cam = new JsonObject {
            ["azimuth"] = Num("azimuth"), ["pitch"] = Num("pitch"), ["distance"] = Math.Max(0.01, Num("distance")),
            ["target"] = new JsonArray(Json.Number(t[0]) ?? 0, Json.Number(t[1]) ?? 0, Json.Number(t[2]) ?? 0),
        };
        // Only what was said: an absent „ortho" means the viewer's own, and no default belongs here.
        if (o["ortho"] is JsonValue v && v.TryGetValue<bool>(out var orth)) cam["ortho"] = orth;
        // The perspective field of view in degrees and the viewport's aspect, kept only within sane bounds.
        if (Json.Number(o["fov"]) is { } fv && fv > 1 && fv < 179) cam["fov"] = fv;
        if (Json.Number(o["aspect"]) is { } ap && ap > .05 && ap < 20) cam["aspect"] = ap;
        return cam;
    }

    /// <summary>The 3D view's own reading of the slab: which storeys it shows and how far the
    /// cut sits above theirs.</summary>
    private static void SetStoreys3d(ICommandContext ctx, JsonObject a, Entity view,
            Action<JsonObject> write) {
        var cur = Storeys3d.Of(view);
        // Each missing key keeps the view's current setting, so a command may change one field
        // alone.
        var mode = (string?)a["mode"] ?? cur.Mode;
        if (!Storeys3d.Modes.Contains(mode))
            throw new CommandException($"„{mode}” is not all, some, active or below.");
        // Entries that are not strings are dropped, and duplicates collapse into one.
        var ids = a["ids"] is JsonArray arr
            ? arr.Select(n => (string?)n).OfType<string>().ToHashSet()
            : cur.Storeys.ToHashSet();
        // Every id is checked before anything is written, so a bad id leaves the view untouched.
        foreach (var id in ids) Spatial.Require(ctx.Model, id, "IfcBuildingStorey");
        if (mode == "some" && ids.Count == 0) throw new CommandException("Tick at least one storey.");
        var unplaced = (a["unplaced"] as JsonValue) is { } uv && uv.TryGetValue<bool>(out var up) ? up : cur.Unplaced;
        // The command means „keep what is there" when it does not send the key.
        var cut = a.ContainsKey("cut") ? Json.Number(a["cut"]) : cur.Cut;
        // The negated form also rejects NaN, since every comparison with NaN is false.
        if (cut is { } cm && !(cm >= -5 && cm <= 50))
            throw new CommandException("The cut is between −5 and 50 m above the storey's level.");
        var c = new Storeys3d(mode, ids, unplaced, cut);
        // The view's attributes are changed on a copy and handed over only through write.
        var attrs = view.CloneAttrs();
        // A default setting removes the key instead of storing it.
        if (c.IsDefault) attrs.Remove("storeys"); else attrs["storeys"] = c.ToJson();
        // The built-in „3d" view carries no kind.
        if (view.Id == "3d") attrs.Remove("kind");
        write(attrs);
    }

    /// <summary>Whether a view shows an element by the storey it belongs to: false for any
    /// view that is not a plan; for plans, the view's storey display decides.</summary>
    public static bool? ShowsByStorey(IModelView m, Entity view, Entity element) {
        var kind = view.Str("kind");
        // A view with no kind falls through and is read as a plan.
        if (kind != "plan" && kind != null) return false;
        var disp = StoreyDisplay.Of(view);
        // An element with no storey is passed on as a null storey id.
        return disp.Shows(view.Str("storeyId"), Spatial.StoreyOf(m, element.Id)?.Id);
    }

    /// <summary>Every part, symbol, fill and text the view draws, without substituted
    /// silhouettes.</summary>
    private static (List<Zensaren.Drawing.Views.DrawPart> Parts, List<Zensaren.Drawing.Views.DrawSymbol> Symbols,
            List<Zensaren.Drawing.Views.DFill> Fills, List<DText> Texts) Gather(IQueryContext q, Entity view)
        => Gather(q, view, null, null);
}
