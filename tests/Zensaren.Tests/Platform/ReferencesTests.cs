/*
 * Exercises the reference-document commands on a fresh project. A document is added with its files
 * and read back with a status computed against a supplied today. The tests also list documents by
 * expiry, return file bytes and extracted text, suggest fields from that text, and copy files into
 * a project folder. File wraps text as a base64 attachment, and Add returns the id from
 * references.add. Dates are accepted as ISO or as day.month.year and come back as ISO.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using Zensaren.Platform;

namespace Zensaren.Tests.Platform;

public class ReferencesTests
{
    /// <summary>
    /// Builds one entry of the files array: the text is UTF-8 encoded, then base64 encoded, as the
    /// data field expects.
    /// </summary>
    static JsonObject File(string name, string text) =>
        new() { ["name"] = name, ["data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) };

    static Session WithProject()
    {
        var s = CoreSessionTests.NewSession();
        s.New();
        return s;
    }

    static string Add(Session s, JsonObject a)
    {
        s.Execute("references.add", a, out var r);
        return (string)r!["id"]!;
    }

    [Fact]
    public void ADocumentIsFiledByItsTypeItsDatesNormalisedAndItsFileGivenBack()
    {
        var s = WithProject();
        var id = Add(s, new JsonObject
        {
            ["title"] = "CU Bucharest", ["type"] = "cu", ["date"] = "25.11.2025", ["validUntil"] = "2026-11-25",
            ["files"] = new JsonArray(File("cu.txt", "Certificat de urbanism")),
        });

        // today is passed in instead of read from the clock, so the status is fixed: 2026-01-10 is
        // before validUntil 2026-11-25, hence received.
        var doc = s.Query("references.get", new JsonObject { ["id"] = id, ["today"] = "2026-01-10" })!;
        Assert.Equal("2025-11-25", (string?)doc["date"]);
        Assert.Equal("received", (string?)doc["status"]);
        Assert.Equal("input-cu", (string?)doc["folder"]);
        // today takes the dotted spelling too; 27.11.2026 is two days past validUntil, so the
        // status turns expired.
        Assert.Equal("expired", (string?)s.Query("references.get", new JsonObject { ["id"] = id, ["today"] = "27.11.2026" })!["status"]);
        // From 2026-01-10 to 2026-11-25 is 319 days, inside a 365-day window and outside a 30-day
        // one.
        Assert.Single(s.Query("references.list", new JsonObject { ["expiringWithin"] = 365, ["today"] = "2026-01-10" })!.AsArray());
        Assert.Empty(s.Query("references.list", new JsonObject { ["expiringWithin"] = 30, ["today"] = "2026-01-10" })!.AsArray());

        var file = s.Query("references.file", new JsonObject { ["id"] = id })!;
        Assert.Equal("Certificat de urbanism", Encoding.UTF8.GetString(Convert.FromBase64String((string)file["data"]!)));
        var text = s.Query("references.text", new JsonObject { ["id"] = id })!;
        // A plain-text file is read as a single page numbered 1.
        Assert.Equal(1, (int)text["pages"]![0]!["page"]!);
    }

    [Fact]
    public void ADateInNeitherSpellingIsRefused()
    {
        var s = WithProject();
        var e = Assert.Throws<CommandException>(() => Add(s, new JsonObject { ["title"] = "X", ["date"] = "11/25/2026" }));
        // The message names both accepted spellings, so the user sees how to write the date.
        Assert.Contains("2026-11-25 or 25.11.2026", e.Message);
    }

    [Fact]
    public void TheTextSuggestsTypeNumberDateIssuerAndValidity()
    {
        var s = WithProject();
        // No title, type or date is given; everything asserted below comes from the file's text
        // alone.
        var id = Add(s, new JsonObject { ["files"] = new JsonArray(File("scan.txt",
            "ROMÂNIA\nPrimăria Sectorului 1\nCERTIFICAT DE URBANISM\nNr. 1234/56 din 15.01.2025\nÎn scopul: construire; aviz ISU necesar.\nValabil 24 de luni.")) });

        var suggested = s.Query("references.suggest", new JsonObject { ["id"] = id })!;
        Assert.Equal("cu", (string?)suggested["type"]);
        Assert.Equal("1234/56", (string?)suggested["number"]);
        Assert.Equal("2025-01-15", (string?)suggested["date"]);
        Assert.Equal("Primăria", (string?)suggested["issuer"]);
        // The stated validity of 24 months is added to the issue date, 2025-01-15, giving
        // 2027-01-15; since it was read from the text, it is not flagged indicative.
        Assert.Equal("2027-01-15", (string?)suggested["validUntil"]);
        Assert.Null(suggested["validUntilIndicative"]);
    }

    [Fact]
    public void APdfsTextIsReadAndWithoutAStatedValidityTheTypesTermIsSuggestedAsIndicative()
    {
        var s = WithProject();
        // PdfWith builds a PDF holding that one line, so the extracted page text can be compared
        // after trimming.
        var pdf = CdeTests.PdfWith("AVIZ nr. 77 din 2025-03-01");
        var id = Add(s, new JsonObject { ["files"] = new JsonArray(new JsonObject { ["name"] = "a.pdf", ["data"] = Convert.ToBase64String(pdf) }) });
        Assert.Equal("AVIZ nr. 77 din 2025-03-01", ((string)s.Query("references.text", new JsonObject { ["id"] = id })!["pages"]![0]!["text"]!).Trim());

        var suggested = s.Query("references.suggest", new JsonObject { ["id"] = id })!;
        Assert.Equal("aviz", (string?)suggested["type"]);
        // With no validity in the text, the term for type aviz is applied instead: 2025-03-01 plus
        // one year gives 2026-03-01, flagged indicative.
        Assert.Equal("2026-03-01", (string?)suggested["validUntil"]);
        Assert.True((bool)suggested["validUntilIndicative"]!);
    }

    [Fact]
    public void CopiesInTheProjectFolderKeepASafeNameAndTheScanTypesTheUnclaimedByName()
    {
        // A real temporary folder is needed because the copies are written to disk; the finally
        // block removes it even when an assertion fails.
        var dir = Directory.CreateTempSubdirectory("zensaren-refs-").FullName;
        try
        {
            var s = WithProject();
            s.Execute("cde.setFolder", new JsonObject { ["path"] = dir }, out _);
            Add(s, new JsonObject { ["title"] = "Plan", ["files"] = new JsonArray(File("plan:a?.txt", "p")) });
            // The ':' and '?' in the file name are each replaced by '_', and a document given no
            // type lands under 00 Administrative.
            Assert.True(System.IO.File.Exists(Path.Combine(dir, "Reference", "00 Administrative", "plan_a_.txt")));

            // This file is put straight into the folder rather than through references.add, so the
            // project does not claim it; the scan types it from its name.
            System.IO.File.WriteAllText(Path.Combine(dir, "Reference", "Extras_CF_2025.txt"), "cf");
            var scan = s.Query("references.scan", [])!;
            // Nothing the project holds is missing on disk, and only the unclaimed file is listed,
            // not the copy made by references.add.
            Assert.Empty(scan["missing"]!.AsArray());
            Assert.Equal("cf", (string?)Assert.Single(scan["files"]!.AsArray())!["type"]);
        }
        finally { Directory.Delete(dir, true); }
    }
}
