using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zensaren.Platform;

/// <summary>
/// The build-up line template: literal text, one token per field (<c>{Core}</c>) so a
/// word that happens to be a field name is only ever text, an optional group that
/// disappears with its empty field (<c>[{TopCoat} ]</c>), <c>|</c> for a line break,
/// and <c>\</c> for a brace or a bracket the text needs.
/// </summary>
public static class BuildupTemplate
{
  /// <summary>The template filled: every field through value (one that comes back
  /// null or empty leaves nothing), an optional group with a field in it filled or
  /// gone, and everything else copied, \ for what it guards.</summary>
  public static string Fill(string template, Func<string, string?> value)
  {
    int i = 0;
    return Segment(template, ref i, value, false, out _);
  }

  private static string Segment(string t, ref int i, Func<string, string?> value,
    bool inner, out bool empty)
  {
    var s = new StringBuilder();
    empty = false;
    while (i < t.Length)
    {
      char c = t[i];
      // A backslash copies the next character literally. A trailing backslash is copied as itself.
      if (c == '\\' && i + 1 < t.Length) { s.Append(t[i + 1]); i += 2; continue; }
      if (c == '{')
      {
        int end = t.IndexOf('}', i + 1);
        // A field needs a closing brace, at least one character and no inner brace. Otherwise the
        // brace is plain text, so "{}" stays as written.
        if (end > i + 1 && t.IndexOf('{', i + 1, end - i - 1) < 0)
        {
          string v = value(t[(i + 1)..end].Trim()) ?? "";
          // One empty field marks the whole segment empty. At top level this flag is ignored.
          if (v.Length == 0) empty = true; else s.Append(v);
          i = end + 1;
          continue;
        }
      }
      if (c == '[')
      {
        i++;
        // A nested group drops when any field in it is empty. A group with no fields is always
        // kept, and an unclosed bracket runs to the end.
        string g = Segment(t, ref i, value, true, out bool gEmpty);
        if (!gEmpty) s.Append(g);
        continue;
      }
      // A ']' outside a group is plain text.
      if (c == ']' && inner) { i++; return s.ToString(); }
      if (c == '|') { s.Append('\n'); i++; continue; }
      s.Append(c);
      i++;
    }
    return s.ToString();
  }

  /// <summary>The lines the filled template holds, each trimmed, the empty ones gone.</summary>
  public static IReadOnlyList<string> Lines(string template, Func<string, string?> value) =>
    [.. Fill(template, value).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)];
}
