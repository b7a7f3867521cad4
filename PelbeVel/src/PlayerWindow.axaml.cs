/*
 * Drives the player window for one or two players. The group lists come from `PlayerStateStore`
 * collections, and the toggle states are restored from and written back to that store. The
 * selected and playing files of each player are drawn as style classes on the file cards. A tunnel
 * handler on the window starts and ends inline renaming of groups. Changes in the mode, end-action
 * and sort controls go to the device as JSON through the view model, while `_suppressComboEvents`
 * keeps values pushed in by the device from being sent back. Subscriptions to the static store and
 * capability events are dropped when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;

namespace PelbeVel;

public partial class PlayerWindow : Window
{
    /// <summary>
    /// May be null when the parameterless constructor is used, so every send goes through `?.` with
    /// `Task.CompletedTask` as the fallback, and the initial group request is skipped.
    /// </summary>
    private readonly MainViewModel _viewModel;

    // Selectie + afspeel-markering als stijlklasse.
    private readonly HashSet<string> _selectedFiles0 = new();
    /// <summary>
    /// Selection is kept per player by file name, so every card whose name is in the set is marked,
    /// even when the same name appears in more than one group.
    /// </summary>
    private readonly HashSet<string> _selectedFiles1 = new();
    /// <summary>
    /// Cleared together with the selection set in `ClearSelection`.
    /// </summary>
    private string? _lastSelectedFile0;
    private string? _lastSelectedFile1;
    /// <summary>
    /// Null when the device reports an empty name, so no card is marked active.
    /// </summary>
    private string? _activeFile0;
    private string? _activeFile1;
    /// <summary>
    /// At most one empty group per player can be marked, matched by `PlayerGroupItem.Name`.
    /// </summary>
    private string? _selectedEmptyGroup0;
    private string? _selectedEmptyGroup1;

    private const double DragThreshold = 5;
    private Point? _pressPoint;
    private string? _pressFileName;
    private string? _pressGroupName;
    private int _pressPlayerIndex = -1;
    private bool _isDragging;
    private bool _pressCtrl;
    private bool _pressShift;
    private PointerPressedEventArgs? _pressEventArgs;
    /// <summary>
    /// Cached from `PlayerStateStore.HasSecondPlayer` in `ApplyDeviceLayout`. It decides whether
    /// end-action changes send `playbackCutLogic` or `playRepeat`, and whether the sort refresh
    /// also asks for player 1.
    /// </summary>
    private bool _hasSecondPlayer;
    /// <summary>
    /// Stored so the exact same delegate instance can be removed on `Closed`, because a fresh
    /// lambda would not match the subscription.
    /// </summary>
    private readonly Action<int>? _groupsChangedHandler;
    /// <summary>
    /// True while code itself changes combo items or selection, so the `SelectionChanged` handlers
    /// return early instead of sending those values to the device.
    /// </summary>
    private bool _suppressComboEvents;
    /// <summary>
    /// Non-null while an inline rename is open. The tunnel handler uses it to decide whether a
    /// press should close the rename.
    /// </summary>
    private PlayerGroupItem? _renamingGroup;
    private string? _renamingOriginalName;

    /// <summary>
    /// The collections belong to the store and are shared, so store-side changes show in the bound
    /// lists without copying.
    /// </summary>
    public ObservableCollection<PlayerGroupItem> PlayGroup0Items => PlayerStateStore.Groups0;
    public ObservableCollection<PlayerGroupItem> PlayGroup1Items => PlayerStateStore.Groups1;
    /// <summary>
    /// A value of 1 gives the play button the `playActive` class, and any other value removes it.
    /// </summary>
    public int playGroupStatus0 { get; set; }
    public int playGroupStatus1 { get; set; }

    /// <summary>
    /// Passes null as the view model, so commands become no-ops and groups are not requested on
    /// open.
    /// </summary>
    public PlayerWindow() : this(null!)
    {
    }

    public PlayerWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        playGroup0.ItemsSource = PlayGroup0Items;
        playGroup1.ItemsSource = PlayGroup1Items;
        // The file cards carry their player in Tag: the player 1 templates put "0" there, the
        // player 2 templates "1". Their names are shown through NoExtConv.
        Resources["NoExtConv"] = CreateFileNameWithoutExtensionConverter();
        playGroup0.ItemTemplate = CreatePlayerGroupTemplate();
        playGroup1.ItemTemplate = GroupItemTemplate;
        // Runs right after `InitializeComponent` so the named toggles exist before they are set.
        RestoreToggleStates();

        // Groepswijzigingen in de store opnieuw tekenen op de UI-thread.
        _groupsChangedHandler = playerIndex =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplySelectionVisual(playerIndex));
        // `Post` queues the redraw on the UI thread, whatever thread raises the event.
        PlayerStateStore.GroupsChanged += _groupsChangedHandler;
        DeviceCapabilities.Changed += OnDeviceCapabilitiesChanged;
        // Removes both static subscriptions so the store and `DeviceCapabilities` stop calling
        // into a closed window.
        Closed += (_, _) =>
        {
            if (_groupsChangedHandler != null)
            {
                PlayerStateStore.GroupsChanged -= _groupsChangedHandler;
            }
            DeviceCapabilities.Changed -= OnDeviceCapabilitiesChanged;
        };

        // Groepen pas bij openen opvragen.
        if (_viewModel != null)
        {
            // The group request is deferred until the window is shown and is only made when a view
            // model exists.
            Opened += async (_, _) => await PlayerStateStore.RequestPlayGroupsAsync();
        }

        // Globale tunnel-handler op *dit* venster: Ctrl-klik op een
        // groep-titel start rename, een klik elders sluit een open rename af.
        AddHandler(InputElement.PointerPressedEvent, OnWindowPointerPressed, RoutingStrategies.Tunnel);

        // Sets the initial layout, and later capability changes repeat it through
        // `OnDeviceCapabilitiesChanged`.
        ApplyDeviceLayout();
    }

    private void OnDeviceCapabilitiesChanged() =>
        Avalonia.Threading.Dispatcher.UIThread.Post(ApplyDeviceLayout);

    private void RestoreToggleStates()
    {
        // Values are set before `WatchToggle` subscribes, so restoring them does not write the
        // same values back to the store.
        SetToggle(CustomToggle_PlayVideo_0, PlayerStateStore.GetPlayAfterClick(0));
        SetToggle(CustomToggle_PlayVideo_1, PlayerStateStore.GetPlayAfterClick(1));
        SetToggle(CustomToggle_SendVideoPGM_0, PlayerStateStore.GetSendToPgm(0));
        SetToggle(CustomToggle_SendVideoPGM_1, PlayerStateStore.GetSendToPgm(1));
        if (AbcSortToggle0 != null)
        {
            AbcSortToggle0.IsChecked = PlayerStateStore.GetAbcSort(0);
        }
        if (AbcSortToggle1 != null)
        {
            AbcSortToggle1.IsChecked = PlayerStateStore.GetAbcSort(1);
        }

        WatchToggle(CustomToggle_PlayVideo_0, v => PlayerStateStore.SetPlayAfterClick(0, v));
        WatchToggle(CustomToggle_PlayVideo_1, v => PlayerStateStore.SetPlayAfterClick(1, v));
        WatchToggle(CustomToggle_SendVideoPGM_0, v => PlayerStateStore.SetSendToPgm(0, v));
        WatchToggle(CustomToggle_SendVideoPGM_1, v => PlayerStateStore.SetSendToPgm(1, v));
    }

    private static void SetToggle(PelbeVel.Controls.CustomToggle? toggle, bool value)
    {
        if (toggle != null)
        {
            toggle.IsChecked = value;
        }
    }

    /// <summary>
    /// Forwards only `IsChecked` changes that carry a `bool` new value, and a missing toggle is
    /// skipped silently.
    /// </summary>
    private static void WatchToggle(
        PelbeVel.Controls.CustomToggle? toggle, Action<bool> apply)
    {
        if (toggle == null)
        {
            return;
        }

        toggle.PropertyChanged += (_, e) =>
        {
            if (e.Property == PelbeVel.Controls.CustomToggle.IsCheckedProperty
                && e.NewValue is bool v)
            {
                apply(v);
            }
        };
    }

    // ===== Apparaat-afhankelijke layout (tweede paneel, label) =====

    private void ApplyDeviceLayout()
    {
        // Single-player layout hides the right column and collapses the grid to one star column,
        // so the left panel fills the window.
        _hasSecondPlayer = PlayerStateStore.HasSecondPlayer;
        if (RightColumn != null)
        {
            RightColumn.IsVisible = _hasSecondPlayer;
        }
        if (MainGrid != null)
        {
            MainGrid.ColumnDefinitions = _hasSecondPlayer
                ? new ColumnDefinitions("*,*")
                : new ColumnDefinitions("*");
        }

        // With one player, the end-action combo works as a repeat On/Off switch, which matches the
        // `playRepeat` branch in `OnCutLogicChanged`.
        var label = _hasSecondPlayer ? "End Action" : "Repeat video";
        if (EndActionLabel0 != null)
        {
            EndActionLabel0.Text = label;
        }
        if (EndActionLabel1 != null)
        {
            EndActionLabel1.Text = label;
        }
    }

    // ===== Rename (via global tunnel-handler) =====

    private void OnWindowPointerPressed(object? sender, PointerEventArgs e)
    {
        // Ctrl+left-click op een groep-titel start de inline-rename.
        bool ctrlPressed =
            (e.KeyModifiers & KeyModifiers.Control) == KeyModifiers.Control;
        // The button state is read relative to this window, and only a left press with Ctrl held
        // can start a rename.
        bool leftClick = e.GetCurrentPoint(this).Properties.IsLeftButtonPressed;
        if (ctrlPressed && leftClick
            && e.Source is Visual sourceVisual)
        {
            Avalonia.Controls.Primitives.ToggleButton? header = null;
            Expander? expander = null;
            // Walks up from the pressed visual, noting the first toggle named `ExpanderHeader` and
            // stopping at the nearest `Expander`. A press in the expander body reaches the
            // `Expander` without a header, so it does not start a rename.
            for (var v = sourceVisual; v != null; v = v.GetVisualParent())
            {
                if (header == null
                    && v is Avalonia.Controls.Primitives.ToggleButton tb
                    && tb.Name == "ExpanderHeader")
                {
                    header = tb;
                }
                if (v is Expander exp)
                {
                    expander = exp;
                    break;
                }
            }
            // The group comes from the `Expander`'s `DataContext`, and marking the press handled
            // keeps handlers further along the route from acting on it.
            if (expander != null && header != null
                && expander.DataContext is PlayerGroupItem groupItem)
            {
                StartRename(groupItem);
                e.Handled = true;
                return;
            }
        }

        // Without an open rename, ordinary presses pass through untouched.
        if (_renamingGroup == null)
        {
            return;
        }

        // Klik binnen de actieve rename-TextBox? Laat 'm rustig door.
        if (e.Source is Visual v2)
        {
            // A press inside the `TextBox` bound to the group being renamed keeps the rename open.
            // A press anywhere else, including another group's `TextBox`, falls through and
            // cancels it.
            for (var v = v2; v != null; v = v.GetVisualParent())
            {
                if (v is TextBox tb && ReferenceEquals(tb.DataContext, _renamingGroup))
                {
                    return;
                }
            }
        }

        // Ergens anders → sluit de actieve rename af.
        CancelActiveRename();
    }

    /// <summary>
    /// The player index comes from the toggle name's last character, so `AbcSortToggle1` gives 1
    /// and an unmatched name is ignored. After storing the sort flag, it asks the device for the
    /// `playFileName` lists of player 0 and, with a second player, player 1, whichever toggle
    /// changed.
    /// </summary>
    private async void OnAbcSortToggled(object? sender, RoutedEventArgs e)
    {
        if (sender is not Avalonia.Controls.Primitives.ToggleButton tb)
        {
            return;
        }
        int idx = tb.Name?.EndsWith("0") == true ? 0 :
                  tb.Name?.EndsWith("1") == true ? 1 : -1;
        if (idx < 0)
        {
            return;
        }
        PlayerStateStore.SetAbcSort(idx, tb.IsChecked == true);

        // `?? Task.CompletedTask` turns the await into a no-op when there is no view model.
        await (_viewModel?.SendJsonAsyncFromVm(
            "{\"id\":\"playFileName\",\"type\":\"get\",\"value\":[0]}")
            ?? Task.CompletedTask);
        if (_hasSecondPlayer)
        {
            await (_viewModel?.SendJsonAsyncFromVm(
                "{\"id\":\"playFileName\",\"type\":\"get\",\"value\":[1]}")
                ?? Task.CompletedTask);
        }
    }

    /// <summary>
    /// Indices other than 0 and 1 are ignored.
    /// </summary>
    public void UpdatePlayStatus(int playerIndex, int status)
    {
        if (playerIndex == 0)
        {
            playGroupStatus0 = status;
            UpdatePlayButtonState(0);
        }
        else if (playerIndex == 1)
        {
            playGroupStatus1 = status;
            UpdatePlayButtonState(1);
        }
    }

    // Markeer het afspelende bestand en meld het aan de web-clients.
    public void UpdateCurrentFile(int playerIndex, string fileName)
    {
        // Unlike `UpdatePlayStatus`, any index other than 0 is treated as player 1. An empty name
        // clears the marker, but the broadcast still passes the name exactly as received.
        if (playerIndex == 0)
        {
            _activeFile0 = string.IsNullOrEmpty(fileName) ? null : fileName;
        }
        else
        {
            _activeFile1 = string.IsNullOrEmpty(fileName) ? null : fileName;
        }
        ApplySelectionVisual(playerIndex);
        WebApiHost.BroadcastPlayerActive(playerIndex, fileName);
    }

    // ===== Playback Mode (Play / End Action) dropdowns =====

    public void UpdatePlaybackModeRange(int playerIndex, List<string> modes)
    {
        // Replacing the item list can drop the current selection, so the old selection is restored
        // only when it is still in the new list. The flag is reset in `finally`, so an exception
        // cannot leave the combo handlers muted.
        var combo = playerIndex == 0 ? PlayMode0 : PlayMode1;
        if (combo == null)
        {
            return;
        }

        var saved = combo.SelectedItem as string;
        _suppressComboEvents = true;
        try
        {
            combo.ItemsSource = modes;
            if (saved != null && modes.Contains(saved))
            {
                combo.SelectedItem = saved;
            }
        }
        finally
        {
            _suppressComboEvents = false;
        }
    }

    public void UpdatePlaybackMode(int playerIndex, string mode)
    {
        var combo = playerIndex == 0 ? PlayMode0 : PlayMode1;
        if (combo == null)
        {
            return;
        }

        _suppressComboEvents = true;
        try
        {
            // Onbekende waarde: toon hem als enige optie.
            var current = combo.ItemsSource as IEnumerable<string>;
            // A mode missing from the current list replaces the list with just that mode, for
            // example items A,B with report C become the single item C, so the combo always shows
            // the device value.
            if (current != null && current.Contains(mode))
            {
                combo.SelectedItem = mode;
            }
            else
            {
                combo.ItemsSource = new List<string> { mode };
                combo.SelectedItem = mode;
            }

            // Runs while suppression is still on, so refreshing the end-action options sends
            // nothing.
            ApplyCutLogicOptionsForMode(playerIndex, mode);
        }
        finally
        {
            _suppressComboEvents = false;
        }
    }

    /// <summary>
    /// Shows a device-reported end action without touching the options of the mode. The early
    /// `return` still runs `finally`, so the flag is reset on both paths.
    /// </summary>
    public void UpdatePlaybackCutLogic(int playerIndex, string cutLogic)
    {
        var combo = playerIndex == 0 ? playbackCutLogic0 : playbackCutLogic1;
        if (combo == null)
        {
            return;
        }

        _suppressComboEvents = true;
        try
        {
            var current = combo.ItemsSource as IEnumerable<string>;
            if (current != null && current.Contains(cutLogic))
            {
                combo.SelectedItem = cutLogic;
                return;
            }
            combo.ItemsSource = new List<string> { cutLogic };
            combo.SelectedItem = cutLogic;
        }
        finally
        {
            _suppressComboEvents = false;
        }
    }

    private List<string> GetCutLogicOptionsForMode(string mode)
    {
        // The options come from the store for the given mode.
        return PlayerStateStore.GetEndActionOptions(mode);
    }

    private void ApplyCutLogicOptionsForMode(int playerIndex, string mode)
    {
        var combo = playerIndex == 0 ? playbackCutLogic0 : playbackCutLogic1;
        if (combo == null)
        {
            return;
        }

        // Keeps the current end action if the new options contain it and otherwise falls back to
        // the first option. An empty list leaves the selection untouched.
        var options = GetCutLogicOptionsForMode(mode);
        var current = combo.SelectedItem as string;
        // The previous flag is restored instead of forcing false, so a call from inside
        // `UpdatePlaybackMode` does not end that caller's suppression early.
        bool wasSuppressed = _suppressComboEvents;
        _suppressComboEvents = true;
        try
        {
            combo.ItemsSource = options;
            if (current != null && options.Contains(current))
            {
                combo.SelectedItem = current;
            }
            else if (options.Count > 0)
            {
                combo.SelectedItem = options[0];
            }
        }
        finally
        {
            _suppressComboEvents = wasSuppressed;
        }
    }

    /// <summary>
    /// Called from the device path, this returns at once. For a user change, it resolves the player
    /// from the combo name's trailing digit, refreshes the end-action options without sending them,
    /// and then sends the escaped mode. For example, `PlayMode1` with mode M sends
    /// `{"id":"playbackMode","type":"set","value":[1,"M"]}`.
    /// </summary>
    private async void OnPlayModeChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressComboEvents)
        {
            return;
        }
        if (sender is not ComboBox combo)
        {
            return;
        }
        int playerIndex = combo.Name?.EndsWith("0") == true ? 0 :
                          combo.Name?.EndsWith("1") == true ? 1 : -1;
        if (playerIndex < 0)
        {
            return;
        }
        if (combo.SelectedItem is not string mode || string.IsNullOrEmpty(mode))
        {
            return;
        }

        ApplyCutLogicOptionsForMode(playerIndex, mode);

        var escapedMode = EscapeJson(mode);
        await (_viewModel?.SendJsonAsyncFromVm(
            $"{{\"id\":\"playbackMode\",\"type\":\"set\",\"value\":[{playerIndex},\"{escapedMode}\"]}}")
            ?? Task.CompletedTask);
    }

    private async void OnCutLogicChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressComboEvents)
        {
            return;
        }
        if (sender is not ComboBox combo)
        {
            return;
        }
        int playerIndex = combo.Name?.EndsWith("0") == true ? 0 :
                          combo.Name?.EndsWith("1") == true ? 1 : -1;
        if (playerIndex < 0)
        {
            return;
        }
        if (combo.SelectedItem is not string cutLogic || string.IsNullOrEmpty(cutLogic))
        {
            return;
        }

        // With two players the end action is sent as a string. With one player the command is
        // switched to `playRepeat`.
        if (_hasSecondPlayer)
        {
            var escapedCutLogic = EscapeJson(cutLogic);
            await (_viewModel?.SendJsonAsyncFromVm(
                $"{{\"id\":\"playbackCutLogic\",\"type\":\"set\",\"value\":[{playerIndex},\"{escapedCutLogic}\"]}}")
                ?? Task.CompletedTask);
        }
        else
        {
            // Single-player: On/Off → playRepeat 1/0.
            int repeat = string.Equals(cutLogic, "On",
                StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // Only `"On"`, in any letter case, gives 1, so `"on"` sends 1 while `"Off"` or any
            // other text sends 0.
            await (_viewModel?.SendJsonAsyncFromVm(
                $"{{\"id\":\"playRepeat\",\"type\":\"set\",\"value\":[{playerIndex},{repeat}]}}")
                ?? Task.CompletedTask);
        }
    }

    private void UpdatePlayButtonState(int playerIndex)
    {
        var btn = playerIndex == 0 ? PlayButton0 : PlayButton1;
        int status = playerIndex == 0 ? playGroupStatus0 : playGroupStatus1;
        // The `Contains` check keeps the class from being added twice, and `Remove` does nothing
        // when the class is absent.
        if (status == 1)
        {
            if (!btn.Classes.Contains("playActive"))
            {
                btn.Classes.Add("playActive");
            }
        }
        else
        {
            btn.Classes.Remove("playActive");
        }
    }

    /// <summary>
    /// Resets all three selection fields of one player and then redraws, so no stale marker
    /// remains.
    /// </summary>
    private void ClearSelection(int playerIndex)
    {
        if (playerIndex == 0)
        {
            _selectedFiles0.Clear();
            _lastSelectedFile0 = null;
            _selectedEmptyGroup0 = null;
        }
        else
        {
            _selectedFiles1.Clear();
            _lastSelectedFile1 = null;
            _selectedEmptyGroup1 = null;
        }

        ApplySelectionVisual(playerIndex);
    }

    private void ApplySelectionVisual(int playerIndex)
    {
        var items = playerIndex == 0 ? playGroup0 : playGroup1;
        var selected = playerIndex == 0 ? _selectedFiles0 : _selectedFiles1;
        var active = playerIndex == 0 ? _activeFile0 : _activeFile1;
        var emptyGroupName = playerIndex == 0 ? _selectedEmptyGroup0 : _selectedEmptyGroup1;

        // Only cards that are in the visual tree at call time are updated. Cards are told apart by
        // their `fileItem` or `emptyGroup` class.
        foreach (var card in items.GetVisualDescendants().OfType<Border>())
        {
            if (card.Classes.Contains("fileItem"))
            {
                // A file card whose `DataContext` is not a string loses both markers instead of
                // keeping old ones.
                if (card.DataContext is not string fileName)
                {
                    card.Classes.Remove("selected");
                    card.Classes.Remove("active");
                    continue;
                }

                bool isSelected = selected.Contains(fileName);
                // An empty or null active name never matches, so no card is marked as playing.
                bool isActive = !string.IsNullOrEmpty(active) && fileName == active;

                if (isSelected)
                {
                    if (!card.Classes.Contains("selected"))
                    {
                        card.Classes.Add("selected");
                    }
                }
                else
                {
                    card.Classes.Remove("selected");
                }

                if (isActive)
                {
                    if (!card.Classes.Contains("active"))
                    {
                        card.Classes.Add("active");
                    }
                }
                else
                {
                    card.Classes.Remove("active");
                }
            }
            else if (card.Classes.Contains("emptyGroup"))
            {
                // An empty group card is marked only when its group name equals the stored name
                // for that player.
                if (!string.IsNullOrEmpty(emptyGroupName) &&
                    card.DataContext is PlayerGroupItem g &&
                    g.Name == emptyGroupName)
                {
                    if (!card.Classes.Contains("selected"))
                    {
                        card.Classes.Add("selected");
                    }
                }
                else
                {
                    card.Classes.Remove("selected");
                }
            }
        }
    }

    /// <summary>
    /// Returns the nearest `Expander` ancestor, counting `v` itself, or null when the walk reaches
    /// the root or `v` is null.
    /// </summary>
    private static Expander? FindParentExpander(Visual? v)
    {
        for (var cur = v; cur != null; cur = cur.GetVisualParent())
        {
            if (cur is Expander exp)
            {
                return exp;
            }
        }
        return null;
    }

    private void OnFileItemLoaded(object? sender, RoutedEventArgs e)
    {
        if (sender is not Border border)
        {
            return;
        }
        // Detaching before attaching keeps a border that loads more than once from receiving each
        // handler twice. Removing a handler that is not attached has no effect.
        border.PointerPressed -= OnFileItemPointerPressed;
        border.PointerMoved -= OnFileItemPointerMoved;
        border.PointerReleased -= OnFileItemPointerReleased;
        border.DoubleTapped -= OnFileItemDoubleTapped;

        border.PointerPressed += OnFileItemPointerPressed;
        border.PointerMoved += OnFileItemPointerMoved;
        border.PointerReleased += OnFileItemPointerReleased;
        border.DoubleTapped += OnFileItemDoubleTapped;
    }

    private async void OnFileItemDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Border border)
        {
            return;
        }
        if (border.DataContext is not string fileName)
        {
            return;
        }
        if (border.Tag is not string tag)
        {
            return;
        }
        // The player index comes from the card's `Tag`, parsed as an invariant integer, so `"1"`
        // gives 1 and a non-numeric tag ends the handler.
        if (!int.TryParse(tag, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int playerIndex))
        {
            return;
        }

        // The event is marked handled before the await, since the handler returns to the caller at
        // its first await.
        e.Handled = true;
        await PlayerStateStore.OpenAndPlayFileAsync(playerIndex, fileName);
    }
}
