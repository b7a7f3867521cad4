/*
 * Shows the device's keys in a settings window that talks to the device through a
 * KeySettingsViewModel. Key messages from MainViewModel go to the view model, and a capability
 * change makes it request every setting again. The type tab follows the selected key's TypeIndex
 * unless a caller has pinned a tab. Copy flyouts are built in code to copy one setting group, or
 * all of them, between keys. All subscriptions made in the main constructor are undone when the
 * window closes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PelbeVel.Controls;

namespace PelbeVel
{
    public partial class KeyWindow : Window
    {
        /// <summary>
        /// Null only when the parameterless constructor was used, so every use of it is
        /// null-checked.
        /// </summary>
        private readonly MainViewModel? _mainViewModel;
        private readonly KeySettingsViewModel _viewModel;
        /// <summary>
        /// The key whose PropertyChanged this window listens to, so that a change of its TypeIndex
        /// also switches the tab; it is swapped whenever SelectedKey changes.
        /// </summary>
        private KeyChannel? _watchedKey;
        /// <summary>
        /// When set, this tab index takes priority over the selected key's type; pressing a key
        /// card or opening a type combo clears it.
        /// </summary>
        private int? _requestedTypeTab;

        public KeyWindow()
        {
            InitializeComponent();
            BuildCodeParts();
            // Outgoing sends complete at once and go nowhere, and no device events are hooked up.
            _viewModel = new KeySettingsViewModel(_ => Task.CompletedTask);
            DataContext = _viewModel;
        }

        public KeyWindow(MainViewModel mainViewModel)
        {
            InitializeComponent();
            BuildCodeParts();
            FieldNavigation.Attach(this);
            _mainViewModel = mainViewModel;
            _viewModel = new KeySettingsViewModel(mainViewModel.SendJsonAsyncFromVm);
            DataContext = _viewModel;
            _mainViewModel.KeyMessageReceived += OnKeyMessage;
            DeviceCapabilities.Changed += OnDeviceChanged;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            Closed += OnWindowClosed;
            // Requested only after the message handler is attached, so replies reach
            // HandleMessage.
            _viewModel.RequestAll();
        }

        private void OnKeyMessage(GoStreamMessage msg)
        {
            _viewModel.HandleMessage(msg);
        }

        private void OnDeviceChanged()
        {
            // Posting makes RequestAll run on the UI thread, whatever thread raised Changed.
            Dispatcher.UIThread.Post(_viewModel.RequestAll);
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(KeySettingsViewModel.SelectedKey))
                return;

            // The old key's handler is removed before the new one is added, so handlers never pile
            // up and a deselected key can't move the tab.
            if (_watchedKey != null)
                _watchedKey.PropertyChanged -= OnSelectedKeyPropertyChanged;
            _watchedKey = _viewModel.SelectedKey;
            if (_watchedKey != null)
                _watchedKey.PropertyChanged += OnSelectedKeyPropertyChanged;
            SelectActiveTypeTab();
        }

        private void OnSelectedKeyPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(KeyChannel.TypeIndex))
                SelectActiveTypeTab();
        }

        public void SelectPipTab()
        {
            // This index stays in force for every later selection until the user picks a key by
            // card or combo.
            _requestedTypeTab = 3;
            SelectActiveTypeTab();
        }

        private void SelectActiveTypeTab()
        {
            if (_requestedTypeTab is { } requested)
            {
                TypesTabControl.SelectedIndex = requested;
                return;
            }

            // TypeIndex is used directly as the tab index, e.g. 2 selects tab 2; a negative index
            // keeps the current tab, falling back to tab 0 only when none is selected.
            if (_viewModel.SelectedKey is { TypeIndex: >= 0 } selectedKey)
                TypesTabControl.SelectedIndex = selectedKey.TypeIndex;
            else if (TypesTabControl.SelectedIndex < 0)
                TypesTabControl.SelectedIndex = 0;
        }

        private void OnKeyCardPressed(object? sender, PointerPressedEventArgs e)
        {
            // Cleared before SelectedKey is set, so the PropertyChanged that follows picks the tab
            // from the key's own type.
            _requestedTypeTab = null;
            if (sender is Control { DataContext: KeyChannel key })
                _viewModel.SelectedKey = key;
        }

        private void OnTypeComboOpened(object? sender, EventArgs e)
        {
            _requestedTypeTab = null;
            if (sender is Control { DataContext: KeyChannel key })
                _viewModel.SelectedKey = key;
        }

        private void OnBorderColorPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only PiP and pattern settings carry a border colour; any other DataContext gives
            // null and the press is ignored.
            var color = (sender as Control)?.DataContext switch
            {
                PipKeySettings pip => pip.BorderColor,
                PatternKeySettings pattern => pattern.BorderColor,
                _ => null
            };
            // Only the left button opens the picker; other presses stay unhandled and go on to
            // other handlers.
            if (color is null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;

            e.Handled = true;
            // The picker starts from the current colour and writes the chosen one back through
            // SetFromColor.
            ColorPickerDialog.Show(this, color.Color, color.SetFromColor);
        }

        private void OnCopyFromClick(object? sender, RoutedEventArgs e)
        {
            // The button's Tag names the setting group to copy, and a key must be selected to act
            // as the target.
            if (sender is not Button { Tag: string group } || _viewModel.SelectedKey is not { } current)
                return;

            var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
            var sources = _viewModel.Keys.Where(k => !ReferenceEquals(k, current)).ToList();
            if (sources.Count == 0)
            {
                menu.Items.Add(new MenuItem { Header = "No other key", IsEnabled = false });
            }
            else
            {
                foreach (var source in sources)
                {
                    var item = new MenuItem { Header = source.Label };
                    // Each item captures its own source and copies that group from it into the
                    // selected key.
                    item.Click += (_, _) => _viewModel.CopyGroup(group, source, current);
                    menu.Items.Add(item);
                }
            }
            menu.ShowAt((Control)sender);
        }

        private void OnCopyToClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string group } copyToButton || _viewModel.SelectedKey is not { } sourceKey)
                return;

            var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
            var panel = new StackPanel { Spacing = 4, MinWidth = 150 };
            var targets = _viewModel.Keys.Where(k => !ReferenceEquals(k, sourceKey)).ToList();
            panel.Children.Add(new TextBlock
            {
                Text = group == "All" ? "Copy all settings to:" : "Copy this setting to:",
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 0, 0, 4)
            });
            if (targets.Count == 0)
            {
                panel.Children.Add(new TextBlock { Text = "No other key", Foreground = Brushes.Gray });
                flyout.Content = panel;
                flyout.ShowAt(copyToButton);
                return;
            }

            // Each box keeps its KeyChannel in Tag, which the Copy handler casts back.
            var boxes = targets.Select(k => new CheckBox { Content = k.Label, Tag = k }).ToList();
            var selectAll = new CheckBox { Content = "Select all" };
            // Checking or unchecking "Select all" sets every box to match, which in turn raises
            // each box's handler that updates the Copy button.
            selectAll.IsCheckedChanged += (_, _) =>
            {
                foreach (var checkBox in boxes)
                    checkBox.IsChecked = selectAll.IsChecked ?? false;
            };
            // "Select all" is shown only when there are at least two targets.
            if (boxes.Count > 1)
            {
                panel.Children.Add(selectAll);
                panel.Children.Add(new Separator { Margin = new Thickness(0, 2) });
            }

            foreach (var checkBox in boxes)
                panel.Children.Add(checkBox);

            // Disabled until at least one target box is checked.
            var copyButton = new Button { Content = "Copy", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0), IsEnabled = false };
            foreach (var checkBox in boxes)
                checkBox.IsCheckedChanged += (_, _) => copyButton.IsEnabled = boxes.Any(c => c.IsChecked ?? false);
            copyButton.Click += (_, _) =>
            {
                // The same group is copied from the selected key into each checked target in turn,
                // and then the flyout closes.
                foreach (var target in boxes.Where(x => x.IsChecked ?? false).Select(g => (KeyChannel)g.Tag!))
                    _viewModel.CopyGroup(group, sourceKey, target);
                flyout.Hide();
            };
            panel.Children.Add(copyButton);
            flyout.Content = panel;
            flyout.ShowAt(copyToButton);
        }

        /// <summary>
        /// Detaches every handler added in the constructor, so the static
        /// DeviceCapabilities.Changed event and the main view model no longer reference this
        /// window, then disposes the view model.
        /// </summary>
        private void OnWindowClosed(object? sender, EventArgs e)
        {
            if (_mainViewModel != null)
            {
                _mainViewModel.KeyMessageReceived -= OnKeyMessage;
            }
            if (_watchedKey != null)
            {
                _watchedKey.PropertyChanged -= OnSelectedKeyPropertyChanged;
            }
            DeviceCapabilities.Changed -= OnDeviceChanged;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.Dispose();
        }
    }
}
