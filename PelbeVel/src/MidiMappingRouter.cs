/*
 * Routes decoded MIDI events to switcher commands through stored mappings. TryHandle sorts note
 * and CC events into button presses, releases or continuous moves. Each handler looks up a mapping
 * in MidiMappingStore and hands it to Execute, which picks a script, a local command, a fixed
 * send, a toggle, a step or a scaled value. Outgoing sends go through the static delegate
 * properties, which the host must assign; while they are null the matching sends are skipped. Two
 * kinds of state are shared: repeat loops keyed per control under _repeatLock, and the last values
 * in GoStreamEventCapture that step and toggle modes read back.
 */
namespace PelbeVel;

/// <summary>
/// Central async router for mapped MIDI events. Handlers call the Handle* methods,
/// which return true when the event was consumed by a mapping.
/// </summary>
public static class MidiMappingRouter
{
    /// <summary>Full scale of a standard 7-bit MIDI continuous controller (0‥127).
    /// <see cref="HandleContinuous"/> supplies a normalized 0..1 position, which the
    /// caller derives by dividing the controller value by this.</summary>
    private const double MidiControlMax = 127.0;

    /// <summary>A momentary-switch (CC) button is pressed when its value is at or
    /// above this threshold and released when below it (0‥127 scale).</summary>
    private const int CcButtonThreshold = 64;

    /// <summary>Send an OSC command: interface id + parameter values + integer flags.</summary>
    public static Action<string, IReadOnlyList<double>, IReadOnlyList<bool>>? SendCommand { get; set; }

    /// <summary>Send an OSC command by raw value text. Used when a recorded mapping
    /// preserves the original string argument, such as a parameter enum name.</summary>
    public static Action<string, IReadOnlyList<string>>? SendRawCommand { get; set; }

    /// <summary>Execute a local interface command without sending OSC.</summary>
    public static Action<string, IReadOnlyList<string>>? LocalCommand { get; set; }

    /// <summary>Request the current value of a parameter (fire-and-forget); the reply
    /// surfaces through <see cref="GoStreamEventCapture"/>. Used by toggle mode.</summary>
    public static Action<string, IReadOnlyList<double>>? SendGetCommand { get; set; }

    /// <summary>
    /// Returns false only when no usable mapping exists; any mapped, unblocked button returns true
    /// even if nothing is sent. Follow is checked before the gate, so a Follow mapping is never
    /// gated or repeated.
    /// </summary>
    public static bool HandleButtonDown(string source, int channel, int number, bool isCc = false)
    {
        var entry = MidiMappingStore.Find(source, ControlKind.Button, channel, number, isCc);
        if (entry is null || entry.IsBlockedByBuiltIn) return false;
        // Latch-matched follow: the button state tracks the source exactly —
        // on at the switch-on value, off at the other end. Never repeats.
        if (entry.Mode == MidiMappingMode.Follow) { ExecuteFollow(entry, on: true); return true; }
        // Gated actions run through the gate so the input thread is never blocked.
        if (ButtonActionGate.TryClassify(entry, out var trigger, out var populationIndex))
        {
            // Gated actions return before StartRepeat, so a gated mapping never repeats even when
            // UsesStep is set.
            ButtonActionGate.RunAsync(trigger, populationIndex,
                () => Execute(entry, default));
            return true;
        }
        // Non-gated actions (value sends) stay inline but must not block the caller.
        _ = Execute(entry, default);
        // Non-toggle step modes repeat while held; fixed modes fire once.
        if (entry.UsesStep) StartRepeat(source, channel, number, isCc);
        return true;
    }

    /// <summary>
    /// For everything except Follow, the result is whether a repeat loop was stopped. A mapped
    /// fixed or gated button therefore reports false on release.
    /// </summary>
    public static bool HandleButtonUp(string source, int channel, int number, bool isCc = false)
    {
        var entry = MidiMappingStore.Find(source, ControlKind.Button, channel, number, isCc);
        // Follow buttons track the source continuously — release switches off.
        if (entry is not null && !entry.IsBlockedByBuiltIn && entry.Mode == MidiMappingMode.Follow)
        { ExecuteFollow(entry, on: false); return true; }
        // Runs even when the mapping is gone, so a loop whose mapping was deleted while held is
        // still cancelled.
        return StopRepeat(source, channel, number, isCc);
    }

