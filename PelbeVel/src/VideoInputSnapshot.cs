/*
 * The saved copy of one multi-source window (a VideoInputData): the plain values that presets and
 * animation lists store, serialized through AppJsonContext.
 */
namespace PelbeVel;

public sealed class VideoInputSnapshot
{
    public bool IsEnabled { get; set; } = true;
    public string VideoSource { get; set; } = "";
    public double PositionX { get; set; }
    public double PositionY { get; set; }
    public double Scale { get; set; } = 100.0;
    public double CropLeft { get; set; }
    public double CropRight { get; set; }
    public double CropTop { get; set; }
    public double CropBottom { get; set; }
    public int CornerRadius { get; set; }
    public int BorderWidth { get; set; }
    public int BorderHue { get; set; }
    public int BorderSaturation { get; set; }
    public int BorderBrightness { get; set; } = 100;
}
