using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace Zensaren.Package.Remote;

/// <summary>
/// Who a commit or a tag is from — an identity claim and nothing more.
/// <c>Id</c> is <c>namespace:value</c>; <see cref="Key"/> is its form with the
/// colon replaced.
/// </summary>
public sealed record RemoteAuthor(string Id, string Name)
{
    /// <summary>Whether the id has the <c>namespace:value</c> form.</summary>
    public static bool ValidId(string id) => Grammar.IsMatch(id);

    /// <summary>
    /// Namespace is 1 to 16 chars, lowercase, starting with a letter; value is 1 to 128 of letters,
    /// digits, dot, underscore or dash, so it holds no colon. Anchored, so "gh:a b" fails.
    /// </summary>
    private static readonly Regex Grammar = new(
        "^[a-z][a-z0-9]{0,15}:[A-Za-z0-9._-]{1,128}$", RegexOptions.CultureInvariant);

    public JsonObject ToJson() => new() { ["id"] = Id, ["name"] = Name };

    /// <summary>
    /// Null when either field is absent or not a string; no grammar check here.
    /// </summary>
    public static RemoteAuthor? From(JsonNode? n) =>
        n is JsonObject o && (string?)o["id"] is { } id && (string?)o["name"] is { } name ? new RemoteAuthor(id, name) : null;

    /// <summary>The id with its colon replaced by a dash.</summary>
    public string Key => Id.Replace(':', '-');
}
