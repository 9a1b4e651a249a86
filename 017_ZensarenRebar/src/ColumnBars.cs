using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Rebar;

/// <summary>The column types own their longitudinal bars: <see cref="ColumnBarsSpec.PerFace"/> on each
/// face of a rectangular section, inside the cover and the stirrups, up the column's height and ending
/// at its top as the spec's <see cref="ColumnBarsSpec.Top"/> says. Editing the type edits them all.</summary>
public static class ColumnBars
{
	/// <summary>The bar spec of a column's type. <c>null</c> when the column has no type or the type no bars.</summary>
	public static ColumnBarsSpec? SpecOf(IModelView m, Entity e)
		=> m.RelatingOf(e.Id, "IfcRelDefinesByType") is { } t ? ColumnBarsSpec.Of(t) : null;

	/// <summary>The grouping a column's bars are marked in: its type's.</summary>
	static string Partition(IModelView m, Entity e)
		=> m.RelatingOf(e.Id, "IfcRelDefinesByType")?.Str(Rebars.ColumnBarsPartitionKey)?.Trim() ?? "";

	/// <summary>Every column's plan point and base level, found once, so that a column can tell
	/// whether another stands on it.</summary>
	public sealed class Bases
	{
		readonly List<(string Id, Vec2 At, double Z)> all;

		public Bases(IModelView m)
			=> all = [.. m.OfClass("IfcColumn").Select(c => (c.Id, Args.PointOf(c.Attrs["at"]), Columns.Built(m, c, null).Base))];

		/// <summary>Whether a column other than <paramref name="id"/> starts at <paramref name="top"/>
		/// with its point within <paramref name="reach"/> of <paramref name="at"/>.</summary>
		public bool Above(string id, Vec2 at, double top, double reach)
			=> all.Any(x => x.Id != id && Math.Abs(x.Z - top) < 1e-3 && (x.At - at).Length <= reach);
	}

	/// <summary>A column's bars laid out: each bar's points from its foot up, and one bar's length.</summary>
	public sealed record Laid(Entity Element, ColumnBarsSpec Spec, List<Vec3[]> Bars, double Length, bool Hooked);

	/// <summary>The bars laid in a column from its type's spec. <c>null</c> when the spec is missing or
	/// off, the element is no column, the section is not rectangular, or the cover leaves no room.
	/// <paramref name="services"/> reaches the column's built body.</summary>
	public static Laid? Of(IModelView m, Entity e, Bases bases, IServices? services = null)
	{
		if (e.Class != "IfcColumn" || SpecOf(m, e) is not { Enabled: true } spec) return null;
		var built = Columns.Built(m, e, services);
		var section = built.Section;
		if (section.Kind != "rectangle" || built.Height <= 1e-6) return null;
		// The bars stand inside the stirrups: the cover, the stirrup and half the bar off each face.
		var hoops = TypeStirrups.SpecOf(m, e);
		double inset = (hoops?.Cover ?? 0.025) + (hoops is { Enabled: true } ? hoops.Diameter : 0) + spec.Diameter / 2;
		double a = section.Width / 2 - inset, b = section.Depth / 2 - inset;
		if (a <= 0 || b <= 0) return null;
		var at = Args.PointOf(e.Attrs["at"]);
		double rotation = e.Num("rotation", 0) * Math.PI / 180;
		var ux = new Vec2(Math.Cos(rotation), Math.Sin(rotation));
		var uy = new Vec2(-Math.Sin(rotation), Math.Cos(rotation));
		// Both ends take every bar of the face; the sides take the ones between the corners.
		var xs = Rebar3D.Spread(spec.PerFace, -a, a);
		var ys = Rebar3D.Spread(spec.PerFace, -b, b);
		var plan = xs.SelectMany(x => new[] { at + ux * x + uy * -b, at + ux * x + uy * b })
			.Concat(ys.Skip(1).Take(ys.Count - 2).SelectMany(y => new[] { at + ux * -a + uy * y, at + ux * a + uy * y }))
			.ToList();
		double z0 = built.Base, top = built.Base + built.Height;
		// "auto" runs the bars on as starters where a column stands on this one, else hooks them in.
		bool starter = spec.Top == "starter"
			|| spec.Top == "auto" && bases.Above(e.Id, at, top, Math.Max(section.Width, section.Depth) / 2);
		double cover = hoops?.Cover ?? 0.025;
		double hook = starter ? 0 : RebarRuleSection.HookLength(m, spec.Diameter, 90);
		double z1 = starter ? top + spec.Lap : top - cover - spec.Diameter / 2;
		var bars = plan.Select(p =>
		{
			if (starter) return new[] { p.At(z0), p.At(z1) };
			// A hook turns in towards the column's middle.
			var inward = (at - p).Normalized();
			return new[] { p.At(z0), p.At(z1), (p + inward * hook).At(z1) };
		}).ToList();
		return new Laid(e, spec, bars, z1 - z0 + hook, !starter);
	}

	/// <summary>The schedule rows of every column's bars: one a column.</summary>
	public static IEnumerable<RebarSchedule.Entry> Entries(IModelView m)
		=> Owned(m).Select(x => x.Entry);

