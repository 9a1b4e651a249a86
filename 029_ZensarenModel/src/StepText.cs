using System.Text;

namespace Zensaren.Model;

/// Decodes STEP/ISO-10303-21 string escapes (\X2\, \X4\, \X\, \S\, \P\) back into text.
/// A \X2\ or \X4\ run that never closes, whose length is not a whole multiple of its
/// digit width, or that holds a non-hex digit is kept as spelled.
public static class StepText
{
    public static string Decode(string s)
    {
        // Text with no backslash can contain no escape and comes back as the same instance.
        if (!s.Contains('\\')) return s;
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; ++i)
        {
            if (s[i] != '\\') { sb.Append(s[i]); continue; }
            if (s.AsSpan(i).StartsWith(@"\X2\") || s.AsSpan(i).StartsWith(@"\X4\"))
            {
                // \X2\ holds 4 hex digits per UTF-16 unit, and \X4\ holds 8 per code point.
                var width = s[i + 2] == '2' ? 4 : 8;
                var end = s.IndexOf(@"\X0\", i + 4, StringComparison.Ordinal);
                // A run must close and be a whole multiple of its width; otherwise the
                // backslash is kept and the rest is read as plain text.
                if (end < 0 || (end - i - 4) % width != 0) { sb.Append(s[i]); continue; }
                var run = new StringBuilder();
                var replayed = true;
                for (var j = i + 4; j < end; j += width)
                {
                    if (!int.TryParse(s.AsSpan(j, width), System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out var cp))
                    {
                        replayed = false;
                        break;
                    }
                    // 4-digit units are appended raw, so surrogate pairs are joined again in
                    // sequence.
                    if (width == 4) run.Append((char)cp);
                    else if (Rune.IsValid(cp)) run.Append(char.ConvertFromUtf32(cp));
                    else run.Append('\uFFFD');
                }
                if (!replayed) { sb.Append(s[i]); continue; }
                sb.Append(run);
                // This jumps past the closing \X0\; the loop's ++i then lands on the character
                // after it.
                i = end + 3;
                continue;
            }
            // \X\ followed by two hex digits is a single 8-bit character.
            if (s.AsSpan(i).StartsWith(@"\X\") && i + 5 <= s.Length && int.TryParse(s.AsSpan(i + 3, 2), System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out var b1)) { sb.Append((char)b1); i += 4; continue; }
            // \S\c shifts c into the upper half by adding 128.
            if (s.AsSpan(i).StartsWith(@"\S\") && i + 3 < s.Length) { sb.Append((char)(s[i + 3] + 128)); i += 3; continue; }
            // A double backslash spells one literal backslash. `\P?\` is a page marker with
            // no character effect and is dropped. Any other backslash is kept as it stands.
            if (i + 1 < s.Length && s[i + 1] == '\\') { sb.Append('\\'); ++i; continue; }
            if (s.AsSpan(i).StartsWith(@"\P") && i + 3 < s.Length && s[i + 3] == '\\') { i += 3; continue; }
            sb.Append('\\');
        }
        return sb.ToString();
    }
}
