/*
 * Registers every socket message, request body and item array of the web interface with
 * System.Text.Json source generation, so their serialization metadata is built at compile time
 * instead of through reflection. The camel-case option covers only properties that have no
 * JsonPropertyName of their own; PlayerItem's FileName, for example, is written as "fileName".
 */
#nullable enable

using System.Text.Json.Serialization;

namespace PelbeVel;

// Only the types listed here, plus the types reachable from their properties, get metadata.
// PanRowOutput and the catalog item records need no entry of their own because they are reached
// that way. A new top-level payload must be added here, or serializing it through this context
// fails at run time.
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
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal partial class WebJsonContext : JsonSerializerContext
{
}
