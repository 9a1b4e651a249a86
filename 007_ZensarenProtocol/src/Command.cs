using System.Text.Json.Nodes;
using Zensaren.Platform;

namespace Zensaren.Protocol;

/// <summary>One message of the shell, read: its id, its method and its parameters.</summary>
public record Command(JsonNode? Id, string Method, JsonObject Params, JsonObject Message)
{
    /// <summary>The methods under this prefix are the host's own ports, answered by the shell.</summary>
    public const string HostPrefix = "host.";

    /// <summary>Reads one message; a host port's message comes back as a <see cref="RequestCommand"/>.</summary>
    public static Command Parse(string text)
    {
        var message = JsonNode.Parse(text) as JsonObject ?? throw new CommandException("Bad message.");
        var method = (string?)message["method"] ?? throw new CommandException("No method.");
        // Commands sent without parameters are not an error.
        var p = message["params"] as JsonObject ?? [];
        return method.StartsWith(HostPrefix, StringComparison.Ordinal)
            ? new RequestCommand(message["id"], method, p, message)
            : new Command(message["id"], method, p, message);
    }
}

/// <summary>A message that asks for one of the host's ports rather than the engine.</summary>
public sealed record RequestCommand(JsonNode? Id, string Method, JsonObject Params, JsonObject Message)
    : Command(Id, Method, Params, Message);
