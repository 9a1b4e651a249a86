using System.Globalization;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform.Analysis;

namespace Zensaren.Analysis.Solver;

/// <summary>
/// The whole structure and its loads, translated once: the FrameProblem (bars,
/// joints, supports), the shells, and the actions, case by case.
/// </summary>
public sealed partial class StructuralProblem
{
    /// <summary>
    /// Stitching reaches, one per direction: in the plan of a slab's face;
    /// along its depth; vertically; along a facade.
    /// </summary>
    public const double PlanReach = 0.30;
    public const double DepthReach = 1.0;
    public const double AboveReach = 0.30;
    public const double FacadeReach = 0.75;

    private const string StructuralMasonry = "Zensaren_Masonry values";

    /// <summary>A face whose normal rises less than this is vertical.</summary>
    private const double FaceReach = 1e-6;

    public required FrameProblem Problem { get; init; }
    public required AnalyticalModel Model { get; init; }
    public required List<AFrame> Frames { get; init; }
    public required Dictionary<ANode, int> NodeIndex { get; init; }
    public required List<RefusedBar> Refused { get; init; }
    public required List<MappedCase> Cases { get; init; }
    public required List<string> Notes { get; init; }
    public required Dictionary<AFrame, EndReleases> Releases { get; init; }

    // ------------------------------------------------------------------
    // Notes
    // ------------------------------------------------------------------

    /// <summary>Why a bar is refused for its material's missing E: the
    /// material's name, where to add E, and what its sources left out.</summary>
    internal static string NoE(StructuralMaterial? mat, string id)
    {
        string name = mat?.Name ?? id;
        List<string> data = mat?.Sources.Where(s => s.EndsWith("left out", StringComparison.Ordinal)).ToList() ?? [];
        return $"its material „{name}” has no E (Young's modulus): add Young's modulus E (MPa) to „{name}” in "
             + "Manage → Materials → Data, or name its class in the material's name (C25/30, S355, C24)"
             + (data.Count > 0 ? "; " + string.Join("; ", data) : "");
    }

    // ------------------------------------------------------------------
    // Building
    // ------------------------------------------------------------------

