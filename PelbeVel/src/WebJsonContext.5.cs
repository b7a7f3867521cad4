/*
 * Declares a source-generated System.Text.Json context holding compile-time serialization metadata
 * for the web message, request and response types nested in WebApiHost, plus raw JsonElement. Only
 * the listed root types get metadata, so a new wire type must be added here.
 */
using System.Text.Json.Serialization;


namespace PelbeVel
{
    // Camel case maps a property like PlayerId to playerId; case-insensitive reading is not
    // enabled, so incoming JSON must use those exact names.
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
    internal partial class WebJsonContext : JsonSerializerContext
    {
    }
}
