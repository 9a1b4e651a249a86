using Zensaren.Model;

namespace Zensaren.Platform.Documents;

/// <summary>The choices of a table source: the module's (the schedules' own or any
/// other contributed one) followed by the reference ones.</summary>
public static class DocumentTables
{
    /// <summary>
    /// A contributed table service replaces the schedule source; only when none is registered is
    /// ScheduleSourceTables used.
    /// </summary>
    public static IDocumentTables Module(IQueryContext q) =>
        q.Services.Get<IDocumentTables>() ?? (IDocumentTables)new ScheduleSourceTables();

    public static IEnumerable<DocTableChoice> Choices(IQueryContext q) =>
        Module(q).Choices(q).Concat(ReferenceTables.Choices);

    public static ScheduleGrid? Table(IQueryContext q, string source, DocFormat f) =>
        source.StartsWith(ReferenceTables.Prefix, StringComparison.Ordinal)
            ? ReferenceTables.Table(q, source, f)
            : Module(q).Table(q, source);
}
