/*
 * Wraps a switch request from the user: the matching Pre steps run, then the switch itself, then
 * the matching Post steps. Runs are keyed by trigger in _running, so a second press of the same
 * trigger is ignored while the first is running, and CancelAll stops all of them. Each step first
 * checks its conditions, then runs a script or a controller action and waits its delay, before or
 * after depending on the phase. Conditions read switcher state from the view model, or send a GET
 * and compare the cached reply with the expected value. Playout and trigger runs reuse the step
 * runner without registering in _running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelbeVel;

/// <summary>
/// Wraps user-initiated PGM / PVW / CUT / AUTO switches in the configured Button Action steps.
/// </summary>
public static class ButtonActionGate
{
    /// <summary>
    /// Null until Initialize runs. Until then, Recording and Streaming conditions read as not met
    /// and WaitForSwitchAsync returns at once.
    /// </summary>
    static MainViewModel? _vm;
    static readonly object _runLock = new();
    /// <summary>
    /// Holds one CancellationTokenSource for each trigger with a run in progress. An entry is
    /// removed by End or by CancelAll clearing the dictionary.
    /// </summary>
    static readonly Dictionary<ButtonActionTrigger, CancellationTokenSource> _running = new();

    /// <summary>A condition's GET rides the same response pipe as a live switch's GET, so the wait must be short.</summary>
    static readonly TimeSpan ConditionGetTimeout = TimeSpan.FromMilliseconds(500);

    /// <summary>How long a Post - "Run after" - step waits for its switch before running anyway.</summary>
    static readonly TimeSpan SwitchWaitTimeout = TimeSpan.FromSeconds(3);

    public static void Initialize(MainViewModel vm)
    {
        _vm = vm;
    }

    public static async Task RunAsync(ButtonActionTrigger trigger, int? input, Func<Task> baseAction)
    {
        // Button Action windows capture the button's own value (and want the switch to happen) - never wait on them.
        if (GoStreamEventCapture.IsCapturing)
        {
            await RunBaseAsync(baseAction);
            return;
        }

        // One run per trigger at a time; a press while that trigger is still running is ignored
        if (!TryBegin(trigger, out var cts)) return;
        // cts is non-null whenever TryBegin returned true.
        var token = cts!.Token;
        try
        {
            // Taken before the Pre steps run. The CUT check compares the later PGM against this
            // value.
            var pgmBefore = _vm?.ActivePgm;
            await RunStepsAsync(ButtonActionStore.Matching(trigger, input, ButtonActionPhase.Pre), ButtonActionPhase.Pre, token);
            // A CancelAll that lands during the Pre steps stops the run here, so the switch itself
            // is skipped.
            token.ThrowIfCancellationRequested();

            // RunBaseAsync swallows failures, so Post steps still run after a failed switch.
            await RunBaseAsync(baseAction);

            if (!ButtonActionStore.SupportsPost(trigger)) return;
            var post = ButtonActionStore.Matching(trigger, input, ButtonActionPhase.Post);
            if (post.Count == 0) return;

            // A condition can ask for the switch's result; the switch has not landed yet when Switch returns.
            if (post.Any(s => s.Conditions.Any(c => c.UsesSwitchState)))
                await WaitForSwitchAsync(trigger, input, pgmBefore, token);

            await RunStepsAsync(post, ButtonActionPhase.Post, token);
        }
        catch (OperationCanceledException) { }
        finally { End(trigger, cts); }
    }

    /// <summary>
    /// A front-panel button press reported by the hardware: cancels every running step list, then runs the Post
    /// steps of (trigger, input). Skipped while capturing, for a trigger without Post steps, when nothing is
    /// configured, or when this trigger's run is already going.
    /// </summary>
    public static async Task RunHardwarePostAsync(ButtonActionTrigger trigger, int input)
    {
        // Cancels before any of the checks, so even a press that is then skipped stops every
        // registered run.
        CancelAll();
        if (GoStreamEventCapture.IsCapturing || !ButtonActionStore.SupportsPost(trigger)) return;
        var post = ButtonActionStore.Matching(trigger, input, ButtonActionPhase.Post);
        if (post.Count == 0) return;
        // CancelAll has just cleared _running, so this fails only if another run registered in
        // between.
        if (!TryBegin(trigger, out var cts)) return;
        try { await RunStepsAsync(post, ButtonActionPhase.Post, cts!.Token); }
        catch (OperationCanceledException) { }
        finally { End(trigger, cts); }
    }

    /// <summary>
    /// Runs the given steps as Post steps, cancelled by <paramref name="token"/>. Does NOT touch the
    /// <see cref="_running"/> registry.
    /// </summary>
    public static Task RunTriggerStepsAsync(List<ButtonActionEntry> steps, CancellationToken token) =>
        RunStepsAsync(steps, ButtonActionPhase.Post, token);

    /// <summary>
    /// Delays go through the playout run with the step's raw value, labelled with the next step.
    /// </summary>
    public static Task RunPlayoutStepsAsync(List<ButtonActionEntry> steps, PlayoutStepRun run) =>
        RunStepsAsync(steps, ButtonActionPhase.Post, run.Token, run);

    public static void CancelAll()
    {
        lock (_runLock)
        {
            // Runs that were cancelled here later find no entry in End and only dispose their
            // source.
            foreach (var cts in _running.Values) cts.Cancel();
            _running.Clear();
        }
    }

    public static bool IsBusy(ButtonActionTrigger trigger)
    {
        lock (_runLock) return _running.ContainsKey(trigger);
    }

    static bool TryBegin(ButtonActionTrigger trigger, out CancellationTokenSource? cts)
    {
        lock (_runLock)
        {
            if (_running.ContainsKey(trigger)) { cts = null; return false; }
            cts = new CancellationTokenSource();
            _running[trigger] = cts;
            return true;
        }
    }

    static void End(ButtonActionTrigger trigger, CancellationTokenSource cts)
    {
        lock (_runLock)
        {
            // After a CancelAll, a new run may already be registered under the same trigger. The
            // reference check stops the older run's End from removing that newer entry.
            if (_running.TryGetValue(trigger, out var current) && ReferenceEquals(current, cts))
                _running.Remove(trigger);
        }
        cts.Dispose();
    }

    static async Task RunBaseAsync(Func<Task> baseAction)
    {
        try
        {
            await baseAction();
        }
        catch (Exception) { }
    }

    static async Task RunStepsAsync(List<ButtonActionEntry> steps, ButtonActionPhase phase, CancellationToken token, PlayoutStepRun? run = null)
    {
        // Timing by phase: a Pre step runs, then waits its delay. A Post step waits its delay,
        // then runs. A Wait step only pauses. For example, a Pre step with 500 ms acts, then waits
        // 500 ms before the next step.
        var i = 0;

        while (i < steps.Count)
        {
            var step = steps[i];
            // Checked before every step, so a cancel stops the list between steps.
            token.ThrowIfCancellationRequested();
            // A step whose conditions fail is skipped together with its delay.
            if (!await ConditionsMetAsync(step, token))
            {
                i++;
                continue;
            }
            if (step.IsWait)
            {
                if (step.DelayMs > 0) // wait 0 = unset, not a pause
                    await StepDelayAsync(step.DelayMs, steps, i + 1, run, token);
            }
            else
            {
                // a Post step waits its delay before it runs
                if (phase == ButtonActionPhase.Post && step.DelayMs > 0) // run after 0 = unset
                    await StepDelayAsync(step.DelayMs, steps, i, run, token);
                // Checked again after the Post delay, so a cancel during the wait prevents the
                // action.
                token.ThrowIfCancellationRequested();
                try
                {
                    // A script is given the label of the next step, which is used when it runs
                    // inside a playout.
                    if (step.IsScript)
                        await ControllerScriptRunner.RunTextAsync(step.Script, token, run, run?.NextLabel(steps, i + 1) ?? "");
                    else
                        await MidiMappingRouter.ExecuteActionAsync(step.ToMappingEntry());
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception)
                {
                    // A step failing must not leave the rest of the list unrun
                }
                // The delay is labelled with the next step, because that step is what the pause
                // leads to.
                if (phase == ButtonActionPhase.Pre && step.DelayMs > 0) // run after 0 = unset
                    await StepDelayAsync(step.DelayMs, steps, i + 1, run, token);
            }
            i++;
        }
    }

    /// <summary>
    /// Waits a step's delay: capped at the store's limit when not in playout, otherwise through the playout run,
    /// labelled with the step at <paramref name="nextIndex"/>.
    /// </summary>
    static Task StepDelayAsync(int delayMs, List<ButtonActionEntry> steps, int nextIndex, PlayoutStepRun? run, CancellationToken token) =>
        run is null ? Task.Delay(Math.Min(delayMs, ButtonActionStore.MaxDelayMs), token) : run.DelayAsync(delayMs, run.NextLabel(steps, nextIndex));

    /// <summary>
    /// Waits (bounded) for the transition to actually take the input the steps were matched against.
    /// If the transition is not seen, the steps run after the wait times out anyway.
    /// </summary>
    static async Task WaitForSwitchAsync(ButtonActionTrigger trigger, int? input, int? pgmBefore, CancellationToken token)
    {
        // Without a view model there is no state to watch, so the Post steps run at once.
        if (_vm == null) return;
        var deadline = DateTime.UtcNow + SwitchWaitTimeout;
        while (DateTime.UtcNow < deadline)
        {
            // For CUT, any change from the PGM seen before the Pre steps counts as done. For a
            // null input, PGM and PVW count as done immediately.
            var done = trigger switch
            {
                ButtonActionTrigger.Pgm => input == null || _vm.ActivePgm == input,
                ButtonActionTrigger.Pvw => input == null || _vm.ActivePvw == input,
                ButtonActionTrigger.Cut => _vm.ActivePgm != pgmBefore,
                _ => true,
            };
            if (done) return;
            // Polls every 20 ms, which is roughly 150 checks in the 3 s window. A cancel ends the
            // wait with an exception.
            await Task.Delay(20, token);
        }
    }

    /// <summary>
    /// Whether the step should still run. No conditions = run always. MatchAll - "if ALL of the following /
    /// if ANY of the following", one combinator for the whole step - ALL needs every condition to hold,
    /// ANY the first to hold.
    /// </summary>
    static async Task<bool> ConditionsMetAsync(ButtonActionEntry step, CancellationToken token)
    {
        if (step.Conditions.Count == 0) return true;
        // ToList iterates over a copy, so the step's list can change across the awaits without
        // breaking the loop.
        foreach (var c in step.Conditions.ToList())
        {
            var held = await EvaluateAsync(c, token);
            // Example: ALL with [true, false] returns false at the second condition. ANY with
            // [false, true] returns true at the second. A loop that reaches the end returns true
            // for ALL and false for ANY.
            if (step.MatchAll && !held) return false;
            if (!step.MatchAll && held) return true;
        }
        return step.MatchAll;
    }

    static async Task<bool> EvaluateAsync(ButtonActionCondition c, CancellationToken token)
    {
        bool matched;
        switch (c.Kind)
        {
            case ButtonConditionKind.PgmIs: matched = _vm?.ActivePgm == c.InputValue; break;
            case ButtonConditionKind.PvwIs: matched = _vm?.ActivePvw == c.InputValue; break;
            // == true makes a missing view model count as not recording.
            case ButtonConditionKind.Recording: matched = _vm?.IsRecordActive == true; break;
            case ButtonConditionKind.Streaming: matched = _vm?.IsLiveActive == true; break;
            case ButtonConditionKind.GoStreamValue: matched = await QueryMatchesAsync(c, token); break;
            default: matched = false; break;
        }
        // Negate is applied after evaluation, so an unknown kind with Negate set evaluates to
        // true.
        return c.Negate ? !matched : matched;
    }

    /// <summary>
    /// Reads a GS value back and compares it with the expected value. The GET rides the same
    /// response pipe as a live switch's GET, so the wait is capped; the last known reading is compared,
    /// and if there is none the condition is not met.
    /// </summary>
    static async Task<bool> QueryMatchesAsync(ButtonActionCondition c, CancellationToken token)
    {
        var key = GoStreamEventCapture.BuildKey(c.InterfaceId, c.Values, c.TargetIndex);
        // Continuations run asynchronously, so TrySetResult called from the event handler's thread
        // does not run this method inline there.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void onValue(string updatedKey) { if (updatedKey == key) tcs.TrySetResult(true); }
        // Subscribes before sending the GET, so a fast reply cannot arrive unseen.
        GoStreamEventCapture.ValueUpdated += onValue;
        try
        {
            // For example, TargetIndex 1 with Values [4, 7] sends only [4]. A negative TargetIndex
            // sends none.
            var dims = Math.Clamp(c.TargetIndex, 0, c.Values.Count); // only the index values up to the target go in the request
            MidiMappingRouter.SendGetCommand?.Invoke(c.InterfaceId, [.. c.Values.Take(dims)]);
            // A timeout is not a failure. The method goes on to compare whatever reading is
            // cached.
            await Task.WhenAny(tcs.Task, Task.Delay(ConditionGetTimeout, token));
            token.ThrowIfCancellationRequested();
        }
        finally { GoStreamEventCapture.ValueUpdated -= onValue; }

        // The raw text is preferred. Otherwise the numeric value is formatted round-trip with the
        // invariant culture before comparison.
        var raw = GoStreamEventCapture.GetLastRawValue(c.InterfaceId, c.Values, c.TargetIndex);
        if (raw != null) return ButtonActionCondition.SameValue(raw, c.ExpectedRaw);
        var value = GoStreamEventCapture.GetLastValue(c.InterfaceId, c.Values, c.TargetIndex);
        return value != null && ButtonActionCondition.SameValue(value.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture), c.ExpectedRaw);
    }

    /// <summary>Maps a controller entry's interfaceId to a trigger kind; false when it is not a switch trigger.</summary>
    public static bool TryClassify(MidiMappingEntry entry, out ButtonActionTrigger trigger, out int? input)
    {
        // The out values are set first because an out parameter must be assigned on every return,
        // including false.
        trigger = ButtonActionTrigger.Pgm;
        input = null;
        // Only Fixed entries (the captured value sent as it is) count as switch triggers.
        if (entry.Mode != MidiMappingMode.Fixed) return false;
        switch (entry.InterfaceId)
        {
            case "pgmIndex":
                trigger = ButtonActionTrigger.Pgm;
                // PGM and PVW carry their input; CUT and AUTO never do.
                input = FirstInt(entry);
                return true;
            case "pvwIndex":
                trigger = ButtonActionTrigger.Pvw;
                input = FirstInt(entry);
                return true;
            case "cutTransition":
                trigger = ButtonActionTrigger.Cut;
                return true;
            case "autoTransition":
                trigger = ButtonActionTrigger.Auto;
                return true;
            default:
                return false;
        }
    }

    static int? FirstInt(MidiMappingEntry entry)
    {
        // The raw text is tried first, for example "3" gives 3. Otherwise the first numeric value
        // is rounded, for example 2.6 gives 3, and Math.Round rounds 2.5 to 2. With no values, the
        // result is null.
        if (entry.RawValues.Count > 0 && int.TryParse(entry.RawValues[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var raw)) return raw;
        if (entry.Values.Count > 0) return (int)Math.Round(entry.Values[0]);
        return null;
    }
}
