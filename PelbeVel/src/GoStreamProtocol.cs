/*
 * Reads every embedded protocol definition resource once and builds a catalog indexed by device
 * type, with one fallback entry for undeclared types. EnsureLoaded then picks one file as the
 * current protocol. The other queries (Interfaces, HasInterface, TryGetIndexRange, TryResolve,
 * LoadedProfileKey) read that current file. All members share static state guarded by one lock.
 * Callers are expected to call EnsureLoaded with the device type before resolving events; until
 * then those queries report nothing known. TryResolve turns a notification's value array into a
 * target value with bounds, context names and a switch flag, and DescribeResult and IsReportable
 * turn failures into messages.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace PelbeVel;

/// <summary>
/// Loader and resolver for the GoStream device protocol definition files.
///
/// The definition files are embedded in the executable as resources under
/// <c>Protocols/</c>, so the device profile can be switched while running. Each file
/// declares the device types it covers (<c>device_types</c>). When several files cover
/// the same device type, the one with the highest protocol version wins. Device types
/// that no file declares use the fallback file: the one marked as fallback, otherwise
/// the file of the highest declared device type, otherwise the first file.
/// </summary>
public static class GoStreamProtocol
{
    /// <summary>
    /// Returns a new empty dictionary on each call while nothing is loaded, so callers never
    /// receive null.
    /// </summary>
    public static IReadOnlyDictionary<string, GoStreamProtocolInterface> Interfaces =>
        _loaded?.Interfaces ?? new Dictionary<string, GoStreamProtocolInterface>();

    /// <summary>Version string of the loaded definition file (e.g. "26.1011.0")</summary>
    public static string LoadedVersion => _loaded?.Version ?? "";

    /// <summary>Protocol version of the loaded definition file</summary>
    public static string LoadedProtocolVersion => _loaded?.ProtocolVersion ?? "";

    /// <summary>File name of the loaded definition file (e.g. "_gostreamLightCompact-Protocol.json")</summary>
    public static string LoadedFileName => _loadedFileName;

    /// <summary>Display name for a device type value (from device_names)</summary>
    public static string GetDeviceName(int deviceType)
    {
        // The catalog is built on first use, so this works even before EnsureLoaded has run.
        BuildCatalog();
        lock (_lock)
        {
            // Only files indexed by their own device_types are consulted; a type that falls back
            // to the fallback file gets "" here, even if that file has a name for it.
            if (_byDeviceType != null &&
                _byDeviceType.TryGetValue(deviceType, out var entry) &&
                entry.File.DeviceNames != null &&
                entry.File.DeviceNames.TryGetValue(
                    deviceType.ToString(System.Globalization.CultureInfo.InvariantCulture), out var name))
            {
                return name;
            }
        }
        return "";
    }

    /// <summary>
    /// Which definition file a device type requires. Falls back on the fallback file
    /// when no file declares the device type.
    /// </summary>
    public static string ResolveFileName(int deviceType)
    {
        BuildCatalog();
        lock (_lock)
        {
            // Unlike GetDeviceName, an undeclared type reports the fallback file; "" only when the
            // catalog holds no file at all.
            if (_byDeviceType != null && _byDeviceType.TryGetValue(deviceType, out var entry))
                return entry.FileName;
            return _fallback?.FileName ?? "";
        }
    }

    private static readonly object _lock = new();
    private static GoStreamProtocolFile? _loaded;
    /// <summary>
    /// Holds the device type of the last EnsureLoaded call; the cache hit there requires _loaded to
    /// be set, so the first call always loads.
    /// </summary>
    private static int _loadedForDeviceType = int.MinValue;
    private static string _loadedFileName = "";

    /// <summary>
    /// One readable definition file; the parsed Version ranks files that declare the same device
    /// type.
    /// </summary>
    private sealed class ProtocolEntry
    {
        public string ResourceName { get; init; } = "";
        public string FileName { get; init; } = "";
        public GoStreamProtocolFile File { get; init; } = new();
        /// <summary>
        /// Stays 0.0 when protocol_version is missing or unparsable, so such a file loses every
        /// version comparison.
        /// </summary>
        public Version Version { get; init; } = new Version(0, 0);
    }

    private const string ResourcePrefix = "Protocols/";

    // Catalog of every embedded definition file, plus indexes built from device_types
    private static List<ProtocolEntry>? _catalog;
    /// <summary>
    /// Device type to winning entry; filled once by IndexDeviceTypes.
    /// </summary>
    private static Dictionary<int, ProtocolEntry>? _byDeviceType;
    private static ProtocolEntry? _fallback;

    /// <summary>Reads every embedded definition file once and builds the device type index.</summary>
    private static void BuildCatalog()
    {
        lock (_lock)
        {
            // The catalog is assigned before any file is read, so a build that finds no usable
            // file is final and never retried.
            if (_catalog != null)
                return;
            _catalog = new List<ProtocolEntry>();
            _byDeviceType = new Dictionary<int, ProtocolEntry>();
            var assembly = Assembly.GetExecutingAssembly();
            // Case-insensitive name order makes the catalog order repeatable; that order breaks
            // version ties in IndexDeviceTypes and picks the last-resort fallback.
            var resourceNames = assembly.GetManifestResourceNames()
                .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (var resourceName in resourceNames)
            {
                try
                {
                    using var stream = assembly.GetManifestResourceStream(resourceName);
                    if (stream == null)
                        continue;
                    using var reader = new StreamReader(stream);
                    var file = JsonSerializer.Deserialize(reader.ReadToEnd(), AppJsonContext.Default.GoStreamProtocolFile);
                    // A file that parses but declares no interfaces is dropped as well, so it can
                    // neither win a device type nor become the fallback.
                    if (file?.Interfaces == null || file.Interfaces.Count == 0)
                        continue;
                    _catalog.Add(new ProtocolEntry
                    {
                        ResourceName = resourceName,
                        FileName = resourceName.Substring(ResourcePrefix.Length),
                        File = file,
                        Version = ParseVersion(file.ProtocolVersion),
                    });
                }
                catch (Exception)
                {
                    // A definition file that cannot be read is skipped
                }
            }
            // Indexing must run before ChooseFallback, which falls back on the index's highest
            // key.
            IndexDeviceTypes();
            ChooseFallback();
        }
    }

    /// <summary>Maps each declared device type to its file; the highest protocol version wins.</summary>
    private static void IndexDeviceTypes()
    {
        foreach (var entry in _catalog!)
        {
            foreach (var deviceType in ReadDeviceTypes(entry.File.DeviceTypes))
            {
                // Replaces the existing entry unless the new one is strictly older, so on equal
                // versions the later file in name order wins. Example: versions 1.2 and 1.10 for
                // type 5 compare numerically, so the 1.10 file takes type 5.
                if (!_byDeviceType!.TryGetValue(deviceType, out var existing) || !(entry.Version < existing.Version))
                    _byDeviceType[deviceType] = entry;
            }
        }
    }

    private static void ChooseFallback()
    {
        // An explicit fallback flag takes priority; among flagged files the highest protocol
        // version is chosen.
        _fallback = _catalog!
            .Where(e => e.File.IsFallback)
            .OrderByDescending(e => e.Version)
            .FirstOrDefault();
        if (_fallback != null)
            return;
        if (_byDeviceType!.Count > 0)
        {
            // Example: files declaring types 3 and 7 and none flagged means the file indexed for
            // type 7 becomes the fallback.
            var highest = _byDeviceType.Keys.Max();
            _fallback = _byDeviceType[highest];
            return;
        }
        // Reached only when no file declares any device type; null when the catalog is empty.
        _fallback = _catalog.FirstOrDefault();
    }

    /// <summary>device_types may be a single number or an array of numbers.</summary>
    private static IEnumerable<int> ReadDeviceTypes(JsonElement? element)
    {
        if (element is null)
            yield break;
        var value = element.Value;
        // TryGetInt32 rejects fractions and out-of-range numbers, so 2.5 declares nothing.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var single))
        {
            yield return single;
            yield break;
        }
        // Strings, objects and other kinds declare no device type.
        if (value.ValueKind != JsonValueKind.Array)
            yield break;
        foreach (var item in value.EnumerateArray())
        {
            // Non-integer array items are skipped individually; the rest of the array still
            // counts.
            if (item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var deviceType))
                yield return deviceType;
        }
    }

    private static Version ParseVersion(string? text)
    {
        // Version.TryParse needs at least major.minor, so "3" as well as null becomes 0.0.
        return Version.TryParse(text, out var version) ? version : new Version(0, 0);
    }

    /// <summary>Parameter profile key of the loaded definition file (used as the lookup key of per-device tables)</summary>
    public static string LoadedProfileKey => BuildProfileKey(_loadedFileName);

    /// <summary>
    /// Normalizes a device definition file name into a parameter profile key.
    /// Strip the prefix, the <c>-Protocol.json</c> suffix, etc. and lowercase the rest
    /// ("_gostreamLightCompact-Protocol.json" → "lightcompact").
    /// </summary>
    private static string BuildProfileKey(string fileName)
    {
        // Empty while nothing is loaded, so LoadedProfileKey is "" too.
        if (string.IsNullOrWhiteSpace(fileName))
            return "";
        var key = fileName;
        if (key.StartsWith("_gostream", StringComparison.OrdinalIgnoreCase))
            key = key.Substring("_gostream".Length).TrimStart(' ', '_', '-');
        // Requiring an index above 0 means a name that starts with "-protocol" takes the
        // extension-stripping path instead.
        var suffix = key.IndexOf("-protocol", StringComparison.OrdinalIgnoreCase);
        if (suffix > 0)
            key = key.Substring(0, suffix);
        else
            key = Path.GetFileNameWithoutExtension(key);
        // Example: "Mini Pro-Protocol.json" is cut to "Mini Pro", then the letters are lowercased
        // and the space becomes a hyphen: "mini-pro". "Foo.json" has no suffix and becomes "foo".
        var sb = new StringBuilder(key.Length);
        var text = key.Trim();
        for (int i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // Characters other than letters, digits, space, hyphen and underscore are dropped, and
            // separators all become hyphens.
            if (char.IsLetterOrDigit(c))
                sb.Append(char.ToLowerInvariant(c));
            else if (c == ' ' || c == '-' || c == '_')
                sb.Append('-');
        }
        // Leading and trailing hyphens are trimmed; hyphens inside the key stay as they are.
        return sb.ToString().Trim('-');
    }

    /// <summary>
    /// Ensures a definition file matching the device type is loaded. If the same type
    /// is already loaded, nothing is done (cheap). Returns <c>false</c> when no
    /// definition file is available, not even a fallback.
    /// </summary>
    public static bool EnsureLoaded(int deviceType)
    {
        BuildCatalog();
        lock (_lock)
        {
            // The cache key is the device type, not the file, so switching between two types that
            // share a file still reassigns the fields.
            if (_loaded != null && _loadedForDeviceType == deviceType)
                return true;
            if (_catalog is null || _catalog.Count == 0) return false;
            // Undeclared device types use the fallback chosen during the catalog build.
            if (!_byDeviceType!.TryGetValue(deviceType, out var pick))
                pick = _fallback;
            if (pick is null) return false;
            // The three fields change together under the lock, so the loaded file, its device type
            // and its name always match each other.
            _loaded = pick.File;
            _loadedForDeviceType = deviceType;
            _loadedFileName = pick.FileName;
            return true;
        }
    }

    /// <summary>The operation type is one the controller sends (Set)</summary>
    private static bool IsSettable(GoStreamProtocolParameter p)
    {
        // Substring match, so any interface type text containing "set" in any letter case counts
        // as sent by the controller.
        return p.InterfaceType != null &&
               p.InterfaceType.Contains("set", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether the event pushes state changes on its own (Push)</summary>
    public static bool SendsPush(GoStreamProtocolInterface def)
    {
        // Also a substring match: an event pushes when any of its parameters has an interface type
        // containing "pus".
        return def.Parameters != null &&
               def.Parameters.Any(p =>
                   p.InterfaceType != null &&
                   p.InterfaceType.Contains("pus", StringComparison.OrdinalIgnoreCase));
    }

    public static bool HasInterface(string interfaceId)
    {
        // Exact, case-sensitive key lookup in the current file; false while nothing is loaded.
        return _loaded?.Interfaces != null && _loaded.Interfaces.ContainsKey(interfaceId);
    }

    /// <summary>
    /// Value range of the first settable parameter with a numeric range constraint.
    /// </summary>
    /// <returns><c>true</c> if a range constraint was found.</returns>
    public static bool TryGetIndexRange(string interfaceId, out int min, out int max)
    {
        min = 0;
        max = 0;
        if (_loaded?.Interfaces == null ||
            !_loaded.Interfaces.TryGetValue(interfaceId, out var def) ||
            def.Parameters == null)
        {
            return false;
        }
        foreach (var p in def.Parameters)
        {
            // Parameters the controller cannot send are ignored even when they carry a range.
            if (!IsSettable(p)) continue;
            var c = p.Constraint;
            // Both bounds must be JSON numbers; a range whose bounds are strings is skipped and
            // the search goes on to the next settable parameter.
            if (c != null &&
                string.Equals(c.Kind, "range", StringComparison.OrdinalIgnoreCase) &&
                TryGetNumber(c.Min, out var lo) &&
                TryGetNumber(c.Max, out var hi))
            {
                // Bounds are rounded to the nearest integer, e.g. 1.6 to 8.4 gives 2 and 8;
                // Math.Round rounds a .5 value to the nearest even number.
                min = (int)Math.Round(lo);
                max = (int)Math.Round(hi);
                return true;
            }
        }
        return false;
    }

    private static bool IsIntegerType(GoStreamProtocolParameter p)
    {
        // Only types beginning with "int_" count; "bool" and other types are not integers here.
        return p.Type != null && p.Type.StartsWith("int_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves an event notification to a canonical event (interfaceId + ordered
    /// values). The value array must have one entry per declared parameter; the target
    /// is the last settable parameter in definition order, and the parameters before it
    /// form the context.
    /// </summary>
    public static ProtocolMatchResult TryResolve(
        string interfaceId,
        JsonElement value,
        out ResolvedGoStreamEvent? resolved)
    {
        resolved = null;
        if (_loaded?.Interfaces == null)
            return ProtocolMatchResult.UnknownInterface;
        if (!_loaded.Interfaces.TryGetValue(interfaceId, out var def) || def.Parameters == null)
            return ProtocolMatchResult.UnknownInterface;

        var parameters = def.Parameters;
        // The target is chosen only among settable parameters; an event with none is read-only
        // even when it has parameters.
        var settable = parameters.Where(IsSettable).ToList();
        if (settable.Count == 0)
            return ProtocolMatchResult.ReadOnly;

        if (value.ValueKind != JsonValueKind.Array)
            return ProtocolMatchResult.ValueMismatch;
        var elements = value.EnumerateArray().ToList();
        // Positions must line up one to one. Example: three declared parameters with the value [1,
        // 2] is a mismatch.
        if (elements.Count != parameters.Count)
            return ProtocolMatchResult.ValueMismatch;

        // Raw and numeric form of each value
        var rawValues = new List<string>(elements.Count);
        var values = new List<double>(elements.Count);
        var allNumeric = true;
        foreach (var el in elements)
        {
            rawValues.Add(el.GetRawText());
            if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var d))
            {
                values.Add(d);
            }
            else if (el.ValueKind == JsonValueKind.True || el.ValueKind == JsonValueKind.False)
            {
                // Booleans map to 1 and 0 but clear allNumeric, so the target then gets no numeric
                // range.
                values.Add(el.ValueKind == JsonValueKind.True ? 1 : 0);
                allNumeric = false;
            }
            else
            {
                // Strings, nulls and objects keep their place as 0; their real text stays in
                // rawValues.
                values.Add(0);
                allNumeric = false;
            }
        }

        // Pick the last settable parameter by definition order.
        var target = settable[settable.Count - 1];
        // Guards the position lookup; the context and TargetIndex below rely on it.
        var targetIndex = parameters.IndexOf(target);
        if (targetIndex < 0)
            return ProtocolMatchResult.ValueMismatch;

        var constraint = target.Constraint;
        var isRange = constraint != null &&
                      string.Equals(constraint.Kind, "range", StringComparison.OrdinalIgnoreCase);
        var supportsRange = false;
        double levelMin, levelMax;
        string listInterfaceId = "";
        // Example: parameters A (get), B (set) and C (set) with value [2, 1, 40] make C the target
        // at index 2. If C has a range of 0 to 100 and all three values are numbers, Min 0 and Max
        // 100 are reported.
        if (isRange && allNumeric &&
            TryGetNumber(constraint!.Min, out levelMin) && TryGetNumber(constraint!.Max, out levelMax))
        {
            // numeric range, only when every value is a number
            supportsRange = true;
        }
        else
        {
            // No numeric range: the current value serves as both bounds
            levelMin = levelMax = values[targetIndex];
            // Example: a range whose two bounds are both the string "source" sets ListInterfaceId
            // to "source"; differing strings set nothing.
            if (isRange)
            {
                // A range whose bounds are the same string names the list it refers to
                var minText = GetStringOrNull(constraint!.Min);
                var maxText = GetStringOrNull(constraint!.Max);
                if (minText != null && string.Equals(minText, maxText, StringComparison.Ordinal))
                    listInterfaceId = minText;
            }
            // Event-driven list parameter: "name": { "kind": "reference", "interfaceId": "camera" }
            else if (constraint != null &&
                string.Equals(constraint.Kind, "reference", StringComparison.OrdinalIgnoreCase))
                listInterfaceId = constraint.InterfaceId ?? "";
        }

        var isInteger = IsIntegerType(target);
        // The switch test is separate from the range test, so a range target can still be reported
        // as two-state.
        var isTwoState = IsTwoStateTarget(interfaceId, target);

        // Context = the leading (non-target) parameters, in order
        var ctxNames = parameters.Take(targetIndex).Select(p => p.Name ?? "").ToList();
        resolved = new ResolvedGoStreamEvent
        {
            InterfaceId = interfaceId,
            DisplayName = string.IsNullOrWhiteSpace(def.DisplayName) ? interfaceId : def.DisplayName,
            Category = def.Category ?? "",
            Values = values,
            RawValues = rawValues,
            TargetIndex = targetIndex,
            TargetName = target.Name ?? $"param{targetIndex}",
            Min = levelMin,
            Max = levelMax,
            IsInteger = isInteger,
            SupportsRange = supportsRange,
            IsTwoState = isTwoState,
            ListInterfaceId = listInterfaceId,
            ContextNames = ctxNames,
        };
        return ProtocolMatchResult.Ok;
    }

    /// <summary>
    /// Whether the target is a two-state switch rather than a level.
    ///
    /// A boolean is a switch, and so is a non-array integer whose enum constraint has
    /// exactly the two entries <c>0</c> and <c>1</c>, unless the interface is in the
    /// <c>NotSwitches</c> set below.
    /// </summary>
    private static bool IsTwoStateTarget(string interfaceId, GoStreamProtocolParameter target)
    {
        // Checked first, so a listed interface is never a switch, even when its target is a bool.
        if (NotSwitches.Contains(interfaceId))
            return false;
        if (string.Equals(target.Type, "bool", StringComparison.OrdinalIgnoreCase))
            return true;
        var c = target.Constraint;
        // Array types such as an integer array are never switches, even with a 0/1 enum.
        if (!IsIntegerType(target) || (target.Type ?? "").Contains("array", StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.Equals(c?.Kind, "enum", StringComparison.OrdinalIgnoreCase))
            return false;
        var entries = c!.Entries;
        // The entries must be exactly 0 and 1: {0, 1} qualifies; {0, 1, 2} and {1, 2} do not.
        return entries != null
            && entries.Count == 2
            && entries.Any(e => e.Value == 0)
            && entries.Any(e => e.Value == 1);
    }

    // Events whose integer target has the 0/1 shape but that are not treated as switches.
    private static readonly HashSet<string> NotSwitches = new HashSet<string>(StringComparer.Ordinal)
    {
        "recordStart",
        "networkProtocol",
        "landscapeMode",
        "landscapeInputRotate",
    };

    private static bool TryGetNumber(JsonElement? element, out double value)
    {
        value = 0;
        // Only a JSON number is read; a numeric string such as "5" fails.
        if (element is null || element.Value.ValueKind != JsonValueKind.Number) return false;
        return element.Value.TryGetDouble(out value);
    }

    /// <summary>Returns the string value when the element is a non-blank JSON string; otherwise null.</summary>
    private static string? GetStringOrNull(JsonElement? element)
    {
        // Whitespace-only text counts as absent, so a range with blank string bounds names no
        // list.
        if (element is null || element.Value.ValueKind != JsonValueKind.String) return null;
        var s = element.Value.GetString();
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    /// <summary>
    /// Human-readable description of a match result.
    /// </summary>
    public static string DescribeResult(ProtocolMatchResult result, string interfaceId)
    {
        // Ok and any other value fall to the default and give "".
        return result switch
        {
            ProtocolMatchResult.UnknownInterface =>
                "Unknown event - Contact the developer.",
            ProtocolMatchResult.ReadOnly =>
                "Read-only event",
            ProtocolMatchResult.NoRangeTarget =>
                "The event is not of the supported type yet - Contact the developer.",
            ProtocolMatchResult.ValueMismatch =>
                "Could not be identified unambiguously - Contact the developer.",
            _ => ""
        };
    }

    /// <summary>Whether the result should be recorded as an unknown event</summary>
    public static bool IsReportable(ProtocolMatchResult result) => result switch
    {
        ProtocolMatchResult.UnknownInterface or
        ProtocolMatchResult.NoRangeTarget or
        ProtocolMatchResult.ValueMismatch => true,
        _ => false
    };
}
