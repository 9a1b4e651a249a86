/*
 * Reads rebar entities' JSON attributes into values used for evaluation, labels and mark
 * numbering. SpecOf registers a user shape definition carried by the entity before the shape
 * lookup, so that lookup can find it. Count, the placement array and the across bars from Rebar3D
 * multiply into the piece count that Pieces returns and Label prints, while RunOf counts positions
 * along a path. NextMark and NextMarkFor return one above the highest mark held in a partition and
 * prefix, and Partitions gathers partition names from bars, runs, sets and enabled beam or column
 * settings, deduplicated and sorted ignoring case.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

public static class Rebars
{
    public const string Class = "ZensarenRebar";
    /// <summary>束(複数本の並び)のクラス。</summary>
    public const string RunClass = "ZensarenRebarRun";
    public const string PartitionKey = "partition";
    public const string StirrupsPartitionKey = "stirrupsPartition";
    public const string ColumnBarsPartitionKey = "columnBarsPartition";
    /// <summary>
    /// Count rounds and clamps to 1..MaxCount, so 0 or a missing count gives 1, and 2.5 gives 2
    /// because Math.Round rounds halves to even.
    /// </summary>
    public const int MaxCount = 10000;
    /// <summary>
    /// Array clamps nx to 1..MaxArray, then clamps ny to 1..min(MaxArray, MaxArrayCopies / nx)
    /// using integer division. For example, nx = 30 allows ny up to 333, or 9990 copies, and nx =
    /// 1000 allows ny up to 10.
    /// </summary>
    public const int MaxArray = 1000;
    public const int MaxArrayCopies = 10000;

    public static readonly string[] Views = { "front", "top", "side", "section" };
    public static readonly string[] Shows = { "all", "ends", "one" };

    public static Vec2 P(JsonNode? n) => Args.PointOf(n);
    public static JsonArray J(Vec2 p) => new JsonArray((JsonNode)Math.Round(p.X, 6), (JsonNode)Math.Round(p.Y, 6)); // ノードは単一親なので 都度生成

    /// <summary>エンティティの定義を評価用の値にする。</summary>
    public static RebarSpec SpecOf(Entity e)
    {
        // `shapeDef` を持つユーザー形状の本は 図形定義を登録する。
        if (e.Attrs["shapeDef"] is JsonObject shapeDef && (e.Str("shape")?.StartsWith("user:", StringComparison.Ordinal) ?? false))
        {
            // Registering a definition that is already present throws CommandException, which is
            // ignored so the entity can be read again.
            try { RebarShapeData.Register(shapeDef); }
            catch (CommandException) { } // 既存
        }
        // A missing or unknown shape falls back to straight before its definition is looked up.
        var shape = RebarShapes.IsShape(e.Str("shape")) ? e.Str("shape")! : "straight";
        var def = RebarShapes.Def(shape);
        var ps = new Dictionary<string, double>();
        // Only entries that parse as numbers are kept. TryAdd below then fills defaults only for
        // the keys the entity left out.
        if (e.Attrs["params"] is JsonObject pj) foreach (var kv in pj) { var n = Json.Number(kv.Value); if (n != null) ps[kv.Key] = n.Value; }
        foreach (var p in def.Params) ps.TryAdd(p.Key, p.Default);
        var verts = e.Attrs["vertices"] as JsonArray;
        // A vertex list with fewer than two points is treated as absent, giving null.
        List<Vec2>? vs = verts != null && verts.Count >= 2 ? verts.Select(P).ToList() : null;
        var hooks = e.Attrs["hooks"] as JsonObject;
        return new RebarSpec(shape, ps, vs, e.NumOrNull("diameter") ?? def.DefaultDiameter,
            Hook.From(hooks?["start"]), Hook.From(hooks?["end"]), e.Num("rotation"), e.Bool("mirrorX"), e.Bool("mirrorY"), e.NumOrNull("bendRadius"));
    }

    public static Vec2 At(Entity e) => P(e.Attrs["at"]);
    /// <summary>
    /// Mark rounds and never goes below 1, so 0 or -3 give 1 and 2.6 gives 3.
    /// </summary>
    public static int Mark(Entity e) => (int)Math.Max(1, Math.Round(e.Num("mark", 1)));
    /// <summary>部材への紐付け(BBS の部材列用)。無ければ空文字=無紐付け。</summary>
    public static string Partition(Entity e) => e?.Str(PartitionKey)?.Trim() ?? "";
    /// <summary>同じ本の本数(1以上)。</summary>
    public static int Count(Entity e) => (int)Math.Clamp(Math.Round(e.Num("count", 1)), 1, MaxCount);

    /// <summary>ラベルの置き方。指定なし・空=null。</summary>
    public static LabelPlace? LabelPlaceOf(Entity e)
        => e.Attrs["label"] is JsonObject o && LabelPlace.From(o) is { IsEmpty: false } p ? p : null;

    /// <summary>配置線の配列(nx=列数 dx=列間隔 ny=行数 dy=行間隔)。なし=1×1。</summary>
    public static (int Nx, double Dx, int Ny, double Dy) Array(Entity e)
        => e.Attrs["array"] is JsonObject a
            ? ((int)Math.Clamp(Json.Number(a["nx"]) ?? 1, 1, MaxArray), Json.Number(a["dx"]) ?? 0, (int)Math.Clamp(Json.Number(a["ny"]) ?? 1, 1, (double)Math.Max(1, Math.Min(MaxArray, MaxArrayCopies / (int)Math.Clamp(Json.Number(a["nx"]) ?? 1, 1, MaxArray)))), Json.Number(a["dy"]) ?? 0)
            : (1, 0, 1, 0);

    /// <summary>配置線×列数×行数×1本あたりの本数が作る本の数</summary>
    public static int Pieces(Entity e)
    {
        var (nx, _, ny, _) = Array(e);
        // The product is taken in long and capped at int.MaxValue. For example, 10000 × 9990
        // copies × 25 across bars is 2,497,500,000, which returns 2147483647.
        return (int)Math.Min(int.MaxValue, (long)Count(e) * nx * ny * (Rebar3D.Across.Of(e)?.Count ?? 1));
    }

    /// <summary>ビューに属する指定クラスの要素。</summary>
    public static IEnumerable<Entity> On(IModelView m, string viewId, string cls)
        => m.OfClass(cls).Where(e => e.Str("viewId") == viewId);

    /// <summary>
    /// The label's piece count is the full product from Pieces, not Count alone.
    /// </summary>
    public static string Label(Entity e, RebarSpec s, Notation? n = null)
        => LabelStyle.Default("bars").Text(new LabelFacts(
            Pieces(e).ToString(CultureInfo.InvariantCulture), s.Diameter, null,
            RebarShapes.Length(s), "", ""), n);

    public static (PathCurve Path, List<double> Positions, string Step, string Label) RunOf(Entity e, RebarSpec s, Notation? n = null)
    {
        var path = new PathCurve(P(e.Attrs["start"]), P(e.Attrs["end"]), e.Num("rise"));
        // Zones that Zone.From cannot read come back null and are dropped by OfType. With no zones
        // attribute, null is passed on.
        var zones = e.Attrs["zones"] is JsonArray za ? za.Select(Runs.Zone.From).OfType<Runs.Zone>().ToList() : null;
        double step = e.NumOrNull("step") ?? 0.15;
        var positions = Runs.Positions(path.Length, step, zones);
        string stepText = Runs.StepText(path.Length, step, zones);
        // The run label counts positions times Count, so 12 positions × 2 gives 24. The array and
        // across factors used by Pieces are not applied.
        return (path, positions, stepText,
            LabelStyle.Default("runs").Text(new LabelFacts(
                (positions.Count * Count(e)).ToString(CultureInfo.InvariantCulture), s.Diameter, stepText, null, "", ""), n));
    }

    /// <summary>次の印(部材指定と接頭辞ごと)。</summary>
    public static int NextMark(IModelView m, string? partition = null, string prefix = "")
        => 1 + RebarMarks.Held(m, RebarSettings.Of(m), partition?.Trim() ?? "", prefix).DefaultIfEmpty(0).Max();

    /// <summary>形状別の接頭辞(指定があればそれ)で部材指定内の次印。</summary>
    public static int NextMarkFor(IModelView m, string partition, string shape, string? ownPrefix = null)
    {
        var s = RebarSettings.Of(m);
        // An explicit prefix is used even when it trims to empty; otherwise the prefix comes from
        // the settings for the shape's group.
        return NextMark(m, partition, ownPrefix?.Trim() ?? RebarMarks.PrefixOf(s, RebarMarks.GroupOf(shape)));
    }

    /// <summary>使われている部材指定の一覧(重複なし・大文字小文字を区別せず整列)。</summary>
    public static List<string> Partitions(IModelView m)
        => m.OfClass(Class).Concat(m.OfClass(RunClass)).Concat(m.OfClass("ZensarenRebarSet")).Select(Partition)
            // 梁・柱の帯筋の部材指定。有効なものに限る。
            .Concat(m.OfClass("IfcBeamType").Concat(m.OfClass("IfcColumnType")).Where(t => StirrupSpec.Of(t) is { Enabled: true }).Select(t => t.Str(StirrupsPartitionKey)?.Trim() ?? ""))
            // 柱の主筋自動配筋の部材指定
            .Concat(m.OfClass("IfcColumnType").Where(t => ColumnBarsSpec.Of(t) is { Enabled: true }).Select(t => t.Str(ColumnBarsPartitionKey)?.Trim() ?? ""))
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
}
