/*
 * Audio mixer and per-channel audio settings, run headless against the switcher stand-in on
 * 127.0.0.1, joined to the program as the main window joins it (client, MainViewModel, incoming
 * message handler, command bridge). A second client sees what the switcher stores and pushes.
 * AudioKeysRig is shared with KeysTests.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PelbeVel;
using Xunit;

namespace PelbeVel.Tests;

/// <summary>The stand-in with its state.json, the program's client and main view model, and an observing client.</summary>
internal sealed class AudioKeysRig
{
    public GoStreamClient Client { get; } = new();
    public GoStreamClient Observer { get; } = new();
    public MainViewModel Vm { get; } = new(null!, null!);
    /// <summary>Everything the program sent, and everything the switcher pushed to the observer.</summary>
    public ConcurrentQueue<string> Sent { get; } = new();
    public ConcurrentQueue<GoStreamMessage> Reports { get; } = new();

    private static Task<AudioKeysRig>? _shared;
    /// <summary>Runs a test on the UI thread with the shared rig, after clearing what earlier tests recorded.</summary>
    public static Task RunAsync(Func<AudioKeysRig, Task> test) => UiThread.RunAsync(async () =>
    {
        DeviceCapabilities.SetDeviceType(3);
        var rig = await (_shared ??= StartAsync());
        await Task.Delay(50);
        rig.Sent.Clear();
        rig.Reports.Clear();
        await test(rig);
    });

    private static async Task<AudioKeysRig> StartAsync()
    {
        var rig = new AudioKeysRig();
        var incoming = new GoStreamBejovoUzenetek(rig.Vm);
        rig.Client.MessageReceived += incoming.Handle;
        rig.Observer.MessageReceived += rig.Reports.Enqueue;
        rig.Vm.OnSendJsonRequested += json => { rig.Sent.Enqueue(json); return rig.Client.SendJsonAsync(json); };
        new GoStreamCommandBridge(rig.Client, rig.Vm).RegisterAudioMixerFaderCommand();
        int port = await StandInDevice.StartSwitcherAsync(StandInDevice.SwitcherState(), Path.GetTempPath(), rig.Client);
        Assert.True(await rig.Observer.ConnectAsync("127.0.0.1", port));
        return rig;
    }

    /// <summary>Whether the switcher pushed this id with these values ("1,-12.5"): it stored a set.</summary>
    public bool Reported(string id, string values) => Reports.Any(m => m.Id == id && m.Value.ValueKind == JsonValueKind.Array
        && string.Join(",", m.Value.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.Number
            ? e.GetDouble().ToString(CultureInfo.InvariantCulture) : e.ToString())) == values);

    public Task Get(string id) => Client.SendJsonAsync($"{{\"id\":\"{id}\",\"type\":\"get\"}}");
}

public class AudioTests
{
    /// <summary>The mixer window with a strip for every channel of the device's list.</summary>
    private static async Task<AudioMixerWindow> OpenMixerAsync(AudioKeysRig rig)
    {
        await rig.Get("audioMeterList");
        Assert.True(await UiThread.Until(() => rig.Vm.InputChannels.Count == 8 && rig.Vm.PgmChannel != null));
        var mixer = new AudioMixerWindow { DataContext = rig.Vm };
        mixer.Show();
        Dispatcher.UIThread.RunJobs();
        return mixer;
    }

    [Fact]
    public Task MixerStripsFollowTheListAndFaderMovesAndTypedValuesAreSentClamped() => AudioKeysRig.RunAsync(async rig =>
    {
        var mixer = await OpenMixerAsync(rig);
        Assert.Equal(8, mixer.FindControl<ItemsControl>("InputChannelsList")!.GetRealizedContainers().Count());
        var channel = rig.Vm.InputChannels[0];
        var strip = mixer.GetVisualDescendants().OfType<Control>().Where(c => c.DataContext == channel).ToList();

        strip.OfType<Slider>().Single(s => s.Orientation == Orientation.Vertical).Value = -12.5;
        Assert.True(await UiThread.Until(() => rig.Reported("audioMixerFader", $"{channel.ChannelId},-12.5")));

        // A typed value above +10 dB is clamped before it is sent.
        var box = strip.OfType<TextBox>().Single(t => t.IsVisible);
        box.Text = "25";
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Assert.Equal(10, channel.Volume);
        Assert.True(await UiThread.Until(() => rig.Reported("audioMixerFader", $"{channel.ChannelId},10")));
        mixer.Close();
    });

    [Fact]
    public Task GearOpensTheChannelSettingsWhereEffectChangesAreSentAndDeviceValuesShow() => AudioKeysRig.RunAsync(async rig =>
    {
        var mixer = await OpenMixerAsync(rig);
        var channel = rig.Vm.InputChannels.Single(c => c.ChannelId == 1);
        AudioSettingsWindow? opened = null;
        using var watch = Window.WindowOpenedEvent.AddClassHandler<AudioSettingsWindow>((w, _) => opened = w);
        mixer.GetVisualDescendants().OfType<Button>().Single(b => b.DataContext == channel && ToolTip.GetTip(b) is "Audio settings")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(await UiThread.Until(() => opened != null));
        var settings = (AudioSettingsViewModel)opened!.DataContext!;
        Assert.Equal(1, settings.SourceId);

        // The compressor the switcher holds for channel 1 shows; a ratio change sends the whole block.
        Assert.True(await UiThread.Until(() => settings.Compressor.Parameters[0].Value == -24));
        settings.Compressor.Parameters[1].Value = 6;
        Assert.True(await UiThread.Until(() => rig.Reported("audioMixerCompressor", "1,-24,6,10,100,0")));

        // A gate threshold set from elsewhere shows here and is not sent back.
        await rig.Observer.SendJsonAsync("{\"id\":\"audioMixerNoiseGate\",\"type\":\"set\",\"value\":[1,-42]}");
        Assert.True(await UiThread.Until(() => settings.Gate.Parameters[0].Value == -42));
        Assert.DoesNotContain(rig.Sent, j => j.Contains("audioMixerNoiseGate\",\"type\":\"set"));
        mixer.Close();
        Assert.False(opened.IsVisible);
    });
}
