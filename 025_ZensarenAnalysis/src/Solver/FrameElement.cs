using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

public sealed partial class FrameElement
{
    public required string Id { get; init; }
    public int I { get; init; }
    public int J { get; init; }
    public Vec3 OffI { get; init; }            // offset of the element end from its node
    public Vec3 OffJ { get; init; }
    public Vec3 Local2 { get; init; }          // the section's local-2 axis, as a direction
    public double E { get; init; }             // elastic modulus
    public double G { get; init; }             // shear modulus
    public double A { get; init; }             // area
    public double I22 { get; init; }           // moment of inertia about local 2
    public double I33 { get; init; }           // moment of inertia about local 3
    public double Jt { get; init; }            // torsional constant
    public double As2 { get; init; }           // shear area along local 2
    public double As3 { get; init; }           // shear area along local 3
    public bool[] ReleaseI { get; init; } = new bool[6];   // which DOFs are released at end i (local system)
    public bool[] ReleaseJ { get; init; } = new bool[6];
    public string? Name { get; init; }
    public string? SourceId { get; init; }
    public string? Material { get; init; }     // the material's name
    public string? Only { get; init; }
    public string? Member { get; init; }
    public double Axial { get; init; }         // the axial force behind the geometric stiffness added to K
    public bool Inactive { get; init; }        // switched off: K is all zeros

    /// <summary>
    /// Row-major n×n inverse of the released-DOF block, where n is the number of releases; it is
    /// null when the element has no releases.
    /// </summary>
    private double[]? _kccInv;  // packed inverse of released-DOF block
    /// <summary>
    /// Set only for an element with releases; Slopes and Geometric read a null value as
    /// "unreleased" and skip the condensation.
    /// </summary>
    private double[]? _tc;      // condensing transform T_c
    /// <summary>
    /// Rebuild clears this so the next Global call recomputes it from the new T and K.
    /// </summary>
    private double[]? _global;  // T^T K T, cached

    /// <summary>
    /// Copies made by With share this array, so it is replaced wholesale on rebuild and never
    /// edited after it is handed out.
    /// </summary>
    public double[] T = [];   // 12x12 global-to-local transform
    /// <summary>
    /// Finish returns the elastic array itself when Axial is zero, so this may alias _kElastic and
    /// must not be written in place.
    /// </summary>
    public double[] K = [];   // 12x12 local stiffness, condensed, with the geometric part
    public double PhiY, PhiZ;

    // Populated once every node position is known.
    public Vec3 Pi, Pj, Ex, Ey, Ez;
    public double L;

    /// <summary>
    /// Positions the last build used, compared bit for bit so Prepare can skip an unchanged
    /// rebuild.
    /// </summary>
    private Vec3 _atI;  // node positions of the last build
    private Vec3 _atJ;

    // Prepare rewrites T and K in place, and elements are shared by cases solved in
    // parallel, so building, copying and caching all happen under this lock.
    private readonly object _prepare = new();

    // a copy of this element with both moduli scaled by k
    public FrameElement Scaled(double k) => new()
    {
        Id = Id, I = I, J = J, OffI = OffI, OffJ = OffJ, Local2 = Local2,
        E = E * k, G = G * k, A = A, I22 = I22, I33 = I33, Jt = Jt, As2 = As2, As3 = As3,
        ReleaseI = ReleaseI, ReleaseJ = ReleaseJ, Name = Name, SourceId = SourceId,
        Material = Material, Only = Only, Member = Member
    };

