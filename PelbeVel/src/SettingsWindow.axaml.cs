/*
 * Hosts the settings tabs and keeps one view-model per device feature (transitions, colour
 * generators, media players, storage, auto switching, device, NDI), all sending through the main
 * view-model's JSON sender. The constructor binds each view-model to its panel. It asks the first
 * four for their state at once, but the auto switching, device and NDI view-models only fetch when
 * their tab is shown. Every device message raised by the main view-model is fanned out to all
 * existing view-models. A tunnelling key handler commits text settings on Enter and wraps Tab
 * focus, and destructive or rebooting actions go through ConfirmWindow first.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using ValsaRo.Licensing;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Collections.ObjectModel;
using static PelbeVel.MainViewModel;
using System.Linq;
using Avalonia.Media.Imaging;

namespace PelbeVel;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// When _vm is null, as with the parameterless constructor, each read returns a new empty
    /// collection.
    /// </summary>
    public ObservableCollection<InputDef> Buttons =>
        _vm?.DeviceButtonOrder ?? new();
    private MainViewModel _vm;
    private Action _saveSettingsCallback;
    private Func<Dictionary<int, int>> _loadFaderMappingsCallback;
    private MidiMappingWindow _midiMappingWindow;
    private ButtonActionsWindow _buttonActionsWindow;
    private bool _suppressBuiltInApcToggleEvent;
    private InputDef _selected;
    private bool _hasSelection;

    private TransitionSettingsViewModel _transitions;
    private ColorGeneratorsViewModel _colors;
    private MediaPlayerSettingsViewModel _mediaPlayers;
    private StorageFormatViewModel _storage;
    private AutoSwitchingViewModel _autoSwitching;
    private DeviceSystemViewModel _device;
    private NdiViewModel _ndi;
    /// <summary>
    /// These flags make each lazy tab fetch its state at most once per view-model instance.
    /// CreateLazyTabViewModels resets them.
    /// </summary>
    private bool _autoSwitchingRequested;
    private bool _deviceRequested;


    // ── Drag & drop swap ──────────────────────────────────────────────────
    private Border? _dragSource;          // border being dragged
    private InputDef _dragItem;           // input item being dragged
    private Point _dragStartPoint;         // where drag began
    private bool _isPotentialDrag;         // waiting to see if drag starts
    private bool _isDragging;              // drag threshold exceeded
    private Border? _lastHoverBorder;      // last border hovered over

    private CancellationTokenSource? _bitrateWheelCommitCts;
    private CancellationTokenSource? _streamBitrateWheelCommitCts;
    private ScriptEditorWindow? _commandsWindow;
    private DispatcherTimer? _scheduleStatusTimer;

    bool _loadingSchedule = true;
    /// <summary>
    /// Only loads the XAML. No view-model, device subscription or key handler is wired, so the
    /// handlers below fall back on their null checks.
    /// </summary>
    public SettingsWindow()
    {
        InitializeComponent();
        AddBuiltTemplates();
    }
    /// <summary>
    /// Passes null callbacks, so the fader-mapping load in the main constructor is skipped.
    /// </summary>
    public SettingsWindow(MainViewModel vm) : this(vm, null, null)
    {
    }

    public SettingsWindow(MainViewModel vm, Action saveSettings, Func<Dictionary<int, int>> loadFaderMappings)
    {
        _loadingSchedule = true;
        InitializeComponent();
        AddBuiltTemplates();
        _vm = vm;
        _saveSettingsCallback = saveSettings;
        _loadFaderMappingsCallback = loadFaderMappings;
        DataContext = _vm;
        // Called again further down, after the storage view-model is bound to the record panels.
        ApplyDeviceSpecificRecordTab();
        InitRecordSchedule();
        _vm.PropertyChanged += OnVmPropertyChanged;
        DeviceCapabilities.Changed += OnDeviceCapabilitiesChanged;

        // On Linux the MIDI tab is hidden and InitMidiTab never runs.
        if (OperatingSystem.IsLinux())
        {
            if (MidiTab != null)
                MidiTab.IsVisible = false;
        }
        else
        {
            InitMidiTab();
        }

        if (_loadFaderMappingsCallback != null)
        {
            var faderMappings = _loadFaderMappingsCallback();
            _vm.ApplyFaderMappings(faderMappings);
        }
        // Update license status
        RefreshLicenseStatus();
        InitRemoteTab();

        // The feature view-models share one send function, so all their requests go out over the
        // main view-model's connection.
        _transitions = new TransitionSettingsViewModel(_vm.SendJsonAsyncFromVm);
        _colors = new ColorGeneratorsViewModel(_vm.SendJsonAsyncFromVm);
        _mediaPlayers = new MediaPlayerSettingsViewModel(_vm.SendJsonAsyncFromVm);
        TransitionsContent.DataContext = _transitions;
        ColorsContent.DataContext = _colors;
        MediaPlayerContent.DataContext = _mediaPlayers;
        _storage = new StorageFormatViewModel(_vm.SendJsonAsyncFromVm);
        StorageFormatPanel.DataContext = _storage;
        DiskSelectionCombo.DataContext = _storage;
        ApplyDeviceSpecificRecordTab();
        // Subscribes before the RequestAll calls so that replies to those requests reach
        // HandleMessage.
        _vm.DeviceMessageReceived += OnDeviceMessage;
        _transitions.RequestAll();
        _colors.RequestAll();
        _mediaPlayers.RequestAll();
        _storage.RequestAll();
        // The lazy view-models are created now, but they only request data if their tab is already
        // selected.
        CreateLazyTabViewModels();

        Closed += OnSettingsClosed_SaveFaderMappings;
        // Tunnel routing lets this handler see Enter and Tab before the focused control does.
        AddHandler(KeyDownEvent, OnSettingsPreviewKeyDown, RoutingStrategies.Tunnel);
    }

    // Enter commits the text setting that has focus. Tab wraps from the last
    // control of the selected tab back to the first, Shift+Tab the other way.
    // Tunnel routing: fires before the focused control sees the key.
    private void OnSettingsPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Walks up from the key's source to the nearest TextBox. It commits only if that box's
            // Tag holds a TextSetting.
            if (e.Source is Visual source &&
                source.GetSelfAndVisualAncestors().OfType<TextBox>().FirstOrDefault()?.Tag is TextSetting setting)
            {
                setting.Commit(false);
                e.Handled = true;
            }
            return; // bare Enter keeps native popup activation
        }
        // Only Tab is handled below, and only when the selected top-level tab's content is a
        // Visual.
        if (e.Key != Key.Tab || SettingsTabs.SelectedItem is not TabItem { Content: Visual current })
            return;
        if (FocusManager?.GetFocusedElement() is not Visual focused)
            return;

        // Candidates are collected in visual-tree order, which sets the wrap order. Hidden,
        // disabled and non-tab-stop controls are excluded.
        var stops = current.GetVisualDescendants().OfType<InputElement>()
            .Where(c => c.Focusable && c.IsTabStop && c.IsEffectivelyVisible && c.IsEffectivelyEnabled)
            .ToList();
        // Skip tab-stops that contain other tab-stops, so only the innermost
        // controls take part in the wrap-around.
        stops = stops.Where(c => !stops.Any(o =>
            !ReferenceEquals(o, c) && o.GetVisualAncestors().Contains(c))).ToList();
        // With fewer than two stops there is nothing to wrap, so default navigation applies.
        if (stops.Count < 2)
            return;

        bool back = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // Example: with stops A, B, C and focus on C, Tab focuses A. From A or B the event stays
        // unhandled and normal navigation moves on.
        if (!back && ReferenceEquals(focused, stops[stops.Count - 1]))
        {
            stops[0].Focus(NavigationMethod.Tab);
            e.Handled = true;
        }
        // Shift+Tab from the first control wraps around to the last.
        else if (back && ReferenceEquals(focused, stops[0]))
        {
            stops[stops.Count - 1].Focus(NavigationMethod.Tab);
            e.Handled = true;
        }
    }

    // Forward one device message to whichever view-models exist.
    private void OnDeviceMessage(GoStreamMessage msg)
    {
        // Null-conditional calls skip view-models that don't exist yet, such as messages arriving
        // before CreateLazyTabViewModels runs.
        _transitions?.HandleMessage(msg);
        _colors?.HandleMessage(msg);
        _mediaPlayers?.HandleMessage(msg);
        _storage?.HandleMessage(msg);
        _autoSwitching?.HandleMessage(msg);
        _device?.HandleMessage(msg);
        _ndi?.HandleMessage(msg);
    }

    // Creates the view-models for the Auto Switching, Device and NDI tabs and
    // binds their content panels.
    private void CreateLazyTabViewModels()
    {
        if (_vm == null)
            return;
        // Any earlier auto switching and device view-models are disposed before they are replaced.
        _autoSwitching?.Dispose();
        _device?.Dispose();
        _autoSwitching = new AutoSwitchingViewModel(_vm.SendJsonAsyncFromVm);
        _device = new DeviceSystemViewModel(_vm.SendJsonAsyncFromVm);
        // Input mode changes go through OnInputModeChangeRequested so the user can confirm first.
        _device.InputModeSetting.ChangeRequested += OnInputModeChangeRequested;
        _ndi = new NdiViewModel(_vm.SendJsonAsyncFromVm);
        AutoSwitchingContent.DataContext = _autoSwitching;
        DeviceContent.DataContext = _device;
        NdiContent.DataContext = _ndi;
        // Resetting the flags makes the new instances fetch again when their tab is shown.
        _autoSwitchingRequested = false;
        _deviceRequested = false;
        RequestSelectedLazyTab();
    }

    // Selection changes of nested TabControls bubble up here too; only the
    // top-level settings tabs are of interest.
    private void OnSettingsTabChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.Source, SettingsTabs))
            return;
        RequestSelectedLazyTab();
    }

    private void RequestSelectedLazyTab()
    {
        // Only one tab can be selected, so the method returns after the first match. Auto
        // switching and device fetch once, guarded by their flags.
        if (ReferenceEquals(SettingsTabs.SelectedItem, AutoSwitchingTab) &&
            !_autoSwitchingRequested && _autoSwitching != null)
        {
            _autoSwitchingRequested = true;
            _autoSwitching.RequestAll();
            return;
        }
        if (ReferenceEquals(SettingsTabs.SelectedItem, DeviceTab) &&
            !_deviceRequested && _device != null)
        {
            _deviceRequested = true;
            _device.RequestAll();
            return;
        }
        // The NDI tab is re-requested every time it is selected.
        if (ReferenceEquals(SettingsTabs.SelectedItem, NdiTab))
            _ndi?.RequestAll();
    }

    // Switching the input mode reboots the device, so confirm before sending.
    private async void OnInputModeChangeRequested()
    {
        var setting = _device?.InputModeSetting;
        if (setting == null)
            return;
        // The dialog is awaited, so the setting stays pending until the user answers.
        bool confirmed = await ConfirmWindow.ShowAsync(
            this,
            "Input Mode",
            "Changing the input mode restarts the device. Continue?",
            "OK");
        // The answer is passed on in both cases, including false when the dialog is declined.
        setting.Confirm(confirmed);
    }

    private void OnSyncTimeClick(object sender, RoutedEventArgs e)
    {
        _device?.SyncTime();
    }

    // ── NDI tab handlers ─────────────────────────────────────────────

    private void OnNdiSearchClick(object sender, RoutedEventArgs e)
    {
        _ndi?.Search();
    }

    private void OnNdiConnectClick(object sender, RoutedEventArgs e)
    {
        // The Connect button's DataContext is the NDI input slot row it belongs to.
        if (sender is Control { DataContext: NdiInputSlot slot })
            _ndi?.Connect(slot);
    }

    // Double-clicking a source is the same as selecting it and pressing Connect.
    private void OnNdiSourceDoubleTapped(object sender, TappedEventArgs e)
    {
        // Ignored until the slot has a selected source.
        if (sender is Control { DataContext: NdiInputSlot slot } && slot.Selected != null)
            _ndi?.Connect(slot);
    }

    private async void OnFormatStorageClick(object sender, RoutedEventArgs e)
    {
        // With no disk name set, no dialog is shown at all.
        string? disk = _storage?.FormatDiskName;
        if (disk == null)
            return;
        // Two separate confirmations are needed, and refusing either one stops the format.
        bool first = await ConfirmWindow.ShowAsync(
            this,
            "Format",
            "Format \"" + disk + "\"? All data on it will be erased.",
            "Format");
        if (!first)
            return;
        bool second = await ConfirmWindow.ShowAsync(
            this,
            "Format",
            "Are you absolutely sure? Every file on \"" + disk + "\" will be lost permanently.",
            "Format now");
        if (!second)
            return;
        // _storage cannot be null here, because the disk name came from it.
        _storage.FormatSelectedDisk();
    }

    private void OnTextSettingLostFocus(object sender, FocusChangedEventArgs e)
    {
        // Losing focus commits the text, just as Enter does.
        TextSetting.CommitFrom(sender);
    }

    private void OnTextSettingKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            TextSetting.CommitFrom(sender);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Searches every visible TabItem in the logical tree, nested ones included, and compares
    /// string headers case-insensitively. The first match in traversal order is selected. If
    /// nothing matches, the selection stays unchanged.
    /// </summary>
    public void SelectTab(string header)
    {
        foreach (var item in this.GetLogicalDescendants().OfType<TabItem>())
        {
            if (item.IsVisible && string.Equals(item.Header as string, header, StringComparison.OrdinalIgnoreCase))
            {
                item.IsSelected = true;
                break;
            }
        }
    }

    private void OnGeneratorColorPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_colors == null || sender is not Control c ||
            !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        // A Tag of "2" edits Color2; any other Tag, or none, edits Color1.
        KeyBorderColor target = (c.Tag as string) == "2"
            ? _colors.Color2 : _colors.Color1;
        // Marked handled so the press does not also reach parent controls. The picker opens with
        // the current colour and writes the choice back through SetFromColor.
        e.Handled = true;
        ColorPickerDialog.Show(this, target.Color, target.SetFromColor);
    }
}
