namespace Zensaren.Platform;

using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

/// <summary>Section markers drawn on plans, sections and elevations, and which of them each view hides — by section id
/// or by marker layer, stored on the viewing view.</summary>
public static class SectionMarkers
{
    /// <summary>A marker's arrow and text size: its own overrides, else the style book's for its kind, else the defaults.</summary>
    public static (double Size, double Text) Sizes(StyleBook book, Entity marked, TextStyle text)
    {
        var elevation = marked.Str("kind") == "elevation";
        // Marker sizes are taken only within 1 to 50, text sizes within 0.5 to 20; an override
        // outside that range falls through to the style book, then to 10 or the text height.
        var size = Standards.MarkValue(marked.Attrs["markSize"], 1, 50) ?? (elevation ? book.ElevationMarkSize : book.SectionMarkSize) ?? 10;
        return (size, Standards.MarkValue(marked.Attrs["markTextSize"], 0.5, 20) ?? (elevation ? book.ElevationMarkText : book.SectionMarkText) ?? text.Height);
    }

    /// <summary>The layer a marker falls on when its section names none, and the attribute a view's hidden markers are kept under.</summary>
    public const string DefaultLayer = "Sections", Key = "sectionMarkers";

    /// <summary>A marker's own layer, the default when it keeps none.</summary>
    public static string LayerOf(Entity section) => section.Str("markerLayer") is { Length: > 0 } l ? l : DefaultLayer;

    /// <summary>The section ids and marker layers a view hides.</summary>
    public static (HashSet<string> Hidden, HashSet<string> Layers) Of(Entity view)
    {
        var flags = view.Attrs[Key] as JsonObject;
        return (Set(flags?["hidden"]), Set(flags?["hiddenLayers"]));
    }

    /// <summary>Whether a section's marker shows on a view: never for a detail, otherwise unless hidden by id or by layer.</summary>
    public static bool Shows(Entity view, Entity section)
    {
        if (Callouts.IsDetail(section)) return false;
        var (hidden, layers) = Of(view);
        return !hidden.Contains(section.Id) && !layers.Contains(LayerOf(section));
    }

    private static JsonObject? ToJson(HashSet<string> hidden, HashSet<string> layers)
    {
        // With nothing hidden the result is null, so Write removes the attribute altogether
        // instead of storing an empty object.
        if (hidden.Count == 0 && layers.Count == 0) return null;
        var json = new JsonObject();
        // The ids are sorted so the stored JSON does not depend on the order of the set.
        if (hidden.Count > 0) json["hidden"] = new JsonArray([.. hidden.Order().Select(x => (JsonNode)x)]);
        if (layers.Count > 0) json["hiddenLayers"] = new JsonArray([.. layers.Order().Select(x => (JsonNode)x)]);
        return json;
    }

    /// <summary>Whether a view keeps section markers: a plan, a section or an elevation.</summary>
    public static bool Keeps(Entity view) => view.Class == "ZensarenView" && view.Str("kind") is "plan" or "section" or "elevation";

    private static Entity Target(IModelView m, string? id)
    {
        // A missing, empty or wrong-kind view id always ends in the same CommandException.
        return m.Get(id ?? "") is { } v && Keeps(v) ? v : throw new CommandException("Section markers are shown or hidden on a plan, a section or an elevation of its own.");
    }

