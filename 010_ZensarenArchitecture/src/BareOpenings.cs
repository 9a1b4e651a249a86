using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Openings in a wall with no door or window in them: their size, head, place and the lining
/// ("lining": a board's thickness and material) that dresses their jambs and head.</summary>
public static class BareOpenings
{
    /// <summary>The attribute a bare opening keeps its lining under.</summary>
    public const string LiningKey = "lining";

    /// <summary>A bare opening's quantities: its size, its area and the depth of the wall it cuts.</summary>
    public static void Register(IModuleRegistry r) =>
        r.Quantities("IfcOpeningElement", (e, g, m) =>
            Openings.WallOf(m, e.Id) is not { } wall || Openings.FillOf(m, e.Id) is not null
                ? []
                : [Quantities(e, wall, m)]);

    private static QuantitySet Quantities(Entity opening, Entity wall, IModelView m)
    {
        var p = Openings.Place(m, opening);
        var bands = Walls.Section(m, wall);
        var depth = bands.Count == 0 ? 0 : bands.Max(b => b.To) - bands.Min(b => b.From);
        return new QuantitySet("Qto_OpeningElementBaseQuantities",
        [
            new Quantity("Width", p.Width, "LENGTH"),
            new Quantity("Height", p.Height, "LENGTH"),
            new Quantity("Depth", depth, "LENGTH"),
            new Quantity("Area", p.Width * p.Height, "AREA"),
        ]);
    }

    /// <summary>Changes a bare opening: its "width" and "height", its head ("shape" and "rise"; a null rise
    /// clears it), its place ("along", "sill", "sillFrom") and its "lining" (null removes it).</summary>
    public static void Update(ICommandContext ctx, JsonObject a)
    {
        var opening = Spatial.Require(ctx.Model, (string?)a["id"], "IfcOpeningElement");
        if (Openings.WallOf(ctx.Model, opening.Id) is null)
            throw new CommandException("Only an opening in a wall is changed here.");
        if (Json.Number(a["width"]) is { } || Json.Number(a["height"]) is { })
            Openings.Resize(ctx, ctx.Model.Get(opening.Id)!, Json.Number(a["width"]), Json.Number(a["height"]));
        if (a.ContainsKey("shape") || a.ContainsKey("rise"))
            Openings.Reshape(ctx, ctx.Model.Get(opening.Id)!, (string?)a["shape"], Json.Number(a["rise"]),
                a.ContainsKey("rise") && a["rise"] is null);
        if (a.ContainsKey("along") || a.ContainsKey("sill") || a.ContainsKey("sillFrom"))
            Openings.Move(ctx, ctx.Model.Get(opening.Id)!, Json.Number(a["along"]), Json.Number(a["sill"]),
                OpeningSills.Parse((string?)a["sillFrom"]));
        if (a.ContainsKey(LiningKey))
        {
            var now = ctx.Model.Get(opening.Id)!;
            var attrs = now.CloneAttrs();
            if (a[LiningKey] is JsonObject o)
            {
                var t = Json.Number(o["thickness"]) ?? 0.02;
                if (!(t > 0.001) || t > 0.2) throw new CommandException("A lining is 1 to 200 mm thick.");
                var lining = new JsonObject { ["thickness"] = t };
                if (((string?)o["material"])?.Trim() is { Length: > 0 } material) lining["material"] = material;
                attrs[LiningKey] = lining;
            }
            else attrs.Remove(LiningKey);
            ctx.Replace(now.With(null, attrs));
        }
    }

    /// <summary>The lining of a bare opening in its wall's frame: a board down each jamb and across the head,
    /// through the wall's depth; null for a filled opening or one without a lining.</summary>
    public static GeometryPart? Lining(IModelView m, Openings.Placed p, Openings.WallFrame f, double along)
    {
        if (p.Fill is not null || p.Opening.Attrs[LiningKey] is not JsonObject o) return null;
        var t = Math.Min(Json.Number(o["thickness"]) ?? 0.02, Math.Min(p.Width, p.Height) / 2);
        double x0 = along - p.Width / 2, x1 = along + p.Width / 2, z0 = p.Sill, z1 = p.Sill + p.Height;
        Vec3 Map(double x, double y, double z) => f.At(x, y, z);
        var boards = new[]
        {
            new JoineryBox("lining", new Vec3(x0, f.YMin, z0), new Vec3(x0 + t, f.YMax, z1 - t)),
            new JoineryBox("lining", new Vec3(x1 - t, f.YMin, z0), new Vec3(x1, f.YMax, z1 - t)),
            new JoineryBox("lining", new Vec3(x0, f.YMin, z1 - t), new Vec3(x1, f.YMax, z1)),
        }.Select(b => Openings.Box(b, Map)).ToList();
        var material = (string?)o["material"] is { Length: > 0 } name ? Materials.Find(m, name)?.Id : null;
        return new GeometryPart("Lining", material is null ? "#c8b89a" : Materials.ColorOf(m, material),
            Openings.Combine(boards, "lining"), material, $"lining:{p.Opening.Id}");
    }
}
