/*
 * Builds a handover workbook from issue topics, an optional change journal and an optional
 * document diff, and returns the bytes produced by XlsxWriter.Write. Write sorts the topics once
 * and gives each a display number. The Issues and Comments sheets both use that order and
 * numbering, so an issue's number matches on both sheets. A Report summary sheet comes first and a
 * Journal sheet follows. A Handover diff sheet is added only when a diff is passed, and each
 * column array above serves as its sheet's header row.
 */
using System.Globalization;
using Zensaren.Drawing.Export;
using Zensaren.Platform.Cde.Remarks;

namespace Zensaren.Platform.Cde;

// The CDE handover report: one read summarises the exchange and lists the issues and
// correspondence. The worksheets slice by issue or by comment, so either side can sort and
// filter without knowing the folder layout.
//
// Cells are strings (resolved names, dates, integers written as text) so every republish of
// the same exchange is byte-identical.
public static class CdeHandoverReport
{
    // The columns, in order. The report is an xlsx for people.
    public static readonly string[] IssueColumns = ["#", "Title", "Type", "Status", "Priority", "Assigned to",
        "Due date", "Stage", "Labels", "Created", "Created by", "Modified", "Modified by", "Comments",
        "Description", "GUID"];
    public static readonly string[] CommentColumns = ["#", "Issue", "Date", "Author", "Comment",
        "Modified", "Modified by", "Issue GUID", "Comment GUID"];
    public static readonly string[] JournalColumns = ["Seq", "Date", "Author", "Change", "Issue",
        "Old value", "New value", "Issue GUID"];
    public static readonly string[] DiffColumns = ["Change", "Document", "From revision", "To revision",
        "From status", "To status", "From issue", "To issue", "From SHA-256", "To SHA-256"];

    /// <summary>
    /// Ranks diff changes for sorting. A Change value not in this list gets IndexOf -1, so it sorts
    /// before "added".
    /// </summary>
    private static readonly string[] Changes = ["added", "removed", "changed", "unchanged"];

    public sealed record Header(string Project, string? Server, string Made, string? By,
        string? From, string? To, IReadOnlyList<string>? Notes = null);

    public sealed record JournalRow(long Seq, string Date, string Author, string Type, string TopicGuid,
        string? Title, string? Old, string? New);

    public sealed record DiffRow(string Change, string Document, string? FromRevision, string? ToRevision,
        string? FromStatus, string? ToStatus, string? FromIssue, string? ToIssue,
        string? FromSha256, string? ToSha256);

