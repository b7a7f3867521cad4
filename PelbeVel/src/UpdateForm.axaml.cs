/*
 * Dialog that shows a message and an optional link, titled Donation for one fixed donation URL and
 * Update available otherwise. The link opens through the system shell, and OK closes the window
 * with Result set to true.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using System.Diagnostics;

namespace PelbeVel
{
    public partial class UpdateForm : Window
    {
        public bool? Result { get; private set; }
        readonly string _updateUrl = string.Empty;

        public UpdateForm()
        {
            InitializeComponent();
        }

        public UpdateForm(string message, string updateUrl) : this()
        {
            // A null URL becomes empty, so the comparison and Uri.TryCreate below never receive
            // null.
            _updateUrl = updateUrl ?? string.Empty;

            TitleText.Text = _updateUrl == "https://buymeacoffee.com/examplevendor" ? "Donation" : "Update available";
            lblMessage.Text = message ?? string.Empty;

            // Only an absolute URI shows the link; empty or relative text hides the label so it
            // cannot be clicked.
            if (Uri.TryCreate(_updateUrl, UriKind.Absolute, out _))
            {
                LinkLabel.Text = _updateUrl;
                LinkLabel.IsVisible = true;
            }
            else
            {
                LinkLabel.Text = string.Empty;
                LinkLabel.IsVisible = false;
            }
        }

        void LinkLabel_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            try
            {
                _ = Process.Start(new ProcessStartInfo(_updateUrl) { UseShellExecute = true });
            }
            catch (Exception)
            {
            }
        }

        void BtnOK_Click(object? sender, RoutedEventArgs e)
        {
            // Result stays null when the window is closed any other way.
            Result = true;
            Close();
        }
    }
}
