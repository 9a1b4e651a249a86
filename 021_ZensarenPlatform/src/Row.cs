using System.Text.Json.Nodes;

namespace Zensaren.Platform;

public static partial class LibraryMerge
{
    /// <summary>How a thing in the file matches what the project has.</summary>
    public enum Match
    {
        /// <summary>
        /// The numbers are fixed; a row's match may be stored or sent as a number, so keep them
        /// when adding members.
        /// </summary>
        New = 0,
        Same = 1,
        Name = 2,
        Id = 3,
    }

    /// <summary>
    /// One thing the file holds: how it matches the project, what differs, and what may be chosen for it.
    /// </summary>
    public sealed record Row(
        string Key, string Kind, string Name, Match Match,
        IReadOnlyList<string>? Differs = null, IReadOnlyList<string>? Allowed = null, string? Default = null)
    {
        /// <summary>The choices this row may be sent: nothing to decide when there is nothing that is there already.</summary>
        public IReadOnlyList<string> Choices => Conflict ? Allowed ?? Unified : Array.Empty<string>();

        /// <summary>What the project does by default, where there is a choice to make.</summary>
        public string? Choice => Match == Match.Name ? Default ?? Both : Match == Match.Id ? Default ?? Update : null;

        /// <summary>
        /// Only name and id matches conflict; new and same rows have nothing to decide.
        /// </summary>
        public bool Conflict => Match is Match.Name or Match.Id;

        /// <summary>
        /// The status for a same row reuses the Same constant, so it reads "same" like the others.
        /// </summary>
        public JsonObject ToJson() => new()
        {
            ["key"] = Key, ["kind"] = Kind, ["name"] = Name,
            ["status"] = Match switch { Match.New => "new", Match.Same => Same, Match.Name => "name", _ => "id" },
            ["differs"] = new JsonArray([.. (Differs ?? Array.Empty<string>()).Select(d => (JsonNode)d)]),
            ["choices"] = new JsonArray([.. Choices.Select(c => (JsonNode)c)]),
            ["choice"] = Choice,
        };
    }
}
