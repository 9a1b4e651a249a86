/*
 * Turns a JSON command object into an immutable set of mesh-export options. It checks the format
 * and origin against fixed lists and throws a CommandException for anything else. Other fields are
 * optional: a wrong JSON type falls back to the default, and empty strings, sets or plane lists
 * become null. PlanesOf keeps only the clip planes that are well formed.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.PointClouds;
using Zensaren.Platform;

namespace Zensaren.Mesh;

public sealed record MeshExportOptions(string Format = "glb", string? ViewId = null, string? Phase = null,
	bool Edges = false, string Origin = "base", IReadOnlySet<string>? Hidden = null,
	IReadOnlyList<ClipPlane>? Planes = null, bool Caps = true, string? Layers = null, bool Voids = false, bool PointClouds = false) {
	public static readonly string[] Formats = ["glb", "gltf", "usdz", "usda", "dae", "obj", "frag", "bos"];
	public static readonly string[] Origins = ["base", "internal", "survey"];

	public static MeshExportOptions From(JsonObject p) {
		string format = ((string?)p["format"] ?? "glb").ToLowerInvariant();
		if (!Formats.Contains(format)) throw new CommandException($"„{format}” is not a 3D format: {string.Join(", ", Formats)}.");
		// Unlike format, origin is not lower-cased, so "Base" is rejected.
		string origin = (string?)p["origin"] ?? "base";
		if (!Origins.Contains(origin)) throw new CommandException($"„{origin}” is not base, internal or survey.");
		// Entries that are not strings are dropped, so ["a", 3] gives {"a"}.
		HashSet<string>? hidden = (p["hidden"] as JsonArray)?.Select(x => (x as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null)
			.OfType<string>().ToHashSet();
		return new MeshExportOptions(format, (string?)p["viewId"] is { Length: > 0 } v ? v : null,
			(string?)p["phase"] is { Length: > 0 } ph ? ph : null,
			(p["edges"] as JsonValue)?.TryGetValue<bool>(out var ed) == true && ed, origin,
			hidden is { Count: > 0 } ? hidden : null,
			PlanesOf(p["planes"]) is { Count: > 0 } pl ? pl : null,
			(p["caps"] as JsonValue)?.TryGetValue<bool>(out var caps) != true || caps,
			p["layers"] is { } la ? ViewStyles.LayersOf(la) : null,
			(p["voids"] as JsonValue)?.TryGetValue<bool>(out var vd) == true && vd,
			(p["pointClouds"] as JsonValue)?.TryGetValue<bool>(out var pc) == true && pc);
	}

	/// <summary>„planes”: [{ normal: [x,y,z], constant: n }], Zensaren Z-up, at most twelve.</summary>
	public static List<ClipPlane> PlanesOf(JsonNode? n) {
		var list = new List<ClipPlane>();
		if (n is not JsonArray a) return list;
		foreach (var item in a) {
			// After twelve planes the loop keeps going but adds nothing more, so extra entries are
			// ignored.
			if (list.Count == 12 || item is not JsonObject o) continue;
			if (o["normal"] is not JsonArray nm || nm.Count != 3) continue;
			if (Json.Number(o["constant"]) is not { } constant || !double.IsFinite(constant)) continue;
			if (Json.Number(nm[0]) is not { } x || Json.Number(nm[1]) is not { } y || Json.Number(nm[2]) is not { } z) continue;
			var normal = new Vec3(x, y, z);
			// The normal is not normalized, so [0,0,2] is stored as it is, while [0,0,0] or a
			// non-finite length is skipped.
			if (double.IsFinite(normal.Length) && normal.Length > 1e-12) list.Add(new ClipPlane(normal, constant));
		}
		return list;
	}

	/// <summary>OBJ travels as a zip; everything else keeps its own extension.</summary>
	public string Extension => Format == "obj" ? "zip" : Format;
}
