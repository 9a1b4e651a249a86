using System.Text.Json.Nodes;
using static Zensaren.Analysis.Combinations;
using Zensaren.Analysis.Design;
using Zensaren.Analysis.Seismic;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Analysis.Solver;

/// <summary>The analysed view: the problem, the solution of each case, and the combinations,
/// derived once per revision and held on the view so every reader of a value shares the
/// structure.</summary>
public sealed partial class AnalysisRun
{
  sealed class Hit(long revision, AnalysisRun run)
  {
    public long Revision { get; } = revision;
    public AnalysisRun Run { get; } = run;
  }

  /// <summary>The member lengths, keyed by id.</summary>
  readonly Dictionary<string, MemberLength[]> _lengths = new();

  /// <summary>The seismic combinations, kept apart from the others.</summary>
  public List<Combinations.Combination> SeismicCombinations { get; init; } = [];

  /// <summary>The snow duration the verification asks for.</summary>
  public string SnowDuration { get; set; } = "short";

  /// <summary>The nonlinear load sets.</summary>
  public List<NonlinearSet> NonlinearSets { get; init; } = [];

  /// <summary>The cached buckling results, keyed by the case id.</summary>
  readonly Dictionary<string, BucklingResult> _buckling = new();

  /// <summary>Guards the caches; some reads run in parallel.</summary>
  readonly object _gate = new();

  /// <summary>Case index of a case id.</summary>
  int CaseIndex(string id) => Solution.Cases.FindIndex(c => c.Id == id);

  /// <summary>The contours of a result over the mesh — every shell's, or one shell's when the ask
  /// names one. An envelope gives each node its min and max; a case or combination gives one value
  /// per node. The reinforcement quantities are read from the design.</summary>
  public static JsonObject Contours(IQueryContext q, JsonObject a)
  {
    var run = For(q);
    // The reinforcement is read from the design.
    run._designOf = () => DesignRun.Of(q);
    return run.Contours(new Ask((string)a["case"]!, (string)a["combination"]!, (string)a["envelope"]!, ShellId: (string)a["shellId"]!),
      (string)a["quantity"]!);
  }

  public JsonObject Contours(Ask ask, string quantity)
  {
    // The reinforcement is always read over the uls envelope.
    var reinforcement = quantity != null && DesignQuantities.Contains(quantity);
    // Reinforcement ignores the asked case and combination and always selects the uls envelope,
    // but keeps the shell narrowing of the original ask.
    var designAsk = reinforcement ? ask with { Case = null, Combination = null, Envelope = "uls" } : ask;
    var sel = Select(designAsk);
    if (quantity == null || !(ShellQuantities.Contains(quantity) || reinforcement))
      throw new CommandException("Say the quantity: one of " + string.Join(", ", ShellQuantities.Concat(DesignQuantities)) + ".");
    var problem = Problem.Problem;
    var design = reinforcement
      ? (_designOf ?? throw new CommandException("The reinforcement is asked through analysis.contours."))()
      : null;
    var o = new JsonObject { ["kind"] = sel.Kind, ["key"] = sel.Key, ["quantity"] = quantity,
      ["unit"] = reinforcement ? "cm²/m" : ShellUnit(quantity) };
    // With no shells the reply still carries kind, key, quantity and unit, with an empty surface
    // list and zero bounds.
    if (problem.Shells.Count == 0)
    {
      o["surfaces"] = new JsonArray();
      o["min"] = 0;
      o["max"] = 0;
      return o;
    }
    var keys = Keys();
    var kindex = new Dictionary<(string surface, int node), int>();
    for (var k = 0; k < keys.Length; k++) kindex[keys[k]] = k;
    // The nodal sets of the selection; the reinforcement reads its values from the design instead.
    var sets = reinforcement
      ? []
      : SetsNodal(sel);
    // Only a non-reinforcement envelope writes per-node min and max; otherwise a single "values"
    // array is written from max, which equals min when there is one set or one design value.
    var nodal = sel.Kind == "envelope" && !reinforcement;
    // The quantity "w" is rounded to 9 places, every other to 4.
    var precision = quantity == "w" ? 9 : 4;
    double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
    var surfaces = new JsonArray();
    // Shells with no group fall under the empty key, so they are found only through a surface of
    // that id.
    var byGroup = problem.Shells.Select((s, k) => (s, k)).GroupBy(x => x.s.Group ?? "")
      .ToDictionary(g => g.Key, g => g.Select(x => x.s).ToList());
    foreach (var surface in SurfacesFor(ask.ShellId))
    {
      var p = Problem.Surfaces[surface];
      // A surface with no shells in its group is left out of the list.
      if (!byGroup.TryGetValue(surface, out var shells)) continue;
      // With a design, only the surfaces it covers are listed.
      if (design != null && design.Surfaces.All(x => x.Group != surface)) continue;
      var local = new Dictionary<int, int>();
      var positions = new JsonArray();
      var faces = new JsonArray();
      var nodes = new List<int>();
      foreach (var sh in shells)
      {
        // The first time a node is met it gets the next local index and its position is appended,
        // so positions hold three rounded coordinates per distinct node, in order of first use.
        var face = sh.Nodes.Select(n =>
        {
          if (local.TryGetValue(n, out var i)) return i;
          local[n] = nodes.Count;
          nodes.Add(n);
          var v = problem.Nodes[n];
          positions.Add(R(v.X, 4)); positions.Add(R(v.Y, 4)); positions.Add(R(v.Z, 4));
          return nodes.Count - 1;
        }).ToArray();
        foreach (var f in face) faces.Add(f);
        // A triangle repeats its third node so every face takes four indices; a reader can step
        // through faces in fixed strides of four.
        if (face.Length == 3) faces.Add(face[2]);
      }
      var min = new double[nodes.Count];
      var max = new double[nodes.Count];
      for (var i = 0; i < nodes.Count; i++)
      {
        // Every node of a listed shell must have a key under its surface, or this lookup throws.
        var k = kindex[(surface, nodes[i])];
        // The reinforcement is the design's layer value at the node, zero where it has none.
        List<double> vs = design == null
          ? [.. sets.Select(s => Value(quantity, s.Item1[k], s.Item2[k]))]
          : [design.LayerAt(surface, nodes[i], quantity) ?? 0];
        min[i] = vs.Min();
        max[i] = vs.Max();
        lo = Math.Min(lo, min[i]);
        hi = Math.Max(hi, max[i]);
      }
      var g = new JsonObject { ["id"] = surface, ["sourceId"] = p.SourceId, ["name"] = p.Name,
        ["kind"] = p.Kind, ["normal"] = V3(p.Normal, 6), ["thickness"] = shells[0].Thickness,
        ["positions"] = positions, ["faces"] = faces };
      if (nodal) { g["min"] = Arr(min, precision); g["max"] = Arr(max, precision); }
      else g["values"] = Arr(max, precision);
      surfaces.Add(g);
    }
    // When no node was visited, lo and hi stay infinite and the bounds fall back to 0, the same as
    // with no shells at all.
    o["min"] = double.IsFinite(lo) ? R(lo, precision) : 0;
    o["max"] = double.IsFinite(hi) ? R(hi, precision) : 0;
    o["surfaces"] = surfaces;
    return o;
  }

