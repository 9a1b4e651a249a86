using System.Text.Json.Nodes;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>A command or query the module offers by name, with a line saying what it does.</summary>
public interface IModelCapability
{
    string Name { get; }
    string Description { get; }
    bool Query { get; }
    Delegate Handler { get; }
}

/// <summary>A capability and its handler: a command's over an edit, or a query's over a read.</summary>
public sealed record ModelCapability(string Name, string Description, bool Query, Delegate Handler) : IModelCapability
{
    public ModelCapability(string Name, string Description, bool Query, Func<ICommandContext, JsonObject, JsonNode?> Handler)
        : this(Name, Description, Query, (Delegate)Handler) { }

    public ModelCapability(string Name, string Description, bool Query, Func<IQueryContext, JsonObject, JsonNode?> Handler)
        : this(Name, Description, Query, (Delegate)Handler) { }
}
