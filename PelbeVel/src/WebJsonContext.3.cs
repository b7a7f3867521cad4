using System.Text.Json.Serialization;

namespace PelbeVel;

// Source-generated JSON for the WebSocket messages and the REST API.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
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
internal partial class WebJsonContext : JsonSerializerContext { }