    // a copy under another axial force, or switched off; a prepared element hands
    // over its geometry and elastic stiffness, and K is rebuilt from them
    public FrameElement With(double axial, bool inactive)
    {
        // Scaled leaves Axial and Inactive at their defaults, but this copy carries them
        // explicitly because they decide how K is finished.
        var e = new FrameElement
        {
            Id = Id, I = I, J = J, OffI = OffI, OffJ = OffJ, Local2 = Local2,
            E = E, G = G, A = A, I22 = I22, I33 = I33, Jt = Jt, As2 = As2, As3 = As3,
            ReleaseI = ReleaseI, ReleaseJ = ReleaseJ, Name = Name, SourceId = SourceId,
            Material = Material, Only = Only, Member = Member, Axial = axial, Inactive = inactive
        };

        // the prepared part is copied under the lock, so a concurrent Prepare
        // can't hand over a half-rewritten T and K
        lock (_prepare)
        {
            // An unprepared source has no geometry to hand over, and the copy is left to build its
            // own in Prepare.
            if (!_prepared)
            {
                return e;
            }

            e.Pi = Pi; e.Pj = Pj; e.Ex = Ex; e.Ey = Ey; e.Ez = Ez; e.L = L;
            // The arrays are shared by reference, not copied; this is sound only while a rebuild
            // replaces them rather than writing into them.
            e.PhiY = PhiY; e.PhiZ = PhiZ; e.T = T; e._k0 = _k0; e._released = _released;
            e._kccInv = _kccInv; e._tc = _tc; e._kElastic = _kElastic;
            e._atI = _atI; e._atJ = _atJ;
        }
        // K is finished outside the lock from the copy's own Axial and Inactive, while the elastic
        // part stays shared.
        e.K = e.Finish(e._kElastic);
        e._prepared = true;  // this copy is whole the moment it's handed out
        return e;
    }

    private double[] _k0 = [];          // unreleased local stiffness
    private int[] _released = [];       // released local DOF indices, ascending
    private double[] _kElastic = [];    // condensed elastic local stiffness
    private bool _prepared;

    public bool HasReleases => _released.Length > 0;

    /// <summary>
    /// Both the transform and the stiffness are read under the lock, so a cached product never
    /// mixes an old T with a new K.
    /// </summary>
    internal double[] Global()
    {
        lock (_prepare)
        {
            return _global ??= GlobalStiffness();
        }
    }

    // bitwise equality of two positions: a rebuild is skipped only when the
    // nodes haven't moved at all
    internal static bool Same(Vec3 a, Vec3 b)
        => BitConverter.DoubleToInt64Bits(a.X) == BitConverter.DoubleToInt64Bits(b.X)
        && BitConverter.DoubleToInt64Bits(a.Y) == BitConverter.DoubleToInt64Bits(b.Y)
        && BitConverter.DoubleToInt64Bits(a.Z) == BitConverter.DoubleToInt64Bits(b.Z);

    public void Prepare(IReadOnlyList<Vec3> nodes)
    {
        // The node positions are read before taking the lock, and later compared against those of
        // the last build.
        var pi = nodes[I];
        var pj = nodes[J];
        lock (_prepare)
        {
            if (_prepared && Same(pi, _atI) && Same(pj, _atJ))
            {
                return;  // nothing moved; rebuild only on change
            }

            // The flag is cleared before the rebuild so that, if Build throws on a singular
            // release block, the element is not left marked prepared with half-built state.
            _prepared = false;
            Build(pi, pj);
            _atI = pi;
            _atJ = pj;
            _prepared = true;
        }
    }

    private void Build(Vec3 nodeI, Vec3 nodeJ)
    {
        Pi = nodeI + OffI;
        Pj = nodeJ + OffJ;
        var span = Pj - Pi;
        // Coincident end points give L = 0 and then a non-finite Ex; nothing here guards against
        // that.
        L = span.Length;
        Ex = span * (1.0 / L);

        // local 2 is the section's stated axis; the rest completes the frame.
        var y = Local2 - Ex * Vec3.Dot(Local2, Ex);
        Ey = y.Normalized();
        Ez = Vec3.Cross(Ex, Ey);

        BuildTransform();
        BuildStiffness();
        _global = null;  // K changed; the shared product is stale
    }

