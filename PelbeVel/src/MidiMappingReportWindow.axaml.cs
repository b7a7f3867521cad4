/*
 * Fills the dialog's address and report controls from the constructor arguments. Both copy buttons
 * send their text through one clipboard routine, which writes plain text and puts the result in a
 * status line. Exceptions from copying are caught there, so neither handler passes them on.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;

namespace PelbeVel
{
    /// <summary>
    /// Shows the report message for an unsupported MIDI event, together with the
    /// address it should be sent to, and offers buttons to copy either of them.
    /// </summary>
    public partial class MidiMappingReportWindow : Window
    {
        public MidiMappingReportWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so InitializeComponent has created
        /// EmailText and ReportBox before their text is set.
        /// </summary>
        public MidiMappingReportWindow(string email, string reportText) : this()
        {
            EmailText.Text = email;
            ReportBox.Text = reportText;
        }

        /// <summary>Copy the e-mail address, for pasting into the recipient box.</summary>
        private async void OnCopyEmailClick(object sender, RoutedEventArgs e)
        {
            await CopyToClipboardAsync(EmailText.Text, "E-mail address copied to the clipboard.");
        }

        /// <summary>Copy the whole diagnostic message, ready to paste into an e-mail.</summary>
        private async void OnCopyClick(object sender, RoutedEventArgs e)
        {
            await CopyToClipboardAsync(ReportBox.Text, "Message copied to the clipboard.");
        }

        /// <summary>
        /// A null text is copied as an empty string. A missing clipboard or any exception leaves a
        /// failure message in CopyStatus instead of okMessage.
        /// </summary>
        private async Task CopyToClipboardAsync(string text, string okMessage)
        {
            try
            {
                // The null-conditional gives null when no top level is found, which the next check
                // handles like a missing clipboard.
                IClipboard clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard == null)
                {
                    CopyStatus.Text = "Clipboard is not available.";
                    return;
                }
                DataTransferItem item = new DataTransferItem();
                item.Set<string>(DataFormat.Text, text ?? string.Empty);
                DataTransfer transfer = new DataTransfer();
                transfer.Add(item);
                await clipboard.SetDataAsync(transfer);
                // Reached only if the await finished without throwing.
                CopyStatus.Text = okMessage;
            }
            catch (Exception)
            {
                CopyStatus.Text = "Could not copy - please select the text and copy it manually.";
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
