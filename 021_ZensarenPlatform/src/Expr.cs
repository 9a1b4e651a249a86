using System.Globalization;
using System.Text;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Computed live text. A small, safe evaluator for formulas over sheet names: `+ - * / % ^ (
/// )`, the comparisons `&lt; &lt;= &gt; &gt;= == !=`, `&amp;` joining texts, `and or not`,
/// quoted texts, the functions listed in <see cref="Signatures"/>, the constants
/// `pi true false`, and names that the caller resolves. 'Safe' is the point: a name is only
/// ever looked up through the caller's resolver — no field, no method, no reflection, so
/// `"System".Length` is a name lookup.
/// </summary>
public static class Expr
{
    /// <summary>The most a formula may nest, deeply enough that its recursion cannot run away.</summary>
    public const int MaxDepth = 64;
    /// <summary>The longest a formula's text may be — so a fuzzed or pasted document cannot make it walk without limit.</summary>
    public const int MaxLength = 2000;
    /// <summary>The longest a text value grown by <c>concat</c> or &amp; may be — a formula can double a piece of text, and a fuzzed document must not grow one without limit.</summary>
    public const int MaxText = 10000;

    /// <summary>
    /// The names a call may use; a word followed by "(" that is not here fails before its arguments
    /// are read, and the match is made in lower case.
    /// </summary>
    private static readonly string[] Functions =
        ["min", "max", "abs", "round", "floor", "ceil", "sqrt", "sin", "cos", "tan", "atan2",
         "if", "clamp",
         "concat", "text", "upper", "lower", "trim", "left", "right", "len", "pad",
         "sum", "average", "count"];

    /// <summary>The functions with their arguments — what the formula editor offers as it is typed.</summary>
    public static readonly IReadOnlyDictionary<string, string> Signatures =
        new Dictionary<string, string>
        {
            ["min"] = "min(a; b; …)",
            ["max"] = "max(a; b; …)",
            ["abs"] = "abs(x)",
            ["round"] = "round(x; decimals)",
            ["floor"] = "floor(x)",
            ["ceil"] = "ceil(x)",
            ["sqrt"] = "sqrt(x)",
            ["sin"] = "sin(degrees)",
            ["cos"] = "cos(degrees)",
            ["tan"] = "tan(degrees)",
            ["atan2"] = "atan2(y; x) → degrees",
            ["if"] = "if(condition; then; else)",
            ["clamp"] = "clamp(x; low; high)",
            ["concat"] = "concat(a; b; …)",
            ["text"] = "text(x; \"0.00\")",
            ["upper"] = "upper(text)",
            ["lower"] = "lower(text)",
            ["trim"] = "trim(text)",
            ["left"] = "left(text; n)",
            ["right"] = "right(text; n)",
            ["len"] = "len(text)",
            ["pad"] = "pad(x; n) → 007",
            ["sum"] = "sum(A1:A9; …)",
            ["average"] = "average(A1:A9; …)",
            ["count"] = "count(A1:A9; …)",
        };

    /// <summary>The function names — kept for the places that need the set alone.</summary>
    public static IReadOnlyList<string> FunctionNames => Functions;

    /// <summary>
    /// Evaluates a formula; <paramref name="name"/> resolves each name in it, or returns null
    /// where the name stands for nothing. A formula is not evaluated before: a reference
    /// inside it is resolved when the formula is.
    /// </summary>
    public static double Eval(string formula, Func<string, double?> name)
    {
        // A name the caller cannot resolve stays null, so the evaluator reports it as having no
        // value rather than reading it as zero.
        var v = EvalValue(formula, n => name(n) is { } x ? XValue.Of(x) : null);
        // Only a number may come out of this overload: a formula that ends in a text fails here,
        // even where it parsed.
        return v.Number ?? throw new ExprException($"„{formula.Trim()}” gives a text, not a number.");
    }

    /// <summary>
    /// Evaluates and gives the message; the formula can follow anything, so a broken one
    /// should cost a field, not the view — the readout says the formula and what is wrong.
    /// </summary>
    public static (double? value, string? problem) TryEval(string formula, Func<string, double?> name)
    {
        // Only ExprException is turned into a message; any other exception, one thrown by the
        // resolver included, still propagates.
        try { return (Eval(formula, name), null); }
        catch (ExprException x) { return (null, x.Message); }
    }

