/*
 * Connects the settings window's controls to the main view model and to static services. It shows
 * or hides record, storage and media-player controls from the current device capabilities. Input
 * buttons can be reordered with arrow buttons or by dragging, and the pressed, moved and released
 * handlers share drag fields and must run in that order. Bitrate, file name, format, stream server
 * and stream key edits are committed on Enter or focus loss, and bitrates also through a debounced
 * mouse wheel. The MIDI and remote tabs connect devices and configure the titler and external
 * control. Event handlers are detached on close, before the tab view models are disposed and
 * settings are saved.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PelbeVel.Controls;
using System.IO;
using System.ComponentModel;
using System.Text.Json;
using System.Threading;
using System.Linq;

namespace PelbeVel;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Runs on close. It unsubscribes first so no capability or view-model event reaches a window
    /// whose tab view models are being disposed. It then disposes them and invokes the save
    /// callback last, so the final state is persisted. The null-conditional calls tolerate view
    /// models that were never created.
    /// </summary>
    private void OnSettingsClosed_SaveFaderMappings(object? sender, EventArgs e)
    {
        DeviceCapabilities.Changed -= OnDeviceCapabilitiesChanged;
        if (_vm != null)
        {
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.DeviceMessageReceived -= OnDeviceMessage;
        }
        _transitions?.Dispose();
        _colors?.Dispose();
        _mediaPlayers?.Dispose();
        _autoSwitching?.Dispose();
        _device?.Dispose();
        _saveSettingsCallback?.Invoke();
    }

    private void OnDeviceCapabilitiesChanged()
    {
        // The work is posted to the UI thread so it runs there whichever thread raised the event.
        // The record tab is laid out again, storage is requested again and the lazy tab view
        // models are created for the new capabilities.
        Dispatcher.UIThread.Post(() =>
        {
            ApplyDeviceSpecificRecordTab();
            _storage?.RequestAll();
            CreateLazyTabViewModels();
        });
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a DeviceId change is handled, because a different device can change which record
        // controls apply.
        if (e.PropertyName == nameof(MainViewModel.DeviceId))
        {
            ApplyDeviceSpecificRecordTab();
        }
    }

    private void ApplyMediaPlayerTab()
    {
        // The tab is hidden only when DeviceType is 20. If the hidden tab was selected, selection
        // falls back to index 0 so a hidden tab is never left showing.
        bool show = MultiSourceViewModel.DeviceType != 20;
        MediaPlayerTab.IsVisible = show;
        if (!show && MediaPlayerTab.IsSelected)
            SettingsTabs.SelectedIndex = 0;
        // Also flag the matching BottomBar settings entry (data-driven by Title)
        // so its editor knows whether the tab is available.
        foreach (var item in _vm?.BottomBarSettingsItems.Where(i => i.Title == "Media Player") ?? Array.Empty<BottomBarSettingsItem>())
            item.IsAvailable = MediaPlayerTab.IsVisible;
    }

    private void ApplyDeviceSpecificRecordTab()
    {
        // Without a view model there is nothing to lay out, and the media tab is not updated
        // either.
        if (_vm == null) return;

        ApplyMediaPlayerTab();

        // Visibility is set in two passes: the ISO controls follow the capability flag, then disk
        // selection forces the ISO storage pair hidden. Example: with ISO support and
        // UsesDiskSelection true, the ISO channels and format stay visible, both storage combos
        // are hidden and the disk combo shows.
        bool isoRecordUnsupported = !DeviceCapabilities.Current.SupportsIsoRecord;

        if (IsoChannelsLabel != null) IsoChannelsLabel.IsVisible = !isoRecordUnsupported;
        if (IsoChannelsItems != null) IsoChannelsItems.IsVisible = !isoRecordUnsupported;
        if (FormatLabel != null) FormatLabel.IsVisible = !isoRecordUnsupported;
        if (FormatCombo != null) FormatCombo.IsVisible = !isoRecordUnsupported;
        if (IsoRecordSelectionLabel != null) IsoRecordSelectionLabel.IsVisible = !isoRecordUnsupported;
        if (ISORecordStorageDeviceCombobox != null) ISORecordStorageDeviceCombobox.IsVisible = !isoRecordUnsupported;
        // UsesDiskSelection is read from the type, not from an instance, so every caller sees the
        // same choice.
        var usesDisk = StorageFormatViewModel.UsesDiskSelection;
        if (usesDisk)
        {
            IsoRecordSelectionLabel.IsVisible = false;
            ISORecordStorageDeviceCombobox.IsVisible = false;
        }

        RecordSelectionLabel.IsVisible = !usesDisk;
        otherStorageDeviceCombobox.IsVisible = !usesDisk;

        DiskSelectionLabel.IsVisible = usesDisk;
        DiskSelectionCombo.IsVisible = usesDisk;
    }

    // --- Selection & Drag & Drop ---
    private void OnItemSelected(object? sender, PointerPressedEventArgs e)
    {
        // Only Border item templates bound to an InputDef take part; any other sender is ignored.
        if (sender is not Border border) return;
        if (border.DataContext is not MainViewModel.InputDef item) return;

        // Selection
        _selected = item;
        // Any pointer button selects, but only a left press arms a possible drag.
        _hasSelection = true;

        // Prepare for drag
        var props = e.GetCurrentPoint(border).Properties;
        if (props.IsLeftButtonPressed)
        {
            _dragSource = border;
            _dragItem = item;
            // The start point is stored in ButtonsItemsControl coordinates so later moves are
            // compared in the same space.
            _dragStartPoint = e.GetPosition(ButtonsItemsControl);
            _isPotentialDrag = true;
            _isDragging = false;
        }

        UpdateSelectionVisuals();
    }

    private void OnItemPointerMoved(object? sender, PointerEventArgs e)
    {
        // Moves are ignored unless a left press on an item armed a drag.
        if (!_isPotentialDrag || _dragSource == null) return;

        var currentPos = e.GetPosition(ButtonsItemsControl);
        var deltaX = currentPos.X - _dragStartPoint.X;
        var deltaY = currentPos.Y - _dragStartPoint.Y;

        // Minimum distance to start dragging (4 pixels)
        if (!_isDragging && (deltaX * deltaX + deltaY * deltaY) < 16)
            return;

        // Once the squared distance reaches 16 the drag stays active for the rest of the gesture,
        // because the threshold check is skipped while _isDragging is true. Example: moving 3
        // right and 2 down gives 9+4=13, which is below 16 and still a click. Moving 3 and 3 gives
        // 18, which starts a drag.
        _isDragging = true;

        // Find border under cursor
        var borderUnderCursor = FindItemBorderAtPosition(currentPos);

        // Update highlight
        if (borderUnderCursor != _lastHoverBorder)
        {
            // The previous hover border gets its resting color back before the new one is tracked.
            // The dragged item's own border is never painted orange.
            ResetHoverHighlight();
            _lastHoverBorder = borderUnderCursor;

            if (borderUnderCursor != null && borderUnderCursor != _dragSource)
            {
                borderUnderCursor.BorderBrush = Brushes.Orange;
            }
        }
    }

    private void OnItemPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A release without an armed drag, such as after a right click, changes nothing.
        if (!_isPotentialDrag) return;

        // These are captured before the state is cleared below, because ResetHoverHighlight needs
        // _lastHoverBorder and the drop uses it afterwards.
        var wasDragging = _isDragging;
        var dropTarget = _lastHoverBorder;

        // Reset states
        _isPotentialDrag = false;
        _isDragging = false;
        ResetHoverHighlight();
        _lastHoverBorder = null;
        _dragSource = null;

        // Perform drop only if actual dragging took place
        if (!wasDragging || _vm == null || dropTarget == null) return;

        // Indices come from Buttons, the collection the items control shows, and the dragged item
        // is moved to the index of the item it was dropped on. A target equal to the source, or an
        // item missing from Buttons, makes no change.
        if (dropTarget.DataContext is not MainViewModel.InputDef targetItem) return;

        var oldIndex = Buttons.IndexOf(_dragItem);
        var newIndex = Buttons.IndexOf(targetItem);

        if (oldIndex < 0 || newIndex < 0 || oldIndex == newIndex)
            return;

        Buttons.Move(oldIndex, newIndex);
        // The dragged item becomes the selection. The repaint is posted so it runs after this
        // handler returns.
        _selected = _dragItem;
        _hasSelection = true;
        Dispatcher.UIThread.Post(UpdateSelectionVisuals);
    }

    /// <summary>
    /// Hit-tests by hand. Each realized item's border is translated into ButtonsItemsControl
    /// coordinates and its bounds are checked. The first border containing the point wins; items
    /// without a realized border are skipped.
    /// </summary>
    private Border? FindItemBorderAtPosition(Point posInItemsControl)
    {
        foreach (var item in ButtonsItemsControl.Items)
        {
            if (item == null) continue;

            var container = ButtonsItemsControl.ContainerFromItem(item) as ContentPresenter;
            var border = container?.Child as Border;
            if (border == null) continue;

            var borderPos = border.TranslatePoint(new Point(0, 0), ButtonsItemsControl);
            if (borderPos == null) continue;

            var bounds = new Rect(borderPos.Value, border.Bounds.Size);
            if (bounds.Contains(posInItemsControl))
                return border;
        }
        return null;
    }

    private void ResetHoverHighlight()
    {
        // Returns a hovered border to its resting color: blue for the selected item, transparent
        // otherwise. This matches UpdateSelectionVisuals, so un-hovering never loses the selection
        // mark.
        if (_lastHoverBorder == null) return;

        bool isSelected = _hasSelection &&
                          _lastHoverBorder.DataContext is MainViewModel.InputDef item &&
                          item.Equals(_selected);

        _lastHoverBorder.BorderBrush = isSelected ? Brushes.DodgerBlue : Brushes.Transparent;
    }

    private void MoveLeft(object? sender, RoutedEventArgs e)
    {
        if (!_hasSelection || _vm == null) return;
        int idx = Buttons.IndexOf(_selected!);
        // idx <= 0 covers both the first position and a selected item no longer in Buttons (-1).
        if (idx <= 0) return;

        Buttons.Move(idx, idx - 1);
        Dispatcher.UIThread.Post(UpdateSelectionVisuals);
    }

    private void MoveRight(object? sender, RoutedEventArgs e)
    {
        if (!_hasSelection || _vm == null) return;
        int idx = Buttons.IndexOf(_selected!);
        // Example: with 5 buttons, index 4 is the last and cannot move right; -1 means the
        // selection is no longer in the list.
        if (idx < 0 || idx >= Buttons.Count - 1) return;

        Buttons.Move(idx, idx + 1);
        Dispatcher.UIThread.Post(UpdateSelectionVisuals);
    }

    private void UpdateSelectionVisuals()
    {
        // Nothing to highlight without a container generator.
        if (ButtonsItemsControl.ItemContainerGenerator == null) return;

        // Repaints every realized item with thickness 1, a blue border only on the selected one,
        // and a fixed dark background. This also clears any leftover orange hover border.
        foreach (var item in ButtonsItemsControl.Items)
        {
            if (item == null) continue;

            var container = ButtonsItemsControl.ContainerFromItem(item) as ContentPresenter;
            var border = container?.Child as Border;
            if (border == null) continue;

            bool isSelected = _hasSelection && Equals(item, _selected);

            border.BorderThickness = new Thickness(1);
            border.BorderBrush = isSelected ? Brushes.DodgerBlue : Brushes.Transparent;
            border.Background = new SolidColorBrush(Color.Parse("#333333"));
        }
    }

    private void ResetOrder(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        // Selection is cleared before the reset, so no item stays highlighted after the order is
        // rebuilt.
        _hasSelection = false;
        _vm.ResetDeviceButtonOrder();
        Dispatcher.UIThread.Post(UpdateSelectionVisuals);
    }

    private void OnBitrateKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Enter commits the bitrate and is marked handled so the key goes no further; losing focus
        // commits through OnBitrateCommit.
        if (e.Key == Avalonia.Input.Key.Return)
        {
            CommitBitrateFromUi();
            e.Handled = true;
        }
    }

    private void OnBitrateCommit(object? sender, FocusChangedEventArgs e)
    {
        CommitBitrateFromUi();
    }

    private void CommitBitrateFromUi()
    {
        // Guards against a commit arriving before a view model or its settings exist.
        if (_vm?.Settings == null)
            return;
        _vm.Settings.CommitBitrate();
    }

    private void OnRefreshIsoStatesClick(object? sender, RoutedEventArgs e)
    {
        // The request is sent only while connected, for the ISO channel ids the settings report.
        if (_vm == null || !_vm.IsConnected) return;
        _vm.RequestIsoChannelStates(_vm.Settings.GetIsoChannelIds());
    }

    // --- Record File Name Commit ---
    private void RecordFileNameCommit(object? sender, Avalonia.Input.FocusChangedEventArgs e)
    {
        // These record and stream handlers read DataContext rather than _vm, so they act on
        // whichever view model is bound at that moment.
        if (DataContext is MainViewModel vm)
            vm.Settings.CommitRecordFileName();
    }

    private void RecordFileNameCommitKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Return && DataContext is MainViewModel vm)
            vm.Settings.CommitRecordFileName();
    }

    private void RecordFormat_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.Settings.CommitRecordFormat();
    }

    private void OnStreamBitrateCommit(object? sender, FocusChangedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.Settings.CommitStreamBitrate();
    }

    private void OnStreamBitrateKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return && DataContext is MainViewModel vm)
            vm.Settings.CommitStreamBitrate();
    }

    /// <summary>
    /// Each wheel notch changes the value by 0.5, or by 2.0 with Ctrl held, and the result is
    /// clamped to 1–50. Example: 49.5 plus a Ctrl notch up gives 51.5, which is clamped to 50. The
    /// value is set at once, but the commit waits 500 ms and only the last notch of a burst
    /// commits, on the UI thread.
    /// </summary>
    private CancellationTokenSource? CreateWheelCommitHandler(
        ref CancellationTokenSource? cts,
        Func<double> getter,
        Action<double> setter,
        Action commit,
        PointerWheelEventArgs e)
    {
        double current = getter();
        bool increase = e.Delta.Y > 0;
        double step = (e.KeyModifiers.HasFlag(KeyModifiers.Control) ? 2.0 : 0.5);
        current += increase ? step : -step;
        current = Math.Clamp(current, 1.0, 50.0);
        setter(current);

        // Cancelling the previous source makes its pending Task.Delay throw TaskCanceledException,
        // which is caught and ignored, so that commit never runs. The new source is written back
        // through the ref parameter into the caller's field.
        cts?.Cancel();
        cts = new CancellationTokenSource();
        CancellationToken token = cts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(500, token);
                // Covers a cancel that lands after the delay finishes but before the post.
                if (!token.IsCancellationRequested)
                    Dispatcher.UIThread.Post(commit);
            }
            catch (TaskCanceledException) { }
        });
        // Marks the wheel event handled so the scroll does not also travel up the visual tree.
        e.Handled = true;
        return cts;
    }

    private void OnRecordBitrateWheel(object? sender, PointerWheelEventArgs e)
    {
        if (_vm == null) return;
        // Record and stream bitrates keep separate source fields, so scrolling one never cancels
        // the other's pending commit.
        CreateWheelCommitHandler(ref _bitrateWheelCommitCts,
            () => _vm.Settings.Bitrate,
            v => _vm.Settings.Bitrate = v,
            () => _vm.Settings.CommitBitrate(),
            e);
    }

    private void OnStreamBitrateWheel(object? sender, PointerWheelEventArgs e)
    {
        if (_vm == null) return;
        CreateWheelCommitHandler(ref _streamBitrateWheelCommitCts,
            () => _vm.Settings.StreamBitrate,
            v => _vm.Settings.StreamBitrate = v,
            () => _vm.Settings.CommitStreamBitrate(),
            e);
    }

    private void OnStreamServerCommit(object? sender, FocusChangedEventArgs e)
    {
        CommitStreamServer(sender);
    }

    private void CommitStreamServer(object? sender)
    {
        // The TextBox Tag holds the server's index as text. A missing, non-numeric or out-of-range
        // tag makes the edit do nothing.
        if (sender is not TextBox textBox) return;
        if (_vm == null) return;
        if (textBox.Tag is not string tag || !int.TryParse(tag, out var index)) return;
        if (index < 0 || index >= _vm.StreamServers.Count) return;

        // Null text becomes an empty string. The list is written only when the text differs, but
        // the device request is always sent, so Enter resends an unchanged value.
        var v = textBox.Text ?? "";
        if (_vm.StreamServers[index] != v) _vm.StreamServers[index] = v;
        _vm.RequestSetStreamServer(index, v);
    }

    private void OnStreamServerKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            CommitStreamServer(sender);
            e.Handled = true;
        }
    }

    private void OnStreamKeyCommit(object? sender, FocusChangedEventArgs e)
    {
        CommitStreamKey(sender);
    }

    private void CommitStreamKey(object? sender)
    {
        // Follows the same steps as CommitStreamServer for StreamKeys, with the same Tag index
        // rule and unconditional request.
        if (sender is not TextBox textBox) return;
        if (_vm == null) return;
        if (textBox.Tag is not string tag || !int.TryParse(tag, out var index)) return;
        if (index < 0 || index >= _vm.StreamKeys.Count) return;

        var v = textBox.Text ?? "";
        if (_vm.StreamKeys[index] != v) _vm.StreamKeys[index] = v;
        _vm.RequestSetStreamKey(index, v);
    }

    private void OnStreamKeyKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            CommitStreamKey(sender);
            e.Handled = true;
        }
    }

    // --- MIDI INIT & CONTROL ---
    private void InitMidiTab()
    {
        // Both device lists are rebuilt from scratch. The device whose upper-cased name contains
        // the matched text is preselected, or else the first entry, or nothing when the list is
        // empty. If several names match, the last one wins because the loop keeps overwriting the
        // index.
        var inputDevices = MidiService.GetInputDeviceNames();
        ComboBox_MidiIn.Items.Clear();
        int apc_index_in = -1;
        for (int i = 0; i < inputDevices.Count; ++i)
        {
            ComboBox_MidiIn.Items.Add(inputDevices[i]);
            if (inputDevices[i].ToUpperInvariant().Contains("APC MINI"))
                apc_index_in = i;
        }
        if (apc_index_in != -1)
            ComboBox_MidiIn.SelectedIndex = apc_index_in;
        else if (ComboBox_MidiIn.ItemCount > 0)
            ComboBox_MidiIn.SelectedIndex = 0;

        var outputDevices = MidiService.GetOutputDeviceNames();
        ComboBox_MidiOut.Items.Clear();
        int apc_index_out = -1;
        for (int i = 0; i < outputDevices.Count; ++i)
        {
            ComboBox_MidiOut.Items.Add(outputDevices[i]);
            if (outputDevices[i].ToUpperInvariant().Contains("APC MINI"))
                apc_index_out = i;
        }
        if (apc_index_out != -1)
            ComboBox_MidiOut.SelectedIndex = apc_index_out;
        else if (ComboBox_MidiOut.ItemCount > 0)
            ComboBox_MidiOut.SelectedIndex = 0;

        // MidiService is static, so these handlers are removed on Closed to stop it calling into
        // this window afterwards.
        MidiService.LogMessage += OnMidiLogMessage;
        MidiService.ConnectionChanged += OnMidiConnectionChanged;
        Closed += (_, _) =>
        {
            MidiService.LogMessage -= OnMidiLogMessage;
            MidiService.ConnectionChanged -= OnMidiConnectionChanged;
        };

        if (MidiService.IsInputConnected || MidiService.IsOutputConnected)
            AppendMidiLog("APC mini automatically connected");
        else
            AppendMidiLog("Select the devices and click Connect.");

        // The toggle is set before its handler is attached, so this initial value is not written
        // back to the store.
        Toggle_BuiltInApc.IsChecked = MidiMappingStore.BuiltInApcControlEnabled;
        Toggle_BuiltInApc.PropertyChanged += (_, e) =>
        {
            // Set while RefreshMidiConnectionUi syncs the toggle, so programmatic changes do not
            // persist and log again.
            if (_suppressBuiltInApcToggleEvent) return;
            if (e.Property == CustomToggle.IsCheckedProperty
                && e.NewValue is bool on)
                OnBuiltInApcToggleChanged(on);
        };

        RefreshMidiConnectionUi();
    }

    /// <summary>
    /// Called from MIDI receive/send threads. Updates UI on the Avalonia thread.
    /// </summary>
    private void OnMidiConnectionChanged()
    {
        // Runs at once when already on the UI thread, and is posted otherwise.
        if (Dispatcher.UIThread.CheckAccess())
            RefreshMidiConnectionUi();
        else
            Dispatcher.UIThread.Post(RefreshMidiConnectionUi);
    }

    private void RefreshMidiConnectionUi()
    {
        bool inConnected = MidiService.IsInputConnected;
        bool outConnected = MidiService.IsOutputConnected;

        if (Button_ConnectMidiIn != null)
        {
            // A connected side disables its Connect button and combo box, so the device cannot be
            // changed without disconnecting first.
            Button_ConnectMidiIn.IsEnabled = !inConnected;
            Button_ConnectMidiIn.Content = inConnected ? "Connected" : "Connect";
        }
        if (ComboBox_MidiIn != null)
            ComboBox_MidiIn.IsEnabled = !inConnected;

        if (Button_ConnectMidiOut != null)
        {
            Button_ConnectMidiOut.IsEnabled = !outConnected;
            Button_ConnectMidiOut.Content = outConnected ? "Connected" : "Connect";
        }
        if (ComboBox_MidiOut != null)
            ComboBox_MidiOut.IsEnabled = !outConnected;

        if (Button_Disconnect != null)
            Button_Disconnect.IsEnabled = inConnected || outConnected;

        // Built-in APC-mini control panel: surfaced only when an APC mini is what
        // this tab is connected to.
        bool apcConnected = inConnected || outConnected;
        // The APC panels need some connection, and only the connected input's name is checked by
        // IsApcMini.
        bool isApcInput = MidiService.IsApcMini(MidiService.ConnectedInputName);
        bool showApcControls = apcConnected && isApcInput;

        // Reflect the persisted flag without firing PropertyChanged back into
        // OnBuiltInApcToggleChanged.
        if (Toggle_BuiltInApc != null && Toggle_BuiltInApc.IsChecked != MidiMappingStore.BuiltInApcControlEnabled)
        {
            // The finally block clears the flag even if setting IsChecked throws, so later user
            // toggles are still handled.
            _suppressBuiltInApcToggleEvent = true;
            try { Toggle_BuiltInApc.IsChecked = MidiMappingStore.BuiltInApcControlEnabled; }
            finally { _suppressBuiltInApcToggleEvent = false; }
        }

        // The fader-mapping list only makes sense when built-in control is on.
        bool showBuiltInApcControls = showApcControls && MidiMappingStore.BuiltInApcControlEnabled;
        // Example: with a matching device connected and built-in control off, BuiltInApcPanel
        // shows but FaderMappingPanel is hidden. With built-in control on, both show.
        if (BuiltInApcPanel != null)
            BuiltInApcPanel.IsVisible = showApcControls;
        if (FaderMappingPanel != null)
            FaderMappingPanel.IsVisible = showBuiltInApcControls;
    }

    /// <summary>
    /// Persist the flag and refresh the panels right away.
    /// </summary>
    private void OnBuiltInApcToggleChanged(bool enabled)
    {
        // The flag is stored first so the refresh below reads the new value; the settings callback
        // then saves it.
        MidiMappingStore.SetBuiltInApcControlEnabled(enabled);

        // Refresh right away so the show-built-in-controls panels
        // appear/disappear without waiting for a reconnect.
        RefreshMidiConnectionUi();

        _saveSettingsCallback?.Invoke();
        AppendMidiLog(enabled
            ? "Built-in APC mini control enabled."
            : "Built-in APC mini control disabled - every button and fader is now mappable.");
    }

    private void OnMidiLogMessage(string message)
    {
        AppendMidiLog(message);
    }

    private void AppendMidiLog(string message)
    {
        // Callable from any thread: off the UI thread the append is posted, and nothing is logged
        // if the text box does not exist.
        if (TextBox_MidiData == null) return;
        if (Dispatcher.UIThread.CheckAccess())
            AppendMidiLogCore();
        else
            Dispatcher.UIThread.Post(AppendMidiLogCore);

        void AppendMidiLogCore()
        {
            // The log only grows. Each message after the first is joined with Environment.NewLine.
            string currentText = TextBox_MidiData.Text;
            if (string.IsNullOrEmpty(currentText))
            {
                TextBox_MidiData.Text = message;
            }
            else
            {
                TextBox_MidiData.Text = currentText + Environment.NewLine + message;
            }
        }
    }

    private void Button_ConnectMidiIn_Click(object? sender, RoutedEventArgs e)
    {
        // Only a non-blank string selection is passed on; otherwise a prompt is logged and no
        // connection is attempted.
        if (ComboBox_MidiIn.SelectedItem is not string selected || string.IsNullOrWhiteSpace(selected))
        {
            AppendMidiLog("Please select an input MIDI device!");
            return;
        }
        MidiService.ConnectInput(selected);
    }

    private void Button_ConnectMidiOut_Click(object? sender, RoutedEventArgs e)
    {
        if (ComboBox_MidiOut.SelectedItem is not string selected || string.IsNullOrWhiteSpace(selected))
        {
            AppendMidiLog("Please select an output MIDI device!");
            return;
        }
        MidiService.ConnectOutput(selected);
    }

    private void Button_Disconnect_Click(object? sender, RoutedEventArgs e)
    {
        // Both directions are closed in one call, matching the single Disconnect button.
        MidiService.DisconnectAll();
    }

    private void Button_MidiMapping_Click(object? sender, RoutedEventArgs e)
    {
        // Keeps a single mapping window: a second click restores and focuses the existing one. The
        // Closed handler clears the field so the next click creates a new window. Topmost is
        // copied from this window.
        if (_midiMappingWindow != null)
        {
            if (_midiMappingWindow.WindowState == WindowState.Minimized)
                _midiMappingWindow.WindowState = WindowState.Normal;
            _midiMappingWindow.Activate();
            return;
        }

        _midiMappingWindow = new MidiMappingWindow(_saveSettingsCallback)
        {
            Topmost = Topmost
        };
        _midiMappingWindow.Closed += (_, _) => _midiMappingWindow = null;
        _midiMappingWindow.Show();
    }

    // --- REMOTE VUTitler / Control tab ---
    private void InitRemoteTab()
    {
        // Controls are filled from the services before the toggle handlers are attached, so these
        // initial values do not fire them.
        var titler = TitlerConnection.Service;

        Toggle_Titler.IsChecked = titler.Enabled;
        TitlerAddressBox.Text = titler.Address;
        TitlerKeyBox.Text = titler.ControlKey;

        Toggle_Control.IsChecked = RemoteControl.ControlEnabled;
        ControlKeyBox.Text = RemoteControl.ControlKey;

        RefreshTitlerStatus();
        RefreshControlExample();

        Toggle_Titler.PropertyChanged += OnTitlerToggle;
        Toggle_Control.PropertyChanged += OnControlToggle;
        titler.ConnectionChanged += OnTitlerConnectionChanged;
        // The Closed handler is a named method, so it can detach the toggle and connection
        // handlers attached here.
        Closed += OnCloseRemoteHandlers;
    }

    private void RefreshTitlerStatus()
    {
        var titler = TitlerConnection.Service;
        // Three states: switched off, connected, or not reachable. Only the connected state is
        // shown green.
        TitlerStatusText.Text = !titler.Enabled ? "Switched off"
            : titler.IsConnected ? "Connected (" + titler.Address + ")"
            : "Not reachable at " + titler.Address;
        TitlerStatusText.Foreground = titler.Enabled && titler.IsConnected
            ? Brushes.LightGreen
            : new SolidColorBrush(Color.Parse("#A0A8B5"));
    }

    private void OnTitlerAddressChanged(object? sender, TextChangedEventArgs e)
    {
        // The field holds just host:port; a pasted full URL is cleaned down to that.
        // A trailing ":/" is left alone while a scheme is still being typed.
        var text = TitlerAddressBox.Text ?? "";
        // Only text containing '/' is rewritten, and text ending in ":/" is skipped. Example:
        // typing a scheme like "http:/" is left alone until more is typed. After rewriting, the
        // caret moves to the end.
        if (!text.Contains('/') || text.EndsWith(":/", StringComparison.Ordinal))
            return;

        var cleaned = VUTitlerService.CleanAddress(text);
        TitlerAddressBox.Text = cleaned;
        TitlerAddressBox.CaretIndex = cleaned.Length;
    }

    private void OnTitlerSettingCommit(object? sender, RoutedEventArgs e)
    {
        var titler = TitlerConnection.Service;
        // Example: a bare host such as "studio-pc" has no colon and becomes "studio-pc:5005". The
        // box shows the normalized text only when that text is non-empty.
        var cleaned = VUTitlerService.CleanAddress(TitlerAddressBox.Text);           // accepts a pasted URL too
        var key = TitlerKeyBox.Text ?? "";

        if (cleaned.Length > 0 && !cleaned.Contains(':'))
            cleaned += ":5005";                                                       // default port when left bare
        if (cleaned.Length > 0 && cleaned != TitlerAddressBox.Text)
            TitlerAddressBox.Text = cleaned;

        // An empty address, or an address and key that both match the service, returns with no
        // save and no connection check.
        if (cleaned.Length == 0 || (cleaned == titler.Address && key == titler.ControlKey))
            return;

        titler.Address = cleaned;
        titler.ControlKey = key;
        _saveSettingsCallback?.Invoke();
        _ = CheckTitlerAsync();
    }

    private void OnTitlerTestClick(object? sender, RoutedEventArgs e)
    {
        // Committing first makes the test use the typed values. A check then runs even when
        // nothing changed.
        OnTitlerSettingCommit(sender, e);
        _ = CheckTitlerAsync();
    }

    private async System.Threading.Tasks.Task CheckTitlerAsync()
    {
        // The placeholder shows while the check runs. The await resumes on the UI thread, where
        // the final status is written.
        TitlerStatusText.Text = "Checking…";
        await TitlerConnection.Service.CheckConnectionAsync();
        RefreshTitlerStatus();
    }

    private void OnControlKeyCommit(object? sender, RoutedEventArgs e)
    {
        // An empty key is accepted and stored. Refreshing the example then drops the key parameter
        // from the URL.
        var key = ControlKeyBox.Text ?? "";
        if (key == RemoteControl.ControlKey)
            return;

        RemoteControl.ControlKey = key;
        _saveSettingsCallback?.Invoke();
        RefreshControlExample();
    }

    private void RefreshControlExample()
    {
        if (!RemoteControl.ControlEnabled)
        {
            ControlExampleText.Text = "Switch External control on to accept commands.";
            return;
        }

        // Builds the example from the web panel URL, or a fixed local URL when there is no view
        // model, plus a sample command. The key is URL-escaped and appended only when one is set.
        var url = (_vm?.WebPanelUrl ?? "http://localhost:5050") + "/control?cmd=pgm%201";
        if (!string.IsNullOrEmpty(RemoteControl.ControlKey))
            url += "&key=" + Uri.EscapeDataString(RemoteControl.ControlKey);
        ControlExampleText.Text = url;
    }

    // The try-commands reference window.
    private void OnCommandsClick(object? sender, RoutedEventArgs e)
    {
        // Keeps a single commands window. Unlike the other child windows, a minimized one is
        // activated but not restored.
        if (_commandsWindow != null) { _commandsWindow.Activate(); return; }
        _commandsWindow = new ScriptEditorWindow("", "Try commands", consoleMode: true, _vm) { Topmost = Topmost };
        _commandsWindow.Closed += (_, _) => _commandsWindow = null;
        _commandsWindow.Show();
    }

    private void Button_ButtonActions_Click(object? sender, RoutedEventArgs e)
    {
        // Keeps a single button-actions window, restoring and focusing an existing one; Closed
        // clears the field so the next click creates a new window.
        if (_buttonActionsWindow != null)
        {
            if (_buttonActionsWindow.WindowState == WindowState.Minimized)
                _buttonActionsWindow.WindowState = WindowState.Normal;
            _buttonActionsWindow.Activate();
            return;
        }

        _buttonActionsWindow = new ButtonActionsWindow(_vm)
        {
            Topmost = Topmost
        };
        _buttonActionsWindow.Closed += (_, _) => _buttonActionsWindow = null;
        _buttonActionsWindow.Show();
    }
}
