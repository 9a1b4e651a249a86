namespace Zensaren.Drafting.Schedules;

/// <summary>What a schedule's sync pass keeps on the entities it lays.</summary>
public static class PerSync
{
    /// <summary>The digest a sync pass writes of what it laid, to tell an untouched entity from an edited one.</summary>
    public const string HashKey = "syncHash";
}