    /// <summary>The dashed traces of the other sections shown on a section or elevation view, cut through the view's planes
    /// within the drawing's bounds, each with an arrowhead and its marker text.</summary>
    public static IEnumerable<ViewMark> Traces(ViewContext c)
    {
        var d = c.Drawing;
        IModelView m = c.Model;
        // Only section and elevation drawings that are not plane views receive traces, and only
        // when bounds exist and at least one other section shows on this view.
        if (c.Kind is "section" or "elevation" && c.View.Str("kind") != "plane" && d.Bounds is { } bounds && m.OfClass("ZensarenView").Where(v => v.Str("kind") == "section" && v.Id != c.View.Id && Shows(c.View, v)).ToList() is [_, ..] sections)
        {
            // mm is one paper millimetre in model units at the drawing's scale, so a scale of 100
            // gives 1; the bounds are grown by that gap so traces overrun the drawing a little.
            double mm = c.Scale / 100.0, gap = 1 * mm;
            TextStyle text = Standards.ResolveText(c.Book, new());
            double x0 = bounds.Min.X - gap, x1 = bounds.Max.X + gap, y0 = bounds.Min.Y - gap, y1 = bounds.Max.Y + gap;
            // The view's planes are read once for all its sections.
            var frames = Views.ViewPlanes(c, x0, x1);
            foreach (Entity s in sections)
            {
                (double markSize, double markText) = Sizes(c.Book, s, text);
                // The arm is 0.7 of the arrow size and the wedge 0.25 of it; an arrow 10 long
                // therefore gets a 7 arm and a 2.5 wide wedge.
                double arrow = markSize * c.Mm, arm = 0.7 * arrow, width = 0.25 * arrow;
                var (shape, _, _) = SectionPaths.Resolve(m, c.Services, s);
                if (shape is not null)
                {
                    var (pieces, matched) = SectionPaths.Cuts(s, shape);
                    // A matched elevation cut of a single piece is drawn across the whole view
                    // rather than clipped to that piece.
                    if (matched && pieces.Count == 1 && c.Kind == "elevation") matched = false;
                    var stroke = new ViewMark(s.Id);
                    foreach (SectionPaths.Piece piece in pieces)
                    {
                        Vec2 along = (piece.B - piece.A) * (1 / piece.Length);
                        Vec2 outward = along.Perp;
                        var over = new Vec3(outward.X, outward.Y, 0);
                        var cut = new WorkPlane(new(piece.A.X, piece.A.Y, 0), new(along.X, along.Y, 0), Vec3.UnitZ, over);
                        foreach ((WorkPlane plane, double lo, double hi) in frames)
                        {
                            // Frames thinner than a micron are skipped, so no zero-length trace or
                            // arrowhead is drawn.
                            if (hi - lo < 1e-6) continue;
                            if (Views.PlaneCut(plane, cut, lo, hi, y0, y1) is not { } hit) continue;
                            var (a, b) = hit;
                            if (matched)
                            {
                                if (Clip(plane, piece, a, b) is { } clipped) (a, b) = clipped;
                                else continue;
                            }
                            stroke.Line(a, b, "SECTION", Pens.Default.Item4, "#333333", LineStyles.DashOf("dashed"));
                            // The arrowhead at the upper end of the trace, pointing along the section's outward normal,
                            // a short tail and a wedge across its tip.
                            Vec2 head = b.Y > a.Y + 1e-9 || (System.Math.Abs(b.Y - a.Y) <= 1e-9 && b.X >= a.X) ? b : a;
                            // The section's outward normal expressed in the frame's right and up
                            // axes; it is normalised because a frame seen edge-on shortens it.
                            var ground = new Vec2(Vec3.Dot(over, plane.Right), Vec3.Dot(over, plane.Up)).Normalized();
                            var tip = head + ground * arm;
                            stroke.Line(head, tip, "SECTION", Pens.Default.Item2, "#333333").Line(tip, tip - ground * width + ground.Perp * (width / 2), "SECTION", Pens.Default.Item2, "#333333").Line(tip, tip - ground * width - ground.Perp * (width / 2), "SECTION", Pens.Default.Item2, "#333333")
                                .Text(new(tip + ground * (0.35 * arrow), SymbolSlots.MarkerText(s), markText, 0, ground.X < -0.5 ? "end" : "start", "middle", false, text.Font, false), "#333333");
                            stroke.Snaps.AddRange([a, b]);
                        }
                    }
                    // A section whose pieces meet no frame yields no mark, which keeps empty
                    // entries out of the drawing.
                    if (stroke.Lines.Count > 0) yield return stroke;
                }
            }
        }
    }

    /// <summary>The part of a trace that lies along the piece, between its ends; null when none of it does.</summary>
    private static (Vec2, Vec2)? Clip(WorkPlane view, SectionPaths.Piece piece, Vec2 a, Vec2 b)
    {
        Vec2 along = (piece.B - piece.A) * (1 / piece.Length);
        double T(Vec2 p) { Vec3 w = view.World(p); return Vec2.Dot(new Vec2(w.X, w.Y) - piece.A, along); }
        double ua = T(a), ub = T(b);
        // When the trace runs across the piece, both ends project to the same station, so the
        // trace is kept whole if that station lies within the piece and dropped otherwise.
        if (System.Math.Abs(ub - ua) < 1e-9) return ua >= -1e-9 && ua <= piece.Length + 1e-9 ? (a, b) : null;
        // Solves for the fractions of a→b at stations 0 and Length; with ua 2, ub 12 and a piece 5
        // long, lo is -0.2 and hi 0.3, which clamp to 0 and 0.3.
        double lo = (0 - ua) / (ub - ua), hi = (piece.Length - ua) / (ub - ua);
        // A trace drawn against the piece's direction gives lo above hi; swapping keeps the clamp
        // and the emptiness test valid.
        if (lo > hi) (lo, hi) = (hi, lo);
        lo = System.Math.Max(0, lo); hi = System.Math.Min(1, hi);
        return lo >= hi ? null : (a + (b - a) * lo, a + (b - a) * hi);
    }

