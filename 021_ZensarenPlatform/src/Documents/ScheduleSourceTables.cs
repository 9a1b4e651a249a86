using Zensaren.Drawing.Documents;
namespace Zensaren.Platform.Documents;
/// <summary>Offers each schedule source as a document table, chosen as <c>kind:</c> followed by the source's kind.</summary>
public sealed class ScheduleSourceTables : IDocumentTables
{
    public IEnumerable<DocTableChoice> Choices(IQueryContext q) => q.Services.All<IScheduleSource>().Select(s => new DocTableChoice("kind:" + s.Kind, s.Label));
    public ScheduleGrid Table(IQueryContext q, string source)
    {
        // Any other form of reference is not a schedule source and yields null rather than an
        // error.
        if (!source.StartsWith("kind:", StringComparison.Ordinal))
            return null;
        // The text after the five-character prefix must match a kind exactly; with no match the
        // result is null, and with several the first registered source wins.
        var table = q.Services.All<IScheduleSource>().FirstOrDefault(s => s.Kind == source[5..]);
        return table?.Grid(q);
    }
}
