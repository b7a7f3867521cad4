/*
 * Declares the item, message and request shapes that travel between the controller and its web
 * clients. Most socket messages are classes with the same envelope: a "type" string that defaults
 * to that message's constant, and a "data" field, so a sender normally sets only Data. Playout
 * messages are records instead, and the caller must supply the type and row. Request records are
 * read from client JSON. A missing property there takes the constructor default, or null, false or
 * 0 when no default is given.
 */
#nullable enable

using System.Text.Json.Serialization;

namespace WebApiHost;

internal sealed record PlayerItem(string FileName, int No);

internal sealed record MacroItem(
    [property: JsonPropertyName("noTemplate")] int NoTemplate,
    [property: JsonPropertyName("no")] int No,
    [property: JsonPropertyName("name")] string Name);

internal sealed record MsAnimationItem(string Name, string Label);

/// <summary>
/// The channel list and meter messages both use this record. Optional meter and key values default
/// to null and are still written out as null, because no ignore condition is set on them.
/// </summary>
internal sealed record AudioChannelItem(
    string Kind,
    int Index,
    string Label,
    double Level,
    bool Muted,
    double Db,
    double? MtrL = null,
    double? MtrR = null,
    string? LegacyKey = null);

/// <summary>
/// Unlike the other envelopes, Type starts empty and has no preset constant. Every payload field is
/// optional, so one class can carry inputs, players or a single value.
/// </summary>
internal sealed class WsBusMessage
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "";

    [JsonPropertyName("inputs")]
    public InputItem[]? Inputs { get; init; }

    [JsonPropertyName("players")]
    public PlayerItem[]? Players { get; init; }

    [JsonPropertyName("value")]
    public int? Value { get; init; }
}

internal sealed class WsInputsMessage
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = WebApiHost.MsgInputItems;

    [JsonPropertyName("data")]
    public InputItem[]? Data { get; init; }
}

internal sealed class WsPlayerItemsMessage
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = WebApiHost.MsgPlayerItems;

    [JsonPropertyName("data")]
    public PlayerItem[]? Data { get; init; }
}

/// <summary>
/// Data is a plain int, so a write always includes a number and a read with no data yields 0.
/// </summary>
internal sealed class WsPlayerActiveMessage
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = WebApiHost.MsgPlayerActive;

    [JsonPropertyName("data")]
    public int Data { get; init; }
}

internal sealed class WsMacroItemsMessage
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = WebApiHost.MsgMacroItems;

    [JsonPropertyName("data")]
    public MacroItem[]? Data { get; init; }
}

internal sealed class WsMacroStateMessage
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = WebApiHost.MsgMacroState;

    [JsonPropertyName("data")]
    public int Data { get; init; }
}

internal sealed class WsMsAnimationMessage
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = WebApiHost.MsgMsAnimationItems;

    [JsonPropertyName("data")]
    public MsAnimationItem[]? Data { get; init; }
}

/// <summary>
/// Data defaults to an empty string, so this message never carries a null name.
/// </summary>
internal sealed class WsMsAnimationActiveMessage
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = WebApiHost.MsgMsAnimationActive;

    [JsonPropertyName("data")]
    public string Data { get; init; } = "";
}

internal sealed class WsAudioChannelsMessage
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = WebApiHost.MsgAudioChannels;

    [JsonPropertyName("data")]
    public AudioChannelItem[]? Data { get; init; }
}

internal sealed class WsAudioMetersMessage
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = WebApiHost.MsgAudioMeters;

    [JsonPropertyName("data")]
    public AudioChannelItem[]? Data { get; init; }
}

internal sealed record AudioChannelRequest(
    [property: JsonPropertyName("index")] int Index);

/// <summary>
/// Maps the one-letter wire names s, d and l onto Source, Destination and Level. It is serialized
/// only as AudioFaderRequest.Row.
/// </summary>
internal sealed record PanRowOutput(
    [property: JsonPropertyName("s")] string Source,
    [property: JsonPropertyName("d")] string Destination,
    [property: JsonPropertyName("l")] double Level);

