/*
 * The main window's jobs against a TcpListener on 127.0.0.1 that answers like the switcher: Auto
 * Search finds it and asks its name, a closed port finds nothing, and a connection fills the PGM and
 * PVW rows from inputList and lights the button whose pgmIndex the device echoes. The message
 * dispatcher posts to the UI thread, so those checks wait on the dispatcher loop the test assembly
 * runs (ScriptTests.StartUiLoop).
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Avalonia.Threading;
using PelbeVel;
using Xunit;

namespace PelbeVel.Tests;

public class MainWindowTests
{
    /// <summary>
    /// A switcher on a free loopback port: answers inputList, shortName and deviceName gets and
    /// echoes every set as a status message.
    /// </summary>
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
            string value = msg.TryGetProperty("value", out var v) ? v.GetRawText() : "[]";
            if (msg.GetProperty("type").GetString() == "set")
                yield return $"{{\"id\":\"{id}\",\"type\":\"status\",\"value\":{value}}}";
            else if (id == "inputList")
                yield return "{\"id\":\"inputList\",\"type\":\"status\",\"value\":[0,1,2]}";
            else if (id == "shortName")
                yield return $"{{\"id\":\"shortName\",\"type\":\"status\",\"value\":[{v[0]},\"CAM{v[0]}\"]}}";
            else if (id == "deviceName")
                yield return "{\"id\":\"deviceName\",\"type\":\"status\",\"value\":[\"Test switcher\"]}";
        }

        public void Dispose() => _listener.Stop();
    }

    /// <summary>Runs the queued UI work until the condition holds or five seconds pass.</summary>
    private static async Task<bool> OnUiUntilAsync(Func<bool> condition)
    {
        for (int i = 0; i < 100; i++)
        {
            if (await Dispatcher.UIThread.InvokeAsync(condition).GetTask().WaitAsync(TimeSpan.FromSeconds(5)))
                return true;
            await Task.Delay(50);
        }
        return false;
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

    [Fact]
    public async Task ConnectFillsTheRowsFromInputListAndThePgmEchoLightsItsButton()
    {
        using var device = new FakeSwitcher();
        using var client = new GoStreamClient();
        var vm = await Dispatcher.UIThread.InvokeAsync(() => new MainViewModel(new RelayCommand(_ => { }), new RelayCommand(_ => { })));
        var dispatcher = new GoStreamBejovoUzenetek(vm);
        client.MessageReceived += dispatcher.Handle;
        vm.OnSendJsonRequested += client.SendJsonAsync;

        Assert.True(await client.ConnectAsync("127.0.0.1", device.Port));
        await Dispatcher.UIThread.InvokeAsync(() => vm.IsConnected = true);
        await client.SendJsonAsync("{\"id\":\"inputList\",\"type\":\"get\"}");

        Assert.True(await OnUiUntilAsync(() => vm.ProgramButtons.Select(b => b.Text).SequenceEqual(new[] { "CAM0", "CAM1", "CAM2" })));
        Assert.Equal(new[] { "CAM0", "CAM1", "CAM2" }, await Dispatcher.UIThread.InvokeAsync(() => vm.PreviewButtons.Select(b => b.Text).ToArray()));

        // The lit PGM button follows the device's echo of a pgmIndex set, not the press itself.
        await client.SendJsonAsync("{\"id\":\"pgmIndex\",\"type\":\"set\",\"value\":[2]}");
        Assert.True(await OnUiUntilAsync(() => vm.ProgramButtons[2].IsActive && !vm.ProgramButtons[0].IsActive));
    }
}
