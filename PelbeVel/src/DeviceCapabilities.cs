/*
 * Holds one immutable feature profile per switcher model and a static Current profile.
 * SetDeviceType picks a shared profile from the device-type table, and Reset returns to Unknown;
 * both raise Changed afterward. Instance helpers turn source and audio channel ids into labels and
 * turn labels back into ids. The static label helpers format pgmIndex and pvwIndex values against
 * Current.
 */
using System.Collections.Generic;
using System.Globalization;
using System;
using System.Linq;

namespace PelbeVel;

/// <summary>
/// Runtime feature flags for the connected GoStream device.
/// Probed from the device once after connect; consumers consult the helper properties
/// rather than testing DeviceType directly.
/// </summary>
public sealed class DeviceCapabilities
{
    /// <summary>
    /// -1 marks the unknown profile; IsKnown accepts any value of 0 or more.
    /// </summary>
    public int DeviceType { get; init; } = -1;
    public string DisplayName { get; init; } = "";
    public int PlayerCount { get; init; } = 1;
    public bool SupportsMultiSource { get; init; }
    public int MultiSourceWindowCount { get; init; }
    public bool UsesDeckMultiSourceUi { get; init; }
    public bool CreatesGroupViaJoin { get; init; }
    public IReadOnlyList<int> PlayerPgmSourceIds { get; init; } = Array.Empty<int>();
    public IReadOnlyDictionary<int, string> SourceNames { get; init; } = new Dictionary<int, string>();
    public IReadOnlyDictionary<int, string> AudioChannelNames { get; init; } = new Dictionary<int, string>();

    public bool SupportsIsoRecord { get; init; }
    public bool SupportsUpload { get; init; }
    public bool SupportsStillUpload { get; init; }
    /// <summary>
    /// Defaults to true, and no profile below overrides it.
    /// </summary>
    public bool SupportsStillSetFromStorage { get; init; } = true;

    public int StreamOutputCount { get; init; } = 3;

    public int StillSlotCount { get; init; } = 32;

    public int KeyCount { get; init; }
    public int DskCount { get; init; }
    /// <summary>Deck ATEM strips report DVEDsk=2, but the hardware has one DSK.</summary>
    public int LimitDskCount(int reported)
    {
        // With DskCount 1, a reported 2 becomes 1; with any other DskCount, such as 4, the
        // reported value passes through unchanged.
        return DskCount == 1 ? Math.Min(reported, 1) : reported;
    }
    public bool HasBackgroundTransition { get; init; }
    public bool SupportsStingerTransition { get; init; }
    /// <summary>Fixed device wipe pattern names (non-pattern device).</summary>
    public IReadOnlyList<string> FixedWipePatterns { get; init; } = Array.Empty<string>();

    public bool SupportsWindowCornerRadius { get; init; } = true;

    /// <summary>
    /// Replaced only by SetDeviceType and Reset; it points at one of the shared static profile
    /// instances, not a copy.
    /// </summary>
    public static DeviceCapabilities Current { get; private set; }
    public static bool IsKnown => Current?.DeviceType >= 0;
    public static event Action? Changed;

    public static void SetDeviceType(int deviceType)
    {
        Current = For(deviceType);
        // Handler exceptions are swallowed so a failing subscriber never reaches the caller,
        // though a throw still stops any handlers after it in the invocation list.
        try { Changed?.Invoke(); } catch { }
    }

    public static void Reset()
    {
        Current = Unknown;
        try { Changed?.Invoke(); } catch { }
    }

    /// <summary>
    /// Unmapped types fall back to Duet8Iso, so after SetDeviceType(99) IsKnown is true and
    /// Current.DeviceType is 3, not 99.
    /// </summary>
    private static DeviceCapabilities For(int deviceType) =>
        _profiles.TryGetValue(deviceType, out DeviceCapabilities caps) ? caps : Duet8Iso;

