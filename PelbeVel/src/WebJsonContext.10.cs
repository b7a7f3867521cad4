/*
 * Supplies compile-time System.Text.Json metadata for the web remote-control messages, so
 * serializer calls using this context handle only the listed types and types reachable through
 * their properties.
 */
using System.Text.Json.Serialization;

namespace PelbeVel;

// Camel case turns a property such as PlayerId into playerId for both writing and reading;
// JsonElement is listed so untyped JSON can pass through this context too.
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(System.Text.Json.JsonElement))]
[JsonSerializable(typeof(WebApiHost.WsBusMessage))]
[JsonSerializable(typeof(WebApiHost.WsInputsMessage))]
[JsonSerializable(typeof(WebApiHost.WsPlayerItemsMessage))]
[JsonSerializable(typeof(WebApiHost.WsPlayerActiveMessage))]
[JsonSerializable(typeof(WebApiHost.InputItem[]))]
[JsonSerializable(typeof(WebApiHost.PlayerItem[]))]
[JsonSerializable(typeof(WebApiHost.WsMacroItemsMessage))]
[JsonSerializable(typeof(WebApiHost.WsMacroStateMessage))]
[JsonSerializable(typeof(WebApiHost.MacroItem[]))]
[JsonSerializable(typeof(WebApiHost.MacroRunRequest))]
[JsonSerializable(typeof(WebApiHost.WsMsAnimationMessage))]
[JsonSerializable(typeof(WebApiHost.MsAnimationItem[]))]
[JsonSerializable(typeof(WebApiHost.MsAnimationPlayRequest))]
[JsonSerializable(typeof(WebApiHost.WsMsAnimationActiveMessage))]
[JsonSerializable(typeof(WebApiHost.WsAudioChannelsMessage))]
[JsonSerializable(typeof(WebApiHost.WsAudioMetersMessage))]
[JsonSerializable(typeof(WebApiHost.AudioChannelItem[]))]
[JsonSerializable(typeof(WebApiHost.AudioFaderRequest))]
[JsonSerializable(typeof(WebApiHost.AudioEnableRequest))]
[JsonSerializable(typeof(WebApiHost.AudioChannelRequest))]
[JsonSerializable(typeof(WebApiHost.ControlResponse))]
[JsonSerializable(typeof(WebApiHost.ControlCatalog))]
[JsonSerializable(typeof(WebApiHost.WsPlayoutItemsMessage))]
[JsonSerializable(typeof(WebApiHost.WsPlayoutStateMessage))]
[JsonSerializable(typeof(WebApiHost.PlayoutPlayRequest))]
internal partial class WebJsonContext : JsonSerializerContext
{
}
