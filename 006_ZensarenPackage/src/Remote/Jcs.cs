using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.Package.Remote;

/// <summary>
/// Canonical JSON (RFC 8785): no whitespace, object keys sorted by their UTF-16 code units, strings with
/// only the escapes JSON requires, numbers in their shortest round-trip form.
/// </summary>
public static class Jcs
{
    /// <summary>The canonical bytes of a JSON text.</summary>
    public static byte[] Canonicalize(byte[] json) => Canonicalize(JsonNode.Parse(json));

    /// <summary>The canonical bytes of a JSON node.</summary>
    public static byte[] Canonicalize(JsonNode? node)
    {
        var b = new StringBuilder();
        Write(b, node);
        return Encoding.UTF8.GetBytes(b.ToString());
    }

    /// <summary>True when the bytes are exactly the canonical form of the JSON they hold.</summary>
    public static bool IsCanonical(byte[] json)
    {
        try { return Canonicalize(json).AsSpan().SequenceEqual(json); }
        catch (Exception e) when (e is JsonException or ArgumentException or InvalidOperationException or FormatException) { return false; }
    }

    private static void Write(StringBuilder b, JsonNode? node)
    {
        switch (node)
        {
            case null: b.Append("null"); break;
            case JsonObject o:
                b.Append('{');
                var first = true;
                foreach (var (key, value) in o.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                {
                    if (!first) b.Append(',');
                    first = false;
                    String(b, key);
                    b.Append(':');
                    Write(b, value);
                }
                b.Append('}');
                break;
            case JsonArray a:
                b.Append('[');
                for (var i = 0; i < a.Count; i++) { if (i > 0) b.Append(','); Write(b, a[i]); }
                b.Append(']');
                break;
            case JsonValue v:
                switch (v.GetValueKind())
                {
                    case JsonValueKind.String: String(b, v.GetValue<string>()); break;
                    case JsonValueKind.True: b.Append("true"); break;
                    case JsonValueKind.False: b.Append("false"); break;
                    case JsonValueKind.Null: b.Append("null"); break;
                    default: b.Append(Number(v)); break;
                }
                break;
        }
    }

    private static string Number(JsonValue v)
    {
        // Integers within double precision are written as they are; anything else as the double it is.
        if (v.TryGetValue(out long n) && Math.Abs(n) <= 1L << 53) return n.ToString(CultureInfo.InvariantCulture);
        var text = v.ToJsonString();
        if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n) && Math.Abs(n) <= 1L << 53)
            return n.ToString(CultureInfo.InvariantCulture);
        var d = v.TryGetValue(out double x) ? x : double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        if (!double.IsFinite(d)) throw new FormatException("JSON has no " + d + ".");
        if (d == 0) return "0";
        // ECMAScript form: plain digits from 1e-6 up to 1e21, an exponent outside.
        var r = d.ToString("R", CultureInfo.InvariantCulture);
        var abs = Math.Abs(d);
        if (abs >= 1e-6 && abs < 1e21)
            return r.Contains('E') ? decimal.Parse(r, NumberStyles.Float, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) : r;
        var at = r.IndexOf('E');
        if (at < 0) return r;
        var exp = int.Parse(r[(at + 1)..], CultureInfo.InvariantCulture);
        return r[..at] + "e" + (exp < 0 ? "-" : "+") + Math.Abs(exp).ToString(CultureInfo.InvariantCulture);
    }

    private static void String(StringBuilder b, string s)
    {
        b.Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': b.Append("\\\""); break;
                case '\\': b.Append("\\\\"); break;
                case '\b': b.Append("\\b"); break;
                case '\f': b.Append("\\f"); break;
                case '\n': b.Append("\\n"); break;
                case '\r': b.Append("\\r"); break;
                case '\t': b.Append("\\t"); break;
                default:
                    if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else b.Append(c);
                    break;
            }
        }
        b.Append('"');
    }
}
