using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Model;

using static Zensaren.Model.Json;

namespace Zensaren.Platform;

/// <summary>
/// The project's browser sets: saved filters over the model's disciplines, kinds,
/// storeys, scales and phases, with a name filter and parameter values. A project
/// without its own sets shows one set per discipline.
/// </summary>
public static class BrowserSets
{
  /// The list keys a filter keeps.
  private static readonly string[] ListKeys = ["disciplines", "kinds", "storeys", "scales", "phases"];

  /// <summary>The saved sets, the project's own or none.</summary>
  public static JsonArray Of(IModelView m) =>
    Spatial.Project(m)?.Attrs["browserSets"] as JsonArray ?? [];

  /// <summary>The whole-model disciplines as sets, as they arrive in a fresh project.</summary>
  public static JsonArray Defaults() =>
    new(Views.Disciplines.Select(d => (JsonNode)new JsonObject {
      ["id"] = d.ToLowerInvariant(), ["name"] = d,
      ["filter"] = new JsonObject { ["disciplines"] = new JsonArray(d) }
    }).ToArray());

  /// <summary>
  /// The project's own sets are cloned so edits do not touch the model before Write. Without own
  /// sets, the defaults are edited, and the first write makes them the project's own.
  /// </summary>
  private static JsonArray Current(IModelView m) =>
    Of(m) is { Count: > 0 } own ? (JsonArray)own.DeepClone() : Defaults();

  // An absent or empty list is left out rather than written; numbers are kept as
  // invariant text.
  private static JsonObject Filter(JsonNode? n)
  {
    JsonObject f = [];
    if (n is not JsonObject raw) return f;
    foreach (string k in ListKeys)
    {
      if (raw[k] is not JsonArray l) continue;
      // Strings are kept as they are. Numbers become invariant text, so 1.5 is "1.5" in any
      // culture. Other values and empty strings are dropped.
      var vs = l.Select(x => x is JsonValue jv && jv.TryGetValue<string>(out string? s)
        ? s : Number(x) is {} v ? v.ToString(CultureInfo.InvariantCulture) : null)
        .OfType<string>().Where(x => x.Length > 0).ToList();
      // A list left with no usable values is omitted rather than written empty.
      if (vs.Count > 0) f[k] = new JsonArray(vs.Select(x => (JsonNode)x).ToArray());
    }
    if ((string?)raw["nameContains"] is string c && c.Length > 0) f["nameContains"] = c;
    if (raw["params"] is JsonObject ps)
    {
      JsonObject pf = [];
      // Entries with an empty key or a null value are dropped. Non-string values are deep-cloned,
      // since a node cannot have two parents.
      foreach (var (k, v) in ps)
        if (k.Length > 0 && v is not null)
          pf[k] = v is JsonValue sv && sv.TryGetValue<string>(out string? str) ? str : v.DeepClone();
      if (pf.Count > 0) f["params"] = pf;
    }
    return f;
  }

  private static void Write(ICommandContext ctx, JsonArray sets)
  {
    // Every write needs a project entity, because the sets live in its attributes.
    Entity p = Spatial.Project(ctx.Model) ?? throw new CommandException("The model has no project.");
    // The attributes are cloned and the project is replaced as a whole rather than edited in
    // place.
    JsonObject attrs = p.CloneAttrs();
    attrs["browserSets"] = sets;
    ctx.Replace(p.With(null, attrs));
  }

  public static void Register(IModuleRegistry r)
  {
    r.Command("browser.setSet", "Browser set", (ctx, a) =>
    {
      JsonArray sets = Current(ctx.Model);
      string? id = (string?)a["id"];
      // With no id, the command adds a set. With an id, it edits that set, and an unknown id is an
      // error.
      var hit = id is null ? null : sets.OfType<JsonObject>().FirstOrDefault(s => (string?)s["id"] == id);
      if (id is not null && hit is null) throw new CommandException("There is no such set.");
      string? name = ((string?)a["name"])?.Trim();
      // Only a new set requires a name. On an edit, a blank name leaves the old one.
      if (hit is null && string.IsNullOrEmpty(name))
        throw new CommandException("A set needs a name.");
      if (hit is null)
      {
        hit = new JsonObject { ["id"] = ctx.NewId(), ["name"] = name!,
          ["filter"] = Filter(a["filter"]) };
        sets.Add(hit);
      }
      else
      {
        if (!string.IsNullOrEmpty(name)) hit["name"] = name;
        // The filter is replaced only when the key is present. A present null key gives an empty
        // filter.
        if (a.ContainsKey("filter")) hit["filter"] = Filter(a["filter"]);
      }
      Write(ctx, sets);
      return new JsonObject { ["id"] = hit["id"]?.DeepClone() };
    });

    r.Command("browser.removeSet", "Remove browser set", (ctx, a) =>
    {
      JsonArray sets = Current(ctx.Model);
      // A missing id compares as null, so it matches the first set that has no id.
      JsonObject hit = sets.OfType<JsonObject>().FirstOrDefault(s => (string?)s["id"] == (string?)a["id"])
        ?? throw new CommandException("There is no such set.");
      sets.Remove(hit);
      Write(ctx, sets);
      return null;
    });

    r.Command("browser.moveSet", "Move browser set", (ctx, a) =>
    {
      JsonArray sets = Current(ctx.Model);
      JsonObject hit = sets.OfType<JsonObject>().FirstOrDefault(s => (string?)s["id"] == (string?)a["id"])
        ?? throw new CommandException("There is no such set.");
      // The set is removed before `before` is looked up, so moving a set before itself fails. With
      // [a,b,c], moving c before a gives [c,a,b].
      sets.Remove(hit);
      string? before = (string?)a["before"];
      var list = sets.ToList();
      // With no `before`, the set goes to the end.
      int i = before is null ? list.Count : list.FindIndex(s => (string?)s?["id"] == before);
      if (i < 0) throw new CommandException("There is no such set to go before.");
      sets.Insert(i, hit);
      Write(ctx, sets);
      return null;
    });

    // `own` reports whether the project wrote its own sets: when none did, Defaults()
    // is what the browser shows.
    r.Query("browser.sets", (q, _) => new JsonObject
    {
      ["sets"] = Current(q.Model),
      ["own"] = Of(q.Model).Count > 0,
      ["disciplines"] = new JsonArray([.. Views.Disciplines.Select(d => (JsonNode)d)])
    });
  }
}
