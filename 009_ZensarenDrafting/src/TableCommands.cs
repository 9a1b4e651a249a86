using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting;

/// <summary>Drafting tables on views: what their cells show, their drawing, and their edits.</summary>
public static class TableCommands
{
    /// <summary>The table annotation of that id.</summary>
    public static Entity Require(IModelView m, string? id) =>
        m.Get(id ?? "") is { Class: "IfcAnnotation", PredefinedType: DraftingTables.Predefined } t
            ? t : throw new CommandException("There is no such table.");

    /// <summary>A table's grid and what its cells show: other tables are read in
    /// <paramref name="scope"/> (a new one when null, handed back to share), the model's cells
    /// through the query, and <c>{Field}</c> slots by <paramref name="fields"/>.</summary>
    public static (DraftingTables.Grid Grid, DraftingTables.Values Values, TableScope Scope) Evaluate(
        IQueryContext q, Entity table, TableScope? scope, Func<string, string>? fields)
    {
        var cells = new ModelCells(q);
        scope ??= new TableScope(q.Model, null, cells.For);
        var g = DraftingTables.Read(table);
        return (g, new DraftingTables.Values(g, null, scope, table, fields, cells.For(g)), scope);
    }

    /// <summary>The view's tables: fills, rules and cell texts laid out in paper millimetres from
    /// the table's point and angle.</summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        TableScope? scope = null;
        foreach (var t in c.Model.OfClass("IfcAnnotation")
                     .Where(x => x.PredefinedType == DraftingTables.Predefined && x.Str("viewId") == c.View.Id).ToList())
        {
            var (g, v, s) = Evaluate(c.Query, t, scope, text => PaperViews.Fill(c, text));
            scope = s;
            var styled = t.Str("textStyle") is { Length: > 0 } st ? Standards.TextOf(c.Book, st) : null;
            var font = styled?.Font ?? "sans";
            var lay = DraftingTables.Lay(g, v, (font, styled?.Bold ?? false, styled?.Italic ?? false, styled?.Color ?? ""));
            var at = Args.PointOf(t.Attrs["at"]);
            double angle = t.Num("angle"), a = angle * Math.PI / 180;
            var u = new Vec2(Math.Cos(a), Math.Sin(a));
            var n = u.Perp;
            // Rows grow downward in the table's frame.
            Vec2 To(double x, double y) => at + (u * x - n * y) * c.Mm;
            var mark = new ViewMark(t.Id);
            foreach (var (x1, y1, x2, y2, hex) in DraftingTables.Fills(g, lay))
                mark.Fills.Add(([new[] { To(x1, y1), To(x2, y1), To(x2, y2), To(x1, y2) }], hex));
            foreach (var (x1, y1, x2, y2, side) in DraftingTables.Lines(g, lay))
                mark.Line(To(x1, y1), To(x2, y2), "TABLE", side.W, side.C);
            foreach (var p in DraftingTables.Placements(g, lay))
                mark.Text(new PenText(To(p.X, p.Y), p.Text, p.Style.Size, angle + p.Turn, p.Anchor, "bottom",
                    p.Style.Bold, font, p.Style.Italic), string.IsNullOrEmpty(p.Style.Color) ? "#000000" : p.Style.Color);
            var outline = new[] { To(0, 0), To(lay.Width, 0), To(lay.Width, lay.Height), To(0, lay.Height) };
            mark.Hit = ([outline], false);
            mark.Snaps.AddRange(outline);
            mark.Data = new JsonObject { ["errors"] = new JsonArray(v.Errors.Distinct().Select(x => (JsonNode)x).ToArray()) };
            yield return mark;
        }
    }

    /// <summary>Registers <c>drafting.editTable</c>: a batch of edits (<see cref="TableEdits.Ops"/>)
    /// applied all or nothing, an autoSum worked out on the values as the batch leaves them.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Command("drafting.editTable", "Edit table", (ctx, a) =>
        {
            var self = Require(ctx.Model, (string?)a["id"]);
            var ops = a["ops"] as JsonArray ?? throw new CommandException("Which edits? ops: [{op, …}].");
            var styles = DraftingResources.Book(ctx.Model).TableStyles;
            var table = self.Attrs["table"] as JsonObject ?? new JsonObject();
            Func<string, bool> exists = id => ctx.Model.Get(id) != null;
            var attrs = self.CloneAttrs();
            ops = TableAutoSum.Expand(table, ops, styles ?? [], exists, t =>
            {
                attrs["table"] = t;
                var (g, v, _) = Evaluate(ctx.Query, self.With(attrs: attrs), null, null);
                return (g, v);
            });
            attrs["table"] = TableEdits.Apply(table, ops, styles, exists);
            ctx.Replace(self.With(attrs: attrs));
            return new JsonObject { ["id"] = self.Id };
        });
    }
}
