using System.Text.Json;
using System.Text.Json.Nodes;

using Zensaren.Alignments;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.PointClouds;

namespace Zensaren.Platform;

public static partial class Views
{
    public sealed partial record Storeys3d
    {
        /// <summary>The allowed modes.</summary>
        public static readonly string[] Modes = ["all", "some", "active", "below"];

        /// <summary>The default: every storey, the unplaced geometry included, no cut.</summary>
        public static readonly Storeys3d All = new("all", new HashSet<string>(), true, null);

        /// <summary>
        /// ``attrs.storeys``; <see cref="All"/> when the view does not say. An unknown
        /// mode reads as ``all``, missing ``ids`` as none, and ``unplaced`` defaults to
        /// true. The order of ``ids`` is not kept.
        /// </summary>
        public static Storeys3d Of(Entity view)
        {
            if (view.Attrs["storeys"] is not JsonObject node)
            {
                // Returns the shared default instance, so callers comparing against All by
                // reference see it only for views without a storeys object.
                return All;
            }
            var mode = (string?) node["mode"];
            // A null or unlisted mode becomes "all", so a stored view never carries a mode outside
            // Modes.
            var modes = mode is not null && Modes.Contains(mode) ? mode : "all";
            // Non-string entries in ids are dropped and duplicates collapse in the set; a missing
            // or non-array ids yields null here and an empty set below.
            var ids = (node["ids"] as JsonArray)?
                .Select(x => x is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null)
                .OfType<string>()
                .ToHashSet();
            // A present but non-boolean value, such as a string or a number, also falls back to
            // true rather than failing the read.
            bool unplaced = (node["unplaced"] is JsonValue v && v.TryGetValue<bool>(out var u)) ? u : true;
            return new Storeys3d(modes, ids ?? new HashSet<string>(), unplaced, Zensaren.Model.Json.Number(node["cut"]));
        }

        /// <summary>
        /// ``attrs.storeys`` as written: the ids in ordinal order, and ``cut`` only when
        /// one is set.
        /// </summary>
        public JsonObject ToJson()
        {
            var o = new JsonObject
            {
                ["mode"] = Mode,
                ["ids"] = new JsonArray(Storeys.Order(StringComparer.Ordinal).Select(x => (JsonNode?) x).ToArray()),
                ["unplaced"] = Unplaced,
            };
            // An absent cut is left out rather than written as null, matching how Of treats a
            // missing cut.
            if (Cut is double cut)
            {
                o["cut"] = cut;
            }
            return o;
        }

        /// <summary>Whether this is the default: every storey, the unplaced geometry included, no cut.</summary>
        public bool IsDefault => Mode == "all" && Unplaced && Cut is null;
    }

    /// <summary>
    /// A drawn view: its pens and marks, the bounds, scale and kind of the drawing, the
    /// problems found while drawing it, and the frames it was drawn in.
    /// </summary>
    public sealed record Rendered(
        List<Pen> Pens,
        List<ViewMark> Marks,
        (Vec2 Min, Vec2 Max)? Bounds,
        double Scale,
        string Kind,
        string? Problem,
        List<string> RangeProblems,
        List<string>? LineworkOrphans = null,
        ViewFrame? Frame = null,
        double? Depth = null,
        List<(ViewFrame Frame, double X0, double X1)>? Frames = null)
    {
        /// <summary>The window the rendering maps into, when one is set.</summary>
        public (Vec2 Min, Vec2 Max)? Window { get; init; }

        /// <summary>The generated drawing, when there is one.</summary>
        public ViewDrawing? Generated { get; init; }

        /// <summary>The surfaces the rendering read, when they are recorded.</summary>
        public SeenSurfaces? Seen { get; init; }
    }
}
