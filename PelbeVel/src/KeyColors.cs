/*
 * Turns three hue, saturation and brightness parameters into a swatch brush and back.
 * KeyBorderColor listens to each parameter's Value and reports Swatch as changed. Swatch and Color
 * are recomputed through KeyColors.FromHsb on every read. SetFromColor goes the other way through
 * ToHsb and writes the parameter values, which in turn raise those Swatch notifications.
 */
using System.ComponentModel;

using Avalonia.Media;

namespace PelbeVel;

public sealed class KeyBorderColor : INotifyPropertyChanged
{
    public KeyBorderColor( AudioParam hue, AudioParam saturation, AudioParam brightness )
    {
        Hue = hue;
        Saturation = saturation;
        Brightness = brightness;
        foreach( var parameter in new[] { hue, saturation, brightness } )
        {
            // Only Value changes count; any other property a parameter raises leaves Swatch
            // unannounced.
            parameter.PropertyChanged += ( _, e ) => { if( e.PropertyName == nameof( AudioParam.Value ) )PropertyChanged?.Invoke( this, new( nameof( Swatch ) ) ); };
        }
    }

    public AudioParam Hue { get; }
    public AudioParam Saturation { get; }
    public AudioParam Brightness { get; }
    public IReadOnlyList<AudioParam> Parameters => new[] { Hue, Saturation, Brightness };

    public IBrush Swatch => KeyColors.FromHsb( Hue.Value, Saturation.Value, Brightness.Value );
    /// <summary>
    /// The cast always holds because FromHsb only ever returns a SolidColorBrush.
    /// </summary>
    public Color Color => ((SolidColorBrush)Swatch).Color;

    public void SetFromColor( Color color )
    {
        var (hue, saturation, brightness) = KeyColors.ToHsb( color );

        // Keep the current hue when editing a grey (saturation 0, no hue).
        if( saturation > 0 )
            Hue.Value = hue;
        Saturation.Value = saturation;
        Brightness.Value = brightness;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

// Hue/saturation/brightness conversions
// (hue 0-359 degrees, saturation and brightness 0-100 %).
public static class KeyColors
{
    public static (double Hue, double Saturation, double Brightness) ToHsb( Color color )
    {
        var red = color.R / 255.0;
        var green = color.G / 255.0;
        var blue = color.B / 255.0;
        var max = Math.Max( red, Math.Max( green, blue ) );
        var min = Math.Min( red, Math.Min( green, blue ) );
        var delta = max - min;

        var hue = 0.0;
        if( delta > 0 )
        {
            // The C# remainder keeps the sign, so a red maximum with blue above green gives a
            // negative hue, corrected below: (255, 0, 128) gives about -30.1, then 329.9, rounded
            // to 330.
            if( max == red ) hue = 60 * (((green - blue) / delta) % 6);
            else if( max == green ) hue = 60 * ((blue - red) / delta + 2);
            else hue = 60 * ((red - green) / delta + 4);
        }

        if( hue < 0 ) hue += 360;

        var saturation = max <= 0 ? 0.0 : delta / max * 100;
        // Rounding can reach 360, which the modulo folds back to 0.
        return (Math.Round( hue ) % 360, Math.Round( saturation ), Math.Round( max * 100 ));
    }

    public static IBrush FromHsb( double hue, double saturation, double brightness )
    {
        static byte ToByte( double value ) => (byte)Math.Round( Math.Clamp( value, 0.0, 1.0 ) * 255 );

        // Wraps any hue into 0-359 and divides by 60 to get a sector from 0 to just under 6; hue
        // -30 becomes 330, which is sector 5.5.
        var normalizedHue = ((hue % 360) + 360) % 360 / 60;
        var normalizedSaturation = Math.Clamp( saturation / 100.0, 0.0, 1.0 );
        var normalizedBrightness = Math.Clamp( brightness / 100.0, 0.0, 1.0 );
        var chroma = normalizedBrightness * normalizedSaturation;
        var second = chroma * (1 - Math.Abs( normalizedHue % 2 - 1 ));
        var match = normalizedBrightness - chroma;

        // Sector 5.5 at full saturation and brightness falls to the default arm with chroma 1 and
        // second 0.5, giving (255, 0, 128), the inverse of the ToHsb example.
        var (red, green, blue) = (int)normalizedHue switch
        {
            0 => (chroma, second, 0.0),
            1 => (second, chroma, 0.0),
            2 => (0.0, chroma, second),
            3 => (0.0, second, chroma),
            4 => (second, 0.0, chroma),
            _ => (chroma, 0.0, second),
        };

        return new SolidColorBrush( Color.FromRgb( ToByte( red + match ), ToByte( green + match ), ToByte( blue + match ) ) );
    }
}
