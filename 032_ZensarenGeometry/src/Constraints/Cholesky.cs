namespace Zensaren.Geometry.Constraints;

/// <summary>
/// Shared dense Cholesky arithmetic for the constraint solver,
/// skipping the leading zeros of each row.
/// </summary>
internal static class Cholesky
{
  /// <summary>
  /// Factor with dropping: a column whose pivot is at or below <paramref name="dropBelow"/>
  /// is not factored; its row of the factor is cleared and later rows skip it.
  /// </summary>
  /// <returns>
  /// The factor, the first nonzero column per row, and whether each column dropped.
  /// </returns>
  public static (double[] N, int[] First, bool[] Dropped) FactorDropping(double[] a, int n, double dropBelow)
  {
    // The factor is n×n row-major and lower-triangular; entries above the diagonal stay 0.
    var N = new double[n * n];
    var first = new int[n];
    var dropped = new bool[n];
    for (int j = 0; j < n; j++)
    {
      // f stops at j on an all-zero row, so the row starts at its own diagonal.
      int f = 0;
      while (f < j && a[j * n + f] == 0) f++;
      first[j] = f;
    }

    for (int j = 0; j < n; j++)
    {
      int f = first[j];
      int jn = j * n;
      for (int i = f; i <= j; i++)
      {
        // A dropped column has a cleared row, so dividing by its zero pivot is skipped and N[j][i]
        // stays 0.
        if (i < j && dropped[i]) continue;

        double s = a[jn + i];
        int in_ = i * n;
        // Before the later of the two starts one of the factors is zero, so those terms are
        // skipped.
        int m0 = Math.Max(f, first[i]);       // a row only operates from the later-started column's start
        for (int m = m0; m < i; m++) s -= N[jn + m] * N[in_ + m];
        if (i < j) N[jn + i] = s / N[in_ + i];
        else if (s > dropBelow) N[jn + j] = Math.Sqrt(s);
        else { dropped[j] = true; Array.Clear(N, jn, j + 1); }      // the column passes through, as if it were not there
      }
    }

    // First is read from a, not from the factor; the factor's rows start no earlier than a's.
    return (N, first, dropped);
  }

  /// <summary>
  /// Factor the lower-triangular <paramref name="a"/>, add <paramref name="shift"/> to its diagonal,
  /// and solve against <paramref name="b"/>. Returns null when the shifted matrix is not positive
  /// definite.
  /// </summary>
  public static double[] Solve(double[] a, int n, double[] b, double shift)
  {
    var L = new double[n * n];
    // Row fill-in never reaches left of a row's first nonzero in a, so this bound holds for L as
    // well.
    var first = new int[n];          // L[i][j] is zero before the index j recorded here
    for (int j = 0; j < n; j++)      // by symmetry the first nonzero of column j is the nonzero of row j
    {
      int f = 0;
      while (f < j && a[j * n + f] == 0) f++;
      first[j] = f;
    }

    for (int i = 0; i < n; i++)
    {
      int f = first[i];
      for (int j = f; j <= i; j++)
      {
        // The shift goes only on the diagonal; a shift of 0 is a plain Cholesky solve.
        double s = a[i * n + j] + (i == j ? shift : 0.0);
        int m0 = Math.Max(f, first[j]);   // terms before that vanish: one factor is zero there
        int in_ = i * n, jn = j * n;
        for (int m = m0; m < j; m++) s -= L[in_ + m] * L[jn + m];

        if (j < i) L[in_ + j] = s / L[jn + j];
        else if (!(s > 0)) return null;
        else L[in_ + i] = Math.Sqrt(s);
      }
    }

    // b is cloned, so the caller's right-hand side is never overwritten.
    var x = (double[])b.Clone();
    for (int i = 0; i < n; i++)          // from the first nonzero on: L[i][j0] != 0, L[i][k] = 0 for k < j0
    {
      double s = x[i];
      for (int j = first[i]; j < i; j++) s -= L[i * n + j] * x[j];
      x[i] = s / L[i * n + i];
    }
    // Back substitution with Lᵀ, done column-wise, because L is stored by rows.
    for (int i = n - 1; i >= 0; i--)
    {
      x[i] /= L[i * n + i];
      for (int j = first[i]; j < i; j++) x[j] -= L[i * n + j] * x[i];
    }
    return x;
  }
}
