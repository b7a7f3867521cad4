/*
 * Shows and controls the playout state held by the static PlayoutStore and PlayoutEngine. The
 * constructor copies the saved settings into the controls and binds the active list, then
 * subscribes to store and engine events and starts a 250 ms timer for the countdown, the blinking
 * and the waits; closing the window undoes these subscriptions and saves the store. Store and
 * engine events are posted to the UI thread before any control is touched. While _loading is set,
 * the change handlers return early, so controls being filled from the store are not written back.
 * The Apply methods read the store and set control state, and are called again after each setting
 * changes.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Timers;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Threading;


namespace PelbeVel;

/// <summary>
/// Broadcast playout window: the rundown table, the on-air counter, and the big start/pause
/// buttons.
/// The items are kept and started by PlayoutStore/PlayoutEngine, so they run whether or not
/// this window is open or on top; the window only shows the state and sends the commands.
/// </summary>
public partial class PlayoutWindow : Window
{
    /// <summary>
    /// Null when the parameterless constructor is used; the program button list then gets a null
    /// items source.
    /// </summary>
    private readonly MainViewModel? _vm;
    /// <summary>
    /// The defaults 170, 90, 15 and 11 equal the base values that ApplyScale multiplies, so the
    /// tiles have the same size before and after the first ApplyScale at scale 1.
    /// </summary>
    public static readonly StyledProperty<double> TileWidthProperty = AvaloniaProperty.Register<PlayoutWindow, double>(nameof (TileWidth), 170.0);
    public static readonly StyledProperty<double> TileHeightProperty = AvaloniaProperty.Register<PlayoutWindow, double>(nameof (TileHeight), 90.0);
    public static readonly StyledProperty<double> TileFontSizeProperty = AvaloniaProperty.Register<PlayoutWindow, double>(nameof (TileFontSize), 15.0);
    public static readonly StyledProperty<double> TileSmallFontSizeProperty = AvaloniaProperty.Register<PlayoutWindow, double>(nameof (TileSmallFontSize), 11.0);

    /// <summary>Tile  size and fonts, set from the scale slider (see ApplyScale).</summary>
    public double TileWidth
    {
      get => GetValue<double>(PlayoutWindow.TileWidthProperty);
      set => SetValue<double>(PlayoutWindow.TileWidthProperty, value, BindingPriority.LocalValue);
    }

    public double TileHeight
    {
      get => GetValue<double>(PlayoutWindow.TileHeightProperty);
      set => SetValue<double>(PlayoutWindow.TileHeightProperty, value, BindingPriority.LocalValue);
    }

    public double TileFontSize
    {
      get => GetValue<double>(PlayoutWindow.TileFontSizeProperty);
      set => SetValue<double>(PlayoutWindow.TileFontSizeProperty, value, BindingPriority.LocalValue);
    }

    public double TileSmallFontSize
    {
      get => GetValue<double>(PlayoutWindow.TileSmallFontSizeProperty);
      set => SetValue<double>(PlayoutWindow.TileSmallFontSizeProperty, value, BindingPriority.LocalValue);
    }
    /// <summary>
    /// Starts true so that control events raised before the constructor has loaded the settings are
    /// ignored by the handlers that check it.
    /// </summary>
    private bool _loading = true;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Flipped on every 250 ms tick, so a critical countdown is hidden and shown in a 500 ms cycle.
    /// </summary>
    private bool _blinkOn = true;

    /// <summary>File pickers for the video items and for the item list files.</summary>
    private static readonly FilePickerFileType PlayoutFileType = new FilePickerFileType(Tr.PlayoutPickerVideo ?? "")
    {
        Patterns = new [] { "*.mp4", "*.mov", "*.avi", "*.mkv", "*.webm", "*.wmv", "*.mxf",
                                "*.mpg", "*.mpeg", "*.m4v", "*.flv", "*.ts", "*.mp3", "*.wav" }
    };
    private static readonly FilePickerFileType PlayoutItemFileType = new FilePickerFileType(Tr.PlayoutPickerItemList ?? "")
    {
        Patterns = new[] { $"*.{PlayoutStore.FileExt}" }
    };
    private static readonly FilePickerFileType PlayoutListFileType = new FilePickerFileType(Tr.PlayoutPickerList)
    {
        Patterns = new[] { "*" + PlayoutStore.ExportExtension }
    };

    /// <summary>Dragging items between the tiles (and the list).</summary>
    private const double DragThreshold = 5.0;
    /// <summary>
    /// State for the pointer drag handlers that the constructor registers on the tunnel route.
    /// </summary>
    private PlayoutItem? _dragItem;
    private Point _dragStart;
    private bool _dragging;
    private PlayoutItem? _dropTarget;
    private bool _suppressClick;

    /// <summary>
    /// Chains to the main constructor with no view model.
    /// </summary>
    public PlayoutWindow() : this((MainViewModel?) null)
    { }

    public PlayoutWindow(MainViewModel? vm)
    {
      _vm = vm;
      InitializeComponent();
      ProgramButtonList.ItemsSource = _vm?.ProgramButtons;
      WaitList.ItemsSource = PlayoutEngine.Waits;
      // Sets the strip's visibility for the waits that already exist, before changes start to be
      // observed.
      UpdateWaitList();
      PlayoutEngine.Waits.CollectionChanged += OnWaitsChanged;
      // Keeps the selection, toggle and number handlers from saving values that are only being
      // copied from the store.
      _loading = true;
      RundownBox.ItemsSource = (IEnumerable) PlayoutStore.Rundowns;
      ScaleSlider.Value = (double) PlayoutStore.Scale;
      WarningBox.Value = new decimal?((decimal) PlayoutStore.WarningSeconds);
      CriticalBox.Value = new decimal?((decimal) PlayoutStore.CriticalSeconds);
      Button_Lock.IsChecked = new bool?(PlayoutStore.Locked);
      Button_WebControl.IsChecked = new bool?(PlayoutStore.WebControl);
      Button_Schedule.IsChecked = new bool?(PlayoutStore.ScheduleEnabled);
      // The Apply calls come after the flag is cleared because they only set control state and
      // read the store; BindActive sets and clears the flag on its own.
      _loading = false;
      ApplyScale();
      BindActive();
      ApplyViewMode();
      ApplyLock();
      UpdateCountdown();
      // Subscribed after the first binding, so the handlers never see a half-built window.
      PlayoutStore.Changed += new Action(OnStoreChanged);
      PlayoutStore.ActiveChanged += new Action(OnActiveChanged);
      PlayoutEngine.StateChanged += new Action(OnEngineStateChanged);
      PlayoutEngine.Message += new Action<string>(OnEngineMessage);
      // Tunnel routing lets the window see key presses before the focused child control handles
      // them.
      this.AddHandler<KeyEventArgs>(InputElement.KeyDownEvent, new EventHandler<KeyEventArgs>(OnWindowKeyDown), RoutingStrategies.Tunnel, false);
      // Dragging items between the tiles (and the list): the handlers run on the tunnel and
      // also receive the events that are already handled.
      this.AddHandler<PointerPressedEventArgs>(InputElement.PointerPressedEvent, new EventHandler<PointerPressedEventArgs>(OnDragPressed), RoutingStrategies.Tunnel, true);
      this.AddHandler<PointerEventArgs>(InputElement.PointerMovedEvent, new EventHandler<PointerEventArgs>(OnDragMoved), RoutingStrategies.Tunnel, true);
      this.AddHandler<PointerReleasedEventArgs>(InputElement.PointerReleasedEvent, new EventHandler<PointerReleasedEventArgs>(OnDragReleased), RoutingStrategies.Tunnel, true);
      // File drops onto the window use the direct and bubble routes and skip events already
      // handled.
      this.AddHandler<DragEventArgs>(DragDrop.DragOverEvent, new EventHandler<DragEventArgs>(OnItemFileDragOver), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
      this.AddHandler<DragEventArgs>(DragDrop.DropEvent, new EventHandler<DragEventArgs>(OnItemFileDrop), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
      this._timer = new DispatcherTimer()
      {
        Interval = TimeSpan.FromMilliseconds(250.0)
      };
      // Each tick toggles the blink phase, redraws the countdown and advances every wait in
      // PlayoutEngine.Waits.
      this._timer.Tick += (EventHandler) ((_, __) =>
      {
        this._blinkOn = !this._blinkOn;
        this.UpdateCountdown();
        foreach (PlayoutStepWait playoutStepWait in PlayoutEngine.Waits)
          playoutStepWait.Tick();
      });
      this._timer.Start();
      // The store and engine events are static, so without removing these handlers they would keep
      // the closed window alive and keep posting updates to its controls.
      this.Closed += (EventHandler) ((_, __) =>
      {
        this._timer.Stop();
        PlayoutEngine.Waits.CollectionChanged -= new NotifyCollectionChangedEventHandler(OnWaitsChanged);
        PlayoutStore.Changed -= new Action(this.OnStoreChanged);
        PlayoutStore.ActiveChanged -= new Action(this.OnActiveChanged);
        PlayoutEngine.StateChanged -= new Action(this.OnEngineStateChanged);
        PlayoutEngine.Message -= new Action<string>(this.OnEngineMessage);
        PlayoutStore.Save();
      });
    }

    /// <summary>The waits strip is shown only when there is a wait.</summary>
    private void UpdateWaitList()
    {
      // Called at start and whenever PlayoutEngine.Waits changes.
      WaitList.IsVisible = PlayoutEngine.Waits.Count > 0;
    }

    private void OnWaitsChanged(object? sender, NotifyCollectionChangedEventArgs e) => UpdateWaitList();

    /// <summary>The wait bar's skip button (the Skip key).</summary>
    private void OnWaitSkipClick(object? sender, RoutedEventArgs e)
    {
      // The skip and stop buttons sit in the wait template, so their DataContext is the wait they
      // belong to; any other context is ignored.
      if (((sender as Control)?.DataContext is PlayoutStepWait wait))
        PlayoutEngine.SkipWait(wait);
    }

    /// <summary>The wait bar's stop button (the Stop key).</summary>
    private void OnWaitStopClick(object? sender, RoutedEventArgs e)
    {
      if (((sender as Control)?.DataContext is PlayoutStepWait wait))
        PlayoutEngine.StopWait(wait);
    }

    /// <summary>Sets the status line (thread-safe; engine messages arrive from the timer thread).</summary>
    private void SetStatus(string text)
    {
      // Writes directly when already on the UI thread, otherwise posts the write.
      if (Dispatcher.UIThread.CheckAccess())
        StatusText.Text = text;
      else
        Dispatcher.UIThread.Post(() => StatusText.Text = text);
    }

    private void OnStoreChanged()
    {
      // Posted because store and engine events may come from a thread other than the UI thread.
      Dispatcher.UIThread.Post(UpdateEmpty);
    }

    private void OnActiveChanged()
    {
      Dispatcher.UIThread.Post(BindActive);
    }

    private void OnEngineStateChanged()
    {
      Dispatcher.UIThread.Post(UpdateCountdown);
    }

    private void OnEngineMessage(string text)
    {
      SetStatus(text);
    }

    /// <summary>
    /// Sets the selector, name and day start boxes under _loading, so OnRundownSelected does not
    /// call SetActive again for the list that is already active.
    /// </summary>
    private void BindActive()
    {
      PlayoutRundown rundown = PlayoutStore.Active;
      _loading = true;
      RundownBox.SelectedItem = rundown;
      RundownNameBox.Text = rundown.Name;
      // Only the hours and minutes of DayStartTime are shown; seconds are not.
      DayStartHourBox.Value = new decimal?((decimal) rundown.DayStartTime.Hours);
      DayStartMinuteBox.Value = new decimal?((decimal) rundown.DayStartTime.Minutes);
      _loading = false;
      // The tile and grid views share one item collection, so both show the same edits.
      TileList.ItemsSource = rundown.Items;
      ItemGrid.ItemsSource = rundown.Items;
      PlayoutStore.Refresh();
      UpdateEmpty();
      UpdateCountdown();
    }

    private void UpdateEmpty()
    {
      EmptyText.IsVisible = PlayoutStore.Active.Items.Count == 0;
      // The column is found by its header text; if no column has the header "Start at", its
      // visibility is left as it is. It is shown only when at least one item has a StartTime.
      DataGridColumn? startColumn = ItemGrid.Columns.FirstOrDefault((Func<DataGridColumn, bool>) (c => (c.Header as string) == "Start at"));
      if (startColumn != null)
        startColumn.IsVisible = PlayoutStore.Active.Items.Any<PlayoutItem>((Func<PlayoutItem, bool>) (i => i.StartTime.HasValue));
    }

    /// <summary>Refreshes the on-air name, the red/green countdown and the progress bar. The value
    /// is "what remains on the on-air item" (see PlayoutEngine.TryGetProgress); blinks under the
    /// critical threshold.</summary>
    private void UpdateCountdown()
    {
      PlayoutItem onAir = PlayoutEngine.OnAir;
      PlayoutItem next = PlayoutEngine.Next;
      OnAirName.Text = onAir != null ? $"{onAir.Number}. {onAir.DisplayName}" : "—";
      // Grey label when nothing is on air, red while an item is on air.
      OnAirLabel.Foreground = onAir == null ? new SolidColorBrush(Color.Parse("#6E7789"), 1.0) : (IBrush) Brushes.Red;
      NextName.Text = next != null ? $"Next: {next.Number}. {next.DisplayName}" : "Next: —";
      (PlayoutItem Item, TimeSpan Remaining)? scheduled = PlayoutEngine.NextScheduled();
      // The scheduled item with its start time (+1 for the next day, "(hard)" for a hard start) and the time left.
      NextScheduledText.Text = !scheduled.HasValue ? "" : $"Scheduled: {scheduled.Value.Item.Number}. {scheduled.Value.Item.DisplayName} at {scheduled.Value.Item.StartAt}{(scheduled.Value.Item.IsNextDay ? " +1" : "")}{(scheduled.Value.Item.HardStart ? " (hard)" : "")} — in {PlayoutEngine.FormatTime((int) Math.Ceiling(scheduled.Value.Remaining.TotalSeconds))}" + (PlayoutStore.ScheduleEnabled ? "" : " — schedule off");
      // When this is false (an action item or nothing on air), the countdown shows "ACTION" or
      // "--:--" and all colour classes are cleared.
      bool progress = PlayoutEngine.TryGetProgress(out int elapsed, out int remaining);
      int total = elapsed + remaining;
      bool paused = PlayoutEngine.IsPaused;
      // Pause and Play make sense only for a video item on air.
      bool playable = onAir != null && onAir.IsVideo;
      Button_Pause.IsEnabled = playable;
      Button_Play.IsEnabled = playable;
      Button_Pause.Classes.Set("playActive", paused);
      // Play is highlighted only when a video is running, not paused, and reports progress.
      Button_Play.Classes.Set("playActive", playable && !paused && progress);
      Button_Prev.IsEnabled = PlayoutEngine.PreviousItem() != null;
      // Next is also enabled when nothing is on air, even if PlayoutEngine.Next is null.
      Button_Next.IsEnabled = PlayoutEngine.Next != null || onAir == null;
      OnAirLabel.Text = paused ? "ON AIR — PAUSED" : "ON AIR";
      if (!progress)
      {
        RemainingText.Text = onAir != null ? "ACTION" : "--:--";
        ElapsedText.Text = "Elapsed --:-- / --:--";
        ProgressBar.Value = 0.0;
        SetCountdownClasses(RemainingText, new int?(), _blinkOn);
      }
      else
      {
        RemainingText.Text = "-" + PlayoutEngine.FormatTime(remaining);
        ElapsedText.Text = "Elapsed " + PlayoutEngine.FormatTime(elapsed) + " / " + PlayoutEngine.FormatTime(total);
        // The total > 0 check avoids dividing by zero; elapsed 30 with remaining 90 gives 30 / 120
        // = 0.25.
        ProgressBar.Value = total > 0 ? (double) elapsed / (double) total : 0.0;
        SetCountdownClasses(RemainingText, new int?(remaining), _blinkOn);
      }
    }

    /// <summary>Sets the countdown colour classes: Critical (≤ critical) red with blink, Warning
    /// (≤ warning) yellow, otherwise green (the base).</summary>
    public static void SetCountdownClasses(TextBlock text, int? remaining, bool blinkOn)
    {
      // Critical is tested first and warning excludes it. With critical 10 and warning 30: 40
      // gives no class, 25 gives warning, 8 gives critical. If CriticalSeconds is not below
      // WarningSeconds, warning is never set. A null remaining clears every class.
      bool critical = remaining.HasValue && remaining.Value <= PlayoutStore.CriticalSeconds;
      bool warning = remaining.HasValue && !critical && remaining.Value <= PlayoutStore.WarningSeconds;
      text.Classes.Set("critical", critical);
      text.Classes.Set("warning", warning);
      // blinkOff is set only in the off phase of a critical countdown, so a warning or normal
      // countdown never blinks.
      text.Classes.Set("blinkOff", critical && !blinkOn);
    }

    /// <summary>The scale slider sets the whole tile size (smaller/bigger tiles); the fonts
    /// follow the factor to the power 0.8 (the small font stays at least 9).</summary>
    private void ApplyScale()
    {
      double scale = PlayoutStore.Scale;
      // Scale 2 gives tiles of 340 × 180, a font scale of 2^0.8 ≈ 1.74, a font of about 26.1 and a
      // small font of about 19.1. Scale 0.5 gives a font scale of about 0.57, a font of about 8.6,
      // and a small font of 6.3 that is raised to 9.
      double fontScale = Math.Pow(scale, 0.8);
      TileWidth = 170.0 * scale;
      TileHeight = 90.0 * scale;
      TileFontSize = 15.0 * fontScale;
      TileSmallFontSize = Math.Max(9.0, 11.0 * fontScale);
    }

    /// <summary>Grid and list views (only one of the two views is shown at a time; the size
    /// controls only with the grid).</summary>
    private void ApplyViewMode()
    {
      // Any ViewMode other than "List", including an empty or unknown value, shows the grid.
      bool list = PlayoutStore.ViewMode == "List";
      GridView.IsVisible = !list;
      ItemGrid.IsVisible = list;
      SizePanel.IsVisible = !list;
      Button_ViewGrid.Classes.Set("GombAktiv", !list);
      Button_ViewList.Classes.Set("GombAktiv", list);
    }

    /// <summary>Lock mode: the item list cannot be edited (the item buttons, the list selector
    /// and name, and the list menu except export and copy URLs are off), the On-Air/Next buttons
    /// and the countdown keep working, and the view and size settings can still be changed.</summary>
    private void ApplyLock()
    {
      bool locked = PlayoutStore.Locked;
      Button_AddVideo.IsEnabled = !locked;
      Button_AddAction.IsEnabled = !locked;
      Button_ImportItem.IsEnabled = !locked;
      RundownBox.IsEnabled = !locked;
      RundownNameBox.IsEnabled = !locked;
      if (Button_Lists.Flyout is MenuFlyout menu)
      {
        // Menu items are matched by their header text; an item whose header differs from these two
        // strings is disabled in lock mode.
        foreach (MenuItem item in menu.Items.OfType<MenuItem>())
          item.IsEnabled = !locked || (item.Header as string) == "Export list…" || (item.Header as string) == "Copy all URLs";
      }
      Button_Lock.Classes.Set("GombAktiv", locked);
      // The web and schedule toggles also get their GombAktiv class here, which is why their
      // change handlers call ApplyLock.
      Button_WebControl.Classes.Set("GombAktiv", PlayoutStore.WebControl);
      Button_Schedule.Classes.Set("GombAktiv", PlayoutStore.ScheduleEnabled);
    }

    /// <summary>The schedule button: on = each item with a Start at time starts by itself; off = no
    /// item starts by itself, the times that pass are marked Missed.</summary>
    private void OnScheduleChanged(object? sender, RoutedEventArgs e)
    {
      if (_loading)
        return;
      // An indeterminate (null) state is treated as off.
      PlayoutStore.ScheduleEnabled = Button_Schedule.IsChecked == true;
      ApplyLock();
      PlayoutStore.Save();
      UpdateCountdown();
      SetStatus(PlayoutStore.ScheduleEnabled ? "Schedule on: the items with a start time start by themselves." : "Schedule off: no item starts by itself; the start times that pass are marked Missed.");
    }

    /// <summary>The Web button: on = the items can be started from the web panel; off = the
    /// panel buttons do nothing.</summary>
    private void OnWebControlChanged(object? sender, RoutedEventArgs e)
    {
      if (_loading)
        return;
      PlayoutStore.WebControl = Button_WebControl.IsChecked == true;
      ApplyLock();
      PlayoutStore.Save();
      SetStatus(PlayoutStore.WebControl ? "Web control on: the items can be started from the web panel." : "Web control off: the web panel only shows the list and the countdown, its buttons do not work.");
    }

    private void OnRundownSelected(object? sender, SelectionChangedEventArgs e)
    {
      // Ignores changes made by code under _loading and a cleared selection.
      if (_loading || !(RundownBox.SelectedItem is PlayoutRundown selected))
        return;
      PlayoutStore.SetActive(selected);
    }

    /// <summary>Renames the current item list; the name is committed when the box loses
    /// focus or Enter is pressed.</summary>
    private void OnRundownNameCommit(object? sender, RoutedEventArgs e)
    {
      if (_loading)
        return;
      string name = (RundownNameBox.Text ?? "").Trim();
      PlayoutRundown active = PlayoutStore.Active;
      // An empty or unchanged name puts the current name back into the box and saves nothing.
      if (name.Length == 0 || name == active.Name)
      {
        RundownNameBox.Text = active.Name;
        return;
      }
      active.Name = name;
      _loading = true;
      // Detaching and reattaching the items source makes the selector read the renamed entry's
      // text again. _loading keeps OnRundownSelected from acting on the selection changes this
      // causes.
      RundownBox.ItemsSource = null;
      RundownBox.ItemsSource = PlayoutStore.Rundowns;
      RundownBox.SelectedItem = active;
      _loading = false;
      PlayoutStore.Save();
      SetStatus("The list is renamed to \"" + name + "\".");
    }

    private void OnRundownNameKeyDown(object? sender, KeyEventArgs e)
    {
      if (e.Key != Key.Return)
        return;
      // Enter commits at once; the event is marked handled after the commit so the key goes no
      // further.
      OnRundownNameCommit(sender, e);
      e.Handled = true;
    }

    /// <summary>Lists menu: new list with a fresh unique name.</summary>
    private void OnNewListClick(object? sender, RoutedEventArgs e)
    {
      PlayoutRundown list = PlayoutStore.AddRundown(PlayoutStore.UniqueRundownName("Rundown"));
      SetStatus("New list \"" + list.Name + "\". Type a name for it next to the list selector.");
    }

    /// <summary>Lists menu: copies the current list (its items) into a new list with a free
    /// "{name} copy" name.</summary>
    private void OnDuplicateListClick(object? sender, RoutedEventArgs e)
    {
      PlayoutRundown source = PlayoutStore.Active;
      // The copy's name is made unique from the source name with " copy" added, so copying twice
      // never gives two lists the same name.
      string name = PlayoutStore.UniqueRundownName(source.Name + " copy");
      PlayoutRundown copy = PlayoutStore.AddRundown(name);
      foreach (PlayoutItem original in source.Items)
      {
        // Each item is cloned and added to the new list's own collection.
        PlayoutItem clone = original.Clone(true);
        copy.Items.Add(clone);
      }
      PlayoutStore.Touch();
      SetStatus("The list is copied to \"" + copy.Name + "\".");
    }

    /// <summary>Lists menu: delete the current list; the last list cannot be deleted, and a
    /// list that is On Air is stopped first.</summary>
    private async void OnDeleteListClick(object? sender, RoutedEventArgs e)
    {
      // At least one list must always remain.
      if (PlayoutStore.Rundowns.Count <= 1)
      {
        SetStatus("The last list cannot be deleted.");
        return;
      }
      PlayoutRundown active = PlayoutStore.Active;
      // Nothing is stopped or removed unless the dialog is confirmed.
      if (!await ConfirmWindow.ShowAsync(this, "Delete list", $"Delete the list \"{active.Name}\" with its {active.Items.Count} item(s)?\n\nThis cannot be undone.", "Delete"))
        return;
      // The engine is stopped only when the item on air belongs to the list being deleted, and
      // this is awaited before the list is removed.
      if (PlayoutEngine.OnAir != null && active.Items.Contains(PlayoutEngine.OnAir))
        await PlayoutEngine.StopAsync();
      PlayoutStore.RemoveRundown(active);
      // The removed list is still held in a local variable, so its name can be shown after
      // removal.
      SetStatus("The list \"" + active.Name + "\" is deleted.");
    }
}
