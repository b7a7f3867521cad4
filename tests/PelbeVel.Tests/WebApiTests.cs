/*
 * The web API and web panel as the main window starts them (WebApiHost.Start with the view model and
 * client), on a free port, against the switcher stand-in on 127.0.0.1: the program's client, a
 * MainViewModel with the main window's PGM command and the incoming message handler, plus an
 * observing client that sees what the switcher stores and pushes. The tests run on the shared headless
 * UI thread, where the routes post their button presses. WebApiHost is static, so every test stops it
 * again (the next Start builds a new host).
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using PelbeVel;
using PelbeVel.WebApi;
using Xunit;

namespace PelbeVel.Tests;

public class WebApiTests
{
    sealed class Rig : IAsyncDisposable
    {
        public GoStreamClient Client { get; } = new();
        public GoStreamClient Observer { get; } = new();
        /// <summary>What the switcher pushed to the observer: every set it stored.</summary>
        public ConcurrentQueue<GoStreamMessage> Reports { get; } = new();
        public MainViewModel Vm { get; private set; } = null!;
        public HttpClient Http { get; private set; } = null!;
        public int WebPort { get; private set; }

        public static async Task<Rig> StartAsync()
        {
            var rig = new Rig();
            var client = rig.Client;
            // The PGM press as the main window's CreatePgmCommand makes it: through the button-action gate.
            var pgm = new RelayCommand(async p =>
            {
                if (p is ProgramButtonViewModel b)
                    await ButtonActionGate.RunAsync(ButtonActionTrigger.Pgm, b.Value,
                        () => client.SendJsonAsync($"{{\"id\":\"pgmIndex\",\"type\":\"set\",\"value\":[{b.Value}]}}"));
            });
            rig.Vm = new MainViewModel(pgm, new RelayCommand(_ => { })) { IsConnected = true };
            client.MessageReceived += new GoStreamBejovoUzenetek(rig.Vm).Handle;
            rig.Vm.OnSendJsonRequested += client.SendJsonAsync;
            rig.Observer.MessageReceived += rig.Reports.Enqueue;
            int port = await StandInDevice.StartSwitcherAsync(StandInDevice.SwitcherState(), Path.GetTempPath(), client);
            Assert.True(await rig.Observer.ConnectAsync("127.0.0.1", port));
            ControllerCommands.Initialize(rig.Vm, client, () => Task.FromResult<string?>("127.0.0.1"));
            ButtonActionStore.Clear();
            await client.SendJsonAsync("{\"id\":\"inputList\",\"type\":\"get\"}");
            Assert.True(await UiThread.Until(() => rig.Vm.ProgramButtons.Any(b => b.Text == "SDI2"), 5));

            rig.WebPort = StandInDevice.FreePort();
            WebApiHost.Start(rig.Vm, client, rig.WebPort);
            rig.Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{rig.WebPort}/") };
            for (int i = 0; i < 100; i++)
            {
                try { (await rig.Http.GetAsync("api/inputs")).EnsureSuccessStatusCode(); break; }
                catch (HttpRequestException) { await Task.Delay(50); }
            }
            return rig;
        }

        /// <summary>Runs a test on the UI thread with a new rig, and stops the rig afterwards.</summary>
        public static Task RunAsync(Func<Rig, Task> test) =>
            UiThread.RunAsync(async () =>
            {
                await using var rig = await StartAsync();
                await test(rig);
            });

        public bool Reported(string id, int value) =>
            Reports.Any(m => m.Id == id && m.Value.ValueKind == JsonValueKind.Array && m.Value[0].GetInt32() == value);

        public async ValueTask DisposeAsync()
        {
            await WebApiHost.StopAsync();
            Http.Dispose();
            Observer.Dispose();
            Client.Dispose();
        }
    }

    [Fact]
    public Task InputsRouteListsTheDevicesInputs() => Rig.RunAsync(async rig =>
    {
        var inputs = JsonDocument.Parse(await rig.Http.GetStringAsync("api/inputs")).RootElement;

        var listed = inputs.EnumerateArray().Select(i => (i.GetProperty("label").GetString()!, i.GetProperty("value").GetInt32())).ToList();
        Assert.Contains(("SDI2", 2), listed);
        Assert.Equal(rig.Vm.DeviceButtonOrder.Select(d => (d.Label, d.Value)), listed);
    });

    [Fact]
    public Task PgmRoutePressesTheButtonAndSendsPgmIndex() => Rig.RunAsync(async rig =>
    {
        var response = await rig.Http.PostAsync("api/pgm/2", null);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.True(await UiThread.Until(() => rig.Reported("pgmIndex", 2), 5));
    });

    [Fact]
    public Task WsClientGetsAPgmMessageAfterTheDeviceChanges() => Rig.RunAsync(async rig =>
    {
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{rig.WebPort}/ws"), CancellationToken.None);
        Assert.True(await UiThread.Until(() => WebApiHost.HasClients, 5));

        // Another panel of the switcher takes input 3 to program.
        await rig.Observer.SendJsonAsync("{\"id\":\"pgmIndex\",\"type\":\"set\",\"value\":[3]}");

        var buffer = new byte[64 * 1024];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        string message;
        do
        {
            var result = await ws.ReceiveAsync(buffer, timeout.Token);
            message = Encoding.UTF8.GetString(buffer, 0, result.Count);
        } while (!message.Contains("\"type\":\"pgm\""));
        Assert.Equal("{\"type\":\"pgm\",\"value\":3}", message);
    });

    [Fact]
    public Task ControlRunsCutOnlyWithExternalControlOnAndTheKey() => Rig.RunAsync(async rig =>
    {
        try
        {
            var off = await rig.Http.GetAsync("control?cmd=cut");
            Assert.Equal(HttpStatusCode.Forbidden, off.StatusCode);
            Assert.Equal("{\"ok\":false,\"error\":\"control disabled\"}", await off.Content.ReadAsStringAsync());

            // Settings → Remote: External control on, with a key.
            RemoteControl.ControlEnabled = true;
            RemoteControl.ControlKey = "k1";
            var wrongKey = await rig.Http.GetAsync("control?cmd=cut&key=k2");
            Assert.Equal(HttpStatusCode.Forbidden, wrongKey.StatusCode);
            Assert.Equal("{\"ok\":false,\"error\":\"forbidden\"}", await wrongKey.Content.ReadAsStringAsync());
            await Task.Delay(200);
            Assert.DoesNotContain(rig.Reports, m => m.Id == "pgmIndex");

            var ok = await rig.Http.GetAsync(RemoteControl.BuildControlUri("cut").TrimStart('/'));
            Assert.Equal("{\"ok\":true}", await ok.Content.ReadAsStringAsync());
            // The stand-in's cut swaps PGM 1 and PVW 2.
            Assert.True(await UiThread.Until(() => rig.Reported("pgmIndex", 2), 5));
        }
        finally
        {
            RemoteControl.ControlEnabled = false;
            RemoteControl.ControlKey = "";
        }
    });

    [Fact]
    public Task RootServesThePanelPageThatListsTheInputs() => Rig.RunAsync(async rig =>
    {
        var page = await rig.Http.GetAsync("");
        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        string html = await page.Content.ReadAsStringAsync();

        // The page fetches its input buttons from a route relative to itself and labels them by "label".
        var fetch = System.Text.RegularExpressions.Regex.Match(html, "getJson\\(\"(api/inputs)\"\\)");
        Assert.True(fetch.Success);
        Assert.Contains("button(i.label", html);
        var inputs = JsonDocument.Parse(await rig.Http.GetStringAsync(fetch.Groups[1].Value)).RootElement;
        Assert.Contains(inputs.EnumerateArray(), i => i.GetProperty("label").GetString() == "SDI2");
    });
}
