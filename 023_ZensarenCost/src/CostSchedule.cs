using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Cost;

/// An estimate as a schedule: a source that builds the grid of one cost form, so
/// any view that paints a schedule grid can show it.
public sealed class CostSchedule(string form, string label) : IScheduleSource
{
    /// <summary>
    /// The plain "estimate" form keeps the bare kind; every other form is told apart by a
    /// "estimate-" prefix, so "summary" gives "estimate-summary".
    /// </summary>
    public string Kind => form == "estimate" ? "estimate" : "estimate-" + form;
    public string Label => label;

    public ScheduleGrid Grid(IQueryContext query) => Of(query, null);

    public ScheduleGrid Grid(IQueryContext query, Entity? schedule) => Of(query, schedule);

    private ScheduleGrid Of(IQueryContext query, Entity? schedule)
    {
        // A saved schedule names its estimate in its own "estimate" link;
        // Costing.EstimateOf resolves it, or picks one when there is none.
        var estimate = Costing.EstimateOf(query.Model, schedule?.Str("estimate"));
        // With no estimate found the form still yields an empty grid rather than nothing, so a
        // view always has a grid to paint.
        return (estimate != null ? CostForms.Make(query, Costing.Compute(query, estimate), form) : CostForms.None(form)).ToGrid();
    }
}
