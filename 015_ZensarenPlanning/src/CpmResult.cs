using System.Collections.Generic;

namespace Zensaren.Planning;

/// <summary>
/// Critical Path Method output for a schedule: dates, floats and the critical links.
/// </summary>
public sealed record CpmResult(
    IReadOnlyDictionary<string, TaskTimes> Times,
    System.DateOnly Finish,
    System.Collections.Generic.IReadOnlySet<string> CriticalLinks);
