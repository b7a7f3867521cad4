/*
 * Polls on a half-second UI timer and, when the configured start moment arrives, sends a
 * recordStart command through the GoStream client, then follows that recording until its stop
 * moment, an outside stop or a missing confirmation. Each Tick checks stop before start and then
 * refreshes the view model's schedule text from Describe. Settings live as a private clone: Update
 * re-arms the schedule and saves through the callback, while Apply only loads. A run is marked
 * handled by its own start moment, and a one-shot run switches Enabled off and raises Changed.
 * Nothing runs until Initialize supplies the view model.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace PelbeVel;

// Starts, and optionally stops, LOCAL recording (CAM or ISO) at a time of day.
public static class RecordScheduler
{
    /// <summary>
    /// How long after the time the scheduler keeps trying while the GoStream is still
    /// connecting. After that the run is skipped - recording a few minutes late would be
    /// wrong.
    /// </summary>
    private static readonly TimeSpan ConnectionGrace = TimeSpan.FromMinutes(5);

    /// <summary>How long to wait for the GoStream to confirm that it really started.</summary>
    private static readonly TimeSpan StartConfirmTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// These come from Initialize; while _vm is null, Tick and the checks do nothing.
    /// </summary>
    private static MainViewModel _vm;
    private static GoStreamClient _client;
    private static Action _save;
    private static DispatcherTimer _timer;

    private static RecordScheduleSettings _settings = new RecordScheduleSettings();

    // _armedSince rejects start moments that passed while we were not watching.
    private static DateTime _armedSince = DateTime.Now;

    // A run is recognised by its own start moment - no other state is needed.
    private static DateTime _handledStart = DateTime.MinValue;

    // Ownership and the stop time belong together: the stop is only applied to a
    // recording the scheduler started itself.
    private static bool _startedByUs;
    /// <summary>
    /// Becomes true once the device reports recording after our start, so a later inactive state
    /// reads as an outside stop rather than a start still being confirmed.
    /// </summary>
    private static bool _sawActive;
    private static DateTime _startedAt;
    private static DateTime? _stopAt;

    private static string _note = "";

    /// <summary>Raised when a one-shot run turned the schedule off.</summary>
    public static event Action Changed;

    /// <summary>
    /// Callers get a copy, so editing it changes nothing until it is passed to Update.
    /// </summary>
    public static RecordScheduleSettings Current => _settings.Clone();

    public static void Initialize(MainViewModel vm, GoStreamClient client, Action save)
    {
        if (_vm != null) return;           // samo jednom
        _vm = vm;
        _client = client;
        _save = save;

        // DispatcherTimer ticks run on the Avalonia UI thread.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += (_, _) => Tick(DateTime.Now);
        _timer.Start();
    }

    // ----------------------------------------------------------- UI + JAVNI API

    /// <summary>
    /// Primenjuje novo podesavanje: pamti ga, ponistava obradjeni termin i odmah proverava stanje.
    /// </summary>
    public static void Update(RecordScheduleSettings settings)
    {
        _settings = settings.Clone();
        // Arming one second in the past lets a start equal to the current second fire on the
        // immediate Tick below, while any earlier start is rejected.
        _armedSince = DateTime.Now.AddSeconds(-1);
        // Cleared so the new setting is not mistaken for a run that was already handled.
        _handledStart = DateTime.MinValue;
        _note = "";
        _save?.Invoke();
        Tick(DateTime.Now);
    }

    /// <summary>Ucitava sacuvana podesavanja pri pokretanju.</summary>
    public static void Apply(RecordScheduleSettings settings)
    {
        _settings = settings?.Clone() ?? new RecordScheduleSettings();
        // Arming from the load moment means a start that passed while the app was closed is never
        // fired late.
        _armedSince = DateTime.Now;
    }

    /// <summary>Nova kopija - cuva se ili salje API-ju.</summary>
    public static RecordScheduleSettings Build() => _settings.Clone();

    // ---------------------------------------------------------------- VREME

    private static bool TryParseTime(string text, out TimeSpan time)
        => TimeSpan.TryParseExact(text, @"hh\:mm\:ss", CultureInfo.InvariantCulture, out time)
           && time < TimeSpan.FromDays(1);

    /// <summary>
    /// Returns the start moment to act on, or null when the time or date text does not parse; a
    /// one-shot start is returned as set even if past, and CheckStart and Describe deal with that.
    /// </summary>
    private static DateTime? CurrentStart(DateTime now)
    {
        if (!TryParseTime(_settings.StartTime, out var time)) return null;

        if (!_settings.Daily)
        {
            if (!DateTime.TryParseExact(_settings.StartDate, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) return null;
            return date.Date + time;
        }

        // Dnevno: danasnji termin koji je vec obradjen, propusten ili istekao prelazi na sutra.
        var start = now.Date + time;
        // Example with start 08:00: at 08:03 an armed, unhandled start stays today; at 08:06 it is
        // past the five-minute grace and moves to tomorrow 08:00, just as it does once handled.
        bool skipped = start == _handledStart || start < _armedSince || now - start > ConnectionGrace;
        return skipped ? start.AddDays(1) : start;
    }

    /// <summary>
    /// Computes the stop moment from the actual start; null means no automatic stop.
    /// </summary>
    private static DateTime? StopFor(DateTime start)
    {
        switch (_settings.StopMode)
        {
            case RecordStopMode.At:
                if (!TryParseTime(_settings.StopTime, out var time)) return null;
                var stop = start.Date + time;
                // Example: start 23:30 with stop 00:15 gives 00:15 the next day; a stop equal to
                // the start also moves a full day on.
                return stop <= start ? stop.AddDays(1) : stop;   // ranije ili isto = sledeceg dana

            case RecordStopMode.After:
                // Zero or negative minutes mean no automatic stop.
                return _settings.StopAfterMinutes <= 0 ? null : start.AddMinutes(_settings.StopAfterMinutes);

            default:
                return null;
        }
    }

    // ----------------------------------------------------------------- RAD

    internal static void Tick(DateTime now)
    {
        if (_vm == null) return;

        // Stop runs first so a run that ends on this tick clears _startedByUs before a new start
        // can set it.
        CheckStop(now);
        CheckStart(now);
        _vm.RecordScheduleInfo = Describe(now, forTooltip: true);
    }

    private static void CheckStop(DateTime now)
    {
        // Only a recording this scheduler started is ever stopped or tracked.
        if (!_startedByUs || _vm == null) return;

        if (_vm.IsRecordActive)
            _sawActive = true;
        else if (_sawActive)
        {
            // Recording that stopped another way is still over - follow it.
            _startedByUs = false;
            _stopAt = null;
            _note = $"Recording stopped at {now:HH:mm:ss}.";
            return;
        }
        else if (now - _startedAt > StartConfirmTimeout)
        {
            // The GoStream refused, or the command died on the wire and nobody retried.
            // Waiting forever helps nobody; the stop time has to be void.
            _startedByUs = false;
            _stopAt = null;
            _note = $"The GoStream did not start recording at {_startedAt:HH:mm:ss}.";
            return;
        }

        // The stop command is sent only while the device still reports recording.
        if (_stopAt is { } at && now >= at && _vm.IsRecordActive)
        {
            SendAsync("{\"id\":\"recordStop\",\"type\":\"set\"}");
            _startedByUs = false;
            _stopAt = null;
            _note = $"Recording stopped by the schedule at {now:HH:mm:ss}.";
        }
    }

    private static void CheckStart(DateTime now)
    {
        if (!_settings.Enabled || _vm == null) return;

        var start = CurrentStart(now);
        // A start is acted on only once it has arrived, has not been handled and falls after the
        // arming moment.
        if (start is not DateTime at || now < at || at == _handledStart || at < _armedSince) return;

        // Only a one-shot start can reach this, because CurrentStart moves a daily start that is
        // past the grace to tomorrow.
        if (now - at > ConnectionGrace)
        {
            Handled(at, $"Skipped at {at:HH:mm:ss}: the GoStream was not connected.");
            return;
        }

        // Wait for the connection instead of skipping the recording.
        if (!_vm.IsConnected) return;

        if (_vm.IsRecordActive)
        {
            Handled(at, $"Skipped at {now:HH:mm:ss}: recording was already running.");
            return;
        }

        if (_vm.IsReplayActive)
        {
            Handled(at, $"Skipped at {now:HH:mm:ss}: Replay was on (it uses the recorder).");
            return;
        }

        // ISO needs device support; without it the run is skipped instead of recording CAM.
        bool iso = _settings.Iso && DeviceCapabilities.Current.SupportsIsoRecord;
        if (_settings.Iso && !iso) { Handled(at, $"Skipped at {now:HH:mm:ss}: this device has no ISO recording."); return; }

        // ISO uses value 1 of "recordStart", CAM uses value 0.
        SendAsync(iso
            ? "{\"id\":\"recordStart\",\"type\":\"set\",\"value\":[1]}"
            : "{\"id\":\"recordStart\",\"type\":\"set\",\"value\":[0]}");

        // State is set right after sending without waiting for the send to finish; CheckStop then
        // gives the device StartConfirmTimeout to report recording.
        _startedByUs = true;
        _sawActive = false;
        _startedAt = now;
        // The stop is computed from the send moment, so a start delayed by connecting still gets
        // the full After duration.
        _stopAt = StopFor(now);
        Handled(at, $"{(iso ? "ISO recording" : "Recording")} started by the schedule at {now:HH:mm:ss}.");
    }

    /// <summary>
    /// Marks the start handled so it never fires twice; for a one-shot schedule it also disables
    /// the schedule, saves and notifies listeners.
    /// </summary>
    private static void Handled(DateTime start, string note)
    {
        _handledStart = start;
        _note = note;
        if (!_settings.Daily && _settings.Enabled)
        {
            _settings.Enabled = false;
            _save?.Invoke();
            Changed?.Invoke();
        }
    }

    private static async Task SendAsync(string json)
    {
        // Nothing is sent while the client is missing or disconnected; each command is followed by
        // a recordStatus request.
        if (_client == null || !_client.IsConnected) return;
        try
        {
            await _client.SendJsonAsync(json);
            await _client.SendJsonAsync("{\"id\":\"recordStatus\",\"type\":\"get\"}");
        }
        catch (Exception) { }
    }

    // ------------------------------------------------------------ OPIS

    public static string Describe(DateTime now, bool forTooltip = false)
    {
        // Builds a one-line status; with forTooltip it returns null for the off and invalid states
        // and leaves out the last note.
        string what = _settings.Iso ? "ISO recording" : "Recording";

        if (_startedByUs)
            return _stopAt is DateTime stop
                ? $"{what} started by the schedule. Stops at {stop:HH:mm:ss} (in {Remaining(stop - now)})."
                : $"{what} started by the schedule. Stop it by hand.";

        if (!_settings.Enabled) return forTooltip ? null : "Off." + (_note.Length > 0 ? " " + _note : "");
        if (CurrentStart(now) is not DateTime start) return forTooltip ? null : "Set a valid start date and time.";
        if (start < _armedSince && !_settings.Daily) return forTooltip ? null : "The start time has passed. Set a new one.";

        // The start has arrived but is not yet handled, which can only be while CheckStart waits
        // for the connection.
        if (now >= start && start != _handledStart)
            return $"Start time reached - waiting for the GoStream connection (until {start + ConnectionGrace:HH:mm:ss}).";

        string when = start.Date == now.Date ? $"today at {start:HH:mm:ss}"
                    : start.Date == now.Date.AddDays(1) ? $"tomorrow at {start:HH:mm:ss}"
                    : $"on {start:yyyy-MM-dd} at {start:HH:mm:ss}";
        string body = $"Scheduled: {what.ToLowerInvariant()} starts {when} (in {Remaining(start - now)}).";
        return !forTooltip && _note.Length > 0 ? body + " " + _note : body;
    }

    /// <summary>
    /// Formats a countdown with negatives clamped to zero; example: 1 day 2 hours gives 1d
    /// 02:00:00.
    /// </summary>
    private static string Remaining(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        return span.TotalDays >= 1
            ? $"{(int)span.TotalDays}d {span:hh\\:mm\\:ss}"
            : span.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
    }
}
