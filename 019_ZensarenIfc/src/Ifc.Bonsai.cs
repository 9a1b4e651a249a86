using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Zensaren.Drawing;
using Zensaren.Drawing.Hatch;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

/// <summary>Writes a model's drawing styles for Bonsai as a stylesheet (.css) and hatch patterns (.svg), in paper
/// millimetres: the default pens and text sizes, each IFC class's cut and projection line, and for every material (and
/// every layer set, through its core material) a class material-&lt;Name&gt; with its hatch, cut pen and projection fill.
/// </summary>
public static class BonsaiStyles
{
    public const string SetName = "BBIM_Documentation";
    public const string StylesheetKey = "StylesheetPath";
    public const string PatternsKey = "PatternsPath";
    private const double Scale = 100;

    public static string ClassName(string name) => Regex.Replace(name, "[^0-9a-zA-Z]+", "");

    /// <summary>The two file names the style sheet and its hatches are written as: the project's name with the file's
    /// own extension forgotten ("spatial.ifc" gives "spatial.css" and "spatial-patterns.svg"), "project" when there is
    /// no name left.</summary>
    public static (string Css, string Patterns) FileNames(string ifcName)
    {
        var stem = Path.GetFileNameWithoutExtension(ifcName);
        if (stem.Length == 0) stem = "project";
        return (stem + ".css", stem + "-patterns.svg");
    }

