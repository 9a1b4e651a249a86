using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

/// <summary>The desk's survey of the open model: counts per kind and storey, and the rows a
/// save leaves out.</summary>
public static class ModelSurvey
{
    /// <summary>The classes the desk starts with hidden; a save leaves them out unless the
    /// payload asks for the entourage.</summary>
    public static readonly IReadOnlySet<string> OffByDefault = new HashSet<string> { "ZensarenEntourage" };

    /// <summary>Will addElement draw this? It needs a body, and IfcOpeningElement, IfcGrid and
    /// IfcAnnotation are never counted as elements.</summary>
    public static bool IsElement(Session s, Entity e) =>
        (s.Catalog.Geometry(e.Class) is not null || StoredBodies.Has(e))
        && e.Class is not ("IfcOpeningElement" or "IfcGrid" or "IfcAnnotation")
        && (s.Catalog.Class(e.Class)?.Kind ?? "element") == "element";

    /// <summary>The group row a row is counted under.</summary>
    public static string KindOf(Entity e) => IfcSurvey.KindOf(e.Class, e.Name);

    /// <summary>The desk's payload for the open model: the project name, every loaded element's
    /// counts per kind and per storey, and those without a storey. OffByDefault kinds start off
    /// under the label "Entourage".</summary>
    public static JsonObject Of(Session s)
    {
        var model = s.Model;
        var ofClass = new Dictionary<string, int>();
        var per = new Dictionary<string, int>();
        var orphan = 0;
        foreach (var e in model.Entities) if (IsElement(s, e))
        {
            var k = KindOf(e);
            ofClass[k] = ofClass.GetValueOrDefault(k) + 1;
            // An element with no storey is counted once in orphan and never under a storey id, so
            // the storey counts plus orphan equal the element count.
            if (Spatial.StoreyOf(model, e.Id) is { } c) per[c.Id] = per.GetValueOrDefault(c.Id) + 1; else orphan++;
        }
        // Storeys that hold no counted element are dropped from the payload.
        var storeys = Spatial.Storeys(model).Where(st => per.ContainsKey(st.Id))
            .Select(st => (st.Id, st.Name, st.Num("elevation"), per[st.Id]));
        var payload = IfcSurvey.Shape(Spatial.Project(model)?.Name ?? "Project", 0, "Zensaren", null, ofClass, storeys, orphan);
        // OffByDefault kinds start off, under the entourage label.
        foreach (var m in (payload["groups"] as JsonArray ?? []).SelectMany(g => g?["kinds"] as JsonArray ?? []).OfType<JsonObject>())
            if (OffByDefault.Contains((string?)m["key"] ?? "")) { m["off"] = true; m["label"] = "Entourage"; }
        return payload;
    }

    /// <summary>What the desk's selections and toggles leave out: the hidden ids, the
    /// OffByDefault classes unless the entourage is asked for, and every element whose kind or
    /// storey is not among those chosen (null chooses all).</summary>
    public static HashSet<string> Excluded(Session s, JsonObject p)
    {
        // Null entries in the arrays read as the empty string, which matches an element that has
        // no storey.
        var kinds = ReadStringSet(p["kinds"]); var keep = ReadStringSet(p["storeys"]); var hidden = ReadStringSet(p["hidden"])?.ToHashSet() ?? [];
        // With no kind selection, the OffByDefault classes stay out unless the entourage is on.
        if (kinds is null && !(p["entourage"] as JsonValue is { } jv && jv.TryGetValue(out bool entourage) && entourage))
            foreach (var e in s.Model.Entities) if (OffByDefault.Contains(e.Class)) hidden.Add(e.Id);
        // With neither a kind nor a storey selection, nothing else can be left out, so the scan of
        // every element is skipped.
        if (kinds is null && keep is null) return hidden;
        foreach (var e in s.Model.Entities) if (IsElement(s, e))
        {
            // A kind miss already hides the row, so the storey test runs only for rows whose kind
            // is kept.
            if (kinds is not null && !kinds.Contains(KindOf(e))) hidden.Add(e.Id);
            else if (keep is not null && !keep.Contains(Spatial.StoreyOf(s.Model, e.Id)?.Id ?? "")) hidden.Add(e.Id);
        }
        return hidden;
    }

    internal static IReadOnlySet<string>? ReadStringSet(JsonNode? n)
        => (n as JsonArray)?.Select(x => (string?)x ?? "").ToHashSet();
}

public sealed record FidelityOptions(string Mode = FidelityOptions.Enforce, double Mm = 1, double Volume = 5e-3, bool Joins = true)
{
    public const string Off = "off", Report = "report", Enforce = "enforce";
    public bool On => Mode != Off;
    public bool Enforcing => Mode == Enforce;
    public static readonly FidelityOptions Default = new();

    /// <summary>
    /// Any text that trims and lowercases to "off" or "report" keeps that mode; null, empty or
    /// anything else falls back to Enforce, so a typo turns the check on in full.
    /// </summary>
    public static string ModeOf(string? text)
        => (text ?? "").Trim().ToLowerInvariant() is Off or Report ? text!.Trim().ToLowerInvariant() : Enforce;
}

public sealed record FidelityCheck(
    string Id, string IfcClass, string Class, string Name,
    bool Measured, bool Pass,
    double? Volume, double? BoxMm, string? BoxSide,
    double? OutlineMm, string? Reason, string? Cause,
    string Source = "ifc", bool Reverted = false,
    double? FileVolume = null, double? NativeVolume = null,
    IReadOnlyList<string>? JoinedTo = null, bool InPlanOnly = false,
    bool ByJoin = false)
{
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["id"] = Id, ["ifcClass"] = IfcClass, ["class"] = Class, ["name"] = Name,
            ["measured"] = Measured, ["pass"] = Pass,
        };
        // Volumes keep six decimals and millimetre lengths two, so 0.0123456789 is written as
        // 0.012346 and 1.234 mm as 1.23.
        if (Volume is { })     o["volume"]   = Math.Round(Volume.Value, 6);
        if (FileVolume is { }) o["fileM3"]   = Math.Round(FileVolume.Value, 6);
        if (NativeVolume is { }) o["nativeM3"] = Math.Round(NativeVolume.Value, 6);
        if (BoxMm is { })      o["boxMm"]    = Math.Round(BoxMm.Value, 2);
        if (BoxSide is { })    o["boxSide"]  = BoxSide;
        if (OutlineMm is { })  o["outlineMm"] = Math.Round(OutlineMm.Value, 2);
        if (Reason is { })     o["reason"]   = Reason;
        if (Cause is { })      o["cause"]    = Cause;
        // An empty JoinedTo list is left out just like a null one.
        if (JoinedTo is { Count: > 0 } j) o["joinedTo"] = new JsonArray(j.Select(x => (JsonNode)x).ToArray());
        if (ByJoin) o["byJoin"] = true;
        // Source is written only when it differs from its "ifc" default, and Reverted only when
        // true, which keeps the usual row short.
        if (Source != "ifc") o["source"] = Source; if (Reverted) o["reverted"] = true;
        return o;
    }
}
