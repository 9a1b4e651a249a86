using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Zensaren.Model;

namespace Zensaren.Drawing.Export;

/// <summary>
/// Reads a workbook's cell texts: the first worksheet, with shared strings, inline strings and booleans resolved and blank cells padded, enough to recognise a label block or a schedule region by its headers.  Styles, number formatting, formulas and other sheets are ignored, and every XML part is read with `DtdProcessing.Prohibit`.
/// </summary>
public static class XlsxReader
{
    private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    // Worksheet dimensions defined by SpreadsheetML: rows 1..1048576, columns A..XFD.
    private const int MaxRows = 1048576;
    private const int MaxColumns = 16384;

    /// <summary>
    /// Checks only the "PK" zip signature, not that the archive holds a workbook.
    /// </summary>
    public static bool IsZip(ReadOnlySpan<byte> bytes) => bytes.Length > 4 && bytes[0] == 'P' && bytes[1] == 'K';

    /// <summary>
    /// Returns one list per zero-based row number. Rows absent from the sheet come back as empty
    /// lists, and gaps between cells are filled with "". A malformed part raises XmlException to
    /// the caller.
    /// </summary>
    public static List<List<string>> Read(byte[] bytes)
    {
        using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        var shared = new List<string>();
        var stringsEntry = zip.GetEntry("xl/sharedStrings.xml");
        if (stringsEntry != null)
            foreach (XmlElement? si in Load(stringsEntry).GetElementsByTagName("si", Main))
                shared.Add(TextOf(si!));
        var sheetEntry = FirstSheet(zip) ?? throw new InvalidDataException("The workbook has no worksheet.");
        var sheet = Load(sheetEntry);
        var rows = new List<List<string>>();
        foreach (XmlElement? row in sheet.GetElementsByTagName("row", Main))
        {
            var at = row!.GetAttribute("r");
            // The r attribute is one-based. A missing or out-of-range r appends after the last
            // row. Two rows with the same r write into the same list.
            var index = int.TryParse(at, out var n) && n >= 1 && n <= MaxRows ? n - 1 : rows.Count;
            while (rows.Count <= index) rows.Add(new List<string>());
            var cells = rows[index];
            foreach (XmlElement? cell in row.GetElementsByTagName("c", Main))
            {
                // A cell without a usable reference goes to the next free position in its row.
                var column = ColumnOf(cell!.GetAttribute("r"), cells.Count);
                var kind = cell.GetAttribute("t");
                var value = cell.GetElementsByTagName("v", Main).Cast<XmlElement>().FirstOrDefault()?.InnerText;
                string text;
                // An unparsable or out-of-range shared-string index yields "".
                if (kind == "s") text = int.TryParse(value, out var i) && i >= 0 && i < shared.Count ? shared[i] : "";
                else if (kind == "inlineStr") text = cell.GetElementsByTagName("is", Main).Cast<XmlElement>().FirstOrDefault() is { } isElement ? TextOf(isElement) : "";
                else if (kind == "b") text = value == "1" ? "TRUE" : "FALSE";
                else text = value ?? "";
                while (cells.Count <= column) cells.Add("");
                cells[column] = text;
            }
        }
        return rows;
    }

    private static XmlDocument Load(ZipArchiveEntry entry)
    {
        // With no resolver and DTDs prohibited, a part that carries a DOCTYPE raises XmlException
        // instead of being expanded.
        var xml = new XmlDocument { XmlResolver = null };
        using var input = entry.Open();
        using var reader = XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
        xml.Load(reader);
        return xml;
    }

    /// <summary>
    /// The first worksheet in workbook order when the workbook part is readable, the first in sorted name order otherwise.
    /// </summary>
    private static ZipArchiveEntry? FirstSheet(ZipArchive zip)
    {
        try
        {
            var workbookEntry = zip.GetEntry("xl/workbook.xml");
            if (workbookEntry is not null)
            {
                var relsEntry = zip.GetEntry("xl/_rels/workbook.xml.rels");
                if (relsEntry is not null)
                {
                    var workbook = Load(workbookEntry);
                    // The first sheet element is the first tab. Its relationship id leads to the
                    // part path.
                    var rid = workbook.GetElementsByTagName("sheet", Main).Cast<XmlElement>().FirstOrDefault()?.GetAttribute("id", Rel);
                    if (!string.IsNullOrEmpty(rid))
                        foreach (XmlElement? rel in Load(relsEntry).GetElementsByTagName("Relationship", RelPackage))
                        {
                            if (rel!.GetAttribute("Id") != rid) continue;
                            // Targets are normally relative to xl/, and a leading slash marks a
                            // package path. "worksheets/sheet1.xml" and
                            // "/xl/worksheets/sheet1.xml" both become "xl/worksheets/sheet1.xml".
                            var raw = rel.GetAttribute("Target").TrimStart('/');
                            var path = raw.StartsWith("xl/", StringComparison.Ordinal) ? raw : "xl/" + raw;
                            var found = zip.GetEntry(path);
                            if (found is not null) return found;
                        }
                }
            }
        }
        catch (XmlException) { /* an unreadable workbook part falls through to sorted order */ }
        // Ordinal order puts "sheet10.xml" before "sheet2.xml".
        return zip.Entries
            .Where(e => e.FullName.StartsWith("xl/worksheets/", StringComparison.Ordinal) && e.FullName.EndsWith(".xml", StringComparison.Ordinal))
            .OrderBy(e => e.FullName, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    private const string RelPackage = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// Text inside rPh phonetic runs is left out, so only the displayed text is joined.
    /// </summary>
    private static string TextOf(XmlElement si)
        => string.Concat(si.GetElementsByTagName("t", Main).Cast<XmlElement>()
            .Where(t => (t.ParentNode as XmlElement)?.LocalName != "rPh").Select(t => t.InnerText));

    /// <summary>
    /// The zero-based column of an `A1`-style reference, or <paramref name="next"/> when the reference carries none (a cell without its `r` attribute, which SpreadsheetML otherwise requires) or names a column past the last one a worksheet can have.
    /// </summary>
    private static int ColumnOf(string reference, int next)
    {
        var column = 0;
        var any = false;
        foreach (var ch in reference)
        {
            // Reading stops at the first non-letter, normally the row digits.
            if (ch is < 'A' or > 'Z') break;
            // Letters count in bijective base 26: "AB" gives 1*26+2 = 28, column 27. "XFD" gives
            // 16384, the last column.
            column = column * 26 + (ch - 'A' + 1);
            // Checked after every letter, so a long run of letters cannot overflow.
            if (column > MaxColumns) return next;
            any = true;
        }
        return any ? column - 1 : next;
    }

    /// <summary>Parses a cell text as a number in the <see cref="NumberMode.Grouped"/> mode.</summary>
    public static double? Number(string s) => Numbers.Parse(s, NumberMode.Grouped);
}
