/*
 * Exposes window sills as parts of a model element: a fixed label and field captions, plus a query
 * that turns each sill found for an element into a part.
 */
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture
{
    public static partial class WindowSills
    {
        private sealed class Parts : IPartSource
        {
            public string Source => WindowSills.Source;
            public string Label => "Window sills";
            /// <summary>
            /// Each pair is a field key and its caption; the property builds a fresh list on every
            /// read.
            /// </summary>
            public IReadOnlyList<(string, string)> Fields =>
                [
                    ("sillSide", "Side (interior, exterior)"), ("sillMaterial", "Material"), ("sillLength", "Length (m)"),
                    ("sillDepth", "Depth across the wall (m)"), ("sillProjection", "Projection past the wall's face (m)"),
                    ("sillThickness", "Thickness (m)"), ("sillOverhang", "Overhang past each jamb (m)"), ("sillSlope", "Slope (°)"),
                    ("sillArea", "Area, length × depth (m²)"), ("sillCount", "Count"),
                    ("sillKind", "Sill or plain board"), ("partLabel", "Sill in a few words"),
                ];
            /// <summary>
            /// Select is lazy, so WindowSills.Part runs again on each enumeration of the result.
            /// </summary>
            public IEnumerable<ElementPart> PartsOf(IQueryContext query, Entity element) =>
                WindowSills.Of(query.Model, element).Select(WindowSills.Part);
        }
    }
}
