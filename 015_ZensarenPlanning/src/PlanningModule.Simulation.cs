using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Model;
using Zensaren.Platform;
using static Zensaren.Platform.Sheets;

namespace Zensaren.Planning;

/// <summary>The Planning module: tasks, a simulated date and the sheets drawn from them, all kept in the model.</summary>
public sealed partial class PlanningModule : IZensarenModule, IDeletion
{
    /// <summary>
    /// These are the attribute keys the module treats as a task's own.
    /// </summary>
    private static readonly string[] OwnKeys = [
        "name", "duration", "finish", "start", "constraint",
        "constraintDate", "milestone", "kind", "wet", "rule", "part", "durationField", "quantityField", "norm", "crew",
    ];

    /// <summary>Writes each task's level start from <paramref name="starts"/>, and removes it where no date
    /// is given. Tasks that already hold the value are skipped. Returns how many tasks changed.</summary>
    public static int WriteLevelStarts(ICommandContext ctx, IReadOnlyDictionary<string, DateOnly> starts)
    {
        var changed = 0;

        // The tasks are copied to a list first, because Replace changes the model while the loop
        // runs.
        foreach (var task in ((IEdit)ctx).Model.OfClass("IfcTask").ToList())
        {
            // A task missing from the map gets null here, which removes its level start.
            var value = starts.TryGetValue(task.Id, out var date) ? D(date) : null;
            // An unchanged task is skipped, so no edit is recorded for it and it is not counted.
            if (task.Str("levelStart") == value) continue;

            var attrs = task.CloneAttrs();
            if (value is null) attrs.Remove("levelStart");
            else attrs["levelStart"] = value;
            ((IEdit)ctx).Replace(task.With(attrs: attrs));
            changed++;
        }

        return changed;
    }

