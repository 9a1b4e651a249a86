using System.Collections.Generic;
using Zensaren.Model;

namespace Zensaren.Planning;

/// <summary>One element's <i>effective</i> window: where the schedule's mode (and
/// its per-element overrides) put it. Null spans mean nothing bounds that side.</summary>
/// <param name="Id">The element's id.</param>
/// <param name="Build">The start → end window — the element's single bar in
/// «Max» mode, and the whole of its lifetime in «Individual» mode. Always
/// present: with nothing else set it is the dated default. Its end is
/// absorbing — «still built».</param>
/// <param name="Layers">Per-layer windows keyed by the wall structure's
/// layer index; empty where none were set.</param>
/// <param name="Demolish">Where demolition starts and ends, in either mode;
/// null when no demolish date set anything.</param>
/// <param name="Temporary">The element's fourth date as a <i>role text</i>
/// — the «temporary» role id that chooses the «Temporary»
/// colour band, or a «_» reference reporting that role's representative
/// color; empty when not temporary.</param>
/// <param name="Present">The interval the viewed day falls in — the
/// phase-colored band the «late»/«ahead» classification compares the built
/// phase's vivid fill against; null where the viewed day
/// lies outside the element's whole timeline.</param>
/// <param name="Base">The element's BASE (as-constructed) window — the whole
/// lifetime [<see cref="Build"/>.Start, latest demolish end or open end) as a
/// single «built» remainder; null where there is none.</param>
public sealed record ElementTime(
    string Id,
    DaySpan Build,
    IReadOnlyDictionary<int, DaySpan> Layers,
    DaySpan Demolish,
    string Temporary,
    DaySpan Present,
    DaySpan Base = null)
{
    /// <summary>The window one layer's band is drawn over — its own when the
    /// overrides set one, the element's lifetime
    /// otherwise (reduced mode's single bar).</summary>
    public DaySpan LayerSpan(int index) =>
        Layers is not null && Layers.TryGetValue(index, out DaySpan s) ? s : Build;
}
