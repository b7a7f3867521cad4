/*
 * Preview tile used by the PTZ window's camera list (lbMain): a plain area filled with
 * TileBackground. The layout flags are kept for the markup that sets them. FrameConverter is the
 * converter the tile is given for frames; the one the window declares passes a value through.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace PelbeVel.Controls;

public class QuadPreviewTile : Control
{
    public static readonly StyledProperty<IBrush?> TileBackgroundProperty =
        AvaloniaProperty.Register<QuadPreviewTile, IBrush?>(nameof(TileBackground));

    public static readonly StyledProperty<IBrush?> LabelBackgroundProperty =
        AvaloniaProperty.Register<QuadPreviewTile, IBrush?>(nameof(LabelBackground));

    public static readonly StyledProperty<IValueConverter?> FrameConverterProperty =
        AvaloniaProperty.Register<QuadPreviewTile, IValueConverter?>(nameof(FrameConverter));

    static QuadPreviewTile()
    {
        AffectsRender<QuadPreviewTile>(TileBackgroundProperty);
    }

    public IBrush? TileBackground
    {
        get => GetValue(TileBackgroundProperty);
        set => SetValue(TileBackgroundProperty, value);
    }

    public IBrush? LabelBackground
    {
        get => GetValue(LabelBackgroundProperty);
        set => SetValue(LabelBackgroundProperty, value);
    }

    public IValueConverter? FrameConverter
    {
        get => GetValue(FrameConverterProperty);
        set => SetValue(FrameConverterProperty, value);
    }

    public bool Buttons { get; set; }
    public bool IsQuad { get; set; }
    public bool LeftAlign { get; set; }
    public bool PreviewHeightBinding { get; set; }

    public override void Render(DrawingContext context)
    {
        if (TileBackground != null) context.FillRectangle(TileBackground, new Rect(Bounds.Size));
    }
}

/// <summary>Frame converter of the preview tiles: hands the value on unchanged.</summary>
public sealed class FrameConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value;
}
