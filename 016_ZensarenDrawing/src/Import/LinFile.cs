using System.Globalization;

namespace Zensaren.Drawing.Import;

/// <summary>AutoCAD's <c>.lin</c> custom line-type format: <c>*Name,long
/// description</c> followed by an <c>A,</c> list of distances in drawing
/// units, positive pen-down and negative pen-up.</summary>
public static class LinFile
{
    /// <summary>The length a zero-length mark (a dot) is drawn at.</summary>
    public const double Dot = 0.1;

    /// <summary>The defined line types: name, description, pattern in
    /// millimetres, and whether it holds bracketed shape or text elements,
    /// which are left out of the pattern. A definition whose pattern gives no
    /// usable dashes is left out and its name added to <paramref name="skipped"/>.</summary>
    public static List<Read> Parse(
        string text, double mmPerUnit, List<string> skipped = null)
    {
        var types = new List<Read>();
        string name = null, description = null;
        // Carriage returns are dropped so that CRLF and LF files split alike.
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            string line = raw.Trim();
            // Lines starting with ";;" are comments.
            if (line.Length == 0 || line.StartsWith(";;", StringComparison.Ordinal)) continue;
            if (line.StartsWith('*'))
            {
                int comma = line.IndexOf(',');
                // Without a comma, the whole header after '*' is the name and there is no
                // description.
                name = (comma > 0 ? line[1..comma] : line[1..]).Trim();
                description = comma > 0 ? line[(comma + 1)..].Trim() : null;
                if (description is { Length: 0 }) description = null;
                continue;
            }

            // "A,0.1,-5,..."; a type's dashes follow its own "*Name,..."
            // header, so a stray A line is ignored.
            if (name == null || !line.StartsWith("A", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var values = new List<double>();
            bool complex = false;
            // Strips the leading A and its comma, leaving only the list of distances.
            string rest = line[1..].TrimStart().TrimStart(',');
            // Splits on the commas outside a bracketed shape element
            // ("[BOX,ltypeshp.shx,x=-0.1],-0.05").
            var parts = new List<string>();
            int depth = 0;
            var cur = new System.Text.StringBuilder();
            foreach (char ch in rest)
            {
                // Brackets are tracked by depth so that commas inside a shape or text element do
                // not split it.
                if (ch == '[') depth++;
                if (ch == ']') depth--;
                if (ch == ',' && depth == 0)
                {
                    parts.Add(cur.ToString().Trim());
                    cur.Clear();
                }
                else cur.Append(ch);
            }

            if (cur.Length > 0) parts.Add(cur.ToString().Trim());
            foreach (string tok in parts)
            {
                if (tok.StartsWith('['))
                {
                    complex = true;
                    continue;
                }

                // Tokens that fail to parse, such as stray text, are dropped silently.
                if (double.TryParse(
                        tok, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                {
                    // Each value is scaled to millimetres here, so the pattern is stored in mm
                    // whatever the file's units.
                    values.Add(v * mmPerUnit);
                }
            }

            double[] dashes = Dashes(values);
            if (dashes == null)
            {
                skipped?.Add(name);
            }
            else types.Add(new Read(name, description, dashes, complex));
            // Clearing the name means a second A line under the same header is ignored.
            name = null;
        }

        return types;
    }

    /// <summary>Pen-down/pen-up lengths to alternating dash and gap lengths
    /// starting with a dash: a zero dash becomes a dot, neighbours of one kind
    /// merge, a leading gap moves to the end and a trailing dash joins the
    /// first. Null when no dash and gap remain.</summary>
    public static double[] Dashes(IReadOnlyList<double> values)
    {
        var runs = new List<(bool Down, double Length)>();
        foreach (double v in values)
        {
            bool down; double length;
            // A zero dash is widened to Dot so that a dot still draws something.
            if (v >= 0) { length = Math.Max(v, Dot); down = true; }
            else { length = -v; down = false; }
            if (length <= 0) continue;
            if (runs.Count > 0 && runs[^1].Down == down)
            {
                runs[^1] = (down, runs[^1].Length + length);
            }
            else runs.Add((down, length));
        }

        if (runs.Count < 2 || runs.All(r => r.Down) || runs.All(r => !r.Down)) return null;
        if (!runs[0].Down)
        {
            var (_, gap) = runs[0];
            runs.RemoveAt(0);
            // A leading gap merges with a trailing gap so the pattern still alternates when it
            // repeats.
            if (!runs[^1].Down) runs[^1] = (false, runs[^1].Length + gap);
            else runs.Add((false, gap));
        }

        if (runs[^1].Down)
        {
            // A trailing dash continues into the first dash when the pattern repeats, so the two
            // merge; for example 1, -2, 3 becomes 4, -2.
            runs[0] = (true, runs[0].Length + runs[^1].Length);
            runs.RemoveAt(runs.Count - 1);
        }

        if (runs.Count < 2) return null;
        // Lengths are capped at 99.9 and rounded to 4 places.
        return runs.Select(r => Math.Round(Math.Min(r.Length, 99.9), 4)).ToArray();
    }

    /// <summary>Writes line types as <c>.lin</c> definitions, each pattern on
    /// one <c>A</c> line with its gaps negated.</summary>
    public static string Write(
        IEnumerable<(string Name, string Description, double[] Dashes)> types)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(";; Line types written by Zensaren (mm)");
        foreach ((string name, string description, double[] dashes) in types)
        {
            // A missing description is replaced by the name, so every header line has a comma.
            sb.Append('*').Append(name).Append(',').AppendLine(description ?? name);
            sb.Append("A,").AppendLine(string.Join(
                ",", dashes.Select((d, i) => (i % 2 == 0 ? d : -d).ToString(
                    "0.####", CultureInfo.InvariantCulture))));
        }

        return sb.ToString();
    }

    /// <summary>A line type read from a <c>.lin</c> file.</summary>
    public sealed record Read(string Name, string Description, double[] Dashes, bool Complex);
}