    /// <summary>A number rounded to four decimals, written in the invariant culture.</summary>
    private static string N(double v) => Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);

    public sealed record Sheet(string Css, string Patterns);

    private sealed class Patterns(IReadOnlyList<HatchPattern> extra, double pen)
    {
        private IReadOnlyList<HatchPattern> extra { get; } = extra;
        private double pen { get; } = pen;
        private readonly Dictionary<string, string> made = new(StringComparer.Ordinal);
        private readonly StringBuilder svg = new();

        /// <summary>The fill for a bare hatch at a scale over a fill colour.</summary>
        public string Fill(string hatch, double scale, string fill, string? background = null) =>
            Fill(new ResolvedMaterial("", hatch, scale, fill, null, false, false, null, "own", 0, "view", true), background);

        /// <summary>The fill for a material graphic as a value of SVG's "fill": its background hatch under its own hatch,
        /// each at its scale, angle, ink and weight, over the material's fill ink (or the background given; with ownFill
        /// false the background alone). A solid hatch gives its ink; no hatch at all gives the material's fill ink, null
        /// when ownFill is false.</summary>
        public string Fill(ResolvedMaterial g, string? background = null, bool ownFill = true)
        {
            // A scale that is not a positive number counts as one; a hatch in metres per model unit is brought to paper.
            double Positive(double k) => (k > 0 && double.IsFinite(k)) ? k : 1;
            double Paper(HatchPattern m, HatchUnits? over, double r) => HatchScale.UnitsOf(m, over) == HatchUnits.Model ? r / Scale : r;
            var ink = ownFill ? MaterialGraphics.FillInk(g) : null;
            var over = ink ?? background;
            string? solid = null;
            var layers = new List<(HatchPattern pattern, double scale, double angle, string ink, double weight)>();
            if (g.Background is { } bh)
            {
                var pg = Pattern(bh.Hatch);
                if (pg is not null)
                {
                    if (pg.Solid) over = solid = ResolvedMaterial.Ink(bh.HatchColor ?? "#000000", g.Halftone, g.HatchOpacity);
                    else layers.Add((pg, Paper(pg, null, Positive(bh.HatchScale ?? g.HatchScale)), bh.HatchAngle ?? 0,
                        ResolvedMaterial.Ink(bh.HatchColor ?? "#000000", g.Halftone, g.HatchOpacity), bh.HatchWeight ?? pen));
                }
            }
            var drawn = Pattern(g.Hatch);
            if (drawn is not null)
            {
                if (drawn.Solid) return g.HatchColor is null ? "black" : g.HatchInk("#000000");
                layers.Add((drawn, Paper(drawn, g.HatchUnits, Positive(g.HatchScale)), g.HatchAngle, g.HatchInk("#000000"), g.HatchWeight ?? pen));
            }
            if (layers.Count == 0) return solid ?? ink;
            var id = "zensaren-" + string.Join("-", layers.Select(l => ClassName(l.pattern.Name).ToLowerInvariant()
                + (Math.Abs(l.scale - 1) > 1e-9 ? "-x" + N(l.scale).Replace('.', '_') : "")
                + (Math.Abs(l.angle) > 1e-9 ? "-a" + N(l.angle).Replace('.', '_').Replace('-', 'm') : "")
                + (l.ink != "#000000" ? "-" + ClassName(l.ink).ToLowerInvariant() : "")
                + (Math.Abs(l.weight - pen) > 1e-9 ? "-w" + N(l.weight).Replace('.', '_') : "")));
            if (over is { Length: > 0 }) id += "-" + ClassName(over).ToLowerInvariant();
            if (!made.ContainsKey(id)) made[id] = Make(id, layers, over);
            return "url(#" + id + ")";
        }

        /// <summary>Writes the patterns of one hatch: an at-scale tile as one pattern of its lines, dots and arcs; every
        /// line family as a pattern of one repeated line, skewed and dashed as the family is; then a 1000 by 1000 cap
        /// with the background fill and each of these over it.</summary>
        private string Make(string id, List<(HatchPattern pattern, double scale, double angle, string ink, double weight)> layers, string? bg)
        {
            var planes = new List<string>();
            int n = 0;
            foreach (var (pg, scale, angle, ink, weight) in layers)
            {
                if (pg.Tile is { } tile)
                {
                    // An at-scale model hatch: the motif tiled whole.
                    var cid = $"{id}-{n++}";
                    var cinkValue = HexColor.Opaque(ink);
                    var cop = HexColor.Alpha(ink);
                    var copacity = cop < 0.999 ? " stroke-opacity=\"" + N(cop) + "\"" : "";
                    var ctf = (Math.Abs(angle) > 1e-9 ? $"rotate({N(-angle)}) " : "") + $"scale({N(scale)} {N(-scale)})";
                    var cline = new StringBuilder();
                    foreach (var l in tile.Lines)
                        if (!l.Dot) cline.Append($"M{N(l.A.X)} {N(l.A.Y)}L{N(l.B.X)} {N(l.B.Y)} ");
                        else cline.Append($"M{N(l.A.X)} {N(l.A.Y)}h0.01 ");
                    var cfilled = new StringBuilder();
                    foreach (var a in tile.Arcs)
                        if (a.Whole) cfilled.Append($"<circle cx=\"{N(a.C.X)}\" cy=\"{N(a.C.Y)}\" r=\"{N(a.R)}\"/>");
                        else
                        {
                            var a0 = a.Start * Math.PI / 180;
                            var a1 = (a.Start + a.Sweep) * Math.PI / 180;
                            var pxA = a.C.X + a.R * Math.Cos(a0);
                            var pyA = a.C.Y + a.R * Math.Sin(a0);
                            double x0 = pxA, y0 = pyA;
                            var pxB = a.C.X + a.R * Math.Cos(a1);
                            var pyB = a.C.Y + a.R * Math.Sin(a1);
                            double x1 = pxB, y1 = pyB;
                            cline.Append($"M{N(x0)} {N(y0)}A{N(a.R)} {N(a.R)} 0 {(Math.Abs(a.Sweep) > 180 ? 1 : 0)} {(a.Sweep > 0 ? 1 : 0)} {N(x1)} {N(y1)} ");
                        }
                    svg.Append($"  <pattern id=\"{cid}\" patternUnits=\"userSpaceOnUse\" width=\"{N(tile.Width)}\" height=\"{N(tile.Height)}\" patternTransform=\"{ctf}\">"
                        + $"<g fill=\"none\" stroke=\"{(cinkValue == "#000000" ? "black" : cinkValue)}\"{copacity} stroke-width=\"{N(weight / scale)}\" stroke-linecap=\"round\">{(cline.Length > 0 ? "<path d=\"" + cline.ToString().TrimEnd() + "\"/>" : "")}{cfilled}</g></pattern>\n");
                    planes.Add(cid);
                    continue;
                }
                foreach (var family in pg.Families)
                {
                    if (Math.Abs(family.DeltaY) < 1e-9) continue;
                    var cid = $"{id}-{n++}";
                    var gap = Math.Abs(family.DeltaY);
                    var (dash, length) = Dashes(family.Dashes);
                    var width = length > 0 ? length : 10;
                    var skew = Math.Atan(family.DeltaX / family.DeltaY) * 180 / Math.PI;
                    var tf = (Math.Abs(angle) > 1e-9 ? $"rotate({N(-angle)}) " : "")
                        + $"scale({N(scale)} {N(-scale)}) translate({N(family.Origin.X)} {N(family.Origin.Y)}) rotate({N(family.AngleDeg)}) skewX({N(skew)}) translate(0 {N(-gap / 2)})";
                    var inkValue = HexColor.Opaque(ink);
                    var op = HexColor.Alpha(ink);
                    var opacity = op < 0.999 ? " stroke-opacity=\"" + N(op) + "\"" : "";
                    svg.Append($"  <pattern id=\"{cid}\" patternUnits=\"userSpaceOnUse\" width=\"{N(width)}\" height=\"{N(gap)}\" patternTransform=\"{tf}\">"
                        + $"<line x1=\"0\" y1=\"{N(gap / 2)}\" x2=\"{N(width)}\" y2=\"{N(gap / 2)}\" stroke=\"{(inkValue == "#000000" ? "black" : inkValue)}\"{opacity} stroke-width=\"{N(weight / scale)}\""
                        + $"{(dash is null ? "" : " stroke-dasharray=\"" + dash + "\"")}/></pattern>\n");
                    planes.Add(cid);
                }
            }
            {
                svg.Append($"  <pattern id=\"{id}\" patternUnits=\"userSpaceOnUse\" width=\"{N(1000)}\" height=\"{N(1000)}\">");
                if (bg is { Length: > 0 })
                {
                    var bAlpha = HexColor.Alpha(bg);
                    var bOp = bAlpha < 0.999 ? " fill-opacity=\"" + N(bAlpha) + "\"" : "";
                    svg.Append($"<rect width=\"{N(1000)}\" height=\"{N(1000)}\" fill=\"{HexColor.Opaque(bg)}\"{bOp}/>");
                }
                foreach (var p in planes) svg.Append($"<rect width=\"{N(1000)}\" height=\"{N(1000)}\" fill=\"url(#{p})\"/>");
                svg.Append("</pattern>\n");
            }
            return id;
        }

        /// <summary>A family's dashes as an SVG stroke-dasharray and the length it repeats at: a positive part is a
        /// dash, a negative one a space, a zero a dot (0.01 long). A pattern that opens with a space gets a zero dash in
        /// front, adjacent parts of the same sign are joined into one, and an odd count is closed with a zero space.
        /// No dashes, or a total that is not positive, give no dash array.</summary>
        private static (string? Dash, double Total) Dashes(IReadOnlyList<double> d)
        {
            if (d.Count == 0) return (null, 0);
            var parts = new List<double>();
            bool? makingDash = null;
            foreach (var v in d)
            {
                var dash = v >= 0; var len = v == 0 ? 0.01 : Math.Abs(v);
                if (makingDash is null && !dash) { parts.Add(0); makingDash = true; }
                if (makingDash == dash) parts[^1] += len;
                else { parts.Add(len); makingDash = dash; }
            }
            if (parts.Count % 2 == 1) parts.Add(0);
            var length = parts.Sum();
            return length > 0 ? (string.Join(" ", parts.Select(N)), length) : (null, 0);
        }

        public string Svg() => "<svg xmlns=\"http://www.w3.org/2000/svg\">\n  <!-- Hatch patterns for Bonsai's drawings, written by Zensaren with the IFC export (paper millimetres). -->\n"
            + svg + "</svg>\n";

        private HatchPattern? Pattern(string? h) => string.IsNullOrEmpty(h) ? null
            : HatchLibrary.Find(h.Equals("BATT", StringComparison.OrdinalIgnoreCase) ? "INSULATION" : h, extra); // BATT is looked up as INSULATION
    }

    public static Sheet Of(IModelView m)
    {
        var spatial = Spatial.Project(m);
        var table = LineStyles.ReadTable(spatial?.Attrs["penTable"]);
        var resolver = LineStyles.For(spatial?.Attrs["objectStyles"] as System.Text.Json.Nodes.JsonObject, null, null, table, Scale);
        var extra = DraftingResources.Patterns(m); // the drawing's own hatch patterns, beside the built-in ones
        var book = DraftingResources.Book(m); // its line types and text styles

        var (cut, p, cs, fp, _) = Pens.Default; // cut, projection, crease and flush lines, in Zensaren's own pens
        var patterns = new Patterns(extra, fp);
        var css = new StringBuilder();
        css.Append("/* Drawing styles for Bonsai (BlenderBIM), written by Zensaren with the IFC export: the project's materials, pens and text.\n");
        css.Append("   Paper millimetres. Bonsai puts on what it draws the IFC class, material-<name> (or layer-material-<name>, layer by layer)\n");
        css.Append("   and cut, projection or surface; the hatches are in the patterns file beside this one (url(#id)). */\n\n");
        css.Append("* { stroke-linecap: round; stroke-linejoin: round; }\n");
        css.Append($".cut {{ fill: white; stroke: black; stroke-width: {N(cut)}; fill-rule: evenodd; }}\n");
        css.Append($".projection {{ fill: white; stroke: black; stroke-width: {N(p)}; }}\n");
        css.Append(".surface { fill: white; stroke: none; }\n");
        css.Append($"path.outline {{ stroke-width: {N(p)}; }}\npath.boundary {{ stroke-width: {N(p)}; }}\npath.crease {{ stroke-width: {N(cs)}; }}\n");
        css.Append($"path.sharp {{ stroke-width: {N(cs)}; }}\npath.flush {{ stroke-width: {N(fp)}; }}\n");
        css.Append($".IfcAnnotation {{ fill: none; stroke: black; stroke-width: {N(p)}; }}\n");
        var textHeight = book.TextStyles.FirstOrDefault()?.Height ?? 2.5; // the first text style's height, at paper size
        css.Append($"text {{ fill: black; stroke: none; font-family: sans-serif; font-size: {N(textHeight)}px; }}\n");
        foreach (var (role, size) in new[] { ("title", 2.0), ("header", 1.4), ("large", 1.4), ("regular", 1.0), ("small", 0.7) })
            css.Append($"text.{role} {{ font-size: {N(textHeight * size)}px; }}\n");
        css.Append("\n");
        // Only the IFC classes the project uses that have a line category: their cut and projection lines, each with
        // the width, colour and dash the object styles resolve for it.
        var classes = m.Entities.Select(e => (string?)e.Attrs["ifcClass"] ?? e.Class).Where(c => c.StartsWith("Ifc", StringComparison.Ordinal) && LineStyles.CategoryOf(c) is not null)
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        if (resolver is not null)
            foreach (var c in classes)
                foreach (var (form, role) in new (string Form, string Role)[] { ("cut", "cut"), ("projection", "projection") })
                {
                    var line = resolver(form, c, null);
                    if (line is null || (line.WidthMm is null && line.Color is null && line.Dash is not { Length: > 0 })) continue;
                    var parts = new List<string>();
                    if (line.WidthMm is { } width) parts.Add($"stroke-width: {N(width)}");
                    if (line.Color is { Length: > 0 } color) parts.Add($"stroke: {color}");
                    if (line.Dash is { Length: > 0 } dash) parts.Add("stroke-dasharray: " + string.Join(" ", dash.Select(N)));
                    css.Append($".{c}.{role}, .{c} .{role} {{ {string.Join("; ", parts)}; }}\n");
                }
        css.Append("\n");
        var paperSurfaces = MaterialHatchUpgrade.PaperSurfaces(m);
        var standard = MaterialStandards.Of(m);
        var taken = new Dictionary<string, string>(StringComparer.Ordinal); // class name -> the name that made it first
        foreach (var e in m.OfClass("IfcMaterial").OrderBy(x => x.Name, StringComparer.Ordinal))
            WriteMaterialClass(e.Name, e, true);
        foreach (var e in m.OfClass("IfcMaterialLayerSet").OrderBy(x => x.Name, StringComparer.Ordinal))
        {
            var layers = Layers.Read(e);
            if (layers.Count == 0) continue;
            var core = layers[Math.Clamp(Layers.CoreIndex(layers), 0, layers.Count - 1)];
            var material = m.Get(core.Material);
            if (taken.ContainsKey(ClassName(e.Name))) continue; // a class already written keeps its first styles
            css.Append($"/* Layer set \"{e.Name}\": its core, {material?.Name ?? core.Material}. */\n");
            WriteMaterialClass(e.Name, material, false);
        }
        return new Sheet(css.ToString(), patterns.Svg());

        void WriteMaterialClass(string name, Entity? material, bool layerToo)
        {
            var className = ClassName(name);
            if (className.Length == 0) return;
            if (taken.TryGetValue(className, out var previous))
            {
                if (previous != name) css.Append($"/* \"{name}\" makes the same class as \"{previous}\": the first one's styles. */\n");
                return;
            }
            taken[className] = name;
            var g = MaterialGraphics.Resolve(material, "section", name, false, null, standard);
            var fill = g.Membrane ? null : patterns.Fill(g); // a membrane is a drawn mark, not a material: no hatch
            var selectors = new List<string> { ".cut.material-" + className, ".surface.material-" + className,
                ".material-" + className + " .cut", ".material-" + className + " .surface" };
            if (layerToo) selectors.AddRange(new[] { ".cut.layer-material-" + className, ".surface.layer-material-" + className });
            // The cut line's colour, weight and dash pattern, as the material's graphic gives them.
            var rule = new List<string>();
            if (!g.Membrane && g.CutLine is { } cut)
            {
                if (cut.Color is { } cc) rule.Add("stroke: " + cc);
                if (cut.Weight is { } wd) rule.Add("stroke-width: " + N(wd));
                var dash = cut.LineType is not null ? Standards.DashOf(book, cut.LineType) : null;
                if (dash is { Length: > 0 }) rule.Add("stroke-dasharray: " + string.Join(" ", dash.Select(N)));
            }
            css.Append($"{string.Join(", ", selectors)} {{ fill: {fill ?? "white"};{string.Concat(rule.Select(x => " " + x + ";"))} }}\n");
            // The projection fill: the material's elevation hatch over white, without its own fill ink.
            var gp = MaterialGraphics.Resolve(material, "elevation", name, paperSurfaces, null, standard);
            var fillp = patterns.Fill(gp, "white", false);
            if (fillp is not null) css.Append($".projection.material-{className}, .material-{className} .projection {{ fill: {fillp}; }}\n");
        }
    }
}
