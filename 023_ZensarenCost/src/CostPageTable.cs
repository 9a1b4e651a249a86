/*
 * Turns the model's estimate into a page table for export by computing it and flattening its
 * chapters into heading rows and line rows. A fixed run of totals and six column definitions
 * follow. Returns null when the model has no estimate or the computation yields no lines, so no
 * empty table is exported.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Cost;

/// <summary>The estimate as a page table, for the print and HTML exports.</summary>
public sealed class CostPageTable : IPageTables
{
    /// <summary>The estimate, worked out on the reader's model.</summary>
    public PageTable? Table(IQueryContext q)
    {
        var estimate = Costing.EstimateOf(q.Model);
        if (estimate == null) return null;
        var result = Costing.Compute(q, estimate);
        if (!result.Lines.Any()) return null;
        // The whole table is flagged indicative if any price list for the computed settings is
        // indicative.
        var indicative = Costing.ListsFor(q.Model, result.Settings).Any(l => l.Indicative);
        // One row after another, each chapter's lines after its heading row, so a reader knows where a line is.
        var rows = new List<PageRow>();
        foreach (var chapter in result.Chapters)
        {
            // Heading rows fill only the name and value cells, the value being the chapter's
            // direct sum; their elements are all its lines' elements without duplicates.
            rows.Add(new PageRow(new JsonNode?[] { chapter.Name, null, null, null, null, chapter.Sums.Direct },
                                 chapter.Lines.SelectMany(l => l.Elements).Distinct().ToList(), Heading: true));
            foreach (var line in chapter.Lines)
                rows.Add(new PageRow(new JsonNode?[] { line.Code, CostForms.Described(line, line.Name), line.Unit, line.Qty, line.UnitPrice, line.Value },
                                     line.Elements.ToArray(), Heading: false));
        }
        var totals = result.Totals;
        var s = result.Settings;
        // Overheads, profit and VAT carry their rate from the settings; the other totals have
        // none.
        var tail = new List<PageTotal>
        {
            new("Direct costs", totals.DirectTotal, null),
            new("Overheads", totals.Overheads, s.Overheads),
            new("Profit", totals.Profit, s.Profit),
            new("Total without VAT", totals.Net, null),
            new("VAT", totals.Vat, s.Vat),
            new("Total", totals.Total, null),
        };
        // Column order must match the cell order of every row.
        var columns = new List<PageColumn>
        {
            new("code", "Code", "text"), new("name", "Description", "text"),
            new("unit", "Unit", "text"), new("qty", "Quantity", "number"),
            new("unitPrice", "Unit price", "money"), new("value", "Value", "money"),
        };
        return new PageTable("cost", "Estimate", "Worked out from the model when the page was exported.", indicative, columns, rows, tail, s.Currency, estimate.Name);
    }
}