    public static bool HandleContinuous(string source, int channel, int number, double normalized)
    {
        var entry = MidiMappingStore.Find(source, ControlKind.Continuous, channel, number, false);
        if (entry is null || entry.IsBlockedByBuiltIn) return false;
        // The clamp bounds the caller's value. For CC value 64: 64/127 ≈ 0.504, which gives ≈
        // 50.39 on a 0‥100 fader, or 50 if the mapping is integer.
        _ = Execute(entry, Math.Clamp(normalized, 0.0, 1.0));
        return true;
    }

    /// <summary>Dispatches a decoded event. Returns false for events without a mapping.</summary>
    public static bool TryHandle(Melanchall.DryWetMidi.Core.MidiEvent ev)
    {
        // Any exception from a cast or handler is swallowed and the event reports as unhandled.
        try
        {
            // DryWetMidi parses note-on separately, so the velocity check decides press versus
            // release.
            if (ev.EventType == Melanchall.DryWetMidi.Core.MidiEventType.NoteOn)
            {
                var n = (Melanchall.DryWetMidi.Core.NoteOnEvent)ev;
                // NoteOn with velocity 0 is a NoteOff.
                return n.Velocity == 0
                    ? HandleButtonUp("midi", n.Channel, n.NoteNumber)
                    : HandleButtonDown("midi", n.Channel, n.NoteNumber);
            }

            if (ev.EventType == Melanchall.DryWetMidi.Core.MidiEventType.NoteOff)
            {
                var n = (Melanchall.DryWetMidi.Core.NoteOffEvent)ev;
                return HandleButtonUp("midi", n.Channel, n.NoteNumber);
            }

            if (ev.EventType == Melanchall.DryWetMidi.Core.MidiEventType.ControlChange)
            {
                var c = (Melanchall.DryWetMidi.Core.ControlChangeEvent)ev;
                // CC numbers keep their own namespace (isCc) so they never collide
                // with note numbers; momentary-switch CCs (buttons) are edge-triggered
                // by crossing the threshold, everything else is a continuous control.
                var channel = c.Channel;
                var number = (int)c.ControlNumber;
                // With a button mapping, value 64 counts as a press and 63 as a release. Every
                // value at or above 64 counts as a new press, re-running the action and restarting
                // any repeat.
                if (MidiMappingStore.Find("midi", ControlKind.Button, channel, number, true) is not null)
                    return c.ControlValue >= CcButtonThreshold
                        ? HandleButtonDown("midi", channel, number, isCc: true)
                        : HandleButtonUp("midi", channel, number, isCc: true);

                // Reached only when no CC button mapping exists; HandleContinuous looks up with
                // isCc false.
                return HandleContinuous("midi", channel, number, c.ControlValue / MidiControlMax);
            }
        }
        catch (Exception)
        {
        }

        // Event types other than note on, note off and control change fall through to here.
        return false;
    }

    // MARK: - Repeat

    // Per-control repeat state; only ever mutated under _repeatLock. CC buttons get
    // their own namespace (isCc) so they never collide with note numbers.
    private static readonly TimeSpan RepeatDelay = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// A held step button fires once on press, first repeats after about 400 ms, then about every
    /// 120 ms. Held for one second, that is the press plus roughly six repeats.
    /// </summary>
    private static readonly TimeSpan RepeatInterval = TimeSpan.FromMilliseconds(120);
    private static readonly object _repeatLock = new();
    /// <summary>
    /// Holds each control's live CancellationTokenSource. The dictionary owns it: whoever removes
    /// or replaces an entry cancels and disposes it.
    /// </summary>
    private static readonly Dictionary<(string Source, int Channel, int Number, bool IsCc), CancellationTokenSource> _repeats = new();

