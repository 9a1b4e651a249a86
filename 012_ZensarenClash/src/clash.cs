/*
 * Groups clash records under labels and writes the full clash list either as an XML exchange
 * document or as a paginated PDF table. ClashGroups.Of returns a map from clash number to group
 * name. Both exporters take that map: when it is empty they write a flat list, otherwise they
 * regroup the clashes by it in order of first appearance. Clashes missing from the map land in a
 * group named with the empty string. The XML path streams through one XmlWriter whose local
 * helpers pass every value through Safe. The PDF path builds rows, cuts them into pages and hands
 * the drawn pens to PdfWriter.
 */
using Zensaren.Drawing.Export;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;

namespace Zensaren.Clash;

/// <summary>Grouping of clash lists: by a single element (repeated), by storey, by the two classes, or by status.</summary>
public static class ClashGroups
{
    // Groupings offered by the panel
    public const string None = "none", Storey = "storey", Element = "element", Classes = "classes", Status = "status";
    /// <summary>
    /// Label shared by all leftover clashes in element mode.
    /// </summary>
    public const string Other = "Other clashes";
    public static readonly string[] Modes = [None, Storey, Element, Classes, Status];

    /// <summary>Assigns each clash a group key; for None the result stays empty.
    /// "element": repeatedly takes the element found in most of the remaining clashes (ties by id) as a group;
    /// once no element appears in two or more of them, the rest go to "Other clashes".
    /// "classes" sorts the two class labels; Name falls back from the element name to its class label.</summary>
    public static Dictionary<int, string> Of(IReadOnlyList<ClashRecord> clashes, string mode, Func<string, ClashFacts?> facts)
    {
        // When facts returns null the raw id becomes the key, so an unresolved element still gets
        // a group of its own.
        string Name(string id) { var r = facts(id); return r is null ? id : (r.Entity.Name is { Length: > 0 } n ? n : r.ClassLabel); }
        var groups = new Dictionary<int, string>();
        switch (mode)
        {
            case Storey:
                // A's storey wins, then B's. For example, if A has no facts and B is on a storey,
                // B's storey is used; if neither has one the clash goes to "No storey".
                foreach (var c in clashes) groups[c.Number] = facts(c.A)?.Storey ?? facts(c.B)?.Storey ?? "No storey";
                break;
            case Classes:
                // Sorting makes the key independent of pair order, so Wall/Duct and Duct/Wall
                // share one group; a side without facts shows as "?".
                foreach (var c in clashes) { var n = new[] { facts(c.A)?.ClassLabel ?? "?", facts(c.B)?.ClassLabel ?? "?" }; Array.Sort(n, StringComparer.CurrentCulture); groups[c.Number] = n[0] + " × " + n[1]; }
                break;
            case Status:
                foreach (var c in clashes) groups[c.Number] = c.Status;
                break;
            case Element:
                // left holds the clashes not yet grouped. named counts how often a display name
                // has been used, so that two elements sharing a name still get separate keys.
                var left = clashes.ToList(); var named = new Dictionary<string, int>();
                while (left.Count > 0)
                {
                    // Each clash contributes both of its ids. For clashes 1(p,q), 2(p,r), 3(q,r)
                    // and 4(s,t), p, q and r each count 2, and the ordinal tie-break picks p.
                    var top = left.SelectMany(c => new[] { c.A, c.B }).GroupBy(x => x).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).First();
                    // A count below 2 means every remaining element sits in a single clash, so
                    // grouping stops and all of those clashes go to Other.
                    if (top.Count() < 2) { foreach (var c in left) groups[c.Number] = Other; break; }
                    // A second element whose display name is also "Beam" gets the key "Beam (2)".
                    var key = Name(top.Key); named[key] = named.GetValueOrDefault(key) + 1; if (named[key] > 1) key = $"{key} ({named[key]})";
                    // Continuing the example, group p takes clashes 1 and 2. Clashes 3 and 4 are
                    // left, every id now counts 1, and both go to Other.
                    foreach (var c in left.Where(c => c.A == top.Key || c.B == top.Key)) groups[c.Number] = key;
                    // Removing the grouped clashes ends the loop, since each pass removes at least
                    // one clash, and it keeps a clash in the first group it matched.
                    left.RemoveAll(c => c.A == top.Key || c.B == top.Key);
                }
                break;
        }
        // None and any unrecognised mode return an empty map, which both exporters treat as
        // ungrouped.
        return groups;
    }
}

/// <summary>Exports of the complete panel report: XML in the clash.xsd shape used by tools such as Navisworks,
/// and paginated PDF.</summary>
public static class ClashReportFiles
{
    // ---- XML ----------------------------------------------------------------

