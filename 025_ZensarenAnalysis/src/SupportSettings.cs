using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Analysis;

/// <summary>
/// How a structural node is supported, kept as an attribute (<c>analysisSupport</c>)
/// of footings, slabs on the ground and column bases. Six springs <c>kx, ky, kz</c> and
/// <c>krx, kry, krz</c> in kN/m and kN·m/rad — 0 means free, up to <see cref="MaxStiffness"/>;
/// Winkler's <c>ks</c> in kN/m³ stands in for the ground under a footing or slab.
/// A support may also be flagged as working in compression only.
/// </summary>
public sealed record SupportSettings(double?[]? Springs, double? Winkler, bool CompressionOnly)
{
    public const string Key = "analysisSupport";
    /// <summary>
    /// The same bound caps the Winkler modulus in Write.
    /// </summary>
    public const double MaxStiffness = 1e12;          // a "fixed" rotation is large, not infinite
    public static readonly string[] Classes = ["IfcFooting", "IfcSlab", "ZensarenSteelNode"];  // what may hold a support

    /// <summary>
    /// True when at least one setting is present; Of uses it to return null for an empty support.
    /// </summary>
    public bool Any => Springs != null || Winkler.HasValue || CompressionOnly;

    public static SupportSettings? Of(Entity? e)
    {
        if (e?.Attrs[Key] is not JsonObject o) return null;
        double?[]? springs = null;
        if (o["springs"] is JsonArray a && a.Count == 6)
            springs = [.. a.Select(x =>
                    Json.Number(x) is var v && v is { } f && double.IsFinite(f) && f >= 0 ? v : null)];
        var winkler = Json.Number(o["winkler"]) is { } w && double.IsFinite(w) && w > 0 ? w : (double?)null;
        var co = o["compressionOnly"] is JsonValue cv && cv.TryGetValue<bool>(out var c) && c;
        var s = new SupportSettings(springs, winkler, co);
        // A stored object holding nothing usable reads as no support, the same as one that is
        // absent.
        return s.Any ? s : null;
    }

    public JsonObject ToJson() =>
        new() {
            ["springs"] = Springs == null ? null : new JsonArray([.. Springs.Select(x => x.HasValue ? (JsonNode)x.Value : null)]),
            ["winkler"] = Winkler,
            ["compressionOnly"] = CompressionOnly
        };

    /// <summary>Typical moduli of subgrade reaction by soil (kN/m³) — a starting point for the user.</summary>
    public static JsonArray Typical() =>
        new([.. new (string Soil, int Min, int Max) [] {
            ("loose sand", 4800, 16000), ("medium dense sand", 9600, 80000),
            ("dense sand", 64000, 128000), ("clayey medium dense sand", 32000, 80000),
            ("silty medium dense sand", 24000, 48000), ("clay, qu ≤ 200 kPa", 12000, 24000),
            ("clay, 200 < qu ≤ 800 kPa", 24000, 48000), ("clay, qu > 800 kPa", 48000, 96000)
        }.Select(x => (JsonNode)new JsonObject { ["soil"] = x.Soil, ["min"] = x.Min, ["max"] = x.Max })]);

