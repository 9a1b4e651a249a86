using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The versioned self-describing file envelope:
/// `{ format, version, zensaren: { envelope, app, created, source } }`. The
/// reserved `zensaren` object holds the interchange metadata and is never folded
/// into the payload; every other member is deep-cloned. An older file is
/// migrated on read through the registered steps, and a file written by a
/// newer Zensaren is refused with an update message, never altered.</summary>
public static class LibraryFile
{
    /// <summary>The envelope generation written to `zensaren.envelope`.</summary>
    public const int Envelope = 1;

    /// <summary>The reserved interchange-metadata object's key.</summary>
    public const string HeaderKey = "zensaren";

    /// <summary>Every file kind on the envelope. `Version` is the version this
    /// Zensaren writes; `Owner` names which module serves the kind.</summary>
    public static readonly IReadOnlyList<Spec> Formats =
    [
        new("zensaren-symbols", "lapinsymbols", "a symbol library", 1, "core"),
        new("zensaren-type-pack", "lapintypes", "a Zensaren type pack", 1, "core"),
        new("zensaren-types", "json", "a wall and floor types file", 2, "architecture"),
        new("zensaren-standards", "lapinstandards", "a drafting standards file", 1, "core"),
        new("zensaren-rules", "lapinrules", "a rule pack", 1, "core"),
        new("zensaren-parameters", "lapinparams", "a shared parameters file", 1, "core"),
        new("zensaren-field-aliases", "lapinaliases", "a field aliases file", 1, "core"),
        new("zensaren.titleBlock", "lapintitleblock", "a title block", 1, "core"),
        new("zensaren-bar-shapes", "lapinbarshapes", "a bar shapes file", 1, "rebar"),
        new("lapinpart", "lapinpart", "a part", 1, "studio"),
        new("zensaren-family", "lapinfamily", "a family", 1, "studio"),
        new("zensaren-schedule", "lapinschedule", "a schedule template", 1, "architecture"),
        new("zensaren-furniture-library", "lapinlib", "a furniture library", 1, "furniture"),
        new("zensaren-profiles", "lapinprofiles", "a profile library", 1, "core"),
        new("zensaren-price-list", "lapinprices", "a price list", 1, "cost"),
        new("zensaren-mapping", "lapinmapping", "a mapping file", 1, "core"),
        new("zensaren-panel-profiles", "lapinpanels", "a roof panel profiles file", 1, "roofpanels"),
        new("autocad-lin", "lin", "a line type file", 0, "core", Json: false),
        new("autocad-pat", "pat", "a hatch pattern file", 0, "core", Json: false),
    ];

    /// <summary>One kind's self-description. `Json` is false for AutoCAD's own
    /// `.lin`/`.pat` formats.</summary>
    public sealed record Spec(string Format, string Extension, string What,
        int Version, string Owner, bool Json = true);

    /// <summary>The interchange metadata read from a file: its `format` and
    /// `version` and the `zensaren` object's `envelope`, `app`, `created` and
    /// `source`. A missing `zensaren` object reads as envelope 0 with no app,
    /// creation time or source.</summary>
    public sealed record Header(string Format, int Version, int Envelope, string App, string Created, string Source)
    {
        public JsonObject ToJson() => new()
        {
            ["format"] = Format,
            ["version"] = Version,
            ["envelope"] = Envelope,
            ["app"] = App,
            ["created"] = Created,
            ["source"] = Source,
        };
    }

    /// <summary>A validated file: `Header` (what it was written at), `Root`
    /// (its payload, the `zensaren` object removed, at the current version) and
    /// whether a migration step ran.</summary>
    public sealed record Doc(Header Header, JsonObject Root, bool Upgraded);

    /// <summary>The migration steps, registered per format and source version.
    /// A step runs on the payload without the `zensaren` object. A kind with no
    /// step for a version is read as-is.</summary>
    static readonly Dictionary<(string format, int from), Func<JsonObject, JsonObject>> Steps = [];
    /// <summary>
    /// Registers the step that migrates a format from version `from` to `from + 1`.
    /// </summary>
    public static void Upgrade(string format, int from, Func<JsonObject, JsonObject> step)
    {
        // A second registration for the same format and version replaces the first.
        lock (Steps) Steps[(format, from)] = step;
    }

