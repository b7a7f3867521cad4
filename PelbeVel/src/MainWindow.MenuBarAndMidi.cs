/*
 * Builds and maintains the window's bottom bar and relays MIDI controller traffic to and from the
 * device. BuildMenuBottomBar creates one button per group: a plain button when the group has one
 * shown module, a flyout button otherwise, plus a "More" button for hidden modules. The buttons
 * and dots it creates are stored in _bottomBarItems and _bottomBarGroupDots, which
 * RefreshBottomBarState later walks to update dots and tooltips, so BuildMenuBottomBar must run
 * first. Flyouts are rebuilt on every click, so their open dots and enabled state reflect the
 * moment they are shown. The remaining handlers forward fader moves, refresh LEDs from program,
 * preview and main state, and re-send audio mixer enable toggles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Melanchall.DryWetMidi.Core;
using PelbeVel.Controls;

namespace PelbeVel;

public partial class MainWindow : Window
{
    private static readonly DateTime ExpiryDate = new DateTime(2086, 10, 31);

    public static string DownloadDir { get; set; } = string.Empty;

    public static string PresetBrowserPath { get; set; } = string.Empty;

    public static int AnimationDuration { get; set; } = 600;

    public static string AnimationListPath { get; set; } = string.Empty;

    // The bottom bar groups with the line drawing of their icon.
    private static readonly (string Group, string Icon)[] BottomBarGroups =
    {
        ("Audio", "M6 3 V21 M12 3 V21 M18 3 V21 M3 15 H9 M9 8 H15 M15 13 H21"),
        ("Automation", "M4 6 L5.5 7.5 L8 5 M4 12 L5.5 13.5 L8 11 M4 18 L5.5 19.5 L8 17 M11 6 H20 M11 12 H20 M11 18 H20"),
        ("Media", "M3 5 H21 V19 H3 Z M3 16 L9 10 L14 15 L17 12 L21 16 M15.5 7 A1.5 1.5 0 1 1 15.49 7 Z"),
        ("PTZ", "M5 4 H16 V12 H5 Z M16 6 L21 4 V12 L16 10 M10.5 12 V16 M7 16 H14 V18 H7 Z M4 21 H17"),
        ("Remote", "M12 3 A9 9 0 1 1 11.99 3 Z M3 12 H21 M12 3 C8 7 8 17 12 21 M12 3 C16 7 16 17 12 21"),
        ("Settings", "M4 6 H20 M4 12 H20 M4 18 H20 M8 4 V8 M15 10 V14 M10 16 V20"),
        ("Video", "M3 7 H15 V17 H3 Z M15 10 L21 7 V17 L15 14 Z")
    };

    private static readonly IBrush OpenDotBrush = new SolidColorBrush(Color.Parse("#3FB950"));

    private static readonly IBrush GroupLabelBrush = new SolidColorBrush(Color.Parse("#8A8F9C"));

    private static readonly Thickness MenuButtonPadding = new Thickness(16, 5);

    // The bottom bar is built as a menu: a button per group whose flyout lists its modules,
    // coloured dots marking the ones that are on, and a "More" button at the end when modules are hidden.
    private void BuildMenuBottomBar()
    {
        // Groups are visited in SortedBottomBarGroups order, so the buttons appear left to right
        // in that order.
        foreach (var (group, _) in SortedBottomBarGroups)
        {
            var modules = ModulesOfGroup(group);
            // Groups with no shown module are skipped entirely.
            if (modules.Count == 0) continue;

            if (modules.Count == 1)
            {
                // A group with a single module is a plain button: one click opens it, no flyout needed.
                var module = modules[0];
                var dot = CreateOpenDot();
                dot.Margin = new Thickness(2, 0, 0, 0);
                dot.VerticalAlignment = VerticalAlignment.Center;
                // SetShowOnDisabled lets the connect-first tooltip still appear while
                // BindConnection has the button disabled.
                var button = new Button { Content = MenuButtonContent(module.Title, false, dot), Padding = MenuButtonPadding, MinWidth = MenuButtonMinWidth, HorizontalContentAlignment = HorizontalAlignment.Center, IsTabStop = false };
                ToolTip.SetShowOnDisabled(button, true);
                button.Click += (_, _) => module.Open();
                BindConnection(button, module);
                // Registering the module, button and dot here is what lets RefreshBottomBarState
                // update this button's dot and tooltip later.
                _bottomBarItems.Add((module, button, dot));
                MenuBottomBar.Children.Add(button);
            }
            else
            {
                var dot = CreateOpenDot();
                dot.Margin = new Thickness(2, 0, 0, 0);
                dot.VerticalAlignment = VerticalAlignment.Center;
                // Unlike a single-module button, a group button is never disabled, so its flyout
                // can always open and show which entries need a connection.
                var button = new Button { Content = MenuButtonContent(group, true, dot), Padding = MenuButtonPadding, MinWidth = MenuButtonMinWidth, HorizontalContentAlignment = HorizontalAlignment.Center, IsTabStop = false };
                button.Click += (_, _) =>
                {
                    // The flyout is created inside the click handler rather than once, so
                    // CreateMenuItem reads IsOpen and IsConnected fresh each time it opens.
                    var flyout = new MenuFlyout { Placement = PlacementMode.Top };
                    foreach (var module in modules) flyout.Items.Add(CreateMenuItem(module));
                    flyout.ShowAt(button);
                };
                // Only the group's dot is stored, not its button; RefreshBottomBarState recomputes
                // this dot from the group's modules.
                _bottomBarGroupDots.Add((group, dot));
                MenuBottomBar.Children.Add(button);
            }
        }

        // The check runs once, at build time, so the "More" button exists only if some module was
        // hidden when the bar was built.
        if (HiddenBottomBarModules().Count > 0)
        {
            var dot = CreateOpenDot();
            dot.Margin = new Thickness(2, 0, 0, 0);
            dot.VerticalAlignment = VerticalAlignment.Center;
            var more = new Button { Content = MenuButtonContent("More", true, dot), Padding = MenuButtonPadding, MinWidth = MenuButtonMinWidth, HorizontalContentAlignment = HorizontalAlignment.Center, IsTabStop = false };
            SetupMoreButton(more);
            more.Click += (_, _) => ShowHiddenItemsFlyout(more);
            MenuBottomBar.Children.Add(more);
        }
    }

    // Modules that are available but not enabled for the menu bottom bar, sorted by title.
    private List<BottomBarModule> HiddenBottomBarModules() =>
        _bottomBarModules.Where(m => IsBottomBarModuleAvailable(m) && !IsBottomBarModuleEnabled(m))
                         .OrderBy(m => m.Title, StringComparer.CurrentCultureIgnoreCase).ToList();

    // The "More" button is only enabled while connected; otherwise its tooltip asks to connect first.
    private void SetupMoreButton(Control button)
    {
        ToolTip.SetShowOnDisabled(button, true);
        // The binding tracks IsConnected on viewModel, so the button enables and disables itself
        // as the connection changes without a refresh call.
        button.Bind(InputElement.IsEnabledProperty, new Binding("IsConnected") { Source = viewModel });
        button.Bind(ToolTip.TipProperty, new Binding("IsConnected")
        {
            Source = viewModel,
            Converter = new Avalonia.Data.Converters.FuncValueConverter<bool, string>(connected => connected ? "Hidden items" : "Hidden items – connect to a device first")
        });
    }

    // Opens the flyout of the modules hidden from the menu bottom bar; picking one opens it.
    private void ShowHiddenItemsFlyout(Control target)
    {
        var flyout = new MenuFlyout { Placement = PlacementMode.Top };
        AddHiddenItems(flyout.Items);
        flyout.ShowAt(target);
    }

    // Hidden modules by group, each group under a non-clickable label, followed by a "Choose items…"
    // entry that opens the settings tab when includeChoose is set.
    private void AddHiddenItems(ItemCollection items, bool includeChoose = true)
    {
        var hidden = HiddenBottomBarModules();
        // Hidden modules are regrouped in the same group order as the bar, and each group keeps
        // the title order from HiddenBottomBarModules.
        foreach (var (group, _) in SortedBottomBarGroups)
        {
            var modules = hidden.Where(m => m.Group == group).ToList();
            if (modules.Count == 0) continue;

            // A separator is added only when something precedes it, so the first group label is
            // never preceded by a separator.
            if (items.Count > 0) items.Add(new Separator());
            items.Add(new MenuItem
            {
                Header = new TextBlock { Text = GroupLabel(group), FontSize = 11, Foreground = GroupLabelBrush },
                IsEnabled = false
            });
            foreach (var module in modules)
                items.Add(CreateMenuItem(module));
        }

        if (!includeChoose) return;
        // With no hidden modules, the list holds only the "Choose items…" entry with no separator
        // above it.
        if (items.Count > 0) items.Add(new Separator());
        var chooseItems = new MenuItem { Header = "Choose items…" };
        chooseItems.Click += (_, _) => OpenSettingsTab("Bottom Bar");
        items.Add(chooseItems);
    }

    // A menu button's content: the module name with a flyout marker and the "open" dot at its end.
    private static Control MenuButtonContent(string text, bool chevron, Control dot)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        // CreateChevron(7) is added only for flyout buttons, so single-module buttons show just
        // the title and dot.
        if (chevron) content.Children.Add(CreateChevron(7));
        content.Children.Add(dot);
        return content;
    }

    // A flyout entry: the module's icon, its name and a small coloured dot when it is open.
    private MenuItem CreateMenuItem(BottomBarModule module)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        stack.Children.Add(new TextBlock { Text = module.Title, VerticalAlignment = VerticalAlignment.Center });
        // The dot is added only when the module is open at the moment the flyout is built; it does
        // not update while the flyout stays open.
        if (module.IsOpen())
        {
            var dot = CreateOpenDot();
            dot.IsVisible = true;
            dot.VerticalAlignment = VerticalAlignment.Center;
            dot.HorizontalAlignment = HorizontalAlignment.Left;
            dot.Margin = new Thickness(0);
            stack.Children.Add(dot);
        }

        // The enabled state is a one-time value, not a binding: an entry needing a connection is
        // disabled when offline and gets the tooltip below.
        var item = new MenuItem { Header = stack, Icon = CreateIcon(module.IconData, 15), IsEnabled = !module.NeedsConnection || viewModel.IsConnected };
        if (module.NeedsConnection && !viewModel.IsConnected)
            ToolTip.SetTip(item, "Connect to a device first");
        item.Click += (_, _) => module.Open();
        return item;
    }

    /// <summary>
    /// Unlike HiddenBottomBarModules, this filters by IsBottomBarModuleShown, so the bar and the
    /// "More" list draw on different sets.
    /// </summary>
    private List<BottomBarModule> ModulesOfGroup(string group) =>
        _bottomBarModules.Where(m => m.Group == group && IsBottomBarModuleShown(m))
                         .OrderBy(m => m.Title, StringComparer.CurrentCultureIgnoreCase).ToList();

    // A line drawing with light grey strokes at the given size.
    private static Control CreateIcon(string data, double size) => new Avalonia.Controls.Shapes.Path
    {
        Data = Geometry.Parse(data),
        Stroke = Brushes.LightGray,
        StrokeThickness = 1.6,
        StrokeLineCap = PenLineCap.Round,
        StrokeJoin = PenLineJoin.Round,
        Width = size,
        Height = size,
        Stretch = Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Center
    };

    // The little flyout marker at the end of a menu button's content.
    private static Control CreateChevron(double width) => new Avalonia.Controls.Shapes.Path
    {
        Data = Geometry.Parse("M0 0 L8 0 L4 5 Z"),
        Fill = Brushes.LightGray,
        Width = width,
        Height = width * 5 / 8,
        Stretch = Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    // The green dot marking a module that is on; hidden by default, shown from RefreshBottomBarState.
    private static Control CreateOpenDot() => new Avalonia.Controls.Shapes.Ellipse
    {
        Width = 6,
        Height = 6,
        Fill = OpenDotBrush,
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(0, 3, 4, 0),
        IsVisible = false,
        IsHitTestVisible = false
    };

    /// <summary>
    /// Modules that don't need a connection are left always enabled; otherwise IsEnabled follows
    /// viewModel.IsConnected live.
    /// </summary>
    private void BindConnection(Control control, BottomBarModule module)
    {
        if (module.NeedsConnection)
            control.Bind(InputElement.IsEnabledProperty, new Binding("IsConnected") { Source = viewModel });
    }

    // Highlights the menu bottom bar: the modules that are on show their green dot, the groups with a module on get one too,
    // and the tooltips say when a device must be connected first.
    private void RefreshBottomBarState()
    {
        var connected = viewModel.IsConnected;
        foreach (var item in _bottomBarItems)
        {
            var (module, control, dot) = item;
            // Only single-module buttons are in _bottomBarItems; their dot mirrors IsOpen on each
            // refresh.
            if (dot is not null) dot.IsVisible = module.IsOpen();
            // The connect-first message wins over the URL; for example, a connected "Web Panel"
            // with a URL set gets "Web Panel: " plus that URL, and with no URL it gets just its
            // title.
            var tip = module.NeedsConnection && !connected ? module.Title + " – connect to a device first"
                : module.Title == "Web Panel" && !string.IsNullOrEmpty(viewModel.WebPanelUrl) ? module.Title + ": " + viewModel.WebPanelUrl
                : module.Title;
            ToolTip.SetTip(control, tip);
        }
        foreach (var (group, dot) in _bottomBarGroupDots)
            dot.IsVisible = ModulesOfGroup(group).Any(m => m.IsOpen());
    }

    private void OnAudioMeterSettingChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "IsAudioMeterEnabled")
            UpdateAudioMeterPolling();
    }

    private void OnClientDisconnected()
    {
        // The UI work is posted to Dispatcher.UIThread, so it runs on the UI thread whichever
        // thread raises the disconnect.
        Dispatcher.UIThread.Post(() => HandleDisconnectedUi());
    }

    private async Task SendJsonToDeviceAsync(string json)
    {
        await client.SendJsonAsync(json);
    }

    // A MIDI fader moved: forwards its level to the audio mixer source it is mapped to.
    private void OnFaderMoved(int faderNumber, double db)
    {
        // Fader numbers are 1-based: fader 1 reads FaderMappings[0]; 0 or anything above the
        // mapping count is ignored.
        if (faderNumber < 1 || faderNumber > viewModel.FaderMappings.Count) return;

        var mapping = viewModel.FaderMappings[faderNumber - 1];
        switch (mapping.SelectedKind)
        {
            case FaderSourceKind.AudioMixerFader:
                // A fader mapped to a mixer source with no selected source id sends nothing.
                if (mapping.SelectedSourceId is int sourceId)
                    viewModel.RequestSetAudioMixerFader(sourceId, db);
                break;
            case FaderSourceKind.AudioMixerHeadphone:
                // For the headphone mapping, the dB value goes through ScaleDb with the ranges -75
                // to 10 and -31 to 0 rather than being sent as is.
                var headphone = ScaleDb(db, -75, 10, -31, 0);
                viewModel.RequestSetAudioMixerHeadphone(headphone);
                break;
        }
    }

    // Brings all controller LEDs up to date and asks the device for the current program and preview.
    private async void RefreshControllerLeds()
    {
        // LEDs are first set from the state already held in viewModel, so they update even when
        // the device is offline.
        RefreshApcPgmLed(viewModel.ActivePgm);
        RefreshApcPvwLed(viewModel.ActivePvw);
        RefreshMainButtonLeds();
        MidiMappingStore.ApplyAllLeds();
        // When not connected, the method returns after the local refresh and sends no requests.
        if (!client.IsConnected) return;
        // Both index queries are sent one after another, each awaited before the next.
        await client.SendJsonAsync("{\"id\":\"pgmIndex\",\"type\":\"get\"}");
        await client.SendJsonAsync("{\"id\":\"pvwIndex\",\"type\":\"get\"}");
    }

    private void OnActivePgmChanged(int? value)
    {
        RefreshApcPgmLed(value);
    }

    private void OnActivePvwChanged(int? value)
    {
        RefreshApcPvwLed(value);
    }

    private void OnMainStatePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these three property names refresh the main button LEDs; other property changes are
        // ignored.
        if (e.PropertyName == "IsLiveActive" || e.PropertyName == "IsRecordActive" || e.PropertyName == "IsIsoActive")
            RefreshMainButtonLeds();
    }

    // The device reported an audio mixer source's enable state; a pending toggle sends the opposite value.
    private void OnAudioMixerEnableReceived(int sourceId, int currentValue)
    {
        // The LEDs always follow the reported value, whether or not a toggle was pending.
        UpdateAudioMixerEnableLeds(sourceId, currentValue);
        // Remove returns false when no toggle was pending, so each pending toggle sends at most
        // one set request, and later reports for that source only update LEDs.
        if (!_pendingAudioMixerToggle.Remove(sourceId)) return;

        // Example: source 4 reported as 0 sends value [4,1]; reported as 1 or any other non-zero
        // value, it sends [4,0].
        var newValue = currentValue == 0 ? 1 : 0;
        _ = client.SendJsonAsync($"{{\"id\":\"audioMixerEnable\",\"type\":\"set\",\"value\":[{sourceId},{newValue}]}}");
    }

    private void OnDeviceIdChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "DeviceId")
        {
            // Clearing the device the mappings were loaded for comes before
            // TryAutoLoadFaderMappings, so the load is attempted for the new device id.
            _faderMappingsLoadedForDevice = null;
            TryAutoLoadFaderMappings();
        }
    }

    private void RefreshFaderEnableLedsIfConnected()
    {
        // The fader enable LED refresh is requested only while a MIDI output is connected.
        if (MidiService.IsOutputConnected)
            RequestRefreshFaderEnableLeds();
    }
}
