using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform.Analysis;

/// <summary>
/// What happens at the two ends of a frame, one row per DOF
/// (ux, uy, uz, rx, ry, rz): <c>true</c> means released.
/// </summary>
public sealed record EndReleases(bool[] I, bool[] J, string Source)
{
    /// <summary>
    /// True when any DOF at either end is released; an all-fixed pair gives false.
    /// </summary>
    public bool Any => I.Any(x => x) || J.Any(x => x);

    /// <summary>
    /// Whether the member was judged a rod, a tie or a cable, working axially.
    /// </summary>
    public bool Axial { get; init; }

    /// <summary>
    /// The reason a set of releases leaves the member free to move, or null
    /// when it holds.
    /// </summary>
    public string? Unstable { get; init; }
}

/// <summary>
/// End releases of analytical frames: read from an entity's
/// <c>analysisReleases</c> attribute, or chosen by the member's kind.
/// </summary>
public static partial class FrameReleases
{
    public const string Key = "analysisReleases";

    /// <summary>
    /// The attribute that says outright whether a member works axially:
    /// a JSON boolean.
    /// </summary>
    public const string AxialKey = "analysisAxial";

    /// <summary>An element's own releases, ends "i" and "j" of its
    /// analysisReleases attribute. Nulls where the element has none and its
    /// frame gets the defaults.</summary>
    public static (bool[]? I, bool[]? J) Own(Entity? e)
    {
        // A missing attribute, or one that is not a JSON object, leaves both ends to the defaults.
        if (e?.Attrs[Key] is not JsonObject o)
            return (null, null);
        return (Parse(o["i"]), Parse(o["j"]));
    }
    /// <summary>
    /// Index order matches every six-element release array: translations 0 to 2, rotations 3 to 5.
    /// </summary>
    public static readonly string[] Dofs = ["ux", "uy", "uz", "rx", "ry", "rz"];

    /// <summary>
    /// Compared against the upper-cased predefined type, so the match ignores case.
    /// </summary>
    private static readonly string[] Ties = ["TIEBAR", "TIE_BAR", "SUSPENSION_CABLE", "STAY_CABLE", "SUSPENDER", "CABLE"];

    /// <summary>
    /// Each getter returns a new array, so a caller that changes one cannot alter the shared
    /// defaults.
    /// </summary>
    public static bool[] Fixed => [false, false, false, false, false, false];     // all fixed / all continuous
    public static bool[] Pinned => [false, false, false, false, true, true];      // free in both bending rotations
    public static bool[] PinnedStrong => [false, false, false, false, false, true];

    /// <summary>Whether a frame's member is a rod or a tie or a cable, working
    /// axially. By the element's own word when it has one; by its predefined
    /// type, or its type object's, naming a tie or a cable; and for a circular
    /// section, by being bracing in its type or its role.</summary>
    public static bool Axial(IModelView m, AnalyticalFrame src)
    {
        var e = m.Get(src.SourceId);
        // An explicit boolean overrides every other rule; a non-boolean value falls through to the
        // type checks.
        if (e?.Attrs[AxialKey] is JsonValue wt && wt.TryGetValue<bool>(out var axial)) return axial;
        var model = e == null ? null : m.RelatingOf(e.Id, "IfcRelDefinesByType");
        // The element's own predefined type wins unless it is empty, NOTDEFINED or USERDEFINED;
        // only then is the type object's used.
        string? pt = e?.PredefinedType is { Length: > 0 } p and not "NOTDEFINED" and not "USERDEFINED"
            ? p
            : model?.PredefinedType;
        if (pt != null && Ties.Contains(pt.ToUpperInvariant())) return true;
        if (src.Section.Shape.Kind != "circle") return false;
        // A circular section works axially only as bracing.
        var role = src.Role ?? "";
        // Role prefixes are matched case-sensitively, but "brac" anywhere in the role matches in
        // any case.
        return string.Equals(pt, "BRACE", System.StringComparison.OrdinalIgnoreCase) ||
               role.StartsWith("rbr:", System.StringComparison.Ordinal) ||
               role.StartsWith("wbr:", System.StringComparison.Ordinal) ||
               role.Contains("brac", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Source ids of all frames that should be pin-ended, resolving
    /// the axial classification for every frame's source once.</summary>
    public static HashSet<string> AxialMembers(AnalyticalModel am, IModelView m)
        => am.Frames.Select(f => f.Source).Distinct().Where(s => Axial(m, s)).Select(s => s.SourceId).ToHashSet();

    /// <summary>Parse one end as the analysis gives it: the name "fixed" or
    /// "pinned", or six booleans in DOF order. Null for anything else, so a
    /// bad value keeps the defaults rather than guessing.</summary>
    public static bool[]? Parse(JsonNode? n)
    {
        // A string other than "fixed" or "pinned" yields null rather than falling through to the
        // array check.
        if (n is JsonValue v && v.TryGetValue<string>(out var name))
            return name switch { "fixed" => Fixed, "pinned" => Pinned, _ => null };
        if (n is not JsonArray a || a.Count != 6) return null;
        var r = new bool[6];
        for (int i = 0; i < 6; i++)
        {
            // One non-boolean entry rejects the whole end, so a partly valid array never mixes
            // with defaults.
            if (a[i] is JsonValue jv && jv.TryGetValue<bool>(out var b)) r[i] = b; else return null;
        }
        return r;
    }

    public static JsonArray ToJson(bool[] r) => new(r.Select(x => (JsonNode?)x).ToArray());

    /// <summary>Why a pair of end releases leaves a frame free to move: a
    /// translation released at both ends, or a translation released at one
    /// end with its matching rotation released at both. Null when the frame
    /// is held.</summary>
    public static string? Unstable(bool[] i, bool[] j)
    {
        var free = new List<string>();
        // Only the translations ux, uy and uz are checked for release at both ends.
        for (int k = 0; k < 3; k++)
            if (i[k] && j[k]) free.Add(Dofs[k] + " released at both ends");
        // Pairs each transverse translation with the rotation that can carry it: uy with rz, uz
        // with ry. With rz released at both ends and uy at exactly one, the member can still swing
        // sideways.
        foreach (var (a, b) in new[] { (1, 5), (2, 4) })
            if (i[a] ^ j[a] && i[b] && j[b])
                free.Add(Dofs[a] + " released with " + Dofs[b] + " at both ends");
        return free.Count == 0 ? null
            : "its releases leave it free to move (" + string.Join("; ", free) + "): hold that degree of freedom at one end at least";
    }
}
