using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>One change a table row makes. <see cref="Command"/> empty means
/// the row was understood but made nothing — the note in the preview. The
/// <see cref="Tally"/> keys what the report counts the row under.</summary>
public sealed record TableStep(string Command, JsonObject Args, string Describe, string? Tally = null) {
    /// <summary>
    /// A note carries an empty command and no arguments, so IsNote tells it from a real change.
    /// </summary>
    public static TableStep Note(string describe, string? tally = null) => new("", new JsonObject(), describe, tally);
    public bool IsNote => Command.Length == 0;
}
