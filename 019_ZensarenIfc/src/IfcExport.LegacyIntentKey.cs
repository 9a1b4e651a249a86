/*
 * Keeps a private copy of the legacy intent property-set name.
 */
namespace Zensaren.Ifc;

public static partial class IfcExport
{
    private const string IntentKey = "Pset_Zensaren_Intent";
}
