/*
 * MIDI pad control and MIDI mapping against the DryWetMidi stand-in. Events are fed into the
 * virtual input port; what the program sends to the switcher is read as frames by a listener on
 * 127.0.0.1 behind the program's own GoStreamClient. The built-in APC mini control selects PGM from
 * pad note 8 and lights the pad, a fader CC sets an audio mixer level, a CC learned in the mapping
 * window toggles its switch on each press, and an exported .vumidimap file imports back.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Multimedia;
using PelbeVel;
using Xunit;

namespace PelbeVel.Tests;

public class MidiTests
{
    /// <summary>Opens the stand-in ports by name, as the MIDI tab does, with no mapping and built-in control on.</summary>
    private static void ConnectApcMini()
    {
        string name = MidiService.GetInputDeviceNames().First(MidiService.IsApcMini);
        Assert.True(MidiService.ConnectInput(name));
        Assert.True(MidiService.ConnectOutput(MidiService.GetOutputDeviceNames().First(MidiService.IsApcMini)));
        MidiMappingStore.Clear();
        MidiMappingStore.SetBuiltInApcControlEnabled(true);
        OutputDevice.Virtual.Sent.Clear();
    }

    private static void Feed(MidiEvent ev) => Assert.True(InputDevice.Virtual.Feed(ev));
    private static NoteOnEvent Note(int note, int velocity) => new((SevenBitNumber)(byte)note, (SevenBitNumber)(byte)velocity);
    private static ControlChangeEvent Cc(int number, int value) => new((SevenBitNumber)(byte)number, (SevenBitNumber)(byte)value);

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++)
            await Task.Delay(30);
        Assert.True(condition());
    }

    [Fact]
    public Task PadNote8SelectsTheFirstPgmPositionAndLightsItsLedRed() => UiThread.RunAsync(async () =>
    {
        using var sw = await LoopbackSwitcher.StartAsync();
        ConnectApcMini();
        // The main window's PGM command: the press goes through the button-action gate and sends pgmIndex.
        var pgm = new RelayCommand(p =>
        {
            var b = (ProgramButtonViewModel)p;
            _ = ButtonActionGate.RunAsync(ButtonActionTrigger.Pgm, b.Value,
                () => sw.Client.SendJsonAsync($"{{\"id\":\"pgmIndex\",\"type\":\"set\",\"value\":[{b.Value}]}}"));
        });
        var vm = new MainViewModel(pgm, new RelayCommand(_ => { }));
        SajatGombsorrendQuery.Initialize(vm);

        Feed(Note(8, 127));

        var sent = await sw.WaitForAsync("pgmIndex");
        Assert.Contains($"\"value\":[{vm.ProgramButtons[0].Value}]", Assert.Single(sent));
        Assert.Contains(OutputDevice.Virtual.Sent, e => e is NoteOnEvent n && n.NoteNumber == 8 && n.Velocity == 3);
    });

    [Fact]
    public Task FaderCcSetsTheAudioMixerLevel() => UiThread.RunAsync(async () =>
    {
        using var sw = await LoopbackSwitcher.StartAsync();
        var vm = new MainViewModel(new RelayCommand(_ => { }), new RelayCommand(_ => { }));
        new GoStreamCommandBridge(sw.Client, vm).RegisterAudioMixerFaderCommand();
        // As the main window does: a fader level becomes an audio mixer request.
        Action<int, double> onFader = (fader, db) => vm.RequestSetAudioMixerFader(fader, db);
        MidiService.AudioMixerFaderRequested += onFader;
        try
        {
            ConnectApcMini();
            Feed(Cc(48, 127));
            Assert.Contains("\"value\":[1,10.00]", Assert.Single(await sw.WaitForAsync("audioMixerFader")));
        }
        finally { MidiService.AudioMixerFaderRequested -= onFader; }
    });

    [Fact]
    public Task CcLearnedInTheMappingWindowTogglesItsSwitchOnEachPress() => UiThread.RunAsync(async () =>
    {
        using var sw = await LoopbackSwitcher.StartAsync();
        new GoStreamCommandBridge(sw.Client, new MainViewModel(new RelayCommand(_ => { }), new RelayCommand(_ => { })))
            .RegisterGenericMappingCommand();
        ConnectApcMini();
        MidiMappingStore.AutoListenAfterMode = true;
        Assert.True(GoStreamProtocol.EnsureLoaded(3));
        var window = new MidiMappingWindow();
        window.Show();

        // Step 1: listen, and the switcher reports audio source 2 switched on. An on/off switch
        // selects Toggle by itself, and auto-listen then waits for the MIDI control.
        window.FindControl<Button>("Button_WaitGoStream")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        GoStreamEventCapture.Observe(JsonSerializer.Deserialize<GoStreamMessage>(
            "{\"id\":\"audioMixerEnable\",\"type\":\"set\",\"value\":[2,1]}")!);
        await WaitUntilAsync(() => MidiCapture.IsCapturing);
        Feed(Cc(20, 127));
        Feed(Cc(20, 0));
        await WaitUntilAsync(() => MidiMappingStore.Mappings.Count == 1);
        var learned = MidiMappingStore.Mappings[0];
        Assert.Equal((ControlKind.Button, 20, true, MidiMappingMode.Toggle),
            (learned.TriggerKind, learned.TriggerNumber, learned.TriggerIsCc, learned.Mode));

        // Each press sends the other state: on → off → on.
        Feed(Cc(20, 127));
        Feed(Cc(20, 0));
        await sw.WaitForAsync("audioMixerEnable", 1);
        Feed(Cc(20, 127));
        Feed(Cc(20, 0));
        var sent = await sw.WaitForAsync("audioMixerEnable", 2);
        Assert.Equal(2, sent.Count);
        Assert.Contains("\"value\":[2,0]", sent[0]);
        Assert.Contains("\"value\":[2,1]", sent[1]);
        window.Close();
    });

    [Fact]
    public void ExportedMapImportsBackAndOtherFilesAreRefused()
    {
        string path = Path.Combine(Path.GetTempPath(), $"midi-{Guid.NewGuid():N}.vumidimap");
        string notAMap = Path.ChangeExtension(path, ".txt");
        try
        {
            MidiMappingStore.Clear();
            MidiMappingStore.AddOrReplace(new MidiMappingEntry
            {
                TriggerKind = ControlKind.Continuous, TriggerNumber = 21, InterfaceId = "audioMixerFader",
                Mode = MidiMappingMode.Fader, Values = [3, 0], TargetIndex = 1, Min = -75, Max = 10, Source = "midi"
            });
            Assert.True(MidiMappingStore.ExportToFile(path, "APC MINI"));
            MidiMappingStore.Clear();

            File.WriteAllText(notAMap, "not a mapping");
            Assert.False(MidiMappingStore.ImportFromFile(notAMap));
            Assert.True(MidiMappingStore.ImportFromFile(path));

            var back = Assert.Single(MidiMappingStore.Mappings);
            Assert.Equal(("audioMixerFader", MidiMappingMode.Fader, 21, "CC21 Ch1"),
                (back.InterfaceId, back.Mode, back.TriggerNumber, back.MidiLabel));
            Assert.Same(back, MidiMappingStore.Find("midi", ControlKind.Continuous, 0, 21, false));
        }
        finally
        {
            MidiMappingStore.Clear();
            File.Delete(path);
            File.Delete(notAMap);
        }
    }
}
