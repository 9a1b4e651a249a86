namespace Zensaren.Platform;

using System.Linq;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Json = Zensaren.Model.Json;

/// <summary>The view module. A view is an entity (class <c>ZensarenView</c>) that holds its kind, scale, cut height, depth, viewing direction, display options, origin and orientation; it has no geometry of its own. Registers the view class with its commands and queries, and holds the helpers that gather a view's marks into pen batches for drawing output.</summary>
public static partial class Views
{
    public static void Register(IModuleRegistry r)
    {
        // Field order here is the order the view's settings are listed; the numeric ranges bound
        // what the fields accept, e.g. a scale of 1 to 10000.
        r.Class(new ClassDescriptor(Class, "View",
        [
            new("kind", "Kind", "choice", null, null, Kinds, true, null, null),
            new("scale", "Scale 1:", "number", 1, 10000, null, false, null, null),
            new("cutHeight", "Cut height", "length", null, null, null, false, null, null),
            new("depth", "Depth", "length", 0, null, null, false, null, null),
            new("direction", "Looking", "choice", null, null, Directions, false, null, null),
            new("hiddenLines", "Hidden lines", "choice", null, null, ["auto", "show", "hide"], false, null, null),
            new("discipline", "Discipline", "text", null, null, null, false, null, null),
            new("openingSymbols", "Opening symbols", "choice", null, null, ["show", "hide"], false, null, null),
            new("markerLayer", "Marker layer", "text", null, null, null, false, null, null),
            new("detailNumber", "Mark", "text", null, null, null, false, null, null),
            new("markSize", "Marker size (mm)", "number", 1, 50, null, false, null, null),
            new("markTextSize", "Marker text (mm)", "number", 0.5, 20, null, false, null, null),
            new("planeDepth", "Sketch plane depth", "length", null, null, null, false, null, null),
            new("x", "Origin x", "length", null, null, null, false, null, null),
            new("y", "Origin y", "length", null, null, null, false, null, null),
            new("z", "Origin z", "length", null, null, null, false, null, null),
            new("bearing", "Faces (° from +X)", "number", -360, 360, null, false, null, null),
            new("tilt", "Tilt (°)", "number", -90, 90, null, false, null, null),
            new("spin", "Spin (°)", "number", -360, 360, null, false, null, null),
            new("width", "Drawn width (3D)", "length", 0, null, null, false, null, null),
            new("height", "Drawn height (3D)", "length", 0, null, null, false, null, null),
        ], "#555555", "view", null));
        RegisterCommands();
        r.Command("view.create", "New view", Command.Of(nameof(Views), "New"));
        Insets.Register(r);
        Callouts.Register(r);
        ElementViews.Register(r);
        ShopDrawings.Register(r);
        ViewBoundaries.Register(r);
        ViewCrops.Register(r);
        ViewHiding.Register(r);
        QuickSelect.Register(r);
        SectionMarkers.Register(r);
        ElevationMarkers.Register(r);
        SectionHeads.Register(r);
        r.Command("view.updateAcross", "Move section", Command.Of(nameof(Views), "SetAcross"));
        r.Command("view.setSite", "Site plan", Command.Of(nameof(Views), "SetSite"));
        r.Command("view.fixPlane", "Sketch plane", Command.Of(nameof(Views), "FixPlane"));
        r.Command("view.movePlane", "Move plane", Command.Of(nameof(Views), "SetPlane"));
        r.Command("view.setCamera", "View camera", Command.Of(nameof(Views), "SetCamera"));
        r.Command("view.setSectionBox", "Section box", Command.Of(nameof(Views), "SetSectionBox"));
        r.Command("view.duplicate", "Duplicate view", Command.Of(nameof(Views), "Duplicate"));
        r.Command("view.setLine", "Move section", Command.Of(nameof(Views), "SetSection"));
        r.Command("view.flipSection", "Flip section", Command.Of(nameof(Views), "Flip"));
        r.Command("view.setDepth", "View depth", Handlers.SetVolumeDepth);
        r.Query("view.range", Handlers.ViewRangeDefinition);
        r.Command("view.setStoreys", "Storeys shown", Handlers.SetStoreys);
        r.Command("view.setUnderlay", "Reference level", Handlers.SetUnderlay);
        r.Command("view.setOrientation", "Rotate view", Handlers.SetOrientation);
        r.Command("view.setRange", "View range", Handlers.SetViewRange);
        r.Command("view.penTable", "Pen table", Handlers.SetPenTable);
        r.Query("view.objectStyles", Handlers.LineStyleSettings);
        r.Command("view.objectStyle", "Object styles", Handlers.SetLineStyles);
        r.Query("view.drawing", Handlers.TemporaryDrawing);
    }

    /// <summary>The handlers of the view commands and queries written as methods (Views.CommandHandlers.cs).</summary>
    static readonly CommandHandlers Handlers = new();

