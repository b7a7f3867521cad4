/*
 * Holds the two players' boolean options and declares the source-generated JSON context that reads
 * and writes the listed settings, preset, message and file types. Only types named in its
 * attribute list get generated metadata in this context. Output is indented, and property names
 * match regardless of case.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeVel;

/// <summary>Per-player options for both players.</summary>
public class PlayerSettings
{
    /// <summary>
    /// Each option is a pair with suffix 0 and 1, one per player, and a property missing from the
    /// JSON keeps its initializer value.
    /// </summary>
    public bool PlayAfterClick0 { get; set; } = false;
    public bool PlayAfterClick1 { get; set; } = false;
    /// <summary>
    /// Sending to program is the only option here that starts enabled.
    /// </summary>
    public bool SendToPgm0 { get; set; } = true;
    public bool SendToPgm1 { get; set; } = true;
    public bool AbcSort0 { get; set; } = false;
    public bool AbcSort1 { get; set; } = false;
}

/// <summary>AOT-safe JSON source-generator context. Replaces reflection-based deserialization
///   so JsonSerializer.Deserialize works under Native AOT publish.</summary>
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
internal partial class AppJsonContext : JsonSerializerContext { }
