/*
 * The main window's constructor and the connection helpers the handlers call. The constructor
 * creates the switcher client, the view model with the program and preview commands, the message
 * dispatcher and the command bridge, then makes every Register and Initialize call the other parts
 * wait for, and wires the client, view-model and MIDI events to the handlers in the other pieces of
 * this class. ApplyOnConnect hands the resolved host to the connect handler; a lock file per
 * device address tells whether another copy of the program already drives the same device.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace PelbeVel;

public partial class MainWindow : Window
{
    /// <summary>
    /// Address of a plain-text file holding the latest version number (settings:
    /// General.UpdateCheckUrl). Empty means the update check is off.
    /// </summary>
    private string _updateCheckUrl = string.Empty;

    /// <summary>
    /// Held open without sharing while this copy drives the device named in its file name, so a
    /// second copy of the program cannot take the same lock.
    /// </summary>
    private FileStream? _instanceLock;
    private string? _instanceLockPath;

    public MainWindow()
    {
        client = new GoStreamClient();
        viewModel = new MainViewModel(CreatePgmCommand(), CreatePvwCommand());
        bejovoJSONUzenetek = new GoStreamBejovoUzenetek(viewModel);
        commandBridge = new GoStreamCommandBridge(client, viewModel);

        InitializeComponent();
        DataContext = viewModel;
        viewModel.SetMainWindow(this);

        // Incoming messages go to the dispatcher, outgoing JSON of the view model to the client.
        client.MessageReceived += bejovoJSONUzenetek.Handle;
        client.Disconnected += OnClientDisconnected;
        viewModel.OnSendJsonRequested += SendJsonToDeviceAsync;

        commandBridge.RegisterRecordCommands();
        commandBridge.RegisterLiveStreamCommands();
        commandBridge.RegisterLiveStreamToggleCommands();
        commandBridge.RegisterLiveStreamStatusCommands();
        commandBridge.RegisterRecordBitrateCommand();
        commandBridge.RegisterIsoChannelStateCommands();
        commandBridge.RegisterRecordFileNameCommand();
        commandBridge.RegisterRecordFormatCommand();
        commandBridge.RegisterOtherStorageDeviceCommand();
        commandBridge.RegisterStillCommand();
        commandBridge.RegisterISORecordStorageDeviceCommand();
        commandBridge.RegisterStreamBitrateCommand();
        commandBridge.RegisterStreamServerCommand();
        commandBridge.RegisterStreamKeyCommand();
        commandBridge.RegisterAudioMixerFaderCommand();
        commandBridge.RegisterAudioMixerHeadphoneCommand();
        commandBridge.RegisterSeparateStereoCommand();
        commandBridge.RegisterMonoToStereoCommand();
        commandBridge.RegisterGenericMappingCommand();
        RegisterMacroHandlers();

        ButtonActionGate.Initialize(viewModel);
        SajatGombsorrendQuery.Initialize(viewModel);
        PlayerStateStore.Initialize(viewModel);
        MultiSourceAnimationService.Initialize(commandBridge, viewModel);
        // The animation command replaces the local command receiver; the playout engine then
        // chains itself in front of it.
        MultiSourceAnimationService.RegisterMidiCommand();
        PlayoutEngine.Initialize(viewModel);
        MidiButtonFeedback.Initialize();

        viewModel.OnActivePgmChanged += OnActivePgmChanged;
        viewModel.OnActivePvwChanged += OnActivePvwChanged;
        viewModel.OnAudioMixerEnableResponse += OnAudioMixerEnableReceived;
        viewModel.PropertyChanged += OnAudioMeterSettingChanged;
        viewModel.PropertyChanged += OnMainStatePropertyChanged;
        viewModel.PropertyChanged += OnDeviceIdChanged;
        viewModel.ButtonOrderApplied += AdjustWindowWidthToInputs;
        viewModel.AvailableFaderSourcesUpdated += TryAutoLoadFaderMappings;
        foreach (var mapping in viewModel.FaderMappings)
            mapping.PropertyChanged += (_, _) => RefreshFaderEnableLedsIfConnected();

        MidiService.ConnectionChanged += OnMidiConnectionChanged;
        MidiService.OutputConnected += RefreshControllerLeds;
        MidiService.MainButtonRequested += HandleMainMidiButton;
        MidiService.AudioMixerFaderRequested += OnFaderMoved;
        MidiService.FaderToggleRequested += faderNumber => _ = TriggerAudioMixerEnableToggleAsync(faderNumber);
        if (!OperatingSystem.IsLinux())
            MidiService.StartDeviceWatcher();

        // The bottom bar reads the device capabilities, so they start from the unknown device.
        DeviceCapabilities.Reset();
        InitializeBottomBar();
        UpdateConnectButtonDisplay();
    }

    /// <summary>
    /// Opens the connection to the host just written to the address box. OnConnectToggled does
    /// the connect on port 19010, the state queries and, on failure, the message and the reset of
    /// the address controls.
    /// </summary>
    private Task ApplyOnConnect(string host)
    {
        OnConnectToggled(ConnectToggle, new RoutedEventArgs());
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shows the toggle as Disconnect on red while the client is connected, and as Connect with
    /// the address controls usable otherwise.
    /// </summary>
    private void UpdateConnectButtonDisplay()
    {
        bool connected = client.IsConnected;
        ConnectToggle.IsChecked = connected;
        ConnectToggle.Content = connected ? "Disconnect" : "Connect";
        if (connected)
            ConnectToggle.Background = Brushes.Red;
        else
            ConnectToggle.ClearValue(TemplatedControl.BackgroundProperty);
        IpTextBox.IsEnabled = !connected;
        AutoIpButton.IsEnabled = !connected;
    }

    /// <summary>
    /// Takes the lock file of the typed device address. Returns true when another copy of the
    /// program holds it, that is, already drives the same device.
    /// </summary>
    private Task<bool> IsAnotherInstanceRunningForCurrentHardwareAsync(string? host)
    {
        string key = (host ?? string.Empty).Trim();
        foreach (char c in Path.GetInvalidFileNameChars())
            key = key.Replace(c, '_');
        string path = Path.Combine(Path.GetTempPath(), $"PelbeVel-{key}.lock");
        if (path == _instanceLockPath && _instanceLock != null)
            return Task.FromResult(false);

        try
        {
            var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            _instanceLock?.Dispose();
            _instanceLock = stream;
            _instanceLockPath = path;
            return Task.FromResult(false);
        }
        catch (IOException)
        {
            return Task.FromResult(true);
        }
        catch (UnauthorizedAccessException)
        {
            return Task.FromResult(false);
        }
    }

    private Task ShowDuplicateStreamSwitchingAsync() =>
        ConfirmWindow.ShowMessageAsync(this, "Already connected",
            "Another copy of the controller is already connected to this device.\n\n" +
            "Switching the same device from two places at once would send every press twice. " +
            "Close the other copy first.");

    /// <summary>
    /// Reads the latest version number from the address in the settings. Returns null when no
    /// address is set or the read fails in any way; the caller keeps that silent.
    /// </summary>
    private async Task<Version?> GetLatestVersionAsync()
    {
        if (string.IsNullOrWhiteSpace(_updateCheckUrl))
            return null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            string text = (await http.GetStringAsync(_updateCheckUrl)).Trim();
            return Version.TryParse(text, out var version) ? version : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
