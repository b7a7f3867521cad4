/*
 * Keeps an optional timestamped log of still-picture traffic. Start opens a file and starts two
 * timers: a 250 ms heartbeat on the UI thread that stamps _lastUiTick, and a 200 ms thread-pool
 * watchdog that compares that stamp and _lastIncoming with one Stopwatch. BeginSend and EndSend
 * bracket an outgoing still message, OnIncoming receives device replies, and BeginSend also
 * reopens the window in which device silence is reported. Every method checks _enabled first, and
 * Stop writes its closing lines before the writer is closed.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using Avalonia.Threading;

namespace PelbeVel;

/// <summary>
/// Writes a diagnostic log to a <c>StillsDiag-YYMMDD-HHMMSS.log</c> file in the application's data
/// directory.
///
/// <para>It records still messages sent to the GoStream, how long they took to reach the wire,
/// the device's still answers, periods in which the device stayed silent during a watched
/// transfer, and periods in which the interface thread was blocked.</para>
///
/// <para>Nothing here changes the technical behaviour, and while the log is closed every function is
/// reduced to checking one boolean.</para>
/// </summary>
public static class StillsDiagnostics
{
    /// <summary>
    /// Serialises writes to the file and its opening and closing.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Monotonic source for every stored time, so clock changes cannot distort measured gaps. Only
    /// the stamps at the start of each line use DateTime.Now.
    /// </summary>
    private static readonly Stopwatch _clock = Stopwatch.StartNew();
    private static StreamWriter? _writer;
    private static string? _path;
    /// <summary>
    /// Volatile so the cheap early checks on other threads see Start and Stop.
    /// </summary>
    private static volatile bool _enabled;
    /// <summary>
    /// Clock readings in milliseconds. They are exchanged and read through Interlocked because the
    /// UI timer, the watchdog and callers run on different threads.
    /// </summary>
    private static long _lastUiTick;
    private static long _lastIncoming;
    private static long _activeUntil;
    /// <summary>
    /// -1 means no stall or silence is open; otherwise it holds the reading at which the episode
    /// began.
    /// </summary>
    private static long _uiStallStart = -1;
    private static long _silenceStart = -1;
    private static DispatcherTimer? _uiTimer;
    private static Timer? _watchdog;

    /// <summary>How long the interface may go without a heartbeat before it counts as blocked.</summary>
    private const long UiStallMs = 1000;
    /// <summary>How long the GoStream may stay silent during a watched transfer before it is logged.</summary>
    private const long SilenceMs = 2000;
    /// <summary>How long traffic is watched after a still message was sent.</summary>
    private const long ActiveWindowMs = 30000;

    public static bool Enabled => _enabled;
    public static string? FilePath => _path;

    /// <summary>
    /// Opens the log and starts measuring at once. Returns null when it is recording, otherwise
    /// the reason why the file could not be created.
    /// </summary>
    public static string? Start()
    {
        lock (_lock)
        {
            if (_enabled) return null;

            try
            {
                var name = $"StillsDiag-{DateTime.Now:yyMMdd-HHmmss}.log";
                _path = Path.Combine(AppPaths.DataDirectory, name);
                _writer = new StreamWriter(_path, append: false, Encoding.UTF8) { AutoFlush = true };
            }
            catch (Exception ex)
            {
                _writer = null;
                _path = null;
                return ex.Message;
            }

            // Measuring starts now.
            _lastUiTick = _lastIncoming = _clock.ElapsedMilliseconds;
            _uiStallStart = _silenceStart = -1;
            _enabled = true;                                    // before the watcher, so its first run has a file
        }

        Write($"Diagnostic log started. Version {typeof(StillsDiagnostics).Assembly.GetName().Version}, "
              + $"device: {(DeviceCapabilities.IsKnown ? DeviceCapabilities.Current.DisplayName : "unknown (not connected)")}, "
              + $"OS: {Environment.OSVersion}");

        // Heartbeat measured on the interface thread; the large gaps are the moments in which the window cannot repaint.
        Dispatcher.UIThread.Post(() =>
        {
            // Created through Post because a DispatcherTimer runs on the UI thread. Its tick only
            // stores the clock, so a blocked UI thread shows up as an ageing _lastUiTick.
            _uiTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(250),
                                           DispatcherPriority.Normal,
                                           (_, _) => Interlocked.Exchange(ref _lastUiTick, _clock.ElapsedMilliseconds));
            _uiTimer.Start();
        });
        // Runs on the thread pool, so it keeps measuring while the UI thread is blocked.
        _watchdog = new Timer(_ => Watch(), null, dueTime: 200, period: 200);
        return null;
    }

    public static void Stop()
    {
        if (!_enabled) return;
        // A stall still open is reported with its length so far, because Watch will not close it
        // any more.
        if (_uiStallStart >= 0)
            Write("UI was still blocked when the log was stopped ("
                  + Seconds(_clock.ElapsedMilliseconds - _uiStallStart) + " s so far)");
        Write("Diagnostic log stopped.");

        _watchdog?.Dispose();
        _watchdog = null;
        // Stopped on the UI thread it belongs to; if that thread is blocked, this happens once it
        // resumes.
        Dispatcher.UIThread.Post(() => { _uiTimer?.Stop(); _uiTimer = null; });

        lock (_lock)
        {
            // Cleared only after the closing lines, because Write drops everything once _enabled
            // is false.
            _enabled = false;
            _writer?.Dispose();
            _writer = null;
        }
    }

    /// <summary>Appends one line with a time stamp; does nothing while the log is closed.</summary>
    public static void Write(string text)
    {
        if (!_enabled) return;
        lock (_lock)
        {
            // Each line is the local time to the millisecond, two spaces and the text. Write
            // errors are swallowed so logging cannot interrupt the traffic it observes.
            try { _writer?.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + text); }
            catch { }
        }
    }

    /// <summary>Extends the observation window, during which silence of the device is logged.</summary>
    public static void MarkActive()
        => Interlocked.Exchange(ref _activeUntil, _clock.ElapsedMilliseconds + ActiveWindowMs);

    /// <summary>
    /// Logs a still message about to be sent and starts the window of observation; returns the
    /// moment it was handed over, or <c>-1</c> for any other traffic and while the log is closed.
    /// </summary>
    public static long BeginSend(string json)
    {
        // Matches ordinally on the quoted word still anywhere in the JSON text.
        if (!_enabled || !IsStill(json)) return -1;
        MarkActive();
        Write("send   " + Shorten(json));
        // EndSend subtracts this reading to get the time the send took.
        return _clock.ElapsedMilliseconds;
    }

    /// <summary>Records how long one still message took to reach the wire.</summary>
    public static void EndSend(long started, string json)
    {
        if (started < 0 || !_enabled) return;
        // Example: started at 1200 and now 1275 gives 75 ms, which is at least 50, so the line
        // notes a queue or device wait.
        var ms = _clock.ElapsedMilliseconds - started;
        Write(ms >= 50
              ? $"on wire after {ms} ms (waited in the send queue or for the GoStream to take it)"
              : $"on wire ({ms} ms)");
    }

    /// <summary>Observes replies from the device; a message of type still is logged in full.</summary>
    public static void OnIncoming(GoStreamMessage msg)
    {
        if (!_enabled) return;
        var now = _clock.ElapsedMilliseconds;
        // Stores the new arrival and keeps the previous one, the moment the silence began.
        var previous = Interlocked.Exchange(ref _lastIncoming, now);
        // Any incoming message closes an open silence, not only still ones. For example, previous
        // 10000 and now 13400 logs 3.4 s.
        if (_silenceStart >= 0)
        {
            Write("GoStream answered again after " + Seconds(now - previous) + " s of silence");
            _silenceStart = -1;
        }
        if (msg.Id == "still")
            Write("answer still " + Shorten(msg.Value.GetRawText()));
    }

    /// <summary>
    /// Example: 3400 ms becomes "3.4".
    /// </summary>
    private static string Seconds(long ms) => (ms / 1000.0).ToString("0.0", CultureInfo.InvariantCulture);
    private static bool IsStill(string json) => json.Contains("\"still\"", StringComparison.Ordinal);

    /// <summary>Removes line breaks, collapses runs of spaces and cuts long payloads after 200 characters.</summary>
    private static string Shorten(string json)
    {
        var text = json.Replace("\n", "").Replace("\r", "");
        while (text.Contains("  ", StringComparison.Ordinal)) text = text.Replace("  ", " ");
        // A 250-character payload becomes its first 200 characters followed by an ellipsis.
        return text.Length <= 200 ? text : text.Substring(0, 200) + "…";
    }

    /// <summary>Called every 200 milliseconds while the log is recording.</summary>
    private static void Watch()
    {
        if (!_enabled) return;
        var now = _clock.ElapsedMilliseconds;

        // Example: last tick 5000 and now 6300 gives a 1300 ms gap, which is over 1000, so a stall
        // opens.
        var ui = Interlocked.Read(ref _lastUiTick);
        if (now - ui > UiStallMs)
        {
            if (_uiStallStart < 0)
            {
                // The start is set to the last heartbeat rather than now, so the reported length
                // includes the time before detection.
                _uiStallStart = ui;
                Write("UI NOT RESPONDING - the application window is blocked (still waiting)");
            }
        }
        else if (_uiStallStart >= 0)
        {
            // The length runs from the last tick before the stall to the first tick after it.
            Write("UI responding again - it was blocked for " + Seconds(ui - _uiStallStart) + " s");
            _uiStallStart = -1;
        }

        // Silence is only counted while a transfer is being watched; otherwise every idle connection would count as one.
        var silentSince = Interlocked.Read(ref _lastIncoming);
        // A silence is reported when three things hold: we are within 30 s of the last still send,
        // over 2 s have passed without any message, and no silence is already open. It is logged
        // once per episode and closed by OnIncoming.
        if (now < Interlocked.Read(ref _activeUntil) && now - silentSince > SilenceMs && _silenceStart < 0)
        {
            _silenceStart = silentSince;
            // The printed figure is always the 2 s threshold, not the gap measured so far.
            Write("GoStream silent for " + Seconds(SilenceMs) + " s (no message received; still waiting)");
        }
    }
}
