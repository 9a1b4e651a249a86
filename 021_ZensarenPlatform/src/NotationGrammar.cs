using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Zensaren.Platform;

/// <summary>
/// One key of how a place code is written: its label, its default, its tokens and the kind
/// of reading it takes.
/// </summary>
public sealed record NotationKey(string Key, string Label, string Default,
    IReadOnlyList<string> Tokens, string Kind = NotationKey.Template)
{
    /// <summary>A key read as a template of its <see cref="Tokens"/>.</summary>
    public const string Template = "template";

    /// <summary>
    /// A key read as a codepoint sequence.
    /// </summary>
    public const string Symbol = "symbol";
}

/// <summary>
/// Values maps notation keys to the text each one is given in this preset.
/// </summary>
public sealed record NotationPreset(string Id, string Label, string Source, IReadOnlyDictionary<string, string> Values);
