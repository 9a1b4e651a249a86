using System.Collections.ObjectModel;

namespace Zensaren.Steel;

/// <summary>A read-only list over an array.</summary>
internal sealed class ReadOnlyArray<T>(T[] items) : ReadOnlyCollection<T>(items);