	/// <summary>The schedule rows with the column each belongs to.</summary>
	public static IEnumerable<(Entity Element, RebarSchedule.Entry Entry)> Owned(IModelView m)
	{
		var bases = new Bases(m);
		var st = RebarSettings.Of(m);
		foreach (var e in m.OfClass("IfcColumn"))
		{
			if (Of(m, e, bases) is not { } laid) continue;
			string partition = Partition(m, e), shape = laid.Hooked ? "L" : "straight";
			yield return (e, new RebarSchedule.Entry(laid.Spec.Mark, laid.Spec.Diameter, RebarShapes.Def(shape).Label,
				laid.Bars.Count, laid.Length, true, partition)
			{ MarkText = RebarMarks.ColumnBarsText(st, laid.Spec.Mark, partition, laid.Spec.Diameter) });
		}
	}

	/// <summary>The highest column bars mark the column types of a grouping bear; 0 when none.</summary>
	public static int HighestMark(IModelView m, string partition = "")
		=> m.OfClass("IfcColumnType")
			.Where(t => (t.Str(Rebars.ColumnBarsPartitionKey)?.Trim() ?? "") == partition)
			.Select(ColumnBarsSpec.Of).OfType<ColumnBarsSpec>()
			.Select(s => s.Mark).DefaultIfEmpty(0).Max();

	/// <summary>Sets the bars of a column type, in place; its columns read them from the type. A set
	/// without a mark takes the next free one of its grouping.</summary>
	public static void Set(ICommandContext ctx, JsonObject a)
	{
		var t = ctx.Model.Get((string?)a["id"] ?? "");
		if (t is not { Class: "IfcColumnType" }) throw new CommandException("Column bars are set on a column type.");
		var spec = ColumnBarsSpec.Of(t) ?? ColumnBarsSpec.Default();
		string old = t.Str(Rebars.ColumnBarsPartitionKey)?.Trim() ?? "";
		string partition = a.ContainsKey("partition") ? ((string?)a["partition"])?.Trim() ?? "" : old;
		bool on = a["enabled"] is JsonValue jv && jv.TryGetValue<bool>(out var on0) ? on0 : spec.Enabled;
		int perFace = (int)(Json.Number(a["perFace"]) ?? spec.PerFace);
		if (perFace < 2) throw new CommandException("A face holds two bars at least.");
		double d = Json.Number(a["diameter"]) ?? spec.Diameter;
		// Lengths are in metres: the diameter must be from 0.008 to 0.040.
		if (d < 0.008 || d > 0.040) throw new CommandException("A column bar is between 8 and 40 mm thick.");
		double lap = Json.Number(a["lap"]) ?? spec.Lap;
		if (lap < 0) throw new CommandException("The lap is not negative.");
		string top = (string?)a["top"] ?? spec.Top;
		if (Array.IndexOf(ColumnBarsSpec.Tops, top) < 0) throw new CommandException("Column bars end as the rules say (auto), as starters or with hooks.");
		// A type moved to another grouping with no mark given takes a fresh one there.
		int mark = (int)(Json.Number(a["mark"]) ?? (partition != old ? 0 : spec.Mark));
		if (on && mark <= 0)
			mark = Rebars.NextMark(ctx.Model, partition, RebarMarks.PrefixOf(RebarSettings.Of(ctx.Model), "straight"));
		var label = a.ContainsKey("label") ? LabelStyle.Patch(spec.Label, a["label"]!) : spec.Label;
		var attrs = t.CloneAttrs();
		if (partition.Length > 0) attrs[Rebars.ColumnBarsPartitionKey] = partition;
		else attrs.Remove(Rebars.ColumnBarsPartitionKey);
		attrs[ColumnBarsSpec.Key] = new ColumnBarsSpec(on, perFace, d, lap, mark, label, top).ToJson();
		ctx.Replace(t.With(null, attrs, null));
	}

	/// <summary>The columns' bars as the view sees them, each column one mark with its label: a bar
	/// seen end-on a dot, one seen along its length a line.</summary>
	public static IEnumerable<ViewMark> Marks(ViewContext c, RebarSettings st, List<LabelRequest> labels)
	{
		var m = c.Model;
		if (!Rebar3D.Shows(c, out var limit, out var plan)) yield break;
		if (c.View.Attrs["hiddenLayers"] is JsonArray hidden && hidden.Any(x => (string?)x == RebarShapes.LongitudinalLayer)) yield break;
		var storey = c.View.Str("storeyId");
		var bases = new Bases(m);
		foreach (var e in m.OfClass("IfcColumn"))
		{
			// A plan shows the columns of its own storey.
			if (plan && Spatial.StoreyOf(m, e.Id)?.Id != storey) continue;
			if (Of(m, e, bases, c.Services) is not { } laid) continue;
			var (dots, lines) = Rebar3D.Project(c, laid.Bars, limit, plan);
			if (dots.Count == 0 && lines.Count == 0) continue;
			double d = laid.Spec.Diameter;
			var mk = new ViewMark(e.Id + ":columnBars");
			var color = Rebar3D.Draw(mk, c, st, dots, lines, d, RebarShapes.LongitudinalLayer);
			var style = LabelStyle.Resolve("columnBars", st, laid.Spec.Label);
			var markText = RebarMarks.ColumnBarsText(st, laid.Spec.Mark, Partition(m, e), d);
			var text = style.Text(new LabelFacts(laid.Bars.Count.ToString(CultureInfo.InvariantCulture), d, null,
				laid.Length, markText, st.Steel), st.Notation);
			labels.Add(new(mk, e.Id, "columnBars", style, text, laid.Spec.Mark, color, lines, dots,
				RebarLabels.AlongOf(lines), RebarLabels.PlacedOn(c.View, e.Id, "columnBars")) { MarkText = markText });
			yield return mk;
		}
	}
}
