/*
 * Holds one BCF topic and turns it to and from JSON. ToJson always writes the guid, creation
 * fields, labels, comments and viewpoints, writes the other text fields only when non-empty, and
 * hands comments and viewpoints to their own ToJson. From takes the guid and title from its caller
 * and reads everything else back from the object. A missing creation date becomes the current UTC
 * time and a missing author becomes "". Documents come from the links that carry the document
 * scheme, through Bcf.DocumentsOf.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform.Cde.Remarks;

/// <summary>A topic - one remark on the board, with its track record.</summary>
public sealed record BcfTopic (
    Guid Guid,
    string Title,
    string Description,
    string Type,
    string Status,
    string Priority,
    int? Index,
    string CreationDate,
    string CreationAuthor,
    string ModifiedDate,
    string ModifiedAuthor,
    string AssignedTo,
    string DueDate,
    string Stage,
    IReadOnlyList<string> Labels,
    IReadOnlyList<BcfComment> Comments,
    IReadOnlyList<BcfViewpoint> Viewpoints,
    IReadOnlyList<string> ReferenceLinks = null) {

    /// <summary>The topic's links - an empty list where none were given.</summary>
    public IReadOnlyList<string> Links => ReferenceLinks ?? Array.Empty<string> ();

    /// <summary>The documents this topic names to the Cde - its drawing and forms.</summary>
    public IReadOnlyList<string> Documents => Bcf.DocumentsOf (Links);

    /// <summary>This topic as JSON - its markup, comments and viewpoints.</summary>
    public JsonObject ToJson (bool includeSnapshots = true) {
        // The guid uses the "D" form, e.g. 8-4-4-4-12 hex digits with hyphens. The creation fields
        // are set even when null.
        JsonObject o = new () {
            ["guid"] = Guid.ToString ("D"),
            ["creationDate"] = CreationDate,
            ["creationAuthor"] = CreationAuthor,
        };
        // Null and empty strings both leave the key out, so From reads either one back as null.
        void put (string key, string value) { if (value?.Length > 0) o [key] = value; };
        put ("description", Description);
        put ("type", Type);
        put ("status", Status);
        put ("priority", Priority);
        put ("modifiedDate", ModifiedDate);
        put ("modifiedAuthor", ModifiedAuthor);
        put ("assignedTo", AssignedTo);
        put ("dueDate", DueDate);
        put ("stage", Stage);
        // The index is written only when set. From casts the number it reads back to int.
        if (Index is int i) o ["index"] = i;
        o ["labels"] = new JsonArray (Labels.Select (s => (JsonNode)s).ToArray ());
        // Links are written only when there are some. From then gets an empty list from
        // Bcf.Strings, and Links reads empty either way.
        if (Links.Count > 0) o ["referenceLinks"] = new JsonArray (Links.Select (s => (JsonNode)s).ToArray ());
        o ["comments"] = new JsonArray (Comments.Select (c => c.ToJson ()).ToArray ());
        // The includeSnapshots flag is passed on to each viewpoint.
        o ["viewpoints"] = new JsonArray (Viewpoints.Select (v => v.ToJson (includeSnapshots)).ToArray ());
        return o;
    }

    /// <summary>A topic, from its JSON.</summary>
    public static BcfTopic From (Guid guid, string title, JsonObject o) => new (
        guid,
        title,
        (string)o ["description"],
        (string)o ["type"],
        (string)o ["status"],
        (string)o ["priority"],
        Json.Number (o ["index"]) is double i ? (int)i : (int?)null,
        (string)o ["creationDate"] ?? Bcf.Now (),
        (string)o ["creationAuthor"] ?? "",
        (string)o ["modifiedDate"],
        (string)o ["modifiedAuthor"],
        (string)o ["assignedTo"],
        (string)o ["dueDate"],
        (string)o ["stage"],
        Bcf.Strings (o ["labels"]),
        o ["comments"] is JsonArray cs ? [.. cs.Select (BcfComment.From).OfType<BcfComment> ()] : (IReadOnlyList<BcfComment>)Array.Empty<BcfComment> (),
        o ["viewpoints"] is JsonArray vs ? [.. vs.Select (BcfViewpoint.From).OfType<BcfViewpoint> ()] : (IReadOnlyList<BcfViewpoint>)Array.Empty<BcfViewpoint> (),
        Bcf.Strings (o ["referenceLinks"]));
}