    static readonly System.Collections.Generic.HashSet<string> SiteSymbols = SitePlans.SiteClasses;
    /// <summary>
    /// Paper and drafting views look down -Z with X right and Y up, the same frame as a plan.
    /// </summary>
    static readonly ViewSpec PaperSpec = new("paper", new ViewFrame(new Vec3(0, 0, 0), new Vec3(1, 0, 0), new Vec3(0, 1, 0), -Vec3.UnitZ), false, 0, null, 0, false, false);
    static readonly ViewSpec DraftingSpec = new("drafting", new ViewFrame(new Vec3(0, 0, 0), new Vec3(1, 0, 0), new Vec3(0, 1, 0), -Vec3.UnitZ), false, 0, null, 0, false, false);

    public static readonly string[] Kinds = ["plan", "section", "elevation", "3d", "plane"];

    /// <summary>The disciplines a view can belong to.</summary>
    public static string[] Disciplines { get; private set; } = ["Architecture", "Structure", "MEP"];

    public static readonly string[] Directions = ["north", "south", "east", "west"];
    public static readonly string[] DxfCoords = ["internal", "project", "map"];
    // The styles a level mark can be drawn in.
    public static readonly string[] LevelMarkStyles = ["open", "half", "filled", "tick"];

    internal static System.Nullable<Vec3> ParseVec3OrNull(System.Text.Json.Nodes.JsonNode n)
    {
        var a = n as System.Text.Json.Nodes.JsonArray;
        // Returns null unless the node is an array of at least three numbers; any non-numeric
        // coordinate makes the whole point null rather than zero.
        return a != null && a.Count >= 3 && Json.Number(a[0]) is double x && Json.Number(a[1]) is double y && Json.Number(a[2]) is double z
            ? new Vec3(x, y, z) : null;
    }

    /// <summary>Fold one mark into the pen batches: its fills (one batch per colour, on <c>fillLayer</c>), its line work (one batch per
    /// layer, line type, weight and pattern) and its texts (one batch per style). <c>print</c> leaves the view's construction lines out.</summary>
    internal static void AddMarkToPens(System.Collections.Generic.Dictionary<string, Zensaren.Drawing.Views.Pen> into, ViewMark mk, string fillLayer, bool print)
    {
        foreach (var (loops, color) in mk.Fills)
        {
            // Fills are keyed by colour alone, so all fills of one colour share a pen on whichever
            // fillLayer created it first.
            var key = "FILL:" + color;
            if (!into.TryGetValue(key, out var pen)) into[key] = pen = new(fillLayer, null, 0, color, null);
            pen.Loops.AddRange(loops);
        }
        // The mark's curves go with every pen its lines went into.
        var curved = mk.Curves.Count > 0 ? new System.Collections.Generic.HashSet<Zensaren.Drawing.Views.Pen>() : null;
        foreach (var (a, b, layer, w, tl, pat) in mk.Lines)
        {
            // Lines on "PICK" are only for hit-testing and never get a pen, even outside prints.
            if (layer == "PICK") continue;   // picking lines are never drawn
            if (print && layer == ConstructionLayer) continue;   // the view's own construction lines stay out of prints
            // The key joins layer, line type, weight and dash pattern, so lines differing in any
            // of these get separate pens; a null pattern and an empty one share a key. Example:
            // layer "WALL", type "solid", weight 0.5, pattern [2, 1] gives "WALL:solid:0.5:2 1".
            var key = $"{layer}:{tl}:{w}:{(pat == null ? "" : string.Join(" ", pat))}";
            if (!into.TryGetValue(key, out var pen)) into[key] = pen = new(layer, tl, w, null, pat);
            pen.Segments.Add((a, b));
            // A pen reached by several lines is added once, so each curve lands once per distinct
            // pen rather than once per line.
            curved?.Add(pen);
        }
        foreach (var curve in mk.Curves) foreach (var pen in curved!) pen.Curves.Add(curve);
        foreach (var (t, style) in mk.Texts)
        {
            // Texts are keyed by style only and always go on the "TEXT" layer.
            var key = "TEXT:" + style;
            if (!into.TryGetValue(key, out var pen)) into[key] = pen = new("TEXT", style, 0, null, null);
            pen.Texts.Add(t);
        }
    }

    internal static System.Text.Json.Nodes.JsonArray Vec3ToJson(Vec3 v) =>
        [(System.Text.Json.Nodes.JsonNode)System.Math.Round(v.X, 9), (System.Text.Json.Nodes.JsonNode)System.Math.Round(v.Y, 9), (System.Text.Json.Nodes.JsonNode)System.Math.Round(v.Z, 9)];

    // A point's distance to the boundary of a closed loop.
    internal static double DistanceToLoop(Zensaren.Geometry.Vec2 p, Zensaren.Geometry.Vec2[] loop)
    {
        var n = double.PositiveInfinity;
        for (var j = 0; j < loop.Length; j++)
        {
            // The modulo closes the loop by pairing the last vertex with the first. An empty loop
            // returns positive infinity.
            var a = loop[j]; var b = loop[(j + 1) % loop.Length];
            var ab = b - a;
            // A zero-length edge (a repeated vertex) uses t = 0, measuring to its start point
            // instead of dividing by zero; otherwise t is the projection of p onto the edge,
            // clamped to the segment.
            var t = ab.Length < 1e-12 ? 0 : System.Math.Clamp(Zensaren.Geometry.Vec2.Dot(p - a, ab) / Zensaren.Geometry.Vec2.Dot(ab, ab), 0, 1);
            n = System.Math.Min(n, (p - (a + ab * t)).Length);
        }
        return n;
    }