    /// <summary>
    /// Evaluates a formula of any value — a number or a text — with <paramref name="name"/>
    /// resolving each name, or returning null; no range is resolved.
    /// </summary>
    public static XValue EvalValue(string formula, Func<string, XValue?> name)
        => EvalValue(formula, name, null);

    /// <summary>The same, where <paramref name="range"/> resolves a range into its values.</summary>
    public static XValue EvalValue(string formula, Func<string, XValue?> name,
        Func<string, string, IReadOnlyList<XValue>?>? range)
    {
        // The length is checked before any parsing, so an over-long formula fails whatever it
        // holds.
        if (formula.Length > MaxLength) throw new ExprException($"A formula is at most {MaxLength} characters.");
        var p = new Parser(formula, name, range);
        // Evaluation happens while parsing: each value is computed as soon as its part is read, so
        // a name is resolved at the point where it stands.
        var v = p.Expression(0);
        p.SkipSpace();
        // Without this check a formula such as "1 2" would give 1 and drop the rest; the position
        // is reported 1-based.
        if (!p.End) throw new ExprException($"„{formula}”: something after the formula's end at {p.Pos + 1}.");
        return v;
    }

    /// <summary>The same, and gives the message where the formula cannot be read.</summary>
    public static (XValue? value, string? problem) TryEvalValue(
        string formula, Func<string, XValue?> name, Func<string, string, IReadOnlyList<XValue>?>? range = null)
    {
        try { return (EvalValue(formula, name, range), null); }
        catch (ExprException x) { return (null, x.Message); }
    }

    /// <summary>The sheet references a formula names, in the order they first appear — the dependency graph's edges.</summary>
    public static List<string> Names(string formula)
    {
        // A list, not a set, keeps the order in which names first appear; the Contains check drops
        // repeats.
        var found = new List<string>();
        try
        {
            // Every name resolves to 1 so evaluation runs on and reaches later names, and a value
            // that cannot be computed, such as a division by zero, stands as 1 as well; no range
            // resolver is passed, so a formula with a range stops at the range and keeps only the
            // names read before it.
            if (formula.Length > MaxLength) return found;
            var p = new Parser(formula, n =>
            {
                if (!found.Contains(n)) found.Add(n);
                return XValue.Of(1);
            }, null) { Lenient = true };
            p.Expression(0);
        }
        catch (ExprException) { /* the names read before the error are kept */ }
        return found;
    }

