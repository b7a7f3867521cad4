/*
 * One-way converter that tells whether a bound integer equals the integer given as the converter
 * parameter; the multi-source editor uses it to mark the button of the selected window.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace PelbeVel;

public sealed class IntToBoolConverter : IValueConverter
{
    public static readonly IValueConverter Instance = new IntToBoolConverter();

    /// <summary>
    /// True when value and parameter are the same integer; a parameter that is not a number gives
    /// false.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int number
           && int.TryParse(parameter?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var expected)
           && number == expected;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