    /// <summary>Put (or take away) a support on the nodes (set command).</summary>
    public static void Write(ICommandContext ctx, JsonObject a)
    {
        // The selection must be non-empty and at least one of the three settings must be named; a
        // setting given as null counts, and clears it.
        var ids = Args.Ids(a);
        if (ids.Count == 0) throw new CommandException("Select the footings, column bases or slabs on the ground.");
        if (!a.ContainsKey("springs") && !a.ContainsKey("winkler") && !a.ContainsKey("compressionOnly"))
            throw new CommandException("Say the springs, the modulus of subgrade reaction (winkler), compressionOnly or some of them.");
        // Validation happens once, before the loop, so that a bad value rejects the whole command
        // before any element is touched.
        JsonArray? springs = null;                     // null entry: as the support holds it; null array: no springs
        if (a["springs"] is JsonArray arr)
        {
            if (arr.Count != 6) throw new CommandException("The springs are six stiffnesses [kx, ky, kz, krx, kry, krz] (kN/m, kN·m/rad; null: as the support holds it, 0: free).");
            springs = [];
            foreach (var j in arr)
                if (j == null) springs.Add(null);
                else if (Json.Number(j) is not { } s || !double.IsFinite(s) || s < 0 || s > MaxStiffness)
                    throw new CommandException("A spring's stiffness is a number from 0 up (kN/m, kN·m/rad).");
                else springs.Add(s);
        }
        else if (a.ContainsKey("springs") && a["springs"] != null) throw new CommandException("The springs are six stiffnesses [kx, ky, kz, krx, kry, krz], or null.");
        double? ks = null;
        if (a["winkler"] is { } wj)
        {
            if (Json.Number(wj) is not { } w || !double.IsFinite(w) || w <= 0 || w > MaxStiffness)
                throw new CommandException("The modulus of subgrade reaction ks is a number of kN/m³ above 0.");
            ks = w;
        }
        bool? co = null;                                  // null: the flag is let be
        if (a["compressionOnly"] is { } cj)
        {
            if (cj is not JsonValue cv || !cv.TryGetValue<bool>(out var b)) throw new CommandException("compressionOnly is true, false or null.");
            co = b;
        }
        // Every id is checked inside the loop, so an error on a later element throws after earlier
        // elements have already been replaced.
        foreach (var id in ids)
        {
            var e = ctx.Model.Get(id) ?? throw new CommandException("There is no " + id + ".");
            if (!Classes.Contains(e.Class)) throw new CommandException("„" + e.Name + "” is no footing, column base or slab: springs are a support's.");
            // Only a non-null springs value is refused on a slab; sending springs as null still
            // clears any springs the slab holds.
            if (e.Class == "IfcSlab" && a.ContainsKey("springs") && a["springs"] != null)
                throw new CommandException("A slab on the ground takes Winkler's ks (winkler), not springs.");
            if (e.Class == "ZensarenSteelNode" && ks != null) throw new CommandException("A column base takes springs, not Winkler's ks: it has no footprint.");
            var attrs = e.CloneAttrs();
            // The existing support object is cloned so that keys not named in the command stay as
            // they were, and so that the entity's own attributes are never edited in place.
            var support = attrs[Key] is JsonObject so ? (JsonObject)so.DeepClone() : new JsonObject();
            if (a.ContainsKey("springs"))
            {
                // The parsed array is cloned for each element, because a JsonNode can belong to
                // only one parent and the same array would otherwise be attached to several
                // supports.
                if (springs == null) support.Remove("springs"); else support["springs"] = springs.DeepClone();
            }
            if (a.ContainsKey("winkler"))
            {
                if (ks == null) support.Remove("winkler"); else support["winkler"] = ks;
            }
            if (a.ContainsKey("compressionOnly"))
            {
                // Only a true flag is stored: false or null both remove the key, so a support with
                // no other settings ends up with no attribute at all.
                if (co != true) support.Remove("compressionOnly"); else support["compressionOnly"] = true;
            }
            // The key is removed first and written back only when something is left, so an emptied
            // support leaves no empty object behind.
            attrs.Remove(Key);
            if (support.Count > 0) attrs[Key] = support;
            ctx.Replace(e.With(attrs: attrs));
        }
    }
}

/// <summary>
/// An element that works in one sense only (`analysisOnly`): tension or compression.
/// </summary>
public static class OneWay
{
    public const string Key = "analysisOnly";
    public static readonly string[] Choices = ["tension", "compression"];

    public static string? Of(Entity? e) =>
        e?.Attrs[Key] is JsonValue v && v.TryGetValue<string>(out var s) && Choices.Contains(s) ? s : null;
}

/// <summary>
/// Whether a wall is analysed as a sheeting wall holding its retained ground (`analysisSheeting`).
/// </summary>
public static class SheetingSettings
{
    public const string Key = "analysisSheeting";

    public static bool Of(Entity? e) =>
        e?.Attrs[Key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
}

/// <summary>
/// A combination the user makes by name: factors on the project's own load cases
/// (Attrs `kind`, `factors`: [{caseId, factor}]).
/// </summary>
public sealed record UserCombination(string Id, string Name, string Kind,
    IReadOnlyList<(string CaseId, double Factor)> Factors)
{
    public string Key => UserCombinations.KeyPrefix + Id;
}

public static class UserCombinations
{
    public const string Class = "IfcStructuralLoadGroup";
    public const string KeyPrefix = "user/";
    public const string Uls = "uls", SlsCharacteristic = "sls-characteristic",
        SlsFrequent = "sls-frequent", SlsQuasi = "sls-quasi",
        Seismic = "seismic", Accidental = "accidental";
    public static readonly string[] Kinds = [Uls, SlsCharacteristic, SlsFrequent, SlsQuasi, Seismic, Accidental];