    // Newer Omni firmware labels SDI1..4, Player1/2, Program and Key1..2.
    // Keep the old 100..109 labels accepted for devices still showing that firmware.
    private static readonly Dictionary<string, int> OldOmniSourceIds
        = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SDI 1"] = 0,
        ["SDI 2"] = 1,
        ["SDI 3"] = 2,
        ["SDI 4"] = 3,
        ["Media Server 1"] = 10,
        ["Media Server 2"] = 11,
        ["Program"] = 101,
        ["Iso"] = 102,
        ["Key 1"] = 103,
        ["Key 2"] = 104,
        ["Black"] = 109
    };

    /// <summary>
    /// Consulted only when the profile also defines the matched id, so a name maps through this
    /// table only on models whose SourceNames contain that number.
    /// </summary>
    private static readonly Dictionary<string, int> FactorySourceIds
        = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Black"] = 0,
        ["SDI1"] = 1,
        ["SDI2"] = 2,
        ["SDI3"] = 3,
        ["SDI4"] = 4,
        ["HDMI"] = 5,
        ["Color Bars"] = 6,
        ["Media Server 1"] = 7,
        ["Media Server 2"] = 8,
        ["KeySource 1"] = 9,
        ["KeySource 2"] = 10,
        ["Match"] = 11,
        ["PIP box"] = 12,
        ["Program"] = 13,
        ["ISO"] = 101,
    };

    /// <summary>
    /// Built lazily on the first TryGetSourceId call; SourceNames is init-only, so the cached index
    /// stays in step with it.
    /// </summary>
    private Dictionary<string, int>? _sourceIdsByName;
    public int? TryGetSourceId(string displayName)
    {
        _sourceIdsByName ??= BuildReverseIndex(SourceNames);
        int sourceId;
        // Lookup order is the profile's own labels first, then the legacy table for DeviceType 20
        // only, then the factory table; all three ignore case, so "sdi 1" matches "SDI 1".
        if (_sourceIdsByName.TryGetValue(displayName, out sourceId))
            return sourceId;

        if (DeviceType == 20
            && OldOmniSourceIds.TryGetValue(displayName, out sourceId))
            return sourceId;

        // On Deck, "SDI1" maps to 1, which Deck's SourceNames contains, so 1 is returned; on
        // Omni12, "HDMI" maps to 5, which Omni12 lacks, so the result is null.
        if (FactorySourceIds.TryGetValue(displayName, out sourceId)
            && SourceNames.ContainsKey(sourceId))
            return sourceId;

        return null;
    }

    // First wins — the older duplicate labels ("Black", "SDI 1") are canonical.
    private static Dictionary<string, int> BuildReverseIndex(
        IReadOnlyDictionary<int, string> names)
    {
        Dictionary<string, int> index = new(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<int, string> pair in names)
        {
            // Skipping names already present keeps the first id seen instead of letting a later
            // duplicate overwrite it.
            if (!index.ContainsKey(pair.Value))
                index[pair.Value] = pair.Key;
        }
        return index;
    }

    /// <summary>
    /// Ids missing from the profile get a generic label, e.g. id 4 on Omni12 gives "Input 4".
    /// </summary>
    public string GetSourceName(int sourceId) =>
        SourceNames.TryGetValue(sourceId, out string name) ? name : $"Input {sourceId}";

    public static bool IsSourceInterface(string interfaceId)
    {
        // Exact, case-sensitive match on the two interface ids whose values are source numbers.
        return interfaceId == "pgmIndex" || interfaceId == "pvwIndex";
    }

    public static string SourceValueLabel(string interfaceId, string value)
    {
        int sourceId;
        // The value comes back untouched while no device is known, for other interfaces, or when
        // the trimmed text is not an integer; on Duet8Iso, ("pgmIndex", " 5 ") gives "HDMI 1" and
        // ("pgmIndex", "x") gives "x".
        if (!IsKnown
            || !IsSourceInterface(interfaceId)
            || !int.TryParse(value.Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out sourceId))
            return value;
        return Current.GetSourceName(sourceId);
    }

    public static string SourceEventLabel(ResolvedGoStreamEvent ev)
    {
        // TargetIndex picks which raw value to label, and an index outside RawValues leaves just
        // the event name. DisplayName "Program", TargetIndex 0 and RawValues ["2"] on Duet8Iso
        // give "Program (SDI 2)".
        if (!IsSourceInterface(ev.InterfaceId)
            || ev.TargetIndex < 0
            || ev.TargetIndex >= ev.RawValues.Count)
            return ev.DisplayName;
        return ev.DisplayName + " (" + SourceValueLabel(
            ev.InterfaceId,
            ev.RawValues[ev.TargetIndex]) + ")";
    }

    /// <summary>
    /// Falls back from audio names to source names to the bare number: on Duet8Iso, channel 7 has
    /// no audio name and yields "Color Bars", while channel 50 yields "50".
    /// </summary>
    public string GetAudioChannelName(int channelId) =>
        AudioChannelNames.TryGetValue(channelId, out string name) ? name
            : SourceNames.TryGetValue(channelId, out string src) ? src
            : channelId.ToString();

    // ── Device profiles ────────────────────────────────────────────────────
    private static readonly DeviceCapabilities Deck = new()
    {
        DeviceType = 5,
        DisplayName = "Deck (ATEM Mini/Pro family)",
        PlayerCount = 1,
        UsesDeckMultiSourceUi = false,
        SupportsIsoRecord = false,
        SupportsUpload = false,
        StreamOutputCount = 3,
        StillSlotCount = 32,
        KeyCount = 1,
        DskCount = 1,
        HasBackgroundTransition = false,
        SupportsStingerTransition = false,
        SupportsWindowCornerRadius = false,
        SourceNames = new Dictionary<int, string>
        {
            [0]  = "Black",
            [1]  = "Input 1",
            [2]  = "Input 2",
            [3]  = "Input 3",
            [4]  = "Input 4",
            [5]  = "HDMI",
            [6]  = "Color Bars",
            [7]  = "Media Server 1",
            [8]  = "Media Server 2",
            [9]  = "Key 1",
            [10] = "Key 2",
            [11] = "Match",
            [12] = "PIP Box",
            [13] = "Program",
            [101] = "ISO",
        },
        AudioChannelNames = new Dictionary<int, string>
        {
            [0] = "SuperSource", [1] = "Input 1", [2] = "Input 2",
            [3] = "Input 3", [4] = "Input 4",
            [7] = "Media Server 1", [8] = "Media Server 2",
        },
    };

    /// <summary>
    /// PlayerPgmSourceIds holds 20, the id labelled Program in this profile's SourceNames.
    /// </summary>
    private static readonly DeviceCapabilities Duet8Iso = new()
    {
        DeviceType = 3,
        DisplayName = "Duet 8 ISO",
        PlayerCount = 1,
        SupportsMultiSource = true,
        MultiSourceWindowCount = 2,
        UsesDeckMultiSourceUi = false,
        PlayerPgmSourceIds = new[] { 20 },
        CreatesGroupViaJoin = true,
        SupportsIsoRecord = true,
        SupportsUpload = false,
        StreamOutputCount = 3,
        StillSlotCount = 32,
        KeyCount = 1,
        DskCount = 4,
        HasBackgroundTransition = false,
        SupportsStingerTransition = false,
        SourceNames = new Dictionary<int, string>
        {
            // 0-7 are selectable inputs; 8 is PIP Program output only — live devices
            // reject PIP pick-player targets and program-source index 8.
            [0] = "Black",
            [1] = "SDI 1", [2] = "SDI 2", [3] = "SDI 3", [4] = "SDI 4",
            [5] = "HDMI 1", [6] = "HDMI 2",
            [7] = "Color Bars",
            [10] = "PIP Player 1",
            [13] = "Key 1",
            [14] = "Player 1 Video",
            [19] = "Media Player 1",
            [20] = "Program",
            [21] = "Player 1 Audio",
            [101] = "Program ISO",
            [102] = "Player ISO 1",
        },
        AudioChannelNames = new Dictionary<int, string>
        {
            [0] = "SuperSource",
            [1] = "SDI 1", [2] = "SDI 2", [3] = "SDI 3", [4] = "SDI 4",
            [5] = "HDMI 1", [6] = "HDMI 2",
            [8] = "PIP 1", [14] = "Player 1", [16] = "Media Player 1",
            [19] = "MixMinus Output",
        },
    };

    /// <summary>
    /// Serves several keys of the table below, so Current.DeviceType reads 4 even after
    /// SetDeviceType(17) or SetDeviceType(20).
    /// </summary>
    private static readonly DeviceCapabilities Omni12 = new()
    {
        DeviceType = 4,
        DisplayName = "Omni 12",
        PlayerCount = 2,
        SupportsMultiSource = true,
        MultiSourceWindowCount = 2,
        UsesDeckMultiSourceUi = false,
        PlayerPgmSourceIds = new[] { 101, 102 },
        CreatesGroupViaJoin = true,
        SupportsIsoRecord = true,
        SupportsUpload = false,
        StreamOutputCount = 3,
        StillSlotCount = 32,
        KeyCount = 2,
        DskCount = 4,
        HasBackgroundTransition = false,
        SupportsStingerTransition = false,
        SourceNames = new Dictionary<int, string>
        {
            [0]   = "SDI 1",
            [1]   = "SDI 2",
            [2]   = "SDI 3",
            [3]   = "SDI 4",
            [10]  = "Media Server 1",
            [11]  = "Media Server 2",
            [101] = "Program",
            [102] = "Player ISO 1",
            [103] = "Player ISO 2",
            [104] = "Key 1",
            [105] = "Key 2",
            [109] = "Black",
        },
        AudioChannelNames = new Dictionary<int, string>
        {
            [0] = "SuperSource", [1] = "SDI 1", [2] = "SDI 2",
            [3] = "SDI 3", [4] = "SDI 4",
        },
    };

    /// <summary>
    /// Several keys share one instance, which works because every profile property is init-only;
    /// the trailing comments name the device constant each key stands for.
    /// </summary>
    private static readonly Dictionary<int, DeviceCapabilities> _profiles = new()
    {
        [3] = Duet8Iso,         // DT_Gostream430Si
        [4] = Omni12,           // DT_Gostream330SII
        [17] = Omni12,          // DT_Gostream331
        [5] = Deck,             // DT_Deck_ATEM_Mini (V-G03)
        [6] = Deck,             // DT_Deck_ATEM_Mini_Pro (V-G05)
        [7] = Deck,             // DT_Deck_ATEM_Mini_Pro_ISO (V-G04 / V-G02)
        [25] = Deck,            // DT_ATEM_Mini_Pro_ISO_G2
        [26] = Deck,            // DT_ATEM_Constellation_8k
        [12] = Omni12,          // DT_GoStreamOmni
        [20] = Omni12,          // V-G01 reports DT_Deck_ATEM_Mini_Pro_ISO.
    };

    /// <summary>
    /// DeviceType -1 keeps IsKnown false, so SourceValueLabel returns raw values. AudioChannelNames
    /// is left empty, so GetAudioChannelName falls back to the source names here.
    /// </summary>
    public static readonly DeviceCapabilities Unknown = new()
    {
        DeviceType = -1,
        DisplayName = "(unknown)",
        PlayerCount = 0,
        SupportsMultiSource = true,
        MultiSourceWindowCount = 2,
        UsesDeckMultiSourceUi = false,
        CreatesGroupViaJoin = true,
        SupportsIsoRecord = false,
        SupportsUpload = false,
        StreamOutputCount = 3,
        StillSlotCount = 32,
        KeyCount = 1,
        DskCount = 1,
        HasBackgroundTransition = false,
        SupportsStingerTransition = false,
        SupportsWindowCornerRadius = false,
        SourceNames = new Dictionary<int, string>
        {
            [0]   = "Black",
            [1]   = "Input 1", [2] = "Input 2", [3] = "Input 3", [4] = "Input 4",
            [7]   = "Color Bars",
            [13]  = "Program",
        },
    };
}
