/*
 * Registers a query and a command over the notation domains the services provide, both keyed by
 * domain id. The query builds a Notation for each domain from the model and turns it into JSON
 * through Describe. The command edits a copy of the project's attrs: it starts from the domain's
 * stored object, or an empty one on reset, applies the preset and values, checks each text, prunes
 * emptied objects and replaces the project. What is stored holds only what differs from the
 * defaults.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>
/// Attribute notation domains in a model's <c>notations</c> map, and the query and command
/// that read and set them.
/// </summary>
public static class Notations
{
    public const string Key = "notations";
    /// <summary>A formula text's length, in characters.</summary>
    public const int MaxTemplate = 60;
    /// <summary>A symbol's length, in characters.</summary>
    public const int MaxSymbol = 8;

    public static void Register(IModuleRegistry r)
    {
        r.Query("notation.describe", (q, a) =>
        {
            // A missing domain argument reads as null, so every domain is described.
            var only = (string)a["domain"];
            return new JsonArray(q.Services.All<NotationDomain>()
                .Where(d => only == null || d.Id == only)
                .Select(d => Describe(Notation.Of(q.Model, d))).ToArray());
        });

        r.Command("notation.set", "Notation", (ctx, a) =>
        {
            var id = (string)a["domain"] ?? "";
            var domain = ctx.Services.All<NotationDomain>().FirstOrDefault(d => d.Id == id)
                ?? throw new CommandException($"There is no notation „{id}” ({string.Join(", ", ctx.Services.All<NotationDomain>().Select(d => d.Id))}).");
            var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
            var attrs = project.CloneAttrs();
            var all = attrs[Key] as JsonObject ?? new JsonObject();
            // Reset counts only for a boolean true; it starts from an empty object, so a preset or
            // values in the same call apply over nothing. The stored entry is deep-cloned so the
            // edits leave the read node untouched.
            var mine = a["reset"] is JsonValue rv && rv.TryGetValue<bool>(out var rb) && rb ? new JsonObject() : (all[id]?.DeepClone() as JsonObject ?? new JsonObject());

            if (a.ContainsKey("preset"))
            {
                var preset = (string)a["preset"];
                // A null or empty preset removes the choice, so the keys read their defaults
                // again, under any own values.
                if (string.IsNullOrEmpty(preset)) mine.Remove("preset");
                else if (domain.Presets.All(p => p.Id != preset))
                    throw new CommandException($"The notation „{domain.Label}” has no preset „{preset}” ({string.Join(", ", domain.Presets.Select(p => p.Id))}).");
                else mine["preset"] = preset;
            }
            if (a["values"] is JsonObject values)
            {
                var texts = mine["values"] as JsonObject ?? new JsonObject();
                foreach (var (key, text) in values)
                {
                    var k = domain.KeyOf(key) ?? throw new CommandException($"„{key}” is not a text of the notation „{domain.Label}”.");
                    if (text == null) { texts.Remove(key); continue; }                    // null reads the preset again
                    var s = (string)text ?? throw new CommandException(k.Label + " is a text.");
                    Check(domain, k, s);
                    texts[key] = s;
                }
                // An emptied values object is dropped rather than stored empty.
                if (texts.Count > 0) mine["values"] = texts; else mine.Remove("values");
            }
            // Works on a detached copy, so the object read from attrs is not changed in place
            // before it is put back.
            all = (JsonObject)all.DeepClone();
            // Pruning goes upward: a reset with nothing else removes the domain's entry, and
            // removing the last entry removes the notations key itself.
            if (mine.Count > 0) all[id] = mine; else all.Remove(id);
            if (all.Count > 0) attrs[Key] = all; else attrs.Remove(Key);
            ctx.Replace(project.With(attrs: attrs));
            return null;
        });
    }

    /// <summary>
    /// Whether a key's text can stand: a symbol is short and takes no tokens; a formula is
    /// bounded in length and reads only the key's own tokens or the domain's symbols.
    /// </summary>
    public static void Check(NotationDomain domain, NotationKey key, string text)
    {
        if (key.Kind == "symbol")
        {
            if (text.Length > MaxSymbol) throw new CommandException($"{key.Label} is {MaxSymbol} characters at most.");
            if (text.Contains('{')) throw new CommandException(key.Label + " is a symbol, without tokens.");
            return;
        }
        if (text.Length > Notations.MaxTemplate) throw new CommandException($"{key.Label} is {Notations.MaxTemplate} characters at most.");
        // Symbol keys are readable by every formula, since Format fills such a token from the
        // symbol's own text.
        var named = domain.Keys.Where(k => k.Kind == "symbol").Select(k => k.Key);
        // TokensOf also yields names inside {=...} formulas, so these are held to the same rule;
        // for a key reading only n, a text with {x} fails with "reads {n}, not {x}".
        foreach (var token in Notation.TokensOf(text))
            if (!key.Tokens.Contains(token) && !named.Contains(token))
                throw new CommandException($"{key.Label} reads {(key.Tokens.Count > 0 ? string.Join(", ", key.Tokens.Select(x => "{" + x + "}")) : "no token")}, not {{{token}}}.");
    }

    public static JsonObject Describe(Notation n) => new()
    {
        ["id"] = n.Domain.Id,
        ["label"] = n.Domain.Label,
        ["preset"] = n.Preset,
        ["presets"] = new JsonArray(n.Domain.Presets.Select(p => (JsonNode)new JsonObject
            { ["id"] = p.Id, ["label"] = p.Label, ["source"] = p.Source, ["indicative"] = true }).ToArray()),
        ["keys"] = new JsonArray(n.Domain.Keys.Select(k => (JsonNode)new JsonObject
        {
            // The example fills tokens from the domain's samples; where none is given, a symbol's
            // text is used, and otherwise the token stays as written.
            ["key"] = k.Key, ["label"] = k.Label, ["kind"] = k.Kind, ["default"] = k.Default, ["value"] = n[k.Key], ["own"] = n.Own(k.Key),
            ["example"] = n.Format(k.Key, t => n.Domain.Samples?.GetValueOrDefault(t)),
            ["tokens"] = new JsonArray(k.Tokens.Select(t => (JsonNode)t).ToArray()),
        }).ToArray()),
    };
}
