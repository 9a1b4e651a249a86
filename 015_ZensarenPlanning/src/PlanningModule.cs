/*
 * Wires the schedule generator and the norm table into the module registry, builds a preview of a
 * generated schedule, ensures a schedule and calendar exist, and holds helpers shared by the task
 * and link commands. Queries read an IModelView, while commands change the model through an
 * ICommandContext or IEdit that adds, replaces and removes entities and relations. Preview runs
 * Generator.Build over a ScheduleDraft of the current model, solves the resulting plan and
 * resolves element coverage, then returns rows and counts as JSON. The helpers keep each element's
 * id and class while its attributes change, and they check links before PutLink stores them.
 */
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Planning;

/// <summary>
/// Planning: the work schedule of a project. Tasks are joined by sequence links and timed on a
/// work calendar. Norms give durations, and the generator drafts a schedule from the model.
/// </summary>
public sealed partial class PlanningModule : IZensarenModule, IDeletion
{
    /// <summary>
    /// With no "style", the generator's current spec is the basis; a named style that does not
    /// exist throws. A "spec" object, when present, is checked and then read with that basis as its
    /// starting point, so {"style":"X"} alone returns style X's spec as it stands.
    /// </summary>
    private static GenSpec SpecOf(IModelView m, JsonObject a)
    {
        var style = (string?)a["style"];
        GenSpec basis = string.IsNullOrEmpty(style)
            ? Generator.Current(m)
            : Generator.StyleSpec(m, style!) ?? throw new CommandException($"There is no schedule style „{style}”.");

        if (a["spec"] is not JsonObject spec) return basis;
        GenSpec.Check(spec);
        return GenSpec.Read(spec, basis);
    }

    /// <summary>
    /// Only an explicit JSON false turns keeping off: a missing key, a non-value node or a
    /// non-boolean such as "keep":"no" all fail the test and yield true.
    /// </summary>
    private static bool Keep(JsonObject a) => a["keep"] is not JsonValue v || !v.TryGetValue(out bool b) || b;

