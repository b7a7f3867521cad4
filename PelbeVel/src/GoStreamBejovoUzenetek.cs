/*
 * Routes each status message from the switcher to a handler chosen by its id. Each handler checks
 * the JSON array payload, converts it, and writes the result into MainViewModel, its Settings, the
 * open control windows, or static stores such as PlayerStateStore and ReplayController. Handle is
 * the single entry point: it feeds the diagnostic observers, drops meter frames when polling is
 * off, and posts Dispatch to the Avalonia UI thread. Messages whose id is in _coalescedIds instead
 * go through a 30 ms batch that keeps only the newest message per id. Dispatch runs the handler
 * and then forwards the message by id prefix to the view-model's dsk, key and general device
 * hooks. Many handlers post one more UI-thread callback of their own, so their writes land after
 * the current dispatch returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;

namespace PelbeVel
{
    /// <summary>
    /// Dispatches incoming WebSocket messages to the corresponding <see cref="MainViewModel"/> state.
    /// </summary>
    public sealed class GoStreamBejovoUzenetek
    {
        /// <summary>
        /// The one view-model every handler reads and writes. It is assigned once in the
        /// constructor, which rejects null, so no handler needs its own null check on it.
        /// </summary>
        private readonly MainViewModel _vm;
        /// <summary>
        /// Message id to handler, filled once in the constructor and only read afterwards. Lookups
        /// use the default string comparer, which is ordinal and case-sensitive, so an id differing
        /// only in letter case finds no handler. It still reaches the prefix hooks in Dispatch.
        /// </summary>
        private readonly Dictionary<string, Action<GoStreamMessage>> _handlers;
        /// <summary>
        /// True from the moment a batch flush is posted until that flush has taken its snapshot. It
        /// is only read or written inside _stateLock, so at most one flush is ever pending.
        /// </summary>
        private bool _uiUpdateScheduled;
        /// <summary>
        /// Guards _latestMessages and _uiUpdateScheduled together. Handle writes both on the
        /// caller's thread and the flush callback clears both on the UI thread, and the two must
        /// change as one step.
        /// </summary>
        private readonly object _stateLock = new object();
        /// <summary>
        /// Newest pending message per coalesced id. A later message with the same id replaces the
        /// earlier one, so only the last value seen inside one flush window is dispatched.
        /// </summary>
        private readonly Dictionary<string, GoStreamMessage> _latestMessages = new Dictionary<string, GoStreamMessage>();

        /// <summary>
        /// Ids that take the batching path in Handle. Membership is tested with an ordinal
        /// comparer, so the check is exact and case-sensitive. Every id not in the set is
        /// dispatched one message at a time.
        /// </summary>
        private static readonly HashSet<string> _coalescedIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// How long a posted flush waits before taking its snapshot. Every coalesced message that
        /// arrives during this wait is folded into the same flush, one message per id.
        /// </summary>
        private static readonly TimeSpan UiUpdateInterval = TimeSpan.FromMilliseconds(30);

        // audioMeter IDs excluded from the on-screen mixer channel list.
        private static readonly HashSet<int> _excludedAudioMeterIds = new HashSet<int>
        {
            20001,
            21001,
            21002,
            22001,
            21003,
        };

        /// <summary>
        /// Mixer channel IDs reported by the device's <c>audioMeterList</c> message.
        /// Empty until the first such message arrives. Order matches the device's order.
        /// Excluded IDs are removed when applying the list, so this exposes exactly the
        /// set used to build the UI.
        /// </summary>
        public IReadOnlyList<int> AudioMeterChannelIds { get; private set; } = Array.Empty<int>();

        /// <summary>
        /// Builds the handler table. Each entry is either a method group bound to this instance or
        /// a small lambda, so the table lives exactly as long as the dispatcher that owns it.
        /// </summary>
        public GoStreamBejovoUzenetek(MainViewModel vm)
        {
            // Failing here, at construction, is what lets every handler below dereference _vm
            // freely.
            _vm = vm ?? throw new ArgumentNullException(nameof(vm));

            // Entries use indexer syntax, so a repeated key would silently replace the earlier
            // handler rather than throw. Many audio settings ids share HandleAudioEffect. The Dip
            // and Wipe rates go through lambdas that pass the style name, while the Mix rate has
            // its own handler that also updates the switcher window.
            _handlers = new Dictionary<string, Action<GoStreamMessage>>
            {
                // ---- Switcher identity ---------------------------------------
                ["pgmIndex"]               = HandlePgmIndex,
                ["pvwIndex"]               = HandlePvwIndex,

                // ---- Device info ---------------------------------------------
                ["deviceId"]               = HandleDeviceId,
                ["deviceName"]             = HandleDeviceName,
                ["deviceType"]             = HandleDeviceType,

                // ---- Storage -------------------------------------------------
                ["validStorageDeviceList"]    = HandlevalidStorageDeviceList,
                ["validISOStorageDeviceList"] = HandlevalidISOStorageDeviceList,
                ["otherStorageDevice"]        = HandleOtherStorageDevice,
                ["ISORecordStorageDevice"]    = HandleISORecordStorageDevice,

                // ---- Stills --------------------------------------------------
                ["still"]                  = HandleStill,

                // ---- Macros --------------------------------------------------
                ["macroInfos"]             = HandleMacroInfos,
                ["macroRunIndex"]          = HandleMacroRunIndex,
                ["macroRunLoop"]           = HandleMacroRunLoop,
                ["macroRecordIndex"]       = HandleMacroRecordIndex,

                // ---- Audio meters --------------------------------------------
                ["audioMeter"]             = HandleAudioMeter,
                ["audioMeterList"]         = HandleAudioMeterList,

                // ---- Record --------------------------------------------------
                ["recordFree"]             = HandleRecordFree,
                ["recordDuration"]         = HandleRecordDuration,
                ["ISORecordFree"]          = HandleISORecordFree,
                ["recordStatus"]           = HandleRecordStatus,

                // ---- Live Stream Output --------------------------------------
                ["liveStreamOutputServiceName"]  = HandleLiveStreamOutputServiceName,
                ["liveStreamOutputUrl"]          = HandleLiveStreamOutputUrl,
                ["liveStreamOutputKey"]          = HandleLiveStreamOutputKey,
                ["liveStreamOutputEnable"]       = HandleLiveStreamOutputEnable,
                ["liveStreamOutputStatus"]       = HandleLiveStreamOutputStatus,

                // ---- Input list ----------------------------------------------
                ["inputList"]              = HandleInputList,
                ["shortName"]              = HandleShortName,
                ["recordVideoBitrate"]     = HandleRecordVideoBitrate,
                ["recordISOChannelList"]   = HandleRecordIsoChannelList,
                ["recordISOChannel"]       = HandleRecordIsoChannel,
                ["recordFileName"]         = HandleRecordFileName,
                ["recordFormat"]           = HandleRecordFormat,
                ["liveStreamOutputVideoBitrate"] = HandleLiveStreamOutputVideoBitrate,

                // ---- Audio mixer ---------------------------------------------
                ["audioMixerInputSourceList"] = HandleAudioMixerInputSourceList,
                ["audioMixerEnable"]          = HandleAudioMixerEnable,
                ["audioMixerFader"]           = HandleAudioMixerFader,
                ["audioMixerHeadphone"]       = HandleAudioMixerHeadphone,
                ["audioMixerSwitchType"]      = HandleAudioMixerSwitchType,
                ["audioSeparateStereoSource"]   = HandleAudioSeparateStereoSource,
                ["audioSeparateStereoEnable"]    = HandleAudioSeparateStereoEnable,
                ["audioMonoToStereo"]           = HandleAudioMonoToStereo,
                // Audio settings page: all responses forwarded through
                // MainViewModel.RaiseAudioEffectMessage.
                ["audioMixerInput"]          = HandleAudioEffect,
                ["audioMixerInputRange"]     = HandleAudioEffect,
                ["audioMixerMicType"]        = HandleAudioEffect,
                ["audioMixerMicTypeList"]    = HandleAudioEffect,
                ["audioMixerDelay"]          = HandleAudioEffect,
                ["audioMixerPanning"]        = HandleAudioEffect,
                ["audioMixerEffectEnable"]   = HandleAudioEffect,
                ["audioMixerHPF"]            = HandleAudioEffect,
                ["audioMixerHPFEnable"]      = HandleAudioEffect,
                ["audioMixerDeEsser"]        = HandleAudioEffect,
                ["audioMixerDeEsserEnable"]  = HandleAudioEffect,
                ["audioMixerNoiseGate"]      = HandleAudioEffect,
                ["audioMixerNoiseGateEnable"]= HandleAudioEffect,
                ["audioMixerCompressor"]     = HandleAudioEffect,
                ["audioMixerCompressorEnable"]= HandleAudioEffect,
                ["audioMixerEQEnable"]       = HandleAudioEffect,
                ["audioMixerEQBand"]         = HandleAudioEffect,
                ["audioMixerEQBandEnable"]   = HandleAudioEffect,
                ["audioMixerLimiter"]        = HandleAudioEffect,
                ["audioMixerLimiterEnable"]  = HandleAudioEffect,

                // ---- Multi-source / keyers -----------------------------------
                ["multiSourcePlaceIn"]       = HandleMultiSourcePlaceIn,
                ["multiSourceFillSource"]    = HandleMultiSourceFillSource,
                ["multiSourceFillSourceList"]= HandleMultiSourceFillSourceList,
                ["multiSourceWindowSourceList"] = HandleMultiSourceWindowSourceList,
                ["multiSourceWindowEnable"]  = HandleMultiSourceWindowEnable,
                ["multiSourceWindowSource"]  = HandleMultiSourceWindowSource,
                ["multiSourceWindowXPosition"] = HandleMultiSourceWindowXPosition,
                ["multiSourceWindowYPosition"] = HandleMultiSourceWindowYPosition,
                ["multiSourceWindowSize"]    = HandleMultiSourceWindowSize,
                ["multiSourceWindowCropLeft"] = HandleMultiSourceWindowCropLeft,
                ["multiSourceWindowCropRight"] = HandleMultiSourceWindowCropRight,
                ["multiSourceWindowCropTop"]   = HandleMultiSourceWindowCropTop,
                ["multiSourceWindowCropBottom"] = HandleMultiSourceWindowCropBottom,
                ["multiSourceWindowCornerRadius"] = HandleMultiSourceWindowCornerRadius,
                ["multiSourceWindowBorderWidth"]  = HandleMultiSourceWindowBorderWidth,
                ["multiSourceWindowBorderHue"]    = HandleMultiSourceWindowBorderHue,
                ["multiSourceWindowBorderSaturation"] = HandleMultiSourceWindowBorderSaturation,
                ["multiSourceWindowBorderBrightness"] = HandleMultiSourceWindowBorderBrightness,
                ["multiSourceEnable"]        = HandleMultiSourceEnable,
                ["multiSourceControlStyle"]  = HandleMultiSourceControlStyle,
                ["multiSourceControlYPosition"] = HandleMultiSourceControlYPosition,

                // ---- Switcher ------------------------------------------------
                ["pipFillSourceList"]        = HandlePipFillSourceList,
                ["pipFillSource"]            = HandlePipFillSource,
                ["transitionStyle"]          = HandleTransitionStyle,
                ["ftbRate"]                  = HandleFtbRate,
                ["transitionMixRate"]        = HandleTransitionMixRate,
                ["transitionDipRate"]        = msg => HandleTransitionRateForReplay(msg, "Dip"),
                ["transitionWipeRate"]       = msg => HandleTransitionRateForReplay(msg, "Wipe"),
                ["ftbStatus"]                = HandleFtbStatus,
                ["previewTransition"]        = HandlePreviewTransition,
                ["keyCount"]                 = HandleKeyCount,
                ["dskCount"]                 = HandleDskCount,
                ["keyEnable"]                = HandleKeyEnable,
                ["keyOnAir"]                 = HandleKeyOnAir,
                ["dskEnable"]                = HandleDskEnable,
                ["dskOnAir"]                 = HandleDskOnAir,
                ["backgroundEnable"]         = HandleBackgroundEnable,
                ["nextTransition"]           = HandleNextTransition,
                ["transitionStatus"]         = HandleTransitionStatus,

                // ---- Players -------------------------------------------------
                ["playGroups"]               = HandlePlayGroups,
                ["playStatus"]               = HandlePlayStatus,
                ["playFileName"]             = HandlePlayFileName,
                ["playbackModeRange"]        = HandlePlaybackModeRange,
                ["playbackMode"]             = HandlePlaybackMode,
                ["playbackCutLogic"]         = HandlePlaybackCutLogic,
                ["playRepeat"]               = HandlePlayRepeat,
                ["playProgress"]             = HandlePlayProgress,
            };
        }

        /// <summary>
        /// Entry point for every parsed message. Everything that touches view-model state is done
        /// through Dispatch on the UI thread; the only work done directly here is observation, the
        /// meter gate and queueing.
        /// </summary>
        public void Handle(GoStreamMessage msg)
        {
            // A null message is ignored before any observer sees it.
            if (msg == null) return;

            // Inspection-only mirror: feed every parsed frame to the raw-string viewer.
            // Must not touch any state/handler so the app's automatic flow is unchanged.
            StillsDiagnostics.OnIncoming(msg);
            // These two observers are wrapped in empty catches, so an exception inside them cannot
            // stop dispatch. The StillsDiagnostics call above is not wrapped, so an exception from
            // it leaves Handle before anything is queued.
            try { GoStreamEventCapture.Observe(msg); } catch { }
            try { MultiSourceStateMonitor.Observe(msg); } catch { }

            // Meter frames are dropped here, before queueing, whenever the view-model reports it
            // is disconnected or meter polling is inactive. Both flags are read fresh for every
            // frame, so switching polling off stops level updates with the next frame.
            if (msg.Id == "audioMeter" && (!_vm.IsConnected || !_vm.AudioMeterPollingActive))
                return;

            // Ids outside _coalescedIds take the direct path. Each message gets its own post, so
            // these messages reach Dispatch in the order Handle received them.
            if (!_coalescedIds.Contains(msg.Id))
            {
                // Posted without an explicit priority. The batch flush below is posted at
                // Background priority instead.
                Dispatcher.UIThread.Post(() => Dispatch(msg));
                return;
            }

            // Storing the message, testing the flag and setting it happen under one lock. Of two
            // concurrent callers, only one can schedule the flush, and the other's message is
            // still picked up by that flush.
            lock (_stateLock)
            {
                // Example: three messages with the same coalesced id arriving 5 ms apart all land
                // in the same slot, so only the third is dispatched when the flush runs.
                _latestMessages[msg.Id] = msg;
                // A flush is already posted and has not yet taken its snapshot, so it will include
                // the message just stored. Scheduling another would only produce an empty second
                // flush.
                if (_uiUpdateScheduled) return;
                _uiUpdateScheduled = true;
            }

            // The flush waits UiUpdateInterval, takes everything stored so far and clears the flag
            // in one locked step, then dispatches the snapshot. A message that arrives after that
            // step finds the flag false and schedules a new flush.
            Dispatcher.UIThread.Post(async () =>
            {
                // Awaiting the delay frees the UI thread during the wait instead of blocking it.
                // Coalesced messages keep collecting meanwhile.
                await Task.Delay(UiUpdateInterval);
                List<GoStreamMessage> pending;
                lock (_stateLock)
                {
                    // The snapshot is copied to a list so that Dispatch and the handlers run
                    // outside the lock, and Handle callers are never held up by handler work.
                    // Within one batch, messages for different ids follow the dictionary's
                    // enumeration order, not their arrival order.
                    pending = _latestMessages.Values.ToList();
                    _latestMessages.Clear();
                    // Cleared in the same locked step as the snapshot, so no message can be stored
                    // after the snapshot while the flag still says a flush is coming.
                    _uiUpdateScheduled = false;
                }
                // A handler that throws ends this loop, so later messages in the same snapshot are
                // not dispatched.
                foreach (var m in pending)
                    Dispatch(m);
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Runs only inside the UI-thread callbacks posted by Handle. The id's own handler runs
        /// first and the hooks after it, so hook subscribers see the view-model state the handler
        /// has just written. If the handler throws, the hooks below are not reached for that
        /// message.
        /// </summary>
        private void Dispatch(GoStreamMessage msg)
        {
            // Ids without a handler skip this step but still go through the prefix hooks below, so
            // a subscriber can receive messages this class does not parse.
            if (_handlers.TryGetValue(msg.Id, out var handler))
                handler(msg);

            // Prefix match, ordinal and case-sensitive: dskEnable, dskOnAir and dskCount each run
            // their own handler and are then also raised here.
            if (msg.Id.StartsWith("dsk", StringComparison.Ordinal))
                _vm.RaiseDskMessage(msg);

            // The hooks are not exclusive. "keyEnable" runs HandleKeyEnable, then RaiseKeyMessage,
            // then RaiseDeviceMessage.
            if (IsKeyMessage(msg.Id))
                _vm.RaiseKeyMessage(msg);

            // audioMeter is the only id kept out of the general device hook. Every other message,
            // handled or not, is raised there last.
            if (msg.Id != "audioMeter")
                _vm.RaiseDeviceMessage(msg);
        }

        /// <summary>
        /// Ordinal, case-sensitive prefix test. Because "pip" is included, pipFillSource and
        /// pipFillSourceList reach RaiseKeyMessage as well as their own handlers. The wipe pattern
        /// list also goes there, as the pattern key offers the same patterns.
        /// </summary>
        private static bool IsKeyMessage(string id) =>
            id.StartsWith("key", StringComparison.Ordinal)
            || id.StartsWith("luma", StringComparison.Ordinal)
            || id.StartsWith("chroma", StringComparison.Ordinal)
            || id.StartsWith("pattern", StringComparison.Ordinal)
            || id.StartsWith("pip", StringComparison.Ordinal)
            || id == "transitionWipePatternList";

        /// <summary>
        /// Formats a second count as hours, minutes and seconds with at least two digits each.
        /// Hours do not wrap at 24. Example: 3725 gives 1 hour, 125 % 60 = 2 minutes wait, 125 / 60
        /// = 2 minutes and 5 seconds, so "01:02:05"; 360000 gives "100:00:00".
        /// </summary>
        private static string FormatSeconds(int totalSeconds)
        {
            // A negative count is clamped, so it always renders as "00:00:00".
            if (totalSeconds < 0) totalSeconds = 0;
            int hours = totalSeconds / 3600;
            int minutes = (totalSeconds % 3600) / 60;
            int seconds = totalSeconds % 60;
            return $"{hours:D2}:{minutes:D2}:{seconds:D2}";
        }

        // ---- Switcher identity ------------------------------------------
        private void HandlePgmIndex(GoStreamMessage msg)
        {
            // A message without a number leaves ActivePgm null. In that case the detector is told
            // null, the broadcast below sends -1, and no log line is written.
            _vm.ActivePgm = (int?)msg.FirstNumber();
            HardwareSwitchDetector.OnPgmIndex(_vm.ActivePgm);
            // The web broadcast takes a plain int, so a null program index goes out as -1.
            WebApiHost.BroadcastPgm(_vm.ActivePgm ?? -1);
            if (_vm.ActivePgm.HasValue)
                VUWriteTimetoLog.WritePgm($"IN{_vm.ActivePgm.Value:000}");
        }
        private void HandlePvwIndex(GoStreamMessage msg)
        {
            // Same flow as the program index, but the preview change is not written to the time
            // log.
            _vm.ActivePvw = (int?)msg.FirstNumber();
            HardwareSwitchDetector.OnPvwIndex(_vm.ActivePvw);
            WebApiHost.BroadcastPvw(_vm.ActivePvw ?? -1);
        }

        // ---- Device info ------------------------------------------------
        private void HandleDeviceId(GoStreamMessage msg)
        {
            // The id arrives as a JSON string array. Only its first element is used, and any parse
            // failure collapses to an empty id, which always counts as a new device below.
            string id;
            try
            {
                // Deserialized through the source-generated AppJsonContext. A payload that is not
                // a string array throws, and the catch below turns it into an empty id.
                var arr = JsonSerializer.Deserialize(msg.CompactValue, AppJsonContext.Default.StringArray);
                id = arr != null && arr.Length > 0 ? arr[0] : string.Empty;
            }
            catch
            {
                id = string.Empty;
            }

            // Detect whether this is the same switcher (re-connect after a brief
            // drop) or a different one. Only when the new ID differs from the
            // last-seen one is the per-switcher cached state reset.
            bool sameDevice = !string.IsNullOrEmpty(_vm.LastDeviceId) &&
                              _vm.LastDeviceId == id;

            // An empty last-seen id never matches, so the first deviceId after start, or one
            // following an unreadable id, always clears the cached input state.
            if (!sameDevice)
            {
                // Fresh switcher: drop the previous input's cached state
                _vm.DeviceButtonOrder.Clear();
                // RovidNevekListaja is cleared together with the button order and the raw input
                // list, so the next inputList and shortName round starts with no slots left over
                // from the previous switcher.
                _vm.RovidNevekListaja.Clear();
                _vm.RawInputList = null;
                _vm.ResetDefaultInputOrder();
            }

            // DeviceId and LastDeviceId are written only after the comparison above, which needed
            // the previous value.
            _vm.DeviceId = id;
            _vm.LastDeviceId = id;
            // The web API host reads the same id, so it switches at the same moment as the
            // view-model.
            WebApiHost.CurrentDeviceIdProvider.DeviceId = id;


            // Macros are device-bound, so refresh whenever the device ID is received.
            _vm.SendJsonAsyncFromVm("{\"id\":\"macroInfos\",\"type\":\"get\"}");
            // The four macro get requests are sent on every deviceId, including reconnects to the
            // same switcher. Their replies come back as macroInfos, macroRunIndex, macroRunLoop
            // and macroRecordIndex and are handled below.
            _vm.SendJsonAsyncFromVm("{\"id\":\"macroRunIndex\",\"type\":\"get\"}");
            _vm.SendJsonAsyncFromVm("{\"id\":\"macroRunLoop\",\"type\":\"get\"}");
            _vm.SendJsonAsyncFromVm("{\"id\":\"macroRecordIndex\",\"type\":\"get\"}");

            // A different switcher rebuilds the input definitions.
            if (!sameDevice)
            {
                // Runs only after the cached input state was reset and the new id stored, so the
                // rebuild sees the new switcher's identity.
                _vm.TryBuildInputDefs();
            }
        }

        /// <summary>
        /// The device name goes into StatusText. The first string of the array is used, and an
        /// empty or unreadable array clears the text instead of keeping the old name.
        /// </summary>
        private void HandleDeviceName(GoStreamMessage msg)
        {
            try
            {
                var arr = JsonSerializer.Deserialize(msg.CompactValue, AppJsonContext.Default.StringArray);
                _vm.StatusText = arr != null && arr.Length > 0 ? arr[0] : string.Empty;
            }
            catch { _vm.StatusText = string.Empty; }
        }

        private void HandleDeviceType(GoStreamMessage msg)
        {
            // Device type is transmitted as a number in an array.
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            // Reads the array elements once so they can be indexed.
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length == 0) return;

            // GetInt32 throws if the first element is not a number or not a whole number in Int32
            // range. There is no catch here, so such a payload leaves the handler before any state
            // changes.
            var deviceType = arr[0].GetInt32();

            // The static DeviceType is set first, so everything that runs after it in this method
            // already sees the new type.
            MultiSourceViewModel.DeviceType = deviceType;
            PlayerStateStore.RequestPlayGroupsAsync();

            // The MIDI and button stores switch to GoStreamProtocol.LoadedProfileKey only when
            // EnsureLoaded returns true. Otherwise they keep their current profile.
            if (GoStreamProtocol.EnsureLoaded(deviceType))
            {
                MidiMappingStore.SwitchProfile(GoStreamProtocol.LoadedProfileKey);
                ButtonActionStore.SwitchProfile(GoStreamProtocol.LoadedProfileKey);
            }

            // The mixer labels are refreshed whether or not a profile was loaded.
            _vm.RefreshAudioMixerChannelLabels();

            GoStreamProtocol.GetDeviceName(deviceType);
        }

        /// <summary>
        /// The payload is a flat array of triples: index, name, notes.
        /// </summary>
        private void HandleMacroInfos(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;

            // The visible list is emptied before parsing starts. If parsing throws partway, for
            // example on a name that is not a string, Macros stays empty.
            _vm.Macros.Clear();
            var macros = new List<MacroInfo>();
            var arr = msg.Value.EnumerateArray().ToArray();
            // The loop needs at least an index and a name at each step. A trailing lone index is
            // ignored, and a missing final note becomes empty. Example: [0,"A","n",1,"B"] yields
            // (0,"A","n") and (1,"B","").
            for (int i = 0; i + 1 < arr.Length; i += 3)
            {
                // A non-number at a triple's start skips that triple but keeps the stride of 3.
                // Data that is out of step stays out of step rather than being realigned.
                if (arr[i].ValueKind == JsonValueKind.Number)
                {
                    int index = arr[i].GetInt32();
                    string name = arr[i+1].GetString() ?? string.Empty;
                    string notes = (i + 2 < arr.Length && arr[i + 2].ValueKind == JsonValueKind.String)
                        ? arr[i + 2].GetString() ?? string.Empty
                        : string.Empty;
                    macros.Add(new MacroInfo(index, name, notes));
                }
            }

            // Macros are shown sorted by index whatever order the device sent. Duplicate indexes
            // are all kept, in their received order, because OrderBy is stable.
            foreach (var macro in macros.OrderBy(m => m.Index))
                _vm.Macros.Add(macro);

            // Broadcast only after the list is fully rebuilt, so web clients never see a
            // half-filled list.
            WebApiHost.BroadcastMacroItems();
        }

        private void HandleMacroRunIndex(GoStreamMessage msg)
        {
            var val = msg.FirstNumber();
            // With no number in the message the running index becomes -1.
            _vm.RunningMacroIndex = val.HasValue ? (int)val.Value : -1;
            WebApiHost.BroadcastMacroState();
        }

        private void HandleMacroRecordIndex(GoStreamMessage msg)
        {
            var val = msg.FirstNumber();
            // Same rule as the run index: with no number the recording index becomes -1.
            _vm.RecordingMacroIndex = val.HasValue ? (int)val.Value : -1;
        }

        private void HandleMacroRunLoop(GoStreamMessage msg)
        {
            var val = msg.FirstNumber();
            // Only exactly 1 enables looping. 0, 2 or a missing number all turn it off.
            _vm.IsMacroLoopEnabled = val.HasValue && val.Value == 1;
            WebApiHost.BroadcastMacroState();
        }

        // ---- Audio meters -----------------------------------------------
        private void HandleAudioMeter(GoStreamMessage msg)
        {
            // Each channel takes five numbers in this order: channel id, left peak, left level,
            // right peak, right level. Peaks come before levels. Example: [10010,-3,-12,-4,-14]
            // gives left -12 with peak -3, and right -14 with peak -4.
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            // Records are read in steps of 5. A trailing group of fewer than five values is
            // ignored.
            for (int i = 0; i + 4 < arr.Length; i += 5)
            {
                // A record whose id is not a number is skipped without breaking the stride, so the
                // next record is still read from the right place.
                if (arr[i].ValueKind != JsonValueKind.Number) continue;
                int channelId = arr[i].GetInt32();
                // Excluded pseudo-channels are skipped entirely.
                if (_excludedAudioMeterIds.Contains(channelId)) continue;

                // GetDouble throws if any of the four level slots is not a number. Records already
                // applied earlier in this message stay applied.
                double peakLeft = arr[i+1].GetDouble();
                double left = arr[i+2].GetDouble();
                double peakRight = arr[i+3].GetDouble();
                double right = arr[i+4].GetDouble();

                // A fresh state object replaces the channel's entry on every frame, so readers
                // never see a half-updated set of values.
                _vm.AudioMeters[channelId] = new MainViewModel.AudioMeterState
                {
                    Left = left,
                    Right = right,
                    PeakLeft = peakLeft,
                    PeakRight = peakRight
                };

                // Every non-excluded channel updates its mixer strip, including ids never
                // announced by audioMeterList. What the view-model does with unknown ids is its
                // own concern.
                _vm.UpdateAudioMixerChannel(channelId, left, right, peakLeft, peakRight);

                // Channel 10010 additionally drives the separate VU level display, after its mixer
                // strip is updated.
                if (channelId == 10010)
                    _vm.UpdateVuLevels(left, right, peakLeft, peakRight);
            }
        }

        private void HandleAudioMeterList(GoStreamMessage msg)
        {
            // The list defines which mixer channels the device supports and in
            // which order. Excluded pseudo-channels are stripped before the list is
            // stored and pushed to the view-model.
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            // Non-number entries are dropped silently and the device's order is kept.
            var rawList = msg.Value.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.Number)
                .Select(e => e.GetInt32())
                .ToList();

            // The same filtered list is stored and passed to the view-model, so
            // AudioMeterChannelIds always matches the channels the mixer was built from.
            var list = rawList.Where(id => !_excludedAudioMeterIds.Contains(id)).ToList();

            // The whole list is replaced, not merged. A later audioMeterList fully defines the
            // channel set.
            AudioMeterChannelIds = list;
            _vm.SetAudioMixerChannels(list);
        }

        /// <summary>
        /// Keeps only non-empty strings, in the device's order, then applies them on a later UI
        /// pass.
        /// </summary>
        private void HandlevalidStorageDeviceList(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var devices = new System.Collections.Generic.List<string>();
            foreach (var element in msg.Value.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.String) continue;
                var value = element.GetString();
                if (string.IsNullOrEmpty(value)) continue;
                devices.Add(value);
            }

            // Marshal onto the UI thread before touching the settings VM.
            Dispatcher.UIThread.Post(() =>
            {
                // The list is applied before otherStorageDevice is requested, so when that reply
                // arrives its value can be matched against devices already in place.
                _vm.Settings.SetAvailableStorageDevicesFromRemote(devices);
                _vm.SendJsonAsyncFromVm("{\"id\":\"otherStorageDevice\",\"type\":\"get\"}");
            });
        }

        private void HandlevalidISOStorageDeviceList(GoStreamMessage msg)
        {
            // Same filtering as the main storage list. Unlike the main list, no follow-up request
            // is sent after applying it.
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var devices = new System.Collections.Generic.List<string>();
            foreach (var element in msg.Value.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.String) continue;
                var value = element.GetString();
                if (string.IsNullOrEmpty(value)) continue;
                devices.Add(value);
            }

            Dispatcher.UIThread.Post(() =>
            {
                _vm.Settings.SetAvailableISOStorageDevicesFromRemote(devices);
            });
        }

        private void HandleStill(GoStreamMessage msg)
        {
            // Payload is [index, path]. A non-number index or an array shorter than two drops the
            // message.
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            if (arr[0].ValueKind != JsonValueKind.Number) return;
            var index = arr[0].GetInt32();
            // may be null if the response doesn't represent a valid path
            var path = arr[1].ValueKind == JsonValueKind.String ? arr[1].GetString() ?? string.Empty : string.Empty;
            // The still event is raised on a later UI pass, after the current Dispatch and its
            // hooks have finished.
            Dispatcher.UIThread.Post(() =>
            {
                _vm.RaiseStillInfoReceived(index, path);
            });
        }

        private void HandleOtherStorageDevice(GoStreamMessage msg)
        {
            // Only the first element is read, and it must be a string. A JSON null string value
            // becomes empty.
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length == 0 || arr[0].ValueKind != JsonValueKind.String) return;
            var value = arr[0].GetString() ?? string.Empty;
            Dispatcher.UIThread.Post(() =>
            {
                _vm.Settings.SetOtherStorageDeviceFromRemote(value);
            });
        }

        private void HandleISORecordStorageDevice(GoStreamMessage msg)
        {
            // Same rule as otherStorageDevice: only a first string element is accepted.
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length == 0 || arr[0].ValueKind != JsonValueKind.String) return;
            var value = arr[0].GetString() ?? string.Empty;
            Dispatcher.UIThread.Post(() =>
            {
                _vm.Settings.SetISORecordStorageDeviceFromRemote(value);
            });
        }

        /// <summary>
        /// Payload is [free bytes, remaining seconds]. Both values must be present or nothing is
        /// updated.
        /// </summary>
        private void HandleRecordFree(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            // Free space arrives in bytes; convert to GB for display.
            double gb = arr[0].GetInt64() / 1024.0 / 1024.0 / 1024.0;
            _vm.RecordAvailableStorage = $"{gb:0.0} GB";
            // For example 7265 remaining seconds shows as "02:01:05".
            int seconds = arr[1].GetInt32();
            _vm.RecordRemainingTime = FormatSeconds(seconds);
        }

        private void HandleRecordDuration(GoStreamMessage msg)
        {
            var val = msg.FirstNumber();
            if (!val.HasValue) return;
            // The double is truncated toward zero by the cast, so 59.9 seconds shows as
            // "00:00:59".
            int totalSeconds = (int)val.Value;
            _vm.RecordDuration = FormatSeconds(totalSeconds);
            // The timer offset is parsed back from the string just stored, so RecordDuration must
            // be set first. The offset is updated only while a recording is active.
            if (_vm.IsRecordActive)
                VURecordTimer.StartOrUpdateOffset(VURecordTimer.ParseRecordDuration(_vm.RecordDuration));
        }

        private void HandleISORecordFree(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            // See HandleRecordFree: free space arrives in bytes.
            double gb = arr[0].GetInt64() / 1024.0 / 1024.0 / 1024.0;
            _vm.IsoAvailableStorage = $"{gb:0.0} GB";
            int seconds = arr[1].GetInt32();
            _vm.IsoRemainingTime = FormatSeconds(seconds);
        }

        private void HandleRecordStatus(GoStreamMessage msg)
        {
            var val = msg.FirstNumber();
            if (!val.HasValue) return;
            // 1=Record, 2=RecordISO; any other value maps to Closed. Only the two
            // recording states drive the running timer.
            var status = val.Value switch
            {
                1 => MainViewModel.RecordStatus.Record,
                2 => MainViewModel.RecordStatus.RecordIso,
                _ => MainViewModel.RecordStatus.Closed,
            };
            // The status is stored before the timer and log react, so their code already sees the
            // new state.
            _vm.CurrentRecordStatus = status;
            if (status == MainViewModel.RecordStatus.Record || status == MainViewModel.RecordStatus.RecordIso)
            {
                // Both recording states arm the timer and start the time log. Any other status
                // stops both, so a status message repeated during recording arms and starts them
                // again.
                VURecordTimer.Arm();
                VUWriteTimetoLog.Start();
            }
            else
            {
                VURecordTimer.Stop();
                VUWriteTimetoLog.Stop();
            }
        }

        /// <summary>
        /// Payload is [stream id, service name]. A name containing "Custom URL", in any letter
        /// case, marks the stream as custom.
        /// </summary>
        private void HandleLiveStreamOutputServiceName(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            int streamId = arr[0].GetInt32();
            string serviceName = arr[1].GetString() ?? "";
            bool isCustom = serviceName.Contains("Custom URL", StringComparison.OrdinalIgnoreCase);
            // The custom flag is stored before the URL request, so it is already set when the
            // reply is handled by HandleLiveStreamOutputUrl.
            _vm.IsCustomStream[streamId] = isCustom;
            // For a named service the name is shown as-is. For a custom stream the name is left
            // unchanged and the URL is fetched, so the displayed name comes from the URL reply
            // instead.
            if (!isCustom)
                _vm.StreamNames[streamId] = serviceName;
            else
                _vm.RequestLiveStreamUrl(streamId);
        }

        private void HandleLiveStreamOutputUrl(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            int streamId = arr[0].GetInt32();
            string url = arr[1].GetString() ?? "";
            // Ids outside the range of StreamServers are dropped before anything is written.
            if (streamId < 0 || streamId >= _vm.StreamServers.Count) return;
            _vm.StreamServers[streamId] = url;
            // The URL is stored for every stream, but the displayed name is derived from it only
            // for streams marked custom.
            if (!_vm.IsCustomStream[streamId]) return;
            string name = MainViewModel.ExtractStreamName(url);
            _vm.StreamNames[streamId] = name;
        }

        private void HandleLiveStreamOutputKey(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            int streamId = arr[0].GetInt32();
            string key = arr[1].GetString() ?? "";
            // Ids outside the range of StreamKeys are dropped. The key is stored as received, and
            // a JSON null becomes empty.
            if (streamId < 0 || streamId >= _vm.StreamKeys.Count) return;
            _vm.StreamKeys[streamId] = key;
        }

        private void HandleLiveStreamOutputEnable(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            if (!arr[0].TryGetInt32(out var streamId)) return;
            // The flag may come as true/false or as an integer, where any non-zero value means
            // enabled.
            if (!TryGetFlag(arr[1], out var enabled)) return;
            // The id must fall inside StreamEnabled. Among ids that pass, only 0, 1 and 2 map to a
            // property below; any other id in range changes nothing.
            if (streamId < 0 || streamId >= _vm.StreamEnabled.Count) return;
            switch (streamId)
            {
                case 0: _vm.Stream0Enabled = enabled; break;
                case 1: _vm.Stream1Enabled = enabled; break;
                case 2: _vm.Stream2Enabled = enabled; break;
            }
        }

        /// <summary>
        /// Payload is [stream id, status]. The status is stored, every stream still without a
        /// status gets a status request, and the live state is recalculated around the change
        /// notification.
        /// </summary>
        private void HandleLiveStreamOutputStatus(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            int streamId = arr[0].GetInt32();
            int status = arr[1].GetInt32();
            if (streamId < 0 || streamId >= _vm.LiveStreamStatus.Count) return;
            _vm.LiveStreamStatus[streamId] = status;
            // A status slot that is still null has never been reported, so one reply triggers
            // requests that fill in the other streams' unknown statuses.
            for (int i = 0; i < _vm.LiveStreamStatus.Count; i++)
                if (!_vm.LiveStreamStatus[i].HasValue)
                    _vm.RequestLiveStreamStatus(i);
            // The live state is recalculated here and again after the notification, so both the
            // recalculation and the notification work from the stored status.
            _vm.RecalculateLiveState();
            _vm.LiveStreamStatus[streamId] = status;
            _vm.NotifyLiveStreamStatusChanged(streamId);
            _vm.RecalculateLiveState();
        }

        private void HandleInputList(GoStreamMessage msg)
        {
            // Only numbers are kept. The position of each id in this array becomes that input's
            // slot in the short-name list.
            if (msg.Value.ValueKind != JsonValueKind.Array) return;

            var inputIds = msg.Value.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.Number)
                .Select(e => e.GetInt32())
                .ToArray();

            // Stored before any request goes out, so a shortName reply can always find its input's
            // position.
            _vm.RawInputList = inputIds;
            _vm.ExpectedShortNameCount = inputIds.Length;
            // The counters restart for every inputList. Expected equals the number of inputs, and
            // built is false until that many replies have arrived.
            _vm.ReceivedShortNameCount = 0;
            _vm.InputsBuilt = false;
            // Sizes the name list to the input count before replies start filling it by position.
            _vm.PrepareRovidNevek(inputIds.Length);

            // One get request per input. Example: [1,2,3] sends three requests and sets the
            // expected count to 3.
            for (int i = 0; i < inputIds.Length; i++)
            {
                var inputId = inputIds[i];
                _vm.SendJsonAsyncFromVm($"{{\"id\":\"shortName\",\"type\":\"get\",\"value\":[{inputId}]}}");
            }
        }

        private void HandleShortName(GoStreamMessage msg)
        {
            // Payload is [input id, name]. Both types are checked before reading.
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            if (arr[0].ValueKind != JsonValueKind.Number || arr[1].ValueKind != JsonValueKind.String) return;

            var inputId = arr[0].GetInt32();
            var name = arr[1].GetString() ?? string.Empty;
            // A reply that arrives before any inputList has set RawInputList is dropped.
            if (_vm.RawInputList == null) return;

            // The input's position in RawInputList decides which slot its name fills. An id not in
            // the list is ignored.
            int index = Array.IndexOf(_vm.RawInputList, inputId);
            if (index < 0) return;

            Dispatcher.UIThread.Post(() =>
            {
                // Re-checked on the UI pass, because the name list can be cleared by a deviceId
                // message between queueing and running.
                if (index >= _vm.RovidNevekListaja.Count) return;

                _vm.RovidNevekListaja[index] = name;

                // Initial load: increment counter, trigger build when all arrived
                if (!_vm.InputsBuilt)
                {
                    // Replies are counted, not distinct ids, so a repeated reply for one input
                    // counts twice toward the expected total.
                    _vm.ReceivedShortNameCount++;
                    // Example: with 3 inputs, the third counted reply sets InputsBuilt and builds
                    // the inputs. From then on, replies take the label-update path below.
                    if (_vm.ReceivedShortNameCount >= _vm.ExpectedShortNameCount)
                    {
                        _vm.InputsBuilt = true;
                        // InputsBuilt is set before the build, so a reply handled during or after
                        // the build updates a label instead of counting again.
                        _vm.TryBuildInputDefs();
                    }
                    return;
                }

                // Already built — just update the specific label
                _vm.UpdateInputLabel(inputId, name);
            });
        }

        private void HandleRecordVideoBitrate(GoStreamMessage msg)
        {
            var val = msg.FirstNumber();
            if (!val.HasValue) return;
            // Bits per second are converted to megabits, so 20000000 becomes 20.0.
            double bitrateMbps = val.Value / 1_000_000.0;
            Dispatcher.UIThread.Post(() => { _vm.Settings.Bitrate = bitrateMbps; });
        }

        private void HandleRecordIsoChannelList(GoStreamMessage msg)
        {
            // Protocol: recordISOChannelList response is a flat array of every channel
            // ID the device knows about; the "enabled" flag is pushed separately with
            // recordISOChannel.
            if (msg.Value.ValueKind != JsonValueKind.Array) return;

            var channelIds = new System.Collections.Generic.List<int>();
            foreach (var element in msg.Value.EnumerateArray())
            {
                // Elements that are not whole numbers in Int32 range are skipped rather than
                // failing the whole list.
                if (element.TryGetInt32(out var id))
                    channelIds.Add(id);
            }
            // An empty list is ignored, so the channels already shown are not wiped.
            if (channelIds.Count == 0) return;

            Dispatcher.UIThread.Post(() =>
            {
                _vm.Settings.SetIsoChannelList(channelIds);
            });
        }

        private void HandleRecordIsoChannel(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            if (!arr[0].TryGetInt32(out var channelId)) return;
            // The flag accepts true/false or an integer, where non-zero means enabled.
            if (!TryGetFlag(arr[1], out var enabled)) return;

            Dispatcher.UIThread.Post(() =>
            {
                // Linear search by channel id. A channel that is not yet in IsoChannels, for
                // example because the list has not arrived, is ignored.
                var ch = _vm.Settings.IsoChannels.FirstOrDefault(c => c.ChannelId == channelId);
                if (ch != null) ch.IsEnabled = enabled;
            });
        }

        private void HandleRecordFileName(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length == 0) return;
            if (arr[0].ValueKind != JsonValueKind.String) return;
            // A JSON null string becomes an empty file name.
            var name = arr[0].GetString() ?? "";

            Dispatcher.UIThread.Post(() => { _vm.Settings.RecordFileName = name; });
        }

        private void HandleRecordFormat(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length == 0 || arr[0].ValueKind != JsonValueKind.String) return;
            var formatStr = arr[0].GetString() ?? "";

            // Exact, case-sensitive match. Only "H.265" selects index 1; "H.264" and every other
            // value select 0.
            var index = formatStr switch
            {
                "H.264" => 0,
                "H.265" => 1,
                _ => 0,
            };

            Dispatcher.UIThread.Post(() => { _vm.Settings.RecordFormatIndex = index; });
        }

        private void HandleLiveStreamOutputVideoBitrate(GoStreamMessage msg)
        {
            var val = msg.FirstNumber();
            if (!val.HasValue) return;
            // Same bits-to-megabits conversion as the record bitrate, written to the stream
            // bitrate setting.
            double mbps = val.Value / 1_000_000.0;
            Dispatcher.UIThread.Post(() => _vm.Settings.StreamBitrate = mbps);
        }

        private void HandleMultiSourceEnable(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length == 0) return;
            if (!arr[0].TryGetInt32(out var value)) return;

            // Only exactly 1 enables the graphic; any other integer disables it.
            var enabled = value == 1;

            Dispatcher.UIThread.Post(() =>
            {
                // The deck window is looked up at run time. When it is not open, the value is not
                // stored anywhere.
                var win = _vm.GetMultiSourceWindowDeck();

                if (win != null)
                    win.SetGraphicEnabledFromRemote(enabled);
            });
        }

        private void HandleMultiSourceControlStyle(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length == 0) return;
            if (!arr[0].TryGetInt32(out var styleId)) return;

            Dispatcher.UIThread.Post(() =>
            {
                // The style id is handed to the deck as-is. Without an open deck it is discarded.
                var win = _vm.GetMultiSourceWindowDeck();

                if (win != null)
                    win.SetLayoutStyleIdFromRemote(styleId);
            });
        }

        private void HandleMultiSourceControlYPosition(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length == 0) return;
            // Read as a double, so fractional positions are passed through unchanged.
            if (!arr[0].TryGetDouble(out var yPos)) return;

            Dispatcher.UIThread.Post(() =>
            {
                var win = _vm.GetMultiSourceWindowDeck();

                if (win != null)
                    win.SetControlYPositionFromRemote(yPos);
            });
        }

        private void HandleMultiSourcePlaceIn(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length == 0) return;

            // GetString throws if the first element is not a string or null. A JSON null becomes
            // "Background".
            var placeIn = arr[0].GetString() ?? "Background";

            Dispatcher.UIThread.Post(() =>
            {
                var win = _vm.GetMultiSourceWindow();
                if (win?.DataContext is MultiSourceViewModel vm)
                    vm.SetPlaceInFromRemote(placeIn);
            });
        }

        private void HandleMultiSourceFillSource(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length == 0) return;
            // Throws if the first element is not an integer, before anything is posted.
            var sourceId = arr[0].GetInt32();

            Dispatcher.UIThread.Post(() =>
            {
                var win = _vm.GetMultiSourceWindow();

                // The multi-source window receives the display name, while the deck receives the
                // raw id. Either may be closed independently.
                if (win?.DataContext is MultiSourceViewModel vm)
                {
                    var sourceName = MultiSourceViewModel.GetSourceDisplayName(sourceId);
                    vm.SetFillSourceFromRemote(sourceName);
                }

                var deck = _vm.GetMultiSourceWindowDeck();
                if (deck != null)
                    deck.SetSelectedGraphicInputIdFromRemote(sourceId);
            });
        }

        private void HandleMultiSourceFillSourceList(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;

            // Every element must be an integer. A single non-number throws and stops the whole
            // list.
            var sourceIds = msg.Value.EnumerateArray()
                .Select(item => item.GetInt32())
                .ToList();

            Dispatcher.UIThread.Post(() =>
            {
                var win = _vm.GetMultiSourceWindow();
                if (win?.DataContext is MultiSourceViewModel vm)
                    vm.UpdateAvailableFillSources(sourceIds);

                // Both windows get the same id list. Each one is only updated if it is currently
                // open.
                var deck = _vm.GetMultiSourceWindowDeck();
                if (deck != null)
                    deck.UpdateAvailableGraphicInputs(sourceIds);
            });
        }

        private void HandleMultiSourceWindowEnable(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;

            // Accepts the index as a number and the flag as true/false or an integer.
            if (!TryGetIndexAndFlag(msg, out var windowIndex, out var enabled)) return;
            // Only window indexes 0 to 3 are accepted. VideoInputs is then indexed directly with
            // the accepted value.
            if (windowIndex < 0 || windowIndex > 3) return;

            Dispatcher.UIThread.Post(() =>
            {
                var win = _vm.GetMultiSourceWindow();

                if (win?.DataContext is MultiSourceViewModel vm)
                {
                    // The remote value is written inside SetValueWithoutEvents, the same wrapper
                    // every remote write to VideoInputs in this class uses.
                    vm.VideoInputs[windowIndex].SetValueWithoutEvents(() =>
                    {
                        vm.VideoInputs[windowIndex].IsEnabled = enabled;
                    });
                }

                // The switcher window is updated even when the multi-source window is closed.
                _vm.GetSwitcherControlWindow()?.SetMultiSourceWindowEnableFromRemote(windowIndex, enabled);
            });
        }

        private void HandleMultiSourceWindowSource(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;

            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            var windowIndex = arr[0].GetInt32();
            var sourceId = arr[1].GetInt32();
            // The range is checked after both values are read, so a non-integer element still
            // throws first.
            if (windowIndex < 0 || windowIndex > 3) return;

            Dispatcher.UIThread.Post(() =>
            {
                var win = _vm.GetMultiSourceWindow();

                if (win?.DataContext is MultiSourceViewModel vm)
                {
                    vm.VideoInputs[windowIndex].SetValueWithoutEvents(() =>
                    {
                        var sourceName = MultiSourceViewModel.GetSourceDisplayName(sourceId);
                        vm.VideoInputs[windowIndex].VideoSource = sourceName;
                    });
                    // The binding refresh runs after the wrapped write, outside the wrapper.
                    vm.VideoInputs[windowIndex].RefreshVideoSourceBinding();
                }

                // Only windows 0 and 1 are forwarded to the deck; the switcher window below
                // receives all four.
                if (windowIndex == 0 || windowIndex == 1)
                {
                    var deck = _vm.GetMultiSourceWindowDeck();

                    if (deck != null)
                        deck.SetWinSourceIdFromRemote(windowIndex, sourceId);
                }

                _vm.GetSwitcherControlWindow()?.SetMultiSourceWindowSourceFromRemote(windowIndex, sourceId);
            });
        }

        private void HandleMultiSourceWindowXPosition(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            var windowIndex = arr[0].GetInt32();
            // X position is applied only to the multi-source window. Neither the deck nor the
            // switcher window receives it.
            var x = arr[1].GetDouble();
            if (windowIndex < 0 || windowIndex > 3) return;

            Dispatcher.UIThread.Post(() =>
            {
                var win = _vm.GetMultiSourceWindow();
                if (win?.DataContext is MultiSourceViewModel vm)
                {
                    vm.VideoInputs[windowIndex].SetValueWithoutEvents(() =>
                    {
                        vm.VideoInputs[windowIndex].PositionX = x;
                    });
                }
            });
        }

        private void HandleMultiSourceWindowYPosition(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            var windowIndex = arr[0].GetInt32();
            // Same flow as X: only the multi-source window is updated.
            var y = arr[1].GetDouble();
            if (windowIndex < 0 || windowIndex > 3) return;

            Dispatcher.UIThread.Post(() =>
            {
                var win = _vm.GetMultiSourceWindow();
                if (win?.DataContext is MultiSourceViewModel vm)
                {
                    vm.VideoInputs[windowIndex].SetValueWithoutEvents(() =>
                    {
                        vm.VideoInputs[windowIndex].PositionY = y;
                    });
                }
            });
        }

        private void HandleMultiSourceWindowSize(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            var windowIndex = arr[0].GetInt32();
            // The size is written to the input's Scale and only reaches the multi-source window.
            var size = arr[1].GetDouble();
            if (windowIndex < 0 || windowIndex > 3) return;

            Dispatcher.UIThread.Post(() =>
            {
                var win = _vm.GetMultiSourceWindow();
                if (win?.DataContext is MultiSourceViewModel vm)
                {
                    vm.VideoInputs[windowIndex].SetValueWithoutEvents(() =>
                    {
                        vm.VideoInputs[windowIndex].Scale = size;
                    });
                }
            });
        }

        private void HandleMultiSourceWindowCropLeft(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            var windowIndex = arr[0].GetInt32();
            // The crop is read as a double. The multi-source window keeps it exactly, while the
            // deck gets a rounded integer.
            var left = arr[1].GetDouble();
            if (windowIndex < 0 || windowIndex > 3) return;

            Dispatcher.UIThread.Post(() =>
            {
                var win = _vm.GetMultiSourceWindow();

                if (win?.DataContext is MultiSourceViewModel vm)
                {
                    vm.VideoInputs[windowIndex].SetValueWithoutEvents(() =>
                    {
                        vm.VideoInputs[windowIndex].CropLeft = left;
                    });
                }

                if (windowIndex == 0 || windowIndex == 1)
                {
                    var deck = _vm.GetMultiSourceWindowDeck();

                    if (deck != null)
                        deck.SetWinCropFromRemote(windowIndex, "left", (int)Math.Round(left));
                }
            });
        }

        private void HandleMultiSourceWindowCropRight(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            var windowIndex = arr[0].GetInt32();
            var right = arr[1].GetDouble();
            if (windowIndex < 0 || windowIndex > 3) return;

            Dispatcher.UIThread.Post(() =>
            {
                var win = _vm.GetMultiSourceWindow();

                if (win?.DataContext is MultiSourceViewModel vm)
                {
                    vm.VideoInputs[windowIndex].SetValueWithoutEvents(() =>
                    {
                        vm.VideoInputs[windowIndex].CropRight = right;
                    });
                }

                if (windowIndex == 0 || windowIndex == 1)
                {
                    var deck = _vm.GetMultiSourceWindowDeck();

                    if (deck != null)
                        deck.SetWinCropFromRemote(windowIndex, "right", (int)Math.Round(right));
                }
            });
        }

        private void HandleMultiSourceWindowCropTop(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            var windowIndex = arr[0].GetInt32();
            var top = arr[1].GetDouble();
            if (windowIndex < 0 || windowIndex > 3) return;

            Dispatcher.UIThread.Post(() =>
            {
                var win = _vm.GetMultiSourceWindow();

                if (win?.DataContext is MultiSourceViewModel vm)
                {
                    vm.VideoInputs[windowIndex].SetValueWithoutEvents(() =>
                    {
                        vm.VideoInputs[windowIndex].CropTop = top;
                    });
                }

                if (windowIndex == 0 || windowIndex == 1)
                {
                    var deck = _vm.GetMultiSourceWindowDeck();

                    if (deck != null)
                        deck.SetWinCropFromRemote(windowIndex, "top", (int)Math.Round(top));
                }
            });
        }

        private void HandleMultiSourceWindowCropBottom(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            var windowIndex = arr[0].GetInt32();
            var bottom = arr[1].GetDouble();
            if (windowIndex < 0 || windowIndex > 3) return;

            Dispatcher.UIThread.Post(() =>
            {
                var win = _vm.GetMultiSourceWindow();

                if (win?.DataContext is MultiSourceViewModel vm)
                {
                    vm.VideoInputs[windowIndex].SetValueWithoutEvents(() =>
                    {
                        vm.VideoInputs[windowIndex].CropBottom = bottom;
                    });
                }

                if (windowIndex == 0 || windowIndex == 1)
                {
                    var deck = _vm.GetMultiSourceWindowDeck();

                    if (deck != null)
                        deck.SetWinCropFromRemote(windowIndex, "bottom", (int)Math.Round(bottom));
                }
            });
        }

        private void HandleMultiSourceWindowCornerRadius(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            var windowIndex = arr[0].GetInt32();
            // The radius must be an integer. It is applied only to the multi-source window.
            var radius = arr[1].GetInt32();
            if (windowIndex < 0 || windowIndex > 3) return;

            Dispatcher.UIThread.Post(() =>
            {
                var win = _vm.GetMultiSourceWindow();
                if (win?.DataContext is MultiSourceViewModel vm)
                {
                    vm.VideoInputs[windowIndex].SetValueWithoutEvents(() =>
                    {
                        vm.VideoInputs[windowIndex].CornerRadius = radius;
                    });
                }
            });
        }

        private void HandleMultiSourceWindowBorderWidth(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            var windowIndex = arr[0].GetInt32();
            // The width must be an integer. It goes to the multi-source window and, for windows 0
            // and 1, to the deck under the name "width".
            var width = arr[1].GetInt32();
            if (windowIndex < 0 || windowIndex > 3) return;

            Dispatcher.UIThread.Post(() =>
            {
                var win = _vm.GetMultiSourceWindow();

                if (win?.DataContext is MultiSourceViewModel vm)
                {
                    vm.VideoInputs[windowIndex].SetValueWithoutEvents(() =>
                    {
                        vm.VideoInputs[windowIndex].BorderWidth = width;
                    });
                }

                if (windowIndex == 0 || windowIndex == 1)
                {
                    var deck = _vm.GetMultiSourceWindowDeck();

                    if (deck != null)
                        deck.SetWinBorderFromRemote(windowIndex, "width", width);
                }
            });
        }

        private void HandleMultiSourceWindowBorderHue(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            var windowIndex = arr[0].GetInt32();
            // Hue follows the same path as the border width, sent to the deck as "hue".
            var hue = arr[1].GetInt32();
            if (windowIndex < 0 || windowIndex > 3) return;

            Dispatcher.UIThread.Post(() =>
            {
                var win = _vm.GetMultiSourceWindow();

                if (win?.DataContext is MultiSourceViewModel vm)
                {
                    vm.VideoInputs[windowIndex].SetValueWithoutEvents(() =>
                    {
                        vm.VideoInputs[windowIndex].BorderHue = hue;
                    });
                }

                if (windowIndex == 0 || windowIndex == 1)
                {
                    var deck = _vm.GetMultiSourceWindowDeck();

                    if (deck != null)
                        deck.SetWinBorderFromRemote(windowIndex, "hue", hue);
                }
            });
        }

        private void HandleMultiSourceWindowBorderSaturation(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            var windowIndex = arr[0].GetInt32();
            // Saturation follows the same path as the border width, sent to the deck as
            // "saturation".
            var saturation = arr[1].GetInt32();
            if (windowIndex < 0 || windowIndex > 3) return;

            Dispatcher.UIThread.Post(() =>
            {
                var win = _vm.GetMultiSourceWindow();

                if (win?.DataContext is MultiSourceViewModel vm)
                {
                    vm.VideoInputs[windowIndex].SetValueWithoutEvents(() =>
                    {
                        vm.VideoInputs[windowIndex].BorderSaturation = saturation;
                    });
                }

                if (windowIndex == 0 || windowIndex == 1)
                {
                    var deck = _vm.GetMultiSourceWindowDeck();

                    if (deck != null)
                        deck.SetWinBorderFromRemote(windowIndex, "saturation", saturation);
                }
            });
        }

        private void HandleMultiSourceWindowBorderBrightness(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            var windowIndex = arr[0].GetInt32();
            // Brightness follows the same path as the border width, sent to the deck as
            // "brightness".
            var brightness = arr[1].GetInt32();
            if (windowIndex < 0 || windowIndex > 3) return;

            Dispatcher.UIThread.Post(() =>
            {
                var win = _vm.GetMultiSourceWindow();

                if (win?.DataContext is MultiSourceViewModel vm)
                {
                    vm.VideoInputs[windowIndex].SetValueWithoutEvents(() =>
                    {
                        vm.VideoInputs[windowIndex].BorderBrightness = brightness;
                    });
                }

                if (windowIndex == 0 || windowIndex == 1)
                {
                    var deck = _vm.GetMultiSourceWindowDeck();

                    if (deck != null)
                        deck.SetWinBorderFromRemote(windowIndex, "brightness", brightness);
                }
            });
        }

        private void HandleAudioMixerEnable(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;

            // Payload is [channel id, value]. A non-integer in either slot is caught and the
            // message is dropped quietly.
            int id, currentValue;
            try
            {
                id = arr[0].GetInt32();
                currentValue = arr[1].GetInt32();
            }
            catch
            {
                return;
            }

            Dispatcher.UIThread.Post(() =>
            {
                // The response is applied on a later UI pass, after the current Dispatch has
                // finished.
                _vm.HandleAudioMixerEnableResponse(id, currentValue);
            });
        }

        // Audio settings page responses → forwarded through the
        // RaiseAudioEffectMessage hook of the view-model.
        private void HandleAudioEffect(GoStreamMessage msg) =>
            _vm.RaiseAudioEffectMessage(msg);

        private void HandleAudioMixerFader(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;

            // Payload is [channel id, fader level in dB]. Type errors are caught and the message
            // is dropped.
            int id;
            double db;
            try
            {
                id = arr[0].GetInt32();
                db = arr[1].GetDouble();
            }
            catch
            {
                return;
            }

            Dispatcher.UIThread.Post(() =>
            {
                _vm.SetAudioMixerFaderFromRemote(id, db);
            });
        }

        private void HandleAudioMixerHeadphone(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            // At least three elements are required, but only the second (dB) and the third (source
            // id) are read.
            if (arr.Length < 3) return;

            double db;
            int sourceId;
            try
            {
                db = arr[1].GetDouble();
                sourceId = arr[2].GetInt32();
            }
            catch
            {
                return;
            }

            Dispatcher.UIThread.Post(() =>
            {
                _vm.HandleAudioMixerHeadphoneResponse(db, sourceId);
            });
        }

        private void HandleAudioMixerSwitchType(GoStreamMessage msg)
        {
            // The type is read as a double and rounded half-to-even, so 1.6 becomes 2 and 2.5
            // becomes 2.
            if (!TryGetFirstDouble(msg, out var type)) return;
            Dispatcher.UIThread.Post(() =>
            {
                _vm.SetAudioSwitchTypeFromRemote((int)Math.Round(type));
            });
        }

        private void HandleAudioSeparateStereoSource(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            // Only a numeric first element is accepted.
            if (arr.Length == 0 || arr[0].ValueKind != JsonValueKind.Number) return;
            int source = arr[0].GetInt32();
            Dispatcher.UIThread.Post(() => _vm.SetSeparateStereoSourceFromRemote(source));
        }

        private void HandleAudioSeparateStereoEnable(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            // The flag may be true/false or an integer, where non-zero means enabled.
            if (arr.Length == 0 || !TryGetFlag(arr[0], out bool enabled)) return;
            Dispatcher.UIThread.Post(() => _vm.SetSeparateStereoEnableFromRemote(enabled));
        }

        private void HandleAudioMonoToStereo(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            int id, value;
            // Both values must be integers. Otherwise the message is dropped quietly.
            try { id = arr[0].GetInt32(); value = arr[1].GetInt32(); }
            catch { return; }
            Dispatcher.UIThread.Post(() => _vm.SetMonoToStereoFromRemote(id, value));
        }

        private void HandleAudioMixerInputSourceList(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            // An empty list is ignored, so the current fader sources stay in place.
            if (arr.Length == 0) return;

            // Every element must be an integer. A non-number throws before anything is posted.
            var sourceIds = arr.Select(x => x.GetInt32()).ToList();

            Dispatcher.UIThread.Post(() =>
            {
                _vm.UpdateAvailableFaderSources(sourceIds);
            });
        }

        private void HandleMultiSourceWindowSourceList(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            // An empty list is ignored, so none of the three consumers below is cleared.
            if (arr.Length == 0) return;

            var sourceIds = arr.Select(x => x.GetInt32()).ToList();

            Dispatcher.UIThread.Post(() =>
            {
                var win = _vm.GetMultiSourceWindow();

                if (win?.DataContext is MultiSourceViewModel vm)
                    vm.UpdateAvailableSources(sourceIds);

                // The same id list goes to the multi-source window, the deck and the switcher
                // window, each only if open.
                var deck = _vm.GetMultiSourceWindowDeck();

                if (deck != null)
                    deck.UpdateAvailableWindowSources(sourceIds);

                _vm.GetSwitcherControlWindow()?.UpdateMultiSourceWindowSources(sourceIds);
            });
        }

        private void HandlePipFillSourceList(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            // There is no length check, so an empty array is forwarded and gives the switcher
            // window an empty PIP list.
            var sourceIds = msg.Value.EnumerateArray()
                .Select(item => item.GetInt32())
                .ToList();

            Dispatcher.UIThread.Post(() =>
                _vm.GetSwitcherControlWindow()?.UpdatePipSources(sourceIds));
        }

        private void HandlePipFillSource(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;
            // Payload has at least two elements. Only the second, the source id, is read.
            var sourceId = arr[1].GetInt32();

            Dispatcher.UIThread.Post(() =>
                _vm.GetSwitcherControlWindow()?.SetPipSourceFromRemote(sourceId));
        }

        private void HandleTransitionStyle(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 1 || arr[0].ValueKind != JsonValueKind.String) return;
            var style = arr[0].GetString() ?? string.Empty;

            // The replay controller is told synchronously, before the window update is posted.
            ReplayController.ReportTransitionStyle(style);

            Dispatcher.UIThread.Post(() =>
                _vm.GetSwitcherControlWindow()?.SetTransitionStyleFromRemote(style));
        }

        private void HandleTransitionRateForReplay(GoStreamMessage msg, string style)
        {
            // Dip and Wipe rates go only to the replay controller. No window is updated for them.
            if (TryGetFirstDouble(msg, out var rate))
                ReplayController.ReportTransitionRate(style, rate);
        }

        private void HandleFtbRate(GoStreamMessage msg)
        {
            // The rate must be the first element of an array, not a bare number.
            if (!TryGetFirstDouble(msg, out var rate)) return;

            Dispatcher.UIThread.Post(() =>
                _vm.GetSwitcherControlWindow()?.SetFtbRateFromRemote(rate));
        }

        private void HandleTransitionMixRate(GoStreamMessage msg)
        {
            if (!TryGetFirstDouble(msg, out var rate)) return;

            // The Mix rate is reported to the replay controller under the style name "Mix", and
            // the switcher window is also updated.
            ReplayController.ReportTransitionRate("Mix", rate);

            Dispatcher.UIThread.Post(() =>
                _vm.GetSwitcherControlWindow()?.SetTransitionMixRateFromRemote(rate));
        }

        /// <summary>
        /// Succeeds only for an array whose first element is a number. A bare number payload fails
        /// here, unlike in TryGetFirstInt.
        /// </summary>
        private static bool TryGetFirstDouble(GoStreamMessage msg, out double value)
        {
            value = 0;
            if (msg.Value.ValueKind != JsonValueKind.Array) return false;
            var arr = msg.Value.EnumerateArray().ToArray();
            return arr.Length >= 1 && arr[0].ValueKind == JsonValueKind.Number && arr[0].TryGetDouble(out value);
        }

        private void HandleFtbStatus(GoStreamMessage msg)
        {
            // Accepts a bare integer or an array starting with one.
            if (!TryGetFirstInt(msg, out var status)) return;

            Dispatcher.UIThread.Post(() =>
            _vm.GetSwitcherControlWindow()?.SetFtbStatusFromRemote(status));
        }

        private void HandlePreviewTransition(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            // The flag may be true/false or an integer, where non-zero means enabled.
            if (arr.Length < 1 || !TryGetFlag(arr[0], out var enabled)) return;

            Dispatcher.UIThread.Post(() =>
                _vm.GetSwitcherControlWindow()?.SetPreviewTransitionFromRemote(enabled));
        }

        private void HandleKeyCount(GoStreamMessage msg)
        {
            // The key count must be a whole number that fits Int32.
            if (!TryGetFirstInt(msg, out var count)) return;

            Dispatcher.UIThread.Post(() =>
                _vm.GetSwitcherControlWindow()?.SetKeyCountFromRemote(count));
        }

        private void HandleDskCount(GoStreamMessage msg)
        {
            if (!TryGetFirstInt(msg, out var count)) return;

            Dispatcher.UIThread.Post(() =>
                _vm.GetSwitcherControlWindow()?.SetDskCountFromRemote(count));
        }

        private void HandleKeyEnable(GoStreamMessage msg)
        {
            // Payload is [key index, flag], with the same flag rules as TryGetFlag.
            if (!TryGetIndexAndFlag(msg, out var index, out var enabled)) return;

            Dispatcher.UIThread.Post(() =>
                _vm.GetSwitcherControlWindow()?.SetKeyEnableFromRemote(index, enabled));
        }

        private void HandleKeyOnAir(GoStreamMessage msg)
        {
            if (!TryGetIndexAndFlag(msg, out var index, out var onAir)) return;

            Dispatcher.UIThread.Post(() =>
                _vm.GetSwitcherControlWindow()?.SetKeyOnAirFromRemote(index, onAir));
        }

        private void HandleDskEnable(GoStreamMessage msg)
        {
            if (!TryGetIndexAndFlag(msg, out var index, out var enabled)) return;

            // Reported to the replay controller before the window update is posted, so replay
            // state changes first.
            ReplayController.ReportDskEnable(index, enabled);

            Dispatcher.UIThread.Post(() =>
                _vm.GetSwitcherControlWindow()?.SetDskEnableFromRemote(index, enabled));
        }

        private void HandleDskOnAir(GoStreamMessage msg)
        {
            if (!TryGetIndexAndFlag(msg, out var index, out var onAir)) return;

            // Same order as dskEnable: replay controller first, then the posted window update.
            ReplayController.ReportDskOnAir(index, onAir);

            Dispatcher.UIThread.Post(() =>
                _vm.GetSwitcherControlWindow()?.SetDskOnAirFromRemote(index, onAir));
        }

        private void HandleBackgroundEnable(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 1 || !TryGetFlag(arr[0], out var enabled)) return;
            // BackgroundSelected is written immediately, while the switcher window is updated
            // later. nextTransition writes the same property, so whichever of the two arrives last
            // decides its value.
            _vm.BackgroundSelected = enabled;

            Dispatcher.UIThread.Post(() =>
                _vm.GetSwitcherControlWindow()?.SetBackgroundEnableFromRemote(enabled));
        }

        private void HandleNextTransition(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            // Non-string entries are dropped. The remaining layer names keep the device's order.
            var layers = msg.Value.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString() ?? string.Empty)
                .ToList();
            // Exact, case-sensitive match, so "background" would leave BackgroundSelected false.
            _vm.BackgroundSelected = layers.Contains("Background");

            Dispatcher.UIThread.Post(() =>
                _vm.GetSwitcherControlWindow()?.SetNextTransitionFromRemote(layers));
        }

        private void HandleTransitionStatus(GoStreamMessage msg)
        {
            // Only a status of exactly 1 marks a transition as running. A message that cannot be
            // read leaves the flag unchanged.
            if (TryGetFirstInt(msg, out var status))
                _vm.TransitionRunning = status == 1;
        }

        /// <summary>
        /// Accepts a bare number or an array whose first element is a number. Non-integers fail, so
        /// 3.5 returns false with value 0.
        /// </summary>
        private static bool TryGetFirstInt(GoStreamMessage msg, out int value)
        {
            value = 0;
            if (msg.Value.ValueKind == JsonValueKind.Number)
                return msg.Value.TryGetInt32(out value);

            if (msg.Value.ValueKind != JsonValueKind.Array) return false;
            var arr = msg.Value.EnumerateArray().ToArray();
            return arr.Length >= 1 && arr[0].ValueKind == JsonValueKind.Number && arr[0].TryGetInt32(out value);
        }

        /// <summary>
        /// Needs at least two elements: an integer index, then a flag. Any failure returns false,
        /// with index 0 and flag false.
        /// </summary>
        private static bool TryGetIndexAndFlag(GoStreamMessage msg, out int index, out bool flag)
        {
            index = 0;
            flag = false;
            if (msg.Value.ValueKind != JsonValueKind.Array) return false;
            var arr = msg.Value.EnumerateArray().ToArray();
            return arr.Length >= 2 &&
                arr[0].ValueKind == JsonValueKind.Number && arr[0].TryGetInt32(out index) &&
                TryGetFlag(arr[1], out flag);
        }

        /// <summary>
        /// Accepts JSON booleans or integer numbers. Example: true and 2 give true, 0 gives false,
        /// while 1.5, "1" and null return false.
        /// </summary>
        private static bool TryGetFlag(JsonElement element, out bool flag)
        {
            flag = false;
            switch (element.ValueKind)
            {
                case JsonValueKind.True:
                    flag = true;
                    return true;
                case JsonValueKind.False:
                    return true;
                case JsonValueKind.Number:
                    if (!element.TryGetInt32(out var value)) return false;
                    flag = value != 0;
                    return true;
                default:
                    return false;
            }
        }

        // ---- Players -----------------------------------------------------
        private void HandlePlayGroups(GoStreamMessage msg)
        {
            // Payload is [player index, name, member count, members..., name, member count,
            // members...]. Example: [0,"A",2,"x","y","B",0] yields group A with x and y, and an
            // empty group B.
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length == 0) return;

            if (arr[0].ValueKind != JsonValueKind.Number) return;
            var playerIndex = arr[0].GetInt32();

            var groups = new List<PlayerGroupItem>();
            int i = 1;

            while (i < arr.Length)
            {
                // Parsing stops at the first position where a name is expected but is not a
                // string. Groups already parsed are kept.
                if (arr[i].ValueKind != JsonValueKind.String) break;
                var name = arr[i].GetString() ?? string.Empty;
                i++;

                // A name with no count after it ends parsing, and that group is not added.
                if (i >= arr.Length || arr[i].ValueKind != JsonValueKind.Number) break;
                var memberCount = arr[i].GetInt32();
                i++;

                var group = new PlayerGroupItem { Name = name };

                // Each member slot uses up one count even when it is not a string, so non-string
                // members are skipped without shifting later groups. A truncated array ends the
                // loop early.
                for (int j = 0; j < memberCount && i < arr.Length; j++, i++)
                {
                    if (arr[i].ValueKind == JsonValueKind.String)
                    {
                        var member = arr[i].GetString() ?? string.Empty;
                        group.Members.Add(member);
                        // Each member is added to both Members and OriginalMembers.
                        group.OriginalMembers.Add(member);
                    }
                }

                groups.Add(group);
            }

            Dispatcher.UIThread.Post(() =>
            {
                // The parsed groups are handed over for this player index on a later UI pass.
                PlayerStateStore.UpdateGroups(playerIndex, groups);
            });
        }

        private void HandlePlayStatus(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            // Payload is [player index, status]. Both must be numbers.
            if (arr.Length < 2) return;

            if (arr[0].ValueKind != JsonValueKind.Number) return;
            var playerIndex = arr[0].GetInt32();

            if (arr[1].ValueKind != JsonValueKind.Number) return;
            var status = arr[1].GetInt32();

            Dispatcher.UIThread.Post(() =>
            {
                // The store is updated first, then the player window if it is open, so a window
                // opened later can still read the status from the store.
                PlayerStateStore.UpdatePlayStatus(playerIndex, status);
                _vm.GetPlayerWindow()?.UpdatePlayStatus(playerIndex, status);
            });
        }

        private void HandlePlayFileName(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            // Payload is [player index, file name]. The file name must be a string.
            if (arr.Length < 2) return;

            if (arr[0].ValueKind != JsonValueKind.Number) return;
            var playerIndex = arr[0].GetInt32();

            if (arr[1].ValueKind != JsonValueKind.String) return;
            var fileName = arr[1].GetString() ?? string.Empty;

            Dispatcher.UIThread.Post(() =>
            {
                PlayerStateStore.UpdatePlayFileName(playerIndex, fileName);
                _vm.GetPlayerWindow()?.UpdateCurrentFile(playerIndex, fileName);
            });
        }

        private void HandlePlaybackModeRange(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length == 0) return;

            // The player index is optional. When the array starts with a string, offset stays 0
            // and playerIndex stays -1, so every element is read as a mode name.
            int offset = 0;
            int playerIndex = -1;

            if (arr[0].ValueKind == JsonValueKind.Number)
            {
                playerIndex = arr[0].GetInt32();
                offset = 1;
            }

            var modes = new List<string>();

            for (int i = offset; i < arr.Length; i++)
            {
                if (arr[i].ValueKind == JsonValueKind.String)
                {
                    var item = arr[i].GetString();
                    // Null and empty names are skipped.
                    if (!string.IsNullOrEmpty(item)) modes.Add(item);
                }
            }

            // A list with no usable mode names changes nothing.
            if (modes.Count == 0) return;

            Dispatcher.UIThread.Post(() =>
            {
                var playerWindow = _vm.GetPlayerWindow();
                // Unlike the other player handlers, the mode range is not kept in
                // PlayerStateStore, so it is dropped when the player window is not open.
                if (playerWindow == null) return;

                if (playerIndex >= 0)
                    playerWindow.UpdatePlaybackModeRange(playerIndex, modes);
                else
                {
                    playerWindow.UpdatePlaybackModeRange(0, modes);
                    playerWindow.UpdatePlaybackModeRange(1, modes);
                }
            });
        }

        private void HandlePlaybackMode(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;

            if (arr[0].ValueKind != JsonValueKind.Number) return;
            var playerIndex = arr[0].GetInt32();

            if (arr[1].ValueKind != JsonValueKind.String) return;
            // A JSON null string becomes an empty mode name.
            var mode = arr[1].GetString() ?? string.Empty;

            Dispatcher.UIThread.Post(() =>
            {
                PlayerStateStore.UpdatePlaybackMode(playerIndex, mode);
                _vm.GetPlayerWindow()?.UpdatePlaybackMode(playerIndex, mode);
            });
        }

        private void HandlePlaybackCutLogic(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;

            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;

            if (arr[0].ValueKind != JsonValueKind.Number) return;
            var playerIndex = arr[0].GetInt32();

            if (arr[1].ValueKind != JsonValueKind.String) return;
            // A JSON null string becomes an empty cut-logic value.
            var cutLogic = arr[1].GetString() ?? string.Empty;

            Dispatcher.UIThread.Post(() =>
            {
                PlayerStateStore.UpdatePlaybackCutLogic(playerIndex, cutLogic);
                _vm.GetPlayerWindow()?.UpdatePlaybackCutLogic(playerIndex, cutLogic);
            });
        }

        private void HandlePlayRepeat(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;

            var arr = msg.Value.EnumerateArray().ToArray();
            if (arr.Length < 2) return;

            if (arr[0].ValueKind != JsonValueKind.Number) return;
            var playerIndex = arr[0].GetInt32();

            if (arr[1].ValueKind != JsonValueKind.Number) return;
            var repeatState = arr[1].GetInt32();
            // Only a repeat state of exactly 1 becomes "On"; 0, 2 and any other number become
            // "Off".
            var repeat = repeatState == 1 ? "On" : "Off";

            Dispatcher.UIThread.Post(() =>
            {
                PlayerStateStore.UpdatePlaybackCutLogic(playerIndex, repeat);
                _vm.GetPlayerWindow()?.UpdatePlaybackCutLogic(playerIndex, repeat);
            });
        }

        private void HandlePlayProgress(GoStreamMessage msg)
        {
            if (msg.Value.ValueKind != JsonValueKind.Array) return;
            var arr = msg.Value.EnumerateArray().ToArray();
            // Payload is [player index, elapsed seconds, remaining seconds]. All three must be
            // numbers.
            if (arr.Length < 3) return;

            if (arr[0].ValueKind != JsonValueKind.Number) return;
            var playerIndex = arr[0].GetInt32();

            if (arr[1].ValueKind != JsonValueKind.Number) return;
            var currentSeconds = arr[1].GetInt32();

            if (arr[2].ValueKind != JsonValueKind.Number) return;
            var remainingSeconds = arr[2].GetInt32();

            Dispatcher.UIThread.Post(() =>
            {
                // Progress goes to the store first, then to the player window if it is open.
                PlayerStateStore.UpdatePlayProgress(playerIndex, currentSeconds, remainingSeconds);
                _vm.GetPlayerWindow()?.UpdatePlayProgress(playerIndex, currentSeconds, remainingSeconds);
            });
        }
    }
}
