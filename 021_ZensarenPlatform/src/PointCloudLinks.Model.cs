/*
 * Resolves how a cloud is shown in a view, and checks the view rows that carry those settings.
 * LookIn reads the row stored under graphics["pointClouds"][link id]. It falls back to the link's
 * own attributes, then to fixed defaults, and skips any value that is not among the allowed names.
 * CheckViewRow validates a row before it is kept, refusing bad values and unknown keys. It keeps
 * only the settings that differ from the unset state, so an empty result can be dropped.
 */
using System.Text.Json.Nodes;
using Zensaren.PointClouds;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

// How a cloud is shown: its settings within a model's graphics, with the link's own as defaults.
public static partial class PointCloudLinks
{
    /// <summary>How a cloud is shown in a view.</summary>
    public sealed record Look(bool Shown, bool Halftone, string ColorMode, IReadOnlySet<int> HiddenClasses, double Slice, double PointSize, string Display = "points", CropBox? Crop = null, string SplatColor = "full");

    /// Whether a link holds Gaussian splats.
    public static bool IsSplats(Entity link) =>
        link.Attrs["splats"] is JsonValue v && v.TryGetValue(out bool splats) && splats;

    /// <summary>
    /// Values in the hierarchy's boxes are rounded to four decimals.
    /// </summary>
    internal static JsonNode Rounded(double v) => Math.Round(v, 4);

    /// <summary>
    /// Only a JSON boolean true counts; the string "true" or the number 1 is false.
    /// </summary>
    internal static bool IsTrue(JsonNode? n) => n is JsonValue v && v.TryGetValue(out bool b) && b;

    /// <summary>
    /// A cloud's settings within a model's graphics, with the link's own for what the graphics
    /// say nothing of, and the defaults after them.
    /// </summary>
    public static Look LookIn(JsonObject? graphics, Entity link)
    {
        // A null graphics object or a missing row leaves every setting to the link and the
        // defaults.
        JsonObject? c = graphics?["pointClouds"]?[link.Id] as JsonObject;
        // An unknown name at either level is skipped: a view "heat" over a link "intensity" gives
        // "intensity".
        string mode = (string?)c?["colorMode"] is { } cm && ColorModes.Contains(cm) ? cm
            : link.Str("colorMode") is { } lm && ColorModes.Contains(lm) ? lm : "rgb";
        // Non-numeric entries are dropped, and fractions are truncated by the int cast.
        HashSet<int> hidden = (c?["hiddenClasses"] as JsonArray)?.Select(x => Json.Number(x) is { } n
            ? (int?)n : null).OfType<int>().ToHashSet() ?? [];
        double slice = Json.Number(c?["slice"]) is { } sl && sl > 0 ? sl : DefaultSlice;
        // A cloud that holds no splats is always drawn as points.
        string display = IsSplats(link)
            ? (string?)c?["display"] is { } d && Displays.Contains(d) ? d : link.Str("display") is { } dl && Displays.Contains(dl) ? dl : "splats"
            : "points";
        string splatColor = (string?)c?["splatColor"] is { } sc && SplatColors.Contains(sc) ? sc
            : link.Str("splatColor") is { } sl2 && SplatColors.Contains(sl2) ? sl2 : "full";
        // Shown needs both the link visible and the row not hidden. Halftone holds when either
        // side sets it. Point size and crop come only from the link.
        return new Look(Links.Visible(link) && !IsTrue(c?["hidden"]), Links.IsHalftone(link) || IsTrue(c?["halftone"]), mode, hidden, slice, link.NumOrNull("pointSize") ?? 2, display, CropOf(link), splatColor);
    }

    /// A view row checked: only the settings it changes are kept, a flag only when it is set;
    /// null when it changes none.
    public static JsonObject? CheckViewRow(JsonObject v)
    {
        if (v is null)
        {
            return null;
        }
        JsonObject o = new();
        // Any unknown key refuses the whole row.
        foreach ((string key, JsonNode? value) in v)
        {
            switch (key)
            {
                // False is dropped because it equals the unset state.
                case "hidden":
                case "halftone":
                    if (value is JsonValue j && j.TryGetValue(out bool b) && b)
                    {
                        o[key] = true;
                    }
                    break;
                case "colorMode":
                    if ((string?)value is { } mode)
                    {
                        o[key] = ColorModes.Contains(mode) ? mode
                            : throw new CommandException($"A cloud is coloured by {string.Join(", ", ColorModes)}.");
                    }
                    break;
                case "hiddenClasses":
                    if (value is JsonArray classes)
                    {
                        // Distinct, in ascending order.
                        List<int> list = [.. classes.Select(x => Json.Number(x)).Select(x => x is { } n && n >= 0 && n <= 255 && n == Math.Floor(n)
                            ? (int)n : throw new CommandException("A class is a number from 0 to 255.")).Distinct().Order()];
                        if (list.Count > 0)
                        {
                            o[key] = new JsonArray(list.Select(x => (JsonNode?)x).ToArray());
                        }
                    }
                    break;
                case "slice":
                    if (Json.Number(value) is { } s)
                    {
                        // The bounds are exclusive at 0.001 and inclusive at MaxSlice (100), so
                        // 0.001 itself is refused.
                        o[key] = s > 0.001 && s <= MaxSlice ? s : throw new CommandException($"A cloud's slice is between 1 mm and {MaxSlice} m thick.");
                    }
                    break;
                case "display":
                    if ((string?)value is { } display)
                    {
                        o[key] = Displays.Contains(display) ? display
                            : throw new CommandException($"A splat cloud is drawn as {string.Join(" or ", Displays)}.");
                    }
                    break;
                case "splatColor":
                    if ((string?)value is { } colors)
                    {
                        o[key] = SplatColors.Contains(colors) ? colors
                            : throw new CommandException($"A splat cloud's colour is {string.Join(" or ", SplatColors)}.");
                    }
                    break;
                default: throw new CommandException($"„{key}” is not a point cloud's setting.");
            }
        }
        // Null tells the caller that the row changes nothing.
        return o.Count > 0 ? o : null;
    }
}
