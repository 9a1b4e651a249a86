using System.Text;

namespace Zensaren.Platform;

/// <summary>
/// Csv whose cells are delimited — the format Excel writes. Text is one cell with quotes
/// round it, and a quote inside text is doubled. A newline may sit in a cell.
/// </summary>
public static class CsvText
{
    /// <summary>The delimiters, semicolon first (the Dutch and European default).</summary>
    private static readonly char[] Separators = [';', '\t', ','];

    /// <summary>The characters a cell must be quoted for.</summary>
    private static readonly char[] Special = [';', '\t', ',', '"', '\r', '\n'];

    /// <summary>The delimiter most used in the first line.</summary>
    public static char SeparatorOf(string text)
    {
        // Blank lines before the header are skipped, so a leading empty line does not leave the
        // guess to the tie-break.
        var first = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .FirstOrDefault(l => l.Trim().Length > 0) ?? "";
        // OrderByDescending is stable, so on a tie, and for text with no delimiter at all, the
        // earlier entry in Separators wins: semicolon before tab before comma.
        return Separators.OrderByDescending(c => first.Count(x => x == c)).First();
    }

    /// <summary>A table, in rows of cells.</summary>
    public static List<List<string>> Read(string text, char? separator = null)
    {
        var sep = separator ?? SeparatorOf(text);
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        var open = false;                       // inside the quotes
        var any = false;                        // the cell has met a quote

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (open)
            {
                // Inside quotes a doubled quote is one literal quote. A lone quote only closes the
                // quote, and any text after it up to the delimiter is still appended to the same
                // cell.
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') open = false;
                else cell.Append(c);
                continue;
            }

            // A quote opens a quoted cell only when it comes first in the cell, blanks aside. A
            // quote in the middle of unquoted text is kept as an ordinary character.
            if (c == '"' && !any && cell.ToString().Trim().Length == 0)
            {
                cell.Clear();                    // white space before a quote is no part of it
                open = any = true;
                continue;
            }
            if (c == sep) { row.Add(cell.ToString()); cell.Clear(); any = false; continue; }
            if (c == '\n' || c == '\r')
            {
                // CR LF counts as one row break. A lone CR or a lone LF also ends a row.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(cell.ToString());
                cell.Clear(); any = false;
                rows.Add(row); row = [];
                continue;
            }
            cell.Append(c);
        }
        // A final row without a trailing newline is still kept. Text that ends on a newline adds
        // no empty row, and a lone "" still yields one row with one empty cell.
        if (cell.Length > 0 || row.Count > 0 || any) { row.Add(cell.ToString()); rows.Add(row); }
        return rows;
    }

    /// <summary>One cell, quoted when it must be.</summary>
    public static string Field(string? s) =>
        s is null ? "" :
        s.IndexOfAny(Special) < 0 ? s :
        "\"" + s.Replace("\"", "\"\"") + "\"";

    /// <summary>A row of cells, joined.</summary>
    public static string Line(IEnumerable<string> cells, char separator = ';') =>
        string.Join(separator, cells.Select(Field));
}