    private static void RegisterSimulation(IModuleRegistry r)
    {
        // The class that holds a stages sheet's frames.
        r.Class(new ClassDescriptor("ZensarenStages", "Stages", [], "#5b7a99", "resource", false));

        // The simulation's services.
        var state = new StateAtDate();
        r.Service<IViewElementFilter>(state);
        r.Service<IViewPartFilter>(state);
        r.Service<ISheetContent>(new GanttSheet());
        r.Service<ISheetContent>(new StagesSheet());

        r.Query("timeline", (q, _) => Timeline.Of(q).ToJson());

        r.Query("stateAt", (q, a) =>
        {
            var d = DateArg(a["date"], "date");
            var t = Timeline.Of(q);
            var els = new JsonObject();
            foreach (var e in t.Elements.Values)
            {
                var el = new JsonObject { ["state"] = Timeline.StateOf(e, d) };

                // What the element draws, where it differs from its state.
                var shown = t.Shown(e, d);
                // "shown" is written only where it differs from "state", so readers fall back to
                // "state" when it is absent.
                if (shown != (string)el["state"]!) el["shown"] = shown;

                if (e.Layers is not null)
                    el["layers"] = new JsonArray((from i in Enumerable.Range(0, t.LayerCounts.GetValueOrDefault(e.Id))
                                                   select (JsonNode)Timeline.LayerStateOf(e, i, d)).ToArray());
                els[e.Id] = el;
            }
            return new JsonObject { ["date"] = D(d), ["elements"] = els,
                ["tasks"] = new JsonArray(t.TasksOn(d).Select(x => (JsonNode)x.Id).ToArray()) };
        });

        // The simulation's colours and modes, kept on the schedule.
        r.Command("setSimulation", "Simulation settings", (ctx, a) =>
        {
            var schedule = EnsureSchedule(ctx).Item1;
            // Editing starts from the stored settings as read, so keys the call leaves out keep
            // their values.
            var o = SimulationLook.Read(schedule.Attrs["simulation"]).ToJson();
            foreach (var k in new[] { "active", "demolishing", "temporary", "planned", "late", "ahead" })
                if (a.ContainsKey(k))
                {
                    var c = (string?)a[k];
                    // A null or malformed colour rejects the whole command. Colours are stored in
                    // lower case, so equal colours compare equal.
                    if (c is null || !Regex.IsMatch(c, "^#[0-9a-fA-F]{6}$")) throw new CommandException("A colour is #rrggbb.");
                    o[k] = c.ToLowerInvariant();
                }
            if (a.ContainsKey("plannedMode"))
            {
                var v = (string)a["plannedMode"]!;
                o["plannedMode"] = v is "hide" or "ghost" ? v : throw new CommandException("What is not started is hidden or a ghost.");
            }
            if (a.ContainsKey("unlinked"))
            {
                var v = (string)a["unlinked"]!;
                o["unlinked"] = v is "show" or "hide" ? v : throw new CommandException("What no task takes is shown or hidden.");
            }
            // Any value other than a JSON true, including a string "true" or null, turns the
            // option off.
            if (a.ContainsKey("layers")) o["layers"] = a["layers"] is JsonValue v && v.TryGetValue(out bool on) && on;

            if (a.ContainsKey("compare")) o["compare"] = a["compare"] is JsonValue c && c.TryGetValue(out bool cmp) && cmp;
            // Reset is checked after every other key, so it wins over any colour or mode given in
            // the same call.
            if ((a["reset"] is JsonValue x && x.TryGetValue(out bool reset) && reset)) o = SimulationLook.Default.ToJson();

            var attrs = schedule.CloneAttrs();
            // The edited object is passed through SimulationLook.Read before it is stored, so what
            // is kept has the same shape as what is read back.
            attrs["simulation"] = SimulationLook.Read(o).ToJson();
            ((IEdit)ctx).Replace(schedule.With(attrs: attrs));
            return null;
        });

        // A view's own date; an empty date removes it.
        r.Command("viewDate", "State at date", (ctx, a) =>
        {
            // A missing id is looked up as the empty string, which is treated as not a view.
            var view = ((IEdit)ctx).Model.Get((string?)a["id"] ?? "") is { Class: "ZensarenView" } v
                ? v : throw new CommandException("Not a view: State at date is a view's.");
            var attrs = view.CloneAttrs();
            var d = (string?)a["date"];
            // Only a non-empty date is parsed. A null or empty date removes the view's own date
            // rather than failing.
            if (d is { Length: > 0 }) attrs["stateDate"] = D(DateArg(d, "date"));
            else attrs.Remove("stateDate");
            ((IEdit)ctx).Replace(view.With(attrs: attrs));
            return null;
        });

        r.Command("ganttSheet", "Gantt on sheet", (ctx, a) =>
        {
            var schedule = EnsureSchedule(ctx).Item1;
            if (Plan.Read(((IEdit)ctx).Model).Rows.Count == 0) throw new CommandException("The schedule has no tasks to put on a sheet.");
            // A Gantt sheet defaults to A3 landscape. Any orientation other than "portrait" means
            // landscape.
            var paper = (string?)a["paper"] ?? "A3"; var portrait = (string?)a["orientation"] == "portrait";

            // A chart too tall for the paper goes onto several sheets of the same paper.
            var (w, h) = Frame(paper, portrait);
            // The schedule is read again from the model so the pages are drawn from the entity as
            // it now stands, after any creation by EnsureSchedule.
            var pages = new GanttSheet().Pages(ctx.Query, ((IEdit)ctx).Model.Get(schedule.Id), w, h);
            var ids = new JsonArray();
            for (var i = 0; i < pages.Count; i++)
            {
                var (cw, ch, _) = pages[i];
                // A single page keeps the schedule's name. With several pages, each title gets a
                // suffix, such as "(2/3)".
                var title = pages.Count == 1 ? schedule.Name : $"{schedule.Name} ({i + 1}/{pages.Count})";
                var sheet = AddSheet(ctx, title, paper, portrait,
                    [(schedule.Id, 14 + cw / 2, 14 + ch / 2, i + 1)]);
                ids.Add(sheet.Id);
            }
            return new JsonObject { ["ids"] = ids };
        });

        // The sheet of stages: one frame per date, either a picture taken for it or a view drawn at it.
        r.Command("stagesSheet", "Stages sheet", (ctx, a) =>
        {
            // Taken pictures are stored in the model as images the frames point at.
            var frames = new JsonArray();
            var viewId = (string?)a["viewId"];
            if (a["snapshots"] is JsonArray taken && taken.Count > 0)
            {
                // Entries that are not objects are skipped silently.
                foreach (var s in taken.OfType<JsonObject>())
                {
                    var d = DateArg(s["date"], "stage's date");
                    byte[] data;
                    // A missing "data" field decodes as empty, and then fails the check for a PNG
                    // or JPEG below.
                    try { data = Convert.FromBase64String((string?)s["data"] ?? ""); }
                    catch (FormatException) { throw new CommandException("A stage's picture is not base64."); }
                    // The picture's type comes from its bytes, not from anything the caller
                    // claims.
                    var mime = Images.Sniff(data) ?? throw new CommandException("A stage's picture is a PNG or a JPEG.");
                    if (data.Length > 8 * 1024 * 1024) throw new CommandException("A stage's picture is at most 8 MB.");

                    var image = new Entity(((IEdit)ctx).NewId(), "ZensarenImage", "Stage " + D(d),
                        new JsonObject { ["mime"] = mime, ["data"] = Convert.ToBase64String(data) });
                    ((IEdit)ctx).Add(image);
                    frames.Add(new JsonObject { ["date"] = D(d), ["image"] = image.Id });
                }
                viewId = null; // the pictures are the sheet's; no standing view would re-render them
            }
            else
            {
                var view = viewId is null ? null : Views.Find(((IEdit)ctx).Model, viewId);
                if (view is null || view.Str("kind") == "3d")
                    throw new CommandException("A stages sheet draws a plan, a section or an elevation at each date, or takes the 3D's pictures.");

                // Given dates are made unique and sorted. An empty or missing list falls back to
                // dates taken from the timeline.
                var dates = (a["dates"] as JsonArray)?.Select(x => DateArg(x, "stage's date")).Distinct().Order().ToList() ?? [];
                // The arguments 12 and 4 are passed to StageDates as they stand. The mode defaults
                // to "chapters".
                if (dates.Count == 0) dates = Timeline.Of(ctx.Query).StageDates((string?)a["mode"] ?? "chapters", 12, 4);
                foreach (var d in dates) frames.Add(new JsonObject { ["date"] = D(d) });
            }
            // This can still fail when snapshots are given but none of them is an object, or when
            // the timeline gives no dates.
            if (frames.Count == 0) throw new CommandException("A stages sheet needs a date at least.");

            var name = ((string?)a["name"])?.Trim(); var title = name is { Length: > 0 } ? name : "Stages";
            var staged = new JsonObject { ["frames"] = frames };
            if (viewId is not null) staged["viewId"] = viewId;
            // Columns below 1 are ignored, and fractions are truncated, so 2.7 becomes 2.
            if (Zensaren.Model.Json.Number(a["columns"]) is { } c && c >= 1) staged["columns"] = (int)c;
            var stages = new Entity(((IEdit)ctx).NewId(), "ZensarenStages", title, staged);
            ((IEdit)ctx).Add(stages);

            // The stages go onto one sheet, A1 unless another paper is given.
            var paper = (string?)a["paper"] ?? "A1"; var portrait = (string?)a["orientation"] == "portrait";
            var (w, h) = Frame(paper, portrait);
            // A stages sheet always fits on one page, so only the first page's content size is
            // used to centre the drawing.
            var (cw, ch, _) = new StagesSheet().Pages(ctx.Query, stages, w, h)[0];
            var sheet = AddSheet(ctx, title, paper, portrait, [(stages.Id, 14 + cw / 2, 14 + ch / 2, 1)]);
            return new JsonObject { ["sheetId"] = sheet.Id, ["id"] = stages.Id };
        });
    }

