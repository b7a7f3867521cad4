/*
 * Handles MIDI connection changes by syncing the built-in control, then clearing the loaded-device
 * marker or loading fader mappings and refreshing lights.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PelbeVel
{
    public partial class MainWindow : Window
    {
        private void OnMidiConnectionChanged()
        {
            // Runs before the early return, so it also happens on disconnect.
            SyncBuiltInApcControl();

            // Clears only when both directions are down; one live side still loads mappings.
            if (!MidiService.IsInputConnected && !MidiService.IsOutputConnected)
            {
                _faderMappingsLoadedForDevice = null;
                return;
            }

            TryAutoLoadFaderMappings();

            // Push the current fader-enable mapping to the device as soon as it connects.
            if (MidiService.IsOutputConnected)
            {
                RequestRefreshFaderEnableLeds();
            }
        }
        private void OnBottomBarSettingsClick(object sender, RoutedEventArgs e)
        {
            OpenSettingsTab("Bottom Bar");
        }
    }
}
