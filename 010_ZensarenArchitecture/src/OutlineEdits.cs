/*
 * Registers the split and trim commands, which both call OutlineSplits.Cut and differ only in the
 * boolean flag, plus one outline-pieces service each for floors, roofs and rooms.
 */
using System.Text.Json.Nodes;
using Zensaren.Architecture.Roofs;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

// Commands that split or trim a 2D outline, and the outline pieces registered for them.
public static class OutlineEdits
{
    public static void Register(IModuleRegistry r)
    {
        r.Command("splitOutline", "Split floor", (ctx, a) => OutlineSplits.Cut(ctx, a, true));
        r.Command("trimOutline", "Trim outline", (ctx, a) => OutlineSplits.Cut(ctx, a, false));
        r.Service<IOutlinePieces>(new FloorPieces());
        r.Service<IOutlinePieces>(new RoofPieces());
        r.Service<IOutlinePieces>(new RoomPieces());
    }

    sealed class FloorPieces : IOutlinePieces
    {
        public bool Handles(Entity e) => e.Class is "IfcSlab" or "ZensarenCeiling";
        /// <summary>
        /// Only IfcSlab reads as a floor, so the one other handled class, ZensarenCeiling, is named
        /// a ceiling.
        /// </summary>
        public string What(Entity e) => e.Class == "IfcSlab" ? "A floor" : "A ceiling";
        /// <summary>
        /// Hosted items are the slab's holes, looked up by entity id, each with its own point list.
        /// </summary>
        public IEnumerable<(Entity, IReadOnlyList<Vec2> points)> Hosted(IModelView m, Entity e) => Slabs.Holes(m, e.Id);
    }
}
