using System.Text.Json;
using System.Text.Json.Serialization;
using WebApiHost;

namespace PelbeVel;

// Source-generated JSON contexts for the switcher's own JSON payloads
// (WS broadcasts, browser request bodies, and the Stream Deck control
// catalog/response shapes). Replaces reflection-based System.Text.Json
// serialization for these shapes, which emits trim and AOT warnings at
// publish and relies on runtime code generation. Keeping the whole
// payload graph here is required: the System.Text.Json source generator
// must see every nested type a registered type references.

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
// JsonElement is a framework struct the source generator cannot analyze
// as a nested type, so it is declared explicitly. InputItem.PlugOverrides
// is the only JsonElement in the payload graph; it passes through whole.
[JsonSerializable(typeof(JsonElement))]
// Outbound WebSocket broadcasts (shapes defined in WebAPIServer.cs)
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
internal partial class WebJsonContext : JsonSerializerContext;
