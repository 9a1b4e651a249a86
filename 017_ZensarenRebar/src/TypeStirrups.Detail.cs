using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Rebar;

public static partial class TypeStirrups
{
	/// <summary>The stirrups as the view draws them: a hoop seen face-on as its bent bar, any other
	/// by its edges, each drawn once; and per member a label along its drawn span.</summary>
	public static IEnumerable<ViewMark> Marks(ViewContext c, RebarSettings st, List<LabelRequest> labels)
	{
		var m = c.Model;
		// A view that does not show rebar in 3D draws no stirrups.
		if (!Rebar3D.Shows(c, out double storey, out bool all)) yield break;
		// The stirrups' layer hidden in the view hides them all.
		var hidden = c.View.Attrs["hiddenLayers"] is JsonArray layers
			? layers.Select(x => (string)x).OfType<string>().ToHashSet() : [];
		// The layer name has to match the one every line and polyline below is drawn on, or hiding
		// the layer would miss them.
		if (hidden.Contains("Etrieri")) yield break;
		var storeyId = c.View.Str("storeyId");
		foreach (var e in Members(m))
		{
			if (Of(m, e) is not { } laid) continue;
			if (all)
			{ // only the members on the view's storey
				if (Spatial.StoreyOf(m, e.Id)?.Id != storeyId) continue;
			}
			double d = laid.Spec.Diameter;
			string color = st.ColorByDiameter ? RebarShapes.ColorOf(d) : "#000000";
			// The text height never falls below 0.25. Worked: a 10 mm bar at a scale of 50 gives
			// 0.2, so it is raised to 0.25.
			double text = Math.Max(0.25, d * 1000 / c.Scale); // the stirrup's own lettering: its diameter, not the beam grid's
			var mark = new ViewMark(e.Id + ":stirrups");
			var astSeen = new HashSet<(long, long, long, long)>(); // a hoop or edge seen once: repeats at the same spot are not drawn again
			bool drew = false;
			foreach (var s in laid.Stations)
				foreach (var loop in laid.LoopsAt(s))
				{
					var ast = loop.Corners.Select(c.Frame.Depth).ToList();
					// On a single storey, a hoop lying wholly below the cut plane or above the
					// storey's height is skipped; the 1e-6 slack keeps hoops lying exactly on a
					// boundary.
					if (!all && (ast.Max() < -1e-6 || ast.Min() > storey + 1e-6)) continue;
					var p = loop.Corners.Select(c.Map).ToArray();
					// A hoop counts as face-on only when all four drawn sides have length and it
					// encloses area; otherwise it is drawn by its edges.
					if (Enumerable.Range(0, 4).All(i => (p[(i + 1) % 4] - p[i]).Length > 1e-6) && Math.Abs(Polygon2.SignedArea(p)) > 1e-8)
					{
						// A hoop seen face-on is drawn as its bent bar: two legs from its lowest corner,
						// the corners bent and the two 135° hooks.
						int i0 = Enumerable.Range(0, 4).OrderBy(i => p[i].Y).ThenBy(i => p[i].X).First();
						var (q0, q1, q2) = (p[i0], p[(i0 + 1) % 4], p[(i0 + 3) % 4]);
						if (q1.X < q2.X) (q1, q2) = (q2, q1); // the corner further right leads
						// This key is built from the mapped corners, so two stations that project
						// onto the same spot are drawn once.
						var key = (Q(q0.X), Q(q0.Y), Q(q1.X), Q(q2.Y));
						if (!astSeen.Add(key)) continue; // a hoop already drawn at this spot
						var (ua, ub) = (q1 - q0, q2 - q0);
						double len0 = ua.Length, len1 = ub.Length;
						// len0 and len1 are non-zero here, because the face-on test already
						// requires every side to have length.
						var (u, v) = (ua * (1 / len0), ub * (1 / len1));
						mark.Polyline(RebarShapes.Chain(RebarShapes.Segments(new RebarSpec("stirrup",
							new Dictionary<string, double> { ["a"] = len0, ["b"] = len1 }, null, d, new Hook(135, laid.HookTail, true),
							new Hook(135, laid.HookTail, true), 0, false, false, laid.Radius))).Select(q => q0 + u * q.X + v * q.Y).ToList(), false, "Etrieri", text, color);
						// Snaps: the hoop's four corners.
						mark.Snaps.AddRange([q0, q1, q2, q1 + (q2 - q0)]);
						drew = true;
					}
					else
					{
						for (int i = 0; i < 4; i++)
						{ // a hoop seen edge-on or skewed: its edges as lines, each once
							var pa = p[i];
							var pb = p[(i + 1) % 4];
							if ((pb - pa).Length < 1e-6) continue;
							var pk = (Q(pa.X), Q(pa.Y), Q(pb.X), Q(pb.Y));
							// An edge is matched in either direction, so a shared edge walked the
							// other way round is not drawn twice.
							if (astSeen.Contains(pk) || astSeen.Contains((Q(pb.X), Q(pb.Y), Q(pa.X), Q(pa.Y)))) continue;
							astSeen.Add(pk);
							mark.Line(pa, pb, "Etrieri", text, color);
							drew = true;
						}
					}
				}
			// A member with nothing drawn yields no mark and no label.
			if (!drew) continue;
			// The label: count, diameter and step, strung along the member's drawn span.
			var p0 = c.Map(laid.Start);
			var p1 = c.Map(laid.Start + laid.Dir * laid.Length);
			// A label is given only when the drawn span is longer than four steps in drawing units
			// and at least one station exists.
			if ((p1 - p0).Length > 4 * laid.Spec.Step && laid.Stations.Count > 0)
			{
				var ls = LabelStyle.Resolve("stirrups", st, laid.Spec.Label);
				string t = ls.Text(new(laid.CountText, d, laid.StepText, laid.BarLength(laid.LoopsAt(laid.Stations[0])[0]), StirrupText(m, st, e, laid.Spec.Mark, d), st.Steel), st.Notation);
				var spans = mark.Lines.Select(x => (x.Item1, x.Item2)).ToList();
				var axis = new PathCurve(p0, p1, 0);
				// seen scales member lengths to drawing lengths, so stations taken from S0 land on
				// the drawn span.
				var seen = axis.Length / laid.Length;
				double across(Vec2 p) => Vec2.Dot(p - p0, axis.TangentAt(0).Perp);
				double AlongM(double x) => (x - laid.S0) * seen; // a station measured along the drawn span
				var segs = spans.SelectMany(x => new[] { x.Item1, x.Item2 }).Select(across).ToList();
				labels.Add(new(mark, e.Id, "stirrups", ls, t, laid.Spec.Mark, color, spans, [],
					(p1 - p0).Normalized(), RebarLabels.PlacedOn(c.View, e.Id, "stirrups"))
				{ MarkText = StirrupText(m, st, e, laid.Spec.Mark, d),
				  String = new(axis, laid.Stations.Select(AlongM).ToList(), segs.Min(), segs.Max()) });
			}
			yield return mark;
		}
	}

	/// <summary>A drawing coordinate rounded to five decimals, for the keys of what was drawn.</summary>
	internal static long Q(double x) => (long)Math.Round(x * 100000);
}
