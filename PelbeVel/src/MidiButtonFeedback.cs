/*
 * Mirrors switcher values onto MIDI controller LEDs for CC buttons mapped in switch mode.
 * Initialize hooks value updates, output connection and mapping changes. Each eligible entry's
 * last known value becomes CC value 127 or 0 on that button's channel and number. A per-button
 * cache under a lock drops repeats unless the send is forced.
 */
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelbeVel;

/// <summary>
/// Envoie l'état d'affichage (LED) à un contrôleur MIDI pour les mappés en bouton.
/// </summary>
public static class MidiButtonFeedback
{
    /// <summary>
    /// Set before subscribing so that repeated Initialize calls add no duplicate handlers.
    /// </summary>
    private static bool _initialized;

    public static void Initialize()
    {
        if (_initialized)
            return;

        _initialized = true;
        GoStreamEventCapture.ValueUpdated += OnValueUpdated;
        MidiService.OutputConnected += () =>
        {
            // Clearing the cache makes the next send for every button go out, because the device's
            // LEDs after a reconnect no longer match the cache.
            Forget();
            // Demander tout de suite après (re)connexion
            RequestAll();
        };
        MidiMappingStore.Changed += SendKnownStates;
    }

    /// <summary>
    /// Boutons CC en mode switch dont l'état peut être reflété sur la LED.
    /// </summary>
    private static bool WantsFeedback(MidiMappingEntry entry) =>
        entry.Source == "midi" &&
        entry.TriggerKind == ControlKind.Button &&
        entry.TriggerIsCc &&
        entry.Mode is MidiMappingMode.Toggle or MidiMappingMode.Follow &&
        !entry.IsBlockedByBuiltIn &&
        entry.TargetIndex >= 0 &&
        entry.TargetIndex < entry.Values.Count;

    /// <summary>
    /// Only entries whose built key equals the updated key are sent, and they are forced.
    /// Exceptions are swallowed so a bad entry cannot break the event source.
    /// </summary>
    private static void OnValueUpdated(string key)
    {
        try
        {
            foreach (var entry in MidiMappingStore.Snapshot().Where(WantsFeedback))
            {
                if (GoStreamEventCapture.BuildKey(
                        entry.InterfaceId, entry.Values, entry.TargetIndex) == key)
                {
                    SendState(entry, force: true);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Not forced, so after a mapping change only buttons whose computed LED value differs from the
    /// cache are sent.
    /// </summary>
    private static void SendKnownStates()
    {
        foreach (var entry in MidiMappingStore.Snapshot().Where(WantsFeedback))
            SendState(entry);
    }

    /// <summary>
    /// Met à jour la LED : envoie la valeur de l'interface à tous les boutons mappés.
    /// </summary>
    public static void RequestAll()
    {
        foreach (var entry in MidiMappingStore.Snapshot().Where(WantsFeedback))
        {
            // Valeur déjà connue → appliquer tout de suite
            SendState(entry);

            // Puis demander la valeur courante à GoStream ; la réponse met la LED à jour
            MidiMappingRouter.SendGetCommand?.Invoke(
                entry.InterfaceId,
                entry.Values.Take(entry.TargetIndex).ToList());
        }
    }

    /// <summary>
    /// Idem, après laisser le temps à GoStream de répondre.
    /// </summary>
    public static void RequestAllDelayed()
    {
        // RequestAll runs on the UI thread, two seconds after the post is processed.
        Dispatcher.UIThread.Post(() =>
        {
            Avalonia.Threading.DispatcherTimer.RunOnce(RequestAll, TimeSpan.FromSeconds(2));
        });
    }

    private static void SendState(MidiMappingEntry entry, bool force = false)
    {
        var value = GoStreamEventCapture.GetLastValue(
            entry.InterfaceId, entry.Values, entry.TargetIndex);

        // Returning here leaves the cache untouched, so a later call still sends once a value or
        // output is available.
        if (value == null || !MidiService.IsOutputConnected)
            return;

        int on = entry.IsSwitchOn(value.Value) ? 127 : 0;
        var key = (entry.TriggerChannel, entry.TriggerNumber);

        lock (_lock)
        {
            // The check and the update share one lock, so each button's cache entry changes in a
            // single step.
            if (!force && _sent.TryGetValue(key, out var prev) && prev == on)
                return;
            _sent[key] = on;
        }

        MidiService.SendControlChange(entry.TriggerChannel, entry.TriggerNumber, on);
    }

    private static void Forget()
    {
        lock (_lock)
            _sent.Clear();
    }

    private static readonly object _lock = new();
    /// <summary>
    /// Keyed by channel and number, so entries on the same physical button share one cache slot.
    /// </summary>
    private static readonly Dictionary<(int ch, int num), int> _sent = new();
}
