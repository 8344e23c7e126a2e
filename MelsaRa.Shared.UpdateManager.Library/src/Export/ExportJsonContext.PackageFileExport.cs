/*
 * Supplies System.Text.Json metadata for two export records so that they can be written and read
 * without runtime reflection over their members. For PackageFileExport, a property table gives ten
 * getters in a fixed order, and a parameter table lists the same ten names at positions 0 to 9.
 * Reading fills objects through a creator that takes an argument array indexed by those positions,
 * because every property setter throws. Writing goes through a direct writer that emits the
 * properties in a set order and hands enums and the Contents list to other type infos and handlers
 * of this context. PackageFilesExport gets its type info built on demand and then cached.
 */
#pragma warning disable CS8765, CS8766, CS8767
#pragma warning disable SYSLIB1104
#nullable enable
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using MelsaRa.Shared.UpdateManager.Library.History;
using MelsaRa.Shared.UpdateManager.Library.Packages;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.WindowsUpdate;

namespace MelsaRa.Shared.UpdateManager.Library.Export
{
    internal sealed partial class ExportJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Each entry's Getter casts the boxed object back to PackageFileExport and reads one
        /// property. Each Setter throws InvalidOperationException, so on read no property is
        /// assigned after construction. Values reach the object only through the parameterized
        /// creator, which matches JSON names against the parameter metadata in
        /// PackageFileExportCtorParamInit. Entry i here and parameter Position i describe the same
        /// property, so the two lists must change together.
        /// </summary>
        private static JsonPropertyInfo[] PackageFileExportPropInit(JsonSerializerOptions options)
        {
            // The size must equal the number of entries filled below. If an eleventh property is
            // added without growing this to 11, writing props[10] throws IndexOutOfRangeException.
            var props = new JsonPropertyInfo[10];

            // Converter and NumberHandling are null, so the serializer takes the string converter
            // and number handling from the options passed in. AttributeProviderFactory finds the
            // property by reflection only when attribute data is asked for, and it matches on the
            // runtime type string.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PackageFileExport),
                Converter = null,
                Getter = static obj => ((PackageFileExport)obj).FilePath,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FilePath",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PackageFileExport).GetProperty("FilePath", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), [], null),
            };

