/*
 * Checks the model against accessibility limits and yields one warning finding per shortfall.
 * Limits come from the rule pack section, else Default: door clear widths, the least width of
 * corridor rooms and the turning circle of turning rooms (both chosen by function), and, when
 * enabled, the slope and width of ramp types. Findings are produced lazily as the caller
 * enumerates.
 */
using Zensaren.Architecture.Stairs;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

public sealed partial class AccessibilityRuleSection
{
	/// <summary>
	/// The doors whose clear width, the corridors whose least width and the rooms whose turning
	/// circle fall short of the active rules, and, where ramps are checked, the ramp types steeper
	/// or narrower than the ramp rules. A limit left null is not checked.
	/// </summary>
	public IEnumerable<RuleFinding> Check(IQueryContext q)
	{
		var m = q.Model;
		// A rule pack section, when one is found, replaces Default rather than merging with it.
		var rules = RulePacks.TrySection(m, q.Services, SectionKey) ?? Default;
		if (Model.Json.Number(rules["doorClearWidth"]) is { } door)
			foreach (var d in m.OfClass("IfcDoor"))
				if (Openings.SpecOf(m, d.Id) is { } spec && Joinery.ClearOpening(spec).Width is var clear && clear < door - 1e-9)
					yield return new("architecture", d.Id, "warning",
						$"„{d.Name}” clears {Mm(clear)}, less than the {Mm(door)} a door needs.");
		var corridorWidth = Model.Json.Number(rules["corridorWidth"]);
		var turning = Model.Json.Number(rules["turningDiameter"]);
		// Rooms are walked only when at least one room limit is set.
		if (corridorWidth is not null || turning is not null)
		{
			var corridors = Names(rules["corridorFunctions"]);
			var turns = Names(rules["turningFunctions"]);
			foreach (var room in m.OfClass(Rooms.Class))
			{
				var function = room.Str("function") ?? "";
				var isCorridor = corridorWidth is not null && corridors.Contains(function);
				var isTurning = turning is not null && turns.Contains(function);
				if (!isCorridor && !isTurning) continue;
				// Rooms whose outline has fewer than three corners are skipped, not reported.
				if (Rooms.Of(room, m, q.Geometry) is not { Outer.Count: >= 3 } o) continue;
				if (isCorridor && RoomWidths.Least(o.Outer, o.Islands) is { } least && least < corridorWidth!.Value - 1e-9)
					yield return new("architecture", room.Id, "warning",
						$"„{room.Name}” narrows to {Mm(least)}, less than the {Mm(corridorWidth.Value)} a corridor needs.");
				// The 1e-9 allowance lets a value at the limit pass: with turning 1.5, a circle of
				// 1.4999999995 is not below 1.499999999, so no warning.
				if (isTurning && RoomWidths.LargestCircle(o.Outer, o.Islands) is var circle && circle < turning!.Value - 1e-9)
					yield return new("architecture", room.Id, "warning",
						$"„{room.Name}” fits a turning circle of {Mm(circle)}, less than {Mm(turning.Value)}.");
			}
		}
		// Ramps are checked only when checkRamps is a JSON true; missing, non-boolean or false
		// ends the findings here.
		if (rules["checkRamps"] is not System.Text.Json.Nodes.JsonValue cr || !cr.TryGetValue<bool>(out var ramps) || !ramps) yield break;
		var ramp = StairRuleSection.For(m, q.Services, StairRules.Ramp.Set);
		foreach (var t in StairsModule.Types(m))
		{
			// Only stair types whose spec parses as a ramp are checked.
			if (StairSpec.From(t.Attrs["spec"]) is not { IsRamp: true } spec) continue;
			if (spec.Slope > ramp.MaxSlope + 1e-9)
				yield return new("architecture", t.Id, "warning",
					$"„{t.Name}” rises {Pct(spec.Slope)}, steeper than the {Pct(ramp.MaxSlope)} a ramp may.");
			if (spec.Width < ramp.MinWidth - 1e-9)
				yield return new("architecture", t.Id, "warning",
					$"„{t.Name}” is {Mm(spec.Width)} wide, less than the {Mm(ramp.MinWidth)} a ramp needs.");
		}
	}
}