    /// <summary>The drawable frame on <paramref name="paper"/>: the paper in the orientation picked, less its
    /// margins and the title block.</summary>
    private static (double Width, double Height) Frame(string paper, bool portrait)
    {
        if (!Papers.TryGetValue(paper, out var size)) throw new CommandException("A sheet is A0, A1, A2, A3 or A4.");
        var (pw, ph) = portrait ? (size.Item2, size.Item1) : size; // the paper's, per the orientation picked
        // The drawable frame is the paper less a 10 mm margin on each side (the 20), the title
        // block's height and 4 more. Say a paper is 420 by 297 in landscape and the title block is
        // 40 tall: that gives 396 by 233.
        return (pw - 20 - 4, ph - 20 - TitleBlock.Item2 - 4);
    }

    // The column heads a progress table is read by, in lower case.
    private static readonly string[] IdHeads = ["globalid", "guid"];
    private static readonly string[] RowHeads = ["id", "nr", "nr."];
    private static readonly string[] WbsHeads = ["wbs"];
    private static readonly string[] CompleteHeads = ["% complete", "% done", "complete", "% realizat", "realizat %", "progres", "progress"];
    private static readonly string[] ActualStartHeads = ["actual start", "start real", "început real", "inceput real"];
    private static readonly string[] ActualFinishHeads = ["actual finish", "final real", "sfârșit real", "sfarsit real"];
    private static readonly string[] StatusHeads = ["status date", "data de stare"];

