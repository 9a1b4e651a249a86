using Zensaren.Platform;
using Zensaren.Model;
using System.Linq;

namespace Zensaren.Cost;

/// <summary>
/// The cost layer's schedule costs: per schedule task the cost the estimate puts on it and the part of it
/// that is done, rounded, in the project currency. No estimate: null.
/// </summary>
public sealed class ScheduleCostsOf : IScheduleCosts
{
	/// <inheritdoc />
	public ScheduleCosts? Costs(IQueryContext query, ScheduleTimes times)
	{
		// No estimate in the model means no schedule costs, so the caller gets null.
		var entity = Costing.EstimateOf(query.Model);
		if (entity == null)
			return null;
		var over = CostOverTime.Of(Costing.Compute(query, entity, times), times);
		// Tasks without done cost get zero done; both amounts are rounded.
		return new ScheduleCosts(over.Currency,
			over.Cost.ToDictionary(kv => kv.Key, kv => new TaskCost(Money.Round(kv.Value), Money.Round(over.Done.GetValueOrDefault(kv.Key)))),
			over.Budget, Money.Round(over.Scheduled), Money.Round(over.ToDate));
	}
}
