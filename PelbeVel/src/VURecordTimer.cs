/*
 * Process-wide recording clock that reports a base offset plus a running stopwatch, with all state
 * guarded by one lock. The first StartOrUpdateOffset starts counting from the given offset. Later
 * calls are ignored unless Arm came first, which lets exactly one later call replace the offset.
 * Stop zeroes everything.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace PelbeVel
{
    public static class VURecordTimer
    {
        static readonly Stopwatch _stopwatch = new Stopwatch();
        static TimeSpan _baseOffset = TimeSpan.Zero;
        static readonly object _lock = new object();

        public static TimeSpan VURecordTime
        {
            get
            {
                lock (_lock)
                {
                    // Example: an offset of 00:01:30 with 10 s on the stopwatch reads as 00:01:40.
                    return _baseOffset + _stopwatch.Elapsed;
                }
            }
        }

        /// <summary>
        /// Mark that the next StartOrUpdateOffset call should force-update the offset.
        /// </summary>
        static bool _recordArmed = false;

        public static void Arm()
        {
            lock (_lock)
            {
                _recordArmed = true;
            }
        }

        /// <summary>
        /// Start the timer with the given offset if it isn't already running.
        /// If the timer is already running and Arm() was called, update the offset.
        /// </summary>
        public static void StartOrUpdateOffset(TimeSpan offset)
        {
            lock (_lock)
            {
                if (!_stopwatch.IsRunning)
                {
                    _baseOffset = offset;
                    _stopwatch.Restart();
                    _recordArmed = false;
                }
                else if (_recordArmed)
                {
                    // An armed update swaps the offset and restarts the stopwatch, so counting
                    // continues from the new offset.
                    _baseOffset = offset;
                    _stopwatch.Restart();
                    _recordArmed = false;
                }
            }
        }

        public static void Stop()
        {
            lock (_lock)
            {
                _stopwatch.Reset();
                _baseOffset = TimeSpan.Zero;
                _recordArmed = false;
            }
        }

        public static TimeSpan ParseRecordDuration(string recordDuration)
        {
            // Only the hh:mm:ss shape parses; for example, "01:02:03" gives 1 h 2 min 3 s. Hours
            // above 23 and any other text, including null, give zero.
            if (TimeSpan.TryParseExact(recordDuration, "hh\\:mm\\:ss", CultureInfo.InvariantCulture, out TimeSpan result))
            {
                return result;
            }
            return TimeSpan.Zero;
        }
    }
}
