using System.Text.Json.Serialization;

namespace PelbeVel
{
    /// <summary>
    /// System.Text.Json 源生成器上下文。
    /// 改动此类后需要重新 Build 触发源生成器重新生成，否则运行时无法识别新类型。
    /// </summary>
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
}
