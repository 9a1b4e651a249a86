using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>Named, settings-shipped title-block templates: three sheet
/// frames, each a box at the sheet's <b>bottom-right</b> inside a 10 mm
/// margin. Named <c>builtin:*</c>.</summary>
public static class BuiltinTitleBlocks
{
    public const string Prefix = "builtin:";
    public const string Standard = "builtin:standard";
    public const string Cartus = "builtin:cartus";
    public const string Iso7200 = "builtin:iso7200";

    public static readonly (string Id, string Name, string Description)[] All =
    {
        (Standard, "Zensaren standard",
            "180 × 50 mm: project, sheet, revision and status, number, scale, date, drawn and checked by; the revision table above."),
        (Cartus, "Cartuș (RO)",
            "The Romanian cartuș, 180 × 62 mm: the verifiers, designer, client, project number, roles with names and signatures, scale, date, phase, titles, sheet number."),
        (Iso7200, "ISO 7200",
            "ISO 7200's data fields in 180 × 36 mm: legal owner, title, supplementary title, identification number, revision, date of issue, sheet x/y, created and approved by, document type and status."),
    };

    /// <summary>
    /// Ordinal and case-sensitive, so "Builtin:standard" is not treated as built-in; null is never
    /// built-in.
    /// </summary>
    public static bool Is(string? id) =>
        id is not null && id.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// An unknown id matches no entry, so the default tuple's null Name comes back.
    /// </summary>
    public static string NameOf(string id) =>
        All.FirstOrDefault(b => b.Id == id).Name;

    /// <summary>
    /// Returns null for any id other than the three constants, including other "builtin:" ids.
    /// </summary>
    public static TitleBlockTemplate? Template(string id) => id switch
    {
        Standard => StandardItems(),
        Cartus => CartusItems(),
        Iso7200 => IsoItems(),
        _ => null,
    };

    // The default field layout: a box 180 × 50 at the sheet's
    // bottom-right (inside the 10 mm margin); the revision table sits
    // above; the cartouche inside it.
    private static TitleBlockTemplate StandardItems()
    {
        var items = new JsonArray
        {
            TitleBlockTemplate.Rect(0, 0, 180, 50, 0.5),
            // The cartouche grid.
            TitleBlockTemplate.Line(0, 30, 180, 30, 0.25),
            TitleBlockTemplate.Line(0, 15, 180, 15, 0.25),
            TitleBlockTemplate.Line(126, 15, 126, 30, 0.25),
            TitleBlockTemplate.Line(153, 15, 153, 30, 0.25),
            TitleBlockTemplate.Text(3, 45.5, "PROJECT", 1.8, false),
            TitleBlockTemplate.Text(3, 35, "{sheet.project}", 5, true),
            TitleBlockTemplate.Text(3, 25.5, "SHEET", 1.8, false),
            TitleBlockTemplate.Text(3, 18, "{sheet.name}", 4, true),
            TitleBlockTemplate.Text(129, 25.5, "REV", 1.8, false),
            TitleBlockTemplate.Text(129, 18, "{sheet.revision}", 4, true),
            TitleBlockTemplate.Text(156, 25.5, "STATUS", 1.8, false),
            TitleBlockTemplate.Text(156, 18, "{sheet.status}", 4, true),
        };
        var columns = new (string Label, string Value)[]
        {
            ("NUMBER", "{sheet.number}"), ("SCALE", "{sheet.scale}"),
            ("DATE", "{sheet.date}"), ("DRAWN BY", "{sheet.drawnBy}"),
            ("CHECKED BY", "{sheet.checkedBy}"),
        };
        // Five 36 mm columns fill the 180 mm width exactly: column 2 starts at x = 72.
        for (var index = 0; index < columns.Length; index++)
        {
            // No divider at x = 0, where the outer rectangle already draws the edge.
            if (index > 0)
            {
                items.Add(TitleBlockTemplate.Line(
                    index * 36, 0, index * 36, 15, 0.25));
            }
            items.Add(TitleBlockTemplate.Text(
                index * 36 + 3, 10.5, columns[index].Label, 1.8, false));
            // Only the first column (the sheet number) is bold and larger, at 4 mm against 3 mm.
            items.Add(TitleBlockTemplate.Text(
                index * 36 + 3, 3.5, columns[index].Value,
                index == 0 ? 4 : 3, index == 0));
        }
        return new TitleBlockTemplate(
            180, 50, "bottomRight",
            new TitleBlockFrame(true, 10, 10, 10, 10), "above", items);
    }

