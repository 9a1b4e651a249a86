/*
 * Record pairing W and H with a mutable list of Pen values.
 */
using Zensaren.Drawing.Views;

namespace Zensaren.Architecture.Schedules;

public sealed record ScheduleBand(double W, double H, List<Pen> Pens);
