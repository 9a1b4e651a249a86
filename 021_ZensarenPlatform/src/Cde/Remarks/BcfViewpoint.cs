using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Zensaren.Platform.Cde.Remarks;

/// <summary>
/// A BCF <c>viewpoint</c>: the saved perspective a comment is about, decomposed -- a
/// camera (position / direction / field of view), the element selection and each element's
/// visibility, the section clipping planes, drawing lines, and the snapshot image. This type
/// carries all of it.
/// </summary>
public sealed record BcfViewpoint(
    Guid   Guid,
    BcfCamera? Camera,
    IReadOnlyList<string> Selection,
    bool   DefaultVisibility,
    IReadOnlyList<string> Exceptions,
    IReadOnlyList<BcfClippingPlane> ClippingPlanes,
    IReadOnlyList<BcfLine> Lines,
    byte[]? Snapshot,
    int?   Index = null)
{
    /// <summary>Serialises back to the BCF-JSON <c>viewpoint</c> shape this parses: guid, selection,
    /// defaultVisibility, exceptions, clippingPlanes, lines, hasSnapshot, plus -- when present --
    /// camera, index, snapshot (base64, dropped under <paramref name="withSnapshot"/>=false).</summary>
    public JsonObject ToJson(bool withSnapshot = true)
    {
        var o = new JsonObject
        {
            ["guid"]            = Guid.ToString("D"),
            ["selection"]       = new JsonArray(Selection.Select(s => (JsonNode?)s).ToArray()),
            ["defaultVisibility"] = DefaultVisibility,
            ["exceptions"]      = new JsonArray(Exceptions.Select(s => (JsonNode?)s).ToArray()),
            ["clippingPlanes"]  = new JsonArray(ClippingPlanes.Select(p => (JsonNode?)p.ToJson()).ToArray()),
            ["lines"]           = new JsonArray(Lines.Select(l => (JsonNode?)l.ToJson()).ToArray()),
            ["hasSnapshot"]     = Snapshot is { Length: > 0 },
        };
        if (Camera is not null) o["camera"] = Camera.ToJson();
        if (Index is { } ix) o["index"] = ix;
        // `hasSnapshot` was already set from the bytes above, so with withSnapshot=false it can
        // read true while `snapshot` is left out.
        if (withSnapshot && Snapshot is { Length: > 0 })
            o["snapshot"] = System.Convert.ToBase64String(Snapshot);
        return o;
    }

    public static BcfViewpoint? From(JsonNode? n)
    {
        // Anything other than a JSON object, including null, yields null rather than an empty
        // viewpoint.
        if (n is not JsonObject o) return null;
        // A missing or unparsable guid gets a fresh random one, so parsing the same guid-less
        // input twice yields two viewpoints with different identities.
        var g = Bcf.ParseGuid((string?)o["guid"]) ?? Guid.NewGuid();
        // The snapshot ships base64 (`snapshot`); an empty / missing string or a malformed
        // payload leaves it null.
        byte[]? snap = null;
        // Only a non-empty string is decoded. A JSON null, an absent key or "" all leave snap
        // null.
        if ((string?)o["snapshot"] is { Length: > 0 } b64)
        {
            // Only FormatException is caught, so a bad base64 payload drops the image rather than
            // failing the whole viewpoint.
            try { snap = System.Convert.FromBase64String(b64); }
            catch (System.FormatException) { snap = null; }
        }
        // Planes or lines whose From returns null are filtered out by OfType, so one bad entry is
        // skipped and the rest are kept.
        return new BcfViewpoint(
            Guid:     g,
            Camera:   BcfCamera.From(o["camera"]),
            Selection: Bcf.Strings(o["selection"]),
            // `defaultVisibility` defaults to true (a missing one means everything's shown); the
            // plane and line lists fall back to an empty array when absent.
            DefaultVisibility: o["defaultVisibility"] is System.Text.Json.Nodes.JsonValue dv && dv.TryGetValue(out bool b) ? b : true,
            Exceptions: Bcf.Strings(o["exceptions"]),
            ClippingPlanes: (o["clippingPlanes"] as JsonArray ?? new JsonArray())
                .Select(BcfClippingPlane.From).OfType<BcfClippingPlane>().ToList(),
            Lines: (o["lines"] as JsonArray ?? new JsonArray())
                .Select(BcfLine.From).OfType<BcfLine>().ToList(),
            Snapshot: snap,
            Index: Zensaren.Model.Json.Number(o["index"]) is { } ix ? (int)ix : (int?)null);
    }
}

/// <summary>
/// A BCF <c>Comment</c>: a dated note by an author, optionally anchored to a viewpoint, with a
/// (possibly edited) text.
/// </summary>
public sealed record BcfComment(
    Guid   Guid,
    string Date,
    string Author,
    string Text,
    Guid?  Viewpoint,
    string? ModifiedDate   = null,
    string? ModifiedAuthor = null)
{
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["guid"]   = Guid.ToString("D"),
            ["date"]   = Date,
            ["author"] = Author,
            ["text"]   = Text,
        };
        // An unanchored comment writes no `viewpoint` key at all, never an empty string.
        if (Viewpoint is { } g) o["viewpoint"] = g.ToString("D");
        if (ModifiedDate   is not null) o["modifiedDate"]   = ModifiedDate;
        if (ModifiedAuthor is not null) o["modifiedAuthor"] = ModifiedAuthor;
        return o;
    }

    public static BcfComment? From(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        // As with viewpoints, a missing or unparsable guid becomes a new random Guid on every
        // parse.
        var g = Bcf.ParseGuid((string?)o["guid"]) ?? Guid.NewGuid();
        // Missing date, author or text become "". The modified fields stay null, so ToJson omits
        // them again and their absence survives a round trip.
        return new BcfComment(
            Guid:     g,
            Date:     (string?)o["date"]   ?? "",
            Author:   (string?)o["author"] ?? "",
            Text:     (string?)o["text"]   ?? "",
            Viewpoint: Bcf.ParseGuid((string?)o["viewpoint"]),
            ModifiedDate:   (string?)o["modifiedDate"],
            ModifiedAuthor: (string?)o["modifiedAuthor"]);
    }
}