    static string Num(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>Exports the complete results in the clash.xsd format: one clashtest with the
    /// test, the two sets, the summary and the clashresults (in clashgroups by `groups` when it
    /// is not empty). Crossing clashes are written with a negative distance; the others keep
    /// their distance as it is.</summary>
    public static byte[] Xml(IQueryContext q, ClashTests.Test t, IReadOnlyList<ClashRecord> clashes,
        IReadOnlyDictionary<int, string> groups, IReadOnlyDictionary<string, SearchSets.Set?> sets)
    {
        // UTF8Encoding(false) writes no byte-order mark.
        var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
        using var ms = new MemoryStream();
        var x = XmlWriter.Create(ms, settings);
        // Disposing the writer at the end of this block flushes it into ms before ToArray reads
        // it. The writer does not close ms, since CloseOutput defaults to false.
        using (x)
        {
            x.WriteStartDocument();
            x.WriteStartElement("exchange");
            // The filename falls back to the project name when the context has no title; the
            // timestamp is UTC with no zone suffix.
            Attr("units", "m"); Attr("filename", q.Title ?? Zensaren.Platform.Sheets.ProjectName(q)); Attr("generator", "Zensaren"); Attr("created", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            x.WriteStartElement("batchtest"); Attr("name", "Clash report"); Attr("units", "m");
            x.WriteStartElement("clashtests"); x.WriteStartElement("clashtest");
            // Any kind other than "clearance", including "openings", is written as hard.
            Attr("name", t.Name); Attr("guid", t.Id); Attr("test_type", t.Kind == "clearance" ? "clearance" : "hard");
            Attr("status", "ok"); Attr("tolerance", Num(t.Tolerance));
            // A self test writes SetA on both sides.
            TestSet("left", t.SetA); TestSet("right", t.IsSelf ? t.SetA : t.SetB);
            x.WriteStartElement("summary");
            Attr("total", clashes.Count.ToString(CultureInfo.InvariantCulture));
            // One attribute per known status, counted by exact match; a clash with any other
            // status shows only in total.
            foreach (var s in ClashTests.Statuses) { var n = s; Attr(n, clashes.Count(c => c.Status == s).ToString(CultureInfo.InvariantCulture)); }
            Elem("testtype", t.Kind == "clearance" ? "Clearance" : "Hard");
            Elem("teststatus", "OK");
            x.WriteEndElement();
            x.WriteStartElement("clashresults");
            // Grouped output nests a clashresults element inside each clashgroup.
            if (groups.Count == 0) foreach (var c in clashes) Result(c);
            else foreach (var set in clashes.GroupBy(c => groups.GetValueOrDefault(c.Number, "")))
            {
                x.WriteStartElement("clashgroup"); Attr("name", set.Key); Attr("count", set.Count().ToString(CultureInfo.InvariantCulture));
                x.WriteStartElement("clashresults"); foreach (var c in set) Result(c); x.WriteEndElement();
                x.WriteEndElement();
            }
            x.WriteEndElement();
            // Closes clashtest, clashtests, batchtest and exchange, in that order.
            x.WriteEndElement(); x.WriteEndElement(); x.WriteEndElement(); x.WriteEndElement();
            x.WriteEndDocument();
        }
        return ms.ToArray();

        void Attr(string n, string v) => x.WriteAttributeString(n, Safe(v));
        void Elem(string n, string v) => x.WriteElementString(n, Safe(v));
        void TestSet(string side, string setId)
        {
            x.WriteStartElement(side);
            x.WriteStartElement("clashselection"); Attr("selfintersect", "0"); Attr("primtypes", "1");
            // Without a known set the locator names Openings for the openings test, otherwise nothing
            Elem("locator", "lcop_selection_set_tree/" + (setId is not null && sets.TryGetValue(setId, out var s) ? s!.Name : t.Kind == "openings" ? "Openings" : ""));
            x.WriteEndElement();
            x.WriteEndElement();
        }
        void Result(ClashRecord c)
        {
            x.WriteStartElement("clashresult");
            Attr("name", $"Clash{c.Number}");
            // Prefixing the test id keeps result guids distinct across tests.
            Attr("guid", t.Id + "|" + c.Key);
            Attr("status", c.Status);
            // Num keeps up to six decimals and drops trailing zeros. A crossing clash at 0.012 m
            // gives "-0.012", and a clearance of 0.03 m gives "0.03".
            Attr("distance", Num(c.Crossing ? -Math.Abs(c.Distance) : c.Distance));
            Elem("description", c.Crossing ? "Hard" : "Clearance");
            // Capitalises only the first letter, so "active" becomes "Active".
            Elem("resultstatus", char.ToUpperInvariant(c.Status[0]) + c.Status[1..]);
            x.WriteStartElement("clashpoint"); x.WriteStartElement("pos3f");
            Attr("x", Num(c.At.X)); Attr("y", Num(c.At.Y)); Attr("z", Num(c.At.Z));
            x.WriteEndElement(); x.WriteEndElement();
            // The grid location is element A's storey only, or empty when it is unknown.
            Elem("gridlocation", SearchSets.Facts(q, q.Model.Get(c.A))?.Storey ?? "");
            DateElem("createddate", c.Found); DateElem("lastseendate", c.Seen); DateElem("resolveddate", c.Resolved);
            if (c.AssignedTo is not null) Elem("assignedto", c.AssignedTo);
            if (c.Notes is not null) { x.WriteStartElement("comments"); x.WriteStartElement("comment"); Attr("kind", "notes"); Elem("body", c.Notes); x.WriteEndElement(); x.WriteEndElement(); }
            x.WriteStartElement("clashobjects");
            foreach (var id in new[] { c.A, c.B })
            {
                // An element missing from the model leaves f null, so its layer and smart tags are
                // written with empty values.
                var e = q.Model.Get(id); var f = e is not null ? SearchSets.Facts(q, e) : null;
                x.WriteStartElement("clashobject");
                x.WriteStartElement("objectattribute"); Elem("name", "IfcGUID"); Elem("value", id); x.WriteEndElement();
                Elem("layer", f?.Storey ?? "");
                x.WriteStartElement("smarttags");
                SmartTag("Item Name", e?.Name); SmartTag("Item Type", f?.ClassLabel); SmartTag("IfcClass", e?.Class);
                // Type and linked-file tags are added only when the facts carry them.
                if (f?.Type is not null) SmartTag("Type", f.Type); if (f?.Link is not null) SmartTag("Linked file", f.Link);
                x.WriteEndElement();
                x.WriteEndElement();
            }
            x.WriteEndElement();
            x.WriteEndElement();
        }

        // Dates that parse are written as their UTC parts; the others are left out.
        void DateElem(string n, string iso)
        {
            // A string carrying an offset is converted to UTC; a string without one is taken as
            // already UTC.
            if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)) return;
            x.WriteStartElement(n);
            x.WriteStartElement("date");
            Attr("year", d.Year.ToString(CultureInfo.InvariantCulture));
            Attr("month", d.Month.ToString(CultureInfo.InvariantCulture));
            Attr("day", d.Day.ToString(CultureInfo.InvariantCulture));
            Attr("hour", d.Hour.ToString(CultureInfo.InvariantCulture));
            Attr("minute", d.Minute.ToString(CultureInfo.InvariantCulture));
            Attr("second", d.Second.ToString(CultureInfo.InvariantCulture));
            Attr("utc", "true");
            x.WriteEndElement();
            x.WriteEndElement();
        }

        void SmartTag(string n, string? v)
        {
            x.WriteStartElement("smarttag");
            Elem("name", n); Elem("value", v ?? "");
            x.WriteEndElement();
        }
    }

