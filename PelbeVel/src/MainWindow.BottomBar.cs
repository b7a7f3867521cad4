/*
 * Builds the window's bottom bar in three interchangeable styles (classic buttons, grouped icon
 * tiles and menus) from one module list, showing only modules the user has left enabled and the
 * current device allows. InitializeBottomBar creates the modules and their visibility items,
 * builds all three styles up front, and later only flips which container is visible when the style
 * changes. A change to module visibility or device type clears and rebuilds all three containers
 * through RebuildBottomBar. A half-second timer and connection changes call RefreshBottomBarState.
 * Modules left out stay reachable from a More button or tile and from the context menu's hidden
 * items.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using PelbeVel.Controls;

namespace PelbeVel;

public partial class MainWindow : Window
{
    private void InitializeBottomBar()
    {
        // Modules must exist first, because CreateBottomBarOtherGroups builds its visibility items
        // by filtering _bottomBarModules.
        _bottomBarModules = CreateBottomBarModules();
        CreateBottomBarOtherGroups();

        // All three styles are built once here; switching style later only changes which container
        // is visible.
        BuildClassicBottomBar();
        BuildIconBottomBar();
        BuildMenuBottomBar();
        BuildBottomBarContextMenu();

        // Every visibility checkbox, in the Settings list and in the other groups, gets the
        // handler that rebuilds the bar and saves settings.
        foreach (BottomBarSettingsItem item in viewModel.BottomBarSettingsItems
            .Concat(viewModel.BottomBarOtherGroups.SelectMany(g => g.Items)))
        {
            item.PropertyChanged += OnBottomBarSettingsItemChanged;
        }

        // The style is set and applied before the PropertyChanged handler below is attached, so
        // this first ApplyBottomBarStyle call must be explicit.
        viewModel.BottomBarStyleIndex = PeekSavedBottomBarStyle();
        ApplyBottomBarStyle();

        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.BottomBarStyleIndex)) ApplyBottomBarStyle();
            else if (e.PropertyName == nameof(MainViewModel.IsConnected)) RefreshBottomBarState();
        };

        // Media Player is hidden on viewer-only devices; rebuild the bar
        // whenever the device capabilities change that.
        bool mediaPlayerAvailable = DeviceCapabilities.Current.DeviceType != DeviceTypes.ViewerOnly;
        // The handler posts to the UI thread because the rebuild touches controls. It compares
        // against the captured flag, so it rebuilds only when the ViewerOnly state actually flips;
        // switching between two non-viewer device types does nothing.
        DeviceCapabilities.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            bool available = DeviceCapabilities.Current.DeviceType != DeviceTypes.ViewerOnly;
            if (available == mediaPlayerAvailable) return;
            mediaPlayerAvailable = available;
            RebuildBottomBar();
        });

        // Polls every 500 ms in addition to the IsConnected notification.
        _bottomBarTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _bottomBarTimer.Tick += (_, _) => RefreshBottomBarState();
        _bottomBarTimer.Start();
    }

    private void CreateBottomBarOtherGroups()
    {
        viewModel.BottomBarOtherGroups.Clear();
        // Only the group name of each SortedBottomBarGroups entry is used; the second tuple
        // element is discarded.
        foreach ((string group, _) in SortedBottomBarGroups)
        {
            if (group == "Settings") continue; // handled via BottomBarSettingsItems

            // One item per module title, sorted case-insensitively and shown by default (true); a
            // group with no modules gets no entry.
            var items = new System.Collections.ObjectModel.ObservableCollection<BottomBarSettingsItem>(
                _bottomBarModules
                    .Where(m => m.Group == group)
                    .OrderBy(m => m.Title, StringComparer.CurrentCultureIgnoreCase)
                    .Select(m => new BottomBarSettingsItem(m.Title, true)));

            if (items.Count > 0)
                viewModel.BottomBarOtherGroups.Add(new BottomBarItemGroup(GroupLabel(group), items));
        }
    }

    /// <summary>
    /// Only "Automation" is shortened; every other group name is used as its label unchanged.
    /// </summary>
    private static string GroupLabel(string group) => group == "Automation" ? "Auto" : group;

    private void OnBottomBarSettingsItemChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The flag suppresses per-item rebuilds and saves during a bulk apply; without it every
        // assignment would rebuild the bar and write settings.
        if (_applyingBottomBarSettingsItems || e.PropertyName != nameof(BottomBarSettingsItem.IsShown)) return;
        RebuildBottomBar();
        SaveSettings();
    }

    /// <summary>
    /// Settings items are opt-in, shown only if listed, while other groups are opt-out, hidden only
    /// if listed. A null list leaves its side untouched. For example, an empty settingsTitles with
    /// a null hiddenTitles hides every Settings item and changes no others.
    /// </summary>
    private void ApplySavedBottomBarSettingsItems(List<string> settingsTitles, List<string> hiddenTitles)
    {
        if (settingsTitles is null && hiddenTitles is null) return;
        _applyingBottomBarSettingsItems = true;
        try
        {
            if (settingsTitles is not null)
            {
                foreach (BottomBarSettingsItem item in viewModel.BottomBarSettingsItems)
                    item.IsShown = settingsTitles.Contains(item.Title);
            }

            if (hiddenTitles is not null)
            {
                foreach (BottomBarSettingsItem item in viewModel.BottomBarOtherGroups.SelectMany(g => g.Items))
                    item.IsShown = !hiddenTitles.Contains(item.Title);
            }
        }
        finally
        {
            // Resetting the flag in finally keeps later checkbox toggles working even if a setter
            // throws.
            _applyingBottomBarSettingsItems = false;
        }
        // One rebuild covers all assignments above; nothing is saved here.
        RebuildBottomBar();
    }

    private void RebuildBottomBar()
    {
        // The tracked items are cleared together with the containers, so later refreshes never
        // touch controls that have been removed from the bar.
        _bottomBarItems.Clear();
        _bottomBarGroupDots.Clear();
        ClassicBottomBar.Children.Clear();
        IconBottomBar.Children.Clear();
        MenuBottomBar.Children.Clear();
        BuildClassicBottomBar();
        BuildIconBottomBar();
        BuildMenuBottomBar();
        ApplyBottomBarStyle();
    }

    /// <summary>
    /// Only "Media Player" depends on the device; every other module is always available.
    /// </summary>
    private static bool IsBottomBarModuleAvailable(BottomBarModule module) =>
        module.Title != "Media Player" || DeviceCapabilities.Current.DeviceType != DeviceTypes.ViewerOnly;

    private bool IsBottomBarModuleShown(BottomBarModule module) =>
        IsBottomBarModuleAvailable(module) && IsBottomBarModuleEnabled(module);

    /// <summary>
    /// Settings modules need a matching checked item. Others use All, which is true when no item
    /// has that title, so a module without a checkbox counts as enabled; it is false only when its
    /// matching item is unchecked.
    /// </summary>
    private bool IsBottomBarModuleEnabled(BottomBarModule module)
    {
        if (module.Group == "Settings")
            return viewModel.BottomBarSettingsItems
                .Any(item => item.IsShown && item.Title == module.Title);

        return viewModel.BottomBarOtherGroups
            .SelectMany(g => g.Items)
            .All(item => item.IsShown || item.Title != module.Title);
    }

    private void ApplyBottomBarStyle()
    {
        // 0 shows Classic, 1 Icons and 2 Menus; any other index hides all three containers.
        int index = viewModel.BottomBarStyleIndex;
        ClassicBottomBar.IsVisible = index == 0;
        IconBottomBar.IsVisible = index == 1;
        MenuBottomBar.IsVisible = index == 2;

        // Re-fit the window's height to the visible style.
        MinHeight = 0;
        MaxHeight = double.PositiveInfinity;
        ClearValue(Avalonia.Layout.Layoutable.HeightProperty);
        SizeToContent = SizeToContent.Height;
        RefreshBottomBarState();
    }

    /// <summary>
    /// An index outside 1 and 2 is named "Classic" here, while an unrecognised or null name is read
    /// back as Icons below.
    /// </summary>
    private static string BottomBarStyleName(int index) => index switch
    {
        1 => "Icons",
        2 => "Menus",
        _ => "Classic",
    };

    private static int BottomBarStyleIndexOf(string name) => name switch
    {
        "Classic" => 0,
        "Menus" => 2,
        _ => 1, // Icons, also the default for anything unrecognised
    };

    /// <summary>
    /// Reads the saved bottom bar style, or Icons when none can be read.
    /// </summary>
    private static int PeekSavedBottomBarStyle()
    {
        // Any read or parse failure falls back to Icons. A null result, or a null General section,
        // passes a null name, which also maps to 1.
        try
        {
            string path = System.IO.Path.Combine(AppPaths.DataDirectory, SettingsFileName);
            if (!System.IO.File.Exists(path)) return 1;
            AppSettings saved = System.Text.Json.JsonSerializer.Deserialize(
                System.IO.File.ReadAllText(path),
                AppJsonContext.Default.AppSettings);
            return BottomBarStyleIndexOf(saved?.General?.BottomBarStyle);
        }
        catch
        {
            return 1; // the default, Icons
        }
    }

    private void BuildBottomBarContextMenu()
    {
        var menu = new ContextMenu();

        // Each menu item is paired with its index, so a click sets that style and the Opening
        // handler can tick the matching radio item.
        var styles = new[]
        {
            (Index: 0, Item: new MenuItem { Header = "Classic buttons", ToggleType = MenuItemToggleType.Radio }),
            (Index: 1, Item: new MenuItem { Header = "Icon toolbar", ToggleType = MenuItemToggleType.Radio }),
            (Index: 2, Item: new MenuItem { Header = "Menus", ToggleType = MenuItemToggleType.Radio }),
        };
        foreach ((int index, MenuItem item) in styles)
        {
            // The click saves immediately, so the chosen style persists without further action.
            item.Click += (_, _) =>
            {
                viewModel.BottomBarStyleIndex = index;
                SaveSettings();
            };
            menu.Items.Add(item);
        }

        var hiddenMenu = new MenuItem { Header = "Hidden items" };
        var chooseMenu = new MenuItem { Header = "Choose items…" };
        chooseMenu.Click += (_, _) => OpenSettingsTab("Bottom Bar");
        menu.Items.Add(new Separator());
        menu.Items.Add(hiddenMenu);
        menu.Items.Add(chooseMenu);

        // The radio state and the hidden-items submenu are rebuilt on every opening, so they
        // reflect the current style and visibility; the submenu disappears when nothing is hidden.
        menu.Opening += (_, _) =>
        {
            foreach ((int index, MenuItem item) in styles)
                item.IsChecked = viewModel.BottomBarStyleIndex == index;

            hiddenMenu.Items.Clear();
            AddHiddenItems(hiddenMenu.Items, includeChoose: false);
            hiddenMenu.IsVisible = hiddenMenu.Items.Count > 0;
        };

        BottomBarHost.ContextMenu = menu;
    }

    private void BuildClassicBottomBar()
    {
        // Classic buttons ignore groups and list all shown modules alphabetically in one row.
        foreach (BottomBarModule module in _bottomBarModules
            .Where(IsBottomBarModuleShown)
            .OrderBy(m => m.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            var button = new Button { Content = module.Title, MinWidth = module.ClassicMinWidth, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center, IsTabStop = false };
            button.Click += (_, _) => module.Open();
            BindConnection(button, module);
            // The Web Panel button's tooltip follows the view model's WebPanelUrl through a
            // binding.
            if (module.Title == "Web Panel")
                button.Bind(ToolTip.TipProperty, new Avalonia.Data.Binding(nameof(MainViewModel.WebPanelUrl)) { Source = viewModel });
            ClassicBottomBar.Children.Add(button);
        }

        // The More button exists only while at least one module is hidden.
        if (HiddenBottomBarModules().Count == 0)
            return;

        var more = new Button { Content = "More…", MinWidth = 70, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center, IsTabStop = false };
        SetupMoreButton(more);
        more.Click += (_, _) => ShowHiddenItemsFlyout(more);
        ClassicBottomBar.Children.Add(more);
    }

    private void BuildIconBottomBar()
    {
        foreach ((string group, _) in SortedBottomBarGroups)
        {
            List<BottomBarModule> modules = ModulesOfGroup(group);
            if (modules.Count == 0)
                continue;

            var panel = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, ItemSpacing = 3, LineSpacing = 3 };
            foreach (BottomBarModule module in modules)
            {
                // QR Code lives on as the Web Panel chevron's menu, not as a
                // second tile -- unless Web Panel is hidden, where there's
                // no chevron to house it.
                if (module.Title == "QR Code" && modules.Any(m => m.Title == "Web Panel"))
                    continue;

                // CreateWebTile receives the QR Code module or null; with null it returns a plain
                // tile.
                panel.Children.Add(module.Title == "Web Panel"
                    ? CreateWebTile(module, modules.FirstOrDefault(m => m.Title == "QR Code"))
                    : CreateIconTile(module));
            }

            var section = new StackPanel { Spacing = 2, Margin = new Avalonia.Thickness(6, 0, 6, 6) };
            section.Children.Add(new TextBlock { Text = GroupLabel(group), FontSize = 11, Foreground = GroupLabelBrush, Margin = new Avalonia.Thickness(2, 0, 0, 0) });
            section.Children.Add(panel);
            IconBottomBar.Children.Add(section);
        }

        // The More tile comes after every group section.
        if (HiddenBottomBarModules().Count > 0)
            IconBottomBar.Children.Add(CreateMoreTile());
    }

    /// <summary>
    /// The "More" tile that opens the hidden items, sized like an ordinary tile.
    /// </summary>
    private Control CreateMoreTile()
    {
        var tile = new Button
        {
            Width = 75,
            Height = 75,
            Padding = new Avalonia.Thickness(0),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            IsTabStop = false,
        };

        var content = new StackPanel
        {
            Spacing = 6,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        content.Children.Add(CreateIcon(IconMore, 27));
        content.Children.Add(new TextBlock { Text = "More", FontSize = 13, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center });
        tile.Content = content;
        SetupMoreButton(tile);
        tile.Click += (_, _) => ShowHiddenItemsFlyout(tile);

        var panel = new StackPanel { Spacing = 2, Margin = new Avalonia.Thickness(6, 0, 6, 6) };
        // A blank label gives the More tile the same top offset as group sections, whose tiles sit
        // under a text header.
        panel.Children.Add(new TextBlock { Text = " ", FontSize = 11, Margin = new Avalonia.Thickness(2, 0, 0, 0) });
        panel.Children.Add(tile);
        return panel;
    }

    private Control CreateIconTile(BottomBarModule module)
    {
        var content = new StackPanel
        {
            Spacing = 6,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        content.Children.Add(CreateIcon(module.IconData, 27));
        content.Children.Add(new TextBlock
        {
            Text = module.ShortName,
            FontSize = 13,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        });

        var button = new Button
        {
            Width = 75,
            Height = 75,
            Padding = new Avalonia.Thickness(0),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Content = content,
            IsTabStop = false,
        };
        // The tooltip still appears if the tile is disabled.
        ToolTip.SetShowOnDisabled(button, true);
        button.Click += (_, _) => module.Open();
        BindConnection(button, module);

        // The 12 px dot is layered over the button inside a 75 px panel.
        var dot = CreateOpenDot();
        dot.Width = 12;
        dot.Height = 12;
        dot.Margin = new Avalonia.Thickness(0, 6, 6, 0);

        var panel = new Avalonia.Controls.Panel
        {
            Width = 75,
            Height = 75,
        };
        panel.Children.Add(button);
        panel.Children.Add(dot);
        // The module, button and dot are recorded together in _bottomBarItems, which
        // RebuildBottomBar clears.
        _bottomBarItems.Add((module, button, dot));
        return panel;
    }

    /// <summary>
    /// The Web Panel tile with a chevron that opens Web Panel and QR Code
    /// as a menu.
    /// </summary>
    private Control CreateWebTile(BottomBarModule webPanel, BottomBarModule qrCode)
    {
        Control tile = CreateIconTile(webPanel);
        // Without a QR Code module the Web Panel tile has no chevron.
        if (qrCode is null) return tile;

        // The 22 px chevron sits in the tile's bottom-right corner; MinHeight 0 stops a larger
        // minimum height from enlarging it.
        const double size = 22;
        var chevron = new Button
        {
            Content = CreateChevron(8),
            Width = size,
            Height = size,
            MinHeight = 0,
            Padding = new Avalonia.Thickness(0),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
            Margin = new Avalonia.Thickness(0, 0, 1, 1),
            IsTabStop = false,
        };
        ToolTip.SetTip(chevron, "More: QR Code");
        // The chevron's connection binding follows the QR Code module, not the Web Panel.
        BindConnection(chevron, qrCode);
        chevron.Click += (_, _) =>
        {
            // A new flyout is built on each click and opens to the left of the chevron, offering
            // both Web Panel and QR Code.
            var menu = new MenuFlyout { Placement = PlacementMode.Left };
            menu.Items.Add(CreateMenuItem(webPanel));
            menu.Items.Add(CreateMenuItem(qrCode));
            menu.ShowAt(chevron);
        };

        var panel = new Avalonia.Controls.Panel();
        panel.Children.Add(tile);
        panel.Children.Add(chevron);
        return panel;
    }
}