    private static void RegisterGenerator(IModuleRegistry r)
    {
        // "generated" is true only when a schedule exists and carries a "generator" attribute;
        // with no schedule it is false.
        r.Query("generatorOptions", (q, _) =>
        {
            IModelView m = q.Model;
            Norms.Table norms = Norms.Of(m);
            Entity? existing = Plan.ScheduleOf(m);
            return new JsonObject
            {
                ["suggested"] = Generator.Suggest(m),
                ["spec"] = Generator.Current(m).ToJson(),
                ["generated"] = existing?.Attrs["generator"] is not null,
                ["start"] = WorkCalendar.Date(Plan.Read(m).Start),
                ["tasks"] = m.OfClass("IfcTask").Count(),
                ["styles"] = new JsonArray(Generator.OwnStyles(m).Select(s => (JsonNode)s.DeepClone()).ToArray()),
                ["norms"] = NormsJson(norms),
            };
        });
        // Uses the same spec resolution as saveScheduleStyle, so a previewed spec and a saved one
        // come from the same arguments.
        r.Query("preview", (q, a) => Preview(q, SpecOf(q.Model, a), Keep(a)));

        r.Command("generate", "Generate schedule", Generator.Handler);
        r.Command("saveScheduleStyle", "Save schedule style", (ctx, a) => new JsonObject
        {
            ["styleId"] = Generator.SaveStyle(ctx, SpecOf(ctx.Model, a), (string?)a["name"] ?? "", (string?)a["styleId"]),
        });
        r.Command("renameScheduleStyle", "Rename schedule style", (ctx, a) =>
        {
            Generator.RenameStyle(ctx, (string?)a["styleId"] ?? "", (string?)a["name"] ?? "");
            return null;
        });
        r.Command("deleteScheduleStyle", "Delete schedule style", (ctx, a) =>
        {
            Generator.DeleteStyle(ctx, (string?)a["styleId"] ?? "");
            return null;
        });

        r.Command("importNorms", "Import norms", (ctx, a) =>
        {
            // Base64 "data" takes priority over "csv"; the CSV text is encoded as UTF-8 so
            // Norms.Import always receives bytes.
            var data = (string?)a["data"];
            byte[] bytes;
            if (data is null)
            {
                string? csv = (string?)a["csv"];
                if (csv is null) throw new CommandException("No table of norms to read.");
                bytes = Encoding.UTF8.GetBytes(csv);
            }
            else
            {
                // Convert.FromBase64String throws FormatException on text that is not valid
                // base64.
                bytes = Convert.FromBase64String(data);
            }
            Norms.ImportResult r = Norms.Import(bytes);
            // A missing, empty or whitespace-only name falls back to "Imported norms".
            string? name = ((string?)a["name"])?.Trim();
            Norms.Put(ctx, r.Rows, string.IsNullOrEmpty(name) ? "Imported norms" : name, indicative: false);
            return new JsonObject
            {
                ["rows"] = r.Rows.Count,
                ["skipped"] = r.Skipped,
                ["notes"] = new JsonArray(r.Notes.Select(x => (JsonNode)x).ToArray()),
            };
        });

        r.Command("useIndicativeNorms", "Indicative norms", (ctx, _) =>
        {
            Norms.Put(ctx, Norms.Indicative, "Zensaren's indicative values", indicative: true);
            return new JsonObject { ["rows"] = Norms.Indicative.Count };
        });

        r.Command("clearNorms", "Remove norms", (ctx, _) =>
        {
            // Only the first norm table found is removed.
            Entity? t = ctx.Model.OfClass("ZensarenNormTable").FirstOrDefault();
            if (t is null) throw new CommandException("The project has no norms.");
            ctx.Remove(t.Id);
            return null;
        });

        // The template text starts with a UTF-8 byte order mark and is returned base64-encoded as
        // a single string.
        r.Query("normTemplate", (_, _) => Convert.ToBase64String(Encoding.UTF8.GetBytes("\uFEFF" + Norms.TemplateCsv())));
    }

    private static JsonObject NormsJson(Norms.Table t) => new()
    {
        ["count"] = t.Rows.Count,
        ["source"] = t.Source,
        ["indicative"] = t.IsIndicative,
        ["rows"] = new JsonArray(t.Rows.Select(n => (JsonNode)n.ToJson()).ToArray()),
    };

