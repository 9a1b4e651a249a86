using Zensaren.Platform;

namespace Zensaren.Planning;

/// <summary>One layer of a built-up element, as a task's link to part of an element names it.</summary>
/// <param name="Index">The layer's position, and the bit it occupies in a task's partition.</param>
/// <param name="Keys">The names a link may record for this layer; null means the anonymous
/// <c>layer:{index}</c> form alone.</param>
public sealed record LayerFact(int Index, bool Core, string Name, IReadOnlyList<string> Materials, IReadOnlyList<string>? Keys = null)
{
	/// <summary>The strings a link may record to mean this layer.</summary>
	public IReadOnlyList<string> PartKeys => Keys ?? [$"layer:{Index}"];
}