    // T takes global end displacements to local ones: each of the four 3x3 diagonal
    // blocks holds the rows Ex, Ey, Ez, and a rigid end offset adds lam·skew(off)
    // to the block coupling that end's rotations into its translations.
    private void BuildTransform()
    {
        T = new double[144];
        var lam = new[] { Ex.X, Ex.Y, Ex.Z, Ey.X, Ey.Y, Ey.Z, Ez.X, Ez.Y, Ez.Z };

        for (var block = 0; block < 4; block++)
        {
            for (var row = 0; row < 3; row++)
            {
                for (var col = 0; col < 3; col++)
                {
                    T[(block * 3 + row) * 12 + block * 3 + col] = lam[row * 3 + col];
                }
            }
        }

        // End i's rotations (global columns 3 to 5) feed its translations (local rows 0 to 2); end
        // j uses rows 6 to 8 and columns 9 to 11.
        ArmRows(0, OffI, lam);
        ArmRows(1, OffJ, lam);
    }

    private void ArmRows(int end, Vec3 off, double[] lam)
    {
        // A zero offset keeps the coupling block empty, so the skew product is not computed.
        if (off.Length < 1e-12)
        {
            return;
        }

        // This is skew(off) for the cross product, so translation at the node plus the rotation
        // crossed with the arm gives the motion at the offset end.
        Span<double> arm =
        [
            0.0, off.Z, -off.Y,
            -off.Z, 0.0, off.X,
            off.Y, -off.X, 0.0
        ];

        var r = end * 6;
        var c = end * 6 + 3;

        for (var row = 0; row < 3; row++)
        {
            for (var col = 0; col < 3; col++)
            {
                var sum = 0.0;
                for (var k = 0; k < 3; k++)
                {
                    sum += lam[row * 3 + k] * arm[k * 3 + col];
                }

                T[(r + row) * 12 + c + col] = sum;
            }
        }
    }

    // Shear-deformable beam stiffness in local axes; end releases are then condensed
    // out statically, K = Kpp - Kpc Kcc^-1 Kcp, with the released rows and columns zeroed.
    private void BuildStiffness()
    {
        // _k0 keeps the unreleased matrix because Condensing and Condense both need its Kpc
        // columns afterwards.
        var k = _k0 = new double[144];  // full unreleased stiffness

        void Add(int r, int c, double v)
        {
            k[r * 12 + c] += v;
            if (r != c)
            {
                k[c * 12 + r] += v;
            }
        }

        var l = L;
        var l2 = l * l;
        var l3 = l2 * l;

        // axial and torsion - uncoupled
        void Axial(int r1, int r2, double w)
        {
            Add(r1, r1, w);
            Add(r2, r2, w);
            Add(r1, r2, -w);
        }

        Axial(0, 6, E * A / l);
        Axial(3, 9, G * Jt / l);

        // Bending about z.
        var wy = PhiY = As2 > 0 && G > 0 ? 12 * E * I33 / (G * As2 * l2) : 0;

        void BendZ(int a, int b, int c, int d, double w)
        {
            Add(a, a, 12 * w);
            Add(a, b, 6 * l * w);
            Add(a, c, -12 * w);
            Add(a, d, 6 * l * w);
            Add(b, b, (4 + wy) * l2 * w);
            Add(b, c, -6 * l * w);
            Add(b, d, (2 - wy) * l2 * w);
            Add(c, c, 12 * w);
            Add(c, d, -6 * l * w);
            Add(d, d, (4 + wy) * l2 * w);
        }

        // Translation v rows 1 and 7 pair with rotation θz rows 5 and 11. Dividing by (1+φ)
        // softens the whole block, e.g. φ = 0.2 scales it by 1/1.2.
        BendZ(1, 5, 7, 11, E * I33 / (l3 * (1 + wy)));

        // Bending about y: the same block with the translation-rotation couplings negated.
        var wz = PhiZ = As3 > 0 && G > 0 ? 12 * E * I22 / (G * As3 * l2) : 0;

        void BendY(int a, int b, int c, int d, double w)
        {
            Add(a, a, 12 * w);
            Add(a, b, -6 * l * w);
            Add(a, c, -12 * w);
            Add(a, d, -6 * l * w);
            Add(b, b, (4 + wz) * l2 * w);
            Add(b, c, 6 * l * w);
            Add(b, d, (2 - wz) * l2 * w);
            Add(c, c, 12 * w);
            Add(c, d, 6 * l * w);
            Add(d, d, (4 + wz) * l2 * w);
        }

        // Translation w rows 2 and 8 pair with rotation θy rows 4 and 10, whose positive sense
        // bends the member the opposite way.
        BendY(2, 4, 8, 10, E * I22 / (l3 * (1 + wz)));

        // The indices are in ascending order, with end j's flags shifted by 6 to its local DOFs 6
        // to 11, and _kccInv rows follow this same order.
        _released = [..
            Enumerable.Range(0, 6).Where(i => ReleaseI[i]),
            ..Enumerable.Range(0, 6).Where(i => ReleaseJ[i]).Select(i => i + 6)];

        var kElastic = (double[])k.Clone();
        _tc = null;
        if (_released.Length == 0)
        {
            _kccInv = null;
            _kElastic = kElastic;
            K = Finish(kElastic);
            return;
        }

        var n = _released.Length;
        var kcc = new double[n * n];
        for (var a = 0; a < n; a++)
        {
            for (var b = 0; b < n; b++)
            {
                kcc[a * n + b] = k[_released[a] * 12 + _released[b]];
            }
        }

        // This throws when the releases leave the block singular, for example when every
        // rotational DOF is released about one axis.
        _kccInv = Dense.Inverse(kcc, n);

        for (var row = 0; row < 12; row++)
        {
            for (var col = 0; col < 12; col++)
            {
                var sum = 0.0;
                for (var u = 0; u < n; u++)
                {
                    var kpc = k[row * 12 + _released[u]];
                    // Rows with no coupling to the released DOF are skipped, which does not change
                    // the result.
                    if (kpc != 0)
                    {
                        for (var v = 0; v < n; v++)
                        {
                            sum += kpc * _kccInv[u * n + v] * k[_released[v] * 12 + col];
                        }
                    }
                }

                kElastic[row * 12 + col] = k[row * 12 + col] - sum;
            }
        }

        // Released DOFs carry no stiffness of their own after condensation. Zeroing them keeps
        // their rows empty rather than leaving round-off there.
        foreach (var z in _released)
        {
            for (var i = 0; i < 12; i++)
            {
                kElastic[z * 12 + i] = 0;
                kElastic[i * 12 + z] = 0;
            }
        }

        _kElastic = kElastic;
        _tc = Condensing();
        K = Finish(kElastic);
    }

