using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Wood;

/// <summary>A wall split into pieces keeps its stud edits: each piece takes those that
/// fall on it, and a piece with none is an ordinary wall section again.</summary>
internal sealed class WoodWallPieces : IPathPieces
{
    public bool Handles(Entity e) => e.Class == "IfcWall" && e.Attrs["frameStuds"] is not null;
    public string? Refuse(IModelView m, Entity e) => null;
    public void Piece(IModelView m, Entity e, JsonObject attrs, double s0, double s1, bool newStart, bool newEnd)
    {
        // Only edits that fall within s0 to s1 go to each piece.
        var mine = Framing.StudEdits.Of(e)?.Slice(s0, s1);
        // A piece with no edits in its range loses the attribute and frames as an ordinary wall.
        if (mine is not null) attrs["frameStuds"] = mine.ToJson(); else attrs.Remove("frameStuds");
    }
    public void Rehost(ICommandContext ctx, Entity e, IReadOnlyList<PathPiece> pieces) { }
}
