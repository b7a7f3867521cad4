/*
 * Declares a source-generated System.Text.Json context covering the web interface's WebSocket
 * messages, item arrays, control requests and responses, so they convert to and from JSON without
 * runtime reflection.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeVel
{
// The camelCase policy writes and reads a property InputId as inputId, so browser code must use
// those names. Any new message or request type needs its own JsonSerializable entry here, or this
// context has no metadata for it.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(JsonElement))]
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
}
