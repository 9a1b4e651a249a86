namespace Zensaren.Rebar;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

/// <summary>
/// A mark in the section reinforcement tag: a prefix followed by the piece's number. A piece's
/// number lives on its partition (<c>Rebars.Partition</c>); the prefix is chosen per settings
/// group (straight, L, U, stirrup, tie, polyline, other), and the mark text follows the
/// settings' pattern, "{prefix}{n}" by default.
/// </summary>
public static class RebarMarks
{
    /// <summary>The attribute a rebar's own prefix is stamped under.</summary>
    public const string PrefixKey = "markPrefix";

    /// <summary>The pattern used when the settings hold none.</summary>
    public const string DefaultPattern = "{prefix}{n}";

    /// <summary>The groups these settings cover, in settings order.</summary>
    public static readonly string[] Groups = ["straight", "L", "U", "stirrup", "tie", "polyline", "other"];

    // ———————————————————————— the prefix per element ————————————————————————

    /// <summary>The settings group of a rebar's declared shape. A `dot` and a `straight` bar are
    /// the straight group; a polyline, tie, stirrup and L/U are their own; else "other".</summary>
    public static string GroupOf(string shape) => shape switch
    {
        "straight" or "dot" => "straight",
        "polyline" or "tie" or "stirrup" or "L" or "U" => shape,
        _ => "other",
    };

    /// <summary>The prefix of one settings group — "" when nothing is set for it.</summary>
    public static string PrefixOf(RebarSettings st, string group) =>
        st.MarkPrefixes.TryGetValue(group, out var p) ? p : "";

    /// <summary>A rebar's own prefix when it carries one (stamped `markPrefix`), else its shape
    /// group's setting. "" for no setting / no prefix.</summary>
    public static string PrefixOf(RebarSettings st, Entity e)
    {
        var own = e.Str(PrefixKey);
        // A stamped prefix wins even when it trims to "", so an element can opt out of its group's
        // prefix.
        return own != null ? own.Trim() : PrefixOf(st, GroupOf(ShapeOf(e)));
    }

    /// <summary>
    /// A rebar set with no declared shape counts as straight; anything else without a shape falls
    /// to "other".
    /// </summary>
    private static string? ShapeOf(Entity e) => e.Str("shape")
        ?? (e.Class == "ZensarenRebarSet" ? "straight" : null);

    // ———————————————————————— the tag text ————————————————————————

    /// <summary>The wildcards a mark pattern may name, in `{token}` form.</summary>
    public static readonly string[] Tokens =
        ["prefix", "n", "partition", "d", "shape"];

