using System;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Steel;

/// <summary>The handful of things the agent is allowed to say about one node of a steel work.</summary>
/// <remarks>
/// Which keys mean anything depends on the kind of node — an end plate takes its rows of bolts and its stiffeners, a base its fixity
/// and its anchors, a gable post its gap. It is an agent facing record, not a model of steelwork.
/// </remarks>
public sealed record NodeParams(double? Plate = null, double? Bolt = null, string? Grade = null,
    int? Rows = null, int? Cols = null,
    double? Edge = null, double? Pitch = null, double? Gauge = null,
    double? Extension = null,
    bool? Stiffeners = null,
    string? Base = null, string? Anchor = null, int? Anchors = null, double? AnchorLength = null,
    double? Grout = null, double? Gap = null)
{
    /// <summary>
    /// Only 13 arguments are passed; the remaining parameters take their null defaults, so every
    /// field is null.
    /// </summary>
    public static readonly NodeParams None = new(null, null, null, null, null, null, null, null, null, null, null, null, null);

    /// <summary>How a column meets its foundation.</summary>
    public static readonly string[] Bases = { "pinned", "fixed" };

    /// <summary>What an anchor looks like in the grout.</summary>
    public static readonly string[] AnchorKinds = { "straight", "hooked", "plate" };

    /// <summary>Common bolt grades.</summary>
    public static readonly string[] Grades = { "4.6", "5.6", "8.8", "10.9" };

    // ------------------------------------------------------------------------------------------------------------------------------
    // JSON — the command arguments, and a node's record of how it was connected
    // ------------------------------------------------------------------------------------------------------------------------------

    public JsonObject ToJson()
    {
        var o = new JsonObject();
        // Lengths are in metres, so six decimals keeps micrometres: 0.0123456789 is written as
        // 0.012346. An absent value writes no key at all, never a JSON null.
        void Put(string k, double? v) { if (v is { } x) o[k] = Math.Round(x, 6); }

        Put("plate", Plate); Put("bolt", Bolt);
        if (Grade is not null) o["grade"] = Grade;
        if (Rows is { } rw) o["rows"] = rw;
        if (Cols is { } cl) o["cols"] = cl;
        Put("edge", Edge); Put("pitch", Pitch); Put("gauge", Gauge);
        Put("extension", Extension);
        if (Stiffeners is { } st) o["stiffeners"] = st;
        if (Base is not null) o["base"] = Base;
        if (Anchor is not null) o["anchor"] = Anchor;
        if (Anchors is { } an) o["anchors"] = an;
        Put("anchorLength", AnchorLength);
        Put("grout", Grout); Put("gap", Gap);
        return o;
    }

    public static NodeParams From(JsonNode? n)
    {
        if (n is not JsonObject o) return None;
        // Matching is exact and case-sensitive. A value outside the list reads as null, the same
        // as if the key were absent.
        string Enum(string k, string[] allowed) => ((string?)o[k]) is { } s && Array.IndexOf(allowed, s) >= 0 ? s : null!;
        // Math.Round rounds halves to even, so 2.5 rows reads as 2 and 3.5 as 4.
        int? Int(JsonNode? x) => Json.Number(x) is { } v ? (int)Math.Round(v) : null;
        bool? Bool(JsonNode? x) => x is JsonValue j && j.TryGetValue<bool>(out var b) ? b : null;

        // A grade is trimmed and kept only at 1 to 20 characters; anything else reads as no grade.
        var grade = ((string?)o["grade"])?.Trim() is { Length: > 0 and <= 20 } g ? g : null;
        return new NodeParams(
            Json.Number(o["plate"]), Json.Number(o["bolt"]), grade,
            Int(o["rows"]), Int(o["cols"]),
            Json.Number(o["edge"]), Json.Number(o["pitch"]), Json.Number(o["gauge"]),
            Json.Number(o["extension"]),
            Bool(o["stiffeners"]),
            Enum("base", Bases), Enum("anchor", AnchorKinds), Int(o["anchors"]),
            Json.Number(o["anchorLength"]),
            Json.Number(o["grout"]), Json.Number(o["gap"]));
    }

    // Anything given here wins; the rest comes from under.
    public NodeParams Over(NodeParams under) => new(Plate ?? under.Plate, Bolt ?? under.Bolt, Grade ?? under.Grade,
        Rows ?? under.Rows, Cols ?? under.Cols, Edge ?? under.Edge, Pitch ?? under.Pitch, Gauge ?? under.Gauge,
        Extension ?? under.Extension, Stiffeners ?? under.Stiffeners,
        Base ?? under.Base, Anchor ?? under.Anchor, Anchors ?? under.Anchors, AnchorLength ?? under.AnchorLength,
        Grout ?? under.Grout, Gap ?? under.Gap);

    // ------------------------------------------------------------------------------------------------------------------------------
    // patching — edits a node that already has these
    //
    // A command's JSON says what is true: an argument that is absent says nothing, and null takes a legal value away.
    // A second patch of a node is the agent's way to say "still, but …", and it cannot tell what it did not say. So the
    // patch is read onto what the node said, and only what is said is taken away.
    // ------------------------------------------------------------------------------------------------------------------------------

    public static NodeParams Patch(NodeParams current, JsonObject patch)
    {
        static void CheckRange(double? v, double lo, double hi, string what)
        { if (v is { } x && !(x >= lo && x <= hi)) throw new CommandException(what); }

        // These are checked before merging because From turns an unknown grade, base or anchor
        // into null. Without these checks, a misspelt base would silently erase the node's
        // existing base instead of failing.
        if (patch["grade"] is JsonValue g && g.GetValue<string?>() is { } gs
            && (gs.Trim() is not { Length: > 0 and <= 20 }))
            throw new CommandException("A bolt's grade is a short name: 8.8, 10.9, A325…");
        if (patch["base"] is JsonValue b && b.GetValue<string?>() is { } bs && Array.IndexOf(Bases, bs) < 0)
            throw new CommandException("A column base is pinned or fixed.");
        if (patch["anchor"] is JsonValue a && a.GetValue<string?>() is { } ak && Array.IndexOf(AnchorKinds, ak) < 0)
            throw new CommandException("An anchor is straight, hooked or with an anchor plate.");

        // Merging through JSON means an absent key keeps the current value, a JSON null removes
        // it, and From then re-reads and re-filters the whole result. From ignores keys it does
        // not know.
        var merged = current.ToJson();
        foreach (var (k, v) in patch) if (v is null) merged.Remove(k); else merged[k] = v.DeepClone();
        var n = From(merged);

        // Ranges are checked on the merged result, not only on what the patch said. A value
        // already on the node that is out of range fails any later patch. The negated test also
        // rejects NaN, because every comparison with NaN is false. A plate of 0.004 m is 4 mm.
        CheckRange(n.Plate, 0.004, 0.12, "A plate is from 4 mm to 120 mm thick.");
        CheckRange(n.Bolt, 0.010, 0.040, "A bolt is from M10 to M39.");
        CheckRange(n.Edge, 0.012, 0.150, "An edge distance is from 12 mm to 150 mm.");
        CheckRange(n.Pitch, 0.025, 0.400, "Bolts stand from 25 mm to 400 mm apart.");
        CheckRange(n.Gauge, 0.030, 0.500, "The bolts' gauge is from 30 mm to 500 mm.");
        CheckRange(n.Extension, 0, 0.4, "An end plate stands at most 400 mm above its rafter.");
        CheckRange(n.AnchorLength, 0.1, 4, "An anchor goes from 0.1 m to 4 m into the concrete.");
        CheckRange(n.Grout, 0, 0.15, "The grout under a base plate is at most 150 mm.");
        CheckRange(n.Gap, 0, 0.2, "The gap over a gable post is at most 200 mm.");
        // Rows were rounded in From before this check, so 0.4 rows becomes 0 and is rejected.
        if (n.Rows is { } r && (r < 1 || r > 16)) throw new CommandException("An end plate has from 1 to 16 rows of bolts.");
        if (n.Cols is { } c && c is not (2 or 4)) throw new CommandException("An end plate has 2 or 4 bolts in a row.");
        if (n.Anchors is { } q && q is not (2 or 4 or 6 or 8)) throw new CommandException("A column base has 2, 4, 6 or 8 anchors.");
        return n;
    }
}