    /// <summary>Translate the loads report into a whole problem.</summary>
    public static StructuralProblem Build(IModelView m, LoadsReport rep)
    {
        AnalyticalModel model = rep.Model;
        List<string> notes = [.. model.Notes];

        AnalysisSettings settings = AnalysisSettings.Of(m);
        FrameProblem problem = new();
        Dictionary<ANode, int> nodes = [];
        Dictionary<string, StructuralMaterial> materials = [];
        // A material by the id an element names, made once per id.
        StructuralMaterial? MatOf(string? id) => id is null ? null
            : materials.TryGetValue(id, out var hit) ? hit : materials[id] = StructuralMaterials.Of(m, StructuralMaterials.EntityOf(m, id));

        // Nodes: the analytical model's restraints, plus the translations
        // held at every node of the slabs' shells.
        Dictionary<AShell, StructuralMaterial> shellOf = ShellsTaken(model, settings, MatOf, notes);
        HashSet<ANode> shellNodes = model.Shells
            .Where(s => s.Source.Kind == "slab")
            .SelectMany(s => s.Nodes)
            .ToHashSet();
        foreach (ANode node in model.Nodes)
        {
            // Only a six-entry restraint array counts; any other length is treated as no
            // restraint.
            bool[]? restraints = node.Restraints is { Length: 6 } r ? [.. r] : null;
            if (shellNodes.Contains(node))
            {
                // A slab's shell nodes hold their three translations; rotations stay free unless
                // the model restrains them. The restraints array is copied first so the model's
                // node is never changed.
                restraints ??= new bool[6];
                restraints[0] = restraints[1] = restraints[2] = true;
            }

            nodes[node] = problem.AddNode(node.At, node.Id, restraints);
        }

        Dictionary<AFrame, EndReleases> releases = FrameReleases.Of(model, m);
        LoadsReport.Densities densities = new(m);

        List<RefusedBar> refused = [];
        List<AFrame> carried = [];
        HashSet<string> timber = [];
        HashSet<string> noPoisson = [];
        Dictionary<string, (double E, double Nu)> guessed = [];
        List<(int Element, double KNPerM)> selfWeight = [];
        HashSet<ANode> slabNodes = model.Shells
            .Where(s => shellOf.Keys.Contains(s) && s.Source.Kind == "slab")
            .SelectMany(s => s.Nodes)
            .ToHashSet();

        int tBeams = 0;
        int offsets = 0;
        HashSet<string> guessedA = [];
        string? by = null;
        foreach (AFrame frame in model.Frames)
        {
            SectionProps? sec = SectionProperties.Of(frame.Source.Section.Shape);
            if (sec is null || !(sec.Area > 0))
            {
                refused.Add(new(frame, $"its section „{frame.Source.Section.Name}” gives no properties"));
                continue;
            }

            StructuralMaterial? mat = MatOf(frame.Source.MaterialId);
            StructuralMaterial? bar = mat?.ForBars();
            MaterialValue? E = bar?.E;
            if (E is null)
            {
                refused.Add(new(frame, frame.Source.MaterialId is null
                    ? "its type names no material"
                    : NoE(bar, frame.Source.MaterialId)));
                continue;
            }
            // E came from the bar view but not the material itself, so the bars of this material
            // get an indicative value, reported once per material name.
            if (mat!.E is null)
            {
                guessed[bar!.Name] = (E.Value, bar.Poisson!.Value);
            }

            // The shear modulus routine reports through by how G was found; by carries across
            // bars, so it is read right after each call.
            double G = StructuralMaterials.ShearModulus(bar!, E.Value, ref by);
            if (by == "timber")
            {
                timber.Add(bar.Name);
            }
            else if (by == "assumed")
            {
                noPoisson.Add(bar.Name);
            }

            Vec3 axis = (frame.J.At + frame.OffJ) - (frame.I.At + frame.OffI);
            Vec3 local1 = axis.Normalized();
            double roll = frame.RotationDeg;
            // A section with a principal angle turns the roll by it: against
            // it as drawn, with it where the member is mirrored.
            if (sec is not null && sec.Geometric is not null && Math.Abs(sec.PrincipalDeg) > 1e-9)
            {
                // The principal angle turns the roll against it as drawn and with it when
                // mirrored; the sum is normalized back into the model's angle range.
                roll = AnalyticalModel.Normalize(roll + (frame.Source.Mirrored ? sec.PrincipalDeg : -sec.PrincipalDeg));
            }

            Vec3 start = AnalyticalModel.Reference(local1);
            double angle = roll * Math.PI / 180;
            // Local 2 is the reference direction rotated by the roll about the bar's axis
            // (Rodrigues' formula without the axial term, which is zero because the reference is
            // perpendicular to the axis). For a 90° roll it becomes local1 × start.
            Vec3 local2 = (start * Math.Cos(angle) + Vec3.Cross(local1, start) * Math.Sin(angle)).Normalized();
            Vec3 rigid = AnalyticalModel.CentroidOffset(frame, sec);
            if (rigid.Length > 1e-9)
            {
                offsets++;
            }
            // Zero shear areas mean shear deformation is left out for this bar (Euler–Bernoulli),
            // as the note below says.
            double aSapY = 0, aSapZ = 0;
            if (sec.Av2 is { } av2 && sec.Av3 is { } av3)
            {
                aSapY = av2;
                aSapZ = av3;
            }
            else
            {
                guessedA.Add(frame.Source.Section.Name);
            }

            releases.TryGetValue(frame, out EndReleases? band);
            // A bar whose releases leave it unstable is refused with the reason the releases give.
            if (band?.Unstable is { } why)
            {
                refused.Add(new(frame, why));
                continue;
            }

            // A bar offset vertically with both ends on the nodes of a slab
            // analysed as a shell: its own axis lies below by rigid arms, so
            // the slab and the beam work as a T.
            Vec3 OwnZ = Math.Abs(frame.OffsetZ) > 1e-9 &&
                slabNodes.Contains(frame.I) && slabNodes.Contains(frame.J)
                ? new Vec3(0, 0, frame.OffsetZ)
                : Vec3.Zero;
            if (OwnZ.Length > 0)
            {
                tBeams++;
            }

            // E and G are divided by 1000 when passed to the element, so the element takes them in
            // units a thousand times larger than the material's.
            FrameElement fe = new()
            {
                Id = frame.Id,
                Name = frame.Source.Name,
                SourceId = frame.Source.SourceId,
                I = nodes[frame.I],
                J = nodes[frame.J],
                OffI = frame.OffI + rigid + OwnZ,
                OffJ = frame.OffJ + rigid + OwnZ,
                Local2 = local2,
                E = E.Value / 1000,
                G = G / 1000,
                A = sec.Area,
                I22 = sec.I22,
                I33 = sec.I33,
                Jt = sec.J,
                As2 = aSapY,
                As3 = aSapZ,
                ReleaseI = band?.I ?? new bool[6],
                ReleaseJ = band?.J ?? new bool[6],
                Material = bar!.Kind,
                Only = OneWay.Of(m.Get(frame.Source.SourceId)),
            };
            problem.Elements.Add(fe);
            carried.Add(frame);
            // Its own weight, counted on its bar where this model has a
            // density for the material.
            if (densities.Of(frame.Source.MaterialId) is { } den)
            {
                // The index is the element just added, so self weight follows the element order.
                // Density × 9.80665 × area / 1000 gives kN/m: 2500 kg/m³ on 0.09 m² gives about
                // 2.21 kN/m.
                selfWeight.Add((problem.Elements.Count - 1, den * 9.80665 * sec.Area / 1000));
            }
        }

        // Up to eight refusals are named in the note; more are marked with an ellipsis.
        if (refused.Count > 0)
        {
            notes.Add($"{refused.Count} bar{(refused.Count == 1 ? " is" : "s are")} refused, the analysis "
                    + "does not start: " + string.Join("; ",
                        refused.Take(8).Select(r => r.Frame.Source.Name + ": " + r.Reason))
                    + (refused.Count > 8 ? "…" : "") + ".");
        }
        foreach ((string name, (double E, double Nu)) in guessed)
        {
            notes.Add($"Bars of „{name}” (no class named): indicative Ecm of C25/30 = "
                    + $"{(E / 1e9).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} GPa, "
                    + $"ν = {Nu.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}; "
                    + $"name its class or give its fck in Manage → Materials → Data.");
        }
        if (timber.Count > 0)
        {
            notes.Add($"Timber ({string.Join(", ", timber)}): G = E0,mean / 16, as EN 338's tables give it "
                    + "(no Poisson ratio for an orthotropic material).");
        }

        if (tBeams > 0)
        {
            notes.Add($"{tBeams} beam piece{(tBeams == 1 ? "" : "s")} under a slab analysed as a shell: "
                    + $"on the slab's nodes, {(tBeams == 1 ? "its" : "their")} own axis below by rigid arms "
                    + "(the slab and the beam work as a T).");
        }
        if (offsets > 0)
        {
            notes.Add($"{offsets} bar{(offsets == 1 ? "" : "s")} of an unsymmetric section (a T, a channel, "
                    + $"an angle): {(offsets == 1 ? "its" : "their")} axis through the centroid, joined to "
                    + $"the box centre's nodes by rigid arms.");
        }
        if (guessedA.Count > 0)
        {
            notes.Add("No shear area for " + string.Join(", ", guessedA.Take(6))
                + (guessedA.Count > 6 ? "…" : "") + ": Euler–Bernoulli there (shear deformation left out).");
        }
        if (noPoisson.Count > 0)
        {
            notes.Add("No Poisson ratio for " + string.Join(", ", noPoisson) + ": ν = 0.3 assumed for G.");
        }

        StructuralProblem built = new()
        {
            Problem = problem,
            Model = model,
            Frames = carried,
            NodeIndex = nodes,
            Refused = refused,
            Cases = [],
            Notes = notes,
            Releases = releases,
            Axial = FrameReleases.AxialMembers(model, m),
            Settings = settings,
        };
        if (built.Axial.Count > 0)
        {
            notes.Add($"{built.Axial.Count} rod{(built.Axial.Count == 1 ? " or tie works" : "s or ties work")} "
                    + $"axially: pinned at {(built.Axial.Count == 1 ? "its" : "their")} own ends, "
                    + $"{(built.Axial.Count == 1 ? "its" : "their")} weight carried to them (no bending under it); "
                    + $"analysisAxial on an element changes it.");
        }
        // Members and PieceMap start index for index with Problem.Elements; the later splitting
        // relies on this order.
        built.Members.AddRange(problem.Elements);
        // Every bar starts as one unbroken piece, its ends where its frame ends.
        for (int i = 0; i < problem.Elements.Count; i++)
        {
            // NaN marks a piece whose end is its frame's own end, not a point along it.
            built.PieceMap.Add([new MemberPiece(i, 0, double.NaN)]);
        }

        // With any refusal the problem is returned before shells, loads and splits, so Cases stays
        // empty.
        if (refused.Count > 0)
        {
            return built;   // a refused run goes no further
        }

        // The shells, then the loads of each case.
        built.MeshShells(shellOf, MatOf);
        built.MapLoads(m, rep, densities, selfWeight);

        // Members meeting anywhere become pieces joined at the node they have
        // in common — a beam carrying a column, a beam under a wall, a joist
        // resting on a header.
        built.SplitBars();

        // The real supports — walls, columns, the ground — as springs.
        built.SupportSprings(m);

        // The sheet's own supports.
        built.Sheet(m);
        return built;
    }

