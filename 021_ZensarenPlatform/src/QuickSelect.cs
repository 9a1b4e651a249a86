using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The same rules the Project browser's tree filters on, matched over the whole model,
/// optionally narrowed to what a view shows.</summary>
public static class QuickSelect
{
    /// <summary>Every element the view draws, by id. A 3D view reads every element on the shown
    /// storeys that is neither hidden nor hidden by its visibility graphics; any other view reads
    /// the owners of the marks it renders.</summary>
    public static HashSet<string> ShownIn(IQueryContext q, Entity view)
    {
        var ids = new HashSet<string>();
        // A view whose id is "3d" takes this path even without kind "3d".
        if (view.Str("kind") == "3d" || view.Id == "3d")
        {
            var graphics = VisibilityGraphics.Of(q.Model, view);
            var hidden = ViewHiding.Hidden(view);
            foreach (var e in q.Model.Entities)
                if (ViewFilters.OnStorey(q.Model, e) && !hidden.Contains(e.Id) && !graphics.Hides(e))
                    ids.Add(e.Id);
            return ids;
        }
        // Render's flags are passed positionally; any other view counts only elements that leave a
        // mark, so an element drawing nothing is left out.
        foreach (var e in Views.Render(q, view, false, true, true).Marks)
            if (e.Owner is { } owner)
            {
                ids.Add(owner);
                // A hosted mark's owner names another mark, and an opening's names its host.
                foreach (var separator in new[] { '#', ':' })
                {
                    // At index 0 nothing precedes the separator, so no empty id is added.
                    var at = owner.IndexOf(separator);
                    // An owner holding both '#' and ':' adds two prefixes, each cut at its own
                    // first separator.
                    if (at > 0) ids.Add(owner[..at]);
                }
            }
        return ids;
    }

    /// <summary>Every element a rule list admits, in model order, each entity certified by the
    /// filters' Matcher. "any" matches an element admitted by any rule. A viewId restricts the
    /// answer to what that view, with its temporary hiding applied, shows.</summary>
    public static List<string> Query(IQueryContext q, JsonObject a)
    {
        var rules = ViewFilters.Rules(a["rules"]);
        // An empty list is refused rather than matching everything or nothing.
        if (rules.Count == 0)
            throw new CommandException("Quick select needs a rule at least.");
        var any = (string?)a["match"] == "any";
        HashSet<string>? inView = null;
        if ((string?)a["viewId"] is { Length: > 0 } viewId)
        {
            var view = Views.Find(q.Model, viewId) ?? throw new CommandException("There is no such view.");
            // The temporary hiding from the request is applied to the view before it is read, so
            // elements hidden for this ask drop out.
            inView = ShownIn(q, ViewHiding.Temporary(q.Model, view, a));
        }
        var model = q.Model;
        var matcher = new ViewFilters.Matcher(q);
        var filter = ViewFilters.ToFilter(rules, any);
        // The storey test applies with or without a view, so an element off the shown storeys
        // never matches.
        return [.. model.Entities
            .Where(e => ViewFilters.OnStorey(model, e) && (inView == null || inView.Contains(e.Id)))
            .Where(e => matcher.Matches(e, filter))
            .Select(e => e.Id)];
    }

    public static void Register(IModuleRegistry r)
    {
        r.Query("select.query", static (q, a) =>
        {
            var ids = Query(q, a);
            return new JsonObject
            {
                ["ids"] = new JsonArray([.. ids.Select(static x => (JsonNode)x)]),
                ["count"] = ids.Count
            };
        });
    }
}
