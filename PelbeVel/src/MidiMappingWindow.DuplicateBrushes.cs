/*
 * Keeps six dark background brushes for marking duplicate mappings, and copies the auto-listen
 * toggle's new checked value into the mapping store before saving settings.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using PelbeVel.Controls;

namespace PelbeVel;

public partial class MidiMappingWindow : Window
{
    /// <summary>
    /// Static, so the brushes are built once and shared by every window.
    /// </summary>
    private static readonly IBrush[] _duplicatePalette =
    {
        new SolidColorBrush(Color.Parse("#2E2A18")),
        new SolidColorBrush(Color.Parse("#182E28")),
        new SolidColorBrush(Color.Parse("#261830")),
        new SolidColorBrush(Color.Parse("#18262E")),
        new SolidColorBrush(Color.Parse("#301A20")),
        new SolidColorBrush(Color.Parse("#2A2410")),
    };

    private void Toggle_AutoListenMidi_PropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        // PropertyChanged fires for every toggle property; only a bool IsChecked change passes.
        if (e.Property == CustomToggle.IsCheckedProperty && e.NewValue is bool b)
        {
            MidiMappingStore.AutoListenAfterMode = b;
            // Runs after the store update so the saved settings include the new value.
            _saveSettings?.Invoke();
        }
    }
}
