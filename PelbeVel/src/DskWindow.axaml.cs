/*
 * Connects a DskSettingsViewModel to the device: incoming DSK messages go to HandleMessage, and
 * edits go out through the send delegate given to the view model. Capability changes and
 * channel-list changes set the window classes "noSizePosition" and "singleDsk", which the XAML
 * styles use to hide the Size/Position group and the copy buttons. The copy popups are built in
 * code on each click and call CopyGroup with the button's Tag as the group name. The full
 * constructor subscribes to the events and then requests every setting; OnWindowClosed removes
 * both subscriptions and disposes the view model.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace PelbeVel
{
    public partial class DskWindow : Window
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used, so OnWindowClosed checks it
        /// before unsubscribing.
        /// </summary>
        private readonly MainViewModel _mainViewModel;
        private readonly DskSettingsViewModel _viewModel;

        // Parameterless constructor for the axaml previewer and runtime XAML loader.
        public DskWindow()
        {
            InitializeComponent();

            // The send delegate does nothing and returns a completed task, so edits made here go
            // nowhere.
            _viewModel = new DskSettingsViewModel(_ => Task.CompletedTask);
            DataContext = _viewModel;
        }

        public DskWindow(MainViewModel mainViewModel)
        {
            InitializeComponent();
            Controls.FieldNavigation.Attach(this);

            _mainViewModel = mainViewModel;
            _viewModel     = new DskSettingsViewModel(mainViewModel.SendJsonAsyncFromVm);
            DataContext    = _viewModel;

            _mainViewModel.DskMessageReceived += OnDskMessage;
            DeviceCapabilities.Changed += OnDeviceChanged;
            // A channel count of one also sets singleDsk, so the layout is recomputed whenever
            // channels are added or removed.
            _viewModel.Channels.CollectionChanged += (_, _) =>
            {
                SelectFirstChannelIfNeeded();
                ApplyDeviceLayout();
            };
            // Runs before any channels exist, so at this point singleDsk depends only on
            // caps.DskCount.
            ApplyDeviceLayout();
            Closed += OnWindowClosed;

            // Fetch current DSK settings from device
            _viewModel.RequestAll();
        }

        private void OnDskMessage(GoStreamMessage msg) => _viewModel.HandleMessage(msg);

        // A device change can arrive off the UI thread — marshal before querying the
        // layout or poking window classes.
        private void OnDeviceChanged() =>
            Dispatcher.UIThread.Post(() =>
            {
                ApplyDeviceLayout();
                _viewModel.RequestAll();
            });

        private void ApplyDeviceLayout()
        {
            var caps = DeviceCapabilities.Current;
            // The "noSizePosition" style hides every Border.sizePosition when DeviceType is 0
            // through 3 inclusive.
            Classes.Set("noSizePosition", caps.DeviceType is >= 0 and <= 3);
            Classes.Set("singleDsk", caps.DskCount == 1 || _viewModel.Channels.Count == 1);
        }

        private void SelectFirstChannelIfNeeded()
        {
            // Index -1 means no tab is selected, for example when the list fills up after starting
            // empty.
            if (ChannelsTabControl.SelectedIndex < 0 && _viewModel.Channels.Count > 0)
                ChannelsTabControl.SelectedIndex = 0;
        }

        // ── Copy popups ──────────────────────────────────────────────────────────

        private static DskChannel? ChannelOf(object? sender) =>
            (sender as Control)?.DataContext as DskChannel;

        private void OnCopyFromClick(object? sender, RoutedEventArgs e)
        {
            // The Tag names the settings group ("All", "Source", "Control", "Mask" or
            // "SizePosition"); the current channel comes from the DataContext of the tab content.
            if (sender is not Button { Tag: string group } button) return;
            if (ChannelOf(sender) is not { } current) return;

            var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
            var others = _viewModel.Channels.Where(c => c != current).ToList();
            if (others.Count == 0)
                flyout.Items.Add(new MenuItem { Header = "No other DSK", IsEnabled = false });
            foreach (var source in others)
            {
                var item = new MenuItem { Header = source.Label };
                // The direction is source into current, the reverse of OnCopyToClick.
                item.Click += (_, _) => _viewModel.CopyGroup(group, source, current);
                flyout.Items.Add(item);
            }
            flyout.ShowAt(button);
        }

        private void OnCopyToClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string group } button) return;
            if (ChannelOf(sender) is not { } current) return;

            var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
            var panel = new StackPanel { Spacing = 4, MinWidth = 150 };
            var others = _viewModel.Channels.Where(c => c != current).ToList();
            panel.Children.Add(new TextBlock
            {
                Text = group == "All" ? "Copy all settings to:" : "Copy this setting to:",
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Margin = new Avalonia.Thickness(0, 0, 0, 4)
            });
            if (others.Count == 0)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "No other DSK",
                    Foreground = Avalonia.Media.Brushes.Gray
                });
                flyout.Content = panel;
                flyout.ShowAt(button);
                return;
            }
            // Each box keeps its target channel in Tag, which the Copy handler reads back.
            var boxes = others.Select(c => new CheckBox { Content = c.Label, Tag = c }).ToList();
            var selectAll = new CheckBox { Content = "Select all" };
            // Checking or unchecking this box sets every target box to match; checking single
            // boxes never updates this box.
            selectAll.IsCheckedChanged += (_, _) =>
                { foreach (var b in boxes) b.IsChecked = selectAll.IsChecked == true; };
            // The Select all box is always created but only added when there are at least two
            // targets.
            if (boxes.Count > 1)
            {
                panel.Children.Add(selectAll);
                panel.Children.Add(new Separator { Margin = new Avalonia.Thickness(0, 2) });
            }
            foreach (var b in boxes) panel.Children.Add(b);

            var copyButton = new Button { Content = "Copy", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new Avalonia.Thickness(0, 6, 0, 0), IsEnabled = false };
            foreach (var b in boxes)
                b.IsCheckedChanged += (_, _) => copyButton.IsEnabled = boxes.Any(c => c.IsChecked == true);
            copyButton.Click += (_, _) =>
            {
                foreach (var b in boxes.Where(w => w.IsChecked == true))
                    _viewModel.CopyGroup(group, current, (DskChannel)b.Tag!);
                flyout.Hide();
            };
            panel.Children.Add(copyButton);
            flyout.Content = panel;
            flyout.ShowAt(button);
        }

        private void OnWindowClosed(object? sender, EventArgs e)
        {
            if (_mainViewModel != null) _mainViewModel.DskMessageReceived -= OnDskMessage;
            // DeviceCapabilities.Changed is a static event, so its handler must be removed or it
            // keeps a reference to this window.
            DeviceCapabilities.Changed -= OnDeviceChanged;
            _viewModel.Dispose();
        }
    }
}
