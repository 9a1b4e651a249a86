using System;
using System.Collections.Generic;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// Tables as a gesture gets them: the opened bytes, whatever they hold, in the
/// reader's raw cells: a spreadsheet book and a semicolon book told apart by
/// their bytes.
/// </summary>
public static class Tables
{
    /// <summary>The book's first worksheet, the reader's raw cells: both shapes,
    /// told apart by their bytes.</summary>
    public static List<List<string>> Read(byte[] bytes)
    {
        // A zip signature marks a workbook; every other byte sequence is read as semicolon text.
        if (Zensaren.Drawing.Export.XlsxReader.IsZip(bytes))
            try { return Drawing.Export.XlsxReader.Read(bytes); }
            catch (Exception ex) when (ex is System.IO.InvalidDataException or System.Xml.XmlException)
            { throw new CommandException("The workbook could not be read: " + ex.Message); }
        // A leading byte-order mark is stripped so it does not become part of the first cell.
        return Csv(System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
    }

    /// <summary>A semicolon book into the rows its cells hold.</summary>
    public static List<List<string>> Csv(string text) => CsvText.Read(text, null);
}