    // The Romanian cartuș: a 180 × 62 mm box at the sheet's bottom-right
    // inside a 10 mm margin: the verification columns, the
    // proiectant/beneficiary/project rows, the specification strip with
    // its roles, scale, date, faza, titles and the planșă number — the
    // template's placeholders supplying names.
    private static TitleBlockTemplate CartusItems()
    {
        var i = new JsonArray { TitleBlockTemplate.Rect(0, 0, 180, 62, 0.5) };
        void L(double x0, double y0, double x1, double y1, double w = 0.25) =>
            i.Add(TitleBlockTemplate.Line(x0, y0, x1, y1, w));
        void T(double x, double y, string text, double h, bool bold = false,
            string align = "start") =>
            i.Add(TitleBlockTemplate.Text(x, y, text, h, bold, align));

        // Columns: Verificator / Expert | Nume | Semnătura | Cerința |
        // Referat/Expertiza.
        L(0, 50, 180, 50, 0.5);
        // Splits the 50–62 verification band into a header row (56–62) and a value row (50–56).
        L(0, 56, 180, 56);
        // These dividers stop at y = 50, so they cross only the verification band.
        foreach (var x in new double[] { 40, 80, 105, 125 })
        {
            L(x, 50, x, 62);
        }
        foreach (var (x, head) in new[]
        {
            (1.5, "Verificator / Expert"), (41.5, "Nume"), (81.5, "Semnătura"),
            (106.5, "Cerința"), (126.5, "Referat / Expertiza nr. / data"),
        })
        {
            T(x, 58, head, 1.8);
        }

        // Proiectant, beneficiary, project number.
        L(0, 32, 180, 32, 0.5);
        // Dividers at 70 and 140 make three cells of 70, 70 and 40 mm in the 32–50 band.
        L(70, 32, 70, 50);
        L(140, 32, 140, 50);
        T(1.5, 46.5, "Proiectant", 1.8);
        T(1.5, 41.5, "{project.designer}", 3, true);
        T(1.5, 37.5, "{project.designerAddress}", 2);
        T(1.5, 33.5, "Nr. înreg. {project.designerRegistration}", 1.8);
        T(71.5, 46.5, "Beneficiar", 1.8);
        T(71.5, 42, "{project.client}", 3, true);
        T(71.5, 37.5, "Amplasament", 1.8);
        T(71.5, 34, "{project.address}", 2);
        T(141.5, 46.5, "Proiect nr.", 1.8);
        // Centred in the 140–180 cell: its midpoint is 160.
        T(160, 38, "{project.number}", 4.5, true, "middle");

        // The specification strip: Specificație | Nume | Semnătura,
        // then the vertical divider, then:
        // Scara | Data | the project / planșă titles | Faza / Planșa nr.
        for (var row = 1; row < 5; row++)
        {
            // Rules at 6.4, 12.8, 19.2 and 25.6 split the 0–32 strip into five 6.4 mm rows, left
            // of x = 75 only.
            L(0, row * 6.4, 75, row * 6.4);
        }
        L(25, 0, 25, 32);
        L(55, 0, 55, 32);
        L(75, 0, 75, 32, 0.5);
        T(1.5, 27.6, "Specificație", 1.8);
        T(26.5, 27.6, "Nume", 1.8);
        T(56.5, 27.6, "Semnătura", 1.8);
        // Each role row inside the strip, below the header row.
        var sheetRoles = new (string Label, string Value)[]
        {
            ("Șef proiect", "{project.projectManager}"),
            ("Proiectat", "{project.chiefArchitect}"),
            ("Desenat", "{sheet.drawnBy}"),
            ("Verificat", "{sheet.checkedBy}"),
        };
        for (var row = 0; row < sheetRoles.Length; row++)
        {
            // Row 0 goes into the band just under the header: 3 × 6.4 + 2 = 21.2; the last role
            // lands at 2.0 in the bottom band.
            var y = (3 - row) * 6.4 + 2.0;
            T(1.5, y, sheetRoles[row].Label, 2.2);
            T(26.5, y, sheetRoles[row].Value, 2.2);
        }
        // This single rule at y = 16 halves the right part into label-and-value rows for
        // scale/date, titles and phase/number.
        L(75, 16, 180, 16, 0.25);
        L(100, 0, 100, 32);
        L(155, 0, 155, 32);

        T(76.5, 28.5, "Scara", 1.8);
        // x = 87.5 is the midpoint of the 75–100 column.
        T(87.5, 20, "{sheet.scale}", 3, false, "middle");
        T(76.5, 12.5, "Data", 1.8);
        T(87.5, 4, "{sheet.date}", 3, false, "middle");
        T(101.5, 28.5, "Titlu proiect", 1.8);
        T(101.5, 20, "{project.name}", 3, true);
        T(101.5, 12.5, "Titlu planșă", 1.8);
        T(101.5, 4, "{sheet.name}", 3, true);

        T(156.5, 28.5, "Faza", 1.8);
        // x = 167.5 is the midpoint of the 155–180 column.
        T(167.5, 19.5, "{sheet.phase}", 4, true, "middle");
        T(156.5, 12.5, "Planșa nr.", 1.8);
        T(167.5, 3.5, "{sheet.number}", 4.5, true, "middle");

        return new TitleBlockTemplate(
            180, 62, "bottomRight",
            new TitleBlockFrame(true, 10, 10, 10, 10), "above", i);
    }

