/*
 * Supplies compile-time generated System.Text.Json metadata for every type listed below, so those
 * types can be serialized and deserialized through this context without runtime reflection.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WebApiHost;

namespace PelbeVel
{
    // The camel-case policy covers all generated metadata, so a property such as ChannelId is
    // written and read as "channelId"; changing it renames every field on the wire.
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(JsonElement))]
    // Strongly-typed DTOs (kept explicit so the generator emits their metadata).
    [JsonSerializable(typeof(WsBusMessage))]
    [JsonSerializable(typeof(WsInputsMessage))]
    [JsonSerializable(typeof(WsPlayerItemsMessage))]
    [JsonSerializable(typeof(WsPlayerActiveMessage))]
    [JsonSerializable(typeof(InputItem[]))]
    [JsonSerializable(typeof(PlayerItem[]))]
    [JsonSerializable(typeof(WsMacroItemsMessage))]
    [JsonSerializable(typeof(WsMacroStateMessage))]
    [JsonSerializable(typeof(MacroItem[]))]
    [JsonSerializable(typeof(MacroRunRequest))]
    [JsonSerializable(typeof(WsMsAnimationMessage))]
    [JsonSerializable(typeof(MsAnimationItem[]))]
    [JsonSerializable(typeof(MsAnimationPlayRequest))]
    [JsonSerializable(typeof(WsMsAnimationActiveMessage))]
    [JsonSerializable(typeof(WsAudioChannelsMessage))]
    [JsonSerializable(typeof(WsAudioMetersMessage))]
    [JsonSerializable(typeof(AudioChannelItem[]))]
    [JsonSerializable(typeof(AudioFaderRequest))]
    [JsonSerializable(typeof(AudioEnableRequest))]
    [JsonSerializable(typeof(AudioChannelRequest))]
    [JsonSerializable(typeof(ControlResponse))]
    [JsonSerializable(typeof(ControlCatalog))]
    [JsonSerializable(typeof(WsPlayoutItemsMessage))]
    [JsonSerializable(typeof(WsPlayoutStateMessage))]
    [JsonSerializable(typeof(PlayoutPlayRequest))]
    internal partial class WebJsonContext : JsonSerializerContext {}
}
