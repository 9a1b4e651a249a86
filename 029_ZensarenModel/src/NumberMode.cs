/*
 * Four modes; by declaration order their values run 0 to 3.
 */
namespace Zensaren.Model;

public enum NumberMode
{
    Strict,
    Grouped,
    Leading
    ,
    First,
}
