using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Clash;

/// <summary>One clash result between two items. <see cref="Key"/> is the two item ids sorted.</summary>
/// <param name="Number">The tag; stable across re-runs.</param>
/// <param name="Key"><c>ItemIdA|ItemIdB</c> with the ids sorted ascending.</param>
/// <param name="At">World point of the clash; Vec3.Zero when the record left it unset.</param>
/// <param name="Status"><c>new</c> | <c>active</c> | <c>reviewed</c> | <c>approved</c> | <c>resolved</c>.</param>
/// <param name="Found">UTC stamp of the run that created the record.</param>
/// <param name="Seen">UTC stamp of the most recent run that found it still open.</param>
/// <param name="Resolved">First run that did not find it; null until then.</param>
/// <param name="AssignedTo">Optional, carried through untouched.</param>
/// <param name="Notes">Optional, carried through untouched.</param>
/// <param name="Remark">Optional, carried through untouched.</param>
public sealed record ClashRecord(
    int Number,
    string Key,
    string A,
    string B,
    Vec3 At,
    double Distance,
    bool Crossing,
    string Status,
    string Found,
    string Seen,
    string? Resolved = null,
    string? AssignedTo = null,
    string? Notes = null,
    string? Remark = null)
{
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["n"] = Number,
            ["key"] = Key,
            ["a"] = A,
            ["b"] = B,
            ["at"] = new JsonArray(Math.Round(At.X, 4), Math.Round(At.Y, 4), Math.Round(At.Z, 4)),
            ["d"] = Math.Round(Distance, 5),
            ["crossing"] = Crossing,
            ["status"] = Status,
            ["found"] = Found,
            ["seen"] = Seen,
        };
        // Optional fields are written only when set, and From reads an absent field back as null.
        if (Resolved != null) o["resolved"] = Resolved;
        if (AssignedTo != null) o["assignedTo"] = AssignedTo;
        if (Notes != null) o["notes"] = Notes;
        if (Remark != null) o["remark"] = Remark;
        return o;
    }

    public static ClashRecord? From(JsonNode? n)
    {
        // A record without a key or both item ids is dropped rather than read with defaults.
        if (n is not JsonObject o || (string?)o["key"] is not string key || (string?)o["a"] is not string a || (string?)o["b"] is not string b) return null;
        var at = o["at"] as JsonArray;
        // The point is used only if all three coordinates parse. Otherwise it falls back to the
        // origin, so a bad point never fails the whole record.
        var vec = at is { Count: 3 } && Json.Number(at[0]) is { } x && Json.Number(at[1]) is { } y && Json.Number(at[2]) is { } z
            ? new Vec3(x, y, z) : Vec3.Zero;
        return new ClashRecord(
            (int?)Json.Number(o["n"]) ?? 0, key, a, b, vec,
            Json.Number(o["d"]) ?? 0,
            o["crossing"] is JsonValue v && v.TryGetValue<bool>(out bool c) && c,
            (string?)o["status"] ?? "new", (string?)o["found"] ?? "", (string?)o["seen"] ?? "",
            (string?)o["resolved"], (string?)o["assignedTo"], (string?)o["notes"], (string?)o["remark"]);
    }
}
