/*
 * Keeps a numbered list of four-window picture layouts for the device and sends one to it, either
 * all at once (ApplyAsync) or as a timed transition (AnimateToAsync). A transition first asks the
 * device for its current state, reads the snapshot, sends the values that can't be interpolated,
 * and then repeatedly sends eased numeric values until the target is reached. Every device state
 * change and every finished send schedules a debounced check that records which list entry, if
 * any, matches the live geometry, and the result is reported through events. The list is rebuilt
 * from an exported list file or from a session file written on shutdown. Initialize must run
 * first, because without a command bridge and a connected view model nothing is sent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValsaRo.Licensing;

namespace PelbeVel
{
    /// <summary>
    /// Manages the MultiSource animation presets: a numbered list of presets,
    /// each holding a complete MultiSource configuration, loadable and
    /// storable as one JSON file per preset plus a list file.
    /// Numeric values are interpolated with an ease-in-out curve, the other
    /// values are set discretely.
    /// </summary>
    public static class MultiSourceAnimationService
    {
        /// <summary>
        /// Read at each access, so the limit of 3 without activation or 99 with it is applied
        /// whenever LoadListFromFile runs, and entries past it are dropped.
        /// </summary>
        public static int MaxPresets => VuLicense.IsActivated ? LicensedPresetLimit : FreePresetLimit;
        public const int FreePresetLimit = 3;
        public const int LicensedPresetLimit = 99;
        /// <summary>
        /// Preset numbers used across this class are 1-based positions in this list, so removing or
        /// reordering items renumbers every entry after them.
        /// </summary>
        public static List<AnimationPresetItem> Presets { get; } = new List<AnimationPresetItem>();
        public static event Action<string>? StatusChanged;
        public static event Action? PresetsChanged;
        public static event Action? ActivePresetChanged;

        /// <summary>
        /// Set only by RecomputeActivePreset: 0 means no entry matches, otherwise the 1-based
        /// number of the first matching entry.
        /// </summary>
        public static int ActivePresetNumber { get; private set; }

        public static event Action? AnimatingPresetChanged;
        public static int AnimatingPresetNumber { get; private set; }
        /// <summary>
        /// Raises AnimatingPresetChanged only when the number actually changes, and exceptions
        /// thrown by handlers are swallowed so they cannot interrupt an animation.
        /// </summary>
        private static void SetAnimatingPreset(int number)
        {
            if (AnimatingPresetNumber == number) return;
            AnimatingPresetNumber = number;
            try { AnimatingPresetChanged?.Invoke(); } catch { }
        }
        /// <summary>
        /// Matches by reference rather than by value, so an item holding the same values as a list
        /// entry but not in the list gives 0; a hit gives its 1-based position, for example the
        /// third entry gives 3.
        /// </summary>
        private static int IndexOfPreset(AnimationPresetItem item)
        {
            try
            {
                var list = Presets.ToArray();
                for (int i = 0; i < list.Length; i++)
                    if (ReferenceEquals(list[i], item)) return i + 1;
            }
            catch { }
            return 0;
        }

        // Re-evaluate which preset (if any) the server's current state matches
        // shortly after a change. The debounce lets a full animation settle
        // before the comparison; it is redone on every new change.
        private static CancellationTokenSource? _activeCheckCts;
        /// <summary>
        /// The value used for the debounce: changes at 0, 100 and 200 ms cancel each other's waits
        /// and produce a single check at about 450 ms.
        /// </summary>
        private const int ActiveCheckDelayMs = 250;

        /// <summary>
        /// Each call cancels the pending wait and starts a new one, so only the last call in a
        /// burst reaches RecomputeActivePreset, and that runs on a thread-pool thread.
        /// </summary>
        public static void ScheduleActivePresetCheck()
        {
            _activeCheckCts?.Cancel();
            var cts = new CancellationTokenSource();
            _activeCheckCts = cts;
            _ = Task.Run(async () =>
            {
                try { await Task.Delay(ActiveCheckDelayMs, cts.Token); }
                catch (OperationCanceledException) { return; }
                RecomputeActivePreset();
            });
        }

        /// <summary>
        /// Works on a copy of the list and gives up silently if copying throws; ActivePresetChanged
        /// fires only when the computed number differs from the stored one.
        /// </summary>
        private static void RecomputeActivePreset()
        {
            AnimationPresetItem[] items;
            try { items = Presets.ToArray(); } catch { return; }
            if (items.Length == 0)
            {
                if (ActivePresetNumber != 0)
                {
                    ActivePresetNumber = 0;
                    try { ActivePresetChanged?.Invoke(); } catch { }
                }
                return;
            }
            // The snapshot is compared as it is at this moment; nothing is requested from the
            // device here.
            var live = MultiSourceStateMonitor.GetSnapshot();
            int matched = 0;
            // First match wins, so when two entries have identical geometry the lower number is
            // reported as active.
            for (int i = 0; i < items.Length; i++)
            {
                if (MatchesLiveGeometry(items[i].Preset, live))
                {
                    matched = i + 1;
                    break;
                }
            }
            if (matched == ActivePresetNumber) return;
            ActivePresetNumber = matched;
            try { ActivePresetChanged?.Invoke(); } catch { }
        }

        // Compares the enabled state of every window and, for enabled
        // windows, positions, scales, crops, corner radii and border values.
        // Source and fill values are not compared.
        private static bool MatchesLiveGeometry(MultiSourcePreset preset, MultiSourcePreset live)
        {
            // Missing window arrays or different window counts never match, so a snapshot without
            // windows leaves no entry active.
            if (preset.Windows == null || live.Windows == null) return false;
            if (preset.Windows.Length != live.Windows.Length) return false;
            for (int i = 0; i < preset.Windows.Length; i++)
            {
                var p = preset.Windows[i];
                var l = live.Windows[i];
                if (p == null || l == null) return false;
                if (p.IsEnabled != l.IsEnabled) return false;
                // A window disabled on both sides matches whatever its stored geometry, so presets
                // that differ only in hidden windows all match the same live state.
                if (!l.IsEnabled) continue;
                // Position, scale and crop are compared with a tolerance, while corner radius and
                // border values must be exactly equal.
                if (!Near(p.PositionX, l.PositionX)) return false;
                if (!Near(p.PositionY, l.PositionY)) return false;
                if (!Near(p.Scale, l.Scale)) return false;
                if (!Near(p.CropLeft, l.CropLeft)) return false;
                if (!Near(p.CropRight, l.CropRight)) return false;
                if (!Near(p.CropTop, l.CropTop)) return false;
                if (!Near(p.CropBottom, l.CropBottom)) return false;
                if (p.CornerRadius != l.CornerRadius) return false;
                if (p.BorderWidth != l.BorderWidth) return false;
                if (p.BorderHue != l.BorderHue) return false;
                if (p.BorderSaturation != l.BorderSaturation) return false;
                if (p.BorderBrightness != l.BorderBrightness) return false;
            }
            return true;
        }
        /// <summary>
        /// Strict comparison: a difference of 0.004 counts as equal, 0.005 does not.
        /// </summary>
        private static bool Near(double a, double b) => Math.Abs(a - b) < 0.005;

        /// <summary>
        /// When set, the video sources of the windows, the fill source and the
        /// placement are sent along with a preset.
        /// </summary>
        public static bool IncludeSourceValues { get; set; } = false;

        /// <summary>
        /// Set by MarkDirty and RefreshAsync, cleared only by MarkSaved and LoadListFromFile;
        /// SaveLastList leaves it unchanged.
        /// </summary>
        public static bool IsDirty { get; private set; }

        public static void MarkDirty()
        {
            IsDirty = true;
        }

        /// <summary>
        /// Appends an entry unless the list already holds MaxPresets entries, so without
        /// activation a fourth entry is refused and only a status is reported.
        /// </summary>
        public static bool AddPreset(AnimationPresetItem item)
        {
            if (Presets.Count >= MaxPresets)
            {
                SetStatus(VuLicense.IsActivated
                    ? $"The list is full ({MaxPresets} presets)."
                    : $"Without activation the list holds {FreePresetLimit} presets.");
                return false;
            }
            Presets.Add(item);
            MarkDirty();
            NotifyListChanged();
            return true;
        }

        /// <summary>
        /// Because a change to the list can shift which number matches, the active preset is
        /// checked again after listeners are told.
        /// </summary>
        public static void NotifyListChanged()
        {
            PresetsChanged?.Invoke();
            ScheduleActivePresetCheck();
        }

        /// <summary>
        /// Removing the handler before adding it keeps exactly one subscription when Initialize is
        /// called more than once.
        /// </summary>
        public static void Initialize(GoStreamCommandBridge bridge, MainViewModel viewModel)
        {
            _bridge = bridge;
            _viewModel = viewModel;
            // Every state change triggers a new check of the active preset.
            MultiSourceStateMonitor.StateChanged -= ScheduleActivePresetCheck;
            MultiSourceStateMonitor.StateChanged += ScheduleActivePresetCheck;
        }

        // Session file that remembers the list across application restarts.
        private const string LastListFileName = "last.vumsanimlist";

        /// <summary>
        /// Resolved on each access from AppPaths.DataDirectory, so the session file follows that
        /// directory if it changes.
        /// </summary>
        private static string LastListPath => Path.Combine(AppPaths.DataDirectory, LastListFileName);

        /// <summary>
        /// Restores the list used last time. The session file wins; the path
        /// of the last imported list is only a fallback.
        /// </summary>
        public static void LoadSavedList()
        {
            // The session file is loaded with rememberPath false so that
            // MainWindow.AnimationListPath keeps pointing at the last imported list and not at the
            // session file.
            if (File.Exists(LastListPath))
            {
                LoadListFromFile(LastListPath, rememberPath: false);
                return;
            }
            if (!string.IsNullOrEmpty(MainWindow.AnimationListPath) && File.Exists(MainWindow.AnimationListPath))
            {
                LoadListFromFile(MainWindow.AnimationListPath, rememberPath: true);
            }
        }

        /// <summary>
        /// Stored in the session file so that the next start finds the list
        /// again. A failure here must never keep the application from
        /// closing.
        /// </summary>
        public static void SaveLastList()
        {
            try
            {
                // The whole list is written with each preset embedded, so a restart can restore
                // entries whose linked preset files were moved or deleted, through the embedded
                // fallback in LoadListFromFile.
                var json = JsonSerializer.Serialize(BuildList(), AppJsonContext.Default.AnimationPresetList);
                File.WriteAllText(LastListPath, json);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Wraps the presets of the current list for export.
        /// </summary>
        public static AnimationPresetList BuildList()
            => new AnimationPresetList
            {
                Version = "1.0",
                Presets = Presets.Select(p => new AnimationPresetEntry
                {
                    FilePath = p.FilePath,
                    Preset = p.Preset
                }).ToArray()
            };

        /// <summary>
        /// Only clears the flag; it writes nothing, so callers call it after their own save
        /// succeeded.
        /// </summary>
        public static void MarkSaved()
        {
            IsDirty = false;
        }

        private static void SetStatus(string text) => StatusChanged?.Invoke(text);

        /// <summary>
        /// False when Initialize never ran or the view model reports no connection; every public
        /// send method checks this first and sets a status instead of sending.
        /// </summary>
        private static bool CanSend => _bridge != null && (_viewModel?.IsConnected ?? false);

        private static GoStreamCommandBridge? _bridge;
        private static MainViewModel? _viewModel;

        /// <summary>
        /// Owned by AnimateToAsync; replacing or cancelling it is how a running transition is
        /// stopped.
        /// </summary>
        private static CancellationTokenSource? _animationCts;

        /// <summary>
        /// Cancels a running transition animation, for example when the live values are changed directly.
        /// </summary>
        public static void CancelAnimation()
        {
            // The running loop notices the cancellation at its next ThrowIfCancellationRequested
            // or Task.Delay, so at most one frame of sends can still go out after this call.
            _animationCts?.Cancel();
            _animationCts?.Dispose();
            _animationCts = null;
        }

        /// <summary>
        /// The delay follows each frame's sends, so the real frame interval is 40 ms plus the time
        /// taken to send all tracks.
        /// </summary>
        private const int FrameDelayMs = 40;  // ~25 fps
        /// <summary>
        /// No reply is awaited; the snapshot is read after this fixed wait with whatever state has
        /// arrived by then.
        /// </summary>
        private const int StateQueryWaitMs = 400;

        /// <summary>
        /// Registers the callable command "vuMultiSourceAnimation" (value: preset number 1..n) so that animation
        /// presets can also be recorded in MIDI mappings and in the MIDI Map.
        /// </summary>
        public static void RegisterMidiCommand()
        {
            // Assignment replaces any delegate set earlier on LocalCommand, so this handler is the
            // only local command receiver afterwards.
            MidiMappingRouter.LocalCommand = (interfaceId, rawValues) =>
            {
                if (interfaceId != "vuMultiSourceAnimation") return;
                // Only the first raw value is used; a non-numeric value such as "abc" is ignored,
                // while "2" selects the second entry.
                if (rawValues.Count == 0 || !int.TryParse(rawValues[0], out var number)) return;
                // Not awaited, so the handler returns at once and any exception stays inside
                // AnimateToAsync's own handling.
                _ = AnimateToNumberAsync(number);
            };
        }

        /// <summary>
        /// Animates to the preset with the given preset number (1-based, value range 1..n).
        /// Numbers outside the range are ignored.
        /// </summary>
        public static async Task AnimateToNumberAsync(int presetNumber)
        {
            // Converts the 1-based number to a list index: 1 gives index 0, and 0 gives -1, which
            // the next check rejects.
            int index = presetNumber - 1;
            if (index < 0 || index >= Presets.Count) return;
            await AnimateToAsync(Presets[index]);
        }

        /// <summary>
        /// Animates all values of the MultiSource function from the current live values to the target preset.
        /// Numeric values are interpolated step by step (ease-in-out), discrete values are set once at the start.
        /// </summary>
        public static async Task AnimateToAsync(AnimationPresetItem item)
        {
            if (!CanSend) { SetStatus("Not connected to a GoStream device."); return; }

            // A new transition first stops any running one, so the most recent request always
            // wins.
            CancelAnimation();
            _animationCts = new CancellationTokenSource();
            var ct = _animationCts.Token;
            // Set before the first await so the UI can mark the target entry while the state query
            // is still running.
            SetAnimatingPreset(IndexOfPreset(item));

            try
            {
                // 1. Obtain the current device state (query the MultiSource function).
                await _bridge!.RequestMultiSourceStateAsync();
                // Uses the animation's token, so a second request within these 400 ms cancels this
                // transition before anything is sent.
                await Task.Delay(StateQueryWaitMs, ct);

                var start = MultiSourceStateMonitor.GetSnapshot();
                var target = item.Preset;
                // This return still runs the finally block, so the animating mark is cleared and a
                // match check is scheduled.
                if (start.Windows == null || target.Windows == null) return;

                // 2. Discrete values (toggles, source selection) are set once.
                await SendDiscreteValuesAsync(target, start);

                // 3. Build the animation tracks (only values that differ).
                var tracks = BuildTracks(start, target);
                // When every numeric value already matches within 0.005, only the discrete values
                // were sent and no timed loop runs.
                if (tracks.Count == 0)
                {
                    SetStatus(item.DisplayName + " applied (nothing to animate).");
                    return;
                }

                // The configured duration is clamped, so 5000 becomes 3000 and 50 becomes 100.
                int durationMs = Math.Clamp(MainWindow.AnimationDuration, 100, 3000);
                SetStatus($"Animating to {item.DisplayName} ({durationMs} ms, {tracks.Count} values)...");

                // Progress is taken from elapsed time rather than frame count, so slow sends
                // shorten the number of frames instead of stretching the duration.
                var sw = Stopwatch.StartNew();
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    double t = Math.Clamp(sw.Elapsed.TotalMilliseconds / durationMs, 0.0, 1.0);
                    // Eased progress for a linear t of 0.25 is 0.0625, for 0.5 it is 0.5, and for
                    // 0.75 it is 0.9375, so motion starts and ends slowly.
                    double eased = EaseInOutCubic(t);

                    foreach (var track in tracks)
                    {
                        double value = Lerp(track.From, track.To, eased);
                        // Integer tracks are rounded before sending; Math.Round rounds midpoints
                        // to even, so 2.5 becomes 2 and 3.5 becomes 4.
                        if (track.IsInteger)
                        {
                            await _bridge.SendMultiSourceWindowValueAsync(track.Id, track.WindowIndex,
                                ((int)Math.Round(value)).ToString());
                        }
                        else
                        {
                            await _bridge.SendMultiSourceWindowValueAsync(track.Id, track.WindowIndex, value);
                        }
                    }

                    // The loop always runs one frame with t exactly 1, so every track ends on its
                    // exact target value before stopping.
                    if (t >= 1.0) break;
                    // Cancellation during this wait ends the loop without the "reached" status.
                    await Task.Delay(FrameDelayMs, ct);
                }

                SetStatus(item.DisplayName + " reached.");
            }
            catch (OperationCanceledException) { /* overridden by a new animation or change, status remains unchanged */ }
            catch (Exception ex) { SetStatus("Animation error: " + ex.Message); }
            finally
            {
                // When cancelled, the animating number is left as it is, because a replacing
                // animation has already set its own number.
                if (!ct.IsCancellationRequested) SetAnimatingPreset(0);
                ScheduleActivePresetCheck();
            }
        }

        /// <summary>
        /// Applies a preset without animation: discrete values first, then all numeric values (positions, sizes, crop, corner roundness).
        /// </summary>
        public static async Task ApplyAsync(AnimationPresetItem item)
        {
            // Unlike AnimateToAsync, this neither reads the device state nor marks an animating
            // preset.
            if (!CanSend) { SetStatus("Not connected to a GoStream device."); return; }

            CancelAnimation();
            // With no start state, every discrete value is sent, not only the ones that differ.
            await SendDiscreteValuesAsync(item.Preset, null);
            // Sends every numeric value of all four windows, whether or not it already matches the
            // device.
            await SendAnimatedValuesAsync(item.Preset);
            SetStatus(item.DisplayName + " applied.");
            // Scheduled after sending so the active mark follows the state the device reports
            // back.
            ScheduleActivePresetCheck();
        }

        /// <summary>
        /// Reads the current MultiSource state from the device and overwrites the stored preset (including JSON file).
        /// </summary>
        public static async Task RefreshAsync(AnimationPresetItem item)
        {
            if (!CanSend) { SetStatus("Not connected to a GoStream device."); return; }

            SetStatus("Reading the current MultiSource state...");
            // Same fixed-wait pattern as AnimateToAsync, but with no token, so this refresh cannot
            // be cancelled.
            await _bridge!.RequestMultiSourceStateAsync();
            await Task.Delay(StateQueryWaitMs);
            // Replaces the item's preset object rather than copying values into it, so anyone
            // still holding the old object keeps the old values.
            item.Preset = MultiSourceStateMonitor.GetSnapshot();
            // The list counts as changed even when the preset file is written below, because only
            // the single preset file is saved here, not the list.
            MarkDirty();

            // Items without a linked file stay updated in memory only.
            if (!string.IsNullOrEmpty(item.FilePath))
            {
                try
                {
                    var json = JsonSerializer.Serialize(item.Preset, AppJsonContext.Default.MultiSourcePreset);
                    File.WriteAllText(item.FilePath, json);
                    SetStatus(item.DisplayName + " updated from the device and saved.");
                }
                catch (Exception ex)
                {
                    SetStatus("Saved in memory, but the file could not be written: " + ex.Message);
                }
            }
            else
            {
                SetStatus(item.DisplayName + " updated from the device.");
            }
        }

        /// <summary>
        /// Loads a preset file; returns null unless it holds exactly four windows.
        /// </summary>
        public static MultiSourcePreset? LoadPresetFile(string path)
        {
            try
            {
                // Any failure, including a missing file or invalid JSON, ends in the catch and
                // returns null.
                var json = File.ReadAllText(path);
                var p = JsonSerializer.Deserialize(json, AppJsonContext.Default.MultiSourcePreset);
                // A file with three windows, or one whose windows are absent, returns null just
                // like an unreadable one.
                if (p?.Windows == null || p.Windows.Length != 4)
                    return null;
                return p;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Loads an exported list. A linked preset file that still exists and
        /// loads is preferred; otherwise the copy embedded in the list is used.
        /// </summary>
        public static void LoadListFromFile(string path, bool rememberPath = true)
        {
            try
            {
                var json = File.ReadAllText(path);
                var list = JsonSerializer.Deserialize(json, AppJsonContext.Default.AnimationPresetList);
                // An invalid file is rejected before Clear, so the current list stays as it was.
                if (list?.Presets == null)
                {
                    SetStatus("Invalid animation list file.");
                    return;
                }

                Presets.Clear();
                int fromFiles = 0;
                int fromEmbedded = 0;
                foreach (var entry in list.Presets)
                {
                    // Entries past the limit are skipped, so with the free limit a ten-entry list
                    // loads only its first three usable entries.
                    if (Presets.Count >= MaxPresets) break;
                    MultiSourcePreset? preset = null;
                    // The linked file takes precedence and is counted only if it loads with four
                    // windows; a broken linked file falls through to the embedded copy.
                    if (!string.IsNullOrEmpty(entry.FilePath) && File.Exists(entry.FilePath))
                    {
                        preset = LoadPresetFile(entry.FilePath);
                        if (preset != null) fromFiles++;
                    }
                    // The embedded copy is used only when it holds exactly four windows, the same
                    // rule LoadPresetFile applies.
                    if (preset == null && entry.Preset?.Windows?.Length == 4)
                    {
                        preset = entry.Preset;
                        fromEmbedded++;
                    }
                    // Entries with neither a usable file nor a usable copy are dropped, so later
                    // entries move up: if entry 2 fails, entry 3 becomes preset 2.
                    if (preset != null)
                        Presets.Add(new AnimationPresetItem { FilePath = entry.FilePath, Preset = preset });
                }

                // Recorded only after a successful parse, so LoadSavedList can fall back to this
                // path on the next start.
                if (rememberPath) MainWindow.AnimationListPath = path;
                // A freshly loaded list counts as saved, even if some entries came from embedded
                // copies.
                IsDirty = false;
                PresetsChanged?.Invoke();
                SetStatus($"{Presets.Count} preset(s) imported ({fromFiles} from file, {fromEmbedded} from the embedded copy).");
            }
            catch (Exception ex)
            {
                SetStatus("Import error: " + ex.Message);
            }
        }

        // --- Local helper methods ---
        private static double EaseInOutCubic(double t) =>
            t < 0.5 ? 4.0 * t * t * t : 1.0 - Math.Pow(-2.0 * t + 2.0, 3.0) / 2.0;

        /// <summary>
        /// With progress 0.0625 from 100 to 200 this gives 106.25; progress 0 returns the start
        /// value and 1 returns the target.
        /// </summary>
        private static double Lerp(double from, double to, double progress) =>
            from + (to - from) * progress;

        /// <summary>
        /// One numeric value of one window to be interpolated: Id is the command sent, WindowIndex
        /// the 0-based window, and IsInteger means the value is rounded and sent as text.
        /// </summary>
        private sealed class AnimationTrack
        {
            public string Id { get; init; } = string.Empty;
            public int WindowIndex { get; init; }
            public double From { get; init; }
            public double To { get; init; }
            public bool IsInteger { get; init; }
        }

        // Builds the list of numeric tracks (only values that differ).
        private static List<AnimationTrack> BuildTracks(MultiSourcePreset start, MultiSourcePreset target)
        {
            // Reads windows 0 to 3 directly, so both start and target need four windows; stored
            // presets are held to exactly four when they are loaded.
            var tracks = new List<AnimationTrack>();
            for (int i = 0; i < 4; i++)
            {
                var s = start.Windows[i];
                var t = target.Windows[i];

                void addIfChanged(string id, double from, double to, bool isInteger)
                {
                    // Values within 0.005 of the target get no track, using the same tolerance as
                    // Near.
                    if (Math.Abs(from - to) < 0.005) return;
                    tracks.Add(new AnimationTrack { Id = id, WindowIndex = i, From = from, To = to, IsInteger = isInteger });
                }

                // A window is animated when it is enabled at the start or at
                // the end of the transition.
                if (s.IsEnabled || t.IsEnabled)
                {
                    // Windows disabled at both start and end get no tracks at all, even if their
                    // stored geometry differs.
                    addIfChanged("multiSourceWindowXPosition", s.PositionX, t.PositionX, false);
                    addIfChanged("multiSourceWindowYPosition", s.PositionY, t.PositionY, false);
                    addIfChanged("multiSourceWindowSize", s.Scale, t.Scale, false);
                    addIfChanged("multiSourceWindowCropLeft", s.CropLeft, t.CropLeft, false);
                    addIfChanged("multiSourceWindowCropRight", s.CropRight, t.CropRight, false);
                    addIfChanged("multiSourceWindowCropTop", s.CropTop, t.CropTop, false);
                    addIfChanged("multiSourceWindowCropBottom", s.CropBottom, t.CropBottom, false);
                    // Only corner radius is an integer track; border values are handled as
                    // discrete values.
                    addIfChanged("multiSourceWindowCornerRadius", s.CornerRadius, t.CornerRadius, true);
                }
            }
            return tracks;
        }

        // Sends all non-interpolatable values (on/off, source selection, border, fill source, placement) once as their target value.
        private static async Task SendDiscreteValuesAsync(MultiSourcePreset target, MultiSourcePreset? start)
        {
            // A null start means no device state is known, and every value is then sent
            // unconditionally.
            if (_bridge == null || target.Windows == null) return;
            for (int i = 0; i < 4; i++)
            {
                var t = target.Windows[i];
                var s = start?.Windows?[i];

                // Enable state is sent before border values, so a window switched on already has
                // its new border, and a window switched off disappears at once while its geometry
                // is still interpolated.
                if (s == null || s.IsEnabled != t.IsEnabled)
                    await _bridge.SendMultiSourceWindowValueAsync("multiSourceWindowEnable", i, t.IsEnabled ? "1" : "0");

                // The per-window source is sent only when IncludeSourceValues is set; it is
                // compared by display name, and that name is converted to a source ID before
                // sending.
                if (IncludeSourceValues && (s == null || !string.Equals(s.VideoSource, t.VideoSource, StringComparison.Ordinal)))
                {
                    int sourceId = MultiSourceViewModel.GetSourceIdFromDisplayName(t.VideoSource);
                    await _bridge.SendMultiSourceWindowValueAsync("multiSourceWindowSource", i, sourceId.ToString());
                }

                // Border values are compared exactly and sent as text in one step; they are never
                // interpolated.
                if (s == null || s.BorderWidth != t.BorderWidth)
                    await _bridge.SendMultiSourceWindowValueAsync("multiSourceWindowBorderWidth", i, t.BorderWidth.ToString());

                if (s == null || s.BorderHue != t.BorderHue)
                    await _bridge.SendMultiSourceWindowValueAsync("multiSourceWindowBorderHue", i, t.BorderHue.ToString());

                if (s == null || s.BorderSaturation != t.BorderSaturation)
                    await _bridge.SendMultiSourceWindowValueAsync("multiSourceWindowBorderSaturation", i, t.BorderSaturation.ToString());

                if (s == null || s.BorderBrightness != t.BorderBrightness)
                    await _bridge.SendMultiSourceWindowValueAsync("multiSourceWindowBorderBrightness", i, t.BorderBrightness.ToString());
            }

            // This return skips only placement and fill source; window enable and border values
            // were already sent above in any case.
            if (!IncludeSourceValues) return;

            // An empty target placement or fill source is never sent, so presets stored without
            // them leave the device's setting untouched.
            if (!string.IsNullOrEmpty(target.PlaceIn) && (start == null || !string.Equals(start.PlaceIn, target.PlaceIn, StringComparison.Ordinal)))
                await _bridge.SendMultiSourcePlaceInAsync(target.PlaceIn);

            if (!string.IsNullOrEmpty(target.FillSource) && (start == null || !string.Equals(start.FillSource, target.FillSource, StringComparison.Ordinal)))
                await _bridge.SendMultiSourceFillSourceAsync(MultiSourceViewModel.GetSourceIdFromDisplayName(target.FillSource));
        }

        // Sends all numeric values of the preset directly at the target value (no interpolation).
        private static async Task SendAnimatedValuesAsync(MultiSourcePreset target)
        {
            // Unlike SendDiscreteValuesAsync, this sends every value without comparing against the
            // current state.
            if (_bridge == null || target.Windows == null) return;
            for (int i = 0; i < 4; i++)
            {
                var t = target.Windows[i];
                // Numeric values are passed as double, as in the animation loop, while corner
                // radius is sent as text to match its integer track.
                await _bridge.SendMultiSourceWindowValueAsync("multiSourceWindowXPosition", i, t.PositionX);
                await _bridge.SendMultiSourceWindowValueAsync("multiSourceWindowYPosition", i, t.PositionY);
                await _bridge.SendMultiSourceWindowValueAsync("multiSourceWindowSize", i, t.Scale);
                await _bridge.SendMultiSourceWindowValueAsync("multiSourceWindowCropLeft", i, t.CropLeft);
                await _bridge.SendMultiSourceWindowValueAsync("multiSourceWindowCropRight", i, t.CropRight);
                await _bridge.SendMultiSourceWindowValueAsync("multiSourceWindowCropTop", i, t.CropTop);
                await _bridge.SendMultiSourceWindowValueAsync("multiSourceWindowCropBottom", i, t.CropBottom);
                await _bridge.SendMultiSourceWindowValueAsync("multiSourceWindowCornerRadius", i, t.CornerRadius.ToString());
            }
        }
    }

    /// <summary>
    /// One position of the preset list.
    /// </summary>
    public class AnimationPresetItem
    {
        /// <summary>
        /// Null for entries created without a file; such entries are shown as "preset" and
        /// RefreshAsync keeps their changes only in memory.
        /// </summary>
        public string? FilePath { get; set; }
        /// <summary>
        /// Preset files are held to exactly four windows; a new item's default preset is not.
        /// </summary>
        public MultiSourcePreset Preset { get; set; } = new MultiSourcePreset();

        /// <summary>
        /// Takes the file name without folder and extension, so a file named Wide.json is shown as
        /// Wide.
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(FilePath) ? "preset" : Path.GetFileNameWithoutExtension(FilePath);

        // Card visuals kept by the preset window: the card itself, its
        // preview canvas and the two marker bars.
        public Avalonia.Controls.Border? Card { get; set; }
        /// <summary>
        /// These controls are held on the item and are not serialised, because BuildList exports
        /// only FilePath and Preset.
        /// </summary>
        public Avalonia.Controls.Canvas? PreviewCanvas { get; set; }
        public Avalonia.Controls.Border? MarkerLeft { get; set; }
        public Avalonia.Controls.Border? MarkerRight { get; set; }
    }

    /// <summary>
    /// JSON file holding a list of animation presets, each with its link to its own preset file.
    /// </summary>
    public class AnimationPresetList
    {
        /// <summary>
        /// Written as "1.0" by BuildList; LoadListFromFile does not read it.
        /// </summary>
        public string Version { get; set; } = "1.0";
        /// <summary>
        /// Null makes the whole file invalid on import; an empty array clears the current list and
        /// imports nothing.
        /// </summary>
        public AnimationPresetEntry[]? Presets { get; set; }
    }

    /// <summary>
    /// An entry in an animation preset list: link to the file plus embedded preset copy.
    /// </summary>
    public class AnimationPresetEntry
    {
        /// <summary>
        /// Either field may be missing: the linked file is tried first, and the embedded preset is
        /// the fallback when the file is absent or unusable.
        /// </summary>
        public string? FilePath { get; set; }
        public MultiSourcePreset? Preset { get; set; }
    }
}