    /// <summary>A string value, trimmed; null when it is missing, not a string
    /// or blank.</summary>
    internal static string Trimmed(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) && s.Trim().Length > 0 ? s.Trim() : null;

    /// <summary>Validate a payload, migrate it forward, and return the
    /// envelope-stripped document at the current version: `format` must be the
    /// spec's or one of `alsoAccepted`, and a file written by a newer Zensaren is
    /// refused with an update message.</summary>
    public static LibraryFile.Doc Read(string text, LibraryFile.Spec spec, params string[] alsoAccepted)
    {
        JsonNode? node;
        // A leading byte-order mark is stripped because JsonNode.Parse rejects it; null text
        // parses as empty and throws JsonException, reported as not JSON.
        try { node = JsonNode.Parse((text ?? "").TrimStart('\uFEFF')); }
        catch (JsonException) { throw new CommandException($"That is not {spec.What} (.{spec.Extension}): it is not JSON."); }
        return Read(node, spec, alsoAccepted);
    }

    /// <summary>As [Read(string, …)] but over an already parsed JSON
    /// node.</summary>
    public static LibraryFile.Doc Read(System.Text.Json.Nodes.JsonNode node, LibraryFile.Spec spec, params string[] alsoAccepted)
    {
        if (node is not JsonObject f) throw new CommandException($"That is not {spec.What} (.{spec.Extension}).");
        string format = f["format"] is JsonValue fv ? (string)fv : null;
        // A null or non-string-valued format fails here unless the spec's own format is also null;
        // alsoAccepted is consulted only for a present format.
        if (format != spec.Format && !(format != null && alsoAccepted.Contains(format)))
            throw new CommandException($"That is not {spec.What} (.{spec.Extension}).");
        // A file in another accepted format is checked and migrated against
        // that format's own spec when it is registered.
        LibraryFile.Spec work = format == spec.Format
            ? spec
            : Formats.FirstOrDefault(x => x.Format == format) ?? spec;
        LibraryFile.Header header = HeaderOf(f, work);
        // A file whose version or envelope is ahead of this build is refused before anything is
        // cloned or migrated, so it is never partly read. Example: work.Version 2 and a file at
        // version 3 throws here.
        if (header.Version > work.Version || header.Envelope > Envelope)
            throw new CommandException($"That {spec.What.Substring(spec.What.IndexOf(' ') + 1)} was written by a newer Zensaren{(header.App != null ? " (" + header.App + ")" : "")}: update Zensaren to read it.");
        // Every member but the header object is cloned as it stands.
        JsonObject clean = new();
        foreach (var (k, v) in f)
            if (k != HeaderKey) clean[k] = v?.DeepClone();
        bool upgraded = false;
        // Steps chain one version at a time: a version-1 file of a version-3 kind runs step
        // (format, 1) and then step (format, 2), each on the previous step's output. A missing
        // step is skipped, and the payload passes on unchanged.
        for (int from = header.Version; from < work.Version; from++)
        {
            Func<JsonObject, JsonObject> step;
            // Steps is locked on every access because Upgrade may register steps while another
            // thread reads.
            lock (Steps) Steps.TryGetValue((work.Format, from), out step);
            if (step == null) continue;
            clean = step(clean);
            upgraded = true;
        }
        // The version is rewritten only when a step ran, so Root carries the current version only
        // after a migration; otherwise the payload's own `version` member stays as it was read.
        if (upgraded) clean["version"] = work.Version;
        return new LibraryFile.Doc(header, clean, upgraded);
    }

    /// <summary>Just the interchange metadata.</summary>
    public static LibraryFile.Header HeaderOf(JsonObject o, LibraryFile.Spec spec = null)
    {
        string format = o["format"] is JsonValue fv ? (string)fv : (spec?.Format ?? "");
        // A missing or non-numeric version reads as 1, and a fractional one is floored, so 2.7
        // reads as 2.
        int version = Json.Number(o["version"]) is double d && double.IsFinite(d) ? (int)Math.Floor(d) : 1;
        // With no `zensaren` object the envelope is 0, which never exceeds Envelope, so such a file
        // is never refused for its envelope generation.
        return o[HeaderKey] is JsonObject hh ? new LibraryFile.Header(format, version,
            Json.Number(hh["envelope"]) is double g && double.IsFinite(g) ? (int)Math.Floor(g) : 1,
            Trimmed(hh["app"]), Trimmed(hh["created"]), Trimmed(hh["source"])) : new LibraryFile.Header(format, version, 0, null, null, null);
    }