    // ------------------------------------------------------------------
    // How each case's loads are mapped, kind by kind:
    //   planar → Planar, where it has at least three points.
    //   curve  → Curve, where it has at least two points.
    //   point  → PointLoad.
    //   and in the self-weight case the bars', the floors' and the walls'
    //   own weight.
    // ------------------------------------------------------------------
    private void MapLoads(IModelView m, LoadsReport rep, LoadsReport.Densities densities,
        List<(int Element, double KNPerM)> selfWeight)
    {
        FrameProblem FrameProblem = Problem;
        // A node at a bar's end or a held node carries.
        _carrying = new bool[FrameProblem.Nodes.Count];
        for (int i = 0; i < FrameProblem.Elements.Count; i++)
        {
            _carrying[FrameProblem.Elements[i].I] = true;
            _carrying[FrameProblem.Elements[i].J] = true;
        }
        for (int n = 0; n < FrameProblem.Nodes.Count; n++)
        {
            if (FrameProblem.Held[n] is not null)
            {
                _carrying[n] = true;
            }
        }
        for (int i = 0; i < FrameProblem.Elements.Count; i++)
        {
            // Columns are kept out of the node-pair lookup, and the first bar between two nodes
            // wins, so a slab side finds a beam lying along it.
            if (!_barOn.ContainsKey(Key(FrameProblem.Elements[i].I, FrameProblem.Elements[i].J))
                && !Frames[i].Source.Kind.Equals("column"))
            {
                _barOn[Key(FrameProblem.Elements[i].I, FrameProblem.Elements[i].J)] = i;
            }
        }
        _pieces = Model.Shells.Where(s => s.Source.Kind == "slab").Select(MakePiece).OfType<Piece>().ToList();

        // The roofs the model frames.
        _roofs = FramedRoofs();

        List<StructuralActionData> actions = AnalysisModule.Actions(m, rep);

        LoadCase? self = rep.SelfWeightCase;
        foreach (LoadCase c in rep.Cases)
        {
            // A case counts as snow by its action source or by its category.
            MappedCase mapped = new(new(c.Id)) { Snow = c.ActionSource == "SNOW_S" || c.Category == "snow" };
            Cases.Add(mapped);

            // The frames' own weight: all the self-weight case has.
            if (c.Id == self?.Id)
            {
                Vec3 gravity = new(0, 0, -1);
                Dictionary<string, double> axial = [];
                foreach ((int element, double load) in selfWeight)
                {
                    AFrame frame = Frames[element];
                    Vec3 span = frame.J.At + frame.OffJ - (frame.I.At + frame.OffI);
                    double length = span.Length;
                    // A rod or a tie carries its weight at its own ends:
                    // here the weight over the whole bar, dropped as two
                    // nodal loads at the ends of its run — nothing bends.
                    if (Axial.Contains(frame.Source.SourceId))
                    {
                        // Axial members are summed by source id, so a rod cut into several pieces
                        // gets its whole weight, load × length per piece, once.
                        axial[frame.Source.SourceId] = axial.GetValueOrDefault(frame.Source.SourceId) + load * length;
                        continue;
                    }
                    mapped.Loads.Span.Add((element, SpanLoad.Uniform(0, length, gravity * load)));
                }
                foreach ((string id, double weight) in axial)
                {
                    // Half of the weight at the first piece's start, half at
                    // the last piece's end.
                    List<AFrame> bars = [.. Frames
                        .Where(f => f.Source.SourceId == id)
                        .OrderBy(f => f.Piece)];
                    mapped.Loads.AddNodal(NodeIndex[bars[0].I], gravity * (weight / 2));
                    mapped.Loads.AddNodal(NodeIndex[bars[^1].J], gravity * (weight / 2));
                }

                // A floor's own weight: on its meshed faces, or else as a
                // pressure over its plan.
                foreach (Piece piece in _pieces!)
                {
                    if (densities.Of(piece.Shell.Source.MaterialId) is not { } dens)
                    {
                        continue;
                    }

                    // Thickness × density × g / 1000 gives kN/m²: 0.2 m of 2500 kg/m³ gives about
                    // 4.90 kN/m².
                    double gis = (piece.Shell.Source.Thickness * dens) * 9.80665 / 1000;
                    if (piece.Faces is { } faces)
                    {
                        foreach (MeshedFace mesh in faces)
                        {
                            mapped.Loads.Surface.Add((mesh.Shell, gravity * gis));
                        }
                        continue;
                    }

                    // A leaning face weighs more per square metre of its plan
                    // than per square metre of its own face.
                    double tilt = Math.Abs(piece.Normal.Z) > 1e-9 ? 1 / Math.Abs(piece.Normal.Z) : 1;
                    AreaOnPiece(mapped, piece, [piece.Plan], gravity * (gis * tilt), piece.Shell.Source.SourceId);
                }
                foreach (AShell wall in Model.Shells.Where(s => s.Source.Kind == "wall"))
                {
                    if (densities.Of(wall.Source.MaterialId) is not { } dens)
                    {
                        continue;
                    }

                    double gw = (wall.Source.Thickness * dens) * 9.80665 / 1000;
                    if (_faces.TryGetValue(wall, out List<MeshedFace>? myFaces))
                    {
                        foreach (MeshedFace mesh in myFaces)
                        {
                            mapped.Loads.Surface.Add((mesh.Shell, gravity * gw));
                        }
                        continue;
                    }

                    // Without meshed faces, the wall's weight goes to the
                    // case's own wall weight.
                    mapped.WallsOwn += wall.Nodes.Select(n => n.At).ToList().NewellNormal().Length * gw;
                }
            }

            // Only the planar, curve and point kinds with enough points are mapped; any other
            // action is passed over silently.
            foreach (StructuralActionData a in actions.Where(a => a.CaseId == c.Id))
            {
                // A derived action is booked to its source, or to itself when it has none.
                string source = a.Derived ? a.SourceId ?? a.Id : a.Id;
                switch (a.Kind)
                {
                    case "planar" when a.Points.Count >= 3:
                        {
                            Planar(mapped, a, source);
                            break;
                        }
                    case "curve" when a.Points.Count >= 2:
                        {
                            Curve(mapped, a, source);
                            break;
                        }
                    case "point":
                        {
                            PointLoad(mapped, a, source);
                            break;
                        }
                }
            }
        }
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);

