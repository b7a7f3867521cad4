using Avalonia.Controls;

namespace PelbeVel;

public partial class SettingsWindow : Window
{
}
