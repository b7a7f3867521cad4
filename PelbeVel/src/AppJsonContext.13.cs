/*
 * Supplies System.Text.Json with metadata for the trigger file, three trigger enums, the video
 * download settings and the video input snapshot, so these settings can be written to JSON files
 * and read back. Each object type gets a Create_ method that builds its type info and a PropInit
 * method that lists its properties with getters and setters. Object types also get a
 * SerializeHandler that writes the fields in a fixed order. The public properties fetch each type
 * info once from the context's Options and keep it in a backing field for later calls.
 */
#pragma warning disable CS8669, IDE0060, IDE0059, IDE0161, CA1859, IDE0028, CA1869
namespace PelbeVel
{
    internal partial class AppJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the metadata for TriggerFile: how to create an empty instance, which properties
        /// it has and how to write it. The options passed in are captured so the property list is
        /// built later with the same options.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelbeVel.TriggerFile> Create_TriggerFile(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When this call reports true, its out value is used as is and the object metadata
            // below is never built. Either way the result still gets the resolver stamp further
            // down.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::PelbeVel.TriggerFile>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelbeVel.TriggerFile> jsonTypeInfo))
            {
                // No parameterized constructor is registered, so reading always creates an empty
                // TriggerFile through ObjectCreator and then fills it through the property setters
                // from TriggerFilePropInit.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::PelbeVel.TriggerFile> objectInfo = new()
                {
                    ObjectCreator = static () => new global::PelbeVel.TriggerFile(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TriggerFilePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = TriggerFileSerializeHandler,
                };

                // The property list is not built here: PropertyMetadataInitializer is a delegate,
                // so TriggerFilePropInit runs only when the library asks for the properties.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::PelbeVel.TriggerFile>(options, objectInfo);
                // Null leaves number handling for this type to whatever the options specify.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches so the returned type info always names this context as the
            // resolver it came from, including when it came from the earlier check.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the four serialized properties of TriggerFile in the order Version, Enabled,
        /// SortAlphabetically, Triggers. The array length must equal the number of entries filled
        /// in, and each index is written exactly once.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TriggerFilePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Sized for exactly four entries. Adding a property to TriggerFile needs both a larger
            // array and a new entry, or the extra property is neither read nor written.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            // JsonPropertyName is null, so the JSON key comes from PropertyName ("Version"),
            // subject to any naming policy in the options. A null IgnoreCondition defers to the
            // options' ignore rules.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelbeVel.TriggerFile),
                Converter = null,
                Getter = static obj => ((global::PelbeVel.TriggerFile)obj).Version,
                Setter = static (obj, value) => ((global::PelbeVel.TriggerFile)obj).Version = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Version",
                JsonPropertyName = null,
            };
            // CreatePropertyInfo binds the getter and setter to the given options. Reading calls
            // the setter on the instance made by ObjectCreator.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // Enabled is a plain bool, so a missing key in the JSON leaves whatever value the
            // TriggerFile constructor gave it.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelbeVel.TriggerFile),
                Converter = null,
                Getter = static obj => ((global::PelbeVel.TriggerFile)obj).Enabled,
                Setter = static (obj, value) => ((global::PelbeVel.TriggerFile)obj).Enabled = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Enabled",
                JsonPropertyName = null,
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);
            // Same shape as Enabled, for the SortAlphabetically flag.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelbeVel.TriggerFile),
                Converter = null,
                Getter = static obj => ((global::PelbeVel.TriggerFile)obj).SortAlphabetically,
                Setter = static (obj, value) => ((global::PelbeVel.TriggerFile)obj).SortAlphabetically = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SortAlphabetically",
                JsonPropertyName = null,
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);
            // Triggers is a List of TriggerDef. When reading, the setter replaces the whole list
            // with the one read from JSON, rather than adding to an existing list.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::PelbeVel.TriggerDef>> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelbeVel.TriggerFile),
                Converter = null,
                Getter = static obj => ((global::PelbeVel.TriggerFile)obj).Triggers,
                Setter = static (obj, value) => ((global::PelbeVel.TriggerFile)obj).Triggers = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Triggers",
                JsonPropertyName = null,
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::PelbeVel.TriggerDef>>(options, info3);

            // The caller receives the array with all four slots filled; the slot order matches the
            // write order in TriggerFileSerializeHandler.
            return properties;
        }

        /// <summary>
        /// Writes a TriggerFile as one JSON object. The keys come from the PropName_ fields, and
        /// the order matches the property list. For example, a file with Enabled true, sorting off
        /// and no triggers yields Version, then "Enabled":true, then "SortAlphabetically":false,
        /// then the Triggers value.
        /// </summary>
        private void TriggerFileSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::PelbeVel.TriggerFile value)
        {
            // A null TriggerFile becomes the JSON literal null instead of an object, so no
            // property is read from a null reference.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // If Version is null, the writer's string overload emits a JSON null for this key
            // rather than failing.
            writer.WriteString(PropName_Version, value.Version);
            writer.WriteBoolean(PropName_Enabled, value.Enabled);
            writer.WriteBoolean(PropName_SortAlphabetically, value.SortAlphabetically);
            // The key must be written before the value. The list writer below only emits a value,
            // and the JSON writer expects a value right after a property name.
            writer.WritePropertyName(PropName_Triggers);
            // Writing the list goes to ListTriggerDefSerializeHandler, which is given the writer
            // positioned after the Triggers key.
            ListTriggerDefSerializeHandler(writer, value.Triggers);

            // Closes the object opened above. Every early return happens before WriteStartObject,
            // so start and end always pair up.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Fetches the TriggerKind type info from Options on first use and stores it in
        /// _TriggerKind. Later reads return the stored instance without asking the options again.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelbeVel.TriggerKind> TriggerKind
        {
            get => _TriggerKind ?? (_TriggerKind = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelbeVel.TriggerKind>)Options.GetTypeInfo(typeof(global::PelbeVel.TriggerKind)));
        }

        /// <summary>
        /// TriggerKind is written as a single value, not as an object, so no property list or write
        /// handler is built for it.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelbeVel.TriggerKind> Create_TriggerKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::PelbeVel.TriggerKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelbeVel.TriggerKind> jsonTypeInfo))
            {
                // Uses the library's enum converter for these options. By default that converter
                // reads and writes the enum's underlying number.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::PelbeVel.TriggerKind>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::PelbeVel.TriggerKind>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Same cached lookup as TriggerKind, stored in _TriggerTimeMode.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelbeVel.TriggerTimeMode> TriggerTimeMode
        {
            get => _TriggerTimeMode ?? (_TriggerTimeMode = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelbeVel.TriggerTimeMode>)Options.GetTypeInfo(typeof(global::PelbeVel.TriggerTimeMode)));
        }

        /// <summary>
        /// Value metadata for TriggerTimeMode, built exactly like the TriggerKind case.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelbeVel.TriggerTimeMode> Create_TriggerTimeMode(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::PelbeVel.TriggerTimeMode>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelbeVel.TriggerTimeMode> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::PelbeVel.TriggerTimeMode>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::PelbeVel.TriggerTimeMode>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Same cached lookup, stored in _TriggerValueMatch.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelbeVel.TriggerValueMatch> TriggerValueMatch
        {
            get => _TriggerValueMatch ?? (_TriggerValueMatch = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelbeVel.TriggerValueMatch>)Options.GetTypeInfo(typeof(global::PelbeVel.TriggerValueMatch)));
        }

        /// <summary>
        /// Value metadata for TriggerValueMatch, again using the enum converter taken from the
        /// options.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelbeVel.TriggerValueMatch> Create_TriggerValueMatch(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::PelbeVel.TriggerValueMatch>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelbeVel.TriggerValueMatch> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::PelbeVel.TriggerValueMatch>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::PelbeVel.TriggerValueMatch>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Cached lookup for the video download settings type info, stored in
        /// _VideoDownloadSettings after the first read.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelbeVel.VideoDownloadSettings> VideoDownloadSettings
        {
            get => _VideoDownloadSettings ?? (_VideoDownloadSettings = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelbeVel.VideoDownloadSettings>)Options.GetTypeInfo(typeof(global::PelbeVel.VideoDownloadSettings)));
        }

        /// <summary>
        /// Builds the VideoDownloadSettings metadata the same way as TriggerFile: an empty object
        /// from ObjectCreator, properties set one by one, and a dedicated write handler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelbeVel.VideoDownloadSettings> Create_VideoDownloadSettings(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::PelbeVel.VideoDownloadSettings>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelbeVel.VideoDownloadSettings> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::PelbeVel.VideoDownloadSettings> objectInfo = new()
                {
                    ObjectCreator = static () => new global::PelbeVel.VideoDownloadSettings(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => VideoDownloadSettingsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = VideoDownloadSettingsSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::PelbeVel.VideoDownloadSettings>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// VideoDownloadSettings has a single serialized property, DownloadDir. Any other member of
        /// the type is ignored in both directions.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] VideoDownloadSettingsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            // The DownloadDir string maps to the key "DownloadDir", unless the options apply a
            // naming policy.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelbeVel.VideoDownloadSettings),
                Converter = null,
                Getter = static obj => ((global::PelbeVel.VideoDownloadSettings)obj).DownloadDir,
                Setter = static (obj, value) => ((global::PelbeVel.VideoDownloadSettings)obj).DownloadDir = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DownloadDir",
                JsonPropertyName = null,
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            return properties;
        }

        /// <summary>
        /// Writes the settings as an object holding only DownloadDir, or the JSON literal null for
        /// a null instance.
        /// </summary>
        private void VideoDownloadSettingsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::PelbeVel.VideoDownloadSettings value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // A null DownloadDir is written as a JSON null, so reading the file back gives null
            // again rather than an empty string.
            writer.WriteString(PropName_DownloadDir, value.DownloadDir);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Cached lookup for the VideoInputSnapshot type info, stored in _VideoInputSnapshot.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelbeVel.VideoInputSnapshot> VideoInputSnapshot
        {
            get => _VideoInputSnapshot ?? (_VideoInputSnapshot = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelbeVel.VideoInputSnapshot>)Options.GetTypeInfo(typeof(global::PelbeVel.VideoInputSnapshot)));
        }

        /// <summary>
        /// Object metadata for VideoInputSnapshot, following the same steps as the other object
        /// types. Its property list and write routine are VideoInputSnapshotPropInit and
        /// VideoInputSnapshotSerializeHandler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelbeVel.VideoInputSnapshot> Create_VideoInputSnapshot(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::PelbeVel.VideoInputSnapshot>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelbeVel.VideoInputSnapshot> jsonTypeInfo))
            {
                // Reading needs a parameterless VideoInputSnapshot constructor, because
                // ObjectCreator calls it and no parameterized creator is given.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::PelbeVel.VideoInputSnapshot> objectInfo = new()
                {
                    ObjectCreator = static () => new global::PelbeVel.VideoInputSnapshot(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => VideoInputSnapshotPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    SerializeHandler = VideoInputSnapshotSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::PelbeVel.VideoInputSnapshot>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks this context as the origin of the snapshot's type info on both branches, as
            // the other Create_ methods do.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS8669, IDE0060, IDE0059, IDE0161, CA1859, IDE0028, CA1869