    /// <summary>The shared mark text: any live formula via Zensaren.Platform.LiveText.Formulas, then
    /// the pattern's wildcards — {prefix}/{n}/{partition}/{d}/{shape}. The default pattern is just
    /// the prefix and the number; a pattern that resolves to nothing falls back to the number.
    /// </summary>
    public static string Text(RebarSettings st, string prefix, int n, string partition = "", double diameter = 0, string shape = "")
    {
        // Zero or a negative number means the piece has no mark, so there is no tag text at all.
        if (n <= 0) return "";
        var pattern = string.IsNullOrWhiteSpace(st.MarkPattern) ? DefaultPattern : st.MarkPattern;
        // The default pattern skips formula and token work, so "{prefix}{n}" with prefix "T" and n
        // 12 gives "T12".
        if (pattern == DefaultPattern)
            return prefix + n.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Formulas run before the plain tokens are replaced, so a formula reads token values
        // through MarkValue rather than through text already substituted into the pattern.
        var resolved = pattern.Contains("{=", StringComparison.Ordinal)
            ? LiveText.Formulas(pattern, MarkValue, null, null)
            : pattern;
        foreach (var t in Tokens)
            resolved = resolved.Replace("{" + t + "}", TokenValue(t).text, StringComparison.Ordinal);

        resolved = resolved.Trim();
        // A pattern whose tokens all resolve to empty, such as "{prefix}" with no prefix, still
        // shows the number.
        return resolved.Length > 0
            ? resolved
            : n.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // A formula reads the same tokens the pattern does.
        XValue? MarkValue(string name)
        {
            var v = TokenValue(name);
            // Unknown names yield null, and the formula engine decides what null means.
            return v.named && v.text != null ? XValue.Read(v.text) : null;
        }

        // The value of one token; {d} is the diameter in whole millimetres.
        (bool named, string? text) TokenValue(string name)
        {
            return name switch
            {
                "prefix" => (true, prefix),
                "n" => (true, n.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                "partition" => (true, partition),
                "d" => (true, Math.Round(diameter * 1000).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                "shape" => (true, shape),
                _ => (false, null),
            };
        }
    }

    /// <summary>A rebar's tag text — its own prefix, mark, partition, diameter and shape group.</summary>
    public static string TextOf(RebarSettings st, Entity e) =>
        Text(st, PrefixOf(st, e), Rebars.Mark(e), Rebars.Partition(e), e.NumOrNull("diameter") ?? 0, GroupOf(ShapeOf(e)));

    /// <summary>The beam stirrup's tag text — the stirrup group's prefix.</summary>
    public static string StirrupText(RebarSettings st, int n, string partition, double d) =>
        Text(st, PrefixOf(st, "stirrup"), n, partition, d, "stirrup");

    /// <summary>The column bars' tag text — the straight group's prefix.</summary>
    public static string ColumnBarsText(RebarSettings st, int n, string partition, double d) =>
        Text(st, PrefixOf(st, "straight"), n, partition, d, "straight");

    // ———————————————————————— the settings blob ————————————————————————

    /// <summary>Merge a settings-form patch onto the current settings → the new (pattern,
    /// prefixes) — both optional: an absent key keeps what is there, an empty pattern restores
    /// the default, an empty prefix deletes that group's entry.</summary>
    public static (string Pattern, Dictionary<string, string> Prefixes) Patch(RebarSettings now, JsonNode node)
    {
        var pattern = now.MarkPattern;
        // The prefixes are copied so a rejected patch leaves the current settings untouched.
        var prefixes = new Dictionary<string, string>(now.MarkPrefixes);
        if (node is not JsonObject o) return (pattern, prefixes);
        if (o.ContainsKey("pattern"))
        {
            var p = ((string?)o["pattern"])?.Trim();
            if (string.IsNullOrEmpty(p)) p = DefaultPattern;
            // A pattern must show the number directly or may compute it in a formula; an empty
            // pattern becomes the default before this check, so it always passes.
            if (!p.Contains("{n}", StringComparison.Ordinal) && !p.Contains("{=", StringComparison.Ordinal))
                throw new CommandException("A mark's pattern holds its number: {n}.");
            if (p.Length > 40) throw new CommandException("A mark's pattern is 40 characters at most.");
            pattern = p;
        }
        if (o["prefixes"] is JsonObject obj)
            foreach (var (k, v) in obj)
            {
                // Every entry is validated before it is applied, and an unknown group aborts the
                // whole patch. Earlier entries were only applied to the copy, so the current
                // settings stay unchanged.
                if (!Groups.Contains(k))
                    throw new CommandException($"Prefixes are set for {string.Join(", ", Groups)}, not „{k}”.");
                var p = ((string?)v)?.Trim() ?? "";
                if (p.Length > 8) throw new CommandException("A mark's prefix is 8 characters at most.");
                // An empty or null prefix removes the entry, which lets PrefixOf fall back to "".
                if (p.Length == 0) prefixes.Remove(k); else prefixes[k] = p;
            }
        return (pattern, prefixes);
    }

    /// <summary>The numbers a prefix still holds in a partition: every rebar whose prefix resolves
    /// to it, plus the highest stirrup mark (stirrup group) and column bars mark (straight
    /// group).</summary>
    public static IEnumerable<int> Held(IModelView m, RebarSettings st, string partition, string prefix)
    {
        foreach (var r in m.OfClass("ZensarenRebar").Concat(m.OfClass("ZensarenRebarRun")).Concat(m.OfClass("ZensarenRebarSet")))
            if (Rebars.Partition(r) == partition && PrefixOf(st, r) == prefix) yield return Rebars.Mark(r);
        // These yield only the single highest mark of each kind, not every number they hold.
        if (PrefixOf(st, "stirrup") == prefix) yield return TypeStirrups.HighestMark(m, partition);
        if (PrefixOf(st, "straight") == prefix) yield return ColumnBars.HighestMark(m, partition);
    }

    /// <summary>Project maintenance — <c>rebar-renumber</c>. Re-numbers the rebars of each
    /// (partition, prefix) group from 1 upward, in their old order, skipping the numbers the
    /// stirrup specs and column bar sets of that group hold. Returns the count of rebars
    /// changed.</summary>
    public static int Renumber(ICommandContext ctx, string? partition)
    {
        var m = ctx.Model;
        var st = RebarSettings.Of(m);
        int changed = 0;
        // The list is built before any rebar is replaced, so the replacements cannot alter the
        // sequence being grouped.
        foreach (var g in m.OfClass("ZensarenRebar").Concat(m.OfClass("ZensarenRebarRun")).Concat(m.OfClass("ZensarenRebarSet")).ToList()
            .GroupBy(e => (Part: Rebars.Partition(e), P: PrefixOf(st, e))))
        {
            // The filter is trimmed but the group key is not, so a partition stored with
            // surrounding spaces never matches a filter.
            if (partition != null && g.Key.Part != partition.Trim()) continue;
            // Every number other element types hold in this (partition, prefix).
            var held = new HashSet<int>();
            // The stirrup specs of beam and column types claim numbers only when the stirrup
            // group's prefix equals this group's prefix. A spec's own mark and its inner marks are
            // all held.
            if (PrefixOf(st, "stirrup") == g.Key.P)
            {
                foreach (var t in m.OfClass("IfcBeamType").Concat(m.OfClass("IfcColumnType")))
                    if ((t.Str("stirrupsPartition")?.Trim() ?? "") == g.Key.Part
                        && StirrupSpec.Of(t) is { Enabled: true } spec)
                        foreach (var n in (spec.InnerMarks ?? Array.Empty<int>()).Prepend(spec.Mark))
                            held.Add(n);
            }
            // Column bar sets claim numbers only under the straight group's prefix, and each
            // enabled set holds one mark.
            if (PrefixOf(st, "straight") == g.Key.P)
            {
                foreach (var t in m.OfClass("IfcColumnType"))
                    if ((t.Str("columnBarsPartition")?.Trim() ?? "") == g.Key.Part
                        && ColumnBarsSpec.Of(t) is { Enabled: true } bars)
                        held.Add(bars.Mark);
            }
            var taken = new Dictionary<int, int>();
            int next = 1;
            // Old marks are taken in ascending order, so the lowest old mark gets the lowest free
            // number and the relative order survives. Held numbers are skipped, so with held {2}
            // old marks 4, 7, 9 become 1, 3, 4.
            foreach (var n in g.Select(Rebars.Mark).Distinct().Order())
            {
                while (held.Contains(next)) next++;
                // A number shared by several rebars maps once, so rebars that shared a mark still
                // share their new one.
                taken[n] = next++;
            }
            // Re-write only where the number actually changes.
            foreach (var r in g)
                if (taken[Rebars.Mark(r)] is var d && d != Rebars.Mark(r))
                {
                    var attrs = r.CloneAttrs();
                    attrs["mark"] = d;
                    ctx.Replace(r.With(null, attrs, null));
                    changed++;
                }
        }
        return changed;
    }
}
