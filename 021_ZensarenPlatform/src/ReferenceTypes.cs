using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Readings of a catalogue choice: the type an entity stands for and the name of that type.</summary>
public static class ReferenceTypes
{
    /// <summary>The name a record carries when it has no usable name of its own; such a record's
    /// name is read back from its stored arguments instead.</summary>
    public const string RecordDefault = "IFC record";

    /// <summary>The type record an entity stands for, or null when there is none.</summary>
    public static Entity? TypeOf(IModelView m, Entity e) => Types.Of(m, e);

    /// <summary>The name of a type record: its own name, unless it is an IFC record with no usable
    /// name, in which case the quoted third argument of its stored snapshot; else null.</summary>
    public static string? Name(Entity type)
    {
        // A named record passes straight through; only an IFC record whose name is empty or still
        // the default falls back to its snapshot.
        if (type.Class != "ZensarenIfcRecord" || type.Name is { Length: > 0 } record && record != RecordDefault) return type.Name;
        JsonArray? args = (type.Attrs["snap"]?["a"]) as JsonArray;
        // The third argument must be a quoted string of at least two characters, the quotes
        // included; anything else yields null.
        if (args is not { Count: > 2 } || (string?)args[2] is not { Length: >= 2 } text || text[0] != '\'' || text[^1] != '\'') return null;
        // Strips the outer quotes and turns each doubled quote back into one, so 'it''s' reads as
        // it's.
        return text[1..^1].Replace("''", "'");
    }

    /// <summary>The type name an instance places: the name of its type record (<see cref="Name(Entity)"/>),
    /// else, for a reference quantity, the <c>Type</c> its property sets hold, else its declared
    /// <c>objectType</c>; null for anything else.</summary>
    public static string? NameOf(IModelView m, Entity e)
    {
        Entity? type = TypeOf(m, e);
        // An empty name from the type record falls through to the instance's own properties.
        if (type != null) { string? named = Name(type); if (named is { Length: > 0 }) return named; }
        if (!ReferenceQuantities.Applies(e)) return null;
        if (e.Attrs["properties"] is JsonObject reference)
        {
            // Fragments before Attributes.
            foreach (string key in new[] { "Fragments", "Attributes" })
                if ((string?)(reference[key] as JsonObject)?["Type"] is { Length: > 0 } fromProperties) return fromProperties;
        }
        // An empty objectType reads as null, like a missing one.
        return (string?)e.Attrs["objectType"] is { Length: > 0 } declared ? declared : null;
    }
}
