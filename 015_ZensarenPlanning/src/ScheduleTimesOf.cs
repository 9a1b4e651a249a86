using Zensaren.Platform;

namespace Zensaren.Planning;

/// <summary>Work schedules read off a model's planning, as the platform's schedule times.</summary>
public sealed class ScheduleTimesOf : IWorkSchedules
{
	/// <summary>
	/// Returns null when the plan has no rows, so a model without planning reports no schedule
	/// rather than an empty one.
	/// </summary>
	public ScheduleTimes? Times(IQueryContext query)
	{
		Plan p = PlanningModule.ReadResolved(query, out TaskElements? links);
		if (p.Rows.Count == 0) return null;
		// Only early dates are needed for viewing, so the solve skips the late pass.
		var (r, _) = PlanningModule.Solve(p);
		return Of(p, r, links);
	}

	/// <summary>Schedule times from a plan that is already solved and whose element links are
	/// already resolved.</summary>
	public static ScheduleTimes Of(Plan p, CpmResult r, TaskElements links)
	{
		var tasks = p.Rows.Select(t =>
		{
			TaskTimes x = r.Times[t.Id];
			TaskProgress progress = p.ProgressOf(t.Id);
			bool summary = p.IsSummary(t.Id);
			// A parent id that names no row in the plan is dropped, so the task shows as top level
			// instead of pointing at nothing.
			string? parent = t.Parent is { } up && p.ById.ContainsKey(up) ? up : null;
			return new ScheduledTask(t.Id, t.Name, parent, summary, p.Wbs[t.Id], p.Level[t.Id],
				x.Start, x.Finish, t.Wet, !summary && (t.Milestone || t.Duration == 0),
				progress.Complete, progress.ActualStart, progress.ActualFinish,
				t.Baseline?.Start, t.Baseline?.Finish);
		}).ToList();
		// Only leaf tasks that carry element links can own an element; summaries never do.
		var leaves = p.Rows.Where(t => !p.IsSummary(t.Id) && links.ByTask.ContainsKey(t.Id)).Select(t => t.Id).ToList();
		// With no solved times the project finishes on its start date.
		DateOnly finish = r.Times.Count > 0 ? r.Times.Values.Max(t => t.Finish) : p.Start;
		return new ScheduleTimes(p.Schedule?.Id, p.Name, p.Calendar.NextWorking(p.Start, wet: false), finish,
			p.DataDate, p.Rows.Any(t => t.Baseline is not null), tasks,
			(d, wet) => p.Calendar.Working(d, wet),
			(element, part) =>
			{
				// Every linked leaf task that names the element at all, whatever its layer bits.
				var owns = leaves.Where(t => links.ByTask[t].ContainsKey(element)).ToList();
				if (owns.Count == 0 || part is null) return owns;
				// A part keeps only the tasks whose layer bits hold that part's layer.
				var facts = links.Facts(element);
				// Without facts or a readable layer, the part falls back to every task on the
				// whole element.
				if (facts is null) return owns;
				int? layer = TaskParts.LayerOf(facts, part);
				// A layer outside 0 to 63 has no bit in the 64-bit mask, so shifting by it would
				// test the wrong bit.
				if (layer is not (>= 0 and < 64)) return owns;
				return owns.Where(t => ((long)links.ByTask[t][element] & (1L << layer.Value)) != 0).ToList();
			},
			p.Calendar.Hours);
	}
}
