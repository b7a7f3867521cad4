/*
 * Keeps one on-air item and one next item for the active playout list, and sends every kind of
 * start (by hand, number, name, MIDI or schedule) through PlayAsync on the UI thread. PlayAsync
 * checks the item, cancels the previous item's step run, marks the new item on air, runs its pre
 * steps, and then opens the clip on its player with JSON commands, optionally taking it to PGM.
 * Playback reports from PlayerStateStore drive the rest. The first confirmed play of the file
 * starts the start steps, and a later stop ends the item, runs its post steps and follows on to a
 * waiting scheduled item or the next item. A one-second timer checks start times against a
 * broadcast day, marking late ones missed and queueing soft starts. Initialize must run first,
 * because PlayAsync refuses to start anything while _vm is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Avalonia.Threading;

namespace PelbeVel
{
    // Runs a Playout item. Its steps run the moment it goes on air. For a video, the start
    // steps run once GoStream reports that playback has really started, and the post steps
    // run when the video has ended.
    // A soft start time while something else is on air waits until that item ends.
    public static class PlayoutEngine
    {
        /// <summary>
        /// Set by Initialize; while it is null, PlayAsync refuses to start and the send-to-PGM path
        /// stops after its load delay.
        /// </summary>
        private static MainViewModel _vm;
        /// <summary>
        /// Each PlayAsync replaces this with a new source, and CancelSteps cancels and clears it,
        /// so steps of an older item see their token cancelled once another item starts or a stop
        /// or reset happens.
        /// </summary>
        private static CancellationTokenSource _cts;

        /// <summary>
        /// Pause between opening the clip and looking up its PGM source in StartVideoAsync.
        /// </summary>
        private const int LoadDelayMs = 850;

        public static PlayoutItem OnAir { get; private set; }
        public static PlayoutItem Next { get; private set; }
        public static event Action StateChanged;
        public static event Action<string> Message;

        /// <summary>
        /// Player index of the on-air video; -1 when nothing is on air or the on-air item has no
        /// video.
        /// </summary>
        private static int _onAirPlayer = -1;
        /// <summary>
        /// Becomes true once the device reports the item's own file as playing; until then, stop
        /// reports cannot end the item.
        /// </summary>
        private static bool _seenPlaying;
        /// <summary>
        /// Keeps the start steps to one run per opening; it is reset only by StartVideoAsync, not
        /// by SetOnAir.
        /// </summary>
        private static bool _startStepsRun;
        /// <summary>
        /// Start of the OpenGrace window: stop reports within 1.5 s of opening are not taken as the
        /// end of the video.
        /// </summary>
        private static DateTime _openedAt;
        private static readonly TimeSpan OpenGrace = TimeSpan.FromMilliseconds(1500);

        /// <summary>
        /// Must be called once with the view model before anything is played; it wires playback
        /// reports, the state broadcast, the schedule clock and MIDI routing.
        /// </summary>
        public static void Initialize(MainViewModel vm)
        {
            _vm = vm;
            PlayerStateStore.PlaybackChanged += OnPlaybackChanged;
            StateChanged += WebApiHost.BroadcastPlayoutState;
            // Seeds the broadcast day so that the first tick does not see a day change and clear
            // the schedule books.
            _day = BroadcastDayStart(DateTime.Now);

            // A DispatcherTimer ticks on the UI thread, so ScheduleTick and the PlayAsync calls it
            // starts run there.
            var clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            clock.Tick += (_, _) => ScheduleTick();
            clock.Start();

            PlayerStateStore.GroupsChanged += _ => PlayoutStore.Refresh();
            VuLicense.StateChanged += () => Dispatcher.UIThread.Post(PlayoutStore.Refresh);
            // Switching the active list points Next at its first item, without raising
            // StateChanged.
            PlayoutStore.ActiveChanged += () => SetNextInternal(PlayoutStore.Active.Items.FirstOrDefault());
            SetNextInternal(PlayoutStore.Active.Items.FirstOrDefault());
            // Chains the existing handler: playout interface ids are handled here, and every other
            // id goes on to the previous handler unchanged.
            var previousLocal = MidiMappingRouter.LocalCommand;
            MidiMappingRouter.LocalCommand = (interfaceId, rawValues) =>
            {
                if (GoStreamDirectCommands.IsPlayoutInterface(interfaceId))
                {
                    // The first raw value is parsed with the invariant culture; a missing or
                    // unparsable value gives 0, which PlayNumberAsync reports as no such item.
                    var number = rawValues.Count > 0
                        && int.TryParse(rawValues[0], System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;
                    // Posted to the UI thread; the returned text is dropped, but failures from
                    // Notify have already been raised as Message.
                    Dispatcher.UIThread.Post(() => _ = RunCommandAsync(interfaceId, number));
                }
                else
                {
                    previousLocal?.Invoke(interfaceId, rawValues);
                }
            };
        }

        private static async Task RunCommandAsync(string interfaceId, int number)
        {
            // Any playout id not listed here does nothing.
            switch (interfaceId)
            {
                case "vuPlayoutPlayItem": await PlayNumberAsync(number); break;
                case "vuPlayoutNext": await PlayNextAsync(); break;
                case "vuPlayoutStop": await StopAsync(); break;
            }
        }
        /// <summary>
        /// Numbers are 1-based: number 3 plays items[2]. Out-of-range numbers return the error text
        /// without raising Message; like PlayAsync, null means the start went ahead.
        /// </summary>
        public static async Task<string> PlayNumberAsync(int number)
        {
            var items = PlayoutStore.Active.Items;
            if (number < 1 || number > items.Count)
                return $"there is no item {number} in the Playout list";
            return await PlayAsync(items[number - 1]);
        }
        public static async Task<string> PlayNameAsync(string name)
        {
            // Null becomes empty. The match trims both sides and ignores case, and when names
            // repeat, the first item in list order wins.
            var wanted = (name ?? "").Trim();
            var item = PlayoutStore.Active.Items.FirstOrDefault(i =>
                string.Equals(i.DisplayName.Trim(), wanted, StringComparison.OrdinalIgnoreCase));
            if (item == null)
                return $"there is no item \"{wanted}\" in the active Playout list";
            return await PlayAsync(item);
        }
        public static Task<string> PlayNextAsync()
        {
            // Next comes first. With nothing on air and no Next, the first list item is used; with
            // an item on air but no Next (the last item), nothing plays.
            var item = Next ?? (OnAir == null ? PlayoutStore.Active.Items.FirstOrDefault() : null);
            return item != null ? PlayAsync(item)
                : Task.FromResult("there is no next item in the Playout list");
        }

        public static Task<string> PlayPreviousAsync()
        {
            var prev = PreviousItem();
            return prev != null ? PlayAsync(prev)
                : Task.FromResult("there is no previous item in the Playout list");
        }

        // The strip's half next to Next: OnAir if something is running, then Next, then
        // the last list item.
        public static PlayoutItem PreviousItem()
        {
            var items = PlayoutStore.Active.Items;
            // With OnAir at index 2, the index becomes 1 and the item before it is returned. An
            // on-air item that is not in the list gives IndexOf -1, so -2, which returns null.
            var index = (OnAir != null ? items.IndexOf(OnAir)
                : Next != null ? items.IndexOf(Next) - 1
                : items.Count - 1) - 1;
            return index >= 0 && index < items.Count ? items[index] : null;
        }

        public static void SetNext(PlayoutItem item)
        {
            SetNextInternal(item);
            StateChanged?.Invoke();
        }

        private static void SetNextInternal(PlayoutItem item)
        {
            // Moves the IsNext flag so that only the current Next carries it. Callers raise
            // StateChanged themselves.
            if (Next != null) Next.IsNext = false;
            Next = item;
            if (Next != null) Next.IsNext = true;
        }

        public static async Task<string> PlayAsync(PlayoutItem item)
        {
            // Returns null once the run has been started (or has ended) and the error text
            // otherwise; calls from other threads are re-run on the UI thread and awaited.
            if (!Dispatcher.UIThread.CheckAccess())
                return await Dispatcher.UIThread.InvokeAsync(() => PlayAsync(item));
            if (_vm == null) return "the application is not ready yet";
            // The store is refreshed before IsBlocked and the list are read below.
            PlayoutStore.Refresh();

            if (item.IsBlocked)
                return Notify($"Item {item.Number} needs activation: without it only "
                    + "5 items of a list can run.");
            if (!_vm.IsConnected) return Notify("Not connected to a GoStream device.");

            int player = -1;
            if (item.IsVideo)
            {
                if (item.FileName.Length == 0)
                    return Notify($"Item {item.Number} has no video.");
                // LastPlayer is passed along with the file name; a negative result means that no
                // player has the file, and nothing is changed.
                player = PlayerStateStore.FindVideoPlayer(item.FileName, item.LastPlayer);
                if (player < 0)
                    return Notify($"Item {item.Number}: the video \"{item.FileName}\" is missing on the GoStream, so nothing runs.");
            }

            // A run started by hand takes the item out of the schedule's books.
            ClearScheduleState(item);

            // The steps of the previous item are no longer wanted once this one is on air.
            CancelSteps();
            // Captured before SetOnAir overwrites _onAirPlayer, so that the old clip can still be
            // paused below.
            var previousPlayer = _onAirPlayer;
            SetOnAir(item, player);
            var list = PlayoutStore.Active.Items;
            var idx = list.IndexOf(item);
            // Next becomes the item after this one, or null when this is the last item or is not
            // in the active list.
            SetNextInternal(idx >= 0 && idx + 1 < list.Count ? list[idx + 1] : null);
            StateChanged?.Invoke();

            // The local token stays tied to this run even if a later PlayAsync or StopAsync
            // replaces or clears _cts while this method awaits.
            var cts = new CancellationTokenSource();
            _cts = cts;
            var token = cts.Token;
            Message?.Invoke($"ON AIR: {item.Number}. {item.DisplayName}");

            try
            {
                // Stop the video that was running before, like a playout switch does.
                if (previousPlayer >= 0 && previousPlayer != player
                    && PlayerStateStore.GetPlayStatus(previousPlayer) == (int)PlayerStateStore.PlayStatus.Playing)
                    await SendAsync(
                        $"{{\"id\":\"playPause\",\"type\":\"set\",\"value\":[{previousPlayer},0]}}");

                // Only enabled steps run. For an item without video, the pre steps are its only
                // steps, so they are labelled Steps and end with the item.
                var steps = item.PreSteps.Where(s => s.Enabled).ToList();
                var preOk = await RunStepsAsync(item,
                    item.IsVideo ? "Pre steps" : "Steps",
                    item.IsVideo ? "the video starts" : "the item ends", steps, token);
                // A start or stop that happened during the steps cancels the token, so the device
                // is not touched for this item any more.
                token.ThrowIfCancellationRequested();

                // False means that the steps were ended with their End button: the item leaves the
                // air and the call still counts as handled (null).
                if (!preOk)
                {
                    SetOnAir(null, -1);
                    StateChanged?.Invoke();
                    Message?.Invoke(item.IsVideo
                        ? $"Stopped during the wait: {item.Number}. {item.DisplayName}. The video did not start."
                        : $"Stopped during the wait: {item.Number}. {item.DisplayName}.");
                    return null;
                }

                if (!item.IsVideo)
                {
                    // No video means nothing more to wait for; the end action still runs.
                    await EndItemAsync(item, false);
                    return null;
                }

                await StartVideoAsync(item, player, token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (OnAir == item)
                {
                    SetOnAir(null, -1);
                    StateChanged?.Invoke();
                }
                return Notify($"Item {item.Number} did not start: {ex.Message}");
            }
            return null;
        }

        // Runs a step list to its end, remembering it as the item's running steps. Returns
        // false when it was stopped with its End button rather than having run out.
        private static async Task<bool> RunStepsAsync(PlayoutItem item, string listName, string endLabel,
            List<ButtonActionEntry> steps, CancellationToken token)
        {
            // The step run is disposed when the list ends, whatever the outcome.
            using var run = new PlayoutStepRun(item, listName, endLabel, token);
            try
            {
                await ButtonActionGate.RunPlayoutStepsAsync(steps, run);
                return true;
            }
            catch (OperationCanceledException) when (run.Stopped && !token.IsCancellationRequested)
            {
                return false;
            }
        }

        public static void SkipWait(PlayoutStepWait wait)
        {
            // Skips just this one wait; the steps after it go on.
            wait.Skip();
            Message?.Invoke($"Wait skipped: {wait.Title}.");
        }

        public static void StopWait(PlayoutStepWait wait)
        {
            // Stops the whole step run this wait belongs to, not only the wait.
            wait.Run.Stop();
            Message?.Invoke($"Steps stopped: {wait.Title}.");
        }

        private static async Task StartVideoAsync(PlayoutItem item, int player, CancellationToken token)
        {
            // The item's playback mode is set first: it decides which cut / end actions the
            // device knows, so setting it afterwards would reset the action back to Play.
            if (item.Mode.Length > 0)
                await PlayerStateStore.SetPlaybackModeAsync(player, item.Mode);
            // The mode that the end action is checked against: the item's own mode, or else the
            // player's current one.
            var mode = item.Mode.Length > 0 ? item.Mode : PlayerStateStore.GetPlaybackMode(player);
            // The end action is sent only when the mode offers it; otherwise the player keeps its
            // current cut logic.
            if (item.EndAction.Length > 0
                && PlayerStateStore.GetEndActionOptions(mode).Contains(item.EndAction))
                await PlayerStateStore.SetPlaybackCutLogicAsync(player, item.EndAction);
            token.ThrowIfCancellationRequested();

            // Reset before opening, so that the next Playing report for this file counts as the
            // first confirmation and the grace window starts now.
            _seenPlaying = false;
            _startStepsRun = false;
            _openedAt = DateTime.UtcNow;
            await SendAsync($"{{\"id\":\"playPause\",\"type\":\"set\",\"value\":[{player},1]}}");
            await SendAsync($"{{\"id\":\"playOpen\",\"type\":\"set\",\"value\":[{player},"
                + $"{ProtocolBinder.QuoteJson(item.FileName)}]}}");

            // Without Send to PGM, the video just runs on its player.
            if (item.SendToPgm == PlayoutPgmMode.None) return;

            // Let GoStream load the clip before a transition line asks for its source.
            await Task.Delay(LoadDelayMs, token);
            // Checked again after the delay, because the view model is needed for the buttons and
            // the PGM state.
            if (_vm == null) return;

            // Sources are indexed by player number: player 1 uses sources[1], and a shorter list
            // means that the source is unknown.
            var sources = DeviceCapabilities.Current.PlayerPgmSourceIds;
            if (player >= sources.Count)
            {
                Notify($"Item {item.Number}: Send to PGM did not run, the player source of this device is not known.");
                return;
            }
            var source = sources[player];
            // A now-running transition decides the fate of whatever is pressed during it.
            await WaitForTransitionEndAsync(token);
            // Nothing is pressed when the player source is already on PGM.
            if (_vm.ActivePgm == source) return; // the clip is already on PGM

            // Cut presses the program button directly, unless that button's actions are still
            // running.
            if (item.SendToPgm == PlayoutPgmMode.Cut)
            {
                var pgm = _vm.ProgramButtons.FirstOrDefault(b => b.Value == source);
                if (pgm == null)
                    Notify($"Item {item.Number}: Send to PGM did not run, the device has no button for the player source.");
                else if (ButtonActionGate.IsBusy(ButtonActionTrigger.Pgm))
                    Notify($"Item {item.Number}: Send to PGM did not run, the Button Actions of the PGM button are still running.");
                else
                    pgm.Command.Execute(pgm);
                return;
            }

            // Every other mode puts the source on preview and then runs an Auto transition.
            var pvw = _vm.PreviewButtons.FirstOrDefault(b => b.Value == source);
            if (pvw == null)
            {
                Notify($"Item {item.Number}: Send to PGM did not run, the device has no button for the player source.");
                return;
            }
            if (ButtonActionGate.IsBusy(ButtonActionTrigger.Pvw)
                || ButtonActionGate.IsBusy(ButtonActionTrigger.Auto))
            {
                Notify($"Item {item.Number}: Send to PGM did not run, the Button Actions of the PVW or Auto button are still running.");
                return;
            }

            // The background state is requested before the preview press and read 150 ms later;
            // only a false value warns, and Auto runs anyway.
            var checkBackground = DeviceCapabilities.Current.HasBackgroundTransition;
            if (checkBackground)
                await SendAsync(GoStreamProtocol.HasInterface("backgroundEnable")
                    ? "{\"id\":\"backgroundEnable\",\"type\":\"get\"}"
                    : "{\"id\":\"nextTransition\",\"type\":\"get\"}");
            pvw.Command.Execute(pvw);
            // Gives the preview press and the requested reply time to arrive before
            // BackgroundSelected is read.
            await Task.Delay(150, token);
            if (checkBackground && _vm.BackgroundSelected == false)
                Notify($"Item {item.Number}: Background is off in Next Transition, so Auto does not change the picture.");
            // Runs under the Auto trigger of ButtonActionGate, the same gate whose IsBusy was
            // checked above.
            await ButtonActionGate.RunAsync(ButtonActionTrigger.Auto, null,
                () => SendAsync("{\"id\":\"autoTransition\",\"type\":\"set\"}"));
        }

        private static async Task WaitForTransitionEndAsync(CancellationToken token)
        {
            // Returns at once when no transition is running. Otherwise it polls every 50 ms for at
            // most 10,000 ms (200 polls), and cancellation throws out of the wait.
            if (_vm?.TransitionRunning != true) return;
            var waited = 0;
            while (_vm?.TransitionRunning == true && waited < 10_000)
            {
                await Task.Delay(50, token);
                waited += 50;
            }
            await Task.Delay(100, token); // small resting time after the line left the air
        }

        // Ends the item on air by hand: its waiting steps are stopped and its video is paused.
        public static async Task<string> StopAsync()
        {
            // Always returns null; the calls from other threads are re-run on the UI thread.
            if (!Dispatcher.UIThread.CheckAccess())
                return await Dispatcher.UIThread.InvokeAsync(StopAsync);
            CancelSteps();
            var item = OnAir;
            var player = _onAirPlayer;
            // The item is cleared before the pause is sent, so the stop report that follows finds
            // nothing on air and cannot run the post steps or Follow.
            SetOnAir(null, -1);
            StateChanged?.Invoke();
            if (item != null && item.IsVideo && player >= 0 && (_vm?.IsConnected ?? false))
                await SendAsync($"{{\"id\":\"playPause\",\"type\":\"set\",\"value\":[{player},0]}}");
            if (item != null) Message?.Invoke($"Stopped: {item.Number}. {item.DisplayName}");
            return null;
        }

        /// <summary>
        /// True only while the on-air video's player reports Pausing.
        /// </summary>
        public static bool IsPaused => OnAir?.IsVideo == true && _onAirPlayer >= 0
            && PlayerStateStore.GetPlayStatus(_onAirPlayer) == (int)PlayerStateStore.PlayStatus.Pausing;

        // Freeze and continue the current video from where it stopped. Neither ends the
        // item, so its end action and Follow are untouched.
        public static async Task<string> PauseAsync()
        {
            if (!Dispatcher.UIThread.CheckAccess())
                return await Dispatcher.UIThread.InvokeAsync(PauseAsync);
            var item = OnAir;
            if (item == null || !item.IsVideo || _onAirPlayer < 0)
                return Notify("There is no running video to pause.");
            // The same playPause 0 that StopAsync sends, but the item stays on air; a pausing
            // status does not end it in OnPlaybackChanged.
            await SendAsync($"{{\"id\":\"playPause\",\"type\":\"set\",\"value\":[{_onAirPlayer},0]}}");
            Message?.Invoke($"Paused: {item.Number}. {item.DisplayName}");
            return null;
        }

        public static async Task<string> ResumeAsync()
        {
            if (!Dispatcher.UIThread.CheckAccess())
                return await Dispatcher.UIThread.InvokeAsync(ResumeAsync);
            var item = OnAir;
            if (item == null || !item.IsVideo || _onAirPlayer < 0)
                return Notify("There is no paused video to continue.");
            // Continues on the player from where it paused; the start steps do not run again,
            // since _seenPlaying and _startStepsRun stay set.
            await SendAsync($"{{\"id\":\"playPause\",\"type\":\"set\",\"value\":[{_onAirPlayer},1]}}");
            Message?.Invoke($"Playing: {item.Number}. {item.DisplayName}");
            return null;
        }

        // When the connection is lost the on-air marker would otherwise stay forever.
        public static void Reset()
        {
            // Unlike StopAsync, nothing is sent to the device.
            CancelSteps();
            SetOnAir(null, -1);
            StateChanged?.Invoke();
        }

        private static void CancelSteps()
        {
            // Cancels the token that the current steps hold; later calls find null and do nothing.
            _cts?.Cancel();
            _cts = null;
        }

        private static void SetOnAir(PlayoutItem item, int player)
        {
            // Moves the IsOnAir flag to the new item and restarts play confirmation. It does not
            // raise StateChanged; callers do.
            if (OnAir != null) OnAir.IsOnAir = false;
            OnAir = item;
            _onAirPlayer = player;
            _seenPlaying = false;
            if (OnAir != null) OnAir.IsOnAir = true;
        }

        private static void OnPlaybackChanged(int player)
        {
            var item = OnAir;
            // Reports for other players, or while no video is on air, only refresh the listeners.
            if (item == null || !item.IsVideo || player != _onAirPlayer)
            {
                StateChanged?.Invoke();
                return;
            }
            var status = PlayerStateStore.GetPlayStatus(player);
            var file = PlayerStateStore.GetPlayFileName(player);
            // In group modes the device moves on to other files by itself, so a different file
            // name does not end the item below.
            var groupLoop = PlayerStateStore.GetPlaybackMode(player) is "Group Play" or "Cross-group Play";
            // Example: opened at 0 s, a Playing report for the file at 0.3 s confirms it; a
            // Stopped report at 0.8 s is ignored; a Stopped report at 40 s ends the item.
            var graceOver = DateTime.UtcNow - _openedAt >= OpenGrace;

            // The clip is confirmed playing once GoStream reports it by name.
            if (file == item.FileName && status == (int)PlayerStateStore.PlayStatus.Playing
                && !_seenPlaying)
            {
                _seenPlaying = true;
                if (!_startStepsRun)
                {
                    _startStepsRun = true;
                    // Started without awaiting, so start steps run alongside the video; their
                    // result never ends the item.
                    _ = RunStartStepsAsync(item);
                }
            }

            // The video finished. Right after opening, the status still shows the old run
            // as stopped, so that first report is ignored.
            if (_seenPlaying && status == (int)PlayerStateStore.PlayStatus.Stopped && graceOver)
            {
                // The post steps run in EndItemAsync, which raises StateChanged itself once they
                // are done.
                _ = EndItemAsync(item, true);
                return;
            }
            if (_seenPlaying && graceOver && !groupLoop
                && file.Length > 0 && file != item.FileName)
            {
                // Something else replaced the file (loop in another mode, or manual change).
                SetOnAir(null, -1);
                Message?.Invoke($"Item {item.Number} is no longer on air: another video was opened.");
            }
            StateChanged?.Invoke();
        }

        private static async Task RunStartStepsAsync(PlayoutItem item)
        {
            var steps = item.StartSteps.Where(s => s.Enabled).ToList();
            // Nothing runs when there are no enabled steps or when the item's steps were already
            // cancelled.
            if (steps.Count == 0 || _cts == null) return;
            try
            {
                await RunStepsAsync(item, "After start steps", "end of the steps", steps, _cts.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception) { }
        }

        private static async Task EndItemAsync(PlayoutItem item, bool runPost)
        {
            // Only the item still on air is ended; a late report for an older item does nothing.
            if (OnAir != item) return;
            var token = _cts?.Token ?? CancellationToken.None;
            var finished = true;
            try
            {
                if (runPost)
                {
                    // Cleared first, so further Stopped reports during the post steps do not start
                    // a second end.
                    _seenPlaying = false;
                    var steps = item.PostSteps.Where(s => s.Enabled).ToList();
                    finished = await RunStepsAsync(item, "Post steps",
                        item.Follow == PlayoutFollow.PlayNext ? "the next item starts" : "the item ends", steps, token);
                }
                // A start or stop during the post steps leaves the on-air state and Follow to that
                // newer action.
                token.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException) { return; }
            catch (Exception) { }

            if (OnAir != item) return; // something else started during the steps
            SetOnAir(null, -1);
            StateChanged?.Invoke();
            Message?.Invoke($"Ended: {item.Number}. {item.DisplayName}");

            // Stopping the post steps with their End button skips what Follow would do.
            if (!finished) return;

            // A queued soft start takes priority over Follow, but only while the schedule is on;
            // items are taken in the order they queued.
            if (_waiting.Count > 0 && PlayoutStore.ScheduleEnabled)
            {
                await PlayAsync(TakeWaiting());
            }
            else if (item.Follow == PlayoutFollow.PlayNext && Next != null)
            {
                await PlayAsync(Next);
            }
        }

        // Scheduled start times. The broadcast day begins at DayStartTime, which is how a
        // show continues past midnight: a 21:00 item belongs to the day of a 06:00 start
        // that began the previous evening.
        private static readonly HashSet<string> _handledToday = new();
        /// <summary>
        /// Keys whose start was missed today; they drive the IsMissed flag on every tick.
        /// </summary>
        private static readonly HashSet<string> _missedToday = new();
        /// <summary>
        /// Soft starts in arrival order, waiting for the on-air item to end.
        /// </summary>
        private static readonly List<PlayoutItem> _waiting = new();
        /// <summary>
        /// How late a start may still run: due at 10:00:00, a tick at 10:00:02 starts it, but a
        /// first check at 10:00:04 marks it missed.
        /// </summary>
        private static readonly TimeSpan ScheduleGrace = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Start of the current broadcast day; when it changes, the schedule books are cleared.
        /// </summary>
        private static DateTime _day;

        private static DateTime BroadcastDayStart(DateTime now)
        {
            var dayStart = PlayoutStore.Active.DayStartTime;
            // With DayStartTime 06:00, 02:00 belongs to the day that began at 06:00 on the
            // previous date, and 07:00 to the day that began at 06:00 today.
            return now.TimeOfDay >= dayStart ? now.Date + dayStart : now.Date.AddDays(-1) + dayStart;
        }

        private static DateTime DueTime(DateTime broadcastDay, TimeSpan time)
            => time >= broadcastDay.TimeOfDay ? broadcastDay.Date + time : broadcastDay.Date.AddDays(1) + time;

        /// <summary>
        /// The key includes the StartAt text, so changing an item's start time gives a fresh key
        /// that can fire again on the same day.
        /// </summary>
        private static string ScheduleKey(PlayoutItem item) => item.Id + "|" + item.StartAt;

        private static void ScheduleTick()
        {
            var now = DateTime.Now;
            var day = BroadcastDayStart(now);
            if (day != _day)
            {
                _day = day;
                _handledToday.Clear();
                _missedToday.Clear();
                foreach (var waiting in _waiting) waiting.IsWaiting = false;
                _waiting.Clear();
            }
            // Also false while the schedule is off, so due items are then booked as missed instead
            // of started.
            var connected = PlayoutStore.ScheduleEnabled && _vm?.IsConnected == true;

            // Iterates a snapshot, because PlayAsync, started inside the loop, refreshes the
            // store.
            foreach (var item in PlayoutStore.Active.Items.ToList())
            {
                if (item.StartTime is not TimeSpan time)
                {
                    item.IsMissed = false;
                    continue;
                }
                var key = ScheduleKey(item);
                item.IsMissed = _missedToday.Contains(key);
                if (_handledToday.Contains(key)) continue;
                var due = DueTime(_day, time);
                if (now < due) continue;
                // Booked before any action, so each key is acted on at most once per broadcast
                // day.
                _handledToday.Add(key);

                // Without a connection the start is missed: the GoStream would run nothing.
                if (now - due > ScheduleGrace || !connected)
                {
                    _missedToday.Add(key);
                    item.IsMissed = true;
                    Message?.Invoke($"Missed: {item.Number}. {item.DisplayName} ({item.StartAt}).");
                }
                else if (item.HardStart || OnAir == null)
                {
                    _ = PlayAsync(item);
                }
                else
                {
                    item.IsWaiting = true;
                    _waiting.Add(item); // a soft start waits until the running item ends
                    Message?.Invoke($"{item.Number}. {item.DisplayName} starts when the running item ends (soft start, {item.StartAt}).");
                }
            }

            // Switching the schedule off turns every queued soft start into a missed start.
            if (!PlayoutStore.ScheduleEnabled && _waiting.Count > 0)
            {
                // Switching the schedule off clears the indicator it put on the waiting items.
                foreach (var waiting in _waiting)
                {
                    waiting.IsWaiting = false;
                    _missedToday.Add(ScheduleKey(waiting));
                    waiting.IsMissed = true;
                }
                _waiting.Clear();
            }

            // Picks up a queued item whenever nothing is on air, for example after post steps were
            // ended with End or a start failed.
            if (OnAir == null && _waiting.Count > 0 && connected)
                _ = PlayAsync(TakeWaiting());
        }

        private static PlayoutItem TakeWaiting()
        {
            // Callers make sure the queue is not empty; the first queued item is returned and
            // loses its waiting mark.
            var item = _waiting[0];
            _waiting.RemoveAt(0);
            item.IsWaiting = false;
            return item;
        }

        // The item a start time is still waiting for, nearest first, with the time left.
        public static (PlayoutItem item, TimeSpan remaining)? NextScheduled()
        {
            // Considers only start times not yet handled today and not yet past; on equal times,
            // the earlier list item wins. Returns null when none is left.
            var now = DateTime.Now;
            PlayoutItem next = null;
            var nextAt = DateTime.MaxValue;
            foreach (var item in PlayoutStore.Active.Items)
            {
                if (item.StartTime is not TimeSpan time) continue;
                if (_handledToday.Contains(ScheduleKey(item))) continue;
                var at = DueTime(BroadcastDayStart(now), time);
                if (at < now || at >= nextAt) continue;
                next = item;
                nextAt = at;
            }
            return next == null ? null : (next, nextAt - now);
        }

        // A manual start of an item is no longer a candidate for its per-day slot (a
        // failed manual run does not put the slot back on the schedule either).
        private static void ClearScheduleState(PlayoutItem item)
        {
            // A manual start before the due time leaves the scheduled start in place, so it can
            // still fire later that day; once due, the slot is booked as handled and any missed
            // mark is cleared.
            if (_waiting.Remove(item)) item.IsWaiting = false;
            if (item.StartTime is TimeSpan time
                && DateTime.Now >= DueTime(BroadcastDayStart(DateTime.Now), time))
            {
                var key = ScheduleKey(item);
                _handledToday.Add(key);
                _missedToday.Remove(key);
                item.IsMissed = false;
            }
        }

        // Live counters of the item that is currently on air. False when no video is on air;
        // the counters stay zero until GoStream has the item's file.
        public static bool TryGetProgress(out int current, out int remaining)
        {
            // While the player still shows another file and play is unconfirmed, this returns true
            // with zero counters.
            current = remaining = 0;
            var item = OnAir;
            if (item == null || !item.IsVideo || _onAirPlayer < 0) return false;
            if (PlayerStateStore.GetPlayFileName(_onAirPlayer) != OnAir.FileName && !_seenPlaying)
                return true; // still the clip that is about to be confirmed
            current = PlayerStateStore.GetPlayCurrent(_onAirPlayer);
            remaining = PlayerStateStore.GetPlayRemaining(_onAirPlayer);
            return true;
        }

        public static string FormatTime(int seconds)
        {
            // Negative values count as 0: 59 gives "0:59" and 3725 gives "1:02:05".
            if (seconds < 0) seconds = 0;
            var t = TimeSpan.FromSeconds(seconds);
            return t.TotalHours >= 1
                ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
                : $"{t.Minutes}:{t.Seconds:00}";
        }

        private static string Notify(string text)
        {
            // Raises the text as Message and returns it, so callers can hand it back as their
            // error result.
            Message?.Invoke(text);
            return text;
        }

        private static Task SendAsync(string json)
            => _vm?.SendJsonAsyncFromVm(json) ?? Task.CompletedTask;

        /// <summary>
        /// Exposed as a shared collection of step waits; this class itself never adds to or reads
        /// it.
        /// </summary>
        public static ObservableCollection<PlayoutStepWait> Waits { get; } = new();
    }
}
