using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>
/// A symbol's geometry in DRAWING INK coordinates — ready to draw as is or hand to a
/// paperspace window. The layout reads ONE definition: the legend draws these through
/// the same painter as every other drawing, so a symbol and its legend entry cannot be
/// two separate authorings. Points are in millimetres on the drawing; a symbol defined
/// over −0.5…0.5 units is scaled up here the same way symbols were always drawn.
/// </summary>
public static class MepGlyphs
{
    /// <summary>One item in drawing millimetres — what both the section JSON and the legend consume.</summary>
    public static List<MepGlyph> Of(IModelView m, string key, string? setId, double scale)
    {
        // "drop" has no role of its own: it borrows the rise role and is told apart below by
        // leaving out the vertical items.
        Role role = key == "drop" ? Roles.Require("rise")! : Roles.Require(key)!;
        MepSymbolChoice choice = setId != null ? MepSymbols.For(m, key, setId) : MepSymbols.For(m, key);
        List<PlanItem> items = Nodes.SymbolItems(m, role, choice, role.Size, (x, y) => new Vec2(x, y),
                                     up: key != "drop", angleDeg: 0);
        // The symbol was laid in sheet millimetres at the drawing's scale; ink is that ×1000/scale.
        double k = 1000.0 / (choice.Paper ? 50.0 : Math.Max(1.0, scale));
        return items
               .Where(i => i.Points.Count > 0)
               .Select(i =>
               {
                   List<Vec2> p = new();
                   // Text height is scaled by the same k below, so text stays in proportion with
                   // the linework.
                   p.AddRange(i.Points.Select(p => p * k));
                   return new MepGlyph(p, i.Closed, i.Kind == "heavy", i.Kind == "fill", i.Text, i.TextHeight * k, i.TextAngle);
               })
               .ToList();
    }

    public static (Vec2, Vec2) Bounds(IReadOnlyList<MepGlyph> g)
    {
        // Text has only an anchor point, so its box is estimated as 0.7 of the height per
        // character wide by one height tall. A 3-character label 2 units high spans 4.2 by 2.
        List<Vec2> pts = [.. g.SelectMany(x => x.Text == null
                               ? x.Points
                               : new[] { x.Points[0], x.Points[0] + new Vec2(x.Height * 0.7 * x.Text.Length, x.Height) })];
        // An empty glyph list gives a zero-size box at the origin rather than throwing on Min or
        // Max.
        return pts.Count == 0
            ? (new Vec2(0, 0), new Vec2(0, 0))
            : (new Vec2(pts.Min(p => p.X), pts.Min(p => p.Y)), new Vec2(pts.Max(p => p.X), pts.Max(p => p.Y)));
    }

    /// <summary>
    /// Section reads the global table; the WINDOW paints its geometry from the graph,
    /// where it rotates with its service for free. The two meet here, so a symbol drawn
    /// in a view and the same symbol in section are one definition, never two authorings.
    /// </summary>
    public static System.Text.Json.Nodes.JsonArray ToJson(IReadOnlyList<MepGlyph> g) => new(g.Select(x =>
    {
        System.Text.Json.Nodes.JsonObject o = new()
        {
            ["pts"] = new System.Text.Json.Nodes.JsonArray(x.Points.SelectMany(p => new[] { Math.Round(p.X, 3), Math.Round(p.Y, 3) })
                          .Select(v => (System.Text.Json.Nodes.JsonNode)v).ToArray()),
            ["closed"] = x.Closed
        };
        // Heavy and fill are written only when true, so a reader must treat a missing key as
        // false.
        if (x.Heavy) o["heavy"] = true;
        if (x.Fill) o["fill"] = true;
        // Height and angle are emitted only alongside text; plain linework never carries them.
        if (x.Text != null)
        {
            o["text"] = x.Text;
            o["h"] = Math.Round(x.Height, 3);
            o["angle"] = x.Angle;
        }
        return (System.Text.Json.Nodes.JsonNode)o;
    }).ToArray());
}