    internal static Vec3 ParseVec3(System.Text.Json.Nodes.JsonNode n)
    {
        // Unlike ParseVec3OrNull, a short or non-array node gives the zero vector and a
        // non-numeric coordinate reads as 0, so callers cannot tell a missing point from the
        // origin.
        if (n is not System.Text.Json.Nodes.JsonArray a || a.Count < 3) return default;
        return new Vec3(Json.Number(a[0]) ?? 0, Json.Number(a[1]) ?? 0, Json.Number(a[2]) ?? 0);
    }

    /// <summary>Parse one amended range edge — its level (self/above/below/unlimited), kept from the current one when missing, and its offset, 0 when missing.</summary>
    internal static Zensaren.Drawing.Views.RangeEdge ParseRangeEdge(System.Text.Json.Nodes.JsonNode n, Zensaren.Drawing.Views.RangeEdge old)
    {
        // A missing or non-object node leaves the edge unchanged, offset included.
        if (n is not System.Text.Json.Nodes.JsonObject o) return old;
        var level = (string?)o["level"];
        // A level outside RangeEdge.Levels is refused; a missing level keeps the old one, but a
        // missing offset resets to 0 rather than keeping the old offset.
        if (level != null && !Zensaren.Drawing.Views.RangeEdge.Levels.Contains(level))
            throw new CommandException("„" + level + "” is not self, above, below or unlimited.");
        return new(level ?? old.Level, Json.Number(o["offset"]) ?? 0);
    }

    /// <summary>A plan's storeys-shown setting: the mode (home, some or all), the hand-picked storeys for "some", and whether the shown storeys print half-toned.</summary>
    public sealed record StoreyDisplay(string Mode, System.Collections.Generic.IReadOnlySet<string> Storeys, bool Halftone)
    {
        /// <summary>No picked storeys, no halftone — a fresh view's value.</summary>
        public static readonly StoreyDisplay Home = new("home", new System.Collections.Generic.HashSet<string>(), false);

        /// <summary>The modes a view can show storeys in.</summary>
        public static readonly string[] Modes = ["home", "some", "all"];

        /// <summary>Read a view's setting: a site plan shows all storeys, a missing setting is Home, an unknown mode reads as home.</summary>
        public static StoreyDisplay Of(Zensaren.Model.Entity view)
        {
            // The site-plan check comes first, so a stored storeys setting on a site plan is
            // ignored.
            if (SitePlans.Of(view) != null) return new("all", new System.Collections.Generic.HashSet<string>(), false);   // a site plan shows every storey
            if (view.Attrs["storeys"] is not System.Text.Json.Nodes.JsonObject o) return Home;
            var m = (string?)o["mode"];
            var mode = m != null && System.Array.IndexOf(Modes, m) >= 0 ? m : "home";
            // Non-string entries in ids are dropped; a missing ids array gives an empty set.
            var ids = o["ids"] is System.Text.Json.Nodes.JsonArray a ? a.Select(x => (string?)x).OfType<string>().ToHashSet() : null;
            // Halftone is true only for a JSON boolean true; strings or numbers read as false.
            var ht = o["halftone"] is System.Text.Json.Nodes.JsonValue hv && hv.TryGetValue<bool>(out var hb) && hb;
            return new(mode, ids ?? new(), ht);
        }

        public System.Text.Json.Nodes.JsonObject ToJson() => new()
        {
            ["mode"] = Mode,
            ["ids"] = new System.Text.Json.Nodes.JsonArray(Storeys.Order(System.StringComparer.Ordinal).Select(x => (System.Text.Json.Nodes.JsonNode)x).ToArray()),
            ["halftone"] = Halftone
        };

        /// <summary>How `storey` shows in a view of `home`: <c>false</c> for no storey or the home storey itself, the halftone flag for a storey the mode shows, <c>null</c> for one it does not.</summary>
        public bool? Shows(string home, string? storey)
        {
            // The home storey is never treated as shown by this setting: false here means drawn
            // normally, not halftoned.
            if (storey == null || storey == home) return false;
            // In "home" mode, or any other, only the home storey shows, so every other storey
            // gives null.
            var inModeSet = Mode switch { "all" => true, "some" => Storeys.Contains(storey), _ => false };
            return inModeSet ? Halftone : null;
        }
    }

    /// <summary>A 3D view's vertical range: the mode, the picked storeys, whether storeys without an elevation are included, and an optional cut height.</summary>
    public sealed partial record Storeys3d(string Mode, System.Collections.Generic.IReadOnlySet<string> Storeys, bool Unplaced, double? Cut);
}
