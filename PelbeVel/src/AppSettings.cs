using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using ValsaRo.Licensing;
using ValsaRo.UI.Controls;

namespace PelbeVel;

/// <summary>
/// Application settings persisted to PelbeVel.json.
/// Holds the bearer password for the public-facing WebAPI host (prevents unauthorized access),
/// and the master switch for enabling the MIDI input interface.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Bearer token required for all WebAPI requests.
    /// Configured via <c>appsettings.json</c> (<c>WebApi.Tokens</c>) at startup;
    /// if no tokens are constructed via code or JSON, this array
    /// is empty and authentication is disabled (the WebAPI runs unauthenticated with a warning).
    /// </summary>
    [JsonIgnore]
    public string[] WebApiTokens { get; set; } = [];

    /// <summary>When true, the application starts and listens for MIDI input on the selected port.</summary>
    public bool EnableMidiInterface { get; set; }

    /// <summary>Name of the MIDI input device to use (matches <c>InputDevice.Name</c> from DryWetMidi). Empty means use the first available device.</summary>
    public string MidiInputDevice { get; set; } = "";

    /// <summary>
    /// External tools registered in tab 3. Preserved across save/load so that tools
    /// remain registered even when the tab is not visible.
    /// </summary>
    public List<UITools.Integration.ExternalToolEntry> ExternalTools { get; set; } = [];
}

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
internal partial class AppJsonContext : JsonSerializerContext;