    private double[] Finish(double[] elastic)
    {
        // A switched-off element contributes a fresh zero matrix, not a shared one.
        if (Inactive)
        {
            return new double[144];
        }
        // The elastic array is returned as-is, so K then aliases _kElastic.
        if (Axial == 0)
        {
            return elastic;
        }

        var k = new double[144];
        Span<double> g = stackalloc double[144];
        Geometric(Axial, g);
        for (var i = 0; i < 144; i++)
        {
            k[i] = elastic[i] + g[i];
        }

        return k;
    }

    // T_c: a free DOF passes through, a released one follows -Kcc^-1 Kcp.
    private double[] Condensing()
    {
        // Row c of T_c maps the free local displacements to all twelve, e.g. the released rotation
        // at i equals -Kcc⁻¹Kcp times the free ones.
        var n = _released.Length;
        var isR = new bool[12];
        foreach (var r in _released)
            isR[r] = true;
        var tc = new double[144];
        for (var c = 0; c < 12; c++)
            if (!isR[c])
                tc[c * 12 + c] = 1;
        for (var ci = 0; ci < n; ci++)
            for (var c = 0; c < 12; c++)
            {
                if (isR[c])
                    continue;
                var sum = 0.0;
                for (var rj = 0; rj < n; rj++)
                    sum -= _kccInv![ci * n + rj] * _k0[_released[rj] * 12 + c];
                tc[_released[ci] * 12 + c] = sum;
            }
        return tc;
    }

    // the geometric stiffness under axial force n, condensed through T_c when
    // the element has releases
    public double[] Geometric(double n)
    {
        var g = new double[144];
        Geometric(n, g);
        return g;
    }

