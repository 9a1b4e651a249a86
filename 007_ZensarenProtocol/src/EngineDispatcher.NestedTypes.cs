using Zensaren.Mesh.Bos;
using Zensaren.Model;
using Zensaren.Package.Remote;
using static Zensaren.Platform.Cde.CdeIssues;

namespace Zensaren.Protocol;

public sealed partial class EngineDispatcher
{
    /// <summary>
    /// A BOS fit, kept with the key of the element it was made for.
    /// </summary>
    private sealed partial record BosSurveyed(string Key, BosView View);


    /// <summary>
    /// One IssueSet of those to produce, assembled out of the project, with
    /// the files, documents and notes that go with it.
    /// </summary>
    private sealed record ServerIssue(
        Issue Record,
        string Purpose,
        string Suitability,
        string RefName,
        List<(TagFile File, byte[] Data)>? Files,
        List<string>? Documents,
        List<string>? Notes);

    /// <summary>
    /// One shared client, because a client is what holds the pool of TCP
    /// connections, so the connections are pooled across the whole process
    /// and not wasted per call. Built once, in a class of its own rather
    /// than in a static constructor of the dispatcher. Ten minutes, so a
    /// large upload on a slow link is not cut off.
    /// </summary>
    private static class SharedHttp
    {
        /// <summary>
        /// The timeout applies to every request on this client, since it is shared by all callers.
        /// </summary>
        internal static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(10) };
    }

    /// <summary>
    /// The model as it stands, with one entity swapped for another version
    /// of itself. Nothing is committed and nothing goes into the history.
    /// </summary>
    private sealed class OneEntityView : IModelView
    {
        private IModelView inner;
        private Entity swapped;
        public OneEntityView(IModelView inner, Entity swapped) { this.inner = inner; this.swapped = swapped; }
        /// <summary>
        /// Only an entity with the swapped Id is replaced; every other entity passes through
        /// unchanged, so enumeration order and count match the inner view.
        /// </summary>
        private Entity Swap(Entity e) => e.Id == swapped.Id ? swapped : e;
        /// <summary>
        /// Answers the swapped entity directly, so a lookup of its Id never reaches the inner view,
        /// even if the inner view lacks that Id.
        /// </summary>
        public Entity? Get(string id) => id == swapped.Id ? swapped : inner.Get(id);
        /// <summary>
        /// Relations are not swapped: any relation read here comes from the inner view as it
        /// stands, whatever the swapped entity now holds.
        /// </summary>
        public Relation? GetRelation(string id) => inner.GetRelation(id);
        public IEnumerable<Entity> Entities => inner.Entities.Select(Swap);
        public IEnumerable<Entity> AnyOrder => inner.AnyOrder.Select(Swap);
        public IEnumerable<Relation> Relations => inner.Relations;
        public IEnumerable<Entity> OfClass(string @class) => inner.OfClass(@class).Select(Swap);
        public IEnumerable<Relation> RelationsOf(string id, string? relationClass = null) => inner.RelationsOf(id, relationClass);
        public IEnumerable<Relation> RelatedBy(string id, string? relationClass = null) => inner.RelatedBy(id, relationClass);
        /// <summary>
        /// Order is taken from the inner view, so the swapped entity keeps the position of the
        /// version it replaces.
        /// </summary>
        public int Order(string id) => inner.Order(id);
        // Negative, so it is never taken for a revision that was committed.
        public long Revision => -1 - inner.Revision;
    }

}
