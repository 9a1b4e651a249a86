using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform.Coordination;

/// <summary>
/// Who asks, and what. One place so that every client talks alike.
/// </summary>
public static class Provisions
{
    /// <summary>
    /// What the providers say <b>this model</b> should carry.
    /// </summary>
    /// <param name="host">Just this host's, so no model is scanned to answer about one host.</param>
    /// <param name="offset">How far the host's faces were grown before testing.</param>
    /// <param name="problems">
    /// Where the answer broke down, when given. A provider that fails part-way keeps the openings it
    /// already produced.
    /// </param>
    public static List<ProvisionOpening> Of(
        IModelView m,
        IServices services,
        Entity? host = null,
        double offset = 0,
        List<string>? problems = null)
    {
        var all = new List<ProvisionOpening>();

        foreach (var p in services.All<IProvisionOpenings>())
        {
            // Enumeration is lazy, so a provider can throw either when it is first called or on
            // any later MoveNext. Both places are guarded separately, and the openings already
            // added are kept.
            IEnumerator<ProvisionOpening> made;
            try
            {
                made = p.Of(m, services, host, offset).GetEnumerator();
            }
            catch (Exception ex) when (Expected(ex))
            {
                problems?.Add(Failed(p, ex));
                continue;
            }

            // Disposing the enumerator in every case, including after a failed MoveNext, lets the
            // provider's own finally blocks run.
            using (made)
            {
                while (true)
                {
                    try
                    {
                        // Only MoveNext sits inside the try, so adding to the list is outside the
                        // catch, and any exception not matched by Expected still propagates as a
                        // bug.
                        if (!made.MoveNext())
                        {
                            break;
                        }
                    }
                    catch (Exception ex) when (Expected(ex))
                    {
                        problems?.Add(Failed(p, ex));
                        // After a failed MoveNext the enumerator cannot be resumed, so that
                        // provider is abandoned and the loop goes on to the next one.
                        break;
                    }

                    all.Add(made.Current);
                }
            }
        }

        return all;
    }

    /// <summary>What an expected failure looks like, so that a bug inside a provider still propagates.</summary>
    static bool Expected(Exception ex) => ex is ModelException or InvalidOperationException or ArgumentException;

    /// <summary>Why a provider's answer is missing.</summary>
    static string Failed(IProvisionOpenings p, Exception ex)
        => $"Provision openings of {p.GetType().Name} could not all be worked out: {ex.Message}";

    /// <summary>The model itself, whether or not a question about it is on record.</summary>
    public static IModelView Untracked(IModelView m) => m is TrackingView t ? t.Inner : m;

    /// <summary>Whether <paramref name="m"/> is the one an edit is being recorded into — true on the
    /// model's own reads, false once <see cref="Untracked"/> looks through.</summary>
    public static bool Building(IModelView m) => m is TrackingView;

    /// <summary>
    /// Records that the coordination read <paramref name="box"/> of the model it is working on.
    /// Does nothing outside a build.
    /// </summary>
    public static void ReadNear(IModelView m, (Vec3 Min, Vec3 Max) box)
    {
        if (m is not TrackingView t)
        {
            return;
        }

        // Any is always recorded alongside the cells, because a provider that declared Any is
        // invalidated by an edit anywhere, and such an edit must also reach this read.
        t.Read.Add(ProvisionCells.Any);
        foreach (var cell in ProvisionCells.Of(box))
        {
            t.Read.Add(cell);
        }
    }

    /// <summary>True only when the entity is said to be load-bearing; unclassified counts as not.</summary>
    public static bool LoadBearing(IModelView m, Entity e) => LoadBearingOrNull(m, e) == true;

    /// <summary>
    /// <c>null</c> when nothing was said about the entity's structural usage.
    /// </summary>
    public static bool? LoadBearingOrNull(IModelView m, Entity e) => StructuralUsage.Said(m, e);

