/*
 * Shows the discovered devices in a single-select list with the first one preselected. A
 * double-tap or the Select button stores the chosen device and closes the window, so callers read
 * SelectedDevice afterwards.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Collections.Generic;

namespace PelbeVel
{
	public partial class IpSelectionWindow : Window
	{
		/// <summary>
		/// Stays null if the window closes without a pick.
		/// </summary>
		public DiscoveredDevice SelectedDevice { get; private set; }

		public IpSelectionWindow()
		{
			InitializeComponent();
		}

		public IpSelectionWindow(List<DiscoveredDevice> devices) : this()
		{
			IpListBox.ItemsSource = devices;
			if (devices.Count > 0)
				IpListBox.SelectedIndex = 0;
		}

		private void OnListBoxDoubleTapped(object sender, TappedEventArgs e)
		{
			SelectAndClose();
		}

		private void OnSelectClick(object sender, RoutedEventArgs e)
		{
			SelectAndClose();
		}

		private void SelectAndClose()
		{
			// With nothing selected, this leaves the window open.
			if (IpListBox.SelectedItem is DiscoveredDevice item)
			{
				SelectedDevice = item;
				Close();
			}
		}
	}
}