    /// <summary>
    /// Keeps tab, LF, CR and every character from 0x20 up, and drops the other control characters,
    /// which XML 1.0 does not allow and XmlWriter rejects; null becomes empty.
    /// </summary>
    static string Safe(string? s) => s is null ? "" : new string((s).Where(c => c is '\t' or '\n' or '\r' || c >= 0x20).ToArray());

    // ---- PDF ----------------------------------------------------------------

    /// <summary>Multi-page A4 landscape PDF: header with the test and its last run, status counts and table
    /// of results, with group head rows when present.</summary>
    public static byte[] Pdf(IQueryContext q, ClashTests.Test t, IReadOnlyList<ClashRecord> clashes,
        IReadOnlyDictionary<int, string> groups, bool stale)
    {
        // Rows: a heading row per group followed by its clashes
        var rows = new List<(string? group, ClashRecord? c)>();
        // A heading row has c null and a clash row has group null; the loop below tells them apart
        // by c.
        if (groups.Count == 0) rows.AddRange(clashes.Select(c => ((string?)null, c)));
        else foreach (var set in clashes.GroupBy(c => groups.GetValueOrDefault(c.Number, "")))
            { rows.Add((set.Key, null)); rows.AddRange(set.Select(c => ((string?)null, c))); }

        const int rowsPerPage = 24;
        // Heading rows use slots too, so 50 rows become pages of 24, 24 and 2. An empty list still
        // yields one page, so the header is drawn.
        var pages = rows.Count == 0 ? [new List<(string? group, ClashRecord? c)>()] : rows.Chunk(Math.Max(1, rowsPerPage)).Select(c => c.ToList()).ToList();
        // Keeps the result at max characters: "abcdef" with max 4 becomes "abc…".
        string Fit(string s, int max) => s.Length > max ? s[..(max - 1)] + "…" : s;
        var paper = new List<PaperPage>();
        for (int pi = 0; pi < pages.Count; pi++)
        {
            // New pens are made for each page because every page takes its own pens' text and
            // segment lists.
            var text = new Pen("TEXT", "#000000", 0, null, null);
            var red = new Pen("TEXT", "#c92a2a", 0, null, null);
            var rule = new Pen("TITLE", "#000000", 0.25, null, null);
            // Coordinates are in mm on the landscape sheet, with 15 and 282 as the margins. L
            // reads yy when it is called, so every line is drawn at the current running baseline.
            double yy = 15; void L(double x, string s, double size = 2.6, bool bold = false, string anchor = "start", Pen? pen = null)
                => (pen ?? text).Texts.Add(new PenText(new(x, yy), s, size, 0, anchor, "bottom", bold, "sans", false));
            // Header block
            yy += 6; L(15, "CLASH REPORT", 5.5, true); L(282, Zensaren.Platform.Sheets.ProjectName(q), 4, true, "end"); yy += 7;
            // Tolerance goes from metres to mm, so 0.025 shows as "25 mm"; the run date appears
            // only when LastRun is set.
            L(15, $"{t.Name} · {(t.Kind == "clearance" ? "clearance" : t.Kind == "openings" ? "openings for MEP" : "hard")} {t.Tolerance * 1000:0} mm{(t.LastRun is {} run ? " · run " + (string)run["date"]! : "")}", 3);
            if (stale) L(282, "Out of date: the model has changed since this run", 3, true, "end", red);
            yy += 5;
            // Counts cover all clashes, not just the current page, so every page repeats the same
            // totals.
            L(15, string.Join(" · ", ClashTests.Statuses.Select(s => $"{clashes.Count(c => c.Status == s)} {s}")), 3);
            // A page number is drawn only when there is more than one page.
            if (pages.Count > 1) L(282, $"page {pi + 1} / {pages.Count}", 2.6, false, "end");
            yy += 4;
            rule.Segments.Add((new(15, yy), new(282, yy)));
            // Table: numbers, statuses, names, distances, assignees, notes
            double[] xs = [15, 27, 49, 109, 169, 191, 221];
            yy += 5;
            L(xs[0], "No.", 2.6, true); L(xs[1], "Status", 2.6, true); L(xs[2], "Element A", 2.6, true); L(xs[3], "Element B", 2.6, true);
            L(xs[4], t.Kind == "clearance" ? "Gap (mm)" : "Depth (mm)", 2.6, true);
            L(xs[5], "Assigned to", 2.6, true); L(xs[6], "Notes", 2.6, true);
            yy += 1.5;
            rule.Segments.Add((new(15, yy), new(282, yy)));
            // Element name for the export: its own name, else its class label, else its class; the id when it is missing
            string Name(string id)
            {
                // Unlike the grouping name, this falls back to the described class label and then
                // to the raw class.
                var e = q.Model.Get(id); if (e is null) return id;
                if (e.Name is { Length: > 0 } name) return name;
                return q.Describe(e.Class)?.Label ?? e.Class;
            }
            foreach (var (hdr, c) in pages[pi])
            {
                yy += 5.5;
                // A group heading takes a row slot and is drawn bold in the first column.
                if (c is null) { L(xs[0], hdr ?? "", 2.8, true); continue; }
                // Clashes that are new or active have their number in red.
                var color = c.Status is "new" or "active" ? red : text;
                L(xs[0], c.Number.ToString(CultureInfo.InvariantCulture), 2.6, true, "start", color);
                L(xs[1], c.Status, 2.6); L(xs[2], Fit(Name(c.A), 34), 2.6); L(xs[3], Fit(Name(c.B), 34), 2.6);
                // Metres become whole mm, so 0.0126 shows as "13". Unlike the XML, crossing
                // clashes are not negated here.
                L(xs[4], Math.Round(c.Distance * 1000).ToString("0", CultureInfo.InvariantCulture), 2.6);
                L(xs[5], Fit(c.AssignedTo ?? "", 16), 2.6); L(xs[6], Fit(c.Notes ?? "", 40), 2.6);
            }
            yy += 2;
            rule.Segments.Add((new(15, yy), new(282, yy)));
            // 297 by 210 is A4 landscape in mm; the rule pen is drawn first, then black text, then
            // red.
            paper.Add(new PaperPage(297, 210, [rule, text, red], $"Clash report {pi + 1}"));
        }
        return PdfWriter.Write(paper);
    }
}
