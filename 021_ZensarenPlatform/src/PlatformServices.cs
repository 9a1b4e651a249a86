namespace Zensaren.Platform;

using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren.Geometry;

/// <summary>A shippable schedule drawn in as proven text.</summary>
public sealed record ShippedScheduleTemplate(
    string Id,
    string Label,
    string Kind,
    Func<JsonObject> Template)
{
    /// <summary>A tiny template wrapper.</summary>
    public static ShippedScheduleTemplate Of(string id, string label, string kind, string fields) =>
        new(id, label, kind, () => new JsonObject
        {
            ["format"] = "zensaren-schedule",
            ["version"] = 1,
            ["name"] = label,
            ["fields"] = JsonNode.Parse(fields),
        });
}

/// <summary>The record a platform tool leaves as a named object on close.</summary>
public sealed record DraftedRun(IReadOnlyList<Vec3> Points, bool Closed, Vec3? Centre = null);
