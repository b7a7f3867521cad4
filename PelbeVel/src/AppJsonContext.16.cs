using System.Text.Json.Serialization;

namespace PelbeVel;

/// <summary>
/// Source-generated System.Text.Json context covering the app's own config
/// types (AppSettings and the MultiSource preset files).
///
/// Regenerates at C#-compile time via [JsonSerializable] attributes.
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(MultiSourcePreset))]
[JsonSerializable(typeof(AnimationPresetList))]
[JsonSerializable(typeof(GoStreamMessage))]
[JsonSerializable(typeof(string[]))]
[JsonSerializable(typeof(WebApiHost.PlayerPlayRequest))]
// JsonEditor file models
[JsonSerializable(typeof(GoStreamProtocolFile))]
[JsonSerializable(typeof(MidiMappingFile))]
[JsonSerializable(typeof(ButtonActionFile))]
[JsonSerializable(typeof(TriggerFile))]
[JsonSerializable(typeof(PlayoutFile))]
[JsonSerializable(typeof(PlayoutItemFile))]
[JsonSerializable(typeof(PtzSettingsFile))]
internal partial class AppJsonContext : JsonSerializerContext { }
