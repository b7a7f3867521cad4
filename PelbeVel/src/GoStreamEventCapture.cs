/*
 * Tracks status messages from the switcher. Every message that resolves against the loaded command
 * map refreshes a per-field record of its latest numeric and raw values, and a change in a field's
 * raw value is announced through ValueChanged. While learn mode is on, the first resolved message
 * ends capture and goes to EventCaptured, and unresolved messages go to EventRejected with an
 * explanation. All state sits in static dictionaries guarded by one lock and keyed by BuildKey.
 * The remaining classes are the shapes read from the command map file and the resolved-event
 * result.
 */
using System.Text.Json;

namespace PelbeVel
{
    /// <summary>
    /// A message that arrived while learn mode was active but could not be
    /// turned into a formula. Lets the editor explain why nothing was captured
    /// instead of silently sitting there waiting.
    /// </summary>
    public sealed class CaptureRejection
    {
        /// <summary>
        /// Taken from GoStreamProtocol.IsReportable for the match result that caused the rejection.
        /// </summary>
        public bool Reportable { get; init; }
        public string Message { get; init; } = "";
        public string InterfaceId { get; init; } = "";
        public string RawJson { get; init; } = "";
    }

    /// <summary>
    /// Captures the last WebSocket event received from GoStream Deck when enabled.
    /// Used by the button editor's "learn" mode to auto-fill interface id and value.
    /// Since only one event can be useful in a learn session, capturing stops after
    /// the first match.
    /// </summary>
    public static class GoStreamEventCapture
    {
        /// <summary>
        /// Messages with these ids return before resolution, so they never update the value
        /// dictionaries, raise any event, or produce a rejection in learn mode.
        /// </summary>
        private static readonly HashSet<string> _ignoredIds = new(StringComparer.Ordinal)
        {
            "audioMeter",
            "audioMeterList",
            "recordDuration",
            "recordFree",
            "ISORecordFree",
            "playProgress",
            "playStatus",
            "liveStreamOutputStatus",
            "transitionStatus",
            "tBar",
            "diskFormatStatus",
            "pgmTally",
            "pvwTally"
        };

        /// <summary>
        /// Learn-mode flag, read and written only under _lock.
        /// </summary>
        private static bool _capturing;
        private static readonly object _lock = new();
        /// <summary>
        /// The latest parsed and raw value arrays per BuildKey key share keys, but a raw entry can
        /// be missing after SetLastValue removes it.
        /// </summary>
        private static readonly Dictionary<string, double[]> _lastValues = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, string[]> _lastRawValues = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds the last raw target token per key and is used only to detect changes; after
        /// ForgetReportedValues clears it, the next report of each key is stored without raising
        /// ValueChanged.
        /// </summary>
        private static readonly Dictionary<string, string> _reportedTargets = new(StringComparer.Ordinal);

        /// <summary>Fires once when a capture completes (a resolved event is observed).</summary>
        public static event Action<ResolvedGoStreamEvent>? EventCaptured;

        /// <summary>Fires for a message received while capturing that could not be resolved.</summary>
        public static event Action<CaptureRejection>? EventRejected;

        public static bool IsCapturing { get { lock (_lock) return _capturing; } }

        public static void StartCapture()
        {
            lock (_lock) _capturing = true;
        }

        public static void StopCapture()
        {
            lock (_lock) _capturing = false;
        }

        /// <summary>Forgets which targets have been reported, so the next change to each is heard again.</summary>
        public static void ForgetReportedValues()
        {
            lock (_lock) _reportedTargets.Clear();
        }