    /// <summary>
    /// name turns an author or assignee id into the text written to cells. It is always called for
    /// creation and comment authors, and for assignees and modifiers only when they are non-empty.
    /// </summary>
    public static byte[] Write(Header h, IReadOnlyList<BcfTopic> topics, Func<string, string> name,
        IReadOnlyList<JournalRow> journal, IReadOnlyList<DiffRow> diff)
    {
        // By Index where the topics carry one; the same secondary key keeps published bytes
        // where they were.
        var sorted = topics.OrderBy(t => t.Index ?? int.MaxValue).ThenBy(t => t.CreationDate, StringComparer.Ordinal)
            .ThenBy(t => t.Guid).ToList();
        var index = new Dictionary<Guid, int>();
        // Topics without an Index are numbered after the highest given Index, in sorted order.
        // With Indexes 3 and 7 and two topics lacking one, those two become 8 and 9. When no topic
        // has an Index, numbering starts at 1.
        int next = sorted.Select(t => t.Index ?? 0).DefaultIfEmpty(0).Max();
        foreach (BcfTopic t in sorted) index[t.Guid] = t.Index ?? ++next;
        // Integers are formatted with the invariant culture, so cell text does not depend on the
        // machine's locale.
        string N(int n) => n.ToString(CultureInfo.InvariantCulture);

        // A null journal leaves the "Journal entries" cell empty rather than 0, and the Journal
        // sheet then holds only its header row.
        var report = new List<IReadOnlyList<string>>
        {
            new[] { "Handover report", h.Project },
            new[] { "Server", h.Server ?? "" },
            new[] { "Made", h.Made },
            new[] { "By", h.By ?? "" },
            new[] { "From issue", h.From ?? "" },
            new[] { "To issue", h.To ?? "" },
            new[] { "Issues", N(topics.Count) },
            new[] { "Open issues", N(topics.Count(t => Remarks.Remarks.IsOpen(t.Status))) },
            new[] { "Comments", N(topics.Sum(t => t.Comments.Count)) },
            new[] { "Journal entries", journal == null ? "" : N(journal.Count) },
        };
        // Unchanged documents are not counted in the summary, though they still get rows on the
        // diff sheet.
        if (diff != null)
            foreach (string change in new[] { "added", "removed", "changed" })
                report.Add(new[] { $"Documents {change}", N(diff.Count(d => d.Change == change)) });
        foreach (string note in h.Notes ?? [])
            report.Add(new[] { "Note", note });

        // Each topic adds one row whose first cell is its display number from index. Where the
        // topic had no stored Index, that number is the assigned one.
        var issues = new List<IReadOnlyList<string>> { IssueColumns };
        foreach (BcfTopic t in sorted)
            issues.Add(new[] {
                N(index[t.Guid]), t.Title, t.Type ?? "", t.Status ?? "", t.Priority ?? "",
                t.AssignedTo is { Length: > 0 } a ? name(a) : "", t.DueDate ?? "", t.Stage ?? "",
                string.Join(", ", t.Labels), t.CreationDate, name(t.CreationAuthor), t.ModifiedDate ?? "",
                t.ModifiedAuthor is { Length: > 0 } ma ? name(ma) : "", N(t.Comments.Count),
                t.Description ?? "", t.Guid.ToString("D") });

        var corr = new List<IReadOnlyList<string>> { CommentColumns };
        // Comments are ordered by their date strings compared ordinally. OrderBy is stable, so
        // comments with equal dates keep their stored order.
        foreach (BcfTopic t in sorted)
            foreach (BcfComment c in t.Comments.OrderBy(c => c.Date, StringComparer.Ordinal))
                corr.Add(new[] {
                    N(index[t.Guid]), t.Title, c.Date, name(c.Author), c.Text, c.ModifiedDate ?? "",
                    c.ModifiedAuthor is { Length: > 0 } ma ? name(ma) : "",
                    t.Guid.ToString("D"), c.Guid.ToString("D") });

        var log = new List<IReadOnlyList<string>> { JournalColumns };
        // Journal rows keep the order they are given in. Type fills the Change column and Title
        // fills the Issue column.
        foreach (JournalRow j in journal ?? [])
            log.Add(new[] { j.Seq.ToString(CultureInfo.InvariantCulture), j.Date, j.Author, j.Type,
                j.Title ?? "", j.Old ?? "", j.New ?? "", j.TopicGuid ?? "" });
        var sheets = new List<(string, IReadOnlyList<IReadOnlyList<string>>)>
        { ("Report", report), ("Issues", issues), ("Comments", corr), ("Journal", log) };
        if (diff != null)
        {
            var rows = new List<IReadOnlyList<string>> { DiffColumns };
            // Rows are grouped by change kind in the order of Changes, then sorted by document
            // name ignoring case.
            foreach (DiffRow d in diff.OrderBy(d => Array.IndexOf(Changes, d.Change)).ThenBy(d => d.Document,
                StringComparer.OrdinalIgnoreCase))
                rows.Add(new[] { d.Change, d.Document, d.FromRevision ?? "", d.ToRevision ?? "",
                    d.FromStatus ?? "", d.ToStatus ?? "", d.FromIssue ?? "", d.ToIssue ?? "",
                    d.FromSha256 ?? "", d.ToSha256 ?? "" });
            sheets.Add(("Handover diff", rows));
        }
        // The list order sets the workbook's tab order: Report, Issues, Comments, Journal, then
        // Handover diff when a diff was passed.
        return XlsxWriter.Write(sheets);
    }
}
