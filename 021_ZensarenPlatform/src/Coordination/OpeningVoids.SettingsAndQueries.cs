using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform.Coordination;

/// <summary>What an opening IS as geometry: a knockout solid with its cut policy. One
///     query answer the viewport, the agent and the coordination tools all read.</summary>
public static partial class OpeningVoids
{
    public const string Key = "coordination";
    public const string Wall = "wall";
    public const string Door = "door";
    public const string Window = "window";
    public const string Slab = "slab";
    public const string Roof = "roof";
    public const string Rectangle = "Rectangle";
    public const string Round = "Round";
    public const string Undefined = "Undefined";
    public const string Color = "#b05cff";

    public static readonly string[] Kinds = [Wall, Door, Window, Slab, Roof];

    /// <summary>The PROJECT's coordination settings — the lab's "settings" OF the lens: which
    /// kinds it cuts, the offset, the clearance (settings are attrs of the model's project).</summary>
    public static JsonObject Settings(IModelView m) => Spatial.Project(m)?.Attrs[Key] as JsonObject ?? new JsonObject();

    /// <summary>The kind names a list gives (entries that are not text dropped), or null when no list is given.</summary>
    public static HashSet<string>? KindsOf(JsonNode? n) => n is JsonArray a
        ? [.. a.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).OfType<string>()]
        : null;

    /// <summary>
    /// The same seed and key always give the same id, because it comes from the MD5 of "seed/key"
    /// read as a Guid.
    /// </summary>
    public static string DerivedId(string seed, string key) =>
        GlobalId.FromGuid(new Guid(Md5.HashData(System.Text.Encoding.UTF8.GetBytes(seed + "/" + key))));

    public static List<OpeningVoid> Of(IQueryContext q, VoidOptions o) => Of(q.Model, q.Services, o);

    /// <summary>Openings ARE voids: every surface that CAN host an opening (walls/doors/windows/
    /// slabs/roofs) contributes its knockout. Materialised provisions fold in (a real void too).
    /// Sorted by storey order, then by height; marks are assigned AFTER the sort so V1.. follow
    /// that order.</summary>
    public static List<OpeningVoid> Of(IModelView m, IServices services, VoidOptions o)
    {
        // Provisions count only when they cut. Kinds are filtered after both sources are merged,
        // so provisions obey the same kinds setting.
        var voids = services.All<IOpeningVoids>().SelectMany(s => s.Voids(m, o.Offset))
            .Concat(Provisions.Of(m, services, null, o.Offset, null).Where(p => p.Cuts).Select(p => p.AsVoid(m)))
            .Where(v => o.Kinds.Contains(v.Kind)).ToList();
        var storeys = Spatial.Storeys(m).Select((s, i) => (s.Id, Index: i)).ToDictionary(x => x.Id, x => x.Index);
        // Storeys absent from the list, or a null storey id, sort as int.MaxValue, so unplaced
        // voids come after every storey. Ties then break on the lower bound's Z, Y, X, with a
        // missing bound counting as 0.
        return [.. voids.Select(v => (Opening: v, Bounds: Measure.Bounds(v.Solid)))
            .OrderBy(x => x.Opening.StoreyId is { } id && storeys.TryGetValue(id, out var index) ? index : int.MaxValue)
            .ThenBy(x => x.Bounds?.Item1.Z ?? 0)
            .ThenBy(x => x.Bounds?.Item1.Y ?? 0)
            .ThenBy(x => x.Bounds?.Item1.X ?? 0)
            .Select(x => x.Opening).ToList()
            .Select((v, i) => v with { Mark = $"V{i + 1}" })];
    }

    public static JsonObject ToJson(OpeningVoid v, IModelView m, bool mesh)
    {
        var json = new JsonObject
        {
            ["key"] = v.Key, ["mark"] = v.Mark, ["kind"] = v.Kind, ["shape"] = v.Shape,
            ["hostId"] = v.HostId, ["host"] = m.Get(v.HostId)?.Name,
            ["openingId"] = v.OpeningId, ["fillId"] = v.FillId, ["fill"] = v.FillId is { } fill ? m.Get(fill)?.Name : null,
            ["selectId"] = v.SelectId, ["source"] = v.Source, ["storeyId"] = v.StoreyId, ["globalId"] = v.GlobalId,
            ["width"] = Math.Round(v.Width, 4), ["height"] = Math.Round(v.Height, 4), ["depth"] = Math.Round(v.Depth, 4),
        };
        if (v.Diameter is { } diameter) json["diameter"] = Math.Round(diameter, 4);
        if (mesh)
        {
            // Each void's solid is tessellated with 20 as the tessellation parameter. Positions
            // are rounded to 4 decimals like the dimensions.
            var tessellated = Tessellator.Tessellate(v.Solid, 20);
            json["positions"] = new JsonArray([.. tessellated.Positions.Select(x => (JsonNode)Math.Round(x, 4))]);
            json["indices"] = new JsonArray([.. tessellated.Indices.Select(x => (JsonNode)x)]);
        }
        return json;
    }

    /// <summary>Write of the project's coordination settings: the change edits a clone of the
    /// current settings, which then replaces them on the project.</summary>
    private static void Write(ICommandContext ctx, Action<JsonObject> change)
    {
        var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
        var attrs = project.CloneAttrs();
        // Settings that are missing or not an object start out empty. A deep clone keeps the
        // change from touching the JsonObject that the current project still holds.
        var settings = attrs[Key] as JsonObject is { } current ? current.DeepClone() as JsonObject ?? [] : [];
        change(settings);
        attrs[Key] = settings;
        ctx.Replace(project.With(null, attrs, null));
    }

    public static void Register(IModuleRegistry r)
    {
        r.Command("coordination.setSettings", "Coordination settings", (ctx, args) =>
        {
            Write(ctx, settings =>
            {
                var asked = KindsOf(args["kinds"]);   // KEY PRESENCE: absent key = unchanged
                // Only names in Kinds are kept, in Kinds order. Unknown or duplicate names drop
                // out, and an empty list is stored as no kinds at all rather than as unchanged.
                if (asked is not null) settings["kinds"] = new JsonArray([.. Kinds.Where(asked.Contains).Select(k => (JsonNode)k)]);
                // Offset is clamped to [-0.5, 0.5], so an input of 0.8 is stored as 0.5.
                if (Json.Number(args["offset"]) is { } offset) settings["offset"] = Math.Clamp(offset, -0.5, 0.5);
                // Clearance can't go negative: -0.2 is stored as 0 and 0.7 as 0.5.
                if (Json.Number(args["clearance"]) is { } clearance) settings["clearance"] = Math.Clamp(clearance, 0, 0.5);
                // empty is EITHER a bool OR an absent/non-bool key — so not-present and wrong-typed
                // coincide by design (both leave the setting unchanged).
                if (args["empty"] is JsonValue v && v.TryGetValue<bool>(out var empty)) settings["empty"] = empty;
            });
            return null;
        });
        r.Query("coordination.settings", (q, _) => new JsonObject
        {
            ["kinds"] = new JsonArray([.. Kinds.Where((KindsOf(Settings(q.Model)["kinds"]) ?? Kinds.ToHashSet()).Contains).Select(k => (JsonNode)k)]),
            ["offset"] = Json.Number(Settings(q.Model)["offset"]) ?? 0,
            ["clearance"] = Json.Number(Settings(q.Model)["clearance"]) ?? 0,
            ["empty"] = (Settings(q.Model)["empty"] as JsonValue)?.TryGetValue<bool>(out var empty) == true && empty,
            ["allKinds"] = new JsonArray([.. Kinds.Select(k => (JsonNode)k)])
        });
        r.Query("coordination.voids", (q, a) =>
        {
            var list = Of(q, VoidOptions.From(q.Model, a));
            // The mesh is sent only for a JSON boolean true. Any other value leaves out positions
            // and indices.
            var mesh = a["mesh"] is JsonValue m && m.TryGetValue<bool>(out var b) && b;
            return new JsonObject
            {
                ["voids"] = new JsonArray([.. list.Select(v => (JsonNode)ToJson(v, q.Model, mesh))]),
                ["count"] = list.Count
            };
        });
        // The cut group OF the coordination lens.
        OpeningClashes.Register(r);
        Provisions.Register(r);
        ClashReports.Register(r);
    }
}