            // CreatePropertyInfo binds these values to the given options. Each JsonPropertyInfo
            // therefore belongs to one options instance and is rebuilt for any other.
            props[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // FilePath is flagged as not nullable for both getting and setting. When the options
            // enforce nullable annotations, a null FilePath on write or a JSON null on read raises
            // JsonException. With enforcement off, the flags have no effect.
            props[0].IsGetNullable = false;
            props[0].IsSetNullable = false;

            // FileType is an enum, a value type, so it needs no nullability flags. How it appears
            // in JSON, as a number or a name, depends on the converter the options hold for
            // PackageFileType.
            var info1 = new JsonPropertyInfoValues<global::MelsaRa.Shared.UpdateManager.Library.Packages.PackageFileType>
            {
                // Properties are declared public, non-virtual and plain, not extension data. As a
                // result, each one maps one to one to a JSON property named by PropertyName, since
                // JsonPropertyName is null.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PackageFileExport),
                Converter = null,
                Getter = static obj => ((PackageFileExport)obj).FileType,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FileType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PackageFileExport).GetProperty("FileType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::MelsaRa.Shared.UpdateManager.Library.Packages.PackageFileType), [], null),
            };

            // The Applicability enum follows the same rules as FileType: value type, no
            // nullability flags, converter chosen from the options.
            props[1] = JsonMetadataServices.CreatePropertyInfo<global::MelsaRa.Shared.UpdateManager.Library.Packages.PackageFileType>(options, info1);

            // The Applicability property has the same name as its enum type, so the Getter and the
            // typeof in AttributeProviderFactory both refer to that enum.
            var info2 = new JsonPropertyInfoValues<global::MelsaRa.Shared.UpdateManager.Library.Packages.Applicability>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PackageFileExport),
                Converter = null,
                Getter = static obj => ((PackageFileExport)obj).Applicability,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Applicability",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PackageFileExport).GetProperty("Applicability", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::MelsaRa.Shared.UpdateManager.Library.Packages.Applicability), [], null),
            };

            props[2] = JsonMetadataServices.CreatePropertyInfo<global::MelsaRa.Shared.UpdateManager.Library.Packages.Applicability>(options, info2);

            // KbArticleId is declared string?, and unlike FilePath its nullability flags are left
            // at their defaults. A null value is therefore accepted both when writing and when
            // reading, whatever the options say about nullable annotations.
            var info3 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PackageFileExport),
                Converter = null,
                Getter = static obj => ((PackageFileExport)obj).KbArticleId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "KbArticleId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PackageFileExport).GetProperty("KbArticleId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), [], null),
            };

            // KbArticleId, Title and Message are all nullable strings built the same way. Their
            // parameter entries also carry IsNullable = true.
            props[3] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);

            var info4 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PackageFileExport),
                Converter = null,
                Getter = static obj => ((PackageFileExport)obj).Title,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Title",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PackageFileExport).GetProperty("Title", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), [], null),
            };

            props[4] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info4);

            // Kind is the UpdateKind enum. It becomes props[5] and matches constructor Position 5.
            var info5 = new JsonPropertyInfoValues<global::MelsaRa.Shared.UpdateManager.Library.Packages.UpdateKind>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PackageFileExport),
                Converter = null,
                Getter = static obj => ((PackageFileExport)obj).Kind,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PackageFileExport).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::MelsaRa.Shared.UpdateManager.Library.Packages.UpdateKind), [], null),
            };

            props[5] = JsonMetadataServices.CreatePropertyInfo<global::MelsaRa.Shared.UpdateManager.Library.Packages.UpdateKind>(options, info5);

            // The property is named Restart while its type is RestartBehavior. The JSON name
            // follows the property, "Restart", not the type.
            var info6 = new JsonPropertyInfoValues<global::MelsaRa.Shared.UpdateManager.Library.Packages.RestartBehavior>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PackageFileExport),
                Converter = null,
                Getter = static obj => ((PackageFileExport)obj).Restart,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Restart",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PackageFileExport).GetProperty("Restart", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::MelsaRa.Shared.UpdateManager.Library.Packages.RestartBehavior), [], null),
            };

            props[6] = JsonMetadataServices.CreatePropertyInfo<global::MelsaRa.Shared.UpdateManager.Library.Packages.RestartBehavior>(options, info6);

            // SizeBytes is a long with NumberHandling null, so whether it may be read from a
            // quoted string depends only on the options. For example, "1024" in quotes is rejected
            // unless the options allow reading numbers from strings.
            var info7 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PackageFileExport),
                Converter = null,
                Getter = static obj => ((PackageFileExport)obj).SizeBytes,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SizeBytes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PackageFileExport).GetProperty("SizeBytes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), [], null),
            };

            props[7] = JsonMetadataServices.CreatePropertyInfo<long>(options, info7);

            // Message is the last nullable string. A missing or null Message in JSON leaves the
            // creator's argument at null.
            var info8 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PackageFileExport),
                Converter = null,
                Getter = static obj => ((PackageFileExport)obj).Message,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Message",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PackageFileExport).GetProperty("Message", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), [], null),
            };

            props[8] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info8);

            // Contents is typed as IReadOnlyList of PackageFileContentExport. On read, the list
            // converter from the options builds the concrete list, and each element is described
            // by that element type's own metadata.
            var info9 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::MelsaRa.Shared.UpdateManager.Library.Export.PackageFileContentExport>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(PackageFileExport),
                Converter = null,
                Getter = static obj => ((PackageFileExport)obj).Contents,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Contents",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(PackageFileExport).GetProperty("Contents", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::MelsaRa.Shared.UpdateManager.Library.Export.PackageFileContentExport>), [], null),
            };

            props[9] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::MelsaRa.Shared.UpdateManager.Library.Export.PackageFileContentExport>>(options, info9);
            // Like FilePath, Contents is marked not nullable on both sides. When nullable
            // annotations are enforced, a null list or a JSON null for "contents" raises
            // JsonException, while an empty array [] is fine.
            props[9].IsGetNullable = false;
            props[9].IsSetNullable = false;

            return props;
        }

        /// <summary>
        /// This direct writer is an alternative to the metadata-driven path and writes the ten
        /// properties in a fixed order. The PropName_ fields provide the property names, so the
        /// JSON key text comes from them and not from PropertyName above.
        /// </summary>
        private void PackageFileExportSerializeHandler(Utf8JsonWriter writer, PackageFileExport? value)
        {
            // A null root object is written as the JSON literal null and no properties are
            // emitted. This keeps a null PackageFileExport, for example inside a Files list, valid
            // JSON.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // WriteString writes a JSON null when its string value is null. This writer therefore
            // does not itself enforce the non-nullable flag set on FilePath.
            writer.WriteString(PropName_filePath, value.FilePath);
            writer.WritePropertyName(PropName_fileType);
            // JsonSerializer.Serialize writes only a value, so WritePropertyName must come first.
            // Passing the context's PackageFileType type info applies whatever converter that enum
            // is configured with.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.FileType, PackageFileType);
            writer.WritePropertyName(PropName_applicability);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Applicability, Applicability);
            // Nullable strings need no special case. A null KbArticleId, for instance, comes out
            // as "…": null and the property is not dropped.
            writer.WriteString(PropName_kbArticleId, value.KbArticleId);
            writer.WriteString(PropName_title, value.Title);
            writer.WritePropertyName(PropName_kind);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Kind, UpdateKind);
            writer.WritePropertyName(PropName_restart);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Restart, RestartBehavior);
            // WriteNumber emits the long as a bare JSON number, so 1048576 is written as 1048576.
            // This call does not consult the options' number handling.
            writer.WriteNumber(PropName_sizeBytes, value.SizeBytes);
            writer.WriteString(PropName_message, value.Message);
            writer.WritePropertyName(PropName_contents);
            // Contents is passed to the list handler for IReadOnlyList of
            // PackageFileContentExport. That handler must write exactly one JSON value, an array
            // or null, so that the object stays well formed before WriteEndObject.
            IReadOnlyListPackageFileContentExportSerializeHandler(writer, value.Contents);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Position is the index into the argument array given to the object creator. Name is
        /// matched against incoming JSON property names, so a JSON "Title" fills args[4].
        /// IsMemberInitializer = true means the values are set through an object initializer on a
        /// parameterless constructor, not passed to a real constructor. IsNullable = true appears
        /// only on KbArticleId, Title and Message.
        /// </summary>
        private static JsonParameterInfoValues[] PackageFileExportCtorParamInit() => [
            new JsonParameterInfoValues
            {
                // The parameter at position 0 is FilePath with IsNullable false. This matches
                // props[0] and its non-nullable flags.
                Name = "FilePath",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "FileType",
                ParameterType = typeof(global::MelsaRa.Shared.UpdateManager.Library.Packages.PackageFileType),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Applicability",
                ParameterType = typeof(global::MelsaRa.Shared.UpdateManager.Library.Packages.Applicability),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "KbArticleId",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Title",
                ParameterType = typeof(string),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Kind",
                ParameterType = typeof(global::MelsaRa.Shared.UpdateManager.Library.Packages.UpdateKind),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Restart",
                ParameterType = typeof(global::MelsaRa.Shared.UpdateManager.Library.Packages.RestartBehavior),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "SizeBytes",
                ParameterType = typeof(long),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Message",
                ParameterType = typeof(string),
                Position = 8,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Contents",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::MelsaRa.Shared.UpdateManager.Library.Export.PackageFileContentExport>),
                Position = 9,
                IsNullable = false,
                IsMemberInitializer = true
            }
        ];

        /// <summary>
        /// The first access asks Options for the type info, which resolves through this context and
        /// reaches Create_PackageFilesExport. The result is cast and stored in _PackageFilesExport,
        /// and later accesses return the cached instance because of ??=.
        /// </summary>
        public JsonTypeInfo<PackageFilesExport> PackageFilesExport => _PackageFilesExport ??= (JsonTypeInfo<PackageFilesExport>)Options.GetTypeInfo(typeof(PackageFilesExport));
        
        /// <summary>
        /// Builds the type info for PackageFilesExport, the wrapper that holds a schema string, a
        /// UTC timestamp and the list of PackageFileExport items. The property and parameter
        /// initializers it names are called lazily by the serializer, not here.
        /// </summary>
        private JsonTypeInfo<PackageFilesExport> Create_PackageFilesExport(JsonSerializerOptions options)
        {
            // If the options carry a custom converter for PackageFilesExport, this call returns a
            // type info that wraps that converter. The metadata below is then skipped entirely.
            if (!TryGetTypeInfoForRuntimeCustomConverter<PackageFilesExport>(options, out JsonTypeInfo<PackageFilesExport> jsonTypeInfo))
            {
                // ObjectCreator is null, so no parameterless creation path is offered. Reading
                // always goes through ObjectWithParameterizedConstructorCreator, which takes
                // args[0] as Schema, args[1] as GeneratedUtc (unboxed to DateTime) and args[2] as
                // Files. These indexes must match the positions in
                // PackageFilesExportCtorParamInit, or a cast throws InvalidCastException.
                var objectInfo = new JsonObjectInfoValues<PackageFilesExport>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new PackageFilesExport(){Schema = ((string)args[0]), GeneratedUtc = ((global::System.DateTime)args[1]), Files = ((global::System.Collections.Generic.IReadOnlyList<global::MelsaRa.Shared.UpdateManager.Library.Export.PackageFileExport>)args[2])},
                    PropertyMetadataInitializer = _ => PackageFilesExportPropInit(options),
                    ConstructorParameterMetadataInitializer = PackageFilesExportCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(PackageFilesExport).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, [], null),
                    SerializeHandler = PackageFilesExportSerializeHandler
                };

                // CreateObjectInfo joins the creator, the property and parameter initializers, and
                // the direct writer PackageFilesExportSerializeHandler into one type info bound to
                // these options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<PackageFilesExport>(options, objectInfo);
                // Number handling is cleared at the type level, so any quoted-number behaviour
                // comes from the options or from individual properties.
                jsonTypeInfo.NumberHandling = null;
            }

            // This runs on both paths, including the custom-converter case. It records this
            // context as the resolver that produced the type info, which the serializer uses to
            // check that type infos come from the expected resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS8765, CS8766, CS8767
#pragma warning restore SYSLIB1104
