/*
 * Multi-source editor and MS animation, run against the switcher stand-in on 127.0.0.1: a
 * rectangle drag in the editor window (headless) goes out as multiSourceWindowXPosition and undo
 * sends the old position back; a .vumspreset file loads back; an animation between two stored
 * presets sends a run of eased values ending on the target; the fourth preset is refused without
 * activation.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PelbeVel;
using Xunit;

namespace PelbeVel.Tests;

public class MultiSourceTests
{
    /// <summary>Starts the stand-in on a free loopback port and connects a client that records what the switcher reports back.</summary>
    private static async Task<(GoStreamClient Client, ConcurrentQueue<GoStreamMessage> Reports)> ConnectAsync()
    {
        var client = new GoStreamClient();
        var reports = new ConcurrentQueue<GoStreamMessage>();
        client.MessageReceived += reports.Enqueue;
        await StandInDevice.StartSwitcherAsync(new JsonObject(), System.IO.Path.GetTempPath(), client);
        return (client, reports);
    }

    /// <summary>Window-0 values of one id that the switcher reported, in arrival order.</summary>
    private static List<double> Reported(ConcurrentQueue<GoStreamMessage> reports, string id) =>
        reports.Where(m => m.Id == id && m.Value.ValueKind == JsonValueKind.Array && m.Value[0].GetInt32() == 0)
               .Select(m => m.Value[1].GetDouble()).ToList();

    private static async Task WaitForAsync(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++)
            await Task.Delay(30);
    }

    [Fact]
    public Task DraggingAWindowSendsItsPositionAndUndoSendsTheOldOne() => UiThread.RunAsync(async () =>
    {
        var (client, reports) = await ConnectAsync();
        var bridge = new GoStreamCommandBridge(client, new MainViewModel(null!, null!));
        // The stand-in's device type, as the program records it when the device reports it.
        MultiSourceViewModel.DeviceType = 3;

        var window = new MultiSourceWindow(bridge);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var input = ((MultiSourceViewModel)window.DataContext!).VideoInputs[0];
        input.Scale = 50;
        Dispatcher.UIThread.RunJobs();
        double start = input.PositionX;

        var rect = window.FindControl<Rectangle>("VideoRect1")!;
        var centre = rect.TranslatePoint(new Point(rect.Bounds.Width / 2, rect.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseMove(centre + new Point(40, 0));
        window.MouseMove(centre + new Point(80, 0));
        window.MouseUp(centre + new Point(80, 0), MouseButton.Left);
        double moved = input.PositionX;
        Assert.True(moved > start + 1, $"PositionX {start} -> {moved}");
        await WaitForAsync(() => Reported(reports, "multiSourceWindowXPosition").Any(v => Math.Abs(v - moved) < 0.01));
        Assert.Contains(Reported(reports, "multiSourceWindowXPosition"), v => Math.Abs(v - moved) < 0.01);

        int before = Reported(reports, "multiSourceWindowXPosition").Count;
        window.FindControl<Button>("WindowUndo")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(start, input.PositionX, 3);
        await WaitForAsync(() => Reported(reports, "multiSourceWindowXPosition").Count > before);
        Assert.Equal(start, Reported(reports, "multiSourceWindowXPosition").Last(), 2);
        window.Close();
        client.Disconnect();
    });

    [Fact]
    public void APlaceInReportReachesTheStateSubscribers()
    {
        // The animation service checks for the active preset on each change; a new place-in
        // value is one.
        int changes = 0;
        Action counted = () => changes++;
        MultiSourceStateMonitor.StateChanged += counted;
        try
        {
            MultiSourceStateMonitor.Observe(JsonSerializer.Deserialize<GoStreamMessage>(
                "{\"id\":\"multiSourcePlaceIn\",\"type\":\"set\",\"value\":[\"Foreground\"]}")!);
            Assert.Equal("Foreground", MultiSourceStateMonitor.GetSnapshot().PlaceIn);
            Assert.NotEqual(0, changes);
        }
        finally { MultiSourceStateMonitor.StateChanged -= counted; }
    }

    [Fact]
    public void PresetFileSavedByTheEditorLoadsBack()
    {
        var preset = new MultiSourcePreset
        {
            Version = "1.0", PlaceIn = "Foreground", FillSource = "Black",
            Windows = Enumerable.Range(0, 4).Select(i => new VideoInputSnapshot { PositionX = i * 2.5, Scale = 40 + i, CornerRadius = i, BorderHue = 120 }).ToArray()
        };
        string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"ms-{Guid.NewGuid():N}.vumspreset");
        File.WriteAllText(path, JsonSerializer.Serialize(preset, AppJsonContext.Default.MultiSourcePreset));

        var loaded = MultiSourceAnimationService.LoadPresetFile(path);
        Assert.NotNull(loaded);
        Assert.Equal("Foreground", loaded!.PlaceIn);
        Assert.Equal(new[] { 0, 2.5, 5, 7.5 }, loaded.Windows!.Select(w => w.PositionX));
        Assert.Equal(43, loaded.Windows[3].Scale);

        // A layout that does not have exactly four windows is not a preset.
        preset.Windows = preset.Windows.Take(3).ToArray();
        File.WriteAllText(path, JsonSerializer.Serialize(preset, AppJsonContext.Default.MultiSourcePreset));
        Assert.Null(MultiSourceAnimationService.LoadPresetFile(path));
        File.Delete(path);
    }

    [Fact]
    public Task AnimationBetweenTwoPresetsSendsEasedValuesEndingAtTheTarget() => UiThread.RunAsync(async () =>
    {
        var (client, reports) = await ConnectAsync();
        // The program feeds every message from the device to the monitor; the animation starts from it.
        client.MessageReceived += MultiSourceStateMonitor.Observe;
        var viewModel = new MainViewModel(null!, null!) { IsConnected = true };
        MultiSourceAnimationService.Initialize(new GoStreamCommandBridge(client, viewModel), viewModel);
        MainWindow.AnimationDuration = 400;

        static AnimationPresetItem Layout(double x) => new()
        {
            Preset = new MultiSourcePreset { Windows = Enumerable.Range(0, 4).Select(_ => new VideoInputSnapshot { PositionX = x, Scale = 50 }).ToArray() }
        };
        var from = Layout(-8);
        var to = Layout(8);
        MultiSourceAnimationService.Presets.Clear();
        Assert.True(MultiSourceAnimationService.AddPreset(from));
        Assert.True(MultiSourceAnimationService.AddPreset(to));

        await MultiSourceAnimationService.ApplyAsync(from);
        await WaitForAsync(() => Reported(reports, "multiSourceWindowXPosition").Contains(-8));
        reports.Clear();
        await MultiSourceAnimationService.AnimateToNumberAsync(2);
        await WaitForAsync(() => Reported(reports, "multiSourceWindowXPosition").LastOrDefault() == 8);

        var run = Reported(reports, "multiSourceWindowXPosition");
        Assert.Equal(8, run.Last());
        Assert.Contains(run, v => v > -8 && v < 8);
        var steps = run.Zip(run.Skip(1), (a, b) => b - a).ToList();
        Assert.True(steps.All(d => d >= 0), string.Join(", ", run));
        // Ease-in-out: the first move is smaller than the largest one.
        var moves = steps.Where(d => d > 0).ToList();
        Assert.True(moves.Count > 1 && moves[0] < moves.Max(), string.Join(", ", run));
        client.Disconnect();
    });

    [Fact]
    public void FourthPresetIsRefusedWithoutActivation()
    {
        MultiSourceAnimationService.Presets.Clear();
        for (int i = 0; i < 3; i++)
            Assert.True(MultiSourceAnimationService.AddPreset(new AnimationPresetItem()));

        Assert.False(MultiSourceAnimationService.AddPreset(new AnimationPresetItem()));
        Assert.Equal(3, MultiSourceAnimationService.Presets.Count);
    }
}
