/*
 * Catches MIDI controls for the mapping window ("learn"). While capturing, MidiService hands every
 * incoming event to Observe instead of running it. A press (Note On, or a CC at 64 or above) or a
 * moved fader is reported through TriggerCaptured on the UI thread, as kind, channel, number and
 * whether it was a Control Change. A CC cannot tell by itself whether it comes from a button or a
 * fader, so the caller says which it expects when it starts the capture. Capturing goes on until
 * StopCapture, so a wrong control can be followed by the right one.
 */
using System;
using Avalonia.Threading;
using Melanchall.DryWetMidi.Core;

namespace PelbeVel;

/// <summary>MIDI twin of GoStreamEventCapture: captures the next MIDI control pressed or moved.</summary>
public static class MidiCapture
{
    private static volatile bool _capturing;
    private static volatile bool _wantsButton;

    /// <summary>Raised on the UI thread: kind, channel (0-based), note or CC number, and whether it was a CC.</summary>
    public static event Action<ControlKind, int, int, bool>? TriggerCaptured;

    public static bool IsCapturing => _capturing;

    /// <summary>
    /// Starts capturing. With <paramref name="wantsButton"/> a CC is taken as a button (and only
    /// its press); without it a CC is taken as a fader or knob. Notes are always buttons.
    /// </summary>
    public static void StartCapture(bool wantsButton)
    {
        _wantsButton = wantsButton;
        _capturing = true;
    }

    public static void StopCapture() => _capturing = false;

    /// <summary>Called by MidiService for every incoming event while capturing; releases and other events are ignored.</summary>
    public static void Observe(MidiEvent ev)
    {
        if (!_capturing) return;
        ControlKind kind;
        int channel, number;
        bool isCc;
        if (ev is NoteOnEvent note && note.Velocity > 0)
        {
            (kind, channel, number, isCc) = (ControlKind.Button, note.Channel, note.NoteNumber, false);
        }
        else if (ev is ControlChangeEvent cc)
        {
            bool button = _wantsButton;
            // A CC button is caught on its press, not on its release.
            if (button && cc.ControlValue < 64) return;
            (kind, channel, number, isCc) = (button ? ControlKind.Button : ControlKind.Continuous, cc.Channel, cc.ControlNumber, true);
        }
        else
        {
            return;
        }
        Dispatcher.UIThread.Post(() =>
        {
            // A capture stopped while the event was on its way reports nothing.
            if (_capturing) TriggerCaptured?.Invoke(kind, channel, number, isCc);
        });
    }
}
