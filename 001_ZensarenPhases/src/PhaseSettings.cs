using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Zensaren.Phases
{
  /// <summary>
  /// An ordered construction schedule, its named filters, the presentation each filter gives every phase history state, and per-state
  /// presentation overrides. <see cref="Read"/> and <see cref="ToJson"/> round-trip the set as a JSON element. Every element carries
  /// two phase references, the creation phase and the demolition phase, each the id of a phase in the schedule, which give four
  /// states: <b>new</b>, the view is the creation phase and not the demolition phase; <b>demolished</b>, the creation phase is earlier
  /// and the view is the demolition phase; <b>existing</b>, the creation phase is earlier and the demolition (if any) is later;
  /// <b>temporary</b>, the view is both the creation and the demolition phase. A filter maps each state to a presentation:
  /// <c>show</c> draws the state's own appearance, <c>override</c> draws it in the state override's colour and opacity, and
  /// <c>hide</c> draws nothing for it.
  /// </summary>
  public sealed record PhaseSettings(IReadOnlyList<ProjectPhase> Phases, IReadOnlyList<PhaseFilter> Filters,
    IReadOnlyDictionary<string, PhaseOverride> Overrides, string? Active = null, string? ActiveFilter = null)
  {
    public static readonly string[] Kinds = { "existing", "construction", "execution" };
    public static readonly string[] States = { "new", "existing", "demolished", "temporary" };
    public static readonly string[] Presentations = { "show", "override", "hide" };

    private static PhaseFilter F(string id, string name, string n, string e, string d, string t) =>
      new(id, name, new Dictionary<string, string> { ["new"] = n, ["existing"] = e, ["demolished"] = d, ["temporary"] = t });

    /// <summary>
    /// The standard schedule: an existing state followed by one construction phase, the six standard filters, and the standard per-state
    /// override appearances; neither an active phase nor an active filter is set.
    /// </summary>
    public static PhaseSettings Default => new(
      new ProjectPhase[] { new("existing", "Existing", "existing"), new("new-construction", "New construction", "construction") },
      new[]
      {
        F("show-all", "Show all", "show", "override", "override", "override"),
        F("show-complete", "Show complete", "show", "show", "hide", "hide"),
        F("show-new", "Show new", "show", "hide", "hide", "hide"),
        F("show-previous-new", "Show previous + new", "show", "override", "hide", "hide"),
        F("show-demo-new", "Show demolition + new", "show", "hide", "override", "hide"),
        F("show-execution", "Show execution", "show", "override", "override", "show")
      },
      new Dictionary<string, PhaseOverride>
      {
        ["new"] = new("#4f9d5d", 1),
        ["existing"] = new("#a6a6a6", 1),
        ["demolished"] = new("#d64545", 0.45),
        ["temporary"] = new("#e8a33a", 0.85)
      });

    /// <summary>The position of the phase with this id in the schedule, or minus one when it is absent.</summary>
    public int IndexOf(string? id)
    {
      if (id == null) return -1;
      for (var i = 0; i < Phases.Count; i++) if (Phases[i].Id == id) return i;
      return -1;
    }

    /// <summary>The active phase when the schedule still names it, otherwise the last phase in the schedule.</summary>
    public ProjectPhase? ActivePhase => Phases.FirstOrDefault(p => p.Id == Active) ?? Phases.LastOrDefault();

    /// <summary>
    /// The phase a new element is created in: the first construction phase, falling back to the schedule's first phase.
    /// </summary>
    public ProjectPhase? DefaultCreated => Phases.FirstOrDefault(p => p.Kind == "construction") ?? Phases.FirstOrDefault();

    /// <summary>
    /// The history state of an element created in the phase with this id and demolished in the phase with that id, in the view with
    /// this id: <c>new</c>, <c>existing</c>, <c>demolished</c>, <c>temporary</c>, or <c>null</c> when the element does not exist in
    /// that view. A creation phase the schedule does not recognise is read as the schedule's default creation phase; a view phase the
    /// schedule does not recognise shows every element as <c>new</c>.
    /// </summary>
    public string? State(string? created, string? demolished, string view)
    {
      var vi = IndexOf(view);
      // A view phase outside the schedule, including an empty schedule, reports new before any
      // creation or demolition check runs.
      if (vi < 0) return "new";
      // Math.Max guards a schedule with no construction phase and no phases at all, where the
      // fallback id is also unknown; position zero is then used.
      var ci = IndexOf(created); if (ci < 0) ci = Math.Max(0, IndexOf(DefaultCreated?.Id));
      var di = IndexOf(demolished);
      // Checked before the demolition test, so an element created after the view phase is absent
      // whatever its demolition phase says.
      if (ci > vi) return null;
      // An unknown or missing demolition id gives minus one, so such an element is never treated
      // as demolished and stays existing from creation onward.
      if (di >= 0 && di < vi) return null;
      // A demolition phase equal to the view wins over the creation test; created and demolished
      // in the view phase is temporary rather than new.
      if (di == vi) return ci == vi ? "temporary" : "demolished";
      return ci == vi ? "new" : "existing";
    }

    /// <summary>The presentation a filter gives a history state, <c>show</c> when the filter or the state is unknown.</summary>
    public string Presentation(string filterId, string state)
    {
      var filter = Filters.FirstOrDefault(f => f.Id == filterId);
      return filter == null ? "show" : filter.States.GetValueOrDefault(state, "show");
    }

    private static bool Hex(string s) => Geometry.HexColor.IsColour(s, false, false);

    /// <summary>Read a schedule element; anything but a JSON object is <c>null</c>.</summary>
    public static PhaseSettings? Read(JsonNode? raw)
    {
      if (raw is not JsonObject o) return null;
      var d = Default;

      // Entries without a non-empty string id or a string name are dropped; an unknown or missing
      // kind becomes construction.
      var phases = (o["phases"] is JsonArray pa
        ? pa.OfType<JsonObject>().Where(p => (string?)p["id"] is { Length: > 0 } && p["name"] is JsonValue nv && nv.TryGetValue<string>(out _))
          .Select(p => new ProjectPhase((string)p["id"]!, (string)p["name"]!, Kinds.Contains((string?)p["kind"]) ? (string)p["kind"]! : "construction")).ToList()
        : new List<ProjectPhase>());

      var filters = (o["filters"] is JsonArray fa
        ? fa.OfType<JsonObject>().Where(f => (string?)f["id"] is { Length: > 0 } && f["name"] is JsonValue)
          .Select(f => new PhaseFilter((string)f["id"]!, (string?)f["name"] ?? "",
            States.ToDictionary(st => st, st => ReadPresentation(f["states"]?[st])))).ToList()
        : d.Filters.ToList());

      var overrides = States.ToDictionary(st => st, st =>
      {
        var v = o["overrides"]?[st] as JsonObject;
        var color = (string?)v?["color"];
        var opacity = Zensaren.Model.Json.Number(v?["opacity"]);
        // A colour that is not a valid hex string, or an opacity outside zero to one, falls back
        // to that state's default independently, so a bad colour can keep a good opacity.
        return new PhaseOverride(Hex(color!) ? color! : d.Overrides[st].Color,
          opacity is >= 0 and <= 1 ? opacity.Value : d.Overrides[st].Opacity);
      });

      // An empty or wholly invalid phase list falls back to the default schedule, so a read
      // schedule always has at least one phase, and the active id is then checked against that
      // fallback list.
      var phaseList = phases.Count > 0 ? phases : d.Phases.ToList();
      // An active phase or filter id that no longer names an entry is dropped, leaving the active
      // phase to fall back to the last phase.
      var active = (string?)o["active"] is { } av && phaseList.Any(p => p.Id == av) ? av : (string?)null;
      var activeFilter = (string?)o["activeFilter"] is { } fv && filters.Any(f => f.Id == fv) ? fv : (string?)null;
      return new PhaseSettings(phaseList, filters, overrides, active, activeFilter);
    }

    internal static string ReadPresentation(JsonNode? v) => v is JsonValue jv && jv.TryGetValue<string>(out var s) && Presentations.Contains(s) ? s : "show";

    /// <summary>The schedule as a document element, in the shape <see cref="Read"/> understands.</summary>
    public JsonObject ToJson()
    {
      var root = new JsonObject
      {
        ["phases"] = new JsonArray(Phases.Select(p => (JsonNode)new JsonObject { ["id"] = p.Id, ["name"] = p.Name, ["kind"] = p.Kind }).ToArray()),
        ["filters"] = new JsonArray(Filters.Select(f => (JsonNode)new JsonObject
        {
          ["id"] = f.Id, ["name"] = f.Name,
          ["states"] = new JsonObject(f.States.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value)))
        }).ToArray()),
        ["overrides"] = new JsonObject(Overrides.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)new JsonObject
        {
          ["color"] = kv.Value.Color, ["opacity"] = kv.Value.Opacity
        })))
      };
      // Unset active ids are left out rather than written as null, matching Read's treatment of a
      // missing key.
      if (Active != null) root["active"] = Active;
      if (ActiveFilter != null) root["activeFilter"] = ActiveFilter;
      return root;
    }

    /// <summary>A fresh id for a new phase: the lower-cased name with a dash for each run of other characters, made unique among <paramref name="taken"/>.</summary>
    public static string FreshId(string name, IEnumerable<string> taken)
    {
      var used = taken.ToHashSet();
      // For example "Phase 2 (Demo)" becomes "phase-2-demo"; non-ASCII letters count as other
      // characters and collapse to dashes.
      var building = System.Text.RegularExpressions.Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
      // A name with no ASCII letters or digits still gets the base id phase.
      if (building.Length == 0) building = "phase";
      var p = building;
      // Suffixes start at two, so with phase and phase-2 taken the result is phase-3.
      for (var n = 2; used.Contains(p); n++) p = $"{building}-{n}";
      return p;
    }
  }
}