    /// <summary>How long toggle mode waits for the current value before deciding.</summary>
    private static readonly TimeSpan ToggleGetTimeout = TimeSpan.FromMilliseconds(500);

    private static void StartRepeat(string source, int channel, int number, bool isCc)
    {
        var cts = new CancellationTokenSource();
        var key = (source, channel, number, isCc);
        lock (_repeatLock)
        {
            // A second press of the same control cancels the earlier loop, so at most one loop per
            // key is registered.
            if (_repeats.TryGetValue(key, out var old)) { old.Cancel(); old.Dispose(); }
            _repeats[key] = cts;
        }

        // Started after the lock is released; the loop runs without the caller awaiting it.
        _ = RepeatAsync(source, channel, number, isCc, cts.Token);
    }

    private static async Task RepeatAsync(string source, int channel, int number, bool isCc, CancellationToken token)
    {
        try
        {
            // Cancellation during either delay raises TaskCanceledException, which ends the loop
            // quietly.
            await Task.Delay(RepeatDelay, token);
            while (!token.IsCancellationRequested)
            {
                var entry = MidiMappingStore.Find(source, ControlKind.Button, channel, number, isCc);
                // The mapping is re-read on every tick, so edits made while the button is held
                // apply to the next repeat.
                if (entry is null || !entry.UsesStep) return;  // mapping changed — stop
                // Passing null is enough here because the step modes never use a position.
                _ = Execute(entry, null);
                await Task.Delay(RepeatInterval, token);
            }
        }
        catch (TaskCanceledException)
        {
            // released
        }
        catch (Exception)
        {
        }
    }

    private static bool StopRepeat(string source, int channel, int number, bool isCc)
    {
        lock (_repeatLock)
        {
            // Returns false when no loop is registered for the key, which is the normal case for
            // non-step buttons.
            if (!_repeats.Remove((source, channel, number, isCc), out var cts)) return false;
            cts.Cancel();
            cts.Dispose();
            return true;
        }
    }

    /// <summary>Stops all repeat loops.</summary>
    public static void StopAllRepeats()
    {
        // Cancels and disposes every token under the lock, then empties the dictionary so later
        // releases find nothing.
        lock (_repeatLock)
        {
            foreach (var cts in _repeats.Values)
            {
                cts.Cancel();
                cts.Dispose();
            }

            _repeats.Clear();
        }
    }

    /// <summary>
    /// Runs a mapping's stored action: a script, a local interface command, or an
    /// OSC value send. Safe to fire-and-forget; returns the completion task.
    /// </summary>
    public static Task ExecuteActionAsync(MidiMappingEntry entry)
    {
        // Only synchronous throws are caught; a toggle returns its real task, and all other paths
        // return a completed one. With a null position, Fader and Knob mappings send nothing.
        try { return Execute(entry, normalized: null); }
        catch (Exception)
        {
            return Task.CompletedTask;
        }
    }