    /// <summary>What Generate would make — solved and described, but written nowhere.</summary>
    public static JsonObject Preview(IQueryContext q, GenSpec spec, bool keep)
    {
        // Pre-increment makes the generated ids "draft-1", "draft-2" and so on, in the order Build
        // asks for them.
        int n = 0;
        Generator.Outcome o = Generator.Build(q, spec, keep, () => "draft-" + ++n);
        IModelView m = q.Model;
        Entity schedule = o.Schedule;
        // The draft holds the schedule first, then the tasks, alongside the generated links, so
        // Plan.Read can read it like a model.
        var everything = new List<Entity> { schedule };
        everything.AddRange(o.Tasks);
        var draft = new ScheduleDraft(m, everything.ToArray(), o.Links);

        Plan p = Plan.Read(draft);
        // The solved times fill the rows below; "problem" is passed through to the result
        // unchanged.
        var (solved, problem) = Solve(p, true);
        TaskElements links = TaskElements.Resolve(draft, q.Services, q.Describe, p, q);
        var (noneList, partialList) = links.Unlinked();
        // ToDictionary throws if two made tasks share an id. A row is marked kept below when Build
        // did not make its task or the task is flagged "own".
        Dictionary<string, Generator.Made> made = o.Made.ToDictionary(x => x.Id);

        var rows = new JsonArray();
        foreach (PlanTask t in p.Rows)
        {
            TaskTimes times = solved.Times[t.Id];
            Entity e = draft.Get(t.Id);
            // A summary row shows the span solved for it, and any other row shows its own
            // duration.
            var row = new JsonObject
            {
                ["id"] = t.Id,
                ["name"] = t.Name,
                ["level"] = p.Level[t.Id],
                ["summary"] = p.IsSummary(t.Id),
                ["start"] = D(times.Start),
                ["finish"] = D(times.Finish),
                ["duration"] = p.IsSummary(t.Id) ? times.Duration : t.Duration,
                ["critical"] = times.Critical,
                ["count"] = links.Under(t.Id).Count,
            };
            if (e.Str("durationFrom") is not null) row["source"] = e.Str("durationFrom");
            // The unit is written only together with a quantity.
            if (e.NumOrNull("quantity") is double q2) { row["quantity"] = q2; row["unit"] = e.Str("unit"); }
            if (e.Str("norm") is not null) row["norm"] = e.Str("norm");
            // Math.Round uses banker's rounding by default, so a crew of 2.5 shows as 2 and 3.5 as
            // 4.
            if (e.NumOrNull("crew") is double cr) row["crew"] = (int)Math.Round(cr);
            if (!made.ContainsKey(t.Id) || e.Bool("own")) row["kept"] = true;
            rows.Add(row);
        }

        // The latest finish of any task, which can fall after the plan's own end.
        DateOnly lastDay = solved.Times.Count == 0 ? p.Start : solved.Times.Values.Max(t => t.Finish);
        // Summary tasks are left out, so the norm and default counts below cover working tasks
        // only.
        var real = o.Made.Where(x => !x.Summary).ToList();
        Norms.Table norms = Norms.Of(q.Model);
        var scaffolding = TaskLives.Of(p, solved, links, q.Services, draft);

        // "workingDays" is 0 when nothing was solved; otherwise it counts from the first working
        // day on or after the start up to solved.Finish. "byDefault" and "noNorm" count only
        // default-timed steps that name at least one class, and "linked" counts only elements that
        // need a task and appear in Covered.
        return new JsonObject
        {
            ["spec"] = o.Spec.ToJson(),
            ["tasks"] = rows,
            ["problem"] = problem,
            ["summary"] = new JsonObject
            {
                ["tasks"] = p.Rows.Count,
                ["start"] = D(p.Calendar.NextWorking(p.Start)),
                ["finish"] = D(lastDay),
                ["workingDays"] = solved.Times.Count == 0 ? 0 : p.Calendar.WorkingDays(p.Calendar.NextWorking(p.Start), solved.Finish),
                ["total"] = links.Candidates.Count(links.NeedsTask),
                ["linked"] = links.Candidates.Count(f => links.NeedsTask(f) && links.Covered.ContainsKey(f.Element.Id)),
                ["none"] = new JsonArray(noneList.Select(f => (JsonNode)f.Element.Id).ToArray()),
                ["partial"] = new JsonArray(partialList.Select(f => (JsonNode)f.Item1.Element.Id).ToArray()),
                ["unlinkedClasses"] = new JsonArray(noneList.Select(f => f.Element.Class).Distinct().Select(c => (JsonNode)c).ToArray()),
                ["fromNorms"] = real.Count(x => x.Source == "norm"),
                ["byDefault"] = real.Count(x => x.Source == "default" && x.Step.Classes.Count > 0),
                ["noNorm"] = new JsonArray(real.Where(x => x.Source == "default" && x.Step.Classes.Count > 0).Select(x => x.Step.Name).Distinct().Select(s => (JsonNode)s).ToArray()),
                ["unknown"] = new JsonArray(o.Notes.Select(s => (JsonNode)s).ToArray()),
                ["indicative"] = norms.IsIndicative && real.Any(x => x.Source == "norm"),
                ["formwork"] = scaffolding.Count(x => x.Kind == "formwork"),
                ["scaffolds"] = scaffolding.Count(x => x.Kind == "scaffold"),
                ["demolished"] = links.Candidates.Count(f => f.Demolished is not null),
                ["kept"] = o.Tasks.Count(t => t.Bool("own") || t.Str("gen") is null),
                ["removed"] = o.Removed.Count,
            },
        };
    }

