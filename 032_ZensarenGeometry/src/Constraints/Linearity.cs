namespace Zensaren.Geometry.Constraints;

/// <summary>
/// Collects residual rows and their sparse Jacobian entries,
/// each row tagged with the item that wrote it.
/// </summary>
internal sealed class RowWriter
{
  /// <summary>
  /// Item is stamped onto every row written after it is set, until it is set again.
  /// </summary>
  public int Item;
  public int Rows => Residual.Count;

  public void Clear()
  {
    Residual.Clear();
    RowStart.Clear();
    Cols.Clear();
    Vals.Clear();
    RowItem.Clear();
  }

  /// <summary>
  /// Starts a new row; D calls after this go into it.
  /// </summary>
  public void Row(double residual)
  {
    RowStart.Add(Cols.Count);
    Residual.Add(residual);
    RowItem.Add(Item);
  }

  /// <summary>
  /// Entries are added, since a residual may cite one parameter twice (<c>x - x</c> on a line
  /// whose ends coincide). Parameters without a column are skipped. Values that come out as 0
  /// stay.
  /// </summary>
  public void D(int param, double value)
  {
    if (!Derivatives) return;
    // ColOf must cover every parameter; a negative entry marks one with no column.
    int c = ColOf[param];
    if (c < 0) return;
    var from = RowStart[RowStart.Count - 1];
    // The search covers only the current row, so the same column in another row stays separate.
    for (int e = from; e < Cols.Count; e++)
      if (Cols[e] == c)
      {
        Vals[e] += value;
        return;
      }

    Cols.Add(c);
    Vals.Add(value);
  }

  public int[] ColOf = Array.Empty<int>();
  public bool Derivatives = true;

  public readonly System.Collections.Generic.List<double> Residual = new();
  public readonly System.Collections.Generic.List<int> RowStart = new();
  public readonly System.Collections.Generic.List<int> Cols = new();
  public readonly System.Collections.Generic.List<double> Vals = new();
  public readonly System.Collections.Generic.List<int> RowItem = new();

  /// <summary>
  /// The last row runs to the end of Cols, since no later RowStart marks its end.
  /// </summary>
  public int RowEnd(int row) => row + 1 < RowStart.Count ? RowStart[row + 1] : Cols.Count;
}

/// <summary>
/// A weighted sum of up to three points, evaluated as a
/// 2D vector and differentiated into a <see cref="RowWriter"/>.
/// </summary>
internal readonly struct V
{
  private readonly int p0;
  private readonly double c0;
  private readonly int p1;
  private readonly double c1;
  private readonly int p2;
  private readonly double c2;

  /// <summary>
  /// An index of -1 leaves that term out; p0 is always used.
  /// </summary>
  public V(int p0, double c0, int p1 = -1, double c1 = 0, int p2 = -1, double c2 = 0)
  { this.p0 = p0; this.c0 = c0; this.p1 = p1; this.c1 = c1; this.p2 = p2; this.c2 = c2; }

  public static V Diff(int to, int from) => new(to, 1, from, -1, -1, 0);

  /// <summary>
  /// q holds x and y of point p at 2p and 2p+1.
  /// </summary>
  public (double X, double Y) Eval(double[] q)
  {
    double u = c0 * q[2 * p0], v = c0 * q[2 * p0 + 1];
    if (p1 >= 0) { u += c1 * q[2 * p1]; v += c1 * q[2 * p1 + 1]; }
    if (p2 >= 0) { u += c2 * q[2 * p2]; v += c2 * q[2 * p2 + 1]; }
    return (u, v);
  }

  /// <summary>
  /// (gx, gy) is the gradient with respect to the vector; each point gets it scaled by its weight.
  /// </summary>
  public void Emit(RowWriter w, double gx, double gy)
  {
    w.D(2 * p0, c0 * gx); w.D(2 * p0 + 1, c0 * gy);
    if (p1 >= 0) { w.D(2 * p1, c1 * gx); w.D(2 * p1 + 1, c1 * gy); }
    if (p2 >= 0) { w.D(2 * p2, c2 * gx); w.D(2 * p2 + 1, c2 * gy); }
  }
}