    /// <summary>Whether a kind is an ultimate one (ULS or accidental).</summary>
    public static bool Ultimate(string kind) => kind is Uls or Accidental;

    public static UserCombination Read(Entity e)
    {
        string id = e.Id, name = e.Name;
        var k = e.Str("kind");
        // An unknown or missing kind reads as ULS, so reading never fails on a stored value that
        // writing would refuse.
        var kind = k != null && Kinds.Contains(k) ? k : Uls;
        // Entries without a caseId or with a non-finite factor are dropped rather than failing the
        // read.
        var list = e.Attrs["factors"] is JsonArray a
            ? [.. a.OfType<JsonObject>().Select(x => (id: (string?)x["caseId"], f: Json.Number(x["factor"])))
                .Where(x => x.id != null && x.f is { } f && double.IsFinite(f))
                .Select(x => (x.id!, x.f!.Value))]
            : new List<(string, double)>();
        return new UserCombination(id, name, kind, list);
    }

    public static List<UserCombination> All(IModelView m) =>
        [.. m.OfClass(Class).Select(Read)];

    /// <summary>
    /// The combination to write: name, kind and factors with defaults from the
    /// previous one; names unique among the user combinations, factors on the
    /// project's own cases, between −100 and 100 (a seismic combination may end up
    /// with no case in it).
    /// </summary>
    public static (string Name, JsonObject Attrs) Write(JsonObject a, IModelView m, Entity? was = null)
    {
        var attrs = was?.CloneAttrs() ?? new JsonObject();
        var name = a.ContainsKey("name") ? ((string?)a["name"])?.Trim() : was?.Name;
        if (string.IsNullOrEmpty(name)) throw new CommandException("Every combination needs a name.");
        // The combination being edited is skipped, so renaming it to its own name with a change of
        // case is allowed.
        if (All(m).Any(c => c.Id != was?.Id &&
                string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new CommandException("There is a combination „" + name + "” already.");
        // An explicit null kind is refused below rather than falling back to ULS.
        var kind = a.ContainsKey("kind") ? (string?)a["kind"] : was?.Str("kind") ?? Uls;
        if (kind == null || !Kinds.Contains(kind))
            throw new CommandException("A combination's kind is " + string.Join(", ", Kinds) + ".");
        attrs["kind"] = kind;
        // A new combination must always bring its factors; an edit leaves the stored factors
        // untouched unless factors are sent.
        if (a.ContainsKey("factors") || was == null)
        {
            if (a["factors"] is not JsonArray list)
                throw new CommandException("A combination's factors are a list: [{caseId, factor}].");
            var cases = m.OfClass("IfcStructuralLoadCase").Select(e => e.Id).ToHashSet();
            var ids = new HashSet<string>();
            var kept = new JsonArray();
            foreach (var j in list)
            {
                var i = (string?)j?["caseId"];
                if (i == null || !cases.Contains(i))
                    throw new CommandException("A combination's factor is on a load case of the project (caseId).");
                if (!ids.Add(i)) throw new CommandException("A combination takes each load case once.");
                if (Json.Number(j!["factor"]) is not { } f || !double.IsFinite(f) || Math.Abs(f) > 100)
                    throw new CommandException("A combination's factor is a number (from −100 to 100).");
                // A factor below 1e-12 in size is validated and then dropped, so a case given as 0
                // counts against duplicates but is not stored.
                if (Math.Abs(f) < 1e-12) continue;                  // no load: no factor
                kept.Add(new JsonObject { ["caseId"] = i, ["factor"] = f });
            }
            // Only a seismic combination may be left with no factors, for example when every
            // factor given was 0.
            if (kept.Count == 0 && kind != Seismic)
                throw new CommandException("A combination takes at least one load case with a factor.");
            attrs["factors"] = kept;
        }
        return (name, attrs);
    }
}