    internal void Geometric(double n, Span<double> o)
    {
        // an unreleased element writes straight into o
        var scratch = _kccInv is null ? o : stackalloc double[144];
        // Clearing first matters, because AddSymmetric accumulates rather than assigns.
        scratch.Clear();

        // With no force or no length, o is cleared even when the scratch area is separate from it.
        if (n == 0 || L <= 0)
        {
            o.Clear();
            return;
        }

        var l = L;
        var f = n / l;

        // Each term is N/L times the standard consistent geometric coefficients 6/5, L/10, 2L²/15
        // and L²/30; a tensile (positive) n stiffens the member.
        var five6 = f * 6 / 5;
        var five10 = f * l / 10;
        var two15 = f * 2 * l * l / 15;
        var fifteen30 = f * l * l / 30;

        // bending about z
        AddSymmetric(scratch, 1, 1, five6);
        AddSymmetric(scratch, 1, 5, five10);
        AddSymmetric(scratch, 1, 7, -five6);
        AddSymmetric(scratch, 1, 11, five10);
        AddSymmetric(scratch, 5, 5, two15);
        AddSymmetric(scratch, 5, 7, -five10);
        AddSymmetric(scratch, 5, 11, -fifteen30);
        AddSymmetric(scratch, 7, 7, five6);
        AddSymmetric(scratch, 7, 11, -five10);
        AddSymmetric(scratch, 11, 11, two15);

        // and about y, where the rotation runs the other way
        AddSymmetric(scratch, 2, 2, five6);
        AddSymmetric(scratch, 2, 4, -five10);
        AddSymmetric(scratch, 2, 8, -five6);
        AddSymmetric(scratch, 2, 10, -five10);
        AddSymmetric(scratch, 4, 4, two15);
        AddSymmetric(scratch, 4, 8, five10);
        AddSymmetric(scratch, 4, 10, -fifteen30);
        AddSymmetric(scratch, 8, 8, five6);
        AddSymmetric(scratch, 8, 10, five10);
        AddSymmetric(scratch, 10, 10, two15);

        if (_kccInv is null)
        {
            return;
        }

        var tc = _tc;

        Span<double> h = stackalloc double[144];
        // This forms T_cᵀ·Kg·T_c, the same congruence that released the elastic part, so the two
        // condensed parts stay consistent.
        Dense.Mul(scratch, tc, h, 12);
        Dense.MulTransposedA(tc, h, o, 12);
    }

    internal static void AddSymmetric(Span<double> g, int r, int c, double v)
    {
        g[r * 12 + c] += v;
        if (r != c)
        {
            g[c * 12 + r] += v;
        }
    }

    public (double ThetaI, double ThetaJ) Slopes(ReadOnlySpan<double> nodes12)
    {
        var l = L;
        if (l <= 0)
        {
            return (0, 0);
        }

        Span<double> local = stackalloc double[12];
        ToLocal(nodes12, local);

        // This is the quadratic form ½uᵀKg u per unit N for one bending plane, where s flips the
        // coupling sign for the y plane.
        double Form(double h, double ta, double i, double tb, double s)
        {
            return (1.2 * (h - i) * (h - i) + s * l / 5 * (h - i) * (ta + tb) + 2 * l * l / 15 * (ta * ta + tb * tb) - l * l / 15 * ta * tb) / l;
        }

        // the local displacements, condensed through T_c when the element has releases
        Span<double> cond = stackalloc double[12];
        if (_tc is { } tc)
        {
            for (var i = 0; i < 12; i++)
            {
                var sum = 0.0;
                for (var j = 0; j < 12; j++)
                    sum += tc[i * 12 + j] * local[j];
                cond[i] = sum;
            }
        }
        else
            local.CopyTo(cond);
        // The first value is for bending about z, from v and θz; the second is for bending about
        // y, from w and θy.
        return (Form(cond[1], cond[5], cond[7], cond[11], 1), Form(cond[2], cond[4], cond[8], cond[10], -1));
    }

