using System.Text.Json.Nodes;
using static Zensaren.Analysis.Combinations;
using Zensaren.Analysis.Seismic;
using Zensaren.Geometry;
using Zensaren.Platform;

namespace Zensaren.Analysis.Solver;

public sealed partial class AnalysisRun
{
    /// <summary>La proyección de un modo de pandeo de una combinación, lista para renderizar: la forma de las
    /// barras como polilíneas (<c>polylines</c>, un punto por décimo de barra) y las chapas con sus nudos
    /// desplazados (<c>shells</c>). La amplitud del modo es <paramref name="scaleArg"/> o, sin él, un 15% de la
    /// diagonal de la caja que envuelve los elementos. Si hay análisis lineal y el no lineal de la combinación
    /// no es válido, el modo se proyecta sobre el sistema lineal; si no, sobre el del estado cargado.</summary>
    /// <returns>El JSON con la forma del modo: las polilíneas y las chapas.</returns>
    public JsonObject BucklingModeJson(string combination, int mode, double? scaleArg)
    {
        if (!Ok) throw new CommandException("The analysis did not run: analysis.run says why.");
        var combo = Combinations.FirstOrDefault(c => c.Key == combination) ?? throw new CommandException($"There is no static combination „{combination}”.");
        if (mode is < 1 or > 12) throw new CommandException("A buckling mode is 1 to 12.");

        // At least six modes are always asked for, even when a lower mode is wanted, and mode 12
        // is the highest accepted, so the count asked for stays between 6 and 12.
        var b = BucklingOf(combo, Math.Max(6, mode));
        if (!b.Ok) throw new CommandException(b.Message ?? "No buckling for that combination.");
        // The solver may return fewer modes than asked for. An empty Alpha means no bar is in
        // compression, which gets its own message.
        if (mode < 1 || mode > b.Alpha.Length) throw new CommandException(b.Alpha.Length == 0 ? $"No buckling under that combination: no bar is in compression." : $"There is no mode {mode}: 1 to {b.Alpha.Length}.");
        var u = b.Modes[mode - 1];

        var problem = Problem.Problem;
        // The linear system is used only when it exists and the nonlinear result for this
        // combination is not valid. Otherwise the system is rebuilt from the loaded states.
        CaseResult cur =
 _linear != null && !(NonlinearFor(combo) is { Ok: true })
            ? _linear.FromDisplacements("buckling", u)
            : FrameSystem.Build(NonlinearFor(combo)!.Result.States).Item1.FromDisplacements("buckling", u);
        var pts = Problem.Members.SelectMany(e => new[] { e.Pi, e.Pj }).Concat(problem.Shells.SelectMany(s => s.Nodes.Select(n => problem.Nodes[n]))).ToList();
        // The span is the diagonal of the bounding box around bar ends and shell nodes, with a
        // floor of 1.0, and it is 1.0 when there are no points. For example, a 20 × 10 × 0 box
        // gives a diagonal of about 22.36, so the default scale is about 3.35.
        var span = pts.Count == 0 ? 1.0 : Math.Max((new Vec3(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)) - new Vec3(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z))).Length, 1.0);
        var scale = scaleArg ?? 0.15 * span;

        var lines = new JsonArray();
        for (int bi = 0; bi < Problem.Members.Count; bi++)
        {
            var e = Problem.Members[bi];
            // la curva del modo en la barra: un punto por décimo de su longitud
            var pts2 = new JsonArray();
            for (int k = 0; k <= 10; k++)
            {
                var x = e.L * k / 10.0;
                var (dz, dy, du) = MemberDeflection(bi, cur.Elements, x);
                // The point on the undeformed axis at x, plus the mode deflection projected onto
                // the member's local axes and multiplied by the amplitude.
                pts2.Add(V3(e.Pi + e.Ex * x + (e.Ex * dz + e.Ey * dy + e.Ez * du) * scale, 4));
            }
            lines.Add(new JsonObject { ["frame"] = e.Id, ["sourceId"] = e.SourceId, ["base"] = new JsonArray(V3(e.Pi, 4), V3(e.Pj, 4)), ["points"] = pts2 });
        }

        var shells = new JsonArray();
        // Shells without a group all share the group "" and are drawn as one mesh.
        foreach (var g in problem.Shells.GroupBy(s => s.Group ?? ""))
        {
            var nodes = g.SelectMany(s => s.Nodes).Distinct().ToList();
            // Face indices refer to positions within this group's `nodes` list, not to global node
            // numbers.
            var local = nodes.Select((n, i) => (n, i)).ToDictionary(t => t.n, t => t.i); // nudo global → índice LOCAL
            // las esquinas en el orden de `nodes` (`positions`, `displaced`) y los quads en índices locales
            // (`faces`); un elemento que no es de 4 nudos repite su tercer nudo.
            shells.Add(new JsonObject
            {
                ["id"] = g.Key,
                ["sourceId"] = g.First().SourceId,
                ["positions"] = Arr(nodes.SelectMany(n => new[] { problem.Nodes[n].X, problem.Nodes[n].Y, problem.Nodes[n].Z }), 4),
                ["displaced"] = Arr(nodes.SelectMany(n => { var p = problem.Nodes[n] + new Vec3(u[n * 6], u[n * 6 + 1], u[n * 6 + 2]) * scale; return new[] { p.X, p.Y, p.Z }; }), 4),
                ["faces"] = new JsonArray(g.SelectMany(s => s.Count != 4 ? s.Nodes.Select(n => local[n]).Append(local[s.Nodes[2]]) : s.Nodes.Select(n => local[n])).Select(i => (JsonNode)i).ToArray())
            });
        }
        return new JsonObject { ["combination"] = combo.Key, ["name"] = combo.Name, ["mode"] = mode, ["alpha"] = R(b.Alpha[mode - 1], 6), ["class"] = ClassOf(Judged(b).Item1), ["scale"] = scale, ["max"] = 1, ["polylines"] = lines, ["shells"] = shells };
    }

    private static int ForceIndex(string q) => q switch { "nx" => 0, "ny" => 1, "nxy" => 2, "mx" => 3, "my" => 4, "mxy" => 5, "vx" => 6, "vy" => 7, _ => -1 };
    /// <summary>Unidad de salida por magnitud de esfuerzo de chapa.</summary>
    public static string ShellUnit(string q) => q == "w" ? "m" : q[0] == 'm' ? "kN·m/m" : "kN/m";
    // un VÉRTICE (superficie, nudo) y la chapa a la que pertenece: la clave con la que se recogen los esfuerzos
    private (string Surface, int Node)[] Keys()
    {
        // The result is cached after the first call. The same call also fills _bySurface, so
        // Keys() must run before _bySurface is read.
        if (_keys != null) return _keys;
        var list = new List<(string Surface, int Node)>(); var seen = new HashSet<(string, int)>();
        foreach (var s in Problem.Problem.Shells)
            foreach (var n in s.Nodes)
                if (seen.Add((s.Group ?? "", n))) list.Add((s.Group ?? "", n));
        _bySurface = list.Select((k, i) => (k.Surface, i)).GroupBy(x => x.Surface).ToDictionary(g => g.Key, g => g.Select(x => x.i).ToList());
        return _keys = list.ToArray();
    }
    // los ESFUERZOS EN LOS VÉRTICES de una hipótesis, recuperados una vez y guardados en caché
    private ShellForces[] CaseNodal(int ci)
    {
        // The cache is filled lazily and may be reached concurrently. Each load case is recovered
        // at most once.
        lock (_gate)
        {
            var keys = Keys();
            _perCase ??= new ShellForces[ResultCount][];
            if (_perCase[ci] is { } cached) return cached;
            var map = ShellSmoothing.Recovered(Problem.Problem, CaseAt(ci));
            var arr = new ShellForces[keys.Length];
            // A vertex that has no recovered value gets the default ShellForces.
            for (int k = 0; k < keys.Length; k++) arr[k] = map.TryGetValue(keys[k], out var c) ? c : default;
            return _perCase[ci] = arr;
        }
    }
    // los ESFUERZOS NODALES de una combinación de hipótesis: suma ponderada de los recogidos
    private (ShellForces[] Forces, double[] Disp) SetNodal(List<(int Factor, double Coefficient)> terms)
    {
        var keys = Keys(); var f = new ShellForces[keys.Length]; var dz = new double[keys.Length];
        foreach (var (factor, coefficient) in terms)
        {
            var nodal = CaseNodal(factor); var u = CaseAt(factor).U;
            for (int k = 0; k < keys.Length; k++)
            {
                f[k] += nodal[k] * coefficient;
                // The displacement reported is the component along the surface normal. A surface
                // that is not found falls back to the global Z axis.
                var n = Problem.Surfaces.TryGetValue(keys[k].Surface, out var s) ? s.Normal : Vec3.UnitZ;
                var i = keys[k].Node * 6; dz[k] += (u[i] * n.X + u[i + 1] * n.Y + u[i + 2] * n.Z) * coefficient;
            }
        }
        return (f, dz);
    }
    // los ESFUERZOS NODALES de cada juego de la selección; con sismo, los juegos con signo sísmico suman,
    // con ese signo, los esfuerzos nodales del sismo sobre los mismos vértices (<c>Keys</c>).
    private List<(ShellForces[] Forces, double[] Disp)> SetsNodal(Selection sel)
    {
        var sets = sel.Sets.Select(x => SetNodal(x.Terms)).ToList();
        var seismic = sel.Seismic;
        if (seismic == null) return sets;
        (ShellForces[] Forces, double[] Disp)? back = null;
        for (int i = 0; i < sets.Count; i++)
        {
            var sign = SeismicSign(sel.Sets[i].Set); if (sign == 0) continue;
            // The seismic nodal contribution is computed lazily, at most once per call, and only
            // if some set has a nonzero seismic sign.
            back ??= seismic.ShellNodal(Keys(), g => Problem.Surfaces.TryGetValue(g, out var s) ? s.Normal : Vec3.UnitZ);
            var (f, dz) = sets[i]; var (f2, dz2) = back.Value;
            var nf = new ShellForces[f.Length]; var nd = new double[dz.Length];
            // A set's entry in `sets` is replaced by new arrays that hold the set plus the seismic
            // contribution multiplied by the sign.
            for (int k = 0; k < f.Length; k++) { nf[k] = f[k] + f2[k] * sign; nd[k] = dz[k] + dz2[k] * sign; }
            sets[i] = (nf, nd);
        }
        return sets;
    }
    private static double Value(string q, ShellForces f, double w) => q == "w" ? w : f[ForceIndex(q)];
    // las CHAPAS A LISTAR: todas, o solo las de un ELEMENTO (su id, o el de su superficie = grupo)
    private IEnumerable<string> SurfacesFor(string? id)
    {
        // The order is by name, then by key, both compared ordinally, so the listing is
        // deterministic and independent of culture.
        var all = Problem.Surfaces.Keys.OrderBy(k => Problem.Surfaces[k].Name, StringComparer.Ordinal).ThenBy(k => k, StringComparer.Ordinal).ToList();
        if (id == null) return all;
        // An id matches either the surface key itself or the source id of the surface, so several
        // surfaces may be returned.
        var hit = all.Where(k => k == id || Problem.Surfaces[k].SourceId == id).ToList();
        if (hit.Count <= 0) throw new CommandException($"That element is not a shell of the analysis.");
        return hit;
    }
    // Los esfuerzos de chapa de cada hipótesis sobre sus vértices, generales o de UNA chapa.
    private (JsonArray Cases, List<(string Quantity, JsonNode Node)> Element) ShellResults(Selection sel, string? shellId)
    {
        var p = Problem.Problem; var keys = Keys(); var sets = SetsNodal(sel);
        bool envelope = sel.Kind == "envelope";
        var cases = new JsonArray(); var extreme = new Dictionary<string, ((string Surface, double Value, int Node) Max, (string Surface, double Value, int Node) Min)>();
        foreach (var g in SurfacesFor(shellId))
        {
            var n = Problem.Surfaces[g];
            // _bySurface is filled by the Keys() call above.
            var vertices = _bySurface![g];
            // UN JUEGO DE LEYENDA POR MAGNITUD con la ENVOLVENTE de las hipótesis
            var limits = new JsonObject();
            foreach (var q in ShellQuantities)
            {
                // The extremes are taken over every set and every vertex of this surface, which
                // makes this the envelope of the selection.
                double max = double.NegativeInfinity, min = double.PositiveInfinity; int at = -1, atMin = -1;
                foreach (var (forces, u0) in sets)
                    foreach (var vi in vertices)
                    {
                        var v = Value(q, forces[vi], u0[vi]);
                        if (v > max) { max = v; at = keys[vi].Node; }
                        if (v < min) { min = v; atMin = keys[vi].Node; }
                    }
                // The normal displacement w is rounded to 9 decimals and forces to 6.
                limits[q] = new JsonObject { ["max"] = R(max, q == "w" ? 9 : 6), ["atMax"] = V3(p.Nodes[at]), ["min"] = R(min, q == "w" ? 9 : 6), ["atMin"] = V3(p.Nodes[atMin]) };
                // This keeps the running extreme of each quantity across all listed surfaces,
                // together with the surface and the node where it occurs.
                var e = extreme.TryGetValue(q, out var cur) ? cur : ((g, double.NegativeInfinity, -1), (g, double.PositiveInfinity, -1));
                if (max > e.Item1.Item2) e.Item1 = (g, max, at);
                if (min < e.Item2.Item2) e.Item2 = (g, min, atMin);
                extreme[q] = e;
            }
            var c = new JsonObject { ["id"] = g, ["sourceId"] = n.SourceId, ["name"] = n.Name, ["kind"] = n.Kind, ["normal"] = V3(n.Normal), ["thickness"] = p.Shells.FirstOrDefault(s => s.Group == g)?.Thickness, ["extremes"] = limits };
            if (shellId != null)
            {
                c["nodes"] = new JsonArray(vertices.Select(k => V3(p.Nodes[keys[k].Node])).ToArray());
                var shellStates = sets.Select(set => set.Forces.Select((f0, k) => (k, f0)).Where(kv => keys[kv.k].Surface == g).ToDictionary(kv => keys[kv.k].Node, kv => kv.f0)).ToList();
                c["elements"] = new JsonArray(shellStates[0].Keys.Select(node => new JsonObject { ["id"] = node, ["x"] = p.Nodes[node].X, ["y"] = p.Nodes[node].Y, ["z"] = p.Nodes[node].Z, ["v"] = p.Shells.FirstOrDefault(s => s.Group == g)?.SourceId.Split('.').Last() }).ToArray());
            }
            cases.Add(c);
        }
        var element = new JsonObject();
        // A quantity whose extreme was never set keeps node -1 and is left out.
        foreach (var (q, ((sr, max, at), (srMin, min, atMin))) in extreme)
            if (at >= 0) element[q] = new JsonObject { ["max"] = new JsonObject { ["surface"] = sr, ["sourceId"] = Problem.Surfaces[sr].SourceId, ["value"] = R(max, 9), ["at"] = V3(p.Nodes[at]) }, ["min"] = new JsonObject { ["surface"] = srMin, ["sourceId"] = Problem.Surfaces[srMin].SourceId, ["value"] = R(min, 9), ["at"] = V3(p.Nodes[atMin]) } };
        return (cases, new() { ("shells", element) });
    }
}
