namespace Zensaren.Platform.Cde;

/// <summary>A rule built from its id, label and a function over the check context.</summary>
internal sealed class Rule(
  string id, string label, bool blocking, Func<CdeCheckContext, IEnumerable<CdeFinding>> run)
  : ICdeRule
{
  /// <summary>
  /// Stores the constructor values; Run just invokes the supplied function, so its findings are
  /// exactly what that function yields.
  /// </summary>
  public string Id { get; } = id;
  public string Label { get; } = label;
  public bool Blocking { get; } = blocking;
  public IEnumerable<CdeFinding> Run(CdeCheckContext c) => run(c);
}
