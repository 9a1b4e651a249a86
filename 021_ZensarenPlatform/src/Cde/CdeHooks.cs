namespace Zensaren.Platform.Cde;

/// <summary>
/// Extension points for the CDE check: extra rules, and a transform of the naming conventions.
/// </summary>
public static class CdeHooks
{
  /// <summary>Adjusts the conventions a change set is checked against.</summary>
  public static Func<CdeNaming, CdeNaming>? Naming { get; set; }

  /// <summary>
  /// Shared process-wide list; rules added here apply to every check.
  /// </summary>
  public static List<ICdeRule> Rules { get; } = [];
}
