/*
 * Checks a report request and builds the JSON body sent to the support desk, with a nested context
 * of version, address and user agent. An optional reply contact is checked against the
 * key-identifier rule of SupportMessages, and any invalid input raises a CommandException.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace Zensaren.Protocol;

/// <summary>
/// A report reaches the support desk as one JSON body: the application's name,
/// the kind, the author's words, a screenshot, and a short account of the
/// machine and of the window.
/// </summary>
public static class SupportReport
{
    public static JsonObject Body(JsonObject p, string version, string url, string userAgent)
    {
        // A missing kind counts as a bug, and only the three named kinds pass.
        var kind = (string?)p["kind"] ?? "bug";
        if (kind != "bug" && kind != "idea" && kind != "question")
            throw new Zensaren.Platform.CommandException("A report is a bug, an idea or a question.");
        var title = ((string?)p["title"])?.Trim();
        var description = ((string?)p["description"])?.Trim();
        // Trimming first means a title or description of only spaces is refused as empty.
        if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(description))
            throw new Zensaren.Platform.CommandException("A report needs a title and a description.");
        // Consent is true only for a JSON boolean true, and the errors node is cloned because a
        // JsonNode can have only one parent.
        return new JsonObject
        {
            ["app"] = "zensaren",
            ["kind"] = kind,
            ["title"] = title,
            ["description"] = description,
            ["expected"] = (string?)p["expected"],
            ["email"] = (string?)p["email"],
            ["consent"] = p["consent"] is JsonValue v && v.TryGetValue<bool>(out var c) && c,
            ["screenshot"] = (string?)p["screenshot"],
            ["website"] = (string?)p["website"] ?? "",
            ["contact"] = Contact(p["contact"]),
            ["context"] = new JsonObject
            {
                ["version"] = "zensaren-pro " + version,
                ["url"] = url,
                ["userAgent"] = userAgent,
                ["screen"] = (string?)p["screen"],
                ["errors"] = p["errors"]?.DeepClone() ?? new JsonArray()
            }
        };
    }

    static JsonObject? Contact(JsonNode? c)
    {
        // A contact that is absent or not an object gives null, but a contact object with a bad
        // key is refused.
        if (c is not JsonObject o) return null;
        var keyId = (string?)o["keyId"];
        if (keyId is null || !SupportMessages.IsKeyId(keyId))
            throw new Zensaren.Platform.CommandException("The reply key is not valid.");
        var nickname = ((string?)o["nickname"])?.Trim();
        // A blank nickname becomes null, and a longer one keeps only its first 40 characters.
        return new JsonObject
        {
            ["nickname"] = string.IsNullOrEmpty(nickname) ? null : nickname[..Math.Min(nickname.Length, 40)],
            ["keyId"] = keyId
        };
    }
}
