using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.VisualTree;
using PelbeVel;
using Xunit;

namespace PelbeVel.Tests;

/// <summary>Settings that leave the program: the record bitrate to the switcher, the titler link.</summary>
public class SettingsTests
{
    [Fact]
    public async Task AnOutOfRangeBitrateIsClampedAndUnreadableTextIsRefused()
    {
        // Port 0 lets the OS pick a free port, and the listener takes the switcher's place so the
        // test can read the exact bytes the client writes.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new GoStreamClient();
        Assert.True(await client.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
        // The connection made above waits in the listener's backlog, so accepting it afterwards
        // still works.
        using var server = await listener.AcceptTcpClientAsync();

        // Only vm.Settings is used here, so both constructor arguments are left null.
        var vm = new MainViewModel(null!, null!);
        // The frame read below depends on this registration, which ties the settings' bitrate to
        // this client.
        new GoStreamCommandBridge(client, vm).RegisterRecordBitrateCommand();

        // 80 is above the accepted range and is held as 50, so 50 is the upper bound this test
        // relies on.
        vm.Settings.BitrateText = "80";
        Assert.Equal(50, vm.Settings.Bitrate);
        // Text that is not a number is refused, and the field shows the held value again with two
        // decimals.
        vm.Settings.BitrateText = "fast";
        Assert.Equal("50.00", vm.Settings.BitrateText);
        // What is committed is the held 50, not the refused text.
        vm.Settings.CommitBitrate();

        var json = await RecordSchedulerTests.ReadFrameAsync(server.GetStream(), TimeSpan.FromSeconds(5));
        Assert.Contains("\"id\":\"recordVideoBitrate\"", json);
        // The value goes out in bits per second: 50 × 1,000,000 = 50000000.
        Assert.Contains("\"value\":[50000000]", json);
        listener.Stop();
    }

    [Fact]
    public async Task TheTitlerLinkConnectsAndACommandReachesTheTitler()
    {
        // FreePort binds port 0, reads the port and releases it, so HttpListener can take it.
        int port = StandInDevice.FreePort();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var queries = new List<string>();
        // Each request's path and query is recorded under a lock, because the test thread reads
        // the same list.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var context = await http.GetContextAsync();
                lock (queries) queries.Add(context.Request.Url!.PathAndQuery);
                var body = System.Text.Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/json"
                    ? "{\"templates\":[{\"name\":\"Lower Third\",\"visible\":false,\"modules\":[{\"name\":\"Name\"}]}]}"
                    : "{\"ok\":true}");
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        // A full URL is accepted but kept as host:port only, as the next assertion checks.
        var titler = new VUTitlerService { Address = "http://127.0.0.1:" + port + "/json" };
        Assert.Equal("127.0.0.1:" + port, titler.Address);
        // Nothing is sent before a check has found the titler.
        Assert.Contains("not reachable", await titler.SendCommandAsync("Lower Third", "Name", "text", "Ann Smith"));

        // changed stays null unless ConnectionChanged is raised, so Assert.True(changed) proves it
        // was raised with true.
        bool? changed = null;
        titler.ConnectionChanged += ok => changed = ok;
        Assert.True(await titler.CheckConnectionAsync());
        Assert.True(titler.IsConnected);
        Assert.True(changed);

        // A null result means the command was sent; spaces in its arguments reach the titler
        // percent-encoded as %20.
        Assert.Null(await titler.SendCommandAsync("Lower Third", "Name", "text", "Ann Smith"));
        lock (queries)
            Assert.Equal("/control?template=Lower%20Third&module=Name&action=text&value=Ann%20Smith", queries[^1]);
        http.Stop();
    }

