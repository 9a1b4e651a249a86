using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using System.Collections;
using System.Text.Json.Nodes;
using System.Text.Json;
using Zensaren.Platform.Coordination;

namespace Zensaren.Mep.Fans;

/// <summary>A catalogue preset for an exhaust fan: its key, display name, kind and spec.</summary>
public sealed record FanPreset(string Key, string Name, string Kind, JsonObject Spec)
{
    /// <summary>
    /// The spec is deep-cloned so the returned JSON does not share nodes with the preset.
    /// </summary>
    public JsonObject ToJson() => new() { ["key"] = Key, ["name"] = Name, ["kind"] = Kind, ["spec"] = Spec.DeepClone() };
}

public static class FanPresets
{
    /// <summary>The fan presets on offer: wall axial, ceiling-duct, ceiling-light, inline, window and louvre-panel fans.</summary>
    public static readonly IReadOnlyList<FanPreset> All =
    [
        new("wall100", "Wall fan Ø100, switch", "wallAxial", S(("diameter", "100"), ("airflow", 95.0), ("control", "switch"))),
        new("wall100h", "Wall fan Ø100, humidity sensor", "wallAxial", S(("diameter", "100"), ("airflow", 95.0), ("control", "humidity"))),
        new("wall125t", "Wall fan Ø125, timer", "wallAxial", S(("diameter", "125"), ("faceSize", 0.19), ("airflow", 180.0), ("power", 20.0), ("control", "timer"))),
        new("wall150ht", "Wall fan Ø150, humidity and timer", "wallAxial", S(("diameter", "150"), ("grille", "square"), ("faceSize", 0.22), ("pattern", "louvres"), ("airflow", 300.0), ("power", 28.0), ("control", "humidityTimer"))),
        new("ceiling100", "Ceiling fan Ø100 with duct", "ceilingDuct", S(("diameter", "100"), ("airflow", 110.0))),
        new("ceiling125t", "Ceiling fan Ø125 with duct, timer", "ceilingDuct", S(("diameter", "125"), ("faceSize", 0.30), ("airflow", 160.0), ("control", "timer"))),
        new("ceilingLight", "Ceiling fan with light, motion sensor", "ceilingLight", S(("control", "motion"))),
        new("inline125", "Inline fan Ø125", "inline", S(("diameter", "125"))),
        new("inline150", "Inline fan Ø150, two bathrooms", "inline", S(("diameter", "150"), ("airflow", 420.0), ("power", 45.0), ("bodyLength", 0.34))),
        new("window150", "Window fan Ø150", "window", S(("diameter", "150"))),
        new("panel", "Fan with louvre panel (white)", "louvrePanel", S(("finish", "white"))),
        new("wallSteel", "Wall fan Ø100, stainless", "wallAxial", S(("finish", "stainless"), ("grille", "square"), ("faceSize", 0.16), ("pattern", "slots"))),
    ];

    private static JsonObject S(params (string, JsonNode?)[] v)
    {
        var o = new JsonObject(); foreach (var (k, n) in v) o[k] = n; return o;
    }

    /// <summary>
    /// Matches on key or display name; the first preset in list order wins.
    /// </summary>
    public static FanPreset? Find(string key) => All.FirstOrDefault(p => p.Key == key || p.Name == key);
}

/// <summary>Move, copy and edit placement of an exhaust fan, with the fan's duct following it.
/// A duct moving along with the selection carries itself. A copy loses its duct link and outlet.</summary>
internal sealed class FanPlacement : IElementPlacement, IElementUpdate
{
    public bool Handles(Entity e) => e.Class == "ZensarenExhaustFan";

