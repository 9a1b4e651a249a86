using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Protocol;

/// <summary>What a failure that reached the protocol says to the caller: a code and a sentence.</summary>
public static class ProtocolError
{
    /// <summary>The code and message of a failure, and whether it is the engine's own fault (logged).</summary>
    public static (string Code, string Message, bool Internal) From(Exception exception)
    {
        switch (exception)
        {
            case JsonException or FormatException:
                return ("bad_message", exception.Message, false);
            case ModelException or IOException or UnauthorizedAccessException or InvalidDataException:
                return ("refused", exception.Message, false);
        }
        Console.Error.WriteLine($"[engine] {exception}");
        return ("internal", "Internal engine error: " + exception.Message, true);
    }
}

/// <summary>The body of an error answer: the request's id and the error's code and message.</summary>
public static class ErrorBody
{
    public static JsonObject Reply(JsonNode? id, JsonObject error)
        => new() { ["id"] = id?.DeepClone(), ["error"] = error };
}