  /// <summary>What a result is asked of: a case, a combination or an envelope, optionally narrowed
  /// to one element or one shell.</summary>
  public sealed record Ask(string Case, string Combination, string Envelope, string ElementId = null, string ShellId = null);

  /// <summary>The sets and the states behind them, and the duration and seismic tag each state
  /// was read under.</summary>
  sealed partial record DesignSets(List<(string Set, string Name, List<(int Case, double Factor)> Terms)> Sets,
    List<State> States, List<string> Durations, List<bool> Seismic)
  {
  }

  /// <summary>A case's result on a selection: the displacements, the reactions, the elements'
  /// results, the seismic responses, and a sign.</summary>
  sealed class State
  {
    public required double[] U;
    public required Dictionary<int, double[]> Reactions;
    public required ElementResult[] Elements;
    public Spectral Seismic;
    public double Sign;
  }

  /// <summary>The results of a seismic run, each computed once per node, support and member
  /// station.</summary>
  sealed class Spectral
  {
    readonly Dictionary<int, double[]> _nodes = new();
    readonly Dictionary<int, double[]> _reactions = new();
    readonly Dictionary<(int, double), double[]> _sections = new();
    readonly Dictionary<(int, double), double[]> _deflections = new();

    public Spectral(SeismicRun run)
    {
      Run = run;
    }

    public SeismicRun Run { get; }

    /// <summary>
    /// Each node's result is computed once and then served from the cache; the dictionaries here
    /// are not locked.
    /// </summary>
    public double[] Node(int n) => _nodes.TryGetValue(n, out var v) ? v : _nodes[n] = Run.NodeAt(n);

    public double[] Reaction(int n) => _reactions.TryGetValue(n, out var v) ? v : _reactions[n] = Run.ReactionAt(n);

    /// <summary>The seismic results at a station of a member: section forces and local
    /// deflections (<see cref="SeismicRun.SectionAt"/>, <see cref="SeismicRun.DeflectionAt"/>).</summary>
    public double[] Section(int m, double x) =>
      _sections.TryGetValue((m, x), out var v) ? v : _sections[(m, x)] = Run.SectionAt(m, x);

    public double[] Deflection(int m, double x) =>
      _deflections.TryGetValue((m, x), out var v) ? v : _deflections[(m, x)] = Run.DeflectionAt(m, x);
  }
}
