/*
 * Round pan/tilt pad of the PTZ window. Dragging the knob with the left button reports the
 * deflection as x (right positive) and y (up positive), each -1..1 inside the unit circle; letting
 * go or losing the capture returns the knob to the centre. Moved reports the deflection with
 * DeadZone applied; JoystickChanged reports it rounded to PanStep/TiltStep unless RawJoystick is
 * set, and (0, 0) on release; Released fires once per release. Modifiers holds the keys of the
 * last pointer event.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace PelbeVel.Controls;

public class PtzJoystick : Control
{
    private const double PadSize = 120;
    private const double KnobRadius = 14;

    public static readonly StyledProperty<Thickness> PaddingProperty =
        Decorator.PaddingProperty.AddOwner<PtzJoystick>();

    public static readonly StyledProperty<double> PanStepProperty =
        AvaloniaProperty.Register<PtzJoystick, double>(nameof(PanStep), 0.1);

    public static readonly StyledProperty<double> TiltStepProperty =
        AvaloniaProperty.Register<PtzJoystick, double>(nameof(TiltStep), 0.1);

    public static readonly StyledProperty<double> ZoomStepProperty =
        AvaloniaProperty.Register<PtzJoystick, double>(nameof(ZoomStep), 0.1);

    public static readonly StyledProperty<double> HorizontalReleaseOffsetProperty =
        AvaloniaProperty.Register<PtzJoystick, double>(nameof(HorizontalReleaseOffset));

    public static readonly StyledProperty<bool> RawJoystickProperty =
        AvaloniaProperty.Register<PtzJoystick, bool>(nameof(RawJoystick));

    private bool _dragging;
    private double _x;
    private double _y;

    static PtzJoystick()
    {
        AffectsMeasure<PtzJoystick>(PaddingProperty);
        AffectsRender<PtzJoystick>(HorizontalReleaseOffsetProperty);
    }

    /// <summary>Pan and tilt deflection (x, y), each -1..1; (0, 0) on release.</summary>
    public event Action<double, double>? Moved;
    /// <summary>Like Moved; with RawJoystick the values are not rounded to PanStep/TiltStep.</summary>
    public event Action<double, double>? JoystickChanged;
    public event Action? Released;

    public Thickness Padding
    {
        get => GetValue(PaddingProperty);
        set => SetValue(PaddingProperty, value);
    }

    /// <summary>Without RawJoystick, x is rounded to a multiple of this step (0 keeps it as is).</summary>
    public double PanStep
    {
        get => GetValue(PanStepProperty);
        set => SetValue(PanStepProperty, value);
    }

    /// <summary>Without RawJoystick, y is rounded to a multiple of this step (0 keeps it as is).</summary>
    public double TiltStep
    {
        get => GetValue(TiltStepProperty);
        set => SetValue(TiltStepProperty, value);
    }

    /// <summary>Step of the zoom drive that sits beside the pad; the pad itself does not zoom.</summary>
    public double ZoomStep
    {
        get => GetValue(ZoomStepProperty);
        set => SetValue(ZoomStepProperty, value);
    }

    /// <summary>Pixels the knob rests to the right (negative: left) of the centre when released.</summary>
    public double HorizontalReleaseOffset
    {
        get => GetValue(HorizontalReleaseOffsetProperty);
        set => SetValue(HorizontalReleaseOffsetProperty, value);
    }

    /// <summary>JoystickChanged reports the deflection without step rounding.</summary>
    public bool RawJoystick
    {
        get => GetValue(RawJoystickProperty);
        set => SetValue(RawJoystickProperty, value);
    }

    /// <summary>Deflections smaller than this (per axis) report 0.</summary>
    public double DeadZone { get; set; }

    /// <summary>Keys held at the last pointer event on the pad.</summary>
    public KeyModifiers Modifiers { get; private set; }

    protected override Size MeasureOverride(Size availableSize)
        => new(PadSize + Padding.Left + Padding.Right, PadSize + Padding.Top + Padding.Bottom);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Modifiers = e.KeyModifiers;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _dragging = true;
        e.Pointer.Capture(this);
        e.Handled = true;
        Deflect(e.GetPosition(this));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        Modifiers = e.KeyModifiers;
        if (_dragging) Deflect(e.GetPosition(this));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        Modifiers = e.KeyModifiers;
        if (!_dragging) return;
        e.Pointer.Capture(null);
        Release();
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        if (_dragging) Release();
    }

    public override void Render(DrawingContext context)
    {
        var centre = new Point(Bounds.Width / 2, Bounds.Height / 2);
        double travel = PadSize / 2 - KnobRadius;
        context.DrawEllipse(new SolidColorBrush(Color.Parse("#1C2030")), new Pen(new SolidColorBrush(Color.Parse("#3A4260")), 2),
            centre, PadSize / 2, PadSize / 2);
        var line = new Pen(new SolidColorBrush(Color.Parse("#3A4260")), 1);
        context.DrawLine(line, centre - new Point(travel, 0), centre + new Point(travel, 0));
        context.DrawLine(line, centre - new Point(0, travel), centre + new Point(0, travel));
        var knob = _dragging ? centre + new Point(_x * travel, -_y * travel) : centre + new Point(HorizontalReleaseOffset, 0);
        context.DrawEllipse(new SolidColorBrush(Color.Parse(_dragging ? "#FFD640" : "#A06208")), null, knob, KnobRadius, KnobRadius);
    }

    private void Deflect(Point position)
    {
        double travel = PadSize / 2 - KnobRadius;
        var centre = new Point(Bounds.Width / 2, Bounds.Height / 2);
        double x = (position.X - centre.X) / travel;
        double y = (centre.Y - position.Y) / travel;
        // Outside the circle the knob stays on its rim, in the pointer's direction.
        double length = Math.Sqrt(x * x + y * y);
        if (length > 1) { x /= length; y /= length; }
        _x = x;
        _y = y;
        InvalidateVisual();

        double mx = Math.Abs(x) < DeadZone ? 0 : x;
        double my = Math.Abs(y) < DeadZone ? 0 : y;
        Moved?.Invoke(mx, my);
        if (RawJoystick) JoystickChanged?.Invoke(mx, my);
        else JoystickChanged?.Invoke(Round(mx, PanStep), Round(my, TiltStep));
    }

    private void Release()
    {
        _dragging = false;
        _x = _y = 0;
        InvalidateVisual();
        Released?.Invoke();
        JoystickChanged?.Invoke(0, 0);
    }

    private static double Round(double value, double step) => step > 0 ? Math.Round(value / step) * step : value;
}