    public static void Register(IModuleRegistry r)
    {
        r.Service<IGeometryFilter>(new Cuts());

        // The provisions of the whole model, or of one host when hostId is given.
        r.Query("coordination.provisions", (q, a) =>
        {
            // A missing hostId means the whole model is asked. An id that Get does not resolve
            // also leaves host null and so asks the whole model.
            var hostId = (string?)a["hostId"];
            var host = hostId is null ? null : q.Model.Get(hostId);
            return new JsonArray(Of(q.Model, q.Services, host).Select(p => (JsonNode)new JsonObject
            {
                ["key"] = p.Key,
                ["sourceId"] = p.SourceId,
                ["hostId"] = p.HostId,
                ["kind"] = p.Kind,
                ["shape"] = p.Shape,
                ["width"] = Math.Round(p.Width, 4),
                ["height"] = Math.Round(p.Height, 4),
                ["depth"] = Math.Round(p.Depth, 4),
                ["held"] = p.Held,
                ["globalId"] = p.GlobalId,
            }).ToArray());
        });
    }

    /// <summary>
    /// Cuts one wall, slab or roof by what providers say is round it, wherever its meshing runs.
    /// </summary>
    sealed class Cuts : IGeometryFilter
    {
        public ElementGeometry? Apply(
            Entity entity,
            ElementGeometry geometry,
            IModelView model,
            IServices services)
        {
            // Only walls, slabs and roofs with a body are cut.
            if (entity.Class is not ("IfcWall" or "IfcSlab" or "IfcRoof") || geometry.Parts.Count == 0)
            {
                return null;
            }

            // Switched off: every opening is left in.
            if (services.Get<GeometryOptions>()?.CutOpenings == false)
            {
                return null;
            }

            // What providers declined, surfaced on the geometry itself.
            var problems = new List<string>();
            // Held openings are still produced so that they appear in the query, but they are
            // filtered out here and never reach the boolean.
            var cutters = Provisions.Of(model, services, entity, problems: problems)
                .Where(p => p.Cuts)
                .Select(p => p.Cutter)
                .ToList();
            if (cutters.Count == 0)
            {
                if (problems.Count == 0)
                {
                    return null;
                }

                // Nothing to cut, but the holes are not all there.
                return geometry with
                {
                    Diagnostics = (geometry.Diagnostics ?? []).Concat(problems).ToArray(),
                };
            }

            var booleans = services.Get<ISolidBooleans>();
            // Without a boolean engine the geometry is returned uncut, and the diagnostic replaces
            // any provider problems gathered so far.
            if (booleans is null)
            {
                // Nothing can be cut; say the reason on the geometry itself.
                return geometry with
                {
                    Diagnostics = (geometry.Diagnostics ?? []).Concat(new[]
                    {
                        "Provision openings need the boolean library (manifold), missing here.",
                    }).ToArray(),
                };
            }

            var parts = new List<GeometryPart>();
            foreach (var part in geometry.Parts)
            {
                var bounds = Measure.Bounds(part.Solid);

                // A body or cutter without bounds is not tested against each other.
                var near = cutters.Where(c =>
                    bounds is var (min, max)
                    && Measure.Bounds(c) is var (cMin, cMax)
                    && min.X <= cMax.X && cMin.X <= max.X
                    && min.Y <= cMax.Y && cMin.Y <= max.Y
                    && min.Z <= cMax.Z && cMin.Z <= max.Z)
                    .ToList();

                // A part with no nearby cutter is kept exactly as it was, avoiding a boolean call
                // for each untouched part.
                if (near.Count == 0)
                {
                    parts.Add(part);
                    continue;
                }

                try
                {
                    var cut = booleans.Difference(part.Solid, near, part.Solid.Tag);
                    // A null result drops the part from the output altogether, so a body cut away
                    // completely produces no mesh.
                    if (cut is not null)
                    {
                        parts.Add(part with { Solid = cut });
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // One body the engine cannot cut out must not cost the whole model its
                    // geometry; the part is kept uncut.
                    parts.Add(part);
                    problems.Add($"Provision openings were not cut out of a part: {ex.Message}");
                }
            }

            if (problems.Count == 0)
            {
                return geometry with { Parts = parts };
            }

            // The parts that were cut AND the objections raised while cutting them.
            return geometry with
            {
                Parts = parts,
                Diagnostics = (geometry.Diagnostics ?? []).Concat(problems.Distinct()).ToArray(),
            };
        }
    }
}
