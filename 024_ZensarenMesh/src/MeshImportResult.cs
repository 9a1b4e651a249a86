/*
 * Holds the counts and notes from a mesh import, plus an optional editable report, and turns them
 * into a JSON object.
 */
using System.Collections.Generic;
using System.Linq;

using Zensaren.Platform;

using System.Text.Json.Nodes;

namespace Zensaren.Mesh;

public sealed record MeshImportResult(int Elements, int Triangles, IReadOnlyList<string> Notes, EditableReport? Editable = null)
{
    /// <summary>
    /// The editable key is set to null when no report is given, and each note becomes a string
    /// entry.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["elements"] = Elements,
        ["triangles"] = Triangles,
        ["editable"] = Editable?.ToJson(),
        ["notes"] = new JsonArray(Notes.Select(n => (JsonNode?)n).ToArray())
    };
}