    /// <summary>Runs a stored script action off the caller's thread.</summary>
    private static async Task RunScriptAsync(string script)
    {
        try
        {
            // The script result's Ok flag is read and discarded, so a failed script is not
            // reported.
            var result = await ControllerScriptRunner.RunTextAsync(script, CancellationToken.None);
            _ = result.Ok;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Checks run in a fixed order: script, local command, SendCommand present, Fixed, non-empty
    /// values, valid target, Toggle, then step or scale. Because SendCommand is checked before
    /// Fixed and Toggle, those modes send nothing while it is null, even when SendRawCommand is
    /// set.
    /// </summary>
    private static Task Execute(MidiMappingEntry entry, double? normalized)
    {
        if (entry.IsScript)
        {
            _ = RunScriptAsync(entry.Script!);
            return Task.CompletedTask;
        }

        // Local commands receive the raw value text, not the numeric values.
        if (GoStreamDirectCommands.IsLocalInterface(entry.InterfaceId))
        {
            LocalCommand?.Invoke(entry.InterfaceId, entry.RawValues);
            return Task.CompletedTask;
        }

        if (SendCommand is null) return Task.CompletedTask;

        if (entry.Mode == MidiMappingMode.Fixed)
        {
            SendFixed(entry);
            return Task.CompletedTask;
        }

        if (entry.Values.Count == 0) return Task.CompletedTask;
        // Works on a copy, so the stored mapping's values stay unchanged.
        var values = entry.Values.ToArray();
        var target = entry.TargetIndex;
        if (target < 0 || target >= values.Length) return Task.CompletedTask;

        // Toggle needs the current state, which arrives asynchronously.
        if (entry.Mode == MidiMappingMode.Toggle) return ExecuteToggleAsync(entry, target);

        // Increment with last value 3, Step 2, range 0‥4 gives 5, clamped to 4. A fader at 0.25 on
        // −10‥10 gives −5. Modes not listed here yield NaN and send nothing.
        double next = entry.Mode switch
        {
            MidiMappingMode.Decrement => CurrentValue(entry) - entry.Step,
            MidiMappingMode.Increment => CurrentValue(entry) + entry.Step,
            MidiMappingMode.Fader or MidiMappingMode.Knob =>
                normalized is { } n ? entry.Min + n * (entry.Max - entry.Min) : double.NaN,
            _ => double.NaN
        };
        if (double.IsNaN(next)) return Task.CompletedTask;

        next = Math.Clamp(next, entry.Min, entry.Max);
        // Rounding follows the clamp and uses .NET's default banker's rounding, so 2.5 becomes 2.
        if (entry.IsInteger) next = Math.Round(next);
        values[target] = next;
        // Record the value we're about to send: it is both the optimistic UI value
        // and the baseline the next relative (dec/inc) press steps from.
        GoStreamEventCapture.SetLastValue(entry.InterfaceId, entry.Values, target, next);

        // The target is flagged by IsInteger, and the other elements by whether they are whole.
        // Values [2, 0.5, 7] with target 2 give [true, false, IsInteger].
        var integers = new bool[values.Length];
        for (int i = 0; i < values.Length; i++)
            integers[i] = i == target ? entry.IsInteger : IsWholeNumber(entry.Values[i]);

        SendCommand(entry.InterfaceId, values, integers);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends a fixed command: the stored raw value text when one was recorded,
    /// otherwise the numeric values. The target value is first recorded as the
    /// last known value, so the next relative press steps from it.
    /// </summary>
    private static void SendFixed(MidiMappingEntry entry)
    {
        var target = entry.TargetIndex;
        // The last value is recorded only for a valid target; the send below goes ahead
        // regardless.
        if (target >= 0 && target < entry.Values.Count)
            GoStreamEventCapture.SetLastValue(entry.InterfaceId, entry.Values, target,
                entry.Values[target]);

        // Raw text wins whenever any was recorded. With neither raw nor numeric values,
        // SendRawCommand gets an empty list.
        if (entry.RawValues.Count > 0 || entry.Values.Count == 0)
        {
            SendRawCommand?.Invoke(entry.InterfaceId, entry.RawValues);
            return;
        }

        var values = entry.Values.ToArray();
        var integers = new bool[values.Length];
        for (int i = 0; i < values.Length; i++)
            integers[i] = i == target ? entry.IsInteger : IsWholeNumber(values[i]);
        // Uses the stored values unchanged, so a fixed press always sends the same command.
        SendCommand?.Invoke(entry.InterfaceId, values, integers);
    }

    private static async Task ExecuteToggleAsync(MidiMappingEntry entry, int targetIndex)
    {
        try
        {
            // The key must match what GoStreamEventCapture raises in ValueUpdated, or the wait
            // below always runs to the timeout.
            string key = GoStreamEventCapture.BuildKey(entry.InterfaceId, entry.Values, targetIndex);
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            void OnUpdated(string updatedKey)
            {
                if (updatedKey == key) tcs.TrySetResult(true);
            }

            // Subscribes before sending the get, so a fast reply cannot be missed.
            GoStreamEventCapture.ValueUpdated += OnUpdated;
            try
            {
                // The get sends the values before the target as its address. Values [1, 3, 0] with
                // target 2 send [1, 3].
                SendGetCommand?.Invoke(
                    entry.InterfaceId,
                    entry.Values.Take(targetIndex).ToList());
                // Waits at most 500 ms. A timeout is not treated differently; it falls back to the
                // last known or stored value.
                await Task.WhenAny(tcs.Task, Task.Delay(ToggleGetTimeout));
            }
            finally
            {
                GoStreamEventCapture.ValueUpdated -= OnUpdated;
            }

            double current = GoStreamEventCapture.GetLastValue(entry.InterfaceId, entry.Values, targetIndex)
                ?? entry.Values[targetIndex];
            // Flips the state: a current value that counts as on sends 0, anything else sends
            // SwitchOnValue.
            double target = entry.IsSwitchOn(current) ? 0.0 : entry.SwitchOnValue;
            SendSwitchValue(entry, targetIndex, target);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Follow mode: switch a controller state on/off from a latch source.</summary>
    private static void ExecuteFollow(MidiMappingEntry entry, bool on)
    {
        try
        {
            int targetIndex = entry.TargetIndex;
            // A null SendCommand stops Follow here too, even when the raw path would have been
            // used.
            if (SendCommand is null || targetIndex < 0 || targetIndex >= entry.Values.Count)
                return;
            SendSwitchValue(entry, targetIndex, on ? entry.SwitchOnValue : 0.0);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Sends a switch state for a mapped parameter. When the current raw token is
    /// boolean text and raw values cover every element, only that element is
    /// swapped and the raw values are sent. Otherwise the value goes through the
    /// numeric path as an exact integer.
    /// </summary>
    private static void SendSwitchValue(
        MidiMappingEntry entry, int targetIndex, double value)
    {
        // Prefers the last raw text captured from the switcher, then the mapping's stored raw text
        // at that index.
        string? currentRaw = GoStreamEventCapture.GetLastRawValue(
            entry.InterfaceId, entry.Values, targetIndex)
            ?? (targetIndex < entry.RawValues.Count ? entry.RawValues[targetIndex] : null);
        // Recorded before sending, so a toggle that reads back immediately sees the new state.
        GoStreamEventCapture.SetLastValue(
            entry.InterfaceId, entry.Values, targetIndex, value);

        bool rawIsBoolean = currentRaw == "true" || currentRaw == "false";
        // Raw path only for boolean text with one raw token per value. Raw ["2", "true"] with
        // target 1 and value 0 sends ["2", "false"].
        if (rawIsBoolean && entry.RawValues.Count == entry.Values.Count)
        {
            var raw = entry.RawValues.ToList();
            raw[targetIndex] = value != 0 ? "true" : "false";
            SendRawCommand?.Invoke(entry.InterfaceId, raw);
            return;
        }

        var values = entry.Values.ToArray();
        values[targetIndex] = value;
        var integers = new bool[values.Length];
        for (int i = 0; i < values.Length; i++)
            integers[i] = i == targetIndex || IsWholeNumber(values[i]);
        SendCommand?.Invoke(entry.InterfaceId, values, integers);
    }

    /// <summary>
    /// Needs a valid TargetIndex; Execute checks the range before reaching the step modes.
    /// </summary>
    private static double CurrentValue(MidiMappingEntry entry) =>
        GoStreamEventCapture.GetLastValue(entry.InterfaceId, entry.Values, entry.TargetIndex)
        ?? entry.Values[entry.TargetIndex];

    /// <summary>
    /// The 1e-9 tolerance lets tiny floating-point drift count as whole: 3.0000000001 is treated as
    /// 3.
    /// </summary>
    private static bool IsWholeNumber(double v) => Math.Abs(v - Math.Round(v)) < 1e-9;
}
