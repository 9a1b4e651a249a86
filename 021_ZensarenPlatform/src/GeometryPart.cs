using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>A part of a structure: its name and colour, the solid it is made of (or a render mesh with the solid
/// built on demand), an optional unit solid repeated at a list of instance positions, and the attributes, measures
/// and group a file carries for it.</summary>
public sealed record GeometryPart
{
    public GeometryPart(string Name, string Color, Solid Solid, string Material = null, string Key = null,
        Solid Unit = null, IReadOnlyList<PartInstance> Instances = null)
    {
        // No render mesh or builder is set, so every query reads this solid directly.
        this.Name = Name; this.Color = Color; this._solid = Solid; this.Material = Material;
        this.Key = Key; this.Unit = Unit; this.Instances = Instances;
    }

    /// <summary>A part held as its render mesh. The solid is built by <c>solid</c> the first time something asks
    /// for it, under a lock, so concurrent readers share one result.</summary>
    public GeometryPart(string Name, string Color, (double[] V, int[] I) mesh, Func<Solid> solid,
        string Material = null, string Key = null) { this.Name = Name; this.Color = Color; Mesh = mesh; _make = solid; this.Material = Material; this.Key = Key; }

    /// <summary>The part's solid: the one it was built with, or the one the deferred builder makes on first access.
    /// Setting it drops any render mesh, deferred builder and pieces.</summary>
    public Solid Solid
    {
        get
        {
            if (_solid != null) return _solid; // committed by a constructor or the init setter, or built by an earlier access
            // Double-checked: the unlocked read above skips the lock once built, and ??= inside
            // the lock makes a racing second reader reuse the first result rather than call the
            // builder twice. A part made by the first constructor with a null solid has no
            // builder, so locking on null throws here.
            lock (_make) return _solid ??= _make();
        }
        // Committing a solid clears the builder, mesh and pieces so Bounds, FaceCount and
        // Tessellate read the new solid instead of the stale render mesh.
        init { _solid = value; _make = null; Mesh = null; _pieces = null; }
    }
    Solid _solid;
    Func<Solid> _make;
    IReadOnlyList<PartPiece> _pieces;
    /// <summary>The structure's separable pieces, where a source gave them.</summary>
    public IReadOnlyList<PartPiece> Pieces { get => _pieces; init => _pieces = value; }

    /// <summary>Whether a solid is committed or still deferred — a consumer that can take the render mesh as it stands
    /// asks first and pays for the solid only where it isn't there.</summary>
    public bool HasSolid => _solid != null;
    public string Name { get; init; }
    /// <summary>The part's colour as the file gave it. Consumers parse it.</summary>
    public string Color { get; init; }
    /// <summary>The substance the structure is made of, as the file named it.</summary>
    public string Material { get; init; }
    /// <summary>The part's key in its file.</summary>
    public string Key { get; init; }
    /// <summary>The unit solid repeated at the positions in <see cref="Instances"/>.</summary>
    public Zensaren.Geometry.Solid Unit { get; init; }
    /// <summary>The positions the unit repeats at; null where the part is one instance.</summary>
    public IReadOnlyList<PartInstance> Instances { get; init; }

    /// <summary>The render mesh a loader handed in, positions and triangle indices; null where the part was built
    /// from a solid.</summary>
    public (double[] V, int[] I)? Mesh { get; private init; }
    /// <summary>
    /// Name and value pairs from the file, kept in file order.
    /// </summary>
    public IReadOnlyList<(string, string)> Properties { get; init; }
    public string PropertySet { get; init; }
    public IReadOnlyList<PartMeasure> Measures { get; init; }
    public IReadOnlyList<QuantitySet> Quantities { get; init; }
    public PartGroup Group { get; init; }
    public string TypeId { get; init; }
    public bool CutInPlan { get; init; }
    /// <summary>
    /// Flags carried as the file gave them; this type does not read them.
    /// </summary>
    public bool LodKeepsEdges { get; init; }

    /// <summary>The part's axis-aligned bounds: read from the render mesh where one is held, otherwise the solid's
    /// exact corners.</summary>
    public (Zensaren.Geometry.Vec3 Min, Zensaren.Geometry.Vec3 Max)? Bounds()
    {
        // The held mesh is preferred even when a solid exists, so a deferred solid is never built
        // just to answer bounds.
        if (Mesh is {} m) return Zensaren.Geometry.MeshShading.Bounds(m.V);
        return Zensaren.Geometry.Measure.Bounds(Solid); // straight-faced: exact corners
    }

    /// <summary>The face count: the render mesh's triangles where one is held, otherwise the solid's faces.</summary>
    public int FaceCount => (Mesh is {} m) ? m.I.Length / 3 : Solid.Faces.Length;

    /// <summary>
    /// Triangles for drawing: the held mesh where there is one, otherwise the solid tessellated.
    /// </summary>
    public TriMesh Tessellate()
    {
        if (Mesh is {} m)
        {
            // a held render mesh is smoothed rather than tessellating the solid
            return MeshShading.Smooth(m.V, m.I, 30, 500_000);
        }
        // Forces the deferred solid to be built if it isn't yet.
        return Tessellator.Tessellate(Solid, 20);
    }
}
