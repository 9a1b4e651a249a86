using System.Text.Json.Nodes;
using Vec2 = Zensaren.Geometry.Vec2;
using Jn = Zensaren.Model.Json;

namespace Zensaren.Drawing.Views;

/// One line to hide, show, restyle, or add, keyed by its element and its
/// endpoints [A]..[B].
public sealed record LineEdit(string Id, string Element, Vec2 A, Vec2 B, string Action, LineStyleSpec? Style = null)
{
	// The values [Action] may take.
	public static readonly string[] Actions = ["hide", "show", "style", "add"];

	public JsonObject ToJson()
	{
		JsonObject o = new() {
			["id"] = Id, ["element"] = Element,
			["a"] = new JsonArray(A.X, A.Y), ["b"] = new JsonArray(B.X, B.Y), ["action"] = Action,
		};
		// An empty style is left out.
		if (Style is { Empty: false } s) {
			o["style"] = new JsonObject { ["pen"] = s.Pen, ["color"] = s.Color, ["pattern"] = s.Pattern };
		}

		return o;
	}

	/// <summary>
	/// A number that is missing or unreadable becomes 0. Only an array shorter than two yields
	/// null.
	/// </summary>
	internal static Vec2? Pt(JsonNode? x) => x is JsonArray a && a.Count >= 2
		? new Vec2(Jn.Number(a[0]) ?? 0, Jn.Number(a[1]) ?? 0)
		: null;

	/// <summary>
	/// Returns null when element or action is missing, when action is not one of Actions, or when
	/// either endpoint is missing. A missing id becomes an empty string.
	/// </summary>
	public static LineEdit? From(JsonNode? n)
	{
		if (n is not JsonObject o ||
			(string?)o["element"] is not { } element ||
			(string?)o["action"] is not { } action || !Actions.Contains(action)) {
			return null;
		}

		if (Pt(o["a"]) is not { } a || Pt(o["b"]) is not { } b) {
			return null;
		}

		return new LineEdit((string?)o["id"] ?? "", element, a, b, action,
			LineStyleSpec.From(o["style"]));
	}
}
