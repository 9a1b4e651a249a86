using System;
using System.Collections.Generic;
using System.Linq;
using Zensaren.Model;

namespace Zensaren.Package.Remote
{
    //------------- RemoteSeen ---------------
    /// <summary>
    /// The cache for one remote: its refs, the ETag of the last fetch,
    /// the time of that fetch, and the DETACHED lines already seen.
    /// </summary>
    public sealed class RemoteSeen
    {
        /// <summary>Ref name to value, compared ordinally.</summary>
        public Dictionary<string, string> Refs { get; init; } = new(StringComparer.Ordinal);

        /// <summary>The ETag from the last fetch; null until one happens.</summary>
        public string? Etag { get; set; }

        /// <summary>Timestamp of the last fetch; null until one happens.</summary>
        public string? FetchedAt { get; set; }

        /// <summary>The DETACHED lines already seen.</summary>
        public List<string> SeenDetached { get; init; } = new();

        /// <summary>Copy of the cache with its own refs and seen lines.</summary>
        public RemoteSeen Clone() => new()
        {
            Refs = new Dictionary<string, string>(Refs, StringComparer.Ordinal),
            Etag = Etag,
            FetchedAt = FetchedAt,
            SeenDetached = SeenDetached.ToList(),
        };
    }
}
