/*
 * Loads each furniture model's mesh once and caches it by id; Get returns the cached entry or
 * calls Load on a miss. Load imports the glTF pieces, makes vertices Z-up, and derives the
 * bounding-box minimum and a per-axis scale that fits the mesh to the model's natural size.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Zensaren.Geometry;
using Zensaren.Mesh;

namespace Zensaren.Furniture
{
    // Every glTF mesh in a model, converted from Y-up to Z-up.
    internal sealed record ModelMesh(IReadOnlyList<(string kind, Vec3[] verts, (int, int, int)[] tris)> Pieces, Vec3 Min, double[] Scale);

    internal static class ModelMeshes
    {
        private static readonly Dictionary<string, ModelMesh> Read = new();

        public static ModelMesh Get(string id)
        {
            // Load runs inside the lock, so simultaneous first requests wait. A null result is
            // cached too, so a failed id is never retried.
            lock (Read)
                return Read.TryGetValue(id, out var m) ? m : Read[id] = Load(id);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ModelMesh Load(string id)
        {
            var model = FurnitureModels.Find(id);
            var bytes = UserModels.Is(id) ? UserModels.Bytes(id) : Models.FurnitureModelFiles.Read(id);
            if (model == null || bytes == null)
                return null;
            var pieces = MeshImport.Gltf(bytes, true, null, new List<string>()).Where(p => p.Triangles.Count > 0)
                .Select(p => (p.Material ?? "_defaultMat",
                    p.Vertices.Select(v => new Vec3(v.X, -v.Z, v.Y)).ToArray(), p.Triangles.ToArray())).ToList();
            if (pieces.Count == 0)
                return null;
            var all = pieces.SelectMany(p => p.Item2).ToList();
            var mn = new Vec3(all.Min(v => v.X), all.Min(v => v.Y), all.Min(v => v.Z));
            var ext = new[] { all.Max(v => v.X) - mn.X, all.Max(v => v.Y) - mn.Y, all.Max(v => v.Z) - mn.Z };
            // Each axis scales the measured extent to the natural size; for example, extent 2 and
            // natural 1 give 0.5. A flat axis keeps 1, which avoids dividing by zero.
            var scale = Enumerable.Range(0, 3).Select(k => ext[k] > 1e-9 ? model.Natural[k] / ext[k] : 1d).ToArray();
            return new ModelMesh(pieces, mn, scale);
        }
    }
}
