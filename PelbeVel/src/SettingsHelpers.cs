/*
 * Small shared pieces of the settings pages: the "get" request text and the readers that turn one
 * element of a device value list into an int or a string.
 */
using System.Globalization;
using System.Text.Json;

namespace PelbeVel;

public static class SettingsHelpers
{
    /// <summary>Slots per network input kind (NDI, RTMP pull, SRT listener, SRT caller).</summary>
    public const int NetworkInputCount = 4;

    /// <summary>
    /// The get request for an id: Get("still", 2) gives {"id":"still","type":"get","value":[2]};
    /// without indices the value is left out.
    /// </summary>
    public static string Get(string id, params int[] indices) => indices.Length == 0
        ? $"{{\"id\":\"{id}\",\"type\":\"get\"}}"
        : $"{{\"id\":\"{id}\",\"type\":\"get\",\"value\":[{string.Join(",", indices.Select(i => i.ToString(CultureInfo.InvariantCulture)))}]}}";

    /// <summary>A whole JSON number (2 or 2.0) as an int; null for anything else (1.5, "1", true).</summary>
    public static int? Int(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Number) return null;
        if (element.TryGetInt32(out int value)) return value;
        return element.TryGetDouble(out double d) && d == Math.Floor(d) && d >= int.MinValue && d <= int.MaxValue ? (int)d : null;
    }

    /// <summary>A string's text; other kinds keep their JSON text (1 gives "1"), null and a missing element give "".</summary>
    public static string Str(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString() ?? "",
        JsonValueKind.Undefined or JsonValueKind.Null => "",
        _ => element.GetRawText(),
    };

    /// <summary>Every element read with <see cref="Str"/>, in order.</summary>
    public static List<string> Strings(IEnumerable<JsonElement> elements) => elements.Select(Str).ToList();
}
