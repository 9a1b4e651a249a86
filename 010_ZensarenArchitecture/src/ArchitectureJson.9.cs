using System.Text.Json.Serialization;

namespace Zensaren.Architecture;

public partial class ArchitectureJson : JsonSerializerContext
{
}
