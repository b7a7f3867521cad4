namespace PelbeVel;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Contexte de sérialisation AOT-safe pour les configurations de l'appli.
///
/// <para><b>Mise à jour impérative.</b> Tout nouveau DTO sérialisé via
/// <c>WebApiHost</c> requête/réponse ou sauvegarde <b>doit</b> être
/// ajouté ici.</para>
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true,
    PropertyNameCaseInsensitive = true)]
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