    /// <summary>A column's head as it is matched: trimmed, unquoted and lower-cased.</summary>
    internal static string NormalizeHead(string s) => s.Trim().Trim('"').ToLowerInvariant();

    /// <summary>One row per distinct key, in ordinal order, built by <paramref name="make"/> and given the
    /// key's count; keys for which no row is made are left out.</summary>
    internal static JsonArray Tally(IEnumerable<string> keys, Func<string, JsonObject?> make)
    {
        var array = new JsonArray();
        // OfType<string> drops null keys before grouping.
        foreach (var group in keys.OfType<string>().GroupBy(k => k)
            .OrderBy(g => g.Key, StringComparer.Ordinal))
            if (make(group.Key) is { } row)
            {
                // The count is set after make runs, so it overwrites any "count" that make put in
                // the row.
                row["count"] = group.Count();
                array.Add(row);
            }
        return array;
    }

    /// <summary>The result of a progress import: <see cref="Rows"/> the rows read, <see cref="Changed"/> those
    /// that changed the model, <see cref="Unknown"/> those that matched nothing, and <see cref="DataDate"/>
    /// the data date, when there is one.</summary>
    public sealed record ProgressImport(int Rows, int Changed, int Unknown, DateOnly? DataDate)
    {
        /// <returns>The import as JSON.</returns>
        public JsonObject ToJson() => new()
        {
            ["rows"] = Rows, ["changed"] = Changed, ["unknown"] = Unknown,
            ["dataDate"] = DataDate is { } d ? D(d) : null,
        };
    }

    /// <summary>A query context over a command's context.</summary>
    private sealed class CommandQuery(ICommandContext ctx) : IQueryContext
    {
        public IModelView Model => ((IEdit)ctx).Model;
        public IServices Services => ctx.Services;
        public ElementGeometry Geometry(string entityId) => ctx.Query.Geometry(entityId);
        public IReadOnlyList<QuantitySet> Quantities(string id) => ctx.Query.Quantities(id);
        public ClassDescriptor Describe(string ifcClass) => ctx.Describe(ifcClass);
    }
}
