/*
 * Resolves a field token for one model entity to a FieldValue by trying sources in a fixed order:
 * formulas, session overrides in Own, derived fields, templates, parameter reads, and then tag
 * text. The entity's type relation and its quantity lookup are fetched lazily and cached, so
 * repeated Value calls do not repeat those model queries.
 */
using Zensaren.Model;

namespace Zensaren.Platform;

public sealed class ElementFields
{
    private readonly IQueryContext _q;
    private readonly Zensaren.Model.Entity _e;
    private readonly string _units;
    private Zensaren.Model.Entity? _type;
    /// <summary>
    /// Separates "not yet looked up" from a null type result, so an entity without a type relation
    /// is queried only once.
    /// </summary>
    private bool _typed;
    private Func<string, double?>? _quantities;

    public ElementFields(IQueryContext q, Zensaren.Model.Entity e, string units)
    { _q = q; _e = e; _units = units; }

    public ElementFields(IQueryContext q, Zensaren.Model.Entity e)
        : this(q, e, DraftingResources.Book(q.Model).Units) { }

    public Zensaren.Model.Entity Element => _e;

    public IReadOnlyDictionary<string, FieldValue>? Own { get; init; }

    /// <summary>
    /// Tries an exact key match first, then a case-insensitive scan; a default pair (null Key)
    /// means no match.
    /// </summary>
    private FieldValue? OwnValue(string name)
    {
        if (Own == null) { return null; }
        if (Own.TryGetValue(name, out var direct)) { return direct; }
        var kv = Own.FirstOrDefault(
            k => string.Equals(k.Key, name, StringComparison.OrdinalIgnoreCase));
        return kv.Key == null ? null : kv.Value;
    }

    public Zensaren.Model.Entity? Type
    {
        get
        {
            if (!_typed)
            {
                _type = _q.Model.RelatingOf(_e.Id, "IfcRelDefinesByType");
                _typed = true;
            }
            return _type;
        }
    }

    public Func<string, double?> Quantities => _quantities ??= ParamFormulas.Quantities(_q, _e.Id);

    /// <summary>
    /// "{= a+b }" gives "a+b" and "=x" gives "x"; because the first '}' must be the last character,
    /// "{=a}b}" yields null.
    /// </summary>
    public static string? FormulaOf(string token)
    {
        var t = token.Trim();
        if (t.StartsWith("{=", StringComparison.Ordinal) && t.EndsWith('}') &&
            t.IndexOf('}') == t.Length - 1)
            return t[2..^1].Trim();
        return t.StartsWith('=') ? t[1..].Trim() : null;
    }

    public FieldValue Value(string token)
    {
        var m = _q.Model;
        var name = token.Trim();
        if (name.Length == 0) { return FieldValue.Missing; }
        if (FormulaOf(name) is { } body) { return Formula(body); }

        if (OwnValue(name) is { } own) { return own; }

        if (DerivedFields.Value(_q, _e, name) is { } derived) { return FieldValue.OfText(derived); }

        if (ParamFormulas.IsTemplate(name))
        { return FieldValue.OfText(TagText.Fill(name, m, _e, null, _units, Quantities)); }

        var hit = ParamFormulas.Read(m, _e, Type, Quantities, name);
        // A number is returned only when the text is absent or numeric; otherwise tag text is
        // tried before falling back to the raw text.
        if (hit is { Number: { } n } && (hit.Value.Text == null || hit.Value.IsNumericText))
        { return new FieldValue(n, hit.Value.Text); }

        var taxon = TagText.Value(m, _e, name, null, _units, Quantities);
        if (taxon.Length > 0) { return FieldValue.OfText(taxon); }

        return hit is { Text: { Length: > 0 } t } ? FieldValue.OfText(t) : FieldValue.Missing;
    }

    public FieldValue Formula(string body)
    {
        if (ParamFormulas.IsTemplate(body))
            return FieldValue.OfText(
                TagText.Fill(body, _q.Model, _e, null, _units, Quantities));
        var (expr, fmt) = LiveText.SplitFormat(body);
        if (expr.Trim().Length == 0) return FieldValue.Missing;
        var r = Expr.TryEvalValue(expr, n =>
        {
            // session overrides win
            var own = OwnValue(n);
            if (own is { } o && o.Exists) return new XValue(o.Number, o.Text);
            return ParamFormulas.Read(_q.Model, _e, Type, Quantities, n);
        }, null).Item1;
        if (r is not { } x) return FieldValue.Missing;
        // When a format is given, it replaces the evaluated text for numeric results.
        if (x.Number is { } v && (x.Text == null || x.IsNumericText))
            return new FieldValue(v, fmt != null ? Expr.Format(v, fmt) : x.Text);
        return FieldValue.OfText(x.AsText);
    }
}
