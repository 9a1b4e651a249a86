using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Rebar;

/// <summary>The beam and column types own their stirrups. Every member of the type has them, and
/// editing the type edits them all. Every stirrup is one closed hoop with two 135° hooks.</summary>
public static partial class TypeStirrups
{
	/// <summary>The stirrup spec of an element's type. <c>null</c> when the element has no type.</summary>
	public static StirrupSpec? SpecOf(IModelView m, Entity e)
		=> m.RelatingOf(e.Id, "IfcRelDefinesByType") is { } t ? StirrupSpec.Of(t) : null;

	/// <summary>The stirrups laid in a beam or a column from its type's spec: the stations along the
	/// member and the hoops at each. <c>null</c> when the spec is missing or off, the section is not
	/// rectangular, or the cover leaves no room. <paramref name="services"/> reaches a column's built
	/// body.</summary>
	public static Laid? Of(IModelView m, Entity e, IServices services = null)
	{
		// A type with no stirrup spec and a spec with Enabled false both lay nothing.
		if (SpecOf(m, e) is not { Enabled: true } spec) return null;
		if (e.Class == "IfcBeam")
		{
			var (section, _) = Beams.Spec(m, e);
			if (section.Kind != "rectangle") return null;
			var axis = PathCurve.Of(e);
			if (axis.Length < 1e-6) return null;
			// Worked: a 0.30 × 0.50 section, 0.025 cover and an 8 mm bar give 0.30 − 0.05 − 0.008
			// = 0.242 by 0.442.
			var inside = Inside(section.Width, section.Depth, spec);
			double a = inside.A, depth = inside.B;
			// A cover and bar wider than the section leave a zero or negative side; such a hoop is
			// not laid at all.
			if (a <= 0 || depth <= 0) return null;
			double zc = Beams.Top(m, e) - section.Depth / 2; // the stirrups sit at the middle of the section's height
			var span = Beams.SpanOf(m, e);
			// An empty span has no pieces to lay stations in.
			if (span.Empty) return null;
			// Every contiguous piece of the span gets its own run of steps.
			var pieces = span.Pieces;
			var stations = new List<double>();
			// Each piece's stations are measured from its own start and shifted by p0, so the
			// stations stay in the axis's own distance and PointAt can take them directly.
			foreach (var (p0, p1) in pieces)
				stations.AddRange(Runs.Positions(p1 - p0, spec.Step, spec.RunZones(p1 - p0)).Select(s => p0 + s));
			var at = span.Start;
			var along = axis.TangentAt(span.S0);
			// Each station's hoop stands square to the axis at that point.
			return new Laid(e, spec, stations, s =>
			{
				var pos = axis.PointAt(s);
				var t = axis.TangentAt(s);
				// The hoop's width runs across the axis in plan; its height runs straight up, so
				// the loop stands upright whatever the beam's slope.
				var o = t.Perp * (a / 2);
				return new List<Loop> { new(
					[
						new Vec3(pos.X - o.X, pos.Y - o.Y, zc - depth / 2),
						new Vec3(pos.X + o.X, pos.Y + o.Y, zc - depth / 2),
						new Vec3(pos.X + o.X, pos.Y + o.Y, zc + depth / 2),
						new Vec3(pos.X - o.X, pos.Y - o.Y, zc + depth / 2),
					], a, depth, 0) };
			},
				new Vec3(at.X, at.Y, zc), new Vec3(along.X, along.Y, 0), span.S1 - span.S0, a, depth,
				S0: span.S0, Piece: pieces.Count > 0 ? pieces[0].Item2 - pieces[0].Item1 : null)
			{ HookTail = Tail(m, spec), Radius = RebarRuleSection.BendRadius(m, spec.Diameter) };
		}
		if (e.Class == "IfcColumn")
		{
			var built = Columns.Built(m, e, services);
			var section = built.Section;
			double height = built.Height;
			if (section.Kind != "rectangle" || height <= 1e-6) return null;
			var dims = Inside(section.Width, section.Depth, spec);
			double a = dims.A, depth = dims.B;
			if (a <= 0 || depth <= 0) return null;
			// The hoops turn with the column's rotation in plan.
			var at = Args.PointOf(e.Attrs["at"]);
			double baseZ = built.Base; // a ruled column's stirrups run its full height
			// The rotation attribute is in degrees; ux and uy are the section's width and depth
			// directions turned by it in plan.
			double rotation = e.Num("rotation", 0) * Math.PI / 180;
			var ux = new Vec2(Math.Cos(rotation), Math.Sin(rotation));
			var uy = new Vec2(-Math.Sin(rotation), Math.Cos(rotation));
			var stations = Runs.Positions(height, spec.Step, spec.RunZones(height));
			var bars = ColumnBars.SpecOf(m, e);
			// With no enabled column bars a 16 mm bar stands in for the inner loops' width.
			double db = bars is { Enabled: true } ? bars.Diameter : 0.016;
			// Worked: 16 mm bars and 8 mm hoops give 0.016 + 0.016 + 0.004 = 0.036 between an
			// inner loop's long sides.
			double inner = db + 2 * spec.Diameter + 0.004; // the cross's inner loops: a bar, both hoops and a little play wide
			return new Laid(e, spec, stations, s =>
			{
				double z = baseZ + s;
				Vec3[] Hoop(double w, double h)
				{
					var dw = ux * (w / 2);
					var dh = uy * (h / 2);
					return
					[
						(at - dw - dh).At(z), (at + dw - dh).At(z),
						(at + dw + dh).At(z), (at - dw + dh).At(z),
					];
				}
				// The perimeter is always the first loop at a station, with Kind 0; the schedule
				// and the label take its bar length from this first entry.
				var loops = new List<Loop> { new(Hoop(a, depth), a, depth, 0) };
				switch (spec.Pattern)
				{
					case "diamond":
						// The diamond: a loop through the midpoints of the perimeter's sides.
						var h = ux * (a / 2);
						var v = uy * (depth / 2);
						// Each side of the diamond joins two adjacent midpoints, so it is half the
						// perimeter's diagonal. Worked: 0.3 × 0.4 gives a 0.5 diagonal and 0.25
						// sides.
						double half = Math.Sqrt(a * a + depth * depth) / 2;
						loops.Add(new(
						[
							(at - h).At(z), (at - v).At(z), (at + h).At(z), (at + v).At(z),
						], half, half, 1));
						break;
					case "cross":
						// The cross: two inner loops inside the perimeter, one along each axis.
						loops.Add(new(Hoop(a, inner), a, inner, 1));
						loops.Add(new(Hoop(inner, depth), inner, depth, 2));
						break;
				}
				return loops;
			},
				at.At(baseZ), Vec3.UnitZ, height, a, depth)
			{ HookTail = Tail(m, spec), Radius = RebarRuleSection.BendRadius(m, spec.Diameter) };
		}
		// Only beams and columns carry stirrups; any other class has none.
		return null;
	}

