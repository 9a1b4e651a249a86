/*
 * Checks how faithfully recognized elements reproduce the file's own bodies, can undo a recognized
 * element together with everything it absorbed, and converts STEP entities into foreign-element
 * records ahead of use. Measure builds geometry for the gated elements still in the model and
 * passes it to Checks, which fills one result slot per gated entry, sequentially or in parallel,
 * and then settles them. Revert reads the counters, seen set and fill registry that recognition
 * keeps and brings them back in step. PrepareForeign runs ForeignOrNull over the candidates in
 * parallel, caching successes in foreignReady and failures in foreignFailed so that no entity is
 * converted twice.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Zensaren.Alignments;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

/// <summary>Reads a STEP exchange file into a model.</summary>
public static partial class IfcImport
{
    private sealed partial class Reader
    {
        /// <summary>
        /// Runs only when gate bodies and a gate timer exist and no fidelity result has been
        /// recorded yet, so a second call does nothing.
        /// </summary>
        public void Measure(Session session)
        {
            if (gateBodies is null || gateTime is null || fidelity is not null) return;
            gateTime!.Start();
            var built = new Dictionary<string, ElementGeometry>();
            foreach (var g in gated)
                if (session.Model.Get(g.Id) is not null) built[g.Id] = session.Geometry(g.Id);
            var checks = Checks(session.Model, native => built.GetValueOrDefault(native.Id), parallel: true);
            fidelity = new(options.Gate, checks, 0, gateTime.Elapsed.TotalMilliseconds);
            notes.Add(fidelity.Note());
        }

        /// <summary>
        /// When two gated entries share an id, TryAdd keeps the first one.
        /// </summary>
        Dictionary<string, Gated> ByGid()
        {
            var byGid = new Dictionary<string, Gated>();
            foreach (var g in gated) byGid.TryAdd(g.Id, g);
            return byGid;
        }

        List<FidelityCheck> Checks(IModelView view, Func<Entity, ElementGeometry?> geometry, bool parallel = false)
        {
            // Each index is written by exactly one iteration, so the array needs no lock.
            var m = new FidelityMeasurer
            {
                reader = this, view = view, measured = new FidelityCheck[gated.Count], bodies = gateBodies!, geometry = geometry,
                cutters = session.Catalog.Get<ICutters>(), booleans = session.Catalog.Get<ISolidBooleans>(), byGid = ByGid(),
            };
            // MeasureGated receives an index into gated and writes into measured at that same
            // index.
            if (parallel) Parallel.For(0, gated.Count, m.MeasureGated);
            else for (int i = 0; i < gated.Count; i++) m.MeasureGated(i);
            return RecognitionFidelity.Settle(m.measured, options.Gate);
        }

        /// <summary>
        /// Returns the "id" strings from the "absorbed" array under the "imported" attribute,
        /// skipping entries without a string id. It returns an empty sequence when either level is
        /// missing or has the wrong JSON type.
        /// </summary>
        static IEnumerable<string> Absorbed(Entity native) =>
            native.Attrs["imported"] is JsonObject io && io["absorbed"] is JsonArray ab
                ? ab.Select(a => (string?)a?["id"]).OfType<string>()
                : [];

        List<MeshBuilder> FileBody(StepEntity e, ISolidBooleans booleans)
        {
            // Meshes from the entity's own body come first; the bodies of its parts from partsOf
            // are used only when the entity has none.
            var own = OwnBody(e, booleans).Select(p => BuildMesh(p.Vertices, p.Triangles)).ToList();
            if (own.Count > 0) return own;
            return (partsOf?.GetValueOrDefault(e.Id) ?? []).SelectMany(part => OwnBody(part, booleans))
                .Select(p => BuildMesh(p.Vertices, p.Triangles)).ToList();
        }

        /// <summary>
        /// Takes one element back out of the result. The elements it swallowed go with it.
        /// </summary>
        void Revert(IEdit edit, Gated g, Dictionary<string, Gated> byGid, ISolidBooleans? booleans)
        {
            // Undoes one entry: its id and extra ids leave the edit, the class counters and the
            // element or recognized totals drop by one, and the STEP entity, its unplaced parts
            // and its fill hosts are passed to Reference again, with their global ids recorded in
            // Reverted.
            void Forget(Gated x)
            {
                Reverted.Add(x.Id);
                edit.Remove(x.Id);
                foreach (var (rid, cls) in x.Extra)
                {
                    if (edit.Model.Get(rid) is not null) edit.Remove(rid);
                    // Each extra counts once against its own class, whether or not its id is still
                    // in the model.
                    recognizedByClass[cls] = recognizedByClass.GetValueOrDefault(cls) - 1;
                }
                seen.Remove(x.Id);
                if (x.Native) elements--; else { recognized--; recognizedByClass[x.IfcClass] = recognizedByClass.GetValueOrDefault(x.IfcClass) - 1; }
                Reference(edit, x.E, booleans);
                foreach (var partEntity in partsOf?.GetValueOrDefault(x.E.Id) ?? [])
                {
                    var v = Str(partEntity[0]);
                    // A part is handed back only if no element with its global id is already in
                    // the model.
                    if (v is not null && edit.Model.Get(v) is null) { Reference(edit, partEntity, booleans); Reverted.Add(v); }
                }
                foreach (var fid in x.Fills)
                {
                    recognizedFills.Remove(fid);
                    if (stepFile.Entities.GetValueOrDefault(fid) is { } host)
                    { Reference(edit, host, booleans); var hv = Str(host[0]); if (hv is not null) Reverted.Add(hv); }
                }
            }

            var native = edit.Model.Get(g.Id);
            // The absorbed ids are read before Forget removes the element, because afterwards the
            // element and its attributes can no longer be looked up.
            var stage = native is null ? [] : Absorbed(native).ToList();
            Forget(g);
            foreach (var child in stage) if (byGid.TryGetValue(child, out var cg)) Forget(cg);
            // Drops classes whose count has fallen to zero or below, so that recognizedByClass
            // keeps only positive counts.
            foreach (var n in recognizedByClass.Where(kv => kv.Value <= 0).Select(kv => kv.Key).ToList()) recognizedByClass.Remove(n);
        }

        void PrepareForeign(IEdit edit, IReadOnlyList<StepEntity> candidates)
        {
            if (recognition is null) PrepareRecognition();
            // Batches of fewer than 8 candidates are not prepared in advance.
            if (recognizers.Count is 0 || candidates.Count < 8) return;
            model.Warm();
            var storey = DefaultStorey(edit) ?? "";
            var done = 0;
            Parallel.ForEach(candidates, e =>
            {
                // Opening elements and entities whose first argument is not a valid global id are
                // skipped, and they are not counted toward progress.
                if (e.Type == "IFCOPENINGELEMENT" || !GlobalId.IsValid(Str(e[0]) ?? "")) return;
                var marshalled = ForeignOrNull(e, storey);
                if (marshalled is not null) foreignReady[e.Id] = marshalled;
                var n = Interlocked.Increment(ref done);
                if (Due(n, candidates.Count)) Report("Reading the elements", n, candidates.Count);
            });
        }

        ForeignElement? ForeignOrNull(StepEntity e, string defaultStorey)
        {
            // An entity that failed once is not tried again. Exceptions that Unreadable rejects
            // are not caught and still propagate.
            if (foreignFailed.ContainsKey(e.Id)) return null;
            try { return Foreign(e, defaultStorey); }
            catch (Exception x) when (Unreadable(x))
            {
                foreignFailed[e.Id] = true;
                return null;
            }
        }

        ForeignElement Foreign(StepEntity e, string defaultStorey)
        {
            StepEntity host;
            var cls = ClassName(e.Type);
            var prisms = model.Prisms(e.Id, out string? unshapedId);
            var openings = new List<ForeignOpening>();
            foreach (var opening in openingsOf?.GetValueOrDefault(e.Id) ?? [])
            {
                var marks = model.Prisms(opening.Id, out string? openingUnshapedId);
                ForeignFill? fill = null;
                // Only a door or window host that Takes accepts becomes the opening's fill. Any
                // other host leaves fill null, and the opening keeps only its prisms.
                if (fillOf is not null && fillOf.TryGetValue(opening.Id, out host) && host.Type is "IFCDOOR" or "IFCWINDOW" or "IFCDOORSTANDARDCASE" or "IFCWINDOWSTANDARDCASE" && Takes(host))
                {
                    var type = typeOf?.GetValueOrDefault(host.Id);
                    var (fillName, fullFlavour) = Operation(host, type);
                    // Arguments 8 and 9 become width and height. A missing or non-positive value
                    // ends up as null in the fill.
                    double? w = host[8] is null ? null : Length(host[8]);
                    double? h = host[9] is null ? null : Length(host[9]);
                    var placed = model.Placement(host[5]);
                    var along = placed.Y;
                    var ux = new Vec2(along.X, along.Y);
                    // The fill direction is the plan projection of the placement's Y axis. It is
                    // null when that axis is nearly vertical, that is, when its plan length is
                    // 1e-6 or less.
                    Vec2? dir = ux.Length > 1e-6 ? ux.Normalized() : null;
                    fill = new(Str(host[0]) ?? "", ClassName(host.Type), Str(host[2]), h > 0 ? h : null, w > 0 ? w : null,
                        fillName, type is null ? null : Str(type[2]), type is null ? null : Str(type[0]),
                        PropertiesJson(host.Id), fullFlavour,
                        Panels(host, type), dir, Constituents(host.Id, type?.Id));
                }
                openings.Add(new(Str(opening[0]) ?? "", Str(opening[2]), marks, fill));
            }

            StepEntity? fillType = typeOf?.GetValueOrDefault(e.Id);
            var (layers, baseMaterial, dims) = MaterialOf(e.Id, fillType?.Id);
            var storey = StoreyFor(e.Id) ?? defaultStorey;
            var isSpace = e.Type == "IFCSPACE";
            // For spaces the predefined type comes from argument 9. For other classes it comes
            // from argument 8, except IFCDOOR and IFCWINDOW, which get none.
            var predefined = isSpace
                ? (e.Args.Count > 9 ? Enum(e[9]) : null)
                : (e.Args.Count > 8 && e.Type is not "IFCDOOR" and not "IFCWINDOW" ? Enum(e[8]) : null);
            // A space counts as cuboid when none of its prisms is vertical with a height above
            // 0.001.
            var cuboid = isSpace && !prisms.Any(p => p.Vertical && p.Height > 0.001);
            var curve = model.AxisCurve(e.Id);
            Vec2? scanO = null, scanD = null;
            // The scan axis runs from the first to the last point of the axis curve. A curve from
            // (0,0) to (4,3) gives origin (0,0) and direction (0.8,0.6). Nearly closed curves with
            // an end gap of 0.001 or less give no axis.
            if (curve is not null && curve.Count >= 2)
            {
                var delta = new Vec2(curve[^1].X - curve[0].X, curve[^1].Y - curve[0].Y);
                if (delta.Length > 0.001)
                {
                    scanO = new Vec2(curve[0].X, curve[0].Y);
                    scanD = delta.Normalized();
                }
            }
            List<ForeignPart>? parts = null;
            foreach (var part in partsOf?.GetValueOrDefault(e.Id) ?? [])
            {
                var (pl, pb, pd) = MaterialOf(part.Id, typeOf?.GetValueOrDefault(part.Id)?.Id);
                parts ??= [];
                // A part's material is its base material, or else the material of its first layer.
                // Extents and profile are computed only when a scan axis exists.
                parts.Add(new(Str(part[0]) ?? "", Str(part[2]), model.Prisms(part.Id, out _),
                    pb ?? pl?.FirstOrDefault().Material,
                    scanO is { } co ? scanD is { } cd ? model.Extents(part.Id, co, cd) : null : null,
                    scanO is { } oo ? scanD is { } od ? model.PartProfile(part.Id, oo, od, session.Catalog.Get<ISolidBooleans>()) : null : null));
            }
            // Bounds are taken from the file only when the element has no prisms or is a cuboid
            // space.
            var ifcBounds = prisms.Count != 0 && !cuboid ? null : model.Bounds(e.Id);
            var extents = scanO is { } o && scanD is { } d ? model.Extents(e.Id, o, d) : null;
            var spaceCode = isSpace && e.Args.Count > 7 ? Str(e[7]) : null;
            // The footprint comes from FootprintLoops for cuboid spaces, falling back to Footprint
            // without booleans. Walls get a boolean-based footprint unless they have exactly one
            // vertical, unclipped prism. Every other case gets null.
            return new(Str(e[0]) ?? "", cls, predefined, Str(e[2]), Str(e[4]),
                storey,
                prisms,
                unshapedId,
                openings, fillType is null ? null : Str(fillType[2]), fillType is null ? null : Str(fillType[0]), layers, baseMaterial, PropertiesJson(e.Id),
                curve, ifcBounds, dims, parts, extents, spaceCode,
                cuboid
                    ? model.FootprintLoops(e.Id) ?? Footprint(e.Id, null)
                    : cls is "IfcWall" or "IfcWallStandardCase" && (prisms.Count != 1 || !prisms[0].Vertical || prisms[0].Clipped) ? Footprint(e.Id, session.Catalog.Get<ISolidBooleans>()) : null);
        }
    }
}
