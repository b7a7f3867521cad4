/*
 * Backs the device/system menu. Device name, panel brightness and fan speed are handed to a
 * ProtocolBinder, which requests them and applies the replies. Read-only identity and network
 * values are requested in RequestAll and decoded in HandleMessage. Every incoming message goes to
 * the binder first and then through the local switch, so bound ids and local ids are handled
 * independently. Network ids are cached in _network and re-rendered together. The active
 * addressing mode (DHCP or static) chooses which cached set of addresses is shown. SyncTime pushes
 * the PC clock and time zone to the device.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Globalization;
using System.Threading.Tasks;

namespace PelbeVel;

/// <summary>The device/system menu: naming, panel brightness, fan, network info and time sync.
/// A small binder set bound to the device protocol (names, brightness, fan).</summary>
public sealed class DeviceSystemViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly Func<string, Task> _send;
    private readonly ProtocolBinder _binder;
    /// <summary>
    /// Holds the latest text for every network id received, so each reply can re-render the whole
    /// group whatever order replies arrive in.
    /// </summary>
    private readonly Dictionary<string, string> _network = new(StringComparer.Ordinal);
    public DeviceSystemViewModel(Func<string, Task> send)
    {
        _send = send;
        _binder = new ProtocolBinder(send);
        // Defaults to 0..15 unless the protocol reports a range
        int minBrightness = 0;
        int maxBrightness = 15;
        // A protocol-reported range overrides the 0..15 default for the brightness slider.
        if (GoStreamProtocol.TryGetIndexRange("panelBrightness", out int min, out int max))
        {
            minBrightness= min;
            maxBrightness = max;
        }
        PanelBrightness = new AudioParam("Panel Brightness", "", minBrightness, maxBrightness, 0, 1);
        FanSpeed = new KeyChoiceSelector(new System.Collections.ObjectModel.ObservableCollection<string>() { "Auto", "High", "Low" });
        // Fan control starts as supported when fanSpeed is offered and fanControlSupport is not.
        // If fanControlSupport is offered, support is decided only by its reply.
        _fanSupported = ProtocolBinder.IsAvailable("fanSpeed", optional:false) && !ProtocolBinder.IsAvailable("fanControlSupport", optional:false);
        _binder.Bind(DeviceName, "deviceName");
        _binder.Bind(PanelBrightness, "panelBrightness");
        _binder.Bind(FanSpeed, "fanSpeed");
        // Fixed display order of the network rows.
        NetworkInfo = new[] { Connection, Protocol, IpAddress, NetMask, Gateway, PrimaryDns, SecondaryDns };
        InputModeSetting = new InputModeSetting(send);
    }

    /// <summary>Input mode selection; HasInputMode reports whether the device offers it.</summary>
    public InputModeSetting InputModeSetting { get; }
    public KeyChoiceSelector InputMode => InputModeSetting.Choice;
    public bool HasInputMode => InputModeSetting.IsAvailable;
    public TextSetting DeviceName { get; } = new("Device Name", false);
    public InfoValue DeviceId { get; } = new("Device ID");
    public InfoValue Version { get; } = new("Version");
    public InfoValue BuildInfo { get; } = new("Build Info");
    public AudioParam PanelBrightness { get; }
    public KeyChoiceSelector FanSpeed { get; }
    private bool _fanSupported;
    public bool IsFanSupported { get => _fanSupported;
        private set { if (_fanSupported == value) return; _fanSupported = value; OnPropertyChanged(nameof(IsFanSupported)); }
    }
    public InfoValue Connection { get; } = new("Connection");
    public InfoValue Protocol { get; } = new("IP Mode");
    public InfoValue IpAddress { get; } = new("IP Address");
    public InfoValue NetMask { get; } = new("Netmask");
    public InfoValue Gateway { get; } = new("Gateway");
    public InfoValue PrimaryDns { get; } = new("Primary DNS");
    public InfoValue SecondaryDns { get; } = new("Secondary DNS");
    public IReadOnlyList<InfoValue> NetworkInfo { get; }
    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    /// <summary>Syncs the PC time and time zone to the device: pcTimeSecs = [seconds, IANA zone].</summary>
    public void SyncTime()
    {
        long seconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string zone = TimeZoneInfo.Local.Id;
        // A Windows zone id is replaced by its IANA form. If the conversion fails, for example
        // because the id is already IANA, it is sent unchanged.
        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(zone, out var iana)) zone = iana;
        // Invariant formatting keeps the seconds a plain JSON number whatever the UI culture.
        _send($"{{\"id\":\"pcTimeSecs\",\"type\":\"set\",\"value\":[{seconds.ToString(CultureInfo.InvariantCulture)},{ProtocolBinder.QuoteJson(zone)}]}}");
    }
    public void RequestAll()
    {
        // Each id is requested only if the protocol lists it. The binder's own ids are requested
        // separately through _binder.RequestAll.
        foreach (var id in new[] { "deviceId", "version", "buildInfo", "fanControlSupport" , "networkConnect", "networkProtocol", "dhcpIPAddress", "dhcpNetMask", "dhcpGateway", "dhcpPrimaryDNS", "dhcpSecondaryDNS", "staticIPAddress", "staticNetMask", "staticGateway", "staticPrimaryDNS", "staticSecondaryDNS" })
            if (ProtocolBinder.IsAvailable(id))
                _send(SettingsHelpers.Get(id));
        InputModeSetting.Request();
        _binder.RequestAll();
    }
    public void HandleMessage(GoStreamMessage msg)
    {
        _binder.HandleMessage(msg);
        var args = ProtocolBinder.Flatten(msg.Value);
        // String values are unquoted. Other kinds keep their JSON text, so a numeric 1 becomes "1"
        // and a boolean becomes "true". An empty reply becomes "".
        string text = args.Count > 0
            ? (args[0].ValueKind == JsonValueKind.String ? args[0].GetString() : args[0].GetRawText()) ?? ""
            : "";
        switch (msg.Id)
        {
            case "deviceId": DeviceId.Value = text; break;
            case "version": Version.Value = text; break;
            case "buildInfo": BuildInfo.Value = text; break;
            // Only the value 1 enables fan control. Anything else, including a missing value,
            // hides it.
            case "fanControlSupport": IsFanSupported = args.Count > 0 && SettingsHelpers.Int(args[0]) == 1; break;
            case "inputMode": InputModeSetting.HandleMessage(msg, args); break;
            default:
                // Any unmatched id starting with "dhcp" or "static" is cached as network data,
                // along with the two connection ids.
                if (IsNetworkId(msg.Id))
                {
                    _network[msg.Id] = text;
                    UpdateNetwork();
                }
                break;
        }
    }
    private static bool IsNetworkId(string id) => id is "networkConnect" or "networkProtocol" ||
                                                  id.StartsWith("dhcp", StringComparison.Ordinal) ||
                                                  id.StartsWith("static", StringComparison.Ordinal);
    private void UpdateNetwork()
    {
        string Read(string id) => _network.TryGetValue(id, out var value) ? value : "";
        // Connection and mode rows are only written once their ids have been received, so they
        // keep their prior value until then.
        if (_network.ContainsKey("networkConnect"))
        {
            var read = Read("networkConnect");
            Connection.Value = read == "1" || read == "true" ? "Connected" : "Disconnected"; 
        }
        // Until networkProtocol arrives this is false, so the static addresses are shown by
        // default.
        var dhcp = Read("networkProtocol") == "1";
        if (_network.ContainsKey("networkProtocol"))
        {
            Protocol.Value = dhcp ? "DHCP" : "Static IP"; 
        }
        // The prefix picks one of the two cached sets, so with DHCP active IpAddress shows
        // dhcpIPAddress. Addresses not yet received show as "".
        var prefix = dhcp ? "dhcp" : "static";
        IpAddress.Value = Read(prefix + "IPAddress");
        NetMask.Value = Read(prefix + "NetMask");
        Gateway.Value = Read(prefix + "Gateway");
        PrimaryDns.Value = Read(prefix + "PrimaryDNS");
        SecondaryDns.Value = Read(prefix + "SecondaryDNS");
    }
    public void Dispose() => _binder.Dispose();
}
