/*
 * Four styled properties feed the paired markup, where each level value sets a bar's height in
 * layout units inside a 100-unit track and also picks its colour through a converter. Each peak
 * value goes through an offset converter to move a 1-unit marker. Changing a property updates only
 * the bindings on its own bar.
 */
using Avalonia;
using Avalonia.Controls;

namespace PelbeVel.Controls;

public partial class AudioVuMeter : UserControl
{
    /// <summary>
    /// Registered without a default, so each value starts at 0 and both bars start empty.
    /// </summary>
    public static readonly StyledProperty<double> LeftLevelProperty =
        AvaloniaProperty.Register<AudioVuMeter, double>(nameof(LeftLevel));

    public static readonly StyledProperty<double> RightLevelProperty =
        AvaloniaProperty.Register<AudioVuMeter, double>(nameof(RightLevel));

    public static readonly StyledProperty<double> LeftPeakProperty =
        AvaloniaProperty.Register<AudioVuMeter, double>(nameof(LeftPeak));

    public static readonly StyledProperty<double> RightPeakProperty =
        AvaloniaProperty.Register<AudioVuMeter, double>(nameof(RightPeak));

    public double LeftLevel
    {
        get => GetValue(LeftLevelProperty);
        set => SetValue(LeftLevelProperty, value);
    }

    public double RightLevel
    {
        get => GetValue(RightLevelProperty);
        set => SetValue(RightLevelProperty, value);
    }

    public double LeftPeak
    {
        get => GetValue(LeftPeakProperty);
        set => SetValue(LeftPeakProperty, value);
    }

    public double RightPeak
    {
        get => GetValue(RightPeakProperty);
        set => SetValue(RightPeakProperty, value);
    }

    /// <summary>
    /// Loads the markup, whose bindings find this control by ancestor type.
    /// </summary>
    public AudioVuMeter()
    {
        InitializeComponent();
    }
}
