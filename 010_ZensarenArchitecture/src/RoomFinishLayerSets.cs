using System.Collections.Generic;
using System.Linq;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture
{
    /// A room finish's own layer list as an IfcMaterialLayerSet: one layer per
    /// FinishLayer whose material is known. A layer made of several parts lists
    /// those parts, with their heights, in its description.
    public sealed class RoomFinishLayerSets : IIfcLayerSets
    {
        public IfcLayerSet ElementLayers(IModelView m, Entity e)
        {
            if (e.Class != "ZensarenRoomFinish") return null;
            RoomFinishSpec spec = RoomFinishes.SpecOf(m, e);
            return spec == null ? null : Set(m, spec, e.Str("part"));
        }

        public IfcLayerSet TypeLayers(IModelView m, Entity type)
        {
            if (type.Class != "ZensarenRoomFinishPartType") return null;
            RoomFinishSpec spec = RoomFinishes.SpecOf(m, type);
            return spec == null ? null : Set(m, spec, type.Str("part"));
        }

        static IfcLayerSet Set(IModelView m, RoomFinishSpec spec, string part)
        {
            var list = RoomFinishes.LayersOf(spec, part);
            if (list == null || list.Count == 0) return null;
            var layers = new List<IfcLayer>();
            foreach (FinishLayer l in list)
            {
                Entity mat = Materials.Find(m, l.Material);
                if (mat != null)
                {
                    // A layer with parts gets a description such as "Tile to 1.2 m (10 mm); Paint
                    // above": a part with an empty material reads "nothing", a part thickness in
                    // metres is shown in millimetres, and the layer's own material closes the list
                    // as what lies above the parts.
                    var parts = l.Parts; string extra = parts != null && parts.Count > 0 ? string.Join("; ", parts.Select(p => (p.Material.Length > 0 ? p.Material : "nothing") + " to " + Num(p.Height) + " m" + (p.Thickness == null ? "" : " (" + Num(p.Thickness.Value * 1000) + " mm)")))
                        + "; " + l.Material + " above" : null;
                    layers.Add(new IfcLayer(mat.Id, l.Thickness, l.Material, extra, "Finish"));
                }
            }
            // Layers whose material is not found are dropped rather than exported without one, so
            // a set may hold fewer layers than the finish.
            if (layers.Count == 0) return null;   // no known material: no set
            // Any part other than "floor" or "walls" is named Ceiling.
            string which = part switch { "floor" => "Floor", "walls" => "Walls", _ => "Ceiling" };
            // Wall finishes run along AXIS2 and floors and ceilings along AXIS3; the flag is true
            // for every part except walls, and the offset is always zero.
            return new IfcLayerSet(spec.Name + " · " + which, layers,
                part == "walls" ? "AXIS2" : "AXIS3",
                part != "walls", 0.0);
        }

        internal static string Num(double v)
        {
            // Invariant culture keeps the decimal point a dot in exported text; 1.25 gives "1.25"
            // and 0.0105 gives "0.011".
            return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// The finish's own layers as an editable build-up. Each layer carries its
    /// material and, when it stands for work of several materials, the other
    /// materials of that work.
    public sealed class RoomFinishBuildUps : IElementBuildUps
    {
        public BuildUp Of(IModelView m, Entity e)
        {
            if (e.Class != "ZensarenRoomFinish") return null;
            RoomFinishSpec spec = RoomFinishes.SpecOf(m, e);
            if (spec == null) return null;
            string part = e.Str("part");
            List<FinishLayer> list = part switch { "floor" => spec.Floor, "walls" => spec.Walls, "ceiling" => spec.Ceiling, _ => null };
            if (list == null || list.Count == 0) return null;
            string Id(string name) => name.Length == 0 ? null : Materials.Find(m, name)?.Id;   // an empty name: no material
            // Each layer keeps its index as its position and its name even when no material id is
            // found.
            var layers = list.Select((l, i) => new BuildupLayer(i, Id(l.Material), l.Thickness, false, l.Material, null,
                l.Parts?.Select(p => Id(p.Material)).OfType<string>().Where(x => x != Id(l.Material)).Distinct().ToList(), null)).ToList();
            return new BuildUp(layers, part != "walls");
        }
    }

    /// A room's finish has to follow the room it finishes: the space moved, the
    /// finish laid again; the space copied, the copy gets a finish of its own;
    /// the space deleted, the finish with it.
    internal sealed class RoomFinishLinks : ITransformFollowers, IDeletionFollowers
    {
        public void Deleting(ICommandContext ctx, IReadOnlySet<string> deleting)
        {
            foreach (string id in deleting)
            {
                Entity e = ctx.Model.Get(id);
                if (e == null || e.Class != "IfcSpace") continue;
                // Finishes already in the deleted set are skipped so none is removed twice.
                foreach (Entity f in RoomFinishes.Laid(ctx.Model, id).Where(f => !deleting.Contains(f.Id)).ToList())
                    ctx.Remove(f.Id);
            }
        }

        public object Before(ICommandContext ctx, IReadOnlySet<string> moving, IReadOnlySet<string> selected)
            => null;   // the finish needs no state ahead of the move

        public void After(ICommandContext ctx, object state, Placement2D t, Placement2D plan, IReadOnlySet<string> moving, IReadOnlySet<string> selected, IReadOnlyDictionary<string, string> copies)
        {
            IModelView m = ctx.Model;
            // An empty copy map means the rooms were moved, not copied.
            if (copies.Count == 0)   // a move: each moved room's finish is laid again
            {
                foreach (string id in moving)
                {
                    Entity e = m.Get(id);
                    if (e == null || e.Class != "IfcSpace") continue;
                    Entity type = Type(m, e);
                    if (type != null) RoomFinishes.Apply(ctx, e, type);
                }
                return;
            }
            // A copy: copied finishes stay only with copied rooms; a copied room
            // without a finish gets one laid.
            var copiedRooms = copies.Where(p => m.Get(p.Value) is Entity s && s.Class == "IfcSpace").Select(p => p.Value).ToHashSet();
            // A copied finish, skirting or slab whose room was not copied would stay tied to the
            // original room, so it is removed.
            foreach (string id in copies.Values)   // a copied finish whose room was not copied goes
            {
                Entity f = m.Get(id);
                if (f != null && RoomOf(f) is string o && !copiedRooms.Contains(o)) ctx.Remove(f.Id);
            }
            // A copy laid exactly over the original gets no new finish; the copied finishes are
            // kept as they are.
            if (InPlace(plan)) return;
            foreach (string id in copiedRooms)
            {
                Entity space = m.Get(id);
                if (space == null) continue;
                Entity type = Type(m, space);
                // A finish is laid only when the copy has none, so one copied with its room is not
                // doubled.
                if (type != null && !RoomFinishes.Laid(m, id).Any()) RoomFinishes.Apply(ctx, space, type);
            }
        }

        static string RoomOf(Entity e) => e.Class == "ZensarenRoomFinish" ? e.Str("roomId")
            : e.Class is "ZensarenSkirting" or "IfcSlab" ? e.Str("finishOf") : null;

        static Entity Type(IModelView m, Entity room)
        {
            string id = room.Str("finishType");
            // A missing link or one to an entity of another class yields no type, and the room is
            // left unfinished.
            Entity t = id == null ? null : m.Get(id);
            return t != null && t.Class == "ZensarenRoomFinishType" ? t : null;
        }

        static bool InPlace(Placement2D t)
            => !t.Mirrored && (t.Point(new Vec2(0, 0)) - new Vec2(0, 0)).Length < 1e-12
               && (t.Point(new Vec2(1, 0)) - new Vec2(1, 0)).Length < 1e-12;
    }

    /// A room's openings are settled whenever the room is edited, and for every
    /// space of a group when the group is placed.
    internal sealed class RoomInstanceMembers : IInstanceMembers
    {
        public void Edited(ICommandContext ctx, IEdit edit) => RoomOpenings.Edited(ctx, edit);

        public void Placed(ICommandContext ctx, Entity group)
        {
            // Members are listed first so settling openings cannot change the collection being
            // walked.
            foreach (string id in Groups.MembersOf(ctx.Model, group.Id).ToList())
            {
                Entity e = ctx.Model.Get(id);
                if (e != null && e.Class == "IfcSpace") RoomOpenings.Settle(ctx, e);
            }
        }
    }
}
