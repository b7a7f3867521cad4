using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeVel;

[JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(MultiSourcePreset))]
[JsonSerializable(typeof(AnimationPresetList))]
[JsonSerializable(typeof(GoStreamMessage))]
[JsonSerializable(typeof(string[]))]
[JsonSerializable(typeof(WebApiHost.PlayerPlayRequest))]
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
