#nullable enable

#pragma warning disable CS0618 // Ignore obsolete usages in generated code.
#pragma warning disable CA1507 // Ignore "Use nameof" here, because those strings are only used for CreatePropertyInfo
#pragma warning disable IDE0011

namespace MelsaRa.Shared.UpdateManager.Library.Export
{
    using System;
    using System.Buffers;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;
    using global::MelsaRa.Shared.UpdateManager.Library.History;
    using global::MelsaRa.Shared.UpdateManager.Library.Packages;
    using global::MelsaRa.Shared.UpdateManager.Library.Results;
    using global::MelsaRa.Shared.UpdateManager.Library.Targets;
    using global::MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Converters = new Type[]
        {
            typeof(JsonStringEnumConverter<UpdateTargetKind>),
            typeof(JsonStringEnumConverter<OsVersionSource>),
            typeof(JsonStringEnumConverter<PackageState>),
            typeof(JsonStringEnumConverter<PackageReleaseType>),
            typeof(JsonStringEnumConverter<UpdateKind>),
            typeof(JsonStringEnumConverter<RestartBehavior>),
            typeof(JsonStringEnumConverter<RemovalHint>),
            typeof(JsonStringEnumConverter<OperationType>),
            typeof(JsonStringEnumConverter<ItemOutcome>),
            typeof(JsonStringEnumConverter<WuSearchScope>),
            typeof(JsonStringEnumConverter<WuUpdateType>),
            typeof(JsonStringEnumConverter<WuHistoryOperation>),
            typeof(JsonStringEnumConverter<WuResultCode>),
            typeof(JsonStringEnumConverter<WuServer>),
            typeof(JsonStringEnumConverter<PackageFileType>),
            typeof(JsonStringEnumConverter<Applicability>),
        })]
    [JsonSerializable(typeof(InstalledUpdatesExport))]
    [JsonSerializable(typeof(HistoryExport))]
    [JsonSerializable(typeof(WuUpdatesExport))]
    [JsonSerializable(typeof(WuHistoryExport))]
    [JsonSerializable(typeof(PackageFilesExport))]
    [System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.37416")]
    internal sealed partial class ExportJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;

        private JsonTypeInfo<ExportProperty>? _ExportProperty;
        private JsonTypeInfo<ExportTarget>? _ExportTarget;
        private JsonTypeInfo<HistoryEntryExport>? _HistoryEntryExport;
        private JsonTypeInfo<HistoryExport>? _HistoryExport;
        private JsonTypeInfo<InstalledUpdateExport>? _InstalledUpdateExport;
        private JsonTypeInfo<InstalledUpdatesExport>? _InstalledUpdatesExport;
        private JsonTypeInfo<PackageFileContentExport>? _PackageFileContentExport;
        private JsonTypeInfo<PackageFileExport>? _PackageFileExport;
        private JsonTypeInfo<PackageFilesExport>? _PackageFilesExport;
        private JsonTypeInfo<WuHistoryEntryExport>? _WuHistoryEntryExport;
        private JsonTypeInfo<WuHistoryExport>? _WuHistoryExport;
        private JsonTypeInfo<WuUpdateExport>? _WuUpdateExport;
        private JsonTypeInfo<WuUpdatesExport>? _WuUpdatesExport;
        private JsonTypeInfo<OperationType>? _OperationType;
        private JsonTypeInfo<Applicability>? _Applicability;
        private JsonTypeInfo<PackageFileType>? _PackageFileType;
        private JsonTypeInfo<PackageReleaseType>? _PackageReleaseType;
        private JsonTypeInfo<PackageState>? _PackageState;
        private JsonTypeInfo<PackageState?>? _NullablePackageState;
        private JsonTypeInfo<RemovalHint>? _RemovalHint;
        private JsonTypeInfo<RestartBehavior>? _RestartBehavior;
        private JsonTypeInfo<UpdateKind>? _UpdateKind;
        private JsonTypeInfo<UpdateKind?>? _NullableUpdateKind;
        private JsonTypeInfo<ItemOutcome>? _ItemOutcome;
        private JsonTypeInfo<OsVersionSource>? _OsVersionSource;
        private JsonTypeInfo<UpdateTargetKind>? _UpdateTargetKind;
        private JsonTypeInfo<WuHistoryOperation>? _WuHistoryOperation;
        private JsonTypeInfo<WuResultCode>? _WuResultCode;
        private JsonTypeInfo<WuSearchScope>? _WuSearchScope;
        private JsonTypeInfo<WuServer>? _WuServer;
        private JsonTypeInfo<WuUpdateType>? _WuUpdateType;
        private JsonTypeInfo<IReadOnlyList<ExportFeature>>? _IReadOnlyListExportFeature;
        private JsonTypeInfo<IReadOnlyList<ExportProperty>>? _IReadOnlyListExportProperty;
        private JsonTypeInfo<IReadOnlyList<HistoryEntryExport>>? _IReadOnlyListHistoryEntryExport;
        private JsonTypeInfo<IReadOnlyList<InstalledUpdateExport>>? _IReadOnlyListInstalledUpdateExport;
        private JsonTypeInfo<IReadOnlyList<PackageFileContentExport>>? _IReadOnlyListPackageFileContentExport;
        private JsonTypeInfo<IReadOnlyList<PackageFileExport>>? _IReadOnlyListPackageFileExport;
        private JsonTypeInfo<IReadOnlyList<WuHistoryEntryExport>>? _IReadOnlyListWuHistoryEntryExport;
        private JsonTypeInfo<IReadOnlyList<WuUpdateExport>>? _IReadOnlyListWuUpdateExport;
        private JsonTypeInfo<IReadOnlyList<string>>? _IReadOnlyListString;
        private JsonTypeInfo<DateTime>? _DateTime;
        private JsonTypeInfo<DateTime?>? _NullableDateTime;
        private JsonTypeInfo<Guid>? _Guid;
        private JsonTypeInfo<int>? _Int32;
        private JsonTypeInfo<int?>? _NullableInt32;
        private JsonTypeInfo<long>? _Int64;
        private JsonTypeInfo<string>? _String;

        private JsonTypeInfo<bool>? _Boolean;

        /// <summary>
        /// Defines the type information for the <see langword="bool"/> type.
        /// </summary>
        public JsonTypeInfo<bool> Boolean
        {
            get => _Boolean ??= (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));
        }

        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private JsonTypeInfo<bool?>? _NullableBoolean;

        /// <summary>
        /// Defines the type information for the <see langword="bool?"/> type.
        /// </summary>
        public JsonTypeInfo<bool?> NullableBoolean
        {
            get => _NullableBoolean ??= (JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?));
        }

        private JsonTypeInfo<bool?> Create_NullableBoolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out JsonTypeInfo<bool?> jsonTypeInfo))
            {
                JsonConverter<bool?> converter = JsonMetadataServices.GetNullableConverter<bool>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private JsonTypeInfo<ExportFeature>? _ExportFeature;

        /// <summary>
        /// Defines the type information for the <see cref="global::MelsaRa.Shared.UpdateManager.Library.Export.ExportFeature"/> type.
        /// </summary>
        public JsonTypeInfo<ExportFeature> ExportFeature
        {
            get => _ExportFeature ??= (JsonTypeInfo<ExportFeature>)Options.GetTypeInfo(typeof(ExportFeature));
        }

        private JsonTypeInfo<ExportFeature> Create_ExportFeature(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter(options, out JsonTypeInfo<ExportFeature> jsonTypeInfo))
            {
                JsonObjectInfoValues<ExportFeature> objectInfo = new JsonObjectInfoValues<ExportFeature>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new ExportFeature { Name = (string)args[0]!, State = (global::MelsaRa.Shared.UpdateManager.Library.Packages.PackageState)args[1]! },
                    PropertyMetadataInitializer = _ => ExportFeaturePropInit(options),
                    ConstructorParameterMetadataInitializer = ExportFeatureCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(ExportFeature).GetConstructor(InstanceMemberBindingFlags, binder: null, [], null),
                    SerializeHandler = ExportFeatureSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] ExportFeaturePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[2];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ExportFeature),
                Converter = null,
                Getter = static obj => ((ExportFeature)obj).Name,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                // Property metadata
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ExportFeature).GetProperty("Name", InstanceMemberBindingFlags, null, typeof(string), [], null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<global::MelsaRa.Shared.UpdateManager.Library.Packages.PackageState>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ExportFeature),
                Converter = null,
                Getter = static obj => ((ExportFeature)obj).State,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                // Property metadata
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "State",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ExportFeature).GetProperty("State", InstanceMemberBindingFlags, null, typeof(global::MelsaRa.Shared.UpdateManager.Library.Packages.PackageState), [], null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            return properties;
        }

        private void ExportFeatureSerializeHandler(Utf8JsonWriter writer, ExportFeature? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_name, value.Name);
            writer.WritePropertyName(PropName_state);
            JsonSerializer.Serialize(writer, value.State, PackageState);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] ExportFeatureCtorParamInit() => [
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "State",
                ParameterType = typeof(global::MelsaRa.Shared.UpdateManager.Library.Packages.PackageState),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        ];

        private JsonTypeInfo<ExportOs>? _ExportOs;

        /// <summary>
        /// Defines the type information for the <see cref="global::MelsaRa.Shared.UpdateManager.Library.Export.ExportOs"/> type.
        /// </summary>
        public JsonTypeInfo<ExportOs> ExportOs
        {
            get => _ExportOs ??= (JsonTypeInfo<ExportOs>)Options.GetTypeInfo(typeof(ExportOs));
        }

        private JsonTypeInfo<ExportOs> Create_ExportOs(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter(options, out JsonTypeInfo<ExportOs> jsonTypeInfo))
            {
                JsonObjectInfoValues<ExportOs> objectInfo = new JsonObjectInfoValues<ExportOs>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new ExportOs { Version = (string)args[0]!, Ubr = (int?)args[1], ProductName = (string)args[2]!, DisplayVersion = (string)args[3]!, EditionId = (string)args[4]!, Architecture = (string)args[5]!, Source = (global::MelsaRa.Shared.UpdateManager.Library.Targets.OsVersionSource)args[6]! },
                    PropertyMetadataInitializer = _ => ExportOsPropInit(options),
                    ConstructorParameterMetadataInitializer = ExportOsCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(ExportOs).GetConstructor(InstanceMemberBindingFlags, binder: null, [], null),
                    SerializeHandler = ExportOsSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
