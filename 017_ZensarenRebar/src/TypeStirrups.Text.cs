using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Rebar;

public static partial class TypeStirrups
{
	/// <summary>The mark text of a member's stirrups, within its type's grouping.</summary>
	static string StirrupText(IModelView m, RebarSettings st, Entity member, int mark, double d)
		=> RebarMarks.StirrupText(st, mark,
			m.RelatingOf(member.Id, "IfcRelDefinesByType")?.Str("stirrupsPartition")?.Trim() ?? "", d);
}
