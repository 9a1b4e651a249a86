using Zensaren.Model;

namespace Zensaren.Architecture;

/// <summary>Short sequential names for the objects that get one.</summary>
static class Numbering {
  /// <summary>One past the largest number used after the last letter in a batch of names.</summary>
  public static int Next(IEnumerable<Entity> entities) =>
    1 + (entities.Select(e => Trailing(e.Name)).DefaultIfEmpty(0).Max());

  /// <summary>The number at the end of a name, or 0.</summary>
  static int Trailing(string name) {
    int i = name.Length;
    while (i > 0 && char.IsAsciiDigit(name[i - 1])) i--;
    // Only the trailing ASCII digits count, so "W12" gives 12. A digit run too long for int yields
    // 0.
    return i < name.Length && int.TryParse(name.AsSpan(i), out int n) ? n : 0;
  }
}