    private Piece? MakePiece(AShell shell)
    {
        List<int> ring = [.. shell.Nodes.Select(n => NodeIndex[n])];
        List<Vec3> corners = [.. shell.Nodes.Select(n => n.At)];
        Vec3 normal = corners.NewellNormal();
        if (normal.Length < 1e-12)
        {
            return null;
        }

        Vec3 unit = normal.Normalized();
        // A face whose normal has almost no vertical part gives no piece.
        if (Math.Abs(unit.Z) < FaceReach)
        {
            return null;    // walls carry their faces by other surfaces
        }

        normal = normal.Normalized();

        List<Vec2> plan = [.. corners.Select(q => q.Xy)];
        // The plan is turned counter-clockwise, and the ring and corners are reversed with it so
        // all three keep the same order.
        if (Polygon2.SignedArea(plan) < 0)
        {
            plan.Reverse();
            ring.Reverse();
            corners.Reverse();
        }

        double area = Polygon2.SignedArea(plan);
        if (area < 1e-9)
        {
            return null;
        }

        // Its outline, corner to corner: a corner is where the outline turns
        // or doubles back. Each side lists the nodes along it and the bar
        // between each two, and is supported where a bar, two held nodes or
        // two shell nodes lie along it.
        int count = plan.Count;
        List<int> corn = [];
        for (int i = 0; i < count; i++)
        {
            Vec2 prev = plan[(i + count - 1) % count], cur = plan[i], next = plan[(i + 1) % count];
            Vec2 din = (cur - prev).Normalized(), dout = (next - cur).Normalized();
            // A point is a corner where the direction turns by more than a small cross product or
            // doubles back. Collinear in-between nodes stay on their side's node list.
            if (Math.Abs(Vec2.Cross(din, dout)) > 1e-4 || Vec2.Dot(din, dout) < 0)
            {
                corn.Add(i);
            }
        }

        // Fewer than three corners leaves no area to load, so there is no piece.
        if (corn.Count < 3)
        {
            return null;
        }

        List<Side> sides = [];
        for (int k = 0; k < corn.Count; k++)
        {
            int from = corn[k], to = corn[(k + 1) % corn.Count];
            Vec2 a = plan[from], b = plan[to];
            double length = (b - a).Length;
            Vec2 dir = (b - a).Normalized();

            List<(int Node, double T)> nodes = [];
            for (int i = from; ; i = (i + 1) % count)
            {
                // T is each node's distance along the side from its start corner, clamped to the
                // side's length.
                nodes.Add((ring[i], Math.Clamp(Vec2.Dot(plan[i] - a, dir), 0, length)));
                if (i == to)
                {
                    break;
                }
            }

            List<int> bars = [];
            bool supported = false;
            for (int i = 0; i + 1 < nodes.Count; i++)
            {
                bool has = _barOn.TryGetValue(Key(nodes[i].Node, nodes[i + 1].Node), out int bar);
                // -1 marks a stretch between two nodes with no bar on it.
                bars.Add(has ? bar : -1);
                if (has || (Problem.Held[nodes[i].Node] is not null && Problem.Held[nodes[i + 1].Node] is not null)
                    || (_shellNodes.Contains(nodes[i].Node) && _shellNodes.Contains(nodes[i + 1].Node)))
                {
                    supported = true;
                }
            }

            sides.Add(new() { Owner = null, A = a, Dir = dir, Length = length, Nodes = nodes, Bars = bars, Supported = supported });
        }

        Piece piece = new()
        {
            Shell = shell,
            Ring = ring,
            Plan = [.. corn.Select(i => plan[i])],
            Corners = [.. corn.Select(i => ring[i])],
            Normal = normal,
            Origin = corners[0],
            Area = Polygon2.SignedArea([.. corn.Select(i => plan[i])]),
            Sides = sides,
            Faces = _faces.TryGetValue(shell, out List<MeshedFace>? mine) ? mine : null,
        };
        foreach (Side side in sides)
        {
            // Sides are created before the piece, so their owner is set afterwards.
            side.Owner = piece;
        }

        return piece;
    }
}
