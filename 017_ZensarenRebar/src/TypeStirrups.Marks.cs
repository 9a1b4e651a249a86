using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Rebar;

public static partial class TypeStirrups
{
	/// <summary>The schedule rows of every member's stirrups: one per loop, counted by stations.</summary>
	public static IEnumerable<RebarSchedule.Entry> Entries(IModelView m)
		=> Owned(m).Select(x => x.Entry);

	/// <summary>The schedule rows with the member each belongs to.</summary>
	public static IEnumerable<(Entity Element, RebarSchedule.Entry Entry)> Owned(IModelView m)
	{
		foreach (var e in Members(m))
		{
			// A laid set with no stations adds no rows.
			if (Of(m, e) is not { } laid || laid.Stations.Count == 0) continue;
			// Only the first station's loops are read; every station carries the same loops, so
			// the station count gives the quantity of each.
			foreach (var c in laid.LoopsAt(laid.Stations[0]))
				yield return (e, new RebarSchedule.Entry(laid.MarkOf(c.Kind), laid.Spec.Diameter,
					c.Kind == 1 && laid.Spec.Pattern == "diamond" ? "Diamond stirrup" : "Stirrup",
					laid.Stations.Count, laid.BarLength(c), true,
					m.RelatingOf(e.Id, "IfcRelDefinesByType")?.Str("stirrupsPartition")?.Trim() ?? "")
				{ MarkText = StirrupText(m, RebarSettings.Of(m), e, laid.MarkOf(c.Kind), laid.Spec.Diameter) });
		}
	}

	/// <summary>The members that can carry stirrups: the beams and the columns.</summary>
	public static IEnumerable<Entity> Members(IModelView m)
		=> m.OfClass("IfcBeam").Concat(m.OfClass("IfcColumn"));

	/// <summary>The highest stirrup mark the beam and column types of a grouping bear; 0 when none.</summary>
	public static int HighestMark(IModelView m, string partition = "")
		=> m.OfClass("IfcBeamType").Concat(m.OfClass("IfcColumnType"))
			.Where(t => (t.Str("stirrupsPartition")?.Trim() ?? "") == partition)
			.Select(t => StirrupSpec.Of(t)).OfType<StirrupSpec>()
			.SelectMany(s => (s.InnerMarks ?? Array.Empty<int>()).Prepend(s.Mark))
			.DefaultIfEmpty(0).Max();
}
