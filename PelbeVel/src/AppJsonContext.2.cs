namespace PelbeVel
{
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Globalization;
    using global::System.IO;
    using global::System.Runtime.CompilerServices;
    using global::System.Text;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = true, PropertyNameCaseInsensitive = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(AppSettings))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(MultiSourcePreset))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(AnimationPresetList))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(GoStreamMessage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(string[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(WebApiHost.PlayerPlayRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(GoStreamProtocolFile))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(MidiMappingFile))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(ButtonActionFile))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(TriggerFile))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(PlayoutFile))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(PlayoutItemFile))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(PtzSettingsFile))]
    internal partial class AppJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