    // ISO 7200's data fields in a 180 × 36 mm table at the sheet's
    // bottom-right: the people and document type on top; status,
    // department, legal owner and titles on the left; identification
    // number, revision, date, language, sheet, scale and paper on the
    // right.
    private static TitleBlockTemplate IsoItems()
    {
        var i = new JsonArray { TitleBlockTemplate.Rect(0, 0, 180, 36, 0.5) };
        void L(double x0, double y0, double x1, double y1, double w = 0.25) =>
            i.Add(TitleBlockTemplate.Line(x0, y0, x1, y1, w));
        // Each cell is 9 mm high: the label sits 5.6 mm above the cell's bottom, the value 1.5 mm.
        void Cell(double x, double y, string label, string value, double h = 2.5,
            bool bold = false)
        {
            i.Add(TitleBlockTemplate.Text(x + 1.5, y + 5.6, label, 1.6, false));
            i.Add(TitleBlockTemplate.Text(x + 1.5, y + 1.5, value, h, bold));
        }

        // Top row: Technical reference | Created by | Approved by |
        // Document type.
        L(0, 27, 110, 27);
        // The heavy divider at x = 110 runs the full 36 mm height, splitting left table from
        // right.
        L(110, 0, 110, 36, 0.5);
        foreach (var x in new[] { 27.5, 55, 82.5 })
        {
            L(x, 27, x, 36);
        }
        Cell(0, 27, "Technical reference", "{sheet.checkedBy}");
        Cell(27.5, 27, "Created by", "{sheet.drawnBy}");
        Cell(55, 27, "Approved by", "{sheet.approvedBy}");
        Cell(82.5, 27, "Document type", "Drawing");

        // Left: Document status | Responsible department; legal owner,
        // title and supplementary title below.
        L(0, 18, 110, 18);
        L(55, 0, 55, 18);
        L(55, 9, 110, 9);
        // Separates status from department in the 18–27 row; the 0–18 part is split again below by
        // the rule at 55.
        L(55, 18, 55, 27);
        Cell(0, 18, "Document status", "{sheet.status}");
        Cell(55, 18, "Responsible department", "{project.designer}");
        // The legal owner spans two rows (0–18), so it uses its own texts instead of a 9 mm cell.
        i.Add(TitleBlockTemplate.Text(1.5, 14.5, "Legal owner", 1.6, false));
        i.Add(TitleBlockTemplate.Text(1.5, 6, "{project.client}", 3.5, true));
        Cell(55, 9, "Title", "{project.name}", 3, true);
        Cell(55, 0, "Supplementary title", "{sheet.name}");

        // Right: Identification number; Rev. | Date of issue | Lang. |
        // Sheet; Scale | Paper.
        L(110, 18, 180, 18);
        L(110, 9, 180, 9);
        // The empty value leaves room for the large centred number drawn separately below.
        Cell(110, 27, "Identification number", "");
        // Centred at 145, the midpoint of the 110–180 column, in the 18–27 row.
        i.Add(TitleBlockTemplate.Text(145, 20, "{sheet.number}", 5, true, "middle"));
        L(130, 9, 130, 18);
        L(160, 9, 160, 18);
        L(170, 9, 170, 18);
        Cell(110, 9, "Rev.", "{sheet.revision}");
        Cell(130, 9, "Date of issue", "{sheet.date}");
        Cell(160, 9, "Lang.", "en");
        // The Sheet cell is only 10 mm wide (170–180), so the "x/y" value must stay short.
        Cell(170, 9, "Sheet", "{sheet.index}/{sheet.count}");
        L(145, 0, 145, 9);
        Cell(110, 0, "Scale", "{sheet.scale}");
        Cell(145, 0, "Paper", "{sheet.paper}");

        return new TitleBlockTemplate(
            180, 36, "bottomRight",
            new TitleBlockFrame(true, 10, 10, 10, 10), "above", i);
    }
}
