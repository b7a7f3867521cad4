/*
 * Holds rules that start a list of steps when something happens, keeps them saved, and runs them.
 * TriggerDef stores one rule: its kind, the settings for each kind, the steps, and labels built
 * from those fields. TriggerStore keeps the shared observable list under a lock. Every change
 * saves the list to a JSON file, re-sorts it when alphabetical order is on, and raises Changed; it
 * also reads and writes preset files. TriggerEngine listens for switcher value changes, connection
 * changes and a half-second timer. It picks matching rules from a Snapshot of the store and sends
 * each to Fire, which checks the flags, the rate limit and whether the rule is already running
 * before starting its steps in the background. Initialize must run once before anything fires
 * automatically.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeVel;

/// <summary>One trigger. An event arriving fires it; its steps run in order.</summary>
public sealed class TriggerDef : INotifyPropertyChanged
{
    /// <summary>
    /// A GUID with no hyphens. The engine keys its running state by this Id, so two rules with the
    /// same Id would share their busy flag and rate limit. Duplicate gets a new Id from this
    /// initializer.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    private string _name = "New trigger";
    /// <summary>
    /// The setter raises PropertyChanged only for Name. WhenLabel and StepsLabel are refreshed only
    /// through NotifyChanged.
    /// </summary>
    public string Name
    {
        get => _name;
        set { if (_name == value) return; _name = value; Notify(); }
    }

    private bool _enabled = true;
    public bool Enabled
    {
        get => _enabled;
        set { if (_enabled == value) return; _enabled = value; Notify(); }
    }

    /// <summary>
    /// Kind decides which group of fields below the engine and the labels read. The other groups
    /// are still saved but are ignored.
    /// </summary>
    public TriggerKind Kind { get; set; } = TriggerKind.GoStreamValue;

    // --- GoStream value trigger
    public string InterfaceId   { get; set; } = "";
    /// <summary>
    /// DisplayName and ContextLabel are used only for display. Matching uses InterfaceId, Values
    /// and TargetIndex.
    /// </summary>
    public string DisplayName   { get; set; } = "";
    public string ContextLabel  { get; set; } = "";
    /// <summary>
    /// Together with InterfaceId and TargetIndex, this builds the key that OnGoStreamValueChanged
    /// compares with each incoming event.
    /// </summary>
    public List<double> Values  { get; set; } = new();
    public int TargetIndex      { get; set; }
    public TriggerValueMatch Match { get; set; } = TriggerValueMatch.ChangesTo;
    /// <summary>
    /// FromRaw is read only by the default from→to match. ToRaw is read by ChangesTo, IsNoLonger
    /// and that default.
    /// </summary>
    public string FromRaw       { get; set; } = "";
    public string ToRaw         { get; set; } = "";

    // --- time trigger
    public TriggerTimeMode TimeMode { get; set; } = TriggerTimeMode.At;
    /// <summary>
    /// CheckAt reads this with the exact pattern hh:mm:ss. Any other text means the rule never
    /// fires.
    /// </summary>
    public string AtTime       { get; set; } = "12:00:00"; // hh:mm:ss daily
    /// <summary>
    /// CheckEvery treats values below 1 as 1.
    /// </summary>
    public int    EverySeconds { get; set; } = 600;
    /// <summary>
    /// The window applies only in "every" mode: CheckEvery checks it and TimeLabel adds it. "At"
    /// mode ignores it.
    /// </summary>
    public string ActiveFrom   { get; set; } = "";         // hh:mm, empty = any time
    public string ActiveTo     { get; set; } = "";

    // --- application trigger
    public TriggerAppEvent AppEvent { get; set; } = TriggerAppEvent.GoStreamConnected;

    /// <summary>Do not fire again within this many milliseconds. Also the bounce guard.</summary>
    public int MinIntervalMs { get; set; } = 1000;

    /// <summary>
    /// Normalize sets every step to the Post phase when rules are loaded.
    /// </summary>
    public List<ButtonActionEntry> Steps { get; set; } = new();

    /// <summary>
    /// Returns a disabled copy with a new Id, so it cannot fire until the user turns it on. Values
    /// becomes a new list and each step goes through Clone, so editing the copy's lists leaves the
    /// original's lists alone.
    /// </summary>
    public TriggerDef Duplicate(string name) => new()
    {
        Name = name,
        Enabled = false,
        Kind = Kind,
        InterfaceId = InterfaceId, DisplayName = DisplayName, ContextLabel = ContextLabel,
        Values = Values.ToList(), TargetIndex = TargetIndex,
        Match = Match, FromRaw = FromRaw, ToRaw = ToRaw,
        TimeMode = TimeMode, AtTime = AtTime, EverySeconds = EverySeconds,
        ActiveFrom = ActiveFrom, ActiveTo = ActiveTo,
        AppEvent = AppEvent, MinIntervalMs = MinIntervalMs,
        Steps = Steps.Select(s => s.Clone()).ToList()
    };

    /// <summary>
    /// Built from other fields, so it is not written to JSON. Application events without text here
    /// show their enum name.
    /// </summary>
    [JsonIgnore]
    public string WhenLabel => Kind switch
    {
        TriggerKind.GoStreamValue => GoStreamLabel(),
        TriggerKind.Time          => TimeLabel(),
        TriggerKind.Application   => AppEvent switch
        {
            TriggerAppEvent.AppStarted            => "When the application starts",
            TriggerAppEvent.GoStreamConnected     => "When the GoStream connects",
            TriggerAppEvent.GoStreamDisconnected  => "When the GoStream disconnects",
            TriggerAppEvent.TitlerConnected       => "When VU Titler connects",
            TriggerAppEvent.TitlerDisconnected    => "When VU Titler disconnects",
            TriggerAppEvent.ReplayOn              => "When Replay turns on",
            TriggerAppEvent.ReplayOff             => "When Replay turns off",
            TriggerAppEvent.ReplayOnAir           => "When a replay clip goes on air",
            TriggerAppEvent.ReplayBackLive        => "When Replay returns to live",
            _                                     => AppEvent.ToString()
        },
        _ => Kind.ToString()
    };

    private string GoStreamLabel()
    {
        // An empty InterfaceId means no setting has been picked yet.
        if (InterfaceId.Length == 0) return "GoStream setting — not chosen yet";
        // The context goes in brackets only when present. For example, DisplayName "Program" with
        // no context gives just "Program".
        string what = DisplayName + (ContextLabel.Length > 0 ? " (" + ContextLabel + ")" : "");
        // The default arm covers the from→to match and shows both values, as in "Program 1 → 2"
        // when the values read 1 and 2.
        return Match switch
        {
            TriggerValueMatch.AnyChange  => what + " changes",
            TriggerValueMatch.ChangesTo  => what + " becomes " + ValueLabel(ToRaw),
            TriggerValueMatch.TurnsOn    => what + " turns on",
            TriggerValueMatch.TurnsOff   => what + " turns off",
            TriggerValueMatch.IsNoLonger => what + " is no longer " + ValueLabel(ToRaw),
            _                            => $"{what} {ValueLabel(FromRaw)} → {ValueLabel(ToRaw)}"
        };
    }

    /// <summary>A value shown in a buses setting is really a SOURCE number, so print its name.</summary>
    public string ValueLabel(string raw)
    {
        // Source names are printed only for the program and preview bus settings, only for whole
        // numbers, and only when DeviceCapabilities.IsKnown. For example, "3" on pgmIndex becomes
        // the source's name followed by "(3)". In every other case the cleaned raw text is
        // returned.
        string s = ButtonActionCondition.CleanRaw(raw);
        if ((InterfaceId == "pgmIndex" || InterfaceId == "pvwIndex")
            && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index)
            && DeviceCapabilities.IsKnown)
            return DeviceCapabilities.Current.GetSourceName(index) + " (" + s + ")";
        return s;
    }

    /// <summary>True when a raw value means off (0, false).</summary>
    public static bool IsOff(string raw)
    {
        // Values that are the same as "0" under SameValue, or that read "false" or "off" in any
        // letter case, count as off. Everything else counts as on. TurnsOn and TurnsOff compare
        // the old and new value through this test.
        string s = ButtonActionCondition.CleanRaw(raw);
        return ButtonActionCondition.SameValue(s, "0")
            || s.Equals("false", StringComparison.OrdinalIgnoreCase)
            || s.Equals("off",   StringComparison.OrdinalIgnoreCase);
    }

    private string TimeLabel()
    {
        // The window text is built first but is added only on the "every" path. A missing start
        // shows as 00:00 and a missing end as 24:00.
        string window = ActiveFrom.Length > 0 || ActiveTo.Length > 0
            ? ", " + (ActiveFrom.Length > 0 ? ActiveFrom : "00:00") + "–" + (ActiveTo.Length > 0 ? ActiveTo : "24:00")
            : "";
        if (TimeMode == TriggerTimeMode.At) return "Every day at " + AtTime;
        // Whole minutes print as minutes and anything else as seconds. For example, 600 gives "10
        // min" and 90 gives "90 s".
        string interval = EverySeconds % 60 == 0 ? $"{EverySeconds / 60} min" : $"{EverySeconds} s";
        return "Every " + interval + window;
    }

    /// <summary>
    /// Joins each step's ShortLabel with arrows, in run order.
    /// </summary>
    [JsonIgnore]
    public string StepsLabel => Steps.Count == 0
        ? "No steps yet"
        : string.Join(" → ", Steps.Select(s => s.ShortLabel));

    /// <summary>
    /// Call this after editing fields that the two labels depend on, since those setters raise no
    /// notification of their own.
    /// </summary>
    public void NotifyChanged() { Notify(nameof(WhenLabel)); Notify(nameof(StepsLabel)); }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call Notify() without
    /// arguments.
    /// </summary>
    private void Notify([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// The same JSON shape is used for the working file and for presets.
/// </summary>
public sealed class TriggerFile
{
    public string Version { get; set; } = "1.0";
    public bool Enabled { get; set; } = true;
    public bool SortAlphabetically { get; set; }
    public List<TriggerDef> Triggers { get; set; } = new();
}

public static class TriggerStore
{
    /// <summary>
    /// The working file uses the preset extension, so it has the same format that LoadPreset reads.
    /// </summary>
    private const string FileName = "triggers.vutriggers";

    /// <summary>
    /// Guards changes to the contents of Triggers. Save and Changed are called outside it.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Load sets these two fields directly, so loading does not save again or stop running steps.
    /// </summary>
    private static bool _masterEnabled = true;
    private static bool _sortAlphabetically;
    public const string PresetExtension = ".vutriggers";
    private static string FilePath => Path.Combine(AppPaths.DataDirectory, FileName);

    /// <summary>
    /// Shared with the UI. The engine's timer thread reads it only through Snapshot, which copies
    /// it under the lock.
    /// </summary>
    public static ObservableCollection<TriggerDef> Triggers { get; } = new();

    public static event Action? Changed;

    public static bool MasterEnabled
    {
        get => _masterEnabled;
        // Saves first. Turning the switch off also cancels every running rule through the engine.
        // Manual Fire calls ignore this switch.
        set
        {
            if (_masterEnabled == value) return;
            _masterEnabled = value;
            Save();
            if (!value) TriggerEngine.StopAll();
            Changed?.Invoke();
        }
    }

    public static bool SortAlphabetically
    {
        get => _sortAlphabetically;
        // Turning sorting on reorders the list at once. Turning it off keeps the current order,
        // which then becomes the manual order.
        set
        {
            if (_sortAlphabetically == value) return;
            _sortAlphabetically = value;
            ApplySort();
            Save();
            Changed?.Invoke();
        }
    }

    /// <summary>Manual arrangement, not available alongside alphabetical sorting.</summary>
    public static void Move(TriggerDef trigger, int index)
    {
        // Ignored while sorting is on. An unknown rule, an index out of range or the same position
        // also returns without saving.
        if (_sortAlphabetically) return;
        lock (_lock)
        {
            int from = Triggers.IndexOf(trigger);
            if (from < 0 || index < 0 || index >= Triggers.Count || from == index) return;
            Triggers.Move(from, index);
        }
        Save();
        Changed?.Invoke();
    }

    private static void ApplySort()
    {
        // Does nothing unless alphabetical sorting is on, so callers can call it after every
        // change.
        if (!_sortAlphabetically) return;
        lock (_lock)
        {
            // Sorts by name in the current culture, ignoring letter case. The original index
            // breaks ties, so rules with the same name keep their order.
            var sorted = Triggers.Select((t, i) => (t, i))
                .OrderBy(x => x.t.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(x => x.i)
                .Select(x => x.t)
                .ToList();
            // Moves items one at a time so the collection keeps the same objects and reports
            // moves. For example, [B, A, C] becomes [A, B, C] with one move of A to 0; the other
            // items are already in place.
            for (int i = 0; i < sorted.Count; i++)
            {
                int current = Triggers.IndexOf(sorted[i]);
                if (current != i) Triggers.Move(current, i);
            }
        }
    }

    public static List<TriggerDef> Snapshot()
    {
        // Returns a copy, so callers can loop over it while other threads change the list.
        lock (_lock) return Triggers.ToList();
    }

    public static TriggerDef? Find(string id)
    {
        lock (_lock) return Triggers.FirstOrDefault(t => t.Id == id);
    }

    public static void Add(TriggerDef trigger)
    {
        // Appends first, then ApplySort may move the new rule to its alphabetical position.
        lock (_lock) Triggers.Add(trigger);
        ApplySort();
        Save();
        Changed?.Invoke();
    }

    public static void Insert(int index, TriggerDef trigger)
    {
        // The index is kept within 0 to Count, so 99 with three rules inserts at the end. Sorting
        // can still move the rule afterwards.
        lock (_lock) Triggers.Insert(Math.Clamp(index, 0, Triggers.Count), trigger);
        ApplySort();
        Save();
        Changed?.Invoke();
    }

    public static void Remove(TriggerDef trigger)
    {
        // Cancels any running steps before removing the rule. The engine keeps the state entry for
        // its Id.
        TriggerEngine.Stop(trigger);
        lock (_lock) Triggers.Remove(trigger);
        Save();
        Changed?.Invoke();
    }

    /// <summary>A trigger was edited in place — refresh and store.</summary>
    public static void Touch(TriggerDef trigger)
    {
        // Refreshes the labels before saving, because the edited fields may have changed where the
        // rule sorts.
        trigger.NotifyChanged();
        ApplySort();
        Save();
        Changed?.Invoke();
    }

    // --- persistence ---------------------------------------------------------

    public static void Load()
    {
        try
        {
            // With no file, the current list stays as it is. Any read or parse error is swallowed,
            // and Changed is still raised below.
            if (!File.Exists(FilePath)) return;
            var file = JsonSerializer.Deserialize(File.ReadAllText(FilePath), AppJsonContext.Default.TriggerFile);
            if (file == null) return;
            lock (_lock)
            {
                Triggers.Clear();
                // A file without a Triggers array loads as an empty list.
                foreach (var t in file.Triggers ?? new List<TriggerDef>())
                    Triggers.Add(Normalize(t));
            }
            // Set without their property setters, so loading does not cause a save or StopAll.
            _masterEnabled = file.Enabled;
            _sortAlphabetically = file.SortAlphabetically;
            ApplySort();
        }
        catch (Exception) { AppPaths.KeepUnreadable(FilePath); }
        Changed?.Invoke();
    }

    private static TriggerDef Normalize(TriggerDef t)
    {
        // Deserialized lists can be null, so they are replaced with empty ones before the engine
        // or labels read them.
        t.Steps ??= new List<ButtonActionEntry>();
        t.Values ??= new List<double>();
        foreach (var s in t.Steps)
        {
            s.Phase = ButtonActionPhase.Post;
            s.Conditions ??= new List<ButtonActionCondition>();
            // Passes 30000 to each step's ApplyDelayLimit as it is loaded.
            s.ApplyDelayLimit(30000);
        }
        return t;
    }

    /// <summary>
    /// Writes only the rule list, with the file flags at their defaults. Turning the master switch
    /// or sorting on or off therefore never counts as an unsaved preset change.
    /// </summary>
    private static string TriggersJson()
        => JsonSerializer.Serialize(new TriggerFile { Triggers = Snapshot() },
                                    AppJsonContext.Default.TriggerFile);

    /// <summary>
    /// Stays null until a preset is saved or loaded, so before then any non-empty list counts as
    /// changed.
    /// </summary>
    private static string? _presetSnapshot;

    /// <summary>True when there are unsaved changes to the loaded preset.</summary>
    public static bool HasUnsavedPresetChanges => Snapshot().Count > 0 && TriggersJson() != _presetSnapshot;

    /// <summary>
    /// Returns null on success or the exception message on failure. Unlike TriggersJson, the file
    /// written includes the master and sort flags.
    /// </summary>
    public static string? SavePreset(string path)
    {
        try
        {
            var file = new TriggerFile
            {
                Enabled = _masterEnabled, SortAlphabetically = _sortAlphabetically,
                Triggers = Snapshot()
            };
            File.WriteAllText(path, JsonSerializer.Serialize(file, AppJsonContext.Default.TriggerFile));
            // Taken only after the write succeeds, so a failed save still counts as unsaved.
            _presetSnapshot = TriggersJson();
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// Returns null on success or a short reason for the user. count stays 0 unless the preset was
    /// taken.
    /// </summary>
    public static string? LoadPreset(string path, out int count)
    {
        count = 0;
        TriggerFile? file;
        try
        {
            file = JsonSerializer.Deserialize(File.ReadAllText(path), AppJsonContext.Default.TriggerFile);
        }
        catch (JsonException) { return "this is not a valid Triggers preset file"; }
        catch (Exception ex)  { return "the file cannot be read: " + ex.Message; }
        // Checked before anything is changed, so a file that is rejected leaves the current rules
        // and running steps alone.
        if (file?.Triggers == null) return "this is not a Triggers preset file";

        // Cancels every running rule before the list is replaced.
        TriggerEngine.StopAll();
        lock (_lock)
        {
            Triggers.Clear();
            foreach (var t in file.Triggers)
            {
                Triggers.Add(Normalize(t));
                // Clears the time state in case a loaded rule has the same Id as an earlier one:
                // "every" rules start their timing again and "at" rules may fire again today.
                TriggerEngine.Reset(t);
            }
        }
        ApplySort();
        count = file.Triggers.Count;
        // The snapshot matches the list just loaded, then Save makes the preset the working file.
        _presetSnapshot = TriggersJson();
        Save();
        Changed?.Invoke();
        return null;
    }

    /// <summary>
    /// Writes the working file. Errors are ignored, so a failed write keeps only the in-memory
    /// list.
    /// </summary>
    public static void Save()
    {
        try
        {
            var file = new TriggerFile { Enabled = _masterEnabled, SortAlphabetically = _sortAlphabetically, Triggers = Snapshot() };
            File.WriteAllText(FilePath, JsonSerializer.Serialize(file, AppJsonContext.Default.TriggerFile));
        }
        catch (Exception) { }
    }
}

/// <summary>
/// Runs triggers. GoStream changes arrive as ResolvedGoStreamEvent.
/// </summary>
public static class TriggerEngine
{
    /// <summary>After a trigger's own steps finish, ignore renders caused by them for a moment.</summary>
    private static readonly TimeSpan QuietAfterRun = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// A separate lock from the store's. It guards _states and the fields of each State. Fire and
    /// the Fired event are called outside it.
    /// </summary>
    private static readonly object _lock = new();
    private static readonly Dictionary<string, State> _states = new();
    private static MainViewModel? _vm;
    /// <summary>
    /// Kept in a field so the timer object stays referenced.
    /// </summary>
    private static System.Threading.Timer? _timer;
    /// <summary>
    /// The last connection state seen, so only real changes fire connect or disconnect events.
    /// </summary>
    private static bool _gostreamConnected;

    /// <summary>
    /// Raised on the thread that fired, before the steps start.
    /// </summary>
    public static event Action<TriggerDef, string>? Fired;

    /// <summary>One trigger's running state. <see cref="Running"/> doubles as the "busy" flag.</summary>
    private sealed class State
    {
        /// <summary>
        /// Set under the lock in Fire. RunAsync clears it when the steps end, finish or are
        /// cancelled, so a second Fire during a run is refused.
        /// </summary>
        public CancellationTokenSource? Running;
        public DateTime LastFired  = DateTime.MinValue; // rate limit / bounce guard
        public DateTime QuietUntil = DateTime.MinValue; // ignore own renders until then
        public DateTime LastAtDay  = DateTime.MinValue; // time: "at" — once per day
        public DateTime EveryNext  = DateTime.MinValue; // time: "every"
    }

    /// <summary>Wired up once at start-up.</summary>
    public static void Initialize(MainViewModel vm)
    {
        // Later calls do nothing, so the handlers and timer are set up only once.
        if (_vm != null) return;
        _vm = vm;
        // Records the current state first, so the start-up state does not count as a connect
        // event.
        _gostreamConnected = vm.IsConnected;

        GoStreamEventCapture.ValueChanged += OnGoStreamValueChanged;
        TitlerConnection.Service.ConnectionChanged += (connected) => FireApp(connected ? TriggerAppEvent.TitlerConnected : TriggerAppEvent.TitlerDisconnected);
        vm.PropertyChanged += (_, e) =>
        {
            // Reacts only to IsConnected, and only when it differs from the last value seen.
            if (e.PropertyName != nameof(vm.IsConnected) || vm.IsConnected == _gostreamConnected) return;
            _gostreamConnected = vm.IsConnected;
            FireApp(_gostreamConnected ? TriggerAppEvent.GoStreamConnected : TriggerAppEvent.GoStreamDisconnected);
        };

        // The first tick comes after one second, then one every 500 ms on a timer thread. Several
        // ticks therefore fall inside CheckAt's five-second window.
        _timer = new System.Threading.Timer(_ => OnTick(), null,
            TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(500));

        // Raised last, after all handlers are in place.
        FireApp(TriggerAppEvent.AppStarted);
    }

    /// <summary>
    /// Fire a trigger now. Manual runs ignore the Enabled flags; automatic ones respect
    /// them, the rate limit, and the guard against re-entry.
    /// </summary>
    public static bool Fire(TriggerDef trigger, string reason, bool manual = false)
    {
        // Manual runs skip the enabled checks and the rate limit. They are still refused with no
        // steps or while already running.
        if (!manual)
        {
            if (!TriggerStore.MasterEnabled || !trigger.Enabled) return false;
        }
        if (trigger.Steps.Count == 0) return false;

        CancellationTokenSource cts;
        lock (_lock)
        {
            var s = StateOf(trigger);
            var now = DateTime.UtcNow;
            if (s.Running != null) return false; // already running
            // A negative MinIntervalMs counts as 0. For example, with 1000, a last fire at .000
            // and a new event at .600, the gap of 600 ms is refused. Manual runs also set
            // LastFired, so they hold off the next automatic one.
            if (!manual && (now - s.LastFired).TotalMilliseconds < Math.Max(0, trigger.MinIntervalMs))
                return false;
            s.LastFired = now;
            cts = new CancellationTokenSource();
            s.Running = cts;
        }
        Fired?.Invoke(trigger, reason);
        // Started without waiting. RunAsync catches its own errors and always frees the busy flag.
        _ = RunAsync(trigger, cts);
        return true;
    }

    private static async Task RunAsync(TriggerDef trigger, CancellationTokenSource cts)
    {
        try
        {
            // Runs a copy of the list, so editing the rule during a run does not change the steps
            // being run.
            await ButtonActionGate.RunTriggerStepsAsync(trigger.Steps.ToList(), cts.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
        finally
        {
            lock (_lock)
            {
                var s = StateOf(trigger);
                // Clears the flag only if it still holds this run's token.
                if (ReferenceEquals(s.Running, cts)) s.Running = null;
                // Set even after a failure or cancel, so changes caused by the steps do not fire
                // the rule again straight away.
                s.QuietUntil = DateTime.UtcNow + QuietAfterRun;
            }
            cts.Dispose();
        }
    }

    /// <summary>Stop one trigger's running steps.</summary>
    public static void Stop(TriggerDef trigger)
    {
        lock (_lock)
        {
            // Only asks the steps to stop. Running is cleared when RunAsync ends. Unknown Ids do
            // nothing.
            if (_states.TryGetValue(trigger.Id, out var s)) s.Running?.Cancel();
        }
    }

    public static void StopAll()
    {
        lock (_lock)
            foreach (var s in _states.Values) s.Running?.Cancel();
    }

    /// <summary>Clear the time state for a trigger that was just loaded from a preset.</summary>
    public static void Reset(TriggerDef trigger)
    {
        lock (_lock)
        {
            var s = StateOf(trigger);
            s.EveryNext = DateTime.MinValue;
            s.LastAtDay = DateTime.MinValue;
        }
    }

    private static State StateOf(TriggerDef trigger)
    {
        // Creates state on first use. Every caller holds _lock, which the dictionary needs.
        if (!_states.TryGetValue(trigger.Id, out var s)) _states[trigger.Id] = s = new State();
        return s;
    }

    private static void OnGoStreamValueChanged(ResolvedGoStreamEvent ev, string oldRaw)
    {
        if (!TriggerStore.MasterEnabled) return;

        int cur = ev.TargetIndex;
        // An event whose target index is outside its raw values is ignored.
        if (cur < 0 || cur >= ev.RawValues.Count) return;
        string curRaw = ev.RawValues[cur];
        string evKey = GoStreamEventCapture.BuildKey(ev.InterfaceId, ev.Values, cur);

        foreach (var t in TriggerStore.Snapshot())
        {
            if (t.Kind != TriggerKind.GoStreamValue || !t.Enabled) continue;
            if (t.InterfaceId != ev.InterfaceId) continue;
            // Besides the interface, the full key built from Values and TargetIndex must match the
            // event's key.
            if (GoStreamEventCapture.BuildKey(t.InterfaceId, t.Values, t.TargetIndex) != evKey) continue;

            // For example, TurnsOn with old "0" and new "1" is a hit. IsNoLonger needs the old
            // value to equal ToRaw and the new one to differ. The default needs both FromRaw and
            // ToRaw to match.
            bool hit = t.Match switch
            {
                TriggerValueMatch.AnyChange  => true,
                TriggerValueMatch.ChangesTo  => ButtonActionCondition.SameValue(curRaw, t.ToRaw),
                TriggerValueMatch.TurnsOn    => TriggerDef.IsOff(oldRaw) && !TriggerDef.IsOff(curRaw),
                TriggerValueMatch.TurnsOff   => !TriggerDef.IsOff(oldRaw) && TriggerDef.IsOff(curRaw),
                TriggerValueMatch.IsNoLonger => ButtonActionCondition.SameValue(oldRaw, t.ToRaw)
                                               && !ButtonActionCondition.SameValue(curRaw, t.ToRaw),
                _ => ButtonActionCondition.SameValue(oldRaw, t.FromRaw) && ButtonActionCondition.SameValue(curRaw, t.ToRaw)
            };
            if (!hit) continue;

            // Skips rules still inside their quiet period after their own run. The continue leaves
            // the lock before the next rule.
            lock (_lock) { if (DateTime.UtcNow < StateOf(t).QuietUntil) continue; } // our own render
            Fire(t, $"{t.DisplayName} {ButtonActionCondition.CleanRaw(oldRaw)} → {ButtonActionCondition.CleanRaw(curRaw)}");
        }
    }

    public static void FireAppEvent(TriggerAppEvent appEvent) => FireApp(appEvent);

    /// <summary>
    /// Fire does the enabled checks, so disabled rules and a switched-off master are refused there.
    /// </summary>
    private static void FireApp(TriggerAppEvent appEvent)
    {
        foreach (var t in TriggerStore.Snapshot())
            if (t.Kind == TriggerKind.Application && t.AppEvent == appEvent)
                Fire(t, t.WhenLabel);
    }

    // --- time ----------------------------------------------------------------

    private static void OnTick()
    {
        if (!TriggerStore.MasterEnabled) return;
        // Uses local time, because AtTime and the active windows are wall-clock times.
        var now = DateTime.Now;
        foreach (var t in TriggerStore.Snapshot())
        {
            if (t.Kind != TriggerKind.Time || !t.Enabled) continue;
            if (t.TimeMode == TriggerTimeMode.At) CheckAt(t, now);
            else CheckEvery(t, now);
        }
    }

    private static void CheckAt(TriggerDef t, DateTime now)
    {
        // An AtTime that does not parse exactly as hh:mm:ss never fires.
        if (!TimeSpan.TryParseExact(t.AtTime, "hh\\:mm\\:ss",
                CultureInfo.InvariantCulture, out var at)) return;
        var time = now.TimeOfDay;
        // Within the first five seconds after the set time still counts, once per day.
        var since = time - at;
        // For example, with AtTime 12:00:00, a tick at 12:00:03 is 3 s late and counts, but
        // 12:00:06 does not. A time before the set time gives a negative value and is skipped.
        if (since < TimeSpan.Zero || since > TimeSpan.FromSeconds(5)) return;
        lock (_lock)
        {
            var s = StateOf(t);
            // Marks the day before calling Fire, so a fire refused by the rate limit or a running
            // rule is not retried that day.
            if (s.LastAtDay == now.Date) return;
            s.LastAtDay = now.Date;
        }
        Fire(t, "it is " + t.AtTime);
    }

    private static void CheckEvery(TriggerDef t, DateTime now)
    {
        // A value of 0 or below counts as one second.
        int seconds = Math.Max(1, t.EverySeconds);
        lock (_lock)
        {
            var s = StateOf(t);
            // The first check only arms the clock — otherwise turning a trigger on
            // would fire its steps straight away.
            if (s.EveryNext == DateTime.MinValue) { s.EveryNext = now.AddSeconds(seconds); return; }
            if (now < s.EveryNext) return;
            // The next due time counts from this tick, not from the last due time, so it can drift
            // by up to one tick each cycle.
            s.EveryNext = now.AddSeconds(seconds);
        }
        // The schedule moves forward even outside the window, so entering the window waits for the
        // next due time.
        if (!InActiveWindow(t, now)) return;
        Fire(t, t.WhenLabel);
    }

    /// <summary>"Only between HH:mm and HH:mm". An empty window means any time of day.</summary>
    private static bool InActiveWindow(TriggerDef t, DateTime now)
    {
        // Text that is not exactly hh:mm counts as no limit on that side.
        bool hasFrom = TimeSpan.TryParseExact(t.ActiveFrom, "hh\\:mm", CultureInfo.InvariantCulture, out var from);
        bool hasTo   = TimeSpan.TryParseExact(t.ActiveTo,   "hh\\:mm", CultureInfo.InvariantCulture, out var to);
        if (!hasFrom && !hasTo) return true;
        var cur = now.TimeOfDay;
        if (!hasFrom) from = TimeSpan.Zero;
        if (!hasTo) to = TimeSpan.FromHours(24);
        // The end is not included. For example, 22:00 to 06:00 crosses midnight: 23:00 and 05:00
        // are inside it, 12:00 is not.
        return from <= to ? cur >= from && cur < to
                          : cur >= from || cur < to; // window crosses midnight
    }
}
