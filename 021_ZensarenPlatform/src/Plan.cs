using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// One instance of a computed part: its origin and its own X, Y, Z axes.
/// </summary>
public sealed record PartInstance(Vec3 Origin, Vec3 X, Vec3 Y, Vec3 Z);
/// <summary>
/// One thing on a plan: its shape, the detail levels it is drawn at
/// (MinDetail..MaxDetail), the line style it carries and the plan Mode it
/// belongs to. Closed paths are outlines. Heights, AboveStyle and the text
/// (Text, TextHeight, TextAngle) are optional; Paper, when set, anchors the
/// item so it can be rescaled to a drawing's scale.
/// </summary>
public sealed record PlanItem(
    string Kind, bool Closed, IReadOnlyList<Vec2> Points,
    int MinDetail = 0, int MaxDetail = PlanDetail.Fine,
    LineStyleSpec? Style = null, string? Mode = null, string? Sub = null)
{
    /// <summary>Shown at this level of detail: 0 coarse,
    /// 1 medium, 2 fine.</summary>
    public bool At(int detail) => detail >= MinDetail && detail <= MaxDetail;

    /// <summary>Shown on this plan Mode; an item without a Mode is shown on
    /// every one.</summary>
    public bool In(string mode) => Mode is null || Mode == mode;

    public (double Low, double High)? Heights { get; init; }
    public LineStyleSpec? AboveStyle { get; init; }
    public PaperAnchor? Paper { get; init; }
    public string? Text { get; init; }
    public double TextHeight { get; init; }
    public double TextAngle { get; init; }

    public PlanItem OnPaper(double scale)
    {
        var paper = Paper;
        // Returns the item unchanged when it has no anchor, when the scale is zero, negative or
        // NaN (the negated test also catches NaN), or when the scale equals the layout scale. For
        // example, an item laid out at 50 and drawn at 100 gets k = 2: each point moves twice as
        // far from the anchor, and its text height doubles.
        if (paper == null || !(scale > 0) || Math.Abs(scale - paper.Scale) < 1e-9) return this;
        double k = scale / paper.Scale;
        // Clearing Paper means a second call leaves the result unchanged. TextAngle stays as it is
        // because rotation does not depend on scale.
        return this with
        {
            Points = [.. Points.Select(q => paper.At + (q - paper.At) * k)],
            TextHeight = TextHeight * k,
            Paper = null,
        };
    }
}

/// <summary>
/// A point a plan item is anchored at and the scale it was laid out for.
/// </summary>
public sealed record PaperAnchor(Vec2 At, double Scale);

/// <summary>
/// The three levels a plan is drawn at. Each symbol is assigned a level range
/// and drawn where its MinDetail..MaxDetail admit the plan's level.
/// </summary>
public static class PlanDetail
{
    public const int Coarse = 0, Medium = 1, Fine = 2;
    /// <summary>Scale thresholds: from 1:1000 the plan is Coarse, up to 1:200
    /// it is Fine, Medium in between.</summary>
    public const double CoarseFrom = 1000, FineTo = 200;
    /// <summary>The level of development codes.</summary>
    public const int Lod100 = 100, Lod200 = 200, Lod300 = 300, Lod350 = 350, Lod400 = 400;
    public static readonly int[] Lods = [Lod100, Lod200, Lod300, Lod350, Lod400];
    public const string LodProblem = "A level of development is 100, 200, 300, 350 or 400.";

    /// <summary>
    /// The 1e-9 tolerance makes exactly 1000 Coarse and exactly 200 Fine, so 500 comes out Medium.
    /// </summary>
    public static int Of(double scale)
        => scale >= CoarseFrom - 1e-9 ? Coarse : scale <= FineTo + 1e-9 ? Fine : Medium;

    /// <summary>The level of development a JSON value authors: "coarse"/"medium"/
    /// "fine", or the code itself: a bare number 100/200/300/350/400, or "lod400".
    /// Null when it names none of these.</summary>
    public static int? LodOf(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        string s;
        // A string value is read here, so "300" is accepted as well as the bare number 300.
        if (v.TryGetValue(out s!))
        {
            s = s.Trim().ToLowerInvariant();
            switch (s)
            {
                // Coarse is LOD100, Medium is LOD200, Fine is LOD400.
                case "coarse": return Lod100;
                case "medium": return Lod200;
                case "fine": return Lod400;
            }
            // The text after the prefix is trimmed again, so "lod 350" and "LOD350" both give 350.
            if (s.StartsWith("lod", StringComparison.Ordinal)) s = s[3..].Trim();
            // A number outside the allowed codes, such as "250", gives null rather than the
            // nearest level.
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)
                && Lods.Contains(l) ? l : null;
        }
        var x = Json.Number(v);
        // The floor check rejects fractions such as 300.5 before the cast would truncate them.
        return x.HasValue && x.Value == Math.Floor(x.Value) && Lods.Contains((int)x.Value)
            ? (int)x.Value : null;
    }

    /// <summary>The symbols an elevation shows at an LOD: no symbol is drawn
    /// up to LOD 100, a plain one is drawn at 200, and its detail parts
    /// are drawn above 200.</summary>
    public static int SymbolsOf(int lod) => lod <= Lod100 ? 0 : lod <= Lod200 ? 1 : 2;

    /// <summary>Whether a detail symbol is shown at an LOD: everything from
    /// LOD 300 on; below it, detail parts and a door's or window's muntins and
    /// handles are hidden, and its sash shows from LOD 200.</summary>
    public static bool Shows(string ifcClass, string key, int lod)
    {
        // A null key is always shown, at every LOD.
        if (lod >= Lod300 || key is null) return true;
        // This runs before the class test, so linings are hidden below LOD 300 for every class,
        // not only doors and windows.
        if (IsDetailPart(ifcClass, key)) return false;
        if (ifcClass is not ("IfcDoor" or "IfcWindow")) return true;
        if (key is "muntin" or "handle") return false;
        // The sash is hidden only at LOD 100.
        return lod > Lod100 || key != "sash";
    }

    /// <summary>Whether a symbol's key names a detail part: any lining, and for
    /// doors and windows their reveals and joinery details.</summary>
    public static bool IsDetailPart(string ifcClass, string key)
    {
        if (key is null) return false;
        if (key.StartsWith("lining:", StringComparison.Ordinal)) return true;
        if (ifcClass is not ("IfcDoor" or "IfcWindow")) return false;
        if (key.StartsWith("reveal", StringComparison.Ordinal)) return true;
        // A part matches exactly or with a ":" suffix, so "sill:inner" counts but "sills" does
        // not.
        foreach (string part in JoineryDetails)
            if (key == part || key.StartsWith(part + ":", StringComparison.Ordinal)) return true;
        return false;
    }

    private static readonly string[] JoineryDetails =
        ["sill", "surround", "threshold", "board", "hardware", "shutters", "grille", "windowbox", "canopy"];
}
