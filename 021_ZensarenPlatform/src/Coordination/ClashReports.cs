/*
 * Keeps one clash-report element in the model, builds it from an opening-versus-MEP check, and
 * turns it into JSON, inspection findings, CSV and PDF. Run hashes what the check reads, runs the
 * check, and merges its results with the stored items by pair key, so numbers, ignored states and
 * comments carry over from run to run. Items no longer found are marked fixed. The status commands
 * and Fix go through Pick and then Update, which rewrite the same element through Write and keep
 * the run's hash and date. Whether a report is out of date is never stored: every reader compares
 * ModelHash of the current model with the stored hash.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Drawing.Export;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform.Cde;

namespace Zensaren.Platform.Coordination;

/// <summary>The clash report: one model element that keeps every clash found by the last check,
/// the state the modeller gave it, every comment, and nothing else.</summary>
/// <remarks>Everything on it is an attribute of one element. Whether the report is current is
/// matched against a hash of what a check reads.</remarks>
public static partial class ClashReports
{
    /// <summary>
    /// The report's own class is also in NotModel, so writing or editing the report never changes
    /// the model hash it is compared with.
    /// </summary>
    public const string Class = "ZensarenClashReport";
    public const string Open = "open", Fixed = "fixed", Ignored = "ignored";

    public static readonly string[] States = new[] { Open, Fixed, Ignored };

    // What a check does not read: annotations, views, sheets, references and the report itself.
    private static readonly HashSet<string> NotModel = new()
    {
        Class, "ZensarenRemark", "ZensarenSheetRemark", "ZensarenView", "ZensarenSheet", "ZensarenIssue",
        "ZensarenReference", "IfcAnnotation", "ZensarenViewBoundary", "ZensarenInset", "ZensarenImage",
        "ZensarenSchedule", "ZensarenVersion", "ZensarenClashTest", "ZensarenSearchSet",
    };

    // ───────────────────────── the model hash ─────────────────────────
    /// <summary>What a check reads, as one text: every entity with its attributes and every
    /// relation with its ends, one line each, sorted. The model hash is the SHA-256 of this text.</summary>
    /// <remarks>An entity of a class the check does not read is left out, and so is every relation
    /// that touches it. Of the project only its coordination settings count.</remarks>
    public static string ModelHash(IModelView m)
    {
        // Ids of skipped entities are collected here so that the relation pass below can drop
        // every relation touching them.
        var nodes = new HashSet<string>();
        var lines = new List<string>();
        foreach (var e in m.Entities)
        {
            if (NotModel.Contains(e.Class)) { nodes.Add(e.Id); continue; }
            // For the project only the coordination settings enter the line, and an absent block
            // gives an empty string, so renaming the project or editing its other attributes
            // leaves the hash unchanged.
            var attrs = e.Class == "IfcProject" ? (e.Attrs["coordination"]?.ToJsonString() ?? "") : e.Attrs.ToJsonString();
            lines.Add($"{e.Id}|{e.Class}|{e.Name}|{e.PredefinedType}|{attrs}");
        }
        // A relation is kept only if neither its relating end nor any related end is a skipped
        // entity.
        foreach (var r in m.Relations)
            if (!nodes.Contains(r.Relating) && !r.Related.Any(nodes.Contains))
                lines.Add($"{r.Id}|{r.Class}|{r.Relating}|{string.Join(",", r.Related)}|{r.Attrs?.ToJsonString()}");
        // Sorting ordinally makes the text independent of the order in which the view yields
        // entities and relations, so an unchanged model gives the same hash.
        lines.Sort(StringComparer.Ordinal);
        var text = new StringBuilder();
        // Every line ends in a newline, the last one included, so the hashed text is just the
        // sorted lines joined.
        foreach (var l in lines) text.Append(l).Append('\n');
        return CdeTransmittal.Sha256(text.ToString());
    }

    // ───────────────────────── read / write ─────────────────────────
    public static ClashReport? Read(IModelView m)
    {
        // Only the first element of the report class is read; Write updates that one in place
        // rather than adding a second.
        var e = m.OfClass(Class).FirstOrDefault();
        if (e is null) return null;
        // A missing or non-array items attribute reads as an empty list.
        var items = e.Attrs["items"] as JsonArray ?? new JsonArray();
        // Items that ClashItem.From gives back as null are dropped by OfType rather than failing
        // the whole read.
        return new ClashReport(
            e.Id,
            e.Str("date") ?? "",
            e.Str("hash") ?? "",
            e.Num("clearance"),
            (int)e.Num("ok"),
            items.Select(ClashItem.From).OfType<ClashItem>().ToList());
    }

    /// <summary>
    /// The kind counts cover open items only, and "missing" is split by Held: three open missing
    /// items, one of them held, give missing 2 and held 1. Fixed and ignored are counted across all
    /// items.
    /// </summary>
    private static Dictionary<string, int> Counts(IEnumerable<ClashItem> items, int ok)
    {
        var all = items.ToList();
        var open = all.Where(i => i.State == Open).ToList();
        return new Dictionary<string, int>
        {
            ["missing"] = open.Count(i => i.Kind == "missing" && i.Held is null),
            ["held"] = open.Count(i => i.Kind == "missing" && i.Held is not null),
            ["tooSmall"] = open.Count(i => i.Kind == "tooSmall"),
            ["empty"] = open.Count(i => i.Kind == "empty"),
            ["ok"] = ok,
            [Open] = open.Count,
            [Fixed] = all.Count(i => i.State == Fixed),
            [Ignored] = all.Count(i => i.State == Ignored),
        };
    }

    /// <summary>
    /// Returns null when there is no report, so the report query answers null before the first
    /// check.
    /// </summary>
    public static JsonObject? ToJson(IModelView m, ClashReport? r)
    {
        if (r is null) return null;
        var counts = new JsonObject();
        foreach (var (k, v) in Counts(r.Items, r.Ok)) counts[k] = v;
        // The items are listed in number order. The model is passed to each item so that it can
        // resolve its elements against the current model.
        return new JsonObject
        {
            ["id"] = r.Id,
            ["date"] = r.Date,
            ["hash"] = r.Hash,
            // computed, not stored: the model can change behind the program's back
            ["stale"] = ModelHash(m) != r.Hash,
            ["clearance"] = r.Clearance,
            ["counts"] = counts,
            ["items"] = new JsonArray(r.Items.OrderBy(i => i.Number).Select(i => i.ToJson(m)!).ToArray<JsonNode>()),
            ["unchecked"] = new JsonArray(r.Unchecked.Select(c => c.ToJson(m)!).ToArray<JsonNode>()),
        };
    }

    /// <summary>
    /// The whole attribute set is rebuilt each time, and the date falls back to the current UTC
    /// time in ISO form when none is passed.
    /// </summary>
    private static void Write(ICommandContext ctx, ClashReport? old, string hash, double clearance, int ok,
        IReadOnlyList<ClashItem> items, string? date = null)
    {
        var attrs = new JsonObject
        {
            ["date"] = date ?? DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            ["hash"] = hash,
            ["clearance"] = clearance,
            ["ok"] = ok,
            ["items"] = new JsonArray(items.OrderBy(i => i.Number).Select(i => i.ToJson()!).ToArray<JsonNode>()),
        };
        // The counts are stored beside the items and recomputed on every write, so the stored
        // counts always describe the stored items.
        var counts = new JsonObject();
        foreach (var (k, v) in Counts(items, ok)) counts[k] = v;
        attrs["counts"] = counts;
        // If the old report's element is gone from the model, a new element with a fresh id is
        // added instead of being replaced.
        if (old is not null && ctx.Model.Get(old.Id) is { } existing)
            ctx.Replace(existing.With(attrs: attrs));
        else
            ctx.Add(new Entity(ctx.NewId(), Class, "Clash report", attrs));
    }

    // ───────────────────────── run ─────────────────────────
    /// <summary>Runs the check and writes the report to the model.</summary>
    public static ClashReport? Run(ICommandContext ctx, OpeningClashes.Options o)
    {
        var m = ctx.Model;
        var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        // The hash is taken before the check runs, so the report records the model state the check
        // saw.
        var hash = ModelHash(m);
        var found = OpeningClashes.Run(ctx.Query, o);
        var old = Read(m);
        // Previous items are keyed by pair key. Run's own writes keep those keys distinct, because
        // each pair passes through seen only once.
        var before = old?.Items.ToDictionary(i => i.Key) ?? new Dictionary<string, ClashItem>();
        // New clashes are numbered past the highest existing number, so numbers are not reused:
        // stored numbers 1, 2 and 5 give 6 for the next new clash, and an empty report starts at
        // 1.
        var next = before.Count == 0 ? 1 : before.Values.Max(i => i.Number) + 1;

        var items = new List<ClashItem>();
        var seen = new HashSet<string>();
        // Only real clashes and empty voids become items; seen keeps the first result of each pair
        // and skips later duplicates.
        foreach (var c in found.Where(c => c.IsClash || c.Status == "empty"))
        {
            if (!seen.Add(c.PairKey)) continue;
            var was = before.GetValueOrDefault(c.PairKey);
            // An ignored pair stays ignored. A previously fixed pair that clashes again comes back
            // open, and it keeps its number and comment.
            var state = was?.State == Ignored ? Ignored : Open;
            items.Add(new ClashItem(was?.Number ?? next++, c.PairKey, c.Status, c.MepId, c.HostId,
                c.Void?.Mark, c.Void?.OpeningId, c.Void?.Key, c.By, c.Centre, c.Message, state,
                was?.Comment, c.Held));
        }
        // A pair the check could not decide keeps its item as it was.
        var unchecked_ = found.Where(c => c.Status == "unchecked").ToList();
        // An undecided pair is carried over unchanged only if it had an item before; a new
        // undecided pair gets no item. Adding it to seen also keeps it out of the fixed pass
        // below.
        foreach (var c in unchecked_)
            if (seen.Add(c.PairKey) && before.GetValueOrDefault(c.PairKey) is { } was)
                items.Add(was);
        // What no longer clashes is fixed; an ignored pair is left alone.
        var opened = found.Where(c => c.Status == "ok").GroupBy(c => c.PairKey)
            .ToDictionary(g => g.Key, g => g.First());
        // Every earlier item whose pair was not found as a clash, an empty void or an undecided
        // pair ends up here.
        foreach (var p in before.Values.Where(p => !seen.Contains(p.Key)))
        {
            if (p.State == Ignored) { items.Add(p); continue; }
            // An item that was already fixed keeps its first resolve time, so repeated runs do not
            // move it; otherwise the resolve time is this run.
            var at = p.State == Fixed && p.ResolvedAt is not null ? p.ResolvedAt : now;
            // fit is the check's fitting result for the pair, if any; it is null when the pair no
            // longer shows up at all, for example when an element was removed.
            opened.TryGetValue(p.Key, out var fit);
            // By is cleared so that no "short by" figure is shown for a fixed item. The void data
            // is refreshed from the fitting opening when there is one and kept from the item
            // otherwise.
            items.Add(p with
            {
                State = Fixed,
                ResolvedAt = at,
                By = 0,
                Message = ResolvedMessage(m, p, fit, at),
                Mark = fit?.Void?.Mark ?? p.Mark,
                OpeningId = fit?.Void?.OpeningId ?? p.OpeningId,
                VoidKey = fit?.Void?.Key ?? p.VoidKey,
                Centre = fit?.Centre ?? p.Centre,
            });
        }

        // The fit count counts "ok" results rather than distinct pairs.
        var ok = found.Count(c => c.Status == "ok");
        // The report is dated with the same timestamp that resolve times of this run use.
        Write(ctx, old, hash, o.Clearance, ok, items, now);
        // The undecided pairs are attached only to the returned object and are not written to the
        // element.
        return Read(ctx.Model)! with { Unchecked = unchecked_ };
    }

    /// <summary>What the register records at the end of a clash: what is true now, and at which
    /// run it was found so.</summary>
    public static string ResolvedMessage(IModelView m, ClashItem item, OpeningClash? fit, string at)
    {
        var head = "Resolved at the run of " + Day(at);
        var v = fit?.Void;
        if (v is not null)
        {
            // The mark appears only when it is non-empty, and a round void passes no height, so it
            // shows one dimension: width 0.2 and height 0.3 with mark A1 give "opening A1 200 ×
            // 300 mm".
            var opening = $"opening {(v.Mark is { Length: > 0 } n ? n + " " : "")}{Mm(v.Width, v.Shape == "Round" ? null : v.Height)}";
            // When the fit also carries the run's size, it is added as a second dimension pair.
            return fit!.Fit is { } f ? $"{head}: {opening}, run {Mm(f.Item1, f.Item2)}." : $"{head}: {opening}.";
        }
        var mep = item.MepId is { } id ? m.Get(id) : null;
        var host = m.Get(item.HostId);
        // Without a fitting void, the message says which element has disappeared, checking the MEP
        // element before the host.
        if (mep is null) return head + ": the MEP element is gone.";
        if (host is null) return head + ": its host is gone.";
        return $"{head}: {Name(mep)} no longer goes through {Name(host)}.";
    }

    /// <summary>
    /// An unnamed element falls back to its class without the "Ifc" part, so IfcWall shows as
    /// "Wall".
    /// </summary>
    private static string Name(Entity e) => string.IsNullOrEmpty(e.Name) ? e.Class.Replace("Ifc", "") : e.Name!;

    private static string Mm(double w, double? h)
    {
        // Metres are turned into whole millimetres.
        static string Round(double x) => Math.Round(x * 1000).ToString("0", CultureInfo.InvariantCulture);
        // The height is shown only when it differs from the width by at least 1.5 mm: 0.2 by
        // 0.2005 prints "200 mm", and 0.2 by 0.3 prints "200 × 300 mm".
        return Round(w) + (h is { } h2 && Math.Abs(w - h2) >= 0.0015 ? $" × {Round(h2)} mm" : " mm");
    }

    // ───────────────────────── user decisions ─────────────────────────
    private static (ClashReport report, List<ClashItem> items) Pick(IModelView m, JsonNode? numbers)
    {
        var report = Read(m)
            ?? throw new CommandException("Run the clash check first.");
        // Entries that are not numbers are dropped, fractions are truncated (2.7 picks clash 2)
        // and repeats collapse. A missing or non-array argument leaves nothing to pick and is
        // refused below.
        var want = ((numbers is JsonArray arr ? arr : new JsonArray())
            .Select(x => Model.Json.Number(x))
            .OfType<double>()
            .Select(x => (int)x)).ToHashSet();
        if (want.Count == 0) throw new CommandException("Give the numbers of the clashes.");
        var items = report.Items.Where(i => want.Contains(i.Number)).ToList();
        // If any asked number is not in the report, the command fails and lists the unknown
        // numbers, and nothing is changed.
        if (items.Count != want.Count)
            throw new CommandException("The report has no clash " + string.Join(", ",
                want.Except(items.Select(i => i.Number))) + ".");
        return (report, items);
    }

    private static void Update(ICommandContext ctx, ClashReport report, IReadOnlyDictionary<int, ClashItem> changed)
    {
        // Changed items replace the stored ones by number, and all other items are written back as
        // they were.
        var items = report.Items.Select(i => changed.GetValueOrDefault(i.Number) ?? i).ToList();
        // The run's hash, clearance, fit count and date are kept, so the report still describes
        // the run it came from.
        Write(ctx, report, report.Hash, report.Clearance, report.Ok, items, report.Date);
    }

    /// <summary>coordination.fix: the picked clashes get their opening — a new one where there is none,
    /// the standing one enlarged where it is too small — made by whichever module makes openings, and
    /// each is recorded fixed by that opening.</summary>
    public static JsonNode Fix(ICommandContext ctx, JsonObject a)
    {
        var (report, items) = Pick(ctx.Model, a["numbers"]);
        // Every registered opening maker is asked in turn.
        var makers = ctx.Services.All<IOpeningMaker>().ToList();
        if (makers.Count == 0) throw new CommandException("No module here makes openings.");
        var rule = CutOrder.Mep(ctx.Model);
        var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        var changed = new Dictionary<int, ClashItem>();
        foreach (var i in items)
        {
            var mep = i.MepId is { } id ? ctx.Model.Get(id) : null;
            var host = ctx.Model.Get(i.HostId);
            var opening = i.OpeningId is { } oid ? ctx.Model.Get(oid) : null;
            string? by = null;
            // Only open items whose MEP element and host both still exist are attempted; any other
            // picked item ends in the warning below.
            if (i.State == Open && mep is not null && host is not null)
            {
                var request = new OpeningRequest(report.Clearance, RoundOf(mep), rule);
                // FirstOrDefault stops the lazy Select at the first maker that returns an opening
                // id, so later makers are not called. The pieces inside the host are computed anew
                // for each maker asked.
                if (i.Kind == OpeningClashes.Missing)
                    by = makers.Select(x => x.Make(ctx, host, Through(ctx.Query, mep, host), request)).FirstOrDefault(x => x is not null);
                else if (i.Kind == OpeningClashes.TooSmall && opening is not null
                    && makers.Any(x => x.Enlarge(ctx, host, opening, Through(ctx.Query, mep, host), request)))
                    by = opening.Id;
            }
            // An item that was not fixed is left untouched, and the command carries on with the
            // other picked items.
            if (by is null) ctx.Query.Warn($"Clash {i.Number} was not fixed: only an open clash of a run with no opening or too small a one is.");
            else changed[i.Number] = i with { State = Fixed, FixedBy = by, ResolvedAt = now };
        }
        // All fixed items are written in one update after the loop.
        Update(ctx, report, changed);
        return ToJson(ctx.Model, Read(ctx.Model))!;
    }

    // ───────────────────────── the element, where it is crossed ─────────────────────────
    /// <summary>The pieces of the MEP element inside its host: every solid of the element
    /// intersected with the host's envelope, or with the host's own solids where no envelope is
    /// given. Pieces without volume are left out.</summary>
    public static List<Solid> Through(IQueryContext q, Entity mep, Entity host)
    {
        // Without the boolean service the command fails here, before any geometry is cut.
        var box = q.Services.Get<ISolidBooleans>() ?? throw new CommandException("Making openings needs the boolean library (manifold), missing here.");
        // Solids with no faces are skipped, and missing geometry gives no solids, which then gives
        // no pieces.
        var amount = (q.Geometry(mep.Id)?.Parts.Select(p => p.Solid).Where(s => s.Faces.Length > 0).ToList())
            ?? new List<Solid>();
        // The cutter is the host's envelope when the cutters service supplies one; otherwise every
        // solid of the host is used.
        var cutters = (q.Services.Get<ICutters>()?.EnvelopeOf(host, q.Model) is { } shape ? new List<Solid> { shape }
            : q.Geometry(host.Id)?.Parts.Select(p => p.Solid).ToList()) ?? new List<Solid>();
        var pieces = new List<Solid>();
        foreach (var s in amount)
            foreach (var c in cutters)
            {
                // Every element solid is intersected with every cutter, and only results with a
                // volume above 1e-9 are kept.
                var through = box.Intersection(s, c);
                if (through is not null && Measure.Volume(through) > 1e-9) pieces.Add(through);
            }
        return pieces;
    }

    /// <summary>Whether the element's section is round: a duct with no height whose shape is round
    /// or not given, never a cable carrier, and any other element.</summary>
    public static bool RoundOf(Entity mep) => mep.Class switch
    {
        "IfcDuctSegment" => mep.NumOrNull("height") is null && mep.Str("shape") is null or "round" or "circular",
        "IfcCableCarrierSegment" => false,
        _ => true,
    };

    // ───────────────────────── reporting ─────────────────────────
    /// <summary>What is wrong with the report, as inspection findings: no check run yet, a report
    /// older than the model, and every open clash that is not an empty void.</summary>
    public static IEnumerable<CdeFinding> Findings(IModelView m, string rule)
    {
        // Before any check is run, a warning is given only if the model has an MEP element and at
        // least one host of a checked class; otherwise there are no findings.
        var report = Read(m);
        if (report is null)
        {
            if (m.Entities.Any(OpeningClashes.IsMep) && OpeningClashes.HostClasses.Any(c => m.OfClass(c).Any()))
                yield return new CdeFinding(rule, "warn",
                    "No clash check has been run: Manage → Clash check… runs it.", null);
            yield break;
        }
        // The report counts as out of date when the current hash differs from the stored one, the
        // same test ToJson and Pdf use.
        if (ModelHash(m) != report.Hash)
            yield return new CdeFinding(rule, "warn",
                "The clash report of " +
                Day(report.Date) + " is out of date: the model has changed since; run the clash check again.", null);
        // Each finding points at the MEP element, or at the host when the item has no MEP element.
        foreach (var i in report.Items.Where(i => i.State == Open && i.Kind != "empty"))
            yield return new CdeFinding(rule, "warn", $"Clash {i.Number}: {i.Message}", i.MepId ?? i.HostId);
    }

    private static string Day(string iso)
    {
        // A date that does not parse is shown as stored. AdjustToUniversal keeps the stored UTC
        // times in UTC before they are formatted as day.month.year hour:minute.
        if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var d)) return iso;
        return d.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
    }

    // ───────────────────────── the export ─────────────────────────
    private static string KindOf(ClashItem i) => i.Kind == "missing" && i.Held is not null ? "held" : i.Kind;

    /// <summary>
    /// The shortfall in metres becomes millimetres rounded up after 0.05 mm is taken off, with a
    /// floor of 1: 0.0123 gives ceil(12.25) = 13, 0.01204 gives 12, and 0.0001 gives 1.
    /// </summary>
    private static string ShortBy(ClashItem i) =>
        i.Kind == "tooSmall" && i.By > 0
            ? Math.Max(1, Math.Ceiling(i.By * 1000 - 0.05)).ToString(CultureInfo.InvariantCulture)
            : "";

    public static string Csv(IModelView m, ClashReport r)
    {
        var b = new StringBuilder();
        // The header has twelve columns, and each row below gives the same twelve fields in the
        // same order.
        b.Append("No.,Kind,Status,MEP element,Host,Void,Short by (mm),X,Y,Z,Comment,Message\n");
        // State, number, shortfall and coordinates are written bare; every other text goes through
        // CsvText.Field.
        foreach (var i in r.Items.OrderBy(i => i.Number))
            b.Append(string.Join(",", new[]
            {
                i.Number.ToString(CultureInfo.InvariantCulture),
                CsvText.Field(KindLabels.GetValueOrDefault(KindOf(i), i.Kind)),
                i.State,
                CsvText.Field(i.MepId is { } id ? m.Get(id)?.Name : ""),
                CsvText.Field(m.Get(i.HostId)?.Name),
                CsvText.Field(i.Mark),
                ShortBy(i),
                N(i.Centre.X), N(i.Centre.Y), N(i.Centre.Z),
                CsvText.Field(i.Comment),
                CsvText.Field(i.Message),
            })).Append('\n');
        return b.ToString();
        // Coordinates are rounded to three decimals in invariant culture, so the decimal point is
        // always a dot.
        string N(double v) => Math.Round(v, 3).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The register as a PDF: A4 landscape pages of up to 24 rows each, the heading
    /// repeated on every page.</summary>
    public static byte[] Pdf(IQueryContext q, ClashReport r)
    {
        var m = q.Model;
        var items = r.Items.OrderBy(i => i.Number).ToList();
        const int perPage = 24;
        // An empty report still gets one page with its heading and counts.
        var pages = items.Count == 0 ? new List<List<ClashItem>> { new() }
            : items.Chunk(Math.Max(1, perPage)).Select(c => c.ToList()).ToList();
        var stale = ModelHash(m) != r.Hash;
        var counts = Counts(r.Items, r.Ok);
        var list = new List<PaperPage>();
        // Sizes are in millimetres, height by width.
        const double h = 210, w = 297;
        // x positions of the columns, from the margin (15 mm) to the right edge (282 mm)
        double[] x = [15, 25, 67, 83, 133, 183, 197, 215];
        for (var n = 0; n < pages.Count; n++)
        {
            // Fresh pens are made for each page, so each page carries only its own text and rules.
            var text = new Pen("TEXT", "#000000", 0);
            var red = new Pen("TEXT", "#c92a2a", 0);
            var rules = new Pen("TITLE", "#000000", 0.25);
            // y grows down the page. The heading takes about 43.5 mm from the top, and 24 rows of
            // 5.5 mm add 132 mm, so a full page ends near 178 mm of the 210 mm height.
            double y = 15;
            y += 6;
            // T writes at the current y, which it captures, so each step of y moves every
            // following text.
            void T(double at, string s, double size = 2.6, bool bold = false, string anchor = "start", Pen? pen = null) =>
                (pen ?? text).Texts.Add(new PenText(new Vec2(at, y), s, size, Anchor: anchor, Bold: bold));
            T(15, "CLASH REPORT · OPENINGS VS MEP", 5.5, true);
            T(282, Sheets.ProjectName(q), 4, true, "end");
            y += 7;
            T(15, $"Run {Day(r.Date)} · clearance {r.Clearance * 1000:0} mm", 3);
            if (stale) T(282, "Out of date: the model has changed since this run", 3, true, "end", red);
            y += 5;
            T(15,
                $"{counts[Open]} open ({counts["missing"]} no opening, {counts["held"]} not cut, " +
                $"{counts["tooSmall"]} too small, {counts["empty"]} empty) · {counts[Fixed]} fixed · " +
                $"{counts[Ignored]} ignored · {r.Ok} fit", 3);
            // Page numbers are shown only when there is more than one page.
            if (pages.Count > 1) T(282, $"page {n + 1} / {pages.Count}", 2.6, anchor: "end");
            y += 4;
            rules.Segments.Add((new Vec2(15, y), new Vec2(282, y)));
            y += 5;
            T(x[0], "No.", 2.6, true); T(x[1], "Kind", 2.6, true); T(x[2], "Status", 2.6, true);
            T(x[3], "MEP element", 2.6, true); T(x[4], "Host", 2.6, true); T(x[5], "Void", 2.6, true);
            T(x[6], "Short by", 2.6, true); T(x[7], "Comment", 2.6, true);
            y += 1.5;
            rules.Segments.Add((new Vec2(15, y), new Vec2(282, y)));
            foreach (var i in pages[n])
            {
                y += 5.5;
                // Open clashes have their number in red.
                T(x[0], i.Number.ToString(CultureInfo.InvariantCulture), 2.6, true, pen: i.State == Open ? red : text);
                // Long labels and names are cut to fit their columns, 26, 30 or 50 characters.
                T(x[1], Fit(KindLabels.GetValueOrDefault(KindOf(i), i.Kind), 26));
                T(x[2], i.State);
                T(x[3], Fit(i.MepId is { } id ? m.Get(id)?.Name ?? "" : "", 30));
                T(x[4], Fit(m.Get(i.HostId)?.Name ?? "", 30));
                T(x[5], i.Mark ?? "");
                T(x[6], ShortBy(i) is { Length: > 0 } s ? s + " mm" : "");
                T(x[7], Fit(i.Comment ?? "", 50));
            }
            y += 2;
            rules.Segments.Add((new Vec2(15, y), new Vec2(282, y)));
            list.Add(new PaperPage(w, h, new[] { rules, text, red }, $"Clash report {n + 1}", "round"));
        }
        return PdfWriter.Write(list);

        // A text longer than max keeps max−1 characters plus an ellipsis, so a 40-character name
        // cut to 30 becomes 29 characters and "…".
        static string Fit(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";
    }

    // ───────────────────────── commands / queries ─────────────────────────
    public static void Register(IModuleRegistry r)
    {
        // Registers the report's class with no editable fields.
        r.Class(new ClassDescriptor(Class, "Clash report", Array.Empty<FieldDescriptor>(), "#c9ced6", "resource", false));
        r.Command("coordination.runCheck", "Run clash check", (ctx, a) =>
            ClashReports.ToJson(ctx.Model, ClashReports.Run(ctx, OpeningClashes.Options.From(ctx.Model, a))));
        // The report query answers null when no check has been run.
        r.Query("coordination.report", (q, _) => ClashReports.ToJson(q.Model, ClashReports.Read(q.Model)));
        r.Command("coordination.setItems", "Clash status", (ctx, a) =>
        {
            // every number must be in the report, or none is changed
            var (report, items) = Pick(ctx.Model, a["numbers"]);
            // A missing state leaves each item's state as it is.
            var state = (string?)a!["state"];
            // Only open or ignored may be set; fixed is refused.
            if (state is not null and not (Open or Ignored))
                throw new CommandException("A clash is set open or ignored (it is fixed by its opening).");
            // A comment key with a blank value clears the comment, any other value is trimmed, and
            // leaving the key out keeps each item's comment.
            var comment = a.ContainsKey("comment")
                ? string.IsNullOrWhiteSpace((string?)a["comment"]) ? null : ((string)a["comment"])!.Trim()
                : null;
            var next = items.ToDictionary(i => i.Number, i => i with
            {
                State = state ?? i.State,
                Comment = a.ContainsKey("comment") ? comment : i.Comment,
                // reopening a clash drops what fixed it
                FixedBy = state == Open ? null : i.FixedBy,
            });
            // All picked items are written together, so either all of them change or, if Pick
            // fails, none does.
            Update(ctx, report, next);
            return null;
        });
        r.Command("coordination.fix", "Fix clashes", ClashReports.Fix);
        r.Query("coordination.reportFile", (q, a) =>
        {
            var report = ClashReports.Read(q.Model) ?? throw new CommandException("Run the clash check first.");
            // The format defaults to CSV; only "pdf" and "csv" are accepted.
            var kind = (string?)a!["format"] ?? "csv";
            var data = kind switch
            {
                "pdf" => ClashReports.Pdf(q, report),
                "csv" => new UTF8Encoding(true).GetBytes(ClashReports.Csv(q.Model, report)),
                _ => throw new CommandException("A report is written as CSV or PDF."),
            };
            // The file goes back base64-encoded and is named after its format, such as "Clash
            // report.csv".
            return new JsonObject { ["name"] = "Clash report." + kind, ["data"] = Convert.ToBase64String(data) };
        });
        r.Command("coordination.markView", "Clash marks", (ctx, a) =>
        {
            // A missing id is looked up as an empty id, and a view that is not found fails the
            // command.
            var v = Views.Find(ctx.Model, (string?)a["id"] ?? "") ?? throw new CommandException("There is no such view.");
            var attrs = v.CloneAttrs();
            // An absent or non-boolean flag leaves the attribute as it is, and false removes the
            // key rather than storing false.
            if (ClashReports.Bool(a["on"]) is { } on) { if (on) attrs["clashMarks"] = true; else attrs.Remove("clashMarks"); }
            if (ClashReports.Bool(a["print"]) is { } pr) { if (pr) attrs["clashMarksPrint"] = true; else attrs.Remove("clashMarksPrint"); }
            ctx.Replace(v.With(attrs: attrs));
            // The answer reports whether each flag key is present after the change.
            return new JsonObject { ["on"] = attrs["clashMarks"] is not null, ["print"] = attrs["clashMarksPrint"] is not null };
        });
    }

    /// <summary>
    /// Only a JSON boolean value gives a result; anything else gives null.
    /// </summary>
    private static bool? Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    /// <summary>
    /// Labels for the item kinds; an unknown kind is shown with its raw name.
    /// </summary>
    private static readonly Dictionary<string, string> KindLabels = new()
    {
        ["missing"] = "No opening",
        ["tooSmall"] = "Opening too small",
        ["empty"] = "Empty void",
        ["held"] = "Not cut: load-bearing or cut order",
    };
}
