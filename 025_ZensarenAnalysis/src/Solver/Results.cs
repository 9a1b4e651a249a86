using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>A self-contained weight on the structure — every nodal force, every distributed load.</summary>
public sealed class CaseLoads(string id)
{
    public string Id { get; } = id;
    /// <summary>Nodal forces by node — summed when one node is given more than once.</summary>
    public Dictionary<int, Vec3> Nodal { get; } = new();
    public List<(int Element, SpanLoad Load)> Span { get; } = new();
    /// <summary>Moments applied directly at nodes — summed when one node is given more than once.</summary>
    public Dictionary<int, Vec3> Moments { get; } = new();
    /// <summary>
    /// Traction on the middle surface of a shell, by element. The nodal forces handed to
    /// the element are computed at solve time, not here, because that takes the model.
    /// </summary>
    public List<(int Element, Vec3 Traction)> Surface { get; } = new();

    /// <summary>
    /// A repeat node is added to the earlier value. Never adding a node gives no entry, not a zero.
    /// </summary>
    public void AddNodal(int node, Vec3 f) => Nodal[node] = Nodal.TryGetValue(node, out var c) ? c + f : f;
    public void AddMoment(int node, Vec3 m) => Moments[node] = Moments.TryGetValue(node, out var c) ? c + m : m;

    /// <summary>
    /// Total load applied — used to check equilibrium against the reactions. Includes the
    /// resultants of the distributed loads as well as the nodal forces.
    /// </summary>
    public Vec3 Sum => Nodal.Values.Aggregate(Vec3.Zero, (a, b) => a + b)
        + Span.Aggregate(Vec3.Zero, (a, s) => a + s.Load.Total);
}

#region The model and the problem

/// <summary>A structural analysis problem. Build it with AddNode and the lists below, then solve it.</summary>
public sealed class FrameProblem
{
    public List<Vec3> Nodes { get; } = [];
    public List<string> NodeIds { get; } = [];
    /// <summary>null = released; bool[6] entries true = held. X Y Z rotations, model coordinates.</summary>
    public List<bool[]?> Held { get; } = [];
    public List<FrameElement> Elements { get; } = [];
    public List<ShellElement> Shells { get; } = [];
    public List<CaseLoads> Cases { get; } = [];

    public List<Link> Links { get; } = [];

    /// <summary>Members that must be cast out in tension.</summary>
    public HashSet<int> Uplift { get; } = [];

    FrameLayouts? _layouts;
    /// <summary>
    /// What this model costs to number — its <see cref="FrameLayout"/>s — once some solve
    /// has needed them. Created on first need: a caller that builds a problem it will not
    /// solve pays nothing for it.
    /// </summary>
    public FrameLayouts Layouts
    {
        // This is created on the first read, and in a way that tolerates racing readers, so two
        // threads still end up sharing one instance.
        get => LazyInitializer.EnsureInitialized(ref _layouts);
        init => _layouts = value;
    }

    /// <summary>
    /// The three parallel lists grow together, so the returned index is valid for Nodes, NodeIds
    /// and Held alike.
    /// </summary>
    public int AddNode(Vec3 at, string id, bool[]? held = null)
    {
        Nodes.Add(at);
        NodeIds.Add(id);
        Held.Add(held);
        return Nodes.Count - 1;
    }
}

/// <summary>
/// An elastic link over one or more joints, or to ground. <see cref="K"/> holds its
/// stiffness matrix over the joints' degrees of freedom.
/// </summary>
public sealed record Link(int[] Nodes, double[] K, string Id)
{
    public bool Ground { get; init; }

    /// <summary>A six-way spring at one node, to ground.</summary>
    public static Link Spring(int node, double[] k, string id)
    {
        // A 36-entry matrix is cloned, so later changes to the caller's array do not reach the
        // link.
        if (k.Length == 36)
        {
            // A full 6 × 6 matrix is kept as given.
            return new Link([node], (double[]) k.Clone(), id) { Ground = true };
        }
        if (k.Length != 6)
        {
            throw new ArgumentException("A spring is six stiffnesses or a 6 × 6 matrix.");
        }
        // Six stiffnesses become the diagonal of a 6 × 6 matrix laid out row by row, with every
        // coupling term zero.
        var K = new double[36];
        for (int d = 0; d < 6; d++)
        {
            K[d * 6 + d] = k[d];
        }
        return new Link([node], K, id) { Ground = true };
    }
}
#endregion
