/*
 * Vertical drive slider of the PTZ window (the zoom drive): the thumb runs from -1 (bottom) to 1
 * (top) and stays where it is left. Direction reads -1, 0 or 1, with deflections under MoveStep
 * counting as stopped.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace PelbeVel.Controls;

public class PtzSlider : Slider
{
    public static readonly StyledProperty<double> MoveStepProperty =
        AvaloniaProperty.Register<PtzSlider, double>(nameof(MoveStep), 0.1);

    public static readonly StyledProperty<string> UnitProperty =
        AvaloniaProperty.Register<PtzSlider, string>(nameof(Unit), "");

    public PtzSlider()
    {
        Orientation = Orientation.Vertical;
        Minimum = -1;
        Maximum = 1;
    }

    protected override Type StyleKeyOverride => typeof(Slider);

    /// <summary>Deflection below which the drive counts as stopped.</summary>
    public double MoveStep
    {
        get => GetValue(MoveStepProperty);
        set => SetValue(MoveStepProperty, value);
    }

    /// <summary>Unit text of the driven value, for labels.</summary>
    public string Unit
    {
        get => GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    /// <summary>1 above MoveStep, -1 below -MoveStep, otherwise 0.</summary>
    public int Direction => Math.Abs(Value) < MoveStep ? 0 : Math.Sign(Value);
}