	/// <summary>The length of a 135° hook of the spec's diameter.</summary>
	static double Tail(IModelView m, StirrupSpec s) => RebarRuleSection.HookLength(m, s.Diameter, 135);

	/// <summary>One closed hoop by its four corners.
	/// <paramref name="A"/>, <paramref name="B"/> its sides, which size the bar.</summary>
	public sealed record Loop(Vec3[] Corners, double A, double B, int Kind); // Kind: 0 the perimeter, 1 the diamond or a cross's across loop, 2 a cross's along loop

	/// <summary>The sides of a hoop's centre line in a <paramref name="width"/> × <paramref name="depth"/>
	/// section: the cover off both sides and half the bar on each.</summary>
	static (double A, double B) Inside(double width, double depth, StirrupSpec s)
		=> (width - 2 * s.Cover - s.Diameter, depth - 2 * s.Cover - s.Diameter);

	/// <summary>A set of stirrups laid out in a member: the stations along it, the hoops at each
	/// station, and the member's run from <see cref="Start"/> along <see cref="Dir"/>.</summary>
	public sealed record Laid(Entity Element, StirrupSpec Spec, List<double> Stations,
		Func<double, List<Loop>> LoopsAt,
		Vec3 Start, Vec3 Dir, double Length, double A, double B, double S0 = 0, double? Piece = null)
	{
		/// <summary>The tail of a 135° hook, which the bar length pays for twice.</summary>
		public double HookTail { get; init; } = RebarShapes.HookLength(Spec.Diameter, 135);
		/// <summary>
		/// These defaults apply only when the creator sets nothing; both Of branches replace them
		/// with the model's rule section values.
		/// </summary>
		public double Radius { get; init; } = RebarShapes.BendRadius(Spec.Diameter);

		/// <summary>The bar a stirrup is: the loop's perimeter plus both hooks.</summary>
		public double BarLength(Loop l) => 2 * (l.A + l.B) + 2 * HookTail;

		/// <summary>The spacing the laying runs at, spelled out: the uniform step or the zones'.</summary>
		public string StepText => Runs.StepText(Piece ?? Length, Spec.Step, Spec.RunZones(Piece ?? Length));

		/// <summary>The number of stirrups placed: the loops per station times the stations.</summary>
		public string CountText => Spec.LoopsPerStation > 1
			? $"{Spec.LoopsPerStation}×{Stations.Count}"
			: Stations.Count.ToString(CultureInfo.InvariantCulture);

		/// <summary>The amount: "<c>count</c>⌀<c>diameter</c>/<c>step</c>".</summary>
		public string Label => CountText + RebarShapes.Dia(Spec.Diameter) + "/" + StepText;

		/// <summary>The mark of a kind of loop: 0 the perimeter's, 1 and 2 the diamond's or the
		/// cross's inner loops'. <c>0</c> when there is no mark for that kind.</summary>
		public int MarkOf(int kind) => kind == 0 ? Spec.Mark : Spec.InnerMarks is { } m && kind - 1 < m.Count ? m[kind - 1] : 0;
	}
}
