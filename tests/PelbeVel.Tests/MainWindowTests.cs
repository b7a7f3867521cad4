/*
 * The main window's jobs. Auto Search finds a TcpListener on 127.0.0.1 that answers like the switcher
 * and asks its name, and a closed port finds nothing. The main window, made as the program makes it,
 * connects to the switcher stand-in on the port its connect handler uses: the PGM and PVW rows fill
 * from the device's inputs, and a PGM press lights its button when the device echoes it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelbeVel;
using Xunit;

namespace PelbeVel.Tests;

public class MainWindowTests
{
    /// <summary>A switcher on a free loopback port that answers deviceName gets.</summary>
    private sealed class FakeSwitcher : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public List<string> Received { get; } = new();
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public FakeSwitcher()
        {
            _listener.Start();
            _ = AcceptAsync();
        }

        private async Task AcceptAsync()
        {
            try
            {
                while (true) _ = ServeAsync(await _listener.AcceptTcpClientAsync());
            }
            catch (Exception) { }
        }

        private async Task ServeAsync(TcpClient tcp)
        {
            using var _ = tcp;
            var stream = tcp.GetStream();
            var head = new byte[5];
            try
            {
                while (true)
                {
                    for (int read = 0; read < 5;) { int n = await stream.ReadAsync(head.AsMemory(read)); if (n == 0) return; read += n; }
                    var rest = new byte[head[3] | head[4] << 8];
                    for (int read = 0; read < rest.Length;) { int n = await stream.ReadAsync(rest.AsMemory(read)); if (n == 0) return; read += n; }
                    string json = Encoding.UTF8.GetString(rest, 0, rest.Length - 2);
                    lock (Received) Received.Add(json);
                    foreach (var reply in Answer(JsonDocument.Parse(json).RootElement))
                        await stream.WriteAsync(GoStreamClientTests.Frame(reply));
                }
            }
            catch (Exception) { }
        }

        private static IEnumerable<string> Answer(JsonElement msg)
        {
            string id = msg.GetProperty("id").GetString()!;
            if (id == "deviceName")
                yield return "{\"id\":\"deviceName\",\"type\":\"status\",\"value\":[\"Test switcher\"]}";
        }

        public void Dispose() => _listener.Stop();
    }

    [Fact]
    public async Task AutoSearchFindsTheSwitcherOnLoopbackAndAClosedPortFindsNothing()
    {
        int port;
        try
        {
            using (var device = new FakeSwitcher())
            {
                port = device.Port;
                DeviceDiscovery.Port = port;
                var found = await DeviceDiscovery.DiscoverAsync(TimeSpan.FromSeconds(2), true);
                var only = Assert.Single(found);
                Assert.Equal("127.0.0.1", only.Address);
                Assert.Equal("Test switcher", only.DeviceName);
            }

            Assert.Empty(await DeviceDiscovery.DiscoverAsync(TimeSpan.FromSeconds(1), true));
            Assert.Null(await DeviceDiscovery.ResolveHostAsync("USB"));
        }
        finally
        {
            DeviceDiscovery.Port = DeviceDiscovery.ControlPort;
        }
    }

    /// <summary>
    /// The window is made by its own constructor and connected by its own connect handler, but not
    /// shown: opening it starts process-wide services once (the web host on port 5050, the record
    /// scheduler, the triggers) that other tests start for themselves.
    /// </summary>
    [Fact]
    public Task ConnectFillsTheRowsFromTheInputsAndAPgmPressLightsOnTheEcho() => UiThread.RunAsync(async () =>
    {
        _ = new SwitcherStandIn.Switcher(StandInDevice.SwitcherState(), Path.GetTempPath()).RunAsync("127.0.0.1", DeviceDiscovery.ControlPort);
        var window = new MainWindow();
        var vm = (MainViewModel)window.DataContext!;
        void ToggleConnect(bool on)
        {
            window.ConnectToggle.IsChecked = on;
            window.ConnectToggle.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        window.IpTextBox.Text = "127.0.0.1";
        ToggleConnect(true);
        string[] inputs = { "BLK", "SDI1", "SDI2", "SDI3", "SDI4", "HDMI1", "HDMI2", "BARS", "PLAYER" };
        Assert.True(await UiThread.Until(() => vm.ProgramButtons.Select(b => b.Text).SequenceEqual(inputs)
            && vm.PreviewButtons.Select(b => b.Text).SequenceEqual(inputs) && vm.ProgramButtons[1].IsActive),
            "the rows did not fill from the stand-in's inputs with SDI1 on PGM");

        // A press as the PGM row's button makes it: the button's command with the button.
        var sdi3 = vm.ProgramButtons[3];
        sdi3.Command.Execute(sdi3);
        Assert.True(await UiThread.Until(() => sdi3.IsActive && !vm.ProgramButtons[1].IsActive),
            "the pressed PGM button did not light");
        ToggleConnect(false);
    });
}
