/*
 * Files and Stills over FTP, against Debian's pyftpdlib on a free loopback port (started here when
 * it is installed) serving a storage folder, and the switcher stand-in run in-process: the Files
 * window lists the storage, downloads a file and refuses a delete while the device reports
 * recording; the stills loader loads one storage image into a slot and a folder into consecutive
 * slots, each confirmed by the still the switcher reports back. Without pyftpdlib the Files test
 * reads a listing it supplies through the window's own parser, and the stills test is left out.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PelbeVel;
using Xunit;

namespace PelbeVel.Tests;

/// <summary>
/// The switcher stand-in with the program's view model, message dispatcher and still commands
/// wired to it as the main window wires them, and an FTP server on the same storage folder.
/// </summary>
internal sealed class StandInDevice : IDisposable
{
    public static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    public required GoStreamClient Client { get; init; }
    public required MainViewModel Vm { get; init; }
    /// <summary>The storage folder: sdcard/images (logo.png, show/1-3.png) and sdcard/videos 1/clip1.mp4.</summary>
    public required string Root { get; init; }
    /// <summary>"127.0.0.1:port" of the FTP server, or null when pyftpdlib is not installed.</summary>
    public string? FtpHost { get; init; }
    private Process? _ftp;

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>The switcher's state in stubs/SwitcherStandIn/state.json.</summary>
    public static JsonObject SwitcherState() =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "state.json")))!["switcher"]!.AsObject();

    /// <summary>Starts a switcher stand-in on a free loopback port and connects the client to it; returns the port.</summary>
    public static async Task<int> StartSwitcherAsync(JsonObject state, string storage, GoStreamClient client)
    {
        int port = FreePort();
        _ = new SwitcherStandIn.Switcher(state, storage).RunAsync("127.0.0.1", port);
        for (int i = 0; i < 50 && !await client.ConnectAsync("127.0.0.1", port); i++) await Task.Delay(50);
        Assert.True(client.IsConnected);
        return port;
    }

    public static async Task<StandInDevice> StartAsync(bool withFtp)
    {
        string root = Path.Combine(Path.GetTempPath(), "pv-storage-" + Guid.NewGuid().ToString("N"));
        string images = Path.Combine(root, "sdcard", "images");
        Directory.CreateDirectory(Path.Combine(images, "show"));
        Directory.CreateDirectory(Path.Combine(root, "sdcard", "videos 1"));
        File.WriteAllBytes(Path.Combine(images, "logo.png"), Png);
        foreach (var n in new[] { "1", "2", "3" }) File.WriteAllBytes(Path.Combine(images, "show", n + ".png"), Png);
        File.WriteAllBytes(Path.Combine(root, "sdcard", "videos 1", "clip1.mp4"), Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray());

        var client = new GoStreamClient();
        await StartSwitcherAsync(new JsonObject(), root, client);
        // The stand-in's device type, as the program takes it when the device reports it.
        DeviceCapabilities.SetDeviceType(3);
        var vm = new MainViewModel(null!, null!) { IsConnected = true };
        client.MessageReceived += new GoStreamBejovoUzenetek(vm).Handle;
        new GoStreamCommandBridge(client, vm).RegisterStillCommand();
        vm.OnSendJsonRequested += client.SendJsonAsync;

        Process? ftp = null;
        int ftpPort = FreePort();
        if (withFtp && File.Exists("/usr/bin/python3")
            && Process.Start("/usr/bin/python3", "-c \"import pyftpdlib\"") is { } check && await WaitExitAsync(check) == 0)
        {
            ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                ["-m", "pyftpdlib", "-i", "127.0.0.1", "-p", ftpPort.ToString(), "-w", "-d", root])
                { RedirectStandardError = true, RedirectStandardOutput = true });
            for (int i = 0; i < 100; i++)
            {
                try { using var probe = new TcpClient(); await probe.ConnectAsync(IPAddress.Loopback, ftpPort); break; }
                catch (SocketException) { await Task.Delay(50); }
            }
        }
        return new StandInDevice { Client = client, Vm = vm, Root = root, FtpHost = ftp == null ? null : $"127.0.0.1:{ftpPort}", _ftp = ftp };
    }

    private static async Task<int> WaitExitAsync(Process p)
    {
        await p.WaitForExitAsync();
        return p.ExitCode;
    }

    public static async Task WaitForAsync(Func<bool> condition, int ms = 8000)
    {
        var clock = Stopwatch.StartNew();
        while (!condition() && clock.ElapsedMilliseconds < ms) await Task.Delay(30);
    }

    public void Dispose()
    {
        Client.Disconnect();
        try { _ftp?.Kill(); _ftp?.WaitForExit(2000); } catch (InvalidOperationException) { }
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

public class StillsTests
{
    private static List<string> Names(DownloadWindow w) =>
        ((System.Collections.IEnumerable)w.FileListGrid.ItemsSource!).Cast<FtpFileInfo>().Select(f => f.Name).ToList();

    /// <summary>Double-clicks the row of the named entry, as the user opens a folder.</summary>
    private static void DoubleClick(DownloadWindow w, string name)
    {
        w.UpdateLayout();
        var row = w.GetVisualDescendants().OfType<DataGridRow>().First(r => (r.DataContext as FtpFileInfo)?.Name == name);
        var centre = row.TranslatePoint(new Point(40, row.Bounds.Height / 2), w)!.Value;
        w.MouseDown(centre, MouseButton.Left);
        w.MouseUp(centre, MouseButton.Left);
        w.MouseDown(centre, MouseButton.Left);
        w.MouseUp(centre, MouseButton.Left);
    }

    [Fact]
    public Task FilesListsTheStorageDownloadsAFileAndRefusesADeleteWhileRecording() => UiThread.RunAsync(async () =>
    {
        using var device = await StandInDevice.StartAsync(withFtp: true);
        string downloads = Directory.CreateTempSubdirectory("pv-dl-").FullName;
        MainWindow.DownloadDir = downloads;
        var window = new DownloadWindow(device.FtpHost ?? "127.0.0.1:1", "Stand-in", device.Vm);
        if (device.FtpHost == null)
        {
            // No FTP server here: the window's parser reads a listing as the device sends it.
            var entry = window.ParseFtpLine("-rw-r--r--   1 root     root       300000 Mar 05 14:30 clip 1.mp4");
            Assert.Equal(("clip 1.mp4", 300000L, false), (entry!.Name, entry.Size, entry.IsDirectory));
            Assert.True(window.ParseFtpLine("drwxr-xr-x   2 root     root         4096 Jan 02  2024 videos 1")!.IsDirectory);
            Assert.Null(window.ParseFtpLine("total 8"));
            return;
        }
        window.Show();
        await StandInDevice.WaitForAsync(() => Names(window).Contains("sdcard"));
        DoubleClick(window, "sdcard");
        await StandInDevice.WaitForAsync(() => Names(window).Contains("videos 1"));
        Assert.Contains("images", Names(window));
        DoubleClick(window, "videos 1");
        await StandInDevice.WaitForAsync(() => Names(window).Contains("clip1.mp4"));

        var clip = ((System.Collections.IEnumerable)window.FileListGrid.ItemsSource!).Cast<FtpFileInfo>().Single(f => f.Name == "clip1.mp4");
        window.FileListGrid.SelectedItem = clip;
        window.DownloadButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        string local = Path.Combine(downloads, "clip1.mp4");
        await StandInDevice.WaitForAsync(() => window.StatusText.Text!.StartsWith("Download finished"));
        Assert.Equal(File.ReadAllBytes(Path.Combine(device.Root, "sdcard", "videos 1", "clip1.mp4")), File.ReadAllBytes(local));

        // The device reports recording: the delete is refused and the file stays.
        await device.Client.SendJsonAsync("{\"id\":\"recordStart\",\"type\":\"set\",\"value\":[0]}");
        await StandInDevice.WaitForAsync(() => device.Vm.IsRecordActive);
        window.FileListGrid.SelectedItem = clip;
        window.DeleteMenuItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.Equal("Delete not allowed while recording", window.StatusText.Text);
        await Task.Delay(300);
        Assert.True(File.Exists(Path.Combine(device.Root, "sdcard", "videos 1", "clip1.mp4")));
        window.Close();
        Directory.Delete(downloads, true);
    });

    [Fact]
    public Task StillsLoadOneImageIntoASlotAndAFolderIntoConsecutiveSlots() => UiThread.RunAsync(async () =>
    {
        using var device = await StandInDevice.StartAsync(withFtp: true);
        if (device.FtpHost == null) return;
        var reported = new List<(int Index, string Path)>();
        device.Vm.StillInfoReceived += (i, p) => reported.Add((i, p));
        // One image: slot 2 (device index 1) is set to the image's device path.
        var one = new StillsLoader.StillLoadItem(1, 2, "/mnt/sdcard/images/logo.png", StandInDevice.Png.Length);
        var result = await StillsLoader.LoadSequenceAsync(device.Vm, new[] { one }, null, CancellationToken.None);
        Assert.Equal(1, result.Confirmed);
        Assert.Contains((1, "/mnt/sdcard/images/logo.png"), reported);

        // A folder found on the storage: its three images go into slots 5, 6 and 7.
        Assert.Null(await StillsLoader.LoadAllAsync(device.Vm, device.FtpHost, "show", 5, CancellationToken.None));
        foreach (var (index, name) in new[] { (4, "1.png"), (5, "2.png"), (6, "3.png") })
            Assert.Contains((index, "/mnt/sdcard/images/show/" + name), reported);
    });
}
