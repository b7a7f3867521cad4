/*
 * Keeps a session log file for recordings, with all state held in static fields behind one lock.
 * Start creates a new timestamped file and writes header lines. Write then appends lines that pair
 * the wall-clock time with the elapsed time from VURecordTimer. WritePgm and WriteMarker only
 * reach Write when their flag is on. Stop appends a closing line and clears the state. Calls made
 * before Start or after Stop are silently dropped. The Live button starts and ends the log through
 * WriteTimeInitialise and WriteTimeFinalise.
 */
using System;
using System.IO;
using System.Globalization;
using System.Threading.Tasks;

namespace PelbeVel
{
    public static class VUWriteTimetoLog
    {
        /// <summary>
        /// Guards every static field below; each write opens, appends and closes the file, so no
        /// file handle is kept between calls.
        /// </summary>
        private static readonly object _lock = new();
        private static readonly string LogDirectory = Path.Combine(AppPaths.WritableRoot, "CalveLioRecordLogs");
        private static string? _currentLogFilePath;
        private static bool _isActive = false;
        private static bool _logPgm = true;
        private static bool _logMarkers = true;

        /// <summary>
        /// PGM változások naplózása
        /// </summary>
        public static bool LogPgm
        {
            get { lock (_lock) { return _logPgm; } }
            // Passes the current marker flag unchanged, so only the PGM flag changes.
            set { SetOptions(value, LogMarkers); }
        }

        /// <summary>
        /// Marker gomb kattintások naplózása
        /// </summary>
        public static bool LogMarkers
        {
            get { lock (_lock) { return _logMarkers; } }
            set { SetOptions(LogPgm, value); }
        }

        /// <summary>
        /// Switching both flags off while a log is active ends it with StopRecording. Switching one
        /// back on does not reopen a log; Start must be called again.
        /// </summary>
        private static void SetOptions(bool pgm, bool markers)
        {
            bool shouldStop = false;
            lock (_lock)
            {
                // Ha mindkét logolás kikapcsol, le kell állítani a fájl írást
                shouldStop = _isActive && !pgm && !markers;

                _logPgm = pgm;
                _logMarkers = markers;
            }

            if (shouldStop)
            {
                Stop();
            }
        }

        /// <summary>
        /// True between Start and Stop, while lines reach the log file.
        /// </summary>
        public static bool IsActive
        {
            get { lock (_lock) { return _isActive; } }
        }

        /// <summary>
        /// Starts the log from the Live button; the file work runs off the calling thread.
        /// </summary>
        public static Task WriteTimeInitialise() => Task.Run(Start);

        /// <summary>
        /// Ends the log from the Live button; the file work runs off the calling thread.
        /// </summary>
        public static Task WriteTimeFinalise() => Task.Run(Stop);

        public static void WritePgm(string pgmLabel)
        {
            // The flag check and the write take the lock separately, so a flag change can fall
            // between them.
            if (LogPgm)
            {
                Write(pgmLabel);
            }
        }

        public static void WriteMarker()
        {
            if (LogMarkers)
            {
                Write("Marker");
            }
        }

        /// <summary>
        /// Program indításakor vagy Record elindításakor hívva (ha bekapcsolva van valamelyik log)
        /// </summary>
        public static void Start()
        {
            lock (_lock)
            {
                // Ha valamelyik logolás be van kapcsolva, akkor elindítjuk a naplózást
                if (_isActive || (!_logPgm && !_logMarkers))
                {
                    return;
                }

                _isActive = true;

                // Mappa létrehozása, ha még nem létezik
                if (!Directory.Exists(LogDirectory))
                {
                    Directory.CreateDirectory(LogDirectory);
                }

                // Fájlnév generálása az aktuális dátummal és idővel
                string dateTimePart = DateTime.Now.ToString("yyMMdd-HHmmss", CultureInfo.InvariantCulture);
                string fileName = $"CalveLioLog-{dateTimePart}.log";
                _currentLogFilePath = Path.Combine(LogDirectory, fileName);

                // Fejléc írása
                string nowStr = DateTime.Now.ToString("yyyy. MM. dd. HH:mm:ss", CultureInfo.InvariantCulture);
                string initialContent = $"{nowStr}, vendor-site.example{Environment.NewLine}" +
                                        $"{nowStr}, FENVONEX Gostream Controller - Record log{Environment.NewLine}" +
                                        $"{nowStr}, StartRecording{Environment.NewLine}";

                // Creates the file, or replaces it if a file with that name already exists.
                File.WriteAllText(_currentLogFilePath, initialContent);
            }
        }

        /// <summary>
        /// Program bezárásakor hívva, ha még fut a Log
        /// </summary>
        public static void Stop()
        {
            lock (_lock)
            {
                if (_isActive && _currentLogFilePath != null)
                {
                    string nowStr = DateTime.Now.ToString("yyyy. MM. dd. HH:mm:ss", CultureInfo.InvariantCulture);
                    string stopContent = $"{nowStr}, StopRecording";
                    File.AppendAllText(_currentLogFilePath, stopContent + Environment.NewLine);
                }
                // Runs even when inactive, so an extra Stop only clears state and writes nothing.
                _isActive = false;
                _currentLogFilePath = null;
            }
        }

        /// <summary>
        /// Meglévő logfájlba egy üzenetének írása az időadatokkal együtt
        /// </summary>
        public static void Write(string vuTimeUzenet)
        {
            lock (_lock)
            {
                if (!_isActive || _currentLogFilePath == null)
                {
                    return;
                }

                string nowStr = DateTime.Now.ToString("yyyy. MM. dd. HH:mm:ss", CultureInfo.InvariantCulture);

                TimeSpan rt = VURecordTimer.VURecordTime;
                // Uses the Hours component only, so 25 hours shows as 01. For 1h 2m 3.045s the
                // result is "01:02:03.0450000": milliseconds padded to three digits, then four
                // literal zeros.
                string timerStr = $"{rt.Hours:00}:{rt.Minutes:00}:{rt.Seconds:00}.{rt.Milliseconds:000}0000";

                string line = $"{nowStr}, {timerStr}, {vuTimeUzenet}";

                File.AppendAllText(_currentLogFilePath, line + Environment.NewLine);
            }
        }
    }
}
