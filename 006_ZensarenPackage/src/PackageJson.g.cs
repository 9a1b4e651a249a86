#nullable enable

namespace Zensaren.Package
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(global::System.Text.Json.JsonSerializerDefaults.Web, NumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Zensaren.Package.PackageManifest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Zensaren.Package.PackageVersionIndex))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.Nodes.JsonObject))]
    public partial class PackageJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        public static global::Zensaren.Package.PackageJson Indented { get; } = new(new global::System.Text.Json.JsonSerializerOptions(global::System.Text.Json.JsonSerializerDefaults.Web)
        {
            NumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
            DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true,
        });
    }
}
