/*
 * Holds the playout rundowns in memory and on disk. PlayoutItem carries the saved settings of one
 * item plus runtime flags marked JsonIgnore, and each flag setter raises change notifications for
 * every derived display text through NotifyLabels. The static PlayoutStore owns the list of
 * rundowns and the active one. Every item edit goes through Touch, which renumbers items and looks
 * up their players in Refresh, writes the whole PlayoutFile, then raises Changed. Load, Import and
 * ReadItem pass loaded data through Normalize so null members and step settings are repaired
 * before use, and Export and ExportItem write the same JSON shapes back out.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Media;
using ValsaRo.Licensing;

namespace PelbeVel
{
    /// <summary>One playout item: a video on a player, or an action with no video.</summary>
    public sealed class PlayoutItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Stored as 32 hex digits with no hyphens. It survives saving and Clone unless a fresh id
        /// is asked for, and ReadItem always replaces it, so an imported item never shares an id
        /// with one already listed.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public PlayoutItemKind Kind { get; set; } = PlayoutItemKind.Video;
        /// <summary>The name of the item — the list name for an action item.</summary>
        public string Label { get; set; } = "";
        /// <summary>The label color of the item; empty is the default color.</summary>
        public string Color { get; set; } = "";
        /// <summary>The video file of a video item.</summary>
        public string FileName { get; set; } = "";
        /// <summary>The player the file was found on last.</summary>
        public int LastPlayer { get; set; }
        /// <summary>How the video file is played: the play mode of the Take action.</summary>
        public string Mode { get; set; } = "";
        /// <summary>The end action, triggered when the video reaches its end; empty is none.</summary>
        public string EndAction { get; set; } = "";
        /// <summary>
        /// PgmText shows Cut and Auto by name and every other value as "No".
        /// </summary>
        public PlayoutPgmMode SendToPgm { get; set; } = PlayoutPgmMode.None;
        /// <summary>What happens when the item ends.</summary>
        public PlayoutFollow Follow { get; set; } = PlayoutFollow.CueNext;
        /// <summary>Whether the item is shown to the web viewers.</summary>
        public bool ShowOnWeb { get; set; } = true;
        /// <summary>The scheduled start time, hh:mm:ss from midnight; empty when not scheduled.</summary>
        public string StartAt { get; set; } = "";
        /// <summary>Whether the start time is used.</summary>
        public bool Scheduled { get; set; } = true;
        /// <summary>Whether the item starts on time (hard) or waits until the running item has ended (soft).</summary>
        public bool HardStart { get; set; }
        /// <summary>
        /// For an action item only PreSteps is counted in StepsText. When loaded, all three lists
        /// are forced into the Post phase and have the delay cap applied.
        /// </summary>
        public List<ButtonActionEntry> PreSteps { get; set; } = [];
        public List<ButtonActionEntry> StartSteps { get; set; } = [];
        public List<ButtonActionEntry> PostSteps { get; set; } = [];

        /// <summary>
        /// Null unless Scheduled is set and StartAt is exactly hours, minutes and seconds. For
        /// example "16:00:00" gives 16 hours, while "16:00" or an empty string gives null, so the
        /// item counts as unscheduled wherever StartTime is read.
        /// </summary>
        [JsonIgnore]
        public TimeSpan? StartTime =>
            Scheduled && TimeSpan.TryParseExact(StartAt, "hh\\:mm\\:ss", CultureInfo.InvariantCulture, out var t) ? t : null;

        // Runtime state — never saved. IsNextDay marks a start time before the rundown's Day start.
        bool _isNextDay;
        [JsonIgnore]
        public bool IsNextDay
        {
            get => _isNextDay;
            // Refresh sets this on every pass, and the change check stops a full notification
            // burst when the value stays the same.
            set
            {
                if (_isNextDay != value)
                {
                    _isNextDay = value;
                    NotifyLabels();
                }
            }
        }

        /// <summary>"⏱ 16:00:00" with " +1" for the next day and " hard" for a hard start, or empty when not scheduled.</summary>
        [JsonIgnore]
        public string ScheduleText => StartTime is { } t
            ? "⏱ " + StartAt + (IsNextDay ? " +1" : "") + (HardStart ? " hard" : "")
            : "";

        /// <summary>
        /// True only when HardStart is set and the start time parses, so a hard flag on an
        /// unscheduled item has no effect here.
        /// </summary>
        [JsonIgnore]
        public bool IsHardScheduled => HardStart && StartTime != null;

        bool _isMissed;
        /// <summary>A scheduled item whose start time passed without it starting.</summary>
        [JsonIgnore]
        public bool IsMissed
        {
            get => _isMissed;
            set
            {
                if (_isMissed != value) { _isMissed = value; NotifyLabels(); }
            }
        }

        bool _isWaiting;
        /// <summary>A soft scheduled item holding because another item is running.</summary>
        [JsonIgnore]
        public bool IsWaiting
        {
            get => _isWaiting;
            set
            {
                if (_isWaiting != value) { _isWaiting = value; NotifyLabels(); }
            }
        }

        bool _isDropTarget;
        /// <summary>The grid cell a drag is over right now.</summary>
        [JsonIgnore]
        public bool IsDropTarget
        {
            get => _isDropTarget;
            set
            {
                // This flag raises only its own name, because no display text reads it.
                if (_isDropTarget != value) { _isDropTarget = value; OnPropertyChanged(nameof(IsDropTarget)); }
            }
        }

        int _number;
        [JsonIgnore]
        public int Number
        {
            get => _number;
            set
            {
                // Refresh assigns this as the one-based position in the rundown.
                if (_number != value) { _number = value; OnPropertyChanged(nameof(Number)); }
            }
        }

        /// <summary>
        /// -1 means no player holds the file. Refresh sets it from the player lookup and forces it
        /// to -1 for action items.
        /// </summary>
        int _playerIndex = -1;
        [JsonIgnore]
        public int PlayerIndex
        {
            get => _playerIndex;
            set
            {
                if (_playerIndex != value) { _playerIndex = value; NotifyLabels(); }
            }
        }

        bool _isMissing;
        [JsonIgnore]
        public bool IsMissing
        {
            get => _isMissing;
            set
            {
                // Refresh sets this only once player state has been loaded and no player has the
                // file.
                if (_isMissing != value) { _isMissing = value; NotifyLabels(); }
            }
        }

        bool _isOnAir;
        [JsonIgnore]
        public bool IsOnAir
        {
            get => _isOnAir;
            set
            {
                if (_isOnAir != value) { _isOnAir = value; NotifyLabels(); }
            }
        }

        bool _isNext;
        [JsonIgnore]
        public bool IsNext
        {
            get => _isNext;
            set
            {
                if (_isNext != value) { _isNext = value; NotifyLabels(); }
            }
        }

        bool _isBlocked;
        [JsonIgnore]
        public bool IsBlocked
        {
            get => _isBlocked;
            set
            {
                // Refresh sets this for every item at or past the item cap of its rundown.
                if (_isBlocked != value) { _isBlocked = value; NotifyLabels(); }
            }
        }

        [JsonIgnore]
        public bool IsVideo => Kind == PlayoutItemKind.Video;

        /// <summary>
        /// The label wins. Without one, a video item falls back to its file name without extension,
        /// or "(no video)" when no file is set, and an action item falls back to "Action".
        /// </summary>
        [JsonIgnore]
        public string DisplayName =>
            string.IsNullOrWhiteSpace(Label)
                ? IsVideo
                    ? FileName.Length > 0 ? Path.GetFileNameWithoutExtension(FileName) : "(no video)"
                    : "Action"
                : Label;

        /// <summary>"Player 1" / "Missing" / "Action" — the Player column.</summary>
        [JsonIgnore]
        public string PlayerText =>
            !IsVideo ? "Action" : IsMissing ? "Missing" : PlayerIndex < 0 ? "—" : $"Player {PlayerIndex + 1}";

        /// <summary>
        /// An empty Mode or EndAction shows as "Current", and action items show nothing in these
        /// columns.
        /// </summary>
        [JsonIgnore]
        public string ModeText => !IsVideo ? "" : (Mode.Length > 0 ? Mode : "Current");

        [JsonIgnore]
        public string EndActionText => !IsVideo ? "" : (EndAction.Length > 0 ? EndAction : "Current");

        [JsonIgnore]
        public string PgmText => !IsVideo ? "" : SendToPgm switch
        {
            PlayoutPgmMode.Cut => "Cut",
            PlayoutPgmMode.Auto => "Auto",
            _ => "No"
        };

        [JsonIgnore]
        public string FollowText => Follow == PlayoutFollow.PlayNext ? "Play next" : "Cue next";
        [JsonIgnore]
        public string WebText => ShowOnWeb ? "Yes" : "No";
        [JsonIgnore]
        public string StepsText => IsVideo
            ? $"Pre {PreSteps.Count} · Start {StartSteps.Count} · Post {PostSteps.Count}"
            : $"{PreSteps.Count} step(s)";

        /// <summary>
        /// The first matching flag wins. An item on air reads ON AIR even if it is also missed or
        /// waiting, and a blocked item reads "Activation needed" before "Missing".
        /// </summary>
        [JsonIgnore]
        public string StateText =>
            IsOnAir ? "ON AIR"
            : IsBlocked ? "Activation needed"
            : IsMissing ? "Missing"
            : IsWaiting ? "WAITING"
            : IsMissed ? "Missed"
            : IsNext ? "NEXT"
            : "";

        /// <summary>The long line in the list view.</summary>
        [JsonIgnore]
        public string InfoText
        {
            get
            {
                if (!IsVideo) return StepsText;
                var name = Path.GetFileNameWithoutExtension(FileName);
                // Missing takes precedence over the player prefix. A found video reads like "P2 ·
                // Intro" for PlayerIndex 1 and the file Intro.mp4.
                return IsMissing ? "Missing · " + name : PlayerIndex >= 0 ? $"P{PlayerIndex + 1} · {name}" : name;
            }
        }

        [JsonIgnore]
        public string ToolTipText
        {
            get
            {
                // One line per fact, joined with line feeds. The schedule, missed, missing and
                // blocked lines appear only when they apply.
                var lines = new List<string> { $"{Number}. {DisplayName}" };
                if (IsVideo)
                {
                    lines.Add($"Video: {(FileName.Length > 0 ? FileName : "none")} ({PlayerText})");
                    lines.Add($"Mode: {ModeText}, End action: {EndActionText}, Send to PGM: {PgmText}");
                }
                lines.Add("Steps: " + StepsText);
                lines.Add("After it ends: " + FollowText);
                lines.Add(ShowOnWeb ? "Shown on the web panel" : "Not shown on the web panel");
                if (StartTime is { } t)
                    lines.Add("Starts at " + StartAt + " — " + (HardStart
                        ? "hard start: on time, interrupting the running item"
                        : "soft start: when the running item has ended"));
                if (IsMissed) lines.Add("Missed: its start time passed without starting it.");
                if (IsMissing) lines.Add("The video is missing on the GoStream, so this item does not run.");
                if (IsBlocked) lines.Add("Activate the software to run more than " + PlayoutStore.FreeItemLimit + " items in a list.");
                lines.Add("Click: run · Right-click: edit, duplicate, delete");
                return string.Join("\n", lines);
            }
        }

        /// <summary>
        /// Shared by every item whose Color is empty or does not parse. A parsed color gets a new
        /// brush on each read of ColorBrush.
        /// </summary>
        static readonly IBrush DefaultBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#3A4560"));

        /// <summary>The item color as a brush, or the default brush when it does not parse.</summary>
        [JsonIgnore]
        public IBrush ColorBrush =>
            Avalonia.Media.Color.TryParse(Color, out var c) ? new SolidColorBrush(c) : DefaultBrush;

        /// <summary>A working copy, with a fresh id when asked, for Duplicate and for the editor.</summary>
        public PlayoutItem Clone(bool newId = false) => new()
        {
            Id = newId ? Guid.NewGuid().ToString("N") : Id,
            Kind = Kind,
            Label = Label,
            Color = Color,
            FileName = FileName,
            LastPlayer = LastPlayer,
            Mode = Mode,
            EndAction = EndAction,
            SendToPgm = SendToPgm,
            Follow = Follow,
            ShowOnWeb = ShowOnWeb,
            StartAt = StartAt,
            Scheduled = Scheduled,
            HardStart = HardStart,
            PreSteps = CloneSteps(PreSteps),
            StartSteps = CloneSteps(StartSteps),
            PostSteps = CloneSteps(PostSteps),
            Number = Number,
            PlayerIndex = PlayerIndex,
            IsMissing = IsMissing
        };

        /// <summary>
        /// Copies each step, so edits to a clone's lists never reach the original. Clone also
        /// carries Number, PlayerIndex and IsMissing over so the copy displays like the original,
        /// but none of the other runtime flags.
        /// </summary>
        static List<ButtonActionEntry> CloneSteps(List<ButtonActionEntry> steps)
        {
            var result = steps.Select(s => s.Clone()).ToList();
            result.ForEach(c => c.ApplyDelayLimit(PlayoutStore.MaxDelayMs)); // a copy never goes over the cap
            return result;
        }

        /// <summary>
        /// Every derived text depends on several fields, so one change raises all of them at once.
        /// Refresh calls this after a player lookup, because saved fields never notify on their
        /// own.
        /// </summary>
        public void NotifyLabels()
        {
            foreach (var n in new[] { nameof(PlayerIndex), nameof(IsMissing), nameof(IsOnAir), nameof(IsNext), nameof(IsBlocked),
                nameof(DisplayName), nameof(PlayerText), nameof(ModeText), nameof(EndActionText), nameof(PgmText),
                nameof(FollowText), nameof(WebText), nameof(StepsText), nameof(StateText),
                nameof(ScheduleText), nameof(IsHardScheduled), nameof(IsMissed), nameof(IsWaiting),
                nameof(InfoText), nameof(ToolTipText), nameof(ColorBrush), nameof(IsVideo) })
                OnPropertyChanged(n);
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the property name when no argument is passed. The setters here
        /// always pass the name explicitly.
        /// </summary>
        void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>One rundown: a list of playout items over the playout day.</summary>
    public sealed class PlayoutRundown
    {
        public string Name { get; set; } = "Rundown";
        /// <summary>
        /// Observable, so bound lists follow the inserts, removals and moves that PlayoutStore
        /// makes.
        /// </summary>
        public ObservableCollection<PlayoutItem> Items { get; set; } = new();
        /// <summary>Where the playout day starts, hh:mm:ss — a start time before it is the next day.</summary>
        public string DayStart { get; set; } = "06:00:00";

        [JsonIgnore]
        public TimeSpan DayStartTime
        {
            get
            {
                // A DayStart that is not exact hh:mm:ss falls back to 06:00:00, and Normalize
                // writes that fallback back into DayStart on load.
                return TimeSpan.TryParseExact(DayStart, "hh\\:mm\\:ss", CultureInfo.InvariantCulture, out var t)
                    ? t : TimeSpan.FromHours(6);
            }
        }

        /// <summary>
        /// Lets a list or combo box show the rundown by its name.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>What is saved in playout.vuplayout; exported and imported as well.</summary>
    public sealed class PlayoutFile
    {
        /// <summary>
        /// Written on save but never checked on load.
        /// </summary>
        public string Version { get; set; } = "1.0";
        public List<PlayoutRundown> Rundowns { get; set; } = new();
        /// <summary>
        /// Index into Rundowns. An out-of-range index on load leaves no active rundown set, so the
        /// first one is used.
        /// </summary>
        public int ActiveRundown { get; set; }
        public string ViewMode { get; set; } = "Grid"; // Grid / List
        /// <summary>
        /// Clamped to 0.6–3 on load.
        /// </summary>
        public double Scale { get; set; } = 1;
        /// <summary>While the playout is locked no item can be added, removed, moved or edited.</summary>
        public bool Locked { get; set; }
        /// <summary>The web control setting.</summary>
        public bool WebControl { get; set; } = true;
        /// <summary>
        /// These settings mirror the static ones of PlayoutStore. BuildFile copies them in, and
        /// Apply copies them out, clamping the countdown points to 0–3600 seconds.
        /// </summary>
        public bool ScheduleEnabled { get; set; } = true;
        /// <summary>Countdown to a hard start: the warning point, in seconds.</summary>
        public int WarningSeconds { get; set; } = 30;
        /// <summary>Countdown to a hard start: the critical point, in seconds.</summary>
        public int CriticalSeconds { get; set; } = 10;
    }

    /// <summary>One playout item exported on its own, for sharing and importing.</summary>
    public sealed class PlayoutItemFile
    {
        public string Version { get; set; } = "1.0";
        /// <summary>
        /// Null when the JSON has no item, which ReadItem reports as an invalid file.
        /// </summary>
        public PlayoutItem? Item { get; set; }
    }

    // =====================================================================
    // The playout store — every rundown, one of them active, saved in the
    // application's data folder.
    // =====================================================================

    public static class PlayoutStore
    {
        /// <summary>
        /// Kept in AppPaths.DataDirectory; see FilePath.
        /// </summary>
        const string FileName = "playout.vuplayout";
        public const string ExportExtension = ".vuplayout";
        public const string ItemExtension = ".vuplayoutitem";
        /// <summary>The item file extension without its dot, for the file picker pattern.</summary>
        public const string FileExt = "vuplayoutitem";
        /// <summary>The unlicensed build plays this many items per rundown.</summary>
        public const int FreeItemLimit = 5;

        /// <summary>The items a rundown may play: a licensed one as many as it wants.</summary>
        public static int MaxItems => VuLicense.IsActivated ? int.MaxValue : FreeItemLimit;

        /// <summary>The longest delay a playout step keeps — 2:46:39.999, stored in milliseconds.</summary>
        public const int MaxDelayMs = 9_999_999;

        /// <summary>
        /// Load, the Active getter and RemoveRundown each keep at least one rundown in this list.
        /// </summary>
        public static ObservableCollection<PlayoutRundown> Rundowns { get; } = new();

        /// <summary>
        /// This can point at a rundown that is no longer in Rundowns. The Active getter detects
        /// that and falls back.
        /// </summary>
        static PlayoutRundown? _active;
        /// <summary>The rundown on screen; the first one when none is set.</summary>
        public static PlayoutRundown Active
        {
            get
            {
                // Reading Active can itself add a rundown and reassign _active, so it never
                // returns null.
                if (_active == null || !Rundowns.Contains(_active))
                {
                    if (Rundowns.Count == 0)
                        Rundowns.Add(new PlayoutRundown { Name = "Rundown 1" });
                    _active = Rundowns[0];
                }
                return _active;
            }
        }

        /// <summary>
        /// Apply accepts only "List" and turns any other saved value into "Grid".
        /// </summary>
        public static string ViewMode { get; set; } = "Grid"; // Grid / List
        public static double Scale { get; set; } = 1;
        public static bool Locked { get; set; }
        public static bool WebControl { get; set; } = true;
        public static bool ScheduleEnabled { get; set; } = true;
        /// <summary>The hard-start countdown: the warning point, in seconds to the start...</summary>
        public static int WarningSeconds { get; set; } = 30;
        /// <summary>...and the critical point.</summary>
        public static int CriticalSeconds { get; set; } = 10;

        /// <summary>When the items of the active rundown change.</summary>
        public static event Action? Changed;
        /// <summary>When the active rundown changes — the columns and the buttons follow.</summary>
        public static event Action? ActiveChanged;

        static string FilePath => Path.Combine(AppPaths.DataDirectory, FileName);

        public static void SetActive(PlayoutRundown rundown)
        {
            // A rundown that is not in the list or is already active is ignored, so ActiveChanged
            // fires only on a real switch. Refresh runs before the event so listeners see fresh
            // numbers and players.
            if (!Rundowns.Contains(rundown) || ReferenceEquals(_active, rundown)) return;
            _active = rundown;
            Refresh();
            Save();
            ActiveChanged?.Invoke();
        }

        public static PlayoutRundown AddRundown(string name)
        {
            // The name is used as given. UniqueRundownName supplies one that is not taken, and the
            // new rundown always goes on screen.
            var rundown = new PlayoutRundown { Name = name };
            Rundowns.Add(rundown);
            _active = rundown;
            Refresh();
            Save();
            ActiveChanged?.Invoke();
            return rundown;
        }

        public static void RemoveRundown(PlayoutRundown rundown)
        {
            if (Rundowns.Count <= 1) return; // the file always has at least one
            Rundowns.Remove(rundown);
            // When the removed rundown was on screen, the first remaining one takes over.
            if (ReferenceEquals(_active, rundown))
                _active = Rundowns[0];
            Refresh();
            Save();
            ActiveChanged?.Invoke();
        }

        /// <summary>"Rundown", "Rundown 2", ... — the first name that is not taken.</summary>
        public static string UniqueRundownName(string baseName)
        {
            // With "Rundown" and "Rundown 2" both taken, the loop tries 2 and then 3 and returns
            // "Rundown 3".
            var name = baseName;
            for (int n = 2; Rundowns.Any(r => r.Name == name); n++)
                name = $"{baseName} {n}";
            return name;
        }

        /// <summary>
        /// Only the item count is compared with the licence cap here. Add itself does not check it.
        /// </summary>
        public static bool CanAdd => Active.Items.Count < MaxItems;

        public static void Add(PlayoutItem item, PlayoutItem? after = null)
        {
            var list = Active.Items;
            // When after is at index 2, the item goes to index 3. When after is null or not found,
            // at is -1 or 0 and the item is appended, so this path never places an item first.
            int at = after != null ? list.IndexOf(after) + 1 : -1;
            if (at > 0 && at <= list.Count)
                list.Insert(at, item);
            else
                list.Add(item);
            Touch();
        }

        public static void Remove(PlayoutItem item)
        {
            // Touch runs only when something was removed, so removing an unknown item saves
            // nothing.
            if (Active.Items.Remove(item))
                Touch();
        }

        public static void Replace(PlayoutItem old, PlayoutItem item)
        {
            var list = Active.Items;
            int i = list.IndexOf(old);
            // An old item that is not in the active rundown leaves the list untouched. The new
            // item takes the old item's index, so it keeps its number.
            if (i < 0) return;
            list[i] = item;
            Touch();
        }

        public static void Move(PlayoutItem item, int delta)
        {
            // A move past either end is dropped by MoveTo. For example, moving the first item by
            // -1 gives index -1, and nothing happens.
            MoveTo(item, Active.Items.IndexOf(item) + delta);
        }

        /// <summary>Moves an item of the active rundown to an index.</summary>
        public static void MoveTo(PlayoutItem item, int index)
        {
            var list = Active.Items;
            int from = list.IndexOf(item);
            // index is the final position after removal, so moving A to 2 in A, B, C gives B, C,
            // A. An index equal to the current one or outside the list does nothing.
            if (from < 0 || index < 0 || index >= list.Count || index == from) return;
            list.RemoveAt(from);
            list.Insert(index, item);
            Touch();
        }

        /// <summary>
        /// The single path for item edits: renumber and look up players, write the file, then
        /// notify. In this order, listeners read the updated numbers and flags.
        /// </summary>
        public static void Touch()
        {
            Refresh();
            Save();
            Changed?.Invoke();
        }

        /// <summary>Renumbers every rundown and marks every video item with its player.</summary>
        public static void Refresh()
        {
            // Until either player group list has entries, a failed lookup leaves IsMissing false
            // and only PlayerIndex shows -1.
            bool loaded = PlayerStateStore.Groups0.Count > 0 || PlayerStateStore.Groups1.Count > 0;
            int max = MaxItems; // a free build plays only the first few — the rest are blocked
            foreach (var rundown in Rundowns)
            {
                var dayStart = rundown.DayStartTime;
                for (int i = 0; i < rundown.Items.Count; i++)
                {
                    var item = rundown.Items[i];
                    item.Number = i + 1;
                    // With the free cap of 5, the items at indexes 5 and up, numbered 6 onward,
                    // are blocked. A licensed build caps at int.MaxValue and blocks none.
                    item.IsBlocked = i >= max;
                    // A start time earlier than the rundown's day start belongs to the next day.
                    // With DayStart 06:00:00, an item at 02:00:00 is marked +1 and one at 07:00:00
                    // is not.
                    item.IsNextDay = item.StartTime is { } t && t < dayStart;
                    if (!item.IsVideo)
                    {
                        item.PlayerIndex = -1;
                        item.IsMissing = false;
                        continue;
                    }
                    // The last known player is passed along with the file name, and -1 comes back
                    // when no player is found.
                    int allocated = PlayerStateStore.FindVideoPlayer(item.FileName, item.LastPlayer);
                    if (allocated >= 0) item.LastPlayer = allocated; // the player that takes it, for the next time
                    item.PlayerIndex = allocated;
                    item.IsMissing = loaded && allocated < 0;
                    // The flag setters notify only on a change and saved fields never notify, so
                    // this pushes every display text of a video item anew.
                    item.NotifyLabels();
                }
            }
            // The web viewers see the list too.
            WebApiHost.BroadcastPlayoutItems();
        }

        // ---------------------------------------------------------------- file

        public static void Load()
        {
            try
            {
                // A read or parse failure leaves the rundowns already in memory in place, because
                // Apply clears the list only after a file deserializes.
                if (File.Exists(FilePath))
                {
                    var file = JsonSerializer.Deserialize(File.ReadAllText(FilePath), AppJsonContext.Default.PlayoutFile);
                    if (file != null) Apply(file);
                }
            }
            // A bad file is just an empty rundown, but it is first copied aside.
            catch (Exception) { AppPaths.KeepUnreadable(FilePath); }

            // Guarantees one rundown after a missing, empty or bad file.
            if (Rundowns.Count == 0)
                Rundowns.Add(new PlayoutRundown { Name = "Rundown 1" });
            Refresh();
            // Load raises Changed but not ActiveChanged.
            Changed?.Invoke();
        }

        static void Apply(PlayoutFile file)
        {
            // Replaces every rundown, so a file that parses discards whatever was in memory.
            Rundowns.Clear();
            foreach (var r in file.Rundowns ?? new List<PlayoutRundown>())
            {
                Normalize(r);
                Rundowns.Add(r);
            }
            // An out-of-range index leaves _active null, and the Active getter then picks the
            // first rundown.
            _active = file.ActiveRundown >= 0 && file.ActiveRundown < Rundowns.Count
                ? Rundowns[file.ActiveRundown] : null;
            ViewMode = file.ViewMode == "List" ? "List" : "Grid";
            // A saved scale of 5 loads as 3, and 0.2 loads as 0.6.
            Scale = Math.Clamp(file.Scale, 0.6, 3);
            Locked = file.Locked;
            WebControl = file.WebControl;
            ScheduleEnabled = file.ScheduleEnabled;
            WarningSeconds = Math.Clamp(file.WarningSeconds, 0, 3600);
            CriticalSeconds = Math.Clamp(file.CriticalSeconds, 0, 3600);
        }

        static void Normalize(PlayoutRundown r)
        {
            // System.Text.Json sets these to null when the file holds an explicit null, despite
            // the initializers.
            r.Name ??= "Rundown";
            r.Items ??= new ObservableCollection<PlayoutItem>();
            // Passes DayStart through DayStartTime, so an unparseable value is stored as 06:00:00.
            r.DayStart = r.DayStartTime.ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture); // a bad value is the default
            foreach (var item in r.Items)
                NormalizeItem(item);
        }

        static void NormalizeItem(PlayoutItem item)
        {
            // Repairs a single item in the same way. ReadItem calls this directly for an item read
            // on its own.
            item.Id ??= Guid.NewGuid().ToString("N");
            item.Label ??= "";
            item.Color ??= "";
            item.FileName ??= "";
            item.Mode ??= "";
            item.EndAction ??= "";
            item.StartAt ??= "";
            item.PreSteps ??= new();
            item.StartSteps ??= new();
            item.PostSteps ??= new();
            // Every playout step runs in the Post phase.
            foreach (var step in item.PreSteps.Concat(item.StartSteps).Concat(item.PostSteps))
            {
                step.Phase = ButtonActionPhase.Post;
                step.Conditions ??= new();
                step.Script ??= "";
                // Caps the delay of every loaded step at MaxDelayMs, the same limit CloneSteps
                // applies to copies.
                step.ApplyDelayLimit(MaxDelayMs);
            }
        }

        /// <summary>
        /// Reading Active here also makes sure a rundown exists. Math.Max turns the -1 that IndexOf
        /// would return for a missing rundown into 0.
        /// </summary>
        static PlayoutFile BuildFile() => new()
        {
            Rundowns = Rundowns.ToList(),
            ActiveRundown = Math.Max(0, Rundowns.IndexOf(Active)),
            ViewMode = ViewMode,
            Scale = Scale,
            Locked = Locked,
            WebControl = WebControl,
            ScheduleEnabled = ScheduleEnabled,
            WarningSeconds = WarningSeconds,
            CriticalSeconds = CriticalSeconds
        };

        public static void Save()
        {
            // The web viewers are updated before the write, so they see the change even if writing
            // the file fails.
            WebApiHost.BroadcastPlayoutItems();
            try
            {
                // The whole store is written on every change, and a failed write is ignored.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(BuildFile(), AppJsonContext.Default.PlayoutFile));
            }
            catch (Exception) { /* not fatal — the next edit saves again */ }
        }

        // ---------------------------------------------------------- import/export

        /// <summary>Saves the active rundown to a .vuplayout file; null on success, an error otherwise.</summary>
        public static string? Export(string path)
        {
            try
            {
                // Only the rundown on screen travels.
                var file = new PlayoutFile { Rundowns = new List<PlayoutRundown> { Active } };
                // The view, lock, web and schedule settings in this file keep their PlayoutFile
                // defaults, not the current store values.
                File.WriteAllText(path, JsonSerializer.Serialize(file, AppJsonContext.Default.PlayoutFile));
                return null;
            }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>
        /// Adds the rundowns of a .vuplayout file after the current ones. null on
        /// success, an error otherwise.
        /// </summary>
        public static string? Import(string path, out int count)
        {
            // count is set before any return, so callers always get a value. It stays 0 on
            // failure.
            count = 0;
            PlayoutFile? file;
            try
            {
                // A JSON error and an I/O error return different messages.
                file = JsonSerializer.Deserialize(File.ReadAllText(path), AppJsonContext.Default.PlayoutFile);
            }
            catch (JsonException) { return "this is not a valid Playout file"; }
            catch (Exception e) { return "the file cannot be read: " + e.Message; }

            // A file with no rundowns is rejected before anything is added, so a failed import
            // changes nothing.
            if (file?.Rundowns == null || file.Rundowns.Count == 0)
                return "this file has no rundown";

            PlayoutRundown? last = null;
            foreach (var r in file.Rundowns)
            {
                Normalize(r);
                // Each name is checked against the rundowns added so far, including earlier ones
                // from this file. Two imported "News" rundowns become "News" and "News 2" when
                // neither exists yet.
                r.Name = UniqueRundownName(string.IsNullOrWhiteSpace(r.Name) ? "Rundown" : r.Name);
                Rundowns.Add(r);
                count += r.Items.Count;
                last = r;
            }
            // The last imported rundown goes on screen.
            _active = last;
            Refresh();
            Save();
            ActiveChanged?.Invoke();
            return null;
        }

        /// <summary>Saves one item to a .vuplayoutitem file; null on success, an error otherwise.</summary>
        public static string? ExportItem(PlayoutItem item, string path)
        {
            try
            {
                // The item is written with its current id, and the JsonIgnore attributes keep its
                // runtime flags out of the file.
                var file = new PlayoutItemFile { Item = item };
                File.WriteAllText(path, JsonSerializer.Serialize(file, AppJsonContext.Default.PlayoutItemFile));
                return null;
            }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>
        /// Reads a .vuplayoutitem file back with a fresh id, ready to be added.
        /// null is returned on success, an error message otherwise.
        /// </summary>
        public static string? ReadItem(string path, out PlayoutItem? item)
        {
            item = null;
            PlayoutItemFile? file;
            try
            {
                file = JsonSerializer.Deserialize(File.ReadAllText(path), AppJsonContext.Default.PlayoutItemFile);
            }
            catch (JsonException) { return "this is not a valid Playout item file"; }
            catch (Exception e) { return "the file cannot be read: " + e.Message; }

            // A file that parses but has no item is treated as invalid.
            if (file?.Item == null)
                return "this is not a valid Playout item file";

            NormalizeItem(file.Item);
            // A new id lets the same file be imported more than once without two items sharing an
            // id.
            file.Item.Id = Guid.NewGuid().ToString("N");
            item = file.Item;
            return null;
        }
    }
}
