using Zensaren.Structure;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Analysis;

namespace Zensaren.Steel;

/// <summary>Gives the analysis what steel adds to it. A member is a frame between its two ends, a column
/// where it stands upright and a beam otherwise, with the section its type or itself gives. A hall's purlins
/// are what its roof is made of, so each hall with purlins adds a roof over its span and length. A node that
/// joins members links them; a column base supports its member's end, fixed or pinned as the node says.</summary>
public sealed class SteelAnalytical: IAnalyticalElements
{
	public void Contribute(IModelView m, AnalyticalContribution into)
	{
		foreach(Entity c in m.OfClass("ZensarenSteelMember"))
		{
			MemberAxis? a = MemberAxes.Of(m, c);

			if(a == null)
				into.LeftOut.Add(new LeftOut(c.Id, c.Name, c.Class, "no length"));
			else
			{
				Vec3                o = a.Frame.Item2;
				// Within about a thousandth of a radian of vertical counts as a column, so a plumb
				// member that is slightly off from rounding still becomes a column.
				bool                up = Math.Abs(a.U.Z) > 0.999999;
				Entity              type = m.RelatingOf(c.Id, "IfcRelDefinesByType");
				// Members of one type share a section keyed by the type's id; an untyped member
				// gets its own section keyed "member-" plus its id, so two untyped members never
				// share one.
				var                 pressed = new FrameSection(type?.Id ?? $"member-{c.Id}", type?.Name ?? a.Section.Label,
													Zensaren.Structure.StructureAnalytical.Shape(a.Section),
													type != null ? $"Member type „{type.Name}”, section {a.Section.Label}"
																 : $"Member „{c.Name}”, section {a.Section.Label}");
				// An explicit hallRole wins; otherwise a predefined type other than the generic
				// MEMBER serves as the role in lower case, and an empty one gives no role.
				string              role  = c.Str("hallRole") ?? (c.PredefinedType is { Length: > 0 } p && p != "MEMBER"
															? p.ToLowerInvariant() : null);

				into.Frames.Add(new AnalyticalFrame(
					SourceId: c.Id, Name: c.Name, IfcClass: "IfcMember", Kind: up ? "column" : "beam",
					Category: "members",
					Points: new[] { a.At(default, 0), a.At(default, a.Length) },
					DepthDir: o,
					Section: pressed, MaterialId: type?.Str("material"),
					StoreyId: Spatial.StoreyOf(m, c.Id)?.Id,
					Depth: a.Section.Depth, Width: a.Section.Width,
					Role: role, Mirrored: a.Flipped));
			}
		}

		foreach(Entity h in m.OfClass("ZensarenSteelHall"))
		{
			HallSpec   s    = Halls.SpecOf(h);
			// The roof runs from the outer face of one column row to the outer face of the other,
			// half a column depth beyond each gridline.
			double     hrz  = -s.Column.Depth / 2, hrn = s.Span + s.Column.Depth / 2;
			var        m2l  = Halls.Members(m, h.Id).Where(x => Halls.KindOfRole(s, x.Key) == "purlin");
			Dictionary<string, string> members = m2l.ToDictionary(x => x.Value.Id, _ => "purlin");

			// A hall without purlins adds no roof, since the roof is only as real as the purlins
			// carrying it.
			if(members.Count == 0)
				continue;

			// The storey's elevation sets the level; without a storey, the first purlin's level
			// stands in.
			double       level = Spatial.StoreyOf(m, h.Id)?.Num("elevation", 0) ?? MemberAxes.Level(m, m.Get(members.Keys.First()));
			double       near = -s.PurlinOverhang, far = s.Length + s.PurlinOverhang;
			// A mono-pitch roof is one surface; otherwise two surfaces meet at the apex line.
			IReadOnlyList<IReadOnlyList<Vec3>> surfaces = s.Mono
				? new[] { new[] { P(hrz, near), P(hrn, near), P(hrn, far), P(hrz, far) } }
				: new[] { new[] { P(hrz, near), P(s.ApexX, near), P(s.ApexX, far), P(hrz, far) },
						  new[] { P(s.ApexX, near), P(hrn, near), P(hrn, far), P(s.ApexX, far) } };
			into.Roofs.Add(new AnalyticalRoof(h.Id, surfaces) { Members = members, Name = h.Name, StoreyId = Spatial.StoreyOf(m, h.Id)?.Id });

			Vec3 P(double x, double y) => Halls.Plan(s, x, y) .At(level + s.Top(x));
		}

		foreach(Entity n in m.OfClass("ZensarenSteelNode"))
		{
			string kind = SteelNodes.KindOf(n);

			if(SteelNodes.SecondaryKinds.Contains(kind))
			{
				List<string> l = SteelNodes.MembersOf(n).Select(x => x.Id).Distinct().ToList();
				string who = $"{SteelNodes.Label(kind).ToLowerInvariant()} „{n.Name}”";

				// Every other member is linked to the first, a star rather than a chain, so n
				// distinct members give n - 1 links.
				for(int i = 1; i < l.Count; i++)
					into.Links.Add(new AnalyticalLink(l[0], l[i], who));

				// A fly node also ties its second and third members to each other.
				if(kind == "fly" && l.Count >= 3)
					into.Links.Add(new AnalyticalLink(l[1], l[2], who));
			}
			else if(kind == "base" && SteelNodes.MembersOf(n).FirstOrDefault() is { } b)
			{
				string how = SteelNodes.Spec(m, n).Base == "fixed" ? "fixed" : "pinned";
				string why = $"steel column base „{n.Name}”: {how}";

				into.Supports.Add(new AnalyticalSupport(n.Id, n.Name,
					how == "fixed" ? SupportSpec.Fixed(why) : SupportSpec.Pinned(why), MemberEnd: b.Id, AtStart: b.End != "end"));
			}
		}
	}
}
