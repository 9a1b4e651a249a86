using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>Saved named styles on the project entity: commands that read or replace one of the project
/// entity's array attributes of saved styles. A style ID carries the <c>own:</c> prefix.</summary>
public static class ProjectStyles
{
    /// <summary>The prefix every minted style ID carries.</summary>
    public const string Prefix = "own:";

    /// <summary>Every saved style on the project entity's <paramref name="key"/> array, in file order, or an
    /// empty list when there is no project entity or no such array.</summary>
    public static List<JsonObject> All(IModelView m, string key) =>
        Spatial.Project(m)?.Attrs[key] is JsonArray a ? a.OfType<JsonObject>().ToList() : [];

    /// <summary>The saved style with that id on the project entity's <paramref name="key"/> array, or null -
    /// a missing, unknown, or non-own ID all resolve there.</summary>
    public static JsonObject? Of(IModelView m, string key, string? id) =>
        id?.StartsWith(Prefix, StringComparison.Ordinal) == true
            ? All(m, key).FirstOrDefault(s => (string?)s["id"] == id) : null;

    /// <summary>Saves a style on the project entity's <paramref name="key"/> array, returning the saved style's
    /// ID; the project entity must exist. With an ID the style at it is replaced - its ID kept and its old
    /// fields gone - and an ID matching no style is an error. Without an ID the name finds the style to
    /// replace instead (ignoring case), or else a new ID is minted for a new style. The style's <c>what</c>
    /// noun qualifies the messages.</summary>
    public static string Save(ICommandContext ctx, string key, string label, string? id, JsonObject spec,
        string what)
    {
        // Trimming before the blank check means a name of only spaces counts as empty.
        label = label.Trim();
        if (label.Length == 0)
            throw new CommandException("A " + what + " style needs a name.");
        Entity record = Spatial.Project(ctx.Model) ?? throw new CommandException(
            "The model has no project.");
        List<JsonObject> all = ProjectStyles.All(ctx.Model, key);
        // With an ID the name plays no part in the match, so a rename through Save may take a
        // label another style already holds.
        JsonObject? target = all.FirstOrDefault(s => id != null ? (string?)s["id"] == id
            : string.Equals((string?)s["label"], label, StringComparison.OrdinalIgnoreCase));
        if (id != null && target == null)
            throw new CommandException("The project has no such " + what + " style.");
        // A style matched by ID or by name keeps its ID; only a new style gets a freshly minted
        // own-prefixed one. Saving a new style under an existing name, say "Dashed" over "dashed",
        // replaces that style instead of adding a duplicate.
        string sid = (string?)target?["id"] ?? ProjectStyles.Prefix + ctx.NewId();
        // The spec is cloned so the caller's object is never attached to the array, and the caller
        // can keep using it afterwards.
        var style = new JsonObject { ["id"] = sid, ["label"] = label, ["spec"] = spec.DeepClone() };
        // Every other style is deep-cloned because a JsonNode can have only one parent, and these
        // nodes still belong to the live array. The style with the matching ID takes the new
        // object's place in its slot, so a replace keeps the style's position in the file.
        var saved = all.Select(s => (JsonNode)((string?)s["id"] == sid ? style : s.DeepClone())).ToList();
        if (target == null)
            saved.Add(style);
        // The attributes are edited on a copy and the entity is replaced as a whole, so every
        // change is one command on the project record.
        JsonObject attrs = record.CloneAttrs();
        attrs[key] = new JsonArray([.. saved]);
        ctx.Replace(record.With(attrs: attrs));
        return sid;
    }

    /// <summary>Renames the saved style with <paramref name="id"/> on the project entity's <paramref name="key"/>
    /// array, the rest untouched; the project entity must exist and hold that style.</summary>
    public static void Rename(ICommandContext ctx, string key, string id, string label, string what)
    {
        label = label.Trim();
        if (label.Length == 0)
            throw new CommandException("A " + what + " style needs a name.");
        Entity record = Spatial.Project(ctx.Model) ?? throw new CommandException(
            "The model has no project.");
        List<JsonObject> all = ProjectStyles.All(ctx.Model, key);
        if (all.All(s => (string?)s["id"] != id))
            throw new CommandException("The project has no such " + what + " style.");
        JsonObject attrs = record.CloneAttrs();
        attrs[key] = new JsonArray([.. all.Select(s =>
        {
            // Each style is cloned before its label is changed, so the live array is left
            // untouched until the replace.
            var style = (JsonObject)s.DeepClone();
            if ((string?)style["id"] == id) style["label"] = label;
            return (JsonNode)style;
        })]);
        ctx.Replace(record.With(attrs: attrs));
    }

    /// <summary>Deletes the saved style with <paramref name="id"/> on the project entity's
    /// <paramref name="key"/> array - the array key cleared once the last one goes.</summary>
    public static void Delete(ICommandContext ctx, string key, string id, string what)
    {
        Entity record = Spatial.Project(ctx.Model) ?? throw new CommandException(
            "The model has no project.");
        List<JsonObject> all = ProjectStyles.All(ctx.Model, key);
        if (all.All(s => (string?)s["id"] != id))
            throw new CommandException("The project has no such " + what + " style.");
        JsonObject attrs = record.CloneAttrs();
        JsonNode[] kept = [.. all.Where(s => (string?)s["id"] != id).Select(s => (JsonNode)s.DeepClone())];
        // An empty array is never written; the key is removed instead, and All then reads it back
        // as an empty list.
        if (kept.Length != 0) attrs[key] = new JsonArray(kept);
        else attrs.Remove(key);
        ctx.Replace(record.With(attrs: attrs));
    }
}
