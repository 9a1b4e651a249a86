using System.Text.Json.Nodes;
using Zensaren.Platform;
using static Zensaren.Model.Json;

namespace Zensaren.Planning;

/// <summary>
/// La duración o la cantidad medida puede ser un <b>número</b>, dado a mano, o un
/// <b>campo</b> evaluado en cada elemento de la tarea y sumado.
/// </summary>
public static class TaskTiming
{
    /// <summary>El campo del que sale la duración.</summary>
    public const string DurationKey = "durationField";

    /// <summary>El campo del que sale la cantidad, que con la norma da la duración.</summary>
    public const string QuantityKey = "quantityField";

    /// <summary>La marca de una duración que sale de un campo.</summary>
    public const string FromField = "field";

    public const int MaxSplits = 200;

    /// <summary>El total de un campo sobre unos elementos; <c>null</c> si ninguno da un
    /// número.</summary>
    public static double? Sum(TaskElements links, IEnumerable<string> ids, string field)
    {
        double sum = 0;
        bool any = false;
        foreach (var id in ids)
        {
            var v = links.Field(id, field).Number;
            // Missing and non-finite values are skipped, so they neither add nothing nor poison
            // the sum.
            if (v is { } x && double.IsFinite(x)) { sum += x; any = true; }
        }
        return any ? sum : null;
    }

    /// <summary>Los días de un total, redondeados hacia arriba, y siempre uno.</summary>
    public static int? Days(TaskElements links, IEnumerable<string> ids, string field)
    {
        var s = Sum(links, ids, field);
        // The 1e-9 absorbs rounding error: 2.3 gives 3, 0.2 gives 1, 2.0000000001 gives 2; zero or
        // negative totals give null.
        return s is { } x && x > 1e-9 ? Math.Max(1, (int)Math.Ceiling(x - 1e-9)) : null;
    }

    /// <summary>El nombre <i>pelado</i> de un campo. Una fórmula, lo que lleva llaves o lo
    /// que empieza por un ámbito se queda como está escrito; si no, lo que va tras el
    /// último punto.</summary>
    public static string FieldName(string field)
    {
        var s = field.Trim();
        if (s.StartsWith('=') || s.Contains('{')) return s;
        var dot = s.IndexOf('.');
        // A name with no dot, a leading dot or a scope before the first dot is kept whole;
        // "A.B.Height" gives "Height".
        if (dot <= 0 || ParamScopes.IsScope(s[..dot])) return s;
        return s[(s.LastIndexOf('.') + 1)..];
    }

    /// <summary>Qué falta o qué se ha leído, con el nombre del campo delante si el valor
    /// no lo lleva ya.</summary>
    public static string ValueLabel(string field, FieldValue v)
    {
        string n = FieldName(field);
        if (!v.Exists) return $"no {n}";
        string s = v.Shown.Trim();
        // The name is not prefixed when the field is a formula, when the shown text already starts
        // with it, or when the text is longer than 3 characters and not a plain number.
        return n.StartsWith('=') || s.StartsWith(n, StringComparison.OrdinalIgnoreCase) ? s
            : s.Length > 3 && FieldValue.StrictNumber(s) is null ? s : $"{n} {s}";
    }

    /// <summary>
    /// La duración calculada con sus elementos: de su campo, o de la cantidad con la
    /// norma. Lo que calcula domina sobre cualquier valor escrito. Si no sale número, no
    /// toca nada; <c>false</c> solo si la tarea no lleva ninguno de los dos campos.
    /// </summary>
    public static bool Apply(JsonObject attrs, IReadOnlyDictionary<string, ulong> elements,
        TaskElements links, Norms.Table norms, double hoursPerDay)
    {
        if ((string?)attrs[DurationKey] is { Length: > 0 } dur)
        {
            var d0 = Days(links, elements.Keys, dur);
            // The field is present but gives no number, so the written duration stays and true is
            // still returned.
            if (d0 is not { } days) return true;
            attrs["duration"] = days; attrs["durationFrom"] = FromField;
            attrs.Remove("milestone"); attrs.Remove("quantity"); attrs.Remove("unit");
            return true;
        }

        if ((string?)attrs[QuantityKey] is not { Length: > 0 } q) return false;
        var norm = norms.Find((string?)attrs["norm"]);
        if (norm is null) return true;
        var basis = Norms.BasisOf(norm.Unit);
        if (Sum(links, elements.Keys, q) is not { } qty) return true;
        // With an area basis, the summed quantity is multiplied by that area before the norm is
        // applied.
        double need = qty * (basis is (_, var area) ? area : 1);
        if (need <= 1e-9) return true;
        // The crew comes from the attribute when it is at least 1, rounded; otherwise from the
        // norm, then 1.
        int crew = Number(attrs["crew"]) is { } c && c >= 1 ? (int)Math.Round(c) : norm.Crew ?? 1;
        // The floor of 0.5 hours keeps the divisor positive. Example: need 40, 0.5 h per unit,
        // crew 2, 8 h a day gives 20/16 = 1.25, so 2 days.
        attrs["duration"] = Math.Max(1, (int)Math.Ceiling(need * norm.Hours / (crew * Math.Max(0.5, hoursPerDay)) - 1e-9));
        attrs["durationFrom"] = "norm"; attrs["quantity"] = Math.Round(need, 3);
        attrs["unit"] = norm.Unit; attrs["crew"] = crew; attrs.Remove("milestone");
        return true;
    }
}
