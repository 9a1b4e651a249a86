using Zensaren.Platform;
using Zensaren.Platform.Cde;

namespace Zensaren.Planning;

/// <summary>Every element a task claims is linked — whole or layer by layer. An element that no
/// task covers, or layers of it that no task covers, are reported as warnings.<para>
/// <b>Silent when no task in the plan carries links</b>: such a model has not opted into linking
/// its elements to the schedule.</para></summary>
public sealed class TaskCheck : ICdeRule
{
	#region ICdeRule

	public string Id => "planningTasks";
	public string Label => "Elements with a task";
	public bool Blocking => false;

	public IEnumerable<CdeFinding> Run(CdeCheckContext c)
	{
		Plan p = Plan.Read(c.Model);
		// A plan where no task carries links has not opted in, so the check stays silent.
		if (!p.Rows.Any(t => t.Links)) yield break;
		var (full, partial) = TaskElements.Resolve(c.Query, p).Unlinked();
		foreach (ElementFacts f in full)
			yield return new CdeFinding(Id, "warn", $"{NameOf(f)} has no task in the work schedule.", f.Element.Id);
		// Each partial entry lists the uncovered layers; the verb agrees with their count.
		foreach (var (f, layers) in partial)
			yield return new CdeFinding(Id, "warn",
				$"{NameOf(f)}: {string.Join(", ", layers.Select(l => l.Name))} " +
				$"{(layers.Count == 1 ? "has" : "have")} no task in the work schedule.", f.Element.Id);
	}

	/// <summary>
	/// An unnamed element is shown by its class, with the "Ifc" prefix removed, e.g. IfcWall as
	/// Wall.
	/// </summary>
	private static string NameOf(ElementFacts f) => f.Element.Name is { Length: > 0 } n ? n : f.Element.Class.Replace("Ifc", "");

	#endregion
}
