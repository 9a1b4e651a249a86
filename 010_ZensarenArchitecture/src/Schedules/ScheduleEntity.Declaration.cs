using Zensaren.Platform;
using Zensaren.Platform.Documents;

namespace Zensaren.Architecture.Schedules;

public sealed partial class ScheduleEntity : ISheetContent, IDocumentTables
{
}
