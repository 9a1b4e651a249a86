/*
 * Builds an xlsx workbook from checked IDS runs, each carrying a title, a file and its run. A
 * Report sheet totals IDS files, specifications, and failing, passing and skipped counts across
 * all runs. A Specifications sheet has one row for each specification, and a Failures sheet has
 * one row for each listed failure, plus a count row wherever some failures were dropped. All rows
 * are string lists, which are passed to XlsxWriter.Write in sheet order.
 */
using System.Globalization;
using Zensaren.Drawing.Export;

namespace Zensaren.Ids;

/// <summary>
/// The checker's report as a workbook: a summary sheet, one row a specification, and one row an
/// element that failed, with its class, its name, what it was and what it was required to be,
/// plus a row for failures that were not listed.
/// </summary>
public static class IdsReport
{
    public static readonly string[] SummaryColumns =
        ["IDS", "Specification", "Identifier", "Usage", "Result", "Applicable", "Passed", "Failed", "Note"];

    /// <summary>
    /// Nine columns, like SummaryColumns, so every failure row fills nine cells.
    /// </summary>
    public static readonly string[] FailureColumns =
        ["IDS", "Specification", "GlobalId", "Class", "Name", "Requirement", "Actual", "Expected", "Instructions"];

    public sealed class Checked
    {
        public Checked(string Title, string File, IdsRun Run)
        {
            this.Title = Title;
            this.File = File;
            this.Run = Run;
        }

        public string Title { get; }

        public string File { get; }

        public IdsRun Run { get; }
    }

    public static byte[] Xlsx(string project, string made, IReadOnlyList<Checked> runs)
    {
        var summary    = new List<IReadOnlyList<string>>();
        var spec       = new List<IReadOnlyList<string>>();
        var failures   = new List<IReadOnlyList<string>>();

        summary.Add(["IDS report", project]);
        summary.Add(["Made", made]);
        summary.Add(["IDS files", N(runs.Count)]);
        // Totals sum over every run; for example, runs with 3 and 4 specifications give "7".
        summary.Add(["Specifications",        N(runs.Sum(r => r.Run.Specifications.Count))]);
        summary.Add(["Failing",               N(runs.Sum(r => r.Run.Failing))]);
        summary.Add(["Passing",               N(runs.Sum(r => r.Run.Passing))]);
        summary.Add(["Not for this IFC version", N(runs.Sum(r => r.Run.Skipped))]);

        spec.Add(SummaryColumns);
        failures.Add(FailureColumns);

        foreach (var r in runs)
            foreach (var sp in r.Run.Specifications)
            {
                // Null Identifier and Message become empty cells, so the row keeps its nine
                // columns.
                spec.Add([
                    r.Title, sp.Name, sp.Identifier ?? "", sp.Usage, sp.Status,
                    N(sp.Applicable), N(sp.Passed), N(sp.Failed), sp.Message ?? "",
                ]);

                foreach (var f in sp.Failures)
                    failures.Add([
                        r.Title, sp.Name, f.GlobalId, f.Class, f.Name ?? "",
                        f.Requirement, f.Actual, f.Expected, f.Instructions ?? "",
                    ]);

                // Dropped 5 adds a row whose Requirement cell reads "5 more not listed", with the
                // other detail cells left empty.
                if (sp.Dropped > 0)
                    failures.Add([r.Title, sp.Name, "", "", "",
                                  $"{sp.Dropped} more not listed", "", "", ""]);
            }

        // The casts give all three tuples the same element type, and the sheets appear in this
        // order.
        return XlsxWriter.Write([
            ("Report",         (IReadOnlyList<IReadOnlyList<string>>)summary),
            ("Specifications", (IReadOnlyList<IReadOnlyList<string>>)spec),
            ("Failures",       (IReadOnlyList<IReadOnlyList<string>>)failures)]);
    }

    /// <summary>
    /// The invariant culture writes counts the same way whatever the current culture is.
    /// </summary>
    static string N(int i) => i.ToString(CultureInfo.InvariantCulture);
}