/// <summary>
/// Db is the only field the record itself always has a value for. Key, Kind and Index may all be
/// absent, and the short-named extras default to null, with Pan defaulting to false. For example,
/// {"key":"x","db":-6} gives Kind and Index null, Pan false and Row null.
/// </summary>
internal sealed record AudioFaderRequest(
    [property: JsonPropertyName("key")] string? Key,
    [property: JsonPropertyName("kind")] string? Kind,
    [property: JsonPropertyName("index")] int? Index,
    [property: JsonPropertyName("db")] double Db,
    [property: JsonPropertyName("ni")] string? Ni = null,
    [property: JsonPropertyName("si")] string? Si = null,
    [property: JsonPropertyName("di")] string? Di = null,
    [property: JsonPropertyName("ct")] string? Ct = null,
    [property: JsonPropertyName("co")] string? Co = null,
    [property: JsonPropertyName("ar")] string? Ar = null,
    [property: JsonPropertyName("out")] int? Out = null,
    [property: JsonPropertyName("vl")] double? Vl = null,
    [property: JsonPropertyName("rnk")] string? Rnk = null,
    [property: JsonPropertyName("sl")] double? Sl = null,
    [property: JsonPropertyName("pan")] bool Pan = false,
    [property: JsonPropertyName("panInfo")] string? PanInfo = null,
    [property: JsonPropertyName("row")] PanRowOutput? Row = null);

/// <summary>
/// Enable stays null when the client omits it, which keeps a missing value apart from an explicit
/// false.
/// </summary>
internal sealed record AudioEnableRequest(
    [property: JsonPropertyName("key")] string? Key,
    [property: JsonPropertyName("enable")] bool? Enable = null);

/// <summary>
/// Error is dropped from the output when null, so success serializes as {"ok":true} and failure as
/// {"ok":false,"error":"…"}.
/// </summary>
internal sealed record ControlResponse(
    bool Ok,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Error);

/// <summary>
/// Each section defaults to null and is written as null, so a client always sees every key, even
/// when only some sections are filled.
/// </summary>
internal sealed record ControlCatalog(
    [property: JsonPropertyName("macros")] ControlCatalogMacro[]? Macros = null,
    [property: JsonPropertyName("animations")] ControlCatalogAnimation[]? Animations = null,
    [property: JsonPropertyName("templates")] ControlCatalogTemplate[]? Templates = null,
    [property: JsonPropertyName("inputs")] InputItem[]? Inputs = null,
    [property: JsonPropertyName("role")] string? Role = null,
    [property: JsonPropertyName("stationChildMode")] bool? StationChildMode = null,
    [property: JsonPropertyName("engineRunning")] bool? EngineRunning = null,
    [property: JsonPropertyName("audioChannels")] AudioChannelCatalogItem[]? AudioChannels = null,
    [property: JsonPropertyName("playout")] ControlCatalogPlayout? Playout = null,
    [property: JsonPropertyName("dveLayouts")] ControlCatalogDveLayout[]? DveLayouts = null);

internal sealed record ControlCatalogMacro(
    [property: JsonPropertyName("slot")] int Slot,
    [property: JsonPropertyName("name")] string Name);

internal sealed record ControlCatalogAnimation(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("label")] string Label);

/// <summary>
/// Has no explicit names, so it relies on camel case and is written as name, visible and modules.
/// </summary>
internal sealed record ControlCatalogTemplate(
    string Name,
    bool Visible,
    string[] Modules);

internal sealed record AudioChannelCatalogItem(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("label")] string Label);

internal sealed record MacroRunRequest(
    [property: JsonPropertyName("noTemplate")] int NoTemplate,
    [property: JsonPropertyName("no")] int No);

internal sealed record MsAnimationPlayRequest(
    [property: JsonPropertyName("name")] string Name);

/// <summary>
/// Holds two lists under the keys "a" and "b". Either list may be null independently.
/// </summary>
internal sealed record ControlCatalogPlayout(
    [property: JsonPropertyName("a")] PlayoutItem[]? A = null,
    [property: JsonPropertyName("b")] PlayoutItem[]? B = null);

internal sealed record ControlCatalogDveLayout(
    [property: JsonPropertyName("no")] int No,
    [property: JsonPropertyName("name")] string Name);

/// <summary>
/// Unlike the class envelopes, Type has no default here and must be passed in. Row names which
/// playout list the data belongs to.
/// </summary>
internal sealed record WsPlayoutItemsMessage(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("row")] string Row,
    [property: JsonPropertyName("data")] PlayoutItem[]? Data);

/// <summary>
/// Carries the row and a single integer state for that row. The type string has to be supplied by
/// the caller.
/// </summary>
internal sealed record WsPlayoutStateMessage(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("row")] string Row,
    [property: JsonPropertyName("data")] int Data);

/// <summary>
/// Index and File are both optional and default to null, so a request may name an item by position,
/// by file, or by neither.
/// </summary>
internal sealed record PlayoutPlayRequest(
    [property: JsonPropertyName("row")] string Row,
    [property: JsonPropertyName("index")] int? Index = null,
    [property: JsonPropertyName("file")] string? File = null);

/// <summary>
/// Written as {"label":…, "value":…} through the camel-case policy. It is used in input messages,
/// bus messages and the catalog alike.
/// </summary>
internal sealed record InputItem(
    string Label,
    int Value);