    /// <summary>The number, the way a sheet shows one: its format if given (.NET format), else up to three decimals, trimmed.</summary>
    public static string Format(double v, string? format)
    {
        // NaN and infinity show as a dash, so an overflow such as 10^400 never reaches the format.
        if (double.IsNaN(v) || double.IsInfinity(v)) return "—";
        if (format is { Length: > 0 })
            try { return v.ToString(format.Trim(), CultureInfo.InvariantCulture); }
            catch (FormatException) { /* a bad format is not an error: the default rule applies */ }
        // Rounds to three places, then drops trailing zeros: 2.50049 gives "2.5", and 3.0 gives
        // "3".
        return Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>A value the way it displays — its text, or its number by its kind.</summary>
    public static string Format(XValue v, string? format)
    {
        if (v.Text is { } t)
            return Numbers.Parse(t) is { } n ? Format(n, format) : t;   // a number text keeps the formatter
        return v.Number is { } x ? Format(x, format) : "";
    }

    /// <summary>Reads and evaluates one formula's text, left to right.</summary>
    private sealed class Parser
    {
        private readonly string s;
        private readonly Func<string, XValue?> name;
        private readonly Func<string, string, IReadOnlyList<XValue>?>? range;
        private int i, depth;
        public Parser(string s, Func<string, XValue?> name, Func<string, string, IReadOnlyList<XValue>?>? range)
        { this.s = s; this.name = name; this.range = range; }

        public int Pos => i;
        public bool End => i >= s.Length;

        /// <summary>Where set, an operator or function that cannot compute its value gives 1 instead of failing.</summary>
        public bool Lenient { get; init; }

        private XValue Safe(Func<XValue> f)
        {
            if (!Lenient) return f();
            try { return f(); }
            catch (ExprException) { return XValue.Of(1); }
        }

        public void SkipSpace() { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        private bool Eat(string tok)
        {
            SkipSpace();
            // The match is ordinal and case-sensitive, so "AND" is not the operator and reads as a
            // name.
            if (string.CompareOrdinal(s, i, tok, 0, tok.Length) != 0) return false;
            // a function or constant must end where its name ends — so it is not a variable
            // that merely begins with one ('input' is not 'in(…)')
            if (char.IsLetter(tok[0]) && i + tok.Length < s.Length)
            {
                var c = s[i + tok.Length];
                // The same characters a name may carry, so "and_x" or "pi.2" stay whole names.
                if (char.IsLetterOrDigit(c) || c == '.' || c == '_') return false;
            }
            i += tok.Length;
            return true;
        }

        /// <summary>Precedence-climbing: each operator knows the least it may bind, and right-associative ones (^) let their own level extend.</summary>
        public XValue Expression(int minPrec)
        {
            // Depth counts open Expression calls, nested brackets and function arguments included,
            // and unwinds with the matching decrement below.
            if (++depth > MaxDepth) throw new ExprException("A formula nests too deep.");
            var v = Unary();
            while (true)
            {
                SkipSpace();
                // Binary is searched in order, so "<=" must stand before "<" to be matched whole.
                var b = Binary.FirstOrDefault(t => t.prec >= minPrec && Peek(t.op));
                if (b.op is null) break;
                Eat(b.op);
                // Right-associative "^" parses its right side at its own level, so 2^3^2 is 2^9 =
                // 512; a left-associative operator parses it one level higher, so 8-3-2 is 3.
                var rhs = Expression(b.right ? b.prec : b.prec + 1);
                v = Safe(() => Apply(b.op, v, rhs));
            }
            depth--;
            return v;
        }

        /// <summary>
        /// Looks ahead without moving: the position is restored whether or not the token matched.
        /// </summary>
        private bool Peek(string tok) { var at = i; var ok = Eat(tok); i = at; return ok; }

        private static double Num(XValue v, string what)
            => v.Number ?? throw new ExprException($"„{v.Text}” is a text, not a number ({what}).");

        private static string Cap(string t)
            => t.Length <= Expr.MaxText ? t : throw new ExprException($"A formula's text is at most {Expr.MaxText} characters.");

        /// <summary>One side carried as a text that is not a number makes a comparison of the two textual: equality ignoring the case and the ends, and order along the alphabet — where otherwise the two compare as numbers.</summary>
        private static bool AsTexts(XValue a, XValue b) => (a.IsText && !a.IsNumericText) || (b.IsText && !b.IsNumericText);

        private static XValue Apply(string op, XValue a, XValue b)
        {
            // The cap is checked on the joined result, so two texts of 6000 characters each fail
            // even though neither is over the limit.
            if (op == "&") return XValue.Of(Cap(a.AsText + b.AsText));
            if (op == "and") return XValue.Of(a.Truth && b.Truth ? 1 : 0);
            if (op == "or") return XValue.Of(a.Truth || b.Truth ? 1 : 0);

            // a text that is a number still compares as a number — "5" == 5;
            // any other text makes the equality textual
            if ((op is "==" or "!=") && AsTexts(a, b))
            {
                var eq = string.Equals(a.AsText.Trim(), b.AsText.Trim(), StringComparison.OrdinalIgnoreCase);
                // op == "==" == eq reads as (op == "==") == eq, so "!=" gives 1 exactly where the
                // texts differ.
                return XValue.Of(op == "==" == eq ? 1 : 0);
            }
            // and, along the alphabet, where "beam" < "column"
            if (op is "<" or "<=" or ">" or ">=" && AsTexts(a, b))
            {
                var c = string.Compare(a.AsText.Trim(), b.AsText.Trim(), StringComparison.OrdinalIgnoreCase);
                var tt = op switch { "<" => c < 0, "<=" => c <= 0, ">" => c > 0, _ => c >= 0 };
                return XValue.Of(tt ? 1 : 0);
            }

            // Both sides must be numbers past this point; a non-numeric text reaching arithmetic
            // fails with the operator named.
            var x = Num(a, op);
            var y = Num(b, op);
            return XValue.Of(op switch
            {
                "+" => x + y,
                "-" => x - y,
                "*" => x * y,
                "/" => y != 0 ? x / y : throw new ExprException("A formula divides by zero."),
                "%" => y != 0 ? x - y * Math.Floor(x / y) : throw new ExprException("A formula divides by zero."),
                "^" => Math.Pow(x, y),
                // a comparison is a number: 1 where it holds, 0 where it does not — so it takes
                // and gives the same kind of value as the arithmetic, and an `if` tests it
                "<" => x < y ? 1 : 0,
                "<=" => x <= y ? 1 : 0,
                ">" => x > y ? 1 : 0,
                ">=" => x >= y ? 1 : 0,
                "==" => Math.Abs(x - y) < 1e-9 ? 1 : 0,
                "!=" => Math.Abs(x - y) >= 1e-9 ? 1 : 0,
                _ => throw new ExprException($"„{op}” is not an operator."),
            });
        }

        private XValue Unary()
        {
            // Unary minus binds tighter than "^", so -2^2 is (-2)^2 = 4.
            if (Eat("-")) return XValue.Of(-Num(Unary(), "-"));
            if (Eat("+")) return XValue.Of(Num(Unary(), "+"));
            // `not` negates the truth of what follows
            if (Eat("not")) return XValue.Of(Unary().Truth ? 0 : 1);
            return Primary();
        }

        private XValue Primary()
        {
            SkipSpace();
            if (End) throw new ExprException("A formula ends where a value was expected.");
            var c = s[i];
            if (c == '(')
            {
                i++;
                var v = Expression(0);
                return Eat(")") ? v : throw new ExprException("A bracket is not closed.");
            }
            // a text between quotes — straight or curly;
            // two of the same quote stand for one of it
            if (c is '"' or '\'' or '“' or '„')
            {
                // Both curly openers close with the same right curly quote; a straight quote
                // closes only with itself.
                var close = c is '“' or '„' ? '”' : c;
                var t = new StringBuilder();
                i++;
                while (true)
                {
                    if (i >= s.Length) throw new ExprException("A text in quotes is not closed.");
                    if (s[i] == close)
                    {
                        // A doubled closing quote inside the text stands for one literal quote:
                        // 'it''s' gives it's.
                        if (i + 1 < s.Length && s[i + 1] == close) { t.Append(close); i += 2; continue; }
                        i++;
                        break;
                    }
                    t.Append(s[i++]);
                }
                return XValue.Of(t.ToString());
            }
            // A leading '.' starts a number only when a digit follows, so ".5" is 0.5.
            if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
            {
                var from = i;
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                // An exponent is taken only where a digit or sign follows the 'e'; "1e" leaves the
                // 'e' to the next token and fails after the formula.
                if (i < s.Length && (s[i] is 'E' or 'e')
                    && i + 1 < s.Length
                    && (char.IsDigit(s[i + 1]) || s[i + 1] is '+' or '-'))
                {
                    i += 2;
                    while (i < s.Length && char.IsDigit(s[i])) i++;
                }
                // The scan also takes several dots, as in "1.2.3"; TryParse then rejects such a
                // text with a message.
                var text = s[from..i];
                return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                    ? XValue.Of(v)
                    : throw new ExprException($"„{text}” is not a number.");
            }
            if (char.IsLetter(c) || c == '_')
            {
                // a name may carry '.' or '_' inside it — "Beam.Roof.Span" is one name
                var from = i;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '.' || s[i] == '_')) i++;
                var word = s[from..i];
                SkipSpace();
                if (i < s.Length && s[i] == '(')
                {
                    // Function names match in any case, so "SUM(...)" works, while operators and
                    // constants are matched case-sensitively by Eat.
                    if (!Expr.Functions.Contains(word.ToLowerInvariant()))
                        throw new ExprException($"„{word}” is not a function ({string.Join(", ", Expr.Functions)}).");
                    i++;
                    var args = new List<XValue>();
                    SkipSpace();
                    if (!Eat(")"))
                    {
                        do
                        {
                            // Each argument is first tried as a range "A:B"; if that is not a
                            // range the position is restored and it parses as an ordinary
                            // expression.
                            var r = Range();
                            if (r is not null) args.AddRange(r);
                            else args.Add(Expression(0));
                        } while (Eat(";") || Eat(","));
                        if (!Eat(")")) throw new ExprException($"{word}(…) is not closed.");
                    }
                    return Safe(() => Call(word.ToLowerInvariant(), args));
                }
                // These constants are matched in any case, after the function check, so "pi(" is
                // still reported as not a function.
                if (word.Equals("pi", StringComparison.OrdinalIgnoreCase)) return XValue.Of(Math.PI);
                if (word.Equals("true", StringComparison.OrdinalIgnoreCase)) return XValue.Of(1);
                if (word.Equals("false", StringComparison.OrdinalIgnoreCase)) return XValue.Of(0);
                return name(word) ?? throw new ExprException($"„{word}” has no value here.");
            }
            throw new ExprException($"„{c}” cannot stand at {i + 1}.");
        }

        /// <summary>A range reference written as a function's argument — A1:B9, two names with a colon between: the values the host's range resolver gives for it.</summary>
        private IReadOnlyList<XValue>? Range()
        {
            SkipSpace();
            var start = i;
            var first = Word();
            SkipSpace();
            // Anything that is not word ':' word puts the position back, so the argument is read
            // as an expression.
            if (first is null || i >= s.Length || s[i] != ':') { i = start; return null; }
            i++;
            SkipSpace();
            var second = Word();
            SkipSpace();
            // A range must end the argument; "A1:B2+1" is not taken as a range.
            if (second is null || (i < s.Length && s[i] is not (')' or ';' or ','))) { i = start; return null; }
            // Once the text has the shape of a range, a missing resolver or a null answer is an
            // error, not a fallback.
            return range?.Invoke(first, second) ?? throw new ExprException($"„{first}:{second}” is not a range here.");
        }

        private static XValue Call(string f, List<XValue> v)
        {
            void Need(int lo, int hi) { if (v.Count < lo || v.Count > hi) throw new ExprException($"{f}(…) takes {(lo == hi ? lo.ToString(CultureInfo.InvariantCulture) : $"{lo} to {hi}")} values."); }
            double N(int k) => Num(v[k], f + "(…)");
            // Counts are rounded and kept between 0 and 10000, so left(t; -3) gives "" and pad
            // cannot grow past 10000 characters.
            int Round(int k) => (int)Math.Clamp(Math.Round(N(k)), 0, 10_000);
            switch (f)
            {
                case "min":
                    // The argument limit reuses MaxDepth, so at most 64 values may be given.
                    Need(1, Expr.MaxDepth);
                    return XValue.Of(Enumerable.Range(0, v.Count).Select(N).Min());
                case "max":
                    Need(1, Expr.MaxDepth);
                    return XValue.Of(Enumerable.Range(0, v.Count).Select(N).Max());
                case "abs":
                    Need(1, 1);
                    return XValue.Of(Math.Abs(N(0)));
                case "round":
                {
                    Need(1, 2);
                    var x = N(0);
                    if (v.Count == 1) return XValue.Of(Math.Round(x, MidpointRounding.AwayFromZero));
                    // a second argument between 0 and 1 is a step — round(2.36; 0.25) is 2.25 —
                    // otherwise it is decimal places
                    var step = N(1);
                    // A step of exactly 0 or 1, and a negative one, falls through to decimal
                    // places, clamped to 0–12.
                    if (step > 0 && step < 1)
                        return XValue.Of(Math.Round(x / step, MidpointRounding.AwayFromZero) * step);
                    return XValue.Of(Math.Round(x, (int)Math.Clamp(step, 0, 12), MidpointRounding.AwayFromZero));
                }
                case "floor":
                    Need(1, 1);
                    return XValue.Of(Math.Floor(N(0)));
                case "ceil":
                    Need(1, 1);
                    return XValue.Of(Math.Ceiling(N(0)));
                case "sqrt":
                    Need(1, 1);
                    if (N(0) < 0) throw new ExprException("sqrt(…) of a negative number.");
                    return XValue.Of(Math.Sqrt(N(0)));
                case "sin":
                    Need(1, 1);
                    return XValue.Of(Math.Sin(N(0) * Deg));
                case "cos":
                    Need(1, 1);
                    return XValue.Of(Math.Cos(N(0) * Deg));
                case "tan":
                    Need(1, 1);
                    return XValue.Of(Math.Tan(N(0) * Deg));
                case "atan2":
                    Need(2, 2);
                    return XValue.Of(Math.Atan2(N(0), N(1)) / Deg);
                // `if(condition; then; else)` — the chosen value as it is, number or text
                case "if":
                    Need(3, 3);
                    // All three arguments are already evaluated, so an error in the branch not
                    // taken still fails the formula.
                    return v[0].Truth ? v[1] : v[2];
                case "clamp":
                    Need(3, 3);
                    // The bounds are put in order first, so clamp(5; 10; 0) is the same as
                    // clamp(5; 0; 10).
                    return XValue.Of(Math.Clamp(N(0), Math.Min(N(1), N(2)), Math.Max(N(1), N(2))));
                // the same cap as a text grown with &
                case "concat":
                    Need(1, Expr.MaxDepth);
                    return XValue.Of(Cap(string.Concat(v.Select(x => x.AsText))));
                case "text":
                    Need(1, 2);
                    return XValue.Of(Format(v[0], v.Count > 1 ? v[1].AsText : null));
                case "upper":
                    Need(1, 1);
                    return XValue.Of(v[0].AsText.ToUpperInvariant());
                case "lower":
                    Need(1, 1);
                    return XValue.Of(v[0].AsText.ToLowerInvariant());
                case "trim":
                    Need(1, 1);
                    return XValue.Of(v[0].AsText.Trim());
                case "left":
                {
                    Need(2, 2);
                    var t = v[0].AsText;
                    return XValue.Of(t[..Math.Min(t.Length, Round(1))]);
                }
                case "right":
                {
                    Need(2, 2);
                    var t = v[0].AsText;
                    return XValue.Of(t[^Math.Min(t.Length, Round(1))..]);
                }
                case "len":
                    Need(1, 1);
                    return XValue.Of((double)v[0].AsText.Length);
                case "pad":
                    Need(2, 3);
                    // The fill is the first character of the third argument, or '0' where none is
                    // given; pad(7; 3) gives "007".
                    return XValue.Of(Format(v[0], null).PadLeft(Round(1), v.Count > 2 && v[2].AsText is { Length: > 0 } z ? z[0] : '0'));
                // the range functions — the cells a range names, numbers only
                case "sum":
                    // The range functions have no argument count check: with no arguments, sum and
                    // count give 0 and average fails.
                    return XValue.Of(v.Where(x => x.Number is not null).Sum(x => x.Number!.Value));
                case "average":
                {
                    var numbers = v.Where(x => x.Number is not null).Select(x => x.Number!.Value).ToList();
                    if (numbers.Count == 0) throw new ExprException("average(…) of no numbers.");
                    return XValue.Of(numbers.Average());
                }
                case "count":
                    return XValue.Of((double)v.Count(x => x.Number is not null));
                default:
                    throw new ExprException($"„{f}” is not a function.");
            }
        }

        /// <summary>
        /// The higher the number, the tighter the binding; the order within the array decides only
        /// which token matches first.
        /// </summary>
        private static readonly (string op, int prec, bool right)[] Binary =
        [
            ("or", 1, false), ("and", 2, false),
            ("<=", 3, false), (">=", 3, false), ("==", 3, false), ("!=", 3, false),
            ("<", 3, false), (">", 3, false),                       // compare along the alphabet, where the two are text
            ("&", 4, false),                                        // a text, a number or a name — so `"beam" & name & ".pdf"` reads as it is meant
            ("+", 5, false), ("-", 5, false),
            ("*", 6, false), ("/", 6, false), ("%", 6, false),
            ("^", 7, true),
        ];

        private string? Word()
        {
            var from = i;
            if (i < s.Length && (char.IsLetter(s[i]) || s[i] == '_'))
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '.' || s[i] == '_')) i++;
                return s[from..i];
            }
            return null;
        }
    }

    /// <summary>The trig functions run in degrees — the way a drawn angle is written.</summary>
    private const double Deg = Math.PI / 180;
}

/// <summary>A formula that cannot be evaluated — carrying the sentence a host shows.</summary>
public sealed class ExprException(string message) : Exception(message);
