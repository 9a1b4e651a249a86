namespace Zensaren.PointClouds;

/// <summary>A batch of points, one array per attribute. A reader refills the same batch, so a
/// caller copies what it keeps before asking for the next one.</summary>
public sealed class PointBatch(int capacity)
{
    /// <summary>Positions in the source's own units.</summary>
    public readonly double[] X = new double[capacity], Y = new double[capacity], Z = new double[capacity];
    /// <summary>Colour as the source stores it, 8 or 16 bits a channel.</summary>
    public readonly ushort[] R = new ushort[capacity], G = new ushort[capacity], B = new ushort[capacity];
    public readonly ushort[] Intensity = new ushort[capacity];
    public readonly byte[] Class = new byte[capacity];
    public int Count;

    public bool Full => Count >= X.Length;

    public void Add(double x, double y, double z, ushort r, ushort g, ushort b, ushort intensity, byte cls)
    {
        int i = Count++;
        X[i] = x; Y[i] = y; Z[i] = z;
        R[i] = r; G[i] = g; B[i] = b;
        Intensity[i] = intensity;
        Class[i] = cls;
    }
}
