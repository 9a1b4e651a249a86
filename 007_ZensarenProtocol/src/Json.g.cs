using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Zensaren.Protocol;

public partial class ProtocolJson
{
    void DiffSerializeHandler(Utf8JsonWriter writer, global::Zensaren.Platform.Diff? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        writer.WriteNumber(PropName_version, value.Version);
        writer.WriteBoolean(PropName_reset, value.Reset);
        global::System.Collections.Generic.IReadOnlyList<global::Zensaren.Platform.NodeDto>? valueNodes = value.Nodes;
        if (valueNodes != null)
        {
            writer.WritePropertyName(PropName_nodes);
            IReadOnlyListNodeDtoSerializeHandler(writer, valueNodes);
        }
        global::System.Collections.Generic.IReadOnlyList<string>? valueRemovedNodes = value.RemovedNodes;
        if (valueRemovedNodes != null)
        {
            writer.WritePropertyName(PropName_removedNodes);
            IReadOnlyListStringSerializeHandler(writer, valueRemovedNodes);
        }
        global::System.Collections.Generic.IReadOnlyList<global::Zensaren.Platform.EdgeDto>? valueEdges = value.Edges;
        if (valueEdges != null)
        {
            writer.WritePropertyName(PropName_edges);
            IReadOnlyListEdgeDtoSerializeHandler(writer, valueEdges);
        }
        global::System.Collections.Generic.IReadOnlyList<string>? valueRemovedEdges = value.RemovedEdges;
        if (valueRemovedEdges != null)
        {
            writer.WritePropertyName(PropName_removedEdges);
            IReadOnlyListStringSerializeHandler(writer, valueRemovedEdges);
        }
        global::System.Collections.Generic.IReadOnlyList<global::Zensaren.Platform.RenderItem>? valueRender = value.Render;
        if (valueRender != null)
        {
            writer.WritePropertyName(PropName_render);
            IReadOnlyListRenderItemSerializeHandler(writer, valueRender);
        }
        global::System.Collections.Generic.IReadOnlyList<string>? valueRenderRemoved = value.RenderRemoved;
        if (valueRenderRemoved != null)
        {
            writer.WritePropertyName(PropName_renderRemoved);
            IReadOnlyListStringSerializeHandler(writer, valueRenderRemoved);
        }
        global::Zensaren.Platform.DocState? valueState = value.State;
        if (valueState != null)
        {
            writer.WritePropertyName(PropName_state);
            DocStateSerializeHandler(writer, valueState);
        }
        global::System.Collections.Generic.IReadOnlyList<global::Zensaren.Platform.RelationDto>? valueRelations = value.Relations;
        if (valueRelations != null)
        {
            writer.WritePropertyName(PropName_relations);
            IReadOnlyListRelationDtoSerializeHandler(writer, valueRelations);
        }
        global::System.Collections.Generic.IReadOnlyList<string>? valueRemovedRelations = value.RemovedRelations;
        if (valueRemovedRelations != null)
        {
            writer.WritePropertyName(PropName_removedRelations);
            IReadOnlyListStringSerializeHandler(writer, valueRemovedRelations);
        }
        global::System.Collections.Generic.IReadOnlyList<global::Zensaren.Platform.SharedMesh>? valueMeshes = value.Meshes;
        if (valueMeshes != null)
        {
            writer.WritePropertyName(PropName_meshes);
            IReadOnlyListSharedMeshSerializeHandler(writer, valueMeshes);
        }
        global::System.Collections.Generic.IReadOnlyList<string>? valueMeshesRemoved = value.MeshesRemoved;
        if (valueMeshesRemoved != null)
        {
            writer.WritePropertyName(PropName_meshesRemoved);
            IReadOnlyListStringSerializeHandler(writer, valueMeshesRemoved);
        }
        writer.WriteEndObject();
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] DiffCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new() { Name = "Version", ParameterType = typeof(long), Position = 0, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new() { Name = "Reset", ParameterType = typeof(bool), Position = 1, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new() { Name = "Nodes", ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Zensaren.Platform.NodeDto>), Position = 2, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new() { Name = "RemovedNodes", ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>), Position = 3, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new() { Name = "Edges", ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Zensaren.Platform.EdgeDto>), Position = 4, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new() { Name = "RemovedEdges", ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>), Position = 5, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new() { Name = "Render", ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Zensaren.Platform.RenderItem>), Position = 6, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new() { Name = "RenderRemoved", ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>), Position = 7, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new() { Name = "State", ParameterType = typeof(global::Zensaren.Platform.DocState), Position = 8, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new() { Name = "Relations", ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Zensaren.Platform.RelationDto>), Position = 9, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new() { Name = "RemovedRelations", ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>), Position = 10, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new() { Name = "Meshes", ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Zensaren.Platform.SharedMesh>), Position = 11, HasDefaultValue = true, DefaultValue = null, IsNullable = true },
        new() { Name = "MeshesRemoved", ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>), Position = 12, HasDefaultValue = true, DefaultValue = null, IsNullable = true }
    };

