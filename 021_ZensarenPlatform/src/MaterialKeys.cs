using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zensaren.Platform;

/// <summary>
/// What a single material reads as on a drawing: its own key where the drafter set
/// one, otherwise its number written through the project's key format.
///
/// A number is stored once it is committed and stays until the materials are
/// renumbered; a material without one takes the next free number, in name order.
/// </summary>
public static partial class MaterialKeys
{
    public const string NumberKey = "keyNo";
    public const string OwnKey = "key";
    public const string DefaultFormat = "{n}";
    public const int MaxOwn = 16;
    public const int MaxFormat = 24;

    [GeneratedRegex(@"\{n(?::(0{1,4}))?\}")]
    private static partial Regex Slot();

    /// <summary>
    /// The template a document has, or null — and a template that cannot be a
    /// template reads as none: too long, not exactly one placeholder, or carrying a
    /// separator the schedule splits — which would print a keytag that names two keys.
    /// </summary>
    public static string? FormatOf(JsonNode? n)
        => n is JsonValue v && v.TryGetValue<string>(out var s) && s.Trim() is { Length: > 0 and <= MaxFormat } t
           && Slot().Matches(t).Count == 1 && !t.Contains('|')
            ? t : null;

    /// <summary>The template in force: the drafting book's, else <see cref="DefaultFormat"/>.</summary>
    public static string FormatIn(Zensaren.Model.IModelView m) => DraftingResources.Book(m).MaterialKeyFormat ?? DefaultFormat;

    public static string Write(string format, int n)
        => Slot().Replace(format, x => x.Groups[1].Success
            ? n.ToString(x.Groups[1].Value, CultureInfo.InvariantCulture)
            : n.ToString(CultureInfo.InvariantCulture));

    /// <summary>The number a material carries, rounded to a whole number, or null —
    /// absent, below 1, or a million and above.</summary>
    public static int? Stored(Zensaren.Model.Entity mat)
        => mat.NumOrNull(NumberKey) is { } v && v >= 1 && v < 1e6 ? (int)Math.Round(v) : null;

    public static string? Own(Zensaren.Model.Entity mat) => mat.Str(OwnKey) is { } s && s.Trim().Length > 0 ? s.Trim() : null;

    /// <summary>Every material's number: stored where set, otherwise counted on from
    /// the highest stored one, in name order.</summary>
    public static Dictionary<string, int> Numbers(Zensaren.Model.IModelView m)
    {
        var all = m.OfClass("IfcMaterial").ToList();
        var n = new Dictionary<string, int>();
        // Two materials holding the same stored number both keep it; this loop takes them as they
        // are.
        foreach (var mat in all) if (Stored(mat) is { } k) n[mat.Id] = k;
        // Unnumbered materials start above the highest stored number and never fill gaps: stored 2
        // and 9 give the others 10, 11 and so on.
        var next = n.Count == 0 ? 1 : n.Values.Max() + 1;
        foreach (var mat in all.Where(x => !n.ContainsKey(x.Id))
                               .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                               .ThenBy(x => x.Id, StringComparer.Ordinal))
            n[mat.Id] = next++;
        return n;
    }

    public static string? KeyOf(Zensaren.Model.IModelView m, string? materialId,
                                IReadOnlyDictionary<string, int>? numbers = null)
    {
        var mat = materialId is null ? null : m.Get(materialId);
        if (mat is null || mat.Class != "IfcMaterial") return null;
        if (Own(mat) is { } own) return own;
        numbers ??= Numbers(m);
        // A material added after the dictionary was built is not in it and reads as having no key.
        return !numbers.TryGetValue(mat.Id, out var n) ? null : Write(FormatIn(m), n);
    }

    /// <summary>Every material's key, own or generated — the keytag's source.</summary>
    public static Dictionary<string, string> Keys(Zensaren.Model.IModelView m)
    {
        var numbers = Numbers(m);
        var format = FormatIn(m);
        // Both the own key and the number are computed for every material, so Numbers must cover
        // all of them or the indexer throws.
        return m.OfClass("IfcMaterial").ToDictionary(x => x.Id, x => Own(x) ?? Write(format, numbers[x.Id]));
    }

