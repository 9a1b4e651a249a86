/*
 * Supplies a view's annotations as its anchor marks followed by its frame marks.
 */
using System.Collections.Generic;
using System.Linq;
using Zensaren.Platform;

namespace Zensaren.Steel;

internal sealed class SteelViewMarks : IViewAnnotations
{
    /// <summary>
    /// Concat reads neither sequence until enumerated, then yields every anchor mark before any
    /// frame mark.
    /// </summary>
    public IEnumerable<ViewMark> Marks(ViewContext c) =>
        SteelDrawings.AnchorMarks(c).Concat(SteelDrawings.FrameMarks(c));
}
