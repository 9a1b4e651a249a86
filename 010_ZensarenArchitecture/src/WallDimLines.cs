using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>The dimension lines a storey's plan view draws for its walls.</summary>
internal sealed class WallDimLines : IDimLineProvider
{
    /// <summary>
    /// The plan view uses the same lines as the query, so both always agree.
    /// </summary>
    public IEnumerable<DimLine> Lines(IModelView model, string storeyId) => WallLines.LinesOf(model, storeyId);
}