    public string Id => "planning";

    public string Name => "Planning";

    /// <summary>The work schedule and its calendar, made if the project has none yet.
    /// Given ids are used when no element or relation holds them yet.</summary>
    public static (Entity Schedule, Entity Calendar) EnsureSchedule(IEdit edit, string? scheduleId = null, string? calendarId = null)
    {
        // The calendar is looked up in order: the one the schedule names, then any
        // IfcWorkCalendar, then a new one.
        Entity? current = Plan.ScheduleOf(edit.Model);
        Entity? calendar = current?.Str("calendar") is { } c ? edit.Model.Get(c) : null;
        calendar ??= edit.Model.OfClass("IfcWorkCalendar").FirstOrDefault();
        if (calendar is null)
        {
            // The given calendar id is used only when neither an element nor a relation holds it;
            // otherwise a fresh id is taken.
            calendar = new Entity(calendarId is { } cid && edit.Model.Get(cid) is null && edit.Model.GetRelation(cid) is null ? cid : edit.NewId(), "IfcWorkCalendar", "Standard", WorkCalendar.Default.ToJson(),
                predefinedType: "FIRSTSHIFT");
            edit.Add(calendar);
        }
        if (current is null)
        {
            // A new schedule starts on Plan.NextMonday of today and points at the calendar found
            // or made above.
            current = new Entity(scheduleId is { } sid && edit.Model.Get(sid) is null && edit.Model.GetRelation(sid) is null ? sid : edit.NewId(), "IfcWorkSchedule", "Work schedule",
                new JsonObject { ["start"] = WorkCalendar.Date(Plan.NextMonday(Plan.Today())), ["calendar"] = calendar.Id },
                predefinedType: "PLANNED");
            edit.Add(current);
        }
        else if (current.Str("calendar") != calendar.Id)
        {
            JsonObject attrs = current.CloneAttrs();
            attrs["calendar"] = calendar.Id;
            current = current.With(null, attrs);
            edit.Replace(current);
        }
        return (current, calendar);
    }

    // --- commands ---

    /// <summary>A task, or an error that names what was expected.</summary>
    private static Entity RequireTask(IModelView m, string? id)
    {
        // A null id is looked up as "", and an element of another class fails the same way as a
        // missing one.
        Entity? e = m.Get(id ?? "");
        return e is null || e.Class != "IfcTask" ? throw new CommandException("There is no such task.") : e;
    }

    /// <summary>Replaces the attributes — and, where one is given, the Name and PredefinedType —
    /// keeping the element's id and class.</summary>
    private static void Set(ICommandContext ctx, Entity e, Action<JsonObject> change, string? name = null, string? kind = null)
    {
        JsonObject attrs = e.CloneAttrs();
        change(attrs);
        // A new Entity with the same id and class replaces the old one; a null name or kind keeps
        // the current value.
        ctx.Replace(new Entity(e.Id, e.Class, name ?? e.Name, attrs, kind ?? e.PredefinedType));
    }

    /// <summary>Numbers the tasks in the given order, so no two tasks share a place.</summary>
    private static void Renumber(ICommandContext ctx, IEnumerable<string> ids)
    {
        // Numbering starts at 1, and an id with no element still uses up its number. Only changed
        // orders are written: for [a,b,c] with orders 1,3,3, only b is rewritten to 2.
        int n = 0;
        foreach (string id in ids)
        {
            n++;
            Entity? e = ctx.Model.Get(id);
            if (e is not null && e.Num("order", 0) != n) Set(ctx, e, a => a["order"] = n);
        }
    }

    /// <summary>The tasks under a parent, or the top-level tasks when there is none.</summary>
    private static List<string> SiblingsOf(Plan p, string? parent)
    {
        // At top level, a task whose parent is not in the plan counts as top-level.
        if (parent is null)
            return p.Rows.Where(t => t.Parent is null || !p.ById.ContainsKey(t.Parent)).Select(t => t.Id).ToList();
        // The children are copied to a new list, and a parent with no children gives an empty
        // list.
        return p.Children.GetValueOrDefault(parent)?.ToList() ?? new List<string>();
    }

