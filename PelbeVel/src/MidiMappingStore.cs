/*
 * Keeps the list of MIDI mappings, the device-type profile it belongs to, and its saving and
 * loading as .vumidimap files through AppJsonContext. Edits take a lock on the list, change it, and
 * raise Changed outside the lock. Each device type has its own working file
 * (midimapping-<profile>.vumidimap in AppPaths.DataDirectory); SwitchProfile saves the old list
 * before loading the new one. It also holds the built-in APC mini control flag and knows which
 * controls that control owns, so mappings on them can be refused or shown as blocked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PelbeVel;

/// <summary>
/// Shared store of MIDI mappings: the list, lookup by MIDI control, change notification, and
/// profile and file persistence.
/// </summary>
public static class MidiMappingStore
{
    /// <summary>Raised after every edit of the list and after the built-in control flag changes.</summary>
    public static event Action? Changed;

    /// <summary>File extension of a mapping file.</summary>
    public const string FileExtension = ".vumidimap";

    /// <summary>All mappings. Read it on the UI thread; edit it only through the methods here.</summary>
    public static ObservableCollection<MidiMappingEntry> Mappings { get; } = new();

    /// <summary>Guards Mappings and _activeProfile.</summary>
    static readonly object _lock = new();

    /// <summary>Empty while no device is connected; SaveLast then writes nothing.</summary>
    static string _activeProfile = "";

    /// <summary>Start listening for the MIDI control right after a mode is chosen (saved in the settings).</summary>
    public static bool AutoListenAfterMode { get; set; }

    /// <summary>
    /// When on, the APC mini pads and faders drive PVW, PGM, the fader levels and the main
    /// buttons, and mappings on those controls are not run.
    /// </summary>
    public static bool BuiltInApcControlEnabled { get; private set; }

    public static void SetBuiltInApcControlEnabled(bool enabled)
    {
        if (BuiltInApcControlEnabled == enabled) return;
        BuiltInApcControlEnabled = enabled;
        Changed?.Invoke();
    }

    /// <summary>
    /// Built-in control only fits an APC mini: a connected input of another kind turns it off.
    /// True when the flag changed, so the caller saves the settings.
    /// </summary>
    public static bool SyncBuiltInApcWithDevice(bool inputConnected, string? inputName)
    {
        if (!inputConnected || !BuiltInApcControlEnabled || IsApcMini(inputName)) return false;
        SetBuiltInApcControlEnabled(false);
        return true;
    }

    /// <summary>An APC mini port has "APC MINI" in its name, in any case.</summary>
    public static bool IsApcMini(string? deviceName)
        => deviceName is not null && deviceName.ToUpperInvariant().Contains("APC MINI");

    /// <summary>
    /// The name of the built-in APC mini function that owns a control, or null when it is free.
    /// Notes 0-7 PVW, 8-15 PGM, 64-71 fader on/off, 82/84/85/98 main buttons; CC 48-56 faders.
    /// </summary>
    public static string? DescribeBuiltInConflict(string source, ControlKind kind, int number)
    {
        if (source != "midi") return null;
        if (kind == ControlKind.Continuous)
            return number >= 48 && number <= 56 ? $"Fader {number - 47}" : null;
        return number switch
        {
            >= 0 and <= 7 => $"PVW {number + 1}",
            >= 8 and <= 15 => $"PGM {number - 7}",
            >= 64 and <= 71 => $"Fader {number - 63} on/off",
            82 => "Live",
            84 => "Record",
            85 => "ISO record",
            98 => "Auto transition",
            _ => null
        };
    }

    /// <summary>The mapping for a control, or null. A CC button and a fader are kept apart by kind.</summary>
    public static MidiMappingEntry? Find(string source, ControlKind kind, int channel, int number, bool isCc)
    {
        lock (_lock)
            return Mappings.FirstOrDefault(m => m.Source == source && m.TriggerKind == kind &&
                m.TriggerChannel == channel && m.TriggerNumber == number && m.TriggerIsCc == isCc);
    }

    /// <summary>Both are the same MIDI message (Note or CC, channel, number), whatever their kind.</summary>
    static bool SameMessage(MidiMappingEntry a, MidiMappingEntry b)
        => a.Source == b.Source && a.TriggerChannel == b.TriggerChannel && a.TriggerNumber == b.TriggerNumber &&
           (a.TriggerIsCc || a.TriggerKind == ControlKind.Continuous) == (b.TriggerIsCc || b.TriggerKind == ControlKind.Continuous);

    /// <summary>Whether a mapping for the same MIDI control exists already.</summary>
    public static bool HasSameMessage(MidiMappingEntry entry)
    {
        lock (_lock) return Mappings.Any(m => SameMessage(m, entry));
    }

    /// <summary>Adds the mapping; a mapping on the same MIDI control is replaced, so one control runs one mapping.</summary>
    public static void AddOrReplace(MidiMappingEntry entry)
    {
        lock (_lock)
        {
            foreach (var old in Mappings.Where(m => SameMessage(m, entry)).ToList())
                Mappings.Remove(old);
            Mappings.Add(entry);
        }
        Changed?.Invoke();
    }

    public static void Remove(MidiMappingEntry entry)
    {
        lock (_lock) Mappings.Remove(entry);
        Changed?.Invoke();
    }

    public static void Clear()
    {
        lock (_lock) Mappings.Clear();
        Changed?.Invoke();
    }

    public static List<MidiMappingEntry> Snapshot()
    {
        lock (_lock) return Mappings.ToList();
    }

    /// <summary>Lights every mapped APC mini pad in its chosen colour (APC mini only; pads owned by built-in control are left alone).</summary>
    public static void ApplyAllLeds()
    {
        if (!IsApcMini(MidiService.ConnectedInputName)) return;
        foreach (var m in Snapshot().Where(m => m.IsNoteTrigger && !m.IsBlockedByBuiltIn))
            MidiService.SetMappingLed(m.TriggerNumber, ApcLedColors.NormalizeVelocity(m.LedVelocity, m.TriggerNumber));
    }

    // ---------- profiles and files ----------

    static string? LastFilePath
    {
        get
        {
            string profile;
            lock (_lock) profile = _activeProfile;
            return string.IsNullOrEmpty(profile) ? null : Path.Combine(AppPaths.DataDirectory, $"midimapping-{profile}{FileExtension}");
        }
    }

    /// <summary>Called when a device connects: each device type keeps its own mappings.</summary>
    public static void SwitchProfile(string? profile)
    {
        if (string.IsNullOrEmpty(profile)) return;
        lock (_lock) if (_activeProfile == profile) return;
        // The old list goes to the old profile's file before the new one is loaded.
        SaveLast();
        lock (_lock) _activeProfile = profile;
        var file = Read(LastFilePath);
        // an unreadable file drops the profile path, so a later save cannot overwrite or delete it
        if (file is null && File.Exists(LastFilePath)) lock (_lock) _activeProfile = "";
        ReplaceAll(file?.Mappings ?? new List<MidiMappingEntry>());
    }

    /// <summary>Called on disconnect: the list stays, but nothing is written until a profile is active again.</summary>
    public static void SuspendProfile()
    {
        lock (_lock) _activeProfile = "";
    }

    /// <summary>Writes the list to the working file of the active profile; an empty list removes the file.</summary>
    public static void SaveLast()
    {
        var path = LastFilePath;
        if (path == null) return;
        try
        {
            if (Snapshot().Count == 0)
            {
                if (File.Exists(path)) File.Delete(path);
                return;
            }
            Write(path, "");
        }
        catch (Exception) { }
    }

    /// <summary>Saves the whole list to a .vumidimap file. False when it cannot be written.</summary>
    public static bool ExportToFile(string path, string deviceName)
    {
        try
        {
            Write(path, deviceName);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Loads a .vumidimap file in place of the current list. False (list unchanged) when it is not a mapping file.</summary>
    public static bool ImportFromFile(string path)
    {
        var file = Read(path);
        if (file?.Mappings is null) return false;
        ReplaceAll(file.Mappings);
        return true;
    }

    static void Write(string path, string deviceName)
    {
        var file = new MidiMappingFile { Version = "1.0", DeviceName = deviceName, Mappings = Snapshot() };
        File.WriteAllText(path, JsonSerializer.Serialize(file, AppJsonContext.Default.MidiMappingFile));
    }

    static MidiMappingFile? Read(string? path)
    {
        try
        {
            return path is not null && File.Exists(path)
                ? JsonSerializer.Deserialize(File.ReadAllText(path), AppJsonContext.Default.MidiMappingFile)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    static void ReplaceAll(List<MidiMappingEntry> loaded)
    {
        lock (_lock)
        {
            Mappings.Clear();
            foreach (var m in loaded)
            {
                // Fields a file may lack get the class defaults back.
                m.Source ??= "midi";
                m.InterfaceId ??= "";
                m.Values ??= new List<double>();
                m.RawValues ??= new List<string>();
                Mappings.Add(m);
            }
        }
        Changed?.Invoke();
    }
}
