/*
 * Handles part of the item editing window. It clears a captured switcher function so the action
 * step starts over, holds the display texts for the item's option lists, and shows a hint for the
 * chosen start mode. It also refreshes the next-day hint when a time is edited and tears down
 * capture when the window closes. The reset and close paths share the capture fields and the
 * listening state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;

namespace PelbeVel
{
    public partial class PlayoutItemEditWindow : Window
    {
        // ======================== GoStream function capture ========================

        private void ResetCapture()
        {
            // Listening is stopped first, then every captured field is cleared, so no command
            // remains until a new capture.
            StopListening();
            _capturedEvent = null;
            _selectedMode = null;
            _directCommand = null;
            _capturedScript = null;
            // Step 2 is enabled again, while the mode buttons, step box and Add button are
            // disabled until a new function is captured.
            Step2Border.IsEnabled = true;
            SetModeButtons(false, false, false);
            HighlightModeButton(null);
            StepBox.IsEnabled = false;
            StepLabel.Opacity = 0.4;
            Button_Add.IsEnabled = false;
            EventText.Text = "No function captured.";
            ComboBox_DirectCommand.SelectedItem = null;
            DirectIndexLabel.IsVisible = false;
            DirectIndexBox.IsVisible = false;
        }

        private void OnCancelCaptureClick(object sender, RoutedEventArgs e)
        {
            // Any edit is ended before the capture state is reset and the cancel is reported.
            EndEdit();
            ResetCapture();
            SetStatus("Cancelled.");
        }
        // ======================== End GoStream function capture ========================

        // ----- Item general properties -----

        private static readonly string[] KindTexts = new[] { "Video", "Action" };
        private static readonly string[] FollowTexts = new[] { "Cue next", "Play next" };
        private static readonly string[] PgmTexts = new[] { "No", "Cut", "Auto" };
        /// <summary>
        /// Array positions match the selection indices; OnStartModeChanged treats index 1 as hard
        /// start.
        /// </summary>
        private static readonly string[] StartModeTexts = new[] { "Soft start", "Hard start" };


        private void OnStartModeChanged(object sender, SelectionChangedEventArgs args)
        {
            // Any other index, including -1 when nothing is selected, shows the soft-start hint.
            StartModeHint.Text = StartModeBox.SelectedIndex == 1
                ? "Hard start interrupts the running item, exactly on time."
                : "Soft start waits for the running item to end.";
        }

        private void OnTimeValueChanged(object sender, NumericUpDownValueChangedEventArgs args)
        {
            UpdateNextDayHint();
        }

        private void OnWindowClosed(object sender, EventArgs args)
        {
            // Handlers are removed from the static GoStreamEventCapture events so they no longer
            // reach the closed window, and any running test is cancelled.
            GoStreamEventCapture.EventCaptured -= OnGoStreamEventCaptured;
            GoStreamEventCapture.EventRejected -= OnGoStreamEventRejected;
            StopListening();
            _testCts?.Cancel();
        }

    }

}
