using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Shop drawings: the sheets of one element, drawn as its <see cref="DrawingRule"/> says
/// (rules come from the <see cref="IDrawingRules"/> services).
/// </summary>
public static class ShopDrawings
{
    /// <summary>The record of a drawn element: its <c>element</c> and the <c>sheet</c> it is drawn on, as
    /// <see cref="Marks"/> reads them.</summary>
    public const string Class = "ZensarenShopDrawing";

    /// <summary>The papers a rule is developed for when it names none: every paper the sheets declare.</summary>
    public static readonly IReadOnlyList<string> DefaultPapers = [.. Sheets.Papers.Keys];

    /// <summary>The rule the first <see cref="IDrawingRules"/> service that claims the element gives, or none.</summary>
    public static DrawingRule? RuleFor(IModelView m, IServices s, Entity e) =>
        s.All<IDrawingRules>().Select(r => r.RuleFor(m, e)).FirstOrDefault(x => x != null);

    /// <summary>One numbered element's sheet, named by its kind and mark: the views the rule names, the
    /// sections and the iso, placed side by side on the first of the rule's papers, and the record of it.</summary>
    public static Entity Draw(ICommandContext ctx, Entity e, DrawingRule rule)
    {
        var mark = Marks.MarkOf(ctx.Model, e) ?? throw new CommandException("„" + e.Name + "” has nothing to draw.");
        // The kind is what the element is exported as, by its class's name.
        var cls = e.Str("exportAs") ?? e.Class;
        var kind = ctx.Describe(cls)?.Label ?? (cls.StartsWith("Ifc", StringComparison.Ordinal) ? cls[3..] : cls);
        var roles = ElementViews.Roles(ctx.Services);
        var wanted = rule.Views.Select(v => (Role: v, Args: new JsonObject()))
            .Concat(rule.Sections.Select(x => (Role: "section:" + x.Plane, Args: new JsonObject { ["station"] = x.At })))
            .Concat(rule.Iso ? [(Role: ElementViews.Iso, Args: new JsonObject())] : []);
        var views = wanted.Select(w => (roles.FirstOrDefault(x => x.Id == w.Role)
            ?? throw new CommandException($"„{w.Role}” is not a view of an element here.")).Make(ctx, e, w.Args)).ToList();
        var sheet = Sheets.AddSheet(ctx, rule.SheetName.Replace("{kind}", kind).Replace("{mark}", mark), rule.PaperList[0], false, []);
        // Left to right along the frame, each view as wide as it is drawn, across the middle of
        // the room above the title block.
        var l = TitleBlocks.Layout(ctx.Model, sheet);
        var x = l.Frame.L;
        foreach (var id in views)
        {
            var r = Views.Render(ctx.Query, ctx.Model.Get(id)!);
            var w = r.Bounds is { } b ? Sheets.Fit(b, r.Scale).W : 120;
            Sheets.AddViewport(ctx, new JsonObject { ["viewId"] = id, ["x"] = x + w / 2, ["y"] = (l.Frame.B + l.Block.B) / 2 },
                ctx.Model.Get(sheet.Id)!);
            x += w;
        }
        ctx.Add(new Entity(ctx.NewId(), Class, sheet.Name, new JsonObject { ["element"] = e.Id, ["sheet"] = sheet.Id }));
        return ctx.Model.Get(sheet.Id)!;
    }

    /// <summary>The shop drawings' part of the view module: their record's class and the command that
    /// draws the selected elements, each on its own sheet.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(Class, "Shop drawing", [], "#555555", "view"));
        r.Command("shopDrawing.create", "Shop drawings", (ctx, a) =>
        {
            // Every element is checked before anything is drawn, so one no rule claims draws none.
            var drawn = Args.Ids(a).Select(id =>
            {
                var e = ctx.Model.Get(id) ?? throw new CommandException("There is no such element.");
                return (e, rule: RuleFor(ctx.Model, ctx.Services, e)
                    ?? throw new CommandException("„" + e.Name + "” has no shop drawing: no drawing rule is for it."));
            }).ToList();
            // Parts not yet on the marks register are numbered together, the way a drawing fills them.
            Marks.Number(ctx, drawn.Select(d => d.e).Where(e => Marks.MarkOf(ctx.Model, e) == null));
            return new JsonObject { ["sheets"] = new JsonArray([.. drawn.Select(d => (JsonNode)Draw(ctx, d.e, d.rule).Id)]) };
        });
    }
}
