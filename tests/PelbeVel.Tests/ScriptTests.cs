/*
 * Script runner, script check and button actions, against a TcpListener on 127.0.0.1 that stands in
 * for the switcher and records every JSON frame the program sends. The runner presses the PGM/PVW
 * buttons on the UI thread, so the tests run there. The tests share static
 * stores (ControllerCommands, ButtonActionStore), so they stay in this one class.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PelbeVel;
using PelbeVel.WebApi;
using Xunit;

namespace PelbeVel.Tests;

public class ScriptTests
{
    /// <summary>The switcher's side of the connection: the frames it received, each with its arrival time.</summary>
    sealed class Device : IDisposable
    {
        readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        readonly List<(string Json, DateTime At)> _frames = new();
        TcpClient? _server;
        public GoStreamClient Client { get; } = new();

        public static async Task<Device> StartAsync()
        {
            var device = new Device();
            device._listener.Start();
            var accept = device._listener.AcceptTcpClientAsync();
            Assert.True(await device.Client.ConnectAsync("127.0.0.1", ((IPEndPoint)device._listener.LocalEndpoint).Port));
            device._server = await accept;
            _ = device.ReadAsync(device._server.GetStream());
            return device;
        }

        async Task ReadAsync(NetworkStream stream)
        {
            var head = new byte[5];
            try
            {
                while (true)
                {
                    await stream.ReadExactlyAsync(head);
                    var body = new byte[head[3] | head[4] << 8];
                    await stream.ReadExactlyAsync(body);
                    lock (_frames) _frames.Add((Encoding.UTF8.GetString(body, 0, body.Length - 2), DateTime.UtcNow));
                }
            }
            catch (Exception) { }
        }

        public List<string> Ids()
        {
            lock (_frames) return _frames.Select(f => f.Json.Split('"')[3]).ToList();
        }

        public async Task<(string Json, DateTime At)> WaitForAsync(string id)
        {
            for (int i = 0; i < 100; i++)
            {
                lock (_frames)
                    foreach (var f in _frames)
                        if (f.Json.Contains($"\"id\":\"{id}\"")) return f;
                await Task.Delay(50);
            }
            throw new TimeoutException(id + " was not sent");
        }

        public void Dispose()
        {
            Client.Dispose();
            _server?.Dispose();
            _listener.Stop();
        }
    }

    /// <summary>
    /// The view model with PGM buttons wired as the main window wires them: a press goes through the button-action
    /// gate and sends pgmIndex. The runner gets it the way the main window hands it over.
    /// </summary>
    static MainViewModel Connect(Device device)
    {
        var client = device.Client;
        var pgm = new RelayCommand(async p =>
        {
            if (p is ProgramButtonViewModel b)
                await ButtonActionGate.RunAsync(ButtonActionTrigger.Pgm, b.Value,
                    () => client.SendJsonAsync($"{{\"id\":\"pgmIndex\",\"type\":\"set\",\"value\":[{b.Value}]}}"));
        });
        var vm = new MainViewModel(pgm, new RelayCommand(_ => { }));
        ControllerCommands.Initialize(vm, client, () => Task.FromResult<string?>("127.0.0.1"));
        new GoStreamCommandBridge(client, vm).RegisterGenericMappingCommand();
        ButtonActionStore.Clear();
        return vm;
    }

    [Fact]
    public Task RunSendsPgmThenCutAfterTheWait() => UiThread.RunAsync(async () =>
    {
        using var device = await Device.StartAsync();
        Connect(device);

        var result = await ControllerScriptRunner.RunTextAsync("pgm 2\nwait 200\ncut");

        Assert.True(result.Ok, result.ToString());
        var pgm = await device.WaitForAsync("pgmIndex");
        var cut = await device.WaitForAsync("cutTransition");
        Assert.Contains("\"value\":[2]", pgm.Json);
        Assert.InRange((cut.At - pgm.At).TotalMilliseconds, 150, 800);
    });

    [Fact]
    public Task CheckReportsABadLineAndRunRefusesTheScript() => UiThread.RunAsync(async () =>
    {
        var (_, errors) = ControllerScript.Parse("pgm 1\nwait 100\npgmm 2\nmacro x");
        Assert.Equal(new[] { "Line 3: unknown command \"pgmm\"", "Line 4: \"x\" is not a macro number" },
            errors.Select(e => e.ToString()));

        using var device = await Device.StartAsync();
        Connect(device);
        var result = await ControllerScriptRunner.RunTextAsync("cut\npgmm 2");
        Assert.False(result.Ok);
        Assert.StartsWith("Line 2:", Assert.Single(result.Errors));
        await Task.Delay(200);
        Assert.Empty(device.Ids());
    });

    [Fact]
    public Task PreStepOnCutIsSentBeforeTheCut() => UiThread.RunAsync(async () =>
    {
        using var device = await Device.StartAsync();
        Connect(device);
        // A step captured in Button Actions: set Preview to input 3 before every CUT.
        ButtonActionStore.Add(new ButtonActionEntry
        {
            Trigger = ButtonActionTrigger.Cut, Phase = ButtonActionPhase.Pre, StepKind = ButtonActionStepKind.Action,
            InterfaceId = "pvwIndex", Mode = MidiMappingMode.Fixed, Values = { 3 }, RawValues = { "3" }, TargetIndex = 0,
        });

        var result = await ControllerScriptRunner.RunTextAsync("cut");

        Assert.True(result.Ok, result.ToString());
        await device.WaitForAsync("cutTransition");
        Assert.Equal(new[] { "pvwIndex", "cutTransition" }, device.Ids());
        ButtonActionStore.Clear();
    });

    [Fact]
    public void ButtonActionPresetSavesAndLoadsBack()
    {
        ButtonActionStore.Clear();
        ButtonActionStore.Add(new ButtonActionEntry
        {
            Trigger = ButtonActionTrigger.Pgm, InputValue = 2, InputName = "IN2", Phase = ButtonActionPhase.Post,
            StepKind = ButtonActionStepKind.Script, Script = "auto", DelayMs = 500,
        });
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ButtonActionStore.PresetExtension);

        Assert.Null(ButtonActionStore.SavePreset(path));
        ButtonActionStore.Clear();
        Assert.Null(ButtonActionStore.LoadPreset(path, out int count, out _));

        Assert.Equal(1, count);
        var back = Assert.Single(ButtonActionStore.Actions);
        Assert.Equal((ButtonActionTrigger.Pgm, (int?)2, ButtonActionPhase.Post, ButtonActionStepKind.Script, "auto", 500),
            (back.Trigger, back.InputValue, back.Phase, back.StepKind, back.Script, back.DelayMs));
        File.WriteAllText(path, "not a preset");
        Assert.NotNull(ButtonActionStore.LoadPreset(path, out _, out _));
        Assert.Single(ButtonActionStore.Actions);
        File.Delete(path);
        ButtonActionStore.Clear();
    }

    [Fact]
    public void AnUnreadableWorkingFileIsNotDeletedByTheNextSave()
    {
        // A device type whose saved steps cannot be read when it connects: the empty list that
        // follows must not be written over them.
        string profile = "test" + Guid.NewGuid().ToString("N");
        var path = Path.Combine(AppPaths.DataDirectory, $"buttonactions-{profile}{ButtonActionStore.PresetExtension}");
        File.WriteAllText(path, "{\"Actions\": [");
        try
        {
            ButtonActionStore.SwitchProfile(profile);
            ButtonActionStore.SaveLast();
            Assert.Equal("{\"Actions\": [", File.ReadAllText(path));
        }
        finally
        {
            ButtonActionStore.SuspendProfile();
            File.Delete(path);
        }
    }
}