    /// <summary>Which registered JSON kind a payload is, from its `format`;
    /// null when it is unknown or not a JSON object.</summary>
    public static LibraryFile.Spec Detect(string text)
    {
        JsonObject o;
        try { o = JsonNode.Parse((text ?? "").TrimStart('\uFEFF')) as JsonObject; }
        catch (JsonException) { return null; }
        return o != null ? LibraryFile.Detect(o) : null;
    }

    /// <summary>`Detect` over an already parsed document. A payload without
    /// `format` whose `app` is `zensaren` and that has a `kind` is a mapping
    /// file.</summary>
    public static LibraryFile.Spec Detect(JsonObject o)
    {
        // Without a string-valued `format`, only the app-and-kind shape is recognised; anything
        // else is null.
        if (o["format"] is not JsonValue fv)
            return o["app"] is JsonValue av && (string)av == LibraryFile.HeaderKey && o["kind"] != null
                ? LibraryFile.Of("zensaren-mapping") : null;
        string format = (string)fv;
        // Non-JSON kinds are excluded, so `autocad-lin` as a format value is not detected.
        return LibraryFile.Formats.FirstOrDefault(x => x.Json && x.Format == format);
    }
    public static LibraryFile.Spec Of(string format) =>
        LibraryFile.Formats.FirstOrDefault(f => f.Format == format)
        ?? throw new ArgumentException($"No library format „{format}”.");
    /// <summary>The kind whose extension is [ext] (the `.` trimmed, compared
    /// in lowercase). `.json` is not unique to a kind, so it gives null.</summary>
    public static LibraryFile.Spec ByExtension(string ext)
    {
        string e = ext?.TrimStart('.').ToLowerInvariant();
        // Extensions are compared lowercase, and `json` is excluded because more than one kind
        // could use it, so `.JSON` gives null, not the types file.
        return e is { Length: > 0 } ? LibraryFile.Formats.FirstOrDefault(f => f.Extension == e && e != "json") : null;
    }
    /// <summary>The name of the model's project, null when it has none; it is
    /// written to the envelope's `zensaren.source` field.</summary>
    public static string SourceOf(IModelView m) =>
        Spatial.Project(m)?.Name is { Length: > 0 } name ? name : null;

    /// <summary>Wrap a payload in the envelope: the two header keys first, then
    /// `zensaren.{envelope, app, created, source}` — `created` an ISO-second UTC
    /// stamp from [Clock], `source` the given project name or "Zensaren" when there
    /// was none — then every other payload member deep-cloned.</summary>
    public static JsonObject Write(LibraryFile.Spec spec, JsonObject payload, string source)
    {
        // `format` and `version` always come from the spec, and the payload's own copies and
        // `zensaren` object are skipped below, so the written header can never be overridden by
        // payload members.
        var o = new JsonObject { ["format"] = spec.Format, ["version"] = spec.Version,
            [LibraryFile.HeaderKey] = new JsonObject { ["envelope"] = LibraryFile.Envelope,
                ["app"] = Session.AppVersion, ["created"] = Clock().UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                ["source"] = source is { Length: > 0 } ? source : "Zensaren" } };
        // Members are deep-cloned so the written object shares no nodes with the caller's payload;
        // a node can belong to only one parent.
        foreach (var (k, v) in payload)
            if (k != "format" && k != "version" && k != LibraryFile.HeaderKey)
                o[k] = v?.DeepClone();
        return o;
    }

    /// <summary>The serialization every envelope file is written with:
    /// indented and without HTML escaping.</summary>
    public static string Text(JsonObject file) => file.ToJsonString(Indented);

    /// <summary>The clock `created` is stamped from: now (UTC) unless
    /// replaced, e.g. in tests.</summary>
    public static Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>Indented output with relaxed escaping.</summary>
    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
