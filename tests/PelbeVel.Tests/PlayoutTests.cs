/*
 * Player window and playout against a switcher on 127.0.0.1: what the program sends is read as
 * frames by a listener behind the program's own GoStreamClient, joined to the view model as the
 * main window joins it. The player window opens a file on double-click and sends the new-group
 * and rename commands; playout items run (playOpen, take to PGM), follow the reported playback
 * and end into the next item; Next and Stop work from the playout window; a sixth item is blocked
 * while the licence is not activated; an exported .vuplayout list imports back.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PelbeVel;
using Xunit;

namespace PelbeVel.Tests;

public class PlayoutTests
{

    /// <summary>
    /// The view model the player store and the playout engine are initialized with, once; it
    /// sends to the switcher of the running test, as the main window joins it to its client.
    /// </summary>
    private static MainViewModel? _vm;
    private static GoStreamClient? _client;

    /// <summary>Runs a test on the UI thread against a fresh switcher: a Duet with one player group.</summary>
    private static async Task RunAsync(Func<LoopbackSwitcher, MainViewModel, Task> test)
    {
        using var sw = await LoopbackSwitcher.StartAsync();
        _client = sw.Client;
        await UiThread.RunAsync(async () =>
        {
            if (_vm == null)
            {
                // The PGM command of the main window: a press sends pgmIndex.
                var pgm = new RelayCommand(p => _ = _client!.SendJsonAsync(
                    $"{{\"id\":\"pgmIndex\",\"type\":\"set\",\"value\":[{((ProgramButtonViewModel)p!).Value}]}}"));
                _vm = new MainViewModel(pgm, new RelayCommand(_ => { }));
                _vm.OnSendJsonRequested += json => _client!.SendJsonAsync(json);
                _vm.IsConnected = true;
                _vm.ProgramButtons.Add(new ProgramButtonViewModel("Player", 20, pgm));
                PlayoutEngine.Initialize(_vm);
            }
            PlayerStateStore.Initialize(_vm);
            DeviceCapabilities.SetDeviceType(3);
            var group = new PlayerGroupItem { Name = "Clips" };
            foreach (var f in new[] { "a.mp4", "b.mp4" }) { group.OriginalMembers.Add(f); group.Members.Add(f); }
            PlayerStateStore.UpdateGroups(0, new List<PlayerGroupItem> { group });
            await test(sw, _vm);
        });
    }

    /// <summary>A fresh active list holding the given items.</summary>
    private static List<PlayoutItem> NewList(params PlayoutItem[] items)
    {
        PlayoutStore.AddRundown(PlayoutStore.UniqueRundownName("Test"));
        foreach (var item in items) PlayoutStore.Add(item);
        return PlayoutStore.Active.Items.ToList();
    }

    private static PlayoutItem Video(string file, PlayoutPgmMode pgm = PlayoutPgmMode.None,
        PlayoutFollow follow = PlayoutFollow.CueNext) => new() { FileName = file, SendToPgm = pgm, Follow = follow };

    private static void Click(Window w, string name) =>
        w.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static void ClickAt(Window w, Visual v, RawInputModifiers mods = RawInputModifiers.None)
    {
        var at = v.TranslatePoint(new Point(5, 5), w)!.Value;
        w.MouseDown(at, MouseButton.Left, mods);
        w.MouseUp(at, MouseButton.Left, mods);
    }

    [Fact]
    public async Task PlayerWindowOpensOnDoubleClickAndSendsNewGroupAndRename() => await RunAsync(async (sw, vm) =>
    {
        var w = new PlayerWindow(vm);
        w.Show();
        Dispatcher.UIThread.RunJobs();
        var card = w.GetVisualDescendants().OfType<Border>().First(b => b.Classes.Contains("fileItem") && "a.mp4".Equals(b.DataContext));

        ClickAt(w, card);
        ClickAt(w, card);
        Assert.True(await sw.SawAsync("\"playOpen\"", "[0,\"a.mp4\"]"));

        // The clicked file goes into a new group; the Duet makes groups by joining.
        Click(w, "CreateGroupButton0");
        Assert.True(await sw.SawAsync("\"joinGroup\"", "[0,\"a.mp4\",\"Group_1\"]"));

        // Ctrl+click on a group title opens its name box; Enter sends the rename.
        var header = w.GetVisualDescendants().OfType<ToggleButton>().First(t => t.Name == "ExpanderHeader");
        ClickAt(w, header, RawInputModifiers.Control);
        Dispatcher.UIThread.RunJobs();
        var box = w.GetVisualDescendants().OfType<TextBox>().First(t => t.IsVisible);
        box.Text = "News";
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Assert.True(await sw.SawAsync("\"renameGroup\"", "[0,\"Clips\",\"News\"]"));
        w.Close();
    });

    [Fact]
    public async Task ItemRunsTakesToPgmFollowsPlaybackAndPlaysNext() => await RunAsync(async (sw, vm) =>
    {
        var items = NewList(Video("a.mp4", PlayoutPgmMode.Cut, PlayoutFollow.PlayNext), Video("b.mp4"));
        var w = new PlayoutWindow(vm);
        w.Show();

        Assert.Null(await PlayoutEngine.PlayAsync(items[0]));
        Assert.True(await sw.SawAsync("\"playOpen\"", "[0,\"a.mp4\"]"));
        Assert.True(await sw.SawAsync("\"pgmIndex\"", "[20]"));

        // The player reports the file playing with its position: the on-air panel and countdown follow.
        PlayerStateStore.UpdatePlayFileName(0, "a.mp4");
        PlayerStateStore.UpdatePlayStatus(0, (int)PlayerStateStore.PlayStatus.Playing);
        PlayerStateStore.UpdatePlayProgress(0, 5, 25);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("1. a", w.FindControl<TextBlock>("OnAirName")!.Text);
        Assert.Equal("Next: 2. b", w.FindControl<TextBlock>("NextName")!.Text);
        Assert.Equal("-0:25", w.FindControl<TextBlock>("RemainingText")!.Text);

        // The video ends (after the opening grace): Play next starts the second item.
        await Task.Delay(1600);
        PlayerStateStore.UpdatePlayStatus(0, (int)PlayerStateStore.PlayStatus.Stopped);
        Assert.True(await sw.SawAsync("\"playOpen\"", "[0,\"b.mp4\"]"));
        Assert.Same(items[1], PlayoutEngine.OnAir);
        await PlayoutEngine.StopAsync();
        w.Close();
    });

    [Fact]
    public async Task NextAndStopButtonsRunAndEndTheItem() => await RunAsync(async (sw, vm) =>
    {
        var items = NewList(Video("b.mp4"), Video("a.mp4"));
        var w = new PlayoutWindow(vm);
        w.Show();

        Click(w, "Button_Next");
        Assert.True(await sw.SawAsync("\"playOpen\"", "[0,\"b.mp4\"]"));
        Assert.Same(items[0], PlayoutEngine.OnAir);
        Assert.Same(items[1], PlayoutEngine.Next);

        Click(w, "Button_Stop");
        Assert.True(await sw.SawAsync("\"playPause\"", "[0,0]"));
        Assert.Null(PlayoutEngine.OnAir);
        w.Close();
    });

    [Fact]
    public async Task SixthItemIsBlockedWithoutActivation() => await RunAsync(async (sw, vm) =>
    {
        Assert.False(VuLicense.IsActivated);
        var items = NewList(Enumerable.Range(0, 5).Select(_ => Video("a.mp4")).ToArray());
        Assert.False(PlayoutStore.CanAdd);

        // A sixth item that came in with a list is shown blocked and does not run.
        PlayoutStore.Active.Items.Add(Video("b.mp4"));
        PlayoutStore.Refresh();
        var sixth = PlayoutStore.Active.Items[5];
        Assert.True(sixth.IsBlocked);
        Assert.False(items[4].IsBlocked);
        Assert.Contains("activation", await PlayoutEngine.PlayAsync(sixth));
        await Task.Delay(200);
        Assert.Null(PlayoutEngine.OnAir);
        Assert.DoesNotContain(sw.Received, j => j.Contains("\"playOpen\""));
    });

    [Fact]
    public async Task ExportedListImportsBack() => await RunAsync((sw, vm) =>
    {
        NewList(Video("a.mp4", PlayoutPgmMode.Auto), new PlayoutItem { Kind = PlayoutItemKind.Action, Label = "Titles" });
        var exported = PlayoutStore.Active;
        var path = Path.Combine(Path.GetTempPath(), $"playout-{Guid.NewGuid():N}{PlayoutStore.ExportExtension}");
        try
        {
            Assert.Null(PlayoutStore.Export(path));
            Assert.Null(PlayoutStore.Import(path, out int count));
            Assert.Equal(2, count);
            var imported = PlayoutStore.Active;
            Assert.NotSame(exported, imported);
            Assert.Equal(exported.Name + " 2", imported.Name);
            Assert.Equal(new[] { "a", "Titles" }, imported.Items.Select(i => i.DisplayName));
            Assert.Equal(PlayoutPgmMode.Auto, imported.Items[0].SendToPgm);
            Assert.Equal("this is not a valid Playout file", PlayoutStore.Import(typeof(PlayoutTests).Assembly.Location, out _));
        }
        finally { File.Delete(path); }
        return Task.CompletedTask;
    });
}
