/*
 * Registers the finish-zone module: entity classes for surface finish types, finish zones and face
 * splits, their geometry and quantity callbacks, a schedule source, a follow-up service, a catalog
 * of library finishes, and the commands and queries built on them. Commands change the model
 * through the context's Add, Remove and Replace, while the queries only read a model view.
 * Painting, clearing and the face query all resolve a host face into a frame, lay out that face's
 * regions from the splits on it, and find the zone that owns the region under a point. Zones and
 * splits find their face by the "hostId" and "face" attributes.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

public static partial class FinishZones
{
    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(TypeClass, "Surface finish", [], "#d9cdb8", "type"));
        r.Class(new ClassDescriptor(Class, "Finish zone", [], "#e6dccb", "element"));
        r.Class(new ClassDescriptor(SplitClass, "Finish split", [], "#d0502a", "annotation"));
        r.Geometry(Class, Geometry);
        r.Geometry(SplitClass, SplitGeometry);
        r.Quantities(Class, Quantities);
        r.Service<IScheduleSource>(new FinishZoneSchedule());
        r.Service<ICommandFollowUp>(new HostGone());
        // The catalog is built at registration: each library spec, serialized with ToJson, goes
        // into one "library" array.
        r.Catalog("surfaceFinishes", new JsonObject { ["library"] = new JsonArray([.. SurfaceFinishSpec.Library.Select(s => s.ToJson())]) });

        r.Command("createSurfaceFinishType", "New surface finish", (ctx, a) =>
        {
            var surface = SurfaceFinishSpec.From(a["spec"]);
            return new JsonObject { ["id"] = CreateType(ctx, surface).Id };
        });
        r.Command("updateSurfaceFinishType", "Change surface finish", (ctx, a) =>
        {
            var type = ctx.Model.Require((string)a["id"]!, TypeClass);
            var surface = SurfaceFinishSpec.From(a["spec"]);
            // Every layer's material is ensured before the type is replaced, so the new spec only
            // names materials that the model holds.
            foreach (var layer in surface.Layers) EnsureMaterial(ctx, layer.Material);
            // The entity is rebuilt from the cloned attributes with the spec's name, so renaming
            // the spec also renames the type.
            var attrs = type.CloneAttrs();
            attrs["spec"] = surface.ToJson();
            ctx.Replace(type.With(surface.Name, attrs));
            return null;
        });

        // reuses a project type of the same name, otherwise creates one from the library entry
        r.Command("surfaceFinishTypeFromLibrary", "Surface finish from the library", (ctx, a) =>
        {
            var name = (string?)a["name"] ?? throw new CommandException("Which library finish?");
            var spec = SurfaceFinishSpec.Library.FirstOrDefault(s =>
                string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new CommandException($"The library has no surface finish „{name}”.");
            // Matching ignores case, so asking for "plaster" when the project has "Plaster"
            // returns that type's id with "created" false, and no second type is made.
            var existing = ctx.Model.OfClass(TypeClass).FirstOrDefault(t =>
                string.Equals(t.Name, spec.Name, StringComparison.OrdinalIgnoreCase));
            return new JsonObject
            {
                ["id"] = (existing ?? CreateType(ctx, spec)).Id, ["created"] = existing is null
            };
        });

        // paints a finish on the region under a point, on the whole face or on its rest
        r.Command("paintFinish", "Paint finish", (ctx, a) =>
        {
            // With "whole" or "rest" no point is needed: the region passed to Paint is null, and
            // only "rest" sets keepRegions.
            var whole = IsTrue(a["whole"]);
            var rest = IsTrue(a["rest"]);
            // The anchor is nullable and is dereferenced below only when neither flag is set,
            // which is the case where Resolve was told it is required.
            var (host, frame, anchor, insideOut) = Resolve(ctx, a, required: !whole && !rest);
            var face = FinishArgs(ctx, a, frame);
            var zone = Paint(ctx, host, frame, whole || rest ? null : OnFace(frame, anchor!.Value, insideOut), face, keepRegions: rest);
            return new JsonObject { ["id"] = zone.Id, ["face"] = frame.Face.Role };
        });

        // splits a face at a height (upright faces only) or along picked points
        r.Command("splitFinishFace", "Split face", (ctx, a) =>
        {
            var (host, frame, _, _) = Resolve(ctx, a, false);
            var attrs = new JsonObject { ["hostId"] = host.Id, ["face"] = frame.Face.Role };
            // A numeric "height" chooses a horizontal split; otherwise the split is taken from
            // picked points.
            if (Json.Number(a["height"]) is double height)
            {
                if (!frame.Upright) throw new CommandException("A split at a height is for an upright face (a wall's side).");
                // The height must leave 0.001 m at either edge: for a face from V0 = 0 to V1 =
                // 2.7, only heights strictly between 0.001 and 2.699 pass.
                if (height <= 0.001 || height >= frame.V1 - frame.V0 - 0.001)
                    throw new CommandException($"The height is within the face: between 0 and {(frame.V1 - frame.V0).ToString("0.###", CultureInfo.InvariantCulture)} m.");
                attrs["height"] = height;
            }
            else
            {
                var points = Args.StoredPoints3(a["points"], needZ: false);
                if (points.Count < 2) throw new CommandException("A split is two points at least: points [[x, y, z], …].");
                // Picked points are mapped into the face's own 2D coordinates before they are
                // stored.
                var plan = points.Select(p => frame.Map(p)).ToList();
                // The split is rejected only when every consecutive segment is shorter than
                // 0.0001, so one long segment is enough.
                if (plan.Zip(plan.Skip(1)).All(z => (z.Second - z.First).Length < 0.0001)) throw new CommandException("The split has no length.");
                // Coordinates are rounded to six decimals and stored as [x, y] pairs.
                attrs["points"] = new JsonArray([.. plan.Select(q => (JsonNode)new JsonArray(Math.Round(q.X, 6), Math.Round(q.Y, 6)))]);
                // a closed pick needs at least three points
                if (a["closed"] is JsonValue v && v.TryGetValue<bool>(out var closedFlag) && closedFlag && points.Count >= 3)
                    attrs["closed"] = true;
            }
            var split = new Entity(ctx.NewId(), SplitClass, $"{host.Name} · {frame.Face.Label} · split", attrs);
            ctx.Add(split);
            return new JsonObject { ["id"] = split.Id, ["face"] = frame.Face.Role };
        });

        // clears the whole face (optionally with its splits), or the finish under a point
        r.Command("clearFinish", "Clear finish", (ctx, a) =>
        {
            var all = a["all"] as JsonValue;
            // Only a JSON boolean true counts, so a string "true" or a missing "all" clears a
            // single region instead.
            var everything = all?.TryGetValue<bool>(out var flag) == true && flag;
            var (host, frame, anchor, insideOut) = Resolve(ctx, a, required: !everything);
            // The zones are gathered before any removal, and both branches below work from this
            // list.
            var zones = OnFace((IModelView)ctx.Model, host.Id, frame.Face.Role);
            if (everything)
            {
                foreach (var z in zones) ctx.Remove(z.Id);
                // Splits go only when "splits" is true; the query is copied to a list before
                // removal starts.
                if (a["splits"] as JsonValue is { } splitOption && splitOption.TryGetValue<bool>(out var withSplits) && withSplits)
                    foreach (var split in ctx.Model.OfClass(SplitClass)
                        .Where(x => x.Str("hostId") == host.Id && x.Str("face") == frame.Face.Role).ToList())
                        ctx.Remove(split.Id);
                return null;
            }
            var layout = Regions(ctx.Model, frame, host.Id);
            var anchored = OnFace(frame, anchor!.Value, insideOut);
            // A negative index means the point lies in none of the face's regions.
            var at = RegionAt(layout, anchored);
            if (at < 0) throw new CommandException("That point is off the face.");
            // Owners gives, for each region index, the zone that owns it, or null when the region
            // is unpainted.
            var part = Owners(layout, zones)[at] ?? throw new CommandException("Nothing is painted there.");
            // A zone with a seed was painted on a region, so every zone seeded inside the same
            // region is removed; a zone without one covers the whole face, and removing it would
            // clear the other regions too.
            if (Seed(part) is not null)
                foreach (var band in zones.Where(z => Seed(z) is { } seed && RegionAt(layout, seed) == at))
                    ctx.Remove(band.Id);
            else
                Paint(ctx, host, frame, anchored, new JsonObject { ["bare"] = true }, false); // a bare band over a region painted by the whole face
            return null;
        });

        // the face under a point: its outline, the region there and the finish that owns it
        r.Query("finishFaceAt", (q, a) =>
        {
            var m = q.Model;
            // A missing entity or point gives a null result rather than an error.
            if (m.Get((string?)a["id"] ?? "") is not { } host0) return null;
            if (Args.TryPoint3(a["point"], needZ: false) is not { } p) return null;
            // a click on a finish zone addresses the face of its host
            var onZone = host0.Class == Class ? host0 : null;
            Entity host = host0;
            if (onZone is not null)
            {
                if (m.Get(onZone.Str("hostId") ?? "") is not { } zoneHost) return null;
                host = zoneHost;
            }
            // From here on, faces, frame and regions belong to the host, which is the zone's host
            // when a zone was clicked.
            var faces = Paintable(q.Services, host, m);
            var normal = Args.TryPoint3(a["normal"], needZ: true);
            // With no normal, a slab uses its "Top" face and a wall only its "Face." roles; a
            // given normal searches all faces, and FaceAt gets 0.3 instead of 1 as its last
            // argument.
            var face = onZone is not null ? faces.FirstOrDefault(x => x.Role == onZone.Str("face"))
                : normal is null && host.Class == "IfcSlab" ? faces.FirstOrDefault(x => x.Role == "Top")
                : FaceAt(m, host, normal is null && host.Class == "IfcWall" ? faces.Where(x => x.Role.StartsWith("Face.", StringComparison.Ordinal)).ToList() : faces, p, normal, normal is null ? 1 : 0.3);
            if (face is null) return null;
            var frame = FrameOf(m, q.Services, host, face.Role);
            if (frame is null) return null;
            var layout = Regions(m, frame, host.Id);
            // A point sent with only two coordinates sets the inside-out flag for mapping onto the
            // face.
            var point = OnFace(frame, p, a["point"] is JsonArray flag && flag.Count == 2);
            var at = RegionAt(layout, point);
            // Off every region, the outline falls back to the whole face.
            var outline = at >= 0 ? layout[at].Loop : frame.Outline;
            var zone = at >= 0 ? Owners(layout, OnFace(m, host.Id, frame.Face.Role))[at] : null;
            var result = new JsonObject
            {
                ["role"] = face.Role, ["label"] = face.Label,
                ["normal"] = new JsonArray(frame.N.X, frame.N.Y, frame.N.Z),
                ["outline"] = new JsonArray([.. frame.Trace(outline, (zone is null ? 0 : FinishOf(m, zone).Layers.Sum(l => l.Thickness)) + (frame.Arc is null ? 0 : 0.003)).Select(v => (JsonNode)new JsonArray(v.X, v.Y, v.Z))]),
                // the bare face's own outline, without any finish thickness
                ["face"] = new JsonArray([.. frame.Trace(frame.Outline).Select(v => (JsonNode)new JsonArray(v.X, v.Y, v.Z))]),
                ["regions"] = layout.Count
            };
            if (zone is not null)
            {
                var (finish, layers) = FinishOf(m, zone);
                result["zoneId"] = zone.Id;
                result["finish"] = finish;
                result["bare"] = zone.Bool("bare");
                // "finishType" and "part" are written only when the zone carries them.
                if (zone.Str("finishType") is { } kind) result["finishType"] = kind;
                if (zone.Str("part") is { } part) result["part"] = part;
                result["layers"] = new JsonArray([.. layers.Select(l => (JsonNode)new JsonObject { ["material"] = l.Material, ["thickness"] = l.Thickness })]);
            }
            return result;
        });

        // the finishes on offer: project surface types, room finish parts and library finishes not yet in the project
        r.Query("finishPalette", (q, _) =>
        {
            var m = q.Model;
            var options = new JsonArray();
            // Types are sorted by name in the current culture, and a type whose spec cannot be
            // read is left out.
            foreach (var type in m.OfClass(TypeClass).OrderBy(t => t.Name, StringComparer.CurrentCulture))
                if (SurfaceFinishSpec.Read(type.Attrs["spec"]) is { } surface)
                    options.Add(new JsonObject
                    {
                        ["key"] = type.Id, ["name"] = type.Name, ["kind"] = "surface", ["typeId"] = type.Id,
                        ["use"] = surface.Use,
                        ["layers"] = Layers(surface.Layers.Select(l => (l.Material, l.Thickness)))
                    });
            // each room finish type offers its walls, floor and ceiling as separate choices
            foreach (var type in m.OfClass("ZensarenRoomFinishType").OrderBy(t => t.Name, StringComparer.CurrentCulture))
                if (RoomFinishes.SpecOf(m, type) is { } spec)
                    foreach (var (part, layers, use) in new[]
                    {
                        ("walls", spec.Walls, "walls"), ("floor", spec.Floor is { } fl ? fl.AsEnumerable().Reverse().ToList() : null, "floors"),
                        ("ceiling", spec.Ceiling, "ceilings")
                    })
                        if (layers is { Count: > 0 })
                            options.Add(new JsonObject
                            {
                                ["key"] = type.Id + "|" + part, ["name"] = type.Name + " · " + part, ["kind"] = "room", ["typeId"] = type.Id,
                                ["part"] = part, ["use"] = use,
                                ["layers"] = Layers(layers.Select(l => (l.Material, l.Thickness)))
                            });
            // Library finishes are offered only when no project type has the same name (ignoring
            // case), with keys of the form "library|" plus the name so they cannot clash with type
            // ids.
            foreach (var surface in SurfaceFinishSpec.Library
                .Where(s => !m.OfClass(TypeClass).Any(t => string.Equals(t.Name, s.Name, StringComparison.OrdinalIgnoreCase))))
                options.Add(new JsonObject
                {
                    ["key"] = "library|" + surface.Name, ["name"] = surface.Name, ["kind"] = "surface",
                    ["library"] = true, ["use"] = surface.Use,
                    ["layers"] = Layers(surface.Layers.Select(l => (l.Material, l.Thickness)))
                });
            return options;
        });
    }
}
