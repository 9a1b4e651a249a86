using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>What is dimensioned in a window's sash.</summary>
public sealed record JoinerySash(double Width, double Depth, double LeafThickness,
	double GlassThickness, string Glazing = null);

/// <summary>A glazing build-up: its panes, the cavities between them, and whether any pane was
/// written in the laminated form. A single pane is written without a cavity — a <c>12</c>, not a
/// <c>4-12-4</c>.</summary>
public sealed record GlazingBuildUp(IReadOnlyList<double> Panes, IReadOnlyList<double> Cavities, bool Laminated)
{
	/// <summary>The thickness of one interlayer in a laminated pane, in metres.</summary>
	public const double Interlayer = 0.00038;

	/// <summary>Every pane added up with every cavity.</summary>
	public double Thickness => Panes.Sum() + Cavities.Sum();

	/// <summary>Parse a build-up out of its written form. Entries alternate pane, cavity, pane — an odd
	/// count of at most nine, always one more pane than there are cavities. Anything else gives
	/// <c>null</c>. A pane written with two figures before the point and one after — <c>33.1</c> — is
	/// laminated: the two leaves in millimetres plus as many interlayers as the last figure says.
	/// Every other entry is read as millimetres, from more than 0 up to 60.</summary>
	public static GlazingBuildUp Parse(string text)
	{
		if (string.IsNullOrWhiteSpace(text)) return null;
		// Dashes, slashes and bars all separate entries. Empty pieces from doubled or trailing
		// separators are dropped before counting.
		var entries = text.Split(['-', '/', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		// An odd count keeps the pane, cavity, pane alternation with one more pane than cavities.
		// Nine entries allows at most five panes and four cavities.
		if (entries.Length is 0 or > 9 || entries.Length % 2 == 0) return null;

		var panes = new List<double>(); var cavities = new List<double>();
		var laminated = false;
		for (int i = 0; i < entries.Length; i++) {
			// A number in millimetres, optionally followed by a unit suffix.
			var separated = System.Text.RegularExpressions.Regex.Match(entries[i], @"^(\d+(?:[.,]\d+)?)\s*[A-Za-z]*$");
			if (!separated.Success) return null;

			// A decimal comma is accepted by turning it into a point before parsing with the
			// invariant culture.
			var figure = separated.Groups[1].Value.Replace(',', '.');
			double value;
			// Only pane positions (even indices) can be laminated. Any pane written with exactly
			// two digits, a point and one digit takes this path, not a plain decimal read.
			if (i % 2 == 0 && figure.Contains('.') && figure.Split('.') is [var whole, var hundredths] && whole.Length == 2 && hundredths.Length == 1) {
				// Both leaves' thicknesses plus the interlayers, in millimetres.
				value = whole[0] - '0' + (whole[1] - '0') + (hundredths[0] - '0') * Interlayer * 1000;
				laminated = true;
			} else if (!double.TryParse(figure, System.Globalization.CultureInfo.InvariantCulture, out value))
				return null;

			// The range check runs on millimetres before conversion to metres, so laminated totals
			// are held to the same 0 to 60 mm limit.
			if (value is <= 0 or > 60) return null;
			(i % 2 == 0 ? panes : cavities).Add(value / 1000);
		}
		return new GlazingBuildUp(panes, cavities, laminated);
	}
}

/// <summary>Where a frame sits in the wall: a reference in the wall's build-up, plus the distance from it.</summary>
public sealed record JoineryPosition(string From = "exterior", double Distance = 0)
{
	public static readonly string[] Froms = ["exterior", "core", "centre", "interior"];

	public static JoineryPosition From_(JsonNode node)
	{
		// Anything that is not a JSON object gives no position rather than an error.
		if (node is not JsonObject o) return null;
		var from = (string)o["from"] ?? "exterior";
		if (!Froms.Contains(from)) throw new CommandException($"„{from}” is not a reference for the frame's position ({string.Join(", ", Froms)}).");
		// A missing distance means the frame sits right on the reference.
		return new JoineryPosition(from, Json.Number(o["distance"]) ?? 0);
	}

	public JsonObject ToJson() => new() { ["from"] = From, ["distance"] = Distance };
}

/// <summary>A board's figures on the interior and on the exterior side.</summary>
public sealed record JoineryBoard(double Interior, double Exterior);

/// <summary>A door's or window's parts coloured apart — frame, glass, leaf.</summary>
public sealed record JoineryColors(string Frame, string Glass, string Leaf);

/// <summary>The materials of a door or window, by part: <c>frame</c>, <c>sash</c>, <c>glass</c>,
/// <c>leaf</c>, <c>board</c>, <c>hardware</c>.</summary>
public sealed record JoineryMaterials(string Frame = null, string Glass = null, string Leaf = null,
	string Hardware = null, string Board = null, string Sash = null)
{
	public static readonly string[] Parts = ["frame", "sash", "glass", "leaf", "board", "hardware"];

	/// <summary>Which material a role is dressed by: <c>muntin</c> reads as <c>sash</c>, which falls
	/// back to the frame, and <c>handle</c> reads as <c>hardware</c>. <c>null</c> for any other role.</summary>
	public string Of(string role) => role switch {
		"frame" => Frame,
		"sash" or "muntin" => Sash ?? Frame,
		"glass" => Glass, "leaf" => Leaf, "board" => Board,
		"handle" or "hardware" => Hardware,
		_ => null,
	};

	/// <summary>
	/// Passing a null name clears that part's material. An unknown part throws and leaves the
	/// record unchanged.
	/// </summary>
	public JoineryMaterials With(string part, string name) => part switch {
		"frame" => this with { Frame = name }, "sash" => this with { Sash = name },
		"glass" => this with { Glass = name }, "leaf" => this with { Leaf = name },
		"board" => this with { Board = name }, "hardware" => this with { Hardware = name },
		_ => throw new CommandException($"„{part}” is not a part of a door or window: {string.Join(", ", Parts)}."),
	};
}
