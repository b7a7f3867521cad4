/*
 * Keeps the ordered list of Button Action steps, the device-type profile it belongs to, and its
 * saving and loading as JSON files. Every edit takes a lock on the list, changes it, then raises
 * Changed outside the lock so the editor windows can refresh. Steps are grouped by trigger, input
 * and phase, and group operations change only the steps of that group. When a device connects,
 * SwitchProfile saves the previous profile's list to its working file and then loads the new one.
 * Presets use the same file format and pass through the same normalization as the working file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PelbeVel;

/// <summary>
/// Shared store of Button Action steps: the list, change notification, and profile and preset persistence.
/// </summary>
public static class ButtonActionStore
{

    /// <summary>
    /// Raised after every edit that reaches the list, including a Remove of a step that is not
    /// there or a Clear of an empty list. It is not raised when Move, MoveWithinGroup or
    /// SetGroupPhase return early.
    /// </summary>
    public static event Action? Changed;

    /// <summary>Upper bound on a per-step Delay, in milliseconds (30 s).</summary>
    public const int MaxDelayMs = 30000;

    /// <summary>File extension of a shareable preset.</summary>
    public const string PresetExtension = ".vubuttonactions";

    /// <summary>All steps, in the order they run in.</summary>
    public static ObservableCollection<ButtonActionEntry> Actions { get; } = new();
    /// <summary>
    /// Guards Actions and _activeProfile.
    /// </summary>
    static readonly object _lock = new();

    /// <summary>Device-type key the current list is stored under; empty when no connected device maps to one.</summary>
    public static string ActiveProfile
    {
        get { lock (_lock) return _activeProfile; }
    }
    /// <summary>
    /// Empty means no profile, so LastFilePath is null: SaveLast then writes nothing and LoadLast
    /// leaves an empty list.
    /// </summary>
    static string _activeProfile = "";

    /// <summary>Display name of a trigger.</summary>
    public static string TriggerName(ButtonActionTrigger trigger) => trigger switch
    {
        ButtonActionTrigger.Pgm => "PGM",
        ButtonActionTrigger.Pvw => "PVW",
        ButtonActionTrigger.Cut => "CUT",
        ButtonActionTrigger.Auto => "AUTO",
        _ => trigger.ToString(),
    };

    /// <summary>Whether this trigger carries an input value that its steps must select.</summary>
    public static bool HasInput(ButtonActionTrigger trigger) => trigger is ButtonActionTrigger.Pgm or ButtonActionTrigger.Pvw;

    /// <summary>
    /// Whether the trigger can have steps that run after it. AUTO steps all run ahead of it.
    /// </summary>
    public static bool SupportsPost(ButtonActionTrigger trigger) => trigger != ButtonActionTrigger.Auto;

    /// <summary>
    /// Whether a step of this trigger and phase can be run from the unit's own front-panel button:
    /// Post steps of a trigger that carries an input.
    /// </summary>
    public static bool RunsOnHardware(ButtonActionTrigger trigger, ButtonActionPhase phase) =>
        phase == ButtonActionPhase.Post && HasInput(trigger);

    /// <summary>
    /// Appends at the end, so a new step runs last within its group.
    /// </summary>
    public static void Add(ButtonActionEntry entry)
    {
        lock (_lock) Actions.Add(entry);
        Changed?.Invoke();
    }

    public static void Remove(ButtonActionEntry entry)
    {
        lock (_lock) Actions.Remove(entry);
        Changed?.Invoke();
    }

    /// <summary>
    /// Swaps a step in place, keeping its position in the order - used when the editor's Type is changed, so
    /// the replacement takes effect immediately rather than only on OK. False when the step is no longer here.
    /// </summary>
    public static bool Replace(ButtonActionEntry old, ButtonActionEntry entry)
    {
        lock (_lock)
        {
            var i = Actions.IndexOf(old);
            if (i < 0) return false;
            Actions[i] = entry;
        }
        Changed?.Invoke();
        return true;
    }

    public static void Clear()
    {
        lock (_lock) Actions.Clear();
        Changed?.Invoke();
    }

    /// <summary>Moves a step one position within the order: delta below 0 = earlier.</summary>
    public static void Move(ButtonActionEntry entry, int delta)
    {
        lock (_lock)
        {
            var i = Actions.IndexOf(entry);
            var to = i + delta;
            // For example, moving the first step with delta -1 gives to = -1, so nothing changes
            // and no Changed event is raised.
            if (i < 0 || to < 0 || to >= Actions.Count) return;
            Actions.Move(i, to);
        }
        Changed?.Invoke();
    }

    public static List<ButtonActionEntry> Snapshot()
    {
        lock (_lock) return Actions.ToList();
    }

    /// <summary>
    /// The distinct buttons that have steps, sorted by trigger, input and phase: the unit of the editor tabs.
    /// Steps with no input value form one group per trigger/phase (AUTO).
    /// </summary>
    public static List<ButtonActionGroupKey> Groups()
    {
        // Within a trigger, steps with no input come first because false sorts before true. Then
        // come inputs in ascending order, then phases.
        lock (_lock)
            return Actions.Select(a => a.GroupKey).Distinct()
                .OrderBy(k => k.Trigger).ThenBy(k => k.InputValue.HasValue).ThenBy(k => k.InputValue).ThenBy(k => k.Phase)
                .ToList();
    }

    /// <summary>The steps of one button group, in the order they run.</summary>
    public static List<ButtonActionEntry> StepsOf(ButtonActionGroupKey key)
    {
        lock (_lock) return Actions.Where(a => a.GroupKey == key).ToList();
    }

    /// <summary>
    /// Swaps a step with its neighbour, where "neighbour" is the previous/next step of the same group only -
    /// the order of steps within other groups never changes.
    /// </summary>
    public static void MoveWithinGroup(ButtonActionEntry entry, int delta)
    {
        lock (_lock)
        {
            // The positions come from the group's own steps. For example, with Actions [A1, B,
            // A2], moving A1 by +1 gives to = 1 and gj = 2, so Move(0, 2) yields [B, A2, A1] and B
            // keeps its order relative to its own group.
            var groupSteps = Actions.Where(a => a.GroupKey == entry.GroupKey).ToList();
            var i = groupSteps.IndexOf(entry);
            var to = i + delta;
            if (i < 0 || to < 0 || to >= groupSteps.Count) return;

            var gi = Actions.IndexOf(entry);
            var gj = Actions.IndexOf(groupSteps[to]);
            Actions.Move(gi, gj);
        }
        Changed?.Invoke();
    }

    /// <summary>Deletes every step of a button group.</summary>
    public static void RemoveGroup(ButtonActionGroupKey key)
    {
        // ToList takes a copy first, because removing from the collection while the live Where
        // query enumerates it would throw.
        lock (_lock)
            foreach (var a in Actions.Where(x => x.GroupKey == key).ToList()) Actions.Remove(a);
        Changed?.Invoke();
    }

    /// <summary>
    /// Moves every step of a button group to Pre or Post. A trigger that cannot run anything Post (AUTO) ignores
    /// the request, so no Post step is ever left behind on a group that could never run it.
    /// </summary>
    public static void SetGroupPhase(ButtonActionGroupKey key, ButtonActionPhase phase)
    {
        // The early return happens before the lock, so no Changed event is raised.
        if (phase == ButtonActionPhase.Post && !SupportsPost(key.Trigger)) return;
        lock (_lock)
            foreach (var a in Actions.Where(x => x.GroupKey == key).ToList()) a.Phase = phase;
        Changed?.Invoke();
    }

    /// <summary>
    /// Adds copies of the given steps under one specific button group, with the group's trigger, input and phase.
    /// They insert at the end of the list, or directly after <paramref name="after"/> when it belongs to that group.
    /// </summary>
    public static List<ButtonActionEntry> AddSteps(ButtonActionGroupKey target, string inputName,
        IEnumerable<ButtonActionEntry> steps, ButtonActionEntry? after = null)
    {
        // A request to put copies in a Post group of AUTO falls back to Pre.
        var phase = target.Phase == ButtonActionPhase.Post && !SupportsPost(target.Trigger) ? ButtonActionPhase.Pre : target.Phase;
        var added = new List<ButtonActionEntry>();
        lock (_lock)
        {
            // insertAt is -1 when after is null or belongs to another group, and then every copy
            // is appended. When after is the first element, IndexOf + 1 gives 1.
            var insertAt = after != null && after.GroupKey == target ? Actions.IndexOf(after) + 1 : -1;
            foreach (var s in steps)
            {
                var e = s.Clone();
                e.Trigger = target.Trigger;
                e.InputValue = HasInput(target.Trigger) ? target.InputValue : null;
                e.InputName = e.InputValue != null ? inputName : "";
                e.Phase = phase;
                e.ApplyDelayLimit(MaxDelayMs);
                // insertAt++ keeps the copies in the order given. For example, with after at index
                // 3 the copies go to 4, 5 and 6.
                if (insertAt > 0 && insertAt <= Actions.Count)
                    Actions.Insert(insertAt++, e);
                else
                    Actions.Add(e);
                added.Add(e);
            }
        }
        Changed?.Invoke();
        return added;
    }

    /// <summary>The steps a transition makes eligible to run (enabled, with a matching trigger, input and phase).
    /// A step whose input is null applies regardless of which input the transition used.</summary>
    public static List<ButtonActionEntry> Matching(ButtonActionTrigger trigger, int? input, ButtonActionPhase phase)
    {
        // A step is eligible in either of two ways: its input is null, or its input equals the
        // given input. For example, PGM with input 2 matches steps whose InputValue is 2 as well
        // as steps whose InputValue is null, as long as they are enabled and have the same trigger
        // and phase.
        lock (_lock)
            return Actions.Where(a => a.Enabled && a.Trigger == trigger && a.Phase == phase &&
                a.InputValue is null || (a.Enabled && a.Trigger == trigger && a.Phase == phase && a.InputValue == input))
                .ToList();
    }

    /// <summary>Path of the working file for the current device profile, or null when no device is connected.</summary>
    static string? LastFilePath
    {
        get
        {
            var profile = ActiveProfile;
            // For example, profile X gives DataDirectory/buttonactions-X.vubuttonactions.
            return string.IsNullOrEmpty(profile) ? null : Path.Combine(AppPaths.DataDirectory, $"buttonactions-{profile}{PresetExtension}");
        }
    }

    /// <summary>Called when a device connects. Different device types keep different step lists.</summary>
    public static void SwitchProfile(string? profile)
    {
        if (string.IsNullOrEmpty(profile)) return;
        // Returns early for the same profile, so the list in memory is not reloaded over itself.
        lock (_lock) if (_activeProfile == profile) return;
        // The save runs while the old profile is still active, so the old list goes to the old
        // device type's file before the new type's file is loaded.
        SaveLast();
        lock (_lock) _activeProfile = profile;
        LoadLast();
    }

    /// <summary>Called on disconnect. Still-open Button Action windows must not write their list over the device type's saved file.</summary>
    public static void SuspendProfile()
    {
        // The list in memory is kept; only the file path is dropped, so SaveLast becomes a no-op
        // until SwitchProfile runs.
        lock (_lock) _activeProfile = "";
    }

    /// <summary>Writes the current Actions list to the working file for the active profile.</summary>
    public static void SaveLast()
    {
        var path = LastFilePath;
        if (path == null) return;
        // Any I/O or serialization error is ignored, and the list in memory is left as it is.
        try
        {
            var all = Snapshot();
            // an empty running set leaves no working file behind rather than keeping an old one alive
            if (all.Count == 0)
            {
                if (File.Exists(path)) File.Delete(path);
                return;
            }
            var json = JsonSerializer.Serialize(new ButtonActionFile { Profile = ActiveProfile, Actions = all }, AppJsonContext.Default.ButtonActionFile);
            File.WriteAllText(path, json);
        }
        catch (Exception) { }
    }

    /// <summary>Reloads the Actions list from the working file of the active profile. Falls back to empty.</summary>
    public static void LoadLast()
    {
        var path = LastFilePath;
        var loaded = new List<ButtonActionEntry>();
        try
        {
            // When there is no path or no file, loaded stays empty and ReplaceAll clears the list.
            if (path is not null && File.Exists(path))
            {
                var json = File.ReadAllText(path);
                var file = JsonSerializer.Deserialize(json, AppJsonContext.Default.ButtonActionFile);
                if (file?.Actions is not null)
                    loaded = file.Actions;
            }
        }
        catch (Exception)
        {
            // an unreadable file drops the profile path, so a later save cannot overwrite or delete it
            lock (_lock) _activeProfile = "";
        }
        // Runs even after a read or parse error, so an unreadable file leaves an empty list.
        ReplaceAll(loaded);
    }

    /// <summary>Replaces the whole list with normalized, limit-clamped steps. Shared by the working file and presets.</summary>
    static void ReplaceAll(List<ButtonActionEntry> loaded)
    {
        lock (_lock)
        {
            // Entries from the file are normalized in place. AUTO is forced to Pre, triggers
            // without an input lose their InputValue, missing Conditions and Script become empty,
            // and delays are clamped to MaxDelayMs.
            Actions.Clear();
            foreach (var e in loaded)
            {
                // fields the file may lack: normalize class defaults back in
                if (e.Trigger == ButtonActionTrigger.Auto) e.Phase = ButtonActionPhase.Pre;
                if (!HasInput(e.Trigger)) e.InputValue = null;
                e.Conditions ??= new List<ButtonActionCondition>();
                e.Script ??= "";
                e.ApplyDelayLimit(MaxDelayMs);
                Actions.Add(e);
            }
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Leaves out Profile, so the unsaved-changes comparison looks only at the steps.
    /// </summary>
    static string ActionsJson() => JsonSerializer.Serialize(new ButtonActionFile { Actions = Snapshot() }, AppJsonContext.Default.ButtonActionFile);

    /// <summary>Whether the running step set differs from the last preset saved or loaded.</summary>
    public static bool HasUnsavedPresetChanges => Snapshot().Count > 0 && ActionsJson() != _presetSnapshot;
    /// <summary>
    /// Starts empty, so any non-empty list counts as unsaved until a preset is saved or loaded. An
    /// empty list never counts as unsaved.
    /// </summary>
    static string _presetSnapshot = "";

    /// <summary>Writes the running step set to an explicit file (the "Save preset" button). Returns null on success, else the error text.</summary>
    public static string? SavePreset(string path)
    {
        try
        {
            var file = new ButtonActionFile { Profile = ActiveProfile, Actions = Snapshot() };
            File.WriteAllText(path, JsonSerializer.Serialize(file, AppJsonContext.Default.ButtonActionFile));
            // The snapshot uses ActionsJson, not the file text that includes Profile, so that it
            // compares equal in HasUnsavedPresetChanges.
            _presetSnapshot = ActionsJson();
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// Loads a preset as the running step set (the "Load preset" button). Returns null on success, else the error text,
    /// so the UI owns the popup. <paramref name="note"/> warns when the preset was made for another device type,
    /// or when no device is connected and the loaded list will not be kept.
    /// </summary>
    public static string? LoadPreset(string path, out int count, out string? note)
    {
        count = 0;
        note = null;
        ButtonActionFile? file;
        // A JSON parse error and an I/O error are reported with different texts.
        try { file = JsonSerializer.Deserialize(File.ReadAllText(path), AppJsonContext.Default.ButtonActionFile); }
        catch (JsonException) { return "this is not a valid Button Actions preset file"; }
        catch (Exception ex) { return "the file cannot be read: " + ex.Message; }
        // A file that parses to null or has no Actions is rejected, and the running list is left
        // untouched.
        if (file?.Actions is null) return "this is not a Button Actions preset file";

        // ReplaceAll normalizes the entries in place and drops none, so count equals the number of
        // entries in the file.
        ReplaceAll(file.Actions);
        count = file.Actions.Count;
        _presetSnapshot = ActionsJson();
        var active = ActiveProfile;
        // The note appears only when both profiles are known and differ, ignoring case. A preset
        // with no profile, loaded while connected, gives no note.
        if (!string.IsNullOrEmpty(file.Profile) && !string.IsNullOrEmpty(active)
            && !string.Equals(file.Profile, active, StringComparison.OrdinalIgnoreCase))
            note = "The preset was made for another device type (" + file.Profile + "); check the inputs and functions.";
        else if (string.IsNullOrEmpty(active))
            note = "Not connected to a GoStream device, so the loaded list is not kept after the application closes. Connect, then load it again.";
        return null;
    }
}
