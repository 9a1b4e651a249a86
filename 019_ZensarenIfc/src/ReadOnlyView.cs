using System.Collections.ObjectModel;

namespace Zensaren.Ifc;

/// <summary>A read-only list over a list the caller hands over.</summary>
internal sealed class ReadOnlyView<T>(List<T> items) : ReadOnlyCollection<T>(items);

/// <summary>A read-only list over an array the caller hands over.</summary>
internal sealed class ReadOnlyArray<T>(T[] items) : ReadOnlyCollection<T>(items);
