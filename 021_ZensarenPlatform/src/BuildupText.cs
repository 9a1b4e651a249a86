using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Zensaren.Drawing;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Platform
{

public sealed record BuildupEntry(int Layer, IReadOnlyList<string> Lines);

/// <summary>The content of the legend: the header lines, one entry per layer material, the footer lines.</summary>
public sealed record BuildupContent(IReadOnlyList<string> Header, IReadOnlyList<BuildupEntry> Entries, IReadOnlyList<string> Footer, bool Stack);

/// <summary>One line of the legend laid out: where it starts (the left edge of its wrapped
/// column, the baseline), its text, and what it is — header, entry, footer, its bullet.</summary>
public sealed record LaidText(double X, double Y, string Text, string Role, int Entry = -1);

/// <summary>The laid-out legend: every line with its position, the block's width and height.</summary>
public sealed record BuildupLayout(IReadOnlyList<LaidText> Texts, double Width, double Height, IReadOnlyList<double> EntryMid);

/// <summary>
/// A buildup laid out as text.
/// </summary>
public static class BuildupText
{
    /// <summary>The template field names of a layer, for a buildup's catalog.</summary>
    public static readonly string[] LayerFields = { "index", "material", "description", "thickness", "note", "function", "category", "layer" };

    /// <summary>The layer's function — the material's "category" (finish when it has none) or
    /// "core" for the core layer — or null when empty.</summary>
    public static string Function(IModelView m, BuildupLayer l, string material)
    {
        // Only the layer's main material is "core". Part-materials of the core layer fall through
        // to their catalog category.
        if (l.Core && material == l.Material) return "core";
        var mat = material is null ? null : m.Get(material);
        if (mat is null) return null;
        // A non-empty category wins over the finish test and is normalised to trimmed lowercase.
        var c = mat.Str("category"); if (c is { Length: > 0 }) return c.Trim().ToLowerInvariant();
        return Materials.IsFinish(mat) ? "finish" : null;
    }

    /// <summary>A layer's text fields for a material: <c>{index}</c>, <c>{material}</c> (the catalog name),
    /// <c>{description}</c>, <c>{thickness}</c>, <c>{note}</c>, <c>{function}</c>, <c>{category}</c>, and any
    /// catalog parameter by name.</summary>
    public static Func<string, string> Fields(IModelView m, Entity e, BuildupLayer l, string material, int number, string unit, string projectUnits)
    {
        var mat = material is null ? null : m.Get(material);
        var mf = mat is null ? null : MaterialFields.Of(mat);
        return field => field.Trim().ToLowerInvariant() switch
        {
            "index" => number.ToString(CultureInfo.InvariantCulture),
            "material" => mat?.Name ?? l.Name,
            "description" => mf?.Description ?? mat?.Name ?? l.Name,
            "thickness" => TagText.Length(l.Thickness, unit, projectUnits),
            "note" => l.Note,
            "function" => Function(m, l, material),
            "category" => mf?.Category,
            "layer" => l.Name,
            "class" or "mark" or "name" or "type" => TagText.Value(m, e, field, null, projectUnits, null),
            _ => mf?.Param(field) is { } p && TagText.ParamText(p.Stored, projectUnits) is { Length: > 0 } t
                      ? t
                      : TagText.Value(m, e, field, null, projectUnits, null) is { Length: > 0 } el ? el : null,
        };
    }

    /// <summary>Lay the buildup out — header lines, the layers in their order (<c>reversed</c> flips that)
    /// with their material's part-materials under each, the footer.</summary>
    public static BuildupContent Content(IModelView m, Entity e, TagType t, string projectUnits, IServices services = null, BuildUp buildUp = null)
    {
        var buildup = buildUp ?? Zensaren.Platform.BuildUps.Of(m, e, services);
        if (buildup is null) return null;
        var unit = t.Unit;
        var layers = t.Reversed ? ((IEnumerable<BuildupLayer>)buildup.Layers).Reverse().ToList() : buildup.Layers.ToList();
        var entries = new List<BuildupEntry>();
        foreach (var l in layers)
        {
            // Anything at or below 1e-9 counts as zero, so rounding noise does not show a layer.
            if (!t.ShowsZeroLayers && l.Thickness <= 1e-9) continue;
            foreach (var material in new[] { l.Material }.Concat(l.PartMaterials ?? Array.Empty<string>()))
            {
                // Numbering counts entries actually added, not layers. Skipped zero layers and
                // empty template results take no number, and each part-material gets its own
                // number.
                var lines = BuildupTemplate.Lines(t.Template,
                    Fields(m, e, l, material, entries.Count + 1, unit, projectUnits));
                // The entry keeps the layer's own index, which can differ from its bullet number.
                if (lines.Count > 0) entries.Add(new BuildupEntry(l.Index, lines));
            }
        }
        return new BuildupContent(BuildupTemplate.Lines(t.Header ?? "", f => TagText.Value(m, e, f, null, projectUnits, null) is { Length: > 0 } v ? v : null),
            entries, BuildupTemplate.Lines(t.Footer ?? "", f => TagText.Value(m, e, f, null, projectUnits, null) is { Length: > 0 } v ? v : null), buildup.Stack);
    }

    /// <summary>The width, in millimetres on the sheet, that <paramref name="s"/> takes at <paramref name="h"/> mm text height.
    /// Measured with real font metrics — the same <see cref="TextMeasure.Width"/> the vector renderer places text with —
    /// so that wrapping and the table column and every renderer's extents all agree.</summary>
    public static double Measure(string s, double h, bool bold) => TextMeasure.Width(s, h, null, bold, false);

    /// <summary>Is this word a unit — short, all letters (and °/·), optionally a closing dot — for wrapping to keep with its number?</summary>
    private static bool IsUnit(string w) => w.Length <= 8 && Regex.IsMatch(w, @"^[A-Za-z°/·%²³µμ]+[.,:;)]*$");

    /// <summary>Is this word a number — optional sign and decimal comma — for wrapping to keep with the "=" that precedes it?</summary>
    private static bool IsNumber(string w) => w.Length > 0 && (char.IsDigit(w[0]) || w[0] is '-' or '+' or '−'
                                                                                          && w.Any(char.IsDigit));

    /// <summary>
    /// The line the wrapping sees: the text as words, but with a quantity's number, the "=" of a pairing and the unit that
    /// follows it kept together as one word, so a line never ends in a lone "=" or a number parted from its unit.
    /// Joined by a single space, so drops nothing.
    /// </summary>
    public static List<string> Words(string text)
    {
        var raw = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var words = new List<string>();
        for (var i = 0; i < raw.Length; i++)
        {
            var w = raw[i];
            // A word joins the previous one when it is "=", when it follows an "=", or when it is
            // a unit after a number. For example "λ = 0,035 W/mK" stays one word, so the wrap can
            // never split it.
            var attach = words.Count > 0 && (w == "="
                                             || words[^1].EndsWith(" =", StringComparison.Ordinal)
                                             || words[^1] == "=")
                      || words.Count > 0 && IsUnit(w) && IsNumber(words[^1].Split(' ').Last());
            if (attach) words[^1] += " " + w; else words.Add(w);
        }
        return words;
    }

    /// <summary>Greedy word-wrap: a word joins the line while the line still fits the width, else starts the next one.</summary>
    public static List<string> Wrap(string text, double width, double h, bool bold)
    {
        var w = Words(text);
        var lines = new List<string>();
        var cur = "";
        foreach (var word in w)
        {
            var cand = cur.Length == 0 ? word : cur + " " + word;
            // The first word of a line is always taken, even when it alone is wider than the
            // width. A long unbreakable word therefore overflows rather than looping or being
            // dropped.
            if (cur.Length > 0 && Measure(cand, h, bold) > width) { lines.Add(cur); cur = word; }
            else cur = cand;
        }
        // Empty or all-space text yields no lines, so it adds nothing to the layout.
        if (cur.Length > 0) lines.Add(cur);
        return lines;
    }

    /// <summary>The bullet a legend item carries: a dash, its number, none, or a dot.</summary>
    public static string BulletOf(string bullet, int number) => bullet switch
    {
        "dash" => "–",
        "number" => number + ".",
        "none" => "",
        _ => "•",
    };

    /// <summary>Lay the legend out: every line's position, the block's extents, each entry's middle.</summary>
    public static BuildupLayout Lay(BuildupContent c, double h, bool bold, string bullet, double widthMm)
    {
        var step = 1.7 * h;                                 // baseline to baseline, the buildup line spacing
        double gap = 0.5 * h, y = h;                        // the first baseline sits one cap height below the rule
        var texts = new List<LaidText>();
        var entryMid = new List<double>();
        double widest = 0;
        // The width tracks the rightmost text end, so an overlong word widens the block beyond
        // widthMm.
        void Text(double x, string s, string role, int entry) { texts.Add(new LaidText(x, y, s, role, entry)); widest = Math.Max(widest, x + Measure(s, h, bold)); }
        void Step() => y += step;

        var first = true;

        foreach (var t in c.Header) foreach (var l in Wrap(t, widthMm, h, bold))
        {
            if (!first) Step();
            Text(0, l, "header", -1); first = false;
        }

        // The bullet column is as wide as the widest bullet over all numbers, plus 0.8 h. With
        // "number", "10." sets the width for "1." too, so all entry text lines up.
        var bw = bullet == "none" || c.Entries.Count == 0 ? 0.0
                                                          : Enumerable.Range(1, c.Entries.Count)
                                                              .Max(n => Measure(BulletOf(bullet, n), h, bold)) + 0.8 * h;
        // The text column never gets narrower than 8 text heights, even when the bullets take most
        // of the given width.
        var lw = Math.Max(widthMm - bw, 8 * h);
        for (var e = 0; e < c.Entries.Count; e++)
        {
            var linesLaid = 0;
            foreach (var s in c.Entries[e].Lines)
            {
                foreach (var l in Wrap(s, lw, h, bold))
                {
                    // The first line laid anywhere sits at y = h. Only later lines step down, so
                    // an empty header does not leave a blank line.
                    if (!first)
                    {
                        Step();
                        // Extra space separates the header from the first entry. It is added only
                        // once, at the entry's first line, and only if a header was laid.
                        if (linesLaid == 0 && e == 0 && c.Header.Count > 0) y += gap;
                    }
                    first = false;
                    if (linesLaid == 0)
                    {
                        // An entry's middle is half a text height above its first baseline, which
                        // is the height the bullet is centred on.
                        entryMid.Add(y - h / 2);
                        if (bw > 0) Text(0, BulletOf(bullet, e + 1), "bullet", e);
                    }
                    Text(bw, l, "line", e);
                    linesLaid++;
                }
            }
        }
        var gapped = true;
        foreach (var t in c.Footer) foreach (var l in Wrap(t, widthMm, h, bold))
        {
            if (!first)
            {
                Step();
                // Likewise, the first footer line gets the extra gap, but only when entries
                // precede it.
                if (gapped && c.Entries.Count > 0) y += gap;
            }
            first = false; gapped = false;
            Text(0, l, "footer", -1);
        }

        // The height adds 0.35 h below the last baseline for descenders. An empty legend has zero
        // height.
        return new BuildupLayout(texts, widest, texts.Count == 0 ? 0 : y + 0.35 * h, entryMid);
    }
}

}