    public static void Register(IModuleRegistry r)
    {
        r.Command("view.showSection", "Section marker", (ctx, a) =>
        {
            Entity v = Target(ctx.Model, (string?)a["viewId"]);
            // Only sections can be hidden by id; elevations and other view kinds are rejected.
            Entity s = ctx.Model.Get((string?)a["sectionId"] ?? "") is { Class: "ZensarenView" } found && found.Str("kind") == "section" ? found : throw new CommandException("Not a section.");
            // Shown must be a JSON boolean; a missing value or one of any other type is rejected
            // rather than read as false.
            bool shown = (a["shown"] as JsonValue) is { } shown2 && shown2.TryGetValue<bool>(out bool x) ? x : throw new CommandException("Shown, or not?");
            var (hidden, layers) = Of(v);
            if (shown) hidden.Remove(s.Id);
            else hidden.Add(s.Id);
            Write(ctx, v, hidden, layers);
            return null;
        });
        r.Command("view.showSectionLayer", "Section marker layer", (ctx, a) =>
        {
            Entity v = Target(ctx.Model, (string?)a["viewId"]);
            // An empty layer name is rejected, because LayerOf maps empty to the default layer and
            // the name could never match.
            string layer = (string?)a["layer"] is { Length: > 0 } l ? l : throw new CommandException("Which layer?");
            bool shown = (a["shown"] as JsonValue) is { } shown2 && shown2.TryGetValue<bool>(out bool x) ? x : throw new CommandException("Shown, or not?");
            var (hidden, layers) = Of(v);
            if (shown) layers.Remove(layer);
            else layers.Add(layer);
            Write(ctx, v, hidden, layers);
            return null;
        });
        // The picker's query: the other sections by name, each with its layer, whether it shows on this view, and
        // hiddenIn, the number of plans, sections and elevations that hide it by id or by layer; and the layers
        // the sections name, the default one first, each with whether it shows here.
        r.Query("view.sectionMarkers", (q, a) =>
        {
            IModelView m = q.Model;
            Entity v = Views.Find(m, (string?)a["viewId"] ?? "") ?? throw new CommandException("There is no such view.");
            var (hidden, hiddenLayers) = Of(v);
            // This counts over every view that keeps markers, including the one asked about.
            var views = m.OfClass("ZensarenView").Where(Keeps).Select(Of).ToList();
            var sections = m.OfClass("ZensarenView").Where(x => x.Str("kind") == "section" && x.Id != v.Id).OrderBy(x => x.Name, System.StringComparer.OrdinalIgnoreCase).ToList();
            // The default layer is always listed, even when no section uses it, and always comes
            // first.
            var layers = sections.Select(LayerOf).Append(DefaultLayer).Distinct().OrderBy(l => l != DefaultLayer).ThenBy(l => l, System.StringComparer.OrdinalIgnoreCase).ToList();
            return new JsonObject
            {
                ["sections"] = new JsonArray([.. sections.Select(s => (JsonNode)new JsonObject { ["id"] = s.Id, ["name"] = s.Name, ["layer"] = LayerOf(s), ["shown"] = !hidden.Contains(s.Id) && !hiddenLayers.Contains(LayerOf(s)), ["hiddenIn"] = views.Count(w => w.Hidden.Contains(s.Id) || w.Layers.Contains(LayerOf(s))) })]),
                ["layers"] = new JsonArray([.. layers.Select(l => (JsonNode)new JsonObject { ["name"] = l, ["shown"] = !hiddenLayers.Contains(l) })])
            };
        });
    }

    private static void Write(ICommandContext ctx, Entity v, HashSet<string> hidden, HashSet<string> layers)
    {
        // The attributes are cloned so the stored entity stays unchanged until Replace commits the
        // new one.
        var attrs = v.CloneAttrs();
        if (ToJson(hidden, layers) is { } o) attrs[Key] = o;
        else attrs.Remove(Key);
        ctx.Replace(v.With(attrs: attrs));
    }

    internal static HashSet<string> Set(JsonNode? n) =>
        n is JsonArray a ? (a.Select(x => (string?)x).OfType<string>().ToHashSet()) : [];
}
