/*
 * Runs controller scripts. RunTextAsync parses the text with ControllerScript.Parse and refuses a
 * script with errors; RunAsync runs parsed steps one after the other through the program's own
 * services: PGM and PVW press the input's button of the main window (so its button actions and
 * transition setting apply), CUT and AUTO go through ButtonActionGate like the main window's
 * buttons, the replay commands through ReplayController, loadall through StillsLoader, msanim
 * through MultiSourceAnimationService, the playout commands through PlayoutEngine, titler commands
 * through TitlerConnection, and macro, video and audio commands the way their windows send them.
 * The view model, the client and the device host come from ControllerCommands, which the main
 * window initializes at start-up. A failing command adds a line to the result and the run goes
 * on; a cancel ends the run with OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using PelbeVel.WebApi;

namespace PelbeVel;

/// <summary>What a script run did: Ok when every command was accepted, otherwise one line per failed command.</summary>
public sealed class ScriptRunResult
{
    public List<string> Errors { get; } = new();
    public bool Ok => Errors.Count == 0;

    public override string ToString() => string.Join("; ", Errors);
}

/// <summary>Runs controller scripts through the program's own services.</summary>
public static class ControllerScriptRunner
{
    /// <summary>
    /// The last number textinc/textdec (or a module text command) wrote, by template and module; a module
    /// the application never wrote counts from 0.
    /// </summary>
    static readonly Dictionary<(string, string), int> _counters = new();

    /// <summary>
    /// Parses and runs a script. A script with errors is not run: the result lists them. Inside a playout
    /// run the waits go through <paramref name="run"/>, and the last wait is labelled with <paramref name="source"/>.
    /// </summary>
    public static Task<ScriptRunResult> RunTextAsync(string script, CancellationToken ct = default,
        PlayoutStepRun? run = null, string? source = null)
    {
        var (steps, errors) = ControllerScript.Parse(script);
        if (errors.Count == 0)
            return RunAsync(steps, ct, run, source);
        var result = new ScriptRunResult();
        result.Errors.AddRange(errors.Select(e => e.ToString()));
        return Task.FromResult(result);
    }

    /// <summary>Runs parsed steps in order; a failed command is recorded and the next one runs.</summary>
    public static async Task<ScriptRunResult> RunAsync(List<ScriptStep> steps, CancellationToken ct = default,
        PlayoutStepRun? run = null, string? source = null)
    {
        var result = new ScriptRunResult();
        for (int i = 0; i < steps.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var step = steps[i];
            if (step.Command == "wait")
            {
                // A playout run shows a long wait with what comes after it.
                var next = i + 1 < steps.Count ? PlayoutStepRun.ScriptLabel(steps[i + 1]) : source ?? "";
                await (run is null ? Task.Delay(step.Number, ct) : run.DelayAsync(step.Number, next));
                continue;
            }
            string? error;
            try { error = await RunStepAsync(step, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { error = ex.Message; }
            if (error != null)
                result.Errors.Add(new ScriptError(step.Line, error).ToString());
        }
        return result;
    }

    /// <summary>Runs one command; returns null when it was accepted, otherwise why not.</summary>
    static async Task<string?> RunStepAsync(ScriptStep step, CancellationToken ct)
    {
        switch (step.Command)
        {
            case "replay": return await ReplayAsync(null);
            case "replayin": return await ReplayAsync(ReplayState.Ready);
            case "replayout": return await ReplayAsync(ReplayState.Recording);
            case "replaylive": await ReplayController.AbortAsync(); return null;
            case "playitem": return await PlayoutEngine.PlayNameAsync(step.Value);
            case "nextitem": return await PlayoutEngine.PlayNextAsync();
            case "previtem": return await PlayoutEngine.PlayPreviousAsync();
            case "playoutstop": return await PlayoutEngine.StopAsync();
        }
        if (ControllerScript.IsTitler(step.Command))
            return await RunTitlerAsync(step);

        // Everything else is sent to the GoStream.
        var vm = ControllerCommands.ViewModel;
        var client = ControllerCommands.Client;
        if (vm == null || client == null || !client.IsConnected)
            return "not connected to a GoStream device";
        switch (step.Command)
        {
            case "pgm": return await PressAsync(vm.ProgramButtons, step.Value);
            case "pvw": return await PressAsync(vm.PreviewButtons, step.Value);
            case "cut":
                await ButtonActionGate.RunAsync(ButtonActionTrigger.Cut, null,
                    () => client.SendJsonAsync("{\"id\":\"cutTransition\",\"type\":\"set\"}"));
                return null;
            case "auto":
                await ButtonActionGate.RunAsync(ButtonActionTrigger.Auto, null,
                    () => client.SendJsonAsync("{\"id\":\"autoTransition\",\"type\":\"set\"}"));
                return null;
            case "macro":
                var macro = vm.Macros.FirstOrDefault(m => m.DisplayIndex == step.Number);
                if (macro == null) return $"there is no macro {step.Number} on the GoStream";
                await OnUiAsync(() => vm.RunMacroCommand.Execute(macro));
                return null;
            case "loadall":
                var host = ControllerCommands.GetDeviceHostAsync == null ? null : await ControllerCommands.GetDeviceHostAsync();
                return await StillsLoader.LoadAllAsync(vm, host ?? "", step.Value, step.Number, ct);
            case "videoload": return await LoadVideoAsync(client, step.Value);
            case "videoplay":
            case "videopause":
            case "videostop":
                int player = step.Number - 1;
                if (player == 1 && !PlayerStateStore.HasSecondPlayer) return "this GoStream has one player";
                // As the Player window's Play, Pause and Stop buttons send them.
                if (step.Command == "videostop")
                    await client.SendJsonAsync($"{{\"id\":\"playClose\",\"type\":\"set\",\"value\":[{player}]}}");
                else
                {
                    int play = step.Command == "videoplay" ? 1 : 0;
                    await client.SendJsonAsync($"{{\"id\":\"playPause\",\"type\":\"set\",\"value\":[{player},{play}]}}");
                    await client.SendJsonAsync($"{{\"id\":\"playStatus\",\"type\":\"get\",\"value\":[{player}]}}");
                }
                return null;
            case "msanim":
                var preset = MultiSourceAnimationService.Presets.FirstOrDefault(p =>
                    string.Equals(p.DisplayName, step.Value.Trim(), StringComparison.OrdinalIgnoreCase));
                if (preset == null) return $"there is no Multisource Animation preset \"{step.Value}\"";
                await MultiSourceAnimationService.AnimateToAsync(preset);
                return null;
            case "audioon":
            case "audiooff":
                var channels = vm.AudioMixerChannels;
                var channel = channels.FirstOrDefault(c => string.Equals(c.Label, step.Value.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? (int.TryParse(step.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n >= 1 && n <= channels.Count
                        ? channels[n - 1] : null);
                if (channel == null) return $"there is no audio channel \"{step.Value}\"";
                // The channel's own switch sends the command, as its On button in the Audio Mixer does.
                bool on = step.Command == "audioon";
                await OnUiAsync(() => channel.IsEnabled = on);
                return null;
        }
        return $"\"{step.Command}\" cannot be run";
    }

    /// <summary>
    /// Presses the button of an input in a button row, found by its position (1, 2, …) or its name, the same
    /// way a number hotkey or the web panel does.
    /// </summary>
    static async Task<string?> PressAsync(IList<ProgramButtonViewModel> row, string input)
    {
        var button = int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n >= 1 && n <= row.Count
            ? row[n - 1]
            : row.FirstOrDefault(b => string.Equals(b.Text, input.Trim(), StringComparison.OrdinalIgnoreCase));
        if (button == null) return $"there is no input \"{input}\"";
        await OnUiAsync(() => button.Command.Execute(button));
        return null;
    }

    /// <summary>The Replay IN/OUT button; with <paramref name="only"/> it acts only in that state.</summary>
    static async Task<string?> ReplayAsync(ReplayState? only)
    {
        var state = ReplayController.State;
        if (state == ReplayState.Off) return "Replay is off — switch it on in the Replay window";
        if (only == null || state == only) await ReplayController.InOutAsync();
        return null;
    }

    /// <summary>
    /// Opens a video on the player whose lists hold it, paused at its start. The name may leave out the
    /// extension.
    /// </summary>
    static async Task<string?> LoadVideoAsync(GoStreamClient client, string name)
    {
        var wanted = name.Trim();
        var file = PlayerStateStore.Groups0.Concat(PlayerStateStore.Groups1)
            .SelectMany(g => g.OriginalMembers)
            .FirstOrDefault(f => string.Equals(f, wanted, StringComparison.OrdinalIgnoreCase)
                || string.Equals(System.IO.Path.GetFileNameWithoutExtension(f), wanted, StringComparison.OrdinalIgnoreCase));
        int player = file == null ? -1 : PlayerStateStore.FindVideoPlayer(file);
        if (player < 0) return $"there is no video \"{name}\" on the GoStream";
        await client.SendJsonAsync($"{{\"id\":\"playPause\",\"type\":\"set\",\"value\":[{player},0]}}");
        await client.SendJsonAsync($"{{\"id\":\"playOpen\",\"type\":\"set\",\"value\":[{player},{JsonValue.Create(file)!.ToJsonString()}]}}");
        return null;
    }

    /// <summary>
    /// Sends a titler command. textinc and textdec write the counted number with the catalogue's module text
    /// command.
    /// </summary>
    static async Task<string?> RunTitlerAsync(ScriptStep step)
    {
        var textCommand = ControllerScript.Commands.FirstOrDefault(c => c.Group == ScriptCommandGroup.Titler
            && c.TitlerTarget == TitlerTarget.Module && c.ValueKind == "text")?.Name ?? "settext";
        string action = step.Command, value = step.Value;
        var key = (step.Target.ToLowerInvariant(), step.Module.ToLowerInvariant());
        if (step.Command is "textinc" or "textdec")
        {
            int last;
            lock (_counters) _counters.TryGetValue(key, out last);
            int counted = step.Command == "textinc" ? last + step.Number : last - step.Number;
            action = textCommand;
            value = Math.Clamp(counted, ControllerScript.MinCounter, ControllerScript.MaxCounter).ToString(CultureInfo.InvariantCulture);
        }
        var error = await TitlerConnection.Service.SendCommandAsync(step.Target, step.Module, action, value);
        if (error == null && action == textCommand && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int written))
            lock (_counters) _counters[key] = written;
        return error;
    }

    /// <summary>Runs an action on the UI thread (at once when already there) and waits for it.</summary>
    static async Task OnUiAsync(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess()) action();
        else await Dispatcher.UIThread.InvokeAsync(action);
    }
}
