/*
 * PTZ window against the switcher stand-in (in-process on 127.0.0.1) with a PTZ device type (20):
 * the program's GoStreamClient is joined to the main view model as the main window joins it, and
 * the test keeps the JSON the view model sends. The window lists the cameras named by ptzInfo, a
 * camera click sends ptzSelect, a held joystick sends ptzPanTilt and its release the stop, the
 * zoom drive starts and stops the zoom, a preset is recorded then run, a right-click renames it,
 * and the chosen view is written to PtzSettings.json and shown again in a new window.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PelbeVel;
using PelbeVel.Controls;
using Xunit;

namespace PelbeVel.Tests;

public class PtzTests
{
    private const string State = """
        { "deviceType": [20], "ptzSelect": [0], "ptzPresetRecordIndex": [-1],
          "ptzInfo": [[0, "NDI", "127.0.0.1", 5961, "Stage left", ""], [1, "NDI", "127.0.0.1", 5962, "Stage right", ""]],
          "ptzPreset": [[0, 1], [1, 0]], "ptzZoomSpeed": [[0, 4], [1, 4]] }
        """;

    private sealed class Rig
    {
        public readonly ConcurrentQueue<string> Sent = new();
        public MainViewModel Vm = null!;

        public static async Task<Rig> StartAsync()
        {
            var rig = new Rig { Vm = new MainViewModel(null!, null!) };
            var client = new GoStreamClient();
            await StandInDevice.StartSwitcherAsync(JsonNode.Parse(State)!.AsObject(), Path.GetTempPath(), client);
            client.MessageReceived += new GoStreamBejovoUzenetek(rig.Vm).Handle;
            rig.Vm.OnSendJsonRequested += json => { rig.Sent.Enqueue(json); return client.SendJsonAsync(json); };
            rig.Vm.IsConnected = true;
            return rig;
        }

        /// <summary>Waits up to 3 s for a sent command with this id and value.</summary>
        public async Task<bool> SentAsync(string id, string value) =>
            await UiThread.Until(() => Sent.Any(j => j.Contains($"\"id\":\"{id}\",\"type\":\"set\",\"value\":{value}")));
    }

    private static Rig? _rig;

    /// <summary>Runs a test on the UI thread with an open PTZ window on a connected PTZ switcher.</summary>
    private static Task RunAsync(Func<Rig, PtzWindow, Task> test) =>
        UiThread.RunAsync(async () =>
        {
            _rig ??= await Rig.StartAsync();
            // The type the program records when the device reports deviceType.
            MultiSourceViewModel.DeviceType = 20;
            var window = new PtzWindow(_rig.Vm);
            window.Show();
            Click(window, "ViewPanelButton");
            Assert.True(await UiThread.Until(() => Cameras(window).Any(c => c.IsActive)));
            _rig.Sent.Clear();
            await test(_rig, window);
            window.Close();
        });

    private static IEnumerable<PtzCameraButton> Cameras(PtzWindow w) => ((PtzViewModel)w.DataContext!).Cameras;

    private static void Click(Control root, string name) =>
        root.FindControl<Control>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static Button ButtonFor<T>(PtzWindow w, Func<T, bool> match) =>
        w.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && b.DataContext is T item && match(item));

    [Fact]
    public Task ListsTheCamerasFromPtzInfoAndSelectsOne() => RunAsync(async (rig, w) =>
    {
        bool Shown(string name) => w.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && t.Text == name);
        Assert.True(await UiThread.Until(() => Shown("Stage left") && Shown("Stage right")));

        ButtonFor<PtzCameraButton>(w, c => c.Index == 1).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(await rig.SentAsync("ptzSelect", "[1]"));
        // The switcher reports the new selection back.
        Assert.True(await UiThread.Until(() => Cameras(w).Single(c => c.IsActive).Index == 1));
    });

    [Fact]
    public Task AHeldJoystickMovesTheCameraAndTheZoomDriveZooms() => RunAsync(async (rig, w) =>
    {
        var pad = w.FindControl<PtzJoystick>("joystick")!;
        var centre = pad.TranslatePoint(new Point(pad.Bounds.Width / 2, pad.Bounds.Height / 2), w)!.Value;
        w.MouseDown(centre, MouseButton.Left);
        w.MouseMove(centre + new Point(0, -40));
        Assert.True(await UiThread.Until(() => rig.Sent.Any(j => j.Contains("\"ptzPanTilt\"") && !j.Contains("[0,0]"))));
        w.MouseUp(centre + new Point(0, -40), MouseButton.Left);
        Assert.True(await rig.SentAsync("ptzPanTilt", "[0,0]"));

        var zoom = w.FindControl<PtzSlider>("zoomSlider")!;
        zoom.Value = 0.8;
        Assert.True(await rig.SentAsync("ptzZoomStart", "[0]"));
        zoom.Value = 0;
        Assert.True(await rig.SentAsync("ptzZoomStop", "[]"));
    });

    [Fact]
    public Task APresetIsRecordedRunAndRenamed() => RunAsync(async (rig, w) =>
    {
        var preset = () => ButtonFor<PtzPresetButton>(w, p => p.Index == 3);
        w.GetVisualDescendants().OfType<ToggleButton>().First(t => "Store".Equals(t.Content)).IsChecked = true;
        preset().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(await rig.SentAsync("ptzPresetRecord", "[3]"));
        Assert.True(await rig.SentAsync("ptzPresetRecordStop", "[]"));
        // The switcher's new preset mask marks the slot as saved; a click now runs it.
        Assert.True(await UiThread.Until(() => ((PtzPresetButton)preset().DataContext!).IsSaved));
        preset().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(await rig.SentAsync("ptzPresetRun", "[3]"));

        preset().RaiseEvent(new ContextRequestedEventArgs());
        Dispatcher.UIThread.RunJobs();
        var box = (TextBox)TopLevel.GetTopLevel(w)!.FocusManager!.GetFocusedElement()!;
        box.Text = "Door";
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Assert.Equal("Door", PtzViewModel.GetPresetName(Cameras(w).Single(c => c.IsActive).Index, 3));
        Assert.Equal("Door", ((PtzPresetButton)preset().DataContext!).VuName);
    });

    [Fact]
    public Task AnXTypedForAScalingWindowIsSent() => RunAsync(async (rig, w) =>
    {
        Click(w, "ViewClassicButton");
        Dispatcher.UIThread.RunJobs();
        ButtonFor<PtzCameraButton>(w, c => c.Index == 7).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var x = w.GetVisualDescendants().OfType<TextBox>().Single(t => "X".Equals(t.Tag));
        x.Text = "9";
        x.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Assert.True(await rig.SentAsync("hdmiScalingXPosition", "[0,9]"));
        Assert.Equal("9", x.Text);
    });

    [Fact]
    public Task TheViewChoiceIsKeptForTheNextWindow() => RunAsync(async (rig, w) =>
    {
        Click(w, "ViewMatrixButton");
        Assert.True(w.FindControl<Control>("VuMatrix")!.IsVisible);
        w.Close();
        var file = JsonSerializer.Deserialize(File.ReadAllText(Path.Combine(AppPaths.DataDirectory, "PtzSettings.json")),
            AppJsonContext.Default.PtzSettingsFile);
        Assert.Equal("Matrix", file!.View);

        var again = new PtzWindow(rig.Vm);
        again.Show();
        Assert.True(again.FindControl<Control>("VuMatrix")!.IsVisible);
        Assert.False(again.FindControl<Control>("VuPresetPanel")!.IsVisible);
        Assert.True(again.FindControl<ToggleButton>("ViewMatrixButton")!.IsChecked);
        again.Close();
        await Task.CompletedTask;
    });
}
