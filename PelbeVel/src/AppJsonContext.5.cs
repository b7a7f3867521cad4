using System.Text.Json.Serialization;

namespace PelbeVel;

/// <summary>
/// Source-generated JSON metadata for the app's serialized types.
/// 
/// This enables trimming of System.Text.Json reflection usage by generating contract metadata at compile time.
/// After changing JSON model types or adding new root types, regenerate/update the [JsonSerializable] list below.
/// </summary>
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, WriteIndented = true)]
// Settings/object parts
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(MultiSourcePreset))]
[JsonSerializable(typeof(AnimationPresetList))]
[JsonSerializable(typeof(GoStreamMessage))]
[JsonSerializable(typeof(string[]))]
// Extra DTOs used by hosts/apis
[JsonSerializable(typeof(WebApiHost.PlayerPlayRequest))]
// Protocol/config files (import/export, transfer)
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
