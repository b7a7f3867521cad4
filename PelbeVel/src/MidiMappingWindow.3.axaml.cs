using Avalonia.Controls;

namespace PelbeVel
{
    /// <summary>Learn MIDI bindings, change values</summary>
    public partial class MidiMappingWindow : Window
    {
    }
}
