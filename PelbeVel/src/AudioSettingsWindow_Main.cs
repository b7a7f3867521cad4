/*
 * Shows and edits one mixer channel's settings through an AudioSettingsViewModel, which sends its
 * requests through the delegate given at construction. With a MainViewModel, incoming audio effect
 * messages go to the view model, and device capability changes trigger a full re-request. Closing
 * the window removes both subscriptions and disposes the view model. ShowChannel picks the channel
 * and tab. The copy buttons build menus from CopyCandidates and call CopyFrom or CopyTo on the
 * view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace PelbeVel
{
	/// <summary>Floating window for the per-channel blocks of the audio mixer.</summary>
	public partial class AudioSettingsWindow : Window
	{
		private readonly MainViewModel _mainViewModel;
		private readonly AudioSettingsViewModel _viewModel;

		/// <summary>Standalone window without a MainViewModel.</summary>
		public AudioSettingsWindow()
		{
			InitializeComponent();
			// This constructor never subscribes OnWindowClosed, and CopyCandidates checks for
			// null, so the null main view model is never dereferenced here.
			_mainViewModel = null!;
			// The send delegate returns a completed task, so requests from this view model go
			// nowhere.
			_viewModel = new AudioSettingsViewModel(_ => System.Threading.Tasks.Task.CompletedTask);
			DataContext = _viewModel;
		}

		public AudioSettingsWindow(MainViewModel mainViewModel)
		{
			InitializeComponent();
			_mainViewModel = mainViewModel;
			_viewModel = new AudioSettingsViewModel(mainViewModel.SendJsonAsyncFromVm);
			DataContext = _viewModel;
			_mainViewModel.AudioEffectMessageReceived += OnAudioEffectMessage;
			DeviceCapabilities.Changed += OnDeviceChanged;
			// Tunnel routing lets the window see Tab before any child control does.
			AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
			Closed += OnWindowClosed;
		}

		/// <summary>Points the window at one channel and brings up the matching tab</summary>
		public void ShowChannel(int sourceId, string label)
		{
			_viewModel.SetChannel(sourceId, label);
			Title = $"Audio settings – {label}";
			// Program channels always show the limiter tab. Other channels switch to the channel
			// tab only when nothing is selected or the limiter tab is showing. For example, a
			// channel opened while the equaliser tab is open keeps that tab.
			if (_viewModel.IsPgm)
				BlocksTabControl.SelectedItem = LimiterTab;
			else if (BlocksTabControl.SelectedItem == null || BlocksTabControl.SelectedItem == LimiterTab)
				BlocksTabControl.SelectedItem = ChannelTab;
		}

		/// <summary>Source id the window currently shows</summary>
		public int SourceId => _viewModel.SourceId;

		private void OnAudioEffectMessage(GoStreamMessage msg) => _viewModel.HandleMessage(msg);

		/// <summary>
		/// Post queues RequestAll on the UI thread, whichever thread raised Changed.
		/// </summary>
		private void OnDeviceChanged() => Dispatcher.UIThread.Post(_viewModel.RequestAll);

		/// <summary>
		/// Other mixer sources the group can be copied from or to. A mic-only group
		/// is limited to the microphone sources. Channel 10010 is never offered.
		/// </summary>
		private List<(int Id, string Label)> CopyCandidates(string group)
		{
			if (_mainViewModel == null)
				return new List<(int, string)>();
			return _mainViewModel.InputChannels
				.Where(c => c.ChannelId != _viewModel.SourceId && c.ChannelId != 10010)
				.Where(c => !AudioSettingsViewModel.IsMicOnlyCopyGroup(group) || AudioSettingsViewModel.IsMicSource(c.ChannelId))
				.Select(c => (c.ChannelId, c.Label))
				.ToList();
		}

		private void OnCopyFromClick(object sender, RoutedEventArgs e)
		{
			// The button's string Tag names the setting group. Buttons without one do nothing.
			if (sender is not Button { Tag: string group } button)
				return;
			var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
			var candidates = CopyCandidates(group);
			if (candidates.Count == 0)
				menu.Items.Add(new MenuItem { Header = "No other channel", IsEnabled = false });
			foreach (var (id, label) in candidates)
			{
				var item = new MenuItem { Header = label };
				// Each menu item captures its own id from that loop iteration.
				item.Click += (_, _) => _viewModel.CopyFrom(group, id);
				menu.Items.Add(item);
			}
			menu.ShowAt(button);
		}

		private void OnCopyToClick(object sender, RoutedEventArgs e)
		{
			if (sender is not Button { Tag: string group } button)
				return;
			var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
			var panel = new StackPanel { Spacing = 4, MinWidth = 170 };
			var candidates = CopyCandidates(group);
			panel.Children.Add(new TextBlock
			{
				Text = "Copy this setting to:",
				FontWeight = Avalonia.Media.FontWeight.SemiBold,
				Margin = new Avalonia.Thickness(0, 0, 0, 4)
			});
			if (candidates.Count == 0)
				panel.Children.Add(new TextBlock { Text = "No other channel", Foreground = Avalonia.Media.Brushes.Gray });
			else
			{
				var boxes = candidates.Select(c => new CheckBox { Content = c.Label, Tag = c.Id }).ToList();
				var selectAll = new CheckBox { Content = "Select all" };
				// Select all sets every box to its own checked state. Each box's handler then
				// updates the Copy button.
				selectAll.IsCheckedChanged += (_, _) =>
				{
					foreach (CheckBox box in boxes)
						box.IsChecked = selectAll.IsChecked == true;
				};
				panel.Children.Add(selectAll);
				panel.Children.Add(new Separator { Margin = new Avalonia.Thickness(0, 2) });
				foreach (CheckBox box in boxes)
					panel.Children.Add(box);
				// Copy stays disabled until at least one target box is checked.
				var copyButton = new Button { Content = "Copy", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new Avalonia.Thickness(0, 6, 0, 0), IsEnabled = false };
				foreach (CheckBox box in boxes)
					box.IsCheckedChanged += (_, _) => copyButton.IsEnabled = boxes.Any(c => c.IsChecked == true);
				copyButton.Click += (_, _) =>
				{
					// Each box's Tag holds the channel id it was created with.
					var targets = boxes.Where(box => box.IsChecked == true).Select(box => (int)box.Tag!).ToList();
					_viewModel.CopyTo(group, targets);
					flyout.Hide();
				};
				panel.Children.Add(copyButton);
			}
			flyout.Content = panel;
			flyout.ShowAt(button);
		}

		private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
		{
			// Swallowing Tab stops the key from reaching any control inside the window.
			if (e.Key == Key.Tab)
				e.Handled = true;
		}

		private void OnWindowClosed(object? sender, EventArgs e)
		{
			// Unsubscribing from the static Changed event stops it from keeping this closed window
			// alive.
			_mainViewModel.AudioEffectMessageReceived -= OnAudioEffectMessage;
			DeviceCapabilities.Changed -= OnDeviceChanged;
			_viewModel.Dispose();
		}
	}
}
