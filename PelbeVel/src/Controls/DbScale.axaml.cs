/*
 * Loads the dB scale's markup; all tick layout lives in the paired XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PelbeVel.Controls;

/// <summary>
/// Vertical dB axis covering the -60..0 dBFS range with tick labels.
/// </summary>
public partial class DbScale : UserControl
{
    public DbScale()
    {
        InitializeComponent();
    }
}
