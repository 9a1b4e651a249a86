using Zensaren.Ifc;

namespace Zensaren.Ids;

/// <summary>IDS cardinality. Required = expected present and valid; Optional = valid when present; Prohibited = must be absent.</summary>
public enum IdsCardinality { Required, Optional, Prohibited }

/// <summary>IDS usage of an attribute/property. Prohibited means "the value must not be present".</summary>
public enum IdsUsage { Required, Optional, Prohibited }
