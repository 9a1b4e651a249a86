// Routing geometry data: the structural types.
using Zensaren.Geometry;

namespace Zensaren.Mep;

// where + which way a node's port is open.
public sealed record NodePort(string NodeId, RolePort Port, Vec3 At, Vec3 Dir);