    /// <summary>The task's parent, if that parent is in the plan.</summary>
    private static string? ParentIn(Plan p, string id)
    {
        // The id must be in the plan; a parent that is named but not in the plan is treated as
        // none.
        string? parent = p.ById[id].Parent;
        return parent is not null && p.ById.ContainsKey(parent) ? parent : null;
    }

    private static string LinkType(JsonNode? n)
    {
        // A missing type means FS; others match case-insensitively and are returned in upper case,
        // so "ss" becomes "SS".
        var s = (string?)n;
        if (s is null) return "FS";
        if (!Plan.LinkTypes.Contains(s.ToUpperInvariant())) throw new CommandException("A link is FS, SS, FF or SF.");
        return s.ToUpperInvariant();
    }

    /// <summary>A new link must not tie a task to itself, nor a task to what sits above it.</summary>
    private static void CheckLink(Plan p, PlanLink l)
    {
        if (l.From == l.To) throw new CommandException("A task cannot follow itself.");
        if (Plan.Nested(p, l)) throw new CommandException("A summary task and a task under it cannot be linked.");
        // Any link with the same id or the same from/to pair is left out, so re-adding or editing
        // a pair is not checked against itself before the loop test.
        var rest = p.Links.Where(x => x.Id != l.Id && !(x.From == l.From && x.To == l.To)).ToList();
        if (Cpm.HasLoop(p.WithLinks(rest), l)) throw new CommandException(
            $"„{p.ById[l.From].Name}” → „{p.ById[l.To].Name}” would make a loop: a task would wait for itself.");
    }

    /// <summary>Removes the links that join a summary task and a task under it.</summary>
    private static void DropNestedLinks(ICommandContext ctx, List<string> dropped)
    {
        // The model is read again so that changes made earlier in the same command are seen; the
        // list is copied before relations are removed.
        Plan p = Plan.Read(ctx.Model);
        foreach (PlanLink l in p.Links.Where(l => Plan.Nested(p, l)).ToList())
        {
            ctx.RemoveRelation(l.Id);
            dropped.Add(l.Id);
        }
    }

    /// <summary>
    /// Returns null when no link was dropped, so the command result stays empty.
    /// </summary>
    private static JsonObject? Dropped(List<string> dropped) => dropped.Count == 0 ? null : new JsonObject
    {
        ["removedLinks"] = new JsonArray(dropped.Select(x => (JsonNode)x).ToArray()),
    };

    /// <summary>A link, made or remade as <c>IfcRelSequence</c>.</summary>
    private static void PutLink(ICommandContext ctx, PlanLink l)
    {
        var attrs = new JsonObject { ["type"] = l.Type, ["lag"] = l.Lag };
        Relation? r = ctx.Model.GetRelation(l.Id);
        // An existing relation keeps its id and any fields not set here, while its ends and
        // attributes are overwritten.
        if (r is not null) ctx.ReplaceRelation(r with { Relating = l.From, Related = new[] { l.To }, Attrs = attrs });
        else ctx.AddRelation(new Relation(l.Id, "IfcRelSequence", l.From, new[] { l.To }, attrs));
    }

    /// <summary>
    /// Input that is not a number, or is NaN or infinite, throws; other values are rounded, so 2.6
    /// becomes 3, and negatives are accepted.
    /// </summary>
    private static int Days(JsonNode? n, string what) =>
        Zensaren.Model.Json.Number(n) is not { } d || double.IsFinite(d) is false
            ? throw new CommandException($"The {what} is a number of working days.")
            : (int)Math.Round(d);

    /// <summary>
    /// A missing value or a string ParseDate cannot read both throw the same error.
    /// </summary>
    private static DateOnly DateArg(JsonNode? n, string what) =>
        WorkCalendar.ParseDate((string?)n) ?? throw new CommandException($"The {what} is a date (2026-11-09).");
}
