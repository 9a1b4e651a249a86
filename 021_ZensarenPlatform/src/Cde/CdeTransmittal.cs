using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Export;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform.Cde;

/// <summary>The CDE layer made concrete: a transmittal is the signed record of an issue — what was issued,
/// by whom, under which number, with what revision and status — backed by a manifest of SHA-256 digests so
/// the recipient can prove the files sent are the files received. Pure over facts; the caller supplies the
/// bytes (for the manifest/PDF digests) and the file list. Deterministic: the same issue yields the same
/// manifest, CSV and PDF, so a transmittal can itself be hashed and lodged in the project record.</summary>
public static class CdeTransmittal
{
    public sealed record Header(string Project, string Issue, int Number, string Date,
        string Revision, string Status, string Container, string Note,
        string Originator);

    /// <summary>One issued file with the sheet's own number and title, when the file is a drawing (a .pck job or
    /// a sheet published from one); null for an IFC, which carries creator/number/status in its header itself.</summary>
    public sealed record Row(IssuedFile File, string? SheetNumber, string? SheetTitle);

    public static string Sha256(byte[] bytes) => Hashes.Sha256Hex(bytes);
    public static string Sha256(string text) => Sha256(System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>CSV, ',' separated, '\n' line ends: the register a receiving CDE imports as a row set,
    /// alongside the manifest.</summary>
    private static string Csv(string s) => CsvText.Field(s);
    static readonly string[] Columns =
        ["File","Kind","Sheet","Title","Revision","Status","SHA-256","Size"];
    public static string Csv(Header h, IReadOnlyList<Row> rows)
    {
        var s = new StringBuilder();
        s.Append("Project,").Append(Csv(h.Project)).Append('\n');
        s.Append("Issue,").Append(Csv(h.Issue)).Append('\n');
        s.Append("Date,").Append(h.Date).Append('\n');
        s.Append("Originator,").Append(Csv(h.Originator)).Append('\n');
        s.Append("Container,").Append(h.Container).Append('\n');
        if (!string.IsNullOrEmpty(h.Note)) s.Append("Note,").Append(Csv(h.Note)).Append('\n');
        s.Append('\n');
        // One blank line separates the key/value header block from the column row, so an importer
        // can find where the table begins.
        s.Append(string.Join(",", Columns)).Append('\n');
        foreach (var r in rows)
            s.Append(string.Join(",", [Csv(r.File.Name), r.File.Kind.ToUpperInvariant(),
                Csv(r.SheetNumber ?? ""), Csv(r.SheetTitle ?? ""), h.Revision, h.Status,
                r.File.Sha256, r.File.Size.ToString(System.Globalization.CultureInfo.InvariantCulture)])).Append('\n');
        return s.ToString();
    }

    /// <summary>The signed manifest, JSON, schema-versioned, deterministic by construction: the issue facts
    /// plus one entry per file the recipient should have received. A drawing row also carries the sheet's
    /// number and title (sheetNumber/sheetTitle, or documentNumber/documentTitle for a reference).</summary>
    public static string Manifest(Header h, IReadOnlyList<Row> rows, string transmittalName) =>
        new JsonObject
        {
            ["format"] = "zensaren-issue/1", ["project"] = h.Project, ["issue"] = h.Issue,
            ["number"] = h.Number, ["date"] = h.Date, ["originator"] = h.Originator,
            ["revision"] = h.Revision, ["status"] = h.Status, ["container"] = h.Container,
            ["note"] = h.Note, ["transmittal"] = transmittalName,
            ["files"] = new JsonArray(rows.Select(r =>
            {
                // Each entry starts from the file's own JSON, so its digest and size in the
                // manifest come from the same IssuedFile the CSV and PDF print.
                var f = r.File.ToJson();
                bool reference = r.File.ReferenceId is not null;
                // A row whose file has a ReferenceId names the received document, not a sheet, so
                // its number and title go under documentNumber/documentTitle; null values add no
                // key at all.
                if (r.SheetNumber is not null) f[reference ? "documentNumber" : "sheetNumber"] = r.SheetNumber;
                if (r.SheetTitle is not null) f[reference ? "documentTitle" : "sheetTitle"] = r.SheetTitle;
                return (JsonNode)f;
            }).ToArray()),
        }.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    // ===== PDF transmittal: one A4 page, paginated when long =====
    public static byte[] Pdf(Header h, IReadOnlyList<Row> rows)
    {
        var pages = new List<PaperPage>();
        const int rPer = 31;                                 // rows per page
        // An empty issue still yields one page, so the header, rule lines and the "0 file(s)"
        // footer are always printed and the PDF always has a page.
        var chunks = rows.Count == 0 ? new List<List<Row>> { new() }
            : rows.Chunk(Math.Max(1, rPer)).Select(c => c.ToList()).ToList();
        for (int pi = 0; pi < chunks.Count; pi++)
        {
            // Fresh pens per page, since each PaperPage owns its own segments and texts.
            var text = new Pen("TEXT", "#000000", 0, null);
            var rule = new Pen("TITLE", "#000000", 0.25, null);
            double y = 18.0;
            // y is the baseline of the next label; each step adds millimetres down an A4 page of
            // 210 by 297.
            y += 6; Label(18, "TRANSMITTAL", 6, true, "start", ref text, ref y);
            Label(192, h.Project, 4, true, "end", ref text, ref y);
            y += 7; Label(18, $"{h.Issue} · issue {h.Number} · {h.Date}", 3.2, false, "start", ref text, ref y);
            Label(192, "from " + h.Originator, 3, false, "end", ref text, ref y);
            y += 5; Label(18, $"Revision {h.Revision} · status {h.Status} · {h.Container}", 3.2, false, "start", ref text, ref y);
            // The page counter is shown only when the issue spans more than one page.
            if (chunks.Count > 1) Label(192, $"page {pi + 1} / {chunks.Count}", 2.6, false, "end", ref text, ref y);
            y += 4; rule.Segments.Add((new Vec2(18, y), new Vec2(192, y)));
            // Column x positions in millimetres; Size is anchored at its right edge, 192.
            double[] xs = [18, 96, 108, 126, 192];
            y += 5;
            Label(xs[0], "File", 2.6, true, "start", ref text, ref y);
            Label(xs[1], "Kind", 2.6, true, "start", ref text, ref y);
            Label(xs[2], "Sheet", 2.6, true, "start", ref text, ref y);
            Label(xs[3], "Title", 2.6, true, "start", ref text, ref y);
            Label(xs[4], "Size", 2.6, true, "end", ref text, ref y);
            y += 1.5; rule.Segments.Add((new Vec2(18, y), new Vec2(192, y)));
            foreach (var r in chunks[pi])
            {
                y += 6;
                Label(xs[0], r.File.Name, 2.6, false, "start", ref text, ref y);
                Label(xs[1], r.File.Kind == "reference" ? "REF" : r.File.Kind.ToUpperInvariant(), 2.6, false, "start", ref text, ref y);
                Label(xs[2], Fit(r.SheetNumber ?? "", 12), 2.6, false, "start", ref text, ref y);
                Label(xs[3], Fit(r.SheetTitle ?? (r.File.Kind == "ifc" ? "Model (IFC)" : ""), 40),
                    2.6, false, "start", ref text, ref y);
                Label(xs[4], Size(r.File.Size), 2.6, false, "end", ref text, ref y);
            }
            y += 2; rule.Segments.Add((new Vec2(18, y), new Vec2(192, y)));
            // The file count, the REF legend and the note go on the last page only; rows.Count is
            // the whole issue, not this page's chunk.
            if (pi == chunks.Count - 1)
            {
                y += 7;
                Label(18, $"{rows.Count} file(s). Each file's SHA-256 is in the manifest beside this transmittal.",
                    2.6, false, "start", ref text, ref y);
                if (rows.Any(r => r.File.Kind == "reference"))
                { y += 4.5; Label(18, "REF: a reference document the project received, sent with the issue as a copy of its file; its number in the Sheet column.", 2.6, false, "start", ref text, ref y); }
                if (!string.IsNullOrEmpty(h.Note))
                {
                    y += 7; Label(18, "Note", 3, true, "start", ref text, ref y);
                    foreach (var l in Wrap(h.Note, 110)) { y += 4.5; Label(18, l, 2.8, false, "start", ref text, ref y); }
                }
            }
            pages.Add(new PaperPage(210, 297, [rule, text], "Transmittal " + h.Issue));
        }
        return PdfWriter.Write(pages);
    }

    /// <summary>
    /// Longer text is cut to max characters including the ellipsis: a 15-character sheet number
    /// with max 12 keeps 11 characters plus "…".
    /// </summary>
    static string Fit(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";
    /// <summary>
    /// Sizes under 1 MiB show whole kB, rounded down but never below 1, so a 300-byte file reads "1
    /// kB"; 1,572,864 bytes reads "1.5 MB".
    /// </summary>
    static string Size(long bytes) => bytes < 1024 * 1024 ? $"{Math.Max(1, bytes / 1024)} kB" : $"{bytes / 1048576.0:0.0} MB";

    static void Label(double x, string s, double size, bool bold, string anchor, ref Pen text, ref double y)
        => text.Texts.Add(new PenText(new Vec2(x, y), s, size, 0, anchor, "bottom", bold, "sans"));

    static IEnumerable<string> Wrap(string text, int width)
    {
        // Carriage returns are dropped first so "\r\n" and "\n" notes wrap the same way.
        foreach (var block in text.Replace("\r", "").Split('\n'))
        {
            var line = new StringBuilder();
            foreach (var word in block.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // A word longer than the width still goes on a line of its own, because a break is
                // only made when the line already holds text.
                if (line.Length > 0 && line.Length + 1 + word.Length > width) { yield return line.ToString(); line.Clear(); }
                if (line.Length > 0) line.Append(' ');
                line.Append(word);
            }
            // Every block yields a line even when empty, so a blank line in the note stays a blank
            // line on the page.
            yield return line.ToString();
        }
    }
}
