/*
 * Edits one playout entry in a modal window: the constructor binds the option lists, subscribes to
 * capture events and calls LoadItem, which copies the item's fields into the controls. While
 * loading, the _loading flag keeps selection handlers from rebuilding lists or panels halfway
 * through. The time boxes, the scheduled tickbox, the kind box and the mode box drive each other
 * through small update methods, with SetTime as the single place that wraps times into one day.
 * The colour is written into the item at once, and ShowAsync hands back _result after the dialog
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace PelbeVel
{
    /// <summary>
    /// Playout item editor: pick a video and its start/mode/end settings, or build an action item from
    /// GoStream steps, waits and scripts. The result is returned to the caller.
    /// </summary>
    public partial class PlayoutItemEditWindow : Window
    {
        /// <summary>
        /// View model handed in by the caller; the parameterless constructor passes null here.
        /// </summary>
        private readonly MainViewModel _vm;
        /// <summary>
        /// The entry being edited; LoadItem reads from it, and the colour buttons write to it
        /// directly.
        /// </summary>
        private readonly PlayoutItem _item;
        /// <summary>
        /// True only inside LoadItem, so OnKindChanged and OnModeChanged ignore the selection
        /// changes that loading itself causes.
        /// </summary>
        private bool _loading;
        /// <summary>First entry of the mode and end-action lists: keeps the device's own setting.</summary>
        private const string KeepCurrent = "Keep current";

        /// <summary>Which step list the list panel is editing.</summary>
        private StepList _stepList;

        private bool _listening;

        /// <summary>The event of the last capture.</summary>
        private ResolvedGoStreamEvent _capturedEvent;

        private MidiMappingMode? _selectedMode;
        private GoStreamDirectCommand _directCommand;
        private string _capturedScript;
        private bool _suppressIndexChange;
        private ButtonActionEntry _editing;
        /// <summary>
        /// Used by SetTime to wrap any time into the range 00:00:00 to 23:59:59.
        /// </summary>
        private const int SecondsPerDay = 86400;

        /// <summary>
        /// Bound to StepGrid in the constructor, so changes to this collection show up in the grid.
        /// </summary>
        private readonly ObservableCollection<ButtonActionEntry> _steps = [];
        /// <summary>
        /// Cancelled when the window closes.
        /// </summary>
        private CancellationTokenSource _testCts;
        /// <summary>
        /// Returned by ShowAsync after the dialog closes; it stays null unless something assigns
        /// it.
        /// </summary>
        private PlayoutItem _result;

        /// <summary>
        /// Builds an editor for a fresh item with no view model, marked as new.
        /// </summary>
        public PlayoutItemEditWindow() : this(new PlayoutItem(), null, true)
        {
        }

        public PlayoutItemEditWindow(PlayoutItem item, MainViewModel vm, bool isNew)
        {
            _item = item;
            _vm = vm;
            // The named controls exist only after InitializeComponent, so every assignment below
            // depends on running after it.
            InitializeComponent();
            Title = isNew ? (item.IsVideo ? "Playout — new video" : "Playout — new action")
                : $"Playout — item {item.Number}";

            StepGrid.ItemsSource = _steps;
            KindBox.ItemsSource = KindTexts;
            FollowBox.ItemsSource = FollowTexts;
            PgmBox.ItemsSource = PgmTexts;
            StartModeBox.ItemsSource = StartModeTexts;
            // Index 1 is the hard start; any other index, including no selection, shows the
            // soft-start hint.
            StartModeBox.SelectionChanged += (_, _) =>
                StartModeHint.Text = StartModeBox.SelectedIndex == 1
                    ? "Hard start interrupts the running item, exactly on time."
                    : "Soft start waits for the running item to end.";
            ComboBox_DirectCommand.ItemsSource = GoStreamDirectCommands.AvailableForLoadedProtocol();
            ComboBox_CondKind.ItemsSource = ButtonConditionUi.KindOptions(includeAlways: true, includeGoStream: false);
            ComboBox_CondInput.ItemsSource = ButtonInputOption.Build(_vm, includeAny: false);
            ComboBox_CondInput.SelectedIndex = 0;
            ComboBox_CondKind.SelectedIndex = 0;
            // Without a second player the end-action list names the repeat.
            EndActionLabel.Text = PlayerStateStore.HasSecondPlayer ? "End action:" : "Repeat:";

            // These are static events, so the Closed handler removes them; otherwise they would
            // keep this window referenced after it closes.
            GoStreamEventCapture.EventCaptured += OnGoStreamEventCaptured;
            GoStreamEventCapture.EventRejected += OnGoStreamEventRejected;
            // Tunnel routing lets the window see key presses before the focused child control
            // does.
            AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);
            // The three time boxes react to the wheel: one unit per notch, 5 with Ctrl, 10 with Shift;
            // neighbouring fields follow at the over- and underflow.
            foreach (var box in new[] { HourBox, MinuteBox, SecondBox })
            {
                // Tunnel routing runs OnTimeWheel before the NumericUpDown's own wheel handling,
                // and its Handled flag stops a second increment.
                box.AddHandler(PointerWheelChangedEvent, OnTimeWheel, RoutingStrategies.Tunnel);
                box.ValueChanged += (_, _) => UpdateNextDayHint();
            }
            // Closing ends any running capture and cancels a pending test run, along with removing
            // the static event handlers.
            Closed += (_, _) =>
            {
                GoStreamEventCapture.EventCaptured -= OnGoStreamEventCaptured;
                GoStreamEventCapture.EventRejected -= OnGoStreamEventRejected;
                StopListening();
                _testCts?.Cancel();
            };

            // Runs after all handlers are attached, so the values LoadItem sets already update the
            // hints and panels.
            LoadItem();
            ResetCapture();
        }

        /// <summary>Shows the editor and returns the edited item — or null when cancelled.</summary>
        public static async Task<PlayoutItem> ShowAsync(Window owner, PlayoutItem item, MainViewModel vm, bool isNew)
        {
            // The dialog copies the owner's Topmost flag so it does not open behind a topmost
            // owner.
            var dialog = new PlayoutItemEditWindow(item, vm, isNew) { Topmost = owner.Topmost };
            await dialog.ShowDialog(owner);
            return dialog._result;
        }

        /// <summary>Sets the status line — also from a background thread during a capture, which
        /// must not touch the UI directly.</summary>
        private void SetStatus(string text)
        {
            // CheckAccess is true on the UI thread, where the text is set at once; other threads
            // queue the update instead.
            if (Dispatcher.UIThread.CheckAccess())
                StatusText.Text = text;
            else
                Dispatcher.UIThread.Post(() => StatusText.Text = text);
        }

        /// <summary>
        /// The large heading: the label as typed, or — empty — the kind's default. An action type has
        /// no video, so its default is just "Action".
        /// </summary>
        private void UpdateItemTitle()
        {
            // The label is trimmed first, so a label made only of spaces falls back to the video's
            // file name without its extension, "new video", or "Action".
            string label = (LabelBox.Text ?? "").Trim();
            // Any index other than 1, including no selection, counts as the video kind.
            bool isVideo = KindBox.SelectedIndex != 1;
            string fallback = isVideo
                ? (VideoBox.SelectedItem is PlayoutVideoOption option
                    ? Path.GetFileNameWithoutExtension(option.File)
                    : "new video")
                : "Action";
            ItemTitle.Text = label.Length > 0 ? label : fallback;
        }

        private void LoadItem()
        {
            _loading = true;
            KindBox.SelectedIndex = _item.IsVideo ? 0 : 1;
            LabelBox.Text = _item.Label;
            FollowBox.SelectedIndex = _item.Follow == PlayoutFollow.PlayNext ? 1 : 0;
            // The box index is the numeric value of SendToPgm.
            PgmBox.SelectedIndex = (int)_item.SendToPgm;
            ShowOnWebBox.IsChecked = _item.ShowOnWeb;
            // A StartAt that does not parse as hh:mm:ss gets the next whole minute instead. For
            // example, 14:03:20 is 843.33 minutes, plus 0.01 rounds up to 844, giving 14:04:00. At
            // exactly 14:03:00 the 0.01 still pushes it to 14:04:00, and 23:59:30 becomes 1440
            // minutes, which SetTime wraps to 00:00:00.
            SetTime(TimeSpan.TryParseExact(_item.StartAt, @"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture, out TimeSpan start)
                ? start
                : TimeSpan.FromMinutes(Math.Ceiling(DateTime.Now.TimeOfDay.TotalMinutes + 0.01))); // "now" as a sane default
            // The tickbox follows StartTime, not StartAt, so an item can carry a time in the boxes
            // while being unscheduled.
            ScheduledBox.IsChecked = _item.StartTime.HasValue;
            UpdateTimeEnabled();
            StartModeBox.SelectedIndex = _item.HardStart ? 1 : 0;
            UpdateColorSwatch();
            FillVideos();
            FillModes();
            // The label handler is attached only after loading, so setting LabelBox.Text above
            // does not trigger it; the explicit UpdateItemTitle call covers the first heading.
            _loading = false;
            UpdateItemTitle();
            LabelBox.TextChanged += (_, _) => UpdateItemTitle();
            UpdateKindPanels();
            SelectStepList(StepList.Pre);
            SetStatus(_item.IsVideo
                ? "Pick the video and its settings, then add the steps to run before the video (Pre), after it has started (After start) and at its end (Post)."
                : "An action has no video: add its steps — GoStream functions, waits or scripts (e.g. a source switch and a FENVONEX Titler title).");
        }

        private void FillVideos()
        {
            var options = new List<PlayoutVideoOption>();
            // Only player 0 is listed unless a second player exists.
            int players = PlayerStateStore.HasSecondPlayer ? 2 : 1;
            for (int player = 0; player < players; player++)
                foreach (var group in PlayerStateStore.GroupsFor(player))
                    foreach (string file in group.OriginalMembers)
                        options.Add(new PlayoutVideoOption { Player = player, Group = group.Name, File = file });

            // A video that has left the device keeps its place as a visible, non-running entry.
            PlayoutVideoOption selected = null;
            // An empty FileName means no video was chosen, so nothing is preselected.
            if (_item.FileName.Length > 0)
            {
                int player = PlayerStateStore.FindVideoPlayer(_item.FileName, _item.LastPlayer);
                // A match needs both the file name and the player that FindVideoPlayer returns for
                // it.
                selected = options.FirstOrDefault(o => o.File == _item.FileName && o.Player == player);
                if (selected == null)
                {
                    // The placeholder for the missing video has no group and goes to the top of
                    // the list, so the saved name stays selected.
                    selected = new PlayoutVideoOption { Player = _item.LastPlayer, File = _item.FileName, Missing = true };
                    options.Insert(0, selected);
                }
            }
            VideoBox.ItemsSource = options;
            VideoBox.SelectedItem = selected;
            // With no options and no selected video, the placeholder text explains why the list is
            // empty.
            if (options.Count == 0)
                VideoBox.PlaceholderText = "no videos — connect to the GoStream device";
        }

        private void FillModes()
        {
            // A recorded mode missing from the default list is appended, so the item keeps it.
            var modes = new List<string> { KeepCurrent };
            modes.AddRange(PlayerStateStore.DefaultPlaybackModes);
            // A recorded mode not among the defaults is appended, so it can still be selected.
            if (_item.Mode.Length > 0 && !modes.Contains(_item.Mode))
                modes.Add(_item.Mode);
            ModeBox.ItemsSource = modes;
            // The mode must be selected before FillEndActions runs, because that method reads
            // ModeBox.SelectedItem to build its list.
            ModeBox.SelectedItem = _item.Mode.Length > 0 ? _item.Mode : KeepCurrent;
            FillEndActions(_item.EndAction);
        }

        /// <summary>Fills the end-action dropdown for the current mode; the first entry keeps the
        /// device's own setting.</summary>
        private void FillEndActions(string keep)
        {
            // With no mode selected, this is treated the same as Keep current.
            string mode = ModeBox.SelectedItem as string ?? KeepCurrent;
            var actions = new List<string> { KeepCurrent };
            // Keep current offers no end actions of its own, so the list holds only its first
            // entry.
            if (mode != KeepCurrent)
                actions.AddRange(PlayerStateStore.GetEndActionOptions(mode));
            EndActionBox.ItemsSource = actions;
            // The previous choice survives only if the new mode still offers it; otherwise the
            // selection falls back to Keep current.
            EndActionBox.SelectedItem = keep != null && actions.Contains(keep) ? keep : KeepCurrent;
            // The box is disabled when Keep current is its only entry.
            EndActionBox.IsEnabled = actions.Count > 1;
        }

        private void OnKindChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            UpdateItemTitle();
            UpdateKindPanels();
            // A kind change always reopens the Pre list.
            SelectStepList(StepList.Pre);
        }

        /// <summary>Video type picks a video and chooses between its step lists; action type has no
        /// video and a single step list.</summary>
        private void UpdateKindPanels()
        {
            bool isVideo = KindBox.SelectedIndex != 1;
            VideoPanel.IsVisible = isVideo;
            StepListPanel.IsVisible = isVideo;
        }

        /// <summary>The item's wall-clock time from the hour/minute/second boxes.</summary>
        private TimeSpan GetTime() => new((int)(HourBox.Value ?? 0), (int)(MinuteBox.Value ?? 0), (int)(SecondBox.Value ?? 0));

        private void SetTime(TimeSpan time)
        {
            // The total is rounded to whole seconds and taken modulo one day. For example,
            // 23:59:00 plus 5 minutes is 86640 seconds, which becomes 240, shown as 00:04:00.
            int seconds = (int)Math.Round(time.TotalSeconds) % SecondsPerDay;
            // The C# % operator keeps the sign, so 00:00:30 minus 60 seconds gives -30. Adding a
            // day turns it into 86370, shown as 23:59:30.
            if (seconds < 0) seconds += SecondsPerDay;
            HourBox.Value = seconds / 3600;
            MinuteBox.Value = seconds / 60 % 60;
            SecondBox.Value = seconds % 60;
        }

        /// <summary>
        /// Because the sum goes through SetTime, a step that overflows a box carries into its
        /// neighbour: 10:59:30 plus 60 seconds becomes 11:00:30.
        /// </summary>
        private void AddToTime(int seconds) => SetTime(GetTime() + TimeSpan.FromSeconds(seconds));

        /// <summary>A scheduled time before the day's start is marked as belonging to the next day.</summary>
        private void UpdateNextDayHint()
        {
            // The hint needs both a ticked schedule and a time earlier than the active playout's
            // day start.
            NextDayHint.IsVisible = ScheduledBox.IsChecked == true
                && GetTime() < PlayoutStore.Active.DayStartTime;
        }

        /// <summary>
        /// The start time applies only when scheduled; the time buttons and start mode follow the
        /// tickbox, and the dormant time row is also dimmed.
        /// </summary>
        private void UpdateTimeEnabled()
        {
            // The next-day hint depends on the tickbox as well as the time, so it is refreshed
            // here.
            UpdateNextDayHint();
            bool on = ScheduledBox.IsChecked == true;
            TimePanel.IsEnabled = on;
            Button_TimeNow.IsEnabled = on;
            Button_TimePlus1.IsEnabled = on;
            Button_TimePlus5.IsEnabled = on;
            StartModeBox.IsEnabled = on;
            TimePanel.Opacity = on ? 1 : 0.4;
        }

        private void OnScheduledChanged(object sender, RoutedEventArgs e) => UpdateTimeEnabled();

        /// <summary>"Now" — the current time of day, to the second.</summary>
        private void OnTimeNowClick(object sender, RoutedEventArgs e) => SetTime(DateTime.Now.TimeOfDay);

        private void OnTimePlus1Click(object sender, RoutedEventArgs e) => AddToTime(60);

        private void OnTimePlus5Click(object sender, RoutedEventArgs e) => AddToTime(300);

        /// <summary>Wheel over a time box, like a clock hand: one step per notch, 5 steps with Ctrl,
        /// 10 with Shift; seconds box steps by 1, minute box by 1 minute, hour box by 1 hour.</summary>
        private void OnTimeWheel(object sender, PointerWheelEventArgs e)
        {
            // Over a disabled box the event is left unhandled and goes on as usual.
            if (sender is not NumericUpDown box || !box.IsEffectivelyEnabled) return;
            // Shift wins when both modifiers are held.
            int notches = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 10 : e.KeyModifiers.HasFlag(KeyModifiers.Control) ? 5 : 1;
            int direction = e.Delta.Y > 0 ? 1 : -1;
            // For example, Ctrl with a downward notch over the minute box gives -1 × 5 × 60 = -300
            // seconds.
            int unit = box == HourBox ? 3600 : box == MinuteBox ? 60 : 1;
            AddToTime(direction * notches * unit);
            e.Handled = true;
        }

        // === Step-list panel ===

        /// <summary>Short name of the open step list — also the target of the "Add" button.</summary>
        private string TargetShortName => KindBox.SelectedIndex == 1 ? ""
            : _stepList switch { StepList.Start => "After start", StepList.Post => "Post", _ => "Pre" };

        /// <summary>"Add to Pre" — the add button names the list the step goes to.</summary>
        private string AddButtonText => TargetShortName.Length == 0 ? "Add to list" : "Add to " + TargetShortName;

        private void OnVideoChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateItemTitle();
            // Only the placeholder entry that FillVideos creates carries Missing.
            if (VideoBox.SelectedItem is PlayoutVideoOption option && option.Missing)
                SetStatus("This video is missing on the GoStream. The item keeps its name, but it does not run until the video is back.");
        }

        private void OnModeChanged(object sender, SelectionChangedEventArgs e)
        {
            // The current end action is passed along so it stays selected if the new mode also
            // offers it.
            if (!_loading)
                FillEndActions(EndActionBox.SelectedItem as string);
        }

        private void UpdateColorSwatch()
        {
            // A colour that does not parse falls back to a fixed default swatch.
            ColorSwatch.Background = Color.TryParse(_item.Color, out Color color)
                ? new SolidColorBrush(color)
                : new SolidColorBrush(Color.Parse("#3A4560"));
        }

        private void OnColorClick(object sender, RoutedEventArgs e)
        {
            Color current = Color.TryParse(_item.Color, out Color parsed) ? parsed : Color.Parse("#3A4560");
            ColorPickerDialog.Show(this, current, color =>
            {
                // The picked colour is stored as #RRGGBB in the item itself, and its alpha is
                // dropped.
                _item.Color = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
                UpdateColorSwatch();
            });
        }

        private void OnNoColorClick(object sender, RoutedEventArgs e)
        {
            // Clearing the colour sends the swatch back to its default.
            _item.Color = "";
            UpdateColorSwatch();
        }
    }
}
