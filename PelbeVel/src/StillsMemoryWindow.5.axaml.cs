using Avalonia.Controls;

namespace PelbeVel;

public partial class StillsMemoryWindow : Window
{
}
