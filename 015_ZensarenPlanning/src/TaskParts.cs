using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Planning;

/// <summary>
/// The partial work a task may be scoped to: its <c>core</c> or its <c>finishes</c>, one
/// <c>material:&lt;id&gt;</c> or a <c>category:&lt;category&gt;</c> within a buildup. The UI
/// builds the keys (<c>Zensaren.Planning/TaskParts.ts</c>); here they resolve to the layer bit the
/// apply and moving-the-cut both intersect with.
/// </summary>
public static class TaskParts
{
    public const string Core = "core";
    public const string Finishes = "finishes";
    public const string MaterialPrefix = "material:";
    public const string CategoryPrefix = "category:";

    /// <summary>The optional <c>Payload.part</c>, validated once (null reads as all).</summary>
    public static string? Parse(JsonNode? n)
    {
        // A part that is no string reads as its JSON text, which names no part, so it is refused
        // as any other unreadable part is.
        var part = (n is JsonValue v && v.TryGetValue<string>(out var text) ? text : n?.ToJsonString())?.Trim();
        // Empty, whitespace and "all" all normalise to null, the same value Mask reads as every
        // layer.
        if (string.IsNullOrEmpty(part) || part == "all") return null;
        if (part == Core || part == Finishes) return part;
        // A bare "material:" or "category:" with nothing after it is rejected rather than matching
        // nothing.
        if (part.StartsWith(MaterialPrefix, StringComparison.Ordinal) && part.Length > MaterialPrefix.Length)
            return part;
        if (part.StartsWith(CategoryPrefix, StringComparison.Ordinal) && part.Length > CategoryPrefix.Length)
            return part;
        throw new Platform.CommandException(
            "A task takes all of its elements, their core, their finishes, a material (material:<id>) or a category of material (category:Finish).");
    }

    /// <summary>The layer bits a task's <paramref name="part"/> covers in an element's stack, from
    /// the one <see cref="Planner"/> read of its <see cref="LayerFact"/>s — never a
    /// second read of the overrides here. Null reads as all the layers.</summary>
    public static ulong Mask(string? part, ElementFacts f, IModelView m)
    {
        // Null means the whole stack, so an unscoped task covers every layer the element has.
        if (part is null) return f.All;
        ulong mask = 0;
        foreach (var layer in f.Layers)                  // At most 64 layers, the planner's reach.
        {
            // Bits stop at 63. In C#, 1UL << 64 shifts by 0 and would wrongly set bit 0, so higher
            // indices get no bit.
            if (layer.Index >= 64) break;
            bool covered = part switch
            {
                Core => layer.Core,
                Finishes => !layer.Core,
                _ when part.StartsWith(MaterialPrefix, StringComparison.Ordinal) =>
                    layer.Materials.Contains(part[MaterialPrefix.Length..]),
                _ when part.StartsWith(CategoryPrefix, StringComparison.Ordinal) =>
                    layer.Materials.Any(x => InCategory(m, x, part[CategoryPrefix.Length..])),
                _ => false,
            };
            // Each layer sets the bit of its own Index, not its list position. A layer at index 2
            // adds 4.
            if (covered) mask |= 1UL << layer.Index;
        }
        return mask;
    }

    /// <summary>A cut's <c>{ Key }</c> to its layer: its own index, its zone's core face, or
    /// one of its buildup keys (<c>ms:</c>, <c>wt:</c> or <c>layer:</c> prefixed).</summary>
    public static int? LayerOf(ElementFacts f, string key)
    {
        if (key.StartsWith("layer:", StringComparison.Ordinal))
        {
            // 6 is the length of "layer:". Only the text up to any second colon is read, so
            // "layer:2:x" gives 2 and "layer:x" gives null.
            var body = key[6..];
            var cut = body.IndexOf(':');
            return int.TryParse(cut < 0 ? body : body[..cut],
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null;
        }
        if (key.StartsWith("zone:", StringComparison.Ordinal))
            return f.Layers.FirstOrDefault(l => l.Core)?.Index;
        foreach (var layer in f.Layers)
            if (layer.Keys is { } ks && Platform.BuildupLayer.KeyMatches(ks, key))
                return layer.Index;
        return null;
    }

    /// <summary>True when <paramref name="materialId"/> is, by name, of a material category — the
    /// one and only place the <c>category:&lt;category&gt;</c> part's reading is defined, so the
    /// filter (<see cref="Mask"/>) cannot drift.</summary>
    public static bool InCategory(IModelView m, string materialId, string category) =>
        Platform.Materials.InCategory(m, materialId, category);
}
