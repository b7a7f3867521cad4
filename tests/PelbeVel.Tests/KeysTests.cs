/*
 * The key, DSK, multiview and I/O windows, run headless against the switcher stand-in through
 * AudioKeysRig (see AudioTests.cs): each window requests its settings and shows what the switcher
 * holds, and each change goes out as the set the switcher stores and pushes back.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelbeVel;
using Xunit;

namespace PelbeVel.Tests;

public class KeysTests
{
    [Fact]
    public Task KeyTypeChangeAndKeyCopySendTheirSets() => AudioKeysRig.RunAsync(async rig =>
    {
        // Each window takes the shared view model and sets its own settings view model as
        // DataContext.
        var window = new KeyWindow(rig.Vm);
        window.Show();
        var keys = (KeySettingsViewModel)window.DataContext!;
        var tabs = window.FindControl<TabControl>("TypesTabControl")!;
        // Until polls the condition on the UI thread, so this waits for key type 0 to arrive from
        // the device and for the tab to follow it.
        Assert.True(await UiThread.Until(() => keys.SelectedKey?.TypeIndex == 0 && tabs.SelectedIndex == 0));

        // Changing the type sends a keyType set, and the device reports it back as key index 0
        // with the name Chroma.
        keys.SelectedKey!.TypeIndex = 1;
        Assert.True(await UiThread.Until(() => rig.Reported("keyType", "0,Chroma")));
        // The tab index follows the type index, so Chroma shows the second tab.
        Assert.Equal(1, tabs.SelectedIndex);

        // With a second key reported, key 1's luma settings copied to key 2 go out for key 2.
        await rig.Observer.SendJsonAsync("{\"id\":\"keyCount\",\"type\":\"set\",\"value\":[2]}");
        // The key list grows only once the device's keyCount of 2 has been applied.
        Assert.True(await UiThread.Until(() => keys.Keys.Count == 2));
        keys.Keys[0].Luma.Clip.Value = 35;
        // Setting invert to the opposite of key 2's makes the copy a real change, and the expected
        // value is read back from key 1, not fixed.
        keys.Keys[0].Luma.Invert.IsOn = !keys.Keys[1].Luma.Invert.IsOn;
        // The copy goes from the first argument to the second, so the sets carry index 1, the
        // target key.
        keys.CopyGroup("Luma", keys.Keys[0], keys.Keys[1]);
        Assert.True(await UiThread.Until(() => rig.Reported("lumaClip", "1,35")
            && rig.Reported("lumaInvert", "1," + (keys.Keys[0].Luma.Invert.IsOn ? "1" : "0"))));
        window.Close();
    });

    [Fact]
    public Task ThePatternKeyOffersTheSwitchersWipePatterns() => AudioKeysRig.RunAsync(async rig =>
    {
        var window = new KeyWindow(rig.Vm);
        window.Show();
        var keys = (KeySettingsViewModel)window.DataContext!;
        // The names and their order must match the wipe patterns the device reports.
        Assert.True(await UiThread.Until(() => keys.WipePatterns.SequenceEqual(
            new[] { "Horizontal", "Vertical", "Diagonal", "Box", "Circle", "Diamond" })));
        window.Close();
    });

    [Fact]
    public Task DskShowsTheDeviceSourcesAndASourceChangeSendsItsSet() => AudioKeysRig.RunAsync(async rig =>
    {
        var window = new DskWindow(rig.Vm);
        window.Show();
        var dsk = (DskSettingsViewModel)window.DataContext!;
        // This waits for four channels with channel 0's fill source at id 1, as the device holds
        // it.
        Assert.True(await UiThread.Until(() => dsk.Channels.Count == 4 && dsk.Channels[0].FillSourceOption?.Id == 1));

        // The option is chosen by its Id, not its list position, and the report pairs channel
        // index 1 with source 5.
        dsk.Channels[1].FillSourceOption = dsk.Channels[1].FillSources.Single(o => o.Id == 5);
        Assert.True(await UiThread.Until(() => rig.Reported("dskFillSource", "1,5")));
        window.Close();
    });

    [Fact]
    public Task MultiviewLayoutChangeSendsItsSetAndPlacesTheWindows() => AudioKeysRig.RunAsync(async rig =>
    {
        var window = new MultiviewWindow(rig.Vm);
        window.Show();
        var multiview = (MultiviewViewModel)window.DataContext!;
        Assert.True(await UiThread.Until(() => multiview.Windows[0].Source.SelectedOption?.Id == 2));
        // In layout A window 12 is hidden; switching to layout B sends layout 1 and shows it.
        Assert.False(multiview.Windows[12].IsVisible);

        multiview.IsLayoutB = true;
        Assert.True(await UiThread.Until(() => rig.Reported("multiviewLayout", "1")));
        Assert.True(multiview.Windows[12].IsVisible);
        window.Close();
    });

    [Fact]
    public Task OutputChangeSendsItsSetAndACancelledInputModeChangeSendsNothing() => AudioKeysRig.RunAsync(async rig =>
    {
        var window = new IoSetupWindow(rig.Vm);
        window.Show();
        var io = (IoSetupViewModel)window.DataContext!;
        Assert.True(await UiThread.Until(() => io.VideoOutputs.Count == 2 && io.VideoOutputs[0].Source.SourceId == 10010));

        // The option is found by Id 2; the reported pair is what the device stores for that
        // output.
        io.VideoOutputs[0].Source.SelectedOption = io.VideoOutputs[0].Options.Single(o => o.Id == 2);
        Assert.True(await UiThread.Until(() => rig.Reported("outSource", "20001,2")));

        // The device reports input mode 0; picking another asks first, and Cancel restores 0.
        await rig.Get("inputMode");
        Assert.True(await UiThread.Until(() => io.InputMode.SelectedIndex == 0));
        ConfirmWindow? confirm = null;
        // The class handler records the confirmation window when it opens, and disposing it at the
        // end stops it catching later windows.
        using var watch = Window.WindowOpenedEvent.AddClassHandler<ConfirmWindow>((w, _) => confirm = w);
        io.InputMode.SelectedIndex = 2;
        Assert.True(await UiThread.Until(() => confirm != null));
        // Raising Click on Cancel stands for pressing the button in the dialog.
        confirm!.FindControl<Button>("Button_Cancel")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(await UiThread.Until(() => io.InputMode.SelectedIndex == 0));
        // Nothing in the sent JSON may be an inputMode set, so cancelling must send nothing and
        // not just restore the selection.
        Assert.DoesNotContain(rig.Sent, j => j.Contains("\"inputMode\",\"type\":\"set\""));
        window.Close();
    });
}