    [Fact]
    public Task TheTransitionsTabShowsTheWipePatternTheSwitcherHolds() => AudioKeysRig.RunAsync(async rig =>
    {
        // The report is awaited before the window opens, so the view model already holds index 3.
        await rig.Observer.SendJsonAsync("{\"id\":\"transitionWipePatternIndex\",\"type\":\"set\",\"value\":[3]}");
        Assert.True(await UiThread.Until(() => rig.Reported("transitionWipePatternIndex", "3")));
        var window = new SettingsWindow(rig.Vm);
        window.SelectTab("Transitions");
        window.Show();
        // The index is answered before the pattern list, and asked for again after it.
        var patterns = ((TransitionSettingsViewModel)window.FindControl<Control>("TransitionsContent")!.DataContext!).WipePatterns;
        var box = window.GetVisualDescendants().OfType<ComboBox>().Single(c => c.ItemsSource == patterns);
        Assert.True(await UiThread.Until(() => patterns.Count == 6 && rig.Sent.Count(j => j.Contains("transitionWipePatternIndex")) == 2));
        // With the six patterns loaded, index 3 must show "Box".
        Assert.True(await UiThread.Until(() => "Box".Equals(box.SelectedItem)));
        window.Close();
    });

    [Fact]
    public Task TheRecordDiskBoxKeepsTheSwitchersDiskWhenADiskIsAdded() => AudioKeysRig.RunAsync(async rig =>
    {
        var window = new SettingsWindow(rig.Vm);
        window.SelectTab("Record");
        window.Show();
        var box = window.FindControl<ComboBox>("DiskSelectionCombo")!;
        // The list comes before the index, so index 1 resolves to "usb1".
        await rig.Observer.SendJsonAsync("{\"id\":\"diskSelectionList\",\"type\":\"set\",\"value\":[\"sdcard\",\"usb1\"]}");
        await rig.Observer.SendJsonAsync("{\"id\":\"diskSelection\",\"type\":\"set\",\"value\":[1]}");
        Assert.True(await UiThread.Until(() => "usb1".Equals(box.SelectedItem)));
        // A longer list replaces the old one, and the selection must stay on "usb1"; the failure
        // message prints the index it moved to.
        await rig.Observer.SendJsonAsync("{\"id\":\"diskSelectionList\",\"type\":\"set\",\"value\":[\"sdcard\",\"usb1\",\"usb2\"]}");
        Assert.True(await UiThread.Until(() => box.ItemCount == 3));
        Assert.True(await UiThread.Until(() => "usb1".Equals(box.SelectedItem)), "selected " + box.SelectedIndex);
        window.Close();
    });

    [Fact]
    public Task TheAutoSwitchingTabShowsTheSwitchersGroupsAndKeepsAChoice() => AudioKeysRig.RunAsync(async rig =>
    {
        // Each call builds a new window and waits until the tab's values have arrived, so the
        // second opening reads state anew.
        async Task<(SettingsWindow, AutoSwitchingViewModel)> OpenAsync()
        {
            var window = new SettingsWindow(rig.Vm);
            window.Show();
            window.SelectTab("Auto Switching");
            var tab = (AutoSwitchingViewModel)window.FindControl<Control>("AutoSwitchingContent")!.DataContext!;
            Assert.True(await UiThread.Until(() => tab.ABPriority.SelectedItem != null && tab.AudioBSource.SelectedOption != null));
            return (window, tab);
        }
        var (first, auto) = await OpenAsync();
        Assert.Equal(-40, auto.AudioBThreshold.Value);
        Assert.Equal(2, auto.AudioBSource.SourceId);
        Assert.Equal(3, auto.VideoABMapping.SourceId);
        auto.SwitchingPeriod.SelectedItem = "Slow";
        // The choice goes out as a set with the string "Slow", not an index.
        Assert.True(await UiThread.Until(() => rig.Sent.Contains("{\"id\":\"autoSwitchingVideoSwitchingPeriod\",\"type\":\"set\",\"value\":[\"Slow\"]}")));
        first.Close();
        // A new window showing "Slow" shows that the choice outlived the first window.
        var (second, again) = await OpenAsync();
        Assert.Equal("Slow", again.SwitchingPeriod.SelectedItem);
        second.Close();
    });
}
