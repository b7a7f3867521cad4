/*
 * Holds process-wide static state for up to two playback panels: each panel's groups, three
 * per-panel options saved through PlayerSettings, and the last playback status reported for it.
 * Initialize must hand over the view model first, because until then every method that sends to
 * the device returns without sending. Group lists arrive through UpdateGroups, which orders each
 * group's Members from its OriginalMembers and then notifies GroupsChanged listeners and pushes
 * the Web panel files to WebApiHost. The Update methods only change cached values and raise
 * PlaybackChanged, while the Set…Async methods send JSON commands and update the cache only after
 * the send. PlayerGroupItem and the converter provide the observable items and display text for
 * the group lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace PelbeVel;

/// <summary>
/// Shared group, settings and playback state for the playback panels.
/// </summary>
public static class PlayerStateStore
{
    /// <summary>
    /// Name of the fixed group whose members show up in the Web server panel.
    /// The name is matched case-insensitively (see <see cref="GetWebPanelItems"/>
    /// and <see cref="PlayWebPanelItemAsync"/>).
    /// </summary>
    public const string WebPanelGroupName = "Web panel";

    /// <summary>
    /// Set by Initialize; each sending method checks it before doing anything.
    /// </summary>
    private static MainViewModel? _viewModel;

    /// <summary>Group 1 (panel 1) membership, in display order.</summary>
    public static ObservableCollection<PlayerGroupItem> Groups0 { get; } = new();

    /// <summary>Group 2 (panel 2). Only used when the device has a second
    /// playback panel.</summary>
    public static ObservableCollection<PlayerGroupItem> Groups1 { get; } = new();

    // Per-panel settings: panel 0 = Group 1, panel 1 = Group 2.
    private static readonly bool[] _playAfterClick = { true, true };
    private static readonly bool[] _sendToPgm = { false, false };
    private static readonly bool[] _abcSort = { false, false };

    /// <summary>True when the connected device has two playback panels.</summary>
    public static bool HasSecondPlayer => DeviceCapabilities.Current.PlayerCount > 1;

    /// <summary>Same as <see cref="HasSecondPlayer"/>.</summary>
    public static bool IsGotiso => HasSecondPlayer;

    /// <summary>Fires with the player index (0 or 1) whose group list changed.</summary>
    public static event Action<int>? GroupsChanged;

    /// <summary>Fires when a setting (play-after-click / PGM send /
    /// ABC sort) changes, so it can be persisted.</summary>
    public static event Action? SettingsChanged;

    /// <summary>
    /// Any index other than 1 maps to 0, so values such as -1 or 5 read and write index 0's slots
    /// instead of throwing.
    /// </summary>
    static int Clamp(int playerIndex) => playerIndex == 1 ? 1 : 0;

    public static void SetDeviceId(string deviceId)
    {
    }

    public static void Initialize(MainViewModel viewModel)
    {
        _viewModel = viewModel;
    }

    /// <summary>
    /// Fires when playback state changes for either player.
    /// </summary>
    public static event Action<int>? PlaybackChanged;

    /// <summary>
    /// Unlike Clamp, any nonzero index, including -1, selects Groups1.
    /// </summary>
    public static ObservableCollection<PlayerGroupItem> GroupsFor(int playerIndex) =>
        playerIndex != 0 ? Groups1 : Groups0;

    public static bool GetPlayAfterClick(int playerIndex) => _playAfterClick[Clamp(playerIndex)];
    public static void SetPlayAfterClick(int playerIndex, bool value)
    {
        // Returning early on an unchanged value means SettingsChanged fires only for a real
        // change, so listeners don't persist needlessly.
        if (_playAfterClick[Clamp(playerIndex)] == value) return;
        _playAfterClick[Clamp(playerIndex)] = value;
        SettingsChanged?.Invoke();
    }

    public static bool GetSendToPgm(int playerIndex) => _sendToPgm[Clamp(playerIndex)];
    public static void SetSendToPgm(int playerIndex, bool value)
    {
        if (_sendToPgm[Clamp(playerIndex)] == value) return;
        _sendToPgm[Clamp(playerIndex)] = value;
        SettingsChanged?.Invoke();
    }

    public static bool GetAbcSort(int playerIndex) => _abcSort[Clamp(playerIndex)];
    public static void SetAbcSort(int playerIndex, bool value)
    {
        if (_abcSort[Clamp(playerIndex)] == value) return;
        _abcSort[Clamp(playerIndex)] = value;
        // The groups are reordered before SettingsChanged fires, so listeners already see the list
        // in its new order.
        ApplyAbcSort(playerIndex);
        SettingsChanged?.Invoke();
    }

    /// <summary>
    /// Writes the arrays directly and raises no event and no re-sort, so groups that are already
    /// loaded keep their order until the next UpdateGroups or SetAbcSort.
    /// </summary>
    public static void LoadSettings(PlayerSettings settings)
    {
        if (settings is null) return;
        _playAfterClick[0] = settings.PlayAfterClick0;
        _playAfterClick[1] = settings.PlayAfterClick1;
        _sendToPgm[0] = settings.SendToPgm0;
        _sendToPgm[1] = settings.SendToPgm1;
        _abcSort[0] = settings.AbcSort0;
        _abcSort[1] = settings.AbcSort1;
    }

    /// <summary>
    /// Snapshot of both panels' options for persisting; LoadSettings reads the same six properties
    /// back.
    /// </summary>
    public static PlayerSettings BuildSettings() => new()
    {
        PlayAfterClick0 = _playAfterClick[0],
        PlayAfterClick1 = _playAfterClick[1],
        SendToPgm0 = _sendToPgm[0],
        SendToPgm1 = _sendToPgm[1],
        AbcSort0 = _abcSort[0],
        AbcSort1 = _abcSort[1],
    };

    /// <summary>
    /// Replaces the panel's groups with the given items themselves; both branches notify exactly
    /// once, since ApplyAbcSort notifies at its end.
    /// </summary>
    public static void UpdateGroups(int playerIndex, List<PlayerGroupItem> groups)
    {
        var target = GroupsFor(playerIndex);
        target.Clear();
        foreach (var group in groups) target.Add(group);
        if (GetAbcSort(playerIndex))
            ApplyAbcSort(playerIndex);
        else
            NotifyGroupsChanged(playerIndex);
    }

    public static void ApplyAbcSort(int playerIndex)
    {
        bool sorted = GetAbcSort(playerIndex);
        foreach (var group in GroupsFor(playerIndex))
        {
            // The wanted order is always rebuilt from OriginalMembers, which makes the toggle
            // reversible; ordinal case-insensitive ordering puts "Clip10" before "Clip2", while
            // turning the option off copies the original order back.
            var members = sorted
                ? group.OriginalMembers
                    .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                    .ToList()
                : new List<string>(group.OriginalMembers);
            // Groups already in the wanted order are left alone, so their Members raise no change
            // events and IsEmpty and HeaderText aren't refreshed needlessly.
            if (group.Members.Count == members.Count && group.Members.SequenceEqual(members))
                continue;
            // A group whose OriginalMembers is empty ends up with no Members here, whatever it
            // showed before.
            group.Members.Clear();
            foreach (var member in members) group.Members.Add(member);
        }
        // Fires even when no group changed, so callers always get one notification per call.
        NotifyGroupsChanged(playerIndex);
    }

    private static void NotifyGroupsChanged(int playerIndex)
    {
        GroupsChanged?.Invoke(playerIndex);
        // The Web panel list covers both panels, so a change to either panel rebroadcasts the
        // whole list.
        WebApiHost.BroadcastPlayerItems(GetWebPanelItems());
    }

    public sealed class WebPanelEntry
    {
        /// <summary>0 = Playback Panel 1, 1 = Playback Panel 2.</summary>
        public int Player { get; set; }
        public string File { get; set; } = string.Empty;
    }

    /// <summary>
    /// Files in the <see cref="WebPanelGroupName"/> group (matched
    /// case-insensitively) of each player; the second player only when the
    /// device has two playback panels.
    /// </summary>
    public static List<WebPanelEntry> GetWebPanelItems()
    {
        var result = new List<WebPanelEntry>();

        // Reads Members rather than OriginalMembers, so the web list follows the current display
        // order, with panel 0 entries before panel 1 entries.
        void Collect(int playerIndex)
        {
            foreach (var g in GroupsFor(playerIndex))
            {
                // Every group with a matching name contributes, so two groups named "Web panel"
                // and "WEB PANEL" both add their files.
                if (!string.Equals(g.Name, WebPanelGroupName, StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (var f in g.Members)
                    result.Add(new WebPanelEntry { Player = playerIndex, File = f });
            }
        }

        Collect(0);
        // The second panel's groups stay out of the list on a one-panel device, even if Groups1
        // holds items.
        if (IsGotiso)
            Collect(1);
        return result;
    }

    /// <summary>
    /// Returns the index of the player whose groups hold
    /// <paramref name="fileName"/>, preferring <paramref name="preferredPlayer"/>,
    /// or -1 when no group holds it.
    /// </summary>
    public static int FindVideoPlayer(string fileName, int preferredPlayer = 0)
    {
        // Membership is an exact, case-sensitive match against OriginalMembers.
        if (string.IsNullOrEmpty(fileName)) return -1;
        int preferred = Clamp(preferredPlayer);
        // Example: preferredPlayer 1 on a one-panel device gives preferred 1, which the
        // HasSecondPlayer gate rejects, so the lookup falls through to index 0.
        if (IsInAnyCompatibleGroup(fileName, preferred)) return preferred;
        int other = 1 - preferred;
        return IsInAnyCompatibleGroup(fileName, other) ? other : -1;
    }

    /// <summary>
    /// Group membership check, with the <see cref="HasSecondPlayer"/>
    /// gate on the second panel index.
    /// </summary>
    static bool IsInAnyCompatibleGroup(string fileName, int playerIndex) =>
        (playerIndex == 0 || HasSecondPlayer)
        && GroupsFor(playerIndex).Any(g => g.OriginalMembers.Contains(fileName));

    // === Playback status ===

    /// <summary>
    /// The status values a player reports in playStatus: 0 paused, 1 playing, 2 stopped at the
    /// end of the video.
    /// </summary>
    public enum PlayStatus
    {
        Pausing = 0,
        Playing = 1,
        Stopped = 2,
    }

    static readonly int[] _playStatus = { 0, 0 };
    /// <summary>
    /// One slot per panel index, written only by the Update methods and ResetPlayback and read by
    /// the matching getters.
    /// </summary>
    static readonly string[] _playFileName = { string.Empty, string.Empty };
    static readonly string[] _playbackMode = { string.Empty, string.Empty };
    static readonly string[] _playbackCutLogic = { string.Empty, string.Empty };
    static readonly int[] _playCurrent = { 0, 0 };
    static readonly int[] _playRemaining = { 0, 0 };

    /// <summary>Default playback mode labels.</summary>
    public static IReadOnlyList<string> DefaultPlaybackModes { get; } = new[]
    {
        "Single Play", "Single Loop", "Group Play", "Cross-group Play",
    };

    /// <summary>0 = Pause, 1 = Play.</summary>
    public static int GetPlayStatus(int playerIndex) => _playStatus[Clamp(playerIndex)];

    /// <summary>Current cached file name for the given panel, empty if none.</summary>
    public static string GetPlayFileName(int playerIndex) => _playFileName[Clamp(playerIndex)];

    /// <summary>
    /// Both stay empty until the device reports a value or a Set…Async call succeeds.
    /// </summary>
    public static string GetPlaybackMode(int playerIndex) => _playbackMode[Clamp(playerIndex)];
    public static string GetPlaybackCutLogic(int playerIndex) => _playbackCutLogic[Clamp(playerIndex)];

    /// <summary>Elapsed time for the active video, in seconds.</summary>
    public static int GetPlayCurrent(int playerIndex) => _playCurrent[Clamp(playerIndex)];

    /// <summary>Time remaining on the active video, in seconds.</summary>
    public static int GetPlayRemaining(int playerIndex) => _playRemaining[Clamp(playerIndex)];

    /// <summary>playing: 1 = Play, 0 = Pause.</summary>
    public static void UpdatePlayStatus(int playerIndex, int status)
    {
        // The status is stored as given and isn't limited to 0 or 1; the event carries the clamped
        // index.
        _playStatus[Clamp(playerIndex)] = status;
        PlaybackChanged?.Invoke(Clamp(playerIndex));
    }

    public static void UpdatePlayFileName(int playerIndex, string fileName)
    {
        // Null is stored as empty, so the getters never return null.
        _playFileName[Clamp(playerIndex)] = fileName ?? string.Empty;
        PlaybackChanged?.Invoke(Clamp(playerIndex));
    }

    public static void UpdatePlaybackMode(int playerIndex, string mode)
    {
        _playbackMode[Clamp(playerIndex)] = mode ?? string.Empty;
        PlaybackChanged?.Invoke(Clamp(playerIndex));
    }

    public static void UpdatePlaybackCutLogic(int playerIndex, string cutLogic)
    {
        _playbackCutLogic[Clamp(playerIndex)] = cutLogic ?? string.Empty;
        PlaybackChanged?.Invoke(Clamp(playerIndex));
    }

    /// <summary>Running position updates for the active video.</summary>
    public static void UpdatePlayProgress(int playerIndex, int currentSeconds, int remainingSeconds)
    {
        // Both values are stored before the single event, so listeners never see one updated
        // without the other.
        _playCurrent[Clamp(playerIndex)] = currentSeconds;
        _playRemaining[Clamp(playerIndex)] = remainingSeconds;
        PlaybackChanged?.Invoke(Clamp(playerIndex));
    }

    /// <summary>Clears both panels' cached playback state.</summary>
    public static void ResetPlayback()
    {
        // Clears both slots whatever the panel count, raising PlaybackChanged once for index 0 and
        // then for index 1.
        for (int i = 0; i < 2; i++)
        {
            _playStatus[i] = 0;
            _playFileName[i] = string.Empty;
            _playbackMode[i] = string.Empty;
            _playbackCutLogic[i] = string.Empty;
            _playCurrent[i] = 0;
            _playRemaining[i] = 0;
            PlaybackChanged?.Invoke(i);
        }
    }

    /// <summary>
    /// Options of the End Action dropdown for the given playback mode. With a
    /// single playback panel only the group modes offer Off/On.
    /// </summary>
    public static List<string> GetEndActionOptions(string mode)
    {
        // Example: on a one-panel device, "Single Play" gives an empty list, meaning the mode has
        // no end action choice.
        if (!HasSecondPlayer)
        {
            return mode switch
            {
                "Group Play" or "Cross-group Play" => new List<string> { "Off", "On" },
                _ => new List<string>(),
            };
        }

        // An unknown or empty mode, such as the cached value before the device reports one, gives
        // an empty list.
        return mode switch
        {
            "Single Play" => new List<string> { "Switch", "No Action" },
            "Single Loop" => new List<string> { "No Action" },
            "Group Play" => new List<string> { "No Action", "Single Switch", "Group Switch" },
            "Cross-group Play" => new List<string> { "No Action", "Single Switch", "Group Switch" },
            _ => new List<string>(),
        };
    }

    /// <summary>Writes the device's playback mode when it differs from the
    /// cached one.</summary>
    public static async Task SetPlaybackModeAsync(int playerIndex, string mode)
    {
        // The comparison with the cache is ordinal and case-sensitive. The cache is written only
        // after the send completes, so if the send throws, the old mode stays cached and a retry
        // sends again.
        if (_viewModel is null || string.IsNullOrEmpty(mode) || GetPlaybackMode(playerIndex) == mode) return;
        await _viewModel.SendJsonAsyncFromVm($$"""{"id":"playbackMode","type":"set","value":[{{Clamp(playerIndex)}},{{ProtocolBinder.QuoteJson(mode)}}]}""");
        _playbackMode[Clamp(playerIndex)] = mode;
    }

    /// <summary>Writes the end action for the given panel when it differs from
    /// the cached one. With two panels it is sent as playbackCutLogic; with
    /// one panel as playRepeat (On = 1, anything else = 0).</summary>
    public static async Task SetPlaybackCutLogicAsync(int playerIndex, string cutLogic)
    {
        // The cache holds the label, not the 0/1 sent as playRepeat, so the comparison works the
        // same for both kinds of device.
        if (_viewModel is null || string.IsNullOrEmpty(cutLogic) || GetPlaybackCutLogic(playerIndex) == cutLogic) return;

        int p = Clamp(playerIndex);
        if (HasSecondPlayer)
        {
            await _viewModel.SendJsonAsyncFromVm($$"""{"id":"playbackCutLogic","type":"set","value":[{{p}},{{ProtocolBinder.QuoteJson(cutLogic)}}]}""");
        }
        else
        {
            // Example: "on" or "On" sends 1, while "Off" or any other label sends 0.
            int repeat = string.Equals(cutLogic, "On", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            await _viewModel.SendJsonAsyncFromVm($$"""{"id":"playRepeat","type":"set","value":[{{p}},{{repeat}}]}""");
        }
        _playbackCutLogic[p] = cutLogic;
    }

    /// <summary>Requests the play groups, current file name, playback mode
    /// range, playback mode and end action of each playback panel.</summary>
    // With one panel only panel 1 is requested; with two panels panel 2 too.
    public static async Task RequestPlayGroupsAsync()
    {
        // Requests are grouped by property and each one is awaited in turn: a two-panel device
        // gets ten messages (playGroups 0, playGroups 1, playFileName 0, and so on), a one-panel
        // device gets five.
        if (_viewModel is null) return;
        bool gotiso = IsGotiso;

        var panels = gotiso ? new[] { 0, 1 } : new[] { 0 };

        foreach (var p in panels)
            await _viewModel.SendJsonAsyncFromVm($$"""{"id":"playGroups","type":"get","value":[{{p}}]}""");
        foreach (var p in panels)
            await _viewModel.SendJsonAsyncFromVm($$"""{"id":"playFileName","type":"get","value":[{{p}}]}""");
        foreach (var p in panels)
            await _viewModel.SendJsonAsyncFromVm($$"""{"id":"playbackModeRange","type":"get","value":[{{p}}]}""");
        foreach (var p in panels)
            await _viewModel.SendJsonAsyncFromVm($$"""{"id":"playbackMode","type":"get","value":[{{p}}]}""");
        // Uses the same id that SetPlaybackCutLogicAsync writes for this kind of device.
        string cutId = gotiso ? "playbackCutLogic" : "playRepeat";
        foreach (var p in panels)
            await _viewModel.SendJsonAsyncFromVm($$"""{"id":"{{cutId}}","type":"get","value":[{{p}}]}""");
    }

    public static async Task OpenAndPlayFileAsync(int playerIndex, string fileName)
    {
        if (_viewModel == null) return;
        // The play-after-click option goes out first as the playPause value, 1 or 0, ahead of
        // playOpen.
        int playAfterClick = GetPlayAfterClick(playerIndex) ? 1 : 0;
        await _viewModel.SendJsonAsyncFromVm($$"""{"id":"playPause","type":"set","value":[{{playerIndex}},{{playAfterClick}}]}""");
        // Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        // aren't doubled again, e.g. C:\v "x".mp4 becomes C:\\v \"x\".mp4; no other characters are
        // escaped.
        string esc = fileName.Replace("\\", "\\\\").Replace("\"", "\\\"");
        await _viewModel.SendJsonAsyncFromVm($$"""{"id":"playOpen","type":"set","value":[{{playerIndex}},"{{esc}}"]}""");
        // Let playOpen start before changing the current video source.
        await Task.Delay(850);
        var pgmSources = DeviceCapabilities.Current.PlayerPgmSourceIds;
        // The program switch happens only when the option is on and the index has a source id;
        // e.g. index 1 with a single entry in PlayerPgmSourceIds does nothing.
        if (GetSendToPgm(playerIndex) && playerIndex >= 0 && playerIndex < pgmSources.Count)
        {
            int src = pgmSources[playerIndex];
            // The button is looked up before posting; if no button has the source id, pgmButton is
            // null and the posted action does nothing.
            var pgmButton = _viewModel.ProgramButtons.FirstOrDefault(b => b.Value == src);
            // Post to the UIThread — ActivePgm and the button commands are UI-bound.
            Dispatcher.UIThread.Post(() =>
            {
                // Checked on the UI thread at run time, so the button isn't executed when that
                // source is already on program.
                if (_viewModel.ActivePgm != src)
                    pgmButton?.Command.Execute(pgmButton);
            });
        }
    }

    /// <summary>Opens and plays a file of the <see cref="WebPanelGroupName"/>
    /// group; does nothing for files that are not in it.</summary>
    public static Task PlayWebPanelItemAsync(int playerIndex, string fileName)
    {
        // Rejects indexes outside 0..1 instead of clamping them like the setters.
        if (playerIndex < 0 || playerIndex > 1) return Task.CompletedTask;
        if (string.IsNullOrEmpty(fileName)) return Task.CompletedTask;
        // Checks Members of groups named "Web panel", matched case-insensitively, so only files
        // the web panel could list are played; the file name itself must match exactly.
        bool inWebPanel = GroupsFor(playerIndex).Any(g =>
            string.Equals(g.Name, WebPanelGroupName, StringComparison.OrdinalIgnoreCase)
            && g.Members.Contains(fileName));
        if (!inWebPanel) return Task.CompletedTask;
        return OpenAndPlayFileAsync(playerIndex, fileName);
    }
}

/// <summary>
/// Flat snapshot of the per-panel options, where the suffix is the panel index; the defaults match
/// the store's initial arrays (play-after-click on, the rest off).
/// </summary>
public class PlayerSettings
{
    public bool PlayAfterClick0 { get; set; } = true;
    public bool PlayAfterClick1 { get; set; } = true;
    public bool SendToPgm0 { get; set; }
    public bool SendToPgm1 { get; set; }
    public bool AbcSort0 { get; set; }
    public bool AbcSort1 { get; set; }
}

/// <summary>
/// A value converter that strips the path and extension off a group member
/// for display only. The member's stored value stays the full name.
/// </summary>
public class FileNameWithoutExtensionConverter : Avalonia.Data.Converters.IValueConverter
{
    public static readonly FileNameWithoutExtensionConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter,
        System.Globalization.CultureInfo culture)
    {
        // Non-string and empty values pass through unchanged; e.g. "clips/intro.mp4" shows as
        // "intro" and "a.tar.gz" as "a.tar".
        if (value is string s && !string.IsNullOrEmpty(s))
            return Path.GetFileNameWithoutExtension(s);
        return value;
    }

    /// <summary>
    /// Returning DoNothing means a two-way binding never writes the shortened text back into the
    /// member.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter,
        System.Globalization.CultureInfo culture) => Avalonia.Data.BindingOperations.DoNothing;
}

/// <summary>Observable model item for a file group panel.</summary>
public class PlayerGroupItem : INotifyPropertyChanged
{
    /// <summary>
    /// Holds the shown order, which is either OriginalMembers as received or that list sorted, as
    /// ApplyAbcSort rebuilds it.
    /// </summary>
    public ObservableCollection<string> Members { get; } = new();
    /// <summary>Unsorted membership, kept so the group can be restored to its
    /// original (toggle-off) order.</summary>
    public List<string> OriginalMembers { get; } = new();

    public PlayerGroupItem()
    {
        // IsEmpty and HeaderText both derive from the member count, so every collection change
        // refreshes both.
        Members.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(HeaderText));
        };
    }

    private string _name = string.Empty;
    public string Name
    {
        get => _name;
        // Raises both events even when the value doesn't change; HeaderText is included because it
        // embeds Name.
        set { _name = value; OnPropertyChanged(nameof(Name)); OnPropertyChanged(nameof(HeaderText)); }
    }

    private bool _isExpanded = true;
    public bool IsExpanded
    {
        get => _isExpanded;
        set { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); }
    }

    private bool _isRenaming;
    public bool IsRenaming
    {
        get => _isRenaming;
        // IsNotRenaming has no setter of its own, so its change is raised here.
        set { _isRenaming = value; OnPropertyChanged(nameof(IsRenaming)); OnPropertyChanged(nameof(IsNotRenaming)); }
    }

    public bool IsNotRenaming => !_isRenaming;
    public bool IsEmpty => Members.Count == 0;
    /// <summary>
    /// Example: a group named "Web panel" with three members shows "Web panel (3)".
    /// </summary>
    public string HeaderText => $"{Name} ({Members.Count})";

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the caller's name when none is passed; every call in this class
    /// passes a name explicitly.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
