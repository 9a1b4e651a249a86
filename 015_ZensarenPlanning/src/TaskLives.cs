using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Planning;
/// <summary>Una puesta en obra temporal, ya con sus fechas.</summary>
public sealed record TemporaryTime(string Element, string Kind, DateOnly From, DateOnly To,
    IReadOnlyList<string> Tasks);

/// <summary>
/// El ciclo de vida: convierte lo que dijeron los sistemas —puestas en obra temporales
/// ligadas a elementos de las actividades— en fechas.
///
/// Ocurre después del calendario de cada plan: cuándo va a ponerse y cuándo quitarse
/// solo se sabe con las fechas de las tareas puestas. Decide cada sistema, con el
/// <see cref="TemporaryLife"/> que él mismo repartió.
/// </summary>
public static class TaskLives
{
    /// <summary>Si el plan deja generar esa clase de puesta; sin nada dicho, sí.</summary>
    public static bool Tied(Plan p, string kind)
    {
        var generator = p.Schedule?.Attrs["generator"] as JsonObject;
        // Any kind other than formwork is governed by the scaffolding switch.
        string key = kind == "formwork" ? "formwork" : "scaffolding";
        // Only an explicit boolean false turns generation off; a missing key, a missing generator
        // or a non-boolean value counts as on.
        return generator?[key] is not JsonValue v || !v.TryGetValue<bool>(out var on) || on;
    }

    /// <summary>Las puestas temporales con sus fechas: desde el primer comienzo de las
    /// tareas de sus elementos hasta el último fin, o hasta que se quitan tras la tarea
    /// que cierra su capa principal.</summary>
    public static List<TemporaryTime> Of(Plan p, CpmResult r, TaskElements links,
        IServices services, IModelView m)
    {
        var result = new List<TemporaryTime>();
        var lives = services.All<ITaskLife>().SelectMany(l => l.Temporaries(m)).ToList();
        if (lives.Count == 0) return result;

        // Inverts the links into element to (task, layer mask) pairs, so each host can be looked
        // up directly.
        var byElement = new Dictionary<string, List<(string Task, ulong Layers)>>();
        foreach (var (task, elements) in links.ByTask)
            foreach (var (element, layers) in elements)
            {
                if (!byElement.TryGetValue(element, out var list))
                    byElement[element] = list = new List<(string Task, ulong Layers)>();
                list.Add((task, layers));
            }

        foreach (var life in lives)
        {
            if (!Tied(p, life.Kind)) continue;
            var tied = life.Hosts
                .SelectMany(h => byElement.GetValueOrDefault(h) ?? new List<(string Task, ulong Layers)>())
                .Where(x => r.Times.ContainsKey(x.Task))
                .ToList();
            if (tied.Count == 0) continue;

            var from = tied.Min(x => r.Times[x.Task].Start);
            DateOnly to;
            if (life.UntilLast)
            {
                to = tied.Max(x => r.Times[x.Task].Finish);
            }
            else
            {
                var onCore = new List<(string Task, ulong Layers)>();
                foreach (var host in life.Hosts)
                {
                    // The core layer index is 0 when the host has no facts or no layer marked as
                    // core.
                    int core = links.Facts(host)?.Layers.FirstOrDefault(l => l.Core)?.Index ?? 0;
                    onCore.AddRange((byElement.GetValueOrDefault(host) ?? new List<(string Task, ulong Layers)>())
                        .Where(x => r.Times.ContainsKey(x.Task) && core < 64 && (x.Layers & (1UL << core)) != 0));
                }
                // If no task touches the core layer, the temporary is removed after the last of
                // all its tasks.
                if (onCore.Count == 0) onCore = tied;
                var last = r.Times[onCore.MaxBy(x => r.Times[x.Task].Finish).Task];
                to = life.StripAfter <= 0
                    ? last.Finish
                    : p.Calendar.Offset(last.EarlyFinish > last.EarlyStart ? last.EarlyFinish : last.EarlyStart.AddDays(1),
                        life.StripAfter, false).AddDays(-1);
            }
            // A removal date earlier than the start is clamped to the start.
            result.Add(new TemporaryTime(life.Element, life.Kind, from, to < from ? from : to,
                tied.Select(x => x.Task).Distinct().ToList()));
        }
        return result;
    }
}

/// <summary>Un tramo de días, con los dos extremos dentro.</summary>
public sealed record DaySpan(DateOnly From, DateOnly To)
{
    /// <summary>Si el día cae dentro.</summary>
    public bool Holds(DateOnly d) => d >= From && d <= To;

    /// <summary>Lo mismo ensanchado hasta cubrir lo de otras.</summary>
    public DaySpan With(DaySpan o) =>
        new(o.From < From ? o.From : From, o.To > To ? o.To : To);

    /// <summary>[desde, hasta].</summary>
    public System.Text.Json.Nodes.JsonArray ToJson() =>
        new(WorkCalendar.Date(From), WorkCalendar.Date(To));
}
