namespace Zensaren.Mep;

/// <summary>
/// The laying rates and the pathfinder are PLUGGABLE: the regulations are not in Zensaren.
/// Until they are installed the software refuses — it never guesses a rate and it never
/// invents a route. Installing the rates gives CHECKING; installing the pathfinder lets
/// ROUTE do it.
/// </summary>
public static class MepHooks
{
    /// <summary>
    /// Null means not installed; callers must refuse rather than fall back to a default rate.
    /// </summary>
    public static ILayingRules? Laying { get; set; }
    /// <summary>
    /// Null means no pathfinder, so routing must refuse rather than invent a path.
    /// </summary>
    public static IRouter? Router { get; set; }
}