    public double[] GeometricGlobal(double n)
    {
        var kg = Geometric(n);
        var tg = new double[144];
        Dense.Mul(kg, T, tg, 12);
        var result = new double[144];
        Dense.MulTransposedA(T, tg, result, 12);
        return result;
    }

    public LocalLoad ToLocal(SpanLoad s) =>
        new(s.A, s.B,
            Vec3.Dot(s.Qa, Ex), Vec3.Dot(s.Qa, Ey), Vec3.Dot(s.Qa, Ez),
            Vec3.Dot(s.Qb, Ex), Vec3.Dot(s.Qb, Ey), Vec3.Dot(s.Qb, Ez),
            s.Point);

    // fixed-end forces equivalent to the loads: point loads directly, loads
    // along a stretch of the span by three-point Gauss quadrature
    public double[] Equivalent(IEnumerable<LocalLoad> loads)
    {
        var p = new double[12];

        foreach (var load in loads)
        {
            if (load.Point)
            {
                // A point load at A is applied in full, with weight 1, and A is not clipped to the
                // span.
                AddPointEquivalent(load.A, load.Xa, load.Ya, load.Za, 1.0, p);
                continue;
            }

            // A distributed load is clipped to [0, L]; a stretch shorter than 1e-12 after clipping
            // adds nothing.
            var a = Math.Max(0, load.A);
            var b = Math.Min(L, load.B);
            if (b - a < 1e-12)
                continue;
            var mid = (a + b) / 2;
            var half = (b - a) / 2;

            foreach (var (s, w) in Gauss3)
            {
                // The three Gauss points map onto [a, b], and each is weighted by w·half, e.g. a =
                // 0 and b = 4 put points at 2 ± 2·√0.6.
                var x = mid + half * s;
                var (fxAtX, fyAtX, fzAtX) = load.At(x);
                AddPointEquivalent(x, fxAtX, fyAtX, fzAtX, w * half, p);
            }
        }

        return p;
    }

    internal static readonly (double S, double W)[] Gauss3 =
    [
        (-Math.Sqrt(0.6), 5.0 / 9.0),
        (0.0, 8.0 / 9.0),
        (Math.Sqrt(0.6), 5.0 / 9.0)
    ];

    // shape functions of a shear-deformable beam at s = x/L: the end translations
    // and rotations a unit transverse force at s is shared out to
    internal static (double N1, double N2, double N3, double N4) Shape(double s, double l, double phi)
    {
        // With φ = 0, g = 1 and these reduce to the cubic Hermite functions, e.g. N1(0.5) = 0.5
        // and N2(0.5) = L/8.
        var g = 1 / (1 + phi);
        var s2 = s * s;
        var s3 = s2 * s;
        return (
            g * (1 - 3 * s2 + 2 * s3 + phi * (1 - s)),
            g * l * (s - 2 * s2 + s3 + phi / 2 * (s - s2)),
            g * (3 * s2 - 2 * s3 + phi * s),
            g * l * (-s2 + s3 - phi / 2 * (s - s2)));
    }

    // a point force at x, weighted by w, added to the fixed-end forces p
    private void AddPointEquivalent(double x, double fx, double fy, double fz, double w, double[] p)
    {
        // Axial force is shared linearly between the ends, e.g. s = 0.25 sends 75% to end i.
        var s = Math.Clamp(x / L, 0, 1);
        var r = 1 - s;
        var (y1, y2, y3, y4) = Shape(s, L, PhiY);
        var (z1, z2, z3, z4) = Shape(s, L, PhiZ);

        p[0] += w * fx * r;
        p[6] += w * fx * s;
        p[1] += w * fy * y1;
        p[5] += w * fy * y2;
        p[7] += w * fy * y3;
        p[11] += w * fy * y4;
        p[2] += w * fz * z1;
        // The y plane uses the same shape functions with the rotation terms negated, matching the
        // sign convention of BendY.
        p[4] -= w * fz * z2;
        p[8] += w * fz * z3;
        p[10] -= w * fz * z4;
    }

