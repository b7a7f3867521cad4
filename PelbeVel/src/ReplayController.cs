/*
 * Runs the Replay function on the switcher. Replay IN sets the record file name to a VUReplay…
 * name and starts the recorder; Replay OUT stops it, opens the clip on Player 1, plays it and takes
 * the player's source to PGM with the Replay transition (Auto with its own style and rate, or Cut).
 * When the clip has played for as long as it was recorded, or the player stops, the last live
 * source comes back with the same transition; Back to live does it at once with a cut. The Replay
 * Auto's style and rate are set on the switcher only for the two Replay transitions, and the
 * switcher's own values (reported by the message dispatcher) are put back after each. With "DSKs
 * off", the DSKs on air are tied to the transition to the replay and to the one back to live, and
 * their Next Transition selection is restored afterwards. Every sequence runs behind one gate, so
 * IN, OUT, Back to live and the end of the clip never overlap. Without an activated licence, 5
 * replays per start of the application go on air; the window and the script commands act through
 * these members.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using PelbeVel.WebApi;

namespace PelbeVel;

/// <summary>
/// The replay engine behind the Replay window and the replay script commands.
/// </summary>
public static class ReplayController
{
    /// <summary>Replays that go on air per start of the application while not activated.</summary>
    public const int FreeReplayLimit = 5;
    /// <summary>Start of every clip's file name; the clips are deleted by it.</summary>
    public const string ClipPrefix = "VUReplay";
    /// <summary>Folders of the record drive where the recorder puts the clips, by device family.</summary>
    private static readonly string[] ClipFolders = { "player 1", "videos 1", "videos" };
    private const int Player = 0;
    /// <summary>Lets the switcher close the clip file before the player opens it.</summary>
    private const int LoadDelayMs = 1000;

    private static readonly SemaphoreSlim _gate = new(1, 1);
    private static readonly object _lock = new();
    private static int _used;
    private static int? _liveSource;
    private static string _clipName = string.Empty;
    private static string _savedRecordName = string.Empty;
    private static readonly Stopwatch _recordClock = new();
    private static TimeSpan _clipLength;
    private static CancellationTokenSource? _onAirCts;

    /// <summary>The switcher's own transition style and rates, kept while a Replay transition is set.</summary>
    private static string _deviceStyle = "Mix";
    private static readonly Dictionary<string, double> _deviceRates = new(StringComparer.OrdinalIgnoreCase);
    private static bool _ownTransition;
    private static readonly Dictionary<int, bool> _dskEnable = new();
    private static readonly Dictionary<int, bool> _dskOnAir = new();
    private static Dictionary<int, bool>? _savedTies;
    private static List<int> _takenDsks = new();

    public static ReplayState State { get; private set; } = ReplayState.Off;
    /// <summary>Raised on the UI thread after every change of state or message.</summary>
    public static event Action? StateChanged;
    public static string Message { get; private set; } = string.Empty;
    public static bool MessageIsError { get; private set; }
    public static bool WindowOpen { get; set; }

    /// <summary>"Auto" or "Cut".</summary>
    public static string TransitionMode { get; private set; } = "Auto";
    /// <summary>"Mix", "Dip" or "Wipe".</summary>
    public static string TransitionStyle { get; private set; } = "Mix";
    /// <summary>Seconds of the Replay Auto, 0.5 to 8.</summary>
    public static double TransitionRate { get; private set; } = 1.0;
    public static bool DeleteClipsOnClose { get; private set; } = true;
    public static bool DskOffDuringReplay { get; private set; }

    public static string StatusText => State switch
    {
        ReplayState.Ready => "READY",
        ReplayState.Recording => "● REC",
        ReplayState.Loaded => "LOADING",
        ReplayState.Playing => "PLAYING",
        ReplayState.OnAir => "ON AIR",
        _ => "OFF"
    };

    /// <summary>Null while activated; otherwise the replays left of this start.</summary>
    public static int? RemainingFreeReplays => VuLicense.IsActivated ? null : Math.Max(0, FreeReplayLimit - _used);

    public static bool LimitReached => !VuLicense.IsActivated && _used >= FreeReplayLimit;

    public static void SetTransitionMode(string mode) { TransitionMode = mode == "Cut" ? "Cut" : "Auto"; Raise(); }

    public static void SetTransitionStyle(string style)
    {
        TransitionStyle = style is "Dip" or "Wipe" ? style : "Mix";
        Raise();
    }

    public static void SetTransitionRate(double rate) => TransitionRate = Math.Clamp(rate, 0.5, 8);

    public static void SetDeleteClipsOnClose(bool? value) => DeleteClipsOnClose = value == true;

    public static void SetDskOffDuringReplay(bool? value) => DskOffDuringReplay = value == true;

    public static ReplaySettings Build() => new()
    {
        TransitionMode = TransitionMode,
        TransitionStyle = TransitionStyle,
        TransitionRate = TransitionRate,
        DeleteClipsOnClose = DeleteClipsOnClose,
        DskOffDuringReplay = DskOffDuringReplay
    };

    /// <summary>Takes the saved options; a file without a Replay section keeps the defaults.</summary>
    public static void Apply(ReplaySettings? settings)
    {
        if (settings == null) return;
        TransitionMode = settings.TransitionMode == "Cut" ? "Cut" : "Auto";
        TransitionStyle = settings.TransitionStyle is "Dip" or "Wipe" ? settings.TransitionStyle : "Mix";
        SetTransitionRate(settings.TransitionRate);
        DeleteClipsOnClose = settings.DeleteClipsOnClose;
        DskOffDuringReplay = settings.DskOffDuringReplay;
    }

    // ---- Reports from the message dispatcher (receive thread) ----

    public static void ReportTransitionStyle(string style)
    {
        lock (_lock) if (!_ownTransition) _deviceStyle = style;
    }

    public static void ReportTransitionRate(string style, double rate)
    {
        lock (_lock) if (!_ownTransition) _deviceRates[style] = rate;
    }

    public static void ReportDskEnable(int index, bool enabled)
    {
        lock (_lock) _dskEnable[index] = enabled;
    }

    public static void ReportDskOnAir(int index, bool onAir)
    {
        lock (_lock) _dskOnAir[index] = onAir;
    }

    // ---- Window ----

    public static void OnWindowOpened()
    {
        // An error of an earlier session is not shown again.
        if (State == ReplayState.Off && MessageIsError) SetState(ReplayState.Off, string.Empty);
    }

    /// <summary>
    /// Returns to live and turns Replay off, then deletes the clips when asked to.
    /// </summary>
    public static void OnWindowClosed() => _ = CloseAsync();

    private static async Task CloseAsync()
    {
        if (State is not (ReplayState.Off or ReplayState.Ready)) await AbortAsync();
        await DisableAsync();
        if (DeleteClipsOnClose) await DeleteClipsAsync();
    }

    /// <summary>Asks the switcher for its transition style and rates, which the Replay Auto changes.</summary>
    public static async Task CaptureRatesAsync()
    {
        var vm = ControllerCommands.ViewModel;
        if (vm?.IsConnected != true) return;
        foreach (var id in new[] { "transitionStyle", "transitionMixRate", "transitionDipRate", "transitionWipeRate" })
            await vm.SendJsonAsyncFromVm($"{{\"id\":\"{id}\",\"type\":\"get\"}}");
    }

    /// <summary>Puts the switcher's own style and rate back if a Replay transition left them set.</summary>
    public static async Task RestoreRatesAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var vm = ControllerCommands.ViewModel;
            if (_ownTransition && vm?.IsConnected == true) await RestoreTransitionAsync(vm);
        }
        finally { _gate.Release(); }
    }

    // ---- Replay on / off ----

    /// <summary>Turns Replay on; normal recording is locked until it is turned off.</summary>
    /// <param name="owner">The window that asked; scripts have none.</param>
    public static async Task EnableAsync(Window? owner)
    {
        await _gate.WaitAsync();
        try
        {
            if (State != ReplayState.Off) return;
            var vm = ConnectedViewModel();
            if (vm == null) return;
            if (vm.IsRecordActive)
            {
                SetState(ReplayState.Off, "The GoStream is recording. Stop the recording first - Replay uses the recorder.", true);
                return;
            }
            vm.IsReplayActive = true;
            await CaptureRatesAsync();
            for (int i = 0; i < DeviceCapabilities.Current.DskCount; i++)
            {
                await vm.SendJsonAsyncFromVm($"{{\"id\":\"dskEnable\",\"type\":\"get\",\"value\":[{i}]}}");
                await vm.SendJsonAsyncFromVm($"{{\"id\":\"dskOnAir\",\"type\":\"get\",\"value\":[{i}]}}");
            }
            SetState(ReplayState.Ready, "Replay is on. Replay IN starts recording the clip.");
            TriggerEngine.FireAppEvent(TriggerAppEvent.ReplayOn);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Turns Replay off; only in Ready, so never while recording or on air.</summary>
    public static async Task DisableAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (State != ReplayState.Ready) return;
            TurnOff("Replay is off.");
        }
        finally { _gate.Release(); }
    }

    /// <summary>After a disconnect: Replay is off, nothing is sent.</summary>
    public static void Reset()
    {
        _onAirCts?.Cancel();
        _recordClock.Reset();
        lock (_lock)
        {
            _ownTransition = false;
            _dskEnable.Clear();
            _dskOnAir.Clear();
        }
        _savedTies = null;
        _takenDsks = new List<int>();
        if (State != ReplayState.Off) TurnOff(string.Empty);
    }

    private static void TurnOff(string message)
    {
        if (ControllerCommands.ViewModel is { } vm) vm.IsReplayActive = false;
        SetState(ReplayState.Off, message);
        TriggerEngine.FireAppEvent(TriggerAppEvent.ReplayOff);
    }

    // ---- IN / OUT / Back to live ----

    /// <summary>
    /// The Replay IN / OUT button: in Ready it starts recording a clip, while recording it plays
    /// the clip on air. A press while another step runs is ignored.
    /// </summary>
    public static async Task InOutAsync()
    {
        if (!await _gate.WaitAsync(0)) return;
        try
        {
            if (State == ReplayState.Ready) await StartClipAsync();
            else if (State == ReplayState.Recording) await PlayClipAsync();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Back to live: while recording the clip is cancelled; with the clip loaded or on air the
    /// last live source comes back at once with a cut.
    /// </summary>
    public static async Task AbortAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var vm = ControllerCommands.ViewModel;
            if (State == ReplayState.Recording)
            {
                _recordClock.Reset();
                if (vm != null) await StopRecordingAsync(vm);
                SetState(ReplayState.Ready, "The clip was cancelled. Replay IN records a new one.");
            }
            else if (State is ReplayState.Loaded or ReplayState.Playing or ReplayState.OnAir)
                await BackToLiveAsync(vm, atOnce: true);
        }
        finally { _gate.Release(); }
    }

    private static async Task StartClipAsync()
    {
        var vm = ConnectedViewModel();
        if (vm == null) return;
        if (LimitReached)
        {
            SetState(ReplayState.Ready, $"The {FreeReplayLimit} replays without activation have been used.", true);
            return;
        }
        if (vm.IsRecordActive)
        {
            SetState(ReplayState.Ready, "The GoStream is already recording. Stop that recording first.", true);
            return;
        }
        _liveSource = vm.ActivePgm;
        _clipName = ClipPrefix + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        _savedRecordName = vm.Settings.RecordFileName;
        await Send(vm, "recordFileName", ProtocolBinder.QuoteJson(_clipName));
        await Send(vm, "recordStart", "0");
        _recordClock.Restart();
        SetState(ReplayState.Recording, "Recording the replay clip. Replay OUT plays it on air.");
    }

    private static async Task PlayClipAsync()
    {
        var vm = ConnectedViewModel();
        if (vm == null) return;
        _clipLength = _recordClock.Elapsed;
        _recordClock.Reset();
        await StopRecordingAsync(vm);
        var sources = DeviceCapabilities.Current.PlayerPgmSourceIds;
        if (sources.Count == 0)
        {
            SetState(ReplayState.Ready, "The player source of this device is not known, so the clip cannot go on air.", true);
            return;
        }
        SetState(ReplayState.Loaded, "Loading the clip on Player 1.");
        await Task.Delay(LoadDelayMs);
        if (State != ReplayState.Loaded) return;                    // reset meanwhile
        await Send(vm, "playOpen", $"{Player},{ProtocolBinder.QuoteJson(ClipFileName())}");
        await Send(vm, "playPause", $"{Player},1");
        var playClock = Stopwatch.StartNew();
        SetState(ReplayState.Playing, "Playing the clip.");
        await TakeAsync(vm, sources[0], toReplay: true);
        if (State != ReplayState.Playing) return;
        Interlocked.Increment(ref _used);
        SetState(ReplayState.OnAir, "The clip is on air and returns to live at its end. Back to live returns at once.");
        TriggerEngine.FireAppEvent(TriggerAppEvent.ReplayOnAir);
        _onAirCts?.Dispose();
        _onAirCts = new CancellationTokenSource();
        _ = WatchClipEndAsync(playClock, _onAirCts.Token);
    }

    /// <summary>
    /// The recorded file on Player 1: the newest entry of its groups named after the clip, or the
    /// clip name with .mp4 when the groups do not list it yet.
    /// </summary>
    private static string ClipFileName() =>
        PlayerStateStore.GroupsFor(Player).SelectMany(g => g.OriginalMembers)
            .LastOrDefault(f => f.StartsWith(_clipName, StringComparison.OrdinalIgnoreCase))
        ?? _clipName + ".mp4";

    /// <summary>
    /// Goes back to live when the clip has played as long as it was recorded (less the Auto), or
    /// earlier when the player reports it stopped.
    /// </summary>
    private static async Task WatchClipEndAsync(Stopwatch playClock, CancellationToken token)
    {
        var until = _clipLength - TimeSpan.FromSeconds(TransitionMode == "Cut" ? 0 : TransitionRate);
        bool seenPlaying = false;
        try
        {
            while (playClock.Elapsed < until)
            {
                await Task.Delay(200, token);
                if (PlayerStateStore.GetPlayStatus(Player) == 1) seenPlaying = true;
                else if (seenPlaying) break;
            }
            await _gate.WaitAsync(token);
        }
        catch (OperationCanceledException) { return; }
        try
        {
            if (!token.IsCancellationRequested && State == ReplayState.OnAir)
                await BackToLiveAsync(ControllerCommands.ViewModel, atOnce: false);
        }
        finally { _gate.Release(); }
    }

    private static async Task BackToLiveAsync(MainViewModel? vm, bool atOnce)
    {
        _onAirCts?.Cancel();
        if (State is ReplayState.OnAir or ReplayState.Playing && vm?.IsConnected == true)
            await TakeAsync(vm, _liveSource, toReplay: false, atOnce);
        SetState(ReplayState.Ready, "Back to live. Replay IN records the next clip.");
        TriggerEngine.FireAppEvent(TriggerAppEvent.ReplayBackLive);
    }

    /// <summary>
    /// One Replay transition: to the player source, or back to the live source (or, when that is
    /// unknown, to what the cut or Auto brings).
    /// </summary>
    private static async Task TakeAsync(MainViewModel vm, int? source, bool toReplay, bool atOnce = false)
    {
        if (DskOffDuringReplay) await TieDsksAsync(vm, toReplay);
        if (source is int s) await Send(vm, "pvwIndex", s.ToString(CultureInfo.InvariantCulture));
        if (atOnce || TransitionMode == "Cut")
            await Send(vm, "cutTransition", null);
        else
        {
            await SetReplayTransitionAsync(vm);
            await Send(vm, "autoTransition", null);
            await Task.Delay(TimeSpan.FromSeconds(TransitionRate + 0.3));
            await RestoreTransitionAsync(vm);
        }
        if (!toReplay && _savedTies != null)
        {
            foreach (var (index, tie) in _savedTies)
                await Send(vm, "dskEnable", $"{index},{(tie ? 1 : 0)}");
            _savedTies = null;
        }
    }

    /// <summary>
    /// Ties the DSKs that were on air when the replay started to the next transition, and unties
    /// the others, so they go off with the replay and come back with the live picture.
    /// </summary>
    private static async Task TieDsksAsync(MainViewModel vm, bool toReplay)
    {
        Dictionary<int, bool> ties;
        lock (_lock)
        {
            if (toReplay) _takenDsks = _dskOnAir.Where(d => d.Value).Select(d => d.Key).ToList();
            if (_takenDsks.Count == 0) return;
            if (toReplay) _savedTies = new Dictionary<int, bool>(_dskEnable);
            ties = _dskEnable.Keys.Union(_dskOnAir.Keys).ToDictionary(i => i, i => _takenDsks.Contains(i));
        }
        foreach (var (index, tie) in ties)
            await Send(vm, "dskEnable", $"{index},{(tie ? 1 : 0)}");
    }

    private static async Task SetReplayTransitionAsync(MainViewModel vm)
    {
        lock (_lock) _ownTransition = true;
        await Send(vm, "transitionStyle", ProtocolBinder.QuoteJson(TransitionStyle));
        await Send(vm, "transition" + TransitionStyle + "Rate", Rate(TransitionRate));
    }

    private static async Task RestoreTransitionAsync(MainViewModel vm)
    {
        string style;
        double? rate;
        lock (_lock)
        {
            style = _deviceStyle;
            rate = _deviceRates.TryGetValue(TransitionStyle, out var r) ? r : null;
        }
        if (rate is double saved) await Send(vm, "transition" + TransitionStyle + "Rate", Rate(saved));
        await Send(vm, "transitionStyle", ProtocolBinder.QuoteJson(style));
        lock (_lock) _ownTransition = false;
    }

    private static async Task StopRecordingAsync(MainViewModel vm)
    {
        await Send(vm, "recordStop", null);
        await Send(vm, "recordFileName", ProtocolBinder.QuoteJson(_savedRecordName));
    }

    // ---- Clips ----

    /// <summary>
    /// Deletes every VUReplay… file from the clip folders of the record drive over FTP. The player
    /// first closes a clip it still holds.
    /// </summary>
    private static async Task DeleteClipsAsync()
    {
        var vm = ControllerCommands.ViewModel;
        var getHost = ControllerCommands.GetDeviceHostAsync;
        if (vm?.IsConnected != true || getHost == null) return;
        string? host = await getHost();
        if (string.IsNullOrEmpty(host)) return;
        if (PlayerStateStore.GetPlayFileName(Player).StartsWith(ClipPrefix, StringComparison.OrdinalIgnoreCase))
            await Send(vm, "playClose", Player.ToString(CultureInfo.InvariantCulture));
        string drive = vm.Settings.OtherStorageDevice;
        int deleted = await Task.Run(() => DeleteClips(host, drive));
        if (deleted > 0) SetState(State, $"{deleted} replay clip(s) deleted.");
    }

    /// <summary>Returns how many clips were deleted; folders that cannot be listed are skipped.</summary>
    internal static int DeleteClips(string host, string? drive)
    {
        int deleted = 0;
        try
        {
            var drives = !string.IsNullOrEmpty(drive) ? new List<string> { drive }
                : StillsLoader.ListDirectory(host, "/").Where(f => f.IsDirectory).Select(f => f.Name).ToList();
            foreach (var folder in drives.SelectMany(d => ClipFolders.Select(f => "/" + d + "/" + f)))
            {
                List<FtpFileInfo> files;
                try { files = StillsLoader.ListDirectory(host, folder); }
                catch (WebException) { continue; }
                foreach (var file in files.Where(f => !f.IsDirectory && f.Name.StartsWith(ClipPrefix, StringComparison.OrdinalIgnoreCase)))
                {
                    var request = (FtpWebRequest)WebRequest.Create($"ftp://{host}{folder}/{file.Name}");
                    request.Method = WebRequestMethods.Ftp.DeleteFile;
                    request.Credentials = new NetworkCredential("anonymous", "");
                    request.UsePassive = true;
                    request.Timeout = 10000;
                    try { using var response = request.GetResponse(); deleted++; }
                    catch (WebException) { }
                }
            }
        }
        catch (WebException) { }
        return deleted;
    }

    // ---- Helpers ----

    private static MainViewModel? ConnectedViewModel()
    {
        var vm = ControllerCommands.ViewModel;
        if (vm?.IsConnected == true) return vm;
        SetState(State, "Not connected to a GoStream device.", true);
        return null;
    }

    /// <summary>Sends a set; <paramref name="values"/> is the inside of the value array, or null for none.</summary>
    private static Task Send(MainViewModel vm, string id, string? values) =>
        vm.SendJsonAsyncFromVm(values == null
            ? $"{{\"id\":\"{id}\",\"type\":\"set\"}}"
            : $"{{\"id\":\"{id}\",\"type\":\"set\",\"value\":[{values}]}}");

    private static string Rate(double seconds) => seconds.ToString("0.##", CultureInfo.InvariantCulture);

    private static void SetState(ReplayState state, string message, bool isError = false)
    {
        State = state;
        Message = message;
        MessageIsError = isError;
        Raise();
    }

    private static void Raise()
    {
        var handler = StateChanged;
        if (handler == null) return;
        if (Dispatcher.UIThread.CheckAccess()) handler();
        else Dispatcher.UIThread.Post(handler);
    }
}
