using System.Text.Json.Serialization;
using WebApiHost;

namespace PelbeVel;

/// <summary>
/// Source-generated JSON context to replace reflection-based JsonSerializer.Deserialize
/// for all types used throughout the application. Required for AOT-safe metadata resolution.
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(MultiSourcePreset))]
[JsonSerializable(typeof(AnimationPresetList))]
[JsonSerializable(typeof(GoStreamMessage))]
[JsonSerializable(typeof(string[]))]
[JsonSerializable(typeof(PlayerPlayRequest))]
[JsonSerializable(typeof(GoStreamProtocolFile))]
[JsonSerializable(typeof(MidiMappingFile))]
[JsonSerializable(typeof(ButtonActionFile))]
[JsonSerializable(typeof(TriggerFile))]
[JsonSerializable(typeof(PlayoutFile))]
[JsonSerializable(typeof(PlayoutItemFile))]
[JsonSerializable(typeof(PtzSettingsFile))]
internal partial class AppJsonContext : JsonSerializerContext
{
}
