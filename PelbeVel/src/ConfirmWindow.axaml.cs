/*
 * Shows a modal dialog over an owner window and reports how it closed: ShowAsync returns true from
 * the confirm button and false from Cancel, and ShowMessageAsync reuses the same window as a
 * one-button notice.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PelbeVel
{
	public partial class ConfirmWindow : Window
	{
		public ConfirmWindow()
		{
			InitializeComponent();
		}

		public static async Task<bool> ShowAsync(Window owner, string title, string message, string confirmText)
		{
			var win = new ConfirmWindow
			{
				Title = title,
				Topmost = owner.Topmost,
				MessageText = { Text = message },
			};
			win.Button_Confirm.Content = confirmText;
			// A window closed without pressing either button gives false, the default result.
			return await win.ShowDialog<bool>(owner);
		}

		public static async Task ShowMessageAsync(Window owner, string title, string message)
		{
			var win = new ConfirmWindow
			{
				Title = title,
				Topmost = owner.Topmost,
				MessageText = { Text = message },
			};
			win.Button_Confirm.Content = "OK";
			win.Button_Confirm.IsDefault = true;
			win.Button_Cancel.IsVisible = false;
			await win.ShowDialog<bool>(owner);
		}

		private void OnConfirmClick(object? sender, RoutedEventArgs e) => Close(true);

		private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(false);
	}
}
