using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>Which storeys a view shows the civil works of.</summary>
internal static class ViewScope
{
    /// <summary>A plan's own storey; a site plan shows every storey's works at once, so it is
    /// walked once, under the storey it is hosted on. Other views show none.</summary>
    public static IEnumerable<string> VisibleStoreys(ViewContext c)
    {
        if (c.Kind != "plan") yield break;
        if (SitePlans.Of(c.View) is not null)
        {
            yield return SitePlans.Host(c.Model)?.Id ?? c.View.Str("storeyId") ?? "";
            yield break;
        }
        if (c.View.Str("storeyId") is { } storey) yield return storey;
    }
}
