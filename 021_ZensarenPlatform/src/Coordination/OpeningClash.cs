using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Geometry;

namespace Zensaren.Platform.Coordination;

/// <summary>One assessment of an opening: the mechanical element at the
/// opening, the wall hosting it, the opening's void evidence and the rule's
/// message.</summary>
/// <param name="Status">What the element is at the opening; <c>missing</c>
/// and <c>tooSmall</c> count as clashes.</param>
/// <param name="MepId"><see cref="Element.Id"/> of the mechanical element
/// at the opening, <see langword="null"/> when there is none.</param>
/// <param name="HostId"><see cref="Element.Id"/> of the host wall.</param>
/// <param name="Void">the opening's own void evidence; <see langword="null"/>
/// when there is none.</param>
/// <param name="By">the assessed overhang.</param>
/// <param name="Centre">passage centre.</param>
/// <param name="Message">the rule's sentence for the host pair, verbatim.</param>
public sealed record OpeningClash(
    string Status,
    string? MepId,
    string HostId,
    OpeningVoid? Void,
    double By,
    Vec3 Centre,
    string Message)
{
    /// <summary>A genuine resolve-point: <see cref="Status"/> is
    /// <c>missing</c> or <c>tooSmall</c>.</summary>
    public bool IsClash => Status is "missing" or "tooSmall";

    /// <summary>Identity of this assessment, derived from
    /// <see cref="MepId"/>|<see cref="HostId"/>|<see cref="Void"/>
    /// <see cref="OpeningVoid.Key"/>|<see cref="Status"/>.</summary>
    public string Key => $"{MepId ?? "-"}|{HostId}|{Void?.Key ?? "-"}|{Status}";

    /// <summary>Identity of the opening being assessed (MEP × host, or
    /// host × void when there is no MEP element), shared by every
    /// assessment of the same opening.</summary>
    public string PairKey =>
        MepId is null ? $"-|{HostId}|{Void?.Key}" : $"{MepId}|{HostId}";

    /// <summary>The reason a given link was not taken, when there is one.</summary>
    public string? Held { get; init; }

    /// <summary>This host pair's fit, or <see langword="null"/> when none
    /// was computed.</summary>
    public (double Along, double Across)? Fit { get; init; }

    /// <summary>Wire form of the clash. The void keys and <c>held</c> are
    /// written only when present.</summary>
    public JsonObject ToJson(IModelView m)
    {
        // Null MepId writes JSON null for mepId, mep and mepClass rather than dropping them, so
        // these keys are always present. Names and classes are looked up through the view on each
        // call, so the output follows the current model.
        JsonObject j = new()
        {
            ["key"]      = Key,
            ["status"]   = Status,
            ["mepId"]    = MepId,
            ["mep"]      = MepId is { } id ? m.Get(id)?.Name : null,
            ["mepClass"] = MepId is { } mid ? m.Get(mid)?.Class : null,
            ["hostId"]   = HostId,
            ["host"]     = m.Get(HostId)?.Name,
            ["hostClass"]= m.Get(HostId)?.Class,
            ["by"]       = Math.Round(By, 4),
            ["centre"]   = new JsonArray(Math.Round(Centre.X, 4), Math.Round(Centre.Y, 4), Math.Round(Centre.Z, 4)),
            ["message"]  = Message
        };
        // Without a void the mark, voidKind, openingId and selectId keys are absent, not null, so
        // readers must test for presence.
        if (Void is not null)
        {
            j["mark"]       = Void.Mark;
            j["voidKind"]   = Void.Kind;
            j["openingId"]  = Void.OpeningId;
            j["selectId"]   = Void.SelectId;
        }
        // Held is omitted entirely when null, matching the void keys.
        if (Held is not null) j["held"] = Held;
        return j;
    }
}