    /// <summary>Writes a number on every given material that has none yet, counting on
    /// from the highest stored one — returns how many. Numbers a material already has
    /// are never moved.</summary>
    public static int Freeze(ICommandContext ctx, IEnumerable<string> ids)
    {
        var m = ctx.Model;
        // Counted once before the loop and raised per material, so numbers written in this call
        // never collide with each other.
        var next = m.OfClass("IfcMaterial").Select(Stored)
            .Where(n => n is not null).Select(n => n!.Value).DefaultIfEmpty(0).Max() + 1;
        var done = 0;
        foreach (var id in ids.OfType<string>().Distinct())
        {
            var mat = m.Get(id);
            if (mat is null || mat.Class != "IfcMaterial") continue;
            if (Stored(mat) is not null) continue;
            var attrs = mat.CloneAttrs();
            attrs[NumberKey] = next++;
            ctx.Replace(mat.With(attrs: attrs));
            done++;
        }
        return done;
    }

    /// <summary>
    /// The schedule's order. Ordinary text order puts "RF-10" before "RF-02" and
    /// "Z10" before "Z2" — and the template may put a word first ("PODLOGA P2"), so
    /// the numbers inside a key are compared as numbers and not as text.
    /// </summary>
    public static int Compare(string? a, string? b)
    {
        // Null sorts after every string.
        if (a is null || b is null) return a is null ? (b is null ? 0 : 1) : -1;
        var i = 0;
        var j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                var s = i;
                var t = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;
                var x = a[s..i].TrimStart('0');
                var y = b[t..j].TrimStart('0');
                // Zeros are stripped first, so a longer run of digits is the larger number: "Z2" <
                // "Z10", and "02" equals "2".
                if (x.Length != y.Length) return x.Length.CompareTo(y.Length);
                var cmp = string.CompareOrdinal(x, y);
                // Runs equal in value but not in zeros, like "02" and "2", fall through and
                // compare on what follows.
                if (cmp != 0) return cmp;
            }
            else
            {
                var cmp = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                if (cmp != 0) return cmp;
                i++;
                j++;
            }
        }

        // When one key is a prefix of the other, the shorter sorts first.
        return (a.Length - i).CompareTo(b.Length - j);
    }

    public static string? DescriptionLine(Zensaren.Model.Entity mat)
        => mat.Str("description") is { } d
            ? d.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0)
            : null;

    /// <summary>The fields a title block can be built on — read by the keytag's own
    /// graphic and by the schedule's, so the two cannot disagree about what
    /// {materialKey} is.</summary>
    public static Dictionary<string, string> Fields(Zensaren.Model.IModelView m, Zensaren.Model.Entity mat, string key)
        => new(StringComparer.OrdinalIgnoreCase)
        {
            ["materialKey"] = key,
            ["materialName"] = mat.Name,
            ["materialDescription"] = DescriptionLine(mat) ?? "",
            [OwnKey] = key,
            ["name"] = mat.Name,
            ["description"] = DescriptionLine(mat) ?? "",
            ["category"] = mat.Str("category") ?? "",
        };

    /// <summary>Whether a placeholder reads a material rather than the sheet — by
    /// name, or anywhere in the title block's own template.</summary>
    public static bool Reads(string? field, string? template)
        => (field is not null && TagFields.Any(f => string.Equals(f, field, StringComparison.OrdinalIgnoreCase)))
           || (template is not null && TagFields.Any(f => template.Contains("{" + f, StringComparison.OrdinalIgnoreCase)));

    public static readonly string[] TagFields = ["materialKey", "materialName", "materialDescription"];

    /// <summary>
    /// Two materials cannot share a key: two keytags saying "P2" would each leave the
    /// other out of its schedule.
    /// </summary>
    private static void Unique(Zensaren.Model.IModelView m, Zensaren.Model.Entity mat, string key)
    {
        // The own key is compared against every generated key too, so a hand-set "3" clashes with
        // the material numbered 3.
        foreach (var (id, k) in Keys(m))
            if (id != mat.Id && string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                throw new CommandException($"„{key}” is the key of {m.Get(id)!.Name} already.");
    }

    public static void Register(IModuleRegistry r)
    {
        r.Query("material.keys", static (q, _) =>
        {
            var m = q.Model;
            var numbers = Numbers(m);
            var format = FormatIn(m);
            var rows = m.OfClass("IfcMaterial").Select(x => (x, key: Own(x) ?? Write(format, numbers[x.Id])))
                        .OrderBy(x => x.key, Comparer<string>.Create(Compare));
            return new JsonObject
            {
                ["format"] = format,
                ["rows"] = new JsonArray(rows.Select<(Zensaren.Model.Entity x, string key), JsonNode>(x => new JsonObject
                {
                    ["id"] = x.x.Id, ["name"] = x.x.Name, ["key"] = x.key, ["number"] = numbers[x.x.Id],
                    ["stored"] = Stored(x.x) is not null, ["own"] = Own(x.x),
                }).ToArray()),
            };
        });

        r.Command("material.setKey", "Change material key", static (ctx, a) =>
        {
            var mat = Spatial.Require(ctx.Model, (string)a["id"]!, "IfcMaterial");
            // A request that changes neither field is refused rather than saved as a no-op.
            if (!a.ContainsKey(OwnKey) && !a.ContainsKey("number"))
                throw new CommandException("Nothing to change: a key or a number.");
            var attrs = mat.CloneAttrs();
            if (a.ContainsKey("number"))
            {
                // An explicit null clears the number, and the material goes back to taking the
                // next free one.
                if (a["number"] is null) attrs.Remove(NumberKey);
                else if (Zensaren.Model.Json.Number(a["number"]) is { } num && num is >= 1
                         && num < 1e6 && Math.Abs(num - Math.Round(num)) < 1e-9)
                {
                    var n = (int)Math.Round(num);
                    // Only stored numbers are checked, so the material that now reads as this
                    // number by counting gets a new number on the next call to Numbers.
                    if (ctx.Model.OfClass("IfcMaterial").FirstOrDefault(x => x.Id != mat.Id && Stored(x) == n) is { } other)
                        throw new CommandException($"Number {n} is {other.Name}'s already.");
                    attrs[NumberKey] = n;
                }
                else throw new CommandException("A material's number is a whole number from 1.");
            }
            if (a.ContainsKey(OwnKey))
            {
                var own = ((string?)a[OwnKey])?.Trim();
                if (own is { Length: > 0 })
                {
                    // '|' is refused for the same reason as in the template, and '{' so the key
                    // cannot read as a placeholder.
                    if (own.Length > MaxOwn || own.Contains('|') || own.Contains('{'))
                        throw new CommandException($"A material's key is a short code of up to {MaxOwn} characters (F1, RF-02).");
                    attrs[OwnKey] = own;
                }
                else attrs.Remove(OwnKey);
            }
            var next = mat.With(attrs: attrs);
            // Uniqueness is checked only against an own key, after both changes are applied, so a
            // cleared key skips the check.
            if (Own(next) is { } key) Unique(ctx.Model, mat, key);
            ctx.Replace(next);
            return null;
        });

        // "Number all keys": every given material, or all of them, that has no number
        // yet gets one, in the order of the numbers they show now.
        r.Command("material.numberKeys", "Number material keys", static (ctx, a) =>
        {
            var numbers = Numbers(ctx.Model);
            var ids = a["ids"] is JsonArray arr ? arr.Select(x => (string?)x).OfType<string>().ToList()
                : ctx.Model.OfClass("IfcMaterial").Select(x => x.Id).ToList();
            // Ids unknown to Numbers are dropped. Sorting by the shown number means the new stored
            // numbers follow the order drafters already see.
            var done = Freeze(ctx, ids.Where(numbers.ContainsKey).OrderBy(id => numbers[id]));
            return new JsonObject { ["numbered"] = done };
        });

        // "Renumber keys": the stored numbers are closed up from 1, keeping their order.
        r.Command("material.renumberKeys", "Renumber material keys", static (ctx, _) =>
        {
            var courses = ctx.Model.OfClass("IfcMaterial").Where(x => Stored(x) is not null)
                .OrderBy(x => Stored(x)).ToList();
            var n = 0;
            foreach (var mat in courses)
            {
                n++;
                // A material that already has its new number is not rewritten; the count returned
                // is every numbered material, not only those changed.
                if (Stored(mat) == n) continue;
                var attrs = mat.CloneAttrs();
                attrs[NumberKey] = n;
                ctx.Replace(mat.With(attrs: attrs));
            }
            return new JsonObject { ["numbered"] = n };
        });
    }
}
