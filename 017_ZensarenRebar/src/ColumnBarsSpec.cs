using System.Text.Json.Nodes;

using Zensaren.Model;

using Zensaren.Platform.Analysis;

namespace Zensaren.Rebar;



/// <summary>The bar layout of a column: its bars per face, their diameter, lap, mark, label and how they end at the top.</summary>

public sealed record ColumnBarsSpec(bool Enabled, int PerFace, double Diameter, double Lap, int Mark,

    JsonObject? Label = null, string Top = "auto")

{

    /// <summary>Where a column's bars end off.</summary>

    public static readonly string[] Tops = { "auto", "starter", "hooks" };



    public const string Key = "bars";



    /// <summary>The column default.</summary>

    public static ColumnBarsSpec Default()

    {

        ColumnBarLayout d = ColumnBarLayout.Default();

        return new(d.Enabled, d.PerFace, d.Diameter, 1, 0);

    }



    /// <summary>
    /// Gives null when the attribute is missing or isn't a JSON object.
    /// </summary>
    public static ColumnBarsSpec? Of(Entity type) =>
        type.Attrs[Key] is JsonObject o ? From(o) : null;



    public static ColumnBarsSpec From(JsonObject o)

    {

        ColumnBarsSpec d = Default();

        ColumnBarLayout p = ColumnBarLayout.From(o);

        // A missing lap falls back to 1 and a missing mark to 0. A fractional mark is truncated. A
        // top not listed in Tops becomes "auto".
        return new(p.Enabled, p.PerFace, p.Diameter, Json.Number(o["lap"]) ?? d.Lap, (int)(Json.Number(o["mark"]) ?? 0),

            o["label"] as JsonObject, (string?)o["top"] is { } top && Array.IndexOf(Tops, top) >= 0 ? top : d.Top);

    }



    public JsonObject ToJson()

    {

        JsonObject o = new()

        {

            ["enabled"] = Enabled, ["perFace"] = PerFace, ["diameter"] = Diameter,

            ["lap"] = Lap, ["mark"] = Mark, ["top"] = Top,

        };

        // A JsonNode can have only one parent. A Label read in From still belongs to its source
        // object, so adding it here without cloning would throw.
        if (Label is not null) o["label"] = Label.DeepClone();

        return o;

    }

}