    /// <summary>Gets the <see cref="JsonTypeInfo{T}"/> for <see cref="global::Zensaren.Platform.DocState"/>.</summary>
    public JsonTypeInfo<global::Zensaren.Platform.DocState> DocState => _DocState ??= (JsonTypeInfo<global::Zensaren.Platform.DocState>)Options.GetTypeInfo(typeof(global::Zensaren.Platform.DocState));

    private JsonTypeInfo<global::Zensaren.Platform.DocState> Create_DocState(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zensaren.Platform.DocState>(options, out JsonTypeInfo<global::Zensaren.Platform.DocState> objectInfo))
        {
            var objectInfo0 = new JsonObjectInfoValues<global::Zensaren.Platform.DocState>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Zensaren.Platform.DocState((bool)args[0], (bool)args[1], (string?)args[2], (string?)args[3], (bool)args[4], (string?)args[5], (int)args[6], (int)args[7]),
                PropertyMetadataInitializer = _ => DocStatePropInit(options),
                ConstructorParameterMetadataInitializer = DocStateCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Zensaren.Platform.DocState).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(bool), typeof(bool), typeof(string), typeof(string), typeof(bool), typeof(string), typeof(int), typeof(int) }, modifiers: null),
                SerializeHandler = DocStateSerializeHandler
            };

            objectInfo = JsonMetadataServices.CreateObjectInfo<global::Zensaren.Platform.DocState>(options, objectInfo0);
            objectInfo.NumberHandling = null;
        }

        objectInfo.OriginatingResolver = this;
        return objectInfo;
    }

    private static JsonPropertyInfo[] DocStatePropInit(JsonSerializerOptions options)
    {
        var properties = new JsonPropertyInfo[8];

        var info0 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Platform.DocState),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Platform.DocState)obj).CanUndo,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "CanUndo",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Platform.DocState).GetProperty("CanUndo", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Type.EmptyTypes, modifiers: null),
        };

        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

        var info1 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Platform.DocState),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Platform.DocState)obj).CanRedo,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "CanRedo",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Platform.DocState).GetProperty("CanRedo", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Type.EmptyTypes, modifiers: null),
        };

        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

        var info2 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Platform.DocState),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Platform.DocState)obj).UndoLabel,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "UndoLabel",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Platform.DocState).GetProperty("UndoLabel", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
        };

        properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

        var info3 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Platform.DocState),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Platform.DocState)obj).RedoLabel,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "RedoLabel",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Platform.DocState).GetProperty("RedoLabel", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
        };

        properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

        var info4 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Platform.DocState),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Platform.DocState)obj).Dirty,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Dirty",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Platform.DocState).GetProperty("Dirty", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Type.EmptyTypes, modifiers: null),
        };

        properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

        var info5 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Platform.DocState),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Platform.DocState)obj).Path,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Path",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Platform.DocState).GetProperty("Path", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
        };

        properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

        var info6 = new JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Platform.DocState),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Platform.DocState)obj).NodeCount,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "NodeCount",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Platform.DocState).GetProperty("NodeCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Type.EmptyTypes, modifiers: null),
        };

        properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

        var info7 = new JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Platform.DocState),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Platform.DocState)obj).EdgeCount,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "EdgeCount",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Platform.DocState).GetProperty("EdgeCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Type.EmptyTypes, modifiers: null),
        };

        properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);

        return properties;
    }

    void DocStateSerializeHandler(Utf8JsonWriter writer, global::Zensaren.Platform.DocState? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        writer.WriteBoolean(PropName_canUndo, value.CanUndo);
        writer.WriteBoolean(PropName_canRedo, value.CanRedo);
        string? valueUndoLabel = value.UndoLabel;
        if (valueUndoLabel != null)
        {
            writer.WriteString(PropName_undoLabel, valueUndoLabel);
        }
        string? valueRedoLabel = value.RedoLabel;
        if (valueRedoLabel != null)
        {
            writer.WriteString(PropName_redoLabel, valueRedoLabel);
        }
        writer.WriteBoolean(PropName_dirty, value.Dirty);
        string? valuePath = value.Path;
        if (valuePath != null)
        {
            writer.WriteString(PropName_path, valuePath);
        }
        writer.WriteNumber(PropName_nodeCount, value.NodeCount);
        writer.WriteNumber(PropName_edgeCount, value.EdgeCount);
        writer.WriteEndObject();
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] DocStateCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new() { Name = "CanUndo", ParameterType = typeof(bool), Position = 0, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new() { Name = "CanRedo", ParameterType = typeof(bool), Position = 1, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new() { Name = "UndoLabel", ParameterType = typeof(string), Position = 2, HasDefaultValue = false, DefaultValue = null, IsNullable = true },
        new() { Name = "RedoLabel", ParameterType = typeof(string), Position = 3, HasDefaultValue = false, DefaultValue = null, IsNullable = true },
        new() { Name = "Dirty", ParameterType = typeof(bool), Position = 4, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new() { Name = "Path", ParameterType = typeof(string), Position = 5, HasDefaultValue = false, DefaultValue = null, IsNullable = true },
        new() { Name = "NodeCount", ParameterType = typeof(int), Position = 6, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new() { Name = "EdgeCount", ParameterType = typeof(int), Position = 7, HasDefaultValue = false, DefaultValue = null, IsNullable = false }
    };

    /// <summary>Gets the <see cref="JsonTypeInfo{T}"/> for <see cref="global::Zensaren.Platform.EdgeDto"/>.</summary>
    public JsonTypeInfo<global::Zensaren.Platform.EdgeDto> EdgeDto => _EdgeDto ??= (JsonTypeInfo<global::Zensaren.Platform.EdgeDto>)Options.GetTypeInfo(typeof(global::Zensaren.Platform.EdgeDto));

    private JsonTypeInfo<global::Zensaren.Platform.EdgeDto> Create_EdgeDto(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zensaren.Platform.EdgeDto>(options, out JsonTypeInfo<global::Zensaren.Platform.EdgeDto> objectInfo))
        {
            var objectInfo0 = new JsonObjectInfoValues<global::Zensaren.Platform.EdgeDto>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Zensaren.Platform.EdgeDto((string)args[0], (string)args[1], (string)args[2], (string)args[3], (int)args[4], (int)args[5]),
                PropertyMetadataInitializer = _ => EdgeDtoPropInit(options),
                ConstructorParameterMetadataInitializer = EdgeDtoCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Zensaren.Platform.EdgeDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(int), typeof(int) }, modifiers: null),
                SerializeHandler = EdgeDtoSerializeHandler
            };

            objectInfo = JsonMetadataServices.CreateObjectInfo<global::Zensaren.Platform.EdgeDto>(options, objectInfo0);
            objectInfo.NumberHandling = null;
        }

        objectInfo.OriginatingResolver = this;
        return objectInfo;
    }
}
