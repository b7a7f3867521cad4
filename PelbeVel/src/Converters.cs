/*
 * The value converters App.axaml registers. The meter converters take levels and peaks in the
 * 0–100 range the meters bind to; a meter's track is 100 units high unless a height is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace PelbeVel;

/// <summary>Negates a bool.</summary>
public sealed class InverseBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is bool b ? !b : value;
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is bool b ? !b : value;
}

/// <summary>Green up to 70, yellow up to 90, red above.</summary>
public sealed class VuColorConverter : IValueConverter
{
    private static readonly IBrush Green = new SolidColorBrush(Color.FromRgb(0x2E, 0xCC, 0x40));
    private static readonly IBrush Yellow = new SolidColorBrush(Color.FromRgb(0xFF, 0xDC, 0x00));
    private static readonly IBrush Red = new SolidColorBrush(Color.FromRgb(0xFF, 0x41, 0x36));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var level = Meter.Number(value);
        return level > 90 ? Red : level > 70 ? Yellow : Green;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>A peak moves its marker up from the bottom of a 100-unit track.</summary>
public sealed class PeakToOffsetConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => -Meter.Clamp(Meter.Number(value));
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>The same, in a track as high as the parameter.</summary>
public sealed class PeakToOffsetParamConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        -Meter.Clamp(Meter.Number(value)) * Meter.Height(parameter) / 100.0;
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>A level as a bar height in a track as high as the parameter (100 by default).</summary>
public sealed class VuLevelToHeightConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Meter.Clamp(Meter.Number(value)) * Meter.Height(parameter) / 100.0;
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Level and track height to bar height.</summary>
public sealed class VuLevelToHeightMultiConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
        values.Count < 2 ? 0.0 : Meter.Clamp(Meter.Number(values[0])) * Meter.Number(values[1]) / 100.0;
}

/// <summary>Peak and track height to the marker's upward offset.</summary>
public sealed class PeakToOffsetMultiConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
        values.Count < 2 ? 0.0 : -Meter.Clamp(Meter.Number(values[0])) * Meter.Number(values[1]) / 100.0;
}

/// <summary>A lit meter is fully opaque, an unlit one dimmed.</summary>
public sealed class BoolToOpacityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is true ? 1.0 : 0.35;
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Shown (opacity 1) or invisible (opacity 0).</summary>
public sealed class BoolToFullOpacityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is true ? 1.0 : 0.0;
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// The Program strip has no AFV button, so its row below that button (parameter 1) moves down by
/// the button's height to stay level with the input strips; other rows keep no offset.
/// </summary>
public sealed class InputVerticalOffsetConverter : IValueConverter
{
    private const double AfvRowHeight = 25;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        new Thickness(0, value is true && parameter?.ToString() == "1" ? AfvRowHeight : 0, 0, 0);
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>A highlighted label gets an accent background.</summary>
public sealed class HighlightBrushConverter : IValueConverter
{
    private static readonly IBrush Highlight = new SolidColorBrush(Color.FromRgb(0x1E, 0x5A, 0x9C));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is true ? Highlight : Brushes.Transparent;
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

internal static class Meter
{
    public static double Number(object? value) => value switch
    {
        double d => d,
        float f => f,
        int i => i,
        decimal m => (double)m,
        _ => 0,
    };

    public static double Clamp(double level) => Math.Clamp(level, 0, 100);

    public static double Height(object? parameter) =>
        double.TryParse(parameter?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var h) ? h : 100;
}
