/*
 * An immutable record pairing an element with its kind, hosts and strip settings.
 */
namespace Zensaren.Platform;

using System.Collections.Generic;

public sealed record TemporaryLife(string Element, string Kind, IReadOnlyList<string> Hosts, int StripAfter, bool UntilLast);
