using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform.Coordination;

/// <param name="Key">A stable per-void identity (<c>absolute-key(…)</c> of the opening part
/// when it has one, the host's for a host pierce) — the adoption key the published void carries
/// and the boolean's analysis reports back, so a void survives re-running the analysis without
/// doubling.</param>
/// <param name="HostId">The wall or slab the opening is cut through.</param>
/// <param name="OpeningId"><c>null</c> for a host pierce, which no part describes.</param>
/// <param name="Solid">The void geometry in world coordinates.</param>
/// <remarks>The part family the void belongs to (<c>head1</c>, <c>jambleft</c>, …) is the
/// <c>OpeningId</c>'s suffix — the element facts are the single source of truth, so the void
/// carries no redundant copy; <see cref="OpeningKind"/> derives the window/door/host-piercing
/// vocabulary the boolean reports by.</remarks>
public sealed record OpeningVoid(
    string Key,
    string HostId,
    string? OpeningId,
    string? FillId,
    string Kind,
    string Shape,
    double Width,
    double Height,
    double Depth,
    Solid Solid,
    string StoreyId)
{
    /// <summary>A nameable door/window instance's edit handle, empty if it has none.</summary>
    public string Mark { get; init; } = "";

    /// <summary>The edit handle's "press to set" affordance diameter — the round part's own width,
    /// so the circle is the opening; <c>null</c> for any other shape.</summary>
    public double? Diameter => Shape == "Round" ? Width : null;

    /// <summary>Where in its wall the opening sits, else <c>null</c>.</summary>
    public Vec2? Along { get; init; }

    /// <summary>The body part this void belongs to, verbatim from the chain (e.g.
    /// <c>"body/side2/door2/rail2"</c>; <c>null</c> for a host pierce).</summary>
    public string? Source { get; init; }

    /// <summary>The id to highlight when this void is selected — the opening's own when it has
    /// one, else its source part, else its host (a slab).</summary>
    public string SelectId => OpeningId ?? Source ?? HostId;

    /// <summary>The void's derived BIM GlobalId, from its <see cref="Key"/> and the
    /// <c>"void"</c> tag.</summary>
    public string GlobalId => OpeningVoids.DerivedId(Key, "void");
}

/// <summary>The settings dialog's "Opening voids" group, as passed to
/// <see cref="OpeningVoids.Voids"/>: which part families to publish as voids and by how much
/// to offset them. Defaults to <see cref="All"/>.</summary>
public sealed record VoidOptions(IReadOnlySet<string> Kinds, double Offset = 0)
{
    /// <summary>All kinds, centred — the default every caller without a settings doc gets.</summary>
    public static readonly VoidOptions All = new(OpeningVoids.Kinds.ToHashSet());

    /// <summary>The caller's own group (per-call options), or the model's stored group
    /// (<see cref="OpeningVoids.Settings"/>), or all kinds; each setting is taken from the first
    /// of these that has it, and the offset is clamped to -0.5…0.5.</summary>
    public static VoidOptions From(IModelView m, JsonObject? perCall)
    {
        // The stored group is indexed directly below with no null check, so Settings is expected
        // to return an object even when the model has no saved group.
        var stored = OpeningVoids.Settings(m);
        // Kinds fall back as one whole set, not merged: a per-call list replaces the stored list
        // entirely. When neither gives one, every kind is published, matching VoidOptions.All.
        var kinds = OpeningVoids.KindsOf(perCall?["kinds"])
                    ?? OpeningVoids.KindsOf(stored["kinds"])
                    ?? OpeningVoids.Kinds.ToHashSet();
        // Each source is tried in turn, so a per-call offset of 0 still overrides a stored one;
        // only a missing or non-numeric value falls through. With nothing set anywhere the void
        // stays centred at 0.
        var offset = Json.Number(perCall?["offset"]) ?? Json.Number(stored["offset"]) ?? 0;
        // The clamp runs after the fallback, so an out-of-range stored or per-call value is
        // limited rather than skipped: 0.8 becomes 0.5 and -2 becomes -0.5.
        return new VoidOptions(kinds, Math.Clamp(offset, -0.5, 0.5));
    }
}
