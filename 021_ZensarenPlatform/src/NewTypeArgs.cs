using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// A type newly made gets its mark and its parameters in the same edit: both may be absent,
/// an absent mark and an empty list, and an edit that brought neither leaves the type exactly
/// as it was made.
/// </summary>
public static class NewTypeArgs
{
    /// <summary>The edit's extra arguments, checked: a mark is text when given and at most
    /// 80 characters, and the parameter list is parsed for the type's class.</summary>
    public static (string? Mark, JsonArray Params) Read(JsonObject a, string typeClass)
    {
        // A mark that is present but not a string, such as a number or object, is refused before
        // the cast below.
        if (a["mark"] is JsonNode t && (t is not JsonValue v || !v.TryGetValue<string>(out _)))
            throw new CommandException("A mark is a text.");
        // A blank or all-space mark counts as no mark.
        string? mark = (((string?)a["mark"])?.Trim()) is { Length: > 0 } s ? s : null;
        if (mark?.Length > 80) throw new CommandException("A mark is 80 characters at most.");
        // A params object is taken as an empty list rather than parsed.
        return (mark, a["params"] is JsonObject ? new() : Params.ParseList(a["params"], typeClass));
    }

    /// <summary>One <c>Replace</c> of the type as the edit's model holds it now, with the
    /// given mark and parameters set.</summary>
    public static Entity Apply(IEdit edit, Entity type, (string? Mark, JsonArray Params) given)
    {
        // Nothing given means no Replace is made and the type is returned as it was passed.
        if (given is { Mark: null, Params.Count: 0 }) return type;
        // The edit's current copy is used, so earlier changes in the same edit are kept.
        var fresh = edit.Model.Get(type.Id) ?? type;
        var attrs = fresh.CloneAttrs();
        if (given.Mark != null) attrs["mark"] = given.Mark;
        if (given.Params.Count > 0) attrs["params"] = given.Params;
        var t = fresh.With(null, attrs);
        edit.Replace(t);
        return t;
    }

    public static JsonObject Made(IEdit edit, Entity type, (string? Mark, JsonArray Params) given) =>
        new() { ["id"] = Apply(edit, type, given).Id };
}
