using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;

namespace Zensaren.Rebar;

public static partial class TypeStirrups
{
	/// <summary>Sets the stirrups of a beam or a column type, in place; its members read them from
	/// the type. A set without marks takes the next free ones of its grouping, and a beam type's
	/// stirrups are always a single loop.</summary>
	public static void Set(ICommandContext ctx, JsonObject a)
	{
		var m = ctx.Model;
		var e = m.Get((string)a["id"] ?? "");
		if (e is not { Class: "IfcBeamType" or "IfcColumnType" }) throw new CommandException("Stirrups are set on a beam or a column type.");
		var spec = StirrupSpec.Of(e) ?? StirrupSpec.Default();
		// A type moved to another grouping starts its marks afresh.
		string partition = a.ContainsKey("partition") ? ((string)a["partition"]!)?.Trim() ?? "" : e.Str("stirrupsPartition")?.Trim() ?? "";
		// A move to another grouping with no mark given starts at mark 0 and with no inner marks,
		// so both are drawn afresh from the new grouping below.
		bool fresh = partition != (e.Str("stirrupsPartition")?.Trim() ?? "");
		bool on = a["enabled"] is JsonValue jv && jv.TryGetValue<bool>(out var on0) ? on0 : spec.Enabled;
		double dd = Json.Number(a["diameter"]) ?? spec.Diameter;
		// Lengths are in metres: the diameter must be from 0.004 to 0.020.
		if (dd < 0.004 || dd > 0.020) throw new CommandException("A stirrup is between 4 and 20 mm thick.");
		double cover = Json.Number(a["cover"]) ?? spec.Cover;
		if (cover < 0 || cover > 0.2) throw new CommandException("The cover is between 0 and 200 mm.");
		string laidMode = (string)a["mode"]! ?? spec.Mode;
		if (Array.IndexOf(StirrupSpec.Modes, laidMode) < 0) throw new CommandException("Stirrups are laid at one step (uniform) or in zones.");
		double step = Json.Number(a["step"]) ?? spec.Step;
		if (step < 0.01) throw new CommandException("The step is 10 mm at least.");
		var zones = spec.Zones;
		if (a["zones"] is JsonArray za)
		{
			zones = za.OfType<JsonObject>().Select(z => (
				share: Math.Max(0, Json.Number(z["share"]) ?? 0),
				step: Json.Number(z["step"]) ?? step)).ToList();
			if (zones.Count == 0 || zones.Any(z => z.Item2 < 0.01)) throw new CommandException("Each zone takes a share of the length and a step of 10 mm at least.");
			if (zones.Sum(z => z.Item1) <= 1e-9) throw new CommandException("The zones' shares are all zero: give one of them a share of the length.");
		}
		string pattern = (string)a["pattern"]! ?? spec.Pattern;
		if (Array.IndexOf(StirrupSpec.Patterns, pattern) < 0) throw new CommandException("A column's stirrups are the perimeter's alone (single), with a diamond, or with two inside (cross).");
		// A beam type always stores a single pattern whatever was sent, so it never gets inner
		// marks assigned.
		if (e.Class == "IfcBeamType") pattern = "single"; // a beam's stirrups are one loop
		int mark = (int)(Json.Number(a["mark"]) ?? (fresh ? 0 : spec.Mark));
		var inners = new List<int>(!fresh || a["mark"] is not null ? spec.InnerMarks ?? [] : []);
		if (on)
		{
			// New marks come after those the grouping already uses.
			int next = Rebars.NextMark(ctx.Model, partition, RebarMarks.PrefixOf(RebarSettings.Of(ctx.Model), "stirrup"));
			// next is taken once and then bumped, so the perimeter's mark and each inner mark come
			// out distinct.
			if (mark <= 0) mark = next++; // a set with no mark takes the next free one
			// Existing inner marks are kept; only the missing ones are filled, so a single pattern
			// adds none.
			int need = pattern switch { "diamond" => 1, "cross" => 2, _ => 0 };
			while (inners.Count < need) inners.Add(next++);
		}
		var label = a.ContainsKey("label") ? LabelStyle.Patch(spec.Label, a["label"]!) : spec.Label;
		var attrs = e.CloneAttrs();
		if (partition.Length > 0) attrs["stirrupsPartition"] = partition;
		else attrs.Remove("stirrupsPartition");
		attrs["stirrups"] = new StirrupSpec(on, dd, cover, laidMode, step, zones, mark, pattern, inners, label).ToJson();
		// The type is replaced as a whole with the new attributes; its members read the change
		// through the type.
		ctx.Replace(e.With(null, attrs, null));
	}
}