        /// <summary>
        /// Prefixes the id with the values that come before the target, so the identifying leading
        /// fields of a list packet give separate keys. Example: id x, values [2, 5, 1], targetIndex
        /// 2 gives "x|2,5"; a targetIndex of 0 or less gives just "x". Invariant round-trip
        /// formatting keeps keys the same under any culture.
        /// </summary>
        public static string BuildKey(string interfaceId, IReadOnlyList<double> values, int targetIndex)
        {
            if (targetIndex <= 0) return interfaceId;
            return interfaceId + "|" + string.Join(",", values.Take(targetIndex).Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Returns null when the key was never stored or targetIndex is outside the stored array;
        /// only the values before the target affect which key is looked up.
        /// </summary>
        public static double? GetLastValue(string interfaceId, IReadOnlyList<double> values, int targetIndex)
        {
            var key = BuildKey(interfaceId, values, targetIndex);
            lock (_lock)
            {
                if (_lastValues.TryGetValue(key, out var vals) && targetIndex >= 0 && targetIndex < vals.Length)
                    return vals[targetIndex];
            }
            return null;
        }

        /// <summary>
        /// Same lookup as GetLastValue, but against the stored raw tokens.
        /// </summary>
        public static string? GetLastRawValue(string interfaceId, IReadOnlyList<double> values, int targetIndex)
        {
            var key = BuildKey(interfaceId, values, targetIndex);
            lock (_lock)
            {
                if (_lastRawValues.TryGetValue(key, out var vals) && targetIndex >= 0 && targetIndex < vals.Length)
                    return vals[targetIndex];
            }
            return null;
        }

        /// <summary>Remembers <paramref name="newValue"/> as the last received value of this field (targetIndex-aware), discarding any stale raw string.</summary>
        public static void SetLastValue(string interfaceId, IReadOnlyList<double> values, int targetIndex, double newValue)
        {
            var key = BuildKey(interfaceId, values, targetIndex);
            // Starts from the caller's list, not the stored array, so the stored entry becomes
            // that list with only the target slot replaced; an out-of-range target stores the list
            // unchanged.
            var arr = values.ToArray();
            if (targetIndex >= 0 && targetIndex < arr.Length) arr[targetIndex] = newValue;
            // _reportedTargets is left alone, so the next report is still compared with the last
            // reported raw value, not with this number.
            lock (_lock) { _lastValues[key] = arr; _lastRawValues.Remove(key); }
        }

        public static event Action<string>? ValueUpdated;

        /// <summary>Fires when a command report carries a value for the target that differs from the last one heard.</summary>
        public static event Action<ResolvedGoStreamEvent, string>? ValueChanged;

        /// <summary>Called by the WebSocket handler for every incoming message.</summary>
        public static void Observe(GoStreamMessage msg)
        {
            if (msg.Id == null) return;

            bool currentlyCapturing;
            // Capture state is sampled once, before resolution, so the whole message is handled
            // under one consistent view of learn mode.
            lock (_lock) currentlyCapturing = _capturing;

            if (_ignoredIds.Contains(msg.Id)) return;

            var result = GoStreamProtocol.TryResolve(msg.Id, msg.Value, out var resolved);
            if (result == ProtocolMatchResult.Ok && resolved != null)
            {
                // Scalar and list packets land under the same kind of key that GetLastValue and
                // SetLastValue build.
                var key = BuildKey(resolved.InterfaceId, resolved.Values, resolved.TargetIndex);
                var targetIdx = resolved.TargetIndex;
                // newRaw is null when the target index falls outside the raw tokens; the values
                // are still stored, but change tracking is skipped.
                var newRaw = targetIdx >= 0 && targetIdx < resolved.RawValues.Count ? resolved.RawValues[targetIdx] : null;
                string? previousRaw = null;
                lock (_lock)
                {
                    _lastValues[key] = resolved.Values.ToArray();
                    _lastRawValues[key] = resolved.RawValues.ToArray();
                    if (newRaw != null)
                    {
                        // previousRaw stays null on the first report of a key, so a first sighting
                        // is only recorded and never reported as a change.
                        _reportedTargets.TryGetValue(key, out previousRaw);
                        _reportedTargets[key] = newRaw;
                    }
                }

                // Listener exceptions are swallowed so one failing subscriber cannot stop the
                // change check or capture for this message.
                try { ValueUpdated?.Invoke(key); } catch { }

                // Change is judged by ButtonActionCondition.SameValue on the raw tokens, and the
                // old token is passed along with the event.
                if (previousRaw != null && newRaw != null && !ButtonActionCondition.SameValue(previousRaw, newRaw))
                {
                    try { ValueChanged?.Invoke(resolved, previousRaw); } catch { }
                }

                if (currentlyCapturing)
                {
                    // Capture is switched off before EventCaptured fires, so only one resolved
                    // message is delivered per learn session, and a handler that restarts capture
                    // is not undone afterwards.
                    lock (_lock) _capturing = false;
                    EventCaptured?.Invoke(resolved);
                }
                return;
            }

            // Outside learn mode, messages that fail to resolve are dropped without any event.
            if (!currentlyCapturing) return;

            EventRejected?.Invoke(new CaptureRejection
            {
                Message = GoStreamProtocol.DescribeResult(result, msg.Id),
                InterfaceId = msg.Id,
                RawJson = BuildRawJson(msg),
                Reportable = GoStreamProtocol.IsReportable(result)
            });
        }

        private static string BuildRawJson(GoStreamMessage msg)
        {
            // msg has already been deserialized at this point; reconstruct a compact representation.
            try
            {
                // Rebuilt from the deserialized fields, with id and type inserted as they are and
                // the value's raw JSON text.
                return $"{{\"id\":\"{msg.Id}\",\"type\":\"{msg.Type}\",\"value\":{msg.Value.GetRawText()}}}";
            }
            catch
            {
                // Reached when GetRawText throws, for example on a default JsonElement; only the
                // id is kept.
                return "{\"id\":\"" + msg.Id + "\"}";
            }
        }
    }

    // -------------------------------------------------------------------------
    // JSON protocol add-on model
    // -------------------------------------------------------------------------

    public sealed class GoStreamProtocolFile
    {
        public string? Version { get; set; }
        public string? ProtocolVersion { get; set; }
        public JsonElement? DeviceTypes { get; set; }
        public Dictionary<string, string>? DeviceNames { get; set; }
        public bool IsFallback { get; set; }
        public string? SourceFile { get; set; }
        public string? GeneratedAt { get; set; }

        /// <summary>Maps UI interface ID → capability descriptor.</summary>
        public Dictionary<string, GoStreamProtocolInterface> Interfaces { get; set; }
    }

    /// <summary>
    /// One command map entry, looked up by interface id in GoStreamProtocolFile.Interfaces.
    /// </summary>
    public sealed class GoStreamProtocolInterface
    {
        /// <summary>SET or GET.</summary>
        public string Category { get; set; }
        public string DisplayName { get; set; }
        public List<GoStreamProtocolParameter> Parameters { get; set; }
    }

    public sealed class GoStreamProtocolParameter
    {
        /// <summary>param, index, or raw (set by the backend extractor).</summary>
        public string InterfaceType { get; set; }
        public string? Name { get; set; }
        /// <summary>int, float, boolean, string, mixed, etc.</summary>
        public string Type { get; set; }
        public string? Description { get; set; }
        public GoStreamProtocolConstraint? Constraint { get; set; }
    }

    public sealed class GoStreamProtocolConstraint
    {
        /// <summary>range, reference, boolean, enum, string, index, raw</summary>
        public string Kind { get; set; }
        /// <summary>
        /// Kept as raw JSON elements, so the bounds are interpreted by whatever code reads the map.
        /// </summary>
        public JsonElement? Min { get; set; }
        public JsonElement? Max { get; set; }
        public string? InterfaceId { get; set; }
        public List<string>? Values { get; set; }
        public List<GoStreamProtocolEnumEntry>? Entries { get; set; }
    }

    public sealed class GoStreamProtocolEnumEntry
    {
        /// <summary>
        /// Pairs a numeric value with the Label shown for it in an enum constraint.
        /// </summary>
        public double Value { get; set; }
        public string Label { get; set; }
    }

    // -------------------------------------------------------------------------
    // Resolved event (result of matching a Socket.IO message to protocol)
    // -------------------------------------------------------------------------

    public sealed class ResolvedGoStreamEvent
    {
        /// <summary>
        /// Filled from the command map entry that the incoming message matched.
        /// </summary>
        public string InterfaceId { get; init; } = "";
        public string DisplayName { get; init; } = "";
        public string Category { get; init; } = "";
        /// <summary>All raw values from the packet (one element for scalar UIs, N for a *List packet).</summary>
        public List<double> Values { get; init; } = new();
        /// <summary>The unparsed tokens exactly as they appeared in the packet. Match on these to keep leading zeros.</summary>
        public List<string> RawValues { get; init; } = new();
        /// <summary>Which element of Values this formula refers to (default 0).</summary>
        public int TargetIndex { get; init; } = 0;
        /// <summary>Lower bound of the selected parameter's range.</summary>
        public double Min { get; init; }
        /// <summary>Upper bound of the selected parameter's range.</summary>
        public double Max { get; init; }
        /// <summary>True when the targeted parameter holds whole numbers.</summary>
        public bool IsInteger { get; init; }
        /// <summary>True when the targeted parameter has a range constraint, so the slider should be shown.</summary>
        public bool SupportsRange { get; init; }
        /// <summary>True when the targeted parameter is a true/false switch.</summary>
        public bool IsTwoState { get; init; }
        /// <summary>True when the target can be toggled: a two-state switch or an "enable" parameter.</summary>
        public bool SupportsToggle => IsTwoState || string.Equals(TargetName, "enable", StringComparison.OrdinalIgnoreCase);
        /// <summary>The value of the targeted parameter (equals Values[0] for scalar events).</summary>
        public double TargetValue => TargetIndex >= 0 && TargetIndex < Values.Count ? Values[TargetIndex] : 0;

        /// <summary>Name of the leaf parameter, e.g. "enable", "present", "first.first", or "" when unknown.</summary>
        public string TargetName { get; init; } = "";
        /// <summary>The **List companion interface when the packet is a list variant, e.g. "thudSettingsList". Empty for scalar events.</summary>
        public string ListInterfaceId { get; init; } = "";
        /// <summary>Names of the identifying parameters leading to the target, outermost first — e.g. ["first", "first"] for source first of generator first.</summary>
        public List<string> ContextNames { get; init; } = new();
    }
}
