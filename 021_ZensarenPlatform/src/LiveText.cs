using System.Text;

namespace Zensaren.Platform;

/// <summary>
/// Live text in one place — the blocks a sheet's view writes in its own marks. A formula is
/// <c>{= … }</c>: a calculation, its result carried as what it is, a number or a text
/// (<see cref="Expr"/>), given a <c>|format</c> to display (.NET format).
/// <see cref="TitleBlocks.Fill"/> handles the plain forms.
/// </summary>
public static class LiveText
{
    /// <summary>
    /// Live text in any form: first each <c>{= …}</c> formula, its names resolved by
    /// <paramref name="resolve"/>, then the plain forms through <see cref="TitleBlocks.Fill"/>.
    /// What fails to resolve is added to <paramref name="unknown"/>.
    /// </summary>
    public static string Fill(string text, Func<string, (bool ok, string? value)> resolve,
        List<string>? unknown = null)
    {
        if (text.Contains("{=", StringComparison.Ordinal))
            text = Formulas(text, n => { var (ok, v) = resolve(n); return ok ? XValue.Read(v ?? "") : null; }, unknown);
        return TitleBlocks.Fill(text, resolve, unknown);
    }

    /// <summary>A value that is a number — a number, or a text that is one (<see cref="Zensaren.Model.Numbers"/>, wherever it came from).</summary>
    public static double? Number(string? v) => Zensaren.Model.Numbers.Parse(v, Zensaren.Model.NumberMode.Anywhere);

    /// <summary>A block's body and its <c>|format</c> — the last <c>|</c> after any quote; one inside a quoted text stays.</summary>
    public static (string body, string? format) SplitFormat(string body)
    {
        // A bar before the last quote is taken to sit inside a text and is left in the body.
        var quote = Math.Max(body.LastIndexOf('"'), body.LastIndexOf('\''));
        var bar = body.LastIndexOf('|');
        return bar > quote
            ? (body[..bar], body[(bar + 1)..])
            : (body, null);
    }

    /// <summary>The <c>{= …}</c> formulas in <paramref name="text"/>, each read and written as its <see cref="XValue"/> — a number, or a text — and <paramref name="range"/> what a `{=sum(A1:B9)}` reference names, the host's range table.</summary>
    public static string Formulas(string text, Func<string, XValue?> name, List<string>? unknown,
        Func<string, string, IReadOnlyList<XValue>?>? range = null)
    {
        var sb = new StringBuilder();
        int at = 0;
        while (at < text.Length)
        {
            int open = text.IndexOf("{=", at, StringComparison.Ordinal);
            if (open < 0) { sb.Append(text, at, text.Length - at); break; }
            sb.Append(text, at, open - at);
            int close = CloseOf(text, open + 2);
            // From an unclosed block onward, the rest of the text is copied unchanged, later
            // blocks included.
            if (close < 0) { sb.Append(text, open, text.Length - open); break; }   // unclosed: left as written
            var (formula, format) = SplitFormat(text[(open + 2)..close]);
            var (v, problem) = Expr.TryEvalValue(formula, name, range);
            if (v is { } value) sb.Append(Expr.Format(value, format));
            else { unknown?.Add("= " + formula.Trim() + (problem is not null ? " (" + problem + ")" : "")); sb.Append('<').Append(formula.Trim()).Append('>'); }
            at = close + 1;
        }
        return sb.ToString();
    }

    /// <summary>The index of the <c>}</c> that closes a block whose body begins at
    /// <paramref name="from"/> — quote-aware: a <c>}</c> inside a quoted text closes
    /// nothing (a block's body may be a title, and a title may hold any mark); -1 where
    /// the block is unclosed.</summary>
    public static int CloseOf(string text, int from)
    {
        char? quote = null;
        for (int k = from; k < text.Length; k++)
        {
            char ch = text[k];
            // Inside a quote, only the same quote character ends it; a doubled quote closes and
            // reopens, which gives the same result.
            if (quote is { } q) { if (ch == q) quote = null; continue; }
            if (ch is '"' or '\'') quote = ch;
            else if (ch == '}') return k;
        }
        return -1;
    }
}