    /// <summary>
    /// The fixed-end forces get the same static condensation as K: p_p - Kpc·Kcc⁻¹·p_c, with the
    /// released entries set to zero.
    /// </summary>
    public double[] Condense(double[] p)
    {
        if (_kccInv is null)
        {
            // An element with no releases returns the caller's array itself, not a copy.
            return p;
        }

        var n = _released.Length;
        var result = (double[])p.Clone();
        var kccInvP = new double[n];

        for (var i = 0; i < n; i++)
        {
            for (var j = 0; j < n; j++)
            {
                kccInvP[i] += _kccInv[i * n + j] * p[_released[j]];
            }
        }

        for (var i = 0; i < 12; i++)
        {
            var sum = 0.0;
            for (var j = 0; j < n; j++)
            {
                sum += _k0[i * 12 + _released[j]] * kccInvP[j];
            }

            result[i] -= sum;
        }

        foreach (var r in _released)
        {
            result[r] = 0;
        }

        return result;
    }

    public void Recover(double[] uLocal, double[] pLocal) => Recover(uLocal.AsSpan(), pLocal);

    /// <summary>
    /// The released end displacements, recovered in place from the held ones and the span loads:
    /// u_c = Kcc⁻¹·(p_c − Kcp·u_p), so the released forces come out nought.
    /// </summary>
    internal void Recover(Span<double> uLocal, double[] pLocal)
    {
        if (_kccInv is null) return;
        var n = _released.Length;
        Span<double> rhs = stackalloc double[n];
        for (var i = 0; i < n; i++)
        {
            var c = _released[i];
            var sum = pLocal[c];
            for (var j = 0; j < 12; j++)
                if (Array.IndexOf(_released, j) < 0) sum -= _k0[c * 12 + j] * uLocal[j];
            rhs[i] = sum;
        }
        for (var i = 0; i < n; i++)
        {
            var u = 0.0;
            for (var j = 0; j < n; j++) u += _kccInv[i * n + j] * rhs[j];
            uLocal[_released[i]] = u;
        }
    }

    public double[] GlobalStiffness()
    {
        Span<double> tk = stackalloc double[12 * 12];
        Dense.Mul(K, T, tk, 12);
        var result = new double[12 * 12];
        Dense.MulTransposedA(T, tk, result, 12);
        return result;
    }

    public double[] ToNodes(double[] local)
    {
        var o = new double[12];
        ToNodes(local, o);
        return o;
    }

    internal void ToNodes(ReadOnlySpan<double> local, Span<double> o)
    {
        for (var i = 0; i < 12; i++)
        {
            var v = local[i];
            if (v != 0)
            {
                var row = T.AsSpan(i * 12, 12);
                for (var j = 0; j < 12; j++)
                {
                    o[j] += row[j] * v;
                }
            }
        }
    }

    public double[] ToLocal(double[] nodes12)
    {
        var o = new double[12];
        ToLocal(nodes12, o);
        return o;
    }

    internal void ToLocal(ReadOnlySpan<double> nodes12, Span<double> o)
    {
        for (var i = 0; i < 12; i++)
        {
            var row = T.AsSpan(i * 12, 12);
            var sum = 0.0;

            for (var j = 0; j < 12; j++)
            {
                sum += row[j] * nodes12[j];
            }

            o[i] = sum;
        }
    }

    public double[] EndForces(double[] uLocal, double[] pCondensed)
    {
        var p = new double[12];
        EndForces(uLocal, pCondensed, p);
        return p;
    }

    internal void EndForces(ReadOnlySpan<double> uLocal, ReadOnlySpan<double> pCondensed, Span<double> o)
    {
        // K u minus the condensed fixed-end forces
        for (var i = 0; i < 12; i++)
        {
            // This subtracts the condensed fixed-end forces, so pCondensed must come from
            // Condense, the same condensation as K.
            var sum = -pCondensed[i];

            for (var j = 0; j < 12; j++)
            {
                sum += K[i * 12 + j] * uLocal[j];
            }

            o[i] = sum;
        }
    }
}
