using System.Text.Json.Nodes;

using Zensaren.Model;

namespace Zensaren.Platform.Cde;

/// <summary>One exported sheet document: <c>kind</c> is "pdf", "idml", or "svg";
/// <c>sheetId</c> is present only for sheet documents (the combined view has none).
/// <c>sha256</c> and <c>size</c> record the exact bytes issued.</summary>
public sealed record IssuedFile(
    string Name,
    string Kind,
    string SheetId,
    string Sha256,
    long Size,
    string DrawingHash = null,
    bool Stored = false,
    string DocumentId = null,
    string ReferenceId = null)
{
    public JsonObject ToJson()
    {
        var node = new JsonObject { ["name"] = Name, ["kind"] = Kind, ["sha256"] = Sha256, ["size"] = Size };
        // Optional fields are written only when set, so absent keys read back as null or false.
        if (SheetId != null) node["sheetId"] = SheetId;
        if (DrawingHash != null) node["drawingHash"] = DrawingHash;
        if (Stored) node["stored"] = true;
        if (DocumentId != null) node["documentId"] = DocumentId;
        if (ReferenceId != null) node["referenceId"] = ReferenceId;
        return node;
    }

    public static IssuedFile? From(JsonNode? n)
    {
        // Returns null unless the value is an object with a string "name"; a missing, null or
        // non-string name drops the entry. Missing "kind" and "sha256" become empty strings, an
        // absent "size" becomes 0, and "stored" counts as true only for a JSON boolean true.
        if (n is not JsonObject o || o["name"] is not JsonNode nameNode || (string)nameNode is not string name) return null;
        return new IssuedFile(
            name,
            (string)o["kind"] ?? "",
            (string)o["sheetId"],
            (string)o["sha256"] ?? "",
            (long)Json.Number(o["size"]).GetValueOrDefault(),
            (string)o["drawingHash"],
            o["stored"] is JsonValue s && s.TryGetValue<bool>(out var b) && b,
            (string)o["documentId"],
            (string)o["referenceId"]);
    }
}
