/*
 * Holds left and right meter levels, left and right peaks, and a meter height as Avalonia styled
 * properties that markup and bindings can set and read; the class only stores these values and
 * does no clamping or conversion.
 */
using System.Diagnostics.CodeAnalysis;
using System.CodeDom.Compiler;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Markup.Xaml;

namespace PelbeVel.Controls;

public partial class AudioMixerMeter : UserControl
{
    /// <summary>
    /// Registered without a default, so each level reads 0 until set or bound.
    /// </summary>
    public static readonly StyledProperty<double> LeftLevelProperty =
        AvaloniaProperty.Register<AudioMixerMeter, double>(nameof(LeftLevel));

    public static readonly StyledProperty<double> RightLevelProperty =
        AvaloniaProperty.Register<AudioMixerMeter, double>(nameof(RightLevel));

    /// <summary>
    /// This class does not derive a peak from the levels; peaks change only when set.
    /// </summary>
    public static readonly StyledProperty<double> LeftPeakProperty =
        AvaloniaProperty.Register<AudioMixerMeter, double>(nameof(LeftPeak));

    public static readonly StyledProperty<double> RightPeakProperty =
        AvaloniaProperty.Register<AudioMixerMeter, double>(nameof(RightPeak));

    /// <summary>
    /// Defaults to 400 when unset, and like the other properties it accepts any double.
    /// </summary>
    public static readonly StyledProperty<double> MeterHeightProperty =
        AvaloniaProperty.Register<AudioMixerMeter, double>(nameof(MeterHeight), 400);

    /// <summary>
    /// Reads and writes go through GetValue and SetValue, so values set by styles or bindings are
    /// what this property returns.
    /// </summary>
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

    public double MeterHeight
    {
        get => GetValue(MeterHeightProperty);
        set => SetValue(MeterHeightProperty, value);
    }

    public AudioMixerMeter()
    {
        // Loads the control's content from its markup.
        InitializeComponent();
    }
}
