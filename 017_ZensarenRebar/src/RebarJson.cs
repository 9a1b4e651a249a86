using System.Text.Json.Serialization;

namespace Zensaren.Rebar;

/// <summary>Source-generated JSON metadata for the number arrays the rebar bodies send.</summary>
[JsonSerializable(typeof(float[]))]
[JsonSerializable(typeof(int[]))]
internal sealed partial class RebarJson : JsonSerializerContext;
