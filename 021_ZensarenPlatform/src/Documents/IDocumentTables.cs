/*
 * Lists table choices for a query and builds a schedule grid for a chosen source.
 */
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform.Documents;

public interface IDocumentTables
{
    IEnumerable<DocTableChoice> Choices(IQueryContext q);
    ScheduleGrid Table(IQueryContext q, string source);
}
