/*
 * Two project upgrade steps: one passes entities and relations to DimensionStrings.Upgrade, the
 * other finds DIMENSION annotations whose refs, refA or refB ends name an edge in a frame revision
 * below 2, and replaces each such end with its current-frame JSON. The entity list and a
 * dimension's attributes are copied only on their first change, so input with nothing to rewrite
 * comes back as the same lists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Zensaren.Platform;
using Zensaren.Model;

namespace Zensaren.Drafting;

public sealed class DimensionUpgrade : IProjectUpgrade
{
	public (IReadOnlyList<Entity>, IReadOnlyList<Relation>) Upgrade(
		IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations)
		 => DimensionStrings.Upgrade(entities, relations);
}

// Dimension ends that name an edge in an older frame revision are rewritten
// into the current frame.
public sealed class DimensionFrameUpgrade : IProjectUpgrade
{
	public (IReadOnlyList<Entity>, IReadOnlyList<Relation>) Upgrade(
		IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations)
	{
		Dictionary<string, Entity>? byId = null;
		List<Entity>? changed = null;
		for (int i = 0; i < entities.Count; i++)
		{
			var d = entities[i];
			if (d.Class != "IfcAnnotation" || d.PredefinedType != "DIMENSION") continue;

			JsonObject? attrs = null;
			foreach (var key in new[] { "refs", "refA", "refB" })
			{
				// "refs" holds an array; older dimensions wrote one object.
				var nodes = d.Attrs[key] switch
				{
					JsonArray a => a.Select((n, ix) => (n, ix)).ToList(),
					JsonObject o => new List<(JsonNode, int)> { (o, -1) },
					_ => new List<(JsonNode, int)>()
				};
				foreach (var (node, ix) in nodes)
				{
					var r = DimEndRef.From(node);
					if (r is null || r.Kind != "edge" || r.FrameRev >= 2)
						continue;
					if (r.Local is not { } local) continue;
					// The lookup is built once, on the first end that needs rewriting; when ids
					// repeat, the first entity with that id is used.
					byId ??= entities.GroupBy(e => e.Id).ToDictionary(g => g.Key, g => g.First());
					var host = byId.GetValueOrDefault(r.Element);
					var json = Dimensions.InCurrentFrame(host, r).ToJson();
					attrs ??= d.CloneAttrs();
					// An index of -1 marks the single-object form, which is replaced whole; array
					// ends are replaced at their own index.
					if (ix < 0) attrs[key] = json;
					else ((JsonArray)attrs[key]!)[ix] = json;
				}
			}
			if (attrs is not null)
				(changed ??= entities.ToList())[i] = d.With(attrs: attrs);
		}
		return changed is not null ? (changed, relations) : (entities, relations);
	}
}
