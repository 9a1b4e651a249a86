/*
 * Keeps a project's phase settings as JSON in the project entity's "phases" attribute and decides
 * from them how each element looks in a view. Every command reads the current settings through
 * Settings, builds a changed copy, and saves it through Write, which replaces the project entity.
 * The view filter For and the "look" query both go through Look, which derives a state from an
 * element's phaseCreated and phaseDemolished attributes and picks a presentation for it.
 * ExecutionPhases, registered as the IPhaseService, finds or adds an execution phase and makes it
 * active in the same way.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Phases;

/// <summary>
/// The phases add-in: the project's timeline and how views present what changed.
/// </summary>
public sealed class PhasesModule : IZensarenModule, IViewElementFilter
{
    public string Id => "phases";
    public string Name => "Phases";

    /// <summary>The project's phase settings — they are part of the model.</summary>
    public static PhaseSettings Settings(IModelView m)
    {
        var project = Spatial.Project(m);
        if (project == null) return PhaseSettings.Default;
        // The parsed settings are cached per project entity object, so the JSON is read once for
        // each instance; when Read returns null, Default is used instead.
        return Cache.GetValue(project, static p => PhaseSettings.Read(p.Attrs["phases"]) ?? PhaseSettings.Default);
    }

    /// <summary>
    /// A ConditionalWeakTable does not keep its keys alive, so a cached entry goes away once its
    /// project entity is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Entity, PhaseSettings> Cache = new();

    /// <summary>How an element is drawn: its state and how to draw it.</summary>
    public static (string? state, string presentation) Look(PhaseSettings s, Entity e, string phase, string filter)
    {
        // A null state means the element does not appear in the given phase, and it is then always
        // hidden, whatever the filter says.
        var state = s.State(e.Str("phaseCreated"), e.Str("phaseDemolished"), phase);
        return (state, state == null ? "hide" : s.Presentation(filter, state));
    }

    /// <summary>
    /// Only elements for which a storey is found take part in phasing; all others are left
    /// untouched by For and skipped by the "look" query.
    /// </summary>
    private static bool Phased(IModelView m, Entity e) => Spatial.StoreyOf(m, e.Id) != null;

    /// <summary>The hand this add-in puts an element in, or none.</summary>
    public (bool Hide, string? Color)? For(IModelView m, Entity view, Entity e)
    {
        // A view that carries a stateDate gets no phase treatment from this filter.
        if (!Phased(m, e) || view.Str("stateDate") != null) return null;
        var s = Settings(m);
        // The view's own phaseId is used only while it still names a known phase; a stale or
        // missing id falls back to the active phase.
        var phase = view.Str("phaseId") is { } given && s.IndexOf(given) >= 0 ? given : s.ActivePhase?.Id;
        if (phase == null) return null;
        var (state, presentation) = Look(s, e, phase, view.Str("phaseFilterId"));
        // Hide wins; "override" yields that state's colour; any other presentation, including
        // "show", returns null, meaning no change.
        if (presentation == "hide") return (true, null);
        if (presentation == "override" && state != null) return (false, s.Overrides[state].Color);
        return null;
    }

    /// <summary>Everything that must travel with what was picked — see the interface.</summary>
    public static List<string> WithFollowers(IModelView m, IReadOnlyList<IPhaseFollowers> followers, IEnumerable<string> ids)
    {
        // Breadth-first closure over the followers: seen stops duplicates and cycles, and the
        // result keeps first-visit order. An id not found in the model is still listed but brings
        // no followers.
        var result = new List<string>();
        var seen = new HashSet<string>();
        var queue = new Queue<string>(ids);
        while (queue.TryDequeue(out var id))
            if (seen.Add(id)) { result.Add(id); if (m.Get(id) is { } e) foreach (var f in followers) foreach (var next in f.FollowersOf(m, e)) queue.Enqueue(next); }
        return result;
    }

    /// <summary>
    /// Serializes the whole settings object into the project's attributes, so every change rewrites
    /// all phases, the active phase and the filter together.
    /// </summary>
    private static void Write(ICommandContext ctx, PhaseSettings s)
    {
        var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
        var attrs = project.CloneAttrs();
        attrs["phases"] = s.ToJson();
        ctx.Replace(project.With(attrs: attrs));
    }

    public void Register(IModuleRegistry r)
    {
        r.Service<IViewElementFilter>(this);
        r.Service<IPhaseService>(new ExecutionPhases());

        r.Command("addPhase", "New phase", (ctx, a) =>
        {
            var s = Settings(ctx.Model);
            var name = ((string?)a["name"])?.Trim();
            if (string.IsNullOrEmpty(name)) throw new CommandException("Every phase needs a name.");
            var kind = (string?)a["kind"] ?? "construction";
            if (!PhaseSettings.Kinds.Contains(kind)) throw new CommandException("A phase is existing, construction or execution.");
            // The new id is made from the name and checked against the ids already in use.
            var id = PhaseSettings.FreshId(name, s.Phases.Select(p => p.Id));
            var phases = s.Phases.ToList();
            var after = (string?)a["after"];
            // With phases [a, b, c] and after "a", at is 0 and the phase goes in at index 1; a
            // missing or unknown "after" appends it at the end.
            var at = after == null ? -1 : phases.FindIndex(p => p.Id == after);
            phases.Insert(at >= 0 ? at + 1 : phases.Count, new ProjectPhase(id, name, kind));
            Write(ctx, s with { Phases = phases });
            return new JsonObject { ["id"] = id };
        });

        r.Command("updatePhase", "Change phase", (ctx, a) =>
        {
            var s = Settings(ctx.Model);
            var id = (string)a["id"]!;
            if (s.Phases.All(p => p.Id != id)) throw new CommandException("There is no such phase.");
            var phases = s.Phases.Select(p =>
            {
                if (p.Id != id) return p;
                // An empty or blank name keeps the old name, and an unknown kind silently keeps
                // the old kind, unlike addPhase, which rejects it.
                var name = ((string?)a["name"])?.Trim();
                var kind = (string?)a["kind"];
                return p with
                {
                    Name = name is { Length: > 0 } ? name : p.Name,
                    Kind = kind is not null && PhaseSettings.Kinds.Contains(kind) ? kind : p.Kind,
                };
            }).ToList();
            Write(ctx, s with { Phases = phases });
            return null;
        });

        r.Command("removePhase", "Remove phase", (ctx, a) =>
        {
            var s = Settings(ctx.Model);
            var id = (string)a["id"]!;
            // The last phase can never be removed, and this is checked before the id is looked up.
            if (s.Phases.Count <= 1) throw new CommandException("A project needs at least one phase.");
            if (s.Phases.All(p => p.Id != id)) throw new CommandException("There is no such phase.");
            // Matching elements are gathered into a list first, so they are replaced only after
            // the model's entities have been enumerated; each loses only the attributes that point
            // at the removed phase.
            foreach (var e in ctx.Model.Entities.Where(e => e.Str("phaseCreated") == id || e.Str("phaseDemolished") == id || e.Str("phaseId") == id).ToList())
            {
                var attrs = e.CloneAttrs();
                if (e.Str("phaseCreated") == id) attrs.Remove("phaseCreated");
                if (e.Str("phaseDemolished") == id) attrs.Remove("phaseDemolished");
                if (e.Str("phaseId") == id) attrs.Remove("phaseId");
                ctx.Replace(e.With(attrs: attrs));
            }
            Write(ctx, s with
            {
                Phases = s.Phases.Where(p => p.Id != id).ToList(),
                Active = s.Active == id ? null : s.Active,
            });
            return null;
        });

        r.Command("setActive", "Active phase", (ctx, a) =>
        {
            var s = Settings(ctx.Model);
            // An absent key keeps the current value, while a key present with null clears it.
            var phase = a.ContainsKey("phase") ? (string?)a["phase"] : s.Active;
            var filter = a.ContainsKey("filter") ? (string?)a["filter"] : s.ActiveFilter;
            if (phase != null && s.Phases.All(p => p.Id != phase))
                throw new CommandException("There is no such phase.");
            if (filter != null && s.Filters.All(f => f.Id != filter))
                throw new CommandException("There is no such filter.");
            Write(ctx, s with { Active = phase, ActiveFilter = filter });
            return null;
        });

        r.Command("assign", "Phase", (ctx, a) =>
        {
            var s = Settings(ctx.Model);
            var ids = Args.Ids(a);
            if (ids.Count == 0) throw new CommandException("Nothing to assign a phase to.");

            // The picked ids are expanded with everything registered followers say must travel
            // with them, so each follower gets the same phases.
            foreach (var id in WithFollowers(ctx.Model, ctx.Services.All<IPhaseFollowers>(), ids))
            {
                var id0 = id;
                var e = ctx.Model.Get(id0) ?? throw new CommandException("There is no " + id0 + ".");
                var attrs = e.CloneAttrs();
                // A key present with a null value removes the attribute; an unknown phase id
                // throws. Check hands back the settings unchanged.
                if (a.ContainsKey("created")) { var v = Check((string?)a["created"], s, out s); if (v != null) attrs["phaseCreated"] = v; else attrs.Remove("phaseCreated"); }
                if (a.ContainsKey("demolished")) { var v = Check((string?)a["demolished"], s, out s); if (v != null) attrs["phaseDemolished"] = v; else attrs.Remove("phaseDemolished"); }

                // Demolishing an element before it has been built is not a state.
                var built = (string?)attrs["phaseCreated"] ?? s.DefaultCreated?.Id;
                // The pair passes if demolition is not after creation in the phase order, or if no
                // known demolished phase is set; created at index 2 and demolished at index 1
                // fails.
                var madeInOrder = s.IndexOf(built) <= s.IndexOf((string?)attrs["phaseDemolished"]) || s.IndexOf((string?)attrs["phaseDemolished"]) < 0;
                if (!madeInOrder) throw new CommandException("„" + e.Name + "” cannot be demolished before it is built.");
                ctx.Replace(e.With(attrs: attrs));
            }
            // The default phase is written the first time a user touches the settings, so
            // the project remembers its choice once it has been made.
            if (Spatial.Project(ctx.Model)?.Attrs["phases"] == null) Write(ctx, s);
            return null;
        });

        r.Command("viewPhase", "View phase", (ctx, a) =>
        {
            // A missing id is looked up as an empty string, and anything that is not a
            // ZensarenView is rejected.
            var e = ctx.Model.Get((string?)a["id"] ?? "");
            if (e == null || e.Class != "ZensarenView") throw new CommandException("Not a view.");
            var attrs = e.CloneAttrs();
            // Maps argument keys to the view's attributes: an absent key leaves its attribute
            // alone, and null removes it.
            foreach (var (key, set) in new[] { ("phase", "phaseId"), ("filter", "phaseFilterId") })
            {
                if (!a.ContainsKey(key)) continue;
                var v = (string?)a[key];
                if (v != null) attrs[set] = v; else attrs.Remove(set);
            }
            ctx.Replace(e.With(attrs: attrs));
            return null;
        });

        r.Query("settings", (q, a) => Settings(q.Model).ToJson());

        r.Query("look", (q, a) =>
        {
            var s = Settings(q.Model);
            // Without a phase argument the active phase is used, and failing that an empty string;
            // the filter follows the same absent-or-null rule as setActive.
            var phase = (string?)a["phase"] ?? s.ActivePhase?.Id ?? "";
            var filter = a.ContainsKey("filter") ? (string?)a["filter"] : s.ActiveFilter;
            var result = new JsonObject();
            foreach (var e in q.Model.Entities.Where(e => Phased(q.Model, e)))
            {
                var (state, presentation) = Look(s, e, phase, filter);
                // Elements drawn normally are left out, so the result lists only elements that
                // look different, keyed by id.
                if (presentation == "show") continue;
                var look = new JsonObject { ["state"] = state, ["presentation"] = presentation };
                if (presentation == "override" && state != null)
                {
                    look["color"] = s.Overrides[state].Color;
                    look["opacity"] = s.Overrides[state].Opacity;
                }
                result[e.Id] = look;
            }
            return result;
        });
    }

    // Validate a phase id and return it.
    private static string? Check(string? id, PhaseSettings s, out PhaseSettings settings)
    {
        // Only ids that are present are checked; null passes through and means clear.
        if (id != null && s.Phases.All(p => p.Id != id)) throw new CommandException("There is no phase „" + id + "”.");
        settings = s;
        return id;
    }
}

/// <summary>Finds or creates the project's execution phase and makes it the active one.</summary>
internal sealed class ExecutionPhases : IPhaseService
{
    public string EnsureExecutionPhase(ICommandContext ctx)
    {
        var s = PhasesModule.Settings(ctx.Model);
        // The active phase is kept if it is already an execution phase; otherwise the first
        // execution phase in the list is used, and if there is none a new phase named "Execution"
        // is made.
        var existing = s.ActivePhase?.Kind == "execution" ? s.ActivePhase : s.Phases.FirstOrDefault(p => p.Kind == "execution");
        var phases = s.Phases.ToList();
        existing ??= new ProjectPhase(PhaseSettings.FreshId("Execution", phases.Select(p => p.Id)), "Execution", "execution");
        if (!phases.Contains(existing)) phases.Add(existing);
        // The project is rewritten only when the active phase changes or a phase was added; the id
        // is returned in either case.
        if (s.Active != existing.Id || phases.Count != s.Phases.Count)
        {
            var project = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
            var attrs = project.CloneAttrs();
            attrs["phases"] = (s with { Phases = phases, Active = existing.Id }).ToJson();
            ctx.Replace(project.With(attrs: attrs));
        }
        return existing.Id;
    }
}
