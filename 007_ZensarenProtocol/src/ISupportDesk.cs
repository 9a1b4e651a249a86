using System.Text.Json.Nodes;

namespace Zensaren.Protocol;

/// <summary>
/// What a request against the support desk becomes in the interface: a report,
/// the conversation about it, and a link to open.
/// </summary>
public interface ISupportDesk
{
    /// <summary>Sends a report.</summary>
    JsonObject Report(JsonObject p);

    /// <summary>A request about the conversation on a report.</summary>
    JsonObject Messages(JsonObject p);

    /// <summary>Opens a link.</summary>
    void Open(string link, JsonObject p);
}
