using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>
/// Typed attach records: the level reference, the requested attach spec
/// and the reported attach state.
/// </summary>
public sealed record AttachLevel(string Storey, double Offset);

public sealed record AttachSpec(
    string End,
    IReadOnlyList<string> Targets,
    AttachLevel Level,
    double Offset = 0.0,
    string Mode = "both");

/// <summary>
/// This shares the spec's fields but makes Offset and Mode required, adds the Attached flag, and
/// allows an optional Extra object.
/// </summary>
public sealed record AttachState(
    string End,
    IReadOnlyList<string> Targets,
    AttachLevel Level,
    double Offset,
    string Mode,
    bool Attached,
    JsonObject? Extra = null);
