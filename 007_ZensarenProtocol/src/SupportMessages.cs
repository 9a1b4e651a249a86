using System.Text.Json.Nodes;
using Zensaren.Platform;

namespace Zensaren.Protocol;

/// <summary>Messages between the author of a report and the team behind it.</summary>
public static class SupportMessages
{
    public const int MaxText = 4000;
    public const int MaxNickname = 40;

    /// <summary>
    /// Reads the author's note and shapes the request put against the support desk:
    /// the endpoint it goes to and the body it carries.
    /// </summary>
    public static (string Endpoint, JsonObject Body) Request(JsonObject p)
    {
        int Int(string name)
        {
            // A missing value, a non-integer and a negative number all get the same answer.
            if (p[name] is not JsonValue v || !v.TryGetValue<int>(out var i) || i < 0)
                throw new CommandException("Which report?");
            return i;
        }
        var endpoint = (string?)p["endpoint"] ?? throw new CommandException("There is no such message call.");
        // Only the five names in Endpoints pass, so the caller cannot steer the request to any
        // other call.
        if (!Endpoints.Contains(endpoint))
            throw new CommandException("There is no such message call.");
        var secret = (string?)p["secret"] ?? throw new CommandException("The reply key is not valid.");
        // Every call carries the secret, so its shape is checked before the endpoint's own fields.
        if (!IsSecret(secret)) throw new CommandException("The reply key is not valid.");
        var body = new JsonObject { ["secret"] = secret };
        switch (endpoint)
        {
            case "seen":
                body["report"] = Int("report");
                body["upTo"] = Int("upTo");
                break;
            case "message":
                body["report"] = Int("report");
                var text = ((string?)p["text"])?.Trim();
                if (string.IsNullOrEmpty(text)) throw new CommandException("The message is empty.");
                // The limit is checked after trimming, so surrounding spaces do not count towards
                // the 4000.
                if (text.Length > MaxText) throw new CommandException($"A message is at most {MaxText} characters.");
                body["text"] = text;
                break;
            case "nickname":
                // Unlike a message, an empty nickname is allowed and is sent as an empty string.
                var nickname = ((string?)p["nickname"])?.Trim() ?? "";
                body["nickname"] = nickname[..Math.Min(nickname.Length, MaxNickname)];
                break;
            // inbox and forget need nothing beyond the secret.
            default:
                break;
        }
        return (endpoint, body);
    }

    public static readonly string[] Endpoints = ["inbox", "seen", "message", "nickname", "forget"];

    /// <summary>The identifier is 64 lowercase hexadecimal digits.</summary>
    public static bool IsKeyId(string s) => s.Length == 64 && s.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>The shape of a secret, enough to reject a value that could not be one.</summary>
    public static bool IsSecret(string s) =>
        s.Length is >= 32 and <= 128 && s.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');
}
