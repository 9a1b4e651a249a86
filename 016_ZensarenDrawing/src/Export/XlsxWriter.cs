/*
 * Builds an .xlsx package in memory as a zip of XML parts. For each table it writes a worksheet
 * part and adds matching entries to the content-types list, the workbook's sheet list and the
 * workbook relationships, all numbered by the same index, so sheet N, rIdN and sheetN.xml stay in
 * step. Sheet names are cleaned and made unique first, and cell text is escaped through the shared
 * XML helper. The fixed parts are written after the loop, once every sheet is known.
 */
using System.IO.Compression;
using System.Text;
using Zensaren.Drawing.Documents;

namespace Zensaren.Drawing.Export;

/// <summary>
/// Writes a workbook of text cells: one worksheet per named table, each row's cells as inline
/// strings (what <see cref="XlsxReader"/> reads back). No styles, formulas or number formats.
/// </summary>
public static class XlsxWriter
{
    private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string PkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>The workbook as .xlsx bytes, one sheet per entry in the order given.</summary>
    public static byte[] Write(IEnumerable<(string Name, IReadOnlyList<IReadOnlyList<string>> Rows)> sheets)
    {
        // Taken into a list once, so the count and the indexing below see the same sequence.
        var list = sheets.ToList();
        // A workbook needs at least one sheet.
        if (list.Count == 0) list.Add(("Sheet1", []));
        var names = SheetNames(list.Select(s => s.Name));
        using var ms = new MemoryStream();
        // The archive leaves the stream open and is disposed at the end of this block, which
        // writes its central directory before the bytes are copied out below.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            var types = new StringBuilder(DocText.XmlHead)
                .Append("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">")
                .Append("<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>")
                .Append("<Default Extension=\"xml\" ContentType=\"application/xml\"/>")
                .Append("<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>");
            var book = new StringBuilder(DocText.XmlHead).Append($"<workbook xmlns=\"{Main}\" xmlns:r=\"{Rel}\"><sheets>");
            var rels = new StringBuilder(DocText.XmlHead).Append($"<Relationships xmlns=\"{PkgRel}\">");
            // Numbering starts at 1 because the sheet ids, relationship ids and part names all use
            // it; i - 1 indexes the lists.
            for (var i = 1; i <= list.Count; i++)
            {
                types.Append($"<Override PartName=\"/xl/worksheets/sheet{i}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                book.Append($"<sheet name=\"{DocText.Xml(names[i - 1])}\" sheetId=\"{i}\" r:id=\"rId{i}\"/>");
                rels.Append($"<Relationship Id=\"rId{i}\" Type=\"{Rel}/worksheet\" Target=\"worksheets/sheet{i}.xml\"/>");
                DocText.Put(zip, $"xl/worksheets/sheet{i}.xml", Sheet(list[i - 1].Rows));
            }
            DocText.Put(zip, "[Content_Types].xml", types.Append("</Types>").ToString());
            DocText.Put(zip, "_rels/.rels", DocText.XmlHead + $"<Relationships xmlns=\"{PkgRel}\">"
                + $"<Relationship Id=\"rId1\" Type=\"{Rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
            DocText.Put(zip, "xl/workbook.xml", book.Append("</sheets></workbook>").ToString());
            DocText.Put(zip, "xl/_rels/workbook.xml.rels", rels.Append("</Relationships>").ToString());
        }
        return ms.ToArray();
    }

    /// <summary>One worksheet: each row, each non-empty cell an inline string at its reference.</summary>
    static string Sheet(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        var b = new StringBuilder(DocText.XmlHead).Append($"<worksheet xmlns=\"{Main}\"><sheetData>");
        for (var r = 0; r < rows.Count; r++)
        {
            b.Append($"<row r=\"{r + 1}\">");
            // Empty cells get no element, but each written cell carries its full reference, so a
            // gap does not shift the cells after it.
            for (var c = 0; c < rows[r].Count; c++)
                if (!string.IsNullOrEmpty(rows[r][c]))
                    b.Append($"<c r=\"{Column(c)}{r + 1}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">{DocText.Xml(rows[r][c])}</t></is></c>");
            b.Append("</row>");
        }
        return b.Append("</sheetData></worksheet>").ToString();
    }

    /// <summary>A zero-based column as its letters: 0 is A, 26 is AA.</summary>
    static string Column(int c) => c < 26 ? ((char)('A' + c)).ToString() : Column(c / 26 - 1) + (char)('A' + c % 26);

    /// <summary>Names a spreadsheet accepts: without []:*?/\, at most 31 characters, none blank and no two alike.</summary>
    static List<string> SheetNames(IEnumerable<string> given)
    {
        // Names are compared ignoring case, so "Plan" and "PLAN" count as duplicates.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();
        foreach (var g in given)
        {
            // Forbidden characters become underscores, then spaces and apostrophes are trimmed
            // from both ends; a null name becomes empty and is then named "Sheet".
            var s = new string((g ?? "").Select(ch => "[]:*?/\\".Contains(ch) ? '_' : ch).ToArray()).Trim().Trim('\'');
            if (s.Length == 0) s = "Sheet";
            s = s[..Math.Min(31, s.Length)];
            var name = s;
            // Three tables named "Tasks" become "Tasks", "Tasks (2)" and "Tasks (3)". The base is
            // shortened so the name with its suffix stays within 31 characters, for example a
            // 31-character name is cut to 27 before " (2)".
            for (var n = 2; !taken.Add(name); n++) name = s[..Math.Min(31 - $" ({n})".Length, s.Length)] + $" ({n})";
            names.Add(name);
        }
        return names;
    }
}
