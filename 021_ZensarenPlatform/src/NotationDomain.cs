using System.Text.RegularExpressions;

namespace Zensaren.Platform;

/// <summary>
/// A notation: how a model is named. The keys are the texts it has, each with its kind, default
/// and the tokens it may read; the presets are registered profiles over those texts.
/// </summary>
/// <param name="Id">What asks for this notation - the key the model stores it under, stable.</param>
/// <param name="Label">What this notation is called, for a person.</param>
/// <param name="Keys">The texts of this notation, all of them.</param>
/// <param name="Presets">The profiles to choose from.</param>
/// <param name="Samples">The text a token takes for its example, when describing a key.</param>
public sealed record NotationDomain(
    string Id,
    string Label,
    IReadOnlyList<NotationKey> Keys,
    IReadOnlyList<NotationPreset> Presets,
    IReadOnlyDictionary<string, string> Samples = null)
{
    /// <summary>This notation's key by its key, null when it publishes none.</summary>
    public NotationKey KeyOf(string key) => Keys.FirstOrDefault(k => k.Key == key);
}

/// <summary>
/// One notation in work: a domain, the preset chosen, and how the model overrides it. The model
/// keeps no texts - only what differs: a preset, and the keys it sets itself.
/// </summary>
public sealed partial class Notation
{
    /// <summary>
    /// Kept as given, so Own still sees every stored key, including those the domain no longer has.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _own;
    private readonly Dictionary<string, string> _values;

    /// <summary>What this notation is - its profiles, its keys.</summary>
    public NotationDomain Domain { get; }

    /// <summary>The preset chosen, null for the module's default text.</summary>
    public string Preset { get; }

    private Notation(NotationDomain domain, string preset, IReadOnlyDictionary<string, string> own)
    {
        Domain = domain;
        // A preset the domain doesn't publish falls back to null, so a stale stored id reads as
        // the module's defaults.
        Preset = domain.Presets.Any(p => p.Id == preset) ? preset : null;
        _own = own;
        // Texts are layered in order: key default, then the chosen preset, then the model's own;
        // later layers win, and keys the domain doesn't know are dropped.
        _values = domain.Keys.ToDictionary(k => k.Key, k => k.Default);
        if (Preset != null)
            foreach (var (key, text) in domain.Presets.First(p => p.Id == Preset).Values)
                if (_values.ContainsKey(key)) _values[key] = text;
        foreach (var (key, text) in own)
            if (_values.ContainsKey(key)) _values[key] = text;
    }

    /// <summary>The module's defaults, nothing set.</summary>
    public static Notation Default(NotationDomain domain) => new(domain, null, new Dictionary<string, string>());

    /// <summary>These texts, over the preset read.</summary>
    public static Notation Of(IReadOnlyDictionary<string, string> own, NotationDomain domain, string preset = null)
        => new(domain, preset, own);

    /// <summary>The notation a model stores under notations.{domain}.</summary>
    public static Notation Of(Zensaren.Model.IModelView m, NotationDomain domain)
    {
        // A model with no project, no notations map or no entry for this domain reads the
        // defaults.
        var own = Spatial.Project(m)?.Attrs["notations"]?[domain.Id] as System.Text.Json.Nodes.JsonObject;
        if (own == null) return Default(domain);
        var values = new Dictionary<string, string>();
        if (own["values"] is System.Text.Json.Nodes.JsonObject o)
            foreach (var (k, v) in o) if ((string)v is string s) values[k] = s;
        return new Notation(domain, (string)own["preset"], values);
    }

    /// <summary>The text a key is read as, tokens still in it.</summary>
    public string this[string key] => _values.GetValueOrDefault(key, "");

    /// <summary>Whether the model overrides this key.</summary>
    public bool Own(string key) => _own.ContainsKey(key) && Domain.KeyOf(key) != null;

    /// <summary>Whether every key reads the domain's default.</summary>
    public bool IsDefault => Domain.Keys.All(k => _values[k.Key] == k.Default);

    /// <summary>
    /// The key's text with its tokens filled: by what the host gives a token, or, when it gives
    /// nothing, by the text of the symbol key of that name.
    /// </summary>
    public string Format(string key, Func<string, string> token)
        => Fill(this[key], k => token(k) ?? (Domain.KeyOf(k) is { Kind: "symbol" } ? this[k] : null));

    /// <summary>
    /// A template with its formulas evaluated and its tokens substituted; a token the host
    /// gives nothing for stays as written.
    /// </summary>
    public static string Fill(string template, Func<string, string> token)
    {
        // Without a brace there is neither token nor formula, so the text returns unchanged and
        // the host is never asked.
        if (template.Length == 0 || template.IndexOf('{') < 0) return template;
        // Formulas are evaluated before tokens are substituted, so a formula sees the raw token
        // values, not text already filled in.
        var text = template.Contains("{=", StringComparison.Ordinal)
            ? LiveText.Formulas(template, n => token(n) is { } s ? XValue.Read(s) : (XValue?)null, null, null)
            : template;
        // An unknown token is left as written, braces included, rather than emptied.
        return TokenRe().Replace(text, m => token(m.Groups[1].Value) ?? m.Value);
    }

    /// <summary>The tokens a template reads, those in its formulas included.</summary>
    public static IEnumerable<string> TokensOf(string template)
    {
        foreach (Match m in TokenRe().Matches(template))
            yield return m.Groups[1].Value;
        // Formula names are found separately because the token pattern only matches a bare name in
        // braces, never "{=".
        var at = 0;
        while ((at = template.IndexOf("{=", at, StringComparison.Ordinal)) >= 0)
        {
            var close = LiveText.CloseOf(template, at + 2);
            // An unclosed formula ends the scan; the tokens already yielded stand.
            if (close < 0) break;
            // Only the expression part is read; what follows the format split adds no tokens.
            var formula = LiveText.SplitFormat(template.Substring(at + 2, close - (at + 2))).Item1;
            foreach (var name in Expr.Names(formula))
                yield return name;
            at = close + 1;
        }
    }

    /// <summary>
    /// A token starts with a letter, then letters, digits or underscores; "{1}" or "{=a}" is not
    /// matched here.
    /// </summary>
    [GeneratedRegex(@"\{([A-Za-z][A-Za-z0-9_]*)\}")]
    private static partial Regex TokenRe();
}
