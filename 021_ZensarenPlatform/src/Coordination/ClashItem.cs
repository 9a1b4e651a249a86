/*
 * Turns a clash record into a JSON object and back. ToJson writes the fixed fields with numbers
 * rounded to four places, adds optional fields only when they are set, and adds names and classes
 * when a model view is passed. From reads that shape back, supplying defaults for anything
 * missing.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform.Coordination;

/// <summary>One item on the clash report: an MEP element meeting its host,
/// with a stable <see cref="Key"/>, its number, the opening and void it
/// concerns and a <see cref="State"/> ("open" unless resolved), plus the
/// optional comment, hold and resolution details.</summary>
public sealed record ClashItem(
    int Number, string Key, string Kind, string MepId, string HostId, string Mark,
    string OpeningId, string VoidKey, double By, Vec3 Centre, string Message,
    string State, string Comment = null, string Held = null, string FixedBy = null,
    string ResolvedAt = null)
{
    /// <summary>
    /// By and each centre coordinate are rounded to four decimals, so 1.234567 is written as 1.2346
    /// and a read-back value can differ slightly from the original.
    /// </summary>
    public JsonObject ToJson(IModelView m = null)
    {
        var o = new JsonObject
        {
            ["n"] = Number, ["key"] = Key, ["kind"] = Kind,
            ["mepId"] = MepId, ["hostId"] = HostId, ["mark"] = Mark,
            ["openingId"] = OpeningId, ["voidKey"] = VoidKey,
            ["by"] = Math.Round(By, 4),
            ["centre"] = new JsonArray(Math.Round(Centre.X, 4), Math.Round(Centre.Y, 4), Math.Round(Centre.Z, 4)),
            ["message"] = Message, ["state"] = State
        };
        // Null optional fields are left out rather than written as null; From then reads the
        // absent keys back as null.
        if (Comment != null) o["comment"] = Comment;
        if (Held != null) o["held"] = Held;
        if (FixedBy != null) o["fixedBy"] = FixedBy;
        if (ResolvedAt != null) o["resolvedAt"] = ResolvedAt;
        if (m != null)
        {
            // With no MepId, mep and mepClass are written as null without a lookup; an id the view
            // cannot resolve also yields null.
            o["mep"] = MepId != null ? m.Get(MepId)?.Name : null; o["mepClass"] = MepId != null ? m.Get(MepId)?.Class : null;
            o["host"] = m.Get(HostId)?.Name; o["hostClass"] = m.Get(HostId)?.Class;
        }
        return o;
    }

    public static ClashItem From(JsonNode n)
    {
        // Anything that is not an object, or that lacks a key or a hostId, gives null instead of
        // an item.
        if (n is not JsonObject o || (string)o["key"] is not { } key || (string)o["hostId"] is not { } hostId)
            return null;
        var c = o["centre"] as JsonArray;
        // A centre is used only when it has exactly three entries; otherwise the origin is used,
        // and any entry read as null becomes 0.
        var centre = c != null && c.Count == 3
            ? new Vec3(Zensaren.Model.Json.Number(c[0]) ?? 0d, Zensaren.Model.Json.Number(c[1]) ?? 0d, Zensaren.Model.Json.Number(c[2]) ?? 0d)
            : new Vec3(0, 0, 0);
        // The cast truncates n, so 3.7 becomes 3. A missing kind becomes "missing", a missing
        // message becomes empty, and a missing state becomes "open".
        return new ClashItem((int)(Zensaren.Model.Json.Number(o["n"]) ?? 0), key, (string)o["kind"] ?? "missing",
            (string)o["mepId"], hostId, (string)o["mark"], (string)o["openingId"],
            (string)o["voidKey"], Zensaren.Model.Json.Number(o["by"]) ?? 0d, centre,
            (string)o["message"] ?? "", (string)o["state"] ?? "open", (string)o["comment"],
            (string)o["held"], (string)o["fixedBy"], (string)o["resolvedAt"]);
    }
}
