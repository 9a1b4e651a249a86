/*
 * Declares SubDSide, a three-value enumeration: Out, In and Centre.
 */
namespace Zensaren.Geometry;

public enum SubDSide { Out, In, Centre }
