/*
 * The explicit numbers pin each edge and roof-line kind to a fixed integer value.
 */
namespace Zensaren.Architecture.Roofs;

public enum EdgeKind {
    Eave = 0,
    Gable = 1,
}

public enum LineKind {
    Ridge = 0,
    Hip = 1,
    Valley = 2,
    Eave = 3,
    Verge = 4,
    Break = 5,
}
