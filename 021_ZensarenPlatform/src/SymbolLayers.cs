using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
namespace Zensaren.Platform;

/// <summary>Resolves a symbol definition's dynamic layer visibility and opacity against live
/// attributes.</summary>
public static class SymbolLayers {
    /// <summary>Every layer's effective visible/opacity, evaluated against the record's attributes
    /// via <paramref name="resolve"/> (feature field / <c>attr.x</c> name -> value).</summary>
    public static Dictionary<string, (bool Visible, double Opacity)> Of(SymbolDef d, Func<string, (bool Found, string? Value)> resolve) {
        Dictionary<string,(bool,double)> result = new Dictionary<string,(bool,double)>(StringComparer.Ordinal);
        foreach (JsonObject l in (d.Layers ?? new JsonArray()).OfType<JsonObject>()) {
            string? id = (string?)l["id"];
            // Layers without a string id are skipped; a repeated id keeps the last layer's values.
            if (id == null || id.Length == 0) continue;
            double visible = Value(l["visible"], resolve, 100);
            // Opacity is clamped before scaling, so 150 becomes 1.0 and -20 becomes 0.
            double opacity = Math.Clamp(Value(l["opacity"], resolve, 100), 0, 100) / 100;
            // Visibility is not clamped; any positive value shows the layer, while zero or a
            // negative value hides it.
            result[id] = (visible > 0, opacity);
        }
        return result;
    }

    /// <summary>One layer property as an effective number on the 0-100 scale (a bad value draws at
    /// <paramref name="fallback"/>, never crashes). Accepted inputs are a literal number, a literal
    /// boolean (true/false -> 100/0), an expression (<c>{= expr}</c> or <c>= expr</c>), or an
    /// attribute reference as a whole value (<c>attr.x</c> or <c>{attr.x}</c> / <c>{x}</c>).</summary>
    public static double Value(JsonNode? raw, Func<string, (bool Found, string? Value)> resolve, double fallback) {
        JsonValue? jv = raw as JsonValue;
        if (jv == null) return fallback;
        // Booleans are tested before numbers so JSON true/false map to 100/0.
        if (jv.TryGetValue(out bool b)) return b ? 100 : 0;
        if (!jv.TryGetValue(out string? s)) {
            double? n = Zensaren.Model.Json.Number(jv);
            return n != null && double.IsFinite(n.Value) ? n.Value : fallback;
        }
        string t = s.Trim();
        if (t.Length == 0) return fallback;
        // Expression form: `{= expr}` or `= expr`. Non-numeric / missing / error -> fallback.
        Match bm = Regex.Match(t, @"^\{=\s*(.+?)\s*\}$");
        string? expr = bm.Success ? bm.Groups[1].Value : t.StartsWith('=') ? t.Substring(1).Trim() : null;
        if (expr != null) {
            // A bare name in an expression is looked up as given first, then retried as "attr." +
            // name only when it has no dot, so "speed" can reach attr.speed.
            var (v, err) = Expr.TryEvalValue(expr, n => { (bool f, string? s) = resolve(n); if (f) return XValue.Read(s ?? ""); if (!n.Contains('.')) { var (f2, s2) = resolve("attr." + n); if (f2) return XValue.Read(s2 ?? ""); } return null; });
            // A text result still counts if it reads as a plain value, so an expression yielding
            // "yes" gives 100.
            if (err == null && v is XValue ex) { double? x = ex.Number; if (x != null && double.IsFinite(x.Value)) return x.Value; string? et = ex.Text; if (et != null) { double? xn = Plain(et.Trim()); if (xn != null) return xn.Value; } }
            return fallback;
        }
        // Literals are tried before attribute references, so "on" or "12" never reaches the
        // resolver.
        double? plain = Plain(t);
        if (plain != null) return plain.Value;
        // Attribute ref, whole-value only: attr.x, {attr.x}, {x}.
        Match m = Regex.Match(t, @"^(?:\{(?:attr\.)?([A-Za-z_]\w*)\}|attr\.([A-Za-z_]\w*))$");
        if (m.Success) {
            string name = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            (bool found, string? v) = resolve("attr." + name);
            if (found) { double? na = Plain((v ?? "").Trim()); if (na != null) return na.Value; }
        }
        return fallback;
    }

    /// <summary>
    /// Word booleans map onto the 0-100 scale (true/yes/on -&gt; 100, false/no/off -&gt; 0, any
    /// case); otherwise only a finite invariant-culture number counts, so "1e400" or "NaN" yield
    /// null.
    /// </summary>
    private static double? Plain(string s) {
        if (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("yes", StringComparison.OrdinalIgnoreCase) || s.Equals("on", StringComparison.OrdinalIgnoreCase)) return 100;
        if (s.Equals("false", StringComparison.OrdinalIgnoreCase) || s.Equals("no", StringComparison.OrdinalIgnoreCase) || s.Equals("off", StringComparison.OrdinalIgnoreCase)) return 0;
        return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double p) && double.IsFinite(p) ? p : null;
    }
}