    public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
        var after = e.With(attrs: Placement.Carry(e, t));
        ctx.Replace(after);
        var did = e.Str("ductId");
        // A duct run that is itself in the moving set is transformed on its own; dragging it here
        // too would move its spigot twice.
        if (did != null && !moving.Contains(did)) Follow(ctx, after);   // else the run carries it
    }

    public string Copy(ICommandContext ctx, Entity e, Placement2D t)
    {
        var copy = Placement.DeepCopy(ctx, e, t);
        // The copy would otherwise point at the same run as the original and drag it whenever the
        // copy moved.
        if (ctx.Model.Get(copy) is { } f && f.Attrs.ContainsKey("ductId"))
        {
            var a = f.CloneAttrs(); a.Remove("ductId"); a.Remove("outlet"); a.Remove("outletRise");
            ctx.Replace(f.With(attrs: a));
        }
        return copy;
    }

    public void Updated(ICommandContext ctx, Entity before, Entity after)
    {
        if (after.Class != "ZensarenExhaustFan" || after.Str("ductId") == null) return;
        // Only a change of height, position or rotation moves the spigot, so other edits leave the
        // run untouched; positions are compared by their JSON text.
        if (before.Num("height", 0) == after.Num("height", 0) && before.Attrs["at"]?.ToJsonString() == after.Attrs["at"]?.ToJsonString()
            && before.Num("rotation", 0) == after.Num("rotation", 0)) return;   // rating/finish only – the spigot stays
        Follow(ctx, after);
    }

    /// <summary>The run's first vertex is the spigot – move/rotate/raise the fan and drag the run along; a run of three or
    /// more points gets its second point set 200 mm out from the spigot.</summary>
    private static void Follow(ICommandContext ctx, Entity fan)
    {
        // A missing or non-run duct link is ignored rather than cleared.
        if (ctx.Model.Get(fan.Str("ductId") ?? "") is not { } run || !Runs.IsRun(run)) return;
        var spec = ExhaustFans.SpecOf(ctx.Model, fan);
        var (hole, outward, level) = ExhaustFans.Spigot(ctx.Model, fan, spec);
        var pts = Runs.Points(run);
        if (pts.Count < 2) return;
        pts[0] = hole.Xy;
        // With only two points the second is the duct's far end and stays put; with three or more,
        // the first leg is rebuilt 200 mm out along the spigot's outward direction.
        if (pts.Count >= 3) pts[1] = hole.Xy + outward * 0.2;
        var a = run.CloneAttrs();
        a["points"] = Runs.J(pts);
        // All vertices get the spigot level, so any sloped or stepped levels the run had are
        // replaced by a flat run.
        a["levels"] = new JsonArray([.. pts.Select(_ => (JsonNode?)Math.Round(level, 4))]);   // flat: every vertex at the spigot's level
        ctx.Replace(run.With(attrs: a));
    }
}

/// <summary>A round provision hole through the wall hosting a wall-mounted fan, with a slightly deeper reveal solid.
/// Demolished fans get none.</summary>
internal sealed class FanProvisions : IProvisionOpenings
{
    public IEnumerable<ProvisionOpening> Of(IModelView m, IServices services, Entity? host, double offset = 0)
    {
        // With a host given, only walls can hold a fan hole, and only fans hosted by that wall are
        // returned.
        if (host != null && host.Class != "IfcWall") yield break;
        foreach (var fan in m.OfClass("ZensarenExhaustFan"))
        {
            var spec = ExhaustFans.SpecOf(m, fan);
            if (spec.Mounting != "wall" || fan.Str("phaseDemolished") != null) continue;
            if (ExhaustFans.HostOf(m, fan) is not { } hit || (host != null && hit.Wall.Id != host.Id)) continue;
            var p = Args.PointOf(fan.Attrs["at"]);
            var fr = Architecture.Openings.FrameOf(m, hit.Wall, 0);
            var u = Vec2.Dot(p - fr.Start, fr.Dir);
            var th = fan.Num("rotation", 0) * Math.PI / 180;
            var dir = new Vec2(Math.Cos(th), Math.Sin(th));
            var (size, depth) = spec.FaceSize;
            // A louvre panel's hole sits a quarter of the face size behind the fan, shifted along
            // the wall by the part of the fan's direction that lies along it.
            var back = spec.Kind.Key == "louvrePanel" ? size / 4 : 0.0;
            u += Vec2.Dot(dir, fr.Dir) * back;
            // Louvre panels set the hole centre off the mounting height by half the face depth,
            // less a quarter of the face size and 20 mm; other kinds centre on the height above
            // the wall base.
            var zc = fan.Num("height", 0) - hit.Base + (spec.Kind.Key == "louvrePanel" ? depth / 2 - size / 4 - 0.02 : 0);
            // The hole is 20 mm wider than the duct plus the offset on each side, for example Ø100
            // with no offset gives 0.12.
            var size30 = spec.Diameter + 0.02 + 2 * offset;
            if (Round(fr, u, zc, size30, fr.YMin, fr.YMax) is not { } cut
                || Round(fr, u, zc, size30, fr.YMin - 0.05, fr.YMax + 0.05) is not { } reveal) continue;
            yield return new ProvisionOpening("fan:" + fan.Id, fan.Id, hit.Wall.Id, "wall", "Round", size30, size30,
                fr.YMax - fr.YMin, cut, reveal, Spatial.StoreyOf(m, hit.Wall.Id)?.Id) { Along = fr.Dir };
        }
    }

    private static Solid Round(Architecture.Openings.WallFrame f, double u, double zc, double size, double y0, double y1) => Prism.Extrude(
        Chords.Ring(new Vec2(u, zc), size / 2).Select(p => f.At(p.X, y0, p.Y)).ToList(), null, f.At(0, y1, 0) - f.At(0, y0, 0), "provision");
}
